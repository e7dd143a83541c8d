// Stand-in for the game's dedicated server: it makes the world "Server" with its systems and its
// content in the plainest form (prefabs by name, the carriage routes and a few other patrols), and
// does what players do: join, leave, walk, drink a V Blood, rob a cart, take loot.
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace ProjectM
{
    /// <summary>The world's content: prefab names, GUIDs and the routes.</summary>
    public static class GameContent
    {
        public const string HorsePrefix = "CHAR_CarriageHorse_";
        public const string CartPrefix = "CHAR_Carriage_";
        public const string ContainerPrefix = "TM_CarriageContainer_";
        public static readonly float3 CartBehind = new(0, 0, -4);

        /// <summary>The map icons; the first three GUIDs are the ones the mod names.</summary>
        static readonly (string Name, int Guid)[] Icons =
        {
            ("MapIcon_Trader", -360752412), ("MapIcon_Unknown", -1443504104), ("MapIcon_VBlood", 139106998),
            ("MapIcon_Waygate", 0), ("MapIcon_Castle", 0), ("MapIcon_Resource", 0),
        };

        public const int ProxyGuid = 636813227;

        static readonly (string Name, int Level)[] VBloods =
        {
            ("CHAR_Forest_Wolf_VBlood", 16), ("CHAR_Bandit_Foreman_VBlood", 20), ("CHAR_Bandit_Tourok_VBlood", 37),
            ("CHAR_Villager_Tailor_VBlood", 40), ("CHAR_Militia_Leader_VBlood", 58), ("CHAR_Gloomrot_Iva_VBlood", 60),
            ("CHAR_ChurchOfLight_Overseer_VBlood", 66), ("CHAR_Vampire_Dracula_VBlood", 91),
        };

        /// <summary>Each region's guards, their level and what its carts carry.</summary>
        static readonly Dictionary<string, (string Guard, int Level, string Loot)> Regions = new()
        {
            ["Bandit"] = ("CHAR_Bandit_Guard", 26, "Item_Ingredient_Copper"),
            ["Militia"] = ("CHAR_Militia_Guard", 48, "Item_Ingredient_Iron"),
            ["Church"] = ("CHAR_ChurchOfLight_Guard", 70, "Item_Ingredient_Silver"),
            ["Blackfang"] = ("CHAR_Blackfang_Guard", 72, "Item_Ingredient_Venom"),
        };

        /// <summary>The carriage routes: key and first stop; the stops lead towards the middle of the map.</summary>
        static readonly (string Key, float X, float Z)[] Routes =
        {
            ("BanditAnimal", -2600, -2400), ("BanditCopper", -1800, -2600), ("BanditPlank", -2600, -1400),
            ("BanditPrisoners", -1400, -1800), ("BanditSulfur", -2200, -800), ("BlackfangBastion", -2600, 1800),
            ("BlackfangSouth", -1800, 1400), ("ChuchGrape", 1600, 1600), ("ChuchSilver", 2400, 1200),
            ("ChurchLegion", 600, 2200), ("ChurchMutants", 2600, 2600), ("MilitiaCotton", -600, 1000),
            ("MilitiaCotton", 1400, 800), ("MilitiaIron", 400, -1200), ("MilitiaQuartz", 1800, -600),
        };

        const int Stops = 7;
        const float StopSpacing = 150;

        public static int GuidOf(string name)
        {
            // FNV-1a of the name: the same GUID on every start.
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return (int)h;
        }

        public static string LootOf(string key) => Regions[Region(key)].Loot;

        static string Region(string key) =>
            key.StartsWith("Bandit") ? "Bandit" : key.StartsWith("Militia") || key == "ChurchLegion" ? "Militia"
            : key.StartsWith("Blackfang") ? "Blackfang" : "Church";

        static ComponentType RW<T>() => ComponentType.ReadWrite<T>();

        static readonly ComponentType[] Unit =
        {
            RW<NetworkId>(), RW<UnitLevel>(), RW<Translation>(), RW<LocalToWorld>(), RW<DisableWhenNoPlayersInRange>(),
            RW<Team>(), RW<TeamReference>(), RW<FactionReference>(), RW<DropTableBuffer>(),
        };

        static Entity UnitPrefab(EntityManager em, PrefabCollectionSystem prefabs, string name, int level, int team)
        {
            var e = prefabs.Register(name, GuidOf(name), Unit);
            em.SetComponentData(e, new UnitLevel { Level = new ModifiableInt { _Value = level } });
            em.SetComponentData(e, new Team { Value = team });
            em.SetComponentData(e, new TeamReference { Value = team });
            em.SetComponentData(e, new FactionReference { FactionGuid = new PrefabGUID(GuidOf("Faction_" + team)) });
            em.GetBuffer<DropTableBuffer>(e).Add(new DropTableBuffer { DropTableGuid = new PrefabGUID(GuidOf("DropTable_" + name)) });
            return e;
        }

        /// <summary>Makes every prefab and every patrol of the world.</summary>
        public static void Build(World world)
        {
            var em = world.EntityManager;
            var prefabs = world.GetExistingSystemManaged<PrefabCollectionSystem>();

            foreach (var (name, guid) in Icons)
            {
                var icon = prefabs.Register(name, guid == 0 ? GuidOf(name) : guid, RW<MapIconData>(), RW<MapIconTargetEntity>(),
                    RW<Translation>(), RW<LocalToWorld>(), RW<OnlySyncToUsersTag>(), RW<SyncToUserBuffer>());
                em.SetComponentData(icon, new MapIconData { RequiresReveal = true, AllySetting = MapIconShowSettings.Revealed });
            }
            var proxy = prefabs.Register("MapMarker_Proxy", ProxyGuid, RW<AttachMapIconsToEntity>(), RW<AttachedBuffer>(),
                RW<Translation>(), RW<LocalToWorld>());
            em.GetBuffer<AttachMapIconsToEntity>(proxy).Add(new AttachMapIconsToEntity { Prefab = new PrefabGUID(GuidOf("MapIcon_Waygate")) });

            foreach (var (name, level) in VBloods) UnitPrefab(em, prefabs, name, level, 2);
            foreach (var (guard, level, loot) in Regions.Values)
            {
                UnitPrefab(em, prefabs, guard, level, 1);
                prefabs.Register(loot, GuidOf(loot));
            }
            prefabs.Register("Item_Ingredient_Gold", GuidOf("Item_Ingredient_Gold"));

            foreach (var key in Routes.Select(r => r.Key).Distinct())
            {
                var (_, level, _) = Regions[Region(key)];
                var horse = UnitPrefab(em, prefabs, HorsePrefix + key, level, 1);
                em.AddComponentData(horse, new Immortal { IsImmortal = true });
                prefabs.Register(CartPrefix + key, GuidOf(CartPrefix + key), RW<NetworkId>(), RW<Script_CarriageData>(),
                    RW<Translation>(), RW<LocalToWorld>(), RW<DisableWhenNoPlayersInRange>());
                prefabs.Register(ContainerPrefix + key, GuidOf(ContainerPrefix + key), RW<NetworkId>(), RW<InventoryInstanceElement>(),
                    RW<DestroyAfterDuration>(), RW<Translation>(), RW<LocalToWorld>());
            }

            foreach (var (key, x, z) in Routes)
            {
                var guard = new PrefabGUID(GuidOf(Regions[Region(key)].Guard));
                var e = Patrol(em, new float3(x, 0, z), new[] { new PrefabGUID(GuidOf(HorsePrefix + key)), guard, guard, guard, guard },
                    new UnitCompositionSpawner { PlayerRange = new float2(0, 90), RespawnTimeModifier = 1, MinRespawnTime = 1000, MaxRespawnTime = 2700 });
                em.AddComponent<StoreSubSceneEntity>(e);
                Seed(em, prefabs, e, key);
            }
            foreach (var (x, z) in new[] { (-1000f, -1000f), (-500f, -2500f), (1000f, 400f) })
            {
                var guard = new PrefabGUID(GuidOf(Regions["Bandit"].Guard));
                Patrol(em, new float3(x, 0, z), new[] { guard, guard, guard },
                    new UnitCompositionSpawner { PlayerRange = new float2(0, 90), RespawnTimeModifier = 1, MinRespawnTime = 300, MaxRespawnTime = 600 });
            }
            prefabs.GameDataInitialized = true;
        }

        /// <summary>A patrol at its first stop, waiting for a player to come near; one group of the units.</summary>
        static Entity Patrol(EntityManager em, float3 start, PrefabGUID[] units, UnitCompositionSpawner spawner)
        {
            var e = em.CreateEntity(RW<GlobalPatrolState>(), RW<MovePatrolState>(), RW<UnitCompositionSpawner>(),
                RW<UnitCompositionGroupEntry>(), RW<UnitCompositionGroupUnitEntry>(), RW<UnitCompositionActiveUnit>(),
                RW<PatrolBusStopNode>(), RW<FollowerBuffer>(), RW<WaypointTargetBufferEntry>(),
                RW<Translation>(), RW<LocalToWorld>(), RW<DisableWhenNoPlayersInRange>());
            var toward = new float3(-start.x, 0, -start.z) * (1 / math.length(start));
            var stops = em.GetBuffer<PatrolBusStopNode>(e);
            for (int i = 0; i < Stops; i++) stops.Add(new PatrolBusStopNode { Position = start + toward * (i * StopSpacing) });
            em.GetBuffer<UnitCompositionGroupEntry>(e).Add(new UnitCompositionGroupEntry { UnitsStartIndex = 0, UnitsCount = units.Length });
            foreach (var u in units) em.GetBuffer<UnitCompositionGroupUnitEntry>(e).Add(new UnitCompositionGroupUnitEntry { Unit = u });
            spawner.PositionSource = e;
            em.SetComponentData(e, spawner);
            Place.Set(em, e, start);
            return e;
        }

        /// <summary>
        /// A world that has run before: one caravan is on the road, one route was left mid-way, one
        /// stands at its last stop, and one still has the settings of a start that an earlier run of
        /// the mod didn't give back.
        /// </summary>
        static void Seed(EntityManager em, PrefabCollectionSystem prefabs, Entity patrol, string key)
        {
            var gp = em.GetComponentData<GlobalPatrolState>(patrol);
            var sp = em.GetComponentData<UnitCompositionSpawner>(patrol);
            var stops = em.GetBuffer<PatrolBusStopNode>(patrol);
            switch (key)
            {
                case "MilitiaIron":
                    gp.CurrentBusStopIndex = gp.TargetBusStopIndex = 2;
                    sp.SpawnerState = SpawnerState.Spawned;
                    em.SetComponentData(patrol, new MovePatrolState { Status = PatrolMoveStatus.Moving });
                    PatrolSystem.Spawn(em, prefabs, patrol, stops[2].Position);
                    break;
                case "BanditPlank":
                    gp.CurrentBusStopIndex = gp.TargetBusStopIndex = 3;
                    sp.RespawnTime = 1000;
                    break;
                case "BanditSulfur":
                    gp.CurrentBusStopIndex = gp.TargetBusStopIndex = stops.Length - 1;
                    sp.SpawnerState = SpawnerState.WaitingForDespawn;
                    em.SetComponentData(patrol, new MovePatrolState { Status = PatrolMoveStatus.WaitForDespawn });
                    break;
                case "ChurchLegion":
                    sp.PlayerRange = new float2(0, 100000);
                    sp.RespawnTimeModifier = sp.MinRespawnTime = sp.MaxRespawnTime = 0;
                    sp.RespawnTime = double.MaxValue;
                    em.RemoveComponent<DisableWhenNoPlayersInRange>(patrol);
                    break;
                default:
                    return;
            }
            Place.Set(em, patrol, stops[gp.CurrentBusStopIndex].Position);
            em.SetComponentData(patrol, gp);
            em.SetComponentData(patrol, sp);
        }
    }

    /// <summary>The dedicated server: its world, and the players' doings.</summary>
    public sealed class GameServer
    {
        public World World { get; private set; }
        EntityManager Em => World.EntityManager;
        ulong _nextPlatformId = 76561198000000001;

        public GameServer()
        {
            World = new World("Server");
            CreateSystems();
            GameContent.Build(World);
        }

        /// <summary>The server restarts: its world is made anew from the save of the old one, which goes.</summary>
        public void Restart()
        {
            var saved = World;
            World = new World("Server", saved);
            saved.Dispose();
            CreateSystems();
            World.GetExistingSystemManaged<PrefabCollectionSystem>().Load(saved.GetExistingSystemManaged<PrefabCollectionSystem>());
        }

        void CreateSystems()
        {
            World.CreateSystemManaged<PrefabCollectionSystem>();
            World.CreateSystemManaged<ServerScriptMapper>();
            World.CreateSystemManaged<PatrolSystem>();
            World.CreateSystemManaged<FreezeSystem>();
            World.CreateSystemManaged<DestroyAfterDurationSystem>();
            World.CreateSystemManaged<MapMarkerEventSystem>();
            World.CreateSystemManaged<MapIconSpawnSystem>();
            World.CreateSystemManaged<MapIconTargetSystem>();
            World.CreateSystemManaged<LocalToWorldSystem>();
        }

        PrefabCollectionSystem Prefabs => World.GetExistingSystemManaged<PrefabCollectionSystem>();

        public Entity FindUser(string name)
        {
            foreach (var e in Place.AllWith(Em, ComponentType.ReadOnly<User>()))
                if (string.Equals(Em.GetComponentData<User>(e).CharacterName.ToString(), name, StringComparison.OrdinalIgnoreCase)) return e;
            return Entity.Null;
        }

        public User UserOf(Entity user) => Em.GetComponentData<User>(user);

        public Entity CharacterOf(Entity user) => UserOf(user).LocalCharacter.GetEntityOnServer();

        /// <summary>A player connects: a new one gets a user, a character at the middle of the map and a progression.</summary>
        public Entity Join(string name, bool admin)
        {
            var em = Em;
            var e = FindUser(name);
            if (e == Entity.Null)
            {
                e = em.CreateEntity(ComponentType.ReadWrite<User>(), ComponentType.ReadWrite<ProgressionMapper>());
                var character = em.CreateEntity(ComponentType.ReadWrite<Translation>(), ComponentType.ReadWrite<LocalToWorld>(),
                    ComponentType.ReadWrite<Equipment>());
                var progression = em.CreateEntity(ComponentType.ReadWrite<UnlockedVBlood>());
                em.SetComponentData(e, new User { PlatformId = _nextPlatformId++, CharacterName = name, LocalCharacter = character });
                em.SetComponentData(e, new ProgressionMapper { ProgressionEntity = progression });
            }
            var user = UserOf(e);
            user.IsConnected = true;
            user.IsAdmin = admin;
            em.SetComponentData(e, user);
            return e;
        }

        public void Leave(Entity user)
        {
            var u = UserOf(user);
            u.IsConnected = false;
            Em.SetComponentData(user, u);
        }

        public void Go(Entity user, float x, float z) => Place.Set(Em, CharacterOf(user), new float3(x, 0, z));

        public float3 PositionOf(Entity user) => Place.Of(Em, CharacterOf(user));

        /// <summary>The V Blood prefab whose name holds the text; null when none does.</summary>
        public string Drink(Entity user, string vblood)
        {
            var prefabs = Prefabs;
            foreach (var (guid, _) in prefabs._PrefabGuidToEntityMap)
            {
                if (!prefabs._PrefabLookupMap.TryGetName(guid, out var name) || !name.Contains("VBlood")
                    || name.IndexOf(vblood, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var progression = Em.GetComponentData<ProgressionMapper>(user).ProgressionEntity.GetEntityOnServer();
                Em.GetBuffer<UnlockedVBlood>(progression).Add(new UnlockedVBlood { VBlood = guid });
                return name;
            }
            return null;
        }

        Entity Nearest(Entity user, ComponentType type, out float distance)
        {
            var at = PositionOf(user);
            var best = Entity.Null;
            distance = float.MaxValue;
            foreach (var e in Em.CreateEntityQuery(type).ToEntityArray(Allocator.Temp))
            {
                float d = Place.FlatDistance(Place.Of(Em, e), at);
                if (d < distance) { distance = d; best = e; }
            }
            return best;
        }

        string NameOf(Entity e) =>
            Prefabs._PrefabLookupMap.TryGetName(Em.GetComponentData<PrefabGUID>(e), out var name) ? name : "?";

        /// <summary>The player destroys the nearest cart; its loot container stays beside it for a minute.</summary>
        public string Rob(Entity user)
        {
            var em = Em;
            var cart = Nearest(user, ComponentType.ReadOnly<Script_CarriageData>(), out var distance);
            if (cart == Entity.Null) return "no cart to rob";
            var key = NameOf(cart).Substring(GameContent.CartPrefix.Length);
            var pos = Place.Of(em, cart);
            em.DestroyEntity(cart);
            Prefabs.TryFind(GameContent.ContainerPrefix + key, out _, out var prefab);
            var container = em.Instantiate(prefab);
            Place.Set(em, container, pos + new float3(2, 0, 0));
            em.SetComponentData(container, Place.NextNetworkId());
            em.SetComponentData(container, new DestroyAfterDuration { EndTime = World.Time.ElapsedTime + 60 });
            var inventory = em.CreateEntity(ComponentType.ReadWrite<InventoryBuffer>());
            em.GetBuffer<InventoryInstanceElement>(container).Add(new InventoryInstanceElement { ExternalInventoryEntity = inventory });
            var loot = World.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
            Prefabs.TryFind(GameContent.LootOf(key), out var item, out _);
            loot.TryAddInventoryItem(container, item, 40);
            loot.TryAddInventoryItem(container, new PrefabGUID(GameContent.GuidOf("Item_Ingredient_Gold")), 5);
            return $"robbed the cart of {key} {Math.Round(distance)} m away; its container stands at ({Math.Round(pos.x + 2)}, {Math.Round(pos.z)})";
        }

        /// <summary>The player takes everything out of the nearest loot container.</summary>
        public string Take(Entity user)
        {
            var em = Em;
            var container = Nearest(user, ComponentType.ReadOnly<InventoryInstanceElement>(), out var distance);
            if (container == Entity.Null || !InventoryUtilities.TryGetInventoryEntity(em, container, out var inventory)) return "no container to take from";
            var items = em.GetBuffer<InventoryBuffer>(inventory);
            int taken = 0;
            for (int i = 0; i < items.Length; i++) taken += items[i].Amount;
            items.Clear();
            return $"took {taken} items from {NameOf(container)} {Math.Round(distance)} m away";
        }

        /// <summary>One frame of the server.</summary>
        public void Update() => World.Update();
    }
}
