/*
 * Rebuilds a loosely typed diagnostic record as a fixed-shape JObject, or returns null when the
 * record is null or its time is unreadable. The time becomes UTC round-trip text, and text fields
 * pass through DiagnosticPolicy filters. Only the Numbers fields survive, each range-checked;
 * every other key is dropped.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNOVIO.Services
{
    public static class DiagnosticRecord
    {
        /// <summary>
        /// These are the integer fields Sanitize may copy; any other numeric field in the record is
        /// dropped.
        /// </summary>
        public static readonly string[] Numbers = {
            "seq", "count", "status", "durationMs", "events", "contentChars", "reasoningChars", "toolEvents", "firstContentMs", "firstReasoningMs", "inputTokens", "outputTokens", "cachedTokens", "cacheHitBasisPoints", "skippedEvents"
        };

        /// <summary>
        /// Returns the value only for JSON string tokens, so a number stored under a text field
        /// reads as null.
        /// </summary>
        static string Text(JObject record, string name)
        {
            return record[name]?.Type == JTokenType.String ? (string)record[name] : null;
        }

        public static JObject Sanitize(JObject record)
        {
            if (record == null) return null;
            DateTimeOffset stamp;
            // A Date token is used directly; otherwise the text must parse under the invariant
            // culture, or the whole record is rejected.
            if (record["time"] is JValue time && time.Type == JTokenType.Date)
            {
                if (time.Value is DateTimeOffset offset) stamp = offset;
                else if (time.Value is DateTime date) stamp = new DateTimeOffset(date);
                else return null;
            }
            else if (!DateTimeOffset.TryParse(Text(record, "time"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out stamp))
                return null;
            var fields = new JObject {
                ["time"] = stamp.ToUniversalTime().ToString("o"),
                ["run"] = DiagnosticPolicy.Id(Text(record, "run")),
                ["category"] = DiagnosticPolicy.Label(Text(record, "category")),
                ["action"] = DiagnosticPolicy.Label(Text(record, "action")),
                ["method"] = DiagnosticPolicy.Label(Text(record, "method")),
                ["endpoint"] = DiagnosticPolicy.Label(Text(record, "endpoint"))
            };
            foreach (var name in Numbers)
            {
                JToken value = record[name];
                // Integer tokens too large for long fail TryParse and are skipped.
                if (value != null && value.Type == JTokenType.Integer && long.TryParse(record[name].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                {
                    // Out-of-range values are omitted, not clamped. status allows negatives, the
                    // two first-output fields allow -1 (the StreamDiagnostics not-seen marker),
                    // others need at least 0, and nothing may exceed 10^12, so contentChars -1 is
                    // dropped.
                    long minimum = name == "status" ? int.MinValue : name.StartsWith("first", StringComparison.Ordinal) ? -1 : 0;
                    if (number >= minimum && number <= 1000000000000L) fields[name] = number;
                }
            }
            foreach (var name in new[] { "operationId", "clientRequestId", "serverRequestId" })
                fields[name] = DiagnosticPolicy.Id(Text(record, name));
            fields["chatRequestId"] = DiagnosticPolicy.ChatId(Text(record, "chatRequestId"));
            fields["model"] = DiagnosticPolicy.Model(Text(record, "model"));
            return fields;
        }
    }
}
