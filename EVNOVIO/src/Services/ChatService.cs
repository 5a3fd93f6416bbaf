/*
 * Talks to the chat server through authorized requests built by CreateRequest: sessions, messages,
 * user config and memories, with a 401 answer raising OnUnauthorized. Session lists are cached in
 * LocalSettings, and session messages as JSON files in the local cache folder, both keyed by a
 * 32-bit string hash. Chat images are cached under the SHA-256 of their URL, and concurrent
 * requests for one URL share a single download task. Stream cancellation sources and the
 * stream-to-session map share _streamLock. Client-side tools run from server events, after asking
 * UI subscribers for permission and a working folder.
 */
using EVNOVIO.Helpers;
using EVNOVIO.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;

namespace EVNOVIO.Services
{
    public partial class ChatService
    {
        public const string ImportedOfficialSessionKind = "official_imported";

        private readonly HttpClient _externalImageHttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// The constructor is private, so code outside this class reaches the service only through
        /// this property.
        /// </summary>
        public static ChatService Instance => _instance.Value;

        // 全局事件，UI 订阅后用于渲染
        public event Action<Guid, ChatEvent> OnEventReceived;
        /// <summary>
        /// The bool reports success; NotifyStreamError raises it with false right after OnError.
        /// </summary>
        public event Action<Guid, bool> OnStreamCompleted;
        public event Action<Guid, string> OnError;
        /// <summary>
        /// Raised whenever an API call gets HTTP 401, before that call throws
        /// UnauthorizedAccessException or returns an empty tuple.
        /// </summary>
        public event Action OnUnauthorized;
        public event Action<string> OnSessionDeleted;
        /// <summary>
        /// Every subscriber is invoked and awaited by RequestToolPermissionAsync, so each handler
        /// must return a task that completes.
        /// </summary>
        public event Func<string, string, string, Task<ToolPermissionDecision>> OnToolPermissionRequested;
        /// <summary>
        /// Each subscriber's task is awaited by RequestWorkingDirectoryAsync; a subscriber that
        /// never completes blocks the tool call that asked for the folder.
        /// </summary>
        public event Func<Task<string>> OnWorkingDirectoryRequested;
        /// <summary>
        /// Carries the file id that HandlePendingClientToolAsync returns for a successful
        /// create_artifact call.
        /// </summary>
        public event Action<Guid, string> OnClientArtifactCreated;
        public event Action<Guid, string, string> OnSettingChanged;
        public event Action<Guid, JObject> OnToolAsk;          // AI 调用 AskUserQuestion-Local
        public event Action<Guid, ChatMessage> OnToolHistoryMessage;  // 工具调用存入历史

        /// <summary>
        /// 20 × 1024 × 1024 = 20,971,520 bytes.
        /// </summary>
        private const ulong MaximumUploadSize = 20UL * 1024 * 1024;
        /// <summary>
        /// On cache reads, an image file of 0 bytes or over 20,971,520 bytes is deleted and treated
        /// as not cached.
        /// </summary>
        private const long MaximumGeneratedImageSize = 20L * 1024 * 1024;
        private const string GeneratedImageCacheFolderName = "GeneratedImages";
        private const string FileDownloadCacheFolderName = "FileDownloads";
        /// <summary>
        /// The full settings key is this prefix plus the image cache key, and its value is the
        /// content type saved for that file.
        /// </summary>
        private const string GeneratedImageCacheContentTypeKeyPrefix = "LORLEVEL_GeneratedImageContentType_";
        private const string SessionMessagesCacheFolderName = "SessionMessages";
        /// <summary>
        /// Guards _activeImageDownloads, which is a plain Dictionary and is not safe for concurrent
        /// use without it.
        /// </summary>
        private readonly object _imageDownloadLock = new object();
        /// <summary>
        /// Holds, per stream, the refusal JSON from the first denied permission or folder request;
        /// later sensitive tools and folder requests in that stream return it without asking again.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, string> _permissionBlockedStreams = new ConcurrentDictionary<Guid, string>();
        private readonly SemaphoreSlim _chatLogLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// A SemaphoreSlim rather than lock, because the guarded work awaits file I/O; the count of
        /// 1 lets only one save or clear run at a time.
        /// </summary>
        private readonly SemaphoreSlim _messageCacheLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Keyed by image cache key, so a second request for a URL already downloading awaits the
        /// same task instead of starting another.
        /// </summary>
        private readonly Dictionary<string, Task<ImageDownloadResult>> _activeImageDownloads =
            new Dictionary<string, Task<ImageDownloadResult>>();

        // HttpClient 应全局复用，避免 socket 耗尽
        private HttpClient _httpClient;
        /// <summary>
        /// Used for streamed replies; see the constructor for its timeout.
        /// </summary>
        private HttpClient _streamHttpClient;

