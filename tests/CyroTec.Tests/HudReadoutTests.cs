/*
 * Tests for the HUD readouts against the loaded plug-in. These are the carried-weight bar, the
 * resized and wrapped buff icons, the rested countdown, and the world-save countdown. The low-ammo
 * warning is covered too. Each test calls Reset and sets settings, inventory or status effects
 * directly. It then advances frames or seconds and checks the named UI objects, their text and the
 * sounds their AudioSource recorded.
 */
using System.Linq;
using CyroTec.Features;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static CyroTec.Tests.Loaded;

namespace CyroTec.Tests
{
    [Collection("Plugin")]
    public class HudReadoutTests
    {
        /// <summary>
        /// The coloured fill inside the weight bar, whose width tracks the carried fraction.
        /// </summary>
        private static Image Fill => Find("CyroTec_Weight", "fill").GetComponent<Image>();

        [Fact]
        public void WeightBarShowsCarriedOverLimitInNearLimitColour()
        {
            Reset();
            // 250 carried against a limit of 300, shown as "250/300".
            Me.GetInventory().AddItem(Item("$item_stone", weight: 250f));
            Frames(2);

            Assert.True(Shown("CyroTec_Weight"));
            Assert.Equal("250/300", Text("CyroTec_Weight", "numbers/text"));
            Assert.Equal(WeightDisplay.NearColor.Value, Fill.color);
            // With the default bar length of 110, the fill is 110 × 250 / 300 ≈ 91.67 wide.
            Assert.Equal(110f * 250f / 300f, Fill.rectTransform.sizeDelta.x, 3);

            WeightDisplay.Text.Value = WeightDisplay.TextMode.Percent;
            WeightDisplay.BarLength.Value = 200f;
            Frames(1);
            // 250 / 300 is 83.3%, which the text shows as "83%"; the new length of 200 applies to
            // the whole bar.
            Assert.Equal("83%", Text("CyroTec_Weight", "numbers/text"));
            Assert.Equal(200f, ((RectTransform)Find("CyroTec_Weight")).sizeDelta.x);
        }

        [Fact]
        public void WeightRules()
        {
            Reset();
            Me.GetInventory().AddItem(Item("$item_stone", weight: 310f));
            Frames(2);
            // Over the limit: the over colour, and the bar no longer than its length.
            Assert.Equal(WeightDisplay.OverColor.Value, Fill.color);
            // 310 exceeds 300, but the fill is clamped at the bar's 110 rather than 113.7.
            Assert.Equal(110f, Fill.rectTransform.sizeDelta.x, 3);

            // Near Limit mode hides the bar under Near Limit Percent.
            Me.GetInventory().m_inventory.Clear();
            Me.GetInventory().AddItem(Item("$item_stone", weight: 100f));
            WeightDisplay.Mode.Value = WeightDisplay.ShowMode.NearLimit;
            Frames(2);
            // 100 of 300 is about 33%, below the near-limit percentage, so the bar hides.
            Assert.False(Shown("CyroTec_Weight"));

            // When Changed mode shows it for Changed Seconds after a change only.
            WeightDisplay.Mode.Value = WeightDisplay.ShowMode.WhenChanged;
            // Adding an item counts as a change, which shows the bar again.
            Me.GetInventory().AddItem(Item("$item_wood", weight: 20f));
            Frames(2);
            Assert.True(Shown("CyroTec_Weight"));
            // Half a second past Changed Seconds without a further change hides it.
            Seconds(WeightDisplay.ChangedSeconds.Value + 0.5f);
            Assert.False(Shown("CyroTec_Weight"));
        }

        /// <summary>
        /// Each effect gets a distinct name, Buff0, Buff1 and so on, so all of them stay listed at
        /// once.
        /// </summary>
        private static void Buffs(int count)
        {
            for (int i = 0; i < count; i++)
                Me.GetSEMan().AddStatusEffect(Effect<SE_Stats>("Buff" + i));
        }

        [Fact]
        public void BuffIconsAreResizedAndLaidInRows()
        {
            Reset();
            // Five per row with the compass allowance off, so seven icons make one full row and
            // two more.
            BuffIcons.PerRow.Value = 5;
            BuffIcons.MakeRoomForCompass.Value = false;
            Buffs(7);
            Frames(2);

            var icons = Hud.instance.m_statusEffects;
            Assert.Equal(7, icons.Count);
            // 0.9 is the icon scale the settings give by default after Reset.
            Assert.All(icons, i => Assert.Equal(0.9f, i.localScale.x));
            Assert.All(icons.Take(5), i => Assert.Equal(0f, i.anchoredPosition.y));
            // Icons six and seven sit on a lower row, and the second row starts at the same x as
            // the first.
            Assert.All(icons.Skip(5), i => Assert.True(i.anchoredPosition.y < 0f));
            Assert.Equal(icons[0].anchoredPosition.x, icons[5].anchoredPosition.x);
        }

