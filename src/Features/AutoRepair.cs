using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyroTec.Features
{
  internal static class AutoRepair
  {
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> EquippedOnly;
    internal static ConfigEntry<bool> Announce;

    private const string Section = "Auto Repair";

    private static Func<InventoryGui, ItemDrop.ItemData, bool> _canRepair;

    internal static void BindConfig(ConfigFile config)
    {
      Enabled = config.Bind(Section, "Enabled", true,
        "Opening a crafting station repairs every item it can, as if you pressed its repair button for each.");
      EquippedOnly = config.Bind(Section, "EquippedOnly", false,
        "Repair only what you are wearing and holding, not spare gear in your bags.");
      Announce = config.Bind(Section, "Announce", true,
        "Say how many items were repaired, in the middle of the screen.");
    }

    private static void RepairAll(InventoryGui gui)
    {
      Player player = Player.m_localPlayer;
      if (player == null)
        return;
      CraftingStation station = player.GetCurrentCraftingStation();
      // The player must be at a station that repairs and can be used right now.
      if (station == null || !station.m_canRepair || !station.CheckUsable(player, false))
        return;
      // The delegate is built once, on the first repair.
      if (_canRepair == null)
        _canRepair = AccessTools.MethodDelegate<Func<InventoryGui, ItemDrop.ItemData, bool>>(
          AccessTools.Method(typeof(InventoryGui), "CanRepair"));

      List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
      player.GetInventory().GetWornItems(worn);
      int count = 0;
      string last = null;
      foreach (ItemDrop.ItemData item in worn)
      {
        // With EquippedOnly, items that are not equipped are left alone.
        if (EquippedOnly.Value && !item.m_equipped)
          continue;
        if (!_canRepair(gui, item))
          continue;
        float max = item.GetMaxDurability();
        // Skill is raised before durability is reset, because the missing fraction is read from
        // the old durability. For example, 25 of max 100 gives 0.75.
        player.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / max);
        item.m_durability = max;
        count++;
        last = item.m_shared.m_name;
      }
      // If nothing was repaired, there is no effect and no message.
      if (count == 0)
        return;

      station.m_repairItemDoneEffects.Create(
        station.transform.position, Quaternion.identity, null, 1f);
      if (Announce.Value)
        player.Message(MessageHud.MessageType.Center, count == 1
          ? Localization.instance.Localize("$msg_repaired", last)
          : L10n.T("repaired_items", count.ToString()));
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    private static class RepairOnOpen
    {
      private static void Postfix(InventoryGui __instance)
      {
        try
        {
          if (Enabled.Value)
            RepairAll(__instance);
        }
        catch (Exception e)
        {
          Plugin.Log.LogError($"Auto repair: {e}");
        }
      }
    }
  }
}
