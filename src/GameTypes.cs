/*
 * Looks up a game value type by its simple name among loaded assemblies whose names begin with
 * ProjectM or Stunlock. A match in a ProjectM namespace is preferred over any other match. Each
 * result, including null, is memoized by name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CarriageTracker;

// Игровые структуры - значимые типы в сборках ProjectM.* и Stunlock.*.
static class GameTypes
{
    private static readonly Dictionary<string, Type?> Cache = new();

    public static Type? Find(string simpleName)
    {
        if (Cache.TryGetValue(simpleName, out var t)) return t;

        Type? exact = null;
        Type? other = null;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            var an = asm.GetName().Name ?? "";
            if (!an.StartsWith("ProjectM", StringComparison.Ordinal)
                && !an.StartsWith("Stunlock", StringComparison.Ordinal)) continue;
            Type?[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            catch { continue; }
            foreach (var c in types)
            {
                if (c == null || c.Name != simpleName || !c.IsValueType) continue;
                // The first ProjectM-namespace match ends the search; otherwise the first other
                // match found is kept.
                if (c.Namespace != null && c.Namespace.StartsWith("ProjectM", StringComparison.Ordinal)) { exact = c; break; }
                other ??= c;
            }
            if (exact != null) break;
        }

        var chosen = exact ?? other;
        // A null result is cached as well, so a missing type is not searched for again.
        Cache[simpleName] = chosen;
        return chosen;
    }
}
