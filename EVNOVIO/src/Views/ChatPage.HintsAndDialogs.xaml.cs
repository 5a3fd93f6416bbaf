/*
 * Stages shared files as attachments, shows short mode-switch hints, and opens dialogs for
 * attachment errors, OCR results and voice input. A shared-file request becomes the page's pending
 * file and attachment metadata, which the preview routine then shows as either a decoded thumbnail
 * or a file-type icon. Both hint methods share a version counter, so a hint is hidden only if no
 * newer hint has replaced it. The OCR result dialog can put edited text into the input box and
 * start a send.
 */
using System;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using EVNOVIO.Services;
using EVNOVIO.Helpers;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage
    {
        /// <summary>
        /// A null request or file returns early and leaves any current pending attachment as it is.
        /// Otherwise the staging folder is recorded, the share service's pending reference is
        /// cleared, and the pending file and attachment are replaced before the preview is shown.
        /// </summary>
        private async Task ApplySharedFileRequestAsync(EVNOVIO.Services.SharedFileChatRequest request)
        {
            if (request?.File == null)
            {
                return;
            }

            _sharedFileStagingFolder = request.StagingFolder;
            ShareTargetService.Instance.ClearPendingReference();
            _pendingFile = request.File;
            // Type is "image" only when the content type starts with "image/", in any case; a null
            // content type gives "file". Size is read from the file's basic properties, so that
            // await can throw if the file cannot be read.
            _pendingAttachment = new EVNOVIO.Services.ChatAttachment
            {
                Type = request.File.ContentType != null && request.File.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "image" : "file",
                FileName = request.File.Name,
                OriginalName = request.File.Name,
                MimeType = request.File.ContentType,
                Size = (long)(await request.File.GetBasicPropertiesAsync()).Size
            };
            await ShowAttachmentPreviewAsync(request.File, _pendingAttachment.Type);
        }

        /// <summary>
        /// The preview is reset to the icon state first, so an earlier thumbnail never lingers. The
        /// thumbnail replaces the icon only after decoding succeeds.
        /// </summary>
        private async Task ShowAttachmentPreviewAsync(StorageFile file, string attachmentType)
        {
            AttachmentTypeText.Text = attachmentType == "image"
                ? "图片"
                : "文件";
            AttachmentNameText.Text = file.Name;

            AttachmentThumbnail.Source = null;
            AttachmentThumbnailBorder.Visibility = Visibility.Collapsed;
            AttachmentFileIconImage.Source = new BitmapImage(FileIconHelper.GetIconUri(file.Name));
            AttachmentFileIconImage.Visibility = Visibility.Visible;
            // The OCR button is shown only for images, and only when OCR is available.
            OcrAttachmentButton.Visibility = attachmentType == "image" && IsOcrAvailable
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (attachmentType == "image")
            {
                try
                {
                    // If opening or decoding fails, the icon stays visible and its source is
                    // swapped for a fixed png icon.
                    using (var stream = await file.OpenAsync(FileAccessMode.Read))
                    {
                        // DecodePixelWidth 限制解码尺寸，避免大图卡 UI 线程
                        var bitmap = new BitmapImage { DecodePixelWidth = 144 };
                        await bitmap.SetSourceAsync(stream);
                        AttachmentThumbnail.Source = bitmap;
                        AttachmentThumbnailBorder.Visibility = Visibility.Visible;
                        AttachmentFileIconImage.Visibility = Visibility.Collapsed;
                    }
                }
                catch
                {
                    AttachmentFileIconImage.Source = new BitmapImage(new Uri("ms-appx:///Assets/File%20icon/png.png"));
                }
            }

            AttachmentPreview.Visibility = Visibility.Visible;
        }

        private static async Task ShowAttachmentErrorAsync(string message)
        {
            var dialog = new ContentDialog
            {
                Title = "无法添加附件",
                Content = message,
                CloseButtonText = "确定"
            };
            await dialog.ShowAsync();
        }

        /// <summary>
        /// Each call increments _modeSwitchHintVersion and keeps a copy. After 3.5 seconds the hint
        /// is hidden only if no later call has changed the counter. Example: a hint at 0 s gets
        /// version 1 and a second hint at 2 s gets version 2. At 3.5 s, version 1 no longer
        /// matches, so the second hint stays visible until 5.5 s.
        /// </summary>
        private async void ShowModeSwitchHint(string message)
        {
            ModeSwitchHintText.Text = message;
            ModeSwitchHint.Visibility = Visibility.Visible;
            // Unlike the variant without notification, this one also passes the message to the
            // reply notification service.
            ReplyNotificationService.NotifyToolModeSwitch(message);

            var version = ++_modeSwitchHintVersion;
            await Task.Delay(3500);
            if (version == _modeSwitchHintVersion)
            {
                ModeSwitchHint.Visibility = Visibility.Collapsed;
            }
        }

        private static async Task ShowOcrMessageAsync(string message)
        {
            var dialog = new ContentDialog
            {
                Title = "图片文字识别",
                Content = message,
                CloseButtonText = "确定"
            };
            await dialog.ShowAsync();
        }

        /// <summary>
        /// The text box is editable, so the copy button and the primary action both read its
        /// current text, not the original recognizedText.
        /// </summary>
        private async Task ShowOcrResultDialogAsync(string recognizedText)
        {
            var resultTextBox = new TextBox
            {
                Text = recognizedText,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 180,
                MaxHeight = 420
            };
            ScrollViewer.SetVerticalScrollBarVisibility(resultTextBox, ScrollBarVisibility.Auto);

            var copyButton = new Button
            {
                Content = "复制",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0)
            };
            copyButton.Click += (_, _) => ClipboardHelper.SetText(resultTextBox.Text ?? string.Empty);

            var content = new StackPanel();
            content.Children.Add(resultTextBox);
            content.Children.Add(copyButton);

            var dialog = new ContentDialog
            {
                Title = "图片文字识别",
                Content = content,
                PrimaryButtonText = "发送给 LORLEVEL",
                CloseButtonText = "关闭"
            };
            var dialogResult = await dialog.ShowAsync();
            if (dialogResult == ContentDialogResult.Primary)
            {
                // Whitespace-only text sends nothing. Other text goes into the input box, on a new
                // line after any existing text with that text's trailing whitespace removed, and
                // then the send starts.
                var sentText = (resultTextBox.Text ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(sentText))
                {
                    InputTextBox.Text = string.IsNullOrWhiteSpace(InputTextBox.Text)
                        ? sentText
                        : $"{InputTextBox.Text.TrimEnd()}\n{sentText}";
                    SendMessageAsync();
                }
            }
        }

        /// <summary>
        /// Uses the same version-guarded timing and shared counter as ShowModeSwitchHint, but sends
        /// no notification.
        /// </summary>
        private async void ShowModeSwitchHintWithoutNotification(string message)
        {
            ModeSwitchHintText.Text = message;
            ModeSwitchHint.Visibility = Visibility.Visible;

            var version = ++_modeSwitchHintVersion;
            await Task.Delay(3500);
            if (version == _modeSwitchHintVersion)
            {
                ModeSwitchHint.Visibility = Visibility.Collapsed;
            }
        }

        private static async Task ShowVoiceInputUnavailableDialogAsync(string message)
        {
            var dialog = new ContentDialog
            {
                Title = "语音输入",
                Content = $"{message}\n\n请在 Windows 设置 - 隐私 - 语音中打开在线语音识别。",
                PrimaryButtonText = "打开设置",
                CloseButtonText = "确定"
            };

            var dialogResult = await dialog.ShowAsync();
            if (dialogResult == ContentDialogResult.Primary)
            {
                // The primary button opens the Windows speech privacy settings page through the
                // ms-settings URI.
                await global::Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-speech"));
            }
        }
    }
}
