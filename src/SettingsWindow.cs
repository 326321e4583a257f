/*
 * Shows an in-game IMGUI window that builds its controls straight from the plugin's BepInEx config
 * entries and lets the player change them with mouse, keyboard or gamepad. Update handles the open
 * key, Escape and gamepad input, and OnGUI scales, places and draws the window through DrawWindow,
 * which walks each section and row. Every Layout pass records the order of focusable items into
 * _nav, and every Repaint records their rects into _rowRects; the next frame uses both for
 * highlighting, hover, scrolling and navigation. SetOpen turns off per-change saving and the
 * game's EventSystem while open, then saves the file once on close. Harmony patches at the end
 * keep the game from taking input or opening its own menus while IsOpen is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using CyroTec.Features;

namespace CyroTec
{
    /// <summary>
    /// The in-game settings window. It works with Unity's own IMGUI, styled as a dark wood panel
    /// with gold ornaments. Every control is generated from the options' own types and
    /// descriptions, so there is no separate list to keep up to date.
    /// </summary>
    internal class SettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component. The
        /// static Open and IsCapturing members go through it, so with no live window Open does
        /// nothing and IsCapturing is false.
        /// </summary>
        private static SettingsWindow _instance;

        /// <summary>
        /// GUI.Window and GUI.FocusWindow must receive the same id for the focus call in OnGUI to
        /// reach this window.
        /// </summary>
        private const int WindowId = 0x4B575549;
        // The window at 100% GUI scale, in pixels as measured on a 1920x1080 screen.
        private const float BaseWidth = 580f;
        private const float BaseHeight = 760f;
        /// <summary>
        /// Smallest size in base pixels. PlaceWindow clamps to it, and the resize grip will not
        /// drag below it.
        /// </summary>
        private const float MinBaseWidth = 460f;
        private const float MinBaseHeight = 420f;
        /// <summary>
        /// The minimum label column; DrawEntry widens it when a translated label is longer.
        /// </summary>
        private const float LabelWidth = 190f;
        private const float RowHeight = 28f;
        private const float TitleBand = 44f;
        /// <summary>
        /// Fixed height of the description box below the list, so the list does not jump as the
        /// text changes.
        /// </summary>
        private const float DescribeHeight = 104f;
        /// <summary>
        /// Gamepad auto-repeat: the first repeat comes 0.35 s after a direction is pressed, then
        /// one step every 0.06 s while it stays held.
        /// </summary>
        private const float RepeatDelay = 0.35f;
        private const float RepeatRate = 0.06f;

        /// <summary>
        /// Starts at -1 to mean no styles have been built yet. SaveWindowRect refuses to save while
        /// it is not positive, and OnGUI only rescales the window size when the old value was
        /// positive.
        /// </summary>
        private float _scale = -1f;
        private Rect _window;
        /// <summary>
        /// False until PlaceWindow has set the first position, either from the saved setting or
        /// from the default.
        /// </summary>
        private bool _windowPlaced;
        private Vector2 _scroll;
        private string _search = "";
        /// <summary>
        /// Names of expanded sections. Awake loads them from General.ExpandedSections and
        /// SetExpanded writes them back there.
        /// </summary>
        private readonly HashSet<string> _expanded = new HashSet<string>();
        private Styles _styles;

        internal static bool IsOpen { get; private set; }
        // True while the window is open with the preview switched on: the HUD parts show sample
        // content for the local player.
        internal static bool Previewing { get; private set; }
        /// <summary>
        /// The preview toggle as the player set it. Previewing is only true when this is set, the
        /// window is open and a local player exists.
        /// </summary>
        private bool _preview;
        /// <summary>
        /// Whether the previews were active on the previous frame, so UpdatePreview can tell when
        /// they switch on and send the off calls once.
        /// </summary>
        private bool _previewWas;
        /// <summary>
        /// SaveOnConfigSet as it was before opening, restored on close.
        /// </summary>
        private bool _wasSaveOnSet;
        /// <summary>
        /// Update ignores Back and gamepad input on this frame, so the same press that opened the
        /// window does not also close it or activate a row.
        /// </summary>
        private int _openedFrame = -1;
        // Closing waits for LateUpdate, after this frame's input has been handled.
        private bool _closeRequested;
        /// <summary>
        /// Whether the game's EventSystem was enabled when the window opened. On close it is only
        /// re-enabled if it was enabled before.
        /// </summary>
        private bool _eventSystemWas;
        private EventSystem _eventSystem;
        /// <summary>
        /// Resize state. _resizeFrom is the screen point of the press, _resizeSize the window size
        /// at the press, and _resizeTo the size being dragged to. _applySize asks OnGUI to set that
        /// size once more after the mouse is released.
        /// </summary>
        private bool _resizing;
        private Vector2 _resizeFrom;
        private Vector2 _resizeSize;
        private Vector2 _resizeTo;
        private bool _applySize;
        // The hue and saturation last picked, kept while the colour is black or grey.
        private ConfigEntryBase _pickFor;
        /// <summary>
        /// Hue and saturation kept for _pickFor, used when the stored colour no longer carries
        /// them.
        /// </summary>
        private float _pickH;
        private float _pickS;
        /// <summary>
        /// Whether the mouse is over the option list, judged against the list rect from the
        /// previous Repaint.
        /// </summary>
        private bool _mouseInList;
        /// <summary>
        /// Two buffers of row rects keyed by entry, section name, PickKey or button object. Track
        /// fills _rectsNext during Repaint, and DrawWindow swaps the two at the end. All hover,
        /// highlight and scroll logic therefore reads the rects from the previous Repaint.
        /// </summary>
        private Dictionary<object, Rect> _rowRects = new Dictionary<object, Rect>();
        private Dictionary<object, Rect> _rectsNext = new Dictionary<object, Rect>();
        // Text being typed, per entry, kept until it is applied or the window closes.
        private readonly Dictionary<ConfigEntryBase, string> _textEdits = new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// The shortcut entry waiting for its next key press. While it is set, OnGUI sends every
        /// event to CaptureKey and Update skips Back and gamepad handling.
        /// </summary>
        private ConfigEntryBase _capturingKey;
        // The colour whose picker is open.
        private ConfigEntryBase _colorOpen;
        // Keyboard and gamepad drive the same highlight; moving the mouse hands it back.
        private object _focus;
        private object _describe;
        /// <summary>
        /// The focus order: a section name string for each header, then its visible rows and any
        /// picker channels, and finally the two bottom buttons. It is built into _navBuilding
        /// during Layout and copied to _nav when the Layout pass ends.
        /// </summary>
        private readonly List<object> _nav = new List<object>();
        private readonly List<object> _navBuilding = new List<object>();
        /// <summary>
        /// True when the highlight follows keyboard or gamepad, false when the mouse is in charge.
        /// It decides whether DrawDescription shows the focused or the hovered row.
        /// </summary>
        private bool _keyboardMode;
        /// <summary>
        /// Asks KeepFocusInView to scroll the focused row into view on the next Repaint. It is set
        /// only by keyboard or gamepad focus changes.
        /// </summary>
        private bool _scrollToFocus;
        /// <summary>
        /// The scroll view's rect from the last Repaint, used by hover tests and by KeepFocusInView
        /// for the visible height.
        /// </summary>
        private Rect _listRect;
        /// <summary>
        /// The last mouse position that counted as movement. Zero means none has been seen yet.
        /// </summary>
        private Vector2 _lastMouse;
        /// <summary>
        /// Which gamepad direction is held, since when, and when it may step again.
        /// </summary>
        private string _heldButton;
        private float _heldSince;
        private float _nextRepeat;

        // The page is collected once, when it is first drawn. The values in it change, the options
        // do not.
        private List<(string Section, List<ConfigEntryBase> Entries)> _sections;

        internal static bool IsCapturing
        {
            // A shortcut capture is in progress.
            get { return _instance != null && _instance._capturingKey != null; }
        }

        private void Awake()
        {
            _instance = this;
            // The setting holds section names joined by '|'. Empty pieces are skipped, so an empty
            // setting gives an empty set.
            foreach (string section in General.ExpandedSections.Value.Split('|'))
            {
                if (section.Length > 0) _expanded.Add(section);
            }
        }

        private void OnDestroy()
        {
            // Closing through SetOpen also saves, restores SaveOnConfigSet and re-enables the
            // EventSystem, so the component going away does not leave the game's UI switched off.
            if (IsOpen) SetOpen(false);
            // The styles own their textures, and only Destroy releases them.
            _styles?.Destroy();
            if (_instance == this) _instance = null;
        }

        internal static void Open()
        {
            // Opening an open window does nothing, because SetOpen returns early.
            if (_instance != null) _instance.SetOpen(true);
        }

        /// <summary>
        /// Runs every frame, even while closed, so the open key works and UpdatePreview can turn
        /// the previews off after closing.
        /// </summary>
        private void Update()
        {
            // Escape closes the window and nothing else: the game's own menus must not open behind it.
            if (_capturingKey == null)
            {
                // Back means Escape, the gamepad's B button or its menu button.
                bool back = ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyMenu");
                // While a text field has focus, the open key and Back do not close the window.
                if (IsOpen && EditingText())
                {
                    // Escape reaches the text field itself; the gamepad's buttons end the editing here.
                    if (back && !ZInput.GetKeyDown(KeyCode.Escape, true)) UnityEngine.GUIUtility.keyboardControl = 0;
                }
                else if (General.SettingsKey.Value.MainKey != KeyCode.None && General.SettingsKey.Value.IsDown() && !General.TextFocus())
                {
                    // Opens or closes only when a key is bound and General.TextFocus() is false.
                    SetOpen(!IsOpen);
                }
                else if (IsOpen && back && Time.frameCount != _openedFrame)
                {
                    // A colour picker is a popup over the window; Escape with it open closes the
                    // picker, not the window.
                    if (_colorOpen != null)
                    {
                        // The picker's channel rows vanish with the picker, so a highlight on one
                        // of them moves back to the colour row itself.
                        if (_focus is PickKey) _focus = _colorOpen;
                        _colorOpen = null;
                    }
                    else _closeRequested = true;
                }
            }
            // The gamepad cancels a capture without changing the shortcut. Keyboard keys, Escape
            // included, are handled in CaptureKey.
            if (_capturingKey != null && (ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyMenu"))) _capturingKey = null;
            // Gamepad input is skipped while capturing and on the frame the window opened.
            if (IsOpen && _capturingKey == null && Time.frameCount != _openedFrame) GamepadInput();
            UpdatePreview();
        }

        private void LateUpdate()
        {
            if (_closeRequested)
            {
                _closeRequested = false;
                SetOpen(false);
            }
        }

        // While previewing, each HUD part shows sample content for the local player.
        private void UpdatePreview()
        {
            // Without a local player there is nothing to preview. If the player goes away, the
            // previews stop even if the toggle is still on.
            bool active = IsOpen && _preview && Player.m_localPlayer != null;
            Previewing = active;
            if (active)
            {
                // GetOrCreate is null-checked before Preview is called on it.
                SkillXpBarStack.GetOrCreate()?.Preview(Player.m_localPlayer.GetSkills());
                // The second argument is true only on the frame the preview becomes active, and
                // only when FoodCallout.Sound is set.
                FoodCalloutHud.Preview(true, !_previewWas && FoodCallout.Sound.Value);
                SaveCountdownHud.Preview(true);
                RestedCountdownHud.Preview(true);
                AmmoWarningHud.Preview(true);
                // The recaps are only shown when their popup is switched on.
                DeathRecapHud.Preview(DeathRecap.Enabled.Value && DeathRecap.Popup.Value);
                BossRecapHud.Preview(BossRecap.Enabled.Value && BossRecap.Popup.Value);
            }
            else if (_previewWas)
            {
                FoodCalloutHud.Preview(false, false);
                SaveCountdownHud.Preview(false);
                RestedCountdownHud.Preview(false);
                AmmoWarningHud.Preview(false);
                DeathRecapHud.Preview(false);
                BossRecapHud.Preview(false);
            }
            // Remembered for the next frame's edge checks.
            _previewWas = active;
        }

        private void SetOpen(bool open)
        {
            // Opening an open window or closing a closed one does nothing, so the save and
            // EventSystem steps run once per change.
            if (open == IsOpen) return;

            ConfigFile config = Plugin.Instance.Config;
            if (open)
            {
                // The window saves once when it closes, so single changes do not write the file.
                _wasSaveOnSet = config.SaveOnConfigSet;
                config.SaveOnConfigSet = false;
                // The settings cannot be changed through a map or inventory that is open behind
                // them, and Escape would close those instead of this window.
                if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                // IsOpen is still false here, so the NoLargeMapBehind and NoInventoryBehind
                // patches do not block these calls that close the game's own screens.
                if (Minimap.instance != null && Minimap.IsOpen()) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                if (Menu.instance != null && Menu.IsVisible()) Menu.instance.Hide();
                // The game's UI only updates while its EventSystem is enabled, so turning it off is what
                // actually stops InventoryGui, Menu and the rest from reacting to the mouse.
                _eventSystem = EventSystem.current;
                _eventSystemWas = _eventSystem != null && _eventSystem.enabled;
                // This disables whichever EventSystem is current at the moment of opening; that
                // same one is re-enabled on close.
                if (_eventSystem != null) _eventSystem.enabled = false;
                _focus = null;
                // With a gamepad in use, the window starts in keyboard mode, so the first Layout
                // pass puts the highlight on the first item.
                _keyboardMode = ZInput.IsGamepadActive();
                // Update compares against this to skip the opening frame.
                _openedFrame = Time.frameCount;
            }
            else
            {
                // The window rect is stored before the file is written, so it is part of the same
                // save.
                SaveWindowRect();
                config.Save();
                // Restored after the save, so the save above happens whatever the old setting was.
                config.SaveOnConfigSet = _wasSaveOnSet;
                _capturingKey = null;
                _colorOpen = null;
                // The preview is always off on the next open. UpdatePreview sends the off calls on
                // the next frame.
                _preview = false;
                // So the displayed notation is rewritten from the value on the next open.
                _textEdits.Clear();
                // Zero releases keyboard control from any text field, so no field keeps the focus
                // into the next open.
                UnityEngine.GUIUtility.keyboardControl = 0;
                // The EventSystem is only switched back on if it was enabled before the window
                // opened.
                if (_eventSystem != null && _eventSystemWas) _eventSystem.enabled = true;
                _eventSystem = null;
            }
            // Set last, so everything above runs with the old state.
            IsOpen = open;
        }

        // True while a text field has keyboard focus: the keys belong to the text, not to whatever
        // is underneath the window.
        private static bool EditingText()
        {
            // This reads IMGUI's global keyboard control, so any control holding it counts, not
            // only this window's fields.
            return UnityEngine.GUIUtility.keyboardControl != 0;
        }

        // True while a text field is being edited and this window is open: Escape belongs to that field.
        internal static bool IsTyping
        {
            get { return IsOpen && EditingText(); }
        }

        private float CurrentScale()
        {
            // Resolution factor relative to 1920x1080, times the game's GUI scale and the plugin's
            // WindowScale. For example, 2560x1440 with both at 1 gives 1.333. The lower bound
            // applies first, so 1280x720 (0.667) becomes 0.857. The upper bound then keeps the
            // minimum window on screen; a 360 px tall screen gives 360/460 = 0.78, below that
            // floor.
            float fromResolution = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
            // 1 when the game has no stored GuiScale.
            float fromPlayer = PlatformPrefs.GetFloat("GuiScale", 1f);
            float scale = fromResolution * fromPlayer * General.WindowScale.Value;
            scale = Mathf.Max(scale, 0.85714287f);
            scale = Mathf.Min(scale, Screen.height / 460f, Screen.width / 500f);
            return scale;
        }

        /// <summary>
        /// Scales a base-pixel size and rounds it to whole pixels. At scale 1.333, P(580) is 773.
        /// </summary>
        private float P(float v) { return Mathf.Round(v * _scale); }

        /// <summary>
        /// On the first call, this sets the default rect and then tries the saved one. Every call
        /// then clamps size and position to the screen, so a changed resolution or a wild saved
        /// value cannot put the window off screen.
        /// </summary>
        private void PlaceWindow()
        {
            float width = P(BaseWidth);
            // The default height never comes closer than 40 scaled pixels to the screen height.
            float height = Mathf.Min(P(BaseHeight), Screen.height - P(40f));
            if (!_windowPlaced)
            {
                _windowPlaced = true;
                _window = new Rect(P(60f), P(60f), width, height);
                string[] saved = General.WindowRect.Value.Split(',');
                // Saved as x,y as fractions of the screen and width,height in base pixels. For
                // example, "0.25,0.1,580,760" at 1920x1080 and scale 1 gives x 480, y 108,
                // 580x760. Any piece that fails to parse leaves the default.
                if (saved.Length == 4
                    && float.TryParse(saved[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(saved[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y)
                    && float.TryParse(saved[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float w)
                    && float.TryParse(saved[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float h))
                {
                    _window = new Rect(x * Screen.width, y * Screen.height, P(w), P(h));
                }
            }
            // If the minimum is wider than the screen, Clamp's upper bound is below its lower
            // bound.
            _window.width = Mathf.Clamp(_window.width, P(MinBaseWidth), Screen.width);
            // The minimum height is capped to the screen height, so Clamp's lower bound stays at
            // or below its upper bound.
            _window.height = Mathf.Clamp(_window.height, Mathf.Min(P(MinBaseHeight), Screen.height), Screen.height);
            // The Max(0, …) keeps the upper bound from going negative when the window is as large
            // as the screen. Such a window is pinned to the left and top edges.
            _window.x = Mathf.Clamp(_window.x, 0f, Mathf.Max(0f, Screen.width - _window.width));
            _window.y = Mathf.Clamp(_window.y, 0f, Mathf.Max(0f, Screen.height - _window.height));
        }

        private void SaveWindowRect()
        {
            // This divides by _scale, so it only saves once a window has been placed and a scale
            // is known.
            if (!_windowPlaced || _scale <= 0f) return;
            // The position is saved as a screen fraction and the size in base pixels, so the
            // window keeps its place across resolutions and its size across scales. For example, x
            // 480 on a 1920 wide screen is "0.25", and a width of 773 at scale 1.333 is "580".
            // PlaceWindow reads it back the same way.
            General.WindowRect.Value = string.Join(",",
                (_window.x / Screen.width).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                (_window.y / Screen.height).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                (_window.width / _scale).ToString("0", System.Globalization.CultureInfo.InvariantCulture),
                (_window.height / _scale).ToString("0", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Unity calls this once per GUI event, so Layout, Repaint, mouse and key events each run
        /// through it in turn.
        /// </summary>
        private void OnGUI()
        {
            if (!IsOpen) return;

            float scale = CurrentScale();
            // Font sizes and pixel sizes are fixed inside Styles, so a new scale or language needs
            // a new set. The old textures are destroyed first.
            if (_styles == null || !Mathf.Approximately(scale, _scale) || _styles.Language != L10n.Language)
            {
                float oldScale = _scale;
                _scale = scale;
                _styles?.Destroy();
                _styles = new Styles(scale, L10n.Language);
                // Keep the window's size relative to the new scale.
                if (oldScale > 0f && _windowPlaced)
                {
                    // For example, a 580 px wide window going from scale 1 to 1.5 becomes 870 px,
                    // keeping the same size in base pixels.
                    _window.width *= scale / oldScale;
                    _window.height *= scale / oldScale;
                }
            }
            // GUI.matrix is shared IMGUI state. Resetting it means every size here is in plain
            // screen pixels, and all scaling comes from P.
            UnityEngine.GUI.matrix = Matrix4x4.identity;
            PlaceWindow();

            Event current = Event.current;
            // During a capture, every event goes to CaptureKey and none to navigation. Otherwise
            // only KeyDown events reach KeyboardInput.
            if (_capturingKey != null) CaptureKey();
            else if (current.type == EventType.KeyDown) KeyboardInput(current);
            // The mouse takes over again only when it actually moves, not on jitter.
            if (current.type == EventType.Repaint)
            {
                // A squared distance of 4 is a 2 px move.
                if ((current.mousePosition - _lastMouse).sqrMagnitude > 4f)
                {
                    // The first position seen only sets the starting point.
                    if (_lastMouse != Vector2.zero) _keyboardMode = false;
                    _lastMouse = current.mousePosition;
                }
            }
            // A click anywhere ends text editing.
            if (current.type == EventType.MouseDown) UnityEngine.GUIUtility.keyboardControl = 0;

            // GUI.Window returns the rect as DragWindow may have moved it, so the position is kept
            // from frame to frame.
            _window = UnityEngine.GUI.Window(WindowId, _window, DrawWindow, "", _styles.Window);
            // While dragging the grip, the size is forced to _resizeTo on every event. After the
            // mouse is released, _applySize applies it once more. PlaceWindow clamps it on the
            // next event.
            if (_resizing || _applySize)
            {
                _window.size = _resizeTo;
                _applySize = false;
            }
            // Window focus is claimed on the opening frame and the one after it, so the window is
            // in front and takes the first input.
            if (Time.frameCount == _openedFrame || Time.frameCount == _openedFrame + 1)
            {
                UnityEngine.GUI.FocusWindow(WindowId);
            }
        }

        /// <summary>
        /// Runs for every event inside the window, and Layout and Repaint must see the same
        /// sequence of controls. Keyboard moves between them only take effect through _nav, which
        /// is rebuilt at the end of the Layout pass.
        /// </summary>
        private void DrawWindow(int id)
        {
            ConfigFile config = Plugin.Instance.Config;

            if (_sections == null)
            {
                // Entries are grouped by section in the order of config.Keys. Hidden entries are
                // dropped, and sections left empty are dropped too.
                _sections = config.Keys.GroupBy(k => k.Section)
                    .Select(g => (Section: g.Key,
                                  Entries: g.Select(d => config[d]).Where(e => !ConfigText.IsHidden(e)).ToList()))
                    .Where(s => s.Entries.Count > 0)
                    .ToList();
            }

            bool layout = Event.current.type == EventType.Layout;
            bool draw = Event.current.type == EventType.Repaint;
            // A new focus order is gathered only during Layout, and new rects only during Repaint.
            if (layout) _navBuilding.Clear();
            if (draw) _rectsNext.Clear();

            UnityEngine.GUI.Label(new Rect(0f, 0f, _window.width, P(TitleBand)),
                "CyroTec  <size=" + P(15f) + "><color=#B3A38C>v" + Plugin.Version + "</color></size>", _styles.Title);
            // The X is drawn as a texture on top of the button instead of the font's glyph.
            Rect closeRect = new Rect(_window.width - P(40f), P(8f), P(30f), P(RowHeight));
            // Closing is deferred to LateUpdate through _closeRequested, not done in the middle of
            // drawing.
            if (UnityEngine.GUI.Button(closeRect, UnityEngine.GUIContent.none, _styles.CloseX)) _closeRequested = true;
            if (draw) UnityEngine.GUI.DrawTexture(new Rect(closeRect.center.x - P(6f), closeRect.center.y - P(6f), P(12f), P(12f)), _styles.Cross);

            // Everything below the title band is laid out in an area inset 14 scaled pixels on the
            // sides and 12 at the bottom.
            UnityEngine.GUILayout.BeginArea(new Rect(P(14f), P(TitleBand), _window.width - P(28f), _window.height - P(TitleBand) - P(12f)));

            UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUILayout.Height(P(30f)));
            // The name lets the placeholder check and Ctrl+F find the search field.
            UnityEngine.GUI.SetNextControlName("kwui_search");
            // The search text is capped at 60 characters.
            string search = UnityEngine.GUILayout.TextField(_search, 60, _styles.Field, UnityEngine.GUILayout.Height(P(RowHeight)), UnityEngine.GUILayout.ExpandWidth(true));
            Rect searchRect = UnityEngine.GUILayoutUtility.GetLastRect();
            if (search != _search)
            {
                _search = search;
                // A new search goes back to the top of the list.
                _scroll = Vector2.zero;
            }
            // The hint text is painted over the empty field only on Repaint, and only while the
            // field has no focus.
            if (_search.Length == 0 && draw && UnityEngine.GUI.GetNameOfFocusedControl() != "kwui_search")
            {
                _styles.Placeholder.Draw(searchRect, L10n.T("win_search"), false, false, false, false);
            }
            UnityEngine.GUILayout.Space(P(6f));
            if (UnityEngine.GUILayout.Button(L10n.T("win_expand_all"), _styles.Small, UnityEngine.GUILayout.Height(P(RowHeight)))) SetExpanded(_sections.Select(s => s.Section), true);
            if (UnityEngine.GUILayout.Button(L10n.T("win_collapse_all"), _styles.Small, UnityEngine.GUILayout.Height(P(RowHeight)))) SetExpanded(_sections.Select(s => s.Section), false);
            UnityEngine.GUILayout.EndHorizontal();

            UnityEngine.GUILayout.Space(P(6f));
            // Read before the scroll view begins, from the previous Repaint's list rect.
            _mouseInList = _listRect.Contains(Event.current.mousePosition);
            _scroll = UnityEngine.GUILayout.BeginScrollView(_scroll, false, false, UnityEngine.GUIStyle.none, _styles.Scrollbar, UnityEngine.GUILayout.ExpandHeight(true));
            // Counts the sections that drew anything, so an empty search shows the no-results
            // line.
            int shown = 0;
            foreach ((string name, List<ConfigEntryBase> entries) in _sections)
            {
                if (DrawSection(name, entries)) shown++;
            }
            if (shown == 0) UnityEngine.GUILayout.Label(L10n.T("win_no_results"), _styles.Hint, UnityEngine.GUILayout.Height(P(RowHeight)));
            UnityEngine.GUILayout.EndScrollView();
            // After EndScrollView, GetLastRect is the scroll view itself. It is only read on
            // Repaint, where layout rects are final.
            if (draw) _listRect = UnityEngine.GUILayoutUtility.GetLastRect();

            UnityEngine.GUILayout.Space(P(6f));
            DrawDescription();
            UnityEngine.GUILayout.Space(P(6f));

            UnityEngine.GUILayout.BeginHorizontal();
            bool playerThere = Player.m_localPlayer != null;
            // The preview toggle is greyed out and ignores clicks with no local player. Its label
            // then asks the player to be in game.
            UnityEngine.GUI.enabled = playerThere;
            _preview = UnityEngine.GUILayout.Toggle(_preview, playerThere ? L10n.T("win_preview") : L10n.T("win_preview_ingame"), _styles.Button, UnityEngine.GUILayout.Height(P(34f)));
            // The bottom buttons are tracked after all list rows, so they come last in _nav.
            Track(PreviewButton, layout);
            UnityEngine.GUI.enabled = true;
            UnityEngine.GUILayout.FlexibleSpace();
            // The game's own text for close, with "Close" as the fallback.
            if (UnityEngine.GUILayout.Button(L10n.Game("$menu_close", "Close"), _styles.Button, UnityEngine.GUILayout.MinWidth(P(110f)), UnityEngine.GUILayout.Height(P(34f)))) _closeRequested = true;
            Track(CloseButton, layout);
            UnityEngine.GUILayout.EndHorizontal();

            UnityEngine.GUILayout.EndArea();

            // The grip is handled before DragWindow, so a press on the grip resizes instead of
            // dragging.
            ResizeGrip();
            // The drag area is the title band minus the rightmost 48 scaled pixels. The close
            // button, at width − 40, lies outside it.
            UnityEngine.GUI.DragWindow(new Rect(0f, 0f, _window.width - P(48f), P(TitleBand)));

            if (draw)
            {
                (_rowRects, _rectsNext) = (_rectsNext, _rowRects);
                // Runs after the swap, so it scrolls using this Repaint's fresh rects.
                KeepFocusInView();
            }
            if (layout)
            {
                _nav.Clear();
                _nav.AddRange(_navBuilding);
                // A focused item that is gone, from a collapsed section, a filter or a closed
                // picker, loses the focus. In keyboard mode, the first item then takes it.
                if (_focus != null && !_nav.Contains(_focus)) _focus = null;
                if (_focus == null && _keyboardMode && _nav.Count > 0) _focus = _nav[0];
            }
        }

        /// <summary>
        /// Draws one section header and, if expanded, its rows. It returns false only when a search
        /// leaves nothing in this section, so the section is skipped entirely.
        /// </summary>
        private bool DrawSection(string name, List<ConfigEntryBase> entries)
        {
            // The feature's own switch sits in the header instead of among the rows.
            ConfigEntryBase on = entries.FirstOrDefault(e => e.Definition.Key == "Enabled" && e.SettingType == typeof(bool));
            string shown = SectionName(name);

            bool searching = _search.Trim().Length > 0;
            List<ConfigEntryBase> matching = entries;
            if (searching)
            {
                // A search that matches the section's name keeps every row of that section.
                bool sectionMatch = Matches(shown) || Matches(name);
                matching = entries.Where(e => sectionMatch || Matches(Label(e)) || Matches(Describe(e)) || Matches(e.Definition.Key)).ToList();
                // Returns before any control is drawn, so the section adds nothing to the layout
                // or to _nav.
                if (matching.Count == 0) return false;
            }
            // A search shows every matching section expanded without changing the stored set, so
            // clearing the search restores the previous state.
            bool expanded = searching || _expanded.Contains(name);

            bool layout = Event.current.type == EventType.Layout;
            // Counts every entry of the section that differs from its default, including rows
            // hidden by the search.
            int changedHere = entries.Count(IsChanged);

            UnityEngine.GUILayout.BeginHorizontal(_styles.Header);
            if (UnityEngine.GUILayout.Button(shown, _styles.HeaderButton, UnityEngine.GUILayout.MinWidth(0f), UnityEngine.GUILayout.ExpandWidth(true), UnityEngine.GUILayout.Height(P(32f))))
            {
                // Clicking a header while searching only moves the focus. Sections cannot be
                // collapsed while the search forces them open.
                if (!searching) SetExpanded(new[] { name }, !expanded);
                Focus(name, keyboard: false);
            }
            // The header button's rect, used to place the arrow and the changed-count note on top
            // of it.
            Rect headerRect = UnityEngine.GUILayoutUtility.GetLastRect();
            if (Event.current.type == EventType.Repaint)
            {
                Texture2D arrow = expanded ? _styles.ArrowDown : _styles.ArrowRight;
                UnityEngine.GUI.DrawTexture(new Rect(headerRect.x + P(8f), headerRect.center.y - P(6f), P(12f), P(12f)), arrow);
                if (changedHere > 0)
                {
                    // The changed note starts just after the width of the header text, plus 6
                    // scaled pixels.
                    float labelWidth = _styles.HeaderButton.CalcSize(new GUIContent(shown)).x;
                    Rect changedRect = new Rect(headerRect.x + labelWidth + P(6f), headerRect.y, headerRect.width - labelWidth - P(6f), headerRect.height);
                    _styles.Changed.Draw(changedRect, L10n.T("win_changed", changedHere.ToString()), false, false, false, false);
                }
            }
            // The Reset all button only appears when something in the section differs from its
            // default.
            if (changedHere > 0 && UnityEngine.GUILayout.Button(L10n.T("win_reset_all"), _styles.Small, UnityEngine.GUILayout.Height(P(26f)))) ResetAll(entries);
            if (on != null) OnOff(on, P(72f));
            UnityEngine.GUILayout.EndHorizontal();
            // Headers are tracked under their section name string. JumpSection, Activate and
            // Change recognise headers by that type.
            Track(name, layout);

            if (expanded)
            {
                // With the feature switched off, its rows are dimmed but stay usable. Only rows
                // that ConfigText.IsActive rejects are disabled.
                bool featureOn = on == null || (bool)on.BoxedValue;
                string group = null;
                foreach (ConfigEntryBase entry in matching)
                {
                    // The header switch is not drawn again as a row.
                    if (ReferenceEquals(entry, on)) continue;
                    // A group heading is written whenever the group differs from the previous
                    // row's. Rows without a group after a grouped row get no heading, and a group
                    // split by other rows shows its heading again.
                    string wanted = ConfigText.MetaOf(entry)?.Group;
                    if (wanted != group)
                    {
                        group = wanted;
                        if (group != null) UnityEngine.GUILayout.Label(GroupName(group), _styles.Group, UnityEngine.GUILayout.Height(P(24f)));
                    }
                    DrawEntry(entry, featureOn, layout);
                }
                UnityEngine.GUILayout.Space(P(8f));
            }
            UnityEngine.GUILayout.Space(P(4f));
            return true;
        }

        /// <summary>
        /// Draws one row: the highlight, the label, the type's control, and the reset button or an
        /// equal gap. It also opens the colour picker under the row when it belongs to this entry.
        /// </summary>
        private void DrawEntry(ConfigEntryBase entry, bool featureOn, bool layout)
        {
            // The rules live in ConfigText so that what the window greys out is exactly what the
            // code ignores there.
            bool active = ConfigText.IsActive(entry);
            // The focus highlight is only drawn in keyboard mode; otherwise the mouse hover shows
            // instead.
            bool focused = _keyboardMode && Equals(_focus, entry);

            // The rect comes from the previous Repaint, because this Repaint's rect is not known
            // until the row has been laid out.
            if (Event.current.type == EventType.Repaint && _rowRects.TryGetValue(entry, out Rect row))
            {
                if (focused) UnityEngine.GUI.DrawTexture(row, _styles.RowFocus);
                else if (!_keyboardMode && row.Contains(Event.current.mousePosition)) UnityEngine.GUI.DrawTexture(row, _styles.RowHover);
            }

            Color was = UnityEngine.GUI.color;
            // Alpha 0.55 when the row is usable but its feature is off, 0.38 when the row itself
            // is inactive.
            if (!featureOn || !active) UnityEngine.GUI.color = new Color(1f, 1f, 1f, active ? 0.55f : 0.38f);
            // A disabled row draws its controls but ignores their input.
            UnityEngine.GUI.enabled = active;
            UnityEngine.GUILayout.BeginHorizontal(UnityEngine.GUILayout.MinHeight(P(RowHeight)));
            UnityEngine.GUILayout.Space(P(8f));
            GUIContent label = new GUIContent(Label(entry));
            // Grows past LabelWidth for long labels, so longer translations are not cut off.
            float labelWidth = Mathf.Max(P(LabelWidth), _styles.Label.CalcSize(label).x + P(8f));
            UnityEngine.GUILayout.Label(label, _styles.Label, UnityEngine.GUILayout.Width(labelWidth), UnityEngine.GUILayout.Height(P(RowHeight)));
            DrawControl(entry);
            // The reset button's space stays even when there is nothing to reset, so the controls
            // after it do not move around as values are changed.
            if (IsChanged(entry))
            {
                if (UnityEngine.GUILayout.Button(L10n.T("win_reset"), _styles.Small, UnityEngine.GUILayout.Width(P(64f)), UnityEngine.GUILayout.Height(P(26f)))) ResetAll(new[] { entry });
            }
            else
            {
                // The gap is as wide as the reset button plus its margins, so the row's layout is
                // the same with or without the button.
                UnityEngine.GUILayout.Space(P(64f) + _styles.Small.margin.horizontal);
            }
            UnityEngine.GUILayout.EndHorizontal();
            // Both are global GUI state and are restored, or every later row would inherit them.
            UnityEngine.GUI.enabled = true;
            UnityEngine.GUI.color = was;
            // The entry is tracked after the row, so GetLastRect is the row's horizontal group.
            Track(entry, layout);

            // A click on a row moves the focus there without switching to keyboard mode.
            if (Event.current.type == EventType.MouseDown && _mouseInList && _rowRects.TryGetValue(entry, out Rect hovered)
                && hovered.Contains(Event.current.mousePosition)) Focus(entry, keyboard: false);

            // The picker is drawn under the row only while the value really is a Color.
            if (ReferenceEquals(_colorOpen, entry) && entry.BoxedValue is Color picked) DrawColorPicker(entry, picked);
        }

        /// <summary>
        /// Picks the control from the runtime type of the value. Floats and ints only get a slider
        /// when their description carries a range; other values, ranged or not, fall back to the
        /// text field at the end.
        /// </summary>
        private void DrawControl(ConfigEntryBase entry)
        {
            AcceptableValueBase accepted = entry.Description?.AcceptableValues;
            switch (entry.BoxedValue)
            {
                case bool b:
                    UnityEngine.GUILayout.FlexibleSpace();
                    OnOff(entry, P(88f));
                    return;

                case float f when accepted is AcceptableValueRange<float> slider:
                {
                    // Step comes from ConfigText's metadata or from the width of the range; see
                    // Step.
                    float step = Step(entry, slider.MinValue, slider.MaxValue);
                    float moved = UnityEngine.GUILayout.HorizontalSlider(f, slider.MinValue, slider.MaxValue, _styles.Slider, _styles.Thumb, UnityEngine.GUILayout.ExpandWidth(true), UnityEngine.GUILayout.Height(P(RowHeight)));
                    // The slider's raw value is snapped to the step grid from the minimum. For
                    // example, with minimum 0 and step 0.1, a drag to 0.437 stores 0.4.
                    if (moved != f) entry.BoxedValue = Mathf.Clamp(Snap(moved, step, slider.MinValue), slider.MinValue, slider.MaxValue);
                    // The number field next to the slider shows and edits the same value.
                    NumberField(entry, f, slider.MinValue, slider.MaxValue, step);
                    return;
                }

                case int i when accepted is AcceptableValueRange<int> sliderInt:
                {
                    // The int slider's float is rounded, so an int value always lands on a whole
                    // number.
                    int moved = Mathf.RoundToInt(UnityEngine.GUILayout.HorizontalSlider(i, sliderInt.MinValue, sliderInt.MaxValue, _styles.Slider, _styles.Thumb, UnityEngine.GUILayout.ExpandWidth(true), UnityEngine.GUILayout.Height(P(RowHeight))));
                    if (moved != i) entry.BoxedValue = moved;
                    NumberField(entry, i, sliderInt.MinValue, sliderInt.MaxValue, 1f);
                    return;
                }

                case Enum enumValue:
                {
                    UnityEngine.GUILayout.FlexibleSpace();
                    if (UnityEngine.GUILayout.Button("<", _styles.Arrow, UnityEngine.GUILayout.Width(P(26f)), UnityEngine.GUILayout.Height(P(26f)))) StepEnum(entry, -1);
                    GUIContent valueContent = new GUIContent(EnumName(enumValue));
                    // The value button needs a rect of its own, so a right click can be tested
                    // against it before GUI.Button sees the event.
                    Rect enumRect = UnityEngine.GUILayoutUtility.GetRect(valueContent, _styles.Button, UnityEngine.GUILayout.MinWidth(P(170f)), UnityEngine.GUILayout.Height(P(26f)));
                    // A right click steps backwards.
                    if (Event.current.type == EventType.MouseDown && Event.current.button == 1 && enumRect.Contains(Event.current.mousePosition))
                    {
                        StepEnum(entry, -1);
                        // The event is consumed so the GUI.Button below does not also step forward
                        // on it.
                        Event.current.Use();
                    }
                    else if (UnityEngine.GUI.Button(enumRect, valueContent, _styles.Button)) StepEnum(entry, 1);
                    if (UnityEngine.GUILayout.Button(">", _styles.Arrow, UnityEngine.GUILayout.Width(P(26f)), UnityEngine.GUILayout.Height(P(26f)))) StepEnum(entry, 1);
                    return;
                }

                case Color c:
                {
                    UnityEngine.GUILayout.FlexibleSpace();
                    // The swatch is a button on a rect of its own, with the colour drawn into it.
                    Rect swatchRect = UnityEngine.GUILayoutUtility.GetRect(P(40f), P(26f), UnityEngine.GUILayout.Width(P(40f)), UnityEngine.GUILayout.Height(P(26f)));
                    // Clicking the swatch of the open picker closes it; clicking another colour's
                    // swatch moves the picker there.
                    if (UnityEngine.GUI.Button(swatchRect, UnityEngine.GUIContent.none, _styles.SwatchFrame)) _colorOpen = ReferenceEquals(_colorOpen, entry) ? null : entry;
                    if (Event.current.type == EventType.Repaint)
                    {
                        // Drawn inside the border rather than on top of it.
                        Rect fill = new Rect(swatchRect.x + 2f, swatchRect.y + 2f, swatchRect.width - 4f, swatchRect.height - 4f);
                        // The colour is shown over a chequerboard so that its alpha can be seen.
                        UnityEngine.GUI.DrawTexture(fill, _styles.Checker);
                        Color was = UnityEngine.GUI.color;
                        // Multiplying by the current GUI alpha lets a dimmed row dim its swatch
                        // too.
                        UnityEngine.GUI.color = new Color(c.r, c.g, c.b, c.a * was.a);
                        UnityEngine.GUI.DrawTexture(fill, Texture2D.whiteTexture);
                        UnityEngine.GUI.color = was;
                    }
                    // The hex code being typed is kept until it is complete.
                    if (!_textEdits.TryGetValue(entry, out string hex)) hex = ConfigText.Hex(c);
                    // The hex field shares FieldName's control name, so Activate can move focus
                    // into it.
                    UnityEngine.GUI.SetNextControlName(FieldName(entry));
                    // The field takes at most 8 characters, enough for RRGGBBAA.
                    string typed = UnityEngine.GUILayout.TextField(hex, 8, _styles.Field, UnityEngine.GUILayout.Width(P(112f)), UnityEngine.GUILayout.Height(P(26f)));
                    if (typed != hex)
                    {
                        // The typed text is kept even once it parses, until a reset, a picker
                        // change or closing removes it.
                        _textEdits[entry] = typed;
                        // A six or eight digit code is applied as soon as it parses.
                        if ((typed.Length == 6 || typed.Length == 8) && ColorUtility.TryParseHtmlString("#" + typed, out Color pasted)) entry.BoxedValue = pasted;
                    }
                    return;
                }

                // The key button shows the capture prompt while this entry waits for a key, "none"
                // when no main key is bound, and the shortcut text otherwise.
                case KeyboardShortcut shortcut:
                {
                    UnityEngine.GUILayout.FlexibleSpace();
                    string text = _capturingKey == entry ? L10n.T("win_press_key") : shortcut.MainKey == KeyCode.None ? L10n.T("win_none") : shortcut.ToString();
                    if (UnityEngine.GUILayout.Button(text, _styles.Button, UnityEngine.GUILayout.MinWidth(P(170f)), UnityEngine.GUILayout.Height(P(26f)))) _capturingKey = entry;
                    return;
                }

                default:
                {
                    // Any other value is edited as its serialized config text.
                    string current = entry.GetSerializedValue();
                    if (!_textEdits.TryGetValue(entry, out string typed)) typed = current;
                    UnityEngine.GUI.SetNextControlName(FieldName(entry));
                    // Shows the text being typed if there is any, else the current serialized
                    // value.
                    string field = UnityEngine.GUILayout.TextField(typed, _styles.Field, UnityEngine.GUILayout.MinWidth(P(120f)), UnityEngine.GUILayout.ExpandWidth(true), UnityEngine.GUILayout.Height(P(26f)));
                    if (field != typed)
                    {
                        // The typed text stays in _textEdits after it is applied, so the field
                        // keeps showing what was typed until the window closes or the row is
                        // reset.
                        _textEdits[entry] = field;
                        // Text that does not parse yet is ignored until it does.
                        try { entry.SetSerializedValue(field); } catch { }
                    }
                    return;
                }
            }
        }

        // A number is clamped to the option's range when it is applied, but what the player types is
        // kept as-is: tying the two together snapped the text back on every keystroke, so no number
        // below the minimum could be typed at all.
        private void NumberField(ConfigEntryBase entry, float value, float min, float max, float step)
        {
            // The decimals follow the step: 1 or more shows "0", 0.1 shows "0.0", and anything
            // finer shows "0.00".
            string format = step >= 1f ? "0" : step >= 0.1f ? "0.0" : "0.00";
            string controlName = FieldName(entry);
            // The slider keeps the stored value, the field shows whatever is being typed while it
            // has the focus.
            bool focused = UnityEngine.GUI.GetNameOfFocusedControl() == controlName;
            // Without the focus, the field always shows the stored value formatted, even if typed
            // text is still held for this entry.
            if (!_textEdits.TryGetValue(entry, out string before) || !focused) before = value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
            UnityEngine.GUI.SetNextControlName(controlName);
            // The field takes at most 8 characters.
            string now = UnityEngine.GUILayout.TextField(before, 8, _styles.Number, UnityEngine.GUILayout.Width(P(64f)), UnityEngine.GUILayout.Height(P(26f)));
            if (now != before)
            {
                // The text is stored first, so the next pass shows it whether it parses or not.
                _textEdits[entry] = now;
                // Only a number within the range becomes the value while it is being typed.
                if (TryNumber(now, out float v) && v >= min && v <= max) SetNumber(entry, v);
            }
            // Tabbing or clicking away applies the typed number, clamped to the range; the text then
            // goes back to formatting the stored value.
            if (!focused && _textEdits.TryGetValue(entry, out string typed))
            {
                // When the field loses focus, the typed text is applied clamped, and then dropped.
                // For example, with a range of 10 to 100, typing "5" changes nothing while typing
                // and stores 10 when focus leaves.
                _textEdits.Remove(entry);
                if (TryNumber(typed, out float v)) SetNumber(entry, Mathf.Clamp(v, min, max));
            }
        }

        private static bool TryNumber(string s, out float v)
        {
            // A comma is read as a decimal point, so "1,5" parses as 1.5. A null string becomes
            // empty and fails.
            return float.TryParse((s ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Int options get the rounded value, so 2.6 is stored as 3.
        /// </summary>
        private static void SetNumber(ConfigEntryBase entry, float v)
        {
            if (entry.SettingType == typeof(int))
            {
                entry.BoxedValue = Mathf.RoundToInt(v);
            }
            else entry.BoxedValue = v;
        }

        /// <summary>
        /// Draws a bool as a single toggle button labelled with the game's On or Off text.
        /// </summary>
        private void OnOff(ConfigEntryBase entry, float width)
        {
            bool value = (bool)entry.BoxedValue;
            string on = L10n.Game("$hud_on", "On");
            string off = L10n.Game("$hud_off", "Off");
            // Wide enough for whichever is longer in the current language, not just a small fixed size.
            width = Mathf.Max(width,
                Mathf.Max(_styles.Button.CalcSize(new GUIContent(on)).x,
                          _styles.Button.CalcSize(new GUIContent(off)).x) + P(8f));
            bool toggled = UnityEngine.GUILayout.Toggle(value, value ? on : off, _styles.Button, UnityEngine.GUILayout.Width(width), UnityEngine.GUILayout.Height(P(26f)));
            // Writes only on a real change, so drawing alone never marks the config as set.
            if (toggled != value) entry.BoxedValue = toggled;
        }

        // The picker's hue and saturation are kept apart from the colour: RGB only remembers them while
        // it still has some, so dragging through black lost them and the next drag could not bring the
        // colour back.
        private void DrawColorPicker(ConfigEntryBase entry, Color col)
        {
            // This works in HSV because the sliders are hue, saturation, value and alpha. For
            // example, pure black gives v = 0, and its h and s say nothing, so the kept values for
            // this entry are used instead.
            Color.RGBToHSV(col, out float h, out float s, out float v);
            if (ReferenceEquals(_pickFor, entry))
            {
                // At zero value, both hue and saturation are lost; at zero saturation, only hue is
                // lost.
                if (v <= 0.001f) { h = _pickH; s = _pickS; }
                else if (s <= 0.001f) h = _pickH;
            }
            // These are stored every pass, so the next pass and ChangeColor start from what was
            // shown.
            _pickFor = entry;
            _pickH = h;
            _pickS = s;
            // The saturation, value and alpha gradients are redrawn for the current colour each
            // time the picker is drawn.
            _styles.UpdatePickerTextures(h, s, v, col);

            UnityEngine.GUILayout.BeginVertical(_styles.Panel);
            bool layout = Event.current.type == EventType.Layout;
            // Channels 0 to 3 are hue, saturation, value and alpha. They match the PickKey
            // channels that ChangeColor switches on.
            float hue = PickerSlider(entry, 0, "H", h, _styles.HueTrack, layout);
            float sat = PickerSlider(entry, 1, "S", s, _styles.SatTrack, layout);
            float val = PickerSlider(entry, 2, "V", v, _styles.ValTrack, layout);
            float alpha = PickerSlider(entry, 3, "A", col.a, _styles.AlphaTrack, layout);
            UnityEngine.GUILayout.EndVertical();
            // Any slider change rebuilds the colour from all four channels. The hex text is
            // dropped so the field shows the new colour.
            if (hue != h || sat != s || val != v || alpha != col.a)
            {
                Color next = Color.HSVToRGB(hue, sat, val);
                next.a = alpha;
                entry.BoxedValue = next;
                _textEdits.Remove(entry);
            }
        }

        /// <summary>
        /// One picker row, focusable through its PickKey. It returns the slider's value, and the
        /// number shown is the input value on a 0 to 100 scale.
        /// </summary>
        private float PickerSlider(ConfigEntryBase entry, int channel, string label, float value, GUIStyle track, bool layout)
        {
            var key = new PickKey(entry, channel);
            // A new PickKey each pass still finds its rect and matches _focus, because PickKey
            // compares by entry and channel.
            if (Event.current.type == EventType.Repaint && _keyboardMode && Equals(_focus, key)
                && _rowRects.TryGetValue(key, out Rect row)) UnityEngine.GUI.DrawTexture(row, _styles.RowFocus);
            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.Label(label, _styles.PickerLabel, UnityEngine.GUILayout.Width(P(22f)), UnityEngine.GUILayout.Height(P(22f)));
            float moved = UnityEngine.GUILayout.HorizontalSlider(value, 0f, 1f, track, _styles.PickerThumb, UnityEngine.GUILayout.ExpandWidth(true), UnityEngine.GUILayout.Height(P(22f)));
            UnityEngine.GUILayout.Label(Mathf.RoundToInt(value * 100f).ToString(), _styles.Value, UnityEngine.GUILayout.Width(P(40f)), UnityEngine.GUILayout.Height(P(22f)));
            UnityEngine.GUILayout.EndHorizontal();
            Track(key, layout);
            return moved;
        }

        // Same as the picker: a black or grey colour keeps the hue and saturation last picked.
        private void ChangeColor(PickKey key, int dir, bool fast)
        {
            // Does nothing unless the entry holds a Color.
            if (!(key.Entry.BoxedValue is Color col)) return;
            Color.RGBToHSV(col, out float h, out float s, out float v);
            if (ReferenceEquals(_pickFor, key.Entry))
            {
                if (v <= 0.001f) { h = _pickH; s = _pickS; }
                else if (s <= 0.001f) h = _pickH;
            }
            // A step is 1%, or 5% when fast.
            float step = (fast ? 0.05f : 0.01f) * dir;
            float alpha = col.a;
            switch (key.Channel)
            {
                // Hue wraps around, so 0.99 + 0.05 gives 0.04. The other channels stop at 0 and 1.
                case 0: h = Mathf.Repeat(h + step, 1f); break;
                case 1: s = Mathf.Clamp01(s + step); break;
                case 2: v = Mathf.Clamp01(v + step); break;
                default: alpha = Mathf.Clamp01(alpha + step); break;
            }
            // Kept, as in the picker, so black or grey steps do not lose hue and saturation.
            _pickFor = key.Entry;
            _pickH = h;
            _pickS = s;
            Color next = Color.HSVToRGB(h, s, v);
            next.a = alpha;
            key.Entry.BoxedValue = next;
            _textEdits.Remove(key.Entry);
        }

        // What the focused or hovered row says. Everything needed is already on the option, so the row
        // does not carry a separate explanation that would have to be kept current.
        private void DrawDescription()
        {
            // Keyboard mode describes the focus. Otherwise the hovered row wins, and the focus is
            // used when nothing is hovered.
            object shown = _keyboardMode ? _focus : HoveredRow() ?? _focus;
            // A picker channel is described as its colour option.
            if (shown is PickKey pick) shown = pick.Entry;
            string title = "";
            string text = "";
            string footer = "";
            if (shown is ConfigEntryBase entry)
            {
                title = Label(entry);
                text = Describe(entry);
                // The footer shows the default, then the range or the list of choices.
                footer = L10n.T("win_default", DisplayValue(entry, entry.DefaultValue));
                string range = Options(entry);
                if (range.Length > 0) footer += "    " + range;
                // An inactive row puts its condition first, in the warning colour.
                if (!ConfigText.IsActive(entry)) footer = "<color=#" + HudKit.Hex(HudKit.Warn) + ">" + WhenText(entry) + "</color>    " + footer;
                // While capturing, the footer only shows the key prompt.
                if (ReferenceEquals(_capturingKey, entry)) footer = L10n.T("win_press_key");
            }
            else if (shown is string section)
            {
                title = SectionName(section);
                // A header is described by its Enabled switch's description, if the section has
                // one.
                ConfigEntryBase on = _sections.First(s => s.Section == section).Entries.FirstOrDefault(e => e.Definition.Key == "Enabled" && e.SettingType == typeof(bool));
                text = on != null ? Describe(on) : "";
            }
            else if (shown == PreviewButton)
            {
                title = L10n.T("win_preview");
                text = L10n.T("win_preview_desc");
            }

            // The box takes its space in every event so the layout stays the same; it is only
            // painted on Repaint.
            Rect r = UnityEngine.GUILayoutUtility.GetRect(0f, P(DescribeHeight), UnityEngine.GUILayout.ExpandWidth(true));
            if (Event.current.type != EventType.Repaint) return;
            _styles.Describe.Draw(r, UnityEngine.GUIContent.none, false, false, false, false);

            Rect inner = new Rect(r.x + P(10f), r.y + P(6f), r.width - P(20f), r.height - P(12f));
            // With nothing to describe, the box shows usage hints for the gamepad or the keyboard,
            // whichever is active.
            if (title.Length == 0)
            {
                _styles.DescribeBody.Draw(inner, L10n.T("win_describe_hint") + "\n<color=#B3A38C>" + (ZInput.IsGamepadActive() ? L10n.T("win_pad_hint") : L10n.T("win_key_hint")) + "</color>", false, false, false, false);
                return;
            }
            float titleHeight = P(20f);
            _styles.DescribeTitle.Draw(new Rect(inner.x, inner.y, inner.width, titleHeight), title, false, false, false, false);
            // With no footer, the body text gets the whole height under the title.
            float footerHeight = footer.Length > 0 ? P(18f) : 0f;
            _styles.DescribeBody.Draw(new Rect(inner.x, inner.y + titleHeight, inner.width, inner.height - titleHeight - footerHeight), text, false, false, false, false);
            if (footer.Length > 0) _styles.DescribeFooter.Draw(new Rect(inner.x, inner.yMax - footerHeight, inner.width, footerHeight), footer, false, false, false, false);
        }

        private static readonly object PreviewButton = new object();
        private static readonly object CloseButton = new object();

        // The row under the cursor, from where the rows were on the previous Repaint.
        private object HoveredRow()
        {
            // Resolves hover from stored rects rather than from the controls, so the description
            // can be decided before the rows of this event are drawn.
            Vector2 mouse = Event.current.mousePosition;
            if (_listRect.Contains(mouse))
            {
                // Rows were recorded inside the scroll view, so the mouse is shifted by the list's
                // top-left corner and by the scroll offset. For example, a mouse 220 px below the
                // list top with 500 px scrolled tests against row y 720.
                Vector2 list = mouse - _listRect.position + _scroll;
                foreach (var row in _rowRects)
                {
                    // The buttons are below the list, so they are never hover candidates while the
                    // mouse is inside it.
                    if (!ReferenceEquals(row.Key, PreviewButton) && !ReferenceEquals(row.Key, CloseButton) && row.Value.Contains(list)) return row.Key;
                }
                return null;
            }
            // Outside the list, only the preview button counts as hovered, so the close button
            // never gets a description.
            return _rowRects.TryGetValue(PreviewButton, out Rect button) && button.Contains(mouse) ? PreviewButton : null;
        }

        /// <summary>
        /// Records an item's place in the focus order during Layout and its rect during Repaint. It
        /// must be called right after the item's last control, because it uses GetLastRect.
        /// </summary>
        private void Track(object key, bool layout)
        {
            if (layout) _navBuilding.Add(key);
            if (Event.current.type == EventType.Repaint) _rectsNext[key] = UnityEngine.GUILayoutUtility.GetLastRect();
        }

        /// <summary>
        /// Mouse clicks pass keyboard false, so clicking a row focuses it without taking over the
        /// highlight or scrolling.
        /// </summary>
        private void Focus(object key, bool keyboard = true)
        {
            _focus = key;
            _describe = key;
            if (keyboard)
            {
                _keyboardMode = true;
                _scrollToFocus = true;
            }
        }

        /// <summary>
        /// Moves by delta in _nav, clamped at both ends. With no focus, a move down goes to the
        /// first item and a move up to the last. For example, with 10 items and the focus on item
        /// 3, PageDown (+8) gives 11, clamped to 9.
        /// </summary>
        private void MoveFocus(int delta)
        {
            if (_nav.Count == 0) return;
            // Leaving a row also leaves any text field that had the keyboard.
            UnityEngine.GUIUtility.keyboardControl = 0;
            int at = _focus != null ? _nav.IndexOf(_focus) : -1;
            at = at < 0 ? (delta > 0 ? 0 : _nav.Count - 1) : Mathf.Clamp(at + delta, 0, _nav.Count - 1);
            Focus(_nav[at]);
        }

        // Jumps to the previous or next section head instead of walking every open row.
        private void JumpSection(int dir)
        {
            if (_nav.Count == 0) return;
            int at = _focus != null ? _nav.IndexOf(_focus) : -1;
            for (int i = at + dir; i >= 0 && i < _nav.Count; i += dir)
            {
                if (_nav[i] is string)
                {
                    Focus(_nav[i]);
                    return;
                }
            }
        }

        /// <summary>
        /// Scrolls the list just enough for the focused row to sit one row height inside the
        /// visible area. For example, with a 400 px view at scroll 0, a row ending at 430 sets the
        /// scroll to 430 + 28 − 400 = 58.
        /// </summary>
        private void KeepFocusInView()
        {
            if (!_scrollToFocus || _focus == null || !_rowRects.TryGetValue(_focus, out Rect row)) return;
            // Cleared only once the focused row's rect is known, so a row that has not been drawn
            // yet is scrolled to on a later Repaint.
            _scrollToFocus = false;
            // The scroll belongs to the option list, not to the buttons at the bottom.
            if (ReferenceEquals(_focus, PreviewButton) || ReferenceEquals(_focus, CloseButton)) return;
            float viewHeight = _listRect.height;
            float padding = P(RowHeight);
            if (row.yMin - padding < _scroll.y) _scroll.y = Mathf.Max(0f, row.yMin - padding);
            else if (row.yMax + padding > _scroll.y + viewHeight) _scroll.y = row.yMax + padding - viewHeight;
        }

        /// <summary>
        /// The Enter, Space or gamepad A action for the focused item. It depends on the value type,
        /// as the mouse controls do.
        /// </summary>
        private void Activate()
        {
            if (_focus is string section)
            {
                // Headers toggle only while no search is forcing them open.
                if (_search.Trim().Length == 0) SetExpanded(new[] { section }, !_expanded.Contains(section));
                return;
            }
            if (_focus is ConfigEntryBase entry && ConfigText.IsActive(entry)) switch (entry.BoxedValue)
            {
                case bool value:
                    entry.BoxedValue = !value;
                    break;
                case Enum enumValue:
                    StepEnum(entry, 1);
                    break;
                // Like the swatch itself: the same key closes the palette again.
                case Color _:
                    _colorOpen = ReferenceEquals(_colorOpen, entry) ? null : entry;
                    break;
                // A gamepad cannot capture a shortcut, because capture reads keyboard events only.
                case KeyboardShortcut _ when !ZInput.IsGamepadActive():
                    _capturingKey = entry;
                    break;
                default:
                    // Enter moves keyboard focus into the row's text or number field, found by its
                    // FieldName.
                    if (!ZInput.IsGamepadActive()) UnityEngine.GUI.FocusControl(FieldName(entry));
                    break;
            }
            else if (ReferenceEquals(_focus, PreviewButton) && Player.m_localPlayer != null) _preview = !_preview;
            else if (ReferenceEquals(_focus, CloseButton)) _closeRequested = true;
        }

        /// <summary>
        /// Left or right on the focused item: it steps a value, moves a picker channel, or on a
        /// header collapses and expands.
        /// </summary>
        private void Change(int dir, bool fast)
        {
            if (_focus is PickKey pick)
            {
                ChangeColor(pick, dir, fast);
                return;
            }
            if (!(_focus is ConfigEntryBase entry) || !ConfigText.IsActive(entry))
            {
                // On a header, right expands and left collapses, but only while no search is
                // active.
                if (_focus is string section && _search.Trim().Length == 0) SetExpanded(new[] { section }, dir > 0);
                return;
            }
            AcceptableValueBase accepted = entry.Description?.AcceptableValues;
            switch (entry.BoxedValue)
            {
                case bool b: entry.BoxedValue = dir > 0; break;
                case float f when accepted is AcceptableValueRange<float> slider:
                    // A fast move is five steps, but the result still snaps to the single-step
                    // grid. For example, with minimum 0 and step 0.1, 0.4 moved fast to the right
                    // becomes 0.9.
                    float step = Step(entry, slider.MinValue, slider.MaxValue) * (fast ? 5f : 1f);
                    entry.BoxedValue = Mathf.Clamp(Snap(f + dir * step, Step(entry, slider.MinValue, slider.MaxValue), slider.MinValue), slider.MinValue, slider.MaxValue);
                    // The field then shows the new value instead of old typed text.
                    _textEdits.Remove(entry);
                    break;
                case int i when accepted is AcceptableValueRange<int> sliderInt:
                    // Ints move by 1, or by 5 when fast, clamped to their range.
                    entry.BoxedValue = Mathf.Clamp(i + dir * (fast ? 5 : 1), sliderInt.MinValue, sliderInt.MaxValue);
                    _textEdits.Remove(entry);
                    break;
                case Enum _:
                    StepEnum(entry, dir);
                    break;
            }
        }

        // While a text field is being edited the keys belong to it; only Enter and Escape end the
        // editing.
        private void KeyboardInput(Event e)
        {
            // While typing, Enter and Escape only release the field. All other keys go to the text
            // and no navigation runs.
            if (EditingText())
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.keyCode == KeyCode.Escape)
                {
                    UnityEngine.GUIUtility.keyboardControl = 0;
                    e.Use();
                }
                return;
            }
            // Shift makes left and right change values five times as much.
            bool fast = e.shift;
            switch (e.keyCode)
            {
                case KeyCode.UpArrow: MoveFocus(-1); break;
                case KeyCode.DownArrow: MoveFocus(1); break;
                // Shift walks the highlight backwards, like Tab in the rest of the UI.
                case KeyCode.Tab: MoveFocus(e.shift ? -1 : 1); break;
                case KeyCode.PageUp: MoveFocus(-8); break;
                case KeyCode.PageDown: MoveFocus(8); break;
                case KeyCode.Home: if (_nav.Count > 0) Focus(_nav[0]); break;
                case KeyCode.End: if (_nav.Count > 0) Focus(_nav[_nav.Count - 1]); break;
                // Left and right also switch to keyboard mode, so the change shows on the
                // highlighted row.
                case KeyCode.LeftArrow: Change(-1, fast); _keyboardMode = true; break;
                case KeyCode.RightArrow: Change(1, fast); _keyboardMode = true; break;
                case KeyCode.Return:
                case KeyCode.Space:
                case KeyCode.KeypadEnter:
                    Activate();
                    break;
                case KeyCode.Delete:
                    if (_focus is ConfigEntryBase resetting) ResetAll(new[] { resetting });
                    break;
                case KeyCode.F:
                    // A plain F is not consumed and no navigation runs; only Ctrl+F jumps to the
                    // search field.
                    if (!e.control) return;
                    UnityEngine.GUI.FocusControl("kwui_search");
                    break;
                default:
                    // Keys that are not used here are left unconsumed.
                    return;
            }
            // Every handled key is consumed so no other GUI code reacts to it.
            e.Use();
        }

        // Gamepad: DPad or left stick to move and change, held keeps repeating; A activates what is
        // under the highlight, X previews, Y puts it back to the default.
        private void GamepadInput()
        {
            // Does nothing unless the game reports a gamepad in use.
            if (!ZInput.IsGamepadActive()) return;
            if (ZInput.GetButtonDown("JoyButtonA"))
            {
                _keyboardMode = true;
                Activate();
            }
            // X toggles the preview, but only with a local player, like the greyed-out button.
            if (ZInput.GetButtonDown("JoyButtonX") && Player.m_localPlayer != null) _preview = !_preview;
            // Y resets only option rows, not headers or buttons.
            if (ZInput.GetButtonDown("JoyButtonY") && _focus is ConfigEntryBase resetting) ResetAll(new[] { resetting });
            // The bumpers jump between sections, the way the game's own menus page between tabs.
            if (ZInput.GetButtonDown("JoyTabLeft") || ZInput.GetButtonDown("JoyLBumper")) JumpSection(-1);
            if (ZInput.GetButtonDown("JoyTabRight") || ZInput.GetButtonDown("JoyRBumper")) JumpSection(1);

            // A held direction repeats after a short delay, and changes values faster after a while.
            string[] buttons =
            {
                "JoyDPadUp", "JoyLStickUp", "JoyDPadDown", "JoyLStickDown", "JoyDPadLeft", "JoyLStickLeft", "JoyDPadRight", "JoyLStickRight",
            };
            string held = null;
            // The first held direction in list order wins, so up beats down, and down beats left
            // and right.
            foreach (string b in buttons)
            {
                if (ZInput.GetButton(b))
                {
                    held = b;
                    break;
                }
            }
            if (held == null)
            {
                _heldButton = null;
                return;
            }

            float now = Time.unscaledTime;
            bool step;
            // A new direction steps at once and schedules the first repeat RepeatDelay later.
            // Switching directions restarts the timing.
            if (held != _heldButton)
            {
                _heldButton = held;
                _heldSince = now;
                _nextRepeat = now + RepeatDelay;
                step = true;
            }
            else
            {
                // While the same direction stays held, a step happens once the time is reached,
                // and the next is due RepeatRate later.
                step = now >= _nextRepeat;
                if (step) _nextRepeat = now + RepeatRate;
            }
            if (!step) return;

            // After 1.2 s held, value changes become fast. A direction held for 1.3 s therefore
            // moves sliders five steps at a time.
            bool fast = (now - _heldSince) > 1.2f;
            // The button names all end in a direction, which is enough to pick the action.
            if (held.EndsWith("Up")) MoveFocus(-1);
            else if (held.EndsWith("Down")) MoveFocus(1);
            else if (held.EndsWith("Left"))
            {
                _keyboardMode = true;
                Change(-1, fast);
            }
            else if (held.EndsWith("Right"))
            {
                _keyboardMode = true;
                Change(1, fast);
            }
        }

        // The next key pressed becomes the shortcut; Escape cancels, Backspace or Delete clear it.
        private void CaptureKey()
        {
            // Called for every OnGUI event during a capture. Only a KeyDown with a real key code
            // acts; mouse events and character events pass through.
            Event e = Event.current;
            if (e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return;
            // A held modifier is part of the combination, not the key itself.
            if (e.keyCode == KeyCode.LeftShift || e.keyCode == KeyCode.RightShift
                || e.keyCode == KeyCode.LeftControl || e.keyCode == KeyCode.RightControl
                || e.keyCode == KeyCode.LeftAlt || e.keyCode == KeyCode.RightAlt
                || e.keyCode == KeyCode.LeftCommand || e.keyCode == KeyCode.RightCommand) return;

            if (e.keyCode == KeyCode.Backspace || e.keyCode == KeyCode.Delete)
            {
                // Backspace or Delete clear the binding by storing a shortcut with no main key.
                _capturingKey.BoxedValue = new KeyboardShortcut(KeyCode.None);
            }
            else if (e.keyCode != KeyCode.Escape)
            {
                // The Event only says that a modifier is down, not which side, so the left or
                // right key is read from BepInEx's input.
                BepInEx.IInputSystem input = BepInEx.UnityInput.Current;
                var modifiers = new List<KeyCode>();
                if (e.control) modifiers.Add(input.GetKey(KeyCode.RightControl) ? KeyCode.RightControl : KeyCode.LeftControl);
                if (e.shift) modifiers.Add(input.GetKey(KeyCode.RightShift) ? KeyCode.RightShift : KeyCode.LeftShift);
                if (e.alt) modifiers.Add(input.GetKey(KeyCode.RightAlt) ? KeyCode.RightAlt : KeyCode.LeftAlt);
                // The modifiers are held alongside the pressed key, so Ctrl+Shift+K is stored as K
                // with right or left Control and Shift.
                _capturingKey.BoxedValue = new KeyboardShortcut(e.keyCode, modifiers.ToArray());
            }
            // Any non-modifier key, Escape included, ends the capture. Escape leaves the old
            // value.
            _capturingKey = null;
            e.Use();
        }

        // Dragging the bottom-right corner resizes the window.
        private void ResizeGrip()
        {
            // A passive control id lets the grip claim hotControl. GetTypeForControl then sends
            // drag and release events here even when the mouse leaves the grip.
            int handle = UnityEngine.GUIUtility.GetControlID(FocusType.Passive);
            Rect grip = new Rect(_window.width - P(20f), _window.height - P(20f), P(20f), P(20f));
            Event e = Event.current;
            switch (e.GetTypeForControl(handle))
            {
                case EventType.Repaint:
                    UnityEngine.GUI.DrawTexture(grip, _styles.Grip);
                    break;
                case EventType.MouseDown:
                    if (grip.Contains(e.mousePosition))
                    {
                        UnityEngine.GUIUtility.hotControl = handle;
                        _resizing = true;
                        // Measured in screen space so the distance is not disturbed when the
                        // window rect changes during the drag.
                        _resizeFrom = UnityEngine.GUIUtility.GUIToScreenPoint(e.mousePosition);
                        _resizeSize = _resizeTo = _window.size;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (UnityEngine.GUIUtility.hotControl != handle) break;
                    Vector2 now = UnityEngine.GUIUtility.GUIToScreenPoint(e.mousePosition);
                    // New size is the size at the press plus how far the mouse moved, kept at or
                    // above the minimum. For example, 580x760 dragged by +100, −50 gives 680x710.
                    _resizeTo = new Vector2(Mathf.Max(P(MinBaseWidth), _resizeSize.x + now.x - _resizeFrom.x), Mathf.Max(P(MinBaseHeight), _resizeSize.y + now.y - _resizeFrom.y));
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (UnityEngine.GUIUtility.hotControl != handle) break;
                    UnityEngine.GUIUtility.hotControl = 0;
                    _resizing = false;
                    // OnGUI applies _resizeTo once more after the release and then clears the
                    // flag.
                    _applySize = true;
                    e.Use();
                    break;
            }
        }

        /// <summary>
        /// The step from ConfigText's metadata if it is positive, else one chosen by the width of
        /// the range. A range of 0 to 100 gives 1, 0 to 10 gives 0.1, and 0 to 2 gives 0.01.
        /// </summary>
        private static float Step(ConfigEntryBase entry, float min, float max)
        {
            float step = ConfigText.MetaOf(entry)?.Step ?? 0f;
            if (step > 0f) return step;
            float range = max - min;
            return range >= 50f ? 1f : range >= 5f ? 0.1f : 0.01f;
        }

        // A control name that stays the same between passes, which keeps the typed text bound to the
        // row it was typed into.
        private static string FieldName(ConfigEntryBase e) => "kwui_field_" + e.Definition.Section + "_" + e.Definition.Key;

        /// <summary>
        /// Rounds to the nearest step counted from origin. For example, with origin 0.05 and step
        /// 0.1, 0.32 becomes 0.35.
        /// </summary>
        private static float Snap(float v, float step, float origin) => Mathf.Round((v - origin) / step) * step + origin;

        /// <summary>
        /// Moves through the enum's values in declaration order and wraps at both ends. With 4
        /// values, +1 from the last gives the first, and −1 from the first gives ((−1 % 4) + 4) % 4
        /// = 3. A value not in the list counts as −1, so +1 gives the first value.
        /// </summary>
        private static void StepEnum(ConfigEntryBase entry, int dir)
        {
            Array values = Enum.GetValues(entry.SettingType);
            int at = Array.IndexOf(values, entry.BoxedValue);
            entry.BoxedValue = values.GetValue(((at + dir) % values.Length + values.Length) % values.Length);
        }

        /// <summary>
        /// Case-insensitive substring match on the trimmed search. Null or empty text never
        /// matches.
        /// </summary>
        private bool Matches(string text) => !string.IsNullOrEmpty(text) && text.IndexOf(_search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Updates the set and writes it back at once, sorted and joined with '|', so the stored
        /// string does not depend on click order.
        /// </summary>
        private void SetExpanded(IEnumerable<string> names, bool open)
        {
            foreach (string name in names)
            {
                if (open) _expanded.Add(name); else _expanded.Remove(name);
            }
            General.ExpandedSections.Value = string.Join("|", _expanded.OrderBy(n => n));
        }

        /// <summary>
        /// Each entry goes back to its default, and its typed text is dropped so fields show the
        /// default.
        /// </summary>
        private void ResetAll(IEnumerable<ConfigEntryBase> entries)
        {
            foreach (ConfigEntryBase entry in entries)
            {
                entry.BoxedValue = entry.DefaultValue;
                _textEdits.Remove(entry);
            }
        }

        /// <summary>
        /// Values are compared as TOML text, so two values count as equal when they serialize the
        /// same way.
        /// </summary>
        private static bool IsChanged(ConfigEntryBase entry) =>
            TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType) != TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType);

        // Translation keys are built from the section and option names; the English text is the
        // fallback.
        private static string Slug(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray());
        /// <summary>
        /// For example, section "Food Callout" with key "Sound" gives "s_FoodCallout_Sound".
        /// Description and condition texts add "_d" and "_w".
        /// </summary>
        private static string Key(ConfigEntryBase e) => "s_" + Slug(e.Definition.Section) + "_" + e.Definition.Key;
        private static string SectionName(string section) => L10n.W("sec_" + Slug(section), section);
        private static string GroupName(string group) => L10n.W("grp_" + Slug(group), group);
        private static string Label(ConfigEntryBase e) => L10n.W(Key(e), ConfigText.Name(e));
        private static string Describe(ConfigEntryBase e) => L10n.W(Key(e) + "_d", e.Description?.Description ?? "");

        private static string WhenText(ConfigEntryBase e)
        {
            string cond = ConfigText.MetaOf(e)?.WhenText;
            // Empty when the option has no condition text. Otherwise the English fallback is "Used
            // when …" with the condition filled in.
            return string.IsNullOrEmpty(cond) ? "" : L10n.W(Key(e) + "_w", "Used when " + cond + ".");
        }

        /// <summary>
        /// The key includes the declaring type for nested enums. For example, a nested enum Mode
        /// inside Foo with value Off gives "enum_FooMode_Off".
        /// </summary>
        private static string EnumName(Enum e) => L10n.W("enum_" + e.GetType().DeclaringType?.Name + e.GetType().Name + "_" + e, ConfigText.Pretty(e.ToString()));

        /// <summary>
        /// Formats a value the way its control shows it: On or Off, the enum's display name, the
        /// shortcut, or ConfigText's text.
        /// </summary>
        private static string DisplayValue(ConfigEntryBase entry, object value)
        {
            switch (value)
            {
                case bool b: return b ? L10n.Game("$hud_on", "On") : L10n.Game("$hud_off", "Off");
                case Enum e: return EnumName(e);
                case KeyboardShortcut k: return k.MainKey == KeyCode.None ? L10n.T("win_none") : k.ToString();
                default: return ConfigText.Value(value);
            }
        }

        /// <summary>
        /// Ranges print as "min - max", and enums list every display name. Other options have
        /// nothing to add.
        /// </summary>
        private static string Options(ConfigEntryBase entry)
        {
            switch (entry.Description?.AcceptableValues)
            {
                case AcceptableValueRange<float> range: return L10n.T("win_range", ConfigText.Value(range.MinValue) + " - " + ConfigText.Value(range.MaxValue));
                case AcceptableValueRange<int> rangeInt: return L10n.T("win_range", rangeInt.MinValue + " - " + rangeInt.MaxValue);
            }
            if (entry.SettingType.IsEnum) return L10n.T("win_options", string.Join(", ", Enum.GetValues(entry.SettingType).Cast<Enum>().Select(EnumName)));
            return "";
        }

        // A focus key for one channel of an open colour picker.
        private sealed class PickKey
        {
            public readonly ConfigEntryBase Entry;
            public readonly int Channel;
            public PickKey(ConfigEntryBase entry, int channel) { Entry = entry; Channel = channel; }
            /// <summary>
            /// Equality by entry and channel lets a fresh PickKey made each pass match _focus and
            /// its _rowRects entry. The hash is built from the same two parts.
            /// </summary>
            public override bool Equals(object o) => o is PickKey p && ReferenceEquals(p.Entry, Entry) && p.Channel == Channel;
            public override int GetHashCode() => Entry.GetHashCode() * 4 + Channel;
        }

        // The colours, fonts and textures of the window, rebuilt when the scale or the language
        // changes.
        private class Styles
        {
            /// <summary>
            /// The language the styles were built for; OnGUI rebuilds when L10n.Language differs.
            /// </summary>
            public readonly string Language;

            // The game's own font, or a system font for the languages it does not cover.
            private static Font FontFor(string language)
            {
                // Fonts are looked up once per language and cached. A null language is stored
                // under "".
                if (Fonts.TryGetValue(language ?? "", out Font cached) && cached != null) return cached;
                Font font = PickFont(language);
                Fonts[language ?? ""] = font;
                return font;
            }

            private static Font PickFont(string language)
            {
                switch (language)
                {
                    // These scripts are drawn with a system font.
                    case "Russian": case "Serbian": case "Chinese": case "Ukrainian": case "Bulgarian":
                    case "Macedonian": case "Greek": case "Hindi": case "Georgian": case "Japanese":
                    case "Chinese_Trad": case "Korean": case "Thai":
                        // Asks the operating system for a dynamic font from a fixed list of names
                        // at size 16. If that throws, the default skin font is used.
                        try { return Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Microsoft YaHei UI", "Microsoft JhengHei UI", "Yu Gothic UI", "Malgun Gothic", "Leelawadee UI", "Nirmala UI", "Sylfaen", "Noto Sans", "DejaVu Sans", "Arial" }, 16); }
                        catch { return UnityEngine.GUI.skin.font; }
                    default:
                    {
                        // The Averia font the game's UI is set in.
                        Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
                        // The exact bold face is preferred, then any font whose name starts the
                        // same way, then the skin font.
                        return fonts.FirstOrDefault(f => f.name == "AveriaSerifLibre-Bold")
                            ?? fonts.FirstOrDefault(f => f.name.StartsWith("AveriaSerifLibre"))
                            ?? UnityEngine.GUI.skin.font;
                    }
                }
            }

            /// <summary>
            /// Shared by every Styles instance. Destroy only releases textures, so fonts stay
            /// cached across rebuilds.
            /// </summary>
            private static readonly Dictionary<string, Font> Fonts = new Dictionary<string, Font>();


            /// <summary>
            /// The window's palette, shared by all the styles below.
            /// </summary>
            private static readonly Color Wood = new Color(0.13f, 0.09f, 0.06f, 0.97f);
            private static readonly Color WoodLight = new Color(0.24f, 0.17f, 0.11f, 1f);
            private static readonly Color WoodHover = new Color(0.33f, 0.24f, 0.15f, 1f);
            private static readonly Color Gold = new Color(0.87f, 0.70f, 0.36f, 1f);
            private static readonly Color Parchment = new Color(0.92f, 0.87f, 0.78f, 1f);
            private static readonly Color Muted = new Color(0.70f, 0.64f, 0.55f, 1f);

            public readonly GUIStyle Window;
            public readonly GUIStyle Title;
            public readonly GUIStyle CloseX;
            public readonly GUIStyle Header;
            public readonly GUIStyle HeaderButton;
            public readonly GUIStyle Changed;
            public readonly GUIStyle Group;
            public readonly GUIStyle Label;
            public readonly GUIStyle Value;
            public readonly GUIStyle Hint;
            public readonly GUIStyle Placeholder;
            public readonly GUIStyle Button;
            public readonly GUIStyle Small;
            public readonly GUIStyle Arrow;
            public readonly GUIStyle Slider;
            public readonly GUIStyle Thumb;
            public readonly GUIStyle Field;
            public readonly GUIStyle Number;
            public readonly GUIStyle Scrollbar;
            public readonly GUIStyle Describe;
            public readonly GUIStyle DescribeTitle;
            public readonly GUIStyle DescribeBody;
            public readonly GUIStyle DescribeFooter;
            public readonly GUIStyle Panel;
            public readonly GUIStyle PickerLabel;
            public readonly GUIStyle PickerThumb;

            public readonly GUIStyle SwatchFrame;
            public readonly GUIStyle HueTrack;
            public readonly GUIStyle SatTrack;
            public readonly GUIStyle ValTrack;
            public readonly GUIStyle AlphaTrack;

            private readonly Texture2D _hue;
            private readonly Texture2D _sat;
            private readonly Texture2D _val;
            private readonly Texture2D _alpha;
            public readonly Texture2D RowHover;
            public readonly Texture2D RowFocus;
            public readonly Texture2D ArrowRight;
            public readonly Texture2D ArrowDown;
            public readonly Texture2D Grip;
            public readonly Texture2D Checker;
            public readonly Texture2D Cross;

            /// <summary>
            /// Releases every texture this instance created through Own and empties the list, so a
            /// second call does nothing.
            /// </summary>
            public void Destroy()
            {
                foreach (Texture2D texture in _owned)
                {
                    if (texture != null) UnityEngine.Object.Destroy(texture);
                }
                _owned.Clear();
            }

            // Every texture is HideAndDontSave and registered here, so Destroy() frees them when the
            // styles are rebuilt for another scale or language.
            private static Texture2D Gradient()
            {
                // A 64x1 strip that UpdatePickerTextures fills in.
                return Own(new Texture2D(64, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp });
            }

            /// <summary>
            /// A slider style whose whole background is the given gradient, with no border slicing,
            /// so the texture stretches edge to edge.
            /// </summary>
            private static GUIStyle Track(Texture2D tex, int height)
            {
                return new GUIStyle(UnityEngine.GUI.skin.horizontalSlider)
                {
                    fixedHeight = height, border = new RectOffset(0, 0, 0, 0),
                    normal = { background = tex }, margin = new RectOffset(4, 4, 4, 4)
                };
            }

            /// <summary>
            /// Builds every style and texture for one scale and language. All textures created in
            /// here are registered to this instance through Own.
            /// </summary>
            public Styles(float s, string language)
            {
                // Font sizes and pixel sizes at the window's scale.
                int Size(float size) => Mathf.Max(9, Mathf.RoundToInt(size * s));
                // Size keeps fonts at 9 or larger; Px only rounds.
                int Px(float v) => Mathf.RoundToInt(v * s);

                // Must be set before the first texture is made, or Own would not register it. It
                // is cleared again at the end of the constructor.
                _building = _owned;
                Language = language;
                Font font = FontFor(language);

                Window = new GUIStyle(UnityEngine.GUI.skin.window)
                {
                    padding = new RectOffset(0, 0, 0, 0),
                    border = new RectOffset(4, 4, 4, 4)
                };
                // The window background is a wood fill with a gold one-pixel frame in every state.
                SetAll(Window, Tex(Wood, Gold), Gold);

                Title = Text(font, Size(21f), Gold, FontStyle.Bold);
                Title.alignment = TextAnchor.MiddleCenter;
                Title.richText = true;

                CloseX = new GUIStyle(UnityEngine.GUI.skin.button) { font = font, fontSize = Size(22f), alignment = TextAnchor.MiddleCenter };
                SetAll(CloseX, null, Muted);
                // The close button has no background until hovered.
                CloseX.normal.background = null;
                CloseX.hover.background = Tex(WoodHover, WoodHover);
                CloseX.hover.textColor = Parchment;

                Header = new GUIStyle
                {
                    padding = new RectOffset(0, Px(6f), Px(3f), Px(3f)),
                    margin = new RectOffset(0, 0, Px(2f), Px(2f)),
                    border = new RectOffset(2, 2, 2, 2),
                };
                Header.normal.background = Tex(new Color(0.19f, 0.13f, 0.08f, 1f), new Color(0.45f, 0.35f, 0.18f, 1f));
                HeaderButton = Text(font, Size(19f), Gold, FontStyle.Bold);
                HeaderButton.alignment = TextAnchor.MiddleLeft;
                HeaderButton.padding = new RectOffset(Px(28f), Px(4f), 0, 0);
                HeaderButton.hover.textColor = Parchment;
                HeaderButton.active.textColor = Parchment;
                Changed = Text(font, Size(13f), Muted, FontStyle.Normal);
                Changed.alignment = TextAnchor.MiddleLeft;

                Group = Text(font, Size(14f), new Color(Gold.r, Gold.g, Gold.b, 0.85f), FontStyle.Bold);
                Group.alignment = TextAnchor.LowerLeft;
                Group.padding = new RectOffset(Px(10f), 0, 0, Px(2f));

                Label = Text(font, Size(16f), Parchment);
                Label.alignment = TextAnchor.MiddleLeft;
                Value = Text(font, Size(15f), Gold);
                Value.alignment = TextAnchor.MiddleRight;
                Hint = Text(font, Size(14f), Muted);
                Hint.alignment = TextAnchor.MiddleLeft;
                Placeholder = Text(font, Size(15f), new Color(Muted.r, Muted.g, Muted.b, 0.7f));
                Placeholder.alignment = TextAnchor.MiddleLeft;
                Placeholder.padding = new RectOffset(Px(8f), 0, 0, 0);

                Button = new GUIStyle(UnityEngine.GUI.skin.button)
                {
                    font = font, fontSize = Size(16f), wordWrap = false, clipping = TextClipping.Clip,
                    padding = new RectOffset(Px(10f), Px(10f), Px(3f), Px(3f)),
                };
                SetAll(Button, Tex(WoodLight, Gold), Parchment);
                Button.hover.background = Tex(WoodHover, Gold);
                Button.active.background = Tex(Gold, Gold);
                Button.active.textColor = Wood;
                Button.onNormal.background = Tex(new Color(0.45f, 0.33f, 0.16f, 1f), Gold);
                Button.onHover.background = Tex(new Color(0.52f, 0.39f, 0.20f, 1f), Gold);
                Button.border = new RectOffset(2, 2, 2, 2);
                // Small and Arrow copy Button, so they share its textures and colours.
                Small = new GUIStyle(Button) { fontSize = Size(13f), padding = new RectOffset(Px(8f), Px(8f), Px(2f), Px(2f)) };
                Arrow = new GUIStyle(Button) { fontSize = Size(15f), padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleCenter };

                // The track is never thinner than 4 px at small scales.
                Slider = new GUIStyle(UnityEngine.GUI.skin.horizontalSlider) { fixedHeight = UnityEngine.Mathf.Max(4, Px(6f)) };
                Slider.normal.background = Tex(WoodLight, WoodLight);
                Slider.margin = new RectOffset(Px(6f), Px(8f), Px(11f), Px(4f));
                Thumb = new GUIStyle(UnityEngine.GUI.skin.horizontalSliderThumb) { fixedWidth = Px(13f), fixedHeight = Px(20f) };
                Thumb.normal.background = Tex(Gold, Gold);
                Thumb.hover.background = Tex(Parchment, Parchment);
                Thumb.active.background = Tex(Parchment, Parchment);
                // The negative top margin moves the taller thumb up over the thin track.
                Thumb.margin = new RectOffset(0, 0, -Px(7f), 0);

                Field = new GUIStyle(UnityEngine.GUI.skin.textField) { font = font, fontSize = Size(16f), alignment = TextAnchor.MiddleLeft, padding = new RectOffset(Px(8f), Px(8f), Px(3f), Px(3f)) };
                SetAll(Field, Tex(Wood, Gold), Parchment);
                Field.focused.background = Tex(new Color(0.18f, 0.12f, 0.07f, 1f), Parchment);
                // The number field copies the text field but aligns its text to the right.
                Number = new GUIStyle(Field) { alignment = TextAnchor.MiddleRight };
                // The number fields show their number in gold.
                SetAll(Number, null, Gold);

                Scrollbar = new GUIStyle(UnityEngine.GUI.skin.verticalScrollbar) { fixedWidth = Px(12f) };
                Scrollbar.normal.background = Tex(new Color(0.08f, 0.055f, 0.035f, 1f), new Color(0.08f, 0.055f, 0.035f, 1f));

                Describe = new GUIStyle { border = new RectOffset(2, 2, 2, 2) };
                Describe.normal.background = Tex(new Color(0.08f, 0.055f, 0.035f, 0.98f), new Color(0.45f, 0.35f, 0.18f, 1f));
                DescribeTitle = Text(font, Size(16f), Gold, FontStyle.Bold);
                DescribeBody = Text(font, Size(14f), Parchment);
                DescribeBody.wordWrap = true;
                DescribeBody.alignment = TextAnchor.UpperLeft;
                DescribeFooter = Text(font, Size(13f), Muted);
                DescribeFooter.richText = true;

                // The colour picker's box, indented on the left and wider on the right.
                Panel = new GUIStyle
                {
                    padding = new RectOffset(Px(16f), Px(76f), Px(6f), Px(8f)),
                    margin = new RectOffset(Px(8f), 0, 0, Px(6f)),
                };
                Panel.normal.background = Tex(new Color(0.08f, 0.055f, 0.035f, 1f), new Color(0.45f, 0.35f, 0.18f, 1f));

                PickerLabel = Text(font, Size(14f), Muted);
                PickerLabel.alignment = TextAnchor.MiddleLeft;
                PickerThumb = new GUIStyle(Thumb) { fixedWidth = Px(8f), fixedHeight = Px(20f) };
                PickerThumb.normal.background = Tex(Parchment, Wood);
                SwatchFrame = new GUIStyle(UnityEngine.GUI.skin.button);
                SetAll(SwatchFrame, Tex(Wood, Gold), Parchment);

                // The picker's tracks: a fixed hue rainbow, and gradients redrawn for the current colour.
                _hue = Own(new Texture2D(64, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp });
                // Hue runs from 0 to 1 across the 64 pixels, at full saturation and value. This
                // strip never changes.
                for (int i = 0; i < 64; i++) _hue.SetPixel(i, 0, UnityEngine.Color.HSVToRGB(i / 63f, 1f, 1f));
                _hue.Apply();
                _sat = Gradient();
                _val = Gradient();
                _alpha = Gradient();
                HueTrack = Track(_hue, Px(14f));
                SatTrack = Track(_sat, Px(14f));
                ValTrack = Track(_val, Px(14f));
                AlphaTrack = Track(_alpha, Px(14f));

                Color highlight = new Color(1f, 0.85f, 0.55f, 0.07f);
                RowHover = Tex(highlight, highlight);
                RowFocus = Tex(new Color(1f, 0.85f, 0.55f, 0.12f), Gold);
                // Drawn triangles rather than the font's glyphs.
                ArrowRight = Arrow24(false);
                ArrowDown = Arrow24(true);
                Grip = GripTexture();
                Checker = CheckerTexture();
                Cross = CrossTexture();

                // From here on, textures are no longer added to this instance.
                _building = null;
            }

            // Redraws the saturation, value and alpha gradients for the current colour.
            public void UpdatePickerTextures(float h, float s, float v, Color c)
            {
                // The saturation strip uses a value of at least 0.25, so its colours stay visible
                // for very dark colours. The alpha strip blends from a dark brown at the left to
                // the colour at the right.
                for (int i = 0; i < 64; i++)
                {
                    float f = i / 63f;
                    _sat.SetPixel(i, 0, UnityEngine.Color.HSVToRGB(h, f, UnityEngine.Mathf.Max(v, 0.25f)));
                    _val.SetPixel(i, 0, UnityEngine.Color.HSVToRGB(h, s, f));
                    _alpha.SetPixel(i, 0, new Color(c.r * f + 0.15f * (1f - f), c.g * f + 0.12f * (1f - f), c.b * f + 0.10f * (1f - f), 1f));
                }
                _sat.Apply();
                _val.Apply();
                _alpha.Apply();
            }

            // A 24 px triangle, pointing right or down.
            private static Texture2D Arrow24(bool down)
            {
                // A gold triangle on a clear background, 24 px square.
                Texture2D t = new Texture2D(24, 24) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
                Color[] p = new Color[24 * 24];
                for (int y = 0; y < 24; y++)
                    for (int x = 0; x < 24; x++)
                    {
                        // Flipped through the diagonal for the other direction, rather than listing
                        // both by hand.
                        float u = down ? 23 - y : x;
                        float v = down ? x : y;
                        float half = (19 - u) * 0.5f;
                        bool inside = u >= 5f && u <= 19f && Mathf.Abs(v - 11.5f) <= half;
                        p[y * 24 + x] = inside ? Gold : Color.clear;
                    }
                t.SetPixels(p); t.Apply();
                return Own(t);
            }

            private static Texture2D CrossTexture()
            {
                Texture2D t = new Texture2D(24, 24) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
                Color[] p = new Color[24 * 24];
                for (int y = 0; y < 24; y++)
                    for (int x = 0; x < 24; x++)
                    {
                        // The distance to the nearer diagonal sets the alpha, 1.8 − d. A pixel on
                        // a diagonal is fully drawn, one at distance 1 is at 0.8, and from 1.8
                        // onward it is clear. Pixels outside 3 to 20 are clear.
                        float d = Mathf.Min(Mathf.Abs(x - y), Mathf.Abs(x - (23 - y)));
                        bool inside = x >= 3 && x <= 20 && y >= 3 && y <= 20;
                        p[y * 24 + x] = new Color(Parchment.r, Parchment.g, Parchment.b, inside ? Mathf.Clamp01(1.8f - d) : 0f);
                    }
                t.SetPixels(p); t.Apply();
                return Own(t);
            }

            // Three diagonal teeth, the usual resize handle.
            private static Texture2D GripTexture()
            {
                Texture2D t = new Texture2D(18, 18) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
                Color[] p = new Color[18 * 18];
                for (int y = 0; y < 18; y++)
                    for (int x = 0; x < 18; x++)
                    {
                        int d = x - y;
                        // Pixels where x − y is 4, 9 or 14 form three parallel diagonal lines.
                        bool tooth = d == 4 || d == 9 || d == 14;
                        p[y * 18 + x] = tooth ? new Color(Gold.r, Gold.g, Gold.b, 0.7f) : Color.clear;
                    }
                t.SetPixels(p); t.Apply();
                return Own(t);
            }

            // Behind a colour's own value: a chequerboard, so alpha zero reads as gone rather than as
            // one more shade of brown.
            private static Texture2D CheckerTexture()
            {
                // 4x4 light and dark squares. Repeat wrapping and point filtering keep the edges
                // sharp.
                Texture2D t = new Texture2D(8, 8) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                        t.SetPixel(x, y, ((x / 4 + y / 4) % 2 == 0) ? new Color(0.6f, 0.6f, 0.6f) : new Color(0.35f, 0.35f, 0.35f));
                t.Apply();
                return Own(t);
            }

            /// <summary>
            /// Adds the texture to the instance being built, if any, and returns it unchanged.
            /// </summary>
            private static Texture2D Own(Texture2D tex) { _building?.Add(tex); return tex; }
            private readonly List<Texture2D> _owned = new List<Texture2D>();
            /// <summary>
            /// Points at the _owned list of the Styles being constructed, or null outside the
            /// constructor.
            /// </summary>
            private static List<Texture2D> _building;

            private static GUIStyle Text(Font font, int size, Color color, FontStyle style = FontStyle.Normal) =>
                new GUIStyle(UnityEngine.GUI.skin.label)
                {
                    font = font,
                    fontSize = size,
                    fontStyle = style,
                    wordWrap = false,
                    clipping = TextClipping.Clip,
                    richText = true,
                    normal = { textColor = color }
                };

            // Every state, so the control looks the same wherever the mouse is.
            private static void SetAll(GUIStyle s, Texture2D bg, Color text)
            {
                // A null background leaves each state's background as it was, and only sets the
                // text colour.
                foreach (GUIStyleState state in new[] { s.normal, s.hover, s.active, s.focused, s.onNormal, s.onHover, s.onActive, s.onFocused })
                {
                    if (bg != null) state.background = bg;
                    state.textColor = text;
                }
            }

            // A small texture stretched over its whole area: a filled surface with a one-pixel frame.
            private static Texture2D Tex(Color fill, Color border)
            {
                // An 8x8 texture with an outer ring of border colour and the fill inside. For
                // pixel i, the column is i % 8 and the row is i / 8, and a 0 or 7 in either means
                // border.
                var t = new Texture2D(8, 8) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point };
                t.SetPixels(Enumerable.Range(0, 64).Select(i => (i % 8 == 0 || i / 8 == 0 || i % 8 == 7 || i / 8 == 7) ? border : fill).ToArray());
                t.Apply();
                return Own(t);
            }
        }

        // While the window is open, the player controller and the player take no input.
        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class BlockControllerInput
        {
            private static void Postfix(ref bool __result)
            {
                // Overrides whatever the original returned, so the player controller takes no
                // input while the window is open.
                if (IsOpen) __result = false;
            }
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class BlockPlayerInput
        {
            private static void Postfix(ref bool __result)
            {
                // The same for the player itself.
                if (IsOpen) __result = false;
            }
        }

        // The scroll wheel is read directly, not through TakeInput.
        [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
        private static class BlockScrollWheel
        {
            private static void Postfix(ref float __result)
            {
                // A zero wheel value means scrolling the list does not also zoom or change items
                // in the game.
                if (IsOpen) __result = 0f;
            }
        }

        // Re-asserted after the game has captured the mouse itself, which it does on every frame in play.
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class FreeCursor
        {
            private static void Postfix()
            {
                // The cursor is only freed while the window is open. Once it closes, the game
                // captures the mouse again on its own.
                if (!IsOpen) return;
                UnityEngine.Cursor.lockState = CursorLockMode.None;
                UnityEngine.Cursor.visible = true;
            }
        }

        // The inventory must not open behind the window.
        [HarmonyPatch(typeof(InventoryGui), "Show")]
        private static class NoInventoryBehind
        {
            /// <summary>
            /// A Harmony prefix returning false skips the original, so InventoryGui.Show does
            /// nothing while IsOpen is true.
            /// </summary>
            private static bool Prefix() { return !IsOpen; }
        }

        // Nor the large map.
        [HarmonyPatch(typeof(Minimap), "SetMapMode")]
        private static class NoLargeMapBehind
        {
            /// <summary>
            /// Only the large map is refused. Other map modes still go through, so SetOpen can
            /// switch the map to small.
            /// </summary>
            private static bool Prefix(Minimap.MapMode mode) { return !IsOpen || mode != Minimap.MapMode.Large; }
        }

        // The pause menu does not update while the window is open, so Escape does not open it.
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class SwallowEscape
        {
            /// <summary>
            /// Returning false skips Menu.Update entirely while IsOpen is true.
            /// </summary>
            private static bool Prefix() { return !IsOpen; }
        }
    }
}
