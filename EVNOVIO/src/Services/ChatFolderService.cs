/*
 * Keeps the user's chat folders in two places: a JSON copy in the app's local settings, under a
 * key derived from the current server scope, and the server's conversation-folders API. The cache
 * methods convert between ChatFolder objects holding SessionInfo lists and a flat form holding
 * only session ids, and they reattach sessions by id on load. Every network call builds its
 * request through CreateRequest, which reads the server URL and token at that moment, so a
 * refreshed token is used on the next send. Failures are swallowed: reads return null, mutations
 * return false, and cache methods return an empty list or do nothing.
 */
using EVNOVIO.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;

namespace EVNOVIO.Services
{
    public class ChatFolderService
    {
        /// <summary>
        /// Cache keys are this prefix followed by eight hex digits from GetFolderCacheKey, so each
        /// server scope gets its own entry.
        /// </summary>
        private const string FolderCacheKeyPrefix = "LORLEVEL_FoldersCache_";

        public static ChatFolderService Instance => _instance.Value;
        /// <summary>
        /// Lazy in its default thread-safe mode builds the instance once, on the first read of
        /// Instance, and the private constructor stops other code from making a second one.
        /// </summary>
        private static readonly Lazy<ChatFolderService> _instance = new(() => new());

        /// <summary>
        /// One client serves every request. A call that runs past one minute throws, and the
        /// callers' catch blocks turn that into null or false.
        /// </summary>
        private readonly HttpClient _httpClient = new()
        {
            Timeout = TimeSpan.FromMinutes(1)
        };

        private ChatFolderService()
        {
        }

        /// <summary>
        /// Rebuilds folders from the cached JSON and resolves each stored session id against the
        /// sessions passed in. Ids with no matching session are left out of Sessions but stay in
        /// SessionIds. SessionCount is the cached number and is not recounted, so it can disagree
        /// with Sessions. A null sessions argument is treated as empty.
        /// </summary>
        public List<ChatFolder> LoadFoldersFromCache(IList<SessionInfo> sessions)
        {
            try
            {
                string? cacheKey = GetFolderCacheKey();
                // With no scope there is no key, so an empty list is returned instead of reading
                // any entry.
                if (string.IsNullOrEmpty(cacheKey))
                {
                    return new List<ChatFolder>();
                }

                string? json = ApplicationData.Current.LocalSettings.Values[cacheKey] as string;
                // A missing entry leaves json null, and deserializing the empty string yields
                // null, which the next check turns into an empty list.
                var cachedFolders = JsonConvert.DeserializeObject<List<CachedFolder>>(json ?? string.Empty);
                if (cachedFolders == null)
                {
                    return new List<ChatFolder>();
                }

                // Ordinal comparison matches ids only exactly, case included. A later session with
                // a repeated id overwrites the earlier one, and null sessions or sessions without
                // an id are skipped.
                var sessionsById = new Dictionary<string, SessionInfo>(StringComparer.Ordinal);
                var sourceSessions = sessions ?? new List<SessionInfo>();
                foreach (var session in sourceSessions)
                {
                    if (!string.IsNullOrEmpty(session?.Id))
                    {
                        sessionsById[session.Id!] = session;
                    }
                }

                return cachedFolders.Select(entry => new ChatFolder
                {
                    Id = entry.Id,
                    Name = entry.Name,
                    SessionCount = entry.SessionCount,
                    IsExpanded = entry.IsExpanded,
                    SessionIds = entry.SessionIds ?? new List<string>(),
                    Sessions = (entry.SessionIds ?? new List<string>())
                        .Where(id => sessionsById.ContainsKey(id))
                        .Select(id => sessionsById[id])
                        .ToList()
                }).ToList();
            }
            catch
            {
                // Any failure, including malformed cached JSON, reads as no folders.
                return new List<ChatFolder>();
            }
        }

