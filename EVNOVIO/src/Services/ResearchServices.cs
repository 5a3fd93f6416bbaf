/*
 * Rebuilds a research-debate progress snapshot from a server trace and restores cached progress
 * onto reloaded chat history, alongside the JSON shapes exchanged with the chat service.
 * FromServerTrace first vets the raw token through LimitedObject, then checks the debate mode. It
 * replays plan, tasks, draft deltas, drafts and statuses into one ResearchProgressState in that
 * fixed order, closes it and captures it. MergeHistory pairs user messages between two history
 * lists and copies cached progress only onto messages that lack one. The remaining classes are
 * property bags, most mapped to JSON keys through JsonProperty.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.Data.Json;
using Windows.Storage;

namespace EVNOVIO.Services
{
    /// <summary>
    /// Builds a research progress snapshot from a compact server trace and
    /// merges cached progress into reloaded history. The client's own
    /// progress record wins; the cached one only fills a missing record.
    /// </summary>
    public static class ResearchHistoryPolicy
    {
        /// <summary>
        /// Character cap (2 × 1024 × 1024) applied both to raw trace text and to the compact
        /// serialization of an already-parsed object.
        /// </summary>
        private const int MaxTraceChars = 2097152;

        /// <summary>
        /// Returns null for a non-object token, a missing key or JSON null; strings come back
        /// as-is, and other values as compact JSON text, so a number 3 gives "3" and a boolean true
        /// gives "true".
        /// </summary>
        private static string Field(JToken token, string name)
        {
            var value = token is JObject ? token[name] : null;
            return value is null || value.Type == JTokenType.Null ? null : value.Type == JTokenType.String ? (string)value : value.ToString(Newtonsoft.Json.Formatting.None);
        }
        /// <summary>
        /// Goes through Field, so both 3 and "3" parse to 3, while "3.5", text or a missing key
        /// give null.
        /// </summary>
        private static int? Number(JToken token, string name) => int.TryParse(Field(token, name), out var value) ? value : (int?)null;
        /// <summary>
        /// Accepts both a JSON true and the string "TRUE" in any case; anything else, including a
        /// missing key, is false.
        /// </summary>
        private static bool Flag(JToken token, string name) => string.Equals(Field(token, name), "true", StringComparison.OrdinalIgnoreCase);
        /// <summary>Rejects malformed/deep/oversized traces before reconstruction.</summary>
        private static JToken LimitedObject(JToken raw)
        {
            if (raw is null || raw.Type == JTokenType.Null) return null;
            try
            {
                if (raw.Type == JTokenType.String)
                {
                    var text = (string)raw;
                    // Blank or over-cap text is refused before any parsing work is done.
                    if (string.IsNullOrWhiteSpace(text) || text.Length > MaxTraceChars) return null;
                    using var sr = new StringReader(text);
                    // Nesting deeper than 32 levels makes the reader throw a JsonException, which
                    // the catch below turns into null.
                    using var jr = new JsonTextReader(sr) { MaxDepth = 32 };
                    var parsed = JToken.Load(jr);
                    // Any further token after the first value means trailing content, so the whole
                    // trace is rejected. A parsed array or scalar is returned as-is, and the
                    // caller's JObject check drops it.
                    return jr.Read() ? null : parsed;
                }
                // An already-structured token must itself be an object whose compact text fits the
                // cap.
                if (raw.Type != JTokenType.Object || raw.ToString(Newtonsoft.Json.Formatting.None).Length > MaxTraceChars) return null;
                return raw;
            }
            catch (JsonException) { return null; } catch (ArgumentException) { return null; }
        }

        public static ResearchProgressRecord FromServerTrace(JToken raw)
        {
            // Accepts a trace whose top-level mode is either debate mode, or whose plan.mode is
            // research_chat_debate. For example,
            // {"mode":"chat","plan":{"mode":"research_chat_debate"}} passes. Field returns null
            // when plan is not an object, so that branch simply fails.
            if (LimitedObject(raw) is not JObject trace || (Field(trace, "mode") is not "research_debate"
                && Field(trace, "mode") is not "research_chat_debate"
                && Field(trace["plan"], "mode") != "research_chat_debate")) return null;
            // Server snapshots are applied in run order: plan, tasks, draft
            // deltas, the last drafts, then statuses.
            var state = new ResearchProgressState();
            // The plan is applied only when it is an object.
            if (trace["plan"] is JObject plan)
            {
                var models = plan["selectedModels"] as JArray;
                // At most 4 models are kept, and non-string entries become "" so the remaining
                // names keep their positions.
                state.Apply(new ResearchProgressUpdate { Type = "agent_plan", MasterModel = Field(plan, "masterModel"), SelectedModels = models?.Take(4).Select(x => x.Type == JTokenType.String ? (string)x : "").ToArray(), DiscussionRounds = Number(plan, "discussionRounds") });
            }
            var tasks = trace["tasks"] as JArray;
            // Only the first 16 tasks are replayed.
            if (tasks != null) foreach (var item in tasks.Take(16)) state.Apply(new ResearchProgressUpdate { Type = "agent_status", StepId = Field(item, "stepId"), Role = Field(item, "role"), Detail = Field(item, "detail"), Status = Field(item, "status") });
            var serverDeltas = trace["draftDeltas"] as JArray;
            // Up to the first 800 deltas are replayed. The trace key "task" feeds Detail and
            // "delta" feeds Content, and reset is read leniently through Flag.
            if (serverDeltas != null) foreach (var item in serverDeltas.Take(800)) state.Apply(new ResearchProgressUpdate { Type = "agent_draft_delta", StepId = Field(item, "stepId"), Role = Field(item, "role"), Detail = Field(item, "task"), Content = Field(item, "delta"), Round = Number(item, "round"), Reset = Flag(item, "reset") });
            var drafts = trace["drafts"] as JArray;
            // Reverse-Take-Reverse keeps the last 16 drafts in their original order. With 20
            // drafts, entries 5 through 20 are applied. A draft lacking content falls back to its
            // summary.
            if (drafts != null) foreach (var item in drafts.Reverse().Take(16).Reverse()) state.Apply(new ResearchProgressUpdate { Type = "agent_draft", StepId = Field(item, "stepId"), Role = Field(item, "role"), Detail = Field(item, "task"), Content = Field(item, "content") ?? Field(item, "summary"), Round = Number(item, "round") });
            var statuses = trace["statuses"] as JArray;
            // Up to 300 statuses are applied after the drafts.
            if (statuses != null) foreach (var item in statuses.Take(300)) state.Apply(new ResearchProgressUpdate { Type = "agent_status", StepId = Field(item, "stepId"), Role = Field(item, "role"), Status = Field(item, "status"), Detail = Field(item, "detail") });
            // A trace that yields nothing usable returns null instead of an empty snapshot.
            if (!state.HasData) return null;
            // The restored trace is closed before the snapshot is captured.
            state.Finish(true);
            return state.Capture();
        }

        /// <summary>
        /// Mutates the incoming messages in place; the cached list is only read.
        /// </summary>
        public static void MergeHistory(IList<ChatMessage> incoming, IList<ChatMessage> cached)
        {
            if (incoming is null || cached is null) return;
            // Null entries are skipped and the role check ignores case, so "User" also counts.
            var incomingUsers = incoming.Where(m => m != null && string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase)).ToList();
            var cachedUsers = cached.Where(m => m != null && string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase)).ToList();
            var sameUserSequence = incomingUsers.Count == cachedUsers.Count;
            // Recomputed per pair: sameUserSequence stays true only if both lists hold the same number of
            // user messages with identical content in the same order; the first mismatch ends the
            // loop and leaves it false.
            for (var i = 0; sameUserSequence && i < incomingUsers.Count; i++) sameUserSequence = string.Equals(incomingUsers[i].Content, cachedUsers[i].Content, StringComparison.Ordinal);
            foreach (var message in incomingUsers)
            {
                ChatMessage cachedMessage = null;
                // An ID match also requires identical content, so a cached message with the same
                // ID but edited text is not used.
                if (!string.IsNullOrEmpty(message.Id)) cachedMessage = cachedUsers.FirstOrDefault(m => !string.IsNullOrEmpty(m.Id) && string.Equals(m.Id, message.Id, StringComparison.Ordinal) && string.Equals(m.Content, message.Content, StringComparison.Ordinal));
                // Only a unique same-content pair in an identical ordered user
                // sequence joins when one/both IDs are absent.
                if (cachedMessage is null && sameUserSequence && incomingUsers.Count(m => string.Equals(m.Content, message.Content, StringComparison.Ordinal)) == 1 && cachedUsers.Count(m => string.Equals(m.Content, message.Content, StringComparison.Ordinal)) == 1)
                {
                    // Equal counts are guaranteed by sameUserSequence, so the same index is in
                    // range in cachedUsers.
                    var index = incomingUsers.IndexOf(message);
                    var candidate = cachedUsers[index];
                    // If both messages carry IDs, they failed the ID match above, so the
                    // positional pair is ignored. For example, incoming ID "a" and cached ID "b"
                    // with the same text stay unjoined.
                    if (string.IsNullOrEmpty(message.Id) || string.IsNullOrEmpty(candidate.Id)) cachedMessage = candidate;
                }
                // The current progress record remains authoritative.
                // Fall back to cache only when it is absent.
                if (message.ResearchProgress is null && cachedMessage?.ResearchProgress != null) message.ResearchProgress = ResearchProgressState.Bounded(cachedMessage.ResearchProgress);
            }
        }
    }

    /// <summary>
    /// Arguments is held as a raw string rather than parsed JSON.
    /// </summary>
    public class ChatToolCall
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("arguments")] public string Arguments { get; set; }
    }

    /// <summary>
    /// Newtonsoft keeps these initializer values for any key missing from the JSON, so a partial
    /// config still comes back with defaults such as temperature 0.7 and max_tokens 2000.
    /// </summary>
    public class UserConfig
    {
        [JsonProperty("default_model")] public string DefaultModel { get; set; } = "auto";
        [JsonProperty("temperature")] public double Temperature { get; set; } = 0.7;
        [JsonProperty("top_p")] public double TopP { get; set; } = 0.9;
        [JsonProperty("max_tokens")] public int MaxTokens { get; set; } = 2000;
        [JsonProperty("frequency_penalty")] public int FrequencyPenalty { get; set; }
        [JsonProperty("presence_penalty")] public int PresencePenalty { get; set; }
        [JsonProperty("system_prompt")] public string SystemPrompt { get; set; } = string.Empty;
        [JsonProperty("thinking_mode")] public int ThinkingMode { get; set; }
        [JsonProperty("internet_mode")] public int InternetMode { get; set; } = 1;
        [JsonProperty("theme")] public string Theme { get; set; } = "system";
        [JsonProperty("font_preference")] public string FontPreference { get; set; } = "system";
        [JsonProperty("tab_title_mode")] public string TabTitleMode { get; set; } = "default";
        [JsonProperty("tab_title_custom_text")] public string TabTitleCustomText { get; set; } = string.Empty;
        [JsonProperty("long_memory_enabled")] public bool LongMemoryEnabled { get; set; }
        [JsonProperty("selection_explanation_delete_mode")] public string SelectionExplanationDeleteMode { get; set; } = "promote_children";
    }

    public class UserMemory
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("content")] public string Content { get; set; }
    }

    /// <summary>
    /// Memories can arrive either at the top level or nested under "memory", and both shapes are
    /// mapped.
    /// </summary>
    public class MemoryResponse
    {
        [JsonProperty("success")] public bool Success { get; set; }
        [JsonProperty("enabled")] public bool Enabled { get; set; }
        [JsonProperty("memories")] public List<UserMemory> Memories { get; set; }
        [JsonProperty("memory")] public MemoryState Memory { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    public class MemoryState
    {
        [JsonProperty("enabled")] public bool Enabled { get; set; }
        [JsonProperty("memories")] public List<UserMemory> Memories { get; set; }
    }

    /// <summary>
    /// Has no JsonProperty attributes, so it is filled in code rather than bound to JSON key names.
    /// </summary>
    public class UploadResult
    {
        public bool Success { get; set; }
        public string Filename { get; set; }
        public string OriginalName { get; set; }
        public string FilePath { get; set; }
        public string FileType { get; set; }
        public long Size { get; set; }
        public string ErrorMessage { get; set; }
        public int StatusCode { get; set; }
    }

    public class ImageDownloadResult
    {
        public StorageFile File { get; set; }
        public string ContentType { get; set; }
        public bool FromCache { get; set; }

        /// <summary>
        /// Leaves File null and FromCache false.
        /// </summary>
        public static ImageDownloadResult NotCached() => new ImageDownloadResult();

        public static ImageDownloadResult Cached(StorageFile file, string contentType) =>
            new ImageDownloadResult { File = file, ContentType = contentType, FromCache = true };
    }

    /// <summary>
    /// One flat shape covers every streamed event type. Keys a given event does not send stay null,
    /// or false for Reset.
    /// </summary>
    public class ChatEvent
    {
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("content")] public string Content { get; set; }
        [JsonProperty("delta")] public string Delta { get; set; }
        [JsonProperty("reasoning_content")] public string ReasoningContent { get; set; }
        [JsonProperty("reasoning")] public string Reasoning { get; set; }
        [JsonProperty("thinking")] public string Thinking { get; set; }
        [JsonProperty("text")] public string Text { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("model")] public string Model { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("tool")] public string Tool { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
        [JsonProperty("images")] public List<string> Images { get; set; }
        [JsonProperty("tool_call_id")] public string ToolCallId { get; set; }
        /// <summary>
        /// Kept as a raw JToken so parameters of any shape survive deserialization.
        /// </summary>
        [JsonProperty("parameters")] public JToken Parameters { get; set; }
        [JsonProperty("request_id")] public string RequestId { get; set; }
        [JsonProperty("message_id")] public string MessageId { get; set; }
        /// <summary>
        /// These keys use the same camelCase names that FromServerTrace reads from trace entries.
        /// The "role" key lands in AgentRole, apart from any chat-message role.
        /// </summary>
        [JsonProperty("stepId")] public string StepId { get; set; }
        [JsonProperty("role")] public string AgentRole { get; set; }
        [JsonProperty("detail")] public string Detail { get; set; }
        /// <summary>
        /// Nullable so an absent round can be told apart from round 0.
        /// </summary>
        [JsonProperty("round")] public int? Round { get; set; }
        [JsonProperty("discussionRounds")] public int? DiscussionRounds { get; set; }
        [JsonProperty("masterModel")] public string MasterModel { get; set; }
        [JsonProperty("selectedModels")] public string[] SelectedModels { get; set; }
        [JsonProperty("reset")] public bool Reset { get; set; }
    }

    public class RenameSessionResult
    {
        [JsonProperty("success")] public bool Success { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        /// <summary>
        /// Excluded from JSON, so it is set only in code after the response is read.
        /// </summary>
        [JsonIgnore] public RenameSessionError Error { get; set; }
    }

    public class SelectionExplanationResult
    {
        public bool Success { get; set; }
        public string Content { get; set; }
        public string Message { get; set; }
        public string RequestId { get; set; }
        public string ThreadId { get; set; }
        public string CardId { get; set; }
        public int? RemainingPoints { get; set; }
        public string SessionId { get; set; }
    }

    public class SelectionExplanationCard
    {
        public string ThreadId { get; set; }
        public string CardId { get; set; }
        public string SelectedText { get; set; }
        public string Content { get; set; }
        public string CreatedAt { get; set; }
    }

    public class SelectionExplanationHistoryResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Starts as an empty list, so a result with no cards can be iterated without a null check.
        /// </summary>
        public List<SelectionExplanationCard> Cards { get; set; } = new List<SelectionExplanationCard>();
    }

    /// <summary>
    /// Upload details arrive nested under the "file" key.
    /// </summary>
    public class UploadResponse
    {
        [JsonProperty("file")] public UploadFileInfo File { get; set; }
    }

    public class UploadFileInfo
    {
        [JsonProperty("filename")] public string Filename { get; set; }
        [JsonProperty("originalName")] public string OriginalName { get; set; }
        [JsonProperty("filePath")] public string FilePath { get; set; }
        [JsonProperty("fileType")] public string FileType { get; set; }
        [JsonProperty("size")] public long Size { get; set; }
    }

    public class UploadErrorResponse
    {
        [JsonProperty("error")] public string Error { get; set; }
    }

    public class CreateSessionResponse
    {
        [JsonProperty("sessionId")] public string SessionId { get; set; }
    }

    public class SessionListResponse
    {
        /// <summary>
        /// Pinned sessions come as a separate list from the regular ones.
        /// </summary>
        [JsonProperty("sessions")] public List<Models.SessionInfo> Sessions { get; set; }
        [JsonProperty("pinned")] public List<Models.SessionInfo> Pinned { get; set; }
    }

    public class SessionMessagesResponse
    {
        [JsonProperty("messages")] public List<ChatMessage> Messages { get; set; }
    }
}
