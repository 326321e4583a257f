/*
 * Builds a statistics window from a clone of the inventory's skills dialog and fills its scroll
 * area with one of three tabs: character stats, recorded deaths or recorded boss fights. A single
 * instance is kept in Current and reused while the same InventoryGui asks for it. Open and Show
 * pick the tab and rebuild the content, Close starts a fade that Update finishes, and Update also
 * polls the Stats tab twice a second and handles gamepad tab switching and panning. On each poll
 * Rebuild compares a layout signature with the last one: if it matches, only the texts listed in
 * _live are rewritten, and they must come in the same order that LiveTexts produces.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features;

// The native skills dialog's shell, kept and filled by statistics. The Skills list goes, and the scroll
// rectangle takes its place.
internal class StatsPanel : MonoBehaviour
{
    /// <summary>
    /// The inventory this panel was built for; For compares against it to decide whether the cached
    /// instance can be reused.
    /// </summary>
    private InventoryGui _gui;
    private CanvasGroup _group;
    private RectTransform _frame;
    /// <summary>
    /// The cloned "Skills" rectangle that holds the scroll view; Layout resizes it to fit under the
    /// tab line.
    /// </summary>
    private RectTransform _area;
    /// <summary>
    /// Canvas size used by the last Layout, so Layout does nothing while the canvas keeps the same
    /// size.
    /// </summary>
    private Vector2 _laidOutFor;

    private TMP_Text _title;
    private ScrollRect _scroll;
    private RectTransform _content;
    private Scrollbar _bar;
    private TMP_Text _padLeft;
    private TMP_Text _padRight;

    /// <summary>
    /// One entry per tab in tab order; Selected is the cloned highlight object and stays null for
    /// the plain fallback tabs.
    /// </summary>
    private readonly List<(Button Button, GameObject Selected)> _tabs = [];
    /// <summary>
    /// Texts that a poll may rewrite in place, filled by StatRowView in the same row and chip order
    /// that LiveTexts walks.
    /// </summary>
    private readonly List<TMP_Text> _live = [];
    private StatsWindow.Tab _tab;
    /// <summary>
    /// True while a fade-out runs; Update clears it and deactivates the object once the alpha
    /// reaches zero.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Unscaled time when Update may next rebuild the Stats tab.
    /// </summary>
    private float _nextRefresh;
    /// <summary>
    /// Layout key of the Stats page now on screen; null forces the next Rebuild to rebuild
    /// everything.
    /// </summary>
    private string _signature;
    /// <summary>
    /// Usable content width, the area width minus 26 for the scrollbar side.
    /// </summary>
    private float _width;

    /// <summary>
    /// The one live panel; OnDestroy clears it when that object goes away.
    /// </summary>
    internal static StatsPanel Current;

    /// <summary>
    /// False during a fade-out even though the object is still active.
    /// </summary>
    internal bool Showing => gameObject.activeSelf && !_closing;

    private static readonly string[] TabKeys =
    [
        "stats_tab_stats",
        "stats_tab_deaths",
        "stats_tab_bosses"
    ];

    private const float FrameWidth = 860f;
    private const float RowH = 30f;    // main line height
    private const float IconSize = 24f; // line icons
    private const float LabelX = 36f;   // label column
    /// <summary>
    /// The value box spans 236 to 328, and chips start at 342, which leaves a 14 pixel gap between
    /// the two columns.
    /// </summary>
    private const float ValueX = 236f;  // value chip
    private const float ValueW = 92f;
    private const float ChipX = 342f;   // chips column
    private const float ChipLine = 26f; // wrapped chips and notes
    private const float ChipIcon = 22f; // chip icons
    private const float HeadH = 18f;    // column headings and grid subheadings
    private const float GridColW = 72f;

    /// <summary>
    /// Returns the cached panel when it belongs to this inventory; otherwise it destroys the old
    /// one and builds anew. Build may return null, and then Current is null too.
    /// </summary>
    internal static StatsPanel For(InventoryGui gui)
    {
        if (Current && Current._gui == gui)
        {
            return Current;
        }
        if (Current)
        {
            Destroy(Current.gameObject);
        }
        Current = Build(gui);
        return Current;
    }

    // The skills dialog's shell, taken whole: its frame and art. The Skills list and the native totals go, and the
    // content is built inside the dialog's own scroll rectangle.
    private static StatsPanel Build(InventoryGui gui)
    {
        // Without art or a skills dialog there is nothing to build on, so null is returned
        // quietly; a dialog whose expected children are missing throws instead.
        var art = StatsUi.GetArt();
        var source = gui.m_skillsDialog ? gui.m_skillsDialog.gameObject : null;
        if (art == null || !source)
        {
            return null;
        }
        // The clone goes under the same parent as the source so it picks up the same canvas and
        // scaling, and it stays inactive until Open.
        var root = Instantiate(source, source.transform.parent, false);
        root.name = "CyroTec_Stats";
        root.SetActive(false);
        // The clone's own SkillsDialog is removed at once rather than at frame end, before the
        // panel component is added.
        DestroyImmediate(root.GetComponent<SkillsDialog>());
        var ui = root.AddComponent<StatsPanel>();
        ui._gui = gui;
        // The CanvasGroup drives the fade in Update, so one is added when the clone has none.
        ui._group = root.GetComponent<CanvasGroup>() ?? root.AddComponent<CanvasGroup>();
        ui._frame = root.transform.Find("SkillsFrame") as RectTransform;
        var skills = ui._frame ? ui._frame.Find("Skills") as RectTransform : null;
        if (ui._frame == null || skills == null)
        {
            Destroy(root);
            throw new System.InvalidOperationException("Skills dialog layout changed");
        }
        // The native skill totals have no place on a statistics page.
        foreach (var stale in new[] { "totalskills_topic", "totalskills" })
        {
            var carried = ui._frame.Find(stale);
            if (carried != null)
            {
                Destroy(carried.gameObject);
            }
        }
        ui._title = ui._frame.Find("topic")?.GetComponent<TMP_Text>();
        if (ui._title != null)
        {
            // Localize re-reads its own key over the text, which would cover the player's name.
            StripLocalize(ui._title.gameObject);
        }
        // The close cross is rewired to close this window.
        foreach (var button in root.GetComponentsInChildren<Button>(true))
        {
            if (button.name != "Closebutton")
            {
                continue;
            }
            // A fresh event replaces the old one, persistent listeners included, so the button no
            // longer reaches the skills dialog's handler.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => StatsWindow.Close(false));
        }
        ui._scroll = skills.GetComponentInChildren<ScrollRect>(true);
        ui._bar = skills.GetComponentInChildren<Scrollbar>(true);
        // The row template and any existing rows are removed so that only rows built by this panel
        // remain.
        var elementTemplate = skills.Find("SkillList/SkillElement");
        if (elementTemplate)
        {
            Destroy(elementTemplate.gameObject);
        }
        ui._content = ui._scroll != null ? ui._scroll.content : null;
        if (ui._content == null)
        {
            Destroy(root);
            throw new System.InvalidOperationException("Skills dialog has no scroll content");
        }
        foreach (Transform row in ui._content)
        {
            Destroy(row.gameObject);
        }
        // Pinned to the top edge rather than to the centre.
        ui._content.anchorMin = new Vector2(0f, 1f);
        ui._content.anchorMax = new Vector2(1f, 1f);
        ui._content.pivot = new Vector2(0.5f, 1f);
        ui._content.anchoredPosition = Vector2.zero;
        ui._scroll.horizontal = false;
        // The mouse wheel is handled by WheelScroll instead of the ScrollRect itself.
        ui._scroll.scrollSensitivity = 0f;
        // WheelScroll receives the ScrollRect it should move.
        ui._scroll.gameObject.AddComponent<WheelScroll>().Rect = ui._scroll;
        ui._area = skills;
        // Layout needs _frame and _area set, and BuildTabs positions its tabs on the frame that
        // Layout has already sized.
        ui.Layout();
        ui.BuildTabs(art);
        // The other gamepad-driven lists are blocked while this window is up.
        foreach (var pad in gui.GetComponentsInChildren<UIGamePad>(true))
        {
            // Pads inside the window itself are left alone so they are not blocked by their own
            // root.
            if (pad.transform.IsChildOf(root.transform))
            {
                continue;
            }
            // The list is created when missing, and the Contains check keeps the same root from
            // being added twice.
            pad.m_blockingElements ??= [];
            if (!pad.m_blockingElements.Contains(root))
            {
                pad.m_blockingElements.Add(root);
            }
        }
        return ui;
    }

    private static void StripLocalize(GameObject go)
    {
        foreach (var behaviour in go.GetComponents<MonoBehaviour>())
        {
            // Matched by type name, so any component called Localize goes.
            if (behaviour.GetType().Name == "Localize")
            {
                DestroyImmediate(behaviour);
            }
        }
    }

    // Read off the root canvas; falls back to 1920x1080 while the canvas has no usable size yet.
    private Vector2 CanvasSize()
    {
        // The last entry is the canvas furthest up the hierarchy, and its rootCanvas gives the
        // full screen-space size.
        var host = _frame.GetComponentsInParent<Canvas>(true);
        var root = host.Length > 0 ? host[^1].rootCanvas : null;
        var size = root ? ((RectTransform)root.transform).rect.size : Vector2.zero;
        // Anything 100 pixels or smaller on either axis counts as not yet laid out.
        return size.x > 100f && size.y > 100f ? size : new Vector2(1920f, 1080f);
    }

    private void Layout()
    {
        var canvas = CanvasSize();
        if (canvas == _laidOutFor)
        {
            return;
        }
        _laidOutFor = canvas;
        // Worked sizes: at 1920x1080 the frame is 860x960; at 1280x600 the height clamps up to
        // 520; at 800x500 it is 760 wide and capped at 480 high.
        var w = Mathf.Min(FrameWidth, canvas.x - 40f);
        var h = Mathf.Min(Mathf.Clamp(canvas.y - 120f, 520f, 1040f), canvas.y - 20f);
        _frame.sizeDelta = new Vector2(w, h);
        if (_title)
        {
            var tt = _title.rectTransform;
            tt.sizeDelta = new Vector2(w - 120f, tt.sizeDelta.y);
        }
        // Anchored to the frame's top centre, 104 below the top edge, which leaves the band where
        // the tabs sit at -76.
        _area.anchorMin = _area.anchorMax = new Vector2(0.5f, 1f);
        _area.pivot = new Vector2(0.5f, 1f);
        _area.anchoredPosition = new Vector2(-4f, -104f);
        // Leaves 104 above and 84 below; at 1920x1080 the area is 808x772 and _width becomes 782.
        _area.sizeDelta = new Vector2(w - 52f, h - 104f - 84f); // room for the tabs above
        _width = _area.sizeDelta.x - 26f;
    }

    // Three tabs in a line along the top of the frame, cloned from the crafting tab when there is one.
    private void BuildTabs(StatsUi.Art art)
    {
        var tabCraft = _gui.m_tabCraft ? _gui.m_tabCraft.gameObject : null;
        var x0 = -166f;
        // Builds exactly three tabs, and index i is cast straight to a Tab, so tab order follows
        // the enum values 0, 1 and 2.
        for (var i = 0; i < 3; i++)
        {
            var tab = (StatsWindow.Tab)i;
            GameObject go;
            Button button;
            GameObject selected = null;
            if (tabCraft != null)
            {
                go = Instantiate(tabCraft, _frame, false);
                // The cloned crafting tab carries its own gamepad and hint behaviours; they are
                // dropped so they do not act on this window.
                foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    var type = behaviour.GetType().Name;
                    if (type is "UIGamePad" or "UIInputHint" or "Localize")
                    {
                        // Localize would re-read its own keys over the labels.
                        DestroyImmediate(behaviour);
                    }
                }
                var hint = go.transform.Find("gamepad_hint");
                if (hint)
                {
                    Destroy(hint.gameObject);
                }
                button = go.GetComponent<Button>();
                selected = go.transform.Find("Selected")?.gameObject;
                // Every text in the clone gets the tab's label, since the clone may hold more than
                // one text.
                foreach (var t in go.GetComponentsInChildren<TMP_Text>(true))
                {
                    t.text = L10n.T(TabKeys[i]);
                }
            }
            else
            {
                // Without a crafting tab, a plain one is built on the same shape.
                go = new GameObject("tab", typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(_frame, false);
                go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.4f);
                button = go.GetComponent<Button>();
                HudKit.Stretch(StatsUi.Text(art, go.transform, L10n.T(TabKeys[i]), 0, 0, 160, 32, 18f, StatsUi.Parchment, TextAlignmentOptions.Center).rectTransform);
            }
            go.name = "tab_" + tab;
            go.SetActive(true);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Centres at -166, 0 and 166 with a width of 160, so the tabs are 6 pixels apart.
            rt.anchoredPosition = new Vector2(x0 + i * 166f, -76f);
            rt.sizeDelta = new Vector2(160f, 32f);
            button.onClick = new Button.ButtonClickedEvent();
            // tab is a fresh local on each pass, so each listener captures its own tab value
            // rather than the loop counter.
            button.onClick.AddListener(() => StatsWindow.SelectTab(tab));
            // Navigation is switched off so gamepad focus does not move onto the tabs; the bumpers
            // switch tabs in Update instead.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            _tabs.Add((button, selected));
        }
        // Bumper hints on either side of the tab line.
        var pad = 268f;
        _padLeft = PadHint(art, -pad, L10n.Game("$button_lb", "LB"));
        _padRight = PadHint(art, pad, L10n.Game("$button_rb", "RB"));
    }

    /// <summary>
    /// A small muted label on the tab line; Update shows it only while a gamepad is active.
    /// </summary>
    private TMP_Text PadHint(StatsUi.Art art, float x, string text)
    {
        var hint = StatsUi.Text(art, _frame, text, 0, 0, 40, 24f, 15f, StatsUi.Muted, TextAlignmentOptions.Center);
        var hintTransform = hint.rectTransform;
        hintTransform.anchorMin = hintTransform.anchorMax = new Vector2(0.5f, 1f);
        hintTransform.pivot = new Vector2(0.5f, 0.5f);
        hintTransform.anchoredPosition = new Vector2(x, -76f);
        return hint;
    }

    internal void Open(StatsWindow.Tab tab)
    {
        // Reopening during a fade-out cancels the fade, and the alpha climbs back from where it
        // was.
        _closing = false;
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
            // Starting at zero lets Update fade the window in from first activation.
            _group.alpha = 0f;
        }
        // Moved last among its siblings so it draws above the other inventory panels.
        transform.SetAsLastSibling();
        // Layout runs on every open, so a canvas resized while the window was closed is picked up
        // here.
        Layout();
        Show(tab);
        // The third UI group of the inventory is deactivated while this window is open.
        try
        {
            // The group change goes through reflection, and any failure there is swallowed so the
            // window still opens.
            var groups = _gui.m_uiGroups;
            if (groups != null && groups.Length > 2)
            {
                HarmonyLib.AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", [typeof(UIGroupHandler), typeof(bool)])?.Invoke(_gui, [groups[2], false]);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// An instant close hides the window now; otherwise the window stays visible and Showing turns
    /// false while it fades.
    /// </summary>
    internal void Close(bool instant)
    {
        if (instant)
        {
            _closing = false;
            gameObject.SetActive(false);
            return;
        }
        // Fades out in Update and deactivates once the alpha lands.
        _closing = true;
    }

    internal void Show(StatsWindow.Tab tab)
    {
        _tab = tab;
        for (var i = 0; i < _tabs.Count; i++)
        {
            // The active tab's button is disabled and its highlight shown, while the other tabs
            // stay clickable with their highlights hidden.
            var selected = i == (int)tab;
            _tabs[i].Button.interactable = !selected;
            if (_tabs[i].Selected)
            {
                _tabs[i].Selected.SetActive(selected);
            }
        }
        if (_title)
        {
            // The player's name when there is one, else the tab's name.
            _title.text = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : L10n.T(TabKeys[(int)tab]);
        }
        // Clearing the signature makes Rebuild build the page fully instead of patching live texts
        // of a different tab.
        _signature = null;
        Rebuild();
        // Set after Rebuild so the new content starts scrolled to the top.
        _scroll.verticalNormalizedPosition = 1f;
    }

    // ------------------------------------------------------------------------------ content

    internal void Rebuild()
    {
        var art = StatsUi.GetArt();
        var player = Player.m_localPlayer;
        if (art == null || !player)
        {
            return;
        }
        try
        {
            // Only the Stats tab patches in place; the Deaths and Bosses tabs are always cleared
            // and built again.
            switch (_tab)
            {
                case StatsWindow.Tab.Stats:
                    var sheet = CharacterSheet.Build(player);
                    var signature = Signature(sheet);
                    // Same layout as before: only the live texts are refreshed in place.
                    if (signature == _signature)
                    {
                        var texts = LiveTexts(sheet);
                        // If the count of live texts differs from what is on screen, the patch is
                        // skipped and the page is rebuilt.
                        if (texts.Count == _live.Count)
                        {
                            for (var i = 0; i < texts.Count; i++)
                            {
                                // Only changed strings are assigned, and destroyed texts are
                                // skipped.
                                if (_live[i] && _live[i].text != texts[i])
                                {
                                    _live[i].text = texts[i];
                                }
                            }
                            break;
                        }
                    }
                    _signature = signature;
                    Clear();
                    // _live is emptied before Sheet, since StatRowView fills it again while it
                    // builds the rows.
                    _live.Clear();
                    SetHeight(Sheet(art, sheet));
                    break;
                case StatsWindow.Tab.Deaths:
                    Clear();
                    SetHeight(Deaths(art));
                    break;
                default:
                    Clear();
                    SetHeight(Bosses(art));
                    break;
            }
        }
        catch (System.Exception e)
        {
            // Errors are logged and not rethrown, so a failed build leaves whatever content is
            // already there.
            Plugin.Log.LogError($"Stats window ({_tab}): {e}");
        }
    }

    private void Clear()
    {
        // Walks backwards so that child indices stay valid while going down the list.
        for (var i = _content.childCount - 1; i >= 0; i--)
        {
            var child = _content.GetChild(i).gameObject;
            // Destroy only takes effect at frame end, so the old rows are hidden first; otherwise
            // they would draw together with the new ones for a frame.
            child.SetActive(false);
            Destroy(child);
        }
    }

    /// <summary>
    /// Adds a 12 pixel bottom margin and never goes shorter than the viewport, so short pages still
    /// fill the scroll view.
    /// </summary>
    private void SetHeight(float h) =>
        _content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(h + 12f, ((RectTransform)_scroll.transform).rect.height));

    private RectTransform Page()
    {
        // A fresh container for one tab's content, sized to the usable width.
        var page = StatsUi.Rect("page", _content);
        StatsUi.Place(page, 8f, 4, _width, 10f);
        return page;
    }

    private void Update()
    {
        try
        {
            // Fade towards the target alpha; a finished fade-out deactivates the window.
            var alpha = _closing ? 0f : 1f;
            // Moves 9 alpha units per second of unscaled time, so a full fade takes about 0.11
            // seconds and still runs while the game is paused.
            _group.alpha = Mathf.MoveTowards(_group.alpha, alpha, Time.unscaledDeltaTime * 9f);
            if (_closing && _group.alpha <= 0.001f)
            {
                _closing = false;
                gameObject.SetActive(false);
                return;
            }
            // Polls at most every half second; the signature check in Rebuild keeps most polls to
            // in-place text updates.
            if (_tab == StatsWindow.Tab.Stats && Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 0.5f;
                Rebuild();
            }
            var pad = ZInput.IsGamepadActive();
            if (_padLeft)
            {
                _padLeft.gameObject.SetActive(pad);
                _padRight.gameObject.SetActive(pad);
            }
            if (!_closing && pad)
            {
                if (ZInput.GetButtonDown("JoyLBumper") || ZInput.GetButtonDown("JoyTabLeft"))
                {
                    // Adding 2 modulo 3 steps back one tab and wraps around: from tab 0 it goes to
                    // tab 2.
                    StatsWindow.SelectTab((StatsWindow.Tab)(((int)_tab + 2) % 3));
                }
                else if (ZInput.GetButtonDown("JoyRBumper") || ZInput.GetButtonDown("JoyTabRight"))
                {
                    StatsWindow.SelectTab((StatsWindow.Tab)(((int)_tab + 1) % 3));
                }
                // Both sticks and the d-pad pan the content vertically at a fixed rate.
                var pan = Mathf.Abs(ZInput.GetJoyRightStickY() + ZInput.GetJoyLeftStickY()) > 0.15f
                    ? ZInput.GetJoyRightStickY() + ZInput.GetJoyLeftStickY()
                    : ZInput.GetButton("JoyDPadUp") ? -1f : ZInput.GetButton("JoyDPadDown") ? 1f : 0f;
                // The scrollable range in pixels; when the content fits the viewport, the limit is
                // 1 or less and there is no panning.
                var limit = _content.rect.height - ((RectTransform)_scroll.transform).rect.height;
                if (Mathf.Abs(pan) > 0.01f && limit > 1f)
                {
                    // Divides 900 pixels per second by the range to get a normalized step; with a
                    // range of 1800 and a 16 ms frame, one full unit of pan moves 0.008.
                    _scroll.verticalNormalizedPosition = Mathf.Clamp01(_scroll.verticalNormalizedPosition - pan * 900f * Time.unscaledDeltaTime / limit);
                }
            }
            if (_bar)
            {
                var visible = ((RectTransform)_scroll.transform).rect.height;
                // The thumb size is the visible share of the content, for example 772 out of 1544
                // gives 0.5; the Max guards against a zero height.
                _bar.size = Mathf.Clamp01(visible / Mathf.Max(1f, _content.rect.height));
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Stats window: {e}");
            gameObject.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (Current == this)
        {
            Current = null;
        }
    }

    // The layout key: every fact that shapes the page. Live texts count as "~" so that their changes are refreshed
    // in place instead of rebuilding.
    private static string Signature(List<StatSection> sheet)
    {
        // Empty sections are skipped here as they are in Sheet, so the key changes only when the
        // drawn layout does.
        var sb = new StringBuilder();
        foreach (var section in sheet)
        {
            if (section.Rows.Count == 0)
            {
                continue;
            }
            sb.Append(section.Title).Append('|');
            foreach (var row in section.Rows)
            {
                sb.Append(row.Label).Append(row.LiveValue ? "~" : row.Value).Append(row.Note);
                foreach (var chip in row.Chips)
                {
                    // Icons count by instance ID, and 0 stands for no icon, so swapping a chip's
                    // sprite also forces a rebuild.
                    sb.Append(chip.Live ? "~" : chip.Text).Append(chip.Icon ? chip.Icon.GetInstanceID() : 0);
                }
                if (row.Grid != null)
                {
                    foreach (var (head, value, _) in row.Grid)
                    {
                        sb.Append(head).Append(value);
                    }
                }
                sb.Append(';');
            }
        }
        return sb.ToString();
    }

    // A poll's in-place refresh: exactly the slots Signature counts as live, in the same walk order.
    private static List<string> LiveTexts(List<StatSection> sheet)
    {
        var texts = new List<string>();
        foreach (var section in sheet)
        {
            if (section.Rows.Count == 0)
            {
                continue;
            }
            foreach (var row in section.Rows)
            {
                // Chips come before the row value here, which is the order in which StatRowView
                // adds them to _live.
                foreach (var chip in row.Chips)
                {
                    if (chip.Live)
                    {
                        texts.Add(chip.Text ?? "");
                    }
                }
                // A live value is listed only when it is not empty, which matches StatRowView,
                // since it draws no value text for an empty value.
                if (row.LiveValue && !string.IsNullOrEmpty(row.Value))
                {
                    texts.Add(row.Value);
                }
            }
        }
        return texts;
    }

    // Stats lines: icon, label, value and chips. Empty sections don't render; a header's column heading is
    // left out when no row in the section uses that column.
    private float Sheet(StatsUi.Art art, List<StatSection> sheet)
    {
        var page = Page();
        var w = _width;
        var y = 0f;
        foreach (var section in sheet)
        {
            if (section.Rows.Count == 0)
            {
                continue;
            }
            y += StatsUi.Heading(art, page, section.Title, y, w);
            if (!string.IsNullOrEmpty(section.Note))
            {
                var note = StatsUi.Text(art, page, section.Note, 4f, y, w - 8f, 20f, 14f, StatsUi.Faint, TextAlignmentOptions.TopLeft);
                note.textWrappingMode = TextWrappingModes.Normal;
                // The wrapped height is ceiled and padded by 4, and the rect is given two more
                // font sizes of room so the last line is not clipped; y moves on by the padded
                // height only.
                var noteH = Mathf.Ceil(note.GetPreferredValues(section.Note, w - 8f, 0).y) + 4f;
                note.rectTransform.sizeDelta = new Vector2(w - 8f, noteH + note.fontSize * 2f);
                y += noteH + 2f;
            }
            var anyValue = section.Rows.Any(r => !string.IsNullOrEmpty(r.Value));
            var anyChips = section.Rows.Any(r => r.Chips.Count > 0);
            // Passing null for a heading drops it, and ColumnHeads adds no space when both
            // headings are gone.
            y = ColumnHeads(art, page, anyValue ? section.ValueHead : null, anyChips ? section.ChipsHead : null, y);
            var stripe = 0;
            foreach (var row in section.Rows)
            {
                // Striping starts again in each section, so the first row of every section is
                // shaded.
                y = StatRowView(art, page, row, y, w, stripe++ % 2 == 0);
            }
            y += 10f;
        }
        return y;
    }

    private float ColumnHeads(StatsUi.Art art, RectTransform page, string valueHead, string chipsHead, float y)
    {
        if (string.IsNullOrEmpty(valueHead) && string.IsNullOrEmpty(chipsHead))
        {
            return y;
        }
        if (!string.IsNullOrEmpty(valueHead))
        {
            // From 36 with width 284 this ends at 320, the right edge of the value text, so a
            // right-aligned heading lines up with the numbers.
            StatsUi.Text(art, page, valueHead, LabelX, y, ValueX + ValueW - LabelX - 8f, HeadH, 13f, StatsUi.Muted, TextAlignmentOptions.BottomRight);
        }
        if (!string.IsNullOrEmpty(chipsHead))
        {
            StatsUi.Text(art, page, chipsHead, ChipX, y, _width - ChipX, HeadH, 13f, StatsUi.Muted, TextAlignmentOptions.BottomLeft);
        }
        // The two headings share one line: 18 of height plus a 3 pixel gap.
        return y + HeadH + 3f;
    }

    private float StatRowView(StatsUi.Art art, RectTransform page, StatRow row, float y, float w, bool shade)
    {
        var r = StatsUi.Rect("row", page);
        // With _width at 782, chips have 436 pixels before they wrap.
        var chipW = w - ChipX - 4f;
        var cx = 0f;
        var lines = 0f;
        var grid = row.Grid != null && row.Grid.Count > 0;
        var gridH = grid ? 20f : 0f;
        // Without a grid the chips start at 2; with a grid they start at 22, under its heading
        // line.
        var s = gridH + 2f; // chips sit below the grid's header line
        if (!string.IsNullOrEmpty(row.Note))
        {
            // The note first, wrapping at the chips column's width.
            var note = StatsUi.Text(art, r, row.Note, ChipX, 0f, chipW, ChipLine, 14f, StatsUi.Muted, TextAlignmentOptions.TopLeft);
            note.textWrappingMode = TextWrappingModes.Normal;
            var noteH = Mathf.Ceil(note.GetPreferredValues(row.Note, chipW, 0).y);
            StatsUi.Place(note.rectTransform, ChipX, gridH + 6f, chipW, noteH + note.fontSize * 2f);
            // Only the part of the note taller than the row adds height; a note 40 high adds 40 +
            // 12 - 30 = 22.
            lines = Mathf.Max(0f, noteH + 12f - RowH);
        }
        foreach (var chip in row.Chips)
        {
            var ih = chip.Icon ? ChipIcon : 0f;
            var text = StatsUi.Text(art, r, chip.Text ?? "", 0, 0, 120, ChipLine, 15f, chip.Color, TextAlignmentOptions.MidlineLeft);
            // A chip's width is its icon, a 3 pixel gap when there is both an icon and text, and
            // its measured text width.
            var tw = string.IsNullOrEmpty(chip.Text) ? 0f : Mathf.Ceil(text.GetPreferredValues(chip.Text).x) + 2f;
            var width = ih + (ih > 0 && tw > 0 ? 3f : 0f) + tw;
            // The cx > 0 test keeps a chip wider than the column on the current line instead of
            // leaving an empty line before it.
            if (cx > 0 && cx + width > chipW)
            {
                cx = 0;
                lines += ChipLine;
            }
            var cy = s + lines;
            if (chip.Icon)
            {
                var img = StatsUi.Image(r, chip.Icon, ChipX + cx, cy + 2f, ChipIcon, ChipIcon, chip.Dim ? new Color(1f, 1f, 1f, 0.35f) : Color.white);
                StatsUi.Tip(art, img.gameObject, "", chip.Tip);
            }
            StatsUi.Place(text.rectTransform, ChipX + cx + ih + (ih > 0 ? 3f : 0f), cy, tw + 8f, ChipLine); // 8px guard against clipping
            StatsUi.Room(text);
            text.overflowMode = TextOverflowModes.Overflow; // never '...' on a sheet
            StatsUi.Tip(art, text.gameObject, "", chip.Tip);
            if (chip.Live)
            {
                // Added to _live in the order the chips are drawn, ahead of the row's own value.
                _live.Add(text);
            }
            cx += width + 12f;
        }
        if (grid)
        {
            // Grid rows: a heading line above each column, the values below, each value with its own tooltip.
            StatsUi.Text(art, r, row.GridHead ?? "", LabelX, 2f, ValueX - LabelX - 6f, HeadH, 14f, StatsUi.Muted, TextAlignmentOptions.BottomLeft);
            // Columns are 72 wide unless the grid has too many of them: 8 cells in 436 pixels give
            // 54.5 each.
            var col = Mathf.Min(GridColW, chipW / row.Grid.Count);
            for (var i = 0; i < row.Grid.Count; i++)
            {
                var (head, value, tip) = row.Grid[i];
                var gx = ChipX + i * col;
                // Labels and values stop 18 short of the column's right edge.
                StatsUi.Text(art, r, head, gx, 2f, col - 18f, HeadH, 14f, StatsUi.Muted, TextAlignmentOptions.BottomRight);
                var cell = StatsUi.Text(art, r, value, gx, gridH, col - 18f, RowH, 17f, StatsUi.White, TextAlignmentOptions.MidlineRight);
                StatsUi.Tip(art, cell.gameObject, "", tip);
            }
        }
        // The row's height is the grid's heading line, one main line, and any extra note or chip
        // lines.
        var h = gridH + RowH + lines;
        StatsUi.Place(r, 0, y, w, h);
        if (shade)
        {
            // A faint wash behind icon, label and value.
            StatsUi.RowBack(art, r, 0, w, h, 0.4f);
            // RowBack adds the wash as the last child, and moving it to first index draws it
            // behind the chips, note and grid added earlier.
            r.GetChild(r.childCount - 1).SetAsFirstSibling();
        }
        if (row.Icon)
        {
            StatsUi.Image(r, row.Icon, 4f, gridH + 3f, IconSize, IconSize, Color.white);
        }
        var label = StatsUi.Text(art, r, row.Label, LabelX, gridH, ValueX - LabelX - 6f, RowH, 17f, StatsUi.Parchment, TextAlignmentOptions.MidlineLeft);
        Shrink(label, 13f);
        if (!string.IsNullOrEmpty(row.Tip))
        {
            StatsUi.Tip(art, label.gameObject, row.Label, row.Tip);
        }
        if (!string.IsNullOrEmpty(row.Value))
        {
            // The value's own chip: a dark box behind the number.
            var slot = HudKit.NewImage("total", r, new Color(0f, 0f, 0f, 0.38f));
            StatsUi.TopLeft(slot.rectTransform);
            StatsUi.Place(slot.rectTransform, ValueX, gridH + 3f, ValueW, IconSize);
            // The dark box does not catch pointer events.
            slot.raycastTarget = false;
            var value = StatsUi.Text(art, r, row.Value, ValueX, gridH, ValueW - 8f, RowH, 19f, row.ValueColor, TextAlignmentOptions.MidlineRight);
            value.fontStyle = FontStyles.Bold;
            value.characterSpacing = 3f;
            Shrink(value, 13f);
            if (!string.IsNullOrEmpty(row.Tip))
            {
                StatsUi.Tip(art, value.gameObject, row.Label, row.Tip);
            }
            // Added after the chips, which keeps _live in the order LiveTexts returns.
            if (row.LiveValue)
            {
                _live.Add(value);
            }
        }
        return y + h;
    }

    /// <summary>
    /// Auto-sizing runs from the current size down to min, and min is capped at the current size so
    /// the range never inverts: a 17 point text may shrink to 13.
    /// </summary>
    private static void Shrink(TMP_Text t, float min)
    {
        t.fontSizeMax = t.fontSize;
        t.fontSizeMin = Mathf.Min(min, t.fontSize);
        t.enableAutoSizing = true;
    }

    // Deaths: one panel per recorded death.
    private float Deaths(StatsUi.Art art)
    {
        var page = Page();
        var w = _width;
        // The disabled message takes priority over the empty-history message.
        if (!DeathRecap.Enabled.Value)
        {
            return Empty(art, page, L10n.T("stats_deaths_off"));
        }
        if (DeathRecap.History.Count == 0)
        {
            return Empty(art, page, L10n.T("stats_no_deaths"));
        }
        var y = 0f;
        foreach (var death in DeathRecap.History)
        {
            var slot = StatsUi.Rect("death", page);
            // Each recap view returns the height it used, and the slot is then placed and sized to
            // that height.
            var h = RecapView.Death(art, slot, death, w, false, RecapView.Ago(death.When));
            StatsUi.Place(slot, 0, y, w, h);
            // A gap of 26 separates consecutive panels.
            y += h + 26f;
        }
        return y;
    }

    // Bosses: one panel per recorded fight.
    private float Bosses(StatsUi.Art art)
    {
        var page = Page();
        var w = _width;
        if (!BossRecap.Enabled.Value)
        {
            return Empty(art, page, L10n.T("stats_bosses_off"));
        }
        if (BossFights.History.Count == 0)
        {
            return Empty(art, page, L10n.T("stats_no_bosses"));
        }
        var y = 0f;
        // Panels stack in history order with the same 26 pixel gap as the deaths list.
        foreach (var boss in BossFights.History)
        {
            var slot = StatsUi.Rect("boss", page);
            var h = RecapView.Boss(art, slot, boss, w, false, RecapView.Ago(boss.When));
            StatsUi.Place(slot, 0, y, w, h);
            y += h + 26f;
        }
        return y;
    }

    private static float Empty(StatsUi.Art art, RectTransform page, string text)
    {
        StatsUi.Text(art, page, text, 0, 40, page.sizeDelta.x, RowH, 18f, StatsUi.Muted, TextAlignmentOptions.Center);
        return 100f;
    }
}
