// Stand-in for BepInEx (the plug-in loader): a plug-in's .cfg file in BepInEx's text format.
// Values read from the file that nothing bound yet stay as orphaned entries (text) until a Bind
// takes them; Save writes bound and orphaned entries alike.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values read from the file whose setting nothing has bound (yet).</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>Raised after any bound setting's value changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// The entry for that setting: an existing one of the same type, or a new one that takes
        /// its value from the file's orphaned text when there is one. Saves the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverterCanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            lock (_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException("The setting " + configDefinition + " is bound with another type");
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string text))
                {
                    OrphanedEntries.Remove(configDefinition);
                    _binding = true;
                    try { entry.SetSerializedValue(text); }
                    finally { _binding = false; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        // While a Bind takes its value from the file no event is raised and nothing is saved;
        // while the file is read back nothing is saved.
        private bool _binding;
        private bool _reloading;

        private static bool TomlTypeConverterCanConvert(Type t) =>
            t == typeof(string) || t == typeof(bool) || t.IsEnum || t.IsPrimitive || t == typeof(decimal);

        /// <summary>Reads the file again: bound settings take its values, the rest become orphans.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                _reloading = true;
                try { ReadFile(); }
                finally { _reloading = false; }
            }
        }

        private void ReadFile()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0 || section.Length == 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (Entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[def] = value;
            }
        }

        /// <summary>Writes every bound and orphaned setting, by section and key.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                var sb = new StringBuilder();
                var w = new StringWriter(sb);
                if (_owner != null)
                {
                    w.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    w.WriteLine("## Plugin GUID: " + _owner.GUID);
                    w.WriteLine();
                }
                var all = Entries.Select(e => new { e.Key, entry = e.Value, value = e.Value.GetSerializedValue() })
                    .Concat(OrphanedEntries.Select(o => new { o.Key, entry = (ConfigEntryBase)null, value = o.Value }));
                foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine("[" + group.Key + "]");
                    foreach (var s in group.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                    {
                        w.WriteLine();
                        s.entry?.WriteDescription(w);
                        w.WriteLine(s.Key.Key + " = " + s.value);
                    }
                    w.WriteLine();
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (_binding) return;
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !_reloading) Save();
        }

        internal void Log(string line) => ConfigLog.LogWarning(line);

        private static Logging.ManualLogSource _configLog;
        private static Logging.ManualLogSource ConfigLog => _configLog ?? (_configLog = Logging.Logger.CreateLogSource("BepInEx"));

        /// <summary>The bound settings.</summary>
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { lock (_ioLock) return Entries.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
