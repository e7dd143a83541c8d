using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Unity.Entities;
using Unity.Collections;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using UnityEngine.Profiling;
using UnityEngine.Scripting;

namespace CarriageTracker;

// Watches the server's memory: every ten seconds it reads the game heap and the memory the process holds,
// and when either grows or the log floods, writes one of a limited number of lines with the figures, the
// log counts, the frame timings and the mod's own state, to the log and to a file. Nothing is written in
// the first five minutes of a world.
internal static class MemoryWatch
{
    // The time base for the budgets; created when the plugin loads.
    private static readonly DateTime Origin = DateTime.UtcNow;

    /// <summary>
    /// Starts at now, so the first Tick takes a sample at once.
    /// </summary>
    private static DateTime _next = DateTime.UtcNow;
    private static DateTime _nextBase = DateTime.MinValue;
    private static DateTime _worldSince = DateTime.MinValue;     // when the server world was first seen
    private static readonly List<long> _heap = new List<long>(), _ram = new List<long>();
    private static readonly List<DateTime> _at = new List<DateTime>();

    // One set of lines for the game heap and another for everything else, so a line about one doesn't
    // crowd out a line about the other.
    private static readonly MemoryLogic.Budget _heapLines = new MemoryLogic.Budget();
    private static readonly MemoryLogic.Budget _otherLines = new MemoryLogic.Budget();

    // The world's object counts taken in a quiet stretch, at most every ten minutes; zero until taken.
    private static (int Total, int Prefab, int Networked) _base;
    internal static LogCounter Log;

    // The game heap's quiet size (zero until known), and whether a collection was already forced since.
    private static long _quietHeap;
    private static bool _collected;

    // The collector's run count at the last sample (-1 until read); a read that failed isn't tried again.
    private static int _collections = -1;
    private static bool _noCollections;

    // Frame counters, zeroed each sample: the frames, the mod's work in them, the longest of those, and
    // the longest gap between the starts of two frames.
    private static int _frames;
    private static double _workMs, _longestMs, _longestGapMs;
    private static long _lastFrameAt;

    // Keeps the longest gap between the starts of two frames.
    public static void FrameStart(long at)
    {
        // The first frame has no earlier start to measure a gap from.
        if (_lastFrameAt != 0)
        {
            // Stopwatch ticks to milliseconds: at a Frequency of 10,000,000, a gap of 2,500,000
            // ticks is 250 ms.
            double gap = (at - _lastFrameAt) * 1000.0 / Stopwatch.Frequency;
            if (gap > _longestGapMs) _longestGapMs = gap;
        }
        _lastFrameAt = at;
    }
    /// <summary>
    /// These add up until Tick copies and zeroes them, so each line covers one interval.
    /// </summary>
    public static void Frame(double ms)
    {
        _frames++;
        _workMs += ms;
        if (ms > _longestMs) _longestMs = ms;
    }

    // (everything, from prefabs, networked); (-1, -1, -1) without a server world.
    public static (int Total, int Prefab, int Networked) Objects()
    {
        var world = Caravans.ServerWorld();
        if (world == null) return (-1, -1, -1);
        var em = world.EntityManager;
        int total = em.UniversalQuery.CalculateEntityCount();
        int prefab = Queries.Get(em, "watch prefab", true, Ct<PrefabGUID>.RO).CalculateEntityCount();
        int networked = Queries.Get(em, "watch networked", true, Ct<PrefabGUID>.RO, Ct<NetworkId>.RO)
            .CalculateEntityCount();
        return (total, prefab, networked);
    }
    // "31200, from prefabs 3400, networked 12", or why there isn't one.
    public static string ObjectsText()
    {
        try
        {
            var o = Objects();
            // A negative total means there was no server world.
            return o.Total < 0 ? "world not ready" : $"{o.Total}, from prefabs {o.Prefab}, networked {o.Networked}";
        }
        catch (Exception e) { return "unknown (" + e.GetType().Name + ")"; }
    }

