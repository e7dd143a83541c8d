/*
 * Writes a periodic memory and bookkeeping line to the log. `Tick` can be called often: it returns
 * at once until the ten-minute deadline passes. It then gathers process, heap and counter figures
 * from the rest of the mod and logs them. Running totals from the previous line are kept, so each
 * bracketed figure is a difference.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Il2CppInterop.Runtime;
using ProjectM;
using Unity.Collections;
using Unity.Entities;

namespace CarriageTracker;

// Every ten minutes, writes one line reporting memory in use. It shows the process figures
// from the operating system, the game's heap and the plugins' .NET heap, and what the mod
// keeps count of. That covers caravans followed, icons on caravans and the mod's own
// markers, the stale icons it removed, and the game's destroy queue with its retries and
// give-ups. It also gives the number of repeated errors that were not written.
static class Memory
{
	static readonly TimeSpan Every = TimeSpan.FromMinutes(10);

	// The totals as of the last line, so the figures in brackets give what changed since then.
	static DateTime _next  = DateTime.UtcNow + Every;
	/// <summary>
	/// These start at zero, so the first line's brackets count from the start.
	/// </summary>
	static long _iconsMade, _iconsDropped, _markersMade, _markersDropped;
	static long _orphans;
	static long _retries, _gaveUp;
	static long _repeats;

	// The totals per reason for removal, as of the last line.
	static readonly Dictionary<DropWhy, long> _iconsBy = new Dictionary<DropWhy, long>();
	static readonly Dictionary<DropWhy, long> _markersBy = new Dictionary<DropWhy, long>();

	// Lists each reason whose total grew since the last line, with the growth, and
	// brings `before` up to the current totals.
	static string Why(Dictionary<DropWhy, long> now, Dictionary<DropWhy, long> before)
	{
		var parts = new List<string>();

		foreach (var one in now)
		{
			// If Orphan stood at 7 last time and is 10 now, `since` is 3 and "orphan 3" is listed.
			// A reason seen for the first time counts from zero.
			var since = one.Value - (before.TryGetValue(one.Key, out var was) ? was : 0);
			if (since > 0) parts.Add(one.Key.ToString().ToLowerInvariant() + " " + since);
			// The baseline moves forward as it is read, so `Why` must run only once per dictionary
			// per line.
			before[one.Key] = one.Value;
		}

		return parts.Count > 0 ? ": " + string.Join(", ", parts) : "";
	}

	public static void Tick()
	{
		var now = DateTime.UtcNow;
		if (now < _next) return;
		// The next deadline is taken from now rather than the old deadline, so a late tick does
		// not bring a burst of catch-up lines.
		_next = now + Every;

		Plugin.FlushRepeats();

		// The operating system's figures for this process; a failed reading is named rather than thrown.
		string whole;
		try
		{
			// Shifting by 20 divides by 1,048,576 and rounds down, so 1,500,000,000 bytes shows as
			// 1430 MB.
			using (var process = Process.GetCurrentProcess())
				whole = $"process {process.PrivateMemorySize64 >> 20} MB private, {process.WorkingSet64 >> 20} MB in RAM";
		}
		catch (Exception error)
		{
			whole = "process memory unknown (" + error.GetType().Name + ")";
		}

		// The game's own heap.
		string heap;
		// Passing false reads the heap size without forcing a collection first.
		try { heap = $"{Il2CppSystem.GC.GetTotalMemory(false) >> 20} MB"; }
		catch (Exception error) { heap = "unknown (" + error.GetType().Name + ")"; }

		var (pending, late, stuck) = Doomed.Counts(now);

		Plugin.Info($"CarriageTracker memory: {whole}; game heap {heap}, plugins' .NET heap {GC.GetTotalMemory(false) >> 20} MB; " +
			$"world objects {MemoryWatch.ObjectsText()}; mod: caravans {Tracker.Current.Count}, starts {Starter.RunCount}; " +
			$"icons on caravans {Icons.Live} of {Icons.InWorld} (made {Icons.Made - _iconsMade}, removed {Icons.Dropped - _iconsDropped}{Why(Icons.DroppedBy, _iconsBy)}); " +
			$"markers the mod's {Proxies.Live} of {Proxies.InWorld} (made {Proxies.Made - _markersMade}, removed {Proxies.Dropped - _markersDropped}{Why(Proxies.DroppedBy, _markersBy)}; " +
			$"stale icons removed {Proxies.Orphans - _orphans}); " +
			$"destroy queue {pending}, of them over a minute {late}, of them given up {stuck} " +
			$"(tried again {Doomed.Retries - _retries}, given up {Doomed.GaveUp - _gaveUp}); " +
			$"repeated errors not written {Plugin.Repeats - _repeats}. Numbers in brackets and of errors: since the last line");

		// The baselines move forward only after the line is written, while the per-reason
		// baselines were already moved inside `Why`.
		_iconsMade = Icons.Made; _iconsDropped = Icons.Dropped;
		_markersMade = Proxies.Made; _markersDropped = Proxies.Dropped; _orphans = Proxies.Orphans;
		_retries = Doomed.Retries; _gaveUp = Doomed.GaveUp;
		_repeats = Plugin.Repeats;
	}
}
