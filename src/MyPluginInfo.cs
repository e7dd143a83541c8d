/*
 * Fixed identity and version strings for the plugin.
 */
namespace CarriageTracker;

public static class MyPluginInfo
{
	public const string PLUGIN_GUID    = "CarriageTracker";
	public const string PLUGIN_NAME    = "CarriageTracker";
	public const string PLUGIN_VERSION = "1.0.26";
}
