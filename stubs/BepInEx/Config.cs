// Stand-in for BepInEx's configuration and logging. A ConfigFile reads its .cfg when made; Bind takes a
// value found there (an edited file wins), clamped to the entry's range, else the default; every Bind
// and every change of a value writes the whole file back, each entry under its section with its
// description, type, default and range. ManualLogSource writes "[Level : Source] text" lines to the
// console and to BepInEx/LogOutput.log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any pair, whereas BepInEx's AcceptableValueRange throws
        /// ArgumentException when minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}";
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract object Boxed { get; set; }
        internal abstract object Default { get; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue)
        {
            _file = file;
            Default = _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                var clamped = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(clamped, _value)) return;
                _value = clamped;
                _file.Save();
            }
        }

        internal override object Boxed { get => _value; set => _value = (T)value; }
        internal override object Default { get; }
        internal override Type SettingType => typeof(T);
    }

    public sealed class ConfigFile
    {
        readonly string _path;
        readonly BepInPlugin _owner;
        readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();
        readonly Dictionary<(string, string), string> _read = new();

        public ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = configDescription };
            _entries[(section, key)] = entry;
            if (_read.Remove((section, key), out var text) && Parse(text, typeof(T)) is T value)
                entry.Boxed = configDescription.AcceptableValues != null ? configDescription.AcceptableValues.Clamp(value) : value;
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue((section, key), out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        internal static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        static object Parse(string text, Type type)
        {
            try
            {
                return type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { return null; }
        }

        internal void Save()
        {
            var text = new StringBuilder();
            text.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n");
            var keys = _entries.Keys.Concat(_read.Keys).Distinct().OrderBy(k => k.Item1, StringComparer.Ordinal).ThenBy(k => k.Item2, StringComparer.Ordinal);
            var section = (string)null;
            foreach (var (s, k) in keys)
            {
                if (s != section) text.Append($"\n[{section = s}]\n");
                text.Append('\n');
                if (_entries.TryGetValue((s, k), out var entry))
                {
                    text.Append($"## {entry.Description.Description}\n# Setting type: {entry.SettingType.Name}\n# Default value: {Format(entry.Default)}\n");
                    if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append($"{k} = {Format(entry.Boxed)}\n");
                }
                else text.Append($"{k} = {_read[(s, k)]}\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three levels exist in this stub; BepInEx's LogLevel is a flags enum that also has None,
    /// Fatal, Message, Debug and All, with matching LogFatal, LogMessage and LogDebug methods on
    /// ManualLogSource.
    /// </summary>
    public enum LogLevel { Error, Warning, Info }

    public static class Logger
    {
        // Where the console lines go; the start sets it.
        public static TextWriter Console { get; set; } = System.Console.Out;

        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        void Log(LogLevel level, object data)
        {
            var line = $"[{level} : {SourceName}] {data}";
            Logger.Console.WriteLine(line);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + "\n");
        }
    }
}
