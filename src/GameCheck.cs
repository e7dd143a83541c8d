/*
 * Checks by reflection, once at start, that the game's types still have the fields, enum values
 * and named types the mod reads, and sorts whatever is absent into two lists. The starts list
 * covers what starting caravans needs, and the data list covers what only routes and stop numbers
 * need. A missing start item turns StartsOk off, records the names in Missing and logs an error,
 * while missing data items only warn. TrialMissing runs the same helpers on demand and returns the
 * names instead of logging them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ProjectM;

namespace CarriageTracker;

internal static class GameCheck
{
    /// <summary>
    /// Set before any check runs, so a second call to Ensure returns at once and logs nothing
    /// again.
    /// </summary>
    private static bool _done;

    /// <summary>
    /// Stays true until Ensure finds a start item missing, and nothing shown here sets it back to
    /// true.
    /// </summary>
    public static bool StartsOk { get; private set; } = true;
    /// <summary>
    /// Stays empty unless the start check fails, and then holds the missing names joined by ", ".
    /// </summary>
    public static string Missing { get; private set; } = "";

    // The game fields and types the mod reads, to be checked once at start
    // against the running game, so a game update that renames or removes one
    // is seen at start instead of as vanished icons or caravans or a
    // silently broken feature.
    public static void Ensure()
    {
        if (_done) return;
        _done = true;

        var starts = new List<string>();
        var data = new List<string>();

        // PlayerRange must exist with exactly the float2 type, so a field of another type counts
        // as missing too.
        Field(typeof(UnitCompositionSpawner), "PlayerRange", typeof(Unity.Mathematics.float2), starts);
        // Numeric only asks for a primitive or enum type, so a float or an int both pass.
        foreach (var f in new[] { "RespawnTimeModifier", "MinRespawnTime", "MaxRespawnTime" })
            Field(typeof(UnitCompositionSpawner), f, numeric: true, missing: starts);
        // Only presence is checked here, and any field type is accepted.
        Field(typeof(UnitCompositionSpawner), "RespawnTime", missing: starts);
        TypeByName("DisableWhenNoPlayersInRange", starts);
        TypeByName("DisabledDueToNoPlayersInRange", starts);

        Field(typeof(GlobalPatrolState), "CurrentBusStopIndex", numeric: true, missing: data);
        Field(typeof(GlobalPatrolState), "TargetBusStopIndex", numeric: true, missing: data);
        // Same test as EnumValue: the field must exist, be an enum and define the name
        // WaitingForPath.
        var status = typeof(MovePatrolState).GetField("Status");
        if (status == null || !status.FieldType.IsEnum || !Enum.IsDefined(status.FieldType, "WaitingForPath"))
            data.Add("MovePatrolState.Status.WaitingForPath");
        TypeByName("PatrolBusStopNode", data);

        if (starts.Count > 0)
        {
            StartsOk = false;
            Missing = string.Join(", ", starts);
            Plugin.Error(
                $"CarriageTracker: this game version lacks {Missing}. Starting caravans (by " +
                "command and auto-start) and Source = Mod are turned off, the game spawns " +
                "caravans by itself; tracking, icons and announcements work. Report it with " +
                "the game version.");
        }
        if (data.Count > 0)
            Plugin.Warn(
                $"CarriageTracker: this game version lacks {string.Join(", ", data)}: routes " +
                "left mid-way aren't put back to their first stop, and stop numbers may be unknown.");
        // The success line is printed only when both lists are empty.
        if (starts.Count == 0 && data.Count == 0)
            Plugin.Info("CarriageTracker: game check passed, every game field and type the mod uses is there");
    }

    // What of a NEW caravan's use the game lacks, so that trying it can say
    // exactly what is needed instead of failing with nothing: a boss needs
    // the game's VBlood flag and unit stats type, a stop the saved-routes
    // fields.
    public static List<string> TrialMissing(bool boss, bool stops)
    {
        // A fresh list on every call, so an empty result means everything the requested use needs
        // is there.
        var missing = new List<string>();

        Field(typeof(UnitCompositionSpawner), "PositionSource", typeof(Unity.Entities.Entity), missing);
        EnumValue(typeof(UnitCompositionSpawner), "SpawnerState", "WaitingForSpawn", missing);
        Field(typeof(GlobalPatrolState), "PathRequestEntity", typeof(Unity.Entities.Entity), missing);

        if (boss)
        {
            Field(typeof(UnitCompositionGroupUnitEntry), "Unit", typeof(Stunlock.Core.PrefabGUID), missing);
            Field(typeof(UnitCompositionGroupUnitEntry), "IsVBloodUnit", typeof(bool), missing);
            // Any enum type is accepted for the stats type, and only a missing or non-enum field
            // is reported.
            var statsType = typeof(UnitCompositionGroupUnitEntry).GetField("UnitBaseStatsType");
            if (statsType == null || !statsType.FieldType.IsEnum)
                missing.Add("UnitCompositionGroupUnitEntry.UnitBaseStatsType");
        }
        if (stops)
        {
            foreach (var f in new[] { "StartBusStopIndex", "CurrentBusStopIndex", "TargetBusStopIndex" })
                Field(typeof(GlobalPatrolState), f, numeric: true, missing: missing);
            EnumValue(typeof(MovePatrolState), "Status", "WaitingForPath", missing);
            TypeByName("PatrolBusStopNode", missing);
        }
        return missing;
    }

    /// <summary>
    /// Adds "Type.Field.Value" when the field is absent, is not an enum, or its enum has no value
    /// with that exact name, since Enum.IsDefined matches a string name case-sensitively.
    /// </summary>
    private static void EnumValue(Type type, string name, string value, List<string> missing)
    {
        var f = type.GetField(name);
        if (f == null || !f.FieldType.IsEnum || !Enum.IsDefined(f.FieldType, value))
            missing.Add($"{type.Name}.{name}.{value}");
    }

    private static void Field(Type type, string name, Type? expected = null, List<string>? missing = null,
        bool numeric = false)
    {
        // Type.GetField(string) finds only public fields, so a member turned into a property or
        // made non-public is reported as missing.
        var f = type.GetField(name);
        // With expected float2 and a field of type float3, ok is false, and with numeric set a
        // struct field fails as well.
        var ok = f != null && (expected == null || f.FieldType == expected) &&
                 (!numeric || f.FieldType.IsPrimitive || f.FieldType.IsEnum);
        // Nothing is recorded when missing is null, so a caller can run the check without keeping
        // the name.
        if (!ok) missing?.Add($"{type.Name}.{name}");
    }

    private static void TypeByName(string name, List<string> missing)
    {
        // A type counts as present only when GameTypes.Find returns non-null.
        if (GameTypes.Find(name) == null) missing.Add(name);
    }
}
