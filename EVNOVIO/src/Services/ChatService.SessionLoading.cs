/*
 * Loads the user's session list, one session's messages and a session's text-selection explanation
 * cards from the server's sessions API, and finds the local cache folder for session messages. The
 * two list loaders follow the same pattern: build a request, send it, and on a 401 or 403 refresh
 * authentication through AuthService and try exactly once more. On any other failure, or on an
 * exception, they return null rather than throw. The explanation loader leaves retries to
 * ApiRequestHelper, then sends one extra request per live thread to collect its cards. Its outcome
 * and any error text go into a result object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using EVNOVIO.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Net;
using System.IO.Compression;
using Windows.Storage;

namespace EVNOVIO.Services
{
    public partial class ChatService
    {
        /// <summary>
        /// Returns null when the request fails or throws, and an empty list when a successful body
        /// deserializes to nothing. Any messages found get their attachments normalized and then
        /// pass through PreserveResearchHistoryAsync before they are returned.
        /// </summary>
        public async Task<List<ChatMessage>> LoadSessionMessagesAsync(string sessionId)
        {
            try
            {
                var serverUrl = ServerConfig.GetServerUrl();
                var url = $"{serverUrl}/api/sessions/{Uri.EscapeDataString(sessionId)}/messages";

                // Runs at most twice. The second pass happens only through the continue below,
                // after a successful refresh.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // Builds a new request message on each attempt because HttpClient will not
                    // send the same message instance twice.
                    using var request = CreateRequest(HttpMethod.Get, url);
                    using var response = await _httpClient.SendAsync(request);
                    var content = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // The body can be an object wrapping a messages list or a bare array, so
                        // the object form is tried first. An object without messages falls through
                        // to the list deserialization below, which throws on an object, so the
                        // catch returns null.
                        if (!string.IsNullOrEmpty(content) &&
                            content.TrimStart().StartsWith("{"))
                        {
                            var sessionResponse = JsonConvert.DeserializeObject<SessionMessagesResponse>(content);
                            if (sessionResponse?.Messages != null)
                            {
                                NormalizeMessageAttachments(sessionResponse.Messages);
                                return await PreserveResearchHistoryAsync(sessionId, sessionResponse.Messages);
                            }
                        }

                        var messages = JsonConvert.DeserializeObject<List<ChatMessage>>(content);
                        if (messages != null)
                        {
                            NormalizeMessageAttachments(messages);
                        }

                        return await PreserveResearchHistoryAsync(sessionId, messages ?? new List<ChatMessage>());
                    }

                    // A 403 also triggers a refresh, but only on the first attempt, so a second
                    // rejection cannot loop.
                    if ((response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden) &&
                        attempt == 0 &&
                        await AuthService.Instance.TryRefreshAuthenticationAsync())
                    {
                        continue;
                    }

                    // Only a 401 calls HandleUnauthorized. A 403 that survives the refresh just
                    // returns null.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        HandleUnauthorized();
                    }

                    return null;
                }

                // Every path through the loop body returns, except the continue at attempt 0. This
                // return only satisfies the compiler.
                return null;
            }
            catch
            {
                return null;
            }
        }

        public async Task<List<SessionInfo>> LoadSessionsAsync()
        {
            try
            {
                var serverUrl = ServerConfig.GetServerUrl();
                var url = $"{serverUrl}/api/sessions";

                for (int attempt = 0; attempt < 2; attempt++)
                {
                    using var request = CreateRequest(HttpMethod.Get, url);
                    using var response = await _httpClient.SendAsync(request);
                    var json = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        var sessionResponse = JsonConvert.DeserializeObject<SessionListResponse>(json);
                        var sessions = sessionResponse?.Sessions ?? new List<SessionInfo>();
                        var pinned = sessionResponse?.Pinned ?? new List<SessionInfo>();
                        // Pinned entries come in a separate list, so the flag is set on them here.
                        foreach (var session in pinned)
                        {
                            session.IsPinned = true;
                        }
                        // Pinned sessions go first, then unpinned ones with any duplicate Id
                        // dropped. For example, pinned [B] with sessions [A, B, C] gives [B
                        // (pinned), A, C].
                        return pinned.Concat(
                            sessions.Where(session => pinned.All(pinnedSession => pinnedSession.Id != session.Id))
                        ).ToList();
                    }

                    if ((response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden) &&
                        attempt == 0 &&
                        await AuthService.Instance.TryRefreshAuthenticationAsync())
                    {
                        continue;
                    }

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        HandleUnauthorized();
                    }

                    return null;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Retrieve text-selection explanations captured in a saved conversation.
        /// </summary>
        public async Task<SelectionExplanationHistoryResult> LoadSessionSelectionExplanationsAsync(string sessionId)
        {
            // Success is set to true only at the end of the try block. Every early return carries
            // a Message instead.
            var result = new SelectionExplanationHistoryResult();
            // A blank id returns before any network call.
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                result.Message = "当前对话没有可查询的标识。";
                return result;
            }

            try
            {
                // Trimming the trailing slash keeps the path from containing a double slash.
                var serverUrl = ServerConfig.GetServerUrl().TrimEnd('/');
                // Takes a request factory so the helper can build a fresh request for its retry
                // after authentication.
                using var response = await ApiRequestHelper.SendWithAuthRetryAsync(
                    _httpClient,
                    () => CreateRequest(HttpMethod.Get, $"{serverUrl}/api/sessions/{Uri.EscapeDataString(sessionId)}/selection-explanations"),
                    onUnauthorized: HandleUnauthorized);
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    // The message includes the numeric status and the raw response body.
                    result.Message = $"服务器返回 {(int)response.StatusCode}: {body}";
                    return result;
                }

                var payload = JToken.Parse(body);
                // Accepts a bare array or an object holding a threads or data array. A scalar
                // payload throws on indexing and lands in the catch.
                var threads = payload as JArray ?? (payload["threads"] ?? payload["data"]) as JArray;
                if (threads == null)
                {
                    result.Message = "服务器未返回解释记录。";
                    return result;
                }

                // Threads marked deleted or abandoned are skipped. A thread with no status counts
                // as live.
                foreach (var thread in threads.OfType<JObject>().Where(item =>
                    item.Value<string>("status") != "deleted" &&
                    item.Value<string>("status") != "abandoned"))
                {
                    var threadId = thread.Value<string>("id") ?? thread.Value<string>("threadId");
                    if (string.IsNullOrEmpty(threadId)) continue;
                    // Node requests go straight through _httpClient without an auth retry. A
                    // failed thread is skipped silently rather than failing the whole load.
                    using var nodesRequest = CreateRequest(HttpMethod.Get,
                        $"{serverUrl}/api/selection-explanations/threads/{Uri.EscapeDataString(threadId)}/nodes");
                    using var nodesResponse = await _httpClient.SendAsync(nodesRequest);
                    if (!nodesResponse.IsSuccessStatusCode) continue;
                    var nodesToken = JToken.Parse(await nodesResponse.Content.ReadAsStringAsync());
                    // Nodes can arrive as a bare array or under nodes or cards.
                    var nodes = nodesToken as JArray ?? (nodesToken["nodes"] ?? nodesToken["cards"]) as JArray;
                    if (nodes == null) continue;
                    foreach (var node in nodes.OfType<JObject>())
                    {
                        // A node either wraps its card in a card property or is the card itself.
                        var card = node["card"] as JObject ?? node;
                        // Tries content, then explanation, then answer. Cards with no text are
                        // dropped.
                        var explanation = card.Value<string>("content") ?? card.Value<string>("explanation") ?? card.Value<string>("answer");
                        if (string.IsNullOrWhiteSpace(explanation)) continue;
                        result.Cards.Add(new SelectionExplanationCard
                        {
                            ThreadId = threadId,
                            CardId = card.Value<string>("id") ?? card.Value<string>("cardId"),
                            SelectedText = card.Value<string>("selectedText") ?? card.Value<string>("selection"),
                            Content = explanation,
                            CreatedAt = card.Value<string>("createdAt"),
                        });
                    }
                }
                // Counts as success even when no cards were collected.
                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                result.Message = $"无法加载解释记录: {ex.Message}";
                return result;
            }
        }

        /// <summary>
        /// Returns null when no cache scope is set. The folder name hashes the scope so each scope
        /// gets its own folder. When createIfMissing is false, GetFolderAsync throws if the folder
        /// is absent instead of returning null.
        /// </summary>
        private static async Task<StorageFolder> GetSessionMessagesCacheFolderAsync(bool createIfMissing)
        {
            var scope = ServerConfig.GetCacheScope();
            if (string.IsNullOrEmpty(scope)) return null;

            var folderName = "SessionMessages_" + GetCacheScopeHash(scope);
            if (createIfMissing)
            {
                return await ApplicationData.Current.LocalCacheFolder.CreateFolderAsync(
                    folderName,
                    CreationCollisionOption.OpenIfExists);
            }

            return await ApplicationData.Current.LocalCacheFolder.GetFolderAsync(folderName);
        }
    }
}
