/*
 * Checks how RouteLogic classifies a RouteSnap into a RouteState, which states count as free, how
 * free routes are grouped, which one is chosen to start, and when a route needs a reset. Choose
 * takes the free list, the reset and rotate flags, a lookup of each id's last start and a Random.
 * It returns an index into the list, or -1 when the list is empty.
 */
using Xunit;

namespace CarriageTracker.Tests.Logic;

public class RouteLogicTests
{
    static readonly DateTime Never = DateTime.MinValue, Nine = new(2025, 1, 1, 9, 0, 0), Ten = Nine.AddHours(1);

    /// <summary>
    /// Snap fixes the key and the spawn state, so only the fields under test vary.
    /// </summary>
    static RouteSnap Snap(string id, Progress stops, string move = "Idle", int units = 0, int onMap = 0,
        int carts = 0, bool running = false, bool failed = false)
        => new("Key", move, "WaitingForSpawn", stops, units, onMap, carts, running, failed, id);

    /// <summary>
    /// Next always returns 0, so a random pick takes the first candidate and the results repeat.
    /// </summary>
    sealed class FirstRandom : Random { public override int Next(int maxValue) => 0; }

    /// <summary>
    /// Running wins over Failed when both are set. With units left and no carts, a loop route is a
    /// leftover, frozen when none of its units are on the map, and any other route has lost its
    /// cart.
    /// </summary>
    [Theory]
    [InlineData("Idle", 0, 0, 0, true, true, false, RouteState.Running)]
    [InlineData("Idle", 0, 0, 0, false, true, false, RouteState.Failed)]
    [InlineData("WaitForDespawn", 0, 0, 0, false, false, false, RouteState.AtEnd)]
    [InlineData("Idle", 0, 0, 0, false, false, false, RouteState.Empty)]
    [InlineData("Idle", 3, 0, 1, false, false, false, RouteState.OnRoad)]
    [InlineData("Idle", 3, 0, 0, false, false, true, RouteState.FrozenLeftover)]
    [InlineData("Idle", 3, 2, 0, false, false, true, RouteState.LoopLeftover)]
    [InlineData("Idle", 3, 2, 0, false, false, false, RouteState.CartLost)]
    public void Classify_FirstMatchWins(string move, int units, int onMap, int carts, bool running, bool failed,
        bool loop, RouteState state)
        => Assert.Equal(state, RouteLogic.Classify(Snap("a", new Progress(1, 0, 5, loop), move, units, onMap, carts, running, failed)));

    /// <summary>
    /// The expected list follows the enum's declaration order, as GetValues returns it.
    /// </summary>
    [Fact]
    public void IsFree_OnlyEmptyAtEndAndFrozenLeftover()
        => Assert.Equal([RouteState.FrozenLeftover, RouteState.AtEnd, RouteState.Empty],
            Enum.GetValues<RouteState>().Where(RouteLogic.IsFree));

    [Fact]
    public void Group_LoopsAndUnknownStopsCountAsAtStart()
    {
        RouteSnap[] free =
        [
            Snap("a", null), Snap("b", new Progress(2, 0, 5, true)), Snap("c", new Progress(0, 0, 5)),
            Snap("d", new Progress(4, 0, 5), "WaitForDespawn"), Snap("e", new Progress(2, 0, 5)),
        ];
        Assert.Equal([PickGroup.AtStart, PickGroup.AtStart, PickGroup.AtStart, PickGroup.AtEnd, PickGroup.Midway],
            free.Select(RouteLogic.Group));
        Assert.Equal("3 at start, 1 at end, 1 midway", RouteLogic.Groups(free));
    }

    // Routes named "ten" and "nine" started at those hours; any other was never started.
    static int Choose(bool reset, bool rotate, params RouteSnap[] free) => RouteLogic.Choose(free, reset, rotate,
        id => id switch { "ten" => Ten, "nine" => Nine, _ => Never }, new FirstRandom());

    [Fact]
    public void Choose_StartAndEndBeforeMidway_RotatePicksOldest()
    {
        var end = Snap("ten", new Progress(4, 0, 5), "WaitForDespawn");
        Assert.Equal(-1, Choose(false, true));
        Assert.Equal(1, Choose(false, true, Snap("x", new Progress(2, 0, 5)), end));
        // Start and end routes both beat midway ones. With rotate, the route started longest ago
        // wins, and x, never started, reports MinValue.
        Assert.Equal(2, Choose(false, true, end, Snap("nine", null), Snap("x", null)));
    }

    [Fact]
    public void Choose_RandomSkipsLastStarted_UnlessNoneWas()
    {
        // The random pick skips ten, the latest started, and leaves nine. A single candidate is
        // taken anyway.
        Assert.Equal(1, Choose(false, false, Snap("ten", null), Snap("nine", null)));
        Assert.Equal(0, Choose(false, false, Snap("x", null), Snap("y", null)));
        Assert.Equal(0, Choose(false, false, Snap("ten", null)));
    }

    [Fact]
    public void Choose_Midway_LeastFinishedFirst_OrLikeOthersWhenReset()
    {
        RouteSnap[] mid = [Snap("nine", new Progress(3, 0, 5)), Snap("ten", new Progress(1, 0, 5)), Snap("x", new Progress(1, 0, 5))];
        Assert.Equal(1, Choose(false, true, mid));
        // Without reset, a route least far along wins (ten and x are both at stop 1). With reset,
        // midway routes compete like the rest, so rotate picks x.
        Assert.Equal(2, Choose(true, true, mid));
    }

    [Fact]
    public void NeedsReset_OnlyNonLoopRouteStoppedMidway()
    {
        Assert.True(RouteLogic.NeedsReset(new Progress(2, 0, 5), "Idle"));
        Assert.False(RouteLogic.NeedsReset(null, "Idle"));
        Assert.False(RouteLogic.NeedsReset(new Progress(2, 0, 5, true), "Idle"));
        Assert.False(RouteLogic.NeedsReset(new Progress(0, 0, 5), "Idle"));
        Assert.False(RouteLogic.NeedsReset(new Progress(2, 0, 5), "WaitForDespawn"));
    }
}
