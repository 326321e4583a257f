using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyroTec.Features;

/// <summary>Character button on Valheim's inventory screen. Opens the window (stats tab). Drawn as a small bar mark, with a warm glow when the window is open or the pointer is on it. Its tooltip names the way to open the window.</summary>
internal class ArmorBadge : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    /// <summary>Exactly one button exists.</summary>
    private static ArmorBadge _instance;
    private static Sprite _mark;

    /// <summary>The original armour slots, untouched; this is another button on the same panel.</summary>
    /// <param name="gui">Inventory screen instance.</param>
    internal static void Ensure(InventoryGui gui)
    {
        // Only one button is built. It is not built at all without the armour slots.
        if (_instance != null || gui == null || gui.m_armor == null) return;
        // Both switches are read only when the button is built. Sync removes it, and the next
        // Ensure checks them again.
        if (!StatsWindow.Enabled.Value || !StatsWindow.ArmorButton.Value) return;
        RectTransform slot = gui.m_armor.transform.parent as RectTransform;
        StatsUi.Art art = StatsUi.GetArt();
        if (slot == null || art == null) return;

        // Sibling of the armour slots, same size and corner.
        GameObject host = new GameObject("CyroTec_StatsButton", typeof(RectTransform), typeof(Image));
        host.transform.SetParent(slot, false);
        RectTransform r = (RectTransform)host.transform;
        HudKit.Stretch(r);
        Image backdrop = host.GetComponent<Image>();
        // The backdrop is fully transparent but still catches rays, so the whole slot area takes
        // clicks and hover.
        backdrop.color = new Color(0f, 0f, 0f, 0f);
        backdrop.raycastTarget = true;
        ArmorBadge badge = host.AddComponent<ArmorBadge>();
        // AddComponent already ran Awake while _instance was still null, so the new badge was not
        // taken for a duplicate.
        _instance = badge;

        Image panel = slot.Find("bkg")?.GetComponent<Image>();
        // The glow copies the panel background in a warm tint and starts hidden. Update turns it
        // on.
        badge._glow = StatsUi.CopyOf(panel, r, new Color(1f, 0.82f, 0.45f, 0.35f));
        HudKit.Stretch(badge._glow.rectTransform);
        badge._glow.raycastTarget = false;
        badge._glow.enabled = false;

        badge._icon = HudKit.NewImage("mark", r, new Color(StatsUi.Parchment.r, StatsUi.Parchment.g, StatsUi.Parchment.b, 0.7f));
        badge._icon.sprite = Mark();
        RectTransform i = badge._icon.rectTransform;
        i.anchorMin = i.anchorMax = new Vector2(1f, 1f);
        i.pivot = new Vector2(1f, 1f);
        i.anchoredPosition = new Vector2(-5f, -5f);
        // The mark sits 5 units inside the top right corner and spans -5 to -19.
        i.sizeDelta = new Vector2(14f, 14f);

        badge._pad = HudKit.NewText(art.Body, r, "pad", TextAlignmentOptions.TopRight, StatsUi.Muted, 12f);
        RectTransform p = badge._pad.rectTransform;
        p.anchorMin = p.anchorMax = new Vector2(1f, 1f);
        p.pivot = new Vector2(1f, 1f);
        // The controller label ends at -21, just left of the mark.
        p.anchoredPosition = new Vector2(-21f, -3f);
        p.sizeDelta = new Vector2(40f, 16f);

        // This tooltip text is only a starting value. Update rewrites it every frame with the
        // current key.
        StatsUi.Tip(art, host, "", L10n.T("stats_open"));
    }

    /// <summary>Removes the button; the next Ensure builds a new one.</summary>
    internal static void Sync()
    {
        if (_instance != null) Object.Destroy(_instance.gameObject);
        _instance = null;
    }

    private void Awake()
    {
        if (_instance != null && _instance != this)
        {
            // A duplicate: drawing off at once, then gone.
            foreach (Graphic g in GetComponentsInChildren<Graphic>(true)) g.enabled = false;
            Destroy(gameObject);
        }
    }

    private void OnDestroy() { if (_instance == this) _instance = null; }

    private Image _glow;
    private Image _icon;
    private TMP_Text _pad;
    private bool _hover;

    private void Update()
    {
        // A duplicate that is waiting to be destroyed does nothing here.
        if (_instance != this || _pad == null) return;

        // The label shows only while a gamepad is active. An empty label also hides its object.
        string pad = ZInput.IsGamepadActive() ? StatsWindow.PadLabel(StatsWindow.ControllerButton.Value) : null;
        _pad.text = pad ?? "";
        _pad.gameObject.SetActive(!string.IsNullOrEmpty(pad));

        _glow.enabled = _hover || StatsWindow.IsOpen;
        _icon.color = new Color(StatsUi.Parchment.r, StatsUi.Parchment.g, StatsUi.Parchment.b, _hover ? 1f : 0.7f);

        UITooltip tip = GetComponent<UITooltip>();
        if (tip != null)
        {
            // Kept current with the key binding.
            string key = StatsWindow.KeyLabel();
            tip.m_text = string.IsNullOrEmpty(key) ? L10n.T("stats_open") : L10n.T("stats_open_key", key);
        }
    }

    public void OnPointerEnter(PointerEventData e) { _hover = true; }
    public void OnPointerExit(PointerEventData e) { _hover = false; }

    public void OnPointerClick(PointerEventData e)
    {
        // Only the left button toggles the window.
        if (e.button == PointerEventData.InputButton.Left) StatsWindow.Toggle(StatsWindow.Tab.Stats);
    }

    /// <summary>Three rising bars, drawn once and kept.</summary>
    private static Sprite Mark()
    {
        // The sprite is static, so rebuilt buttons share it.
        if (_mark != null) return _mark;
        const int size = 28;
        Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        Color32[] pixels = new Color32[size * size];
        int[] heights = { 10, 17, 24 };
        for (int row = 0; row < 3; row++)
        {
            // The bars are 6 pixels wide at x = 2, 11 and 20, with heights 10, 17 and 24 from
            // y = 2, all inside 28.
            int x0 = 2 + row * 9;
            for (int y = 2; y < 2 + heights[row]; y++)
                for (int x = x0; x < x0 + 6; x++) pixels[y * size + x] = new Color32(255, 255, 255, 255);
        }

        t.SetPixels32(pixels);
        // No mipmaps, and the pixel copy is released from CPU memory.
        t.Apply(false, true);
        _mark = Sprite.Create(t, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        return _mark;
    }
}
