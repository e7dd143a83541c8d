/*
 * Finds caravan entities (loot containers, horses and carts) in the running server world and turns
 * them into entries for display. ServerWorld and Prefabs bind to the live world and its prefab
 * table and cache both. FastScan or FullScan then classifies entities by prefab name and describes
 * each hit as a Found, and Recheck does the same for a single entity. Build filters the Found list
 * and turns it into Caravan entries with localised notes. ReadRaw and Field read game components
 * by type name through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;

namespace CarriageTracker;

// All game-data access.
internal static class Caravans
{
    // Prefab name prefixes that mark the entities of a caravan.
    private const string ContainerPrefix = "TM_CarriageContainer_";
    /// <summary>
    /// Classify tests the container prefix first, then the horse prefix, then the cart prefix; the
    /// remainder of the name becomes the heritage.
    /// </summary>
    private const string HorsePrefix = "CHAR_CarriageHorse_";
    private const string CartPrefix = "CHAR_Carriage_";

    /// <summary>
    /// Both caches belong to one world; ServerWorld clears them together whenever it has to look up
    /// the world again.
    /// </summary>
    private static World? _world;
    private static PrefabCollectionSystem? _prefabs;

    // Prefab GUID -> kind and heritage, memoised.
    private static readonly Dictionary<int, (Kind, string?)> Kinds = new();

    // Game component types by name, for ReadRaw.
    private static readonly Dictionary<string, (Type, ComponentType)> RawTypes = new();

    /// <summary>
    /// Returns null when no created world named "Server" exists, so callers must cope with a server
    /// that is still starting.
    /// </summary>
    public static World? ServerWorld()
    {
        // Validate the cached world. When the server restarts the old World object is disposed and a
        // new one takes its place; without this check the mod keeps scanning a dead world forever.
        if (_world is { IsCreated: true })
        {
            return _world;
        }
        _world = null;
        _prefabs = null; // previously tied to the old world
        var worlds = World.s_AllWorlds;
        if (worlds == null)
        {
            return null;
        }
        foreach (var w in worlds)
        {
            if (w.Name == "Server" && w.IsCreated)
            {
                // A new world means a new ECS: every memoised query, ref and proxy points at the old
                // one.
                WorldState.Reset();
                _world = w;
                return w;
            }
        }
        return null;
    }

    /// <summary>
    /// A null from a system whose game data is not yet initialised is not cached, so a later call
    /// tries again; a world other than the cached one is answered without being cached.
    /// </summary>
    public static PrefabCollectionSystem? Prefabs(World world)
    {
        if (_prefabs != null && world == _world)
        {
            return _prefabs;
        }
        var ps = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        if (ps == null || !ps.GameDataInitialized)
        {
            return null;
        }
        if (world == _world)
        {
            _prefabs = ps;
        }
        return ps;
    }

    public static bool Has<T>(EntityManager em, Entity e) => em.HasComponent(e, Ct<T>.RO);

    /// <summary>
    /// Misses are memoised too, so a GUID with no name or an unknown prefix costs one lookup; only
    /// Kind.None results carry a null heritage, which Describe relies on.
    /// </summary>
    public static (Kind Kind, string? Heritage) Classify(PrefabCollectionSystem prefabs, PrefabGUID guid)
    {
        if (Kinds.TryGetValue(guid.GuidHash, out var known))
        {
            return known;
        }
        var result = (Kind.None, (string?)null);
        if (prefabs._PrefabLookupMap.TryGetName(guid, out var name) && !string.IsNullOrEmpty(name))
        {
            if (name.StartsWith(ContainerPrefix, StringComparison.Ordinal))
            {
                result = (Kind.Container, name.Substring(ContainerPrefix.Length));
            }
            else if (name.StartsWith(HorsePrefix, StringComparison.Ordinal))
            {
                result = (Kind.Horse, name.Substring(HorsePrefix.Length));
            }
            else if (name.StartsWith(CartPrefix, StringComparison.Ordinal))
            {
                result = (Kind.Cart, name.Substring(CartPrefix.Length));
            }
        }
        Kinds[guid.GuidHash] = result;
        return result;
    }

    // True for the containers, horses and carts of a caravan.
    public static bool IsCaravanEntity(EntityManager em, PrefabCollectionSystem prefabs, Entity e) =>
        Has<PrefabGUID>(em, e) && Classify(prefabs, em.GetComponentData<PrefabGUID>(e)).Kind != Kind.None;

    // Nothing listed. GuidHash == 0 is the empty-slot sentinel; a container without an inventory
    // does not count as empty.
    internal static bool IsEmpty(EntityManager em, Entity container)
    {
        // An inventory buffer with no slots falls through the loop and counts as empty.
        if (!InventoryUtilities.TryGetInventoryEntity(em, container, out var inv) || !em.HasBuffer<InventoryBuffer>(inv))
        {
            return false;
        }
        var items = em.GetBuffer<InventoryBuffer>(inv, false);
        for (int i = 0; i < items.Length; i++)
        {
            // A slot counts only when it has both a non-zero item hash and a positive amount.
            if (items[i].ItemType.GuidHash != 0 && items[i].Amount > 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Visits every entity that has PrefabGUID and NetworkId, plus the marker when one is given,
    /// and appends a Found for each caravan entity not already in seen; scanned counts every visit,
    /// including repeats and non-caravan entities.
    /// </summary>
    private static void Collect(EntityManager em, PrefabCollectionSystem prefabs, string name,
        ComponentType? marker, List<Found> found, HashSet<(int I, int V)> seen, ref int scanned)
    {
        // The query is memoised under "scan " + name, so each name must always be used with the
        // same component set.
        var query = marker is { } m
            ? Queries.Get(em, "scan " + name, true, Ct<PrefabGUID>.RO, Ct<NetworkId>.RO, m)
            : Queries.Get(em, "scan " + name, true, Ct<PrefabGUID>.RO, Ct<NetworkId>.RO);
        var batch = query.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (var e in batch)
            {
                scanned++;
                var (kind, heritage) = Classify(prefabs, em.GetComponentData<PrefabGUID>(e));
                // seen keys on Index and Version, so a cart that also carries an inventory is
                // described only once across the two fast-scan queries.
                if (kind == Kind.None || !seen.Add((e.Index, e.Version)))
                {
                    continue;
                }
                found.Add(Describe(em, e, (kind, heritage)));
            }
        }
        finally
        {
            // The Temp array is disposed even if Describe throws.
            batch.Dispose();
        }
    }

    private static Found Describe(EntityManager em, Entity e, (Kind Kind, string? Heritage) info)
    {
        var empty = info.Kind == Kind.Container && IsEmpty(em, e);
        var pos = PositionOf(em, e);
        var lost = false;
        string? status = null;
        var patrol = Entity.Null;
        Progress? stops = null;
        // If the cart itself is off the map but its patrol is on it, the patrol's position stands
        // in and the cart is marked lost; lost is stored in the Frozen field of Found.
        if (info.Kind == Kind.Cart && TryGetPatrol(em, e, out patrol))
        {
            stops = Routes.StopsOf(em, patrol);
            status = Routes.MoveStatus(em, patrol);
            var patrolPos = PositionOf(em, patrol);
            if (!OnMap(pos) && OnMap(patrolPos))
            {
                pos = patrolPos;
                lost = true;
            }
        }
        // A cart on the map that its horse does not pull is an orphan.
        var orphan = info.Kind == Kind.Cart && !lost && OnMap(pos) && !Pulled(em, e, pos, status);
        return new(info.Kind, info.Heritage!, e, pos, empty, lost, status, patrol, stops, orphan);
    }

    // Re-examines one entity outside any scan.
    public static Found? Recheck(EntityManager em, PrefabCollectionSystem prefabs, Entity e)
    {
        // Returns null for a null, destroyed, GUID-less or non-caravan entity, so callers can drop
        // stale entries on null.
        if (e == Entity.Null || !em.Exists(e) || !Has<PrefabGUID>(em, e))
        {
            return null;
        }
        var guid = em.GetComponentData<PrefabGUID>(e);
        var info = Classify(prefabs, guid);
        return info.Kind == Kind.None ? null : Describe(em, e, info);
    }

    // Scans only carts and entities with an inventory.
    public static List<Found> FastScan(EntityManager em, PrefabCollectionSystem prefabs, out int scanned)
    {
        scanned = 0;
        var result = new List<Found>();
        var seen = new HashSet<(int I, int V)>();
        // Both calls share one seen set; entities that have neither marker component are not
        // visited at all.
        Collect(em, prefabs, "carts", Ct<Script_CarriageData>.RO, result, seen, ref scanned);
        Collect(em, prefabs, "inventories", Ct<InventoryInstanceElement>.RO, result, seen, ref scanned);
        return result;
    }

    // Scans every networked prefab entity.
    public static List<Found> FullScan(EntityManager em, PrefabCollectionSystem prefabs, out int scanned)
    {
        scanned = 0;
        var result = new List<Found>();
        // Takes no marker, so every entity with PrefabGUID and NetworkId is visited.
        Collect(em, prefabs, "all", null, result, new(), ref scanned);
        return result;
    }

    // Whether the cart's horse still pulls it; the horse's link, whereabouts and distance are
    // handed to CaravanRules.
    private static bool Pulled(EntityManager em, Entity cart, float3 cartPos, string? move)
    {
        // A cart without carriage data is never treated as pulled.
        if (!Has<Script_CarriageData>(em, cart))
        {
            return false;
        }
        var data = em.GetComponentData<Script_CarriageData>(cart);
        var horse = data.Horse.GetEntityOnServer();
        var linked = horse != Entity.Null && em.Exists(horse);
        var horsePos = linked ? PositionOf(em, horse) : default(float3);
        // An unlinked horse reaches CaravanRules as off the map at float.MaxValue distance.
        return CaravanRules.Pulled(linked, linked && OnMap(horsePos), linked ? FlatDistance(horsePos, cartPos) : float.MaxValue, move);
    }

    public static List<Caravan> Build(List<Found> found)
    {
        // Only containers passed by ShowContainer appear, and only these count as a nearby
        // container for carts below.
        var containers = found.FindAll(f => f.Kind == Kind.Container && CaravanRules.ShowContainer(f.Empty, OnMap(f.Pos)));
        var carts = found.FindAll(f => f.Kind == Kind.Cart);
        var result = new List<Caravan>();
        // Read once per build.
        var loot = Settings.IconOnLoot.Value;
        var frozen = Settings.IconOnFrozen.Value;
        foreach (var c in containers)
        {
            // Loot entries are never frozen, have no patrol, and show an icon only when IconOnLoot
            // is set.
            result.Add(new(c.Route, c.Entity, c.Pos, new(lang => L.T(lang, "note.loot")), false, loot, Entity.Null, null, "loot"));
        }
        foreach (var cart in carts)
        {
            // A container of the same route right beside the cart.
            var near = containers.Exists(c => c.Route == cart.Route && FlatDistance(c.Pos, cart.Pos) < 15f);
            if (!CaravanRules.ShowCart(OnMap(cart.Pos), near, cart.Status, cart.Orphan))
            {
                continue;
            }
            var progress = cart.Stops;
            var status = cart.Status;
            // These local functions capture progress and status, so each note is rendered later
            // per language from this cart's values.
            string Stop(Lang lang)
            {
                var text = Routes.StopText(lang, progress);
                // Yields ", " plus the stop text, or nothing when that text is empty.
                return text.Length <= 0 ? "" : ", " + text;
            }
            string Note(Lang lang) => L.T(lang, "note.moving", Stop(lang));
            string Frozen(Lang lang) => L.T(lang, "note.frozen", status, Stop(lang));
            // The log state reads, for example, "moving stop " followed by progress.Log, or
            // "frozen (" + status + ") stop ..." for a frozen cart.
            var stop = progress is null ? "" : " stop " + progress.Log;
            if (!cart.Frozen)
            {
                // Moving carts always show an icon; frozen ones follow IconOnFrozen.
                result.Add(new(cart.Route, cart.Entity, cart.Pos, new(Note), false, true, cart.Patrol, cart.Stops, "moving" + stop));
            }
            else
            {
                result.Add(new(cart.Route, cart.Entity, cart.Pos, new(Frozen), true, frozen, cart.Patrol, cart.Stops,
                    "frozen (" + cart.Status + ")" + stop));
            }
        }
        return result;
    }

    // A game component by name, copied byte for byte into its managed mirror.
    // Unknown types and missing components are a null.
    internal static unsafe object? ReadRaw(EntityManager em, Entity e, string typeName)
    {
        if (!RawTypes.TryGetValue(typeName, out var hit))
        {
            var t = GameTypes.Find(typeName);
            // The component type is built read-only from the Il2Cpp type of the managed mirror.
            hit = (t, t == null ? default : ComponentType.ReadOnly(Il2CppType.From(t)));
            RawTypes[typeName] = hit;
            // The miss is cached too, so it is warned about once.
            if (t == null)
            {
                Plugin.Warn($"{MyPluginInfo.PLUGIN_NAME}: game type {typeName} not found");
            }
        }
        // Returns null for an unknown type, a null or destroyed entity, or an entity lacking the
        // component.
        if (hit.Item1 == null || e == Entity.Null || !em.Exists(e) || !em.HasComponent(e, hit.Item2))
        {
            return null;
        }
        var raw = em.GetComponentDataRawRO(e, hit.Item2.TypeIndex);
        // PtrToStructure copies the component's bytes into a new boxed instance of the mirror
        // type, so later changes to the entity do not show in it.
        return raw == null ? null : Marshal.PtrToStructure(new IntPtr(raw), hit.Item1);
    }

    /// <summary>
    /// Reads a public instance field by name; a null object or a missing field yields null.
    /// </summary>
    internal static object? Field(object? boxed, string name) => boxed?.GetType().GetField(name)?.GetValue(boxed);

    // The patrol that spawned the cart's horse, if the horse and the patrol still exist.
    internal static bool TryGetPatrol(EntityManager em, Entity cart, out Entity patrol)
    {
        // The link runs cart, then Script_CarriageData.Horse, then the horse's SpawnedBy; when
        // false is returned, patrol may still hold a SpawnedBy value that no longer exists.
        patrol = Entity.Null;
        if (!Has<Script_CarriageData>(em, cart))
        {
            return false;
        }
        var data = em.GetComponentData<Script_CarriageData>(cart);
        var horse = data.Horse.GetEntityOnServer();
        if (horse == Entity.Null || !em.Exists(horse) || !Has<SpawnedBy>(em, horse))
        {
            return false;
        }
        patrol = em.GetComponentData<SpawnedBy>(horse).Value;
        return patrol != Entity.Null && em.Exists(patrol);
    }

    /// <summary>
    /// Checks only x and z against 4000; float3.zero, the fallback of PositionOf, counts as on the
    /// map.
    /// </summary>
    public static bool OnMap(float3 p) => Math.Abs(p.x) <= 4000f && Math.Abs(p.z) <= 4000f;

    public static float3 PositionOf(EntityManager em, Entity entity)
    {
        // LocalToWorld is preferred over Translation; an entity with neither reports the origin.
        if (Has<LocalToWorld>(em, entity))
        {
            return em.GetComponentData<LocalToWorld>(entity).Position;
        }
        return Has<Translation>(em, entity) ? em.GetComponentData<Translation>(entity).Value : float3.zero;
    }

    /// <summary>
    /// Height is ignored: (0,5,0) to (3,0,4) gives 5.
    /// </summary>
    public static float FlatDistance(float3 a, float3 b) => math.distance(new float2(a.x, a.z), new float2(b.x, b.z));

    public static string Direction(Lang lang, float dx, float dz)
    {
        // North is +z; degrees clockwise from it.
        var angle = (Math.Atan2(dx, dz) * 180.0 / Math.PI + 360.0) % 360.0;
        // Rounds to the nearest of eight 45-degree sectors: dx=1, dz=1 gives 45, so "dir.1";
        // dx=-1, dz=0 gives -90+360=270, so "dir.6"; 350 rounds to 8, which wraps to "dir.0".
        return L.T(lang, "dir." + (int)Math.Round(angle / 45.0) % 8);
    }

    /// <summary>
    /// Route holds the heritage from Classify; Frozen holds the lost flag set in Describe.
    /// </summary>
    public record Found(Kind Kind, string Route, Entity Entity, float3 Pos, bool Empty, bool Frozen, string? Status, Entity Patrol, Progress? Stops, bool Orphan);
    public record Caravan(string Route, Entity Target, float3 Pos, LateText Note, bool Frozen, bool Icon, Entity Patrol, Progress? Stops, string State);
}
