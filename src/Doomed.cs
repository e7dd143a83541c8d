using ProjectM;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Entities;

namespace CarriageTracker;

/// <summary>
/// Objects the mod destroyed, kept until they are really gone. One that is still there later gets a
/// second destroy, and one that outlives that as well is given up on and reported.
/// </summary>
internal static class Doomed
{
    /// <summary>
    /// Since is set once, at the first destroy. Retried and GivenUp only ever go from false to
    /// true.
    /// </summary>
    private sealed class Entry
    {
        public Entity E;
        public DateTime Since;
        public bool Retried;
        public bool GivenUp;
    }

    // Keyed by index and version rather than by the Entity itself.
    private static readonly Dictionary<(int index, int version), Entry> Queued = new();

    private static (int index, int version) Key(Entity e) => (e.Index, e.Version);

    /// <summary>Whether an entity is already being destroyed.</summary>
    public static bool IsDying(Entity e) => Queued.ContainsKey(Key(e));

    /// <summary>Forget the queue, for a start that runs again after a cleanup or a crash.</summary>
    internal static void Reset() => Queued.Clear();

    /// <summary>
    /// How many destroys needed a second try, and how many objects were still alive after it.
    /// </summary>
    internal static long Retries;
    internal static long GaveUp;

    /// <summary>Destroys it and remembers it until it is gone.</summary>
    public static void Kill(EntityManager em, Entity e, DateTime now)
    {
        // A null entity, or one already gone, is neither destroyed nor queued.
        if (e == Entity.Null || !em.Exists(e)) return;
        // Already queued: it is not destroyed a second time here.
        if (IsDying(e)) return;
        // Destroy comes before queueing, so if it throws, nothing is remembered.
        DestroyUtility.Destroy(em, e);
        Queued[Key(e)] = new Entry { E = e, Since = now };
    }

    /// <summary>Entities queued, how many of them are past the stuck time, and how many were given up on.</summary>
    public static (int queued, int stuck, int gaveUp) Counts(DateTime now)
    {
        int st = 0, gg = 0;
        foreach (Entry e in Queued.Values)
        {
            // Given-up entries stay queued while they exist, so they still count in queued and can
            // count in stuck.
            if (now - e.Since >= DoomLogic.Stuck) st++;
            if (e.GivenUp) gg++;
        }
        return (Queued.Count, st, gg);
    }

    /// <summary>
    /// Checks queued destroys. An entity that is gone is forgotten; one still alive gets a second destroy
    /// when its time comes, and after that it is given up on and named together with what it turned out
    /// to be, counted per name in one warning.
    /// </summary>
    public static void Prune(EntityManager em, PrefabCollectionSystem prefabs, DateTime now)
    {
        Dictionary<string, int>? givenUp = null;
        // Loops over a copy of the keys, because entries are removed inside the loop.
        foreach ((int index, int version) id in new List<(int, int)>(Queued.Keys))
        {
            Entry e = Queued[id];
            // A gone entity is dropped whatever its state, given-up ones included.
            if (!em.Exists(e.E)) { Queued.Remove(id); continue; }
            switch (DoomLogic.Step(now - e.Since, e.Retried, e.GivenUp))
            {
                case DoomStep.Retry:
                    e.Retried = true;
                    Retries++;
                    // A failing second destroy is only traced, and the entry stays marked Retried.
                    try { DestroyUtility.Destroy(em, e.E); }
                    catch (Exception ex) { Plugin.Trace($"CarriageTracker: second destroy of {e.E.Index}:{e.E.Version} failed: {ex.Message}"); }
                    break;
                case DoomStep.GiveUp:
                    e.GivenUp = true;
                    GaveUp++;
                    // Entries without a PrefabGUID or a known name are all counted under "object".
                    string name = Caravans.Has<PrefabGUID>(em, e.E) && prefabs._PrefabLookupMap.TryGetName(em.GetComponentData<PrefabGUID>(e.E), out string? n) ? n! : "object";
                    givenUp ??= new Dictionary<string, int>();
                    // Two entries of one name and one of another make "A x2, B x1", with a total
                    // of 3.
                    givenUp[name] = givenUp.TryGetValue(name, out int c) ? c + 1 : 1;
                    break;
            }
        }
        if (givenUp == null) return;
        var list = new List<string>();
        int total = 0;
        foreach (KeyValuePair<string, int> kv in givenUp) { list.Add($"{kv.Key} x{kv.Value}"); total += kv.Value; }
        Plugin.Warn($"CarriageTracker: {total} objects the mod destroyed are still in the world {DoomLogic.GiveUpAfter.TotalMinutes} min later, " +
            $"also after a second try: {string.Join(", ", list)}. They are left alone and counted in the memory line as given up.");
    }
}
