/*
 * Points a locally installed command-line agent at the local proxy by writing an
 * "openai-compatible" provider entry into two JSON settings files, and takes it out again on
 * revert or purge. Both paths come from ProvidersPath, with the model catalog always placed beside
 * providers.json. Apply reads each file as an ordered key list, backs up any foreign entry it is
 * about to replace, writes providers.json and then models.json, and saves the backups after each
 * successful write. RemoveAll strips our current and legacy entries from both files, restores
 * backed-up originals, and clears the backup only when every file was handled. An entry counts as
 * ours only when its baseUrl exactly matches the current or the legacy address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// Cline CLI（cline 命令）集成：把本机代理写成 "openai-compatible" provider（OpenAI Chat Completions 协议）。
    ///
    /// 两份配置文件：
    ///   ① providers.json:        ~/.cline/data/settings/providers.json
    ///        结构 { version, modes, providers: { "openai-compatible": { settings: { ... }, updatedAt, tokenSource } } }；
    ///        若旧条目是我们写的且带有 settings.model，则沿用该模型。
    ///   ② models.json:           ~/.cline/data/settings/models.json（catalog）
    ///        结构 { version, providers: { "openai-compatible": { provider: {...}, models: { model id -> ModelInfo } } } }
    /// 写入前备份非我们写入的原条目；剥离时若有备份则还原。
    ///
    /// 环境变量覆盖（用于测试）：
    ///   CLINE_DATA_DIR=<dir>             → providers.json = <dir>\settings\providers.json, models.json = <dir>\settings\models.json
    ///   CLINE_DIR=<dir>                  → providers.json = <dir>\data\settings\providers.json, models.json = <dir>\data\settings\models.json
    ///   CLINE_PROVIDER_SETTINGS_PATH=<p> → providers.json = <p>，models.json = 同目录下的 models.json
    /// </summary>
    internal sealed class ClineTool : IAgentTool
    {
        /// <summary>
        /// IsOurs and LooksLikeOurs compare against this exact string, so changing it leaves
        /// entries written earlier unrecognised: the next Apply would back them up as foreign, and
        /// RemoveAll would not strip them.
        /// </summary>
        internal static string ClineBaseUrl
        {
            get
            {
                return "http://127.0.0.1:9317/v1/tss";
            }
        }

        // 写入我们的集成条目时用的 provider ID。
        private const string ProviderId = "openai-compatible";

        // 历史版本写入的 provider ID（baseUrl 指向 /v1）；Apply 与剥离时都会清掉属于我们的旧条目。
        private const string LegacyProviderId = "tss-local";

        // 历史版本使用的入口地址。
        private const string LegacyClineBaseUrl = "http://127.0.0.1:9317/v1";

        /// <summary>
        /// Also serves as the IntegrationStateStore key under which the backups of replaced entries
        /// are kept.
        /// </summary>
        public string Key { get { return "cline"; } }
        public string DisplayName { get { return "Cline"; } }

        // ---------- 路径解析（支持环境变量覆盖，便于测试） ----------

        internal static string ProvidersPath()
        {
            // Precedence is full-path override, then data directory, then base directory, then the
            // user-profile default; whitespace-only values are ignored and the rest are trimmed.
            // Example: CLINE_DIR set to "C:\t" yields "C:\t\data\settings\providers.json".
            string fullEnv = Environment.GetEnvironmentVariable("CLINE_PROVIDER_SETTINGS_PATH");
            if (!string.IsNullOrWhiteSpace(fullEnv)) return fullEnv.Trim();
            string dataEnv = Environment.GetEnvironmentVariable("CLINE_DATA_DIR");
            if (!string.IsNullOrWhiteSpace(dataEnv))
                return Path.Combine(dataEnv.Trim(), "settings", "providers.json");
            string dirEnv = Environment.GetEnvironmentVariable("CLINE_DIR");
            if (!string.IsNullOrWhiteSpace(dirEnv))
                return Path.Combine(dirEnv.Trim(), "data", "settings", "providers.json");
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".cline", "data", "settings", "providers.json");
        }

        internal static string CatalogPath()
        {
            // The catalog path follows ProvidersPath, so any of the three overrides also moves
            // models.json into the same directory.
            string providersPath = ProvidersPath();
            try
            {
                string dir = Path.GetDirectoryName(providersPath);
                if (!string.IsNullOrEmpty(dir)) return Path.Combine(dir, "models.json");
            }
            catch (Exception) { }
            // Reached when the providers path has no directory part, such as a bare file name;
            // both files then resolve to the same path.
            return providersPath; // 极端兜底
        }

        // ---------- IAgentTool ----------

        public AgentInstallInfo Detect()
        {
            // Tries three checks in order and stops at the first hit; a null result means not
            // installed. Version is never filled in here.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string configPath = ProvidersPath();

            bool found = false;
            string installDir = null;

            // 1) npm 全局安装的命令垫片 / WinGet 链接（固定位置）
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Fixed locations where a global package-manager install leaves its command shim or
            // link; the first one that exists sets InstallDirectory.
            string[] shims = new string[]
            {
                Path.Combine(appData, "npm", "cline.cmd"),
                Path.Combine(local, "Microsoft", "WinGet", "Links", "cline.exe")
            };
            foreach (string shim in shims)
            {
                try
                {
                    // An exception on one candidate is swallowed so the next candidate is still
                    // checked.
                    if (File.Exists(shim))
                    {
                        found = true;
                        installDir = Path.GetDirectoryName(shim);
                        break;
                    }
                }
                catch (Exception) { }
            }

            // 2) 以上都没命中：回退到 where 命令
            if (!found)
            {
                // Searched only when neither shim exists, because starting a process costs more
                // than the file checks.
                string resolved = FindOnPath("cline");
                if (!string.IsNullOrEmpty(resolved))
                {
                    found = true;
                    installDir = Path.GetDirectoryName(resolved);
                }
            }

            // 3) 以上都没命中：配置文件（或它的父目录）存在也算
            if (!found)
            {
                try
                {
                    // A settings file or its folder alone counts as installed, but
                    // InstallDirectory then stays null.
                    found = File.Exists(configPath) || Directory.Exists(Path.GetDirectoryName(configPath));
                }
                catch (Exception) { found = false; }
            }

            if (!found) return null;

            return new AgentInstallInfo
            {
                Key = Key,
                DisplayName = DisplayName,
                Version = null,
                InstallDirectory = installDir,
                ConfigPath = configPath
            };
        }

        // 用 where 命令查找 PATH 中的可执行文件，返回第一条全路径
        private static string FindOnPath(string fileName)
        {
            try
            {
                // Runs the shell's where command with /d, which skips AutoRun scripts, and
                // captures its output without showing a window.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/d /c where " + fileName,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return null;
                    // where prints one match per line; only the first is kept, and the output is
                    // read before waiting so a full pipe cannot stall the child.
                    string first = p.StandardOutput.ReadLine();
                    // Waits at most 3000 ms after the first line; any exception while starting or
                    // reading makes the lookup return null.
                    p.WaitForExit(3000);
                    return string.IsNullOrWhiteSpace(first) ? null : first.Trim();
                }
            }
            catch (Exception) { return null; }
        }

        public AgentApplyResult Apply(AgentInstallInfo install,
            IReadOnlyList<AgentModelEntry> entries,
            IReadOnlyCollection<string> ownedIds)
        {
            // An empty list, or a first entry with no Id, is treated as a request to remove the
            // integration, the same path Revert takes; only the first entry is checked here, and
            // later empty entries are skipped when building the catalog.
            if (entries == null || entries.Count == 0 || string.IsNullOrEmpty(entries[0].Id))
            {
                return RemoveAll(install);
            }

            string providersPath = ProvidersPath();
            string catalogPath = CatalogPath();

            // The stored backup may be null on first use; it maps keys such as
            // "providers:openai-compatible" to the JSON text of the replaced entry.
            Dictionary<string, string> backups = IntegrationStateStore.Get(Key).Backup;
            // Backups are copied into a working dictionary so a failed write leaves the stored
            // backups untouched. They are persisted once providers.json has been written, and
            // again after models.json.
            Dictionary<string, string> workingBackups = new Dictionary<string, string>(StringComparer.Ordinal);
            if (backups != null)
            {
                foreach (KeyValuePair<string, string> kv in backups) workingBackups[kv.Key] = kv.Value;
            }
            // Set only by CaptureOriginal when a new original was recorded, so unchanged backups
            // are never rewritten.
            bool backupDirty = false;

            try
            {
                // --- ① providers.json：写入 providers.openai-compatible ---
                List<KeyValuePair<string, object>> pRoot;
                string error;
                // An unreadable or non-object providers.json fails here, before either file or the
                // backup has been touched.
                if (!TryReadRoot(providersPath, out pRoot, out error))
                {
                    return AgentApplyResult.Failure(error);
                }
                // Throws when "providers" exists but is not an object; the outer catch turns that
                // into a Failure.
                Dictionary<string, object> pProviders = TakeOrCreateMap(pRoot, "providers");

                // 备份原始条目（如果旧值不是我们写的、且备份里还没记录过）
                object pOriginal;
                // pOriginal stays null when the entry is absent, and CaptureOriginal then records
                // nothing.
                pProviders.TryGetValue(ProviderId, out pOriginal);
                // This backup key must match the one RemoveAll passes to StripEntry, or a removal
                // would not find the original to restore.
                CaptureOriginal(workingBackups, ref backupDirty,
                    "providers:openai-compatible", pOriginal, IsOurs(pOriginal));

                // 条目形态：{ settings: {...}, updatedAt, tokenSource }
                Dictionary<string, object> pEntry = BuildSettingsEntry();

                // 若旧条目是我们写的且带有模型，沿用该模型，避免覆盖后模型被重置。
                string ourOldModel = IsOurs(pOriginal) ? ExtractPersistedModel(pOriginal) : null;
                // Keeps a model the user chose under our earlier entry; for example a stored
                // settings.model of " m1 " comes back trimmed as "m1" and is written into the new
                // settings.
                if (ourOldModel != null)
                {
                    Dictionary<string, object> ourSettings = (Dictionary<string, object>)pEntry["settings"];
                    ourSettings["model"] = ourOldModel;
                }
                // Replaces the whole entry, so any fields the old entry had beyond those rebuilt
                // here are dropped.
                pProviders[ProviderId] = pEntry;

                // 清掉历史版本写入的 tss-local 条目。
                object pLegacyOriginal;
                // The legacy entry is removed only when its baseUrl equals the legacy address; a
                // foreign entry under that ID is left alone.
                if (pProviders.TryGetValue(LegacyProviderId, out pLegacyOriginal) && IsLegacyOurs(pLegacyOriginal))
                {
                    pProviders.Remove(LegacyProviderId);
                }

                // 缺少 version 时补上 version 与 modes。
                EnsureFreshSkeleton(pRoot, true);
                // providers.json is written before models.json is read. A failure on the catalog
                // therefore returns an error after providers.json has already changed, so the
                // user's original entry is saved first.
                if (!ModelsJsonDocument.TryWriteObjectRoot(providersPath, pRoot, out error))
                {
                    return AgentApplyResult.Failure(error);
                }
                // Saving the backup here means a later failure on models.json still leaves the
                // replaced providers entry recoverable by RemoveAll.
                if (backupDirty) IntegrationStateStore.SaveBackup(Key, workingBackups);

                // --- ② models.json（catalog）：providers.openai-compatible.provider + 模型清单 ---
                List<KeyValuePair<string, object>> mRoot;
                // If the catalog cannot be read, the call fails even though providers.json has
                // already been rewritten.
                if (!TryReadRoot(catalogPath, out mRoot, out error))
                {
                    return AgentApplyResult.Failure(error);
                }
                Dictionary<string, object> mProviders = TakeOrCreateMap(mRoot, "providers");

                object mOriginal;
                mProviders.TryGetValue(ProviderId, out mOriginal);
                // Catalog entries are judged by provider.baseUrl rather than settings.baseUrl,
                // because the two files shape the entry differently.
                CaptureOriginal(workingBackups, ref backupDirty,
                    "catalog:openai-compatible", mOriginal, LooksLikeOurs(mOriginal));

                // The catalog entry is rebuilt from the given entries each time, so models left
                // out of the list disappear from the catalog.
                mProviders[ProviderId] = BuildCatalogEntry(entries);

                object mLegacyOriginal;
                if (mProviders.TryGetValue(LegacyProviderId, out mLegacyOriginal) && LooksLikeLegacyOurs(mLegacyOriginal))
                {
                    mProviders.Remove(LegacyProviderId);
                }

                // 缺少 version 时补上 version。
                EnsureFreshSkeleton(mRoot, false);
                if (!ModelsJsonDocument.TryWriteObjectRoot(catalogPath, mRoot, out error))
                {
                    return AgentApplyResult.Failure(error);
                }

                // This point is reached only when both writes succeeded. An exception thrown
                // before providers.json was written, including the non-object error from
                // TakeOrCreateMap, returns Failure before any backup is saved.
                if (backupDirty) IntegrationStateStore.SaveBackup(Key, workingBackups);
            }
            catch (Exception ex)
            {
                // Any exception, including the non-object error from TakeOrCreateMap, is reported
                // with its message behind a fixed prefix.
                return AgentApplyResult.Failure("写入 " + DisplayName + " 配置失败：" + ex.Message);
            }

            // Lists each non-empty Id in input order; duplicate Ids appear twice here, while the
            // catalog keeps only the last one's info.
            List<string> applied = new List<string>();
            foreach (AgentModelEntry e in entries)
            {
                if (e != null && !string.IsNullOrEmpty(e.Id)) applied.Add(e.Id);
            }
            return AgentApplyResult.Success(applied);
        }

        /// <summary>
        /// ownedIds is ignored because both entries live under fixed IDs.
        /// </summary>
        public AgentApplyResult Revert(AgentInstallInfo install,
            IReadOnlyCollection<string> ownedIds)
        {
            // Cline 的两个条目都用固定 ID，直接剥离更简单
            return RemoveAll(install);
        }

        public AgentApplyResult PurgeAll(AgentInstallInfo install)
        {
            return RemoveAll(install);
        }

        // 剥离我们写入的条目：providers.json 看 settings.baseUrl、models.json 看 provider.baseUrl；
        // 若条目确实是我们写的就删除它，并在有备份时还原 Apply 之前的原条目；最后清空备份。
        private AgentApplyResult RemoveAll(AgentInstallInfo install)
        {
            // Read once and shared by all four strips, so each restore uses the backup as it stood
            // before this removal.
            Dictionary<string, string> backup = IntegrationStateStore.Get(Key).Backup;

            // The compound &= on bool evaluates both sides, so all four strips run even after one
            // has failed.
            bool stripped = StripEntry(ProvidersPath(), "providers", ProviderId, IsOurs, backup, "providers:openai-compatible");

            stripped &= StripEntry(CatalogPath(), "providers", ProviderId, LooksLikeOurs, backup, "catalog:openai-compatible");

            // 清理历史残留：旧 tss-local（指向 /v1）。
            stripped &= StripEntry(ProvidersPath(), "providers", LegacyProviderId, IsLegacyOurs, backup, "providers:tss-local");
            stripped &= StripEntry(CatalogPath(), "providers", LegacyProviderId, LooksLikeLegacyOurs, backup, "catalog:tss-local");

            // A file that could not be read, parsed or written back keeps the backup, so a later
            // removal can still restore from it.
            if (!stripped) return AgentApplyResult.Failure("清理 " + DisplayName + " 配置失败：配置文件无法读取、不是合法的 JSON 对象或无法写回。");

            // The backup is cleared whenever it held anything, even if a strip found no entry of
            // ours. Later removals then have nothing to restore.
            if (backup != null && backup.Count > 0) IntegrationStateStore.SaveBackup(Key, null);

            // Success reports no model IDs because nothing remains applied.
            return AgentApplyResult.Success(new List<string>());
        }

        /// <summary>
        /// Returns false when the file cannot be read, parsed or written back. The file is
        /// rewritten only after one of our entries was removed.
        /// </summary>
        private static bool StripEntry(string path, string mapKey, string entryId,
            Func<object, bool> isOurs, Dictionary<string, string> backup, string backupKey)
        {
            try
            {
                List<KeyValuePair<string, object>> root;
                string err;
                // A file that cannot be read or is not a JSON object counts as failure, so
                // RemoveAll keeps the backup.
                if (!TryReadRoot(path, out root, out err)) return false;

                Dictionary<string, object> map = FindValue(root, mapKey) as Dictionary<string, object>;
                // A missing map, a missing entry or a foreign entry counts as success with no
                // write, which keeps the file byte-for-byte unchanged.
                if (map == null || !map.ContainsKey(entryId) || !isOurs(map[entryId])) return true;
                map.Remove(entryId);

                string original;
                // Only a non-null backup is restored; text that fails to parse is dropped, and the
                // entry is still removed.
                if (backup != null && backup.TryGetValue(backupKey, out original) && original != null)
                {
                    object restored;
                    try
                    {
                        restored = new JavaScriptSerializer().DeserializeObject(original);
                    }
                    catch (Exception)
                    {
                        restored = null;
                    }
                    if (restored != null) map[entryId] = restored;
                }

                // The write result becomes the strip result, so a failed write also keeps the
                // backup.
                return TryWriteObjectRoot(path, root);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Both files share these values, so IsOurs and LooksLikeOurs compare against the same
        /// baseUrl that was written.
        /// </summary>
        private static Dictionary<string, object> BuildConnection()
        {
            Dictionary<string, object> conn = new Dictionary<string, object>();
            conn["baseUrl"] = ClineBaseUrl;
            conn["protocol"] = "openai-chat";
            conn["client"] = ProviderId;
            return conn;
        }

        // providers.json 的 openai-compatible 条目：{ settings: { provider, baseUrl, protocol, client, apiKey }, updatedAt, tokenSource }
        private static Dictionary<string, object> BuildSettingsEntry()
        {
            Dictionary<string, object> settings = new Dictionary<string, object>();
            settings["provider"] = ProviderId;
            foreach (KeyValuePair<string, object> kv in BuildConnection()) settings[kv.Key] = kv.Value;
            // The apiKey field is filled with the legacy provider ID string.
            settings["apiKey"] = LegacyProviderId;

            Dictionary<string, object> entry = new Dictionary<string, object>();
            entry["settings"] = settings;
            // Timestamp in UTC with millisecond precision and a literal Z suffix.
            entry["updatedAt"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            entry["tokenSource"] = "manual";
            return entry;
        }

        /// <summary>
        /// 从条目的 settings.model 中取出已落盘的模型 ID；没有有效模型则返回 null。
        /// </summary>
        private static string ExtractPersistedModel(object entry)
        {
            // A missing settings object, a non-string model or a whitespace-only model all give
            // null, so no model is carried over.
            Dictionary<string, object> map = entry as Dictionary<string, object>;
            Dictionary<string, object> settings = map == null ? null : FindValue(map, "settings") as Dictionary<string, object>;
            if (settings == null) return null;
            string model = FindValue(settings, "model") as string;
            if (!string.IsNullOrWhiteSpace(model)) return model.Trim();
            return null;
        }

        private static Dictionary<string, object> BuildCatalogEntry(
            IReadOnlyList<AgentModelEntry> entries)
        {
            // provider 为 { name, baseUrl, protocol, client }，models 为 { [modelId]: ModelInfo }。
            Dictionary<string, object> provider = new Dictionary<string, object>();
            provider["name"] = "Galtevan";
            foreach (KeyValuePair<string, object> kv in BuildConnection()) provider[kv.Key] = kv.Value;

            Dictionary<string, object> models = new Dictionary<string, object>();
            foreach (AgentModelEntry entry in entries)
            {
                if (entry == null || string.IsNullOrEmpty(entry.Id)) continue;
                Dictionary<string, object> info = new Dictionary<string, object>();
                info["name"] = entry.Id;
                // contextWindow is written only for a positive token count; zero or negative
                // values leave the field out.
                if (entry.MaxInputTokens > 0)
                {
                    info["contextWindow"] = entry.MaxInputTokens;
                }
                // Image support adds both the modalities description and the supportsVision flag;
                // text-only models get neither.
                if (entry.SupportsImages)
                {
                    info["modalities"] = new Dictionary<string, object>
                    {
                        { "input", new List<object> { "text", "image" } },
                        { "output", new List<object> { "text" } }
                    };
                    info["supportsVision"] = true;
                }
                // Keyed by Id, so a repeated Id overwrites the info written for the earlier one.
                models[entry.Id] = info;
            }

            Dictionary<string, object> entryNode = new Dictionary<string, object>();
            entryNode["provider"] = provider;
            entryNode["models"] = models;
            return entryNode;
        }

        /// <summary>
        /// Ownership test for providers.json entries: it needs a settings object whose baseUrl
        /// string matches exactly under ordinal comparison, so a value differing only by a trailing
        /// slash or by case is treated as foreign.
        /// </summary>
        private static bool IsOurs(object entry)
        {
            Dictionary<string, object> map = entry as Dictionary<string, object>;
            if (map == null) return false;
            Dictionary<string, object> settings = FindValue(map, "settings") as Dictionary<string, object>;
            if (settings == null) return false;
            object baseUrl;
            if (!settings.TryGetValue("baseUrl", out baseUrl)) return false;
            return string.Equals(baseUrl as string, ClineBaseUrl, StringComparison.Ordinal);
        }

        // --- tss-local（旧入口，指向 /v1）识别 ---
        private static bool IsLegacyOurs(object entry)
        {
            // Same test as IsOurs but against the legacy address, used to clean up entries written
            // under the legacy ID.
            Dictionary<string, object> map = entry as Dictionary<string, object>;
            Dictionary<string, object> settings = map == null ? null : FindValue(map, "settings") as Dictionary<string, object>;
            if (settings == null) return false;
            object baseUrl;
            if (!settings.TryGetValue("baseUrl", out baseUrl)) return false;
            return string.Equals(baseUrl as string, LegacyClineBaseUrl, StringComparison.Ordinal);
        }

        private static bool LooksLikeLegacyOurs(object entry)
        {
            // Catalog counterpart of IsLegacyOurs, reading baseUrl from the provider object.
            Dictionary<string, object> map = entry as Dictionary<string, object>;
            Dictionary<string, object> provider = map == null ? null : FindValue(map, "provider") as Dictionary<string, object>;
            if (provider == null) return false;
            object baseUrl;
            if (!provider.TryGetValue("baseUrl", out baseUrl)) return false;
            return string.Equals(baseUrl as string, LegacyClineBaseUrl, StringComparison.Ordinal);
        }

        private static bool LooksLikeOurs(object entry)
        {
            // Catalog counterpart of IsOurs; a non-string baseUrl fails the comparison and the
            // entry is treated as foreign.
            Dictionary<string, object> map = entry as Dictionary<string, object>;
            if (map == null) return false;
            Dictionary<string, object> provider = FindValue(map, "provider") as Dictionary<string, object>;
            if (provider == null) return false;
            object baseUrl;
            if (!provider.TryGetValue("baseUrl", out baseUrl)) return false;
            return string.Equals(baseUrl as string, ClineBaseUrl, StringComparison.Ordinal);
        }

        // ---------- JSON 读写 ----------

        // 读取 Cline 配置的有序 JSON 对象根，保留原本 version/providers 等其他顶层字段。
        private static bool TryReadRoot(string path, out List<KeyValuePair<string, object>> root, out string error)
        {
            // A null root covers both an unreadable file and JSON whose top level is not an
            // object; the error text includes the path.
            root = ModelsJsonDocument.TryReadObjectRoot(path);
            if (root == null)
            {
                error = "配置文件无法读取或不是合法的 JSON 对象，已跳过（未改动文件）。路径：" + path;
                return false;
            }
            error = null;
            return true;
        }

        private static bool TryWriteObjectRoot(string path, List<KeyValuePair<string, object>> root)
        {
            string ignored;
            // Drops the writer's error text, so callers learn only whether the write succeeded.
            return ModelsJsonDocument.TryWriteObjectRoot(path, root, out ignored);
        }
        // 找到（没有就新建）root 下名为 mapKey 的对象；若存在但不是对象就抛错
        private static Dictionary<string, object> TakeOrCreateMap(List<KeyValuePair<string, object>> root, string mapKey)
        {
            // Uses the first key that matches under ordinal comparison; a missing map is appended
            // at the end of the root so existing key order is kept.
            foreach (KeyValuePair<string, object> pair in root)
            {
                if (string.Equals(pair.Key, mapKey, StringComparison.Ordinal))
                {
                    Dictionary<string, object> existing = pair.Value as Dictionary<string, object>;
                    if (existing == null) throw new InvalidOperationException("配置里的 " + mapKey + " 不是对象，无法安全写入（文件未被改动）。");
                    return existing;
                }
            }
            Dictionary<string, object> created = new Dictionary<string, object>();
            root.Add(new KeyValuePair<string, object>(mapKey, created));
            return created;
        }

        // map[key] 取出来，没有就返回 null
        private static object FindValue(Dictionary<string, object> map, string key)
        {
            object value;
            // Returns null both for a missing key and for a key whose value is JSON null.
            return map.TryGetValue(key, out value) ? value : null;
        }

        // 根里没有 version 时，在开头插入 version:1；includeModes 时再插入空的 modes 对象。
        private static void EnsureFreshSkeleton(List<KeyValuePair<string, object>> root, bool includeModes)
        {
            // Any existing version key, at any position, leaves the root unchanged. Example: a
            // root holding only providers becomes version:1, modes:{}, providers when includeModes
            // is true.
            for (int i = 0; i < root.Count; i++)
            {
                if (string.Equals(root[i].Key, "version", StringComparison.Ordinal)) return;
            }
            root.Insert(0, new KeyValuePair<string, object>("version", 1));
            if (includeModes)
            {
                root.Insert(1, new KeyValuePair<string, object>("modes", new Dictionary<string, object>()));
            }
        }

        // root（KeyValuePair 列表）里 key 对应的值，没有就返回 null
        private static object FindValue(List<KeyValuePair<string, object>> root, string key)
        {
            // Linear search through the ordered root; the first matching key wins.
            foreach (KeyValuePair<string, object> pair in root)
            {
                if (string.Equals(pair.Key, key, StringComparison.Ordinal)) return pair.Value;
            }
            return null;
        }

        // 把原条目序列化为 JSON 存入备份；旧值已是我们的条目、为空，或该条目已有备份，则不存
        private static void CaptureOriginal(Dictionary<string, string> backups, ref bool backupDirty,
            string key, object current, bool isOurs)
        {
            // Entries already ours are never backed up, so RemoveAll never restores one of our own
            // entries.
            if (isOurs) return;
            string serialized = current == null ? null : new JavaScriptSerializer().Serialize(current);
            string existing;
            // The first recorded original wins: a foreign entry that replaced ours after an
            // earlier Apply is not recorded while an older backup remains under this key.
            if (backups.TryGetValue(key, out existing) && existing != null) return;
            if (serialized == null) return;
            // Only the in-memory copy changes here; Apply persists it after each successful file
            // write.
            backups[key] = serialized;
            backupDirty = true;
        }
    }
}
