// The host's part, standing in for the dedicated server with BepInEx: it lays out the folder given
// to it, makes the server world, loads the plug-in, runs frames at a steady rate and takes typed
// lines. A line starting with "." is the current player's chat line; other words play the players:
//   join <name> [admin], leave, as <name>, go <x> <z>, drink <V Blood>, rob, take, wait <seconds>,
//   restart, quit
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using CarriageTracker;
using ProjectM;
using Unity.Entities;
using VampireCommandFramework;

Paths.SetGameRoot(Path.GetFullPath(args.Length > 0 ? args[0] : "server"));
Logger.Listeners.Add(new ConsoleLogListener());
var server = new GameServer();
// The plug-in is built and loaded here by hand; BepInEx's IL2CPP chainloader instead finds plug-in
// assemblies in its plugins folder, creates each plug-in and calls Load itself.
var plugin = new Plugin();
var meta = typeof(Plugin).GetCustomAttribute<BepInPluginAttribute>();
IL2CPPChainloader.Instance.Plugins[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin, Location = typeof(Plugin).Assembly.Location };
plugin.Load();

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
    lines.Add("quit");
}) { IsBackground = true }.Start();

var player = Entity.Null;
var clock = Stopwatch.StartNew();
var waitUntil = TimeSpan.Zero;
for (long frame = 0; ; frame++)
{
    while (clock.Elapsed >= waitUntil && lines.TryTake(out var line))
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) continue;
        if (words[0] == "quit")
        {
            plugin.Unload();
            return;
        }
        if (words[0] == "restart")
        {
            server.Restart();
            Say("the server restarted from its save");
        }
        else if (words[0] == "wait" && words.Length > 1) waitUntil = clock.Elapsed + TimeSpan.FromSeconds(Number(words[1]));
        else if (words[0] == "join" && words.Length > 1)
        {
            player = server.Join(words[1], words.Length > 2 && words[2] == "admin");
            Say($"{words[1]} joined{(server.UserOf(player).IsAdmin ? " as admin" : "")}");
        }
        else if (words[0] == "as" && words.Length > 1)
        {
            var found = server.FindUser(words[1]);
            if (found == Entity.Null) Say($"no player {words[1]}");
            else player = found;
        }
        else if (player == Entity.Null) Say("join a player first");
        else if (line.TrimStart().StartsWith('.'))
        {
            var user = server.UserOf(player);
            var ctx = new ChatCommandContext(new VChatEvent(player, server.CharacterOf(player), user, line.Trim()));
            CommandRegistry.Handle(ctx, line.Trim());
        }
        else if (words[0] == "leave")
        {
            server.Leave(player);
            Say($"{server.UserOf(player).CharacterName} left");
        }
        else if (words[0] == "go" && words.Length > 2)
        {
            server.Go(player, Number(words[1]), Number(words[2]));
            Say($"{server.UserOf(player).CharacterName} is at ({words[1]}, {words[2]})");
        }
        else if (words[0] == "drink" && words.Length > 1)
            Say(server.Drink(player, words[1]) is { } vblood ? $"{server.UserOf(player).CharacterName} drank {vblood}" : $"no V Blood {words[1]}");
        else if (words[0] == "rob") Say($"{server.UserOf(player).CharacterName} {server.Rob(player)}");
        else if (words[0] == "take") Say($"{server.UserOf(player).CharacterName} {server.Take(player)}");
        else Say($"unknown: {line}");
    }
    server.Update();
    UnityEngine.MonoBehaviour.UpdateAll();
    var next = TimeSpan.FromMilliseconds((frame + 1) * 50);
    if (next > clock.Elapsed) Thread.Sleep(next - clock.Elapsed);
}

static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

static void Say(string text) => Console.WriteLine($"[game] {text}");
