using Xunit;

namespace CarriageTracker.Tests.Logic;

public class ChatTextTests
{
    [Fact]
    public void Fit_LeavesShortOrEmptyTextUncut()
    {
        Assert.Equal("abc", ChatText.Fit("abc", out var cut, 3));
        Assert.False(cut);
        Assert.Equal("", ChatText.Fit(null, out cut));
        Assert.False(cut);
    }

    [Theory]
    [InlineData("абв", 5, "аб")] // two bytes a letter, whole letters kept
    [InlineData("😀😀", 5, "😀")] // a surrogate pair is not split
    [InlineData("ab<color=red>x", 8, "ab")] // a half tag is dropped
    [InlineData("<b>x</b>yz", 9, "<b>x</b>y")] // a closed tag stays
    public void Fit_CutsToByteLimit(string text, int max, string fitted)
    {
        Assert.Equal(fitted, ChatText.Fit(text, out var cut, max));
        Assert.True(cut);
    }
}
