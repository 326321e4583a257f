/*
 * Binds the food reminder settings into one config section, and through a Harmony postfix on the
 * HUD's Update calls FoodCalloutHud.Ensure on each HUD update while Enabled is on. BindConfig has
 * to run before the first HUD update, because the postfix reads Enabled.Value and every entry is
 * null until bound.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyroTec.Features;

/// <summary>
/// Settings for the food reminders on the HUD: a food running out, a food that can be
/// eaten again, and a message while you have no food. The widget itself is
/// FoodCalloutHud.
/// </summary>
internal static class FoodCallout
{
    /// <summary>
    /// Each entry is assigned only in BindConfig, so reading any of them earlier throws a null
    /// reference.
    /// </summary>
    internal static ConfigEntry<bool> Enabled, RunningOut, CanEatAgain, NoFood;
    internal static ConfigEntry<EmptyWhen> NoFoodWhen;
    internal static ConfigEntry<KeyboardShortcut> DismissKey;
    internal static ConfigEntry<float> ThresholdMinutes, ShowSeconds, SoundVolume,
        AnchorX, AnchorY;
    internal static ConfigEntry<bool> Sound;

    private const string Section = "Food Reminder";

    /// <summary>
    /// The value of NoFoodWhen that picks the case for the no-food message: every slot empty, or at
    /// least one slot empty.
    /// </summary>
    internal enum EmptyWhen
    {
        NoFood,     // all your food is gone
        AnySlotEmpty // any of the slots is empty
    }

    internal static void BindConfig(ConfigFile config)
    {
        Enabled = config.Bind(Section, "Enabled", true,
            "Food reminders on the HUD. The switches below pick which ones.");
        RunningOut = config.Bind(Section, "RunningOut", true,
            "Remind when a food has less than Threshold Minutes left.");
        // AcceptableValueRange keeps this between 1 and 15 minutes, so a value of 0 or below
        // cannot be set here.
        ThresholdMinutes = config.Bind(Section, "ThresholdMinutes", 4f,
            new ConfigDescription("Running-out reminder: minutes left that trigger it.",
                new AcceptableValueRange<float>(1f, 15f)));
        CanEatAgain = config.Bind(Section, "CanEatAgain", false,
            "Remind when a food can be eaten again (the game allows it once half its time has passed).");
        NoFood = config.Bind(Section, "NoFoodMessage", true,
            "Keep a message up while you have no food, until you eat or press Dismiss Key. Shows on a new character after the arrival, and after respawning.");
        NoFoodWhen = config.Bind(Section, "NoFoodWhen", EmptyWhen.NoFood,
            "No Food: only when all your food is gone. Any Slot Empty: whenever a food slot is free.");
        // The default is Backspace alone, with no modifier keys.
        DismissKey = config.Bind(Section, "DismissKey",
            new KeyboardShortcut(KeyCode.Backspace),
            "Hides the no-food message until you next eat.");
        // Limited to 2 to 20 seconds by the range.
        ShowSeconds = config.Bind(Section, "ShowSeconds", 6f,
            new ConfigDescription("How long a reminder stays on screen.",
                new AcceptableValueRange<float>(2f, 20f)));
        Sound = config.Bind(Section, "Sound", true, "Play a soft chime with each reminder.");
        // Limited to 0.05 to 1, so the chime cannot be set fully silent here; the Sound switch
        // turns it off.
        SoundVolume = config.Bind(Section, "SoundVolume", 0.35f,
            new ConfigDescription("Chime volume (also follows the game's sound settings).",
                new AcceptableValueRange<float>(0.05f, 1f)));
        AnchorX = config.Bind(Section, "AnchorX", 0.5f,
            new ConfigDescription(
                "Horizontal position of the reminder's center (0 = left, 1 = right).",
                new AcceptableValueRange<float>(0f, 1f)));
        // A fraction of the screen height, so the default of 0.84 puts the top edge at 84 percent
        // of the way up.
        AnchorY = config.Bind(Section, "AnchorY", 0.84f,
            new ConfigDescription(
                "Vertical position of the reminder's top edge (0 = bottom, 1 = top). "
                + "It moves down on its own to clear the raid banner.",
                new AcceptableValueRange<float>(0f, 1f)));
    }

    // Called on every HUD update (see FoodCalloutHud.Ensure).
    [HarmonyPatch(typeof(Hud), "Update")]
    private static class EnsureOnHud
    {
        /// <summary>
        /// Enabled is read on every call, so changing it at runtime decides from the next HUD
        /// update whether Ensure is called.
        /// </summary>
        private static void Postfix()
        {
            if (Enabled.Value)
            {
                FoodCalloutHud.Ensure();
            }
        }
    }
}
