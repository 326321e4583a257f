using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CyroTec.Features;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static CyroTec.Tests.Loaded;

namespace CyroTec.Tests
{
    [Collection("Plugin")]
    public class SettingsWindowTests
    {
        private static void Keys(KeyCode key, int times)
        {
            for (int i = 0; i < times; i++) Key(key);
        }

        private static GuiControl Control(string kind, string text) =>
            GUI.Controls.First(c => c.Kind == kind && c.Text == text);

        private static void Mouse(EventType type, Vector2 at) => Event.Queue(new Event { type = type, mousePosition = at });

        private static void Click(GuiControl control)
        {
            Mouse(EventType.MouseDown, control.Rect.center);
            Mouse(EventType.MouseUp, control.Rect.center);
            Frames(2);
        }

        private static Rect Window => Control("Window", "").Rect;

        private static void Hover(Vector2 at)
        {
            Input.mousePosition = new Vector3(at.x, Screen.height - at.y);
            Frames(2);
        }

        /// <summary>The description box has this title.</summary>
        private static bool Described(string title) => GUI.Controls.Any(c => c.Kind == "Draw" && c.Text == title);

        /// <summary>A new window, as a new load makes it from the settings.</summary>
        private static void NewWindow()
        {
            Object.DestroyImmediate(Loaded.Plugin.GetComponent<SettingsWindow>());
            Loaded.Plugin.gameObject.AddComponent<SettingsWindow>();
        }

        /// <summary>Opens a new window with its key, every section closed.</summary>
        private static void Open()
        {
            Reset();
            NewWindow();
            Key(KeyCode.F7);
            Assert.True(SettingsWindow.IsOpen);
        }

        private static void Close()
        {
            Key(KeyCode.F7);
            Assert.False(SettingsWindow.IsOpen);
        }

        [Fact]
        public void KeyboardChangesReachTheFileAndTheWindowComesBackWhereItWasLeft()
        {
            Open();
            // Sections in bind order: General, Skill XP Bars, Weight; Right opens one.
            Keys(KeyCode.DownArrow, 3);
            Key(KeyCode.RightArrow);
            Assert.Contains(GUI.Controls, c => c.Kind == "Label" && c.Text == "Near Limit Percent");
            // The feature's own switch sits in its section's header.
            var header = Control("Button", "Weight");
            Click(GUI.Controls.First(c => c.Kind == "Toggle" && c.Rect.y == header.Rect.y));
            Assert.False(WeightDisplay.Enabled.Value);

            // Show, then Near Limit Percent: a step, then five with Shift.
            Keys(KeyCode.DownArrow, 2);
            Key(KeyCode.RightArrow);
            Assert.Equal(81f, WeightDisplay.NearLimitPercent.Value);
            Key(KeyCode.RightArrow, KeyCode.LeftShift);
            Assert.Equal(86f, WeightDisplay.NearLimitPercent.Value);
            // Delete puts it back to its default.
            Key(KeyCode.Delete);
            Assert.Equal(80f, WeightDisplay.NearLimitPercent.Value);
            Key(KeyCode.LeftArrow);

            // The window is dragged by its title.
            var from = Window.position + new Vector2(100f, 20f);
            Mouse(EventType.MouseDown, from);
            Mouse(EventType.MouseDrag, from + new Vector2(150f, 90f));
            Mouse(EventType.MouseUp, from + new Vector2(150f, 90f));
            Frames(2);
            var moved = Window;
            Assert.Equal(210f, moved.x, 0);
            Assert.Equal(150f, moved.y, 0);

            Close();
            var file = File.ReadAllText(Loaded.Plugin.Config.ConfigFilePath);
            Assert.Contains("[Weight]", file);
            Assert.Matches(@"\[Weight\][^\[]*\nEnabled = false\n", file);
            Assert.Matches(@"\[Weight\][^\[]*\nNearLimitPercent = 79\n", file);
            Assert.Matches(@"\nExpandedSections = [^\n]*Weight", file);

            // A new load: the settings read again, a new window.
            Loaded.Plugin.Config.Reload();
            NewWindow();
            Key(KeyCode.F7);
            Assert.Equal(moved.x, Window.x, 0);
            Assert.Equal(moved.y, Window.y, 0);
            Assert.Contains(GUI.Controls, c => c.Kind == "Label" && c.Text == "Near Limit Percent");

            // The mouse: the row under it is described, and a click focuses it, so its
            // description stays with the mouse away from the list.
            foreach (var name in new[] { "Near Limit Percent", "Show" })
            {
                Hover(Control("Label", name).Rect.center);
                Assert.True(Described(name));
            }
            var title = Window.position + new Vector2(100f, 20f);
            Hover(title);
            Assert.False(Described("Show"));
            Click(Control("Label", "Show"));
            Hover(title);
            Assert.True(Described("Show"));
            Close();
        }

