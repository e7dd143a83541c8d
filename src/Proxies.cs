/*
 * Keeps exactly one invisible map marker on each tracked caravan and cleans up the rest. Each
 * frame, Sync first prunes the Doomed list. It then checks every entity of the proxy prefab
 * against one keep-or-drop rule and forgets bookkeeping for proxies the world no longer holds.
 * Next it destroys the rejects, sweeps orphaned icons of our kinds, and instantiates a proxy for
 * every caravan left uncovered. New proxies wait in a pending set for up to ten seconds, and
 * MapIconSpawnPatch globalizes their icons just before the game's icon system runs. All
 * bookkeeping lives per server world through WorldState, keyed by entity index and version.
 */
using System;
using System.Collections.Generic;
using ProjectM;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace CarriageTracker;

// The proxies: one invisible map marker per active caravan, parked on it. Lose the proxy
// and the next Sync just draws a new one.
internal static class Proxies {
    // The prefab every proxy is instantiated from.
    internal const int ProxyGuid = 636813227;

    // Diagnostics only.
    internal static long Made, Dropped, Orphans;
    internal static int Live, InWorld;

    /// <summary>
    /// Keys include the Version, so a recycled index with a new version is a different key, and an
    /// old entry never matches a newer entity.
    /// </summary>
    static (int, int) Key(Entity e) => (e.Index, e.Version);

    private sealed class State {
        /// <summary>
        /// An entry here is what makes a proxy "Mine", and its timestamp feeds the age passed to
        /// IconLogic.MovedFar.
        /// </summary>
        public readonly Dictionary<(int, int), DateTime> MadeAt = []; // when the mod made or last moved it
        public readonly HashSet<(int, int)> Pending = [];             // made but not yet globalized
        /// <summary>
        /// The deadline after which GlobalizeNewIcons drops every pending proxy; Sync sets it ten
        /// seconds after making any.
        /// </summary>
        public DateTime PendingUntil;
        public readonly HashSet<(int, int)> ByHand = [];              // moved by hand (Moved)
    }

    // The mod's whole picture of its entities is kept per server world, so several worlds don't overwrite each other.
    private static State S => WorldState.Of<State>();
    private static Dictionary<(int, int), DateTime> MadeAt => S.MadeAt;
    private static HashSet<(int, int)> Pending => S.Pending;
    private static DateTime _pendingUntil { get => S.PendingUntil; set => S.PendingUntil = value; }

    internal static bool HasPending => Pending.Count > 0;

    /// <summary>
    /// True only when the buffer holds exactly one entry and that entry's hash is in kinds; an
    /// empty buffer or one with two entries counts as not requesting.
    /// </summary>
    static bool RequestsOneOf(EntityManager em, Entity p, HashSet<int> kinds) =>
        em.HasBuffer<AttachMapIconsToEntity>(p) && em.GetBuffer<AttachMapIconsToEntity>(p) is var buf
        && buf.Length == 1 && kinds.Contains(buf[0].Prefab.GuidHash);

    /// <summary>
    /// The list pattern [var c] matches only when exactly one live child is attached; zero or
    /// several children give false.
    /// </summary>
    static bool CarriesOneOf(EntityManager em, Entity p, HashSet<int> kinds) =>
        Attached(em, p) is [var c] && Caravans.Has<PrefabGUID>(em, c)
        && kinds.Contains(em.GetComponentData<PrefabGUID>(c).GuidHash);

    /// <summary>
    /// Four outcomes: a Null spawner gives None, a spawner no longer in the world gives Gone, a
    /// caravan gives Caravan, and anything else gives Other.
    /// </summary>
    static Spawner SpawnerOf(EntityManager em, PrefabCollectionSystem prefabs, Entity t) {
        if (t == Entity.Null) return Spawner.None;
        if (!em.Exists(t)) return Spawner.Gone;
        return Caravans.IsCaravanEntity(em, prefabs, t) ? Spawner.Caravan : Spawner.Other;
    }

    /// <summary>
    /// Expects p to carry SpawnedBy, which Sync's query guarantees. An entity missing from MadeAt
    /// is still recognised as Foreign by the icon kind it requests or carries.
    /// </summary>
    static MarkerFacts FactsOf(EntityManager em, PrefabCollectionSystem prefabs, Entity p,
        HashSet<int> kinds) =>
        new(
            MadeHere: MadeAt.ContainsKey(Key(p)),
            // Not made by us, but requesting or carrying one of our kinds.
            OneOfOurs: !MadeAt.ContainsKey(Key(p)) && (RequestsOneOf(em, p, kinds) || CarriesOneOf(em, p, kinds)),
            SpawnerOf(em, prefabs, em.GetComponentData<SpawnedBy>(p).Value),
            // filled in by Sync
            Covered: false, Wanted: false, CurrentKind: false, Moved: false);

