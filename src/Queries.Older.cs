/*
 * Ct<T> holds the read-only and read-write ComponentType for an Il2Cpp type, created once per T.
 * Queries builds each EntityQuery once, stores it by name, and reuses it until Reset is called.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace CarriageTracker;

static class Ct<T>
{
    public static readonly ComponentType RO = ComponentType.ReadOnly(Il2CppType.Of<T>());
    public static readonly ComponentType RW = ComponentType.ReadWrite(Il2CppType.Of<T>());
}

static class Queries
{
    static readonly Dictionary<string, EntityQuery> Made = new();

    public static void Reset()
    {
        Made.Clear();
    }

    /// <summary>
    /// The cache is keyed by name only, so a later call with the same name returns the first query
    /// whatever components or options it passes.
    /// </summary>
    public static EntityQuery Get(EntityManager em, string name, bool includeDisabled, params ComponentType[] all)
    {
        if (Made.TryGetValue(name, out var q))
            return q;
        var builder = new EntityQueryBuilder(Allocator.Temp);
        foreach (var c in all) builder = builder.AddAll(c);
        if (includeDisabled) builder = builder.WithOptions(EntityQueryOptions.IncludeDisabled);
        q = em.CreateEntityQuery(ref builder);
        builder.Dispose();
        Made[name] = q;
        return q;
    }
}
