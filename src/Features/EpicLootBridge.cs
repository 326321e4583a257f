/*
 * Reads enchantments, socketed gems, set bonuses and resistances from the loot add-on's assembly
 * entirely by reflection, so nothing here links against it. Bind runs once, on the first call that
 * needs it, finds the add-on's types by name and caches their methods and fields in statics. Every
 * later call checks those statics for null and returns zero, an empty list or fallback text when
 * something did not bind. Total is the core: Present and Resistance rest on it. Effects walks
 * equipped magic items and their sockets into Effect values, which Text and Name turn into display
 * strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace CyroTec.Features;

// Epic Loot, read by reflection. Everything is bound by name: a version with a changed shape reads
// as absent, is logged once, and the stats window goes on without its enchantments.
internal static class EpicLootBridge
{
    /// <summary>
    /// One rolled effect. Item is null for set bonuses. Socket is null for effects rolled on the
    /// item itself; for gems it holds the source prefab name, or empty when that field could not be
    /// read.
    /// </summary>
    internal struct Effect
    {
        public string Type;
        public float Value;
        public ItemDrop.ItemData Item;
        public string Socket;
    }

    /// <summary>
    /// Set before binding starts, so a failed or partial bind is never retried.
    /// </summary>
    static bool _tried;
    static MethodInfo _total, _magicEquipment, _setEffects, _getMagicItem, _effectText, _defGet, _resist;
    static FieldInfo _effects, _effectValue;
    static MemberInfo _effectType;
    static FieldInfo _sockets, _socketSource;
    static MethodInfo _socketEffect, _socketActive;
    /// <summary>
    /// Limits socket failures to one logged warning.
    /// </summary>
    static bool _socketWarned;

    /// <summary>
    /// True only when the totals method bound with at least three parameters.
    /// </summary>
    internal static bool Present
    {
        get
        {
            Bind();
            return _total != null;
        }
    }

    static void Bind()
    {
        if (_tried)
        {
            return;
        }

        _tried = true;

        try
        {
            Type pe = null;
            // Takes the first loaded non-dynamic assembly that defines the extensions type; an
            // assembly whose type lookup throws is skipped.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic)
                {
                    continue;
                }

                try { pe = asm.GetType("EpicLoot.PlayerExtensions"); }
                catch { continue; }
                if (pe != null)
                {
                    break;
                }
            }

            if (pe == null)
            {
                return;
            }

            Assembly addOn = pe.Assembly;
            // Every other type is looked up in that same assembly.
            Type T(string name) => addOn.GetType(name);

            _total = AccessTools.Method(pe, "GetTotalActiveMagicEffectValue");
            _magicEquipment = AccessTools.Method(pe, "GetMagicEquipment");
            _setEffects = AccessTools.Method(pe, "GetAllActiveSetMagicEffects");

            _getMagicItem = AccessTools.Method(T("EpicLoot.ItemDataExtensions"), "GetMagicItem");

            Type mi = T("EpicLoot.MagicItem");
            _effects = AccessTools.Field(mi, "Effects");
            Type me = T("EpicLoot.MagicItemEffect");
            _effectValue = AccessTools.Field(me, "EffectValue");
            // EffectType may be a property or a field; whichever binds is kept, and TypeOf handles
            // both.
            _effectType = (MemberInfo)AccessTools.Property(me, "EffectType") ?? AccessTools.Field(me, "EffectType");
            Type def = T("EpicLoot.MagicItemEffectDefinition");
            // Bound only with the (definition, float) signature, which matches how Text calls it.
            _effectText = def != null ? AccessTools.Method(mi, "GetEffectText", new[] { def, typeof(float) }) : null;
            _defGet = AccessTools.Method(T("EpicLoot.MagicItemEffectDefinitions"), "Get");
            // Epic Loot's own resistance fraction, so the value shown is the one it applies.
            _resist = AccessTools.Method(T("EpicLoot.MagicItemEffects.ModifyResistance"), "GetResistanceFraction");

            Type socketed = T("EpicLoot.SocketedEffect");
            // Socket members are bound only when both types exist. Each can still be null on its
            // own, and AddSockets checks for that.
            if (mi != null && socketed != null)
            {
                _sockets = mi.GetField("Sockets", BindingFlags.Instance | BindingFlags.Public);
                _socketEffect = mi.GetMethod("GetSocketEffect", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
                _socketActive = socketed.GetMethod("IsActive", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                _socketSource = socketed.GetField("SourcePrefab", BindingFlags.Instance | BindingFlags.Public);
            }

            // A totals method with fewer than three parameters cannot take (player, type, scale),
            // so the add-on is treated as absent.
            if (_total != null && _total.GetParameters().Length < 3)
            {
                _total = null;
            }

            Plugin.Log.LogInfo(_total != null
                ? "Epic Loot found: its enchantments show in the stats window."
                : "Epic Loot found, but not a version the stats window can read.");
        }
        catch (Exception e)
        {
            // Any failure while binding leaves the add-on treated as absent from then on.
            _total = null;
            Plugin.Log.LogWarning("Epic Loot not readable: " + e.Message);
        }
    }

    internal static float Total(Player player, string type, float scale = 1f)
    {
        Bind();
        if (_total == null || player == null)
        {
            return 0f;
        }

        try
        {
            // Handles both the three-parameter form and a four-parameter form whose last argument
            // is passed as null.
            object[] args = _total.GetParameters().Length == 4
                ? new object[] { player, type, scale, null }
                : new object[] { player, type, scale };
            return (float)_total.Invoke(null, args);
        }
        catch (Exception e)
        {
            // A failing call logs a warning and counts as zero; it does not clear the binding, so
            // later calls try again.
            Plugin.Log.LogWarning($"Epic Loot total {type}: {e.Message}");
            return 0f;
        }
    }

    /// <summary>
    /// Returns the fraction to apply and sets uncapped to the plain sum of the specific and general
    /// resistances. Types with no resistance effect give 0 for both.
    /// </summary>
    internal static float Resistance(Player player, int dmgType, out float uncapped)
    {
        uncapped = 0f;
        string eff = ResistEffect(dmgType);
        if (eff == null
            || !Present)
        {
            return 0f;
        }

        // Types from Dmg.Fire through Dmg.Spirit take the elemental bonus; the rest take the
        // physical one.
        bool elemental = dmgType is >= Dmg.Fire and <= Dmg.Spirit;
        // The 0.01 scale turns percentages into fractions, so 25 percent reads as 0.25.
        float bonus = Total(player, elemental ? "AddElementalResistancePercentage" : "AddPhysicalResistancePercentage", .01f);
        float specific = Total(player, eff, .01f);

        // Example: 0.3 specific plus 0.1 general gives 0.4 uncapped.
        uncapped = specific + bonus;
        if (_resist == null)
        {
            // Without the add-on's own method the sum is clamped to 0..1, so 1.2 becomes 1.
            return Mathf.Clamp01(uncapped);
        }

        try
        {
            return (float)_resist.Invoke(null, new object[] { player, eff, bonus });
        }
        catch
        {
            return Mathf.Clamp01(uncapped);
        }
    }

    /// <summary>
    /// Types that are not listed give null, which Resistance treats as no resistance.
    /// </summary>
    internal static string ResistEffect(int dmgType) => dmgType switch
    {
        Dmg.Blunt => "AddBluntResistancePercentage",
        Dmg.Slash => "AddSlashingResistancePercentage",
        Dmg.Pierce => "AddPiercingResistancePercentage",
        Dmg.Chop => "AddChoppingResistancePercentage",
        Dmg.Fire => "AddFireResistancePercentage",
        Dmg.Frost => "AddFrostResistancePercentage",
        Dmg.Lightning => "AddLightningResistancePercentage",
        Dmg.Poison => "AddPoisonResistancePercentage",
        Dmg.Spirit => "AddSpiritResistancePercentage",
        _ => null,
    };

    // Everything rolled on what is equipped: item enchantments, sockets, and set bonuses.
    internal static List<Effect> Effects(Player player)
    {
        // Returns an empty list when the add-on is absent, the player is null, or a member needed
        // to walk the equipment did not bind.
        List<Effect> list = new();
        Bind();
        if (_total == null || player == null || _magicEquipment == null || _getMagicItem == null || _effects == null)
        {
            return list;
        }

        try
        {
            // Items whose magic data is null carry no enchantment and are skipped; sockets are
            // read only for items whose Effects field yields a sequence.
            if (_magicEquipment.Invoke(null, new object[] { player }) is IEnumerable worn)
            {
                foreach (object o in worn)
                {
                    if (o is not ItemDrop.ItemData it)
                    {
                        continue;
                    }

                    object magic = _getMagicItem.Invoke(null, new object[] { it });
                    if (magic == null)
                    {
                        continue;
                    }

                    if (_effects.GetValue(magic) is IEnumerable effs)
                    {
                        foreach (object e in effs)
                        {
                            list.Add(new Effect { Type = TypeOf(e), Value = ValueOf(e), Item = it });
                        }

                        AddSockets(list, magic, it);
                    }
                }
            }

            if (_setEffects != null)
            {
                // Set bonuses carry no Item, which marks them as coming from the set rather than
                // from one piece.
                if (_setEffects.Invoke(null, new object[] { player, null }) is IEnumerable set)
                {
                    foreach (object e in set)
                    {
                        list.Add(new Effect { Type = TypeOf(e), Value = ValueOf(e) });
                    }
                }
            }
        }
        catch (Exception e)
        {
            // An error partway through keeps the effects gathered before it.
            Plugin.Log.LogWarning("Epic Loot effects: " + e.Message);
        }

        // Drops effects whose type could not be read as a string; TypeOf returns those as null.
        list.RemoveAll(e => string.IsNullOrEmpty(e.Type));
        return list;
    }

    // Gems set in the item's sockets, each an effect of its own. Empty and inactive sockets are skipped.
    static void AddSockets(List<Effect> list, object magic, ItemDrop.ItemData item)
    {
        // Needs both the socket list and the per-index effect method; without either, an item
        // shows no gems.
        if (_sockets == null || _socketEffect == null || _sockets.GetValue(magic) is not IList sockets)
        {
            return;
        }

        for (int i = 0; i < sockets.Count; i++)
        {
            // Each socket has its own try, so one failing gem leaves the others listed.
            try
            {
                object socket = sockets[i];
                if (socket == null)
                {
                    continue;
                }

                // If the active check did not bind, every filled socket counts; if it did, only a
                // true result counts.
                if (_socketActive != null
                    && !(_socketActive.Invoke(socket, null) is bool on && on))
                {
                    continue;
                }

                // The gem's effect is fetched by index from the magic item, not from the socket
                // object.
                object e = _socketEffect.Invoke(magic, new object[] { i });
                if (e == null)
                {
                    continue;
                }

                string source = _socketSource?.GetValue(socket) as string ?? "";
                list.Add(new Effect { Type = TypeOf(e), Value = ValueOf(e), Item = item, Socket = source });
            }
            catch (Exception e)
            {
                if (!_socketWarned)
                {
                    // Invoke wraps the add-on's exception, so the inner message is logged, and
                    // only once.
                    Plugin.Log.LogWarning("Epic Loot socket: " + (e.InnerException ?? e).Message);
                }

                _socketWarned = true;
            }
        }
    }

    // The item a gem came from, looked up by its prefab name.
    internal static ItemDrop.ItemData SocketItem(string prefab)
    {
        // Returns null when the name is empty, the object database is not loaded, or no item
        // prefab by that name has an ItemDrop.
        if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null)
        {
            return null;
        }

        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData : null;
    }

    /// <summary>
    /// Returns null when nothing bound or the bound member does not hold a string.
    /// </summary>
    static string TypeOf(object effect) => _effectType is PropertyInfo p ? p.GetValue(effect) as string
        : (_effectType as FieldInfo)?.GetValue(effect) as string;

    /// <summary>
    /// Returns zero unless the stored value is a boxed float.
    /// </summary>
    static float ValueOf(object effect) => _effectValue != null && _effectValue.GetValue(effect) is float f ? f : 0f;

    /// <summary>
    /// Prefers the add-on's own formatted text. When the definition, the method or the text is
    /// missing, or the call throws, it falls back to a readable name plus the value with at most
    /// one decimal, so 12.34 shows as 12.3 and 5 as 5.
    /// </summary>
    internal static string Text(string type, float value)
    {
        Bind();
        try
        {
            object def = _defGet?.Invoke(null, new object[] { type });
            if (def != null && _effectText != null
                && _effectText.Invoke(null, new object[] { def, value }) is string text
                && !string.IsNullOrEmpty(text))
            {
                return text;
            }
        }
        catch
        {
        }

        return ConfigText.Pretty(type) + " " + value.ToString("0.#");
    }

    // EL's own localized name for an effect type, with the value placeholder stripped. When there
    // is no string for the type, keep what we had.
    internal static string Name(string type, string fallback)
    {
        // The key is built from the lower-cased effect type.
        string s = L10n.Game("$mod_epicloot_me_" + type.ToLowerInvariant() + "_display", "");
        if (string.IsNullOrEmpty(s))
        {
            return fallback;
        }

        // Removes the value placeholder together with any sign, surrounding spaces and trailing
        // percent, so "Fire Resistance +{0}%" becomes "Fire Resistance". A string that held only
        // the placeholder falls back.
        s = Regex.Replace(s, @"\s*[+\-]?\s*\{0[^}]*\}\s*%?", " ").Trim();
        return s.Length > 0 ? s : fallback;
    }
}
