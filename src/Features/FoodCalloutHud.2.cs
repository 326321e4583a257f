/*
 * Shows a small HUD panel of food reminders for the local player: a warning when a food's
 * remaining time drops under a configured threshold (and again under one minute), a notice when a
 * food can be eaten again, and a persistent row while stomach slots are empty. Ensure builds the
 * single instance once the game HUD and player exist. Update then runs Tick each frame, which
 * checks foods, creates or refreshes rows, fades timed rows and positions the panel. Per-food
 * armed flags make each warning fire once per crossing, and any exception disables the feature for
 * the session.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features
{
    /// <summary>
    /// Lives on a GameObject parented under the HUD root; Ensure refuses to create a second one
    /// while the static instance is set.
    /// </summary>
    internal class FoodCalloutHud : MonoBehaviour
    {
        /// <summary>
        /// RunningOut and CanEat rows fade out after the hold time, NoFood rows stay until their
        /// condition ends, and Sample rows exist only during a preview and never fade.
        /// </summary>
        private enum Kind
        {
            RunningOut,
            CanEat,
            NoFood,
            Sample,
        }

        /// <summary>
        /// One panel line. ShownAt starts the fade clock, and Persistent rows skip fading and are
        /// sorted above the others by Relayout.
        /// </summary>
        private class Row
        {
            public string Key;
            public Kind Kind;
            public GameObject Root;
            public RectTransform Rect;
            public CanvasGroup Group;
            public Image Icon;
            public TMP_Text Name;
            public TMP_Text Time;
            public float ShownAt;
            public bool Persistent;
        }

        private const float RowHeight = 30f;
        private const float Pad = 6f;
        private const float Width = 290f;
        private const float MaxWidth = 460f;
        private const float TimeWidth = 92f;
        private const float FadeSeconds = 0.6f;
        /// <summary>
        /// Foods first seen within this many seconds of panel creation may warn without being armed
        /// first, so foods already low or eatable at login still get a reminder.
        /// </summary>
        private const float LoginGraceSeconds = 10f;
        /// <summary>
        /// The empty-slot row waits this long after a new player object appears.
        /// </summary>
        private const float NoFoodDelaySeconds = 3f;
        private const string NoFoodKey = "_nofood";

        /// <summary>
        /// Static, so it outlives Destroy and keeps Ensure from rebuilding the panel after a
        /// failure.
        /// </summary>
        private static readonly HudKit.FailFlag _failed = new HudKit.FailFlag();
        private static FoodCalloutHud _instance;
        /// <summary>
        /// Built on the first play and then shared by every instance.
        /// </summary>
        private static AudioClip _chime;

        private readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// Keyed by the item's shared m_name. True means armed: the next frame the condition holds,
        /// the callout fires and the flag flips to false until the food leaves that state again.
        /// </summary>
        private readonly Dictionary<string, bool> _armedLow = new Dictionary<string, bool>();
        private readonly Dictionary<string, bool> _armedEat = new Dictionary<string, bool>();
        private readonly Dictionary<string, bool> _armedFinal = new Dictionary<string, bool>();
        /// <summary>
        /// Names seen while present. Add returning true marks a first sighting, which together with
        /// the login grace lets a callout fire unarmed.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>();
        /// <summary>
        /// Reused by CheckFoods each frame instead of allocating a new set.
        /// </summary>
        private readonly HashSet<string> _present = new HashSet<string>();
        /// <summary>
        /// Buffer for GetWorldCorners: index 0 is bottom-left, 1 top-left, 2 top-right.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];

        private RectTransform _rect;
        private CanvasGroup _group;
        private AudioSource _audio;
        private TMP_Text _textTemplate;
        private Sprite _forkSprite;
        private float _createdAt;
        private bool _previewing;
        /// <summary>
        /// Set when the empty-slot row is dismissed; cleared once slots are filled or the player
        /// object changes.
        /// </summary>
        private bool _noFoodDismissed;
        private Player _noFoodPlayer;
        private float _playerSince;

        private static Color Parchment { get { return HudKit.Parchment; } }
        private static Color Warn { get { return HudKit.Warn; } }
        private static Color Ready { get { return HudKit.Ready; } }
        private static Color Muted { get { return HudKit.Muted; } }

        /// <summary>
        /// Cheap to call every frame. It waits until the HUD root, the health text (used as the
        /// font template) and the local player exist.
        /// </summary>
        internal static void Ensure()
        {
            if (_instance != null || _failed.IsSet) return;
            Hud hud = Hud.instance;
            if (hud == null || hud.m_rootObject == null || hud.m_healthText == null
                || Player.m_localPlayer == null) return;
            try
            {
                Create(hud);
            }
            catch (Exception e)
            {
                _failed.Set();
                Plugin.Log.LogError("Food reminder disabled for this session: " + e);
            }
        }

        private static void Create(Hud hud)
        {
            GameObject go = new GameObject("CyroTec_FoodReminder",
                typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(hud.m_rootObject.transform, false);
            FoodCalloutHud c = go.AddComponent<FoodCalloutHud>();
            _instance = c;

            c._rect = (RectTransform)go.transform;
            c._rect.pivot = new Vector2(0.5f, 1f);
            c._rect.sizeDelta = new Vector2(Width, 42f);
            c._group = go.GetComponent<CanvasGroup>();
            // Starts invisible; Tick raises alpha only when there are rows to show.
            c._group.alpha = 0f;
            c._group.blocksRaycasts = false;
            c._group.interactable = false;

            HudKit.ToastBackground(go.transform);

            c._textTemplate = hud.m_healthText;
            c._forkSprite = FindForkSprite(hud);
            c._audio = HudKit.NewAudio(go);
            // Start of the login grace window used by CheckFoods.
            c._createdAt = Time.time;
        }

        private void OnDestroy()
        {
            // Clears the static slot only if it still points here, so Ensure can build a fresh
            // panel later.
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Adds one sample row per enabled callout type while on, and removes only the sample rows
        /// when turned off.
        /// </summary>
        internal static void Preview(bool on, bool playSound)
        {
            FoodCalloutHud c = _instance;
            if (c == null || _failed.IsSet) return;
            c._previewing = on;
            if (!on)
            {
                c.RemoveRows(r => r.Kind == Kind.Sample);
                return;
            }
            // Repeated calls while already previewing add no duplicate samples.
            if (c._rows.Exists(r => r.Kind == Kind.Sample)) return;
            // Filler so the panel reads as the real thing while the preview toast is up.
            if (FoodCallout.RunningOut.Value)
                c.SampleRow("_s1", L10n.T("food_running_low"), c.TimeText(239f), Warn);
            if (FoodCallout.CanEatAgain.Value)
                c.SampleRow("_s2", L10n.T("food_can_eat_again"), c.TimeText(1199f), Ready);
            if (FoodCallout.NoFood.Value)
                c.SampleRow("_s3", L10n.T("food_none"), c.DismissHint(), Muted);
            if (playSound) c.PlayChime();
        }

        private void Update()
        {
            if (_failed.IsSet) return;
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                _failed.Set();
                Plugin.Log.LogError("Food reminder disabled for this session after an error: " + e);
                // The failure flag is already set, so Ensure will not recreate the panel.
                Destroy(gameObject);
            }
        }

        private void Tick()
        {
            Player player = Player.m_localPlayer;
            // Returns before any fading, but ages come from ShownAt, so rows that expired
            // meanwhile are removed on the first frame after resuming.
            if (!FoodCallout.Enabled.Value || !HudKit.Allowed || player == null)
            {
                _group.alpha = 0f;
                return;
            }

            // Both checks share one flag, so several callouts in the same frame play a single
            // chime.
            bool fired = false;
            List<Player.Food> foods = player.GetFoods();
            CheckFoods(foods, ref fired);
            CheckNoFood(player, foods, ref fired);
            if (fired && FoodCallout.Sound.Value) PlayChime();

            float hold = FoodCallout.ShowSeconds.Value;
            float now = Time.time;
            bool removed = false;
            // Walks backwards so RemoveAt does not skip the next row.
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                Row row = _rows[i];
                if (row.Persistent || row.Kind == Kind.Sample)
                {
                    row.Group.alpha = 1f;
                    continue;
                }
                // Example with a 5 second hold: at age 5.3 alpha is 1 - 0.3/0.6 = 0.5, and after
                // age 5.6 the row is destroyed.
                float age = now - row.ShownAt;
                if (age > hold + FadeSeconds)
                {
                    Destroy(row.Root);
                    _rows.RemoveAt(i);
                    removed = true;
                    continue;
                }
                row.Group.alpha = age <= hold ? 1f : 1f - (age - hold) / FadeSeconds;
            }
            if (removed) Relayout();

            bool any = _rows.Count > 0;
            // Hidden behind the inventory, map or menu, while rows keep aging.
            if (InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible()) any = false;
            _group.alpha = any ? FoodCallout.Opacity.Value : 0f;
            if (!any) return;

            float size = FoodCallout.Size.Value;
            // Rescales only when the configured size changed.
            if (!Mathf.Approximately(_rect.localScale.x, size))
                _rect.localScale = new Vector3(size, size, 1f);
            Place();
        }

        private const float FinalSeconds = 60f;

        private void CheckFoods(List<Player.Food> foods, ref bool fired)
        {
            // Example: a 2 minute setting gives 120 seconds.
            float low = FoodCallout.ThresholdMinutes.Value * 60f;
            bool grace = Time.time - _createdAt < LoginGraceSeconds;
            HashSet<string> present = _present;
            present.Clear();
            foreach (Player.Food food in foods)
            {
                ItemDrop.ItemData.SharedData data = food?.m_item?.m_shared;
                if (data == null) continue;
                string key = data.m_name;
                present.Add(key);
                bool firstSeen = _seen.Add(key);

                // At or above the threshold the food is re-armed. Below it, a warning fires only
                // if armed or newly seen during the login grace, so a food first seen later while
                // already low stays silent.
                if (food.m_time >= low) _armedLow[key] = true;
                else if (FoodCallout.RunningOut.Value && ((_armedLow.TryGetValue(key, out bool lows) && lows) || (firstSeen && grace)))
                {
                    _armedLow[key] = false;
                    Show(food, Kind.RunningOut);
                    fired = true;
                }

                // A second warning under 60 seconds, only when the threshold exceeds 75 seconds.
                // With a 1 minute setting low is 60, so no final warning fires.
                if (food.m_time >= FinalSeconds) _armedFinal[key] = true;
                else if (FoodCallout.RunningOut.Value && FoodCallout.FinalMinute.Value && low > 75f
                    && _armedFinal.TryGetValue(key, out bool finals) && finals)
                {
                    _armedFinal[key] = false;
                    Show(food, Kind.RunningOut);
                    fired = true;
                }

                // Armed while the food cannot be eaten yet; fires once when it becomes eatable.
                if (!food.CanEatAgain()) _armedEat[key] = true;
                else if (FoodCallout.CanEatAgain.Value)
                {
                    bool eats = _armedEat.TryGetValue(key, out bool e) && e;
                    if (eats || (firstSeen && grace))
                    {
                        _armedEat[key] = false;
                        // Suppressed while a running-out row for the same food is up, but the flag
                        // is still cleared, so this crossing produces no later notice.
                        if (!_rows.Exists(r => r.Key == key && r.Kind == Kind.RunningOut))
                        {
                            Show(food, Kind.CanEat);
                            fired = true;
                        }
                    }
                }

                // Keeps the countdown on every row for this food current each frame.
                foreach (Row row in _rows)
                    if (row.Key == key) row.Time.text = TimeText(food.m_time);
            }

            // Every present name was added to _seen, so a smaller count means some food expired.
            // Dropping its state makes a later serving start unarmed.
            if (present.Count < _seen.Count)
            {
                _seen.RemoveWhere(k => !present.Contains(k));
                Forget(_armedLow, present);
                Forget(_armedFinal, present);
                Forget(_armedEat, present);
            }
        }

        /// <summary>
        /// Collects keys first because removing from a dictionary while enumerating its Keys
        /// throws.
        /// </summary>
        private static void Forget(Dictionary<string, bool> map, HashSet<string> keep)
        {
            List<string> drop = new List<string>();
            foreach (string k in map.Keys)
                if (!keep.Contains(k)) drop.Add(k);
            foreach (string k in drop) map.Remove(k);
        }

        private void CheckNoFood(Player player, List<Player.Food> foods, ref bool fired)
        {
            // Example: with AnySlotEmpty and two foods, low is true; otherwise two foods count as
            // fed.
            bool low = FoodCallout.NoFoodWhen.Value == FoodCallout.EmptyWhen.AnySlotEmpty
                ? foods.Count < 3 : foods.Count == 0;

            // A new local player object resets the delay clock and any dismissal.
            if (player != _noFoodPlayer)
            {
                _noFoodPlayer = player;
                _playerSince = Time.time;
                _noFoodDismissed = false;
            }
            if (!low) _noFoodDismissed = false;

            Row row = _rows.Find(r => r.Key == NoFoodKey);
            string button = FoodCallout.DismissButtonName();
            bool pressed = (FoodCallout.DismissKey.Value.MainKey != KeyCode.None
                && FoodCallout.DismissKey.Value.IsDown())
                || (button != null && ZInput.GetButtonDown(button));
            // _group.alpha is from the previous frame, so a press while the panel is hidden, or
            // while typing, does not dismiss.
            if (row != null && _group.alpha > 0f && pressed && !TextFocus()) _noFoodDismissed = true;

            bool show = FoodCallout.NoFood.Value && low && !_noFoodDismissed
                && Time.time - _playerSince >= NoFoodDelaySeconds
                && !player.InIntro() && !player.IsDead();
            if (!show)
            {
                if (row != null) RemoveRows(r => r.Key == NoFoodKey);
                return;
            }

            // Example: one food active gives the slot-empty text with 1/3.
            string name = foods.Count == 0
                ? L10n.T("food_none") : L10n.T("food_slot_empty", (foods.Count) + "/" + 3);
            if (row == null)
            {
                row = NewRow(NoFoodKey, Kind.NoFood);
                row.Persistent = true;
                // Laid out before the icon and text are set; the text check below lays out again.
                Relayout();
                row.Icon.sprite = _forkSprite;
                row.Icon.enabled = _forkSprite != null;
                row.Time.color = Muted;
                fired = true;
            }
            string hint = DismissHint();
            // Relayout measures text, so it runs only when the name or hint changed.
            if (row.Name.text != name || row.Time.text != hint)
            {
                row.Name.text = name;
                row.Time.text = hint;
                Relayout();
            }
        }

        /// <summary>
        /// Uses the gamepad button label when a gamepad is active, otherwise the keyboard binding.
        /// With neither bound it returns an empty string, leaving the time column blank.
        /// </summary>
        private string DismissHint()
        {
            string label = ZInput.IsGamepadActive() ? FoodCallout.DismissButtonLabel()
                : (FoodCallout.DismissKey.Value.MainKey == KeyCode.None ? null
                    : FoodCallout.DismissKey.Value.ToString());
            return string.IsNullOrEmpty(label)
                ? "" : "<size=75%>" + L10n.T("dismiss_hint", label) + "</size>";
        }

        /// <summary>
        /// True while the console, a text input, focused chat or the settings window could be
        /// receiving the dismiss key as typing.
        /// </summary>
        private static bool TextFocus()
        {
            if (Console.IsVisible() || TextInput.IsVisible()) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            return SettingsWindow.IsOpen;
        }

        private static string FoodName(Player.Food food)
        {
            string name = food.m_item.m_shared.m_name;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        /// <summary>
        /// Rounds up and clamps at zero, then formats minutes:seconds in fixed-width digits.
        /// Example: 239 gives 3:59, 59.2 rounds to 60 and gives 1:00, and -4 gives 0:00.
        /// </summary>
        private string TimeText(float seconds)
        {
            int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
            return "<mspace=0.6em>" + (total / 60) + ":" + (total % 60).ToString("00") + "</mspace>";
        }

        /// <summary>
        /// Reuses the food's non-persistent row if there is one, so a CanEat row turns into a
        /// RunningOut row (or back) and its fade clock restarts.
        /// </summary>
        private void Show(Player.Food food, Kind kind)
        {
            string key = food.m_item.m_shared.m_name;
            Row row = _rows.Find(r => r.Key == key && !r.Persistent);
            if (row == null) row = NewRow(key, kind);
            row.Kind = kind;
            row.ShownAt = Time.time;
            row.Icon.sprite = food.m_item.GetIcon();
            row.Icon.enabled = row.Icon.sprite != null;
            string name = FoodName(food);
            if (kind == Kind.CanEat) name += " <size=80%><color=#" + HudKit.Hex(Muted) + ">"
                + L10n.T("food_can_eat") + "</color></size>";
            row.Name.text = name;
            row.Time.color = kind == Kind.CanEat ? Ready : Warn;
            row.Time.text = TimeText(food.m_time);
            Relayout();
        }

        private void SampleRow(string key, string name, string time, Color timeColor)
        {
            Row row = NewRow(key, Kind.Sample);
            row.Icon.sprite = _forkSprite;
            row.Icon.enabled = _forkSprite != null;
            row.Name.text = name;
            row.Time.text = time;
            row.Time.color = timeColor;
            Relayout();
        }

        /// <summary>
        /// Builds a row stretched across the panel width, with the icon pinned left, the time
        /// column pinned right and the name filling between them with an ellipsis. Callers set text
        /// afterwards and relayout again, since widths come from text.
        /// </summary>
        private Row NewRow(string key, Kind kind)
        {
            GameObject go = new GameObject("row", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(transform, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);

            Image icon = HudKit.NewImage("icon", go.transform, Color.white);
            icon.preserveAspect = true;
            RectTransform iconRt = icon.rectTransform;
            iconRt.anchorMin = new Vector2(0f, 0.5f);
            iconRt.anchorMax = new Vector2(0f, 0.5f);
            iconRt.pivot = new Vector2(0f, 0.5f);
            iconRt.sizeDelta = new Vector2(26f, 26f);
            iconRt.anchoredPosition = Vector2.zero;

            TMP_Text name = NewText(go.transform, "name", TextAlignmentOptions.Left, Parchment);
            name.overflowMode = TextOverflowModes.Ellipsis;
            name.rectTransform.offsetMin = new Vector2(32f, 0f);
            // Initial name inset. Relayout widens it to match the measured time column.
            name.rectTransform.offsetMax = new Vector2(-TimeWidth - 6f, 0f);

            TMP_Text time = NewText(go.transform, "time", TextAlignmentOptions.Right, Warn);
            RectTransform timeRt = time.rectTransform;
            timeRt.anchorMin = new Vector2(1f, 0f);
            timeRt.anchorMax = new Vector2(1f, 1f);
            timeRt.pivot = new Vector2(1f, 0.5f);
            timeRt.sizeDelta = new Vector2(TimeWidth, 0f);
            timeRt.anchoredPosition = new Vector2(-2f, 0f);

            Row row = new Row
            {
                Key = key,
                Kind = kind,
                Root = go,
                Rect = rt,
                Group = go.GetComponent<CanvasGroup>(),
                Icon = icon,
                Name = name,
                Time = time,
                ShownAt = Time.time,
            };
            _rows.Add(row);
            Relayout();
            return row;
        }

        /// <summary>
        /// Rebuilds the order with persistent rows first while keeping the relative order inside
        /// each group, then sizes the time column and panel to the widest text.
        /// </summary>
        private void Relayout()
        {
            // Reminders on top, food warnings under them.
            List<Row> ordered = _rows.FindAll(r => r.Persistent);
            ordered.AddRange(_rows.FindAll(r => !r.Persistent));
            _rows.Clear();
            _rows.AddRange(ordered);

            float timeW = TimeWidth, nameW = 0f;
            foreach (Row row in _rows)
            {
                // The time column never shrinks below TimeWidth; 4 units of slack are added to the
                // measured width.
                timeW = Mathf.Max(timeW, Mathf.Ceil(row.Time.GetPreferredValues(row.Time.text).x) + 4f);
                nameW = Mathf.Max(nameW, Mathf.Ceil(row.Name.GetPreferredValues(row.Name.text).x));
            }
            // Fixed parts add up to 52. Example: names 150 wide and the time column at 92 give
            // 294, which falls inside the 290 to 460 range.
            float width = Mathf.Clamp(28f + Pad * 2f + 4f + nameW + Pad + timeW + 2f,
                Width, MaxWidth);
            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                RectTransform rt = row.Rect;
                // Row i spans from Pad + 30*i to Pad + 30*(i+1) below the panel top, so row 1 sits
                // 36 to 66 down.
                rt.offsetMin = new Vector2(Pad, -Pad - RowHeight * (i + 1));
                rt.offsetMax = new Vector2(-Pad, -Pad - RowHeight * i);
                row.Time.rectTransform.sizeDelta = new Vector2(timeW, 0f);
                row.Name.rectTransform.offsetMax = new Vector2(-(timeW + 6f), 0f);
            }
            // Height is 30 per row plus both pads, and at least one row tall. Example: two rows
            // give 72.
            _rect.sizeDelta = new Vector2(width, RowHeight * Mathf.Max(1, _rows.Count) + Pad * 2f);
        }

        /// <summary>
        /// Destroys the matching rows' objects, skipping any already gone, then relayouts once.
        /// </summary>
        private void RemoveRows(Predicate<Row> match)
        {
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                if (!match(_rows[i])) continue;
                if (_rows[i].Root != null) Destroy(_rows[i].Root);
                _rows.RemoveAt(i);
            }
            Relayout();
        }

        private TMP_Text NewText(Transform parent, string name, TextAlignmentOptions align, Color color)
        {
            return HudKit.NewText(_textTemplate, parent, name, align, color, 18f);
        }

        /// <summary>
        /// Anchors the panel's top-centre pivot at the configured screen fraction, then shifts it
        /// down if it overlaps the active event bar.
        /// </summary>
        private void Place()
        {
            Vector2 anchor = new Vector2(FoodCallout.AnchorX.Value, FoodCallout.AnchorY.Value);
            _rect.anchorMin = anchor;
            _rect.anchorMax = anchor;
            _rect.anchoredPosition = Vector2.zero;

            Hud hud = Hud.instance;
            if (hud == null || hud.m_eventBar == null || !hud.m_eventBar.activeInHierarchy) return;
            ((RectTransform)hud.m_eventBar.transform).GetWorldCorners(_corners);
            // Despite the names, top is the event bar's lower edge, and below, bottom is the
            // panel's upper edge and topB its lower edge.
            float top = _corners[0].y, barUpper = _corners[1].y;
            float leftA = _corners[0].x, rightA = _corners[2].x;
            _rect.GetWorldCorners(_corners);
            float bottom = _corners[1].y, topB = _corners[0].y;
            // Dodge the event bar by moving below it, since the warnings follow the food bar down.
            if (leftA < _corners[2].x && rightA > _corners[0].x && top < bottom && topB < barUpper)
            {
                // The gap is scaled by the panel's world scale so it stays 8 units in panel space.
                float gap = 8f * _rect.lossyScale.y;
                Vector3 pos = _rect.position;
                _rect.position = new Vector3(pos.x, pos.y - (bottom - top) - gap, pos.z);
            }
        }

        /// <summary>
        /// Takes the sprite of the first direct child of the health panel whose name starts with
        /// foodicon, ignoring case, and returns null if none qualifies, which leaves those icons
        /// disabled.
        /// </summary>
        private static Sprite FindForkSprite(Hud hud)
        {
            if (hud.m_healthPanel == null) return null;
            foreach (Transform child in hud.m_healthPanel)
            {
                Image image = child.GetComponent<Image>();
                if (image != null && image.sprite != null
                    && child.name.ToLowerInvariant().StartsWith("foodicon")) return image.sprite;
            }
            return null;
        }

        private void PlayChime()
        {
            if (_audio == null) return;
            // Built lazily on first use and then reused for every later chime.
            if (_chime == null) _chime = BuildChime();
            _audio.PlayOneShot(_chime, General.Vol(FoodCallout.SoundVolume.Value));
        }

        private static AudioClip BuildChime()
        {
            return HudKit.Tone("CyroTec_FoodChime", 0.42f,
                new HudKit.Note(659.25f, 0f, 0.30f, 9f),
                new HudKit.Note(880f, 0.11f, 0.31f, 9f));
        }
    }
}
