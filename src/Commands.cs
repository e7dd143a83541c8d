/*
 * Chat commands that turn the tracker's latest caravan list, the route list and the sender's
 * progress into chat replies, and let admins change the icon, mode, source and auto-start settings
 * and run cleanup. Most commands first get the server world through Ready or Sorted, and answer
 * "not ready" and stop when it is missing. Replies go through L.T in the sender's language from
 * Lang.Of. Setting changes are written to Settings and saved, then followed by Tracker.Tick,
 * AutoStart.Restart or Starter.ApplySource so they are used at once.
 */
using System;
using System.Collections.Generic;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;
using VampireCommandFramework;

namespace CarriageTracker;

/// <summary>
/// Commands are typed as .carriage &lt;name&gt; or .cv &lt;name&gt;; the framework refuses the
/// adminOnly ones to non-admins.
/// </summary>
[CommandGroup("carriage", "cv")]
public class Commands
{
    /// <summary>The world and its prefabs, or nulls with an answer to the player if the game is not up yet.</summary>
    internal static bool Ready(ChatCommandContext ctx, out EntityManager em, out PrefabCollectionSystem? prefabs)
    {
        var lang = Lang.Of(ctx);
        em = default;
        var world = Caravans.ServerWorld();
        // Prefabs are asked for only when the world exists. A missing prefab collection counts as
        // not ready, so after a true return callers can use prefabs! without a check.
        prefabs = world == null ? null : Caravans.Prefabs(world);
        if (prefabs == null) { ctx.Reply(L.T(lang, "world.notready")); return false; }
        // em is set only on success; after a false return it stays default and must not be used.
        em = world!.EntityManager;
        return true;
    }

    /// <summary>
    /// Caravans of the last check, each with the distance and the direction from the
    /// player, sorted from nearest to farthest.
    /// </summary>
    private static List<(Caravans.Caravan Car, float Dist, string Dir)>? Sorted(ChatCommandContext ctx, out EntityManager em)
    {
        var lang = Lang.Of(ctx);
        em = default;
        var world = Caravans.ServerWorld();
        // If the tracker's last check isn't Fresh, the player gets the same not-ready answer and
        // null comes back, so list and mark only ever work on a current check.
        if (world == null || !Tracker.Fresh()) { ctx.Reply(L.T(lang, "world.notready")); return null; }

        em = world.EntityManager;
        var you = Caravans.PositionOf(em, ctx.Event.SenderCharacterEntity);
        var cars = new List<(Caravans.Caravan, float, string)>();
        foreach (var car in Tracker.Current)
            cars.Add((car, Caravans.FlatDistance(car.Pos, you), Caravans.Direction(lang, car.Pos.x - you.x, car.Pos.z - you.z)));

        // Sorted in ascending FlatDistance, so index 0 is the nearest. Mark sorts again from the player's
        // position at that moment, so if the player moved or a new check ran after list, the same
        // number can pick another caravan.
        cars.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        return cars;
    }

    [Command("list", shortHand: "l", description: "Caravans on the map, nearest first")]
    public void List(ChatCommandContext ctx)
    {
        var lang = Lang.Of(ctx);
        var cars = Sorted(ctx, out _);
        if (cars == null) return;
        if (cars.Count == 0) { ctx.Reply(L.T(lang, "list.empty")); return; }

        ctx.Reply(L.T(lang, "list.head", cars.Count));
        for (var i = 0; i < cars.Count; i++)
        {
            var (car, dist, dir) = cars[i];
            // Numbers shown are i + 1, the same 1-based numbers that mark accepts.
            ctx.Reply(L.T(lang, "list.item", i + 1, Routes.Name(lang, car.Route, car.Patrol),
                Math.Round(dist), dir, car.Note.In(lang)));
        }
    }

