/*
 * Turns caller-chosen model descriptions into tool entries and drives every registered tool
 * through detection, enabling, refreshing, startup purge and revert. Enable converts each
 * ModelWriteSource into an AgentModelEntry that points at the local forwarding endpoint. It calls
 * the tool's Apply with the ids stored from the last run and, on success, saves the updated
 * owned-id set in IntegrationStateStore with the enabled flag set. Disable and RevertAllEnabled
 * pass the stored ids to Revert, and RefreshAllEnabled re-runs Enable for every tool stored as
 * enabled. The loops over all tools catch exceptions per tool, so a tool that fails does not stop
 * the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// 写入“该软件自己的模型列表”时用的一条模型条目，只含展示与能力字段。
    /// </summary>
    internal sealed class ModelWriteSource
    {
        /// <summary>
        /// Becomes the entry Id in Enable and, together with PresetId, is recorded as an owned id
        /// after a successful apply.
        /// </summary>
        public string DisplayName { get; set; }
        public string PresetId { get; set; }
        public string RouteName { get; set; }
        public string Vendor { get; set; }
        /// <summary>
        /// A rate label such as 1.5x; FormatCredits turns it into the entry's Credits text.
        /// </summary>
        public string Price { get; set; }
        public string Intro { get; set; }
        public bool SupportsToolCall { get; set; }
        public bool SupportsImages { get; set; }
        public bool SupportsReasoning { get; set; }
        /// <summary>
        /// Written as the entry's context size, and used as its input limit unless SelectedContext
        /// parses to a positive token count.
        /// </summary>
        public long MaxContextTokens { get; set; }
        public long MaxOutputTokens { get; set; }
        /// <summary>该模型能力里声明的思考强度集合（如 low / medium / high / xhigh）。为空=不声明思考能力。</summary>
        public string[] ReasoningOptions { get; set; }
        /// <summary>调用方选定的思考强度（为空=没选）。</summary>
        public string DefaultReasoning { get; set; }
        /// <summary>"关闭"是否可选。</summary>
        public bool AllowReasoningOff { get; set; }
        /// <summary>用户在模型卡片上自选的上下文长度（150K/500K/1M，为空=未选）。接入时据此把实际上下文喂给软件，
        /// 供 Claude Code 这类按 env 标签定上下文窗口的工具使用，不使用模型能力表里的原始上下文。</summary>
        public string SelectedContext { get; set; }
    }

    /// <summary>
    /// 把模型列表写进各受支持软件的统一入口。外壳代码只认这个门面，不直接接触各配置文件格式。
    /// </summary>
    internal static class AgentIntegrationCoordinator
    {
        /// <summary>
        /// Probes tools in registry order; a tool that returns null or throws is left out, so the
        /// list may be empty but is never null.
        /// </summary>
        public static List<AgentInstallInfo> DetectInstalled()
        {
            List<AgentInstallInfo> found = new List<AgentInstallInfo>();
            foreach (IAgentTool tool in AgentToolRegistry.All)
            {
                AgentInstallInfo info;
                try
                {
                    info = tool.Detect();
                }
                catch (Exception)
                {
                    // 单个工具探测出错不影响其它工具——接入页余下的工具照样要能用。
                    continue;
                }
                if (info != null)
                {
                    found.Add(info);
                }
            }
            return found;
        }

        /// <summary>把价格倍率（如 "1.5x"）格式化为 "x1.50 credits"；无法识别或不为正时返回 null。</summary>
        internal static string FormatCredits(string priceLabel)
        {
            // Example: " 2X " trims to "2X", loses its suffix to become "2", parses to 2, and
            // gives "x2.00 credits"; "1.5x" gives "x1.50 credits"; "0x", "-1x" and "abc" give
            // null. NumberStyles.Number also accepts a thousands separator, so "1,000x" parses to
            // 1000.
            if (string.IsNullOrWhiteSpace(priceLabel)) return null;
            string text = priceLabel.Trim();
            if (text.EndsWith("x", StringComparison.OrdinalIgnoreCase)) text = text.Substring(0, text.Length - 1).Trim();
            decimal rate;
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out rate)) return null;
            if (rate <= 0) return null;
            return "x" + rate.ToString("0.00", CultureInfo.InvariantCulture) + " credits";
        }

        /// <summary>
        /// Example: "500K" with fallback 200000 gives 500000; null, "" or "abc" gives the fallback.
        /// </summary>
        public static long EffectiveContextTokens(string label, long fallback)
        {
            long chosen = ParseContextLabelTokens(label);
            return chosen > 0 ? chosen : fallback;
        }

        /// <summary>
        /// Suffixes are matched case-insensitively: "1M" gives 1000000, "150k" gives 150000,
        /// "200000" gives 200000. A decimal such as "1.5M", a zero or a negative number gives 0,
        /// which callers treat as "not chosen". long.TryParse here uses the current culture.
        /// </summary>
        public static long ParseContextLabelTokens(string label)
        {
            if (string.IsNullOrEmpty(label)) return 0;
            string text = label.Trim();
            if (text.EndsWith("M", StringComparison.OrdinalIgnoreCase))
            {
                long millions;
                return long.TryParse(text.Substring(0, text.Length - 1), out millions) && millions > 0 ? millions * 1000000L : 0;
            }
            if (text.EndsWith("K", StringComparison.OrdinalIgnoreCase))
            {
                long thousands;
                return long.TryParse(text.Substring(0, text.Length - 1), out thousands) && thousands > 0 ? thousands * 1000L : 0;
            }
            long tokens;
            return long.TryParse(text, out tokens) && tokens > 0 ? tokens : 0;
        }

        /// <summary>
        /// 写入一组模型并按该工具的具体做法应用。成功后把本次写入的条目 ID 记入持久化状态，
        /// 供撤销时精确复原。
        /// </summary>
        public static AgentApplyResult Enable(IAgentTool tool, IReadOnlyList<ModelWriteSource> models)
        {
            // A null list is rejected before anything is touched; an empty list is passed on to
            // the tool, which decides whether that is an error.
            if (models == null)
            {
                return AgentApplyResult.Failure("模型列表无效，未做任何修改。");
            }
            // Detection is repeated here rather than reusing an earlier DetectInstalled result, so
            // a tool that has since gone away gets a failure and no state change.
            AgentInstallInfo install = tool.Detect();
            if (install == null)
            {
                return AgentApplyResult.Failure("已检测不到该软件的安装。");
            }

            // The display name becomes the entry Id, Intro fills both description fields, and
            // every entry gets the same local forwarding URL and token.
            List<AgentModelEntry> entries = new List<AgentModelEntry>(models.Count);
            foreach (ModelWriteSource source in models)
            {
                entries.Add(new AgentModelEntry
                {
                    Id = source.DisplayName,
                    PresetId = source.PresetId,
                    Vendor = source.Vendor,
                    Credits = FormatCredits(source.Price),
                    DescriptionZh = source.Intro,
                    DescriptionEn = source.Intro,
                    Url = ForwardBaseUrl,
                    ApiKey = ForwardToken,
                    SupportsToolCall = source.SupportsToolCall,
                    SupportsImages = source.SupportsImages,
                    SupportsReasoning = source.SupportsReasoning,
                    MaxInputTokens = EffectiveContextTokens(source.SelectedContext, source.MaxContextTokens),
                    MaxContextTokens = source.MaxContextTokens,
                    MaxOutputTokens = source.MaxOutputTokens,
                    ReasoningOptions = source.ReasoningOptions,
                    DefaultReasoning = source.DefaultReasoning,
                    AllowReasoningOff = source.AllowReasoningOff,
                    SelectedContext = source.SelectedContext
                });
            }

            // The stored record is read before Apply; its OwnedIds go to the tool and also seed
            // the new owned set below.
            IntegrationRecord before = IntegrationStateStore.Get(tool.Key);
            AgentApplyResult result = tool.Apply(install, entries, before.OwnedIds);
            // On failure nothing is saved, so the stored enabled flag and owned ids keep their
            // earlier values.
            if (!result.Ok)
            {
                return result;
            }

            // Example: stored ids [a], a model with PresetId p and DisplayName d, and RemovedIds
            // [a] give [a, p, d] after the adds and [p, d] after RemoveStale.
            List<string> owned = new List<string>(before.OwnedIds);
            foreach (ModelWriteSource source in models)
            {
                AddIfMissing(owned, source.PresetId);
                AddIfMissing(owned, source.DisplayName);
            }
            RemoveStale(owned, result.RemovedIds);
            // Saving with the enabled flag set is what makes RefreshAllEnabled and
            // RevertAllEnabled include this tool later.
            IntegrationStateStore.Save(tool.Key, true, owned);
            return result;
        }

        private static void RemoveStale(List<string> owned, List<string> removedIds)
        {
            if (removedIds == null || removedIds.Count == 0)
            {
                return;
            }
            // Walks backward so that RemoveAt does not shift entries not yet visited; every
            // occurrence of a removed id goes, so [a, b, a] minus [a] gives [b].
            for (int index = owned.Count - 1; index >= 0; index--)
            {
                foreach (string removed in removedIds)
                {
                    if (string.IsNullOrEmpty(removed))
                    {
                        continue;
                    }
                    if (string.Equals(owned[index], removed, StringComparison.Ordinal))
                    {
                        owned.RemoveAt(index);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the list free of duplicates using case-sensitive string equality, and ignores null
        /// or empty values.
        /// </summary>
        private static void AddIfMissing(List<string> set, string value)
        {
            if (!string.IsNullOrEmpty(value) && !set.Contains(value))
            {
                set.Add(value);
            }
        }

        /// <summary>本地转发服务的地址与访问令牌。</summary>
        public const string ForwardBaseUrl = "http://127.0.0.1:9317/v1";
        /// <summary>
        /// The bare origin without a path; ClaudeCliTool also counts this value as its own base
        /// URL.
        /// </summary>
        public const string ForwardOrigin = "http://127.0.0.1:9317";
        public const string ForwardClaudeBaseUrl = "http://127.0.0.1:9317/claude";
        /// <summary>
        /// Put into every entry's ApiKey and into the Claude auth-token variable.
        /// </summary>
        public const string ForwardToken = "tss-local";
        /// <summary>
        /// Reverts the tool's files using the stored owned ids, then clears the record to disabled
        /// with no ids.
        /// </summary>
        public static AgentApplyResult Disable(IAgentTool tool)
        {
            AgentInstallInfo install = tool.Detect();
            if (install == null)
            {
                // If the tool is no longer installed there are no files to restore, so the record
                // is cleared and success is reported.
                IntegrationStateStore.Save(tool.Key, false, new List<string>());
                return AgentApplyResult.Success(new List<string>());
            }
            IntegrationRecord state = IntegrationStateStore.Get(tool.Key);
            AgentApplyResult result = tool.Revert(install, state.OwnedIds);
            // The record is cleared only on success; after a failure it stays enabled, so
            // RevertAllEnabled tries again at exit.
            if (result.Ok)
            {
                IntegrationStateStore.Save(tool.Key, false, new List<string>());
            }
            return result;
        }

        /// <summary>
        /// 用户重选了模型时重写已启用软件的模型列表。静默执行：没启用的、拉起式接入的
        /// 全部跳过，单个工具出错也不影响其它工具。
        /// </summary>
        public static void RefreshAllEnabled(IReadOnlyList<ModelWriteSource> models)
        {
            // The state snapshot is read once up front, while each Enable call below reads and
            // saves its own tool's record again.
            Dictionary<string, IntegrationRecord> states = IntegrationStateStore.Load();
            foreach (IAgentTool tool in AgentToolRegistry.All)
            {
                if (tool is ILaunchOnlyTool)
                {
                    // 拉起式接入没有"已启用"状态，刷新是无意义的。
                    continue;
                }
                IntegrationRecord state;
                if (!states.TryGetValue(tool.Key, out state) || !state.Enabled)
                {
                    continue;
                }
                try
                {
                    // The result is ignored; when Enable reports failure, that tool's stored
                    // record is left unchanged.
                    Enable(tool, models);
                }
                catch (Exception)
                {
                    // 单个工具刷新失败不影响其它工具，静默跳过。
                }
            }
        }

        /// <summary>
        /// 启动时在后台清掉各软件配置里上一次留下的条目，结果记在 <see cref="StartupPurgeTask"/>。
        /// </summary>
        public static void BeginStartupPurge()
        {
            // Replaces the property with the running task; exceptions are caught inside, so the
            // task completes without faulting, and the returned id list is discarded.
            StartupPurgeTask = Task.Run(() =>
            {
                try
                {
                    PurgeStaleOnStartup();
                }
                catch (Exception)
                {
                    // 与 RefreshAllEnabled 一致：出错不影响启动，静默跳过。
                }
            });
        }

        /// <summary>
        /// Calls PurgeAll on each installed tool and merges the distinct non-empty removed ids from
        /// all of them. IntegrationStateStore is neither read nor written here.
        /// </summary>
        public static List<string> PurgeStaleOnStartup()
        {
            List<string> affected = new List<string>();
            foreach (IAgentTool tool in AgentToolRegistry.All)
            {
                try
                {
                    AgentInstallInfo install = tool.Detect();
                    if (install == null)
                    {
                        continue;
                    }
                    AgentApplyResult result = tool.PurgeAll(install);
                    // A failed purge, or one that reports no id list, adds nothing.
                    if (!result.Ok || result.RemovedIds == null)
                    {
                        continue;
                    }
                    foreach (string id in result.RemovedIds)
                    {
                        if (!string.IsNullOrEmpty(id) && !affected.Contains(id))
                        {
                            affected.Add(id);
                        }
                    }
                }
                catch (Exception)
                {
                    // 单个工具剪裁失败不影响其它工具，也不影响启动器本身。
                }
            }
            return affected;
        }

        /// <summary>
        /// 退出时把持久化状态里已启用的软件恢复成原样。
        /// </summary>
        public static void RevertAllEnabled()
        {
            // Reverts only tools that are stored as enabled and are still detected; Revert results
            // are ignored, and the stored records are not changed here.
            Dictionary<string, IntegrationRecord> states = IntegrationStateStore.Load();
            foreach (IAgentTool tool in AgentToolRegistry.All)
            {
                IntegrationRecord state;
                if (!states.TryGetValue(tool.Key, out state) || !state.Enabled)
                {
                    continue;
                }
                try
                {
                    AgentInstallInfo install = tool.Detect();
                    if (install != null)
                    {
                        tool.Revert(install, state.OwnedIds);
                    }
                }
                catch (Exception)
                {
                    // 单个工具回滚失败不影响其它工具，也不影响退出流程本身。
                }
            }
        }

        /// <summary>
        /// 由 <see cref="BeginStartupPurge"/> 启动的后台清理任务；未启动时为已完成的任务。
        /// </summary>
        public static Task StartupPurgeTask { get; private set; } = Task.CompletedTask;
    }
}
