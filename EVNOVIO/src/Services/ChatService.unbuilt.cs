// Kept out of the build (EVNOVIO.csproj): members of ChatService.cs moved here unchanged but for mended faults, because another
// member does their job or their body was written for classes this program lacks (a stand-in
// in ChatService.cs then says so). The README lists each.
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

        /// <summary>
        /// Sends the file as a multipart form field named "file" to the upload endpoint, and
        /// reports success or failure as an UploadResult. On the failure side it returns a result
        /// with Success false instead of throwing, so callers only need to check the result's
        /// Success and Error.
        /// </summary>
        public async Task<UploadResult> UploadFileAsync(StorageFile file, CancellationToken cancellationToken = default)
        {
            try
            {
                // The cancellation token reaches the file open and the send, but not the body read
                // below. The using blocks release the form, request, stream content and file
                // stream in reverse order once the response has been handled.
                using (IInputStream readStream = await file.OpenSequentialReadAsync().AsTask(cancellationToken))
                using (StreamContent streamContent = new StreamContent(readStream.AsStreamForRead()))
                using (var request = CreateRequest(HttpMethod.Post, "/api/chat/upload"))
                using (var formData = new MultipartFormDataContent())
                {
                    // Every upload is labelled as a generic byte stream, whatever the file holds,
                    // and the form part carries only the file's own name.
                    streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    formData.Add(streamContent, "file", file.Name);
                    request.Content = formData;

                    using (var response = await _httpClient.SendAsync(request, cancellationToken))
                    {
                        // The body is read before the status check so that both the success branch
                        // and the error branch can parse the same text.
                        string jsonStr = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            // A success body is taken to be the server's UploadResult as-is, so
                            // its Success and Error fields come straight from the server.
                            return JsonConvert.DeserializeObject<UploadResult>(jsonStr);
                        }
                        else
                        {
                            // serverError stays null when the failure body is not JSON or has no
                            // error field; BuildUploadErrorMessage then has only the numeric
                            // status to work from.
                            string serverError = null;
                            try
                            {
                                // A failure body is parsed with the same UploadResult shape as a
                                // success body, only to read its Error text.
                                var failure = JsonConvert.DeserializeObject<UploadResult>(jsonStr);
                                serverError = failure?.Error;
                            }
                            catch (JsonException)
                            {
                                // 非 JSON 响应（通常是 413 等网关错误），按 HTTP 状态码返回
                            }

                            // For example, a 413 with an HTML body from a gateway gives a
                            // JsonException above, so the message is built from 413 and a null
                            // server error.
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
                // TaskCanceledException derives from OperationCanceledException, so an HttpClient
                // timeout also ends up here and is reported with the same cancellation text.
                return new UploadResult { Success = false, Error = "上传已取消" };
            }
            catch (Exception ex)
            {
                // Any other failure, from opening the file through sending, is turned into text by
                // GetUploadExceptionMessage rather than passed up.
                return new UploadResult { Success = false, Error = GetUploadExceptionMessage(ex) };
            }
        }

        /// <summary>
        /// Permanently deletes the files directly inside the generated-image cache folder and
        /// returns how many were removed. It returns 0 when either the cache root or that subfolder
        /// does not exist.
        /// </summary>
        public async Task<int> ClearGeneratedImageCacheAsync()
        {
            try
            {
                // createIfMissing is false so that clearing the cache never creates folders just
                // to find them empty.
                var localFolder = await GetCacheFolderAsync(createIfMissing: false);
                if (localFolder == null)
                    return 0;

                // TryGetItemAsync yields null for a missing item, and the cast yields null if the
                // name belongs to a file, so both cases count as nothing to clear.
                var folder = await localFolder.TryGetItemAsync(GeneratedImageCacheFolderName) as StorageFolder;
                if (folder == null)
                    return 0;

                int deletedCount = 0;
                // GetFilesAsync lists only the folder's own files, so any subfolders and their
                // contents are left in place.
                var files = await folder.GetFilesAsync();
                foreach (var file in files)
                {
                    // If one delete throws, the files deleted before it stay deleted and the
                    // partial count is lost because the exception leaves the method.
                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    deletedCount++;
                }
                return deletedCount;
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }


        /// <summary>
        /// Streams an image into a uniquely named temp file in the generated-image cache, checks
        /// the start of it with the Windows decoder, and then saves it under the cache key. When
        /// the start is not decodable it hands the URL to the generic file download path.
        /// isExternal selects both the request builder and the HttpClient.
        /// </summary>
        private async Task<ImageDownloadResult> DownloadAndCacheGeneratedImageAsync(
            string imageUrl,
            string cacheKey,
            IProgress<int> progress,
            bool notifyOnDownload,
            bool isExternal)
        {
            try
            {
                // External URLs get a plain request message, while other URLs go through
                // CreateRequest like the rest of the service's calls.
                using (var request = isExternal
                    ? new HttpRequestMessage(HttpMethod.Get, imageUrl)
                    : CreateRequest(HttpMethod.Get, imageUrl))
                {
                    long downloadedBytes = 0;
                    var client = isExternal ? _externalImageHttpClient : _httpClient;
                    // ResponseHeadersRead lets the status and headers be checked before the body
                    // is read, so the image is streamed rather than buffered in memory.
                    using (var response = await client.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead))
                    {
                        // A 401 first raises OnUnauthorized so listeners can react, then aborts
                        // the download with UnauthorizedAccessException.
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            OnUnauthorized?.Invoke();
                            throw new UnauthorizedAccessException();
                        }

                        if (!response.IsSuccessStatusCode)
                            throw new HttpRequestException($"生成图片请求失败（HTTP {(int)response.StatusCode}）。");

                        // A declared length of zero is read as an image the server no longer
                        // holds, so the message asks the user to generate it again. A missing
                        // Content-Length does not trigger this check.
                        if (response.Content.Headers.ContentLength.HasValue &&
                            response.Content.Headers.ContentLength.Value <= 0)
                        {
                            throw new InvalidOperationException("生成图片已过期，请重新生成。");
                        }

                        var responseStream = await response.Content.ReadAsStreamAsync();
                        string mimeType = null;
                        // For a data URL the type comes from the URL text:
                        // "data:image/webp;base64,…" gives "webp". Otherwise the Content-Type
                        // header gives a full media type such as "image/png", so mimeType can take
                        // either form.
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

                        // The cache root and the generated-image subfolder are created on demand
                        // here, unlike the clear method, which never creates them.
                        var localFolder = await GetCacheFolderAsync(createIfMissing: true);
                        var folder = await localFolder.CreateFolderAsync(GeneratedImageCacheFolderName, CreationCollisionOption.OpenIfExists);
                        var contentLength = response.Content.Headers.ContentLength;
                        // Responses whose declared length is larger than MaximumGeneratedImageSize
                        // are refused before any file is created.
                        if (contentLength.HasValue && (contentLength.Value < 0 || contentLength.Value > MaximumGeneratedImageSize))
                            throw new InvalidOperationException("生成图片大小无效，请重新生成。");
                        // The "N" format writes the GUID as 32 hex digits without hyphens, so two
                        // downloads for the same cache key get different temp files.
                        string tempFileName = $"{cacheKey}.{Guid.NewGuid():N}.tmp";

                        using (var networkStream = responseStream)
                        {
                            // ReplaceExisting overwrites a leftover file of the same name rather
                            // than failing.
                            var file = await folder.CreateFileAsync(tempFileName, CreationCollisionOption.ReplaceExisting);
                            try
                            {
                                bool hasDecodableHeader;
                                using (var writeStream = await file.OpenAsync(FileAccessMode.ReadWrite).AsTask())
                                {
                                    // CopyImageHeaderPrefixAsync's result decides the path taken:
                                    // true keeps this file as an image, false sends the URL to the
                                    // generic file download.
                                    hasDecodableHeader = await CopyImageHeaderPrefixAsync(networkStream, writeStream);
                                }

                                // When the start of the file is decodable, ArgumentException and
                                // InvalidOperationException from ValidateImageAsync are ignored
                                // and the download goes on. Other exception types propagate to the
                                // decode filter below.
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

                                // Before falling back, the temp file is removed. A MIME type that
                                // is present and not an image stops the download with an error,
                                // while an unknown MIME type is allowed through.
                                if (!hasDecodableHeader)
                                {
                                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                                    if (!string.IsNullOrWhiteSpace(mimeType) && !IsImageMimeType(mimeType))
                                        throw new InvalidOperationException("文件已下载，但不是 Windows 可读取的图片格式。");

                                    ulong downloadedSize = downloadedBytes > 0 ? (ulong)downloadedBytes : 0;
                                    // The fallback saves into the file-download cache folder. For
                                    // external URLs it does not follow redirects and accepts an
                                    // empty body, and for internal URLs the reverse.
                                    var fallbackFile = await DownloadFileToCacheAsync(
                                        imageUrl, FileDownloadCacheFolderName, progress, notifyOnDownload, isExternal,
                                        followRedirects: !isExternal, allowEmptyContent: isExternal,
                                        cancellationToken: default);
                                    return ImageDownloadResult.Downloaded(fallbackFile.LocalPath, fallbackFile.FileName, downloadedSize, mimeType);
                                }

                                // A second temp name, marked "full", keeps the complete copy apart
                                // from the first temp file.
                                string fullTempFileName = $"{cacheKey}.full.{Guid.NewGuid():N}.tmp";
                                using (var writeFullStream = await file.OpenAsync(FileAccessMode.ReadWrite).AsTask())
                                {
                                    // Setting Size from the declared length reserves the file at
                                    // that size before writing.
                                    if (contentLength.HasValue)
                                        writeFullStream.Size = (ulong)contentLength.Value;
                                    // ReadWithProgressAsync reports progress while copying and is
                                    // given MaximumGeneratedImageSize as its limit. Its return
                                    // value, plus what WriteImageHeaderPrefix reports, becomes
                                    // downloadedBytes.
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
                                    // The complete copy is written to its own temp file and only
                                    // renamed to the final name once written, so readers of the
                                    // final name do not see a half-written file.
                                    var fullTempFile = await folder.CreateFileAsync(fullTempFileName, CreationCollisionOption.ReplaceExisting);
                                    StorageFile downloadedFullFile;
                                    // The final name is always the cache key plus ".png", whatever
                                    // the MIME type. The real type is stored separately by
                                    // WriteCachedContentTypeAsync.
                                    string fileName = cacheKey + ".png";
                                    // The network stream was read to its end into the temp file above,
                                    // header prefix included, so the full copy is taken from that file.
                                    using (var downloadedStream = await file.OpenStreamForReadAsync())
                                    using (var writeFullStream = await fullTempFile.OpenAsync(FileAccessMode.ReadWrite).AsTask())
                                    {
                                        if (contentLength.HasValue)
                                            writeFullStream.Size = (ulong)contentLength.Value;
                                        await StreamHelper.ReadWithProgressAsync(
                                            downloadedStream,
                                            writeFullStream,
                                            progress,
                                            MaximumGeneratedImageSize,
                                            default);
                                        await writeFullStream.FlushAsync();
                                        downloadedFullFile = await folder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
                                        await writeFullStream.FlushAsync();
                                    }
                                    // ReplaceExisting on the rename lets a new download overwrite
                                    // an older cached image for the same key.
                                    await fullTempFile.RenameAsync(fileName, NameCollisionOption.ReplaceExisting);
                                    await WriteCachedContentTypeAsync(downloadedFullFile, mimeType);
                                    // The returned path and name are those of the final file, and
                                    // the byte count is the one gathered while streaming.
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
                                // The filter matches on the text "Could not be decoded" in the
                                // message or the inner message, so only decoder failures reach
                                // this handler. Other errors pass through unchanged.
                                System.Diagnostics.Debug.WriteLine($"[ChatService] Convert image failed: {decodeEx.Message}");
                                try
                                {
                                    // Deleting the temp file is best effort, so a failed delete
                                    // cannot hide the decode error that follows.
                                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                                }
                                catch (Exception)
                                {
                                }
                                // The decode failure is replaced with an InvalidOperationException
                                // whose message the user can read.
                                throw new InvalidOperationException("图片已下载，但当前 Windows 无法解码该格式。");
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Rethrowing keeps the original stack for the caller.
                throw;
            }
        }

        /// <summary>
        /// Creates a server session with a title, model and session kind (with defaults for all
        /// three) and returns the "session_id" field of the reply as a string, or null when the
        /// reply lacks that field.
        /// </summary>
        public async Task<string> CreateSessionAsync(
            string title = "新对话",
            string model = "auto",
            string sessionKind = "chat")
        {
            // The anonymous object's member names become the JSON keys, so session_kind stays
            // snake_case on the wire.
            var body = new
            {
                title = title,
                model = model,
                session_kind = sessionKind
            };
            var request = CreateRequest(HttpMethod.Post, "/api/chat/sessions");
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = await _httpClient.SendAsync(request);
            // A 401 raises OnUnauthorized before throwing, as the other server calls in this class
            // do.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { OnUnauthorized?.Invoke(); throw new UnauthorizedAccessException(); }
            // Any other non-success status throws HttpRequestException from
            // EnsureSuccessStatusCode.
            response.EnsureSuccessStatusCode();
            // JObject.Parse throws on a body that is not a JSON object, so a malformed success
            // reply surfaces as an exception.
            var json = JObject.Parse(await response.Content.ReadAsStringAsync());
            return json["session_id"]?.ToString();
        }


        public Task<(bool success, List<UserMemory> memories, string error)> ClearUserMemoriesAsync()
        {
            // Deleting all memories goes through the shared memory-request helper with DELETE and
            // no body. The helper's success, memories and error tuple is returned unchanged.
            return SendUserMemoryRequestAsync(
                HttpMethod.Delete,
                "/api/user/memories",
                null);
        }


        /// <summary>
        /// Reads a session's cached messages and never hands back null. A missing cache and a read
        /// failure both give an empty list, so callers cannot tell those two cases apart.
        /// </summary>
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


        /// <summary>
        /// Returns the session-messages cache folder under the cache root. When createIfMissing is
        /// false and either folder is absent, it returns null instead of creating anything.
        /// </summary>
        private async Task<StorageFolder> GetSessionMessagesCacheFolderAsync(bool createIfMissing)
        {
            var localFolder = await GetCacheFolderAsync(createIfMissing);
            if (localFolder == null)
                return null;

            var existing = await localFolder.TryGetItemAsync(SessionMessagesCacheFolderName) as StorageFolder;
            if (existing != null)
                return existing;

            // OpenIfExists lets a folder created by another caller since the lookup above be
            // opened rather than treated as an error.
            if (createIfMissing)
                return await localFolder.CreateFolderAsync(
                    SessionMessagesCacheFolderName,
                    CreationCollisionOption.OpenIfExists);

            return null;
        }


        /// <summary>
        /// Deletes a session on the server and returns whether the status was a success. Only a 401
        /// throws, after OnUnauthorized has been raised.
        /// </summary>
        public async Task<bool> DeleteSessionAsync(string sessionId)
        {
            var request = CreateRequest(HttpMethod.Delete, $"/api/chat/sessions/{sessionId}");
            var response = await _httpClient.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { OnUnauthorized?.Invoke(); throw new UnauthorizedAccessException(); }
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Renames a session and maps each outcome to a RenameSessionResult with a failure kind. On
        /// success the result's text is the title the server confirmed, not the one that was sent.
        /// </summary>
        public async Task<RenameSessionResult> RenameSessionAsync(string sessionId, string title)
        {
            var payload = JsonConvert.SerializeObject(new { title });
            // The session id is escaped so characters such as "/" or "?" stay part of the path
            // segment.
            var request = CreateRequest(HttpMethod.Patch, $"/api/chat/sessions/{Uri.EscapeDataString(sessionId)}");
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

            using (var response = await _httpClient.SendAsync(request))
            {
                // The body is read before any status check so that the 400 branch can pull a
                // server message out of it.
                string responseBody = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    OnUnauthorized?.Invoke();
                    throw new UnauthorizedAccessException();
                }

                if (!response.IsSuccessStatusCode)
                {
                    // Each known status maps to its own failure kind and fixed text. Only 400
                    // tries to use the server's message, falling back to a generic invalid-title
                    // text.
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

                    // Any other status, such as 500, becomes Unknown with the numeric code
                    // included in the message.
                    return new RenameSessionResult(
                        false,
                        $"重命名失败（HTTP {(int)response.StatusCode}）。",
                        RenameSessionFailureKind.Unknown,
                        response.StatusCode);
                }

                RenameSessionResponse result;
                try
                {
                    // A 2xx body that is not valid JSON is reported as InvalidResponse rather than
                    // thrown.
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

                // A success only counts if the echoed session id matches the one sent (ordinal
                // comparison) and the returned title is not blank. Otherwise the rename is treated
                // as an invalid response even with a 2xx status.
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


        /// <summary>
        /// Streams one chat turn over server-sent events and turns each frame into events for
        /// listeners. It runs pending client-side tools in the middle of the stream and reports
        /// completion or error once at the end. A stream id has at most one live call: starting
        /// another with the same id cancels the earlier one.
        /// </summary>
        public async Task SendMessageAsync(Guid streamId, string sessionId, List<ChatMessage> messages, string model = "auto", bool internetMode = false, bool temporaryChat = false, string quotedContent = null, string quotedRole = null, string workingDirectoryContext = null, ResearchOptions researchOptions = null)
        {
            var cts = new CancellationTokenSource();
            // Under the lock, an earlier call still running for this stream id is cancelled, and
            // this call's token source takes its place.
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
                // Whether the cached tool list holds a tool named GenerateImage (case-insensitive)
                // is looked up by property name, since the list is handled only as a plain
                // enumerable.
                var hasImageGenerationTool = (_imageToolCache as System.Collections.IEnumerable)?.Cast<object>().Any(tool => GetStringProperty(tool, "Name")?.Equals("GenerateImage", StringComparison.OrdinalIgnoreCase) == true) == true;
                // Message content, or an attachment's MIME type, file name or remote URL, counts
                // as an image reference. Null messages and null attachment lists are skipped.
                var hasMediaReferences = (messages ?? new List<ChatMessage>()).Exists(message =>
                    IsImageMessageValue(message?.Content)
                    || (message?.Attachments ?? new List<ChatMessage.FileAttachment>()).Exists(attachment =>
                    IsImageReferenceValue(attachment.MimeType) || IsImageReferenceValue(attachment.FileName) || IsImageReferenceValue(attachment.RemoteUrl)));
                // Either an image tool or an image reference routes the model through
                // NormalizeImageGenerationModel. Otherwise a null model falls back to
                // AppConstants.DefaultModel.
                var requestModel = hasImageGenerationTool || hasMediaReferences
                    ? NormalizeImageGenerationModel(model)
                    : (model ?? AppConstants.DefaultModel);
                string lastUserContent = string.Empty;
                // The context comes from the last message in the list, whatever its role. With no
                // messages it stays empty.
                if ((messages ?? new List<ChatMessage>()).Count > 0)
                {
                    var lastMessage = messages[messages.Count - 1];
                    lastUserContent = WithUserContext(lastMessage);
                }

                // _prefillImageHistory is a field shared by every call, and it is reset at the
                // start of each one.
                _prefillImageHistory = new List<ChatMessage>();
                // With registered tools, the history is gathered by
                // CollectMultimodalHistoryMessages using the session, last content and research
                // options. Without tools it comes from NormalizeMessagesForServerAsync.
                var normalizedMessages = _toolDefinitions.Count > 0
                    ? CollectMultimodalHistoryMessages(sessionId, messages, lastUserContent, researchOptions)
                    : await NormalizeMessagesForServerAsync(messages ?? new List<ChatMessage>());

                // Every message's content passes through WithUserContext, and the remaining fields
                // are copied under snake_case keys.
                var messagesPayload = normalizedMessages.Select(message => new
                {
                    role = message.Role,
                    content = WithUserContext(message),
                    tool_call_id = message.ToolCallId,
                    tool_name = message.ToolName,
                    attachments = message.AttachmentRefs,
                    image_url = message.ImageUrl
                }).ToList();

                // Audio TTS tools are never offered. All tools are dropped when there is no
                // permission handler, and the rest are kept only if the current permission allows
                // them. The schema is read from whichever of InputSchema, Schema or Parameters is
                // found.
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

                // permission_mode falls back to ModeCoding through SafeString, and deep_pixel is
                // true only when the research options explicitly say so.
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
                // The request log is written without awaiting it, so a slow or failing log write
                // does not hold up or break the stream.
                _ = PersistChatRequestLogAsync(jsonStr);

                // The linked source combines the per-call token, which another call with the same
                // stream id can cancel, with an optional research timeout. A timeout of 0 or less
                // means no limit. For example, TimeoutMinutes 30 cancels after thirty minutes, and
                // that ends as a cancelled completion, not an error.
                using (var streamCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                {
                    if (researchOptions != null && researchOptions.TimeoutMinutes > 0)
                        streamCts.CancelAfter(TimeSpan.FromMinutes(researchOptions.TimeoutMinutes));
                    var token = streamCts.Token;
                using (var response = await _streamHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    // A 401 raises OnUnauthorized and then falls into the general catch, so the
                    // listener also receives a stream error.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { OnUnauthorized?.Invoke(); throw new UnauthorizedAccessException(); }
                    if (!response.IsSuccessStatusCode)
                    {
                        string errorBody = await response.Content.ReadAsStringAsync();
                        // Non-success statuses carry the formatted server body in a general
                        // exception, which the outer catch reports through NotifyStreamError.
                        throw new Exception(FormatServerErrorBody((int)response.StatusCode, errorBody));
                    }
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var reader = new StreamReader(stream))
                    {
                        // carriedToolCallIds is per call and case-insensitive. It makes sure each
                        // tool call id produces at most one call entry in history across the call
                        // and result events.
                        var eventSource = new StreamEventSourceReader();
                        var carriedToolCallIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var researchStartedAt = DateTime.UtcNow;
                        ResearchActivityAccumulator researchActivity = null;
                        var diagnostics = new DiagnosticStreamScope();
                        while (true)
                        {
                            string line = await ReadSseLineAsync(reader, token, diagnostics);
                            // The server closing the stream without a [DONE] frame is treated the
                            // same as [DONE]: collected research messages are flushed and the call
                            // counts as successful.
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
                            // A null frame means no complete event yet, so the loop keeps reading
                            // lines.
                            if (frame == null)
                                continue;
                            // Comment frames are keep-alive heartbeats that carry no data.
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
                            // A frame that is not valid JSON is reported as an Error event while
                            // the stream keeps going, so one bad frame does not end the turn.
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
                            // The first Brief event switches the rest of the stream into research
                            // mode. From then on, every event except Message, MessageDelta and
                            // Done is passed to the accumulator, which may yield history messages.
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
                                // A tool call with status "pending" is run on this machine. Its
                                // returned error text is kept so that, if the stream later fails,
                                // that text is shown instead of the exception message.
                                if (string.Equals(Convert.ToString(chatEvent.Metadata?["status"])?.Trim(), "pending", StringComparison.OrdinalIgnoreCase))
                                {
                                    preToolError = await HandlePendingClientToolAsync(streamId, sessionId, chatEvent, token);
                                }
                                else
                                {
                                    // A call with any other status was already handled by the
                                    // server, and it is recorded in history only when it has a
                                    // client_id. Its content is the raw arguments, or a short
                                    // fallback naming the tool.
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
                                // A result whose call was never seen gets a call entry first, so
                                // history always has a call ahead of its result outside research
                                // mode.
                                if (carriedToolCallIds.Add(toolCallId) && researchActivity == null)
                                    OnToolHistoryMessage?.Invoke(streamId, new ChatMessage { Role = EventTypes.ToolCall, Content = call ?? $"调用工具: {chatEvent.ToolName ?? chatEvent.Content}", ToolCallId = toolCallId, ToolName = chatEvent.ToolName });
                                if (string.Equals(chatEvent.ToolName, "AskUserQuestion-Local", StringComparison.OrdinalIgnoreCase))
                                    OnToolAsk?.Invoke(streamId, new JObject { ["type"]="ask_user_question", ["question"]=chatEvent.Content, ["header"]=(chatEvent.Metadata?.TryGetValue("header",out var h)==true&&h!=null)?h.ToString():null, ["options"]=chatEvent.Metadata?["options"] as JArray ?? new JArray(), ["multiSelect"]=bool.TryParse((chatEvent.Metadata?.TryGetValue("multiSelect",out var ms)==true)?ms?.ToString():"",out var mb)?mb:false });
                                // Outside research mode, tool results in a temporary chat are not
                                // sent to history listeners.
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

                            // Every event that reaches this point goes to listeners, including the
                            // Done event before the loop ends.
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
                // Completion with true is reported only after the response and stream have been
                // disposed.
                if (success) OnStreamCompleted?.Invoke(streamId, true);
            }
            catch (OperationCanceledException) { OnStreamCompleted?.Invoke(streamId, false); }
            catch (Exception ex) { NotifyStreamError(streamId, preToolError ?? ToolPermissionHandler.Compact(ex.Message, 240)); }
            finally
            {
                lock (_streamLock)
                {
                    // The entry is removed only if it still holds this call's source, so a newer
                    // call that replaced it keeps its own.
                    if (_activeStreamCancellations.TryGetValue(streamId, out var trackedCts) && ReferenceEquals(trackedCts, cts))
                        _activeStreamCancellations.Remove(streamId);
                    _streamSessionIdOrder.Remove(streamId);
                }
                // Disposal happens after removal under the lock, so the source is no longer
                // registered when it is disposed.
                cts.Dispose();
            }
        }



        /// <summary>
        /// Runs one pending tool call locally, reports the result to history listeners, and sends
        /// it back to the server to resume the tool loop. It returns the resumed text if there is
        /// any, or an error string when any step throws. SendMessageAsync keeps that return value
        /// as its preferred error message.
        /// </summary>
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
                // When normalising yields nothing, a new case-insensitive dictionary is used, so
                // keys from the carried state are matched without regard to case.
                Dictionary<string, JToken> args = PayloadNormalizer.NormalizeToolInput(arguments);
                if (args.Count == 0)
                    args = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
                var carried = (chatEvent.Metadata?.TryGetValue("carried_state", out var t) == true) ? t as JObject : null;
                if (carried != null)
                {
                    // Carried state only fills gaps: with arguments {path:"a"} and carried state
                    // {path:"b", cwd:"c"}, the tool sees path "a" and cwd "c".
                    foreach (var p in carried.Properties())
                        if (!args.ContainsKey(p.Name)) args[p.Name] = p.Value;
                }
                // Whether the tool may run under the current permission is worked out here and
                // passed to the runner, which makes the final decision.
                bool localToolAllowed = _permissionHandler != null
                    && ToolPermissionHandler.CanExecuteTool(toolName, _permissionHandler.CurrentPermission);
                LocalToolResult local = await _toolLoopRunner.ExecuteAsync(new LocalToolRequest { ClientId = toolCallId, ToolName = toolName, Arguments = args, PermissionMode = _permissionHandler?.CurrentPermission ?? ToolPermissionHandler.ModeCoding, LocalToolAllowed = localToolAllowed });
                var local_id = toolCallId;
                var local_result = local;
                JObject state = local_result.ContinuationState;
                // The history entry's content type tells failed runs apart from successful ones,
                // and its content is prefixed with the tool name in brackets.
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
                // A result that changes permissions updates the local handler, tells setting
                // listeners the new mode, and posts an artifact note naming the mode.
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
                        // A resolver that has not answered within five seconds falls back to the
                        // tool's own arguments below, rather than blocking on Result.
                        if (!root.Wait(TimeSpan.FromSeconds(5))) throw new OperationCanceledException();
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
                // Only the first attachment that has kind "audio" and a local path is carried
                // along. Its file name comes from path, then local_path, and finally "tts.mp3".
                var attachments = local_result.StructuredResult?["attachments"] as JArray;
                var audio = attachments?.FirstOrDefault(item => item is JObject o && string.Equals(o.Value<string>("kind"), "audio", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(o.Value<string>("local_path"))) as JObject;
                var audioAttachments = audio == null ? null : new List<ChatMessage.FileAttachment> { new ChatMessage.FileAttachment {
                    Id = EVNOVIO.Services.Tools.DocumentCreationTools.FileId(audio.Value<string>("path") ?? audio.Value<string>("local_path")),
                    FileName = Path.GetFileName(audio.Value<string>("path") ?? audio.Value<string>("local_path") ?? "tts.mp3"),
                    Kind = "audio", Voice = true, LocalPath = audio.Value<string>("local_path"),
                    RemoteUrl = null, MimeType = audio.Value<string>("mime_type"), Model = audio.Value<string>("model"),
                    Voice_name = audio.Value<string>("voice"), Size = audio.Value<long?>("size") } };
                // The tool's content must parse as a JSON object; otherwise the exception goes to
                // the catch below and the call is reported as failed.
                var fedContent = JObject.Parse(local_result.Content);
                fedContent["structured_result"] = local_result.StructuredResult;
                bool localKnowsResearch = local_result.StructuredResult?["published"] != null
                    && (string.Equals(ResearchToolGuard.ReadPublished(local_result.StructuredResult?["published"]?["research"] as JObject), "true", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(ResearchToolGuard.ReadPublished(local_result.StructuredResult?["published"] as JObject), "true", StringComparison.OrdinalIgnoreCase));
                // The structured result is sent to the server only for a successful run that has
                // one and has not published research.
                if (local_result.IsError || local_result.StructuredResult is null || localKnowsResearch)
                    fedContent.Remove("structured_result");
                // Attachments under output are cleared so they are not sent inside the content
                // text.
                if (fedContent["output"] != null)
                    fedContent["output"]["attachments"] = null;
                if (fedContent["structured_result"]?["attachments"] is JArray attachmentArray)
                {
                    // The loop walks backwards so that RemoveAt does not shift items that have not
                    // been checked yet. Audio attachments whose visibility is not "published" are
                    // dropped.
                    for (int i = attachmentArray.Count - 1; i >= 0; i--)
                        if (attachmentArray[i] is JObject o && string.Equals(o.Value<string>("kind"), "audio", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(o.Value<string>("visibility"), "published", StringComparison.OrdinalIgnoreCase))
                            attachmentArray.RemoveAt(i);
                }
                else if (fedContent["output"]?["published"] is JObject output
                    && output["research"] is JObject research && research != null
                    && state?["continuation_token"]?.ToString() is string token && !string.IsNullOrWhiteSpace(token))
                {
                    // The continuation token is itself JSON. It is parsed, updated from the folder
                    // permission request in the research metadata, and written back to the
                    // continuation state below.
                    var current = JObject.Parse(token);
                    if (FolderPermissionRequest.TryParseMetadata(research, out var request))
                    {
                        ResearchToolGuard.ApplySuccess(current, ResearchToolGuard.Kind.PermissionRequired, request.RequestHash, request.FolderPath);
                        string continuation = RequestMacCapability(current, "list", "local_folder_", request.FolderPath);
                    }
                    // The research object moves under a "published" key, and TryAdd leaves an
                    // existing "published" entry in place.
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
                // Each continuation carries the runner's current directory and the selected folder
                // paths, and drops permission_mode.
                if (state != null)
                {
                    state["cwd"] = _toolLoopRunner.Cwd;
                    state["selected_folders"] = new JArray(EVNOVIO.Helpers.FolderAccessManager.GetSelectedFolderPaths().Select(item => (JToken)item));
                    state.Remove("permission_mode");
                }
                // The content goes to the server as compact JSON text, and the audio attachment
                // list is sent alongside it when there is one.
                var payload = new JObject { ["tool_call_id"]=local_id, ["content"]=fedContent.ToString(Newtonsoft.Json.Formatting.None), ["continuation_state"]=state, ["attachments"]=audioAttachments==null ? null : JArray.FromObject(audioAttachments) };
                // A blank resume result becomes null, which SendMessageAsync treats as having no
                // error to report.
                string resumed = await ContinueClientToolLoopAsync(streamId, sessionId, payload, cancellationToken, audioAttachments);
                if (!string.IsNullOrWhiteSpace(resumed))
                    return resumed;
                return null;
            }
            catch (Exception ex)
            {
                // The catch turns any failure into a tool_error result so the server's tool loop
                // still receives an answer for this call id.
                var error = ToolPermissionHandler.Compact(ex.Message, 240);
                OnClientArtifactCreated?.Invoke(streamId, $"工具失败：{toolName} {error}");
                var result = JObject.Parse(LocalToolResult.Error(toolCallId, toolName, new JObject { ["message"] = error }).Content);
                // A history entry is added only when there is a call id to link it to.
                if (!string.IsNullOrEmpty(toolCallId))
                    OnToolHistoryMessage?.Invoke(streamId, new ChatMessage { Role = "tool", ContentType = "tool_error", ToolCallId = toolCallId, ToolName = toolName, Content = $"[{toolName}] {LocalToolResult.Error(toolCallId, toolName, result).Content}" });
                var payload = new JObject
                {
                    ["tool_call_id"] = toolCallId,
                    ["content"] = result.ToString(Newtonsoft.Json.Formatting.None),
                    ["continuation_state"] = new JObject(),
                };
                // Exceptions from this continuation are not caught here, so they pass to
                // SendMessageAsync's error handling.
                await ContinueClientToolLoopAsync(streamId, sessionId, payload, cancellationToken);
                return error;
            }
        }
    }
}
