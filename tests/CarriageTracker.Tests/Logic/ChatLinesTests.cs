using Xunit;

namespace CarriageTracker.Tests.Logic;

public class ChatLinesTests
{
    [Fact]
    public void Pack_OpensNewLineAtLimit_PrefixOnlyOnFirst()
    {
        Assert.Equal(["P:aaaa", "bbbb,cccc"], ChatLines.Pack(["aaaa", "bbbb", "cccc"], ",", "P:", 10));
        // Exactly at the limit still fits.
        Assert.Equal(["P:aaaa,bbbb"], ChatLines.Pack(["aaaa", "bbbb"], ",", "P:", 11));
    }

    [Fact]
    public void Pack_OversizeItemGetsItsOwnLineUncut()
        => Assert.Equal(["a", "xxxxxxxxxx", "b"], ChatLines.Pack(["a", "xxxxxxxxxx", "b"], ",", "", 5));

    [Fact]
    public void Pack_CountsBytesNotChars()
        => Assert.Equal(["жж", "жж"], ChatLines.Pack(["жж", "жж"], ",", "", 8));

    [Fact]
    public void Pack_NoItems_GivesPrefixLineOrNothing()
    {
        Assert.Empty(ChatLines.Pack([], ","));
        Assert.Equal(["P"], ChatLines.Pack([], ",", "P"));
    }
}
