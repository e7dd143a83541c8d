/*
 * Pins the thresholds SpawnRange applies to a spawner's x and y values: a y of 0.001 marks it
 * blocked, a y above 1000 counts as start, and ranges from 1 to 1000 inclusive are sane.
 * SourceTarget, RestoreY and CleanupOpens decide which y to set. LearnRange and LearnTimers take a
 * vote over the values read from other spawners.
 */
using Xunit;

namespace CarriageTracker.Tests.Logic;

public class SpawnRangeTests
{
    [Fact]
    public void Bands_BlockedStartAndSane()
    {
        Assert.True(SpawnRange.IsBlocked(7, 0.001f));
        Assert.False(SpawnRange.IsBlocked(0, 0f));
        Assert.False(SpawnRange.IsBlocked(0, 0.01f));
        Assert.False(SpawnRange.IsStart(0, 1000f));
        Assert.True(SpawnRange.IsStart(0, 1000.1f));
        Assert.True(SpawnRange.SaneRange(1f));
        Assert.True(SpawnRange.SaneRange(1000f));
        Assert.False(SpawnRange.SaneRange(0.99f));
        Assert.False(SpawnRange.SaneRange(1000.1f));
        Assert.False(SpawnRange.SaneRange(float.NaN));
    }

    /// <summary>
    /// When mod-only and waiting, SourceTarget blocks with 0.001, and returns null when y already
    /// holds that value. Otherwise a blocked or zero y opens to the given 75, while an x of 5 or a
    /// y of 100000 is left alone.
    /// </summary>
    [Theory]
    [InlineData(true, true, 0f, 90f, 0.001f)]
    [InlineData(true, true, 0f, 100000f, 0.001f)]
    [InlineData(true, true, 0f, 0.001f, null)]
    [InlineData(true, false, 0f, 0.001f, 75f)]
    [InlineData(false, true, 0f, 0.001f, 75f)]
    [InlineData(false, false, 0f, 0f, 75f)]
    [InlineData(false, false, 5f, 0f, null)]
    [InlineData(false, false, 0f, 100000f, null)]
    public void SourceTarget_BlockedWhileModOwnsIdleSpawner_ElseOpened(bool modOnly, bool waiting, float x, float y, float? target)
        => Assert.Equal(target, SpawnRange.SourceTarget(modOnly, waiting, x, y, 75f));

    [Fact]
    public void RestoreY_AndCleanupOpens_NeverKeepBlockedOrZero()
    {
        Assert.Equal(75f, SpawnRange.RestoreY(0, 0.001f, 75f));
        Assert.Equal(75f, SpawnRange.RestoreY(0, 0f, 75f));
        // RestoreY replaces only a blocked or zero y with the default and keeps even 100000.
        // CleanupOpens flags blocked, zero and start-sized values.
        Assert.Equal(60f, SpawnRange.RestoreY(0, 60f, 75f));
        Assert.Equal(100000f, SpawnRange.RestoreY(0, 100000f, 75f));
        Assert.True(SpawnRange.CleanupOpens(0, 0.001f));
        Assert.True(SpawnRange.CleanupOpens(0, 0f));
        Assert.True(SpawnRange.CleanupOpens(0, 100000f));
        Assert.False(SpawnRange.CleanupOpens(0, 90f));
    }

    /// <summary>
    /// A value needs two votes and a strict lead, so 90, 90, 90 against 60, 60, 60 learns nothing.
    /// The out-of-range 5000 and 0.001 are left out of the vote, so 60 leads 90 two to one.
    /// </summary>
    [Theory]
    [InlineData(new[] { 90f, 90f, 90f, 60f, 60f, 60f }, null)]
    [InlineData(new[] { 90f, 90f }, 90f)]
    [InlineData(new[] { 90f }, null)]
    [InlineData(new[] { 60f, 90f, 90f, 90f }, 90f)]
    [InlineData(new[] { 5000f, 5000f, 0.001f, 0.001f, 60f, 60f, 90f }, 60f)]
    public void LearnRange_NeedsTwoVotesAndAStrictLead(float[] others, float? learned)
        => Assert.Equal(learned, SpawnRange.LearnRange(others));

    [Fact]
    public void LearnTimers_SameRuleOnSaneTimersOnly()
    {
        (double, double, double) good = (1, 1000, 2700);
        Assert.Equal(good, SpawnRange.LearnTimers([good, good, (2, 1000, 2700)]));
        Assert.Null(SpawnRange.LearnTimers([(0, 1000, 2700), (0, 1000, 2700)]));
        // A zero first value, or a second value above the third, is not sane, so those triples
        // never win.
        Assert.Null(SpawnRange.LearnTimers([(1, 2700, 1000), (1, 2700, 1000)]));
        Assert.Null(SpawnRange.LearnTimers([good, (2, 1000, 2700)]));
    }
}
