namespace CarriageTracker;

/// <summary>
/// The mod's own words: the answers to `.cv` chat commands and the welcome. One place, looked up by
/// key, with an English and a Russian table; a key missing from the Russian table shows in English
/// instead.
/// </summary>
internal static partial class L
{
    /// <summary>
    /// One value for the whole process: the language of the answer being built now. Null means the
    /// server's Russian setting decides; it is not a language name.
    /// </summary>
    private static string? _lang;

    /// <summary>
    /// Read on every lookup, so with no language chosen a change of Settings.Russian shows at once.
    /// Any value other than "ru", including one from Languages.Of, reads as English.
    /// </summary>
    private static bool Russian => (_lang ?? (Settings.Russian ? "ru" : "en")) == "ru";

    /// <summary>Uses the language a player saved.</summary>
    public static void Use(ulong platformId) => _lang = Languages.Of(platformId);

    /// <summary>Sets the wording an answer uses; a name that is not a known language sets the server-wide default.</summary>
    public static void Use(string lang) => _lang = Known(lang) ? lang : null;

    /// <summary>
    /// The sentence for one named language, whatever is in use now, and back to the language in use
    /// afterwards.
    /// </summary>
    public static string In(string lang, string key, params object[] args)
    {
        // The raw field is saved, null included, so a caller on the server default gets the
        // default back, not the language it happened to mean at this moment.
        string? saved = _lang;
        // An unknown name sets null, so In("de", ...) answers in the server default.
        try { Use(lang); return T(key, args); }
        finally { _lang = saved; }
    }

    /// <summary>
    /// The same, for a player by id, in the language that player saved.
    /// </summary>
    public static string For(ulong platformId, string key, params object[] args)
    {
        // Same save and restore as In; the finally puts it back even when the lookup throws.
        string? saved = _lang;
        try { Use(platformId); return T(key, args); }
        finally { _lang = saved; }
    }

    /// <summary>Back to the server-wide default, for anything that is not an answer to one command.</summary>
    public static void UseDefault() => _lang = null;

    /// <summary>The language currently in use, or null for the server-wide default.</summary>
    public static string? Current => _lang;

    /// <summary>
    /// The wording in the language in use: the chosen language, else the server's `Russian` setting.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        // Order: the table in use, then English, then the key itself. With Russian in use, a key
        // found only in English shows in English. With English in use, the second lookup repeats
        // the first and can only fail again.
        if (!(Russian ? Ru : En).TryGetValue(key, out string? s) && !En.TryGetValue(key, out s))
            return key; // a key with no entry shows its own name, which still points at where the text belongs
        // With no arguments the text is returned as it stands, braces and all, so T("routes.item")
        // gives the template itself.
        if (args == null || args.Length == 0) return s;
        // Too few arguments also throw FormatException: routes.item given 12 of its 13 comes back
        // as the unformatted template.
        try { return string.Format(s, args); }
        catch (FormatException) { return s; } // a stray brace shows unformatted rather than as an exception
    }

    /// <summary>A route's name, plus ", east"/", west" when a side is given.</summary>
    public static string Route(string? key, string? side = null)
    {
        // A null or empty key gives "?" with no side added.
        if (string.IsNullOrEmpty(key)) return "?";
        // Same fallback as T, but the last resort is the bare key: an unknown "Foo" shows as
        // "Foo", not "route.Foo".
        string r = (Russian ? Ru : En).TryGetValue("route." + key, out string? v) || En.TryGetValue("route." + key, out v) ? v : key;
        // The side is looked up through T as "side." plus side. East and west exist in both
        // tables, so ("BanditCopper", "east") gives "Bandits: copper, east" in English.
        return side != null ? r + T("side." + side) : r;
    }

    /// <summary>"Act I" or "act ?".</summary>
    public static string Act(int act) => act is < 1 or > 4 ? T("act.unknown") : T("act.name", Acts.Roman(act));

    /// <summary>"Act I+II+III" from a set of acts, in the order they are given.</summary>
    public static string ActList(IEnumerable<int> acts)
    {
        var roman = new List<string>();
        // Acts outside 1 to 4 are dropped, while order and duplicates are kept, so 2, 1, 2 gives
        // three parts joined by "+".
        foreach (int a in acts) if (a is >= 1 and <= 4) roman.Add(Acts.Roman(a));
        // If nothing is left, from an empty list or only out-of-range acts, the result is "act ?".
        return roman.Count != 0 ? T("act.name", string.Join("+", roman)) : T("act.unknown");
    }

    /// <summary>
    /// A null region gives "?". An unknown one shows the key "region." plus its name, through T's
    /// fallback.
    /// </summary>
    public static string Region(string? region) => region != null ? T("region." + region) : "?";
}
