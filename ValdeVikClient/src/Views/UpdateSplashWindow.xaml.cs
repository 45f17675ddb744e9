/*
 * Code-behind for the startup window shown while the update check runs; its one method lets any
 * thread change the two status lines.
 */
using System;
using System.Windows;

namespace ValdeVik.Client.Views
{
    /// <summary>
    /// 启动期「正在检查更新」界面：版本检查期间遮住主界面，避免用户在检查未完成时操作 UI。
    ///
    /// 只允许替换界面里的提示文案 via <see cref="SetStatus"/>。
    /// </summary>
    public partial class UpdateSplashWindow : Window
    {
        public UpdateSplashWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 替换界面文案。非 UI 线程调用时经 Dispatcher 封送（空串表示该行不变），
        /// 保证对启动线程上改 UI 文本是安全的。
        /// </summary>
        internal void SetStatus(string title, string detail)
        {
            if (!Dispatcher.CheckAccess())
            {
                // BeginInvoke returns without waiting, so the caller isn't blocked and the text
                // changes later on the UI thread.
                Dispatcher.BeginInvoke((Action)(() => SetStatus(title, detail)));
                return;
            }
            if (!string.IsNullOrEmpty(title))
            {
                TitleText.Text = title;
            }
            if (!string.IsNullOrEmpty(detail))
            {
                DetailText.Text = detail;
            }
        }
    }
}
