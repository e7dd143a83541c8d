/*
 * Tests IconLogic, which sorts icons and markers by kind (current, earlier, preset, other) and
 * decides for each whether to keep it, drop it with a reason, or leave it alone. ForIcon and
 * ForMarker are each a chain where the first matching check decides; Orphan and MovedFar are
 * tested apart.
 */
using Xunit;
using static CarriageTracker.DropWhy;
using static CarriageTracker.IconAct;
using static CarriageTracker.IconKind;

namespace CarriageTracker.Tests.Logic;

public class IconLogicTests
{
    /// <summary>
    /// Called with current 1, earlier [1, 2] and preset [1, 2, 3]: a GUID in several lists takes
    /// the first kind in that order.
    /// </summary>
    [Theory]
    [InlineData(1, Current)] // current wins though also listed as earlier and preset
    [InlineData(2, Earlier)] // earlier wins over preset
    [InlineData(3, Preset)]
    [InlineData(4, Other)]
    public void KindOf_CurrentThenEarlierThenPreset(int guid, IconKind kind)
        => Assert.Equal(kind, IconLogic.KindOf(guid, 1, [1, 2], [1, 2, 3]));

    /// <summary>
    /// An icon on a marker is ignored even when missing; a missing current or earlier icon drops as
    /// Gone, a missing preset is ignored; off a caravan or of kind Other it is ignored; otherwise a
    /// preset drops for its kind, an unwanted one as Unwanted, a covered one as Duplicate, else it
    /// stays.
    /// </summary>
    [Theory]
    [InlineData(Current, false, false, false, true, false, Drop, Gone)]
    [InlineData(Earlier, false, false, false, false, false, Drop, Gone)]
    [InlineData(Current, true, false, false, true, false, Ignore, None)]
    [InlineData(Current, false, false, true, true, false, Ignore, None)]
    [InlineData(Preset, false, false, false, true, false, Ignore, None)]
    [InlineData(Other, true, true, false, true, false, Ignore, None)]
    [InlineData(Preset, true, true, false, false, true, Drop, DropWhy.Kind)]
    [InlineData(Current, true, true, false, false, true, Drop, Unwanted)]
    [InlineData(Current, true, true, false, true, true, Drop, Duplicate)]
    [InlineData(Current, true, true, false, true, false, Keep, None)]
    public void ForIcon_FirstMatchingCheckWins(IconKind kind, bool exists, bool caravan, bool onMarker,
        bool wanted, bool covered, IconAct act, DropWhy why)
        => Assert.Equal((act, why), IconLogic.ForIcon(new IconFacts(kind, exists, caravan, onMarker, wanted, covered)));

    /// <summary>
    /// Markers neither made here nor ours are ignored; a gone or absent spawner drops as Gone; an
    /// Other spawner is ignored for ours but Unwanted when made here; then come Unwanted, wrong
    /// kind, Moved and Duplicate, with Moved winning over covered.
    /// </summary>
    [Theory]
    [InlineData(false, true, Spawner.Other, true, true, false, false, Ignore, None)]
    [InlineData(false, false, Spawner.Gone, true, true, false, false, Ignore, None)]
    [InlineData(false, true, Spawner.Gone, true, true, true, true, Drop, Gone)]
    [InlineData(true, false, Spawner.None, true, true, false, false, Drop, Gone)]
    [InlineData(true, false, Spawner.Other, true, true, false, false, Drop, Unwanted)]
    [InlineData(false, true, Spawner.Caravan, false, true, true, true, Drop, Unwanted)]
    [InlineData(false, true, Spawner.Caravan, true, false, true, true, Drop, DropWhy.Kind)]
    [InlineData(false, true, Spawner.Caravan, true, true, true, true, Drop, Moved)]
    [InlineData(false, true, Spawner.Caravan, true, true, false, true, Drop, Duplicate)]
    [InlineData(false, true, Spawner.Caravan, true, true, false, false, Keep, None)]
    public void ForMarker_OnlyOwnedMarkers_FirstMatchingCheckWins(bool madeHere, bool ours, Spawner spawner,
        bool wanted, bool currentKind, bool moved, bool covered, IconAct act, DropWhy why)
        => Assert.Equal((act, why),
            IconLogic.ForMarker(new MarkerFacts(madeHere, ours, spawner, wanted, currentKind, moved, covered)));

    /// <summary>
    /// True only for current or earlier kinds when the second argument is false.
    /// </summary>
    [Fact]
    public void Orphan_OnlyOwnTripsWithoutParent()
    {
        Assert.True(IconLogic.Orphan(Current, false));
        Assert.True(IconLogic.Orphan(Earlier, false));
        Assert.False(IconLogic.Orphan(Preset, false));
        Assert.False(IconLogic.Orphan(Current, true));
    }

    /// <summary>
    /// Moving: 30 units counts, 29.9 not, by hand no matter. Frozen: 100 counts with no time given;
    /// 150 fails at 2 minutes and passes at 3; by hand, 3 minutes counts even at distance 0.
    /// </summary>
    [Theory]
    [InlineData(false, 30f, null, false, true)]
    [InlineData(false, 29.9f, null, false, false)]
    [InlineData(false, 10f, null, true, false)] // by hand changes nothing on a moving caravan
    [InlineData(true, 99.9f, null, false, false)]
    [InlineData(true, 150f, 2, false, false)]
    [InlineData(true, 150f, 3, false, true)]
    [InlineData(true, 100f, null, false, true)]
    [InlineData(true, 0f, 3, true, true)]
    [InlineData(true, 0f, 2, true, false)]
    public void MovedFar_MovingAtThirty_FrozenAtHundredAfterWait(bool frozen, float dist, int? minutes, bool byHand, bool moved)
        => Assert.Equal(moved, IconLogic.MovedFar(frozen, dist,
            minutes is int m ? TimeSpan.FromMinutes(m) : null, byHand));
}
