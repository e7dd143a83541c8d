/*
 * Decides, on a timer or on demand, which progress acts of the online characters should get a
 * carriage, and starts one per act on a free route. Tick is the timed entry point: it waits for
 * the server world, holds the first start back by one interval, calls Run without force and logs
 * only when the outcome changes. Run checks pause, game-only mode and the game check, then
 * collects player acts and the routes serving them. It walks the resulting acts through the
 * interval, total and per-act limits and starts one chosen free route each. Start times per act
 * and per route are shared through WorldState and read by MinutesLeft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectM;
using Unity.Entities;

namespace CarriageTracker;

// Starts a carriage on a free route for each act of the characters online,
// within the per-act and total limits.
internal static class AutoStart
{
    /// <summary>
    /// One generator shared by every call, handed to RouteLogic.Choose for its random picks.
    /// </summary>
    private static readonly Random Rng = new();
    // Unset until the first tick; from then on the first start waits one interval.
    private static DateTime _ready = DateTime.MinValue;
    // What the last attempt said, to shout it only once.
    public static readonly List<LateText> LastResults = [];
    /// <summary>
    /// The joined texts of the unstarted results last reported, compared in Tick to drop repeats.
    /// </summary>
    private static string _lastBlocked = "";
    private static bool _toldBloodcraft;

    /// <summary>
    /// Both dictionaries are fetched from WorldState.Of on every access rather than held in a
    /// field.
    /// </summary>
    private static Dictionary<int, DateTime> LastStart => WorldState.Of<State>().LastStart;
    private static Dictionary<string, DateTime> LastRouteStart =>
        WorldState.Of<State>().LastRouteStart;

    private sealed class State
    {
        public readonly Dictionary<int, DateTime> LastStart = [];
        public readonly Dictionary<string, DateTime> LastRouteStart = [];
    }

    /// <summary>
    /// An act that has never started falls back to _ready, so it first becomes due one interval
    /// after the first tick or after Restart.
    /// </summary>
    private static DateTime LastOf(int act) =>
        LastStart.TryGetValue(act, out var t) ? t : _ready;

    // Minutes until the next; 0 if it is due.
    public static double MinutesLeft(int act)
    {
        if (_ready == DateTime.MinValue) return Settings.AutoInterval.Value;
        // Example: interval 10, last start 12:00, now 12:04 gives 6; at 12:15 the difference is
        // negative and Max returns 0.
        return Math.Max(0, (LastOf(act).AddMinutes(Settings.AutoInterval.Value) - DateTime.UtcNow).TotalMinutes);
    }

    /// <summary>
    /// Every act then waits a full interval from now, while route start times stay and still steer
    /// the route choice.
    /// </summary>
    public static void Restart() { LastStart.Clear(); _ready = DateTime.UtcNow; }

    // The attempt itself answers to the interval inside.
    public static void Tick()
    {
        if (Settings.AutoInterval.Value <= 0 || Settings.GameOnly || Starter.Paused) return;
        var world = Caravans.ServerWorld();
        var prefabs = world == null ? null : Caravans.Prefabs(world);
        if (prefabs == null) return;
        if (_ready == DateTime.MinValue) { _ready = DateTime.UtcNow; return; }
        // Logged once per process, on the first tick that gets past the start-up wait.
        if (!_toldBloodcraft)
        {
            _toldBloodcraft = true;
            Plugin.Info($"CarriageTracker auto: player act by {Settings.PlayerActMode}, act without routes uses {Settings.EmptyActMode}; " +
                $"Bloodcraft {(Plugin.HasBloodcraft ? "found: the character level is its level" : "not found: the character level is the gear level")}");
        }

        var results = Run(world.EntityManager, prefabs, false);
        if (results.Count == 0) return;
        // Same thing shouted minute after minute is noise, not news.
        var blocked = string.Join(" | ", results.FindAll(r => !r.Started).ConvertAll(r => r.Text.ToString()));
        // A tick that started something is always reported, even if its blocked part matches the
        // last one.
        if (!results.Exists(r => r.Started) && blocked == _lastBlocked) return;
        _lastBlocked = blocked;
        LastResults.Clear();
        foreach (var r in results)
        {
            LastResults.Add(r.Text);
            if (r.Started) Plugin.Info($"CarriageTracker auto: {r.Text}");
            else Plugin.Trace($"CarriageTracker auto: {r.Text}");
        }
    }

    // force skips the interval, and with nobody online says so
    public static List<(bool Started, LateText Text)> Run(EntityManager em, PrefabCollectionSystem prefabs, bool force)
    {
        List<(bool Started, LateText Text)> results = [];
        if (Starter.Paused) { results.Add((false, new LateText(lang => L.T(lang, "cleanup.paused")))); return results; }
        if (Settings.GameOnly)
        {
            results.Add((false, new LateText(lang => L.T(lang, "auto.gameonly"))));
            return results;
        }
        GameCheck.Ensure();
        if (!GameCheck.StartsOk)
        {
            results.Add((false, new LateText(lang => L.T(lang, "start.broken", GameCheck.Missing))));
            return results;
        }
        var online = Acts.Online(em, prefabs);
        if (online.Count == 0)
        {
            // On a timed tick an empty server is not worth a message, so nothing is returned at
            // all.
            if (force) results.Add((false, new LateText(lang => L.T(lang, "auto.nobody"))));
            return results;
        }
        List<int> playerActs = [];
        // In leader scope only the leader's act counts; otherwise each distinct act appears once.
        if (Settings.LeaderScope) playerActs.Add(Acts.Leader(online).Act.Act);
        else foreach (var p in online) if (!playerActs.Contains(p.Act.Act)) playerActs.Add(p.Act.Act);
        // from the highest down, so every player starts at their own level first
        playerActs.Sort((a, b) => b.CompareTo(a));

        var routes = Routes.All(em, prefabs).FindAll(r => !Settings.Excluded(r.Key));
        // Keyed by patrol index and version, so Serves finds a route's acts without recomputing
        // them.
        var routeActs = new Dictionary<(int Index, int Version), SortedSet<int>>();
        var covered = new HashSet<int>();
        foreach (var r in routes)
        {
            var set = Acts.OfRoute(em, prefabs, r).Acts;
            routeActs[(r.Patrol.Index, r.Patrol.Version)] = set;
            covered.UnionWith(set);
        }
        bool Serves(Routes.Route r, int act) => routeActs[(r.Patrol.Index, r.Patrol.Version)].Contains(act);

        // Each setting is raised to at least 1, so a zero or negative limit still allows one
        // carriage.
        var interval = Math.Max(1, Settings.AutoInterval.Value);
        var maxPerAct = Math.Max(1, Settings.AutoMaxPerAct.Value);
        var maxTotal = Math.Max(1, Settings.AutoMaxTotal.Value);
        // One answer per act per call. Two characters on the same act
        // must not send two carriages.
        var decided = new HashSet<int>();
        var now = DateTime.UtcNow;
        var targets = new List<int>();
        foreach (var playerAct in playerActs)
        {
            // The empty-act mode decides which covered acts a player act maps to; an empty answer
            // is reported per player act.
            var byPlayer = ActLogic.Served(playerAct, covered, Settings.EmptyActMode);
            if (byPlayer.Count == 0) results.Add((false, new LateText(lang => L.T(lang, "auto.noroutes", L.Act(lang, playerAct)))));
            foreach (var act in byPlayer)
                if (!targets.Contains(act)) targets.Add(act);
        }
        foreach (var act in targets)
        {
            if (!decided.Add(act)) continue;
            // Forced runs skip only this wait; the limits below still apply.
            if (!force && now < LastOf(act).AddMinutes(interval)) continue;
            if (Starter.AutoCount() >= maxTotal)
            {
                var total = Starter.AutoCount();
                results.Add((false, new LateText(lang => L.T(lang, "auto.maxtotal", total, maxTotal))));
                // Once the total limit is hit, no later act can start, so the loop ends instead of
                // continuing.
                break;
            }
            if (Starter.AutoCount(act) >= maxPerAct)
            {
                var inAct = Starter.AutoCount(act);
                results.Add((false, new LateText(lang => L.T(lang, "auto.maxact", L.Act(lang, act), inAct, maxPerAct))));
                continue;
            }
            var ofAct = routes.FindAll(r => Serves(r, act));
            // one snap per route of the act
            List<Routes.Route> free = [];
            // Kept in step with free, so the index from Choose selects both the route and its
            // snap.
            List<RouteSnap> freeSnaps = [];
            foreach (var r in ofAct)
            {
                var s = Routes.Snap(em, r);
                // Each route is snapped once here and that same snap is used for the choice and
                // the log text.
                if (RouteLogic.IsFree(RouteLogic.Classify(s))) { free.Add(r); freeSnaps.Add(s); }
            }
            if (free.Count == 0)
            {
                results.Add((false, new LateText(lang => L.T(lang, "auto.busy", L.Act(lang, act)))));
                continue;
            }
            // Picks one of the free routes of this act.
            var idx = RouteLogic.Choose(freeSnaps, Settings.ResetToStart.Value, Settings.RotatePick, id => LastRouteStart.TryGetValue(id, out var t) ? t : DateTime.MinValue, Rng);
            var pick = free[idx];
            // A failed start keeps its reason and leaves the act's start time unchanged, so it is
            // tried again next tick.
            if (!Starter.TryStart(em, pick, Entity.Null, out var reason, true, act,
                    $", picked from {free.Count} free: {RouteLogic.Groups(freeSnaps)}, this one {RouteLogic.Group(freeSnaps[idx])}"))
            { results.Add((false, reason)); continue; }
            var stops = Routes.StopsOf(em, pick.Patrol);
            LastStart[act] = now;
            // Recorded by the snap's ident, which Choose reads back on later picks.
            LastRouteStart[freeSnaps[idx].Ident] = now;
            // The count is copied into a local before the text lambda, which is formatted later.
            var freeCount = free.Count;
            results.Add((true, new LateText(lang => L.T(lang, "auto.started", Routes.Name(lang, pick), L.Act(lang, act),
                freeCount, Routes.StopText(lang, stops)))));
        }
        return results;
    }
}
