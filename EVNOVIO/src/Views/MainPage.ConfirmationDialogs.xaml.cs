/*
 * Builds and shows modal dialogs for the main page and handles folder creation. The QR sign-in
 * dialog shows details from the requesting device's claim and a verification code. It checks that
 * its approval attempt is still current before showing and again after closing. Two CRF import
 * dialogs let the user either import into a third-party local chat or cancel. A confirm button
 * creates a chat folder from its name box.
 */
using System;
using System.Threading.Tasks;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Newtonsoft.Json.Linq;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Returns true only for the primary (approve) button. If the attempt is stale before
        /// showing, or is stale or the window is hidden after closing, it throws
        /// OperationCanceledException, so callers see cancellation rather than a denial.
        /// </summary>
        private async Task<bool> ConfirmQrApprovalAsync(QrApprovalAttempt attempt, JObject claim)
        {
            if (!IsQrApprovalCurrent(attempt)) throw new OperationCanceledException();

            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = UiText.Get("确认后，下面这台设备将直接登录你的账号。只批准你正在操作的设备。", "After approval, this device will sign in to your account. Only approve a device you are operating.", "確認後，下方這台裝置將直接登入你的帳號。僅批准你正在操作的裝置。"),
                TextWrapping = TextWrapping.Wrap
            });
            // Each row pairs a localized label with the claim key to read. LimitQrDisplay gets the
            // claim value, an "unknown" fallback and a limit of 240.
            foreach (string[] row in new string[][] { new string[] { UiText.Get("设备", "Device", "裝置"), "device" }, new string[] { UiText.Get("IP 地址", "IP address", "IP 位址"), "ip" }, new string[] { UiText.Get("大致位置", "Approximate location", "大致位置"), "location" } })
            {
                panel.Children.Add(new TextBlock
                {
                    Text = UiText.Format("{0}：{1}", "{0}: {1}", "{0}：{1}", new object[] { row[0], LimitQrDisplay(claim.Value<string>(row[1]), UiText.Get("无法确定", "Unknown", "無法確定"), 240) }),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            panel.Children.Add(new TextBlock
            {
                Text = UiText.Format("核对码 {0} · 与待登录设备一致即可，无需输入。IP 位置可能受 VPN、代理影响。", "Verification code {0} · Match it with the other device; no entry is needed. VPNs and proxies may affect the IP location.", "核對碼 {0} · 與待登入裝置一致即可，無須輸入。IP 位置可能受 VPN、代理影響。", new object[] { claim.Value<string>("code") }),
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.75
            });

            // With DefaultButton set to None, neither approve nor deny is the dialog's default
            // button.
            ContentDialog dialog = new ContentDialog
            {
                Title = UiText.Get("确认登录另一台设备？", "Authorize another device to sign in?", "確認登入另一台裝置？"),
                Content = panel,
                PrimaryButtonText = UiText.Get("确认登录", "Approve sign-in", "確認登入"),
                SecondaryButtonText = UiText.Get("拒绝", "Deny", "拒絕"),
                DefaultButton = ContentDialogButton.None
            };
            // The field holds the dialog only while ShowAsync is pending and is reset to null as
            // soon as it returns.
            _qrConfirmationDialog = dialog;
            ContentDialogResult result = await dialog.ShowAsync();
            _qrConfirmationDialog = null;
            // Rechecked after the await, because the attempt can be superseded or the window
            // hidden while the dialog is open.
            if (!IsQrApprovalCurrent(attempt) || !Window.Current.Visible) throw new OperationCanceledException();
            return result == ContentDialogResult.Primary;
        }

        private static async Task<CrfTamperedImportAction> ShowCrfTamperedImportDialogAsync()
        {
            ContentDialog dialog = new ContentDialog
            {
                Title = "CRF 文件可能已被篡改",
                Content = "文件签名验证失败。为避免将被修改的内容识别为官方对话，只能将其导入至第三方 AI 本地对话。",
                PrimaryButtonText = "导入至第三方 AI",
                CloseButtonText = "取消导入",
                DefaultButton = ContentDialogButton.Close
            };
            // Any result other than Primary, including the default Close button, maps to Cancel.
            return await dialog.ShowAsync() == ContentDialogResult.Primary ? CrfTamperedImportAction.ImportAsThirdParty : CrfTamperedImportAction.Cancel;
        }

        private static async Task<CrfTamperedImportAction> ShowCrfUnverifiedImportDialogAsync()
        {
            ContentDialog dialog = new ContentDialog
            {
                Title = "无法验证 CRF 来源",
                Content = "无法验证此CRF的来源，您可将其导入第三方模型对话或终止导入。",
                PrimaryButtonText = "导入第三方模型对话",
                CloseButtonText = "终止导入",
                DefaultButton = ContentDialogButton.Close
            };
            // Uses the same result mapping and the same enum as the tampered-file dialog.
            return await dialog.ShowAsync() == ContentDialogResult.Primary ? CrfTamperedImportAction.ImportAsThirdParty : CrfTamperedImportAction.Cancel;
        }

        private async Task CreateFolderAsync(string proposedName)
        {
            // For example, "  Work " becomes "Work". Null or whitespace-only input returns without
            // calling the service.
            string name = proposedName?.Trim();
            if (string.IsNullOrEmpty(name)) return;
            // A non-null result counts as success. Folders are reloaded from the server before the
            // session list is re-filtered with the current search text.
            if (await ChatFolderService.Instance.CreateFolderAsync(name) != null)
            {
                _isCreatingFolder = false;
                await RefreshFoldersFromServerAsync();
                RefreshSessionList(SearchBox.Text, true);
            }
        }

        private async void FolderCreateConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the FolderCreateAction with its name box. A missing tag or
            // box ends the handler silently.
            FolderCreateAction action = (sender as Button)?.Tag as FolderCreateAction;
            if (action?.NameBox == null) return;
            await CreateFolderAsync(action.NameBox.Text);
        }
    }
}
