using BepInEx;

namespace CarriageTracker;

/// <summary>
/// The language a player chose with `.cv language`, kept in their own file rather than in
/// CarriageTracker.cfg, which holds the admin's settings alone. The file handling lives in
/// `LanguageStore`, so this only names the path and which languages are known.
/// </summary>
internal static class Languages
{
    private static LanguageStore? _store;

    /// <summary>
    /// Created on first use, so Paths.ConfigPath is read only then. Store warnings go through
    /// Plugin.Warn with the mod's name in front.
    /// </summary>
    private static LanguageStore Store => _store ??= new(
        Path.Combine(Paths.ConfigPath, "CarriageTracker.languages.txt"), L.Known,
        Path.Combine(Paths.ConfigPath, "Lorlania.CaravanTracker.languages.txt"))
    {
        Warn = m => Plugin.Warn("CarriageTracker: " + m),
    };

    /// <summary>The saved language for a player.</summary>
    public static string Of(ulong platformId) => Store.Of(platformId);

    /// <summary>Remembers a player's language. False when the file could not be written yet.</summary>
    public static bool Set(ulong platformId, string lang) => Store.Set(platformId, lang);
}
