/*
 * Replaces an executable from a positional command line (target path, package path, SHA-256 hex
 * digest, version, optional --silent). Main parses and validates the arguments and, when they are
 * unusable, shows a failure window with exit code 2 or 3. Otherwise it passes the request to
 * UpdateRunner.Run directly for silent runs, or to the window, which runs it on a background
 * thread. UpdateRunner verifies the package digest, polls until no process with the target's full
 * path remains, copies a backup, swaps in a staged copy and relaunches the target. Each stage logs
 * through UpdaterLog, and the exit code shows which stage ended the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace ValdeVik.Updater
{
    /// <summary>更新器外部子程序。</summary>
    /// <remarks>
    /// 由本程序完成：校验包 → 等待目标程序退出 → 备份旧文件 → 原子替换 → 启动新版。
    ///
    /// 更新器承载在 WPF 窗口里；前置校验失败时同样用窗口显示失败原因，而不是空白退出。
    /// </remarks>
    internal static class Program
    {
        /// <summary>
        /// Both the failure path and the normal path create WPF windows on this thread, and WPF
        /// needs a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            UpdateRequest request = UpdateRequest.Parse(args);
            // Null means fewer than four arguments; exit code 2 keeps that case apart from a
            // validation failure, which returns 3.
            if (request == null)
            {
                UpdaterLog.Write("更新器参数不足，已退出");
                return UpdateWindow.ShowFailure("更新参数无效，未执行任何替换。", 2);
            }

            string invalid;
            if (!request.Validate(out invalid))
            {
                UpdaterLog.Write("前置校验失败：" + invalid);
                return UpdateWindow.ShowFailure(invalid, 3);
            }

            // 静默参数供脚本/运维使用，保持无窗口路径。
            if (request.Silent)
            {
                // Silent runs show no UI and no progress, and they return the outcome's code
                // directly: 0 on success, 4 on a wait timeout, 5 on a digest mismatch and 6 on a
                // backup or replace failure.
                return UpdateRunner.Run(request, null).ExitCode;
            }

            return UpdateWindow.RunWithWindow(request);
        }
    }

    /// <summary>更新器的参数载体，与真正干活的 UpdateRunner 分离。</summary>
    internal sealed class UpdateRequest
    {
        internal string TargetExe { get; private set; }
        internal string PackagePath { get; private set; }
        internal string Sha256 { get; private set; }
        internal string Version { get; private set; }
        internal bool Silent { get; private set; }

        private UpdateRequest() { }

        /// <summary>
        /// Arguments beyond the fifth are ignored. The fifth sets Silent only when it equals
        /// --silent ignoring case, so "--SILENT" runs silently but "-silent" gives a windowed run.
        /// </summary>
        internal static UpdateRequest Parse(string[] args)
        {
            if (args == null || args.Length < 4) return null;
            return new UpdateRequest
            {
                TargetExe = args[0],
                PackagePath = args[1],
                Sha256 = args[2],
                Version = args[3],
                Silent = args.Length > 4 && string.Equals(args[4], "--silent", StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins, so a missing package is reported
        /// even when the digest is also malformed. Files are only tested for existence here and
        /// never opened.
        /// </summary>
        internal bool Validate(out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(TargetExe) || string.IsNullOrWhiteSpace(PackagePath))
            {
                error = "更新参数无效，未执行任何替换。";
                return false;
            }
            if (!File.Exists(PackagePath))
            {
                error = "更新包不存在，未执行任何替换。";
                return false;
            }
            if (!File.Exists(TargetExe))
            {
                error = "目标程序不存在，未执行任何替换。";
                return false;
            }
            if (!IsSha256(Sha256))
            {
                error = "更新包摘要格式无效，未执行任何替换。";
                return false;
            }
            if (string.IsNullOrWhiteSpace(Version))
            {
                error = "目标版本号为空，未执行任何替换。";
                return false;
            }
            return true;
        }

        /// <summary>
        /// A SHA-256 digest is 32 bytes, which is 64 hex characters; either letter case passes, but
        /// any prefix, separator or whitespace fails.
        /// </summary>
        internal static bool IsSha256(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value)
            {
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return false;
            }
            return true;
        }
    }

    /// <summary>更新器自己的日志，写入 ~/.Token超充站/client-update.log。</summary>
    internal static class UpdaterLog
    {
        private const string FolderName = ".Token超充站";
        private const string FileName = "client-update.log";
        /// <summary>
        /// Serializes appends from different threads in this process; other processes writing the
        /// same file are not coordinated.
        /// </summary>
        private static readonly object Gate = new object();

        internal static void Write(string message)
        {
            try
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Without a user profile path there is nowhere to log, so the message is dropped.
                if (string.IsNullOrEmpty(home)) return;
                string folder = Path.Combine(home, FolderName);
                Directory.CreateDirectory(folder);
                lock (Gate)
                {
                    // UTF8Encoding(false) creates the file without a byte-order mark. Each line is
                    // a local timestamp to the millisecond, the [updater] tag, then the message.
                    File.AppendAllText(
                        Path.Combine(folder, FileName),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [updater] " + message + Environment.NewLine,
                        new UTF8Encoding(false));
                }
            }
            catch
            {
                // 日志失败不影响更新本身
            }
        }
    }

    /// <summary>一次更新的结果：退出码 + 给窗口展示的文案。</summary>
    internal sealed class UpdateOutcome
    {
        /// <summary>
        /// Zero means success. The window uses this value to choose success or failure styling and
        /// returns it as the process exit code.
        /// </summary>
        internal int ExitCode { get; set; }
        internal string Status { get; set; }
        internal string Hint { get; set; }
    }

    /// <summary>
    /// 真正的更新流程，与 UI 解耦：静默路径直接跑它，窗口路径在后台线程跑它
    /// 并把进度通过 progress 回调喂给窗口。
    ///
    /// 目标进程迟迟不退出时只等待并超时返回，绝不强杀（见 WaitForTargetExit）。
    /// </summary>
    internal static class UpdateRunner
    {
        /// <summary>
        /// With WaitMilliseconds this caps the wait at 40 polls: 40 × 250 ms of sleep, plus the
        /// time each process scan takes.
        /// </summary>
        private const int MaxAttempts = 40; // 40 × 250ms ≈ 10s
        private const int WaitMilliseconds = 250;

        /// <param name="progress">(百分比, 状态文字)。在后台线程被调用。</param>
        internal static UpdateOutcome Run(UpdateRequest request, Action<int, string> progress)
        {
            // Full paths are needed because the backup and staging names derive from targetExe,
            // and WaitForTargetExit compares them against the full paths of running modules.
            string targetExe = Path.GetFullPath(request.TargetExe);
            string packagePath = Path.GetFullPath(request.PackagePath);
            // Both sidecar files sit beside the target (app.exe gives app.exe.update-backup and
            // app.exe.update-staged), so staging stays in the target's directory for File.Replace.
            string backupPath = targetExe + ".update-backup";
            string stagingPath = targetExe + ".update-staged";
            UpdaterLog.Write("更新器启动：目标=" + targetExe + "，包=" + packagePath + "，版本=" + request.Version);

            // 1. 校验包 SHA-256
            Report(progress, 12, "正在校验更新包完整性…");
            // An unreadable package also counts as a mismatch. The target is relaunched, as on the
            // backup and replace failures; only the timeout path skips this, because there the
            // target is still running.
            if (!VerifySha256(packagePath, request.Sha256))
            {
                UpdaterLog.Write("更新包 SHA-256 不匹配，已拒绝安装");
                TryStartTarget(targetExe);
                return Failure(5, "更新包校验失败，已拒绝安装。", "已尝试重新启动原版本。");
            }

            // 2. 等待目标程序退出（绝不强杀：被占用的 exe 也无法覆盖）
            Report(progress, 32, "正在等待 Token 超充站 退出…");
            // A timeout returns 4 before any file is copied, moved or deleted.
            if (!WaitForTargetExit(targetExe))
            {
                UpdaterLog.Write("等待目标进程退出超时，未执行任何替换");
                return Failure(4, "等待客户端退出超时，本次未更新。", "客户端仍在运行，可直接继续使用。");
            }

            // 3. 备份旧文件
            Report(progress, 52, "正在备份当前版本…");
            try
            {
                // Overwrite lets a leftover backup from an earlier run be replaced. The original
                // file is only read here, so a failure leaves it untouched.
                File.Copy(targetExe, backupPath, true);
            }
            catch (Exception ex)
            {
                UpdaterLog.Write("备份当前版本失败：" + ex.Message);
                TryStartTarget(targetExe);
                return Failure(6, "备份当前版本失败，本次未更新。", "原版本未被改动。");
            }

            // 4. 原子替换：先拷到目标同目录的临时名，再 File.Replace（同卷原子换名）
            Report(progress, 74, "正在替换程序文件…");
            try
            {
                // Null as File.Replace's backup argument skips its own backup, because backupPath
                // already holds one. The target is then hashed again, and a mismatch is thrown so
                // it goes through the same rollback as an I/O error.
                File.Copy(packagePath, stagingPath, true);
                File.Replace(stagingPath, targetExe, null);
                if (!VerifySha256(targetExe, request.Sha256))
                {
                    throw new InvalidDataException("替换后的文件摘要与更新包不一致");
                }
            }
            catch (Exception ex)
            {
                // Rollback removes the staging file and whatever sits at the target path, then
                // moves the backup into place; a failed move is only logged.
                UpdaterLog.Write("替换失败，开始回滚：" + ex.Message);
                TryDelete(stagingPath);
                TryDelete(targetExe);
                if (File.Exists(backupPath))
                {
                    try { File.Move(backupPath, targetExe); }
                    catch (Exception rollbackEx) { UpdaterLog.Write("回滚失败：" + rollbackEx.Message); }
                }
                TryStartTarget(targetExe);
                return Failure(6, "替换程序文件失败，已回滚到原版本。", "详情见 client-update.log。");
            }

            // 5. 启动新版
            Report(progress, 92, "正在启动新版本…");
            // A failed launch still returns exit code 0; only the status text differs.
            bool started = TryStartTarget(targetExe);

            // 6. 清理
            TryDelete(backupPath);
            // These deletions happen only on this success path; every failure return above leaves
            // the package file in place.
            TryDelete(packagePath);

            UpdaterLog.Write(started
                ? "更新完成，已启动新版本 " + request.Version
                : "更新完成，但自动启动失败");
            return new UpdateOutcome
            {
                ExitCode = 0,
                Status = started ? "更新完成，正在启动新版本…" : "更新完成，但自动启动失败，请手动打开 Token 超充站。",
                Hint = "本窗口将自动关闭。"
            };
        }

        private static UpdateOutcome Failure(int exitCode, string status, string hint)
        {
            return new UpdateOutcome { ExitCode = exitCode, Status = status, Hint = hint };
        }

        private static void Report(Action<int, string> progress, int percent, string status)
        {
            if (progress != null) progress(percent, status);
        }

        private static bool WaitForTargetExit(string targetExe)
        {
            // A process must match by name and then by the full path of its main module, so a
            // same-named program in another folder does not hold up the update.
            string targetPath = Path.GetFullPath(targetExe);
            string name = Path.GetFileNameWithoutExtension(targetExe);
            for (int i = 0; i < MaxAttempts; i++)
            {
                bool running = false;
                foreach (Process process in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // A process whose module path cannot be read never sets running, so it is
                        // treated as already gone.
                        if (string.Equals(process.MainModule.FileName, targetPath, StringComparison.OrdinalIgnoreCase))
                        {
                            running = true;
                            break;
                        }
                    }
                    catch
                    {
                        // 没权限读取模块路径的进程忽略
                    }
                    finally
                    {
                        // Every inspected Process handle is disposed here, including the matching
                        // one when break leaves the loop.
                        process.Dispose();
                    }
                }
                if (!running)
                {
                    return true;
                }
                // Sleeps only after a scan found the target; the first scan with no match returns
                // at once.
                Thread.Sleep(WaitMilliseconds);
            }
            return false;
        }

        private static bool VerifySha256(string path, string expected)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                using (SHA256 sha = SHA256.Create())
                {
                    // BitConverter yields uppercase pairs joined by dashes; removing the dashes
                    // leaves 64 hex characters, and the case-insensitive compare accepts an
                    // expected digest in either case.
                    string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
                    return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                // Open, read or hash errors all count as a mismatch.
                return false;
            }
        }

        private static bool TryStartTarget(string targetExe)
        {
            try
            {
                // The target is started without waiting on it; true means only that Process.Start
                // did not throw.
                Process.Start(new ProcessStartInfo(targetExe) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                UpdaterLog.Write("启动目标程序失败：" + ex.Message);
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
                // 残留文件可下次手动清理
            }
        }
    }
}
