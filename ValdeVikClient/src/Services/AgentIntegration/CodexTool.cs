/*
 * Detects a command-line coding agent and edits its TOML config file line by line, without a
 * parser, so that the root model setting points at a provider table this class owns. Before the
 * first change, Apply saves the original root keys, discovery line and provider table to
 * IntegrationStateStore. It then rebuilds the file: managed lines are dropped, the root keys go in
 * before the first table, a discovery flag goes under [features], and the provider table is
 * appended last. Revert and PurgeAll both run RemoveManagedConfig, which strips the same lines,
 * restores what the backup holds and then clears the backup.
 */
namespace ValdeVik.Client.Services.AgentIntegration;

using System;
using System.Collections.Generic;
using System.IO;

internal sealed class CodexTool : IAgentTool
{
    /// <summary>
    /// Root keys this class sets; their original lines are backed up and restored.
    /// </summary>
    private static readonly string[] ManagedRootKeys = new[] { "model", "model_provider" };
    /// <summary>
    /// Keys inside the provider table that Apply writes; any other key line in that table is
    /// treated as the user's and carried over.
    /// </summary>
    private static readonly string[] ManagedProviderKeys = new[] { "name", "base_url", "wire_api", "requires_openai_auth", "experimental_bearer_token", "model_catalog_url" };
    /// <summary>
    /// Name of the provider table and the value written to model_provider; a root provider equal to
    /// this marks the file as already applied.
    /// </summary>
    private const string ProviderId = "tss-local";
    private const string FeatureDiscoveryKey = "api_key_model_discovery";

    public CodexTool(string key)
    {
        Key = key;
    }

    public string Key { get; private set; }
    public string DisplayName { get { return "Codex"; } }

    /// <summary>
    /// Counts the tool as present when a known launcher file exists, then when a known install
    /// folder exists, and finally when only the config file exists. The first hit sets
    /// InstallDirectory, which stays null when only the config file was found. Version is never
    /// known.
    /// </summary>
    public AgentInstallInfo Detect()
    {
        string homePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        bool installed = false;
        string installDirectory = null;
        foreach (string candidate in new[]
        {
            Path.Combine(homePath, ".local", "bin", "codex.exe"),
            Path.Combine(homePath, ".local", "bin", "codex.cmd"),
            Path.Combine(local, "Microsoft", "WinGet", "Links", "codex.exe"),
            Path.Combine(appData, "npm", "codex.cmd"),
        })
        {
            // Each probe swallows its own exception, so one unusable path doesn't stop the
            // remaining checks.
            try
            {
                if (File.Exists(candidate)) { installed = true; installDirectory = Path.GetDirectoryName(candidate); break; }
            }
            catch (Exception) { }
        }

        if (!installed)
        {
            foreach (string candidate in new[]
            {
                Path.Combine(local, "Programs", "Codex"),
                Path.Combine(local, "Codex"),
            })
            {
                try
                {
                    if (Directory.Exists(candidate)) { installed = true; installDirectory = candidate; break; }
                }
                catch (Exception) { }
            }
        }

        string config = ConfigFilePath();
        if (!installed)
        {
            try { installed = File.Exists(config); }
            catch (Exception) { installed = false; }
        }
        if (!installed) return null;

        return new AgentInstallInfo
        {
            Key = Key,
            DisplayName = DisplayName,
            Version = null,
            InstallDirectory = installDirectory,
            ConfigPath = config,
        };
    }

