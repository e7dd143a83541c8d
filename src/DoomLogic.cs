/*
 * Picks the next step for a marker stuck as a carriage icon. It goes by how long the marker has
 * been stuck and two flags the caller keeps: whether the reload was already done and whether the
 * marker was given up on. Step keeps no state of its own, so the caller must set those flags after
 * acting on Retry and GiveUp, or the same answer comes back again.
 */
namespace CarriageTracker;

/// <summary>
/// Decides what to do about a stuck marker, given how long it has been stuck and
/// how far along the ladder the mod already is. Stuck first, reload at
/// RetryAfter, give up at GiveUpAfter. A marker that disappears meanwhile
/// simply stops being decided about.
/// </summary>
public static class DoomLogic
{
    /// <summary>Longer stuck than this counts as stuck.</summary>
    public static readonly TimeSpan Stuck = TimeSpan.FromMinutes(1);

    /// <summary>Longer stuck than this at most, the layer is rebuilt once.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(5);

    /// <summary>Longer stuck than this at most, the pin is given up on.</summary>
    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// What must be done now for a pin stuck for age, as the ladder already is. Given up
    /// on will not be tried again — it stays on the map, plainly wrong.
    /// </summary>
    public static DoomStep Step(TimeSpan age, bool retried, bool givenUp)
    {
        // Once given up, the answer is always Wait, whatever the age.
        if (givenUp) return DoomStep.Wait;

        // Before the reload, the only step is Retry, from 5 minutes on; a 4-minute age waits.
        if (!retried) return age >= RetryAfter ? DoomStep.Retry : DoomStep.Wait;

        // After the reload, the age passed in is held against 10 minutes instead: 7 minutes waits,
        // 10 minutes gives up.
        return age >= GiveUpAfter ? DoomStep.GiveUp : DoomStep.Wait;
    }
}
