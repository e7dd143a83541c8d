// Stand-in for Unity's Entities package (Unity.Entities): entities, their components and dynamic
// buffers, queries that skip disabled and prefab entities unless asked, and worlds that run their
// systems once a frame. Plain managed storage, no chunks or jobs.
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Entities;

public interface IComponentData { }

public interface IBufferElementData { }

/// <summary>Marks an entity switched off: queries skip it unless they include disabled entities.</summary>
public struct Disabled : IComponentData { }

/// <summary>Marks a prefab: queries skip it; an instance of it doesn't carry the mark.</summary>
public struct Prefab : IComponentData { }

public struct Entity : IEquatable<Entity>
{
    public int Index;
    public int Version;

    public static Entity Null => default;

    public bool Equals(Entity other) => Index == other.Index && Version == other.Version;
    public override bool Equals(object obj) => obj is Entity e && Equals(e);
    public override int GetHashCode() => HashCode.Combine(Index, Version);
    public static bool operator ==(Entity a, Entity b) => a.Equals(b);
    public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
    public override string ToString() => $"Entity({Index}:{Version})";
}

public readonly struct TypeIndex
{
    internal readonly int Value;
    internal TypeIndex(int value) => Value = value;

    static readonly List<Type> Types = new();

    internal static TypeIndex Of(Type type)
    {
        lock (Types)
        {
            int i = Types.IndexOf(type);
            if (i < 0) { Types.Add(type); i = Types.Count - 1; }
            return new TypeIndex(i + 1);
        }
    }

    internal Type Type { get { lock (Types) return Types[Value - 1]; } }
}

/// <summary>A component or buffer type; two are equal when they name the same type.</summary>
public struct ComponentType : IEquatable<ComponentType>
{
    internal Type Type;

    ComponentType(Type type) => Type = type;

    public TypeIndex TypeIndex => TypeIndex.Of(Type);

    public static ComponentType ReadOnly(Il2CppSystem.Type type) => new(type.SystemType);
    public static ComponentType ReadWrite(Il2CppSystem.Type type) => new(type.SystemType);
    /// <summary>
    /// ReadOnly and ReadWrite give the same value in this stub because no access mode is kept.
    /// Unity's ComponentType records the access mode and compares it for equality.
    /// </summary>
    public static ComponentType ReadOnly<T>() => new(typeof(T));
    public static ComponentType ReadWrite<T>() => new(typeof(T));

    internal bool IsBuffer => typeof(IBufferElementData).IsAssignableFrom(Type);

    public bool Equals(ComponentType other) => Type == other.Type;
    public override bool Equals(object obj) => obj is ComponentType c && Equals(c);
    public override int GetHashCode() => Type?.GetHashCode() ?? 0;
    public override string ToString() => Type?.Name ?? "none";
}

/// <summary>The elements of one buffer, kept apart from the struct components.</summary>
interface IBufferStore
{
    IBufferStore Copy();
}

sealed class BufferStore<T> : IBufferStore where T : struct
{
    public readonly List<T> Items = new();
    public IBufferStore Copy()
    {
        var copy = new BufferStore<T>();
        copy.Items.AddRange(Items);
        return copy;
    }
}

public struct DynamicBuffer<T> where T : struct
{
    readonly List<T> _items;

    /// <summary>
    /// The buffer wraps the stored list itself, so it stays usable after the entity gains or loses
    /// components. In Unity a structural change invalidates buffers obtained earlier, and safety
    /// checks throw when they are used.
    /// </summary>
    internal DynamicBuffer(List<T> items) => _items = items;

    public int Length => _items.Count;

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public int Add(T item)
    {
        _items.Add(item);
        return _items.Count - 1;
    }

    public void Insert(int index, T item) => _items.Insert(index, item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public void Clear() => _items.Clear();
}

/// <summary>Every entity of a world, each with its components by type.</summary>
sealed class EntityStore
{
    readonly List<Dictionary<Type, object>> _components = new() { null };
    readonly List<int> _versions = new() { 0 };
    readonly Stack<int> _free = new();
    readonly List<IntPtr> _raw = new();

    public Entity Create()
    {
        int index;
        if (_free.Count > 0) index = _free.Pop();
        else { index = _components.Count; _components.Add(null); _versions.Add(0); }
        _versions[index]++;
        _components[index] = new Dictionary<Type, object>();
        return new Entity { Index = index, Version = _versions[index] };
    }

    public bool Exists(Entity e) =>
        e.Index > 0 && e.Index < _components.Count && _versions[e.Index] == e.Version && _components[e.Index] != null;

