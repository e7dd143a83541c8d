/*
 * A Unity component whose Update runs every frame unless Stopped is set, timing Work and passing
 * the milliseconds to MemoryWatch. Work runs pending starts, the memory ticks, then the tracker
 * check and auto-start on a clamped interval, and finally applies the source and retries repairs
 * every five seconds. Each step has its own try/catch routed to Plugin.Fail, so one throwing step
 * does not skip the ones after it.
 */
using Unity.Entities;
using UnityEngine;

namespace CarriageTracker
{
    public class Ticker : MonoBehaviour
    {
        /// <summary>
        /// Both times start at DateTime.MinValue, so the first frame runs both timed blocks.
        /// </summary>
        private static System.DateTime _next;
        private static System.DateTime _nextSource;
        /// <summary>
        /// Plugin.Unload sets this before destroying the component; after that Update skips even
        /// the timing.
        /// </summary>
        internal static bool Stopped;

        public Ticker(System.IntPtr ptr) : base(ptr) { }

        public void Update()
        {
            if (Stopped) return;
            var mark = System.Diagnostics.Stopwatch.GetTimestamp();
            MemoryWatch.FrameStart(mark);
            Work();
            // Ticks become milliseconds: 30,000 ticks at a Frequency of 10,000,000 gives 3.0 ms.
            MemoryWatch.Frame((System.Diagnostics.Stopwatch.GetTimestamp() - mark) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        }

        // Kept out of Update() so that every return path counts: the cost of every
        // frame then includes the ECS work done here.
        private static void Work()
        {
            L.UseDefault();

            if (Starter.Any)
            {
                try
                {
                    var world = Caravans.ServerWorld();
                    if (world != null) Starter.Update(world.EntityManager);
                }
                catch (System.Exception e)
                {
                    Plugin.Fail("CarriageTracker start", e);
                }
            }

            try
            {
                Memory.Tick();
            }
            catch (System.Exception e)
            {
                Plugin.Fail("CarriageTracker memory", e);
            }
            try
            {
                MemoryWatch.Tick();
            }
            catch (System.Exception e)
            {
                Plugin.Fail("CarriageTracker memory watch", e);
            }

            var now = System.DateTime.UtcNow;
            if (now >= _next)
            {
                // The interval never goes below five seconds: CheckSeconds 2 gives 5 s, 30 gives
                // 30 s. It is set before the calls, so a throwing tick still waits a full
                // interval.
                _next = now.AddSeconds(System.Math.Max(5, Settings.CheckSeconds.Value));
                try
                {
                    Tracker.Tick(false);
                }
                catch (System.Exception e)
                {
                    Plugin.Fail("CarriageTracker", e);
                }

                try
                {
                    AutoStart.Tick();
                }
                catch (System.Exception e)
                {
                    Plugin.Fail("CarriageTracker auto", e);
                }
            }

            // Apply the source every five seconds, once the game world exists.
            if (now >= _nextSource && !Starter.Paused)
            {
                _nextSource = now.AddSeconds(5);
                try
                {
                    var world = Caravans.ServerWorld();
                    // _nextSource is already advanced, so a missing world or prefab set is retried
                    // five seconds later, not every frame.
                    if (world == null) return;
                    var prefabs = Caravans.Prefabs(world);
                    if (prefabs == null) return;
                    Starter.ApplySource(world.EntityManager, prefabs);
                    Starter.RetryRepairs(world.EntityManager, prefabs);
                }
                catch (System.Exception e)
                {
                    Plugin.Fail("CarriageTracker source", e);
                }
            }
        }
    }
}
