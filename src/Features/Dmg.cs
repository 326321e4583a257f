/*
 * Attributes health lost by the local player or by a boss to whoever caused it, and records the
 * local player's own hits on bosses. A prefix on Character.RPC_Damage pushes a context (attacker,
 * skill, pre-mitigation direct damage, block) onto a stack, and a postfix on ApplyDamage measures
 * the health actually lost and splits it across the eleven Dmg slots. Burn and poison ticks have
 * no context; they are paid out from per-character share pools filled by the AddFireDamage,
 * AddSpiritDamage and AddPoisonDamage prefixes. Hits on the player go to a rolling list that is
 * copied into the death recap on death; hits on bosses go to BossFights. The player's hits on a
 * boss carry a weapon|ammo|effect label from a second stack, and Logout clears all of this shared
 * state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyroTec.Features
{
    /// <summary>
    /// One order of damage everywhere: Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison,
    /// Spirit, Chop, Pickaxe, Damage — the tooltip, the death recap and the boss recap.
    /// The last slot is damage with no named type: the game's flat damage and what non-player
    /// creatures deal, which carry no breakdown of their own.
    /// </summary>
    internal static class Dmg
    {
        /// <summary>
        /// These indices address every per-type array in this file, and Tokens, English and
        /// GameTypes are parallel to them. Count (11) is the length each per-type array must have.
        /// </summary>
        internal const int Blunt = 0, Slash = 1, Pierce = 2, Fire = 3, Frost = 4,
            Lightning = 5, Poison = 6, Spirit = 7, Chop = 8, Pickaxe = 9, Other = 10, Count = 11;

        /// <summary>
        /// Localisation tokens, one per index above and in the same order.
        /// </summary>
        internal static readonly string[] Tokens =
        {
            "$inventory_blunt", "$inventory_slash", "$inventory_pierce", "$inventory_fire",
            "$inventory_frost", "$inventory_lightning", "$inventory_poison", "$inventory_spirit",
            "$inventory_chop", "$inventory_pickaxe", "$inventory_damage"
        };

        /// <summary>
        /// Fallback names used when the game has no translation for the matching token.
        /// </summary>
        internal static readonly string[] English =
        {
            "Blunt", "Slash", "Pierce", "Fire", "Frost", "Lightning", "Poison", "Spirit",
            "Chop", "Pickaxe", "Damage"
        };

        /// <summary>
        /// The game's damage type for each index; the Other slot maps to the game's plain Damage
        /// type.
        /// </summary>
        internal static readonly HitData.DamageType[] GameTypes =
        {
            HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
            HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
            HitData.DamageType.Poison, HitData.DamageType.Spirit, HitData.DamageType.Chop,
            HitData.DamageType.Pickaxe, HitData.DamageType.Damage
        };

        /// <summary>The game's own token where it has one, English otherwise.</summary>
        internal static string Name(int type) =>
            L10n.Game(Tokens[type], English[type]);

        /// <summary>Adds a hit's parts into per-type amounts.</summary>
        internal static void Add(float[] into, HitData.DamageTypes d, float scale = 1f)
        {
            // into must hold at least Count entries. scale multiplies every part; with scale 0.5,
            // a blunt part of 20 adds 10 to into[Blunt].
            into[Blunt] += d.m_blunt * scale;
            into[Slash] += d.m_slash * scale;
            into[Pierce] += d.m_pierce * scale;
            into[Fire] += d.m_fire * scale;
            into[Frost] += d.m_frost * scale;
            into[Lightning] += d.m_lightning * scale;
            into[Poison] += d.m_poison * scale;
            into[Spirit] += d.m_spirit * scale;
            into[Chop] += d.m_chop * scale;
            into[Pickaxe] += d.m_pickaxe * scale;
            // Flat damage and damage from non-player creatures have no slot of their own, so both
            // are added into Other.
            into[Other] += (d.m_damage + d.m_nonPlayer) * scale;
        }

        /// <summary>
        /// Adds every entry; an empty array gives 0.
        /// </summary>
        internal static float Sum(float[] a)
        {
            float s = 0f;
            for (int i = 0; i < a.Length; i++) s += a[i];
            return s;
        }

        /// <summary>Spreads a number across the types by whatever the hit carried, or calls
        /// it all one kind when it carried nothing at all.</summary>
        internal static float[] Split(HitData.DamageTypes d, float total)
        {
            // A fresh array, so the hit's own damage values are never changed.
            var spread = new float[Count];
            Add(spread, d);
            float sum = Sum(spread);
            // A hit whose parts add up to nothing still has a total to place, so all of it goes to
            // Other.
            if (sum <= 0f)
            {
                spread[Other] = total;
                return spread;
            }
            // Rescales the proportions to the given total. For example, blunt 30 and fire 10 (sum
            // 40) with 20 health lost multiply by 0.5, giving blunt 15 and fire 5.
            for (int i = 0; i < Count; i++) spread[i] *= total / sum;
            return spread;
        }

        /// <summary>
        /// Returns the index of the biggest positive entry. Ties keep the earlier index, and an
        /// empty array or one with no positive entry gives Other.
        /// </summary>
        internal static int Largest(float[] a)
        {
            int best = Other;
            float bestValue = 0f;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] > bestValue)
                {
                    bestValue = a[i];
                    best = i;
                }
            }
            return best;
        }
    }

    /// <summary>Who is responsible for a hit: a player, a named creature level, or the
    /// world. Kept as plain data so a death recap can still answer for it after the
    /// attacker is gone.</summary>
    internal sealed class Who
    {
        /// <summary>
        /// The identity used to merge contributors: "p:" plus the player name, "c:" plus prefab and
        /// level for a creature, "e:" plus the hit type's number for the world. Two creatures of
        /// the same prefab and level share a key.
        /// </summary>
        public string Key;
        public string Name;          // may be a $tag
        public string Prefab;
        public bool IsPlayer;
        public int Level;
        /// <summary>
        /// The hit type the attacker was found with; Player(name) leaves it at its default.
        /// </summary>
        public HitData.HitType Cause;

        internal static Who Of(Character c, HitData.HitType cause)
        {
            // A hit with no attacker character is put down to the world, keyed by its cause.
            if (c == null) return World(cause);
            var p = c as Player;
            if (p != null)
                return new Who
                {
                    Key = "p:" + p.GetPlayerName(),
                    Name = p.GetPlayerName(),
                    IsPlayer = true,
                    Cause = cause
                };

            // The creature's name is kept as its $tag, so it is translated when shown.
            string prefab = Utils.GetPrefabName(c.gameObject);
            // The level is part of the key, so the same creature at two levels counts as two
            // sources.
            int lvl = c.GetLevel();
            return new Who { Key = $"c:{prefab}:{lvl}", Name = c.m_name, Prefab = prefab, Level = lvl, Cause = cause };
        }

        /// <summary>
        /// A world source has an empty name, no prefab and level 0.
        /// </summary>
        internal static Who World(HitData.HitType cause) =>
            new Who { Key = "e:" + (int)cause, Name = "", Cause = cause };

        /// <summary>
        /// Builds a player source from a name alone, with the same key format Of uses for players.
        /// </summary>
        internal static Who Player(string name) =>
            new Who { Key = "p:" + name, Name = name, IsPlayer = true };
    }

    internal sealed class HitEvent
    {
        public float Time;
        public Who Who;
        /// <summary>
        /// Amount is the damage charged to this source after splitting; Raw is the pre-mitigation
        /// direct figure, or equal to Amount for ticks.
        /// </summary>
        public float Amount, Raw;
        public float[] Types;
        /// <summary>
        /// Dot marks a burn or poison tick; Blocked records that the target was blocking a
        /// blockable hit.
        /// </summary>
        public bool Dot, Blocked;
        public float HealthAfter;   // health left after the hit
        public float Overkill;      // what a finishing swing had left over
    }

    /// <summary>
    /// Attributes every point of HP that leaves the local player or a boss. Burning and
    /// poison ticks arrive without an attacker, so what each attacker fed into the effect
    /// is kept as shares and every tick is paid out among them in proportion.
    /// </summary>
    internal static class DamageLog
    {
        /// <summary>
        /// A stack of the RPC_Damage calls in progress. Nested calls push and pop in order, and Top
        /// finds the newest one for a given target.
        /// </summary>
        private static readonly List<Ctx> _ctx = new List<Ctx>();
        /// <summary>
        /// Per character, three share lists indexed by PoolFire, PoolSpirit and PoolPoison.
        /// </summary>
        private static readonly Dictionary<Character, List<Share>[]> _pools = new Dictionary<Character, List<Share>[]>();
        /// <summary>
        /// Hits taken by the local player, oldest first, trimmed by TrimTaken.
        /// </summary>
        private static readonly List<HitEvent> _taken = new List<HitEvent>();
        /// <summary>
        /// A stack of source labels for the local player's attacks, projectiles and area hits in
        /// progress.
        /// </summary>
        private static readonly List<string> _sources = new List<string>();

        private sealed class Ctx
        {
            public Character Target;
            public Who Who;
            public Skills.SkillType Skill;
            /// <summary>
            /// Total damage without its fire, poison and spirit parts, scaled by the same rates
            /// used in the RPC_Damage prefix.
            /// </summary>
            public float RawDirect;   // pre-mitigation direct damage
            public bool Blocked;
        }

        private sealed class Share
        {
            public Who Who;
            public Skills.SkillType Skill;
            /// <summary>
            /// How much of this contributor's damage the effect still has to pay out. CreditPool
            /// lowers it with each tick.
            /// </summary>
            public float Left;
        }

        private struct Before
        {
            /// <summary>
            /// Health just before ApplyDamage, plus the hit's fire, spirit and poison parts,
            /// captured in the prefix for the postfix to use.
            /// </summary>
            public float Health, Fire, Spirit, Poison;
        }

        /// <summary>
        /// Indices into the three-list array kept per character in _pools.
        /// </summary>
        private const int PoolFire = 0, PoolSpirit = 1, PoolPoison = 2;

        private static Ctx Top(Character target)
        {
            // Searches from the newest entry, so a nested hit on the same target wins over an
            // outer one.
            for (int i = _ctx.Count - 1; i >= 0; i--)
                if (_ctx[i].Target == target) return _ctx[i];
            return null;
        }

        /// <summary>
        /// The local player counts only while the death recap is on, and bosses only while the boss
        /// recap is on. With needOwner set, the character must also be owned by this client.
        /// </summary>
        private static bool Wanted(Character c, bool needOwner)
        {
            if (c == null) return false;
            bool mine = c == Player.m_localPlayer && DeathRecap.Enabled.Value;
            bool boss = c.m_boss && BossRecap.Enabled.Value;
            if (!mine && !boss) return false;
            return !needOwner || c.IsOwner();
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class TrackRpcDamage
        {
            // Runs before other patches, so the attacker is still the one the hit came with.
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit, ref bool __state)
            {
                __state = false;
                try
                {
                    // Returns before anything is pushed, so __state stays false and the finalizer
                    // pops nothing.
                    if (!Wanted(__instance, true)) return;

                    var attacker = hit.GetAttacker();
                    var d = hit.m_damage;
                    // Fire, poison and spirit are left out of the direct figure; those amounts
                    // feed the burning and poison pools below.
                    float raw = hit.GetTotalDamage() - d.m_fire - d.m_poison - d.m_spirit;
                    // A non-player attacker's damage is scaled by the difficulty scale at the
                    // target's position and by the enemy damage rate.
                    if (attacker != null && !attacker.IsPlayer() && Game.instance != null)
                        raw *= Game.instance.GetDifficultyDamageScalePlayer(__instance.transform.position)
                            * Game.m_enemyDamageRate;
                    // A player target additionally gets the local damage-taken rate.
                    if (__instance.IsPlayer()) raw *= Game.m_localDamgeTakenRate;

                    _ctx.Add(new Ctx
                    {
                        Target = __instance,
                        Who = Who.Of(attacker, hit.m_hitType),
                        Skill = hit.m_skill,
                        RawDirect = raw,
                        Blocked = hit.m_blockable && __instance.IsBlocking()
                    });
                    // Set only after the push succeeds, so the finalizer removes exactly the entry
                    // this call added.
                    __state = true;
                }
                catch (Exception e) { Plugin.Log.LogError($"Damage log: {e}"); }
            }

            private static Exception Finalizer(Exception __exception, bool __state)
            {
                // A finalizer runs even when the game's method throws, so the stack stays
                // balanced; returning __exception passes any error on unchanged.
                if (__state && _ctx.Count > 0) _ctx.RemoveAt(_ctx.Count - 1);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class TrackApplyDamage
        {
            private static void Prefix(Character __instance, HitData hit, ref Before __state)
            {
                // Marked unused first, so a failure below leaves the postfix nothing to record.
                __state.Health = -1f;
                try
                {
                    // Every early return leaves Health at -1, and the postfix records nothing.
                    if (!Wanted(__instance, true)) return;
                    __state.Health = __instance.GetHealth();
                    // These are the hit's parts before ApplyDamage runs; Record uses them to
                    // choose a burn pool and to size what a tick takes off the shares.
                    __state.Fire = hit.m_damage.m_fire;
                    __state.Spirit = hit.m_damage.m_spirit;
                    __state.Poison = hit.m_damage.m_poison;
                }
                catch (Exception e) { Plugin.Log.LogError($"Damage log: {e}"); }
            }

            private static void Postfix(Character __instance, HitData hit, Before __state)
            {
                if (__state.Health < 0f) return;
                try
                {
                    // Health can drop below zero on a killing hit, so it is clamped to zero for
                    // the loss.
                    float after = __instance.GetHealth();
                    // What actually came off the health bar.
                    float lost = __state.Health - Mathf.Max(0f, after);
                    float total = hit.GetTotalDamage();
                    // Losses of 0.01 or less, and hits with no total, are not recorded.
                    if (lost <= 0.01f || total <= 0f) return;

                    Record(__instance, hit, __state, lost, total, after);
                }
                catch (Exception e) { Plugin.Log.LogError($"Damage log: {e}"); }
            }
        }

        private static void Record(Character target, HitData hit, Before before, float lost, float total, float after)
        {
            bool mine = target == Player.m_localPlayer;
            // The player's log charges the hit's full total, and the excess over health lost
            // becomes overkill. For example, 50 health and a 60-damage hit give 60 with overkill
            // 10. A boss is charged only the 50 actually lost.
            float healthVisible = mine ? total : lost;
            float overkill = mine ? Mathf.Max(0f, total - lost) : 0f;

            // A context means this ApplyDamage runs inside a tracked RPC_Damage call on the same
            // target.
            var ctx = Top(target);
            if (ctx != null)
            {
                Credit(target, ctx.Who, ctx.Skill, Dmg.Split(hit.m_damage, healthVisible), false,
                    ctx.RawDirect, ctx.Blocked, after, overkill);
                return;
            }

            // A burn or poison tick: shared out among whoever fed the effect, else put
            // down to the world.
            if (hit.m_hitType == HitData.HitType.Burning || hit.m_hitType == HitData.HitType.Poisoned)
            {
                // Poison ticks use the poison pool. A burning tick uses the spirit pool when its
                // spirit part is larger than its fire part, and the fire pool otherwise, including
                // ties.
                int pool = hit.m_hitType == HitData.HitType.Poisoned ? PoolPoison
                    : (before.Spirit > before.Fire ? PoolSpirit : PoolFire);
                // The tick's raw part for that pool; CreditPool takes this off the shares.
                float portion = pool == PoolPoison ? before.Poison
                    : (pool == PoolSpirit ? before.Spirit : before.Fire);
                float[] split = Dmg.Split(hit.m_damage, healthVisible);
                // False means nobody has a share left, so the tick falls through to the world.
                if (CreditPool(target, pool, portion, split, after, overkill))
                    return;

                Credit(target, Who.World(hit.m_hitType), Skills.SkillType.None, split, true, 0f, false, after, overkill);
                return;
            }

            // Any other hit outside a tracked RPC_Damage call is charged to the attacker the hit
            // names, with no raw figure.
            Credit(target, Who.Of(hit.GetAttacker(), hit.m_hitType), hit.m_skill, Dmg.Split(hit.m_damage, healthVisible), false,
                0f, false, after, overkill);
        }

        /// <summary>
        /// Records a hit on the local player, or hands a hit on a boss to its fight.
        /// </summary>
        private static void Credit(Character target, Who who, Skills.SkillType skill, float[] types,
                                   bool dot, float raw, bool blocked, float healthAfter, float overkill)
        {
            // Only these two kinds of target are recorded; any other character is ignored.
            if (target == Player.m_localPlayer)
            {
                float amt = Dmg.Sum(types);
                _taken.Add(new HitEvent
                {
                    Time = Time.time,
                    Who = who,
                    Amount = amt,
                    Raw = dot ? amt : Mathf.Max(raw, 0f),
                    Types = types,
                    Dot = dot,
                    Blocked = blocked,
                    HealthAfter = healthAfter,
                    Overkill = overkill
                });
                // Trimmed on every add, so the list never holds more than 400 entries.
                TrimTaken();
            }
            else if (target.m_boss)
            {
                // The boss's fight takes the per-type amounts together with the skill and the tick
                // flag.
                BossFights.Taken(target, who, skill, types, dot);
            }
        }

        /// <summary>Keeps the last two minutes, and no more than 400 hits.</summary>
        private static void TrimTaken()
        {
            // Hits are appended with Time.time, so they are in time order and old ones sit only at
            // the front.
            float since = Time.time - 120f;
            int old = 0;
            while (old < _taken.Count && _taken[old].Time < since) old++;
            if (old > 0) _taken.RemoveRange(0, old);
            // Drops the oldest entries beyond 400, keeping the newest.
            if (_taken.Count > 400) _taken.RemoveRange(0, _taken.Count - 400);
        }
        // ---- delayed damage ------------------------------------------------------------

        /// <summary>The fire, spirit and poison shares of one character, made on first use.</summary>
        private static List<Share> Pool(Character c, int pool)
        {
            // The three lists are created together on first use, in the PoolFire, PoolSpirit,
            // PoolPoison order.
            if (!_pools.TryGetValue(c, out var p))
                _pools[c] = p = new[] { new List<Share>(), new List<Share>(), new List<Share>() };
            return p[pool];
        }

        private static void AddShare(List<Share> list, Ctx ctx, float amount)
        {
            // Contributors with the same key and the same skill merge into one share.
            foreach (var s in list)
                if (s.Who.Key == ctx.Who.Key && s.Skill == ctx.Skill)
                {
                    s.Left += amount;
                    return;
                }
            list.Add(new Share { Who = ctx.Who, Skill = ctx.Skill, Left = amount });
        }

        /// <summary>Fire and spirit damage added while the effect still burns merges into
        /// it, so the shares are kept; a spent or missing effect starts them over.</summary>
        private static void Burn(Character target, float damage, int pool, int effect)
        {
            try
            {
                // Damage only becomes a share when it arrives inside a tracked hit on this target;
                // otherwise nobody is credited.
                var ctx = damage > 0f ? Top(target) : null;
                if (ctx == null) return;

                var shares = Pool(target, pool);
                // Cached accessors for the effect's private remaining fire and spirit damage,
                // created once on first use.
                _fireLeft ??= AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamageLeft");
                _spiritLeft ??= AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamageLeft");
                var burn = target.GetSEMan().GetStatusEffect(effect) as SE_Burning;
                // This prefix runs before the game adds the damage, so the check reads the effect
                // as it was. With no effect, or nothing left in this pool, old shares are cleared.
                // Otherwise the new damage joins them; for example, A's 5 plus B's 10 gives A 5
                // and B 10.
                if (burn == null || (pool == PoolFire ? _fireLeft(burn) : _spiritLeft(burn)) <= 0f)
                    shares.Clear();
                AddShare(shares, ctx, damage);
            }
            catch (Exception e) { Plugin.Log.LogError($"Damage log (burning): {e}"); }
        }

        /// <summary>Pays a tick out among the shares by what each has left, and takes what
        /// the tick dealt off them. False when there is nobody to pay.</summary>
        private static bool CreditPool(Character target, int pool, float raw, float[] types, float healthAfter, float overkill)
        {
            // A character that never got a share has no pools.
            if (!_pools.TryGetValue(target, out var pools)) return false;
            var list = pools[pool];
            float left = 0f;
            foreach (var entry in list) left += entry.Left;
            // Shares that add up to almost nothing count as nobody to pay.
            if (left <= 0.001f) return false;

            foreach (var entry in list.ToArray())
            {
                // Each share is paid by its fraction of what is left. With A at 30, B at 10 and a
                // 4-point tick, A gets 3 and B gets 1, leaving A at 27 and B at 9.
                float part = entry.Left / left;
                var share = new float[Dmg.Count];
                for (int i = 0; i < Dmg.Count; i++) share[i] = types[i] * part;
                // Overkill is divided by the same fraction as the damage.
                Credit(target, entry.Who, entry.Skill, share, true, 0f, false, healthAfter, overkill * part);
                entry.Left -= Mathf.Max(raw, 0f) * part;
            }
            // Spent shares are dropped, so the next tick splits only among those still owed.
            list.RemoveAll(s => s.Left <= 0.01f);
            return true;
        }

        [HarmonyPatch(typeof(Character), "AddFireDamage")]
        private static class FireIn
        {
            private static void Prefix(Character __instance, float damage)
            {
                // The fire pool is checked against the game's burning effect.
                Burn(__instance, damage, PoolFire, SEMan.s_statusEffectBurning);
            }
        }

        [HarmonyPatch(typeof(Character), "AddSpiritDamage")]
        private static class SpiritIn
        {
            private static void Prefix(Character __instance, float damage)
            {
                // Spirit is checked against the game's spirit effect and kept in its own pool.
                Burn(__instance, damage, PoolSpirit, SEMan.s_statusEffectSpirit);
            }
        }

        /// <summary>
        /// A dose smaller than what the poison still has to deal is ignored; a larger one
        /// replaces it and takes all of its shares.
        /// </summary>
        [HarmonyPatch(typeof(Character), "AddPoisonDamage")]
        private static class PoisonIn
        {
            private static void Prefix(Character __instance, float damage)
            {
                try
                {
                    var ctx = damage > 0f ? Top(__instance) : null;
                    if (ctx == null) return;

                    var poison = __instance.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
                    _poisonLeft ??= AccessTools.FieldRefAccess<SE_Poison, float>("m_damageLeft");
                    // For example, with 20 poison left a dose of 15 is ignored, while a dose of 25
                    // clears the shares and becomes the only one.
                    if (poison != null && damage < _poisonLeft(poison)) return;

                    var shares = Pool(__instance, PoolPoison);
                    shares.Clear();
                    AddShare(shares, ctx, damage);
                }
                catch (Exception e) { Plugin.Log.LogError($"Damage log (poison): {e}"); }
            }
        }

        [HarmonyPatch(typeof(Character), "OnDestroy")]
        private static class Forget
        {
            /// <summary>
            /// Removes the character's pools so the dictionary does not keep destroyed characters.
            /// </summary>
            private static void Postfix(Character __instance) => _pools.Remove(__instance);
        }

        // ---- the source of the player's own hits ----------------------------------------

        /// <summary>
        /// The source of a hit as `weapon|ammo|effect`, by the prefab names of the items
        /// and the area effect's own name.
        /// </summary>
        internal static string Label(ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, string effect)
        {
            // A missing item or drop prefab gives an empty part, and a null effect concatenates as
            // empty. A bow with arrows and no effect gives "bowprefab|arrowprefab|".
            string w = weapon?.m_dropPrefab != null ? weapon.m_dropPrefab.name : "";
            string a = ammo?.m_dropPrefab != null ? ammo.m_dropPrefab.name : "";
            return w + "|" + a + "|" + effect;
        }

        private static bool Mine(Character c) => c != null && c == Player.m_localPlayer;

        /// <summary>
        /// "||" is the label when none of the patched attack, projectile or area calls is in
        /// progress.
        /// </summary>
        private static string PendingLabel =>
            _sources.Count > 0 ? _sources[_sources.Count - 1] : "||";

        private static void Push(string label) => _sources.Add(label);

        private static void Pop(bool pushed)
        {
            if (pushed && _sources.Count > 0) _sources.RemoveAt(_sources.Count - 1);
        }

        /// <summary>
        /// Pushes only when the boss recap is on and the attack belongs to the local player, and
        /// returns whether it pushed, so the finalizer pops exactly once.
        /// </summary>
        private static bool FromAttack(Attack attack)
        {
            try
            {
                if (!BossRecap.Enabled.Value) return false;
                if (AttackCharacter(attack) != Player.m_localPlayer) return false;
                Push(Label(AttackWeapon(attack), null, null));
                return true;
            }
            catch (Exception e) { Plugin.Log.LogError($"Damage log (attack): {e}"); return false; }
        }

        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static class MeleeSource
        {
            /// <summary>
            /// The attack's label stays on the stack for the length of the melee call, so boss hits
            /// made inside it pick it up.
            /// </summary>
            private static void Prefix(Attack __instance, ref bool __state) => __state = FromAttack(__instance);
            private static Exception Finalizer(Exception __exception, bool __state)
            {
                Pop(__state);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        private static class AreaSource
        {
            /// <summary>
            /// Area attacks are labelled the same way as melee ones, with the weapon alone.
            /// </summary>
            private static void Prefix(Attack __instance, ref bool __state) => __state = FromAttack(__instance);
            private static Exception Finalizer(Exception __exception, bool __state)
            {
                Pop(__state);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class ProjectileSource
        {
            /// <summary>
            /// Projectiles record both weapon and ammo. The owner is read from the projectile
            /// because the attack that fired it may have ended.
            /// </summary>
            private static void Prefix(Projectile __instance, ref bool __state)
            {
                __state = false;
                try
                {
                    if (!BossRecap.Enabled.Value) return;
                    if (!Mine(ProjOwner(__instance))) return;
                    Push(Label(ProjWeapon(__instance), ProjAmmo(__instance), null));
                    __state = true;
                }
                catch (Exception e) { Plugin.Log.LogError($"Damage log (projectile): {e}"); }
            }
            private static Exception Finalizer(Exception __exception, bool __state)
            {
                // Pops only what this call pushed, even when OnHit throws.
                Pop(__state);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Aoe), "OnHit")]
        private static class AoeSource
        {
            private static void Prefix(Aoe __instance, ref bool __state)
            {
                __state = false;
                try
                {
                    if (!BossRecap.Enabled.Value) return;
                    if (!Mine(AoeOwner(__instance))) return;
                    // Area hits also carry an effect name found from the area object's prefab.
                    Push(Label(AoeItem(__instance), AoeAmmo(__instance), AoeEffect(Utils.GetPrefabName(__instance.gameObject))));
                    __state = true;
                }
                catch (Exception e) { Plugin.Log.LogError($"Damage log (area): {e}"); }
            }
            private static Exception Finalizer(Exception __exception, bool __state)
            {
                Pop(__state);
                return __exception;
            }
        }

        /// <summary>
        /// Accessors for private game fields, each created once on first use and reused after.
        /// </summary>
        private static AccessTools.FieldRef<SE_Poison, float> _poisonLeft;
        private static AccessTools.FieldRef<SE_Burning, float> _fireLeft, _spiritLeft;
        private static AccessTools.FieldRef<Attack, Humanoid> _attackCharacter;
        private static AccessTools.FieldRef<Attack, ItemDrop.ItemData> _attackWeapon;
        private static AccessTools.FieldRef<Projectile, Character> _projOwner;
        private static AccessTools.FieldRef<Projectile, ItemDrop.ItemData> _projWeapon, _projAmmo;
        private static AccessTools.FieldRef<Aoe, Character> _aoeOwner;
        private static AccessTools.FieldRef<Aoe, ItemDrop.ItemData> _aoeItem, _aoeAmmo;

        private static ItemDrop.ItemData AttackWeapon(Attack attack)
        {
            _attackWeapon ??= AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
            return _attackWeapon(attack);
        }

        private static Humanoid AttackCharacter(Attack attack)
        {
            _attackCharacter ??= AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
            return _attackCharacter(attack);
        }

        private static Character ProjOwner(Projectile p)
        {
            _projOwner ??= AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
            return _projOwner(p);
        }

        private static ItemDrop.ItemData ProjWeapon(Projectile p)
        {
            _projWeapon ??= AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_weapon");
            return _projWeapon(p);
        }

        private static ItemDrop.ItemData ProjAmmo(Projectile p)
        {
            _projAmmo ??= AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_ammo");
            return _projAmmo(p);
        }

        private static Character AoeOwner(Aoe a)
        {
            _aoeOwner ??= AccessTools.FieldRefAccess<Aoe, Character>("m_owner");
            return _aoeOwner(a);
        }

        private static ItemDrop.ItemData AoeItem(Aoe a)
        {
            _aoeItem ??= AccessTools.FieldRefAccess<Aoe, ItemDrop.ItemData>("m_itemData");
            return _aoeItem(a);
        }

        private static ItemDrop.ItemData AoeAmmo(Aoe a)
        {
            _aoeAmmo ??= AccessTools.FieldRefAccess<Aoe, ItemDrop.ItemData>("m_ammo");
            return _aoeAmmo(a);
        }

        /// <summary>The effect an area hit stands for, by its prefab; empty for any other.</summary>
        private static string AoeEffect(string prefab)
        {
            // Only these three prefabs map to an effect name; every other area hit gets an empty
            // effect part.
            switch (prefab)
            {
                case "EL_ExplosiveArrow": return "ExplosiveArrows";
                case "ChainLightning": return "ChainLightning";
                case "skeleton_firenova_aoe": return "Firebrand";
                default: return "";
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class OutgoingToBoss
        {
            /// <summary>
            /// Runs after other postfixes on Character.Damage.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance, HitData hit)
            {
                try
                {
                    if (__instance == null || !__instance.m_boss || !BossRecap.Enabled.Value
                        || Player.m_localPlayer == null) return;
                    // Only hits whose attacker id is the local player's are counted as outgoing.
                    if (hit.m_attacker != Player.m_localPlayer.GetZDOID()) return;
                    // The top of the source stack names the weapon, ammo or effect of the call
                    // this hit happened in.
                    BossFights.Outgoing(__instance, PendingLabel, hit);
                }
                catch (Exception e) { Plugin.Log.LogError($"Boss recap (your hit): {e}"); }
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class BossDeath
        {
            private static void Prefix(Character __instance)
            {
                try
                {
                    // Only the client that owns the boss reports its death.
                    if (__instance != null && __instance.m_boss && __instance.IsOwner() && BossRecap.Enabled.Value)
                        BossFights.Died(__instance);
                }
                catch (Exception e) { Plugin.Log.LogError($"Boss recap: {e}"); }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class LocalDeath
        {
            // Runs first, so the log still holds the hits that killed you.
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance)
            {
                try
                {
                    if (__instance != Player.m_localPlayer) return;
                    if (!DeathRecap.Enabled.Value) return;
                    // Passes a copy, so the recap keeps its own list; clearing afterwards starts
                    // the next life empty.
                    DeathRecap.Record(new List<HitEvent>(_taken), __instance.GetMaxHealth());
                    _taken.Clear();
                }
                catch (Exception e) { Plugin.Log.LogError($"Death recap: {e}"); }
            }
        }

        [HarmonyPatch(typeof(Game), "Logout")]
        private static class Reset
        {
            private static void Postfix()
            {
                // Logging out drops every context, label, pool, logged hit and boss fight, so
                // nothing carries into the next session.
                _ctx.Clear();
                _sources.Clear();
                _pools.Clear();
                _taken.Clear();
                BossFights.Clear();
            }
        }
    }
}