    // Keeps the last seven readings.
    private static void Keep(List<long> list, long mb)
    {
        list.Add(mb);
        // Seven readings ten seconds apart span about a minute.
        if (list.Count > MemoryLogic.Kept) list.RemoveAt(0);
    }
    // The last two readings and, with three or more, how long ago the oldest kept one was and what it was.
    private static string Was(List<long> list)
    {
        int n = list.Count;
        // Only called after Keep, so there is at least one reading; with one, just that figure is
        // shown.
        string figures = n >= 2 ? $"{list[n - 2]} -> {list[n - 1]}" : $"{list[n - 1]}";
        // _heap, _ram and _at get one entry per sample and the same cap, so _at[0] is the time of
        // list[0]; seven readings 10 s apart show "60 s ago".
        return n < 3 ? figures + " MB" : $"{figures} MB ({Math.Round((_at[n - 1] - _at[0]).TotalSeconds)} s ago {list[0]})";
    }
    public static void Tick()
    {
        var now = DateTime.UtcNow;
        if (now < _next) return;
        // If this Tick runs 3 s after _next, the reading covered 13 s, the span the log counts
        // below cover.
        double since = MemoryLogic.SampleSeconds + (now - _next).TotalSeconds;        // how long the last reading covered
        // Counted from now, not from the old _next, so a late Tick never causes a burst of
        // catch-up samples.
        _next = now.AddSeconds(MemoryLogic.SampleSeconds);

        long heap = 0, ram = 0;
        // A failed read keeps 0 as the reading, so the three lists stay in step.
        try { heap = Il2CppSystem.GC.GetTotalMemory(false) >> 20; } catch { }
        try { using (var self = Process.GetCurrentProcess()) ram = self.WorkingSet64 >> 20; } catch { }
        Keep(_heap, heap);
        Keep(_ram, ram);
        _at.Add(now);
        if (_at.Count > MemoryLogic.Kept) _at.RemoveAt(0);

        // Taken on every sample, the first five minutes included, so each count covers only the
        // last interval; null when no counter is set.
        var log = Log?.Take();
        int logTotal = 0;
        if (log != null) foreach (var kv in log) logTotal += kv.Value.Lines;
        int frames = _frames;
        double work = _workMs, worst = _longestMs, gap = _longestGapMs;
        _frames = 0;
        _workMs = 0; _longestMs = 0; _longestGapMs = 0;

        // The collector's runs since the last sample.
        int collectorRuns = -1;
        if (!_noCollections)
        {
            try
            {
                int c = Il2CppSystem.GC.CollectionCount(0);
                // The first successful read only sets the reference, so the interval's count stays
                // unknown (-1).
                if (_collections >= 0) collectorRuns = c - _collections;
                _collections = c;
            }
            catch { _noCollections = true; }
        }

        // The first minutes after the world comes up aren't a trend, so no line is written in the first
        // five; the stamp waits for the world.
        if (_worldSince == DateTime.MinValue)
        {
            // Until there is a server world nothing is stamped and no line is written.
            if (Caravans.ServerWorld() == null) return;
            _worldSince = now;
        }
        if ((now - _worldSince).TotalSeconds < MemoryLogic.QuietAfterStartSeconds) return;
        // Seconds since the plugin loaded, the time the budgets are given.
        double sinceLoad = (now - Origin).TotalSeconds;
        bool heapRun = MemoryLogic.HeapJump(_heap);
        bool ramRun = MemoryLogic.RamJump(_ram);
        bool flood = MemoryLogic.Flood(logTotal);
        if (!heapRun && !ramRun && !flood)
        {
            // While nothing grows, the quiet heap is kept current unless a heap line is open, and the
            // object counts are taken at most every ten minutes while no line is open.
            if (!_heapLines.Open(sinceLoad)) { _quietHeap = MemoryLogic.Quiet(_heap); _collected = false; }
            // _nextBase moves only when the counts are taken, so an open line postpones them
            // rather than skipping them; a failed count leaves the previous one.
            if (now >= _nextBase && !_heapLines.Open(sinceLoad) && !_otherLines.Open(sinceLoad)) { _nextBase = now.AddMinutes(10); try { _base = Objects(); } catch { } }
            return;
        }

        // Only a line the budgets allow goes out.
        bool heapAlarm = heapRun && _heapLines.Alarm(sinceLoad);
        bool alarm = heapAlarm;
        // Evaluated whatever the heap result, so this budget is asked on every run of process
        // growth or flood.
        if ((ramRun || flood) && _otherLines.Alarm(sinceLoad)) alarm = true;
        if (!alarm) return;

        var lines = heapAlarm ? _heapLines.Lines : _otherLines.Lines;
        var why = new List<string>();
        if (heapRun) why.Add("game heap grows");
        if (ramRun) why.Add("process grows");
        if (flood) why.Add("log floods");

        // The mod's own state now.
        string mod;
        try
        {
            var doomed = Doomed.Counts(now);
            mod = $"caravans {Tracker.Current.Count}, starts {Starter.RunCount}, trial {(Starter.HasTrial ? "yes" : "no")}, destroy queue {doomed.Item1}, "
                + $"icons {Icons.Live}, markers {Proxies.Live}, repeated errors {Plugin.Repeats}";
        }
        catch (Exception e) { mod = "unknown (" + e.GetType().Name + ")"; }

        // When the game heap grows past its quiet size, one collection is forced, once, to see how much
        // of the growth was garbage.
        if (_quietHeap == 0) _quietHeap = MemoryLogic.Quiet(_heap);
        string forced = "";
        // _collected is cleared only while nothing grows and no heap line is open, so one run of
        // heap growth forces at most one collection.
        if (heapRun && !_collected && MemoryLogic.Collect(_quietHeap, heap))
        {
            _collected = true;
            try
            {
                int before = -1, after = -1;
                try { before = Il2CppSystem.GC.CollectionCount(0); } catch { }
                long start = Stopwatch.GetTimestamp();
                Il2CppSystem.GC.Collect();
                // Read before the second timestamp, so the time shown includes this read.
                long freshHeap = Il2CppSystem.GC.GetTotalMemory(false) >> 20;
                double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                // The forced run moves the count too, so it's taken as the new reference.
                try { after = Il2CppSystem.GC.CollectionCount(0); } catch { }
                if (after >= 0) _collections = after;
                // An unchanged count means no collection ran; if the count before couldn't be
                // read, this test is skipped.
                string outcome = before >= 0 && after == before
                    ? "the collector did not run, so this says nothing about the memory"
                    : MemoryLogic.WasGarbage(_quietHeap, heap, freshHeap) ? "most of the growth was garbage"
                    : "most of the growth wasn't freed by one collection";
                forced = $"; forced collection: {heap} -> {freshHeap} MB in {Math.Round(ms)} ms, {outcome}";
            }
            catch (Exception e) { forced = "; forced collection failed (" + e.GetType().Name + ")"; }
        }
        // Total stays zero until the counts were taken with a world present, so no quiet figures
        // show before that.
        string when = _base.Total > 0 ? $" (when quiet: {_base.Total}, from prefabs {_base.Prefab}, networked {_base.Networked})" : "";
        string msg =
            $"CarriageTracker memory watch, line {lines} of {MemoryLogic.LinesPerIncident} ({string.Join(", ", why)}): "
            + $"game heap {Was(_heap)} (quiet {(_quietHeap > 0 ? _quietHeap.ToString() : "unknown")}), process in RAM {Was(_ram)}, "
            + $"plugins' .NET heap {GC.GetTotalMemory(false) >> 20} MB{forced}; "
            + $"collector runs in the interval {(collectorRuns < 0 ? "unknown" : collectorRuns.ToString())}, {UnityText()}; "
            + $"players online {PlayersText()}; newest save {SaveText()}; "
            + $"world objects {ObjectsText()}{when}; "
            + $"log lines in the last {Math.Round(since)} s: {LogText(log, logTotal)}; "
            + $"server frames {frames}, longest gap between frames {Math.Round(gap)} ms, the mod's work in them {Math.Round(work)} ms, longest {Math.Round(worst, 1)} ms; mod: {mod}";
        Plugin.Warn(msg);
        // The line always goes to the log; the file may refuse it.
        ToFile(msg);
    }

