/*
 * Holds the settings for the skill XP display and the Harmony patch on Skills.RaiseSkill that
 * feeds it. BindConfig registers the settings; many also get a Func with a condition text that
 * checks the Style, Labels, Placement or FloatingText value they depend on. The patch's Prefix
 * snapshots the local player's existing skill, and its Postfix compares after the raise and, when
 * something changed and the skill is not hidden, passes the skill and snapshot to SkillXpBarStack
 * and SkillFloatingText. IsHidden, Percent and SkillName are shared by both of them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyroTec.Features;

/// Shows which skill is gaining XP: an icon with the level, and its XP bar above it. Several
/// skills can show at once, one tile or bar each, oldest leaving for the first free slot.
internal static class SkillXpBars
{
    internal enum BarStyle
    {
        Tiles, // icon over the XP bar, several in a row
        Rows,  // wide bar with the icon inside, several stacked
    }

    internal enum LabelStyle
    {
        NameAndLevel,
        IconOnly,
    }

    internal enum Placement
    {
        BottomRight, // above the key hints
        BelowStamina, // under the stamina bar
        RightSide, // under the minimap
        Custom,
    }

    internal enum FloatMode
    {
        Off,
        EveryGain, // a batched "Skill gained X%" for every XP tick
        LevelUpOnly, // just "Skill N" when a level crosses
    }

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
    internal static ConfigEntry<string> HiddenSkills = null!;
    internal static ConfigEntry<float> Opacity = null!;

    private const string Section = "Skill XP Bars";

    /// <summary>
    /// The HiddenSkills text that _hidden was last built from; a different text rebuilds the set.
    /// </summary>
    private static string? _hiddenFrom;
    /// <summary>
    /// Keys of hidden skills, normalized by Key.
    /// </summary>
    private static readonly HashSet<string> _hidden = new();

    /// <summary>
    /// Must run before anything reads these entries, since they stay null until bound.
    /// </summary>
    internal static void BindConfig(ConfigFile config)
    {
        Enabled = config.Bind(Section, "Enabled", true, "Show a skill on the HUD while you gain XP in it.");
        Style = config.Bind(Section, "Style", BarStyle.Tiles,
            "Tiles: the skill icon over its XP bar, side by side. Rows: a wide bar with the icon at the left, stacked.");
        // Limited to 1 through 10 by its range.
        MaxBars = config.Bind(Section, "MaxBars", 4,
            ConfigText.Desc("Most skills shown at once, fewer if they do not fit. Past this the oldest is replaced.",
                new AcceptableValueRange<int>(1, 10)));
        HiddenSkills = config.Bind(Section, nameof(HiddenSkills), "",
            ConfigText.Desc("Skills never shown, separated by commas: Run, Jump, Sneak. " +
                "Names as the game shows them, or English names, which work in every language."));
        // The lambda reads Style on every call, so it follows later changes of the setting.
        Func<bool> isTiles = () => Style.Value == BarStyle.Tiles;
        TileSize = config.Bind(Section, nameof(TileSize), 64f,
            ConfigText.Desc("Tile width in HUD pixels. A tile is a third taller than wide.",
                new AcceptableValueRange<float>(40, 128), "Tiles", isTiles, "Style is Tiles"));
        TileLevel = config.Bind(Section, nameof(TileLevel), false,
            ConfigText.Desc("The skill level in the tile's corner.", null,
                "Tiles", isTiles, "Style is Tiles"));
        Func<bool> isRows = () => Style.Value == BarStyle.Rows;
        Labels = config.Bind(Section, "Labels", LabelStyle.NameAndLevel,
            ConfigText.Desc("Name And Level: the skill name and level on the bar. Icon Only: just the icon and bar.", null,
                "Rows", isRows, "Style is Rows"));
        ShowGainText = config.Bind(Section, nameof(ShowGainText), true,
            ConfigText.Desc("The XP gained since the bar appeared, as a percent of a level.", null,
                "Rows", () => isRows() && Labels.Value == LabelStyle.NameAndLevel, "Style is Rows and Labels is Name And Level"));
        BarWidth = config.Bind(Section, nameof(BarWidth), 220f,
            ConfigText.Desc("Row width in HUD pixels.", new AcceptableValueRange<float>(100, 500),
                "Rows", isRows, "Style is Rows"));
        BarHeight = config.Bind(Section, nameof(BarHeight), 22f,
            ConfigText.Desc("Row height in HUD pixels.", new AcceptableValueRange<float>(12, 48),
                "Rows", isRows, "Style is Rows"));
        BarColor = config.Bind(Section, "BarColor", new Color(0.86f, 0.66f, 0.28f),
            ConfigText.Desc("Bar color. XP you had shows darker, new XP lighter.", null, "Look"));
        Opacity = config.Bind(Section, nameof(Opacity), 1f,
            ConfigText.Desc("1 is solid; lower shows the game through it.", new AcceptableValueRange<float>(0.2f, 1f),
                "Look", null, null, 0.05f));
        HoldSeconds = config.Bind(Section, nameof(HoldSeconds), 3f,
            ConfigText.Desc("Seconds a skill stays after its last XP.", new AcceptableValueRange<float>(0.5f, 30),
                "Look", null, null, 0.5f));
        FadeSeconds = config.Bind(Section, nameof(FadeSeconds), 0.6f,
            ConfigText.Desc("Seconds the fade-out takes.", new AcceptableValueRange<float>(0f, 5),
                "Look", null, null, 0.1f));
        FloatingText = config.Bind(Section, nameof(FloatingText), FloatMode.EveryGain,
            ConfigText.Desc("XP over your character, like a damage number. Only you see it. Every Gain, Level Up Only, or Off.", null,
                "Floating text"));
        FloatingColor = config.Bind(Section, "FloatingTextColor", new Color(0.45f, 0.72f, 1f),
            ConfigText.Desc("Color of the floating XP text.", null,
                "Floating text", () => FloatingText.Value != FloatMode.Off, "Floating Text is not Off"));
        Position = config.Bind(Section, "Placement", Placement.BottomRight,
            ConfigText.Desc("Bottom Right: above the key hints. Below Stamina: under the stamina bar. Right Side: below the minimap. Custom: at Anchor X and Anchor Y.", null,
                "Placement"));
        Func<bool> isCustom = () => Position.Value == Placement.Custom;
        AnchorX = config.Bind(Section, nameof(AnchorX), 0.5f,
            ConfigText.Desc("Center. 0 is the left of the screen, 1 the right.", new AcceptableValueRange<float>(0, 1),
                "Placement", isCustom, "Placement is Custom", 0.01f));
        AnchorY = config.Bind(Section, nameof(AnchorY), 0.30f,
            ConfigText.Desc("Top edge. 0 is the bottom of the screen, 1 the top.", new AcceptableValueRange<float>(0, 1),
                "Placement", isCustom, "Placement is Custom", 0.01f));
        OffsetX = config.Bind(Section, nameof(OffsetX), 0f,
            ConfigText.Desc("Move left (-) or right (+), in HUD pixels.", new AcceptableValueRange<float>(-400, 400),
                "Placement"));
        OffsetY = config.Bind(Section, nameof(OffsetY), 0f,
            ConfigText.Desc("Move down (-) or up (+), in HUD pixels.", new AcceptableValueRange<float>(-400, 400),
                "Placement"));
    }

    internal static bool IsHidden(Skills.SkillType type)
    {
        // A null setting is treated as empty, and an empty list returns false without touching the
        // cache.
        var text = HiddenSkills.Value ?? "";
        if (text.Length == 0)
            return false;

        // The parse is cached and rebuilt only when the text changes, not on every raise.
        if (text != _hiddenFrom)
        {
            _hiddenFrom = text;
            _hidden.Clear();
            foreach (var part in text.Split(','))
            {
                var key = Key(part);
                // Empty parts, as from ",," or a trailing comma, are dropped.
                if (key.Length > 0)
                    _hidden.Add(key);
            }
        }

        // Matches either the enum name or the localized name, so a typed "Wood Cutting" and an
        // enum named WoodCutting both become the key "woodcutting".
        return _hidden.Contains(Key(type.ToString())) || _hidden.Contains(Key(SkillName(type)));
    }

    // Comparison key only: the enum name, the game's own name and English all unify here, regardless of case or spaces.
    private static string Key(string? s)
    {
        // Removes every whitespace character, not just the ends, and lowercases with the invariant
        // culture: "  Wood Cutting " becomes "woodcutting". Null gives an empty string.
        var sb = new System.Text.StringBuilder();
        var text = s ?? "";
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (!char.IsWhiteSpace(c))
                sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    internal static bool IsLocalPlayer(Skills skills)
    {
        var local = Player.m_localPlayer;
        // Compares game objects, so it is false for another character's Skills or for null.
        return local != null && skills != null && skills.gameObject == local.gameObject;
    }

    // GetSkill() creates a missing entry; only watch skills that already exist.
    internal static Skills.Skill? FindExisting(Skills skills, Skills.SkillType type)
    {
        foreach (var skill in skills.GetSkillList())
            if (skill?.m_info != null && skill.m_info.m_skill == type)
                return skill;
        return null;
    }

    // Progress through the current level from a level and accumulator, clamped 0..1, and 0 at max level.
    internal static float Percent(float level, float accumulator)
    {
        // Level 100 or above shows no progress.
        if (level >= 100f)
            return 0f;
        // Example: level 10.3 gives floor(11.3) = 11, 11^1.5 is about 36.48, half is 18.24, plus
        // 0.5 is 18.74; an accumulator of 9.37 gives 0.5.
        var need = Mathf.Pow(Mathf.Floor(level + 1f), 1.5f) * 0.5f + 0.5f;
        return need > 0f ? Mathf.Clamp01(accumulator / need) : 0f;
    }

    internal static string SkillName(Skills.SkillType type)
    {
        var key = "$skill_" + type.ToString().ToLowerInvariant();
        // Without a Localization instance the key itself is used, which begins with "$" and so
        // falls back to the enum name.
        var name = global::Localization.instance != null ? global::Localization.instance.Localize(key) : key;
        // An empty result or one starting with "[" or "$" counts as untranslated, and the enum
        // name is returned.
        return string.IsNullOrEmpty(name) || name.StartsWith("[") || name.StartsWith("$") ? type.ToString() : name;
    }

    /// Snapshots the local player's skill before a raise and reports the gain after it to the bars
    /// and the floating text.
    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    private static class RaiseSkillPatch
    {
        private static void Prefix(Skills __instance, Skills.SkillType __0, out Snapshot __state)
        {
            // Harmony passes __state from this Prefix to the Postfix of the same call; default
            // leaves Exists false for other characters and for skills not yet present.
            __state = default;
            if (!IsLocalPlayer(__instance))
                return;
            var skill = FindExisting(__instance, __0);
            if (skill != null)
                __state = new Snapshot { Exists = true, Level = skill.m_level, Accumulator = skill.m_accumulator };
        }

        private static void Postfix(Skills __instance, Skills.SkillType __0, Snapshot __state)
        {
            if (!IsLocalPlayer(__instance) || IsHidden(__0))
                return;

            // Looked up again after the raise; with no snapshot, any skill found here counts as a
            // change.
            var skill = FindExisting(__instance, __0);
            // Unchanged level and XP is no gain.
            if (skill == null || (__state.Exists && skill.m_level == __state.Level && skill.m_accumulator == __state.Accumulator))
                return;

            // The bars and the floating text each have their own try, so a failure in one does not
            // stop the other.
            if (Enabled.Value)
            {
                try
                {
                    var stack = SkillXpBarStack.GetOrCreate();
                    // GetOrCreate may return null, and once Failed is set the stack is skipped.
                    if (stack != null && !SkillXpBarStack.Failed)
                        stack.OnXpGained(__instance, skill, __state);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Skill XP bar failed: {e}");
                }
            }

            // Runs whether or not the bars are enabled.
            if (FloatingText.Value != FloatMode.Off)
            {
                try
                {
                    SkillFloatingText.OnXpGained(skill, __state);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Skill floating text failed: {e}");
                }
            }
        }
    }

    internal struct Snapshot
    {
        /// <summary>
        /// False when the skill did not exist before the raise or the Skills was not the local
        /// player's.
        /// </summary>
        public bool Exists;
        public float Level;
        public float Accumulator;
    }
}
