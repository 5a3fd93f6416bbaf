/*
 * Writes a conversation to a chosen storage file in one of two ways. The official path fetches a
 * server-built export for a session using a bearer token, then writes the returned content. It
 * refreshes authentication once if no token is stored, and once more if the server answers 401 or
 * 403. The third-party path builds JSON locally, hashes a canonical form without the signature and
 * verify-URL lines, asks the signature service to sign that hash, and embeds the signature when
 * one comes back. Both paths end in the same truncating UTF-8 writer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using EVNOVIO.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace EVNOVIO.Services
{
    public sealed class ConversationExportResult
    {
        public bool IsSigned { get; set; }
    }

    public static class ConversationExportService
    {
        /// <summary>
        /// One shared client with a 30-second timeout serves every official request; auth and
        /// identity headers go on each request, not on the client.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        public static async Task ExportOfficialAsync(StorageFile file, string sessionId, bool asJson)
        {
            if (file == null) throw new ArgumentNullException(nameof(file));
            if (string.IsNullOrWhiteSpace(sessionId)) throw new ArgumentException("会话标识不能为空。", nameof(sessionId));

            var token = ServerConfig.GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                var refreshed = await AuthService.Instance.TryRefreshAuthenticationAsync();
                if (!refreshed)
                {
                    throw new InvalidOperationException("请先登录后再导出官方对话。");
                }
                token = ServerConfig.GetToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new InvalidOperationException("请先登录后再导出官方对话。");
                }
            }

            // At most one retry follows, and only for 401 or 403. If the refresh fails or yields
            // no token, the unauthorized attempt stands with null Content and no ErrorMessage, so
            // the generic message below is thrown.
            var attempt = await SendOfficialExportRequestAsync(sessionId, asJson, token);
            if (attempt.Unauthorized)
            {
                var refreshed = await AuthService.Instance.TryRefreshAuthenticationAsync();
                if (refreshed)
                {
                    token = ServerConfig.GetToken();
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        attempt = await SendOfficialExportRequestAsync(sessionId, asJson, token);
                    }
                }
            }

            // Whitespace-only content also counts as failure, so the file is never written with an
            // empty export.
            if (string.IsNullOrWhiteSpace(attempt.Content))
            {
                throw new InvalidOperationException(attempt.ErrorMessage ?? "无法从服务器导出对话，请稍后重试。");
            }

            await WriteTextAsync(file, attempt.Content);
        }

        public static async Task<ConversationExportResult> ExportThirdPartyJsonAsync(
            StorageFile file,
            string? title,
            string? model,
            IList<ChatMessage>? messages)
        {
            if (file == null) throw new ArgumentNullException(nameof(file));

            // The hash is taken over the indented text of this object before crf_signature is
            // added, so a verifier must drop the same lines to reproduce it.
            var export = new JObject();
            export["title"] = string.IsNullOrWhiteSpace(title) ? "新对话" : title.Trim();
            export["model"] = model ?? string.Empty;
            export["messages"] = BuildMessages(messages);
            export["crf_verify"] = ServerConfig.GetCrfVerifyUrl();

            // Normalizing and removing the crf_ lines must happen before hashing. Any serialized
            // line containing either word is left out of the hashed text, not just the two keys.
            var canonical = RemoveSignatureLines(CrfSignatureService.Normalize(
                export.ToString(Formatting.Indented)));
            var hash = ComputeSha256Hex(canonical);
            var signature = await CrfSignatureService.TrySignAsync(null, hash);
            if (signature != null)
            {
                // The parts are joined with dots after a "v1" prefix. For example, key id k1,
                // signature abc and timestamp 42 give v1.k1.abc.42. The invariant culture keeps
                // the digits locale-independent.
                export["crf_signature"] = "v1." + signature.KeyId + "." + signature.Signature + "." + signature.Timestamp.ToString(CultureInfo.InvariantCulture);
            }

            await WriteTextAsync(file, export.ToString(Formatting.Indented));
            // The export succeeds even when signing returns null; IsSigned is how callers tell the
            // two outcomes apart.
            return new ConversationExportResult
            {
                IsSigned = signature != null
            };
        }

        /// <summary>
        /// Only user and assistant roles are kept, matched case-insensitively and rewritten in
        /// lowercase. Null messages, other roles and blank content are skipped, and a null list
        /// gives an empty array. CRLF is replaced before lone CR, so "a\r\nb\rc" becomes "a\nb\nc".
        /// The reverse order would turn CRLF into two newlines.
        /// </summary>
        private static JArray BuildMessages(IList<ChatMessage>? messages)
        {
            var result = new JArray();
            var source = messages ?? new List<ChatMessage>();
            foreach (var message in source)
            {
                if (message == null) continue;
                var isUser = string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase);
                var isAssistant = string.Equals(message.Role, "assistant", StringComparison.OrdinalIgnoreCase);
                if (!isUser && !isAssistant) continue;

                var content = (message.Content ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n");
                if (string.IsNullOrWhiteSpace(content)) continue;

                var node = new JObject();
                node["role"] = isUser ? "user" : "assistant";
                node["content"] = content;
                result.Add(node);
            }
            return result;
        }

        /// <summary>
        /// Splits on LF only and rejoins with LF, so the result depends on the preceding
        /// normalization for its line endings.
        /// </summary>
        private static string RemoveSignatureLines(string content)
        {
            var lines = content.Split('\n');
            return string.Join("\n",
                lines.Where(line =>
                    line.IndexOf("crf_signature", StringComparison.OrdinalIgnoreCase) < 0 &&
                    line.IndexOf("crf_verify", StringComparison.OrdinalIgnoreCase) < 0));
        }

        /// <summary>
        /// Each instance built below sets at most one of the three properties.
        /// </summary>
        private sealed class OfficialExportAttempt
        {
            public bool Unauthorized { get; set; }
            public string? Content { get; set; }
            public string? ErrorMessage { get; set; }
        }

        private static async Task<OfficialExportAttempt> SendOfficialExportRequestAsync(string sessionId, bool asJson, string token)
        {
            // The session id is escaped so it stays a single path segment. The trailing slash is
            // trimmed to avoid "//". The json format query is added only when asJson is true.
            var url = $"{ServerConfig.GetServerUrl().TrimEnd('/')}/api/sessions/{Uri.EscapeDataString(sessionId)}/export-crf{(asJson ? "?format=json" : string.Empty)}";

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                ClientIdentity.AddHeaders(request);

                using (var response = await HttpClient.SendAsync(request))
                {
                    // Both codes are returned as unauthorized before any body is read, letting the
                    // caller decide whether to refresh and retry.
                    if ((int)response.StatusCode == 401 || (int)response.StatusCode == 403)
                    {
                        return new OfficialExportAttempt { Unauthorized = true };
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        var errorBody = await TryReadBodyAsync(response);
                        return new OfficialExportAttempt
                        {
                            ErrorMessage = $"服务器返回 {(int)response.StatusCode}{(string.IsNullOrWhiteSpace(errorBody) ? string.Empty : "：" + errorBody)}"
                        };
                    }

                    var responseBody = await response.Content.ReadAsStringAsync();
                    // An empty body deserializes to null and yields the parse message. A body that
                    // is not a JSON object throws out of this method instead of becoming an
                    // ErrorMessage.
                    var result = JsonConvert.DeserializeObject<JObject>(responseBody);
                    if (result == null)
                    {
                        return new OfficialExportAttempt { ErrorMessage = "服务器响应无法解析。" };
                    }
                    // Only an explicit false counts as rejection; a missing or null success field
                    // falls through to the content lookup.
                    if (result.Value<bool?>("success") == false)
                    {
                        return new OfficialExportAttempt { ErrorMessage = GetServerErrorMessage(result) };
                    }

                    // Content is read from the top level first, then from a nested data object. If
                    // neither holds it, Content stays null and the caller throws its generic
                    // message.
                    var content = result.Value<string>("content");
                    if (content == null && result["data"] is JObject data)
                    {
                        content = data.Value<string>("content");
                    }
                    return new OfficialExportAttempt { Content = content };
                }
            }
        }

        /// <summary>
        /// Prefers message, then error, then a fixed fallback text.
        /// </summary>
        private static string GetServerErrorMessage(JObject result)
        {
            var message = result.Value<string>("message");
            if (string.IsNullOrWhiteSpace(message))
            {
                message = result.Value<string>("error");
            }
            return string.IsNullOrWhiteSpace(message) ? "服务器拒绝了导出请求。" : message;
        }

        /// <summary>
        /// Swallows read failures so the status code can still be reported without a body.
        /// </summary>
        private static async Task<string> TryReadBodyAsync(HttpResponseMessage response)
        {
            try
            {
                return await response.Content.ReadAsStringAsync();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-256 and returns 64 lowercase hex characters.
        /// </summary>
        private static string ComputeSha256Hex(string content)
        {
            var buffer = Windows.Security.Cryptography.CryptographicBuffer.ConvertStringToBinary(
                content,
                Windows.Security.Cryptography.BinaryStringEncoding.Utf8);
            var provider = Windows.Security.Cryptography.Core.HashAlgorithmProvider.OpenAlgorithm(
                Windows.Security.Cryptography.Core.HashAlgorithmNames.Sha256);
            var hash = provider.HashData(buffer);
            return Windows.Security.Cryptography.CryptographicBuffer.EncodeToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// SetLength(0) truncates the file, so a shorter export leaves no trailing bytes from older
        /// content. UTF8Encoding(false) writes no byte-order mark.
        /// </summary>
        private static async Task WriteTextAsync(StorageFile file, string content)
        {
            using (var stream = await file.OpenStreamForWriteAsync())
            {
                stream.SetLength(0);
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    await writer.WriteAsync(content);
                    await writer.FlushAsync();
                }
            }
        }
    }
}
