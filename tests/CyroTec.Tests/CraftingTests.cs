/*
 * Tests for the crafting features, run in the loaded game: category tabs over the recipe list,
 * sorting with craftable recipes first, dots on newly learned recipes and build pieces that
 * persist through a seen file, and repair when the inventory opens at a workbench. Three recipes
 * are created once, added to ObjectDB and all tied to one static workbench. Most tests call
 * OpenAtWorkbench to reset, set the known recipes and open the inventory, and Close when done, so
 * the next test starts with no station. Tab clicks go through EventSystem.SendClick, which reaches
 * the tab's click handler.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyroTec.Features;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static CyroTec.Tests.Loaded;

namespace CyroTec.Tests
{
    [Collection("Plugin")]
    public class CraftingTests
    {
        /// <summary>
        /// Must stay above the recipes: static initialisers run in textual order and MakeRecipe
        /// reads Workbench.
        /// </summary>
        private static readonly CraftingStation Workbench = MakeStation();
        private static readonly Recipe Club = MakeRecipe("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, ("Wood", 6));
        private static readonly Recipe Hammer = MakeRecipe("Hammer", ItemDrop.ItemData.ItemType.Tool, ("Wood", 3));
        private static readonly Recipe Arrows = MakeRecipe("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, ("Wood", 8));

        private static CraftingStation MakeStation()
        {
            var station = new GameObject("piece_workbench", typeof(CraftingStation)).GetComponent<CraftingStation>();
            station.m_name = "$piece_workbench";
            return station;
        }

        private static Recipe MakeRecipe(string prefab, ItemDrop.ItemData.ItemType type, params (string Item, int Amount)[] cost)
        {
            // An existing prefab is reused as it is, and the type argument then has no effect.
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            if (go == null)
            {
                go = new GameObject(prefab, typeof(ItemDrop));
                go.SetActive(false);
                var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                // "ArrowWood" gives the token "$item_arrowwood", the name known recipes are
                // matched on.
                shared.m_name = "$item_" + prefab.ToLowerInvariant();
                shared.m_itemType = type;
                shared.m_useDurability = true;
                shared.m_icons = new[] { Icon(prefab) };
                // The drop prefab points back at the object, and adding it to m_items lets later
                // GetItemPrefab calls find it.
                go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
                ObjectDB.instance.m_items.Add(go);
            }
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + prefab;
            recipe.m_item = go.GetComponent<ItemDrop>();
            recipe.m_craftingStation = Workbench;
            recipe.m_resources = cost.Select(c => new Recipe.Requirement
                { m_resItem = ObjectDB.instance.GetItemPrefab(c.Item).GetComponent<ItemDrop>(), m_amount = c.Amount }).ToArray();
            // The recipe goes into the global recipe list, where the crafting panel can find it.
            ObjectDB.instance.m_recipes.Add(recipe);
            return recipe;
        }

        private static string Token(Recipe r) => r.m_item.m_itemData.m_shared.m_name;

        /// <summary>At the workbench, these recipes known, the inventory opened.</summary>
        private static void OpenAtWorkbench(params Recipe[] known)
        {
            Reset();
            Me.m_knownRecipes.Clear();
            // Known recipes are kept by item token, not by recipe name.
            foreach (var r in known) Me.m_knownRecipes.Add(Token(r));
            Me.m_currentStation = Workbench;
            InventoryGui.instance.Show(null);
            Frames(2);
        }

        private static void Close()
        {
            InventoryGui.instance.Hide();
            Me.m_currentStation = null;
            Frames(1);
        }

        /// <summary>
        /// Prefab names of the recipes the crafting panel lists, in panel order.
        /// </summary>
        private static string[] Listed() =>
            InventoryGui.instance.m_availableRecipes.Select(p => p.Recipe.m_item.name).ToArray();

        /// <summary>
        /// Tabs are children of the CyroTec_CraftTabs panel named "tab_" plus the category.
        /// </summary>
        private static GameObject Tab(string category) => Find("CyroTec_CraftTabs", "tab_" + category).gameObject;

        [Fact]
        public void AmmoTabShowsOnlyTheArrow()
        {
            OpenAtWorkbench(Club, Hammer, Arrows);
            Assert.Equal(3, Listed().Length);
            // A tab for every category that has a recipe, and All.
            Assert.True(Tab("All").activeSelf && Tab("Weapons").activeSelf && Tab("Tools").activeSelf && Tab("Ammo").activeSelf);
            Assert.False(Tab("Food").activeSelf);

            // The click goes up from the tab object to the first object with a click handler.
            EventSystem.SendClick(Tab("Ammo"));
            Frames(1);
            Assert.Equal(new[] { "ArrowWood" }, Listed());
            EventSystem.SendClick(Tab("All"));
            Frames(1);
            Assert.Equal(3, Listed().Length);
            Close();
        }

        [Fact]
        public void CategoryAndSortRules()
        {
            Assert.Equal(CraftingTabs.Category.Ammo, CraftingTabs.CategoryOf(Arrows));
            Assert.Equal(CraftingTabs.Category.Weapons, CraftingTabs.CategoryOf(Club));

            // Craftable first: the hammer (3 wood) can be made with 4 wood, the club and the arrows
            // cannot.
            OpenAtWorkbench(Club, Hammer, Arrows);
            CraftingTabs.Sort.Value = CraftingTabs.SortOrder.Name;
            CraftingTabs.CraftableFirst.Value = true;
            var wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
            wood.m_stack = 4;
            Me.GetInventory().AddItem(wood);
            // The panel is refreshed so it sees the wood just added.
            InventoryGui.instance.UpdateCraftingPanel();
            Frames(1);
            Assert.Equal("Hammer", Listed()[0]);
            Close();
        }

        /// <summary>
        /// GetComponentsInChildren includes the element itself, so a dot on the element or any
        /// child counts.
        /// </summary>
        private static bool Dotted(GameObject element) =>
            element.GetComponentsInChildren<Transform>().Any(t => t.name == NewRecipes.DotName);

        /// <summary>
        /// First throws when the recipe is not listed, which fails the test.
        /// </summary>
        private static GameObject Row(Recipe r) =>
            InventoryGui.instance.m_availableRecipes.First(p => p.Recipe == r).InterfaceElement;

        [Fact]
        public void NewRecipeIsMarkedUntilLookedAtAndStaysSeenAfterANewStart()
        {
            // A new start: this character's list begins with what it knows.
            var profile = new PlayerProfile { m_filename = "Tester" + System.Guid.NewGuid().ToString("N"), m_playerID = 7 };
            Game.instance.m_playerProfile = profile;
            OpenAtWorkbench(Club);
            // Loaded after the club is known, so the club counts as already seen and gets no dot.
            profile.LoadPlayerData(Me);
            Assert.False(Dotted(Row(Club)));

            // Newly learned: the row and the Ammo tab get a dot.
            Me.m_knownRecipes.Add(Token(Arrows));
            InventoryGui.instance.UpdateCraftingPanel();
            Frames(1);
            Assert.True(Dotted(Row(Arrows)));
            Assert.True(Dotted(Tab("Ammo")));
            Assert.False(Dotted(Tab("Weapons")));

            // The pointer rests on it.
            EventSystem.SendPointerEnter(Row(Arrows));
            Input.mousePosition += new Vector3(10f, 0f, 0f);
            Seconds(1f);
            Assert.False(Dotted(Row(Arrows)));
            Assert.False(Dotted(Tab("Ammo")));
            Close();

            // The game starts again with the same character.
            Game.instance.m_playerProfile = new PlayerProfile { m_filename = profile.m_filename, m_playerID = 7 };
            Game.instance.m_playerProfile.LoadPlayerData(Me);
            OpenAtWorkbench(Club, Arrows);
            Assert.False(Dotted(Row(Arrows)));
            // The seen file is named by the profile's file name and player ID 7.
            Assert.True(File.Exists(Path.Combine(Folder, "BepInEx", "config", "CyroTec", $"seen_{profile.m_filename}_7.txt")));
            Close();
        }

        [Fact]
        public void NewBuildPieceIsMarkedInTheBuildMenu()
        {
            Reset();
            var floor = NewPiece("$piece_woodfloor");
            var wall = NewPiece("$piece_woodwall");
            Game.instance.m_playerProfile = new PlayerProfile { m_filename = "Builder" + System.Guid.NewGuid().ToString("N"), m_playerID = 8 };
            Me.m_knownRecipes.Clear();
            // The floor is known when the profile loads and counts as seen; the wall, added after,
            // is new.
            Me.m_knownRecipes.Add(floor.m_name);
            Game.instance.m_playerProfile.LoadPlayerData(Me);
            Me.m_knownRecipes.Add(wall.m_name);

            var table = new GameObject("Hammer", typeof(PieceTable)).GetComponent<PieceTable>();
            table.m_pieces.AddRange(new[] { floor.gameObject, wall.gameObject });
            // The table is built from the player's known pieces before the player holds it.
            table.UpdateAvailable(Me.m_knownRecipes, Me, false, false);
            Me.m_buildPieces = table;
            Frames(1);
            var ui = Hud.instance.m_buildUi;
            ui.OpenBuildMenu();
            Frames(2);
            Assert.False(Dotted(ui.m_pieceButtons.Single(b => b.Piece == floor).gameObject));
            Assert.True(Dotted(ui.m_pieceButtons.Single(b => b.Piece == wall).gameObject));
            // The one tab holds the new wall, so it carries a dot too.
            Assert.True(Dotted(ui.m_tabButtons.Single().gameObject));
            Me.m_buildPieces = null;
            Object.Destroy(table.gameObject);
            Frames(2);
        }

        private static Piece NewPiece(string token)
        {
            var go = new GameObject(token.TrimStart('$'), typeof(Piece));
            go.SetActive(false);
            var piece = go.GetComponent<Piece>();
            piece.m_name = token;
            piece.m_icon = Icon(token);
            return piece;
        }

        /// <summary>
        /// Clones the recipe's item, sets its durability and puts it in the player's inventory.
        /// </summary>
        private static ItemDrop.ItemData Worn(Recipe r, float durability)
        {
            var item = r.m_item.m_itemData.Clone();
            item.m_durability = durability;
            Me.GetInventory().AddItem(item);
            return item;
        }

        [Fact]
        public void OpeningTheInventoryAtAWorkbenchRepairsWornItems()
        {
            Reset();
            // No station while the worn items go in, so the Show below is what meets them worn.
            Me.m_currentStation = null;
            var club = Worn(Club, 30f);
            var hammer = Worn(Hammer, 80f);
            Worn(Club, 100f);
            // The crafting skill's progress before the repair, to show the repair adds to it.
            float before = Me.GetSkills().GetSkill(Skills.SkillType.Crafting).m_accumulator;
            MessageHud.instance.m_shown.Clear();

            Me.m_currentStation = Workbench;
            InventoryGui.instance.Show(null);
            Frames(1);
            // The club at 30 and the hammer at 80 are both back at 100.
            Assert.Equal(100f, club.m_durability);
            Assert.Equal(100f, hammer.m_durability);
            // The item already at full durability is not counted.
            Assert.Contains(MessageHud.instance.m_shown, m => m.Text == "Repaired 2 items");
            Assert.True(Me.GetSkills().GetSkill(Skills.SkillType.Crafting).m_accumulator > before);
            Close();
        }
    }
}
