using System.Text;

namespace CarriageTracker;

// The most bytes a chat message is let through with.
public static class ChatText
{
    public const int MaxBytes = 509;

    // Clips without going over the byte limit, and says whether it had to. Cutting
    // short garbles the message, so the sender should keep to the limit.
    public static string Fit(string text, out bool cut, int maxBytes = MaxBytes)
    {
        cut = false;
        // Null comes back as "" with cut false.
        if (string.IsNullOrEmpty(text))
            return text ?? "";
        var utf8 = Encoding.UTF8;
        if (utf8.GetByteCount(text) <= maxBytes)
            return text;

        cut = true;
        var used = 0;
        var i = 0;
        while (i < text.Length)
        {
            // A surrogate pair is measured as one character. A lone high surrogate at the end is
            // measured alone.
            var step = char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? 2 : 1;
            // Measuring by character keeps the cut from splitting a character's bytes.
            var size = utf8.GetByteCount(text.ToCharArray(i, step));
            if (used + size > maxBytes)
                break;
            used += size;
            i += step;
        }

        var cutAt = text.Substring(0, i);

        // A half tag would print as plain text.
        var tag = cutAt.LastIndexOf('<');
        // A '<' with no '>' after it is dropped with everything after it. "ab<col" becomes "ab",
        // so the result may end well under the limit.
        if (tag >= 0 && cutAt.IndexOf('>', tag) < 0)
            cutAt = cutAt.Substring(0, tag);
        return cutAt;
    }
}
