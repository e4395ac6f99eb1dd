// Stand-in for BepInEx 6 (IL2CPP), the mod loader that hosts the plugin: the plugin attribute, the
// base plugin with its log and its config file, read from and written to a real .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;

namespace BepInEx {

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute {
    public BepInPlugin(string GUID, string Name, string Version) {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}
}

namespace BepInEx.Unity.IL2CPP {

public abstract class BasePlugin {
    /// The config file lies in BepInEx/config under the game's folder, named after the plugin's GUID.
    protected BasePlugin() {
        var plugin = GetType().GetCustomAttribute<BepInPlugin>();
        Log = new ManualLogSource(plugin.Name);
        // The path is relative to the working directory here, whereas BepInEx roots its config
        // folder at the game's folder whatever the working directory is.
        Config = new ConfigFile(Path.Combine("BepInEx", "config", plugin.GUID + ".cfg"), plugin);
    }

    public ManualLogSource Log { get; }
    public ConfigFile Config { get; }
    public abstract void Load();
}
}

namespace BepInEx.Logging {

/// Writes to the console as BepInEx does, which by default leaves Debug out.
public sealed class ManualLogSource {
    private readonly string _source;

    public ManualLogSource(string sourceName) => _source = sourceName;

    public void LogInfo(object data) => Write("Info", data);
    public void LogInfo(BepInExInfoLogInterpolatedStringHandler handler) => Write("Info", handler.ToString());
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);
    public void LogDebug(object data) { }

    private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_source}] {data}");
}
}

namespace BepInEx.Core.Logging.Interpolation {

[InterpolatedStringHandler]
public ref struct BepInExInfoLogInterpolatedStringHandler {
    private DefaultInterpolatedStringHandler _text;

    public BepInExInfoLogInterpolatedStringHandler(int literalLength, int formattedCount) =>
        _text = new DefaultInterpolatedStringHandler(literalLength, formattedCount);

    public void AppendLiteral(string text) => _text.AppendLiteral(text);
    public void AppendFormatted<T>(T value) => _text.AppendFormatted(value);
    public override string ToString() => _text.ToStringAndClear();
}
}

namespace BepInEx.Configuration {

public sealed class ConfigEntry<T> {
    internal ConfigEntry(T value) => Value = value;
    /// <summary>
    /// Value has no setter in this stub, unlike BepInEx, where a plugin can set it at run time and
    /// listeners hear of the change.
    /// </summary>
    public T Value { get; }
}

/// Sections of `Key = Value` lines, each bound entry with its description as comments. Entries
/// in the file that nothing binds are kept.
public sealed class ConfigFile {
    private readonly string _path;
    private readonly BepInPlugin _owner;
    private readonly SortedDictionary<string, SortedDictionary<string, string>> _sections = new();
    private readonly Dictionary<(string, string), string> _comments = new();

    public ConfigFile(string path, BepInPlugin owner) {
        _path = path;
        _owner = owner;
        if (!File.Exists(path))
            return;
        var section = "";
        foreach (var raw in File.ReadAllLines(path)) {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
                section = line[1..^1].Trim();
            else if (!line.StartsWith('#') && line.IndexOf('=') is var equals and > 0)
                Section(section)[line[..equals].Trim()] = line[(equals + 1)..].Trim();
        }
    }

    /// The value already in the file wins; an absent entry is written with its default.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
        var values = Section(section);
        // A stored value that fails to parse throws here, unlike BepInEx, which logs a warning and
        // keeps the default.
        var value = values.TryGetValue(key, out var text) ? Parse<T>(text) : defaultValue;
        values[key] = Format(value);
        _comments[(section, key)] = $"## {description}\n# Setting type: {typeof(T).Name}\n# Default value: {Format(defaultValue)}\n";
        Save();
        return new ConfigEntry<T>(value);
    }

    private SortedDictionary<string, string> Section(string name) {
        if (!_sections.TryGetValue(name, out var values))
            _sections[name] = values = new SortedDictionary<string, string>();
        return values;
    }

    private static T Parse<T>(string text) => typeof(T).IsEnum
        ? (T)Enum.Parse(typeof(T), text, true)
        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

    private static string Format(object value) =>
        value is bool flag ? flag ? "true" : "false" : Convert.ToString(value, CultureInfo.InvariantCulture);

    private void Save() {
        var text = new StringBuilder($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n");
        foreach (var (section, values) in _sections) {
            text.Append($"\n[{section}]\n");
            foreach (var (key, value) in values)
                text.Append('\n').Append(_comments.GetValueOrDefault((section, key))).Append($"{key} = {value}\n");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
        File.WriteAllText(_path, text.ToString());
    }
}
}