        private ChatService()
        {
            _httpClient = new HttpClient();
            // Three minutes bounds each ordinary API call made through _httpClient.
            _httpClient.Timeout = TimeSpan.FromMinutes(3);
            _streamHttpClient = new HttpClient();
            // No timeout, because a streamed reply may run longer than any fixed limit; a stream
            // ends only through its cancellation token source or the server closing it.
            _streamHttpClient.Timeout = Timeout.InfiniteTimeSpan;
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string url)
        {
            // A path starting with "/" is joined to the server URL with its trailing slashes
            // trimmed, so a server URL ending in "/" plus "/api/chat/sessions" gives one slash
            // between them; any other string is used as the full URL.
            var request = new HttpRequestMessage(method, url.StartsWith("/") ? ServerConfig.GetServerUrl().TrimEnd('/') + url : url);
            // The Bearer header is added only when a token exists, so requests made before sign-in
            // go out without Authorization.
            var token = ServerConfig.GetToken();
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            ClientIdentity.AddHeaders(request);
            return request;
        }

        /// <summary>
        /// Guards the three stream collections below; each method that reads or writes them holds
        /// it for the whole access.
        /// </summary>
        private readonly object _streamLock = new object();
        private readonly Dictionary<Guid, CancellationTokenSource> _activeStreamCancellations = new Dictionary<Guid, CancellationTokenSource>();
        private readonly Dictionary<Guid, string> _streamSessionIds = new Dictionary<Guid, string>();
        /// <summary>
        /// Keeps the order in which streams were first remembered, so eviction can find the oldest
        /// entry.
        /// </summary>
        private readonly List<Guid> _streamSessionIdOrder = new List<Guid>();

        /// <summary>
        /// RememberStreamSessionLocked trims the remembered stream-to-session map back to this
        /// count.
        /// </summary>
        private const int MaxRememberedStreamSessions = 32;
        private const string SessionsCacheKeyPrefix = "LORLEVEL_SessionsCache_";
        /// <summary>
        /// Each save, load and clear of the session list removes this key, so only the scoped keys
        /// remain.
        /// </summary>
        private const string LegacySessionsCacheKey = "LORLEVEL_SessionsCache";

        // UploadSingleFileReportedAsync (ChatService.LocalContextAndUpload.cs) does this job with the program's own upload
        // types (the server's {file} answer, the 20 MB cap, the account scope).
        public Task<UploadResult> UploadFileAsync(StorageFile file, CancellationToken cancellationToken = default)
            => UploadSingleFileReportedAsync(file, cancellationToken);

        /// <summary>
        /// Server text wins whenever it is non-blank; otherwise the status picks the message, with
        /// 401 and 403 sharing one, and any other code such as 500 giving "上传失败（HTTP 500）。".
        /// </summary>
        private static string BuildUploadErrorMessage(int statusCode, string serverError)
        {
            if (!string.IsNullOrWhiteSpace(serverError))
                return serverError;

            switch (statusCode)
            {
                case 401:
                case 403:
                    return "登录已失效，请重新登录后再上传。";
                case 429:
                    return "上传太频繁，请稍后再试。";
                case 413:
                    return "文件超出服务器允许的大小上限。";
                default:
                    return $"上传失败（HTTP {statusCode}）。";
            }
        }

        /// <summary>
        /// Only HttpRequestException maps to the network message; every other exception shows its
        /// own Message after the prefix.
        /// </summary>
        private static string GetUploadExceptionMessage(Exception ex)
        {
            if (ex is HttpRequestException)
                return "网络连接失败，请检查网络后重试。";

            return "上传时发生错误：" + ex.Message;
        }

        /// <summary>
        /// A blank URL returns NotCached without any network or cache access; a relative URL or a
        /// scheme other than http or https throws ArgumentException, and the catch rethrows it
        /// unchanged.
        /// </summary>
        public async Task<ImageDownloadResult> GetGeneratedImageAsync(
            string imageUrl,
            IProgress<int> progress = null,
            bool notifyOnDownload = true)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(imageUrl))
                    return ImageDownloadResult.NotCached();

