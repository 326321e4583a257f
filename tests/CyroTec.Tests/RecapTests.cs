/*
 * Tests for the death recap and the boss-fight recap. They check how each recap collects damage by
 * source, how the death history is limited and ordered, and that both histories are saved per
 * character and read back. A damaged saved entry must be dropped without losing the others. The
 * tests build creatures and HitData by hand and damage the player or a boss directly. Setting
 * Game.instance.m_playerProfile to a new profile with the same filename and ID makes the plug-in
 * reload the saved recaps after a few frames.
 */
using System;
using Object = UnityEngine.Object;
using System.IO;
using System.Linq;
using CyroTec.Features;
using TMPro;
using UnityEngine;
using Xunit;
using static CyroTec.Tests.Loaded;

namespace CyroTec.Tests
{
    [Collection("Plugin")]
    public class RecapTests
    {
        private static Character Creature(string prefab, string token, float health, Vector3 at, bool boss = false)
        {
            // The BoxCollider gives the projectile in the boss test a collider to hit.
            var go = new UnityEngine.GameObject(prefab, typeof(Character), typeof(BoxCollider));
            go.transform.position = at;
            var c = go.GetComponent<Character>();
            c.m_name = token;
            c.m_boss = boss;
            c.m_health = health;
            c.SetHealth(health);
            return c;
        }

        private static HitData Hit(Character attacker, float blunt = 0f, float fire = 0f)
        {
            // A hit without an attacker is typed as burning, so it counts as a source with no
            // creature.
            var hit = new HitData { m_hitType = attacker != null ? HitData.HitType.EnemyHit : HitData.HitType.Burning };
            hit.m_damage.m_blunt = blunt;
            hit.m_damage.m_fire = fire;
            hit.SetAttacker(attacker);
            return hit;
        }

        /// <summary>A new character profile, its recaps in a file of their own.</summary>
        private static PlayerProfile NewProfile()
        {
            // A unique filename gives the character its own recap file; ID 9 appears in that
            // file's name.
            var profile = new PlayerProfile { m_filename = "Recap" + System.Guid.NewGuid().ToString("N"), m_playerID = 9 };
            Game.instance.m_playerProfile = profile;
            profile.LoadPlayerData(Me);
            Frames(1);
            return profile;
        }

        private static void Alive(float health)
        {
            Me.m_dead = false;
            // Base HP and current health are set together, so the player starts at exactly this
            // much health.
            Me.m_baseHP = health;
            Me.SetHealth(health);
        }

        private static void TrollKills(Character troll)
        {
            Alive(100f);
            // Fire takes 100 down to 85.
            Me.Damage(Hit(null, fire: 15f));
            Seconds(4f);
            // Four seconds later the troll's 40 takes it to 45.
            Me.Damage(Hit(troll, blunt: 40f));
            Seconds(1f);
            // The 60 blow then kills with 15 to spare.
            Me.Damage(Hit(troll, blunt: 60f));
            Frames(2);
        }

        [Fact]
        public void DeathRecapShowsEachSourceAndTheKillingBlow()
        {
            Reset();
            NewProfile();
            var troll = Creature("Troll", "$enemy_troll", 800f, new Vector3(0f, 0f, 2f));
            TrollKills(troll);
            Assert.True(Me.IsDead());

            var recap = DeathRecap.History[0];
            var trollRow = recap.Rows.Single(r => r.Who.Prefab == "Troll");
            // The troll is credited with the full 40 + 60, not just the 45 health that remained.
            Assert.Equal(100f, trollRow.Taken);
            Assert.Equal(2, trollRow.Hits);
            // The fire hit, with no creature behind it, has its own row.
            var fireRow = recap.Rows.Single(r => r.Who.Prefab == null);
            Assert.Equal(15f, fireRow.Taken);
            Assert.Equal(15f, fireRow.Types[Dmg.Fire]);
            Assert.Equal("Troll", recap.Killer.Prefab);
            Assert.Equal(60f, recap.KillingBlow);
            // Overkill is the killing blow of 60 less the 45 health left.
            Assert.Equal(15f, recap.Overkill);

            // The popup shows it.
            Seconds(2f);
            Assert.True(Shown("CyroTec_DeathRecap"));
            var texts = Find("CyroTec_DeathRecap").GetComponentsInChildren<TMP_Text>().Select(t => Plain(t.text)).ToArray();
            Assert.Contains("Killed by [enemy_troll]", texts);
            Alive(25f);
            Object.Destroy(troll.gameObject);
            // Reviving and waiting past After Respawn lets the popup close before the next test.
            Seconds(DeathRecap.AfterRespawn.Value + 1f);
        }

