// Kept out of the build (EVNOVIO.csproj): members of ChatService.StartStream.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks (a stand-in
// in ChatService.StartStream.cs then says so). The README lists each.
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

        /// <summary>
        /// Succeeded is false after an error event or a cancellation. HasPartialText tells the
        /// caller whether some translated text was already delivered through onDelta.
        /// </summary>
        public sealed class TranslationStreamOutcome
        {
            public TranslationStreamOutcome(bool succeeded, bool hasPartialText)
            {
                Succeeded = succeeded;
                HasPartialText = hasPartialText;
            }

            public bool Succeeded { get; }
            public bool HasPartialText { get; }
        }

        public async Task<TranslationStreamOutcome> StreamTranslationAsync(
            bool autoDetect,
            string targetName,
            string text,
            string sourceName,
            string sessionId,
            Action<string> onDelta,
            CancellationToken cancellationToken)
        {
            // The translation is sent as a single user message with no history.
            var messages = new[]
            {
                new ChatMessage
                {
                    Role = "user",
                    Content = autoDetect
                        ? BuildAutoTranslationPrompt(targetName, text)
                        : BuildSelectedTranslationPrompt(targetName, text, sourceName)
                }
            };
            var prompt = await BaselinePromptService.Instance
                .BuildTranslationPromptAsync(cancellationToken);
            // The low temperature, no search, memory off and save_answer false keep each
            // translation a standalone, unsaved request.
            var body = new
            {
                session_id = sessionId ?? "",
                messages = messages,
                model = ServerConfig.TranslationModel,
                enable_search = false,
                thinking_mode = false,
                temperature = 0.1,
                top_p = 0.9,
                timeout = 120,
                keepalive = 0,
                system_prompt = prompt,
                working_directory_context = (string)null,
                computer_memory_mode = "off",
                file_memory_mode = "off",
                save_answer = false,
                has_working_directory = false
            };

            var url = ServerConfig.GetServerUrl() + "/api/chat/stream";
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(body);

            using (var response = await ApiRequestHelper.SendWithAuthRetryAsync(
                _streamHttpClient,
                () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, url);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    return request;
                },
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken,
                HandleUnauthorized))
            {
                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync();
                    // HTTP failures are thrown rather than returned as an outcome, so the caller
                    // must handle both paths.
                    throw new HttpRequestException(FormatServerError(response.StatusCode, errorBody));
                }

                var receivedText = new StringBuilder();
                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        // A null diagnostic means translation streams are not logged line by line.
                        var rawLine = await ReadSseLineAsync(reader, cancellationToken, null);
                        if (rawLine == null) break;
                        if (rawLine.Length == 0 || !rawLine.StartsWith("data:", StringComparison.Ordinal)) continue;

                        var data = rawLine.Substring(5).TrimStart();
                        if (data == "[DONE]") break;

                        try
                        {
                            var evt = JsonConvert.DeserializeObject<ChatEvent>(data);
                            if (evt == null) continue;
                            // The partial flag is taken before returning, so text that already
                            // arrived is reported even when the server fails.
                            if (evt.Type == "error")
                                return new TranslationStreamOutcome(false, receivedText.Length > 0);
                            // Only non-empty delta events add text; every other event type is
                            // ignored.
                            if (evt.Type != "delta" || string.IsNullOrEmpty(evt.Delta)) continue;

                            receivedText.Append(evt.Delta);
                            onDelta?.Invoke(evt.Delta);
                        }
                        catch
                        {
                            // Ignore a malformed keepalive or future event type.
                        }
                    }
                }

                // The end of the body without "[DONE]" still counts as success unless the stream
                // was cancelled. For example, two deltas followed by EOF give Succeeded true and
                // HasPartialText true.
                return new TranslationStreamOutcome(
                    !cancellationToken.IsCancellationRequested,
                    receivedText.Length > 0);
            }
        }
    }
}
