/*
 * Records a summary of each fatal fight and shows it as a popup over the HUD. Record cuts the
 * latest fight out of the player's hit log and totals the damage per source. It puts the result at
 * the front of History and, when Popup is on, hands it to DeathRecapHud.Show. DeathRecapHud is
 * created on demand from a Hud.Update postfix and rebuilds its body for each recap. Its own Update
 * fades it in after a short delay, keeps it up while dead and for AfterRespawn seconds after, then
 * fades it out and deactivates it. An exception in the popup sets a shared fail flag, which stops
 * Ensure from creating it and Preview from running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyroTec.Features;

internal static class DeathRecap
{
    // The last few deaths, newest first.
    internal static readonly List<DeathRecapData> History = new();

    internal static ConfigEntry<bool> Enabled = null!, Popup = null!;
    internal static ConfigEntry<float> AfterRespawn = null!, Size = null!, Opacity = null!;

    private const string Section = "Death Recap";
    private const float Gap = 15f; // a pause longer than this starts a new fight
    /// <summary>
    /// Caps a fight at 90 seconds counted back from the last hit, however many short gaps chain
    /// together before that.
    /// </summary>
    private const float MaxSeconds = 90f;

    /// <summary>
    /// Enabled and Popup are bound before the entries whose lambdas read them. The ranges hold
    /// AfterRespawn to 0–30 seconds, Size to 0.75–1.5 and Opacity to 0.3–1.
    /// </summary>
    internal static void BindConfig(ConfigFile config)
    {
        Enabled = config.Bind(Section, "Enabled", true,
            "Keep a recap of what killed you: every source of damage in the fight, the killing blow and the damage types. Shown in the stats window under Deaths.");
        Popup = config.Bind(Section, "Popup", true,
            ConfigText.Desc("Show the recap on the death screen.", null, null, () => Enabled.Value, "Death Recap is on"));
        AfterRespawn = config.Bind(Section, "AfterRespawn", 6f,
            ConfigText.Desc("Seconds the recap stays up after you respawn.", new AcceptableValueRange<float>(0f, 30f), null, () => Popup.Value, "Popup is on", 1f));
        Size = config.Bind(Section, "Size", 1f,
            ConfigText.Desc("1 is the normal size.", new AcceptableValueRange<float>(0.75f, 1.5f), "Look", () => Popup.Value, "Popup is on", 0.05f));
        Opacity = config.Bind(Section, "Opacity", 0.95f,
            ConfigText.Desc("1 is solid; lower shows the game through it.", new AcceptableValueRange<float>(0.3f, 1f), "Look", () => Popup.Value, "Popup is on", 0.05f));
    }

    // Called once the player is dead. The fight is every hit since the last calm stretch.
    internal static void Record(List<HitEvent> events, float maxHealth)
    {
        // An empty log records nothing and shows no popup.
        if (events.Count == 0) return;
        // Walks back from the newest event while each step back is at most Gap seconds and stays
        // within MaxSeconds of the end. This relies on events being in time order. For hits at 0,
        // 20, 25 and 30 seconds, start moves from index 3 to 1 and stops, because 20 − 0 is more
        // than 15.
        int start = events.Count - 1;
        float end = events[start].Time;
        while (start > 0 && events[start].Time - events[start - 1].Time <= Gap
               && end - events[start - 1].Time <= MaxSeconds) start--;
        var fight = events.GetRange(start, events.Count - start);

        // Every event landing within a millisecond of the last one counts as the killing blow. For
        // a hit and a burn tick that land together, KillingBlow adds both, while Killer is the
        // source of the larger. The list is never empty, since it holds the last event.
        var blow = fight.Where(e => e.Time >= end - 0.001f).ToList();
        var top = blow.OrderByDescending(e => e.Amount).First();
        var rows = new Dictionary<string, DeathRecapData.Row>();
        foreach (var e in fight)
        {
            // Rows are keyed by Who.Key, so events with equal keys merge into one row that keeps
            // the Who of the first.
            if (!rows.TryGetValue(e.Who.Key, out var row)) rows[e.Who.Key] = row = new DeathRecapData.Row { Who = e.Who };
            row.Taken += e.Amount;
            // Eleven damage-type slots, the same length as the arrays cv builds.
            for (int i = 0; i < 11; i++) row.Types[i] += e.Types[i];
            // Damage-over-time ticks are only counted. Direct hits also add their raw damage and
            // blocked count, which feed Stopped below.
            if (e.Dot) row.Ticks++;
            else
            {
                row.Hits++;
                row.Raw += e.Raw;
                if (e.Blocked) row.Blocked++;
            }
        }

        // Seconds runs from the first to the last event of the fight, so a single hit gives 0.
        // Rows are ordered with the source that dealt the most first.
        var data = new DeathRecapData
        {
            When = DateTime.Now,
            Killer = top.Who,
            KillingBlow = blow.Sum(e => e.Amount),
            Overkill = blow.Sum(e => e.Overkill),
            KillingTypes = top.Types,
            MaxHealth = maxHealth,
            Seconds = Mathf.Max(0f, end - fight[0].Time),
            Rows = rows.Values.OrderByDescending(r => r.Taken).ToList(),
        };
        data.Taken = data.Rows.Sum(r => r.Taken);
        // Raw damage of the direct hits that never reached health.
        float direct = fight.Where(e => !e.Dot).Sum(e => e.Amount);
        // For example, 300 raw from direct hits of which 120 reached health gives Stopped = 180.
        // It is floored at 0 if amounts exceed raw.
        data.Stopped = Mathf.Max(0f, data.Rows.Sum(r => r.Raw) - direct);

        History.Insert(0, data);
        // Keeps only the five newest recaps.
        if (History.Count > 5) History.RemoveRange(5, History.Count - 5);
        // Record itself doesn't check Enabled; only Popup decides whether the popup shows.
        if (Popup.Value) DeathRecapHud.Show(data);
    }

    // A plausible example, for the config preview and the popup design.
    internal static DeathRecapData Sample()
    {
        // The figures agree with each other: the row totals 172 + 58 + 21 add up to the Taken of
        // 251.
        var troll = new Who { Key = "c:Troll:2", Name = "$enemy_troll", Prefab = "Troll", Level = 2 };
        var add = new Who { Key = "c:GoblinShaman:1", Name = "$enemy_goblinshaman", Prefab = "GoblinShaman", Level = 1 };
        var fire = Who.World(HitData.HitType.Burning);
        var data = new DeathRecapData
        {
            When = DateTime.Now,
            Killer = troll,
            KillingBlow = 86f,
            KillingTypes = cv((0, 86f)),
            Overkill = 31f,
            MaxHealth = 140f,
            Seconds = 14f,
            Stopped = 212f,
        };
        data.Rows.Add(new DeathRecapData.Row { Who = troll, Taken = 172f, Hits = 3, Types = cv((0, 172f)) });
        data.Rows.Add(new DeathRecapData.Row { Who = add, Taken = 58f, Hits = 2, Types = cv((3, 40f), (0, 18f)) });
        data.Rows.Add(new DeathRecapData.Row { Who = fire, Taken = 21f, Ticks = 6, Types = cv((3, 21f)) });
        data.Taken = 251f;
        return data;
    }

    /// <summary>
    /// Builds an 11-slot damage-type array from (slot, damage) pairs. Each slot must be 0 to 10,
    /// unnamed slots stay 0, and a repeated slot keeps the last value.
    /// </summary>
    internal static float[] cv(params (int type, float dmg)[] parts)
    {
        var a = new float[11];
        foreach (var p in parts) a[p.type] = p.dmg;
        return a;
    }

    /// <summary>
    /// Runs after every Hud.Update. Once the popup exists or the fail flag is set, Ensure returns
    /// at once.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "Update")]
    private static class EnsureOnHud
    {
        private static void Postfix() { if (Enabled.Value) DeathRecapHud.Ensure(); }
    }
}

internal class DeathRecapHud : MonoBehaviour
{
    // The popup: what killed you, with the damage types. It stays up for a while
    // after the player has respawned.
    private const float Width = 470f;

    /// <summary>
    /// The single popup. OnDestroy clears it so the next Ensure can build a new one.
    /// </summary>
    private static DeathRecapHud? _instance;
    private static readonly HudKit.FailFlag _failed = new();
    private RectTransform? _rect;
    private CanvasGroup _group = null!;
    private RectTransform? _body;
    private DeathRecapData? _data;
    /// <summary>
    /// Unscaled time of the last Show or Preview change, used for the fade-in delay.
    /// </summary>
    private float _shownAt;
    /// <summary>
    /// −1 means no respawn has been seen yet for the current recap.
    /// </summary>
    private float _respawnedAt = -1f;
    private bool _previewing;

    internal static void Ensure()
    {
        if (_instance != null || _failed.IsSet) return;
        var hud = Hud.instance;
        // Returns quietly until the HUD, its loading screen and the stats art exist, so a later
        // frame tries again.
        if (hud == null || hud.m_loadingScreen == null || StatsUi.GetArt() == null) return;
        try
        {
            var go = new GameObject("CyroTec_DeathRecap", typeof(RectTransform), typeof(CanvasGroup));
            // Sits beside the loading screen under the same parent. Build later moves it to the
            // last sibling so it draws on top.
            go.transform.SetParent(hud.m_loadingScreen!.transform.parent, false);
            _instance = go.AddComponent<DeathRecapHud>();
            _instance._rect = (RectTransform)go.transform;
            _instance._rect.anchorMin = _instance._rect.anchorMax = new Vector2(0.5f, 0.5f);
            _instance._rect.pivot = new Vector2(0.5f, 1f);
            _instance._group = go.GetComponent<CanvasGroup>();
            // Starts invisible, inactive and ignoring clicks. Update fades it in.
            _instance._group.alpha = 0f;
            _instance._group.blocksRaycasts = false;
            _instance._group.interactable = false;
            go.SetActive(false);
        }
        catch (Exception e)
        {
            _failed.Set();
            Plugin.Log.LogError($"Death recap disabled for this session: {e}");
        }
    }

    private void OnDestroy() { if (_instance == this) _instance = null; }

    internal static void Show(DeathRecapData data)
    {
        Ensure();
        var hud = _instance;
        if (hud == null) return;
        try
        {
            hud._previewing = false;
            hud.Build(data);
            hud._shownAt = Time.unscaledTime;
            // Restarts the after-respawn countdown for the new recap.
            hud._respawnedAt = -1f;
        }
        catch (Exception e) { _failed.Set(); Plugin.Log.LogError($"Death recap: {e}"); }
    }

    // Config preview: keeps a sample up while the dialog is open.
    internal static void Preview(bool on)
    {
        var hud = _instance;
        // Does nothing when the popup is missing, has failed, or is already in the requested
        // state.
        if (hud == null || _failed.IsSet || hud._previewing == on) return;
        hud._previewing = on;
        if (on) hud.Build(DeathRecap.Sample());
        else hud._data = null;
        hud._shownAt = Time.unscaledTime;
    }

    private void Build(DeathRecapData data)
    {
        _data = data;
        gameObject.SetActive(true);
        transform.SetAsLastSibling();
        // Drops the previous body so repeated builds don't stack.
        if (_body != null) Destroy(_body.gameObject);
        var art = StatsUi.GetArt();
        _body = StatsUi.Rect("body", transform);
        var frame = StatsUi.CopyOf(art.Frame, _body, Color.white);
        // Without frame art, a dark translucent colour stands in as the background.
        if (art.Frame == null) frame.color = new Color(0.08f, 0.06f, 0.04f, 0.92f);
        StatsUi.TopLeft(frame.rectTransform);
        var inner = StatsUi.Rect("inner", _body);
        const float pad = 22f;
        // Inner width is 470 − 44 = 426.
        const float inw = Width - 2 * pad;
        // RecapView.Death lays out the recap and returns its height. The frame is that height plus
        // 22 padding above and below.
        float bottom = RecapView.Death(art, inner, data, inw, true);
        StatsUi.Place(inner, pad, pad, inw, bottom);
        float bodyH = bottom + 2 * pad;
        StatsUi.Place(frame.rectTransform, 0f, 0f, Width, bodyH);
        _body.anchorMin = _body.anchorMax = new Vector2(0.5f, 1f);
        _body.pivot = new Vector2(0.5f, 1f);
        _body.anchoredPosition = Vector2.zero;
        _body.sizeDelta = new Vector2(Width, bodyH);
        // Root and body share one size. With the pivot at the top, the popup grows downward from
        // its anchor.
        _rect!.sizeDelta = new Vector2(Width, bodyH);
    }

    private void Update()
    {
        try
        {
            bool show = _previewing;
            if (!show && _data != null)
            {
                var player = Player.m_localPlayer;
                // alive is true while there is no local player, the player is dead, or the game
                // waits for respawn.
                bool alive = player == null || player.IsDead() || (Game.instance != null && Game.instance.WaitingForRespawn());
                // Stamps the first frame after respawn once.
                if (!alive && _respawnedAt < 0f) _respawnedAt = Time.unscaledTime;
                // With AfterRespawn at 6 and a respawn at 100 s, the popup stays until 106 s.
                show = alive || Time.unscaledTime - _respawnedAt < DeathRecap.AfterRespawn.Value;
            }
            // Only when hidden and fully faded is the recap dropped and the object deactivated.
            if (!show && _group.alpha <= 0.001f)
            {
                _data = null;
                gameObject.SetActive(false);
                return;
            }
            // A real recap waits 1.2 seconds before fading in; a preview shows at once.
            bool arrived = _previewing || Time.unscaledTime - _shownAt > 1.2f;
            // Outside preview, the popup also fades out whenever HudKit.Allowed is false.
            float target = show && arrived && (HudKit.Allowed || _previewing) ? DeathRecap.Opacity.Value : 0f;
            // Alpha moves 2.5 per second of unscaled time, so reaching 0.95 from 0 takes about
            // 0.38 s.
            _group.alpha = Mathf.MoveTowards(_group.alpha, target, Time.unscaledDeltaTime * 2.5f);
            float s = DeathRecap.Size.Value;
            // Size and position are set every frame, so config changes apply while the popup is
            // up.
            _rect!.localScale = new Vector3(s, s, 1f);
            _rect.anchoredPosition = new Vector2(0f, -60f);
        }
        catch (Exception e) { _failed.Set(); Plugin.Log.LogError($"Death recap: {e}"); gameObject.SetActive(false); }
    }
}
