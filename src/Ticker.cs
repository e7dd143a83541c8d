/*
 * Drives the plugin once per Unity frame: unless stopped, it times each frame's work and hands the
 * elapsed milliseconds to MemoryWatch. Pending starts and memory tracking run every frame. The
 * tracker and auto-start run on a configurable interval, and the source-stops setting and repair
 * retries run every five seconds. Each stage has its own try block, so a failure is reported
 * through Plugin.Fail without skipping the stages after it.
 */
using System;
using System.Diagnostics;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using ProjectM;
using Unity.Entities;
using UnityEngine;

namespace CarriageTracker;

/// Plugin's main loop, held by a Unity GameObject.
public class Ticker : MonoBehaviour
{
    /// <summary>
    /// Next run of the tracker and auto-start; it starts at DateTime.MinValue, so both run on the
    /// first frame, as does the source step.
    /// </summary>
    private static DateTime _next;
    private static DateTime _nextSource;
    internal static bool Stopped;

    public Ticker(IntPtr ptr) : base(ptr) { }

    public void Update()
    {
        if (Stopped) return;
        long start = Stopwatch.GetTimestamp();
        MemoryWatch.FrameStart(start);
        Work();
        MemoryWatch.Frame((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency);
    }

    private static void Work()
    {
        if (Starter.Any)
        {
            try
            {
                var world = Caravans.ServerWorld();
                if (world != null) Starter.Update(world.EntityManager);
            }
            catch (Exception e) { Plugin.Fail("CarriageTracker start", e); }
        }
        try { Memory.Tick(); }
        catch (Exception e) { Plugin.Fail("CarriageTracker memory", e); }
        try { MemoryWatch.Tick(); }
        catch (Exception e) { Plugin.Fail("CarriageTracker memory watch", e); }
        var utc = DateTime.UtcNow;
        if (utc >= _next)
        {
            // Clamped to at least five seconds, so a setting of 0 or 2 still gives a 5-second
            // interval.
            _next = utc.AddSeconds(Math.Max(5, Settings.CheckSeconds.Value));
            try { Tracker.Tick(false); }
            catch (Exception e) { Plugin.Fail("CarriageTracker", e); }
            try { AutoStart.Tick(); }
            catch (Exception e) { Plugin.Fail("CarriageTracker auto", e); }
        }
        // Keep enforcing the source-stops setting and retrying repairs every
        // few seconds. Skipped while paused.
        if (utc >= _nextSource && !Starter.Paused)
        {
            _nextSource = utc.AddSeconds(5);
            try
            {
                var world = Caravans.ServerWorld();
                var prefabs = world == null ? null : Caravans.Prefabs(world);
                if (prefabs != null)
                {
                    // The source setting is applied before repairs are retried, both with the same
                    // prefab collection; neither runs while the world or its prefabs are
                    // unavailable.
                    Starter.ApplySource(world.EntityManager, prefabs);
                    Starter.RetryRepairs(world.EntityManager, prefabs);
                }
            }
            catch (Exception e) { Plugin.Fail("CarriageTracker source", e); }
        }
    }
}
