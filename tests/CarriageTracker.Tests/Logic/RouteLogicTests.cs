using Xunit;

namespace CarriageTracker.Tests.Logic;

public class RouteLogicTests
{
    static readonly DateTime Never = DateTime.MinValue, Nine = new(2025, 1, 1, 9, 0, 0), Ten = Nine.AddHours(1);

    static RouteSnap Snap(string id, Progress stops, string move = "Idle", int units = 0, int onMap = 0,
        int carts = 0, bool running = false, bool failed = false)
        => new("Key", move, "WaitingForSpawn", stops, units, onMap, carts, running, failed, id);

    sealed class FirstRandom : Random { public override int Next(int maxValue) => 0; }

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

    [Fact]
    public void Choose_StartAndEndBeforeMidway_RotatePicksOldest()
    {
        var mid = Snap("mid", new Progress(2, 0, 5));
        var end = Snap("end", new Progress(4, 0, 5), "WaitForDespawn");
        var last = new Dictionary<string, DateTime> { ["mid"] = Never, ["end"] = Ten, ["a"] = Nine, ["b"] = Never };

        Assert.Equal(-1, RouteLogic.Choose([], false, true, id => last[id], new Random(0)));
        Assert.Equal(1, RouteLogic.Choose([mid, end], false, true, id => last[id], new Random(0)));
        Assert.Equal(2, RouteLogic.Choose([end, Snap("a", null), Snap("b", null)], false, true, id => last[id], new Random(0)));
    }

    [Fact]
    public void Choose_RandomSkipsTheRouteStartedLast_UnlessNoneWasStarted()
    {
        var last = new Dictionary<string, DateTime> { ["a"] = Ten, ["b"] = Nine, ["c"] = Never, ["d"] = Never };
        Assert.Equal(1, RouteLogic.Choose([Snap("a", null), Snap("b", null)], false, false, id => last[id], new FirstRandom()));
        Assert.Equal(0, RouteLogic.Choose([Snap("c", null), Snap("d", null)], false, false, id => last[id], new FirstRandom()));
        Assert.Equal(0, RouteLogic.Choose([Snap("a", null)], false, false, id => last[id], new FirstRandom()));
    }

    [Fact]
    public void Choose_Midway_LeastFinishedFirst_OrLikeOthersWhenReset()
    {
        RouteSnap[] mid = [Snap("a", new Progress(3, 0, 5)), Snap("b", new Progress(1, 0, 5)), Snap("c", new Progress(1, 0, 5))];
        var last = new Dictionary<string, DateTime> { ["a"] = Nine, ["b"] = Ten, ["c"] = Ten };
        Assert.Equal(1, RouteLogic.Choose(mid, false, true, id => last[id], new Random(0)));
        Assert.Equal(0, RouteLogic.Choose(mid, true, true, id => last[id], new Random(0)));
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
