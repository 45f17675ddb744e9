/*
 * Hosts an update in a WPF window that shows staged percentages, a status line and a hint, and
 * turns the outcome's exit code into the application's shutdown code. ShowFailure and
 * RunWithWindow each create an Application that shuts down only explicitly, so Exit is what ends
 * the process. On load the window either completes at once with a pre-validated error or queues
 * UpdateRunner.Run on the thread pool. Report and Complete marshal back through the dispatcher.
 * The _finished flag blocks user closing until it is set, drops late progress and lets Complete
 * run once.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValdeVik.Updater
{
    /// <summary>带界面的更新器窗口：百分比进度条、状态文案、自动关闭。</summary>
    /// <remarks>
    /// 交互契约：
    ///   - 进度是按阶段**合成的百分比**，文案说清楚在做什么；
    ///   - 更新期间窗口不可关闭；失败后才出现关闭按钮；
    ///   - 成功 1.5 秒、失败 12 秒后自动关闭，操作者不用回来寻找一个"完成"按钮。
    /// 后台线程跑 UpdateRunner，回调用 Dispatcher.Invoke 回主线程更新界面。
    /// </remarks>
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Frozen brushes are immutable, so statics can be shared across every window instance.
        /// </summary>
        private static readonly Brush AccentBrush = CreateFrozen("#0BC79F");
        private static readonly Brush DangerBrush = CreateFrozen("#FF6B6B");
        private static readonly Brush DangerTextBrush = CreateFrozen("#FF9A9A");
        private const double SuccessAutoCloseSeconds = 1.5;
        private const double FailureAutoCloseSeconds = 12;

        private readonly UpdateRequest _request;
        /// <summary>
        /// A non-null value selects the failure-only mode in OnLoaded; _request is null in that
        /// mode.
        /// </summary>
        private readonly string _immediateFailure;
        private readonly int _immediateExitCode;
        /// <summary>
        /// One timer serves both auto-close delays; Complete sets its interval when starting it.
        /// </summary>
        private readonly DispatcherTimer _autoCloseTimer = new DispatcherTimer();
        /// <summary>
        /// Read and written only on the UI thread, because Complete, the Report lambda and
        /// OnClosing all run there.
        /// </summary>
        private bool _finished;

        /// <summary>
        /// Stays 0 until Complete sets it, and Exit passes it to Shutdown.
        /// </summary>
        internal int ResultCode { get; private set; }

        internal UpdateWindow(UpdateRequest request) : this(request, null, 0) { }

        internal UpdateWindow(string failureMessage, int exitCode) : this(null, failureMessage, exitCode) { }

        private UpdateWindow(UpdateRequest request, string failureMessage, int exitCode)
        {
            InitializeComponent();
            _request = request;
            _immediateFailure = failureMessage;
            _immediateExitCode = exitCode;
            TargetVersionText.Text = request != null && !string.IsNullOrEmpty(request.Version)
                ? "→ " + request.Version
                : string.Empty;
            StatusText.Text = "正在准备更新…";
            HintText.Text = "更新期间请不要关闭本窗口。";
            SetProgress(0, false);
            _autoCloseTimer.Tick += OnAutoCloseTick;
            Loaded += OnLoaded;
        }

        /// <summary>前置校验失败时的窄路径：带着一个明确错误显示，仍然给出退出码。</summary>
        internal static int ShowFailure(string message, int exitCode)
        {
            // Under OnExplicitShutdown, closing the window alone does not end Run; Run returns the
            // code given to Shutdown in Exit.
            Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            UpdateWindow window = new UpdateWindow(message, exitCode);
            app.MainWindow = window;
            return app.Run(window);
        }

        /// <summary>正常更新路径。</summary>
        internal static int RunWithWindow(UpdateRequest request)
        {
            Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            UpdateWindow window = new UpdateWindow(request);
            app.MainWindow = window;
            return app.Run(window);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_immediateFailure != null)
            {
                Complete(new UpdateOutcome
                {
                    ExitCode = _immediateExitCode,
                    Status = _immediateFailure,
                    Hint = "本窗口将自动关闭。"
                });
                return;
            }
            // The update runs on a pool thread so the dispatcher stays free to repaint progress.
            ThreadPool.QueueUserWorkItem(delegate { RunUpdate(); });
        }

        private void RunUpdate()
        {
            UpdateOutcome outcome;
            try
            {
                outcome = UpdateRunner.Run(_request, Report);
            }
            catch (Exception ex)
            {
                UpdaterLog.Write("更新器未处理异常：" + ex);
                outcome = new UpdateOutcome
                {
                    ExitCode = 6,
                    Status = "更新过程出错，已保留原版本。",
                    Hint = "详情见 client-update.log。"
                };
            }
            // Invoke blocks this pool thread until Complete has run on the UI thread.
            Dispatcher.Invoke(() => Complete(outcome));
        }

        /// <summary>后台线程回调：把进度与状态文字投递回界面线程。</summary>
        private void Report(int percent, string status)
        {
            try
            {
                // The synchronous Invoke makes the runner wait for each repaint, so stages never
                // show out of order.
                Dispatcher.Invoke(() =>
                {
                    if (_finished) return;
                    SetProgress(percent, false);
                    StatusText.Text = status;
                });
            }
            catch
            {
                // 窗口已关闭时投递失败可忽略，不影响更新本身
            }
        }

        private void Complete(UpdateOutcome outcome)
        {
            if (_finished) return;
            _finished = true;
            ResultCode = outcome.ExitCode;
            // Success closes after 1.5 seconds; failure turns the bar and status red, shows the
            // close button and closes after 12 seconds.
            if (outcome.ExitCode == 0)
            {
                SetProgress(100, false);
                StatusText.Text = outcome.Status;
                HintText.Text = outcome.Hint;
                StartAutoClose(SuccessAutoCloseSeconds);
            }
            else
            {
                SetProgress(100, true);
                StatusText.Foreground = DangerTextBrush;
                StatusText.Text = outcome.Status;
                HintText.Text = outcome.Hint;
                CloseButton.Visibility = Visibility.Visible;
                StartAutoClose(FailureAutoCloseSeconds);
            }
        }

        /// <summary>按 0–100 设置填充色块宽度与填充颜色（失败时转红）。</summary>
        private void SetProgress(int percent, bool failed)
        {
            // Values are clamped to 0–100 and used as star widths: 74 gives columns 74* and 26*,
            // so the fill covers 74% of the track, and 120 becomes 100.
            int value = Math.Max(0, Math.Min(100, percent));
            ProgressTrack.ColumnDefinitions[0].Width = new GridLength(value, GridUnitType.Star);
            ProgressTrack.ColumnDefinitions[1].Width = new GridLength(100 - value, GridUnitType.Star);
            ProgressFill.Background = failed ? DangerBrush : AccentBrush;
        }

        private void StartAutoClose(double seconds)
        {
            _autoCloseTimer.Interval = TimeSpan.FromSeconds(seconds);
            _autoCloseTimer.Start();
        }

        private void OnAutoCloseTick(object sender, EventArgs e)
        {
            _autoCloseTimer.Stop();
            Exit();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _autoCloseTimer.Stop();
            Exit();
        }

        private void Exit()
        {
            // 退出码必须透传给调用方，用来判断成败
            try
            {
                // Shutdown(code) makes app.Run return that code. If it throws, Environment.Exit
                // ends the process with the same code.
                Application.Current.Shutdown(ResultCode);
            }
            catch
            {
                Environment.Exit(ResultCode);
            }
        }

        private void Titlebar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is still pressed.
            if (e.ButtonState != MouseButtonState.Pressed) return;
            try
            {
                DragMove();
            }
            catch
            {
                // 窗口正在关闭时 DragMove 会抛
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // 更新还在进行时拒绝用户手动关闭：关掉会留下半安装状态
            if (!_finished)
            {
                // Cancelling refuses every close request until Complete has set _finished; after
                // that the base handler closes normally.
                e.Cancel = true;
                return;
            }
            base.OnClosing(e);
        }

        private static Brush CreateFrozen(string hex)
        {
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
