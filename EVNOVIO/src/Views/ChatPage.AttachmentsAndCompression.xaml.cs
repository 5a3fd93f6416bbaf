/*
 * Manages the chat page's attachment and context-compression actions. A file id is resolved
 * through LocalComputerService into a row with a link that opens the file and a save-as button.
 * Pasted clipboard content becomes a pending attachment, and clearing it also deletes any share or
 * clipboard staging folder. Compression sends _messages to ContextCompressionService and, on
 * success, replaces, redraws and saves them. Most actions are guarded by the _isSending and
 * _isStreaming flags, and compression also by its own _isCompressingContext flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;
using Windows.Security.Credentials.UI;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Shapes;
using Windows.UI.Xaml.Documents;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Newtonsoft.Json;
using Windows.System;
using Windows.UI;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        /// <summary>
        /// Returns null when the id is blank, the page has been navigated away from, or the file
        /// can't be resolved, so callers must handle null. Otherwise returns a horizontal panel
        /// holding the open link and a save-as button.
        /// </summary>
        private async Task<FrameworkElement?> CreateClickableFileElementByIdAsync(string? fileId)
        {
            if (string.IsNullOrWhiteSpace(fileId) || _isNavigatedAway)
                return null;

            StorageFile? targetFile = null;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the XAML element
                // construction below needs.
                targetFile = await LocalComputerService.Instance.ResolveWorkingDirectoryFileAsync(_sessionId, fileId).ConfigureAwait(true);
            }
            catch
            {
                // A throwing lookup is treated the same as a missing file: the method returns null
                // rather than propagating the exception.
                targetFile = null;
            }

            if (targetFile is null)
                return null;

            var button = new Button
            {
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0)
            };

            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new Image
            {
                Source = new BitmapImage(new Uri(GetFileIconUri(targetFile.Name))),
                Width = 18,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center
            });

            var text = new TextBlock
            {
                Text = $"查看 {targetFile.Name}",
                FontSize = ChatFontSize,
                Foreground = GetThemeBrush("SystemControlHyperlinkTextBrush", Color.FromArgb(255, 0, 120, 215)),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            // Underline is applied only when the runtime exposes TextBlock.TextDecorations, so
            // systems without it show plain text instead of failing.
            if (ApiInformation.IsPropertyPresent("Windows.UI.Xaml.Controls.TextBlock", "TextDecorations"))
                text.TextDecorations = Windows.UI.Text.TextDecorations.Underline;

            panel.Children.Add(text);
            button.Content = panel;

            var capturedFile = targetFile;
            // The handler is async void, so any exception is caught here and shown as a hint
            // rather than escaping the event.
            button.Click += async (_, __) =>
            {
                try
                {
                    await LaunchSavedFileAsync(capturedFile).ConfigureAwait(true);
                }
                catch
                {
                    ShowRegenerationHint("无法打开该文件");
                }
            };

            ToolTipService.SetToolTip(button, $"用默认应用打开 {targetFile.Name}");

            // The save button carries the resolved StorageFile in Tag; SaveAsFile_ClickAsync
            // reads it from there.
            var saveButton = new Button
            {
                Content = "另存为",
                FontSize = 12,
                Height = 32,
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = targetFile
            };
            saveButton.Click += SaveAsFile_ClickAsync;
            ToolTipService.SetToolTip(saveButton, $"把 {targetFile.Name} 保存到其他位置");

            var result = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 2, 0, 0) };
            result.Children.Add(button);
            result.Children.Add(saveButton);
            return result;
        }

        /// <summary>
        /// Fields are reset first. Each folder is copied to a local and its field nulled before any
        /// await, so a second call during deletion sees null and won't delete the same folder
        /// again.
        /// </summary>
        private async Task ClearPendingAttachmentAsync()
        {
            _pendingAttachment = null;
            _pendingFile = null;
            AttachmentThumbnail.Source = null;
            AttachmentPreview.Visibility = Visibility.Collapsed;

            var sharedStagingFolder = _sharedFileStagingFolder;
            _sharedFileStagingFolder = null;
            var clipboardAttachmentFolder = _clipboardAttachmentFolder;
            _clipboardAttachmentFolder = null;

            if (sharedStagingFolder is not null)
            {
                // For shared files, the share service's pending reference is dropped before its
                // staging folder is deleted.
                ShareTargetService.Instance.ClearPendingReference();
                await ShareTargetService.Instance.DeleteStagingFolderAsync(sharedStagingFolder);
            }

            if (clipboardAttachmentFolder is not null)
                await DeleteClipboardAttachmentFolderAsync(clipboardAttachmentFolder);
        }

        /// <summary>
        /// Ignored while a reply is being sent or streamed. Pasted files take priority over
        /// bitmaps. If neither format yields content, or reading throws, the user sees an error
        /// message instead.
        /// </summary>
        private async void Attachment_Paste(object sender, TextControlPasteEventArgs e)
        {
            if (_isSending || _isStreaming)
                return;

            // Hiding the flyout is best-effort; a failure here must not stop the paste.
            try
            {
                AttachButton.Flyout?.Hide();
            }
            catch
            {
            }

            try
            {
                var clipboard = Clipboard.GetContent();
                if (clipboard.Contains(StandardDataFormats.StorageItems))
                {
                    var storageItems = await clipboard.GetStorageItemsAsync();
                    StorageFile? clipboardFile = null;
                    // Only the first StorageFile is imported; folders are skipped. If the
                    // clipboard holds only folders, control falls through to the bitmap check.
                    foreach (var item in storageItems)
                    {
                        clipboardFile = item as StorageFile;
                        if (clipboardFile is not null)
                            break;
                    }

                    if (clipboardFile is not null)
                    {
                        await ImportAttachmentAsync(clipboardFile);
                        return;
                    }
                }

                if (clipboard.Contains(StandardDataFormats.Bitmap))
                {
                    await PasteBitmapFromClipboardAsync(clipboard);
                    return;
                }

                await ShowAttachmentErrorAsync("剪贴板中没有可添加的文件或图片。");
            }
            catch
            {
                await ShowAttachmentErrorAsync("无法读取剪贴板中的附件，请重新复制后再试。");
            }
        }

        /// <summary>
        /// With a session, the service removes the working directory. Before a session exists, only
        /// the pending FutureAccessList token is revoked. The token field is cleared in both cases.
        /// </summary>
        private async Task ClearWorkingDirectoryAttachment()
        {
            _workingDirectoryEnabled = false;
            _workingDirectoryFolder = null;
            if (!string.IsNullOrEmpty(_sessionId))
            {
                LocalComputerService.Instance.RemoveWorkingDirectory(_sessionId);
            }
            else if (!string.IsNullOrEmpty(_pendingWorkingDirectoryToken))
            {
                try { Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList.Remove(_pendingWorkingDirectoryToken); } catch { }
            }
            _pendingWorkingDirectoryToken = null;
            SetLocalComputerToggle(false);
            WorkingDirectoryPreview.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Deletes permanently, bypassing the recycle bin. Failures are swallowed so cleanup never
        /// throws to its caller.
        /// </summary>
        private static async Task DeleteClipboardAttachmentFolderAsync(StorageFolder folder)
        {
            try
            {
                await folder.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each call makes a fresh subfolder under LocalCacheFolder\ClipboardAttachments. It is
        /// named by a GUID in "N" format (32 hex digits, no hyphens). FailIfExists makes a name
        /// collision throw rather than reuse another paste's folder.
        /// </summary>
        private static async Task<StorageFolder> CreateClipboardAttachmentFolderAsync()
        {
            var root = await ApplicationData.Current.LocalCacheFolder.CreateFolderAsync(
                "ClipboardAttachments",
                CreationCollisionOption.OpenIfExists);
            return await root.CreateFolderAsync(
                Guid.NewGuid().ToString("N"),
                CreationCollisionOption.FailIfExists);
        }

        private void CompressContextButton_Click(object sender, RoutedEventArgs e)
        {
            // Fire-and-forget: CompressContextAsync is async void and catches its own exceptions.
            CompressContextAsync();
        }

        private async void CompressContextAsync()
        {
            // Re-entrancy guard; a second click while compression runs does nothing.
            if (_isCompressingContext)
                return;

            try
            {
                // The checks run in order, and each one stops with its own hint. Early returns
                // still pass through the finally block, which re-evaluates the button state.
                if (_isStreaming || _isSending)
                {
                    ShowRegenerationHint("正在生成回复，请稍后再压缩上下文");
                    return;
                }

                if (!IsCustomApiConversation())
                {
                    ShowRegenerationHint("仅第三方 API 模型对话支持上下文压缩");
                    return;
                }

                var apiConfig = CustomApiConfig.GetByModelId(_selectedModel);
                if (apiConfig?.IsConfigured != true)
                {
                    ShowRegenerationHint("自定义 API 未配置，无法压缩上下文");
                    return;
                }

                if (!ContextCompressionService.CanCompress(_messages))
                {
                    ShowRegenerationHint("当前对话消息较少，无需压缩");
                    return;
                }

                try
                {
                    AttachButton.Flyout?.Hide();
                }
                catch
                {
                }

                // The flag and the disabled button stay set until the finally block, even if the
                // service call throws.
                _isCompressingContext = true;
                CompressContextButton.IsEnabled = false;
                ShowRegenerationHint("正在压缩上下文，请稍候…");

                // CancellationToken.None means compression can't be cancelled from here. It runs
                // until the service returns.
                var result = await ContextCompressionService.CompressAsync(apiConfig, _messages, CancellationToken.None);
                if (!result.Success)
                {
                    ShowRegenerationHint(result.Error ?? "上下文压缩失败，请稍后重试");
                    return;
                }

                // The compressed list replaces the conversation. It is redrawn before it is saved,
                // so a save failure lands in the catch block after the UI already shows the new
                // messages.
                _messages = result.Messages;
                DisplaySessionMessages(_messages);
                await SaveCurrentMessagesAsync();
                ShowRegenerationHint(
                    $"上下文已压缩：{result.CompressedMessageCount} 条早期消息已归纳为摘要"
                    + (result.UsedFallback ? "（本地摘要）" : ""));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"CompressContextAsync 失败: {ex.Message}");
                ShowRegenerationHint("上下文压缩失败，请稍后重试");
            }
            finally
            {
                _isCompressingContext = false;
                // Recomputed rather than set to true, so the button stays disabled if a reply
                // started or the conversation no longer uses a custom API.
                CompressContextButton.IsEnabled = !_isStreaming && !_isSending && IsCustomApiConversation();
            }
        }
    }
}
