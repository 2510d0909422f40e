// Replacement of the core library (KydlCore), written from the mod's calls: care of a plug-in's
// BepInEx config file around its binds - a snapshot of the file before them, repair of numbers that
// were written with a decimal comma, and dropping keys that nothing binds any more.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;

namespace KydlCore.Common
{
    public static class ConfigTools
    {
        /// <summary>The file's lines as they are now (before any bind); empty when there is no file.</summary>
        public static string[] Capture(ConfigFile c)
        {
            if (c == null || !File.Exists(c.ConfigFilePath)) return new string[0];
            return File.ReadAllLines(c.ConfigFilePath);
        }

        /// <summary>
        /// Bound float/double/decimal settings whose text in the snapshot was written with a decimal
        /// comma ("1,5", which BepInEx could not read, so the default stood) get that value.
        /// Returns how many were repaired.
        /// </summary>
        public static int ApplyCommaFix(ConfigFile c, string[] before)
        {
            if (c == null || before == null) return 0;
            var raw = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (string l in before)
            {
                string line = l.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0 && section.Length > 0) raw[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            int fixedCount = 0;
            foreach (var kv in c)
            {
                System.Type t = kv.Value.SettingType;
                if (t != typeof(float) && t != typeof(double) && t != typeof(decimal)) continue;
                if (!raw.TryGetValue(kv.Key, out string text) || text.IndexOf(',') < 0) continue;
                string dotted = text.Replace(',', '.');
                if (!double.TryParse(dotted, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) continue;
                kv.Value.SetSerializedValue(dotted);
                fixedCount++;
                ModLog.Info("ConfigTools: " + kv.Key + " read as " + dotted + " (was written with a decimal comma: " + text + ")");
            }
            return fixedCount;
        }

        /// <summary>Drops the file's keys that nothing bound (orphaned entries) and saves. Returns how many.</summary>
        public static int DropRemoved(ConfigFile c)
        {
            if (c == null) return 0;
            var prop = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var orphans = prop != null ? prop.GetValue(c, null) as IDictionary : null;
            if (orphans == null || orphans.Count == 0) return 0;
            int n = orphans.Count;
            foreach (object key in orphans.Keys) ModLog.Info("ConfigTools: dropped the setting " + key + " that the mod no longer has");
            orphans.Clear();
            c.Save();
            return n;
        }
    }
}
