using System;
using System.Collections.Generic;

namespace CarriageTracker;

// What is known about one map icon.
public record IconFacts(
    IconKind Kind,               // what the icon's kind says about it
    bool TargetExists,           // what it points at still exists
    bool TargetIsCaravan,        // it points at a caravan
    bool OnMarker,
    bool Wanted,                 // its route is wanted
    bool Covered                 // another live marker already sits on this route
);

// What is known about one marker that may be ours.
public record MarkerFacts(
    bool MadeHere,            // raised by this run at these coordinates
    bool OneOfOurs,           // carries one of our names, from this run or an earlier one
    Spawner Spawner,          // what spawned it
    bool Wanted,              // its route is wanted
    bool CurrentKind,         // the cart's kind when it raised this marker
    bool Moved,               // the cart has moved away since
    bool Covered              // another of our markers already sits on this route
);

// What an icon's kind says about it.
public enum IconKind { Other, Current, Earlier, Preset }

public static class IconLogic
{
    // How far an icon must have gone before it counts as moved, while moving and while frozen.
    public const float MoveMoving = 30f;
    /// <summary>
    /// Frozen icons need a larger distance before they count as moved.
    /// </summary>
    public const float MoveFrozen = 100f;
    // A frozen icon must also be this old.
    public static readonly TimeSpan FrozenMinAge = TimeSpan.FromMinutes(3);

    // Sorts an icon's kind guid as current, earlier, preset or other.
    public static IconKind KindOf(int guid, int current,
        ICollection<int> earlier, ICollection<int> presets)
    {
        // Checked first, so a guid also listed as earlier counts as current.
        if (guid == current) return IconKind.Current;
        if (earlier.Contains(guid)) return IconKind.Earlier;
        return presets.Contains(guid) ? IconKind.Preset : IconKind.Other;
    }

    public static (IconAct, DropWhy) ForIcon(IconFacts i)
    {
        // For a caravan icon, the first failing check gives the reason: kind, then wanted, then
        // duplicate.
        if (i.TargetIsCaravan)
        {
            // Icons of other kinds are left to whoever made them.
            if (i.Kind == IconKind.Other) return (IconAct.Ignore, DropWhy.None);
            if (i.Kind != IconKind.Current) return (IconAct.Drop, DropWhy.Kind);
            if (!i.Wanted) return (IconAct.Drop, DropWhy.Unwanted);
            if (i.Covered) return (IconAct.Drop, DropWhy.Duplicate);
            return (IconAct.Keep, DropWhy.None);
        }

        // A non-caravan icon is dropped only when it is one of our kinds, its target is gone, and
        // it sits on no marker.
        return i.Kind is IconKind.Current or IconKind.Earlier
           && !i.TargetExists && !i.OnMarker
            ? (IconAct.Drop, DropWhy.Gone)
            : (IconAct.Ignore, DropWhy.None);
    }

    // One of ours: made by this run at the same spot, or carrying one of our names
    // with a spawner that is none, gone or a caravan.
    public static bool Owned(MarkerFacts m) => m.MadeHere || (m.OneOfOurs
        && m.Spawner is Spawner.None or Spawner.Gone or Spawner.Caravan);

    /// <summary>
    /// Checks run in order, and the first one that fails gives the reason.
    /// </summary>
    public static (IconAct, DropWhy) ForMarker(MarkerFacts m)
    {
        if (!Owned(m)) return (IconAct.Ignore, DropWhy.None);
        // A marker whose spawner is none or gone is dropped even when its route is wanted.
        if (m.Spawner is Spawner.None or Spawner.Gone) return (IconAct.Drop, DropWhy.Gone);
        // An owned marker with another spawner can only come from MadeHere, and it is dropped as
        // unwanted.
        if (m.Spawner != Spawner.Caravan || !m.Wanted) return (IconAct.Drop, DropWhy.Unwanted);
        if (!m.CurrentKind) return (IconAct.Drop, DropWhy.Kind);
        if (m.Moved) return (IconAct.Drop, DropWhy.Moved);
        if (m.Covered) return (IconAct.Drop, DropWhy.Duplicate);
        return (IconAct.Keep, DropWhy.None);
    }

    /// <summary>
    /// An orphan is the same test the gone icon uses, without the marker condition.
    /// </summary>
    public static bool Orphan(IconKind kind, bool parentExists)
        => kind is IconKind.Current or IconKind.Earlier && !parentExists;

    // Moving, distance alone decides. Frozen, the icon must also be far enough and,
    // when its age is known, old enough.
    public static bool MovedFar(bool frozen, float dist, TimeSpan? age)
    {
        // Exactly 30 counts as moved.
        if (!frozen) return dist >= MoveMoving;
        if (dist < MoveFrozen) return false;
        // An unknown age does not hold the icon back. A frozen icon 120 away but two minutes old
        // has not moved.
        return age == null || age.Value >= FrozenMinAge;
    }
}
