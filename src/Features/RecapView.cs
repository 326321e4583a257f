/*
 * Lays out a death recap or a boss recap top-down into a RectTransform and returns the height
 * used. Death and Boss carry a running y offset through Header, optional column headings, one row
 * per entry and a legend. Column x positions are worked out right-to-left from the panel width w,
 * so the number columns sit just left of the type bar. Per-type damage from every row is summed
 * into an 11-slot array for the legend, and each row's bar is scaled against the largest row
 * total. Compact mode drops the headings and stops after MaxCompactRows rows with a count of the
 * rest.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features;

/// Renders a death recap and a boss recap into a stats panel, as rows with a damage-type bar
/// and a legend underneath.
internal static class RecapView
{
    /// <summary>
    /// Icon is the default icon edge. Row is the height of an attacker or fighter line, and SubRow
    /// the height of a boss fighter's per-source line.
    /// </summary>
    private const float Icon = 26f, Row = 30f, SubRow = 26f;
    /// <summary>
    /// Compact mode draws at most this many rows before the "more" line.
    /// </summary>
    private const int MaxCompactRows = 6;

    /// One row per attacker; the killer's row is drawn in gold. The row's tooltip splits the
    /// attack count into hits, blocks and ticks.
    internal static float Death(StatsUi.Art art, RectTransform root, DeathRecapData d, float w, bool compact, string when = null)
    {
        float y = 0f;
        y = Header(art, root, StatsUi.WhoIcon(d.Killer), L10n.T("death_killed_by", StatsUi.WhoName(d.Killer)),
            Join(L10n.T("death_blow", StatsUi.Int(d.KillingBlow)) + (d.Overkill >= 1f ? " <color=" + StatsUi.Hex(StatsUi.Faint) + ">(" + L10n.T("death_over", StatsUi.Int(d.Overkill)) + ")</color>" : ""),
                L10n.T("death_total", StatsUi.Int(d.Taken), StatsUi.Time(d.Seconds)), when), w, y);

        // The type bar starts at typesW and is timeW wide. For w=600 in full mode: typesW=380,
        // totalX=310 (64 wide, ending 6 before the bar), hitsX=264 (40 wide, ending 6 before the
        // damage column).
        float timeW = compact ? 120f : 220f;
        float typesW = w - timeW;
        float totalX = typesW - 6f - 64f;
        float hitsX = totalX - 6f - 40f;
        float max = 0f;
        // All bars share one scale, the largest attacker total; with no rows max stays 0.
        foreach (DeathRecapData.Row r in d.Rows) { max = Mathf.Max(max, r.Taken); }
        float[] types = new float[11];
        foreach (DeathRecapData.Row r in d.Rows)
        {
            for (int i = 0; i < 11; i++) { types[i] += r.Types[i]; }
        }

        // Each heading is placed so its right edge matches its column: hits at hitsX-30+70 =
        // hitsX+40, and damage at totalX-6+70 = totalX+64.
        if (!compact) { y = Heads(art, root, y, (L10n.T("stats_col_hits"), hitsX - Row, 70f, true), (L10n.T("stats_col_damage"), totalX - 6f, 70f, true), (L10n.T("stats_col_types"), typesW, timeW, false)); }
        int shown = 0;
        foreach (DeathRecapData.Row r in d.Rows)
        {
            // Fires on a seventh row, so the count is Rows.Count - 6; with six or fewer rows no
            // "more" line is drawn.
            if (compact && shown == MaxCompactRows) { More(art, root, d.Rows.Count - shown, y, w); y += 24f; break; }
            // Every other row, starting with the first, gets a background stripe; shown is
            // incremented here.
            if (shown++ % 2 == 0) { StatsUi.RowBack(art, root, y, w, Row, 0.35f); }

            IconCell(root, StatsUi.WhoIcon(r.Who), 2f, y, Row);
            // The killer is matched by Key, not by reference.
            TMP_Text who = StatsUi.WhoLabel(art, root, r.Who, 36f, y, hitsX - Icon - 14f, Row, 17f, r.Who.Key == d.Killer.Key ? StatsUi.Gold : StatsUi.Parchment);

            // Blocked attacks are not part of this count; RowTip lists them separately.
            int atk = r.Hits + r.Ticks;
            StatsUi.Text(art, root, StatsUi.Mono("×" + atk), hitsX, y, 40f, Row, 15f, StatsUi.Muted, TextAlignmentOptions.MidlineRight);
            StatsUi.Text(art, root, StatsUi.Int(r.Taken), totalX, y, 64f, Row, 18f, StatsUi.White, TextAlignmentOptions.MidlineRight);
            StatsUi.TypeBar(art, root, r.Types, max, typesW, y + 9f, timeW, 12f);

            string tip = RowTip(r);
            // The tooltip hangs on the name label and is skipped when hits, blocks and ticks are
            // all zero.
            if (tip.Length > 0) { StatsUi.Tip(art, who.gameObject, StatsUi.WhoName(r.Who), tip); }
            y += Row;
        }

        y += 8f;
        // Legend returns the height it used, so y ends below it.
        y += StatsUi.Legend(art, Sub(root, 0f, y, w), types, 0f, w);
        if (d.Stopped >= 1f) { StatsUi.Text(art, root, L10n.T("death_stopped", StatsUi.Int(d.Stopped)), 0f, y + 2f, w, 22f, 15f, StatsUi.Muted, TextAlignmentOptions.MidlineLeft); y += 24f; }
        return y;
    }

    /// <summary>
    /// Builds one line per non-zero count; it returns an empty string when all are zero.
    /// </summary>
    private static string RowTip(DeathRecapData.Row r)
    {
        List<string> lines = new();
        if (r.Hits > 0) { lines.Add(L10n.T("death_hits", r.Hits.ToString())); }
        if (r.Blocked > 0) { lines.Add(L10n.T("death_blocked", r.Blocked.ToString())); }
        if (r.Ticks > 0) { lines.Add(L10n.T("death_ticks", r.Ticks.ToString())); }
        return string.Join("\n", lines);
    }

    internal static float Boss(StatsUi.Art art, RectTransform root, BossRecapData b, float w, bool compact, string when = null)
    {
        float y = 0f;
        // Falls back to the raw name when no Localization instance exists.
        string bossName = Localization.instance is { } loc ? loc.Localize(b.Name) : b.Name;
        y = Header(art, root, StatsUi.TrophyIcon(b.Prefab), bossName,
            Join(L10n.T("boss_defeated_in", StatsUi.Time(b.Seconds)), L10n.T("boss_health", StatsUi.Int(b.MaxHealth)), when), w, y);

        // Full mode, w=600: typesX=430, shareX=378, totalX=302, dpsX=242, and names run to 236.
        // Compact keeps 70 right of the bar for up to three 22-wide icons (4 + 66), and names run
        // to the damage column because DPS is hidden.
        float timeW = compact ? 70f : 0f, typesW = compact ? 64f : 170f;
        float typesX = w - timeW - typesW;
        float totalW = 70f, shareW = 46f;
        float shareX = typesX - 6f - shareW;
        float totalX = shareX - 6f - totalW;
        float dpsW = 54f, dpsX = totalX - 6f - dpsW;
        float barsW = compact ? totalX - 6f : dpsX - 6f;
        float max = 0f;
        // Fighter bars are scaled against the top fighter's total.
        foreach (RecapFighter f in b.Fighters) { max = Mathf.Max(max, f.Total); }
        float[] types = new float[11];
        foreach (RecapFighter f in b.Fighters)
        {
            for (int i = 0; i < 11; i++) { types[i] += f.Types[i]; }
        }

        if (!compact) { y = Heads(art, root, y, (L10n.T("stats_col_damage"), totalX - 6f, 76f, true), (L10n.T("stats_col_share"), shareX - 4f, 50f, true), (L10n.T("stats_col_types"), typesX, typesW, false)); }
        int shown = 0;
        foreach (RecapFighter f in b.Fighters)
        {
            if (compact && shown == MaxCompactRows) { More(art, root, b.Fighters.Count - shown, y, w); y += 24f; break; }
            shown++;
            // Unlike the death recap, every fighter row gets a background, stronger for the local
            // player.
            StatsUi.RowBack(art, root, y, w, 32f, f.IsLocal ? 0.8f : 0.5f);

            // Players get no icon, so their name starts at 8 instead of 36.
            Sprite icon = f.Who.IsPlayer ? null : StatsUi.WhoIcon(f.Who);
            IconCell(root, icon, 2f, y + 1f, Row);
            float left = icon != null ? 36f : 8f;
            StatsUi.WhoLabel(art, root, f.Who, left, y + 1f, barsW - left, Row, 19f, f.IsLocal ? StatsUi.Gold : StatsUi.Parchment);

            // DPS is only shown for fights longer than one second; for example, 4200 over 60 s
            // shows 70.
            float dps = b.Seconds > 1f ? f.Total / b.Seconds : 0f;
            if (dps > 0f && !compact) { StatsUi.Text(art, root, L10n.T("dps", StatsUi.Int(dps)), dpsX, y + 1f, dpsW, Row, 14f, StatsUi.Muted, TextAlignmentOptions.MidlineRight); }
            string total = (f.Estimated ? "~" : "") + StatsUi.Int(f.Total);
            TMP_Text tot = StatsUi.Text(art, root, total, totalX, y + 1f, totalW, Row, 19f, StatsUi.White, TextAlignmentOptions.MidlineRight);
            if (f.Estimated) { StatsUi.Tip(art, tot.gameObject, "", L10n.T("boss_estimated")); }
            // This is the fighter's share of all recorded damage, and 0 when nothing was recorded.
            StatsUi.Text(art, root, StatsUi.Pct(b.Total > 0f ? f.Total / b.Total : 0f), shareX, y + 1f, shareW, Row, 16f, StatsUi.Muted, TextAlignmentOptions.MidlineRight);
            StatsUi.TypeBar(art, root, f.Types, max, typesX, y + 10f, typesW, 12f);

            // Compact draws up to three sources as icons to the right of the type bar.
            if (compact)
            {
                float ix = typesX + typesW + 4f;
                int n = 0;
                foreach (RecapSource s in f.Sources)
                {
                    Sprite sprite = SourceIcon(s, out _);
                    // Sources without an icon are skipped and do not count toward the three.
                    if (sprite == null) { continue; }
                    Image img = StatsUi.Image(root, sprite, ix + n * 22f, y + 5f, 22f, 22f, Color.white);
                    // Max(1, f.Total) keeps a zero total from dividing by zero; 300 of 1200 shows
                    // 25%.
                    StatsUi.Tip(art, img.gameObject, SourceName(s),
                        string.Format("{0}  ({1}%)", StatsUi.Int(s.Total), Mathf.RoundToInt(s.Total / Mathf.Max(1f, f.Total) * 100f)));
                    if (++n == 3) { break; }
                }
            }

            // Advances 34 so a 2-unit gap is left under the 32-high background.
            y += 34f;
            if (!compact)
            {
                float maxSource = 0f;
                // Source bars are scaled within the fighter, against the fighter's largest source.
                foreach (RecapSource s in f.Sources) { maxSource = Mathf.Max(maxSource, s.Total); }
                const float subLeft = 24f;
                foreach (RecapSource s in f.Sources)
                {
                    float iconX = subLeft;
                    Sprite sprite = SourceIcon(s, out Sprite weapon);
                    if (weapon != null)
                    {
                        // The launcher is drawn small and at 75% alpha, slightly left of the main
                        // 22-unit icon.
                        StatsUi.Image(root, weapon, iconX - 6f, y + 3f, 18f, 18f, new Color(1f, 1f, 1f, 0.75f));
                    }
                    IconCell(root, sprite, iconX + 4f, y, SubRow, 22f);
                    float textX = iconX + 32f;
                    // The name may run up to the hit-count column, which sits under the DPS
                    // column.
                    StatsUi.Text(art, root, SourceName(s), textX, y, dpsX - textX - 6f, SubRow, 16f, StatsUi.Parchment, TextAlignmentOptions.MidlineLeft);
                    if (s.Hits > 0) { StatsUi.Text(art, root, StatsUi.Mono("×" + s.Hits), dpsX, y, dpsW, SubRow, 14f, StatsUi.Muted, TextAlignmentOptions.MidlineRight); }
                    StatsUi.Text(art, root, StatsUi.Int(s.Total), totalX, y, totalW, SubRow, 16f, StatsUi.Parchment, TextAlignmentOptions.MidlineRight);
                    StatsUi.Text(art, root, StatsUi.Pct(f.Total > 0f ? s.Total / f.Total : 0f), shareX, y, shareW, SubRow, 14f, StatsUi.Faint, TextAlignmentOptions.MidlineRight);
                    StatsUi.TypeBar(art, root, s.Types, maxSource, typesX, y + 9f, typesW, 8f);
                    y += SubRow;
                }
                y += 8f;
            }
        }

        y += 4f;
        y += StatsUi.Legend(art, Sub(root, 0f, y, w), types, 0f, w);
        // Shown when the recorded damage falls short of 90% of the boss's health; a boss with no
        // known health shows nothing.
        if (b.MaxHealth > 0f && b.Total < b.MaxHealth * 0.9f) { StatsUi.Text(art, root, L10n.T("boss_partial"), 0f, y + 2f, w, 22f, 14f, StatsUi.Faint, TextAlignmentOptions.MidlineLeft); y += 24f; }
        return y;
    }

    /// A source line always leads with what the damage came from; when a projectile is used a
    /// second, smaller icon carries the launcher so the arrow's effect is not read as the bow's.
    internal static Sprite SourceIcon(RecapSource s, out Sprite weapon)
    {
        weapon = null;
        Sprite item = StatsUi.ItemIcon(s.Ammo), launcher = StatsUi.ItemIcon(s.Weapon);
        if (item != null) { weapon = launcher; return item; }
        if (launcher != null) { return launcher; }
        // With no item icons, a non-zero Skill picks the skill icon.
        if (s.Skill != 0) { return StatsUi.SkillIcon((Skills.SkillType)s.Skill); }
        // A negative Type means no single type, so the largest entry of Types is used instead.
        return StatsUi.TypeIcon(s.Type >= 0 ? s.Type : Dmg.Largest(s.Types));
    }

    internal static string SourceName(RecapSource s)
    {
        // An effect name wins over everything; the localized "src_" key built from it is passed
        // along as the second argument.
        if (!string.IsNullOrEmpty(s.Effect)) { return EpicLootBridge.Name(s.Effect, L10n.T("src_" + s.Effect.ToLowerInvariant())); }
        // Ammo is preferred over the weapon, as in SourceIcon.
        ItemDrop.ItemData data = StatsUi.ItemData(!string.IsNullOrEmpty(s.Ammo) ? s.Ammo : s.Weapon);
        if (data != null) { return Localization.instance is { } loc ? loc.Localize(data.m_shared.m_name) : data.m_shared.m_name; }
        // Looks up the "$skill_" token and falls back to the enum name.
        if (s.Skill != 0) { return L10n.Game("$skill_" + ((Skills.SkillType)s.Skill).ToString().ToLowerInvariant(), ((Skills.SkillType)s.Skill).ToString()); }
        return Dmg.Name(s.Type >= 0 ? s.Type : Dmg.Largest(s.Types));
    }

    // Layout ----------------------------------------------------------------

    private static float Header(StatsUi.Art art, RectTransform root, Sprite icon, string title, string sub, float w, float y)
    {
        float x = 0f;
        // With an icon, the title and subtitle shift right to 56; the header is always 58 high.
        if (icon != null) { StatsUi.Image(root, icon, 0f, y, 46f, 46f, Color.white); x = 56f; }
        StatsUi.Text(art, root, title, x, y - 2f, w - x, Row, 25f, StatsUi.Gold, TextAlignmentOptions.MidlineLeft, true);
        StatsUi.Text(art, root, sub, x, y + 26f, w - x, 22f, 15f, StatsUi.Muted, TextAlignmentOptions.MidlineLeft);
        return y + 58f;
    }

    private static float Heads(StatsUi.Art art, RectTransform root, float y, params (string Text, float X, float W, bool Right)[] columns)
    {
        // Each tuple gives the text, x, width and right alignment; the width is deconstructed as
        // caption.
        foreach ((string text, float x, float caption, bool right) in columns)
        {
            TMP_Text c = StatsUi.Text(art, root, text, x, y, caption, 18f, 13f, StatsUi.Muted, right ? TextAlignmentOptions.BottomRight : TextAlignmentOptions.BottomLeft);
            // Auto-sizing between 10 and 13 lets long captions shrink to fit their width.
            c.fontSizeMin = 10f; c.fontSizeMax = 13f; c.enableAutoSizing = true;
        }
        return y + 21f;
    }

    private static void More(StatsUi.Art art, RectTransform root, int count, float y, float w)
    {
        StatsUi.Text(art, root, L10n.T("compass_more", count.ToString()), 8f, y, w - 8f, 22f, 15f, StatsUi.Faint, TextAlignmentOptions.MidlineLeft);
    }

    private static void IconCell(RectTransform root, Sprite sprite, float x, float y, float rowH, float size = Icon)
    {
        // Centers the icon vertically: a 26 icon in a 30 row sits 2 down.
        if (sprite != null) { StatsUi.Image(root, sprite, x, y + ((rowH - size) / 2f), size, size, Color.white); }
    }

    private static RectTransform Sub(RectTransform root, float x, float y, float w)
    {
        // The legend gets its own 20-high child rect at y, spanning the width.
        RectTransform r = StatsUi.Rect("legend", root);
        StatsUi.Place(r, x, y, w, 20f);
        return r;
    }

    private static string Join(params string[] parts)
    {
        List<string> kept = new();
        // Empty and null parts are dropped, so a missing "when" leaves no trailing separator.
        foreach (string p in parts) { if (!string.IsNullOrEmpty(p)) { kept.Add(p); } }
        return string.Join("  ·  ", kept);
    }

    internal static string Ago(DateTime when)
    {
        TimeSpan span = DateTime.Now - when;
        // Under a minute, or a time in the future (a negative span), reads as now.
        if (span.TotalMinutes < 1) { return L10n.T("ago_now"); }
        // Counts are truncated: 59.9 minutes shows 59, and from one hour up whole hours are shown.
        return span.TotalHours < 1 ? L10n.T("ago_min", ((int)span.TotalMinutes).ToString()) : L10n.T("ago_hour", ((int)span.TotalHours).ToString());
    }
}
