/*
 * Tests how Settings reads its config values, each falling back on a bad or null value.
 * SettingsFixture binds Settings once for the collection to a config file in a temporary folder
 * and hands out free-text scratch entries. The "Settings" collection shares the fixture with every
 * class that touches this static state, so none of them run in parallel. With swaps one of the
 * static entries in Settings for a scratch entry holding the test value and puts the original back
 * in finally, even when the check throws.
 */
using BepInEx.Configuration;
using Xunit;

namespace CarriageTracker.Tests.Logic;

[CollectionDefinition("Settings")]
public class SettingsCollection : ICollectionFixture<SettingsFixture> { }

public sealed class SettingsFixture : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly ConfigFile _scratch;

    public SettingsFixture()
    {
        Directory.CreateDirectory(_dir);
        Settings.Bind(new ConfigFile(Path.Combine(_dir, "CarriageTracker.cfg"), false));
        _scratch = new ConfigFile(Path.Combine(_dir, "scratch.cfg"), false) { SaveOnConfigSet = false };
    }

    // An entry with no list of acceptable values, so any text can be set.
    internal ConfigEntry<string> Free(string value)
    {
        // A fresh Guid key keeps each entry separate, and with SaveOnConfigSet off the value
        // changes stay off the disk.
        var entry = _scratch.Bind("Scratch", Guid.NewGuid().ToString(), "");
        entry.Value = value;
        return entry;
    }

    public void Dispose() => Directory.Delete(_dir, true);
}

[Collection("Settings")]
public class SettingsTests(SettingsFixture fx)
{
    void With(ref ConfigEntry<string> setting, string value, Action check)
    {
        var saved = setting;
        setting = fx.Free(value);
        try { check(); }
        finally { setting = saved; }
    }

    [Theory]
    [InlineData("Merchant", true, -360752412)]
    [InlineData(" vblood ", true, 139106998)]
    [InlineData(" 123 ", true, 123)]
    [InlineData("abc", false, 0)]
    [InlineData(null, false, 0)]
    public void TryParseIcon_PresetInAnyCaseOrAnyInt(string value, bool ok, int guid)
    {
        // Preset names match in any case after trimming, digits parse as the integer itself, and a
        // failure leaves 0.
        Assert.Equal(ok, Settings.TryParseIcon(value, out var parsed));
        Assert.Equal(guid, parsed);
    }

    /// <summary>
    /// Unparseable text falls back to the same value the Merchant preset gives.
    /// </summary>
    [Theory]
    [InlineData("unknown", -1443504104)]
    [InlineData("42", 42)]
    [InlineData("junk", -360752412)]
    public void IconGuid_FallsBackToMerchant(string value, int guid)
        => With(ref Settings.Icon, value, () => Assert.Equal(guid, Settings.IconGuid));

    /// <summary>
    /// White, written as #fff or #ffffff in any case, is returned by name, also when it comes from
    /// the fallback.
    /// </summary>
    [Theory]
    [InlineData("#7CFC7C", "#000", "#7CFC7C")]
    [InlineData(" #abc ", "#000", "#abc")]
    [InlineData("blue", "#123456", "#123456")]
    [InlineData("#FF", "#123456", "#123456")]
    [InlineData(null, "#123456", "#123456")]
    [InlineData("#fff", "#000", "white")]
    [InlineData("#ffffff", "#000", "white")]
    [InlineData("blue", "#FFFFFF", "white")]
    public void Color_NeedsHashAndFourChars_WhiteByName(string value, string fallback, string color)
        => Assert.Equal(color, Settings.Color(fx.Free(value), fallback));

    [Fact]
    public void Excluded_CommaListInAnyCase_RereadWhenChanged()
    {
        // Items are trimmed, empty items are skipped and names are compared in any case. The
        // assignment below shows that the list is read again after the value changes.
        With(ref Settings.ExcludedRoutes, "BanditPrisoners, churchlegion,, ,", () =>
        {
            Assert.True(Settings.Excluded("BanditPrisoners"));
            Assert.True(Settings.Excluded("ChurchLegion"));
            Assert.False(Settings.Excluded("MilitiaIron"));
            Assert.False(Settings.Excluded(null));
            Settings.ExcludedRoutes.Value = "MilitiaIron";
            Assert.True(Settings.Excluded("MilitiaIron"));
            Assert.False(Settings.Excluded("BanditPrisoners"));
        });
    }

    /// <summary>
    /// The same text feeds both modes. "lower" names only an EmptyActUse value, so PlayerActBy
    /// falls back to VBlood.
    /// </summary>
    [Theory]
    [InlineData(" highest ", PlayerActBy.Highest, EmptyActUse.Higher)]
    [InlineData("lower", PlayerActBy.VBlood, EmptyActUse.Lower)]
    [InlineData("Both", PlayerActBy.VBlood, EmptyActUse.Both)]
    [InlineData("nonsense", PlayerActBy.VBlood, EmptyActUse.Higher)]
    [InlineData(null, PlayerActBy.VBlood, EmptyActUse.Higher)]
    public void ActModes_ParseNamesInAnyCase_FallBackOnBadValue(string value, PlayerActBy player, EmptyActUse empty)
    {
        With(ref Settings.PlayerAct, value, () => Assert.Equal(player, Settings.PlayerActMode));
        With(ref Settings.EmptyAct, value, () => Assert.Equal(empty, Settings.EmptyActMode));
    }

    /// <summary>
    /// Names must match whole after trimming, in any case. "Both" and any other value set neither
    /// flag.
    /// </summary>
    [Theory]
    [InlineData("Mod", true, false)]
    [InlineData(" game ", false, true)]
    [InlineData("Both", false, false)]
    [InlineData("Modded", false, false)]
    [InlineData(null, false, false)]
    public void Source_ModOnlyAndGameOnly(string value, bool modOnly, bool gameOnly)
        => With(ref Settings.Source, value, () =>
        {
            Assert.Equal(modOnly, Settings.ModOnly);
            Assert.Equal(gameOnly, Settings.GameOnly);
        });

    /// <summary>
    /// Any value starting with ru in any case counts, "RU-ru" included, while "eru" only contains
    /// it.
    /// </summary>
    [Theory]
    [InlineData("ru", true)]
    [InlineData("RU-ru", true)]
    [InlineData("en", false)]
    [InlineData("eru", false)]
    [InlineData(null, false)]
    public void Russian_AnyValueStartingWithRu(string value, bool russian)
        => With(ref Settings.Language, value, () => Assert.Equal(russian, Settings.Russian));
}
