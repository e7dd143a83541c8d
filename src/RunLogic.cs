using System;
using System.Collections.Generic;

namespace CarriageTracker;

/// <summary>State of one run of a route.</summary>
public sealed class RunState
{
  public DateTime Started;
  public RunPhase Phase;

  public bool Spawned;
  public DateTime SpawnedAt;
  public DateTime LastGrow;
  public bool Restored;              // Spawner settings are restored.
  public bool LostAny;               // A unit was seen missing: only replacements are accepted.
  public readonly HashSet<(int Family, int Variant)> Known = new();
  public readonly Dictionary<(int Family, int Variant), DateTime> SeenAt = new();
  public bool HadCart, CartGone;
  public DateTime ReadySince;        // When the route first looked parked; zero otherwise.
  public DateTime AtEndSince;        // When the run was first seen at its end; zero otherwise.
}

/// <summary>Decisions from one look at the squad.</summary>
public sealed class SquadStep
{
  public bool JustSpawned;
  public bool Assembled;
  public readonly List<(int, int)> Replacements = new(); // Accepted while LostAny only.
  public readonly List<(int, int)> OverLimit = new();    // Over the squad limit.
  public readonly List<(int, int)> Remaining = new();    // Already known or accepted.
}

public static class RunLogic
{
  // Assembly: ended by any missing unit (losses), otherwise by a quiet window or a maximum.
  public static readonly TimeSpan AssemblyQuiet = TimeSpan.FromSeconds(90);
  public static readonly TimeSpan AssemblyMax = TimeSpan.FromMinutes(4);

  public static readonly TimeSpan WakeMax = TimeSpan.FromSeconds(20);
  public static readonly TimeSpan WakeSettle = TimeSpan.FromSeconds(3);

  public static readonly TimeSpan EndGrace = TimeSpan.FromMinutes(2);
  public static readonly TimeSpan SpawnBuffMax = TimeSpan.FromSeconds(10);

  // Distances in metres.
  public const float WakeMoved = 5f;
  public const float SamePlace = 20f;

  public static WakeStep ReadyToArm(RunState s, DateTime now, bool atEndState, bool atStartIndex, float movedMeters, bool spawnerIdle)
  {
    // All four conditions must hold on every look. A single miss clears ReadySince, so the three
    // seconds must be unbroken.
    bool parked = !atEndState && atStartIndex && movedMeters >= WakeMoved && spawnerIdle;
    if (parked)
    {
      if (s.ReadySince == default) s.ReadySince = now;
      if (now - s.ReadySince >= WakeSettle) return WakeStep.Arm;
    }
    else
      s.ReadySince = default;

    // WakeMax counts from Started, not from parking. A route parked from 18 s has not settled by
    // 20 s, so it gives up.
    return now - s.Started >= WakeMax ? WakeStep.GiveUp : WakeStep.Wait;
  }

  /// <summary>A route waiting to despawn starts by waking; otherwise the run is armed at once.</summary>
  public static RunPhase FirstPhase(string move) => move == "WaitForDespawn" ? RunPhase.Waking : RunPhase.Armed;

  /// <summary>
  /// One look at the squad. New units join the known set until the squad is full; after a loss
  /// they count as replacements once the expected size is reached.
  /// </summary>
  public static SquadStep Squad(RunState s, DateTime now, bool atEnd, IReadOnlyList<(int, int)> units, int maxSquad, int expected = 0)
  {
    var step = new SquadStep();

    // Units seen while at the end do not start the spawn clock.
    if (!s.Spawned && units.Count > 0 && !atEnd)
    {
      s.Spawned = true;
      s.SpawnedAt = now;
      s.LastGrow = now;
      step.JustSpawned = true;
    }

    // Before the spawn, units pass through without joining Known.
    if (!s.Spawned)
    {
      step.Remaining.AddRange(units);
      return step;
    }

    // Any unit missing from this snapshot is gone for good.
    var seen = new HashSet<(int, int)>(units);
    // LostAny is set when any known unit is absent, and it never clears.
    if (!s.LostAny)
      foreach (var k in s.Known)
        if (!seen.Contains(k)) { s.LostAny = true; break; }

    foreach (var k in units)
    {
      if (s.Known.Contains(k))
        step.Remaining.Add(k);
      else
      {
        // After a loss, new units still join Known until it reaches expected. With expected 5 and
        // three known, two more join. An expected of 0 makes every new unit a replacement.
        if (s.LostAny && (expected <= 0 || s.Known.Count >= expected))
          step.Replacements.Add(k);
        else if (s.Known.Count >= maxSquad)
          step.OverLimit.Add(k);
        else
        {
          s.Known.Add(k);
          s.SeenAt[k] = now;
          s.LastGrow = now;
          step.Remaining.Add(k);
        }
      }
    }

    // Reported on every look until the caller sets Restored. For example, 90 s with no growth, or
    // 4 minutes after the spawn.
    if (!s.Restored && (s.LostAny || now - s.LastGrow >= AssemblyQuiet || now - s.SpawnedAt >= AssemblyMax))
      step.Assembled = true;
    return step;
  }

  /// <summary>Whether the run, or the given unit, is past the spawn buff window.</summary>
  public static bool PastSpawn(RunState s, (int Family, int Variant)? unit, DateTime now)
  {
    if (!s.Spawned) return false;
    var at = s.SpawnedAt;
    // Only units that joined Known have a time of their own. Any other unit is never past the
    // window.
    if (unit.HasValue && !s.SeenAt.TryGetValue(unit.Value, out at)) return false;
    return now - at >= SpawnBuffMax;
  }

  public static RunEnd Outcome(RunState s, DateTime now, int remaining, int carts, bool atEnd, TimeSpan spawnTimeout, TimeSpan maxRun, out bool cartJustLost, bool loop = false)
  {
    cartJustLost = false;
    // A loss is flagged once, only after a cart was seen and while units remain.
    if (carts > 0)
      s.HadCart = true;
    else if (s.HadCart && !s.CartGone && remaining > 0)
    {
      s.CartGone = true;
      cartJustLost = true;
    }

    // Spawn timeout comes first, with a strict comparison.
    if (!s.Spawned && now - s.Started > spawnTimeout) return RunEnd.NoSpawn;
    if (s.Spawned && remaining == 0) return RunEnd.Done;

    if (loop && s.CartGone)
      return RunEnd.LoopCartLost;

    if (s.Spawned && atEnd)
    {
      // The first at-end look only records the time. Leaving the end resets it, so the two minutes
      // must be continuous.
      if (s.AtEndSince == default) s.AtEndSince = now;
      else if (now - s.AtEndSince >= EndGrace) return RunEnd.StuckAtEnd;
    }
    else
      s.AtEndSince = default;

    // Measured from Started, whether or not anything spawned.
    return now - s.Started > maxRun ? RunEnd.Timeout : RunEnd.None;
  }
}
