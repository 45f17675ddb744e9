/*
 * Finds the models.json path that a running program is actually using, so that writes go to the
 * live data folder and not to a stale copy. Resolve first checks a process-wide cache under a
 * lock. On a miss it calls ResolveUncached, which tries three sources in order: the
 * --user-data-dir argument of running processes with the given name (read through WMI), then an
 * existing file under the roaming application data folder, then a path under the user profile that
 * is returned whether or not the file exists. Each result is cached for its argument triple until
 * ResetCache clears the cache, so a program started after the first lookup is not picked up before
 * then.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// 各软件的 models.json 定位：优先跟随该软件"当前正在运行的实例"。
    ///
    /// 同一个软件可能在多个数据目录里都留有 models.json，只按目录名挨个探测、
    /// 第一个"文件存在"就写，可能写到一份没人在用的旧数据里。
    ///
    /// 正确的依据是"这个软件的进程到底把模型数据放在哪个目录"，而不是"哪些目录里
    /// 碰巧也存在一份 models.json"。按进程的启动参数反查，是确定性的，不依赖目录
    /// 扫描顺序。
    /// </summary>
    internal static class AgentConfigLocator
    {
        /// <summary>
        /// Guards Cache; every read, write and clear of the dictionary takes this lock.
        /// </summary>
        private static readonly object CacheGate = new object();
        /// <summary>
        /// Keyed by processName, relativeConfigPath and folderName joined with '|', compared
        /// ordinally, so keys that differ only in case are separate entries.
        /// </summary>
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// 丢弃已解析出的路径缓存，之后的 Resolve 会重新探测。
        /// </summary>
        internal static void ResetCache()
        {
            lock (CacheGate)
            {
                Cache.Clear();
            }
        }

        /// <param name="processName">目标进程名，不带 .exe。</param>
        /// <param name="relativeConfigPath">相对用户主目录的兜底路径，如 ".workbuddy\\models.json"——
        /// 既找不到运行中的实例、Roaming AppData 下也没有该文件时才用它。</param>
        /// <param name="folderName">该软件数据目录名，如 ".workbuddy"——用于核对进程的数据目录，
        /// 以及在 Roaming AppData 下查找 models.json。</param>
        public static string Resolve(string processName, string relativeConfigPath, string folderName)
        {
            // The key covers all three arguments because each of them can change the result.
            string cacheKey = processName + "|" + relativeConfigPath + "|" + folderName;
            lock (CacheGate)
            {
                string cached;
                if (Cache.TryGetValue(cacheKey, out cached)) return cached;
            }
            // Probing runs outside the lock, so two callers that miss at the same time may both
            // probe; the later store overwrites the earlier one.
            string resolved = ResolveUncached(processName, relativeConfigPath, folderName);
            lock (CacheGate)
            {
                // The final step of ResolveUncached always builds a path, so what is cached here
                // is a path and not a "not found" marker.
                Cache[cacheKey] = resolved;
            }
            return resolved;
        }

        private static string ResolveUncached(string processName, string relativeConfigPath, string folderName)
        {
            // Precedence: a running instance's folder, then an existing roaming file, then the
            // profile-relative fallback.
            string fromProcess = FromProcessCommandLine(processName, folderName);
            if (fromProcess != null) return fromProcess;

            string fromRoaming = FromRoamingAppData(folderName);
            if (fromRoaming != null) return fromRoaming;

            // Last resort; the file may not exist yet, so the caller can get a path that it has to
            // create.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), relativeConfigPath);
        }

        /// <summary>
        /// Electron 软件的启动参数里会带 --user-data-dir=&lt;用户数据目录&gt;，
        /// 读这个而不是按目录名猜，保证改的一定是正在跑的那份数据。
        /// </summary>
        private static string FromProcessCommandLine(string processName, string folderName)
        {
            // A null or empty name is treated as no running instance, without enumerating
            // processes.
            if (string.IsNullOrEmpty(processName)) return null;
            Process[] processes;
            try
            {
                // Any failure to enumerate processes also counts as no running instance.
                processes = Process.GetProcessesByName(processName);
            }
            catch (Exception)
            {
                return null;
            }

            // Distinct data folders from all matching processes, in enumeration order;
            // List.Contains is case-sensitive, so one folder spelled with two casings is kept
            // twice.
            List<string> dataDirs = new List<string>();
            foreach (Process process in processes)
            {
                try
                {
                    string userData = ExtractUserDataDir(process);
                    if (userData == null) continue;
                    // models.json 在用户数据目录的上一级。
                    string root = Path.GetDirectoryName(userData.TrimEnd('\\', '/'));
                    if (string.IsNullOrEmpty(root)) continue;
                    // 只认确实是该软件数据目录的路径，防止拿到别的 Electron 程序的用户目录。
                    if (!string.Equals(Path.GetFileName(root), folderName, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!dataDirs.Contains(root)) dataDirs.Add(root);
                }
                finally
                {
                    // Each Process returned by GetProcessesByName is disposed, whether or not it
                    // produced a folder.
                    process.Dispose();
                }
            }

            // The first folder that already holds models.json wins, even if a later process uses
            // another folder.
            foreach (string dataDir in dataDirs)
            {
                string candidate = Path.Combine(dataDir, "models.json");
                if (File.Exists(candidate)) return candidate;
            }
            // 进程找到了但文件不存在：用它的目录新建，而不是落回别的目录。
            return dataDirs.Count > 0 ? Path.Combine(dataDirs[0], "models.json") : null;
        }

        /// <summary>
        /// Reads the value of the first --user-data-dir= (case ignored) in the command line. A
        /// quoted value runs to the next double quote: --user-data-dir="C:\a b\.foo\x" --z gives
        /// C:\a b\.foo\x. An unquoted value runs to the first space: --user-data-dir=C:\d\.foo\x
        /// --z gives C:\d\.foo\x, and with no later space the rest of the line is taken.
        /// </summary>
        private static string ExtractUserDataDir(Process process)
        {
            string commandLine;
            try
            {
                // 访问 MainModule 失败（位数不符或无权限）时放弃该进程；命令行经 WMI 读取。
                commandLine = process.MainModule == null ? null : ReadCommandLine(process.Id);
            }
            catch (Exception)
            {
                // Any exception while reading MainModule or the command line skips this process
                // only.
                return null;
            }
            if (string.IsNullOrEmpty(commandLine)) return null;

            const string flag = "--user-data-dir=";
            int idx = commandLine.IndexOf(flag, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return null;
            string rest = commandLine.Substring(idx + flag.Length);
            if (rest.StartsWith("\"", StringComparison.Ordinal))
            {
                int end = rest.IndexOf('"', 1);
                // end <= 1 covers both an empty quoted value (end is 1) and a missing closing
                // quote (end is -1).
                if (end <= 1) return null;
                return rest.Substring(1, end - 1);
            }
            int space = rest.IndexOf(' ');
            return space > 0 ? rest.Substring(0, space) : rest;
        }

        /// <summary>
        /// Queries Win32_Process for one process id; the id is an int, so the query text holds only
        /// digits. It returns the first non-null CommandLine, or null when there is none or the
        /// query throws.
        /// </summary>
        private static string ReadCommandLine(int processId)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + processId))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // Each ManagementObject is disposed, including the one whose value is
                        // returned.
                        using (obj)
                        {
                            object value = obj["CommandLine"];
                            if (value != null) return value.ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// 在 Roaming AppData 下按数据目录名查找 models.json，只收"文件确实存在"的那份。
        /// </summary>
        private static string FromRoamingAppData(string folderName)
        {
            // Any exception here is treated as "not found", so the caller moves on to the profile
            // fallback.
            try
            {
                string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (string.IsNullOrEmpty(roaming)) return null;

                string candidate = Path.Combine(roaming, folderName, "models.json");
                return File.Exists(candidate) ? candidate : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