        /// <summary>
        /// Stores folders in flat form, writing only the ids of sessions actually present in
        /// Sessions. The folder's own SessionIds is ignored, and sessions without an id are
        /// dropped. The new list replaces the whole entry for the current scope.
        /// </summary>
        public void SaveFoldersToCache(IList<ChatFolder> folders)
        {
            try
            {
                string? cacheKey = GetFolderCacheKey();
                if (string.IsNullOrEmpty(cacheKey))
                {
                    return;
                }

                var sourceFolders = folders ?? new List<ChatFolder>();
                var cachedFolders = sourceFolders.Select(folder => new CachedFolder
                {
                    Id = folder.Id,
                    Name = folder.Name,
                    SessionCount = folder.SessionCount,
                    IsExpanded = folder.IsExpanded,
                    SessionIds = (folder.Sessions ?? new List<SessionInfo>())
                        .Where(session => !string.IsNullOrEmpty(session?.Id))
                        .Select(session => session.Id!)
                        .ToList()
                }).ToList();

                ApplicationData.Current.LocalSettings.Values[cacheKey] = JsonConvert.SerializeObject(cachedFolders);
            }
            catch
            {
                // Ignore cache failures
            }
        }

        /// <summary>
        /// Folds the scope's characters into a hash with multiplier 31. Example: scope "ab" gives
        /// 17*31+97 = 624, then 624*31+98 = 19442, formatted as 00004BF2. unchecked lets the
        /// product wrap on long scopes, and a negative result still prints as the eight hex digits
        /// of its two's-complement form. An empty or null scope returns an empty key, which both
        /// cache methods treat as no cache.
        /// </summary>
        private static string GetFolderCacheKey()
        {
            string scope = ServerConfig.GetCacheScope();
            if (string.IsNullOrEmpty(scope))
            {
                return string.Empty;
            }

            unchecked
            {
                int hash = 17;
                foreach (char character in scope)
                {
                    hash = (hash * 31) + character;
                }
                return $"{FolderCacheKeyPrefix}{hash:X8}";
            }
        }

        /// <summary>
        /// Returns the folder list, or null when the request fails, so callers can tell a failure
        /// from an empty list. There are at most two sends. A 401 or 403 on the first send triggers
        /// a token refresh, and the request is rebuilt with the current token and sent again only
        /// if the refresh reports success.
        /// </summary>
        public async Task<List<ChatFolder>> GetFoldersAsync()
        {
            try
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    using var request = CreateRequest(HttpMethod.Get, "/conversation-folders");
                    using var response = await _httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        string json = await response.Content.ReadAsStringAsync();
                        var payload = JsonConvert.DeserializeObject<ChatFolderListResponse>(json);
                        // A successful body without folders counts as an empty list, not as a
                        // failure.
                        return payload?.Folders ?? new List<ChatFolder>();
                    }
                    if ((response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                        && attempt == 0 && await AuthService.Instance.TryRefreshAuthenticationAsync())
                    {
                        continue;
                    }
                    // Any other status, or a second auth failure, ends the loop and falls through
                    // to null.
                    break;
                }
            }
            catch
            {
                // Ignore errors
            }

