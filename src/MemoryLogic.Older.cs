using System.Collections.Generic;

namespace CarriageTracker;

/// <summary>Memory watchdog rules.</summary>
public static class MemoryLogic
{
  public const int SampleSeconds = 10;         // Collector cadence.
  /// <summary>
  /// Seven samples ten seconds apart span six gaps, so the oldest is 60 seconds before the newest.
  /// </summary>
  public const int Kept = 7;                   // Ring size: 60 seconds.
  public const long HeapMinuteMb = 50;         // Managed-heap jump over one minute.
  public const long RamStepMb = 100;           // Process-memory jump over one sample cycle.
  public const long RamMinuteMb = 300;         // Process-memory jump over one minute.
  public const int FloodLines = 500;           // Lines in one window that count as a flood.
  public const int QuietAfterStartSeconds = 300;
  public const int LineEverySeconds = 30;      // Past the fast lines, one incident line at most every 30 seconds.
  public const int LinesPerIncident = 20;      // Then quiet.
  public const int IncidentEndsSeconds = 600;  // No alarms for 10 minutes ends the session.
  public const int IncidentMaxSeconds = 3600;  // One session at most an hour.
  public const int FastLines = 6;
  public const long CollectOverMb = 300;       // Growth over the quiet level that calls for a collection.

  /// <summary>Managed heap grew by a minute's threshold across the kept samples.</summary>
  public static bool HeapJump(IReadOnlyList<long> mb) => Grew(mb, long.MaxValue, HeapMinuteMb);

  /// <summary>Process memory grew by a step or by a minute's threshold.</summary>
  public static bool RamJump(IReadOnlyList<long> mb) => Grew(mb, RamStepMb, RamMinuteMb);

  /// <summary>
  /// Samples of zero or less count as missing. The step test needs the last two samples to be
  /// valid. The minute test compares the last sample with the oldest valid one before it. HeapJump
  /// passes long.MaxValue, which no difference of two positive samples can reach, so only the
  /// minute test applies to the heap.
  /// </summary>
  static bool Grew(IReadOnlyList<long> mb, long step, long minute)
  {
    int n = mb.Count;
    if (n < 2 || mb[n - 1] <= 0)
      return false;
    if (mb[n - 2] > 0 && mb[n - 1] - mb[n - 2] >= step)
      return true;

    // The oldest valid sample is the baseline.
    long first = 0;
    // This stops at the first positive sample. For [0, 400, ..., 710] with a 300 MB minute, the
    // baseline is 400 and the growth of 310 fires.
    for (int i = 0; i < n - 1 && first <= 0; i++)
      first = mb[i];
    return first > 0 && mb[n - 1] - first >= minute;
  }

  public static bool Flood(int logLines) => logLines >= FloodLines;

  /// <summary>
  /// A quiet level of 0 means there was no valid sample, so no collection is called for. With quiet
  /// 500 and now 800, this returns true.
  /// </summary>
  public static bool Collect(long quietMb, long nowMb) => quietMb > 0 && nowMb - quietMb >= CollectOverMb;

  /// <summary>Whether a collection gave back at least half of the growth over the quiet level.</summary>
  public static bool WasGarbage(long quietMb, long beforeMb, long afterMb)
    => beforeMb > quietMb && (beforeMb - afterMb) * 2 >= beforeMb - quietMb;

  /// <summary>The lowest valid sample, or 0 when there is none.</summary>
  public static long Quiet(IReadOnlyList<long> mb)
  {
    long low = 0;
    foreach (var v in mb)
      if (v > 0 && (low == 0 || v < low))
        low = v;
    return low;
  }

  public sealed class Budget // Session log budget state.
  {
    double _first, _lastLine, _lastAlarm;
    int _lines;

    public int Lines => _lines;

    /// <summary>
    /// A budget with no lines is never open, so the first alarm always starts a session.
    /// </summary>
    public bool Open(double t) => _lines > 0 && t - _lastAlarm < IncidentEndsSeconds && t - _first < IncidentMaxSeconds;

    /// <summary>Whether this alarm gets a line. Every alarm restarts the ten-minute quiet wait.</summary>
    public bool Alarm(double t)
    {
      // Once a session has closed, the count restarts and _first is set again below.
      if (!Open(t))
        _lines = 0;
      // Set even for alarms that get no line, so a steady stream of alarms keeps the session open
      // until the one-hour cap.
      _lastAlarm = t;
      if (_lines >= LinesPerIncident)
        return false;
      // The first six alarms get a line each. After that, at most one line per 30 seconds, up to
      // twenty lines in all.
      if (_lines >= FastLines && t - _lastLine < LineEverySeconds)
        return false;
      if (_lines == 0)
        _first = t;
      _lastLine = t;
      _lines++;
      return true;
    }
  }
}