        [Fact]
        public void DeathRecapRules()
        {
            Reset();
            NewProfile();
            var troll = Creature("Troll", "$enemy_troll", 800f, new Vector3(0f, 0f, 2f));
            // A hit long before the final encounter is left out.
            Alive(100f);
            Me.Damage(Hit(troll, blunt: 10f));
            Seconds(20f);
            // Twenty seconds apart, the first hit falls outside the encounter, so only the 95 is
            // counted.
            Me.Damage(Hit(troll, blunt: 95f));
            Frames(2);
            Assert.Equal(95f, DeathRecap.History[0].Taken);

            // An eleventh death drops the oldest.
            for (int i = 0; i < 10; i++)
            {
                Alive(10f);
                // Deaths taking 10 through 19, each newest one at index 0.
                Me.Damage(Hit(troll, blunt: 10f + i));
                Frames(2);
            }
            Assert.Equal(10, DeathRecap.History.Count);
            // Ten entries remain; the newest, 19, comes first and the oldest, the 95, is gone.
            Assert.Equal(19f, DeathRecap.History[0].Taken);
            Assert.DoesNotContain(DeathRecap.History, d => d.Taken == 95f);
            Alive(25f);
            Object.Destroy(troll.gameObject);
            Frames(1);
        }

        [Fact]
        public void BossRecapRanksTheSourcesAndBothRecapsAreKeptAcrossStarts()
        {
            Reset();
            var profile = NewProfile();
            var troll = Creature("Troll", "$enemy_troll", 800f, new Vector3(0f, 0f, 2f));
            TrollKills(troll);
            Alive(25f);
            Object.Destroy(troll.gameObject);

            // A world older than the twenty minutes after which an idle fight is dropped.
            ZNet.instance.m_netTime = 3600d;
            var boss = Creature("Eikthyr", "$enemy_eikthyr", 200f, new Vector3(0f, 0f, 2f), boss: true);
            var sword = Item("$item_sword", type: ItemDrop.ItemData.ItemType.OneHandedWeapon);
            sword.m_shared.m_damages.m_slash = 50f;
            sword.m_shared.m_skillType = Skills.SkillType.Swords;
            sword.m_dropPrefab = new GameObject("SwordBronze");
            // The melee swing at the boss two units ahead deals the sword's 50 slash.
            new Attack { m_character = Me, m_weapon = sword }.DoMeleeAttack();
            Frames(1);
            var bow = Item("$item_bow", type: ItemDrop.ItemData.ItemType.Bow);
            bow.m_dropPrefab = new GameObject("Bow");
            var arrow = ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData;
            var shot = new GameObject("arrow", typeof(Projectile)).GetComponent<Projectile>();
            shot.m_owner = Me;
            shot.m_weapon = bow;
            shot.m_ammo = arrow;
            shot.m_skill = Skills.SkillType.Bows;
            // A fire arrow: the boss burns to death on its ticks, which are credited to the bow.
            shot.m_damage.m_pierce = 130f;
            shot.m_damage.m_fire = 20f;
            // 130 pierce lands at once; 50 + 130 = 180 leaves the 200-health boss alive until the
            // fire finishes it.
            shot.OnHit(boss.GetComponent<Collider>(), boss.transform.position, false, Vector3.up);
            Frames(1);
            Assert.False(boss.IsDead());
            Seconds(5f);
            Assert.True(boss.IsDead());
            Seconds(3f);

            var recap = BossFights.History[0];
            Assert.Equal("Eikthyr", recap.Prefab);
            var mine = recap.Fighters.Single(f => f.IsLocal);
            Assert.Equal(new[] { "Bow", "SwordBronze" }, mine.Sources.Select(s => s.Weapon).OrderBy(w => w));
            // The sword's 50 plus the bow's 150 make up all 200 of the boss's health.
            Assert.Equal(200f, mine.Total);
            Assert.Equal(20f, mine.Sources.Single(s => s.Weapon == "Bow").Types[Dmg.Fire]);
            Assert.True(Shown("CyroTec_BossRecap"));
            Assert.Contains("Fire", Find("CyroTec_BossRecap").GetComponentsInChildren<TMP_Text>().Select(t => t.text));
            Object.Destroy(boss.gameObject);

            // The game starts again with the same character: both recaps are read back.
            DeathRecap.History.Clear();
            BossFights.History.Clear();
            Game.instance.m_playerProfile = new PlayerProfile { m_filename = profile.m_filename, m_playerID = 9 };
            Frames(2);
            Assert.Single(DeathRecap.History);
            Assert.Single(BossFights.History);
            // The read-back death recap keeps the troll's 100.
            Assert.Equal(100f, DeathRecap.History[0].Rows.Single(r => r.Who.Prefab == "Troll").Taken);

            // And they are in the stats window's tabs.
            StatsWindow.Open(StatsWindow.Tab.Deaths);
            Seconds(0.5f);
            var texts = Find("CyroTec_Stats").GetComponentsInChildren<TMP_Text>().Select(t => Plain(t.text)).ToArray();
            Assert.Contains("Killed by [enemy_troll]", texts);
            StatsWindow.Open(StatsWindow.Tab.Bosses);
            Seconds(0.5f);
            texts = Find("CyroTec_Stats").GetComponentsInChildren<TMP_Text>().Select(t => Plain(t.text)).ToArray();
            Assert.Contains(texts, t => t.Contains("enemy_eikthyr"));
            Assert.Contains("Fire", texts);
            // 150 is the bow's total, 130 pierce plus 20 fire.
            Assert.Contains("150", texts);
            InventoryGui.instance.Hide();
            Frames(1);
        }

