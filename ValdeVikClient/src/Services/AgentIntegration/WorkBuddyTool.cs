/*
 * Finds an installed WorkBuddy edition and edits its models.json list of model records. Detect
 * picks a matching install entry by display-name prefix and edition check, then resolves the
 * config path. Apply, PurgeAll and Revert each read the records through ModelsJsonDocument, pick
 * out records that carry the owner mark and, where ids are given, match them, and only then write
 * the list back. Records without the owner mark are never removed by any of the three. Apply puts
 * freshly built records first and keeps every record it did not remove after them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// 腾讯 WorkBuddy(CodeBuddy) 写入器，内外版共用一个实现，
    /// 只有注册表里那份显示名前缀不同。
    /// 要区分内外版只能靠显示名。
    ///
    /// WorkBuddy 是在它的会话模型列表里显示模型，配置文件就是 models.json，结构：
    ///   [ { "id": "模型名", "name": "模型名", "vendor": ..., "url": ..., "apiKey": ...,
    ///       能力开关、contextWindow、reasoning 等字段 } ]
    /// 
    /// vendor 未指定时写 "Custom"，useCustomProtocol 恒为 false。
    /// </summary>
    internal sealed class WorkBuddyTool : IAgentTool
    {
        /// <summary>
        /// BuildRecord stores this key and version in every record it writes. OwnerMark counts a
        /// record as owned when this key holds anything other than null, "False" or "0".
        /// </summary>
        private const string OwnerMarkKey = "tss";
        private const int OwnerMarkVersion = 2;

        /// <summary>WorkBuddy 会话窗口可选的上下文长度按 300K / 600K / 1M 三档设置。</summary>
        private static readonly long[] ContextWindowPresets = new long[] { 300_000L, 600_000L, 1_000_000L };

        /// <summary>
        /// Default context length used when the model supports it; otherwise
        /// DefaultContextLengthFor falls back to the largest supported length.
        /// </summary>
        private const long PreferredContextWindowLength = 300_000L;

        /// <summary>
        /// 大致按强度排；模型声明的不在表里的值（如 none）仍会写入，排序时放在最后兜底。
        /// </summary>
        private static readonly string[] ReasoningEffortOrder = new[] { "low", "medium", "high", "xhigh", "max" };

        /// <summary>注册表显示名前缀。中文版装的是"WorkBuddy"，国际版是"WorkBuddy AI"。</summary>
        private const string CnDisplayNamePrefix = "WorkBuddy";
        private const string IntlDisplayNamePrefix = "WorkBuddy AI";

        private readonly string _relativeConfigPath;
        private readonly string _folderName;
        private readonly string _processName;
        /// <summary>
        /// ResolveExecutable tries these file names when the recorded main executable is missing. A
        /// null params array becomes an empty one.
        /// </summary>
        private readonly string[] _exeCandidates;
        private readonly bool _isInternational;

        public WorkBuddyTool(string key, string relativeConfigPath, string folderName, string processName, bool isInternational, params string[] exeCandidates)
        {
            Key = key;
            _relativeConfigPath = relativeConfigPath;
            _folderName = folderName;
            _processName = processName;
            _isInternational = isInternational;
            _exeCandidates = exeCandidates ?? new string[0];
        }

        public string Key { get; private set; }
        /// <summary>
        /// Both editions report the same display name here; only Key and _isInternational tell them
        /// apart.
        /// </summary>
        public string DisplayName { get { return CnDisplayNamePrefix; } }

        /// <summary>
        /// Returns null when no install entry of this edition has an executable that can be
        /// resolved. Version comes from the install entry, and InstallDirectory is the folder of
        /// the executable that was found.
        /// </summary>
        public AgentInstallInfo Detect()
        {
            InstallProbe found = FindInstall();
            if (found == null) return null;

            return new AgentInstallInfo
            {
                Key = Key,
                DisplayName = DisplayName,
                Version = found.Installed.DisplayVersion,
                InstallDirectory = found.ExecutableDirectory,
                ConfigPath = AgentConfigLocator.Resolve(_processName, _relativeConfigPath, _folderName)
            };
        }

        /// <summary>
        /// Entries are checked in the order FindByName returns them, and the first one of this
        /// edition with an executable wins; later matches are ignored.
        /// </summary>
        private InstallProbe FindInstall()
        {
            string prefix = _isInternational ? IntlDisplayNamePrefix : CnDisplayNamePrefix;
            foreach (InstalledAppProbe.InstalledApp app in InstalledAppProbe.FindByName(prefix))
            {
                // "WorkBuddy" 是"WorkBuddy AI"的前缀，按名字查会让国内版也匹配到国际版的项，
                // 必须再判断一次属于哪一边。
                if (!IsThisEdition(app.DisplayName)) continue;

                string exe = ResolveExecutable(app);
                if (exe != null)
                {
                    return new InstallProbe
                    {
                        Installed = app,
                        ExecutableDirectory = Path.GetDirectoryName(exe)
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// A null or empty name belongs to neither edition. Only the longer prefix is tested, so
        /// "WorkBuddy AI 2" counts as international and "WorkBuddy 1.0" as domestic.
        /// </summary>
        private bool IsThisEdition(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return false;

            if (_isInternational)
                return displayName.StartsWith(IntlDisplayNamePrefix, StringComparison.OrdinalIgnoreCase);

            return !displayName.StartsWith(IntlDisplayNamePrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The recorded MainExecutable is used when the file exists. Otherwise its directory is
        /// searched for _exeCandidates. With no MainExecutable at all there is no directory to
        /// search, so the result is null.
        /// </summary>
        private string ResolveExecutable(InstalledAppProbe.InstalledApp app)
        {
            if (!string.IsNullOrEmpty(app.MainExecutable) && File.Exists(app.MainExecutable))
                return app.MainExecutable;

            string dir = string.IsNullOrEmpty(app.MainExecutable) ? null : SafeGetDirectory(app.MainExecutable);
            if (dir == null) return null;

            return InstalledAppProbe.FindInDirectory(dir, _exeCandidates);
        }

        /// <summary>
        /// Any exception from Path.GetDirectoryName, such as for a malformed path, becomes null, so
        /// a bad entry is skipped rather than stopping detection.
        /// </summary>
        private static string SafeGetDirectory(string path)
        {
            try
            {
                return Path.GetDirectoryName(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Removes owner-marked records matching ownedIds, or every owner-marked record when
        /// ownedIds is null or empty, then writes the new entries followed by the kept records in
        /// their original order. Example: owned records a and b are removed and entries a and c are
        /// written; the result lists [a, c] as written and only [b] as removed.
        /// </summary>
        public AgentApplyResult Apply(AgentInstallInfo install, IReadOnlyList<AgentModelEntry> entries, IReadOnlyCollection<string> ownedIds)
        {
            if (install == null)
                return AgentApplyResult.Failure("未检测到该软件的安装。");

            List<Dictionary<string, object>> existing = ModelsJsonDocument.TryRead(install.ConfigPath);
            if (existing == null)
                return AgentApplyResult.Failure("配置文件格式无法识别，已跳过写入以免覆盖你的原有配置。");

            List<string> removedIds = new List<string>();
            List<Dictionary<string, object>> kept = new List<Dictionary<string, object>>(existing.Count);
            for (int i = 0; i < existing.Count; i++)
            {
                Dictionary<string, object> candidate = existing[i];
                if (IsMineToRemove(candidate, ownedIds))
                {
                    // A removed record without an id is still dropped, but it is not reported.
                    string id = Text(candidate, "id");
                    if (id != null) removedIds.Add(id);
                    continue;
                }
                kept.Add(candidate);
            }

            // New records go before kept ones, so the written models appear at the top of the
            // list.
            List<Dictionary<string, object>> composed = new List<Dictionary<string, object>>(entries.Count + kept.Count);
            List<string> writtenIds = new List<string>(entries.Count);
            foreach (AgentModelEntry entry in entries)
            {
                composed.Add(BuildRecord(entry));
                writtenIds.Add(entry.Id);
            }
            composed.AddRange(kept);

            if (!ModelsJsonDocument.TryWrite(install.ConfigPath, composed))
                return AgentApplyResult.Failure("写入配置文件失败，请检查文件是否被占用或没有写入权限。");

            // An id that was removed and then written again counts as updated, not removed, so it
            // is left out of the removed list.
            List<string> agentRemovedIds = new List<string>();
            foreach (string id in removedIds)
            {
                if (!ContainsEntryId(entries, id))
                    agentRemovedIds.Add(id);
            }

            return AgentApplyResult.Success(writtenIds, agentRemovedIds);
        }

        /// <summary>
        /// Only owner-marked records qualify. An empty or null ownedIds selects every owner-marked
        /// record; otherwise the record's mark id or its own id must be in ownedIds.
        /// </summary>
        private static bool IsMineToRemove(Dictionary<string, object> record, IReadOnlyCollection<string> ownedIds)
        {
            if (!IsOwnedRecord(record)) return false;

            string id = Text(record, "id");
            if (ownedIds == null || ownedIds.Count == 0) return true;

            return MatchesOwned(record, id, ownedIds);
        }

        /// <summary>
        /// Ordinal, case-sensitive compare; a null or empty id never matches.
        /// </summary>
        private static bool ContainsEntryId(IReadOnlyList<AgentModelEntry> entries, string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            for (int i = 0; i < entries.Count; i++)
            {
                if (string.Equals(entries[i].Id, id, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the preset id from a dictionary-shaped mark, which is the shape BuildRecord
        /// writes. A mark of any other shape, or an empty id, yields null, and MatchesOwned then
        /// falls back to the record's own id.
        /// </summary>
        private static string OwnedPresetId(Dictionary<string, object> record)
        {
            object mark = OwnerMark(record);
            if (mark == null) return null;

            Dictionary<string, object> v2 = mark as Dictionary<string, object>;
            if (v2 != null)
            {
                object id;
                if (v2.TryGetValue("id", out id) && id != null)
                {
                    string text = id.ToString();
                    return string.IsNullOrEmpty(text) ? null : text;
                }
                return null;
            }

            return null;
        }

        /// <summary>
        /// Removes every owner-marked record whatever its id. A missing file counts as success with
        /// nothing removed, and the file is rewritten only when something was actually removed.
        /// </summary>
        public AgentApplyResult PurgeAll(AgentInstallInfo install)
        {
            if (install == null)
                return AgentApplyResult.Failure("未检测到该软件的安装。");
            if (!File.Exists(install.ConfigPath))
                return AgentApplyResult.Success(new List<string>(), new List<string>());

            List<Dictionary<string, object>> records = ModelsJsonDocument.TryRead(install.ConfigPath);
            if (records == null)
                return AgentApplyResult.Failure("配置文件格式无法识别，已跳过清理以免覆盖你的原有配置。");

            List<string> removedIds = new List<string>();
            // Walking backwards keeps RemoveAt from shifting indexes not yet visited, so removed
            // ids come out in reverse file order.
            for (int i = records.Count - 1; i >= 0; i--)
            {
                if (!IsOwnedRecord(records[i])) continue;
                string id = Text(records[i], "id");
                records.RemoveAt(i);
                if (id != null) removedIds.Add(id);
            }

            if (removedIds.Count == 0)
                return AgentApplyResult.Success(new List<string>(), removedIds);

            if (!ModelsJsonDocument.TryWrite(install.ConfigPath, records))
                return AgentApplyResult.Failure("清理残留配置失败，请检查文件是否被占用或没有写入权限。");

            return AgentApplyResult.Success(new List<string>(), removedIds);
        }

        /// <summary>
        /// Like PurgeAll, but a non-empty ownedIds limits removal to the owner-marked records that
        /// match it. Unlike Apply, no new records are added.
        /// </summary>
        public AgentApplyResult Revert(AgentInstallInfo install, IReadOnlyCollection<string> ownedIds)
        {
            if (install == null)
                return AgentApplyResult.Failure("未检测到该软件的安装。");
            if (!File.Exists(install.ConfigPath))
                return AgentApplyResult.Success(new List<string>());

            List<Dictionary<string, object>> records = ModelsJsonDocument.TryRead(install.ConfigPath);
            if (records == null)
                return AgentApplyResult.Failure("配置文件格式无法识别，已跳过移除以免误删你的原有配置。");

            List<string> removedIds = new List<string>();
            for (int i = records.Count - 1; i >= 0; i--)
            {
                string id = Text(records[i], "id");
                bool ours = IsOwnedRecord(records[i]);
                if (!ours) continue;

                bool match = ownedIds == null || ownedIds.Count <= 0 || MatchesOwned(records[i], id, ownedIds);
                if (!match) continue;

                records.RemoveAt(i);
                if (id != null) removedIds.Add(id);
            }

            if (removedIds.Count == 0)
                return AgentApplyResult.Success(removedIds);

            if (!ModelsJsonDocument.TryWrite(install.ConfigPath, records))
                return AgentApplyResult.Failure("移除配置失败，请检查文件是否被占用或没有写入权限。");

            return AgentApplyResult.Success(removedIds);
        }

        /// <summary>
        /// Either id can match: the preset id inside the owner mark or the record's own id, both
        /// compared ordinally against ownedIds.
        /// </summary>
        private static bool MatchesOwned(Dictionary<string, object> record, string id, IReadOnlyCollection<string> ownedIds)
        {
            string presetMatchId = OwnedPresetId(record);
            if (presetMatchId != null && Contains(ownedIds, presetMatchId)) return true;

            return Contains(ownedIds, id);
        }

        /// <summary>
        /// Example: maxTokens 700_000 keeps 300K and 600K and adds 700K, giving [300000, 600000,
        /// 700000]. 600_000 gives [300000, 600000] with no duplicate, and 100_000 gives [100000].
        /// Zero or less returns a copy of all three presets, so callers cannot change the shared
        /// array.
        /// </summary>
        internal static long[] ContextLengthsFor(long maxTokens)
        {
            if (maxTokens <= 0) return (long[])ContextWindowPresets.Clone();

            List<long> supported = new List<long>(ContextWindowPresets.Length + 1);
            foreach (long preset in ContextWindowPresets)
            {
                if (preset <= maxTokens) supported.Add(preset);
            }
            if (!supported.Contains(maxTokens)) supported.Add(maxTokens);
            supported.Sort();
            return supported.ToArray();
        }

        /// <summary>
        /// Returns 300K when it is in the list, otherwise the largest entry. Example: maxTokens
        /// 200_000 yields [200000] and so 200000; maxTokens 1_200_000 yields 300000.
        /// </summary>
        internal static long DefaultContextLengthFor(long maxTokens)
        {
            long[] supported = ContextLengthsFor(maxTokens);
            if (supported.Length == 0) return PreferredContextWindowLength;
            return Array.IndexOf(supported, PreferredContextWindowLength) >= 0
                ? PreferredContextWindowLength
                : supported[supported.Length - 1];
        }

        /// <summary>
        /// Known efforts come first in ReasoningEffortOrder order, each at most once, then every
        /// unknown value in input order. Example: ["high", "none", "low"] becomes ["low", "high",
        /// "none"].
        /// </summary>
        internal static List<object> SortEfforts(string[] options)
        {
            List<object> ordered = new List<object>(options.Length);
            foreach (string rank in ReasoningEffortOrder)
            {
                foreach (string effort in options)
                {
                    if (string.Equals(effort, rank, StringComparison.Ordinal)) { ordered.Add(effort); break; }
                }
            }
            foreach (string effort in options)
            {
                if (Array.IndexOf(ReasoningEffortOrder, effort) < 0) ordered.Add(effort);
            }
            return ordered;
        }

        /// <summary>
        /// The id is also used as the name. Optional text fields are added only when non-empty,
        /// while url and apiKey are always present and empty when unset.
        /// </summary>
        private static Dictionary<string, object> BuildRecord(AgentModelEntry entry)
        {
            Dictionary<string, object> record = new Dictionary<string, object>
            {
                { "id", entry.Id },
                { "name", entry.Id },
                { "vendor", entry.Vendor ?? "Custom" }
            };

            if (!string.IsNullOrEmpty(entry.Credits)) record["credits"] = entry.Credits;
            if (!string.IsNullOrEmpty(entry.DescriptionZh)) record["descriptionZh"] = entry.DescriptionZh;
            if (!string.IsNullOrEmpty(entry.DescriptionEn)) record["descriptionEn"] = entry.DescriptionEn;

            record["url"] = entry.Url ?? string.Empty;
            record["apiKey"] = entry.ApiKey ?? string.Empty;
            record["supportsToolCall"] = entry.SupportsToolCall;
            record["supportsImages"] = entry.SupportsImages;
            record["supportsReasoning"] = entry.SupportsReasoning;
            record["useCustomProtocol"] = false;

            // maxInputTokens prefers MaxContextTokens and falls back to MaxInputTokens; it is left
            // out when neither is positive.
            long maxInput = entry.MaxContextTokens > 0 ? entry.MaxContextTokens : entry.MaxInputTokens;
            if (maxInput > 0) record["maxInputTokens"] = maxInput;
            if (entry.MaxOutputTokens > 0) record["maxOutputTokens"] = entry.MaxOutputTokens;

            // The window is computed only from MaxContextTokens, so a model with just
            // MaxInputTokens set gets all three presets.
            long[] lengths = ContextLengthsFor(entry.MaxContextTokens);
            List<object> supported = new List<object>(lengths.Length);
            foreach (long length in lengths) supported.Add(length);
            record["contextWindow"] = new Dictionary<string, object>
            {
                { "defaultLength", DefaultContextLengthFor(entry.MaxContextTokens) },
                { "supportedLengths", supported }
            };

            // 模型支持思考时才写 reasoning.*，不支持的直接不带这块字段。
            if (entry.SupportsReasoning && entry.ReasoningOptions != null && entry.ReasoningOptions.Length > 0)
            {
                List<object> ordered = SortEfforts(entry.ReasoningOptions);

                Dictionary<string, object> reasoning = new Dictionary<string, object>
                {
                    { "supportedEfforts", ordered }
                };

                // A missing default, or one not in ReasoningOptions, becomes the first sorted
                // effort. For example, options ["high", "low"] with default "max" give "low".
                // ordered is never empty here because every option lands in it.
                string defaultEffort = entry.DefaultReasoning;
                if (string.IsNullOrEmpty(defaultEffort) || Array.IndexOf(entry.ReasoningOptions, defaultEffort) < 0)
                    defaultEffort = Convert.ToString(ordered[0]);
                reasoning["defaultEffort"] = defaultEffort;
                reasoning["canDisableThinking"] = entry.AllowReasoningOff;

                record["reasoning"] = reasoning;
            }

            // Every written record carries this mark; OwnedPresetId reads the id back, and an
            // empty PresetId makes that lookup return null.
            record[OwnerMarkKey] = new Dictionary<string, object>
            {
                { "id", entry.PresetId ?? string.Empty },
                { "v", OwnerMarkVersion }
            };

            return record;
        }

        /// <summary>
        /// A value of null, "False" in any case or "0" means not owned. Anything else, such as
        /// true, a number or a dictionary, marks the record as owned.
        /// </summary>
        private static object OwnerMark(Dictionary<string, object> record)
        {
            object value;
            if (record == null || !record.TryGetValue(OwnerMarkKey, out value) || value == null)
                return null;

            string text = value.ToString();
            if (string.Equals(text, "False", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "0", StringComparison.Ordinal))
            {
                return null;
            }

            return value;
        }

        private static bool IsOwnedRecord(Dictionary<string, object> record)
        {
            return OwnerMark(record) != null;
        }

        /// <summary>
        /// Uses ToString of whatever value is stored, so a numeric id becomes its text form.
        /// </summary>
        private static string Text(Dictionary<string, object> record, string key)
        {
            object value;
            return record != null && record.TryGetValue(key, out value) && value != null
                ? value.ToString()
                : null;
        }

        private static bool Contains(IReadOnlyCollection<string> set, string value)
        {
            if (value == null) return false;
            foreach (string item in set)
            {
                if (string.Equals(item, value, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Pairs the matched install entry with the directory of its resolved executable.
        /// </summary>
        private sealed class InstallProbe
        {
            public InstalledAppProbe.InstalledApp Installed;
            public string ExecutableDirectory;
        }
    }
}