    // Unity's native memory, the collector's heap, and the collector's mode.
    private static string UnityText() =>
        $"Unity native {Mb(() => Profiler.GetTotalAllocatedMemoryLong())} MB of "
        + $"{Mb(() => Profiler.GetTotalReservedMemoryLong())} reserved, collector's heap "
        + $"{Mb(() => Profiler.GetMonoUsedSizeLong())} MB used of {Mb(() => Profiler.GetMonoHeapSizeLong())}, "
        + $"collector mode {Text(() => GarbageCollector.GCMode.ToString())}";
    private static string Mb(Func<long> read)
    {
        // Bytes to MB by shifting: 3,221,225,472 bytes gives 3072.
        try { return (read() >> 20).ToString(); } catch (Exception e) { return "unknown (" + e.GetType().Name + ")"; }
    }
    private static string Text(Func<string> read)
    {
        try { return read(); } catch (Exception e) { return "unknown (" + e.GetType().Name + ")"; }
    }

    // "1 of 3", connected users of all users.
    private static string PlayersText()
    {
        try
        {
            var world = Caravans.ServerWorld();
            if (world == null) return "unknown";
            var em = world.EntityManager;
            // A Temp array, disposed in the finally below even if a read throws.
            var users = Queries.Get(em, "User", false, Ct<User>.RO).ToEntityArray(Allocator.Temp);
            try
            {
                int connected = 0;
                foreach (var entity in users)
                    if (em.GetComponentData<User>(entity).IsConnected) connected++;
                return $"{connected} of {users.Length}";
            }
            finally { users.Dispose(); }
        }
        catch (Exception e) { return "unknown (" + e.GetType().Name + ")"; }
    }
    // The newest file in the server's save folder: its name, size and age.
    private static string SaveText()
    {
        try
        {
            // The save folder under the game's root.
            string folder = Path.Combine(BepInEx.Paths.GameRootPath, "save-data", "Saves");
            if (!Directory.Exists(folder)) return "folder not found";
            FileInfo newest = null;
            int counted = 0;
            bool all = true;
            foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                // Stops after 2000 files so a large save tree can't stall the sample; the newest
                // is then only among those looked at.
                if (++counted > 2000) { all = false; break; }
                var file = new FileInfo(path);
                if (newest == null || file.LastWriteTimeUtc > newest.LastWriteTimeUtc) newest = file;
            }
            if (newest == null) return "none";
            // Bytes to KB by shifting ten bits.
            return $"{newest.Name}, {newest.Length >> 10} KB, written {Math.Round((DateTime.UtcNow - newest.LastWriteTimeUtc).TotalSeconds)} s ago "
                + (all ? $"({counted} files)" : $"(of the first 2000 files looked at; there are more)");
        }
        catch (Exception e) { return "unknown (" + e.GetType().Name + ")"; }
    }

    // The log lines since the last sample by source, the five busiest first, each with its warnings and
    // errors and the first of them.
    private static string LogText(Dictionary<string, (int Lines, int WarningsOrErrors, string First)> log, int total)
    {
        if (log == null) return "not counted";
        // Every counted source has at least one line, so a zero total means no sources.
        if (total == 0) return "0";
        var ordered = new List<KeyValuePair<string, (int Lines, int WarningsOrErrors, string First)>>(log);
        // Sort isn't stable, so sources with equal counts may come in any order.
        ordered.Sort((a, b) => b.Value.Lines.CompareTo(a.Value.Lines));
        var parts = new List<string>();
        for (int i = 0; i < ordered.Count && i < 5; i++)
        {
            var (lines, bad, first) = ordered[i].Value;
            string extra = bad > 0 ? $", warnings and errors {bad}, the first: \"{first}\"" : "";
            parts.Add($"{ordered[i].Key} {lines}{extra}");
        }
        string rest = ordered.Count > 5 ? $"; {ordered.Count - 5} more sources" : "";
        return $"{total} ({string.Join("; ", parts)}{rest})";
    }

    private static bool _fileFailed, _fileFull;
    private static void ToFile(string line)
    {
        // Once the file couldn't be written, no later line tries again; the line still goes to the log
        // from the caller.
        if (_fileFailed) return;
        try
        {
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "CarriageTracker-memory.txt");
            var existing = new FileInfo(path);
            // Over a megabyte, lines go to the log only; that is said once.
            if (existing.Exists && existing.Length > 1048576)
            {
                // The notice is given once each time the file is found full.
                if (!_fileFull)
                    Plugin.Warn("CarriageTracker memory watch: CarriageTracker-memory.txt is over 1 MB, new lines go to the log only. Delete the file to have them there again.");
                _fileFull = true;
                return;
            }
            // Cleared here so that after the file is deleted or shrunk, the notice is given again
            // when it fills.
            _fileFull = false;
            // The file stamps lines with local time; the log line carries no stamp from here.
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch (Exception e)
        {
            // Set before the warning, so this warning is written once.
            _fileFailed = true;
            Plugin.Warn($"CarriageTracker memory watch: can't write CarriageTracker-memory.txt ({e.GetType().Name}: {e.Message}); the lines stay in the log only");
        }
    }
}
