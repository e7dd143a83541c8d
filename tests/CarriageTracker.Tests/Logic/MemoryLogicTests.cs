/*
 * Pins the thresholds that MemoryLogic applies to memory readings in MB, and its alarm Budget. A
 * zero reading counts as missing: Quiet skips it and gives 0 when no reading is positive, and
 * neither jump check measures from one. Budget lets six alarms through at once, then one every 30
 * s, up to twenty per incident.
 */
using Xunit;

namespace CarriageTracker.Tests.Logic;

public class MemoryLogicTests
{
    [Fact]
    public void Quiet_LowestPositiveReading()
    {
        Assert.Equal(350, MemoryLogic.Quiet([0, 400, 350]));
        Assert.Equal(0, MemoryLogic.Quiet([0, -1, 0]));
    }

    /// <summary>
    /// HeapJump compares the latest sample with the oldest positive one and needs a growth of 50:
    /// 255 − 200 trips, 249 − 200 does not. A zero latest sample, or a single positive one, never
    /// trips.
    /// </summary>
    [Theory]
    [InlineData(new long[] { 200, 0, 230, 255 }, true)] // against the oldest real sample
    [InlineData(new long[] { 200, 0, 230, 249 }, false)]
    [InlineData(new long[] { 0, 100, 150 }, true)]
    [InlineData(new long[] { 400, 200, 420 }, false)] // a step alone never trips the heap
    [InlineData(new long[] { 100, 0 }, false)]
    [InlineData(new long[] { 0, 500 }, false)]
    [InlineData(new long[] { 500 }, false)]
    public void HeapJump_GrowthOverTheMinute(long[] mb, bool jump) => Assert.Equal(jump, MemoryLogic.HeapJump(mb));

    /// <summary>
    /// RamJump trips on a step of 100 from the previous sample (400 to 500), or on 300 of growth
    /// across all seven samples (100 to 400).
    /// </summary>
    [Theory]
    [InlineData(new long[] { 900, 400, 500 }, true)]
    [InlineData(new long[] { 900, 400, 499 }, false)]
    [InlineData(new long[] { 400, 0, 500 }, false)] // no step from a missing reading
    [InlineData(new long[] { 100, 150, 200, 250, 300, 350, 400 }, true)]
    [InlineData(new long[] { 100, 150, 200, 250, 300, 350, 399 }, false)]
    public void RamJump_StepOrMinute(long[] mb, bool jump) => Assert.Equal(jump, MemoryLogic.RamJump(mb));

    [Fact]
    public void Flood_Collect_WasGarbage_Thresholds()
    {
        Assert.False(MemoryLogic.Flood(499));
        Assert.True(MemoryLogic.Flood(500));
        Assert.True(MemoryLogic.Collect(100, 400));
        Assert.False(MemoryLogic.Collect(100, 399));
        Assert.False(MemoryLogic.Collect(0, 1000));
        Assert.True(MemoryLogic.WasGarbage(100, 500, 300));
        Assert.False(MemoryLogic.WasGarbage(100, 500, 301));
        Assert.False(MemoryLogic.WasGarbage(500, 500, 0));
    }

    [Fact]
    public void Budget_SixFast_ThenOneIn30s_TwentyAtMost()
    {
        var budget = new MemoryLogic.Budget();
        var allowed = Enumerable.Range(0, 1000).Where(t => budget.Alarm(t)).ToList();
        var expected = Enumerable.Range(0, 6).Concat(Enumerable.Range(0, 14).Select(k => 35 + 30 * k));
        Assert.Equal(expected, allowed);
    }

    [Fact]
    public void Budget_IncidentEndsAfterQuiet_OrAtItsMaximum()
    {
        var budget = new MemoryLogic.Budget();
        for (var t = 0; t < 500; t++) budget.Alarm(t);
        // Quiet time is counted from the last Alarm call, even a refused one. The call at 1098
        // comes 599 s after the one at 499 and restarts the clock, so 1698 opens a new incident.
        // An incident also closes at its 3600 s maximum.
        Assert.False(budget.Alarm(1098)); // 599 s quiet: still the same, spent incident
        Assert.True(budget.Alarm(1698)); // 600 s quiet: a new one
        Assert.Equal(1, budget.Lines);

        var endless = new MemoryLogic.Budget();
        for (var t = 0; t < 3600; t++) endless.Alarm(t);
        Assert.False(endless.Open(3600));
        Assert.True(endless.Alarm(3600));
        Assert.Equal(1, endless.Lines);
    }
}
