/*
 * Drives three chat-page tasks: loading a downloaded image into a preview slot, reading a
 * session's saved artifact paths from a JSON file in the local cache, and handling a paste into
 * the attachment input. The preview method moves a context's controls between loading, shown,
 * cannot-preview and retry states. Artifact loading returns paths grouped by message content
 * alongside paths with no content, and turns any failure into empty collections. The paste handler
 * runs only while `_isSending` and `_isStreaming` are both false, and `LoadSoftwareBitmapAsync`
 * decodes a file to a BGRA8 bitmap no larger than `OcrEngine.MaxImageDimension` on either side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNOVIO.Views
{
    /// <summary>
    /// 聊天页面 - UI 层
    /// </summary>
    public sealed partial class ChatPage
    {
        #region 图片预览

        /// <summary>
        /// Being async void, this method catches its own errors in two layers. The outer catch
        /// covers a failed download: it hides the loading panel and shows a retry button whose
        /// label depends on `IsExternalImage`. The inner catch covers a file that downloaded but
        /// would not decode: the panel stays up with a message that the image can still be saved.
        /// </summary>
        private async void LoadGeneratedImagePreviewAsync(GeneratedImagePreviewContext context)
        {
            try
            {
                context.PreviewButton.Visibility = Visibility.Collapsed;
                context.LoadingPanel.Visibility = Visibility.Visible;
                context.LoadingRing.IsActive = true;
                context.LoadingText.Text = "正在下载图片 0%";

                // `Progress<int>` posts each report to the context it was created on, here the UI
                // thread, so the callback can write to the TextBlock directly.
                var progress = new Progress<int>(value =>
                {
                    context.LoadingText.Text = $"正在下载图片 {value}%";
                });
                ImageDownloadResult downloadResult = context.IsExternalImage
                    ? await ChatService.Instance.GetSearchImageAsync(context.ImageUrl, progress)
                    : await ChatService.Instance.GetGeneratedImageAsync(context.ImageUrl, progress, true);

                try
                {
                    using (var stream = await downloadResult.File.OpenAsync(FileAccessMode.Read))
                    {
                        // Setting only the decode width keeps the aspect ratio and limits the
                        // memory each preview bitmap uses.
                        var bitmap = new BitmapImage
                        {
                            DecodePixelWidth = 560
                        };
                        await bitmap.SetSourceAsync(stream);
                        context.Image.Source = bitmap;
                    }

                    context.Image.Visibility = Visibility.Visible;
                    context.LoadingRing.IsActive = false;
                    context.LoadingPanel.Visibility = Visibility.Collapsed;
                    // Scrolling runs only after the image is visible, so the list can scroll down
                    // to the image at its full height.
                    ScrollToBottom();
                }
                catch
                {
                    context.LoadingRing.IsActive = false;
                    context.LoadingText.Text = "图片无法预览，仍可保存";
                }
            }
            catch
            {
                context.LoadingRing.IsActive = false;
                context.LoadingPanel.Visibility = Visibility.Collapsed;
                context.PreviewButton.Content = context.IsExternalImage ? "重试加载" : "重试预览";
                context.PreviewButton.Visibility = Visibility.Visible;
            }
        }

        #endregion

        #region Session Artifacts

        /// <summary>
        /// `Item1` maps message content to its file paths and `Item2` holds paths with no content.
        /// A missing folder entry or file makes `GetFileAsync` throw, which returns two empty
        /// collections. `ConfigureAwait(false)` lets the continuations run off the UI thread, which
        /// is fine because the method is static and touches no controls.
        /// </summary>
        private static async Task<Tuple<Dictionary<string, List<string>>, List<string>>> LoadSessionArtifactPayloadsAsync(string sessionId)
        {
            try
            {
                var artifactFolder = await ApplicationData.Current.LocalCacheFolder
                    .CreateFolderAsync("SessionArtifacts", CreationCollisionOption.OpenIfExists)
                    .AsTask()
                    .ConfigureAwait(false);
                var artifactFile = await artifactFolder
                    .GetFileAsync(SanitizeSessionFileName(sessionId) + ".json")
                    .AsTask()
                    .ConfigureAwait(false);
                var json = await FileIO.ReadTextAsync(artifactFile).AsTask().ConfigureAwait(false);

                // Ordinal comparison makes the content keys case-sensitive and
                // culture-independent.
                var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                var legacyFiles = new List<string>();

                // An empty or whitespace-only file counts as having no artifacts.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return Tuple.Create(groups, legacyFiles);
                }

                var token = JToken.Parse(json);
                var array = token as JArray;
                // The first element decides the format. Objects with `content` and `files` are the
                // grouped form, and any other array is read as a flat list of paths. JSON that is
                // not an array yields empty results.
                if (array != null && array.Count > 0 && array[0] is JObject)
                {
                    foreach (var item in array)
                    {
                        var content = item.Value<string>("content") ?? string.Empty;
                        var files = new List<string>();
                        var filesArray = item["files"] as JArray;
                        if (filesArray != null)
                        {
                            foreach (var file in filesArray)
                            {
                                var filePath = (file?.Value<string>());
                                if (!string.IsNullOrWhiteSpace(filePath))
                                {
                                    files.Add(filePath);
                                }
                            }
                        }

                        // Entries with no usable path are skipped, so no group ever holds an empty
                        // list.
                        if (files.Count == 0)
                        {
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(content))
                        {
                            legacyFiles.AddRange(files);
                        }
                        else if (!groups.ContainsKey(content))
                        {
                            groups[content] = files;
                        }
                        else
                        {
                            groups[content].AddRange(files);
                        }
                    }
                }
                else
                {
                    // In the flat form every non-blank string goes to the legacy list, and
                    // `groups` stays empty.
                    if (array != null)
                    {
                        foreach (var file in array)
                        {
                            var filePath = (file?.Value<string>());
                            if (!string.IsNullOrWhiteSpace(filePath))
                            {
                                legacyFiles.Add(filePath);
                            }
                        }
                    }
                }

                return Tuple.Create(groups, legacyFiles);
            }
            catch
            {
                return Tuple.Create(
                    new Dictionary<string, List<string>>(StringComparer.Ordinal),
                    new List<string>());
            }
        }

        #endregion

        #region 剪贴板附件

        /// <summary>
        /// The clipboard is ignored while a message is being sent or streamed, so the default paste
        /// goes ahead unchanged.
        /// </summary>
        private async void AttachmentInput_Paste(object sender, TextControlPasteEventArgs e)
        {
            if (_isSending || _isStreaming)
            {
                return;
            }

            try
            {
                var content = Clipboard.GetContent();
                if (!content.Contains(StandardDataFormats.StorageItems) &&
                    !content.Contains(StandardDataFormats.Bitmap))
                {
                    return;
                }

                // The default paste is suppressed only once files or a bitmap are known to be
                // there, so plain text still pastes as usual.
                e.Handled = true;

                if (content.Contains(StandardDataFormats.StorageItems))
                {
                    // Only files are kept and folders are dropped. If every item is a folder,
                    // `file` is null and the code goes on to the bitmap check.
                    var items = (await content.GetStorageItemsAsync()).OfType<StorageFile>().ToArray();
                    // One attachment per message is enforced here, before anything is imported.
                    if (items.Length > 1)
                    {
                        await ShowAttachmentErrorAsync("目前每条消息支持一个附件，请每次粘贴一个文件。");
                        return;
                    }

                    var file = items.FirstOrDefault();
                    if (file != null)
                    {
                        await ImportAttachmentAsync(file);
                        return;
                    }
                }

                if (content.Contains(StandardDataFormats.Bitmap))
                {
                    await PasteBitmapFromClipboardAsync(content);
                }
            }
            catch
            {
                // Any failure while reading or importing shows a single generic message instead of
                // escaping the async void handler.
                await ShowAttachmentErrorAsync("无法读取剪贴板中的文件或图片，请重试。");
            }
        }

        /// <summary>
        /// The scale keeps the aspect ratio and fits the longer side to the limit M. An image of
        /// 2M×M/2 gets scale min(0.5, 2) = 0.5 and becomes M×M/4. `Math.Max(1, …)` stops a very
        /// thin image from rounding to a zero-pixel side.
        /// </summary>
        private static async Task<SoftwareBitmap> LoadSoftwareBitmapAsync(StorageFile file)
        {
            using (var stream = await file.OpenAsync(FileAccessMode.Read))
            {
                var decoder = await BitmapDecoder.CreateAsync(stream);
                var width = decoder.PixelWidth;
                var height = decoder.PixelHeight;
                var maxDimension = OcrEngine.MaxImageDimension;

                var transform = new BitmapTransform();
                if (width > maxDimension || height > maxDimension)
                {
                    var scale = Math.Min((double)maxDimension / width, (double)maxDimension / height);
                    transform.ScaledWidth = (uint)Math.Max(1, Math.Floor(width * scale));
                    transform.ScaledHeight = (uint)Math.Max(1, Math.Floor(height * scale));
                }

                // Decoding straight to premultiplied BGRA8 with EXIF orientation applied produces
                // pixels in the layout that the final `CreateCopyFromBuffer` call declares.
                var pixelData = await decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied,
                    transform,
                    ExifOrientationMode.RespectExifOrientation,
                    ColorManagementMode.DoNotColorManage);

                // A scaled side of zero is treated as "no scaling set", so the decoder's own size
                // is used.
                var outputWidth = transform.ScaledWidth == 0 ? width : transform.ScaledWidth;
                var outputHeight = transform.ScaledHeight == 0 ? height : transform.ScaledHeight;
                // A 90 or 270 degree EXIF rotation swaps the sides of the returned pixels.
                if (decoder.OrientedPixelWidth != width)
                {
                    var swappedWidth = outputWidth;
                    outputWidth = outputHeight;
                    outputHeight = swappedWidth;
                }

                // The buffer holds four bytes per pixel, so the width and height passed here must
                // match the decoded, possibly swapped, sides for the copy to line up.
                return SoftwareBitmap.CreateCopyFromBuffer(
                    pixelData.DetachPixelData().AsBuffer(),
                    BitmapPixelFormat.Bgra8,
                    (int)outputWidth,
                    (int)outputHeight,
                    BitmapAlphaMode.Premultiplied);
            }
        }

        #endregion
    }
}
