/*
 * Runs the console server under each chat setting, starts or waits for a caravan, and reads which
 * players saw its announcement. Each test takes a mark right after the set-out log line. It then
 * asks .cv stats, so that once the answer arrives, every announcement sent before it lies within
 * the lines Since returns.
 */
using Xunit;

namespace CarriageTracker.Tests.Server;

/// <summary>Caravans setting out, announced to the players online.</summary>
public class AnnounceTests
{
    const string Title = @"CARRIAGE ON THE ROAD: Bandits: copper \(Act I\)";

    // Ann (act I) is far from the route, Bob (act II) near it.
    [Theory]
    [InlineData("All", true, true)]
    [InlineData("SameAct", true, false)]
    [InlineData("Nearby", false, true)]
    public void AnnounceToChoosesThePlayers(string to, bool ann, bool bob)
    {
        using var server = new ServerRun($"[Timing]\nCheckSeconds = 5\n[Chat]\nAnnounceTo = {to}\n");
        // Drinking Tourok moves Bob to act II, and the move puts him close to the route of caravan
        // 2. Ann joins last as an admin and starts caravan 2.
        server.Send("join Bob", "drink Tourok", "go -1500 -2500", "join Ann admin", ".cv start 2");
        server.WaitFor(@"caravan BanditCopper set out at .*, started by the mod");
        int mark = server.Mark();
        server.Ask(".cv stats", @"Ann: Mode direct");
        var lines = server.Since(mark);
        // The check goes through Since rather than WaitFor, because earlier waits may already have
        // stepped past these lines.
        Assert.Equal(ann, lines.Exists(l => System.Text.RegularExpressions.Regex.IsMatch(l, "Ann: .*" + Title)));
        Assert.Equal(bob, lines.Exists(l => System.Text.RegularExpressions.Regex.IsMatch(l, "Bob: .*" + Title)));
        if (bob) Assert.Contains(lines, l => l.Contains("Bob: <color=white>West, ") && l.Contains(".cv m</b>"));
    }

    [Fact]
    public void TheGamesOwnCaravansAreOnlyLoggedWithoutAnnounceVanilla()
    {
        using var server = new ServerRun("[Timing]\nCheckSeconds = 5\n[Chat]\nAnnounceVanilla = false\n");
        server.Send("join Ann admin", "go -2600 -2380");
        // The $ anchor accepts only a set-out line ending in the stop. The mod's own starts add
        // "started by the mod", so this line is the game's own spawn.
        server.WaitFor(@"caravan BanditAnimal set out at \(-?\d+, -?\d+\), stop 2/7$");
        int mark = server.Mark();
        server.Ask(".cv stats", @"Ann: Mode direct");
        Assert.DoesNotContain(server.Since(mark), l => l.Contains("CARRIAGE ON THE ROAD"));
    }
}
