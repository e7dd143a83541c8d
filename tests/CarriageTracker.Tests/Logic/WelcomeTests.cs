using Xunit;

namespace CarriageTracker.Tests.Logic;

public class WelcomeTests
{
    [Fact]
    public void Greet_FirstLookOnlyMarks_ThenWelcomesNewcomersOnce()
    {
        var seen = new HashSet<ulong>();
        Assert.Empty(Welcome.Greet(seen, [1, 2], false));
        Assert.Equal([1UL, 2UL], seen.Order());
        Assert.Equal([3UL], Welcome.Greet(seen, [2, 3, 3], true));
        // 1 was missing from the last look, so it is welcomed again.
        Assert.Equal([1UL], Welcome.Greet(seen, [1, 2, 3], true));
    }
}
