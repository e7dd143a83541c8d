/*
 * Checks DoomLogic.Step timing: Retry at 5 minutes if not yet retried, GiveUp at 10, and Wait
 * before, between and after.
 */
using Xunit;

namespace CarriageTracker.Tests.Logic;

public class DoomLogicTests
{
    [Theory]
    [InlineData(4.9, false, false, DoomStep.Wait)]
    [InlineData(5, false, false, DoomStep.Retry)]
    [InlineData(7, true, false, DoomStep.Wait)]
    [InlineData(10, true, false, DoomStep.GiveUp)]
    [InlineData(60, true, true, DoomStep.Wait)]
    public void Step_RetryAtFive_GiveUpAtTen_ThenWaitForever(double minutes, bool retried, bool givenUp, DoomStep step)
        => Assert.Equal(step, DoomLogic.Step(TimeSpan.FromMinutes(minutes), retried, givenUp));
}
