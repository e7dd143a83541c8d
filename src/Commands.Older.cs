/*
 * Implements the chat commands of the "carriage"/"cv" group, answering through localized L.T
 * texts. Most commands first call Ready, which supplies the EntityManager and prefab system or
 * replies "world.notready". The caravan commands list and mark call Sorted instead, which also
 * requires fresh tracker data and orders caravans by flat distance from the sender. The numbers
 * shown by list are the numbers that mark takes. The numbers shown by routes are the numbers that
 * routemark and start take. The settings commands save the configuration first and then call
 * Tracker.Tick, Starter or AutoStart so the new value takes effect.
 */
using System;
using System.Collections.Generic;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using VampireCommandFramework;

namespace CarriageTracker;

[CommandGroup("carriage", "cv")]
public class Commands
{
    # region checks
    /// <summary>
    /// Returns false after one reply when the server world or its prefab system is missing. On
    /// true, em is that world's EntityManager and prefabs is not null. Both out parameters are
    /// assigned on every path.
    /// </summary>
    static bool Ready(ChatCommandContext ctx, out EntityManager em, out PrefabCollectionSystem prefabs)
    {
        em = default;
        var world = Caravans.ServerWorld();
        // A missing world turns prefabs into null, so the single check below covers both failures.
        prefabs = world == null ? null! : Caravans.Prefabs(world);
        if (prefabs == null)
        {
            ctx.Reply(L.T("world.notready"));
            return false;
        }
        em = world.EntityManager;
        return true;
    }

    /// <summary>
    /// Returns null after replying when the world is missing or the tracker data is not fresh.
    /// Entries are ordered by ascending FlatDistance from the sender, and the direction points from the
    /// sender to the caravan in the x/z plane.
    /// </summary>
    static List<(Caravans.Caravan Route, float Dist, string Dir)>? Sorted(ChatCommandContext ctx, out EntityManager em)
    {
        // Assigned first so the out parameter has a value on the early-return path too.
        em = default;
        var world = Caravans.ServerWorld();
        // Only Tracker.Current is read here, and it is used only when Tracker.Fresh reports it as
        // current.
        if (world == null || !Tracker.Fresh())
        {
            ctx.Reply(L.T("world.notready"));
            return null;
        }
        em = world.EntityManager;
        var me = Caravans.PositionOf(em, ctx.Event.SenderCharacterEntity);
        var list = new List<(Caravans.Caravan, float, string)>();
        foreach (var c in Tracker.Current)
            list.Add((c, Caravans.FlatDistance(c.Pos, me), Caravans.Direction(c.Pos.x - me.x, c.Pos.z - me.z)));
        // List.Sort is not stable, so caravans at equal distance may come out in any order.
        list.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        return list;
    }

    #endregion

    #region watch
    [Command("list", shortHand: "l", description: "Caravans on the map, nearest first")]
    public void List(ChatCommandContext ctx)
    {
        var sorted = Sorted(ctx, out _);
        if (sorted == null) return;
        if (sorted.Count == 0)
        {
            ctx.Reply(L.T("list.empty"));
            return;
        }
        // The head line reports the count, and each item is numbered i+1, which is the number mark
        // accepts.
        ctx.Reply(L.T("list.head", sorted.Count));
        for (int i = 0; i < sorted.Count; i++)
        {
            var (c, dist, dir) = sorted[i];
            // Math.Round uses banker's rounding here, so 12.5 shows as 12 and 13.5 shows as 14.
            ctx.Reply(L.T("list.item", i + 1, Routes.Name(c.Route, c.Patrol), Math.Round(dist), dir, c.Note));
        }
    }

