/*
 * Records and shows what each player did to a boss fight. BossRecap binds the settings, and after
 * every Hud.Update its patch advances BossFights and makes sure the popup exists. Show then sends
 * a finished recap to the popup, if Popup is on, and always refreshes the stats window.
 * BossRecapHud is a single panel created under the HUD root once the HUD, the local player and the
 * stats art all exist. It rebuilds its contents for each recap and fades its CanvasGroup toward
 * Opacity until its timer runs out. A shared fail flag stops it for the rest of the session after
 * any exception.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using CyroTec.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features
{
    /// <summary>
    /// What each player did to a boss fight: total damage, and how much of it
    /// came from each weapon, arrow and damage type.
    /// </summary>
    internal static class BossRecap
    {
        /// <summary>
        /// Enabled gates the whole per-frame tick; Popup only decides whether Show builds the
        /// popup, so with Popup off a recap still reaches the stats window.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, Popup;
        internal static ConfigEntry<float> PopupSeconds, Size, Opacity, AnchorX, AnchorY;

        private const string Section = "Boss Recap";

        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "After a boss fight, how much damage each player did and with what: weapons, arrows, Epic Loot " +
                "enchantments, fire and poison over time. Friends with this mod share their numbers automatically. " +
                "The full breakdown is in the stats window under Bosses.");
            // The delegate and its label hand ConfigText the condition this setting depends on,
            // here Boss Recap being on.
            Popup = config.Bind(Section, "Popup", true, ConfigText.Desc("A short summary on screen when the boss dies.",
                null, null, () => Enabled.Value, "Boss Recap is on"));
            // Kept between 5 and 60 seconds in steps of 1, and read only when a fresh recap starts
            // the timer.
            PopupSeconds = config.Bind(Section, "PopupSeconds", 15f, ConfigText.Desc("How long the summary stays.",
                new AcceptableValueRange<float>(5f, 60f), null, () => Popup.Value, "Popup is on", 1f));

            Size = config.Bind(Section, "Size", 1f, ConfigText.Desc("1 is the normal size.", new AcceptableValueRange<float>(0.75f, 1.5f), "Look",
                () => Popup.Value, "Popup is on", 0.05f));
            Opacity = config.Bind(Section, "Opacity", 0.95f, ConfigText.Desc("1 is solid; lower shows the game through it.",
                new AcceptableValueRange<float>(0.3f, 1f), "Look", () => Popup.Value, "Popup is on", 0.05f));
            AnchorX = config.Bind(Section, "AnchorX", 0.82f, ConfigText.Desc("Center of the summary. 0 is the left of the screen, 1 the right.",
                new AcceptableValueRange<float>(0f, 1f), "Placement", () => Popup.Value, "Popup is on", 0.01f));
            AnchorY = config.Bind(Section, "AnchorY", 0.55f, ConfigText.Desc("Center of the summary. 0 is the bottom of the screen, 1 the top.",
                new AcceptableValueRange<float>(0f, 1f), "Placement", () => Popup.Value, "Popup is on", 0.01f));
        }

        /// <summary>The popup unless asked off, then a refresh of the stats
        /// window.</summary>
        internal static void Show(BossRecapData recap, bool update)
        {
            if (Popup.Value) BossRecapHud.Show(recap, update);
            StatsWindow.Refresh();
        }

        /// <summary>What the settings screen's Preview shows - a made-up
        /// fight, so the design can be judged before one.</summary>
        internal static BossRecapData Sample()
        {
            // Each source's Total comes from Dmg.Sum over its own damage-type array, so sample
            // totals always agree with their breakdown.
            RecapSource S(string weapon, string ammo, int skill, float[] types, int hits) =>
                new RecapSource { Weapon = weapon, Ammo = ammo, Skill = skill, Types = types, Hits = hits, Total = Dmg.Sum(types) };

            // Adds every source's 11 type slots and hit count into the fighter, then derives the
            // fighter's Total from the summed types; the sources' own Totals are not added up.
            RecapFighter F(Who who, bool local, params RecapSource[] sources)
            {
                var f = new RecapFighter { Who = who, IsLocal = local };
                foreach (var s in sources)
                {
                    f.Sources.Add(s);
                    // Bound 11 matches the length of the arrays cs builds; any Types array passed
                    // in must have at least 11 slots.
                    for (var i = 0; i < 11; i++) f.Types[i] += s.Types[i];
                    f.Hits += s.Hits;
                }
                f.Total = Dmg.Sum(f.Types);
                return f;
            }

            // Falls back to "You" when there is no local player, as outside a world.
            var you = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "You";
            var recap = new BossRecapData
            {
                Name = "$enemy_bonemass", Prefab = "Bonemass", MaxHealth = 5000f,
                Seconds = 192f, When = DateTime.Now,
            };
            // Worked example: the bow source puts 900 in slot 2 and 640 in slot 3, the mace 1210
            // in slot 0, so this fighter's Types holds 1210, 900 and 640 in slots 0, 2 and 3, with
            // Hits 38 + 22 = 60.
            recap.Fighters.Add(F(Who.Player(you), true,
                S("BowFineWood", "ArrowFire", 8, cs((2, 900f), (3, 640f)), 38),
                S("MaceIron", "", 3, cs((0, 1210f)), 22)));
            recap.Fighters.Add(F(Who.Player("Astrid"), false,
                S("SledgeIron", "", 3, cs((0, 1650f), (5, 120f)), 18),
                S("", "", 0, cs((3, 480f)), 0)));
            // The fight's Total is reset and then summed from each fighter's Total.
            recap.Total = 0f;
            foreach (var f in recap.Fighters) recap.Total += f.Total;
            return recap;
        }

        /// <summary>
        /// Builds an 11-slot damage-type array from (slot, amount) pairs: cs((2, 900f), (3, 640f))
        /// gives 900 in slot 2, 640 in slot 3 and 0 elsewhere. A repeated slot keeps the last
        /// amount, and a slot outside 0 to 10 throws IndexOutOfRangeException.
        /// </summary>
        internal static float[] cs(params (int, float)[] parts)
        {
            var a = new float[11];
            foreach (var (t, d) in parts) a[t] = d;
            return a;
        }

        /// <summary>
        /// Follows the boss fights every HUD frame and makes sure the popup
        /// exists.
        /// </summary>
        [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
        private static class Tick
        {
            /// <summary>
            /// The catch keeps a BossFights error from leaving the patch into Hud.Update and lets
            /// Ensure still run that frame.
            /// </summary>
            private static void Postfix()
            {
                if (!Enabled.Value) return;
                try { BossFights.Update(); }
                catch (Exception e) { Plugin.Log.LogError($"Boss recap: {e}"); }
                BossRecapHud.Ensure();
            }
        }
    }

    /// <summary>
    /// The popup summary: a frame holding the recap, centred on its anchor,
    /// scaled about its centre by the Size setting, fading in and out.
    /// </summary>
    internal class BossRecapHud : MonoBehaviour
    {
        /// <summary>
        /// Panel width: the 420-wide content plus 20 padding on each side.
        /// </summary>
        private const float Width = 460f;

        /// <summary>
        /// Shared by all instances; once set, Ensure, Show and Preview return early for the rest of
        /// the session.
        /// </summary>
        private static readonly HudKit.FailFlag _failed = new HudKit.FailFlag();

        /// <summary>
        /// The single popup, cleared in OnDestroy so Ensure builds a new one after the HUD is
        /// destroyed.
        /// </summary>
        private static BossRecapHud _instance;
        private RectTransform _rect;
        private CanvasGroup _group;
        private RectTransform _body;
        private BossRecapData _data;

        /// <summary>Gone at this time; a new recap pushes it later.</summary>
        private float _until;

        /// <summary>The settings screen's Preview holds this open.</summary>
        private bool _previewing;

        internal static void Ensure()
        {
            // Called every frame and returns without building until the HUD root, the local player
            // and the stats art all exist.
            if (_instance != null || _failed.IsSet) return;
            var hud = Hud.instance;
            if (hud == null || hud.m_rootObject == null || Player.m_localPlayer == null) return;
            if (StatsUi.GetArt() == null) return;

            try
            {
                var go = new GameObject("CyroTec_BossRecap", typeof(RectTransform), typeof(CanvasGroup));
                go.transform.SetParent(hud.m_rootObject.transform, false);
                var hudUi = go.AddComponent<BossRecapHud>();
                _instance = hudUi;
                // Centred pivot, so Size scales the panel about its centre.
                hudUi._rect = (RectTransform)go.transform;
                hudUi._rect.pivot = new Vector2(0.5f, 0.5f);
                hudUi._group = go.GetComponent<CanvasGroup>();
                // Starts invisible, without catching clicks, and inactive until the first Build.
                hudUi._group.alpha = 0f;
                hudUi._group.blocksRaycasts = false;
                hudUi._group.interactable = false;
                go.SetActive(false);
            }
            catch (Exception e)
            {
                _failed.Set();
                Plugin.Log.LogError($"Boss recap popup disabled for this session: {e}");
            }
        }

        private void OnDestroy()
        {
            // Cleared only when this is the current instance, so a stale panel being destroyed
            // cannot drop a newer one.
            if (_instance == this) _instance = null;
        }

        /// <summary>From BossRecap.Show. On update the clock is left alone, so
        /// a late fighter does not restart the timer, and a popup that is no
        /// longer up is not brought back.</summary>
        internal static void Show(BossRecapData recap, bool update)
        {
            Ensure();
            var hudUi = _instance;
            if (hudUi == null || _failed.IsSet) return;
            // An update is dropped once the popup has faded out, because Update clears _data and
            // deactivates it then.
            if (update && (hudUi._data == null || !hudUi.gameObject.activeSelf)) return;
            try
            {
                // A real fight ends the preview.
                hudUi._previewing = false;
                hudUi.Build(recap);
                // Unscaled time, so a changed time scale does not stretch the display: at
                // unscaledTime 100 with 15 seconds, _until becomes 115.
                if (!update) hudUi._until = Time.unscaledTime + BossRecap.PopupSeconds.Value;
            }
            catch (Exception e)
            {
                _failed.Set();
                Plugin.Log.LogError($"Boss recap popup: {e}");
            }
        }

        /// <summary>The settings screen's Preview: on, the sample stays up;
        /// off, it fades out.</summary>
        internal static void Preview(bool on)
        {
            var hudUi = _instance;
            if (hudUi == null || _failed.IsSet) return;
            // A repeat call with the same state is ignored, so the sample is not rebuilt on every
            // call.
            if (hudUi._previewing == on) return;
            hudUi._previewing = on;
            if (on) hudUi.Build(BossRecap.Sample());
            else hudUi._until = 0f;
        }

        private void Build(BossRecapData recap)
        {
            _data = recap;
            _rect.gameObject.SetActive(true);
            // The old body is thrown away and everything below is built fresh from the recap.
            if (_body != null) Destroy(_body.gameObject);

            var art = StatsUi.GetArt();
            _body = StatsUi.Rect("body", transform);
            var bg = StatsUi.CopyOf(art.Frame, _body, Color.white);
            // Without a frame sprite in the art, the background gets a dark, slightly see-through
            // fill instead.
            if (art.Frame == null) bg.color = new Color(0.08f, 0.06f, 0.04f, 0.92f);
            StatsUi.TopLeft(bg.rectTransform);

            var inner = StatsUi.Rect("inner", _body);
            // RecapView.Boss returns the height it filled; the key hint, when there is one, adds a
            // 20-high line and 2 of space below it.
            var y = RecapView.Boss(art, inner, recap, 420f, true);
            var hint = StatsWindow.KeyLabel();
            if (!string.IsNullOrEmpty(hint))
            {
                StatsUi.Text(art, inner, L10n.T("boss_hint", hint), 0f, y, 420f, 20f,
                    14f, StatsUi.Faint, TextAlignmentOptions.MidlineRight, false);
                y += 22f;
            }
            // The content sits 20 in from the frame's top left, 420 wide and y high.
            StatsUi.Place(inner, 20f, 20f, 420f, y);

            // Adds 20 padding above and below: content 300 high gives a 460 by 340 panel.
            var total = y + 40f;
            StatsUi.Place(bg.rectTransform, 0f, 0f, Width, total);
            // The body is centred on the root, whose centred pivot lets Size scale the whole panel
            // about its middle.
            _body.anchorMin = _body.anchorMax = new Vector2(0.5f, 0.5f);
            _body.pivot = new Vector2(0.5f, 0.5f);
            _body.anchoredPosition = Vector2.zero;
            _body.sizeDelta = new Vector2(Width, total);
            _rect.sizeDelta = new Vector2(Width, total);
        }

        private void Update()
        {
            try
            {
                // Visible while previewing or until the timer set in Show runs out.
                var show = _previewing || Time.unscaledTime < _until;
                // While HudKit.Allowed is false the panel fades out, but the timer keeps running.
                var want = show && HudKit.Allowed ? BossRecap.Opacity.Value : 0f;
                // Fades at 3 alpha per second, so reaching 0.95 from 0 takes about 0.32 seconds.
                _group.alpha = Mathf.MoveTowards(_group.alpha, want, Time.unscaledDeltaTime * 3f);
                // Only once it is both expired and faded is it switched off, with _data cleared so
                // later updates are ignored.
                if (!show && _group.alpha <= 0.001f)
                {
                    _data = null;
                    gameObject.SetActive(false);
                    return;
                }
                // Scaled about its centre, placed at its anchor.
                var scale = BossRecap.Size.Value;
                transform.localScale = new Vector3(scale, scale, 1f);
                _rect.anchorMin = _rect.anchorMax = new Vector2(BossRecap.AnchorX.Value, BossRecap.AnchorY.Value);
                _rect.anchoredPosition = Vector2.zero;
            }
            catch (Exception e)
            {
                _failed.Set();
                Plugin.Log.LogError($"Boss recap popup: {e}");
                // After a failure the panel is switched off, and the fail flag stops it being
                // rebuilt this session.
                gameObject.SetActive(false);
            }
        }
    }
}
