using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features;

/// <summary>
/// Shared scaffolding for the detail cards: stock-skin borrowing, native widgets (skill
/// tooltips, braid dividers), icon + name resolution, number formatting and the type bar.
/// Fresh widgets are styled by cloning stock prefabs, so a retheme needs no card changes.
/// </summary>
internal static class StatsUi
{
    // Parchment inks, same values as the home tab so every card reads as one book.
    internal static readonly Color Parchment = HudKit.Parchment;
    internal static readonly Color Gold      = HudKit.Gold;
    internal static readonly Color Muted     = new(0.66f, 0.60f, 0.50f, 1f);
    internal static readonly Color Faint     = new(0.50f, 0.46f, 0.40f, 1f);
    internal static readonly Color White     = new(0.96f, 0.94f, 0.90f, 1f);
    // The two state colours, re-exported so every stats card imports them from here
    // rather than from HudKit directly.
    internal static Color Good => HudKit.Ready;
    internal static Color Bad  => HudKit.Bad;

    /// <summary>
    /// Indexed by damage type, and the order must match TypeIcon and Dmg.Name. The last entry
    /// serves every index beyond pickaxe.
    /// </summary>
    private static readonly Color[] TypeColors =
    {
        new(0.80f, 0.66f, 0.46f),  // blunt
        new(0.82f, 0.84f, 0.86f),  // slash
        new(0.56f, 0.70f, 0.80f),  // pierce
        new(1.00f, 0.48f, 0.18f),  // fire
        new(0.50f, 0.84f, 1.00f),  // frost
        new(0.98f, 0.88f, 0.30f),  // lightning
        new(0.55f, 0.83f, 0.35f),  // poison
        new(0.80f, 0.64f, 1.00f),  // spirit
        new(0.62f, 0.46f, 0.28f),  // chop
        new(0.60f, 0.60f, 0.60f),  // pickaxe
        new(0.70f, 0.62f, 0.52f)
    };

    /// <summary>
    /// Indices past the end take the last, unlabelled colour and negatives take blunt, so an
    /// unknown type never throws.
    /// </summary>
    internal static Color TypeColor(int type) => TypeColors[Mathf.Clamp(type, 0, TypeColors.Length - 1)];

    /// <summary>
    /// RGB only, with alpha dropped, as a TMP color tag expects.
    /// </summary>
    internal static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

    /// <summary>"1,024" with the game's digit group style.</summary>
    internal static string Int(float v) => Mono(Mathf.RoundToInt(v).ToString("#,0", L10n.Culture));

    /// <summary>
    /// Uses the mod's culture with at most one decimal by default: 2.46 gives "2.5" and 3.0 gives
    /// "3".
    /// </summary>
    internal static string Dec(float v, string format = "0.#") => Mono(v.ToString(format, L10n.Culture));

    /// <summary>"+17%" / "-8%" with an invariant percent sign, monospaced.</summary>
    internal static string Pct(float fraction, bool signed = true)
    {
        // Rounded to a whole percent first, so 0.174 gives "+17%" and anything rounding to 0 has
        // no sign. A negative keeps its minus even when signed is false.
        int p = Mathf.RoundToInt(fraction * 100f);
        string s = Mathf.Abs(p).ToString(CultureInfo.InvariantCulture) + "%";
        if (signed && p > 0) s = "+" + s;
        else if (p < 0) s = "-" + s;
        return Mono(s);
    }

    /// <summary>
    /// Each character gets a fixed advance so digits line up in columns.
    /// </summary>
    internal static string Mono(string s) => "<mspace=0.52em>" + s + "</mspace>";

    /// <summary>"12s" under a minute, then "m:ss".</summary>
    internal static string Time(float seconds)
    {
        // Negative times show as zero. 59.6 rounds to 60 and shows "1:00", and since minutes are
        // not capped, 3700 shows "61:40".
        int s = Mathf.Max(0, Mathf.RoundToInt(seconds));
        if (s < 60) return L10n.T("seconds_short", s.ToString(CultureInfo.InvariantCulture));
        return string.Format("{0}:{1:00}", s / 60, s % 60);
    }

    // ---------------------------------------------------------------- the borrowed skin