    public Dictionary<Type, object> Of(Entity e) =>
        Exists(e) ? _components[e.Index] : throw new ArgumentException($"{e} does not exist");

    public void Destroy(Entity e)
    {
        if (!Exists(e)) return;
        _components[e.Index] = null;
        _free.Push(e.Index);
    }

    public IEnumerable<Entity> All()
    {
        for (int i = 1; i < _components.Count; i++)
            if (_components[i] != null) yield return new Entity { Index = i, Version = _versions[i] };
    }

    public IntPtr Keep(IntPtr raw)
    {
        _raw.Add(raw);
        return raw;
    }

    public void Free()
    {
        foreach (var p in _raw) Marshal.FreeHGlobal(p);
        _raw.Clear();
    }
}

public struct EntityManager
{
    internal EntityStore Store;

    internal EntityManager(EntityStore store) => Store = store;

    public bool Exists(Entity e) => Store != null && Store.Exists(e);

    public bool HasComponent(Entity e, ComponentType type) => Exists(e) && Store.Of(e).ContainsKey(type.Type);
    public bool HasComponent<T>(Entity e) => Exists(e) && Store.Of(e).ContainsKey(typeof(T));
    public bool HasBuffer<T>(Entity e) where T : struct => Exists(e) && Store.Of(e).TryGetValue(typeof(T), out var v) && v is BufferStore<T>;

    public T GetComponentData<T>(Entity e) where T : struct =>
        Store.Of(e).TryGetValue(typeof(T), out var v) && v is T t ? t : throw new ArgumentException($"{e} has no {typeof(T).Name}");

    public void SetComponentData<T>(Entity e, T value) where T : struct
    {
        var components = Store.Of(e);
        if (!components.ContainsKey(typeof(T))) throw new ArgumentException($"{e} has no {typeof(T).Name}");
        components[typeof(T)] = value;
    }

    public DynamicBuffer<T> GetBuffer<T>(Entity e, bool isReadOnly = false) where T : struct =>
        Store.Of(e).TryGetValue(typeof(T), out var v) && v is BufferStore<T> b
            ? new DynamicBuffer<T>(b.Items)
            : throw new ArgumentException($"{e} has no buffer of {typeof(T).Name}");

    public bool AddComponent(Entity e, ComponentType type)
    {
        var components = Store.Of(e);
        if (components.ContainsKey(type.Type)) return false;
        components[type.Type] = type.IsBuffer
            ? Activator.CreateInstance(typeof(BufferStore<>).MakeGenericType(type.Type))
            : Activator.CreateInstance(type.Type);
        return true;
    }

    public bool AddComponent<T>(Entity e) => AddComponent(e, ComponentType.ReadWrite<T>());

    public void AddComponentData<T>(Entity e, T value) where T : struct
    {
        AddComponent<T>(e);
        SetComponentData(e, value);
    }

    public DynamicBuffer<T> AddBuffer<T>(Entity e) where T : struct
    {
        AddComponent<T>(e);
        return GetBuffer<T>(e);
    }

    public bool RemoveComponent(Entity e, ComponentType type) => Exists(e) && Store.Of(e).Remove(type.Type);
    public bool RemoveComponent<T>(Entity e) => RemoveComponent(e, ComponentType.ReadWrite<T>());

    public Entity CreateEntity(params ComponentType[] types)
    {
        var e = Store.Create();
        foreach (var t in types) AddComponent(e, t);
        return e;
    }

    /// <summary>A copy of every component and buffer of the entity, without the prefab mark.</summary>
    public Entity Instantiate(Entity original)
    {
        var from = Store.Of(original);
        var e = Store.Create();
        var to = Store.Of(e);
        foreach (var (type, value) in from)
            if (type != typeof(Prefab)) to[type] = value is IBufferStore b ? b.Copy() : value;
        return e;
    }

    public void DestroyEntity(Entity e) => Store.Destroy(e);

    public void SetEnabled(Entity e, bool enabled)
    {
        if (enabled) RemoveComponent<Disabled>(e);
        else AddComponent<Disabled>(e);
    }

    public bool IsEnabled(Entity e) => Exists(e) && !HasComponent<Disabled>(e);

    public EntityQuery CreateEntityQuery(ref EntityQueryBuilder builder) => new(Store, builder.Types.ToArray(), builder.Options);

    public EntityQuery CreateEntityQuery(params ComponentType[] types) => new(Store, types, EntityQueryOptions.Default);

    public EntityQuery UniversalQuery =>
        new(Store, Array.Empty<ComponentType>(), EntityQueryOptions.IncludeDisabledEntities | EntityQueryOptions.IncludePrefab);