        [Fact]
        public void BuffIconRules()
        {
            Reset();
            BuffIcons.MakeRoomForCompass.Value = false;
            Buffs(7);
            Frames(2);
            // A PerRow of 0 keeps the game's count per row: seven in one row.
            Assert.All(Hud.instance.m_statusEffects, i => Assert.Equal(0f, i.anchoredPosition.y));

            // Making room for the compass cuts the first row short when the compass is beside it.
            BuffIcons.MakeRoomForCompass.Value = true;
            // The compass is set to the top of its allowed range, or left as it is if the setting
            // has no range, so it is wide enough to crowd the first row.
            Compass.Width.Value = Compass.Width.Description.AcceptableValues is BepInEx.Configuration.AcceptableValueRange<float> r ? r.MaxValue : Compass.Width.Value;
            Frames(2);
            // At least one icon wraps down although PerRow is still 0.
            Assert.Contains(Hud.instance.m_statusEffects, i => i.anchoredPosition.y < 0f);

            // Off: the game's size.
            BuffIcons.Enabled.Value = false;
            Frames(2);
            // With the feature off the icons return to scale 1.
            Assert.All(Hud.instance.m_statusEffects, i => Assert.Equal(1f, i.localScale.x));
        }

        [Fact]
        public void RestedCountdownCountsDownAndChimes()
        {
            Reset();
            var cozy = Effect<SE_Cozy>("Resting");
            // Rested arrives ten seconds after the cozy effect is added.
            cozy.m_delay = 10f;
            Me.GetSEMan().AddStatusEffect(cozy);
            Seconds(1f);

            Assert.True(Shown("CyroTec_RestedCountdown"));
            // One second in, nine seconds remain.
            Assert.Equal("Rested in 9s", Plain(Text("CyroTec_RestedCountdown", "text")));
            Seconds(2.5f);
            // At 3.5 seconds in, 6.5 remain and the text reads 7s, so the count is rounded up.
            Assert.Equal("Rested in 7s", Plain(Text("CyroTec_RestedCountdown", "text")));

            var audio = Find("CyroTec_RestedCountdown").GetComponent<AudioSource>();
            int before = audio.Played.Count;
            Seconds(7f);
            Assert.False(Shown("CyroTec_RestedCountdown"));
            // After 10.5 seconds in all the countdown hides and one chime has played, at volume
            // 0.35.
            Assert.Equal(before + 1, audio.Played.Count);
            Assert.Equal(0.35f, audio.Played.Last().Volume, 3);
        }

        [Fact]
        public void SaveWarningStartsCountdownThatReachesTheSave()
        {
            Reset();
            // The game's save timer is set to 31 seconds before its next save.
            Game.instance.m_saveTimer = Game.m_saveInterval - 31f;
            Seconds(1.5f);
            Assert.Contains(MessageHud.instance.m_shown, m => m.Text.Contains("worldsavewarning"));
            Assert.False(Shown("CyroTec_SaveCountdown"));
            // At 1.5 seconds the game's own warning message is out and a save time has been
            // recorded, but the countdown is not shown yet.
            Assert.True(SaveCountdownHud.ServerSaveAt > 0f);

            Seconds(25f);
            Assert.True(Shown("CyroTec_SaveCountdown"));
            // At 26.5 seconds about 4.5 remain, shown as 5.
            Assert.Equal("World save in  5", Plain(Text("CyroTec_SaveCountdown", "text")));
            var audio = Find("CyroTec_SaveCountdown").GetComponent<AudioSource>();
            int ticks = audio.Played.Count;
            Seconds(3f);
            Assert.Equal("World save in  2", Plain(Text("CyroTec_SaveCountdown", "text")));
            // Three more seconds pass three whole-second marks, 4, 3 and 2, one tick each.
            Assert.Equal(ticks + 3, audio.Played.Count);
            Seconds(2f);
            // After 31.5 seconds the save time has passed, so the text turns to "Saving..." and
            // the game reports the save.
            Assert.Equal("Saving...", Plain(Text("CyroTec_SaveCountdown", "text")));
            Assert.Contains(MessageHud.instance.m_shown, m => m.Text.Contains("msg_worldsaved"));
        }

        private static void Shoot()
        {
            // UseAmmo on a bare Attack takes one of the equipped weapon's matching ammo from the
            // inventory without a real shot; two frames let the HUD react.
            new Attack { m_character = Me, m_weapon = Me.m_rightItem }.UseAmmo(out _);
            Frames(2);
        }

        [Fact]
        public void ShotLeavingFirstWarningShowsAmmoWarning()
        {
            Reset();
            var bow = Item("$item_bow", type: ItemDrop.ItemData.ItemType.Bow);
            bow.m_shared.m_ammoType = "$ammo_arrows";
            Me.EquipItem(bow);
            // Ammo type matches the bow's, so shots draw from this stack of 26.
            var arrows = Item("$item_arrowwood", stack: 26, type: ItemDrop.ItemData.ItemType.Ammo);
            arrows.m_shared.m_ammoType = "$ammo_arrows";
            Me.GetInventory().AddItem(arrows);

            Shoot();
            Assert.True(Shown("CyroTec_LowAmmo"));
            // Falling from 26 to 25 crosses the first warning, which names the ammo and its count.
            Assert.Equal("[item_arrowwood]  25 left", Plain(Text("CyroTec_LowAmmo", "text")));
            // The icon is the sprite Loaded.Item attached for this name.
            Assert.Equal("item_arrowwood", Find("CyroTec_LowAmmo", "icon").GetComponent<Image>().sprite.texture.name.Replace("$", ""));

            // Gone after Show Seconds, and the next shot (24 left) brings no new warning.
            Seconds(AmmoWarning.ShowSeconds.Value + 0.6f);
            Assert.False(Shown("CyroTec_LowAmmo"));
            Shoot();
            Assert.False(Shown("CyroTec_LowAmmo"));
        }
    }
}
