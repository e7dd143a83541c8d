/*
 * Starts carriages automatically on a timer. Tick waits until the server world and its prefabs
 * exist, records a ready time on that first tick, and then calls Run each later tick and logs what
 * it returns. Run finds the acts of online players and matches them to the acts that non-excluded
 * routes serve. For each act that is due and under the per-act and total caps, it starts one free
 * route picked by RouteLogic.Choose. LastStart, LastRouteStart and _ready are shared by Run,
 * MinutesLeft and Restart, and only a successful start updates the two dictionaries.
 */
using System;
using System.Collections.Generic;
using ProjectM;
using Unity.Entities;

namespace CarriageTracker;

/// Starts on its own a carriage for each act that has players. This runs from the
/// server Update loop. When several routes are free for an act, it picks one of them
/// by when each was last started.
static class AutoStart
{
    /// <summary>
    /// Time of the last successful automatic start, keyed by act. An act with no entry falls back
    /// to _ready through LastOf.
    /// </summary>
    static readonly Dictionary<int, DateTime> LastStart = new();
    static readonly Dictionary<string, DateTime> LastRouteStart = new();
    static readonly Random Rng = new();
    /// <summary>
    /// Stays MinValue until the first tick that finds prefabs, and Restart sets it to the current
    /// time.
    /// </summary>
    static DateTime _ready = DateTime.MinValue;
    public static readonly List<LateText> LastResults = new();
    static string _lastBlocked = "";

    /// <summary>
    /// Example: _ready is 12:00, the interval is 30 minutes and the act has never started, so the
    /// act is due at 12:30.
    /// </summary>
    static DateTime LastOf(int act) => LastStart.TryGetValue(act, out var v) ? v : _ready;

    /// Minutes until the next automatic run, for the chat message.
    public static double MinutesLeft(int act)
    {
        if (_ready == DateTime.MinValue) return Settings.AutoInterval.Value;
        // Example: the last start was 10 minutes ago with a 30-minute interval, giving 20. An
        // overdue act gives 0 instead of a negative number.
        return Math.Max(0, (LastOf(act) + TimeSpan.FromMinutes(Settings.AutoInterval.Value) - DateTime.UtcNow).TotalMinutes);
    }

    /// Starts the interval over, for the "reset" chat command.
    public static void Restart()
    {
        LastStart.Clear();
        // Every act then falls back to this time, so each one waits a full interval again.
        // LastRouteStart is kept, so the route-pick history survives a reset.
        _ready = DateTime.UtcNow;
    }

    static bool _toldBloodcraft;

    public static void Tick()
    {
        if (Settings.AutoInterval.Value <= 0 || Settings.GameOnly || Starter.Paused) return;
        var world = Caravans.ServerWorld();
        var prefabs = world == null ? null : Caravans.Prefabs(world);
        if (prefabs == null) return;
        // The first ready tick only records the time, so the first automatic start comes one
        // interval later.
        if (_ready == DateTime.MinValue) { _ready = DateTime.UtcNow; return; }

        if (!_toldBloodcraft)
        {
            // Set before logging, so the settings line is written once for the process.
            _toldBloodcraft = true;
            Plugin.Info($"CarriageTracker auto: player act by {Settings.PlayerActMode}, act without routes uses {Settings.EmptyActMode}; " +
                        $"Bloodcraft {(Plugin.HasBloodcraft ? "found: the character level is its level" : "not found: the character level is the gear level")}");
        }

        var res = Run(world.EntityManager, prefabs, false);
        if (res.Count == 0) return;
        // Joins the failure texts into one string, so this tick's set of problems can be compared
        // with the last one.
        var blocked = string.Join(" | ", res.FindAll(r => !r.Ok).ConvertAll(r => r.Text.ToString()));
        // Only the first try of each problem goes to the log; later ticks repeat it.
        if (!res.Exists(r => r.Ok) && blocked == _lastBlocked) return;
        _lastBlocked = blocked;
        LastResults.Clear();
        foreach (var r in res)
        {
            LastResults.Add(r.Text);
            if (r.Ok) Plugin.Info("CarriageTracker auto: " + r.Text);
            else Plugin.Trace("CarriageTracker auto: " + r.Text);
        }
    }

