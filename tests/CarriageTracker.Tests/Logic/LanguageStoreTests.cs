/*
 * Exercises LanguageStore, which saves each id's language choice as id=lang lines and accepts only
 * what its validator allows, here "en" and "ru". It also takes over the old file when no current
 * one exists. Each test works in its own temporary folder, created in the constructor and deleted
 * in Dispose, and Warn feeds _warned so warnings can be counted. An injectable Now clock drives
 * the retry after a failed first read.
 */
using Xunit;

namespace CarriageTracker.Tests.Logic;

public sealed class LanguageStoreTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly List<string> _warned = [];
    string File1 => Path.Combine(_dir, "languages.txt");
    string Old => Path.Combine(_dir, "old.languages.txt");

    public LanguageStoreTests() => Directory.CreateDirectory(_dir);
    public void Dispose() => Directory.Delete(_dir, true);

    LanguageStore Store(string path = null)
        => new(path ?? File1, lang => lang is "en" or "ru", Old) { Warn = _warned.Add };

    [Fact]
    public void Set_WritesWholeFile_ThatANewStoreReadsBack()
    {
        var store = Store();
        Assert.True(store.Set(1, "ru"));
        Assert.True(store.Set(2, "en"));
        Assert.True(store.Set(1, "en"));

        var again = Store();
        Assert.Equal("en", again.Of(1));
        Assert.Equal("en", again.Of(2));
        Assert.Null(again.Of(3));
        Assert.False(File.Exists(File1 + ".tmp"));
    }

    [Fact]
    public void Load_MovesTheOldFile_OnlyWhenNoNewOneExists()
    {
        File.WriteAllLines(Old, ["5=ru"]);
        Assert.Equal("ru", Store().Of(5));
        Assert.False(File.Exists(Old));

        File.WriteAllLines(Old, ["5=en"]);
        Assert.Equal("ru", Store().Of(5));
        Assert.True(File.Exists(Old));
    }

    [Fact]
    public void Load_SkipsBadLinesAndUnknownLanguages_LaterLineWins()
    {
        File.WriteAllLines(File1, ["1=ru", "x=en", "2", "3=de", " 4 = en ", "6=ru=x", "1=en"]);
        var store = Store();
        Assert.Equal("en", store.Of(1));
        Assert.Null(store.Of(3));
        Assert.Equal("en", store.Of(4));
        Assert.Null(store.Of(6));
    }

    [Fact]
    public void FailedWrite_ReturnsFalse_KeepsChoicePending()
    {
        var store = Store();
        Assert.True(store.Set(7, "en"));
        // A folder at the .tmp path makes the next real write fail.
        Directory.CreateDirectory(File1 + ".tmp");
        Assert.True(store.Set(7, "en")); // unchanged: nothing to write
        Assert.False(store.Set(1, "ru"));
        Assert.Single(_warned);
        // The failed choice is still answered from memory while the file keeps the last good
        // content. The next successful write carries the choice along, as the fresh store shows.
        Assert.Equal("ru", store.Of(1));
        Assert.Equal(["7=en"], File.ReadAllLines(File1));

        Directory.Delete(File1 + ".tmp");
        Assert.True(store.Set(2, "en"));
        Assert.Equal("ru", Store().Of(1));
    }

    [Fact]
    public void FailedRead_WarnsOnce_RetriesAfter30s_ThenWritesPending()
    {
        var now = new DateTime(2025, 1, 1);
        var sub = Path.Combine(_dir, "sub");
        File.WriteAllLines(Old, ["5=ru"]);
        // The move into a missing folder throws, so the read fails.
        var store = Store(Path.Combine(sub, "languages.txt"));
        store.Now = () => now;

        Assert.False(store.Set(1, "en"));
        Assert.False(store.Loaded);
        Assert.Equal("en", store.Of(1));
        // After 30 s the read is retried and fails again, but the warning is not repeated. The
        // next retry is due 30 s after this one, at +60, which is why +59 still returns null.
        now = now.AddSeconds(30);
        Assert.Null(store.Of(5));
        Assert.Single(_warned);

        Directory.CreateDirectory(sub);
        now = now.AddSeconds(29);
        Assert.Null(store.Of(5));
        now = now.AddSeconds(1);
        Assert.Equal("ru", store.Of(5));
        Assert.Equal("en", Store(Path.Combine(sub, "languages.txt")).Of(1));
    }
}
