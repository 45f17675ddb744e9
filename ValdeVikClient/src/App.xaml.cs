using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using ValdeVik.Client.Services;
using ValdeVik.Client.Services.AgentIntegration;
using ValdeVik.Client.Views;

namespace ValdeVik.Client
{
    /// <summary>
    /// 启动顺序：单实例 → 清理上次残留的接入条目 → 检查更新 → 恢复会话或登录 → 取转发密钥 → 主界面。
    /// 主界面关闭时只是藏到托盘，所以退出一律显式调用 Shutdown。
    /// </summary>
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += (s, args) => WriteCrash(args.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, args) => WriteCrash(args.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (s, args) => WriteCrash(args.Exception);

            // A second copy wakes the first one's window and leaves.
            if (!SingleInstance.TryAcquire(Dispatcher))
            {
                Shutdown();
                return;
            }

            AgentIntegrationCoordinator.BeginStartupPurge();

            if (!await PassUpdateGateAsync())
            {
                Quit();
                return;
            }

            // A saved session that the middleware refuses is cleared by the key fetch: sign in as on a first start.
            if (!(AccountClient.RestoreSession() && await AccountClient.FetchApiKeyAsync()))
            {
                if (new LoginWindow().ShowDialog() != true)
                {
                    Quit();
                    return;
                }
                await AccountClient.FetchApiKeyAsync();
            }

            var main = new MainWindow(AccountSession.Username);
            MainWindow = main;
            main.Show();
        }

        /// <summary>
        /// Runs the update check behind the splash. False means the start must stop: the updater is
        /// replacing this exe, or a mandatory update could not be started.
        /// </summary>
        private static async Task<bool> PassUpdateGateAsync()
        {
            var splash = new UpdateSplashWindow();
            splash.Show();
            ClientUpdateService.PhaseReporter = splash.SetStatus;
            ClientUpdateResult result;
            try
            {
                result = await ClientUpdateService.CheckAndStartAsync();
            }
            finally
            {
                ClientUpdateService.PhaseReporter = null;
                splash.Close();
            }
            if (result.Status == ClientUpdateStatus.UpdateStarted)
            {
                return false;
            }
            // A mandatory update that failed to download or start keeps the gate closed too.
            if (result.Status == ClientUpdateStatus.MandatoryUpdate
                || (result.Status == ClientUpdateStatus.UpdateFailed && result.Manifest != null && result.Manifest.RequiresUpdate))
            {
                MessageBox.Show("当前版本必须更新后才能使用。\n" + result.Message, "Token超充站", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        private void Quit()
        {
            SingleInstance.Release();
            Shutdown();
        }

        private static void WriteCrash(Exception ex)
        {
            try
            {
                if (ex == null || !AppPaths.EnsureRoot()) return;
                File.AppendAllText(AppPaths.CrashLog,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + ex + Environment.NewLine, new UTF8Encoding(false));
            }
            catch
            {
                // 崩溃日志写不进去也不能再抛
            }
        }
    }
}