                if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out var imageUri) ||
                    (!string.Equals(imageUri.Scheme, "http", StringComparison.OrdinalIgnoreCase) &&
                     !string.Equals(imageUri.Scheme, "https", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ArgumentException("imageUrl 必须是 HTTP 或 HTTPS URL", nameof(imageUrl));
                }

                return await GetChatImageAsync(imageUrl, progress, notifyOnDownload, isExternal: false);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Unlike GetGeneratedImageAsync, a blank URL also throws here, because TryCreate fails on
        /// it; the method is not async, so the ArgumentException is thrown at the call rather than
        /// inside the returned task.
        /// </summary>
        public Task<ImageDownloadResult> GetSearchImageAsync(string imageUrl, IProgress<int> progress = null)
        {
            if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out var imageUri) ||
                (!string.Equals(imageUri.Scheme, "http", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(imageUri.Scheme, "https", StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("搜索图片地址必须是 HTTP 或 HTTPS URL", nameof(imageUrl));
            }

            return GetChatImageAsync(imageUrl, progress, notifyOnDownload: false, isExternal: true);
        }

        /// <summary>
        /// Order matters: the disk cache is checked first, then the in-flight table, and only then
        /// is a new download started. A caller that joins an existing download gets the result of
        /// the task created with the first caller's progress and notifyOnDownload values.
        /// </summary>
        private async Task<ImageDownloadResult> GetChatImageAsync(
            string imageUrl,
            IProgress<int> progress,
            bool notifyOnDownload,
            bool isExternal)
        {
            string cacheKey = GetGeneratedImageCacheKey(imageUrl);
            var cached = await TryGetCachedGeneratedImageAsync(cacheKey);
            if (cached != null)
                return cached;

            bool created = false;
            Task<ImageDownloadResult> downloadTask;
            lock (_imageDownloadLock)
            {
                if (!_activeImageDownloads.TryGetValue(cacheKey, out downloadTask))
                {
                    downloadTask = DownloadGeneratedImageAsync(
                        imageUrl, cacheKey, isExternal, progress, notifyOnDownload);
                    // The task is stored while the lock is still held, so two callers racing on
                    // the same key cannot both create a download.
                    _activeImageDownloads[cacheKey] = downloadTask;
                    created = true;
                }
            }

            try
            {
                return await downloadTask;
            }
            finally
            {
                // Only the caller that created the task removes it, and only if the table still
                // holds that same task, so an entry stored later under the same key is left in
                // place.
                if (created)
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

        /// <summary>
        /// Returns null when the cache folder or the "{key}.img" file is missing or the file size
        /// is out of range; any I/O exception is rethrown to the caller.
        /// </summary>
        private async Task<ImageDownloadResult> TryGetCachedGeneratedImageAsync(string cacheKey)
        {
            try
            {
                var folder = await GetGeneratedImageCacheFolderAsync(createIfMissing: false);
                if (folder == null)
                    return null;

                var file = await folder.TryGetItemAsync($"{cacheKey}.img") as StorageFile;
                if (file == null)
                    return null;

                var properties = await file.GetBasicPropertiesAsync();
                if (properties.Size == 0 || properties.Size > MaximumGeneratedImageSize)
                {
                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    return null;
                }

                return ImageDownloadResult.Cached(file, await ReadCachedContentTypeAsync(file));
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static async Task<StorageFolder> GetGeneratedImageCacheFolderAsync(bool createIfMissing)
        {
            var cacheFolder = ApplicationData.Current.LocalCacheFolder;
            // With createIfMissing false this never creates anything and yields null when the
            // folder is absent or the name belongs to a file.
            return createIfMissing
                ? await cacheFolder.CreateFolderAsync(GeneratedImageCacheFolderName, CreationCollisionOption.OpenIfExists)
                : await cacheFolder.TryGetItemAsync(GeneratedImageCacheFolderName) as StorageFolder;
        }

        // DownloadGeneratedImageAsync stores the content type under the cache key (the file's name).
        private static Task<string> ReadCachedContentTypeAsync(StorageFile file)
        {
            // For a file named "abc.img" the key suffix is "abc", which is the cache key the
            // download used; a missing or non-string value gives null.
            var key = GeneratedImageCacheContentTypeKeyPrefix + Path.GetFileNameWithoutExtension(file.Name);
            return Task.FromResult(ApplicationData.Current.LocalSettings.Values[key] as string);
        }

        private static string GetGeneratedImageCacheKey(string imageUrl)
        {
            // The URL is hashed as UTF-8 with SHA-256 and hex-encoded, so the same URL always maps
            // to the same 64-character file name, whatever characters it contains.
            var buffer = CryptographicBuffer.ConvertStringToBinary(imageUrl, BinaryStringEncoding.Utf8);
            return CryptographicBuffer.EncodeToHexString(
                HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256).HashData(buffer));
        }

        // ── API ──

        public async Task<List<ChatMessage>> GetSessionMessagesAsync(string sessionId)
        {
            var req = CreateRequest(HttpMethod.Get, $"/api/chat/sessions/{sessionId}/messages");
            var response = await _httpClient.SendAsync(req);
            // Unauthorized raises the event and throws; any other failure status throws
            // HttpRequestException from EnsureSuccessStatusCode.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { OnUnauthorized?.Invoke(); throw new UnauthorizedAccessException(); }
            response.EnsureSuccessStatusCode();

            var json = JsonConvert.DeserializeObject<SessionMessagesResponse>(await response.Content.ReadAsStringAsync());
            // A missing body or message list becomes an empty list before the research-history
            // filter runs.
            var messages = await PreserveResearchHistoryAsync(sessionId, json?.Messages ?? new List<ChatMessage>());
            foreach (var msg in messages)
            {
                if (msg == null)
                    continue;

                // This copies refs only when Attachments is null; an empty Attachments list is
                // left for NormalizeMessageAttachments on the next line.
                if (msg.Attachments == null && msg.AttachmentRefs != null)
                    msg.Attachments = msg.AttachmentRefs;
            }

            NormalizeMessageAttachments(messages);
            return messages;
        }

        /// <summary>
        /// When the local cache holds any message with ResearchProgress, the server list is
        /// returned without nulls and without messages carrying ResearchProgress; otherwise the
        /// server list is returned as it came, with null becoming an empty list.
        /// </summary>
        private async Task<List<ChatMessage>> PreserveResearchHistoryAsync(
            string sessionId,
            List<ChatMessage> messages)
        {
            // The anonymous array fixes the element type so the query below can be assigned to
            // this variable; clearing it at once leaves the list empty if nothing is read.
            var cachedProgress = new[]
            {
                new { Role = "", Content = "", ClientId = "" },
                new { Role = "", Content = "", ClientId = "" },
            }.ToList();
            cachedProgress.Clear();

            try
            {
                var cached = await LoadSessionMessagesFromCacheAsync(sessionId);
                cachedProgress = (cached ?? new List<ChatMessage>())
                    .Where(IsCachedResearchProgress)
                    .Select(message => new
                    {
                        Role = message.Role,
                        Content = message.Content,
                        ClientId = message.ToolCallId
                    })
                    .ToList();
            }
            catch (Exception)
            {
                // A failed cache read counts as no cached progress, so the server list is then
                // returned unfiltered.
                cachedProgress.Clear();
            }

            if (cachedProgress.Count == 0)
                return messages ?? new List<ChatMessage>();

            return (messages ?? new List<ChatMessage>())
                .Where(message => message != null && !IsCachedResearchProgress(message))
                .ToList();
        }

        // Research progress is kept on the message that asked for it (cx_research_progress), a
        // client-side record that the stream request never sends to the server.
        internal static bool IsCachedResearchProgress(ChatMessage message) => message?.ResearchProgress != null;

        private static void NormalizeMessageAttachments(List<ChatMessage> messages)
        {
            if (messages == null)
                return;

            foreach (var msg in messages)
            {
                if (msg == null)
                    continue;

                // Refs replace Attachments only when Attachments is null or empty and refs hold at
                // least one item, so existing attachments are never overwritten.
                if ((msg.Attachments == null || msg.Attachments.Count == 0)
                    && msg.AttachmentRefs != null && msg.AttachmentRefs.Count > 0)
                {
                    msg.Attachments = msg.AttachmentRefs;
                }
            }
        }

        /// <summary>
        /// Both tuple fields are null after a 401; a failure status gives a null config with the
        /// server's message, or the fallback when the body has none.
        /// </summary>
        public async Task<(UserConfig Config, string ErrorMessage)> GetUserConfigAsync()
        {
            var request = CreateRequest(HttpMethod.Get, "/api/user/config");
            var response = await _httpClient.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                OnUnauthorized?.Invoke();
                return (null, null);
            }

            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return (null, GetServerMessage(responseBody, "获取用户配置失败"));
            }

            var config = JsonConvert.DeserializeObject<UserConfig>(responseBody);
            return (config, null);
        }

        public async Task<(bool Success, List<UserMemory> Memories, string ErrorMessage)> SaveUserConfigAsync(UserConfig config)
        {
            var request = CreateRequest(HttpMethod.Put, "/api/user/config");
            // The whole config object is serialized as the JSON body of the PUT.
            request.Content = new StringContent(
                JsonConvert.SerializeObject(config),
                Encoding.UTF8,
                "application/json");
            var response = await _httpClient.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                OnUnauthorized?.Invoke();
                return (false, null, null);
            }

            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return (false, null, GetServerMessage(responseBody, "保存用户配置失败"));
            }

            var result = JsonConvert.DeserializeObject<MemoryResponse>(responseBody);
            // The success body is read as a MemoryResponse, and a missing memory list becomes an
            // empty one, so a success never returns null memories.
            return (true, result?.Memories ?? new List<UserMemory>(), null);
        }

        public async Task<(bool Success, List<UserMemory> Memories, string ErrorMessage)> GetUserMemoriesAsync()
        {
            var request = CreateRequest(HttpMethod.Get, "/api/user/memories");
            var response = await _httpClient.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                OnUnauthorized?.Invoke();
                return (false, null, null);
            }

            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return (false, null, GetServerMessage(responseBody, "获取记忆失败"));
            }

            var result = JsonConvert.DeserializeObject<MemoryResponse>(responseBody);
            return (true, result?.Memories ?? new List<UserMemory>(), null);
        }

        public Task<(bool Success, List<UserMemory> Memories, string ErrorMessage)> AddUserMemoryAsync(string content)
        {
            return SendUserMemoryRequestAsync(
                HttpMethod.Post,
                "/api/user/memories",
                new { memory = content });
        }

        public Task<(bool Success, List<UserMemory> Memories, string ErrorMessage)> DeleteUserMemoryAsync(int memoryId)
        {
            return SendUserMemoryRequestAsync(
                HttpMethod.Delete,
                $"/api/user/memories/{memoryId}",
                null);
        }

        /// <summary>
        /// Shared by the add and delete calls: a body is attached only when one is given, which
        /// leaves the DELETE request without content.
        /// </summary>
        private async Task<(bool Success, List<UserMemory> Memories, string ErrorMessage)> SendUserMemoryRequestAsync(
            HttpMethod method,
            string path,
            object body = null)
        {
            var request = CreateRequest(method, path);
            if (body != null)
            {
                request.Content = new StringContent(
                    JsonConvert.SerializeObject(body),
                    Encoding.UTF8,
                    "application/json");
            }

            var response = await _httpClient.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                OnUnauthorized?.Invoke();
                return (false, null, null);
            }

            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return (false, null, GetServerMessage(responseBody, "请求失败"));
            }

            var result = JsonConvert.DeserializeObject<MemoryResponse>(responseBody);
            return (true, result?.Memories ?? new List<UserMemory>(), null);
        }

        /// <summary>
        /// Error is preferred over Message; the fallback is used when both are null or the body is
        /// not JSON, while an empty Error string is returned as it is.
        /// </summary>
        private static string GetServerMessage(string responseBody, string fallback)
        {
            try
            {
                var result = JsonConvert.DeserializeObject<MemoryResponse>(responseBody);
                return result?.Error ?? result?.Message ?? fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Returns null for a blank id, a missing folder or a missing file; malformed JSON makes
        /// the deserializer throw to the caller.
        /// </summary>
        private async Task<List<ChatMessage>> ReadSessionMessagesCacheCoreAsync(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
                return null;

            var folder = await GetSessionMessagesCacheFolderAsync(createIfMissing: false);
            if (folder == null)
                return null;

            var file = await folder.TryGetItemAsync(GetSessionMessagesCacheFileName(sessionId)) as StorageFile;
            if (file == null)
                return null;

            string json = await FileIO.ReadTextAsync(file);
            return JsonConvert.DeserializeObject<List<ChatMessage>>(json);
        }

        public async Task SaveSessionMessagesToCacheAsync(string sessionId, List<ChatMessage> messages)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
                return;

            // The semaphore is taken before the try, so the finally releases it only once it has
            // actually been acquired.
            await _messageCacheLock.WaitAsync();
            try
            {
                var folder = await GetSessionMessagesCacheFolderAsync(createIfMissing: true);
                // ReplaceExisting means each save rewrites the whole file; a null message list is
                // written as an empty JSON array.
                var file = await folder.CreateFileAsync(
                    GetSessionMessagesCacheFileName(sessionId),
                    CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(
                    file,
                    JsonConvert.SerializeObject(messages ?? new List<ChatMessage>()));
            }
            catch (Exception)
            {
            }
            finally
            {
                _messageCacheLock.Release();
            }
        }

        /// <summary>
        /// Deletes every file in the message cache folder and returns how many went; a failure part
        /// way leaves the earlier files deleted and rethrows.
        /// </summary>
        public async Task<int> ClearSessionMessagesCacheAsync()
        {
            await _messageCacheLock.WaitAsync();
            try
            {
                var folder = await GetSessionMessagesCacheFolderAsync(createIfMissing: false);
                if (folder == null)
                    return 0;

                int deletedCount = 0;
                var files = await folder.GetFilesAsync();
                foreach (var file in files)
                {
                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    deletedCount++;
                }
                return deletedCount;
            }
            catch (FileNotFoundException)
            {
                // GetSessionMessagesCacheFolderAsync throws when the folder was never created.
                return 0;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _messageCacheLock.Release();
            }
        }

        /// <summary>
        /// A blank id, a missing folder or a missing file does nothing, and any delete error is
        /// swallowed.
        /// </summary>
        public async Task ClearSessionMessagesCacheAsync(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
                return;

            await _messageCacheLock.WaitAsync();
            try
            {
                var folder = await GetSessionMessagesCacheFolderAsync(createIfMissing: false);
                var file = folder == null
                    ? null
                    : await folder.TryGetItemAsync(GetSessionMessagesCacheFileName(sessionId)) as StorageFile;
                if (file != null)
                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch (Exception)
            {
            }
            finally
            {
                _messageCacheLock.Release();
            }
        }

        private static string GetSessionMessagesCacheFileName(string sessionId)
        {
            // The file name is the eight hex digits of GetCacheScopeHash plus ".json", so it
            // depends only on that hash.
            return GetCacheScopeHash(sessionId) + ".json";
        }

        public async Task<List<EVNOVIO.Models.SessionInfo>> GetSessionsAsync()
        {
            var request = CreateRequest(HttpMethod.Get, "/api/chat/sessions");
            var response = await _httpClient.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { OnUnauthorized?.Invoke(); throw new UnauthorizedAccessException(); }
            response.EnsureSuccessStatusCode();
            // A null response body gives an empty list.
            var json = JsonConvert.DeserializeObject<SessionListResponse>(await response.Content.ReadAsStringAsync());
            return json?.Sessions ?? new List<EVNOVIO.Models.SessionInfo>();
        }

        // ============================================================
        // 会话缓存 - 避免每次切换回首页都重新请求服务器
        // ============================================================
        private string GetSessionsCacheKey()
        {
            // With no cache scope the key is empty, and the save and load methods then skip the
            // cache entirely.
            var cacheScope = ServerConfig.GetCacheScope();
            return string.IsNullOrEmpty(cacheScope)
                ? string.Empty
                : SessionsCacheKeyPrefix + GetCacheScopeHash(cacheScope);
        }

        private static string GetCacheScopeHash(string value)
        {
            // A multiply-by-31 rolling hash with overflow allowed: "a" gives 17 × 31 + 97 = 624,
            // formatted as "00000270"; a negative result prints in two's complement, for example
            // -1 as "FFFFFFFF".
            int hash = 17;
            foreach (char c in value)
            {
                unchecked
                {
                    hash = (hash * 31) + c;
                }
            }
            return hash.ToString("X8");
        }

        /// <summary>
        /// 保存会话列表到本地缓存
        /// </summary>
        public void SaveSessionsToCache(List<EVNOVIO.Models.SessionInfo> sessions)
        {
            try
            {
                string cacheKey = GetSessionsCacheKey();
                if (string.IsNullOrEmpty(cacheKey)) return;

                var localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
                localSettings.Values.Remove(LegacySessionsCacheKey);
                // Sessions with kind "temporary_saved" are left out of the cache; a null list is
                // stored as an empty array.
                var json = JsonConvert.SerializeObject(sessions?.FindAll(
                    session => !string.Equals(session.SessionKind, "temporary_saved", StringComparison.OrdinalIgnoreCase)
                ) ?? new List<EVNOVIO.Models.SessionInfo>());
                localSettings.Values[cacheKey] = json;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 从本地缓存加载会话列表
        /// </summary>
        public List<EVNOVIO.Models.SessionInfo> LoadSessionsFromCache()
        {
            try
            {
                string cacheKey = GetSessionsCacheKey();
                if (string.IsNullOrEmpty(cacheKey))
                    return new List<EVNOVIO.Models.SessionInfo>();

                var localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
                localSettings.Values.Remove(LegacySessionsCacheKey);
                if (localSettings.Values.ContainsKey(cacheKey))
                {
                    var json = localSettings.Values[cacheKey]?.ToString();
                    if (!string.IsNullOrEmpty(json))
                    {
                        var list = JsonConvert.DeserializeObject<List<EVNOVIO.Models.SessionInfo>>(json);
                        // The same kind is filtered again on load, so an entry of that kind
                        // already in the cache never reaches the caller.
                        return (list ?? new List<EVNOVIO.Models.SessionInfo>()).FindAll(
                            session => !string.Equals(session.SessionKind, "temporary_saved", StringComparison.OrdinalIgnoreCase)
                        );
                    }
                }
            }
            catch (Exception)
            {
            }
            return new List<EVNOVIO.Models.SessionInfo>();
        }

        /// <summary>
        /// 清除会话列表缓存（用于登出时）
        /// </summary>
        public void ClearSessionsCache()
        {
            try
            {
                string cacheKey = GetSessionsCacheKey();
                // The legacy key is removed even when there is no cache scope, and any settings
                // error is swallowed.
                Windows.Storage.ApplicationData.Current.LocalSettings.Values.Remove(LegacySessionsCacheKey);
                if (!string.IsNullOrEmpty(cacheKey))
                    Windows.Storage.ApplicationData.Current.LocalSettings.Values.Remove(cacheKey);
            }
            catch (Exception)
            {
            }
        }

        // ── 流式管理 ──
        public void CancelStream(Guid streamId)
        {
            lock (_streamLock)
            {
                // An unknown stream id is ignored; Cancel only signals the token, and the entry
                // stays in the table.
                if (_activeStreamCancellations.TryGetValue(streamId, out var cts))
                    cts.Cancel();
            }
        }

        /// <summary>
        /// Signals every active stream at once; the entries themselves are not removed here.
        /// </summary>
        public void CancelCurrentStream() { lock (_streamLock) { foreach (var cts in _activeStreamCancellations.Values) cts.Cancel(); } }

        public bool HasActiveStreams() { lock (_streamLock) { return _activeStreamCancellations.Count > 0; } }

        /// <summary>
        /// Reads and writes collections guarded by _streamLock without taking it, so callers hold
        /// that lock. A blank session id is ignored, and re-remembering a stream updates its id
        /// without changing its place in the order.
        /// </summary>
        private void RememberStreamSessionLocked(Guid streamId, string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
                return;

            if (!_streamSessionIds.ContainsKey(streamId))
                _streamSessionIdOrder.Add(streamId);
            _streamSessionIds[streamId] = sessionId;

            // Once the map passes 32 entries the oldest one is dropped, unless its stream is still
            // active; an active stream is moved to the back and the next oldest is checked.
            while (_streamSessionIdOrder.Count > MaxRememberedStreamSessions)
            {
                var oldestStreamId = _streamSessionIdOrder[0];
                _streamSessionIdOrder.RemoveAt(0);
                if (_activeStreamCancellations.ContainsKey(oldestStreamId))
                    _streamSessionIdOrder.Add(oldestStreamId);
                else
                    _streamSessionIds.Remove(oldestStreamId);
            }
        }

        public string GetStreamSessionId(Guid streamId)
        {
            lock (_streamLock)
            {
                // Returns null for a stream that was never remembered or has been evicted.
                return _streamSessionIds.TryGetValue(streamId, out var sessionId) ? sessionId : null;
            }
        }

        // ── SendMessageAsync: SSE 流式接收 ──
        // StartStreamAsync (ChatService.StartStream.cs) does this job.
        public Task SendMessageAsync(Guid streamId, string sessionId, List<ChatMessage> messages, string model = "auto", bool internetMode = false, bool temporaryChat = false, string quotedContent = null, string quotedRole = null, string workingDirectoryContext = null, ResearchOptions researchOptions = null)
            => StartStreamAsync(streamId, sessionId, messages, model, quotedContent, quotedRole, workingDirectoryContext, researchOptions, temporaryChat, internetMode);

        private static string WithUserContext(ChatMessage message)
        {
            var content = message?.Content ?? string.Empty;
            // Only a user message with a non-empty RequestContext gets it appended after a
            // newline, so "hi" with context "ctx" becomes "hi\nctx"; a null message yields an
            // empty string.
            return !string.Equals(message?.Role, "user", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(message.RequestContext)
                ? content
                : content + "\n" + message.RequestContext;
        }

        private void NotifyStreamError(Guid streamId, string error)
        {
            // The error is raised before completion, so handlers have the error text when the
            // failed completion arrives.
            OnError?.Invoke(streamId, error);
            OnStreamCompleted?.Invoke(streamId, false);
        }

        private void LogChatRequest(string json)
        {
            try
            {
                // The task is discarded, so this catch sees only an exception thrown synchronously
                // by the call.
                _ = PersistChatRequestLogAsync(json);
            }
            catch (Exception)
            {
            }
        }

        private void LogStreamEvent(string kind, long count = 1)
        {
            DiagnosticLog.Write("stream", kind, count);
        }

        private Task PersistChatRequestLogAsync(string json)
        {
            // Never persist prompts or media URLs. Preserve only the operational size signal.
            DiagnosticLog.Write("chat", "request", json?.Length ?? 0);
            return Task.CompletedTask;
        }

        private static string GetStreamErrorMessage(Exception exception)
        {
            // The whole inner-exception chain is searched for the reset code; the HResult is cast
            // to uint so it compares against the unsigned constant.
            for (var current = exception; current != null; current = current.InnerException)
            {
                switch (unchecked((uint)current.HResult))
                {
                    case 0x80072EFF: // WININET_E_CONNECTION_RESET
                        return "网络连接中断，未能接收完整回复。";
                }
            }

            // Any other error shows only the outermost exception's message after the prefix.
            return "发送失败: " + exception.Message;
        }

        private static string FormatServerErrorBody(int statusCode, string errorBody)
        {
            if (string.IsNullOrWhiteSpace(errorBody))
                return $"服务器返回 {statusCode}: 请求失败。";

            try
            {
                var json = JObject.Parse(errorBody);
                // Looks in order at a top-level "message", then "error.message", then an "error"
                // string; a body such as {"error":{"message":"x"}} with status 400 gives "服务器返回
                // 400: x".
                var message = json.Value<string>("message")
                    ?? json.SelectToken("error.message")?.Value<string>()
                    ?? json.Value<string>("error");
                if (!string.IsNullOrWhiteSpace(message))
                    return $"服务器返回 {statusCode}: {message}";
            }
            catch (JsonException)
            {
                // 保留原始响应体，便于安全网关和服务器错误调试。
            }

            // A body that is not JSON, or JSON with none of those fields, is shown as it came
            // after the status.
            return $"服务器返回 {statusCode}: {errorBody}";
        }

        /// <summary>
        /// Runs a tool the server hands to the client (tool_pending_client), records its result in
        /// the tool history and posts it back, so the server's reply goes on. Every outcome, a
        /// refusal or a failure included, is sent back as the tool's JSON result. Returns the file
        /// id of a created artifact, which the stream hands to OnClientArtifactCreated; setting
        /// undo and ask cards are raised here.
        /// </summary>
        internal async Task<string> HandlePendingClientToolAsync(Guid streamId, string sessionId, ChatEvent chatEvent, CancellationToken cancellationToken)
        {
            // A null tool call id or tool name becomes an empty string, and the parameters are
            // serialized once in compact form for progress and history.
            string toolCallId = chatEvent.ToolCallId ?? string.Empty;
            string toolName = chatEvent.Tool ?? string.Empty;
            JObject parameters = ParseClientToolParameters(chatEvent.Parameters);
            string arguments = parameters.ToString(Formatting.None);
            string summary = SummarizeClientTool(toolName, parameters);
            string result;
            try
            {
                // The "calling" progress is raised before the tool runs, and a matching "result"
                // or "error" follows it afterwards.
                NotifyWorkProgress(streamId, "calling", toolName, summary, arguments, string.Empty);
                result = await RunClientToolAsync(streamId, sessionId, toolName, parameters, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An exception becomes a TOOL_FAILED result, so the server still receives an
                // answer for this tool call.
                result = JsonConvert.SerializeObject(new { success = false, error_code = "TOOL_FAILED", message = ex.Message });
            }

            // Failure is judged by the exact text "success":false in the result, which matches the
            // compact JSON that Newtonsoft produces by default.
            bool failed = result.Contains("\"success\":false");
            NotifyWorkProgress(streamId, failed ? "error" : "result", toolName, summary, arguments, result);
            // The history entry prefixes the result with the tool name in brackets, for example
            // "[read_file] {...}".
            NotifyToolHistory(streamId, new JObject { ["role"] = "tool", ["tool_call_id"] = toolCallId, ["content"] = $"[{toolName}] {result}" });
            // The result is sent to the server before any follow-up card or artifact id is
            // produced.
            await SendAgentToolResultAsync(chatEvent.RequestId, toolCallId, result, cancellationToken).ConfigureAwait(false);

            if (!string.Equals(toolName, "create_artifact", StringComparison.Ordinal))
            {
                NotifyToolFollowups(streamId, toolCallId, toolName, arguments, result, string.Empty);
                return null;
            }
            // create_artifact raises no follow-ups; a failed call returns null, and a successful
            // one returns the file_id field of its result.
            return failed ? null : JObject.Parse(result).Value<string>("file_id");
        }

        /// <summary>
        /// The result JSON of one client tool call. A tool the client does not run, a sensitive tool
        /// the user did not allow, and a missing working folder the user did not choose each give a
        /// refusal without running anything; after a refusal, later sensitive tools and folder
        /// requests of the same stream get the same refusal without asking again.
        /// evnovio_setting needs no working folder.
        /// </summary>
        private async Task<string> RunClientToolAsync(Guid streamId, string sessionId, string toolName, JObject parameters, CancellationToken cancellationToken)
        {
            // Checks run in order: an unknown tool is refused first, then a sensitive tool is
            // asked about, then the working folder is resolved, and only then does the tool
            // execute.
            if (!IsClientExecutedTool(toolName))
                return JsonConvert.SerializeObject(new { success = false, error_code = "UNKNOWN_TOOL" });

            if (IsSensitiveClientTool(toolName, parameters))
            {
                if (_permissionBlockedStreams.TryGetValue(streamId, out var blocked))
                    return blocked;
                var decision = await RequestToolPermissionAsync(
                        toolName,
                        BuildClientToolPermissionDescription(toolName, parameters),
                        BuildClientToolPermissionFullDetail(toolName, parameters)).ConfigureAwait(false);
                if (!ToolPermissionResult.IsAllowed(decision))
                    return _permissionBlockedStreams[streamId] = ToolPermissionResult.Serialize(decision, "tool");
            }

            StorageFolder folder = null;
            // The name test ignores case here, while the create_artifact check in
            // HandlePendingClientToolAsync is case-sensitive.
            if (!string.Equals(toolName, "evnovio_setting", StringComparison.OrdinalIgnoreCase))
            {
                folder = await GetStorageFolderForWorkingDirectoryOnUIThreadAsync(sessionId).ConfigureAwait(false);
                if (folder == null)
                {
                    if (_permissionBlockedStreams.TryGetValue(streamId, out var blocked))
                        return blocked;
                    // The page binds the folder the user picks to this session and answers with its
                    // path, or with "permission:..." when the user did not choose one.
                    var chosen = await RequestWorkingDirectoryAsync().ConfigureAwait(false);
                    if (string.IsNullOrEmpty(chosen) || chosen.StartsWith("permission:", StringComparison.OrdinalIgnoreCase))
                        return _permissionBlockedStreams[streamId] = ToolPermissionResult.FromDirectoryChoice(chosen);
                    // The folder is looked up again after the user's choice, because the page
                    // binds the chosen folder to the session.
                    folder = await GetStorageFolderForWorkingDirectoryOnUIThreadAsync(sessionId).ConfigureAwait(false);
                    if (folder == null)
                        return JsonConvert.SerializeObject(new { success = false, error_code = "NO_WORKING_DIRECTORY", message = "尚未设置工作目录。请先在附件菜单中开启「本地电脑」并选择工作目录。" });
                }
            }

            return await OfficialTools.ExecuteAsync(toolName, parameters, folder, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Every open chat page (one per window) hears a permission request, and a page that runs
        /// no stream answers Ignored at once; the answer that counts is the first other one.
        /// </summary>
        private async Task<ToolPermissionDecision> RequestToolPermissionAsync(string toolName, string description, string fullDetail)
        {
            // All handlers run at once and every answer is awaited; with no handler the result is
            // Ignored, with answers [Ignored, Allowed] it is Allowed, and a throwing handler ends
            // the call as TOOL_FAILED.
            var handlers = OnToolPermissionRequested?.GetInvocationList() ?? new Delegate[0];
            var decisions = await Task.WhenAll(handlers.Select(handler =>
                ((Func<string, string, string, Task<ToolPermissionDecision>>)handler)(toolName, description, fullDetail))).ConfigureAwait(false);
            return decisions.FirstOrDefault(decision => decision != ToolPermissionDecision.Ignored, ToolPermissionDecision.Ignored);
        }

        /// <summary>The working-directory request, answered the same way ("permission:ignored" by the others).</summary>
        private async Task<string> RequestWorkingDirectoryAsync()
        {
            var handlers = OnWorkingDirectoryRequested?.GetInvocationList() ?? new Delegate[0];
            var choices = await Task.WhenAll(handlers.Select(handler => ((Func<Task<string>>)handler)())).ConfigureAwait(false);
            // With no handler the result is "permission:ignored", which RunClientToolAsync records
            // as a refusal for the stream.
            return choices.FirstOrDefault(choice => choice != "permission:ignored", "permission:ignored");
        }
    }
}
