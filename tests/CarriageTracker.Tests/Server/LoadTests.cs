/*
 * Starts the server with no settings file of its own and follows the plug-in's load log. The log
 * shows the defaults, what is on the map at start, and the repair of a route's start settings that
 * were left over. The tests count the settings written and check that quit unloads and exits.
 * Other runs place a CaravanTracker.dll or a settings file under another name before the start, to
 * check how the plug-in reacts to them.
 */
using Xunit;

namespace CarriageTracker.Tests.Server;

/// <summary>Loading and unloading the plug-in, as the server does it.</summary>
public class LoadTests
{
    [Fact]
    public void LoadsWritesEverySettingRepairsAndLooksAtTheMapThenUnloads()
    {
        using var server = new ServerRun(waitForFirstCheck: false);
        server.WaitFor(@"CarriageTracker 1\.0\.25 loaded, source Both, auto-start every 20 min");
        server.WaitFor(@"on the map at start: MilitiaIron moving");
        // A route still holding start settings from an earlier run gets its own settings back on
        // load.
        server.WaitFor(@"route ChurchLegion patrol \d+:\d+ had start settings left .*, restored");
        var settings = File.ReadAllLines(Path.Combine(server.Config, "CarriageTracker.cfg"));
        // Every setting is written out with its default, which gives 38 "name = value" lines.
        Assert.Equal(38, settings.Count(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\w+ = ")));

        server.Send("quit");
        server.WaitFor(@"CarriageTracker unloading: stopped 0 starts, restored \d+ routes and \d+ units, icons removed");
        // After unloading, the process has to exit within 10 s.
        Assert.True(server.Exited(10));
    }

    [Fact]
    public void AnOldCopyUnderPluginsLeavesTheModInert()
    {
        // The prepare step runs before the server starts, so the plug-in finds the
        // CaravanTracker.dll as it loads.
        using var server = new ServerRun(prepare: folder =>
        {
            var old = Path.Combine(folder, "BepInEx", "plugins", "CaravanTracker");
            Directory.CreateDirectory(old);
            File.WriteAllText(Path.Combine(old, "CaravanTracker.dll"), "");
        }, waitForFirstCheck: false);
        server.WaitFor(@"CaravanTracker\.dll is the same mod under its old name");
        server.Send("join Ann admin");
        server.Ask(".cv routes", @"Command not found");
        // Since(0) covers the whole output, so the load line never appeared at all.
        Assert.DoesNotContain(server.Since(0), l => l.Contains("loaded, source"));
    }

    [Fact]
    public void TheOldSettingsFileIsMovedAndItsValuesUsed()
    {
        using var server = new ServerRun(prepare: folder =>
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "Lorlania.CaravanTracker.cfg"), "[AutoStart]\nIntervalMinutes = 7\n"),
            waitForFirstCheck: false);
        // The file is moved under the new name, and its interval of 7 replaces the default 20.
        server.WaitFor(@"settings moved from Lorlania\.CaravanTracker\.cfg to CarriageTracker\.cfg");
        server.WaitFor(@"loaded, source Both, auto-start every 7 min");
        Assert.False(File.Exists(Path.Combine(server.Config, "Lorlania.CaravanTracker.cfg")));
    }
}
