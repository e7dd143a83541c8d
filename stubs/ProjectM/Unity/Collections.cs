// Stand-in for Unity's Collections package (Unity.Collections): the allocator names, a native array
// over a managed one, and the fixed-size strings the game keeps in its components.
using System.Collections;

namespace Unity.Collections;

public enum Allocator
{
    Invalid,
    None,
    Temp,
    TempJob,
    Persistent,
}

public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
{
    readonly T[] _items;

    public NativeArray(T[] items) => _items = items;

    public int Length => _items.Length;
    public T this[int index] => _items[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose() { }
}

public struct FixedString64Bytes
{
    readonly string _value;
    public FixedString64Bytes(string value) => _value = value;
    public static implicit operator FixedString64Bytes(string value) => new(value);
    public override string ToString() => _value ?? "";
}

public struct FixedString512Bytes
{
    readonly string _value;
    public FixedString512Bytes(string value) => _value = value;
    public override string ToString() => _value ?? "";
}
