/*
 * Checks RunLogic as it steps one run through a RunState: arming once the route stays ready,
 * assembling the squad from the unit ids seen on each call, and deciding how the run ends. Every
 * call reads and updates the same RunState, so tests make their calls in time order, counted from
 * T0. The helpers fix the common arguments: Squad passes not-at-end and a limit of 10, and Parked
 * passes a route at start, idle, with moved 5.
 */
using Xunit;

namespace CarriageTracker.Tests.Logic;

public class RunLogicTests
{
    static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0);
    static DateTime At(double seconds) => T0.AddSeconds(seconds);
    static readonly (int, int) A = (1, 1), B = (1, 2), C = (2, 1), D = (2, 2), E = (3, 1), F = (3, 2);

    static SquadStep Squad(RunState s, double t, params (int, int)[] units) => RunLogic.Squad(s, At(t), false, units, 10);
    static WakeStep Parked(RunState s, double t) => RunLogic.ReadyToArm(s, At(t), false, true, 5f, true);

    [Fact]
    public void ReadyToArm_Arms3sAfterParking_GivesUp20sAfterStart()
    {
        RunState s = new() { Started = T0 }, late = new() { Started = T0 };
        Assert.Equal(WakeStep.Wait, Parked(s, 1));
        Assert.Equal(WakeStep.Wait, Parked(s, 3.9));
        // Arming needs 3 s of continuous readiness, counted from the first ready call at 1 s: 3.9
        // waits, 4 arms.
        Assert.Equal(WakeStep.Arm, Parked(s, 4));
        Assert.Equal(WakeStep.Wait, Parked(late, 18));
        // Readiness first seen at 18 s cannot last 3 s before the 20 s mark after Started, and
        // there the run gives up.
        Assert.Equal(WakeStep.GiveUp, Parked(late, 20));
    }

    [Theory]
    [InlineData(true, true, 5f, true)]
    [InlineData(false, false, 5f, true)]
    [InlineData(false, true, 4.9f, true)]
    [InlineData(false, true, 5f, false)]
    public void ReadyToArm_AnyMissClearsReadySince(bool atEnd, bool atStart, float moved, bool idle)
    {
        var s = new RunState { Started = T0, ReadySince = T0 };
        Assert.Equal(WakeStep.Wait, RunLogic.ReadyToArm(s, At(5), atEnd, atStart, moved, idle));
        // Being at the end, not at the start, having moved under 5, or not being idle each reset
        // ReadySince, which restarts the 3 s count.
        Assert.Equal(default, s.ReadySince);
    }

    [Fact]
    public void FirstPhase_WakesOnlyARouteWaitingToDespawn()
    {
        Assert.Equal(RunPhase.Waking, RunLogic.FirstPhase("WaitForDespawn"));
        Assert.Equal(RunPhase.Armed, RunLogic.FirstPhase("Idle"));
    }

    [Fact]
    public void Squad_UnitsAtTheEndDoNotStartTheSpawn()
    {
        var s = new RunState();
        var step = RunLogic.Squad(s, T0, true, [A], 5);
        Assert.False(s.Spawned);
        Assert.Equal([A], step.Remaining);
        // Units seen at the end are passed through in Remaining, but they neither spawn the run
        // nor become known.
        Assert.Empty(s.Known);
    }

    [Fact]
    public void Squad_NewUnitsJoinUntilTheSquadIsFull()
    {
        var s = new RunState();
        var step = RunLogic.Squad(s, T0, false, [A, B, C], 2);
        Assert.True(step.JustSpawned);
        Assert.Equal([A, B], step.Remaining);
        Assert.Equal([C], step.OverLimit);
    }

    [Fact]
    public void Squad_AfterALoss_JoinUpToExpected_ThenReplacements()
    {
        var s = new RunState();
        RunLogic.Squad(s, T0, false, [A, B, C], 10, 5);
        // C is gone, so the run has lost a unit. D and E still join up to the expected 5, and F,
        // beyond that count, is a replacement.
        var step = RunLogic.Squad(s, At(1), false, [A, B, D, E, F], 10, 5);
        Assert.True(s.LostAny);
        Assert.True(step.Assembled);
        Assert.Equal([A, B, D, E], step.Remaining);
        Assert.Equal([F], step.Replacements);

        var noExpected = new RunState();
        Squad(noExpected, 0, A, B);
        // With no expected count, any unit that is new after a loss is a replacement.
        Assert.Equal([C], Squad(noExpected, 1, A, C).Replacements);
    }

    [Fact]
    public void Squad_AssembledAfterQuietOrMaximum_UntilRestored()
    {
        var s = new RunState();
        Squad(s, 0, A);
        Assert.False(Squad(s, 89, A).Assembled);
        // The squad is assembled once 90 s pass with no new unit. Setting Restored withdraws that.
        Assert.True(Squad(s, 90, A).Assembled);
        s.Restored = true;
        Assert.False(Squad(s, 91, A).Assembled);

        var growing = new RunState();
        Squad(growing, 0, A);
        Assert.False(Squad(growing, 60, A, B).Assembled);
        Assert.False(Squad(growing, 150, A, B, C).Assembled);
        // Joins at 60 and 150 keep resetting the quiet time. Yet at 240 the squad counts as
        // assembled even though D has just joined, because the maximum time since the spawn has
        // run out.
        Assert.True(Squad(growing, 240, A, B, C, D).Assembled);
    }

    [Fact]
    public void PastSpawn_FromSpawnOrFromTheUnitsOwnJoin()
    {
        var s = new RunState();
        Assert.False(RunLogic.PastSpawn(s, null, At(100)));
        Squad(s, 0, A);
        Squad(s, 5, A, B);
        Assert.False(RunLogic.PastSpawn(s, null, At(9.9)));
        // With no unit given, the 10 s count runs from the spawn at 0; for B it runs from its own
        // join at 5. A unit that never joined is never past the spawn.
        Assert.True(RunLogic.PastSpawn(s, null, At(10)));
        Assert.False(RunLogic.PastSpawn(s, B, At(14.9)));
        Assert.True(RunLogic.PastSpawn(s, B, At(15)));
        Assert.False(RunLogic.PastSpawn(s, C, At(100)));
    }

    static readonly TimeSpan Spawn = TimeSpan.FromMinutes(5), Max = TimeSpan.FromMinutes(90);

    static RunEnd Look(RunState s, double t, int remaining = 3, int carts = 1, bool atEnd = false, bool loop = false)
        => RunLogic.Outcome(s, At(t), remaining, carts, atEnd, Spawn, Max, out _, loop);

    [Fact]
    public void Outcome_NoSpawn_Done_Timeout()
    {
        var s = new RunState { Started = T0 };
        Assert.Equal(RunEnd.None, Look(s, 300, remaining: 0));
        // Without a spawn, the run ends as NoSpawn only strictly after the 5 minutes. Once
        // spawned, Timeout comes strictly after 90 minutes, while having no remaining units makes
        // the run Done at any time.
        Assert.Equal(RunEnd.NoSpawn, Look(s, 300.1, remaining: 0));

        var spawned = new RunState { Started = T0, Spawned = true };
        Assert.Equal(RunEnd.None, Look(spawned, 5400));
        Assert.Equal(RunEnd.Timeout, Look(spawned, 5400.1));
        Assert.Equal(RunEnd.Done, Look(spawned, 9999, remaining: 0));
    }

    [Fact]
    public void Outcome_CartLossFlaggedOnce_AndEndsALoopRun()
    {
        static bool Lost(RunState s, double t, int remaining)
        {
            RunLogic.Outcome(s, At(t), remaining, 0, false, Spawn, Max, out var lost);
            return lost;
        }

        var s = new RunState { Started = T0, Spawned = true };
        Assert.False(Lost(s, 1, 3)); // no cart seen yet
        // A loss needs a cart to have been seen first: the call at 2 records one, the call at 3
        // flags the loss, and the call at 4 does not flag it again. Only a loop run ends because
        // of it.
        Look(s, 2);
        Assert.True(Lost(s, 3, 3));
        Assert.False(Lost(s, 4, 3));
        Assert.Equal(RunEnd.None, Look(s, 5, carts: 0));
        Assert.Equal(RunEnd.LoopCartLost, Look(s, 5, carts: 0, loop: true));

        var gone = new RunState { Started = T0, Spawned = true };
        Look(gone, 1);
        Assert.False(Lost(gone, 2, 0)); // nothing remains to have lost it
    }

    [Fact]
    public void Outcome_StuckAtEndAfterTwoContinuousMinutes()
    {
        var s = new RunState { Started = T0, Spawned = true };
        Assert.Equal(RunEnd.None, Look(s, 10, atEnd: true));
        Assert.Equal(RunEnd.None, Look(s, 129, atEnd: true));
        Assert.Equal(RunEnd.None, Look(s, 130));
        Assert.Equal(RunEnd.None, Look(s, 131, atEnd: true));
        // Leaving the end at 130 resets the count, so the 120 continuous seconds that start at 131
        // run out at 251.
        Assert.Equal(RunEnd.None, Look(s, 250, atEnd: true));
        Assert.Equal(RunEnd.StuckAtEnd, Look(s, 251, atEnd: true));
    }
}
