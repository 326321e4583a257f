/*
 * Tests for the compass strip and the day-night bar, run in the loaded game. They set the camera's
 * yaw, the pins' positions and the network time directly, then run frames or seconds so the plugin
 * redraws. Compass positions are read from visible marker objects and day-night text through the
 * Text helper.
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
    public class CompassDayNightTests
    {
        /// <summary>
        /// Sets the camera to a pure yaw with no pitch or roll; the compass heading follows the
        /// camera.
        /// </summary>
        private static void Face(float yaw) => GameCamera.instance.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

        /// <summary>The compass's markers on screen: the icon's name, x from the centre, distance.</summary>
        private static (string Icon, float X, string Distance)[] Markers() =>
            Find("CyroTec_Compass").Cast<Transform>().Where(t => t.name == "marker" && CyroTec.Example.Host.Visible(t))
                .Select(t => (t.GetComponent<UnityEngine.UI.Image>().sprite?.texture.name,
                    ((RectTransform)t).anchoredPosition.x, t.Find("distance").GetComponent<TMP_Text>().text))
                .ToArray();

        [Fact]
        public void PinMovesAlongTheStripAsThePlayerTurns()
        {
            Reset();
            Minimap.instance.m_pins.Clear();
            Me.transform.position = Vector3.zero;
            Compass.FieldOfView.Value = 240f;
            Compass.Distance.Value = Compass.DistanceMode.AllMarkers;
            // 100 m along +x from the player at the origin.
            Minimap.instance.AddPin(new Vector3(100f, 0f, 0f), Minimap.PinType.Icon0, "Camp", true, false);
            Face(0f);
            Seconds(1f);

            var north = Markers().Single();
            Assert.Equal("pin_Icon0", north.Icon);
            // Facing yaw 0 with the pin 90 degrees to the right, the marker lies right of the
            // centre, more than 50 units out on a 240-degree strip.
            Assert.True(north.X > 50f);
            Assert.Equal("100 m", north.Distance);
            Assert.Equal("0", Plain(Text("CyroTec_Compass", "heading")));

            Face(90f);
            Seconds(1f);
            // At yaw 90 the pin is straight ahead, so its x is 0 at zero decimal places.
            Assert.Equal(0f, Markers().Single().X, 0);
            Assert.Equal("90", Plain(Text("CyroTec_Compass", "heading")));
            Assert.Contains("Camp", Text("CyroTec_Compass", "focus"));

            // A pin past Pin Range is left off.
            Minimap.instance.m_pins[0].m_pos = new Vector3(400f, 0f, 0f);
            Seconds(1f);
            Assert.Empty(Markers());
            Minimap.instance.m_pins.Clear();
        }

        private static void At(float fraction, int day = 2)
        {
            // Network time in seconds: for day 2 and fraction 0.8 it is 2.8 day lengths.
            ZNet.instance.m_netTime = (day + fraction) * EnvMan.instance.m_dayLengthSec;
            Frames(2);
        }

        private static string Countdown => Plain(Text("CyroTec_DayNightBar", "countdown"));

        [Fact]
        public void BarShowsTimeToDuskByDayAndToDawnByNight()
        {
            Reset();
            At(0.8f);
            Assert.True(Shown("CyroTec_DayNightBar"));
            // With the 1800-second day the fractions below assume, dusk at 0.85 is 0.05 × 1800 =
            // 90 s after 0.8, shown as 1:30.
            Assert.Equal("Dusk in 1:30", Countdown);
            At(0.9f);
            // At 0.9 it is night, and 450 s, 0.25 of a day, is left until dawn at 0.15 of the next
            // day, shown as 7:30.
            Assert.Equal("Dawn in 7:30", Countdown);
            Assert.Equal("Day 2", Plain(Text("CyroTec_DayNightBar", "day")));
        }

        [Fact]
        public void DayNightRules()
        {
            Reset();
            // The dusk warning colours the countdown from Dusk Warning Seconds before dusk only.
            string warn = ColorUtility.ToHtmlStringRGB(HudKit.Warn);
            // 61 s and 59 s before dusk at 0.85: the warning threshold lies between them.
            At(0.85f - 61f / 1800f);
            Assert.DoesNotContain(warn, Text("CyroTec_DayNightBar", "countdown"));
            At(0.85f - 59f / 1800f);
            Assert.Contains(warn, Text("CyroTec_DayNightBar", "countdown"));

            // The day number turns over at dawn, not at midnight.
            At(0.1f, day: 3);
            Assert.Equal("Day 2", Plain(Text("CyroTec_DayNightBar", "day")));
            At(0.2f, day: 3);
            Assert.Equal("Day 3", Plain(Text("CyroTec_DayNightBar", "day")));
        }
    }
}
