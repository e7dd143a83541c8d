/*
 * Every check in Tracker reads caravan entities with a fast search, rechecks entities an earlier
 * full search caught but the fast search lost, and runs a full search when it is due or asked for.
 * It then rebuilds the caravan list, logs caravans that disappeared, tries a one-time route
 * repair, announces carts that set out, keeps loot containers, greets players, syncs map icons and
 * stores stats. Announcer, Greeter and Loot are called only from that check. Announcer sends its
 * lines through Chat. Most Tracker and Loot state lives in per-world objects from WorldState,
 * while Greeter and the safety-search timing use plain static fields. The steps run in a fixed
 * order: the list is built before announcing, and Announce sets the primed flag that later checks
 * read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.Shared;
using ProjectM.CastleBuilding;
using Stunlock.Core;
using VampireCommandFramework;
using UnityEngine;

namespace CarriageTracker
{
    /// <summary>
    /// Turns one cart that set out into two chat lines for each connected player who passes the act
    /// and distance filters.
    /// </summary>
    static class Announcer
    {
        public static void CaravanStarted(EntityManager em, PrefabCollectionSystem prefabs, string route, Entity patrol, Entity cart, float3 pos)
        {
            var acts = new SortedSet<int>();
            // When the act lookup throws, acts stays empty, so the same-act filter is off and the
            // title carries no act list.
            try { acts = Acts.OfRouteKey(em, prefabs, route); }
            catch (Exception ex) { Plugin.Warn("CarriageTracker: act of route " + route + " unknown: " + ex.Message); }
            bool sameAct = Settings.AnnounceSameAct && acts.Count > 0;
            bool nearby = Settings.AnnounceNearby;
            // The radius never goes below 100, so a setting of 30 is used as 100.
            float radius = Math.Max(100, Settings.AnnounceRadius.Value);
            // Computed once for all players, and only when the act filter is on.
            HashSet<int> routeActs = sameAct ? Acts.WithRoutes(em, prefabs) : null;

            int told = 0;
            string titleColor = Settings.Color(Settings.TitleColor, "#FFC83C");
            string textColor = Settings.Color(Settings.TextColor, "#FFFFFF");
            string commandColor = Settings.Color(Settings.CommandColor, "#7CFC7C");
            var q = Queries.Get(em, "User", false, Ct<User>.RO);
            // Temp allocation, always released in the finally block.
            var users = q.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (var ue in users)
                {
                    var u = em.GetComponentData<User>(ue);
                    if (!u.IsConnected) continue;
                    // A player passes when any act Acts.Served gives for their own act is one of
                    // the route's acts.
                    if (sameAct && !Acts.Served(Acts.OfUser(em, prefabs, ue).Act, routeActs).Exists(x => acts.Contains(x))) continue;
                    var pos_text = "";
                    string cmd = ".cv m";
                    var me = u.LocalCharacter.GetEntityOnServer();
                    // Without a character entity there is no position. dist stays float.MaxValue, so
                    // the nearby filter always drops such players, and otherwise they get the
                    // plain ".cv m" with no position text.
                    bool press = em.Exists(me);
                    float3 my = press ? Caravans.PositionOf(em, me) : float3.zero;
                    float dist = press ? Caravans.FlatDistance(pos, my) : float.MaxValue;
                    // The flat distance is compared directly with the radius.
                    if (nearby && dist > radius) continue;
                    var lang = Lang.Of(u.PlatformId);
                    string who = Routes.Name(lang, route, patrol) + (acts.Count > 0 ? " (" + L.ActList(lang, acts) + ")" : "");
                    string title = $"<color={titleColor}><b>{L.T(lang, "announce.title", who)}</b></color>";
                    if (press)
                    {
                        string where = L.T(lang, "announce.where", Math.Round(dist), Caravans.Direction(lang, pos.x - my.x, pos.z - my.z));
                        // The localized position text gets its first character upper-cased, and an
                        // empty text stays empty.
                        pos_text = (where.Length > 0 ? char.ToUpperInvariant(where[0]) + where.Substring(1) : where) + " ";
                        int n = NumberFor(my, cart);
                        // With the cart second nearest the command is ".cv m 2", with it nearest
                        // it is ".cv m", and with it missing from the current list (0) it is ".cv
                        // l".
                        cmd = n == 1 ? ".cv m" : n > 1 ? $".cv m {n}" : ".cv l";
                    }
                    Chat.Send(em, u, title);
                    // Second message: position, the localized mark text, then the command in its
                    // own colour.
                    Chat.Send(em, u, $"<color={textColor}>{pos_text}{L.T(lang, "announce.mark")} </color>" + $"<color={commandColor}><b>{cmd}</b></color>");
                    told++;
                }
            }
            finally { users.Dispose(); }
            Plugin.Trace($"CarriageTracker: announcement of {route} sent to {told} players");
        }

        // the position of the caravan in the list of last trackings, nearest to us first
        private static int NumberFor(float3 me, Entity cart)
        {
            var all = new List<(float d, Entity target)>();
            // Tracker.Current already holds this check's list, because Announce runs after
            // MakeList. Carts are matched by their Target entity. With distances 40, 10 and 25 the
            // sorted order is 10, 25, 40, so a cart at 40 gets number 3.
            foreach (var c in Tracker.Current) all.Add((Caravans.FlatDistance(c.Pos, me), c.Target));
            all.Sort((a, b) => a.d.CompareTo(b.d));
            for (int i = 0; i < all.Count; i++) if (all[i].target == cart) return i + 1;
            return 0;
        }
    }

    /// <summary>
    /// Sends server system messages to a single player, cut to fit the fixed-size chat string.
    /// </summary>
    static class Chat
    {
        /// <summary>
        /// Byte limit handed to ChatText.Fit before the text becomes a FixedString512Bytes.
        /// </summary>
        private const int MaxBytes = 509;
        /// <summary>
        /// Remembers texts that were cut so each warns once. Once it holds 50 entries, no further
        /// cut text is warned about.
        /// </summary>
        private static readonly HashSet<string> Cut = new HashSet<string>();

        public static void Send(EntityManager em, User user, string text)
        {
            text = ChatText.Fit(text, out bool was_cut, MaxBytes);
            // Add runs only for a cut text while the set is under 50, and returns false for a text
            // already warned about.
            if (was_cut && Cut.Count < 50 && Cut.Add(text))
            {
                Plugin.Warn($"CarriageTracker: a chat message was longer than {MaxBytes} bytes and was cut: \"{text.Substring(0, Math.Min(60, text.Length))}...\"");
            }
            FixedString512Bytes msg = new FixedString512Bytes(text);
            ServerChatUtils.SendSystemMessageToClient(em, user, ref msg);
        }

        // a message in the language of the player
        public static void Send(EntityManager em, Entity userEntity, Func<Lang, string> text)
        {
            // Returns without sending when the entity is null, gone, has no User or belongs to a
            // disconnected player. The text delegate runs only for a connected player, in their
            // language.
            if (userEntity == Entity.Null || !em.Exists(userEntity) || !Caravans.Has<User>(em, userEntity)) return;
            var u = em.GetComponentData<User>(userEntity);
            if (!u.IsConnected) return;
            Send(em, u, text(Lang.Of(u.PlatformId)));
        }
    }

    static class Greeter
    {
        /// <summary>
        /// Platform ids of players whose character was on the map at the last tick, handed to
        /// Welcome.Greet, which decides who is new.
        /// </summary>
        private static readonly HashSet<ulong> InWorld = new HashSet<ulong>();
        /// <summary>
        /// False only on the very first tick, so Welcome.Greet can tell the first pass apart.
        /// </summary>
        private static bool _primed;

        public static void Tick(EntityManager em)
        {
            var users = new Dictionary<ulong, User>();
            var q = Queries.Get(em, "User", false, Ct<User>.RO);
            var all = q.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (var ue in all)
                {
                    var u = em.GetComponentData<User>(ue);
                    if (!u.IsConnected) continue;
                    var me = u.LocalCharacter.GetEntityOnServer();
                    if (!em.Exists(me)) continue;
                    // Only connected players with a character on the map are collected, keyed by
                    // platform id. A repeated id keeps the last user read.
                    if (Caravans.OnMap(Caravans.PositionOf(em, me))) users[u.PlatformId] = u;
                }
            }
            finally { all.Dispose(); }

            // Greet runs and _primed is set before the Welcome setting is checked, so the tracked
            // set stays current while welcomes are turned off.
            var greet = Welcome.Greet(InWorld, users.Keys, _primed);
            _primed = true;
            if (!Settings.Welcome.Value) return;
            foreach (var id in greet)
            {
                string code = Languages.Of(id);
                // A known language code gets one message in that language. Any other code gets
                // two, English first and then Russian.
                foreach (var one in L.Known(code) ? new[] { code } : new[] { "en", "ru" }) Chat.Send(em, users[id], Line(new Lang(one)));
            }
            if (greet.Count > 0) Plugin.Trace($"CarriageTracker: welcome sent to {greet.Count} players");
        }

        private static string Line(Lang lang)
        {
            // A non-blank custom welcome from settings, English or Russian by language, is sent as
            // it is, without the colour wrapping.
            var own = (lang.Russian ? Settings.WelcomeRu : Settings.WelcomeEn).Value?.Trim();
            if (!string.IsNullOrEmpty(own)) return own;
            string text = Settings.Color(Settings.TextColor, "#FFFFFF");
            string command = Settings.Color(Settings.CommandColor, "#7CFC7C");
            string cmd(string c) => $"<color={command}>{c}</color>";
            return $"<color={text}>{L.T(lang, "welcome", cmd(".cv l"), cmd(".cv m"), cmd(".cv lang en"), cmd(".cv lang ru"))}</color>";
        }
    }

    /// <summary>
    /// Runs the periodic check and keeps what it found for commands and announcements.
    /// </summary>
    static class Tracker
    {
        /// <summary>
        /// Fresh skips a new check when the last completed check is younger than this.
        /// </summary>
        public static readonly TimeSpan MinRefresh = TimeSpan.FromSeconds(5);

        // state that lives with the server world
        private sealed class State
        {
            public List<Caravans.Caravan> Caravans = new List<Caravans.Caravan>();
            /// <summary>
            /// Carts already handled, by Index and Version, so an index reused with a new version
            /// counts as a different entity.
            /// </summary>
            public HashSet<(int Index, int Version)> Announced = new HashSet<(int, int)>();
            /// <summary>
            /// False until the first Announce has run in this world.
            /// </summary>
            public bool Primed;
            public DateTime LastTick = DateTime.MinValue;
            public bool Repaired;
            public int RepairTries;
            /// <summary>
            /// Backing store of _missed, kept per world.
            /// </summary>
            public readonly Dictionary<(int Index, int Version), Entity> Missed = new Dictionary<(int, int), Entity>();
        }

        /// <summary>
        /// Each access goes through WorldState.Of, so a new server world starts with an empty
        /// State.
        /// </summary>
        private static State S => WorldState.Of<State>();
        private static List<Caravans.Caravan> _caravans { get => S.Caravans; set => S.Caravans = value; }

        public static string LastStats(Lang lang) => _lastStats?.In(lang) ?? L.T(lang, "stats.none");
        public static List<Caravans.Caravan> Current => _caravans;
        private static HashSet<(int Index, int Version)> _announced { get => S.Announced; set => S.Announced = value; }
        private static bool _primed { get => S.Primed; set => S.Primed = value; }
        private static bool _repaired { get => S.Repaired; set => S.Repaired = value; }
        private static int _repairTries { get => S.RepairTries; set => S.RepairTries = value; }
        private static DateTime _lastTick { get => S.LastTick; set => S.LastTick = value; }

        // the full search, run every few minutes as a safety net
        private static DateTime _nextSafety = DateTime.MinValue;
        /// <summary>
        /// These safety-search fields are plain statics, not per-world, so their timing carries
        /// over to a new world.
        /// </summary>
        private static DateTime _lastSafetyAt = DateTime.MinValue;
        /// <summary>
        /// -1 means no full search has run yet; Stats then leaves out the safety part.
        /// </summary>
        private static long _lastSafetyMs = -1;
        /// <summary>
        /// How many entities the last full search found that the fast search had not.
        /// </summary>
        private static int _lastMissed;

        // caravans the fast search lost: looked at again on every check until they are really gone
        private static Dictionary<(int Index, int Version), Entity> _missed => S.Missed;

        /// <summary>
        /// Built once per Tick and handed from step to step, so all steps see the same time, pause
        /// flag and found list.
        /// </summary>
        private sealed class Check
        {
            public World World;
            public EntityManager Em;
            public PrefabCollectionSystem Prefabs;
            public DateTime Now;
            public Stopwatch Clock;
            public List<Caravans.Found> Found;
            public int Scanned;
            public long FastMs;
            public bool Full;
            public bool Paused;
        }

        // tick for a command: no more often than every MinRefresh
        public static bool Fresh() => DateTime.UtcNow - _lastTick < MinRefresh || Tick(false);

        // forceFull: this check runs the whole search
        public static bool Tick(bool forceFull = false)
        {
            // Without a server world or prefab system nothing is read or updated, and Tick returns
            // false.
            var world = Caravans.ServerWorld();
            if (world == null) return false;
            var prefabs = Caravans.Prefabs(world);
            if (prefabs == null) return false;
            var em = world.EntityManager;
            // Paused is read once here so every step of this check agrees on it.
            var c = new Check { World = world, Em = em, Prefabs = prefabs, Now = DateTime.UtcNow, Clock = Stopwatch.StartNew(), Paused = Starter.Paused };
            // Order matters: Read fills Found, MakeList needs it, Announce uses the new list and
            // sets _primed, and Stats reads what earlier steps stored in the Check.
            Read(c, forceFull);
            MakeList(c);
            RepairOnce(c);
            Announce(c);
            LootAndWelcome(c);
            var icons = SyncIcons(c);
            Stats(c, icons);
            return true;
        }

        // normally the fast search; the full one when it is due, or asked for
        private static void Read(Check c, bool forceFull)
        {
            var em = c.Em;
            var prefabs = c.Prefabs;
            // The fast search gives the base list, and scanned is its entity count.
            c.Found = Caravans.FastScan(em, prefabs, out var scanned);
            // what a full search found but the fast search lost: looked at again until it is really gone
            var seen = new HashSet<(int Index, int Version)>();
            foreach (var f in c.Found) seen.Add((f.Entity.Index, f.Entity.Version));
            // Iterates over a copy so entries can be removed from _missed inside the loop.
            foreach (var m in new List<KeyValuePair<(int Index, int Version), Entity>>(_missed))
            {
                // An entity the fast search found again leaves _missed. Any other is rechecked,
                // and a null result means it is gone and is removed.
                var f = seen.Contains(m.Key) ? null : Caravans.Recheck(em, prefabs, m.Value);
                if (f == null) _missed.Remove(m.Key);
                else { c.Found.Add(f); seen.Add(m.Key); }
            }
            // The fast time includes the rechecks of missed entities.
            c.FastMs = c.Clock.ElapsedMilliseconds;

            int minutes = Settings.SafetyScanMinutes.Value;
            // A setting of 0 or below turns off the scheduled full search, but forceFull still
            // runs it.
            c.Full = forceFull || (minutes > 0 && c.Now >= _nextSafety);
            if (!c.Full) { c.Scanned = scanned; return; }

            var safetyClock = Stopwatch.StartNew();
            var all = Caravans.FullScan(em, prefabs, out _);
            _lastSafetyMs = safetyClock.ElapsedMilliseconds;
            _lastSafetyAt = c.Now;
            // The next full search is at least one minute later, even when minutes is 0 and the
            // search was forced.
            _nextSafety = c.Now.AddMinutes(Math.Max(1, minutes));
            _lastMissed = 0;

            foreach (var f in all)
            {
                var key = (f.Entity.Index, f.Entity.Version);
                // Horses are skipped, and so is anything the fast search or a recheck already
                // found. Everything else is added and remembered in _missed.
                if (f.Kind == Kind.Horse || seen.Contains(key)) continue;
                _lastMissed++;
                c.Found.Add(f);
                _missed[key] = f.Entity;
                Plugin.Warn($"CarriageTracker: fast search missed {f.Kind} on route {f.Route}; it is looked at on every check from now on");
            }
            // Scanned always reports the fast search count, also after a full search.
            c.Scanned = scanned;
        }

        // what the map looked like the last time
        private static void MakeList(Check c)
        {
            var caravans = Caravans.Build(c.Found);
            // Gone caravans are logged only once primed. The first check logs what is on the map
            // instead, since there is no earlier list.
            if (_primed) LogGone(c.Em, _caravans, caravans);
            else if (caravans.Count > 0) Plugin.Info("CarriageTracker: on the map at start: " + string.Join("; ", caravans.ConvertAll(x => $"{x.Route} {x.State} at ({Math.Round(x.Pos.x)}, {Math.Round(x.Pos.z)})")));
            _caravans = caravans;
        }

        // at most once, with up to 10 tries
        private static void RepairOnce(Check c)
        {
            // GameCheck.Ensure runs on every check, before the repair guard.
            GameCheck.Ensure();
            // After one success, or after 10 failed tries in this world, no further repair is
            // attempted.
            if (_repaired || _repairTries >= 10) return;
            _repairTries++;
            try { Starter.RepairLeftovers(c.Em, c.Prefabs); _repaired = true; }
            catch (Exception ex) { Plugin.Error($"CarriageTracker: repair of routes failed (try {_repairTries} of 10): {ex}"); }
        }

        // who has to be told: a carriage that sets out with a caravan, once
        private static void Announce(Check c)
        {
            // Rebuilt on every check. Carts skipped for pause, kind or being off the map are not
            // carried over, so they count as unseen at the next check.
            var announced = new HashSet<(int Index, int Version)>();
            foreach (var f in c.Found)
            {
                if (c.Paused || f.Kind != Kind.Cart || !Caravans.OnMap(f.Pos)) continue;
                var key = (f.Entity.Index, f.Entity.Version);
                bool seen = _announced.Contains(key);
                if (!CaravanRules.Announce(_primed, seen, true, f.Frozen, f.Orphan, f.Status))
                {
                    // A cart the rules refuse is still recorded on the first check, or when it was
                    // already seen, so it stays seen.
                    if (!_primed || seen) announced.Add(key);
                    continue;
                }
                announced.Add(key);
                // Local when the patrol is one Starter reports as running, meaning the mod started
                // it.
                bool local = f.Patrol != Entity.Null && Starter.IsRunning(f.Patrol);
                string moves = f.Stops != null ? ", stop " + f.Stops.Log : "";
                Plugin.Info($"CarriageTracker: caravan {f.Route} set out at ({Math.Round(f.Pos.x)}, {Math.Round(f.Pos.z)}){moves}{(local ? ", started by the mod" : "")}");
                // The set-out line is always logged, even with announcements off or for vanilla
                // caravans.
                if (!Settings.Announce.Value) continue;
                if (!local && !Settings.AnnounceVanilla.Value) continue;
                // A failing announcement is logged, and the loop goes on to the next cart.
                try { Announcer.CaravanStarted(c.Em, c.Prefabs, f.Route, f.Patrol, f.Entity, f.Pos); }
                catch (Exception ex) { Plugin.Fail("CarriageTracker: announcement", ex); }
            }
            _announced = announced;
            _primed = true;
            // Set only once Announce has finished, so Fresh counts MinRefresh from this check.
            _lastTick = c.Now;
        }

        // loot containers kept, and new players welcomed
        private static void LootAndWelcome(Check c)
        {
            // While paused, neither loot keeping nor welcomes run. Each has its own catch, so one
            // failure does not stop the other or the icon sync.
            if (c.Paused) return;
            try { Loot.Keep(c.World, c.Em, c.Found); }
            catch (Exception ex) { Plugin.Warn("CarriageTracker: keeping loot failed: " + ex.Message); }
            try { Greeter.Tick(c.Em); }
            catch (Exception ex) { Plugin.Warn("CarriageTracker: welcome failed: " + ex.Message); }
        }

        // the icons to match the map: only for what is there
        private static (int Created, int Removed, int Globalized) SyncIcons(Check c)
        {
            // In proxy mode Icons gets an empty list and Proxies gets every wanted caravan.
            // Otherwise Icons takes the non-frozen ones and Proxies the frozen ones. While paused
            // both get the empty list, and the counts of the two syncs are summed.
            bool proxy = Settings.ProxyMode;
            var want_no_icon = new List<Caravans.Caravan>();
            var wanted = c.Paused ? want_no_icon : _caravans.FindAll(x => x.Icon);
            var local = wanted.FindAll(x => !x.Frozen);
            var far = wanted.FindAll(x => x.Frozen);
            var (made, removed, globalized) = Icons.Sync(c.Em, c.Prefabs, proxy ? want_no_icon : local);
            var (pmade, premoved, pglob) = Proxies.Sync(c.Em, c.Prefabs, proxy ? wanted : far);
            return (made + pmade, removed + premoved, globalized + pglob);
        }

        private static LateText _lastStats;

        /// <summary>
        /// Values are copied into locals so the LateText closure keeps this check's numbers and can
        /// render them later in any language.
        /// </summary>
        private static void Stats(Check c, (int Created, int Removed, int Globalized) icons)
        {
            var ms = c.Clock.ElapsedMilliseconds;
            long fastMs = c.FastMs;
            int scanned = c.Scanned;
            bool fullScan = c.Full;
            int empty = c.Found.FindAll(f => f.Kind == Kind.Container && f.Empty).Count;
            // Parked counts found entities other than horses whose position is not on the map.
            int parked = c.Found.FindAll(f => f.Kind != Kind.Horse && !Caravans.OnMap(f.Pos)).Count;
            int frozen = _caravans.FindAll(x => x.Frozen).Count;
            string mode = Settings.ProxyMode ? "proxy" : "direct";
            int count = _caravans.Count;
            long safetyMs = _lastSafetyMs;
            double safetyAgo = Math.Round((c.Now - _lastSafetyAt).TotalMinutes);
            int missed = _lastMissed;
            var (created, removed, globalized) = icons;
            _lastStats = new LateText(lang => string.Concat(
                L.T(lang, "stats.main", mode, ms, fastMs, scanned),
                fullScan ? L.T(lang, "stats.full", safetyMs) : "",
                ". ", L.T(lang, "stats.counts", count, empty, frozen),
                parked > 0 ? L.T(lang, "stats.parked", parked) : "",
                ". ", L.T(lang, "stats.icons", created, removed),
                globalized > 0 ? L.T(lang, "stats.globalized", globalized) : "", ".",
                safetyMs >= 0 ? " " + L.T(lang, "stats.safety", safetyAgo, missed) : ""));
            // The check is traced only when icons changed, to keep the log quiet otherwise.
            if (created > 0 || removed > 0 || globalized > 0)
            {
                Plugin.Trace($"CarriageTracker: check {ms} ms (fast {fastMs} ms over {scanned}), caravans {count}, " +
                             $"empty containers {empty}, icons added {created}, removed {removed}, made global {globalized}");
            }
        }

        // caravans that were on the map and are not any more, logged with the reason
        private static void LogGone(EntityManager em, List<Caravans.Caravan> before, List<Caravans.Caravan> now)
        {
            var now_targets = new HashSet<(int, int)>();
            // Caravans are matched by their Target entity, Index and Version.
            foreach (var c in now) now_targets.Add((c.Target.Index, c.Target.Version));
            foreach (var c in before)
            {
                if (now_targets.Contains((c.Target.Index, c.Target.Version))) continue;
                bool exists = em.Exists(c.Target);
                // Bad means the target still exists and is still on the map.
                bool bad = exists && Caravans.OnMap(Caravans.PositionOf(em, c.Target));
                // A route snapshot is taken only while the patrol entity still exists. It feeds
                // the reason and the evidence text.
                var snap = c.Patrol != Entity.Null && em.Exists(c.Patrol) ? Routes.Snap(em, c.Patrol, c.Route) : null;
                var reason = GoneLogic.Reason(c.State == "loot", c.Stops, exists, bad, snap);
                string evidence = snap != null ? $"; route now {snap.Move}, units {snap.Units}, stop {snap.Stops?.Log}" : "";
                Plugin.Info($"CarriageTracker: caravan {c.Route} gone at ({Math.Round(c.Pos.x)}, {Math.Round(c.Pos.z)}): was {c.State}, {GoneLogic.Text(reason)}{evidence}");
            }
        }
    }

    /// <summary>
    /// Tracks loot containers on the map, logs when they appear, are emptied or go, and moves their
    /// removal timer.
    /// </summary>
    static class Loot
    {
        private sealed class Seen
        {
            /// <summary>
            /// Server time when the container was first seen. The keep time is measured from it.
            /// </summary>
            public double First;
            public string Route;
            public float3 Pos;
            public bool Empty;
        }

        // state that goes away with the world
        private sealed class State
        {
            /// <summary>
            /// Containers seen so far, keyed by entity Index and Version.
            /// </summary>
            public readonly Dictionary<(int Index, int Version), Seen> Containers = new Dictionary<(int Index, int Version), Seen>();
            /// <summary>
            /// Containers whose removal time was already moved ahead. An entry is made only once,
            /// so the keep log line is written once.
            /// </summary>
            public readonly HashSet<(int Index, int Version)> Kept = new HashSet<(int Index, int Version)>();
        }

        private static Dictionary<(int Index, int Version), Seen> Containers => WorldState.Of<State>().Containers;
        private static HashSet<(int Index, int Version)> Kept => WorldState.Of<State>().Kept;
        /// <summary>
        /// Static, so the missing-clock warning is written once per process.
        /// </summary>
        private static bool _noClockLogged;

        private static string At(float3 p) => $"({Math.Round(p.x)}, {Math.Round(p.z)})";

        // keeps the loot containers along a route until they are empty, with the keep time (Settings)
        public static void Keep(World world, EntityManager em, List<Caravans.Found> found)
        {
            // The setting is in minutes and read as seconds: 30 gives 1800. A negative value is
            // clamped to 0, and 0 turns off keeping, while the logging goes on.
            double keep = Math.Max(0, Settings.LootKeepMinutes.Value) * 60;
            var clock = world.GetExistingSystemManaged<ServerScriptMapper>();
            // Without ServerScriptMapper there is no server time, so no container is tracked or
            // changed.
            if (clock == null)
            {
                if (!_noClockLogged) Plugin.Warn("CarriageTracker: no ServerScriptMapper, loot containers are left to the game");
                _noClockLogged = true;
                return;
            }
            double now = clock.GetServerGameManager().ServerTime;
            var seen = new HashSet<(int Index, int Version)>();

            foreach (var f in found)
            {
                // Only containers on the map are tracked. One that leaves the map is not in seen
                // and is logged as gone below.
                if (f.Kind != Kind.Container || !Caravans.OnMap(f.Pos)) continue;
                var key = (f.Entity.Index, f.Entity.Version);
                seen.Add(key);
                bool timed = Caravans.Has<DestroyAfterDuration>(em, f.Entity);
                // Default when there is no timer. It is only written back when timed is true.
                var life = timed ? em.GetComponentData<DestroyAfterDuration>(f.Entity) : default;

                if (!Containers.TryGetValue(key, out var first))
                {
                    Containers[key] = first = new Seen { First = now, Route = f.Route, Pos = f.Pos, Empty = f.Empty };
                    Plugin.Info($"CarriageTracker: loot container of {f.Route} appeared at {At(f.Pos)}, " +
                                $"{(f.Empty ? "empty" : "with loot")}; " + (timed ? $"the game would remove it in {Math.Round(Math.Max(0, life.EndTime - now))} s" : "no removal timer"));
                }
                // emptied
                if (f.Empty && !first.Empty)
                {
                    string moved = "";
                    // a kept container gets its removal time set anew once it is emptied
                    if (Kept.Contains(key) && timed)
                    {
                        // A null result leaves the end time as it was.
                        if (LootLogic.EmptiedEndTime(now, life.EndTime) is double cut)
                        {
                            life.EndTime = cut;
                            em.SetComponentData(f.Entity, life);
                            moved = $", the game removes it in {Math.Round(cut - now)} s";
                        }
                    }
                    Plugin.Info($"CarriageTracker: loot container of {f.Route} at {At(f.Pos)} emptied after {Math.Round(now - first.First)} s{moved}");
                }
                // Stored after the emptied check, so the next check compares against this state.
                first.Empty = f.Empty;
                first.Pos = f.Pos;

                // Empty containers, or a keep time of 0, leave the timer to the game.
                if (f.Empty || keep <= 0) continue;
                // the removal time is set ahead on the container; the game removes it by that time
                if (!timed) continue;
                // The new end comes from the first-seen time, the keep time and the current end,
                // and null means no change. It is written again on every check while loot remains.
                var end = LootLogic.EndTime(first.First, keep, life.EndTime);
                if (end == null) continue;
                double cut_end = end.Value, was = life.EndTime;
                life.EndTime = cut_end;
                em.SetComponentData(f.Entity, life);
                if (Kept.Add(key)) Plugin.Info($"CarriageTracker: loot of {f.Route} at {At(f.Pos)} kept {Math.Round((cut_end - now) / 60, 1)} more min (the game would remove it in {Math.Round(Math.Max(0, was - now))} s)");
            }
            // Iterates over a copy of the keys so entries can be removed inside the loop.
            // Containers not seen in this check are logged as gone and dropped from both sets.
            foreach (var key in new List<(int, int)>(Containers.Keys))
            {
                if (seen.Contains(key)) continue;
                var first = Containers[key];
                Plugin.Info($"CarriageTracker: loot container of {first.Route} at {At(first.Pos)} gone after {Math.Round(now - first.First)} s, " + (first.Empty ? "empty" : "still with loot"));
                Containers.Remove(key);
                Kept.Remove(key);
            }
            // no entities destroyed here: the ends were set ahead, and the game removes the containers by them
        }
    }
}
