namespace CarriageTracker;

/// <summary>
/// Where a step through a list of N items stands, and which item it falls on next.
/// Item 0 is the first one and Index is the next item to be used — not the one already
/// used — so one stored number answers every place a key can be pressed.
/// </summary>
public sealed record Progress(int Index, int Start, int Count, bool Loop = false)
{
    /// <summary>The first item.</summary>
    public bool AtStart => Index == Start;

    /// <summary>The last item. No end on a loop, and a number with no list behind it has no last one either.</summary>
    public bool AtLast => !Loop && Count > 0 && Index == Count - 1;

    /// <summary>The next item as a person counts it: the first one is 1.</summary>
    public int Number => Index + 1;

    /// <summary>Items left after the next one.</summary>
    public int Left => Loop || Count <= 0 ? 0 : Math.Max(0, Count - 1 - Index);

    /// <summary>The list as it is read back: 4/5, or 4/? with no known length, and " loop" added on a loop.</summary>
    public string Log => $"{(Count > 0 ? $"{Number}/{Count}" : $"{Number}/?")}{(Loop ? " loop" : "")}";
}
