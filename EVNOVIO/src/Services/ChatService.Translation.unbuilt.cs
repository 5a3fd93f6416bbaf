// Kept out of the build (EVNOVIO.csproj): members of ChatService.Translation.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks (a stand-in
// in ChatService.Translation.cs then says so). The README lists each.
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
        /// Asks for an explanation of the selected text, creating a new session when none is given.
        /// A failed session creation falls back to a random GUID. onPartial is invoked only on
        /// exception.
        /// </summary>
        public async Task<SelectionExplanationResult> GetSelectionExplanationAsync(string selectedText, string context, string sessionId = null, Action<string> onPartial = null)
        {
            try
            {
                string userMsg;
                if (string.IsNullOrEmpty(context))
                {
                    userMsg = $"言 Help me remember: {selectedText}";
                }
                else
                {
                    userMsg = $"涓婁笅鏂囷細{context}\n\n鍒掔嚎磻：{selectedText}";
                }

                var localSessionId = sessionId;
                if (string.IsNullOrEmpty(localSessionId))
                {
                    var createRes = await CreateSessionAsync(new CreateSessionRequest
                    {
                        Title = "" + (selectedText.Length > 10 ? selectedText.Substring(0, 10) + "..." : selectedText),
                        ModelId = "flash",
                        MaxRounds = 40
                    });
                    localSessionId = createRes?.SessionId ?? Guid.NewGuid().ToString();
                }

                var customResult = await SendTranslationPromptAsync(
                    localSessionId,
                    userMsg,
                    "overall",
                    "explanation",
                    false
                );
                DebugLog("custom selection explanation");
                return customResult?.Result ?? new SelectionExplanationResult { Success = false };
            }
            catch (Exception ex)
            {
                DebugLog("exception: " + ex.Message);
                onPartial?.Invoke("锛堣В閲婁笉鍙敤锛?");
                return new SelectionExplanationResult { Success = false, Content = "解释鐨?" + ex.Message };
            }
        }

        /// <summary>
        /// Storage folder lookups are marshalled to the main view's dispatcher, and the result
        /// comes back through a TaskCompletionSource because the lambda given to TryRunAsync is not
        /// awaited by the dispatcher. Returns null when dispatch fails, when the lookup throws, or
        /// when no folder is listed. Otherwise it returns the first folder.
        /// </summary>
        private static async Task<StorageFolder> TryGetWorkingFolderOnUiThreadAsync(string sessionId)
        {
            var foldersSource = new TaskCompletionSource<IReadOnlyList<StorageFolder>>();
            var dispatched = await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.TryRunAsync(
                Windows.UI.Core.CoreDispatcherPriority.Normal,
                async () =>
                {
                    try
                    {
                        foldersSource.TrySetResult(await ChatFileService.GetWorkingFoldersAsync(sessionId));
                    }
                    catch
                    {
                        // TrySetResult(null) in place of an exception keeps the awaiting side from
                        // faulting. The null is treated the same as an empty list.
                        foldersSource.TrySetResult(null);
                    }
                });
            // If the dispatcher refuses the work, the lambda never runs and foldersSource would
            // never complete. Returning here avoids awaiting it forever.
            if (!dispatched)
            {
                return null;
            }

            IReadOnlyList<StorageFolder> folders = await foldersSource.Task;

            if (folders == null || folders.Count == 0)
            {
                return null;
            }

            return folders[0];
        }


        private async Task PostAgentToolResultAsync(string requestId, string toolCallId, string resultJson, CancellationToken cancellationToken)
        {
            var payload = new JObject();
            payload["request"] = requestId;
            payload["toolCallId"] = toolCallId;
            payload["resultJson"] = resultJson;
            await SendJsonPostAsync("/api/v1/chat/tool/result", payload.ToString(), cancellationToken);
        }


        /// <summary>
        /// Runs the agent loop against a user-configured API session. Returns false only when
        /// sessionId matches no custom session, so the caller can fall back to another sender.
        /// Otherwise it returns true whatever the outcome, and results go out through the stream
        /// events keyed by streamId.
        /// </summary>
        private async Task<bool> SendCustomApiMessageAsync(
            Guid streamId,
            string sessionId,
            string modelId,
            List<ChatMessage> messages,
            string quotedContent,
            string quotedRole,
            string workingDirectoryContext,
            CancellationToken cancellationToken)
        {
            try
            {
                var session = CustomApiChatService.FindSession(sessionId);
                if (session == null) return false;

                var client = CustomApiChatService.CreateClient(session);
                var model = CustomApiChatService.GetModelId(session, modelId);
                var agent = CustomApiChatService.BuildAgentRequest(
                    session,
                    model,
                    messages,
                    quotedContent,
                    quotedRole,
                    workingDirectoryContext
                );

                // The latest user message is recorded first so that tool history begins with the
                // prompt that started this exchange.
                OnToolHistoryMessage?.Invoke(streamId, new ChatMessage
                {
                    Role = "user",
                    Content = GetLatestUserMessage(messages),
                    ReasoningContent = string.Empty
                });

                // Round cap defaults to 12. EVNOVIO_TOOL_ROUNDS may override it only with a positive
                // integer, and values above 50 are clamped, so "80" gives 50 rounds while "0",
                // "-3" or "abc" keep 12.
                int maxRounds = 12;
                var roundText = Environment.GetEnvironmentVariable("EVNOVIO_TOOL_ROUNDS");
                int parsedRounds;
                if (int.TryParse(roundText, out parsedRounds) && parsedRounds > 0)
                {
                    maxRounds = Math.Min(parsedRounds, 50);
                }

                // Each round streams one agent reply. A reply without tool calls ends the loop. A
                // reply with tool calls has its calls executed locally, and the assistant message
                // and tool messages are appended before the next round.
                for (int round = 0; round < maxRounds; round++)
                {
                    var aggregator = new ClientToolStreamAggregator();
                    await client.StreamAgentAsync(agent, chunk =>
                    {
                        var content = chunk.Value<string>("content");
                        if (!string.IsNullOrEmpty(content))
                        {
                            OnChatChunkReceived?.Invoke(streamId, content);
                        }

                        var reasoning = chunk.Value<string>("reasoning_content");
                        if (!string.IsNullOrEmpty(reasoning))
                        {
                            OnReasoningChunkReceived?.Invoke(streamId, reasoning);
                        }

                        var tokens = chunk.Value<int?>("total_tokens");
                        if (tokens.HasValue)
                        {
                            OnModelUsageReceived?.Invoke(streamId, model, tokens.Value);
                        }

                        aggregator.Accept(chunk);
                    }, cancellationToken);

                    // The aggregated assistant message is published to history before the
                    // tool-call check, so a plain final answer is recorded as well as an
                    // intermediate tool-calling turn.
                    var assistantMessage = aggregator.ToAssistantMessageJson();
                    NotifyToolHistory(streamId, assistantMessage);

                    if (!aggregator.HasToolCalls)
                    {
                        return true;
                    }

                    // Tool results can only be posted back with the request id from the stream. If
                    // it is missing, the loop stops and still returns true, so the caller does not
                    // try a different path.
                    var requestId = aggregator.RequestId;
                    if (string.IsNullOrWhiteSpace(requestId))
                    {
                        DebugLog("鑷畾涔?API 妯″紡鏃犵粨鏋?request id锛屾棤娉曟彁浜ゅ鎴风宸ュ叿缁撴灉");
                        return true;
                    }

                    var toolCalls = aggregator.ToolCalls.Select(c => new ClientToolCallResult
                    {
                        ToolCallId = c.ToolCallId,
                        ResultJson = c.Arguments.ToString()
                    }).ToList();

                    // The execution result is disposable and is kept only while its tool messages
                    // are copied into agent.Messages. Nothing from it is used after the using
                    // block.
                    using (var execution = await ClientToolCallExecutor.ExecuteAsync(toolCalls, cancellationToken))
                    {
                        foreach (var executedCall in execution.ExecutedCalls)
                        {
                            var toolJson = executedCall.ResultObject.ToString();
                            // The tool result is embedded as a JSON string value, so
                            // EscapeJsonString must run on it first; an unescaped quote or
                            // backslash in the result would make JObject.Parse throw and the whole
                            // agent call would end in the outer catch.
                            NotifyToolHistory(streamId, JObject.Parse("{\"role\":\"tool\",\"tool_call_id\":\"" + executedCall.ToolCallId + "\",\"content\":\"" + EscapeJsonString(toolJson) + "\",\"reasoning_content\":\"\"}"));
                        }

                        // The assistant turn must be appended before its tool messages, because
                        // each tool message answers a tool call id declared in that turn.
                        agent.Messages = agent.Messages ?? new List<ChatMessage>();
                        if (assistantMessage != null)
                        {
                            agent.Messages.Add(new ChatMessage
                            {
                                Role = assistantMessage.Value<string>("role") ?? "assistant",
                                Content = assistantMessage.Value<string>("content") ?? string.Empty,
                                ReasoningContent = assistantMessage.Value<string>("reasoning_content") ?? string.Empty,
                                ToolCalls = ParseToolCalls(assistantMessage)
                            });
                        }
                        agent.Messages.AddRange(execution.ToolMessages);
                    }

                    // The next round continues the same server request, streaming again, with the
                    // trimmed id.
                    agent.RequestId = requestId.Trim();
                    agent.Stream = true;
                }

                // Reached only when every allowed round ended with tool calls. This is reported as
                // a stream error, but the method still returns true.
                OnChatErrorReceived?.Invoke(streamId, "鑷姩宸ュ叿鍒嗘瀽杞鏁拌秴杩囦笂闄? D0D7");
                return true;
            }
            catch (Exception ex)
            {
                DebugLog("鑷畾涔?API 鍙戦€佸け璐? " + ex);
                OnChatErrorReceived?.Invoke(streamId, ex.Message);
                return true;
            }
        }
    }
}
