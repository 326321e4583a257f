using System;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CyroTec.Features;

/// <summary>
/// Build aid. While a piece's removal is previewed, the pieces that would fall
/// or be weakened by it are tinted. The placement ghost is tinted by its own
/// support, or flagged when placing it would break something. A note sits above
/// the build HUD's info panel, or centred when that panel is not shown.
/// </summary>
internal class BuildSupportHud : MonoBehaviour
{
    const float Height = 34f;
    const float MinWidth = 120f;
    const float Gap = 10f;
    const float FadeSeconds = 0.15f;
    const float RecheckSeconds = 1f;
    const float GhostRecheckSeconds = 0.25f;
    const float BudgetMs = 1.5f;

    const int Cap = 500;
    const float WeakerShare = 0.1f;

    static readonly HudKit.FailFlag _failed = new();
    static BuildSupportHud _instance;

    // The placement ghost is a private field.
    static AccessTools.FieldRef<Player, GameObject> _ghostRef;

    readonly Vector3[] _corners = new Vector3[4];
    readonly Stopwatch _clock = new();
    readonly Dictionary<WearNTear, Tint> _tints = new();
    readonly List<WearNTear> _drop = new();

    class Tint { public float A; public bool Want; public bool Falls; public Color Base; public Color Applied; }
    static int ColorId, EmissionId;
    RectTransform _rect;
    CanvasGroup _group;
    TMP_Text _text;
    RectTransform _buildInfo;
    float _alpha;

    IEnumerator _job;
    SupportModel.Result _pending;
    SupportModel.Result _shown;
    float _jobStarted;

    // The piece under the cursor is left to the game's own highlight.
    GameObject _hovered;
    GameObject _ghost;
    Color _ghostBase;
    bool _ghostNeedsSync;
    Vector3 _ghostPos;
    Quaternion _ghostRot;
    float _ghostCheckedAt;
    bool _ghostKnown, _ghostBreaks;
    Color _ghostSupportColor;
    float _ghostA;
    Color _ghostColor;
    bool _ghostPulse;

