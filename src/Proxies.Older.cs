using System;
using System.Collections.Generic;
using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace CarriageTracker;

// The proxies the icons are attached to: an entity whose AttachMapIconsToEntity asks for
// the configured icon, placed where its caravan is and linked to it by SpawnedBy.
internal static class Proxies
{
    // The prefab the proxies are made from.
    internal const int ProxyGuid = 636813227;
    internal static long Made;
    internal static long Dropped;
    internal static readonly Dictionary<DropWhy, long> DroppedBy = new();
    internal static long Orphans;
    internal static int Live;
    internal static int InWorld;

    private static ValueTuple<int, int> Key(Entity e) => new(e.Index, e.Version);

    // When each of our proxies was made or last moved: it tells ours apart from others
    // and gives the age used to judge whether a proxy has fallen behind its caravan.
    private static readonly Dictionary<ValueTuple<int, int>, DateTime> MadeAt = new();

    // Our proxies made while icons are global whose icon has not been made global yet:
    // the game attaches the icon after the proxy is made.
    private static readonly HashSet<ValueTuple<int, int>> Pending = new();

    // Until when GlobalizeNewIcons keeps looking for the icons of pending proxies.
    private static DateTime _pendingUntil;

    internal static bool HasPending => Pending.Count > 0;

    internal static void Reset()
    {
        MadeAt.Clear();
        Pending.Clear();
    }

    private static bool RequestsOneOf(EntityManager em, Entity p, HashSet<int> kinds)
        => em.HasBuffer<AttachMapIconsToEntity>(p) &&
           em.GetBuffer<AttachMapIconsToEntity>(p) is { Length: 1 } b &&
           kinds.Contains(b[0].Prefab.GuidHash);

    // One icon attached to the proxy, of one of these kinds.
    private static bool CarriesOneOf(EntityManager em, Entity p, HashSet<int> kinds)
    {
        var attached = Attached(em, p);
        return attached.Count == 1 && Caravans.Has<PrefabGUID>(em, attached[0]) &&
               kinds.Contains(em.GetComponentData<PrefabGUID>(attached[0]).GuidHash);
    }

    // What spawned the proxy: nothing, something gone, a caravan or something else.
    private static Spawner SpawnerOf(EntityManager em, PrefabCollectionSystem prefabs, Entity t)
    {
        if (t == Entity.Null) return Spawner.None;
        if (!em.Exists(t)) return Spawner.Gone;
        return Caravans.IsCaravanEntity(em, prefabs, t) ? Spawner.Caravan : Spawner.Other;
    }

    // What is told about a proxy: whether the mod made it, whether it asks for or
    // carries one of our icons, and what spawned it.
    private static MarkerFacts FactsOf(EntityManager em, PrefabCollectionSystem prefabs, Entity p,
        HashSet<int> kinds)
    {
        var madeAt = MadeAt.ContainsKey(Key(p));
        var wants = !madeAt && (RequestsOneOf(em, p, kinds) || CarriesOneOf(em, p, kinds));
        return new MarkerFacts(madeAt, wants,
            SpawnerOf(em, prefabs, em.GetComponentData<SpawnedBy>(p).Value), false, false, false, false);
    }

    // The icon kinds a proxy of ours may carry: ours and the presets.
    private static HashSet<int> MarkerKinds()
    {
        var kinds = Icons.Ours();
        kinds.UnionWith(Settings.IconPresets.Values);
        return kinds;
    }

    internal static bool IsMine(EntityManager em, PrefabCollectionSystem prefabs, Entity p)
        => IconLogic.Owned(FactsOf(em, prefabs, p, MarkerKinds()));

    // What icon the proxy has, for the log: the one it asks for, else the one attached to it.
    internal static int IconOf(EntityManager em, Entity p)
    {
        if (em.HasBuffer<AttachMapIconsToEntity>(p) && em.GetBuffer<AttachMapIconsToEntity>(p) is { Length: 1 } b)
            return b[0].Prefab.GuidHash;
        var attached = Attached(em, p);
        return attached.Count == 1 && Caravans.Has<PrefabGUID>(em, attached[0])
            ? em.GetComponentData<PrefabGUID>(attached[0]).GuidHash : 0;
    }

    // Putting a proxy where its caravan is; its age restarts.
    internal static void Moved(EntityManager em, Entity p, float3 pos)
    {
        SetPos(em, p, pos);
        MadeAt[Key(p)] = DateTime.UtcNow;
    }