    /// <summary>
    /// Only the first entry's id becomes the active model, although every non-empty id is reported
    /// as written. With no usable first entry, the managed config is removed instead.
    /// </summary>
    public AgentApplyResult Apply(AgentInstallInfo install, IReadOnlyList<AgentModelEntry> entries, IReadOnlyCollection<string> ownedIds)
    {
        if (install == null || string.IsNullOrEmpty(install.ConfigPath))
            return AgentApplyResult.Failure("没有找到 Codex 的配置文件位置。");

        if (entries == null || entries.Count == 0 || string.IsNullOrEmpty(entries[0].Id))
            return RemoveManagedConfig(install);

        // A missing file reads as an empty list, so Apply then creates a new file; only a read
        // error returns null.
        var lines = TryReadLines(install.ConfigPath);
        if (lines == null)
            return AgentApplyResult.Failure("Codex 的 config.toml 无法读取，已跳过（未改动文件）。");

        try
        {
            var scan = ScanToml(lines);

            // The backup is taken only when the file doesn't already point at this provider, so a
            // second Apply can't replace the user's original values with this class's own.
            if (!string.Equals(scan.RootProviderValue, ProviderId, StringComparison.Ordinal))
                IntegrationStateStore.SaveBackup(Key, CaptureBackup(lines, scan));

            var rebuilt = new List<string>(lines.Count + 16);
            int rootInsertAt = -1;
            var foreignProviderLines = new List<string>();
            bool sawFeaturesHeader = false;

            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];

                // The whole old tss-local table, with the blank line an earlier apply put before
                // it, is skipped and rewritten at the end; only its foreign lines are set aside to
                // append again.
                if (i == scan.ProviderHeaderIndex && rebuilt.Count > 0 && rebuilt[rebuilt.Count - 1].Trim().Length == 0)
                    rebuilt.RemoveAt(rebuilt.Count - 1);
                if (scan.ProviderHeaderIndex >= 0 && i >= scan.ProviderHeaderIndex && i < scan.ProviderEndExclusive)
                {
                    if (scan.ForeignProviderLines.Contains(i))
                        foreignProviderLines.Add(line);
                    continue;
                }

                string trimmed = line.Trim();
                bool isSectionHeader = trimmed.StartsWith("[", StringComparison.Ordinal);
                if (isSectionHeader)
                {
                    // Marks where the first table begins in the rebuilt list; TOML root keys must
                    // come before any table, so the new model lines go in there.
                    if (rootInsertAt < 0) rootInsertAt = rebuilt.Count;
                    if (IsSectionHeader(trimmed, "features")) sawFeaturesHeader = true;
                }
                else if (scan.RootKeyLines.ContainsValue(i) || i == scan.FeatureDiscoveryLine)
                {
                    // Old root key lines and the old discovery line are dropped here; fresh ones
                    // are written below.
                    continue;
                }

                rebuilt.Add(line);
            }

            // For the input lines model = "a", [features] and x = 1: the old model line is skipped
            // and the header sets rootInsertAt to 0. The result is then the two new root lines,
            // [features], the discovery flag inserted right under that header, and x = 1.
            var rootLines = new List<string>
            {
                "model = " + TomlString(entries[0].Id),
                "model_provider = " + TomlString(ProviderId),
            };
            if (rootInsertAt >= 0)
                rebuilt.InsertRange(rootInsertAt, rootLines);
            else
                rebuilt.AddRange(rootLines);

            if (sawFeaturesHeader)
            {
                // Searched again because InsertRange above shifted every later index.
                int discoveryInsertAt = FindSectionHeaderLine(rebuilt, "features") + 1;
                rebuilt.Insert(discoveryInsertAt, "api_key_model_discovery = true");
            }
            else
            {
                rebuilt.Add(string.Empty);
                rebuilt.Add("[features]");
                rebuilt.Add("api_key_model_discovery = true");
            }

            // The provider table goes last so its lines can't fall into another table; the foreign
            // lines from the old table follow the managed keys and so stay inside it.
            rebuilt.Add(string.Empty);
            rebuilt.Add("[model_providers.tss-local]");
            rebuilt.Add("name = " + TomlString("Token超充站"));
            rebuilt.Add("base_url = " + TomlString("http://127.0.0.1:9317/v1"));
            rebuilt.Add("wire_api = \"responses\"");
            rebuilt.Add("requires_openai_auth = false");
            rebuilt.Add("experimental_bearer_token = " + TomlString(ProviderId));
            rebuilt.Add("model_catalog_url = " + TomlString("http://127.0.0.1:9317/v1/models"));

            foreach (string foreign in foreignProviderLines)
                rebuilt.Add(foreign);

