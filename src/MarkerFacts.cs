namespace CarriageTracker;

/// <summary>
/// What a placed marker looks like: who made it, what spawned it, and whether
/// it is one of ours. Only facts, no decisions.
/// </summary>
public record MarkerFacts(bool MadeHere, bool OneOfOurs, Spawner Spawner, bool Wanted,
    bool CurrentKind, bool Moved, bool Covered);
