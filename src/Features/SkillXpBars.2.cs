/*
 * Binds the Skill XP Bars settings and hooks Skills.RaiseSkill so that XP gains of the local
 * player reach the HUD bar stack and the floating text. A Harmony prefix records the skill's level
 * and accumulator before the game raises it. That record is handed to the postfix as the patch
 * state. The postfix compares it with the skill afterward and returns early when nothing changed,
 * otherwise passing the record on so receivers can measure the gain. BindConfig must run before
 * any patched call, because the postfix reads the config entries, and the name and progress
 * helpers here are also used by the floating text.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features;

/*
 * Skill XP bars.
 *
 * A skill appears on the HUD while you gain XP in it and fades out a few seconds after the last
 * gain. The bars themselves are drawn by SkillXpBarStack; this class holds the settings and
 * watches Skills.RaiseSkill for the local player.
 *
 *   Progress within a level = accumulator / requirement, with the requirement being
 *   floor(level + 1)^1.5 * 0.5 + 0.5. A skill at level 100 or above has no progress left.
 */
internal static class SkillXpBars
{
    internal enum BarStyle
    {
        Tiles,
        Rows,
    }

    internal enum LabelStyle
    {
        NameAndLevel,
        IconOnly,
    }

    internal enum FloatMode
    {
        Off,
        EveryGain,
        LevelUpOnly,
    }

    internal enum Placement
    {
        BottomRight,
        BelowStamina,
        RightSide,
        Custom,
    }

    /// <summary>
    /// Every entry stays null until BindConfig assigns it; null! only silences the nullable
    /// warning, so reading Value before binding throws a NullReferenceException.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<BarStyle> Style = null!;
    internal static ConfigEntry<float> TileSize = null!;
    internal static ConfigEntry<bool> TileLevel = null!;
    internal static ConfigEntry<LabelStyle> Labels = null!;
    internal static ConfigEntry<bool> ShowGainText = null!;
    internal static ConfigEntry<Placement> Position = null!;
    internal static ConfigEntry<float> BarWidth = null!;
    internal static ConfigEntry<float> BarHeight = null!;
    internal static ConfigEntry<Color> BarColor = null!;
    internal static ConfigEntry<float> HoldSeconds = null!;
    internal static ConfigEntry<float> FadeSeconds = null!;
    internal static ConfigEntry<int> MaxBars = null!;
    internal static ConfigEntry<float> OffsetX = null!;
    internal static ConfigEntry<float> OffsetY = null!;
    internal static ConfigEntry<float> AnchorX = null!;
    internal static ConfigEntry<float> AnchorY = null!;
    internal static ConfigEntry<FloatMode> FloatingText = null!;
    internal static ConfigEntry<Color> FloatingColor = null!;
    private const string Section = "Skill XP Bars";

