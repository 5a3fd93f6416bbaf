/*
 * Turns diagnostic events into single-line JSON records and appends them to a rotating log in the
 * app's local cache folder, then gathers both log files into one indented export document. Write
 * builds each record from labels passed through DiagnosticPolicy, and WriteAsync appends it in the
 * background. One semaphore serialises every append and the export's read pass, so neither sees a
 * half-rotated file. Records are sanitised when written and again when exported. DiagnosticPolicy
 * reduces free-form inputs to a fixed vocabulary, normalised ids or "other".
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace EVNOVIO.Services
{
    /// <summary>
    /// Append-only privacy-safe diagnostics. Diagnostics never affects application outcomes.
    /// </summary>
    public static class DiagnosticLog
    {
        /// <summary>
        /// Held for each append and for the whole read pass of ExportAsync, so rotation and reading
        /// never overlap.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Generated once per process, so every record from one launch shares this run id.
        /// </summary>
        private static readonly string Run = Guid.NewGuid().ToString("D");
        /// <summary>
        /// Counts writes that are accepted but not yet finished, from Write until WriteAsync's
        /// finally.
        /// </summary>
        private static int Pending;
        /// <summary>
        /// Incremented only for accepted records, so the first record gets seq 1 and refused calls
        /// leave no gap.
        /// </summary>
        private static long Sequence;
        /// <summary>
        /// Counts records refused by the pending cap or lost to a failed append; the export reports
        /// it.
        /// </summary>
        private static long Dropped;

        public static void Write(string category, string action,
            long count = 0, long status = 0, long durationMs = 0,
            DiagnosticTrace trace = null,
            IDictionary<string, long> metrics = null)
        {
            // At most 128 writes may be in flight. The 129th call undoes its increment, counts a
            // drop and returns without building a record.
            if (Interlocked.Increment(ref Pending) > 128)
            {
                Interlocked.Decrement(ref Pending);
                Interlocked.Increment(ref Dropped);
                return;
            }
            var record = new JObject
            {
                ["time"] = DateTimeOffset.UtcNow.ToString("o"),
                ["run"] = Run,
                ["seq"] = Interlocked.Increment(ref Sequence),
                ["category"] = DiagnosticPolicy.Label(category),
                ["action"] = DiagnosticPolicy.Label(action),
                ["count"] = count,
                ["status"] = status,
                ["durationMs"] = durationMs
            };
            // Trace fields are copied after the base fields, so a trace property with the same
            // name replaces, for example, "count".
            if (trace != null)
                foreach (JProperty property in trace.Fields().Properties())
                    record[property.Name] = property.Value;
            if (metrics != null)
                foreach (KeyValuePair<string, long> metric in metrics)
                {
                    // Only metric names in DiagnosticRecord.Numbers are kept; any other key is
                    // ignored.
                    if (DiagnosticRecord.Numbers.Contains(metric.Key)) record[metric.Key] = metric.Value;
                }
            // Runs without being awaited. WriteAsync catches its own failures, so Write returns at
            // once and never throws from file I/O.
            _ = WriteAsync(record);
        }

        private static async Task WriteAsync(JObject record)
        {
            await Gate.WaitAsync();
            try
            {
                StorageFolder folder = await ApplicationData.Current.LocalCacheFolder.CreateFolderAsync(
                    "Diagnostics", CreationCollisionOption.OpenIfExists);
                StorageFile file = await folder.CreateFileAsync("events.jsonl",
                    CreationCollisionOption.OpenIfExists);
                // Once the current file passes 2,097,152 bytes, it replaces the single previous
                // file and a fresh one is started. At most two log files exist.
                if ((await file.GetBasicPropertiesAsync()).Size > 2097152L)
                {
                    await file.RenameAsync("events.previous.jsonl", NameCollisionOption.ReplaceExisting);
                    file = await folder.CreateFileAsync("events.jsonl", CreationCollisionOption.ReplaceExisting);
                }
                // A null result from sanitising means nothing is appended, and it is not counted
                // as dropped.
                JObject whitelisted = DiagnosticRecord.Sanitize(record);
                if (whitelisted != null)
                    await FileIO.AppendTextAsync(file, whitelisted.ToString(Newtonsoft.Json.Formatting.None) + "\n");
            }
            catch { Interlocked.Increment(ref Dropped); }
            finally { Gate.Release(); Interlocked.Decrement(ref Pending); }
        }

        public static DiagnosticStreamScope Stream(DiagnosticTrace trace, CancellationToken cancellation)
        {
            // Adapts the scope's callback to Write, with category "stream" and count and status
            // fixed at 0.
            return new DiagnosticStreamScope(trace, cancellation, (action, duration, context, values) =>
                Write("stream", action, 0, 0, duration, context, values));
        }

        public static JObject SanitizeRecord(JObject record) { return DiagnosticRecord.Sanitize(record); }

        public static async Task ExportAsync(StorageFile target)
        {
            var events = new Queue<JObject>();
            int skipped = 0;
            await Gate.WaitAsync();
            try
            {
                StorageFolder folder = await ApplicationData.Current.LocalCacheFolder.CreateFolderAsync(
                    "Diagnostics", CreationCollisionOption.OpenIfExists);
                // The previous file is read first, so events come out oldest to newest.
                foreach (string name in new[] { "events.previous.jsonl", "events.jsonl" })
                {
                    StorageFile source = await folder.TryGetItemAsync(name) as StorageFile;
                    if (source == null) continue;
                    // A file over 3,145,728 bytes is skipped whole and counted once in skipped,
                    // not per line.
                    if ((await source.GetBasicPropertiesAsync()).Size > 3145728L)
                    {
                        skipped++;
                        continue;
                    }
                    foreach (string raw in (await FileIO.ReadTextAsync(source)).Split('\n'))
                    {
                        if (string.IsNullOrWhiteSpace(raw)) continue;
                        try
                        {
                            // Each stored line is sanitised again. Lines that fail to parse or
                            // that sanitise to null both count as skipped.
                            JObject sanitized = SanitizeRecord(JObject.Parse(raw));
                            if (sanitized != null) events.Enqueue(sanitized); else skipped++;
                        }
                        catch { skipped++; }
                        // Keeps only the newest 2000 events: each overflow drops the oldest and
                        // adds one to skipped.
                        if (events.Count > 2000) { events.Dequeue(); skipped++; }
                    }
                }
            }
            finally { Gate.Release(); }
            // The package is built and written after the gate is released, so new appends can
            // continue during the export write.
            var version = Windows.ApplicationModel.Package.Current.Id.Version;
            JObject package = new JObject
            {
                ["schema"] = DiagnosticPolicy.Schema,
                ["product"] = "cx-lorlevel",
                ["version"] = version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision,
                ["generatedAt"] = DateTimeOffset.UtcNow.ToString("o"),
                ["dropped"] = Interlocked.Read(ref Dropped),
                ["skipped"] = skipped,
                ["privacy"] = "Metadata only; no credentials, messages, file names, URLs, account identifiers or tool payloads. Export is local and never auto-uploaded.",
                ["events"] = new JArray(events)
            };
            await FileIO.WriteTextAsync(target, package.ToString(Newtonsoft.Json.Formatting.Indented));
        }
    }

    /// <summary>
    /// Exact stable vocabulary accepted by the diagnostics exporter.
    /// </summary>
    public static class DiagnosticPolicy
    {
        public const string Schema = "lorlevel.diagnostics.v1";

        /// <summary>
        /// Matching is ordinal and case-sensitive, so "get" does not match "GET" and becomes
        /// "other".
        /// </summary>
        private static readonly HashSet<string> Labels = new HashSet<string>(StringComparer.Ordinal)
        {
            "sessions", "user", "shares", "models", "model-availability", "skills", "local-agent", "admin",
            "app", "files", "auth", "research", "navigation", "http", "stream", "chat", "share", "skill",
            "tool_engine", "diagnostics", "started", "completed", "cancelled", "incomplete", "error",
            "exception", "other", "request", "headers", "summary", "event", "exported",
            "GET", "POST", "PUT", "PATCH", "DELETE", "HEAD", "OPTIONS",
            "page_constructed", "page_opened", "page_closed", "open_clicked", "navigation_completed",
            "load_started", "load_more_started", "load_completed", "configuration_confirmed",
            "error_dialog_unavailable", "qr_create", "qr_poll", "qr_image", "qr_status", "qr_claim",
            "qr_confirm", "qr_consume", "qr_cancel", "qr_discard_revoke", "create", "revoke",
            "read", "read_failed", "unknown_page", "documents", "spreadsheets", "presentations",
            "lorlevel-product", "lorlevel-web-ui", "cx-lorlevel-ui", "local-tools", "FileLibraryPage", "ChatPage",
            "SettingsPage", "tools_sent", "tools_skipped", "tools_rejected", "tool_loop_stopped",
            "tool_call", "context_compacted", "context_compress_fallback", "context_compressed", "raw",
            "type", "stream_ended", "tool_pending_client", "tool_posted", "tool_result",
            "custom_api_request", "content", "reasoning", "thinking", "done", "tool", "tool_status",
            "stream_warning", "model", "model_info", "title", "usage", "agent_plan", "agent_status",
            "agent_draft", "agent_draft_delta", "agent_metrics", "agent_quality", "agent_interjection",
            "local_agent_tool_call", "search_images"
        };

        /// <summary>
        /// Exact members pass through unchanged. Any other string ending in "Exception" becomes
        /// "exception", for example "IOException". Everything else, including null, becomes
        /// "other".
        /// </summary>
        public static string Label(string value)
        {
            if (Labels.Contains(value ?? "")) return value;
            return (value ?? "").EndsWith("Exception", StringComparison.Ordinal) ? "exception" : "other";
        }

        /// <summary>
        /// Accepts hyphenated or 32-digit GUID text and always returns the hyphenated lowercase
        /// form; null or any other shape gives null.
        /// </summary>
        public static string Id(string value)
        {
            Guid parsed;
            if (!Guid.TryParseExact(value, "D", out parsed) && !Guid.TryParseExact(value, "N", out parsed))
                return null;
            return parsed.ToString("D");
        }

        public static string ChatId(string value)
        {
            // Only ids shaped as "req_", 13 digits, "_" and 16 lowercase hex digits are kept;
            // anything else, including null, gives null.
            return System.Text.RegularExpressions.Regex.IsMatch(value ?? "", "^req_[0-9]{13}_[a-f0-9]{16}$") ? value : null;
        }

        public static string Model(string value)
        {
            // Returns the value if ResearchOptions allows it or it is in the fixed list below;
            // otherwise it returns "other".
            return ResearchOptions.IsAllowed(value) ? value
                : (value == "auto" || value == "fast" || value == "thinking" || value == "research"
                || value == "custom" || value == "gpt-6.1-sol" || value == "kolors-free"
                || value == "gpt-image-2" || value == "claude-sonnet-5" || value == "gemini-3.6-flash-low" ? value : "other");
        }

        public static string Endpoint(Uri request, string server)
        {
            // The check guarantees that server parses and that the path begins with the base path
            // plus "/api/". That makes the substring below in range.
            if (!IsServerApi(request, server)) return "other";
            Uri baseUri = new Uri(server);
            string relative = request.AbsolutePath.Substring(baseUri.AbsolutePath.TrimEnd('/').Length + 5);
            string first = relative.Split('/')[0];
            // Only the first segment is reported, and only if it is one of these names, so ids
            // deeper in the path never appear.
            return first == "auth" || first == "chat" || first == "user" || first == "files"
                || first == "admin" || first == "sessions" || first == "shares" || first == "models"
                || first == "skills" || first == "model-availability" || first == "local-agent" ? first : "other";
        }

        public static bool IsServerApi(Uri request, string server)
        {
            Uri baseUri;
            // Scheme, host and port must equal the server's, and the path must sit under its
            // "/api/". The query string plays no part, since only AbsolutePath is compared.
            return request != null && request.IsAbsoluteUri && Uri.TryCreate(server, UriKind.Absolute, out baseUri)
                && request.Scheme == baseUri.Scheme && request.Host == baseUri.Host && request.Port == baseUri.Port
                && request.AbsolutePath.StartsWith(baseUri.AbsolutePath.TrimEnd('/') + "/api/", StringComparison.Ordinal);
        }
    }
}
