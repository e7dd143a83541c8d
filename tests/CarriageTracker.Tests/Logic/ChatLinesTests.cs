/*
 * Tests how ChatLines.Pack joins items with a separator into lines under a byte limit.
 */
using Xunit;

namespace CarriageTracker.Tests.Logic;

public class ChatLinesTests
{
    /// <summary>
    /// P:aaaa is 6 bytes and ,bbbb adds 5, making 11, over 10, so bbbb starts a new line; an item
    /// past the limit keeps a line alone.
    /// </summary>
    [Theory]
    [InlineData(new[] { "aaaa", "bbbb", "cccc" }, "P:", 10, new[] { "P:aaaa", "bbbb,cccc" })]
    [InlineData(new[] { "aaaa", "bbbb" }, "P:", 11, new[] { "P:aaaa,bbbb" })] // exactly at the limit
    [InlineData(new[] { "a", "xxxxxxxxxx", "b" }, "", 5, new[] { "a", "xxxxxxxxxx", "b" })]
    [InlineData(new[] { "жж", "жж" }, "", 8, new[] { "жж", "жж" })] // bytes, not chars
    [InlineData(new string[0], "", 450, new string[0])]
    [InlineData(new string[0], "P", 450, new[] { "P" })]
    public void Pack_NewLineWhenTheNextItemWouldPassTheLimit(string[] items, string prefix, int max, string[] lines)
        => Assert.Equal(lines, ChatLines.Pack(items, ",", prefix, max));
}
