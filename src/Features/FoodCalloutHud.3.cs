using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features
{
    // Food callouts, one row each:
    //
    //     Running low   Bread            4:59
    //     Can eat again Salmon              0
    //     No food                  [F] hide
    //
    // One row per food, updated in place rather than stacked. "Running low"
    // and "can eat again" fade out after a while; "No food" stays until the
    // state clears or the player hides it.
    //
    // Under a boss bar whenever one is showing, because the bar is why the
    // fight is happening and this is for afterwards.
    internal class FoodCalloutHud : MonoBehaviour
    {
        /// <summary>
        /// Sample marks the settings-window previews: they never expire and are removed only when
        /// the preview is switched off.
        /// </summary>
        private enum Kind { RunningOut, CanEat, NoFood, Sample }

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
            /// <summary>
            /// Time.time when the row was last shown or refreshed; the fade timer in Tick counts
            /// from here, so Show resets it on every repeat.
            /// </summary>
            public float ShownAt;
            /// <summary>
            /// Set only on the "No food" row. Persistent rows skip the fade, and Relayout keeps
            /// them at the top.
            /// </summary>
            public bool Persistent;
        }

        private const float RowHeight = 30f;
        private const float Pad = 6f;
        private const float Width = 290f;
        private const float TimeWidth = 92f;   // "10:59" in mspace 0.6em at 18, with air
        private const float FadeSeconds = 0.6f;
        private const float LoginGraceSeconds = 10f;

        // "No food" is held back until the player has been in the world this long.
        // Without it, logging in with an empty slot announces itself over the top
        // of the world loading.
        private const float NoFoodDelaySeconds = 3f;

        // Key of the single "No food" row.
        private const string NoFoodKey = "_nofood";

        private static Color Parchment { get { return HudKit.Parchment; } }
        private static Color Warn { get { return HudKit.Warn; } }
        private static Color Ready { get { return HudKit.Ready; } }
        private static Color Muted { get { return HudKit.Muted; } }

        private static FoodCalloutHud _instance;
        /// <summary>
        /// Static, so one failure disables the feature until the game restarts, even if a new Hud
        /// is built later.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Built lazily on the first chime and shared by all instances, so it is made at most once
        /// per session.
        /// </summary>
        private static AudioClip _chime;

        private RectTransform _rect;
        private CanvasGroup _group;
        private AudioSource _audio;
        private TMP_Text _textTemplate;
        private Sprite _forkSprite;
        /// <summary>
        /// Start of the login grace: a food already found within LoginGraceSeconds of this moment
        /// is announced even though it was never armed.
        /// </summary>
        private float _createdAt;
        private bool _previewing;
        // "No food" goes away without the player having to eat anything, because
        // some players have it on permanently and cannot be asked to stare at it.
        // It comes back when the state clears.
        private bool _noFoodDismissed;
        private Player _noFoodPlayer;
        private float _playerSince;

        private readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// Per food name: true while the callout's condition is false, so the callout fires on the
        /// next change to true. A missing entry counts as not armed.
        /// </summary>
        private readonly Dictionary<string, bool> _armedLow = new Dictionary<string, bool>();
        private readonly Dictionary<string, bool> _armedEat = new Dictionary<string, bool>();
        /// <summary>
        /// Food names from the previous tick; Add returning true tells CheckFoods that a food is
        /// new.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>();
        /// <summary>
        /// Scratch set refilled each tick; a field so the list is not allocated every frame.
        /// </summary>
        private readonly HashSet<string> _present = new HashSet<string>();
        /// <summary>
        /// Reused buffer for GetWorldCorners, which needs exactly four entries.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];

        internal static void Ensure()
        {
            // Meant to be called repeatedly, for example from a HUD update, until it succeeds;
            // after a failure it never tries again.
            if (_instance != null || _failed)
            {
                return;
            }
            Hud hud = Hud.instance;
            if (hud == null || hud.m_rootObject == null || hud.m_healthText == null)
            {
                return;
            }
            // Without a local player there are no foods to read, and the login grace would start
            // counting too early.
            if (Player.m_localPlayer == null)
            {
                return;
            }

            try
            {
                Create(hud);
            }
            catch (System.Exception e)
            {
                // Set before logging so a failing Create is not retried on every call.
                _failed = true;
                Plugin.Log.LogError("Food reminder disabled for this session: " + e);
            }
        }

        private static void Create(Hud hud)
        {
            GameObject go = new GameObject("CyroTec_FoodReminder",
                typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(hud.m_rootObject.transform, false);

            FoodCalloutHud f = go.AddComponent<FoodCalloutHud>();
            // Assigned before the rest of the setup, so if a later step throws, Ensure sees an
            // instance and does not build a second object.
            _instance = f;
            f._rect = (RectTransform)go.transform;
            // Anchor is set per frame in Place(): the vanilla event bar gets
            // the line whenever it is showing, so there is no single spot to
            // hard-code.
            f._rect.pivot = new Vector2(0.5f, 1f);
            f._rect.sizeDelta = new Vector2(Width, RowHeight + Pad * 2f);
            f._group = go.GetComponent<CanvasGroup>();
            // Hidden until Tick has a row to show; it never takes clicks, so it cannot block the
            // game's UI.
            f._group.alpha = 0f;
            f._group.blocksRaycasts = false;
            f._group.interactable = false;

            HudKit.ToastBackground(go.transform);

            // The health text only lends its style. NewText clones it, so rows match the vanilla
            // HUD font.
            f._textTemplate = hud.m_healthText;
            f._forkSprite = FindForkSprite(hud);
            f._audio = HudKit.NewAudio(go);
            f._createdAt = Time.time;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        internal static void Preview(bool on, bool playSound)
        {
            FoodCalloutHud f = _instance;
            if (f == null || _failed)
            {
                return;
            }
            // Checked nowhere else in this class; the samples themselves are what the preview
            // shows.
            f._previewing = on;
            if (!on)
            {
                f.RemoveRows(r => r.Kind == Kind.Sample);
                return;
            }

            // Samples are drawn only for the callouts that are switched on.
            if (f._rows.Exists(r => r.Kind == Kind.Sample))
            {
                return;
            }
            if (FoodCallout.RunningOut.Value)
            {
                // 239 seconds shows as "3:59", and 19*60+59 = 1199 seconds shows as "19:59".
                f.SampleRow("_s1", "Running low", f.TimeText(239f), Warn);
            }
            if (FoodCallout.CanEatAgain.Value)
            {
                f.SampleRow("_s2", "Can eat again", f.TimeText(19f * 60f + 59f), Ready);
            }
            if (FoodCallout.NoFood.Value)
            {
                f.SampleRow("_s3", "No food", f.DismissHint(), Muted);
            }
            if (playSound)
            {
                f.PlayChime();
            }
        }

        private void Update()
        {
            if (_failed)
            {
                return;
            }
            try
            {
                Tick();
            }
            catch (System.Exception e)
            {
                _failed = true;
                Plugin.Log.LogError("Food reminder disabled for this session after an error: " + e);
                // Destroying the object also clears _instance through OnDestroy, so Preview
                // becomes a no-op.
                Destroy(gameObject);
            }
        }

        private void Tick()
        {
            Player player = Player.m_localPlayer;
            if (!FoodCallout.Enabled.Value || player == null)
            {
                // Rows are kept while the feature is off; they only stop being drawn.
                _group.alpha = 0f;
                return;
            }

            bool fired = false;
            List<Player.Food> foods = player.GetFoods();
            // Foods are checked before "No food", so the fired flag gathers both, and one tick
            // plays at most one chime.
            CheckFoods(foods, ref fired);
            CheckNoFood(player, foods, ref fired);
            // The chime is announcing something new. Expiring rows are not new.
            if (fired && FoodCallout.Sound.Value)
            {
                PlayChime();
            }

            float show = FoodCallout.ShowSeconds.Value;
            float now = Time.time;
            bool removed = false;
            // Runs backwards because rows are removed during the loop.
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                Row r = _rows[i];
                if (r.Persistent || r.Kind == Kind.Sample)
                {
                    // "No food" and the previews do not expire.
                    r.Group.alpha = 1f;
                    continue;
                }

                float age = now - r.ShownAt;
                if (age > show + FadeSeconds)
                {
                    Destroy(r.Root);
                    _rows.RemoveAt(i);
                    removed = true;
                    continue;
                }
                // Linear fade over FadeSeconds. With ShowSeconds 5, an age of 5.3 gives alpha 1 -
                // 0.3/0.6 = 0.5, and after 5.6 the row is destroyed.
                r.Group.alpha = age <= show ? 1f : 1f - (age - show) / FadeSeconds;
            }
            if (removed)
            {
                Relayout();
            }

            // Nothing while a menu has the screen: the reminder's job is to reach
            // you in the world, and sitting openly in a map or the inventory is
            // just noise.
            bool visible = _rows.Count > 0;
            // Hiding works through alpha only, so rows keep ageing and expire behind an open menu.
            if (InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible())
            {
                visible = false;
            }
            _group.alpha = visible ? 1f : 0f;
            if (visible)
            {
                // Placed only while visible, because the position depends on the event bar, which
                // can change from frame to frame.
                Place();
            }
        }

        private void CheckFoods(List<Player.Food> foods, ref bool fired)
        {
            // The config is in minutes and food.m_time in seconds: 5 minutes gives 300.
            float thresholdSeconds = FoodCallout.ThresholdMinutes.Value * 60f;
            bool grace = Time.time - _createdAt < LoginGraceSeconds;

            _present.Clear();
            foreach (Player.Food food in foods)
            {
                // A food whose item or shared data is missing is skipped. It also does not count
                // as present, so its arming state is forgotten.
                if (food == null || food.m_item?.m_shared == null)
                {
                    continue;
                }
                // Foods are keyed by their unlocalised name, so two slots with the same item share
                // one row and one arming state.
                string key = food.m_item.m_shared.m_name;
                _present.Add(key);

                bool isNew = _seen.Add(key);

                // Each callout is armed while its condition is false and fires
                // once when it turns true (or at once for a food found during
                // the login grace):
                //
                //     running low -> told you
                //     eat again   -> told you only if "running low" is not
                //                    already showing for the same food
                bool below = food.m_time < thresholdSeconds;

                if (!below)
                {
                    _armedLow[key] = true;
                }
                else if (FoodCallout.RunningOut.Value &&
                         ((_armedLow.TryGetValue(key, out bool low) && low) || (isNew && grace)))
                {
                    _armedLow[key] = false;
                    Show(food, Kind.RunningOut);
                    fired = true;
                }

                bool canEat = food.CanEatAgain();
                if (!canEat)
                {
                    _armedEat[key] = true;
                }
                else if (FoodCallout.CanEatAgain.Value &&
                         ((_armedEat.TryGetValue(key, out bool armed) && armed) || (isNew && grace)))
                {
                    // Disarmed even when the row is suppressed, so "can eat again" does not fire
                    // later once the "running low" row fades.
                    _armedEat[key] = false;
                    if (!_rows.Exists(r => r.Key == key && r.Kind == Kind.RunningOut))
                    {
                        Show(food, Kind.CanEat);
                        fired = true;
                    }
                }

                // The countdown itself moves every frame until the food clears.
                foreach (Row r in _rows)
                {
                    if (r.Key == key)
                    {
                        r.Time.text = TimeText(food.m_time);
                    }
                }
            }

            // A food that leaves the list is forgotten, so eating the same meal
            // again counts as new, and the dictionaries do not grow without end.
            if (_present.Count < _seen.Count)
            {
                _seen.RemoveWhere(k => !_present.Contains(k));
                Forget(_armedLow, _present);
                Forget(_armedEat, _present);
            }
        }

        private static void Forget(Dictionary<string, bool> map, HashSet<string> keep)
        {
            // Keys are gathered first because a Dictionary cannot be changed while it is being
            // enumerated.
            List<string> gone = new List<string>();
            foreach (string key in map.Keys)
            {
                if (!keep.Contains(key))
                {
                    gone.Add(key);
                }
            }
            foreach (string key in gone)
            {
                map.Remove(key);
            }
        }

        // "No food" is a row of its own and it persists. Its time column is
        // Muted, separate from "Running low" (Warn). A single row rather than
        // per-slot, because one line saying "1/3" is the whole answer.
        private void CheckNoFood(Player player, List<Player.Food> foods, ref bool fired)
        {
            bool empty = FoodCallout.NoFoodWhen.Value == FoodCallout.EmptyWhen.AnySlotEmpty
                ? foods.Count < 3
                : foods.Count == 0;

            // Logging out and in makes a new Player, and the dismissal should not
            // survive that: a new character is a new decision.
            if (player != _noFoodPlayer)
            {
                _noFoodPlayer = player;
                _playerSince = Time.time;
                _noFoodDismissed = false;
            }
            if (!empty)
            {
                _noFoodDismissed = false;
            }

            Row row = _rows.Find(r => r.Key == NoFoodKey);
            // The hide key works only while the row exists and the panel is drawn, so an unseen
            // row cannot be dismissed by accident.
            if (row != null && _group.alpha > 0f && FoodCallout.DismissKey.Value.IsDown() && !TextFocus())
            {
                _noFoodDismissed = true;
            }

            bool show = FoodCallout.NoFood.Value && empty && !_noFoodDismissed &&
                        Time.time - _playerSince >= NoFoodDelaySeconds &&
                        !player.InIntro() && !player.IsDead();

            if (!show)
            {
                if (row != null)
                {
                    RemoveRows(r => r.Key == NoFoodKey);
                }
                return;
            }

            // With AnySlotEmpty and 1 food, this reads "Food slot empty (1/3)".
            string text = foods.Count == 0 ? "No food" : "Food slot empty (" + foods.Count + "/3)";
            if (row == null)
            {
                row = NewRow(NoFoodKey, Kind.NoFood);
                row.Persistent = true;
                // Relayout runs again here, after Persistent is set, so the new row moves to the
                // top.
                Relayout();
                row.Icon.sprite = _forkSprite;
                row.Icon.enabled = _forkSprite != null;
                row.Time.color = Muted;
                // The chime sounds only when the row first appears. A change in wording, such as
                // 2/3 to 1/3, is silent.
                fired = true;
            }
            row.Name.text = text;
            row.Time.text = DismissHint();
        }

        // Shown in the time column; empty when no key is bound.
        private string DismissHint()
        {
            KeyboardShortcut key = FoodCallout.DismissKey.Value;
            // KeyboardShortcut's ToString supplies the label, modifiers included.
            return key.MainKey != KeyCode.None ? "<size=75%>[" + key + "] hide</size>" : "";
        }

        // True while the player is typing somewhere, so the hide key must not
        // dismiss a row.
        private static bool TextFocus()
        {
            return Console.IsVisible() || TextInput.IsVisible() ||
                   (Chat.instance != null && Chat.instance.HasFocus()) ||
                   SettingsWindow.IsOpen;
        }

        private static string FoodName(Player.Food food)
        {
            string name = food.m_item.m_shared.m_name;
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        private string TimeText(float seconds)
        {
            // Rounded up, so 0.2 seconds still shows "0:01". Negative values clamp to "0:00".
            // Minutes are not capped, so 3600 seconds gives "60:00".
            int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
            // Locked width so the row does not shift as the seconds pass.
            return "<mspace=0.6em>" + (total / 60) + ":" + (total % 60).ToString("00") + "</mspace>";
        }

        private void Show(Player.Food food, Kind kind)
        {
            string key = food.m_item.m_shared.m_name;

            // One row per food, and updated rather than re-added: eating back to
            // back would otherwise stack.
            Row row = _rows.Find(r => r.Key == key && !r.Persistent);
            if (row == null)
            {
                row = NewRow(key, kind);
            }

            row.Kind = kind;
            row.ShownAt = Time.time;
            row.Icon.sprite = food.m_item.GetIcon();
            row.Icon.enabled = row.Icon.sprite != null;

            // "Can eat again" gets a muted "can eat" after the food's name and
            // its time in the Ready colour; "running low" is Warn.
            string name = FoodName(food);
            if (kind == Kind.CanEat)
            {
                // Colour tags need a hex value without '#', which ToHtmlStringRGB supplies; alpha
                // is dropped.
                name = name + " <size=80%><color=#" + ColorUtility.ToHtmlStringRGB(Muted) + ">can eat</color></size>";
            }
            row.Name.text = name;

            row.Time.color = kind == Kind.CanEat ? Ready : Warn;
            row.Time.text = TimeText(food.m_time);
        }

        private void SampleRow(string key, string name, string time, Color timeColor)
        {
            Row row = NewRow(key, Kind.Sample);
            row.Icon.sprite = _forkSprite;
            row.Icon.enabled = _forkSprite != null;
            row.Name.text = name;
            row.Time.text = time;
            row.Time.color = timeColor;
        }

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
            RectTransform ir = icon.rectTransform;
            ir.anchorMin = ir.anchorMax = new Vector2(0f, 0.5f);
            ir.pivot = new Vector2(0f, 0.5f);
            ir.sizeDelta = new Vector2(26f, 26f);
            ir.anchoredPosition = Vector2.zero;

            TMP_Text name = NewText(go.transform, "name", TextAlignmentOptions.MidlineLeft, Parchment);
            name.overflowMode = TextOverflowModes.Ellipsis;
            // The name stretches between the 26 px icon plus padding and the fixed time column,
            // with an ellipsis when it is too long.
            name.rectTransform.offsetMin = new Vector2(Pad + 26f, 0f);
            name.rectTransform.offsetMax = new Vector2(-TimeWidth - Pad, 0f);

            TMP_Text time = NewText(go.transform, "time", TextAlignmentOptions.MidlineRight, Warn);
            RectTransform tr = time.rectTransform;
            tr.anchorMin = new Vector2(1f, 0f);
            tr.anchorMax = new Vector2(1f, 1f);
            tr.pivot = new Vector2(1f, 0.5f);
            tr.sizeDelta = new Vector2(TimeWidth, 0f);
            // The time column sits at the right edge, a third of the padding in from it.
            tr.anchoredPosition = new Vector2(-Pad / 3f, 0f);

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

        // Rows hang below the top of the panel one after another, and the panel
        // grows to fit them.
        private void Relayout()
        {
            // Persistent rows first, then the rest in the order they arrived,
            // so "No food" keeps its place and the per-food rows come and go
            // below it.
            List<Row> ordered = _rows.FindAll(r => r.Persistent);
            // The sorts are stable, so arrival order holds within each group.
            ordered.AddRange(_rows.FindAll(r => !r.Persistent));
            _rows.Clear();
            _rows.AddRange(ordered);

            for (int i = 0; i < _rows.Count; i++)
            {
                RectTransform rt = _rows[i].Rect;
                // Row i takes the band from Pad + 30*i to Pad + 30*(i+1) below the panel top. Row
                // 1 spans 36 to 66.
                rt.offsetMin = new Vector2(Pad, -Pad - RowHeight * (i + 1));
                rt.offsetMax = new Vector2(-Pad, -Pad - RowHeight * i);
            }
            // Never smaller than one row, so the background keeps its size with no rows while a
            // fade finishes.
            _rect.sizeDelta = new Vector2(Width, RowHeight * Mathf.Max(1, _rows.Count) + Pad * 2f);
        }

        private void RemoveRows(System.Predicate<Row> match)
        {
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                if (match(_rows[i]))
                {
                    // The null check allows for a root already destroyed elsewhere, such as by the
                    // fade in Tick.
                    if (_rows[i].Root != null)
                    {
                        Destroy(_rows[i].Root);
                    }
                    _rows.RemoveAt(i);
                }
            }
            // Runs even when nothing matched, so the order and the panel size are rebuilt anyway.
            Relayout();
        }

        private TMP_Text NewText(Transform parent, string name,
            TextAlignmentOptions align, Color color)
        {
            // Style cloned rather than built: same family, fallback chain and
            // outline as every other line on the screen.
            return HudKit.NewText(_textTemplate, parent, name, align, color, 18f);
        }

        // ------------------------------------------------------------------
        // Position
        // ------------------------------------------------------------------

        // Under the vanilla event bar whenever it is showing and in the way,
        // because a boss bar is the one thing a reminder does not get to be
        // above. The configured anchor otherwise.
        private void Place()
        {
            Vector2 anchor = new Vector2(FoodCallout.AnchorX.Value, FoodCallout.AnchorY.Value);
            _rect.anchorMin = anchor;
            _rect.anchorMax = anchor;
            // Reset every frame, so the shift below is never added twice across frames.
            _rect.anchoredPosition = Vector2.zero;

            Hud hud = Hud.instance;
            if (hud == null || hud.m_eventBar == null || !hud.m_eventBar.activeInHierarchy)
            {
                return;
            }

            var bar = (RectTransform)hud.m_eventBar.transform;
            bar.GetWorldCorners(_corners);

            // World corners run bottom-left, top-left, top-right, bottom-right,
            // so two of them give the bar's whole footprint.
            float barBottom = _corners[0].y;
            float barTop = _corners[1].y;
            float barX0 = _corners[0].x;
            float barX1 = _corners[2].x;

            _rect.GetWorldCorners(_corners);
            float lineTop = _corners[1].y;
            float lineBottom = _corners[0].y;

            // Below the bar rather than sharing its spot: two messages in one
            // place read as one overlapping pile.
            bool overlaps = barX0 < _corners[2].x && barX1 > _corners[0].x &&
                            barBottom < lineTop && lineBottom < barTop;
            if (overlaps)
            {
                // Eight UI units, converted to world units so the gap stays the same at any canvas
                // scale.
                float gap = 8f * transform.lossyScale.y;
                Vector3 p = transform.position;
                // Moves the panel down by the overlap plus the gap, so its top sits just under the
                // bar.
                transform.position = new Vector3(p.x, p.y - (lineTop - barBottom) - gap, p.z);
            }
        }

        // ------------------------------------------------------------------
        // Assets
        // ------------------------------------------------------------------

        private static Sprite FindForkSprite(Hud hud)
        {
            if (hud.m_healthPanel == null)
            {
                return null;
            }
            // Only direct children are checked, and the first "foodicon" child with a sprite wins.
            // A null result leaves the icon disabled.
            foreach (Transform child in hud.m_healthPanel)
            {
                Image icon = child.GetComponent<Image>();
                if (icon != null && icon.sprite != null &&
                    child.name.ToLowerInvariant().StartsWith("foodicon"))
                {
                    return icon.sprite;
                }
            }
            return null;
        }

        // ------------------------------------------------------------------
        // Audio
        // ------------------------------------------------------------------

        private void PlayChime()
        {
            if (_audio == null)
            {
                return;
            }
            if (_chime == null)
            {
                _chime = BuildChime();
            }
            // PlayOneShot does not cut off a chime that is still sounding.
            _audio.PlayOneShot(_chime, FoodCallout.SoundVolume.Value);
        }

        private static AudioClip BuildChime()
        {
            // Two soft tones a step apart.
            return HudKit.Tone("CyroTec_FoodChime", 0.42f,
                new HudKit.Note(659.25f, 0f, 0.30f, 9f),
                new HudKit.Note(880f, 0.11f, 0.31f, 9f));
        }
    }
}
