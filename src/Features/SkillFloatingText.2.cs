using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CyroTec.Features;

/*
 * Skill XP as a floating number.
 *
 * DamageText.AddInworldText is private and takes
 *   (TextType type, Vector3 worldPos, float distFromCamera, string text, bool unkBool)
 * and it already floats and fades anything it is given. The text is placed above the player's
 * head and given the player's real distance from the camera, then recolored. Nothing is shown
 * while the HUD is hidden by the user.
 */
internal static class SkillFloatingText
{
    /// <summary>
    /// Private members are looked up by name; if either is missing, Show disables the feature
    /// instead of throwing.
    /// </summary>
    private static readonly MethodInfo AddText =
        AccessTools.Method(typeof(DamageText), "AddInworldText");
    private static readonly FieldInfo WorldTexts = AccessTools.Field(typeof(DamageText), "m_worldTexts");
    private static bool _broken;

    private sealed class Pending
    {
        public float Gain;
        /// <summary>
        /// Starting far in the past lets the first gain of a skill show immediately instead of
        /// waiting MinInterval.
        /// </summary>
        public float LastShown = -999f;
    }

    // Skills can gain a few thousandths per action at high level; accumulate and pop into one
    // line every MinInterval seconds instead.
    private const float MinInterval = 1.2f;
    private static readonly Dictionary<Skills.SkillType, Pending> _pending = new();
    private static Player? _owner;

    internal static void OnXpGained(Skills.Skill skill, SkillXpBars.Snapshot before)
    {
        if (_broken)
        {
            return;
        }
        Skills.SkillType type = skill.m_info.m_skill;
        // Comparing whole levels means a skill created by this raise never counts as a level-up.
        bool leveled = before.Exists && Mathf.Floor(skill.m_level) > Mathf.Floor(before.Level);
        if (SkillXpBars.FloatingText.Value == SkillXpBars.FloatMode.LevelUpOnly)
        {
            if (leveled)
            {
                Show($"{SkillXpBars.SkillName(type)} {(int)skill.m_level}", big: true);
            }
            return;
        }
        // Pending gains belong to one player instance; a new local player, for example after a
        // respawn or logout, drops them so old gains are not shown.
        if (Player.m_localPlayer != _owner)
        {
            _owner = Player.m_localPlayer;
            _pending.Clear();
        }
        if (!_pending.TryGetValue(type, out Pending p))
        {
            _pending[type] = p = new Pending();
        }
        if (leveled)
        {
            // A level-up resets the pending gain and timer, so the big level line is not followed
            // at once by a small percent line.
            p.Gain = 0f;
            p.LastShown = Time.time;
            Show($"{SkillXpBars.SkillName(type)} {(int)skill.m_level}", big: true);
            return;
        }
        // Level plus fraction lets a gain be measured as a difference, e.g. 10.25 to 10.31 is
        // 0.06, shown as +6%.
        float now = skill.m_level + skill.GetLevelPercentage();
        float was = before.Exists
            ? before.Level + SkillXpBars.Percent(before.Level, before.Accumulator)
            : now;
        // Negative differences are ignored so the pending total never shrinks.
        p.Gain += Mathf.Max(0f, now - was);
        Flush(type, p);
    }

    private static void Flush(Skills.SkillType type, Pending p)
    {
        // Tiny totals under 0.05% and anything within MinInterval of the last line stay pending
        // for a later flush.
        if (p.Gain < 0.0005f || Time.time - p.LastShown < MinInterval)
        {
            return;
        }
        float amount = p.Gain;
        p.Gain = 0f;
        p.LastShown = Time.time;
        Show($"+{amount * 100f:0.#}% {SkillXpBars.SkillName(type)}", big: false);
    }

    internal static void FlushAll()
    {
        if (_broken || _pending.Count == 0)
        {
            return;
        }
        // On a player change FlushAll only clears and returns, so nothing from the previous player
        // is shown.
        if (Player.m_localPlayer != _owner)
        {
            _owner = Player.m_localPlayer;
            _pending.Clear();
            return;
        }
        foreach (KeyValuePair<Skills.SkillType, Pending> kv in _pending)
        {
            if (kv.Value.Gain > 0f)
            {
                Flush(kv.Key, kv.Value);
            }
        }
    }

    internal static void Show(string text, bool big)
    {
        DamageText? dt = DamageText.instance;
        Player? player = Player.m_localPlayer;
        Camera? cam = Utils.GetMainCamera();
        if (_broken || dt == null || player == null || cam == null || Hud.IsUserHidden())
        {
            return;
        }
        if (AddText == null || WorldTexts == null)
        {
            _broken = true;
            Plugin.Log.LogWarning("DamageText layout changed; skill floating text disabled.");
            return;
        }
        try
        {
            Spawn(dt, player, cam, text, big);
        }
        catch (Exception ex)
        {
            _broken = true;
            Plugin.Log.LogError($"Skill floating text disabled for this session after an error: {ex}");
        }
    }

    private static void Spawn(DamageText dt, Player player, Camera cam, string text, bool big)
    {
        // Placed above the head; the real camera distance is passed so the text scales like the
        // game's own damage numbers.
        Vector3 pos = player.transform.position + Vector3.up * 2.1f;
        float dist = Vector3.Distance(cam.transform.position, pos);
        DamageText.TextType type = big ? DamageText.TextType.Bonus : DamageText.TextType.Normal;
        AddText.Invoke(dt, new object[] { type, pos, dist, text, false });
        // Recoloring relies on AddInworldText appending to this list, so the newest entry is the
        // last one.
        if (WorldTexts.GetValue(dt) is System.Collections.IList texts && texts.Count > 0)
        {
            // Recolor the newest entry, which is the last one added.
            TMP_Text tmp = Traverse.Create(texts[texts.Count - 1]).Field("m_textField").GetValue<TMP_Text>();
            if (tmp != null)
            {
                tmp.color = SkillXpBars.FloatingColor.Value;
            }
        }
    }

    /// <summary>Flushes the per-skill gains on a HUD frame instead of waiting for another gain.</summary>
    [HarmonyPatch(typeof(Hud), "Update")]
    private static class FlushOnHud
    {
        private static void Postfix()
        {
            // Pending gains only build up in EveryGain mode, so other modes skip the per-frame
            // flush.
            if (SkillXpBars.FloatingText.Value != SkillXpBars.FloatMode.EveryGain)
            {
                return;
            }
            try
            {
                FlushAll();
            }
            catch (Exception ex)
            {
                _broken = true;
                Plugin.Log.LogError($"Skill floating text disabled for this session after an error: {ex}");
            }
        }
    }

}
