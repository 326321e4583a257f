/*
 * Tests the stats sheet, opened by K or by the button shown with the inventory, and how it shows
 * enchantments from the EpicLoot add-on. Eat puts food straight onto the player's food list.
 * SheetRow finds a sheet row by its label and returns its plain texts and tooltip texts.
 * WindowShown advances half a second before it looks for a visible StatsPanel, so each check costs
 * that much game time. The add-on test sets up an effect definition and a magic item, then clears
 * the bridge's private _tried flag by reflection so that Present looks for the add-on again.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using CyroTec.Features;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static CyroTec.Tests.Loaded;

namespace CyroTec.Tests
{
    [Collection("Plugin")]
    public class StatsWindowTests
    {
        /// <summary>The window on screen, once its fade has run.</summary>
        private static bool WindowShown
        {
            get
            {
                // Without this wait the panel could still be fading, in or out, when it is
                // checked.
                Seconds(0.5f);
                return Object.FindObjectsOfType<StatsPanel>().Any(p => CyroTec.Example.Host.Visible(p.transform));
            }
        }

        /// <summary>The sheet's row whose label is the given text: every text in it, and its tooltips.</summary>
        private static (string[] Texts, string[] Tips) SheetRow(string label)
        {
            // First throws when no row has a direct child whose text is the label, which fails the
            // test.
            var row = Find("CyroTec_Stats").GetComponentsInChildren<Transform>()
                .First(t => t.name == "row" && t.Cast<Transform>().Any(c => c.GetComponent<TMP_Text>()?.text == label));
            return (row.GetComponentsInChildren<TMP_Text>().Select(t => Plain(t.text)).ToArray(),
                row.GetComponentsInChildren<UITooltip>().Select(t => t.m_text).ToArray());
        }

        private static void Eat(string name, float health)
        {
            var item = Item(name, type: ItemDrop.ItemData.ItemType.Consumable);
            item.m_shared.m_food = health;
            // Burn time and remaining time are both 1800, so the food counts as just eaten and
            // gives its full health.
            item.m_shared.m_foodBurnTime = 1800f;
            Me.m_foods.Add(new Player.Food { m_name = name, m_item = item, m_health = health, m_time = 1800f });
        }

        [Fact]
        public void KeyOpensTheSheetWithHealthFromItsSources()
        {
            Reset();
            Eat("$item_cookedmeat", 20f);
            Eat("$item_honey", 30f);
            Key(KeyCode.K);
            Assert.True(InventoryGui.IsVisible());
            Assert.True(WindowShown);

            var health = SheetRow("Health");
            // Base 25, then the two foods, then the label, then the total: 25 + 30 + 20 = 75.
            Assert.Equal(new[] { "25", "+30", "+20", "Health", "75" }, health.Texts);
            Assert.Contains(health.Tips, t => t.Contains("item_cookedmeat"));
            Assert.Contains(health.Tips, t => t.Contains("item_honey"));

            // K closes it, and the inventory it opened with it.
            Key(KeyCode.K);
            // The inventory that K opened closes along with the sheet.
            Assert.False(WindowShown);
            Assert.False(InventoryGui.IsVisible());

            // With the inventory open, the armour button opens it, closes it and opens it again.
            InventoryGui.instance.Show(null);
            Frames(1);
            var button = Find("CyroTec_StatsButton").gameObject;
            Assert.True(button.activeInHierarchy);
            EventSystem.SendClick(button);
            Frames(2);
            Assert.True(WindowShown);
            // When the button closes the sheet, the inventory stays open; only hiding the
            // inventory also closes an open sheet.
            EventSystem.SendClick(button);
            Frames(2);
            Assert.False(WindowShown);
            Assert.True(InventoryGui.IsVisible());
            EventSystem.SendClick(button);
            Frames(2);
            Assert.True(WindowShown);
            InventoryGui.instance.Hide();
            Frames(1);
            Assert.False(WindowShown);
        }

        [Fact]
        public void KeyWhileChatHasFocusDoesNothing()
        {
            Reset();
            Chat.instance.m_focused = true;
            Key(KeyCode.K);
            Chat.instance.m_focused = false;
            Assert.False(InventoryGui.IsVisible());
            Assert.False(WindowShown);
        }

        /// <summary>
        /// With _tried false, the bridge checks for the add-on again the next time Present is read.
        /// </summary>
        private static void ForgetTheAddOn() =>
            typeof(EpicLootBridge).GetField("_tried", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

        /// <summary>Loads the add-on's stand-in (as the loader loads another plug-in) and enchants
        /// the item for +10% fire resistance.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Enchant(ItemDrop.ItemData item)
        {
            // The {0} in DisplayText takes the effect's value, so 10 is shown as "Fire resistance
            // +10%".
            EpicLoot.MagicItemEffectDefinitions.AllDefinitions["AddFireResistancePercentage"] =
                new EpicLoot.MagicItemEffectDefinition { Type = "AddFireResistancePercentage", DisplayText = "Fire resistance +{0}%" };
            var magic = new EpicLoot.MagicItem();
            magic.Effects.Add(new EpicLoot.MagicItemEffect("AddFireResistancePercentage", 10f));
            EpicLoot.ItemDataExtensions.SetMagicItem(item, magic);
        }

        [Fact]
        public void LootAddOnEnchantmentShowsInTheSheet()
        {
            Reset();
            var cape = Item("$item_cape", type: ItemDrop.ItemData.ItemType.Shoulder);
            Me.GetInventory().AddItem(cape);
            Me.EquipItem(cape);

            // Without the add-on the bridge reports it absent and the sheet builds all the same.
            if (!System.AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "EpicLoot"))
            {
                // When the add-on's assembly is absent, the sheet still builds, with no "Epic
                // Loot" heading.
                Assert.False(EpicLootBridge.Present);
                Key(KeyCode.K);
                Assert.True(WindowShown);
                Assert.DoesNotContain(Find("CyroTec_Stats").GetComponentsInChildren<TMP_Text>(), t => t.text == "Epic Loot");
                Key(KeyCode.K);
                InventoryGui.instance.Hide();
                Frames(1);
            }

            // Enchant is never inlined, so its EpicLoot types are resolved only when this call
            // runs, after the assembly check above.
            Enchant(cape);
            // Enchant has just loaded the add-on, so the bridge's earlier "absent" answer has to
            // be forgotten first.
            ForgetTheAddOn();
            Assert.True(EpicLootBridge.Present);
            Key(KeyCode.K);
            Assert.True(WindowShown);
            Assert.Contains(Find("CyroTec_Stats").GetComponentsInChildren<TMP_Text>(), t => Plain(t.text) == "Fire resistance +10%");
            Key(KeyCode.K);
            InventoryGui.instance.Hide();
            // The cape is unequipped so it does not carry into later tests in the collection.
            Me.m_shoulderItem = null;
            Frames(1);
        }
    }
}
