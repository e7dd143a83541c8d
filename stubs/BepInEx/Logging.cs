// Stand-in for BepInEx's logging (BepInEx.Logging): log sources hand each line to every listener
// whose filter takes its level.
using System.Collections;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    None = 0,
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Message = 8,
    Info = 16,
    Debug = 32,
    All = 63,
}

public interface ILogSource : IDisposable
{
    string SourceName { get; }
}

public interface ILogListener : IDisposable
{
    LogLevel LogLevelFilter { get; }
    void LogEvent(object sender, LogEventArgs eventArgs);
}

public class LogEventArgs : EventArgs
{
    public LogEventArgs(object data, LogLevel level, ILogSource source)
    {
        Data = data;
        Level = level;
        Source = source;
    }

    public object Data { get; }
    public LogLevel Level { get; }
    public ILogSource Source { get; }
}

public class ManualLogSource : ILogSource
{
    public ManualLogSource(string sourceName) { SourceName = sourceName; }

    public string SourceName { get; }

    public void Log(LogLevel level, object data) => Logger.Send(this, new LogEventArgs(data, level, this));

    public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);

    public void Dispose() => Logger.Sources.Remove(this);
}

public static class Logger
{
    private static readonly LockedCollection<ILogListener> _listeners = new();

    public static ICollection<ILogListener> Listeners => _listeners;
    public static ICollection<ILogSource> Sources { get; } = new LockedCollection<ILogSource>();

    public static ManualLogSource CreateLogSource(string sourceName)
    {
        var source = new ManualLogSource(sourceName);
        Sources.Add(source);
        return source;
    }

    // Goes over a copy, so a listener may be added or removed while lines are being logged.
    internal static void Send(object sender, LogEventArgs e)
    {
        foreach (var listener in _listeners.ToArray())
            if ((listener.LogLevelFilter & e.Level) != 0) listener.LogEvent(sender, e);
    }

    // A list whose every call takes its lock, as any thread may log or add a listener.
    private sealed class LockedCollection<T> : ICollection<T>
    {
        private readonly List<T> _items = new();

        public int Count { get { lock (_items) return _items.Count; } }
        public bool IsReadOnly => false;

        public void Add(T item) { lock (_items) _items.Add(item); }
        public bool Remove(T item) { lock (_items) return _items.Remove(item); }
        public void Clear() { lock (_items) _items.Clear(); }
        public bool Contains(T item) { lock (_items) return _items.Contains(item); }
        public void CopyTo(T[] array, int index) { lock (_items) _items.CopyTo(array, index); }
        public T[] ToArray() { lock (_items) return _items.ToArray(); }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)ToArray()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

/// <summary>The host adds this to Logger.Listeners to see the log on its console.</summary>
public class ConsoleLogListener : ILogListener
{
    /// <summary>
    /// This stub uses a fixed filter, whereas BepInEx reads the console's levels from its own
    /// configuration, whose default likewise leaves out Debug.
    /// </summary>
    public LogLevel LogLevelFilter => LogLevel.All & ~LogLevel.Debug;

    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        Console.Out.WriteLine($"[{eventArgs.Level,-7}:{eventArgs.Source?.SourceName,10}] {eventArgs.Data}");
        Console.Out.Flush();
    }

    public void Dispose() { }
}
