using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features;

/// <summary>Own HUD element for WeightDisplay: a bar filled to the carried weight over the carry
/// limit, growing left from its anchor beside the food icons, with its numbers above.</summary>
internal class WeightHud : MonoBehaviour
{
    private static WeightHud _instance;
    private static readonly HudKit.FailFlag _failed = new();

    private RectTransform _rect;
    private CanvasGroup _group;
    private Image _fill;
    private TMP_Text _text;
    private float _lastWeight = -1f;
    private float _changedAt = float.MinValue;

    /// <summary>
    /// Safe to call every frame. It builds the element once, after the HUD, its health panel and
    /// text and the local player exist. If building fails, it stops retrying for the rest of the
    /// session.
    /// </summary>
    internal static void Ensure()
    {
        if (_instance != null || _failed.IsSet)
            return;
        var hud = Hud.instance;
        if (hud == null || hud.m_healthPanel == null || hud.m_healthText == null || Player.m_localPlayer == null)
            return;
        try
        {
            var root = new GameObject("CyroTec_Weight", typeof(RectTransform), typeof(CanvasGroup));
            root.transform.SetParent(hud.m_healthPanel, false);
            var self = root.AddComponent<WeightHud>();
            _instance = self;

            // The pivot on the right edge makes the bar grow to the left of its anchor.
            self._rect = (RectTransform)root.transform;
            self._rect.anchorMin = self._rect.anchorMax = new Vector2(0.5f, 0.5f);
            self._rect.pivot = new Vector2(1f, 0.5f);
            self._group = root.GetComponent<CanvasGroup>();
            self._group.alpha = 0f;
            self._group.blocksRaycasts = false;
            self._group.interactable = false;

            var back = HudKit.NewImage("back", root.transform, new Color(0f, 0f, 0f, 0.55f));
            HudKit.Stretch(back.rectTransform);
            self._fill = HudKit.NewImage("fill", root.transform, WeightDisplay.FillColor.Value);
            var fill = self._fill.rectTransform;
            fill.anchorMin = new Vector2(1f, 0f);
            fill.anchorMax = new Vector2(1f, 1f);
            fill.pivot = new Vector2(1f, 0.5f);
            fill.anchoredPosition = Vector2.zero;

            // The numbers sit in a strip just above the bar, as wide as the bar.
            var strip = new GameObject("numbers", typeof(RectTransform));
            strip.transform.SetParent(root.transform, false);
            var stripRect = (RectTransform)strip.transform;
            stripRect.anchorMin = new Vector2(0f, 1f);
            stripRect.anchorMax = new Vector2(1f, 1f);
            stripRect.pivot = new Vector2(0.5f, 0f);
            stripRect.anchoredPosition = new Vector2(0f, 2f);
            self._text = HudKit.NewText(hud.m_healthText, strip.transform, "text",
                TextAlignmentOptions.Bottom, HudKit.Parchment, WeightDisplay.TextSize.Value);
        }
        catch (Exception e)
        {
            _failed.Set();
            Plugin.Log.LogError($"Weight display disabled for this session: {e}");
        }
    }

    private void OnDestroy()
    {
        if (_instance == this)
            _instance = null;
    }

    private void Update()
    {
        if (_failed.IsSet)
            return;
        try
        {
            Tick();
        }
        catch (Exception e)
        {
            _failed.Set();
            Plugin.Log.LogError($"Weight display disabled for this session after an error: {e}");
            Destroy(gameObject);
        }
    }

    private void Tick()
    {
        var player = Player.m_localPlayer;
        if (!WeightDisplay.Enabled.Value || !HudKit.Allowed || player == null)
        {
            _group.alpha = 0f;
            return;
        }

        var weight = player.GetInventory().GetTotalWeight();
        var max = player.GetMaxCarryWeight();
        var now = Time.unscaledTime;
        // The first reading is no change, so When Changed starts hidden.
        if (_lastWeight >= 0f && !Mathf.Approximately(weight, _lastWeight))
            _changedAt = now;
        _lastWeight = weight;

        // Percent of the carry limit; over 100 when overweight.
        var percent = max > 0f ? weight / max * 100f : 100f;
        var visible = WeightDisplay.Mode.Value switch
        {
            WeightDisplay.ShowMode.NearLimit => percent >= WeightDisplay.NearLimitPercent.Value,
            WeightDisplay.ShowMode.WhenChanged => now - _changedAt <= WeightDisplay.ChangedSeconds.Value,
            _ => true,
        };
        _group.alpha = visible ? 1f : 0f;
        if (!visible)
            return;

        // With ScaleWithMaxWeight a 450 limit makes a 110 px bar 165 px long.
        var length = WeightDisplay.BarLength.Value;
        if (WeightDisplay.ScaleWithMaxWeight.Value)
            length *= max / WeightDisplay.BaseMaxWeight;
        _rect.sizeDelta = new Vector2(length, WeightDisplay.BarThickness.Value);
        _rect.anchoredPosition = new Vector2(WeightDisplay.OffsetX.Value, WeightDisplay.OffsetY.Value);

        var fill = _fill.rectTransform;
        fill.sizeDelta = new Vector2(length * Mathf.Clamp01(percent / 100f), 0f);
        _fill.color = ColorFor(percent);

        _text.fontSize = WeightDisplay.TextSize.Value;
        _text.text = TextFor(weight, max, percent);
        _text.gameObject.SetActive(_text.text.Length > 0);
    }

    private static Color ColorFor(float percent)
    {
        var near = WeightDisplay.NearLimitPercent.Value;
        switch (WeightDisplay.Colors.Value)
        {
            case WeightDisplay.ColorMode.Single:
                return WeightDisplay.FillColor.Value;
            case WeightDisplay.ColorMode.Gradient:
                // Fill to near-limit up to Near Limit Percent, then near-limit to over at 100.
                return percent < near
                    ? Color.Lerp(WeightDisplay.FillColor.Value, WeightDisplay.NearColor.Value, percent / near)
                    : Color.Lerp(WeightDisplay.NearColor.Value, WeightDisplay.OverColor.Value, Mathf.InverseLerp(near, 100f, percent));
            default:
                return percent > 100f ? WeightDisplay.OverColor.Value
                    : percent >= near ? WeightDisplay.NearColor.Value
                    : WeightDisplay.FillColor.Value;
        }
    }

    /// <summary>Whole numbers rounded up, as the inventory shows them.</summary>
    private static string TextFor(float weight, float max, float percent) => WeightDisplay.Text.Value switch
    {
        WeightDisplay.TextMode.CurrentAndMax => $"{Mathf.CeilToInt(weight)}/{Mathf.CeilToInt(max)}",
        WeightDisplay.TextMode.Current => Mathf.CeilToInt(weight).ToString(),
        WeightDisplay.TextMode.Percent => Mathf.RoundToInt(percent) + "%",
        _ => "",
    };
}
