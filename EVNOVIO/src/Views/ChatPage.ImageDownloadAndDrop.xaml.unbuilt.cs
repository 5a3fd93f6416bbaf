// Kept out of the build (EVNOVIO.csproj): members of ChatPage.ImageDownloadAndDrop.xaml.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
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
        private async void Grid_Paste(object sender, TextControlPasteEventArgs e)
        {
            if (_isSending || _isStreaming)
                return;

            try
            {
                DataPackageView dataView = Clipboard.GetContent();
                if (dataView.Contains(StandardDataFormats.StorageItems))
                {
                    StorageFile[] files;
                    try
                    {
                        // A failure to read the storage items is not fatal here; with an empty
                        // array the paste can still fall back to a bitmap.
                        files = (await dataView.GetStorageItemsAsync()).OfType<StorageFile>().ToArray();
                    }
                    catch
                    {
                        files = Array.Empty<StorageFile>();
                    }

                    if (files.Length > 1)
                    {
                        await ShowClipboardAttachmentErrorAsync("目前每条消息支持一个附件，请每次拖入或粘贴一个文件。");
                        return;
                    }

                    StorageFile single = files.FirstOrDefault();
                    if (single != null)
                    {
                        await SetClipboardFileAttachmentAsync(single);
                        e.Handled = true;
                        return;
                    }
                }

                // A file takes precedence over a bitmap when both formats are present.
                if (dataView.Contains(StandardDataFormats.Bitmap))
                {
                    await SetClipboardBitmapAttachmentAsync(dataView);
                    e.Handled = true;
                    return;
                }
            }
            catch
            {
                await ShowClipboardAttachmentErrorAsync("无法读取剪贴板附件，请重试。");
            }
        }
    }
}
