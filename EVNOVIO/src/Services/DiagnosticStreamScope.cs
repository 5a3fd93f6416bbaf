/*
 * Measures one streamed model response and reports it once when the stream ends.
 * DiagnosticStreamScope takes server-sent-event lines or raw JSON payloads and classifies each
 * into an event type with content and reasoning lengths. It feeds these to StreamDiagnostics,
 * which keeps counters, first-output times and token usage. The caller creates the scope at stream
 * start, observes payloads, optionally calls Fail, and then disposes it. Dispose hands outcome,
 * duration, trace and metrics to the emit callback, and any later observation is ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace EVNOVIO.Services
{
    public sealed class StreamDiagnostics
    {
        /// <summary>
        /// The clock starts at construction, so durations and first-output times count from scope
        /// creation.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// A value of -1 means no content or reasoning has arrived yet.
        /// </summary>
        long events, content, reasoning, tools, firstContent = -1, firstReasoning = -1;
        bool done, failed, cancelled;
        long skipped;
        long? inputTokens, outputTokens, cachedTokens;

        public void Skip() => skipped++;
        public void Usage(long? input, long? output, long? cached)
        {
            // A null argument keeps the earlier value, so a later chunk without usage does not
            // erase counts reported before it.
            inputTokens = input ?? inputTokens; outputTokens = output ?? outputTokens; cachedTokens = cached ?? cachedTokens;
        }

        public void Observe(string type, int contentLength, int reasoningLength)
        {
            events++;
            if (type == "cancelled") cancelled = true;
            if (type == "done") done = true;
            if (type == "error" || type == "stream_warning") failed = true;
            if ((type ?? "").StartsWith("tool") || type == "local_agent_tool_call") tools++;
            if (type == "content" || type == "delta") { content += contentLength; if (contentLength > 0 && firstContent < 0) firstContent = clock.ElapsedMilliseconds; }
            if (type == "reasoning" || type == "thinking")
            {
                // Reasoning events may carry their text in the content field, so the longer of the
                // two counts: a thinking event with 3 content chars adds 3.
                reasoningLength = Math.Max(reasoningLength, contentLength);
            }
            // This runs for every type, so a content chunk that also carries reasoning_content
            // adds to both totals.
            reasoning += reasoningLength; if (reasoningLength > 0 && firstReasoning < 0) firstReasoning = clock.ElapsedMilliseconds;
        }

        /// <summary>
        /// Cancellation beats error, which beats completion. Done with 500 reasoning chars and no
        /// content is incomplete, while done with neither is completed.
        /// </summary>
        public string Outcome(bool cancelled) => cancelled || this.cancelled ? "cancelled" : failed ? "error" : done && (content > 0 || reasoning <= 0) ? "completed" : "incomplete";
        public long DurationMs => clock.ElapsedMilliseconds;
        public Dictionary<string, long> Metrics()
        {
            var values = new Dictionary<string, long> {
                ["events"] = events, ["contentChars"] = content, ["reasoningChars"] = reasoning, ["toolEvents"] = tools,
                ["firstContentMs"] = firstContent, ["firstReasoningMs"] = firstReasoning, ["skippedEvents"] = skipped
            };
            if (inputTokens.HasValue) values["inputTokens"] = inputTokens.Value;
            if (outputTokens.HasValue) values["outputTokens"] = outputTokens.Value;
            if (cachedTokens.HasValue) values["cachedTokens"] = cachedTokens.Value;
            // Basis points use integer division: 300 cached of 1200 input gives 2500. Values read
            // by Number are capped at 10^12, so the product stays far inside long's range.
            if (inputTokens.HasValue && inputTokens.Value > 0 && cachedTokens.HasValue && cachedTokens.Value <= inputTokens.Value)
                values["cacheHitBasisPoints"] = cachedTokens.Value * 10000 / inputTokens.Value;
            return values;
        }
    }

    public sealed class DiagnosticStreamScope : IDisposable
    {
        readonly StreamDiagnostics metrics = new StreamDiagnostics();
        readonly DiagnosticTrace trace;
        readonly CancellationToken cancellation;
        readonly Action<string, long, DiagnosticTrace, IDictionary<string,long>> emit;
        int disposed;

        public DiagnosticStreamScope(DiagnosticTrace trace, CancellationToken cancellation, Action<string, long, DiagnosticTrace, IDictionary<string,long>> emit)
        { this.trace = trace ?? new DiagnosticTrace(); this.cancellation = cancellation; this.emit = emit; }

        /// <summary>
        /// Counts as an event too, and forces the cancelled or error outcome.
        /// </summary>
        public void Fail(bool cancelled = false) => metrics.Observe(cancelled ? "cancelled" : "error", 0, 0);
        public void ObserveLine(string line)
        {
            // Only SSE data lines are measured; event names, comments and blank lines are ignored.
            if (line == null || !line.StartsWith("data:", StringComparison.Ordinal)) return;
            ObservePayload(line.Substring(5).Trim());
        }

        public void ObservePayload(string payload, bool completeJson = false)
        {
            if (disposed != 0 || string.IsNullOrWhiteSpace(payload)) return;
            if (payload == "[DONE]") { metrics.Observe("done", 0, 0); return; }
            // Oversized payloads are counted as skipped without being parsed.
            if (payload.Length > 262144) { metrics.Skip(); return; }
            try
            {
                // Anything that is not a JSON object, or that fails later in this block, is
                // counted as skipped.
                var json = JObject.Parse(payload);
                // Stream chunks nest content under choices[0].delta; a complete message uses choices[0].message.
                var message = json["choices"]?.First?["delta"] ?? json["choices"]?.First?["message"];
                var type = Text(json["type"]) ?? (message != null ? "content" : "other");
                var content = Text(json["content"]) ?? Text(json["delta"]) ?? Text(json["text"]) ?? Text(message?["content"]);
                var reasoning = Text(json["reasoning_content"]) ?? Text(json["reasoning"]) ?? Text(json["thinking"]) ?? Text(message?["reasoning_content"]);
                metrics.Observe(type, content?.Length ?? 0, reasoning?.Length ?? 0);
                // Each Observe call adds an event, so a payload with an error field counts twice.
                if (json["error"] != null && json["error"].Type != Newtonsoft.Json.Linq.JTokenType.Null) metrics.Observe("error", 0, 0);
                if (message?["tool_calls"] is Newtonsoft.Json.Linq.JArray) metrics.Observe("tool", 0, 0);
                var model = Text(json["model"]); if (model != null) trace.Model = DiagnosticPolicy.Model(model);
                var usage = json["usage"] as JObject;
                metrics.Usage(Number(usage?["prompt_tokens"] ?? usage?["input_tokens"]),
                    Number(usage?["completion_tokens"] ?? usage?["output_tokens"]),
                    Number(usage?["prompt_cache_hit_tokens"] ?? (usage?["prompt_tokens_details"] as JObject)?["cached_tokens"] ?? (usage?["input_tokens_details"] as JObject)?["cached_tokens"]));
                // For a whole non-streamed body, completeJson marks the stream done after this one
                // payload.
                if (completeJson) metrics.Observe("done", 0, 0);
            }
            catch { metrics.Skip(); }
        }
        static string Text(Newtonsoft.Json.Linq.JToken value) => value?.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)value : null;
        /// <summary>
        /// Only integer tokens from 0 to 10^12 count; anything else yields null, which Usage treats
        /// as not reported.
        /// </summary>
        static long? Number(Newtonsoft.Json.Linq.JToken token) => token?.Type == Newtonsoft.Json.Linq.JTokenType.Integer && long.TryParse(token.ToString(), out var value) && value >= 0 && value <= 1000000000000 ? value : (long?)null;
        public void Dispose()
        {
            // The exchange makes emit run at most once, even if Dispose is called again or
            // concurrently; emit failures are swallowed so disposal does not throw.
            if (System.Threading.Interlocked.Exchange(ref disposed, 1) != 0) return;
            try { emit?.Invoke(metrics.Outcome(cancellation.IsCancellationRequested), metrics.DurationMs, trace, metrics.Metrics()); } catch { }
        }
    }
}
