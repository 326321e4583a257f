/*
 * Shows and hides a stats panel inside the inventory, opened by a keyboard key, by a controller
 * button while the inventory is shown, or by calls from other code. Open shows the inventory first
 * when it is hidden and notes that in _openedInventory, so that a normal Close hides it again.
 * Close records its frame so the Escape/B handler on that same frame closes only the window.
 * Harmony hooks on Hud.Update, InventoryGui.Update and InventoryGui.Hide feed key presses, pad
 * presses and inventory closing into Toggle and Close.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features
{
    internal static class StatsWindow
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> Key;
        internal static ConfigEntry<FoodCallout.PadButton> ControllerButton;
        internal static ConfigEntry<bool> ArmorButton;

        private const string Section = "Stats Window";

        internal enum Tab { Stats, Deaths, Bosses }

        /// <summary>
        /// The last tab opened or selected. Toggle and Open fall back to it when no tab is given,
        /// so the window reopens where it was.
        /// </summary>
        private static Tab _tab = Tab.Stats;
        /// <summary>
        /// Time.frameCount of the last Close. The input prefix compares against it so a back press
        /// on the frame the window closed is still swallowed.
        /// </summary>
        private static int  _closedFrame = -1;
        /// <summary>
        /// True only when Open had to show the inventory itself. Close(false) then hides it again,
        /// and Close of either kind clears it.
        /// </summary>
        private static bool _openedInventory;

        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "A stats window in the inventory: health, stamina, regen, speed, carry weight, " +
                "armor and resistances, with what each item, food, potion and Epic Loot " +
                "enchantment adds. Also your death recaps and boss recaps.");
            Key = config.Bind(Section, "Key", new KeyboardShortcut(KeyCode.K),
                ConfigText.Desc("Opens and closes the window, with or without the inventory open.",
                   null, null, () => Enabled.Value, "Stats Window is on"));
            ControllerButton = config.Bind(Section, "ControllerButton", FoodCallout.PadButton.RightStickClick,
                ConfigText.Desc("Controller button that opens and closes the window while the inventory is open.",
                   null, null, () => Enabled.Value, "Stats Window is on"));
            ArmorButton = config.Bind(Section, "ArmorButton", true,
                ConfigText.Desc("Click the armor value in the inventory to open the window. " +
                   "A small mark shows it can be clicked.",
                   null, null, () => Enabled.Value, "Stats Window is on"));

            // Turning the feature off closes the window at once, without hiding the inventory, and
            // refreshes the armor mark.
            Enabled.SettingChanged     += (s, e) => { if (!Enabled.Value) Close(true); ArmorBadge.Sync(); };
            ArmorButton.SettingChanged += (s, e) => ArmorBadge.Sync();
        }

        internal static string PadName(FoodCallout.PadButton b)
        {
            switch (b)
            {
                case FoodCallout.PadButton.LeftStickClick:  return "JoyLStick";
                case FoodCallout.PadButton.RightStickClick: return "JoyRStick";
                case FoodCallout.PadButton.Back:            return "JoyBack";
                default: return null;
            }
        }

        internal static string PadLabel(FoodCallout.PadButton b)
        {
            switch (b)
            {
                case FoodCallout.PadButton.LeftStickClick:  return L10n.Game("$button_ls", "LS");
                case FoodCallout.PadButton.RightStickClick: return L10n.Game("$button_rs", "RS");
                case FoodCallout.PadButton.Back:            return L10n.Game("$button_back", "Back");
                default: return null;
            }
        }

        // The key the window opens with right now: the pad button under a gamepad, the keyboard
        // key otherwise. Empty when this isn't shown.
        internal static string KeyLabel()
        {
            if (Enabled == null || !Enabled.Value) return "";
            // Buttons without a label give null, which becomes an empty string.
            if (ZInput.IsGamepadActive()) return PadLabel(ControllerButton.Value) ?? "";
            else if (Key.Value.MainKey != KeyCode.None) return Key.Value.ToString();
            return "";
        }

        internal static bool IsOpen => StatsPanel.Current != null && StatsPanel.Current.Showing;

        // Where it can open: in the world, on the player. Not while dead, teleporting, in a
        // cutscene or typing.
        private static bool CanOpen()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.InCutscene() || p.IsTeleporting()) return false;
            if (InventoryGui.instance == null) return false;
            if (General.TextFocus() || Menu.IsVisible() || Minimap.IsOpen() || SettingsWindow.IsOpen
                || GameCamera.InFreeFly() || (TextViewer.instance != null && TextViewer.instance.IsVisible()))
                return false;
            // Already in the inventory, or free to open it.
            return InventoryGui.IsVisible() || !Hud.InRadial() && !Hud.InBuildUi() && !StoreGui.IsVisible();
        }

        internal static void Toggle(Tab? tab = null)
        {
            // For example, with the window open on Deaths, Toggle(Bosses) switches to Bosses,
            // while Toggle() or Toggle(Deaths) closes it.
            if (IsOpen && (!tab.HasValue || tab == _tab)) { Close(false); return; }
            Open(tab ?? _tab);
        }

        internal static void Open(Tab tab)
        {
            if (!Enabled.Value || !CanOpen()) return;
            try
            {
                InventoryGui gui = InventoryGui.instance;
                // If the inventory was already up and the window was closed, the player opened the
                // inventory, so it must stay open on close. If the window is already open, the
                // earlier flag is kept.
                if (!InventoryGui.IsVisible()) { gui.Show(null); _openedInventory = true; }
                else if (!IsOpen) _openedInventory = false;

                StatsPanel panel = StatsPanel.For(gui);
                // Returns without storing the tab when no panel exists for this inventory.
                if (panel == null) return;
                _tab = tab;
                panel.Open(tab);
            }
            catch (Exception e) { Plugin.Log.LogError($"Stats window: {e}"); }
        }

        internal static void Close(bool instant)
        {
            StatsPanel panel = StatsPanel.Current;
            if (panel == null || !panel.Showing) return;
            _closedFrame = Time.frameCount;
            panel.Close(instant);
            // An instant close, from InventoryGui.Hide or from turning the feature off, leaves the
            // inventory as it is.
            if (!instant && _openedInventory && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            _openedInventory = false;
        }

        internal static void SelectTab(Tab tab)
        {
            _tab = tab;
            // The tab is stored even with no panel, so the next Open or Toggle uses it.
            if (StatsPanel.Current != null) StatsPanel.Current.Show(tab);
        }

        internal static void Refresh()
        {
            if (IsOpen) StatsPanel.Current.Rebuild();
        }

        // The key. Not while typing or binding a key.
        [HarmonyPatch(typeof(Hud), "Update")]
        private static class WatchKey
        {
            private static void Postfix()
            {
                try
                {
                    // The key is ignored when it is unset, so a cleared binding never toggles.
                    if (!Enabled.Value || Key.Value.MainKey == KeyCode.None || !Key.Value.IsDown())
                        return;
                    if (General.TextFocus() || SettingsWindow.IsCapturing || SettingsWindow.IsTyping)
                        return;
                    Toggle();
                }
                catch (Exception e) { Plugin.Log.LogError($"Stats window (key): {e}"); }
            }
        }

        // Escape or B while the window is open (or on the frame it closed) only closes the
        // window, not the inventory with it.
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class InventoryInput
        {
            /// <summary>
            /// Runs before other prefixes so the back press is taken before anything else reads it.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            private static bool Prefix(InventoryGui __instance)
            {
                try
                {
                    if (!Enabled.Value) return true;
                    if (General.TextFocus() || Menu.IsVisible()) return true;

                    if ((ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
                        && (IsOpen || _closedFrame == Time.frameCount))
                    {
                        Close(false);
                        // Clears B so later readers on this frame don't see it. Returning false
                        // skips InventoryGui.Update, so the game doesn't close the inventory too.
                        ZInput.ResetButtonStatus("JoyButtonB");
                        return false;
                    }

                    // The pad button.
                    string pad = PadName(ControllerButton.Value);
                    if (pad != null && InventoryGui.IsVisible() && ZInput.IsGamepadActive()
                        && ZInput.GetButtonDown(pad))
                    {
                        // Clears the press so the game doesn't also act on the stick click or
                        // Back.
                        ZInput.ResetButtonStatus(pad);
                        Toggle();
                    }
                }
                catch (Exception e) { Plugin.Log.LogError($"Stats window (input): {e}"); }
                return true;
            }

            private static void Postfix(InventoryGui __instance)
            {
                // Harmony runs postfixes even when the prefix skipped the original, so the armor
                // mark is kept up on those frames as well.
                try { ArmorBadge.Ensure(__instance); }
                catch (Exception e) { Plugin.Log.LogError($"Stats window (armor button): {e}"); }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static class InventoryClosed
        {
            /// <summary>
            /// Whenever the inventory hides, the window closes instantly. Close does nothing if the
            /// window is already closed.
            /// </summary>
            private static void Postfix() => Close(true);
        }
    }
}
