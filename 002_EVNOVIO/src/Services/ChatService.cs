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

        public static ChatService Instance => _instance.Value;

        // 全局事件，UI 订阅后用于渲染
        public event Action<Guid, ChatEvent> OnEventReceived;
        public event Action<Guid, bool> OnStreamCompleted;
        public event Action<Guid, string> OnError;
        public event Action OnUnauthorized;
        public event Action<string> OnSessionDeleted;
        public event Func<string, string, string, Task<ToolPermissionDecision>> OnToolPermissionRequested;
        public event Func<Task<string>> OnWorkingDirectoryRequested;
        public event Action<Guid, string> OnClientArtifactCreated;
        public event Action<Guid, string, string> OnSettingChanged;
        public event Action<Guid, JObject> OnToolAsk;          // AI 调用 AskUserQuestion-Local
        public event Action<Guid, ChatMessage> OnToolHistoryMessage;  // 工具调用存入历史

        private const ulong MaximumUploadSize = 20UL * 1024 * 1024;
        private const long MaximumGeneratedImageSize = 20L * 1024 * 1024;
        private const string GeneratedImageCacheFolderName = "GeneratedImages";
        private const string FileDownloadCacheFolderName = "FileDownloads";
        private const string GeneratedImageCacheContentTypeKeyPrefix = "LORLEVEL_GeneratedImageContentType_";
        private const string SessionMessagesCacheFolderName = "SessionMessages";
        private readonly object _imageDownloadLock = new object();
        private readonly ConcurrentDictionary<Guid, string> _permissionBlockedStreams = new ConcurrentDictionary<Guid, string>();
        private readonly SemaphoreSlim _chatLogLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _messageCacheLock = new SemaphoreSlim(1, 1);
        private readonly Dictionary<string, Task<ImageDownloadResult>> _activeImageDownloads =
            new Dictionary<string, Task<ImageDownloadResult>>();

        // HttpClient 应全局复用，避免 socket 耗尽
        private HttpClient _httpClient;
        private HttpClient _streamHttpClient;

        private ChatService()
        {
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromMinutes(3);
            _streamHttpClient = new HttpClient();
            _streamHttpClient.Timeout = Timeout.InfiniteTimeSpan;
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string url)
        {
            var request = new HttpRequestMessage(method, url);
            var token = ServerConfig.GetToken();
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            ClientIdentity.AddHeaders(request);
            return request;
        }

        private readonly object _streamLock = new object();
        private readonly Dictionary<Guid, CancellationTokenSource> _activeStreamCancellations = new Dictionary<Guid, CancellationTokenSource>();
        private readonly Dictionary<Guid, string> _streamSessionIds = new Dictionary<Guid, string>();
        private readonly List<Guid> _streamSessionIdOrder = new List<Guid>();

        private const int MaxRememberedStreamSessions = 32;
        private const string SessionsCacheKeyPrefix = "LORLEVEL_SessionsCache_";
        private const string LegacySessionsCacheKey = "LORLEVEL_SessionsCache";

        public async Task<UploadResult> UploadFileAsync(StorageFile file, CancellationToken cancellationToken = default)
        {
            try
            {
                using (IInputStream readStream = await file.OpenSequentialReadAsync().AsTask(cancellationToken))
                using (StreamContent streamContent = new StreamContent(readStream.AsStreamForRead()))
                using (var request = CreateRequest(HttpMethod.Post, "/api/chat/upload"))
                using (var formData = new MultipartFormDataContent())
                {
                    streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    formData.Add(streamContent, "file", file.Name);
                    request.Content = formData;

                    using (var response = await _httpClient.SendAsync(request, cancellationToken))
                    {
                        string jsonStr = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            return JsonConvert.DeserializeObject<UploadResult>(jsonStr);
                        }
                        else
                        {
                            string serverError = null;
                            try
                            {
                                var failure = JsonConvert.DeserializeObject<UploadResult>(jsonStr);
                                serverError = failure?.Error;
                            }
                            catch (JsonException)
                            {
                                // 非 JSON 响应（通常是 413 等网关错误），按 HTTP 状态码返回
                            }

                            return new UploadResult
                            {
                                Success = false,
                                Error = BuildUploadErrorMessage((int)response.StatusCode, serverError)
                            };
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return new UploadResult { Success = false, Error = "上传已取消" };
            }
            catch (Exception ex)
            {
                return new UploadResult { Success = false, Error = GetUploadExceptionMessage(ex) };
            }
        }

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

        private static string GetUploadExceptionMessage(Exception ex)
        {
            if (ex is HttpRequestException)
                return "网络连接失败，请检查网络后重试。";

            return "上传时发生错误：" + ex.Message;
        }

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
                    downloadTask = DownloadAndCacheGeneratedImageAsync(
                        imageUrl, cacheKey, progress, notifyOnDownload, isExternal);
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

        public async Task<int> ClearGeneratedImageCacheAsync()
        {
            try
            {
                var localFolder = await GetCacheFolderAsync(createIfMissing: false);
                if (localFolder == null)
                    return 0;

                var folder = await localFolder.TryGetItemAsync(GeneratedImageCacheFolderName) as StorageFolder;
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
            catch (Exception)
            {
                throw;
            }
        }

        private async Task<ImageDownloadResult> TryGetCachedGeneratedImageAsync(string cacheKey)
        {
            try
            {
                var folder = await GetGeneratedImageCacheFolderAsync(createIfMissing: false);
                if (folder == null)
                    return null;

                var file = await folder.TryGetItemAsync($"{cacheKey}.png") as StorageFile;
                if (file == null)
                    return null;

                var properties = await file.GetBasicPropertiesAsync();
                if (properties.Size == 0 || properties.Size > (ulong)MaximumGeneratedImageSize)
                {
                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    return null;
                }

                return ImageDownloadResult.Cached(file.Path, await ReadCachedContentTypeAsync(file));
            }
            catch (Exception)
            {
                throw;
            }
        }

        private async Task<ImageDownloadResult> DownloadAndCacheGeneratedImageAsync(
            string imageUrl,
            string cacheKey,
            IProgress<int> progress,
            bool notifyOnDownload,
            bool isExternal)
        {
            try
            {
                using (var request = isExternal
                    ? new HttpRequestMessage(HttpMethod.Get, imageUrl)
                    : CreateRequest(HttpMethod.Get, imageUrl))
                {
                    long downloadedBytes = 0;
                    var client = isExternal ? _externalImageHttpClient : _httpClient;
                    using (var response = await client.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            OnUnauthorized?.Invoke();
                            throw new UnauthorizedAccessException();
                        }

                        if (!response.IsSuccessStatusCode)
                            throw new HttpRequestException($"生成图片请求失败（HTTP {(int)response.StatusCode}）。");

                        if (response.Content.Headers.ContentLength.HasValue &&
                            response.Content.Headers.ContentLength.Value <= 0)
                        {
                            throw new InvalidOperationException("生成图片已过期，请重新生成。");
                        }

                        var responseStream = await response.Content.ReadAsStreamAsync();
                        string mimeType = null;
                        if (imageUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                        {
                            var mimeMatch = System.Text.RegularExpressions.Regex.Match(
                                imageUrl, @"data:image/([^;,]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (mimeMatch.Success)
                                mimeType = mimeMatch.Groups[1].Value.Trim();
                        }
                        else if (response.Content.Headers.ContentType != null)
                        {
                            mimeType = response.Content.Headers.ContentType.MediaType;
                        }

                        var localFolder = await GetCacheFolderAsync(createIfMissing: true);
                        var folder = await localFolder.CreateFolderAsync(GeneratedImageCacheFolderName, CreationCollisionOption.OpenIfExists);
                        var contentLength = response.Content.Headers.ContentLength;
                        if (contentLength.HasValue && (contentLength.Value < 0 || contentLength.Value > MaximumGeneratedImageSize))
                            throw new InvalidOperationException("生成图片大小无效，请重新生成。");
                        string tempFileName = $"{cacheKey}.{Guid.NewGuid():N}.tmp";

                        using (var networkStream = responseStream)
                        {
                            var file = await folder.CreateFileAsync(tempFileName, CreationCollisionOption.ReplaceExisting);
                            try
                            {
                                bool hasDecodableHeader;
                                using (var writeStream = await file.OpenAsync(FileAccessMode.ReadWrite).AsTask())
                                {
                                    hasDecodableHeader = await CopyImageHeaderPrefixAsync(networkStream, writeStream);
                                }

                                if (hasDecodableHeader)
                                {
                                    try
                                    {
                                        await ValidateImageAsync(file);
                                    }
                                    catch (ArgumentException)
                                    {
                                    }
                                    catch (InvalidOperationException)
                                    {
                                        // 已经通过小样本解码验证的图片不应因后续格式补充数据变慢而失败。
                                    }
                                }

                                if (!hasDecodableHeader)
                                {
                                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                                    if (!string.IsNullOrWhiteSpace(mimeType) && !IsImageMimeType(mimeType))
                                        throw new InvalidOperationException("文件已下载，但不是 Windows 可读取的图片格式。");

                                    ulong downloadedSize = downloadedBytes > 0 ? (ulong)downloadedBytes : 0;
                                    var fallbackFile = await DownloadFileToCacheAsync(
                                        imageUrl, FileDownloadCacheFolderName, progress, notifyOnDownload, isExternal,
                                        followRedirects: !isExternal, allowEmptyContent: isExternal,
                                        cancellationToken: default);
                                    return ImageDownloadResult.Downloaded(fallbackFile.LocalPath, fallbackFile.FileName, downloadedSize, mimeType);
                                }

                                string fullTempFileName = $"{cacheKey}.full.{Guid.NewGuid():N}.tmp";
                                using (var writeFullStream = await file.OpenAsync(FileAccessMode.ReadWrite).AsTask())
                                {
                                    if (contentLength.HasValue)
                                        writeFullStream.Size = (ulong)contentLength.Value;
                                    downloadedBytes = await StreamHelper.ReadWithProgressAsync(
                                        networkStream,
                                        writeFullStream,
                                        progress,
                                        MaximumGeneratedImageSize,
                                        default);
                                    downloadedBytes += WriteImageHeaderPrefix(writeFullStream);
                                    await writeFullStream.FlushAsync();
                                }

                                // Download to a .tmp file first, then rename.
                                try
                                {
                                    var fullTempFile = await folder.CreateFileAsync(fullTempFileName, CreationCollisionOption.ReplaceExisting);
                                    StorageFile downloadedFullFile;
                                    string fileName = cacheKey + ".png";
                                    using (var writeFullStream = await fullTempFile.OpenAsync(FileAccessMode.ReadWrite).AsTask())
                                    {
                                        if (contentLength.HasValue)
                                            writeFullStream.Size = (ulong)contentLength.Value;
                                        downloadedBytes = await StreamHelper.ReadWithProgressAsync(
                                            networkStream,
                                            writeFullStream,
                                            progress,
                                            MaximumGeneratedImageSize,
                                            default);
                                        downloadedBytes += WriteImageHeaderPrefix(writeFullStream);
                                        await writeFullStream.FlushAsync();
                                        downloadedFullFile = await folder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
                                        await writeFullStream.FlushAsync();
                                    }
                                    await fullTempFile.RenameAsync(fileName, NameCollisionOption.ReplaceExisting);
                                    await WriteCachedContentTypeAsync(downloadedFullFile, mimeType);
                                    return ImageDownloadResult.Downloaded(downloadedFullFile.Path, Path.GetFileName(downloadedFullFile.Path), downloadedBytes, mimeType);
                                }
                                catch (Exception)
                                {
                                    // Full download verification is integrity enrichment, not a reason
                                    // to reject an image that Windows can already decode and display.
                                    try { if (ValidateImageAsync(file).Wait(TimeSpan.FromSeconds(5))) return ImageDownloadResult.Downloaded(file.Path, Path.GetFileName(file.Path), (ulong)(downloadedBytes > 0 ? downloadedBytes : new FileInfo(file.Path).Length), mimeType); } catch (Exception) { } throw;
                                }
                            }
                            catch (Exception decodeEx) when (decodeEx.Message.Contains("Could not be decoded") || decodeEx.InnerException?.Message.Contains("Could not be decoded") == true)
                            {
                                System.Diagnostics.Debug.WriteLine($"[ChatService] Convert image failed: {decodeEx.Message}");
                                try
                                {
                                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                                }
                                catch (Exception)
                                {
                                }
                                throw new InvalidOperationException("图片已下载，但当前 Windows 无法解码该格式。");
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static string GetGeneratedImageCacheKey(string imageUrl)
        {
            var buffer = CryptographicBuffer.ConvertStringToBinary(imageUrl, BinaryStringEncoding.Utf8);
            return CryptographicBuffer.EncodeToHexString(
                HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256).HashData(buffer));
        }

        // ── API ──

        public async Task<string> CreateSessionAsync(
            string title = "新对话",
            string model = "auto",
            string sessionKind = "chat")
        {
            var body = new
            {
                title = title,
                model = model,
                session_kind = sessionKind
            };
            var request = CreateRequest(HttpMethod.Post, "/api/chat/sessions");
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = await _httpClient.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { OnUnauthorized?.Invoke(); throw new UnauthorizedAccessException(); }
            response.EnsureSuccessStatusCode();
            var json = JObject.Parse(await response.Content.ReadAsStringAsync());
            return json["session_id"]?.ToString();
        }

        public async Task<List<ChatMessage>> GetSessionMessagesAsync(string sessionId)
        {
            var req = CreateRequest(HttpMethod.Get, $"/api/chat/sessions/{sessionId}/messages");
            var response = await _httpClient.SendAsync(req);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { OnUnauthorized?.Invoke(); throw new UnauthorizedAccessException(); }
            response.EnsureSuccessStatusCode();

            var json = JsonConvert.DeserializeObject<ServerMessageList>(await response.Content.ReadAsStringAsync());
            var messages = await PreserveResearchHistoryAsync(sessionId, json?.Messages ?? new List<ChatMessage>());
            foreach (var msg in messages)
            {
                if (msg == null)
                    continue;

                if (msg.Attachments == null && msg.AttachmentRefs != null)
                    msg.Attachments = msg.AttachmentRefs;
            }

            NormalizeMessageAttachments(messages);
            return messages;
        }

        private async Task<List<ChatMessage>> PreserveResearchHistoryAsync(
            string sessionId,
            List<ChatMessage> messages)
        {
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
                cachedProgress.Clear();
            }

            if (cachedProgress.Count == 0)
                return messages ?? new List<ChatMessage>();

            return (messages ?? new List<ChatMessage>())
                .Where(message => message != null && !IsCachedResearchProgress(message))
                .ToList();
        }

        private static void NormalizeMessageAttachments(List<ChatMessage> messages)
        {
            if (messages == null)
                return;

            foreach (var msg in messages)
            {
                if (msg == null)
                    continue;

                if ((msg.Attachments == null || msg.Attachments.Count == 0)
                    && msg.AttachmentRefs != null && msg.AttachmentRefs.Count > 0)
                {
                    msg.Attachments = msg.AttachmentRefs;
                }
            }
        }

        public async Task<(UserConfig config, string error)> GetUserConfigAsync()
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

        public async Task<(bool success, List<UserMemory> memories, string error)> SaveUserConfigAsync(UserConfig config)
        {
            var request = CreateRequest(HttpMethod.Put, "/api/user/config");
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

            var result = JsonConvert.DeserializeObject<UserConfigSaveResponse>(responseBody);
            return (true, result?.Memories ?? new List<UserMemory>(), null);
        }

        public async Task<(bool success, List<UserMemory> memories, string error)> GetUserMemoriesAsync()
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

            var result = JsonConvert.DeserializeObject<UserMemoryListResponse>(responseBody);
            return (true, result?.Memories ?? new List<UserMemory>(), null);
        }

        public Task<(bool success, List<UserMemory> memories, string error)> AddUserMemoryAsync(string content)
        {
            return SendUserMemoryRequestAsync(
                HttpMethod.Post,
                "/api/user/memories",
                new { memory = content });
        }

        public Task<(bool success, List<UserMemory> memories, string error)> DeleteUserMemoryAsync(int memoryId)
        {
            return SendUserMemoryRequestAsync(
                HttpMethod.Delete,
                $"/api/user/memories/{memoryId}",
                null);
        }

        public Task<(bool success, List<UserMemory> memories, string error)> ClearUserMemoriesAsync()
        {
            return SendUserMemoryRequestAsync(
                HttpMethod.Delete,
                "/api/user/memories",
                null);
        }

        private async Task<(bool success, List<UserMemory> memories, string error)> SendUserMemoryRequestAsync(
            HttpMethod method,
            string path,
            object body)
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

            var result = JsonConvert.DeserializeObject<UserMemoryListResponse>(responseBody);
            return (true, result?.Memories ?? new List<UserMemory>(), null);
        }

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

        public async Task<List<ChatMessage>> LoadSessionMessagesFromCacheAsync(string sessionId)
        {
            try
            {
                return await ReadSessionMessagesCacheCoreAsync(sessionId) ?? new List<ChatMessage>();
            }
            catch (Exception)
            {
                return new List<ChatMessage>();
            }
        }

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

            await _messageCacheLock.WaitAsync();
            try
            {
                var folder = await GetSessionMessagesCacheFolderAsync(createIfMissing: true);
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
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _messageCacheLock.Release();
            }
        }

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

        private async Task<StorageFolder> GetSessionMessagesCacheFolderAsync(bool createIfMissing)
        {
            var localFolder = await GetCacheFolderAsync(createIfMissing);
            if (localFolder == null)
                return null;

            var existing = await localFolder.TryGetItemAsync(SessionMessagesCacheFolderName) as StorageFolder;
            if (existing != null)
                return existing;

            if (createIfMissing)
                return await localFolder.CreateFolderAsync(
                    SessionMessagesCacheFolderName,
                    CreationCollisionOption.OpenIfExists);

            return null;
        }

        private static string GetSessionMessagesCacheFileName(string sessionId)
        {
            return GetCacheScopeHash(sessionId) + ".json";
        }

        public async Task<List<EVNOVIO.Models.SessionInfo>> GetSessionsAsync()
        {
            var request = CreateRequest(HttpMethod.Get, "/api/chat/sessions");
            var response = await _httpClient.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { OnUnauthorized?.Invoke(); throw new UnauthorizedAccessException(); }
            response.EnsureSuccessStatusCode();
            var json = JsonConvert.DeserializeObject<SessionList>(await response.Content.ReadAsStringAsync());
            return json?.Sessions ?? new List<EVNOVIO.Models.SessionInfo>();
        }

        // ============================================================
        // 会话缓存 - 避免每次切换回首页都重新请求服务器
        // ============================================================
        private string GetSessionsCacheKey()
        {
            var cacheScope = ServerConfig.GetCacheScope();
            return string.IsNullOrEmpty(cacheScope)
                ? string.Empty
                : SessionsCacheKeyPrefix + GetCacheScopeHash(cacheScope);
        }

        private static string GetCacheScopeHash(string value)
        {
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
                Windows.Storage.ApplicationData.Current.LocalSettings.Values.Remove(LegacySessionsCacheKey);
                if (!string.IsNullOrEmpty(cacheKey))
                    Windows.Storage.ApplicationData.Current.LocalSettings.Values.Remove(cacheKey);
            }
            catch (Exception)
            {
            }
        }

        public async Task<bool> DeleteSessionAsync(string sessionId)
        {
            var request = CreateRequest(HttpMethod.Delete, $"/api/chat/sessions/{sessionId}");
            var response = await _httpClient.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { OnUnauthorized?.Invoke(); throw new UnauthorizedAccessException(); }
            return response.IsSuccessStatusCode;
        }

        public async Task<RenameSessionResult> RenameSessionAsync(string sessionId, string title)
        {
            var payload = JsonConvert.SerializeObject(new { title });
            var request = CreateRequest(HttpMethod.Patch, $"/api/chat/sessions/{Uri.EscapeDataString(sessionId)}");
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

            using (var response = await _httpClient.SendAsync(request))
            {
                string responseBody = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    OnUnauthorized?.Invoke();
                    throw new UnauthorizedAccessException();
                }

                if (!response.IsSuccessStatusCode)
                {
                    switch ((int)response.StatusCode)
                    {
                        case 404:
                            return new RenameSessionResult(
                                false,
                                "该会话已不可用。",
                                RenameSessionFailureKind.Unavailable,
                                HttpStatusCode.NotFound);
                        case 409:
                            return new RenameSessionResult(
                                false,
                                "该会话已更新，请刷新后再试。",
                                RenameSessionFailureKind.Conflict,
                                HttpStatusCode.Conflict);
                        case 410:
                            return new RenameSessionResult(
                                false,
                                "该会话已被删除。",
                                RenameSessionFailureKind.Gone,
                                HttpStatusCode.Gone);
                        case 400:
                            return new RenameSessionResult(
                                false,
                                GetServerMessage(responseBody, "会话标题无效，请重新输入。"),
                                RenameSessionFailureKind.InvalidTitle,
                                HttpStatusCode.BadRequest);
                    }

                    return new RenameSessionResult(
                        false,
                        $"重命名失败（HTTP {(int)response.StatusCode}）。",
                        RenameSessionFailureKind.Unknown,
                        response.StatusCode);
                }

                RenameSessionResponse result;
                try
                {
                    result = JsonConvert.DeserializeObject<RenameSessionResponse>(responseBody);
                }
                catch (JsonException)
                {
                    return new RenameSessionResult(
                        false,
                        "重命名失败，请重试。",
                        RenameSessionFailureKind.InvalidResponse,
                        response.StatusCode);
                }

                if (result == null
                    || result.SessionId != sessionId
                    || string.IsNullOrWhiteSpace(result.Title))
                {
                    return new RenameSessionResult(
                        false,
                        "重命名失败，请重试。",
                        RenameSessionFailureKind.InvalidResponse,
                        response.StatusCode);
                }

                return new RenameSessionResult(true, result.Title, RenameSessionFailureKind.None, response.StatusCode);
            }
        }

        // ── 流式管理 ──
        public void CancelStream(Guid streamId)
        {
            lock (_streamLock)
            {
                if (_activeStreamCancellations.TryGetValue(streamId, out var cts))
                    cts.Cancel();
            }
        }

        public void CancelCurrentStream() { lock (_streamLock) { foreach (var cts in _activeStreamCancellations.Values) cts.Cancel(); } }

        public bool HasActiveStreams() { lock (_streamLock) { return _activeStreamCancellations.Count > 0; } }

        private void RememberStreamSessionLocked(Guid streamId, string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
                return;

            if (!_streamSessionIds.ContainsKey(streamId))
                _streamSessionIdOrder.Add(streamId);
            _streamSessionIds[streamId] = sessionId;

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
                return _streamSessionIds.TryGetValue(streamId, out var sessionId) ? sessionId : null;
            }
        }

        // ── SendMessageAsync: SSE 流式接收 ──
        public async Task SendMessageAsync(Guid streamId, string sessionId, List<ChatMessage> messages, string model = "auto", bool internetMode = false, bool temporaryChat = false, string quotedContent = null, string quotedRole = null, string workingDirectoryContext = null, ResearchOptions researchOptions = null)
        {
            var cts = new CancellationTokenSource();
            lock (_streamLock)
            {
                if (_activeStreamCancellations.TryGetValue(streamId, out var oldCts))
                    oldCts.Cancel();
                _activeStreamCancellations[streamId] = cts;
                RememberStreamSessionLocked(streamId, sessionId);
            }
            bool success = false;
            string preToolError = null;
            try
            {
                var hasImageGenerationTool = (_imageToolCache as System.Collections.IEnumerable)?.Cast<object>().Any(tool => GetStringProperty(tool, "Name")?.Equals("GenerateImage", StringComparison.OrdinalIgnoreCase) == true) == true;
                var hasMediaReferences = (messages ?? new List<ChatMessage>()).Exists(message =>
                    IsImageMessageValue(message?.Content)
                    || (message?.Attachments ?? new List<ChatMessage.FileAttachment>()).Exists(attachment =>
                    IsImageReferenceValue(attachment.MimeType) || IsImageReferenceValue(attachment.FileName) || IsImageReferenceValue(attachment.RemoteUrl)));
                var requestModel = hasImageGenerationTool || hasMediaReferences
                    ? NormalizeImageGenerationModel(model)
                    : (model ?? AppConstants.DefaultModel);
                string lastUserContent = string.Empty;
                if ((messages ?? new List<ChatMessage>()).Count > 0)
                {
                    var lastMessage = messages[messages.Count - 1];
                    lastUserContent = WithUserContext(lastMessage);
                }

                _prefillImageHistory = new List<ChatMessage>();
                var normalizedMessages = _toolDefinitions.Count > 0
                    ? CollectMultimodalHistoryMessages(sessionId, messages, lastUserContent, researchOptions)
                    : await NormalizeMessagesForServerAsync(messages ?? new List<ChatMessage>());

                var messagesPayload = normalizedMessages.Select(message => new
                {
                    role = message.Role,
                    content = WithUserContext(message),
                    tool_call_id = message.ToolCallId,
                    tool_name = message.ToolName,
                    attachments = message.AttachmentRefs,
                    image_url = message.ImageUrl
                }).ToList();

                var toolDefinitions = _toolDefinitions
                    .Where(tool => !IsAudioTtsTool(tool))
                    .Where(tool => _permissionHandler != null && CanInvokeTool(tool, _permissionHandler.CurrentPermission))
                    .Select(tool => new
                    {
                        name = GetStringProperty(tool, "Name"),
                        description = GetStringProperty(tool, "Description"),
                        input_schema = GetObjectProperty(tool, "InputSchema", "Schema", "Parameters"),
                        origin = GetStringProperty(tool, "Origin"),
                        multimodal = IsAudioMultimodalTool(tool)
                    })
                    .ToList();

                var body = new
                {
                    model = requestModel,
                    session_id = sessionId,
                    messages = messagesPayload,
                    tools = toolDefinitions,
                    desktop_mode = EnvironmentCapabilities.UseStandaloneToolLoopFirst,
                    stream = true,
                    internet = internetMode,
                    temporary = temporaryChat,
                    quoted_content = quotedContent,
                    quoted_role = quotedRole,
                    permission_mode = SafeString(_permissionHandler?.CurrentPermission, ToolPermissionHandler.ModeCoding),
                    working_directory = workingDirectoryContext,
                    deep_pixel = researchOptions?.DeepPixel == true,
                    target_output = researchOptions?.TargetOutput,
                    audio_options = researchOptions?.AudioOptions?.ToPayload(),
                    voice = researchOptions?.AudioOptions?.Voice
                };

                var request = CreateRequest(HttpMethod.Post, "/api/chat/stream");
                var jsonStr = JsonConvert.SerializeObject(body);
                request.Content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
                _ = PersistChatRequestLogAsync(jsonStr);

                using (var streamCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                {
                    if (researchOptions != null && researchOptions.TimeoutMinutes > 0)
                        streamCts.CancelAfter(TimeSpan.FromMinutes(researchOptions.TimeoutMinutes));
                    var token = streamCts.Token;
                using (var response = await _streamHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { OnUnauthorized?.Invoke(); throw new UnauthorizedAccessException(); }
                    if (!response.IsSuccessStatusCode)
                    {
                        string errorBody = await response.Content.ReadAsStringAsync();
                        throw new Exception(FormatServerErrorBody((int)response.StatusCode, errorBody));
                    }
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var reader = new StreamReader(stream))
                    {
                        var eventSource = new StreamEventSourceReader();
                        var carriedToolCallIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var researchStartedAt = DateTime.UtcNow;
                        ResearchActivityAccumulator researchActivity = null;
                        var diagnostics = new DiagnosticStreamScope();
                        while (true)
                        {
                            string line = await ReadSseLineAsync(reader, token, diagnostics);
                            if (line == null)
                            {
                                var assistantMessages = researchActivity?.BuildMessages();
                                if (assistantMessages != null)
                                {
                                    foreach (var message in assistantMessages)
                                        OnToolHistoryMessage?.Invoke(streamId, message);
                                }
                                success = true;
                                break;
                            }
                            LogStreamEvent("event", line.Length);

                            var frame = eventSource.TryFeed(line);
                            if (frame == null)
                                continue;
                            if (frame.Comment)
                            {
                                LogStreamEvent("heartbeat");
                                continue;
                            }

                            var strData = frame.Data;

                            if (string.Equals(strData, "[DONE]", StringComparison.OrdinalIgnoreCase))
                            {
                                var assistantMessages = researchActivity?.BuildMessages();
                                if (assistantMessages != null)
                                {
                                    foreach (var message in assistantMessages)
                                        OnToolHistoryMessage?.Invoke(streamId, message);
                                }
                                success = true;
                                break;
                            }

                            ChatEvent chatEvent;
                            try { chatEvent = JsonConvert.DeserializeObject<ChatEvent>(strData); }
                            catch (JsonException ex)
                            {
                                LogStreamEvent("json_error");
                                OnEventReceived?.Invoke(streamId, new ChatEvent
                                {
                                    Type = EventTypes.Error,
                                    Error = "事件解析失败：" + ex.Message
                                });
                                continue;
                            }
                            if (chatEvent == null) continue;
                            LogStreamEvent(chatEvent.Type ?? "unknown");
                            if (string.Equals(chatEvent.Type, EventTypes.Brief, StringComparison.OrdinalIgnoreCase))
                                researchActivity ??= new ResearchActivityAccumulator(researchStartedAt, DateTime.UtcNow);
                            if (researchActivity != null && !string.Equals(chatEvent.Type, EventTypes.Message, StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(chatEvent.Type, EventTypes.MessageDelta, StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(chatEvent.Type, EventTypes.Done, StringComparison.OrdinalIgnoreCase))
                            {
                                foreach (var message in researchActivity.ApplyStreamEvent(chatEvent, DateTime.UtcNow))
                                    OnToolHistoryMessage?.Invoke(streamId, message);
                            }

                            // 服务器将工具后的 assistant 结果作为流事件发送，并由
                            // ResearchActivityAccumulator 保存；不要再直接回灌到当前气泡。
                            if (string.Equals(chatEvent.Type, EventTypes.Message, StringComparison.OrdinalIgnoreCase) && researchActivity != null)
                                continue;

                            if (string.Equals(chatEvent.Type, EventTypes.ToolCall, StringComparison.OrdinalIgnoreCase))
                            {
                                if (string.Equals(Convert.ToString(chatEvent.Metadata?["status"])?.Trim(), "pending", StringComparison.OrdinalIgnoreCase))
                                {
                                    preToolError = await HandlePendingClientToolAsync(streamId, sessionId, chatEvent, token);
                                }
                                else
                                {
                                    string toolCallId = Convert.ToString(chatEvent.Metadata?["client_id"]);
                                    string toolName = Convert.ToString(chatEvent.Metadata?["tool"]);
                                    string call = Convert.ToString(chatEvent.Metadata?["arguments"]);
                                    var message = string.IsNullOrWhiteSpace(toolCallId)
                                        ? null
                                        : new ChatMessage
                                        {
                                            Role = EventTypes.ToolCall,
                                            Content = call ?? $"调用工具: {toolName}",
                                            ToolCallId = toolCallId,
                                            ToolName = toolName
                                        };
                                    if (message != null && researchActivity != null)
                                    {
                                        foreach (var activityMessage in researchActivity.ApplyStreamEvent(chatEvent, DateTime.UtcNow))
                                            OnToolHistoryMessage?.Invoke(streamId, activityMessage);
                                    }
                                    else if (message != null && researchActivity == null && carriedToolCallIds.Add(toolCallId))
                                        OnToolHistoryMessage?.Invoke(streamId, message);
                                }
                            }
                            else if (string.Equals(chatEvent.Type, EventTypes.ToolResult, StringComparison.OrdinalIgnoreCase))
                            {
                                string toolCallId = Convert.ToString(chatEvent.Metadata?["client_id"]);
                                string call = Convert.ToString(chatEvent.Metadata?["arguments"]);
                                if (carriedToolCallIds.Add(toolCallId) && researchActivity == null)
                                    OnToolHistoryMessage?.Invoke(streamId, new ChatMessage { Role = EventTypes.ToolCall, Content = call ?? $"调用工具: {chatEvent.ToolName ?? chatEvent.Content}", ToolCallId = toolCallId, ToolName = chatEvent.ToolName });
                                if (string.Equals(chatEvent.ToolName, "AskUserQuestion-Local", StringComparison.OrdinalIgnoreCase))
                                    OnToolAsk?.Invoke(streamId, new JObject { ["type"]="ask_user_question", ["question"]=chatEvent.Content, ["header"]=(chatEvent.Metadata?.TryGetValue("header",out var h)==true&&h!=null)?h.ToString():null, ["options"]=chatEvent.Metadata?["options"] as JArray ?? new JArray(), ["multiSelect"]=bool.TryParse((chatEvent.Metadata?.TryGetValue("multiSelect",out var ms)==true)?ms?.ToString():"",out var mb)?mb:false });
                                bool isTemporaryToolMessage = researchActivity == null && temporaryChat;
                                var message = new ChatMessage
                                {
                                    Role = "tool",
                                    Content = $"[{chatEvent.ToolName}] {chatEvent.Content}",
                                    ToolCallId = toolCallId,
                                    ToolName = chatEvent.ToolName
                                };
                                if (researchActivity != null)
                                {
                                    foreach (var activityMessage in researchActivity.ApplyStreamEvent(chatEvent, DateTime.UtcNow))
                                        OnToolHistoryMessage?.Invoke(streamId, activityMessage);
                                }
                                else if (!isTemporaryToolMessage)
                                    OnToolHistoryMessage?.Invoke(streamId, message);
                            }

                            OnEventReceived?.Invoke(streamId, chatEvent);

                            if (string.Equals(chatEvent.Type, EventTypes.Done, StringComparison.OrdinalIgnoreCase))
                            {
                                success = true;
                                break;
                            }
                        }
                    }
                }
                }
                if (success) OnStreamCompleted?.Invoke(streamId, true);
            }
            catch (OperationCanceledException) { OnStreamCompleted?.Invoke(streamId, false); }
            catch (Exception ex) { NotifyStreamError(streamId, preToolError ?? ToolPermissionHandler.Compact(ex.Message, 240)); }
            finally
            {
                lock (_streamLock)
                {
                    if (_activeStreamCancellations.TryGetValue(streamId, out var trackedCts) && ReferenceEquals(trackedCts, cts))
                        _activeStreamCancellations.Remove(streamId);
                    _streamSessionIdOrder.Remove(streamId);
                }
                cts.Dispose();
            }
        }

        private static string WithUserContext(ChatMessage message)
        {
            var content = message?.Content ?? string.Empty;
            return !string.Equals(message?.Role, "user", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(message.RequestContext)
                ? content
                : content + "\n" + message.RequestContext;
        }

        private void NotifyStreamError(Guid streamId, string error)
        {
            OnError?.Invoke(streamId, error);
            OnStreamCompleted?.Invoke(streamId, false);
        }

        private void LogChatRequest(string json)
        {
            try
            {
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
            for (var current = exception; current != null; current = current.InnerException)
            {
                switch (unchecked((uint)current.HResult))
                {
                    case 0x80072EFF: // WININET_E_CONNECTION_RESET
                        return "网络连接中断，未能接收完整回复。";
                }
            }

            return "发送失败: " + exception.Message;
        }

        private static string FormatServerErrorBody(int statusCode, string errorBody)
        {
            if (string.IsNullOrWhiteSpace(errorBody))
                return $"服务器返回 {statusCode}: 请求失败。";

            try
            {
                var json = JObject.Parse(errorBody);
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

            return $"服务器返回 {statusCode}: {errorBody}";
        }

        private async Task<string> HandlePendingClientToolAsync(Guid streamId, string sessionId, ChatEvent chatEvent, CancellationToken cancellationToken)
        {
            string toolCallId = Convert.ToString(chatEvent.Metadata?["client_id"]) ?? chatEvent.Metadata?["client_id"]?.ToString() ?? string.Empty;
            string toolName = Convert.ToString(chatEvent.Metadata?["tool"]) ?? chatEvent.ToolName ?? string.Empty;
            string requestedPermission = SafeString(
                Convert.ToString(
                    chatEvent.Metadata?["permission_mode"]
                    ?? chatEvent.Metadata?["permission"]
                    ?? chatEvent.Metadata?["mode"]));
            try
            {
                string arguments = Convert.ToString(chatEvent.Metadata?["arguments"]);
                Dictionary<string, JToken> args = PayloadNormalizer.NormalizeToolInput(arguments);
                if (args.Count == 0)
                    args = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
                var carried = (chatEvent.Metadata?.TryGetValue("carried_state", out var t) == true) ? t as JObject : null;
                if (carried != null)
                {
                    foreach (var p in carried.Properties())
                        if (!args.ContainsKey(p.Name)) args[p.Name] = p.Value;
                }
                bool localToolAllowed = _permissionHandler != null
                    && ToolPermissionHandler.CanExecuteTool(toolName, _permissionHandler.CurrentPermission);
                LocalToolResult local = await _toolLoopRunner.ExecuteAsync(new LocalToolRequest { ClientId = toolCallId, ToolName = toolName, Arguments = args, PermissionMode = _permissionHandler?.CurrentPermission ?? ToolPermissionHandler.ModeCoding, LocalToolAllowed = localToolAllowed });
                var local_id = toolCallId;
                var local_result = local;
                JObject state = local_result.ContinuationState;
                var resultMessage = new ChatMessage
                {
                    Role = "tool",
                    ContentType = local_result.IsError ? "tool_error" : "tool_result",
                    ToolCallId = local_id,
                    ToolName = toolName,
                    Content = $"[{toolName}] {local_result.Content}"
                };
                OnToolHistoryMessage?.Invoke(streamId, resultMessage);
                if (string.Equals(toolName, "AskUserQuestion-Local", StringComparison.OrdinalIgnoreCase))
                    OnToolAsk?.Invoke(streamId, new JObject {
                        ["type"] = "ask_user_question",
                        ["question"] = local_result.Content,
                        ["header"] = (chatEvent.Metadata?.TryGetValue("header", out var hv) == true && hv != null) ? hv.ToString() : null,
                        ["options"] = chatEvent.Metadata?["options"] as JArray ?? new JArray(),
                        ["multiSelect"] = bool.TryParse((chatEvent.Metadata?.TryGetValue("multiSelect", out var msv) == true) ? msv?.ToString() : "", out var ms) ? ms : false,
                    });
                var newPermission = local_result.StructuredResult?["permission_change"]?["new_permission"]?.ToString();
                if (!string.IsNullOrEmpty(newPermission))
                {
                    var previousPermission = _permissionHandler?.CurrentPermission ?? ToolPermissionHandler.ModeCoding;
                    _permissionHandler?.SetPermission(newPermission);
                    OnSettingChanged?.Invoke(streamId, "permission_mode", newPermission);
                    OnClientArtifactCreated?.Invoke(streamId, $"权限兜底保存失败：设置模式 → {ToolPermissionHandler.GetModeDisplayName(newPermission)}（服务器设置已同步，本地未保存）");
                }
                else if (string.Equals(toolName, "EnterWorkingDirectory", StringComparison.OrdinalIgnoreCase)
                    && !local_result.IsError && _workingDirectoryResolver != null)
                {
                    try
                    {
                        var root = _workingDirectoryResolver();
                        root.Wait(TimeSpan.FromSeconds(5));
                        var outcome = EVNOVIO.Helpers.FolderPermissionManager.EvaluateAddition(EVNOVIO.Helpers.FolderAccessManager.GetSelectedFolders(), root.Result ?? "");
                        if (!outcome.Success)
                        {
                            var errorOutput = JObject.Parse(local_result.Content);
                            errorOutput["error"] = errorOutput["message"] = outcome.Message;
                            errorOutput.Remove("restart_required");
                            var errorResult = LocalToolResult.Error(local_id, toolName, errorOutput);
                            local_result = errorResult;
                            state = errorResult.ContinuationState;
                        }
                    }
                    catch (Exception ex) when (ex is OperationCanceledException || ex is AggregateException)
                    {
                        var root = EVNOVIO.Helpers.FolderAccessManager.ResolveEnterWorkingDirectoryArguments(args);
                        var outcome = EVNOVIO.Helpers.FolderPermissionManager.EvaluateAddition(EVNOVIO.Helpers.FolderAccessManager.GetSelectedFolders(), root);
                        if (!outcome.Success)
                        {
                            var errorOutput = JObject.Parse(local_result.Content);
                            errorOutput["error"] = errorOutput["message"] = outcome.Message;
                            errorOutput.Remove("restart_required");
                            var errorResult = LocalToolResult.Error(local_id, toolName, errorOutput);
                            local_result = errorResult;
                            state = errorResult.ContinuationState;
                        }
                    }
                }
                var attachments = local_result.StructuredResult?["attachments"] as JArray;
                var audio = attachments?.FirstOrDefault(item => item is JObject o && string.Equals(o.Value<string>("kind"), "audio", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(o.Value<string>("local_path"))) as JObject;
                var audioAttachments = audio == null ? null : new List<ChatMessage.FileAttachment> { new ChatMessage.FileAttachment {
                    Id = EVNOVIO.Services.Tools.DocumentCreationTools.FileId(audio.Value<string>("path") ?? audio.Value<string>("local_path")),
                    FileName = Path.GetFileName(audio.Value<string>("path") ?? audio.Value<string>("local_path") ?? "tts.mp3"),
                    Kind = "audio", Voice = true, LocalPath = audio.Value<string>("local_path"),
                    RemoteUrl = null, MimeType = audio.Value<string>("mime_type"), Model = audio.Value<string>("model"),
                    Voice_name = audio.Value<string>("voice"), Size = audio.Value<long?>("size") } };
                var fedContent = JObject.Parse(local_result.Content);
                fedContent["structured_result"] = local_result.StructuredResult;
                bool localKnowsResearch = local_result.StructuredResult?["published"] != null
                    && (string.Equals(ResearchToolGuard.ReadPublished(local_result.StructuredResult?["published"]?["research"] as JObject), "true", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(ResearchToolGuard.ReadPublished(local_result.StructuredResult?["published"] as JObject), "true", StringComparison.OrdinalIgnoreCase));
                if (local_result.IsError || local_result.StructuredResult is null || localKnowsResearch)
                    fedContent.Remove("structured_result");
                if (fedContent["output"] != null)
                    fedContent["output"]["attachments"] = null;
                if (fedContent["structured_result"]?["attachments"] is JArray attachmentArray)
                {
                    for (int i = attachmentArray.Count - 1; i >= 0; i--)
                        if (attachmentArray[i] is JObject o && string.Equals(o.Value<string>("kind"), "audio", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(o.Value<string>("visibility"), "published", StringComparison.OrdinalIgnoreCase))
                            attachmentArray.RemoveAt(i);
                }
                else if (fedContent["output"]?["published"] is JObject output
                    && output["research"] is JObject research && research != null
                    && state?["continuation_token"]?.ToString() is string token && !string.IsNullOrWhiteSpace(token))
                {
                    var current = JObject.Parse(token);
                    if (FolderPermissionRequest.TryParseMetadata(research, out var request))
                    {
                        ResearchToolGuard.ApplySuccess(current, ResearchToolGuard.Kind.PermissionRequired, request.RequestHash, request.FolderPath);
                        string continuation = RequestMacCapability(current, "list", "local_folder_", request.FolderPath);
                    }
                    output.Remove("research");
                    output.TryAdd("published", research);
                    fedContent["attachments"] = null;
                    if (state != null) state["continuation_token"] = current.ToString(Newtonsoft.Json.Formatting.None);
                }
                else if (fedContent["structured_result"]?["published"] is JObject structured && structured["research"] is JObject researchResult)
                {
                    structured.Remove("research");
                    structured.TryAdd("published", researchResult);
                }
                if (state != null)
                {
                    state["cwd"] = _toolLoopRunner.Cwd;
                    state["selected_folders"] = new JArray(EVNOVIO.Helpers.FolderAccessManager.GetSelectedFolderPaths().Select(item => (JToken)item));
                    state.Remove("permission_mode");
                }
                var payload = new JObject { ["tool_call_id"]=local_id, ["content"]=fedContent.ToString(Newtonsoft.Json.Formatting.None), ["continuation_state"]=state, ["attachments"]=audioAttachments==null ? null : JArray.FromObject(audioAttachments) };
                string resumed = await ContinueClientToolLoopAsync(streamId, sessionId, payload, cancellationToken, audioAttachments);
                if (!string.IsNullOrWhiteSpace(resumed))
                    return resumed;
                return null;
            }
            catch (Exception ex)
            {
                var error = ToolPermissionHandler.Compact(ex.Message, 240);
                OnClientArtifactCreated?.Invoke(streamId, $"工具失败：{toolName} {error}");
                var result = JObject.Parse(LocalToolResult.Error(toolCallId, toolName, new JObject { ["message"] = error }).Content);
                if (!string.IsNullOrEmpty(toolCallId))
                    OnToolHistoryMessage?.Invoke(streamId, new ChatMessage { Role = "tool", ContentType = "tool_error", ToolCallId = toolCallId, ToolName = toolName, Content = $"[{toolName}] {LocalToolResult.Error(toolCallId, toolName, result).Content}" });
                var payload = new JObject
                {
                    ["tool_call_id"] = toolCallId,
                    ["content"] = result.ToString(Newtonsoft.Json.Formatting.None),
                    ["continuation_state"] = new JObject(),
                };
                await ContinueClientToolLoopAsync(streamId, sessionId, payload, cancellationToken);
                return error;
            }
        }
    }
}
