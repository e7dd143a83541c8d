namespace CarriageTracker;

// When a cart counts as pulled, when it and its container show, and when the chat line is sent.
public static class CaravanRules
{
    // Close enough that the game holds the cart with its animal.
    public const float PullDistance = 30f;

    // "Pulled" means close to its animal or holding position behind it.
    public static bool Pulled(bool animalExists, bool animalOnMap, float distance, string move)
        => animalExists && animalOnMap && (distance < PullDistance || move == "StoppedDueToUnit");

    // A container shows while something is left in it and it is on the map.
    public static bool ShowContainer(bool empty, bool onMap) => !empty && onMap;

    /// <summary>
    /// The cart hides once its loot is in place, while it waits to despawn, or when orphaned. All
    /// four conditions must hold for it to show.
    /// </summary>
    public static bool ShowCart(bool onMap, bool lootInPlace, string move, bool orphan)
        => onMap && !lootInPlace && move != "WaitForDespawn" && !orphan;

    // The chat line waits until the loot is really there.
    public static bool Announce(bool primed, bool announcedBefore, bool onMap, bool frozen, bool orphan, string move)
        => primed && !announcedBefore && onMap && !frozen && !orphan && move != "WaitForDespawn";
}
