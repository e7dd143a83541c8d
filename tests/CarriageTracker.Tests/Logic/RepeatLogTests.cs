using Xunit;

namespace CarriageTracker.Tests.Logic;

public class RepeatLogTests
{
    static readonly DateTime T0 = new(2025, 1, 1);
    static DateTime At(int seconds) => T0.AddSeconds(seconds);

    [Fact]
    public void Report_OncePerWindowFromTheLastWrittenLine()
    {
        var log = new RepeatLog(TimeSpan.FromSeconds(60));
        var written = new List<(int, int)>();
        for (var t = 0; t <= 60; t++)
            if (log.Report("k", At(t), out var repeated)) written.Add((t, repeated));
        Assert.Equal([(0, 0), (60, 59)], written);
        Assert.Equal(59, log.Skipped);
    }

    [Fact]
    public void AtTheCap_NewKeyWaitsForAQuietOne_FlushReportsRepeaters()
    {
        var log = new RepeatLog(TimeSpan.FromSeconds(60), max: 2);
        Assert.True(log.Report("a", At(0), out _));
        Assert.True(log.Report("b", At(0), out _));
        Assert.False(log.Report("a", At(50), out _)); // absorbed, and keeps a from going quiet
        Assert.False(log.Report("c", At(55), out _)); // full and nothing quiet: c is not tracked
        Assert.True(log.Report("c", At(70), out _)); // b went quiet and made room
        Assert.False(log.Report("d", At(70), out _)); // a is still busy
        Assert.Equal(3, log.Skipped);
        Assert.Equal([("a", 1)], log.Flush(At(200))); // c never repeated: forgotten unreported
        Assert.Empty(log.Flush(At(300)));
    }
}