    /// Starts a free route for each act that needs one. force ignores the interval.
    public static List<(bool Ok, LateText Text)> Run(EntityManager em, PrefabCollectionSystem prefabs, bool force)
    {
        var out2 = new List<(bool, LateText)>();
        // The early exits each return a single failure entry explaining why nothing ran.
        if (Starter.Paused) { out2.Add((false, new LateText(() => L.T("cleanup.paused")))); return out2; }
        if (Settings.GameOnly) { out2.Add((false, new LateText(() => L.T("auto.gameonly")))); return out2; }
        GameCheck.Ensure();
        if (!GameCheck.StartsOk) { out2.Add((false, new LateText(() => L.T("start.broken", GameCheck.Missing)))); return out2; }
        var online = Acts.Online(em, prefabs);
        if (online.Count == 0)
        {
            // Forced with nobody online means the command was for nothing.
            if (force) out2.Add((false, new LateText(() => L.T("auto.nobody"))));
            return out2;
        }

        var acts = new List<int>();
        // Under LeaderScope only the leader's act counts; otherwise each distinct act among online
        // players is listed once.
        if (Settings.LeaderScope) acts.Add(Acts.Leader(online).Act.Act);
        else foreach (var p in online) if (!acts.Contains(p.Act.Act)) acts.Add(p.Act.Act);
        // Higher acts first.
        acts.Sort((a, b) => b.CompareTo(a));

        // Excluded routes are dropped before mapping, so they never count as serving an act.
        var routeList = Routes.All(em, prefabs).FindAll(r => !Settings.Excluded(r.Key));
        var routeActs = new Dictionary<(int, int), System.Collections.Generic.SortedSet<int>>();
        var servedSet = new System.Collections.Generic.HashSet<int>();
        foreach (var r in routeList)
        {
            var a = Acts.OfRoute(em, prefabs, r).Acts;
            routeActs[(r.Patrol.Index, r.Patrol.Version)] = a;
            // servedSet collects every act that some route serves. ActLogic.Served uses it with
            // EmptyActMode to decide which acts to check for a player act.
            servedSet.UnionWith(a);
        }
        // Each setting is clamped to at least 1.
        var minutes = Math.Max(1, Settings.AutoInterval.Value);
        var maxPerAct = Math.Max(1, Settings.AutoMaxPerAct.Value);
        var maxTotal = Math.Max(1, Settings.AutoMaxTotal.Value);
        var started = new System.Collections.Generic.HashSet<int>();
        var now = DateTime.UtcNow;
        // Acts to check: those served for the act of each online group.
        var checkActs = new System.Collections.Generic.List<int>();
        foreach (var playerAct in acts)
        {
            var served = ActLogic.Served(playerAct, servedSet, Settings.EmptyActMode);
            if (served.Count == 0) out2.Add((false, new LateText(() => L.T("auto.noroutes", L.Act(playerAct)))));
            foreach (var a in served) if (!checkActs.Contains(a)) checkActs.Add(a);
        }
        // checkActs follows the high-to-low order of acts, so higher acts use up the total cap
        // first.
        foreach (var act in checkActs)
        {
            if (!started.Add(act)) continue;
            if (!force && now < LastOf(act) + TimeSpan.FromMinutes(minutes)) continue;
            // Reaching the total cap ends the whole loop, while the per-act cap only skips this
            // act.
            if (Starter.AutoCount(0) >= maxTotal) { var total = Starter.AutoCount(0); out2.Add((false, new LateText(() => L.T("auto.maxtotal", total, maxTotal)))); break; }
            if (Starter.AutoCount(act) >= maxPerAct) { var inAct = Starter.AutoCount(act); out2.Add((false, new LateText(() => L.T("auto.maxact", L.Act(act), inAct, maxPerAct)))); continue; }

            // Of the free routes, one picked by when each was last started.
            var freeRoutes = routeList.FindAll(r => routeActs[(r.Patrol.Index, r.Patrol.Version)].Contains(act));
            var free = new List<Routes.Route>();
            var snaps = new List<RouteSnap>();
            foreach (var r in freeRoutes)
            {
                var s = Routes.Snap(em, r);
                // snaps is kept parallel to free, so pick indexes both lists.
                if (RouteLogic.IsFree(RouteLogic.Classify(s))) { free.Add(r); snaps.Add(s); }
            }
            if (free.Count == 0) { out2.Add((false, new LateText(() => L.T("auto.busy", L.Act(act))))); continue; }
            // Routes with no recorded start are passed DateTime.MinValue as their last start time.
            int pick = RouteLogic.Choose(snaps, Settings.ResetToStart.Value, Settings.RotatePick,
                id => LastRouteStart.TryGetValue(id, out var d) ? d : DateTime.MinValue, Rng);
            var route = free[pick];
            // If the start fails, the error is reported and no timestamps change, so this act is
            // tried again on the next tick.
            if (!Starter.TryStart(em, route, Entity.Null, out var err, announce: true, origin: act,
                                  extra: $", picked from {free.Count} free: {RouteLogic.Groups(snaps)}, this one {RouteLogic.Group(snaps[pick])}")) { out2.Add((false, err)); continue; }
            var stops = Routes.StopsOf(em, route.Patrol);
            LastStart[act] = now;
            LastRouteStart[snaps[pick].Ident] = now;
            // LateText builds its text later, so the count is copied into a local first.
            var freeCount = free.Count;
            out2.Add((true, new LateText(() => L.T("auto.started", Routes.Name(route), L.Act(act), freeCount, Routes.StopText(stops)))));
        }
        return out2;
    }
}
