/*
 * Checks the localisation helper L: lookups with an explicit Lang, the key returned when no entry
 * exists, formatting only when arguments are passed, and the route, act and region builders. Use,
 * UseDefault and In switch or borrow the language in use, and Settings.Language is the fallback.
 * The "Settings" collection keeps these tests from running alongside SettingsTests, because both
 * change that shared static state.
 */
using Xunit;

namespace CarriageTracker.Tests.Logic;

[Collection("Settings")]
public class LTests
{
    static readonly Lang En = new("en"), Ru = new("ru");
    const string EnReady = "The server world isn't ready yet.", RuReady = "Мир сервера ещё не готов.";

    [Fact]
    public void T_ReaderTableElseKey_FormatsOnlyWithArgs()
    {
        Assert.Equal(EnReady, L.T(En, "world.notready"));
        Assert.Equal(RuReady, L.T(Ru, "world.notready"));
        Assert.Equal("foo.bar", L.T(Ru, "foo.bar"));
        Assert.Equal("Act II", L.T(En, "act.name", "II"));
        // With no arguments the template comes back raw, placeholder and all, instead of being
        // formatted.
        Assert.Equal("Act {0}", L.T(En, "act.name"));
        // routes.item names {0} to {12}: twelve arguments throw inside, the template comes back.
        var template = L.T(En, "routes.item");
        Assert.Equal(template, L.T(En, "routes.item", Enumerable.Range(0, 12).Cast<object>().ToArray()));
    }

    /// <summary>
    /// An unknown side falls back to its key, side.north, which is appended with no separator, so
    /// the ", " seen for east comes from the side's translated text. An empty route key gives "?"
    /// whatever the side.
    /// </summary>
    [Theory]
    [InlineData("en", "BanditCopper", null, "Bandits: copper")]
    [InlineData("en", "BanditCopper", "east", "Bandits: copper, east")]
    [InlineData("ru", "BanditCopper", "west", "бандиты: медь, запад")]
    [InlineData("en", "BanditCopper", "north", "Bandits: copperside.north")]
    [InlineData("en", "Foo", null, "Foo")]
    [InlineData("en", "", "east", "?")]
    public void Route_NameOrKey_PlusSide(string code, string key, string side, string name)
        => Assert.Equal(name, L.Route(new Lang(code), key, side));

    [Fact]
    public void Act_ActList_Region()
    {
        Assert.Equal("Act II", L.Act(En, 2));
        Assert.Equal("акт IV", L.Act(Ru, 4));
        Assert.Equal("act ?", L.Act(En, 0));
        Assert.Equal("act ?", L.Act(En, 5));
        // Out-of-range acts such as 0 and 5 are dropped, while order and duplicates are kept. When
        // none survive, the result is the same "act ?" as for a single bad act.
        Assert.Equal("Act II+I+II", L.ActList(En, [2, 0, 1, 2, 5]));
        Assert.Equal("act ?", L.ActList(En, [0, 5]));
        Assert.Equal("Dunley Farmlands", L.Region(En, "Dunley"));
        Assert.Equal("region.Nowhere", L.Region(En, "Nowhere"));
        Assert.Equal("?", L.Region(En, null));
    }

    [Fact]
    public void LanglessT_FollowsUse_ElseTheServerSetting()
    {
        try
        {
            L.UseDefault();
            Assert.Equal(EnReady, L.T("world.notready"));
            Settings.Language.Value = "ru";
            Assert.Equal(RuReady, L.T("world.notready"));
            // An unsupported code leaves no language in use, so the lookups that follow go back to
            // the server setting.
            L.Use("de");
            Assert.Null(L.Current);
            L.Use("en");
            Assert.Equal(EnReady, L.T("world.notready"));
            Assert.Equal("Act II", L.T("act.name", "II"));
            L.Use("ru");
            Assert.Equal("бандиты: медь, восток", L.Route("BanditCopper", "east"));
            L.UseDefault();
            Assert.Null(L.Current);
        }
        finally
        {
            Settings.Language.Value = "en";
            L.UseDefault();
        }
    }

    [Fact]
    public void In_AnswersInTheNamedLanguage_AndRestoresTheOneInUse()
    {
        try
        {
            L.Use("ru");
            Assert.Equal("Act II", L.In("en", "act.name", "II"));
            Assert.Equal("ru", L.Current);
            L.UseDefault();
            Assert.Equal(RuReady, L.In("ru", "world.notready"));
            Assert.Null(L.Current);
            Assert.Equal(EnReady, L.In("de", "world.notready")); // unknown: the server default
        }
        finally { L.UseDefault(); }
    }
}
