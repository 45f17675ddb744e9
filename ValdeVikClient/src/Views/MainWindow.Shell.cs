using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ValdeVik.Client.Services;
using ValdeVik.Client.Services.AgentIntegration;
using ValdeVik.Client.Services.Forwarding;

namespace ValdeVik.Client.Views
{
    /// <summary>
    /// 窗口外壳：提示条、余额与积分/元切换、按钮冷却、托盘与悬浮窗、关闭到托盘与退出。
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 提示条

        private void Notify(ToastKind kind, string message)
        {
            // Results of background work may arrive off the UI thread; the toast is only touched on
            // the dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Notify(kind, message)));
                return;
            }
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            Brush accent;
            switch (kind)
            {
                case ToastKind.Success: accent = (Brush)FindResource("SuccessTextBrush"); break;
                case ToastKind.Error: accent = (Brush)FindResource("DangerBrush"); break;
                case ToastKind.Warning: accent = (Brush)FindResource("WarningBrush"); break;
                default: accent = _textBrush; break;
            }
            ToastText.Text = message;
            ToastText.Foreground = accent;
            Toast.BorderBrush = accent;
            Toast.Visibility = Visibility.Visible;
            // A new message restarts the countdown, so it stays up for the full duration.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        private void OnToastTick(object sender, EventArgs e)
        {
            _toastTimer.Stop();
            Toast.Visibility = Visibility.Collapsed;
        }

