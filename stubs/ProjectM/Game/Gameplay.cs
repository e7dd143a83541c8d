// Stand-in for the game server's own gameplay: patrol spawners that spawn a squad when a player is
// in range, patrols that walk their stops with the squad and the cart, despawn at the end and go
// back to the start; units frozen and put off the map while no player is near; loot containers
// removed at their end time; map marker events; icons standing at their targets.
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace ProjectM.Gameplay.Systems
{
    /// <summary>Positions and players, as the systems below read them.</summary>
    public static class Place
    {
        public static float3 Of(EntityManager em, Entity e) =>
            em.HasComponent<Translation>(e) ? em.GetComponentData<Translation>(e).Value
            : em.HasComponent<LocalToWorld>(e) ? em.GetComponentData<LocalToWorld>(e).Position : float3.zero;

        public static void Set(EntityManager em, Entity e, float3 pos)
        {
            if (em.HasComponent<Translation>(e)) em.SetComponentData(e, new Translation { Value = pos });
            if (em.HasComponent<LocalTransform>(e)) em.SetComponentData(e, new LocalTransform { Position = pos });
            if (em.HasComponent<LocalToWorld>(e)) em.SetComponentData(e, new LocalToWorld { Value = float4x4.Translate(pos) });
        }

        public static float FlatDistance(float3 a, float3 b) => math.distance(new float2(a.x, a.z), new float2(b.x, b.z));

        /// <summary>Where the connected players' characters stand, read once for a frame's checks.</summary>
        public static List<float3> Players(EntityManager em)
        {
            var players = new List<float3>();
            foreach (var ue in em.CreateEntityQuery(ComponentType.ReadOnly<User>()).ToEntityArray(Allocator.Temp))
            {
                var user = em.GetComponentData<User>(ue);
                var character = user.LocalCharacter.GetEntityOnServer();
                if (user.IsConnected && em.Exists(character)) players.Add(Of(em, character));
            }
            return players;
        }

        /// <summary>Whether one of the players stands within the range.</summary>
        public static bool PlayerNear(List<float3> players, float3 pos, float range) => players.Exists(p => FlatDistance(p, pos) <= range);

        /// <summary>Every entity with the components, disabled ones too.</summary>
        public static NativeArray<Entity> AllWith(EntityManager em, params ComponentType[] types)
        {
            var b = new EntityQueryBuilder(Allocator.Temp);
            foreach (var t in types) b = b.AddAll(t);
            b = b.WithOptions(EntityQueryOptions.IncludeDisabledEntities);
            return em.CreateEntityQuery(ref b).ToEntityArray(Allocator.Temp);
        }

        static int _networkIds;
        public static NetworkId NextNetworkId() => new() { Id = ++_networkIds };
    }

    public class PatrolSystem : SystemBase
    {
        const float Speed = 6f;
        const double DespawnDelay = 5;
        static readonly Random Rng = new();
        readonly Dictionary<Entity, double> _despawnAt = new();

        protected override void OnUpdate()
        {
            var em = EntityManager;
            double now = World.Time.ElapsedTime;
            var players = Place.Players(em);
            var carts = Place.AllWith(em, ComponentType.ReadOnly<Script_CarriageData>());
            var query = em.CreateEntityQuery(ComponentType.ReadOnly<GlobalPatrolState>(), ComponentType.ReadOnly<MovePatrolState>(),
                ComponentType.ReadOnly<UnitCompositionSpawner>());
            foreach (var patrol in query.ToEntityArray(Allocator.Temp))
            {
                var sp = em.GetComponentData<UnitCompositionSpawner>(patrol);
                var move = em.GetComponentData<MovePatrolState>(patrol);
                var squad = Squad(em, patrol);
                var source = em.Exists(sp.PositionSource) ? sp.PositionSource : patrol;
                if (sp.SpawnerState == SpawnerState.WaitingForSpawn && now >= sp.RespawnTime
                    && Place.PlayerNear(players, Place.Of(em, source), sp.PlayerRange.y))
                {
                    squad = Spawn(em, World.GetExistingSystemManaged<PrefabCollectionSystem>(), patrol, Place.Of(em, source));
                    sp.SpawnerState = SpawnerState.Spawned;
                    if (move.Status == PatrolMoveStatus.Idle) move.Status = PatrolMoveStatus.WaitingForPath;
                }
                else if (sp.SpawnerState == SpawnerState.Spawned && squad.Count == 0)
                {
                    // The squad was killed: the route stays where it is until the next spawn.
                    sp.SpawnerState = SpawnerState.WaitingForSpawn;
                    sp.RespawnTime = now + RespawnDelay(sp);
                    if (move.Status != PatrolMoveStatus.WaitForDespawn) move.Status = PatrolMoveStatus.Idle;
                }
                if (sp.SpawnerState == SpawnerState.Spawned && move.Status == PatrolMoveStatus.WaitingForPath) move.Status = PatrolMoveStatus.Moving;
                if (move.Status == PatrolMoveStatus.Moving && squad.Exists(em.IsEnabled) && Walk(em, patrol, World.Time.DeltaTime))
                {
                    move.Status = PatrolMoveStatus.WaitForDespawn;
                    sp.SpawnerState = SpawnerState.WaitingForDespawn;
                }
                if (move.Status == PatrolMoveStatus.WaitForDespawn)
                {
                    if (!_despawnAt.TryGetValue(patrol, out var at)) _despawnAt[patrol] = now + DespawnDelay;
                    else if (now >= at)
                    {
                        _despawnAt.Remove(patrol);
                        foreach (var cart in CartsOf(em, carts, squad)) em.DestroyEntity(cart);
                        foreach (var unit in squad) em.DestroyEntity(unit);
                        em.GetBuffer<UnitCompositionActiveUnit>(patrol).Clear();
                        squad.Clear();
                        BackToStart(em, patrol);
                        move.Status = PatrolMoveStatus.Idle;
                        sp.SpawnerState = SpawnerState.WaitingForSpawn;
                        sp.RespawnTime = now + RespawnDelay(sp);
                    }
                }
                em.SetComponentData(patrol, sp);
                em.SetComponentData(patrol, move);
                Follow(em, patrol, squad, carts);
            }
        }

        static double RespawnDelay(UnitCompositionSpawner sp) =>
            (sp.MinRespawnTime + Rng.NextDouble() * (sp.MaxRespawnTime - sp.MinRespawnTime)) * sp.RespawnTimeModifier;

        /// <summary>The living units of the patrol's squad; the dead leave its list.</summary>
        static List<Entity> Squad(EntityManager em, Entity patrol)
        {
            var active = em.GetBuffer<UnitCompositionActiveUnit>(patrol);
            for (int i = active.Length - 1; i >= 0; i--)
                if (!em.Exists(active[i].UnitEntity)) active.RemoveAt(i);
            var squad = new List<Entity>();
            for (int i = 0; i < active.Length; i++) squad.Add(active[i].UnitEntity);
            return squad;
        }

        /// <summary>Of the carts of the frame, those whose horse is in the squad.</summary>
        static List<Entity> CartsOf(EntityManager em, NativeArray<Entity> all, List<Entity> squad)
        {
            var carts = new List<Entity>();
            foreach (var cart in all)
                if (em.Exists(cart) && squad.Contains(em.GetComponentData<Script_CarriageData>(cart).Horse.GetEntityOnServer())) carts.Add(cart);
            return carts;
        }

        static float3 Offset(int i) =>
            i == 0 ? float3.zero : new float3(MathF.Cos(i * 1.2566f) * 5f, 0, MathF.Sin(i * 1.2566f) * 5f);

        /// <summary>One group of the composition, at the position; a carriage horse brings its cart.</summary>
        internal static List<Entity> Spawn(EntityManager em, PrefabCollectionSystem prefabs, Entity patrol, float3 pos)
        {
            var groups = em.GetBuffer<UnitCompositionGroupEntry>(patrol);
            var entries = em.GetBuffer<UnitCompositionGroupUnitEntry>(patrol);
            var group = groups[Rng.Next(groups.Length)];
            var squad = new List<Entity>();
            for (int i = group.UnitsStartIndex; i < group.UnitsStartIndex + group.UnitsCount; i++)
            {
                if (!prefabs._PrefabGuidToEntityMap.TryGetValue(entries[i].Unit, out var prefab)) continue;
                var unit = em.Instantiate(prefab);
                Place.Set(em, unit, pos + Offset(squad.Count));
                em.SetComponentData(unit, Place.NextNetworkId());
                em.AddComponentData(unit, new SpawnedBy { Value = patrol });
                em.GetBuffer<UnitCompositionActiveUnit>(patrol).Add(new UnitCompositionActiveUnit { UnitEntity = unit });
                squad.Add(unit);
                if (prefabs._PrefabLookupMap.TryGetName(entries[i].Unit, out var name) && name.StartsWith(GameContent.HorsePrefix)
                    && prefabs.TryFind(GameContent.CartPrefix + name.Substring(GameContent.HorsePrefix.Length), out _, out var cartPrefab))
                {
                    var cart = em.Instantiate(cartPrefab);
                    Place.Set(em, cart, pos + GameContent.CartBehind);
                    em.SetComponentData(cart, Place.NextNetworkId());
                    em.SetComponentData(cart, new Script_CarriageData { Horse = unit });
                }
            }
            return squad;
        }

        /// <summary>A step towards the current stop; true when the last stop of a route that ends is reached.</summary>
        static bool Walk(EntityManager em, Entity patrol, float dt)
        {
            var stops = em.GetBuffer<PatrolBusStopNode>(patrol);
            var gp = em.GetComponentData<GlobalPatrolState>(patrol);
            var pos = Place.Of(em, patrol);
            var target = stops[gp.CurrentBusStopIndex].Position;
            float dist = math.length(target - pos);
            float step = Speed * dt;
            if (dist > step)
            {
                Place.Set(em, patrol, pos + (target - pos) * (step / dist));
                return false;
            }
            Place.Set(em, patrol, target);
            bool last = gp.CurrentBusStopIndex == stops.Length - 1;
            if (last && gp.PatrolType != PatrolType.Looping) return true;
            gp.CurrentBusStopIndex = gp.TargetBusStopIndex = last ? 0 : gp.CurrentBusStopIndex + 1;
            em.SetComponentData(patrol, gp);
            return false;
        }

        static void BackToStart(EntityManager em, Entity patrol)
        {
            var gp = em.GetComponentData<GlobalPatrolState>(patrol);
            gp.CurrentBusStopIndex = gp.TargetBusStopIndex = gp.StartBusStopIndex;
            em.SetComponentData(patrol, gp);
            Place.Set(em, patrol, em.GetBuffer<PatrolBusStopNode>(patrol)[gp.StartBusStopIndex].Position);
        }

        /// <summary>The awake units keep their places around the patrol, each cart behind its horse.</summary>
        static void Follow(EntityManager em, Entity patrol, List<Entity> squad, NativeArray<Entity> carts)
        {
            var pos = Place.Of(em, patrol);
            for (int i = 0; i < squad.Count; i++)
                if (em.IsEnabled(squad[i])) Place.Set(em, squad[i], pos + Offset(i));
            foreach (var cart in CartsOf(em, carts, squad))
            {
                var horse = em.GetComponentData<Script_CarriageData>(cart).Horse.GetEntityOnServer();
                if (em.IsEnabled(cart) && em.IsEnabled(horse)) Place.Set(em, cart, Place.Of(em, horse) + GameContent.CartBehind);
            }
        }
    }

    /// <summary>Units, carts and patrols marked for it freeze a few seconds after the last player went away.</summary>
    public class FreezeSystem : SystemBase
    {
        const float Range = 150f;
        const double Grace = 3;
        static readonly float3 OffMap = new(0, 0, 10000);
        readonly Dictionary<Entity, double> _aloneSince = new();

        protected override void OnUpdate()
        {
            var em = EntityManager;
            double now = World.Time.ElapsedTime;
            var players = Place.Players(em);
            foreach (var e in Place.AllWith(em, ComponentType.ReadOnly<DisableWhenNoPlayersInRange>()))
            {
                bool frozen = em.HasComponent<DisabledDueToNoPlayersInRange>(e);
                var parked = frozen ? em.GetComponentData<DisabledDueToNoPlayersInRange>(e) : default;
                var pos = parked.Parked ? parked.ParkedFrom : Place.Of(em, e);
                if (Place.PlayerNear(players, pos, Range))
                {
                    _aloneSince.Remove(e);
                    if (!frozen) continue;
                    if (parked.Parked) Place.Set(em, e, parked.ParkedFrom);
                    em.RemoveComponent<DisabledDueToNoPlayersInRange>(e);
                    em.SetEnabled(e, true);
                }
                else if (!frozen)
                {
                    if (!_aloneSince.TryGetValue(e, out var since)) _aloneSince[e] = now;
                    else if (now - since >= Grace)
                    {
                        _aloneSince.Remove(e);
                        // A patrol stands still where it is; what walks with it is put away off the map.
                        bool park = !em.HasComponent<GlobalPatrolState>(e);
                        em.AddComponentData(e, new DisabledDueToNoPlayersInRange { ParkedFrom = pos, Parked = park });
                        if (park) Place.Set(em, e, pos + OffMap);
                        em.SetEnabled(e, false);
                    }
                }
            }
        }
    }

    /// <summary>Entities with an end time go once the server time reaches it, with their inventory.</summary>
    public class DestroyAfterDurationSystem : SystemBase
    {
        protected override void OnUpdate()
        {
            var em = EntityManager;
            double now = World.Time.ElapsedTime;
            foreach (var e in em.CreateEntityQuery(ComponentType.ReadOnly<DestroyAfterDuration>()).ToEntityArray(Allocator.Temp))
            {
                if (now < em.GetComponentData<DestroyAfterDuration>(e).EndTime) continue;
                if (InventoryUtilities.TryGetInventoryEntity(em, e, out var inventory)) em.DestroyEntity(inventory);
                em.DestroyEntity(e);
            }
        }
    }

    /// <summary>A player's map marker event sets that player's marker, printed, and goes.</summary>
    public class MapMarkerEventSystem : SystemBase
    {
        protected override void OnUpdate()
        {
            var em = EntityManager;
            var query = em.CreateEntityQuery(ComponentType.ReadOnly<SetMapMarkerEvent>(), ComponentType.ReadOnly<FromCharacter>(),
                ComponentType.ReadOnly<ReceiveNetworkEventTag>());
            foreach (var e in query.ToEntityArray(Allocator.Temp))
            {
                var from = em.GetComponentData<FromCharacter>(e);
                var at = em.GetComponentData<SetMapMarkerEvent>(e).Position;
                var name = em.HasComponent<User>(from.User) ? em.GetComponentData<User>(from.User).CharacterName.ToString() : "?";
                Console.WriteLine($"[map] {name}: marker at ({Math.Round(at.x)}, {Math.Round(at.y)})");
                em.DestroyEntity(e);
            }
        }
    }

    /// <summary>An icon with a target stands where its target is.</summary>
    public class MapIconTargetSystem : SystemBase
    {
        protected override void OnUpdate()
        {
            var em = EntityManager;
            foreach (var icon in em.CreateEntityQuery(ComponentType.ReadOnly<MapIconTargetEntity>()).ToEntityArray(Allocator.Temp))
            {
                var target = em.GetComponentData<MapIconTargetEntity>(icon).TargetEntity.GetEntityOnServer();
                if (em.Exists(target)) Place.Set(em, icon, Place.Of(em, target));
            }
        }
    }
}
