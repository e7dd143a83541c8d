namespace CarriageTracker;

/// <summary>
/// A sentence that is put together when it is read rather than when it is created.
/// </summary>
internal sealed class LateText
{
    /// <summary>
    /// Called on every ToString, so the text follows the language in use when it is read, not when
    /// it was made.
    /// </summary>
    private readonly Func<string> _make;

    public LateText(Func<string> make) => _make = make;

    /// <summary>A sentence that already exists.</summary>
    public static LateText Of(string done) => new(() => done);

    /// <summary>The finished sentence, assembled now.</summary>
    public override string ToString() => _make();
}
