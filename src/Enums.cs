/*
 * Named states and choices shared across the mod. Each member's number is written out, so
 * reordering the members does not change their values.
 */
namespace CarriageTracker;

public enum DoomStep
{
	Wait = 0,
	Retry = 1,
	GiveUp = 2,
}

/// <summary>
/// `Memory.Why` prints these names in lower case, so renaming a member changes the log text.
/// </summary>
public enum DropWhy
{
	None = 0,
	Gone = 1,
	Unwanted = 2,
	Kind = 3,
	Moved = 4,
	Duplicate = 5,
	Orphan = 6,
}

public enum EmptyActUse
{
	Higher = 0,
	Lower = 1,
	Both = 2,
}

public enum GoneReason
{
	Looted = 0,
	ContainerRemoved = 1,
	ReachedEnd = 2,
	CartDestroyed = 3,
	AtLastStop = 4,
	LeftWithoutAnimal = 5,
	Parked = 6,
}

public enum IconAct
{
	Ignore = 0,
	Keep = 1,
	Drop = 2,
}

public enum IconKind
{
	Other = 0,
	Current = 1,
	Earlier = 2,
	Preset = 3,
}

public enum Kind
{
	None = 0,
	Container = 1,
	Cart = 2,
	Horse = 3,
}

public enum PickGroup
{
	AtStart = 0,
	AtEnd = 1,
	Midway = 2,
}

public enum PlayerActBy
{
	VBlood = 0,
	Level = 1,
	Highest = 2,
}

public enum RouteState
{
	Running = 0,
	Failed = 1,
	OnRoad = 2,
	CartLost = 3,
	FrozenLeftover = 4,
	LoopLeftover = 5,
	AtEnd = 6,
	Empty = 7,
}

public enum RunEnd
{
	None = 0,
	NoSpawn = 1,
	Done = 2,
	StuckAtEnd = 3,
	Timeout = 4,
	LoopCartLost = 5,
}

public enum RunPhase
{
	Armed = 0,
	Waking = 1,
}

public enum Spawner
{
	None = 0,
	Gone = 1,
	Caravan = 2,
	Other = 3,
}

public enum WakeStep
{
	Wait = 0,
	Arm = 1,
	GiveUp = 2,
}
