/*
 * Handles three chat page interactions: saving a chat image to a file the user picks, taking a
 * dropped file or bitmap as a message attachment, and using the local computer switch to bind or
 * clear a working directory. The save handler disables its button, fetches the image through
 * ChatService, asks for a destination and copies the stream. A stage string names the failing step
 * in the error dialog. The drop and switch handlers do nothing while _isSending or _isStreaming is
 * set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using EVNOVIO.Models;
using EVNOVIO.Services;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        private async void ImageDownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons whose Tag holds the image URL string are handled; anything else returns
            // before the button is changed.
            if (!(sender is Button button) || !(button.Tag is string imageUrl))
                return;

            // stage is updated before each step, so the error dialog names the step that threw.
            string stage = "下载图片";
            button.IsEnabled = false;
            button.Content = "正在准备...";

            try
            {
                // If GetGeneratedImageUrl recognises the URL, the generated-image call is used;
                // otherwise the URL is fetched as a search image.
                ImageDownloadResult result = GetGeneratedImageUrl(imageUrl) != null
                    ? await ChatService.Instance.GetGeneratedImageAsync(imageUrl, null, true)
                    : await ChatService.Instance.GetSearchImageAsync(imageUrl, null);
                if (result?.File == null)
                    throw new InvalidDataException("服务器没有返回图片数据。");

                // The extension serves as both the default extension and the only file type
                // choice.
                string extension = GetImageExtension(result.ContentType);
                stage = "打开保存位置";
                FileSavePicker picker = new FileSavePicker
                {
                    SuggestedStartLocation = PickerLocationId.PicturesLibrary,
                    SuggestedFileName = "LORLEVEL-image-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                    DefaultFileExtension = extension
                };
                picker.FileTypeChoices.Add("图片", new List<string> { extension });

                StorageFile saveFile = await picker.PickSaveFileAsync();
                // Cancelling returns without a dialog, and finally still restores the button.
                if (saveFile == null)
                    return; // 用户取消了保存对话框

                stage = "写入图片数据";
                using (IRandomAccessStreamWithContentType input = await result.File.OpenReadAsync())
                using (IRandomAccessStream output = await saveFile.OpenAsync(FileAccessMode.ReadWrite))
                {
                    // Truncating first matters when overwriting a larger existing file; without
                    // it, its trailing old bytes would remain.
                    output.Size = 0;
                    await RandomAccessStream.CopyAsync(input, output);
                    await output.FlushAsync();
                }
            }
            catch (Exception ex)
            {
                // 页面离开后不弹对话框。
                if (!_isNavigatedAway)
                {
                    ContentDialog dialog = new ContentDialog
                    {
                        Title = "图片保存失败",
                        Content = $"{stage}时发生错误: {ex.Message}",
                        CloseButtonText = "确定"
                    };
                    await dialog.ShowAsync();
                }
            }
            finally
            {
                // Runs after success, cancel and failure alike.
                button.IsEnabled = true;
                button.Content = "保存";
            }
        }

        private async void Grid_Drop(object sender, DragEventArgs e)
        {
            // The deferral keeps the drop open across the awaits, and finally completes it on
            // every path, including the early returns.
            DragOperationDeferral deferral = e.GetDeferral();
            try
            {
                if (_isSending || _isStreaming)
                    return;

                DataPackageView dataView = e.DataView;
                if (dataView.Contains(StandardDataFormats.StorageItems))
                {
                    StorageFile[] files = (await dataView.GetStorageItemsAsync()).OfType<StorageFile>().ToArray();

                    // Several files are rejected outright rather than importing only the first.
                    if (files.Length > 1)
                    {
                        await ShowAttachmentErrorAsync("目前每条消息支持一个附件，请每次拖入或粘贴一个文件。");
                        return;
                    }

                    // OfType drops folders, so a drop of only folders leaves single null and falls
                    // through to the bitmap check.
                    StorageFile single = files.FirstOrDefault();
                    if (single != null)
                    {
                        await ImportAttachmentAsync(single);
                        e.Handled = true;
                        return;
                    }
                }

                // Reached only when no file was imported.
                if (dataView.Contains(StandardDataFormats.Bitmap))
                {
                    await PasteBitmapFromClipboardAsync(dataView);
                    e.Handled = true;
                    return;
                }
            }
            catch
            {
                await ShowAttachmentErrorAsync("无法读取拖入的文件或图片，请重试。");
            }
            finally
            {
                deferral.Complete();
            }
        }

        private async Task<StorageFolder> TryGetChildFolderAsync(string folderName)
        {
            // A blank name returns null without touching storage.
            if (string.IsNullOrWhiteSpace(folderName))
                return null;

            try
            {
                StorageFolder attachmentFolder = await ApplicationData.Current.LocalCacheFolder.GetFolderAsync("ClipboardAttachments");
                return await attachmentFolder.GetFolderAsync(folderName);
            }
            catch
            {
                // A missing cache folder or child folder yields null, so callers test for null
                // instead of catching.
                return null;
            }
        }

        /// <summary>按本机开关的状态绑定或清除工作目录。</summary>
        private async Task ApplyLocalComputerToggleAsync()
        {
            try
            {
                if (_isSending || _isStreaming)
                {
                    // While busy, the switch is put back to match _workingDirectoryEnabled,
                    // undoing the user's flip.
                    SetLocalComputerToggle(_workingDirectoryEnabled);
                    return;
                }

                if (LocalComputerToggleSwitch.IsOn)
                {
                    // The remembered folder comes first, then the last saved one; the picker opens
                    // only when neither exists.
                    StorageFolder folder = _rememberedWorkingDirectoryFolder
                        ?? await LocalComputerService.Instance.TryGetLastWorkingDirectoryAsync();
                    if (folder == null)
                    {
                        // The switch is off while the picker is open, so cancelling leaves it off.
                        SetLocalComputerToggle(false);
                        folder = await LocalComputerService.Instance.PickWorkingDirectoryAsync();
                        if (folder == null)
                            return;
                        SetLocalComputerToggle(true);
                    }

                    // The remembered folder is used only once.
                    _rememberedWorkingDirectoryFolder = null;
                    // Read before ApplyWorkingDirectoryAsync runs, so the hint appears only when
                    // thinking mode was on beforehand.
                    bool thinkingWasEnabled = ServerConfig.GetThinkingModeEnabled();
                    await ApplyWorkingDirectoryAsync(folder);
                    if (thinkingWasEnabled)
                        ShowModeSwitchHint("文件操作需关闭深度思考，已自动切换");
                }
                else
                {
                    await ClearWorkingDirectoryAttachment();
                }
            }
            catch (NotSupportedException)
            {
                // NotSupportedException leaves the switch off; other errors restore it to the
                // bound state.
                SetLocalComputerToggle(false);
            }
            catch
            {
                SetLocalComputerToggle(_workingDirectoryEnabled);
            }
        }
    }
}