        [Fact]
        public void DamagedRecapEntryIsSkippedWithoutLosingTheOthers()
        {
            Reset();
            var profile = NewProfile();
            var troll = Creature("Troll", "$enemy_troll", 800f, new Vector3(0f, 0f, 2f));
            for (int i = 0; i < 3; i++)
            {
                Alive(10f);
                Me.Damage(Hit(troll, blunt: 10f + i));
                Frames(2);
            }
            Alive(25f);
            Object.Destroy(troll.gameObject);
            // The recaps file sits under the plug-in's config folder inside the run's temp folder.
            var path = Path.Combine(Folder, "BepInEx", "config", "CyroTec", $"recaps_{profile.m_filename}_9.dat");
            var bytes = File.ReadAllBytes(path);

            // Read back as written.
            Game.instance.m_playerProfile = new PlayerProfile { m_filename = profile.m_filename, m_playerID = 9 };
            Frames(2);
            // Newest first: 12, 11, 10.
            Assert.Equal(new[] { 12f, 11f, 10f }, DeathRecap.History.Select(d => d.Taken));

            // The killer's name of the middle entry damaged: that entry goes, the others stay.
            int at = IndexOf(bytes, System.Text.Encoding.UTF8.GetBytes("$enemy_troll"), 2);
            // Only the byte just before that name is overwritten.
            bytes[at - 1] = 0xFF;
            File.WriteAllBytes(path, bytes);
            Game.instance.m_playerProfile = new PlayerProfile { m_filename = profile.m_filename, m_playerID = 9 };
            Frames(2);
            Assert.Equal(2, DeathRecap.History.Count);
            // Two entries survive and the newest, 12, is among them.
            Assert.Contains(DeathRecap.History, d => d.Taken == 12f);
        }

        private static int IndexOf(byte[] data, byte[] part, int nth)
        {
            for (int i = 0, found = 0; i <= data.Length - part.Length; i++)
                if (data.AsSpan(i, part.Length).SequenceEqual(part) && found++ == nth) return i;
            return -1;
        }
    }
}
