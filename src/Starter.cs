using System;
using System.Collections.Generic;
using System.Reflection;
using ProjectM;
using ProjectM.Scripting;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace CarriageTracker
{
    // Starts of carriage routes. The spawn range is changed so the game spawns the squad right away,
    // the old squad and its cart are despawned, and the patrol may be put back to its first stop.
    // After that the squad is watched: replacements are removed and the units are kept awake. Once
    // the squad is assembled, the spawner settings are given back.
    internal static class Starter
    {
        /// <summary>
        /// Earliest UTC time at which Update does work again. Each working pass moves it one second
        /// ahead, so the run loop executes at most once a second however often Update is called.
        /// </summary>
        private static DateTime _nextUpdate;
        /// <summary>
        /// Patrol key to the UTC time of its last failed or given-up start. RecentlyFailed blocks
        /// the patrol for 60 minutes from that time; TryStart, QueueRepair and the NoSpawn and
        /// GiveUp endings of UpdateRun write it.
        /// </summary>
        private static Dictionary<ValueTuple<int, int>, DateTime> FailedAt => S.FailedAt;
        /// <summary>
        /// Throttle for NormalOf: before this UTC time an unlearned normal is returned without
        /// reading the other patrols again.
        /// </summary>
        private static DateTime _learnNext;
        /// <summary>
        /// Makes NormalOf's not-learned warning and its read-failure warning appear only once,
        /// whichever of the two comes first.
        /// </summary>
        private static bool _learnWarned;

        /// <summary>
        /// Number of carriage routes the game has by itself. RemoveTrial and TrialFind treat a
        /// higher count from Routes.All as a sign that a copy is still in the world.
        /// </summary>
        public const int GameRoutes = 15;
        /// <summary>
        /// Spawner fields that Begin saves into Run.Saved, Arm zeroes and RestoreSpawner writes
        /// back; PlayerRange is handled next to them in each of those places.
        /// </summary>
        private static readonly string[] TimingFields =
            { "RespawnTimeModifier", "MinRespawnTime", "MaxRespawnTime" };

        /// <summary>
        /// Cache of component types by game type name. A null entry remembers a type that wasn't
        /// found, so Tag logs its warning only once per name and later calls skip the lookup.
        /// </summary>
        private static readonly Dictionary<string, ComponentType?> Tags = new Dictionary<string, ComponentType?>();
        // Fields whose write must succeed; the others only warn.
        private static readonly HashSet<string> Required = new HashSet<string>
        {
            "PlayerRange", "RespawnTimeModifier", "MinRespawnTime", "MaxRespawnTime",
        };

        /// <summary>
        /// Identity of an entity as (Index, Version), the key of every set and dictionary here; a
        /// reused index with a new version therefore counts as a different entity.
        /// </summary>
        private static ValueTuple<int, int> Key(Entity e) => new ValueTuple<int, int>(e.Index, e.Version);

        // The lists below live in the per-world state.
        private static State S => WorldState.Of<State>();
        private static List<Run> Runs => S.Runs;
        /// <summary>
        /// True while at least one start is tracked or a trial caravan exists, the two things
        /// Update works on.
        /// </summary>
        public static bool Any => Runs.Count > 0 || _trial != null;
        internal static int RunCount => Runs.Count;
        /// <summary>
        /// Compares Entity values, so both Index and Version must match for a patrol to count as
        /// running.
        /// </summary>
        public static bool IsRunning(Entity patrol) => Runs.Exists(r => r.Patrol == patrol);
        // Blocked for an hour after a failed start.
        public static bool RecentlyFailed(Entity patrol) =>
            FailedAt.TryGetValue(Key(patrol), out DateTime t) && DateTime.UtcNow < t.AddMinutes(60);

        /// <summary>Auto-started carriage routes whose cart is still on the road; 0 counts all acts.</summary>
        public static int AutoCount(int act = 0)
        {
            int count = 0;
            foreach (Run r in Runs)
            {
                // A run counts while it is Auto, RunLogic has not marked its cart gone, and it
                // belongs to the requested act; with act 0 every act matches. Example: auto runs
                // in acts 1, 1 and 2, all carts on the road, give 2 for act 1 and 3 for act 0.
                if (r.Auto && !r.State.CartGone && (act == 0 || r.Act == act)) count++;
            }
            return count;
        }

        /// <summary>
        /// Resolves a game type through GameTypes.Find, wraps it as a read-write ComponentType and
        /// caches the result, null included. Every caller treats null as "skip this step", so a
        /// type the game lacks only loses that one tag operation instead of failing a start.
        /// </summary>
        private static ComponentType? Tag(string name)
        {
            if (Tags.TryGetValue(name, out ComponentType? cached)) return cached;
            Type? type = GameTypes.Find(name);
            // Il2CppType.From maps the interop proxy type to the runtime type, which
            // ComponentType.ReadWrite needs.
            ComponentType? result = type == null ? null : ComponentType.ReadWrite(Il2CppInterop.Runtime.Il2CppType.From(type));
            if (type == null) Plugin.Warn($"CarriageTracker start: game type {name} not found");
            Tags[name] = result;
            return result;
        }

        /// <summary>
        /// Removes the component only when its type is known and the entity has it, so repeated
        /// calls and unknown types do nothing.
        /// </summary>
        private static void RemoveTag(EntityManager em, Entity e, string name)
        {
            ComponentType? ct = Tag(name);
            if (ct != null && em.HasComponent(e, ct.Value)) em.RemoveComponent(e, ct.Value);
        }

        /// <summary>
        /// Mirror of RemoveTag: adds only when the type is known and absent, so adding twice is
        /// harmless.
        /// </summary>
        private static void AddTag(EntityManager em, Entity e, string name)
        {
            ComponentType? ct = Tag(name);
            if (ct != null && !em.HasComponent(e, ct.Value)) em.AddComponent(e, ct.Value);
        }

        // Sets a field of a struct boxed as object.
        private static void SetField(object boxed, string name, object? value)
        {
            try
            {
                // Works on the box itself: FieldInfo.SetValue on a boxed struct changes that box,
                // not the entity, so every caller writes the same object back with
                // SetComponentData afterwards.
                FieldInfo f = boxed.GetType().GetField(name)
                              ?? throw new MissingFieldException(boxed.GetType().Name, name);
                // A value of another numeric type is converted to the field's type.
                if (value != null && f.FieldType != value.GetType() && value is IConvertible) value = Convert.ChangeType(value, f.FieldType);
                // Example: Arm passes the int 0; for a float field ChangeType first turns it into
                // 0f, since SetValue throws on a type mismatch.
                f.SetValue(boxed, value);
            }
            catch (Exception e)
            {
                // Only the four names in Required turn a failure into an exception that aborts the
                // caller. A failed PlayerRange write therefore stops Begin or Arm, while a failed
                // CurrentBusStopIndex write in ResetToStart only logs a warning.
                if (Required.Contains(name)) throw new InvalidOperationException($"can't set spawner field {name}: {e.Message}", e);
                Plugin.Warn($"CarriageTracker start: can't set spawner field {name}: {e.Message}");
            }
        }

        /// <summary>
        /// Called on every pass for each remaining unit and cart. The first time a unit is seen its
        /// DisableWhenNoPlayersInRange tag is removed and its key stored in run.Awake, which tells
        /// Finish whom to give the tag back; a unit the game already froze
        /// (DisabledDueToNoPlayersInRange) has that marker removed and is enabled again.
        /// </summary>
        private static void KeepAwake(EntityManager em, Run run, Entity unit, float3 patrolPos)
        {
            // HashSet.Add returns false for a key already in Awake, so the freeze tag is removed
            // only once per unit even though this runs every second.
            if (run.Awake.Add(Key(unit))) RemoveTag(em, unit, "DisableWhenNoPlayersInRange");
            ComponentType? st = Tag("DisabledDueToNoPlayersInRange");
            if (st != null && em.HasComponent(unit, st.Value))
            {
                em.RemoveComponent(unit, st.Value);
                em.SetEnabled(unit, true);
                // A unit woken off the map is put at the patrol position.
                if (!Caravans.OnMap(Caravans.PositionOf(em, unit)))
                {
                    // Whichever of the two transform components the entity carries is written;
                    // either one, both or neither may be present.
                    if (Caravans.Has<Translation>(em, unit)) em.SetComponentData(unit, new Translation { Value = patrolPos });
                    if (Caravans.Has<LocalTransform>(em, unit))
                    {
                        LocalTransform lt = em.GetComponentData<LocalTransform>(unit);
                        lt.Position = patrolPos;
                        em.SetComponentData(unit, lt);
                    }
                }
                Plugin.Trace($"CarriageTracker start: unit {unit.Index}:{unit.Version} was frozen, woke it up");
            }
        }

        /// <summary>Starts the route; returns text for the chat of the player.</summary>
        public static string Start(Lang lang, EntityManager em, Routes.Route route, Entity userEntity,
                                   bool auto = false, int act = 0, string note = "")
        {
            // The success flag is dropped: the chat text explains both outcomes.
            TryStart(em, route, userEntity, out LateText text, auto, act, note);
            return text.In(lang);
        }

        /// <summary>Starts the route; false when it wasn't started, the text says why.</summary>
        public static bool TryStart(EntityManager em, Routes.Route route, Entity userEntity, out LateText text,
                                    bool auto = false, int act = 0, string note = "")
        {
            Entity patrol = route.Patrol;
            GameCheck.Ensure();
            // The checks run in this order: game support, pause, an already running start of the
            // same patrol, then a pending repair. Each refusal returns false with a deferred text
            // and writes nothing to the patrol.
            if (!GameCheck.StartsOk)
            {
                // A LateText holds a function of the language, so the message is only built when
                // In(lang) is called for the player who reads it.
                text = new LateText(lang => L.T(lang, "start.broken", GameCheck.Missing));
                return false;
            }
            if (Paused) { text = new LateText(lang => L.T(lang, "cleanup.paused")); return false; }
            if (IsRunning(patrol)) { text = new LateText(lang => L.T(lang, "start.already", Routes.Name(lang, route))); return false; }
            if (AwaitsRepair(patrol))
            {
                // A route waiting for its settings to be given back gets them first.
                try
                {
                    // Done before the start so Begin saves normal values; if it throws, the start
                    // is refused and the ticket stays in RepairQueue for RetryRepairs.
                    RepairRoute(em, route);
                    RepairQueue.Remove(Key(patrol));
                    Plugin.Info($"CarriageTracker: route {route.Key} patrol {patrol.Index}:{patrol.Version} got its settings back before a start");
                }
                catch (Exception e)
                {
                    Plugin.Warn($"CarriageTracker start: route {route.Key} not started, its settings still can't be given back: {e.Message}");
                    text = new LateText(lang => L.T(lang, "start.repairing", Routes.Name(lang, route)));
                    return false;
                }
            }
            // Begin throws on any failure; nothing from it is caught inside.
            try { text = Begin(em, route, userEntity, auto, act, note); return true; }
            catch (Exception e)
            {
                // A run that was already added goes on and is tracked; otherwise the route is repaired.
                bool tracked = IsRunning(patrol);
                string how = "; the start goes on and is tracked";
                if (!tracked)
                {
                    // The failure time starts the one-hour block, and the patrol leaves
                    // BlockedRoutes before RepairRoute rewrites its spawner.
                    FailedAt[Key(patrol)] = DateTime.UtcNow;
                    BlockedRoutes.Remove(Key(patrol));
                    try { how = RepairRoute(em, route) ? "; its settings were given back, auto-start skips it for an hour" : "; nothing of the start had been written into it yet, auto-start skips it for an hour"; }
                    catch (Exception re)
                    {
                        // If the repair fails too, the patrol gets a ticket that RetryRepairs
                        // works through until the settings are back.
                        QueueRepair(patrol, route.Key, true);
                        how = $"; giving its settings back failed too ({re.Message}), tried again every 5 s; auto-start skips it for an hour";
                    }
                }
                Plugin.Error($"CarriageTracker start: route {route.Key} patrol {patrol.Index}:{patrol.Version} failed: {e}{how}");
                text = new LateText(lang => L.T(lang, tracked ? "start.goingon" : "start.error", Routes.Name(lang, route)));
                // True when the run is tracked despite the error, so callers treat the route as
                // started.
                return tracked;
            }
        }

        /// <summary>
        /// Does the start and returns the chat text; exceptions reach TryStart. The order matters:
        /// the old squad and carts are destroyed first, the stops are read before ResetToStart can
        /// change them, the spawner values are saved before Arm or the closed range overwrite them,
        /// and the Run joins Runs only after every write, so a failure before then leaves nothing
        /// tracked for TryStart to find.
        /// </summary>
        private static LateText Begin(EntityManager em, Routes.Route route, Entity userEntity, bool auto, int act, string note)
        {
            Entity patrol = route.Patrol;
            var run = new Run { Patrol = patrol, Route = route.Key, User = userEntity, Auto = auto, Act = act };
            run.State.Started = DateTime.UtcNow;

            List<Entity> units = Routes.ActiveUnits(em, patrol);
            List<Entity> carts = Routes.CartsOf(em, units);
            // Both lists were built before any destroy call; carts go before the units they are
            // looked up from.
            foreach (Entity c in carts) DestroyUtility.Destroy(em, c, DestroyDebugReason.None);
            foreach (Entity u in units) DestroyUtility.Destroy(em, u, DestroyDebugReason.None);

            // The route's stops are read before the reset.
            Progress before = Routes.StopsOf(em, patrol);
            float3 pos = Caravans.PositionOf(em, patrol);
            run.StartPos = pos;

            // ResetToStart runs only with the setting on. It gives false when RouteLogic finds no
            // need to move the patrol or when its write fails, so run.Reset records only a reset
            // that happened.
            bool reset = Settings.ResetToStart.Value && ResetToStart(em, patrol, before);
            run.Reset = reset;
            // With no stop data the route counts as one with an end.
            run.Loop = before?.Loop ?? false;
            // 0 when the composition buffer is missing or unreadable; RunLogic.Squad gets it as
            // run.Expected, and the log then shows "?".
            run.Expected = SquadSize(em, patrol);

            // Boxed once so fields can be read and written by name; every change to it must be
            // followed by SetComponentData with the same box.
            object sp = em.GetComponentData<UnitCompositionSpawner>(patrol);
            // Only the listed values are kept.
            run.Saved["PlayerRange"] = sp.GetType().GetField("PlayerRange")?.GetValue(sp);
            // A field missing from the struct saves null, and RestoreSpawner skips null entries.
            foreach (string name in TimingFields) run.Saved[name] = sp.GetType().GetField(name)?.GetValue(sp);

            // A start's range or timers left on the patrol are not kept as its normal ones.
            Normal normal = NormalOf(em, patrol);
            // A range SpawnRange.IsStart recognises is left over from an earlier start. Saving it
            // as is would make RestoreSpawner write it back, so X 0 with the normal Y from
            // NormalOf is saved instead.
            if (run.Saved["PlayerRange"] is float2 pr && SpawnRange.IsStart(pr.x, pr.y))
            {
                run.Saved["PlayerRange"] = new float2(0f, normal.RangeY);
                Plugin.Warn($"CarriageTracker start: route {route.Key} had a start's spawn range, its normal one is restored after this start");
            }
            // The same for timers: zeroed ones from an earlier start are replaced in Saved by the
            // three normal values, so the end of this start leaves normal timers.
            if (TimersZero(sp))
            {
                run.Saved["RespawnTimeModifier"] = normal.Modifier;
                run.Saved["MinRespawnTime"] = normal.MinRespawn;
                run.Saved["MaxRespawnTime"] = normal.MaxRespawn;
                Plugin.Warn($"CarriageTracker start: route {route.Key} had a start's respawn timers, its normal ones are restored after this start");
            }

            // A route at its last stop is woken first and armed only once it is back at its first stop.
            run.State.Phase = RunLogic.FirstPhase(Routes.MoveStatus(em, patrol));
            // Armed writes the wide range and zero timers now. Otherwise the range gets a
            // near-zero Y so nothing spawns while the route walks back to its first stop, and
            // UpdateRun calls Arm later.
            if (run.State.Phase == RunPhase.Armed) Arm(em, run);
            else
            {
                SetField(sp, "PlayerRange", new float2(0f, SpawnRange.BlockedY));
                em.SetComponentData(patrol, (UnitCompositionSpawner)sp);
            }

            // The patrol loses both freeze markers and is enabled so it keeps moving with no
            // player near; Finish adds DisableWhenNoPlayersInRange back.
            RemoveTag(em, patrol, "DisableWhenNoPlayersInRange");
            RemoveTag(em, patrol, "DisabledDueToNoPlayersInRange");
            em.SetEnabled(patrol, true);

            // Read again after a possible reset, so the log and the chat text show the stop the
            // patrol now holds.
            Progress stops = Routes.StopsOf(em, patrol);
            Runs.Add(run);
            Plugin.Info($"CarriageTracker start: patrol {patrol.Index}:{patrol.Version} route {route.Key}" +
                        $"{(auto ? $" (auto, act {act}{note})" : "")}, stop {stops?.Log}" +
                        $"{(reset ? " (put back from stop " + before?.Log + ")" : "")} at ({Math.Round(pos.x)}, {Math.Round(pos.z)}), " +
                        $"squad of {(run.Expected > 0 ? run.Expected.ToString() : "?")}, " +
                        $"removed {units.Count} units and {carts.Count} carts" +
                        (run.State.Phase == RunPhase.Waking ? "; at its last stop: waking it before the squad may spawn" : ""));

            // Picks the extra chat text: the reset note when the patrol was moved back, otherwise
            // the midway note when RouteLogic still finds it away from its first stop.
            bool midway = RouteLogic.NeedsReset(stops, Routes.MoveStatus(em, patrol));
            int unitCount = units.Count;
            int cartCount = carts.Count;
            return new LateText(lang => L.T(lang, "start.ok", Routes.Name(lang, route), unitCount, cartCount, Routes.StopText(lang, stops))
                                        + (reset ? L.T(lang, "start.reset", Routes.StopText(lang, before))
                                         : midway ? L.T(lang, "start.midway") : ""));
        }

        // Largest composition group: the size the squad should normally have.
        private static int SquadSize(EntityManager em, Entity patrol)
        {
            try
            {
                if (!em.HasBuffer<UnitCompositionGroupEntry>(patrol)) return 0;
                DynamicBuffer<UnitCompositionGroupEntry> groups = em.GetBuffer<UnitCompositionGroupEntry>(patrol);
                int max = 0;
                // Example: groups of 4, 6 and 5 units give 6; an empty buffer gives 0.
                for (int i = 0; i < groups.Length; i++) max = Math.Max(max, groups[i].UnitsCount);
                return max;
            }
            catch (Exception e)
            {
                Plugin.Warn($"CarriageTracker start: squad size of patrol {patrol.Index}:{patrol.Version} unknown: {e.Message}");
                return 0;
            }
        }

        // Route start: the game sees a player in range and spawns right at the patrol.
        private static void Arm(EntityManager em, Run run)
        {
            object sp = em.GetComponentData<UnitCompositionSpawner>(run.Patrol);
            // A PlayerRange Y this large puts any player in range, and with the timers zeroed the
            // spawner has no wait left.
            SetField(sp, "PlayerRange", new float2(0f, SpawnRange.StartY));
            foreach (string name in TimingFields) SetField(sp, name, 0);
            // RespawnTime goes back to its default too, so no stored respawn time remains on the
            // spawner.
            ResetField(sp, "RespawnTime");
            em.SetComponentData(run.Patrol, (UnitCompositionSpawner)sp);
            // Phase changes only after the write, so a failed write leaves the run in Waking and
            // UpdateRun tries to arm again on its next pass.
            run.State.Phase = RunPhase.Armed;
        }

        // The route starts again from its first stop.
        private static bool ResetToStart(EntityManager em, Entity patrol, Progress stops)
        {
            // Nothing is written when RouteLogic finds the patrol at its start already; the result
            // is false then.
            if (!RouteLogic.NeedsReset(stops, Routes.MoveStatus(em, patrol))) return false;
            try
            {
                object gp = em.GetComponentData<GlobalPatrolState>(patrol);
                // Current and target stop both become the first stop, and the move status is set
                // to WaitingForPath when the enum has that value, so the patrol waits for a path
                // from there.
                SetField(gp, "CurrentBusStopIndex", stops.Start);
                SetField(gp, "TargetBusStopIndex", stops.Start);
                em.SetComponentData(patrol, (GlobalPatrolState)gp);
                object mp = em.GetComponentData<MovePatrolState>(patrol);
                FieldInfo? status = mp.GetType().GetField("Status");
                if (status != null && status.FieldType.IsEnum &&
                    Enum.IsDefined(status.FieldType, "WaitingForPath"))
                {
                    status.SetValue(mp, Enum.Parse(status.FieldType, "WaitingForPath"));
                    em.SetComponentData(patrol, (MovePatrolState)mp);
                }
                // True even when the Status value doesn't exist; only an exception gives false.
                return true;
            }
            catch (Exception e)
            {
                Plugin.Warn($"CarriageTracker start: can't put patrol {patrol.Index}:{patrol.Version} back to the start: {e.Message}");
                return false;
            }
        }

        // Puts the spawner settings back. Idempotent.
        private static void RestoreSpawner(EntityManager em, Run run)
        {
            // A destroyed patrol has nothing to restore, and Finish then marks the run restored.
            if (!em.Exists(run.Patrol)) return;
            object sp = em.GetComponentData<UnitCompositionSpawner>(run.Patrol);
            foreach (KeyValuePair<string, object?> kv in run.Saved)
            {
                object? v = kv.Value;
                if (kv.Key == "PlayerRange" && v is float2 f2)
                    v = new float2(f2.x, SpawnRange.RestoreY(f2.x, f2.y, NormalOf(em, run.Patrol).RangeY));
                // Null entries, saved for fields that didn't exist, are skipped.
                if (v != null) SetField(sp, kv.Key, v);
            }
            // RespawnTime is cleared as in Arm, so the spawner carries no respawn time left from
            // the start.
            ResetField(sp, "RespawnTime");
            em.SetComponentData(run.Patrol, (UnitCompositionSpawner)sp);
        }

        // Clears one spawner field back to its default.
        private static void ResetField(object boxed, string name)
        {
            try
            {
                FieldInfo? f = boxed.GetType().GetField(name);
                if (f == null) { Plugin.Warn($"CarriageTracker start: spawner field {name} not found"); return; }
                // Value types get their default, 0 for numbers; reference types get null.
                f.SetValue(boxed, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            }
            catch (Exception e) { Plugin.Warn($"CarriageTracker start: can't reset spawner field {name}: {e.Message}"); }
        }

        /// <summary>
        /// Ends a run's effect on the game but never removes it from Runs; callers do that. A
        /// failed restore queues a repair and the rest still runs. Then the patrol may be blocked
        /// again for ModOnly or as a trial, gets its freeze tag back, and each current unit or cart
        /// whose key is in run.Awake gets it back too; units never kept awake are left as they are.
        /// </summary>
        private static void Finish(EntityManager em, Run run, string why)
        {
            // Restored stays true once set, so a Finish after assembly or a second Finish never
            // writes the spawner again.
            if (!run.State.Restored)
            {
                try
                {
                    RestoreSpawner(em, run);
                    run.State.Restored = true;
                }
                catch (Exception e)
                {
                    // The default failed flag also sets FailedAt, so auto-start skips the patrol
                    // for an hour.
                    QueueRepair(run.Patrol, run.Route);
                    Plugin.Error($"CarriageTracker start: {Id(run)}: can't give the route its settings back, will try again: {e.Message}");
                }
            }
            // Kept-awake units get their freeze tag back.
            int left = 0;
            if (em.Exists(run.Patrol))
            {
                BlockIfWaiting(em, run.Patrol);
                BlockTrial(em, run.Patrol);
                AddTag(em, run.Patrol, "DisableWhenNoPlayersInRange");
                var all = Routes.ActiveUnits(em, run.Patrol);
                var squad = new List<Entity>(all);
                // Carts are looked up only when units exist, as elsewhere in this class.
                if (all.Count > 0) squad.AddRange(Routes.CartsOf(em, all));
                foreach (Entity e in squad)
                {
                    if (run.Awake.Contains(Key(e)))
                    {
                        AddTag(em, e, "DisableWhenNoPlayersInRange");
                        left++;
                    }
                }
            }
            Plugin.Info($"CarriageTracker start: {Id(run)} finished after {Math.Round((DateTime.UtcNow - run.State.Started).TotalMinutes)} min: " +
                        $"{why}" + (left > 0 ? $", {left} units left may freeze again" : ""));
        }

        /// <summary>Finishes every running start; returns how many there were.</summary>
        public static int StopAll(EntityManager em)
        {
            // Counted before the loop, so a run whose Finish threw still counts as stopped.
            int n = Runs.Count;
            foreach (Run run in Runs)
            {
                try { Finish(em, run, "stopped by command"); }
                catch (Exception ex)
                {
                    // One run that can't be finished must not leave the rest running.
                    Plugin.Error($"CarriageTracker start: {run.Route} can't be finished: {ex.Message}");
                    QueueRepair(run.Patrol, run.Route);
                }
            }
            // Cleared once after the loop, since Runs cannot change while it is enumerated.
            Runs.Clear();
            return n;
        }

        /// <summary>
        /// One chat line per run: the patrol's description or a gone note, its current stop, an
        /// auto/act tag and its age in minutes, packed by ChatLines.Pack.
        /// </summary>
        public static List<string> Status(Lang lang, EntityManager em)
        {
            if (Runs.Count == 0) return new List<string> { L.T(lang, "status.none") };
            var lines = new List<string>();
            foreach (Run r in Runs)
            {
                string info = em.Exists(r.Patrol) ? Routes.Describe(lang, em, r.Patrol) : L.T(lang, "status.gone");
                string stop = Routes.StopText(lang, Routes.StopsOf(em, r.Patrol));
                // An empty stop text adds nothing to the line.
                if (stop.Length > 0) info += $", {stop}";
                lines.Add(L.T(lang, "status.item", Routes.Name(lang, r.Route, r.Patrol),
                                                   r.Auto ? L.T(lang, "status.auto", L.Act(lang, r.Act)) : "", info,
                                                   Math.Round((DateTime.UtcNow - r.State.Started).TotalMinutes)));
            }
            return ChatLines.Pack(lines, "; ");
        }

        // ──────────────────────────────────────────────────────── update

        public static void Update(EntityManager em)
        {
            DateTime now = DateTime.UtcNow;
            if (now < _nextUpdate) return;         // once a second
            _nextUpdate = now.AddSeconds(1);
            // Settings are clamped to minimums: at least 1 minute of spawn timeout, 10 minutes of
            // run length and 5 units per squad. Example: MaxRunMinutes set to 3 acts as 10.
            int spawnTimeout = Math.Max(1, Settings.SpawnTimeoutMinutes.Value);
            int limit = Math.Max(10, Settings.MaxRunMinutes.Value);
            int maxSquad = Math.Max(5, Settings.MaxSquadSize.Value);

            // prefabs is null when there is no server world yet; RemoveSpawnBuffs and AnimalOf
            // then do nothing.
            World? world = Caravans.ServerWorld();
            PrefabCollectionSystem? prefabs = world == null ? null : Caravans.Prefabs(world);

            // Walks backwards so RemoveAt(i) only shifts runs already visited.
            for (int i = Runs.Count - 1; i >= 0; i--)
            {
                Run run = Runs[i];
                // The fault of one run stays its own.
                try
                {
                    if (UpdateRun(em, prefabs, run, now, spawnTimeout, limit, maxSquad)) Runs.RemoveAt(i);
                    // Reset after every pass without an exception, so only errors in a row count
                    // toward the limit.
                    run.Errors = 0;
                }
                catch (Exception e)
                {
                    run.Errors++;
                    // Logged at the first and tenth error only. Example: errors on ten passes in a
                    // row log twice, then the run is finished and removed; one good pass in
                    // between starts the count over.
                    if (run.Errors == 1 || run.Errors == 10) Plugin.Error($"CarriageTracker start: route {run.Route}, error {run.Errors}: {e}");
                    if (run.Errors >= 10)
                    {
                        // Ten errors in a row: the run is broken, restore the spawner and move on.
                        try { Finish(em, run, "given up after 10 errors in a row"); }
                        catch (Exception fe) { Plugin.Error($"CarriageTracker start: route {run.Route} can't be finished: {fe.Message}"); }
                        Runs.RemoveAt(i);
                    }
                }
            }

            // TrialSweep only runs while a trial exists, and it returns at once when prefabs is
            // null.
            if (_trial != null)
                try { TrialSweep(world!, em, prefabs!, now); }
                catch (Exception e) { Plugin.Fail("trial", e); }
        }

        // Returns true when the run is over and must be removed from the list.
        private static bool UpdateRun(EntityManager em, PrefabCollectionSystem? prefabs, Run run, DateTime now,
                                      int spawnTimeout, int maxRun, int maxSquad)
        {
            // A patrol that no longer exists ends the run without Finish, as there is no spawner
            // left to restore.
            if (!em.Exists(run.Patrol)) return true;
            RunState state = run.State;

            // A woken route is armed once it is back at its first stop.
            float3 pos = Caravans.PositionOf(em, run.Patrol);
            // While waking, RunLogic.ReadyToArm weighs the time since start, the move status,
            // whether the stops say AtStart, the distance from StartPos and whether the spawner
            // waits for a spawn, and answers Wait, GiveUp or go on to arm.
            if (state.Phase == RunPhase.Waking)
            {
                Progress? stops = Routes.StopsOf(em, run.Patrol);
                float dist = Caravans.FlatDistance(pos, run.StartPos);
                var spawner = em.GetComponentData<UnitCompositionSpawner>(run.Patrol);
                string wakeState = spawner.SpawnerState.ToString();
                WakeStep wake = RunLogic.ReadyToArm(state, now, Routes.MoveStatus(em, run.Patrol) == "WaitForDespawn",
                                                     stops?.AtStart ?? false, dist, wakeState == "WaitingForSpawn");
                // Wait ends the pass here: before arming there is no squad to watch.
                if (wake == WakeStep.Wait) return false;
                string info = $"stop {stops?.Log} at ({Math.Round(pos.x)}, {Math.Round(pos.z)}), " +
                              $"{Math.Round(dist)} m from its last stop, " +
                              $"spawner {wakeState}, {Math.Round((now - state.Started).TotalSeconds)} s after waking";
                if (wake == WakeStep.GiveUp)
                {
                    Finish(em, run, $"the route didn't go back to its first stop by itself in {RunLogic.WakeMax.TotalSeconds} s ({info}); " +
                                    $"start given up, auto-start skips this route for an hour");
                    // Written after Finish, which may set it already through QueueRepair when the
                    // restore fails.
                    FailedAt[Key(run.Patrol)] = now;
                    Chat.Send(em, run.User, lang => L.T(lang, "start.wakefailed", Routes.Name(lang, run.Route, run.Patrol)));
                    return true;
                }
                // Arming falls through to the squad checks on the same pass.
                Arm(em, run);
                Plugin.Info($"CarriageTracker start: {Id(run)}: the game returned the route to its first stop ({info}); the squad may spawn");
            }

            // Units are indexed by key so the key lists RunLogic.Squad returns (Replacements,
            // OverLimit, Remaining) can be turned back into entities.
            List<Entity> units = Routes.ActiveUnits(em, run.Patrol);
            var byKey = new Dictionary<ValueTuple<int, int>, Entity>();
            var seen = new List<ValueTuple<int, int>>();
            foreach (Entity e in units) { byKey[Key(e)] = e; seen.Add(Key(e)); }
            string move = Routes.MoveStatus(em, run.Patrol);
            // A move status of WaitForDespawn is what this code treats as spawning mode, both here
            // and in Outcome.
            bool spawningMode = move == "WaitForDespawn";
            // RunLogic.Squad gets the unit keys in list order, the limit and the expected size,
            // together with the run state, and sorts the keys into replacements, units over the
            // limit and the remaining squad.
            SquadStep squad = RunLogic.Squad(state, now, spawningMode, seen, maxSquad, run.Expected);

            // JustSpawned marks the pass where the squad first appears; units[0] serves as the
            // spawn position for the log.
            if (squad.JustSpawned)
            {
                Chat.Send(em, run.User, lang => L.T(lang, "start.spawned", Routes.Name(lang, run.Route, run.Patrol)));
                Progress? at = Routes.StopsOf(em, run.Patrol);
                float3 spawnPos = Caravans.PositionOf(em, units[0]);
                float dist = Caravans.FlatDistance(spawnPos, run.StartPos);
                string where = $"CarriageTracker start: {Id(run)}: squad appeared at stop {at?.Log} at ({Math.Round(spawnPos.x)}, {Math.Round(spawnPos.z)}), " +
                               $"{Math.Round(dist)} m from where the route stood, " +
                               $"{Math.Round((now - state.Started).TotalSeconds)} s after the start";
                // Two warnings for a reset route: the squad appeared at a stop other than the
                // first, or within 20 of the starting position, in which case it must walk to the
                // first stop.
                if (run.Reset && at != null && !at.AtStart) Plugin.Warn($"{where}, although the route was put back to the start");
                else if (run.Reset && dist < RunLogic.SamePlace) Plugin.Warn($"{where}; put back to the start, but it appeared where the route stood: it walks to the first stop first");
                else Plugin.Info(where);
            }
            // Replacements and units over the limit are removed with their carts.
            var unitsRemove = new List<Entity>();
            foreach (ValueTuple<int, int> k in squad.Replacements) unitsRemove.Add(byKey[k]);
            foreach (ValueTuple<int, int> k in squad.OverLimit) unitsRemove.Add(byKey[k]);
            // Only the carts of the removed units are destroyed, before the units they were looked
            // up from.
            var carts = unitsRemove.Count > 0 ? Routes.CartsOf(em, unitsRemove) : new List<Entity>();
            foreach (Entity c in carts) DestroyUtility.Destroy(em, c, DestroyDebugReason.None);
            foreach (Entity u in unitsRemove) DestroyUtility.Destroy(em, u, DestroyDebugReason.None);
            if (squad.Replacements.Count > 0)
            {
                // Running totals for the logs only; they don't affect the run.
                run.Blocked += squad.Replacements.Count;
                Plugin.Warn($"CarriageTracker start: {Id(run)}: removed {squad.Replacements.Count} respawned guards " +
                            $"(total {run.Blocked})" + (carts.Count > 0 ? $" and {carts.Count} extra carts" : ""));
            }
            if (squad.OverLimit.Count > 0)
            {
                run.OverLimit += squad.OverLimit.Count;
                Plugin.Warn($"CarriageTracker start: {Id(run)}: squad over MaxSquadSize {maxSquad}, " +
                            $"removed {squad.OverLimit.Count} units (total {run.OverLimit})");
            }

            var remaining = new List<Entity>();
            foreach (ValueTuple<int, int> k in squad.Remaining) remaining.Add(byKey[k]);
            var cartsNow = remaining.Count > 0 ? Routes.CartsOf(em, remaining) : new List<Entity>();

            // Spawn buffs left after the spawn window are removed.
            foreach (ValueTuple<int, int> k in squad.Remaining)
                if (RunLogic.PastSpawn(state, k, now))
                    RemoveSpawnBuffs(em, prefabs, run, byKey[k], now);
            // Carts have no key of their own here, so PastSpawn is asked with the default key for
            // all of them.
            if (RunLogic.PastSpawn(state, default, now))
                foreach (Entity c in cartsNow)
                    RemoveSpawnBuffs(em, prefabs, run, c, now);

            // On the assembly pass the saved values go back and Restored is set, so Finish won't
            // write the spawner a second time.
            if (squad.Assembled)
            {
                RestoreSpawner(em, run);
                state.Restored = true;
                Plugin.Info($"CarriageTracker start: {Id(run)}: {(!state.LostAny ? $"squad assembled, {remaining.Count} units {Math.Round((now - state.SpawnedAt).TotalSeconds)} s after the first one" : $"a member was killed {Math.Round((now - state.SpawnedAt).TotalSeconds)} s after the first one appeared, {remaining.Count} units left")}; the route has its own settings back");
                LogAnimal(em, prefabs, run, remaining, "at assembly");
            }
            // Keeping awake goes on after assembly; a woken unit off the map is put at pos, the
            // patrol position read at the top of this pass.
            foreach (Entity u in remaining) KeepAwake(em, run, u, pos);
            foreach (Entity c in cartsNow) KeepAwake(em, run, c, pos);

            // cartLost is reported on the pass where the cart is found gone; run.Loop lets Outcome
            // choose LoopCartLost for routes without an end.
            RunEnd ending = RunLogic.Outcome(state, now, remaining.Count, cartsNow.Count, spawningMode,
                                             TimeSpan.FromMinutes(spawnTimeout), TimeSpan.FromMinutes(maxRun), out bool cartLost, run.Loop);
            if (cartLost)
            {
                Plugin.Info($"CarriageTracker start: {Id(run)}: the cart is gone, {remaining.Count} units go on to the end of the route; " +
                            $"not counted in auto-start limits any more");
                LogAnimal(em, prefabs, run, remaining, "after its cart was lost");
            }
            // Checked on every pass once the cart is gone, so an animal that becomes immortal
            // later is changed too.
            if (state.CartGone) MakeAnimalMortal(em, prefabs, run, remaining);

            var sp = em.GetComponentData<UnitCompositionSpawner>(run.Patrol);
            string statusLine = $"spawner={sp.SpawnerState} stop={Routes.StopsOf(em, run.Patrol)?.Log} units={remaining.Count}";
            // Traced only when the line differs from the last one, so an unchanged state is logged
            // once.
            if (statusLine != run.LastState)
            {
                Plugin.Trace($"CarriageTracker start: {Id(run)} {statusLine} move={move} at ({Math.Round(pos.x)}, {Math.Round(pos.z)})");
                run.LastState = statusLine;
            }

            // Every ending but the default calls Finish and returns true, so Update removes the
            // run; NoSpawn also starts the one-hour block.
            switch (ending)
            {
                case RunEnd.NoSpawn:
                    Finish(em, run, $"no units after {spawnTimeout} minutes; auto-start skips this route for an hour");
                    FailedAt[Key(run.Patrol)] = now;
                    Chat.Send(em, run.User, lang => L.T(lang, "start.failed", Routes.Name(lang, run.Route, run.Patrol), spawnTimeout));
                    return true;
                case RunEnd.Done:
                    Finish(em, run, "route completed or caravan destroyed");
                    Chat.Send(em, run.User, lang => L.T(lang, "start.done", Routes.Name(lang, run.Route, run.Patrol)));
                    return true;
                case RunEnd.LoopCartLost:
                    // Loop routes have no end: once the cart is gone the units keep walking by themselves.
                    Finish(em, run, $"the cart is gone on a route without an end; {remaining.Count} units circle on, " +
                                    "the route is free again once they freeze without players near");
                    Chat.Send(em, run.User, lang => L.T(lang, "start.done", Routes.Name(lang, run.Route, run.Patrol)));
                    return true;
                case RunEnd.StuckAtEnd:
                    // The squad stands at the last stop too long: despawn it and finish.
                    foreach (Entity c in cartsNow) DestroyUtility.Destroy(em, c, DestroyDebugReason.None);
                    foreach (Entity u in remaining) DestroyUtility.Destroy(em, u, DestroyDebugReason.None);
                    Finish(em, run, $"the squad stood at the last stop for {RunLogic.EndGrace.TotalMinutes} minutes; " +
                                    $"removed {remaining.Count} units and {cartsNow.Count} carts the game left there");
                    return true;
                case RunEnd.Timeout:
                    Finish(em, run, $"timeout {maxRun} minutes");
                    return true;
                default:
                    return false;
            }
        }

        private static string Id(Run run) =>
            $"patrol {run.Patrol.Index}:{run.Patrol.Version} route {run.Route}";

        // The animal unit of a squad, if it has one.
        private static Entity AnimalOf(EntityManager em, PrefabCollectionSystem? prefabs, List<Entity> units)
        {
            if (prefabs == null) return Entity.Null;
            foreach (Entity u in units)
            {
                // The first unit that Caravans.Classify calls Kind.Horse; Entity.Null when prefabs
                // are missing or no unit matches.
                if (Caravans.Has<PrefabGUID>(em, u) && Caravans.Classify(prefabs, em.GetComponentData<PrefabGUID>(u)).Item1 == Kind.Horse) return u;
            }
            return Entity.Null;
        }

        /// <summary>
        /// False for a unit without an Immortal component.
        /// </summary>
        private static bool IsImmortal(EntityManager em, Entity unit) =>
            Caravans.Has<Immortal>(em, unit) && em.GetComponentData<Immortal>(unit).IsImmortal;

        // One line for a unit: immortal state plus its buffs by name.
        private static string AnimalState(EntityManager em, PrefabCollectionSystem? prefabs, Entity unit)
        {
            var buffs = new List<string>();
            if (em.HasBuffer<BuffBuffer>(unit))
            {
                DynamicBuffer<BuffBuffer> b = em.GetBuffer<BuffBuffer>(unit);
                // At most 12 buffs are listed; a buff without a name in the lookup map shows its
                // GUID hash instead.
                for (int i = 0; i < b.Length && buffs.Count < 12; i++)
                {
                    PrefabGUID g = b[i].PrefabGuid;
                    buffs.Add(prefabs != null && prefabs._PrefabLookupMap.TryGetName(g, out string? n) ? n : g.GuidHash.ToString());
                }
            }
            return $"immortal={IsImmortal(em, unit)}, buffs: {(buffs.Count == 0 ? "none" : string.Join(", ", buffs))}";
        }

        // Removes the "Buff_General_Spawn_" buffs still on a unit after the spawn.
        private static void RemoveSpawnBuffs(EntityManager em, PrefabCollectionSystem? prefabs, Run run, Entity unit, DateTime now)
        {
            if (prefabs == null || !em.Exists(unit) || !em.HasBuffer<BuffBuffer>(unit)) return;
            DynamicBuffer<BuffBuffer> buffs = em.GetBuffer<BuffBuffer>(unit);
            var found = new List<(Entity entity, string name)>();
            // Collected first and destroyed after the loop, since destroying entities while
            // reading the buffer can make the DynamicBuffer invalid.
            for (int i = 0; i < buffs.Length; i++)
            {
                if (prefabs._PrefabLookupMap.TryGetName(buffs[i].PrefabGuid, out string? name) && name != null && name.StartsWith("Buff_General_Spawn_", StringComparison.Ordinal))
                    found.Add((buffs[i].Entity, name));
            }
            foreach ((Entity entity, string name) in found)
            {
                // Entries whose buff entity is null or already gone are skipped.
                if (entity == Entity.Null || !em.Exists(entity)) continue;
                DestroyUtility.Destroy(em, entity, DestroyDebugReason.ByScript);
                // Logged only the first time a buff is removed from a given unit.
                if (run.BuffsRemoved.Add(Key(unit)))
                {
                    string what = Caravans.Has<PrefabGUID>(em, unit) && prefabs._PrefabLookupMap.TryGetName(em.GetComponentData<PrefabGUID>(unit), out string? n) ? n : "unit";
                    Plugin.Info($"CarriageTracker start: {Id(run)}: {name} was still on {what} {unit.Index}:{unit.Version} " +
                                $"{Math.Round((now - run.State.SpawnedAt).TotalSeconds)} s after the squad appeared; removed it");
                }
            }
        }

        // Logs the animal's state; a squad without an animal is skipped.
        private static void LogAnimal(EntityManager em, PrefabCollectionSystem? prefabs, Run run, List<Entity> units, string when)
        {
            Entity unit = AnimalOf(em, prefabs, units);
            if (unit == Entity.Null) return;
            Plugin.Info($"CarriageTracker start: {Id(run)}: animal {when}: {AnimalState(em, prefabs, unit)}");
        }

        // An animal still immortal after its cart is lost is made mortal again.
        private static void MakeAnimalMortal(EntityManager em, PrefabCollectionSystem? prefabs, Run run, List<Entity> units)
        {
            // Acts only while the animal is still immortal; once it is made mortal the next check
            // finds nothing to do.
            Entity unit = AnimalOf(em, prefabs, units);
            if (unit == Entity.Null || !IsImmortal(em, unit)) return;
            Immortal immortal = em.GetComponentData<Immortal>(unit);
            immortal.IsImmortal = false;
            em.SetComponentData(unit, immortal);
            Plugin.Warn($"CarriageTracker start: {Id(run)}: the animal was still immortal after losing its cart; made it mortal");
        }

        // Any numeric field value as double; NaN when it isn't one.
        private static double Num(object? o)
        {
            // Example: a float 1.5 gives 1.5, while null, a float2 or a conversion that throws
            // gives NaN.
            try { return o is IConvertible c ? Convert.ToDouble(c) : double.NaN; }
            catch { return double.NaN; }
        }

        // True when the spawner carries a start's respawn timers.
        private static bool TimersZero(object boxed) =>
            SpawnRange.TimersZero(Num(Caravans.Field(boxed, "MinRespawnTime")), Num(Caravans.Field(boxed, "MaxRespawnTime")));

        // Normal spawner values as read from the game's other routes. Learned when the other routes
        // show a common range and a common timer set; until then the defaults stand in.
        internal readonly record struct Normal(float RangeY, double Modifier, double MinRespawn, double MaxRespawn, bool Learned);

        /// <summary>
        /// Used until learning succeeds, and as the fallback for each value learning leaves
        /// unknown; Learned false marks them as not read from the game.
        /// </summary>
        private static readonly Normal Defaults = new Normal(SpawnRange.NormalY, 1, SpawnRange.NormalMinRespawn, SpawnRange.NormalMaxRespawn, false);
        private static Normal _normal = Defaults;

        /// <summary>
        /// The result is shared by every patrol. The range Y is learned from the spawners of
        /// Routes.OtherPatrols, the three timers from the carriage routes in Routes.Known, each
        /// through SpawnRange. Only when both are learned does Learned become true, after which the
        /// value never changes.
        /// </summary>
        internal static Normal NormalOf(EntityManager em, Entity patrol)
        {
            if (_normal.Learned) return _normal;                     // a learned normal never changes back
            DateTime learnNow = DateTime.UtcNow;
            if (learnNow < _learnNext) return _normal;              // looked again every 30 s
            _learnNext = learnNow.AddSeconds(30);
            try
            {
                IReadOnlyList<Routes.Route> peers = Routes.Known;
                // With no known carriage routes the current value is returned, and the next look
                // waits 30 s.
                if (peers.Count == 0) return _normal;
                var ranges = new List<float>();                     // other patrols
                foreach (Entity p in Routes.OtherPatrols)
                {
                    if (!em.Exists(p) || !Caravans.Has<UnitCompositionSpawner>(em, p)) continue;
                    object o = em.GetComponentData<UnitCompositionSpawner>(p);
                    if (Caravans.Field(o, "PlayerRange") is float2 pr) ranges.Add(pr.y);
                }
                var timers = new List<(double, double, double)>();  // the carriage routes
                foreach (Routes.Route r in peers)
                {
                    if (!em.Exists(r.Patrol) || !Caravans.Has<UnitCompositionSpawner>(em, r.Patrol)) continue;
                    object o = em.GetComponentData<UnitCompositionSpawner>(r.Patrol);
                    timers.Add((Num(Caravans.Field(o, "RespawnTimeModifier")),
                                Num(Caravans.Field(o, "MinRespawnTime")), Num(Caravans.Field(o, "MaxRespawnTime"))));
                }
                float? learnedRange = SpawnRange.LearnRange(ranges);
                (double, double, double)? learnedTimers = SpawnRange.LearnTimers(timers);
                // Each value falls back on its own, so a learned range can be paired with default
                // timers while Learned stays false and learning goes on.
                _normal = new Normal(learnedRange ?? Defaults.RangeY, learnedTimers?.Item1 ?? Defaults.Modifier,
                                           learnedTimers?.Item2 ?? Defaults.MinRespawn, learnedTimers?.Item3 ?? Defaults.MaxRespawn, learnedRange != null && learnedTimers != null);
                if (_normal.Learned)
                {
                    // ownDefaults only changes the wording of the log line.
                    bool ownDefaults = _normal.RangeY == Defaults.RangeY && _normal.Modifier == Defaults.Modifier
                                       && _normal.MinRespawn == Defaults.MinRespawn && _normal.MaxRespawn == Defaults.MaxRespawn;
                    Plugin.Info($"CarriageTracker: normal spawner values read from the game: range {_normal.RangeY} m " +
                                $"({ranges.Count} other patrols), respawn {_normal.MinRespawn}-{_normal.MaxRespawn} s, modifier {_normal.Modifier} " +
                                $"({timers.Count} carriage routes)" + (ownDefaults ? "" : "; not the mod's defaults, the game's are used"));
                }
                else if (!_learnWarned)
                {
                    _learnWarned = true;
                    Plugin.Warn($"CarriageTracker: normal spawner values not read from the game yet: range {(learnedRange != null ? "known" : "unknown")} " +
                                $"({ranges.Count} other patrols), respawn timers {(learnedTimers != null ? "known" : "unknown")} ({timers.Count} carriage routes). " +
                                $"The mod's defaults stand in (range {Defaults.RangeY} m, respawn {Defaults.MinRespawn}-{Defaults.MaxRespawn} s); looked at again every 30 s");
                }
            }
            catch (Exception e)
            {
                if (!_learnWarned) Plugin.Warn($"CarriageTracker: normal spawner values can't be read from the game, the mod's defaults stand in: {e.Message}");
                _learnWarned = true;
            }
            return _normal;
        }

        // Normal respawn timing onto a spawner's struct; RespawnTime is cleared.
        private static void NormalTimers(object boxed, Normal n)
        {
            // SetField converts the doubles to the fields' types; as all three are Required, any
            // failure throws to the caller.
            SetField(boxed, "RespawnTimeModifier", n.Modifier);
            SetField(boxed, "MinRespawnTime", n.MinRespawn);
            SetField(boxed, "MaxRespawnTime", n.MaxRespawn);
            ResetField(boxed, "RespawnTime");
        }

        // ──────────────────────────────────────────────────────── repairs

        // Routes whose settings could not be written back, retried until they are back.
        private static Dictionary<ValueTuple<int, int>, string> RepairQueue => S.RepairQueue;

        /// <summary>
        /// Ticket from patrol key to route key. With failed set, FailedAt is written too and
        /// auto-start skips the patrol for an hour; RepairLeftovers passes false, so a startup
        /// repair failure doesn't block auto-start.
        /// </summary>
        private static void QueueRepair(Entity patrol, string route, bool failed = true)
        {
            RepairQueue[Key(patrol)] = route;
            if (failed) FailedAt[Key(patrol)] = DateTime.UtcNow;
        }

        private static bool AwaitsRepair(Entity patrol) => RepairQueue.ContainsKey(Key(patrol));

        /// <summary>Puts the normal settings back on routes waiting for it.</summary>
        public static void RetryRepairs(EntityManager em, PrefabCollectionSystem prefabs)
        {
            if (RepairQueue.Count == 0) return;
            foreach (Routes.Route r in Routes.All(em, prefabs))
            {
                if (!RepairQueue.ContainsKey(Key(r.Patrol))) continue;
                // A running start owns the spawner and restores it itself, so its ticket is
                // dropped without a repair.
                if (IsRunning(r.Patrol)) { RepairQueue.Remove(Key(r.Patrol)); continue; }
                try
                {
                    RepairRoute(em, r);
                    RepairQueue.Remove(Key(r.Patrol));
                    Plugin.Info($"CarriageTracker: route {r.Key} patrol {r.Patrol.Index}:{r.Patrol.Version} got its settings back on a retry");
                }
                catch (Exception e) { Plugin.Trace($"CarriageTracker: route {r.Key} still can't be repaired: {e.Message}"); }
            }
            // Tickets of routes that no longer exist are dropped.
            var tickets = new List<ValueTuple<int, int>>(RepairQueue.Keys);
            // The keys are copied first because the dictionary can't change while it is
            // enumerated; a ticket whose patrol key matches no current route is removed.
            foreach (ValueTuple<int, int> key in tickets)
                if (!Routes.All(em, prefabs).Exists(r => Key(r.Patrol) == key))
                    RepairQueue.Remove(key);
        }

        /// <summary>Startup pass: puts every carriage route that is not running back to its normal
        /// settings. Returns the number of repaired routes.</summary>
        public static int RepairLeftovers(EntityManager em, PrefabCollectionSystem prefabs)
        {
            int n = 0;
            foreach (Routes.Route r in Routes.All(em, prefabs))
            {
                if (IsRunning(r.Patrol) || !em.Exists(r.Patrol)) continue;
                try { if (RepairRoute(em, r)) n++; }
                catch (Exception e)
                {
                    // The route stays queued for RetryRepairs, and TryStart also tries this repair
                    // before any start of it.
                    QueueRepair(r.Patrol, r.Key, false);
                    Plugin.Error($"CarriageTracker: repair of route {r.Key} failed, will try again: {e.Message}");
                }
            }
            return n;
        }

        // false when the route had nothing to repair.
        private static bool RepairRoute(EntityManager em, Routes.Route r)
        {
            // Units and carts left without their freeze tag get it back.
            if (Tag("DisableWhenNoPlayersInRange") is ComponentType freezeTag)
            {
                List<Entity> squad = Routes.ActiveUnits(em, r.Patrol);
                var entities = new List<Entity>(squad);
                if (squad.Count > 0) entities.AddRange(Routes.CartsOf(em, squad));
                int frozen = 0;
                foreach (Entity e in entities)
                {
                    if (em.HasComponent(e, freezeTag)) continue;
                    AddTag(em, e, "DisableWhenNoPlayersInRange");
                    frozen++;
                }
                if (frozen > 0) Plugin.Info($"CarriageTracker: route {r.Key}: {frozen} units and carts left without freezing, restored");
            }

            object sp = em.GetComponentData<UnitCompositionSpawner>(r.Patrol);
            // Three leftovers are looked for: a start's PlayerRange, zeroed respawn timers and a
            // patrol without its freeze tag. With none of them the method returns false without
            // writing the spawner.
            bool range = Caravans.Field(sp, "PlayerRange") is float2 pr && SpawnRange.IsStart(pr.x, pr.y);
            bool timers = TimersZero(sp);
            bool noFreeze = Tag("DisableWhenNoPlayersInRange") is ComponentType freeze && !em.HasComponent(r.Patrol, freeze);
            if (!range && !timers && !noFreeze) return false;

            Normal normal = NormalOf(em, r.Patrol);
            // X goes back to 0 and Y to the normal range.
            if (range) SetField(sp, "PlayerRange", new float2(0f, normal.RangeY));
            // Without start timers only RespawnTime is cleared.
            if (timers) NormalTimers(sp, normal);
            else ResetField(sp, "RespawnTime");
            em.SetComponentData(r.Patrol, (UnitCompositionSpawner)sp);
            // True is returned even when only the freeze tag was missing, as the spawner was
            // written in any case.
            AddTag(em, r.Patrol, "DisableWhenNoPlayersInRange");
            Plugin.Info($"CarriageTracker: route {r.Key} patrol {r.Patrol.Index}:{r.Patrol.Version} had start settings left " +
                        $"(range {range}, timers {timers}, no freeze {noFreeze}), restored");
            return true;
        }

        /// <summary>Cleanup before a shutdown: finishes every start, removes the trial caravan, gives
        /// every route its normal settings and freeze tags back and pauses further starts.</summary>
        public static ValueTuple<int, int, int> Cleanup(EntityManager em, PrefabCollectionSystem prefabs)
        {
            // Set first so no start can begin during or after the cleanup; only Cleanup sets
            // Paused.
            Paused = true;
            int closed = StopAll(em);
            if (HasTrial)
                try { RemoveTrial(em); }
                catch (Exception e) { Plugin.Error($"CarriageTracker: the trial caravan can't be removed: {e.Message}. After the restart: .cvdiag trialfind"); }
            int reset = 0, frozen = 0;
            ComponentType? freeze = Tag("DisableWhenNoPlayersInRange");
            foreach (Routes.Route r in Routes.All(em, prefabs))
            {
                if (!em.Exists(r.Patrol)) continue;
                object sp = em.GetComponentData<UnitCompositionSpawner>(r.Patrol);
                bool changed = false;
                Normal normal = NormalOf(em, r.Patrol);
                try
                {
                    // SpawnRange.CleanupOpens, not IsStart, decides which ranges are reset here; a
                    // reset range gets X 0 and the normal Y.
                    if (Caravans.Field(sp, "PlayerRange") is float2 pr && SpawnRange.CleanupOpens(pr.x, pr.y))
                    {
                        SetField(sp, "PlayerRange", new float2(0f, normal.RangeY));
                        changed = true;
                    }
                    if (TimersZero(sp)) { NormalTimers(sp, normal); changed = true; }
                    if (changed)
                    {
                        em.SetComponentData(r.Patrol, (UnitCompositionSpawner)sp);
                        reset++;
                    }
                }
                catch (Exception e) { Plugin.Error($"CarriageTracker cleanup: route {r.Key} keeps its start settings: {e.Message}"); }

                // Freeze tags go back on every route's patrol, units and carts, started or not;
                // frozen counts units and carts, not patrols.
                if (freeze != null)
                {
                    AddTag(em, r.Patrol, "DisableWhenNoPlayersInRange");
                    var units = Routes.ActiveUnits(em, r.Patrol);
                    var entities = new List<Entity>(units);
                    if (units.Count > 0) entities.AddRange(Routes.CartsOf(em, units));
                    foreach (Entity e in entities)
                    {
                        if (em.HasComponent(e, freeze.Value)) continue;
                        AddTag(em, e, "DisableWhenNoPlayersInRange");
                        frozen++;
                    }
                }
            }
            // The block and repair bookkeeping is emptied after the pass.
            BlockedRoutes.Clear();
            RepairQueue.Clear();
            return (closed, reset, frozen);
        }

        // ──────────────────────────────────────────────────────── game spawning switch

        // Set by the cleanup: no start writes into a server that is going away.
        public static bool Paused { get; private set; }

        // Routes the mod keeps blocked from spawning their own squads.
        private static HashSet<ValueTuple<int, int>> BlockedRoutes => S.BlockedRoutes;
        // The warning is said once per route.
        private static HashSet<ValueTuple<int, int>> WarnedRoutes => S.WarnedRoutes;

        // Writes one spawner's PlayerRange Y, keeping its X.
        private static void SetRangeY(EntityManager em, Entity patrol, UnitCompositionSpawner sp, float x, float y)
        {
            // The struct arrives by value, so it is boxed for SetField and that box is written
            // back.
            object boxed = sp;
            SetField(boxed, "PlayerRange", new float2(x, y));
            em.SetComponentData(patrol, (UnitCompositionSpawner)boxed);
        }

        /// <summary>Blocks a patrol whose spawner is idle, when game spawning is switched off.</summary>
        private static void BlockIfWaiting(EntityManager em, Entity patrol)
        {
            // Does nothing when paused, without game support, with ModOnly off or for a gone
            // patrol. Only an idle spawner is touched, with the target Y from
            // SpawnRange.SourceTarget, using the default normal Y.
            if (Paused || !GameCheck.StartsOk || !Settings.ModOnly || !em.Exists(patrol)) return;
            UnitCompositionSpawner sp = em.GetComponentData<UnitCompositionSpawner>(patrol);
            if (!SpawnRange.Idle(sp.SpawnerState.ToString())) return;
            if (Caravans.Field(sp, "PlayerRange") is not float2 range) return;
            if (SpawnRange.SourceTarget(true, true, range.x, range.y, Defaults.RangeY) is not float target) return;
            try { SetRangeY(em, patrol, sp, range.x, target); BlockedRoutes.Add(Key(patrol)); }
            catch (Exception e) { Plugin.Warn($"CarriageTracker: route of patrol {patrol.Index}:{patrol.Version} not blocked right away: {e.Message}"); }
        }

        /// <summary>Applies the current switch value to every carriage route's spawn range. Idempotent.
        /// Returns how many routes were blocked.</summary>
        public static int ApplySource(EntityManager em, PrefabCollectionSystem? prefabs)
        {
            GameCheck.Ensure();
            if (Paused) return 0;
            // Blocking needs both the ModOnly setting and game support.
            bool modOnly = Settings.ModOnly && GameCheck.StartsOk;
            int blocked = 0, released = 0;
            foreach (Routes.Route r in Routes.All(em, prefabs))
            {
                ValueTuple<int, int> key = Key(r.Patrol);
                if (IsRunning(r.Patrol) || !em.Exists(r.Patrol))
                {
                    BlockedRoutes.Remove(key);       // a running start owns the range
                    continue;
                }
                var sp = em.GetComponentData<UnitCompositionSpawner>(r.Patrol);
                if (Caravans.Field(sp, "PlayerRange") is not float2 range) continue;
                bool idle = SpawnRange.Idle(sp.SpawnerState.ToString());

                // The warning appears once per route, through WarnedRoutes.Add, and only when a
                // route marked blocked is no longer idle and has active units.
                if (modOnly && !idle && BlockedRoutes.Contains(key) &&
                    Routes.ActiveUnits(em, r.Patrol).Count > 0 && WarnedRoutes.Add(key))
                    Plugin.Warn($"CarriageTracker: route {r.Key}: Source = Mod, but the game spawned a " +
                                $"caravan on it by itself (range {range.x}-{range.y}). The block doesn't " +
                                $"work here; switch back with .cv source both and report it.");
                // BlockedRoutes mirrors this pass: idle routes under ModOnly are added, every
                // other route is removed.
                if (modOnly && idle) BlockedRoutes.Add(key); else BlockedRoutes.Remove(key);

                // A route for which SourceTarget gives no value is not written.
                if (SpawnRange.SourceTarget(modOnly, idle, range.x, range.y, NormalOf(em, r.Patrol).RangeY) is not float target) continue;
                try { SetRangeY(em, r.Patrol, sp, range.x, target); }
                catch (Exception e) { Plugin.Fail($"CarriageTracker: route {r.Key} source", e); continue; }
                if (SpawnRange.IsBlocked(range.x, target)) blocked++; else released++;
            }
            if (blocked > 0 || released > 0)
                Plugin.Trace($"CarriageTracker: source {Settings.Source.Value}: game spawning turned off on {blocked} routes, back on for {released}");
            return blocked;
        }

        // ──────────────────────────────────────────────────────── trial caravan

        private static TrialCaravan? _trial { get => S.Trial; set => S.Trial = value; }
        private static List<Entity> TrialGone => S.TrialGone;     // patrols removed this session
        internal static bool HasTrial => _trial != null;

        /// <summary>True for the trial copy itself and for recently removed trial patrols.</summary>
        public static bool IsTrial(Entity patrol) => _trial is { Clone: var c } && c == patrol || TrialGone.Contains(patrol);

        // Logs a trial line and keeps the last 80 for .cvdiag trialinfo.
        private static void TrialNote(string text)
        {
            // Notes use local time, the rest of this class uses UTC.
            Plugin.Info($"CarriageTracker trial: {text}");
            TrialNotes.Add($"{DateTime.Now:HH:mm:ss} {text}");
            // Example: adding the 81st note drops the oldest, so 80 remain.
            if (TrialNotes.Count > 80) TrialNotes.RemoveRange(0, TrialNotes.Count - 80);
        }

        /// <summary>The trial caravan, its loot setting and the last notes.</summary>
        public static List<string> TrialInfo(Lang lang, EntityManager em)
        {
            var lines = new List<string>();
            TrialCaravan? t = _trial;
            if (t == null) lines.Add("No trial caravan.");
            else
            {
                bool alive = em.Exists(t.Clone);
                float3 pos = alive ? Caravans.PositionOf(em, t.Clone) : default;
                lines.Add($"Trial caravan of {t.Key}: patrol {t.Clone.Index}:{t.Clone.Version}" +
                          $"{(alive ? $" at ({Math.Round(pos.x)}, {Math.Round(pos.z)})" : " (gone)")}, " +
                          $"{(IsRunning(t.Clone) ? "start running" : "start over")}, " +
                          (alive ? $"{Routes.ActiveUnits(em, t.Clone).Count} units, {Routes.Describe(lang, em, t.Clone)}" : ""));
            }
            lines.Add(TrialLootList.Count == 0 ? "Loot to put into its container: none (the game's loot stays)."
                : "Loot to put into its container: " + string.Join(", ", TrialLootList.ConvertAll(l => $"{l.Item2} x {l.Item3}")));
            // Only the last 8 kept notes are shown.
            for (int i = Math.Max(0, TrialNotes.Count - 8); i < TrialNotes.Count; i++) lines.Add(TrialNotes[i]);
            return lines;
        }

        // Items put into the trial caravan's container instead of the game's loot.
        private static readonly List<ValueTuple<PrefabGUID, int, string>> TrialLootList = new List<(PrefabGUID, int, string)>();
        private static readonly List<string> TrialNotes = new List<string>();

        /// <summary>Adds one item type for the trial caravan's container.</summary>
        public static string TrialLoot(PrefabGUID item, int amount, string name)
        {
            // Amounts are clamped to 1..100000, so 0 becomes 1; the same item added twice stays as
            // two entries.
            TrialLootList.Add((item, Math.Clamp(amount, 1, 100000), name));
            return $"The trial caravan's container will get {TrialLootList.Count} kinds of items instead of the game's loot.";
        }

        /// <summary>The container gets the game's loot again.</summary>
        public static string TrialLootClear()
        {
            TrialLootList.Clear();
            return "The trial caravan's container keeps the game's loot.";
        }

        /// <summary>Makes a trial copy of a route's patrol and starts it like a route. boss replaces
        /// the squad's guard slots; stats sets their base stats type; ally gives the boss the
        /// animal's team and faction.</summary>
        public static List<string> MakeTrial(Lang lang, EntityManager em, PrefabCollectionSystem? prefabs, Routes.Route source, Entity user,
                                             PrefabGUID? boss, string stats, bool ally,
                                             Routes.Route? stopsFrom, bool keepTag)
        {
            var lines = new List<string>();
            GameCheck.Ensure();
            if (!GameCheck.StartsOk) { lines.Add("Starts are off: this game version lacks " + GameCheck.Missing + "."); return lines; }
            var miss = GameCheck.TrialMissing(boss != null, stopsFrom != null);
            if (miss.Count > 0) { lines.Add("Not made, this game version lacks: " + string.Join(", ", miss)); return lines; }
            if (Paused) { lines.Add("The mod is paused (.cv cleanup); restart the server first."); return lines; }
            // Only one trial caravan exists at a time.
            if (_trial != null) { lines.Add("There is a trial caravan already. Remove it first: .cvdiag trialclean"); return lines; }
            if (IsRunning(source.Patrol)) { lines.Add("That route is being started by the mod right now; try again when its caravan is on the road."); return lines; }

            var t = new TrialCaravan { Key = source.Key, HasBoss = boss != null, Boss = boss ?? default, Ally = ally };
            try
            {
                // Instantiate copies every component of the source patrol, including its lists of
                // active units and followers; these are cleared next so the copy doesn't claim the
                // source's squad.
                Entity clone = em.Instantiate(source.Patrol);
                t.Clone = clone;
                // _trial is set as soon as the clone exists, so the catch block can remove a
                // half-made copy.
                _trial = t;
                int units = em.HasBuffer<UnitCompositionActiveUnit>(clone) ? em.GetBuffer<UnitCompositionActiveUnit>(clone).Length : 0;
                if (units > 0) em.GetBuffer<UnitCompositionActiveUnit>(clone).Clear();
                int followers = ClearBufferNamed(em, clone, "FollowerBuffer");
                ClearBufferNamed(em, clone, "WaypointTargetBufferEntry");
                if (Routes.ActiveUnits(em, clone).Count > 0) throw new InvalidOperationException("the copy still lists the source's units");
                // OwnSquad makes Destroy remove the copy's units too; if clearing failed before
                // this point it stays false and the source's squad is left alone.
                t.OwnSquad = true;

                // The copy spawns its squad at itself when the source spawns at its own patrol.
                object sp = em.GetComponentData<UnitCompositionSpawner>(clone);
                FieldInfo cf = sp.GetType().GetField("PositionSource")!;
                // PositionSource is redirected only when it pointed at the source patrol;
                // otherwise it is left as it is and noted.
                bool mine = cf.GetValue(sp) is Entity pos && pos == source.Patrol;
                if (mine) cf.SetValue(sp, clone);
                FieldInfo sf = sp.GetType().GetField("SpawnerState")!;
                // The copy's spawner is put into WaitingForSpawn, the state UpdateRun also looks
                // for while waking a route.
                sf.SetValue(sp, Enum.Parse(sf.FieldType, "WaitingForSpawn"));
                em.SetComponentData(clone, (UnitCompositionSpawner)sp);
                object gp = em.GetComponentData<GlobalPatrolState>(clone);
                gp.GetType().GetField("PathRequestEntity")!.SetValue(gp, Entity.Null);   // the copy walks its own route
                em.SetComponentData(clone, (GlobalPatrolState)gp);

                // The stops of another route may be taken over.
                string stopsDesc = "its own stops";
                if (stopsFrom != null)
                {
                    int took = TakeStops(em, stopsFrom.Patrol, clone);
                    stopsDesc = $"the {took} stops of {stopsFrom.Key}, from where that route's patrol stands";
                }
                string squadDesc = "the route's own squad";
                if (boss != null)
                {
                    // PutBoss throws when the squad has no guard slot, which reaches the catch and
                    // removes the copy.
                    int n = PutBoss(em, prefabs!, clone, boss.Value, stats);
                    prefabs!._PrefabLookupMap.TryGetName(boss.Value, out string? bossName);
                    squadDesc = $"{bossName} in place of the first guard in {n} groups{(stats.Length > 0 ? ", stats " + stats : "")}" +
                                $"{(ally ? ", given the animal's team and faction" : ", left in its own faction")}, its own drop removed";
                }
                string tag = "kept the scene tag";
                // Unless keepTag is set, StoreSubSceneEntity is removed from the copy; TrialFind
                // reports patrols without that tag.
                if (!keepTag && Tag("StoreSubSceneEntity") is ComponentType sceneTag && em.HasComponent(clone, sceneTag))
                {
                    em.RemoveComponent(clone, sceneTag);
                    tag = "scene tag removed";
                }
                else if (!keepTag) tag = "had no scene tag to remove";

                float3 start = Caravans.PositionOf(em, clone);
                TrialNote($"copy of {source.Key} patrol {source.Patrol.Index}:{source.Patrol.Version} made: patrol {clone.Index}:{clone.Version} at " +
                          $"({Math.Round(start.x)}, {Math.Round(start.z)}), walks {stopsDesc}, {squadDesc}; {tag}; " +
                          $"{units} units and {(followers < 0 ? "no follower list found, so 0" : followers.ToString())} followers of the source taken off its lists" +
                          (mine ? "" : "; the source's squad appears somewhere other than at its patrol, left as it is"));

                // The clone is started through TryStart like any route, with a Route built from
                // the clone and the source key; a refused start removes it again.
                bool ok = TryStart(em, new Routes.Route(clone, source.Key, null), user, out LateText msg);
                lines.Add(msg.In(lang));
                if (!ok) { TrialNote("the copy wasn't started, it is removed"); lines.AddRange(RemoveTrial(em)); return lines; }
                lines.Add($"Trial caravan: patrol {clone.Index}:{clone.Version}, walks {stopsDesc}, {squadDesc}; {tag}. " +
                          "Watch it with .cv l and .cvdiag trialinfo; remove it with .cvdiag trialclean.");
            }
            catch (Exception e)
            {
                Plugin.Error($"CarriageTracker trial: not made: {e}");
                // InnerException is preferred because reflection calls wrap the real error in a
                // TargetInvocationException.
                lines.Add("Trial caravan not made: " + (e.InnerException ?? e).Message);
                // A half-made copy is removed right away.
                if (_trial == t) try { lines.AddRange(RemoveTrial(em)); }
                    catch (Exception re) { lines.Add("...and the copy can't be removed: " + re.Message + ". Try .cvdiag trialclean."); }
            }
            return lines;
        }

        // Copies the stops of a patrol onto the clone, puts the clone back at the start of that route
        // and at that patrol's position. Returns the stop count.
        private static int TakeStops(EntityManager em, Entity from, Entity clone)
        {
            int n = CopyBufferNamed(em, from, clone, "PatrolBusStopNode");
            // The source patrol's GlobalPatrolState is changed in its box and written onto the
            // clone, so the clone takes over that whole state with its path request cleared and
            // both stop indexes at the route's start.
            object gp = em.GetComponentData<GlobalPatrolState>(from);
            Type gt = gp.GetType();
            gt.GetField("PathRequestEntity")!.SetValue(gp, Entity.Null);
            object start = gt.GetField("StartBusStopIndex")!.GetValue(gp)!;
            gt.GetField("CurrentBusStopIndex")!.SetValue(gp, start);
            gt.GetField("TargetBusStopIndex")!.SetValue(gp, start);
            em.SetComponentData(clone, (GlobalPatrolState)gp);
            object mp = em.GetComponentData<MovePatrolState>(clone);
            FieldInfo status = mp.GetType().GetField("Status")!;
            // Enum.Parse throws if the status name doesn't exist, and the exception reaches
            // MakeTrial's catch.
            status.SetValue(mp, Enum.Parse(status.FieldType, "WaitingForPath"));
            em.SetComponentData(clone, (MovePatrolState)mp);

            float3 pos = Caravans.PositionOf(em, from);
            if (Caravans.Has<Translation>(em, clone)) em.SetComponentData(clone, new Translation { Value = pos });
            if (Caravans.Has<LocalTransform>(em, clone))
            {
                LocalTransform lt = em.GetComponentData<LocalTransform>(clone);
                lt.Position = pos;
                em.SetComponentData(clone, lt);
            }
            return n;
        }

        // Puts a boss into the guard slots of every composition group, with the chosen base stats
        // type. Returns the number of slots changed.
        private static int PutBoss(EntityManager em, PrefabCollectionSystem prefabs, Entity patrol, PrefabGUID boss, string stats)
        {
            // Each group's start index and count, plus a horse flag per unit entry, are handed to
            // StopLogic.GuardSlots, which returns the entry indexes to replace.
            var groups = new List<(int start, int count)>();
            DynamicBuffer<UnitCompositionGroupEntry> groupEntries = em.GetBuffer<UnitCompositionGroupEntry>(patrol);
            for (int i = 0; i < groupEntries.Length; i++) groups.Add((groupEntries[i].UnitsStartIndex, groupEntries[i].UnitsCount));
            DynamicBuffer<UnitCompositionGroupUnitEntry> entries = em.GetBuffer<UnitCompositionGroupUnitEntry>(patrol);
            var horses = new List<bool>();
            for (int i = 0; i < entries.Length; i++)
                horses.Add(Caravans.Classify(prefabs, entries[i].Unit).Item1 == Kind.Horse);
            List<int> slots = StopLogic.GuardSlots(groups, horses);
            if (slots.Count == 0) throw new InvalidOperationException("the squad has no guard to replace");
            foreach (int i in slots)
            {
                // Each entry is boxed, changed by field name, and put back with RemoveAt and
                // Insert at the same index.
                object e = entries[i];
                Type et = e.GetType();
                et.GetField("Unit")!.SetValue(e, boss);
                et.GetField("IsVBloodUnit")!.SetValue(e, false);
                if (stats.Length > 0)
                {
                    FieldInfo sf = et.GetField("UnitBaseStatsType")!;
                    // Parsed ignoring case, so the stats name must match an enum value apart from
                    // case.
                    sf.SetValue(e, Enum.Parse(sf.FieldType, stats, true));
                }
                entries.RemoveAt(i);
                entries.Insert(i, (UnitCompositionGroupUnitEntry)e);
            }
            return slots.Count;
        }

        // Once a second: treats new bosses, follows the cart and replaces the loot of the container
        // it leaves.
        private static void TrialSweep(World world, EntityManager em, PrefabCollectionSystem prefabs, DateTime now)
        {
            TrialCaravan? t = _trial;
            if (t == null || prefabs == null) return;
            // A clone removed by something else ends the trial without touching anything else.
            if (!em.Exists(t.Clone))
            {
                TrialNote($"patrol {t.Clone.Index}:{t.Clone.Version} is gone (not removed by the mod)");
                _trial = null;
                return;
            }

            List<Entity> units = Routes.ActiveUnits(em, t.Clone);
            // Each boss unit is treated once, its key kept in BossesDone.
            if (t.HasBoss)
                foreach (Entity e in units)
                    if (Caravans.Has<PrefabGUID>(em, e) && em.GetComponentData<PrefabGUID>(e).GuidHash == t.Boss.GuidHash && t.BossesDone.Add(Key(e)))
                        TreatBoss(em, prefabs, t, e, AnimalOf(em, prefabs, units));
            if (t.Cart == Entity.Null)
            {
                List<Entity> carts = Routes.CartsOf(em, units);
                // The first cart seen is the one followed, even if more appear later.
                if (carts.Count > 0) t.Cart = carts[0];
            }
            if (t.Cart != Entity.Null && t.CartLostAt == default)
            {
                if (em.Exists(t.Cart))
                {
                    float3 p = Caravans.PositionOf(em, t.Cart);
                    if (Caravans.OnMap(p)) t.CartPos = p;
                    else t.CartPos = Caravans.PositionOf(em, t.Clone);         // off the map: the patrol position
                    // Containers already standing near are remembered every 10 s.
                    if (TrialLootList.Count > 0 && now >= t.NextContainerLook)
                    {
                        // Containers standing near before the cart is gone are recorded so that
                        // afterwards only a new container near CartPos counts as the cart's.
                        t.NextContainerLook = now.AddSeconds(10);
                        t.OldContainers.Clear();
                        foreach (Caravans.Found f in Caravans.FastScan(em, prefabs, out _))
                            if (f.Kind == Kind.Container) t.OldContainers.Add(Key(f.Entity));
                    }
                }
                else
                {
                    t.CartLostAt = now;
                    TrialNote($"the cart is gone at ({Math.Round(t.CartPos.x)}, {Math.Round(t.CartPos.z)})" +
                              (TrialLootList.Count > 0 ? "; looking for its container every second" : ""));
                }
            }
            if (TrialLootList.Count > 0 && !t.LootDone && t.CartLostAt != default)
            {
                double waited = (now - t.CartLostAt).TotalSeconds;
                Entity bagEntity = Entity.Null;
                // Example: two new containers at FlatDistance values 12 and 8 from CartPos give the one
                // at 8; one at 25 is ignored.
                float best = 20f;                                             // the container is at the cart's spot
                foreach (Caravans.Found f in Caravans.FastScan(em, prefabs, out _))
                    if (f.Kind == Kind.Container && !t.OldContainers.Contains(Key(f.Entity)))
                    {
                        float d = Caravans.FlatDistance(f.Pos, t.CartPos);
                        if (d < best) { best = d; bagEntity = f.Entity; }
                    }
                if (bagEntity != Entity.Null)
                {
                    // LootDone is set before ReplaceLoot, so a failed replacement is not tried
                    // again.
                    t.LootDone = true;
                    try { ReplaceLoot(world, em, prefabs, bagEntity, waited); }
                    catch (Exception e) { TrialNote("the container's loot wasn't replaced: " + (e.InnerException ?? e).Message); }
                }
                else if (waited > 30) { t.LootDone = true; TrialNote("no new container within 20 m of the cart in 30 s (prisoner carts leave none); loot not replaced"); }
            }
        }

        // Removes the boss's drop tables and, for an ally, gives it the animal's team and faction.
        private static void TreatBoss(EntityManager em, PrefabCollectionSystem prefabs, TrialCaravan t, Entity boss, Entity animal)
        {
            var done = new List<string>();
            try
            {
                if (em.HasBuffer<DropTableBuffer>(boss))
                {
                    DynamicBuffer<DropTableBuffer> drops = em.GetBuffer<DropTableBuffer>(boss);
                    done.Add($"{drops.Length} drop tables removed");
                    // Length is read before Clear for the note.
                    drops.Clear();
                }
                if (t.Ally && animal != Entity.Null)
                {
                    if (Caravans.Has<Team>(em, boss) && Caravans.Has<Team>(em, animal)) { em.SetComponentData(boss, em.GetComponentData<Team>(animal)); done.Add("team of the animal"); }
                    if (Caravans.Has<TeamReference>(em, boss) && Caravans.Has<TeamReference>(em, animal)) { em.SetComponentData(boss, em.GetComponentData<TeamReference>(animal)); done.Add("team reference of the animal"); }
                    if (Caravans.Has<FactionReference>(em, boss) && Caravans.Has<FactionReference>(em, animal)) { em.SetComponentData(boss, em.GetComponentData<FactionReference>(animal)); done.Add("faction of the animal"); }
                }
                else if (t.Ally) done.Add("no animal in the squad to take the team from");
            }
            catch (Exception e) { done.Add("error: " + (e.InnerException ?? e).Message); }
            float3 pos = Caravans.PositionOf(em, boss);
            int level = Caravans.Has<UnitLevel>(em, boss) ? em.GetComponentData<UnitLevel>(boss).Level._Value : 0;
            TrialNote($"boss {boss.Index}:{boss.Version} appeared at ({Math.Round(pos.x)}, {Math.Round(pos.z)}), level {level}: " +
                        (done.Count > 0 ? string.Join(", ", done) : "nothing changed"));
        }

        private static string Contents(EntityManager em, PrefabCollectionSystem prefabs, Entity inventory)
        {
            var found = new List<string>();
            DynamicBuffer<InventoryBuffer> items = em.GetBuffer<InventoryBuffer>(inventory);
            // Empty slots (GUID hash 0 or amount 0) are left out.
            for (int i = 0; i < items.Length; i++)
                if (items[i].ItemType.GuidHash != 0 && items[i].Amount > 0)
                    found.Add($"{items[i].Amount} x {(prefabs._PrefabLookupMap.TryGetName(items[i].ItemType, out string? n) ? n : items[i].ItemType.GuidHash.ToString())}");
            return found.Count == 0 ? "empty" : string.Join(", ", found);
        }

        // Takes the container's items out and puts the chosen loot in.
        private static void ReplaceLoot(World world, EntityManager em, PrefabCollectionSystem prefabs, Entity container, double waited)
        {
            if (!InventoryUtilities.TryGetInventoryEntity(em, container, out Entity inventory) || !em.HasBuffer<InventoryBuffer>(inventory))
            { TrialNote($"container {container.Index}:{container.Version} found {waited:0.#} s after the cart was gone, but its inventory can't be read"); return; }
            string before = Contents(em, prefabs, inventory);
            var old = new List<(PrefabGUID, int)>();
            DynamicBuffer<InventoryBuffer> items = em.GetBuffer<InventoryBuffer>(inventory);
            // The stacks are copied to a list first because removing items changes the buffer.
            for (int i = 0; i < items.Length; i++) if (items[i].ItemType.GuidHash != 0 && items[i].Amount > 0) old.Add((items[i].ItemType, items[i].Amount));
            int removed = 0;
            // removed counts the stacks for which TryRemoveItem succeeded.
            foreach ((PrefabGUID item, int amount) in old)
                if (InventoryUtilitiesServer.TryRemoveItem(em, inventory, item, amount)) removed++;

            ServerGameManager manager = world.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
            foreach ((PrefabGUID item, int amount, string _) in TrialLootList) manager.TryAddInventoryItem(container, item, amount);
            TrialNote($"container {container.Index}:{container.Version} found {waited:0.#} s after the cart was gone. " +
                      $"Was: {before}. Taken out: {removed} of {old.Count} stacks. Now: {Contents(em, prefabs, inventory)}");
        }

        // Removes the trial caravan, or a leftover copy by its patrol id.
        public static List<string> RemoveTrial(EntityManager em, string? leftover = null)
        {
            var lines = new List<string>();
            TrialCaravan? t = _trial;
            // With a trial from this session, only that one is removed and leftover is ignored.
            if (t != null)
            {
                _trial = null;
                lines.Add(Destroy(em, t.Clone, t.Cart, "trial caravan of " + t.Key, t.OwnSquad));
                return lines;
            }
            World? world = Caravans.ServerWorld();
            PrefabCollectionSystem? prefabs = world == null ? null : Caravans.Prefabs(world);
            if (prefabs == null) { lines.Add("No trial caravan; the world isn't ready to look for leftovers."); return lines; }
            Routes.Forget();
            List<Routes.Route> all = Routes.All(em, prefabs);
            // At most GameRoutes carriage routes means no copy is left; with more but no id given,
            // the method only reports.
            if (all.Count <= GameRoutes) { lines.Add($"No trial caravan and no leftover copy: {all.Count} carriage routes, the game has {GameRoutes}."); return lines; }
            if (string.IsNullOrEmpty(leftover))
            {
                lines.Add($"No trial caravan in this session, but {all.Count} carriage routes where the game has {GameRoutes}. Nothing removed. " +
                          "Run .cvdiag trialfind, find the copy in the file and remove it by its patrol id: .cvdiag trialclean <index:version>");
                return lines;
            }
            // leftover is matched against Index:Version after Trim; example: " 1234:1 " matches
            // patrol 1234:1.
            Routes.Route? found = all.Find(r => $"{r.Patrol.Index}:{r.Patrol.Version}" == leftover.Trim());
            if (found == null) { lines.Add("No carriage route with patrol id " + leftover + ". The ids are in the file of .cvdiag trialfind."); return lines; }
            if (IsRunning(found.Patrol)) { lines.Add("That route is being started by the mod right now; nothing removed."); return lines; }

            lines.Add(Destroy(em, found.Patrol, Entity.Null, "leftover copy of " + found.Key, true));
            Routes.Forget();
            return lines;
        }

        // Finishes the patrol's start, removes its squad and carts and kills the patrol.
        private static string Destroy(EntityManager em, Entity patrol, Entity cart, string what, bool withSquad)
        {
            if (!em.Exists(patrol)) return $"The {what} (patrol {patrol.Index}:{patrol.Version}) is gone already.";
            // TrialGone keeps the last 8 removed patrols, so IsTrial still recognises them.
            TrialGone.Add(patrol);
            if (TrialGone.Count > 8) TrialGone.RemoveAt(0);
            Run? run = Runs.Find(r => r.Patrol == patrol);
            if (run != null) { try { Finish(em, run, "trial removed"); } catch (Exception e) { Plugin.Error($"CarriageTracker trial: its start can't be finished: {e.Message}"); } Runs.Remove(run); }
            // Without withSquad no units are destroyed, since the copy's lists may still name the
            // source's squad; only the remembered cart goes.
            var units = withSquad ? Routes.ActiveUnits(em, patrol) : new List<Entity>();
            List<Entity> carts = Routes.CartsOf(em, units);
            if (cart != Entity.Null && em.Exists(cart) && !carts.Contains(cart)) carts.Add(cart);
            foreach (Entity c in carts) DestroyUtility.Destroy(em, c, DestroyDebugReason.None);
            foreach (Entity u in units) DestroyUtility.Destroy(em, u, DestroyDebugReason.None);
            Doomed.Kill(em, patrol, DateTime.UtcNow);

            string msg = withSquad ? $"The {what} (patrol {patrol.Index}:{patrol.Version}) is removed with {units.Count} units and {carts.Count} carts."
                                   : $"The {what} (patrol {patrol.Index}:{patrol.Version}) is removed alone: its lists still held the source route's squad, which is left as it is.";
            TrialNote(msg);
            return msg;
        }

        // Trial patrols get their spawn window closed again.
        private static void BlockTrial(EntityManager em, Entity patrol)
        {
            // Called from Finish; a patrol still listed in TrialGone counts too. X is kept and Y
            // set near zero.
            if (!IsTrial(patrol) || !em.Exists(patrol)) return;
            var sp = em.GetComponentData<UnitCompositionSpawner>(patrol);
            if (Caravans.Field(sp, "PlayerRange") is not float2 r) return;
            SetRangeY(em, patrol, sp, r.x, SpawnRange.BlockedY);
        }

        /// <summary>.cvdiag trialfind: where all carriage patrols stand and whether they have the scene tag.</summary>
        public static List<string> TrialFind(EntityManager em, PrefabCollectionSystem prefabs)
        {
            var lines = new List<string>();
            ComponentType? tag = Tag("StoreSubSceneEntity");
            var all = new List<Routes.Route>(Routes.All(em, prefabs));
            // The trial clone isn't in Routes.All, so it is added here.
            if (_trial != null && em.Exists(_trial.Clone)) all.Add(new Routes.Route(_trial.Clone, _trial.Key, null));
            int stray = 0;
            foreach (Routes.Route r in all)
            {
                bool hasTag = tag != null && em.HasComponent(r.Patrol, tag.Value);
                if (!hasTag) stray++;
                float3 pos = Caravans.PositionOf(em, r.Patrol);
                lines.Add($"{r.Key}{(r.Side != null ? " " + r.Side : "")}: patrol {r.Patrol.Index}:{r.Patrol.Version} at ({Math.Round(pos.x)}, {Math.Round(pos.z)}), " +
                          $"{(hasTag ? "scene tag" : "NO scene tag")}{(IsTrial(r.Patrol) ? ", the trial caravan" : "")}, {Routes.Describe(Lang.Server, em, r.Patrol)}");
            }
            lines.Insert(0, $"Carriage patrols: {all.Count}, without the scene tag: {stray}" + (tag == null ? " (the tag type wasn't found)" : "") + ". " +
                            $"The game has {GameRoutes}; more is a copy the game kept (two patrols with the same key and the same stops; MilitiaCotton has two of its own). " +
                            "Remove one by its patrol id: .cvdiag trialclean <index:version>");
            return lines;
        }

        // ──────────────────────────────────────────────────────── buffer helpers

        private static MethodInfo? _getBufferDef;

        // A dynamic buffer of an element type known only at run time.
        private static object BufferByType(EntityManager em, Entity e, Type elem)
        {
            // Looks up the generic two-parameter GetBuffer once and caches it for later calls.
            if (_getBufferDef == null)
                foreach (MethodInfo m in typeof(EntityManager).GetMethods())
                    if (m.Name == "GetBuffer" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2) { _getBufferDef = m; break; }
            if (_getBufferDef == null) throw new InvalidOperationException("EntityManager.GetBuffer not found");
            // The second argument is isReadOnly, passed as false so the buffer can be changed.
            return _getBufferDef.MakeGenericMethod(elem).Invoke(em, new object[] { e, false })!;
        }

        private static int LengthOf(object buffer) => (int)buffer.GetType().GetProperty("Length")!.GetValue(buffer)!;

        // Clears one named dynamic buffer of an entity. -1 when the type or the component is missing.
        private static int ClearBufferNamed(EntityManager em, Entity e, string name)
        {
            // -1 when the type, its component or the entity's buffer is missing; 0 when found
            // empty. MakeTrial reports -1 as "no follower list found".
            Type? type = GameTypes.Find(name);
            ComponentType? ct = Tag(name);
            if (type == null || ct == null || !em.HasComponent(e, ct.Value)) return -1;
            object buf = BufferByType(em, e, type);
            int n = LengthOf(buf);
            if (n > 0) buf.GetType().GetMethod("Clear", Type.EmptyTypes)!.Invoke(buf, null);
            return n;
        }

        // Copies every element of a named dynamic buffer from one entity onto another.
        private static int CopyBufferNamed(EntityManager em, Entity from, Entity to, string name)
        {
            Type? type = GameTypes.Find(name);
            if (type == null) throw new InvalidOperationException($"game type {name} not found");
            ComponentType? ct = Tag(name);
            if (ct == null || !em.HasComponent(from, ct.Value) || !em.HasComponent(to, ct.Value)) throw new InvalidOperationException($"a patrol has no {name}");
            object src = BufferByType(em, from, type);
            // Elements are read through the indexer's get_Item and added with Add by reflection,
            // since the element type is known only by name.
            MethodInfo get = src.GetType().GetMethod("get_Item")!;
            var items = new List<object>();
            int n = LengthOf(src);
            for (int i = 0; i < n; i++) items.Add(get.Invoke(src, new object[] { i })!);
            // The source is read completely before the target is cleared, so an empty source
            // throws while the clone still has its own stops.
            if (items.Count == 0) throw new InvalidOperationException("the route to take stops from has none");
            object dst = BufferByType(em, to, type);
            dst.GetType().GetMethod("Clear", Type.EmptyTypes)!.Invoke(dst, null);
            MethodInfo add = dst.GetType().GetMethod("Add", new[] { type })!;
            foreach (object s in items) add.Invoke(dst, new object[] { s });
            return items.Count;
        }

        // ──────────────────────────────────────────────────────── state

        private class Run
        {
            public Entity Patrol;
            public string Route = "";
            public Entity User;
            public bool Auto;
            public int Act;
            /// <summary>
            /// True when ResetToStart moved the patrol; only the spawn log reads it.
            /// </summary>
            public bool Reset;
            public bool Loop;
            public int Expected;
            /// <summary>
            /// Patrol position at start; the waking check and the spawn log measure distances from
            /// it.
            /// </summary>
            public float3 StartPos;
            /// <summary>
            /// Total replacement units removed, for the logs.
            /// </summary>
            public int Blocked;
            public int OverLimit;
            public int Errors;
            public readonly RunState State = new RunState();
            /// <summary>
            /// Spawner field name to the value RestoreSpawner writes back; null values are skipped.
            /// </summary>
            public readonly Dictionary<string, object?> Saved = new Dictionary<string, object?>();
            /// <summary>
            /// Keys of units and carts whose freeze tag KeepAwake removed; Finish gives it back
            /// only to these.
            /// </summary>
            public readonly HashSet<ValueTuple<int, int>> Awake = new HashSet<ValueTuple<int, int>>();
            /// <summary>
            /// Keys of units for which a spawn buff removal has already been logged.
            /// </summary>
            public readonly HashSet<ValueTuple<int, int>> BuffsRemoved = new HashSet<ValueTuple<int, int>>();
            public string LastState = "";
        }

        /// <summary>
        /// Held per world through WorldState.Of: runs, failure times, repair tickets, block and
        /// warning sets, and the trial caravan.
        /// </summary>
        private sealed class State
        {
            public TrialCaravan? Trial;
            public readonly List<Run> Runs = new List<Run>();
            public readonly Dictionary<ValueTuple<int, int>, DateTime> FailedAt = new Dictionary<ValueTuple<int, int>, DateTime>();
            public readonly Dictionary<ValueTuple<int, int>, string> RepairQueue = new Dictionary<ValueTuple<int, int>, string>();
            public readonly HashSet<ValueTuple<int, int>> BlockedRoutes = new HashSet<ValueTuple<int, int>>();
            public readonly HashSet<ValueTuple<int, int>> WarnedRoutes = new HashSet<ValueTuple<int, int>>();
            public readonly List<Entity> TrialGone = new List<Entity>();
        }

        /// <summary>
        /// One trial copy: its clone, source key, boss choice, whether its unit lists are its own,
        /// and the cart and loot tracking used by TrialSweep.
        /// </summary>
        private sealed class TrialCaravan
        {
            public Entity Clone;
            public string Key = "";
            public bool HasBoss;
            public PrefabGUID Boss;
            public bool Ally;
            public bool OwnSquad;
            public Entity Cart;
            public float3 CartPos;
            /// <summary>
            /// Default while the cart is on the road; set once when the followed cart is found
            /// gone.
            /// </summary>
            public DateTime CartLostAt;
            public bool LootDone;
            public DateTime NextContainerLook;
            public readonly HashSet<ValueTuple<int, int>> BossesDone = new HashSet<ValueTuple<int, int>>();
            public readonly HashSet<ValueTuple<int, int>> OldContainers = new HashSet<ValueTuple<int, int>>();
        }
    }
}