        [Fact]
        public void WindowCapturesKeysSearchesAndPreviews()
        {
            Open();
            // General's first row is the settings key itself: Enter waits for a key.
            Key(KeyCode.DownArrow);
            Key(KeyCode.RightArrow);
            Key(KeyCode.DownArrow);
            Key(KeyCode.Return);
            Assert.True(SettingsWindow.IsCapturing);
            Key(KeyCode.F8);
            Assert.False(SettingsWindow.IsCapturing);
            Assert.Equal(new KeyboardShortcut(KeyCode.F8), General.SettingsKey.Value);

            // Search keeps only the rows that match.
            Key(KeyCode.F, KeyCode.LeftControl);
            Input.Type("fill color");
            Frames(2);
            Assert.Contains(GUI.Controls, c => c.Kind == "Label" && c.Text == "Fill Color");
            Assert.DoesNotContain(GUI.Controls, c => c.Kind == "Label" && c.Text == "Near Limit Percent");
            Key(KeyCode.Return);

            // Enter opens the colour's picker; Right moves its first channel.
            var before = WeightDisplay.FillColor.Value;
            Key(KeyCode.Home);
            for (int i = 0; i < 40 && !Described("Fill Color"); i++) Key(KeyCode.DownArrow);
            Key(KeyCode.Return);
            Key(KeyCode.DownArrow);
            Key(KeyCode.RightArrow, KeyCode.LeftShift);
            Assert.NotEqual(ConfigText.Hex(before), ConfigText.Hex(WeightDisplay.FillColor.Value));

            // Preview: the HUD parts show their samples.
            Click(Control("Toggle", "Preview"));
            Assert.True(SettingsWindow.Previewing);
            Frames(2);
            Assert.True(Shown("CyroTec_SaveCountdown"));
            Assert.True(Shown("CyroTec_LowAmmo"));
            Key(KeyCode.F8);
            Assert.False(SettingsWindow.IsOpen);
            Assert.False(SettingsWindow.Previewing);
        }

        [Fact]
        public void WindowRules()
        {
            Open();
            // While open, the game gets neither the player's input, the wheel, nor Escape, the
            // cursor is free, and the inventory and the large map stay shut.
            Assert.False(Me.TakeInput());
            Input.mouseScrollDelta = new Vector2(0f, 1f);
            Assert.Equal(0f, ZInput.GetMouseScrollWheel());
            Assert.True(Cursor.visible);
            InventoryGui.instance.Show(null);
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            Assert.False(InventoryGui.IsVisible());
            Assert.False(Minimap.IsOpen());
            // Window Scale sizes it.
            General.WindowScale.Value = 1.25f;
            Frames(1);
            Assert.Equal(725f, Window.width);
            Key(KeyCode.Escape);
            Assert.False(Menu.IsVisible());
            Assert.False(SettingsWindow.IsOpen);

            // A slider stepped past its end stays at the end.
            WeightDisplay.NearLimitPercent.Value = 99f;
            NewWindow();
            Key(KeyCode.F7);
            Keys(KeyCode.DownArrow, 3);
            Key(KeyCode.RightArrow);
            Keys(KeyCode.DownArrow, 2);
            Key(KeyCode.RightArrow, KeyCode.LeftShift);
            Assert.True(SettingsWindow.IsOpen);
            Assert.Equal(100f, WeightDisplay.NearLimitPercent.Value);

            // A bad colour text is refused; a good one is taken.
            var old = WeightDisplay.FillColor.Value;
            var field = Control("TextField", ConfigText.Hex(old));
            Click(field);
            Keys(KeyCode.Backspace, 8);
            Input.Type("GGGGGG");
            Frames(2);
            Assert.Equal(ConfigText.Hex(old), ConfigText.Hex(WeightDisplay.FillColor.Value));
            Keys(KeyCode.Backspace, 6);
            Input.Type("FF0000");
            Frames(2);
            Assert.Equal(new Color(1f, 0f, 0f), WeightDisplay.FillColor.Value);
            Key(KeyCode.Return);

            // An inactive entry ignores Enter: Tile Level (after Style, Max Bars, Hidden Skills and
            // Tile Size) is used only with the Tiles style.
            Key(KeyCode.Home);
            Key(KeyCode.DownArrow);
            Key(KeyCode.RightArrow);
            Keys(KeyCode.DownArrow, 5);
            Key(KeyCode.Return);
            Assert.True(SkillXpBars.TileLevel.Value);
            SkillXpBars.Style.Value = SkillXpBars.BarStyle.Rows;
            Frames(1);
            Key(KeyCode.Return);
            Assert.True(SkillXpBars.TileLevel.Value);
            Close();
        }

        [Fact]
        public void PauseMenuButtonOpensTheWindow()
        {
            Reset();
            Menu.instance.Show();
            Frames(1);
            var button = Find("CyroTec_MenuButton").gameObject;
            Assert.True(button.activeInHierarchy);
            EventSystem.SendClick(button);
            Frames(1);
            Assert.True(SettingsWindow.IsOpen);
            Assert.False(Menu.IsVisible());
            Close();
        }

        [Fact]
        public void HideKeyHidesEverythingUntilPressedAgain()
        {
            Reset();
            General.HideKey.Value = new KeyboardShortcut(KeyCode.H);
            Key(KeyCode.H);
            Assert.False(HudKit.Allowed);
            Assert.False(Shown("CyroTec_Weight"));
            Key(KeyCode.H);
            Assert.True(HudKit.Allowed);
            Assert.True(Shown("CyroTec_Weight"));

            // A press while chat has focus does nothing; unset, the key never hides.
            Chat.instance.m_focused = true;
            Key(KeyCode.H);
            Chat.instance.m_focused = false;
            Assert.True(HudKit.Allowed);
            General.HideKey.Value = new KeyboardShortcut(KeyCode.None);
            Key(KeyCode.H);
            Assert.True(HudKit.Allowed);
        }

        [Fact]
        public void LanguageSetupAddsTheModsWordsWithEnglishFallback()
        {
            Reset();
            var loc = Localization.instance;
            Assert.Equal("Dusk in 1:00", loc.Localize("$kwui_dusk_in", "1:00"));
            Assert.Equal("1.5", L10n.Num(1.5f, "0.0"));

            // German has no table of its own: English words, German decimal mark.
            loc.SetLanguage("German");
            try
            {
                Assert.Equal("Saving...", loc.Localize("$kwui_saving"));
                Assert.Equal("Saving...", L10n.T("saving"));
                Assert.Equal("1,5", L10n.Num(1.5f, "0.0"));
            }
            finally { loc.SetLanguage("English"); }
        }
    }
}
