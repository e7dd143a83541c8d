/*
 * Holds the thresholds and pure tests the caller runs on its memory samples, taken every 10
 * seconds with the last seven kept oldest first, so the first is about a minute older than the
 * last. HeapJump and RamJump say whether growth is worth a line. Quiet gives the low point against
 * which Collect and WasGarbage judge a garbage collection, and Flood judges log volume. Budget is
 * the one part with state: it groups alarms into incidents and throttles how many lines each one
 * gets.
 */
namespace CarriageTracker;

/// <summary>
/// When memory use is worth saying in the log, and what to say about it.
///
/// The comparison needs a number from some while back and there is no place that keeps
/// one, so the mod keeps the last samples itself: the previous one, and one from a minute
/// ago. Comparing against only the previous sample is too little — a slow climb crosses
/// no single sample-to-sample step.
/// </summary>
public static class MemoryLogic
{
    /// <summary>How often memory is measured.</summary>
    public const int SampleSeconds = 10;

    /// <summary>
    /// How many samples are kept: the last one, plus one from a minute ago.
    /// </summary>
    public const int Kept = 7;

    /// <summary>Heap growth per minute, in megabytes, past which that is worth a line.</summary>
    public const long HeapMinuteMb = 50;

    /// <summary>Working set growth per minute, in megabytes, past which that is worth a line.</summary>
    public const long RamMinuteMb = 300;

    /// <summary>Working set growth between samples, in megabytes, past which that alone is.</summary>
    public const long RamStepMb = 100;

    /// <summary>Log lines in one second deemed a flood — our own file in practice, thousands a second otherwise.</summary>
    public const int FloodLines = 500;

    /// <summary>After a connection, at most this far behind the trend, so nothing that could be real is missed.</summary>
    public const int QuietAfterStartSeconds = 300;

    /// <summary>At most one line per this many seconds while an incident runs.</summary>
    public const int LineEverySeconds = 30;

    /// <summary>The most lines one incident gets, whatever keeps happening behind it.</summary>
    public const int LinesPerIncident = 20;

    /// <summary>An incident ends once nothing has tripped for this long; the next excess is a new one.</summary>
    public const int IncidentEndsSeconds = 600;

    /// <summary>An incident ends at this many seconds at most, so one that never quiets still brings the reading down once in a while.</summary>
    public const int IncidentMaxSeconds = 3600;

    /// <summary>The first lines of an incident, close together — the ones worth most.</summary>
    public const int FastLines = 6;

    /// <summary>Growth over the quiet point, in megabytes, from which a collection is worth it.</summary>
    public const long CollectOverMb = 300;

    /// <summary>
    /// The heap's lowest reading among these samples, in megabytes; 0 when there is no
    /// positive one. The bar against which a collection is told apart from the game
    /// getting bigger.
    /// </summary>
    public static long Quiet(IReadOnlyList<long> mb)
    {
        // Readings of zero or less are skipped as not measured: [0, 400, 350] gives 350, and all
        // zeros give 0, which Collect takes as no quiet point.
        long low = 0;
        foreach (long v in mb)
            if (v > 0 && (low == 0 || v < low)) low = v;
        return low;
    }

    /// <summary>
    /// Whether the heap readings grew by HeapMinuteMb or more within the last minute.
    /// A single step alone is not looked at for the heap.
    /// </summary>
    public static bool HeapJump(IReadOnlyList<long> mb) => Grew(mb, long.MaxValue, HeapMinuteMb);

    /// <summary>
    /// The working set's, in the same terms, with its own step and per minute limits.
    /// </summary>
    public static bool RamJump(IReadOnlyList<long> mb) => Grew(mb, RamStepMb, RamMinuteMb);

    private static bool Grew(IReadOnlyList<long> mb, long step, long minute)
    {
        // At least two samples are needed, and the newest must be a real reading.
        int count = mb.Count;
        if (count < 2 || mb[count - 1] <= 0) return false;

        // The step test compares the two newest samples. The heap passes long.MaxValue here, so
        // only the minute test can trip it; for the working set, 400 then 500 MB trips it.
        if (mb[count - 2] > 0 && mb[count - 1] - mb[count - 2] >= step) return true;

        long oldest = 0;
        // The loop stops at the first positive reading among all but the newest, so oldest is the
        // oldest real sample, up to a minute back, not the largest. Heap [200, 0, 230, 255] gives
        // oldest 200 and growth 55, which passes the 50 limit.
        for (int i = 0; i < count - 1 && oldest <= 0; oldest = mb[i], i++) ;
        // oldest <= 0 is a first sample with nothing counted, and that is growth out of thin air.
        return oldest > 0 && mb[count - 1] - oldest >= minute;
    }

    /// <summary>
    /// Whether this many log lines in one second count as a flood.
    /// </summary>
    public static bool Flood(int logLines) => logLines >= FloodLines;

    /// <summary>
    /// Whether the heap now stands CollectOverMb or more above the quiet point, so that a
    /// garbage collection is worth asking for.
    /// </summary>
    public static bool Collect(long quietMb, long nowMb) => quietMb > 0 && nowMb - quietMb >= CollectOverMb;

    /// <summary>
    /// Whether a collection freed at least half of what the heap had grown above the
    /// quiet point before it.
    /// </summary>
    public static bool WasGarbage(long quietMb, long beforeMb, long afterMb) =>
        beforeMb > quietMb && (beforeMb - afterMb) * 2 >= beforeMb - quietMb;

    /// <summary>
    /// When a run of lines that keep failing the test is allowed through, and stopped.
    /// </summary>
    public sealed class Budget
    {
        /// <summary>When the current incident's first line was allowed.</summary>
        private double _first;

        /// <summary>
        /// _lastLine is when a line was last allowed, _lastAlarm is when any alarm came, allowed or
        /// not, and _lines is how many lines this incident has had.
        /// </summary>
        private double _lastLine;
        private double _lastAlarm;
        private int _lines;

        public int Lines => _lines;

        /// <summary>
        /// Whether the current incident is still open: within IncidentEndsSeconds of the
        /// last alarm, and no longer in all than IncidentMaxSeconds.
        /// </summary>
        public bool Open(double t)
            => _lines > 0 && t - _lastAlarm < IncidentEndsSeconds && t - _first < IncidentMaxSeconds;

        /// <summary>
        /// Whether a line is allowed now, keeping per-incident and per-second caps.
        /// Ends the previous incident if too long since the last alarm, and notes
        /// that the alarm happened either way.
        /// </summary>
        public bool Alarm(double t)
        {
            // A closed incident restarts the count. Because _lines starts at 0, the very first
            // alarm always opens a new incident.
            if (!Open(t)) _lines = 0;
            // Refused alarms still move this, so an alarm that keeps firing keeps the incident
            // open until IncidentMaxSeconds closes it.
            _lastAlarm = t;

            // After twenty lines an incident writes nothing more; later alarms only keep it open.
            if (_lines >= LinesPerIncident) return false;

            // The first six lines pass at any pace, and later ones only 30 seconds apart. With an
            // alarm every second, lines go out at 0 through 5 seconds, then at 35, 65 and so on up
            // to the twentieth.
            if (_lines >= FastLines && t - _lastLine < LineEverySeconds) return false;

            // _first is set by the incident's first line, so IncidentMaxSeconds counts from that
            // line.
            if (_lines == 0) _first = t;

            _lastLine = t;
            _lines++;
            return true;
        }
    }
}
