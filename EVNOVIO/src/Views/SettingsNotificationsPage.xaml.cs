/*
 * Shows six notification toggles: the constructor loads each one from ServerConfig, and each
 * checkbox's Changed handler writes the new value back straight away. Two toggles do more than
 * save. The unread-badge toggle asks the main page to redraw its reply indicators, and the
 * helper-error toggle also starts CommandBridgeService.SetAppLifetimeAsync(false) without awaiting
 * it.
 */
using EVNOVIO.Models;
using EVNOVIO.Services;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    public sealed partial class SettingsNotificationsPage : Page
    {
        public SettingsNotificationsPage()
        {
            // This must run before the IsChecked assignments below, because it creates the
            // checkbox fields they use.
            InitializeComponent();
            ReplyWindowsNotificationCheckBox.IsChecked = ServerConfig.GetReplyWindowsNotificationEnabled();
            ReplyUnreadBadgeCheckBox.IsChecked = ServerConfig.GetReplyUnreadBadgeEnabled();
            ImageDownloadNotificationCheckBox.IsChecked = ServerConfig.GetImageDownloadNotificationEnabled();
            ToolPermissionNotificationCheckBox.IsChecked = ServerConfig.GetToolPermissionNotificationEnabled();
            ToolFileNotificationCheckBox.IsChecked = ServerConfig.GetToolFileNotificationEnabled();
            HelperErrorNotificationCheckBox.IsChecked = ServerConfig.GetHelperErrorNotificationEnabled();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            SettingsPageNavigation.SetTitle("通知");
        }

        private void ReplyWindowsNotificationCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing it with true saves false for both
            // unchecked and indeterminate.
            ServerConfig.SetReplyWindowsNotificationEnabled(ReplyWindowsNotificationCheckBox.IsChecked == true);
        }

        private void ReplyUnreadBadgeCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            ServerConfig.SetReplyUnreadBadgeEnabled(ReplyUnreadBadgeCheckBox.IsChecked == true);
            // The refresh only happens when the window's root frame is currently showing a
            // MainPage. Otherwise the setting is still saved, but no indicator is redrawn here.
            if ((Window.Current.Content as Frame)?.Content is MainPage mainPage)
            {
                mainPage.RefreshReplyNotificationIndicators();
            }
        }

        private void ImageDownloadNotificationCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            ServerConfig.SetImageDownloadNotificationEnabled(ImageDownloadNotificationCheckBox.IsChecked == true);
        }

        private void ToolPermissionNotificationCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            ServerConfig.SetToolPermissionNotificationEnabled(ToolPermissionNotificationCheckBox.IsChecked == true);
        }

        private void ToolFileNotificationCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            ServerConfig.SetToolFileNotificationEnabled(ToolFileNotificationCheckBox.IsChecked == true);
        }

        private void HelperErrorNotificationCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            ServerConfig.SetHelperErrorNotificationEnabled(HelperErrorNotificationCheckBox.IsChecked == true);
            // The returned task is discarded, so the handler returns before the call finishes, and
            // any exception stays in that task.
            _ = CommandBridgeService.SetAppLifetimeAsync(false);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // With no earlier page in the back stack, the click does nothing.
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }
    }
}
