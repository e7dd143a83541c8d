/*
 * Keeps each player's language in a text file of id=language lines. The file is read on first use
 * and rewritten whole, through a temporary file, on every change. Of and Set both call Load first.
 * A change that cannot be written yet waits in _unsaved, which Of reads ahead of the saved map,
 * and the next successful Load or Set writes it out with the rest. A failed read blocks rereads
 * for RetryAfter and is warned about only once.
 */
namespace CarriageTracker;

/// <summary>
/// Which language each player has chosen, read and written without touching the game.
///
/// These choices are worth nothing if they are lost, so this is its own file: read once,
/// rewritten as a whole on a change, kept beside the mod and nowhere else. A failed write
/// keeps the change in memory only, to be tried again, and returns false, so its caller reports it rather than let it die in
/// the log.
/// </summary>
public sealed class LanguageStore
{
    /// <summary>How long a file that failed to read is left alone before the next try, so a broken file is not reread on every lookup.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);

    /// <summary>The file the choices are kept in.</summary>
    private readonly string _path;

    /// <summary>Where the choices used to be kept, or null.</summary>
    private readonly string _oldPath;

    /// <summary>Whether a language name is one the mod knows.</summary>
    private readonly Func<string, bool> _known;

    /// <summary>The settings last read from the disk. null until it has been.</summary>
    private Dictionary<ulong, string> _saved;

    /// <summary>Changes refused when last tried. Another id may be settable while this one waits.</summary>
    private readonly Dictionary<ulong, string> _unsaved = new();

    /// <summary>Do not reread a file that failed until this time has passed.</summary>
    private DateTime _retryAt;

    /// <summary>Whether a failed reading has been reported yet, so a broken file is said about only once.</summary>
    private bool _warned;

    /// <summary>Swapped out by the tests. Normally DateTime.UtcNow.</summary>
    public Func<System.DateTime> Now = () => DateTime.UtcNow;

    /// <summary>Where warnings go. Does nothing unless set.</summary>
    public Action<string> Warn = _ => { };

    /// <summary>Whether the settings have been read. A failed reading waits out RetryAfter before trying again, so this is not simply whether one changed.</summary>
    public bool Loaded => _saved != null;

    /// <param name="path">The file the mod keeps.</param>
    /// <param name="known">Whether a language name is one the mod knows; lines with any other are left out.</param>
    /// <param name="oldPath">Where the mod used to keep them, moved once if nothing is there yet.</param>
    public LanguageStore(string path, Func<string, bool> known, string oldPath = null)
    {
        _path = path;
        _known = known;
        _oldPath = oldPath;
    }

    /// <summary>
    /// The language chosen for this player, or null when none is.
    /// </summary>
    public string Of(ulong id)
    {
        // A pending unsaved choice wins over the file, so a player still gets their choice even
        // when writing it failed. If the file was never read, only pending choices can answer.
        Load();
        if (_unsaved.TryGetValue(id, out string lang)) return lang;
        return _saved != null && _saved.TryGetValue(id, out lang) ? lang : null;
    }

    /// <summary>
    /// Keeps a choice, and returns whether it made it onto the disk. A caller must say
    /// so when it did not.
    /// </summary>
    public bool Set(ulong id, string lang)
    {
        Load();
        // The write is skipped only when the file is loaded, nothing is pending and the same
        // language is already stored. With anything pending the write goes ahead, so the pending
        // changes are tried again.
        if (_saved != null && _unsaved.Count == 0 && _saved.TryGetValue(id, out string kept) && kept == lang)
            return true;

        // The choice is queued before the write and stays queued if Flush fails, so it is kept in
        // memory and tried again on the next Load or Set.
        _unsaved[id] = lang;
        return Flush();
    }

    /// <summary>
    /// Once, and again only after RetryAfter when the reading failed. Until then every
    /// lookup answers from memory.
    /// </summary>
    private void Load()
    {
        // _retryAt starts at DateTime's minimum, so the first call always tries to read.
        if (_saved != null || Now() < _retryAt) return;

        try
        {
            // The old file is moved only while nothing exists at the new path, so an existing file
            // there is never replaced by it.
            if (!File.Exists(_path) && _oldPath != null && File.Exists(_oldPath))
                File.Move(_oldPath, _path);

            var saved = new Dictionary<ulong, string>();
            if (File.Exists(_path))
                foreach (string line in File.ReadAllLines(_path))
                {
                    // Splitting at the first '=' keeps any later '=' in the language part. Lines
                    // without '=', or with an id that is not an unsigned number, are skipped.
                    string[] kv = line.Split('=', 2);
                    if (kv.Length != 2 || !ulong.TryParse(kv[0].Trim(), out ulong id)) continue;

                    string lang = kv[1].Trim();
                    // Unknown languages are dropped, and a later line for the same id overwrites
                    // an earlier one.
                    if (_known(lang)) saved[id] = lang;
                }

            // _saved is assigned only after the whole file has parsed, so a read that throws
            // halfway leaves the store unloaded rather than half filled.
            _saved = saved;
        }
        catch (System.Exception e)
        {
            // Any failure, including the move from the old path, blocks rereads for 30 seconds.
            // _warned is never reset, so only the first failed read in the store's life is
            // reported.
            _retryAt = Now() + RetryAfter;
            if (!_warned) Warn("can't read player languages, trying again later: " + e.Message);
            _warned = true;
            return;
        }

        // Choices queued while the file could not be read are written now. If that fails they stay
        // queued, and Flush has already warned.
        if (_unsaved.Count > 0) Flush();
    }

    /// <summary>Until the file itself has been read there is nothing to write over.</summary>
    private bool Flush()
    {
        // Without a loaded file, a write would wipe choices that were never read, so nothing is
        // written.
        if (_saved == null) return false;

        // The merge goes into a copy, so _saved still matches the disk if the write fails.
        var all = new Dictionary<ulong, string>(_saved);
        foreach (var (id, lang) in _unsaved) all[id] = lang;

        try
        {
            var lines = new List<string>();
            foreach (var (id, lang) in all) lines.Add($"{id}={lang}");

            // Writing to a temporary file and then moving it over the real one means a write that
            // fails partway leaves the previous file untouched.
            string tmp = _path + ".tmp";
            File.WriteAllLines(tmp, lines);

            File.Move(tmp, _path, true);
        }
        catch (System.Exception e)
        {
            Warn("can't save player languages: " + e.Message);
            return false;
        }

        // Memory is updated only after the file is in place, which keeps _saved and the disk in
        // step.
        _saved = all;
        _unsaved.Clear();
        return true;
    }
}
