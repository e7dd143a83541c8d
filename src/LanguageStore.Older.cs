using System;
using System.Collections.Generic;

namespace CarriageTracker;

// Players' chosen languages, kept in one file the next run can still read.
// Only languages the caller knows are read back from it.
public sealed class LanguageStore
{
    // How long a failed read waits before trying again, so a bad file is not
    // re-read on every check either.
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

    readonly string _path;
    readonly string? _oldPath;
    readonly Func<string, bool> _known;

    // What the file holds, read once on first use. Null until then, and while
    // the last read failed.
    Dictionary<ulong, string>? _saved;
    /// <summary>
    /// Starts at its default, so the first Load reads at once.
    /// </summary>
    DateTime _retryAt;
    /// <summary>
    /// A failed read warns only the first time.
    /// </summary>
    bool _warned;

    // Chosen since the last flush, which has not reached the file. Kept apart
    // from _saved so a failed flush still answers with it.
    readonly Dictionary<ulong, string> _unsaved = new();

    // Settable so the store can be tested with its own clock.
    public Func<DateTime> Now = () => DateTime.UtcNow;
    public Action<string> Warn = _ => { };

    public LanguageStore(string path, Func<string, bool> known, string? oldPath = null)
    {
        _path = path;
        _known = known;
        _oldPath = oldPath;
    }

    // Whether the file has been read. False while it cannot be.
    public bool Loaded => _saved != null;

    public string? Of(ulong id)
    {
        Load();
        // An unsaved choice is newer than the file, so it wins.
        if (_unsaved.TryGetValue(id, out var lang)) return lang;
        return _saved != null && _saved.TryGetValue(id, out lang) ? lang : null;
    }

    // Returns whether the choice reached the file.
    public bool Set(ulong id, string lang)
    {
        Load();
        // An unchanged choice skips the write, but only when nothing is pending. Pending choices
        // force a flush so they get another try.
        if (_saved != null && _unsaved.Count == 0 &&
            _saved.TryGetValue(id, out var kept) && kept == lang)
            return true;
        // Stays in _unsaved when the flush fails, so Of still answers with it and the next Set or
        // Load writes it again.
        _unsaved[id] = lang;
        return Flush();
    }

    // Once, or again after a failed read once RetryAfter has passed. A choice
    // made while the file could not be read is not written back over it.
    void Load()
    {
        if (_saved != null || Now() < _retryAt) return;
        try
        {
            // The old file is moved only when the new one is absent.
            if (!System.IO.File.Exists(_path) && _oldPath != null && System.IO.File.Exists(_oldPath))
                System.IO.File.Move(_oldPath, _path); // the old name, kept across the rename
            var fresh = new Dictionary<ulong, string>();
            if (System.IO.File.Exists(_path))
                foreach (var line in System.IO.File.ReadAllLines(_path))
                {
                    var at = line.Split('=', 2);
                    // Lines with a bad id or an unknown language are skipped, and they are gone
                    // from the file after the next flush. A repeated id keeps the last line.
                    if (at.Length == 2 && ulong.TryParse(at[0].Trim(), out var id) && _known(at[1].Trim()))
                        fresh[id] = at[1].Trim();
                }
            _saved = fresh;
        }
        catch (Exception e)
        {
            _retryAt = Now() + RetryAfter;
            if (!_warned) Warn($"can't read player languages, trying again later: {e.Message}");
            _warned = true;
            return;
        }
        // Choices made while reading failed are written now, over what the file held.
        if (_unsaved.Count > 0) Flush();
    }

    bool Flush()
    {
        // Without a successful read, writing would replace the file with the pending choices
        // alone.
        if (_saved == null) return false;
        var combined = new Dictionary<ulong, string>(_saved);
        foreach (var kv in _unsaved) combined[kv.Key] = kv.Value;
        try
        {
            var lines = new List<string>();
            foreach (var kv in combined) lines.Add($"{kv.Key}={kv.Value}");
            // Writing to a side file, then replacing, leaves the old file whole when the write
            // fails.
            var tmp = _path + ".tmp";
            System.IO.File.WriteAllLines(tmp, lines);
            System.IO.File.Move(tmp, _path, true);
        }
        catch (Exception e)
        {
            Warn($"can't save player languages: {e.Message}");
            return false;
        }
        // Changed only after the file is written, so a failure keeps the old state.
        _saved = combined;
        _unsaved.Clear();
        return true;
    }
}