    /// <summary>
    /// The union of our current icon kinds and every preset, used to decide ownership.
    /// </summary>
    static HashSet<int> MarkerKinds() {
        HashSet<int> s = Icons.Ours();
        s.UnionWith(Settings.IconPresets.Values); // every preset, so switching the setting sweeps the old kind
        return s;
    }

    // Whether p is one of our proxies, by any of our kinds.
    internal static bool IsMine(EntityManager em, PrefabCollectionSystem prefabs, Entity p) =>
        IconLogic.Owned(FactsOf(em, prefabs, p, MarkerKinds()));

    // The icon a proxy requests: its own buffer first, then a single carried child's prefab.
    internal static int IconOf(EntityManager em, Entity p) {
        // The requested kind wins; a proxy that neither requests exactly one icon nor carries
        // exactly one prefab-bearing child yields 0.
        if (em.HasBuffer<AttachMapIconsToEntity>(p)) {
            DynamicBuffer<AttachMapIconsToEntity> b = em.GetBuffer<AttachMapIconsToEntity>(p);
            if (b.Length == 1) return b[0].Prefab.GuidHash;
        }
        List<Entity> att = Attached(em, p);
        return att.Count == 1 && Caravans.Has<PrefabGUID>(em, att[0])
            ? em.GetComponentData<PrefabGUID>(att[0]).GuidHash : 0;
    }

    internal static void Moved(EntityManager em, Entity p, float3 pos) {
        SetPos(em, p, pos);
        // Resets the age and records the manual move; Sync passes both to IconLogic.MovedFar when
        // judging whether the proxy has wandered.
        MadeAt[Key(p)] = DateTime.UtcNow;
        S.ByHand.Add(Key(p));
    }

    // Runs before MapIconSpawnSystem updates while proxies are waiting (MapIconSpawnPatch)
    // and makes the icons attached to our pending proxies global.
    // Only our own proxies are in the pending set.
    internal static void GlobalizeNewIcons() {
        // An expired deadline or global icons being off empties the set, so the patch stops
        // calling here no more than ten seconds after the last proxy was made.
        if (DateTime.UtcNow > _pendingUntil || !Settings.GlobalIcons.Value) {
            Pending.Clear();
            return;
        }
        World w = Caravans.ServerWorld();
        // Without a server world the pending set is left intact, so the next frame tries again.
        if (w == null) return;
        EntityManager em = w.EntityManager;
        EntityQuery q = Queries.Get(em, "MapIconData+Attach all", true, Ct<MapIconData>.RO, Ct<Attach>.RO);
        using NativeArray<Entity> icons = q.ToEntityArray(Allocator.Temp);
        foreach (Entity icon in icons) {
            // Pending holds proxy keys, so an icon is matched through its Attach parent.
            if (!Pending.Contains(Key(em.GetComponentData<Attach>(icon).Parent))) continue;
            Icons.MakeGlobal(em, icon);
            // Only the first icon found for each proxy is globalized here; any further icons are
            // handled by Sync's Keep branch on a later frame.
            Pending.Remove(Key(em.GetComponentData<Attach>(icon).Parent));
            if (Pending.Count == 0) break; // nothing left to wait for
        }
    }

    // Moves an entity on the server: its Translation and LocalToWorld, where it has them.
    static void SetPos(EntityManager em, Entity e, float3 pos) {
        if (Caravans.Has<Translation>(em, e)) em.SetComponentData(e, new Translation { Value = pos });
        // LocalToWorld becomes a pure translation, so any rotation or scale it held is replaced.
        if (Caravans.Has<LocalToWorld>(em, e)) em.SetComponentData(e, new LocalToWorld { Value = float4x4.Translate(pos) });
    }

    static List<Entity> Attached(EntityManager em, Entity parent) {
        List<Entity> result = [];
        if (!em.HasBuffer<AttachedBuffer>(parent)) return result;
        DynamicBuffer<AttachedBuffer> buf = em.GetBuffer<AttachedBuffer>(parent);
        for (int i = 0; i < buf.Length; i++) {
            Entity e = buf[i].Entity;
            // Null and destroyed entries are dropped, so the count reflects only live children.
            if (e != Entity.Null && em.Exists(e)) result.Add(e);
        }
        return result;
    }

    static bool IsDying(Entity e) => Doomed.IsDying(e);

