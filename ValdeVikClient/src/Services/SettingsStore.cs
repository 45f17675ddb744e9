/*
 * Keeps small per-feature settings as named sections of key/value pairs in one JSON file. Read and
 * Write each load the whole file under one lock; Write replaces a single section and saves the
 * whole file again. The first load in a process runs a one-time import: when no settings file
 * exists yet, older key=value flag files become sections, the settings file is written and the
 * flag files are deleted. Read and write failures are swallowed, so a missing or broken file
 * behaves as empty settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ValdeVik.Client.Services
{
    internal static class SettingsStore
    {
        internal const string DesktopShortcutSection = "desktopShortcut";
        internal const string DefenderExclusionSection = "defenderExclusion";

        private static readonly object Sync = new object();
        /// <summary>
        /// Looked up in AppPaths.Root during the import; "desktop-shortcut.flag" maps to the
        /// desktop shortcut section and any other name to the Defender exclusion section.
        /// </summary>
        private static readonly string[] LegacyFileNames =
        {
            "desktop-shortcut.flag",
            "defender-exclusion.flag"
        };

        /// <summary>
        /// Set before the import runs, so the import is tried at most once per process even if it
        /// fails; accessed only under Sync.
        /// </summary>
        private static bool _migrationDone;

        /// <summary>
        /// Returns trimmed text, or null when the section or key is missing or the value is empty.
        /// Non-string JSON values become invariant-culture text, e.g. a stored 1.5 reads as "1.5"
        /// whatever the user's locale. A whitespace-only value comes back as an empty string, not
        /// null.
        /// </summary>
        internal static string Read(string section, string key)
        {
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key))
                return null;
            lock (Sync)
            {
                var data = LoadLocked();
                var entries = SectionOf(data, section);
                if (entries == null)
                    return null;
                object raw;
                if (!entries.TryGetValue(key, out raw))
                    return null;
                string value = raw as string;
                if (value == null)
                    value = raw == null ? null : Convert.ToString(raw, CultureInfo.InvariantCulture);
                return string.IsNullOrEmpty(value) ? null : value.Trim();
            }
        }

        internal static void Write(string section, IDictionary<string, string> values)
        {
            if (string.IsNullOrEmpty(section) || values == null)
                return;
            lock (Sync)
            {
                try
                {
                    var data = LoadLocked();
                    // A fresh dictionary: keys absent from values are dropped from the section,
                    // not kept from the old one. Null values are stored as empty strings, which
                    // Read reports as null; empty keys are skipped.
                    var entries = new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (var pair in values)
                    {
                        if (string.IsNullOrEmpty(pair.Key))
                            continue;
                        entries[pair.Key] = pair.Value ?? string.Empty;
                    }
                    // Other sections in the loaded data are written back unchanged. If the file
                    // couldn't be read, data is empty and the save leaves only this section.
                    data[section] = entries;
                    SaveLocked(data);
                }
                catch { }
            }
        }

        /// <summary>
        /// The caller must hold Sync. The import runs first, so the very first read already sees
        /// imported values.
        /// </summary>
        private static Dictionary<string, object> LoadLocked()
        {
            EnsureMigratedLocked();
            return ReadFile(AppPaths.Settings) ?? new Dictionary<string, object>(StringComparer.Ordinal);
        }

        private static void SaveLocked(Dictionary<string, object> root)
        {
            try
            {
                // Nothing is saved when the root folder can't be ensured.
                if (!AppPaths.EnsureRoot())
                    return;
                var json = new JavaScriptSerializer().Serialize(root);
                File.WriteAllText(AppPaths.Settings, json, new UTF8Encoding(false));
            }
            catch { }
        }

        private static Dictionary<string, object> ReadFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return null;
                var json = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json))
                    return null;
                // DeserializeObject yields untyped objects, and ApiResponse.Object gives the
                // dictionary form; any failure returns null, which LoadLocked turns into an empty
                // dictionary.
                object parsed = new JavaScriptSerializer().DeserializeObject(json);
                return ApiResponse.Object(parsed);
            }
            catch { return null; }
        }

        private static Dictionary<string, object> SectionOf(Dictionary<string, object> root, string section)
        {
            if (root == null)
                return null;
            object raw;
            if (!root.TryGetValue(section, out raw))
                return null;
            return ApiResponse.Object(raw);
        }

        /// <summary>One-time import: merges legacy flag files into the settings file, then deletes them.</summary>
        private static void EnsureMigratedLocked()
        {
            if (_migrationDone)
                return;
            _migrationDone = true;

            try
            {
                // An existing settings file ends the import, and any flag files are then left
                // untouched.
                if (File.Exists(AppPaths.Settings))
                    return;

                var root = new Dictionary<string, object>(StringComparer.Ordinal);
                var imported = new List<string>();

                foreach (var name in LegacyFileNames)
                {
                    var path = Path.Combine(AppPaths.Root, name);
                    var pairs = ReadKeyValueFile(path);
                    if (pairs == null)
                        continue;

                    var section = name == "desktop-shortcut.flag"
                        ? DesktopShortcutSection
                        : DefenderExclusionSection;
                    var entries = new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (var pair in pairs)
                        entries[pair.Key] = pair.Value;
                    root[section] = entries;
                    imported.Add(path);
                }

                if (root.Count == 0)
                    return;
                if (!AppPaths.EnsureRoot())
                    return;

                var json = new JavaScriptSerializer().Serialize(root);
                File.WriteAllText(AppPaths.Settings, json, new UTF8Encoding(false));

                // Flag files are deleted only after the new file is found on disk, so if the write
                // fails they stay for the import on a later run.
                if (!File.Exists(AppPaths.Settings))
                    return;

                foreach (var path in imported)
                {
                    try { File.Delete(path); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Each line is trimmed and split at its first '='; lines with no '=' or nothing before it
        /// are skipped, and a repeated key keeps its last value. Example: "  mode = on=1 " gives
        /// key "mode" and value "on=1". Returns null for a missing, unreadable or pairless file.
        /// </summary>
        private static Dictionary<string, string> ReadKeyValueFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return null;
                var lines = File.ReadAllLines(path);
                var dict = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var raw in lines)
                {
                    var line = raw == null ? string.Empty : raw.Trim();
                    var pos = line.IndexOf('=');
                    if (pos <= 0)
                        continue;
                    dict[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
                }
                return dict.Count == 0 ? null : dict;
            }
            catch { return null; }
        }
    }
}
