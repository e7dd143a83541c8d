// Stand-in for the chat command framework (VampireCommandFramework): the command registry, and
// the Handle entry point the host calls with each chat line.
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace VampireCommandFramework;

public static class CommandRegistry
{
    private record Cmd(CommandGroupAttribute Group, CommandAttribute Attr, MethodInfo Method, ParameterInfo[] Args);

    private static readonly List<Cmd> Commands = new();

    public static List<CommandMiddleware> Middlewares { get; } = new() { new AdminMiddleware() };

    public static void RegisterCommandType(Type type)
    {
        var group = type.GetCustomAttribute<CommandGroupAttribute>();
        foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
        {
            var attr = m.GetCustomAttribute<CommandAttribute>();
            if (attr == null) continue;
            var ps = m.GetParameters();
            // The first parameter takes the context; the rest are the command's arguments.
            if (ps.Length == 0 || !ps[0].ParameterType.IsAssignableFrom(typeof(ChatCommandContext))) continue;
            Commands.Add(new Cmd(group, attr, m, ps[1..]));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UnregisterAssembly()
    {
        var asm = Assembly.GetCallingAssembly();
        Commands.RemoveAll(c => c.Method.DeclaringType.Assembly == asm);
    }

    /// <summary>Runs a chat line as a command; false when it isn't one (no leading ".").</summary>
    public static bool Handle(ChatCommandContext ctx, string input)
    {
        // Answers with a bool, where the framework's Handle returns a CommandResult value naming
        // the outcome.
        if (input == null || !input.StartsWith('.')) return false;
        var tokens = Tokenize(input[1..]);

        // Commands whose group and name words match, each with the tokens left as its arguments.
        var named = new List<(Cmd Cmd, List<string> Args)>();
        foreach (var c in Commands)
        {
            var skip = c.Group == null ? 0 : 1;
            if (tokens.Count <= skip) continue;
            if (c.Group != null && !Is(tokens[0], c.Group.Name, c.Group.ShortHand)) continue;
            if (!Is(tokens[skip], c.Attr.Name, c.Attr.ShortHand)) continue;
            named.Add((c, tokens.GetRange(skip + 1, tokens.Count - skip - 1)));
        }
        if (named.Count == 0) { ctx.Reply($"Command not found: \"{input}\""); return true; }

        var fit = named.FirstOrDefault(n => n.Args.Count <= n.Cmd.Args.Length
            && n.Args.Count >= n.Cmd.Args.Count(p => !p.HasDefaultValue));
        if (fit.Cmd == null) { ctx.Reply(Usage(named[0].Cmd)); return true; }

        var (cmd, args) = fit;
        var values = new object[cmd.Args.Length + 1];
        values[0] = ctx;
        for (var i = 0; i < cmd.Args.Length; i++)
        {
            var p = cmd.Args[i];
            if (i >= args.Count) { values[i + 1] = p.DefaultValue; continue; }
            try { values[i + 1] = Convert(args[i], p.ParameterType); }
            catch (Exception)
            {
                ctx.Reply($"Wrong value for {p.Name}: \"{args[i]}\"");
                ctx.Reply(Usage(cmd));
                return true;
            }
        }

        foreach (var mw in Middlewares)
        {
            if (mw.CanExecute(ctx, cmd.Attr, cmd.Method)) continue;
            ctx.Reply(mw is AdminMiddleware ? "That command is for admins only." : "That command was refused.");
            return true;
        }

        foreach (var mw in Middlewares) mw.BeforeExecute(ctx, cmd.Attr, cmd.Method);
        try
        {
            var target = cmd.Method.IsStatic ? null : Activator.CreateInstance(cmd.Method.DeclaringType);
            cmd.Method.Invoke(target, values);
        }
        catch (Exception e)
        {
            ctx.Reply("Command failed: " + (e.InnerException ?? e).Message);
        }
        finally
        {
            foreach (var mw in Middlewares) mw.AfterExecute(ctx, cmd.Attr, cmd.Method);
        }
        return true;
    }

    private static bool Is(string word, string name, string shortHand) =>
        string.Equals(word, name, StringComparison.OrdinalIgnoreCase)
        || (shortHand != null && string.Equals(word, shortHand, StringComparison.OrdinalIgnoreCase));

    /// <summary>Splits on whitespace; a "double quoted" part stays one token, without its quotes.</summary>
    private static List<string> Tokenize(string s)
    {
        var tokens = new List<string>();
        var i = 0;
        while (i < s.Length)
        {
            if (char.IsWhiteSpace(s[i])) { i++; continue; }
            if (s[i] == '"')
            {
                var end = s.IndexOf('"', i + 1);
                if (end < 0) end = s.Length;
                tokens.Add(s[(i + 1)..end]);
                i = end + 1;
                continue;
            }
            var start = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
            tokens.Add(s[start..i]);
        }
        return tokens;
    }

    /// <summary>
    /// Only built-in types and enums are turned from text here; the framework also converts
    /// arguments through converters that mods register.
    /// </summary>
    private static object Convert(string s, Type t)
    {
        var inv = CultureInfo.InvariantCulture;
        if (t == typeof(string)) return s;
        if (t == typeof(int)) return int.Parse(s, NumberStyles.Integer, inv);
        if (t == typeof(float)) return float.Parse(s, NumberStyles.Float, inv);
        if (t == typeof(double)) return double.Parse(s, NumberStyles.Float, inv);
        if (t == typeof(bool)) return bool.Parse(s);
        if (t.IsEnum) return Enum.Parse(t, s, true);
        return System.Convert.ChangeType(s, t, inv);
    }

    /// <summary>"Usage: .group name args", from the usage text or else the parameter names.</summary>
    private static string Usage(Cmd c)
    {
        var line = "Usage: ." + (c.Group == null ? "" : (c.Group.ShortHand ?? c.Group.Name) + " ") + c.Attr.Name;
        var args = c.Attr.Usage ?? string.Join(" ", c.Args.Select(p => p.HasDefaultValue ? $"[{p.Name}]" : $"<{p.Name}>"));
        return args.Length > 0 ? line + " " + args : line;
    }
}
