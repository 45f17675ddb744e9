using System.Windows;

namespace ValdeVik.Client
{
    /// <summary>
    /// 应用程序：App.xaml 里放全局画刷与样式（主窗口构造时即要用到）。
    /// </summary>
    public partial class App : Application
    {
    }
}
