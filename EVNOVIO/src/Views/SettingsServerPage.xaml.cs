/*
 * Backs a developer settings page that reads and saves the main server address and a temporary CRF
 * signature server address through ServerConfig, and lets the user pick or reset the server line
 * through EndpointSwitchService. The constructor loads the stored values into the controls, and
 * OnNavigatedTo starts a background refresh of the candidate endpoints that the manual line menu
 * later reads. Changing the main server logs the user out and returns to LoginPage. Every click
 * handler catches exceptions and shows them through ShowMessageAsync, a dialog with a single close
 * button.
 */
using System;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using EVNOVIO.Models;
using EVNOVIO.Services;

namespace EVNOVIO.Views;

public sealed partial class SettingsServerPage
{
    /// <summary>
    /// Read by the constructor to hide the pet bubble debug buttons when running on Windows Mobile.
    /// </summary>
    private static bool IsMobileDevice => DeviceCompatibilityService.IsWindowsMobile;

    public SettingsServerPage()
    {
        InitializeComponent();
        ServerUrlTextBox.Text = ServerConfig.GetServerUrl();
        CrfTemporarySignatureServerUrlTextBox.Text = ServerConfig.GetCrfTemporarySignatureServerUrl();
        // The toggle shows the stored enabled flag, and the URL box shows the stored address
        // whether or not the flag is on.
        CrfTemporarySignatureServerToggleSwitch.IsOn = ServerConfig.GetCrfTemporarySignatureServerEnabled();
        UpdateCrfTemporarySignatureServerControls();
        PetBubbleDebugPanel.Visibility = IsMobileDevice ? Visibility.Collapsed : Visibility.Visible;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        SettingsPageNavigation.SetTitle("开发者选项");
        // The task is discarded, so the page does not wait for the refresh and no exception from
        // it is seen here.
        _ = EndpointSwitchService.Instance.RefreshEndpointsAsync();
    }

    private async void SaveServerButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var input = ServerUrlTextBox.Text.Trim();
            if (!ServerConfig.TryNormalizeServerUrl(input, out var normalizedInput))
            {
                await ShowMessageAsync("服务器地址无效", "请输入有效的 HTTPS 地址，例如 https://server.example");
                return;
            }

            var currentServerUrl = ServerConfig.GetServerUrl();
            var isSwitching = !string.Equals(currentServerUrl, normalizedInput, StringComparison.OrdinalIgnoreCase);

