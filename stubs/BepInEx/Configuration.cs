// Stand-in for BepInEx's configuration files (BepInEx.Configuration): settings bound by section and key,
// kept in a plain-text .cfg file that is read on load and Reload and written on Save.
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly BepInPluginAttribute _owner;
    private readonly OrderedDictionary<(string Section, string Key), IConfigEntry> _entries = new();
    // Values read from the file for keys nobody has bound yet; Bind takes them, Save writes them back.
    private readonly OrderedDictionary<(string Section, string Key), string> _unbound = new();

    public ConfigFile(string configPath, bool saveOnInit, BepInPluginAttribute ownerMetadata = null)
    {
        ConfigFilePath = configPath;
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    /// <summary>
    /// Section and key are not checked for characters the file format can't hold, where BepInEx
    /// throws an ArgumentException.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        => Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        if (_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
        var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
        if (_unbound.Remove((section, key), out var text)) entry.SetText(text);
        _entries.Add((section, key), entry);
        Changed();
        return entry;
    }

    public void Reload()
    {
        _unbound.Clear();
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            if (_entries.TryGetValue((section, key), out var entry)) entry.SetText(value);
            else _unbound[(section, key)] = value;
        }
    }

    public void Save()
    {
        var text = new StringBuilder();
        text.AppendLine(_owner == null
            ? "# Settings file"
            : $"# Settings of {_owner.Name} {_owner.Version} ({_owner.GUID})");
        // Sections in the order first bound, then those only the file had.
        var sections = _entries.Keys.Select(k => k.Section).Concat(_unbound.Keys.Select(k => k.Section)).Distinct();
        foreach (var section in sections)
        {
            text.AppendLine().AppendLine($"[{section}]");
            foreach (var entry in _entries.Values.Where(e => e.Section == section))
            {
                text.AppendLine();
                entry.Write(text);
            }
            foreach (var (key, value) in _unbound.Where(u => u.Key.Section == section))
                text.AppendLine().AppendLine($"{key.Key} = {value}");
        }
        var folder = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
        Directory.CreateDirectory(folder);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal void Changed()
    {
        if (SaveOnConfigSet) Save();
    }
}

// Lets ConfigFile keep entries of every type in one list.
internal interface IConfigEntry
{
    string Section { get; }
    void SetText(string text);
    void Write(StringBuilder text);
}

public sealed class ConfigEntry<T> : IConfigEntry
{
    private readonly ConfigFile _file;
    private T _value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
    {
        _file = file;
        Section = section;
        Key = key;
        DefaultValue = defaultValue;
        Description = description;
        _value = Clamp(defaultValue);
    }

    public string Section { get; }
    public string Key { get; }
    public T DefaultValue { get; }
    public ConfigDescription Description { get; }

    public T Value
    {
        get => _value;
        // This stub saves on every set, even when the clamped value equals the current one,
        // whereas BepInEx returns early when nothing changed.
        set
        {
            _value = Clamp(value);
            _file.Changed();
        }
    }

    private T Clamp(T value)
    {
        var acceptable = Description?.AcceptableValues;
        return acceptable == null ? value : (T)acceptable.Clamp(value);
    }

    // Sets the value from the file's text without saving; text that doesn't parse gives the default.
    void IConfigEntry.SetText(string text) => SetText(text);

    /// <summary>
    /// In BepInEx, text that fails to parse is logged as a warning and ignored, so the entry keeps
    /// its current value rather than the default.
    /// </summary>
    internal void SetText(string text)
    {
        text = text.Trim();
        T value;
        try
        {
            if (typeof(T) == typeof(string)) value = (T)(object)text;
            else if (typeof(T) == typeof(bool)) value = (T)(object)bool.Parse(text);
            else value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            value = DefaultValue;
        }
        _value = Clamp(value);
    }

    void IConfigEntry.Write(StringBuilder text)
    {
        if (!string.IsNullOrEmpty(Description?.Description))
            foreach (var line in Description.Description.Split('\n'))
                text.AppendLine("## " + line.TrimEnd('\r'));
        text.AppendLine("# Setting type: " + typeof(T).Name);
        text.AppendLine("# Default value: " + ToText(DefaultValue));
        if (Description?.AcceptableValues != null)
            text.AppendLine(Description.AcceptableValues.ToDescriptionString());
        text.AppendLine($"{Key} = {ToText(_value)}");
    }

    internal static string ToText(object value) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        IConvertible c => c.ToString(CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);

    /// <summary>The "# Acceptable ..." line written above the entry in the file.</summary>
    public abstract string ToDescriptionString();
}

public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    private readonly T[] _values;

    /// <summary>
    /// This stub does not reject an empty list as BepInEx does with an ArgumentException, so with
    /// one Clamp always indexes past the end and throws.
    /// </summary>
    public AcceptableValueList(params T[] acceptableValues) { _values = acceptableValues; }

    // A value not in the list becomes the first one.
    public override object Clamp(object value)
        => value is T t && _values.Any(v => v.Equals(t)) ? t : _values[0];

    public override string ToDescriptionString()
        => "# Acceptable values: " + string.Join(", ", _values.Select(v => ConfigEntry<T>.ToText(v)));
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    private readonly T _min;
    private readonly T _max;

    /// <summary>
    /// This stub does not reject min above max as BepInEx does. With min above max, Clamp returns
    /// min for values below it and max for all others.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue)
    {
        _min = minValue;
        _max = maxValue;
    }

    public override object Clamp(object value)
    {
        var t = (T)value;
        if (_min.CompareTo(t) > 0) return _min;
        if (_max.CompareTo(t) < 0) return _max;
        return t;
    }

    public override string ToDescriptionString()
        => $"# Acceptable value range: From {ConfigEntry<T>.ToText(_min)} to {ConfigEntry<T>.ToText(_max)}";
}
