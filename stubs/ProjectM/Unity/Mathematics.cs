// Stand-in for Unity's Mathematics package (Unity.Mathematics): the vector and matrix types the
// game's components hold, with the little arithmetic the stand-in world needs.
namespace Unity.Mathematics;

public struct float2
{
    public float x, y;
    public float2(float x, float y) { this.x = x; this.y = y; }
    public override string ToString() => $"float2({x}, {y})";
}

public struct float3
{
    public float x, y, z;
    public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static float3 zero => default;
    public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static float3 operator -(float3 a, float3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static float3 operator *(float3 a, float s) => new(a.x * s, a.y * s, a.z * s);
    /// <summary>
    /// Prints the plain numbers, where Unity.Mathematics writes each with an f suffix, as
    /// float3(1f, 2f, 3f).
    /// </summary>
    public override string ToString() => $"float3({x}, {y}, {z})";
}

public struct float4
{
    public float x, y, z, w;
    public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
}

public struct float4x4
{
    public float4 c0, c1, c2, c3;

    public static float4x4 Translate(float3 v) => new()
    {
        c0 = new float4(1, 0, 0, 0),
        c1 = new float4(0, 1, 0, 0),
        c2 = new float4(0, 0, 1, 0),
        c3 = new float4(v.x, v.y, v.z, 1),
    };
}

public static class math
{
    public static float distance(float2 a, float2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    public static float distance(float3 a, float3 b) => length(a - b);
    public static float length(float3 v) => MathF.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
}
