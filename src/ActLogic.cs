/*
 * Works out which story act a player has reached and which acts a carriage route belongs to, using
 * only plain numbers and strings. A player's act comes from character level, from the acts of
 * drunk V Blood, or from the higher of the two, depending on a setting. Served then maps the
 * player's act to the acts whose routes they are sent, reaching to neighbouring acts when their
 * own has none. A route's acts come from a manual list parsed from config text, then from its map
 * region, then from its level, so manual entries always win.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace CarriageTracker;

/// <summary>
/// What places the player in an act, and which routes belong to which act.
/// </summary>
public static class ActLogic
{
    /// <summary>Character level to act. Level 0 means unknown.</summary>
    public static int OfLevel(int level) => level switch
    {
        <= 0 => 0,
        < 40 => 1,
        < 60 => 2,
        < 66 => 3,
        _ => 4,
    };

    /// <summary>The act by drunk V Blood: the highest act among them, or the act after it for one marked as given.</summary>
    public static int ByVBlood(IEnumerable<(int BloodAct, bool Given)> drunk)
    {
        // The act starts at 1, so a player with nothing drunk, or with only entries at 0 or below,
        // is in act 1.
        var act = 1;
        // A drunk blood counts as its own act, or as the next act when marked as given, capped at
        // 4. For (2, not given) and (3, given), the act goes from 1 to 2 and then to min(4, 4) =
        // 4. The order of entries does not matter because only the maximum is kept.
        foreach (var (bloodAct, given) in drunk) act = Math.Max(act, given ? Math.Min(4, bloodAct + 1) : bloodAct);
        return act;
    }

    /// <summary>
    /// The character's act for the choice made by <paramref name="by"/>. The level counts as
    /// at least act 1.
    /// </summary>
    public static int Of(PlayerActBy by, int vbloodAct, int level)
    {
        // An unknown level of 0 still counts as act 1. With Highest, a vbloodAct of 2 and level 62
        // give max(2, 3) = 3. Any other choice uses vbloodAct alone and ignores level.
        var fromLevel = Math.Max(1, OfLevel(level));
        return by switch
        {
            PlayerActBy.Level => fromLevel,
            PlayerActBy.Highest => Math.Max(vbloodAct, fromLevel),
            _ => vbloodAct,
        };
    }

    /// <summary>The acts whose routes the player is sent among.</summary>
    /// <remarks>
    /// An act with routes of its own gives only itself. Otherwise the nearest act below and the
    /// nearest act above that have routes are taken: both, or the one <paramref name="use"/> prefers,
    /// falling back to the other. No such act gives an empty list.
    /// </remarks>
    public static List<int> Served(int playerAct, ICollection<int> actsWithRoutes, EmptyActUse use)
    {
        var served = new List<int>();
        // An act that has routes keeps the player there even if neighbouring acts also have
        // routes.
        if (actsWithRoutes.Contains(playerAct))
        {
            served.Add(playerAct);
            return served;
        }

        var below = 0;
        var above = 0;
        // Both searches stay within acts 1 to 4, and 0 means "none found". Because the loops stop
        // at the first hit, only the nearest act with routes on each side is used.
        for (var a = playerAct - 1; a >= 1; a--) if (actsWithRoutes.Contains(a)) { below = a; break; }
        for (var a = playerAct + 1; a <= 4; a++) if (actsWithRoutes.Contains(a)) { above = a; break; }

        if (use == EmptyActUse.Both)
        {
            if (below > 0) served.Add(below);
            if (above > 0) served.Add(above);
            return served;
        }

        // Any setting other than Lower prefers the act above. For player act 3 with routes only in
        // acts 1 and 4: Lower gives [1], the other single choice gives [4], and Both gives [1, 4].
        var (first, second) = use == EmptyActUse.Lower ? (below, above) : (above, below);
        if (first > 0) served.Add(first);
        else if (second > 0) served.Add(second);
        return served;
    }

    /// <summary>
    /// Maps the four known regions to their default act, where Silverlight and Oakveil share act 4.
    /// Anything else, including null, gives 0, which RouteActs replaces with the level's act.
    /// </summary>
    public static int RegionAct(string? region) => region switch
    {
        "Farbane" => 1,
        "Dunley" => 2,
        "Silverlight" or "Oakveil" => 4,
        _ => 0,
    };

    /// <summary>
    /// The map region of a known route by its key, or null.
    /// </summary>
    public static string? Region(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        // Keys are matched by prefix with ordinal comparison, so the case must match exactly.
        if (key.StartsWith("Bandit", StringComparison.Ordinal)) return "Farbane";
        // "ChurchLegion" is tested before the general Church prefix, which puts it in Dunley and
        // not in Silverlight. Moving the Church check above this line would change its region.
        if (key.StartsWith("Militia", StringComparison.Ordinal) || key == "ChurchLegion") return "Dunley";
        if (key.StartsWith("Church", StringComparison.Ordinal)
            || key.StartsWith("Chuch", StringComparison.Ordinal)) return "Silverlight";
        if (key.StartsWith("Blackfang", StringComparison.Ordinal)) return "Oakveil";
        return null;
    }

    /// <summary>Parses a list of route or region names and their acts: "Farbane=2,Dunley=2+3".</summary>
    /// <remarks>Entries with a bad act are dropped whole, so a typo cannot move a route into an act that was not asked for.</remarks>
    public static Dictionary<string, SortedSet<int>> ParseRouteActs(string raw)
    {
        var acts = new Dictionary<string, SortedSet<int>>(StringComparer.OrdinalIgnoreCase);
        // A null string parses as empty and gives an empty map. Empty items between commas, as in
        // "a=1,,b=2", are skipped.
        foreach (var item in (raw ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first "=" splits the item, so "Dunley=2=3" leaves "2=3" as the act text,
            // which fails to parse and drops the item.
            var parts = item.Split('=', 2);
            if (parts.Length != 2 || parts[0].Trim().Length == 0) continue;
            var set = new SortedSet<int>();
            var ok = true;
            foreach (var number in parts[1].Split('+', StringSplitOptions.RemoveEmptyEntries))
            {
                // Each act must be a whole number from 1 to 4. "Dunley=2+5" drops all of Dunley,
                // not just the 5.
                if (int.TryParse(number.Trim(), out var act) && act is >= 1 and <= 4) set.Add(act);
                else ok = false;
            }
            // The name is trimmed and matched case-insensitively, so a later "dunley=3" replaces
            // an earlier "Dunley=2". A value such as "+" yields no acts and is ignored.
            if (ok && set.Count > 0) acts[parts[0].Trim()] = set;
        }
        return acts;
    }

    /// <summary>
    /// The acts a route is in: the manual list if it names the route, then the manual list of its
    /// map region, then the region's own act, then the act of the given level.
    /// <paramref name="isManual"/> says whether a manual list was used.
    /// </summary>
    public static SortedSet<int> RouteActs(string? key, int level,
        IReadOnlyDictionary<string, SortedSet<int>> manual, out bool isManual)
    {
        isManual = true;
        // The returned set is a copy, so a caller that adds to it leaves the parsed manual table
        // unchanged.
        if (key != null && manual.TryGetValue(key, out var own)) return new SortedSet<int>(own);
        var region = Region(key);
        if (region != null && manual.TryGetValue(region, out var regional)) return new SortedSet<int>(regional);
        isManual = false;
        var set = new SortedSet<int>();
        var act = RegionAct(region);
        // A route with no known region falls back to its level's act. A level of 0 or below leaves
        // the set empty, so that route is in no act.
        if (act == 0) act = OfLevel(level);
        if (act > 0) set.Add(act);
        return set;
    }

    /// <summary>
    /// The known region names in act order, matching the names that Region returns and RegionAct
    /// accepts.
    /// </summary>
    public static readonly string[] Regions = { "Farbane", "Dunley", "Silverlight", "Oakveil" };
}