        private void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                Notify(ToastKind.Error, "无法打开链接：" + url);
            }
        }

        /// <summary>
        /// Disables the button and counts down on its label ("10s", "9s", …), then puts the label
        /// text back. The optional icon is hidden while the count shows in its place.
        /// </summary>
        private void StartButtonCooldown(Button button, TextBlock label, int seconds, string suffix, UIElement icon)
        {
            DispatcherTimer running;
            string original = label.Text;
            if (_buttonCooldowns.TryGetValue(button, out running))
            {
                // A restarted cooldown keeps the text from before the first one, not the count.
                running.Stop();
                original = (string)running.Tag;
            }
            int remaining = seconds;
            button.IsEnabled = false;
            label.Text = remaining.ToString(CultureInfo.InvariantCulture) + suffix;
            if (icon != null)
            {
                icon.Visibility = Visibility.Collapsed;
            }
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1), Tag = original };
            timer.Tick += (s, e) =>
            {
                remaining--;
                if (remaining > 0)
                {
                    label.Text = remaining.ToString(CultureInfo.InvariantCulture) + suffix;
                    return;
                }
                timer.Stop();
                _buttonCooldowns.Remove(button);
                label.Text = original;
                if (icon != null)
                {
                    icon.Visibility = Visibility.Visible;
                }
                button.IsEnabled = true;
            };
            _buttonCooldowns[button] = timer;
            timer.Start();
        }

        #endregion

        #region 余额

        /// <summary>
        /// Reads the balance from the middleware. Unforced calls (the 30 s timer, activation, after a
        /// recharge) are dropped within BalanceRefreshCooldownSeconds of the last successful read.
        /// </summary>
        private async void RefreshBalance(bool force)
        {
            if (_balanceLoading)
            {
                return;
            }
            if (!force && DateTime.UtcNow - _balanceFetchedAt < TimeSpan.FromSeconds(BalanceRefreshCooldownSeconds))
            {
                return;
            }
            _balanceLoading = true;
            try
            {
                ApiResponse response;
                try
                {
                    response = await AccountClient.FetchBalanceAsync();
                }
                catch (Exception)
                {
                    response = null;
                }
                // A failed read keeps the last value on screen; the next tick tries again.
                int points = response == null || !response.Ok ? int.MinValue : response.DataInt("points", int.MinValue);
                if (points == int.MinValue)
                {
                    return;
                }
                _balanceFetchedAt = DateTime.UtcNow;
                // The await resumes on the UI thread, so BalanceCache raises Changed there and the
                // float window (which ignores other threads) follows.
                SetBalanceText(points.ToString(CultureInfo.InvariantCulture));
            }
            finally
            {
                _balanceLoading = false;
            }
        }

        /// <summary>Coming back to the window refreshes a balance older than 30 seconds.</summary>
        private void RefreshBalanceOnActivation()
        {
            if (DateTime.UtcNow - _balanceFetchedAt < TimeSpan.FromSeconds(BalanceActivationRefreshSeconds))
            {
                return;
            }
            RefreshBalance(false);
        }

        /// <summary>
        /// Takes the balance in points ("—" when unknown) and shows it in the chosen unit, in the
        /// header, its tooltip and, through BalanceCache, the float window.
        /// </summary>
        private void SetBalanceText(string points)
        {
            _balancePointsText = string.IsNullOrEmpty(points) ? BalancePlaceholder : points;
            int value;
            bool known = int.TryParse(_balancePointsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            string shown = !known ? BalancePlaceholder
                : (_balanceShowMoney ? PointsMoney.FormatYuanCeil(value) : _balancePointsText);
            BalanceValue.Text = shown;
            BalanceUnit.Text = _balanceShowMoney ? "元" : "积分";
            _balanceTipAmount.Text = known ? PointsMoney.FormatYuanCeil(value) + " 元" : BalancePlaceholder;
            BalanceCache.Set(shown);
        }

        private void SetupBalanceTooltip()
        {
            _balanceTipLabel = new Run(BalanceTooltipLabelText) { Foreground = _tooltipLabelBrush };
            _balanceTipAmount = new Run(BalancePlaceholder) { FontWeight = FontWeights.SemiBold };
            _balanceTipText = new TextBlock
            {
                FontSize = 12,
                LineHeight = BalanceTooltipLineHeight,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            };
            _balanceTipText.Inlines.Add(_balanceTipLabel);
            _balanceTipText.Inlines.Add(_balanceTipAmount);
            _balanceTip = new ToolTip
            {
                Content = _balanceTipText,
                Style = (Style)FindResource("ModelTooltipStyle"),
                Placement = PlacementMode.Bottom,
                VerticalOffset = BalanceTooltipGap,
            };
            BalancePanel.ToolTip = _balanceTip;
        }

        private void BalanceMode_Click(object sender, RoutedEventArgs e)
        {
            SetBalanceShowMoney(sender == BalanceModeMoney);
        }

        /// <summary>积分/元切换：余额、充值套餐与记录、用量数值一起换单位（1 积分 = 1 元）。</summary>
        private void SetBalanceShowMoney(bool showMoney)
        {
            if (_balanceShowMoney == showMoney)
            {
                return;
            }
            _balanceShowMoney = showMoney;
            BalanceModePoints.Background = showMoney ? Brushes.Transparent : _balanceModeActiveBrush;
            BalanceModeMoney.Background = showMoney ? _balanceModeActiveBrush : Brushes.Transparent;
            SetBalanceText(_balancePointsText);
            ApplyRechargeUnit();
            ApplyUsageLabels();
            // RenderSummary redraws the spend total, the chart and the top-model values.
            RenderSummary();
        }

        #endregion

        #region 托盘 / 悬浮窗 / 关闭

        internal bool FloatEnabled
        {
            get { return _floatEnabled; }
        }

        private void EnsureTray()
        {
            if (_tray == null)
            {
                _tray = new TrayIcon(this);
            }
            if (_floatEnabled)
            {
                ShowFloatWindow();
            }
        }

        private void ShowFloatWindow()
        {
            if (_float == null)
            {
                _float = new FloatWindow(this);
            }
            _float.Show();
        }

        internal void RestoreFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
            // Turning Topmost on and off brings the window in front of other apps without keeping
            // it on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        internal void ToggleFloatWindow()
        {
            if (_floatEnabled)
            {
                DisableFloatWindow();
                return;
            }
            _floatEnabled = true;
            ShowFloatWindow();
        }

        internal void DisableFloatWindow()
        {
            _floatEnabled = false;
            if (_float != null)
            {
                _float.Hide();
            }
        }

        /// <summary>
        /// Closing only hides the window to the tray; forwarding keeps running. ExitApplication is the
        /// one way out.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_realCloseAllowed)
            {
                e.Cancel = true;
                Hide();
                if (_tray != null)
                {
                    _tray.NotifyHidden();
                }
                return;
            }
            base.OnClosing(e);
        }

        internal void ExitApplication()
        {
            _realCloseAllowed = true;
            // Tool configs written for the enabled integrations point at the local forwarder, which
            // stops with this process, so they are put back first.
            AgentIntegrationCoordinator.RevertAllEnabled();
            LocalForwardService.Stop();
            if (_float != null)
            {
                _float.CloseNow();
                _float = null;
            }
            if (_tray != null)
            {
                _tray.Dispose();
                _tray = null;
            }
            SingleInstance.Release();
            Close();
            Application.Current.Shutdown();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Buttons in the header handle their own presses, so only the bare area drags.
            DragMove();
        }

        private void WindowMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void WindowClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion
    }
}