    [Command("mark", shortHand: "m", usage: "[number]", description: "Map marker on a caravan, the nearest by default")]
    public void Mark(ChatCommandContext ctx, int number = 1)
    {
        var lang = Lang.Of(ctx);
        var cars = Sorted(ctx, out var em);
        if (cars == null) return;
        if (cars.Count == 0) { ctx.Reply(L.T(lang, "list.empty")); return; }
        // The number is 1-based, and the default 1 means the nearest caravan.
        if (number < 1 || number > cars.Count) { ctx.Reply(L.T(lang, "mark.bad", number)); return; }

        var (car, dist, dir) = cars[number - 1];
        SetMarker(ctx, em, car.Pos);
        ctx.Reply(L.T(lang, "mark.ok", Routes.Name(lang, car.Route, car.Patrol), Math.Round(dist), dir, car.Note.In(lang)));
    }

    /// <summary>The game's map marker at a point, in the sender's name.</summary>
    private static void SetMarker(ChatCommandContext ctx, EntityManager em, float3 pos)
    {
        // Builds an entity shaped like a network event from the sender (FromCharacter,
        // SetMapMarkerEvent, ReceiveNetworkEventTag), so the marker is set for that player.
        var e = em.CreateEntity(Ct<FromCharacter>.RW, Ct<SetMapMarkerEvent>.RW, Ct<ReceiveNetworkEventTag>.RW);
        em.SetComponentData(e, new FromCharacter
            { User = ctx.Event.SenderUserEntity, Character = ctx.Event.SenderCharacterEntity });
        // The map position is 2D: pos.x and pos.z become its x and y, and height is dropped.
        em.SetComponentData(e, new SetMapMarkerEvent { Position = new float2(pos.x, pos.z) });
    }

    [Command("routemark", shortHand: "rm", usage: "<number from .cv routes>",
        description: "Map marker on the point of a route from .cv routes")]
    public void RouteMark(ChatCommandContext ctx, int number)
    {
        var lang = Lang.Of(ctx);
        // The permission check runs first, so a player without access gets the admin-only answer
        // even while the world is not ready.
        if (!RouteCommandAllowed(ctx) || !Ready(ctx, out var em, out var prefabs)) return;

        var all = Routes.All(em, prefabs!);
        // The number means the same thing as in .cv routes because both index Routes.All with
        // number - 1; an out-of-range number reuses the start.bad message.
        if (number < 1 || number > all.Count) { ctx.Reply(L.T(lang, "start.bad", number)); return; }

        var route = all[number - 1];
        // The marker goes on the position of the route's Patrol entity.
        var pos = Caravans.PositionOf(em, route.Patrol);
        var you = Caravans.PositionOf(em, ctx.Event.SenderCharacterEntity);
        SetMarker(ctx, em, pos);
        ctx.Reply(L.T(lang, "routemark.ok", Routes.Name(lang, route), Math.Round(Caravans.FlatDistance(pos, you)),
            Caravans.Direction(lang, pos.x - you.x, pos.z - you.z)));
    }

    /// <summary>The route listing is a manager command (RouteCommandsForAll in the config opens it to everyone).</summary>
    private static bool RouteCommandAllowed(ChatCommandContext ctx)
    {
        var lang = Lang.Of(ctx);
        // The config flag opens the route commands to everyone; otherwise only admins get through.
        if (Settings.RouteCommandsForAll.Value || ctx.Event.User.IsAdmin) return true;
        ctx.Reply(L.T(lang, "routes.adminonly"));
        return false;
    }

    [Command("routes", shortHand: "r", description: "All carriage routes with region, level, act and state")]
    public void RoutesList(ChatCommandContext ctx)
    {
        var lang = Lang.Of(ctx);
        if (!RouteCommandAllowed(ctx) || !Ready(ctx, out var em, out var prefabs)) return;

        var routes = Routes.All(em, prefabs!);
        var pos = Caravans.PositionOf(em, ctx.Event.SenderCharacterEntity);
        ctx.Reply(L.T(lang, "routes.head", routes.Count));
        for (var i = 0; i < routes.Count; i++)
        {
            var route = routes[i];
            var rp = Caravans.PositionOf(em, route.Patrol);

            var act = Acts.OfRoute(em, prefabs!, route);
            var stop = Routes.StopText(lang, Routes.StopsOf(em, route.Patrol));
            // Flags that don't apply (manual, running, excluded) are passed as empty strings, and
            // the stop text gets its ", " prefix only when it isn't empty, so the template keeps a
            // fixed argument order.
            ctx.Reply(L.T(lang, "routes.item", i + 1, Routes.Name(lang, route), route.Key,
                act.Level, L.ActList(lang, act.Acts),
                act.Manual ? L.T(lang, "routes.manual") : "", Routes.Describe(lang, em, route.Patrol),
                Starter.IsRunning(route.Patrol) ? L.T(lang, "routes.running") : "",
                Math.Round(Caravans.FlatDistance(rp, pos)),
                Caravans.Direction(lang, rp.x - pos.x, rp.z - pos.z),
                stop.Length > 0 ? ", " + stop : "",
                Settings.Excluded(route.Key) ? L.T(lang, "routes.excluded") : "",
                L.Region(lang, ActLogic.Region(route.Key))));
        }
    }

