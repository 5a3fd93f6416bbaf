/*
 * Resolves a chat session's working folder on the UI thread, reports local-computer context to the
 * backend, persists message content to the backend, and uploads a single file with size,
 * cancellation and account checks. Each network call goes through
 * ApiRequestHelper.SendWithAuthRetryAsync, passing a request factory, the shared _httpClient and
 * HandleUnauthorized as the unauthorized callback. The report and persist calls turn every failure
 * into false. The upload turns failures into an UploadResult with a message, but lets cancellation
 * propagate to the caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Storage;
using Newtonsoft.Json;
using Windows.UI.Core;
using EVNOVIO.Models;

namespace EVNOVIO.Services
{
    public partial class ChatService
    {
        /// <summary>
        /// session 绑定的工作目录。
        /// </summary>
        private async Task<StorageFolder> GetStorageFolderForWorkingDirectoryOnUIThreadAsync(string sessionId)
        {
            // If reading the main view's dispatcher throws, the dispatcher stays null and the
            // lookup runs directly on the current thread.
            CoreDispatcher dispatcher = null;
            try
            {
                dispatcher = CoreApplication.MainView?.CoreWindow?.Dispatcher;
            }
            catch
            {
            }
            // With no dispatcher, or when already on the UI thread, the folder is looked up
            // directly without marshalling.
            if (dispatcher == null || dispatcher.HasThreadAccess)
                return await LocalComputerService.Instance.TryGetWorkingDirectoryAsync(sessionId).ConfigureAwait(false);

            // RunAsync takes a void-returning handler, so from the dispatcher's view the async
            // lambda ends at its first await; the completion source is what carries the real
            // folder or exception back to this caller.
            var tcs = new TaskCompletionSource<StorageFolder>();
            await dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                try
                {
                    var folder = await LocalComputerService.Instance.TryGetWorkingDirectoryAsync(sessionId).ConfigureAwait(false);
                    tcs.TrySetResult(folder);
                }
                catch (Exception ex)
                {
                    // Without this, an exception thrown inside the lambda would never reach the
                    // awaiting caller and the task would not complete.
                    tcs.TrySetException(ex);
                }
            });
            return await tcs.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true only on a success status code; a blank session id returns false without
        /// sending anything.
        /// </summary>
        private async Task<bool> ReportLocalComputerContextAsync(string sessionId, bool? localComputerUsed = null, string workingDirectory = null)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) return false;
            try
            {
                var serverUrl = ServerConfig.GetServerUrl();
                // The session id is escaped so characters such as '/' or '?' stay inside one path
                // segment.
                var url = $"{serverUrl}/api/sessions/{Uri.EscapeDataString(sessionId)}/local-context";
                using (var response = await ApiRequestHelper.SendWithAuthRetryAsync(
                    _httpClient,
                    () =>
                    {
                        // A new message is built on each factory call because an
                        // HttpRequestMessage cannot be sent twice.
                        var request = new HttpRequestMessage(HttpMethod.Post, url);
                        // The anonymous object becomes a JSON body with the properties
                        // localComputerUsed and workingDirectory.
                        request.Content = new StringContent(
                            JsonConvert.SerializeObject(new
                            {
                                localComputerUsed,
                                workingDirectory
                            }),
                            Encoding.UTF8,
                            "application/json");
                        return request;
                    },
                    completionOption: HttpCompletionOption.ResponseContentRead,
                    onUnauthorized: HandleUnauthorized))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                // 上下文标注失败不影响主聊天流程
                return false;
            }
        }

        /// <summary>
        /// 将消息写入后端。Fire-and-forget 友好。
        /// </summary>
        private async Task<bool> PersistMessageToBackendAsync(string sessionId, string messageId, string content)
        {
            // Both ids are required; if either is blank, false is returned without a request.
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(messageId)) return false;
            try
            {
                // Trimming a trailing slash keeps the joined URL from having '//' before "api".
                var serverUrl = ServerConfig.GetServerUrl().TrimEnd('/');
                var url = $"{serverUrl}/api/sessions/{Uri.EscapeDataString(sessionId)}/messages/{Uri.EscapeDataString(messageId)}";
                using (var response = await ApiRequestHelper.SendWithAuthRetryAsync(
                    _httpClient,
                    () =>
                    {
                        var request = new HttpRequestMessage(HttpMethod.Post, url);
                        request.Content = new StringContent(
                            JsonConvert.SerializeObject(new { content }),
                            Encoding.UTF8,
                            "application/json");
                        return request;
                    },
                    completionOption: HttpCompletionOption.ResponseContentRead,
                    onUnauthorized: HandleUnauthorized))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                // Network, auth and serialization failures all collapse to false, so callers learn
                // only whether the write succeeded.
                return false;
            }
        }

        /// <summary>
        /// Returns an UploadResult for ordinary failures but rethrows OperationCanceledException,
        /// whether it comes from the token or from an account switch during the upload.
        /// </summary>
        private async Task<UploadResult> UploadSingleFileReportedAsync(StorageFile file, CancellationToken cancellationToken)
        {
            // The account is captured before sending so that a switch while the request is in
            // flight can be detected afterwards.
            var account = FileLibraryService.AccountContext;
            try
            {
                var props = await file.GetBasicPropertiesAsync();
                // The size limit is checked before any network work. With the limit of 20971520
                // bytes the message says 20 MB; the integer division rounds partial megabytes
                // down.
                if (props.Size > MaximumUploadSize)
                {
                    return new UploadResult
                    {
                        Success = false,
                        ErrorMessage = $"文件超过 {MaximumUploadSize / (1024UL * 1024UL)} MB 上限。"
                    };
                }
                var serverUrl = ServerConfig.GetServerUrl();
                var url = $"{serverUrl}/api/upload";
                using (var response = await ApiRequestHelper.SendWithAuthRetryAsync(
                    _httpClient,
                    () => CreateFileUploadRequestAsync(url, file, account, cancellationToken),
                    completionOption: HttpCompletionOption.ResponseContentRead,
                    cancellationToken: cancellationToken,
                    onUnauthorized: HandleUnauthorized))
                {
                    // The token is checked again after the response arrives, so a cancellation
                    // that came during the send still stops processing.
                    cancellationToken.ThrowIfCancellationRequested();
                    // If the account context no longer equals the captured one, the response
                    // belongs to the previous account and is dropped as a cancellation.
                    if (account != FileLibraryService.AccountContext)
                    {
                        throw new OperationCanceledException();
                    }
                    var responseBody = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // A success status whose body has no file object or an empty filename
                        // falls through to the unrecognized-response result below.
                        var uploadResponse = JsonConvert.DeserializeObject<UploadResponse>(responseBody);
                        var fileInfo = uploadResponse?.File;
                        if (fileInfo != null && !string.IsNullOrEmpty(fileInfo.Filename))
                        {
                            return new UploadResult
                            {
                                Success = true,
                                Filename = fileInfo.Filename,
                                OriginalName = fileInfo.OriginalName,
                                FilePath = fileInfo.FilePath,
                                FileType = fileInfo.FileType,
                                Size = fileInfo.Size
                            };
                        }
                    }
                    else
                    {
                        string serverMessage = null;
                        try
                        {
                            // serverMessage stays null when the body is not JSON or has no error
                            // field, and BuildUploadErrorMessage then receives only the status
                            // code and null.
                            serverMessage = JsonConvert.DeserializeObject<UploadErrorResponse>(responseBody)?.Error;
                        }
                        catch
                        {
                            // Non-JSON error bodies still need a user-facing fallback.
                        }

                        return new UploadResult
                        {
                            Success = false,
                            StatusCode = (int)response.StatusCode,
                            ErrorMessage = BuildUploadErrorMessage((int)response.StatusCode, serverMessage)
                        };
                    }
                }
                // Reached only when the status was successful but the parsed body held no usable
                // file information.
                return new UploadResult
                {
                    Success = false,
                    ErrorMessage = "服务器返回了无法识别的响应。"
                };
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that callers can tell a cancellation apart from an upload failure.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, including failures reading file properties or parsing a
                // success body, becomes a failed result.
                return new UploadResult
                {
                    Success = false,
                    ErrorMessage = GetUploadExceptionMessage(ex)
                };
            }
        }
    }
}
