using System;
using EVNOVIO.Services;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace EVNOVIO.Views
{
    /// <summary>
    /// Opened from LoginPage's register button; registers through AuthService.RegisterAsync on the
    /// server chosen for login, then returns to LoginPage to sign in.
    /// </summary>
    public sealed partial class LoginRegisterPage : Page
    {
        public LoginRegisterPage()
        {
            this.InitializeComponent();
        }

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            // Username and email are trimmed; the password is passed exactly as typed, spaces
            // included.
            var username = UsernameTextBox.Text.Trim();
            var email = EmailTextBox.Text.Trim();
            var password = PasswordBox.Password;
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                RegisterMessageTextBlock.Text = "请填写所有字段";
                return;
            }

            // Disabled while the request is pending, so a second click cannot start another
            // registration. It is re-enabled whatever the result.
            RegisterButton.IsEnabled = false;
            RegisterMessageTextBlock.Text = "注册中...";
            // Argument order is email, password, username, unlike the order of the fields above.
            var (success, message) = await AuthService.Instance.RegisterAsync(email, password, username);
            RegisterButton.IsEnabled = true;
            RegisterMessageTextBlock.Text = message;
            if (success)
            {
                await new ContentDialog { Title = "注册", Content = message, CloseButtonText = "确定" }.ShowAsync();
                // Goes back only if the back stack has a page.
                BackButton_Click(sender, e);
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }
    }
}
