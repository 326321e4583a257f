/*
 * Builds a recap of the fight that ended in the player's death from a time-ordered list of hits,
 * keeps the newest ten, and shows it in a popup beside the loading screen. Record trims the hit
 * list back to the final encounter and folds it into one row per damage source. It then stores the
 * result in History and hands it to DeathRecapHud.Show. DeathRecapHud is a single object created
 * lazily from a HUD update patch; it is rebuilt for each death or preview and fades itself in and
 * out each frame, driven by death state, respawn time and the config values. An exception in the
 * popup sets a failure flag that stops it from being created again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CyroTec.Features;

// Death recap: every source of damage in the fight that killed you, the killing blow and its damage
// types, the overkill and what was stopped before it reached you. The last ten deaths are kept.
internal static class DeathRecap
{
    const string Section = "Death Recap";
    internal static ConfigEntry<bool> Enabled, Popup;
    internal static ConfigEntry<float> AfterRespawn, Size, Opacity;

    /// <summary>
    /// Newest first; Record inserts at index 0 and trims to ten entries.
    /// </summary>
    internal static readonly List<DeathRecapData> History = new();

    /// <summary>
    /// Must run before Record, the popup or the HUD patch reads these entries, since they are used
    /// without a null check. The lambdas passed to ConfigText.Desc read Enabled and Popup, tying
    /// each setting to the one it depends on.
    /// </summary>
    internal static void BindConfig(ConfigFile config)
    {
        Enabled = config.Bind(Section, "Enabled", true,
            "Keep a recap of what killed you: every source of damage in the fight, the killing blow and the damage types. Shown in the stats window under Deaths.");
        Popup = config.Bind(Section, "Popup", true, ConfigText.Desc("Show the recap on the death screen.", null, null,
            () => Enabled.Value, "Death Recap is on"));
        AfterRespawn = config.Bind(Section, "AfterRespawn", 6f,
            ConfigText.Desc("Seconds the recap stays up after you respawn.", new AcceptableValueRange<float>(0f, 30f), null, () => Popup.Value, "Popup is on", 1f));
        Size = config.Bind(Section, "Size", 1f, ConfigText.Desc("1 is the normal size.",
            new AcceptableValueRange<float>(.75f, 1.5f), "Look", () => Popup.Value, "Popup is on", 0.05f));
        Opacity = config.Bind(Section, "Opacity", 0.95f, ConfigText.Desc("1 is solid; lower shows the game through it.",
            new AcceptableValueRange<float>(0.3f, 1f), "Look", () => Popup.Value, "Popup is on", 0.05f));
    }

    // Hits within this many seconds are one encounter; a gap closes it.
    const float Gap = 15f;
    /// <summary>
    /// Upper bound on the whole encounter, measured back from the fatal hit, even when no single
    /// gap exceeds Gap.
    /// </summary>
    const float MaxSeconds = 90f;

    // Spreads (type, amount) pairs over an array indexed by damage type; unlisted types are zero.
    internal static float[] Mix((int type, float amount)[] parts)
    {
        // Eleven slots, one per damage type index, so a type outside 0 to 10 throws. A type listed
        // twice keeps its last amount, because the loop assigns rather than adds: (Dmg.Fire, 40)
        // then (Dmg.Fire, 10) leaves 10.
        float[] v = new float[Dmg.Count];
        foreach ((int type, float amount) in parts)
        {
            v[type] = amount;
        }

        return v;
    }

    /// <summary>
    /// Expects events in ascending Time with the fatal hit last, and each hit's Types array at
    /// least eleven long. An empty list records nothing.
    /// </summary>
    internal static void Record(List<HitEvent> events, float maxHealth)
    {
        if (events.Count == 0)
        {
            return;
        }

        // The bout ends with you. Walk back from the fatal hit until a gap or the time limit.
        int start = events.Count - 1;
        float end = events[start].Time;
        // Example: hits at 10, 30, 40 and 50. Stepping back from 50, the gaps of 10 and 10 are
        // within 15 and the span stays within 90. The 20 second gap from 10 to 30 stops the walk,
        // so the span is 30, 40, 50 and Seconds is 20.
        while (start > 0 &&
               events[start].Time - events[start - 1].Time <= Gap &&
               end - events[start - 1].Time <= MaxSeconds)
        {
            start--;
        }

        List<HitEvent> span = events.GetRange(start, events.Count - start);
        // All hits within a thousandth of a second of the last one count together as the killing
        // blow: their amounts and overkill are summed, while Killer and KillingTypes come from the
        // largest of them.
        List<HitEvent> last = span.Where(e => e.Time >= end - .001f).ToList();
        HitEvent killer = last.OrderByDescending(e => e.Amount).First();

        // Seconds runs from the first hit of the span to the fatal one, so a lone hit gives 0.
        DeathRecapData data = new()
        {
            When = DateTime.Now,
            Killer = killer.Who,
            KillingBlow = last.Sum(e => e.Amount),
            KillingTypes = killer.Types,
            Overkill = last.Sum(e => e.Overkill),
            MaxHealth = maxHealth,
            Seconds = Mathf.Max(0f, end - span[0].Time),
        };

        Dictionary<string, DeathRecapData.Row> rows = new();
        foreach (HitEvent e in span)
        {
            // Rows are keyed by Who.Key, so repeated hits from one source fold into a single row
            // that keeps the Who of its first hit.
            if (!rows.TryGetValue(e.Who.Key, out DeathRecapData.Row row))
            {
                rows[e.Who.Key] = row = new DeathRecapData.Row { Who = e.Who };
            }

            row.Taken += e.Amount;
            for (int t = 0; t < Dmg.Count; t++)
            {
                row.Types[t] += e.Types[t];
            }

            // Damage-over-time ticks are counted apart and add nothing to Raw or the block count.
            if (e.Dot)
            {
                row.Ticks++;
            }
            else
            {
                row.Hits++;
                row.Raw += e.Raw;
                if (e.Blocked)
                {
                    row.Blocked++;
                }
            }
        }

        data.Rows = rows.Values.OrderByDescending(r => r.Taken).ToList();
        data.Taken = data.Rows.Sum(r => r.Taken);

        // Everything that did not reach you. Only hits carry a pre mitigation number.
        float lands = span.Where(e => !e.Dot).Sum(e => e.Amount);
        // Example: hits whose Raw totals 300 but which landed 88 give Stopped 212. The floor keeps
        // it at zero when the landed amount exceeds the raw figures.
        data.Stopped = Mathf.Max(0f, data.Rows.Sum(r => r.Raw) - lands);

        // History is changed only between RecapStore.Sync and RecapStore.Save.
        RecapStore.Sync();
        History.Insert(0, data);
        if (History.Count > RecapStore.MaxDeaths)
        {
            History.RemoveRange(RecapStore.MaxDeaths, History.Count - RecapStore.MaxDeaths);
        }

        RecapStore.Save();
        // With Popup off, the death is still kept in History; only the popup is skipped.
        if (Popup.Value)
        {
            DeathRecapHud.Show(data);
        }
    }

    // A made-up fight for previewing the look.
    internal static DeathRecapData Sample()
    {
        // The numbers below are fixed by hand, not derived by Record.
        Who troll = new() { Key = "c:Troll:2", Name = "$enemy_troll", Prefab = "Troll", Level = 2 };
        Who shaman = new() { Key = "c:GoblinShaman:1", Name = "$enemy_goblinshaman", Prefab = "GoblinShaman", Level = 1 };
        Who pool = Who.World(HitData.HitType.Burning);

        // Rows uses a collection initializer, which adds to the list the new DeathRecapData
        // already holds instead of assigning a new list.
        DeathRecapData data = new()
        {
            When = DateTime.Now,
            Killer = troll, KillingBlow = 86f,
            KillingTypes = Mix(new (int, float)[] { (Dmg.Blunt, 86f) }),
            Overkill = 31f, MaxHealth = 140f, Seconds = 14f, Stopped = 212f,
            Rows =
            {
                new DeathRecapData.Row { Who = troll, Taken = 172f, Hits = 3, Types = Mix(new (int, float)[] { (Dmg.Blunt, 172f) }) },
                new DeathRecapData.Row { Who = shaman, Taken = 58f, Hits = 2, Types = Mix(new (int, float)[] { (Dmg.Fire, 40f), (Dmg.Blunt, 18f) }) },
                new DeathRecapData.Row { Who = pool, Taken = 21f, Ticks = 6, Types = Mix(new (int, float)[] { (Dmg.Fire, 21f) }) },
            },
        };

        // Set by hand because Record's sum over rows never runs here: 172 + 58 + 21 = 251.
        data.Taken = 251f;
        return data;
    }

    // The popup is created from the HUD's update, which runs whether or not the player is alive.
    [HarmonyPatch(typeof(Hud), "Update")]
    static class EnsureOnHud
    {
        /// <summary>
        /// Runs on every HUD frame; once the popup exists or has failed, Ensure returns at its
        /// first check.
        /// </summary>
        static void Postfix()
        {
            if (Enabled.Value)
            {
                DeathRecapHud.Ensure();
            }
        }
    }
}

// The popup on the death screen: the same recap the stats window opens when you click a death.
// Parented beside the loading screen, hidden until a death and faded in once it has settled.
internal class DeathRecapHud : MonoBehaviour
{
    /// <summary>
    /// The single popup; OnDestroy clears it so the next HUD update can create a new one.
    /// </summary>
    static DeathRecapHud _instance;
    /// <summary>
    /// Once set, Ensure and Preview stop touching the popup.
    /// </summary>
    static readonly HudKit.FailFlag _failed = new();
    const float Width = 470f;

    RectTransform _rect;
    CanvasGroup _group;
    RectTransform _body;
    DeathRecapData _data;
    float _shownAt;
    /// <summary>
    /// Stays -1 until Update first sees the player alive after a Show, which starts the
    /// AfterRespawn countdown.
    /// </summary>
    float _respawnedAt = -1f;
    bool _previewing;

    internal static void Ensure()
    {
        if (_instance != null || _failed.IsSet)
        {
            return;
        }

        Hud hud = Hud.instance;
        // Returns quietly until the HUD, its loading screen and the stats art all exist; the patch
        // retries every frame.
        if (hud == null || hud.m_loadingScreen == null || StatsUi.GetArt() == null)
        {
            return;
        }

        try
        {
            GameObject root = new("CyroTec_DeathRecap",
                typeof(RectTransform), typeof(CanvasGroup));
            // A sibling of the loading screen under the same parent; Build later moves it to the
            // last sibling so it draws on top.
            root.transform.SetParent(hud.m_loadingScreen.transform.parent, false);

            DeathRecapHud h = root.AddComponent<DeathRecapHud>();
            _instance = h;

            h._rect = (RectTransform)root.transform;
            // Anchored at the parent's centre with its pivot at the top middle, so the popup grows
            // downward from the offset that Update sets.
            h._rect.anchorMin = h._rect.anchorMax = new Vector2(0.5f, 0.5f);
            h._rect.pivot = new Vector2(0.5f, 1f);

            h._group = root.GetComponent<CanvasGroup>();
            // Starts invisible with raycasts and interaction off, so it never takes clicks, and
            // stays inactive until Build turns it on.
            h._group.alpha = 0f;
            h._group.blocksRaycasts = false;
            h._group.interactable = false;
            root.SetActive(false);
        }
        catch (Exception e)
        {
            _failed.Set();
            Plugin.Log.LogError($"Death recap disabled for this session: {e}");
        }
    }

    void OnDestroy()
    {
        // Only the registered instance clears the static, so destroying a stray copy leaves the
        // live one in place.
        if (_instance == this)
        {
            _instance = null;
        }
    }

    internal static void Show(DeathRecapData data)
    {
        // Calls Ensure first, so a death that comes before the patch has created the popup still
        // gets one when the HUD is ready.
        Ensure();
        DeathRecapHud h = _instance;
        if (h == null)
        {
            return;
        }

        try
        {
            h._previewing = false;
            h.Build(data);
            // Resetting both times restarts the 1.2 second settle delay and the respawn countdown
            // for this death.
            h._shownAt = Time.unscaledTime;
            h._respawnedAt = -1f;
        }
        catch (Exception e)
        {
            _failed.Set();
            Plugin.Log.LogError($"Death recap: {e}");
        }
    }

    internal static void Preview(bool on)
    {
        DeathRecapHud h = _instance;
        // A repeat call with the same state does nothing, so it can be called every frame.
        if (h == null || _failed.IsSet || h._previewing == on)
        {
            return;
        }

        h._previewing = on;
        if (on)
        {
            h.Build(DeathRecap.Sample());
        }
        else
        {
            // Turning the preview off clears the data but leaves the object active, so Update
            // fades it out before deactivating it.
            h._data = null;
        }

        h._shownAt = Time.unscaledTime;
    }

    void Build(DeathRecapData data)
    {
        _data = data;
        gameObject.SetActive(true);
        transform.SetAsLastSibling();

        // Each build replaces the whole body while the root and its CanvasGroup stay, so any fade
        // in progress carries on.
        if (_body != null)
        {
            Destroy(_body.gameObject);
        }

        StatsUi.Art art = StatsUi.GetArt();
        // Content width is 470 minus 22 of padding on each side, so 426.
        const float inner = Width - 44f;

        _body = StatsUi.Rect("body", transform);
        Image frame = StatsUi.CopyOf(art.Frame, _body, Color.white);
        if (art.Frame == null)
        {
            frame.color = new Color(0.08f, 0.06f, 0.04f, 0.92f);
        }

        StatsUi.TopLeft(frame.rectTransform);

        RectTransform rec = StatsUi.Rect("inner", _body);
        // No history link here: the stats window is how you read the past.
        float recH = RecapView.Death(art, rec, data, inner, true, null);
        StatsUi.Place(rec, 22f, 22f, inner, recH);

        // Example: content 300 tall gives a frame 344 tall, with 22 of padding above and below.
        float h = recH + 44f;
        StatsUi.Place(frame.rectTransform, 0f, 0f, Width, h);

        _body.anchorMin = _body.anchorMax = new Vector2(0.5f, 1f);
        _body.pivot = new Vector2(0.5f, 1f);
        _body.anchoredPosition = Vector2.zero;
        _body.sizeDelta = new Vector2(Width, h);
        _rect.sizeDelta = new Vector2(Width, h);
    }

    void Update()
    {
        try
        {
            bool show = _previewing;
            if (!show && _data != null)
            {
                Player p = Player.m_localPlayer;
                // Counts as dead when there is no local player or the game is waiting on a
                // respawn, not only when the player reports dead.
                bool dead = p == null || p.IsDead() || (Game.instance != null && Game.instance.WaitingForRespawn());
                // The first alive frame after Show stamps the respawn time once; later frames
                // leave it alone.
                if (!dead && _respawnedAt < 0f)
                {
                    _respawnedAt = Time.unscaledTime;
                }

                // Example with AfterRespawn at 6: if the player is first seen alive at 100, the
                // popup stays up until 106.
                show = dead || Time.unscaledTime - _respawnedAt < DeathRecap.AfterRespawn.Value;
            }

            // Hiding waits for the fade to reach zero, then drops the data and deactivates the
            // object, so Update stops running until the next Build.
            if (!show && _group.alpha <= 0.001f)
            {
                _data = null;
                gameObject.SetActive(false);
                return;
            }

            // A real recap waits 1.2 seconds after Show before fading in; a preview fades in at
            // once.
            bool settled = _previewing || Time.unscaledTime - _shownAt > 1.2f;
            float target = show && settled && (HudKit.Allowed || _previewing) ? DeathRecap.Opacity.Value : 0f;
            // Moves 2.5 alpha per unscaled second, so going from zero to 0.95 takes about 0.38
            // seconds, and game time scaling does not slow it.
            _group.alpha = Mathf.MoveTowards(_group.alpha, target, Time.unscaledDeltaTime * 2.5f);

            float s = DeathRecap.Size.Value;
            _rect.localScale = new Vector3(s, s, 1f);
            // Scale and position are reapplied every frame so config changes show at once; scaling
            // about the top pivot keeps the top edge 60 units below the parent's centre.
            _rect.anchoredPosition = new Vector2(0f, -60f);
        }
        catch (Exception e)
        {
            // Any error sets the failure flag and hides the popup, which also stops its Update.
            _failed.Set();
            Plugin.Log.LogError($"Death recap: {e}");
            gameObject.SetActive(false);
        }
    }
}
