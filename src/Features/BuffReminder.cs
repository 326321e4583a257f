/*
 * Decides which timed status effects the buff reminder watches, and supplies its sample icon and
 * chime. Watched accepts the player's own power or any effect whose name starts with GP_.
 * Otherwise it accepts only effects of a minute or more that some item applies on use and that are
 * not ruled out as cooldowns. Two caches support this: _isPower, keyed by effect name hash, and
 * _consumed, rebuilt from the item list whenever ObjectDB.instance changes.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CyroTec.Features
{
    // The Forsaken power, or a mead, about to run out.
    internal static class BuffReminder
    {
        internal static ConfigEntry<bool> Enabled, ForsakenPower, Meads, Sound;
        internal static ConfigEntry<float> ThresholdSeconds, SoundVolume;

        private const string Section = "Buff Reminder";
        private const float MinDuration = 60f; // a mead, not a five-second buff
        private static readonly Dictionary<int, bool> _isPower = new Dictionary<int, bool>(); // per effect hash
        /// <summary>
        /// The ObjectDB that _consumed was built from; a different instance triggers a rebuild.
        /// </summary>
        private static ObjectDB _db;
        private static readonly HashSet<int> _consumed = new HashSet<int>(); // hashes an item gives on use

        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "Remind when the Forsaken power or a mead is about to run out. Shows in the food reminder's box; " +
                "place and size it under Food Reminder.");
            ForsakenPower = config.Bind(Section, "ForsakenPower", true, ConfigText.Desc(
                "The boss power, yours or one a friend used near you.", group: "Reminders"));
            Meads = config.Bind(Section, "Meads", true, ConfigText.Desc(
                "Meads, and anything else you eat or drink for a buff of a minute or more.", group: "Reminders"));
            ThresholdSeconds = config.Bind(Section, "ThresholdSeconds", 30f,
                ConfigText.Desc("Seconds left when the reminder appears. It counts down until the buff ends.",
                new AcceptableValueRange<float>(10f, 120f), "Reminders", step: 5f));
            Sound = config.Bind(Section, "Sound", true, ConfigText.Desc("A soft falling chime with each reminder.",
                group: "Sound"));
            SoundVolume = config.Bind(Section, "SoundVolume", 0.35f,
                ConfigText.Desc("Chime volume, on top of the game's own volume.", new AcceptableValueRange<float>(0.05f, 1f),
                "Sound", () => Sound.Value, "Sound is on", step: 0.05f));
        }

        // Whether an effect is watched, given the player's current Forsaken power.
        internal static bool Watched(StatusEffect se, StatusEffect ownPower)
        {
            // An effect with no positive time to live is never watched. The power test comes
            // first, so a power of any length is watched whenever ForsakenPower is on. A
            // consumable lasting 1200 s passes the 60 s minimum.
            if (se == null || se.m_ttl <= 0f) return false;
            if (IsPower(se, ownPower)) return ForsakenPower.Value;
            return Meads.Value && se.m_ttl >= MinDuration && !IsCooldown(se) && FromConsumable(se.NameHash());
        }

        /// <summary>
        /// A stats effect counts as a cooldown when its longest health, stamina or eitr over-time
        /// window ends more than a second before the effect does. With ttl 300 and a 10 s heal, 10
        /// &lt; 299, so it is skipped. The same heal with duration 0 takes the window 300, which is
        /// not below 299, so it still counts.
        /// </summary>
        private static bool IsCooldown(StatusEffect se)
        {
            if (!(se is SE_Stats stats)) return false;
            float ttl = stats.m_ttl;
            float longest = Mathf.Max(Window(stats.m_healthOverTime, stats.m_healthOverTimeDuration, ttl),
                Mathf.Max(Window(stats.m_staminaOverTime, stats.m_staminaOverTimeDuration, ttl),
                Window(stats.m_eitrOverTime, stats.m_eitrOverTimeDuration, ttl)));
            // A steady tick over the buff's own length still counts.
            return longest > 0f && longest < ttl - 1f;
        }

        /// <summary>
        /// An amount of zero or less gives no window. A positive amount with no duration lasts the
        /// effect's whole ttl.
        /// </summary>
        private static float Window(float amount, float duration, float ttl)
            => amount > 0f ? (duration > 0f ? duration : ttl) : 0f;

        private static bool IsPower(StatusEffect se, StatusEffect ownPower)
        {
            int hash = se.NameHash();
            // The own-power match is checked on every call before the cache, so a change of power
            // is picked up. Only the GP_ name test is cached, once per hash.
            if (ownPower != null && hash == ownPower.NameHash()) return true;
            if (!_isPower.TryGetValue(hash, out bool was)) _isPower[hash] = was = se.name.StartsWith("GP_", System.StringComparison.Ordinal);
            return was;
        }

        private static bool FromConsumable(int hash)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return false;
            // The hash set is rebuilt only when the database instance changes. Entries without an
            // ItemDrop, shared data or a consume effect are skipped.
            if (db != _db)
            {
                _db = db;
                _consumed.Clear();
                foreach (GameObject item in db.m_items)
                {
                    if (item == null) continue;
                    ItemDrop drop = item.GetComponent<ItemDrop>();
                    if (drop == null) continue;
                    if (drop.m_itemData?.m_shared != null && drop.m_itemData.m_shared.m_consumeStatusEffect != null)
                        _consumed.Add(drop.m_itemData.m_shared.m_consumeStatusEffect.NameHash());
                }
            }
            return _consumed.Contains(hash);
        }

        internal static Sprite SampleIcon()
        {
            Player player = Player.m_localPlayer;
            StatusEffect se = null;
            if (player != null) player.GetGuardianPowerHUD(out se, out _);
            // When the player has no power, looks up a fixed effect by the stable hash of its
            // name. Returns null if neither exists.
            if (se == null && ObjectDB.instance != null) se = ObjectDB.instance.GetStatusEffect("GP_Eikthyr".GetStableHashCode());
            return se != null ? se.m_icon : null;
        }

        /// <summary>
        /// Builds the reminder's chime clip through HudKit.Tone from two HudKit.Note values, the
        /// second pitched lower than the first.
        /// </summary>
        internal static AudioClip BuildChime()
        {
            return HudKit.Tone("CyroTec_BuffChime", 0.42f,
                new HudKit.Note(880f, 0f, 0.30f, 9f),
                new HudKit.Note(659.25f, 0.11f, 0.31f, 9f));
        }
    }
}
