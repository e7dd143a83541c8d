using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit.Sdk;

namespace CarriageTracker.Tests;

/// <summary>
/// The console server as a user runs it: a game folder of its own, settings written before the
/// start, typed lines in and its output read back.
/// </summary>
sealed class ServerRun : IDisposable
{
    readonly Process _process;
    readonly List<string> _lines = new();
    int _next;

    public string Folder { get; }
    public string Config => Path.Combine(Folder, "BepInEx", "config");

    /// <summary>Starts the server; unless told not to, waits for the plug-in's first check of the map.</summary>
    public ServerRun(string settings = "", Action<string> prepare = null, bool waitForFirstCheck = true)
    {
        Folder = Path.Combine(Path.GetTempPath(), "carriagetracker-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Config);
        if (settings.Length > 0) File.WriteAllText(Path.Combine(Config, "CarriageTracker.cfg"), settings);
        prepare?.Invoke(Folder);
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Server.dll"));
        start.ArgumentList.Add(Folder);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => Add(e.Data);
        _process.ErrorDataReceived += (_, e) => Add(e.Data);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        if (waitForFirstCheck) WaitFor("CarriageTracker: game check passed");
    }

    void Add(string line)
    {
        if (line == null) return;
        lock (_lines)
        {
            _lines.Add(line);
            Monitor.PulseAll(_lines);
        }
    }

    public void Send(params string[] lines)
    {
        foreach (var line in lines) _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    /// <summary>The next line that matches, after the lines earlier waits went past.</summary>
    public string WaitFor(string pattern, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        lock (_lines)
        {
            while (true)
            {
                for (; _next < _lines.Count; _next++)
                    if (Regex.IsMatch(_lines[_next], pattern)) return _lines[_next++];
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || _process.HasExited && !Monitor.Wait(_lines, 200))
                    throw new XunitException($"no line matching {pattern} in {seconds} s; the output:\n" + string.Join("\n", _lines.TakeLast(60)));
                Monitor.Wait(_lines, left);
            }
        }
    }

    /// <summary>Sends a line and waits for the line it brings.</summary>
    public string Ask(string line, string pattern, int seconds = 20)
    {
        Send(line);
        return WaitFor(pattern, seconds);
    }

    /// <summary>Where the reading stands: just after the line the last wait matched.</summary>
    public int Mark()
    {
        lock (_lines) return _next;
    }

    public List<string> Since(int mark)
    {
        lock (_lines) return _lines.Skip(mark).ToList();
    }

    public bool Exited(int seconds) => _process.WaitForExit(seconds * 1000);

    public void Dispose()
    {
        try
        {
            if (!_process.HasExited) Send("quit");
            if (!_process.WaitForExit(10000)) _process.Kill(true);
        }
        catch (Exception)
        {
            // The process is gone already.
        }
        try { Directory.Delete(Folder, true); }
        catch (IOException) { }
    }
}
