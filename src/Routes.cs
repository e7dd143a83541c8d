/*
 * Finds the carriage caravan routes among the game's patrols and reports their state. All scans
 * patrols that have a unit composition and keeps those whose units include a carriage horse
 * prefab. It sorts them by key and then x position, and marks a pair sharing a key east or west.
 * The list is cached for ten minutes or until a patrol vanishes, and patrols without a horse are
 * kept aside. Snap gathers one patrol's move status, spawner state, stop progress, live units and
 * carriages, and Describe turns its classification into localized text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ProjectM;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace CarriageTracker;

/// <summary>
/// The rotating caravans: one per route, switched on and off by the game.
/// A route is a GlobalPatrolState carrying a UnitCompositionSpawner whose group
/// is a carriage horse, which no other patrol does. Identified from the data,
/// never from the entity index.
/// </summary>
internal static class Routes
{
    /// A route, and which of two routes sharing a key it is ("east" / "west"),
    /// told apart by position.
    public record Route(Entity Patrol, string Key, string Side = null);

    /// <summary>
    /// Per-world scan results, looked up through WorldState so each world keeps its own route
    /// cache, other patrols and stop counts.
    /// </summary>
    private sealed class State
    {
        public List<Route> Cache;
        public DateTime CacheAt;
        public List<Entity> Others = new();
        /// <summary>
        /// Stop counts keyed by patrol (Index, Version); filled by StopCount and never cleared
        /// here.
        /// </summary>
        public readonly Dictionary<(int, int), int> StopCounts = new();
    }

    private static State S => WorldState.Of<State>();

    private static List<Route> _cache { get => S.Cache; set => S.Cache = value; }
    private static DateTime _cacheAt { get => S.CacheAt; set => S.CacheAt = value; }
    /// <summary>
    /// Dropping the cache makes the next All call rescan.
    /// </summary>
    internal static void Forget() => _cache = null;
    /// <summary>
    /// Empty rather than null before the first scan; returns the cached list itself, not a copy.
    /// </summary>
    internal static IReadOnlyList<Route> Known => _cache ?? (IReadOnlyList<Route>)Array.Empty<Route>();

    /// Patrols that aren't carriages; refreshed on every scan.
    private static List<Entity> _others { get => S.Others; set => S.Others = value; }
    internal static IReadOnlyList<Entity> OtherPatrols => _others;

    public static List<Route> All(EntityManager em, PrefabCollectionSystem prefabs)
    {
        var utc = DateTime.UtcNow;
        // Rescans when there is no cache, after ten minutes, or when any cached patrol no longer
        // exists; a copy is returned so callers can change their list without touching the cache.
        if (_cache == null || utc >= _cacheAt.AddMinutes(10)
            || !_cache.TrueForAll(r => em.Exists(r.Patrol)))
        {
            _cache = Scan(em, prefabs); _cacheAt = utc;
        }
        return new List<Route>(_cache);
    }

    // One-shot warning for extra routes.
    private static bool _warnedExtra;

    private static List<Route> Scan(EntityManager em, PrefabCollectionSystem prefabs)
    {
        var result = new List<Route>();
        var others = new List<Entity>();
        var q = Queries.Get(em, "GlobalPatrolState+UnitCompositionSpawner all", true,
            Ct<GlobalPatrolState>.RO, Ct<UnitCompositionSpawner>.RO);
        using var ents = q.ToEntityArray(Allocator.Temp);
        foreach (var p in ents)
        {
            // Copies made by .cvdiag trial carry trial groups; never real routes.
            if (Starter.IsTrial(p)) continue;
            if (!em.HasBuffer<UnitCompositionGroupUnitEntry>(p)) continue;
            var units = em.GetBuffer<UnitCompositionGroupUnitEntry>(p);
            var carriage = false;
            for (var i = 0; i < units.Length; i++)
            {
                // The entry holds its prefab as an object, so the pattern match checks for a
                // PrefabGUID before the name lookup; the key is the name after the prefix, so
                // CHAR_CarriageHorse_X gives key X.
                if (units[i].Unit is PrefabGUID g
                    && prefabs._PrefabLookupMap.TryGetName(g, out var name)
                    && name != null
                    && name.StartsWith("CHAR_CarriageHorse_", StringComparison.Ordinal))
                {
                    result.Add(new Route(p, name.Substring("CHAR_CarriageHorse_".Length)));
                    carriage = true;
                    // Only the first horse entry counts, so a patrol yields at most one route.
                    break;
                }
            }
            if (!carriage) others.Add(p);
        }
        // Replaced on every scan, so OtherPatrols reflects only the latest scan.
        _others = others;
        // More than 15 routes means a .cvdiag trial may have left copies in
        // the world. Report it, never guess at removing.
        if (result.Count > 15 && !_warnedExtra)
        {
            // Static and never reset, so the warning appears at most once per process even if the
            // count drops and rises again.
            _warnedExtra = true;
            Plugin.Warn($"CarriageTracker: {result.Count} carriage routes where the game has 15. " +
                "If .cvdiag trial was used, the game may have kept a copy: " +
                ".cvdiag trialfind shows them, .cvdiag trialclean <index:version> removes one.");
        }
        // Rank by position so the result doesn't depend on entity order.
        var xs = new Dictionary<(int, int), float>();
        // X positions are read once per route, keyed by (Index, Version), so the comparer doesn't
        // query the entity manager on every comparison.
        foreach (var r in result) xs[(r.Patrol.Index, r.Patrol.Version)] = Caravans.PositionOf(em, r.Patrol).x;
        result.Sort((a, b) =>
        {
            // Ordinal key order first, then ascending x, so routes sharing a key sit next to each
            // other with the smallest x first.
            var c = string.CompareOrdinal(a.Key, b.Key);
            return c != 0 ? c
                : xs[(a.Patrol.Index, a.Patrol.Version)].CompareTo(xs[(b.Patrol.Index, b.Patrol.Version)]);
        });
        for (var i = 0; i < result.Count;)
        {
            var j = i; while (j < result.Count && result[j].Key == result[i].Key) j++;
            // Only a key shared by exactly two routes gets sides; a lone route or a group of three
            // or more keeps Side null.
            if (j - i == 2)
            {
                // The flag is true when the first route lies further east: x of 120 and 80 names
                // the first east and the second west. After the ascending sort the first normally
                // has the smaller or an equal x, so it is named west.
                var firstEast = Caravans.PositionOf(em, result[i].Patrol).x > Caravans.PositionOf(em, result[i + 1].Patrol).x;
                result[i] = result[i] with { Side = firstEast ? "east" : "west" };
                result[i + 1] = result[i + 1] with { Side = firstEast ? "west" : "east" };
            }
            i = j;
        }
        return result;
    }

    /// Route name with its side; the side is blank where undistinguishable.
    public static string Name(Lang lang, Route r) => L.Route(lang, r.Key, r.Side);

    /// <summary>
    /// The side comes from the cached route only when its key matches; with no cache or another key
    /// the name has no side.
    /// </summary>
    public static string Name(Lang lang, string key, Entity patrol)
    {
        var route = _cache?.Find(r => r.Patrol == patrol);
        return L.Route(lang, key, route?.Key == key ? route.Side : null);
    }

    /// Unit composition buffers hold entity references either as Entity or
    /// as NetworkedEntity; normalize here.
    internal static Entity AsEntity(object o) => o switch
    {
        Entity e => e,
        NetworkedEntity n => n.GetEntityOnServer(),
        _ => Entity.Null,
    };

    /// Units the game counts as alive for a patrol.
    public static List<Entity> ActiveUnits(EntityManager em, Entity patrol)
    {
        var result = new List<Entity>();
        if (!em.HasBuffer<UnitCompositionActiveUnit>(patrol)) return result;
        var buf = em.GetBuffer<UnitCompositionActiveUnit>(patrol);
        for (var i = 0; i < buf.Length; i++)
        {
            var e = AsEntity(buf[i].UnitEntity);
            // Entries that don't resolve or whose entity no longer exists are dropped.
            if (e != Entity.Null && em.Exists(e)) result.Add(e);
        }
        return result;
    }

    /// Carriages whose horse is one of these units.
    public static List<Entity> CartsOf(EntityManager em, List<Entity> units)
    {
        // Horses are matched by (Index, Version), so an entity with a reused index but a new
        // version doesn't match.
        var set = new HashSet<(int, int)>();
        foreach (var u in units) set.Add((u.Index, u.Version));
        var carts = new List<Entity>();
        var q = Queries.Get(em, "Script_CarriageData all", true, Ct<Script_CarriageData>.RO);
        using var ents = q.ToEntityArray(Allocator.Temp);
        // Every carriage in the world is checked against the set, so the cost grows with the
        // number of carriages rather than the number of units.
        foreach (var c in ents)
        {
            var d = em.GetComponentData<Script_CarriageData>(c);
            var h = d.Horse.GetEntityOnServer();
            if (set.Contains((h.Index, h.Version))) carts.Add(c);
        }
        return carts;
    }

    /// MovePatrolState status, or "?" when the patrol has none.
    public static string MoveStatus(EntityManager em, Entity patrol)
        => Caravans.Has<MovePatrolState>(em, patrol)
            ? em.GetComponentData<MovePatrolState>(patrol).Status.ToString()
            : "?";

    /// Stop progress of a patrol; null when it has no patrol state.
    public static Progress StopsOf(EntityManager em, Entity patrol)
    {
        if (patrol == Entity.Null || !em.Exists(patrol)
            || !Caravans.Has<GlobalPatrolState>(em, patrol)) return null;
        var s = em.GetComponentData<GlobalPatrolState>(patrol);
        // The patrol type is compared by name; any type other than Sequential counts as
        // non-linear.
        bool linear = s.PatrolType.ToString() == "Sequential";
        return new Progress(s.CurrentBusStopIndex, s.StartBusStopIndex, StopCount(em, patrol), !linear);
    }

    /// <summary>
    /// Null progress gives empty text; a count of zero, where stops are unknown, shows only the
    /// current stop number.
    /// </summary>
    public static string StopText(Lang lang, Progress p)
        => p == null ? "" : p.Count > 0
            ? L.T(lang, "stops.of", p.Number, p.Count)
            : L.T(lang, "stops.at", p.Number);

    /// Buffer<PatrolBusStopNode> belongs to the patrol: its length is how many
    /// stops it visits. Cached per patrol. The component type is resolved by
    /// reflection.
    private static Dictionary<(int, int), int> StopCounts => S.StopCounts;

    private static int StopCount(EntityManager em, Entity patrol)
    {
        var key = (patrol.Index, patrol.Version);
        // A cached 0 after a missing buffer or failed lookup is returned as well, so each patrol
        // is looked up and warned about only once.
        if (StopCounts.TryGetValue(key, out var n)) return n;
        n = 0;
        try
        {
            // The type is searched for once per process; if it is missing, every patrol's count
            // stays 0.
            if (!_stopTypeLooked)
            {
                _stopType = GameTypes.Find("PatrolBusStopNode");
                _stopTypeLooked = true;
                if (_stopType == null) Plugin.Warn("CarriageTracker: game type PatrolBusStopNode not found, stop counts unknown");
            }
            if (_stopType != null && em.HasComponent(patrol, ComponentType.ReadOnly(Il2CppType.From(_stopType))))
            {
                // Picks the generic GetBuffer overload taking the entity and a read-only flag,
                // cached after the first search.
                _getBuffer ??= typeof(EntityManager).GetMethods()
                    .FirstOrDefault(m => m.Name == "GetBuffer" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2);
                if (_getBuffer != null)
                {
                    var buf = _getBuffer.MakeGenericMethod(_stopType).Invoke(em, new object[] { patrol, true });
                    // The buffer type is only known at run time, so Length is read by reflection.
                    n = (int)buf.GetType().GetProperty("Length")!.GetValue(buf)!;
                }
            }
        }
        catch (Exception e)
        {
            var inner = e.InnerException ?? e;   // reflection hides the real error here
            Plugin.Warn($"CarriageTracker: stops of patrol {patrol.Index}:{patrol.Version} unknown: {inner.Message}");
        }
        StopCounts[key] = n;
        return n;
    }

    private static bool _stopTypeLooked;
    private static Type _stopType;
    private static MethodInfo _getBuffer;

    public static RouteSnap Snap(EntityManager em, Entity patrol, string key)
    {
        // Alive counts only units whose position Caravans.OnMap accepts; carriages are looked up
        // only when there are units, which skips the world-wide carriage scan.
        var units = ActiveUnits(em, patrol);
        int alive = 0;
        foreach (var u in units)
            if (Caravans.OnMap(Caravans.PositionOf(em, u))) alive++;
        int carts = units.Count > 0 ? CartsOf(em, units).Count : 0;
        // FailedRecently is true only for a keyed route, so snaps taken by Describe with no key
        // never report one; the last field names the patrol as Index:Version.
        return new RouteSnap(
            key,
            MoveStatus(em, patrol),
            // A patrol without a spawner reports "?".
            Caravans.Has<UnitCompositionSpawner>(em, patrol) ? em.GetComponentData<UnitCompositionSpawner>(patrol).SpawnerState.ToString()
                : "?",
            StopsOf(em, patrol),
            units.Count, alive, carts,
            Starter.IsRunning(patrol),
            key != null && Starter.RecentlyFailed(patrol),
            $"{patrol.Index}:{patrol.Version}");
    }

    public static RouteSnap Snap(EntityManager em, Route r) => Snap(em, r.Patrol, r.Key);

    public static string Describe(Lang lang, EntityManager em, Entity patrol)
    {
        var s = Snap(em, patrol, null);
        // Running and FailedRecently are cleared before classifying so the text depends only on
        // the patrol's own state; the classified states win over waiting, which wins over moving
        // units.
        return RouteLogic.Classify(s with { Running = false, FailedRecently = false }) switch
        {
            RouteState.AtEnd => s.Units > 0 ? L.T(lang, "route.state.endguarded") : L.T(lang, "route.state.endempty"),
            RouteState.CartLost or RouteState.FrozenLeftover => L.T(lang, "route.state.nocart"),
            RouteState.LoopLeftover => L.T(lang, "route.state.loopleft"),
            _ when s.WaitingForSpawn => L.T(lang, "route.state.waiting"),
            _ when s.Units > 0 && s.Move == "Moving" => L.T(lang, "route.state.moving"),
            _ => L.T(lang, "route.state.other", s.Spawner, s.Move, s.Units),
        };
    }
}
