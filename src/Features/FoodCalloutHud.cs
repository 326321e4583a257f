/*
 * Builds a small stack of toast rows in code under the game's HUD root and refreshes them every
 * frame from Update. Ensure creates the single instance once the HUD and the local player exist.
 * Tick then checks eaten foods, empty food slots and watched status effects. Each check arms a
 * per-key flag while its value sits safely above a threshold, and fires one row plus a chime when
 * the value drops below. All rows live in one list that Relayout reorders and sizes. Timed rows
 * fade after ShowSeconds, buff rows fade after their buff ends, and persistent and preview rows
 * stay. Any exception sets a shared flag that disables the whole feature for the session.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features;

// A few stacked mini-toasts that show food that is about to run out, or which
// can be eaten again - never the full food list. Built in code so only Valheim's
// own fonts and sprites are borrowed: no new assemblies, no asset bundle.
internal class FoodCalloutHud : MonoBehaviour
{
    /// <summary>
    /// Sample marks settings-preview rows; Tick never times them out, and Preview removes them all
    /// by this kind.
    /// </summary>
    private enum Kind { RunningOut, CanEat, NoFood, Buff, Sample }

    /// <summary>
    /// One visible toast line. Key groups rows for lookups: the food's raw item name, NoFoodKey, a
    /// _buff key or a _s preview key.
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
        /// <summary>
        /// Time.time when the row was last shown or reused; timed food rows fade relative to this.
        /// </summary>
        public float ShownAt;
        public bool Persistent;
        /// <summary>
        /// Status-effect name hash, set only on buff rows.
        /// </summary>
        public int Hash;
        /// <summary>
        /// Last whole second written to a buff row's time text; -1 forces the next SetBuffTime to
        /// rewrite it.
        /// </summary>
        public int ShownSecs = -1;
        /// <summary>
        /// Time.time when a buff row's buff lapsed or was topped up; below zero means it is still
        /// counting down.
        /// </summary>
        public float EndedAt = -1f;
    }

    /// <summary>
    /// Layout sizes in canvas units: each row is RowHeight tall, the panel is padded by Pad, and
    /// its width is clamped between Width and MaxWidth.
    /// </summary>
    private const float RowHeight = 30f;
    private const float Pad = 6f;
    private const float Width = 290f;
    private const float MaxWidth = 460f;
    private const float TimeWidth = 92f;
    private const float FadeSeconds = 0.6f;
    private const float BuffEndHold = 1f;       // an ending buff stays this long, then fades
    /// <summary>
    /// Within this many seconds of Create, a food seen for the first time may fire even though it
    /// was never armed, so food already low at login still gets a reminder.
    /// </summary>
    private const float LoginGraceSeconds = 10f;
    /// <summary>
    /// The empty-slot row waits this long after a different Player object appears.
    /// </summary>
    private const float NoFoodDelaySeconds = 3f;
    private const string NoFoodKey = "_nofood";

    /// <summary>
    /// The one live instance; OnDestroy clears it so Ensure can build another.
    /// </summary>
    private static FoodCalloutHud _instance;
    /// <summary>
    /// Chime clips are static and built on first play, so they outlive a destroyed instance.
    /// </summary>
    private static AudioClip _chime;
    private static AudioClip _buffChime;

    private RectTransform _rect;
    private CanvasGroup _group;
    private AudioSource _audio;
    private TMP_Text _textTemplate;
    private Sprite _forkSprite;

    private readonly List<Row> _rows = [];
    /// <summary>
    /// Per-food arming flags keyed by raw item name: true once the value is back above its
    /// threshold, set false when the reminder fires, so each crossing fires only once.
    /// </summary>
    private readonly Dictionary<string, bool> _armedLow = [];
    private readonly Dictionary<string, bool> _armedEat = [];
    private readonly Dictionary<string, bool> _armedFinal = [];
    /// <summary>
    /// _seen holds every food key met since it was last pruned; _present is rebuilt on each
    /// CheckFoods call and used to prune _seen and the flags.
    /// </summary>
    private readonly HashSet<string> _seen = [];
    private readonly HashSet<string> _present = [];

    /// <summary>
    /// The same arming scheme for watched status effects, keyed by name hash; _buffsOn and
    /// _buffsGone are scratch collections reused every frame.
    /// </summary>
    private readonly Dictionary<int, bool> _armedBuff = [];
    private readonly HashSet<int> _buffsOn = [];
    private readonly List<int> _buffsGone = [];

    // Broken once, stays broken for the session: per-frame code must not retry.
    private static readonly HudKit.FailFlag _failed = new(0f, 0);
    /// <summary>
    /// Scratch buffer for GetWorldCorners in Place, reused every frame.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];
    private float _createdAt;
    /// <summary>
    /// Set by the dismiss input; cleared when the slots fill or a different Player object appears.
    /// </summary>
    private bool _noFoodDismissed;
    private Player _noFoodPlayer;
    private float _playerSince;
    /// <summary>
    /// Bit mask of the preview kinds last built; -1 means no preview is showing, so the next
    /// Preview call rebuilds.
    /// </summary>
    private int _sampleSet = -1;

    /// <summary>
    /// NoFood counts as a food row, so switching the food feature off clears the empty-slot toast
    /// too.
    /// </summary>
    private static bool IsFoodRow(Row r) => r.Kind == Kind.RunningOut || r.Kind == Kind.CanEat || r.Kind == Kind.NoFood;
    private static bool IsBuffRow(Row r) => r.Kind == Kind.Buff;

    // One minute in seconds: the line for the final-minute warning.
    private const float FinalSeconds = 60f;

    private static Color Parchment => HudKit.Parchment;
    private static Color Warn => HudKit.Warn;
    private static Color Ready => HudKit.Ready;
    private static Color Muted => HudKit.Muted;

    // Lazy: the first instance waits until the HUD and a player both exist.
    internal static void Ensure()
    {
        // Returns at once when an instance exists or an earlier failure disabled the feature, so
        // this can be called every frame.
        if (_instance != null || _failed.IsSet) return;
        Hud hud = Hud.instance;
        // m_healthText is required because it becomes the text template for every row.
        if (hud == null || hud.m_rootObject == null || hud.m_healthText == null || Player.m_localPlayer == null) return;

        try { Create(hud); }
        catch (Exception e)
        {
            _failed.Set();
            Plugin.Log.LogError($"Food reminder disabled for this session: {e}");
        }
    }

    private static void Create(Hud hud)
    {
        GameObject obj = new("CyroTec_FoodReminder", typeof(RectTransform), typeof(CanvasGroup));
        obj.transform.SetParent(hud.m_rootObject.transform, false);
        FoodCalloutHud f = obj.AddComponent<FoodCalloutHud>();
        _instance = f;

        f._rect = (RectTransform)obj.transform;
        // Top-centre pivot, so the panel grows downward from the point Place anchors it to.
        f._rect.pivot = new Vector2(0.5f, 1f);
        f._rect.sizeDelta = new Vector2(Width, RowHeight + 12f);
        f._group = obj.GetComponent<CanvasGroup>();
        // The panel starts invisible and never blocks raycasts, so it cannot catch clicks meant
        // for the game's UI.
        f._group.alpha = 0f;
        f._group.blocksRaycasts = false;
        f._group.interactable = false;

        HudKit.ToastBackground(obj.transform);

        f._textTemplate = hud.m_healthText;     // Valheim's Norse HUD font
        f._forkSprite = FindForkSprite(hud);
        f._audio = HudKit.NewAudio(obj);
        // _createdAt starts the login grace window that CheckFoods uses.
        f._createdAt = Time.time;
    }

    private void OnDestroy()
    {
        // Clears the static only when this is the live instance, so a stray destroyed copy cannot
        // unset another.
        if (_instance == this) _instance = null;
    }

    // Settings preview: one fixed row per switched-on reminder kind. Preview
    // rows live under a "_s" prefix which the live rows never use, so the two
    // cannot collide; sounds play only on the frame a reminder is switched on.
    internal static void Preview(bool on, bool starting)
    {
        FoodCalloutHud f = _instance;
        if (f == null || _failed.IsSet) return;

        if (!on)
        {
            f._sampleSet = -1;
            f.RemoveRows(r => r.Kind == Kind.Sample);
            return;
        }

        // Each kind shows only when both its master switch and its own option are on.
        bool foodOn = FoodCallout.Enabled.Value;
        bool low = foodOn && FoodCallout.RunningOut.Value;
        bool can = foodOn && FoodCallout.CanEatAgain.Value;
        bool none = foodOn && FoodCallout.NoFood.Value;
        bool buff = BuffReminder.Enabled.Value &&
            (BuffReminder.ForsakenPower.Value || BuffReminder.Meads.Value);

        // Encodes the enabled kinds as bits; for example, running-out plus buff gives 1 | 8 = 9.
        // An unchanged mask skips the rebuild, so repeated calls stay cheap.
        int set = (low ? 1 : 0) | (can ? 2 : 0) | (none ? 4 : 0) | (buff ? 8 : 0);
        if (set == f._sampleSet) return;
        f._sampleSet = set;

        f.RemoveRows(r => r.Kind == Kind.Sample);
        // TimeText rounds up to whole seconds, so 4*60-1 = 239 shows as 3:59, 1199 as 19:59 and 29
        // as 0:29.
        if (low) f.SampleRow("_s1", L10n.T("food_running_low"), f.TimeText(4f * 60f - 1f), Warn, f._forkSprite);
        if (can) f.SampleRow("_s2", L10n.T("food_can_eat_again"), f.TimeText(1200f - 1f), Ready, f._forkSprite);
        if (none) f.SampleRow("_s3", L10n.T("food_none"), f.DismissHint(), Muted, f._forkSprite);
        // The buff sample reuses the running-low label but takes its icon from BuffReminder.
        if (buff) f.SampleRow("_s4", L10n.T("food_running_low"), f.TimeText(30f - 1f), Warn, BuffReminder.SampleIcon());

        // At most one chime plays: the food chime wins when any food kind is on and food sound is
        // enabled, otherwise the buff chime.
        if (starting && ((low || can || none) && FoodCallout.Sound.Value)) f.PlayChime();
        else if (starting && buff && BuffReminder.Sound.Value) f.PlayBuffChime();
    }

    private void Update()
    {
        // Once disabled, every later frame returns here.
        if (_failed.IsSet) return;
        try { Tick(); }
        catch (Exception e)
        {
            _failed.Set();
            Plugin.Log.LogError($"Food reminder disabled for this session after an error: {e}");
            // Destroying the object clears _instance through OnDestroy, and _failed keeps Ensure
            // from building it again.
            Destroy(gameObject);
        }
    }

    private void Tick()
    {
        Player player = Player.m_localPlayer;
        bool foodOn = FoodCallout.Enabled.Value;
        bool buffOn = BuffReminder.Enabled.Value;
        // When both features are off, HudKit.Allowed is false or there is no player, only the
        // panel is hidden; rows are kept.
        if ((!foodOn && !buffOn) || !HudKit.Allowed || player == null)
        {
            _group.alpha = 0f;
            return;
        }

        // The checks only raise these flags, and sound plays once below, so several rows firing in
        // one frame give a single chime.
        bool fired = false;
        bool buffFired = false;
        if (foodOn)
        {
            List<Player.Food> foods = player.GetFoods();
            CheckFoods(foods, ref fired);
            CheckNoFood(player, foods, ref fired);
        }
        else if (_rows.Exists(IsFoodRow)) RemoveRows(IsFoodRow);

        if (buffOn) CheckBuffs(player, ref buffFired);
        else if (_rows.Exists(IsBuffRow)) RemoveRows(IsBuffRow);

        // Food and buff chimes never play in the same frame; food takes priority.
        if (fired && FoodCallout.Sound.Value) PlayChime();
        else if (buffFired && BuffReminder.Sound.Value) PlayBuffChime();

        float hold = FoodCallout.ShowSeconds.Value;
        float now = Time.time;
        bool changed = false;

        // Walks backward so RemoveAt does not skip the next row.
        for (int i = _rows.Count - 1; i >= 0; i--)
        {
            Row row = _rows[i];
            if (row.Persistent || row.Kind == Kind.Sample)
            {
                row.Group.alpha = 1f;   // held until the cause goes, never timed out
                continue;
            }
            if (row.Kind == Kind.Buff)
            {
                // A buff row stays while the buff runs low; once it has ended
                // it holds for a beat, then fades.
                float ended = row.EndedAt < 0 ? 0f : now - row.EndedAt;
                // ended stays 0 while the buff is still low, so the row is fully opaque. After the
                // buff ends, alpha is 1 up to 1 s, 0.5 at 1.3 s, and the row is destroyed after
                // 1.6 s.
                if (ended > BuffEndHold + FadeSeconds)
                {
                    Destroy(row.Root);
                    _rows.RemoveAt(i);
                    changed = true;
                }
                else
                    row.Group.alpha = ended <= BuffEndHold ? 1f : 1f - (ended - BuffEndHold) / FadeSeconds;
                continue;
            }

            // Food rows with ShowSeconds 5 stay at alpha 1 up to 5 s, fall linearly to 0 by 5.6 s,
            // and are then removed.
            float age = now - row.ShownAt;
            if (age > hold + FadeSeconds)
            {
                Destroy(row.Root);
                _rows.RemoveAt(i);
                changed = true;
            }
            else row.Group.alpha = age <= hold ? 1f : 1f - (age - hold) / FadeSeconds;
        }
        // Relayout runs only when rows were removed, to close the gaps in the stack.
        if (changed) Relayout();

        bool any = _rows.Count > 0;
        // Rows keep ticking while the inventory, map or menu is open; only the panel is hidden.
        if (InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible()) any = false;
        _group.alpha = any ? FoodCallout.Opacity.Value : 0f;

        if (any)
        {
            float s = FoodCallout.Size.Value;
            // The transform is touched only when the configured scale changed.
            if (!Mathf.Approximately(_rect.localScale.x, s)) _rect.localScale = new Vector3(s, s, 1f);
            Place();
        }
    }

    private void CheckFoods(List<Player.Food> foods, ref bool fired)
    {
        // ThresholdMinutes converted to seconds; for example, 4 minutes gives cut = 240.
        float cut = FoodCallout.ThresholdMinutes.Value * 60f;
        bool inGrace = Time.time - _createdAt < LoginGraceSeconds;

        _present.Clear();
        foreach (Player.Food food in foods)
        {
            ItemDrop.ItemData.SharedData sh = food?.m_item?.m_shared;
            if (sh == null) continue;

            // The raw item name is the key, so entries for the same item share one row and one set
            // of flags.
            string key = sh.m_name;
            _present.Add(key);
            // HashSet.Add returns true only the first time a key is added since it was last
            // pruned.
            bool firstSighting = _seen.Add(key);

            // At or above cut the food re-arms. Below cut, the reminder fires once if armed, or on
            // first sight during the login grace, then stays disarmed until the food is back above
            // cut.
            if (food.m_time >= cut)
                _armedLow[key] = true;
            else if (FoodCallout.RunningOut.Value &&
                     ((_armedLow.TryGetValue(key, out bool low) && low) || (firstSighting && inGrace)))
            {
                _armedLow[key] = false;
                Show(food, Kind.RunningOut);
                fired = true;
            }

            // One more warning when the last minute starts.
            if (food.m_time >= FinalSeconds)
                _armedFinal[key] = true;
            else if (FoodCallout.RunningOut.Value && FoodCallout.FinalMinute.Value &&
                     cut > 75f && (_armedFinal.TryGetValue(key, out bool fin) && fin))
            {
                // Fires only when cut is above 75 s, so a threshold near one minute does not give
                // two warnings seconds apart; with cut 240 a food toasts at 4:00 and again at
                // 1:00. Unlike the low warning, it never fires on first sight.
                _armedFinal[key] = false;
                Show(food, Kind.RunningOut);
                fired = true;
            }

            if (!food.CanEatAgain())
                _armedEat[key] = true;
            else if (FoodCallout.CanEatAgain.Value &&
                     ((_armedEat.TryGetValue(key, out bool eat) && eat) || (firstSighting && inGrace)))
            {
                // Disarms even when the toast is skipped because a running-out row already exists,
                // so it will not fire later for the same crossing.
                _armedEat[key] = false;
                if (!_rows.Exists(r => r.Key == key && r.Kind == Kind.RunningOut)) // one toast, not two
                {
                    Show(food, Kind.CanEat);
                    fired = true;
                }
            }

            // Covers the just-fired first row and unaffected ones alike.
            foreach (Row r in _rows)
                if (r.Key == key) r.Time.text = TimeText(food.m_time);
        }

        // A food has left the list: its seen mark and flags are dropped, so the next time it is
        // eaten it starts from scratch.
        if (_present.Count < _seen.Count)
        {
            _seen.RemoveWhere(k => !_present.Contains(k));
            Forget(_armedLow, _present);
            Forget(_armedFinal, _present);
            Forget(_armedEat, _present);
        }
    }

    private static void Forget(Dictionary<string, bool> map, HashSet<string> keep)
    {
        // Keys are collected first because a Dictionary cannot be changed while it is being
        // enumerated.
        List<string> gone = [];
        foreach (string key in map.Keys)
            if (!keep.Contains(key)) gone.Add(key);
        foreach (string key in gone) map.Remove(key);
    }

    // ---------------- Buffs ----------------

    private static string BuffKey(int hash) => "_buff" + hash;

    private void CheckBuffs(Player player, ref bool fired)
    {
        float cut = BuffReminder.ThresholdSeconds.Value;

        // The guardian power from the HUD query is passed to BuffReminder.Watched together with
        // each effect.
        player.GetGuardianPowerHUD(out StatusEffect gp, out _);

        _buffsOn.Clear();
        foreach (StatusEffect se in player.GetSEMan().GetStatusEffects())
        {
            if (!BuffReminder.Watched(se, gp)) continue;

            // Buffs are keyed by name hash, so a re-applied effect maps to the same row and arming
            // flag.
            int hash = se.NameHash();
            _buffsOn.Add(hash);

            float left = se.GetRemaningTime();
            Row row = FindBuffRow(hash);

            // At or above ThresholdSeconds the buff re-arms. Below it, an armed buff shows or
            // revives its row once, and the row's time keeps counting until the buff ends.
            if (left >= cut)
            {
                _armedBuff[hash] = true;
                // It was showing and the player topped up before it lapsed: the
                // row ends here, on the same hold the lapsed case uses.
                if (row != null && row.EndedAt < 0) row.EndedAt = Time.time;
            }
            else
            {
                if (_armedBuff.TryGetValue(hash, out bool armed) && armed)
                {
                    _armedBuff[hash] = false;
                    // ShowBuff reuses an existing row, even one still fading after an earlier end,
                    // and resets EndedAt so it counts again.
                    row = ShowBuff(se, hash);
                    fired = true;
                }
                // Ended rows keep their last time; only live rows are updated.
                if (row != null && row.EndedAt < 0) SetBuffTime(row, left);
            }
        }

        // A buff that is gone ends its row at zero.
        foreach (Row row in _rows)
            if (row.Kind == Kind.Buff && row.EndedAt < 0 && !_buffsOn.Contains(row.Hash))
            {
                // The time is forced to 0:00 so the fading row reads as expired.
                row.EndedAt = Time.time;
                SetBuffTime(row, 0f);
            }

        // Forget the arming of buffs that are no longer on.
        if (_armedBuff.Count > _buffsOn.Count)
        {
            // Every watched buff that is on has an arming entry, so a larger count means some have
            // gone; the scan runs only then.
            _buffsGone.Clear();
            foreach (int hash in _armedBuff.Keys)
                if (!_buffsOn.Contains(hash)) _buffsGone.Add(hash);
            foreach (int hash in _buffsGone) _armedBuff.Remove(hash);
        }
    }

    private Row FindBuffRow(int hash)
    {
        foreach (Row r in _rows)
            if (r.Kind == Kind.Buff && r.Hash == hash) return r;
        return null;
    }

    private Row ShowBuff(StatusEffect se, int hash)
    {
        // Creates a row with a _buff key only when none exists for this hash.
        Row row = FindBuffRow(hash) ?? NewRow(BuffKey(hash), Kind.Buff);
        row.Hash = hash;
        row.EndedAt = -1f;
        row.ShownAt = Time.time;
        // -1 makes the SetBuffTime call below write the text even when the second is unchanged.
        row.ShownSecs = -1;

        row.Icon.sprite = se.m_icon;
        row.Icon.enabled = row.Icon.sprite != null;
        // Falls back to the object's own name when the effect has no display name, and localizes
        // only when a Localization instance exists.
        row.Name.text = string.IsNullOrEmpty(se.m_name) ? se.name
            : Localization.instance != null ? Localization.instance.Localize(se.m_name) : se.m_name;
        row.Time.color = Warn;
        SetBuffTime(row, se.GetRemaningTime());
        Relayout();
        return row;
    }

    private void SetBuffTime(Row row, float seconds)
    {
        // Rounds up and clamps at zero, so 12.3 s shows 0:13 and a negative remainder shows 0:00.
        // The text is rewritten only when the whole second changes.
        int whole = Mathf.Max(0, Mathf.CeilToInt(seconds));
        if (whole == row.ShownSecs) return;
        row.ShownSecs = whole;
        row.Time.text = TimeText(whole);
    }

    private void CheckNoFood(Player player, List<Player.Food> foods, ref bool fired)
    {
        // GetFoods returns only filled slots, so an empty slot has no entry of
        // its own: the count is what tells the two apart.
        bool slotsShort = FoodCallout.NoFoodWhen.Value == FoodCallout.EmptyWhen.AnySlotEmpty
            ? foods.Count < 3 : foods.Count == 0;

        // A different Player object restarts the delay and clears an earlier dismissal.
        if (player != _noFoodPlayer)
        {
            _noFoodPlayer = player;
            _playerSince = Time.time;
            _noFoodDismissed = false;
        }
        // A dismissal lasts only while the slots stay short; once they fill, the row can return
        // the next time they empty.
        if (!slotsShort) _noFoodDismissed = false;

        Row row = _rows.Find(r => r.Key == NoFoodKey);

        string dismiss = FoodCallout.DismissButtonName();
        // The keyboard key counts only when bound; the gamepad button counts only when
        // DismissButtonName returns a name.
        bool pressed = (FoodCallout.DismissKey.Value.MainKey != KeyCode.None && FoodCallout.DismissKey.Value.IsDown())
            || (dismiss != null && ZInput.GetButtonDown(dismiss));
        // Only a visible row can be dismissed, and not while the console, chat, a text input or
        // the settings window has focus.
        if (row != null && _group.alpha > 0f && pressed && !TextFocus()) _noFoodDismissed = true;

        // Any reason to hide removes the row at once rather than fading it.
        if (!FoodCallout.NoFood.Value || !slotsShort || _noFoodDismissed ||
            Time.time - _playerSince < NoFoodDelaySeconds || player.InIntro() || player.IsDead())
        {
            if (row != null) RemoveRows(r => r.Key == NoFoodKey);
            return;
        }

        // With two foods eaten, the slot-empty text gets 2/3.
        string name = foods.Count == 0
            ? L10n.T("food_none")
            : L10n.T("food_slot_empty", $"{foods.Count}/3");

        if (row == null)
        {
            row = NewRow(NoFoodKey, Kind.NoFood);
            row.Persistent = true;           // held until the cause goes
            // NewRow already ran Relayout before Persistent was set, so this second call moves the
            // row to the top.
            Relayout();
            row.Icon.sprite = _forkSprite;
            row.Icon.enabled = _forkSprite != null;
            row.Time.color = Muted;
            // The chime fires only when the row is created, not when its text refreshes.
            fired = true;
        }

        string hint = DismissHint();
        // Relayout runs only on a text change, since it measures every row.
        if (row.Name.text != name || row.Time.text != hint)
        {
            row.Name.text = name;
            row.Time.text = hint;
            Relayout();
        }
    }

    private string DismissHint()
    {
        // On gamepad the button label is shown; on keyboard it is the bound key, or nothing when
        // unbound, which leaves the hint empty.
        string label = ZInput.IsGamepadActive()
            ? FoodCallout.DismissButtonLabel()
            : FoodCallout.DismissKey.Value.MainKey == KeyCode.None ? null : FoodCallout.DismissKey.Value.ToString();
        return string.IsNullOrEmpty(label) ? "" : $"<size=75%>{L10n.T("dismiss_hint", label)}</size>";
    }

    private static bool TextFocus()
    {
        return Console.IsVisible() || TextInput.IsVisible() ||
               (Chat.instance != null && Chat.instance.HasFocus()) || SettingsWindow.IsOpen;
    }

    private static string FoodName(Player.Food food)
    {
        string raw = food.m_item.m_shared.m_name;
        return Localization.instance == null ? raw : Localization.instance.Localize(raw);
    }

    private string TimeText(float seconds)
    {
        // Rounds up so a countdown reaches 0:00 only at its end; for example, 61.2 s becomes 62
        // and shows 1:02.
        int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
        // Mono figures, so a second changing never nudges the whole toast.
        return $"<mspace=0.6em>{total / 60}:{total % 60:00}</mspace>";
    }

    private void Show(Player.Food food, Kind kind)
    {
        string key = food.m_item.m_shared.m_name;
        // Reuses any non-persistent row with this key, so a final-minute or can-eat toast replaces
        // an earlier one for the same food in place and restarts its fade.
        Row row = _rows.Find(r => r.Key == key && !r.Persistent);
        if (row == null) row = NewRow(key, kind);

        // Kind is overwritten so a reused row takes the new colour and wording.
        row.Kind = kind;
        row.ShownAt = Time.time;
        row.Icon.sprite = food.m_item.GetIcon();
        row.Icon.enabled = row.Icon.sprite != null;
        string name = FoodName(food);
        // Same line, smaller and greyed, so the two toasts read alike.
        if (kind == Kind.CanEat) name += $" <size=80%><color=#{HudKit.Hex(Muted)}>{L10n.T("food_can_eat")}</color></size>";
        row.Name.text = name;
        row.Time.color = kind == Kind.CanEat ? Ready : Warn;
        row.Time.text = TimeText(food.m_time);
        Relayout();
    }

    // Preview rows are just as permanent as the no-food toast.
    private void SampleRow(string key, string name, string time, Color timeColor, Sprite icon)
    {
        // Each call makes a new row; Preview removes the old samples first, so the keys stay
        // unique.
        Row row = NewRow(key, Kind.Sample);
        row.Icon.sprite = icon;
        row.Icon.enabled = icon != null;
        row.Name.text = name;
        row.Time.text = time;
        row.Time.color = timeColor;
        Relayout();
    }

    private Row NewRow(string key, Kind kind)
    {
        // Rows span the panel width from the top anchors; Relayout sets their vertical offsets.
        GameObject obj = new("row", typeof(RectTransform), typeof(CanvasGroup));
        obj.transform.SetParent(transform, false);
        RectTransform rt = (RectTransform)obj.transform;
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);

        Image icon = HudKit.NewImage("icon", obj.transform, Color.white);
        icon.preserveAspect = true;
        RectTransform it = icon.rectTransform;
        it.anchorMin = it.anchorMax = new Vector2(0f, 0.5f);
        it.pivot = new Vector2(0f, 0.5f);
        it.sizeDelta = new Vector2(26f, 26f);
        it.anchoredPosition = Vector2.zero;

        TMP_Text name = NewText(obj.transform, "name", TextAlignmentOptions.MidlineLeft, Parchment);
        name.overflowMode = TextOverflowModes.Ellipsis;
        // The name column starts after the 26-unit icon plus a gap; Relayout resets its right edge
        // to clear the time column.
        name.rectTransform.offsetMin = new Vector2(32f, 0f);
        name.rectTransform.offsetMax = new Vector2(-98f, 0f);

        // The countdown sits right-aligned in its own column.
        TMP_Text time = NewText(obj.transform, "time", TextAlignmentOptions.MidlineRight, Warn);
        RectTransform tr = time.rectTransform;
        tr.anchorMin = new Vector2(1f, 0f);
        tr.anchorMax = new Vector2(1f, 1f);
        tr.pivot = new Vector2(1f, 0.5f);
        tr.sizeDelta = new Vector2(TimeWidth, 0f);
        tr.anchoredPosition = new Vector2(-2f, 0f);

        Row row = new()
        {
            Key = key, Kind = kind, Root = obj, Rect = rt,
            Group = obj.GetComponent<CanvasGroup>(),
            Icon = icon, Name = name, Time = time, ShownAt = Time.time
        };
        _rows.Add(row);
        Relayout();         // screen order
        return row;
    }

    // Held rows first, then the others in the order they came.
    private void Relayout()
    {
        // FindAll keeps list order, so persistent rows lead and the rest stay in arrival order.
        List<Row> ordered = _rows.FindAll(r => r.Persistent);
        ordered.AddRange(_rows.FindAll(r => !r.Persistent));
        _rows.Clear();
        _rows.AddRange(ordered);

        // The widest time fixes the column, so the times stay in line.
        float timew = TimeWidth;
        float named = 0f;
        foreach (Row r in _rows)
        {
            // The time column is the widest measured time plus 4, but never less than TimeWidth.
            timew = Mathf.Max(timew, Mathf.Ceil(r.Time.GetPreferredValues(r.Time.text).x) + 4f);
            named = Mathf.Max(named, Mathf.Ceil(r.Name.GetPreferredValues(r.Name.text).x));
        }
        // The panel hugs the content, up to a ceiling for a very long name.
        float fit = Mathf.Clamp(44f + named + Pad + timew + 2f, Width, MaxWidth);
        for (int i = 0; i < _rows.Count; i++)
        {
            Row r = _rows[i];
            RectTransform rt = r.Rect;
            // Row i spans from Pad + i*RowHeight to Pad + (i+1)*RowHeight below the panel top; row
            // 1 spans 36 to 66.
            rt.offsetMin = new Vector2(Pad, -Pad - RowHeight * (i + 1));
            rt.offsetMax = new Vector2(-Pad, -Pad - RowHeight * i);
            r.Time.rectTransform.sizeDelta = new Vector2(timew, 0f);
            r.Name.rectTransform.offsetMax = new Vector2(-(timew + Pad), 0f);
        }
        // The height keeps room for at least one row even when empty; three rows give 30*3 + 12 =
        // 102.
        _rect.sizeDelta = new Vector2(fit, RowHeight * Mathf.Max(1, _rows.Count) + 2f * Pad);
    }

    private void RemoveRows(System.Predicate<Row> match)
    {
        // Walks backward for RemoveAt, and skips destroying a Root that is already gone.
        for (int i = _rows.Count - 1; i >= 0; i--)
            if (match(_rows[i]))
            {
                if (_rows[i].Root != null) Destroy(_rows[i].Root);
                _rows.RemoveAt(i);
            }
        Relayout();
    }

    // One established label style for the whole HUD - see HudKit.NewText.
    private TMP_Text NewText(Transform parent, string name, TextAlignmentOptions align, Color color)
        => HudKit.NewText(_textTemplate, parent, name, align, color, 18f);

    // At the configured anchor, moved down below the event bar when the two
    // overlap. Only the Y moves.
    private void Place()
    {
        // Anchor min and max are the same point, so the panel keeps its own size with its top
        // centre there.
        Vector2 a = new(FoodCallout.AnchorX.Value, FoodCallout.AnchorY.Value);
        _rect.anchorMin = a;
        _rect.anchorMax = a;
        _rect.anchoredPosition = Vector2.zero;

        Hud hud = Hud.instance;
        if (hud == null || hud.m_eventBar == null || !hud.m_eventBar.activeInHierarchy) return;

        ((RectTransform)hud.m_eventBar.transform).GetWorldCorners(_corners);
        float barBottom = _corners[0].y;
        float barTop = _corners[1].y;
        float barLeft = _corners[0].x;
        float barRight = _corners[2].x;
        // The same buffer is reused for the panel's own corners, so the bar values are read out
        // first.
        _rect.GetWorldCorners(_corners);
        float panelTop = _corners[1].y;
        float panelBottom = _corners[0].y;

        // Only when the bar really is on this spot, and when shifting helps.
        if (barLeft < _corners[2].x && barRight > _corners[0].x && barBottom < panelTop && panelBottom < barTop)
        {
            // Moves the panel down by the overlap plus a gap, in world units. The anchor is reset
            // on every call, so the shift never accumulates.
            float gap = 8f * _rect.lossyScale.y; // a small gap, at our scale
            Vector3 p = _rect.position;
            _rect.position = new Vector3(p.x, p.y - (panelTop - barBottom) - gap, p.z);
        }
    }

    // Borrowed from the food icons in the HUD's health panel, so it matches
    // the game's own look.
    private static Sprite FindForkSprite(Hud hud)
    {
        // Returns the first child whose name starts with foodicon in any case and that has a
        // sprite, or null, in which case rows hide their icon.
        if (hud.m_healthPanel == null) return null;
        foreach (Transform child in hud.m_healthPanel)
        {
            Image img = child.GetComponent<Image>();
            if (img != null && img.sprite != null && child.name.ToLowerInvariant().StartsWith("foodicon")) return img.sprite;
        }
        return null;
    }

    private void PlayChime()
    {
        // Plays nothing when no AudioSource exists; the clip is built on first use and kept for
        // the session.
        if (_audio == null) return;
        if (_chime == null) _chime = BuildChime();
        _audio.PlayOneShot(_chime, General.Vol(FoodCallout.SoundVolume.Value));
    }

    private void PlayBuffChime()
    {
        if (_audio == null) return;
        if (_buffChime == null) _buffChime = BuffReminder.BuildChime();
        _audio.PlayOneShot(_buffChime, General.Vol(BuffReminder.SoundVolume.Value));
    }

    // A short two-note chime, built once and cached.
    private static AudioClip BuildChime()
    {
        return HudKit.Tone("CyroTec_FoodChime", 0.42f, new HudKit.Note[]
        {
            new(659.25f, 0f, 0.3f, 9f),
            new(880f, 0.11f, 0.31f, 9f)
        });
    }
}
