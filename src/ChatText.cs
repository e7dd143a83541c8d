/*
 * Trims a chat message to a byte limit in UTF-8, keeping whole characters and reporting through
 * cut whether anything was removed.
 */
#nullable enable
using System.Text;

namespace CarriageTracker;

public static class ChatText
{
    public const int MaxBytes = 509;

    public static string Fit(string text, out bool cut, int maxBytes = MaxBytes)
    {
        cut = false;
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var enc = Encoding.UTF8;
        if (enc.GetByteCount(text) <= maxBytes) return text;
        cut = true;
        var bytes = 0;
        var i = 0;
        while (i < text.Length)
        {
            // A surrogate pair is measured and kept or dropped as a unit, so the cut never splits
            // a character that lies outside the basic plane.
            var step = char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? 2 : 1;
            var n = enc.GetByteCount(text.ToCharArray(i, step));
            if (bytes + n > maxBytes) break;
            bytes += n;
            i += step;
        }
        var cutText = text.Substring(0, i);
        var tag = cutText.LastIndexOf('<');
        // Only the last "<" is checked. Text cut inside a markup tag loses the partial tag, so no
        // half-open tag reaches the chat.
        if (tag >= 0 && cutText.IndexOf('>', tag) < 0) cutText = cutText.Substring(0, tag);
        return cutText;
    }
}
