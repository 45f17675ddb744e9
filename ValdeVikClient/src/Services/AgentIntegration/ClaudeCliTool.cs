/*
 * Points a command-line tool at the local forwarding service by editing the env object in
 * ~/.claude/settings.json, and undoes that edit later. Apply reads the file as an ordered key list
 * and creates env if it is missing. Unless the base URL already points at the local service, it
 * backs up every managed key through IntegrationStateStore. It then writes the base URL, token,
 * model slots, and context and reasoning keys from the first entry only. Revert and PurgeAll share
 * RemoveManagedKeys, which acts only while the base URL is still ours: it deletes the managed
 * keys, restores the backed-up values, drops an empty env and clears the backup after a successful
 * write.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// Claude Code (CLI) 的接入：改写 ~/.claude/settings.json 的 env 块，
    /// 把 ANTHROPIC_BASE_URL 指向本地转发，ANTHROPIC_AUTH_TOKEN 用本地令牌（Bearer 方式），
    /// 各模型槽位都写成所选模型，并按所选上下文与思考强度设置对应变量。
    /// 首次接管前备份原值，撤销时移除我们写入的键并恢复备份。
    /// </summary>
    internal sealed class ClaudeCliTool : IAgentTool
    {
        /// <summary>
        /// Key comes from the registry and names this tool's record in IntegrationStateStore, which
        /// holds both its state and its backup.
        /// </summary>
        public ClaudeCliTool(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }

        public string DisplayName
        {
            get { return "Claude Code"; }
        }

        /// <summary>
        /// Names inside the env object; all of them are in ManagedKeys, so they are backed up on
        /// apply and removed on revert.
        /// </summary>
        private const string EnvKey = "env";
        private const string BaseUrlKey = "ANTHROPIC_BASE_URL";
        private const string AuthTokenKey = "ANTHROPIC_AUTH_TOKEN";
        private const string MaxContextKey = "CLAUDE_CODE_MAX_CONTEXT_TOKENS";
        private const string Disable1MContextKey = "CLAUDE_CODE_DISABLE_1M_CONTEXT";
        private const string EffortKey = "CLAUDE_CODE_EFFORT_LEVEL";
        private const string ThinkingBudgetKey = "MAX_THINKING_TOKENS";

        /// <summary>两种 BaseUrl 都算"我们持有的"：/claude 与本地转发的根地址。</summary>
        private static bool IsOurBaseUrl(string baseUrl)
        {
            // Exact ordinal match, so a trailing slash or a change in case is not recognised;
            // Apply then takes a new backup and RemoveManagedKeys leaves the file alone.
            return baseUrl != null
                && (string.Equals(baseUrl, AgentIntegrationCoordinator.ForwardClaudeBaseUrl, StringComparison.Ordinal)
                    || string.Equals(baseUrl, AgentIntegrationCoordinator.ForwardOrigin, StringComparison.Ordinal));
        }

        /// <summary>
        /// Every slot gets the same model name, with the context suffix added when one applies.
        /// </summary>
        private static readonly string[] ModelKeys = new string[]
        {
            "ANTHROPIC_MODEL",
            "ANTHROPIC_DEFAULT_OPUS_MODEL",
            "ANTHROPIC_DEFAULT_SONNET_MODEL",
            "ANTHROPIC_DEFAULT_HAIKU_MODEL",
            "ANTHROPIC_DEFAULT_FABLE_MODEL",
            "CLAUDE_CODE_SUBAGENT_MODEL"
        };

        /// <summary>
        /// Must come after ModelKeys, because static initialisers run in textual order; placed
        /// above it, BuildManagedKeys would pass null to AddRange and the type would fail to
        /// initialise.
        /// </summary>
        private static readonly string[] ManagedKeys = BuildManagedKeys();

        /// <summary>
        /// The tool counts as installed when a candidate executable exists, checked in
        /// ExecutableCandidates order, and an exception from one check is ignored. ConfigPath is
        /// set whether or not settings.json exists, and Version is always null.
        /// </summary>
        public AgentInstallInfo Detect()
        {
            string exe = null;
            foreach (string candidate in ExecutableCandidates())
            {
                try
                {
                    if (File.Exists(candidate))
                    {
                        exe = candidate;
                        break;
                    }
                }
                catch (Exception)
                {
                }
            }
            if (exe == null)
            {
                return null;
            }
            return new AgentInstallInfo
            {
                Key = Key,
                DisplayName = DisplayName,
                Version = null,
                InstallDirectory = Path.GetDirectoryName(exe),
                ConfigPath = ConfigFilePath()
            };
        }

        /// <summary>
        /// Only entries[0] is used, and ownedIds is not consulted, because the managed keys are a
        /// fixed set.
        /// </summary>
        public AgentApplyResult Apply(AgentInstallInfo install, IReadOnlyList<AgentModelEntry> entries, IReadOnlyCollection<string> ownedIds)
        {
            if (install == null || string.IsNullOrEmpty(install.ConfigPath))
            {
                return AgentApplyResult.Failure("没有找到 Claude Code 的配置文件位置。");
            }
            if (entries == null || entries.Count == 0 || string.IsNullOrEmpty(entries[0].Id))
            {
                return AgentApplyResult.Failure("没有选择要写入 Claude Code 的模型。");
            }
            AgentModelEntry chosen = entries[0];

            // A null root is treated as unparseable, and the method returns before anything is
            // written.
            List<KeyValuePair<string, object>> root = ModelsJsonDocument.TryReadObjectRoot(install.ConfigPath);
            if (root == null)
            {
                return AgentApplyResult.Failure("Claude Code 的 settings.json 无法解析，已跳过（未改动文件）。");
            }

            Dictionary<string, object> env;
            if (!TryFindEnv(root, out env))
            {
                // TryFindEnv fails both when env is absent and when it is not an object; HasEnvKey
                // tells the two apart, so a non-object env is never replaced.
                if (HasEnvKey(root))
                {
                    return AgentApplyResult.Failure("Claude Code 的 settings.json 里 env 不是对象，已跳过。");
                }
                env = new Dictionary<string, object>(StringComparer.Ordinal);
                // A new env is appended after the existing top-level keys.
                root.Add(new KeyValuePair<string, object>(EnvKey, env));
            }

            // 已经指向本地转发时不再重备份，免得把我们自己的值存成"原值"。
            if (!IsOurBaseUrl(ApiResponse.Text(env, BaseUrlKey)))
            {
                // The backup covers every managed key, with null for keys that are absent;
                // re-applying while already pointed at the service keeps the first backup.
                IntegrationStateStore.SaveBackup(Key, CaptureBackup(env));
            }

            env[BaseUrlKey] = AgentIntegrationCoordinator.ForwardClaudeBaseUrl;
            env[AuthTokenKey] = AgentIntegrationCoordinator.ForwardToken;

            // The comparison is case-sensitive and exact: "1m" or " 1M" is not treated as one
            // million here, though ParseContextLabelTokens still reads them.
            bool isOneM = "1M".Equals(chosen.SelectedContext, StringComparison.Ordinal);
            // 用户在卡片上选的上下文长度（150K/500K/1M）：1M 以 [1m] 后缀标在模型名上，
            // 其它能识别的长度同样作为后缀，并写入 CLAUDE_CODE_MAX_CONTEXT_TOKENS。
            long bracketTokens = AgentIntegrationCoordinator.ParseContextLabelTokens(chosen.SelectedContext);
            // Examples: "1M" gives the suffix "1m", model names like id[1m], the max-context key
            // removed and the disable-1M key removed. " 500k " gives id[500k] and a max-context
            // value of 500000. "1m" gives id[1m] and also 1000000, and keeps the disable key. Null
            // or an unparseable label gives the bare id and removes the max-context key.
            string contextSuffix = null;
            if (isOneM)
            {
                contextSuffix = "1m";
            }
            else if (bracketTokens > 0L)
            {
                contextSuffix = chosen.SelectedContext.Trim();
            }
            foreach (string key in ModelKeys)
            {
                env[key] = contextSuffix == null ? chosen.Id : chosen.Id + "[" + contextSuffix + "]";
            }
            if (!isOneM && bracketTokens > 0L)
            {
                env[MaxContextKey] = bracketTokens.ToString();
            }
            else
            {
                env.Remove(MaxContextKey);
            }
            if (isOneM)
            {
                // The disable-1M flag is removed only for 1M. It is in ManagedKeys, so the user's
                // value is backed up before this and restored on revert.
                env.Remove(Disable1MContextKey);
            }
            string reasoning = string.IsNullOrEmpty(chosen.DefaultReasoning) ? null : chosen.DefaultReasoning.Trim();
            // No reasoning chosen: the effort key is removed and the thinking budget is set to
            // "0".
            if (string.IsNullOrEmpty(reasoning))
            {
                env.Remove(EffortKey);
                env[ThinkingBudgetKey] = "0";
            }
            else
            {
                // Example: "XHIGH" becomes "high" and "Medium" becomes "medium"; a value outside
                // the accepted set, such as "minimal", removes both the effort and budget keys.
                string effort = "xhigh".Equals(reasoning, StringComparison.OrdinalIgnoreCase) ? "high" : reasoning.ToLowerInvariant();
                if ("auto".Equals(effort, StringComparison.Ordinal)
                    || "low".Equals(effort, StringComparison.Ordinal)
                    || "medium".Equals(effort, StringComparison.Ordinal)
                    || "high".Equals(effort, StringComparison.Ordinal)
                    || "max".Equals(effort, StringComparison.Ordinal))
                {
                    env[EffortKey] = effort;
                    env.Remove(ThinkingBudgetKey);
                }
                else
                {
                    env.Remove(EffortKey);
                    env.Remove(ThinkingBudgetKey);
                }
            }

            string error;
            // If the write fails, the backup saved above stays in the store.
            if (!ModelsJsonDocument.TryWriteObjectRoot(install.ConfigPath, root, out error))
            {
                return AgentApplyResult.Failure("写入 settings.json 失败：" + error);
            }
            // The chosen ID is reported as written; nothing is reported removed.
            return AgentApplyResult.Success(new List<string> { chosen.Id });
        }

        /// <summary>
        /// Revert and PurgeAll behave the same here; ownedIds is ignored.
        /// </summary>
        public AgentApplyResult Revert(AgentInstallInfo install, IReadOnlyCollection<string> ownedIds)
        {
            return RemoveManagedKeys(install);
        }

        public AgentApplyResult PurgeAll(AgentInstallInfo install)
        {
            return RemoveManagedKeys(install);
        }

        /// <summary>
        /// An empty removed-id list is always returned on success, so the coordinator's RemoveStale
        /// leaves owned ids unchanged. A missing config path or a missing env counts as nothing to
        /// undo.
        /// </summary>
        private AgentApplyResult RemoveManagedKeys(AgentInstallInfo install)
        {
            if (install == null || string.IsNullOrEmpty(install.ConfigPath))
            {
                return AgentApplyResult.Success(new List<string>());
            }
            List<KeyValuePair<string, object>> root = ModelsJsonDocument.TryReadObjectRoot(install.ConfigPath);
            if (root == null)
            {
                return AgentApplyResult.Failure("Claude Code 的 settings.json 无法解析，已跳过（未改动文件）。");
            }
            Dictionary<string, object> env;
            if (!TryFindEnv(root, out env))
            {
                return AgentApplyResult.Success(new List<string>());
            }
            if (!IsOurBaseUrl(ApiResponse.Text(env, BaseUrlKey)))
            {
                // env.ANTHROPIC_BASE_URL 不是我们写入的地址，说明用户或别的工具自行改过，不恢复。
                return AgentApplyResult.Success(new List<string>());
            }

            foreach (string key in ManagedKeys)
            {
                env.Remove(key);
            }

            // Only non-null backup values are written back, so keys that were absent before Apply
            // stay absent.
            Dictionary<string, string> backup = IntegrationStateStore.Get(Key).Backup;
            if (backup != null)
            {
                foreach (KeyValuePair<string, string> pair in backup)
                {
                    if (pair.Value != null)
                    {
                        env[pair.Key] = pair.Value;
                    }
                }
            }

            // An env left empty is dropped; this covers both an env that Apply created and an env
            // that was empty before Apply.
            if (env.Count == 0)
            {
                for (int index = 0; index < root.Count; index++)
                {
                    if (string.Equals(root[index].Key, EnvKey, StringComparison.Ordinal))
                    {
                        root.RemoveAt(index);
                        break;
                    }
                }
            }

            string error;
            if (!ModelsJsonDocument.TryWriteObjectRoot(install.ConfigPath, root, out error))
            {
                return AgentApplyResult.Failure("写回 settings.json 失败：" + error);
            }
            // The backup is cleared only after a successful write, so a failed write keeps it for
            // the next attempt.
            if (backup != null)
            {
                IntegrationStateStore.SaveBackup(Key, null);
            }
            return AgentApplyResult.Success(new List<string>());
        }

        private static string ConfigFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");
        }

        /// <summary>
        /// The order sets precedence: the two profile-local files, then the package-manager link,
        /// then the npm shim.
        /// </summary>
        private static IEnumerable<string> ExecutableCandidates()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            yield return Path.Combine(home, ".local", "bin", "claude.exe");
            yield return Path.Combine(home, ".local", "bin", "claude.cmd");
            yield return Path.Combine(local, "Microsoft", "WinGet", "Links", "claude.exe");
            yield return Path.Combine(roaming, "npm", "claude.cmd");
        }

        /// <summary>
        /// Looks at the first top-level "env" key only; a value that is not an object returns false
        /// with env left null.
        /// </summary>
        private static bool TryFindEnv(List<KeyValuePair<string, object>> root, out Dictionary<string, object> env)
        {
            env = null;
            foreach (KeyValuePair<string, object> entry in root)
            {
                if (string.Equals(entry.Key, EnvKey, StringComparison.Ordinal))
                {
                    env = ApiResponse.Object(entry.Value);
                    return env != null;
                }
            }
            return false;
        }

        private static bool HasEnvKey(List<KeyValuePair<string, object>> root)
        {
            foreach (KeyValuePair<string, object> entry in root)
            {
                if (string.Equals(entry.Key, EnvKey, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private static string[] BuildManagedKeys()
        {
            List<string> keys = new List<string>
            {
                BaseUrlKey,
                AuthTokenKey,
                MaxContextKey,
                Disable1MContextKey,
                EffortKey,
                ThinkingBudgetKey
            };
            keys.AddRange(ModelKeys);
            return keys.ToArray();
        }

        /// <summary>
        /// A value that is not a string, such as a JSON number, is recorded as null, and
        /// RemoveManagedKeys does not write null entries back.
        /// </summary>
        private static Dictionary<string, string> CaptureBackup(Dictionary<string, object> env)
        {
            Dictionary<string, string> backup = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string key in ManagedKeys)
            {
                object value;
                backup[key] = env.TryGetValue(key, out value) ? value as string : null;
            }
            return backup;
        }
    }
}
