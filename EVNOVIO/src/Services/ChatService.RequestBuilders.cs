/*
 * Builds the HttpRequestMessage objects that ChatService sends to its server endpoints, each
 * starting from CreateRequest and then given a JSON body, a raw string body or a multipart file
 * upload. It also turns stream and tool data into ChatEvent and follow-up events for subscribers,
 * looks up the session's local working directory, and clears the generated-image cache.
 * Account-bound builders compare the caller's account with FileLibraryService.AccountContext and
 * throw OperationCanceledException on mismatch, so an account switch looks like a cancellation.
 * Request objects are returned undisposed, and the caller owns them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Windows.Networking;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EVNOVIO.Models;

namespace EVNOVIO.Services
{
    /// <summary>
    /// 聊天流式服务
    /// </summary>
    public partial class ChatService
    {
        /// <summary>
        /// 组装聊天流请求。
        /// </summary>
        private HttpRequestMessage CreatePostStreamRequest(string url, string json, Guid streamId)
        {
            var request = CreateRequest(HttpMethod.Post, url);
            // Stores the stream id in the request's property bag in hyphenated "D" form, so code
            // that handles this request can tie it back to the stream; any reader must use the
            // same key string.
            request.Properties["lorlevel.operation-id"] = streamId.ToString("D");
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// 读取会话工作区并写入等待结果。
        /// </summary>
        private async void CompleteWorkingDirectoryLookup(TaskCompletionSource<StorageFolder> completion, string sessionId)
        {
            // Because the method is async void, an exception here could not reach a caller, so it
            // is routed into the completion source instead. The TrySet calls do not throw if the
            // completion was already finished. Unlike GetComputerWorkingDirectoryAsync, a null
            // sessionId is passed through unchanged.
            try
            {
                completion.TrySetResult(await LocalComputerService.Instance.TryGetWorkingDirectoryAsync(sessionId));
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        }

        /// <summary>
        /// 组装 JSON POST 请求。
        /// </summary>
        private HttpRequestMessage CreatePostJsonRequest(string url, string body)
        {
            var request = CreateRequest(HttpMethod.Post, url);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// 异步读取本次聊天工作中设置的计算机工作区。
        /// </summary>
        private Task<StorageFolder> GetComputerWorkingDirectoryAsync(string sessionId)
            => LocalComputerService.Instance.TryGetWorkingDirectoryAsync(sessionId ?? string.Empty);

        /// <summary>
        /// 投递工作进度事件。
        /// </summary>
        private void NotifyWorkProgress(Guid streamId, string phase, string toolName, string detail, string args, string result)
        {
            // Maps phase to Status and detail to Message on a "tool" event. With no subscriber
            // attached, nothing happens.
            OnEventReceived?.Invoke(streamId, new ChatEvent
            {
                Type = "tool",
                Tool = toolName,
                Status = phase,
                Message = detail
            });
        }

        /// <summary>
        /// 投递正文或原生原因内容。
        /// </summary>
        private void NotifyAssistantDelta(Guid streamId, string delta, string kind)
        {
            // The kind match ignores case, so "Reasoning" yields a "reasoning" event, while any
            // other value, including null, yields "content".
            OnEventReceived?.Invoke(streamId, new ChatEvent
            {
                Type = string.Equals(kind, "reasoning", StringComparison.OrdinalIgnoreCase) ? "reasoning" : "content",
                Delta = delta
            });
        }

        /// <summary>
        /// 投递完整原生原因内容。
        /// </summary>
        private void NotifyAssistantReasoning(Guid streamId, string reasoning, string kind)
        {
            // Carries the full reasoning text in ReasoningContent rather than in Delta, so
            // subscribers can tell it apart from incremental reasoning deltas.
            OnEventReceived?.Invoke(streamId, new ChatEvent
            {
                Type = "reasoning",
                ReasoningContent = reasoning
            });
        }

        /// <summary>
        /// 工具结果中若 create_artifact 成功，立即通知 UI 插入卡片；
        /// 若 evnovio_setting 成功且可撤销，通知 UI 展示回退按钮；
        /// 若 payload 含 ask 标旗，通知 UI 展示交互引导卡片。
        /// </summary>
        private void NotifyToolFollowups(Guid streamId, string callId, string toolName, string args, string resultText, string extra)
        {
            // A substring check filters results before parsing. It matches only when there is no
            // whitespace between the colon and true: {"success":true} passes, {"success": true}
            // does not. Parse errors are swallowed, so a malformed result does not stop the two
            // checks below.
            if (string.Equals(toolName, "create_artifact", StringComparison.OrdinalIgnoreCase)
                && resultText != null && resultText.IndexOf("\"success\":true", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                try
                {
                    var parsed = JObject.Parse(resultText);
                    var fileId = parsed.Value<string>("file_id");
                    if (!string.IsNullOrWhiteSpace(fileId))
                    {
                        OnClientArtifactCreated?.Invoke(streamId, fileId);
                    }
                }
                catch { }
            }

            // "undoable" must be literally true; a missing or null value raises no event. A
            // missing name or old_value reaches subscribers as an empty string.
            if (string.Equals(toolName, "evnovio_setting", StringComparison.OrdinalIgnoreCase)
                && resultText != null && resultText.IndexOf("\"success\":true", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                try
                {
                    var parsed = JObject.Parse(resultText);
                    if (parsed.Value<bool?>("undoable") == true)
                    {
                        var name = parsed.Value<string>("name") ?? string.Empty;
                        var oldValue = parsed.Value<string>("old_value") ?? string.Empty;
                        OnSettingChanged?.Invoke(streamId, name, oldValue);
                    }
                }
                catch { }
            }

            // This check ignores the tool name, so any tool's result can raise an ask, and one
            // result can trigger several of these three events. Only an object value counts:
            // "ask":"text" or "ask":[...] passes the prefilter but raises nothing.
            if (resultText != null && resultText.IndexOf("\"ask\":", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                try
                {
                    var parsed = JObject.Parse(resultText);
                    if (parsed["ask"] is JObject askObj)
                    {
                        OnToolAsk?.Invoke(streamId, askObj);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// 组装 GET 请求；账号已切换时取消。
        /// </summary>
        private HttpRequestMessage CreateAccountGetRequest(string account, string url)
        {
            // Uses ordinal string equality. If the account changed since the caller captured it,
            // the request is not built at all.
            if (account != FileLibraryService.AccountContext)
            {
                throw new OperationCanceledException();
            }
            return CreateRequest(HttpMethod.Get, url);
        }

        /// <summary>
        /// 判断条目是否属于指定会话。
        /// </summary>
        private static bool IsSessionItem(JObject item, string sessionId)
            => string.Equals(item.Value<string>("sessionId"), sessionId, StringComparison.Ordinal);

        /// <summary>
        /// 组装划词解释线程列表请求。
        /// </summary>
        private HttpRequestMessage CreateSelectionExplanationThreadsRequest(string serverUrl)
            => CreateRequest(HttpMethod.Get, serverUrl + "/api/selection-explanations/threads?limit=100");

        /// <summary>
        /// 组装 DELETE 请求。
        /// </summary>
        private HttpRequestMessage CreateDeleteRequest(string url)
            => CreateRequest(HttpMethod.Delete, url);

        /// <summary>
        /// 组装更新内容的 PUT 请求。
        /// </summary>
        private HttpRequestMessage CreateContentPutRequest(string url, string content)
        {
            var request = CreateRequest(HttpMethod.Put, url);
            // Serializes to {"content":...}. Under Newtonsoft defaults a null content is sent as
            // {"content":null}, not omitted.
            request.Content = new StringContent(JsonConvert.SerializeObject(new { content }), Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// 组装替换消息的 PATCH 请求。
        /// </summary>
        private HttpRequestMessage CreateReplacementPatchRequest(string url, string replacementMessageId)
        {
            // The body is {"replacementMessageId":"..."}, keeping the parameter's camel-case
            // spelling as the JSON property name.
            var request = CreateRequest(new HttpMethod("PATCH"), url);
            request.Content = new StringContent(JsonConvert.SerializeObject(new { replacementMessageId }), Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// 组装置顶状态请求。
        /// </summary>
        private HttpRequestMessage CreatePinRequest(string url, bool pinned)
        {
            var request = CreateRequest(HttpMethod.Post, url);
            // The body is always {"pinned":true} or {"pinned":false}. One endpoint serves both
            // pinning and unpinning.
            request.Content = new StringContent(JsonConvert.SerializeObject(new { pinned }), Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// 组装会话本地计算机工作区更新请求。
        /// </summary>
        private HttpRequestMessage CreateSessionWorkspaceRequest(string url, bool? localComputerUsed, string workingDirectory)
        {
            // Builds a partial update in which null arguments are left out. For example, (null,
            // "D:\\work") sends {"working_directory":"D:\\work"}, (false, null) sends
            // {"local_computer_used":false}, and (null, null) sends {}. An empty string directory
            // is still sent, which lets the caller clear it.
            var payload = new Dictionary<string, object>();
            if (localComputerUsed.HasValue)
            {
                payload["local_computer_used"] = localComputerUsed.Value;
            }
            if (workingDirectory != null)
            {
                payload["working_directory"] = workingDirectory;
            }
            var request = CreateRequest(new HttpMethod("PUT"), url);
            request.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// 组装文件上传请求；账号切换或取消时中止。
        /// </summary>
        private async Task<HttpRequestMessage> CreateFileUploadRequestAsync(string url, StorageFile file, string account, CancellationToken cancellationToken)
        {
            // Checks cancellation and the account before the file is opened, to avoid opening a
            // file for a request that will be abandoned.
            cancellationToken.ThrowIfCancellationRequested();
            if (account != FileLibraryService.AccountContext)
            {
                throw new OperationCanceledException();
            }

            var stream = await file.OpenStreamForReadAsync();
            // The account or token may change while the open is awaited, so both are checked
            // again. The stream has no owner yet, so it is disposed here before throwing.
            if (account != FileLibraryService.AccountContext || cancellationToken.IsCancellationRequested)
            {
                stream.Dispose();
                throw new OperationCanceledException();
            }

            // From here the stream belongs to fileContent, and fileContent to form. On success the
            // request owns the whole chain, and disposing the request releases the form, the
            // content and the file stream.
            var form = new MultipartFormDataContent();
            var fileContent = new StreamContent(stream);
            HttpRequestMessage request = null;
            try
            {
                form.Add(fileContent, "file", file.Name);
                // Falls back to application/octet-stream when the file reports no content type,
                // e.g. an empty ContentType.
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(
                    string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType);
                request = CreateRequest(HttpMethod.Post, url);
                request.Content = form;
                return request;
            }
            catch
            {
                // If any step fails, every object created so far is released before rethrowing, so
                // the open file stream does not leak.
                request?.Dispose();
                form.Dispose();
                fileContent.Dispose();
                throw;
            }
        }

        /// <summary>
        /// 组装图片下载请求。
        /// </summary>
        private HttpRequestMessage CreateImageRequest(string imageUrl)
            => CreateRequest(HttpMethod.Get, imageUrl);

        /// <summary>
        /// 组装用户配置保存请求。
        /// </summary>
        private HttpRequestMessage CreateUserConfigRequest(string json)
        {
            // The URL is rebuilt from ServerConfig on each call, so a server change applies to the
            // next save.
            var request = CreateRequest(HttpMethod.Put, EVNOVIO.Models.ServerConfig.GetServerUrl() + "/api/user/config");
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// 组装用户记忆接口请求。
        /// </summary>
        private HttpRequestMessage CreateUserMemoryHttpRequest(HttpMethod method, string path, object body)
        {
            // path is appended directly, so it must begin with "/", as "/api/user/memories" does.
            var request = CreateRequest(method, EVNOVIO.Models.ServerConfig.GetServerUrl() + path);
            // A null body leaves the request without content, which suits GET or DELETE calls; any
            // other object is serialized as JSON.
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            return request;
        }

        /// <summary>
        /// 判断会话是否不在置顶列表中。
        /// </summary>
        private static bool IsNotPinned(List<SessionInfo> pinned, SessionInfo session)
            => pinned.All(pinnedSession => pinnedSession.Id != session.Id);

        /// <summary>
        /// 组装重命名请求。
        /// </summary>
        private HttpRequestMessage CreateTitleRequest(string url, string title)
        {
            var request = CreateRequest(HttpMethod.Put, url);
            request.Content = new StringContent(JsonConvert.SerializeObject(new { title }), Encoding.UTF8, "application/json");
            return request;
        }

        // ==================== 用户记忆操作 ====================

        /// <summary>
        /// 新增一条用户记忆。
        /// </summary>
        public async Task<(bool, List<UserMemory>, string)> UpdateUserMemoriesAsync(string content)
        {
            // Despite the method name, this POSTs one new memory as {"content":...,"type":"other"}
            // and returns whatever SendUserMemoryRequestAsync produces.
            return await SendUserMemoryRequestAsync(HttpMethod.Post, "/api/user/memories", new { content, type = "other" });
        }

        /// <summary>清理所有生成图片缓存文件与本地缓存读图强类型记录。</summary>
        /// <returns>删除的缓存图片文件数量</returns>
        public async Task<int> ClearGeneratedImageCacheAsync()
        {
            var deleted = 0;
            try
            {
                // If the cache folder does not exist, the FileNotFoundException handler below
                // leaves the count at 0 and skips the deletion.
                var cacheFolder = await ApplicationData.Current.LocalCacheFolder.GetFolderAsync(GeneratedImageCacheFolderName);
                // Counts only the folder's top-level files before deleting it. For example, 3
                // cached images give a return value of 3.
                deleted = (await cacheFolder.GetFilesAsync()).Count;
                // PermanentDelete removes the folder and its contents directly rather than sending
                // them to the recycle bin.
                await cacheFolder.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch (FileNotFoundException)
            {
                // 缓存目录不存在。
            }

            var localSettings = ApplicationData.Current.LocalSettings;
            // Matching keys are gathered first and removed afterwards, because removing entries
            // while enumerating Values would change the collection during the loop.
            var contentTypeKeys = new List<string>();
            foreach (var pair in localSettings.Values)
            {
                if (pair.Key.StartsWith(GeneratedImageCacheContentTypeKeyPrefix, StringComparison.Ordinal))
                {
                    contentTypeKeys.Add(pair.Key);
                }
            }
            // The content-type records are cleared even when the cache folder was missing, so
            // stale entries cannot outlive their files.
            foreach (var key in contentTypeKeys)
            {
                localSettings.Values.Remove(key);
            }

            // The result counts only deleted files; cleared settings entries are not included.
            return deleted;
        }
    }
}
