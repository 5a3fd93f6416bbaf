/*
 * Defines the JSON shapes of a chat message and its file attachments, using Newtonsoft property
 * names so the wire keys differ from the C# names. Several optional members are left out of the
 * output when null, while Attachments and AttachmentRefs are written even when null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Windows.Storage;
namespace EVNOVIO.Services
{
    public class ChatAttachment
    {
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("fileName")] public string FileName { get; set; }
        [JsonProperty("originalName")] public string OriginalName { get; set; }
        [JsonProperty("mimeType")] public string MimeType { get; set; }
        [JsonProperty("size")] public long Size { get; set; }
        [JsonProperty("fileId")] public string FileId { get; set; }
        [JsonProperty("filePath")] public string FilePath { get; set; }
        /// <summary>
        /// Excluded from serialization, so this in-memory file handle is lost after a round trip
        /// through JSON.
        /// </summary>
        [JsonIgnore] public StorageFile LocalFile { get; set; }
    }

    public class ChatMessage
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("role")] public string Role { get; set; }
        [JsonProperty("content")] public string Content { get; set; }
        [JsonProperty("cx_context", NullValueHandling = NullValueHandling.Ignore)] public string RequestContext { get; set; }
        [JsonProperty("reasoning_content")] public string ReasoningContent { get; set; }
        [JsonProperty("cx_research_progress", NullValueHandling = NullValueHandling.Ignore)] public ResearchProgressRecord ResearchProgress { get; set; }
        [JsonProperty("process_trace", NullValueHandling = NullValueHandling.Ignore)] public JToken ProcessTrace { get; set; }
        [JsonProperty("attachments")] public List<ChatAttachment> Attachments { get; set; }
        [JsonProperty("attachment_refs")] public List<ChatAttachment> AttachmentRefs { get; set; }
        [JsonProperty("is_context_summary")] public bool IsContextSummary { get; set; }
        [JsonProperty("tool_calls", NullValueHandling = NullValueHandling.Ignore)] public List<ChatToolCall> ToolCalls { get; set; }
        [JsonProperty("tool_call_id", NullValueHandling = NullValueHandling.Ignore)] public string ToolCallId { get; set; }
        /// <summary>
        /// True when the message carries tool calls (even an empty list) or answers one by id; it
        /// is computed and not serialized.
        /// </summary>
        [JsonIgnore] public bool IsToolHistory => ToolCalls != null || !string.IsNullOrEmpty(ToolCallId);
    }
}
