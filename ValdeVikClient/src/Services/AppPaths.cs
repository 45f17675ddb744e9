/*
 * Builds the paths of the client's local state files, all directly inside one folder under the
 * user's profile.
 */
using System;
using System.IO;

namespace ValdeVik.Client.Services
{
    /// <summary>本地状态文件路径</summary>
    internal static class AppPaths
    {
        private const string FolderName = ".Token超充站";

        /// <summary>~/.Token超充站/</summary>
        public static string Root
        {
            get
            {
                // Recomputed on every access; when the profile folder can't be resolved, the
                // folder goes under the local application data folder instead.
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (string.IsNullOrEmpty(home))
                {
                    home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                }
                return Path.Combine(home, FolderName);
            }
        }

        /// <summary>
        /// None of these path properties creates the folder; code that writes to them calls
        /// EnsureRoot first, as the DeviceFingerprint property in ApiClient does.
        /// </summary>
        public static string Session => Path.Combine(Root, "session.json");

        public static string DeviceFingerprint => Path.Combine(Root, "device-fingerprint.txt");

        public static string Settings => Path.Combine(Root, "settings.json");

        public static string ModelSelection => Path.Combine(Root, "model-selection.json");

        public static string IntegrationState => Path.Combine(Root, "integration-state.json");

        /// <summary>转发诊断日志：落在 ~/.Token超充站/，绝不碰 Program Files</summary>
        public static string ForwardLog => Path.Combine(Root, "forward.log");

        /// <summary>客户端崩溃日志</summary>
        public static string CrashLog => Path.Combine(Root, "client-crash.log");

        /// <summary>在线升级日志</summary>
        public static string UpdateLog => Path.Combine(Root, "client-update.log");

        /// <summary>下载的 Updater.exe 落在用户目录，绝不碰 Program Files</summary>
        public static string Updater => Path.Combine(Root, "updater.exe");

        /// <summary>确保目录存在。目录建不了/不可写时返回 false，交调用方走静默降级。</summary>
        public static bool EnsureRoot()
        {
            try
            {
                // CreateDirectory also makes missing parent folders, and any exception, such as
                // denied access, becomes false instead of reaching the caller.
                if (!Directory.Exists(Root))
                {
                    Directory.CreateDirectory(Root);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
