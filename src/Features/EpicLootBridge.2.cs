/*
 * Reads enchantment data from the Epic Loot mod through reflection, so it works when the mod is
 * loaded and returns fallbacks when it is not. Most entry points first call Bind, which runs once,
 * finds the mod's assembly by its PlayerExtensions type and caches the members it needs. A member
 * that isn't found leaves its cache null, and the calls that need it fall back. Total asks the mod
 * for an effect total, and Resistance combines two totals and asks the mod for the final fraction.
 * Effects lists enchantments from gear and sets, while Text and Name turn an effect type into
 * display text. Failures are logged or swallowed and give zero, empty or fallback results.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace CyroTec.Features;

internal static class EpicLootBridge
{
    /// <summary>Is Epic Loot here, with the part that reads totals?</summary>
    internal static bool Present
    {
        // False when the mod isn't loaded or its total method has fewer than three parameters.
        get { Bind(); return _total != null; }
    }

    // --- Total of one effect type on the player, as the mod counts it.
    internal static float Total(Player player, string type, float scale = 1f)
    {
        Bind();
        if (_total == null || player == null) return 0f;
        try
        {
            // The four-parameter form of the mod's method gets null as its last argument.
            object?[] args = _total.GetParameters().Length == 4 ? new object?[] { player, type, scale, null } : new object?[] { player, type, scale };
            // A null or non-float result throws, and the catch turns that into 0.
            return (float)_total.Invoke(null, args)!;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Epic Loot total {type}: {e.Message}"); return 0f; }
    }

    // --- Resistance to one damage type as the mod works it out, and in uncapped the plain
    // sum of its sources (its own effect and the matching percentage).
    internal static float Resistance(Player player, int dmgType, out float uncapped)
    {
        // uncapped stays 0 for an unmapped type or when the mod is absent.
        uncapped = 0f;
        string? effect = ResistEffect(dmgType);
        if (effect == null || !Present) return 0f;
        // Types 3 to 7 take the elemental percentage, the rest the physical one.
        bool special = dmgType >= 3 && dmgType <= 7;
        // Both totals are requested with scale 0.01.
        float percent = Total(player, special ? "AddElementalResistancePercentage" : "AddPhysicalResistancePercentage", 0.01f);
        uncapped = Total(player, effect, 0.01f) + percent;
        // Without the mod's GetResistanceFraction, or if it throws, the plain sum is clamped to
        // 0..1. uncapped keeps the unclamped sum, which can exceed 1.
        if (_resist == null) return Mathf.Clamp01(uncapped);
        try { return (float)_resist.Invoke(null, new object[] { player, effect, percent })!; }
        catch { return Mathf.Clamp01(uncapped); }
    }

    /// <summary>
    /// Slots 0–8 map to resistance effects, with 8 for chopping. Any other slot gives null, and
    /// Resistance then returns 0.
    /// </summary>
    internal static string? ResistEffect(int dmgType)
    {
        switch (dmgType)
        {
            case 0: return "AddBluntResistancePercentage";
            case 1: return "AddSlashingResistancePercentage";
            case 2: return "AddPiercingResistancePercentage";
            case 8: return "AddChoppingResistancePercentage";
            case 3: return "AddFireResistancePercentage";
            case 4: return "AddFrostResistancePercentage";
            case 5: return "AddLightningResistancePercentage";
            case 6: return "AddPoisonResistancePercentage";
            case 7: return "AddSpiritResistancePercentage";
            default: return null;
        }
    }

    // --- Each active enchantment, from magic gear and active set effects, with its type and value.
    internal struct Effect
    {
        public string Type;
        public float Value;
        /// <summary>
        /// Set effects have no item and leave this null.
        /// </summary>
        public ItemDrop.ItemData? Item; // null for a set effect
    }

    internal static List<Effect> Effects(Player player)
    {
        var list = new List<Effect>();
        Bind();
        // Returns an empty list unless every member it reads was found.
        if (_total == null || player == null || _magicEquipment == null || _getMagicItem == null || _effects == null) return list;
        try
        {
            var gear = _magicEquipment.Invoke(null, new object[] { player }) as System.Collections.IEnumerable;
            if (gear != null)
                foreach (var o in gear)
                {
                    if (o is not ItemDrop.ItemData item) continue;
                    // Equipped items without magic data are skipped.
                    object? mi = _getMagicItem.Invoke(null, new object[] { item });
                    if (mi == null) continue;
                    if (_effects.GetValue(mi) is System.Collections.IEnumerable effs)
                        foreach (var e in effs) list.Add(new Effect { Type = TypeOf(e), Value = ValueOf(e), Item = item });
                }
            if (_setEffects != null)
            {
                // The mod's set-effect method is called with the player and a null second
                // argument.
                var sets = _setEffects.Invoke(null, new object[] { player, null! }) as System.Collections.IEnumerable;
                if (sets != null)
                    foreach (var e in sets) list.Add(new Effect { Type = TypeOf(e), Value = ValueOf(e) });
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Epic Loot effects: {e.Message}"); }
        // Drops entries whose type couldn't be read. After an exception, whatever was gathered
        // before it is still returned.
        list.RemoveAll(e => string.IsNullOrEmpty(e.Type));
        return list;
    }

    private static string? TypeOf(object effect)
    {
        // EffectType may be a property or a field; Bind caches whichever it found.
        if (_effectType is PropertyInfo pi) return pi.GetValue(effect) as string;
        return (_effectType as FieldInfo)?.GetValue(effect) as string;
    }

    private static float ValueOf(object effect)
    {
        // Gives 0 when the value field is missing or doesn't hold a float.
        return _effectValue != null && _effectValue.GetValue(effect) is float f ? f : 0f;
    }

    // How the mod words one effect; falls back to the name and value if that fails.
    internal static string Text(string type, float value)
    {
        Bind();
        try
        {
            // If the definition lookup or the text method is missing, def or the condition fails,
            // and the fallback below is used.
            object? def = _defGet?.Invoke(null, new object[] { type });
            if (def != null && _effectText != null && _effectText.Invoke(null, new object[] { def, value }) is string s && !string.IsNullOrEmpty(s))
                return s;
        }
        catch { }
        // The value shows at most one decimal, so 12.5 prints as 12.5 and 12.0 as 12.
        return $"{ConfigText.Pretty(type)} {value:0.#}";
    }

    // The effect's name from the mod's translations, without its value placeholder.
    internal static string Name(string type, string fallback)
    {
        // The translation key is built from the lower-cased effect type. An empty result means no
        // translation exists.
        string s = L10n.Game("$mod_epicloot_me_" + type.ToLowerInvariant() + "_display", "");
        if (string.IsNullOrEmpty(s)) return fallback;
        // Removes the numeric placeholder with its sign and percent mark. For example, "Fire
        // Resistance +{0}%" becomes "Fire Resistance".
        s = Regex.Replace(s, @"\s*[+\-]?\s*\{0[^}]*\}\s*%?", " ").Trim();
        return s.Length > 0 ? s : fallback;
    }

    /// <summary>
    /// Set before any lookup, so Bind runs at most once even if it fails.
    /// </summary>
    private static bool _tried;
    private static MethodInfo? _total, _magicEquipment, _setEffects, _getMagicItem, _effectText, _defGet, _resist;
    private static FieldInfo? _effects, _effectValue;
    private static MemberInfo? _effectType;

    private static void Bind()
    {
        if (_tried) return;
        _tried = true;
        try
        {
            Type? ext = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic) continue;
                // Assemblies whose GetType throws are skipped.
                try { ext = asm.GetType("EpicLoot.PlayerExtensions", false); }
                catch { continue; }
                if (ext != null) break;
            }
            if (ext == null) return;
            var asmEl = ext.Assembly;
            // Looks up the remaining types only in the assembly that holds PlayerExtensions.
            Type? T(string name) => asmEl.GetType(name, false);
            _total = AccessTools.Method(ext, "GetTotalActiveMagicEffectValue");
            _magicEquipment = AccessTools.Method(ext, "GetMagicEquipment");
            _setEffects = AccessTools.Method(ext, "GetAllActiveSetMagicEffects");
            _getMagicItem = AccessTools.Method(T("EpicLoot.ItemDataExtensions"), "GetMagicItem");
            var mi = T("EpicLoot.MagicItem");
            _effects = AccessTools.Field(mi, "Effects");
            var me = T("EpicLoot.MagicItemEffect");
            _effectValue = AccessTools.Field(me, "EffectValue");
            // A property named EffectType is preferred; otherwise a field of that name is used.
            _effectType = (MemberInfo?)AccessTools.Property(me, "EffectType") ?? AccessTools.Field(me, "EffectType");
            var def = T("EpicLoot.MagicItemEffectDefinition");
            // Needs the definition type to pick the right GetEffectText overload.
            _effectText = def != null ? AccessTools.Method(mi, "GetEffectText", new[] { def, typeof(float) }) : null;
            _defGet = AccessTools.Method(T("EpicLoot.MagicItemEffectDefinitions"), "Get");
            _resist = AccessTools.Method(T("EpicLoot.MagicItemEffects.ModifyResistance"), "GetResistanceFraction");
            // A total method with fewer than three parameters is discarded, which makes Present
            // false.
            if (_total == null || _total.GetParameters().Length < 3) _total = null;
            Plugin.Log.LogInfo(_total != null ? "Epic Loot found: its enchantments show in the stats window." : "Epic Loot found, but not a version the stats window can read.");
        }
        catch (Exception e) { _total = null; Plugin.Log.LogWarning($"Epic Loot not readable: {e.Message}"); }
    }
}
