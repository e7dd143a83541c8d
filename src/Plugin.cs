using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using VampireCommandFramework;

namespace CarriageTracker
{
    [BepInPlugin("CarriageTracker", "CarriageTracker", "1.0.25")]
    [BepInProcess("VRisingServer.exe")]
    [BepInDependency("gg.deca.VampireCommandFramework")]
    public class Plugin : BasePlugin
    {
        internal static ManualLogSource Logger;

        private Harmony _harmony;
        private LanguageMiddleware _language;
        private Ticker _ticker;

        // The same error repeats for hours, because the Ticker retries every
        // five seconds. Write each error once, and afterwards count it for ten
        // minutes, because the file can't grow all night.
        private static readonly System.TimeSpan RepeatWindow = System.TimeSpan.FromMinutes(10);
        private static readonly RepeatLog Seen = new(RepeatWindow);
        internal static long Repeats => Seen.Skipped;

        internal static bool HasBloodcraft
        {
            get
            {
                return IL2CPPChainloader.Instance.Plugins.ContainsKey("io.zfolmt.Bloodcraft");
            }
        }

        private static string Now
        {
            get
            {
                return System.DateTime.Now.ToString("HH:mm:ss");
            }
        }

        internal static void Info(string message) { Logger.LogInfo($"{Now} {message}"); }
        internal static void Warn(string message) { Logger.LogWarning($"{Now} {message}"); }
        internal static void Error(string message) { Logger.LogError($"{Now} {message}"); }

        internal static void Fail(string where, System.Exception e)
        {
            // Type and message are part of the key, so the same exception type with a different
            // message is logged on its own.
            var key = $"{where}|{e.GetType().FullName}|{e.Message}";
            // A repeat inside its window is only counted, and so is a new error while a hundred
            // others are in theirs, so the memory stays tidy.
            if (!Seen.Report(key, System.DateTime.UtcNow, out var repeated)) return;
            // This starts a new window. Example: first at 10:00, then 30 repeats, then again at
            // 10:12 prints "30 more times since it was last written".
            var repeat = repeated > 0 ? $" (the same error {repeated} more times since it was last written)" : "";
            Error($"{where}{repeat}: {e}");
        }

        // Errors that repeated and then went quiet for a window get their count written.
        internal static void FlushRepeats()
        {
            foreach (var (key, count) in Seen.Flush(System.DateTime.UtcNow))
                Error($"{key.Replace('|', ' ')}: the same error {count} more times after it was last written, then it stopped");
        }

        internal static void Trace(string message)
        {
            // The null check covers calls made before Settings.Bind, or after Load returned early
            // for an old copy.
            if (Settings.VerboseLog != null && Settings.VerboseLog.Value) Info(message);
        }

        public override void Load()
        {
            // This must come first, because Info, Warn, Error and Fail all write through Logger.
            Logger = Log;

            // The mod used to be called CaravanTracker. The old copy must be removed,
            // otherwise the same file is loaded twice and everything - commands,
            // settings, icon patches - is registered twice.
            var old = OldCopy();
            if (old != null)
            {
                Log.LogError($"CarriageTracker: {old} is the same mod under its old name. Delete it (the folder BepInEx/plugins/CaravanTracker) and restart the server; until then CarriageTracker does nothing, so only one copy runs.");
                // Nothing below runs, so Unload must tolerate null settings, ticker, language
                // middleware and Harmony.
                return;
            }

            // On the first start after the rename there is no settings file yet.
            // First give it the settings of the old CaravanTracker, so the server
            // carries on as configured.
            MoveOldConfig(Config);

            Settings.Bind(Config);
            try
            {
                _harmony = Harmony.CreateAndPatchAll(typeof(MapIconSpawnPatch), "CarriageTracker");
            }
            catch (System.Exception e)
            {
                Log.LogError($"CarriageTracker: Harmony patch failed, proxy icons become global only on the next check: {e}");
            }
            try
            {
                MemoryWatch.Log = new LogCounter();
                BepInEx.Logging.Logger.Listeners.Add(MemoryWatch.Log);
            }
            catch (System.Exception e)
            {
                MemoryWatch.Log = null;
                Log.LogWarning($"CarriageTracker: the memory watch can't count log lines: {e.Message}");
            }
            _ticker = AddComponent<Ticker>();
            CommandRegistry.Middlewares.Add(_language = new LanguageMiddleware());
            CommandRegistry.RegisterCommandType(typeof(Commands));
            // This is read only at load, so changing EnableDiagnostics needs a restart.
            if (Settings.EnableDiagnostics.Value)
            {
                CommandRegistry.RegisterCommandType(typeof(DiagCommands));
            }
            Log.LogInfo($"CarriageTracker 1.0.25 loaded, source {Settings.Source.Value}, auto-start every {Settings.AutoInterval.Value} min");
            if (Settings.ModOnly && Settings.AutoInterval.Value <= 0)
            {
                Log.LogWarning("CarriageTracker: Source = Mod and IntervalMinutes = 0: neither the game nor the mod starts caravans, there will be none.");
            }
        }

