using System;

namespace CarriageTracker;

// What should happen now to a spawned cart.
public enum DoomStep { Wait, Retry, GiveUp }

public static class DoomLogic
{
    public static readonly TimeSpan Stuck = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(10);

    // At most one retry, at five minutes; then giving up at ten.
    public static DoomStep Step(TimeSpan age, bool retried, bool givenUp)
    {
        // Once given up, the cart always waits.
        if (givenUp) return DoomStep.Wait;
        // Age counts from the spawn, not from the retry. A cart retried at five minutes waits at
        // nine and gives up at ten.
        if (!retried) return age < RetryAfter ? DoomStep.Wait : DoomStep.Retry;
        return age < GiveUpAfter ? DoomStep.Wait : DoomStep.GiveUp;
    }
}
