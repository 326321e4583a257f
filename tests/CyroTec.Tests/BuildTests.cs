/*
 * Tests for the build features, run in the loaded game: the materials panel for the selected
 * piece, the support preview that tints pieces that would fall, and the minimap pin for a placed
 * workbench. Three inactive piece prefabs are built once and shared by all tests. Each test starts
 * with Reset, gives the player a hammer table through Hammer, drives the game by setting fields,
 * pressing keys and running frames or seconds, and ends with PutAway so the next test starts with
 * no build table and no hovered piece. The Plugin collection keeps these tests from running in
 * parallel with others that share the game.
 */
using System.Linq;
using CyroTec.Features;
using TMPro;
using UnityEngine;
using Xunit;
using static CyroTec.Tests.Loaded;

namespace CyroTec.Tests
{
    [Collection("Plugin")]
    public class BuildTests
    {
        private static ItemDrop Prefab(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

        /// <summary>A piece prefab: a wooden box of the given size, with its cost.</summary>
        private static Piece PiecePrefab(string token, Vector3 size, bool station = false, params (string Item, int Amount)[] cost)
        {
            // The object is named after the token without its leading '$', so "$piece_workbench"
            // gives "piece_workbench", and it goes on the piece layer so it counts as a built
            // piece.
            var go = new GameObject(token.TrimStart('$'), typeof(Piece), typeof(WearNTear), typeof(BoxCollider)) { layer = LayerMask.NameToLayer("piece") };
            go.GetComponent<BoxCollider>().size = size;
            var piece = go.GetComponent<Piece>();
            piece.m_name = token;
            // Each (Item, Amount) pair becomes one requirement that points at the item's ItemDrop,
            // so the workbench below costs 10 Wood.
            piece.m_resources = cost.Select(c => new Recipe.Requirement { m_resItem = Prefab(c.Item), m_amount = c.Amount }).ToArray();
            // Only a station gets a CraftingStation, with the same token as its name; the pin test
            // finds its benches through this component.
            if (station) go.AddComponent<CraftingStation>().m_name = token;
            // Left inactive, the prefab itself runs no Awake or Update; only the copies that
            // PlacePiece makes are live pieces.
            go.SetActive(false);
            return piece;
        }

        /// <summary>
        /// Static fields are built once when the class is first used and are shared by every test.
        /// The floor is 0.5 high and the wall 2 high, which the placement heights below rely on.
        /// </summary>
        private static readonly Piece Workbench = PiecePrefab("$piece_workbench", new Vector3(2f, 1f, 1f), true, ("Wood", 10));
        private static readonly Piece Floor = PiecePrefab("$piece_woodfloor", new Vector3(2f, 0.5f, 2f), false, ("Wood", 1));
        private static readonly Piece Wall = PiecePrefab("$piece_woodwall", new Vector3(2f, 2f, 0.2f), false, ("Wood", 2));

        /// <summary>The hammer out with these pieces, the first selected.</summary>
        private static PieceTable Hammer(params Piece[] pieces)
        {
            var table = new GameObject("Hammer", typeof(PieceTable)).GetComponent<PieceTable>();
            table.m_pieces.AddRange(pieces.Select(p => p.gameObject));
            // The table's available pieces are worked out before the player holds it, and
            // assigning m_buildPieces is what puts the hammer in the player's hands.
            table.UpdateAvailable(null, Me, false, false);
            Me.m_buildPieces = table;
            return table;
        }

        private static void PutAway()
        {
            // Destroy takes effect at the end of the frame, so the frames below let it happen and
            // let the HUD react before the next test.
            if (Me.m_buildPieces != null) Object.Destroy(Me.m_buildPieces.gameObject);
            Me.m_buildPieces = null;
            Me.m_hoveringPiece = null;
            Frames(2);
        }

        private static void Carry(string item, int count)
        {
            // The prefab's item data is cloned so that setting the stack size leaves the shared
            // prefab untouched.
            var data = Prefab(item).m_itemData.Clone();
            data.m_stack = count;
            Me.GetInventory().AddItem(data);
        }

        /// <summary>
        /// Only active rows count. Each row becomes its name text and count text, both run through
        /// Plain and joined by a space, such as "[item_wood] 25  /10".
        /// </summary>
        private static string[] MaterialRows() =>
            Find("CyroTec_BuildMaterials").Cast<Transform>().Where(t => t.name == "row" && t.gameObject.activeSelf)
                .Select(t => Plain(t.Find("name").GetComponent<TMP_Text>().text) + " " + Plain(t.Find("count").GetComponent<TMP_Text>().text))
                .ToArray();

        [Fact]
        public void MaterialsPanelShowsTheSelectedPiecesCostAndCount()
        {
            Reset();
            Carry("Wood", 25);
            Carry("Stone", 3);
            Hammer(Workbench);
            Seconds(0.6f);
            Assert.True(Shown("CyroTec_BuildMaterials"));
            // 25 wood carried against the 10 the workbench costs.
            Assert.Equal(new[] { "[item_wood] 25  /10" }, MaterialRows());
            // 25 carried divided by 10 needed, rounded down, gives 2 workbenches.
            Assert.Equal("Enough for 2", Plain(Text("CyroTec_BuildMaterials", "footer")));

            // With Common With Cost, the common materials follow: stone is carried.
            BuildMaterials.CommonWithCost.Value = true;
            Seconds(0.6f);
            // A common material with no part in the cost shows only the carried count, with no
            // "/needed" part.
            Assert.Equal(new[] { "[item_wood] 25  /10", "[item_stone] 3" }, MaterialRows());
            PutAway();
        }

        [Fact]
        public void MaterialSetToWhenCarriedIsAbsentWhenNoneIsCarried()
        {
            Reset();
            BuildMaterials.CommonWithCost.Value = true;
            Hammer(Workbench);
            Seconds(0.6f);
            Assert.DoesNotContain(MaterialRows(), r => r.StartsWith("[item_resin]"));
            Carry("Resin", 4);
            Seconds(0.6f);
            Assert.Contains("[item_resin] 4", MaterialRows());
            PutAway();
        }

        /// <summary>
        /// Reads the _Color value MaterialMan has recorded for the object, or gives Color.clear
        /// when it holds no entry, which is what the checks below take to mean no tint.
        /// </summary>
        private static Color Tint(GameObject go) =>
            MaterialMan.instance.m_values.TryGetValue((go, Shader.PropertyToID("_Color")), out var c) ? c : Color.clear;

        [Fact]
        public void RemovingTheFloorWouldDropTheWallOnIt()
        {
            Reset();
            Hammer(Floor, Wall);
            // The 0.5-high floor centred at y 0.25 spans 0 to 0.5 and rests on the ground; the
            // 2-high wall centred at 1.5 spans 0.5 to 2.5 and stands on the floor.
            Me.PlacePiece(Floor, new Vector3(20f, 0.25f, 20f), Quaternion.identity, false);
            Me.PlacePiece(Wall, new Vector3(20f, 1.5f, 20f), Quaternion.identity, false);
            Frames(3);
            var floor = Piece.s_allPieces.Last(p => p.transform.position == new Vector3(20f, 0.25f, 20f));
            var wall = Piece.s_allPieces.Last(p => p.transform.position == new Vector3(20f, 1.5f, 20f));
            // On the ground the floor has its full support; the wall a little less.
            Assert.Equal(100f, floor.GetComponent<WearNTear>().GetSupport());
            // Less than the floor's 100 but well above zero, because the wall gets its support
            // through the floor.
            Assert.InRange(wall.GetComponent<WearNTear>().GetSupport(), 10f, 99f);

            // Pointing at the floor with the preview key held.
            Me.m_hoveringPiece = floor;
            // LeftAlt held is the preview key; half a second lets the plugin update its text and
            // tints.
            Input.Press(KeyCode.LeftAlt);
            Seconds(0.5f);
            Assert.Equal("1 would fall", Plain(Text("CyroTec_BuildSupport", "text")));
            // Colours are compared as hex strings, not as Color values.
            Assert.Equal(ConfigText.Hex(HudKit.Bad), ConfigText.Hex(Tint(wall.gameObject)));

            // Pointing at the wall: nothing stands on it.
            Me.m_hoveringPiece = wall;
            Seconds(0.5f);
            Assert.Equal("Nothing would fall", Plain(Text("CyroTec_BuildSupport", "text")));
            Input.Release(KeyCode.LeftAlt);
            Me.m_hoveringPiece = null;
            Seconds(0.5f);
            // With the key released and nothing hovered, the wall's tint entry is gone.
            Assert.Equal(Color.clear, Tint(wall.gameObject));

            // A ghost in the air would break at once.
            Me.m_buildPieces.m_selectedPiece = new Vector2Int(1, 0);
            Frames(2);
            // Ten metres up with nothing below it, so the ghost would have no support.
            Me.m_placementGhost.transform.position = new Vector3(0f, 10f, 3f);
            Seconds(0.5f);
            Assert.Equal("Breaks when placed", Plain(Text("CyroTec_BuildSupport", "text")));
            Assert.Equal(ConfigText.Hex(HudKit.Bad), ConfigText.Hex(Tint(Me.m_placementGhost)));
            // Both ghost options off: the ghost gets its own colour back.
            BuildSupport.BreakWarning.Value = false;
            BuildSupport.SupportColor.Value = false;
            Frames(2);
            Assert.Equal(Color.clear, Tint(Me.m_placementGhost));
            Object.Destroy(floor.gameObject);
            Object.Destroy(wall.gameObject);
            PutAway();
        }

        [Fact]
        public void PlacingAWorkbenchPinsItAndRemovingItTakesThePin()
        {
            Reset();
            // With the pins cleared, the Single below sees only the own pin and the one the plugin
            // adds.
            Minimap.instance.m_pins.Clear();
            Hammer(Workbench);
            // A pin far from the benches that the plugin must leave alone through all the steps
            // below.
            var own = Minimap.instance.AddPin(new Vector3(-100f, 0f, -100f), Minimap.PinType.Icon3, "Mine", true, false);

            Me.PlacePiece(Workbench, new Vector3(60f, 0.5f, 60f), Quaternion.identity, false);
            Frames(1);
            var pin = Minimap.instance.m_pins.Single(p => p != own);
            Assert.Equal(Minimap.PinType.Icon1, pin.m_type);
            Assert.NotEqual("", pin.m_name);
            Assert.Contains(MessageHud.instance.m_shown, m => m.Text.Contains(pin.m_name));

            // A second bench within Skip Near Pin Meters adds no pin.
            Me.PlacePiece(Workbench, new Vector3(70f, 0.5f, 60f), Quaternion.identity, false);
            Frames(1);
            // Still two pins: the own one and the first bench's.
            Assert.Equal(2, Minimap.instance.m_pins.Count);
            // The most recently listed station is taken as the second bench and removed first.
            var second = CraftingStation.m_allStations.Last().GetComponent<Piece>();
            Me.m_hoveringPiece = second;
            Me.RemovePiece();
            Frames(1);

            // Removing the pinned bench moves its pin to the other one; removing that takes it.
            var first = CraftingStation.m_allStations.Last(s => s.GetComponent<Piece>() != second).GetComponent<Piece>();
            Me.m_hoveringPiece = first;
            Me.RemovePiece();
            Frames(1);
            // With both benches gone, only the own pin is left.
            Assert.Equal(new[] { own }, Minimap.instance.m_pins);
            PutAway();
        }
    }
}
