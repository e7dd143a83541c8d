using System.Collections.Generic;
using BepInEx.Logging;

namespace CarriageTracker;

// Counts what is put in the log, by source name, between two calls to Take. The lines aren't kept, only
// the count, the number of warnings and errors, and the first warning or error.
internal sealed class LogCounter : ILogListener
{
    private readonly object _lock = new object();
    private Dictionary<string, (int Lines, int WarningsOrErrors, string First)> _by =
        new Dictionary<string, (int, int, string)>();

    /// <summary>
    /// Debug is left out of the filter, so debug lines are never counted.
    /// </summary>
    public LogLevel LogLevelFilter => LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;

    public void LogEvent(object sender, LogEventArgs e)
    {
        try
        {
            var source = e.Source?.SourceName ?? "?";
            bool bad = (e.Level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) != 0;
            lock (_lock)
            {
                // A log that a bug can flood with unique source names would grow without bound; names
                // past the cap are counted together under "others".
                if (_by.Count >= 40 && !_by.ContainsKey(source)) source = "others";
                // A new source gives the default tuple: zero counts and a null First, so its first
                // warning or error is taken below.
                _by.TryGetValue(source, out var c);
                string first = c.First;
                if (bad && first == null)
                {
                    // Null data gives an empty string, which is still non-null, so later warnings
                    // never replace it.
                    first = e.Data?.ToString() ?? "";
                    if (first.Length > 160) first = first.Substring(0, 160);
                    // Line breaks become spaces so the excerpt stays inside one memory-watch line.
                    first = first.Replace('\r', ' ').Replace('\n', ' ');
                }
                _by[source] = (c.Lines + 1, c.WarningsOrErrors + (bad ? 1 : 0), first);
            }
        }
        catch { }   // a log listener must never throw
    }

    public Dictionary<string, (int Lines, int WarningsOrErrors, string First)> Take()
    {
        lock (_lock)
        {
            // The whole dictionary is handed over and a fresh one started, so the caller reads it
            // without the lock while new lines go to the new one; the cap of 40 names starts over
            // each time.
            var taken = _by;
            _by = new Dictionary<string, (int, int, string)>();
            return taken;
        }
    }

    public void Dispose() { }
}
