namespace CarriageTracker; // Stop-point cells: 160-metre grid.

public static class StopLogic
{
  // The world is tiled in cells of 160 metres, counted from -3200 on both axes.
  public const float CellSize = 160f;
  public const float Origin = -3200f;

  /// <summary>
  /// Chunk (20, 20) maps to (0, 0). Chunk (0, 0) maps to (-3200, -3200).
  /// </summary>
  public static (float X, float Z) Cell(int chunkX, int chunkZ)
    => (Origin + chunkX * CellSize, Origin + chunkZ * CellSize);

  /// <summary>Whether the point is inside the cell this stop point was read from.</summary>
  public static bool InCell(int chunkX, int chunkZ, float x, float z)
  {
    var (cx, cz) = Cell(chunkX, chunkZ);
    // Both edges are inclusive, so a point on a shared border is inside both cells.
    return x >= cx && x <= cx + CellSize && z >= cz && z <= cz + CellSize;
  }

  /// <summary>For each (start, count) group, the first slot that is not an animal.</summary>
  public static System.Collections.Generic.List<int> GuardSlots(System.Collections.Generic.IReadOnlyList<(int, int)> groups, System.Collections.Generic.IReadOnlyList<bool> isAnimal)
  {
    var slots = new System.Collections.Generic.List<int>();
    foreach (var (start, count) in groups)
    {
      // Empty or out-of-range groups are skipped, and an all-animal group adds nothing, so the
      // result can be shorter than groups.
      if (start < 0 || count <= 0 || start + count > isAnimal.Count)
        continue;
      for (int i = start; i < start + count; i++)
        if (!isAnimal[i]) { slots.Add(i); break; }
    }
    return slots;
  }
}