            if (isSwitching)
            {
                var confirmDialog = new ContentDialog
                {
                    Title = "切换服务器",
                    Content = "切换后将退出当前账号并清除本机保存的聊天列表，以保护你的账号和聊天隐私。",
                    PrimaryButtonText = "切换并退出登录",
                    SecondaryButtonText = "取消",
                    DefaultButton = ContentDialogButton.Secondary
                };
                var confirmResult = await confirmDialog.ShowAsync();
                if (confirmResult != ContentDialogResult.Primary)
                {
                    return;
                }

                // Cached chat sessions, login data and saved credentials are cleared before the
                // new URL is stored, so nothing from the old server's account is kept under the
                // new address.
                ChatService.Instance.ClearSessionsCache();
                ServerConfig.ClearLoginData();
                ServerConfig.ClearSavedCredentials();
                ServerConfig.SetServerUrl(normalizedInput);
                // The app goes to LoginPage only when the window's root content is a Frame;
                // otherwise the new URL is saved and the page stays put.
                if (Window.Current.Content is Frame rootFrame)
                {
                    rootFrame.Navigate(typeof(LoginPage));
                }
                return;
            }
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("切换服务器失败", ex.Message);
        }
    }

    private async void CrfTemporarySignatureServerToggleSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        ServerConfig.SetCrfTemporarySignatureServerEnabled(CrfTemporarySignatureServerToggleSwitch.IsOn);
        UpdateCrfTemporarySignatureServerControls();
        // Public keys are refreshed on every toggle, whether it is switched on or off, so they
        // follow the new setting.
        await CrfSignatureService.RefreshPublicKeysAsync(null);
    }

    private async void SaveCrfTemporarySignatureServerButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var input = CrfTemporarySignatureServerUrlTextBox.Text.Trim();
            if (!ServerConfig.TryNormalizeCrfSignatureServerUrl(input, out var normalizedInput))
            {
                await ShowMessageAsync("地址无效", "请输入有效的 HTTP 或 HTTPS 根地址，例如 https://server.example:3005");
                return;
            }

            ServerConfig.SetCrfTemporarySignatureServerUrl(normalizedInput);
            // The box is refilled with the normalized form so the user sees exactly what was
            // stored.
            CrfTemporarySignatureServerUrlTextBox.Text = normalizedInput;
            // Keys are refreshed only while the temporary server is enabled; a saved but disabled
            // address takes effect once the toggle is switched on.
            if (ServerConfig.GetCrfTemporarySignatureServerEnabled())
            {
                await CrfSignatureService.RefreshPublicKeysAsync(null);
            }

            await ShowMessageAsync("保存成功", "临时 CRF 签名服务器地址已保存。" + (ServerConfig.GetCrfTemporarySignatureServerEnabled() ? "\n当前已启用。" : "\n当前未启用。"));
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("保存失败", ex.Message);
        }
    }

    private void UpdateCrfTemporarySignatureServerControls()
    {
        // Both controls stay enabled in every toggle state, so the address can be edited even
        // while the server is off.
        CrfTemporarySignatureServerUrlTextBox.IsEnabled = true;
        SaveCrfTemporarySignatureServerButton.IsEnabled = true;
        CrfTemporarySignatureServerToggleSwitch.OffContent = "关闭";
        CrfTemporarySignatureServerToggleSwitch.OnContent = "启用";
    }

    private void PetBubbleLocalButton_Click(object sender, RoutedEventArgs e)
    {
        PetChatterService.Instance.TriggerLocalNow();
    }

    private void PetBubbleAiButton_Click(object sender, RoutedEventArgs e)
    {
        PetChatterService.Instance.TriggerAiNow();
    }

    private async void ManualEndpointButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var candidates = await EndpointSwitchService.Instance.GetCurrentEndpointsAsync();
            var flyout = new MenuFlyout();
            if (candidates.Count == 0)
            {
                flyout.Items.Add(new MenuFlyoutItem { Text = "未能获取可用线路" });
            }
            else
            {
                var currentBase = ServerConfig.GetServerUrl();
                foreach (var candidate in candidates)
                {
                    // Each menu item's click handler captures its own base URL, so clicking it
                    // switches to that candidate.
                    var baseUrl = candidate.Base;
                    var item = new MenuFlyoutItem { Text = BuildEndpointDisplay(candidate, currentBase) };
                    item.Click += async (s, ev) => await SwitchToEndpointAsync(baseUrl);
                    flyout.Items.Add(item);
                }
            }
            // The sender is cast so the menu opens anchored to the button that was clicked.
            flyout.ShowAt((FrameworkElement)sender);
        }
        catch (Exception ex)
        {
            _ = ShowMessageAsync("选择线路失败", ex.Message);
        }
    }

    private async Task SwitchToEndpointAsync(string baseUrl)
    {
        try
        {
            var success = await EndpointSwitchService.Instance.ManualSwitchAsync(baseUrl);
            await ShowMessageAsync(
                success ? "线路已切换" : "切换失败",
                success ? "已切换到：" + baseUrl : "目标线路不可达，已回退原线路：" + ServerConfig.GetServerUrl());
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("切换失败", ex.Message);
        }
    }

    private async void ResumeAutomaticButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var effective = await EndpointSwitchService.Instance.ResumeAutomaticAsync();
            // A null result from ResumeAutomaticAsync is treated as failure, and any other value
            // is shown as the line now in use.
            await ShowMessageAsync(effective != null ? "已恢复自动择优" : "恢复失败",
                effective != null ? "当前线路：" + effective + "，系统将按实测延迟自动选择更优线路。" : "恢复自动择优失败，请检查网络后重试。");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("恢复失败", ex.Message);
        }
    }

    private static string BuildEndpointDisplay(EndpointCandidate candidate, string currentBase)
    {
        var label = (string.IsNullOrWhiteSpace(candidate.Name) ? "线路" : candidate.Name) + "  " + candidate.Base;
        if (string.Equals(candidate.Base, currentBase, StringComparison.OrdinalIgnoreCase))
        {
            label += "  （当前）";
        }

        // Math.Round rounds halves to even by default, so a median of 42.5 shows as 42ms. A
        // candidate that has not been measured yet gets a not-yet-measured note in place of a
        // time.
        label += candidate.MedianMs.HasValue ? "  " + Math.Round(candidate.MedianMs.Value) + "ms" : "  （尚未测速）";
        return label;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // The CanGoBack check keeps the button from doing anything when there is no earlier page.
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
        }
    }

    private static async Task ShowMessageAsync(string title, string content)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            CloseButtonText = "确定"
        };
        await dialog.ShowAsync();
    }
}
