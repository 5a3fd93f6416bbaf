// Kept out of the build (EVNOVIO.csproj): members of ChatPage.MessageActions.xaml.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using EVNOVIO.Models;
using EVNOVIO.Services;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        private async void GeneratedImageSaveButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not string imageUrl)
            {
                return;
            }

            try
            {
                // The cached copy is downloaded before the picker opens. If the download fails, no
                // picker is shown.
                string localPath = await EVNOVIO.Services.ServerClient.Instance.DownloadGeneratedImageToCacheAsync(imageUrl);
                var pathPicker = new Windows.Storage.Pickers.FileSavePicker
                {
                    SuggestedFileName = Path.GetFileNameWithoutExtension(Path.GetFileName(imageUrl))
                };
                pathPicker.FileTypeChoices.Add("PNG 图片", new List<string> { ".png" });
                pathPicker.FileTypeChoices.Add("JPEG 图片", new List<string> { ".jpg", ".jpeg" });
                pathPicker.FileTypeChoices.Add("GIF 图片", new List<string> { ".gif" });
                pathPicker.FileTypeChoices.Add("WebP 图片", new List<string> { ".webp" });
                pathPicker.FileTypeChoices.Add("BMP 图片", new List<string> { ".bmp" });
                StorageFile destination = await pathPicker.PickSaveFileAsync();
                // A cancelled picker ends the save quietly, with no copy and no upload.
                if (destination == null)
                {
                    return;
                }

                var source = await StorageFile.GetFileFromPathAsync(localPath);
                await source.CopyAndReplaceAsync(destination);
                // After the local copy, the file is uploaded into the per-client Generated folder
                // for syncing. If the upload fails, the local copy stays and the failure dialog is
                // shown.
                await EVNOVIO.Services.ServerClient.Instance.UploadLocalFileAsync(
                    destination.Path,
                    destination.Name,
                    EVNOVIO.Services.AutoSyncFolder.Images,
                    EVNOVIO.Services.AutoSyncSpecialType.Image,
                    $"EVNOVIO/{EVNOVIO.Models.ServerConfig.ClientUid}/Generated");

                // The page may have been unloaded during the awaits, and then there is no root to
                // show the dialog on.
                if (Content == null)
                {
                    return;
                }

                var dialog = new ContentDialog
                {
                    Title = "保存成功",
                    Content = $"图片已保存并同步到：{destination.Path}",
                    CloseButtonText = "确定",
                    XamlRoot = Content.XamlRoot
                };
                await SafeShowDialogAsync(dialog);
            }
            catch (Exception ex)
            {
                if (Content == null)
                {
                    return;
                }

                var dialog = new ContentDialog
                {
                    Title = "保存失败",
                    Content = $"保存图片失败：{ex.Message}",
                    CloseButtonText = "关闭",
                    XamlRoot = Content.XamlRoot
                };
                await SafeShowDialogAsync(dialog);
            }
        }

        private async void RegenerateMessage_Click(object sender, RoutedEventArgs e)
        {
            if (_isStreaming || _isSending)
            {
                return;
            }

            if (SelectedConversationId == null)
            {
                await ShowMessageDeleteErrorAsync("请选择一个真实会话后再重新生成。");
                return;
            }

            var context = (sender as MenuFlyoutItem)?.Tag as MessageActionContext;
            // Messages without a Timestamp have no server identity, so they cannot be deleted or
            // regenerated.
            if (context?.Message?.Timestamp == null)
            {
                return;
            }

            try
            {
                int index = _messages.IndexOf(context.Message);
                if (index < 0)
                {
                    return;
                }

                // The user message to resend is found before anything is deleted on the server. A
                // missing request therefore leaves the conversation unchanged.
                var resendRequest = GetResendRequest(index);
                if (resendRequest == null)
                {
                    await ShowMessageDeleteErrorAsync("找不到可重新生成的用户消息。");
                    return;
                }

                _isSending = true;
                // The server rejects deletes except for the last message, and a false result is
                // shown to the user as that rule.
                bool deleted = await ServerClient.Instance.DeleteMessageAsync(SelectedConversationId.Value, context.Message.Timestamp.Value);
                if (!deleted)
                {
                    _isSending = false;
                    await ShowMessageDeleteErrorAsync("只能重新生成当前会话的最后一条 AI 回复。");
                    return;
                }

                // Everything after the user message is dropped locally, including the old reply,
                // so the new stream appends rather than replaces.
                _messages.RemoveRange(resendRequest.UserIndex + 1, _messages.Count - resendRequest.UserIndex - 1);
                // Feedback is keyed by message instance, so the removed reply's rating is dropped
                // with it.
                _messageFeedback.Remove(context.Message);
                DisplaySessionMessages(_messages);
                _ = LoadSessionsAsync();
                // The token source is published in _currentCts before streaming starts, so a stop
                // action can cancel this run.
                var cts = new CancellationTokenSource();
                _currentCts = cts;
                await SendMessageWithStreamAsync(resendRequest.Content, resendRequest.QuotedContent, replaceExistingAssistantMessage: false, cts: cts);
            }
            catch (Exception ex)
            {
                _isSending = false;
                await ShowMessageDeleteErrorAsync($"重新生成失败：{ex.Message}");
            }
        }

        /// <summary>
        /// This is async void because it is started from event handlers. Every exception must be
        /// caught here, or it would reach the dispatcher unhandled.
        /// </summary>
        private async void LoadGeneratedImageAsync(GeneratedImagePreviewContext context)
        {
            try
            {
                // The button is disabled while the download runs, so repeated clicks cannot start
                // parallel downloads into the same Image. It is re-enabled in finally whatever the
                // outcome.
                context.PreviewButton.IsEnabled = false;
                context.LoadingRing.IsActive = true;
                context.LoadingPanel.Visibility = Visibility.Visible;

                // Server and external images are fetched through different cache downloads. The
                // flag chosen at creation decides which one is used.
                string path = context.IsExternalImage
                    ? await ServerClient.Instance.DownloadExternalImageToCacheAsync(context.ImageUrl)
                    : await ServerClient.Instance.DownloadChatImageToCacheAsync(context.ImageUrl);
                var file = await StorageFile.GetFileFromPathAsync(path);
                using var stream = await file.OpenReadAsync();
                var bitmap = new Windows.UI.Xaml.Media.Imaging.BitmapImage();
                await bitmap.SetSourceAsync(stream);

                context.Image.Source = bitmap;
                context.Image.Visibility = Visibility.Visible;
                context.LoadingPanel.Visibility = Visibility.Collapsed;
                context.LoadingRing.IsActive = false;
                // The image adds height after the layout is done. Auto-scroll is turned back on so
                // the view follows the new bottom.
                AutoScroll = true;
                ScrollToBottom();
            }
            catch (Exception ex)
            {
                context.LoadingRing.IsActive = false;
                context.LoadingText.Text = ex.Message;
                var warning = new TextBlock
                {
                    Text = $"图片加载失败：{ex.Message}",
                    FontSize = ChatFontSize,
                    Foreground = GetThemeBrush("SystemControlForegroundBaseMediumHighBrush", Colors.Gray),
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                // The loading panel is replaced by a selectable warning at the top of the
                // container. The preview button stays, so the user can retry. Each failure inserts
                // one more warning, and later attempts find no parent for the removed panel.
                var parent = context.LoadingPanel.Parent as StackPanel;
                parent?.Children.Remove(context.LoadingPanel);
                parent?.Children.Insert(0, warning);
            }
            finally
            {
                context.PreviewButton.IsEnabled = true;
            }
        }
    }
}
