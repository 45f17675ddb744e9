/*
 * Checks that both fields are filled, then awaits AccountClient.SignInAsync and closes the dialog
 * with a true result on success. On failure the message goes under the input named by the
 * response's ErrorField ("username" or "password"), and under the form for any other value,
 * including none.
 */
using System.Windows;
using ValdeVik.Client.Services;

namespace ValdeVik.Client.Views
{
    /// <summary>
    /// 没有可恢复的会话时的登录窗口。服务端按字段返回的错误显示在对应输入框下面；
    /// 登录成功后会话已由 AccountClient 保存并写入 AccountSession，窗口以 DialogResult=true 关闭。
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => UsernameBox.Focus();
        }

        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            string username = UsernameBox.Text.Trim();
            string password = PasswordBox.Password ?? string.Empty;
            // Passing null empties a message, so this also clears errors left from the last
            // attempt, and it flags both empty fields at once.
            ShowErrors(username.Length == 0 ? "请输入用户名" : null, password.Length == 0 ? "请输入密码" : null, null);
            if (username.Length == 0 || password.Length == 0)
            {
                return;
            }

            // The button can't be clicked again while the request is pending; it is enabled again
            // before the result is checked.
            SubmitButton.IsEnabled = false;
            ApiResponse response = await AccountClient.SignInAsync(username, password);
            SubmitButton.IsEnabled = true;
            if (response.Ok)
            {
                DialogResult = true;
                return;
            }
            // An unreachable server gets this fixed network message in place of the response's
            // ErrorMessage.
            string message = response.IsUnreachable ? "无法连接服务器，请检查网络后重试" : response.ErrorMessage;
            switch (response.ErrorField)
            {
                case "username": ShowErrors(message, null, null); break;
                case "password": ShowErrors(null, message, null); break;
                default: ShowErrors(null, null, message); break;
            }
        }

        private void ShowErrors(string username, string password, string form)
        {
            UsernameError.Text = username;
            PasswordError.Text = password;
            // The password box shows its error state only while a password message is set.
            PasswordBox.HasError = password != null;
            FormError.Text = form;
        }
    }
}
