/*
 * Keeps one map icon per tracked caravan. Each Sync pass scans every entity with
 * MapIconTargetEntity and PrefabGUID and sorts it by prefab guid into the current icon, an older
 * one of ours, a preset or another icon. IconLogic then decides whether each icon is kept or
 * dropped, and the dropped ones are killed through Doomed after the scan. The configured icon
 * prefab is then instantiated for every caravan still without a kept icon, and both kept and new
 * icons are made global when that setting is on. The static counters hold the running totals and
 * the last pass's figures for the log and for commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace CarriageTracker;

// The map icons, which are a separate entity each (by MapIconTargetEntity).
internal static class Icons
{
    // Icons made and dropped, a running account for the log.
    internal static long Made;
    /// <summary>
    /// Total icons killed over the run, while DroppedBy splits the same drops by reason.
    /// </summary>
    internal static long Dropped;
    internal static readonly Dictionary<DropWhy, long> DroppedBy = new();

    // Counting a dropped icon under its reason, for the state printed on a
    // command.
    internal static void Count(Dictionary<DropWhy, long> by, DropWhy why)
        => by[why] = by.TryGetValue(why, out var n) ? n + 1 : 1;

    /// <summary>
    /// Guid whose prefab lookup last failed, so the warning prints once per missing guid. It is
    /// reset to null when the lookup succeeds, so a later failure warns again.
    /// </summary>
    private static int? _missingIcon;
    /// <summary>
    /// Icons standing after the last full pass: kept plus made.
    /// </summary>
    internal static int Live;
    internal static int InWorld;

    // The icon kinds the mod uses right now, gathered once for one pass, so
    // the pass does not read the config for every entity.
    internal static (int Target, HashSet<int> Own, HashSet<int> Every) Kinds()
    {
        var target = Settings.IconGuid;
        var own = Ours();
        // The current icon is taken out, so Own holds only old ones: with Icon 5 and OldIcons "5,
        // 7", Own is {7}.
        own.Remove(target);
        return (target, own, new HashSet<int>(Settings.IconPresets.Values));
    }

    internal static IconKind KindOf(int guid, (int Target, HashSet<int> Own, HashSet<int> Every) k)
        => IconLogic.KindOf(guid, k.Target, k.Own, k.Every);

    // Our icons: the current one and the old ones recorded in the config.
    // (Known presets are not "old" of anything, they are availability, not history.)
    public static HashSet<int> Ours()
    {
        var set = new HashSet<int> { Settings.IconGuid };
        // Entries that are not integers are skipped silently and duplicates collapse: "12, x, 34"
        // gives {current, 12, 34}.
        foreach (var s in Settings.OldIcons.Value
                     .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (int.TryParse(s, out var n)) set.Add(n);
        return set;
    }

    // Putting an icon on everyone's map: no reveal needed, and shown always to allies and
    // enemies alike. Returns whether the icon was changed.
    internal static bool MakeGlobal(EntityManager em, Entity icon)
    {
        if (!Settings.GlobalIcons.Value || !Caravans.Has<MapIconData>(em, icon)) return false;

        var d = em.GetComponentData<MapIconData>(icon);
        // An icon that is already global is not written, so the caller's count covers only changed
        // icons.
        if (!d.RequiresReveal && d.AllySetting == MapIconShowSettings.Always &&
            d.EnemySetting == MapIconShowSettings.Always) return false;

        // Requiring reveal means hidden until explored or detected, so that setting is taken
        // off: the option is to put icons on everyone's map, not to show them as explored.
        d.RequiresReveal = false;
        d.AllySetting = MapIconShowSettings.Always;
        d.EnemySetting = MapIconShowSettings.Always;
        em.SetComponentData(icon, d);
        return true;
    }

    // Taking off whatever limits an entity to one player or to certain players: the bitmask
    // of players it is synced to, the buffer of users it is synced to, and the tag marking
    // it as synced to users only.
    internal static void Unrestrict(EntityManager em, Entity e)
    {
        if (Caravans.Has<SyncToUserBitMask>(em, e)) em.RemoveComponent<SyncToUserBitMask>(e);
        // The buffer is cleared rather than removed, so the entity keeps an empty
        // SyncToUserBuffer.
        if (em.HasBuffer<SyncToUserBuffer>(e)) em.GetBuffer<SyncToUserBuffer>(e).Clear();
        if (Caravans.Has<OnlySyncToUsersTag>(em, e)) em.RemoveComponent<OnlySyncToUsersTag>(e);
    }

    // One icon per caravan, pointing the game's icon prefab at it. Returns how many icons it made,
    // how many of ours it dropped, and how many it made global.
    public static (int Made, int Pruned, int Global) Sync(EntityManager em,
        PrefabCollectionSystem prefabs, List<Caravans.Caravan> caravans)
    {
        var (iconGuid, own, all) = Kinds();

        var wanted = new Dictionary<(int Index, int Version), Entity>();
        // Keyed by Index and Version because an entity index can be reused after destruction, and
        // Version tells the old and new entity apart. Caravans sharing a target collapse into one
        // entry.
        foreach (var c in caravans) wanted[(c.Target.Index, c.Target.Version)] = c.Target;

        // The caravans which already have an icon kept this pass.
        var keep = new HashSet<(int Index, int Version)>();
        // Icons to drop are gathered and killed only after the scan ends, and pruned is simply the
        // length of this list.
        var drop = new List<(Entity E, DropWhy Why)>();
        var now = DateTime.UtcNow;

        Doomed.Prune(em, prefabs, now);

        var made = 0;
        var pruned = 0;
        var global = 0;
        var inWorld = 0;
        var icons = Queries.Get(em, "MapIconTargetEntity+PrefabGUID", false,
            ComponentType.ReadOnly<MapIconTargetEntity>(), ComponentType.ReadOnly<PrefabGUID>());
        using (var entities = icons.ToEntityArray(Allocator.Temp))
        {
            foreach (var icon in entities)
            {
                // Icons already marked dying are neither kept nor dropped again, and they are not
                // counted in InWorld.
                if (Doomed.IsDying(icon)) continue;
                var guid = em.GetComponentData<PrefabGUID>(icon);
                var kind = KindOf(guid.GuidHash, (iconGuid, own, all));
                // Icons that are neither ours nor a preset are never touched.
                if (kind == IconKind.Other) continue;

                var map = em.GetComponentData<MapIconTargetEntity>(icon);
                var target = map.TargetEntity.GetEntityOnServer();
                var alive = em.Exists(target);
                var caravan = alive && Caravans.IsCaravanEntity(em, prefabs, target);
                var onEntity = !alive && Caravans.Has<Attach>(em, icon);
                // Counted in the world are icons on a live caravan and icons whose target is gone
                // and which have no Attach. A live target that is not a caravan is not counted.
                if (caravan || !alive && !onEntity) inWorld++;

                var key = (target.Index, target.Version);
                var (act, why) = IconLogic.ForIcon(new IconFacts(kind, alive, caravan, onEntity,
                    caravan && wanted.ContainsKey(key), keep.Contains(key)));

                // Adding the key here lets a later icon for the same caravan see that one is
                // already kept.
                if (act == IconAct.Keep) { keep.Add(key); if (MakeGlobal(em, icon)) global++; }
                else if (act != IconAct.Ignore) drop.Add((icon, why));
            }
        }

        foreach (var (icon, why) in drop) { Doomed.Kill(em, icon, now); Count(DroppedBy, why); }
        pruned = drop.Count;
        Dropped += pruned;
        // Set here as well, so InWorld is right even when the prefab lookup below fails. For
        // example, 10 counted minus 3 dropped gives 7.
        InWorld = inWorld - pruned;

        if (!prefabs._PrefabGuidToEntityMap.TryGetValue(new PrefabGUID(iconGuid), out var prefab))
        {
            // Logged once when it goes missing rather than per sync (per spawn, which can be
            // every few seconds).
            if (_missingIcon != iconGuid)
                Plugin.Warn($"CarriageTracker: icon prefab {iconGuid} not found, no icons created (Icon in the config)");
            _missingIcon = iconGuid;
            // On this path no icons are made and Live keeps its previous value.
            return (0, pruned, global);
        }
        _missingIcon = null;
        foreach (var (key, caravan) in wanted)
        {
            // Caravans that already have a kept icon get no new one.
            if (keep.Contains(key)) continue;
            var icon = em.Instantiate(prefab);
            // The prefab may lack MapIconTargetEntity, so it is added before being set.
            if (!Caravans.Has<MapIconTargetEntity>(em, icon)) em.AddComponent<MapIconTargetEntity>(icon);
            em.SetComponentData(icon, new MapIconTargetEntity { TargetEntity = caravan, TargetNetworkId = em.GetComponentData<NetworkId>(caravan) });
            // Whatever per-player limit the prefab brings is taken off.
            Unrestrict(em, icon);
            if (MakeGlobal(em, icon)) global++;
            made++;
            Made++;
        }
        Live = keep.Count + made;
        // New icons are added on top: 10 counted, 3 dropped and 2 made gives 9.
        InWorld = inWorld - pruned + made;
        return (made, pruned, global);
    }
}
