/*
 * Locates an installation of the target application and edits the models array of its nested JSON
 * config so that entries supplied by the caller appear as custom models. Each record written here
 * carries a "tss" owner mark. Apply, Revert and PurgeAll use that mark, optionally narrowed by the
 * caller's owned ids, to tell these records from the user's, and they leave unmarked records in
 * place. Each of the three reads the document through ModelsJsonDocument, edits Models and the
 * separate availableModels list through SyncAvailableModels, and then writes back. A document that
 * can't be read stops the call before anything is written.
 */
namespace ValdeVik.Client.Services.AgentIntegration;

using System;
using System.Collections.Generic;
using System.IO;

internal sealed class CodeBuddyTool : IAgentTool
{
    /// <summary>
    /// Key under which BuildRecord stores the owner mark; a record counts as written here only if
    /// this key holds a value other than null, false or 0.
    /// </summary>
    private const string OwnerMarkKey = "tss";
    /// <summary>
    /// Stored as "v" inside each owner mark; nothing in this class reads it back.
    /// </summary>
    private const int OwnerMarkVersion = 2;
    private const string DisplayNamePrefix = "CodeBuddy";
    private const string ModelsKey = "models";
    private const string AvailableModelsKey = "availableModels";

    private readonly string _relativeConfigPath;
    private readonly string _folderName;
    private readonly string _processName;
    /// <summary>
    /// File names searched for inside an install directory; an empty array replaces null, so the
    /// searches never receive null.
    /// </summary>
    private readonly string[] _exeCandidates;

    public CodeBuddyTool(string key, string relativeConfigPath, string folderName, string processName, params string[] exeCandidates)
    {
        Key = key;
        _relativeConfigPath = relativeConfigPath;
        _folderName = folderName;
        _processName = processName;
        _exeCandidates = exeCandidates ?? new string[0];
    }

    public string Key { get; private set; }
    public string DisplayName { get { return DisplayNamePrefix; } }

    /// <summary>
    /// Returns null when no install is found. Version is known only for installs found through the
    /// installed-app list and stays null for fallback directories.
    /// </summary>
    public AgentInstallInfo Detect()
    {
        var probe = FindInstall();
        if (probe == null) return null;
        return new AgentInstallInfo
        {
            Key = Key,
            DisplayName = DisplayName,
            Version = probe.Version,
            InstallDirectory = probe.Directory,
            ConfigPath = AgentConfigLocator.Resolve(_processName, _relativeConfigPath, _folderName),
        };
    }

    /// <summary>
    /// Tries installed-app entries with a matching name first, since only they carry a version,
    /// then the fallback directories in order; the first executable found decides the install
    /// directory.
    /// </summary>
    private InstallProbe FindInstall()
    {
        foreach (var app in InstalledAppProbe.FindByName(DisplayNamePrefix))
        {
            string exe = ResolveExecutable(app);
            if (exe != null)
                return new InstallProbe { Version = app.DisplayVersion, Directory = Path.GetDirectoryName(exe) };
        }

        foreach (var root in FallbackRoots())
        {
            if (string.IsNullOrEmpty(root)) continue;
            string exe = InstalledAppProbe.FindInDirectory(root, _exeCandidates);
            if (exe != null) return new InstallProbe { Directory = Path.GetDirectoryName(exe) };
        }

        return null;
    }

