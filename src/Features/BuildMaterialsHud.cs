/*
 * Shows a panel beside the build menu that lists the materials the selected build piece needs,
 * with how many of each you carry. Ensure builds one panel under the game HUD's root. Update calls
 * Tick every frame. Tick hides the panel, or at most every 0.2 unscaled seconds calls Refresh to
 * fill the rows. The rows come from the piece's cost, then a fixed common list, then names the
 * player typed; Resolve matches those last two against ObjectDB. Place then positions the panel
 * each frame. Rows are pooled in _rows and reused. A static fail flag stops the panel for the rest
 * of the session after any exception.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features
{
    /// <summary>
    /// The materials the selected build piece needs, against what you carry,
    /// as a box of icons and counts beside the build menu.
    /// </summary>
    internal class BuildMaterialsHud : MonoBehaviour
    {
        /// <summary>
        /// Width is the narrowest the panel gets and MaxWidth the widest; Refresh clamps its
        /// measured width between them.
        /// </summary>
        private const float Width = 210f, MaxWidth = 380f;
        /// <summary>
        /// MinCountWidth is the narrowest count column. RowHeight is each row's vertical step and
        /// Pad the inset from the top and sides. Gap is both the extra height below the rows and
        /// the horizontal space between the panel and the build info box.
        /// </summary>
        private const float MinCountWidth = 76f, RowHeight = 28f, Pad = 6f, Gap = 12f;
        /// <summary>
        /// Counted in unscaled time, so refreshes go on while game time is slowed or paused.
        /// </summary>
        private const float RefreshSeconds = 0.2f;

        /// <summary>
        /// Ensure returns early while this is set, and OnDestroy clears it, so a destroyed panel
        /// can be rebuilt by a later Ensure.
        /// </summary>
        private static BuildMaterialsHud _instance;
        /// <summary>
        /// Static, so a failure in one panel also keeps Ensure from building a new one afterwards.
        /// </summary>
        private static readonly HudKit.FailFlag _failed = new HudKit.FailFlag();

        private RectTransform _rect;
        private CanvasGroup _group;
        /// <summary>
        /// The game's health text, used as a template so every new text takes its font and style.
        /// </summary>
        private TMP_Text _template;
        /// <summary>
        /// Null when the build HUD or its "SelectedInfo" child is missing; Place then falls back to
        /// anchoring.
        /// </summary>
        private RectTransform _buildInfo;
        /// <summary>
        /// Starts at zero, so the first Tick that shows the panel refreshes at once.
        /// </summary>
        private float _nextRefresh;

        /// <summary>
        /// Returns without doing anything once a panel exists or the flag is set, and waits until
        /// the HUD root, health text and local player all exist.
        /// </summary>
        internal static void Ensure()
        {
            if (_instance != null || _failed.IsSet) return;
            var hud = Hud.instance;
            if (hud == null || hud.m_rootObject == null || hud.m_healthText == null || Player.m_localPlayer == null) return;

            try
            {
                var root = new GameObject("CyroTec_BuildMaterials",
                    typeof(RectTransform), typeof(CanvasGroup));
                // Passing false keeps the local layout values, so the panel sits relative to the
                // HUD root rather than to world space.
                root.transform.SetParent(hud.m_rootObject.transform, false);

                var box = root.AddComponent<BuildMaterialsHud>();
                _instance = box;
                box._rect = (RectTransform)root.transform;
                // With the pivot at the bottom-left, resizing keeps that corner fixed and the
                // panel grows right and up; Place sets that corner's position.
                box._rect.pivot = Vector2.zero;
                box._rect.sizeDelta = new Vector2(Width, 40f);
                box._group = root.GetComponent<CanvasGroup>();
                // Starts transparent and lets clicks pass through; Tick raises alpha only once a
                // row is shown.
                box._group.alpha = 0f;
                box._group.blocksRaycasts = false;
                box._group.interactable = false;

                HudKit.ToastBackground(root.transform);

                box._template = hud.m_healthText;
                box._buildInfo = hud.m_buildHud != null
                    ? hud.m_buildHud.transform.Find("SelectedInfo") as RectTransform
                    : null;

                // Created once; Refresh shows it, hides it and sets its text.
                box._footer = HudKit.NewText(box._template, root.transform, "footer",
                    TextAlignmentOptions.MidlineLeft, HudKit.Muted, 15f);

                // OnDestroy removes this handler, so a destroyed panel is not left subscribed.
                L10n.Changed += box.OnLanguage;
            }
            catch (System.Exception ex) { _failed.Set(); Plugin.Log.LogError($"Build materials disabled for this session: {ex}"); }
        }

        /// <summary>
        /// Items named in the Other Materials setting, in typed order, each at most once; Resolve
        /// rebuilds this list.
        /// </summary>
        private readonly List<ItemDrop.ItemData.SharedData> _other = new List<ItemDrop.ItemData.SharedData>();

        private void OnDestroy()
        {
            L10n.Changed -= OnLanguage;
            // Cleared only if still the current panel, so a newer one is not forgotten.
            if (_instance == this) _instance = null;
        }

        private void OnLanguage()
        {
            // Names the player typed are matched against the labels in the
            // current language - resolve them again.
            _otherFrom = null;
        }

        /// <summary>
        /// After an error the panel destroys itself, and the set flag keeps Ensure from rebuilding
        /// it.
        /// </summary>
        private void Update()
        {
            if (_failed.IsSet) return;
            try { Tick(); }
            catch (System.Exception ex)
            {
                _failed.Set();
                Plugin.Log.LogError($"Build materials disabled for this session after an error: {ex}");
                Destroy(gameObject);
            }
        }

        private void Tick()
        {
            var player = Player.m_localPlayer;
            bool building = player != null && player.InPlaceMode();
            // Settings puts the panel up while it previews it.
            bool previewing = SettingsWindow.IsOpen && SettingsWindow.Previewing;

            // Hiding only sets alpha to zero; rows keep their contents until the next Refresh.
            if (!BuildMaterials.Enabled.Value || !HudKit.Allowed || player == null
                || !(building || previewing)
                || InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible())
            {
                _group.alpha = 0f;
                return;
            }

            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + RefreshSeconds;
                // While only previewing in settings, the piece is null, so only the common and
                // typed lists appear.
                Refresh(player, building ? player.GetSelectedPiece() : null);
            }

            // Stays transparent unless Refresh filled at least one row, even in place mode.
            _group.alpha = _rows.Count > 0 && _rows[0].Root.activeSelf
                ? BuildMaterials.Opacity.Value : 0f;

            float size = BuildMaterials.Size.Value;
            // The scale is rewritten only when it differs, with Approximately absorbing float
            // noise.
            if (!Mathf.Approximately(_rect.localScale.x, size))
                _rect.localScale = new Vector3(size, size, 1f);
            // Runs every frame rather than only on refresh, so the panel follows the build info
            // box as it moves or resizes.
            Place();
        }

        /// <summary>
        /// Fills rows in slots: the piece's cost, then the common materials, then the typed ones.
        /// `listed` holds the names already shown, so each item takes one row, and `rows` is the
        /// next free slot.
        /// </summary>
        private void Refresh(Player player, Piece piece)
        {
            var inv = player.GetInventory();
            int rows = 0;
            // Lowered to the smallest have / needed. For example, 7 wood against 2 gives 3 and 1
            // stone against 2 gives 0, so the result is 0.
            int canBuild = int.MaxValue;
            bool hasList = false;
            var listed = new HashSet<string>();

            // The selected piece's own materials, each against what you carry.
            if (piece != null && BuildMaterials.SelectedPiece.Value && piece.m_resources != null)
            {
                foreach (var req in piece.m_resources)
                {
                    var s = req?.m_resItem?.m_itemData?.m_shared;
                    // Skips null entries, amounts of zero or less (which also keeps the division
                    // below from dividing by zero) and a material listed twice in one recipe.
                    if (s == null || req.m_amount <= 0 || !listed.Add(s.m_name)) continue;

                    int have = inv.CountItems(s.m_name);
                    hasList = true;
                    // Integer division rounds down: 7 / 2 = 3.
                    canBuild = Mathf.Min(canBuild, have / req.m_amount);
                    var tint = have >= req.m_amount ? HudKit.Parchment : HudKit.Warn;
                    // The count reads as what you carry followed by a smaller, muted "/needed",
                    // such as "7  /2". It is tinted as a warning when you carry too little.
                    SetRow(rows++, s, $"{have}<size=75%><color=#{HudKit.Hex(HudKit.Muted)}>  /{req.m_amount}</color></size>", tint);
                }
            }

            // Resolve runs first, so _common and _other are current for the lists below.
            Resolve();

            // With the hoe or the cultivator out you build nothing, so the
            // common list only gets in the way.
            bool common = !UsingTerrainTool(player) && (!hasList || BuildMaterials.CommonWithCost.Value);
            if (_common != null && common)
            {
                for (int i = 0; i < _common.Length; i++)
                {
                    var s = _common[i];
                    if (s == null || listed.Contains(s.m_name)) continue;
                    int have = inv.CountItems(s.m_name);
                    bool show;
                    // MaterialShow is indexed like _common, and any value not listed hides the
                    // row.
                    switch (BuildMaterials.MaterialShow[i].Value)
                    {
                        case BuildMaterials.Show.Always: show = true; break;
                        case BuildMaterials.Show.WhenKnown: show = have > 0 || player.IsKnownMaterial(s.m_name); break;
                        case BuildMaterials.Show.WhenCarried: show = have > 0; break;
                        default: show = false; break;
                    }
                    if (show && listed.Add(s.m_name))
                        SetRow(rows++, s, have.ToString(), HudKit.Parchment);
                }
            }

            foreach (var s in _other)
            {
                // The typed list follows the same rule as the common list, and skips names already
                // shown.
                if (!common || !listed.Add(s.m_name)) continue;
                SetRow(rows++, s, inv.CountItems(s.m_name).ToString(), HudKit.Parchment);
            }
            // Rows left over from a longer list are hidden, not destroyed, so later refreshes can
            // reuse them.
            for (int i = rows; i < _rows.Count; i++) _rows[i].Root.SetActive(false);

            // A cheat makes every piece free, and so does a world key.
            bool free = piece != null && (player.NoCostCheat() || (ZoneSystem.instance != null
                ? ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()) : false));
            // The "enough for" count only means something when the piece's cost was listed and the
            // piece is not free.
            bool footer = BuildMaterials.CanBuildCount.Value && hasList && !free;
            _footer.gameObject.SetActive(footer);
            if (footer)
                _footer.text = canBuild > 0
                    ? L10n.T("enough_for", $"<color=#{HudKit.Hex(HudKit.Gold)}>{canBuild}</color>")
                    : $"<color=#{HudKit.Hex(HudKit.Warn)}>{L10n.T("not_enough")}</color>";

            // The counts sit in a column of at least this width, so every name
            // starts at the same place.
            float countWidth = MinCountWidth, nameWidth = 0f;
            for (int i = 0; i < rows; i++)
            {
                var row = _rows[i];
                // Measures each text at its own font and size, rounds up to whole pixels and adds
                // 4 pixels of slack.
                countWidth = Mathf.Max(countWidth, Mathf.Ceil(row.Count.GetPreferredValues(row.Count.text).x) + 4f);
                nameWidth = Mathf.Max(nameWidth, Mathf.Ceil(row.Name.GetPreferredValues(row.Name.text).x));
            }
            // A fixed 50 pixels plus the widest name and the count column. For example, a 90-pixel
            // name and a 76-pixel column give 216, which stays as it is after the clamp to
            // 210..380.
            float panelWidth = 30f + 8f + 4f + nameWidth + 8f + countWidth;
            if (footer)
                panelWidth = Mathf.Max(panelWidth, 16f + Mathf.Ceil(_footer.GetPreferredValues(_footer.text).x) + 8f);
            // Names still too long after the clamp are cut with an ellipsis, as set in NewRow.
            panelWidth = Mathf.Clamp(panelWidth, Width, MaxWidth);

            // Widen the count column so a number never wraps, and let the name
            // have the rest.
            int total = rows + (footer ? 1 : 0);
            for (int i = 0; i < rows; i++)
            {
                var row = _rows[i];
                Lay(row.Root.transform as RectTransform, i);
                // Pulls each name's right edge past the widest count plus 2 pixels, so names and
                // counts never overlap.
                row.Name.rectTransform.offsetMax = new Vector2(-(countWidth + 2f), 0f);
                row.Count.rectTransform.sizeDelta = new Vector2(countWidth, 0f);
            }
            if (footer) Lay(_footer.rectTransform, rows);

            // For example, 3 rows plus the footer give 28 * 4 + 12 = 124. The slots end 118 pixels
            // down, leaving a 6-pixel margin below like the one on top.
            _rect.sizeDelta = new Vector2(panelWidth, RowHeight * Mathf.Max(1, total) + Gap);
        }

        /// <summary>
        /// Stretches the element across the panel inside Pad and sets slot i below the top edge.
        /// For example, slot 2 spans 62 to 90 pixels down. The footer is indented 4 pixels more on
        /// the left.
        /// </summary>
        private void Lay(RectTransform rt, int i)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            float inset = rt == _footer.rectTransform ? 4f : 0f;
            rt.offsetMin = new Vector2(Pad + inset, -Pad - RowHeight * (i + 1));
            rt.offsetMax = new Vector2(-Pad, -Pad - RowHeight * i);
        }

        /// <summary>
        /// Adds pooled rows until the slot exists. The icon is hidden when the item has none, and
        /// the name shows the raw token when no Localization instance exists.
        /// </summary>
        private void SetRow(int index, ItemDrop.ItemData.SharedData shared, string count, Color countColor)
        {
            while (_rows.Count <= index) _rows.Add(NewRow());

            var row = _rows[index];
            row.Root.SetActive(true);

            var icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
            row.Icon.sprite = icon;
            row.Icon.enabled = icon != null;

            row.Name.text = Localization.instance != null
                ? Localization.instance.Localize(shared.m_name) : shared.m_name;

            row.Count.text = count;
            row.Count.color = countColor;
        }

        /// <summary>
        /// Lays a 24x24 icon centred on the left and the name starting 30 pixels in. The count
        /// column is pinned to the right edge at MinCountWidth; Refresh later widens it and pulls
        /// in the name.
        /// </summary>
        private Row NewRow()
        {
            var root = new GameObject("row", typeof(RectTransform));
            root.transform.SetParent(transform, false);

            var icon = HudKit.NewImage("icon", root.transform, Color.white);
            icon.preserveAspect = true;
            var iconRt = icon.rectTransform;
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0f, 0.5f);
            iconRt.pivot = new Vector2(0f, 0.5f);
            iconRt.sizeDelta = new Vector2(24f, 24f);
            iconRt.anchoredPosition = Vector2.zero;

            var name = HudKit.NewText(_template, root.transform, "name",
                TextAlignmentOptions.MidlineLeft, HudKit.Parchment, 16f);
            // Long names end in an ellipsis instead of wrapping into the next row.
            name.overflowMode = TextOverflowModes.Ellipsis;
            name.rectTransform.offsetMin = new Vector2(30f, 0f);
            name.rectTransform.offsetMax = new Vector2(-MinCountWidth - 2f, 0f);

            var count = HudKit.NewText(_template, root.transform, "count",
                TextAlignmentOptions.MidlineRight, HudKit.Parchment, 18f);
            var countRt = count.rectTransform;
            countRt.anchorMin = new Vector2(1f, 0f);
            countRt.anchorMax = new Vector2(1f, 1f);
            countRt.pivot = new Vector2(1f, 0.5f);
            countRt.sizeDelta = new Vector2(MinCountWidth, 0f);
            countRt.anchoredPosition = new Vector2(-2f, 0f);

            return new Row { Root = root, Icon = icon, Name = name, Count = count };
        }

        private class Row
        {
            public GameObject Root;
            public Image Icon;
            public TMP_Text Name;
            public TMP_Text Count;
        }
        /// <summary>
        /// Indexed by slot; only the first rows of the last Refresh are active.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();

        // The "Other Materials" text the list was last built from
        private string _otherFrom;
        // The "Other Materials" names, waiting for the player to stop typing
        private string _otherTyped;
        /// <summary>
        /// When the typed text last changed; Resolve waits TypingPause seconds after it.
        /// </summary>
        private float _otherTypedAt;
        private const float TypingPause = 1f;
        // Indexed like Materials; null where the item is not in the game.
        private ItemDrop.ItemData.SharedData[] _common;
        /// <summary>
        /// Reused by GetWorldCorners in Place instead of allocating every frame.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];

        private TMP_Text _footer;

        /// <summary>
        /// When it runs past its early returns, it indexes every ObjectDB item three ways: by
        /// prefab name, by the token after "$item_", and by localized label. _common is filled only
        /// once. _other is rebuilt only when the typed text has settled and differs from what it
        /// was built from.
        /// </summary>
        private void Resolve()
        {
            string typed = BuildMaterials.OtherMaterials.Value ?? "";

            // Until the game has loaded, names rarely match and nothing gets
            // remembered - so there is nothing lost by waiting.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;

            // The list follows a pause in typing, not every keystroke.
            // It is still updated if the game's own names have not been found yet,
            // or the language changed under it (OnLanguage clears _otherFrom).
            if (typed != _otherTyped) { _otherTyped = typed; _otherTypedAt = Time.unscaledTime; }
            // For example, typing "flint, resin" resets the timer on each change. One second after
            // the last change the list is rebuilt, unless it was already built from that text.
            bool refreshOther = typed != _otherFrom && Time.unscaledTime - _otherTypedAt >= TypingPause;
            // Once _common is filled, this skips the ObjectDB scan on refreshes where nothing
            // typed is due.
            if (_common != null && !refreshOther) return;

            var byExact = new Dictionary<string, ItemDrop.ItemData.SharedData>();
            var byName = new Dictionary<string, ItemDrop.ItemData.SharedData>();
            foreach (var go in ObjectDB.instance.m_items)
            {
                var shared = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared == null) continue;

                // Prefab names overwrite earlier entries, while token keys are only added when
                // free, so a prefab name wins over a matching token.
                byExact[Key(go.name)] = shared;
                string raw = shared.m_name ?? "";
                if (raw.StartsWith("$item_")) byExact.TryAdd(Key(raw.Substring(6)), shared);
                // The label as the player reads it, so a name typed in their own
                // language matches. The label follows the language; so does this.
                string label = Key(Localization.instance != null
                    ? Localization.instance.Localize(shared.m_name) : shared.m_name);
                // When two items share a label, the first one found keeps it.
                if (!byName.ContainsKey(label)) byName[label] = shared;
            }

            if (_common == null)
            {
                _common = new ItemDrop.ItemData.SharedData[BuildMaterials.Materials.Length];
                for (int i = 0; i < _common.Length; i++)
                {
                    // An item that is not found stays null, and Refresh skips it. Since _common is
                    // never rebuilt, the warning is logged once.
                    byExact.TryGetValue(Key(BuildMaterials.Materials[i].gameName), out _common[i]);
                    if (_common[i] == null) Plugin.Log.LogWarning(
                        $"Build materials: item '{BuildMaterials.Materials[i].gameName}' not found.");
                }
            }

            // Goes on only on the first run, when _otherFrom is null, or when a rebuild is due.
            if (!refreshOther && _otherFrom != null) return;
            _otherFrom = typed;
            _other.Clear();
            foreach (var name in typed.Split(','))
            {
                string key = Key(name);
                if (key.Length == 0) continue;

                ItemDrop.ItemData.SharedData shared;
                // The localized label is tried before the exact names, and an item typed twice is
                // added once.
                if (byName.TryGetValue(key, out shared) || byExact.TryGetValue(key, out shared))
                    { if (!_other.Contains(shared)) _other.Add(shared); }
                else Plugin.Log.LogWarning($"Build materials: no item named '{name.Trim()}'.");
            }
        }

        // In place mode with the hoe or the cultivator out - raising ground and
        // planting - you are not building anything.
        private static bool UsingTerrainTool(Player player)
        {
            if (!player.InPlaceMode()) return false;
            foreach (var item in player.GetInventory().GetEquippedItems())
            {
                string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                // Matches by the equipped item's drop prefab name.
                if (prefab == "Hoe" || prefab == "Cultivator") return true;
            }
            return false;
        }

        /// <summary>
        /// Removes all whitespace and lowercases, so " Fine Wood " gives "finewood"; null gives "".
        /// </summary>
        private static string Key(string s)
            => new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();

        private void Place()
        {
            var offset = new Vector2(BuildMaterials.OffsetX.Value, BuildMaterials.OffsetY.Value);
            var parent = _rect.parent as RectTransform;
            // In beside mode, with the build info box shown, the panel goes right of it if it fits
            // inside the parent and left of it otherwise, bottom-aligned with it. Other cases use
            // an anchor.
            bool beside = BuildMaterials.Placement.Value == BuildMaterials.Place.BesideBuildInfo;

            if (beside && parent != null && _buildInfo != null && _buildInfo.gameObject.activeInHierarchy)
            {
                _buildInfo.GetWorldCorners(_corners);
                var bottomLeft = parent.InverseTransformPoint(_corners[0]);
                var topRight = parent.InverseTransformPoint(_corners[2]);
                float width = _rect.rect.width * _rect.localScale.x;
                // Uses the scaled width. For example, with the box's right edge at 300 and a
                // 210-pixel panel, the panel goes right only if 300 + 12 + 210 = 522 fits inside
                // the parent's xMax.
                float x = topRight.x + Gap + width <= parent.rect.xMax
                    ? topRight.x + Gap : bottomLeft.x - Gap - width;
                _rect.localPosition = new Vector3(x + offset.x, bottomLeft.y + offset.y, 0f);
                return;
            }

            // In beside mode with the box hidden, the panel anchors to the bottom centre with a
            // fixed shift; otherwise it uses the configured anchor with no shift. The offsets are
            // added either way.
            var anchor = beside ? new Vector2(0.5f, 0f) : new Vector2(BuildMaterials.AnchorX.Value, BuildMaterials.AnchorY.Value);
            _rect.anchorMin = _rect.anchorMax = anchor;
            _rect.anchoredPosition = (beside ? new Vector2(270f, 95f) : Vector2.zero) + offset;
        }
    }
}
