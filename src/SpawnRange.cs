using System.Collections.Generic;

namespace CarriageTracker;

/// <summary>
/// Spawner range values: 90 is the working range, a tiny positive value blocks spawning, and a
/// value over 1000 marks the start state.
/// </summary>
public static class SpawnRange
{
  public const float NormalY = 90f;
  public const float BlockedY = 0.001f;
  public const float StartY = 100000f;
  public const int NormalMinRespawn = 1000, NormalMaxRespawn = 2700;

  /// <summary>
  /// BlockedY lies inside this band. X is not consulted.
  /// </summary>
  public static bool IsBlocked(float x, float y) => y > 0f && y < 0.01f;

  public static bool IsZero(float x, float y) => x == 0f && y == 0f;

  /// <summary>
  /// X is not consulted.
  /// </summary>
  public static bool IsStart(float x, float y) => y > 1000f;
  /// <summary>
  /// NaN fails. The range 1..1000 is inclusive and excludes the blocked and start values.
  /// </summary>
  public static bool SaneRange(float y) => !float.IsNaN(y) && y is >= 1f and <= 1000f;
  public static bool SaneTimers(double min, double max) => min > 0 && max >= min;
  public static bool Idle(string spawnerState) => spawnerState is "WaitingForSpawn" or "WaitingForDespawn";

  /// <summary>
  /// While the mod alone owns a spawner that waits to spawn, the range is kept blocked.
  /// Otherwise a blocked or zero range is opened to the normal value.
  /// </summary>
  public static float? SourceTarget(bool modOnly, bool waitingForSpawn, float x, float y, float normalY = NormalY)
  {
    // Null means nothing to write. A range in the start state is left as it is.
    if (modOnly && waitingForSpawn)
      return IsBlocked(x, y) ? null : BlockedY;
    return IsBlocked(x, y) || IsZero(x, y) ? normalY : null;
  }

  /// <summary>
  /// A saved blocked or zero range is never put back as is.
  /// </summary>
  public static float RestoreY(float savedX, float savedY, float normalY = NormalY) => IsBlocked(savedX, savedY) || IsZero(savedX, savedY) ? normalY : savedY;

  /// <summary>Whether a leftover range needs restoring: blocked, zero or in the start state.</summary>
  public static bool CleanupOpens(float x, float y) => IsBlocked(x, y) || IsZero(x, y) || IsStart(x, y);

  /// <summary>Whether both timers are zero.</summary>
  public static bool TimersZero(double min, double max) => min == 0 && max == 0;

  /// <summary>
  /// Most common sane range among the other spawners. Ties and single values return null so the
  /// normal range stays in charge.
  /// </summary>
  public static float? LearnRange(IEnumerable<float> otherPatrols)
  {
    var seen = new Dictionary<float, int>();
    foreach (var y in otherPatrols)
      if (SaneRange(y))
        seen[y] = seen.TryGetValue(y, out int n) ? n + 1 : 1;
    return Common(seen);
  }

  /// <summary>Same rule for the spawner timers. Null keeps the defaults.</summary>
  public static (double, double, double)? LearnTimers(IEnumerable<(double, double, double)> routes)
  {
    var seen = new Dictionary<(double, double, double), int>();
    foreach (var t in routes)
      if (SaneTimers(t.Item2, t.Item3) && t.Item1 > 0)
        seen[(t.Item1, t.Item2, t.Item3)] = seen.TryGetValue((t.Item1, t.Item2, t.Item3), out int n) ? n + 1 : 1;
    return Common(seen);
  }

  static T? Common<T>(Dictionary<T, int> seen) where T : struct
  {
    T? best = null;
    int bestN = 0, secondN = 0;
    foreach (var kv in seen)
      if (kv.Value > bestN) { secondN = bestN; bestN = kv.Value; best = kv.Key; }
      else if (kv.Value > secondN) secondN = kv.Value;
    // A value needs at least two votes and a strict lead. {90:3, 60:3} gives null, {90:2} gives
    // 90, and {90:1} gives null.
    return bestN >= 2 && bestN > secondN ? best : null;
  }
}
