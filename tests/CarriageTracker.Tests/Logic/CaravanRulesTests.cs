/*
 * Pins CaravanRules' yes-or-no checks for a caravan being pulled, its container or cart being
 * shown, and an announcement being made, mostly by flipping one argument per row against a row
 * that passes.
 */
using Xunit;

namespace CarriageTracker.Tests.Logic;

public class CaravanRulesTests
{
    /// <summary>
    /// With the animal present and on the map, under 30 units counts as pulled, 30 exactly does
    /// not, and StoppedDueToUnit counts at any distance.
    /// </summary>
    [Theory]
    [InlineData(true, true, 29.9f, "Moving", true)]
    [InlineData(true, true, 30f, "Moving", false)]
    [InlineData(true, true, 500f, "StoppedDueToUnit", true)]
    [InlineData(false, true, 1f, "Moving", false)]
    [InlineData(true, false, 1f, "StoppedDueToUnit", false)]
    public void Pulled_CloseOrStoppedByUnit_WhileAnimalOnMap(bool exists, bool onMap, float dist, string move, bool pulled)
        => Assert.Equal(pulled, CaravanRules.Pulled(exists, onMap, dist, move));

    /// <summary>
    /// Only the pair (false, true) gives true.
    /// </summary>
    [Fact]
    public void ShowContainer_OnlyWithLootOnMap()
    {
        Assert.True(CaravanRules.ShowContainer(false, true));
        Assert.False(CaravanRules.ShowContainer(true, true));
        Assert.False(CaravanRules.ShowContainer(false, false));
    }

    /// <summary>
    /// The first row passes; each later row breaks one condition: off the map, loot present,
    /// WaitForDespawn, or orphan.
    /// </summary>
    [Theory]
    [InlineData(true, false, "Moving", false, true)]
    [InlineData(false, false, "Moving", false, false)]
    [InlineData(true, true, "Moving", false, false)]
    [InlineData(true, false, "WaitForDespawn", false, false)]
    [InlineData(true, false, "Moving", true, false)]
    public void ShowCart_EveryConditionCounts(bool onMap, bool loot, string move, bool orphan, bool show)
        => Assert.Equal(show, CaravanRules.ShowCart(onMap, loot, move, orphan));

    /// <summary>
    /// The first row passes; each other row flips one argument, any of which silences the
    /// announcement.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, false, false, "Moving", true)]
    [InlineData(false, false, true, false, false, "Moving", false)]
    [InlineData(true, true, true, false, false, "Moving", false)]
    [InlineData(true, false, false, false, false, "Moving", false)]
    [InlineData(true, false, true, true, false, "Moving", false)]
    [InlineData(true, false, true, false, true, "Moving", false)]
    [InlineData(true, false, true, false, false, "WaitForDespawn", false)]
    public void Announce_OncePrimedLiveAndOnMap(bool primed, bool before, bool onMap, bool frozen, bool orphan, string move, bool say)
        => Assert.Equal(say, CaravanRules.Announce(primed, before, onMap, frozen, orphan, move));
}