        // The mod used to be called CaravanTracker, file CaravanTracker.dll.
        private static string OldCopy()
        {
            try
            {
                var found = Directory.GetFiles(BepInEx.Paths.PluginPath, "CaravanTracker.dll", SearchOption.AllDirectories);
                // Subfolders are searched too, and only the first match is reported.
                return found.Length > 0 ? found[0] : null;
            }
            catch
            {
                // If the plugins folder can't be read, it counts as no old copy, so loading goes
                // on.
                return null;
            }
        }

        // The settings file follows the plugin id. A rename without this move
        // would silently reset the settings to their defaults.
        private void MoveOldConfig(ConfigFile config)
        {
            try
            {
                var old = Path.Combine(BepInEx.Paths.ConfigPath, "Lorlania.CaravanTracker.cfg");
                // An existing new file is never overwritten.
                if (File.Exists(config.ConfigFilePath) || !File.Exists(old)) return;
                File.Move(old, config.ConfigFilePath);
                // Reload makes the bound ConfigFile pick up the moved values.
                config.Reload();
                Log.LogInfo($"CarriageTracker: settings moved from {Path.GetFileName(old)} to {Path.GetFileName(config.ConfigFilePath)}");
            }
            catch (System.Exception e)
            {
                Log.LogWarning($"CarriageTracker: can't move the old settings file: {e.Message}");
            }
        }

        public override bool Unload()
        {
            // This is set first so Update stops working while the world is being cleaned up.
            Ticker.Stopped = true;
            try
            {
                var world = Caravans.ServerWorld();
                var prefabs = world == null ? null : Caravans.Prefabs(world);
                if (prefabs != null && Settings.Source != null)
                {
                    // Stop the mod's caravans, give back what was removed, remove the
                    // proxy icons, and only then stop - otherwise the DLL goes and leaves
                    // the caravans and the icons in the world.
                    var (stopped, restored, units) = Starter.Cleanup(world.EntityManager, prefabs);
                    Tracker.Tick(false);
                    Log.LogInfo($"CarriageTracker unloading: stopped {stopped} starts, restored {restored} routes and {units} units, icons removed");
                }
            }
            catch (System.Exception e)
            {
                Log.LogError($"CarriageTracker unloading: can't give the world back its settings: {e}");
            }
            if (_ticker != null) UnityEngine.Object.Destroy(_ticker);
            try
            {
                // A failure to remove the listener must not stop the unregistering below.
                if (MemoryWatch.Log != null) BepInEx.Logging.Logger.Listeners.Remove(MemoryWatch.Log);
            }
            catch
            {
            }
            MemoryWatch.Log = null;
            CommandRegistry.UnregisterAssembly();
            if (_language != null) CommandRegistry.Middlewares.Remove(_language);
            _harmony?.UnpatchSelf();
            return true;
        }
    }
}
