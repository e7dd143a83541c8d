/*
 * Checks ActLogic's act rules with fixed tables: level bands, acts from V Blood progress, the
 * choice between those sources, which acts a player is served, the region named by a route key,
 * and the parsing and precedence of hand-set route acts. Each theory row is one traced case.
 */
using Xunit;

namespace CarriageTracker.Tests.Logic;

public class ActLogicTests
{
    /// <summary>
    /// Band edges sit at 40, 60 and 66: level 39 is act 1, 40 starts act 2, 60 act 3 and 66 act 4,
    /// while level 0 gives 0.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(39, 1)]
    [InlineData(40, 2)]
    [InlineData(59, 2)]
    [InlineData(60, 3)]
    [InlineData(65, 3)]
    [InlineData(66, 4)]
    public void OfLevel_FollowsTheLevelBands(int level, int act) => Assert.Equal(act, ActLogic.OfLevel(level));

    /// <summary>
    /// An empty list gives act 1; (3, true) lifts the highest act 3 to 4, and (4, true) stays at 4.
    /// </summary>
    [Fact]
    public void ByVBlood_TakesHighestAct_GivenOpensTheNextUpToFour()
    {
        Assert.Equal(1, ActLogic.ByVBlood([]));
        Assert.Equal(4, ActLogic.ByVBlood([(2, false), (3, true)]));
        Assert.Equal(4, ActLogic.ByVBlood([(4, true)]));
    }

    /// <summary>
    /// Level with level 0 gives 1, not OfLevel's 0; Highest takes the larger of V Blood act 2 and
    /// level 62's act 3; VBlood keeps 2 despite level 70.
    /// </summary>
    [Theory]
    [InlineData(PlayerActBy.Level, 3, 0, 1)]
    [InlineData(PlayerActBy.Highest, 2, 62, 3)]
    [InlineData(PlayerActBy.Highest, 4, 62, 4)]
    [InlineData(PlayerActBy.VBlood, 2, 70, 2)]
    public void Of_UsesTheChosenSource(PlayerActBy by, int vblood, int level, int act)
        => Assert.Equal(act, ActLogic.Of(by, vblood, level));

    /// <summary>
    /// Act 3 missing from {1, 4}: Lower picks 1, Higher 4, Both each; with only {4}, Lower falls
    /// back to 4; no routes serve nothing.
    /// </summary>
    [Theory]
    [InlineData(2, new[] { 1, 2, 4 }, EmptyActUse.Both, new[] { 2 })]
    [InlineData(3, new[] { 1, 4 }, EmptyActUse.Lower, new[] { 1 })]
    [InlineData(3, new[] { 1, 4 }, EmptyActUse.Higher, new[] { 4 })]
    [InlineData(3, new[] { 1, 4 }, EmptyActUse.Both, new[] { 1, 4 })]
    [InlineData(3, new[] { 1, 2 }, EmptyActUse.Lower, new[] { 2 })]
    [InlineData(3, new[] { 4 }, EmptyActUse.Lower, new[] { 4 })]
    [InlineData(3, new int[0], EmptyActUse.Both, new int[0])]
    [InlineData(3, new int[0], EmptyActUse.Higher, new int[0])]
    public void Served_OwnActElseNearestNeighbours(int player, int[] withRoutes, EmptyActUse use, int[] served)
        => Assert.Equal(served, ActLogic.Served(player, withRoutes, use));

    /// <summary>
    /// Prefix matching is case-sensitive, so banditCopper has no region, and no region gives act 0.
    /// </summary>
    [Theory]
    [InlineData("BanditCopper", "Farbane", 1)]
    [InlineData("MilitiaIron", "Dunley", 2)]
    [InlineData("ChurchLegion", "Dunley", 2)]
    [InlineData("ChurchMutants", "Silverlight", 4)]
    [InlineData("ChuchGrape", "Silverlight", 4)]
    [InlineData("BlackfangSouth", "Oakveil", 4)]
    [InlineData("banditCopper", null, 0)]
    [InlineData(null, null, 0)]
    public void Region_ByKeyPrefix_AndItsAct(string key, string region, int act)
    {
        Assert.Equal(region, ActLogic.Region(key));
        Assert.Equal(act, ActLogic.RegionAct(region));
    }

    /// <summary>
    /// Three of the eleven entries survive: dunley=3 replaces Dunley=2 since names match without
    /// case, 4+3 comes out sorted as [3, 4], and each other entry is dropped whole.
    /// </summary>
    [Fact]
    public void ParseRouteActs_DropsBadEntriesWhole_LaterNameWins()
    {
        var acts = ActLogic.ParseRouteActs(
            "Farbane=2, Silverlight = 4+3 ,,Dunley=2,dunley=3,MilitiaIron=2+5,Oakveil=2=3,Bandit=+,=3,Bad,Blackfang=x");

        Assert.Equal(3, acts.Count);
        Assert.Equal([2], acts["Farbane"]);
        Assert.Equal([3, 4], acts["Silverlight"]);
        Assert.Equal([3], acts["DUNLEY"]);
        Assert.Empty(ActLogic.ParseRouteActs(null));
        // RouteActs hands out a copy of a manual set.
        ActLogic.RouteActs("Farbane", 0, acts, out _).Add(4);
        Assert.Equal([2], acts["Farbane"]);
    }

    /// <summary>
    /// MilitiaCotton has no entry of its own, so Dunley's 2+3 applies and still counts as manual;
    /// BanditCopper's region has no entry, so its region act 1 beats level 70.
    /// </summary>
    [Theory]
    [InlineData("MilitiaIron", 10, new[] { 3 }, true)] // own entry beats its region's
    [InlineData("MilitiaCotton", 10, new[] { 2, 3 }, true)]
    [InlineData("BanditCopper", 70, new[] { 1 }, false)] // region's act beats the level
    [InlineData("Other", 62, new[] { 3 }, false)]
    [InlineData(null, 0, new int[0], false)]
    public void RouteActs_ManualThenRegionThenLevel(string key, int level, int[] acts, bool manual)
    {
        var table = ActLogic.ParseRouteActs("MilitiaIron=3,Dunley=2+3");
        Assert.Equal(acts, ActLogic.RouteActs(key, level, table, out var isManual));
        Assert.Equal(manual, isManual);
    }
}
