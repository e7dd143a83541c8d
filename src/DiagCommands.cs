/*
 * Chat commands for the mod's developers, registered only with EnableDiagnostics: a trial copy of
 * a route made and started by Starter, its state, the loot its container gets, where every
 * carriage patrol stands (also written to a file in the BepInEx folder) and the removal of a copy.
 * Each command hands on to the Starter method made for it and replies the lines it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ProjectM;
using Stunlock.Core;
using VampireCommandFramework;

namespace CarriageTracker;

[CommandGroup("cvdiag")]
public class DiagCommands
{
    /// <summary>A prefab by its number or its name in any letter case; "-" or nothing is none.</summary>
    private static PrefabGUID? Prefab(PrefabCollectionSystem prefabs, string text)
    {
        text = text.Trim();
        if (text.Length == 0 || text == "-") return null;
        if (int.TryParse(text, out var hash)) return new PrefabGUID(hash);
        foreach (var p in prefabs._PrefabGuidToEntityMap)
            if (prefabs._PrefabLookupMap.TryGetName(p.Key, out var name) && string.Equals(name, text, StringComparison.OrdinalIgnoreCase))
                return p.Key;
        return null;
    }

    private static void Reply(ChatCommandContext ctx, List<string> lines)
    {
        foreach (var line in lines) ctx.Reply(line);
    }

    [Command("trial", usage: "<route number> [boss|-] [stats|-] [ally] [stops from route number] [keep scene tag]",
        description: "A copy of a route started like one, with a boss and another route's stops if given", adminOnly: true)]
    public void Trial(ChatCommandContext ctx, int number, string boss = "-", string stats = "-", bool ally = false, int stopsFrom = 0, bool keepTag = false)
    {
        var lang = Lang.Of(ctx);
        if (!Commands.Ready(ctx, out var em, out var prefabs)) return;

        var all = Routes.All(em, prefabs!);
        if (number < 1 || number > all.Count) { ctx.Reply(L.T(lang, "start.bad", number)); return; }
        if (stopsFrom < 0 || stopsFrom > all.Count) { ctx.Reply(L.T(lang, "start.bad", stopsFrom)); return; }
        var bossGuid = Prefab(prefabs!, boss);
        if (boss != "-" && bossGuid == null) { ctx.Reply($"No prefab {boss}."); return; }

        Reply(ctx, Starter.MakeTrial(lang, em, prefabs, all[number - 1], ctx.Event.SenderUserEntity, bossGuid,
            stats == "-" ? "" : stats, ally, stopsFrom > 0 ? all[stopsFrom - 1] : null, keepTag));
    }

    [Command("trialinfo", description: "The trial copy, its units and state, its loot setting and the last notes", adminOnly: true)]
    public void TrialInfo(ChatCommandContext ctx)
    {
        if (!Commands.Ready(ctx, out var em, out _)) return;
        Reply(ctx, Starter.TrialInfo(Lang.Of(ctx), em));
    }

    [Command("trialloot", usage: "<item|clear> [amount]", description: "Items the trial copy's container gets instead of the game's loot", adminOnly: true)]
    public void TrialLoot(ChatCommandContext ctx, string item, int amount = 1)
    {
        if (!Commands.Ready(ctx, out _, out var prefabs)) return;
        if (item.Equals("clear", StringComparison.OrdinalIgnoreCase)) { ctx.Reply(Starter.TrialLootClear()); return; }

        var guid = Prefab(prefabs!, item);
        if (guid == null) { ctx.Reply($"No prefab {item}."); return; }
        if (!prefabs!._PrefabLookupMap.TryGetName(guid.Value, out var name)) name = guid.Value.GuidHash.ToString();
        ctx.Reply(Starter.TrialLoot(guid.Value, amount, name));
    }

    [Command("trialclean", usage: "[index:version]", description: "Removes the trial copy, or a leftover copy by its patrol id", adminOnly: true)]
    public void TrialClean(ChatCommandContext ctx, string id = "")
    {
        if (!Commands.Ready(ctx, out var em, out _)) return;
        Reply(ctx, Starter.RemoveTrial(em, id.Length > 0 ? id : null));
    }

    [Command("trialfind", description: "Every carriage patrol with its id, place and scene tag, also into a file in the BepInEx folder", adminOnly: true)]
    public void TrialFind(ChatCommandContext ctx)
    {
        if (!Commands.Ready(ctx, out var em, out var prefabs)) return;

        var lines = Starter.TrialFind(em, prefabs!);
        Reply(ctx, lines);
        var path = Path.Combine(BepInEx.Paths.BepInExRootPath, "CarriageTracker-trialfind.txt");
        File.WriteAllLines(path, lines);
        ctx.Reply("Written to " + path);
    }
}
