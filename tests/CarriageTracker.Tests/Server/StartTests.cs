using Xunit;

namespace CarriageTracker.Tests.Server;

/// <summary>Caravans the mod starts by command.</summary>
public class StartTests
{
    [Fact]
    public void StartsWakesAndResetsRoutesThenGivesTheirSettingsBack()
    {
        using var server = new ServerRun("[Timing]\nCheckSeconds = 5\n");
        server.Send("join Ann admin");
        server.Ask(".cv start 2", @"Ann: Starting carriage Bandits: copper\.");
        server.WaitFor(@"Ann: Carriage Bandits: copper appeared and sets out\.");
        server.WaitFor(@"route BanditCopper: squad appeared at stop 2/7");
        server.Ask(".cv ss", @"Ann: Bandits: copper: on the road, stop \d of 7, 0 min since start");
        server.Ask(".cv start 99", @"Ann: No route number 99");
        server.Ask(".cv start 2", @"Ann: Carriage Bandits: copper is already being started\.");

        // Bandits: sulfur stands at its last stop: the game takes it back to its first stop first.
        server.Ask(".cv start 5", @"route BanditSulfur, stop 7/7 .*; at its last stop: waking it before the squad may spawn");
        server.WaitFor(@"route BanditSulfur: the game returned the route to its first stop \(stop 1/7");
        server.WaitFor(@"Ann: Carriage Bandits: sulfur appeared and sets out\.");
        // Bandits: planks was left at stop 4: it is put back to its first stop.
        server.Ask(".cv start 3", @"route BanditPlank, stop 1/7 \(put back from stop 4/7\)");
        server.WaitFor(@"Ann: .*The route stood mid-way \(stop 4 of 7\), it was put back to the start\.");

        server.WaitFor(@"route BanditCopper: squad assembled, 5 units .*; the route has its own settings back", 120);
        server.Ask(".cv stop", @"Ann: Stopped: 3\. Route settings restored\.");
    }
}
