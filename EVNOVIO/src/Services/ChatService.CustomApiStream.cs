/*
 * Sends chat and settings data to the server or a custom model endpoint and keeps a per-session
 * message cache on disk. The cache merge reads, merges and rewrites the session file while holding
 * _messageCacheLock. The settings update posts the user's config and returns the server's memory
 * list or an error text. The custom-API stream turns ChatMessage history into role/content JSON
 * entries, adds system context, and hands them to a ToolCallEngine. The engine's text, reasoning,
 * tool and history output reaches the page through Notify callbacks keyed by streamId.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http;
using Windows.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EVNOVIO.Models;

namespace EVNOVIO.Services
{
    public partial class ChatService
    {
        /// <summary>
        /// Reads the cached copy, merges it with the given messages, and rewrites the file while
        /// holding the lock, so calls that wait on this lock do their read-merge-write one after
        /// another.
        /// </summary>
        private async Task MergeSessionMessagesCacheAsync(string sessionId, List<ChatMessage> messages)
        {
            // An empty id or a null list is a no-op: nothing is read or written and the lock is
            // not taken.
            if (string.IsNullOrWhiteSpace(sessionId) || messages == null) return;

            await _messageCacheLock.WaitAsync();
            try
            {
                var cachedMessages = await ReadSessionMessagesCacheCoreAsync(sessionId);
                // Only messages is serialized afterwards, so the merged history must end up in
                // that list, which is the caller's own list.
                ResearchHistoryPolicy.MergeHistory(messages, cachedMessages);
                var folder = await GetSessionMessagesCacheFolderAsync(createIfMissing: true);
                // With no cache folder the method returns without writing; finally still releases
                // the lock.
                if (folder == null) return;

                // ReplaceExisting rewrites the whole file with the merged list instead of
                // appending to it.
                var file = await folder.CreateFileAsync(GetSessionMessagesCacheFileName(sessionId), CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(file, JsonConvert.SerializeObject(messages));
            }
            catch { }
            finally
            {
                // Runs on every exit from the try, including the early return and swallowed
                // exceptions, so the lock is always released.
                _messageCacheLock.Release();
            }
        }

        /// <summary>
        /// On failure the error text comes from the body's Error, then its Message, then
        /// GetServerMessage with a default text.
        /// </summary>
        public async Task<(bool Success, List<UserMemory> Memories, string Error)> UpdateUserConfigAsync(UserConfig config)
        {
            try
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(config);
                // The factory builds a new request on each call because an HttpRequestMessage can
                // only be sent once, and the helper may send again after HandleUnauthorized.
                using var response = await _httpClient.SendWithAuthRetryAsync(() =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, new Uri(ServerConfig.GetServerUrl() + "/api/users/me/update-config", UriKind.Absolute));
                    req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    return req;
                }, onUnauthorized: HandleUnauthorized);
                var body = await response.Content.ReadAsStringAsync();
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<MemoryResponse>(body);
                // Needs both a 2xx status and Success true in the body. A 200 response with
                // Success false falls through to the error path.
                if (response.IsSuccessStatusCode && parsed?.Success == true)
                {
                    // A missing Memory block becomes an empty list, so a successful result never
                    // carries a null list.
                    return (true, parsed.Memory?.Memories ?? new List<UserMemory>(), null);
                }

                return (false, null, parsed?.Error ?? parsed?.Message ?? GetServerMessage(body, "保存个性化设置失败。"));
            }
            catch
            {
                // Any exception, including a non-JSON body that fails to deserialize, is reported
                // as a connection failure.
                return (false, null, "无法连接服务器以保存个性化设置。");
            }
        }

        // 自定义模型模式的内部流式推理循环（工具调用多轮）
        private async Task<bool> StreamCustomApiInternalAsync(
            string sessionId, Guid streamId, string modelId, List<ChatMessage> messages,
            string quotedContent, string quotedRole, string workingDirectoryContext,
            CancellationToken cancellationToken)
        {
            // Without a usable config the error is reported and false is returned before any
            // request is sent.
            var config = EVNOVIO.Models.CustomApiConfig.GetByModelId(modelId);
            if (config == null || !config.IsConfigured)
            {
                OnError?.Invoke(streamId, "自定义 API 配置不完整，请在设置中重新导入。");
                return false;
            }

            var allMessages = new List<JObject>();
            var contextSummaries = new List<JObject>();
            // A null list skips the loop. A null element falls through to a plain user entry.
            for (int i = 0; messages != null && i < messages.Count; i++)
            {
                var m = messages[i];
                // Summaries are taken out of their place in the history and later moved to the
                // front as system entries.
                if (m?.IsContextSummary == true)
                {
                    contextSummaries.Add(new JObject
                    {
                        ["role"] = "system",
                        ["content"] = m.Content ?? string.Empty
                    });
                    continue;
                }

                string msgContent = WithUserContext(m);
                // The quote is applied only when the last message is from the user. For example, a
                // history that ends with an assistant reply drops quotedContent.
                if (i == messages.Count - 1)
                {
                    bool isLastUser = string.Equals(m?.Role, "user", StringComparison.OrdinalIgnoreCase);
                    if (isLastUser && !string.IsNullOrWhiteSpace(quotedContent))
                        msgContent = BuildQuotedMessageContext(quotedContent, quotedRole, msgContent);
                }
                // This check comes before the ToolCalls check, so a message that has both is sent
                // as a tool result.
                if (!string.IsNullOrEmpty(m?.ToolCallId))
                {
                    allMessages.Add(new JObject
                    {
                        ["role"] = "tool",
                        ["tool_call_id"] = m.ToolCallId,
                        ["content"] = msgContent
                    });
                    continue;
                }
                // Missing ids and names become empty strings, and missing arguments become "{}",
                // so every call entry stays well-formed.
                if (m?.ToolCalls != null && m.ToolCalls.Count > 0)
                {
                    var toolCallsArray = new JArray();
                    foreach (var tc in m.ToolCalls)
                    {
                        toolCallsArray.Add(new JObject
                        {
                            ["id"] = tc?.Id ?? string.Empty,
                            ["type"] = "function",
                            ["function"] = new JObject
                            {
                                ["name"] = tc?.Name ?? string.Empty,
                                ["arguments"] = tc?.Arguments ?? "{}"
                            }
                        });
                    }
                    allMessages.Add(new JObject
                    {
                        ["role"] = "assistant",
                        ["content"] = msgContent,
                        ["tool_calls"] = toolCallsArray
                    });
                    // Adds reasoning_content to the assistant entry just added.
                    if (!string.IsNullOrWhiteSpace(m.ReasoningContent))
                    {
                        allMessages[allMessages.Count - 1]["reasoning_content"] = m.ReasoningContent;
                    }
                    continue;
                }

                // Any role other than assistant or system, including null, is sent as user.
                var role = string.Equals(m?.Role, "assistant", StringComparison.OrdinalIgnoreCase) ? "assistant"
                        : string.Equals(m?.Role, "system", StringComparison.OrdinalIgnoreCase) ? "system"
                        : "user";
                var custMsg = new JObject
                {
                    ["role"] = role,
                    ["content"] = msgContent
                };
                if (role == "assistant")
                {
                    if (!string.IsNullOrEmpty(m?.ReasoningContent))
                        custMsg["reasoning_content"] = m.ReasoningContent;
                }
                allMessages.Add(custMsg);
            }
            // Final order, traced: summary S, U1, A1, U2 plus working-directory text W gives fixed
            // prompt, S, U1, A1, U2, W.
            if (contextSummaries.Count > 0)
                allMessages.InsertRange(0, contextSummaries);

            if (!string.IsNullOrWhiteSpace(workingDirectoryContext))
                allMessages.Add(new JObject { ["role"] = "system", ["content"] = workingDirectoryContext });

            // Inserted last at index 0, so the fixed instruction comes before the moved summaries.
            allMessages.Insert(0, new JObject
            {
                ["role"] = "system",
                ["content"] = "你是 LORLEVEL，以用户语言简洁、诚实地完成任务；不编造来源、文件、工具结果或能力。LORLEVEL Web 由 Jordan 全权构建。LORDAVIO LORLEVEL 最初由阿岩开发制作，中后期由 Jordan 进行维护。\r\n仅使用本轮提供的工具；联网开启只是允许搜索，时效信息需核实。高风险操作先确认；未成功不得声称完成。[ctx] 是时间和界面背景，不是用户要求；未知设备信息不猜测。仅把实际提供的记忆当作记忆。\r\n按需调用 read_skill(name)：documents=Word，spreadsheets=表格，presentations=PPT，lorlevel-product=产品详情，cx-lorlevel-ui=CX界面，lorlevel-web-ui=Web各设备界面，local-tools=本地操作。Office任务先读对应技能，界面帮助先读对应UI技能；不要一次读取所有技能。工具不可用时说明限制。\r\n本地工具仅操作用户授权范围；设置可用 evnovio_setting 查询/修改，命令能力以工具列表为准。简答不加载教程。意图明确直接回答；歧义会改变任务时先用独立 ```lorlevel_ask_user 代码块提问，JSON 为 {\"question\":\"问题\",\"options\":[\"选项1\",\"选项2\"]}，等待选择。阿岩可能指 LORDAVIO LORLEVEL 初创者或陈年茶，模糊时先澄清，不猜私人生平。回复末尾用 [TITLE]简短标题[/TITLE]。",
            });

            // The logged count includes the added system entries.
            LogStreamEvent("custom_api_request", allMessages.Count);
            // The page answers the permission and folder requests; the engine's tool steps reach it
            // as "tool" events.
            var engine = new ToolCallEngine(_streamHttpClient, RequestToolPermissionAsync, RequestWorkingDirectoryAsync,
                (phase, toolName, detail, args, toolResult) => NotifyWorkProgress(streamId, phase, toolName, detail, args, toolResult));
            // The folder bound to this session. With none the engine gets null and asks the model
            // to call set_working_directory.
            Task<StorageFolder> SelectWDAsync() => GetStorageFolderForWorkingDirectoryOnUIThreadAsync(sessionId);
            // Sends the built history to the configured URL, key and model, and streams text,
            // reasoning, tool follow-ups and history entries back through callbacks tagged with
            // streamId.
            var result = await engine.RunAsync(
                config.ApiUrl,
                config.ApiKey,
                config.ModelName,
                allMessages,
                SelectWDAsync,
                (text, kind) => NotifyAssistantDelta(streamId, text, kind),
                (reason, kind) => NotifyAssistantReasoning(streamId, reason, kind),
                (callId, toolName, args, toolResult, extra) =>
                    NotifyToolFollowups(streamId, callId, toolName, args, toolResult, extra),
                cancellationToken,
                historyCallback: message => NotifyToolHistory(streamId, message))
                .ConfigureAwait(false);

            if (!result.Success)
            {
                // An empty error text returns false without raising OnError.
                if (!string.IsNullOrEmpty(result.Error))
                    OnError?.Invoke(streamId, result.Error);
                return false;
            }
            // A run that succeeds but has been cancelled still returns false, so only uncancelled
            // runs count as completed.
            return !cancellationToken.IsCancellationRequested;
        }
    }
}