    /// <summary>A copy of the component in unmanaged memory, kept until the world goes.</summary>
    public unsafe void* GetComponentDataRawRO(Entity e, TypeIndex typeIndex)
    {
        if (!Store.Of(e).TryGetValue(typeIndex.Type, out var value) || value is IBufferStore) return null;
        // Unity returns a pointer into the entity's own component storage. This stub returns a new
        // copy, so writing through the pointer never changes the component. Each call also
        // allocates memory that is freed only when the world is disposed.
        var raw = Store.Keep(Marshal.AllocHGlobal(Math.Max(1, Marshal.SizeOf(value))));
        Marshal.StructureToPtr(value, raw, false);
        return raw.ToPointer();
    }
}

[Flags]
public enum EntityQueryOptions
{
    Default = 0,
    IncludePrefab = 1,
    IncludeDisabledEntities = 2,
}

public struct EntityQueryBuilder : IDisposable
{
    internal List<ComponentType> Types;
    internal EntityQueryOptions Options;

    public EntityQueryBuilder(Allocator allocator)
    {
        Types = new List<ComponentType>();
        Options = EntityQueryOptions.Default;
    }

    public EntityQueryBuilder AddAll(ComponentType type)
    {
        Types.Add(type);
        return this;
    }

    public EntityQueryBuilder WithOptions(EntityQueryOptions options)
    {
        Options = options;
        return this;
    }

    public void Dispose() { }
}

public sealed class EntityQuery
{
    readonly EntityStore _store;
    readonly ComponentType[] _all;
    readonly EntityQueryOptions _options;

    internal EntityQuery(EntityStore store, ComponentType[] all, EntityQueryOptions options)
    {
        _store = store;
        _all = all;
        _options = options;
    }

    IEnumerable<Entity> Matches()
    {
        foreach (var e in _store.All())
        {
            var components = _store.Of(e);
            if (!_options.HasFlag(EntityQueryOptions.IncludeDisabledEntities) && components.ContainsKey(typeof(Disabled))) continue;
            if (!_options.HasFlag(EntityQueryOptions.IncludePrefab) && components.ContainsKey(typeof(Prefab))) continue;
            if (Array.TrueForAll(_all, t => components.ContainsKey(t.Type))) yield return e;
        }
    }

    public NativeArray<Entity> ToEntityArray(Allocator allocator) => new(Matches().ToArray());

    public int CalculateEntityCount() => Matches().Count();
}

/// <summary>World time, advanced by each update.</summary>
public struct TimeData
{
    public double ElapsedTime;
    public float DeltaTime;
}

public abstract class ComponentSystemBase
{
    public World World { get; internal set; }
    public EntityManager EntityManager => World.EntityManager;

    protected virtual void OnCreate() { }
    protected abstract void OnUpdate();

    internal void Create(World world)
    {
        World = world;
        OnCreate();
    }

    public void Update() => OnUpdate();
}

public abstract class SystemBase : ComponentSystemBase { }

public class World : IDisposable
{
    public static readonly List<World> s_AllWorlds = new();

    readonly EntityStore _store;
    readonly List<ComponentSystemBase> _systems = new();
    readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

    public string Name { get; }
    public bool IsCreated { get; private set; } = true;
    public EntityManager EntityManager => new(IsCreated ? _store : null);
    public TimeData Time { get; private set; }

    public World(string name) : this(name, new EntityStore()) { }

    /// <summary>A world loaded from the save of another: it holds the same entities.</summary>
    public World(string name, World saved) : this(name, saved._store) { }

    World(string name, EntityStore store)
    {
        Name = name;
        _store = store;
        s_AllWorlds.Add(this);
    }

    public T GetExistingSystemManaged<T>() where T : ComponentSystemBase
    {
        foreach (var s in _systems) if (s is T t) return t;
        return null;
    }

    public T CreateSystemManaged<T>() where T : ComponentSystemBase, new()
    {
        var system = new T();
        _systems.Add(system);
        system.Create(this);
        return system;
    }

    /// <summary>One frame: the clock moves on and every system runs once, in the order made.</summary>
    public void Update()
    {
        double now = _clock.Elapsed.TotalSeconds;
        Time = new TimeData { ElapsedTime = now, DeltaTime = (float)(now - Time.ElapsedTime) };
        foreach (var s in _systems.ToArray()) s.Update();
    }

    public void Dispose()
    {
        IsCreated = false;
        s_AllWorlds.Remove(this);
        _store.Free();
    }
}