    internal static void BindConfig(ConfigFile config)
    {
        Enabled = config.Bind(Section, "Enabled", true,
            "Show a skill on the HUD while you gain XP in it.");
        Style = config.Bind(Section, "Style", BarStyle.Tiles,
            "Tiles: the skill icon with its XP bar underneath, side by side. Rows: a wide bar with the icon on the left, stacked.");
        Position = config.Bind(Section, "Placement", Placement.BottomRight,
            "Bottom Right: above the key hints, growing left. Below Stamina: centered under the stamina bar. Right Side: right edge of the screen, below the minimap. Custom: placed by Anchor X and Anchor Y.");
        TileSize = config.Bind(Section, "TileSize", 64f,
            new ConfigDescription("Tiles: width in HUD pixels. The tile is a third taller than it is wide.",
                new AcceptableValueRange<float>(40f, 128f)));
        TileLevel = config.Bind(Section, "TileLevel", false,
            "Tiles: show the skill level in the tile's corner.");
        Labels = config.Bind(Section, "Labels", LabelStyle.NameAndLevel,
            "Rows: Name And Level shows the skill name and level on the bar. Icon Only: just the icon and the bar.");
        ShowGainText = config.Bind(Section, "ShowGainText", true,
            "Rows with Name And Level: show the XP gained since the bar appeared, as a percent of a level.");
        BarWidth = config.Bind(Section, "BarWidth", 220f,
            new ConfigDescription("Rows: width of one bar in HUD pixels.",
                new AcceptableValueRange<float>(100f, 500f)));
        BarHeight = config.Bind(Section, "BarHeight", 22f,
            new ConfigDescription("Rows: height of one bar in HUD pixels.",
                new AcceptableValueRange<float>(12f, 48f)));
        BarColor = config.Bind(Section, "BarColor", new Color(0.86f, 0.66f, 0.28f, 1f),
            "Bar color. Progress you had is a darker shade, new XP a lighter one.");
        HoldSeconds = config.Bind(Section, "HoldSeconds", 3f,
            new ConfigDescription("Seconds a bar stays fully visible after the last XP gain.",
                new AcceptableValueRange<float>(0.5f, 30f)));
        FadeSeconds = config.Bind(Section, "FadeSeconds", 0.6f,
            new ConfigDescription("Seconds the fade-out takes.",
                new AcceptableValueRange<float>(0f, 5f)));
        MaxBars = config.Bind(Section, "MaxBars", 4,
            new ConfigDescription(
                "Most skills shown at once (fewer if they would not fit on screen). The stalest one is reused past this.",
                new AcceptableValueRange<int>(1, 10)));
        OffsetX = config.Bind(Section, "OffsetX", 0f,
            new ConfigDescription("Nudge left (-) or right (+), in HUD pixels.",
                new AcceptableValueRange<float>(-400f, 400f)));
        OffsetY = config.Bind(Section, "OffsetY", 0f,
            new ConfigDescription("Nudge down (-) or up (+), in HUD pixels.",
                new AcceptableValueRange<float>(-400f, 400f)));
        AnchorX = config.Bind(Section, "AnchorX", 0.5f,
            new ConfigDescription("Custom placement: horizontal center (0 = left of screen, 1 = right).",
                new AcceptableValueRange<float>(0f, 1f)));
        AnchorY = config.Bind(Section, "AnchorY", 0.3f,
            new ConfigDescription("Custom placement: top edge (0 = bottom of screen, 1 = top).",
                new AcceptableValueRange<float>(0f, 1f)));
        FloatingText = config.Bind(Section, "FloatingText", FloatMode.EveryGain,
            "Float each XP gain over your character like a damage number, seen only by you. Level Up Only: just new levels.");
        FloatingColor = config.Bind(Section, "FloatingTextColor", new Color(0.45f, 0.72f, 1f, 1f),
            "Color of the floating XP text.");
    }

    /// <summary>
    /// Compares game objects rather than component references, so the Skills of any other
    /// character, or any call while no local player exists, gives false.
    /// </summary>
    internal static bool IsLocalPlayer(Skills skills)
    {
        Player? local = Player.m_localPlayer;
        return local != null && skills != null && skills.gameObject == local.gameObject;
    }

    // The player's real Skill instance, or null if the player does not have that skill yet.
    internal static Skills.Skill? FindExisting(Skills skills, Skills.SkillType type)
    {
        // A linear scan that returns the first match, skipping null entries and entries without
        // m_info.
        foreach (Skills.Skill skill in skills.GetSkillList())
        {
            if (skill?.m_info != null && skill.m_info.m_skill == type)
            {
                return skill;
            }
        }
        return null;
    }