    // Destroying is not immediate; Doomed keeps the entity on its list until the world no longer has it.
    static void Kill(EntityManager em, Entity e, DateTime now) => Doomed.Kill(em, e, now);

    // The proxy and its attached icons, also out of our own bookkeeping.
    // Returns how many attached icons went with it.
    static int Destroy(EntityManager em, Entity p, DateTime now, DropWhy why)
    {
        // Children are collected and queued before the proxy itself, while its attached buffer can
        // still be read.
        List<Entity> att = Attached(em, p);
        foreach (Entity e in att) Kill(em, e, now);
        MadeAt.Remove(Key(p));
        Pending.Remove(Key(p));
        S.ByHand.Remove(Key(p));
        Kill(em, p, now);
        Dropped++;
        Icons.Count(DroppedBy, why);
        // The return value counts attached icons only, not the proxy; Sync adds it to its removed
        // total.
        return att.Count;
    }

    // Icons of our kinds that the rule calls orphans, judged by whether their parent still exists.
    static int SweepOrphans(EntityManager em, (int, HashSet<int>, HashSet<int>) kinds, DateTime now) {
        int n = 0;
        EntityQuery q = Queries.Get(em, "MapIconData+Attach+PrefabGUID all", true,
            Ct<MapIconData>.RO, Ct<Attach>.RO, Ct<PrefabGUID>.RO);
        using NativeArray<Entity> icons = q.ToEntityArray(Allocator.Temp);
        var doomed = new List<Entity>();
        foreach (Entity e in icons) {
            if (IsDying(e)) continue; // already queued; it must not be counted or queued twice
            IconKind kind = Icons.KindOf(em.GetComponentData<PrefabGUID>(e).GuidHash, kinds);
            if (kind == IconKind.Other) continue;
            Entity parent = em.GetComponentData<Attach>(e).Parent;
            // A Null or vanished parent counts as gone; IconLogic.Orphan then decides, per kind,
            // whether that makes the icon an orphan.
            if (IconLogic.Orphan(kind, parent != Entity.Null && em.Exists(parent))) doomed.Add(e);
        }
        foreach (Entity e in doomed) { Kill(em, e, now); n++; }
        Orphans += n;
        return n;
    }

    // ===== the proxy sync: one proxy per active caravan =====

