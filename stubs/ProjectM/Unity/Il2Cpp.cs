// Stand-in for Il2CppInterop and the Il2Cpp base library: a type handle that maps back to its .NET
// type, and the collector calls, answered from the .NET runtime.
namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
        public static Il2CppSystem.Type From(System.Type type) => new(type);
    }
}

namespace Il2CppSystem
{
    public class Type
    {
        public readonly System.Type SystemType;
        public Type(System.Type type) => SystemType = type;
    }

    public static class GC
    {
        public static long GetTotalMemory(bool forceFullCollection) => System.GC.GetTotalMemory(forceFullCollection);
        public static int CollectionCount(int generation) => System.GC.CollectionCount(generation);
        public static void Collect() => System.GC.Collect();
    }
}