    [Command("act", shortHand: "a", description: "Your act (by V Blood or level, see PlayerAct) and the carriage routes you get")]
    public void Act(ChatCommandContext ctx)
    {
        var lang = Lang.Of(ctx);
        if (!Ready(ctx, out var em, out var prefabs)) return;

        var act = Acts.OfUser(em, prefabs!, ctx.Event.SenderUserEntity);
        var how = act.ByLevel ? L.T(lang, "act.bylevel", act.Level) : "";
        var me = act.Boss == null
            ? L.T(lang, "act.none", L.Act(lang, act.Act), how)
            : L.T(lang, "act.mine", L.Act(lang, act.Act), how, act.Drunk, act.Boss, act.BossLevel);
        // The next-act hint is added only when the act wasn't set by level and V Blood progress is
        // exactly one act past the opened act; for example Opened 2 and ByVBlood 3 adds a line
        // naming acts 2 and 3.
        if (act.Opened > 0 && act.ByVBlood == act.Opened + 1 && !act.ByLevel)
            me += L.T(lang, "act.next", L.Act(lang, act.Opened), L.Act(lang, act.ByVBlood));
        // The level line is added only when the mode isn't V Blood only and the level isn't
        // already named in the act.bylevel text.
        if (Settings.PlayerActMode != PlayerActBy.VBlood && !act.ByLevel && act.Level > 0)
            me += L.T(lang, "act.level", act.Level);
        ctx.Reply(me);

        var online = Acts.Online(em, prefabs!);
        // Other players' acts are listed only when more than one player is online, and only if the
        // config allows it or the sender is an admin.
        if (online.Count > 1 && (Settings.ShowOthersActs.Value || ctx.Event.User.IsAdmin))
        {
            var names = new List<string>();
            foreach (var p in online) names.Add(p.Name + " - " + L.Act(lang, p.Act.Act));
            // ChatLines.Pack joins the names with ", " under the act.online header, across one or
            // more replies.
            foreach (var line in ChatLines.Pack(names, ", ", L.T(lang, "act.online", ""))) ctx.Reply(line);
        }

        // Served is worked out from the player's act and the acts that have routes; when it
        // doesn't hold the player's own act, the player is told which acts are served instead.
        var served = Acts.Served(act.Act, Acts.WithRoutes(em, prefabs!));
        if (served.Count == 0) { ctx.Reply(L.T(lang, "act.noroutes", L.Act(lang, act.Act))); return; }
        if (!served.Contains(act.Act)) ctx.Reply(L.T(lang, "act.empty", L.Act(lang, act.Act), L.ActList(lang, served)));

        var routeNames = new List<string>();
        foreach (var route in Routes.All(em, prefabs!))
        {
            // Excluded routes are left out, and names are added only once because several routes
            // can share one display name.
            if (Settings.Excluded(route.Key)) continue;
            var rn = Routes.Name(lang, route);
            // A route is kept when any of its acts is in the served set.
            if (Acts.OfRoute(em, prefabs!, route).Acts.Overlaps(served) && !routeNames.Contains(rn)) routeNames.Add(rn);
        }

        foreach (var line in ChatLines.Pack(routeNames, ", ", L.T(lang, "act.routes", L.ActList(lang, served), "")))
            ctx.Reply(line);
    }

