/*
 * Lists the caravans on the map for a player, nearest first, and places markers on them by their
 * number in the list or on the nearest one. It also checks the answer when nothing is on the road.
 * A 5 s check interval keeps the list current within a short wait.
 */
using Xunit;

namespace CarriageTracker.Tests.Server;

/// <summary>The caravans on the map, listed and marked for a player.</summary>
public class ListTests
{
    [Fact]
    public void ListsNearestFirstAndMarks()
    {
        using var server = new ServerRun("[Timing]\nCheckSeconds = 5\n");
        server.Send("join Ann admin", ".cv start 2");
        server.WaitFor(@"caravan BanditCopper set out");
        server.Ask(".cv l", @"Ann: Carriages on the map: 2\.");
        // Militia: iron is listed first, so it is the nearer one; it is frozen because no player
        // is near.
        server.WaitFor(@"Ann: 1\. Militia: iron - \d+ m, south \(froze mid-route, no players near; .*stop 4 of 7\)");
        server.WaitFor(@"Ann: 2\. Bandits: copper - \d+ m, south-west \(on the road, stop \d of 7\)");
        server.Ask(".cv mark 2", @"Ann: Marker: Bandits: copper, \d+ m, south-west \(on the road");
        // The marker coordinates only have to fall in the range around the copper route, since the
        // caravan moves.
        server.WaitFor(@"\[map\] Ann: marker at \(-1\d\d\d, -2\d\d\d\)");
        server.Ask(".cv m", @"Ann: Marker: Militia: iron");
        // A number past the end of the list gets an error instead of a marker.
        server.Ask(".cv mark 9", @"Ann: No carriage number 9\.");
    }

    [Fact]
    public void SaysSoWhenNothingIsOnTheRoad()
    {
        using var server = new ServerRun("[Timing]\nCheckSeconds = 5\n");
        // Robbing and emptying the one carriage leaves nothing. "wait 6" outlasts a 5 s check, so
        // the next check sees it gone.
        server.Send("join Ann", "go 300 -900", "wait 1", "rob", "take");
        server.WaitFor(@"Ann took 45 items");
        server.Send("wait 6");
        server.Ask(".cv l", @"Ann: There are no carriages on the map right now\.");
        server.Ask(".cv m", @"Ann: There are no carriages on the map right now\.");
    }
}
