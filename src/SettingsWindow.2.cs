/*
 * Builds an in-game IMGUI window that edits every visible entry of the plugin's BepInEx config
 * file while the game runs. Update watches the toggle key and Esc and drives the HUD preview;
 * LateUpdate carries out deferred closes; OnGUI scales the UI and hands drawing to DrawWindow,
 * which groups entries by section and draws each row through DrawSection and DrawEntry. Hover
 * works across frames: during each Repaint, rows record their rects and which row is hovered, then
 * UpdateTooltip promotes that to the tooltip actually shown. The static IsOpen flag is shared with
 * the Harmony patches at the end, which block game input, scrolling and the pause menu and free
 * the cursor while the window is up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyroTec
{
    /// <summary>
    /// One in-game window to tweak every setting and see it live: sections
    /// collapse, sliders apply instantly, the Preview toggle draws the HUD pieces
    /// with sample data, Esc closes. Opened with a configurable key; edits are
    /// saved when the window closes.
    /// </summary>
    internal class SettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// Set by BindConfig, which must run before Update first reads it every frame.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        /// <summary>
        /// Sorted, pipe-separated names of open sections; Awake reads it into _expanded and
        /// SetExpanded writes it back.
        /// </summary>
        private static ConfigEntry<string> ExpandedSections;

        /// <summary>
        /// Fixed id handed to GUI.Window so IMGUI keeps tracking the same window from frame to
        /// frame.
        /// </summary>
        private const int WindowId = 0x4B57_5549;
        private const float RefHeight = 1080f;
        private const float LabelWidth = 180f;
        private const float ControlHeight = 26f;
        private const float TooltipDelay = 0.35f;
        private const float TooltipWidth = 340f;
        private const float TitleBand = 46f;
        private const float ResetWidth = 56f;
        /// <summary>
        /// Also reused in UpdateTooltip as the tooltip's downward offset from the cursor.
        /// </summary>
        private const float ScrollbarWidth = 22f;

        private Vector2 _scroll;
        /// <summary>
        /// Shortcut entry waiting for its next key press; while non-null, Update ignores the toggle
        /// key and Esc so that press goes to the capture code in OnGUI.
        /// </summary>
        private ConfigEntryBase _capturingKey;
        private bool _preview;
        /// <summary>
        /// Last frame's effective preview state, compared in UpdatePreview to detect the on and off
        /// edges.
        /// </summary>
        private bool _previewWas;
        /// <summary>
        /// The config's own SaveOnConfigSet value, put back when the window closes.
        /// </summary>
        private bool _wasSaveOnSet;
        private bool _closeRequested;
        private Rect _listRect;
        private object _hoverKey;
        /// <summary>
        /// Hover is double-buffered: the _next fields are filled during the current Repaint, then
        /// copied into _hoverKey and _hoverTip by UpdateTooltip.
        /// </summary>
        private object _nextHoverKey;
        private string _hoverTip;
        private string _nextHoverTip;
        /// <summary>
        /// Unscaled time at which the current hover key started, so the dwell delay still runs when
        /// game time is paused or slowed.
        /// </summary>
        private float _hoverSince;

        /// <summary>
        /// Only x, y and width survive between frames; OnGUI overwrites the height and clamps the
        /// position each time.
        /// </summary>
        private Rect _window = new Rect(80f, 80f, 540f, 700f);
        /// <summary>
        /// Partial hex text per color entry, so an unfinished value like "FF88" stays in the field
        /// across frames; cleared on reset and on close.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, string> _colorEdits = new Dictionary<ConfigEntryBase, string>();
        private readonly HashSet<string> _expanded = new HashSet<string>();
        /// <summary>
        /// Row rects from the last Repaint, keyed by entry or by section name; DrawEntry uses them
        /// one frame later for the hover highlight.
        /// </summary>
        private readonly Dictionary<object, Rect> _rowRects = new Dictionary<object, Rect>();

        /// <summary>
        /// Read by the Harmony patches below to decide whether to suppress game input.
        /// </summary>
        internal static bool IsOpen { get; private set; }
        /// <summary>
        /// Set every Update; true only while the window is open, the Preview toggle is on and a
        /// local player exists.
        /// </summary>
        internal static bool Previewing { get; private set; }

        /// <summary>
        /// Must run before any SettingsWindow component wakes, since Awake and Update dereference
        /// both entries without null checks.
        /// </summary>
        internal static void BindConfig(ConfigFile config)
        {
            ToggleKey = config.Bind("General", "SettingsKey",
                new KeyboardShortcut(KeyCode.F7),
                "Key that opens this settings window.");
            ExpandedSections = config.Bind("General", "ExpandedSections", "",
                new ConfigDescription("Settings window sections left open, remembered for next time.",
                    null, ConfigText.Hidden.Tag));
        }

        private void Awake()
        {
            // A stored value of "Alpha|Beta" yields two names; an empty value or a doubled
            // separator yields empty pieces, which the length check skips.
            foreach (string name in ExpandedSections.Value.Split('|'))
            {
                if (name.Length > 0) _expanded.Add(name);
            }
        }

        private void Update()
        {
            // Without this guard, the key being bound would also toggle or close the window.
            if (_capturingKey == null)
            {
                // Esc only sets a flag here; the close itself happens in LateUpdate.
                if (ToggleKey.Value.IsDown() && !TextFocusElsewhere())
                    SetOpen(!IsOpen);
                else if (IsOpen && Input.GetKeyDown(KeyCode.Escape))
                    _closeRequested = true;
            }
            // Runs even while closed, so the frame after a close still sees the preview turn off
            // and clears the HUD pieces.
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // A local player is required because the skill bar preview reads that player's skills.
            bool on = IsOpen && _preview && Player.m_localPlayer != null;
            Previewing = on;
            if (on)
            {
                // GetOrCreate can return null, and the null-conditional then skips the preview;
                // the call repeats every frame while preview is on.
                Features.SkillXpBarStack.GetOrCreate()?.Preview(Player.m_localPlayer.GetSkills());
                // Only play the alert sound when the toggle turns preview ON, not every frame.
                Features.FoodCalloutHud.Preview(true, !_previewWas && Features.FoodCallout.Sound.Value);
                Features.SaveCountdownHud.Preview(true);
                Features.RestedCountdownHud.Preview(true);
            }
            else if (_previewWas)
            {
                // Clear the widgets when preview turns off.
                Features.FoodCalloutHud.Preview(false, false);
                Features.SaveCountdownHud.Preview(false);
                Features.RestedCountdownHud.Preview(false);
            }
            // Keeps the edge detection above correct for the next frame.
            _previewWas = on;
        }

        // Closing from inside OnGUI would reset the IMGUI hot-control between the
        // window's controls (slider drags end abruptly); close after the frame.
        private void LateUpdate()
        {
            if (!_closeRequested) return;
            _closeRequested = false;
            SetOpen(false);
        }

        /// <summary>
        /// True when the console, a text input or chat has focus; chat is null-checked because its
        /// instance may not exist yet.
        /// </summary>
        private static bool TextFocusElsewhere()
        {
            return Console.IsVisible() || TextInput.IsVisible()
                   || (Chat.instance != null && Chat.instance.HasFocus());
        }

        /// <summary>
        /// The early return makes the save and restore run once per real transition; opening twice
        /// would otherwise store false as the saved SaveOnConfigSet.
        /// </summary>
        private void SetOpen(bool open)
        {
            if (open == IsOpen) return;

            ConfigFile config = Plugin.Instance.Config;
            if (open)
            {
                // Edit in memory; write the file once on close (see below).
                _wasSaveOnSet = config.SaveOnConfigSet;
                config.SaveOnConfigSet = false;
            }
            else
            {
                // Writes every edit from this session in one save, including the remembered open
                // sections, before auto-save is restored.
                config.Save();
                config.SaveOnConfigSet = _wasSaveOnSet;
                // Clears capture, preview, hex buffers and hover so the next open starts fresh.
                _capturingKey = null;
                _preview = false;
                _colorEdits.Clear();
                _hoverKey = null;
            }
            IsOpen = open;
        }

        /// <summary>
        /// If the component is destroyed while open, pending edits are still saved and
        /// SaveOnConfigSet restored.
        /// </summary>
        private void OnDestroy()
        {
            if (IsOpen) SetOpen(false);
        }

        /// <summary>
        /// Created on the first OnGUI, because the constructor copies styles from GUI.skin, which
        /// Unity only allows inside OnGUI.
        /// </summary>
        private Styles _styles;

        private void OnGUI()
        {
            if (!IsOpen) return;
            if (_styles == null) _styles = new Styles();

            // UI is authored at a 1080-pixel reference height and scaled to the
            // screen; Screen's (unscaled) width is converted back to GUI units.
            float scale = Screen.height / RefHeight;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // Example: a 2560x1440 screen gives scale 1.333, so the usable width is 1920 GUI units
            // and the height stays 1080.
            float width = Screen.width / scale;
            // Always 700, since 700 is less than 1040; the window keeps a fixed height.
            _window.height = Mathf.Min(700f, RefHeight - 40f);
            // The Max guard pins x to 0 when the screen is narrower than the window, instead of
            // handing Clamp an inverted range.
            _window.x = Mathf.Clamp(_window.x, 0f, Mathf.Max(0f, width - _window.width));
            // With a height of 700, y stays within 0 to 380.
            _window.y = Mathf.Clamp(_window.y, 0f, RefHeight - _window.height);

            // GUI.Window returns the rect after any drag, which GUI.DragWindow inside DrawWindow
            // enables.
            _window = GUI.Window(WindowId, _window, DrawWindow,
                "CyroTec v0.9.3", _styles.Window);

            // Rebinding: the next key press becomes the shortcut (Esc resets it).
            if (_capturingKey != null && Event.current.type == EventType.KeyDown
                                      && Event.current.keyCode != KeyCode.None)
            {
                // Runs after the window has drawn, so the capture button's own click has already
                // been handled on an earlier event.
                KeyCode key = Event.current.keyCode;
                _capturingKey.BoxedValue = key == KeyCode.Escape
                    ? _capturingKey.DefaultValue
                    : new KeyboardShortcut(key);
                _capturingKey = null;
                // Marks the key event used so other controls don't react to it as well.
                Event.current.Use();
            }
        }

        /// <summary>
        /// Called once per IMGUI event (layout, repaint, input), so all state read here must hold
        /// steady between those passes.
        /// </summary>
        private void DrawWindow(int id)
        {
            ConfigFile config = Plugin.Instance.Config;
            bool repaint = Event.current.type == EventType.Repaint;
            Vector2 mouse = Event.current.mousePosition;
            // Uses the list rect from the previous Repaint, because the current one isn't known
            // until the scroll view has been laid out.
            bool inList = _listRect.Contains(mouse);

            if (repaint)
            {
                // Cleared at the start of each Repaint so only a row found under the mouse in this
                // pass counts as hovered.
                _nextHoverKey = null;
                _nextHoverTip = null;
            }

            // Rebuilt on every event; entries are grouped by section, hidden entries are dropped,
            // and a section left with no entries is not shown at all.
            List<(string Name, List<ConfigEntryBase> Entries)> sections = config.Keys
                .GroupBy(k => k.Section)
                .Select(g => (Name: g.Key, Entries: g.Select(d => config[d]).Where(e => !ConfigText.IsHidden(e)).ToList()))
                .Where(s => s.Entries.Count > 0)
                .ToList();

            GUILayout.BeginHorizontal(GUILayout.Height(ControlHeight));
            GUILayout.Label("Hover a setting for details.", _styles.Hint,
                GUILayout.MinWidth(0f));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Expand all", _styles.Small, GUILayout.Width(96f), GUILayout.Height(24f)))
                SetExpanded(sections.Select(s => s.Name), true);
            if (GUILayout.Button("Collapse all", _styles.Small, GUILayout.Width(96f), GUILayout.Height(24f)))
                SetExpanded(sections.Select(s => s.Name), false);
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            _scroll = GUILayout.BeginScrollView(_scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar,
                GUILayout.ExpandHeight(true));

            foreach ((string name, List<ConfigEntryBase> entries) in sections)
                DrawSection(name, entries, inList);

            GUILayout.EndScrollView();
            // Layout rects are only meaningful during Repaint, so the list rect is captured then.
            if (repaint) _listRect = GUILayoutUtility.GetLastRect();

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            bool hasPlayer = Player.m_localPlayer != null;
            // The toggle is disabled without a local player, and GUI.enabled is reset afterwards
            // so the Close button stays usable.
            GUI.enabled = hasPlayer;
            _preview = GUILayout.Toggle(_preview, new GUIContent(hasPlayer ? "Preview on HUD" : "Preview on HUD (in game only)"), _styles.Button,
                GUILayout.Height(32f));
            GUI.enabled = true;
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", _styles.Button, GUILayout.Width(110f), GUILayout.Height(32f)))
                SetOpen(false);
            GUILayout.EndHorizontal();

            // Drawn last so the tooltip lies above every row.
            if (repaint) UpdateTooltip(mouse);
            // The 10000-wide band covers any window width, so the whole title strip works as a
            // drag handle.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, TitleBand));
        }

        private void DrawSection(string name, List<ConfigEntryBase> entries, bool mouseInList)
        {
            // A section's first "Enabled" toggle doubles as its on/off switch.
            ConfigEntryBase master = entries.FirstOrDefault(e =>
                e.Definition.Key == "Enabled" && e.SettingType == typeof(bool));
            // Sections start closed unless their name is in the remembered set.
            bool open = _expanded.Contains(name);

            // Example: two entries off their defaults make the header read "Name   2 changed" in
            // smaller tinted rich text.
            int changed = entries.Count(IsChanged);
            GUILayout.BeginHorizontal(_styles.Header);
            // The header is one wide button: any click on its row collapses/expands.
            if (GUILayout.Button(changed > 0 ? name + "   <size=13><color=#B3A38C>" + changed + " changed</color></size>" : name,
                    _styles.HeaderButton, GUILayout.MinWidth(0f), GUILayout.ExpandWidth(true), GUILayout.Height(30f)))
                SetExpanded(new[] { name }, !open);
            if (Event.current.type == EventType.Repaint)
            {
                Rect hr = GUILayoutUtility.GetLastRect();
                // The arrow lands at x+8 with a width of 12, inside the 28-unit left padding of
                // HeaderButton, so it never overlaps the name text.
                GUI.DrawTexture(new Rect(hr.x + 8f, hr.center.y - 6f, 12f, 12f), open ? _styles.ArrowDown : _styles.ArrowRight);
            }
            // Resets every entry in the section, the master switch included.
            if (changed > 0 && GUILayout.Button("Reset all", _styles.Small, GUILayout.Width(76f), GUILayout.Height(24f)))
                ResetAll(entries);
            if (master != null) OnOff(master, 64f);
            GUILayout.EndHorizontal();

            string headerTip = master != null
                ? master.Description?.Description + "\n\nClick the name to " + (open ? "hide" : "show") + " its settings."
                : "Click to " + (open ? "hide" : "show") + " these settings.";
            // The section name serves as the hover key, so a section header and its entries share
            // the same _rowRects dictionary.
            TrackHover(name, headerTip, mouseInList);

            if (open)
            {
                Color oldColor = GUI.color;
                // Disabled sections (master off) stay editable but read as inert.
                if (master != null && !(bool)master.BoxedValue)
                    GUI.color = new Color(1f, 1f, 1f, 0.5f);

                foreach (ConfigEntryBase entry in entries)
                {
                    // The master is already drawn in the header, so it is skipped here.
                    if (entry == master) continue;
                    DrawEntry(entry, mouseInList);
                }
                GUI.color = oldColor;
                GUILayout.Space(8f);
            }
            GUILayout.Space(4f);
        }

        private void DrawEntry(ConfigEntryBase entry, bool mouseInList)
        {
            // The highlight uses this row's rect from the previous Repaint, so nothing is drawn on
            // the first frame; it is drawn before the controls so it sits beneath them.
            if (mouseInList && Event.current.type == EventType.Repaint
                && _rowRects.TryGetValue(entry, out Rect hover) && hover.Contains(Event.current.mousePosition))
                GUI.DrawTexture(hover, _styles.RowHover);

            AcceptableValueBase range = entry.Description?.AcceptableValues;
            GUILayout.BeginHorizontal();
            GUILayout.Space(6f);

            GUIContent nameContent = new GUIContent(ConfigText.Pretty(entry.Definition.Key));
            // Labels are at least 180 wide and grow to fit a longer name.
            float labelWidth = Mathf.Max(LabelWidth, _styles.Label.CalcSize(nameContent).x + 8f);
            GUILayout.Label(nameContent, _styles.Label, GUILayout.Width(labelWidth));

            // Matches on the boxed runtime value; a float or int without a matching range
            // description gets no slider and falls through to the raw text field.
            switch (entry.BoxedValue)
            {
                case bool _:
                    GUILayout.FlexibleSpace();
                    OnOff(entry, 80f);
                    break;

                case float f when range is AcceptableValueRange<float> fr:
                {
                    // A span of 50 or more shows whole numbers and snaps to 1, otherwise two
                    // decimals snapped to 0.01. Example: on 0–100 a drag to 37.6 stores 38; on 0–2
                    // a drag to 1.2345 stores 1.23.
                    bool wideSpan = fr.MaxValue - fr.MinValue >= 50f;
                    float v = GUILayout.HorizontalSlider(f, fr.MinValue, fr.MaxValue,
                        _styles.Slider, _styles.Thumb, GUILayout.ExpandWidth(true));
                    // Shows the value from before this frame's drag; the new value appears on the
                    // next event.
                    GUILayout.Label(f.ToString(wideSpan ? "0" : "0.##"), _styles.Value, GUILayout.Width(ResetWidth));
                    if (v != f)
                    {
                        float snap = wideSpan ? 1f : 0.01f;
                        // The clamp catches a snapped value that rounded past the range ends.
                        entry.BoxedValue = Mathf.Clamp(Mathf.Round(v / snap) * snap, fr.MinValue, fr.MaxValue);
                    }
                    break;
                }

                case int iv when range is AcceptableValueRange<int> ir:
                {
                    // Slider output is rounded, so a drag to 4.6 stores 5.
                    int v = Mathf.RoundToInt(GUILayout.HorizontalSlider(iv, ir.MinValue, ir.MaxValue,
                        _styles.Slider, _styles.Thumb, GUILayout.ExpandWidth(true)));
                    GUILayout.Label(v.ToString(), _styles.Value, GUILayout.Width(ResetWidth));
                    if (v != iv) entry.BoxedValue = v;
                    break;
                }

                // Enums (orientation, anchor...) step to the next value on each click.
                case Enum e:
                    GUILayout.FlexibleSpace();
                    if (GUILayout.Button(ConfigText.Value(e), _styles.Button, GUILayout.MinWidth(150f),
                            GUILayout.Height(ControlHeight)))
                    {
                        Array all = Enum.GetValues(e.GetType());
                        int index = Array.IndexOf(all, e);
                        // Wraps around: clicking on the last declared value goes back to the
                        // first.
                        entry.BoxedValue = all.GetValue((index + 1) % all.Length);
                    }
                    break;

                case Color c:
                {
                    GUILayout.FlexibleSpace();
                    Rect swatch = GUILayoutUtility.GetRect(ControlHeight, ControlHeight,
                        GUILayout.Width(ControlHeight), GUILayout.Height(ControlHeight));
                    if (Event.current.type == EventType.Repaint)
                    {
                        Color oldColor = GUI.color;
                        // Keeps the current GUI alpha, so the dimming of a disabled section also
                        // applies to the swatch; the color's own alpha isn't shown.
                        GUI.color = new Color(c.r, c.g, c.b, oldColor.a);
                        GUI.DrawTexture(swatch, Texture2D.whiteTexture);
                        GUI.color = oldColor;
                    }
                    // Shows the in-progress text if there is any, otherwise the entry's current
                    // color formatted as hex.
                    if (!_colorEdits.TryGetValue(entry, out string hex)) hex = ConfigText.Hex(c);
                    // The field accepts at most 8 characters, enough for RRGGBBAA.
                    string edited = GUILayout.TextField(hex, 8, _styles.Field,
                        GUILayout.Width(110f), GUILayout.Height(ControlHeight));
                    if (edited != hex)
                    {
                        _colorEdits[entry] = edited;
                        // Only complete 6- or 8-digit input is applied, e.g. "FF8800" for opaque
                        // orange or "FF880080" for roughly half alpha; shorter text stays buffered
                        // without changing the entry.
                        if ((edited.Length == 6 || edited.Length == 8)
                            && ColorUtility.TryParseHtmlString("#" + edited, out Color applied))
                            entry.BoxedValue = applied;
                    }
                    break;
                }

                case KeyboardShortcut k:
                    GUILayout.FlexibleSpace();
                    // Only one entry can be capturing at a time; clicking another shortcut button
                    // moves the capture to it.
                    if (GUILayout.Button(_capturingKey == entry ? "Press a key (Esc = default)" : k.ToString(),
                            _styles.Button, GUILayout.MinWidth(150f), GUILayout.Height(ControlHeight)))
                        _capturingKey = entry;
                    break;

                default:
                {
                    // Unknown types: raw text, parsed by the config on change.
                    string raw = entry.GetSerializedValue();
                    // Fills the rest of the row. Example: a list 508 wide with a 180 label gives
                    // 508-22-6-180-56-24 = 220; before the first Repaint the list width is 0 and
                    // the 120 floor applies.
                    float fieldWidth = Mathf.Max(120f, _listRect.width - ScrollbarWidth - 6f
                                            - labelWidth - ResetWidth - 24f);
                    string edited = GUILayout.TextField(raw, _styles.Field,
                        GUILayout.Width(fieldWidth), GUILayout.Height(ControlHeight));
                    if (edited != raw)
                    {
                        // Text that fails to parse leaves the entry unchanged.
                        try { entry.SetSerializedValue(edited); }
                        catch { /* keep typing until it parses */ }
                    }
                    break;
                }
            }

            // A changed entry gets a Reset button; otherwise an equal-width gap keeps the value
            // columns aligned.
            if (IsChanged(entry))
            {
                if (GUILayout.Button("Reset", _styles.Small, GUILayout.Width(52f), GUILayout.Height(24f)))
                    ResetAll(new[] { entry });
            }
            else GUILayout.Space(ResetWidth);

            GUILayout.EndHorizontal();
            // Called after EndHorizontal so GetLastRect returns the whole row rather than its last
            // control.
            TrackHover(entry, ConfigText.Tooltip(entry), mouseInList);
        }

        /// <summary>
        /// A toggle drawn with the button style; the entry is written only when a click actually
        /// flips it.
        /// </summary>
        private void OnOff(ConfigEntryBase entry, float width)
        {
            bool on = (bool)entry.BoxedValue;
            bool v = GUILayout.Toggle(on, on ? "On" : "Off", _styles.Button, GUILayout.Width(width),
                GUILayout.Height(24f));
            if (v != on) entry.BoxedValue = v;
        }

        private void TrackHover(object key, string tip, bool mouseInList)
        {
            if (Event.current.type != EventType.Repaint) return;
            Rect rect = GUILayoutUtility.GetLastRect();
            // Rects are stored even when not hovered so DrawEntry can highlight a row the moment
            // the mouse reaches it.
            _rowRects[key] = rect;
            // The mouse-in-list test keeps rows scrolled out of the visible list from catching
            // hover; if several rows match, the one drawn last wins.
            if (mouseInList && rect.Contains(Event.current.mousePosition))
            {
                _nextHoverKey = key;
                _nextHoverTip = tip;
            }
        }

        // Dwell timer resets when the hovered row changes; shown after a beat.
        // Positioned below-right of the cursor (above it if it would run off the window).
        private void UpdateTooltip(Vector2 mouse)
        {
            // Equals compares string section keys by value and entry keys by reference.
            if (!Equals(_nextHoverKey, _hoverKey))
            {
                _hoverKey = _nextHoverKey;
                _hoverSince = Time.unscaledTime;
            }
            // The tip text refreshes every Repaint even when the hovered row stays the same.
            _hoverTip = _nextHoverTip;

            // The tooltip is also held back during key capture and while any control is held, such
            // as a slider drag.
            if (_hoverKey == null || string.IsNullOrEmpty(_hoverTip) || _capturingKey != null
                || GUIUtility.hotControl != 0 || Time.unscaledTime - _hoverSince < TooltipDelay)
                return;

            GUIContent content = new GUIContent(_hoverTip);
            // With the 540-wide window this stays 340; only a window narrower than 356 shrinks it.
            float width = Mathf.Min(TooltipWidth, _window.width - 16f);
            float height = _styles.Tooltip.CalcHeight(content, width);

            // Coordinates are window-local. Example: mouse at (400, 600) with an 80-tall tip gives
            // x 416, and 416+340 > 532, so x becomes 192; y 622 plus 80 exceeds 692, so y flips to
            // 510.
            float x = mouse.x + 16f;
            float y = mouse.y + ScrollbarWidth;

            // Keep it inside the settings window; flip above the mouse at the bottom.
            if (x + width > _window.width - 8f) x = _window.width - 8f - width;
            if (y + height > _window.height - 8f) y = mouse.y - height - 10f;

            // The Max calls keep the tip at least 8 units inside the top-left corner after any
            // flip.
            GUI.Label(new Rect(Mathf.Max(8f, x), Mathf.Max(8f, y), width, height), content, _styles.Tooltip);
        }

        private void SetExpanded(IEnumerable<string> names, bool open)
        {
            foreach (string name in names)
            {
                if (open) _expanded.Add(name);
                else _expanded.Remove(name);
            }
            // Remember what's open across restarts (a config value, off-disk until save).
            ExpandedSections.Value = string.Join("|", _expanded.OrderBy(n => n));
        }

        private void ResetAll(IEnumerable<ConfigEntryBase> entries)
        {
            foreach (ConfigEntryBase e in entries)
            {
                e.BoxedValue = e.DefaultValue;
                // Dropping the hex buffer lets the field show the default color again.
                _colorEdits.Remove(e);
            }
        }

        private static bool IsChanged(ConfigEntryBase entry)
        {
            // Object Equals compares boxed values by value, so a float reset to its default counts
            // as unchanged.
            return !Equals(entry.BoxedValue, entry.DefaultValue);
        }

        // Cached GUIStyles/textures: IMGUI draws them the same as inline GUIStyle(...)
        // per call, but skips the per-frame allocations.
        private class Styles
        {
            public readonly GUIStyle Window;
            public readonly GUIStyle Header, HeaderButton;
            public readonly GUIStyle Label, Value, Hint, Tooltip;
            public readonly GUIStyle Button, Small;
            public readonly GUIStyle Slider, Thumb, Field;
            public readonly Texture2D RowHover, ArrowRight, ArrowDown;

            private static readonly Color Wood = new Color(0.13f, 0.09f, 0.06f, 0.96f);
            private static readonly Color WoodLight = new Color(0.24f, 0.17f, 0.11f, 1f);
            private static readonly Color WoodHover = new Color(0.33f, 0.24f, 0.15f, 1f);
            private static readonly Color Gold = new Color(0.87f, 0.70f, 0.36f, 1f);
            private static readonly Color Parchment = new Color(0.92f, 0.87f, 0.78f, 1f);
            private static readonly Color Muted = new Color(0.70f, 0.64f, 0.55f, 1f);

            public Styles()
            {
                // The game's own UI font so this matches the rest of the game,
                // falling back to the current skin's font.
                Font valheim = FindValheimFont();
                // The top padding of 50 leaves room for the title, which contentOffset lifts 40
                // units into the band above the content.
                Window = new GUIStyle(GUI.skin.window)
                {
                    font = valheim, fontSize = 22, fontStyle = FontStyle.Bold,
                    padding = new RectOffset(16, 16, 50, 14),
                    border = new RectOffset(4, 4, 4, 4),
                    alignment = TextAnchor.UpperCenter, contentOffset = new Vector2(0f, -40f), wordWrap = false,
                    clipping = TextClipping.Clip,
                };
                // Frame texture used in every window state, so the window looks the same whether
                // focused or not.
                SetAll(Window, Tex(Wood, Gold), Gold);

                // A plain background strip with no text settings; the header text comes from
                // HeaderButton.
                Header = new GUIStyle { padding = new RectOffset(0, 6, 3, 3), margin = new RectOffset(0, 0, 2, 2), border = new RectOffset(2, 2, 2, 2) };
                Header.normal.background = Tex(new Color(0.19f, 0.13f, 0.08f, 1f), new Color(0.45f, 0.35f, 0.18f, 1f));
                // The header row is a wide button (whole row clicks), not a label:
                // flat, left-aligned, with the arrow drawn separately inside its rect.
                HeaderButton = Text(valheim, 19, Gold, FontStyle.Bold);
                HeaderButton.alignment = TextAnchor.MiddleLeft;
                HeaderButton.padding = new RectOffset(28, 4, 0, 0);
                // Rich text lets the "changed" count carry its own size and color tags.
                HeaderButton.richText = true;
                HeaderButton.hover.textColor = Parchment;
                HeaderButton.active.textColor = Parchment;
                Label = Text(valheim, 16, Parchment);
                Label.alignment = TextAnchor.MiddleLeft;
                Label.fixedHeight = ControlHeight;

                Value = Text(valheim, 16, Gold);
                Value.alignment = TextAnchor.MiddleRight;
                Value.fixedHeight = ControlHeight;

                Hint = Text(valheim, 14, Muted);
                Hint.alignment = TextAnchor.MiddleLeft;
                Hint.fixedHeight = 24f;

                Tooltip = Text(valheim, 15, Parchment);
                Tooltip.wordWrap = true;
                Tooltip.padding = new RectOffset(10, 10, 8, 8);
                Tooltip.border = new RectOffset(2, 2, 2, 2);
                Tooltip.normal.background = Tex(new Color(0.08f, 0.055f, 0.035f, 0.98f), Gold);

                Button = new GUIStyle(GUI.skin.button) { font = valheim, fontSize = 16 };
                SetAll(Button, Tex(WoodLight, Gold), Parchment);
                Button.hover.background = Tex(WoodHover, Gold);
                Button.active.background = Tex(Gold, Gold);
                Button.onNormal.background = Tex(new Color(0.45f, 0.33f, 0.16f, 1f), Gold);
                Button.onHover.background = Tex(new Color(0.52f, 0.39f, 0.20f, 1f), Gold);
                Button.border = new RectOffset(2, 2, 2, 2);
                // Copies Button, themed textures included, with only a smaller font.
                Small = new GUIStyle(Button) { fontSize = 13 };

                Slider = new GUIStyle(GUI.skin.horizontalSlider);
                Slider.normal.background = Tex(WoodLight, WoodLight);
                Slider.fixedHeight = 6f;
                // The top margin of 11 centers the 6-tall track within the 26-unit row height.
                Slider.margin = new RectOffset(4, 4, 11, 4);
                Thumb = new GUIStyle(GUI.skin.horizontalSliderThumb);
                Thumb.normal.background = Tex(Gold, Gold);
                Thumb.hover.background = Tex(Parchment, Parchment);
                Thumb.active.background = Tex(Parchment, Parchment);
                Thumb.fixedWidth = 12f;
                Thumb.fixedHeight = 18f;
                // The negative top margin pulls the 18-tall thumb up so it straddles the thin
                // track.
                Thumb.margin = new RectOffset(0, 0, -6, 0);

                Field = new GUIStyle(GUI.skin.textField) { font = valheim, fontSize = 16, alignment = TextAnchor.MiddleLeft };
                SetAll(Field, Tex(Wood, Gold), Parchment);

                // A faint, mostly transparent warm tint, used as both fill and border so the
                // highlight has no visible edge.
                Color glow = new Color(1f, 0.85f, 0.55f, 0.07f);
                RowHover = Tex(glow, glow);
                ArrowRight = Arrow(false);
                ArrowDown = Arrow(true);
            }

            private static GUIStyle Text(Font font, int size, Color color, FontStyle style = FontStyle.Normal)
            {
                return new GUIStyle(GUI.skin.label)
                {
                    font = font, fontSize = size, fontStyle = style, wordWrap = false,
                    clipping = TextClipping.Clip, normal = { textColor = color }
                };
            }

            // Stateful styles (buttons, toggles, fields) keep their textColor per
            // hover/active/on state too, so every state gets the themed tint.
            private static void SetAll(GUIStyle s, Texture2D bg, Color text)
            {
                foreach (GUIStyleState state in new[] { s.normal, s.hover, s.active, s.focused, s.onNormal, s.onHover, s.onActive, s.onFocused })
                {
                    if (bg != null) state.background = bg;
                    state.textColor = text;
                }
            }

            /// <summary>
            /// An 8x8 texture with a one-pixel border ring; the styles' border offsets stretch the
            /// middle so the ring stays thin at any size.
            /// </summary>
            private static Texture2D Tex(Color fill, Color border)
            {
                // HideAndDontSave keeps these textures out of the hierarchy and stops Unity from
                // unloading them on scene changes; point filtering keeps the border crisp.
                var t = new Texture2D(8, 8) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point };
                var px = new Color[64];
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                        px[y * 8 + x] = (x == 0 || y == 0 || x == 7 || y == 7) ? border : fill;
                t.SetPixels(px);
                t.Apply();
                return t;
            }

            // ▶ (down=false) / ▼ (down=true), antialiased so they read like the UI arrows.
            private static Texture2D Arrow(bool down)
            {
                var t = new Texture2D(24, 24) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
                var px = new Color[24 * 24];
                for (int y = 0; y < 24; y++)
                {
                    for (int x = 0; x < 24; x++)
                    {
                        // u runs along the pointing axis and v across it; for the down arrow, u =
                        // 23 - y puts the tip near the texture's bottom row, since texture rows
                        // count upward.
                        float u = down ? (23 - y) : x, v = down ? x : y;
                        float half = (19f - u) * 0.5f;
                        // The triangle narrows from a half-width of 7 at u = 5 to a point at u =
                        // 19, centered on v = 11.5.
                        bool on = u >= 5f && u <= 19f && Mathf.Abs(v - 11.5f) <= half;
                        px[y * 24 + x] = on ? Gold : Color.clear;
                    }
                }
                t.SetPixels(px);
                t.Apply();
                return t;
            }

            private static Font FindValheimFont()
            {
                // FindObjectsOfTypeAll also returns loaded fonts not used by any active object; an
                // exact name match is preferred, then a name prefix, then the skin's font.
                Font[] all = Resources.FindObjectsOfTypeAll<Font>();
                return all.FirstOrDefault(f => f.name == "AveriaSerifLibre-Bold")
                    ?? all.FirstOrDefault(f => f.name.StartsWith("AveriaSerifLibre"))
                    ?? GUI.skin.font;
            }
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class BlockControllerInput
        {
            /// <summary>
            /// Forcing the result to false while the window is open makes the controller ignore
            /// movement and action input.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (IsOpen) __result = false;
            }
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class BlockPlayerInput
        {
            private static void Postfix(ref bool __result)
            {
                // The same override for the player, so clicks and keys meant for the window don't
                // also act in the game.
                if (IsOpen) __result = false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
        private static class BlockScrollWheel
        {
            private static void Postfix(ref float __result)
            {
                // Zeroing the wheel lets the settings list scroll without the camera zooming as
                // well.
                if (IsOpen) __result = 0f;
            }
        }

        // GameCamera sets the cursor state each frame; running after it keeps
        // the cursor free and visible while the window is open.
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class FreeCursor
        {
            private static void Postfix()
            {
                if (!IsOpen) return;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        // Esc closes our window: swallow it so the pause menu doesn't open too.
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class SwallowEscape
        {
            /// <summary>
            /// Returning false skips the game's Update for this menu entirely while the window is
            /// open.
            /// </summary>
            private static bool Prefix()
            {
                return !IsOpen;
            }
        }
    }
}
