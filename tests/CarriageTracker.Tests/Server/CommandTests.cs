/*
 * Drives the chat commands as players type them and checks the replies written to the output. The
 * replies cover routes and markers, acts worked out from V Blood drunk, each player's language,
 * and admin settings. Some settings are also read back from the files in the config folder. Ann
 * joins as an admin and Bob as a plain player, which tests the admin-only answers.
 */
using Xunit;

namespace CarriageTracker.Tests.Server;

/// <summary>The chat commands that read the world and the settings, typed by players.</summary>
public class CommandTests
{
    [Fact]
    public void RoutesAndTheirMarkers()
    {
        // With RouteCommandsForAll off, the route commands are for admins only, which Bob finds
        // out when he tries one.
        using var server = new ServerRun("[Chat]\nRouteCommandsForAll = false\n");
        server.Send("join Ann admin", ".cv routes");
        server.WaitFor(@"Ann: Routes: 15\.");
        server.WaitFor(@"Ann: 3\. Bandits: planks \[BanditPlank\] \(Farbane Woods, lvl 26, Act I\): waiting to spawn, stop 4 of 7, \d+ m, south-west");
        server.WaitFor(@"Ann: 13\. Militia: cotton, east \[MilitiaCotton\] \(Dunley Farmlands, lvl 48, Act II\)");
        server.Ask(".cv rm 3", @"Ann: Marker on route Bandits: planks at its point from \.cv r: \d+ m, south-west");
        // The marker lands on the route's point that .cv r measured the distance and direction
        // from.
        server.WaitFor(@"\[map\] Ann: marker at \(-2204, -1187\)");
        server.Ask(".cv rm 99", @"Ann: No route number 99");
        server.Send("join Bob", ".cv r");
        server.WaitFor(@"Bob: This command is for admins on this server\.");
    }

    [Fact]
    public void ActsByVBloodWithTheOthersOnline()
    {
        using var server = new ServerRun();
        server.Send("join Ann", ".cv act");
        server.WaitFor(@"Ann: Your act: Act I\. No V Blood drunk yet\.");
        server.WaitFor(@"Ann: Carriages for you \(Act I\): Bandits: animals");
        // Drinking Tourok lifts Bob to act II. ".cv a" is the short form of ".cv act".
        server.Send("join Bob", "drink Tourok", ".cv a");
        server.WaitFor(@"Bob: Your act: Act II\. V Blood drunk: 1, the highest: Quincey the Bandit King \(lvl 37\)");
        server.WaitFor(@"Bob: Online: Ann - Act I, Bob - Act II");
        server.WaitFor(@"Bob: Carriages for you \(Act II\): Church: Draculin prisoners, Militia: cotton, west");
    }

    [Fact]
    public void LanguageOfAPlayer()
    {
        using var server = new ServerRun();
        server.Send("join Ann");
        server.Ask(".cv lang ru", @"Ann: Язык: русский");
        // The languages file holds one line per player, in the form "<id>=ru". \d+ stands for
        // Ann's id.
        Assert.Matches(@"^\d+=ru$", File.ReadAllText(Path.Combine(server.Config, "CarriageTracker.languages.txt")).Trim());
        server.Ask(".cv act", @"Ann: Твой акт I");
        // An unknown language code changes nothing and answers with the choices.
        server.Ask(".cv lang de", @"Ann: en \| ru");
    }

    [Fact]
    public void AdminSettingsAreSavedAndAnswered()
    {
        using var server = new ServerRun();
        server.Send("join Ann admin", ".cv icons");
        server.WaitFor(@"Ann: Icons: 6, page 1/1");
        // The trailing 2 narrows the search to vblood icons, so one result is left.
        server.Ask(".cv icons vblood 2", @"Ann: Icons: 1, page 1/1");
        server.Ask(".cv icon vblood", @"Ann: Carriage icon: MapIcon_VBlood \(139106998\)\. Mode direct\.");
        var settings = File.ReadAllText(Path.Combine(server.Config, "CarriageTracker.cfg"));
        Assert.Contains("Icon = vblood", settings);
        // OldIcons keeps the number of the icon that was replaced.
        Assert.Contains("OldIcons = -360752412", settings);
        // A number that is not a map icon and a word that is not an icon get different answers.
        server.Ask(".cv icon 12345", @"Ann: 12345 is not a map icon");
        server.Ask(".cv icon xyz", @"Ann: xyz is not an icon");
        server.Ask(".cv stats", @"Ann: Mode direct\. Check: \d+ ms");
        server.Ask(".cv refresh", @"full search \d+ ms");
        server.Ask(".cv mode proxy", @"Ann: Mode proxy\.");
        Assert.Contains("IconMode = proxy", File.ReadAllText(Path.Combine(server.Config, "CarriageTracker.cfg")));
        server.Ask(".cv mode xyz", @"Ann: Mode: direct or proxy\.");
        server.Ask(".cv auto 15", @"Ann: Auto-start: every 15 min per act");
        server.WaitFor(@"Ann: Act I: 0 on the road, next in 15 min");
        // An interval of 0 turns auto-start off.
        server.Ask(".cv auto 0", @"Ann: Auto-start is off");
        server.Ask(".cv source mod", @"Ann: Carriages: only the mod's");
        server.Ask(".cv source xyz", @"Ann: mod \| game \| both");
        server.Send("join Bob", ".cv stats");
        // This wording differs from the one at the route commands. Stats is always admin-only,
        // whatever RouteCommandsForAll says.
        server.WaitFor(@"Bob: That command is for admins only\.");
    }
}
