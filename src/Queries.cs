/*
 * Caches the handles the add-on uses to read the game's entity world: read-only and read-write
 * component types per C# type, entity queries kept under a name the caller chooses, and game value
 * types found by reflection from their simple name. Every cache lives for the whole process. Get
 * ignores its other arguments once a name is stored, so Reset is the only way to build a query
 * again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using Unity.Collections;
using Unity.Entities;

namespace CarriageTracker;

/// <summary>Read-only and read-write component types, built once per type.</summary>
internal static class Ct<T>
{
    /// <summary>
    /// Static fields of a generic class are built once for each closed type, so each T wraps its
    /// Il2Cpp type only once.
    /// </summary>
    public static readonly ComponentType RO = ComponentType.ReadOnly(Il2CppType.Of<T>());
    public static readonly ComponentType RW = ComponentType.ReadWrite(Il2CppType.Of<T>());
}

/// <summary>Entity queries built once and kept by name.</summary>
internal static class Queries
{
    private static readonly Dictionary<string, EntityQuery> Made = new();

    public static void Reset() => Made.Clear();

    public static EntityQuery Get(EntityManager em, string name, bool includeDisabled, params ComponentType[] all)
    {
        // On a hit, em, includeDisabled and the component list are not looked at, so two callers
        // that pass the same name with different components both get the first query.
        if (Made.TryGetValue(name, out var q)) return q;

        var b = new EntityQueryBuilder(Allocator.Temp);
        foreach (var ct in all) b = b.AddAll(ct);
        if (includeDisabled) b = b.WithOptions(EntityQueryOptions.IncludeDisabledEntities);
        q = em.CreateEntityQuery(ref b);
        // The Temp builder is only needed to create the query and is freed right after.
        b.Dispose();

        Made[name] = q;
        return q;
    }
}

/// <summary>Game value types found by their simple name, a ProjectM namespace first.</summary>
internal static class GameTypes
{
    /// <summary>
    /// A null result is stored too, so a name that was not found is never searched again.
    /// </summary>
    private static readonly Dictionary<string, Type?> Cache = new();

    public static Type? Find(string simpleName)
    {
        if (Cache.TryGetValue(simpleName, out var cached)) return cached;

        Type? best = null;
        Type? fallback = null;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            var asmName = asm.GetName().Name ?? "";
            // Only assemblies whose names start with ProjectM or Stunlock are scanned.
            if (!asmName.StartsWith("ProjectM", StringComparison.Ordinal) && !asmName.StartsWith("Stunlock", StringComparison.Ordinal)) continue;

            Type?[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            catch { continue; }

            foreach (var t in types)
            {
                if (t == null || t.Name != simpleName || !t.IsValueType) continue;
                // A value type in a ProjectM namespace wins at once and ends the search; otherwise
                // the first match in any other namespace is kept as the fallback.
                if (t.Namespace != null && t.Namespace.StartsWith("ProjectM", StringComparison.Ordinal)) { best = t; break; }
                fallback ??= t;
            }
            if (best != null) break;
        }

        best ??= fallback;
        Cache[simpleName] = best;
        return best;
    }
}
