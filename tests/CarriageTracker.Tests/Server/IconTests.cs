using Xunit;

namespace CarriageTracker.Tests.Server;

/// <summary>The caravans' map icons: on the caravan itself, or on a marker beside it.</summary>
public class IconTests
{
    // Militia: iron is on the road at the start and freezes a few seconds later, with no player near.
    [Fact]
    public void AnIconOnAMovingCaravanAMarkerOnAFrozenOneAndBothSwitchWithTheSettings()
    {
        using var server = new ServerRun("[Timing]\nCheckSeconds = 5\n[Debug]\nVerboseLog = true\n", waitForFirstCheck: false);
        server.WaitFor(@"check \d+ ms .*caravans 1, .*icons added 1, removed 0, made global 1");
        server.WaitFor(@"check \d+ ms .*caravans 1, .*icons added 1, removed 1");
        server.Send("join Ann admin");
        server.Ask(".cv stats", @"Ann: Mode direct\. .*Carriages: 1, empty containers: 0, frozen without players: 1\.");

        // The marker of the old kind goes with its icon, and one of the new kind is made. A frame
        // first, for the game to give the marker the last check made its icon.
        server.Send("wait 1");
        server.Ask(".cv icon unknown", @"Ann: Carriage icon: MapIcon_Unknown \(-1443504104\)\. .*Icons added: 1, removed: 1\.");
        server.Send(".cv start 2");
        server.WaitFor(@"caravan BanditCopper set out");
        server.Ask(".cv mode proxy", @"Ann: Mode proxy\. .*Icons added: 1, removed: 1\.");
        // A frame for the game to give the new markers their icons, which go with them.
        server.Send("wait 1");
        server.Ask(".cv mode direct", @"Ann: Mode direct\. .*Icons added: 1, removed: 1");
    }
}
