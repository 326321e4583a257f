// Plain stand-in of the loot add-on, which the mod reads by reflection only: the type and member
// names that EpicLootBridge looks up. It keeps its own magic-item data (an item's rolled effects
// and socketed gems) and computes its totals from what the player has equipped.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLoot
{
    public class MagicItemEffect
    {
        public string EffectType;
        public float EffectValue;
        public MagicItemEffect(string type, float value) { EffectType = type; EffectValue = value; }
    }

    public class SocketedEffect
    {
        public MagicItemEffect Effect;
        public string SourcePrefab = "";
        public bool Active = true;
        public bool IsActive() => Active && Effect != null;
    }

    public class MagicItem
    {
        public List<MagicItemEffect> Effects = new();
        public List<SocketedEffect> Sockets = new();

        public MagicItemEffect GetSocketEffect(int index) => index >= 0 && index < Sockets.Count ? Sockets[index].Effect : null;

        /// <summary>The definition's text with the value filled in.</summary>
        public static string GetEffectText(MagicItemEffectDefinition def, float value) => string.Format(def.DisplayText, value);

        /// <summary>Every effect the item gives: its own and its active gems'.</summary>
        public IEnumerable<MagicItemEffect> AllEffects() =>
            Effects.Concat(Sockets.Where(s => s.IsActive()).Select(s => s.Effect));
    }

    public class MagicItemEffectDefinition
    {
        public string Type;
        public string DisplayText;
    }

    public static class MagicItemEffectDefinitions
    {
        public static readonly Dictionary<string, MagicItemEffectDefinition> AllDefinitions = new();
        public static MagicItemEffectDefinition Get(string type) => AllDefinitions.TryGetValue(type, out var d) ? d : null;
    }

    public static class ItemDataExtensions
    {
        private static readonly Dictionary<ItemDrop.ItemData, MagicItem> Magic = new();

        public static MagicItem GetMagicItem(this ItemDrop.ItemData item) => item != null && Magic.TryGetValue(item, out var m) ? m : null;
        public static void SetMagicItem(this ItemDrop.ItemData item, MagicItem magic) => Magic[item] = magic;
    }

    public static class PlayerExtensions
    {
        public static List<ItemDrop.ItemData> GetMagicEquipment(Player player) =>
            player.GetInventory().GetEquippedItems().Where(i => i.GetMagicItem() != null).ToList();

        /// <summary>The sum of an effect over the equipped magic items, scaled.</summary>
        public static float GetTotalActiveMagicEffectValue(Player player, string effectType, float scale = 1f, ItemDrop.ItemData ignoreThisItem = null) =>
            GetMagicEquipment(player).Where(i => i != ignoreThisItem)
                .SelectMany(i => i.GetMagicItem().AllEffects())
                .Where(e => e.EffectType == effectType).Sum(e => e.EffectValue) * scale;

        /// <summary>Set bonuses: none of the stand-in's items belong to a set.</summary>
        public static List<MagicItemEffect> GetAllActiveSetMagicEffects(Player player, string effectType = null) => new();
    }
}

namespace EpicLoot.MagicItemEffects
{
    public static class ModifyResistance
    {
        /// <summary>The effect's total as a fraction, with the general bonus, never past 1.</summary>
        public static float GetResistanceFraction(Player player, string effect, float bonus) =>
            Mathf.Clamp01(PlayerExtensions.GetTotalActiveMagicEffectValue(player, effect, 0.01f) + bonus);
    }
}