            return null;
        }

        /// <summary>
        /// Posts the name and returns the created folder, or null on failure. The response may
        /// carry the whole folder or only its id. In the second case a folder with that id and the
        /// requested name is built locally, and its other fields keep their defaults.
        /// </summary>
        public async Task<ChatFolder> CreateFolderAsync(string name)
        {
            try
            {
                // The request is passed as a factory, so the helper gets a freshly built message
                // whenever it asks for one.
                using var response = await ApiRequestHelper.SendWithAuthRetryAsync(
                    _httpClient,
                    () => CreateJsonRequest(HttpMethod.Post, "/conversation-folders", new { name }));
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var payload = JsonConvert.DeserializeObject<ChatFolderResponse>(json);
                    var folder = payload?.Folder;
                    if (folder == null && !string.IsNullOrEmpty(payload?.Id))
                    {
                        folder = new ChatFolder
                        {
                            Id = payload.Id!,
                            Name = name
                        };
                    }
                    return folder;
                }
            }
            catch
            {
                // Ignore errors
            }

            return null;
        }

        public async Task<bool> RenameFolderAsync(string folderId, string name)
        {
            return await SendFolderMutationAsync(new HttpMethod("PATCH"), folderId, new { name });
        }

        public async Task<bool> DeleteFolderAsync(string folderId)
        {
            // A null body makes the request go out with no content.
            return await SendFolderMutationAsync(HttpMethod.Delete, folderId, null);
        }

        /// <summary>
        /// Fetches at most the first 100 sessions of a folder, while GetFolderSessionsCompleteAsync
        /// pages through all of them. Auth failures get the same two-attempt handling as
        /// GetFoldersAsync, and the method returns null on failure.
        /// </summary>
        public async Task<List<SessionInfo>> GetFolderSessionsAsync(string folderId)
        {
            try
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // Escaping keeps an id that contains slashes or query characters inside one
                    // path segment.
                    using var request = CreateRequest(HttpMethod.Get, $"/conversation-folders/{Uri.EscapeDataString(folderId)}/sessions?limit=100");
                    using var response = await _httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        string json = await response.Content.ReadAsStringAsync();
                        var payload = JsonConvert.DeserializeObject<FolderSessionsResponse>(json);
                        return payload?.Sessions ?? new List<SessionInfo>();
                    }
                    if ((response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                        || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                        && attempt == 0 && await AuthService.Instance.TryRefreshAuthenticationAsync())
                    {
                        continue;
                    }
                    break;
                }
            }
            catch
            {
                // Ignore errors
            }

            return null;
        }

        public async Task<bool> ReplaceFolderSessionsAsync(string folderId, List<string> sessionIds)
        {
            // PUT to the folder's sessions path with the given ids. A null list sends an empty
            // array instead of leaving the field out.
            return await SendFolderMutationAsync(HttpMethod.Put, folderId, "/sessions", new { sessionIds = sessionIds ?? new List<string>() });
        }

        /// <summary>
        /// All of a folder's sessions, page by page (100 each, as GetFolderSessionsAsync asks). When a
        /// page names the folder's sync token and it is not expectedVersion (the token the folder list
        /// gave), the folder changed meanwhile and the result is null, as for a failed request.
        /// </summary>
        public async Task<FolderSessionsResponse> GetFolderSessionsCompleteAsync(string folderId, string expectedVersion = null)
        {
            const int pageSize = 100;
            var complete = new FolderSessionsResponse { Sessions = new List<SessionInfo>() };
            // Collects ids across pages. Sessions with no id all share the empty key, so only the
            // first of them is kept.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // The loop header has no exit condition; the loop ends only through the returns
                // below. Example: 250 sessions read offsets 0, 100 and 200, and the third page of
                // 50 ends it with 250. Exactly 200 sessions need a third, empty page.
                for (int offset = 0; ; offset += pageSize)
                {
                    string path = $"/conversation-folders/{Uri.EscapeDataString(folderId)}/sessions?limit={pageSize}&offset={offset}";
                    using var response = await ApiRequestHelper.SendWithAuthRetryAsync(_httpClient, () => CreateRequest(HttpMethod.Get, path));
                    // A failed page discards the pages already read.
                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }

                    var page = JsonConvert.DeserializeObject<FolderSessionsResponse>(await response.Content.ReadAsStringAsync());
                    // Every page is checked, not just the first, so a change between pages is
                    // caught. Version is preferred over UpdatedAt, and UpdatedAt is normalized
                    // first so that timestamps written in different forms compare equal.
                    if (!IsSameSyncVersion(expectedVersion, page?.Version ?? NormalizeSyncToken(page?.UpdatedAt)))
                    {
                        return null;
                    }

                    var sessions = page?.Sessions ?? new List<SessionInfo>();
                    // A page with nothing new ends it too, so a server that ignores offset is read once.
                    var added = sessions.Where(session => session != null && seen.Add(session.Id ?? string.Empty)).ToList();
                    complete.Sessions.AddRange(added);
                    if (sessions.Count < pageSize || added.Count == 0)
                    {
                        return complete;
                    }
                }
            }
            catch
            {
                // Network errors, timeouts and malformed JSON all yield null, the same as a failed
                // status.
                return null;
            }
        }

        /// <summary>
        /// A sync token as it is compared: timestamps (a date and a time) naming one instant give one
        /// token whatever their offset or precision; other text is trimmed; blank is null.
        /// </summary>
        public static string NormalizeSyncToken(string value)
        {
            // Null, empty and whitespace-only values all become null, which IsSameSyncVersion
            // treats as no token.
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            value = value.Trim();
            // A value counts as a timestamp only if it has a hyphen after its first character and
            // also a colon, so a plain number such as 42 or -5 stays text.
            bool isTimestamp = value.IndexOf('-') > 0 && value.IndexOf(':') > 0;
            // AssumeUniversal reads a value without an offset as UTC. The result is written in UTC
            // round-trip form, so equal instants with different offsets or precision produce one
            // string. A timestamp-like value that fails to parse is returned trimmed.
            return isTimestamp && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)
                ? time.UtcDateTime.ToString("o", CultureInfo.InvariantCulture)
                : value;
        }

        /// <summary>A page that names no token is taken as the folder the list named.</summary>
        internal static bool IsSameSyncVersion(string expected, string reported)
        {
            // A blank value on either side passes the check. Normalizing an already normalized
            // token leaves it unchanged, so callers may pass either form.
            return string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(reported)
                || string.Equals(NormalizeSyncToken(expected), NormalizeSyncToken(reported), StringComparison.Ordinal);
        }

        /// <summary>
        /// Handles mutations aimed at the folder itself, which take no path suffix.
        /// </summary>
        private Task<bool> SendFolderMutationAsync(HttpMethod method, string folderId, object body)
        {
            return SendFolderMutationAsync(method, folderId, string.Empty, body);
        }

        /// <summary>
        /// Reports only whether the final status was a success; the response body is never read.
        /// The lambda returns a new message on every call, so the helper is never handed a message
        /// that was already sent.
        /// </summary>
        private async Task<bool> SendFolderMutationAsync(HttpMethod method, string folderId, string suffix, object body)
        {
            try
            {
                string path = $"/conversation-folders/{Uri.EscapeDataString(folderId)}" + suffix;
                using var response = await ApiRequestHelper.SendWithAuthRetryAsync(
                    _httpClient,
                    () => body == null ? CreateRequest(method, path) : CreateJsonRequest(method, path, body));
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string path)
        {
            // Trailing slashes are trimmed, so a configured URL with or without one gives a single
            // slash before api.
            string serverUrl = ServerConfig.GetServerUrl().TrimEnd('/');
            var request = new HttpRequestMessage(method, $"{serverUrl}/api{path}");

            string token = ServerConfig.GetToken();
            // Without a token the request goes out with no Authorization header, not with an empty
            // bearer value.
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            return request;
        }

        private HttpRequestMessage CreateJsonRequest(HttpMethod method, string path, object body)
        {
            var request = CreateRequest(method, path);
            // Newtonsoft serializes anonymous objects using their property names as written, so {
            // name } becomes a name field.
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return request;
        }

        private sealed class ChatFolderListResponse
        {
            [JsonProperty("folders")]
            public List<ChatFolder> Folders { get; set; }
        }

        /// <summary>
        /// Covers both create-response shapes: a nested folder object or a bare id.
        /// </summary>
        private sealed class ChatFolderResponse
        {
            [JsonProperty("folder")]
            public ChatFolder Folder { get; set; }

            [JsonProperty("id")]
            public string Id { get; set; }
        }

        /// <summary>
        /// Public because GetFolderSessionsCompleteAsync returns it. Version and UpdatedAt are the
        /// sync tokens that method compares.
        /// </summary>
        public sealed class FolderSessionsResponse
        {
            [JsonProperty("sessions")]
            public List<SessionInfo> Sessions { get; set; }

            [JsonProperty("version")]
            public string Version { get; set; }

            [JsonProperty("updatedAt")]
            public string UpdatedAt { get; set; }
        }

        /// <summary>
        /// Flat cached form. Without JsonProperty names the JSON keys are the property names
        /// themselves, so renaming a property stops older cached entries from filling it.
        /// </summary>
        private sealed class CachedFolder
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public int SessionCount { get; set; }
            public bool IsExpanded { get; set; }
            public List<string> SessionIds { get; set; }
        }
    }
}
