/*
 * Drives the About settings page: it shows the app and OS versions, checks for and downloads
 * updates, exports diagnostics, and backs up or restores settings through text files. The update
 * flow picks a source from the combo box, asks UpdateCheckService for a result, and then downloads
 * the matching package object, which is either LatestPackage or LatestRelease. It shows a progress
 * bar while downloading and offers to launch the downloaded file. Each long-running handler
 * disables its own button and re-enables it in a finally block, so the handler cannot run twice at
 * once. Tapping the version text seven times in quick succession unlocks a hidden server menu.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using EVNOVIO.Services;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.System;
using Windows.System.Profile;
using Windows.System.UserProfile;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    public sealed partial class SettingsAboutPage : Page
    {
        /// <summary>
        /// Counts consecutive taps on the version text and goes back to zero whenever the reset
        /// timer fires.
        /// </summary>
        private int _versionTapCount;
        /// <summary>
        /// A tap must come within 1.5 seconds of the previous one to count toward the unlock.
        /// </summary>
        private readonly DispatcherTimer _versionTapResetTimer;
        private readonly UpdateCheckService _updateCheckService;

        public SettingsAboutPage()
        {
            _updateCheckService = new UpdateCheckService();
            InitializeComponent();
            _versionTapResetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            _versionTapResetTimer.Tick += VersionTapResetTimer_Tick;
            // Index 1 maps to the OneDrive source and 0 to GitHub in the update handler, so a home
            // region of "CN" preselects OneDrive.
            UpdateSourceComboBox.SelectedIndex = IsMainlandChinaRegion() ? 1 : 0;

            var version = Package.Current.Id.Version;
            // Only Major.Minor.Build is shown here, while the update status message shows all four
            // parts.
            AppVersionTextBlock.Text =
                $"APP 版本: {version.Major}.{version.Minor}.{version.Build}";

            var systemInfo = new EasClientDeviceInformation();
            SystemInfoTextBlock.Text =
                $"系统信息: {systemInfo.OperatingSystem} {AnalyticsInfo.VersionInfo.DeviceFamilyVersion}";
        }

        /// <summary>
        /// The button stays disabled for the whole picker-and-export sequence, and any exception
        /// gives the same retry message.
        /// </summary>
        private async void ExportDiagnosticsButton_Click(object sender, RoutedEventArgs e)
        {
            ExportDiagnosticsButton.IsEnabled = false;
            try
            {
                var picker = new FileSavePicker
                {
                    SuggestedFileName = "CX-LORLEVEL-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmm")
                };
                picker.FileTypeChoices.Add("脱敏诊断 JSON", new List<string> { ".json" });
                // PickSaveFileAsync returns null when the user cancels the picker, so nothing is
                // written.
                StorageFile file = await picker.PickSaveFileAsync();
                if (file == null)
                {
                    DiagnosticsStatusText.Text = "已取消导出，未上传任何日志。";
                    return;
                }
                await DiagnosticLog.ExportAsync(file);
                DiagnosticsStatusText.Text = "诊断已保存。分享前可以自行检查文件；应用不会自动上传。";
            }
            catch
            {
                DiagnosticsStatusText.Text = "导出未完成，请重新选择保存位置。";
            }
            finally
            {
                ExportDiagnosticsButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// A failure reading the home region counts as "not mainland China", and a null region
        /// makes string.Equals return false. The comparison ignores case, so "cn" also matches.
        /// </summary>
        private static bool IsMainlandChinaRegion()
        {
            string region = null;
            try
            {
                region = GlobalizationPreferences.HomeGeographicRegion;
            }
            catch
            {
            }

            return string.Equals(region, "CN", StringComparison.OrdinalIgnoreCase);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            SettingsPageNavigation.SetTitle("关于");
        }

        /// <summary>
        /// Each tap restarts the 1.5-second timer. For example, six taps each under 1.5 seconds
        /// apart leave the count at 6, the seventh unlocks the menu, and a pause before the seventh
        /// resets the count to 0.
        /// </summary>
        private void AppVersionTextBlock_Tapped(object sender, TappedRoutedEventArgs e)
        {
            _versionTapCount++;
            _versionTapResetTimer.Stop();
            _versionTapResetTimer.Start();
            if (_versionTapCount < 7)
            {
                return;
            }

            // Resetting and stopping here means further taps start a new count of seven instead of
            // unlocking again on every tap.
            _versionTapCount = 0;
            _versionTapResetTimer.Stop();
            SettingsPageNavigation.UnlockServerMenu();
        }

        private void VersionTapResetTimer_Tick(object sender, object e)
        {
            _versionTapCount = 0;
            _versionTapResetTimer.Stop();
        }

        /// <summary>
        /// The early return skips clicks while a check is running, because the button is disabled
        /// for the duration of the check.
        /// </summary>
        private async void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckForUpdatesButton.IsEnabled)
            {
                return;
            }

            // Any index other than 1, including -1 for no selection, falls back to GitHub.
            UpdateSource source = UpdateSourceComboBox.SelectedIndex == 1 ?
                UpdateSource.OneDrive :
                UpdateSource.GitHub;

            CheckForUpdatesButton.IsEnabled = false;
            UpdateProgressBar.Value = 0;
            UpdateProgressBar.Visibility = Visibility.Visible;

            try
            {
                UpdateStatusTextBlock.Text = "正在检查更新...";
                // ConfigureAwait(true) resumes on the UI thread, which the following control
                // updates require.
                UpdateCheckResult result = source == UpdateSource.OneDrive ?
                    await _updateCheckService.CheckOneDriveForUpdatesAsync().ConfigureAwait(true) :
                    await _updateCheckService.CheckForUpdatesAsync().ConfigureAwait(true);

                if (!result.HasUpdate)
                {
                    Version currentVersion = result.CurrentVersion;
                    // The OneDrive package version uses Version.ToString(), while the GitHub
                    // release version is built from all four parts by hand.
                    string latestVersion = source == UpdateSource.OneDrive ?
                        result.LatestPackage.Version.ToString() :
                        $"{result.LatestRelease.Version.Major}.{result.LatestRelease.Version.Minor}.{result.LatestRelease.Version.Build}.{result.LatestRelease.Version.Revision}";
                    UpdateStatusTextBlock.Text =
                        $"您的版本{currentVersion.Major}.{currentVersion.Minor}.{currentVersion.Build}.{currentVersion.Revision}服务器版本{latestVersion}";
                    return;
                }

                UpdateStatusTextBlock.Text = "正在下载更新...";
                // The Progress instance is created on the UI thread, so reports are posted back to
                // it. Reports are expected as fractions, so 0.42 sets the bar to 42 and shows 42
                // percent with no decimals.
                var progress = new Progress<double>(value =>
                {
                    UpdateProgressBar.Value = value * 100;
                    UpdateStatusTextBlock.Text = $"正在下载更新... {value:P0}";
                });

                UpdateDownloadResult download = source == UpdateSource.OneDrive ?
                    await _updateCheckService.DownloadOneDriveUpdateAsync(
                        result.LatestPackage,
                        progress).ConfigureAwait(true) :
                    await _updateCheckService.DownloadUpdateAsync(
                        result.LatestRelease,
                        progress).ConfigureAwait(true);

                // The bar is forced to 100 because the last progress report may not reach exactly
                // 1.0.
                UpdateProgressBar.Value = 100;
                UpdateStatusTextBlock.Text = "更新包下载完成";

                // Unlike the status message above, the GitHub text here drops the Revision part.
                string latestVersionText = source == UpdateSource.OneDrive ?
                    result.LatestPackage.Version.ToString() :
                    $"{result.LatestRelease.Version.Major}.{result.LatestRelease.Version.Minor}.{result.LatestRelease.Version.Build}";
                ContentDialog updateDialog = new ContentDialog
                {
                    Title = "更新已准备就绪",
                    Content =
                        $"在弹出的窗口中点击“更新”按钮以更新至CX LORLEVEL v {latestVersionText}.appxbundle（文件名：{download.FileName}）",
                    PrimaryButtonText = "开始更新",
                    SecondaryButtonText = "稍后更新"
                };
                ContentDialogResult dialogResult = await updateDialog.ShowAsync();

                // Any result other than Primary, including closing the dialog, leaves the
                // downloaded file in place without launching it.
                if (dialogResult == ContentDialogResult.Primary)
                {
                    // LaunchFileAsync returns false instead of throwing when no handler opens the
                    // file, so that case gets its own message.
                    bool launched = await Launcher.LaunchFileAsync(download.File);
                    if (!launched)
                    {
                        UpdateStatusTextBlock.Text = "无法打开安装程序，请手动打开下载的更新包";
                    }
                }
            }
            catch (UpdateServiceException ex)
            {
                    // For Timeout and Network failures a fixed hint is shown, differing by source;
                    // other kinds show the service message, with the GitHub path adding a "check
                    // failed" prefix.
                    if (source == UpdateSource.OneDrive)
                    {
                        if (ex.Kind == UpdateServiceErrorKind.Timeout ||
                            ex.Kind == UpdateServiceErrorKind.Network)
                        {
                            UpdateStatusTextBlock.Text =
                                "无法连接，请从Github页面手动下载最新版本";
                        }
                        else
                        {
                            UpdateStatusTextBlock.Text = ex.Message;
                        }
                    }
                    else
                    {
                        if (ex.Kind == UpdateServiceErrorKind.Timeout ||
                            ex.Kind == UpdateServiceErrorKind.Network)
                        {
                            UpdateStatusTextBlock.Text =
                                "Github连接超时，请尝试切换更新源或更换网络环境";
                        }
                        else
                        {
                            UpdateStatusTextBlock.Text = $"检查更新失败：{ex.Message}";
                        }
                    }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a null result member or a launch error, shows its raw
                // message with the "check failed" prefix.
                UpdateStatusTextBlock.Text = $"检查更新失败：{ex.Message}";
            }
            finally
            {
                // The bar's value is not cleared here; the next check sets it back to 0 before
                // showing it.
                CheckForUpdatesButton.IsEnabled = true;
                UpdateProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        private async void ExportSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The export asks for confirmation before opening the picker, which is the reverse of
            // the import order below.
            ContentDialogResult confirmation = await ConfirmAsync(
                "导出设置",
                "导出的 TXT 文件包含所有自定义 API Key 和本地设置。请务必妥善保存文件，谨防 API Key 泄露。",
                "继续导出");
            if (confirmation != ContentDialogResult.Primary) return;

            // Invariant culture keeps the date digits in the suggested file name the same
            // regardless of the user's locale.
            string dateText = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var picker = new FileSavePicker
            {
                SuggestedFileName = $"CX-LORLEVEL-Settings-{dateText}.txt",
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary
            };
            picker.FileTypeChoices.Add("TXT 文档", new List<string> { ".txt" });

            StorageFile file = await picker.PickSaveFileAsync();
            if (file == null) return;

            // The button is disabled only for the write itself, not while the dialogs or the
            // picker are open.
            ExportSettingsButton.IsEnabled = false;
            try
            {
                await FileIO.WriteTextAsync(file, SettingsBackupService.ExportToText());
                SettingsBackupStatusTextBlock.Text = "设置已导出。文件包含 API Key，请妥善保存并避免分享。";
            }
            catch (Exception ex)
            {
                await ShowMessageAsync("导出失败", ex.Message);
            }
            finally
            {
                ExportSettingsButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The file is chosen before the overwrite is confirmed, so cancelling either step leaves
        /// settings untouched.
        /// </summary>
        private async void ImportSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary
            };
            picker.FileTypeFilter.Add(".txt");

            StorageFile file = await picker.PickSingleFileAsync();
            if (file == null) return;

            ContentDialogResult confirmation = await ConfirmAsync(
                "导入设置",
                "导入会覆盖当前自定义 API 和备份中包含的本地设置。导入文件可能包含 API Key，请确认文件来源可信。",
                "覆盖并导入");
            if (confirmation != ContentDialogResult.Primary) return;

            ImportSettingsButton.IsEnabled = false;
            try
            {
                string text = await FileIO.ReadTextAsync(file);
                // Errors thrown by ImportFromText are reported in the failure dialog, and the
                // status text stays unchanged.
                SettingsBackupService.ImportFromText(text);
                SettingsBackupStatusTextBlock.Text = "设置已导入。请检查自定义 API 配置后再发送请求。";
                await ShowMessageAsync("导入成功", "自定义 API 和本地设置已导入。请妥善处理备份文件，谨防 API Key 泄露。");
            }
            catch (Exception ex)
            {
                await ShowMessageAsync("导入失败", ex.Message);
            }
            finally
            {
                ImportSettingsButton.IsEnabled = true;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Navigates back only when the frame has a back stack; otherwise the click does
            // nothing.
            if (Frame.CanGoBack) { Frame.GoBack(); }
        }

        /// <summary>
        /// Cancel is the default button, so pressing Enter cancels. Dismissing the dialog returns
        /// None, which callers treat the same as cancelling.
        /// </summary>
        private static async Task<ContentDialogResult> ConfirmAsync(
            string title,
            string content,
            string primary)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                PrimaryButtonText = primary,
                SecondaryButtonText = "取消",
                DefaultButton = ContentDialogButton.Secondary
            };
            return await dialog.ShowAsync();
        }

        /// <summary>
        /// Awaiting ShowAsync makes the caller wait until the user closes the single OK button.
        /// </summary>
        private static async Task ShowMessageAsync(string title, string content)
        {
            var dialog = new ContentDialog { Title = title, Content = content, CloseButtonText = "确定" };
            await dialog.ShowAsync();
        }
    }
}
