using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace CarriageTracker;

// A route is a UnitCompositionSpawner entity with a GlobalPatrolState whose units include a
// carriage horse (a prefab named CHAR_CarriageHorse_*); the rest of the name is the route key.
internal static class Routes
{
    public record Route(Entity Patrol, string Key, string Side = null);

    private static List<Route> _cache;
    private static DateTime _cacheAt;
    private static bool _warnedExtra;

    internal static void Forget() => _cache = null;

    internal static IReadOnlyList<Route> Known => (IReadOnlyList<Route>)_cache ?? Array.Empty<Route>();
    internal static IReadOnlyList<Entity> OtherPatrols => _others;
    static List<Entity> _others = new();

    public static List<Route> All(EntityManager em, PrefabCollectionSystem prefabs)
    {
        // Cached for 10 minutes, and scanned again as soon as a cached route no longer exists.
        var now = DateTime.UtcNow;
        // An empty scan result is not null, so a scan that finds no routes is not repeated until
        // the 10 minutes pass.
        if (_cache == null || now >= _cacheAt.AddMinutes(10)
            || !_cache.TrueForAll(r => em.Exists(r.Patrol)))
        {
            _cache = Scan(em, prefabs);
            _cacheAt = now;
        }
        // Callers get a copy, so sorting or editing the result never changes the cache.
        return new List<Route>(_cache);
    }

