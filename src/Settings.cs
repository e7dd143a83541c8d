/*
 * Declares every BepInEx config entry of the caravan mod and turns their raw strings into typed
 * answers for the rest of the program. Bind must run first, with the plugin's ConfigFile: it
 * creates or loads each entry under its section and keeps the file for Save. Until then the
 * entries are null, and reading most of the properties throws. The derived properties re-read
 * their entry on every call, so a value changed at run time takes effect at the next read. Text
 * options are compared ignoring case and fall back to a default when nothing matches, and
 * ExcludedRoutes is parsed into a set that is rebuilt only when its text changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace CarriageTracker;

/// <summary>
/// All options of the mod.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// Kept only so Save can write back to the same file Bind read; calling Save before Bind fails
    /// on this null.
    /// </summary>
    private static ConfigFile _file = null!;

    /// <summary>
    /// Like every entry below, null until Bind assigns it; Russian guards only against a null
    /// Value, not against a null entry.
    /// </summary>
    internal static ConfigEntry<string> Language = null!;
    /// <summary>Map icon. A name from IconPresets or a PrefabGUID number; a number not in the list works too.</summary>
    internal static ConfigEntry<string> Icon = null!;
    /// <summary>Icons used before, comma separated. Their leftover markers are cleaned up.</summary>
    internal static ConfigEntry<string> OldIcons = null!;
    /// <summary>
    /// Map section; of these, only Icon and IconMode are interpreted in this class, through
    /// IconGuid and ProxyMode.
    /// </summary>
    internal static ConfigEntry<bool> GlobalIcons = null!;
    internal static ConfigEntry<string> IconMode = null!;
    internal static ConfigEntry<bool> IconOnLoot = null!;
    internal static ConfigEntry<bool> IconOnFrozen = null!;
    internal static ConfigEntry<int> LootKeepMinutes = null!;

    /// <summary>
    /// Chat section; AnnounceTo is read through AnnounceSameAct and AnnounceNearby, and when both
    /// are false the announcement is meant for everyone; Color accepts any of the three color
    /// entries.
    /// </summary>
    internal static ConfigEntry<bool> Announce = null!;
    internal static ConfigEntry<string> AnnounceTo = null!;
    internal static ConfigEntry<int> AnnounceRadius = null!;
    internal static ConfigEntry<bool> AnnounceVanilla = null!;
    internal static ConfigEntry<bool> RouteCommandsForAll = null!;
    internal static ConfigEntry<bool> ShowOthersActs = null!;
    internal static ConfigEntry<bool> Welcome = null!;
    internal static ConfigEntry<string> WelcomeEn = null!;
    internal static ConfigEntry<string> WelcomeRu = null!;
    internal static ConfigEntry<string> TitleColor = null!;
    internal static ConfigEntry<string> TextColor = null!;
    internal static ConfigEntry<string> CommandColor = null!;

    /// <summary>
    /// Read through ModOnly and GameOnly; "Both", or any text matching neither, makes both false.
    /// </summary>
    internal static ConfigEntry<string> Source = null!;

    /// <summary>
    /// AutoStart section; AutoScope, RoutePick, PlayerAct, EmptyAct and ExcludedRoutes are read
    /// through LeaderScope, RotatePick, PlayerActMode, EmptyActMode and Excluded.
    /// </summary>
    internal static ConfigEntry<int> AutoInterval = null!;
    internal static ConfigEntry<string> AutoScope = null!;
    internal static ConfigEntry<int> AutoMaxPerAct = null!;
    internal static ConfigEntry<int> AutoMaxTotal = null!;
    internal static ConfigEntry<string> RoutePick = null!;
    internal static ConfigEntry<string> ExcludedRoutes = null!;
    internal static ConfigEntry<string> RouteActs = null!;
    internal static ConfigEntry<string> PlayerAct = null!;
    internal static ConfigEntry<string> EmptyAct = null!;

    /// <summary>
    /// Start section: limits on how long and how large a started caravan may be.
    /// </summary>
    internal static ConfigEntry<int> SpawnTimeoutMinutes = null!;
    /// <summary>Longest a started caravan is looked after, in minutes.</summary>
    internal static ConfigEntry<int> MaxRunMinutes = null!;
    internal static ConfigEntry<int> MaxSquadSize = null!;
    internal static ConfigEntry<bool> ResetToStart = null!;

    /// <summary>
    /// Timing section; both values are periods of recurring checks.
    /// </summary>
    internal static ConfigEntry<int> CheckSeconds = null!;
    /// <summary>How often, in minutes, the whole world is searched for carriages.</summary>
    internal static ConfigEntry<int> SafetyScanMinutes = null!;

    /// <summary>
    /// Debug section; both default to false.
    /// </summary>
    internal static ConfigEntry<bool> VerboseLog = null!;
    internal static ConfigEntry<bool> EnableDiagnostics = null!;

    /// <summary>Pictures of the game's map icons. A picture can't be sent to a player, so one of these is used.</summary>
    internal static readonly Dictionary<string, int> IconPresets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["merchant"] = -360752412,
        ["unknown"] = -1443504104,
        ["vblood"] = 139106998,
    };

    /// <summary>
    /// Each section and key pair identifies a setting in the file, so renaming one makes BepInEx
    /// treat it as a new setting with its default value.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        _file = cfg;

        // AcceptableValueList and AcceptableValueRange give BepInEx the allowed values and clamp
        // the numeric ones. The string properties below still compare ignoring case and carry
        // their own fallbacks, so they do not depend on the list alone.
        Language = cfg.Bind("General", "Language", "en",
            new ConfigDescription(
                "Default language of chat messages, for players who haven't picked their own with .cv lang <en|ru>.",
                new AcceptableValueList<string>("en", "ru")));

        // IconPresetNames is evaluated once, here, so the description lists the preset keys known
        // at bind time, e.g. merchant, unknown, vblood. IconPresets is already filled because
        // static field initializers run before Bind can be called.
        Icon = cfg.Bind("Map", "Icon", "merchant",
            "Map icon for caravans: " + IconPresetNames +
            " or the PrefabGUID number of any map icon (list: .cv icons). The game has no wagon icon, and a " +
            "server mod can't send new pictures to players, so the icon is one of the game's own. Change in " +
            "game with .cv icon <name|number>.");
        // Stored as plain comma-separated text; nothing in this class parses it.
        OldIcons = cfg.Bind("Map", "OldIcons", "",
            "Icons used before, comma separated. Their leftover markers are cleaned up. Filled automatically, no need to edit.");
        GlobalIcons = cfg.Bind("Map", "GlobalIcons", true,
            "Show caravan icons to every player on the whole map, without discovering them first.");
        // Only "proxy" changes behavior, through ProxyMode; any other value acts as direct.
        IconMode = cfg.Bind("Map", "IconMode", "direct",
            new ConfigDescription(
                "direct = the icon is attached to the caravan itself. proxy = the icon sits on a separate map " +
                "marker that follows the caravan. Change in game with .cv mode.",
                new AcceptableValueList<string>("direct", "proxy")));
        IconOnLoot = cfg.Bind("Map", "IconOnLoot", true,
            "Icon on the loot container left after a robbed caravan, while it still has loot.");
        LootKeepMinutes = cfg.Bind("Map", "LootKeepMinutes", 10,
            new ConfigDescription(
                "How long the loot container of a robbed carriage stays, in minutes after it appeared, while " +
                "it still has loot. The game removes it 60 seconds after nobody is within 20 m (about 10 " +
                "minutes while someone is near) and 60 seconds after something was taken. 0 = the game's own timers.",
                new AcceptableValueRange<int>(0, 120)));
        IconOnFrozen = cfg.Bind("Map", "IconOnFrozen", true,
            "Icon on a caravan that froze mid-route because no players are near. It wakes up and goes on " +
            "when someone comes.");

        Announce = cfg.Bind("Chat", "Announce", true,
            "Tell online players in chat when a caravan sets out, with distance and direction from them.");
        AnnounceTo = cfg.Bind("Chat", "AnnounceTo", "All",
            new ConfigDescription(
                "Who gets the announcement. All = every online player. SameAct = players who get caravans of " +
                "that act (a player in an act without routes counts for the act EmptyAct gives them, as in " +
                "auto-start). Nearby = players closer than AnnounceRadius.",
                new AcceptableValueList<string>("All", "SameAct", "Nearby")));
        AnnounceRadius = cfg.Bind("Chat", "AnnounceRadius", 1500,
            new ConfigDescription(
                "Distance in meters for AnnounceTo = Nearby. The map is about 6400 m across.",
                new AcceptableValueRange<int>(100, 10000)));
        AnnounceVanilla = cfg.Bind("Chat", "AnnounceVanilla", true,
            "Also announce caravans the game spawned by itself next to a player. false = only caravans started by the mod.");
        Welcome = cfg.Bind("Chat", "Welcome", true,
            "A line to a player who has just come into the world: what the mod does and how to pick the " +
            "language (.cv lang). A player who hasn't picked one gets it in English and in Russian.");
        WelcomeEn = cfg.Bind("Chat", "WelcomeEn", "",
            "Your own English welcome line instead of the mod's. Empty = the mod's. Color tags like " +
            "<color=#7CFC7C>.cv l</color> work. At most about 450 bytes.");
        WelcomeRu = cfg.Bind("Chat", "WelcomeRu", "",
            "Your own Russian welcome line instead of the mod's. Empty = the mod's. A Russian letter takes 2 " +
            "bytes, so at most about 200 letters.");
        RouteCommandsForAll = cfg.Bind("Chat", "RouteCommandsForAll", true,
            "Let every player use .cv routes and .cv rm, which show where all caravan routes are. false = admins only.");
        ShowOthersActs = cfg.Bind("Chat", "ShowOthersActs", true,
            "In .cv act, list the act of every player online. On a PvP server that tells who is how far; " +
            "false = only admins see the list.");
        TitleColor = cfg.Bind("Chat", "TitleColor", "#FFC83C",
            "Color of the first announcement line (caravan name).");
        TextColor = cfg.Bind("Chat", "TextColor", "#FFFFFF",
            "Color of the second announcement line (distance and direction).");
        CommandColor = cfg.Bind("Chat", "CommandColor", "#7CFC7C",
            "Color of the command in the announcement.");

        Source = cfg.Bind("AutoStart", "Source", "Both",
            new ConfigDescription(
                "Who starts caravans. Mod = only the mod: the game no longer spawns a caravan when a player " +
                "comes near a route. Game = only the game, auto-start is off. Both = the mod and the game. " +
                "Change in game with .cv source <mod|game|both>.",
                new AcceptableValueList<string>("Both", "Mod", "Game")));

        // 0 lies inside the allowed range and stands for off, so it reaches readers as a real
        // value rather than being clamped away.
        AutoInterval = cfg.Bind("AutoStart", "IntervalMinutes", 20,
            new ConfigDescription(
                "Minimum time between two automatic caravan starts in the same act. Each act has its own timer. " +
                "0 = auto-start off. Change in game with .cv auto <minutes>.",
                new AcceptableValueRange<int>(0, 1440)));
        AutoScope = cfg.Bind("AutoStart", "Scope", "AllOnlineActs",
            new ConfigDescription(
                "AllOnlineActs = start caravans in every act where at least one player is online. " +
                "Leader = only in the act of the most advanced online player.",
                new AcceptableValueList<string>("AllOnlineActs", "Leader")));
        // MaxPerAct (1–20) and MaxTotal (1–50) are clamped independently; nothing here ties one to
        // the other, so 20 per act may be combined with a total of 6.
        AutoMaxPerAct = cfg.Bind("AutoStart", "MaxPerAct", 2,
            new ConfigDescription(
                "How many caravans started by the mod may travel at the same time in one act. A caravan whose " +
                "cart is destroyed no longer counts.",
                new AcceptableValueRange<int>(1, 20)));
        AutoMaxTotal = cfg.Bind("AutoStart", "MaxTotal", 6,
            new ConfigDescription(
                "How many caravans started by the mod may travel at the same time on the whole server.",
                new AcceptableValueRange<int>(1, 50)));
        RoutePick = cfg.Bind("AutoStart", "RoutePick", "Random",
            new ConfigDescription(
                "How a route is picked among the free routes of an act. Routes at the first or the last stop of " +
                "their path go first (both set out from the first stop); routes left mid-way come after them. " +
                "Random = any of them but the route started last, while another one is free. Rotate = the one " +
                "the mod started longest ago.",
                new AcceptableValueList<string>("Random", "Rotate")));
        ExcludedRoutes = cfg.Bind("AutoStart", "ExcludedRoutes", "",
            "Routes auto-start never uses, comma separated, e.g. BanditPrisoners,ChurchLegion. Route names: .cv routes. " +
            ".cv start still works for them.");
        RouteActs = cfg.Bind("AutoStart", "RouteActs", "",
            "Manual acts for routes or whole regions, comma separated; several acts joined with +. E.g. " +
            "Silverlight=3+4,Oakveil=4,MilitiaIron=2. Regions: Farbane, Dunley, Silverlight, Oakveil; route names: " +
            ".cv routes. A route's own entry wins over its region's. By default a route's act is its region's: " +
            "Farbane I, Dunley II (the Draculin prison carriage too), Silverlight and Oakveil IV; a route of an " +
            "unknown region gets it from its guards' level, the same bounds as V Blood in the game's menu: " +
            "up to 39 - I, 40-59 - II, 60-65 - III, 66+ - IV.");
        // PlayerAct and EmptyAct are the only entries their properties read with a
        // null-conditional, so PlayerActMode and EmptyActMode return VBlood and Higher even before
        // Bind.
        PlayerAct = cfg.Bind("AutoStart", "PlayerAct", "VBlood",
            new ConfigDescription(
                "How a player's act is found. VBlood = the act of the highest V Blood drunk; the strongest V " +
                "Blood of an act (Quincey, Octavian, Cyril) opens the next act at once. Level = by the " +
                "character's level, same bounds as above (with Bloodcraft leveling it is the Bloodcraft level, " +
                "without it the gear level). Highest = the higher of the two.",
                new AcceptableValueList<string>("VBlood", "Level", "Highest")));
        EmptyAct = cfg.Bind("AutoStart", "EmptyAct", "Higher",
            new ConfigDescription(
                "Which caravans a player gets when their act has no routes (act III has none in the game: no " +
                "carriages in Gloomrot and the Cursed Forest). Higher = the next act up with routes. Lower = " +
                "the next act down. Both = one of each. If there is none in that direction, the other one is used.",
                new AcceptableValueList<string>("Higher", "Lower", "Both")));

        SpawnTimeoutMinutes = cfg.Bind("Start", "SpawnTimeoutMinutes", 5,
            new ConfigDescription(
                "How long to wait for the squad of a started caravan to appear. After that the start counts " +
                "as failed and the route gets its normal settings back.",
                new AcceptableValueRange<int>(1, 60)));
        MaxRunMinutes = cfg.Bind("Start", "MaxRunMinutes", 90,
            new ConfigDescription(
                "A started caravan is looked after at most this long. After that the mod stops keeping it awake " +
                "and the route gets its normal settings back.",
                new AcceptableValueRange<int>(10, 600)));
        ResetToStart = cfg.Bind("Start", "ResetToStart", true,
            "A route left mid-way by an earlier caravan is put back to the first stop of its path before the " +
            "mod starts it: the caravan walks to the first stop and then drives the whole way. false = it goes " +
            "on from the stop where the route stands.");
        MaxSquadSize = cfg.Bind("Start", "MaxSquadSize", 20,
            new ConfigDescription(
                "Safety limit. Units above this number in a squad started by the mod are removed at once, so " +
                "the game can't fill the server memory with guards.",
                new AcceptableValueRange<int>(5, 100)));

        // The lower bound of 5 keeps the check period from reaching zero.
        CheckSeconds = cfg.Bind("Timing", "CheckSeconds", 30,
            new ConfigDescription(
                "How often, in seconds, caravans are searched and icons updated.",
                new AcceptableValueRange<int>(5, 600)));
        // Unlike CheckSeconds, 0 is allowed here and means the scan is off.
        SafetyScanMinutes = cfg.Bind("Timing", "SafetyScanMinutes", 30,
            new ConfigDescription(
                "How often, in minutes, the whole world is searched as a safety net (about 0.2 s). 0 = off.",
                new AcceptableValueRange<int>(0, 1440)));
        VerboseLog = cfg.Bind("Debug", "VerboseLog", false,
            "Write every check and every step of started caravans to the server log. Off: only starts, " +
            "finishes, departures, disappearances, removed units and errors.");
        EnableDiagnostics = cfg.Bind("Debug", "EnableDiagnostics", false,
            "Register the .cvdiag commands for mod developers (object dumps into BepInEx folder). Needs a server restart.");
    }

    /// <summary>
    /// Writes the current value of every bound entry to the file kept by Bind.
    /// </summary>
    public static void Save() => _file.Save();

    /// <summary>A preset name or a number. false = the text is neither.</summary>
    public static bool TryParseIcon(string? value, out int guid)
    {
        // A null value becomes empty, and surrounding spaces are dropped, so " VBlood " still
        // finds its preset.
        value = (value ?? "").Trim();
        // Preset names are tried before numbers, and the lookup ignores case, so "Merchant" yields
        // -360752412.
        if (IconPresets.TryGetValue(value, out guid)) return true;
        // Otherwise the text must be a whole signed int, e.g. "-1443504104" parses. "12ab" or an
        // empty string returns false with guid set to 0.
        return int.TryParse(value, out guid);
    }

    /// <summary>The icon of the config; the merchant icon if the value is neither a preset nor a number.</summary>
    public static int IconGuid
        => TryParseIcon(Icon.Value, out var guid) ? guid : IconPresets["merchant"];

    /// <summary>
    /// Joins the preset keys with ", " for the Icon description.
    /// </summary>
    public static string IconPresetNames => string.Join(", ", IconPresets.Keys);

    /// <summary>
    /// Only "proxy" in any case, with no trimming, turns this on; every other value, including "
    /// proxy", means direct.
    /// </summary>
    public static bool ProxyMode => IconMode.Value.Equals("proxy", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Same exact, untrimmed match: only "Leader" in any case limits starts to the leading act;
    /// anything else acts as AllOnlineActs.
    /// </summary>
    public static bool LeaderScope => AutoScope.Value.Equals("Leader", StringComparison.OrdinalIgnoreCase);

    /// <summary>Only the mod starts caravans.</summary>
    public static bool ModOnly => (Source.Value ?? "").Trim().Equals("Mod", StringComparison.OrdinalIgnoreCase);

    /// <summary>Only the game starts caravans; auto-start by the mod is off.</summary>
    public static bool GameOnly => (Source.Value ?? "").Trim().Equals("Game", StringComparison.OrdinalIgnoreCase);

    /// <summary>RoutePick = Rotate: the route the mod started the longest ago. false = Random.</summary>
    public static bool RotatePick => (RoutePick.Value ?? "").Trim().Equals("Rotate", StringComparison.OrdinalIgnoreCase);

    /// <summary>How a player's act is found; VBlood on a bad value.</summary>
    public static PlayerActBy PlayerActMode
        => Enum.TryParse<PlayerActBy>((PlayerAct?.Value ?? "").Trim(), true, out var mode) ? mode : PlayerActBy.VBlood;

    /// <summary>Which act a caravan is picked in when the player's act has none; Higher on a bad value.</summary>
    public static EmptyActUse EmptyActMode
        => Enum.TryParse<EmptyActUse>((EmptyAct?.Value ?? "").Trim(), true, out var mode)
            ? mode : EmptyActUse.Higher;

    /// <summary>Whom an announcement goes to: to the players of the caravan's act.</summary>
    public static bool AnnounceSameAct => (AnnounceTo.Value ?? "").Trim().Equals("SameAct", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whom an announcement goes to: only to people near the caravan. false = not this way.</summary>
    public static bool AnnounceNearby => (AnnounceTo.Value ?? "").Trim().Equals("Nearby", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A prefix test, so "ru" and "ru-RU" both count, while a null or empty value counts as not
    /// Russian.
    /// </summary>
    public static bool Russian => (Language.Value ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase);

    /// <summary>A config color; a bad one is replaced by the default.</summary>
    public static string Color(ConfigEntry<string> entry, string fallback)
    {
        // A null value is treated as empty and trimmed, so it falls through to the fallback on the
        // next line.
        var value = (entry.Value ?? "").Trim();
        // Accepts any text of at least four characters that starts with '#', so "#FFF" and
        // "#7CFC7C" pass, while "red" or "#FF" are replaced by the fallback. The fallback itself
        // is not checked.
        value = value.Length >= 4 && value[0] == '#' ? value : fallback;
        // Pure white, in six- or three-digit form and any case, is returned as the name "white";
        // e.g. "#ffffff" gives "white", and "#FFC83C" comes back unchanged.
        return value.Equals("#FFFFFF", StringComparison.OrdinalIgnoreCase)
            || value.Equals("#FFF", StringComparison.OrdinalIgnoreCase)
            ? "white" : value;
    }

    /// <summary>
    /// The text the set was last built from; it starts null, so the first call always builds, even
    /// when the setting is empty.
    /// </summary>
    private static string? _excludedRaw;
    /// <summary>
    /// Replaced as a whole and never edited in place, so the set a call checks is always completely
    /// built.
    /// </summary>
    private static HashSet<string> _excluded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>true if the route is in ExcludedRoutes.</summary>
    public static bool Excluded(string? routeKey)
    {
        // A null setting is treated as an empty list.
        var raw = ExcludedRoutes.Value ?? "";
        // A plain string comparison, so any edit, even to spacing, triggers a rebuild, while
        // unchanged text reuses the cached set.
        if (raw != _excludedRaw)
        {
            // Built ignoring case, so "banditprisoners" and "BanditPrisoners" collapse into one
            // entry.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Example: "BanditPrisoners, ,ChurchLegion" splits into three parts; " " trims to
            // nothing and is skipped, leaving two names, both stored trimmed.
            foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (part.Trim().Length > 0) set.Add(part.Trim());
            // The new set is stored before the raw text, so the cache key is only updated once its
            // set is ready.
            _excluded = set;
            _excludedRaw = raw;
        }
        // Lookup ignores case but does not trim routeKey; a null key is never excluded, and an
        // empty setting excludes nothing.
        return routeKey != null && _excluded.Contains(routeKey);
    }
}