    /// <returns>(proxies made, items removed, icons globalized)</returns>
    public static (int, int, int) Sync(EntityManager em, PrefabCollectionSystem prefabs, List<Caravans.Caravan> caravans) {
        // One timestamp serves the whole pass, so every MadeAt, Doomed and deadline value set here
        // agrees.
        DateTime now = DateTime.UtcNow;
        // Pruning first removes vanished entities from Doomed before the IsDying checks below rely
        // on it.
        Doomed.Prune(em, prefabs, now);
        int iconGuid = Settings.IconGuid;
        // The kind a proxy must request now, and every kind that marks a proxy as ours.
        HashSet<int> wanted = [iconGuid];
        HashSet<int> mineKinds = MarkerKinds();

        var byTarget = new Dictionary<(int, int), Caravans.Caravan>();
        // If two caravans share a target key, the later one in the list replaces the earlier.
        foreach (Caravans.Caravan c in caravans) byTarget[Key(c.Target)] = c;
        // covered lists caravans that already kept a proxy during this pass; seen lists every
        // proxy-prefab entity found, dying ones included.
        var covered = new HashSet<(int, int)>();
        var seen = new HashSet<(int, int)>();
        var doomed = new List<(Entity, DropWhy)>();
        int made = 0, removed = 0, setGlobal = 0, live = 0;

        EntityQuery q = Queries.Get(em, "PrefabGUID+SpawnedBy+AttachMapIconsToEntity all", true,
            Ct<PrefabGUID>.RO, Ct<SpawnedBy>.RO, Ct<AttachMapIconsToEntity>.RO);
        using (NativeArray<Entity> proxies = q.ToEntityArray(Allocator.Temp))
        foreach (Entity p in proxies) {
            // Other entities sharing these components are skipped unless they are instances of the
            // proxy prefab.
            if (em.GetComponentData<PrefabGUID>(p).GuidHash != ProxyGuid) continue;
            seen.Add(Key(p));
            // A dying proxy is still added to seen but not counted as live, and the keep-or-drop
            // rule is not applied to it again.
            if (IsDying(p)) continue; // the game's bookkeeping still names it; the sweep finishes it
            live++;

            // One rule decides what happens to a proxy of ours: kept only when its spawner is a
            // caravan we track, it requests the current kind, it has not wandered off its caravan
            // and no other proxy already covers that caravan.
            MarkerFacts facts = FactsOf(em, prefabs, p, mineKinds);
            if (IconLogic.Owned(facts)) {
                Entity s = em.GetComponentData<SpawnedBy>(p).Value;
                (int, int) sk = (s.Index, s.Version);
                Caravans.Caravan c = null;
                // c is set only when this is true; the MovedFar check below runs only in that
                // case, so c is never null there.
                bool caravanLive = facts.Spawner == Spawner.Caravan && byTarget.TryGetValue(sk, out c);
                bool currentKind = RequestsOneOf(em, p, wanted) || CarriesOneOf(em, p, wanted);
                bool movedFar = false;
                if (caravanLive && currentKind) {
                    // Age is null for a proxy absent from MadeAt, such as a foreign one.
                    TimeSpan? age = MadeAt.TryGetValue(Key(p), out DateTime madeAt) ? now - madeAt : null;
                    movedFar = IconLogic.MovedFar(c.Frozen, Caravans.FlatDistance(Caravans.PositionOf(em, p), c.Pos), age,
                        S.ByHand.Contains(Key(p)));
                }
                (IconAct act, DropWhy why) = IconLogic.ForMarker(facts with {
                    Wanted = caravanLive, CurrentKind = currentKind,
                    Moved = movedFar, Covered = covered.Contains(sk),
                });
                if (act == IconAct.Keep) {
                    covered.Add(sk);
                    // A kept proxy's icons are re-globalized every frame; only those MakeGlobal
                    // reports as changed are counted.
                    foreach (Entity e in Attached(em, p)) if (Icons.MakeGlobal(em, e)) setGlobal++;
                    continue;
                }
                doomed.Add((p, why));
            }
        }

        // The proxies the game deleted, then each caravan without one gets a fresh one.
        foreach (var k in new List<(int, int)>(MadeAt.Keys)) if (!seen.Contains(k)) {
            MadeAt.Remove(k);
            Pending.Remove(k);
            S.ByHand.Remove(k);
        }

        // Destruction waits until the scan is finished.
        foreach ((Entity p, DropWhy why) in doomed) removed += Destroy(em, p, now, why);
        removed += SweepOrphans(em, Icons.Kinds(), now);

        // Without the prefab, nothing can be made, but the removals above have already happened
        // and the stats are still set.
        if (!prefabs._PrefabGuidToEntityMap.TryGetValue(new PrefabGUID(ProxyGuid), out Entity proto)) {
            Plugin.Warn($"CarriageTracker: proxy prefab {ProxyGuid} not found, no proxy icons created");
            (Live, InWorld) = (covered.Count, live - doomed.Count);
            return (0, removed, setGlobal);
        }

        foreach (var kv in byTarget) if (!covered.Contains(kv.Key)) {
            Caravans.Caravan c = kv.Value;
            // The prefab's AttachMapIconsToEntity buffer is what makes the game spawn the marker,
            // so a clone without one is discarded at once.
            Entity p = em.Instantiate(proto);
            if (!em.HasBuffer<AttachMapIconsToEntity>(p)) {
                Kill(em, p, now);
                Plugin.Warn("CarriageTracker: proxy prefab has no AttachMapIconsToEntity, proxy mode can't work");
                // Stopping leaves the remaining caravans uncovered for this frame.
                break; // the next frame retries
            }
            SetPos(em, p, c.Pos);
            // SpawnedBy is added when the prefab lacks it, because Sync's query and the Owned rule
            // both depend on it to recognise the proxy next frame.
            if (!Caravans.Has<SpawnedBy>(em, p)) em.AddComponent(p, Ct<SpawnedBy>.RW);
            em.SetComponentData(p, new SpawnedBy { Value = c.Target });
            Icons.Unrestrict(em, p);
            DynamicBuffer<AttachMapIconsToEntity> icons = em.GetBuffer<AttachMapIconsToEntity>(p);
            // Clearing first leaves exactly one entry, which RequestsOneOf needs to see the proxy
            // as requesting the current kind.
            icons.Clear();
            icons.Add(new AttachMapIconsToEntity { Prefab = new PrefabGUID(iconGuid) });
            // This entry is what makes the proxy count as Mine on the next pass.
            MadeAt[Key(p)] = now;
            if (Settings.GlobalIcons.Value) Pending.Add(Key(p)); // globalize the moment the game creates it
            made++;
            Made++;
        }

        // The deadline moves only when something was made. A proxy made at time t is waited on
        // until t plus ten seconds, and then dropped from Pending.
        if (made > 0 && Settings.GlobalIcons.Value) _pendingUntil = now.AddSeconds(10); // wait up to 10s for the game to spawn the icons
        // Caravans that kept a proxy plus the proxies just made.
        Live = covered.Count + made;
        InWorld = live - doomed.Count + made;
        return (made, removed, setGlobal);
    }

