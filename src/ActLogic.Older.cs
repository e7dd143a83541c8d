using System;
using System.Collections.Generic;

namespace CarriageTracker;

// Which act a player is in, which acts a route belongs to, and which acts serve a player.
public static class ActLogic
{
    /// <summary>
    /// Level zero or below is no act. 1 to 39 is act one, 40 to 59 act two, 60 to 65 act three, and
    /// 66 up act four. For example, level 62 gives act three.
    /// </summary>
    public static int OfLevel(int level)
    {
        if (level <= 0) return 0;
        if (level < 40) return 1;
        if (level < 60) return 2;
        return level < 66 ? 3 : 4;
    }

    // Each boss is the act it belongs to; a drunk one raises it by one, up to act four.
    public static int ByVBlood(IEnumerable<(int, bool)> drunk)
    {
        // Starts at one, so a player with no bosses drunk is in act one.
        var act = 1;
        foreach (var (bossAct, isDrunk) in drunk)
            act = Math.Max(act, isDrunk ? Math.Min(4, bossAct + 1) : bossAct);
        return act;
    }

    /// <summary>
    /// Any setting other than Level or Highest goes by the boss act alone.
    /// </summary>
    public static int Of(PlayerActBy by, int vbloodAct, int level)
    {
        // Clamped to one so that a level of zero never yields act zero.
        var byLevel = Math.Max(1, OfLevel(level));
        return by switch
        {
            PlayerActBy.Level => byLevel,
            PlayerActBy.Highest => Math.Max(vbloodAct, byLevel),
            _ => vbloodAct,
        };
    }

    // An act with routes is served as is; an empty one takes the nearest act below or
    // above, as chosen, and falls back to the other side when that one has none.
    public static List<int> Served(int playerAct, ICollection<int> actsWithRoutes, EmptyActUse use)
    {
        var served = new List<int>();
        if (actsWithRoutes.Contains(playerAct))
        {
            served.Add(playerAct);
            return served;
        }

        // Zero means none found, since acts run from one to four only.
        var lower = 0;
        for (var act = playerAct - 1; act >= 1; act--)
            if (actsWithRoutes.Contains(act)) { lower = act; break; }
        var higher = 0;
        for (var act = playerAct + 1; act <= 4; act++)
            if (actsWithRoutes.Contains(act)) { higher = act; break; }

        // Lower comes before higher. The list is empty when no act has routes.
        if (use == EmptyActUse.Both)
        {
            if (lower > 0) served.Add(lower);
            if (higher > 0) served.Add(higher);
            return served;
        }

        // For example, with a player in act three and routes only in acts one and four, Lower
        // serves [1] and Higher serves [4]. With routes only in act one, Higher falls back to [1].
        var first = use == EmptyActUse.Lower ? lower : higher;
        var fallback = use == EmptyActUse.Lower ? higher : lower;
        if (first > 0) served.Add(first);
        else if (fallback > 0) served.Add(fallback);
        return served;
    }

    /// <summary>
    /// Zero means no known region, and the caller then goes by level.
    /// </summary>
    public static int RegionAct(string? region) => region switch
    {
        "Farbane" => 1,
        "Dunley" => 2,
        "Silverlight" => 4,
        "Oakveil" => 4,
        _ => 0,
    };

    // The region a route's name points at; "Chuch" is the game's own spelling.
    public static string? Region(string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        if (key.StartsWith("Bandit", StringComparison.Ordinal)) return "Farbane";
        // This must come before the Church prefix, or "ChurchLegion" would land in Silverlight.
        if (key.StartsWith("Militia", StringComparison.Ordinal) || key == "ChurchLegion") return "Dunley";
        if (key.StartsWith("Church", StringComparison.Ordinal) || key.StartsWith("Chuch", StringComparison.Ordinal))
            return "Silverlight";
        if (key.StartsWith("Blackfang", StringComparison.Ordinal)) return "Oakveil";
        return null;
    }

    // Reads "Route=1, Other=2+4". Keys ignore case; an entry with any act outside 1..4 is skipped.
    public static Dictionary<string, SortedSet<int>> ParseRouteActs(string raw)
    {
        var parsed = new Dictionary<string, SortedSet<int>>(StringComparer.OrdinalIgnoreCase);
        // A null string reads as empty and gives an empty table.
        foreach (var entry in (raw ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var at = entry.Split('=', 2);
            // Only the first '=' splits, and an entry with no key is skipped.
            if (at.Length != 2 || at[0].Trim().Length == 0) continue;
            var acts = new SortedSet<int>();
            var valid = true;
            foreach (var part in at[1].Split('+', StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(part.Trim(), out var act) && act >= 1 && act <= 4)
                    acts.Add(act);
                else
                    valid = false;
            }
            // "X=2+5" is dropped whole rather than kept as act two, and "X=" has no acts. A
            // repeated key keeps the last entry.
            if (valid && acts.Count > 0)
                parsed[at[0].Trim()] = acts;
        }
        return parsed;
    }

    // A manual entry for the route, then for its region; otherwise the region's act,
    // or the act of the level when the name names no region.
    public static SortedSet<int> RouteActs(string? key, int level,
        IReadOnlyDictionary<string, SortedSet<int>> manual, out bool isManual)
    {
        // Set before the lookups, since both manual returns rely on it.
        isManual = true;
        // Returns a copy, so the caller cannot change the manual table.
        if (key != null && manual.TryGetValue(key, out var byKey))
            return new SortedSet<int>(byKey);
        var region = Region(key);
        if (region != null && manual.TryGetValue(region, out var byRegion))
            return new SortedSet<int>(byRegion);

        isManual = false;
        var acts = new SortedSet<int>();
        var act = RegionAct(region);
        // A level of zero or below gives no act, so the set comes back empty.
        if (act == 0) act = OfLevel(level);
        if (act > 0) acts.Add(act);
        return acts;
    }

    public static readonly string[] Regions = { "Farbane", "Dunley", "Silverlight", "Oakveil" };
}
