// Stand-in for the game server's data: the components and buffer elements of its entities, in the
// namespaces the game keeps them in. Public fields, as the mod reads some of them by reflection.
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Stunlock.Core
{
    public struct PrefabGUID : IComponentData, IEquatable<PrefabGUID>
    {
        public int GuidHash;
        public PrefabGUID(int guidHash) => GuidHash = guidHash;
        public bool Equals(PrefabGUID other) => GuidHash == other.GuidHash;
        public override bool Equals(object obj) => obj is PrefabGUID g && Equals(g);
        public override int GetHashCode() => GuidHash;
        public static bool operator ==(PrefabGUID a, PrefabGUID b) => a.Equals(b);
        public static bool operator !=(PrefabGUID a, PrefabGUID b) => !a.Equals(b);
        public override string ToString() => $"PrefabGUID({GuidHash})";
    }
}

namespace ProjectM.Network
{
    public struct User : IComponentData
    {
        public ulong PlatformId;
        public bool IsConnected;
        public bool IsAdmin;
        public FixedString64Bytes CharacterName;
        public NetworkedEntity LocalCharacter;
    }

    public struct NetworkId : IComponentData
    {
        public int Id;
    }

    public struct FromCharacter : IComponentData
    {
        public Entity User;
        public Entity Character;
    }

    public struct SetMapMarkerEvent : IComponentData
    {
        public float2 Position;
    }

    public struct ReceiveNetworkEventTag : IComponentData { }

    public struct SyncToUserBitMask : IComponentData { }

    public struct SyncToUserBuffer : IBufferElementData
    {
        public Entity UserEntity;
    }

    public struct OnlySyncToUsersTag : IComponentData { }
}

namespace ProjectM
{
    using Stunlock.Core;

    /// <summary>An entity as the network names it; on the server it is the entity itself.</summary>
    public struct NetworkedEntity
    {
        Entity _entity;
        public Entity GetEntityOnServer() => _entity;
        public static implicit operator NetworkedEntity(Entity e) => new() { _entity = e };
    }

    public enum SpawnerState
    {
        WaitingForSpawn,
        Spawned,
        WaitingForDespawn,
    }

    public struct UnitCompositionSpawner : IComponentData
    {
        /// <summary>A player within Y of the position source lets the squad spawn.</summary>
        public float2 PlayerRange;
        public float RespawnTimeModifier;
        public float MinRespawnTime;
        public float MaxRespawnTime;
        /// <summary>Server time before which nothing spawns.</summary>
        public double RespawnTime;
        public Entity PositionSource;
        public SpawnerState SpawnerState;
    }

    public enum PatrolType
    {
        Sequential,
        Looping,
    }

    public struct GlobalPatrolState : IComponentData
    {
        public PatrolType PatrolType;
        public int StartBusStopIndex;
        public int CurrentBusStopIndex;
        public int TargetBusStopIndex;
        public Entity PathRequestEntity;
    }

    public enum PatrolMoveStatus
    {
        Idle,
        WaitingForPath,
        Moving,
        StoppedDueToUnit,
        WaitForDespawn,
    }

    public struct MovePatrolState : IComponentData
    {
        public PatrolMoveStatus Status;
    }

    public struct PatrolBusStopNode : IBufferElementData
    {
        public float3 Position;
    }

    public struct UnitCompositionGroupEntry : IBufferElementData
    {
        public int UnitsStartIndex;
        public int UnitsCount;
    }

    public enum UnitBaseStatsType
    {
        Normal,
        Elite,
        Boss,
    }

    public struct UnitCompositionGroupUnitEntry : IBufferElementData
    {
        public PrefabGUID Unit;
        public bool IsVBloodUnit;
        public UnitBaseStatsType UnitBaseStatsType;
    }

    public struct UnitCompositionActiveUnit : IBufferElementData
    {
        public Entity UnitEntity;
    }

    /// <summary>The patrol's followers; a copy of a patrol is made without them.</summary>
    public struct FollowerBuffer : IBufferElementData
    {
        public Entity Entity;
    }

    public struct WaypointTargetBufferEntry : IBufferElementData
    {
        public float3 Position;
    }

    /// <summary>The scene the entity was loaded from; the route patrols carry it.</summary>
    public struct StoreSubSceneEntity : IComponentData { }

    public struct DisableWhenNoPlayersInRange : IComponentData { }

    public struct DisabledDueToNoPlayersInRange : IComponentData
    {
        /// <summary>Where the entity stood before it was put away off the map.</summary>
        public float3 ParkedFrom;
        public bool Parked;
    }

    public struct Script_CarriageData : IComponentData
    {
        public NetworkedEntity Horse;
    }

    public struct SpawnedBy : IComponentData
    {
        public Entity Value;
    }

    public struct Immortal : IComponentData
    {
        public bool IsImmortal;
    }

    public struct ModifiableInt
    {
        public int _Value;
    }

    public struct UnitLevel : IComponentData
    {
        public ModifiableInt Level;
    }

    public struct Team : IComponentData
    {
        public int Value;
    }

    public struct TeamReference : IComponentData
    {
        public int Value;
    }

    public struct FactionReference : IComponentData
    {
        public PrefabGUID FactionGuid;
    }

    public struct DropTableBuffer : IBufferElementData
    {
        public PrefabGUID DropTableGuid;
    }

    public struct BuffBuffer : IBufferElementData
    {
        public PrefabGUID PrefabGuid;
        public Entity Entity;
    }

    public struct Equipment : IComponentData
    {
        public float ArmorLevel;
        public float WeaponLevel;
        public float SpellLevel;
        public float GetFullLevel() => ArmorLevel + WeaponLevel + SpellLevel;
    }

    public struct ProgressionMapper : IComponentData
    {
        public NetworkedEntity ProgressionEntity;
    }

    public struct UnlockedVBlood : IBufferElementData
    {
        public PrefabGUID VBlood;
    }

    public struct DestroyAfterDuration : IComponentData
    {
        /// <summary>Server time at which the game removes the entity.</summary>
        public double EndTime;
    }

    public struct InventoryInstanceElement : IBufferElementData
    {
        public Entity ExternalInventoryEntity;
    }

    public struct InventoryBuffer : IBufferElementData
    {
        public PrefabGUID ItemType;
        public int Amount;
    }

    public enum MapIconShowSettings
    {
        Never,
        Revealed,
        Always,
    }

    public struct MapIconData : IComponentData
    {
        public bool RequiresReveal;
        public MapIconShowSettings AllySetting;
        public MapIconShowSettings EnemySetting;
    }

    public struct MapIconTargetEntity : IComponentData
    {
        public NetworkedEntity TargetEntity;
        public ProjectM.Network.NetworkId TargetNetworkId;
    }

    public struct Attach : IComponentData
    {
        public Entity Parent;
    }

    public struct AttachedBuffer : IBufferElementData
    {
        public Entity Entity;
    }

    public struct AttachMapIconsToEntity : IBufferElementData
    {
        public PrefabGUID Prefab;
    }
}

// The mod imports these namespaces without using anything from them; each holds one type of the
// game so that its import compiles.
namespace ProjectM.CastleBuilding
{
    public struct CastleHeart : IComponentData { }
}

namespace Unity.Jobs
{
    /// <summary>
    /// An empty struct here, unlike Unity's JobHandle, which has Complete and IsCompleted to wait
    /// on or check a scheduled job.
    /// </summary>
    public struct JobHandle { }
}