    [Command("icon", usage: "<merchant|unknown|vblood|number>",
        description: "Change the caravan map icon. Numbers: .cv icons", adminOnly: true)]
    public void Icon(ChatCommandContext ctx, string icon)
    {
        var lang = Lang.Of(ctx);
        if (!Ready(ctx, out var em, out var prefabs)) return;
        // TryParseIcon gives the guid for a preset name or a number; anything else gets the list
        // of preset names.
        if (!Settings.TryParseIcon(icon, out var guid)) { ctx.Reply(L.T(lang, "icon.bad", icon, Settings.IconPresetNames)); return; }

        // The guid must name a prefab entity that has MapIconData; if not, nothing is changed.
        if (!prefabs!._PrefabGuidToEntityMap.TryGetValue(new PrefabGUID(guid), out var iconEntity) || !Caravans.Has<MapIconData>(em, iconEntity))
        { ctx.Reply(L.T(lang, "icon.notmap", icon)); return; }

        // Settings are written only when the icon really changes. The new guid is taken out of the
        // Icons.Ours list, and the rest is saved to OldIcons as a comma-separated list.
        if (Settings.IconGuid != guid)
        {
            var ours = Icons.Ours();
            ours.Remove(guid);
            Settings.OldIcons.Value = string.Join(",", ours);
            Settings.Icon.Value = icon.Trim();
            Settings.Save();
        }

        // Tick runs even when the icon is unchanged, so the reply carries fresh stats; its result
        // is not checked.
        Tracker.Tick();
        if (!prefabs._PrefabLookupMap.TryGetName(new PrefabGUID(guid), out var name)) name = "?";
        ctx.Reply(L.T(lang, "icon.ok", name, guid) + " " + Tracker.LastStats(lang));
    }