    // Making global the icons attached to proxies made since, once the game has attached them.
    internal static void GlobalizeNewIcons()
    {
        if (DateTime.UtcNow > _pendingUntil || !Settings.GlobalIcons.Value)
        {
            Pending.Clear();
            return;
        }

        var world = Caravans.ServerWorld();
        if (world == null) return;
        var em = world.EntityManager;

        using var entities = Queries.Get(em, "MapIconData+Attach all", true,
            ComponentType.ReadOnly<MapIconData>(), ComponentType.ReadOnly<Attach>()).ToEntityArray(Allocator.Temp);
        foreach (var icon in entities)
        {
            var key = Key(em.GetComponentData<Attach>(icon).Parent);
            if (!Pending.Contains(key)) continue;
            Icons.MakeGlobal(em, icon);
            Pending.Remove(key);
            // Nothing left to look for, so the scan stops here.
            if (Pending.Count == 0) return;
        }
    }

    private static void SetPos(EntityManager em, Entity e, float3 pos)
    {
        if (Caravans.Has<Translation>(em, e))
            em.SetComponentData(e, new Translation { Value = pos });
        if (Caravans.Has<LocalToWorld>(em, e))
            em.SetComponentData(e, new LocalToWorld { Value = float4x4.Translate(pos) });
    }

    // The entities attached to a proxy that still exist.
    private static List<Entity> Attached(EntityManager em, Entity p)
    {
        var list = new List<Entity>();
        if (!em.HasBuffer<AttachedBuffer>(p)) return list;
        var buffer = em.GetBuffer<AttachedBuffer>(p);
        for (var i = 0; i < buffer.Length; i++)
        {
            var e = buffer[i].Entity;
            if (e != Entity.Null && em.Exists(e)) list.Add(e);
        }
        return list;
    }

    private static bool IsDying(Entity e) => Doomed.IsDying(e);

    private static void Kill(EntityManager em, Entity e, DateTime now) => Doomed.Kill(em, e, now);

    // A proxy goes with the icons attached to it; returns how many icons went.
    private static int Destroy(EntityManager em, Entity p, DateTime now, DropWhy why)
    {
        var attached = Attached(em, p);
        foreach (var icon in attached) Kill(em, icon, now);
        MadeAt.Remove(Key(p));
        Pending.Remove(Key(p));
        Kill(em, p, now);
        Dropped++;
        Icons.Count(DroppedBy, why);
        return attached.Count;
    }

    // Icons of our kinds whose parent is gone.
    private static int SweepOrphans(EntityManager em, (int Target, HashSet<int> Own, HashSet<int> Every) kinds,
        DateTime now)
    {
        var swept = 0;
        var orphans = new List<Entity>();
        var query = Queries.Get(em, "MapIconData+Attach+PrefabGUID all", true,
            ComponentType.ReadOnly<MapIconData>(), ComponentType.ReadOnly<Attach>(),
            ComponentType.ReadOnly<PrefabGUID>());
        using (var entities = query.ToEntityArray(Allocator.Temp))
        {
            foreach (var icon in entities)
            {
                if (IsDying(icon)) continue;
                var kind = Icons.KindOf(em.GetComponentData<PrefabGUID>(icon).GuidHash, kinds);
                if (kind == default) continue;
                var parent = em.GetComponentData<Attach>(icon).Parent;
                if (IconLogic.Orphan(kind, parent != Entity.Null && em.Exists(parent))) orphans.Add(icon);
            }
        }

        foreach (var icon in orphans)
        {
            Kill(em, icon, now);
            swept++;
        }
        Orphans += swept;
        return swept;
    }

