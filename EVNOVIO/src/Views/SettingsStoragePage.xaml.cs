/*
 * Lets the user clear three kinds of locally cached data: cached images, cached text messages and
 * locally stored third-party model conversations. Each clear button follows the same path: a
 * confirmation dialog, then the button is disabled and relabelled, a singleton service deletes the
 * files, and the returned count is shown in a message. A finally block restores the button's state
 * and label. The two static helpers build the confirmation and message dialogs shared by all three
 * handlers.
 */
using System;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    public sealed partial class SettingsStoragePage : Page
    {
        public SettingsStoragePage()
        {
            this.InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The title is set on every navigation to this page, so it is also reapplied when the
            // user comes back to it.
            SettingsPageNavigation.SetTitle("缓存与存储");
        }

        private async void ClearImageCacheButton_Click(object sender, RoutedEventArgs e)
        {
            var result = await ConfirmAsync(
                "清除图片缓存",
                "将删除客户端缓存的联网搜索图片和生成图片。已保存到其他位置的下载图片不会受影响。",
                "清除");
            // Cancelling or dismissing the dialog without choosing the primary button returns
            // here, before anything is disabled or deleted.
            if (result != ContentDialogResult.Primary) return;

            // Disabling the button keeps a second click from starting another clear while this one
            // is still awaiting.
            ClearImageCacheButton.IsEnabled = false;
            ClearImageCacheButton.Content = "正在清除...";
            try
            {
                var deletedCount = await Services.ChatService.Instance.ClearGeneratedImageCacheAsync();
                await ShowMessageAsync("图片缓存已清除", $"已清除 {deletedCount} 个本地缓存文件。");
            }
            finally
            {
                // Running in finally restores the button even when the clear call or the message
                // dialog throws.
                ClearImageCacheButton.IsEnabled = true;
                ClearImageCacheButton.Content = "清除图片缓存";
            }
        }

        private async void ClearTextCacheButton_Click(object sender, RoutedEventArgs e)
        {
            var result = await ConfirmAsync(
                "清除文字消息缓存",
                "将删除本机缓存的历史对话消息，不会删除服务器上的对话。",
                "清除");
            if (result != ContentDialogResult.Primary) return;

            ClearTextCacheButton.IsEnabled = false;
            ClearTextCacheButton.Content = "正在清除...";
            try
            {
                var deletedCount = await Services.ChatService.Instance.ClearSessionMessagesCacheAsync();
                await ShowMessageAsync("文字消息缓存已清除", $"已清除 {deletedCount} 个本地缓存文件。");
            }
            finally
            {
                ClearTextCacheButton.IsEnabled = true;
                ClearTextCacheButton.Content = "清除文字消息缓存";
            }
        }

        private async void ClearCustomLocalChatCacheButton_Click(object sender, RoutedEventArgs e)
        {
            var result = await ConfirmAsync(
                "清除第三方模型对话缓存",
                "将删除本机保存的所有第三方模型对话。此操作不会访问 LORLEVEL 服务器。",
                "清除");
            if (result != ContentDialogResult.Primary) return;

            ClearCustomLocalChatCacheButton.IsEnabled = false;
            ClearCustomLocalChatCacheButton.Content = "正在清除...";
            try
            {
                var deletedCount = await Services.CustomLocalChatService.Instance.ClearAsync();
                // The session list is refreshed only when the window's root frame is currently
                // showing MainPage; otherwise this step is skipped.
                if (Window.Current.Content is Frame frame && frame.Content is MainPage mainPage)
                {
                    await mainPage.RefreshCustomLocalSessionsAsync();
                }
                // The count is reported only after the refresh, so the main page's list already
                // matches the cleared store.
                await ShowMessageAsync("第三方模型对话缓存已清除", $"已清除 {deletedCount} 个本地缓存文件。");
            }
            finally
            {
                ClearCustomLocalChatCacheButton.IsEnabled = true;
                ClearCustomLocalChatCacheButton.Content = "清除第三方模型对话缓存";
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when the frame has no back-stack entry.
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }

        private static async Task<ContentDialogResult> ConfirmAsync(string title, string content, string primary)
        {
            // Making the cancel button the default means pressing Enter backs out, so the
            // destructive action needs an explicit choice.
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

        private static async Task ShowMessageAsync(string title, string content)
        {
            // The dialog has only a close button, so its result is not returned.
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
