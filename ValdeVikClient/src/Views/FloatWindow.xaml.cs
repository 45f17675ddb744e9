/*
 * Shows a balance string in a small window that has a fixed physical-pixel size, sits at the top
 * right of the work area until the user drags it, and follows drags while staying inside the
 * screen bounds. The constructor wires everything together: it subscribes to BalanceCache.Changed
 * (and unsubscribes on Closed), sizes the window on Loaded, and repositions it on Loaded and on
 * every SizeChanged. Mouse down records the press point and captures the mouse. A move becomes a
 * drag once the cursor passes the threshold, and mouse up or lost capture ends it. A normal close
 * only hides the window; CloseNow sets a flag so the real close can proceed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ValdeVik.Client.Services;

namespace ValdeVik.Client.Views
{
    /// <summary>
    /// Double-click restores the main window. Dragging past a small threshold moves
    /// the window and remembers the user position. When no position is remembered,
    /// the window is top-right aligned to the monitor work area.
    /// </summary>
    public partial class FloatWindow : Window
    {
        private const double EdgeOffset = 24.0;
        /// <summary>
        /// The cursor must move at least this many DIPs on some axis before a drag starts, so plain
        /// clicks and double-clicks never nudge the window.
        /// </summary>
        private const double DragThreshold = 3.0;
        private readonly MainWindow _owner;

        private const double NumericColumnWidth = 71.0;
        /// <summary>
        /// These sizes are in physical pixels and are divided by the DPI scale. At 150%, 103/1.5 ≈
        /// 68.7 DIPs wide and 35/1.5 ≈ 23.3 DIPs tall.
        /// </summary>
        private const double TargetPhysicalWidth = 103.0;
        private const double TargetPhysicalHeight = 35.0;
        /// <summary>
        /// Counts integer and fractional digits together; the sign and the dot are not counted.
        /// </summary>
        private const int MaxBalanceDigits = 7;

        private bool _pointerDown;
        private bool _dragging;
        /// <summary>
        /// Set only by a completed drag; it switches Reposition from the top-right anchor to
        /// clamping the current position.
        /// </summary>
        private bool _userMoved;
        /// <summary>
        /// The press offset inside the window plus the window origin at press gives the cursor's
        /// screen point at press.
        /// </summary>
        private Point _pressOffset;
        private Point _pressOrigin;
        private bool _closeAllowed;

        internal FloatWindow(MainWindow owner)
        {
            _owner = owner;
            InitializeComponent();

            BalanceCache.Changed += OnBalanceChanged;
            // Renders the current cached value right away, since Changed fires only on later
            // updates.
            UpdateBalanceVisual(BalanceCache.Value);

            // Sizing is subscribed first so that Reposition on Loaded already sees the scaled
            // size.
            Loaded += delegate { ApplyDpiScaledSize(); };
            Loaded += delegate { Reposition(); };
            SizeChanged += delegate { Reposition(); };

            MouseLeftButtonDown += OnMouseLeftButtonDown;
            MouseMove += OnMouseMove;
            MouseLeftButtonUp += OnMouseLeftButtonUp;
            // Resets drag state if capture is taken away, so later moves don't keep dragging.
            LostMouseCapture += delegate { EndDrag(); };

            Closed += delegate { BalanceCache.Changed -= OnBalanceChanged; };
        }

        private void ApplyDpiScaledSize()
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            // A zero or negative scale falls back to 1 to avoid dividing by zero.
            double scaleX = dpi.DpiScaleX <= 0 ? 1.0 : dpi.DpiScaleX;
            double scaleY = dpi.DpiScaleY <= 0 ? 1.0 : dpi.DpiScaleY;

            double dipWidth = TargetPhysicalWidth / scaleX;
            double dipHeight = TargetPhysicalHeight / scaleY;

            // Manual sizing plus equal Min and Max values lock the window to the computed size.
            SizeToContent = SizeToContent.Manual;
            Width = dipWidth;
            MinWidth = dipWidth;
            MaxWidth = dipWidth;
            Height = dipHeight;
            MinHeight = dipHeight;
            MaxHeight = dipHeight;
            // The grid's fixed sizes are physical pixels too, so it shrinks by the same scale and
            // fits the window.
            LayoutGrid.LayoutTransform = new ScaleTransform(1.0 / scaleX, 1.0 / scaleY);
        }

        internal static Point TargetPosition(Size size)
        {
            Rect workArea = SystemParameters.WorkArea;
            // WorkArea excludes the taskbar. For a work area whose right edge is 1920 and a width
            // of 68.7, the left edge becomes 1920 − 68.7 − 24 = 1827.3.
            return new Point(workArea.Right - size.Width - EdgeOffset, workArea.Top + EdgeOffset);
        }

        internal static Point ClampToScreen(Point topLeft, Size size)
        {
            // The virtual screen is the bounding rectangle of all monitors.
            double minX = SystemParameters.VirtualScreenLeft;
            double minY = SystemParameters.VirtualScreenTop;
            double maxX = minX + SystemParameters.VirtualScreenWidth - size.Width;
            double maxY = minY + SystemParameters.VirtualScreenHeight - size.Height;

            // If the window is larger than the virtual screen, it is pinned to the left or top
            // edge.
            double x = maxX < minX ? minX : Math.Min(Math.Max(topLeft.X, minX), maxX);
            double y = maxY < minY ? minY : Math.Min(Math.Max(topLeft.Y, minY), maxY);
            return new Point(x, y);
        }

        private void Reposition()
        {
            // Before layout, the actual size is still zero, so positioning would be wrong.
            if (ActualWidth <= 0.0 || ActualHeight <= 0.0) return;

            Size size = new Size(ActualWidth, ActualHeight);

            if (_userMoved)
            {
                Point p = ClampToScreen(new Point(Left, Top), size);
                Left = p.X;
                Top = p.Y;
            }
            else
            {
                Point target = TargetPosition(size);
                Left = target.X;
                Top = target.Y;
            }
        }

        private Point MouseScreenPoint(MouseEventArgs e)
        {
            Point local = e.GetPosition(this);
            // Adds the local point to Left/Top so it matches the coordinates of _pressOrigin.
            return new Point(Left + local.X, Top + local.Y);
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // On the second press of a double-click, any press state from the first click is
            // cleared and the main window is restored.
            if (e.ClickCount >= 2)
            {
                EndDrag();
                e.Handled = true;
                _owner.RestoreFromTray();
                return;
            }

            _pointerDown = true;
            _dragging = false;
            _pressOffset = e.GetPosition(this);
            _pressOrigin = new Point(Left, Top);
            // Capture keeps move and up events arriving even when the cursor leaves the window.
            CaptureMouse();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_pointerDown) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;

            // The delta is measured from the press point rather than the moving window. With the
            // press at origin (100,50) and offset (10,5), and the cursor at (140,55), dx is 30 and
            // the window moves to (130,50).
            Point cursorAtPressOnScreen = new Point(_pressOrigin.X + _pressOffset.X, _pressOrigin.Y + _pressOffset.Y);
            Point cursor = MouseScreenPoint(e);
            double dx = cursor.X - cursorAtPressOnScreen.X;
            double dy = cursor.Y - cursorAtPressOnScreen.Y;

            if (!_dragging)
            {
                if (Math.Abs(dx) < DragThreshold && Math.Abs(dy) < DragThreshold) return;
                _dragging = true;
                Cursor = Cursors.SizeAll;
            }

            Point newTopLeft = ClampToScreen(new Point(_pressOrigin.X + dx, _pressOrigin.Y + dy), new Size(ActualWidth, ActualHeight));
            Left = newTopLeft.X;
            Top = newTopLeft.Y;
            e.Handled = true;
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Read before EndDrag clears it.
            bool wasDrag = _dragging;
            EndDrag();

            if (wasDrag)
            {
                e.Handled = true;
                _userMoved = true;
            }
        }

        private void EndDrag()
        {
            _pointerDown = false;
            _dragging = false;
            Cursor = null;
            // Releasing capture raises LostMouseCapture, which calls EndDrag again; by then the
            // flags are already cleared.
            if (IsMouseCaptured) ReleaseMouseCapture();
        }

        private void UpdateBalanceVisual(string value)
        {
            BalanceText.Text = NormalizeBalance(value);

            // The fixed column width keeps the layout steady as the value length changes.
            NumericColumn.Width = new GridLength(NumericColumnWidth, GridUnitType.Pixel);
            BalanceText.Width = NumericColumnWidth;

            LayoutGrid.Width = NumericColumnWidth + 16;
            // The grid uses physical-pixel units, which the LayoutTransform from
            // ApplyDpiScaledSize scales down.
            LayoutGrid.Height = TargetPhysicalHeight;
            LayoutGrid.VerticalAlignment = VerticalAlignment.Center;
            LayoutGrid.HorizontalAlignment = HorizontalAlignment.Center;

            LayoutGrid.InvalidateMeasure();
            InvalidateMeasure();
            // Forces layout synchronously so the new text is measured immediately.
            UpdateLayout();
        }

        private static string NormalizeBalance(string value)
        {
            // Null, empty, or the dash placeholder all display as a dash.
            if (string.IsNullOrEmpty(value) || value == "—") return "—";

            string trimmed = value.Trim();
            string sign = trimmed.StartsWith("-", StringComparison.Ordinal) ? "-" : string.Empty;
            if (sign.Length > 0) trimmed = trimmed.Substring(1);

            // Digits are truncated, not rounded: "-12345.6789" gives "-12345.67", "123456789.5"
            // gives "1234567", and "1234567.89" gives "1234567".
            int dot = trimmed.IndexOf('.');
            string integer = dot >= 0 ? trimmed.Substring(0, dot) : trimmed;
            string fractional = dot >= 0 ? trimmed.Substring(dot + 1) : string.Empty;

            if (integer.Length > MaxBalanceDigits)
                return sign + integer.Substring(0, MaxBalanceDigits);

            int remaining = MaxBalanceDigits - integer.Length;
            if (remaining <= 0 || fractional.Length == 0)
                return sign + integer;

            return sign + integer + "." + fractional.Substring(0, Math.Min(remaining, fractional.Length));
        }

        private void OnBalanceChanged(string value)
        {
            // Only notifications raised on this window's dispatcher thread update the text; others
            // change nothing here.
            if (Dispatcher.CheckAccess())
                UpdateBalanceVisual(value);
        }

        private void MenuShowMain_Click(object sender, RoutedEventArgs e) { _owner.RestoreFromTray(); }
        private void MenuHideFloat_Click(object sender, RoutedEventArgs e) { _owner.DisableFloatWindow(); }
        private void MenuExit_Click(object sender, RoutedEventArgs e) { _owner.ExitApplication(); }

        internal void CloseNow()
        {
            // Lets OnClosing pass instead of hiding.
            _closeAllowed = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Hides the window rather than closing it, so the same instance can be shown again.
            if (!_closeAllowed)
            {
                e.Cancel = true;
                Hide();
                return;
            }

            base.OnClosing(e);
        }
    }
}