    internal static void Ensure()
    {
        // A failure earlier in the session keeps this returning, so the HUD is never rebuilt after
        // it.
        if (_instance != null || _failed.IsSet) return;
        Hud hud = Hud.instance;
        // Returns without building anything until the HUD, the local player and the material
        // manager all exist, so a later call can try again.
        if (hud == null || hud.m_rootObject == null || hud.m_healthText == null
            || Player.m_localPlayer == null || MaterialMan.instance == null) return;
        try
        {
            SupportModel.Init();
            // Kept across instances, so a rebuilt HUD reuses the accessor.
            _ghostRef ??= AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
            ColorId = Shader.PropertyToID("_Color");
            EmissionId = Shader.PropertyToID("_EmissionColor");
            GameObject go = new("CyroTec_BuildSupport", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(hud.m_rootObject.transform, false);
            BuildSupportHud self = go.AddComponent<BuildSupportHud>();
            _instance = self;
            self._rect = (RectTransform)go.transform;
            // Place positions the note by its bottom-left corner, which is why it subtracts half
            // the scaled width to centre it.
            self._rect.pivot = Vector2.zero;
            self._rect.sizeDelta = new Vector2(MinWidth, Height);
            self._group = go.GetComponent<CanvasGroup>();
            self._group.alpha = 0f;
            // The note never takes clicks or focus from the HUD beneath it.
            self._group.blocksRaycasts = false;
            self._group.interactable = false;
            HudKit.ToastBackground(go.transform);
            self._text = HudKit.NewText(hud.m_healthText, go.transform, "text",
                TextAlignmentOptions.Center, HudKit.Parchment, 18f);
            // The build HUD's panel for the selected piece. Kept as a target so
            // the line can sit next to it; absent when no piece is selected.
            self._buildInfo = hud.m_buildHud != null
                ? hud.m_buildHud.transform.Find("SelectedInfo") as RectTransform : null;
        }
        catch (Exception e)
        {
            _failed.Set();
            Plugin.Log.LogError($"Build support disabled for this session: {e}");
        }
    }

    void OnDestroy()
    {
        // Whatever a piece is wearing here, restore it.
        foreach (var kv in _tints)
            if (kv.Key != null && kv.Key.gameObject != _hovered) Clear(kv.Key.gameObject);
        _tints.Clear();
        if (_instance == this) _instance = null;
    }

    void Update()
    {
        if (_failed.IsSet) return;
        try { Tick(); }
        catch (Exception e) { Fail(e); }
    }

    void Fail(Exception e)
    {
        _failed.Set();
        Plugin.Log.LogError($"Build support disabled for this session after an error: {e}");
        // Destroying the object runs OnDestroy, which takes any tints off the pieces.
        Destroy(gameObject);
    }

    // Pieces can only fall while this world key is not set.
    static bool BuildingFalls() =>
        ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey((GlobalKeys)37);

    static bool Building(Player player) =>
        player != null && player.InPlaceMode() && !player.IsDead() && !Hud.IsPieceSelectionVisible()
        && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !Menu.IsVisible();

    static bool Wanted(Player player) =>
        BuildSupport.Enabled.Value && HudKit.Allowed && Building(player) && BuildingFalls();

    void Tick()
    {
        Player player = Player.m_localPlayer;
        bool wanted = Wanted(player);

        // The hovered piece whose removal is previewed, if the tool can remove it.
        Piece target = null;
        // A removal preview needs the trigger and a tool that can remove pieces. Otherwise the
        // target stays null, and RunRemoval drops every set.
        if (wanted && BuildSupport.FallPreview.Value && Triggered()
            && player.GetBuildTool() != null && player.GetBuildTool().m_canRemovePieces)
        {
            Piece hovered = player.GetHoveringPiece();
            if (hovered != null && hovered.m_canBeRemoved) target = hovered;
        }

        // This is tracked even when the aid is off, so fading tints still stay off the highlighted
        // piece.
        Piece highlighted = player != null ? player.GetHoveringPiece() : null;
        _hovered = highlighted != null ? highlighted.gameObject : null;

        RunRemoval(target);
        UpdateTints();

        // Without this, an old break result could keep the note's warning up after building stops.
        if (!wanted) { _ghostA = 0f; _ghostBreaks = false; }
        UpdateNote(player, wanted, target);
    }

    static bool Triggered()
    {
        // A gamepad has no preview key, so it always counts as held.
        if (BuildSupport.Show.Value == BuildSupport.ShowWhen.Always || ZInput.IsGamepadActive())
            return true;
        // Same guard shape as the other HUD keys: not while typing or while a
        // rebind is being captured.
        if (General.TextFocus() || SettingsWindow.IsCapturing || SettingsWindow.IsTyping) return false;
        KeyboardShortcut shortcut = BuildSupport.PreviewKey.Value;
        // An unbound key never triggers.
        return shortcut.MainKey != KeyCode.None && shortcut.IsPressed();
    }

    void RunRemoval(Piece target)
    {
        if (target == null) { _job = null; _pending = null; _shown = null; return; }
        // The sets belong to the piece the cursor was on; a different piece
        // is a different answer even while this one is still being returned.
        if (_shown != null && _shown.Target != target) _shown = null;

        // A finished result is recomputed once RecheckSeconds have passed since its job started.
        // The old sets stay shown until the new job completes.
        bool stale = _shown != null && _job == null
            && Time.unscaledTime - _jobStarted >= RecheckSeconds;
        if ((_job == null && _shown == null) || stale || (_pending != null && _pending.Target != target))
        {
            _pending = new SupportModel.Result { Target = target };
            _job = SupportModel.Removal(target, Cap, WeakerShare, _pending);
            _jobStarted = Time.unscaledTime;
        }
        if (_job == null) return;

        // The budget is only checked between steps, so a single long step can run past 1.5 ms.
        // Work left over carries into the next frame.
        _clock.Restart();
        try
        {
            while (_clock.Elapsed.TotalMilliseconds < BudgetMs)
                if (!_job.MoveNext()) { _job = null; _shown = _pending; _pending = null; break; }
        }
        catch (MissingReferenceException) { _job = null; _pending = null; }
    }

    void UpdateTints()
    {
        // Pieces not wanted again this frame fade out.
        foreach (Tint t in _tints.Values) t.Want = false;
        if (_shown != null)
        {
            foreach (WearNTear w in _shown.Falls) Want(w, true);
            if (BuildSupport.ShowWeaker.Value)
                foreach (WearNTear w in _shown.Weaker) Want(w, false);
        }

        // At 60 fps the step is about 0.0167 / 0.15 ≈ 0.11, so a full fade takes about nine
        // frames.
        float step = Time.deltaTime / FadeSeconds;
        _drop.Clear();
        foreach (var kv in _tints)
        {
            WearNTear w = kv.Key;
            Tint t = kv.Value;
            if (w == null) { _drop.Add(w); continue; }
            GameObject go = w.gameObject;
            // The hover highlight owns the material of the hovered piece.
            if (go == _hovered) { if (!t.Want) _drop.Add(w); t.A = 0f; continue; }
            float a = Mathf.MoveTowards(t.A, t.Want ? 1f : 0f, step);
            // Once fully faded, the material is reset and the entry dropped. A later want then
            // reads a fresh base colour.
            if (a <= 0f) { Clear(go); _drop.Add(w); continue; }
            Color target = t.Falls ? HudKit.Bad : HudKit.Warn;
            // The material is only rewritten when alpha or colour actually changed.
            if (Mathf.Approximately(a, t.A) && target == t.Applied) continue;
            t.A = a;
            t.Applied = target;
            Apply(go, t);
        }
        foreach (WearNTear w in _drop) _tints.Remove(w);
    }

    void Want(WearNTear w, bool falls)
    {
        if (w == null) return;
        // The base colour is read once, when a piece is first tinted.
        if (!_tints.TryGetValue(w, out Tint t)) _tints[w] = t = new Tint { Base = BaseColor(w.gameObject) };
        t.Want = true;
        // Resetting Applied forces a repaint when a piece switches between falling and weakened.
        if (t.Falls != falls) { t.Falls = falls; t.Applied = default; }
    }

    static void Apply(GameObject go, Tint t)
    {
        Color target = t.Falls ? HudKit.Bad : HudKit.Warn;
        MaterialMan.instance.SetValue(go, ColorId, Color.Lerp(t.Base, target, t.A));
        // Emission peaks at 0.4 times the tint colour at full alpha.
        MaterialMan.instance.SetValue(go, EmissionId, target * (0.4f * t.A));
    }

    static void Clear(GameObject go)
    {
        if (MaterialMan.instance == null) return;
        MaterialMan.instance.ResetValue(go, ColorId);
        MaterialMan.instance.ResetValue(go, EmissionId);
    }

    // Puts a piece's visible tint back after something else repainted it.
    internal static void Reapply(WearNTear w)
    {
        try
        {
            BuildSupportHud self = _instance;
            // Only pieces with a visible tint, off the cursor, are repainted.
            if (self != null && w != null && self._tints.TryGetValue(w, out Tint t) && t.A > 0f
                && w.gameObject != self._hovered)
                Apply(w.gameObject, t);
        }
        catch (Exception e) { Plugin.Log.LogError($"Build support: {e}"); }
    }

    static Color BaseColor(GameObject go)
    {
        MeshRenderer r = go.GetComponentInChildren<MeshRenderer>();
        Material m = r != null ? r.sharedMaterial : null;
        // A material without a colour property lerps from white.
        return m != null && m.HasProperty(ColorId) ? m.GetColor(ColorId) : Color.white;
    }

    internal static void AfterGhost(Player player)
    {
        BuildSupportHud self = _instance;
        if (self == null || _failed.IsSet) return;
        try { self.Ghost(player); }
        catch (Exception e) { self.Fail(e); }
    }

    void Ghost(Player player)
    {
        GameObject go = _ghostRef(player);

        // Any invalid placement or disabled option clears the ghost state, and the next valid
        // frame starts from zero alpha. A tinted ghost gets its material back, unless the placement
        // is invalid: then the game's own highlight holds it.
        if (go == null || !go.activeSelf || player.GetPlacementStatus() != Player.PlacementStatus.Valid
            || !Wanted(player) || !(BuildSupport.BreakWarning.Value || BuildSupport.SupportColor.Value))
        {
            if (_ghostA > 0f && go != null && player.GetPlacementStatus() == Player.PlacementStatus.Valid) Clear(go);
            _ghostA = 0f; _ghostBreaks = false; _ghostKnown = false; return;
        }

        if (go != _ghost)
        {
            _ghost = go;
            _ghostBase = BaseColor(go);
            _ghostNeedsSync = SupportModel.HasNonBoxCollider(go);
            // A check time of -1 guarantees that a newly seen ghost is checked on its first frame.
            _ghostCheckedAt = -1f;
        }

        // The support check reruns when the ghost moves, and otherwise on the
        // recheck time.
        Transform t = go.transform;
        if (t.position != _ghostPos || t.rotation != _ghostRot
            || Time.unscaledTime - _ghostCheckedAt >= GhostRecheckSeconds)
        {
            _ghostPos = t.position;
            _ghostRot = t.rotation;
            _ghostCheckedAt = Time.unscaledTime;
            // Ghosts with colliders other than boxes need their moved transform
            // synced before the query.
            if (_ghostNeedsSync) Physics.SyncTransforms();
            _ghostKnown = SupportModel.Ghost(go, out float bearing, out float need, out float full);
            // A ghost breaks something only when the check succeeded and bearing is below need.
            _ghostBreaks = _ghostKnown && bearing < need;
            if (_ghostKnown) _ghostSupportColor = SupportModel.HammerColor(bearing, need, full);
        }

        // The break warning takes precedence over the support colour.
        bool on = false;
        if (_ghostBreaks && BuildSupport.BreakWarning.Value) { _ghostColor = HudKit.Bad; _ghostPulse = true; on = true; }
        else if (_ghostKnown && BuildSupport.SupportColor.Value) { _ghostColor = _ghostSupportColor; _ghostPulse = false; on = true; }

        _ghostA = Mathf.MoveTowards(_ghostA, on ? 1f : 0f, Time.deltaTime / FadeSeconds);
        if (_ghostA <= 0f) return;

        // The break pulse swings emission between 0.2 at sin = -1 and 0.6 at sin = 1, at 6 rad/s,
        // which is about one cycle per 1.05 s. The support colour holds steady at 0.4.
        float pulse = _ghostPulse ? 0.2f + 0.4f * (0.5f + 0.5f * Mathf.Sin(Time.time * 6f)) : 0.4f;
        MaterialMan.instance.SetValue(go, ColorId, Color.Lerp(_ghostBase, _ghostColor, _ghostA));
        MaterialMan.instance.SetValue(go, EmissionId, _ghostColor * (pulse * _ghostA));
    }

    void UpdateNote(Player player, bool wanted, Piece target)
    {
        string text = null;
        bool previewing = SettingsWindow.IsOpen && SettingsWindow.Previewing;

        if (BuildSupport.Note.Value && BuildSupport.Enabled.Value && HudKit.Allowed)
        {
            // Sample counts while the settings preview is open outside building,
            // so the line can be seen and placed.
            if (previewing && !wanted) text = Count(12, 3, false);
            else if (wanted && target != null && _shown != null && _shown.Target == target)
            {
                // With weaker pieces hidden, they count as zero here too.
                int weaker = BuildSupport.ShowWeaker.Value ? _shown.Weaker.Count : 0;
                // A preview held by key shows its result even when nothing is affected.
                bool live = BuildSupport.Show.Value == BuildSupport.ShowWhen.Always
                    || ZInput.IsGamepadActive();
                // In always-on mode a result with nothing affected prints no line.
                if (_shown.Falls.Count > 0 || weaker > 0 || !live)
                    text = Count(_shown.Falls.Count, weaker, _shown.Capped);
            }
            else if (wanted && target == null && _ghostBreaks && _ghostA > 0f && BuildSupport.BreakWarning.Value)
                text = $"<color=#{HudKit.Hex(HudKit.Bad)}>{L10n.T("support_breaks")}</color>";
        }

        // A null text keeps the last line, so it fades out instead of blanking. Width is refitted
        // only when the text changes.
        if (text != null && text != _text.text)
        {
            _text.text = text;
            float width = HudKit.FitWidth(_text, text, MinWidth, 28f);
            _rect.sizeDelta = new Vector2(width, Height);
        }
        _alpha = Mathf.MoveTowards(_alpha, text != null ? 1f : 0f, Time.unscaledDeltaTime / FadeSeconds);
        // The configured opacity scales the fade rather than replacing it.
        _group.alpha = _alpha * BuildSupport.Opacity.Value;
        if (_alpha <= 0f) return;

        float size = BuildSupport.Size.Value;
        // Scale is written only when the size setting changed.
        if (!Mathf.Approximately(_rect.localScale.x, size))
            _rect.localScale = new Vector3(size, size, 1f);
        Place();
    }

    static string Count(int falls, int weaker, bool capped)
    {
        if (falls == 0 && weaker == 0)
            return $"<color=#{HudKit.Hex(HudKit.Muted)}>{L10n.T("support_none")}</color>";
        // More than the check covers is not a number to print as one.
        string more = capped ? "+" : "";
        // A zero count leaves its part out entirely.
        List<string> parts = new();
        if (falls > 0)
            parts.Add($"<color=#{HudKit.Hex(HudKit.Bad)}>{L10n.T("support_fall", L10n.Num(falls, "0") + more)}</color>");
        if (weaker > 0)
            parts.Add($"<color=#{HudKit.Hex(HudKit.Warn)}>{L10n.T("support_weaker", L10n.Num(weaker, "0") + more)}</color>");
        return string.Join("    ", parts);
    }

    // Above the build HUD's info panel when it is up; otherwise centred near
    // the bottom of the screen.
    void Place()
    {
        Vector2 offset = new(BuildSupport.OffsetX.Value, BuildSupport.OffsetY.Value);
        var space = _rect.parent as RectTransform;
        // The rect's own width may not reflect the size actually being painted.
        float width = _rect.rect.width * _rect.localScale.x;
        if (space != null && _buildInfo != null && _buildInfo.gameObject.activeInHierarchy)
        {
            // Read where the panel is on screen and sit above it, centred.
            _buildInfo.GetWorldCorners(_corners);
            Vector3 bl = space.InverseTransformPoint(_corners[0]);
            Vector3 tr = space.InverseTransformPoint(_corners[2]);
            float centreX = (bl.x + tr.x) * 0.5f - width * 0.5f;
            // The note's bottom sits Gap units above the panel's top edge.
            _rect.localPosition = new Vector3(centreX + offset.x, tr.y + Gap + offset.y, 0f);
        }
        else
        {
            _rect.anchorMin = _rect.anchorMax = new Vector2(0.5f, 0f);
            // Anchored at the bottom centre of the screen, 160 units up, before the offset is
            // added.
            _rect.anchoredPosition = new Vector2(-width * 0.5f, 160f) + offset;
        }
    }
}
