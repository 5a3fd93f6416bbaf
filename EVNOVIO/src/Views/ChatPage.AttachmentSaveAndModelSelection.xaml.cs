/*
 * Handles four ChatPage actions: saving a message attachment to a location the user picks,
 * changing the selected model from the flyout, running OCR on a pending image attachment, and
 * opening the working directory folder. Saving resolves the attachment either to a file in the
 * session's working directory or to a server download cached for the copy, writes it to a file
 * chosen with FileSavePicker, then deletes the cached download. Model selection may first require
 * a research settings dialog, and it resets the conversation when moving between custom API models
 * and other models. The handlers read shared page state such as _sessionId, _isNavigatedAway,
 * _isStreaming and _isSending, and return early when that state rules the action out.
 */
using EVNOVIO.Models;
using EVNOVIO.Services;
using EVNOVIO.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        private async void SaveAttachmentAs_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The clicked button carries its ChatAttachment in Tag.
            var attachment = (button?.Tag as ChatAttachment);
            if (button == null || attachment == null) return;

            // Name fallback order is OriginalName unless blank, then FileName, then FileId, then
            // fixed text; for example, OriginalName "  " with FileName "a.pdf" yields "a.pdf".
            var fileName = string.IsNullOrWhiteSpace(attachment.OriginalName)
                ? attachment.FileName ?? attachment.FileId ?? "附件"
                : attachment.OriginalName;

            // stage is advanced as each step begins, so the error dialog can say which step
            // failed.
            var stage = "读取附件";
            // The download is tracked apart from sourceFile so that finally deletes only the
            // cached copy and never a working-directory file.
            StorageFile? downloadedTemporaryFile = null;
            StorageFile? sourceFile = null;

            try
            {
                button.IsEnabled = false;
                button.Content = "正在准备...";

                var localPath = attachment.FilePath?.Trim();
                // A non-empty path that is not an http(s) URL and does not start with "/" is read
                // from this session's working directory; any other path, including an empty one,
                // goes through the server.
                if (!string.IsNullOrEmpty(localPath) &&
                    !localPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !localPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                    !localPath.StartsWith("/", StringComparison.Ordinal))
                {
                    stage = "读取本机文件";
                    sourceFile = await LocalComputerService.Instance.ResolveWorkingDirectoryFileAsync(
                        _sessionId ?? string.Empty, localPath);

                    if (sourceFile == null)
                    {
                        // Dialogs are skipped once the page has been navigated away from, here and
                        // in the other branches.
                        if (!_isNavigatedAway)
                        {
                            var notFoundDialog = new ContentDialog
                            {
                                Title = "无法找到本机文件",
                                Content = "该文件已不在工作目录中，可能已被移动或删除。",
                                CloseButtonText = "确定"
                            };
                            await notFoundDialog.ShowAsync();
                        }
                        return;
                    }
                }
                else
                {
                    var remoteUrl = ChatService.Instance.ResolveAttachmentUrl(attachment);
                    if (string.IsNullOrEmpty(remoteUrl))
                    {
                        if (!_isNavigatedAway)
                        {
                            var missingDialog = new ContentDialog
                            {
                                Title = "附件已过期",
                                Content = "该附件仅保留数天，已无法从服务器下载。",
                                CloseButtonText = "确定"
                            };
                            await missingDialog.ShowAsync();
                        }
                        return;
                    }

                    stage = "下载附件";
                    var progress = new Progress<int>(p =>
                    {
                        // A negative progress value shows a generic downloading label instead of a
                        // percentage.
                        button.Content = p >= 0 ? $"{p}%" : "下载中...";
                    });

                    downloadedTemporaryFile =
                        await ChatService.Instance.DownloadFileToCacheAsync(
                            remoteUrl, fileName, progress);

                    sourceFile = downloadedTemporaryFile;
                }

                // Checked after the awaits so that no picker opens for a page that is gone;
                // finally still deletes the download.
                if (_isNavigatedAway) return;

                button.Content = "选择位置...";

                // The picker offers only the attachment's own extension and suggests the name
                // without it.
                var extension = GetFileSaveExtension(fileName);
                var suggestedName = GetFileBaseName(fileName);
                var picker = new FileSavePicker
                {
                    SuggestedStartLocation = PickerLocationId.Downloads,
                    SuggestedFileName = suggestedName
                };
                picker.FileTypeChoices.Add("文件", new List<string> { extension });

                var destinationFile = await picker.PickSaveFileAsync();
                // Null means the user cancelled; returning silently still lets finally restore the
                // button.
                if (destinationFile == null) return;

                stage = "写入文件数据";
                button.Content = "正在保存...";

                using var source = await sourceFile.OpenStreamForReadAsync();
                using var destination = await destinationFile.OpenStreamForWriteAsync();
                // Truncating first keeps a shorter source from leaving old trailing bytes in an
                // existing destination.
                destination.SetLength(0);
                await source.CopyToAsync(destination);
                await destination.FlushAsync();
            }
            catch (Exception ex)
            {
                if (!_isNavigatedAway)
                {
                    var errorDialog = new ContentDialog
                    {
                        Title = "另存为失败",
                        Content = $"{stage}时发生错误: {ex.Message}",
                        CloseButtonText = "确定"
                    };
                    await errorDialog.ShowAsync();
                }
            }
            finally
            {
                if (downloadedTemporaryFile != null)
                {
                    try
                    {
                        // Delete failures are swallowed so that cleanup cannot replace the outcome
                        // or skip the button reset below.
                        await downloadedTemporaryFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    }
                    catch { }
                }

                // Runs on every exit, including the early returns, so the button is never left
                // disabled.
                button.IsEnabled = true;
                button.Content = "另存为";
            }
        }

        private async void OnModelFlyoutSelected(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = sender as FrameworkElement;
                if (button == null) return;

                // The model id comes from Tag, and a non-string Tag is converted with ToString.
                var modelId = (button.Tag as string) ?? button.Tag?.ToString();

                // A custom local chat accepts only custom model ids; any other selection is
                // ignored.
                if (_isCustomLocalChat && !CustomApiConfig.IsCustomModelId(modelId)) return;

                if (PromptPolicy.IsResearch(modelId))
                {
                    // A research model is selected only after its settings are confirmed, and
                    // never while a message is sending or streaming or while the dialog is already
                    // open.
                    if (_isStreaming || _isSending || _researchDialogOpen) return;
                    try { ModelSelectorButton.Flyout.Hide(); } catch { }

                    var account = FileLibraryService.AccountContext;
                    // Account and session are captured before the dialog so that the check after
                    // it can drop the result if either changed in the meantime.
                    var sessionId = _sessionId;
                    _researchDialogOpen = true;
                    try
                    {
                        var options = await ResearchSettingsDialog.ShowAsync(
                            account == _researchAccount ? _researchOptions : null,
                            account);
                        // Cancelling, leaving the page, starting to send, or an account or session
                        // change abandons the selection and keeps the earlier options.
                        if (options == null || _isNavigatedAway || _isStreaming || _isSending ||
                            account != FileLibraryService.AccountContext || sessionId != _sessionId)
                        {
                            return;
                        }

                        _researchOptions = options.Snapshot();
                        _researchAccount = account;
                        DiagnosticLog.Write("research", "configuration_confirmed", options.AgentModels.Length, options.MaxRounds);
                    }
                    finally
                    {
                        _researchDialogOpen = false;
                    }
                }

                // Moving between a custom API model and any other model clears the session,
                // messages, quote and panel, and turns internet search back on, so the new model
                // starts a fresh conversation.
                if (CustomApiConfig.IsCustomModelId(modelId) != IsCustomApiConversation())
                {
                    _sessionId = null;
                    _sessionKind = null;
                    _isTemporaryChat = false;
                    _isCustomLocalChat = false;
                    _messages.Clear();
                    MessagePanel.Children.Clear();
                    ClearQuotedMessage();
                    SetInternetSearchToggle(true);
                }

                // Menu items supply their own text; other elements fall back to a display-name
                // lookup.
                var modelName = (button as MenuFlyoutItem)?.Text ?? GetModelDisplayName(modelId);
                SetSelectedModel(modelId!, modelName);
                try { ModelSelectorButton.Flyout.Hide(); } catch { }
            }
            catch { }
        }

        private async void OcrAttachmentButton_Click(object? sender, RoutedEventArgs e)
        {
            // OCR runs only when it is available, the page is idle, and the pending attachment is
            // an image with a file.
            if (!IsOcrAvailable || _isSending || _isStreaming ||
                _pendingFile == null || _pendingAttachment?.Type != "image")
            {
                return;
            }

            OcrAttachmentButton.IsEnabled = false;
            try
            {
                string recognized;
                try
                {
                    // Errors from showing the result dialog are caught below too, so they also
                    // produce a message.
                    recognized = await RecognizeImageTextAsync(_pendingFile);
                    await ShowOcrResultDialogAsync(recognized);
                }
                catch (InvalidOperationException ex)
                {
                    // InvalidOperationException messages are shown as they are; every other
                    // exception gets a generic message.
                    await ShowOcrMessageAsync(ex.Message);
                    return;
                }
                catch (Exception)
                {
                    await ShowOcrMessageAsync("无法识别这张图片中的文字。");
                    return;
                }
            }
            finally
            {
                // The button is re-enabled on every path, including the returns from the catch
                // blocks.
                OcrAttachmentButton.IsEnabled = true;
            }
        }

        private async void GoToCxWorkbenchButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing happens when no working directory folder is set, and launch failures are
                // ignored.
                if (_workingDirectoryFolder != null)
                    await Windows.System.Launcher.LaunchFolderAsync(_workingDirectoryFolder);
            }
            catch { }
        }
    }
}
