/*
 * Holds the Food Reminder settings and makes sure the food callout HUD exists. BindConfig
 * registers the entries, several with a condition lambda and a label naming the entry they depend
 * on. The dismiss helpers turn the chosen controller button into an input name and a localized
 * label, and both return null for None. A Hud.Update postfix creates FoodCalloutHud when either
 * this feature or the buff reminder is enabled.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyroTec.Features;

internal static class FoodCallout
{
    internal static ConfigEntry<bool> Enabled = null!, RunningOut = null!, FinalMinute = null!, CanEatAgain = null!;
    internal static ConfigEntry<float> ThresholdMinutes = null!, ShowSeconds = null!;
    internal static ConfigEntry<bool> NoFood = null!;
    internal static ConfigEntry<EmptyWhen> NoFoodWhen = null!;
    /// <summary>
    /// NoFood means the message waits until every food is gone; AnySlotEmpty means it shows
    /// whenever one slot is free.
    /// </summary>
    internal enum EmptyWhen { NoFood, AnySlotEmpty }
    // A key and a controller button that hide the no-food message.
    internal static ConfigEntry<KeyboardShortcut> DismissKey = null!;
    /// <summary>
    /// Maps the chosen button to the input name it is read by. None gives null, so no controller
    /// button dismisses the message.
    /// </summary>
    internal static string? DismissButtonName()
    {
        switch (DismissButton.Value)
        {
            case PadButton.LeftStickClick: return "JoyLStick";
            case PadButton.RightStickClick: return "JoyRStick";
            case PadButton.Back: return "JoyBack";
            default: return null;
        }
    }

    /// <summary>
    /// Label for the chosen button from the game's translations, with English fallbacks. None gives
    /// null.
    /// </summary>
    internal static string? DismissButtonLabel()
    {
        switch (DismissButton.Value)
        {
            case PadButton.LeftStickClick: return L10n.Game("$button_ls", "LS");
            case PadButton.RightStickClick: return L10n.Game("$button_rs", "RS");
            case PadButton.Back: return L10n.Game("$button_back", "Back");
            default: return null;
        }
    }

    internal static ConfigEntry<PadButton> DismissButton = null!;
    /// <summary>
    /// None makes both dismiss helpers return null.
    /// </summary>
    internal enum PadButton { None, LeftStickClick, RightStickClick, Back }
    internal static ConfigEntry<bool> Sound = null!;
    internal static ConfigEntry<float> SoundVolume = null!, Size = null!, Opacity = null!, AnchorX = null!, AnchorY = null!;

    private const string Section = "Food Reminder";

    /// <summary>
    /// The ranges clamp each value. For example, ThresholdMinutes stays within 1–15 minutes in
    /// half-minute steps, and ShowSeconds within 2–20 seconds.
    /// </summary>
    internal static void BindConfig(ConfigFile config)
    {
        Enabled = config.Bind(Section, "Enabled", true, "Food reminders in a small box at the top of the screen.");
        RunningOut = config.Bind(Section, "RunningOut", true, ConfigText.Desc("Remind when a food is about to run out.", null, "Reminders"));
        ThresholdMinutes = config.Bind(Section, "ThresholdMinutes", 4f,
            ConfigText.Desc("Remind when a food has this many minutes left.", new AcceptableValueRange<float>(1f, 15f), "Reminders", () => RunningOut.Value, "Running Out is on", 0.5f));
        FinalMinute = config.Bind(Section, "FinalMinute", false,
            ConfigText.Desc("A second reminder with one minute left.", null, "Reminders", () => RunningOut.Value, "Running Out is on"));
        CanEatAgain = config.Bind(Section, "CanEatAgain", false,
            ConfigText.Desc("Remind when a food can be eaten again, half way through its time.", null, "Reminders"));
        ShowSeconds = config.Bind(Section, "ShowSeconds", 6f,
            ConfigText.Desc("Seconds a reminder stays on screen.", new AcceptableValueRange<float>(2f, 20f), "Reminders", () => RunningOut.Value || CanEatAgain.Value, "Running Out or Can Eat Again is on", 0.5f));
        NoFood = config.Bind(Section, "NoFoodMessage", true,
            ConfigText.Desc("Keep a message up while you have no food, until you eat or dismiss it. Also after you respawn.", null, "No food"));
        NoFoodWhen = config.Bind(Section, "NoFoodWhen", EmptyWhen.NoFood, ConfigText.Desc("No Food: when all your food is gone. Any Slot Empty: whenever a food slot is free.", null, "No food", () => NoFood.Value, "No Food Message is on"));
        DismissKey = config.Bind(Section, "DismissKey", new KeyboardShortcut(KeyCode.Backspace),
            ConfigText.Desc("Hides the no-food message until you next eat.", null, "No food", () => NoFood.Value, "No Food Message is on"));
        DismissButton = config.Bind(Section, "DismissButton", PadButton.None,
            ConfigText.Desc("Controller button that hides the no-food message. Each also does something in the game (map, run, crouch), so pick the one you use least.", null, "No food", () => NoFood.Value, "No Food Message is on"));
        Sound = config.Bind(Section, "Sound", true, ConfigText.Desc("A soft chime with each reminder.", null, "Sound"));
        SoundVolume = config.Bind(Section, "SoundVolume", 0.35f,
            ConfigText.Desc("Chime volume, on top of the game's own volume.", new AcceptableValueRange<float>(0.05f, 1f), "Sound", () => Sound.Value, "Sound is on", 0.05f));
        Size = config.Bind(Section, "Size", 1f,
            ConfigText.Desc("1 is the normal size.", new AcceptableValueRange<float>(0.75f, 1.5f), "Look", null, null, 0.05f));
        Opacity = config.Bind(Section, "Opacity", 1f,
            ConfigText.Desc("1 is solid; lower shows the game through it.", new AcceptableValueRange<float>(0.2f, 1f), "Look", null, null, 0.05f));
        AnchorX = config.Bind(Section, "AnchorX", 0.5f,
            ConfigText.Desc("Center of the box. 0 is the left of the screen, 1 the right.", new AcceptableValueRange<float>(0f, 1f), "Placement", null, null, 0.01f));
        // Defaults to 0.84 of the screen height for the top of the box.
        AnchorY = config.Bind(Section, "AnchorY", 0.84f,
            ConfigText.Desc("Top of the box. 0 is the bottom of the screen, 1 the top. Moves down by itself to clear the raid banner.", new AcceptableValueRange<float>(0f, 1f), "Placement", null, null, 0.01f));
    }

    /// <summary>
    /// The HUD is created lazily on each Hud.Update, while Enabled or the buff reminder is on.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "Update")]
    private static class EnsureOnHud
    {
        private static void Postfix() { if (Enabled.Value || BuffReminder.Enabled.Value) FoodCalloutHud.Ensure(); }
    }
}
