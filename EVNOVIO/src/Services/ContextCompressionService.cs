/*
 * Shrinks a chat history by replacing the messages before the last twelve with one system message
 * that summarises them. CanCompress and ShouldAutoCompress decide whether there is enough history,
 * using a character-based token estimate. CompressAsync takes the span after any earlier summary,
 * builds a truncated transcript and posts it to an OpenAI-compatible chat endpoint. It then pulls
 * the reply text from several possible response shapes. If the request fails for any reason except
 * cancellation, a local summary built from message excerpts is used instead, and the caller
 * receives a new list rather than an edited one.
 */
using EVNOVIO.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNOVIO.Services
{
    /// <summary>
    /// 上下文压缩：将对话较早的消息交给自定义 API（OpenAI 兼容）归纳为结构化摘要，
    /// 用一条摘要消息替换原始历史，使长对话（尤其是操作文件后的后续对话）不会因
    /// 上下文膨胀而报错，同时保留用户目标、已完成操作与待办事项。
    /// </summary>
    internal static class ContextCompressionService
    {
        /// <summary>压缩时保留原文的最近消息条数。</summary>
        public const int KeepRecentMessages = 12;

        /// <summary>少于该数量的待压缩消息时不压缩（避免无意义调用）。</summary>
        public const int MinimumMessagesToCompress = 6;

        /// <summary>估算 token 超过该阈值时自动压缩（按字符估算，偏保守）。</summary>
        public const int AutoCompressThresholdTokens = 250_000;

        /// <summary>估算：保守取 2 字符 ≈ 1 token。</summary>
        private const int EstimateCharsPerToken = 2;

        /// <summary>
        /// Per-message, whole-transcript and fallback-summary character caps used by
        /// BuildTranscript, BuildFallbackSummary and Truncate.
        /// </summary>
        private const int MaxMessageCharsInTranscript = 2_000;
        private const int MaxTranscriptChars = 48_000;
        private const int MaxFallbackSummaryChars = 4_000;

        private const string SummarySystemPrompt =
            "你是对话历史压缩器。请把用户提供的对话记录压缩成结构化摘要，必须保留：" +
            "1) 用户的目标、偏好与约束；2) 已完成的文件/文档操作与结果（文件名、关键改动、生成内容要点）；" +
            "3) 尚未完成的任务与待办；4) 重要事实、结论与决策。" +
            "要求：使用简体中文，条目式，省略寒暄与重复内容，不要编造未出现的信息，长度控制在 800 字以内。" +
            "直接输出摘要正文，不要添加额外说明。";

        /// <summary>
        /// One shared client for every summary request. HttpClient reports its 90-second timeout as
        /// a TaskCanceledException, which derives from OperationCanceledException, so CompressAsync
        /// rethrows a timeout instead of using the fallback summary.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(90)
        };

        /// <summary>
        /// Integer division rounds down, e.g. a 5-character string counts as 2 tokens.
        /// </summary>
        internal static int EstimateTokens(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            return text.Length / EstimateCharsPerToken;
        }

        /// <summary>
        /// Each non-null message adds 20 characters of overhead plus its content, tool-call names
        /// and arguments, and attachment names. For example, 100 characters of content and nothing
        /// else gives 120 characters, which is 60 tokens.
        /// </summary>
        internal static int EstimateTokens(IEnumerable<ChatMessage> messages)
        {
            if (messages == null) return 0;
            int chars = 0;
            foreach (ChatMessage m in messages)
            {
                if (m == null) continue;
                chars += 20; // role + 结构开销
                chars += (m.Content ?? string.Empty).Length;
                if (m.ToolCalls != null)
                {
                    foreach (ChatToolCall tc in m.ToolCalls)
                    {
                        chars += (tc?.Name ?? string.Empty).Length + (tc?.Arguments ?? string.Empty).Length;
                    }
                }
                if (m.Attachments != null)
                {
                    foreach (ChatAttachment a in m.Attachments)
                    {
                        chars += (a?.FileName ?? string.Empty).Length + (a?.OriginalName ?? string.Empty).Length;
                    }
                }
            }
            return chars / EstimateCharsPerToken;
        }

        /// <summary>
        /// Same estimate for request-shaped JSON messages: tool calls are read from function.name
        /// and function.arguments, and attachments are not counted.
        /// </summary>
        internal static int EstimateTokens(IEnumerable<JObject> messages)
        {
            if (messages == null) return 0;
            int chars = 0;
            foreach (JObject m in messages)
            {
                if (m == null) continue;
                chars += 20;
                chars += (m.Value<string>("content") ?? string.Empty).Length;
                if (m["tool_calls"] is JArray toolCalls)
                {
                    foreach (JToken tc in toolCalls)
                    {
                        chars += (tc.SelectToken("function.name")?.Value<string>() ?? string.Empty).Length;
                        chars += (tc.SelectToken("function.arguments")?.Value<string>() ?? string.Empty).Length;
                    }
                }
            }
            return chars / EstimateCharsPerToken;
        }

        /// <summary>估算 token 数是否超过自动压缩阈值。</summary>
        internal static bool ShouldAutoCompress(List<ChatMessage> messages)
        {
            // At 2 characters per token, the threshold is reached at about 500,000 estimated
            // characters.
            return CanCompress(messages) && EstimateTokens(messages) >= AutoCompressThresholdTokens;
        }

        /// <summary>当前对话是否有足够的历史可压缩（已有摘要时增量压缩）。</summary>
        internal static bool CanCompress(List<ChatMessage> messages)
        {
            // Repeats the range checks CompressAsync makes, except the API check. With 20 messages
            // and no summary, start is 0 and end is 8, and 8 ≥ 6 gives true. With 17 messages, end
            // is 5, which is too few. With a summary at index 0 and 14 messages, one message
            // (index 1) is enough.
            if (messages == null || messages.Count == 0) return false;
            int summaryIndex = FindSummaryIndex(messages);
            int start = summaryIndex + 1;
            int end = messages.Count - KeepRecentMessages;
            if (end <= start) return false;
            return summaryIndex >= 0 || end - start >= MinimumMessagesToCompress;
        }

        internal static int FindSummaryIndex(List<ChatMessage> messages)
        {
            // Returns the first flagged message, or -1 when there is none, which makes callers
            // start from index 0.
            if (messages == null) return -1;
            for (int i = 0; i < messages.Count; i++)
            {
                if (messages[i]?.IsContextSummary == true) return i;
            }
            return -1;
        }

        /// <summary>
        /// 压缩对话历史：保留最近 KeepRecentMessages 条原文，将较早消息总结为
        /// 一条"对话上下文摘要"系统消息。接口失败时回退到本地抽取式摘要。
        /// </summary>
        internal static async Task<ContextCompressionResult> CompressAsync(
            CustomApiConfig api,
            List<ChatMessage> messages,
            CancellationToken cancellationToken)
        {
            // Checked first, so an unconfigured API fails even when there is plenty to compress.
            if (api?.IsConfigured != true)
            {
                return Failed("自定义 API 未配置，无法压缩上下文。");
            }

            if (messages == null || messages.Count == 0)
            {
                return Failed("当前对话没有可压缩的消息。");
            }

            int summaryIndex = FindSummaryIndex(messages);
            int start = summaryIndex + 1;
            int end = messages.Count - KeepRecentMessages;
            if (end <= start)
            {
                return Failed("当前对话消息较少，无需压缩。");
            }

            // The span runs from just after the existing summary up to, but not including, the
            // kept tail.
            List<ChatMessage> older = messages.GetRange(start, end - start);
            if (older.Count == 0)
            {
                return Failed("当前对话消息较少，无需压缩。");
            }

            // 无已有摘要时，待压缩段太短就不压缩，避免无意义调用；
            // 已有摘要时（增量压缩）哪怕段落很短也继续归并。
            if (summaryIndex < 0 && older.Count < MinimumMessagesToCompress)
            {
                return Failed("当前对话消息较少，无需压缩。");
            }

            // The old summary is fed back into the transcript so the new summary merges it rather
            // than losing it.
            string previousSummary = summaryIndex >= 0 ? messages[summaryIndex].Content : null;
            string transcript = BuildTranscript(previousSummary, older);

            string summary;
            bool usedFallback = false;
            try
            {
                summary = await RequestSummaryAsync(api, transcript, cancellationToken).ConfigureAwait(false);
                // An empty reply is thrown as an error so it takes the same fallback path as a
                // failed request.
                if (string.IsNullOrWhiteSpace(summary))
                {
                    throw new InvalidOperationException("摘要接口返回空内容");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller instead of quietly producing a fallback summary.
                throw;
            }
            catch (Exception ex)
            {
                ToolCallEngine.LogToolEvent("context_compress_fallback", 1, ex.HResult);
                summary = BuildFallbackSummary(previousSummary, older);
                usedFallback = true;
            }

            // The IsContextSummary flag lets the next call find this message through
            // FindSummaryIndex and compress incrementally from it.
            var summaryMessage = new ChatMessage
            {
                Role = "system",
                IsContextSummary = true,
                Content =
                    "【对话上下文摘要】以下为此前对话的压缩摘要（由较早的 " +
                    older.Count + " 条消息归纳而来），请基于该摘要与后续消息继续对话：\n\n" +
                    summary.Trim()
            };

            // The new list holds only the summary and the last KeepRecentMessages messages, so the
            // previous summary and anything before it are dropped here.
            var compressed = new List<ChatMessage>(messages.Count - older.Count)
            {
                summaryMessage
            };
            compressed.AddRange(messages.Skip(end));

            ToolCallEngine.LogToolEvent("context_compressed", older.Count, 0);

            return new ContextCompressionResult
            {
                Success = true,
                Messages = compressed,
                CompressedMessageCount = older.Count,
                UsedFallback = usedFallback
            };
        }

        private static ContextCompressionResult Failed(string error)
        {
            return new ContextCompressionResult { Success = false, Error = error };
        }

        /// <summary>
        /// Sends a non-streaming request with temperature 0.3 and adds a Bearer header only when a
        /// key is set. A non-success status throws with the extracted error text. A body that is
        /// not JSON makes JObject.Parse throw, and CompressAsync catches both cases.
        /// </summary>
        private static async Task<string> RequestSummaryAsync(
            CustomApiConfig api,
            string transcript,
            CancellationToken cancellationToken)
        {
            var requestBody = new JObject
            {
                ["model"] = api.ModelName,
                ["stream"] = false,
                ["temperature"] = 0.3,
                ["messages"] = new JArray
                {
                    new JObject
                    {
                        ["role"] = "system",
                        ["content"] = SummarySystemPrompt
                    },
                    new JObject
                    {
                        ["role"] = "user",
                        ["content"] = transcript
                    }
                }
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, api.ApiUrl);
            if (!string.IsNullOrEmpty(api.ApiKey))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", api.ApiKey);
            }
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Content = new StringContent(requestBody.ToString(Formatting.None), Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await HttpClient
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    "摘要请求返回 " + (int)response.StatusCode + ": " + ExtractApiError(responseText));
            }

            var payload = JObject.Parse(responseText);
            return ExtractAssistantText(payload);
        }

        /// <summary>
        /// Tries, in order, the chat-completions message, a streaming delta, the legacy completion
        /// text, output_text and response, and returns the first that yields non-empty text.
        /// </summary>
        private static string ExtractAssistantText(JObject payload)
        {
            if (payload == null) return null;
            return GetText(
                payload.SelectToken("choices[0].message.content"),
                payload.SelectToken("choices[0].delta.content"),
                payload.SelectToken("choices[0].text"),
                payload.SelectToken("output_text"),
                payload.SelectToken("response"));
        }

        /// <summary>
        /// Skips null tokens and returns the first usable one. A non-blank string is returned as
        /// is. An array joins the text or content of each item, so [{"text":"A"},{"text":"B"}]
        /// gives "AB". An object recurses into its text or content.
        /// </summary>
        private static string GetText(params JToken[] tokens)
        {
            foreach (JToken token in tokens)
            {
                if (token == null || token.Type == JTokenType.Null) continue;
                if (token.Type == JTokenType.String)
                {
                    string s = token.Value<string>();
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                }
                else if (token.Type == JTokenType.Array)
                {
                    var parts = new List<string>();
                    foreach (JToken item in token)
                    {
                        string s = GetText(item.SelectToken("text") ?? item.SelectToken("content") ?? item);
                        if (!string.IsNullOrEmpty(s)) parts.Add(s);
                    }
                    if (parts.Count > 0) return string.Join(string.Empty, parts);
                }
                else if (token.Type == JTokenType.Object)
                {
                    string s = GetText(token.SelectToken("text") ?? token.SelectToken("content"));
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            return null;
        }

        private static string ExtractApiError(string responseBody)
        {
            // Prefers error.message, then message, and otherwise returns the raw body, including
            // when it is not JSON.
            if (string.IsNullOrWhiteSpace(responseBody)) return "无错误详情";
            try
            {
                var payload = JObject.Parse(responseBody);
                return payload.SelectToken("error.message")?.Value<string>()
                       ?? payload.SelectToken("message")?.Value<string>()
                       ?? responseBody;
            }
            catch (JsonException)
            {
                return responseBody;
            }
        }

        private static string BuildTranscript(string previousSummary, List<ChatMessage> older)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(previousSummary))
            {
                sb.AppendLine("【此前摘要】").AppendLine(Truncate(previousSummary, MaxMessageCharsInTranscript)).AppendLine();
            }
            sb.AppendLine("【待压缩的对话记录】");
            foreach (ChatMessage m in older)
            {
                // Roles are labelled assistant, system, tool result (any message with a
                // ToolCallId) or, for everything else, user.
                string role = string.Equals(m?.Role, "assistant", StringComparison.OrdinalIgnoreCase)
                    ? "助手"
                    : string.Equals(m?.Role, "system", StringComparison.OrdinalIgnoreCase)
                        ? "系统"
                        : !string.IsNullOrEmpty(m?.ToolCallId) ? "工具结果" : "用户";
                string content = (m?.Content ?? string.Empty).Trim();
                // Messages with no text, such as tool-call-only assistant turns, are left out of
                // the transcript.
                if (content.Length == 0) continue;
                sb.Append(role).Append("：").AppendLine(Truncate(content, MaxMessageCharsInTranscript));
            }

            string result = sb.ToString();
            if (result.Length <= MaxTranscriptChars) return result;

            // Keeps the first 16,000 and the last 32,000 characters. For example, a
            // 60,000-character transcript loses its middle 12,000 characters and gets an omission
            // marker in their place.
            int tailLength = MaxTranscriptChars - 16_000;
            return result.Substring(0, 16_000) + "\n…（中间内容过长已省略）…\n" + result.Substring(result.Length - tailLength);
        }

        /// <summary>
        /// Built without any network call, so it can always produce text, and it is capped at 4,000
        /// characters overall.
        /// </summary>
        private static string BuildFallbackSummary(string previousSummary, List<ChatMessage> older)
        {
            var sb = new StringBuilder();
            sb.AppendLine("（摘要接口暂不可用，以下为本地压缩的对话要点，可能不如模型摘要完整）");
            if (!string.IsNullOrWhiteSpace(previousSummary))
            {
                sb.AppendLine("【此前摘要】").AppendLine(Truncate(previousSummary, 800)).AppendLine();
            }

            // Long spans keep the first 8 and last 20 messages. With 40 messages, indexes 0–7 and
            // 20–39 are kept.
            IEnumerable<ChatMessage> picks = older.Count <= 28
                ? older
                : older.Take(8).Concat(older.Skip(older.Count - 20));

            foreach (ChatMessage m in picks)
            {
                // Line breaks are flattened so each message stays one 160-character bullet.
                string content = (m?.Content ?? string.Empty).Trim().Replace("\r", " ").Replace("\n", " ");
                if (content.Length == 0) continue;
                // Only messages with the user role are labelled user; all others, including tool
                // results, are labelled assistant.
                string role = string.Equals(m?.Role, "user", StringComparison.OrdinalIgnoreCase) ? "用户" : "助手";
                sb.Append("- ").Append(role).Append("：").AppendLine(Truncate(content, 160));
            }

            return Truncate(sb.ToString().TrimEnd(), MaxFallbackSummaryChars);
        }

        private static string Truncate(string value, int length)
        {
            // A null value becomes empty. Cut text gets an ellipsis, so the result can be one
            // character longer than length.
            if (string.IsNullOrEmpty(value) || value.Length <= length) return value ?? string.Empty;
            return value.Substring(0, length) + "…";
        }
    }
}
