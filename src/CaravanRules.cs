#nullable enable

namespace CarriageTracker;

/// <summary>
/// When a carriage counts as pulled, which containers and carts get a map icon,
/// and when a carriage is announced.
/// </summary>
public static class CaravanRules
{
    /// <summary>The distance under which the animal counts as pulling its cart.</summary>
    public const float PullDistance = 30f;

    /// <summary>The animal is on the map and either close to the cart or stopped by a unit.</summary>
    public static bool Pulled(bool animalExists, bool animalOnMap, float distance, string move)
        => animalExists && animalOnMap && (distance < PullDistance || move == "StoppedDueToUnit");

    /// <summary>A container gets an icon while it holds something and is on the map.</summary>
    public static bool ShowContainer(bool empty, bool onMap) => !empty && onMap;

    /// <summary>A cart gets an icon while it is on the map, has no loot in place, isn't parked
    /// for despawn and isn't an orphan.</summary>
    public static bool ShowCart(bool onMap, bool lootInPlace, string? move, bool orphan)
        => onMap && !lootInPlace && move != "WaitForDespawn" && !orphan;

    /// <summary>A primed carriage is announced once, while it is on the map, not frozen,
    /// not an orphan and not parked for despawn.</summary>
    public static bool Announce(bool primed, bool announcedBefore, bool onMap, bool frozen, bool orphan, string? move)
        => primed && !announcedBefore && onMap && !frozen && !orphan && move != "WaitForDespawn";
}
