// Stand-in for the game server's systems and helpers that the mod calls: the prefab collection,
// the server clock and inventories, destroying entities, system chat lines and the map icon spawn
// system whose update the mod patches. Chat lines and map events are printed to the console.
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace ProjectM
{
    public sealed class PrefabLookupMap
    {
        readonly Dictionary<PrefabGUID, string> _names = new();

        public bool TryGetName(PrefabGUID guid, out string name) => _names.TryGetValue(guid, out name);

        internal void Add(PrefabGUID guid, string name) => _names[guid] = name;
    }

    /// <summary>Every prefab of the game by its GUID, and its name.</summary>
    public class PrefabCollectionSystem : SystemBase
    {
        public bool GameDataInitialized;
        public readonly Dictionary<PrefabGUID, Entity> _PrefabGuidToEntityMap = new();
        public readonly PrefabLookupMap _PrefabLookupMap = new();

        /// <summary>The prefab of the name, made once with its GUID and the prefab mark.</summary>
        public Entity Register(string name, int guid, params ComponentType[] components)
        {
            var em = EntityManager;
            var e = em.CreateEntity(components);
            em.AddComponent<Prefab>(e);
            em.AddComponentData(e, new PrefabGUID(guid));
            _PrefabGuidToEntityMap[new PrefabGUID(guid)] = e;
            _PrefabLookupMap.Add(new PrefabGUID(guid), name);
            return e;
        }

        /// <summary>The prefabs of a world loaded from a save are those of the saved world.</summary>
        public void Load(PrefabCollectionSystem saved)
        {
            foreach (var (guid, e) in saved._PrefabGuidToEntityMap)
            {
                _PrefabGuidToEntityMap[guid] = e;
                if (saved._PrefabLookupMap.TryGetName(guid, out var name)) _PrefabLookupMap.Add(guid, name);
            }
            GameDataInitialized = true;
        }

        public bool TryFind(string name, out PrefabGUID guid, out Entity prefab)
        {
            foreach (var (g, e) in _PrefabGuidToEntityMap)
                if (_PrefabLookupMap.TryGetName(g, out var n) && n == name) { guid = g; prefab = e; return true; }
            guid = default;
            prefab = Entity.Null;
            return false;
        }

        protected override void OnUpdate() { }
    }

    public static class ServerChatUtils
    {
        public static void SendSystemMessageToClient(EntityManager em, User user, ref FixedString512Bytes message)
        {
            if (user.IsConnected) Console.WriteLine($"[chat] {user.CharacterName}: {message}");
        }
    }

    public static class InventoryUtilities
    {
        /// <summary>The entity that holds the items of a container.</summary>
        public static bool TryGetInventoryEntity(EntityManager em, Entity e, out Entity inventory)
        {
            inventory = Entity.Null;
            if (!em.HasBuffer<InventoryInstanceElement>(e)) return false;
            var instances = em.GetBuffer<InventoryInstanceElement>(e);
            if (instances.Length == 0 || !em.Exists(instances[0].ExternalInventoryEntity)) return false;
            inventory = instances[0].ExternalInventoryEntity;
            return true;
        }
    }

    public static class InventoryUtilitiesServer
    {
        /// <summary>Takes the amount of the item out, stack by stack; false when there isn't that much.</summary>
        public static bool TryRemoveItem(EntityManager em, Entity inventory, PrefabGUID item, int amount)
        {
            if (!em.HasBuffer<InventoryBuffer>(inventory)) return false;
            var items = em.GetBuffer<InventoryBuffer>(inventory);
            int held = 0;
            for (int i = 0; i < items.Length; i++) if (items[i].ItemType == item) held += items[i].Amount;
            if (held < amount) return false;
            for (int i = 0; i < items.Length && amount > 0; i++)
            {
                if (items[i].ItemType != item) continue;
                var slot = items[i];
                int take = Math.Min(amount, slot.Amount);
                slot.Amount -= take;
                amount -= take;
                items[i] = slot.Amount > 0 ? slot : default;
            }
            return true;
        }
    }

    /// <summary>Runs before the icons are drawn: every marker whose icons aren't there yet gets one per requested kind.</summary>
    public class MapIconSpawnSystem : SystemBase
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            var em = EntityManager;
            var prefabs = World.GetExistingSystemManaged<PrefabCollectionSystem>();
            var markers = em.CreateEntityQuery(ComponentType.ReadOnly<AttachMapIconsToEntity>()).ToEntityArray(Allocator.Temp);
            foreach (var marker in markers)
            {
                if (em.HasBuffer<AttachedBuffer>(marker) && em.GetBuffer<AttachedBuffer>(marker).Length > 0) continue;
                var wanted = em.GetBuffer<AttachMapIconsToEntity>(marker);
                if (wanted.Length == 0) continue;
                if (!em.HasBuffer<AttachedBuffer>(marker)) em.AddBuffer<AttachedBuffer>(marker);
                var pos = em.HasComponent<LocalToWorld>(marker) ? em.GetComponentData<LocalToWorld>(marker).Position : float3.zero;
                for (int i = 0; i < wanted.Length; i++)
                {
                    var kind = wanted[i].Prefab;
                    var icon = em.CreateEntity(ComponentType.ReadWrite<PrefabGUID>(), ComponentType.ReadWrite<Attach>(),
                        ComponentType.ReadWrite<Translation>(), ComponentType.ReadWrite<LocalToWorld>());
                    em.SetComponentData(icon, kind);
                    em.SetComponentData(icon, new Attach { Parent = marker });
                    em.SetComponentData(icon, new Translation { Value = pos });
                    if (prefabs._PrefabGuidToEntityMap.TryGetValue(kind, out var prefab) && em.HasComponent<MapIconData>(prefab))
                        em.AddComponentData(icon, em.GetComponentData<MapIconData>(prefab));
                    em.GetBuffer<AttachedBuffer>(marker).Add(new AttachedBuffer { Entity = icon });
                }
            }
        }
    }
}

namespace ProjectM.Shared
{
    public enum DestroyDebugReason
    {
        None,
        ByScript,
    }

    public static class DestroyUtility
    {
        public static void Destroy(EntityManager em, Entity e, DestroyDebugReason reason = DestroyDebugReason.None) => em.DestroyEntity(e);
    }
}

namespace ProjectM.Scripting
{
    public struct ServerGameManager
    {
        internal World World;

        /// <summary>Seconds since the server world was made.</summary>
        public double ServerTime => World.Time.ElapsedTime;

        /// <summary>Puts the items into the container's inventory, in a new stack.</summary>
        public bool TryAddInventoryItem(Entity container, PrefabGUID item, int amount)
        {
            var em = World.EntityManager;
            if (!InventoryUtilities.TryGetInventoryEntity(em, container, out var inventory) || !em.HasBuffer<InventoryBuffer>(inventory)) return false;
            em.GetBuffer<InventoryBuffer>(inventory).Add(new InventoryBuffer { ItemType = item, Amount = amount });
            return true;
        }
    }

    public class ServerScriptMapper : SystemBase
    {
        public ServerGameManager GetServerGameManager() => new() { World = World };

        protected override void OnUpdate() { }
    }
}
