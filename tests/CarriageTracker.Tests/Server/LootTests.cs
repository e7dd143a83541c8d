/*
 * Robs a game-spawned caravan and follows the loot container it leaves behind. The container is
 * kept while it has loot and removed a minute after it is emptied.
 */
using Xunit;

namespace CarriageTracker.Tests.Server;

/// <summary>The loot container of a robbed carriage, kept while it has loot.</summary>
public class LootTests
{
    [Fact]
    public void KeptWhileItHasLootAndGoneAMinuteAfterItIsEmptied()
    {
        using var server = new ServerRun("[Timing]\nCheckSeconds = 5\n");
        server.Send("join Ann admin", "go -2600 -2380");
        server.WaitFor(@"caravan BanditAnimal set out");
        server.Send("rob");
        server.WaitFor(@"caravan BanditAnimal gone at .*cart destroyed");
        server.WaitFor(@"loot container of BanditAnimal appeared at .*, with loot; the game would remove it in \d+ s");
        // While loot remains, the container's time is extended by 10 minutes.
        server.WaitFor(@"loot of BanditAnimal at .* kept 10 more min");
        server.Ask(".cv l", @"Ann: 1\. Bandits: animals - \d+ m, .* \(standing, has loot\)");
        server.Send("take");
        server.WaitFor(@"loot container of BanditAnimal at .* emptied after \d+ s, the game removes it in 60 s");
        // The game removes an empty container after 60 s, so 80 s are allowed.
        server.WaitFor(@"loot container of BanditAnimal at .* gone after \d+ s, empty", 80);
    }
}
