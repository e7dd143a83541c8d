// Stand-in for BepInEx's folder locations (BepInEx.Paths): the host sets the game folder, the rest follow from it.
namespace BepInEx;

public static class Paths
{
    public static string GameRootPath { get; private set; }
    public static string BepInExRootPath { get; private set; }
    public static string ConfigPath { get; private set; }
    public static string PluginPath { get; private set; }

    /// <summary>Called by the host before any plug-in is made.</summary>
    public static void SetGameRoot(string folder)
    {
        GameRootPath = folder;
        BepInExRootPath = Path.Combine(folder, "BepInEx");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
        Directory.CreateDirectory(ConfigPath);
        Directory.CreateDirectory(PluginPath);
    }
}
