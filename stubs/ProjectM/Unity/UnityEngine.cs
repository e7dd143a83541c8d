// Stand-in for UnityEngine: behaviours whose Update the engine calls once a frame, Object.Destroy
// to stop one, and the profiler and collector readings, answered from the .NET runtime.
namespace UnityEngine
{
    public class Object
    {
        public static void Destroy(Object obj)
        {
            if (obj is MonoBehaviour b) MonoBehaviour.Live.Remove(b);
        }
    }

    public class Component : Object { }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new();

        public MonoBehaviour(IntPtr pointer) { }

        /// <summary>Makes a behaviour of the type; from the next frame on its Update runs.</summary>
        public static T Create<T>() where T : MonoBehaviour
        {
            var b = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            Live.Add(b);
            return b;
        }

        /// <summary>One frame of the player loop: every live behaviour's Update, as Unity calls it by name.</summary>
        public static void UpdateAll()
        {
            foreach (var b in Live.ToArray())
                b.GetType().GetMethod("Update", Type.EmptyTypes)?.Invoke(b, null);
        }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().TotalCommittedBytes;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode
        {
            Disabled,
            Enabled,
            Manual,
        }

        public static Mode GCMode =>
            System.Runtime.GCSettings.LatencyMode == System.Runtime.GCLatencyMode.NoGCRegion ? Mode.Disabled : Mode.Enabled;
    }
}
