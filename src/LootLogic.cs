/*
 * Works out new end times for a loot from numbers the caller passes, in seconds on the server's
 * clock. Both methods return null when the game's own end time should stand, and a value only when
 * it should change.
 */
namespace CarriageTracker;

/// <summary>
/// When a loot stays visible in the world, measured on the server's clock. Pure:
/// the caller decides which loots this is for and reads the game's own timer.
/// </summary>
public static class LootLogic
{
    /// <summary>
    /// How long at most a loot stays visible in the world once its last item is taken.
    /// </summary>
    public const double AfterEmptied = 60;

    /// <summary>
    /// When a loot must go at the earliest: keepSeconds after first seen, extending the
    /// game's own timer, but never cutting it short. null means no limit is wanted, or
    /// the game keeps it that long anyway.
    /// </summary>
    public static double? EndTime(double firstSeen, double keepSeconds, double endTime)
    {
        // A keep of zero or less asks for no limit.
        if (keepSeconds <= 0) return null;
        double limit = firstSeen + keepSeconds;
        // This limit only ever pushes the end later. First seen at 100 with 600 to keep gives 700:
        // an end of 400 becomes 700, while an end of 900 stays and null is returned.
        return endTime < limit ? limit : null;
    }

    /// <summary>
    /// When an emptied loot may go: AfterEmptied after now, where the game's own timer
    /// is longer. null means nothing should change.
    /// </summary>
    public static double? EmptiedEndTime(double now, double endTime)
    {
        double limit = now + AfterEmptied;
        // This only ever brings the end earlier. Emptied at 100 gives 160: an end of 500 becomes
        // 160, and an end of 150 is left as it is.
        return endTime > limit ? limit : null;
    }
}
