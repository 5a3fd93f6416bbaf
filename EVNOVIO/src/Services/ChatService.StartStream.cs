/*
 * Streams one chat turn. It deep-copies the caller's messages and registers a cancellation source
 * under the stream id. Custom models are handed to StreamCustomApiInternalAsync. Other models get
 * a JSON body that is posted to the server's chat stream endpoint, and the reply is read as
 * server-sent event lines. Parsed events go to OnEventReceived, and client-side tool requests are
 * handled inline before reading resumes. The outcome is reported through OnStreamCompleted or
 * NotifyStreamError. The finally block removes the stream's cancellation entry and
 * permission-blocked marker, so those entries exist only while the method runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EVNOVIO.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace EVNOVIO.Services
{
    public partial class ChatService
    {
        public async Task StartStreamAsync(
            Guid streamId,
            string sessionId,
            List<ChatMessage> messages,
            string model,
            string quotedContent = null,
            string quotedRole = null,
            string workingDirectoryContext = null,
            ResearchOptions researchOptions = null,
            bool temporaryChat = false,
            bool internetMode = false)
        {
            // Serializing and deserializing builds new ChatMessage objects, so later work never
            // touches the caller's instances. A null list, or a deserialized null, becomes an
            // empty list.
            messages = JsonConvert.DeserializeObject<List<ChatMessage>>(
                JsonConvert.SerializeObject(messages ?? new List<ChatMessage>())) ?? new List<ChatMessage>();

            CancellationTokenSource cts;
            // The token source and the stream-to-session mapping are registered together under
            // _streamLock, so code holding the same lock sees both or neither.
            lock (_streamLock)
            {
                cts = new CancellationTokenSource();
                _activeStreamCancellations[streamId] = cts;
                RememberStreamSessionLocked(streamId, sessionId);
            }

            // The token is taken before the try because the finally block disposes cts on every
            // exit path.
            var cancellationToken = cts.Token;
            // This trace only holds the requested model until response headers arrive, when it is
            // rebuilt from the response.
            var trace = new DiagnosticTrace { OperationId = streamId.ToString("D"), Model = model };
            try
            {
                var url = ServerConfig.GetServerUrl() + "/api/chat/stream";
                var effectiveModel = ServerConfig.NormalizeModelId(model);
                // Custom models skip the server request entirely. Completion counts as successful
                // only if the helper reports it sent something and no cancellation was requested.
                // The finally cleanup still runs after the early return.
                if (CustomApiConfig.IsCustomModelId(effectiveModel))
                {
                    var sent = await StreamCustomApiInternalAsync(
                        sessionId,
                        streamId,
                        effectiveModel,
                        messages,
                        quotedContent,
                        quotedRole,
                        workingDirectoryContext,
                        cancellationToken).ConfigureAwait(false);
                    OnStreamCompleted?.Invoke(streamId, sent && !cancellationToken.IsCancellationRequested);
                    return;
                }
                // These extra fields are merged into the JSON later, after the body is built. A
                // field with the same key as a body property replaces it.
                var researchFields = ResearchOptions.RequestFields(effectiveModel, researchOptions);
                var latestUserMessage = GetLatestUserMessage(messages);
                // Stored memory is left out of the system prompt when temporaryChat is set.
                var systemPrompt = await BaselinePromptService.Instance
                    .BuildPromptAsync(effectiveModel, latestUserMessage, includeMemory: !temporaryChat, cancellationToken)
                    .ConfigureAwait(false);
                // This is a shallow copy of the list, so replacing its last element below leaves
                // messages unchanged.
                var requestMessages = new List<ChatMessage>(messages ?? new List<ChatMessage>());
                // Only whether a working directory exists for the session is sent. A null session
                // id is looked up as an empty string.
                var hasWorkingDirectory = await LocalComputerService.Instance
                    .TryGetWorkingDirectoryAsync(sessionId ?? string.Empty) != null;
                // The quote is folded in only when the last message has the role "user" in any
                // casing. The message is replaced with a new object rather than mutated, and only
                // the properties listed here carry over.
                if (requestMessages.Count > 0 &&
                    string.Equals(requestMessages[requestMessages.Count - 1].Role, "user", StringComparison.OrdinalIgnoreCase))
                {
                    var latestMessage = requestMessages[requestMessages.Count - 1];
                    var effectiveContent = string.IsNullOrWhiteSpace(quotedContent)
                        ? latestMessage.Content
                        : BuildQuotedMessageContext(quotedContent, quotedRole, latestMessage.Content);
                    requestMessages[requestMessages.Count - 1] = new ChatMessage
                    {
                        Id = latestMessage.Id,
                        Role = latestMessage.Role,
                        Content = effectiveContent,
                        RequestContext = latestMessage.RequestContext,
                        Attachments = latestMessage.Attachments
                    };
                }
                // Each outgoing message is rebuilt with Id, Role, Attachments and the content
                // returned by WithUserContext; RequestContext is not set on these copies. The
                // anonymous property names become the JSON keys exactly as written. Memory is
                // turned off for temporary chats.
                var body = new
                {
                    session_id = sessionId ?? "",
                    messages = (requestMessages ?? new List<ChatMessage>()).Select(message => new ChatMessage
                    {
                        Id = message?.Id,
                        Role = message?.Role,
                        Content = WithUserContext(message),
                        Attachments = message?.Attachments
                    }).ToList() ?? new List<ChatMessage>(),
                    model = PromptPolicy.RequestModel(effectiveModel),
                    enable_search = internetMode,
                    thinking_mode = ServerConfig.GetThinkingModeEnabled(),
                    reasoning_profile = ServerConfig.GetReasoningProfile(),
                    temperature = 0.7,
                    top_p = 0.9,
                    timeout = 0,
                    keepalive = 0,
                    system_prompt = systemPrompt,
                    working_directory_context = workingDirectoryContext,
                    computer_memory_mode = temporaryChat ? "off" : "normal",
                    file_memory_mode = "off",
                    save_answer = true,
                    has_working_directory = hasWorkingDirectory
                };
                // A JObject is used so research fields can be added by key name, which a fixed
                // anonymous type cannot do.
                var request = JObject.FromObject(body);
                foreach (var field in researchFields)
                    request[field.Key] = JToken.FromObject(field.Value);
                var json = request.ToString(Formatting.None);
                LogChatRequest(json);

                // A factory is passed because each retry needs a fresh request message.
                // ResponseHeadersRead returns once headers arrive, so the body can be read
                // incrementally as it streams.
                HttpResponseMessage response = await ApiRequestHelper.SendWithAuthRetryAsync(
                    _streamHttpClient,
                    () => CreatePostStreamRequest(url, json, streamId),
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken,
                    HandleUnauthorized).ConfigureAwait(false);
                using (response)
                {
                    trace = DiagnosticTrace.FromResponse(response, streamId.ToString("D"));
                    trace.Model = effectiveModel;
                    if (!response.IsSuccessStatusCode)
                    {
                        var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // A 401 that survives the auth retry gets a fixed login-recovery message
                        // instead of the server's body text.
                        if ((int)response.StatusCode == 401)
                        {
                            NotifyStreamError(streamId, "登录状态已失效，正在尝试恢复登录。");
                        }
                        else
                        {
                            NotifyStreamError(streamId, FormatServerErrorBody((int)response.StatusCode, errorBody));
                        }
                        return;
                    }
                    using (var diagnostic = DiagnosticLog.Stream(trace, cancellationToken))
                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        var sawDone = false;
                        while (!cancellationToken.IsCancellationRequested)
                        {
                            // A null line means the server closed the stream.
                            var rawLine = await ReadStreamLineWithCancellationAsync(reader, cancellationToken, diagnostic).ConfigureAwait(false);
                            diagnostic.ObserveLine(rawLine);
                            if (rawLine == null) break;
                            // Only SSE "data:" lines carry payloads; blank separators, comments
                            // and other fields are skipped. For example, "data: {...}" becomes
                            // "{...}" after dropping five characters and leading spaces.
                            if (string.IsNullOrEmpty(rawLine) || !rawLine.StartsWith("data:", StringComparison.Ordinal)) continue;

                            var data = rawLine.Substring(5).TrimStart();
                            if (data == "[DONE]")
                            {
                                sawDone = true;
                                break;
                            }

                            // Any exception in this block is swallowed and reading continues. That
                            // includes JSON errors, exceptions thrown by OnEventReceived handlers,
                            // and exceptions from the tool handler.
                            try
                            {
                                var evt = JsonConvert.DeserializeObject<ChatEvent>(data);
                                if (evt == null) continue;
                                if (!string.IsNullOrEmpty(evt.Model)) trace.Model = DiagnosticPolicy.Model(evt.Model);
                                OnEventReceived?.Invoke(streamId, evt);

                                // The event is raised before this check, so listeners also receive
                                // the "done" event itself.
                                if (evt.Type == "done") { sawDone = true; break; }
                                if (evt.Type == "error")
                                {
                                    // Message is preferred over Error. If both are blank, a
                                    // generic retry message is shown.
                                    var reason = !string.IsNullOrWhiteSpace(evt.Message) ? evt.Message : evt.Error;
                                    if (string.IsNullOrWhiteSpace(reason)) reason = "请求失败，请重试。";
                                    NotifyStreamError(streamId, reason);
                                    return;
                                }
                                if (string.Equals(evt.Type, "tool_pending_client", StringComparison.OrdinalIgnoreCase))
                                {
                                    var artifactJson = await HandlePendingClientToolAsync(streamId, sessionId, evt, cancellationToken).ConfigureAwait(false);
                                    if (!string.IsNullOrEmpty(artifactJson)) OnClientArtifactCreated?.Invoke(streamId, artifactJson);
                                }
                            }
                            catch
                            {
                                // ignore malformed SSE chunks
                            }
                        }

                        // The stream closed without a done marker and was not cancelled, so it is
                        // reported as interrupted rather than complete. If it was cancelled,
                        // control falls through to an unsuccessful completion instead.
                        if (!cancellationToken.IsCancellationRequested && !sawDone)
                        {
                            LogStreamEvent("stream_ended", 1L);
                            NotifyStreamError(streamId, "连接已中断，回答可能尚未完成。请重试；已有内容已保留。");
                            return;
                        }
                    }
                }
                // This is reached after a done marker, or after cancellation stopped the loop, in
                // which case success is false.
                OnStreamCompleted?.Invoke(streamId, !cancellationToken.IsCancellationRequested);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as an unsuccessful completion, not as an error.
                OnStreamCompleted?.Invoke(streamId, false);
            }
            catch (Exception ex)
            {
                NotifyStreamError(streamId, GetStreamErrorMessage(ex));
            }
            finally
            {
                // The entry is removed under the lock before cts is disposed, so nothing reading
                // the dictionary under the lock can obtain a disposed source.
                lock (_streamLock)
                {
                    _activeStreamCancellations.Remove(streamId);
                }
                _permissionBlockedStreams.TryRemove(streamId, out _);
                cts.Dispose();
            }
        }
    }
}