    /// <summary>
    /// The 1-based number indexes a list rebuilt by Sorted for this call, so it matches the last
    /// list output only if caravans have not moved or changed since.
    /// </summary>
    [Command("mark", shortHand: "m", description: "Map marker on a caravan, the nearest by default", usage: "[number]")]
    public void Mark(ChatCommandContext ctx, int number = 1)
    {
        var sorted = Sorted(ctx, out var em);
        if (sorted == null) return;
        if (sorted.Count == 0)
        {
            ctx.Reply(L.T("list.empty"));
            return;
        }
        // With three caravans, any number outside 1..3 gets "mark.bad" and no marker is set.
        if (number < 1 || number > sorted.Count)
        {
            ctx.Reply(L.T("mark.bad", number));
            return;
        }
        var (c, dist, dir) = sorted[number - 1];
        SetMarker(ctx, em, c.Pos);
        ctx.Reply(L.T("mark.ok", Routes.Name(c.Route, c.Patrol), Math.Round(dist), dir, c.Note));
    }

    // Маркер ставится событием от вашего имени, как обычный маркер на карте.
    static void SetMarker(ChatCommandContext ctx, EntityManager em, float3 pos)
    {
        // The entity carries the sender's user and character along with the marker event, so it
        // reads as that player's own request.
        var e = em.CreateEntity(Ct<FromCharacter>.RW, Ct<SetMapMarkerEvent>.RW, Ct<ReceiveNetworkEventTag>.RW);
        em.SetComponentData(e, new FromCharacter
        {
            User = ctx.Event.SenderUserEntity,
            Character = ctx.Event.SenderCharacterEntity
        });
        // Only x and z are kept; the height of the position is dropped.
        em.SetComponentData(e, new SetMapMarkerEvent
        {
            Position = new float2(pos.x, pos.z)
        });
    }

    [Command("routemark", shortHand: "rm", description: "Map marker on the point of a route from .cv routes", usage: "<number from .cv routes>")]
    public void RouteMark(ChatCommandContext ctx, int number)
    {
        // The permission check comes before Ready, so a user without permission gets the
        // admin-only reply even when the world is not ready.
        if (!RouteCommandAllowed(ctx)) return;
        if (!Ready(ctx, out var em, out var prefabs)) return;
        // Routes.All gives the order that routes numbers, so number-1 picks the same route shown
        // there.
        var all = Routes.All(em, prefabs);
        if (number < 1 || number > all.Count)
        {
            ctx.Reply(L.T("start.bad", number));
            return;
        }
        var r = all[number - 1];
        // The marker goes on the route's patrol entity position, not on a tracked caravan.
        var pos = Caravans.PositionOf(em, r.Patrol);
        var me = Caravans.PositionOf(em, ctx.Event.SenderCharacterEntity);
        SetMarker(ctx, em, pos);
        ctx.Reply(L.T("routemark.ok", Routes.Name(r), Math.Round(Caravans.FlatDistance(pos, me)), Caravans.Direction(pos.x - me.x, pos.z - me.z)));
    }

    /// <summary>
    /// Passes when the RouteCommandsForAll setting is on or the sender is an admin. Otherwise it
    /// replies once and returns false.
    /// </summary>
    static bool RouteCommandAllowed(ChatCommandContext ctx)
    {
        if (Settings.RouteCommandsForAll.Value || ctx.Event.User.IsAdmin) return true;
        ctx.Reply(L.T("routes.adminonly"));
        return false;
    }

    [Command("routes", shortHand: "r", description: "All carriage routes with region, level, act and state")]
    public void RoutesList(ChatCommandContext ctx)
    {
        if (!RouteCommandAllowed(ctx)) return;
        if (!Ready(ctx, out var em, out var prefabs)) return;
        var all = Routes.All(em, prefabs);
        var me = Caravans.PositionOf(em, ctx.Event.SenderCharacterEntity);
        ctx.Reply(L.T("routes.head", all.Count));
        for (int i = 0; i < all.Count; i++)
        {
            var r = all[i];
            var pos = Caravans.PositionOf(em, r.Patrol);
            // Supplies the route's level, its set of acts and a flag marking the act assignment as
            // manual.
            var act = Acts.OfRoute(em, prefabs, r);
            var stops = Routes.StopsOf(em, r.Patrol);
            string stopInfo = Routes.StopText(stops);
            // Every optional piece becomes an empty string when it does not apply. The stop text
            // gets a leading ", " only when StopText returned something.
            ctx.Reply(L.T("routes.item", i + 1, Routes.Name(r), r.Key,
                act.Level, L.ActList(act.Acts), act.Manual ? L.T("routes.manual") : "",
                Routes.Describe(em, r.Patrol),
                Starter.IsRunning(r.Patrol) ? L.T("routes.running") : "",
                Math.Round(Caravans.FlatDistance(pos, me)), Caravans.Direction(pos.x - me.x, pos.z - me.z),
                stopInfo.Length > 0 ? ", " + stopInfo : "",
                Settings.Excluded(r.Key) ? L.T("routes.excluded") : "",
                L.Region(ActLogic.Region(r.Key))));
        }
    }
    #endregion

