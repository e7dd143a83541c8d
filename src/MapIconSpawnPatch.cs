using HarmonyLib;
using ProjectM;

namespace CarriageTracker;

/// <summary>
/// Runs just before the game's map icon system and has pending icons made visible on the whole map.
/// </summary>
[HarmonyPatch(typeof(MapIconSpawnSystem), "OnUpdate")]
internal static class MapIconSpawnPatch
{
    /// <summary>
    /// Returning void, this prefix never skips the game's own OnUpdate.
    /// </summary>
    public static void Prefix()
    {
        // Frames with nothing pending return here and do no work.
        if (!Proxies.HasPending) return;
        // A failure goes to Plugin.Fail and is not thrown into the game's update.
        try { Proxies.GlobalizeNewIcons(); }
        catch (Exception ex) { Plugin.Fail("CarriageTracker icons", ex); }
    }
}
