using System.Collections.Generic;
using System.Text;

namespace CarriageTracker;

// Packs names into as few chat lines as the byte limit allows.
public static class ChatLines
{
    // Leaves room for the colour tags under the chat limit.
    public const int MaxBytes = 450;

    /// <summary>
    /// The prefix starts only the first line. An item longer than maxBytes still gets a line of its
    /// own, uncut.
    /// </summary>
    public static List<string> Pack(IEnumerable<string> items, string separator, string prefix = "", int maxBytes = MaxBytes)
    {
        var lines = new List<string>();
        var line = new StringBuilder(prefix);
        var first = true;
        foreach (var item in items)
        {
            var sep = first ? "" : separator;
            // The first item always goes in, even over the limit, so no line is ever empty.
            if (!first && Encoding.UTF8.GetByteCount(line.ToString() + sep + item) > maxBytes)
            {
                lines.Add(line.ToString());
                line.Clear();
                sep = "";
            }
            line.Append(sep + item);
            first = false;
        }
        // No items and no prefix give no lines. A prefix alone gives one line.
        if (!first || prefix.Length > 0)
            lines.Add(line.ToString());
        return lines;
    }
}
