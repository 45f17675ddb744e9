using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// Connects DeepSeek Harness (DSH) to the local AI forwarder. The integration is two items in
    /// each profile's patch file <c>~/.dsh/profiles/&lt;profile&gt;/cordis.patch.yml</c>:
    /// <c>llm-pi-ai</c>, which declares the <c>tss-local</c> provider and its models, and
    /// <c>agent-default-model</c>, which points the agent at the first model.
    /// <para>
    /// The declaration references its key as <c>TSS_LOCAL_API_KEY</c>, and that ref is written to the
    /// <c>.credentials.yaml</c> file in the DSH home.
    /// </para>
    /// <para>
    /// The original text of every block this tool replaces is kept as a backup, so removing the
    /// integration restores what the user had before and deletes only what this tool added.
    /// </para>
    /// </summary>
    internal sealed class DshTool : IAgentTool
    {
        /// <summary>Provider name, credential ref, and the two patch item ids this tool owns.</summary>
        private const string ProviderId = "tss-local";
        private const string CredentialRef = "TSS_LOCAL_API_KEY";
        private const string LlmItemId = "llm-pi-ai";
        private const string DefaultModelItemId = "agent-default-model";
        private const string ForwarderBaseUrl = "http://127.0.0.1:9317/v1";

        // `dsh` is both the command name and the home directory (`~/.dsh`), so the tool key in
        // persisted state stays "dsh" rather than drifting to the display name.
        public string Key { get { return "dsh"; } }
        public string DisplayName { get { return "DeepSeek Harness"; } }

        /// <summary>
        /// The DSH home directory: the <c>DSH_HOME</c> environment variable when set, otherwise the
        /// default <c>~/.dsh</c>.
        /// </summary>
        internal static string DshHome()
        {
            string overridePath = Environment.GetEnvironmentVariable("DSH_HOME");
            if (!string.IsNullOrWhiteSpace(overridePath)) { return overridePath.Trim(); }
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".dsh");
        }

        /// <summary>
        /// Profiles DSH ships itself; they are always handled, whether or not their folders exist yet.
        /// </summary>
        private static readonly string[] CanonicalProfiles = { "web", "desktop", "headless" };

        private static string PatchPath(string profile)
        { return Path.Combine(DshHome(), "profiles", profile, "cordis.patch.yml"); }

        private static string CredentialsPath()
        { return Path.Combine(DshHome(), ".credentials.yaml"); }

        /// <summary>
        /// The bundled profiles plus any other folder under <c>profiles</c>, so a profile a developer
        /// adds by hand is not silently skipped.
        /// </summary>
        private List<string> ProfileNames()
        {
            List<string> names = new List<string>(CanonicalProfiles);
            try
            {
                string parent = Path.Combine(DshHome(), "profiles");
                if (Directory.Exists(parent))
                {
                    foreach (string dir in Directory.GetDirectories(parent))
                    {
                        string name = Path.GetFileName(dir);
                        if (!string.IsNullOrEmpty(name) && !names.Contains(name)) { names.Add(name); }
                    }
                }
            }
            catch (Exception) { /* keep the canonical list */ }
            return names;
        }

        public AgentInstallInfo Detect()
        {
            string home = DshHome();
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // The npm and WinGet shims; the directory of the first one found is the install directory.
            string binHome = null;
            bool installedBin = false;
            string[] shims =
            {
                Path.Combine(appData, "npm", "dsh.cmd"),
                Path.Combine(localApp, "Microsoft", "WinGet", "Links", "dsh.exe")
            };
            foreach (string shim in shims)
            {
                try { if (File.Exists(shim)) { installedBin = true; binHome = Path.GetDirectoryName(shim); break; } }
                catch (Exception) { /* treat as absent */ }
            }
            if (!installedBin)
            {
                string found = FindOnPath("dsh");
                if (!string.IsNullOrEmpty(found)) { installedBin = true; binHome = Path.GetDirectoryName(found); }
            }
            // Per-user install folders, in case PATH was not refreshed after installing.
            if (!installedBin)
            {
                string[] candidates =
                {
                    Path.Combine(localApp, "Programs", "dsh"),
                    Path.Combine(localApp, "Programs", "DeepSeek Harness"),
                    Path.Combine(localApp, "Programs", "deepseek-harness")
                };
                foreach (string candidate in candidates)
                {
                    try { if (Directory.Exists(candidate)) { installedBin = true; binHome = candidate; break; } }
                    catch (Exception) { /* treat as absent */ }
                }
            }

            // Without a binary, an existing `~/.dsh` home still counts as an install.
            bool detected = false;
            string installDir = null;
            if (installedBin) { detected = true; installDir = binHome; }
            if (!detected)
            {
                try { detected = Directory.Exists(home); }
                catch (Exception) { detected = false; }
            }

            if (!detected) { return null; }
            // The web profile's patch file, the main surface this tool writes, stands in for a config path.
            return new AgentInstallInfo
            {
                Key = Key,
                DisplayName = DisplayName,
                Version = null,
                InstallDirectory = installDir,
                ConfigPath = PatchPath("web")
            };
        }

        private static string FindOnPath(string fileName)
        {
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/d /c where " + fileName,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }))
                {
                    if (p == null) { return null; }
                    string line = p.StandardOutput.ReadLine();
                    p.WaitForExit(3000);
                    return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
                }
            }
            catch (Exception) { return null; }
        }

        // The first model becomes the agent's default model.
        public AgentApplyResult Apply(
            AgentInstallInfo install,
            IReadOnlyList<AgentModelEntry> entries,
            IReadOnlyCollection<string> ownedIds)
        {
            // An empty list, or a first entry with no id, has no default model to point at, so
            // Apply falls back to removing the integration entirely.
            if (entries == null || entries.Count == 0 || string.IsNullOrEmpty(entries[0].Id))
            { return RemoveAll(install); }

            // Work on a copy of the stored backup; it is persisted once the writes end, after a
            // failure too, so the originals of files already rewritten are never dropped.
            Dictionary<string, string> stored = IntegrationStateStore.Get(Key).Backup;
            // Ordinal keys match the exact profile, kind and id strings built by BackupKey.
            Dictionary<string, string> backups = new Dictionary<string, string>(StringComparer.Ordinal);
            if (stored != null)
            {
                foreach (KeyValuePair<string, string> pair in stored) { backups[pair.Key] = pair.Value; }
            }
            bool backupDirty = false;

            List<string> applied = new List<string>();
            try
            {
                // Every profile's patch is written. A profile whose patch cannot be parsed is
                // refused without a write.
                foreach (string profile in ProfileNames())
                {
                    string error;
                    // Returning on the first failing profile leaves earlier profiles already
                    // written; the backup is still persisted below, so their originals stay captured.
                    if (!MergePatchFile(profile, PatchPath(profile), entries, backups, ref backupDirty, out error))
                    { return AgentApplyResult.Failure("写入 " + DisplayName + "（" + profile + "）失败：" + error); }
                }

                string credError;
                if (!MergeCredentialsFile(backups, ref backupDirty, out credError))
                { return AgentApplyResult.Failure("写入 " + DisplayName + " 凭据失败：" + credError); }
            }
            catch (Exception ex)
            { return AgentApplyResult.Failure("写入 " + DisplayName + " 配置失败：" + ex.Message); }

            // The backup merges with what is already stored, so a second Apply — which sees the
            // block already replaced — cannot overwrite the original capture.
            finally { if (backupDirty) { IntegrationStateStore.SaveBackup(Key, backups); } }
            foreach (AgentModelEntry entry in entries)
            { if (entry != null && !string.IsNullOrEmpty(entry.Id)) { applied.Add(entry.Id); } }
            return AgentApplyResult.Success(applied);
        }

        // RemoveAll restores from the backup dictionary directly, so ownedIds is unused here.
        public AgentApplyResult Revert(AgentInstallInfo install, IReadOnlyCollection<string> ownedIds)
        { return RemoveAll(install); }

        public AgentApplyResult PurgeAll(AgentInstallInfo install)
        { return RemoveAll(install); }

        /// <summary>
        /// Restores the blocks this tool owns from the recorded backup: a block the user had before
        /// the first Apply is written back verbatim, a block that did not exist is removed. A block
        /// is only touched when its own text still shows it is this tool's.
        /// </summary>
        private AgentApplyResult RemoveAll(AgentInstallInfo install)
        {
            string failure = null, error;
            foreach (string profile in ProfileNames())
            {
                try { if (!UnmergePatchFile(profile, PatchPath(profile), out error)) { failure = failure ?? error; } }
                catch (Exception ex) { /* best effort per file */ failure = failure ?? ex.Message; }
            }
            try { if (!UnmergeCredentialsFile(out error)) { failure = failure ?? error; } }
            catch (Exception ex) { failure = failure ?? ex.Message; }
            // A file that could not be cleaned keeps the backup, so a later removal can still
            // restore the user's originals.
            if (failure != null) { return AgentApplyResult.Failure("清理 " + DisplayName + " 配置失败：" + failure); }
            // The remembered originals are gone with the blocks; a later enable starts from a fresh
            // file and must not work from captures of blocks that no longer exist.
            Dictionary<string, string> backup = IntegrationStateStore.Get(Key).Backup;
            // Clearing only when something is stored avoids a needless state write on repeated
            // removals.
            if (backup != null && backup.Count > 0) { IntegrationStateStore.SaveBackup(Key, null); }
            return AgentApplyResult.Success(new List<string>());
        }

        // -- Patch file ------------------------------------------------------------------------

        /// <summary>
        /// Merges this tool's two items into one profile's patch file: appends them when absent,
        /// replaces only this tool's own earlier blocks (detected by content, not by a marker), and
        /// never disturbs anything else. Returns <c>false</c> when the file's shape cannot be read safely.
        /// </summary>
        private static bool MergePatchFile(
            string profile,
            string path,
            IReadOnlyList<AgentModelEntry> entries,
            Dictionary<string, string> backups,
            ref bool backupDirty,
            out string error)
        {
            List<string> lines;
            if (!TryReadLines(path, out lines, out error)) { return false; }

            int start, end;
            FindPatchItem(lines, LlmItemId, out start, out end);
            // A missing item is recorded as a null backup, which tells removal to delete the item
            // rather than restore one.
            if (start < 0)
            {
                CaptureBackup(backups, ref backupDirty, BackupKey(profile, "item", LlmItemId), null);
                lines.AddRange(BuildLlmPiAiItemLines(entries));
            }
            else
            {
                // An item already pointing at the forwarder was written by this tool, so its text
                // is not the user's original and must not be captured.
                if (!ItemPointsAtForwarder(lines, start, end))
                {
                    CaptureBackup(backups, ref backupDirty, BackupKey(profile, "item", LlmItemId),
                        JoinLines(lines, start, end));
                }
                string mergeError;
                if (!MergeLlmItem(lines, start, end, entries, profile, backups, ref backupDirty, out mergeError))
                {
                    error = mergeError;
                    return false;
                }
            }

            FindPatchItem(lines, DefaultModelItemId, out start, out end);
            if (start < 0)
            {
                CaptureBackup(backups, ref backupDirty, BackupKey(profile, "item", DefaultModelItemId), null);
                lines.AddRange(BuildDefaultModelItemLines(entries[0].Id));
            }
            else
            {
                // The default-model item is replaced whole, so its original text is captured
                // before removal unless it already names this provider.
                string ownText = JoinLines(lines, start, end);
                if (!IsOurDefaultModelItem(ownText))
                {
                    CaptureBackup(backups, ref backupDirty,
                        BackupKey(profile, "item", DefaultModelItemId), ownText);
                }
                // end is exclusive, so end - start is the item's line count; e.g. start 4, end 8
                // removes four lines.
                lines.RemoveRange(start, end - start);
                lines.InsertRange(start, BuildDefaultModelItemLines(entries[0].Id));
            }

            return TryWriteLines(path, lines, out error);
        }

        /// <summary>
        /// Adds this tool's declaration under a profile item's existing <c>config</c> mapping: as a
        /// <c>providers</c> entry when there is one, by adding the whole <c>providers</c> key
        /// when the mapping has none, or as a new <c>config</c> mapping when there is none. Other
        /// providers are untouched.
        /// </summary>
        private static bool MergeLlmItem(
            List<string> lines, int itemStart, int itemEnd,
            IReadOnlyList<AgentModelEntry> entries, string profile,
            Dictionary<string, string> backups, ref bool backupDirty, out string error)
        {
            error = null;
            // Defaults to 2 when the item has no key line after the dash line, matching the indent
            // the builder uses.
            int itemIndent = 2;
            for (int i = itemStart + 1; i < itemEnd; i++)
            {
                string key;
                int indent;
                if (IsKeyLine(lines[i], out key, out indent)) { itemIndent = indent; break; }
            }

            int configLine = -1, providersLine = -1, providersIndent = -1;
            for (int i = itemStart + 1; i < itemEnd; i++)
            {
                string key;
                int indent;
                if (!IsKeyLine(lines[i], out key, out indent)) { continue; }
                if (configLine < 0 && key == "config") { configLine = i; }
                // Stops at the first providers key, so a second one in the same item is never
                // looked at.
                if (key == "providers") { providersLine = i; providersIndent = indent; break; }
            }

            if (providersLine < 0)
            {
                // A value after "config:" means a flow or scalar mapping; inserting block lines
                // beneath it would produce invalid YAML, so the file is refused unchanged.
                if (configLine >= 0 && SplitKeyValue(lines[configLine]).Value.Length > 0)
                {
                    error = "llm-pi-ai 条目的 config 是内联写法，无法安全合并（文件未被改动）。";
                    return false;
                }
                // Without a config key the new config block goes right after the item's first
                // line, ahead of the item's other keys.
                int insertAt = configLine >= 0 ? configLine + 1 : itemStart + 1;
                List<string> block;
                if (configLine >= 0)
                {
                    // Under an existing config key only the providers key goes in, at the indent of
                    // the config's own children, so no second config key is written.
                    int configIndent = IndentOf(lines[configLine]);
                    int configChildIndent = FirstChildIndent(lines, configLine + 1,
                        BlockEnd(lines, configLine, configIndent, itemEnd), configIndent);
                    block = BuildProvidersBlock(entries,
                        (configChildIndent < 0 ? configIndent + 2 : configChildIndent) - 2);
                    block.RemoveAt(0);
                }
                else { block = BuildProvidersBlock(entries, itemIndent); }
                lines.InsertRange(insertAt, block);
                // A null "prov" backup marks the provider as added by this tool, so removal
                // deletes it instead of restoring text.
                CaptureBackup(backups, ref backupDirty, BackupKey(profile, "prov", LlmItemId), null);
                return true;
            }

            int provBlockEnd = BlockEnd(lines, providersLine, providersIndent, itemEnd);
            int childIndent = FirstChildIndent(lines, providersLine + 1, provBlockEnd, providersIndent);
            // A providers key with no indented children is empty, so this tool's provider becomes
            // its first child two spaces deeper.
            if (childIndent < 0)
            {
                lines.InsertRange(providersLine + 1, BuildProviderBlock(entries, providersIndent + 2));
                CaptureBackup(backups, ref backupDirty, BackupKey(profile, "prov", LlmItemId), null);
                return true;
            }

            int ourStart = -1, ourEnd = -1;
            for (int i = providersLine + 1; i < provBlockEnd; i++)
            {
                string key;
                int indent;
                // Only a key at the providers' child indent counts, so a nested key named
                // tss-local deeper in another provider is ignored.
                if (!IsKeyLine(lines[i], out key, out indent) || indent != childIndent || key != ProviderId)
                { continue; }
                ourStart = i;
                ourEnd = BlockEnd(lines, i, indent, provBlockEnd);
                break;
            }

            List<string> ours = BuildProviderBlock(entries, childIndent);
            if (ourStart < 0)
            {
                CaptureBackup(backups, ref backupDirty, BackupKey(profile, "prov", LlmItemId), null);
                // Appending at the block end puts this tool's provider after the user's existing
                // providers.
                lines.InsertRange(provBlockEnd, ours);
                return true;
            }

            string existing = JoinLines(lines, ourStart, ourEnd);
            // A same-named provider with another baseURL is the user's, so its text is kept for
            // restoring on removal.
            if (!IsOurProviderBlock(existing))
            {
                CaptureBackup(backups, ref backupDirty, BackupKey(profile, "prov", LlmItemId), existing);
            }
            lines.RemoveRange(ourStart, ourEnd - ourStart);
            lines.InsertRange(ourStart, ours);
            return true;
        }

        /// <summary>
        /// Removes (or restores) what <see cref="MergePatchFile"/> wrote for one profile.
        /// </summary>
        private static bool UnmergePatchFile(string profile, string path, out string error)
        {
            List<string> lines;
            if (!TryReadLines(path, out lines, out error)) { return false; }

            // Backups are read from persisted state, so restore uses what the last successful
            // Apply saved, not an in-memory copy.
            Dictionary<string, string> backup = IntegrationStateStore.Get("dsh").Backup;
            bool changed = false;

            int start, end;
            FindPatchItem(lines, LlmItemId, out start, out end);
            if (start >= 0)
            {
                int providersLine, providersIndent;
                FindProvidersLine(lines, start, end, out providersLine, out providersIndent);
                if (providersLine >= 0)
                {
                    int provBlockEnd = BlockEnd(lines, providersLine, providersIndent, end);
                    int childIndent = FirstChildIndent(lines, providersLine + 1, provBlockEnd, providersIndent);
                    for (int i = providersLine + 1; i < provBlockEnd; i++)
                    {
                        string pkey;
                        int pIndent;
                        if (!IsKeyLine(lines[i], out pkey, out pIndent) || pIndent != childIndent
                            || pkey != ProviderId) { continue; }
                        int pEnd = BlockEnd(lines, i, pIndent, provBlockEnd);
                        // A tss-local provider whose baseURL is not the forwarder is the user's
                        // and is left in place.
                        if (!IsOurProviderBlock(JoinLines(lines, i, pEnd))) { break; }
                        lines.RemoveRange(i, pEnd - i);
                        changed = true;

                        string original = RestoreBackupText(backup, BackupKey(profile, "prov", LlmItemId));
                        if (original != null)
                        {
                            // The restored text goes back at the same position the provider held.
                            lines.InsertRange(i, SplitLines(original));
                            break;
                        }

                        // The item was added by this tool: remove it whole, provided no other
                        // provider ended up inside it since.
                        int itemEnd = ItemEnd(lines, start);
                        // The whole item is removed only when it was added by this tool (no item
                        // backup) and no providers remain in it.
                        if (RestoreBackupText(backup, BackupKey(profile, "item", LlmItemId)) != null
                            || !ItemProvidersEmpty(lines, start, itemEnd)) { break; }
                        lines.RemoveRange(start, itemEnd - start);
                        break;
                    }
                }
            }

            FindPatchItem(lines, DefaultModelItemId, out start, out end);
            // Only a default-model item naming this provider is removed, so a user's own item with
            // another provider survives.
            if (start >= 0 && IsOurDefaultModelItem(JoinLines(lines, start, end)))
            {
                lines.RemoveRange(start, end - start);
                string original = RestoreBackupText(backup, BackupKey(profile, "item", DefaultModelItemId));
                if (original != null) { lines.InsertRange(start, SplitLines(original)); }
                changed = true;
            }

            return !changed || TryWriteLines(path, lines, out error);
        }

        // -- Credentials file ------------------------------------------------------------------

        /// <summary>
        /// Adds or replaces <c>TSS_LOCAL_API_KEY</c> (under <c>refs:</c> when the file has a
        /// <c>version</c> key). The user's other entries are left untouched; a file that cannot be
        /// read is left untouched.
        /// </summary>
        private static bool MergeCredentialsFile(
            Dictionary<string, string> backups, ref bool backupDirty, out string error)
        {
            string path = CredentialsPath();
            List<string> lines;
            if (!TryReadLines(path, out lines, out error)) { return false; }

            string existing = FindCredentialValue(lines);
            // A value already equal to the provider id is this tool's, so only a foreign value or
            // absence (null) is recorded.
            if (!string.Equals(existing, ProviderId, StringComparison.Ordinal))
            { CaptureBackup(backups, ref backupDirty, "cred:" + CredentialRef, existing); }

            // Indent 2 places the ref under refs:, the layout used whenever the file has a version
            // key.
            string valueLine = "  " + CredentialRef + ": " + YamlQuote(ProviderId);

            // An empty or missing file gets the versioned layout with a refs mapping.
            if (lines.Count == 0)
            {
                lines.Add("version: 1");
                lines.Add("refs:");
                lines.Add(valueLine);
                return TryWriteLines(path, lines, out error);
            }

            int versionLine = -1, refsLine = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string key;
                int indent;
                if (!IsKeyLine(lines[i], out key, out indent) || indent != 0) { continue; }
                if (key == "version" && versionLine < 0) { versionLine = i; }
                if (key == "refs" && refsLine < 0) { refsLine = i; }
            }

            // A version key means the file keeps refs under a refs: mapping; without one, refs sit
            // flat at the top level.
            if (versionLine >= 0)
            {
                if (refsLine < 0) { lines.InsertRange(versionLine + 1, new[] { "refs:", valueLine }); }
                else { UpsertRef(lines, refsLine, valueLine); }
            }
            else
            {
                // Flat refs sit at the top level, so the line goes in without the refs indent.
                UpsertFlatRef(lines, valueLine.TrimStart());
            }

            return TryWriteLines(path, lines, out error);
        }

        private static string FindCredentialValue(List<string> lines)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                string key; int indent;
                if (!IsKeyLine(lines[i], out key, out indent) || key != CredentialRef) { continue; }
                // A top-level ref is read directly; a nested one counts only when it lies inside
                // the top-level refs block.
                if (indent == 0) { return Unquote(SplitKeyValue(lines[i]).Value); }
                int refsLine;
                if (TryFindTopKey(lines, "refs", out refsLine))
                {
                    int refsEnd = BlockEnd(lines, refsLine, 0, lines.Count);
                    if (i > refsLine && i < refsEnd) { return Unquote(SplitKeyValue(lines[i]).Value); }
                }
            }
            return null;
        }

        private static void UpsertRef(List<string> lines, int refsLine, string valueLine)
        {
            int refsEnd = BlockEnd(lines, refsLine, 0, lines.Count);
            for (int i = refsLine + 1; i < refsEnd; i++)
            {
                string key; int indent;
                // Only direct children of refs at indent 2 are matched, the same indent valueLine
                // is written at.
                if (!IsKeyLine(lines[i], out key, out indent) || indent != 2) { continue; }
                if (key != CredentialRef) { continue; }
                lines[i] = valueLine;
                return;
            }
            // A refs block without this ref gets it as its first child.
            lines.Insert(refsLine + 1, valueLine);
        }

        private static void UpsertFlatRef(List<string> lines, string valueLine)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                string key; int indent;
                if (!IsKeyLine(lines[i], out key, out indent) || indent != 0) { continue; }
                if (key != CredentialRef) { continue; }
                lines[i] = valueLine;
                return;
            }
            lines.Add(valueLine);
        }

        /// <summary>
        /// Puts the remembered original value back, or removes this tool's line when there was no
        /// original. A missing file, or one that cannot be read, is left alone rather than rewritten;
        /// a read or write failure returns <c>false</c>.
        /// </summary>
        private static bool UnmergeCredentialsFile(out string error)
        {
            error = null;
            string path = CredentialsPath();
            // A missing file is not recreated just to remove a line.
            if (!File.Exists(path)) { return true; }
            List<string> lines;
            if (!TryReadLines(path, out lines, out error)) { return false; }

            string original = RestoreBackupText(
                IntegrationStateStore.Get("dsh").Backup, "cred:" + CredentialRef);

            bool changed = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string key; int indent;
                if (!IsKeyLine(lines[i], out key, out indent) || key != CredentialRef) { continue; }
                // A ref holding another value is the user's own, so the file is left unchanged.
                if (!string.Equals(Unquote(SplitKeyValue(lines[i]).Value), ProviderId, StringComparison.Ordinal)) { break; }
                if (indent == 0)
                {
                    // Restoring a null original removes the line; a non-null one is written back
                    // quoted, even if the user had it unquoted.
                    if (original != null) { lines[i] = CredentialRef + ": " + YamlQuote(original); }
                    else { lines.RemoveAt(i); }
                    changed = true;
                    break;
                }
                int refsLine;
                if (!TryFindTopKey(lines, "refs", out refsLine)) { break; }
                int refsEnd = BlockEnd(lines, refsLine, 0, lines.Count);
                // A ref outside the refs block is not this tool's line, so the file is left
                // unchanged.
                if (i <= refsLine || i >= refsEnd) { break; }
                if (original != null) { lines[i] = "  " + CredentialRef + ": " + YamlQuote(original); }
                else { lines.RemoveAt(i); }
                changed = true;
                break;
            }

            return !changed || TryWriteLines(path, lines, out error);
        }

        // -- Declaration builders --------------------------------------------------------------

        /// <summary>The add-only <c>llm-pi-ai</c> item, with the <c>config</c> mapping at indent 2.</summary>
        private static List<string> BuildLlmPiAiItemLines(IReadOnlyList<AgentModelEntry> entries)
        {
            List<string> block = new List<string> { "- id: " + LlmItemId };
            block.AddRange(BuildProvidersBlock(entries, 2));
            return block;
        }

        private static List<string> BuildProvidersBlock(IReadOnlyList<AgentModelEntry> entries, int indent)
        {
            string pad = new string(' ', indent);
            List<string> block = new List<string> { pad + "config:", pad + "  providers:" };
            block.AddRange(BuildProviderBlock(entries, indent + 4));
            return block;
        }

        /// <summary>
        /// The <c>tss-local</c> provider declaration: an openai-compatible endpoint at the local
        /// forwarder, with one model per entry. Entries without an id are skipped so a blank row
        /// cannot produce an empty model.
        /// </summary>
        private static List<string> BuildProviderBlock(IReadOnlyList<AgentModelEntry> entries, int indent)
        {
            string pad = new string(' ', indent);
            List<string> block = new List<string>
            {
                pad + ProviderId + ":",
                pad + "  displayName: " + YamlQuote("Token超充站"),
                pad + "  apiKeyEnv: " + CredentialRef,
                pad + "  api: openai-completions",
                pad + "  baseURL: " + ForwarderBaseUrl,
                pad + "  compat:",
                pad + "    supportsDeveloperRole: false",
                pad + "    maxTokensField: max_tokens",
                pad + "  models:"
            };
            foreach (AgentModelEntry entry in entries)
            {
                if (entry == null || string.IsNullOrEmpty(entry.Id)) { continue; }
                block.Add(pad + "    - id: " + YamlQuote(entry.Id));
                block.Add(pad + "      name: " + YamlQuote(entry.Id));
                // Limits are emitted only when positive, so a model with no known figure keeps DSH's default.
                if (entry.MaxInputTokens > 0)
                { block.Add(pad + "      contextWindow: " + entry.MaxInputTokens.ToString()); }
                if (entry.MaxOutputTokens > 0)
                { block.Add(pad + "      maxTokens: " + entry.MaxOutputTokens.ToString()); }
                if (entry.SupportsImages) { block.Add(pad + "      input: [text, image]"); }
            }
            return block;
        }

        /// <summary>The <c>agent-default-model</c> item binding this profile's agent to this fleet's first model.</summary>
        private static List<string> BuildDefaultModelItemLines(string modelId)
        {
            return new List<string>
            {
                "- id: " + DefaultModelItemId,
                "  config:",
                "    provider: " + ProviderId,
                "    model: " + YamlQuote(modelId)
            };
        }

        private static string YamlQuote(string value)
        {
            // Backslashes are escaped before quotes; the reverse order would double the backslash
            // added for each quote.
            string escaped = value.Replace("\\", "\\\\").Replace("\"", "\\\"");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Whether a provider block (as text) is this tool's, recognised by a <c>baseURL</c> exactly
        /// equal to the forwarder URL.
        /// </summary>
        private static bool IsOurProviderBlock(string blockText)
        {
            foreach (string raw in SplitLines(blockText))
            {
                string trimmed = raw.TrimStart();
                if (!trimmed.StartsWith("baseURL:", StringComparison.Ordinal)) { continue; }
                // Only the first baseURL line decides, so a block is judged by its own endpoint,
                // not by one nested later.
                return string.Equals(Unquote(trimmed.Substring("baseURL:".Length).Trim()),
                    ForwarderBaseUrl, StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>Whether any <c>baseURL</c> inside a whole <c>llm-pi-ai</c> item points at the forwarder.</summary>
        private static bool ItemPointsAtForwarder(List<string> lines, int itemStart, int itemEnd)
        {
            for (int i = itemStart; i < itemEnd; i++)
            {
                string trimmed = lines[i].TrimStart();
                if (trimmed.StartsWith("baseURL:", StringComparison.Ordinal)
                    && string.Equals(Unquote(trimmed.Substring("baseURL:".Length).Trim()),
                        ForwarderBaseUrl, StringComparison.Ordinal))
                { return true; }
            }
            return false;
        }

        /// <summary>
        /// Whether an item block (as text) is this tool's own default-model item, recognised by a
        /// <c>provider</c> that names the forwarder. A user's equally-named item with another
        /// provider is left unclaimed on removal.
        /// </summary>
        private static bool IsOurDefaultModelItem(string itemText)
        {
            foreach (string raw in SplitLines(itemText))
            {
                string trimmed = raw.TrimStart();
                if (!trimmed.StartsWith("provider:", StringComparison.Ordinal)) { continue; }
                // The first provider line decides ownership.
                return string.Equals(Unquote(trimmed.Substring("provider:".Length).Trim()),
                    ProviderId, StringComparison.Ordinal);
            }
            return false;
        }

        // -- Line-oriented YAML helpers --------------------------------------------------------
        //
        // DSH patch files are plain structured yaml this tool edits as text: it reads the lines,
        // transforms them, and writes them back. Items and their keys are found by indentation.
        // `#` comments are treated as lines that never contribute keys.

        private static bool TryReadLines(string path, out List<string> lines, out string error)
        {
            lines = new List<string>();
            error = null;
            try
            {
                // A missing file reads as empty so Apply can create it.
                if (!File.Exists(path)) { return true; }
                string text = File.ReadAllText(path, Encoding.UTF8);
                if (!string.IsNullOrEmpty(text))
                { lines.AddRange(text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n')); }
                return true;
            }
            catch (Exception ex)
            {
                error = "无法读取配置文件（" + ex.Message + "），未做任何改动。路径：" + path;
                return false;
            }
        }

        private static bool TryWriteLines(string path, List<string> lines, out string error)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) { Directory.CreateDirectory(dir); }
                StringBuilder sb = new StringBuilder();
                foreach (string line in lines) { sb.Append(line).Append('\n'); }
                // UTF-8 is written without a byte-order mark, and line endings always become LF.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = "无法写入配置文件（" + ex.Message + "）。路径：" + path;
                return false;
            }
        }

        /// <summary>
        /// The item whose <c>id</c> (or <c>name</c>) matches, as [start, end) line indices. A name
        /// ending in <c>"/dsh-&lt;id&gt;"</c> also matches.
        /// </summary>
        private static void FindPatchItem(List<string> lines, string itemId, out int start, out int end)
        {
            start = -1;
            end = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (!IsItemStart(lines[i])) { continue; }
                // An item's `id` may be attached to the dash line or start the first key line.
                bool match = MatchesId(lines[i].Substring(2).Trim(), itemId);
                if (!match)
                {
                    // Only the next two lines are searched, so an id placed further down an item
                    // is not found.
                    for (int j = i + 1; j < Math.Min(i + 3, lines.Count); j++)
                    {
                        if (IsItemStart(lines[j])) { break; }
                        if (MatchesId(lines[j].Trim(), itemId)) { match = true; break; }
                    }
                }
                if (match)
                {
                    start = i;
                    end = ItemEnd(lines, i);
                    return;
                }
            }
        }

        private static bool MatchesId(string text, string itemId)
        {
            string key;
            int indent;
            if (!IsKeyLine(text, out key, out indent)) { return false; }
            if (key != "id" && key != "name") { return false; }
            string value = Unquote(SplitKeyValue(text).Value).Trim();
            return string.Equals(value, itemId, StringComparison.Ordinal)
                || (key == "name" && value.EndsWith("/dsh-" + itemId, StringComparison.Ordinal));
        }

        private static int ItemEnd(List<string> lines, int start)
        {
            // An item runs until the next top-level "- " line or the end of the file.
            for (int i = start + 1; i < lines.Count; i++) { if (IsItemStart(lines[i])) { return i; } }
            return lines.Count;
        }

        /// <summary>The <c>providers</c> key inside an item, when there is one.</summary>
        private static void FindProvidersLine(
            List<string> lines, int itemStart, int itemEnd, out int providersLine, out int providersIndent)
        {
            providersLine = -1;
            providersIndent = -1;
            for (int i = itemStart + 1; i < itemEnd; i++)
            {
                string key;
                int indent;
                if (!IsKeyLine(lines[i], out key, out indent) || key != "providers") { continue; }
                providersLine = i;
                providersIndent = indent;
                return;
            }
        }

        /// <summary>
        /// The exclusive end of the block owned by the key at <paramref name="ownerLine"/>: the first
        /// following content line at or above the owner's indent, capped at <paramref name="limit"/>.
        /// Comment and blank lines belong to the preceding block, so they never end one early.
        /// </summary>
        private static int BlockEnd(List<string> lines, int ownerLine, int ownerIndent, int limit)
        {
            for (int i = ownerLine + 1; i < limit; i++)
            {
                if (IsBlankOrComment(lines[i])) { continue; }
                // Tabs and spaces each count as one indent column.
                if (IndentOf(lines[i]) <= ownerIndent) { return i; }
            }
            return limit;
        }

        private static int FirstChildIndent(List<string> lines, int start, int end, int minIndent)
        {
            for (int i = start; i < end; i++)
            {
                string key;
                int indent;
                if (IsKeyLine(lines[i], out key, out indent) && indent > minIndent) { return indent; }
            }
            return -1;
        }

        /// <summary>Whether an item's <c>providers</c> holds no provider entries.</summary>
        private static bool ItemProvidersEmpty(List<string> lines, int itemStart, int itemEnd)
        {
            int providersLine, providersIndent;
            FindProvidersLine(lines, itemStart, itemEnd, out providersLine, out providersIndent);
            if (providersLine < 0) { return true; }
            // A providers key whose following lines hold no deeper key counts as empty.
            return FirstChildIndent(lines, providersLine + 1, itemEnd, providersIndent) < 0;
        }

        private static bool TryFindTopKey(List<string> lines, string wanted, out int lineIndex)
        {
            lineIndex = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string key;
                int indent;
                if (IsKeyLine(lines[i], out key, out indent) && indent == 0 && key == wanted) { lineIndex = i; return true; }
            }
            return false;
        }

        /// <summary>An item of the top-level sequence is a <c>- </c> line at indent 0.</summary>
        private static bool IsItemStart(string line)
        {
            return line.Length >= 2 && line[0] == '-' && (line[1] == ' ' || line[1] == '\t');
        }

        private static bool IsBlankOrComment(string line)
        {
            string trimmed = line.TrimStart();
            return trimmed.Length == 0 || trimmed[0] == '#';
        }

        private static int IndentOf(string line)
        {
            int i = 0;
            while (i < line.Length && (line[i] == ' ' || line[i] == '\t')) { i++; }
            return i;
        }

        /// <summary>
        /// Whether a line is a plain <c>key: value</c> line, and at what indent. Keys with spaces or
        /// quotes are never matched.
        /// </summary>
        private static bool IsKeyLine(string line, out string key, out int indent)
        {
            key = null;
            indent = IndentOf(line);
            string content = line.Substring(indent);
            if (content.Length == 0) { return false; }
            // Sequence items and flow collections are not key lines, so "- id: x" is handled by
            // item detection instead.
            if (content[0] == '#' || content[0] == '-' || content[0] == '[' || content[0] == '{') { return false; }
            int colon = content.IndexOf(':');
            if (colon <= 0) { return false; }
            string candidate = content.Substring(0, colon).Trim();
            if (candidate.Length == 0 || candidate.IndexOf(' ') >= 0
                || candidate.IndexOf('\'') >= 0 || candidate.IndexOf('"') >= 0) { return false; }
            if (colon + 1 < content.Length)
            {
                char after = content[colon + 1];
                if (after != ' ' && after != '\t' && after != '\r' && after != '\n') { return false; }
            }
            key = candidate;
            return true;
        }

        /// <summary>A line's key and everything after its first colon, both trimmed.</summary>
        private static KeyValuePair<string, string> SplitKeyValue(string text)
        {
            int colon = text.IndexOf(':');
            if (colon < 0) { return new KeyValuePair<string, string>(text.Trim(), ""); }
            return new KeyValuePair<string, string>(
                text.Substring(0, colon).Trim(), text.Substring(colon + 1).Trim());
        }

        private static string Unquote(string value)
        {
            if (value.Length >= 2)
            {
                // Only matching outer quotes are stripped; escapes inside are left as written.
                if ((value[0] == '"' && value[value.Length - 1] == '"') || (value[0] == '\'' && value[value.Length - 1] == '\''))
                { return value.Substring(1, value.Length - 2); }
            }
            return value;
        }

        private static string JoinLines(List<string> lines, int start, int end)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < end; i++)
            {
                sb.Append(lines[i]);
                // No trailing newline, so JoinLines and SplitLines round-trip the same line list.
                if (i < end - 1) { sb.Append('\n'); }
            }
            return sb.ToString();
        }

        private static List<string> SplitLines(string text)
        { return new List<string>(text.Replace("\r\n", "\n").Split('\n')); }

        /// <summary>
        /// The backup key of a block: the profile name keeps its backup apart from the other
        /// profiles sharing this tool's state entry, then the block's kind (<c>item</c> or
        /// <c>prov</c>) and id.
        /// </summary>
        private static string BackupKey(string profile, string kind, string id)
        { return profile + ":" + kind + ":" + id; }

        /// <summary>
        /// Records a block's pristine text the first time it is about to be replaced: null when no
        /// block of that kind existed, the original text otherwise. Repeated applies capture no
        /// further backups, so the recorded values always stay the user's originals.
        /// </summary>
        private static void CaptureBackup(
            Dictionary<string, string> backups, ref bool backupDirty, string key, string original)
        {
            // The first capture wins; later applies see this tool's own text and must not replace
            // the original.
            if (backups.ContainsKey(key)) { return; }
            backups[key] = original;
            backupDirty = true;
        }

        /// <summary>The recorded original, or null when this tool added that block to the file.</summary>
        private static string RestoreBackupText(Dictionary<string, string> backup, string key)
        {
            string original;
            // A key recorded with a null value and a missing key both return null, meaning no
            // original to restore.
            if (backup != null && backup.TryGetValue(key, out original)) { return original; }
            return null;
        }
    }
}