    static List<Route> Scan(EntityManager em, PrefabCollectionSystem prefabs)
    {
        var routes = new List<Route>();
        var others = new List<Entity>();               // patrol spawners without a carriage horse
        var query = Queries.Get(em, "GlobalPatrolState+UnitCompositionSpawner all",
            requireAll: true,
            Ct<GlobalPatrolState>.RO, Ct<UnitCompositionSpawner>.RO);
        using var entities = query.ToEntityArray(Allocator.Temp);
        foreach (var e in entities)
        {
            // a spawner on trial is ours, not a route to report
            if (Starter.IsTrial(e)) continue;
            // Spawners without a unit buffer are dropped entirely and are not added to the others
            // list.
            if (!em.HasBuffer<UnitCompositionGroupUnitEntry>(e)) continue;
            var entries = em.GetBuffer<UnitCompositionGroupUnitEntry>(e);
            bool found = false;
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i].Unit is not PrefabGUID pg) continue;
                string name;
                if (!prefabs._PrefabLookupMap.TryGetName(pg, out name)) continue;
                const string prefix = "CHAR_CarriageHorse_";
                if (name == null || !name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                routes.Add(new Route(e, name.Substring(prefix.Length)));
                found = true;
                // Only the first carriage horse counts, so each spawner gives at most one route.
                break;
            }
            // keep the non-carriage spawners too, so they can be reported
            if (!found) others.Add(e);
        }
        // The others list is replaced on every scan, not appended to.
        _others = others;

        // the game has 15 routes; more than that usually means a trial left a copy behind
        if (routes.Count > 15 && !_warnedExtra)
        {
            // The warning is given once per process, even if later scans still find too many
            // routes.
            _warnedExtra = true;
            Plugin.Warn($"CarriageTracker: {routes.Count} carriage routes where the game has {15}. If .cvdiag trial was used, " +
                "the game may have kept a copy: .cvdiag trialfind shows them, .cvdiag trialclean <index:version> removes one.");
        }

        // stable order so a route keeps its name between scans: by key, then
        // west to east for routes sharing a key
        var xOf = new Dictionary<(int, int), float>();
        // Positions are read once per route so the sort comparison doesn't query the EntityManager
        // on every call.
        foreach (var r in routes) xOf[(r.Patrol.Index, r.Patrol.Version)] = Caravans.PositionOf(em, r.Patrol).x;
        routes.Sort((a, b) => {
            int c = string.CompareOrdinal(a.Key, b.Key);
            return c != 0 ? c : xOf[(a.Patrol.Index, a.Patrol.Version)].CompareTo(xOf[(b.Patrol.Index, b.Patrol.Version)]);
        });

        // two routes sharing a key are told apart by a side
        for (int i = 0; i < routes.Count;)
        {
            int j = i;
            while (j < routes.Count && routes[j].Key == routes[i].Key) j++;
            // Only a key shared by exactly two spawners gets a side; a single route or a group of
            // three or more keeps a null side.
            if (j - i == 2)
            {
                // The spawner with the greater x is east; if both have the same x, the first one
                // is west.
                bool firstEast = Caravans.PositionOf(em, routes[i].Patrol).x > Caravans.PositionOf(em, routes[i + 1].Patrol).x;
                routes[i] = routes[i] with { Side = firstEast ? "east" : "west" };
                routes[i + 1] = routes[i + 1] with { Side = firstEast ? "west" : "east" };
            }
            i = j;
        }
        return routes;
    }

    public static string Name(Route r) => L.Route(r.Key, r.Side);
    public static string Name(string key, Entity patrol)
    {
        var keyed = _cache?.Find(r => r.Patrol == patrol);
        // The cached side is used only when the cached route for this patrol has the same key;
        // otherwise the name has no side.
        return L.Route(key, keyed?.Key == key ? keyed.Side : null);
    }

    // Units may be stored as an Entity or as a NetworkedEntity, which is turned into the server Entity
    internal static Entity AsEntity(object o) => o switch
    {
        Entity e => e,
        NetworkedEntity ne => ne.GetEntityOnServer(),
        _ => Entity.Null,
    };

    public static List<Entity> ActiveUnits(EntityManager em, Entity patrol)
    {
        var list = new List<Entity>();
        if (!em.HasBuffer<UnitCompositionActiveUnit>(patrol)) return list;
        var buf = em.GetBuffer<UnitCompositionActiveUnit>(patrol);
        for (int i = 0; i < buf.Length; i++)
        {
            var u = AsEntity(buf[i].UnitEntity);
            // Null units and units that no longer exist are left out, so the count can be lower
            // than the buffer length.
            if (u != Entity.Null && em.Exists(u)) list.Add(u);
        }
        return list;
    }

    // the carriages whose horse is one of the given units
    public static List<Entity> CartsOf(EntityManager em, List<Entity> units)
    {
        var horses = new HashSet<(int, int)>();
        foreach (var u in units) horses.Add((u.Index, u.Version));
        var carts = new List<Entity>();
        var query = Queries.Get(em, "Script_CarriageData all", requireAll: true, Ct<Script_CarriageData>.RO);
        using var entities = query.ToEntityArray(Allocator.Temp);
        foreach (var c in entities)
        {
            var carriage = em.GetComponentData<Script_CarriageData>(c);
            var horse = carriage.Horse.GetEntityOnServer();
            // Both Index and Version must match, so a recycled entity index is not taken for the
            // same horse.
            if (horses.Contains((horse.Index, horse.Version))) carts.Add(c);
        }
        return carts;
    }

    public static string MoveStatus(EntityManager em, Entity patrol) =>
        Caravans.Has<MovePatrolState>(em, patrol)
            ? em.GetComponentData<MovePatrolState>(patrol).Status.ToString()
            : "?";

    // Which stop the route is at, and how many there are. The count is the length of the
    // PatrolBusStopNode buffer, which is only reachable through its type name.
    // Counted once per route.
    public static Progress StopsOf(EntityManager em, Entity patrol)
    {
        if (patrol == Entity.Null || !em.Exists(patrol) || !Caravans.Has<GlobalPatrolState>(em, patrol)) return null;
        var gps = em.GetComponentData<GlobalPatrolState>(patrol);
        // Only the "Sequential" patrol type counts as repeating.
        bool repeating = gps.PatrolType.ToString() == "Sequential";
        return new Progress(gps.CurrentBusStopIndex, gps.StartBusStopIndex, StopCount(em, patrol), repeating);
    }

    // "stop 3 of 6", or just "stop 3" when the route has no countable nodes
    public static string StopText(Progress p) => p == null ? ""
        : p.Count > 0 ? L.T("stops.of", p.Number, p.Count) : L.T("stops.at", p.Number);

    /// <summary>
    /// Counts are kept per (Index, Version) for the life of the process. A failed or missing lookup
    /// is stored as 0 and never retried, and StopText then shows only the stop number.
    /// </summary>
    static readonly Dictionary<(int, int), int> StopCounts = new();
    static Type _stopType;
    static bool _stopTypeLooked;
    static MethodInfo _getBuffer;
    static int StopCount(EntityManager em, Entity patrol)
    {
        var k = (patrol.Index, patrol.Version);
        if (StopCounts.TryGetValue(k, out var n)) return n;
        n = 0;
        try
        {
            // The lookup runs once; a null result is also remembered, so the warning appears only
            // once.
            if (!_stopTypeLooked)
            {
                _stopType = GameTypes.Find("PatrolBusStopNode");
                _stopTypeLooked = true;
                if (_stopType == null) Plugin.Warn("CarriageTracker: game type PatrolBusStopNode not found, stop counts unknown");
            }
            if (_stopType != null && em.HasComponent(patrol, ComponentType.ReadOnly(Il2CppType.From(_stopType))))
            {
                if (_getBuffer == null)
                {
                    foreach (var m in typeof(EntityManager).GetMethods())
                    {
                        // This takes the two-parameter generic overload, (entity, isReadOnly),
                        // which is called below with true for read-only access.
                        if (m.Name == "GetBuffer" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2)
                        {
                            _getBuffer = m;
                            break;
                        }
                    }
                }
                if (_getBuffer != null)
                {
                    var buf = _getBuffer.MakeGenericMethod(_stopType).Invoke(em, new object[] { patrol, true });
                    n = (int)buf.GetType().GetProperty("Length").GetValue(buf);
                }
            }
        }
        catch (Exception e)
        {
            // A failure inside Invoke arrives wrapped in TargetInvocationException, so the inner
            // exception carries the useful message.
            var x = (e.InnerException ?? e);
            Plugin.Warn($"CarriageTracker: stops of patrol {patrol.Index}:{patrol.Version} unknown: {x.Message}");
        }
        return StopCounts[k] = n;
    }

    public static RouteSnap Snap(EntityManager em, Entity patrol, string key)
    {
        var units = ActiveUnits(em, patrol);
        int onMap = 0;
        foreach (var u in units) if (Caravans.OnMap(Caravans.PositionOf(em, u))) onMap++;
        // The cart query scans every carriage, so it is skipped when there are no units.
        int carts = units.Count > 0 ? CartsOf(em, units).Count : 0;
        string spawner = Caravans.Has<UnitCompositionSpawner>(em, patrol)
            ? em.GetComponentData<UnitCompositionSpawner>(patrol).SpawnerState.ToString()
            : "?";
        // FailedRecently can only be true for a keyed snap; Describe passes a null key, so it is
        // false there.
        return new RouteSnap(key, MoveStatus(em, patrol), spawner, StopsOf(em, patrol), units.Count, onMap, carts,
            Starter.IsRunning(patrol), key != null && Starter.RecentlyFailed(patrol),
            $"{patrol.Index}:{patrol.Version}");
    }

    public static RouteSnap Snap(EntityManager em, Route r) => Snap(em, r.Patrol, r.Key);

    // Wording comes from L; the decision is RouteLogic.Classify
    public static string Describe(EntityManager em, Entity patrol)
    {
        var snap = Snap(em, patrol, null);
        // Running and FailedRecently are cleared so the description reflects only the route's own
        // state, not a trial in progress.
        var state = RouteLogic.Classify(snap with { Running = false, FailedRecently = false });
        switch (state)
        {
            case RouteState.AtEnd:
                return snap.Units > 0 ? L.T("route.state.endguarded") : L.T("route.state.endempty");
            case RouteState.CartLost:
            case RouteState.FrozenLeftover:
                return L.T("route.state.nocart");
            case RouteState.LoopLeftover:
                return L.T("route.state.loopleft");
            default:
                if (snap.WaitingForSpawn) return L.T("route.state.waiting");
                // units present and moving: the caravan is on the road
                if (snap.Units > 0 && snap.Move == "Moving") return L.T("route.state.moving");
                return L.T("route.state.other", snap.Spawner, snap.Move, snap.Units);
        }
    }
}
