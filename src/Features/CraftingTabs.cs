/*
 * Adds category tabs and a sort order to the game's crafting recipe list. A Harmony postfix on
 * UpdateRecipeList passes each freshly built list to Apply. Apply reads the rows through reflected
 * RecipeDataPair properties, counts them per category and builds the strips. It then filters to
 * the chosen tab, sorts, destroys the filtered-out elements, writes the result back into the
 * game's list and repositions every row. EnsureLayout shrinks the list's rect to make room for a
 * tab bar above and a sort button below, saving the original offsets and base size in static
 * fields so RestoreLayout can put them back. Tab clicks, D-pad presses and config changes store
 * the new choice and then call the game's UpdateCraftingPanel through Rebuild. An exception in
 * Apply or in the label patch sets a shared flag, after which all three patches return early.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CyroTec.Features
{
    /// <summary>Category tabs and a sort order for the crafting list at every
    /// station. Recipes slot into weapons, armour, tools, ammo, food, materials
    /// or other by what they make.</summary>
    internal static class CraftingTabs
    {
        /// <summary>What each tab selects.</summary>
        internal enum Category
        {
            /// <summary>Everything.</summary>
            All,
            /// <summary>Melee, shields, bows and crossbows.</summary>
            Weapons,
            /// <summary>Helmet, chest, legs, hands, shoulder, utility and trinket.</summary>
            Armor,
            /// <summary>Pickaxes, fishing and farming gear, building tools, torches and the grappling hook.</summary>
            Tools,
            /// <summary>Arrows and siege ammunition.</summary>
            Ammo,
            /// <summary>Cooked food and decoctions.</summary>
            Food,
            /// <summary>Refined metal, tree resin and the like.</summary>
            Materials,
            /// <summary>Anything else.</summary>
            Other
        }

        /// <summary>How the list is ordered within a tab.</summary>
        internal enum SortOrder
        {
            /// <summary>The order the game gives.</summary>
            Default,
            /// <summary>Alphabetical.</summary>
            Name,
            /// <summary>By category, then item type.</summary>
            Type,
            /// <summary>Highest required station level first: the newest unlocks.</summary>
            StationLevel
        }

        /// <summary>
        /// Master switch. When it is off, Wanted is false and Apply restores the game's layout and
        /// list.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Asks for the tab bar. The bar is only built when this is on and more than one category
        /// actually has rows.
        /// </summary>
        internal static ConfigEntry<bool> Categories;
        /// <summary>
        /// Always read through CurrentSort, which maps values that are not SortOrder members to
        /// Default.
        /// </summary>
        internal static ConfigEntry<SortOrder> Sort;
        /// <summary>
        /// Only takes effect inside SortRows, which Apply skips while the sort order is Default.
        /// </summary>
        internal static ConfigEntry<bool> CraftableFirst;
        /// <summary>
        /// Controls whether the clickable strip under the list is built.
        /// </summary>
        internal static ConfigEntry<bool> SortButton;

        /// <summary>
        /// The config section that all five entries bind under.
        /// </summary>
        private const string Section = "Crafting";

        /// <summary>Icon item per category, read from the game rather than shipping
        /// a sprite. Null draws its own.</summary>
        private static readonly string[] IconPrefabs =
        {
            null,
            "SwordBronze",
            "HelmetBronze",
            "Hammer",
            "ArrowWood",
            "CookedMeat",
            "Bronze",
            null
        };

        /// <summary>
        /// Localisation keys indexed by (int)Category, so their order must match the enum. Eight
        /// entries, the same as _counts and _slots.
        /// </summary>
        private static readonly string[] CategoryKeys =
        {
            "craft_all", "craft_weapons", "craft_armor", "craft_tools",
            "craft_ammo", "craft_food", "craft_materials", "craft_other"
        };

        /// <summary>
        /// Indexed by (int)CurrentSort, so the four entries follow SortOrder's member order.
        /// </summary>
        private static readonly string[] SortKeys =
        {
            "craft_sort_default", "craft_sort_name", "craft_sort_type", "craft_sort_level"
        };

        /// <summary>
        /// One per tab button. BuildBar creates the slots and stores them in _slots in Category
        /// order.
        /// </summary>
        private sealed class Slot
        {
            public Category Category;
            public Button Button;
            public Image Icon;
            /// <summary>
            /// The highlight overlay. UpdateSlots enables it only on the slot for _current.
            /// </summary>
            public Image Selected;
            /// <summary>
            /// Null when the game's craft button has no tooltip to copy the prefab from.
            /// </summary>
            public UITooltip Tooltip;
        }

        /// <summary>
        /// Shared by the three patches. Once it is set, FilterAndSort, PadInput and PadLabel all
        /// return immediately.
        /// </summary>
        private static readonly HudKit.FailFlag Failed = new HudKit.FailFlag();
        /// <summary>
        /// The InventoryGui whose layout is currently shrunk. RestoreLayout writes the saved base
        /// size back into this instance.
        /// </summary>
        private static InventoryGui _gui;
        /// <summary>
        /// The InventoryGui for which _perStation was filled. When Apply sees a different instance,
        /// the remembered tabs are cleared.
        /// </summary>
        private static InventoryGui _session;
        /// <summary>
        /// The parent of the recipe list root. Its offsets are what gets shrunk; _listMin and
        /// _listMax hold the values the game set.
        /// </summary>
        private static RectTransform _list;
        private static Vector2 _listMin;
        private static Vector2 _listMax;
        /// <summary>
        /// The recipe list scrollbar, shrunk alongside the list. It stays null when the scrollbar
        /// is not a sibling of the list in the same frame.
        /// </summary>
        private static RectTransform _scroll;
        private static Vector2 _scrollMin;
        private static Vector2 _scrollMax;
        /// <summary>
        /// The game's m_recipeListBaseSize before shrinking, written back by RestoreLayout.
        /// </summary>
        private static float _baseSize;
        /// <summary>
        /// The total height taken from the list. With both strips it is 4+30+4+26 = 64.
        /// </summary>
        private static float _shrink;
        private static GameObject _bar;
        private static Slot[] _slots;
        private static GameObject _sortRow;
        private static TMP_Text _sortText;
        /// <summary>
        /// Whether the label currently shows the controller hint. PadLabel compares against it so
        /// the text is only rebuilt when the input device changes.
        /// </summary>
        private static bool _padLabel;
        /// <summary>
        /// The tab applied by the last Apply. It falls back to All when the remembered tab is
        /// empty.
        /// </summary>
        private static Category _current = Category.All;
        /// <summary>
        /// Rows per category from the last Apply, with index All holding the total. A zero hides
        /// that tab and makes Select and Step ignore it.
        /// </summary>
        private static readonly int[] _counts = new int[8];

        /// <summary>The tab last picked at each station.</summary>
        private static readonly Dictionary<string, Category>
            _perStation = new Dictionary<string, Category>();

        /// <summary>
        /// The reflected m_availableRecipes field. Bind also treats a non-null value as proof that
        /// binding already succeeded.
        /// </summary>
        private static FieldInfo _available;
        /// <summary>
        /// A by-ref accessor, so the list base size can be both read and assigned.
        /// </summary>
        private static AccessTools.FieldRef<InventoryGui, float> _baseSizeRef;
        /// <summary>
        /// A delegate to the game's UpdateCraftingPanel. It stays null until Bind succeeds, and
        /// Rebuild does nothing while it is null.
        /// </summary>
        private static System.Action<InventoryGui, bool> _updatePanel;
        private static PropertyInfo _pRecipe;
        private static PropertyInfo _pItem;
        private static PropertyInfo _pElement;
        private static PropertyInfo _pCanCraft;
        /// <summary>
        /// Textures and sprites made by DrawnIcon. RestoreLayout frees them and clears the list.
        /// </summary>
        private static readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// The new crafts of the list as the game gave it, before the tab filter; upgrades of an
        /// item in hand are left out, as they never count as new.
        /// </summary>
        private static readonly List<Recipe> _listed = new List<Recipe>();

        /// <summary>
        /// Station name tokens. Material recipes from these stations go to Food instead of
        /// Materials.
        /// </summary>
        private static readonly HashSet<string> CookingStations = new HashSet<string>
        {
            "$piece_cauldron", "$piece_meadcauldron", "$piece_preptable"
        };
        /// <summary>
        /// A skill type cast from a number. Weapon-typed items whose skill equals it are classed as
        /// Tools.
        /// </summary>
        private const Skills.SkillType
            Farming = (Skills.SkillType) 106;
        /// <summary>
        /// Sizes in UI units. Gap separates each strip from the list.
        /// </summary>
        private const float BarHeight = 30f;
        private const float SortHeight = 26f;
        private const float Gap = 4f;

        /// <summary>
        /// Must run before any patch fires, because Wanted and Apply read these entries. Every
        /// change calls Refresh, which redraws the panel if it is open.
        /// </summary>
        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "Category tabs and a sort order for the crafting list at every station.");
            Categories = config.Bind(Section, "Categories", true,
                "A row of tabs above the list: weapons, armor, tools, ammo, "
                + "food, materials. On a controller, the D-pad left and right switch tabs.");
            Sort = config.Bind(Section, "Sort", SortOrder.Default,
                "Default: the game's order. Name: A to Z. Type: grouped like the tabs. "
                + "Station Level: newest unlocks first.");
            CraftableFirst = config.Bind(Section, "CraftableFirst", true,
                ConfigText.Desc("List what you can craft right now at the top.", null, null,
                    () => Sort.Value != SortOrder.Default, "Sort is not Default", 0f, null));
            SortButton = config.Bind(Section, "SortButton", true,
                "A button under the list that changes the sort order. Right-click goes back.");
            Enabled.SettingChanged += (s, e) => Refresh();
            Categories.SettingChanged += (s, e) => Refresh();
            SortButton.SettingChanged += (s, e) => Refresh();
            Sort.SettingChanged += (s, e) => Refresh();
            CraftableFirst.SettingChanged += (s, e) => Refresh();
        }

        /// <summary>
        /// True when anything would change the list. A non-default sort alone counts even if
        /// neither strip is shown.
        /// </summary>
        private static bool Wanted { get { return Enabled.Value && (Categories.Value || SortButton.Value || CurrentSort != SortOrder.Default); } }

        private static SortOrder CurrentSort
        {
            get
            {
                // Guards against a config value that is no SortOrder member; for example, 9 reads
                // as Default. CycleSort's arithmetic and the SortKeys index rely on this.
                return Enum.IsDefined(typeof(SortOrder), Sort.Value)
                    ? Sort.Value
                    : SortOrder.Default;
            }
        }

        /// <summary>Filters and sorts what the game built. Runs after it in the
        /// same frame, so nothing is on screen between the two passes.</summary>
        private static void Apply(InventoryGui gui)
        {
            // When nothing is wanted, any earlier strips and shrinking are undone and the game's
            // list is left exactly as built.
            if (!Wanted)
            {
                RestoreLayout();
                return;
            }

            // Throws MissingMemberException if the reflected members are absent. The postfix
            // catches it.
            Bind();
            // Remembered tabs belong to one InventoryGui. A different instance starts with none.
            if (!ReferenceEquals(_session, gui))
            {
                _session = gui;
                _perStation.Clear();
            }

            // The rows are copied into a working list so filtering and sorting never touch the
            // game's list until it is rewritten below.
            var rows = (System.Collections.IList) _available.GetValue(gui);
            var working = new List<object>(rows.Count);
            foreach (var row in rows)
            {
                working.Add(row);
            }

            // Counts rows per category. CategoryOf never returns All, so slot 0 is then set to the
            // total. With 3 weapons and 2 armour, the counts are Weapons 3, Armor 2 and All 5.
            Array.Clear(_counts, 0, _counts.Length);
            foreach (var row in working)
            {
                _counts[(int) CategoryOf(RecipeOf(row))]++;
            }
            _counts[(int) Category.All] = working.Count;
            // Filled before filtering, so RefreshNew can mark tabs that are not the current one.
            _listed.Clear();
            foreach (var row in working) { if (ItemOf(row) == null) { _listed.Add(RecipeOf(row)); } }
            // Counts the non-All categories that have rows. A station listing only food gets no
            // bar, because its single tab would match All.
            var groups = 0;
            for (var i = 1; i < _counts.Length; i++)
            {
                if (_counts[i] > 0) { groups++; }
            }

            // EnsureLayout rebuilds the strips only when the wanted set or the gui changed.
            EnsureLayout(gui, Categories.Value && groups > 1);
            // The remembered tab is used only while a bar exists. The key is the current station's
            // name, or "" without a station.
            _current = _bar != null && _perStation.TryGetValue(StationKey(), out var remembered)
                ? remembered
                : Category.All;
            // A remembered tab with no rows this time falls back to All.
            if (_counts[(int) _current] == 0) { _current = Category.All; }

            var removed = new List<GameObject>();
            if (_current != Category.All)
            {
                // Walks backwards so RemoveAt never shifts indices that have not been visited yet.
                for (var i = working.Count - 1; i >= 0; i--)
                {
                    if (CategoryOf(RecipeOf(working[i])) != _current)
                    {
                        removed.Add(ElementOf(working[i]));
                        working.RemoveAt(i);
                    }
                }
            }

            // Default keeps the game's own order, so CraftableFirst has no effect there.
            if (CurrentSort != SortOrder.Default)
            {
                SortRows(working);
            }

            // Filtered-out rows leave the list, so their elements are freed here.
            foreach (var element in removed)
            {
                // Deactivated first so the row vanishes this frame; Unity's Object.Destroy only
                // takes effect at the end of the frame.
                element.SetActive(false);
                Object.Destroy(element);
            }

            // Rewrites the game's own list object in place, so anything that later reads
            // m_availableRecipes sees the filtered, sorted rows.
            rows.Clear();
            foreach (var row in working)
            {
                rows.Add(row);
            }

            var space = gui.m_recipeListSpace;
            // Stacks rows top-down by index. With a spacing of 32 and three rows, they land at 0,
            // -32 and -64.
            for (var i = 0; i < working.Count; i++)
            {
                ((RectTransform) ElementOf(working[i]).transform).anchoredPosition =
                    new Vector2(0f, i * -space);
            }
            // The root is at least the shrunk base size, so a short list still fills the viewport.
            // For example, base 500 minus 64 gives 436, while 20 rows at 32 give 640.
            gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Max(_baseSizeRef(gui), working.Count * space));

            // These run last because they depend on the final _current and _counts.
            UpdateSlots();
            UpdateSortLabel();
            RefreshNew(false);
        }

        /// <summary>
        /// Puts the new-recipe dot on each tab that holds a recipe NewRecipes counts as new, and
        /// takes it off the others. All holds every recipe of the list.
        /// </summary>
        internal static void RefreshNew(bool animate)
        {
            // Without a bar there are no tab buttons to mark.
            if (_slots == null || _bar == null)
            {
                return;
            }
            foreach (var slot in _slots)
            {
                // A tab is marked if any new craft in _listed falls in its category and NewRecipes
                // counts it as new. All is marked for any such recipe.
                var on = _listed.Exists(r => (slot.Category == Category.All || CategoryOf(r) == slot.Category) && NewRecipes.IsNew(r));
                // An existing dot is reused. A new one is only created when it has to be shown.
                var dot = slot.Button.transform.Find(NewRecipes.DotName);
                if (dot == null)
                {
                    if (!on) { continue; }
                    dot = NewRecipes.NewDot(slot.Button.transform, 14f, new Vector2(1, 1), new Vector2(-9, -9)).transform;
                }
                // Moved to the last sibling so it draws above the icon and the selection overlay.
                if (on) { dot.SetAsLastSibling(); }
                NewRecipes.SetMark(dot.gameObject, on, animate);
            }
        }

        /// <summary>
        /// Compares keys in a fixed chain: craftable first, then the keys for the chosen order,
        /// then name, then item quality, then the original position.
        /// </summary>
        private static void SortRows(List<object> rows)
        {
            var order = CurrentSort;
            var craftableFirst = CraftableFirst.Value;
            // Caches localised names per recipe, so Localize runs once per recipe instead of on
            // every comparison.
            var names = new Dictionary<Recipe, string>();
            string Name(Recipe r)
            {
                if (!names.TryGetValue(r, out var n))
                {
                    names[r] = n = Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name);
                }
                return n;
            }

            // Keyed by identity, so two rows never share a key whatever equality their type
            // defines. List.Sort is not stable, and this index is the final tiebreak that keeps
            // otherwise equal rows in the game's order.
            var position = new Dictionary<object, int>(rows.Count, ReferenceComparer.Instance);
            for (var i = 0; i < rows.Count; i++)
            {
                position[rows[i]] = i;
            }

            rows.Sort((a, b) =>
            {
                var ra = RecipeOf(a);
                var rb = RecipeOf(b);
                var c = 0;
                // Compares b with a so that true, the craftable row, sorts before false.
                if (craftableFirst) { c = CanCraftOf(b).CompareTo(CanCraftOf(a)); }
                if (c == 0 && order == SortOrder.Type)
                {
                    // Groups rows in Category enum order (Weapons, Armor, Tools and so on), then
                    // by item type within a group.
                    c = CategoryOf(ra).CompareTo(CategoryOf(rb));
                    if (c == 0)
                    {
                        c = ra.m_item.m_itemData.m_shared.m_itemType
                            .CompareTo(rb.m_item.m_itemData.m_shared.m_itemType);
                    }
                }
                if (c == 0 && order == SortOrder.StationLevel)
                {
                    // Reversed so higher station levels come first; for example, a level 3 recipe
                    // precedes a level 1. Ties then go by the recipe's list weight, ascending.
                    c = rb.m_minStationLevel.CompareTo(ra.m_minStationLevel);
                    if (c == 0) { c = ra.m_listSortWeight.CompareTo(rb.m_listSortWeight); }
                }
                // For Name this is the only key. For Type and StationLevel it breaks ties.
                if (c == 0)
                {
                    // Culture-aware and case-insensitive, so "axe" and "Axe" compare equal and
                    // fall through to the next key.
                    c = string.Compare(Name(ra), Name(rb), StringComparison.CurrentCultureIgnoreCase);
                }
                if (c == 0)
                {
                    // Upgraded versions carry the same recipe.
                    var ia = ItemOf(a);
                    var ib = ItemOf(b);
                    // Only applies when both rows carry an item in hand; the higher quality comes
                    // first, for example quality 3 before quality 2.
                    if (ia != null && ib != null) { c = ib.m_quality.CompareTo(ia.m_quality); }
                }
                // When every key ties, the row's index in the game's list decides.
                return c != 0 ? c : position[a].CompareTo(position[b]);
            });
        }

        /// <summary>Which tab a recipe slots into, read from what it makes.</summary>
        internal static Category CategoryOf(Recipe recipe)
        {
            // A null anywhere along the recipe, prefab, item data or shared data puts the recipe
            // in Other.
            var data = recipe?.m_item?.m_itemData?.m_shared;
            if (data == null) { return Category.Other; }
            var name = recipe.m_item.name;
            // Prefab-name checks come first and override whatever the item type would give.
            if (name.StartsWith("Tankard", StringComparison.Ordinal)
                || name.StartsWith("FireworksRocket", StringComparison.Ordinal))
            {
                return Category.Other;
            }
            if (name == "BombSiege" || name.StartsWith("Catapult_", StringComparison.OrdinalIgnoreCase))
            {
                return Category.Ammo;
            }
            if (name == "GrapplingHook")
            {
                return Category.Tools;
            }
            switch (data.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                    // A weapon-typed item using the Fishing, Pickaxes or Farming skill goes to
                    // Tools. For example, a weapon-typed item with the Pickaxes skill lands in
                    // Tools rather than Weapons.
                    return data.m_skillType == Skills.SkillType.Fishing
                        || data.m_skillType == Skills.SkillType.Pickaxes
                        || data.m_skillType == Farming
                            ? Category.Tools
                            : Category.Weapons;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return Category.Armor;
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Torch:
                    return Category.Tools;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Category.Ammo;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return Category.Food;
                case ItemDrop.ItemData.ItemType.Material:
                    // Materials made at a cooking station are ingredients
                    // and listed with the food.
                    var station = recipe.m_craftingStation;
                    // Matched on the station's m_name token. A recipe with no station stays in
                    // Materials.
                    return station != null && CookingStations.Contains(station.m_name)
                        ? Category.Food
                        : Category.Materials;
                default:
                    // Item types not listed above land in Other.
                    return Category.Other;
            }
        }

        /// <summary>Resolves the InventoryGui internals this reaches into, once.
        /// Its list holds a private RecipeDataPair type, so the rows are read
        /// through properties resolved at runtime.</summary>
        private static void Bind()
        {
            // Runs once. After a success, later calls return here straight away.
            if (_available != null)
            {
                return;
            }
            _available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
            _baseSizeRef = AccessTools.FieldRefAccess<InventoryGui, float>(
                "m_recipeListBaseSize");
            _updatePanel = AccessTools.MethodDelegate<System.Action<InventoryGui, bool>>(
                AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"));
            // RecipeDataPair is a nested type of InventoryGui, so its properties have to be looked
            // up by name.
            var pair = AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");
            _pRecipe = AccessTools.Property(pair, "Recipe");
            _pItem = AccessTools.Property(pair, "ItemData");
            _pElement = AccessTools.Property(pair, "InterfaceElement");
            _pCanCraft = AccessTools.Property(pair, "CanCraft");
            // On any missing member, _available is cleared so the next call tries again, and the
            // throw lets the postfix's catch turn the feature off.
            if (_available == null || _updatePanel == null || _pRecipe == null
                || _pItem == null || _pElement == null || _pCanCraft == null)
            {
                _available = null;
                throw new MissingMemberException(
                    "InventoryGui recipe list layout changed");
            }
        }

        /// <summary>
        /// These four read a row through the reflected properties, so they are only valid after
        /// Bind.
        /// </summary>
        private static Recipe RecipeOf(object row) { return (Recipe) _pRecipe.GetValue(row); }
        private static ItemDrop.ItemData ItemOf(object row) { return (ItemDrop.ItemData) _pItem.GetValue(row); }
        private static GameObject ElementOf(object row) { return (GameObject) _pElement.GetValue(row); }
        private static bool CanCraftOf(object row) { return (bool) _pCanCraft.GetValue(row); }

        private static string StationKey()
        {
            var station = Player.m_localPlayer != null
                ? Player.m_localPlayer.GetCurrentCraftingStation()
                : null;
            // Crafting without a station uses the key "", so all such crafting shares one
            // remembered tab.
            return station != null ? station.m_name : "";
        }

        private static void Select(Category category)
        {
            // Ignores the tab already shown and tabs with no rows. The choice is stored for this
            // station, and Apply reads it back when the list is built again.
            if (category == _current || _counts[(int) category] == 0) { return; }
            _perStation[StationKey()] = category;
            Rebuild();
        }

        private static void Step(int direction)
        {
            // Walks around the tabs in a circle, skipping empty ones. From All (0) going left, the
            // first index tried is (0-1+8)%8 = 7, Other. The loop is bounded by n, so it cannot
            // spin forever.
            var n = _counts.Length;
            var category = (int) _current;
            for (var i = 0; i < n; i++)
            {
                category = (category + direction + n) % n;
                if (_counts[category] > 0)
                {
                    Select((Category) category);
                    return;
                }
            }
        }

        private static void CycleSort(int direction)
        {
            // Wraps in both directions: StationLevel (3) + 1 gives Default (0), and Default − 1
            // gives (0−1+4)%4 = 3. Setting the value fires SettingChanged, which runs Refresh.
            var count = Enum.GetValues(typeof(SortOrder)).Length;
            Sort.Value = (SortOrder) (((int) CurrentSort + direction + count) % count);
        }

        /// <summary>Has the game redraw the crafting panel, which runs the list
        /// through the filter again.</summary>
        private static void Rebuild()
        {
            // Redraws only while the inventory is open with a local player and after Bind has
            // produced the delegate.
            var gui = InventoryGui.instance;
            if (gui != null && InventoryGui.IsVisible()
                && Player.m_localPlayer != null && _updatePanel != null)
            {
                _updatePanel(gui, true);
            }
        }

        private static void Refresh()
        {
            try
            {
                // A setting can change before the first list pass, so binding here gives Rebuild a
                // delegate to call. Errors are only logged; Failed is not set.
                if (_updatePanel == null && InventoryGui.instance != null) { Bind(); }
                // Undoes the strips right away when the feature is switched off, without waiting
                // for the next list pass.
                if (!Wanted) { RestoreLayout(); }
                Rebuild();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Crafting tabs: " + e);
            }
        }

        private static void UpdateSlots()
        {
            // No-op when the bar was never built or has been removed.
            if (_slots == null || _bar == null)
            {
                return;
            }
            var visible = 0;
            foreach (var slot in _slots)
            {
                if (_counts[(int) slot.Category] > 0) { visible++; }
            }
            // Splits the bar width among the visible tabs with 1-unit gaps. A 400-wide bar with 5
            // tabs gives (400−4)/5 = 79.2 each, placed at 0, 80.2, 160.4 and so on. Max(1) keeps
            // the division defined when no tab is visible.
            var width = (((RectTransform) _bar.transform).rect.width - 1f * (visible - 1))
                        / Mathf.Max(1, visible);
            var step = 0;
            foreach (var slot in _slots)
            {
                var shown = _counts[(int) slot.Category] > 0;
                slot.Button.gameObject.SetActive(shown);
                if (!shown) { continue; }
                var rt = (RectTransform) slot.Button.transform;
                rt.anchoredPosition = new Vector2(step++ * (width + 1f), 0f);
                rt.sizeDelta = new Vector2(width, BarHeight);
                slot.Selected.enabled = slot.Category == _current;
                if (slot.Tooltip != null)
                {
                    // The topic is emptied; the text is the tab's CategoryKeys entry passed
                    // through L10n.T, followed by the row count in brackets.
                    slot.Tooltip.m_topic = "";
                    slot.Tooltip.m_text = L10n.T(CategoryKeys[(int) slot.Category])
                        + " (" + _counts[(int) slot.Category] + ")";
                }
            }
        }

        private static void UpdateSortLabel()
        {
            if (_sortText == null) { return; }
            // The controller hint is shown only while a gamepad is active and the bar exists. The
            // result is recorded for PadLabel's comparison.
            _padLabel = ZInput.IsGamepadActive() && _bar != null;
            var text = _padLabel
                ? L10n.T("craft_pad_hint", L10n.T(CategoryKeys[(int)_current]))
                : L10n.T("craft_sort", L10n.T(SortKeys[(int) CurrentSort]));
            // Skips the assignment when the text is unchanged, so repeated calls leave the text
            // component untouched.
            if (_sortText.text != text) { _sortText.text = text; }
        }

        /// <summary>Shrinks the list and drops one or two strips into the gap.
        /// The anchors stay where the game put them, so this holds at every
        /// resolution.</summary>
        /// <remarks>Rebuilt whenever the wanted strips change: with a single
        /// category there is no bar.</remarks>
        private static void EnsureLayout(InventoryGui gui, bool wantBar)
        {
            var wantSort = SortButton.Value;
            // Keeps the current strips when the gui is the same and both strips already match what
            // is wanted.
            if (ReferenceEquals(_gui, gui) && _list != null
                && (_bar != null) == wantBar && (_sortRow != null) == wantSort)
            {
                return;
            }
            // Restores first so the offsets saved below are the game's own, not an already shrunk
            // state.
            RestoreLayout();
            _gui = gui;
            // The list viewport is the root's parent, and its parent is the frame that will also
            // hold the strips.
            _list = gui.m_recipeListRoot.parent as RectTransform;
            if (_list == null)
            {
                throw new InvalidOperationException("recipe list has no parent");
            }
            var frame = _list.parent as RectTransform;
            if (frame == null)
            {
                throw new InvalidOperationException("recipe list frame is not a RectTransform");
            }
            _listMin = _list.offsetMin;
            _listMax = _list.offsetMax;
            _baseSize = _baseSizeRef(gui);
            var framePanel = frame.rect;
            // The list's top and bottom edges in frame-local units. With frame yMin −300, height
            // 600, anchorMax.y 1 and offsetMax.y −10, the top is −300+600−10 = 290.
            var anchorHigh = framePanel.yMin + _list.anchorMax.y * framePanel.height + _listMax.y;
            var anchorLow = framePanel.yMin + _list.anchorMin.y * framePanel.height + _listMin.y;
            var above = wantBar ? Gap + BarHeight : 0f;
            var below = wantSort ? Gap + SortHeight : 0f;
            _shrink = above + below;
            // Moves the top down by the bar's share and the bottom up by the sort row's share. The
            // anchors are left alone.
            _list.offsetMax = _listMax - new Vector2(0f, above);
            _list.offsetMin = _listMin + new Vector2(0f, below);
            // The game's base size shrinks by the same amount, for example 500 − 64 = 436.
            _baseSizeRef(gui) = _baseSize - _shrink;
            // The scrollbar sits beside the list in the same frame and
            // shrinks with it.
            _scroll = gui.m_recipeListScroll != null
                ? gui.m_recipeListScroll.transform as RectTransform
                : null;
            // Only a scrollbar that sits beside the list in the same frame is moved. Otherwise it
            // is left alone, and null tells RestoreLayout to skip it.
            if (_scroll != null && _scroll.parent == frame)
            {
                _scrollMin = _scroll.offsetMin;
                _scrollMax = _scroll.offsetMax;
                _scroll.offsetMax = _scrollMax - new Vector2(0f, above);
                _scroll.offsetMin = _scrollMin + new Vector2(0f, below);
            }
            else
            {
                _scroll = null;
            }
            if (wantBar)
            {
                // Anchored to the frame's top edge with its bottom at anchorHigh − 30. The bar
                // therefore spans the top 30 units of the old list area, 4 above the list's new
                // top.
                BuildBar(gui, Strip("CyroTec_CraftTabs", frame, 1f,
                    anchorHigh - framePanel.yMax - BarHeight, BarHeight));
            }
            if (wantSort)
            {
                // Anchored to the frame's bottom edge, spanning the 26 units up from the old list
                // bottom, 4 below the list's new bottom.
                BuildSortRow(gui, Strip("CyroTec_CraftSort", frame, 0f,
                    anchorLow - framePanel.yMin, SortHeight));
            }
            Plugin.Log.LogDebug("Crafting tabs: frame " + framePanel
                                + ", list " + anchorLow + ".." + anchorHigh
                                + ", now " + _list.rect);
        }

        private static void RestoreLayout()
        {
            // Can be called repeatedly; with nothing built, it only clears fields.
            if (_bar != null) { Object.Destroy(_bar); }
            if (_sortRow != null) { Object.Destroy(_sortRow); }
            _bar = null;
            _sortRow = null;
            _slots = null;
            _sortText = null;
            if (_gui != null && _list != null)
            {
                _list.offsetMin = _listMin;
                _list.offsetMax = _listMax;
                if (_scroll != null)
                {
                    _scroll.offsetMin = _scrollMin;
                    _scroll.offsetMax = _scrollMax;
                }
                // Puts back the base size saved from the gui that was shrunk, even if a different
                // gui is active now.
                _baseSizeRef(_gui) = _baseSize;
            }
            _gui = null;
            _list = null;
            _scroll = null;
            // Drawn icons are freed here, so BuildBar draws new ones next time.
            foreach (var o in _owned)
            {
                HudKit.Free(o);
            }
            _owned.Clear();
        }

        /// <summary>
        /// Stretches across the parent's width, anchored to its bottom (edge 0) or top (edge 1). y
        /// is the strip's bottom offset from that edge.
        /// </summary>
        private static RectTransform Strip(string name, Transform parent, float edge, float y, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform) go.transform;
            rect.anchorMin = new Vector2(0f, edge);
            rect.anchorMax = new Vector2(1f, edge);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(0f, y);
            rect.offsetMax = new Vector2(0f, y + height);
            return rect;
        }

        /// <summary>
        /// Creates all eight buttons, including empty ones. UpdateSlots later hides the empty ones
        /// and spreads the rest across the bar.
        /// </summary>
        private static void BuildBar(InventoryGui gui, RectTransform bar)
        {
            _bar = bar.gameObject;
            GetRecipeSprites(gui, out var style, out var selectedStyle);
            // The tooltip prefab is borrowed from the craft button. Without one, the tabs get no
            // tooltip.
            var tooltip = gui.m_craftButton != null
                ? gui.m_craftButton.GetComponent<UITooltip>()?.m_tooltipPrefab
                : null;
            var sfx = gui.m_tabCraft != null ? gui.m_tabCraft.GetComponent<ButtonSfx>() : null;
            var count = CategoryKeys.Length;
            const float spacing = 1f;
            // An even first split of the frame width, (W − 7)/8, before UpdateSlots resizes the
            // buttons.
            var width = (((RectTransform) bar.transform.parent).rect.width - spacing * (count - 1)) / count;
            _slots = new Slot[count];
            for (var i = 0; i < count; i++)
            {
                var cat = (Category) i;
                var go = new GameObject("tab_" + cat, typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(bar.transform, false);
                var rt = (RectTransform) go.transform;
                // Anchored and pivoted at the top-left, so anchoredPosition.x is the button's left
                // edge.
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(i * (width + spacing), 0f);
                rt.sizeDelta = new Vector2(width, BarHeight);

                var bg = go.GetComponent<Image>();
                CopySprite(style, bg, new Color(0f, 0f, 0f, 0.5f));
                var selected = HudKit.NewImage("selected", rt, new Color(1f, 0.75f, 0.3f, 0.6f));
                CopySprite(selectedStyle, selected, new Color(1f, 0.75f, 0.3f, 0.6f));
                HudKit.Stretch(selected.rectTransform);

                var icon = HudKit.NewImage("icon", rt, Color.white);
                icon.sprite = IconFor(cat);
                icon.preserveAspect = true;
                // The icon is a few units larger than the button's smaller side; for example, a
                // width of 50 gives min(50, 30) + 3 = 33.
                var dim = Mathf.Min(width, BarHeight) + 3f;
                icon.rectTransform.sizeDelta = new Vector2(dim, dim);

                var button = go.GetComponent<Button>();
                button.targetGraphic = bg;
                // Kept out of UI navigation. On a controller, tabs are switched by PadInput
                // instead.
                button.navigation = new Navigation { mode = Navigation.Mode.None };
                var colors = button.colors;
                colors.normalColor = new Color(0.8f, 0.8f, 0.8f, 1f);
                colors.highlightedColor = Color.white;
                colors.selectedColor = colors.normalColor;
                colors.pressedColor = new Color(0.65f, 0.65f, 0.65f, 1f);
                colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.6f);
                button.colors = colors;
                // cat is declared inside the loop, so each listener selects its own tab.
                button.onClick.AddListener(() => Select(cat));
                if (sfx != null) { go.AddComponent<ButtonSfx>().m_sfxPrefab = sfx.m_sfxPrefab; }

                UITooltip tip = null;
                if (tooltip != null)
                {
                    tip = go.AddComponent<UITooltip>();
                    tip.m_tooltipPrefab = tooltip;
                }
                _slots[i] = new Slot { Category = cat, Button = button, Icon = icon, Selected = selected, Tooltip = tip };
            }
        }

        private static void BuildSortRow(InventoryGui gui, RectTransform row)
        {
            _sortRow = row.gameObject;
            // Borrows only the background sprite of a recipe row.
            GetRecipeSprites(gui, out var background, out _);
            var bg = row.gameObject.AddComponent<Image>();
            CopySprite(background, bg, new Color(0f, 0f, 0f, 0.5f));
            var button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            var colors = button.colors;
            colors.normalColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            colors.highlightedColor = Color.white;
            colors.selectedColor = colors.normalColor;
            colors.pressedColor = new Color(0.65f, 0.65f, 0.65f, 1f);
            button.colors = colors;
            // A left click moves to the next order; the RightClick component moves to the previous
            // one.
            button.onClick.AddListener(() => CycleSort(1));
            row.gameObject.AddComponent<RightClick>().OnRightClick = () => CycleSort(-1);
            var sfx = gui.m_tabCraft != null ? gui.m_tabCraft.GetComponent<ButtonSfx>() : null;
            if (sfx != null) { row.gameObject.AddComponent<ButtonSfx>().m_sfxPrefab = sfx.m_sfxPrefab; }

            // The label copies the recipe row's "name" text style. Without it the row stays
            // unlabelled and _sortText stays null, so UpdateSortLabel and PadLabel do nothing.
            var style = gui.m_recipeElementPrefab.transform.Find("name")?.GetComponent<TMP_Text>();
            if (style == null) { return; }
            _sortText = HudKit.NewText(style, row, "label", TextAlignmentOptions.Center,
                HudKit.Parchment, 15f);
            _sortText.enableAutoSizing = true;
            _sortText.fontSizeMin = 10f;
            _sortText.fontSizeMax = 15f;
            _sortText.overflowMode = TextOverflowModes.Ellipsis;
            // Inset 6 units on each side so long text ends in an ellipsis before the edges.
            _sortText.rectTransform.offsetMin = new Vector2(6f, 0f);
            _sortText.rectTransform.offsetMax = new Vector2(-6f, 0f);
        }

        private static void GetRecipeSprites(InventoryGui gui, out Image bkg, out Image selected)
        {
            // Either image comes back null when the prefab or its child is absent.
            var element = gui.m_recipeElementPrefab != null ? gui.m_recipeElementPrefab.transform : null;
            bkg = element != null ? element.Find("bkg")?.GetComponent<Image>() : null;
            selected = element != null ? element.Find("selected")?.GetComponent<Image>() : null;
        }

        private static void CopySprite(Image from, Image to, Color fallback)
        {
            // With no sprite to copy, the image keeps its default look, tinted with the fallback
            // colour.
            if (from == null || from.sprite == null)
            {
                to.color = fallback;
                return;
            }
            to.sprite = from.sprite;
            to.type = from.type;
            to.color = from.color;
            to.material = from.material;
            to.pixelsPerUnitMultiplier = from.pixelsPerUnitMultiplier;
            to.raycastTarget = true;
        }

        private static Sprite IconFor(Category category)
        {
            // Uses the item's own icon from ObjectDB when the prefab exists. Otherwise it falls
            // back to a drawn sprite: four dots for All, three for the rest.
            var prefab = IconPrefabs[(int) category];
            if (prefab != null && ObjectDB.instance != null)
            {
                var item = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
                var icon = item != null ? item.m_itemData.GetIcon() : null;
                if (icon != null) { return icon; }
            }
            return DrawnIcon(category == Category.All ? 2 : 3);
        }

        /// <summary>Four dots in a square for All, a row of three for anything
        /// without an item icon. Parchment colour, no file shipped.</summary>
        private static Sprite DrawnIcon(int kind)
        {
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[32 * 32];
            var dots = kind == 2
                ? new[] { new Vector2(10f, 10f), new Vector2(22f, 10f), new Vector2(10f, 22f), new Vector2(22f, 22f) }
                : new[] { new Vector2(6f, 16f), new Vector2(16f, 16f), new Vector2(26f, 16f) };
            var radius = kind == 2 ? 5f : 3.5f;
            var colour = HudKit.Parchment;
            for (var y = 0; y < 32; y++)
            {
                for (var x = 0; x < 32; x++)
                {
                    var a = 0f;
                    foreach (var d in dots)
                    {
                        // Soft-edged dots: alpha is radius + 0.5 minus the distance from the pixel
                        // centre, clamped to 0..1. With radius 5, a pixel 5.2 away gets 0.3, and
                        // any pixel within 4.5 is opaque.
                        a = Mathf.Max(a, Mathf.Clamp01(radius + 0.5f - Vector2.Distance(
                            new Vector2(x + 0.5f, y + 0.5f), d)));
                    }
                    pixels[y * 32 + x] = new Color(colour.r, colour.g, colour.b, a);
                }
            }
            texture.SetPixels32(pixels);
            // The second argument drops the CPU-side copy of the pixels once they are uploaded.
            texture.Apply(false, true);
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            // Tracked so RestoreLayout can free the texture and the sprite.
            _owned.Add(texture);
            _owned.Add(sprite);
            return sprite;
        }

        /// <summary>Runs after the game builds the list, so the tabs filter and
        /// sort every rebuild.</summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static class FilterAndSort
        {
            private static void Postfix(InventoryGui __instance)
            {
                // After the first failure the game's list is left untouched from then on.
                if (Failed.IsSet) { return; }
                try
                {
                    Apply(__instance);
                }
                catch (Exception e)
                {
                    Failed.Set();
                    Plugin.Log.LogError("Crafting tabs: " + e);
                    // Wrapped so a second exception during cleanup does not escape into the game's
                    // method.
                    try { RestoreLayout(); } catch { }
                }
            }
        }

        /// <summary>D-pad left and right switch tabs on a controller.</summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeGamepadInput")]
        private static class PadInput
        {
            private static void Postfix()
            {
                // Only acts while the tab bar exists. Its errors are logged without setting
                // Failed.
                if (Failed.IsSet || !Enabled.Value || !Categories.Value || _bar == null) { return; }
                try
                {
                    if (ZInput.GetButtonDown("JoyDPadLeft")) { Step(-1); }
                    else if (ZInput.GetButtonDown("JoyDPadRight")) { Step(1); }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Crafting tabs (controller): " + e);
                }
            }
        }

        /// <summary>Swaps the label between the sort order and the controller
        /// hint when the input device changes.</summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class PadLabel
        {
            private static void Postfix()
            {
                // Runs every frame, so it only checks the input device and rebuilds the label when
                // the device differs from _padLabel.
                if (Failed.IsSet || _sortText == null) { return; }
                try
                {
                    if ((ZInput.IsGamepadActive() && _bar != null) != _padLabel)
                    {
                        UpdateSortLabel();
                    }
                }
                catch (Exception e)
                {
                    Failed.Set();
                    Plugin.Log.LogError("Crafting tabs (label): " + e);
                }
            }
        }

        /// <summary>
        /// Equality and hashing by object identity, ignoring any overrides on the row type.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object x, object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }

        /// <summary>Right mouse button on the sort row.</summary>
        private sealed class RightClick : MonoBehaviour, IPointerClickHandler
        {
            public Action OnRightClick;
            public void OnPointerClick(PointerEventData data)
            {
                // Left clicks are handled by the Button's onClick; this component reacts only to
                // the right button.
                if (data.button == PointerEventData.InputButton.Right) { OnRightClick?.Invoke(); }
            }
        }
    }
}
