/*
 * Clones the pause menu's Settings button into a CyroTec button placed right after it, and splices
 * that button into controller navigation. Ensure builds the button once, on Menu.Show.
 * JoinAfterSettings links it again after each menu navigation update, so Settings, the new button
 * and the entry that was below Settings form an explicit up/down chain.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec
{
    /// <summary>
    /// Adds the mod's entry to the pause menu, right below Settings, and opens
    /// <see cref="SettingsWindow"/> from it.
    /// </summary>
    internal static class MenuButton
    {
        private const string ObjectName = "CyroTec_MenuButton";
        private static Button _button;

        private static void JoinAfterSettings(Menu menu)
        {
            if (_button == null) return;
            if (!_button.gameObject.activeInHierarchy) return;
            if (menu.m_settingsButton == null) return;
            var settings = menu.m_settingsButton;
            var following = settings.navigation.selectOnDown;
            // When Settings already points down to the button, nothing is relinked, so repeated
            // navigation updates leave the chain as it is.
            if (following == _button) return; // already linked
            Link(settings, _button);
            if (following != null) Link(_button, following);
        }

        // Navigation only goes where it is aimed, so both directions are set explicitly.
        private static void Link(Selectable up, Selectable down)
        {
            if (up == null || down == null) return;
            var toDown = up.navigation;
            toDown.mode = Navigation.Mode.Explicit;
            toDown.selectOnDown = down;
            up.navigation = toDown;
            var toUp = down.navigation;
            toUp.mode = Navigation.Mode.Explicit;
            toUp.selectOnUp = up;
            down.navigation = toUp;
        }

        private static void Ensure(Menu menu)
        {
            // The cached button is rebuilt only when Unity reports it destroyed, which makes it
            // compare equal to null.
            if (_button != null || menu.m_settingsButton == null) return;
            var settings = menu.m_settingsButton;
            var copy = UnityEngine.Object.Instantiate(settings.gameObject, settings.transform.parent, false);
            copy.name = ObjectName;
            copy.transform.SetSiblingIndex(settings.transform.GetSiblingIndex() + 1);
            _button = copy.GetComponent<Button>();
            // A fresh event drops the listeners copied from Settings, so a click runs only the
            // handler below.
            _button.onClick = new Button.ButtonClickedEvent();
            _button.onClick.AddListener(() =>
            {
                if (Menu.instance != null) Menu.instance.Hide();
                SettingsWindow.Open();
            });
            // Every text in the copy, inactive ones included, is relabelled.
            foreach (var label in copy.GetComponentsInChildren<TMP_Text>(true))
                label.text = "CyroTec";
            JoinAfterSettings(menu);
        }

        [HarmonyPatch(typeof(Menu), "Show")]
        private static class AddOnShow
        {
            private static void Postfix(Menu __instance)
            {
                try { MenuButton.Ensure(__instance); }
                catch (Exception e) { Plugin.Log.LogError($"Pause menu button: {e}"); }
            }
        }

        [HarmonyPatch(typeof(Menu), "UpdateNavigation")]
        private static class JoinNavigation
        {
            private static void Postfix(Menu __instance)
            {
                try { MenuButton.JoinAfterSettings(__instance); }
                catch (Exception e) { Plugin.Log.LogError($"Pause menu button navigation: {e}"); }
            }
        }
    }
}
