/*
 * Shows floating text above the local player for skill XP by calling the game's DamageText through
 * reflection. OnXpGained is called from the RaiseSkill patch in SkillXpBars with a snapshot taken
 * before the raise; level-ups show at once, while other gains build up per skill in _pending and
 * Flush emits them when MinInterval has passed since that skill's last text. A Hud.Update postfix
 * calls FlushAll every frame in EveryGain mode, so gains still waiting are shown once their
 * interval ends. Any failure sets _broken, which turns the feature off for the session.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyroTec.Features;

/// <summary>
/// Floating XP text over the local character. Gains are batched per skill and shown at most once per
/// MinInterval seconds; level ups display immediately.
/// </summary>
internal static class SkillFloatingText
{
    private const float MinInterval = 1.2f;

    /// <summary>
    /// Looked up once; if either member is missing, Show sets _broken on its first call.
    /// </summary>
    private static readonly System.Reflection.MethodInfo? AddText =
        AccessTools.Method(typeof(DamageText), "AddInworldText");
    private static readonly System.Reflection.FieldInfo? WorldTexts =
        AccessTools.Field(typeof(DamageText), "m_worldTexts");
    private static readonly HudKit.FailFlag _broken = new();

    private static readonly Dictionary<Skills.SkillType, Pending> _pending = new();
    /// <summary>
    /// Player the pending batches belong to; a different local player clears them.
    /// </summary>
    private static Player? _owner;

    internal static void OnXpGained(Skills.Skill skill, SkillXpBars.Snapshot before)
    {
        if (_broken.IsSet)
            return;

        var type = skill.m_info.m_skill;
        // Only a whole level crossing counts, such as 14.9 to 15.0, and only when the skill
        // existed before the raise.
        var leveledUp = before.Exists && Mathf.Floor(skill.m_level) > Mathf.Floor(before.Level);

        // LevelUpOnly mode never touches _pending, so no batches build up in it.
        if (SkillXpBars.FloatingText.Value == SkillXpBars.FloatMode.LevelUpOnly)
        {
            if (leveledUp)
                Show($"{SkillXpBars.SkillName(type)} {(int)skill.m_level}", big: true);
            return;
        }

        // Texts are world objects; after a logout or world change the old batches are gone with the old world.
        if (Player.m_localPlayer != _owner)
        {
            _owner = Player.m_localPlayer;
            _pending.Clear();
        }

        if (!_pending.TryGetValue(type, out var pending))
            _pending[type] = pending = new Pending();

        if (leveledUp)
        {
            // A level-up drops the waiting gain and restarts the interval, so a small gain text
            // does not follow right after the level text.
            pending.Gain = 0f;
            pending.LastShown = Time.time;
            Show($"{SkillXpBars.SkillName(type)} {(int)skill.m_level}", big: true);
            return;
        }

        var after = skill.m_level + skill.GetLevelPercentage();
        // Both values are on a level-plus-fraction scale; example: before 10.25, after 10.30 gives
        // a gain of 0.05, shown as 5%. A skill with no snapshot uses after, so its gain is 0.
        var previous = before.Exists ? before.Level + SkillXpBars.Percent(before.Level, before.Accumulator) : after;
        // Max keeps a lowered skill from subtracting from the batch.
        pending.Gain += Mathf.Max(0f, after - previous);
        Flush(type, pending);
    }

    private static void Flush(Skills.SkillType type, Pending pending)
    {
        // Gains under 0.0005 (0.05% of a level) stay in the batch and keep adding up until large
        // enough.
        if (pending.Gain < 0.0005f || Time.time - pending.LastShown < MinInterval)
            return;

        var gained = pending.Gain;
        pending.Gain = 0f;
        pending.LastShown = Time.time;
        // The gain is shown as a percent of a level with at most one decimal.
        Show(L10n.T("xp_gain", L10n.Num(gained * 100f, "0.#"), SkillXpBars.SkillName(type)), big: false);
    }

    private class Pending
    {
        public float Gain;
        /// <summary>
        /// Starts far in the past so the first gain of a skill shows at once.
        /// </summary>
        public float LastShown = -999f;
    }

    // Shows batched gains once their interval has passed, only while every gain is shown.
    [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
    private static class FlushOnHud
    {
        private static void Postfix()
        {
            if (SkillXpBars.FloatingText.Value != SkillXpBars.FloatMode.EveryGain)
                return;
            try
            {
                FlushAll();
            }
            catch (Exception e)
            {
                SkillFloatingText._broken.Set();
                Plugin.Log.LogError($"Skill floating text disabled for this session after an error: {e}");
            }
        }
    }

    internal static void FlushAll()
    {
        if (_broken.IsSet || _pending.Count == 0)
            return;
        // After a player change the old batches are dropped and nothing is shown this frame.
        if (Player.m_localPlayer != _owner)
        {
            _owner = Player.m_localPlayer;
            _pending.Clear();
            return;
        }
        // Flush changes only the Pending objects, not the dictionary, so the loop can run over it.
        foreach (var pair in _pending)
            if (pair.Value.Gain > 0f)
                Flush(pair.Key, pair.Value);
    }

    internal static void Show(string text, bool big)
    {
        var dt = DamageText.instance;
        var player = Player.m_localPlayer;
        var cam = Utils.GetMainCamera();
        if (_broken.IsSet || dt == null || player == null || cam == null || !HudKit.Allowed)
            return;
        if (AddText == null || WorldTexts == null)
        {
            _broken.Set();
            Plugin.Log.LogWarning("DamageText layout changed; skill floating text disabled.");
            return;
        }
        try
        {
            Spawn(dt, player, cam, text, big);
        }
        catch (Exception e)
        {
            _broken.Set();
            Plugin.Log.LogError($"Skill floating text disabled for this session after an error: {e}");
        }
    }

    private static void Spawn(DamageText dt, Player player, Camera cam, string text, bool big)
    {
        // 2.1 units above the player's position.
        var world = player.transform.position + Vector3.up * 2.1f;
        // The camera distance is passed as the size argument to AddInworldText.
        var size = Vector3.Distance(cam.transform.position, world);
        var type = big ? DamageText.TextType.Bonus : DamageText.TextType.Normal;
        AddText.Invoke(dt, new object[] { type, world, size, text, false });

        // Recolor the text just spawned.
        if (WorldTexts.GetValue(dt) is System.Collections.IList worldTexts && worldTexts.Count > 0)
        {
            var instance = Traverse.Create(worldTexts[^1]).Field("m_textField").GetValue<TMPro.TMP_Text>();
            if (instance != null)
                instance.color = SkillXpBars.FloatingColor.Value;
        }
    }
}
