/*
 * Decides, from facts the components have already read, what to do with each caravan icon and map
 * marker: keep it, drop it with a reason, or leave it alone. KindOf sorts an icon's guid into
 * current, earlier, preset or other. ForIcon and ForMarker then walk an ordered chain of checks
 * where the first match wins, and for markers Owned is tested before anything else. MovedFar
 * supplies the Moved fact: a short distance counts for moving caravans, while frozen ones need a
 * wider distance plus an age wait. Nothing here keeps state, so calls may come in any order.
 */
namespace CarriageTracker;

/// <summary>
/// Rules that tell the icon layer what an icon or a map marker amounts to — what it is,
/// what it stands for right now, and whether it must be thrown away. Every rule here is
/// a pure function. Reading the game stays in the components; this file only answers
/// questions about the values it gets handed.
/// </summary>
public static class IconLogic
{
    /// <summary>
    /// How far a marker may lie from its moving caravan before it counts as moved. Measured in
    /// the map's world units, which are yards.
    /// </summary>
    public const float MoveMoving = 30f;

    /// <summary>
    /// The same distance for a frozen caravan. Such a move counts only once the marker is
    /// FrozenMinAge old.
    /// </summary>
    public const float MoveFrozen = 100f;

    /// <summary>How old a marker on a frozen caravan must be before a move of it counts.</summary>
    public static readonly TimeSpan FrozenMinAge = TimeSpan.FromMinutes(3);

    /// <summary>What an icon stands for, judged from where it belongs.</summary>
    public static IconKind KindOf(int guid, int current, ICollection<int> earlier,
        ICollection<int> presets)
    {
        // The current guid is checked first, so a guid that is also listed in earlier or presets
        // still counts as Current; earlier likewise wins over presets.
        if (guid == current) return IconKind.Current;
        if (earlier.Contains(guid)) return IconKind.Earlier;
        if (presets.Contains(guid)) return IconKind.Preset;
        return IconKind.Other;
    }

    /// <summary>
    /// What must happen to an icon that stands for a caravan. Off a caravan only a Current or
    /// Earlier icon is dropped; other cases are left to the markers.
    /// </summary>
    public static (IconAct, DropWhy) ForIcon(IconFacts i)
    {
        // For a target that is not a caravan, only a Current or Earlier icon is dropped, as Gone,
        // and only when its target no longer exists and it sits on no marker. Every other case,
        // including one with a live target, is left to the markers.
        if (!i.TargetIsCaravan) return i.Kind is IconKind.Current or IconKind.Earlier && !i.TargetExists && !i.OnMarker
            ? (IconAct.Drop, DropWhy.Gone) : (IconAct.Ignore, DropWhy.None);

        // On a caravan, an Other icon is never touched.
        if (i.Kind == IconKind.Other) return (IconAct.Ignore, DropWhy.None);

        // Any kind left except Current, so Earlier or Preset, is dropped as the wrong kind before
        // Wanted or Covered is looked at.
        if (i.Kind != IconKind.Current) return (IconAct.Drop, DropWhy.Kind);

        // For a Current icon, Unwanted is checked before Duplicate, so an icon that is both
        // unwanted and covered reports Unwanted. Only a wanted, uncovered one is kept.
        return !i.Wanted ? (IconAct.Drop, DropWhy.Unwanted)
             : i.Covered ? (IconAct.Drop, DropWhy.Duplicate)
             : (IconAct.Keep, DropWhy.None);
    }

    /// <summary>
    /// A marker is the mod's own only when it was made here, or when it is one of ours
    /// whose spawner is none, gone or a caravan.
    ///
    /// A marker another mod placed is touched by no route here and never enters a
    /// list.
    /// </summary>
    public static bool Owned(MarkerFacts m) =>
        m.MadeHere || (m.OneOfOurs && m.Spawner is Spawner.None or Spawner.Gone or Spawner.Caravan);

    /// <summary>
    /// What must happen to a marker, first matching answer wins, and a moved caravan is
    /// taken away rather than brought right — see MovedFar.
    /// </summary>
    public static (IconAct, DropWhy) ForMarker(MarkerFacts m)
    {
        // Markers the mod does not own leave here, so no drop reason is ever given for them.
        if (!Owned(m)) return (IconAct.Ignore, DropWhy.None);

        // A gone or missing spawner wins over everything, even Wanted. A marker made here on any
        // other non-caravan spawner reads Unwanted. Only a wanted caravan marker of the current
        // kind reaches the Moved test, and Moved comes before Covered, so a moved duplicate
        // reports Moved.
        return m.Spawner is Spawner.None or Spawner.Gone ? (IconAct.Drop, DropWhy.Gone)
             : m.Spawner != Spawner.Caravan || !m.Wanted ? (IconAct.Drop, DropWhy.Unwanted)
             : !m.CurrentKind ? (IconAct.Drop, DropWhy.Kind)
             : m.Moved ? (IconAct.Drop, DropWhy.Moved)
             : m.Covered ? (IconAct.Drop, DropWhy.Duplicate)
             : (IconAct.Keep, DropWhy.None);
    }

    /// <summary>
    /// An icon of the current or an earlier kind whose parent no longer exists.
    /// </summary>
    public static bool Orphan(IconKind kind, bool parentExists) =>
        kind is IconKind.Current or IconKind.Earlier && !parentExists;

    /// <summary>
    /// Did a live marker's spot move this far. For a frozen caravan it only counts once the
    /// marker is FrozenMinAge old. A move by hand on a frozen caravan counts after the same
    /// wait, whatever the distance. A moving caravan needs no wait.
    /// </summary>
    public static bool MovedFar(bool frozen, float dist, TimeSpan? age, bool byHand = false)
    {
        // A hand move on a frozen caravan ignores the distance entirely and counts once the age
        // reaches FrozenMinAge, with a null age counting as old enough. On a moving caravan byHand
        // changes nothing.
        if (byHand && frozen) return age is null || age >= FrozenMinAge;
        // A moving caravan counts at 30 yards or more with no age wait: 30 gives true, 29.9 gives
        // false.
        if (!frozen) return dist >= MoveMoving;
        // For a frozen caravan, anything under 100 yards never counts, whatever the age.
        if (dist < MoveFrozen) return false;
        // At 100 yards or more a frozen move counts once old enough: 150 yards at 2 minutes is
        // false, at 3 minutes true. An unknown age is treated as past the wait.
        return age is null || age >= FrozenMinAge;
    }
}
