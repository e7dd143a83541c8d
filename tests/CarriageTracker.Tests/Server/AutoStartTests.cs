/*
 * Starts the server with a running player in each act and checks that the mod's auto-start keeps
 * to MaxPerAct and IntervalMinutes. The .cv an and .cv auto answers show the count on the road and
 * the time of the next start.
 */
using Xunit;

namespace CarriageTracker.Tests.Server;

/// <summary>The mod starting caravans by itself, per act of the players online.</summary>
public class AutoStartTests
{
    [Fact]
    public void StartsOnePerActOnlineWithinTheLimits()
    {
        using var server = new ServerRun("[AutoStart]\nMaxPerAct = 1\n");
        server.Send("join Bob", "drink Tourok", "join Ann admin");
        server.Ask(".cv an", @"Ann: Act II: started .* \(free routes: 4; stop 1 of 7\)");
        server.WaitFor(@"Ann: Act I: started ");
        // With MaxPerAct = 1, act II already has its caravan, so a second start is refused.
        server.Ask(".cv an", @"Ann: Act II: limit, 1 of 1 on the road\.");
        server.Ask(".cv auto", @"Ann: Auto-start: every 20 min per act, in every act with players online, at most 1 per act and 6 in total\. On the road now: 2\.");
        server.WaitFor(@"Ann: Act I: 1 on the road, next in 20 min; Act II: 1 on the road");
    }

    [Fact]
    public void StartsEveryIntervalAndShowsTheLastResults()
    {
        using var server = new ServerRun("[Timing]\nCheckSeconds = 5\n[AutoStart]\nIntervalMinutes = 1\n");
        server.Send("join Ann admin");
        // A one-minute interval gets 100 s, so a start can come after the first check.
        server.WaitFor(@"CarriageTracker auto: Act I: started .*\(free routes: \d", 100);
        server.Ask(".cv auto", @"Ann: Last: Act I: started ");
    }
}