    public static ValueTuple<int, int, int> Sync(EntityManager em, PrefabCollectionSystem prefabs,
        List<Caravans.Caravan> caravans)
    {
        var now = DateTime.UtcNow;
        Doomed.Prune(em, prefabs, now);

        var iconGuid = Settings.IconGuid;
        var own = new HashSet<int> { iconGuid };
        var kinds = MarkerKinds();
        var wanted = new Dictionary<ValueTuple<int, int>, Caravans.Caravan>();
        foreach (var c in caravans) wanted[Key(c.Target)] = c;

        var covered = new HashSet<ValueTuple<int, int>>();
        // Every proxy still in the world, dying or not, so MadeAt and Pending can forget the rest.
        var standing = new HashSet<ValueTuple<int, int>>();
        var crumbs = new List<ValueTuple<Entity, DropWhy>>();
        var existing = 0;
        var pruned = 0;
        var global = 0;
        var proxies = Queries.Get(em, "PrefabGUID+SpawnedBy+AttachMapIconsToEntity all", true,
            ComponentType.ReadOnly<PrefabGUID>(), ComponentType.ReadOnly<SpawnedBy>(),
            ComponentType.ReadOnly<AttachMapIconsToEntity>());
        using (var entities = proxies.ToEntityArray(Allocator.Temp))
        {
            foreach (var p in entities)
            {
                if (em.GetComponentData<PrefabGUID>(p).GuidHash != ProxyGuid) continue;
                standing.Add(Key(p));
                if (IsDying(p)) continue;
                existing++;

                var f = FactsOf(em, prefabs, p, kinds);
                if (!IconLogic.Owned(f)) continue;

                var sp = em.GetComponentData<SpawnedBy>(p).Value;
                var spKey = Key(sp);
                Caravans.Caravan? caravan = null;
                var caravanLive = f.Spawner == Spawner.Caravan && wanted.TryGetValue(spKey, out caravan);
                var hasIcon = RequestsOneOf(em, p, own) || CarriesOneOf(em, p, own);
                var moved = false;
                if (caravanLive && hasIcon)
                {
                    var age = MadeAt.TryGetValue(Key(p), out var born) ? (TimeSpan?)(now - born) : null;
                    moved = IconLogic.MovedFar(caravan!.Frozen,
                        Caravans.FlatDistance(Caravans.PositionOf(em, p), caravan.Pos), age);
                }
                var (act, why) = IconLogic.ForMarker(f with
                {
                    Wanted = caravanLive, CurrentKind = hasIcon,
                    Moved = moved, Covered = covered.Contains(spKey)
                });
                if (act == IconAct.Keep)
                {
                    covered.Add(spKey);
                    foreach (var a in Attached(em, p)) if (Icons.MakeGlobal(em, a)) global++;
                    continue;
                }
                crumbs.Add((p, why));
            }
        }

        foreach (var key in new List<ValueTuple<int, int>>(MadeAt.Keys))
            if (!standing.Contains(key)) { MadeAt.Remove(key); Pending.Remove(key); }

        foreach (var (proxy, why) in crumbs) pruned += Destroy(em, proxy, now, why);
        pruned += SweepOrphans(em, Icons.Kinds(), now);

        if (!prefabs._PrefabGuidToEntityMap.TryGetValue(new PrefabGUID(ProxyGuid), out var prefab))
        {
            Plugin.Warn($"CarriageTracker: proxy prefab {ProxyGuid} not found, no proxy icons created");
            Live = covered.Count;
            InWorld = existing - crumbs.Count;
            return (0, pruned, global);
        }

        var made = 0;
        foreach (var (key, caravan) in wanted)
        {
            if (covered.Contains(key)) continue;

            var board = em.Instantiate(prefab);
            if (!em.HasBuffer<AttachMapIconsToEntity>(board))
            {
                Kill(em, board, now);
                Plugin.Warn("CarriageTracker: proxy prefab has no AttachMapIconsToEntity, proxy mode can't work");
                break;
            }

            // A position, so the icon is not at the world's origin before the proxy is moved,
            // and the caravan it tracks.
            SetPos(em, board, caravan.Pos);
            if (!Caravans.Has<SpawnedBy>(em, board)) em.AddComponent<SpawnedBy>(board);
            em.SetComponentData(board, new SpawnedBy { Value = caravan.Target });
            // Whatever per-player limit the prefab brings is taken off.
            Icons.Unrestrict(em, board);

            // One icon on the proxy, the configured one, in place of whatever the prefab asked for.
            var attach = em.GetBuffer<AttachMapIconsToEntity>(board);
            attach.Clear();
            attach.Add(new AttachMapIconsToEntity { Prefab = new PrefabGUID(iconGuid) });
            MadeAt[Key(board)] = now;
            if (Settings.GlobalIcons.Value) Pending.Add(Key(board));
            made++;
            Made++;
        }

        if (made > 0 && Settings.GlobalIcons.Value) _pendingUntil = now.AddSeconds(10);
        Live = covered.Count + made;
        InWorld = existing - crumbs.Count + made;
        return (made, pruned, global);
    }
}