    /// <summary>Fraction of the way to the next level: Skill.GetLevelPercentage without needing an instance.</summary>
    internal static float Percent(float level, float accumulator)
    {
        // A skill at 100 or above reports zero, so callers that measure gain as level plus
        // fraction see no further growth once the cap is reached.
        if (level >= 100f)
        {
            return 0f;
        }
        // Example: level 10.4 floors to 11 after adding one, 11^1.5 is about 36.48, and halving it
        // and adding 0.5 gives about 18.74, so an accumulator of 9.37 yields 0.5.
        float requirement = Mathf.Pow(Mathf.Floor(level + 1f), 1.5f) * 0.5f + 0.5f;
        // The guard returns 0 whenever the requirement is not positive, which also covers NaN.
        // Clamp01 caps an accumulator above the requirement at 1.
        return requirement > 0f ? Mathf.Clamp01(accumulator / requirement) : 0f;
    }

    internal static string SkillName(Skills.SkillType type)
    {
        // Builds the game's localization token from the enum name; for example, Swords gives
        // "$skill_swords".
        string key = "$skill_" + type.ToString().ToLowerInvariant();
        string localized = Localization.instance != null ? Localization.instance.Localize(key) : key;
        // Falls back to the raw enum name when localization is missing, returns empty text, or
        // returns the token unresolved (starting with "[" or "$").
        return string.IsNullOrEmpty(localized) || localized.StartsWith("[") || localized.StartsWith("$")
            ? type.ToString()
            : localized;
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    private static class RaiseSkillPatch
    {
        /// <summary>
        /// __0 binds RaiseSkill's first argument by position. __state is left at default, with
        /// Exists false, for other characters and for skills the player does not have yet, and the
        /// postfix reads that as having no earlier value.
        /// </summary>
        private static void Prefix(Skills __instance, Skills.SkillType __0, out Snapshot __state)
        {
            __state = default;
            if (!IsLocalPlayer(__instance))
            {
                return;
            }
            var existing = FindExisting(__instance, __0);
            if (existing == null)
            {
                return;
            }
            // The struct holds copies of the two floats, so the postfix can compare them after the
            // game has mutated the same Skill instance.
            __state = new Snapshot { Exists = true, Level = existing.m_level, Accumulator = existing.m_accumulator };
        }

        private static void Postfix(Skills __instance, Skills.SkillType __0, Snapshot __state)
        {
            if (!IsLocalPlayer(__instance))
            {
                return;
            }
            // The skill is looked up again because RaiseSkill may have just created it. In that
            // case the prefix's snapshot has Exists false.
            var existing = FindExisting(__instance, __0);
            if (existing == null)
            {
                return;
            }
            // Skips only when a snapshot exists and both values are exactly equal. A first gain on
            // a newly created skill always proceeds.
            if (__state.Exists && existing.m_level == __state.Level
                && existing.m_accumulator == __state.Accumulator)
            {
                return; // nothing was gained
            }
            // Bars and floating text sit in separate try blocks. An exception in one still lets
            // the other run, and neither exception escapes into the game's RaiseSkill.
            if (Enabled.Value)
            {
                try
                {
                    SkillXpBarStack? stack = SkillXpBarStack.GetOrCreate();
                    // Failed is checked on every gain, so once the stack has failed, no further
                    // calls are routed to it, even though GetOrCreate still returns an instance.
                    if (stack != null && !SkillXpBarStack.Failed)
                    {
                        stack.OnXpGained(__instance, existing, __state);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Skill XP bar failed: {ex}");
                }
            }
            // The floating text is told about every gain unless the mode is Off. It then decides
            // for itself whether LevelUpOnly filters the gain out.
            if (FloatingText.Value != FloatMode.Off)
            {
                try
                {
                    SkillFloatingText.OnXpGained(existing, __state);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Skill floating text failed: {ex}");
                }
            }
        }
    }

    /// <summary>
    /// Passed by value between prefix, postfix and receivers. A default instance means the skill
    /// did not exist before the raise, and then Level and Accumulator are zero and must not be
    /// used.
    /// </summary>
    internal struct Snapshot
    {
        public bool Exists;
        public float Level;
        public float Accumulator;
    }
}
