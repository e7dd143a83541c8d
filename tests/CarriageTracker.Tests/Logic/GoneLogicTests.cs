/*
 * Checks GoneLogic.Reason's pick of a GoneReason in three groups: when the first flag alone
 * decides, when the unit is still there, and when it is gone.
 */
using Xunit;

namespace CarriageTracker.Tests.Logic;

public class GoneLogicTests
{
    /// <summary>
    /// Start and Midway differ only in their first value, which lets a test tell an under-way run
    /// from a fresh one.
    /// </summary>
    static readonly Progress Start = new(0, 0, 5), Midway = new(2, 0, 5);

    static RouteSnap Route(string move = "Moving", int units = 0, Progress stops = null)
        => new("BanditCopper", move, "Idle", stops, units, 0, 0, false, false);

    [Fact]
    public void Reason_LootContainerDecidesByItself()
    {
        Assert.Equal(GoneReason.Looted, GoneLogic.Reason(true, null, true, false, Route("WaitForDespawn")));
        Assert.Equal(GoneReason.ContainerRemoved, GoneLogic.Reason(true, null, false, true, null));
    }

    /// <summary>
    /// With the unit still there, WaitForDespawn gives AtLastStop, a missing snapshot
    /// LeftWithoutAnimal, and a plain Moving route Parked.
    /// </summary>
    [Fact]
    public void Reason_UnitStillThere_EndStateBeforeMap()
    {
        Assert.Equal(GoneReason.AtLastStop, GoneLogic.Reason(false, null, true, false, Route("WaitForDespawn")));
        Assert.Equal(GoneReason.LeftWithoutAnimal, GoneLogic.Reason(false, null, true, true, null));
        Assert.Equal(GoneReason.Parked, GoneLogic.Reason(false, null, true, false, Route()));
    }

    /// <summary>
    /// WaitForDespawn means ReachedEnd even with three units left; a Midway run whose route shows
    /// Start again also counts as the end.
    /// </summary>
    [Fact]
    public void Reason_UnitGone_EndOrRewoundRunElseDestroyed()
    {
        Assert.Equal(GoneReason.CartDestroyed, GoneLogic.Reason(false, Midway, false, true, null));
        Assert.Equal(GoneReason.ReachedEnd, GoneLogic.Reason(false, null, false, true, Route("WaitForDespawn", 3)));
        Assert.Equal(GoneReason.ReachedEnd, GoneLogic.Reason(false, Midway, false, true, Route(stops: Start)));
        // A rewound route needs the run to have been under way, no units left and stops known.
        Assert.Equal(GoneReason.CartDestroyed, GoneLogic.Reason(false, Start, false, true, Route(stops: Start)));
        Assert.Equal(GoneReason.CartDestroyed, GoneLogic.Reason(false, null, false, true, Route(stops: Start)));
        Assert.Equal(GoneReason.CartDestroyed, GoneLogic.Reason(false, Midway, false, true, Route(units: 1, stops: Start)));
        Assert.Equal(GoneReason.CartDestroyed, GoneLogic.Reason(false, Midway, false, true, Route(stops: Midway)));
    }
}
