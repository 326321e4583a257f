using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CyroTec.Features
{
    /// <summary>
    /// Ranks the damage done to a boss by every fighter of a fight, by weapon, ammo and
    /// effect / skill, and shows the ranking when the boss is killed.
    ///
    /// Damage taken by a boss is recorded on the game that sees it; when the boss dies,
    /// every game sends its part and the parts are merged into one recap.
    /// </summary>
    internal static class BossFights
    {
        /// <summary>
        /// Damage per fighter per source key (weapon|ammo|effect for a labelled hit, its skill
        /// otherwise), dealt to the boss, split by damage type.
        /// </summary>
        private sealed class Bucket
        {
            public Who Who;
            public int Skill;
            public byte Kind; // 0 direct hit, 1 dot
            public int Hits;
            /// <summary>
            /// Three empty parts: weapon, ammo and effect.
            /// </summary>
            public string Label = "||";
            public float[] Dmg = new float[11];
        }

        /// <summary>
        /// A fight against one instance of a boss. Taken holds what the boss took, per fighter;
        /// Outgoing holds what this game's player dealt, per weapon label and skill.
        /// </summary>
        private sealed class Fight
        {
            public string Name;
            public string Prefab;
            public float MaxHealth;
            public double Start;
            public double Last;
            public Character Boss;
            public Vector3 LastPosition;
            /// <summary>
            /// Stays float.MaxValue until the boss's health is read, which never counts as low.
            /// </summary>
            public float LastHealth = float.MaxValue;
            /// <summary>
            /// -1 means not yet judged.
            /// </summary>
            public float GoneAt = -1f;
            public readonly Dictionary<string, Bucket> Taken = new Dictionary<string, Bucket>();
            public readonly Dictionary<string, Bucket> Outgoing = new Dictionary<string, Bucket>();
        }

        /// <summary>One game's share: what it recorded dealt to that boss, and what its own player dealt.</summary>
        private sealed class Part
        {
            public string Sender;
            public double Start;
            public readonly List<Bucket> Taken = new List<Bucket>();
            public readonly List<Bucket> Outgoing = new List<Bucket>();
        }

        /// <summary>
        /// What we know about a kill so far, and whether we have said it. Parts may arrive
        /// before the kill arrives: someone else's game can announce the boss while our own
        /// part is still in flight.
        /// </summary>
        private sealed class Pending
        {
            // Some game announced it.
            public bool Announced;
            public string Name;
            public string Prefab;
            public float MaxHealth;
            public double End;
            public Vector3 Position;
            public float Due;
            public float Until;
            public BossRecapData Shown;
            public readonly List<Part> Parts = new List<Part>();
            public readonly HashSet<string> Senders = new HashSet<string>();
        }

        private const string RpcDown = "CyroTec_BossDown";
        private const string RpcPart = "CyroTec_BossPart";

        /// <summary>
        /// The wire format of a kill and a part. Packages of another format are ignored.
        /// </summary>
        private const int Format = 1;

        /// <summary>How long to wait for the parts after a kill, before showing what arrived.</summary>
        private const float CollectSeconds = 2.5f;

        /// <summary>
        /// How long to keep listening afterwards. A part that arrives late still updates
        /// the recap.
        /// </summary>
        private const float LateSeconds = 10f;

        /// <summary>Kind, see Bucket.Kind.</summary>
        private const byte KindDirect = 0;
        private const byte KindDot = 1;

        private static readonly Dictionary<ZDOID, Fight> _fights = new Dictionary<ZDOID, Fight>();
        private static readonly Dictionary<ZDOID, Pending> _pending = new Dictionary<ZDOID, Pending>();

        /// <summary>
        /// The recap kept for every boss fought this session, newest first.
        /// </summary>
        internal static readonly List<BossRecapData> History = new List<BossRecapData>();

        /// <summary>Forget everything in flight.</summary>
        internal static void Clear()
        {
            _fights.Clear();
            _pending.Clear();
        }

        /// <summary>
        /// Start and End cross the network, so the session's network time is used when there is
        /// one.
        /// </summary>
        private static double Now => ZNet.instance != null
            ? ZNet.instance.GetTimeSeconds()
            : Time.time;

        /// <summary>
        /// The fight against this boss, by id. It starts when this game first records a hit,
        /// and every hit after that only adds.
        /// </summary>
        private static Fight FightFor(Character boss)
        {
            ZDOID id = boss.GetZDOID();
            if (!_fights.TryGetValue(id, out Fight f))
            {
                _fights[id] = f = new Fight
                {
                    Name = boss.m_name,
                    Prefab = Utils.GetPrefabName(boss.gameObject),
                    MaxHealth = boss.GetMaxHealth(),
                    Start = Now,
                    // Set before Prune, which would otherwise drop the new fight at once.
                    Last = Now
                };
                // Old fights are dropped only when a new one begins.
                Prune();
            }
            // Every hit refreshes Last, which Prune and Killed use. It also resets GoneAt, so the
            // vanish test starts over.
            f.Last = Now;
            f.Boss = boss;
            f.GoneAt = -1f;
            return f;
        }

        /// <summary>Drop fights nothing happened in for twenty minutes.</summary>
        private static void Prune()
        {
            // 1200 s, on the same clock as Last.
            double cutoff = Now - 1200d;
            foreach (ZDOID id in _fights.Where(kv => kv.Value.Last < cutoff).Select(kv => kv.Key).ToList())
                _fights.Remove(id);
        }

        /// <summary>
        /// Record what a fighter dealt to the boss, per damage type.
        /// </summary>
        internal static void Taken(Character boss, Who who, Skills.SkillType skill, float[] types, bool dot)
        {
            Fight f = FightFor(boss);
            byte kind = dot ? KindDot : KindDirect;
            // Key is fighter|skill|kind. Direct hits and damage over time of one skill stay apart.
            string key = $"{who.Key}|{(int)skill}|{kind}";
            if (!f.Taken.TryGetValue(key, out Bucket b)) f.Taken[key] = b = new Bucket { Who = who, Skill = (int)skill, Kind = kind };
            // types must have at most as many entries as Dmg, which holds 11.
            for (int i = 0; i < types.Length; i++) b.Dmg[i] += types[i];
            // Damage over time adds damage but no hits.
            if (!dot) b.Hits++;
        }

        /// <summary>
        /// Record a hit this game's player dealt to the boss, by weapon label and skill.
        /// </summary>
        internal static void Outgoing(Character boss, string label, HitData hit)
        {
            Fight f = FightFor(boss);
            string key = $"{label}|{(int)hit.m_skill}";
            if (!f.Outgoing.TryGetValue(key, out Bucket b)) f.Outgoing[key] = b = new Bucket
            {
                Skill = (int)hit.m_skill, Label = label
            };
            Dmg.Add(b.Dmg, hit.m_damage, 1f);
            b.Hits++;
        }

        // ----------------------------------------------------------- the network

        /// <summary>Register for the other games' announcements as soon as a session starts.</summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class Register
        {
            private static void Postfix() => Listen();
        }

        private static ZRoutedRpc _listening;

        /// <summary>
        /// Registered once per network session. Registration is re-done whenever the
        /// game's network object changes, which is how one session ends and another begins.
        /// </summary>
        private static void Listen()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // The same instance is already registered. A new one is a new session and needs
            // registering again.
            if (rpc == null || rpc == _listening) return;
            _listening = rpc;
            try
            {
                rpc.Register<ZPackage>(RpcDown, OnDown);
                rpc.Register<ZPackage>(RpcPart, OnPart);
                Plugin.Log.LogInfo("Boss recap: listening for boss deaths.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Boss recap (network): {e}");
            }
        }

        /// <summary>
        /// The boss died in this game: announce it, so every game sends its part.
        /// </summary>
        internal static void Died(Character boss)
        {
            Fight f = FightFor(boss);
            Plugin.Log.LogInfo($"Boss recap: {f.Prefab} died in this game; asking every game for its part.");
            Announce(boss.GetZDOID(), f, boss.transform.position);
        }

        /// <summary>
        /// The game counted a kill by name: if no game announced that boss, announce it
        /// from here.
        /// </summary>
        private static void Killed(string name)
        {
            // The most recent fight against a boss of that name.
            ZDOID best = ZDOID.None;
            Fight recent = null;
            foreach (KeyValuePair<ZDOID, Fight> kv in _fights)
            {
                if (kv.Value.Name != name) continue;
                // The boss of that name hit most recently is the one announced.
                if (recent == null || kv.Value.Last > recent.Last) { best = kv.Key; recent = kv.Value; }
            }
            // Never fought here, or announced already: nothing to say from this one.
            if (recent == null) return;
            // An announcement already seen here means another game spoke first.
            if (_pending.TryGetValue(best, out Pending pending) && pending.Announced) return;
            Plugin.Log.LogInfo($"Boss recap: the game counted a kill of {recent.Prefab} that no game announced; announcing it from here.");
            Announce(best, recent, recent.Boss != null ? recent.Boss.transform.position : recent.LastPosition);
        }

        /// <summary>
        /// Tell every game that the boss is down, so each sends its part.
        /// </summary>
        private static void Announce(ZDOID id, Fight f, Vector3 position)
        {
            Listen(); // in case the session began before patching Game.Start
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(id);
            pkg.Write(f.Name ?? "");
            pkg.Write(f.Prefab ?? "");
            pkg.Write(f.MaxHealth);
            pkg.Write(Now);
            pkg.Write(position);
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcDown, pkg);
        }

        /// <summary>
        /// <para>The fallback, when nobody announced a death at all: the boss vanished
        /// nearby at low health. Waited a moment first, since another game's announcement
        /// is preferred.</para>
        /// <para>The wait is real time, so the game's own simulation speed has nothing to do with it.</para>
        /// </summary>
        private const float NearMeters = 60f;
        private const float LowHealth = 0.15f;
        private const float WaitSeconds = 1.5f;

        private static void Watch()
        {
            if (_fights.Count == 0) return;
            Player local = Player.m_localPlayer;
            foreach (KeyValuePair<ZDOID, Fight> kv in _fights.ToList())
            {
                Fight f = kv.Value;
                if (f.Boss != null && f.Boss.GetZDOID().IsNone()) f.Boss = null; // the instance is gone
                if (f.Boss != null)
                {
                    // Health and position are copied only while this game does not own the boss.
                    if (!f.Boss.IsOwner())
                    {
                        f.LastHealth = f.Boss.GetHealth();
                        f.LastPosition = f.Boss.transform.position;
                    }
                    continue;
                }
                if (f.GoneAt < 0f)
                {
                    bool near = local != null && Vector3.Distance(local.transform.position, f.LastPosition) < NearMeters;
                    bool low = f.LastHealth <= f.MaxHealth * LowHealth;
                    // GoneAt is -1 while not yet judged, float.MaxValue once judged not to need
                    // the fallback, else the real time the boss vanished. With MaxHealth 5000, at
                    // most 750 health counts as low. A LastHealth never read stays float.MaxValue
                    // and is never low.
                    f.GoneAt = near && low ? Time.unscaledTime : float.MaxValue;
                    continue;
                }
                if (Time.unscaledTime < f.GoneAt + WaitSeconds) continue;
                // Set before announcing, so each vanished fight is judged and announced at most
                // once from here.
                f.GoneAt = float.MaxValue; // decided, do not test again
                if (_pending.TryGetValue(kv.Key, out Pending p) && p.Announced) continue;
                Plugin.Log.LogInfo(
                    $"Boss recap: {f.Prefab} vanished nearby at low health and no game announced it; announcing it from here.");
                Announce(kv.Key, f, f.LastPosition);
            }
        }

        /// <summary>
        /// The pending kill of this boss, created with its collecting and listening deadlines.
        /// </summary>
        private static Pending PendingFor(ZDOID id)
        {
            if (!_pending.TryGetValue(id, out Pending p))
            {
                // The deadlines count from when this entry is created, which can be the first
                // part's arrival rather than the announcement. Created at 100 s, it is due at
                // 102.5 s and kept until 110 s.
                _pending[id] = p = new Pending { Due = Time.unscaledTime + CollectSeconds, Until = Time.unscaledTime + LateSeconds };
            }
            return p;
        }

        /// <summary>Some game announced the boss is down: send this game's part.</summary>
        private static void OnDown(long sender, ZPackage pkg)
        {
            try
            {
                // Only the format number is read before the check. A package of another format is
                // left unread.
                if (!BossRecap.Enabled.Value || pkg.ReadInt() != Format) return;
                ZDOID id = pkg.ReadZDOID();
                Pending p = PendingFor(id);
                // The first announcement wins. Later ones return before the rest is read, so name,
                // end time and position come from the first.
                if (p.Announced) return; // already announced by another game
                p.Announced = true;
                p.Name = pkg.ReadString();
                p.Prefab = pkg.ReadString();
                p.MaxHealth = pkg.ReadSingle();
                p.End = pkg.ReadDouble();
                p.Position = pkg.ReadVector3();
                Plugin.Log.LogInfo($"Boss recap: {p.Prefab} is down; this game {(_fights.ContainsKey(id) ? "sends its part" : "saw none of the fight")}.");
                SendPart(id);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Boss recap (down): {e}");
            }
        }

        /// <summary>
        /// The name this game's own player is known by: the key the whole recap is merged on.
        /// </summary>
        private static string LocalName
            => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : (Game.instance?.GetPlayerProfile()?.GetName() ?? "");

        /// <summary>
        /// Everything this game recorded about one boss, sent to every game. If this game
        /// recorded nothing, nothing is sent.
        /// </summary>
        private static void SendPart(ZDOID id)
        {
            if (!_fights.TryGetValue(id, out Fight f)) return;
            // The fight is removed before sending. A second announcement of the same boss finds
            // nothing and sends nothing, so each game sends its part at most once. Killed and
            // Watch also stop seeing it.
            _fights.Remove(id);
            ZPackage pkg = new ZPackage();
            pkg.Write(Format);
            pkg.Write(id);
            pkg.Write(LocalName);
            pkg.Write(f.Start);
            pkg.Write(f.Taken.Count);
            foreach (Bucket b in f.Taken.Values)
            {
                pkg.Write(b.Who.Key);
                pkg.Write(b.Who.Name ?? "");
                pkg.Write(b.Who.Prefab ?? "");
                pkg.Write(b.Who.IsPlayer);
                pkg.Write(b.Who.Level);
                pkg.Write((int)b.Who.Cause);
                WriteBucket(pkg, b);
            }
            pkg.Write(f.Outgoing.Count);
            foreach (Bucket b in f.Outgoing.Values)
            {
                pkg.Write(b.Label);
                WriteBucket(pkg, b);
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcPart, pkg);
        }
        private static void WriteBucket(ZPackage pkg, Bucket b)
        {
            pkg.Write(b.Skill);
            pkg.Write((int)b.Kind);
            pkg.Write(b.Hits);
            pkg.Write(Dmg.Count);
            foreach (float v in b.Dmg) pkg.Write(v);
        }

        private static void ReadBucket(ZPackage pkg, Bucket b)
        {
            b.Skill = pkg.ReadInt();
            // Kind travels as an int and is narrowed back to a byte.
            b.Kind = (byte)pkg.ReadInt();
            b.Hits = pkg.ReadInt();
            // Every value sent is read, even past Dmg.Count, so the fields after it stay in step.
            // Values beyond Dmg.Count are dropped.
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                float v = pkg.ReadSingle();
                if (i < Dmg.Count) b.Dmg[i] = v;
            }
        }

        /// <summary>One game's share of a fight.</summary>
        private static void OnPart(long sender, ZPackage pkg)
        {
            try
            {
                if (!BossRecap.Enabled.Value || pkg.ReadInt() != Format) return;
                ZDOID id = pkg.ReadZDOID();
                var part = new Part { Sender = pkg.ReadString(), Start = pkg.ReadDouble() };
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++)
                {
                    Who who = new Who
                    {
                        Key = pkg.ReadString(),
                        Name = pkg.ReadString(),
                        Prefab = pkg.ReadString(),
                        IsPlayer = pkg.ReadBool(),
                        Level = pkg.ReadInt(),
                        Cause = (HitData.HitType)(byte)pkg.ReadInt()
                    };
                    var b = new Bucket { Who = who };
                    ReadBucket(pkg, b);
                    part.Taken.Add(b);
                }
                n = pkg.ReadInt();
                for (int i = 0; i < n; i++)
                {
                    var b = new Bucket { Label = pkg.ReadString() };
                    ReadBucket(pkg, b);
                    part.Outgoing.Add(b);
                }
                Pending p = PendingFor(id);
                // Still collecting (or kept for being late): add it, and show again when a late
                // one arrives after the recap. Each game's part counts once.
                if (Time.unscaledTime > p.Until) return;
                // A part counts once per routed sender and player name. A repeat is dropped and
                // does not trigger a re-show.
                string senderKey = sender + "/" + part.Sender;
                if (!p.Senders.Add(senderKey)) return;
                p.Parts.Add(part);
                if (p.Shown != null) Publish(id, p);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Boss recap (part): {e}");
            }
        }
        [HarmonyPatch(typeof(Game), "RPC_RegisterKill")]
        private static class KillCounted
        {
            private static void Postfix(string enemyName)
            {
                try
                {
                    if (BossRecap.Enabled.Value && _fights.Count > 0) Killed(enemyName);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Boss recap (kill): {e}");
                }
            }
        }
        internal static void Update()
        {
            Listen();       // in case a network session began later
            Watch();
            if (_pending.Count == 0) return;
            float now = Time.unscaledTime;
            foreach (KeyValuePair<ZDOID, Pending> kv in _pending.ToList())
            {
                Pending p = kv.Value;
                // The kill arrived, or the fallback announced it: collect for a moment, then
                // show it. Shown again when a late part changes it.
                if (p.Shown == null && p.Announced && now >= p.Due) Publish(kv.Key, p);
                if (now > p.Until)
                {
                    // Logged only for a kill that was announced but never produced a fighter. A
                    // pending entry made only by parts, with no announcement, goes silently.
                    if (p.Shown == null && p.Announced)
                        Plugin.Log.LogInfo(
                            $"Boss recap: {p.Prefab}: no game recorded any damage to it ({p.Parts.Count} parts); nothing to show.");
                    _pending.Remove(kv.Key);
                }
            }
        }


        /// <summary>Build the recap from the parts so far and show it, replacing an earlier
        /// showing of the same kill.
        /// </summary>
        private static void Publish(ZDOID id, Pending p)
        {
            BossRecapData recap = Build(p);
            // With no fighter left, nothing is shown and Shown stays null. Update then retries
            // every frame until Until.
            if (recap == null) return;
            // History is changed only between RecapStore.Sync and RecapStore.Save.
            RecapStore.Sync();
            bool replacing = p.Shown != null;
            if (replacing) { History.Remove(p.Shown); }
            else if (!Involved(p, recap))
            {
                Plugin.Log.LogInfo($"Boss recap: {p.Prefab}: you neither hit it nor were near; not shown.");
                // Shown is set so Update does not retry. Until 0 makes the next Update remove the
                // kill.
                p.Shown = recap;
                p.Until = 0f;
                return;
            }
            if (!replacing) Plugin.Log.LogInfo($"Boss recap: {p.Prefab}: {recap.Fighters.Count} fighters, from {p.Parts.Count} games' parts.");
            p.Shown = recap;
            History.Insert(0, recap);
            // Only the ten newest recaps are kept.
            if (History.Count > RecapStore.MaxBosses) History.RemoveRange(RecapStore.MaxBosses, History.Count - RecapStore.MaxBosses);
            // Written to the character's file after each recap, as DeathRecap does.
            RecapStore.Save();
            BossRecap.Show(recap, replacing);
        }

        /// <summary>
        /// Whether the local player took part in the fight or was near the boss when it died.
        /// </summary>
        private static bool Involved(Pending p, BossRecapData recap)
        {
            if (recap.Fighters.Any(f => f.IsLocal)) return true;
            Player me = Player.m_localPlayer;
            // 80 m here, wider than the 60 m of the vanish fallback.
            return me != null && Vector3.Distance(me.transform.position, p.Position) < 80f;
        }

        /// <summary>
        /// The parts, merged per fighter, with each fighter's damage split over the sources
        /// their own game recorded.
        /// </summary>
        private static BossRecapData Build(Pending p)
        {
            string me = LocalName;
            // The fight's own length, from whoever recorded it first.
            double begin = p.Parts.Count > 0 ? p.Parts.Min(x => x.Start) : p.End;
            BossRecapData recap = new BossRecapData
            {
                Name = p.Name,
                Prefab = p.Prefab,
                MaxHealth = p.MaxHealth,
                When = DateTime.Now,
                Seconds = (float)Math.Max(0, p.End - begin)
            };
            // Taken, per fighter, skill and kind, summed over every part.
            Dictionary<string, Bucket> taken = new Dictionary<string, Bucket>();
            Dictionary<string, Who> whos = new Dictionary<string, Who>();
            foreach (Part part in p.Parts)
            {
                foreach (Bucket b in part.Taken)
                {
                    whos[b.Who.Key] = b.Who;
                    string key = $"{b.Who.Key}|{b.Skill}|{b.Kind}";
                    // Same key layout as in Taken, so one fighter's buckets from several games add
                    // up.
                    if (!taken.TryGetValue(key, out Bucket into)) taken[key] = into = new Bucket { Who = b.Who, Skill = b.Skill, Kind = b.Kind };
                    Add(into, b);
                }
            }
            // Outgoing, per sending player, by label and skill.
            var fromPlayers = new Dictionary<string, List<Bucket>>();
            foreach (Part part in p.Parts)
            {
                if (part.Outgoing.Count == 0 || string.IsNullOrEmpty(part.Sender)) continue;
                // Outgoing rows join a fighter only when that fighter's Who.Key equals "p:" plus
                // the sender's name. Parts with an empty sender are not joined.
                string teamKey = "p:" + part.Sender;
                if (!fromPlayers.TryGetValue(teamKey, out List<Bucket> list)) fromPlayers[teamKey] = list = new List<Bucket>();
                foreach (Bucket b in part.Outgoing)
                {
                    Bucket into = list.FirstOrDefault(x => x.Label == b.Label && x.Skill == b.Skill);
                    if (into == null) list.Add(into = new Bucket { Label = b.Label, Skill = b.Skill });
                    Add(into, b);
                }
                // A player no game recorded any damage taken from still gets a row.
                if (!whos.ContainsKey(teamKey)) whos[teamKey] = Who.Player(part.Sender);
            }
            foreach (string whoKey in whos.Keys)
            {
                Who who = whos[whoKey];
                // Local is decided by name, so any player whose name equals this player's counts
                // as local.
                RecapFighter fighter = new RecapFighter { Who = who, IsLocal = who.IsPlayer && who.Name == me };
                var sources = new Dictionary<string, RecapSource>();
                fromPlayers.TryGetValue(whoKey, out List<Bucket> parts);
                var takenFrom = taken.Values.Where(b => b.Who.Key == whoKey).ToList();
                if (takenFrom.Count == 0 && parts != null)
                {
                    // No game recorded damage taken from this fighter: use what their own game
                    // recorded dealing.
                    fighter.Estimated = true;
                    foreach (Bucket b in parts) Credit(sources, b.Label, b.Skill, -1, b.Dmg, 1f, b.Hits);
                }
                else
                {
                    foreach (Bucket b in takenFrom)
                        for (int t = 0; t < Dmg.Count; t++)
                        {
                            float v = b.Dmg[t];
                            if (v <= 0f) continue;
                            // What split this blow: the source rows of its skill and type, in
                            // proportion to what each source did of it. A blow no source row can
                            // account for is credited to its skill and type.
                            List<Bucket> by = parts?.Where(m => m.Skill == b.Skill && m.Dmg[t] > 0f).ToList();
                            float sum = by?.Sum(m => m.Dmg[t]) ?? 0f;
                            if (sum <= 0f) { Credit(sources, null, b.Skill, t, OneType(t, v), 1f, 0); continue; }
                            foreach (Bucket m in by) Credit(sources, m.Label, m.Skill, -1, OneType(t, v), m.Dmg[t] / sum, 0);
                        }
                    // Direct hits counted by the player's own game, per source.
                    List<Bucket> direct = takenFrom.Where(b => b.Kind == KindDirect).ToList();
                    if (parts != null)
                        foreach (Bucket b in parts) if (sources.TryGetValue(Key(b.Label, b.Skill, -1), out RecapSource s)) s.Hits += b.Hits;
                    // Hits of sources known only by their skill.
                    foreach (Bucket b in direct)
                        if (b.Skill != 0)
                            foreach (RecapSource r in sources.Values.Where(s => s.Weapon == null && s.Skill == b.Skill)) r.Hits = Math.Max(r.Hits, b.Hits);
                }
                foreach (RecapSource s in sources.Values)
                { s.Total = Dmg.Sum(s.Types); for (int t = 0; t < Dmg.Count; t++) fighter.Types[t] += s.Types[t]; }
                fighter.Total = Dmg.Sum(fighter.Types);
                // A fighter under half a point in total gets no row, and sources under half a
                // point are hidden. If every fighter is dropped, Build returns null.
                if (fighter.Total < 0.5f) continue;
                fighter.Sources = sources.Values.Where(s => s.Total >= 0.5f).OrderByDescending(s => s.Total).ToList();
                fighter.Hits = takenFrom.Where(b => b.Kind == KindDirect).Sum(b => b.Hits);
                // Without direct hits recorded against the fighter, the hits their own game
                // counted dealing stand in.
                if (fighter.Hits == 0) fighter.Hits = parts?.Sum(m => m.Hits) ?? 0;
                recap.Fighters.Add(fighter);
            }
            if (recap.Fighters.Count == 0) return null;
            recap.Fighters = recap.Fighters.OrderByDescending(f => f.Total).ToList();
            recap.Total = recap.Fighters.Sum(f => f.Total);
            return recap;
        }

        /// <summary>Add one bucket's damage into another of the same source.</summary>
        private static void Add(Bucket into, Bucket b)
        {
            into.Hits += b.Hits;
            for (int i = 0; i < Dmg.Count; i++) into.Dmg[i] += b.Dmg[i];
        }

        /// <summary>A damage row with nothing in it but one type.</summary>
        private static float[] OneType(int type, float amount)
        {
            var row = new float[Dmg.Count];
            row[type] = amount;
            return row;
        }

        /// <summary>The key of a source: its label, or its skill and type when it has none.</summary>
        private static string Key(string label, int skill, int type)
            => label != null ? label : $"skill:{skill}:{type}";

        /// <summary>Credit one part of a blow to a source.</summary>
        private static void Credit(Dictionary<string, RecapSource> sources, string label, int skill, int type,
            float[] dmg, float frac, int hits)
        {
            // A source without a label is keyed by its skill alone when it has one.
            if (label == null && skill != (int)Skills.SkillType.None) type = -1;
            string key = Key(label, skill, type);
            if (!sources.TryGetValue(key, out RecapSource s))
            {
                s = new RecapSource { Skill = skill, Type = type };
                if (label != null)
                {
                    // A label splits on '|' into weapon, ammo and effect. Missing parts become
                    // empty.
                    string[] name = label.Split('|');
                    s.Weapon = name.Length > 0 ? name[0] : "";
                    s.Ammo = name.Length > 1 ? name[1] : "";
                    s.Effect = name.Length > 2 ? name[2] : "";
                }
                sources[key] = s;
            }
            for (int i = 0; i < Dmg.Count; i++) s.Types[i] += dmg[i] * frac;
            s.Hits += hits;
        }
    }
}
