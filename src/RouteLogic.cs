namespace CarriageTracker; // Classification and pick rules for trade caravan routes.

public sealed record RouteSnap(string Key, string Move, string Spawner, Progress Stops, int Units, int UnitsOnMap, int Carts, bool Running, bool FailedRecently, string Id = null)
{
  public bool AtEndState => Move == "WaitForDespawn";
  public bool WaitingForSpawn => Spawner == "WaitingForSpawn";
  public bool Loop => Stops?.Loop is true;

  /// <summary>Stable identity; falls back to the key when no id is set.</summary>
  public string Ident => Id ?? Key;
}

public static class RouteLogic
{
  /// <summary>
  /// The order decides overlaps. A running route that failed recently is Running. A route waiting
  /// to despawn with no units is AtEnd, not Empty. A standing cart wins over the map count.
  /// </summary>
  public static RouteState Classify(RouteSnap s)
  {
    if (s.Running)
      return RouteState.Running;
    if (s.FailedRecently)
      return RouteState.Failed;
    if (s.AtEndState)
      return RouteState.AtEnd;
    if (s.Units == 0)
      return RouteState.Empty;
    if (s.Carts > 0)
      return RouteState.OnRoad;
    if (s.UnitsOnMap == 0)
      return RouteState.FrozenLeftover;
    return s.Loop ? RouteState.LoopLeftover : RouteState.CartLost;
  }

  /// <summary>
  /// Only these states are offered to Choose.
  /// </summary>
  public static bool IsFree(RouteState state)
    => state is RouteState.Empty or RouteState.AtEnd or RouteState.FrozenLeftover;

  public static PickGroup Group(RouteSnap s)
  {
    // Null stops and loops count as at start. AtEnd applies only to a non-loop route past its
    // first stop.
    if (s.Stops == null || s.Stops.AtStart || s.Loop) return PickGroup.AtStart;
    return s.AtEndState ? PickGroup.AtEnd : PickGroup.Midway;
  }

  /// <summary>
  /// Routes at the first or the last stop go first, then midway ones. Within a group the oldest
  /// start wins when rotating, otherwise a random one.
  /// </summary>
  public static int Choose(System.Collections.Generic.IReadOnlyList<RouteSnap> free, bool resetToStart, bool rotate, System.Func<string, System.DateTime> lastStart, System.Random rng)
  {
    var starts = new System.Collections.Generic.List<int>();
    var midway = new System.Collections.Generic.List<int>();
    for (int i = 0; i < free.Count; i++)
      (Group(free[i]) == PickGroup.Midway ? midway : starts).Add(i);

    // At-start and at-end routes share one pool, ahead of midway ones.
    if (starts.Count > 0)
      return OneOf(free, starts, rotate, lastStart, rng);
    // An empty list gives -1.
    if (midway.Count == 0)
      return -1;
    // Midway routes that will be reset to their first stop are picked like the others.
    if (resetToStart)
      return OneOf(free, midway, rotate, lastStart, rng);

    // The least finished route first.
    int best = midway[0];
    // The strict comparison keeps the earliest index on ties.
    foreach (var i in midway)
      if (Left(free[i]) > Left(free[best]))
        best = i;
    return best;
  }

  static int OneOf(System.Collections.Generic.IReadOnlyList<RouteSnap> free, System.Collections.Generic.List<int> idx, bool rotate, System.Func<string, System.DateTime> lastStart, System.Random rng)
  {
    int oldest = idx[0], newest = idx[0];
    foreach (var i in idx)
    {
      // Ties keep the earlier entry in idx.
      if (lastStart(free[i].Ident) < lastStart(free[oldest].Ident)) oldest = i;
      if (lastStart(free[i].Ident) > lastStart(free[newest].Ident)) newest = i;
    }
    if (rotate) return oldest;

    // Random pick that skips the route started last, unless none was ever started.
    var pool = new System.Collections.Generic.List<int>(idx);
    // When newest is MinValue, no route in the group was ever started. A single candidate is kept
    // either way.
    if (pool.Count > 1 && lastStart(free[newest].Ident) != System.DateTime.MinValue)
      pool.Remove(newest);
    return pool[rng.Next(pool.Count)];
  }

  static int Left(RouteSnap s) => s.Stops?.Left ?? 0;

  /// <summary>One line for the log: how many to start, by group.</summary>
  public static string Groups(System.Collections.Generic.IReadOnlyList<RouteSnap> free)
  {
    int a = 0, e = 0, m = 0;
    foreach (var s in free)
      switch (Group(s))
      {
        case PickGroup.AtStart: a++; break;
        case PickGroup.AtEnd: e++; break;
        default: m++; break;
      }
    return $"{a} at start, {e} at end, {m} midway";
  }

  /// <summary>
  /// A route stopped midway has to go back to its first stop. Loops and routes waiting to
  /// despawn never need it.
  /// </summary>
  public static bool NeedsReset(Progress stops, string move)
    => stops != null && !stops.Loop && !stops.AtStart && move != "WaitForDespawn";
}