    [Command("icons", usage: "[filter] [page]", description: "Map icons of the game with their numbers, for .cv icon", adminOnly: true)]
    public void IconList(ChatCommandContext ctx, string filter = "all", int page = 1)
    {
        var lang = Lang.Of(ctx);
        if (!Ready(ctx, out var em, out var prefabs)) return;

        // The filter "all", in any letter case, turns name filtering off; any other filter is a
        // case-insensitive part of the name.
        var all = filter.Equals("all", StringComparison.OrdinalIgnoreCase);
        var found = new List<(string Name, int Guid)>();
        foreach (var p in prefabs!._PrefabGuidToEntityMap)
        {
            if (!prefabs._PrefabLookupMap.TryGetName(p.Key, out var name) || string.IsNullOrEmpty(name)) continue;
            // Only prefabs whose names start with MapIcon are listed.
            if (!name!.StartsWith("MapIcon", StringComparison.OrdinalIgnoreCase)) continue;
            if (!all && name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
            found.Add((name, p.Key.GuidHash));
        }

        found.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        // The whole sorted list goes to the log, while chat shows only one page.
        foreach (var (name, hash) in found) Plugin.Info("CarriageTracker icon: " + name + " " + hash);

        const int perPage = 15;
        // Rounds up and gives at least one page even when nothing matched; 31 icons make (31 + 14)
        // / 15 = 3 pages, and page 5 is clamped to 3, which shows only item 30.
        var pages = Math.Max(1, (found.Count + perPage - 1) / perPage);
        page = Math.Clamp(page, 1, pages);
        ctx.Reply(L.T(lang, "icons.head", found.Count, page, pages));
        for (var i = (page - 1) * perPage; i < found.Count && i < page * perPage; i++)
            ctx.Reply(found[i].Name + " (" + found[i].Guid + ")");
    }

    [Command("mode", usage: "<direct|proxy>", description: "direct - icon on the caravan itself, proxy - on a separate marker", adminOnly: true)]
    public void Mode(ChatCommandContext ctx, string mode)
    {
        var lang = Lang.Of(ctx);

        mode = mode.ToLowerInvariant();
        // Lowercased before the check, so the value is always stored in lowercase.
        if (mode != "direct" && mode != "proxy") { ctx.Reply(L.T(lang, "mode.bad")); return; }

        Settings.IconMode.Value = mode;
        Settings.Save();
        // The mode is saved even when the world is not ready; only the refresh and the stats reply
        // are skipped.
        if (!Tracker.Tick()) { ctx.Reply(L.T(lang, "world.notready")); return; }
        ctx.Reply(Tracker.LastStats(lang));
    }

    [Command("stats", description: "Results of the last check", adminOnly: true)]
    public void Stats(ChatCommandContext ctx) => ctx.Reply(Tracker.LastStats(Lang.Of(ctx)));

    [Command("refresh", description: "Fast and full caravan search right now", adminOnly: true)]
    public void Refresh(ChatCommandContext ctx)
    {
        var lang = Lang.Of(ctx);
        // Passes true to Tick, while icon and mode call Tick with no argument.
        if (!Tracker.Tick(true)) { ctx.Reply(L.T(lang, "world.notready")); return; }
        ctx.Reply(Tracker.LastStats(lang));
    }

    [Command("lang", usage: "<en|ru>", description: "Your language of the mod's chat messages")]
    public void Language(ChatCommandContext ctx, string code)
    {
        code = code.Trim().ToLowerInvariant();
        // An unknown code gets the accepted codes as its answer.
        if (!L.Known(code)) { ctx.Reply("en | ru"); return; }

        // The reply is already in the new language even when Set reports that it could not save
        // it; the lang.unsaved text is then added.
        var saved = Languages.Set(ctx.Event.User.PlatformId, code);
        var now = new Lang(code);
        ctx.Reply(saved ? L.T(now, "lang.ok") : L.T(now, "lang.ok") + " " + L.T(now, "lang.unsaved"));
    }

    [Command("start", usage: "<number from .cv routes>", description: "Start a caravan on a route now", adminOnly: true)]
    public void StartCaravan(ChatCommandContext ctx, int number)
    {
        var lang = Lang.Of(ctx);
        if (!Ready(ctx, out var em, out var prefabs)) return;

        var all = Routes.All(em, prefabs!);
        if (number < 1 || number > all.Count) { ctx.Reply(L.T(lang, "start.bad", number)); return; }

        // The number picks from the same Routes.All order that .cv routes shows.
        ctx.Reply(Starter.Start(lang, em, all[number - 1], ctx.Event.SenderUserEntity));
    }

    [Command("startstatus", shortHand: "ss", description: "How the started caravans are doing", adminOnly: true)]
    public void StartStatus(ChatCommandContext ctx)
    {
        var lang = Lang.Of(ctx);
        if (!Ready(ctx, out var em, out var prefabs)) return;

        foreach (var line in Starter.Status(lang, em)) ctx.Reply(line);
    }

    [Command("stop", description: "Stop tracking all started caravans and restore normal route settings", adminOnly: true)]
    public void StopAll(ChatCommandContext ctx)
    {
        var lang = Lang.Of(ctx);
        if (!Ready(ctx, out var em, out var prefabs)) return;

        ctx.Reply(L.T(lang, "stop.ok", Starter.StopAll(em)));
    }

    [Command("auto", usage: "[minutes]", description: "Auto-start: no number - status, number - interval in minutes per act, 0 - off", adminOnly: true)]
    public void Auto(ChatCommandContext ctx, int minutes = -1)
    {
        var lang = Lang.Of(ctx);
        if (minutes >= 0)
        {
            Settings.AutoInterval.Value = minutes;
            Settings.Save();
            if (minutes > 0) AutoStart.Restart();
        }

        var interval = Settings.AutoInterval.Value;
        ctx.Reply(SourceText(lang));
        // In game-only mode only the source line is shown.
        if (Settings.GameOnly) return;
        if (interval <= 0) { ctx.Reply(L.T(lang, "auto.off")); return; }

        ctx.Reply(L.T(lang, "auto.status", interval,
            Settings.LeaderScope ? L.T(lang, "auto.scope.leader") : L.T(lang, "auto.scope.all"),
            Settings.AutoMaxPerAct.Value, Settings.AutoMaxTotal.Value, Starter.AutoCount(0)));

        var parts = new List<string>();
        // One entry for each act 1 to 4, with its own count and its minutes left rounded up;
        // AutoCount(0) above is passed for the overall figure.
        for (var a = 1; a <= 4; a++)
            parts.Add(L.T(lang, "auto.actline", L.Act(lang, a), Starter.AutoCount(a), Math.Ceiling(AutoStart.MinutesLeft(a))));
        foreach (var line in ChatLines.Pack(parts, "; ")) ctx.Reply(line);

        // The last results are turned into text in the viewer's language through In(lang).
        if (AutoStart.LastResults.Count > 0)
            foreach (var line in ChatLines.Pack(AutoStart.LastResults.ConvertAll(t => t.In(lang)),
                "; ", L.T(lang, "auto.last", ""))) ctx.Reply(line);
    }

    /// <summary>Who starts caravans right now, in one line.</summary>
    private static string SourceText(Lang lang) =>
        L.T(lang, "source.now", Settings.ModOnly
            ? L.T(lang, "source.mod") : Settings.GameOnly
                ? L.T(lang, "source.game") : L.T(lang, "source.both")) +
        (Settings.ModOnly && Settings.AutoInterval.Value <= 0 ? " " + L.T(lang, "auto.modoff") : "");

    [Command("source", usage: "[mod|game|both]", description: "Who starts caravans: only the mod, only the game, or both", adminOnly: true)]
    public void Source(ChatCommandContext ctx, string source = "")
    {
        var lang = Lang.Of(ctx);
        if (!Ready(ctx, out var em, out var prefabs)) return;

        if (source.Length > 0)
        {
            // Input is matched in any letter case and stored as Mod, Game or Both; anything else
            // gets the usage answer and changes nothing.
            var value = source.Trim().ToLowerInvariant() switch
            {
                "mod" => "Mod",
                "game" => "Game",
                "both" => "Both",
                _ => null
            };
            if (value == null) { ctx.Reply("mod | game | both"); return; }

            Settings.Source.Value = value;
            Settings.Save();
            Plugin.Info("CarriageTracker: source set to " + value + " by command");
            // The auto-start schedule restarts unless the source is game only, and ApplySource
            // applies the new source to the routes at once.
            if (value != "Game") AutoStart.Restart();
            Starter.ApplySource(em, prefabs!);
        }

        // With no argument the command only reports the current source.
        ctx.Reply(SourceText(lang));
    }

    /// <summary>
    /// Before removing the mod: stops the started caravans, gives the routes the game's settings
    /// back and takes the mod's map icons off.
    /// </summary>
    [Command("cleanup", description: "Before removing the mod: stop starts, give routes the game's settings back, remove the mod's icons", adminOnly: true)]
    public void Cleanup(ChatCommandContext ctx)
    {
        var lang = Lang.Of(ctx);
        if (!Ready(ctx, out var em, out var prefabs)) return;

        // Cleanup gives back the number of stopped starts, restored routes and restored units, and
        // these fill the log line and the reply.
        var (stopped, routes, units) = Starter.Cleanup(em, prefabs!);
        Tracker.Tick();
        Plugin.Info($"CarriageTracker: cleanup by command: stopped {stopped} starts, restored {routes} routes and {units} units, " +
                    "icons removed; the mod changes nothing more until the server restarts");
        ctx.Reply(L.T(lang, "cleanup.ok", stopped, routes, units));
    }

    [Command("autonow", shortHand: "an", description: "Run auto-start right now, ignoring the interval", adminOnly: true)]
    public void AutoNow(ChatCommandContext ctx)
    {
        var lang = Lang.Of(ctx);
        if (!Ready(ctx, out var em, out var prefabs)) return;

        // force: true runs auto-start without waiting for the interval; an empty result means
        // nothing was started.
        var done = AutoStart.Run(em, prefabs!, force: true);
        if (done.Count == 0) { ctx.Reply(L.T(lang, "auto.nothing")); return; }

        // Each result is logged and also sent to the sender in the sender's language.
        foreach (var (_, line) in done)
        {
            Plugin.Info("CarriageTracker auto (command): " + line);
            ctx.Reply(line.In(lang));
        }
    }
}