    internal sealed class Art
    {
        public TMP_Text Body;       // the skill row's name label
        public TMP_Text Title;      // the skills window heading
        public Image RowBack;       // the stock skill-row panel
        public Image IconBack;      // the icon well
        public Image Frame;         // the stock window panel
        public Sprite Braid;        // the braid divider
        public GameObject Tooltip;  // the native rich tooltip prefab (UITooltip.m_tooltipPrefab)
    }

    private static Art _art;
    private static InventoryGui _artGui;

    /// <summary>The stock skill-list ink, or null before the window has been built.</summary>
    internal static Art GetArt()
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui == null || gui.m_skillsDialog == null) return null;
        // The cache holds only for the same InventoryGui instance and only while its borrowed body
        // font still exists; a rebuilt GUI forces a fresh lookup.
        if (_art != null && ReferenceEquals(_artGui, gui) && _art.Body != null) return _art;

        SkillsDialog dialog = gui.m_skillsDialog;
        Transform element = dialog.m_elementPrefab != null ? dialog.m_elementPrefab.transform : null;
        Transform skillsFrame = dialog.transform.Find("SkillsFrame");
        Art a = new()
        {
            Body = element != null ? element.Find("name")?.GetComponent<TMP_Text>() : null,
            Title = skillsFrame != null ? skillsFrame.Find("topic")?.GetComponent<TMP_Text>() : null,
            RowBack = element != null ? element.Find("bkg")?.GetComponent<Image>() : null,
            IconBack = element != null ? element.Find("icon_bkg")?.GetComponent<Image>() : null,
            Frame = skillsFrame != null ? skillsFrame.Find("bkg")?.GetComponent<Image>() : null,
            Tooltip = element != null ? element.GetComponentInChildren<UITooltip>(true)?.m_tooltipPrefab : null
        };
        // If this path is missing, Braid stays null and Heading draws a thin gold rule instead.
        Image divider = gui.transform.Find("root/Info/TitlePanel/BraidLineHorisontalMedium (1)")?.GetComponent<Image>();
        a.Braid = divider != null ? divider.sprite : null;
        // Without the skill row label, the HUD health text lends its font, and the title then
        // falls back to the body.
        if (a.Body == null) a.Body = Hud.instance != null ? Hud.instance.m_healthText : null;
        if (a.Title == null) a.Title = a.Body;
        // Returned uncached, so a later call retries once the window is built.
        if (a.Body == null) return null;
        _art = a;
        _artGui = gui;
        return a;
    }

    internal static RectTransform Rect(string name, Transform parent)
    {
        GameObject go = new(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        TopLeft(rt);
        return rt;
    }

    internal static void TopLeft(RectTransform rt)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        // With anchor and pivot at the parent's top-left, anchoredPosition is the offset of the
        // top-left corner.
        rt.pivot = new Vector2(0f, 1f);
    }

    /// <summary>Position a top-left rect: (x,y) is its top-left corner in local pixels.</summary>
    internal static void Place(RectTransform rt, float x, float y, float w, float h)
    {
        // UI y runs upward, so the downward offset is negated.
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
    }

    /// <summary>A text label (borrowed from the skills page body ink by default). Height
    /// grows where a label would clip at the game's font size, anchored by alignment.</summary>
    internal static TMP_Text Text(Art art, Transform parent, string text, float x, float y, float w, float h,
        float size, Color color, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, bool title = false)
    {
        TMP_Text t = HudKit.NewText(title ? art.Title : art.Body, parent, "text", align, color, size);
        TopLeft(t.rectTransform);
        Place(t.rectTransform, x, y, w, h);
        t.text = text;
        t.overflowMode = TextOverflowModes.Ellipsis;
        // Body labels drop any style of the borrowed source, while titles keep it.
        t.fontStyle = title ? t.fontStyle : FontStyles.Normal;
        // Must come after Place, which overwrites both size and position.
        Room(t);
        return t;
    }

    /// <summary>
    /// Grow a just-created label's box to twice its font size plus a margin. The origin
    /// is corrected by alignment so the anchor point holds: the top edge for top
    /// alignment, the bottom edge for bottom alignment, the middle otherwise. Nothing
    /// changes when the box is already tall enough.
    /// </summary>
    internal static void Room(TMP_Text t)
    {
        RectTransform rt = t.rectTransform;
        // This is the shortfall against the height the font needs. With auto-sizing, the larger of
        // the current and maximum size counts.
        float lh = (t.enableAutoSizing ? Mathf.Max(t.fontSize, t.fontSizeMax) : t.fontSize) * 2f + 4f - rt.sizeDelta.y;
        if (lh <= 0f) return;
        // The vertical alignment lives in bits 0xFF00: 0x0100 is top and 0x0400 is bottom. Every
        // other vertical mode is treated as middle.
        int v = (int)t.alignment & 0xFF00;
        float correction = v == 0x0400 ? lh
                         : v == 0x0100 ? 0f
                         : lh * 0.5f;
        rt.sizeDelta += new Vector2(0f, lh);
        // With the top-left pivot the pivot term is zero, so the box moves up by the correction
        // alone. At size 21 in a 30-high bottom-aligned box, the box grows by 16 (21×2+4−30) and
        // rises 16, so its bottom edge stays where it was.
        rt.anchoredPosition += new Vector2(0f, correction - lh * (1f - rt.pivot.y));
    }

    internal static Image Image(Transform parent, Sprite sprite, float x, float y, float w, float h, Color color)
    {
        Image img = HudKit.NewImage("img", parent, color);
        img.sprite = sprite;
        img.preserveAspect = true;
        TopLeft(img.rectTransform);
        Place(img.rectTransform, x, y, w, h);
        return img;
    }

    /// <summary>A copy of a stock panel image: the game's sprite and slicing, its colour
    /// multiplied by the tint. Without a source sprite, a plain image in the tint.</summary>
    internal static Image CopyOf(Image from, Transform parent, Color tint)
    {
        Image img = HudKit.NewImage("bkg", parent, tint);
        if (from != null && from.sprite != null)
        {
            img.sprite = from.sprite;
            img.type = from.type;
            img.pixelsPerUnitMultiplier = from.pixelsPerUnitMultiplier;
            // A component-wise product, so a white tint keeps the stock colour and the tint's
            // alpha scales its opacity.
            img.color = new Color(from.color.r * tint.r, from.color.g * tint.g, from.color.b * tint.b, from.color.a * tint.a);
        }
        return img;
    }

    internal static void RowBack(Art art, Transform parent, float y, float w, float h, float alpha = 0.55f)
    {
        Image img = CopyOf(art.RowBack, parent, new Color(1f, 1f, 1f, alpha));
        if (art.RowBack == null)
        {
            // With no stock row panel the fill is black at a quarter of the alpha, which is 0.1375
            // at the default.
            img.color = new Color(0f, 0f, 0f, 0.25f * alpha);
        }

        TopLeft(img.rectTransform);
        Place(img.rectTransform, 0f, y, w, h);
    }

    /// <summary>A heading with the braid running off to the right. Returns the height.</summary>
    internal static float Heading(Art art, Transform parent, string text, float y, float w)
    {
        TMP_Text t = Text(art, parent, text, 2f, y, w, 30, 21f, Gold, TextAlignmentOptions.BottomLeft, title: true);
        // The heading text may take at most 60% of the width, and the braid fills what is left
        // after a 12 px gap.
        float titleW = Mathf.Min(w * 0.6f, t.GetPreferredValues(text).x + 12f);
        if (art.Braid != null)
        {
            Image braid = Image(parent, art.Braid, titleW, y + 10f, w - titleW, 18f, new Color(1f, 1f, 1f, 0.55f));
            // Image() keeps aspect by default, but the braid is stretched across the full
            // remaining width instead.
            braid.preserveAspect = false;
            braid.type = UnityEngine.UI.Image.Type.Simple;
        }
        else
        {
            Image(parent, null, titleW, y + 20f, w - titleW, 1f, new Color(Gold.r, Gold.g, Gold.b, 0.35f));
        }

        // A fixed step for the caller, whatever the heading's text.
        return 36f;
    }

    /// <summary>Attach the game's own rich tooltip (topic + text) to a hover target: the
    /// tooltip receiver goes onto the GameObject itself, whose graphic is made a raycast target.</summary>
    internal static void Tip(Art art, GameObject go, string topic, string text)
    {
        // With no tooltip prefab, or nothing to say, the target is left untouched.
        if (art.Tooltip == null || (string.IsNullOrEmpty(text) && string.IsNullOrEmpty(topic))) return;
        Graphic g = go.GetComponent<Graphic>();
        // Without a raycast target, hover never reaches the tooltip receiver.
        if (g != null) g.raycastTarget = true;
        // An existing receiver is reused, so a second call replaces its topic and text.
        UITooltip tip = go.GetComponent<UITooltip>() ?? go.AddComponent<UITooltip>();
        tip.m_tooltipPrefab = art.Tooltip;
        tip.m_topic = topic ?? "";
        tip.m_text = text ?? "";
    }

    // -------------------------------------------------------------- the type bar

    /// <summary>
    /// The damage number drawn as damage: one bar split into one segment per damage
    /// type in that type's own colour, largest first. Length is the total against
    /// <paramref name="max"/>; <paramref name="full"/> is the width max owns. Returns the bar's rect.
    /// </summary>
    internal static RectTransform TypeBar(Art art, Transform parent, float[] types, float max,
        float x, float y, float full, float h)
    {
        RectTransform bar = Rect("bar", parent);
        Place(bar, x, y, full, h);
        Image back = HudKit.NewImage("back", bar, new Color(0f, 0f, 0f, 0.35f));
        TopLeft(back.rectTransform);
        Place(back.rectTransform, 0f, 0f, full, h);
        float sum = Dmg.Sum(types);
        // With nothing to show, or no scale, only the dark back is left and no tooltip is
        // attached.
        if (sum <= 0f || max <= 0f) return bar;
        // Length is the total's share of max, capped at full and never under 2 px, so a tiny
        // non-zero total still shows. A sum of 30 against a max of 120 on a 200 px bar gives 50
        // px.
        float barW = Mathf.Max(2f, full * Mathf.Clamp01(sum / max));
        float at = 0f;
        StringBuilder tip = new();
        foreach (int i in Order(types))
        {
            // Each type gets its slice of the drawn length: 20 blunt and 10 fire on 50 px give
            // 33.3 and 16.7 px.
            float w = barW * types[i] / sum;
            // Slivers under half a pixel are neither drawn nor listed in the tooltip.
            if (w < 0.5f) continue;
            Image seg = HudKit.NewImage("seg", bar, TypeColor(i));
            TopLeft(seg.rectTransform);
            Place(seg.rectTransform, at, 0f, w, h);
            at += w;
            tip.Append($"<color={Hex(TypeColor(i))}>{Dmg.Name(i)}</color>  {Int(types[i])}  ({Mathf.RoundToInt(types[i] / sum * 100f)}%)\n");
        }
        Tip(art, back.gameObject, "", tip.ToString().TrimEnd());
        back.rectTransform.sizeDelta = new Vector2(full, h);
        return bar;
    }

    /// <summary>Types ordered by value, descending, zeros dropped.</summary>
    internal static List<int> Order(float[] types)
    {
        List<int> order = new();
        // The 0.01 floor drops zeros, negatives and rounding dust.
        for (int i = 0; i < types.Length; i++) if (types[i] > 0.01f) order.Add(i);
        // List.Sort is not stable, so equal values may come out in either order.
        order.Sort((a, b) => types[b].CompareTo(types[a]));
        return order;
    }

    /// <summary>
    /// A wrapping colour-swatch legend for every non-zero type: each swatch and name
    /// laid left to right, the row wrapping to a new line whenever the next one would
    /// cross <paramref name="w"/>. Returns the height of the block.
    /// </summary>
    internal static float Legend(Art art, Transform parent, float[] types, float y, float w, float size = 14f)
    {
        const float pitch = 14f;
        float x = 0f, h = size + 8f;
        float lineH = h;
        foreach (int i in Order(types))
        {
            string label = Dmg.Name(i);
            // Created at the origin first so its width can be measured before it is placed.
            TMP_Text lbl = Text(art, parent, label, 0f, 0f, 200f, h, size, Muted);
            float lw = lbl.GetPreferredValues(label).x + 4f;
            // The x > 0 test lets the first entry of a line stay even when it alone is wider than
            // w.
            if (x > 0f && x + pitch + lw > w)
            {
                x = 0f;
                y += h;
                lineH += h;
            }
            Image(parent, null, x, y + (h - 10f) / 2f, 10f, 10f, TypeColor(i));
            Place(lbl.rectTransform, x + pitch, y, lw, h);
            // Pitch is both the swatch's slot and the gap after each name.
            x += pitch + lw + pitch;
        }

        // Each line is size + 8 high, so 22 px per line at the default size.
        return lineH;
    }

    // ------------------------------------------------------------------- the icons

    private static readonly Dictionary<string, Sprite> _icons = new();

    /// <summary>An item's own icon by prefab name, or null.</summary>
    internal static Sprite ItemIcon(string prefab)
    {
        // Without the object database nothing is cached, so a later call can still succeed.
        if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
        if (_icons.TryGetValue("i:" + prefab, out Sprite cached)) return cached;
        ItemDrop drop = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
        Sprite icon = drop != null ? drop.m_itemData.GetIcon() : null;
        _icons["i:" + prefab] = icon;
        return icon;
    }

    /// <summary>The item prefab's data block (tooltips, prefab damage, weights), or null.</summary>
    internal static ItemDrop.ItemData ItemData(string prefab)
    {
        if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
        ItemDrop drop = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
        return drop != null ? drop.m_itemData : null;
    }

    /// <summary>A creature's trophy icon: the first trophy item in its drop table.
    /// Null when absent.</summary>
    internal static Sprite TrophyIcon(string creaturePrefab)
    {
        if (string.IsNullOrEmpty(creaturePrefab) || ZNetScene.instance == null) return null;
        if (_icons.TryGetValue("t:" + creaturePrefab, out Sprite cached)) return cached;
        Sprite icon = null;
        CharacterDrop cd = ZNetScene.instance.GetPrefab(creaturePrefab)?.GetComponent<CharacterDrop>();
        if (cd != null)
        {
            foreach (CharacterDrop.Drop d in cd.m_drops)
            {
                ItemDrop it = d.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
                // The first trophy in drop-table order wins, and a creature with none caches null.
                if (it != null && it.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                {
                    icon = it.m_itemData.GetIcon();
                    break;
                }
            }
        }

        _icons["t:" + creaturePrefab] = icon;
        return icon;
    }

    internal static Sprite SkillIcon(Skills.SkillType skill)
    {
        Player local = Player.m_localPlayer;
        if (local == null || skill == Skills.SkillType.None) return null;
        // Not cached: this scans the local player's skill list on every call and returns null
        // before a player exists.
        foreach (Skills.SkillDef def in local.GetSkills().m_skills)
        {
            if (def.m_skill == skill) return def.m_icon;
        }

        return null;
    }

    internal static Sprite EffectIcon(string name)
    {
        if (ObjectDB.instance == null) return null;
        if (_icons.TryGetValue("s:" + name, out Sprite cached)) return cached;
        Sprite icon = ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode(name))?.m_icon;
        _icons["s:" + name] = icon;
        return icon;
    }

    /// <summary>The icon for a damage type.</summary>
    internal static Sprite TypeIcon(int type)
    {
        switch (type)
        {
            case Dmg.Blunt: return SkillIcon(Skills.SkillType.Clubs);
            case Dmg.Slash: return SkillIcon(Skills.SkillType.Swords);
            case Dmg.Pierce: return SkillIcon(Skills.SkillType.Spears);
            case Dmg.Fire: return EffectIcon("Burning");
            case Dmg.Frost: return EffectIcon("Frost");
            case Dmg.Lightning: return EffectIcon("Lightning");
            case Dmg.Poison: return EffectIcon("Poison");
            case Dmg.Spirit: return EffectIcon("Spirit");
            case Dmg.Chop: return SkillIcon(Skills.SkillType.Axes);
            case Dmg.Pickaxe: return SkillIcon(Skills.SkillType.Pickaxes);
            default: return null;
        }
    }

    /// <summary>The icon for a non-creature cause of damage, or null.</summary>
    internal static Sprite CauseIcon(HitData.HitType cause)
    {
        switch (cause)
        {
            case HitData.HitType.Fall:       return SkillIcon(Skills.SkillType.Jump);
            case HitData.HitType.Drowning:
            case HitData.HitType.Water:      return SkillIcon(Skills.SkillType.Swim);
            case HitData.HitType.Freezing:   return EffectIcon("Freezing");
            case HitData.HitType.Burning:
            case HitData.HitType.CinderFire:
            case HitData.HitType.AshlandOcean:
            // Value 22 shares the burning icon here and the lava name in CauseName, so keep both
            // switches in step.
            case (HitData.HitType)22:        return EffectIcon("Burning");
            case HitData.HitType.Poisoned:   return EffectIcon("Poison");
            case HitData.HitType.Smoke:      return EffectIcon("Smoked");
            case HitData.HitType.Tree:       return ItemIcon("Wood");
            case HitData.HitType.Structural: return ItemIcon("Stone");
            case HitData.HitType.Self:       return SkillIcon(Skills.SkillType.BloodMagic);
            default:                         return null;
        }
    }

    internal static string CauseName(HitData.HitType cause)
    {
        switch (cause)
        {
            case HitData.HitType.Fall:       return L10n.Game("$item_falldamage", "Fall damage");
            case HitData.HitType.Freezing:   return L10n.Game("$se_freezing_name", "Freezing");
            case HitData.HitType.Burning:    return L10n.Game("$se_burning_name", "Burning");
            case HitData.HitType.Poisoned:   return L10n.Game("$se_poison_name", "Poison");
            case HitData.HitType.Smoke:      return L10n.Game("$se_smoked_name", "Smoked");
            case HitData.HitType.Drowning:
            case HitData.HitType.Water:      return L10n.T("cause_drowning");
            case HitData.HitType.CinderFire:
            case HitData.HitType.AshlandOcean:
            case (HitData.HitType)22:        return L10n.T("cause_lava");
            case HitData.HitType.Tree:       return L10n.T("cause_tree");
            case HitData.HitType.Self:       return L10n.T("cause_self");
            // Any cause not listed gets the generic world name, Structural included, even though
            // it has an icon.
            default:                         return L10n.T("cause_world");
        }
    }

    /// <summary>The killer's display name: the exact name for a player, else the
    /// (localized) creature or environment name.</summary>
    internal static string WhoName(Who who)
    {
        // Player names are shown exactly as given and never passed through localization.
        if (who.IsPlayer) return who.Name;
        if (string.IsNullOrEmpty(who.Name)) return CauseName(who.Cause);
        return Localization.instance == null ? who.Name : Localization.instance.Localize(who.Name);
    }

    /// <summary>A label for a killer with its level appended as stars (the native combat
    /// star sprite): one star per level above the first for a creature, none for a player
    /// or the environment. Returns the text label.</summary>
    internal static TMP_Text WhoLabel(Art art, Transform parent, Who who, float x, float y, float w, float h, float size, Color color)
    {
        string name = WhoName(who);
        // One star per level above the first, at most five, so level 3 shows two.
        int stars = who.IsPlayer ? 0 : Mathf.Clamp(who.Level - 1, 0, 5);
        Sprite star = stars > 0 ? StarSprite() : null;
        float starSize = Mathf.Round(size * 0.8f);
        // Stars overlap by 2 px and 4 px is reserved past them. At size 16 a star is 13 px, so two
        // stars take 26 px.
        float starsW = star != null ? stars * (starSize - 2f) + 4f : 0f;
        TMP_Text t = Text(art, parent, name, x, y, w - starsW, h, size, color);
        if (star == null) return t;
        // Stars start 3 px after the name's measured width, capped at the label's box.
        float sx = x + Mathf.Min(w - starsW, t.GetPreferredValues(name).x) + 3f;
        for (int i = 0; i < stars; i++) Image(parent, star, sx + i * (starSize - 2f), y + (h - starSize) / 2f, starSize, starSize, Color.white);
        return t;
    }
    private static Sprite _star;

    /// <summary>The native combat level star (EnemyHud's own pip image).</summary>
    internal static Sprite StarSprite()
    {
        // Only a found sprite is cached, so a miss before the enemy HUD exists is retried.
        if (_star != null) return _star;
        EnemyHud enemyHud = EnemyHud.instance;
        Transform level = enemyHud != null && enemyHud.m_baseHud != null ? enemyHud.m_baseHud.transform.Find("level_2") : null;
        Image pip = level != null ? level.GetComponentInChildren<Image>(true) : null;
        _star = pip != null ? pip.sprite : null;
        return _star;
    }

    internal static Sprite WhoIcon(Who who)
    {
        if (who.IsPlayer) return null;
        // A creature with a prefab always gets its trophy icon, even when that is null; it never
        // falls back to a cause icon.
        if (!string.IsNullOrEmpty(who.Prefab)) return TrophyIcon(who.Prefab);
        return CauseIcon(who.Cause);
    }

    internal static void ClearCache()
    {
        // Clears only the icon cache; the star sprite and the borrowed skin are kept.
        _icons.Clear();
    }
}
