/*
 * Downloads generated images and other files into the app's local cache folder over HTTP, copying
 * the body in 81920-byte chunks and reporting percent progress. An image is first looked up in the
 * cache by key. On a miss it is fetched through either the external client or the authenticated
 * client with auth retry, checked to be an image under the size limit, and its content type is
 * saved in local settings under that key. A general file download gets a unique name, honours a
 * cancellation token, and is dropped if the file library account changes while it runs. On any
 * failure, both paths delete the partial file and rethrow.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EVNOVIO.Helpers;
using EVNOVIO.Models;
using Windows.Storage;

namespace EVNOVIO.Services
{
    public partial class ChatService
    {
        public async Task<ImageDownloadResult> DownloadGeneratedImageAsync(string imageUrl, string cacheKey, bool isExternal, IProgress<int> progress = null, bool notifyOnDownload = false)
        {
            // A cache hit returns at once with no network request.
            var cached = await TryGetCachedGeneratedImageAsync(cacheKey);
            if (cached != null)
            {
                return cached;
            }

            var folder = await ApplicationData.Current.LocalCacheFolder.CreateFolderAsync(GeneratedImageCacheFolderName, CreationCollisionOption.OpenIfExists);
            // The file is named by the cache key plus ".img", and ReplaceExisting overwrites any
            // leftover file with the same key.
            var file = await folder.CreateFileAsync(cacheKey + ".img", CreationCollisionOption.ReplaceExisting);

            try
            {
                HttpResponseMessage response;
                if (isExternal)
                {
                    // ResponseHeadersRead returns once the headers arrive, so type and length can
                    // be checked before the body is read.
                    response = await _externalImageHttpClient.GetAsync(imageUrl, HttpCompletionOption.ResponseHeadersRead);
                }
                else
                {
                    // A factory is passed instead of a built request, so the helper can create a
                    // new message for a retry; an HttpRequestMessage cannot be sent twice.
                    response = await ApiRequestHelper.SendWithAuthRetryAsync(
                        _httpClient,
                        () => CreateImageRequest(imageUrl),
                        HttpCompletionOption.ResponseHeadersRead,
                        CancellationToken.None,
                        HandleUnauthorized);
                }

                using (response)
                {
                    response.EnsureSuccessStatusCode();

                    string contentType = response.Content.Headers.ContentType?.MediaType;
                    // A missing or non-image media type is rejected before any bytes reach the
                    // file.
                    if (string.IsNullOrEmpty(contentType) || !contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("服务器返回的内容不是图片。");
                    }

                    // A missing Content-Length gives 0. The check below then passes, and only the
                    // running count in the loop enforces the limit.
                    long totalBytes = response.Content.Headers.ContentLength.GetValueOrDefault();
                    if (totalBytes > MaximumGeneratedImageSize)
                    {
                        throw new InvalidDataException("图片超过 20 MB，无法在此设备上加载。");
                    }

                    long receivedBytes = 0L;
                    var buffer = new byte[81920];
                    progress?.Report(0);

                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var randomAccessStream = await file.OpenAsync(FileAccessMode.ReadWrite))
                    using (var output = randomAccessStream.AsStreamForWrite())
                    {
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read);
                            receivedBytes += read;
                            // The check runs after each write, so the file may briefly go over the
                            // limit before the throw; the catch block then deletes it.
                            if (receivedBytes > MaximumGeneratedImageSize)
                            {
                                throw new InvalidDataException("图片超过 20 MB，无法在此设备上加载。");
                            }

                            if (totalBytes > 0L)
                            {
                                // The percentage is capped at 99, so this method never reports
                                // 100. For example, 1,500,000 of 2,000,000 bytes reports 75. With
                                // an unknown length, only the initial 0 is reported.
                                progress?.Report((int)Math.Min(99L, receivedBytes * 100L / totalBytes));
                            }
                        }

                        await output.FlushAsync();
                    }

                    // The content type is saved only after the body is fully written and flushed.
                    ApplicationData.Current.LocalSettings.Values[GeneratedImageCacheContentTypeKeyPrefix + cacheKey] = contentType;
                    if (notifyOnDownload)
                    {
                        ReplyNotificationService.NotifyGeneratedImageDownloadCompleted();
                    }

                    return new ImageDownloadResult
                    {
                        File = file,
                        ContentType = contentType,
                        FromCache = false
                    };
                }
            }
            catch (Exception)
            {
                try
                {
                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
                catch (FileNotFoundException)
                {
                }

                // A bare throw rethrows the original exception with its stack trace.
                throw;
            }
        }

        public async Task<StorageFile> DownloadFileAsync(string url, CancellationToken cancellationToken, string suggestedName = null, IProgress<int> progress = null)
        {
            // The account is read before any await so it can be compared once the download ends.
            var account = FileLibraryService.AccountContext;
            cancellationToken.ThrowIfCancellationRequested();

            var folder = await ApplicationData.Current.LocalCacheFolder.CreateFolderAsync(FileDownloadCacheFolderName, CreationCollisionOption.OpenIfExists);
            // A name that is null, empty or whitespace after sanitising falls back to
            // "download.bin".
            string fileName = SanitizeFileName(suggestedName);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = "download.bin";
            }

            // The 32-digit GUID prefix keeps repeated downloads with the same suggested name from
            // overwriting each other.
            var file = await folder.CreateFileAsync(Guid.NewGuid().ToString("N") + "_" + fileName, CreationCollisionOption.ReplaceExisting);

            try
            {
                using (var response = await ApiRequestHelper.SendWithAuthRetryAsync(
                    _httpClient,
                    () => new HttpRequestMessage(HttpMethod.Get, url),
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken,
                    HandleUnauthorized))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // A non-success status becomes an InvalidDataException carrying the
                        // numeric code, such as 404.
                        throw new InvalidDataException("下载失败，服务器返回 " + ((int)response.StatusCode).ToString());
                    }

                    long totalBytes = response.Content.Headers.ContentLength.GetValueOrDefault();

                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = await file.OpenStreamForWriteAsync())
                    {
                        var buffer = new byte[81920];
                        long receivedBytes = 0L;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, cancellationToken);
                            receivedBytes += read;
                            if (totalBytes > 0L)
                            {
                                // The percentage is capped at 100. With an unknown length, nothing
                                // is reported until the final 100.
                                progress?.Report((int)Math.Min(100L, receivedBytes * 100L / totalBytes));
                            }
                        }

                        await output.FlushAsync();
                    }
                }

                // If the account changed during the download, the result is treated as cancelled,
                // and the catch block deletes the file.
                if (account != FileLibraryService.AccountContext)
                {
                    throw new OperationCanceledException();
                }

                cancellationToken.ThrowIfCancellationRequested();
                // 100 is reported only after the account and cancellation checks pass.
                progress?.Report(100);
                return file;
            }
            catch (Exception)
            {
                // Any failure to delete is swallowed, so the caller still sees the exception that
                // ended the download.
                try
                {
                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
                catch
                {
                }

                throw;
            }
        }
    }
}