    #region acts
    /// <summary>
    /// Sends the sender's act line, then the other online players' acts when allowed, then the
    /// route names available for the acts served to this player.
    /// </summary>
    [Command("act", shortHand: "a", description: "Your act (by V Blood or level, see PlayerAct) and the carriage routes you get")]
    public void Act(ChatCommandContext ctx)
    {
        if (!Ready(ctx, out var em, out var prefabs)) return;
        var pa = Acts.OfUser(em, prefabs, ctx.Event.SenderUserEntity);
        string bylevel = pa.ByLevel ? L.T("act.bylevel", pa.Level) : "";
        string line = pa.Boss == null
            ? L.T("act.none", L.Act(pa.Act), bylevel)
            : L.T("act.mine", L.Act(pa.Act), bylevel, pa.Drunk, pa.Boss, pa.BossLevel);
        // Все ВБэ дадены, но стадия ещё прогревается - сказать, какой будет.
        if (pa.Opened > 0 && pa.ByVBlood == pa.Opened + 1 && !pa.ByLevel)
            line += L.T("act.next", L.Act(pa.Opened), L.Act(pa.ByVBlood));
        // The plain level is appended only when the mode is not V Blood only, the act was not
        // already taken from the level, and the level is positive.
        if (Settings.PlayerActMode != PlayerActMode.Vblood && !pa.ByLevel && pa.Level > 0)
            line += L.T("act.level", pa.Level);
        ctx.Reply(line);

        var group = Acts.Online(em, prefabs);
        // The others' list is skipped when the sender is alone online.
        if (group.Count > 1 && (Settings.ShowOthersActs.Value || ctx.Event.User.IsAdmin))
        {
            var names = new List<string>();
            foreach (var p in group) names.Add(p.Name + " - " + L.Act(p.Act.Act));
            // Pack joins the names with ", " under the act.online header, and each returned chunk
            // is sent as its own reply.
            foreach (var chunk in ChatLines.Pack(names, ", ", L.T("act.online", "")))
                ctx.Reply(chunk);
        }

        // served is computed from the player's act and the acts that have routes; when it is
        // empty, no route names follow.
        var served = Acts.Served(pa.Act, Acts.WithRoutes(em, prefabs));
        if (served.Count == 0)
        {
            ctx.Reply(L.T("act.noroutes", L.Act(pa.Act)));
            return;
        }
        // Shown when the player's own act has no routes of its own and other acts are served
        // instead.
        if (!served.Contains(pa.Act))
            ctx.Reply(L.T("act.empty", L.Act(pa.Act), L.ActList(served)));

        var names2 = new List<string>();
        foreach (var r in Routes.All(em, prefabs))
        {
            // Excluded routes are skipped. A route counts when any of its acts is in served, and
            // each name appears once even if several routes share it.
            if (Settings.Excluded(r.Key)) continue;
            string n = Routes.Name(r);
            var a = Acts.OfRoute(em, prefabs, r);
            if (a.Acts.Overlaps(served) && !names2.Contains(n)) names2.Add(n);
        }
        foreach (var chunk in ChatLines.Pack(names2, ", ", L.T("act.routes", L.ActList(served), "")))
            ctx.Reply(chunk);
    }
    #endregion

