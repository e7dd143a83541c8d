/*
 * Classifies why a tracked carriage dropped out of the list, using whether it was a loot
 * container, whether its unit still exists and is on the map, and the route's state before and
 * now. Text gives the English log phrase for each reason.
 */
using ProjectM;
#nullable enable

namespace CarriageTracker;

public static class GoneLogic
{
    /// <param name="before">the route's progress before this cycle, or null</param>
    /// <param name="exists">whether the carriage's unit still exists in the world this cycle</param>
    /// <param name="onMap">was on map this cycle</param>
    /// <summary>
    /// Why a tracked carriage left the list. <paramref name="route"/> is null when the route
    /// could not be read.
    /// </summary>
    public static GoneReason Reason(bool wasLoot, Progress? before, bool exists, bool onMap,
        RouteSnap? route)
    {
        // For a loot container, the container itself decides: still existing means it was emptied,
        // while gone means the game removed it.
        if (wasLoot) return exists ? GoneReason.Looted : GoneReason.ContainerRemoved;
        if (exists)
        {
            // When the unit still exists, a route in its end state takes precedence over whether
            // the unit is on the map.
            if (route != null && route.AtEndState) return GoneReason.AtLastStop;
            return onMap ? GoneReason.LeftWithoutAnimal : GoneReason.Parked;
        }
        if (route == null) return GoneReason.CartDestroyed;
        if (route.AtEndState) return GoneReason.ReachedEnd;
        // No units left and the route back at its start after being under way: the run ended.
        var runEnded = route.Units == 0 && route.Stops is { AtStart: true }
            && before is { AtStart: false };
        if (runEnded) return GoneReason.ReachedEnd;
        return GoneReason.CartDestroyed;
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
