/*
 * Sends authenticated requests to the server's files API and turns returned file records into chat
 * attachments. RequestAsync records the account context before sending, then compares it again
 * while building the request and after the response arrives. If the account has switched in
 * between, the call ends as cancelled rather than returning data for the wrong account. Error
 * statuses become exceptions carrying the server's error text. AsAttachment validates the file id
 * before building a download path from it.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace EVNOVIO.Services {
    /// <summary>Client for the LORDAVIO Server-backed files library.</summary>
    public static class FileLibraryService
    {
        /// <summary>
        /// Redirects are not followed, so a 3xx response comes back unchanged; one client is shared
        /// by every call.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(45)
        };

        /// <summary>
        /// Server URL and email joined by "|"; a change in either one counts as a different
        /// account.
        /// </summary>
        public static string AccountContext => Models.ServerConfig.GetServerUrl() + "|" + Models.ServerConfig.GetEmail();

        public static async Task<JObject> RequestAsync(HttpMethod method, string relativePath, CancellationToken ct)
        {
            string account = AccountContext;
            using var res = await ApiRequestHelper.SendWithAuthRetryAsync(Client, () =>
            {
                // Checked each time the helper builds a request, so none is built once the account
                // differs from the one captured at the start.
                if (account != AccountContext) throw new OperationCanceledException();
                var request = new HttpRequestMessage(method, Models.ServerConfig.GetServerUrl().TrimEnd('/') + "/api/files" + relativePath);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Models.ServerConfig.GetToken());
                ClientIdentity.AddHeaders(request);
                return request;
            }, HttpCompletionOption.ResponseContentRead, ct, () => { });

            // Checked again after awaiting, because the account may have changed while the
            // response was in flight.
            ct.ThrowIfCancellationRequested();
            if (account != AccountContext) throw new OperationCanceledException();
            string raw = await res.Content.ReadAsStringAsync();
            // Parsing comes before the status check, so a non-JSON body throws here even on an
            // error status.
            var json = JObject.Parse(raw);
            if (!res.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(json.Value<string>("error") ?? "文件请求失败，请重试");
            }
            // Logs the length of the "files" array, or 0 when the response has none.
            DiagnosticLog.Write("files", method.Method, json["files"] is JArray files ? files.Count : 0, (int)res.StatusCode);
            return json;
        }

        public static ChatAttachment AsAttachment(JObject file)
        {
            // Attachment identifiers are capabilities sent to the server; never trust a mutated/traversal form.
            string fileId = file.Value<string>("id");
            // The id is placed into a URL path below, so empty ids, separators and ".." are
            // refused.
            if (string.IsNullOrWhiteSpace(fileId) || fileId.Contains("/") || fileId.Contains("\\") ||
                fileId.Contains("..")) {
                throw new InvalidOperationException("无效的文件标识");
            }

            return new ChatAttachment
            {
                FileId = fileId,
                FileName = file.Value<string>("fileName"),
                OriginalName = file.Value<string>("originalName"),
                MimeType = file.Value<string>("mimeType"),
                Size = file.Value<long>("size"),
                Type = file.Value<string>("type") ?? "document",
                FilePath = "/api/uploads/" + Uri.EscapeDataString(fileId)
            };
        }
    }
}
