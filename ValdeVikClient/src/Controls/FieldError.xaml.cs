/*
 * Shows one field's error text under its input box. Setting Text, by binding or directly, runs
 * OnTextChanged, which copies the string into the inner Txt element and switches the whole control
 * between Visible and Collapsed.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValdeVik.Client.Controls
{
    /// <summary>
    /// 单个文本框下方的错误提示。
    ///
    /// 一条报错就是一个实例，Text 绑到那一个字段的错误文案上，装在文本框下面，
    /// 报错和字段一对一对应。
    ///
    /// Text 为空时整块隐藏（不占位）。
    /// </summary>
    public partial class FieldError : UserControl
    {
        public FieldError()
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                "Text", typeof(string), typeof(FieldError),
                new PropertyMetadata(string.Empty, OnTextChanged));

        /// <summary>
        /// A null new value is shown as an empty string and collapses the control. The callback
        /// does not run for the string.Empty default, so until Text is first set, the visibility is
        /// whatever the control starts with.
        /// </summary>
        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FieldError self = (FieldError)d;
            string value = e.NewValue as string;
            self.Txt.Text = value ?? string.Empty;
            self.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