    #region icons
    /// <summary>
    /// Accepts a preset name or a number. It is accepted only if it maps to a prefab that has
    /// MapIconData.
    /// </summary>
    [Command("icon", usage: "<merchant|unknown|vblood|number>", description: "Change the caravan map icon. Numbers: .cv icons", adminOnly: true)]
    public void Icon(ChatCommandContext ctx, string icon)
    {
        if (!Ready(ctx, out var em, out var prefabs)) return;
        if (!Settings.TryParseIcon(icon, out int guid))
        {
            ctx.Reply(L.T("icon.bad", icon, Settings.IconPresetNames));
            return;
        }
        var prefab = new PrefabGUID(guid);
        if (!prefabs._PrefabGuidToEntityMap.TryGetValue(prefab, out var entity) || !Caravans.Has<MapIconData>(em, entity))
        {
            ctx.Reply(L.T("icon.notmap", icon));
            return;
        }
        // On a real change, the icons Icons.Ours reports, minus the new one, are stored
        // comma-separated in OldIcons before the new icon is saved.
        if (Settings.IconGuid != guid)
        {
            var old = Icons.Ours();
            old.Remove(guid);
            Settings.OldIcons.Value = string.Join(",", old);
            Settings.Icon.Value = icon.Trim();
            Settings.Save();
        }
        // The tick runs even when the icon was unchanged, so the reply always carries fresh stats.
        Tracker.Tick();
        string name;
        if (!prefabs._PrefabLookupMap.TryGetName(prefab, out name!)) name = "?";
        ctx.Reply(L.T("icon.ok", name, guid) + " " + Tracker.LastStats);
    }

