/*
 * Page that checks for and downloads an app update from one of two sources chosen in a combo box:
 * index 0 is GitHub and index 1 is OneDrive. The click handler disables the button and asks
 * UpdateCheckService for the latest version. If there is no update, it shows both version numbers;
 * otherwise it downloads the package, reporting progress to the bar and the status text. It then
 * asks through a dialog before launching the downloaded file. Errors become source-specific
 * messages, and the finally block always restores the button and hides the bar.
 */
using System;
using EVNOVIO.Services;
using Windows.System.UserProfile;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    public sealed partial class LoginUpdatePage : Page
    {
        /// <summary>
        /// One service instance per page, reused by every click.
        /// </summary>
        private readonly UpdateCheckService _updateCheckService = new UpdateCheckService();

        public LoginUpdatePage()
        {
            this.InitializeComponent();
            // Index 1 is read as OneDrive in the click handler, so users whose home region is CN
            // start with OneDrive selected and everyone else starts with GitHub.
            UpdateSourceComboBox.SelectedIndex = IsMainlandChinaRegion() ? 1 : 0;
        }

        private static bool IsMainlandChinaRegion()
        {
            string regionCode = null;
            // Any exception while reading the region leaves the code null, which does not equal
            // "CN", so the page falls back to GitHub.
            try { regionCode = GlobalizationPreferences.HomeGeographicRegion; } catch { }
            return string.Equals(regionCode, "CN", StringComparison.OrdinalIgnoreCase);
        }

        private async void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignores a click that arrives while an earlier check is still running, because the
            // button stays disabled until the finally block runs.
            if (CheckForUpdatesButton.IsEnabled == false) return;

            // Any index other than 1, including -1 when nothing is selected, chooses GitHub.
            var source = UpdateSourceComboBox.SelectedIndex == 1
                ? UpdateSource.OneDrive
                : UpdateSource.GitHub;

            CheckForUpdatesButton.IsEnabled = false;
            UpdateProgressBar.Value = 0;
            UpdateProgressBar.Visibility = Visibility.Visible;

            try
            {
                UpdateStatusTextBlock.Text = "正在检查更新...";

                UpdateCheckResult result = source == UpdateSource.OneDrive
                    ? await _updateCheckService.CheckOneDriveForUpdatesAsync()
                    : await _updateCheckService.CheckForUpdatesAsync();

                if (result.HasUpdate == false)
                {
                    var version = result.CurrentVersion;
                    string serverVersionText = source == UpdateSource.OneDrive
                        ? result.LatestPackage.Version.ToString()
                        : $"{result.LatestRelease.Version.Major}.{result.LatestRelease.Version.Minor}.{result.LatestRelease.Version.Build}.{result.LatestRelease.Version.Revision}";
                    UpdateStatusTextBlock.Text = $"您的版本{version.Major}.{version.Minor}.{version.Build}.{version.Revision}服务器版本{serverVersionText}";
                    // Returning here still runs the finally block, so the button is re-enabled and
                    // the progress bar is hidden.
                    return;
                }

                UpdateStatusTextBlock.Text = "正在下载更新...";

                // Expects a fraction between 0 and 1. For example, 0.42 sets the bar to 42 and
                // shows the value as a whole percentage. Because the Progress instance is created
                // in this UI handler, its callback can update these controls directly.
                Progress<double> progress = new Progress<double>(value =>
                {
                    UpdateProgressBar.Value = value * 100;
                    UpdateStatusTextBlock.Text = $"正在下载更新... {value:P0}";
                });

                UpdateDownloadResult downloadResult = null;
                if (source == UpdateSource.OneDrive)
                {
                    downloadResult = await _updateCheckService.DownloadOneDriveUpdateAsync(
                        result.LatestPackage, progress);
                }
                else
                {
                    downloadResult = await _updateCheckService.DownloadUpdateAsync(
                        result.LatestRelease, progress);
                }

                // Fills the bar completely even if the last progress report was below 1.
                UpdateProgressBar.Value = 100;
                UpdateStatusTextBlock.Text = "更新包下载完成";

                string displayVersion = source == UpdateSource.OneDrive
                    ? result.LatestPackage.Version.ToString()
                    : $"{result.LatestRelease.Version.Major}.{result.LatestRelease.Version.Minor}.{result.LatestRelease.Version.Build}";

                // 先显示提示弹窗，用户确认后再打开安装程序
                var dialog = new ContentDialog
                {
                    Title = "更新已准备就绪",
                    Content = $"在弹出的窗口中点击“更新”按钮以更新至CX LORLEVEL v {displayVersion}.appxbundle（文件名：{downloadResult.FileName}）",
                    PrimaryButtonText = "开始更新",
                    SecondaryButtonText = "稍后更新"
                };
                // Choosing the secondary button or dismissing the dialog keeps the downloaded file
                // but does not launch it.
                var dialogResult = await dialog.ShowAsync();

                if (dialogResult == ContentDialogResult.Primary)
                {
                    // A false result means the system did not open the file, so the user is told
                    // to open the downloaded package by hand.
                    bool opened = await Windows.System.Launcher.LaunchFileAsync(downloadResult.File);
                    if (opened == false)
                    {
                        UpdateStatusTextBlock.Text = "无法打开安装程序，请手动打开下载的更新包";
                    }
                }
            }
            catch (UpdateServiceException serviceEx)
            {
                // Timeout and network failures get a hint that depends on the source: a OneDrive
                // failure points to the GitHub page, and a GitHub failure suggests switching
                // source or network. Any other kind shows the service's own message.
                if (source == UpdateSource.OneDrive)
                {
                    if (serviceEx.Kind == UpdateServiceErrorKind.Timeout ||
                        serviceEx.Kind == UpdateServiceErrorKind.Network)
                    {
                        UpdateStatusTextBlock.Text = "无法连接，请从Github页面手动下载最新版本";
                    }
                    else
                    {
                        UpdateStatusTextBlock.Text = serviceEx.Message;
                    }
                }
                else
                {
                    if (serviceEx.Kind == UpdateServiceErrorKind.Timeout
                        || serviceEx.Kind == UpdateServiceErrorKind.Network)
                    {
                        UpdateStatusTextBlock.Text = "Github连接超时，请尝试切换更新源或更换网络环境";
                    }
                    else
                    {
                        UpdateStatusTextBlock.Text = "检查更新失败：" + serviceEx.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including a failure while launching or showing the dialog,
                // ends up here with its raw message.
                UpdateStatusTextBlock.Text = "检查更新失败：" + ex.Message;
            }
            finally
            {
                // Runs on every exit path, including the early return and both catch blocks.
                CheckForUpdatesButton.IsEnabled = true;
                UpdateProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // When there is no back stack, the click does nothing.
            if (this.Frame.CanGoBack)
            {
                this.Frame.GoBack();
            }
        }
    }
}
