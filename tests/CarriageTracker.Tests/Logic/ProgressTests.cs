/*
 * Progress turns a zero-based stop index into flags and log text: index 3 of 5 leaves 5 − 3 − 1 =
 * 1 and logs "4/5". A loop is never AtLast, a count of 0 logs "?", and Left stops at 0.
 */
using Xunit;

namespace CarriageTracker.Tests.Logic;

public class ProgressTests
{
    [Theory]
    [InlineData(3, 0, 5, false, false, false, 1, "4/5")]
    [InlineData(4, 0, 5, false, false, true, 0, "5/5")]
    [InlineData(4, 0, 5, true, false, false, 0, "5/5 loop")]
    [InlineData(2, 2, 0, false, true, false, 0, "3/?")]
    [InlineData(6, 0, 5, false, false, false, 0, "7/5")]
    public void Progress_StartLastLeftAndLog(int index, int start, int count, bool loop,
        bool atStart, bool atLast, int left, string log)
    {
        var p = new Progress(index, start, count, loop);
        Assert.Equal(atStart, p.AtStart);
        Assert.Equal(atLast, p.AtLast);
        Assert.Equal(left, p.Left);
        Assert.Equal(log, p.Log);
    }
}