    /// <summary>
    /// Lists prefab names that start with "MapIcon", narrowed by a case-insensitive substring
    /// unless the filter is "all", in ordinal order, 15 per page.
    /// </summary>
    [Command("icons", usage: "[filter] [page]", description: "Map icons of the game with their numbers, for .cv icon", adminOnly: true)]
    public void IconList(ChatCommandContext ctx, string filter = "all", int page = 1)
    {
        if (!Ready(ctx, out _, out var prefabs)) return;
        bool all = filter.Equals("all", StringComparison.OrdinalIgnoreCase);
        const int perPage = 15;
        var found = new List<(string Name, int Guid)>();
        var e = prefabs._PrefabGuidToEntityMap.GetEnumerator();
        while (e.MoveNext())
        {
            var kv = e.Current;
            // Prefabs without a lookup name are left out.
            if (!prefabs._PrefabLookupMap.TryGetName(kv.Key, out var n) || string.IsNullOrEmpty(n)) continue;
            if (!n.StartsWith("MapIcon", StringComparison.OrdinalIgnoreCase)) continue;
            if (!all && n.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
            found.Add((n, kv.Key.GuidHash));
        }
        found.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        // В лог целиком, а в чат - страницами.
        foreach (var f in found) Plugin.Info($"CarriageTracker icon: {f.Name} {f.Guid}");
        // Worked example: 31 icons gives (31+14)/15 = 3 pages, and page 5 is clamped to 3, showing
        // only item 30. With none found there is still one page, and it shows no lines.
        int pages = Math.Max(1, (found.Count + perPage - 1) / perPage);
        page = Math.Clamp(page, 1, pages);
        ctx.Reply(L.T("icons.head", found.Count, page, pages));
        for (int i = (page - 1) * perPage; i < found.Count && i < page * perPage; i++)
            ctx.Reply($"{found[i].Name} ({found[i].Guid})");
    }
    #endregion

    #region settings
    [Command("mode", usage: "<direct|proxy>", description: "direct - icon on the caravan itself, proxy - on a separate marker", adminOnly: true)]
    public void Mode(ChatCommandContext ctx, string mode)
    {
        mode = mode.ToLowerInvariant();
        if (mode != "direct" && mode != "proxy")
        {
            ctx.Reply(L.T("mode.bad"));
            return;
        }
        // The mode is saved before the tick, so it stays saved even when the tick then reports the
        // world as not ready.
        Settings.IconMode.Value = mode;
        Settings.Save();
        if (!Tracker.Tick())
        {
            ctx.Reply(L.T("world.notready"));
            return;
        }
        ctx.Reply(Tracker.LastStats);
    }

    [Command("stats", description: "Results of the last check", adminOnly: true)]
    public void Stats(ChatCommandContext ctx)
    {
        ctx.Reply(Tracker.LastStats);
    }

    [Command("refresh", description: "Fast and full caravan search right now", adminOnly: true)]
    public void Refresh(ChatCommandContext ctx)
    {
        // Passing true asks for the full search described for this command, rather than the
        // regular tick.
        if (!Tracker.Tick(true)) { ctx.Reply(L.T("world.notready")); return; }
        ctx.Reply(Tracker.LastStats);
    }

    [Command("lang", usage: "<en|ru>", description: "Your language of the mod's chat messages")]
    public void Lang(ChatCommandContext ctx, string lang)
    {
        // Any language L.Known rejects gets the literal "en | ru" reply and changes nothing.
        lang = lang.Trim().ToLowerInvariant();
        if (!L.Known(lang)) { ctx.Reply("en | ru"); return; }
        // Set reports whether the choice was stored for this platform id. L.Use runs either way,
        // so the confirmation is already in the chosen language, with an extra note when storing
        // failed.
        bool saved = Languages.Set(ctx.Event.User.PlatformId, lang);
        L.Use(lang);
        ctx.Reply(saved ? L.T("lang.ok") : L.T("lang.ok") + " " + L.T("lang.unsaved"));
    }
    #endregion

    #region starting
    [Command("start", usage: "<number from .cv routes>", description: "Start a caravan on a route now", adminOnly: true)]
    public void StartCaravan(ChatCommandContext ctx, int number)
    {
        if (!Ready(ctx, out var em, out var prefabs)) return;
        var all = Routes.All(em, prefabs);
        if (number < 1 || number > all.Count)
        {
            ctx.Reply(L.T("start.bad", number));
            return;
        }
        // Starter.Start returns the whole reply text for the route picked by its routes number.
        ctx.Reply(Starter.Start(em, all[number - 1], ctx.Event.SenderUserEntity));
    }

    [Command("startstatus", shortHand: "ss", description: "How the started caravans are doing", adminOnly: true)]
    public void StartStatus(ChatCommandContext ctx)
    {
        if (!Ready(ctx, out var em, out _)) return;
        foreach (var line in Starter.Status(em))
            ctx.Reply(line);
    }

    [Command("stop", description: "Stop tracking all started caravans and restore normal route settings", adminOnly: true)]
    public void StopAll(ChatCommandContext ctx)
    {
        if (!Ready(ctx, out var em, out _)) return;
        // StopAll returns the count that goes into the reply.
        ctx.Reply(L.T("stop.ok", Starter.StopAll(em)));
    }

    [Command("auto", usage: "[minutes]", description: "Auto-start: no number - status, number - interval in minutes per act, 0 - off", adminOnly: true)]
    public void Auto(ChatCommandContext ctx, int minutes = -1)
    {
        // With no argument, minutes stays -1 and only the status is shown. Zero saves and turns
        // auto-start off without a restart. A positive value saves and restarts the timer.
        if (minutes >= 0)
        {
            Settings.AutoInterval.Value = minutes;
            Settings.Save();
            if (minutes > 0) AutoStart.Restart();
        }
        int interval = Settings.AutoInterval.Value;
        ctx.Reply(SourceText());
        // In game-only mode only the source line is sent.
        if (Settings.GameOnly) return;
        if (interval <= 0)
        {
            ctx.Reply(L.T("auto.off"));
            return;
        }
        ctx.Reply(L.T("auto.status", interval,
            Settings.LeaderScope ? L.T("auto.scope.leader") : L.T("auto.scope.all"),
            Settings.AutoMaxPerAct.Value, Settings.AutoMaxTotal.Value, Starter.AutoCount(0)));
        var lines = new List<string>();
        // One line is built for each act from 1 to 4. Minutes left are rounded up, so 2.1 shows as
        // 3.
        for (int a = 1; a <= 4; a++)
            lines.Add(L.T("auto.actline", L.Act(a), Starter.AutoCount(a),
                Math.Ceiling(AutoStart.MinutesLeft(a))));
        foreach (var chunk in ChatLines.Pack(lines, "; "))
            ctx.Reply(chunk);
        if (AutoStart.LastResults.Count > 0)
            foreach (var chunk in ChatLines.Pack(AutoStart.LastResults.ConvertAll(t => t.ToString()), "; ", L.T("auto.last", "")))
                ctx.Reply(chunk);
    }

    /// <summary>
    /// Appends the auto.modoff note only when the source is mod-only and the auto interval is zero
    /// or less, the case where the mod is set to start caravans but auto-start is off.
    /// </summary>
    static string SourceText()
    {
        return L.T("source.now", Settings.ModOnly ? L.T("source.mod")
            : Settings.GameOnly ? L.T("source.game") : L.T("source.both"))
            + (Settings.ModOnly && Settings.AutoInterval.Value <= 0 ? " " + L.T("auto.modoff") : "");
    }

    [Command("source", usage: "[mod|game|both]", description: "Who starts caravans: only the mod, only the game, or both", adminOnly: true)]
    public void Source(ChatCommandContext ctx, string source = "")
    {
        // Ready is needed even for a plain status query, so an unready world answers
        // "world.notready".
        if (!Ready(ctx, out var em, out var prefabs)) return;
        if (source.Length > 0)
        {
            // Input is mapped to the capitalized values stored in the configuration; anything else
            // gets the literal option list.
            var value = source.Trim().ToLowerInvariant() switch
            {
                "mod" => "Mod", "game" => "Game", "both" => "Both", _ => null
            };
            if (value == null)
            {
                ctx.Reply("mod | game | both");
                return;
            }
            // Через конфиг и сохранение в файл: следующая перезагрузка сервера возьмет это же значение.
            Settings.Source.Value = value;
            Settings.Save();
            Plugin.Info("CarriageTracker: source set to " + value + " by command");
            // AutoStart is restarted unless the source is game-only, and ApplySource then applies
            // the new source to the routes.
            if (value != "Game") AutoStart.Restart();
            Starter.ApplySource(em, prefabs);
        }
        ctx.Reply(SourceText());
    }

    [Command("cleanup", description: "Before removing the mod: stop starts, give routes the game's settings back, remove the mod's icons", adminOnly: true)]
    public void Cleanup(ChatCommandContext ctx)
    {
        if (!Ready(ctx, out var em, out var prefabs)) return;
        // Starter.Cleanup runs before the tick, so the tick already sees the restored routes.
        var done = Starter.Cleanup(em, prefabs);
        Tracker.Tick(); // убрать наши иконки
        Plugin.Info($"CarriageTracker: cleanup by command: stopped {done.Stopped} starts, restored {done.Restored} routes"
            + $" and {done.UnitsFixed} units, icons removed; the mod changes nothing more until the server restarts");
        ctx.Reply(L.T("cleanup.ok", done.Stopped, done.Restored, done.UnitsFixed));
    }

    [Command("autonow", shortHand: "an", description: "Run auto-start right now, ignoring the interval", adminOnly: true)]
    public void AutoNow(ChatCommandContext ctx)
    {
        if (!Ready(ctx, out var em, out var prefabs)) return;
        // force: true runs auto-start without waiting for the interval. Each result is logged and
        // sent as its own reply.
        var results = AutoStart.Run(em, prefabs, force: true);
        if (results.Count == 0)
        {
            ctx.Reply(L.T("auto.nothing"));
            return;
        }
        foreach (var r in results)
        {
            Plugin.Info($"CarriageTracker auto (command): {r.Text}");
            ctx.Reply(r.Text.ToString());
        }
    }
    #endregion
}
