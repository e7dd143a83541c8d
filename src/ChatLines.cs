/*
 * Fits a list of items into as few chat lines as the byte limit allows. Items are joined with a
 * separator and a new line is opened whenever adding the next item would pass the limit. The
 * prefix goes only on the first line and counts toward its size.
 */
#nullable enable
using System.Collections.Generic;
using System.Text;

namespace CarriageTracker;

/// <summary>The mod's chat output: packing a list into lines under the server's chat limit.</summary>
/// <remarks>
/// Size is checked in bytes, not characters: a Cyrillic character takes two bytes in UTF-8.
/// </remarks>
public static class ChatLines
{
    /// <summary>The chat line's byte limit that <see cref="Pack"/> aims for.</summary>
    public const int MaxBytes = 450;

    /// <summary>
    /// Packs items into lines. A line that would exceed the limit is started on a new one
    /// rather than broken inside an item; an item alone that is longer than that goes on a
    /// line of its own rather than being cut.
    /// </summary>
    public static List<string> Pack(IEnumerable<string> items, string separator, string prefix = "", int maxBytes = MaxBytes)
    {
        var lines = new List<string>();
        var line = new StringBuilder(prefix);
        var empty = true;
        foreach (var item in items)
        {
            var text = empty ? item : separator + item;
            // The first item of a line is never tested, so an oversize item is still placed, on
            // its own line. The prefix counts only on the first line, because Clear drops it for
            // the lines after.
            if (!empty && Encoding.UTF8.GetByteCount(line.ToString() + text) > maxBytes)
            {
                lines.Add(line.ToString());
                line.Clear();
                text = item;
            }
            line.Append(text);
            empty = false;
        }
        // No items and no prefix give an empty list. A prefix with no items still gives one line
        // holding just the prefix.
        if (!empty || prefix.Length > 0) lines.Add(line.ToString());
        return lines;
    }
}
