/*
 * Holds the server calls that create and delete chat sessions and single messages, thin wrappers
 * for the user memory endpoints, and a local cache-file cleanup. Each server call builds its URL
 * from ServerConfig.GetServerUrl and its request from CreateRequest. Failures are turned into null
 * or false instead of being thrown. CreateSessionAsync runs its own one-retry loop after
 * refreshing authentication, while the delete calls hand that job to
 * ApiRequestHelper.SendWithAuthRetryAsync, passing HandleUnauthorized as a callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using EVNOVIO.Models;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.IO;


namespace EVNOVIO.Services
{
    public partial class ChatService
    {
        /// <summary>
        /// Best-effort removal of a session's cached messages. A blank id returns at once, and the
        /// folder is looked up without being created, so a missing folder also returns. Every error
        /// is swallowed, so callers can't tell whether a file existed or was removed.
        /// </summary>
        private async Task DeleteSessionMessagesCacheFileAsync(string? sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) return;

            try
            {
                var folder = await GetSessionMessagesCacheFolderAsync(createIfMissing: false);
                if (folder == null) return;

                try
                {
                    var file = await folder.GetFileAsync(GetSessionMessagesCacheFileName(sessionId));
                    // PermanentDelete removes the file outright rather than moving it to the
                    // Recycle Bin.
                    await file.DeleteAsync(Windows.Storage.StorageDeleteOption.PermanentDelete);
                }
                catch (FileNotFoundException)
                {
                    // Ignore if not found
                }
                catch
                {
                    // Ignore any other errors
                }
            }
            catch
            {
                // Ignore all errors
            }
        }

        #region User Memory (Profile)

        /// <summary>
        /// Both memory calls return the tuple from SendUserMemoryRequestAsync unchanged. Clearing
        /// uses POST to a dedicated endpoint, while removing a single item uses DELETE.
        /// </summary>
        public async Task<(bool Success, List<UserMemory>? Memories, string? ErrorMessage)> ClearUserMemoriesAsync()
        {
            return await SendUserMemoryRequestAsync(HttpMethod.Post, "/api/user/memories/clear");
        }

        public async Task<(bool Success, List<UserMemory>? Memories, string? ErrorMessage)> DeleteUserMemoryItemAsync(int memoryId)
        {
            return await SendUserMemoryRequestAsync(HttpMethod.Delete, $"/api/user/memories/{memoryId}");
        }

        #endregion
        /// <summary>
        /// Creates a new session on the server
        /// </summary>
        public async Task<string?> CreateSessionAsync(string title, string model, string? sessionKind = "chat")
        {
            try
            {
                var serverUrl = ServerConfig.GetServerUrl();
                var url = $"{serverUrl}/api/sessions";

                // Normalize the model ID before sending it to the server.
                var normalizedModel = ServerConfig.NormalizeModelId(model);

                // An explicit null sessionKind still falls back to "chat", since the parameter
                // default only covers omitted arguments.
                var request = new
                {
                    title = title,
                    model = normalizedModel,
                    sessionKind = sessionKind ?? "chat"
                };

                // The JSON is serialized once and reused. A new HttpRequestMessage and
                // StringContent are built on each attempt, because HttpClient refuses to send the
                // same request message twice.
                var json = JsonConvert.SerializeObject(request);

                const int maxAttempts = 2;
                for (var attempt = 0; attempt < maxAttempts; attempt++)
                {
                    using var httpRequest = CreateRequest(HttpMethod.Post, url);
                    httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

                    using var response = await _httpClient.SendAsync(httpRequest);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        var session = JsonConvert.DeserializeObject<CreateSessionResponse>(responseContent);
                        // Null here can mean a body without a session id as well as a failure, so
                        // callers see both cases the same way.
                        return session?.SessionId;
                    }

                    // Example: attempt 0 gets a 401 or 403, and if the refresh succeeds, attempt 1
                    // runs. On attempt 1, retryable is false, so a 401 calls HandleUnauthorized
                    // and a 403 just returns null. A failed refresh on attempt 0 takes the same
                    // path.
                    var retryable = (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                                     response.StatusCode == System.Net.HttpStatusCode.Forbidden) &&
                                    attempt < maxAttempts - 1;
                    if (retryable && await AuthService.Instance.TryRefreshAuthenticationAsync())
                    {
                        continue;
                    }

                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        HandleUnauthorized();
                    }

                    return null;
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes a session from the server
        /// </summary>
        public async Task<bool> DeleteSessionAsync(string sessionId)
        {
            try
            {
                var serverUrl = ServerConfig.GetServerUrl();
                // The id is escaped so characters such as '/' stay inside one path segment. A null
                // id makes EscapeDataString throw, which is caught below and returns false.
                var url = $"{serverUrl}/api/sessions/{Uri.EscapeDataString(sessionId)}";

                // A factory is passed instead of a request so the helper can build a fresh message
                // for each send.
                using var response = await ApiRequestHelper.SendWithAuthRetryAsync(
                    _httpClient,
                    () => CreateRequest(HttpMethod.Delete, url),
                    onUnauthorized: HandleUnauthorized);
                if (response.IsSuccessStatusCode)
                {
                    // Notify listeners that a session was deleted
                    OnSessionDeleted?.Invoke(sessionId);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> DeleteChatMessageAsync(string? sessionId, string? messageId)
        {
            // Blank ids are rejected without contacting the server.
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(messageId))
            {
                return false;
            }

            try
            {
                // Trimming a trailing slash keeps "//" out of the joined path.
                var serverUrl = ServerConfig.GetServerUrl().TrimEnd('/');
                var url = $"{serverUrl}/api/sessions/{Uri.EscapeDataString(sessionId)}/messages/{Uri.EscapeDataString(messageId)}";

                using var response = await ApiRequestHelper.SendWithAuthRetryAsync(
                    _httpClient,
                    () => CreateRequest(HttpMethod.Delete, url),
                    onUnauthorized: HandleUnauthorized);

                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }
    }
}
