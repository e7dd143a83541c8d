/*
 * Lets each kind of per-world record be fetched lazily and dropped all together. `Reset` raises a
 * shared generation number. Each slot compares its stored generation on its next read and replaces
 * its record with a new one.
 */
namespace CarriageTracker;

/// <summary>
/// Everything the mod keeps that no longer matches the game once a new world run begins.
/// Every such store is made and kept through this, and `Reset()` puts them all back at once.
/// </summary>
static class WorldState
{
	// Starts at one rather than nought, so a slot's first read always builds a fresh record.
	static int _generation = 1;

	/// <summary>
	/// The one current instance of a `WorldState` record kind. The slot's generation is checked
	/// and the record rebuilt in the same call, so no caller can see a record that is not current.
	/// </summary>
	static class Slot<T> where T : class, new()
	{
		static T _value;
		static int _of;

		public static T Get(int generation)
		{
			// The old record is replaced, not cleared, so a reference a caller kept from before
			// `Reset` still points at the old record.
			if (_of != generation || _value == null) { _value = new T(); _of = generation; }
			return _value;
		}
	}

	/// <summary>Declare the record: `static T Get() => WorldState.Of&lt;T&gt;()`.</summary>
	public static T Of<T>() where T : class, new() => Slot<T>.Get(_generation);

	/// <summary>
	/// Hands everything over to the next instances and resets the queries.
	/// </summary>
	public static void Reset()
	{
		_generation++;
		Queries.Reset();
	}
}
