namespace CarriageTracker;

// When what is in the loot list should leave it.
public static class LootLogic
{
    // How long after the bag runs out the node is removed.
    public const double AfterEmptied = 60.0;

    // When an item's node is removed: `keepSeconds` after the item first showed up,
    // or null to keep `endTime` when keeping is off or `endTime` is not earlier.
    public static double? EndTime(double firstSeen, double keepSeconds, double endTime)
    {
        // Zero or less turns keeping off.
        if (keepSeconds <= 0) return null;
        var at = firstSeen + keepSeconds;
        // For example, seen at 100 and kept for 30 gives 130. An endTime of 200 becomes 130, while
        // 120 gives null.
        return endTime < at ? at : (double?)null;
    }

    // Once the bag runs out the node goes AfterEmptied later, or null to keep
    // `endTime` when it comes no later than that.
    public static double? EmptiedEndTime(double now, double endTime)
    {
        // For example, now at 10 gives 70. An endTime of 100 becomes 70, while 50 gives null.
        var at = now + AfterEmptied;
        return endTime > at ? at : (double?)null;
    }
}
