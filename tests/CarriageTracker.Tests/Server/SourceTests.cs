/*
 * Switches who may start caravans with .cv source. It checks that "mod" keeps the game from
 * spawning, and that .cv cleanup restores routes and pauses the mod.
 */
using Xunit;

namespace CarriageTracker.Tests.Server;

/// <summary>Who starts caravans, and the cleanup before removing the mod.</summary>
public class SourceTests
{
    [Fact]
    public void OnlyTheModKeepsTheGameFromSpawning()
    {
        using var server = new ServerRun("[Timing]\nCheckSeconds = 5\n");
        server.Send("join Ann admin");
        server.Ask(".cv source mod", @"Ann: Carriages: only the mod's");
        // Ann stands by the animal route for more than one 5 s check, yet with source mod nothing
        // spawns.
        server.Send("go -2600 -2380", "wait 8");
        server.Ask(".cv routes", @"Ann: 1\. Bandits: animals .*: waiting to spawn");
        server.Ask(".cv source both", @"Ann: Carriages: the mod's and the game's\.");
        // With both sources allowed, the game spawns the caravan it held back.
        server.WaitFor(@"caravan BanditAnimal set out");
    }

    [Fact]
    public void CleanupGivesEverythingBackAndPausesTheMod()
    {
        using var server = new ServerRun("[Timing]\nCheckSeconds = 5\n");
        server.Send("join Ann admin", ".cv start 2", ".cv source mod");
        server.WaitFor(@"caravan BanditCopper set out");
        // [34] accepts 13 or 14 routes restored.
        server.Ask(".cv cleanup", @"Ann: Cleaned up: starts stopped 1, routes restored 1[34], units given their freezing back 0, the mod's icons removed\.");
        // After cleanup the mod refuses both manual and auto starts until it is resumed.
        server.Ask(".cv start 4", @"Ann: The mod is paused after \.cv cleanup");
        server.Ask(".cv an", @"Ann: The mod is paused after \.cv cleanup");
    }
}
