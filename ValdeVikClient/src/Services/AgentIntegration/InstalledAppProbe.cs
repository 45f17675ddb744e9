using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// Reads the installed-programs list (the Uninstall registry keys) and probes install folders.
    /// Nothing here throws: an unreadable or missing registry (as under Mono) simply finds nothing.
    /// </summary>
    internal static class InstalledAppProbe
    {
        /// <summary>One installed-programs entry; MainExecutable comes from its DisplayIcon.</summary>
        internal sealed class InstalledApp
        {
            public string DisplayName { get; set; }
            public string DisplayVersion { get; set; }
            public string MainExecutable { get; set; }
        }

        /// <summary>Entries whose DisplayName starts with prefix, case-insensitively.</summary>
        public static IEnumerable<InstalledApp> FindByName(string prefix)
        {
            List<InstalledApp> found = new List<InstalledApp>();
            foreach (InstalledApp app in UninstallEntries())
            {
                if (!string.IsNullOrEmpty(app.DisplayName) && app.DisplayName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    found.Add(app);
            }
            return found;
        }

        /// <summary>The first of names that exists as a file in dir; null for a missing dir.</summary>
        public static string FindInDirectory(string dir, string[] names)
        {
            if (string.IsNullOrEmpty(dir) || names == null) return null;
            foreach (string name in names)
            {
                try
                {
                    string candidate = Path.Combine(dir, name);
                    if (File.Exists(candidate)) return candidate;
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>Every entry with a DisplayName under the Uninstall keys.</summary>
        internal static List<InstalledApp> UninstallEntries()
        {
            List<InstalledApp> entries = new List<InstalledApp>();
            string[] uninstallPaths =
            {
                "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
                "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"
            };
            RegistryKey[] hives;
            // Reaching the registry at all may fail off Windows; that reads as no entries.
            try { hives = new[] { Registry.CurrentUser, Registry.LocalMachine }; }
            catch (Exception) { return entries; }
            // Per-user and machine-wide hives, both native and 32-bit views, are scanned; this
            // covers four locations in total.
            foreach (var hive in hives)
            {
                foreach (var path in uninstallPaths)
                {
                    try
                    {
                        using (var root = hive.OpenSubKey(path))
                        {
                            if (root == null) continue;
                            foreach (var sub in root.GetSubKeyNames())
                            {
                                using (var k = root.OpenSubKey(sub))
                                {
                                    string name = k == null ? null : Convert.ToString(k.GetValue("DisplayName"));
                                    if (string.IsNullOrEmpty(name)) continue;
                                    entries.Add(new InstalledApp
                                    {
                                        DisplayName = name,
                                        DisplayVersion = Convert.ToString(k.GetValue("DisplayVersion")),
                                        MainExecutable = IconPath(Convert.ToString(k.GetValue("DisplayIcon")))
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            return entries;
        }

        /// <summary>DisplayIcon is "path" or "path,index", possibly quoted; the path alone is kept.</summary>
        private static string IconPath(string displayIcon)
        {
            if (string.IsNullOrWhiteSpace(displayIcon)) return null;
            string path = displayIcon.Trim();
            int comma = path.LastIndexOf(',');
            // A comma before ".exe" belongs to a folder name and is kept.
            if (comma > 0 && path.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) < comma) path = path.Substring(0, comma);
            path = path.Trim().Trim('"');
            return path.Length == 0 ? null : path;
        }
    }
}
