/*
 * Shows the current device's login sessions and offers a refresh and a log-out-everywhere action.
 * The constructor fills the current-device card once from local data. Each navigation to the page
 * loads the active and history session lists through DeviceService, and the refresh button repeats
 * that load. _isNavigatedAway is cleared on arrival and set on departure. Every awaited service
 * call checks it afterwards, so a reply that arrives after the user leaves does not touch the
 * controls.
 */
using EVNOVIO.Models;
using EVNOVIO.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    public sealed partial class SettingsDevicesPage : Page
    {
        /// <summary>
        /// Checked after each awaited service call so that late replies are dropped once the page
        /// has been left.
        /// </summary>
        private bool _isNavigatedAway;

        public SettingsDevicesPage()
        {
            InitializeComponent();
            // Runs once per page instance, while the session lists reload on every navigation to
            // the page.
            RenderCurrentDevice();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _isNavigatedAway = false;
            SettingsPageNavigation.SetTitle("登录设备管理");
            // Started without awaiting, so navigation finishes while the load runs. Its UI updates
            // happen after the await.
            _ = LoadDevicesAsync();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            _isNavigatedAway = true;
        }

        private void RenderCurrentDevice()
        {
            LoginDevice currentDevice = DeviceService.Instance.GetCurrentDevice();
            CurrentDeviceNameTextBlock.Text = currentDevice.DeviceName + "（本机）";
            CurrentDeviceSystemTextBlock.Text = "系统版本：" + currentDevice.OsName + " " + currentDevice.OsVersion;
            CurrentDeviceEngineTextBlock.Text = "浏览器内核：" + currentDevice.BrowserName;
        }

        private async Task LoadDevicesAsync()
        {
            SetLoadingState(true, "正在加载登录设备...");
            // The refresh button stays disabled from the call above until this result is handled.
            // If the page was left meanwhile, it stays disabled.
            var result = await DeviceService.Instance.GetDevicesAsync();
            if (_isNavigatedAway)
            {
                return;
            }

            SetLoadingState(false, result.Success ? "已更新登录设备列表。" : result.Error);
            if (!result.Success)
            {
                // On failure only the active-session placeholder shows the error text. Any
                // previously rendered history entries are left in place.
                NoActiveDevicesTextBlock.Visibility = Visibility.Visible;
                NoActiveDevicesTextBlock.Text = "暂时无法加载活动会话。";
                return;
            }

            RenderDevices(result.ActiveDevices, ActiveDeviceListPanel, NoActiveDevicesTextBlock, "没有活动登录会话。");
            RenderDevices(result.HistoryDevices, HistoryDeviceListPanel, NoHistoryDevicesTextBlock, "没有历史登录会话。");
        }

        private static void RenderDevices(List<LoginDevice> devices, StackPanel panel, TextBlock emptyText, string emptyMessage)
        {
            // Clearing first keeps repeated refreshes from stacking duplicate entries.
            panel.Children.Clear();
            // A null list is treated like an empty one, which shows the placeholder.
            bool hasDevices = devices != null && devices.Count > 0;
            emptyText.Visibility = hasDevices ? Visibility.Collapsed : Visibility.Visible;
            // The message is set even when the placeholder is collapsed, so it replaces the
            // failure text set by LoadDevicesAsync.
            emptyText.Text = emptyMessage;

            if (!hasDevices)
            {
                return;
            }

            foreach (LoginDevice device in devices)
            {
                TextBlock title = new TextBlock
                {
                    Text = (string.IsNullOrWhiteSpace(device.DeviceName) ? "未命名设备" : device.DeviceName) + (device.IsCurrent ? "（本机）" : ""),
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                };
                // Revocation lines are added only when RevokedAt has a value, and the reason line
                // only inside that case and when it is not blank.
                TextBlock details = new TextBlock
                {
                    Text = "位置：" + (device.Location ?? "Unknown location") +
                        "\n浏览器：" + FormatBrowser(device) +
                        "\n系统：" + FormatSystem(device) +
                        "\n登录方式：" + (device.AuthMethod ?? "未知") +
                        "\n创建时间：" + FormatTimestamp(device.CreatedAt) +
                        "\n最后活动：" + FormatTimestamp(device.LastUsedAt) +
                        "\n过期时间：" + FormatTimestamp(device.ExpiresAt) +
                        (device.RevokedAt == null ? "" : "\n撤销时间：" + FormatTimestamp(device.RevokedAt.Value) +
                        (string.IsNullOrWhiteSpace(device.RevokeReason) ? "" : "\n撤销原因：" + device.RevokeReason)),
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Colors.Gray),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 5, 0, 0)
                };

                StackPanel deviceItem = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
                deviceItem.Children.Add(title);
                deviceItem.Children.Add(details);
                panel.Children.Add(deviceItem);
            }
        }

        private static string FormatBrowser(LoginDevice device)
        {
            // A blank version yields only the name, or the fallback when the name is null.
            // Otherwise the name and version are joined by a space.
            return string.IsNullOrWhiteSpace(device.BrowserVersion)
                ? device.BrowserName ?? "Unknown browser"
                : (device.BrowserName ?? "Unknown browser") + " " + device.BrowserVersion;
        }

        private static string FormatSystem(LoginDevice device)
        {
            return string.IsNullOrWhiteSpace(device.OsVersion)
                ? device.OsName ?? "未知"
                : (device.OsName ?? "未知") + " " + device.OsVersion;
        }

        private static string FormatTimestamp(long value)
        {
            // Zero or negative values are shown as unknown instead of being converted.
            if (value <= 0)
            {
                return "未知";
            }

            // Values below 100000000000 are read as Unix seconds, and larger ones as Unix
            // milliseconds. For example, 1700000000 goes through FromUnixTimeSeconds, and
            // 1700000000000 goes through FromUnixTimeMilliseconds.
            DateTimeOffset timestamp = value < 100000000000
                ? DateTimeOffset.FromUnixTimeSeconds(value)
                : DateTimeOffset.FromUnixTimeMilliseconds(value);
            return timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadDevicesAsync();
        }

        private async void LogoutAllDevicesButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ContentDialog
            {
                Title = "登出所有设备",
                Content = "这将立即退出包括本机在内的所有登录设备。",
                PrimaryButtonText = "确认登出",
                CloseButtonText = "取消"
            };

            // Anything other than the primary button, including closing the dialog, cancels
            // without a service call.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            // Disabling the button blocks repeat clicks while the request runs.
            LogoutAllDevicesButton.IsEnabled = false;
            LogoutAllDevicesButton.Content = "正在登出...";
            var result = await AuthService.Instance.LogoutAllDevicesAsync();
            if (_isNavigatedAway)
            {
                return;
            }

            if (result.Success)
            {
                (Window.Current.Content as Frame)?.Navigate(typeof(LoginPage));
                return;
            }

            // On failure the button is restored, and the message appears both in the status line
            // and in a dialog.
            LogoutAllDevicesButton.IsEnabled = true;
            LogoutAllDevicesButton.Content = "登出所有设备";
            StatusTextBlock.Text = result.Message;
            var errorDialog = new ContentDialog
            {
                Title = "登出失败",
                Content = result.Message,
                CloseButtonText = "确定"
            };
            await errorDialog.ShowAsync();
        }

        private void SetLoadingState(bool loading, string message)
        {
            RefreshButton.IsEnabled = !loading;
            RefreshButton.Content = loading ? "正在刷新..." : "刷新登录设备";
            // A null message clears the status line instead of failing.
            StatusTextBlock.Text = message ?? string.Empty;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // With no back history the click does nothing.
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }
    }
}
