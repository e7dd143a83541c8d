namespace CarriageTracker;

/// <summary>
/// Only facts, no decisions. IconLogic decides what the facts add up to.
/// </summary>
public record IconFacts(IconKind Kind, bool TargetExists, bool TargetIsCaravan, bool OnMarker, bool Wanted, bool Covered);
