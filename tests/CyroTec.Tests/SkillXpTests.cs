/*
 * Drives skill raises on the loaded player and checks the XP bars and floating texts that follow.
 * Each test begins with Start, which waits out any bar left from an earlier test and puts every
 * skill back at level 0. Bars maps the visible bars by their icon's texture name, so its keys read
 * as skill names. The tests then raise skills, advance time and compare which bars exist, their
 * level text and how far their fill reaches.
 */
using System.Collections.Generic;
using System.Linq;
using CyroTec.Features;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static CyroTec.Tests.Loaded;

namespace CyroTec.Tests
{
    [Collection("Plugin")]
    public class SkillXpTests
    {
        /// <summary>The bars on screen, by the skill their icon shows.</summary>
        private static Dictionary<string, Transform> Bars() =>
            Find("CyroTec_SkillXpBars").Cast<Transform>()
                .Where(t => t.name == "SkillXpBar" && Host(t))
                .ToDictionary(t => t.Find("icon").GetComponent<Image>().sprite.texture.name);

        private static bool Host(Transform t) => CyroTec.Example.Host.Visible(t);

        private static void Start()
        {
            Reset();
            // The hold plus the fade, with a 0.2 s margin, is how long a bar lasts, so no bar from
            // the test before is still on screen.
            Seconds(SkillXpBars.HoldSeconds.Value + SkillXpBars.FadeSeconds.Value + 0.2f);
            // Skills the character already has, at level 0 with no XP.
            Me.m_skills.m_skillData.Clear();
            // Clearing first drops any XP left by earlier tests, so each raise below starts from
            // zero.
            foreach (Skills.SkillType type in System.Enum.GetValues(typeof(Skills.SkillType)))
                Me.m_skills.GetSkill(type);
            // Floating texts from earlier tests would otherwise satisfy or break the Contains and
            // DoesNotContain checks.
            DamageText.instance.m_worldTexts.Clear();
        }

        [Fact]
        public void RaisedSkillsShowBarsWithLevelAndFill()
        {
            Start();
            Me.RaiseSkill(Skills.SkillType.Swords, 0.5f);
            Frames(1);
            Me.RaiseSkill(Skills.SkillType.Run, 0.25f);
            Seconds(1f);

            // ToDictionary throws on a repeated icon name, so a second bar for one skill fails
            // here.
            var bars = Bars();
            Assert.Equal(new[] { "Run", "Swords" }, bars.Keys.OrderBy(k => k));
            Assert.Equal("0", bars["Swords"].Find("level").GetComponent<TMP_Text>().text);
            // Half a level raised puts the gain's right anchor at 0.5, checked to two decimals.
            Assert.Equal(0.5f, bars["Swords"].Find("track/gain").GetComponent<RectTransform>().anchorMax.x, 2);
            Assert.Equal(0.25f, bars["Run"].Find("track/gain").GetComponent<RectTransform>().anchorMax.x, 2);
            Assert.Contains(DamageText.instance.m_worldTexts, t => t.m_textField.text == "+50% Swords");

            // Crossing a level shows the new level in the floating text and on the bar.
            Me.RaiseSkill(Skills.SkillType.Swords, 0.6f);
            // 0.5 plus 0.6 is 1.1 of a level, which crosses into level 1.
            Seconds(1f);
            Assert.Contains(DamageText.instance.m_worldTexts, t => t.m_textField.text == "Swords 1");
            Assert.Equal("1", Bars()["Swords"].Find("level").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void HiddenSkillNeverShows()
        {
            Start();
            SkillXpBars.HiddenSkills.Value = "Run";
            Me.RaiseSkill(Skills.SkillType.Run, 0.25f);
            Me.RaiseSkill(Skills.SkillType.Swords, 0.25f);
            Seconds(1f);
            Assert.Equal(new[] { "Swords" }, Bars().Keys);
            // A hidden skill also gets no floating text.
            Assert.DoesNotContain(DamageText.instance.m_worldTexts, t => t.m_textField.text.Contains("Run"));
        }

        [Fact]
        public void MoreSkillsThanMaxBarsKeepTheNewest()
        {
            Start();
            // Three skills are raised two frames apart against a limit of two, so Swords, the
            // oldest, is the one dropped.
            SkillXpBars.MaxBars.Value = 2;
            foreach (var skill in new[] { Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Bows })
            {
                Me.RaiseSkill(skill, 0.25f);
                Frames(2);
            }
            Seconds(0.5f);
            Assert.Equal(new[] { "Axes", "Bows" }, Bars().Keys.OrderBy(k => k));
        }

        [Fact]
        public void BarIsGoneAfterHoldAndFade()
        {
            Start();
            Me.RaiseSkill(Skills.SkillType.Swords, 0.25f);
            // Right at the end of the hold the bar is still there; 0.1 s past the fade it is gone.
            Seconds(SkillXpBars.HoldSeconds.Value);
            Assert.Single(Bars());
            Seconds(SkillXpBars.FadeSeconds.Value + 0.1f);
            Assert.Empty(Bars());
        }
    }
}
