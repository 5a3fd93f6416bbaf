/*
 * Imports files and clipboard bitmaps as the single pending chat attachment. Both import paths
 * share one reentrancy flag, ask before replacing an existing attachment, and copy the content
 * into a folder from CreateClipboardAttachmentFolderAsync. Each path enforces a 20 MB limit and
 * then passes the copied file to SetClipboardAttachmentAsync. On any failure, the folder they
 * created is deleted and the original exception is rethrown.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using EVNOVIO.Services;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        private async Task SetClipboardAttachmentAsync(StorageFile file, StorageFolder folder)
        {
            // The previous attachment is cleared before the new fields are assigned, so its state
            // cannot be mixed with the new file's.
            await ClearPendingAttachmentAsync();

            // A MIME type such as "image/png" gives "image", while "application/pdf" or a null
            // type gives "file".
            string type = file.ContentType != null && file.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                ? "image" : "file";

            // The folder is stored next to the file so later cleanup of the attachment can find
            // it.
            _clipboardAttachmentFolder = folder;
            _pendingAttachment = new ChatAttachment
            {
                Type = type,
                FileName = file.Name,
                OriginalName = file.Name,
                MimeType = file.ContentType,
                Size = (long)(await file.GetBasicPropertiesAsync()).Size
            };
            _pendingFile = file;

            await ShowAttachmentPreviewAsync(file, type);
        }

        private async Task PasteBitmapFromClipboardAsync(DataPackageView clipboardContent)
        {
            // This skips a second import that starts while the dialog or encoding of the first is
            // still awaiting.
            if (_importingAttachment)
                return;

            StorageFile? attachmentFile;
            StorageFolder? clipboardAttachmentFolder = null;

            _importingAttachment = true;
            try
            {
                if (_pendingAttachment != null)
                {
                    var confirm = new ContentDialog
                    {
                        Title = "替换附件？",
                        Content = "当前消息已有附件。是否替换为新文件或图片？",
                        PrimaryButtonText = "替换",
                        CloseButtonText = "取消"
                    };
                    // Cancelling returns before any folder exists; the finally block still clears
                    // the flag.
                    if (await confirm.ShowAsync() != ContentDialogResult.Primary)
                        return;
                }

                clipboardAttachmentFolder = await CreateClipboardAttachmentFolderAsync();

                // The folder has only just been obtained, so FailIfExists turns an unexpected name
                // clash into an exception instead of reusing or renaming the file.
                attachmentFile = await clipboardAttachmentFolder.CreateFileAsync("ClipboardImage.png", CreationCollisionOption.FailIfExists);
                var streamRef = await clipboardContent.GetBitmapAsync();
                using (IRandomAccessStreamWithContentType stream = await streamRef.OpenReadAsync())
                using (IRandomAccessStream output = await attachmentFile.OpenAsync(FileAccessMode.ReadWrite))
                {
                    // This checks the encoded clipboard stream size before any decoding work
                    // starts.
                    if (stream.Size > 20UL * 1024 * 1024)
                        throw new InvalidOperationException("Clipboard image exceeds 20 MB");

                    var decoder = await BitmapDecoder.CreateAsync(stream);
                    // Guard against decompression bombs: a tiny PNG/BMP can expand to gigabytes in a
                    // SoftwareBitmap. Reject oversized pixel buffers before materializing one.
                    const ulong maxClipboardImagePixels = 24UL * 1024 * 1024;
                    // The cap is 24 × 1024 × 1024 = 25,165,824 pixels, so 5000×5000 (25,000,000)
                    // passes and 6000×4200 (25,200,000) is rejected. A zero width or height is
                    // also rejected. The width is cast to ulong first so the product cannot
                    // overflow uint.
                    if (decoder.PixelWidth == 0 || decoder.PixelHeight == 0 ||
                        (ulong)decoder.PixelWidth * decoder.PixelHeight > maxClipboardImagePixels)
                        throw new InvalidOperationException("Clipboard image dimensions are too large");
                    using (SoftwareBitmap softwareBitmap = await decoder.GetSoftwareBitmapAsync())
                    {
                        // Re-encoding to PNG gives a file whose content matches its .png name,
                        // whatever bitmap format the clipboard supplied.
                        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
                        encoder.SetSoftwareBitmap(softwareBitmap);
                        await encoder.FlushAsync();
                    }
                }

                var props = await attachmentFile.GetBasicPropertiesAsync();
                // The re-encoded PNG can be larger than the source stream, so the limit is checked
                // again on the written file.
                if (props.Size > 20UL * 1024 * 1024)
                    throw new InvalidOperationException("Clipboard image exceeds 20 MB");

                await SetClipboardAttachmentAsync(attachmentFile, clipboardAttachmentFolder);
            }
            catch (Exception ex)
            {
                // The folder is null if the failure came before it was created, and then there is
                // nothing to remove.
                if (clipboardAttachmentFolder != null)
                    await DeleteClipboardAttachmentFolderAsync(clipboardAttachmentFolder);
                // ExceptionDispatchInfo rethrows the original exception with its original stack
                // trace after the asynchronous cleanup.
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
            finally
            {
                _importingAttachment = false;
            }
        }

        private async Task ImportAttachmentAsync(StorageFile sourceFile)
        {
            if (_importingAttachment)
                return;

            StorageFolder? clipboardAttachmentFolder = null;

            _importingAttachment = true;
            try
            {
                if (_pendingAttachment != null)
                {
                    var confirm = new ContentDialog
                    {
                        Title = "替换附件？",
                        Content = "当前消息已有附件。是否替换为新文件或图片？",
                        PrimaryButtonText = "替换",
                        CloseButtonText = "取消"
                    };
                    if (await confirm.ShowAsync() != ContentDialogResult.Primary)
                        return;
                }

                var basicProperties = await sourceFile.GetBasicPropertiesAsync();
                // The size is checked on the source before anything is copied, so an oversized
                // file never creates a folder.
                if (basicProperties.Size > 20UL * 1024 * 1024)
                    throw new InvalidOperationException("Attachment exceeds 20 MB");

                clipboardAttachmentFolder = await CreateClipboardAttachmentFolderAsync();

                // The copy keeps the source file's name. The local copy, rather than the user's
                // original file, becomes the pending file.
                var attachmentFile = await sourceFile.CopyAsync(clipboardAttachmentFolder, sourceFile.Name, NameCollisionOption.FailIfExists);

                await SetClipboardAttachmentAsync(attachmentFile, clipboardAttachmentFolder);
            }
            catch (Exception ex)
            {
                if (clipboardAttachmentFolder != null)
                    await DeleteClipboardAttachmentFolderAsync(clipboardAttachmentFolder);
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
            finally
            {
                _importingAttachment = false;
            }
        }
    }
}
