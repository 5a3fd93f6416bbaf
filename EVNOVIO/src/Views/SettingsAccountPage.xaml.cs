/*
 * Shows the account settings for the signed-in user: name, email, avatar, membership tier, points
 * and check-in state. It also lets the user change the avatar or username, redeem points, check
 * in, toggle auto-login, log out or open the devices page. The constructor fills the account
 * fields from ServerConfig once. Each navigation to the page starts an async membership fetch,
 * whose result is cached in _membership and drawn by UpdateMembershipDisplay. The membership,
 * check-in, redeem and username paths check _isNavigatedAway after each await, so they stop once
 * the user has left. Username edits all go through SaveUsernameAsync, reached from a ContentDialog
 * or, in compatibility mode, from an inline editor.
 */
using System;
using System.Threading.Tasks;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace EVNOVIO.Views
{
    public sealed partial class SettingsAccountPage : Page
    {
        /// <summary>
        /// Expression-bodied, so ServerConfig is queried on every access and each click of the edit
        /// button picks the editor style from the current setting.
        /// </summary>
        private static bool Uses14393Compatibility =>
            ServerConfig.Is14393CompatibilityModeForced();

        /// <summary>
        /// Set when the page is left and cleared when it is shown again. Async continuations test
        /// it so they stop before touching controls or opening dialogs.
        /// </summary>
        private bool _isNavigatedAway;
        /// <summary>
        /// Last membership snapshot from the server. It is null until the first successful refresh
        /// and is read by UpdateMembershipDisplay and UpdateRedeemButton.
        /// </summary>
        private MembershipInfo _membership;

        public SettingsAccountPage()
        {
            // The controls must exist before LoadAccount writes to them, so InitializeComponent
            // comes first.
            InitializeComponent();
            // Account fields are filled once per page instance. Only the membership data is
            // refreshed on each navigation.
            LoadAccount();
        }

        protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Cleared here in case the same instance is shown again after OnNavigatedFrom set it.
            _isNavigatedAway = false;
            SettingsPageNavigation.SetTitle("账户");

            if (ServerConfig.IsLoggedIn())
            {
                // Discarded task: navigation does not wait for the network, and
                // RefreshMembershipAsync guards its own UI updates with _isNavigatedAway.
                _ = RefreshMembershipAsync();
            }
        }

        protected override void OnNavigatedFrom(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            _isNavigatedAway = true;
        }

        private void LoadAccount()
        {
            AutoLoginCheckBox.IsChecked = ServerConfig.GetAutoLoginEnabled();

            // Logged-out state hides every account action and the membership UI, leaving the
            // placeholder name and the auto-login box.
            if (!ServerConfig.IsLoggedIn())
            {
                UsernameTextBlock.Text = "未登录";
                EmailTextBlock.Text = "";
                ChangeAvatarButton.Visibility = Visibility.Collapsed;
                EditUsernameButton.Visibility = Visibility.Collapsed;
                LogoutButton.Visibility = Visibility.Collapsed;
                DevicesButton.Visibility = Visibility.Collapsed;
                MembershipPanel.Visibility = Visibility.Collapsed;
                MembershipBadgeBorder.Visibility = Visibility.Collapsed;
                CheckinButton.Visibility = Visibility.Collapsed;
                return;
            }

            var username = ServerConfig.GetUsername();
            UsernameTextBlock.Text = string.IsNullOrWhiteSpace(username) ? "用户" : username;
            EmailTextBlock.Text = ServerConfig.GetEmail();
            EditUsernameButton.Visibility = Visibility.Visible;
            // Initial shown in the avatar circle until an image replaces it. For example, "alice"
            // gives "A" and an empty name gives "U".
            AvatarPreviewTextBlock.Text = string.IsNullOrEmpty(username) ? "U" : username.Substring(0, 1).ToUpper();
            MembershipPanel.Visibility = Visibility.Visible;

            var avatarUrl = ServerConfig.GetAvatarUrl();
            if (string.IsNullOrEmpty(avatarUrl)) return;
            try
            {
                // An absolute URL is used as is; otherwise the value is treated as a path on the
                // server. The server URL's trailing slashes are trimmed, so a path starting with
                // one joins with a single slash between them.
                var full = Uri.TryCreate(avatarUrl, UriKind.Absolute, out var absoluteUri)
                    ? absoluteUri
                    : new Uri(ServerConfig.GetServerUrl().TrimEnd('/') + avatarUrl);
                AvatarPreviewBorder.Background = new Windows.UI.Xaml.Media.ImageBrush
                {
                    ImageSource = new Windows.UI.Xaml.Media.Imaging.BitmapImage(full),
                    Stretch = Windows.UI.Xaml.Media.Stretch.UniformToFill
                };
                // The letter is hidden only after the brush is assigned. If building the Uri or
                // the brush throws, the exception is dropped and the letter stays visible.
                AvatarPreviewTextBlock.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        private async Task RefreshMembershipAsync()
        {
            // Shown before the await so the user sees progress while the request runs.
            MembershipSyncStatusTextBlock.Text = "正在同步会员状态...";
            var result = await MembershipService.Instance.GetMembershipAsync();
            // The page may have been left during the request; nothing below runs in that case.
            if (_isNavigatedAway) return;

            // On failure the previous _membership and its display are kept. Only the status line
            // changes, to the server message or a default text.
            if (!result.Success || result.Membership == null)
            {
                MembershipSyncStatusTextBlock.Text = result.Message ?? "会员状态同步失败。";
                return;
            }

            _membership = result.Membership;
            UpdateMembershipDisplay();
            MembershipSyncStatusTextBlock.Text = "已与网页版会员状态同步。";
        }

        private void UpdateMembershipDisplay()
        {
            // Nothing to draw until a refresh has succeeded at least once.
            if (_membership == null) return;

            // Pro and MAX each get their own fixed color and any other value gets a gray. The
            // comparison is case-sensitive, so only these exact strings match.
            var displayMembership = _membership.DisplayMembership;
            MembershipBadgeTextBlock.Text = displayMembership;
            MembershipBadgeBorder.Background = new Windows.UI.Xaml.Media.SolidColorBrush(
                displayMembership == "Pro"
                    ? Windows.UI.Color.FromArgb(255, 0, 120, 212)
                    : displayMembership == "MAX"
                        ? Windows.UI.Color.FromArgb(255, 244, 185, 66)
                        : Windows.UI.Color.FromArgb(255, 108, 108, 108));
            MembershipBadgeBorder.Visibility = Visibility.Visible;
            MembershipStatusTextBlock.Text = "当前会员: " + displayMembership;
            // N0 formats with no decimals and the current culture's group separators; for example,
            // 12345 becomes "12,345" under an English culture.
            PointsTextBlock.Text = _membership.TotalPoints.ToString("N0");
            // An end date takes priority and is converted to local time, then printed as
            // year/month/day without leading zeros. Without an end date, only the exact value
            // "free" gets the point-accumulation hint; other tiers get a server-sync note.
            MembershipExpiryTextBlock.Text = _membership.MembershipEnd.HasValue
                ? "当前到期: " + _membership.MembershipEnd.Value.LocalDateTime.ToString("yyyy/M/d")
                : displayMembership == "free" ? "点数可长期累积，可兑换 Pro 或 MAX。" : "会员有效期由服务器同步。";
            CheckinButton.Visibility = Visibility.Visible;
            // Check-in availability comes straight from the server's CanCheckin flag.
            CheckinButton.IsEnabled = _membership.CanCheckin;
            CheckinButton.Content = _membership.CanCheckin ? "每日签到 +20" : "今日已签到";
            UpdateRedeemButton(RedeemProButton, "Pro");
            UpdateRedeemButton(RedeemMaxButton, "MAX");
        }

        private void UpdateRedeemButton(Button button, string tier)
        {
            // The button is enabled only when the points cover the cost and an active MAX does not
            // block Pro. The label is chosen in this order: blocked, renew (for an active same
            // tier), cost, or not enough points. An active tier shows the renew label even when
            // the points are short, while the button stays disabled. Example: with 500 points, a
            // cost of 300 and no active tier, the button is enabled and shows 300.
            var cost = MembershipService.GetPointsCost(tier);
            var activeSameTier = _membership.IsTierActive(tier);
            var blockedProForMax = tier == "Pro" && _membership.IsTierActive("MAX");
            button.IsEnabled = !blockedProForMax && _membership.TotalPoints >= cost;
            button.Content = blockedProForMax ? "当前为更高档位" : activeSameTier ? "续期 30 天" : _membership.TotalPoints >= cost ? cost.ToString("N0") + " 点兑换" : "点数不足";
        }

        private async void CheckinButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled before the request so a second click cannot send another check-in. The
            // refresh below sets IsEnabled again from CanCheckin.
            CheckinButton.IsEnabled = false;
            CheckinButton.Content = "签到中...";
            var result = await MembershipService.Instance.CheckinAsync();
            if (!_isNavigatedAway)
            {
                if (result.Success)
                {
                    await ShowMessageAsync("签到成功", "每日签到奖励已到账。");
                }
                else
                {
                    await ShowMessageAsync("签到失败", result.Message);
                }
                // Runs after either outcome so the points and button state match the server.
                await RefreshMembershipAsync();
            }
        }

        private async void ChangeAvatarButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the four listed image extensions can be chosen. PickSingleFileAsync yields null
            // when the user cancels.
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".png");
            picker.FileTypeFilter.Add(".gif");
            var file = await picker.PickSingleFileAsync();
            if (file == null) return;

            ChangeAvatarButton.IsEnabled = false;
            ChangeAvatarButton.Content = "上传中...";

            var (success, url, msg) = await AuthService.Instance.UploadAvatarAsync(file);

            // The button is restored whatever the upload result, before any dialog opens.
            ChangeAvatarButton.IsEnabled = true;
            ChangeAvatarButton.Content = "更换头像";

            if (success)
            {
                // Rereads every account field from ServerConfig. The main page is asked to refresh
                // its own avatar only when it is the root frame's current content.
                LoadAccount();
                if (Window.Current.Content is Frame rootFrame && rootFrame.Content is MainPage mainPage)
                    mainPage.RefreshUserAvatar();
            }
            // Both outcomes show the message returned by the upload.
            await ShowMessageAsync(success ? "头像已更新" : "头像上传失败", msg);
        }

        private async void EditUsernameButton_Click(object sender, RoutedEventArgs e)
        {
            // Compatibility mode uses the inline editor instead of a ContentDialog.
            if (Uses14393Compatibility)
            {
                BeginInlineUsernameEdit();
                return;
            }

            // MaxLength matches the 80-character limit that SaveUsernameAsync enforces.
            var input = new TextBox
            {
                Text = ServerConfig.GetUsername(),
                PlaceholderText = "输入用户名",
                MaxLength = 80,
                MinWidth = 240
            };

            var dialog = new ContentDialog
            {
                Title = "修改用户名",
                Content = input,
                PrimaryButtonText = "保存",
                CloseButtonText = "取消"
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            // The text is trimmed and null becomes empty. Passing true makes both success and
            // failure appear as dialogs.
            await SaveUsernameAsync(input.Text?.Trim() ?? string.Empty, showDialogOnFailure: true);
        }

        private void BeginInlineUsernameEdit()
        {
            UsernameEditorTextBox.Text = ServerConfig.GetUsername();
            UsernameEditStatusTextBlock.Text = string.Empty;
            UsernameEditStatusTextBlock.Visibility = Visibility.Collapsed;
            UsernameEditorPanel.Visibility = Visibility.Visible;
            EditUsernameButton.Visibility = Visibility.Collapsed;
            // Focus moves to the box so the user can type or press Enter at once.
            UsernameEditorTextBox.Focus(FocusState.Programmatic);
        }

        private async void SaveUsernameButton_Click(object sender, RoutedEventArgs e)
        {
            await SaveInlineUsernameAsync();
        }

        private async void UsernameEditorTextBox_KeyDown(object sender, Windows.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // Enter saves only while Save is enabled, so no second save starts while one is
            // running. Setting Handled stops further processing of the key.
            if (e.Key == Windows.System.VirtualKey.Enter && SaveUsernameButton.IsEnabled)
            {
                e.Handled = true;
                await SaveInlineUsernameAsync();
            }
        }

        private void CancelUsernameButton_Click(object sender, RoutedEventArgs e)
        {
            EndInlineUsernameEdit();
        }

        private async Task SaveInlineUsernameAsync()
        {
            // Both buttons stay disabled for the whole save, which also blocks the Enter shortcut.
            SaveUsernameButton.IsEnabled = false;
            CancelUsernameButton.IsEnabled = false;

            var success = await SaveUsernameAsync(
                UsernameEditorTextBox.Text?.Trim() ?? string.Empty,
                showDialogOnFailure: false);

            if (_isNavigatedAway) return;

            if (success)
            {
                EndInlineUsernameEdit();
                return;
            }

            // On failure the editor stays open with the status text, and the buttons are usable
            // again.
            SaveUsernameButton.IsEnabled = true;
            CancelUsernameButton.IsEnabled = true;
        }

        private void EndInlineUsernameEdit()
        {
            UsernameEditorPanel.Visibility = Visibility.Collapsed;
            EditUsernameButton.Visibility = Visibility.Visible;
            // Buttons are re-enabled so the next edit session starts in a usable state.
            SaveUsernameButton.IsEnabled = true;
            CancelUsernameButton.IsEnabled = true;
        }

        private async Task<bool> SaveUsernameAsync(string username, bool showDialogOnFailure)
        {
            // Only the length is checked here; an empty name passes on to the comparison and the
            // server.
            if (username.Length > 80)
            {
                await ShowUsernameSaveFailureAsync("用户名不能超过 80 个字符。", showDialogOnFailure);
                return false;
            }

            // An unchanged name counts as success with no request. The comparison is ordinal, so a
            // change in letter case still counts as a change.
            if (string.Equals(username, ServerConfig.GetUsername(), StringComparison.Ordinal))
            {
                return true;
            }

            EditUsernameButton.IsEnabled = false;
            var result = await AuthService.Instance.UpdateUsernameAsync(username);
            EditUsernameButton.IsEnabled = true;
            if (_isNavigatedAway) return false;

            if (!result.Success)
            {
                await ShowUsernameSaveFailureAsync(result.Message, showDialogOnFailure);
                return false;
            }

            // The server's returned name, when present, wins over the typed one and is stored
            // locally before the labels are redrawn.
            var savedUsername = result.Username ?? username;
            ServerConfig.SetUsername(savedUsername);
            UsernameTextBlock.Text = string.IsNullOrWhiteSpace(savedUsername) ? "用户" : savedUsername;
            AvatarPreviewTextBlock.Text = string.IsNullOrWhiteSpace(savedUsername)
                ? "U"
                : savedUsername.Substring(0, 1).ToUpper();

            if (Window.Current.Content is Frame rootFrame && rootFrame.Content is MainPage mainPage)
            {
                mainPage.RefreshUserAvatar();
            }

            // The same flag chooses dialog mode. Inline saves just close the editor without a
            // success dialog.
            if (showDialogOnFailure)
            {
                await ShowMessageAsync("用户名已更新", "已同步到服务器。");
            }

            return true;
        }

        private async Task ShowUsernameSaveFailureAsync(string message, bool showDialog)
        {
            if (!showDialog)
            {
                // Inline failures appear under the editor, with a default text when the server
                // gave none.
                UsernameEditStatusTextBlock.Text = string.IsNullOrWhiteSpace(message)
                    ? "用户名更新失败。"
                    : message;
                UsernameEditStatusTextBlock.Visibility = Visibility.Visible;
                return;
            }

            await ShowMessageAsync("用户名更新失败", message);
        }

        private async void RedeemProButton_Click(object sender, RoutedEventArgs e)
        {
            await RedeemAsync("Pro");
        }

        private async void RedeemMaxButton_Click(object sender, RoutedEventArgs e)
        {
            await RedeemAsync("MAX");
        }

        private async Task RedeemAsync(string tier)
        {
            // The cost shown in the confirmation comes from the same GetPointsCost used for the
            // button labels.
            var cost = MembershipService.GetPointsCost(tier);
            var dialog = new ContentDialog
            {
                Title = "兑换 " + tier,
                Content = "将使用 " + cost.ToString("N0") + " 点数兑换 " + tier + " 会员 30 天。",
                PrimaryButtonText = "确认兑换",
                CloseButtonText = "取消"
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

            // Both redeem buttons are disabled for the request. They are re-evaluated only if the
            // later refresh gets a membership.
            RedeemProButton.IsEnabled = false;
            RedeemMaxButton.IsEnabled = false;
            var result = await MembershipService.Instance.RedeemAsync(tier);
            if (_isNavigatedAway) return;

            await ShowMessageAsync(result.Success ? "兑换成功" : "兑换失败",
                result.Success ? "会员状态已更新。" : result.Message);
            await RefreshMembershipAsync();
        }

        private void AutoLoginCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable; only true enables auto-login, so null and false both turn it
            // off.
            ServerConfig.SetAutoLoginEnabled(AutoLoginCheckBox.IsChecked == true);
        }

        private async void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            // The logout finishes before navigation. The login page opens in the root frame, and
            // nothing happens if the window content is not a Frame.
            await AuthService.Instance.LogoutAsync();
            (Window.Current.Content as Frame)?.Navigate(typeof(LoginPage));
        }

        private void DevicesButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses this page's own Frame, so the devices page is pushed onto the settings back
            // stack.
            Frame.Navigate(typeof(SettingsDevicesPage));
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }

        private static async Task ShowMessageAsync(string title, string content)
        {
            // A single close button; awaiting ShowAsync makes callers continue only after the
            // dialog is dismissed.
            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                CloseButtonText = "确定"
            };
            await dialog.ShowAsync();
        }
    }
}
