/*
 * Gives each player a message language, stored per platform ID through a lazily created
 * LanguageStore. A saved code counts only if L.Known accepts it; otherwise the server-wide setting
 * decides.
 */
using System.IO;

namespace CarriageTracker;

// The mod's language per player, by SteamID, saved in
// BepInEx/config/CarriageTracker.languages.txt. The server-wide setting is
// the fallback for a SteamID that has not chosen for itself.
internal static class Languages {
    static LanguageStore? _store;
    /// <summary>
    /// The store is built on first use, given a second config path, and its warnings go through
    /// Plugin.Warn with the mod prefix.
    /// </summary>
    static LanguageStore Store => _store ??= new(
        Path.Combine(BepInEx.Paths.ConfigPath, "CarriageTracker.languages.txt"),
        L.Known, Path.Combine(BepInEx.Paths.ConfigPath, "Lorlania.CaravanTracker.languages.txt")) { Warn = m => Plugin.Warn("CarriageTracker: " + m) };

    public static string Of(ulong platformId) => Store.Of(platformId);

    public static bool Set(ulong platformId, string lang) => Store.Set(platformId, lang);
}

// Which language a message for a player is written in.
internal readonly record struct Lang(string Code) {
    /// <summary>
    /// "ru" when Settings.Russian is set, otherwise "en".
    /// </summary>
    public static Lang Server => new(Settings.Russian ? "ru" : "en");

    public static Lang Of(ulong platformId) {
        string saved = Languages.Of(platformId);
        // A missing saved code, or one that L.Known rejects, falls back to the server language.
        return L.Known(saved) ? new(saved) : Server;
    }
    public static Lang Of(VampireCommandFramework.ChatCommandContext ctx) => Of(ctx.Event.User.PlatformId);

    public bool Russian => Code == "ru";

    public override string ToString() => Code;
}
