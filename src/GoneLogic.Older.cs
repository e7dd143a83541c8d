using System;

namespace CarriageTracker;

// Why a route's icon left the live feed. The game reports no cause, so this reads the
// snapshots around the moment: the finish rewinds the route to the start with no units,
// while a destroyed cart leaves it where it was.
public static class GoneLogic
{
    /// <summary>
    /// The order decides the reason: a loot container first, then a cart still standing, then the
    /// route feed.
    /// </summary>
    public static GoneReason Reason(
        bool wasLoot, Progress before, bool exists, bool onMap, RouteSnap route)
    {
        // A loot container that still exists was emptied. One that is gone was removed.
        if (wasLoot)
            return exists ? GoneReason.Looted : GoneReason.ContainerRemoved;
        if (exists)
        {
            // The last stop: the game removes the cart there in a moment.
            if (route != null && route.AtEndState)
                return GoneReason.AtLastStop;
            // A cart that is there but off the map counts as parked.
            return onMap ? GoneReason.LeftWithoutAnimal : GoneReason.Parked;
        }
        if (route == null)
            return GoneReason.CartDestroyed; // the feed has no entry at all
        if (route.AtEndState)
            return GoneReason.ReachedEnd;
        // Both are needed: a cart destroyed before its route ever left the start also shows no
        // units at the start. A missing earlier snapshot reads as destroyed.
        var rewound = route.Units == 0 && route.Stops != null
                   && route.Stops.AtStart;
        var moved = before != null && !before.AtStart;
        return rewound && moved ? GoneReason.ReachedEnd : GoneReason.CartDestroyed;
    }

    public static string Text(GoneReason r) => r switch
    {
        GoneReason.Looted => "looted",
        GoneReason.ContainerRemoved => "container removed by the game",
        GoneReason.ReachedEnd => "reached the end of the route, the game removed it and returned the route to the start",
        GoneReason.CartDestroyed => "cart destroyed",
        GoneReason.AtLastStop => "reached the last stop, the game removes it there",
        GoneReason.LeftWithoutAnimal => "cart left without its animal",
        _ => "cart parked off the map",
    };
}
