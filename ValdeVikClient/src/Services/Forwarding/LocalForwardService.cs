/*
 * Keeps process-wide forwarding state (route map, wire protocol table and four model catalogs) in
 * volatile static fields that setters replace wholesale, and owns at most one LocalForwardServer
 * at a time. Start builds the server under a lock and hands it delegates instead of values:
 * BuildCredentials reads the fields, AccountSession and the integration state store each time it
 * is called. Start and Stop swap the server reference under the same lock. Failures are written to
 * a log file that is deleted once it grows past 1 MB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ValdeVik.Client.Services.Forwarding
{
    /// <summary>
    /// 转发端点的进程级入口：
    /// 共用同一个 LocalForwardServer 实例，
    /// 保证进程内只开一个监听器。
    /// </summary>
    internal static class LocalForwardService
    {
        /// <summary>
        /// Serializes Start and Stop so two threads cannot both create a server; the setters never
        /// take it and rely on the volatile fields instead.
        /// </summary>
        private static readonly object Gate = new object();
        private static LocalForwardServer _server;
        /// <summary>
        /// Holds the most recent start failure message so that repeated identical failures are
        /// logged only once; a successful start clears it.
        /// </summary>
        private static string _lastStartError;
        /// <summary>
        /// Equal to 1,048,576 bytes; RollIfTooLarge deletes the log file once it grows past this
        /// size.
        /// </summary>
        private const long MaxLogBytes = 1024 * 1024;

        /// <summary>转发端点是否正在监听并提供服务。</summary>
        public static bool IsRunning
        {
            // The field is copied to a local first, so a concurrent Stop that nulls it between the
            // null check and the IsRunning read cannot cause a NullReferenceException.
            get { LocalForwardServer server = _server; return server != null && server.IsRunning; }
        }

        /// <summary>注入对标名 → 真实模型的映射；null 按空处理。</summary>
        public static void SetRouteMap(IReadOnlyDictionary<string, string> map)
        {
            // The given map is stored as the same reference, not copied; only the null fallback is
            // guaranteed to use ordinal key comparison.
            _routeMap = map ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// 注入对标名 → 可接受协议的表；null 按空处理。
        /// </summary>
        public static void SetWireProtocols(
            IReadOnlyDictionary<string, string[]> wires)
        {
            _routeWires = wires ?? new Dictionary<string, string[]>(StringComparer.Ordinal);
        }

        /// <summary>注入 /v1/models 发现用的模型目录（null 或空表示未注入）。</summary>
        public static void SetDiscoveryModels(
            IReadOnlyList<DiscoveryModel> models)
        {
            // An empty list is stored as null, so readers only ever see null for "not injected"
            // and never an empty array.
            if (models == null || models.Count == 0)
            {
                _discoveryModels = null;
                return;
            }
            // Copies the element references into a new array, so later changes to the caller's
            // list do not alter the published catalog; the model objects themselves are still
            // shared.
            DiscoveryModel[] snapshot = new DiscoveryModel[models.Count];
            for (int i = 0; i < models.Count; i++) snapshot[i] = models[i];
            // The array is filled completely before this single volatile write, so a reader sees
            // either the old catalog or the whole new one.
            _discoveryModels = snapshot;
        }

        /// <summary>注入 Codex 客户端的模型目录（null 或空表示未注入）。</summary>
        public static void SetCodexCatalog(IReadOnlyList<CodexCatalogModel> models)
        {
            if (models == null || models.Count == 0)
            {
                _codexCatalog = null;
                return;
            }
            // Same copy-then-publish pattern as SetDiscoveryModels.
            CodexCatalogModel[] snapshot = new CodexCatalogModel[models.Count];
            for (int i = 0; i < models.Count; i++) snapshot[i] = models[i];
            _codexCatalog = snapshot;
        }

        /// <summary>注入 Cline 客户端的模型目录（null 或空表示未注入）。</summary>
        public static void SetClineCatalog(IReadOnlyList<DiscoveryModel> models)
        {
            if (models == null || models.Count == 0)
            {
                _clineCatalog = null;
                return;
            }
            DiscoveryModel[] snapshot = new DiscoveryModel[models.Count];
            for (int i = 0; i < models.Count; i++) snapshot[i] = models[i];
            _clineCatalog = snapshot;
        }

        /// <summary>注入 OpenAI Codex 客户端展示的模型目录。</summary>
        public static void SetOpenAiCatalog(IReadOnlyList<DiscoveryModel> models)
        {
            if (models == null || models.Count == 0)
            {
                _openAiCatalog = null;
                return;
            }
            DiscoveryModel[] snapshot = new DiscoveryModel[models.Count];
            for (int i = 0; i < models.Count; i++) snapshot[i] = models[i];
            _openAiCatalog = snapshot;
        }

        /// <summary>启动转发端点（已在运行则直接成功）；失败原因写日志。</summary>
        public static bool Start()
        {
            lock (Gate)
            {
                // A second Start on a healthy server returns true without opening another
                // listener.
                if (_server != null && _server.IsRunning)
                {
                    return true;
                }
                // A server whose loop died may still hold the port, so it is disposed before a
                // new one binds.
                if (_server != null)
                {
                    try { _server.Dispose(); } catch (Exception) { }
                    _server = null;
                }
                // Passes method delegates rather than snapshots, so each BuildCredentials call
                // returns the state as it is at that moment.
                LocalForwardServer candidate = new LocalForwardServer(
                    BuildRouteMap,
                    BuildCredentials,
                    WriteLog);
                string error;
                if (!candidate.Start(out error))
                {
                    // If the port stays busy, the first failure is logged and later retries with
                    // the same message are not; a different message logs again.
                    if (!string.Equals(_lastStartError, error, StringComparison.Ordinal))
                    {
                        _lastStartError = error;
                        WriteLog("转发端点启动失败：" + error);
                    }
                    try
                    {
                        // The failed candidate is disposed so it releases whatever it may hold,
                        // and any exception is swallowed so Start still returns false.
                        candidate.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                    return false;
                }
                _lastStartError = null;
                _server = candidate;
                return true;
            }
        }

        /// <summary>停止转发端点。</summary>
        public static void Stop()
        {
            LocalForwardServer old;
            lock (Gate)
            {
                // Only the swap happens under the lock; Dispose runs outside it, so a slow
                // shutdown does not block a concurrent Start, which will then build a new server.
                old = _server;
                _server = null;
            }
            if (old == null)
            {
                return;
            }
            try
            {
                old.Dispose();
            }
            catch (Exception ex)
            {
                // Unlike Start, Stop logs dispose failures instead of swallowing them silently.
                WriteLog("停止转发端点时异常：" + ex.Message);
            }
        }

        private static IReadOnlyDictionary<string, string> BuildRouteMap()
        {
            return _routeMap;
        }

        /// <summary>
        /// 登录态注入：从 AccountSession 与当前注入的目录组装凭据快照，
        /// 并按集成状态决定各路由是否启用。
        /// </summary>
        private static ForwardCredentials BuildCredentials()
        {
            // A new object is built on every call; IsUsable is false whenever the session's base
            // URL or API key is blank.
            return new ForwardCredentials
            {
                BaseUrl = AccountSession.NewApiBaseUrl,
                ApiKey = AccountSession.ApiKey,
                RouteMap = _routeMap,
                RouteWires = _routeWires,
                DiscoveryModels = _discoveryModels,
                CodexCatalog = _codexCatalog,
                ClineCatalog = _clineCatalog,
                OpenAiCatalog = _openAiCatalog,
                ClaudeRouteEnabled = IsClaudeRouteEnabled(),
                CodexRouteEnabled = IsCodexRouteEnabled(),
                ClineRouteEnabled = IsClineRouteEnabled()
            };
        }

        /// <summary>
        /// Enabled when either the claude-cli or the claude-desktop record is enabled; missing or
        /// null records count as disabled, and a throwing Load reports the route as enabled.
        /// </summary>
        private static bool IsClaudeRouteEnabled()
        {
            try
            {
                var states = AgentIntegration.IntegrationStateStore.Load();
                AgentIntegration.IntegrationRecord record;
                if (states.TryGetValue("claude-cli", out record) && record != null && record.Enabled)
                {
                    return true;
                }
                if (states.TryGetValue("claude-desktop", out record) && record != null && record.Enabled)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Only the codex record counts; like the Claude check, a Load exception yields true.
        /// </summary>
        private static bool IsCodexRouteEnabled()
        {
            try
            {
                var states = AgentIntegration.IntegrationStateStore.Load();
                AgentIntegration.IntegrationRecord record;
                if (states.TryGetValue("codex", out record) && record != null && record.Enabled)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Same rules as IsCodexRouteEnabled, keyed on the cline record.
        /// </summary>
        private static bool IsClineRouteEnabled()
        {
            try
            {
                var states = AgentIntegration.IntegrationStateStore.Load();
                AgentIntegration.IntegrationRecord record;
                if (states.TryGetValue("cline", out record) && record != null && record.Enabled)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Every exception is swallowed, so a logging failure never breaks Start, Stop or the
        /// server's callbacks.
        /// </summary>
        private static void WriteLog(string message)
        {
            try
            {
                AppPaths.EnsureRoot();
                string path = AppPaths.ForwardLog;
                // The size check runs before each append, so the file goes at most one line past
                // the limit before it is deleted and restarted.
                RollIfTooLarge(path);
                File.AppendAllText(
                    path,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine,
                    new UTF8Encoding(false));
            }
            catch (Exception)
            {
            }
        }

        private static void RollIfTooLarge(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                if (info.Exists && info.Length > MaxLogBytes)
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The initial empty ordinal dictionaries mean BuildRouteMap never returns null, even
        /// before SetRouteMap is called.
        /// </summary>
        private static volatile IReadOnlyDictionary<string, string> _routeMap =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static volatile IReadOnlyDictionary<string, string[]> _routeWires =
            new Dictionary<string, string[]>(StringComparer.Ordinal);
        /// <summary>
        /// The catalog fields start out null, which consumers read as "not injected".
        /// </summary>
        private static volatile DiscoveryModel[] _discoveryModels;
        private static volatile CodexCatalogModel[] _codexCatalog;
        private static volatile DiscoveryModel[] _clineCatalog;
        private static volatile DiscoveryModel[] _openAiCatalog;
    }
}
