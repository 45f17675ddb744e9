/*
 * Provides the shared behaviour for tools that hand a configuration to an external app through a
 * single deep-link launch instead of editing its files. Apply checks the static UserLaunchGate and
 * validates the selection, then asks the subclass for a URI via BuildLaunchUrl and passes it to
 * Launch. Launch uses LaunchHook when one is set and the shell's default handler otherwise. Revert
 * and PurgeAll report an empty set without touching anything. DetectBy probes the registry,
 * per-user folders and uninstall entries, and the JSON and base64 helpers build the payloads that
 * subclasses embed in their URIs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// app 级 deep link 导入 API（Chatbox / Cherry Studio）的公共基类。共性：
    ///   配置里用字面占位 API Key <c>tss-local</c>；
    ///   「应用」= <c>Process.Start(uri)</c> 把 app 弹出来让导入表单里的模型成为可用状态；
    ///   「恢复/卸载清理」= 没法可靠撤销，写为 launch-only no-op：
    ///   Revert / PurgeAll 回报空的已接管集，均不触碰用户设置文件。
    ///
    /// 自动拉起护栏：
    ///   「保存」链路先把 <see cref="UserLaunchGate"/> 置 true 再调 Apply；
    ///   其余任何自动触发必须保持 false，否则 deep link <c>Process.Start</c>
    ///   会把 Chatbox / Cherry Studio 弹出来、偷焦点。
    ///
    /// 平台限制：需要 Windows 上的对应 app 已安装并实现了配置导入页；拉起失败（URL scheme 未注册 /
    /// app 拦截）不修改任何配置、仅回报失败。
    /// </summary>
    internal abstract class DeepLinkToolBase : ILaunchOnlyTool
    {
        public abstract string Key { get; }
        public abstract string DisplayName { get; }
        /// <summary>
        /// Always true for every subclass, marking it as a tool whose only action is launching the
        /// app.
        /// </summary>
        public bool IsLaunchOnly { get { return true; } }

        /// <summary>用户意图手势：仅由「保存」链路置 true。
        /// Apply 据此拦截非用户手势的自动触发，防止 app 被自动弹出来偷焦点。</summary>
        internal static bool UserLaunchGate;

        /// <summary>启动 hook：测试注入（默认 null → 真实 <c>Process.Start(uri)</c>）。
        /// 收到完整 deep-link URI、返回是否拉起成功。</summary>
        internal static Func<string, bool> LaunchHook;

        /// <summary>拼出 deep link URI（tss-local 占位 API Key、base64 编码的 JSON）。</summary>
        protected abstract string BuildLaunchUrl(IReadOnlyList<AgentModelEntry> entries);

        public abstract AgentInstallInfo Detect();

        /// <summary>拉起 deep link：测试时走 <see cref="LaunchHook"/>，否则沿用 UseShellExecute 的 default-app 处理。
        /// 失败只返回 false，不抛、不修改任何用户配置。</summary>
        protected static bool Launch(string url)
        {
            // A non-null hook fully replaces the real launch, and its return value is passed
            // through unchanged.
            if (LaunchHook != null) return LaunchHook(url);
            try
            {
                // UseShellExecute hands the URI to whatever handler the OS has registered for its
                // scheme; any Process returned is disposed at once because nothing waits on it.
                var psi = new ProcessStartInfo { FileName = url, UseShellExecute = true };
                using (Process.Start(psi)) { }
                return true;
            }
            catch (Exception) { return false; }
        }

        public AgentApplyResult Apply(AgentInstallInfo install, IReadOnlyList<AgentModelEntry> entries, IReadOnlyCollection<string> ownedIds)
        {
            // 自动拉起拦截：Apply 唯一允许拉起的调用者是「保存」链路（已置 UserLaunchGate=true）。
            // 其它调用（gate 仍为 false）时在此直接返回无副作用失败，绝不 Process.Start。
            if (!UserLaunchGate)
                return AgentApplyResult.Failure("deep link 导入只能由「保存」触发，已拦截一次自动拉起。");

            // Only the first entry is checked for an id; later null or id-less entries pass this
            // check and are skipped by the id list below.
            if (entries == null || entries.Count == 0 || string.IsNullOrEmpty(entries[0].Id))
                return AgentApplyResult.Failure("请先勾选至少一个模型，再保存以拉起 " + DisplayName + " 导入。");

            // A null or empty URI from the subclass is reported as the same launch failure, and
            // Launch is never called with it.
            string url = BuildLaunchUrl(entries);
            if (string.IsNullOrEmpty(url) || !Launch(url))
                return AgentApplyResult.Failure("无法拉起 " + DisplayName + "（deep link 未注册或被系统拦截）。请确认已安装并至少运行过一次。");

            // On success the owned set holds the ids of the non-null entries that have an id:
            // entries [a, null, b] yield [a, b].
            var ids = new List<string>();
            foreach (var e in entries)
            {
                if (e != null && !string.IsNullOrEmpty(e.Id)) ids.Add(e.Id);
            }
            return AgentApplyResult.Success(ids);
        }

        /// <summary>Deep link 没有安全的单模型恢复动作；回报空的已接管集。</summary>
        public AgentApplyResult Revert(AgentInstallInfo install, IReadOnlyCollection<string> ownedIds)
        {
            // Reports an empty owned set; install and ownedIds are not read.
            return AgentApplyResult.Success(new List<string>());
        }

        /// <summary>Deep link 不会修改用户的外部 app 配置；退出/卸载时无需清理，回报空集。</summary>
        public AgentApplyResult PurgeAll(AgentInstallInfo install)
        {
            return AgentApplyResult.Success(new List<string>());
        }

        protected static AgentInstallInfo DetectBy(string scheme, string[] appDataDirNames, string[] installDirNames, string uninstallDisplayName)
        {
            // Each probe is independent, and exceptions in the folder checks are swallowed, so one
            // unreadable path only removes that piece of evidence.
            bool schemeOk = UrlProtocolRegistered(scheme);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dataDir = null;
            // The first existing folder in the order given wins, and later names are not checked.
            foreach (var name in appDataDirNames)
            {
                var candidate = Path.Combine(roaming, name);
                try { if (Directory.Exists(candidate)) { dataDir = candidate; break; } } catch (Exception) { }
            }

            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string installDir = null;
            if (installDirNames != null)
            {
                foreach (var name in installDirNames)
                {
                    // Install folders are looked for only under LocalApplicationData\Programs.
                    var candidate = Path.Combine(localApp, "Programs", name);
                    try { if (Directory.Exists(candidate)) { installDir = candidate; break; } } catch (Exception) { }
                }
            }

            // The uninstall scan runs only when a display name is given; the params overload
            // passes null and so skips it.
            bool uninstallOk = uninstallDisplayName != null && UninstallEntryExists(uninstallDisplayName);

            // 协议注册、数据目录、安装目录、卸载注册项任一存在即视为已安装。
            if (!schemeOk && dataDir == null && installDir == null && !uninstallOk)
                return null;

            // InstallDirectory prefers the roaming data folder over the install folder and is null
            // when only the scheme or uninstall entry was found; Key and DisplayName are left for
            // the caller to set.
            return new AgentInstallInfo { Key = null, DisplayName = null, InstallDirectory = dataDir ?? installDir, ConfigPath = null };
        }

        private static bool UninstallEntryExists(string displayName)
        {
            // The installed-programs scan is shared with InstalledAppProbe.
            foreach (var app in InstalledAppProbe.UninstallEntries())
            {
                // Matching is a case-insensitive substring test, so a given name also matches any
                // longer display name that contains it.
                if (app.DisplayName.IndexOf(displayName, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        protected static AgentInstallInfo DetectBy(string scheme, params string[] appDataDirNames)
        {
            return DetectBy(scheme, appDataDirNames, null, null);
        }

        protected static bool UrlProtocolRegistered(string scheme)
        {
            // A scheme counts as registered when HKEY_CLASSES_ROOT has a subkey with that name; a
            // registry access error is treated as not registered.
            try { using (var k = Registry.ClassesRoot.OpenSubKey(scheme)) { return k != null; } }
            catch (Exception) { return false; }
        }

        protected static string ToJson(object value)
        {
            // Nested dictionaries and lists serialize to JSON objects and arrays, which yields the
            // nested provider shape the subclasses build.
            return new JavaScriptSerializer().Serialize(value);
        }

        protected static string Base64(string text)
        {
            // UTF8-without-BOM encode.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Two characters are swapped after standard encoding: "ab+/" becomes "ab_-", and any '='
        /// padding is kept.
        /// </summary>
        protected static string Base64Cherry(string text)
        {
            // URL-safe base64 alphabet: '+' → '_', '/' → '-'.
            return Base64(text).Replace('+', '_').Replace('/', '-');
        }
    }
}
