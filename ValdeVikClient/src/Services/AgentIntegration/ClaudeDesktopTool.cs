/*
 * Points a desktop app at the local forwarding gateway by writing a fixed set of policy values
 * under a current-user registry key, and undoes this by deleting them and putting back what was
 * there before. Apply captures the prior values only while the gateway base URL is not already one
 * of ours, so repeated applies keep the first backup. That backup is stored through
 * IntegrationStateStore under Key and read back during removal. Apply and removal also toggle one
 * env entry in a user settings JSON file; failures there are swallowed so they never change the
 * registry result. Static test properties can redirect both locations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// Claude Code 桌面版：在 HKCU\SOFTWARE\Policies\Claude 写入网关策略值，让本地代理（127.0.0.1:9317）
    /// 出现在它的模型选择器里；接管前的原值由 IntegrationStateStore 备份。
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822")]
    internal sealed class ClaudeDesktopTool : IAgentTool
    {
        /// <summary>
        /// Path under HKEY_CURRENT_USER; every registry access goes through EffectivePolicyKeyPath
        /// instead of this constant.
        /// </summary>
        private const string PolicyKeyPath = @"SOFTWARE\Policies\Claude";
        // 测试用：集成测试把策略重定向到别的注册表路径，不碰真机
        internal static string TestPolicyKeyPath { get; set; }
        /// <summary>
        /// A null or empty test path falls back to the real key, so clearing TestPolicyKeyPath
        /// restores normal behaviour.
        /// </summary>
        private static string EffectivePolicyKeyPath =>
            !string.IsNullOrEmpty(TestPolicyKeyPath) ? TestPolicyKeyPath : PolicyKeyPath;
        // settings.json 的测试重定向：SyncSettingsOneMGate 写文件，集成测试绝不能碰真机的 ~/.claude/settings.json
        internal static string TestSettingsFilePath { get; set; }
        /// <summary>
        /// Evaluated on every access, so a test path set or cleared between calls takes effect
        /// immediately.
        /// </summary>
        private static string EffectiveSettingsFilePath =>
            !string.IsNullOrEmpty(TestSettingsFilePath) ? TestSettingsFilePath : SettingsFilePath();
        /// <summary>
        /// Serves both as the env entry name in the settings file and as a reserved name in the
        /// registry backup dictionary, which is why removal skips it when restoring registry
        /// values.
        /// </summary>
        private const string Disable1MContextKey = "CLAUDE_CODE_DISABLE_1M_CONTEXT";
        private const string SettingsEnvKey = "env";
        private const string FriendlyName = "Claude Code";

        /// <summary>
        /// Written as REG_SZ on every Apply; their names also start ManagedValueNames, so a pair
        /// added here is automatically backed up and removed.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] TextValues = new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string, string>("inferenceProvider", "gateway"),
            new KeyValuePair<string, string>("inferenceGatewayBaseUrl", AgentIntegrationCoordinator.ForwardClaudeBaseUrl),
            new KeyValuePair<string, string>("inferenceGatewayApiKey", AgentIntegrationCoordinator.ForwardToken),
            // bearer，不是 x-api-key
            new KeyValuePair<string, string>("inferenceGatewayAuthScheme", "bearer"),
            new KeyValuePair<string, string>("inferenceCredentialKind", "static"),
        };
        /// <summary>
        /// Each name is written as DWORD 1; being in the managed set, its prior value is backed up
        /// with DwordPrefix.
        /// </summary>
        private static readonly string[] FlagValues = new string[]
        {
            // 直接进应用模式，不弹"选部署方式"启动器
            "disableDeploymentModeChooser",
        };
        /// <summary>
        /// Must match the base URL key in TextValues, because this value alone decides whether the
        /// policy key is currently ours.
        /// </summary>
        private const string BaseUrlKey = "inferenceGatewayBaseUrl";
        private const string ModelsValueName = "inferenceModels";
        // 默认：inferenceModels 以 REG_SZ 写入别名数组
        private const string DefaultModelsJson = "[\"opus\",\"sonnet\",\"haiku\",\"fable\"]";

        // 1M：inferenceModels 改写为带 supports1m 标记的路由名对象数组
        internal static readonly string[] DesktopRouteIds = new string[]
        {
            "claude-opus-5", "claude-sonnet-5", "claude-haiku-4-5", "claude-fable-5",
        };

        /// <summary>
        /// Ordinal match, so a URL that differs only in case or by a trailing slash counts as
        /// foreign. Null, meaning the value is missing or not a string, is never ours.
        /// </summary>
        private static bool IsOurBaseUrl(string baseUrl)
        {
            // 只认我们写入的两种 9317 地址
            return baseUrl != null
                && (string.Equals(baseUrl, AgentIntegrationCoordinator.ForwardClaudeBaseUrl, StringComparison.Ordinal)
                    || string.Equals(baseUrl, AgentIntegrationCoordinator.ForwardOrigin, StringComparison.Ordinal));
        }

        /// <summary>
        /// Only the exact label "1M" selects the object form; null, "1m" or any other label gives
        /// the default alias array.
        /// </summary>
        private static string ModelsJsonFor(string contextLabel)
        {
            if (!"1M".Equals(contextLabel, StringComparison.Ordinal))
            {
                return DefaultModelsJson;
            }

            var items = new List<string>();
            foreach (var id in DesktopRouteIds)
            {
                // Example: "claude-opus-5" becomes {"name":"claude-opus-5","supports1m":true}. Ids
                // are concatenated without escaping, so this holds only while they contain no
                // quotes or backslashes.
                items.Add("{\"name\":\"" + id + "\",\"supports1m\":true}");
            }
            return "[" + string.Join(",", items.ToArray()) + "]";
        }

        /// <summary>
        /// Order is text names, then the models name, then the flags; with the current arrays that
        /// is 5 + 1 + 1 = 7 names.
        /// </summary>
        private static string[] BuildManagedValueNames()
        {
            var names = new List<string>();
            foreach (var pair in TextValues)
            {
                names.Add(pair.Key);
            }
            names.Add(ModelsValueName);
            names.AddRange(FlagValues);
            return names.ToArray();
        }

        // 备份格式：DWORD 值以 "dword:" 前缀存储，读出后按前缀还原为 DWORD——无前缀的值一律按字符串还原。
        private const string DwordPrefix = "dword:";

        /// <summary>
        /// Static initializers run in textual order, and TextValues and FlagValues appear earlier,
        /// so they are already filled when this runs. Moving this field above them would make the
        /// type initializer fail.
        /// </summary>
        private static readonly string[] ManagedValueNames = BuildManagedValueNames();

        /// <summary>
        /// The key names this tool's entry in IntegrationStateStore; backups are saved and read
        /// under it.
        /// </summary>
        public ClaudeDesktopTool(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }

        public string DisplayName
        {
            get { return FriendlyName; }
        }

        /// <summary>
        /// Returns null when no install directory is found. The reported config path is the fixed
        /// real key, even while a test path is in effect.
        /// </summary>
        public AgentInstallInfo Detect()
        {
            var directory = FindInstallDirectory();
            if (directory == null)
            {
                return null;
            }
            return new AgentInstallInfo
            {
                Key = Key,
                DisplayName = "Claude Code 桌面版",
                Version = null,
                InstallDirectory = directory,
                ConfigPath = @"HKCU\SOFTWARE\Policies\Claude",
            };
        }

        /// <summary>
        /// Only the first entry is used. Its SelectedContext picks the models format and the 1M
        /// setting, and its Id is the single id reported on success.
        /// </summary>
        public AgentApplyResult Apply(
            AgentInstallInfo install,
            IReadOnlyList<AgentModelEntry> entries,
            IReadOnlyCollection<string> ownedIds)
        {
            // An empty list or a missing first Id fails before the registry or the settings file
            // is touched.
            if (entries == null || entries.Count == 0 || string.IsNullOrEmpty(entries[0].Id))
            {
                return AgentApplyResult.Failure("没有选择要写入 Claude Code 桌面版的模型。");
            }

            var selected = entries[0];
            // 上下文二选一：1M 时 inferenceModels 换成带 supports1m 的形态，并关闭 settings.json 的 1M 禁用开关
            bool is1M = "1M".Equals(selected.SelectedContext, StringComparison.Ordinal);
            var modelsJson = ModelsJsonFor(selected.SelectedContext);

            try
            {
                // CreateSubKey opens the key for writing, creating it and any missing parents
                // first.
                using (var key = Registry.CurrentUser.CreateSubKey(EffectivePolicyKeyPath))
                {
                    if (key == null)
                    {
                        return AgentApplyResult.Failure("无法创建 Claude Code 桌面版的策略注册表项。");
                    }

                    // A missing or non-string value reads as null, which counts as not ours and
                    // triggers a backup.
                    var current = key.GetValue(BaseUrlKey, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    // Backing up only while the key does not point at us means a second Apply, for
                    // example switching from the default list to 1M, keeps the original
                    // pre-takeover values rather than capturing our own. Each managed name gets an
                    // entry, null where the value was absent.
                    if (!IsOurBaseUrl(current))
                    {
                        // 首次接管：记录原始值
                        var backup = CaptureBackup(key);
                        // 同时记录 settings.json 中 1M 开关的原值
                        backup[Disable1MContextKey] = ReadSettingsEnvValue(Disable1MContextKey);
                        // Saved before any value is written, so if a SetValue below throws, the
                        // originals are already recorded.
                        IntegrationStateStore.SaveBackup(Key, backup);
                    }

                    // Values in the key with names outside the managed set are left untouched.
                    foreach (var pair in TextValues)
                    {
                        key.SetValue(pair.Key, pair.Value, RegistryValueKind.String);
                    }
                    key.SetValue(ModelsValueName, modelsJson, RegistryValueKind.String);
                    foreach (var flag in FlagValues)
                    {
                        key.SetValue(flag, 1, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, access denied included, becomes a failure; values written before
                // it stay in place, and the settings file is not synced.
                return AgentApplyResult.Failure("写入 Claude Code 桌面版策略失败：" + ex.Message);
            }

            // Reached only after the registry write succeeded: 1M removes the disable entry, any
            // other context sets it to "1". Its own failures are swallowed, so the result below
            // does not depend on it.
            SyncSettingsOneMGate(!is1M);

            return AgentApplyResult.Success(new List<string> { entries[0].Id });
        }

        public AgentApplyResult Revert(AgentInstallInfo install, IReadOnlyCollection<string> ownedIds)
        {
            // Revert and PurgeAll behave identically.
            return RemoveManagedValues();
        }

        public AgentApplyResult PurgeAll(AgentInstallInfo install)
        {
            return RemoveManagedValues();
        }

        private AgentApplyResult RemoveManagedValues()
        {
            try
            {
                // If the key is missing or its base URL is not ours, success is returned early.
                // The settings file and the stored backup are then left as they are.
                using (var key = Registry.CurrentUser.OpenSubKey(EffectivePolicyKeyPath, true))
                {
                    if (key == null)
                    {
                        return AgentApplyResult.Success(new List<string>());
                    }

                    // 不属于我们的网关一律不动
                    if (!IsOurBaseUrl(key.GetValue(BaseUrlKey) as string))
                    {
                        return AgentApplyResult.Success(new List<string>());
                    }

                    foreach (var managedName in ManagedValueNames)
                    {
                        // The false argument makes deleting an absent value a no-op instead of an
                        // exception.
                        key.DeleteValue(managedName, false);
                    }

                    // Read after the deletes, so restored originals end up where our values were.
                    foreach (var pair in BackupValues())
                    {
                        if (string.Equals(pair.Key, Disable1MContextKey, StringComparison.Ordinal))
                        {
                            // 1M 开关原值由 RestoreSettingsOneMGate 写回 settings.json
                            continue;
                        }
                        int flag;
                        if (pair.Value != null && TryParseFlag(pair.Value, out flag))
                        {
                            key.SetValue(pair.Key, flag, RegistryValueKind.DWord);
                        }
                        else if (pair.Value != null)
                        {
                            key.SetValue(pair.Key, pair.Value, RegistryValueKind.String);
                        }
                        // pair.Value == null 表示首次接管前该值不存在：跳过；空键由下面删除
                    }
                }

                // The writable handle is disposed first, then the key is reopened read-only. A key
                // left with no values and no subkeys is deleted, so a key created by Apply
                // disappears completely; its parent keys remain.
                using (var after = Registry.CurrentUser.OpenSubKey(EffectivePolicyKeyPath))
                {
                    if (after != null && after.ValueCount == 0 && after.SubKeyCount == 0)
                    {
                        Registry.CurrentUser.DeleteSubKey(EffectivePolicyKeyPath, false);
                    }
                }
            }
            catch (Exception ex)
            {
                return AgentApplyResult.Failure("清理 Claude Code 桌面版策略失败：" + ex.Message);
            }

            // settings.json 的 1M 开关回到记录值
            RestoreSettingsOneMGate();

            // Reached only after registry cleanup succeeded. Clearing the backup makes the next
            // Apply capture fresh originals.
            IntegrationStateStore.SaveBackup(Key, null);
            return AgentApplyResult.Success(new List<string>());
        }

        private Dictionary<string, string> BackupValues()
        {
            var state = IntegrationStateStore.Get(Key);
            // With no stored backup, removal only deletes our values and restores nothing.
            return state.Backup ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        // ~/.claude/settings.json
        private static string SettingsFilePath()
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, ".claude", "settings.json");
        }

        // 读 ~/.claude/settings.json 中 env.<envName> 的字符串值；读失败返回 null。
        private static string ReadSettingsEnvValue(string envName)
        {
            try
            {
                var root = ModelsJsonDocument.TryReadObjectRoot(EffectiveSettingsFilePath);
                if (root == null)
                {
                    return null;
                }

                Dictionary<string, object> env;
                if (!TryFindSettingsEnv(root, out env))
                {
                    return null;
                }
                object value;
                // A value that is not a string, such as a number or boolean, also gives null, so
                // it is backed up as if absent.
                return env.TryGetValue(envName, out value) ? value as string : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // disable=true 设 env.CLAUDE_CODE_DISABLE_1M_CONTEXT="1"，false 则删除该键（env 对象为空则整键移除）。
        // 文件不存在且无需写入 → 不动作；失败时静默跳过。
        private static void SyncSettingsOneMGate(bool disable)
        {
            try
            {
                var path = EffectiveSettingsFilePath;
                // Example: disable=true with no file gives an empty root, a new env, and a written
                // file holding only the "1" entry. disable=false with no file returns without
                // writing.
                var root = ModelsJsonDocument.TryReadObjectRoot(path);
                if (root == null)
                {
                    if (!disable)
                    {
                        return; // 文件不存在/读不出 + 无需写入 → no-op
                    }
                    root = new List<KeyValuePair<string, object>>();
                }

                Dictionary<string, object> env;
                if (!TryFindSettingsEnv(root, out env))
                {
                    // 只有需要写入且根本没有 env 键时才新建；非 object 的 env 保持原样
                    if (!disable || HasSettingsEnvKey(root))
                    {
                        return;
                    }
                    env = new Dictionary<string, object>(StringComparer.Ordinal);
                    root.Add(new KeyValuePair<string, object>(SettingsEnvKey, env));
                }

                if (disable)
                {
                    object current;
                    // Only the string "1" counts as already set; a numeric 1 is replaced by the
                    // string, while a matching value returns without rewriting the file.
                    if (env.TryGetValue(Disable1MContextKey, out current)
                        && "1".Equals(current as string, StringComparison.Ordinal))
                    {
                        return;
                    }
                    env[Disable1MContextKey] = "1";
                }
                else
                {
                    // Remove reports whether the entry existed, which decides whether a write is
                    // needed at all.
                    if (!env.Remove(Disable1MContextKey))
                    {
                        return; // 本就不存在 → no-op
                    }
                }

                // Reached only when env actually changed, so an unchanged file is never rewritten.
                WriteSettingsRoot(path, root, env);
            }
            catch (Exception)
            {
                // 软失败：不影响注册表部分的结果。
            }
        }

        private void RestoreSettingsOneMGate()
        {
            // 有记录值则写回；记录为 null（原本不存在）则删除我们加的键。
            string backup;
            // When the backup has no entry, backup stays null and is handled like an originally
            // absent value: the entry we added is removed.
            BackupValues().TryGetValue(Disable1MContextKey, out backup);

            try
            {
                var path = EffectiveSettingsFilePath;
                var root = ModelsJsonDocument.TryReadObjectRoot(path);
                // Unlike the sync step, restoring never creates a missing file.
                if (root == null)
                {
                    return;
                }

                Dictionary<string, object> env;
                if (!TryFindSettingsEnv(root, out env))
                {
                    return;
                }
                // Remove runs first in every case. Example: backup "0" with current "1" gives "0";
                // backup null with the entry already gone returns without writing.
                if (!env.Remove(Disable1MContextKey) && backup == null)
                {
                    return; // 本就不存在 → no-op
                }
                if (backup != null)
                {
                    env[Disable1MContextKey] = backup;
                }

                WriteSettingsRoot(path, root, env);
            }
            catch (Exception)
            {
                // 软失败：不影响注册表部分的结果。
            }
        }

        // env 对象为空则整键移除（不留空壳）
        private static void WriteSettingsRoot(
            string path,
            List<KeyValuePair<string, object>> root,
            Dictionary<string, object> env)
        {
            // Runs after the caller's change, so an env emptied by removing our entry is dropped
            // instead of left as {}. Only the first env key found is removed.
            if (env.Count == 0)
            {
                for (var i = 0; i < root.Count; i++)
                {
                    if (string.Equals(root[i].Key, SettingsEnvKey, StringComparison.Ordinal))
                    {
                        root.RemoveAt(i);
                        break;
                    }
                }
            }

            string ignored;
            // Write failures are discarded along with the out message; callers cannot tell whether
            // the file changed.
            ModelsJsonDocument.TryWriteObjectRoot(path, root, out ignored);
        }

        private static bool TryFindSettingsEnv(
            List<KeyValuePair<string, object>> root, out Dictionary<string, object> env)
        {
            env = null;
            foreach (var pair in root)
            {
                // Only the first env key is examined. If ApiResponse.Object gives null for its
                // value, the lookup fails even when a later duplicate exists.
                if (string.Equals(pair.Key, SettingsEnvKey, StringComparison.Ordinal))
                {
                    env = ApiResponse.Object(pair.Value);
                    return env != null;
                }
            }
            return false;
        }

        // 只按"有该键"判——不用"能拿到 object"（那会把 env:null 当成没有、从而新建覆盖掉原始配置）
        private static bool HasSettingsEnvKey(List<KeyValuePair<string, object>> root)
        {
            foreach (var pair in root)
            {
                if (string.Equals(pair.Key, SettingsEnvKey, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private static Dictionary<string, string> CaptureBackup(RegistryKey key)
        {
            // Ordinal comparer, matching the ordinal lookups made on the backup elsewhere.
            var backup = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var name in ManagedValueNames)
            {
                // 不展开环境变量，保留原始字面值
                var raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // A DWORD comes back as a boxed int. Other non-string kinds such as QWORD, binary
                // or multi-string become null and are treated as absent when restoring.
                if (raw is int)
                {
                    backup[name] = DwordPrefix + ((int)raw).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    backup[name] = raw as string;
                }
            }
            return backup;
        }

        private static bool TryParseFlag(string stored, out int value)
        {
            value = 0;
            if (stored == null || !stored.StartsWith(DwordPrefix, StringComparison.Ordinal))
            {
                return false;
            }
            // Example: "dword:7" yields 7, while "dword:abc" fails and is restored as that raw
            // string.
            return int.TryParse(
                stored.Substring(DwordPrefix.Length),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out value);
        }

        // 按优先级探测安装目录：官网安装器位置 → MSIX 包 → 其余候选。
        private static string FindInstallDirectory()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var candidates = new[]
            {
                // 官网安装器位置
                Path.Combine(localAppData, "AnthropicClaude"),
                Path.Combine(localAppData, "Programs", "Claude"),
            };

            // The first existing candidate wins, so installer locations take precedence over every
            // later check.
            foreach (var candidate in candidates)
            {
                if (ExistsDirectory(candidate))
                {
                    return candidate;
                }
            }

            // MSIX 包位置：Program Files\WindowsApps\Claude_*
            var msixRoot = FindWindowsAppsPackage(programFiles);
            // Consulted only when neither installer location exists.
            if (msixRoot != null)
            {
                return msixRoot;
            }

            // Checked last, only after the package lookup finds nothing.
            foreach (var candidate in new[]
            {
                // 其余候选位置
                Path.Combine(roamingAppData, "Claude"),
                Path.Combine(localAppData, "Claude-3p"),
            })
            {
                if (ExistsDirectory(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        // WindowsApps 包候选；目录不可读时按未找到处理。
        private static string FindWindowsAppsPackage(string programFiles)
        {
            // An empty Program Files path would combine into a relative path, so it is rejected up
            // front.
            if (string.IsNullOrEmpty(programFiles))
            {
                return null;
            }
            try
            {
                var windowsApps = Path.Combine(programFiles, "WindowsApps");
                if (!Directory.Exists(windowsApps))
                {
                    return null; // 不存在或无权限 → 未找到
                }
                // Returns the first match in the order GetDirectories yields; names containing
                // "Code", in any case, are skipped.
                foreach (var directory in Directory.GetDirectories(windowsApps, "Claude_*"))
                {
                    // 排除名称含 "Code" 的包
                    if (Path.GetFileName(directory).IndexOf("Code", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }
                    return directory;
                }
            }
            catch (Exception)
            {
                // 无权限或读取失败 → 未找到
            }
            return null;
        }

        private static bool ExistsDirectory(string path)
        {
            // Empty paths short-circuit to false without probing the file system.
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            try
            {
                return Directory.Exists(path);
            }
            catch (Exception)
            {
                // 无权限探测按未找到处理
                return false;
            }
        }
    }
}