    /// <summary>
    /// Tallies of dropped proxies per DropWhy, filled through Icons.Count in Destroy.
    /// </summary>
    internal static readonly Dictionary<DropWhy, long> DroppedBy = [];
}

// Destroying an entity is not immediate, and one destroy is not proof that it goes. So an
// entity that is meant to go stays on a list until the world says it is gone: once it is due
// it is destroyed a second time, and what is still there after that is given up on —
// counted in the memory line, never called a success.
internal static class Doomed {
    /// <summary>
    /// These counters are static totals shared by all worlds, unlike the per-world queue.
    /// </summary>
    internal static long Retries, GaveUp;

    /// <summary>
    /// Since records the first kill and is never reset; Retried and GivenUp mark steps already
    /// taken, and both are handed to DoomLogic.Step.
    /// </summary>
    private sealed class Entry { public Entity E; public DateTime Since; public bool Retried, GivenUp; }
    private sealed class State { public readonly Dictionary<(int, int), Entry> Queued = []; }
    private static Dictionary<(int, int), Entry> Queued => WorldState.Of<State>().Queued;

    static (int, int) Key(Entity e) => (e.Index, e.Version);

    public static bool IsDying(Entity e) => Queued.ContainsKey(Key(e));

    public static void Kill(EntityManager em, Entity e, DateTime now) {
        // Null, vanished or already-queued entities are ignored, so a second Kill never resets
        // Since.
        if (e == Entity.Null || !em.Exists(e) || IsDying(e)) return;
        DestroyUtility.Destroy(em, e, default);
        Queued[Key(e)] = new Entry { E = e, Since = now };
    }

    // (being removed, already late, given up) — for the memory line only.
    public static (int, int, int) Counts(DateTime now) {
        int late = 0, gave = 0;
        // Late counts every entry at or past DoomLogic.Stuck, given-up ones included.
        foreach (Entry en in Queued.Values) { if (now - en.Since >= DoomLogic.Stuck) late++; if (en.GivenUp) gave++; }
        return (Queued.Count, late, gave);
    }

    // Called once a frame (Sync). Gone -> off the list; due -> decided by DoomLogic; everything
    // given up on gets one line in the log, grouped by what it was.
    public static void Prune(EntityManager em, PrefabCollectionSystem prefabs, DateTime now) {
        Dictionary<string, int> gave = null;
        // Iterates a copy of the keys because vanished entries are removed during the loop.
        foreach ((int i, int v) in new List<(int, int)>(Queued.Keys)) {
            Entry e = Queued[(i, v)];
            // Given-up entries stay on the list until the world finally drops them, so IsDying
            // keeps them out of Sync's sweeps.
            if (!em.Exists(e.E)) { Queued.Remove((i, v)); continue; }
            switch (DoomLogic.Step(now - e.Since, e.Retried, e.GivenUp)) {
                case DoomStep.Retry:
                    e.Retried = true;
                    Retries++;
                    // A failed second destroy is only traced; the entry stays, and DoomLogic
                    // decides its next step.
                    try { DestroyUtility.Destroy(em, e.E); } catch (Exception ex) {
                        Plugin.Trace($"CarriageTracker: second destroy of {e.E.Index}:{e.E.Version} failed: {ex.Message}");
                    }
                    break;
                case DoomStep.GiveUp:
                    e.GivenUp = true;
                    GaveUp++;
                    // The prefab's name is used when it can be found, otherwise "object".
                    string name = Caravans.Has<PrefabGUID>(em, e.E)
                        && prefabs._PrefabLookupMap.TryGetName(em.GetComponentData<PrefabGUID>(e.E), out string nm)
                        ? nm : "object";
                    gave ??= [];
                    // For example, three given-up entries sharing one prefab name appear in the
                    // warning as "name x3".
                    gave[name] = gave.TryGetValue(name, out int c) ? c + 1 : 1;
                    break;
            }
        }
        // No warning is written when nothing was given up during this call.
        if (gave == null) return;
        var parts = new List<string>();
        int total = 0;
        foreach (var kv in gave) { parts.Add($"{kv.Key} x{kv.Value}"); total += kv.Value; }
        Plugin.Warn($"CarriageTracker: {total} objects the mod destroyed are still in the world {DoomLogic.GiveUpAfter.TotalMinutes} min later, " +
            $"also after a second try: {string.Join(", ", parts)}. They are left alone and counted in the memory line as given up.");
    }
}
