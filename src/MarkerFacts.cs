namespace CarriageTracker;

/// <summary>
/// What a placed marker looks like: which template it was stamped from, and weather
/// it is one of ours. Only facts, no decisions.
/// </summary>
public record MarkerFacts(bool MadeHere, bool OneOfOurs, Spawner Spawner, bool Wanted,
    bool CurrentKind, bool Moved, bool Covered);
