/*
 * Shows one password through two boxes in the same spot, a PasswordBox (Hidden) and a TextBox
 * (Shown), which always hold the same text. Each box's change handler copies its content into the
 * other. The _syncing flag stops that copy from firing the reverse copy, and the Password setter
 * uses the same flag. IsRevealed only swaps which box is visible and moves focus along with it.
 * HasError is forwarded to the FieldState attached property.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValdeVik.Client.Controls
{
    /// <summary>
    /// 带「显示密码」切换的密码输入框（修改密码对话框用）。
    ///
    /// 隐藏时输入走 PasswordBox，显示时走同一位置的 TextBox，两者内容随输入同步；
    /// HasError 写到 FieldState.HasError 上，出错外观和其它输入框一致。
    /// </summary>
    public partial class PasswordField : UserControl
    {
        /// <summary>Set while one box is copied into the other, so the copy does not echo back.</summary>
        private bool _syncing;

        public PasswordField()
        {
            InitializeComponent();
        }

        public string Password
        {
            // Reading only the PasswordBox is enough because the handlers below keep the TextBox
            // equal to it.
            get { return Hidden.Password; }
            set
            {
                // Both boxes are written directly under the flag, so neither change handler copies
                // the value back; null is stored as an empty string in both.
                _syncing = true;
                Hidden.Password = value ?? string.Empty;
                Shown.Text = value ?? string.Empty;
                _syncing = false;
            }
        }

        public bool IsRevealed
        {
            get { return (bool)GetValue(IsRevealedProperty); }
            set { SetValue(IsRevealedProperty, value); }
        }

        /// <summary>
        /// Defaults to false. The callback runs only when the value actually changes, so setting
        /// false on a fresh control does nothing.
        /// </summary>
        public static readonly DependencyProperty IsRevealedProperty =
            DependencyProperty.Register(
                "IsRevealed", typeof(bool), typeof(PasswordField),
                new PropertyMetadata(false, OnIsRevealedChanged));

        public bool HasError
        {
            get { return (bool)GetValue(HasErrorProperty); }
            set { SetValue(HasErrorProperty, value); }
        }

        public static readonly DependencyProperty HasErrorProperty =
            DependencyProperty.Register(
                "HasError", typeof(bool), typeof(PasswordField),
                new PropertyMetadata(false, OnHasErrorChanged));

        /// <summary>Puts the caret at the end of whichever box is showing.</summary>
        public void FocusInput()
        {
            if (IsRevealed)
            {
                Shown.Focus();
                // Focusing a TextBox does not by itself move the caret, so it is placed after the
                // last character.
                Shown.CaretIndex = Shown.Text.Length;
            }
            else
            {
                Hidden.Focus();
            }
        }

        private static void OnIsRevealedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PasswordField self = (PasswordField)d;
            bool revealed = (bool)e.NewValue;
            // Focus follows the text to the box now showing, so typing goes on where it was.
            bool hadFocus = self.IsKeyboardFocusWithin;
            self.Shown.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
            self.Hidden.Visibility = revealed ? Visibility.Collapsed : Visibility.Visible;
            // Without focus inside the control, toggling leaves focus where it is.
            if (hadFocus)
            {
                self.FocusInput();
            }
        }

        private static void OnHasErrorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Copies the value onto this control's FieldState.HasError, so the shared error
            // styling applies to it.
            FieldState.SetHasError(d, (bool)e.NewValue);
        }

        private void Hidden_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Skips changes caused by the other handler or by the Password setter; otherwise each
            // copy would raise the other box's event and copy straight back.
            if (_syncing) return;
            _syncing = true;
            Shown.Text = Hidden.Password;
            _syncing = false;
        }

        private void Shown_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same guard as in Hidden_PasswordChanged, for the opposite direction.
            if (_syncing) return;
            _syncing = true;
            Hidden.Password = Shown.Text;
            _syncing = false;
        }
    }
}
