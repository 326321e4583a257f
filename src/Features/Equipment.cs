/*
 * Adds two equipment helpers, each set up by BindConfig and driven by Harmony postfixes on game
 * methods. For low ammo, a postfix on the Hud's frame update builds one on-screen warning object
 * once a local player exists. A postfix on ammo use checks the stack left after a successful shot
 * by the local player and, on an exact match with a configured count, fills that object and starts
 * its timer and tone. The warning's own Update then fades it out and keeps it above the Hud slot
 * showing the same icon. For auto repair, opening the inventory screen restores each item the
 * game's own repair check accepts at the current station. BindConfig must run before these patches
 * fire, since they read the entries with no null checks.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features
{
  internal static class AmmoWarning
  {
    private const string Section = "Low Ammo";

    /// <summary>
    /// Accessor for the attack's private m_character field, built on first use in AfterShot and
    /// reused for every later shot.
    /// </summary>
    private static AccessTools.FieldRef<Attack, Humanoid> _character;

    internal static ConfigEntry<bool> Enabled;
    /// <summary>
    /// Both counts are compared for equality with what is left, so each warning fires once as the
    /// stack passes that exact number, not on every shot below it.
    /// </summary>
    internal static ConfigEntry<int> FirstWarning;
    internal static ConfigEntry<int> SecondWarning;
    /// <summary>
    /// Time at full opacity, before the FadeSeconds fade: with 3, the box is gone 3.5 seconds after
    /// the shot.
    /// </summary>
    internal static ConfigEntry<float> ShowSeconds;
    internal static ConfigEntry<bool> Sound;
    internal static ConfigEntry<float> SoundVolume;
    internal static ConfigEntry<float> Size;
    internal static ConfigEntry<float> Opacity;
    /// <summary>
    /// Tick applies this anchor while the box is visible, but PlaceBySlot then moves the box
    /// whenever a matching Hud slot is active.
    /// </summary>
    internal static ConfigEntry<float> AnchorX;
    internal static ConfigEntry<float> AnchorY;

    internal static void BindConfig(ConfigFile config)
    {
      Enabled = config.Bind(Section, "Enabled", true,
        "Warn when a shot leaves you low on arrows, bolts or bait.");
      FirstWarning = config.Bind(Section, "FirstWarning", 25,
        ConfigText.Desc("Warn when this many are left. 0 = off.", new AcceptableValueRange<int>(0, 100)));
      SecondWarning = config.Bind(Section, "SecondWarning", 10,
        ConfigText.Desc("Warn again, in red, when this many are left. 0 = off.", new AcceptableValueRange<int>(0, 100)));
      ShowSeconds = config.Bind(Section, "ShowSeconds", 3f,
        ConfigText.Desc("Seconds the warning stays on screen.", new AcceptableValueRange<float>(1f, 10f), null, null, null, 0.5f));
      Sound = config.Bind(Section, "Sound", true,
        ConfigText.Desc("A short low tone with each warning.", label: "Sound"));
      SoundVolume = config.Bind(Section, "SoundVolume", 0.35f,
        ConfigText.Desc("Tone volume, on top of the game's own volume.",
          new AcceptableValueRange<float>(0.05f, 1f), "Sound", () => Sound.Value, "Sound is on", 0.05f));
      Size = config.Bind(Section, "Size", 1f,
        ConfigText.Desc("1 is the normal size.", new AcceptableValueRange<float>(0.75f, 1.5f), "Look", null, null, 0.05f));
      Opacity = config.Bind(Section, "Opacity", 1f,
        ConfigText.Desc("1 is solid; lower shows the game through it.", new AcceptableValueRange<float>(0.2f, 1f), "Look", null, null, 0.05f));
      AnchorX = config.Bind(Section, "AnchorX", 0.5f,
        ConfigText.Desc("Center of the box. 0 is the left of the screen, 1 the right.", new AcceptableValueRange<float>(0f, 1f), "Placement", null, null, 0.01f));
      AnchorY = config.Bind(Section, "AnchorY", 0.2f,
        ConfigText.Desc("Center of the box. 0 is the bottom of the screen, 1 the top.", new AcceptableValueRange<float>(0f, 1f), "Placement", null, null, 0.01f));
    }

    // Hud.Update runs while the Hud is on screen, and the warning is only
    // built once a local player exists - not at the main menu.
    [HarmonyPatch(typeof(Hud), "Update")]
    private static class EnsureOnHud
    {
      private static void Postfix()
      {
        if (Enabled.Value)
          AmmoWarningHud.Ensure();
      }
    }

    // ammoItem has been decremented by the time UseAmmo returns, so m_stack
    // is what is actually left.
    [HarmonyPatch(typeof(Attack), "UseAmmo")]
    private static class AfterShot
    {
      private static void Postfix(Attack __instance, bool __result, ref ItemDrop.ItemData ammoItem)
      {
        // Only successful ammo use is checked, and a null item or shared data leaves nothing to
        // show.
        if (!__result || ammoItem?.m_shared == null || !Enabled.Value)
          return;
        try
        {
          if (_character == null)
            _character = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
          Player player = Player.m_localPlayer;
          // Any humanoid's attack goes through here, so only the local player's shots warn; the
          // cast to object makes this a reference comparison, not Unity's overloaded equality.
          if (player == null || (object)_character(__instance) != player)
            return;

          int left = ammoItem.m_stack;
          int first = FirstWarning.Value;
          int second = SecondWarning.Value;
          // Example with 25 and 10: leaving 25 shows the first warning, leaving 10 the second, and
          // 24 or 11 show nothing. If both settings hold the same number, left == second makes it
          // the second warning.
          if (left <= 0 || (left != first && left != second))
            return;
          AmmoWarningHud.Show(ammoItem, left, left == second);
        }
        catch (Exception e)
        {
          // The catch keeps an error here from escaping into the game's attack code.
          Plugin.Log.LogError($"Low ammo: {e}");
        }
      }
    }
  }

  /// <summary>
  /// The warning: the remaining round's icon, its name and what is left,
  /// above the Hud slot showing the same icon, for a few seconds, with a low tone.
  /// </summary>
  internal class AmmoWarningHud : MonoBehaviour
  {
    private const float Height = 42f;
    private const float IconSize = 32f;
    private const float Pad = 8f;
    private const float MinWidth = 150f;
    /// <summary>
    /// Seconds over which alpha drops from 1 to 0 once ShowSeconds have passed.
    /// </summary>
    private const float FadeSeconds = 0.5f;

    /// <summary>
    /// Once set, Ensure, Show, Preview and Update do nothing, so a broken warning is not rebuilt
    /// every frame.
    /// </summary>
    private static readonly HudKit.FailFlag _failed = new HudKit.FailFlag();
    /// <summary>
    /// The one live warning; OnDestroy clears it.
    /// </summary>
    private static AmmoWarningHud _instance;
    /// <summary>
    /// Both clips are built on the first tone played and then shared.
    /// </summary>
    private static AudioClip _tone;
    private static AudioClip _lowTone;

    /// <summary>
    /// Starting far in the past puts age beyond any ShowSeconds plus fade, so nothing shows before
    /// the first Show.
    /// </summary>
    private float _shownAt = -100f;

    private RectTransform _rect;
    private CanvasGroup _group;
    private Image _icon;
    private TMP_Text _text;
    private AudioSource _audio;
    private bool _previewing;
    /// <summary>
    /// Hud element holding the matching icon; when null, the box stays at the configured anchor.
    /// </summary>
    private RectTransform _slot;
    /// <summary>
    /// Reused for GetWorldCorners, which fills bottom-left, top-left, top-right, bottom-right.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];

    // Called every frame while the Hud is up, so when it is not ready yet
    // this simply tries again.
    internal static void Ensure()
    {
      if (_instance != null || _failed.IsSet)
        return;
      Hud hud = Hud.instance;
      // m_healthText is passed to NewText below, so it must exist before building.
      if (hud == null || hud.m_rootObject == null || hud.m_healthText == null
        || Player.m_localPlayer == null)
        return;
      try
      {
        GameObject go = new GameObject("CyroTec_LowAmmo", typeof(RectTransform), typeof(CanvasGroup));
        go.transform.SetParent(hud.m_rootObject.transform, false);
        AmmoWarningHud w = go.AddComponent<AmmoWarningHud>();
        // Set before the rest of the setup; if a later step throws, the failure flag stops any
        // further use.
        _instance = w;
        w._rect = (RectTransform)go.transform;
        w._rect.pivot = new Vector2(0.5f, 0.5f);
        w._rect.sizeDelta = new Vector2(MinWidth, Height);
        w._group = go.GetComponent<CanvasGroup>();
        // Starts invisible and takes no clicks, so it does not block the Hud beneath it.
        w._group.alpha = 0f;
        w._group.blocksRaycasts = false;
        w._group.interactable = false;

        HudKit.ToastBackground(go.transform);

        w._icon = HudKit.NewImage("icon", go.transform, Color.white);
        w._icon.preserveAspect = true;
        RectTransform ir = w._icon.rectTransform;
        // The icon sits against the left edge, centred vertically, Pad units in.
        ir.anchorMin = ir.anchorMax = new Vector2(0f, 0.5f);
        ir.pivot = new Vector2(0f, 0.5f);
        ir.sizeDelta = new Vector2(IconSize, IconSize);
        ir.anchoredPosition = new Vector2(Pad, 0f);

        w._text = HudKit.NewText(hud.m_healthText, go.transform, "text", TextAlignmentOptions.Left,
          HudKit.Parchment, 20f);
        // The text offsets leave 8 + 32 + 8 = 48 units on the left for the icon and Pad on the
        // right.
        w._text.rectTransform.offsetMin = new Vector2(Pad + IconSize + 8f, 0f);
        w._text.rectTransform.offsetMax = new Vector2(-Pad, 0f);

        w._audio = HudKit.NewAudio(go);
      }
      catch (Exception e)
      {
        _failed.Set();
        Plugin.Log.LogError($"Low ammo disabled for this session: {e}");
      }
    }

    private void OnDestroy()
    {
      if (_instance == this) _instance = null;
    }

    /// <summary>
    /// last picks the second-level colour and tone.
    /// </summary>
    internal static void Show(ItemDrop.ItemData ammo, int left, bool last)
    {
      AmmoWarningHud w = _instance;
      if (w == null || _failed.IsSet)
        return;
      w.Fill(ammo, left, last);
      // Must follow Fill, which sets the sprite searched for; the slot is looked up again each
      // time because it may differ between rounds.
      w._slot = w.FindSlot(w._icon.sprite);
      // Resetting the time restarts the full show-and-fade even if a warning is still fading.
      w._shownAt = Time.time;
      if (AmmoWarning.Sound.Value)
        w.PlayTone(last);
    }

    // Shows the warning for as long as the preview checkbox stays on, using
    // a wood arrow.
    internal static void Preview(bool on)
    {
      AmmoWarningHud w = _instance;
      if (w == null || _failed.IsSet || w._previewing == on)
        return;
      w._previewing = on;
      if (on)
      {
        // If the database or prefab is missing, arrow is null and Fill shows the count with no
        // icon or name.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("ArrowWood") : null;
        ItemDrop.ItemData arrow = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
        // Previews the first count when it is on, otherwise the second in its style. With both at
        // 0, Mathf.Max shows 1.
        int count = AmmoWarning.FirstWarning.Value > 0
          ? AmmoWarning.FirstWarning.Value : AmmoWarning.SecondWarning.Value;
        w.Fill(arrow, Mathf.Max(1, count), AmmoWarning.FirstWarning.Value == 0);
        w._slot = w.FindSlot(w._icon.sprite);
      }
      else
      {
        // Pushing the time far back hides the box at once instead of fading it.
        w._shownAt = -100f;
      }
    }

    private void Fill(ItemDrop.ItemData ammo, int left, bool last)
    {
      // A null sprite turns the Image off so it does not draw as a plain white square.
      _icon.sprite = ammo != null ? ammo.GetIcon() : null;
      _icon.enabled = _icon.sprite != null;
      string key = ammo?.m_shared?.m_name ?? "";
      // Falls back to the raw name key when no Localization exists.
      string name = Localization.instance != null ? Localization.instance.Localize(key) : key;
      Color col = last ? HudKit.Bad : HudKit.Warn;
      string body = $"{name}  <color=#{HudKit.Hex(col)}>{L10n.T("ammo_left", left.ToString())}</color>";
      _text.text = body;
      // Width example: text 120 wide gives 8 + 32 + 8 + 120 + 8 + 4 = 180; text under 90 wide
      // keeps MinWidth of 150.
      float textWidth = Mathf.Ceil(_text.GetPreferredValues(body).x);
      _rect.sizeDelta = new Vector2(
        Mathf.Max(MinWidth, Pad + IconSize + 8f + textWidth + Pad + 4f), Height);
    }

    /// <summary>
    /// An error in Tick sets the failure flag and destroys the object; OnDestroy then clears
    /// _instance, and the flag keeps Ensure from rebuilding it.
    /// </summary>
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
        Plugin.Log.LogError($"Low ammo disabled for this session after an error: {e}");
        Destroy(gameObject);
      }
    }

    private void Tick()
    {
      // Hidden, without losing its timer, while disabled, while HudKit disallows it, or with no
      // player.
      if (!AmmoWarning.Enabled.Value || !HudKit.Allowed || Player.m_localPlayer == null)
      {
        _group.alpha = 0f;
        return;
      }

      float alpha;
      if (_previewing)
      {
        // Solid, so the slider can be seen working rather than fighting a fade.
        alpha = 1f;
      }
      else
      {
        float age = Time.time - _shownAt;
        float show = AmmoWarning.ShowSeconds.Value;
        // Example with ShowSeconds 3: age 3.25 gives 1 - 0.25 / 0.5 = 0.5, and age 3.5 or more
        // gives 0.
        alpha = age <= show ? 1f : Mathf.Clamp01(1f - (age - show) / FadeSeconds);
        // The timer keeps running behind these screens, so a warning whose time ran out while one
        // was open does not come back.
        if (InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible())
          alpha = 0f;
      }
      // Opacity scales the computed alpha, so a full warning at Opacity 0.6 draws at 0.6.
      _group.alpha = alpha * AmmoWarning.Opacity.Value;

      // Layout is only updated while the box can be seen.
      if (alpha > 0f)
      {
        float size = AmmoWarning.Size.Value;
        // Scale is set only when it changes.
        if (!Mathf.Approximately(_rect.localScale.x, size))
          _rect.localScale = new Vector3(size, size, 1f);
        Vector2 anchor = new Vector2(AmmoWarning.AnchorX.Value, AmmoWarning.AnchorY.Value);
        _rect.anchorMin = anchor;
        _rect.anchorMax = anchor;
        _rect.anchoredPosition = Vector2.zero;
        // A slot that is hidden leaves the box at its anchor.
        if (_slot != null && _slot.gameObject.activeInHierarchy)
          PlaceBySlot();
      }
    }

    /// <summary>
    /// Returns the first active Image under the Hud root with the same sprite, skipping the
    /// warning's own icon, and gives its parent as the slot unless that parent is the Hud root;
    /// null when nothing matches.
    /// </summary>
    private RectTransform FindSlot(Sprite icon)
    {
      Hud hud = Hud.instance;
      if (icon == null || hud == null || hud.m_rootObject == null)
        return null;
      foreach (Image img in hud.m_rootObject.GetComponentsInChildren<Image>(false))
      {
        if (img.sprite != icon || img.transform.IsChildOf(transform))
          continue;
        RectTransform frame = img.rectTransform.parent as RectTransform;
        return frame != null && frame != hud.m_rootObject.transform
          ? frame : img.rectTransform;
      }
      return null;
    }

    /// <summary>
    /// Works in world space: centres the box on the slot horizontally with its bottom Pad above the
    /// slot's top, scaled by the box's own scale so Size is honoured.
    /// </summary>
    private void PlaceBySlot()
    {
      _slot.GetWorldCorners(_corners);
      float cx = (_corners[0].x + _corners[2].x) * 0.5f;
      float slotTop = _corners[1].y;
      float slotBottom = _corners[0].y;
      float halfH = _rect.rect.height * 0.5f * _rect.lossyScale.y;
      float gap = Pad * _rect.lossyScale.y;
      float cy = slotTop + gap + halfH;
      if (_rect.parent is RectTransform parent)
      {
        parent.GetWorldCorners(_corners);
        // If the top would pass the parent's top edge, the box goes below the slot instead; x is
        // then clamped so the box stays inside the parent's width.
        if (cy + halfH > _corners[1].y)
          cy = slotBottom - gap - halfH;
        float halfW = _rect.rect.width * 0.5f * _rect.lossyScale.x;
        cx = Mathf.Clamp(cx, _corners[0].x + halfW, _corners[2].x - halfW);
      }
      _rect.position = new Vector3(cx, cy, _rect.position.z);
    }

    private void PlayTone(bool last)
    {
      if (_audio == null)
        return;
      if (_tone == null)
        _tone = HudKit.Tone("CyroTec_AmmoLow", 0.3f, new HudKit.Note(392f, 0f, 0.28f, 12f));
      if (_lowTone == null)
        _lowTone = HudKit.Tone("CyroTec_AmmoLast", 0.4f,
          new HudKit.Note(392f, 0f, 0.18f, 14f),
          new HudKit.Note(311.13f, 0.14f, 0.25f, 12f));
      // last picks the two-note clip; the plain warning plays the single note.
      _audio.PlayOneShot(last ? _lowTone : _tone, General.Vol(AmmoWarning.SoundVolume.Value));
    }
  }

  internal static class AutoRepair
  {
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> EquippedOnly;
    internal static ConfigEntry<bool> Announce;

    private const string Section = "Auto Repair";

    /// <summary>
    /// Delegate to the inventory screen's private CanRepair, built on first use and reused for each
    /// item.
    /// </summary>
    private static Func<InventoryGui, ItemDrop.ItemData, bool> _canRepair;

    internal static void BindConfig(ConfigFile config)
    {
      Enabled = config.Bind(Section, "Enabled", true,
        "Opening a crafting station repairs every item it can, as if you pressed its repair button for each.");
      EquippedOnly = config.Bind(Section, "EquippedOnly", false,
        "Repair only what you are wearing and holding, not spare gear in your bags.");
      Announce = config.Bind(Section, "Announce", true,
        "Say how many items were repaired, in the middle of the screen.");
    }

    private static void RepairAll(InventoryGui gui)
    {
      Player player = Player.m_localPlayer;
      if (player == null)
        return;
      CraftingStation station = player.GetCurrentCraftingStation();
      // Nothing happens without a station that can repair and is usable by the player.
      if (station == null || !station.m_canRepair || !station.CheckUsable(player, false))
        return;
      if (_canRepair == null)
        _canRepair = AccessTools.MethodDelegate<Func<InventoryGui, ItemDrop.ItemData, bool>>(
          AccessTools.Method(typeof(InventoryGui), "CanRepair"));

      List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
      // The inventory fills this list; EquippedOnly then narrows it to equipped items.
      player.GetInventory().GetWornItems(worn);
      int count = 0;
      string last = null;
      foreach (ItemDrop.ItemData item in worn)
      {
        if (EquippedOnly.Value && !item.m_equipped)
          continue;
        if (!_canRepair(gui, item))
          continue;
        float max = item.GetMaxDurability();
        // The crafting raise uses durability before it is restored, so this order matters.
        // Example: 30 of 120 gives 1 - 0.25 = 0.75.
        player.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / max);
        item.m_durability = max;
        count++;
        last = item.m_shared.m_name;
      }
      // No effect or message when nothing was repaired.
      if (count == 0)
        return;

      station.m_repairItemDoneEffects.Create(
        station.transform.position, Quaternion.identity, null, 1f);
      if (Announce.Value)
        player.Message(MessageHud.MessageType.Center, count == 1
          ? Localization.instance.Localize("$msg_repaired", last)
          : L10n.T("repaired_items", count.ToString()));
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    private static class RepairOnOpen
    {
      private static void Postfix(InventoryGui __instance)
      {
        // The try keeps an error here from escaping into the game's own Show.
        try
        {
          if (Enabled.Value)
            RepairAll(__instance);
        }
        catch (Exception e)
        {
          Plugin.Log.LogError($"Auto repair: {e}");
        }
      }
    }
  }
}
