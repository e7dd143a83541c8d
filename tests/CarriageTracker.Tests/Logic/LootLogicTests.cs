/*
 * Each LootLogic helper returns a new end time, or null to keep the current one. EndTime offers
 * firstSeen + keep (100 + 600 = 700) only if that is later, and EmptiedEndTime offers now + 60 =
 * 160 only if that is earlier.
 */
using Xunit;

namespace CarriageTracker.Tests.Logic;

public class LootLogicTests
{
    [Theory]
    [InlineData(100, 600, 400, 700.0)]
    [InlineData(100, 600, 900, null)]
    [InlineData(100, 600, 700, null)]
    [InlineData(100, 0, 400, null)]
    public void EndTime_OnlyPushesTheEndLater(double firstSeen, double keep, double end, double? changed)
        => Assert.Equal(changed, LootLogic.EndTime(firstSeen, keep, end));

    [Theory]
    [InlineData(100, 500, 160.0)]
    [InlineData(100, 150, null)]
    [InlineData(100, 160, null)]
    public void EmptiedEndTime_OnlyBringsTheEndEarlier(double now, double end, double? changed)
        => Assert.Equal(changed, LootLogic.EmptiedEndTime(now, end));
}
