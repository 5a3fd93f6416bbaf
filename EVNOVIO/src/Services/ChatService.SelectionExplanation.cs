/*
 * Finds or creates the pinned session used for selection translation and stores its id through
 * ServerConfig. It also downloads generated images so that concurrent requests for the same cache
 * key share one in-flight task, kept under _imageDownloadLock. Finally, it streams an explanation
 * of selected text from the server as server-sent events, collecting content deltas and metadata
 * into one SelectionExplanationResult. The three jobs share no state with each other.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EVNOVIO.Models;
using Windows.Storage;
using Windows.Storage.Streams;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;


namespace EVNOVIO.Services
{
    public partial class ChatService
    {
        // -- Public API --

        public async Task<string?> EnsurePinnedTranslationSessionAsync()
        {
            // Any exception while listing or scanning sessions is swallowed, so a load failure
            // falls through to creating a new session.
            try
            {
                var sessions = await GetSessionsAsync();
                LogTranslation($"查找划词翻译对话：会话列表={(sessions != null ? sessions.Count + " 个" : "加载失败")}");
                if (sessions != null)
                {
                    // 优先复用 划词翻译 专用对话：标准会话、临时保存会话或历史标题可能不同
                    SessionInfo? best = null;
                    // best holds the first pinned match and fallback the first match of any kind.
                    // For example, an unpinned "划词翻译" followed by a pinned temporary_saved session
                    // yields the second one.
                    SessionInfo? fallback = null;
                    foreach (var s in sessions)
                    {
                        var title = s.Title?.Trim() ?? string.Empty;
                        bool isStdTranslation = string.Equals(title, "划词翻译", StringComparison.OrdinalIgnoreCase);
                        // Only a pinned temporary_saved session counts here, and its title must be
                        // empty or contain "划词".
                        bool isTemporarySavedTranslation = s.IsPinned
                            && string.Equals(s.SessionKind, "temporary_saved", StringComparison.OrdinalIgnoreCase)
                            && (title.Length == 0 || title.IndexOf("划词", StringComparison.OrdinalIgnoreCase) >= 0);
                        if (!isStdTranslation && !isTemporarySavedTranslation) continue;

                        LogTranslation($"  候选会话：标题=[{title}]，kind={s.SessionKind}，置顶={s.IsPinned}，id={s.Id}");
                        if (s.IsPinned && best == null) best = s;
                        if (fallback == null) fallback = s;
                    }

                    var found = best ?? fallback;
                    if (found != null)
                    {
                        // The id is stored before returning, so later callers can use it even
                        // while the pin request is still pending.
                        ServerConfig.SetTranslationSessionId(found.Id);
                        LogTranslation($"复用已有划词翻译对话：id={found.Id}，置顶={found.IsPinned}");
                        if (!found.IsPinned)
                            _ = SetSessionPinnedAsync(found.Id, true);
                        return found.Id;
                    }
                }
            }
            catch { }

            // This is reached when the list is null, no candidate matched, or scanning threw. If
            // creation returns null or empty, nothing is stored or pinned and that value is
            // returned unchanged.
            var newId = await CreateSessionAsync("划词翻译", "auto", "temporary_saved");
            if (!string.IsNullOrEmpty(newId))
            {
                ServerConfig.SetTranslationSessionId(newId);
                LogTranslation($"新建划词翻译对话：id={newId}");
                _ = SetSessionPinnedAsync(newId, true);
            }
            return newId;
        }
        public async Task<ImageDownloadResult> DownloadGeneratedImageAsync(
            string imageUrl,
            IProgress<int>? progress = null,
            bool notifyOnDownload = true,
            bool isExternal = false)
        {
            if (string.IsNullOrWhiteSpace(imageUrl))
                throw new ArgumentException("图片地址不能为空", nameof(imageUrl));

            // A cache hit returns at once with progress set to 100, without taking the lock.
            var cacheKey = GetGeneratedImageCacheKey(imageUrl);
            var cached = await TryGetCachedGeneratedImageAsync(cacheKey);
            if (cached != null)
            {
                progress?.Report(100);
                return cached;
            }

            Task<ImageDownloadResult> downloadTask;
            // Under the lock, only the first caller for a key starts the private overload. Later
            // callers await the same task, so their own progress and notifyOnDownload values are
            // not passed to the download and they only see the final 100 report.
            lock (_imageDownloadLock)
            {
                if (!_activeImageDownloads.TryGetValue(cacheKey, out downloadTask!))
                {
                    downloadTask = DownloadGeneratedImageAsync(
                        imageUrl,
                        cacheKey,
                        isExternal,
                        progress,
                        notifyOnDownload);
                    _activeImageDownloads[cacheKey] = downloadTask;
                }
            }

            try
            {
                var result = await downloadTask;
                progress?.Report(100);
                return result;
            }
            finally
            {
                // After the await the task has finished, whether it succeeded, faulted or was
                // cancelled, so the entry is cleared and a later call starts a new download. The
                // ReferenceEquals check keeps a newer task stored under the same key from being
                // removed.
                if (downloadTask.IsCompleted)
                {
                    lock (_imageDownloadLock)
                    {
                        if (_activeImageDownloads.TryGetValue(cacheKey, out var activeTask)
                            && ReferenceEquals(activeTask, downloadTask))
                        {
                            _activeImageDownloads.Remove(cacheKey);
                        }
                    }
                }
            }
        }

        public async Task<ImageDownloadResult> GetOriginalImageAsync(
            string imageUrl,
            IProgress<int>? progress = null,
            bool notifyOnDownload = true)
        {
            // This forwards to GetChatImageAsync with the last argument fixed to false.
            return await GetChatImageAsync(
                imageUrl,
                progress,
                notifyOnDownload,
                false);
        }

        public async Task<SelectionExplanationResult> ExplainSelectionAsync(
            string selectedText,
            string? context,
            string? sessionId,
            Action<string>? onPartial = null)
        {
            // Blank input returns a failed result without any network call.
            if (string.IsNullOrWhiteSpace(selectedText))
                return new SelectionExplanationResult { Message = "没有可询问的选区内容。" };

            try
            {
                selectedText = selectedText.Trim();
                // Input is trimmed first, then cut to its first 1500 characters; for example, 2000
                // characters become 1500. Context is limited to 1200 in the same way.
                if (selectedText.Length > 1500)
                    selectedText = selectedText.Substring(0, 1500);

                context = context?.Trim() ?? string.Empty;
                if (context.Length > 1200)
                    context = context.Substring(0, 1200);

                var baseUrl = ServerConfig.GetServerUrl();
                var url = $"{baseUrl}/api/selection-explanations/stream";
                // The payload is built once, outside the retry loop, so a retry sends the same
                // clientRequestId.
                var payload = new
                {
                    selectionText = selectedText,
                    context,
                    history = new string[0],
                    targetLanguage = "zh-CN",
                    sessionId = sessionId ?? string.Empty,
                    clientRequestId = Guid.NewGuid().ToString()
                };

                // There are at most two attempts. The second happens only after a successful token
                // refresh on 401, or after a one-second wait on a transient server error.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                // Each attempt gets a fresh 120-second timeout that covers both sending and
                // reading the whole stream.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(120));
                using var httpRequest = CreateRequest(HttpMethod.Post, url);
                httpRequest.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                httpRequest.Headers.Accept.ParseAdd("text/event-stream");

                // ResponseHeadersRead returns once headers arrive, so the event stream can be read
                // line by line as it comes in.
                using var response = await DiagnosticTransport.SendAsync(_streamHttpClient, httpRequest, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // The refresh is tried only on the first attempt. If it fails, or a second
                        // 401 arrives, HandleUnauthorized runs and a login-expired message is
                        // returned.
                        if (attempt == 0 && await AuthService.Instance.TryRefreshAuthenticationAsync())
                            continue;

                        HandleUnauthorized();
                        return new SelectionExplanationResult { Message = "登录状态已失效，请重新登录。" };
                    }
                    else if (attempt == 0 && IsTransientServerError(response.StatusCode))
                    {
                        await Task.Delay(1000);
                        continue;
                    }

                    return new SelectionExplanationResult { Message = $"服务器返回 {(int)response.StatusCode}: {error}" };
                }

                var sb = new System.Text.StringBuilder();
                var result = new SelectionExplanationResult();
                using var diagnostic = DiagnosticLog.Stream(DiagnosticTrace.FromResponse(response), cts.Token);
                using var stream = await response.Content.ReadAsStreamAsync();
                using var reader = new System.IO.StreamReader(stream, Encoding.UTF8);
                // Reading stops at the end of the stream (a null line), at "[DONE]", at a done
                // event, or when the timeout fires.
                while (!cts.IsCancellationRequested)
                {
                    var line = await ReadStreamLineWithCancellationAsync(reader, cts.Token, diagnostic);
                    diagnostic.ObserveLine(line);
                    if (line == null) break;
                    // Blank separator lines and non-data fields such as event names or comments
                    // are skipped.
                    if (string.IsNullOrEmpty(line) || !line.StartsWith("data:", StringComparison.Ordinal)) continue;

                    // For example, "data: {...}" loses its five-character prefix and then its
                    // leading space, leaving the JSON text.
                    var json = line.Substring(5).TrimStart();
                    if (json == "[DONE]") break;

                    // A line that fails to parse, or whose fields have the wrong type, is skipped
                    // silently and reading continues.
                    try
                    {
                        var evt = JObject.Parse(json);
                        var type = evt.Value<string>("type");
                        if (string.IsNullOrEmpty(type) || type == "heartbeat") continue;

                        if (type == "meta")
                        {
                            result.RequestId = evt.Value<string>("requestId");
                            result.ThreadId = evt.Value<string>("threadId");
                            result.CardId = evt.Value<string>("cardId");
                            result.RemainingPoints = evt.Value<int?>("remainingPoints");
                        }
                        else if (type == "points_info")
                            result.RemainingPoints = evt.Value<int?>("remainingPoints") ?? evt.Value<int?>("points");
                        else if (type == "content")
                        {
                            var delta = evt.Value<string>("delta") ?? string.Empty;
                            sb.Append(delta);
                            if (onPartial != null && delta.Length > 0)
                            {
                                // The callback gets the whole text accumulated so far, not just
                                // the new delta. Exceptions it throws are ignored so they cannot
                                // end the stream.
                                try { onPartial(sb.ToString()); }
                                catch { }
                            }
                        }
                        else if (type == "saved")
                        {
                            if (evt["card"] is JObject card)
                            {
                                // Fields missing from the saved card keep the values taken from
                                // the earlier meta event.
                                result.ThreadId = card.Value<string>("threadId") ?? result.ThreadId;
                                result.CardId = card.Value<string>("id") ?? result.CardId;
                            }
                        }
                        else if (type == "error")
                        {
                            // An error event ends the call with Success left false, and any text
                            // already received is dropped.
                            result.Message = evt.Value<string>("error") ?? evt.Value<string>("message") ?? "选词解释失败。";
                            return result;
                        }
                        else if (type == "done")
                            break;
                    }
                    catch { }
                }

                // A timeout fails only when no text arrived; partial text after a timeout is still
                // returned as a success.
                if (cts.IsCancellationRequested && sb.Length == 0)
                    return new SelectionExplanationResult { Message = "解释请求超时，请重试。" };

                result.Content = sb.ToString();
                // Success depends only on whether any content delta arrived, not on receiving a
                // done event.
                result.Success = sb.Length > 0;
                result.Message = result.Success ? null : "没有收到解释内容。";
                return result;
                }

                return new SelectionExplanationResult { Message = "解释请求失败，请重试。" };
            }
            catch (OperationCanceledException)
            {
                // This catches the timeout firing during send or read, as well as other
                // cancellations.
                return new SelectionExplanationResult { Message = "解释请求超时，请重试。" };
            }
            catch (HttpRequestException httpEx)
            {
                return new SelectionExplanationResult { Message = "网络请求失败（无法连接服务器）：" + httpEx.Message };
            }
            catch (Exception ex)
            {
                return new SelectionExplanationResult { Message = "请求失败: " + ex.Message };
            }
        }
    }
}
