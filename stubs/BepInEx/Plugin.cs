// Stand-in for BepInEx's plug-in loading (BepInEx, BepInEx.Unity.IL2CPP): the plug-in attributes, the
// plug-in base class and the list of loaded plug-ins, which the host fills.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPluginAttribute : Attribute
    {
        public BepInPluginAttribute(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcessAttribute : Attribute
    {
        public BepInProcessAttribute(string processName) { ProcessName = processName; }

        public string ProcessName { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependencyAttribute : Attribute
    {
        public BepInDependencyAttribute(string dependencyGUID) { DependencyGUID = dependencyGUID; }

        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPluginAttribute Metadata { get; set; }
        public object Instance { get; set; }
        public string Location { get; set; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        // Paths.SetGameRoot must have run before a plug-in is made, since the config file lives there.
        protected BasePlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPluginAttribute>();
            Log = Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;

        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour => UnityEngine.MonoBehaviour.Create<T>();
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        /// <summary>Loaded plug-ins by GUID; the host adds each one it loads.</summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    // The mod imports this namespace but uses nothing from it; the class only makes the namespace exist.
    public static class MonoBehaviourExtensions { }
}
