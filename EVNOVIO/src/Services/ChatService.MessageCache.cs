/*
 * Covers this client's session and agent-tool server calls and a local cache of each session's
 * messages. Each server call builds its URL from ServerConfig and sends through
 * ApiRequestHelper.SendWithAuthRetryAsync with HandleUnauthorized. Exceptions become false,
 * Unknown or null results instead of propagating. Cached messages are read back as a JSON list of
 * ChatMessage and merged into the session_end messages before they reach the UI. A line reader
 * races ReadLineAsync against cancellation so a blocked read does not hold the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Newtonsoft.Json;
using EVNOVIO.Models;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace EVNOVIO.Services
{
    public partial class ChatService
    {
        private async Task<bool> TryDeleteMessageRegenerationAsync(
            string sessionId,
            string oldMessageId,
            string? replacementMessageId)
        {
            // Blank ids return false without any network call.
            if (string.IsNullOrWhiteSpace(sessionId)
                || string.IsNullOrWhiteSpace(oldMessageId))
                return false;
            try
            {
                var serverUrl = ServerConfig.GetServerUrl()
                    .TrimEnd('/');
                // Both ids go through Uri.EscapeDataString so they stay single path segments; for
                // example "a/b" becomes "a%2Fb".
                var url = $"{serverUrl}/api/sessions/{Uri.EscapeDataString(sessionId)}/messages/{Uri.EscapeDataString(oldMessageId)}/regeneration";
                // A factory is passed instead of a request because an HttpRequestMessage can be
                // sent only once, so a repeated send needs a new instance.
                using var response = await ApiRequestHelper.SendWithAuthRetryAsync(
                    _httpClient,
                    () => new HttpRequestMessage(HttpMethod.Delete, url),
                    HttpCompletionOption.ResponseContentRead,
                    CancellationToken.None,
                    HandleUnauthorized).ConfigureAwait(false);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                // Network or helper exceptions give the same false as a non-success status.
                return false;
            }
        }

        private async Task SendAgentToolResultAsync(string requestId, string toolCallId, string resultJson, CancellationToken cancellationToken)
        {
            try
            {
                var serverUrl = ServerConfig.GetServerUrl().TrimEnd('/');
                var url = serverUrl + "/api/agent/tool-result";
                // The ids are escaped as JSON strings, but resultJson is inserted as is, so it
                // must already be valid JSON. For example, "r1", "t1" and {"ok":true} give
                // {"request_id":"r1","tool_call_id":"t1","result":{"ok":true}}.
                var body = "{\"request_id\":\"" + EscapeJsonString(requestId)
                    + "\",\"tool_call_id\":\"" + EscapeJsonString(toolCallId)
                    + "\",\"result\":" + resultJson + "}";
                // The response status is not checked, and failures are swallowed, so the caller is
                // never told whether the result was delivered.
                using var response = await ApiRequestHelper.SendWithAuthRetryAsync(
                    _httpClient,
                    () => CreatePostJsonRequest(url, body),
                    HttpCompletionOption.ResponseContentRead,
                    cancellationToken,
                    HandleUnauthorized).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>Merge session_end.messages into the cached exchange before returning to the UI.</summary>
        private async Task<List<ChatMessage>> MergeSessionEndMessagesWithCacheAsync(
            string sessionId,
            List<ChatMessage> messages)
        {
            // The cached list may be null when nothing is cached. The caller gets back the same
            // messages instance it passed in.
            ResearchHistoryPolicy.MergeHistory(
                messages,
                await LoadSessionMessagesFromCacheAsync(sessionId));
            return messages;
        }

        public async Task<List<ChatMessage>?> LoadSessionMessagesFromCacheAsync(string sessionId)
        {
            try
            {
                // createIfMissing is false so a read never creates the folder; a null folder means
                // nothing has been cached.
                var cacheFolder = await GetSessionMessagesCacheFolderAsync(createIfMissing: false);
                if (cacheFolder == null)
                    return null;
                var file = await cacheFolder.GetFileAsync(GetSessionMessagesCacheFileName(sessionId));
                var json = await FileIO.ReadTextAsync(file);
                // A file that deserializes to null, such as the text "null", gives an empty list.
                // Callers can then tell a cache with no messages (empty) from no cache (null).
                return JsonConvert.DeserializeObject<List<ChatMessage>>(json) ?? new List<ChatMessage>();
            }
            catch (FileNotFoundException)
            {
                // A missing file returns null, the same as any other failure such as malformed
                // JSON.
                return null;
            }
            catch
            {
                return null;
            }
        }

        private async Task<string?> ReadStreamLineWithCancellationAsync(StreamReader reader, CancellationToken cancellationToken, DiagnosticStreamScope? diagnostics = null)
        {
            if (cancellationToken.IsCancellationRequested)
                return null;
            // ReadLineAsync here takes no token, so it is raced against cancellation below.
            var lineTask = reader.ReadLineAsync();
            try
            {
                // The infinite delay finishes only when the token is cancelled. If it wins, null
                // is returned while lineTask keeps running on the reader. Null is also
                // ReadLineAsync's end-of-stream result, so the return value alone does not tell
                // cancellation from end of stream.
                var completed = await Task.WhenAny(lineTask, Task.Delay(Timeout.Infinite, cancellationToken));
                if (completed != lineTask)
                    return null;
                return await lineTask;
            }
            catch (OperationCanceledException)
            {
                // Fail gets true for cancellation and false for other errors; only those other
                // errors are rethrown.
                diagnostics?.Fail(true);
                return null;
            }
            catch
            {
                diagnostics?.Fail(false);
                throw;
            }
        }

        /// <summary>Renames a session on the server.</summary>
        public async Task<RenameSessionResult> RenameSessionAsync(string sessionId, string title)
        {
            try
            {
                var serverUrl = ServerConfig.GetServerUrl();
                var url = serverUrl + "/api/sessions/" + Uri.EscapeDataString(sessionId);
                using var response = await ApiRequestHelper.SendWithAuthRetryAsync(
                    _httpClient,
                    () =>
                    {
                        var request = CreateRequest(HttpMethod.Patch, url);
                        // Serializing an anonymous object produces {"title":"..."} with Newtonsoft
                        // handling the escaping of the title.
                        request.Content = new StringContent(JsonConvert.SerializeObject(new { title }), System.Text.Encoding.UTF8, "application/json");
                        return request;
                    },
                    HttpCompletionOption.ResponseContentRead,
                    CancellationToken.None,
                    HandleUnauthorized).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    var data = JsonConvert.DeserializeObject<RenameSessionResult>(responseBody);
                    if (data != null)
                    {
                        // Success is set on the client side, and an empty title in the reply falls
                        // back to the requested title.
                        data.Success = true;
                        if (string.IsNullOrEmpty(data.Title)) data.Title = title;
                        return data;
                    }
                    return new RenameSessionResult { Success = true, Title = title };
                }

                // Error statuses map as 401 to Unauthorized, 400 to InvalidTitle and 404 to
                // NotFound; every other status gives Unknown.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    return new RenameSessionResult { Success = false, Error = RenameSessionError.Unauthorized };
                if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    return new RenameSessionResult { Success = false, Error = RenameSessionError.InvalidTitle };
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return new RenameSessionResult { Success = false, Error = RenameSessionError.NotFound };
                return new RenameSessionResult { Success = false, Error = RenameSessionError.Unknown };
            }
            catch
            {
                return new RenameSessionResult { Success = false, Error = RenameSessionError.Unknown };
            }
        }

        /// <summary>
        /// Being async void, callers cannot await this or see its errors, and every failure is
        /// swallowed inside.
        /// </summary>
        private static async void LogTranslationDebugAsync(string message)
        {
            try
            {
                var folder = ApplicationData.Current.LocalCacheFolder;
                // OpenIfExists creates each folder and the log file on first use and reuses them
                // afterwards.
                var bridgeFolder = await folder.CreateFolderAsync("CommandBridge", CreationCollisionOption.OpenIfExists);
                var selectionFolder = await bridgeFolder.CreateFolderAsync("Selection", CreationCollisionOption.OpenIfExists);
                var file = await selectionFolder.CreateFileAsync("translation.log", CreationCollisionOption.OpenIfExists);
                // Each entry is one line with a local-time stamp to the millisecond, appended to
                // the end of the file.
                await FileIO.AppendTextAsync(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + "\n");
            }
            catch { }
        }
    }
}
