/*
 * Keeps each character's recap history in a versioned binary file and draws the death and boss
 * recap panels from it. A Harmony postfix on Hud.Update calls Sync every frame while either recap
 * is enabled. When the player profile changes, Sync clears both histories and Opens that
 * character's file, and Load parses it through Read into DeathRecap.History and
 * BossFights.History. Save serialises the same two lists with Write and replaces the file through
 * a .new copy, which Open recovers if the replace was interrupted. RecapView takes one
 * DeathRecapData or BossRecapData, places text, icons and bars top to bottom, and returns the
 * height used.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CyroTec.Features
{
    // Keeps the last few recaps on disk, so a fight that was won, a death that happened, or a
    // boss that was missed because the panel was closed is still there next time.
    //
    // Written whole after each recap -- at most ten of each -- rather than appended, so there is
    // never a partly written entry to explain away. Each entry is read on its own: one that will
    // not parse is skipped, and a file written in another format is left untouched.
    internal static class RecapStore
    {
        /// <summary>
        /// Caps on each history list. Load and Read both stop adding at these, so a longer file
        /// yields only its first ten of each.
        /// </summary>
        internal const int MaxDeaths = 10;
        internal const int MaxBosses = 10;

        /// <summary>
        /// Header value that Read checks first; a mismatch throws InvalidDataException, which Load
        /// treats as damage rather than as another format.
        /// </summary>
        private const int Magic = 0x4B575552;
        /// <summary>
        /// Layout version written after the header. Any other value throws OtherVersion, so that
        /// file is left untouched.
        /// </summary>
        private const int Format = 1;
        /// <summary>
        /// Upper bound for every list count and float-array length read back; larger values throw
        /// before any loop runs.
        /// </summary>
        private const int MaxItems = 1000;

        // Which character the history file belongs to.
        private static PlayerProfile _profile;
        /// <summary>
        /// Full path of the current history file. Null makes Save do nothing, either because the
        /// profile has no file name or because the file is in another format.
        /// </summary>
        private static string _path;

        // A file that exists but could not be opened is not an empty history: it is left as it is,
        // and nothing is written over it until it can be read.
        private static bool _unread;

        /// <summary>
        /// Runs after every HUD update. Sync returns at once unless the profile object changed, so
        /// the per-frame cost is one reference compare.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "Update")]
        private static class Tick
        {
            private static void Postfix() { if (DeathRecap.Enabled.Value || BossRecap.Enabled.Value) Sync(); }
        }

        /// <summary>
        /// The profile is compared by reference, so switching characters resets state and loads
        /// that character's file. _profile is set before the file-name check, so a profile with no
        /// file name is not retried every frame and keeps an empty, unsaved history.
        /// </summary>
        internal static void Sync()
        {
            try
            {
                var profile = Game.instance?.GetPlayerProfile();
                if (profile == null || profile == _profile) return;
                _profile = profile;
                _path = null;
                _unread = false;
                DeathRecap.History.Clear();
                BossFights.History.Clear();

                // File name and player id together name the file. For example, profile "My Hero"
                // with id 42 gives recaps_My_Hero_42.dat in the CyroTec folder under the BepInEx
                // config path.
                var file = profile.GetFilename();
                if (string.IsNullOrEmpty(file)) return;
                var id = profile.GetPlayerID().ToString(CultureInfo.InvariantCulture);
                Open(Path.Combine(BepInEx.Paths.ConfigPath, "CyroTec", "recaps_" + SafeName(file) + "_" + id + ".dat"));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Recap history not loaded: " + e.Message); }
        }

        /// <summary>
        /// Resets both histories and the flags before loading, so a call to Open never merges two
        /// files.
        /// </summary>
        internal static void Open(string path)
        {
            DeathRecap.History.Clear();
            BossFights.History.Clear();
            _path = path;
            _unread = false;
            // A .new file without the main file means Save wrote the copy and deleted the old file
            // but did not finish the rename; promoting it recovers the latest save.
            try { if (!File.Exists(path) && File.Exists(path + ".new")) File.Move(path + ".new", path); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Recap history: " + e.Message); }
            Load();
        }

        // Deaths first, then bosses; what the history already holds keeps its place.
        private static void Load()
        {
            var path = _path;
            // A missing file is an empty history, not an error. _unread is cleared, so the next
            // Save may create the file.
            if (path == null || !File.Exists(path)) { _unread = false; return; }

            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (System.Exception e)
            {
                // Logs only on the first failure; Save retries Load each time while _unread stays
                // set.
                if (!_unread) Plugin.Log.LogWarning("Recap history could not be opened (" + e.Message + "); trying again at the next save.");
                _unread = true;
                return;
            }
            _unread = false;

            // Read into lists of their own first: a file written by another version of the mod
            // is left as it is, and nothing read from it is added.
            var deaths = new List<DeathRecapData>();
            var bosses = new List<BossRecapData>();
            // Read fills the lists as it goes, so after a general exception the entries parsed
            // before the failure are still added below.
            try { Read(bytes, deaths, bosses); }
            catch (OtherVersion ov)
            {
                // Clearing the path turns Save into a no-op for the session, and that is what
                // keeps the other-format file intact.
                _path = null;
                Plugin.Log.LogWarning("Recap history was " + ov.Message + ". That file is left as it is, and this version keeps recaps for this session only.");
                return;
            }
            catch (System.Exception e)
            {
                // Best-effort backup. Overwrite is allowed, so repeated damage keeps only the
                // latest copy, and a failure here is ignored.
                try { File.Copy(path, path + ".bad", true); } catch { }
                Plugin.Log.LogWarning("Recap history is damaged (" + e.Message + "); kept what could be read, and a copy of the file as .bad.");
            }
            // Stops at the cap. With 3 deaths already held and 10 in the file, only the file's
            // first 7 are added.
            foreach (var k in deaths) if (DeathRecap.History.Count < MaxDeaths) DeathRecap.History.Add(k);
            foreach (var k in bosses) if (BossFights.History.Count < MaxBosses) BossFights.History.Add(k);
            // The counts are those parsed, which can exceed what was added once a cap is hit.
            Plugin.Log.LogInfo("Recap history: " + deaths.Count + " deaths, " + bosses.Count + " boss kills loaded.");
        }

        internal static void Save()
        {
            try
            {
                // A file that could not be opened before is tried again before it is written over.
                if (_unread) Load();
                if (_path == null || _unread) return;   // never clobber a file that could not be read
                // Serialising happens before the disk is touched, so an exception in Write leaves
                // the existing file as it was.
                var bytes = Write(DeathRecap.History, BossFights.History);
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                var tmp = _path + ".new";
                // Writes a side file, deletes the old one, then renames. At each step a complete
                // history sits in the old file, the .new file or the finished file, and Open
                // handles the middle case.
                File.WriteAllBytes(tmp, bytes);
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Recap history not saved: " + e.Message); }
        }

        /// <summary>
        /// Replaces every character other than letters, digits, '-' and '_' with '_', one for one,
        /// so the length is unchanged; "a.b/c" becomes "a_b_c". Different names can map to the same
        /// result.
        /// </summary>
        internal static string SafeName(string file)
        {
            var sb = new StringBuilder(file.Length);
            foreach (var c in file) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return sb.ToString();
        }

        /// <summary>
        /// Layout: header int, format int, death count, one length-prefixed block per death, boss
        /// count, one block per boss. ToArray is taken after the writer is disposed;
        /// MemoryStream.ToArray still works on a closed stream.
        /// </summary>
        internal static byte[] Write(List<DeathRecapData> deaths, List<BossRecapData> bosses)
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(Magic);
                w.Write(Format);
                w.Write(deaths.Count);
                foreach (var d in deaths) Block(w, bw => WriteDeath(bw, d));
                w.Write(bosses.Count);
                foreach (var b in bosses) Block(w, bw => WriteBoss(bw, b));
                w.Flush();
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Throws on a bad header, a bad list count or a block length running past the end. A block
        /// whose content fails is skipped by Block and comes back null. Entries beyond the caps are
        /// still read, which keeps the stream aligned, but they are dropped.
        /// </summary>
        internal static void Read(byte[] bytes, List<DeathRecapData> deaths, List<BossRecapData> bosses)
        {
            using var ms = new MemoryStream(bytes);
            using var r = new BinaryReader(ms, Encoding.UTF8);
            if (r.ReadInt32() != Magic) throw new InvalidDataException("not a recap file");
            int format = r.ReadInt32();
            // Not half understood: a file in another format is left on the disk as it is rather
            // than read under the wrong layout below.
            if (format != Format) throw new OtherVersion("written by another version of the mod (format " + format + ")");
            var count = Count(r);
            for (int i = 0; i < count; i++) { var d = Block(r, ReadDeath); if (d != null && deaths.Count < MaxDeaths) deaths.Add(d); }
            count = Count(r);
            for (int i = 0; i < count; i++) { var b = Block(r, ReadBoss); if (b != null && bosses.Count < MaxBosses) bosses.Add(b); }
        }

        // Each entry is its own length-prefixed block, so one that will not parse is skipped
        // without taking the rest.
        private static void Block(BinaryWriter w, System.Action<BinaryWriter> write)
        {
            // Each entry goes into its own buffer first, so its byte length is known before the
            // length prefix is written.
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms, Encoding.UTF8);
            write(bw);
            bw.Flush();
            w.Write((int)ms.Length);
            // GetBuffer returns the internal array, which can be longer than the data, so only
            // ms.Length bytes are copied.
            w.Write(ms.GetBuffer(), 0, (int)ms.Length);
        }

        /// <summary>
        /// Reads the length prefix, then gives exactly that many bytes to the parser in a separate
        /// reader. A parser that reads too little or too much therefore cannot shift the outer
        /// stream.
        /// </summary>
        private static T Block<T>(BinaryReader r, System.Func<BinaryReader, T> read) where T : class
        {
            var n = r.ReadInt32();
            // A negative or overlong length means the outer framing is broken. That is thrown
            // rather than skipped, because no later offset can be relied on.
            if (n < 0 || n > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("cut short");
            var data = r.ReadBytes(n);
            // Any exception from the entry parser, including reading past its block, becomes a
            // logged skip and a null, which Read filters out.
            try { using var br = new BinaryReader(new MemoryStream(data), Encoding.UTF8); return read(br); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Recap history: one entry skipped (" + e.Message + ")."); return null; }
        }

        /// <summary>
        /// Shared bound check for every list count in the file: 0 to MaxItems inclusive, otherwise
        /// InvalidDataException.
        /// </summary>
        private static int Count(BinaryReader r)
        {
            var n = r.ReadInt32();
            if (n < 0 || n > MaxItems) throw new InvalidDataException("bad count");
            return n;
        }

        // ------------------------------------------------------------------
        // What is stored. Plain numbers, strings and flags, in a fixed order.

        private static void WriteDeath(BinaryWriter w, DeathRecapData d)
        {
            // Field order here must match ReadDeath exactly. Read accepts only a file whose format
            // equals Format, so a layout change means changing both methods and Format.
            WriteTime(w, d.When);
            WriteWho(w, d.Killer);
            w.Write(d.KillingBlow);
            w.Write(d.Overkill);
            WriteFloats(w, d.KillingTypes);
            w.Write(d.Taken);
            w.Write(d.Stopped);
            w.Write(d.Seconds);
            w.Write(d.MaxHealth);
            w.Write(d.Rows.Count);
            foreach (var row in d.Rows)
            {
                WriteWho(w, row.Who);
                w.Write(row.Taken);
                w.Write(row.Raw);
                w.Write(row.Hits);
                w.Write(row.Ticks);
                w.Write(row.Blocked);
                WriteFloats(w, row.Types);
            }
        }

        /// <summary>
        /// Mirrors WriteDeath. Num turns non-finite floats into zero; integer fields are taken as
        /// read.
        /// </summary>
        private static DeathRecapData ReadDeath(BinaryReader r)
        {
            var d = new DeathRecapData
            {
                When = ReadTime(r), Killer = ReadWho(r), KillingBlow = Num(r), Overkill = Num(r),
                KillingTypes = ReadFloats(r), Taken = Num(r), Stopped = Num(r), Seconds = Num(r), MaxHealth = Num(r),
            };
            int rows = Count(r);
            // A row whose type array was stored as null gets eleven zeros, so the panel can index
            // all eleven types.
            for (int i = 0; i < rows; i++)
                d.Rows.Add(new DeathRecapData.Row
                {
                    Who = ReadWho(r), Taken = Num(r), Raw = Num(r), Hits = r.ReadInt32(), Ticks = r.ReadInt32(), Blocked = r.ReadInt32(),
                    Types = ReadFloats(r) ?? new float[Dmg.Count],
                });
            return d;
        }

        private static void WriteBoss(BinaryWriter w, BossRecapData b)
        {
            // Field order must match ReadBoss. The nested fighter and source lists each carry
            // their own count.
            WriteTime(w, b.When);
            WriteText(w, b.Name);
            WriteText(w, b.Prefab);
            w.Write(b.MaxHealth);
            w.Write(b.Seconds);
            w.Write(b.Total);
            w.Write(b.Fighters.Count);
            foreach (var f in b.Fighters)
            {
                WriteWho(w, f.Who);
                w.Write(f.IsLocal);
                w.Write(f.Estimated);
                w.Write(f.Total);
                w.Write(f.Hits);
                WriteFloats(w, f.Types);
                w.Write(f.Sources.Count);
                foreach (var s in f.Sources)
                {
                    WriteText(w, s.Weapon);
                    WriteText(w, s.Ammo);
                    WriteText(w, s.Effect);
                    w.Write(s.Skill);
                    w.Write(s.Type);
                    w.Write(s.Total);
                    w.Write(s.Hits);
                    WriteFloats(w, s.Types);
                }
            }
        }

        private static BossRecapData ReadBoss(BinaryReader r)
        {
            // Name and Prefab fall back to empty strings when stored as null.
            var b = new BossRecapData { When = ReadTime(r), Name = ReadText(r) ?? "", Prefab = ReadText(r) ?? "", MaxHealth = Num(r), Seconds = Num(r), Total = Num(r) };
            int fighters = Count(r);
            for (int i = 0; i < fighters; i++)
            {
                // Hits is read as a plain int; Num applies only to floats.
                var f = new RecapFighter { Who = ReadWho(r), IsLocal = r.ReadBoolean(), Estimated = r.ReadBoolean(), Total = Num(r), Hits = r.ReadInt32(), Types = ReadFloats(r) ?? new float[Dmg.Count] };
                int sources = Count(r);
                for (int j = 0; j < sources; j++)
                {
                    // Source Types default to eleven zeros, as the fighter's do.
                    var s = new RecapSource { Weapon = ReadText(r), Ammo = ReadText(r), Effect = ReadText(r), Skill = r.ReadInt32(), Type = r.ReadInt32(), Total = Num(r), Hits = r.ReadInt32(), Types = ReadFloats(r) ?? new float[Dmg.Count] };
                    // A type this version does not know is treated as none.
                    if (s.Type >= Dmg.Count) s.Type = -1;
                    f.Sources.Add(s);
                }
                b.Fighters.Add(f);
            }
            return b;
        }

        /// <summary>
        /// A null Who is written with the same fields as an empty one: empty key, no name or
        /// prefab, not a player, level 0, cause 0.
        /// </summary>
        private static void WriteWho(BinaryWriter w, Who who)
        {
            WriteText(w, (who != null ? who.Key : null) ?? "");
            WriteText(w, who != null ? who.Name : null);
            WriteText(w, who != null ? who.Prefab : null);
            w.Write(who != null && who.IsPlayer);
            w.Write(who != null ? who.Level : 0);
            w.Write(who != null ? (int)who.Cause : 0);
        }

        private static Who ReadWho(BinaryReader r)
        {
            // Always returns an object. Cause is written as an int and narrowed to a byte before
            // the enum cast, so only its low eight bits survive.
            return new Who { Key = ReadText(r) ?? "", Name = ReadText(r), Prefab = ReadText(r), IsPlayer = r.ReadBoolean(), Level = r.ReadInt32(), Cause = (HitData.HitType)(byte)r.ReadInt32() };
        }

        // Written as UTC and shown in local time -- a recap moved to another computer keeps its order.
        private static void WriteTime(BinaryWriter w, System.DateTime when) { w.Write(when.ToUniversalTime().Ticks); }
        /// <summary>
        /// Ticks are taken as UTC and converted to this computer's local time, which is what Ago
        /// compares against.
        /// </summary>
        private static System.DateTime ReadTime(BinaryReader r) { return new System.DateTime(r.ReadInt64(), System.DateTimeKind.Utc).ToLocalTime(); }

        /// <summary>
        /// A flag before each string tells null from empty. Null writes only false; "" writes true,
        /// then a zero-length string.
        /// </summary>
        private static void WriteText(BinaryWriter w, string s) { w.Write(s != null); if (s != null) w.Write(s); }
        private static string ReadText(BinaryReader r) { return r.ReadBoolean() ? r.ReadString() : null; }

        /// <summary>
        /// Length -1 marks a null array; otherwise the length and each float follow.
        /// </summary>
        private static void WriteFloats(BinaryWriter w, float[] a)
        {
            w.Write(a != null ? a.Length : -1);
            if (a != null) foreach (var f in a) w.Write(f);
        }

        /// <summary>
        /// Always returns eleven slots. A shorter stored array is padded with zeros, and a longer
        /// one has its extra values read and dropped. For example, 13 stored floats keep the first
        /// 11 but still consume all 13, so the next field lines up.
        /// </summary>
        private static float[] ReadFloats(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n == -1) return null;
            if (n < 0 || n > MaxItems) throw new InvalidDataException("bad count");
            var a = new float[Dmg.Count];
            for (int i = 0; i < n; i++) { var f = Num(r); if (i < a.Length) a[i] = f; }
            return a;
        }

        // A value that is not a finite number reads as zero: a NaN total would leave the entry
        // unsortable and every comparison against it false.
        private static float Num(BinaryReader r) { var f = r.ReadSingle(); return float.IsNaN(f) || float.IsInfinity(f) ? 0f : f; }

        /// <summary>
        /// Load catches this type before its general handler, which is how another format is told
        /// apart from a damaged file.
        /// </summary>
        private sealed class OtherVersion : IOException
        {
            internal OtherVersion(string message) : base(message) { }
        }
    }

    // Lays out the death and boss recap panels.
    internal static class RecapView
    {
        /// <summary>
        /// Default icon size. IconCell centres it in a Row of 30, leaving 2 above and below.
        /// </summary>
        private const float Icon = 26f;
        private const float Row = 30f;
        private const float SubRow = 26f;
        /// <summary>
        /// Compact panels show this many entries, then one line giving the remainder.
        /// </summary>
        private const int MaxCompactRows = 6;

        // ------------------------------------------------------------------
        // Layout. Each returns the height it ended at.

        // The killer up front, then one row per attacker; compact stops the rows at a few.
        internal static float Death(StatsUi.Art art, RectTransform root, DeathRecapData d, float w, bool compact, string when = null)
        {
            // Subtitle: the killing blow, with its overkill in faint colour only when at least 1,
            // then total taken and duration, then the optional when text.
            float y = 0f;
            y = Header(art, root, StatsUi.WhoIcon(d.Killer), L10n.T("death_killed_by", StatsUi.WhoName(d.Killer)),
                Join(L10n.T("death_blow", StatsUi.Int(d.KillingBlow)) + (d.Overkill >= 1f ? " <color=" + StatsUi.Hex(StatsUi.Faint) + ">(" + L10n.T("death_over", StatsUi.Int(d.Overkill)) + ")</color>" : ""),
                    L10n.T("death_total", StatsUi.Int(d.Taken), StatsUi.Time(d.Seconds)), when), w, y);

            // Columns are reserved from the right edge inwards.
            float typesW = compact ? 120f : 220f;
            // With w = 600 in the full panel, types start at 380, damage at 310 and hits at 264.
            float typesX = w - typesW;
            float rawX = typesX - 6f - 64f;
            float hitsX = rawX - 6f - 40f;
            float rowMax = 0f;
            // The largest attacker total is passed to every TypeBar as the common scale.
            foreach (var row in d.Rows) rowMax = Mathf.Max(rowMax, row.Taken);
            var rowTypes = new float[Dmg.Count];
            // Sums each attacker's types for the legend under the rows; rows loaded by ReadDeath
            // always have eleven.
            foreach (var row in d.Rows) for (int t = 0; t < Dmg.Count; t++) rowTypes[t] += row.Types[t];

            // Labels are placed left of their columns and wider than them, so they right-align
            // with the cells. The hits label starts at hitsX - 30 and is 70 wide, ending at hitsX
            // + 40, the right edge of the 40-wide hits cells.
            if (!compact) y = Heads(art, root, y, (L10n.T("stats_col_hits"), hitsX - 30f, 70f, true), (L10n.T("stats_col_damage"), rawX - 6f, 70f, true), (L10n.T("stats_col_types"), typesX, typesW, false));
            int i = 0;
            foreach (var row in d.Rows)
            {
                // Checked before drawing, so a compact panel with 9 attackers draws 6 rows and one
                // line for the other 3.
                if (compact && i == MaxCompactRows)
                {
                    More(art, root, d.Rows.Count - i, y, w);
                    y += 24f;
                    break;
                }
                // Post-increment puts the background behind rows 0, 2, 4 and so on, striping
                // alternate rows.
                if (i++ % 2 == 0) StatsUi.RowBack(art, root, y, w, Row, 0.35f);

                IconCell(root, StatsUi.WhoIcon(row.Who), 2f, y, Row);
                // The killer's row is matched by Key, not by reference, because ReadWho builds a
                // separate object for the killer and for each row.
                var name = StatsUi.WhoLabel(art, root, row.Who, 36f, y, hitsX - 26f - 14f, Row, 17f, row.Who.Key == d.Killer.Key ? StatsUi.Gold : StatsUi.Parchment);
                // The count shown is direct hits plus ticks; the tooltip splits them.
                int count = row.Hits + row.Ticks;
                StatsUi.Text(art, root, StatsUi.Mono("×" + count), hitsX, y, 40f, Row, 15f, StatsUi.Muted, TextAlignmentOptions.MidlineRight);
                StatsUi.Text(art, root, StatsUi.Int(row.Taken), rawX, y, 64f, Row, 18f, StatsUi.White, TextAlignmentOptions.MidlineRight);
                StatsUi.TypeBar(art, root, row.Types, rowMax, typesX, y + 9f, typesW, 12f);
                var tip = RowTip(row);
                // Rows with no hits, blocks or ticks get no tooltip.
                if (tip.Length > 0) StatsUi.Tip(art, name.gameObject, StatsUi.WhoName(row.Who), tip);
                y += Row;
            }

            y += 8f;
            // The legend gets its own 20-high child rect, and its returned height advances y.
            y += StatsUi.Legend(art, Sub(root, 0f, y, w), rowTypes, 0f, w, 14f);
            if (d.Stopped >= 1f)
            {
                StatsUi.Text(art, root, L10n.T("death_stopped", StatsUi.Int(d.Stopped)), 0f, y + 2f, w, 22f, 15f, StatsUi.Muted);
                y += 24f;
            }
            return y;
        }

        /// <summary>
        /// Builds one localized line per non-zero counter, in the order hits, blocked, ticks.
        /// Returns an empty string when all are zero.
        /// </summary>
        private static string RowTip(DeathRecapData.Row r)
        {
            var lines = new List<string>();
            // "×n" says how the number is built; these say what each part is.
            if (r.Hits > 0) lines.Add(L10n.T("death_hits", r.Hits.ToString()));
            if (r.Blocked > 0) lines.Add(L10n.T("death_blocked", r.Blocked.ToString()));
            if (r.Ticks > 0) lines.Add(L10n.T("death_ticks", r.Ticks.ToString()));
            return string.Join("\n", lines);
        }

        // One block per fighter: who, how much, what share, a colour bar of which damage types
        // went into that share, and -- in the full panel -- the sources under it.
        internal static float Boss(StatsUi.Art art, RectTransform root, BossRecapData b, float w, bool compact, string when = null)
        {
            float y = 0f;
            // A name nothing localizes stays as sent.
            var name = Localization.instance != null ? Localization.instance.Localize(b.Name) : b.Name;
            // The icon comes from the boss prefab. The subtitle gives fight time, boss health and
            // the optional when text.
            y = Header(art, root, StatsUi.TrophyIcon(b.Prefab), name, Join(L10n.T("boss_defeated_in", StatsUi.Time(b.Seconds)), L10n.T("boss_health", StatsUi.Int(b.MaxHealth)), when), w, y);

            // Columns from the right edge inwards; compact keeps room at the far right for the
            // top sources' icons and leaves out the per-source lines.
            float iconsW = compact ? 70f : 0f;
            float typesW = compact ? 64f : 170f;
            // With w = 600 in the full panel, types start at 430, share at 378, damage at 302 and
            // DPS at 242, so names end at 236. Compact moves types to 466 and damage to 338.
            float typesX = w - iconsW - typesW;
            float shareW = 46f;
            float shareX = typesX - 6f - shareW;
            float rawX = shareX - 6f - 70f;
            float timeW = 54f;
            float timeX = rawX - 6f - timeW;       // its own column, so the two readings cannot overlap
            // Compact has no DPS column, so names may run up to the damage column instead.
            float nameEnd = compact ? rawX - 6f : timeX - 6f;

            float max = 0f;
            // The largest fighter total scales every fighter's type bar, and the per-type totals
            // feed the legend.
            foreach (var f in b.Fighters) max = Mathf.Max(max, f.Total);
            var totals = new float[Dmg.Count];
            foreach (var f in b.Fighters) for (int t = 0; t < Dmg.Count; t++) totals[t] += f.Types[t];
            if (!compact)
            {
                y = Heads(art, root, y, (L10n.T("stats_col_damage"), rawX - 6f, 76f, true), (L10n.T("stats_col_share"), shareX - 4f, 50f, true), (L10n.T("stats_col_types"), typesX, typesW, false));
            }

            int i = 0;
            foreach (var f in b.Fighters)
            {
                if (compact && i == MaxCompactRows)
                {
                    More(art, root, b.Fighters.Count - i, y, w);
                    y += 24f;
                    break;
                }
                i++;
                // Every fighter row gets a background, with a stronger value for the local player
                // (0.8 against 0.5).
                StatsUi.RowBack(art, root, y, w, 32f, f.IsLocal ? 0.8f : 0.5f);

                // Players get no icon, and their name starts at 8 instead of 36.
                var icon = f.Who.IsPlayer ? null : StatsUi.WhoIcon(f.Who);
                IconCell(root, icon, 2f, y + 1f, Row);
                float nameX = icon != null ? 36f : 8f;
                // One line: let the name run to the columns instead of wrapping onto a second line.
                StatsUi.WhoLabel(art, root, f.Who, nameX, y + 1f, nameEnd - nameX, Row, 19f, f.IsLocal ? StatsUi.Gold : StatsUi.Parchment);

                // DPS is shown only for fights longer than a second, and never in compact mode.
                // For example, 12000 damage over 60 s shows 200.
                float dps = b.Seconds > 1f ? f.Total / b.Seconds : 0f;
                if (dps > 0f && !compact) StatsUi.Text(art, root, L10n.T("dps", StatsUi.Int(dps)), timeX, y + 1f, timeW, Row, 14f, StatsUi.Muted, TextAlignmentOptions.MidlineRight);

                // ~ marks a total that was estimated.
                string rawText = (f.Estimated ? "~" : "") + StatsUi.Int(f.Total);
                var totalText = StatsUi.Text(art, root, rawText, rawX, y + 1f, 70f, Row, 19f, StatsUi.White, TextAlignmentOptions.MidlineRight);
                if (f.Estimated) StatsUi.Tip(art, totalText.gameObject, "", L10n.T("boss_estimated"));
                // Share of all recorded damage; 0 when the total is 0, so nothing divides by zero.
                StatsUi.Text(art, root, StatsUi.Pct(b.Total > 0f ? f.Total / b.Total : 0f), shareX, y + 1f, shareW, Row, 16f, StatsUi.Muted, TextAlignmentOptions.MidlineRight);
                StatsUi.TypeBar(art, root, f.Types, max, typesX, y + 10f, typesW, 12f);

                if (compact)
                {
                    // The fighter's first three sources that have an icon, each with its total on hover.
                    float ix = typesX + typesW + 4f;
                    // Icons step 22 to the right from just past the type bar. Sources with no icon
                    // do not use a slot. The percentage divides by at least 1, so a zero-total
                    // fighter shows 0%.
                    int shown = 0;
                    foreach (var s in f.Sources)
                    {
                        var sprite = SourceIcon(s, out _);
                        if (sprite == null) continue;
                        var img = StatsUi.Image(root, sprite, ix + shown * 22f, y + 5f, 22f, 22f, Color.white);
                        StatsUi.Tip(art, img.gameObject, SourceName(s), StatsUi.Int(s.Total) + "  (" + Mathf.RoundToInt(s.Total / Mathf.Max(1f, f.Total) * 100f) + "%)");
                        if (++shown == 3) break;
                    }
                }

                // Fighter block height: 32 of background plus 2 of gap.
                y += 34f;

                // Compact stops here; the full panel continues with one sub-row per source.
                if (compact) continue;
                // Each source scaled against this fighter's own biggest, so within-fighter
                // proportions read true even when one weapon outclasses the rest of the panel.
                float sourceMax = 0f;
                foreach (var s in f.Sources) sourceMax = Mathf.Max(sourceMax, s.Total);
                foreach (var s in f.Sources)
                {
                    float sIconX = 24f;
                    // The weapon behind its ammo, when there is ammo.
                    UnityEngine.Sprite sprite =
                        SourceIcon(s, out var weapon);
                    // The weapon is drawn first, smaller, faded and shifted left, so the ammo icon
                    // drawn after it sits on top.
                    if (weapon != null) StatsUi.Image(root, weapon, sIconX - 6f, y + 3f, 18f, 18f, new Color(1f, 1f, 1f, 0.75f));
                    IconCell(root, sprite, sIconX + 4f, y, SubRow, 22f);
                    // Source names run from the icon to the DPS column, which sources use for
                    // their hit count.
                    StatsUi.Text(art, root, SourceName(s), sIconX + 32f, y, timeX - sIconX - 38f, SubRow, 16f, StatsUi.Parchment);
                    if (s.Hits > 0) StatsUi.Text(art, root, StatsUi.Mono("×" + s.Hits), timeX, y, timeW, SubRow, 14f, StatsUi.Muted, TextAlignmentOptions.MidlineRight);
                    StatsUi.Text(art, root, StatsUi.Int(s.Total), rawX, y, 70f, SubRow, 16f, StatsUi.Parchment, TextAlignmentOptions.MidlineRight);
                    // A source's share is of this fighter's total, not of the fight's.
                    StatsUi.Text(art, root, StatsUi.Pct(f.Total > 0f ? s.Total / f.Total : 0f), shareX, y, shareW, SubRow, 14f, StatsUi.Faint, TextAlignmentOptions.MidlineRight);
                    StatsUi.TypeBar(art, root, s.Types, sourceMax, typesX, y + 9f, typesW, 8f);
                    y += SubRow;
                }
                y += 8f;
            }

            y += 4f;
            y += StatsUi.Legend(art, Sub(root, 0f, y, w), totals, 0f, w, 14f);
            // Noted when the recorded damage falls well short of the boss's health.
            if (b.MaxHealth > 0f && b.Total < b.MaxHealth * 0.9f)
            {
                // For a boss with 5000 health, 4400 recorded is under 4500 and shows the note;
                // 4600 does not.
                StatsUi.Text(art, root, L10n.T("boss_partial"), 0f, y + 2f, w, 22f, 14f, StatsUi.Faint);
                y += 24f;
            }
            return y;
        }

        // Ammo first, then the weapon behind it.
        internal static UnityEngine.Sprite SourceIcon(RecapSource s, out UnityEngine.Sprite weapon)
        {
            // Returns the ammo icon with the weapon icon in the out parameter. Otherwise it
            // returns the weapon alone with out left null, and failing both, a skill or
            // damage-type icon.
            weapon = null;
            var ammo = StatsUi.ItemIcon(s.Ammo);
            var wep = StatsUi.ItemIcon(s.Weapon);
            if (ammo != null) { weapon = wep; return ammo; }
            if (wep != null) return wep;
            // No item: the skill's icon, else the damage type's.
            return s.Skill != 0 ? StatsUi.SkillIcon((Skills.SkillType)s.Skill) : StatsUi.TypeIcon(s.Type >= 0 ? s.Type : Dmg.Largest(s.Types));
        }

        internal static string SourceName(RecapSource s)
        {
            // Name priority: effect, then ammo or weapon item, then skill, then damage type. For
            // an effect, EpicLootBridge.Name gets the effect and the localized "src_" key built
            // from its lower-cased name.
            if (!string.IsNullOrEmpty(s.Effect))
                return EpicLootBridge.Name(s.Effect, L10n.T("src_" + s.Effect.ToLowerInvariant()));
            // Ammo wins over the weapon when both are set, as it does in SourceIcon.
            var item = StatsUi.ItemData(!string.IsNullOrEmpty(s.Ammo) ? s.Ammo : s.Weapon);
            if (item != null) return Localization.instance == null ? item.m_shared.m_name : Localization.instance.Localize(item.m_shared.m_name);
            // The skill name is looked up by a "$skill_" key built from the lower-cased enum name,
            // with the enum name itself as the second argument.
            if (s.Skill != 0) return L10n.Game("$skill_" + ((Skills.SkillType)s.Skill).ToString().ToLowerInvariant(), ((Skills.SkillType)s.Skill).ToString());
            // Last resort: the damage type's name.
            return Dmg.Name(s.Type >= 0 ? s.Type : Dmg.Largest(s.Types));
        }

        // ------------------------------------------------------------------

        private static float Header(StatsUi.Art art, RectTransform root, UnityEngine.Sprite icon, string title, string sub, float w, float y)
        {
            // Title and subtitle start at 56 when there is a 46-wide icon, else at the left edge.
            // The header always takes 58 of height.
            float x = 0f;
            if (icon != null)
            {
                StatsUi.Image(root, icon, 0f, y, 46f, 46f, Color.white);
                x = 56f;
            }
            StatsUi.Text(art, root, title, x, y - 2f, w - x, Row, 25f, StatsUi.Gold, TextAlignmentOptions.MidlineLeft, true);
            StatsUi.Text(art, root, sub, x, y + 26f, w - x, 22f, 15f, StatsUi.Muted);
            return y + 58f;
        }

        /// <summary>
        /// Draws each label bottom-aligned in an 18-high strip, auto-sized between 10 and 13
        /// points. Returns y below it, with 3 of spacing.
        /// </summary>
        private static float Heads(StatsUi.Art art, RectTransform root, float y, params (string label, float x, float w, bool right)[] columns)
        {
            foreach (var (label, x, width, right) in columns)
            {
                var t = StatsUi.Text(art, root, label, x, y, width, 18f, 13f, StatsUi.Muted, right ? TextAlignmentOptions.BottomRight : TextAlignmentOptions.BottomLeft);
                t.fontSizeMin = 10f;
                t.fontSizeMax = 13f;
                t.enableAutoSizing = true;
            }
            return y + 21f;
        }

        private static void More(StatsUi.Art art, RectTransform root, int count, float y, float w)
        {
            // A faint line giving how many entries were left out.
            StatsUi.Text(art, root, L10n.T("compass_more", count.ToString()), 8f, y, w - 8f, 22f, 15f, StatsUi.Faint);
        }

        // Vertically centred on its row, at a fixed size so the columns still line up.
        private static void IconCell(RectTransform root, UnityEngine.Sprite sprite, float x, float y, float rowH, float size = Icon)
        {
            // A null sprite leaves the cell empty. An icon of size 22 on a 26 row sits 2 below the
            // row top.
            if (sprite != null) StatsUi.Image(root, sprite, x, y + (rowH - size) / 2f, size, size, Color.white);
        }

        private static RectTransform Sub(RectTransform root, float x, float y, float w)
        {
            // A 20-high child rect for the legend; how far the legend actually extends comes back
            // from StatsUi.Legend.
            var r = StatsUi.Rect("legend", root);
            StatsUi.Place(r, x, y, w, 20f);
            return r;
        }

        /// <summary>
        /// Skips null and empty parts, so a missing when text adds no stray separator.
        /// </summary>
        private static string Join(params string[] parts)
        {
            var kept = new List<string>();
            foreach (var p in parts) if (!string.IsNullOrEmpty(p)) kept.Add(p);
            return string.Join("  ·  ", kept);
        }

        internal static string Ago(System.DateTime when)
        {
            // Whole minutes under an hour and whole hours under a day (150 minutes gives 2),
            // otherwise the date as year-month-day in invariant form. A time in the future has
            // negative minutes and so reads as now.
            var d = System.DateTime.Now - when;
            if (d.TotalMinutes < 1) return L10n.T("ago_now");
            if (d.TotalHours < 1) return L10n.T("ago_min", ((int)d.TotalMinutes).ToString());
            if (d.TotalHours < 24) return L10n.T("ago_hour", ((int)d.TotalHours).ToString());
            return when.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
