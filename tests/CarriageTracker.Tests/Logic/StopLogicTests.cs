/*
 * Checks StopLogic's grid helpers and guard-slot choice on fixed inputs, without starting a
 * server.
 */
using Xunit;

namespace CarriageTracker.Tests.Logic;

public class StopLogicTests
{
    [Fact]
    public void Cell_CountsFromMinus3200In160MetreSteps()
    {
        // Index 20 gives 20 × 160 − 3200 = 0, and index 1 gives 1 × 160 − 3200 = −3040.
        Assert.Equal((0f, 0f), StopLogic.Cell(20, 20));
        Assert.Equal((-3200f, -3040f), StopLogic.Cell(0, 1));
    }

    [Theory]
    [InlineData(0, 0, -3200f, -3200f, true)]
    [InlineData(0, 0, -3040f, -3040f, true)] // far edges are inside too
    [InlineData(1, 0, -3040f, -3100f, true)] // a shared border is in both cells
    [InlineData(0, 0, -3039.9f, -3100f, false)]
    [InlineData(0, 0, -3200.1f, -3100f, false)]
    [InlineData(0, 0, -3100f, -3039.9f, false)]
    [InlineData(0, 0, -3100f, -3200.1f, false)]
    public void InCell_BothEdgesInclusive(int cx, int cz, float x, float z, bool inside)
        => Assert.Equal(inside, StopLogic.InCell(cx, cz, x, z));

    [Fact]
    public void GuardSlots_FirstNonAnimalPerGroup_SkipsBadGroups()
    {
        bool[] animal = [true, false, false, true, true, false, false];
        // (0,3) gives slot 1, its first false flag; (3,2) covers only animals and (5,0) nothing;
        // (-1,2) starts below zero and (4,5) runs past the seven flags; (5,2) gives slot 5.
        Assert.Equal([1, 5], StopLogic.GuardSlots([(0, 3), (3, 2), (5, 0), (-1, 2), (4, 5), (5, 2)], animal));
    }
}
