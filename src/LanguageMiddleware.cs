using System.Reflection;
using VampireCommandFramework;

namespace CarriageTracker;

/// <summary>
/// Answers the mod's own commands in the language the asking player chose, and goes back to the
/// server-wide default afterwards. Commands of other mods are left alone.
/// </summary>
internal class LanguageMiddleware : CommandMiddleware
{
    /// <summary>Our own command methods, this assembly being the mod's.</summary>
    private static bool Ours(MethodInfo? method) => method?.DeclaringType?.Assembly == typeof(Plugin).Assembly;

    public override void BeforeExecute(ICommandContext ctx, CommandAttribute attribute, MethodInfo? method)
    {
        // Commands of other mods neither set nor reset the language.
        if (!Ours(method)) return;
        // Contexts other than chat keep whatever language is already in use.
        if (ctx is ChatCommandContext chat) L.Use(chat.Event.User.PlatformId);
    }

    public override void AfterExecute(ICommandContext ctx, CommandAttribute attribute, MethodInfo? method)
    {
        // Reset after each of the mod's own commands, so the next output starts from the server
        // default.
        if (Ours(method)) L.UseDefault();
    }
}
