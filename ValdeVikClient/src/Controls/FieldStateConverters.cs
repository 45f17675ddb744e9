/*
 * Two helpers for styling input fields. HasError is an attached bool flag, false by default, that
 * styles read through a binding to switch to an error look. HalfRadiusConverter turns an element's
 * height into a CornerRadius of half that height. Neither keeps any state, and the converter only
 * works in one direction.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ValdeVik.Client.Controls
{
    /// <summary>
    /// 标记字段是否处于错误状态。
    ///
    /// 输入框、组合框的 Style 通过绑定 HasError 切换出错外观。
    /// 用附加属性，同一份样式可以挂在任意控件上。
    /// </summary>
    public static class FieldState
    {
        /// <summary>
        /// No flags or change callback are registered, so setting the flag does nothing by itself.
        /// Only styles or triggers that read it react.
        /// </summary>
        public static readonly DependencyProperty HasErrorProperty =
            DependencyProperty.RegisterAttached(
                "HasError", typeof(bool), typeof(FieldState),
                new FrameworkPropertyMetadata(false));

        public static bool GetHasError(DependencyObject element)
        {
            return (bool)element.GetValue(HasErrorProperty);
        }

        public static void SetHasError(DependencyObject element, bool value)
        {
            element.SetValue(HasErrorProperty, value);
        }
    }

    /// <summary>
    /// 把输入框的角半径算成"高度的一半"，让文本框保持胶囊形。
    ///
    /// 样式里不写死数值，半径跟着实际高度算出来。
    /// </summary>
    public sealed class HalfRadiusConverter : IValueConverter
    {
        /// <summary>
        /// Any value that is not a double, such as null, counts as height 0. A height of 30 gives
        /// CornerRadius 15, and Math.Max keeps a negative height at radius 0.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double height = value is double ? (double)value : 0.0;
            return new CornerRadius(Math.Max(0.0, height / 2.0));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported; a binding that writes back through this
            // converter throws.
            throw new NotSupportedException();
        }
    }
}
