/*
 * Puts the application icon in the notification area with a context menu whose items call back
 * into MainWindow. The constructor builds the menu, loads the icon and shows it right away. Show
 * and Hide only switch visibility, and NotifyHidden shows a balloon once. Dispose releases the
 * menu, the NotifyIcon and the icon. Show, Hide, NotifyHidden and Dispose do nothing after
 * Dispose.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Resources;

namespace ValdeVik.Client.Views
{
    /// <summary>
    /// 系统托盘图标（WinForms NotifyIcon）
    ///
    /// 左键双击 -> 恢复主界面；右键菜单 -> 显示主界面 / 显示·隐藏悬浮窗 / 退出。
    /// 生命周期由 MainWindow 持有：实例化、显示、隐藏与释放。
    /// </summary>
    internal sealed class TrayIcon : IDisposable
    {
        private const string IconUri = "pack://application:,,,/Token超充站;component/Assets/Token超充站.ico";

        private readonly MainWindow _owner;
        private readonly NotifyIcon _notifyIcon;
        private readonly Icon _icon;
        private readonly ToolStripMenuItem _floatItem;
        private bool _hintShown;
        private bool _disposed;

        public TrayIcon(MainWindow owner)
        {
            _owner = owner;

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(BuildItem("显示主界面", () => _owner.RestoreFromTray()));
            _floatItem = BuildItem("显示悬浮窗", () => _owner.ToggleFloatWindow());
            menu.Items.Add(_floatItem);
            // The check mark is read from the owner each time the menu opens, so it follows
            // changes made elsewhere and not only clicks on this item.
            menu.Opening += (s, e) => { _floatItem.Checked = _owner.FloatEnabled; };
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(BuildItem("退出软件", () => _owner.ExitApplication()));

            _icon = LoadIcon();
            _notifyIcon = new NotifyIcon
            {
                Icon = _icon,
#pragma warning disable CS0618 // NotifyIcon.Text 上限 63 个字符
                Text = "Token超充站",
#pragma warning restore CS0618
                Visible = true,
                ContextMenuStrip = menu,
            };
            // Double-clicking the icon restores the main window, the same as the first menu item.
            _notifyIcon.DoubleClick += (s, e) => _owner.RestoreFromTray();
        }

        /// <summary>
        /// Wraps a callback as a menu item and ignores the click event's arguments.
        /// </summary>
        private static ToolStripMenuItem BuildItem(string text, Action action)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.Click += (s, e) => action();
            return item;
        }

        public void Show()
        {
            if (_disposed)
            {
                return;
            }
            _notifyIcon.Visible = true;
        }

        public void Hide()
        {
            if (_disposed)
            {
                return;
            }
            _notifyIcon.Visible = false;
        }

        /// <summary>首次最小化到托盘时弹一个气泡提示（仅一次）。</summary>
        public void NotifyHidden()
        {
            if (_disposed || _hintShown)
            {
                return;
            }
            // The flag is set before the attempt, so a balloon that throws is not tried again on
            // later calls.
            _hintShown = true;
            try
            {
                // 3000 is the requested display time in milliseconds.
                _notifyIcon.ShowBalloonTip(
                    3000,
                    "Token超充站",
                    "已最小化到托盘，程序仍在后台运行（模型转发不受影响）。右键托盘图标可退出。",
                    ToolTipIcon.Info);
#pragma warning disable CA1031 // 气泡提示失败不影响主流程
            }
            catch (Exception)
#pragma warning restore CA1031
            {
            }
        }

        /// <summary>
        /// 加载嵌入为「资源」的图标。它和任务栏/可执行文件里的图标是同一个 .ico——
        /// 换 .ico 一次全站同步。返回 null 表示资源缺失（缺失时由调用方走退路）。
        /// </summary>
        internal static Icon TryLoadEmbeddedIcon()
        {
            try
            {
                // A missing resource gives null here, and any exception, such as an unreadable
                // icon, goes to the catch and also gives null.
                StreamResourceInfo info = System.Windows.Application.GetResourceStream(
                    new Uri(IconUri));
                if (info == null)
                {
                    return null;
                }
                using (Stream stream = info.Stream)
                {
                    // 按托盘实际小图标尺寸取一帧，避免拉伸发糊
                    return new Icon(stream, SystemInformation.SmallIconSize);
                }
#pragma warning disable CA1031 // 取不到就走退路，托盘绝不能因一个图标起不来
            }
            catch (Exception)
#pragma warning restore CA1031
            {
                return null;
            }
        }

        /// <summary>
        /// 托盘图标和任务栏图标是同一个文件（见 Token超充站.ico），不再各画一套。
        /// 先取嵌入资源，再取可执行文件自身的图标，最后才用系统图标。
        /// </summary>
        private static Icon LoadIcon()
        {
            Icon embedded = TryLoadEmbeddedIcon();
            if (embedded != null)
            {
                return embedded;
            }
            // 退路：直接摘当前可执行文件自身的图标（同一个 .ico，不可能和任务栏不一致）
            try
            {
                // GetEntryAssembly can be null, for example when the process is started from
                // unmanaged code, and then this step is skipped.
                Assembly assembly = Assembly.GetEntryAssembly();
                string path = assembly == null ? null : assembly.Location;
                if (!string.IsNullOrEmpty(path))
                {
                    // ExtractAssociatedIcon throws for a missing file, and the empty catch below
                    // then lets the system icon be used.
                    Icon fromExe = Icon.ExtractAssociatedIcon(path);
                    if (fromExe != null)
                    {
                        return fromExe;
                    }
                }
#pragma warning disable CA1031
            }
            catch (Exception)
#pragma warning restore CA1031
            {
            }
            // 最后才用系统图标——它**不是**本程序的图标，宁可显性地不一致也别静默错
            return SystemIcons.Application;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // Set first, so a second Dispose call returns at once.
            _disposed = true;
            // Hiding first removes the icon from the notification area before the handle is
            // released.
            _notifyIcon.Visible = false;
            // NotifyIcon does not dispose the menu it is handed, so its handle and items go here.
            _notifyIcon.ContextMenuStrip.Dispose();
            _notifyIcon.Dispose();
            // The system icon is shared and not owned by this class, so only an icon loaded from
            // the resource or the executable is disposed.
            if (!ReferenceEquals(_icon, SystemIcons.Application))
            {
                _icon.Dispose();
            }
        }
    }
}
