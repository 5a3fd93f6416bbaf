/*
 * Client-tool gating, attachment downloads, text translation and small session REST calls, all
 * sharing one HTTP client, CreateRequest and the server URL from ServerConfig. Tool calls from a
 * model reply pass through ParseClientToolParameters, then IsClientExecutedTool and
 * IsSensitiveClientTool, and sensitive ones get a consent text from
 * BuildClientToolPermissionDescription. Translation first streams a prompt through
 * SendTranslationPromptAsync on a new session; if that outcome is null or marks the session
 * invalid, TranslateTextAsync creates another session and streams the same prompt again itself.
 * Any 401 response goes to HandleUnauthorized, which clears the sessions cache and the access
 * token and then raises OnUnauthorized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EVNOVIO.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Xaml.Media.Imaging;

namespace EVNOVIO.Services
{
    public partial class ChatService
    {
        /// <summary>
        /// Holds the single ChatService, built on the first read of Value; the default Lazy mode
        /// lets only one thread run the constructor.
        /// </summary>
        private static readonly Lazy<ChatService> _instance = new Lazy<ChatService>(() => new ChatService());

        /// <summary>
        /// Turns a tool call's parameters into a JObject that callers can index without null
        /// checks. A JSON string such as "{\"file_id\":\"a.txt\"}" is parsed. An object token is
        /// returned as the same instance, not a copy. Null, other token types and malformed or
        /// non-object JSON all yield an empty JObject, because JObject.Parse throws a JsonException
        /// for them.
        /// </summary>
        private static JObject ParseClientToolParameters(JToken parametersToken)
        {
            try
            {
                if (parametersToken == null || parametersToken.Type == JTokenType.Null)
                    return new JObject();
                if (parametersToken.Type == JTokenType.String)
                    return JObject.Parse(parametersToken.Value<string>() ?? "{}");
                if (parametersToken.Type == JTokenType.Object)
                    return (JObject)parametersToken;
                return new JObject();
            }
            catch (JsonException)
            {
                return new JObject();
            }
        }

        /// <summary>
        /// Names of tools the client runs itself. Matching is case-sensitive except for
        /// evnovio_setting, which is checked case-insensitively first.
        /// </summary>
        private static bool IsClientExecutedTool(string toolName)
        {
            if (string.Equals(toolName, "evnovio_setting", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // This switch compares ordinally and case-sensitively, so "Read_File" is not a client
            // tool, while any casing of evnovio_setting was already accepted above.
            return toolName switch
            {
                "read_file" or "edit_file" or "copy_file" or "move_file" or "transform_file"
                    or "create_artifact" or "sandbox_exec" or "insert_image" or "update_sheet"
                    or "list_files" or "write_file" or "delete_file" or "evnovio_setting" => true,
                _ => false,
            };
        }

        /// <summary>
        /// Decides whether a tool call needs user consent. For evnovio_setting it depends on the
        /// action and setting name, and a missing value is passed as an empty string. Of the client
        /// tools listed in IsClientExecutedTool, only read_file and list_files are never sensitive.
        /// </summary>
        private static bool IsSensitiveClientTool(string toolName, JObject parameters)
        {
            if (string.Equals(toolName, "evnovio_setting", StringComparison.OrdinalIgnoreCase))
            {
                var action = parameters?["action"]?.Value<string>() ?? string.Empty;
                var name = parameters?["name"]?.Value<string>() ?? string.Empty;
                return SettingsToolService.IsSensitiveAction(action, name);
            }
            // Any name not in this list is treated as not sensitive, including unknown and
            // server-side tools.
            return toolName switch
            {
                "edit_file" or "copy_file" or "move_file" or "create_artifact"
                    or "sandbox_exec" or "insert_image" or "update_sheet"
                    or "write_file" or "delete_file" => true,
                _ => false,
            };
        }

        /// <summary>
        /// Builds the consent text shown to the user. Each missing parameter appears as "?". Tool
        /// names other than evnovio_setting are matched case-sensitively here. For example,
        /// copy_file with from "a.txt" and to "b.txt" yields "复制文件：a.txt → b.txt（工作目录）".
        /// </summary>
        private static string BuildClientToolPermissionDescription(string toolName, JObject parameters)
        {
            if (string.Equals(toolName, "evnovio_setting", StringComparison.OrdinalIgnoreCase))
            {
                var action = parameters?["action"]?.Value<string>() ?? "?";
                var name = parameters?["name"]?.Value<string>() ?? "?";
                // The value is read with ToString rather than Value<string>, so an object or array
                // value still produces text instead of failing the conversion.
                var value = parameters?["value"]?.ToString() ?? string.Empty;
                // The setting action picks one of three texts. "action" gets a warning about
                // deletion or cleanup. "set" gets the name plus " = value" when the value is
                // non-empty. Any other action gets a generic line that shows the action and the
                // name.
                if (string.Equals(action, "action", StringComparison.OrdinalIgnoreCase))
                    return "执行应用设置操作：" + name + "（涉及删除/清理后果，请确认）";
                if (string.Equals(action, "set", StringComparison.OrdinalIgnoreCase))
                    return "修改应用设置：" + name + (string.IsNullOrEmpty(value) ? "" : " = " + value) + "（涉及联网同步，请确认）";
                return "操作应用设置：" + action + " " + name;
            }

            // create_artifact shows file_name and falls back to format. sandbox_exec shows only
            // the first 80 characters of the script. An unlisted tool name is returned as its own
            // description.
            return toolName switch
            {
                "edit_file" => "修改文件：" + (parameters?["file_id"]?.Value<string>() ?? "?") + "（工作目录）",
                "write_file" => "写入文件：" + (parameters?["file_id"]?.Value<string>() ?? "?") + "（工作目录）",
                "copy_file" => "复制文件：" + (parameters?["from"]?.Value<string>() ?? "?") + " → " + (parameters?["to"]?.Value<string>() ?? "?") + "（工作目录）",
                "move_file" => "移动/重命名文件：" + (parameters?["from"]?.Value<string>() ?? "?") + " → " + (parameters?["to"]?.Value<string>() ?? "?") + "（工作目录）",
                "delete_file" => "删除文件：" + (parameters?["file_id"]?.Value<string>() ?? "?") + "（工作目录内，不可撤销）",
                "create_artifact" => "创建工作区文件：" + (parameters?["file_name"]?.Value<string>() ?? parameters?["format"]?.Value<string>() ?? "?") + "（工作目录）",
                "insert_image" => "向 Word/PPT 文档插入图片：\n文档 " + (parameters?["file_id"]?.Value<string>() ?? "?") + "\n图片 " + (parameters?["image_file"]?.Value<string>() ?? "?") + "（工作目录，会覆盖保存）",
                "update_sheet" => "更新 Excel：" + (parameters?["file_id"]?.Value<string>() ?? "?") + "（写入单元格/公式/图表，会覆盖保存）",
                "sandbox_exec" => "执行 PowerShell 脚本：\n" + TruncateClientTool(parameters?["script"]?.Value<string>() ?? "?", 80) + "\n（在客户端电脑上真实执行，请确认脚本安全）",
                _ => toolName,
            };
        }

        /// <summary>
        /// Returns the complete, untruncated script for sandbox_exec or command for run_command,
        /// matching either name case-insensitively. This is the full text behind the 80-character
        /// preview in the description. Every other tool gets an empty string.
        /// </summary>
        private static string BuildClientToolPermissionFullDetail(string toolName, JObject parameters)
        {
            if (string.Equals(toolName, "sandbox_exec", StringComparison.OrdinalIgnoreCase))
                return parameters?["script"]?.Value<string>() ?? string.Empty;
            if (string.Equals(toolName, "run_command", StringComparison.OrdinalIgnoreCase))
                return parameters?["command"]?.Value<string>() ?? string.Empty;
            return string.Empty;
        }

        /// <summary>
        /// Picks the first non-empty value among file_id, from, script and format, in that order,
        /// and wraps it in double quotes. For example, {"from":"a.txt","to":"b.txt"} gives
        /// "\"a.txt\"". With null parameters or no such value, the tool name is returned.
        /// </summary>
        private static string SummarizeClientTool(string toolName, JObject parameters)
        {
            if (parameters == null) return toolName;
            foreach (var key in new[] { "file_id", "from", "script", "format" })
            {
                var v = parameters[key]?.Value<string>();
                if (!string.IsNullOrEmpty(v)) return $"\"{v}\"";
            }
            return toolName;
        }

        private static string TruncateClientTool(string value, int length)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // The result can be one character longer than the limit: a 100-character script cut at
            // 80 becomes 80 characters plus "…".
            return value.Length <= length ? value : value.Substring(0, length) + "…";
        }

        private static string EscapeJsonString(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Backslashes are doubled first, so the backslashes added before quotes are not
            // doubled again. Carriage returns and line feeds become spaces rather than escapes,
            // which keeps the result on one line. For example, a"b<LF>c becomes a\"b c.
            return value.Replace("\\", "\\\\")
                        .Replace("\"", "\\\"")
                        .Replace("\r", " ")
                        .Replace("\n", " ");
        }

        /// <summary>
        /// Converts a chat-completions style message JObject into a ChatMessage and raises
        /// OnToolHistoryMessage with the stream id. A missing role defaults to "tool", and missing
        /// content and reasoning become empty strings. Any exception, including one thrown by a
        /// subscriber, is swallowed, so this never interrupts the stream that calls it.
        /// </summary>
        private void NotifyToolHistory(Guid streamId, JObject message)
        {
            try
            {
                if (message == null) return;
                var role = message.Value<string>("role") ?? "tool";
                var chatMessage = new ChatMessage
                {
                    Role = role,
                    Content = message.Value<string>("content") ?? string.Empty,
                    ReasoningContent = message.Value<string>("reasoning_content") ?? string.Empty,
                };
                // A tool-role message carries only its tool_call_id, and any tool_calls it holds
                // are ignored. Other roles get ToolCalls only when the array is non-empty;
                // otherwise ToolCalls stays unset.
                if (string.Equals(role, "tool", StringComparison.OrdinalIgnoreCase))
                {
                    chatMessage.ToolCallId = message.Value<string>("tool_call_id");
                }
                else if (message["tool_calls"] is JArray toolCalls && toolCalls.Count > 0)
                {
                    chatMessage.ToolCalls = new List<ChatToolCall>();
                    foreach (var call in toolCalls)
                    {
                        // Name can be null when function.name is absent. Arguments default to
                        // "{}", so a later ParseClientToolParameters call yields an empty object.
                        chatMessage.ToolCalls.Add(new ChatToolCall
                        {
                            Id = call.Value<string>("id"),
                            Name = call.SelectToken("function.name")?.Value<string>(),
                            Arguments = call.SelectToken("function.arguments")?.Value<string>() ?? "{}"
                        });
                    }
                }
                OnToolHistoryMessage?.Invoke(streamId, chatMessage);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scans from the end of the list and returns the content of the last message whose role is
        /// "user" in any casing. Null entries are skipped through msg?.Role. A null list, or one
        /// with no user message, gives an empty string.
        /// </summary>
        private static string GetLatestUserMessage(List<ChatMessage> messages)
        {
            if (messages == null) return string.Empty;
            for (int i = messages.Count - 1; i >= 0; i--)
            {
                var msg = messages[i];
                if (string.Equals(msg?.Role, "user", StringComparison.OrdinalIgnoreCase))
                {
                    return msg.Content ?? string.Empty;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// A trimmed absolute http or https path is returned unchanged. Any other path is appended
        /// to the server URL, with a leading slash added when it is missing; for example,
        /// "uploads/a.png" becomes server URL + "/uploads/a.png". A null attachment or a blank path
        /// gives null.
        /// </summary>
        public string ResolveAttachmentUrl(ChatAttachment attachment)
        {
            var path = attachment?.FilePath?.Trim();
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            return ServerConfig.GetServerUrl() + (path.StartsWith("/") ? path : "/" + path);
        }

        /// <summary>
        /// Streams a GET response into the "downloads" folder of the local cache and returns the
        /// written file. The result is null after a 401, for which HandleUnauthorized runs first,
        /// and also on any exception, including a non-success status, a cancellation or a URL that
        /// Uri cannot parse. Progress goes from 0 to 99 while bytes arrive, and 100 is reported
        /// only after the file stream is closed.
        /// </summary>
        public async Task<StorageFile> DownloadFileToCacheAsync(string url, string suggestedName, IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            try
            {
                using (var request = CreateRequest(HttpMethod.Get, url))
                using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        HandleUnauthorized();
                        return null;
                    }
                    response.EnsureSuccessStatusCode();

                    // Without a Content-Length header, totalBytes is 0 and no percentages are
                    // reported during the copy; only the final 100 is.
                    var totalBytes = response.Content.Headers.ContentLength ?? 0;

                    var cacheFolder = await ApplicationData.Current.LocalCacheFolder.CreateFolderAsync(
                        "downloads", CreationCollisionOption.OpenIfExists);

                    // A suggested name is sanitized first. Otherwise the last segment of the URL
                    // path is used, and an empty result from either becomes "file".
                    var fileName = !string.IsNullOrWhiteSpace(suggestedName)
                        ? SanitizeFileName(suggestedName)
                        : Path.GetFileName(new Uri(url).AbsolutePath);
                    if (string.IsNullOrEmpty(fileName))
                    {
                        fileName = "file";
                    }

                    var stableName = Regex.Replace(url, @"[^a-zA-Z0-9]", "_");
                    if (stableName.Length > 60)
                    {
                        // The last 60 characters are kept, so URLs that share a long
                        // scheme-and-host prefix still get different names.
                        stableName = stableName.Substring(stableName.Length - 60);
                    }

                    var tempFile = await cacheFolder.CreateFileAsync(
                        stableName + "_" + fileName,
                        CreationCollisionOption.ReplaceExisting);

                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = await tempFile.OpenStreamForWriteAsync())
                    {
                        // The body is copied in 80 KiB chunks. Each chunk is written before the
                        // next read, and the token cancels both the read and the write.
                        var buffer = new byte[81920];
                        long downloadedBytes = 0;
                        int bytesRead;

                        while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                            downloadedBytes += bytesRead;

                            if (totalBytes > 0)
                            {
                                // The product is computed in long, so large files do not overflow.
                                // For example, 40960 of 81920 bytes gives 50. The cap at 99 keeps
                                // 100 for the point after the copy has finished.
                                var percent = (int)((downloadedBytes * 100) / totalBytes);
                                progress?.Report(Math.Min(percent, 99));
                            }
                        }
                    }

                    progress?.Report(100);

                    return tempFile;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Download failed: {ex.Message}");
                return null;
            }
        }

        private static string SanitizeFileName(string fileName)
        {
            // Removes the listed characters instead of replacing them, then trims; "a:b?.txt"
            // becomes "ab.txt". Blank input returns an empty string, which the download turns into
            // "file".
            if (string.IsNullOrWhiteSpace(fileName)) return string.Empty;

            var invalidChars = new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
            foreach (var c in invalidChars)
            {
                fileName = fileName.Replace(c.ToString(), string.Empty);
            }

            return fileName.Trim();
        }

        // ExplainSelectionAsync (ChatService.SelectionExplanation.cs) does this job against the server's selection
        // explanation stream, with its errors in Message as the callers read them.
        public Task<SelectionExplanationResult> GetSelectionExplanationAsync(string selectedText, string context, string sessionId = null, Action<string> onPartial = null)
            => ExplainSelectionAsync(selectedText, context, sessionId, onPartial);

        /// <summary>
        /// Translates text in up to two streamed attempts and returns the result, whose SessionId
        /// is set only on success. The first attempt goes through SendTranslationPromptAsync. Only
        /// a null outcome, after a 401, or a session-invalid outcome leads to the second attempt,
        /// which creates another session and repeats the same request inline. Blank text fails at
        /// once. Exceptions become a failed result with the exception message, although a 401 in
        /// the second attempt returns null.
        /// </summary>
        public async Task<SelectionExplanationResult> TranslateTextAsync(string text, string inputLang = "auto", string outputLang = "en")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    return new SelectionExplanationResult { Success = false, Content = "The text is empty." };
                }

                // Null codes default to "auto" and "en", and codes are trimmed and lowercased, so
                // " ZH_TW " becomes "zh_tw" and resolves to 繁体中文.
                var inputLower = (inputLang ?? "auto").Trim().ToLowerInvariant();
                var outputLower = (outputLang ?? "en").Trim().ToLowerInvariant();
                var autoDetect = string.Equals(inputLower, "auto", StringComparison.OrdinalIgnoreCase);
                // An unknown source code that is not "auto", such as "nl", still sends a "from …
                // to" prompt, with "the detected source language" as the source name.
                var sourceName = GetLanguageName(inputLower, "the detected source language");
                // An unknown target code falls back to the name "English".
                var targetName = GetLanguageName(outputLower, "English");
                LogTranslation("Custom translation prompt " + sourceName + " -> " + targetName);

                var localSessionId = await CreateTranslationSessionAsync();
                var customResult = await SendTranslationPromptAsync(
                    localSessionId,
                    text,
                    sourceName,
                    targetName,
                    autoDetect
                );
                // Transient server errors, timeouts, empty output and exceptions all come back as
                // a Result with SessionInvalid false, so they are returned here without a second
                // attempt.
                if (customResult != null && !customResult.SessionInvalid) return customResult.Result;
                LogTranslation("Custom translation unavailable - using official server");

                var systemPrompt =
                    "You are a professional translator. Return only the final translation." +
                    "\nKeep the original meaning, tone, paragraphs, lists, links, and markdown format." +
                    "\nDo not explain the translation or add notes.";
                var userMsg = autoDetect
                    ? $"Translate the following text into {targetName}.\n\n{text}"
                    : $"Translate the following text from {sourceName} to {targetName}.\n\n{text}";

                var messages = new List<ChatMessage>
                {
                    new ChatMessage { Role = "system", Content = systemPrompt },
                    new ChatMessage { Role = "user", Content = userMsg }
                };

                // This uses the same title and tier arguments as CreateTranslationSessionAsync,
                // but an exception here reaches the outer catch instead of falling back. An empty
                // id is replaced with a random GUID.
                var createRes = await CreateSessionAsync("缏昏瘧", "flash");
                if (!string.IsNullOrEmpty(createRes))
                {
                    localSessionId = createRes;
                }
                else
                {
                    localSessionId = Guid.NewGuid().ToString();
                }

                var sb = new StringBuilder();
                var completed = false;
                // The body and Accept header match SendTranslationPromptAsync: the messages, the
                // session id and stream set to true. Accept is cleared first so the only accepted
                // type is text/event-stream.
                var request = CreateRequest(HttpMethod.Post, ServerConfig.GetServerUrl() + "/api/chat/completions");
                var requestBody = new
                {
                    model = "deepseek-1.0-base",
                    messages = messages,
                    session_id = localSessionId,
                    stream = true
                };
                var json = JsonConvert.SerializeObject(requestBody);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                request.Headers.Accept.Clear();
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

                using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    // At this second stage, a 404 or 410 ends the translation with a retry message
                    // instead of trying again.
                    if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Gone)
                    {
                        var errMsg = response.StatusCode == HttpStatusCode.NotFound
                            ? "Session missing (404)."
                            : "Session gone (410).";
                        LogTranslation("Translation session: " + errMsg);
                        return new SelectionExplanationResult { Success = false, Content = "Session expired. Please try again." };
                    }
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        HandleUnauthorized();
                        // Returns null instead of a failed result, so callers must handle a null
                        // translation result.
                        return null;
                    }

                    // Any other non-success status throws here, including 502 to 504, which the
                    // first attempt reports on its own, and the outer catch turns it into
                    // "Translation failed: …".
                    response.EnsureSuccessStatusCode();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var reader = new StreamReader(stream))
                    {
                        string line;
                        // Reads the event stream line by line. Only lines that begin exactly with
                        // "data:" are used; blank lines and other fields are skipped. The payload
                        // after those 5 characters is trimmed. Reading stops at "[DONE]" or at a
                        // chunk whose status is "completed".
                        while ((line = await reader.ReadLineAsync()) != null)
                        {
                            if (!line.StartsWith("data:")) continue;
                            var payload = line.Substring(5).Trim();
                            if (string.Equals(payload, "[DONE]", StringComparison.OrdinalIgnoreCase))
                            {
                                completed = true;
                                break;
                            }

                            JObject data;
                            try
                            {
                                data = JObject.Parse(payload);
                            }
                            catch (Exception ex)
                            {
                                // A malformed JSON line is logged and skipped, and the rest of the
                                // stream is still read.
                                LogTranslation("Translation JSON error: " + ex.Message);
                                continue;
                            }

                            // Content pieces are joined as they come, so the chunks "Hel" and "lo"
                            // give "Hello".
                            var chunk = data.Value<string>("content");
                            if (!string.IsNullOrEmpty(chunk))
                            {
                                sb.Append(chunk);
                            }

                            // The content of the completing chunk has already been appended before
                            // the loop exits.
                            if (string.Equals(data.Value<string>("status"), "completed", StringComparison.OrdinalIgnoreCase))
                            {
                                completed = true;
                                break;
                            }
                        }
                    }
                }

                // If the stream ends with neither terminator, the attempt is reported as timed out
                // and any text already gathered is discarded.
                if (!completed)
                {
                    return new SelectionExplanationResult { Success = false, Content = "Translation timed out. Please try again." };
                }

                // The text is trimmed, and output that is only whitespace counts as a failure.
                var translation = sb.ToString().Trim();
                if (string.IsNullOrWhiteSpace(translation))
                {
                    return new SelectionExplanationResult { Success = false, Content = "Translation returned empty content." };
                }

                // The returned SessionId is the session created for this second attempt.
                return new SelectionExplanationResult { Success = true, Content = translation, SessionId = localSessionId };
            }
            catch (Exception ex)
            {
                DebugLog("Custom translation unavailable");
                return new SelectionExplanationResult { Success = false, Content = "Translation failed: " + ex.Message };
            }
        }

        /// <summary>
        /// Always returns a non-empty session id: the server's id when CreateSessionAsync gives
        /// one, or otherwise a fresh GUID string, which is also used when the call throws. The
        /// server did not create a GUID id, so a 404 or 410 for it makes SendTranslationPromptAsync
        /// mark the session invalid, and TranslateTextAsync then makes its second attempt.
        /// </summary>
        private async Task<string> CreateTranslationSessionAsync()
        {
            try
            {
                var createRes = await CreateSessionAsync("缏昏瘧", "flash");

                if (!string.IsNullOrEmpty(createRes))
                {
                    LogTranslation("Created session: " + createRes);
                    return createRes;
                }
            }
            catch (Exception ex)
            {
                LogTranslation("CreateSession failed: " + ex.Message + ", using placeholder session");
            }

            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Appends one timestamped line to translation_debug.log in the app's local folder. Being
        /// async void, it runs fire-and-forget: callers continue at once and never see its errors,
        /// which the empty catch swallows. The timestamp is only the local time of day, in
        /// HH:mm:ss.fff format.
        /// </summary>
        private static async void LogTranslation(string message)
        {
            try
            {
                var folder = ApplicationData.Current.LocalFolder;
                var file = await folder.CreateFileAsync("translation_debug.log", CreationCollisionOption.OpenIfExists);
                using (var stream = await file.OpenStreamForWriteAsync())
                {
                    // The stream from OpenStreamForWriteAsync starts at position 0, so this seek
                    // makes the write append rather than overwrite the start of the log.
                    stream.Seek(0, SeekOrigin.End);
                    // Each entry ends with CRLF, and GetBytes adds no byte-order mark, so appended
                    // entries do not insert stray marks into the file.
                    var bytes = Encoding.UTF8.GetBytes(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + "\r\n");
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                    await stream.FlushAsync();
                }
            }
            catch { }
        }

        // The explanation and translation paths log through the same translation debug log.
        private static void DebugLog(string message) => LogTranslation(message);

        /// <summary>
        /// Runs the first translation attempt on the given session and reports which of four cases
        /// happened. The outcome is null after a 401, once HandleUnauthorized has run.
        /// SessionInvalid is set for 404 or 410. Otherwise a Result is set, failed for 502 to 504,
        /// for a stream without a terminator, for empty output or for any exception, and successful
        /// with the session id otherwise. Other error statuses throw at EnsureSuccessStatusCode and
        /// end up as "Translation failed: …".
        /// </summary>
        private async Task<TranslationStreamOutcome> SendTranslationPromptAsync(
            string sessionId,
            string text,
            string sourceName,
            string targetName,
            bool autoDetect)
        {
            try
            {
                var systemPrompt =
                    "You are a professional translator. Return only the final translation." +
                    "\nKeep the original meaning, tone, paragraphs, lists, links, and markdown format." +
                    "\nDo not explain the translation or add notes.";
                // With autoDetect the source is left out. Otherwise, for source 日语 and target 英语,
                // the prompt reads "Translate the following text from 日语 to 英语." followed by a
                // blank line and the text.
                var userMsg = autoDetect
                    ? $"Translate the following text into {targetName}.\n\n{text}"
                    : $"Translate the following text from {sourceName} to {targetName}.\n\n{text}";

                var messages = new List<ChatMessage>
                {
                    new ChatMessage { Role = "system", Content = systemPrompt },
                    new ChatMessage { Role = "user", Content = userMsg }
                };

                var sb = new StringBuilder();
                var completed = false;
                var request = CreateRequest(HttpMethod.Post, ServerConfig.GetServerUrl() + "/api/chat/completions");
                // stream set to true asks the server for an event stream, which the loop below
                // reads as data: lines, and session_id ties the request to the given session.
                var requestBody = new
                {
                    model = "deepseek-1.0-base",
                    messages = messages,
                    session_id = sessionId,
                    stream = true
                };
                var json = JsonConvert.SerializeObject(requestBody);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                request.Headers.Accept.Clear();
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

                using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Gone)
                    {
                        var errMsg = response.StatusCode == HttpStatusCode.NotFound
                            ? "Session missing (404)."
                            : "Session gone (410).";
                        LogTranslation("Translation session: " + errMsg);
                        return new TranslationStreamOutcome { SessionInvalid = true };
                    }
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        HandleUnauthorized();
                        return null;
                    }
                    // This check comes before EnsureSuccessStatusCode, so 502, 503 and 504 get a
                    // retry message instead of exception text.
                    if (IsTransientServerError(response.StatusCode))
                    {
                        LogTranslation("Server temporarily unavailable: " + (int)response.StatusCode);
                        return new TranslationStreamOutcome
                        {
                            Result = new SelectionExplanationResult
                            {
                                Success = false,
                                Content = "Translation server temporarily unavailable. Please try again."
                            }
                        };
                    }

                    response.EnsureSuccessStatusCode();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var reader = new StreamReader(stream))
                    {
                        string line;
                        // Uses the same data:-line parsing as the second attempt in
                        // TranslateTextAsync, stopping at "[DONE]" or at a status of "completed".
                        while ((line = await reader.ReadLineAsync()) != null)
                        {
                            if (!line.StartsWith("data:")) continue;
                            var payload = line.Substring(5).Trim();
                            if (string.Equals(payload, "[DONE]", StringComparison.OrdinalIgnoreCase))
                            {
                                completed = true;
                                break;
                            }

                            JObject data;
                            try
                            {
                                data = JObject.Parse(payload);
                            }
                            catch (Exception ex)
                            {
                                LogTranslation("Translation JSON error: " + ex.Message);
                                continue;
                            }

                            var chunk = data.Value<string>("content");
                            if (!string.IsNullOrEmpty(chunk))
                            {
                                sb.Append(chunk);
                            }

                            if (string.Equals(data.Value<string>("status"), "completed", StringComparison.OrdinalIgnoreCase))
                            {
                                completed = true;
                                break;
                            }
                        }
                    }
                }

                // A stream that ends without "[DONE]" or a completed status is reported as a
                // timeout, even if some text arrived.
                if (!completed)
                {
                    return new TranslationStreamOutcome
                    {
                        Result = new SelectionExplanationResult
                        {
                            Success = false,
                            Content = "Translation timed out. Please try again."
                        }
                    };
                }

                var translation = sb.ToString().Trim();
                if (string.IsNullOrWhiteSpace(translation))
                {
                    return new TranslationStreamOutcome
                    {
                        Result = new SelectionExplanationResult
                        {
                            Success = false,
                            Content = "Translation returned empty content."
                        }
                    };
                }

                return new TranslationStreamOutcome
                {
                    Result = new SelectionExplanationResult
                    {
                        Success = true,
                        Content = translation,
                        SessionId = sessionId
                    }
                };
            }
            catch (Exception ex)
            {
                DebugLog("Translation exception: " + ex.Message);
                return new TranslationStreamOutcome
                {
                    Result = new SelectionExplanationResult
                    {
                        Success = false,
                        Content = "Translation failed: " + ex.Message
                    }
                };
            }
        }

        /// <summary>
        /// Lets the first attempt tell three cases apart: a usable Result, SessionInvalid with
        /// Result left null, and, through a null outcome, an unauthorized response.
        /// </summary>
        private sealed class TranslationStreamOutcome
        {
            public SelectionExplanationResult Result;
            public bool SessionInvalid;
        }

        private static bool IsTransientServerError(HttpStatusCode statusCode)
        {
            // Only 502, 503 and 504 count as transient; 500 and other errors are not handled here
            // and throw at EnsureSuccessStatusCode.
            int code = (int)statusCode;
            return code == 502 || code == 503 || code == 504;
        }

        /// <summary>
        /// Maps a language code to the Chinese language name that goes into the English prompt; the
        /// code is trimmed and lowercased first. Traditional Chinese uses the underscore form, so
        /// "zh_tw" matches but "zh-tw" falls back.
        /// </summary>
        private static string GetLanguageName(string code, string fallback)
        {
            switch ((code ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "zh": return "简体中文";
                case "zh_tw": return "繁体中文";
                case "en": return "英语";
                case "ja": return "日语";
                case "ko": return "韩语";
                case "fr": return "法语";
                case "de": return "德语";
                case "es": return "西班牙语";
                case "ru": return "俄语";
                case "pt": return "葡萄牙语";
                case "it": return "意大利语";
                case "ar": return "阿拉伯语";
                case "th": return "泰语";
                case "vi": return "越南语";
                default: return fallback;
            }
        }

        /// <summary>
        /// Refreshes authentication first, then fetches the session's explanation history. The body
        /// is deserialized straight into the result type, so Success and Message come from the
        /// server's JSON. A body that deserializes to null, such as the literal null, becomes a
        /// failure with "Deserialization failed". A 401 yields Message "Unauthorized", and an
        /// exception yields its message.
        /// </summary>
        public async Task<SelectionExplanationHistoryResult> GetSessionSelectionExplanationsAsync(string sessionId)
        {
            try
            {
                await AuthService.Instance.RefreshAuthenticationIfNeededAsync();

                var url = $"{ServerConfig.GetServerUrl()}/api/user/sessions/{sessionId}/selection-explanations";
                using (var request = CreateRequest(HttpMethod.Get, url))
                using (var response = await _httpClient.SendAsync(request))
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        HandleUnauthorized();
                        return new SelectionExplanationHistoryResult
                        {
                            Success = false,
                            Message = "Unauthorized"
                        };
                    }

                    response.EnsureSuccessStatusCode();
                    var content = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<SelectionExplanationHistoryResult>(content);
                    return result ?? new SelectionExplanationHistoryResult
                    {
                        Success = false,
                        Message = "Deserialization failed"
                    };
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Get history failed: {ex.Message}");
                return new SelectionExplanationHistoryResult
                {
                    Success = false,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Returns true only for a 2xx status. A 401 clears the stored authentication through
        /// HandleUnauthorized, and any other failure writes the response body to the debug output.
        /// </summary>
        public async Task<bool> DeleteSessionMessageAsync(string sessionId, string messageId)
        {
            try
            {
                using (var request = CreateRequest(HttpMethod.Delete,
                    ServerConfig.GetServerUrl() + $"/api/user/sessions/{sessionId}/messages/{messageId}"))
                using (var response = await _httpClient.SendAsync(request))
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        HandleUnauthorized();
                        return false;
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        var body = await response.Content.ReadAsStringAsync();
                        System.Diagnostics.Debug.WriteLine($"Delete message failed: {body}");
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Delete message failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sends PATCH with {"content": …}; null content is sent as an empty string. The result is
        /// true only for a 2xx status, and a 401 first runs HandleUnauthorized.
        /// </summary>
        public async Task<bool> UpdateSessionMessageContentAsync(string sessionId, string messageId, string content)
        {
            try
            {
                var payload = new { content = content ?? string.Empty };
                var json = JsonConvert.SerializeObject(payload);
                using (var request = CreateRequest(new HttpMethod("PATCH"),
                    ServerConfig.GetServerUrl() + $"/api/user/sessions/{sessionId}/messages/{messageId}"))
                {
                    request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    using (var response = await _httpClient.SendAsync(request))
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            HandleUnauthorized();
                            return false;
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            var body = await response.Content.ReadAsStringAsync();
                            System.Diagnostics.Debug.WriteLine($"Update message failed: {body}");
                            return false;
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Update message failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Posts {"messageId": replacement} to the old message's regenerate endpoint; a null
        /// replacement is sent as an empty string. The result is true only for a 2xx status.
        /// </summary>
        public async Task<bool> MarkMessageRegeneratedAsync(string sessionId, string oldMessageId, string replacementMessageId)
        {
            try
            {
                var payload = new { messageId = replacementMessageId ?? string.Empty };
                var json = JsonConvert.SerializeObject(payload);
                using (var request = CreateRequest(HttpMethod.Post,
                    ServerConfig.GetServerUrl() + $"/api/user/sessions/{sessionId}/messages/{oldMessageId}/regenerate"))
                {
                    request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    using (var response = await _httpClient.SendAsync(request))
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            HandleUnauthorized();
                            return false;
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            var body = await response.Content.ReadAsStringAsync();
                            System.Diagnostics.Debug.WriteLine($"Mark regenerated failed: {body}");
                            return false;
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Mark regenerated failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sends PATCH with {"pinned": true} or {"pinned": false}. The result is true only for a
        /// 2xx status, and a 401 first runs HandleUnauthorized.
        /// </summary>
        public async Task<bool> SetSessionPinnedAsync(string sessionId, bool pinned)
        {
            try
            {
                var payload = new { pinned = pinned };
                var json = JsonConvert.SerializeObject(payload);
                using (var request = CreateRequest(new HttpMethod("PATCH"),
                    ServerConfig.GetServerUrl() + $"/api/user/sessions/{sessionId}/pin"))
                {
                    request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    using (var response = await _httpClient.SendAsync(request))
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            HandleUnauthorized();
                            return false;
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            var body = await response.Content.ReadAsStringAsync();
                            System.Diagnostics.Debug.WriteLine($"Set session pin failed: {body}");
                            return false;
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Set session pin failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Only the arguments that are given go into the body. For example, localComputerUsed true
        /// alone sends {"localComputerUsed":true}, and both null sends {}. An empty
        /// workingDirectory is still sent, unlike null.
        /// </summary>
        public async Task<bool> UpdateSessionLocalContextAsync(string sessionId, bool? localComputerUsed = null, string workingDirectory = null)
        {
            try
            {
                var payload = new Dictionary<string, object>();
                if (localComputerUsed.HasValue)
                {
                    payload["localComputerUsed"] = localComputerUsed.Value;
                }
                if (workingDirectory != null)
                {
                    payload["workingDirectory"] = workingDirectory;
                }
                var json = JsonConvert.SerializeObject(payload);
                using (var request = CreateRequest(new HttpMethod("PATCH"),
                    ServerConfig.GetServerUrl() + $"/api/user/sessions/{sessionId}/local-context"))
                {
                    request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    using (var response = await _httpClient.SendAsync(request))
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            HandleUnauthorized();
                            return false;
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            var body = await response.Content.ReadAsStringAsync();
                            System.Diagnostics.Debug.WriteLine($"Update session local context failed: {body}");
                            return false;
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Update session local context failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Quotes a message as a markdown blockquote above the new text. Line endings are unified
        /// to \n first, so each quoted line gets the "&gt; " prefix exactly once. For example,
        /// "a\r\nb" from the assistant with message "ok" gives "引用 AI 消息：\n&gt; a\n&gt; b\n\nok".
        /// Any role other than assistant is labelled 用户.
        /// </summary>
        private static string BuildQuotedMessageContext(string quotedContent, string quotedRole, string messageContent)
        {
            var roleName = string.Equals(quotedRole, "assistant", StringComparison.OrdinalIgnoreCase) ? "AI" : "用户";
            var quoted = (quotedContent ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\n", "\n> ");

            return "引用 " + roleName + " 消息：\n> " + quoted + "\n\n" + (messageContent ?? string.Empty);
        }

        /// <summary>
        /// The cache and token are cleared before the event is raised, so OnUnauthorized handlers
        /// already see a logged-out state.
        /// </summary>
        private void HandleUnauthorized()
        {
            ClearSessionsCache();
            ServerConfig.ClearAccessToken();
            OnUnauthorized?.Invoke();
        }

        /// <summary>
        /// Builds, but does not send, the GET request for the user profile.
        /// </summary>
        private HttpRequestMessage CreateProfileRequest()
        {
            return CreateRequest(HttpMethod.Get, ServerConfig.GetServerUrl() + "/api/user/profile");
        }

        /// <summary>
        /// Builds, but does not send, the GET request for the user's memories.
        /// </summary>
        private HttpRequestMessage CreateMemoriesRequest()
        {
            return CreateRequest(HttpMethod.Get, ServerConfig.GetServerUrl() + "/api/user/memories");
        }
    }
}
