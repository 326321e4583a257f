/*
 * Tests for the food HUD features against the loaded plug-in. One test covers the ghost segment on
 * the health bar that shows health the foods have lost. The rest cover the reminder box, which
 * lists foods and buffs running low, or an empty stomach, and chimes. Each test starts from
 * Loaded.Reset or the local Start. It then seeds the player's foods or status effects directly,
 * advances frames, and reads the built UI objects by name.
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
    public class FoodTests
    {
        /// <summary>A food eaten some time ago: its listed values, what it still gives, its time left.</summary>
        private static Player.Food Eat(string name, float health, float now, float timeLeft, float burnTime = 1800f)
        {
            var item = Item(name, type: ItemDrop.ItemData.ItemType.Consumable);
            item.m_shared.m_food = health;
            item.m_shared.m_foodBurnTime = burnTime;
            // The shared m_food and m_foodBurnTime are the listed values; m_health and m_time on
            // the Player.Food are what is left now, so a now below health is health the food has
            // lost.
            var food = new Player.Food { m_name = name, m_item = item, m_health = now, m_time = timeLeft };
            // Added straight to the player's list, so it stays there until Reset or m_foods.Clear
            // empties it.
            Me.m_foods.Add(food);
            return food;
        }

        /// <summary>Settings and player reset, and the reminders of earlier tests gone.</summary>
        private static void Start()
        {
            Reset();
            // Waiting two seconds past Show Seconds lets timed reminders from an earlier test
            // expire; the No food row stays, since it lasts until dismissed.
            Seconds(FoodCallout.ShowSeconds.Value + 2f);
        }

        /// <summary>
        /// The ghost segment's width is the only measure of the loss the tests read.
        /// </summary>
        private static float Segment => ((RectTransform)Find("CyroTec_FoodHealthGhost")).sizeDelta.x;

        /// <summary>The reminder rows on screen: name and time.</summary>
        private static string[] Rows() =>
            Find("CyroTec_FoodReminder").Cast<Transform>().Where(t => t.name == "row" && CyroTec.Example.Host.Visible(t))
                .Select(t => Plain(t.Find("name").GetComponent<TMP_Text>().text) + " | " + Plain(t.Find("time").GetComponent<TMP_Text>().text))
                .ToArray();

        [Fact]
        public void HealthBarShowsWhatTheFoodsHaveLost()
        {
            Reset();
            Eat("$item_cookedmeat", 50f, 40f, 1500f);
            Eat("$item_honey", 30f, 25f, 1500f);
            Frames(2);
            Assert.True(Shown("CyroTec_FoodHealthGhost"));
            // Meat has lost 10 of 50 and honey 5 of 30; the two frames let the HUD build and lay
            // out the segment.
            Assert.Equal(19f, Segment);
            Assert.Equal(FoodDecay.HealthColor.Value, Find("CyroTec_FoodHealthGhost").GetComponent<UnityEngine.UI.Image>().color);

            // Hidden with the bar's setting off, and where nothing was lost.
            FoodDecay.Health.Value = false;
            Frames(1);
            Assert.False(Shown("CyroTec_FoodHealthGhost"));
            FoodDecay.Health.Value = true;
            Me.m_foods.Clear();
            // Meat at its full 50 has lost nothing, so the segment hides even with the setting on.
            Eat("$item_cookedmeat", 50f, 50f, 1500f);
            Frames(1);
            Assert.False(Shown("CyroTec_FoodHealthGhost"));
        }

        [Fact]
        public void FoodAboveItsListedValueDoesNotCancelAnotherLoss()
        {
            Reset();
            Eat("$item_cookedmeat", 50f, 40f, 1500f);
            // Honey sits 15 above its listed 30. The segment still shows meat's loss of 10, at 13
            // against 19 when both foods had lost health, so the surplus is not subtracted.
            Eat("$item_honey", 30f, 45f, 1500f);
            Frames(2);
            Assert.Equal(13f, Segment);
        }

        [Fact]
        public void FoodRunningOutIsRemindedOnceWhenItCrossesTheThreshold()
        {
            Start();
            FoodCallout.ThresholdMinutes.Value = 3f;
            // 181.5 seconds left against a 180-second threshold, so the food starts just above it.
            Eat("$item_cookedmeat", 50f, 50f, 181.5f);
            Frames(2);
            Assert.Empty(Rows());
            var audio = Find("CyroTec_FoodReminder").GetComponent<AudioSource>();
            int chimes = audio.Played.Count;

            Seconds(2f);
            // After two more seconds about 179.5 seconds are left, shown as 3:00, with exactly one
            // chime.
            Assert.Equal(new[] { "[item_cookedmeat] | 3:00" }, Rows());
            Assert.Equal(chimes + 1, audio.Played.Count);
            // Gone after Show Seconds, and not back while the food stays under the threshold.
            Seconds(FoodCallout.ShowSeconds.Value + 1f);
            Assert.Empty(Rows());
            Seconds(3f);
            Assert.Empty(Rows());
            Assert.Equal(chimes + 1, audio.Played.Count);
        }

        [Fact]
        public void EmptyStomachShowsNoFoodUntilDismissed()
        {
            Start();
            Assert.Equal(new[] { "No food | Backspace to dismiss" }, Rows());
            Key(KeyCode.Backspace);
            Assert.Empty(Rows());
        }

        [Fact]
        public void MeadRunningOutIsReminded()
        {
            Start();
            // With Food Reminder off the box is still built, for the buff reminder alone.
            FoodCallout.Enabled.Value = false;
            // Destroying the box makes the plug-in build it again under the new setting.
            UnityEngine.Object.Destroy(Find("CyroTec_FoodReminder").gameObject);
            Frames(2);
            var mead = ObjectDB.instance.GetItemPrefab("MeadTasty").GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect;
            var se = Me.GetSEMan().AddStatusEffect(mead);
            // The buff is left with 31 seconds; eleven seconds later about 20 remain, shown as
            // 0:20.
            se.m_time = se.m_ttl - 31f;
            Frames(2);
            Assert.Empty(Rows());
            var audio = Find("CyroTec_FoodReminder").GetComponent<AudioSource>();
            int chimes = audio.Played.Count;
            Seconds(11f);
            Assert.Equal(new[] { "[se_tastymead] | 0:20" }, Rows());
            Assert.Equal(chimes + 1, audio.Played.Count);
            // The buff reminder plays its own clip, which tells it apart from a food reminder.
            Assert.Equal("CyroTec_BuffChime", audio.Played[^1].Clip.name);
        }

        [Fact]
        public void ShortBuffIsNeverReminded()
        {
            Start();
            // A full, long-lasting food keeps both the No food row and any food reminder off the
            // screen.
            Eat("$item_cookedmeat", 50f, 50f, 1500f);
            // The mead's own effect, but lasting five seconds.
            var mead = ObjectDB.instance.GetItemPrefab("MeadTasty").GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect;
            // The time-to-live is set on the instance AddStatusEffect returns, not on the prefab's
            // effect.
            Me.GetSEMan().AddStatusEffect(mead).m_ttl = 5f;
            Seconds(3f);
            Assert.Empty(Rows());
        }
    }
}