            // The file is written once, after the whole list is rebuilt, so an exception above
            // leaves it unchanged.
            if (!TryWriteLines(install.ConfigPath, rebuilt))
                return AgentApplyResult.Failure("写入 config.toml 失败。");
        }
        catch (Exception ex)
        {
            return AgentApplyResult.Failure("写入 Codex 配置失败：" + ex.Message);
        }

        var written = new List<string>();
        foreach (var entry in entries)
            if (entry != null && !string.IsNullOrEmpty(entry.Id)) written.Add(entry.Id);

        return AgentApplyResult.Success(written);
    }

    public AgentApplyResult Revert(AgentInstallInfo install, IReadOnlyCollection<string> ownedIds)
    {
        return RemoveManagedConfig(install);
    }

    public AgentApplyResult PurgeAll(AgentInstallInfo install)
    {
        return RemoveManagedConfig(install);
    }

    /// <summary>
    /// Undoes Apply only while the root model_provider still names this provider; otherwise the
    /// file is left alone and success is returned. A missing config path or a missing file also
    /// counts as nothing to undo.
    /// </summary>
    private AgentApplyResult RemoveManagedConfig(AgentInstallInfo install)
    {
        if (install == null || string.IsNullOrEmpty(install.ConfigPath))
            return AgentApplyResult.Success(new List<string>());

        var lines = TryReadLines(install.ConfigPath);
        if (lines == null)
            return AgentApplyResult.Failure("Codex 的 config.toml 无法读取，已跳过（未改动文件）。");

        var scan = ScanToml(lines);
        if (!string.Equals(scan.RootProviderValue, ProviderId, StringComparison.Ordinal))
            return AgentApplyResult.Success(new List<string>());

        // Read before the rewrite; without a backup, the managed lines are only removed and
        // nothing is restored.
        var backup = IntegrationStateStore.Get(Key).Backup;

        try
        {
            var rebuilt = new List<string>(lines.Count);
            int rootInsertAt = -1;

            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];

                // The blank line Apply put before the provider table goes with the table.
                if (i == scan.ProviderHeaderIndex && rebuilt.Count > 0 && rebuilt[rebuilt.Count - 1].Trim().Length == 0)
                    rebuilt.RemoveAt(rebuilt.Count - 1);
                // The whole provider table range is dropped here; if the backup holds the table
                // that existed before Apply, it is appended again below.
                if (scan.ProviderHeaderIndex >= 0 && i >= scan.ProviderHeaderIndex && i < scan.ProviderEndExclusive)
                    continue;

                string trimmed = line.TrimStart();
                bool isSectionHeader = trimmed.StartsWith("[", StringComparison.Ordinal);
                if (isSectionHeader)
                {
                    if (rootInsertAt < 0) rootInsertAt = rebuilt.Count;
                }
                else if (scan.RootKeyLines.ContainsValue(i) || i == scan.FeatureDiscoveryLine)
                {
                    continue;
                }

                rebuilt.Add(line);
            }

            if (backup != null)
            {
                // Backup values are the original full lines, so they go back verbatim in
                // ManagedRootKeys order.
                var rootBackup = new List<string>();
                foreach (string key in ManagedRootKeys)
                {
                    string value;
                    if (backup.TryGetValue("root:" + key, out value) && value != null)
                        rootBackup.Add(value);
                }
                if (rootBackup.Count > 0)
                {
                    // Root keys go back above the blank lines before the first header; below them,
                    // each apply and removal would leave one more blank line above the keys.
                    while (rootInsertAt > 0 && rebuilt[rootInsertAt - 1].Trim().Length == 0) rootInsertAt--;
                    // rootInsertAt is still -1 when the file has no table, and the keys then go at
                    // the end.
                    if (rootInsertAt >= 0)
                        rebuilt.InsertRange(rootInsertAt, rootBackup);
                    else
                        rebuilt.AddRange(rootBackup);
                }

                string discoveryBackup;
                // A backed-up discovery line goes under the existing [features] header, or into a
                // recreated section when that header is gone.
                if (backup.TryGetValue("features:api_key_model_discovery", out discoveryBackup) && discoveryBackup != null)
                {
                    int featuresHeader = FindSectionHeaderLine(rebuilt, "features");
                    if (featuresHeader >= 0)
                        rebuilt.Insert(featuresHeader + 1, discoveryBackup);
                    else
                    {
                        rebuilt.Add(string.Empty);
                        rebuilt.Add("[features]");
                        rebuilt.Add(discoveryBackup);
                    }
                }
                else if (HeaderStillEmptyOfKeys(rebuilt, "features", scan))
                {
                    // Without a backed-up line, a [features] section left with only blank lines
                    // and comments is treated as one Apply added and is removed.
                    RemoveSection(rebuilt, "features");
                }

                string providerBackup;
                if (backup.TryGetValue("section:model_providers.tss-local", out providerBackup) && providerBackup != null)
                {
                    // CaptureBackup joined the table with \n; splitting on it and trimming '\r'
                    // also drops carriage returns kept in the saved lines.
                    string[] providerLines = providerBackup.Split('\n');
                    foreach (string providerLine in providerLines)
                        rebuilt.Add(providerLine.TrimEnd('\r'));
                }
            }

            if (!TryWriteLines(install.ConfigPath, rebuilt))
                return AgentApplyResult.Failure("写回 config.toml 失败。");
        }
        catch (Exception ex)
        {
            return AgentApplyResult.Failure("清理 Codex 配置失败：" + ex.Message);
        }

        // Cleared only after a successful write so that the next Apply captures fresh originals;
        // an early failure keeps the backup for another attempt.
        if (backup != null)
            IntegrationStateStore.SaveBackup(Key, null);

        return AgentApplyResult.Success(new List<string>());
    }

    /// <summary>
    /// Makes one pass over the lines and skips blank and comment lines. A header switches the
    /// current table, and root key lines are recorded only before the first header. Inside the
    /// provider table, every key line not in ManagedProviderKeys is marked foreign. A repeated root
    /// key or header leaves the later line's index.
    /// </summary>
    private static TomlScan ScanToml(List<string> lines)
    {
        var result = new TomlScan();
        string currentHeader = string.Empty;
        bool inProvider = false;

        for (int i = 0; i < lines.Count; i++)
        {
            string trimmed = lines[i].Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) continue;

            if (trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                currentHeader = trimmed;
                inProvider = IsSectionHeader(trimmed, "model_providers.tss-local");
                if (IsSectionHeader(trimmed, "features")) result.FeaturesHeaderIndex = i;
                else if (inProvider) result.ProviderHeaderIndex = i;
                continue;
            }

            if (inProvider)
            {
                bool managed = false;
                foreach (string key in ManagedProviderKeys)
                {
                    if (IsKeyValueLine(trimmed, key)) { managed = true; break; }
                }
                if (!managed) result.ForeignProviderLines.Add(i);
                continue;
            }

            if (currentHeader.Length == 0)
            {
                foreach (string key in ManagedRootKeys)
                {
                    if (IsKeyValueLine(trimmed, key))
                    {
                        result.RootKeyLines[key] = i;
                        if (key == "model_provider")
                            result.RootProviderValue = ExtractTomlString(trimmed);
                        break;
                    }
                }
            }
            else if (result.FeaturesHeaderIndex >= 0 && result.FeatureDiscoveryLine < 0 && currentHeader == "[features]" && IsKeyValueLine(trimmed, FeatureDiscoveryKey))
            {
                // Only the first discovery line inside a table written exactly as [features] is
                // recorded.
                result.FeatureDiscoveryLine = i;
            }
        }

        // The table ends at the next line starting with '[' or at the end of the file; blank and
        // comment lines before that header fall inside the range and go with the table.
        if (result.ProviderHeaderIndex >= 0)
        {
            result.ProviderEndExclusive = lines.Count;
            for (int i = result.ProviderHeaderIndex + 1; i < lines.Count; i++)
            {
                if (lines[i].TrimStart().StartsWith("[", StringComparison.Ordinal))
                {
                    result.ProviderEndExclusive = i;
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Keys absent from the file are stored as null so that RemoveManagedConfig puts nothing back
    /// for them. When present, the provider table is saved whole, header included, as one string
    /// joined with \n.
    /// </summary>
    private static Dictionary<string, string> CaptureBackup(List<string> lines, TomlScan scan)
    {
        var backup = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string key in ManagedRootKeys)
        {
            int lineIndex;
            backup["root:" + key] = scan.RootKeyLines.TryGetValue(key, out lineIndex) ? lines[lineIndex] : null;
        }
        backup["features:api_key_model_discovery"] = scan.FeatureDiscoveryLine >= 0 ? lines[scan.FeatureDiscoveryLine] : null;

        if (scan.ProviderHeaderIndex >= 0)
        {
            var block = new List<string>();
            for (int i = scan.ProviderHeaderIndex; i < scan.ProviderEndExclusive; i++)
                block.Add(lines[i]);
            backup["section:model_providers.tss-local"] = string.Join("\n", block.ToArray());
        }
        else
        {
            backup["section:model_providers.tss-local"] = null;
        }

        return backup;
    }

    /// <summary>
    /// Matches the key followed by '=', a space or a tab, so "model" doesn't match model_provider =
    /// ..., whose next character is '_'.
    /// </summary>
    private static bool IsKeyValueLine(string trimmed, string key)
    {
        if (!trimmed.StartsWith(key, StringComparison.Ordinal)) return false;
        string rest = trimmed.Substring(key.Length);
        if (rest.Length == 0) return false;
        char next = rest[0];
        return next == '=' || next == ' ' || next == '\t';
    }

    /// <summary>
    /// Exact ordinal match on the trimmed line; [ features ] or a header followed by a comment
    /// doesn't match.
    /// </summary>
    private static bool IsSectionHeader(string trimmed, string name)
    {
        return string.Equals(trimmed, "[" + name + "]", StringComparison.Ordinal);
    }

    private static int FindSectionHeaderLine(List<string> lines, string name)
    {
        for (int i = 0; i < lines.Count; i++)
        {
            if (IsSectionHeader(lines[i].Trim(), name)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Returns the content of a double-quoted value without unescaping it. Escape pairs are
    /// skipped, so an escaped quote doesn't end the string: model_provider = "a\"b" gives a\"b.
    /// Single-quoted, bare or unterminated values give null.
    /// </summary>
    private static string ExtractTomlString(string trimmed)
    {
        int equals = trimmed.IndexOf('=');
        if (equals < 0) return null;
        string value = trimmed.Substring(equals + 1).Trim();
        if (value.Length == 0 || value[0] != '"') return null;
        int end = 1;
        while (end < value.Length)
        {
            if (value[end] == '\\' && end + 1 < value.Length) { end += 2; continue; }
            if (value[end] == '"') break;
            end++;
        }
        if (end >= value.Length) return null;
        return value.Substring(1, end - 1);
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; the other order would double the
    /// backslashes just added. For a"b the result is "a\"b".
    /// </summary>
    private static string TomlString(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Removes a section from its header up to the next header or the end of the list, along with
    /// one blank line directly above the header.
    /// </summary>
    private static void RemoveSection(List<string> lines, string name)
    {
        int start = FindSectionHeaderLine(lines, name);
        if (start < 0) return;
        // The blank line Apply put before a section it created goes with the section.
        if (start > 0 && lines[start - 1].Trim().Length == 0) start--;
        int end = lines.Count;
        for (int i = start + 1; i < lines.Count; i++)
        {
            if (lines[i].TrimStart().StartsWith("[", StringComparison.Ordinal)) { end = i; break; }
        }
        lines.RemoveRange(start, end - start);
    }

    /// <summary>
    /// True only when the scan saw a discovery line and the rebuilt section now holds nothing but
    /// blank lines and comments before the next header.
    /// </summary>
    private static bool HeaderStillEmptyOfKeys(List<string> lines, string name, TomlScan scan)
    {
        if (scan.FeatureDiscoveryLine < 0) return false;
        int header = FindSectionHeaderLine(lines, name);
        if (header < 0) return false;
        for (int i = header + 1; i < lines.Count; i++)
        {
            string trimmed = lines[i].Trim();
            if (trimmed.StartsWith("[", StringComparison.Ordinal)) break;
            if (trimmed.Length > 0 && !trimmed.StartsWith("#", StringComparison.Ordinal)) return false;
        }
        return true;
    }

    /// <summary>
    /// Fixed location under the user profile; Detect returns it whether or not an executable was
    /// found.
    /// </summary>
    private static string ConfigFilePath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", "config.toml");
    }

    /// <summary>
    /// Callers treat null as a read failure and stop before writing.
    /// </summary>
    private static List<string> TryReadLines(string path)
    {
        try
        {
            if (!File.Exists(path)) return new List<string>();
            return new List<string>(File.ReadAllLines(path));
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Creates the parent directory first so that Apply can write a config that didn't exist yet;
    /// any IO failure becomes false.
    /// </summary>
    private static bool TryWriteLines(string path, List<string> lines)
    {
        try
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            File.WriteAllLines(path, lines);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Line indexes into the list that ScanToml read; -1 means the line or table wasn't found.
    /// </summary>
    private sealed class TomlScan
    {
        public string RootProviderValue;
        /// <summary>
        /// Maps each managed root key to the index of the line holding it.
        /// </summary>
        public readonly Dictionary<string, int> RootKeyLines = new Dictionary<string, int>(StringComparer.Ordinal);
        public int FeaturesHeaderIndex = -1;
        public int FeatureDiscoveryLine = -1;
        public int ProviderHeaderIndex = -1;
        public int ProviderEndExclusive = -1;
        public readonly HashSet<int> ForeignProviderLines = new HashSet<int>();
    }
}
