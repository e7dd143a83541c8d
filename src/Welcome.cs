using System.Collections.Generic;

namespace CarriageTracker;

// Works out who to welcome: the ids seen in the world now that the previous look didn't see.
public static class Welcome
{
    // seen holds the ids the previous look saw. Returns the ids to welcome now and updates seen to this
    // look. The first look in a world marks what's there without welcoming, since those characters have
    // been there before we looked.
    public static List<ulong> Greet(HashSet<ulong> seen, IEnumerable<ulong> inWorld, bool primed)
    {
        // A set, so an id listed twice in inWorld is welcomed at most once.
        var now = new HashSet<ulong>(inWorld);
        var welcome = new List<ulong>();
        if (primed)
        {
            foreach (var id in now) if (!seen.Contains(id)) welcome.Add(id);
        }
        // seen is replaced even when not primed, so an id missing from one look and back in the
        // next is welcomed again.
        seen.Clear();
        seen.UnionWith(now);
        return welcome;
    }
}
