// Stand-in for BepInEx 5's configuration: .cfg files that are really read and written, entries
// bound from them, and change events. Written from what src/ calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration;

public sealed record ConfigDefinition
{
    private static readonly char[] Forbidden = { '=', '[', ']', '\r', '\n' };

    // Throws for a name that a .cfg line cannot hold.
    public ConfigDefinition(string section, string key)
    {
        Section = Checked(section);
        Key = Checked(key);
    }

    public string Section { get; }
    public string Key { get; }

    public override string ToString() => $"{Section}.{Key}";

    private static string Checked(string name)
    {
        if (string.IsNullOrEmpty(name) || name != name.Trim() || name.IndexOfAny(Forbidden) >= 0)
            throw new ArgumentException($"'{name}' cannot be used as a config section or key.");
        return name;
    }
}

/// <summary>
/// Holds only a description and tags in this stub; BepInEx's ConfigDescription also takes
/// acceptable values, which its entries use to clamp what is set.
/// </summary>
public sealed class ConfigDescription(string description, params object[] tags)
{
    public string Description { get; } = description;
    public object[] Tags { get; } = tags;
}

public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
{
    public ConfigEntryBase ChangedSetting { get; } = changedSetting;
}

/// <summary>
/// Empty in this stub; BepInEx's KeyboardShortcut holds a main key and modifier keys.
/// </summary>
public struct KeyboardShortcut
{
}

public static class TomlTypeConverter
{
    public static string ConvertToString(object value, Type valueType) =>
        value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

    public static object ConvertToValue(string value, Type valueType) =>
        valueType.IsEnum ? Enum.Parse(valueType, value, true) : Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
}

public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, ConfigDescription description)
{
    private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

    public ConfigFile ConfigFile { get; } = configFile;
    public ConfigDefinition Definition { get; } = definition;
    public ConfigDescription Description { get; } = description;
    public Type SettingType { get; } = settingType;
    internal abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    // A value that does not parse leaves the entry as it is.
    public void SetSerializedValue(string value)
    {
        try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
        catch (Exception e) { Log.LogWarning($"Could not set {Definition} to '{value}': {e.Message}"); }
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _typedValue;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), description)
    {
        _typedValue = defaultValue;
        configFile.SettingChanged += OnFileSettingChanged;
    }

    public event EventHandler SettingChanged;

    // Setting the value it already has changes nothing and raises nothing.
    public T Value
    {
        get => _typedValue;
        set
        {
            if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
            _typedValue = value;
            ConfigFile.OnSettingChanged(this);
        }
    }

    internal override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    private void OnFileSettingChanged(object sender, SettingChangedEventArgs e)
    {
        if (e.ChangedSetting == this) SettingChanged?.Invoke(this, e);
    }
}

public class ConfigFile(string configPath) : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    // Values read from the file that no entry is bound to yet; Bind takes them.
    private readonly Dictionary<ConfigDefinition, string> _unbound =
        File.Exists(configPath) ? Read(configPath) : new Dictionary<ConfigDefinition, string>();

    public string ConfigFilePath { get; } = configPath;
    public bool SaveOnConfigSet { get; set; } = true;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

    public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        var definition = new ConfigDefinition(section, key);
        if (_entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
        var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
        // Not registered yet, so taking the file's value raises nothing.
        if (_unbound.Remove(definition, out var text)) entry.SetSerializedValue(text);
        _entries[definition] = entry;
        if (SaveOnConfigSet) Save();
        return entry;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        // Writes only each entry's description as a comment; BepInEx's Save also writes a file
        // header and each setting's type and default value.
        var lines = _entries.Values
            .Select(e => (e.Definition, e.Description?.Description, Value: e.GetSerializedValue()))
            .Concat(_unbound.Select(u => (Definition: u.Key, Description: (string)null, u.Value)));
        var text = new StringBuilder();
        foreach (var section in lines.GroupBy(l => l.Definition.Section))
        {
            text.AppendLine($"[{section.Key}]").AppendLine();
            foreach (var (definition, description, value) in section)
            {
                if (!string.IsNullOrEmpty(description)) text.AppendLine("# " + description.Replace("\n", "\n# "));
                text.AppendLine($"{definition.Key} = {value}").AppendLine();
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    // Sets every bound entry from the file, raising events for the values that change.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reload()
    {
        // Raises no ConfigReloaded event afterwards, unlike BepInEx's Reload.
        var values = Read(ConfigFilePath);
        var saveOnSet = SaveOnConfigSet;
        SaveOnConfigSet = false;
        try
        {
            _unbound.Clear();
            foreach (var pair in values)
            {
                if (_entries.TryGetValue(pair.Key, out var entry)) entry.SetSerializedValue(pair.Value);
                else _unbound[pair.Key] = pair.Value;
            }
        }
        finally
        {
            SaveOnConfigSet = saveOnSet;
        }
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        if (!_entries.ContainsKey(entry.Definition)) return;
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        if (SaveOnConfigSet) Save();
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    // [Section] headers and Key = Value lines; # starts a comment.
    private static Dictionary<ConfigDefinition, string> Read(string path)
    {
        var values = new Dictionary<ConfigDefinition, string>();
        var section = "";
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1];
                continue;
            }
            var parts = line.Split('=', 2);
            if (parts.Length != 2) continue;
            try { values[new ConfigDefinition(section, parts[0].Trim())] = parts[1].Trim(); }
            catch (ArgumentException) { }
        }
        return values;
    }
}
