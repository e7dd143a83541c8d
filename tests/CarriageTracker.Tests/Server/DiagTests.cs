/*
 * Exercises the .cvdiag commands, which exist only with EnableDiagnostics. A trial copy of a route
 * is made with a boss in place of a guard and loot put in its container. The copy is then found
 * through its missing scene tag and removed, by trialclean, by quitting, or by .cv cleanup. The
 * second test restarts the server, so the session's record of the copy is lost and the copy has to
 * be removed by its patrol id.
 */
using Xunit;

namespace CarriageTracker.Tests.Server;

/// <summary>The .cvdiag commands for trial copies of a route.</summary>
public class DiagTests
{
    [Fact]
    public void TheyAreThereOnlyWithDiagnostics()
    {
        using var server = new ServerRun();
        server.Send("join Ann admin");
        // Without EnableDiagnostics the .cvdiag commands are not registered at all.
        server.Ask(".cvdiag trialinfo", @"Ann: Command not found");
    }

    [Fact]
    public void ATrialCopyWithABossAndItsLootIsMadeFoundAndRemoved()
    {
        // Only the mod spawns, so the only cart near the copy is the copy's.
        using var server = new ServerRun("[Timing]\nCheckSeconds = 5\n[AutoStart]\nSource = Mod\n[Debug]\nEnableDiagnostics = true\n");
        server.Send("join Ann admin");
        server.Ask(".cvdiag trialinfo", @"Ann: No trial caravan\.");
        server.Ask(".cvdiag trial 99", @"Ann: No route number 99");
        // The arguments are the route number, the prefab for the first guard, the stat level, and
        // whether the boss is given the animal's team and faction.
        server.Ask(".cvdiag trial 2 CHAR_Bandit_Tourok_VBlood elite true",
            @"Ann: Trial caravan: patrol \d+:\d+, walks its own stops, CHAR_Bandit_Tourok_VBlood in place of the first guard in 1 groups, stats elite, given the animal's team and faction");
        server.WaitFor(@"trial: boss \d+:\d+ appeared at .*, level 37: 1 drop tables removed, team of the animal");
        // Only one trial copy may exist at a time.
        server.Ask(".cvdiag trial 3", @"Ann: There is a trial caravan already");
        // trialloot only records the loot. It goes into the container once that appears.
        server.Ask(".cvdiag trialloot Item_Ingredient_Gold 7", @"Ann: The trial caravan's container will get 1 kinds of items");
        server.Ask(".cvdiag trialinfo", @"Ann: Trial caravan of BanditCopper: patrol \d+:\d+ at .*, start running, 5 units, on the road");
        server.WaitFor(@"Ann: Loot to put into its container: 7 x Item_Ingredient_Gold");

        // Robbing the copy's cart brings its container out. The log then shows the copper and gold
        // it held being replaced by the 7 gold set above.
        server.Send("go -1790 -2560", "rob");
        server.WaitFor(@"trial: container \d+:\d+ found .* Was: 40 x Item_Ingredient_Copper, 5 x Item_Ingredient_Gold\. Taken out: 2 of 2 stacks\. Now: 7 x Item_Ingredient_Gold");

        // The copy has no scene tag, so it shows up as the one patrol among 16 that lacks it.
        server.Ask(".cvdiag trialfind", @"Ann: Carriage patrols: 16, without the scene tag: 1\.");
        var copy = server.WaitFor(@"Ann: BanditCopper: patrol \d+:\d+ at .*, NO scene tag, the trial caravan");
        var file = server.WaitFor(@"Ann: Written to ").Split("Written to ")[1];
        // The line written to the file has to match the chat line for the copy.
        Assert.Contains(copy.Split("Ann: ")[1], File.ReadAllText(file));

        server.Ask(".cvdiag trialclean", @"Ann: The trial caravan of BanditCopper \(patrol \d+:\d+\) is removed with 5 units and 0 carts\.");
        server.Ask(".cvdiag trialinfo", @"Ann: No trial caravan\.");
        server.Ask(".cvdiag trial 4", @"Ann: Trial caravan: patrol");
        // Quitting with a trial copy still out removes it and stops its pending start.
        server.Send("quit");
        server.WaitFor(@"trial: The trial caravan of BanditPrisoners \(patrol \d+:\d+\) is removed");
        server.WaitFor(@"CarriageTracker unloading: stopped 1 starts");
    }

    [Fact]
    public void ALeftoverCopyAfterARestartIsRemovedByItsIdAndCleanupRemovesACopy()
    {
        using var server = new ServerRun("[Timing]\nCheckSeconds = 5\n[Debug]\nEnableDiagnostics = true\n");
        server.Send("join Ann admin");
        var made = server.Ask(".cvdiag trial 2", @"Ann: Trial caravan: patrol \d+:\d+");
        var id = System.Text.RegularExpressions.Regex.Match(made, @"patrol (\d+:\d+)").Groups[1].Value;
        // After the restart the session no longer knows its copy. The server sees 16 routes where
        // the game has 15.
        server.Send("restart");
        server.WaitFor(@"16 carriage routes where the game has 15");
        // Without an id, trialclean only reports the extra route and removes nothing.
        server.Ask(".cvdiag trialclean", @"Ann: No trial caravan in this session, but 16 carriage routes where the game has 15\. Nothing removed\.");
        server.Ask(".cvdiag trialclean 68:9", @"Ann: No carriage route with patrol id 68:9\.");
        // The patrol id from before the restart still finds the copy.
        server.Ask(".cvdiag trialclean " + id, $@"Ann: The leftover copy of BanditCopper \(patrol {id}\) is removed with \d units");

        server.Ask(".cvdiag trial 4", @"Ann: Trial caravan: patrol");
        // .cv cleanup also removes a live trial copy.
        server.Send(".cv cleanup");
        server.WaitFor(@"trial: The trial caravan of BanditPrisoners \(patrol \d+:\d+\) is removed");
        server.WaitFor(@"Ann: Cleaned up: starts stopped 1");
    }
}
