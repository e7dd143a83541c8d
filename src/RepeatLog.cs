/*
 * Throttles repeated log messages by key. Report tells the caller whether to write a line now and
 * how many repeats that line stands for. Flush hands back the keys that fell silent after
 * repeating, so their counts can be written too. Both share _seen and _stopped, and both run
 * Stopped to forget quiet keys. Each key is timed two ways: from when it was last written, for the
 * window, and from when it was last seen, for forgetting.
 */
namespace CarriageTracker;

/// <summary>
/// One line for everything the game throws out many times, however wide the gap between them.
///
/// Each key is written at most once per window; repeats in between are counted. The
/// distinct keys are capped: once that many are seen, a new key is only counted, until
/// keys that went quiet for a window are forgotten to make room.
/// </summary>
public sealed class RepeatLog
{
    /// <summary>The most the log says about a single key in window, however often it fires.</summary>
    private readonly TimeSpan _window;

    /// <summary>Above this many distinct keys, unknown ones are only counted until some have gone quiet.</summary>
    private readonly int _max;

    /// <summary>How many reports were absorbed rather than written.</summary>
    public long Skipped { get; private set; }

    /// <summary>When each key was last written and seen, and how often it repeated since.</summary>
    private readonly Dictionary<string, Entry> _seen = new();

    /// <summary>Keys that went quiet after repeating, with how often, until the next flush.</summary>
    private readonly List<(string key, int count)> _stopped = new();

    public RepeatLog(TimeSpan window, int max = 100)
    {
        _window = window;
        _max = max;
    }

    /// <summary>Whether this should be written now or absorbed into a count, and which count it returns then.</summary>
    public bool Report(string key, DateTime now, out int repeated)
    {
        repeated = 0;
        if (_seen.TryGetValue(key, out Entry e))
        {
            // The window counts from the last written line, not the last repeat, so a key firing
            // every second still gets one line per window. With a 60-second window, lines go out
            // at 0 and at 60, the second with repeated 59.
            if (now - e.Written < _window)
            {
                e.Count++;
                // Updating Seen keeps a busy key from being forgotten by Stopped.
                e.Seen = now;
                Skipped++;
                return false;
            }

            // The absorbed count goes out with this line and then restarts.
            repeated = e.Count;
            e.Written = e.Seen = now;
            e.Count = 0;
            return true;
        }

        // At the cap, a new key first tries to get room by forgetting quiet keys. If none are
        // quiet it is counted in Skipped but not tracked, so its next report faces the same test.
        if (_seen.Count >= _max)
        {
            // Make room only by forgetting keys that have gone quiet.
            Stopped(now);
            if (_seen.Count >= _max)
            {
                Skipped++;
                return false;
            }
        }

        // A new key starts with a count of zero and is written at once.
        _seen[key] = new Entry
        {
            Written = now,
            Seen = now
        };
        return true;
    }

    /// <summary>What went quiet after repeating, each said once.</summary>
    public List<(string key, int count)> Flush(DateTime now)
    {
        // A copy is returned and the list cleared, so each quiet key is handed out only once.
        Stopped(now);
        List<(string, int)> stopped = new(_stopped);
        _stopped.Clear();
        return stopped;
    }

    /// <summary>Forgets the keys that have been quiet for a window, after noting which had kept repeating.</summary>
    private void Stopped(DateTime now)
    {
        // The keys are copied first because removing from a Dictionary while enumerating it
        // throws.
        foreach (string key in new List<string>(_seen.Keys))
        {
            Entry e = _seen[key];
            if (now - e.Seen < _window) continue;

            // Keys that never repeated are forgotten without being reported.
            if (e.Count > 0) _stopped.Add((key, e.Count));
            _seen.Remove(key);
        }
    }

    private sealed class Entry
    {
        public DateTime Written;
        public DateTime Seen;
        public int Count;
    }
}