    /// <summary>
    /// Yields candidate roots lazily in priority order: per-user program folders, then Program
    /// Files, then two fixed paths on the D: drive. Special folders that resolve to an empty string
    /// are left out rather than combined into relative paths.
    /// </summary>
    private static IEnumerable<string> FallbackRoots()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(local))
        {
            yield return Path.Combine(local, "Programs", DisplayNamePrefix);
            yield return Path.Combine(local, "Programs", "CodeBuddy IDE");
        }

        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrEmpty(programFiles))
            yield return Path.Combine(programFiles, DisplayNamePrefix);

        yield return @"D:\Program Files\CodeBuddy";
        yield return @"D:\CodeBuddy";
    }

    /// <summary>
    /// Takes the registered main executable when it exists on disk, or else searches that file's
    /// directory for one of the candidate names. With no registered executable there is nothing to
    /// search, and the result is null.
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
    /// Path.GetDirectoryName can throw on a malformed path; such a registry value then counts as no
    /// directory instead of aborting detection.
    /// </summary>
    private static string SafeGetDirectory(string path)
    {
        try { return Path.GetDirectoryName(path); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Replaces this class's records with the given entries in one write. Marked records are
    /// dropped when ownedIds is empty, or when their preset id or model id is in ownedIds; unmarked
    /// records are always kept. New records go first, followed by the kept ones in their original
    /// order. entries must be non-null.
    /// </summary>
    public AgentApplyResult Apply(AgentInstallInfo install, IReadOnlyList<AgentModelEntry> entries, IReadOnlyCollection<string> ownedIds)
    {
        if (install == null)
            return AgentApplyResult.Failure("未检测到该软件的安装。");

        // A null document means the file couldn't be read into the expected shape; failing here
        // leaves the user's file untouched.
        var document = ModelsJsonDocument.TryReadNested(install.ConfigPath);
        if (document == null)
            return AgentApplyResult.Failure("配置文件格式无法识别，已跳过写入以免覆盖你的原有配置。");

        var removed = new List<string>();
        var kept = new List<Dictionary<string, object>>(document.Models.Count);
        foreach (var record in document.Models)
        {
            if (IsMineToRemove(record, ownedIds))
            {
                string id = Text(record, "id");
                if (id != null) removed.Add(id);
                continue;
            }

            kept.Add(record);
        }

        // With existing records [A marked with preset p1, B unmarked], ownedIds {p1} and entries
        // [C]: A is removed, kept is [B], merged becomes [C, B], and A's id is reported as
        // remaining.
        var merged = new List<Dictionary<string, object>>(entries.Count + kept.Count);
        var written = new List<string>(entries.Count);
        foreach (var entry in entries)
        {
            merged.Add(BuildRecord(entry));
            written.Add(entry.Id);
        }
        merged.AddRange(kept);

        // When the caller names no owned ids, the ids just removed stand in for them, so
        // availableModels loses exactly those entries.
        SyncAvailableModels(document, entries, ownedIds != null && ownedIds.Count > 0 ? ownedIds : removed);
        document.Models = merged;

        if (!ModelsJsonDocument.TryWriteNested(install.ConfigPath, document))
            return AgentApplyResult.Failure("写入配置文件失败，请检查文件是否被占用或没有写入权限。");

        var remaining = new List<string>();
        // An id that was removed and written again in the same call is not reported, so remaining
        // lists only ids that disappeared.
        foreach (string id in removed)
        {
            if (!ContainsEntryId(entries, id))
                remaining.Add(id);
        }
        return AgentApplyResult.Success(written, remaining);
    }

    /// <summary>
    /// Removes marked records that match ownedIds, or every marked record when ownedIds is empty. A
    /// missing config file counts as nothing to revert.
    /// </summary>
    public AgentApplyResult Revert(AgentInstallInfo install, IReadOnlyCollection<string> ownedIds)
    {
        if (install == null)
            return AgentApplyResult.Failure("未检测到该软件的安装。");
        if (!File.Exists(install.ConfigPath))
            return AgentApplyResult.Success(new List<string>());

        var document = ModelsJsonDocument.TryReadNested(install.ConfigPath);
        if (document == null)
            return AgentApplyResult.Failure("配置文件格式无法识别，已跳过移除以免误删你的原有配置。");

        var removed = new List<string>();
        // Walks backwards so RemoveAt doesn't shift the indexes still to be visited.
        for (int i = document.Models.Count - 1; i >= 0; i--)
        {
            string id = Text(document.Models[i], "id");
            if (!IsOwnedRecord(document.Models[i])) continue;
            if (ownedIds != null && ownedIds.Count > 0 && !MatchesOwned(document.Models[i], id, ownedIds)) continue;
            document.Models.RemoveAt(i);
            if (id != null) removed.Add(id);
        }

        SyncAvailableModels(document, null, ownedIds != null && ownedIds.Count > 0 ? ownedIds : removed);

        // When no record was removed, the call returns without writing and leaves the file exactly
        // as it was read.
        if (removed.Count == 0)
            return AgentApplyResult.Success(removed);

        if (!ModelsJsonDocument.TryWriteNested(install.ConfigPath, document))
            return AgentApplyResult.Failure("移除配置失败，请检查文件是否被占用或没有写入权限。");

        return AgentApplyResult.Success(removed);
    }

    /// <summary>
    /// Removes every record carrying the owner mark, whatever preset or id it holds, and reports
    /// their ids in the second list with nothing written.
    /// </summary>
    public AgentApplyResult PurgeAll(AgentInstallInfo install)
    {
        if (install == null)
            return AgentApplyResult.Failure("未检测到该软件的安装。");
        if (!File.Exists(install.ConfigPath))
            return AgentApplyResult.Success(new List<string>(), new List<string>());

        var document = ModelsJsonDocument.TryReadNested(install.ConfigPath);
        if (document == null)
            return AgentApplyResult.Failure("配置文件格式无法识别，已跳过清理以免覆盖你的原有配置。");

        var purged = new List<string>();
        for (int i = document.Models.Count - 1; i >= 0; i--)
        {
            if (!IsOwnedRecord(document.Models[i])) continue;
            string id = Text(document.Models[i], "id");
            document.Models.RemoveAt(i);
            if (id != null) purged.Add(id);
        }

        // The purged ids serve as the owned set, so only those ids leave availableModels.
        SyncAvailableModels(document, null, purged);

        if (purged.Count == 0)
            return AgentApplyResult.Success(new List<string>(), purged);

        if (!ModelsJsonDocument.TryWriteNested(install.ConfigPath, document))
            return AgentApplyResult.Failure("清理残留配置失败，请检查文件是否被占用或没有写入权限。");

        return AgentApplyResult.Success(new List<string>(), purged);
    }

    /// <summary>
    /// availableModels 是 models.json 里独立于 models 数组的一份 id 列表：剔除属于本功能且不在本次条目里的 id，
    /// 再把本次写入的条目 id 补进去。entries 为 null 表示撤销场景，只剔除属于本功能的 id。
    /// </summary>
    private static void SyncAvailableModels(ModelsJsonDocument.NestedDocument document, IReadOnlyList<AgentModelEntry> entries, IReadOnlyCollection<string> ownedIds)
    {
        // OtherKeys keeps the document's other top-level entries in order; the list is replaced at
        // the same index below, so its position in the file stays put.
        int index = -1;
        for (int i = 0; i < document.OtherKeys.Count; i++)
        {
            if (string.Equals(document.OtherKeys[i].Key, AvailableModelsKey, StringComparison.Ordinal))
            {
                index = i;
                break;
            }
        }
        if (index < 0) return;

        var current = document.OtherKeys[index].Value as System.Collections.IList;
        // A missing, non-list or empty availableModels is left as it is, and no entry ids are
        // added to it either.
        if (current == null || current.Count == 0) return;

        var rebuilt = new List<object>(current.Count);
        // An item survives when it has no usable id, isn't in the owned set, or is being written
        // again in this call. For example, current ["x", "a"], owned {"a", "b"} and entries [b]
        // keep only "x" here, and the loop below appends "b", giving ["x", "b"].
        foreach (var item in current)
        {
            string id = item == null ? null : item.ToString();
            if (string.IsNullOrEmpty(id) || !Contains(ownedIds, id) || (entries != null && ContainsEntryId(entries, id)))
                rebuilt.Add(item);
        }

        // Appends each entry id not already present, comparing by ToString so that ids stored as
        // other value types still match.
        if (entries != null)
        {
            foreach (var entry in entries)
            {
                if (string.IsNullOrEmpty(entry.Id)) continue;
                bool found = false;
                foreach (var existing in rebuilt)
                {
                    if (existing != null && string.Equals(existing.ToString(), entry.Id, StringComparison.Ordinal)) { found = true; break; }
                }
                if (!found) rebuilt.Add(entry.Id);
            }
        }

        document.OtherKeys[index] = new KeyValuePair<string, object>(AvailableModelsKey, rebuilt);
    }

    /// <summary>
    /// Builds a fresh record in which name repeats the id and vendor defaults to "Custom". Optional
    /// texts and token limits appear only when set, while apiKey and url are always present as
    /// strings. The owner mark stores the entry's preset id, or an empty string when it is null,
    /// for MatchesOwned to compare with ownedIds later.
    /// </summary>
    private static Dictionary<string, object> BuildRecord(AgentModelEntry entry)
    {
        var record = new Dictionary<string, object>
        {
            { "id", entry.Id },
            { "name", entry.Id },
            { "vendor", entry.Vendor ?? "Custom" },
        };
        if (!string.IsNullOrEmpty(entry.Credits)) record["credits"] = entry.Credits;
        if (!string.IsNullOrEmpty(entry.DescriptionZh)) record["descriptionZh"] = entry.DescriptionZh;
        if (!string.IsNullOrEmpty(entry.DescriptionEn)) record["descriptionEn"] = entry.DescriptionEn;
        record["apiKey"] = entry.ApiKey ?? string.Empty;
        record["url"] = entry.Url ?? string.Empty;
        record["supportsToolCall"] = entry.SupportsToolCall;
        record["supportsImages"] = entry.SupportsImages;
        record["supportsReasoning"] = entry.SupportsReasoning;
        if (entry.MaxInputTokens > 0) record["maxInputTokens"] = entry.MaxInputTokens;
        if (entry.MaxOutputTokens > 0) record["maxOutputTokens"] = entry.MaxOutputTokens;
        record[OwnerMarkKey] = new Dictionary<string, object> { { "id", entry.PresetId ?? string.Empty }, { "v", OwnerMarkVersion } };
        return record;
    }

    private static bool IsMineToRemove(Dictionary<string, object> record, IReadOnlyCollection<string> ownedIds)
    {
        if (!IsOwnedRecord(record)) return false;
        string id = Text(record, "id");
        if (ownedIds == null || ownedIds.Count == 0) return true;
        return MatchesOwned(record, id, ownedIds);
    }

    private static bool ContainsEntryId(IReadOnlyList<AgentModelEntry> entries, string id)
    {
        if (entries == null || string.IsNullOrEmpty(id)) return false;
        for (int i = 0; i < entries.Count; i++)
        {
            if (string.Equals(entries[i].Id, id, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Reads the preset id from a dictionary-shaped owner mark; any other mark value, or an empty
    /// id, yields null so that matching falls back to the record id.
    /// </summary>
    private static string OwnedPresetId(Dictionary<string, object> record)
    {
        object mark = OwnerMark(record);
        if (mark == null) return null;
        var markDict = mark as Dictionary<string, object>;
        if (markDict == null) return null;
        object value;
        if (markDict.TryGetValue("id", out value) && value != null)
        {
            string id = value.ToString();
            return string.IsNullOrEmpty(id) ? null : id;
        }
        return null;
    }

    /// <summary>
    /// A record matches when the preset id in its mark or its own id is in ownedIds; a null or
    /// empty ownedIds matches every record.
    /// </summary>
    private static bool MatchesOwned(Dictionary<string, object> record, string id, IReadOnlyCollection<string> ownedIds)
    {
        if (ownedIds == null || ownedIds.Count == 0) return true;
        string presetId = OwnedPresetId(record);
        if (presetId != null && Contains(ownedIds, presetId)) return true;
        return Contains(ownedIds, id);
    }

    /// <summary>
    /// A mark of false or 0, as in "tss": false, counts as absent. Any other non-null value, such
    /// as true or the dictionary that BuildRecord writes, counts as owned.
    /// </summary>
    private static object OwnerMark(Dictionary<string, object> record)
    {
        object value;
        if (record == null || !record.TryGetValue(OwnerMarkKey, out value) || value == null)
            return null;

        string text = value.ToString();
        if (string.Equals(text, "False", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "0", StringComparison.Ordinal))
            return null;

        return value;
    }

    private static bool IsOwnedRecord(Dictionary<string, object> record)
    {
        return OwnerMark(record) != null;
    }

    /// <summary>
    /// Returns the value's text form, or null when the record, the key or the value is missing.
    /// </summary>
    private static string Text(Dictionary<string, object> record, string key)
    {
        object value;
        return record != null && record.TryGetValue(key, out value) && value != null ? value.ToString() : null;
    }

    /// <summary>
    /// Linear ordinal search; a null set or a null value never matches.
    /// </summary>
    private static bool Contains(IReadOnlyCollection<string> set, string value)
    {
        if (set == null || value == null) return false;
        foreach (string item in set)
        {
            if (string.Equals(item, value, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private sealed class InstallProbe
    {
        public string Version;
        public string Directory;
    }
}
