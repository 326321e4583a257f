/*
 * Holds the boss recap's settings and the popup that shows a finished fight. A Harmony postfix on
 * the HUD's Update runs BossFights.Update every frame while the feature is on, then makes sure the
 * popup object exists. BossRecap.Show hands a finished recap to BossRecapHud.Show and refreshes
 * the stats window. BossRecapHud is a single hidden object under the HUD root, rebuilt from
 * scratch for each recap. It fades in to the configured opacity, stays until its timer runs out or
 * a preview ends, then fades out and deactivates itself. Sample builds a made-up fight for trying
 * out the look and placement settings.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features
{
    // The boss recap's settings and popup: BossFights measures, this shows.
    internal static class BossRecap
    {
        /// <summary>
        /// Set once by BindConfig and read everywhere else, so BindConfig must run before the HUD
        /// patch or the popup first reads them.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, Popup;
        internal static ConfigEntry<float> PopupSeconds, Size, Opacity, AnchorX, AnchorY;

        private const string Section = "Boss Recap";

        /// <summary>
        /// Each popup setting is tied through when to Popup, and Popup to Enabled. The ranges
        /// keep Size within 0.75 to 1.5, Opacity within 0.3 to 1, and both anchors within the
        /// screen's 0 to 1 span.
        /// </summary>
        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "After a boss fight, how much damage each player did and with what: weapons, arrows, " +
                "Epic Loot enchantments, fire and poison over time. Friends with this mod share their " +
                "numbers automatically. The full breakdown is in the stats window under Bosses.");
            Popup = config.Bind(Section, "Popup", true, ConfigText.Desc("A short summary on screen when the boss dies.",
                when: () => Enabled.Value, whenText: "Boss Recap is on"));
            PopupSeconds = config.Bind(Section, "PopupSeconds", 15f, ConfigText.Desc("How long the summary stays.",
                new AcceptableValueRange<float>(5f, 60f), step: 1f, when: () => Popup.Value, whenText: "Popup is on"));
            Size = config.Bind(Section, "Size", 1f, ConfigText.Desc("1 is the normal size.",
                new AcceptableValueRange<float>(0.75f, 1.5f), "Look", when: () => Popup.Value, whenText: "Popup is on", step: 0.05f));
            Opacity = config.Bind(Section, "Opacity", 0.95f, ConfigText.Desc("1 is solid; lower shows the game through it.",
                new AcceptableValueRange<float>(0.3f, 1f), "Look", when: () => Popup.Value, whenText: "Popup is on", step: 0.05f));
            AnchorX = config.Bind(Section, "AnchorX", 0.82f,
                ConfigText.Desc("Center of the summary. 0 is the left of the screen, 1 the right.",
                new AcceptableValueRange<float>(0f, 1f), "Placement", when: () => Popup.Value, whenText: "Popup is on", step: 0.01f));
            AnchorY = config.Bind(Section, "AnchorY", 0.55f,
                ConfigText.Desc("Center of the summary. 0 is the bottom of the screen, 1 the top.",
                new AcceptableValueRange<float>(0f, 1f), "Placement", when: () => Popup.Value, whenText: "Popup is on", step: 0.01f));
        }

        /// <summary>
        /// When Popup is off the popup is skipped, but the stats window is refreshed either way.
        /// update is passed through unchanged.
        /// </summary>
        internal static void Show(BossRecapData recap, bool update)
        {
            if (Popup.Value) BossRecapHud.Show(recap, update);
            StatsWindow.Refresh();
        }

        // A fight to audition the placement sliders with.
        internal static BossRecapData Sample()
        {
            // S derives a source's Total from its per-type amounts through Dmg.Sum. F adds each
            // source's type amounts and hit counts into the fighter. The local fighter ends with
            // 900, 640 and 1210 in slots 2, 3 and 0 and 38 + 22 = 60 hits; the other fighter ends
            // with 18 hits.
            static RecapSource S(string weapon, string ammo, int skill, float[] types, int hits) =>
                new RecapSource { Weapon = weapon, Ammo = ammo, Skill = skill, Types = types, Hits = hits, Total = Dmg.Sum(types) };
            static RecapFighter F(Who who, bool local, RecapSource[] sources)
            {
                RecapFighter f = new RecapFighter { Who = who, IsLocal = local };
                foreach (RecapSource s in sources)
                {
                    f.Sources.Add(s);
                    // The bound of Dmg.Count matches the arrays Mix builds, so every Types array
                    // passed in must hold at least that many entries.
                    for (int i = 0; i < Dmg.Count; i++) f.Types[i] += s.Types[i];
                    f.Hits += s.Hits;
                }
                f.Total = Dmg.Sum(f.Types);
                return f;
            }
            // Falls back to a fixed name when there is no local player.
            string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "You";
            BossRecapData data = new BossRecapData
            {
                Name = "$enemy_bonemass", Prefab = "Bonemass", MaxHealth = 5000f,
                Seconds = 192f, When = DateTime.Now,
                Fighters =
                {
                    F(Who.Player(name), true, new[]
                    {
                        S("BowFineWood", "ArrowFire", 8, Mix((Dmg.Pierce, 900f), (Dmg.Fire, 640f)), 38),
                        S("MaceIron", "", 3, Mix((Dmg.Blunt, 1210f)), 22),
                    }),
                    F(Who.Player("Astrid"), false, new[]
                    {
                        S("SledgeIron", "", 3, Mix((Dmg.Blunt, 1650f), (Dmg.Lightning, 120f)), 18),
                        S("", "", 0, Mix((Dmg.Fire, 480f)), 0),
                    }),
                },
            };
            // Total is recomputed from the fighters rather than written by hand, so it always
            // equals the sum of their Totals.
            data.Total = 0f;
            foreach (RecapFighter f in data.Fighters) data.Total += f.Total;
            return data;
        }

        /// <summary>
        /// Returns an 11-slot array that is zero except for the given (type, amount) pairs. Mix((0,
        /// 1650f), (5, 120f)) fills slots 0 and 5 only. A repeated type keeps its last amount, and
        /// a type outside 0 to 10 throws.
        /// </summary>
        internal static float[] Mix(params (int, float)[] parts)
        {
            float[] t = new float[Dmg.Count];
            foreach ((int type, float amount) in parts) t[type] = amount;
            return t;
        }

        /// <summary>
        /// Runs as a postfix, once per HUD frame after the game's own update. A failure in
        /// BossFights is caught and logged, so the HUD keeps updating and Ensure still runs.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "Update")]
        private static class Tick
        {
            private static void Postfix()
            {
                // With the feature off, neither tracking nor popup creation happens. A popup that
                // already exists keeps running its own Update.
                if (!Enabled.Value) return;
                try { BossFights.Update(); }
                catch (Exception e) { Plugin.Log.LogError($"Boss recap: {e}"); }
                BossRecapHud.Ensure();
            }
        }
    }

    /// <summary>
    /// Ensure creates this object, Show and Preview fill it, and its own Update fades, scales,
    /// places and finally hides it.
    /// </summary>
    internal class BossRecapHud : MonoBehaviour
    {
    // Height varies; the body sizes to fit.
    private const float Width = 460f;

    /// <summary>
    /// Static and never cleared. After any failure, Ensure builds nothing more and Preview does
    /// nothing for the rest of the session.
    /// </summary>
    private static readonly HudKit.FailFlag _failed = new HudKit.FailFlag();
    /// <summary>
    /// Only one popup exists at a time. OnDestroy clears this reference, so a later Ensure can
    /// build a fresh one.
    /// </summary>
    private static BossRecapHud _instance;

    private RectTransform _rect;
    private CanvasGroup _group;
    private RectTransform _body;
    private BossRecapData _data;
    /// <summary>
    /// Measured in unscaled time, so the countdown keeps running while game time is paused or
    /// slowed. 0 means the timer has already ended.
    /// </summary>
    private float _until;
    /// <summary>
    /// While set, the popup stays shown whatever _until says.
    /// </summary>
    private bool _previewing;

    internal static void Ensure()
    {
        if (_instance != null || _failed.IsSet) return;
        Hud hud = Hud.instance;
        // Ensure is called every frame, so if the HUD root, the local player or the stats art is
        // still missing it simply tries again on a later frame.
        if (hud == null || hud.m_rootObject == null || Player.m_localPlayer == null || StatsUi.GetArt() == null) return;
        try
        {
            GameObject go = new GameObject("CyroTec_BossRecap",
                typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(hud.m_rootObject.transform, false);
            _instance = go.AddComponent<BossRecapHud>();
            _instance._rect = (RectTransform)go.transform;
            _instance._rect.pivot = new Vector2(0.5f, 0.5f);
            _instance._group = go.GetComponent<CanvasGroup>();
            // Starts transparent, inactive and ignoring raycasts, so it never catches the player's
            // clicks. Build activates it, and Update fades it in.
            _instance._group.alpha = 0f;
            _instance._group.blocksRaycasts = false;
            _instance._group.interactable = false;
            go.SetActive(false);
        }
        catch (Exception e)
        {
            // After one failed build, the popup stays off for the session instead of retrying
            // every frame.
            _failed.Set();
            Plugin.Log.LogError($"Boss recap popup disabled for this session: {e}");
        }
    }

    private void OnDestroy() { if (_instance == this) _instance = null; }

    // update refreshes a popup that is still up without restarting its timer.
    internal static void Show(BossRecapData recap, bool update)
    {
        Ensure();
        BossRecapHud h = _instance;
        if (h == null || _failed.IsSet) return;
        // A refresh is dropped when no popup is up. Update clears _data and deactivates the object
        // once the fade-out ends, so a late update never brings back a recap that has already
        // gone.
        if (update && (h._data == null || !h.gameObject.activeSelf)) return;
        // Clearing _previewing first lets a real recap replace the sample and then follow its own
        // timer. Only a fresh show sets the timer: with PopupSeconds 15 at unscaled time 100, the
        // popup stays until 115 and then fades out.
        try { h._previewing = false; h.Build(recap); if (!update) h._until = Time.unscaledTime + BossRecap.PopupSeconds.Value; }
        catch (Exception e) { _failed.Set(); Plugin.Log.LogError($"Boss recap popup: {e}"); }
    }

    /// <summary>
    /// Repeating the current state does nothing. Turning the preview off sets the timer to 0, which
    /// fades out whatever is showing.
    /// </summary>
    internal static void Preview(bool on)
    {
        BossRecapHud h = _instance;
        if (h == null || _failed.IsSet || h._previewing == on) return;
        h._previewing = on;
        if (on) h.Build(BossRecap.Sample());
        else h._until = 0f;
    }

    /// <summary>
    /// Builds a new body each time, so no rows from an earlier recap remain. RecapView.Boss returns
    /// the y below its last row, the hint line adds 22, and 20 px of padding on every side gives
    /// height = bottom + 40 at a fixed width of 460. For example, bottom 300 plus the hint gives
    /// 322, so the height is 362.
    /// </summary>
    private void Build(BossRecapData recap)
    {
        _data = recap;
        gameObject.SetActive(true);
        if (_body != null) Destroy(_body.gameObject);
        StatsUi.Art art = StatsUi.GetArt();
        _body = StatsUi.Rect("body", transform);

        Image frame = StatsUi.CopyOf(art.Frame, _body, Color.white);
        // CopyOf still returns an Image when there is no frame art; it is then tinted a dark,
        // slightly see-through colour.
        if (art.Frame == null) frame.color = new Color(0.08f, 0.06f, 0.04f, 0.92f);
        StatsUi.TopLeft(frame.rectTransform);

        RectTransform inner = StatsUi.Rect("inner", _body);
        float bottom = RecapView.Boss(art, inner, recap, 420f, true);
        // The hint appears only when StatsWindow.KeyLabel returns text. It is 20 px tall with a 2
        // px gap, set right-aligned below the recap.
        string key = StatsWindow.KeyLabel();
        if (!string.IsNullOrEmpty(key))
        {
            StatsUi.Text(art, inner, L10n.T("boss_hint", key), 0f, bottom, 420f, 20f, 14f, StatsUi.Faint, TextAlignmentOptions.MidlineRight, false);
            bottom += 22f;
        }
        StatsUi.Place(inner, 20f, 20f, 420f, bottom);

        float height = bottom + 40f;
        StatsUi.Place(frame.rectTransform, 0f, 0f, Width, height);
        // The body is centred on the root and has the same size, so the root's anchor, set in
        // Update, marks the popup's centre, as the AnchorX and AnchorY descriptions say.
        _body.anchorMin = _body.anchorMax = new Vector2(0.5f, 0.5f);
        _body.pivot = new Vector2(0.5f, 0.5f);
        _body.anchoredPosition = Vector2.zero;
        _body.sizeDelta = new Vector2(Width, height);
        _rect.sizeDelta = new Vector2(Width, height);
    }

    /// <summary>
    /// Alpha moves toward its target at 3 per unscaled second, so fading fully to an opacity of
    /// 0.95 takes about a third of a second. When HudKit.Allowed is false, the popup fades out
    /// without ending its timer.
    /// </summary>
    private void Update()
    {
        try
        {
            bool show = _previewing || Time.unscaledTime < _until;
            _group.alpha = Mathf.MoveTowards(_group.alpha, show && HudKit.Allowed ? BossRecap.Opacity.Value : 0f,
                Time.unscaledDeltaTime * 3f);
            // Clearing _data and deactivating only after the fade is complete is what lets Show
            // know that a later update has nothing to refresh.
            if (!show && _group.alpha <= 0.001f) { _data = null; gameObject.SetActive(false); return; }
            // Scale and anchors are applied again every frame, so slider changes show at once,
            // including during a preview.
            float scale = BossRecap.Size.Value;
            _rect.localScale = new Vector3(scale, scale, 1f);
            _rect.anchorMin = _rect.anchorMax = new Vector2(BossRecap.AnchorX.Value, BossRecap.AnchorY.Value);
            _rect.anchoredPosition = Vector2.zero;
        }
        catch (Exception e) { _failed.Set(); Plugin.Log.LogError($"Boss recap popup: {e}"); gameObject.SetActive(false); }
    }
    }
}
