/*
 * Adds and removes one provider entry, under the id tss-local, inside a tool's JSON config object,
 * and finds where such a tool is installed. Apply reads the root as an ordered key list, backs up
 * any tss-local entry whose base URL is not ForwardBaseUrl, and replaces the entry with a block
 * built by each JsonFlavour. It then lets a subclass set root keys, saves the backup and writes
 * the file. Revert, PurgeAll and an Apply with empty entries run RemoveManagedConfig, which
 * deletes only entries it recognises, restores backed-up ones and clears the backup after a
 * successful write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

namespace ValdeVik.Client.Services.AgentIntegration
{
    // 「JSON 对象里挂一个 provider 条目」一族工具的公共骨架：opencode（含 v2 方言）、pi、reasonix 共用。
    // 用自有标识 id（tss-local）加本地地址判定身份：revert 只删除自己名下的条目，绝不动用户的条目。
    // Apply / Revert 双向构造为精确逆运算；不依赖备份也能安全清理过往写入。
    //
    // 不同格式的差异全部下沉到 JsonFlavour，本类只管「id 匹配、改/删、原子回退」。
    internal abstract class JsonProviderToolBase : IAgentTool
    {
        /// <summary>
        /// Serves three roles: the key of our entry in each provider map, part of the backup key
        /// "&lt;map key&gt;:tss-local", and the apiKey value written by ApplyOptions.
        /// </summary>
        protected const string ProviderId = "tss-local";

        /// <summary>
        /// Names this tool's backup slot in IntegrationStateStore, and is also the command name
        /// looked up on PATH and the base of the npm and WinGet file names in detection.
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// Read only through the default Flavours, so a subclass that overrides Flavours decides
        /// whether this value is used at all.
        /// </summary>
        protected abstract JsonFlavour Flavour { get; }

        protected JsonProviderToolBase(string key)
        {
            Key = key;
        }

        public abstract string DisplayName { get; }

        public abstract AgentInstallInfo Detect();

        /// <summary>
        /// On success, returns the ids of all entries with a non-empty Id, in the given order with
        /// duplicates kept. An exception while building the new root, including a provider map key
        /// that holds a non-object, becomes a Failure before the file is written.
        /// </summary>
        public AgentApplyResult Apply(AgentInstallInfo install, IReadOnlyList<AgentModelEntry> entries, IReadOnlyCollection<string> ownedIds)
        {
            if (install == null || string.IsNullOrEmpty(install.ConfigPath))
            {
                return AgentApplyResult.Failure("没有找到 " + DisplayName + " 的配置文件位置。");
            }

            // 设置里该渠道关闭（或拉下来的是空内容）：走和 Revert 完全相同的清理逻辑，
            // 只摘掉自己名下的 tss-local 条目与我们写过的字段，备份同样原样还原。
            if (entries == null || entries.Count == 0 || string.IsNullOrEmpty(entries[0].Id))
            {
                return RemoveManagedConfig(install);
            }

            List<KeyValuePair<string, object>> root;
            string error;
            // An unreadable file, or one that is not a JSON object, stops Apply without touching
            // it; a missing or blank file reads as an empty root and is created by the write.
            if (!TryReadRoot(install.ConfigPath, out root, out error))
            {
                return AgentApplyResult.Failure(error);
            }

            try
            {
                // 每个工具各自维护一份自己的备份。
                Dictionary<string, string> backup = IntegrationStateStore.Get(Key).Backup;
                // Starts from a copy of the saved backup so that keys recorded by an earlier
                // apply, such as the user's original entry, survive this one.
                Dictionary<string, string> merged = new Dictionary<string, string>(StringComparer.Ordinal);
                if (backup != null)
                {
                    foreach (KeyValuePair<string, string> pair in backup)
                    {
                        merged[pair.Key] = pair.Value;
                    }
                }

                bool backupDirty = false;
                foreach (JsonFlavour flavour in Flavours)
                {
                    Dictionary<string, object> map = TakeOrCreateProviderMap(root, flavour.ProviderMapKey);

                    // 覆盖不属于我们的 tss-local 键之前先备份，revert 时原样还原。
                    object existing;
                    map.TryGetValue(ProviderId, out existing);
                    // An absent entry also counts as not ours, so the first apply records null,
                    // e.g. "provider:tss-local" -> null, which later tells removal there is
                    // nothing to restore. Once our own entry is in place, later applies skip this
                    // and keep the first backup.
                    if (!IsOurs(existing, flavour))
                    {
                        merged[flavour.ProviderMapKey + ":tss-local"] = existing == null
                            ? null
                            : new JavaScriptSerializer().Serialize(existing);
                        backupDirty = true;
                    }

                    // 自有条目：整条替换成我们的条目（重复 apply 天然幂等）。
                    map[ProviderId] = BuildProviderBlock(entries, flavour);
                }

                // 需要由本工具管理的全局键。
                ApplyRootExtras(root, entries, merged, ref backupDirty);

                // The merged backup is saved before the config file is written, and only when some
                // flavour or ApplyRootExtras added to it.
                if (backupDirty)
                {
                    IntegrationStateStore.SaveBackup(Key, merged);
                }
                // The root keeps the file's key order; a provider map that had to be created is
                // appended after all existing keys.
                if (!ModelsJsonDocument.TryWriteObjectRoot(install.ConfigPath, root, out error))
                {
                    return AgentApplyResult.Failure(error);
                }
            }
            catch (Exception ex)
            {
                return AgentApplyResult.Failure("写入 " + DisplayName + " 配置失败：" + ex.Message);
            }

            List<string> ourIds = new List<string>();
            foreach (AgentModelEntry entry in entries)
            {
                if (entry != null && !string.IsNullOrEmpty(entry.Id))
                {
                    ourIds.Add(entry.Id);
                }
            }
            return AgentApplyResult.Success(ourIds);
        }

        public AgentApplyResult Revert(AgentInstallInfo install, IReadOnlyCollection<string> ownedIds)
        {
            return RemoveManagedConfig(install);
        }

        public AgentApplyResult PurgeAll(AgentInstallInfo install)
        {
            // 清空模型清单：移除我们的 provider 条目。
            return RemoveManagedConfig(install);
        }

        /// <summary>
        /// Lets one tool write an entry for several config dialects in the same file; each flavour
        /// gets its own provider map and its own backup key.
        /// </summary>
        protected virtual JsonFlavour[] Flavours
        {
            get { return new[] { Flavour }; }
        }

        // 子类可写入需要管理的全局键；backupDirty 为 true 时父类会把合并备份写盘。
        protected virtual void ApplyRootExtras(
            List<KeyValuePair<string, object>> root,
            IReadOnlyList<AgentModelEntry> entries,
            Dictionary<string, string> mergedBackup,
            ref bool backupDirty)
        {
        }

        // 子类可还原自己在根上的全局键；只动自己管理过的字段，绝不碰其他键。
        // 返回 true 表示根对象有改动。
        protected virtual bool RevertRootExtras(List<KeyValuePair<string, object>> root, Dictionary<string, string> backup)
        {
            return false;
        }

        /// <summary>
        /// Replaces the value in place so the key keeps its position in the written file; a key not
        /// yet present is appended at the end.
        /// </summary>
        protected static void SetRootKey(List<KeyValuePair<string, object>> root, string key, object value)
        {
            for (int i = 0; i < root.Count; i++)
            {
                if (string.Equals(root[i].Key, key, StringComparison.Ordinal))
                {
                    root[i] = new KeyValuePair<string, object>(key, value);
                    return;
                }
            }
            root.Add(new KeyValuePair<string, object>(key, value));
        }

        // 移除本工具写入的条目，并按备份还原用户原有的 tss-local 条目。
        private AgentApplyResult RemoveManagedConfig(AgentInstallInfo install)
        {
            // A missing config path, or a file that cannot be read as a JSON object, counts as
            // nothing to clean and reports success with no ids.
            if (install == null || string.IsNullOrEmpty(install.ConfigPath))
            {
                return AgentApplyResult.Success(new List<string>());
            }

            List<KeyValuePair<string, object>> root;
            string error;
            if (!TryReadRoot(install.ConfigPath, out root, out error))
            {
                return AgentApplyResult.Success(new List<string>());
            }

            // Read once before the loop; it supplies the original entries to restore and decides
            // whether the stored backup needs clearing at the end.
            Dictionary<string, string> backup = IntegrationStateStore.Get(Key).Backup;

            try
            {
                // Root extras are reverted first, and their result seeds changed so that a change
                // there alone still causes a write.
                bool changed = RevertRootExtras(root, backup);

                foreach (JsonFlavour flavour in Flavours)
                {
                    Dictionary<string, object> map = FindValue(root, flavour.ProviderMapKey) as Dictionary<string, object>;
                    // A map that is missing or not an object is skipped here, whereas Apply fails
                    // on a non-object map.
                    if (map == null || !map.ContainsKey(ProviderId))
                    {
                        continue;
                    }

                    object value;
                    map.TryGetValue(ProviderId, out value);
                    if (!IsOurs(value, flavour))
                    {
                        // id 被用户占用了：保守处理，既不删除也不覆盖用户的条目。
                        continue;
                    }

                    map.Remove(ProviderId);
                    changed = true;
                    // An emptied map is dropped from the root; if a backup then restores the
                    // user's entry, TakeOrCreateProviderMap appends a new map at the end, so that
                    // key can move to the last position.
                    if (map.Count == 0)
                    {
                        RemoveKey(root, flavour.ProviderMapKey);
                    }

                    // 若当初备份过用户原有的 tss-local 键，原样还原。
                    string original;
                    // A null backup value, recorded when no entry existed before the first apply,
                    // means nothing is restored; text that no longer parses is skipped the same
                    // way.
                    if (backup != null && backup.TryGetValue(flavour.ProviderMapKey + ":tss-local", out original) && original != null)
                    {
                        object restored;
                        try { restored = new JavaScriptSerializer().DeserializeObject(original); }
                        catch { restored = null; }
                        if (restored != null)
                        {
                            TakeOrCreateProviderMap(root, flavour.ProviderMapKey)[ProviderId] = restored;
                        }
                    }
                }

                // With nothing changed, the file is left untouched and the stored backup is kept.
                if (!changed)
                {
                    return AgentApplyResult.Success(new List<string>());
                }

                if (!ModelsJsonDocument.TryWriteObjectRoot(install.ConfigPath, root, out error))
                {
                    return AgentApplyResult.Failure(error);
                }
            }
            catch (Exception ex)
            {
                return AgentApplyResult.Failure("清理 " + DisplayName + " 配置失败：" + ex.Message);
            }

            // The backup is cleared only after a successful write, so a failed write leaves it
            // available for the next attempt.
            if (backup != null)
            {
                IntegrationStateStore.SaveBackup(Key, null);
            }
            return AgentApplyResult.Success(new List<string>());
        }

        /// <summary>
        /// Returns the existing object under mapKey or appends an empty one; an existing value that
        /// is not an object throws, which both callers turn into a Failure before anything is
        /// written.
        /// </summary>
        private static Dictionary<string, object> TakeOrCreateProviderMap(List<KeyValuePair<string, object>> root, string mapKey)
        {
            foreach (KeyValuePair<string, object> pair in root)
            {
                if (!string.Equals(pair.Key, mapKey, StringComparison.Ordinal))
                {
                    continue;
                }
                Dictionary<string, object> existing = pair.Value as Dictionary<string, object>;
                if (existing == null)
                {
                    throw new InvalidOperationException("配置里的 " + mapKey + " 不是对象，无法安全写入（文件未被改动）。");
                }
                return existing;
            }
            Dictionary<string, object> created = new Dictionary<string, object>();
            root.Add(new KeyValuePair<string, object>(mapKey, created));
            return created;
        }

        /// <summary>
        /// Returns the first value whose key matches exactly (case-sensitive), or null both when
        /// the key is absent and when its value is JSON null.
        /// </summary>
        protected static object FindValue(List<KeyValuePair<string, object>> root, string key)
        {
            foreach (KeyValuePair<string, object> pair in root)
            {
                if (string.Equals(pair.Key, key, StringComparison.Ordinal))
                {
                    return pair.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes only the first matching key; an absent key leaves the list unchanged.
        /// </summary>
        protected static void RemoveKey(List<KeyValuePair<string, object>> root, string key)
        {
            for (int i = 0; i < root.Count; i++)
            {
                if (string.Equals(root[i].Key, key, StringComparison.Ordinal))
                {
                    root.RemoveAt(i);
                    return;
                }
            }
        }

        // 判定一个 provider 条目是否归本工具管理（格式化、空白差异不影响判定）。
        private static bool IsOurs(object block, JsonFlavour flavour)
        {
            // A block that is not a JSON object, such as a string or array under tss-local, is
            // never ours. Example with OpencodeFlavour: {"options":{"baseURL":<ForwardBaseUrl>}}
            // matches, while the same URL at the top level of the block does not.
            Dictionary<string, object> dict = block as Dictionary<string, object>;
            if (dict == null)
            {
                return false;
            }
            // opencode(v2) 把 API 地址嵌在 options/settings 里，扁平格式把它放在顶层。
            object url;
            if (flavour.NestedOptions)
            {
                object options;
                if (!dict.TryGetValue(flavour.OptionsKey, out options))
                {
                    return false;
                }
                Dictionary<string, object> nested = options as Dictionary<string, object>;
                if (nested == null || !nested.TryGetValue(flavour.BaseUrlKey, out url))
                {
                    return false;
                }
            }
            else if (!dict.TryGetValue(flavour.BaseUrlKey, out url))
            {
                return false;
            }
            // Ordinal comparison against the exact string. Any change to the address or port in
            // ForwardBaseUrl makes earlier entries stop being recognised as ours, and they will be
            // treated as user entries.
            return string.Equals(url as string, AgentIntegrationCoordinator.ForwardBaseUrl, StringComparison.Ordinal);
        }

        /// <summary>
        /// Fields are set in the order fixed fields, then options, then models, so a later step
        /// overwrites an earlier key of the same name.
        /// </summary>
        private static Dictionary<string, object> BuildProviderBlock(IReadOnlyList<AgentModelEntry> entries, JsonFlavour flavour)
        {
            Dictionary<string, object> block = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> pair in flavour.FixedFields())
            {
                block[pair.Key] = pair.Value;
            }
            ApplyOptions(flavour, block);
            block[flavour.ModelsKey] = flavour.BuildModels(entries);
            return block;
        }

        private static void ApplyOptions(JsonFlavour flavour, Dictionary<string, object> block)
        {
            // apiKey is set to the provider id. Nested flavours put both fields under OptionsKey,
            // and flat flavours put them at the top of the block, where IsOurs looks for them.
            Dictionary<string, object> optionFields = new Dictionary<string, object>
            {
                { flavour.BaseUrlKey, AgentIntegrationCoordinator.ForwardBaseUrl },
                { "apiKey", ProviderId },
            };
            if (flavour.NestedOptions)
            {
                block[flavour.OptionsKey] = optionFields;
                return;
            }
            foreach (KeyValuePair<string, object> pair in optionFields)
            {
                block[pair.Key] = pair.Value;
            }
        }

        private static bool TryReadRoot(string path, out List<KeyValuePair<string, object>> root, out string error)
        {
            // A null here means the file exists but could not be read or parsed as a JSON object.
            root = ModelsJsonDocument.TryReadObjectRoot(path);
            if (root == null)
            {
                error = "配置文件无法读取或不是合法的 JSON 对象，已跳过（未改动文件）。路径：" + path;
                return false;
            }
            error = null;
            return true;
        }

        // 探测：可执行文件候选 → PATH → 安装目录候选 → 配置文件或其所在目录任一存在。
        protected AgentInstallInfo DetectCore(string[] binaryCandidates, string[] directoryCandidates, string configPath)
        {
            // Checks run in order and the first success decides. installDirectory comes from a
            // found binary or directory and stays null when only the config file or its parent
            // folder shows the tool.
            bool detected = false;
            string installDirectory = null;

            foreach (string candidate in binaryCandidates)
            {
                // A candidate path that makes File.Exists throw is skipped rather than ending
                // detection.
                try
                {
                    if (File.Exists(candidate))
                    {
                        detected = true;
                        installDirectory = Path.GetDirectoryName(candidate);
                        break;
                    }
                }
                catch
                {
                }
            }

            if (!detected)
            {
                // Looks up the tool's Key as a command name with the where command.
                string resolved = FindOnPath(Key);
                if (!string.IsNullOrEmpty(resolved))
                {
                    detected = true;
                    installDirectory = Path.GetDirectoryName(resolved);
                }
            }

            if (!detected)
            {
                foreach (string candidate in directoryCandidates)
                {
                    try
                    {
                        if (Directory.Exists(candidate))
                        {
                            detected = true;
                            installDirectory = candidate;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            if (!detected)
            {
                try { detected = File.Exists(configPath); }
                catch { detected = false; }
            }

            if (!detected)
            {
                try
                {
                    // The parent folder alone counts as detection, e.g. an existing config
                    // directory that does not yet hold the file.
                    string parent = Path.GetDirectoryName(configPath);
                    detected = !string.IsNullOrEmpty(parent) && Directory.Exists(parent);
                }
                catch
                {
                    detected = false;
                }
            }

            // Null means not installed; Version is left unset because no step here reads it.
            if (!detected)
            {
                return null;
            }

            return new AgentInstallInfo
            {
                Key = Key,
                DisplayName = DisplayName,
                Version = null,
                InstallDirectory = installDirectory,
                ConfigPath = configPath,
            };
        }

        // 命令行工具的探测：给定的可执行文件候选 → 以 Key 命名的 npm 垫片与 WinGet 链接 → DetectCore 的其余步骤。
        protected AgentInstallInfo DetectCommandTool(string configPath, params string[] binaryCandidates)
        {
            // The given candidates are checked before the npm shim <AppData>\npm\<Key>.cmd and the
            // WinGet link <LocalAppData>\Microsoft\WinGet\Links\<Key>.exe. No directory candidates
            // are passed, so after PATH only the config file and its folder decide.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            List<string> binaries = new List<string>(binaryCandidates)
            {
                Path.Combine(appData, "npm", Key + ".cmd"),
                Path.Combine(local, "Microsoft", "WinGet", "Links", Key + ".exe"),
            };
            return DetectCore(binaries.ToArray(), new string[0], configPath);
        }

        // 在 PATH 中查找命令名，失败返回 null。
        protected static string FindOnPath(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            // Only letters, digits, '-', '_' and '.' are accepted, so the name cannot add further
            // commands or switches to the cmd command line; e.g. "pi" passes and "pi & x" returns
            // null.
            foreach (char character in fileName)
            {
                if (!char.IsLetterOrDigit(character) && character != '-' && character != '_' && character != '.')
                {
                    return null;
                }
            }
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/d /c where " + fileName,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        return null;
                    }
                    // Only the first path that where prints is used, trimmed; the process then
                    // gets up to 3 seconds to exit.
                    string line = process.StandardOutput.ReadLine();
                    process.WaitForExit(3000);
                    return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
                }
            }
            catch
            {
                return null;
            }
        }
    }

    // 一族格式的差异：供应商条目放在哪个顶层键、baseURL 是扁平字段还是 options 的成员、
    // models 怎么写。新增同族工具只需再实现一个 Flavour。
    internal abstract class JsonFlavour
    {
        public abstract string ProviderMapKey { get; }
        public abstract string BaseUrlKey { get; }
        /// <summary>
        /// Read only when NestedOptions is true; it names the object that holds BaseUrlKey and
        /// apiKey.
        /// </summary>
        public abstract string OptionsKey { get; }
        public abstract bool NestedOptions { get; }
        public abstract string ModelsKey { get; }
        public abstract List<KeyValuePair<string, object>> FixedFields();
        /// <summary>
        /// Produces the value stored under ModelsKey; Apply calls it only after checking that the
        /// first entry has an Id.
        /// </summary>
        public abstract object BuildModels(IReadOnlyList<AgentModelEntry> entries);
    }

    // opencode：供应商条目在顶层 provider，地址在 provider.<id>.options.baseURL。
    // models 是 { "<模型 ID>": { 字段 } } 的对象形式，字段 "name" 同样是模型 ID。
    internal sealed class OpencodeFlavour : JsonFlavour
    {
        public override string ProviderMapKey { get { return "provider"; } }
        public override string BaseUrlKey { get { return "baseURL"; } }
        public override string OptionsKey { get { return "options"; } }
        public override bool NestedOptions { get { return true; } }
        public override string ModelsKey { get { return "models"; } }

        public override List<KeyValuePair<string, object>> FixedFields()
        {
            return new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("npm", "@ai-sdk/openai-compatible"),
                new KeyValuePair<string, object>("name", "Token超充站"),
            };
        }

        /// <summary>
        /// Entries with no Id are skipped, and a repeated Id keeps the last entry's block. Example:
        /// Id "m1" with reasoning, MaxInputTokens 128000 and MaxOutputTokens 0 gives "m1":
        /// {"name":"m1","reasoning":true,"limit":{"context":128000}}.
        /// </summary>
        public override object BuildModels(IReadOnlyList<AgentModelEntry> entries)
        {
            Dictionary<string, object> models = new Dictionary<string, object>();
            foreach (AgentModelEntry entry in entries)
            {
                if (entry == null || string.IsNullOrEmpty(entry.Id))
                {
                    continue;
                }
                Dictionary<string, object> block = new Dictionary<string, object> { { "name", entry.Id } };
                // 支持推理的模型标记 reasoning，让思考内容与正文分开显示。
                if (entry.SupportsReasoning)
                {
                    block["reasoning"] = true;
                }
                // 支持工具调用的模型标记 tool_call。
                if (entry.SupportsToolCall)
                {
                    block["tool_call"] = true;
                }
                // limit：上下文与输出的 token 上限，未知时不写。
                if (entry.MaxInputTokens > 0 || entry.MaxOutputTokens > 0)
                {
                    Dictionary<string, object> limit = new Dictionary<string, object>();
                    if (entry.MaxInputTokens > 0)
                    {
                        limit["context"] = entry.MaxInputTokens;
                    }
                    if (entry.MaxOutputTokens > 0)
                    {
                        limit["output"] = entry.MaxOutputTokens;
                    }
                    block["limit"] = limit;
                }
                models[entry.Id] = block;
            }
            return models;
        }
    }

    // opencode.v2（OpenCode.v2 配置方言）：供应商条目在顶层 providers，
    // 地址在 providers.<id>.settings.baseURL。
    // models 同样是以模型 ID 为键的对象。
    internal sealed class OpencodeV2Flavour : JsonFlavour
    {
        /// <summary>
        /// The map key differs from OpencodeFlavour's "provider", so both entries can sit in one
        /// file with separate backup keys.
        /// </summary>
        public override string ProviderMapKey { get { return "providers"; } }
        public override string BaseUrlKey { get { return "baseURL"; } }
        public override string OptionsKey { get { return "settings"; } }
        public override bool NestedOptions { get { return true; } }
        public override string ModelsKey { get { return "models"; } }

        // v2 方言没有 sdk 选择字段：请求格式由 package 标识决定。
        public override List<KeyValuePair<string, object>> FixedFields()
        {
            return new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("name", "Token超充站"),
                new KeyValuePair<string, object>("package", "@opencode/ai/providers/openai-compatible"),
            };
        }

        // 只写入名称和 limit，不声明能力字段。
        public override object BuildModels(IReadOnlyList<AgentModelEntry> entries)
        {
            // Skips entries with no Id and keeps the last block for a repeated Id, the same way as
            // OpencodeFlavour.
            Dictionary<string, object> models = new Dictionary<string, object>();
            foreach (AgentModelEntry entry in entries)
            {
                if (entry == null || string.IsNullOrEmpty(entry.Id))
                {
                    continue;
                }
                Dictionary<string, object> block = new Dictionary<string, object> { { "name", entry.Id } };
                if (entry.MaxInputTokens > 0 || entry.MaxOutputTokens > 0)
                {
                    Dictionary<string, object> limit = new Dictionary<string, object>();
                    if (entry.MaxInputTokens > 0)
                    {
                        limit["context"] = entry.MaxInputTokens;
                    }
                    if (entry.MaxOutputTokens > 0)
                    {
                        limit["output"] = entry.MaxOutputTokens;
                    }
                    block["limit"] = limit;
                }
                models[entry.Id] = block;
            }
            return models;
        }
    }
}
