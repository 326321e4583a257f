/*
 * Shows a HUD panel listing building materials while the player is in place mode. A Harmony
 * postfix on Hud.Update calls Ensure every frame until the single BuildMaterialsHud instance is
 * built under the HUD root. That component's Update runs Tick, which hides the panel outside
 * building, refreshes rows at most every 0.2 s and positions the panel every frame. Refresh lists
 * the selected piece's costs first, then the configured common materials, then materials named in
 * OtherMaterials. A shared name set keeps each item to one row. Resolve turns item names into
 * ObjectDB data, and any thrown error sets a static flag that turns the panel off for the rest of
 * the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CyroTec.Features
{
    /// <summary>
    /// While a build tool is equipped, lists the materials your character carries, and against
    /// the selected piece, so you can tell whether building it leaves you enough.
    /// </summary>
    internal static class BuildMaterials
    {
        /// <summary>
        /// Always lists the row even at zero. WhenKnown needs some carried or the player to know
        /// the material. WhenCarried needs at least one. Never hides it.
        /// </summary>
        internal enum Show { Always, WhenKnown, WhenCarried, Never }
        internal enum Place { BesideBuildInfo, Custom }

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> SelectedPiece;
        /// <summary>
        /// Parallel to Materials: entry i controls Materials[i], and Refresh reads it by the same
        /// index as _common.
        /// </summary>
        internal static ConfigEntry<Show>[] MaterialShow;
        internal static ConfigEntry<string> OtherMaterials;
        internal static ConfigEntry<bool> CanBuildCount;
        internal static ConfigEntry<Place> Placement;
        internal static ConfigEntry<float> AnchorX;
        internal static ConfigEntry<float> AnchorY;

        private const string Section = "Build Materials";

        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "While a build tool is out, count the materials you carry, so you can watch your wood and stone as you build.");
            SelectedPiece = config.Bind(Section, "SelectedPiece", true,
                "List what the selected piece costs, each with how many you carry. Red when you are short.");
            CanBuildCount = config.Bind(Section, "CanBuildCount", true,
                "Show how many of the selected piece your materials cover.");
            Placement = config.Bind(Section, "Placement", Place.BesideBuildInfo,
                "Beside Build Info: right of the selected-piece box at the bottom center. Custom: placed by Anchor X and Anchor Y.");
            AnchorX = config.Bind(Section, "AnchorX", 0.8f,
                new ConfigDescription("Custom placement: left edge (0 = left of screen, 1 = right).", new AcceptableValueRange<float>(0f, 1f)));
            AnchorY = config.Bind(Section, "AnchorY", 0.1f,
                new ConfigDescription("Custom placement: bottom edge (0 = bottom of screen, 1 = top).", new AcceptableValueRange<float>(0f, 1f)));

            // Materials is a static readonly initializer, so it is already filled when this runs,
            // despite coming later in the file.
            MaterialShow = new ConfigEntry<Show>[Materials.Length];
            for (int i = 0; i < Materials.Length; i++)
            {
                // Each material gets its own config key, defaulting to the show value in its
                // Materials tuple.
                string name = ConfigText.Pretty(Materials[i].key);
                MaterialShow[i] = config.Bind(Section, Materials[i].key, Materials[i].show,
                    $"When to list {name}. When Known: once your character has picked one up. When Carried: only while you have some.");
            }

            OtherMaterials = config.Bind(Section, "OtherMaterials", "",
                "More materials to always list, by the names the game shows, separated by commas (for example: Copper, Deer Hide).");
        }

        /// <summary>Config key, internal item name, default show.</summary>
        internal static readonly (string key, string item, Show show)[] Materials =
        {
            ("Wood",         "Wood",        Show.WhenKnown),
            ("Stone",        "Stone",       Show.WhenKnown),
            ("CoreWood",     "RoundLog",    Show.WhenKnown),
            ("FineWood",     "FineWood",    Show.WhenKnown),
            ("Resin",        "Resin",       Show.WhenCarried),
            ("BronzeNails",  "BronzeNails", Show.WhenCarried),
            ("IronNails",    "IronNails",   Show.WhenCarried),
            ("BlackMarble",  "BlackMarble", Show.WhenCarried),
            ("YggdrasilWood","YggdrasilWood", Show.WhenCarried),
            ("Grausten",     "Grausten",    Show.WhenCarried),
            ("Ashwood",      "Blackwood",   Show.WhenCarried),
        };

        /// <summary>
        /// Runs every HUD frame. Ensure returns at once once the panel exists or has failed, so the
        /// repeated calls cost little.
        /// </summary>
        [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
        private static class EnsureOnHud { private static void Postfix() { if (Enabled.Value) BuildMaterialsHud.Ensure(); } }
    }

    /// <summary>
    /// A single instance, held in _instance. Rows are created on demand and reused.
    /// </summary>
    internal class BuildMaterialsHud : MonoBehaviour
    {
        private const float Width = 210f;
        private const float RowHeight = 28f;
        private const float Pad = 6f;
        private const float Gap = 12f;
        /// <summary>
        /// Throttle for Refresh. Placement still updates every frame so the panel follows the build
        /// box.
        /// </summary>
        private const float RefreshSeconds = 0.2f;
        private static BuildMaterialsHud _instance;
        /// <summary>
        /// Static, so once set it also stops Ensure from rebuilding the panel after the component
        /// is destroyed.
        /// </summary>
        private static bool _failed;

        private RectTransform _rect;
        private CanvasGroup _group;
        private TMP_Text _template;
        private RectTransform _buildInfo;
        private float _nextRefresh;

        /// <summary>
        /// Materials resolved from OtherMaterials, deduplicated, in typed order.
        /// </summary>
        private readonly List<ItemDrop.ItemData.SharedData> _other = new();
        private readonly List<Row> _rows = new();
        private readonly Vector3[] _corners = new Vector3[4];
        /// <summary>
        /// Resolved item data in the same order as BuildMaterials.Materials. A null entry is an
        /// item that was not found, and Refresh skips it.
        /// </summary>
        private ItemDrop.ItemData.SharedData[] _common;
        /// <summary>
        /// The OtherMaterials text that _other was built from. Resolve uses it to notice when the
        /// field has changed.
        /// </summary>
        private string _otherFrom;
        private TMP_Text _footer;

        private class Row { public GameObject Root; public UnityEngine.UI.Image Icon; public TMP_Text Name; public TMP_Text Count; }

        internal static void Ensure()
        {
            // Ensure is called every frame, so it returns quietly until the HUD root, the health
            // text and the local player all exist.
            if (_instance != null || _failed) return;
            var hud = Hud.instance;
            if (hud == null || hud.m_rootObject == null || hud.m_healthText == null || Player.m_localPlayer == null) return;
            try
            {
                var go = new GameObject("CyroTec_BuildMaterials", typeof(RectTransform), typeof(CanvasGroup));
                go.transform.SetParent(hud.m_rootObject.transform, false);
                _instance = go.AddComponent<BuildMaterialsHud>();
                _instance._rect = (RectTransform)go.transform;
                _instance._rect.pivot = Vector2.zero;
                _instance._rect.sizeDelta = new Vector2(Width, 40);
                _instance._group = go.GetComponent<CanvasGroup>();
                // Starts hidden, and raycasts are off so the panel never takes clicks meant for
                // the game.
                _instance._group.alpha = 0;
                _instance._group.blocksRaycasts = false;
                _instance._group.interactable = false;
                HudKit.ToastBackground(go.transform);

                // The health text is used as the template for every text this panel creates.
                _instance._template = hud.m_healthText;
                // May be null. Place then falls back to the fixed bottom-center offset.
                _instance._buildInfo = hud.m_buildHud != null ? hud.m_buildHud.transform.Find("SelectedInfo") as RectTransform : null;
                _instance._footer = HudKit.NewText(_instance._template, go.transform, "footer",
                    TextAlignmentOptions.MidlineLeft, HudKit.Muted, 15);
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError("Build materials disabled for this session: " + e);
            }
        }

        private void OnDestroy()
        {
            // Clears the slot so Ensure can build a new panel if the HUD is recreated. This does
            // not happen after a failure, because _failed stays set.
            if (_instance == this) _instance = null;
        }

        private void Update()
        {
            if (_failed) return;
            try { Tick(); }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError("Build materials disabled for this session after an error: " + e);
                // Destroying the object runs OnDestroy, which clears _instance. _failed blocks any
                // rebuild.
                Destroy(gameObject);
            }
        }

        private void Tick()
        {
            var player = Player.m_localPlayer;
            bool building = player != null && player.InPlaceMode();
            // Lets the settings window preview the panel outside place mode. Refresh then gets no
            // piece, so only carried materials are listed.
            bool preview = SettingsWindow.IsOpen && SettingsWindow.Previewing;
            if (!BuildMaterials.Enabled.Value || player == null || !(building || preview) || InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible())
            {
                _group.alpha = 0;
                return;
            }

            // Unscaled time, so the throttle still runs when game time is paused or slowed.
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + RefreshSeconds;
                Refresh(player, building ? player.GetSelectedPiece() : null);
            }
            // Visible only when the last refresh activated at least one row. Rows are filled from
            // index 0, so row 0 tells whether any row is shown.
            _group.alpha = _rows.Count > 0 && _rows[0].Root.activeSelf ? 1 : 0;
            Place();
        }

        private void Refresh(Player player, Piece piece)
        {
            var inventory = player.GetInventory();
            int shown = 0;
            // Starts at int.MaxValue so the first requirement sets it. Integer division gives
            // whole builds: needing 2 wood and 1 stone while carrying 7 wood and 3 stone gives
            // min(3, 3) = 3.
            int canBuild = int.MaxValue;
            bool selectedAny = false;
            var inList = new HashSet<string>();

            // Materials the selected piece calls for, with how many you carry
            if (piece != null && BuildMaterials.SelectedPiece.Value && piece.m_resources != null)
            {
                foreach (var requirement in piece.m_resources)
                {
                    var item = requirement?.m_resItem?.m_itemData?.m_shared;
                    // Null links, zero amounts and a second requirement for the same item are
                    // skipped. This also keeps the division below from dividing by zero.
                    if (item == null || requirement.m_amount <= 0 || !inList.Add(item.m_name)) continue;
                    int have = inventory.CountItems(item.m_name);
                    selectedAny = true;
                    canBuild = Mathf.Min(canBuild, have / requirement.m_amount);
                    var color = have >= requirement.m_amount ? HudKit.Parchment : HudKit.Warn;
                    // Count shows as "have /need", with the need smaller and muted, for example "7
                    // /2". It turns to the warning color when carried is less than needed.
                    SetRow(shown++, item, $"{have}<size=75%><color=#{Hex(HudKit.Muted)}>  /{requirement.m_amount}</color></size>", color);
                }
            }

            // Runs on every refresh. It returns early unless the data is missing or OtherMaterials
            // has changed.
            Resolve();
            // With the hoe or cultivator out, the common and typed materials are hidden, and only
            // the selected piece's costs can be listed.
            bool showingStuff = !UsingTerrainTool(player);

            // The materials you carry
            if (_common != null && showingStuff)
            {
                for (int i = 0; i < _common.Length; i++)
                {
                    var item = _common[i];
                    if (item == null || inList.Contains(item.m_name)) continue;
                    int have = inventory.CountItems(item.m_name);
                    // Index i pairs _common[i] with its own config entry. Items already listed for
                    // the piece were skipped above.
                    bool show = BuildMaterials.MaterialShow[i].Value switch
                    {
                        BuildMaterials.Show.Always => true,
                        BuildMaterials.Show.WhenCarried => have > 0,
                        BuildMaterials.Show.WhenKnown => have > 0 || player.IsKnownMaterial(item.m_name),
                        _ => false
                    };
                    if (show && inList.Add(item.m_name)) SetRow(shown++, item, have.ToString(), HudKit.Parchment);
                }
            }

            // Others you asked for by name
            foreach (var item in _other)
            {
                if (!showingStuff || !inList.Add(item.m_name)) continue;
                int have = inventory.CountItems(item.m_name);
                SetRow(shown++, item, have.ToString(), HudKit.Parchment);
            }

            // Rows beyond this refresh's count are deactivated but kept for reuse.
            for (int i = shown; i < _rows.Count; i++) _rows[i].Root.SetActive(false);

            // The no-cost cheat or the piece's free-build global key makes a count meaningless, so
            // the footer is hidden.
            bool unlimited = piece != null && (player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()));
            bool showFooter = BuildMaterials.CanBuildCount.Value && selectedAny && !unlimited;
            _footer.gameObject.SetActive(showFooter);
            if (showFooter)
            {
                _footer.text = canBuild > 0
                    ? $"Enough for <color=#{Hex(HudKit.Gold)}>{canBuild}</color>"
                    : "<color=#" + Hex(HudKit.Warn) + ">Not enough</color>";
            }

            int lines = shown + (showFooter ? 1 : 0);
            for (int i = 0; i < shown; i++) Lay((RectTransform)_rows[i].Root.transform, i);
            if (showFooter) Lay(_footer.rectTransform, shown);
            // Height is 28 per line plus a 12 gap, with at least one line. Three rows and a footer
            // give 4 * 28 + 12 = 124.
            _rect.sizeDelta = new Vector2(Width, RowHeight * Mathf.Max(1, lines) + Gap);
        }

        private void Lay(RectTransform rt, int i)
        {
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 1);
            // Row i spans from 6 + 28i to 6 + 28(i + 1) below the top. Row 2 sits between -62 and
            // -90. The footer is indented 4 extra units.
            rt.offsetMin = new Vector2(Pad + (rt == _footer.rectTransform ? 4 : 0), -Pad - RowHeight * (i + 1));
            rt.offsetMax = new Vector2(-Pad, -Pad - RowHeight * i);
        }

        private void SetRow(int index, ItemDrop.ItemData.SharedData shared, string count, Color countColor)
        {
            while (_rows.Count <= index) _rows.Add(NewRow());
            var row = _rows[index];
            row.Root.SetActive(true);
            var icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
            row.Icon.sprite = icon;
            // An Image with no sprite would draw a plain rectangle, so it is disabled instead.
            row.Icon.enabled = icon != null;
            row.Name.text = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : shared.m_name;
            row.Count.text = count;
            row.Count.color = countColor;
        }

        private Row NewRow()
        {
            var go = new GameObject("row", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var icon = HudKit.NewImage("icon", go.transform, Color.white);
            icon.preserveAspect = true;
            var ir = icon.rectTransform;
            // Icon is 24 x 24, centered vertically on the row's left edge.
            ir.anchorMin = ir.anchorMax = new Vector2(0, 0.5f);
            ir.pivot = new Vector2(0, 0.5f);
            ir.sizeDelta = new Vector2(24, 24);
            ir.anchoredPosition = Vector2.zero;

            var name = HudKit.NewText(_template, go.transform, "name", TextAlignmentOptions.MidlineLeft, HudKit.Parchment, 16);
            name.overflowMode = TextOverflowModes.Ellipsis;
            // The name starts just right of the icon and stops 78 units from the right. The count
            // box sits in that space, and long names end with an ellipsis.
            name.rectTransform.offsetMin = new Vector2(24 + Pad, 0);
            name.rectTransform.offsetMax = new Vector2(-78, 0);

            var count = HudKit.NewText(_template, go.transform, "count", TextAlignmentOptions.MidlineRight, HudKit.Parchment, 18);
            var cr = count.rectTransform;
            cr.anchorMin = new Vector2(1, 0);
            cr.anchorMax = new Vector2(1, 1);
            cr.pivot = new Vector2(1, 0.5f);
            // Count box is 76 wide, right-aligned and inset 2 from the row's right edge.
            cr.sizeDelta = new Vector2(76, 0);
            cr.anchoredPosition = new Vector2(-2, 0);

            return new Row { Root = go, Icon = icon, Name = name, Count = count };
        }

        private void Resolve()
        {
            string otherText = BuildMaterials.OtherMaterials.Value ?? "";
            // && binds tighter than ||, so it returns when already resolved with unchanged text,
            // or when ObjectDB is not loaded yet. A later call retries.
            if (_common != null && otherText == _otherFrom || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;

            var byName = new Dictionary<string, ItemDrop.ItemData.SharedData>();
            var byDisplay = new Dictionary<string, ItemDrop.ItemData.SharedData>();
            foreach (var go in ObjectDB.instance.m_items)
            {
                var shared = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared == null) continue;
                // Keys go through Key, so prefab names match without regard to spaces or case. A
                // later prefab with the same key replaces an earlier one.
                byName[Key(go.name)] = shared;
                string display = Key(Localization.instance != null ? Localization.instance.Localize(shared.m_name) : shared.m_name);
                // For display names the first item wins, so two items that translate alike keep
                // the earlier one.
                if (!byDisplay.ContainsKey(display)) byDisplay[display] = shared;
            }

            // Common materials are looked up only once. Items that are missing are logged and stay
            // null for the session.
            if (_common == null)
            {
                _common = new ItemDrop.ItemData.SharedData[BuildMaterials.Materials.Length];
                for (int i = 0; i < _common.Length; i++)
                {
                    byName.TryGetValue(Key(BuildMaterials.Materials[i].item), out _common[i]);
                    if (_common[i] == null) Plugin.Log.LogWarning("Build materials: item '" + BuildMaterials.Materials[i].item + "' not found.");
                }
            }

            // Typed names are found again whenever the field changes, not only at startup.
            _otherFrom = otherText;
            _other.Clear();
            foreach (string typed in otherText.Split(','))
            {
                string name = Key(typed);
                if (name.Length == 0) continue;
                // Display names are tried first, then prefab names. "Deer Hide" becomes "deerhide"
                // for both lookups. An unknown name is logged and skipped.
                if (!byDisplay.TryGetValue(name, out var item) && !byName.TryGetValue(name, out item))
                {
                    Plugin.Log.LogWarning("Build materials: no item named '" + typed.Trim() + "'.");
                    continue;
                }
                // Two typed names for the same item produce one row.
                if (!_other.Contains(item)) _other.Add(item);
            }
        }

        private static bool UsingTerrainTool(Player player)
        {
            // Checked through the equipped items' drop prefab names, which do not change with the
            // game's language.
            if (!player.InPlaceMode()) return false;
            // The hoe and the cultivator level the ground and lay soil. Neither has a piece to price.
            foreach (var item in player.GetInventory().GetEquippedItems())
            {
                string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                if (prefab == "Hoe" || prefab == "Cultivator") return true;
            }
            return false;
        }

        /// <summary>
        /// Strips all whitespace and lowercases: "Deer Hide" and "deerhide" give the same key.
        /// </summary>
        private static string Key(string s) => new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
        /// <summary>
        /// RGB only, no alpha, for use in TMP &lt;color=#...&gt; tags.
        /// </summary>
        private static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

        private void Place()
        {
            bool beside = BuildMaterials.Placement.Value == BuildMaterials.Place.BesideBuildInfo;
            if (beside && _buildInfo != null && _buildInfo.gameObject.activeInHierarchy)
            {
                // World corners run clockwise from bottom-left, so 0 is bottom-left and 2 is
                // top-right.
                _buildInfo.GetWorldCorners(_corners);
                float infoRight = _corners[2].x, infoLeft = _corners[0].x, bottom = _corners[0].y;
                // Gap and width are scaled from canvas units to the same world units as the
                // corners.
                float gap = Gap * _rect.lossyScale.x;
                float width = _rect.rect.width * _rect.lossyScale.x;
                // Goes right of the build box if it fits before the screen's right edge, otherwise
                // left of it. Box right 1200, gap 12, width 210 gives 1422 ≤ 1920, so x = 1212.
                float x = infoRight + gap + width <= Screen.width ? infoRight + gap : infoLeft - gap - width;
                _rect.anchorMin = _rect.anchorMax = Vector2.zero;
                // The pivot is at zero, so this puts the panel's bottom-left at that point, level
                // with the box's bottom.
                _rect.position = new Vector3(x, bottom, _rect.position.z);
                return;
            }

            // Used when Custom is chosen, or when the build box is missing or hidden. The beside
            // mode then uses bottom center with a fixed offset.
            Vector2 anchor = beside ? new Vector2(0.5f, 0) : new Vector2(BuildMaterials.AnchorX.Value, BuildMaterials.AnchorY.Value);
            _rect.anchorMin = _rect.anchorMax = anchor;
            // With a zero pivot, Custom puts the panel's bottom-left corner exactly at the
            // AnchorX, AnchorY screen fraction.
            _rect.anchoredPosition = beside ? new Vector2(270, 95) : Vector2.zero;
        }
    }
}
