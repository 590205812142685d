// Stand-in for BepInEx's configuration API (ConfigFile), written for this plugin.
// Keeps bound settings in bind order and reads/writes a simple .cfg text file.

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("Config");

        private const int IoAttempts = 5;
        private const int IoRetryDelayMs = 50;

        private readonly object _ioLock = new object();
        private readonly OrderedDictionary<ConfigDefinition, ConfigEntryBase> _entries = new OrderedDictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly OrderedDictionary<ConfigDefinition, string> _orphans = new OrderedDictionary<ConfigDefinition, string>();
        private readonly string _ownerName;
        private readonly string _ownerGuid;
        private readonly string _ownerVersion;

        // Both flags are only meaningful for the thread that holds _ioLock.
        private bool _reloading;
        private bool _binding;

        public ConfigFile(string configPath, bool saveOnInit, string ownerName = null, string ownerGuid = null, string ownerVersion = null)
        {
            if (configPath == null)
                throw new ArgumentNullException(nameof(configPath));

            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerName = ownerName;
            _ownerGuid = ownerGuid;
            _ownerVersion = ownerVersion;

            lock (_ioLock)
            {
                string text = ReadFileText();
                if (text != null)
                {
                    foreach (var pair in Parse(text))
                        _orphans[pair.Key] = pair.Value;
                }
            }

            // BepInEx reads an existing file through Reload, which raises ConfigReloaded, and
            // saves on init only when no file exists; this stub saves whenever saveOnInit is set,
            // and its first read raises no event.
            if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        // Held by an entry while it takes a new value and saves it, so a reload on the file
        // watcher's thread never puts back the file's older value in between.
        internal object SyncRoot => _ioLock;

        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public event EventHandler ConfigReloaded;

        public int Count
        {
            get
            {
                lock (_ioLock)
                    return _entries.Count;
            }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get
            {
                lock (_ioLock)
                    return _entries[key];
            }
        }

        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock)
                return _entries.ContainsKey(key);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> snapshot;
            lock (_ioLock)
                snapshot = new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>(_entries);
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.IsSupported(typeof(T)))
                throw new ArgumentException("Settings of type " + typeof(T).FullName + " are not supported");

            var definition = new ConfigDefinition(section, key);

            lock (_ioLock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> typed)
                        return typed;
                    throw new ArgumentException("Setting " + definition + " is already bound with type " + existing.SettingType.Name + ", not " + typeof(T).Name);
                }

                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                // BepInEx saves the file after each bind when SaveOnConfigSet is set; this Bind
                // never saves, and _binding keeps the file's value from raising SettingChanged or
                // a save.
                _entries.Add(definition, entry);

                if (_orphans.TryGetValue(definition, out string fileValue))
                {
                    _orphans.Remove(definition);
                    _binding = true;
                    try
                    {
                        entry.SetSerializedValue(fileValue);
                    }
                    finally
                    {
                        _binding = false;
                    }
                }

                return entry;
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            bool lockHeld = Monitor.IsEntered(_ioLock);
            if (lockHeld && _binding)
                return;

            try
            {
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(changed));
            }
            catch (Exception e)
            {
                Log.LogError("A SettingChanged handler for " + changed.Definition + " threw: " + e);
            }

            if (SaveOnConfigSet && !(lockHeld && _reloading))
            {
                try
                {
                    Save();
                }
                catch (Exception e)
                {
                    Log.LogError("Could not save " + ConfigFilePath + ": " + e.Message);
                }
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                string text = BuildFileText();
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                var encoding = new UTF8Encoding(false);
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        // BepInEx writes the file once without retrying; this stub retries an
                        // IOException up to IoAttempts times.
                        File.WriteAllText(ConfigFilePath, text, encoding);
                        return;
                    }
                    catch (IOException) when (attempt < IoAttempts)
                    {
                        Thread.Sleep(IoRetryDelayMs);
                    }
                }
            }
        }

        public void Reload()
        {
            lock (_ioLock)
            {
                string text;
                try
                {
                    text = ReadFileText();
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Log.LogWarning("Could not read " + ConfigFilePath + ", keeping current values: " + e.Message);
                    return;
                }

                if (text != null)
                {
                    _reloading = true;
                    try
                    {
                        _orphans.Clear();
                        foreach (var pair in Parse(text))
                        {
                            if (_entries.TryGetValue(pair.Key, out ConfigEntryBase entry))
                                entry.SetSerializedValue(pair.Value);
                            else
                                _orphans[pair.Key] = pair.Value;
                        }
                    }
                    finally
                    {
                        _reloading = false;
                    }
                }

                try
                {
                    ConfigReloaded?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    Log.LogError("A ConfigReloaded handler threw: " + e);
                }
            }
        }

        // Returns null when the file does not exist. An editor that truncates the file and then
        // writes it raises its first change event before the text is all there, and on Linux it
        // holds no lock that would fail the read: so read until two reads a moment apart agree.
        private string ReadFileText()
        {
            string previous = ReadFileTextOnce();
            for (int attempt = 1; previous != null && attempt < IoAttempts; attempt++)
            {
                Thread.Sleep(IoRetryDelayMs);
                string text = ReadFileTextOnce();
                if (text == previous)
                    break;
                previous = text;
            }
            return previous;
        }

        // Retries while another writer holds the file.
        private string ReadFileTextOnce()
        {
            for (int attempt = 1; ; attempt++)
            {
                if (!File.Exists(ConfigFilePath))
                    return null;
                try
                {
                    return File.ReadAllText(ConfigFilePath, Encoding.UTF8);
                }
                catch (FileNotFoundException)
                {
                    return null;
                }
                catch (DirectoryNotFoundException)
                {
                    return null;
                }
                catch (IOException) when (attempt < IoAttempts)
                {
                    Thread.Sleep(IoRetryDelayMs);
                }
            }
        }

        private static List<KeyValuePair<ConfigDefinition, string>> Parse(string text)
        {
            var result = new List<KeyValuePair<ConfigDefinition, string>>();
            string section = "";
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equals = line.IndexOf('=');
                if (equals <= 0)
                    continue;

                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                if (key.Length == 0)
                    continue;

                result.Add(new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition(section, key), value));
            }
            return result;
        }

        private string BuildFileText()
        {
            string nl = Environment.NewLine;
            var builder = new StringBuilder();

            if (_ownerName != null)
            {
                builder.Append("## Settings file was created by plugin ").Append(_ownerName).Append(" v").Append(_ownerVersion).Append(nl);
                builder.Append("## Plugin GUID: ").Append(_ownerGuid).Append(nl);
                builder.Append(nl);
            }

            // Sections in order of first bind, then sections that only have orphaned values.
            var sections = new List<string>();
            foreach (var definition in _entries.Keys)
            {
                if (!sections.Contains(definition.Section))
                    sections.Add(definition.Section);
            }
            foreach (var definition in _orphans.Keys)
            {
                if (!sections.Contains(definition.Section))
                    sections.Add(definition.Section);
            }

            // BepInEx sorts sections by name; this stub keeps the order built above and writes a
            // section's orphaned values after its bound entries.
            foreach (string section in sections)
            {
                builder.Append('[').Append(section).Append(']').Append(nl);
                builder.Append(nl);

                foreach (var entry in _entries.Values)
                {
                    if (entry.Definition.Section != section)
                        continue;

                    string description = entry.Description.Description;
                    if (!string.IsNullOrEmpty(description))
                    {
                        foreach (string line in description.Split('\n'))
                            builder.Append("## ").Append(line.TrimEnd('\r')).Append(nl);
                    }

                    builder.Append("# Setting type: ").Append(entry.SettingType.Name).Append(nl);
                    builder.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append(nl);
                    // For an enum setting without AcceptableValues, BepInEx also writes a line
                    // that lists the enum's names; this stub writes nothing for it.
                    if (entry.Description.AcceptableValues != null)
                        builder.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append(nl);
                    builder.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append(nl);
                    builder.Append(nl);
                }

                foreach (var orphan in _orphans)
                {
                    if (orphan.Key.Section != section)
                        continue;

                    builder.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append(nl);
                    builder.Append(nl);
                }
            }

            return builder.ToString();
        }
    }
}
