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
        private async Task MergeSessionMessagesCacheAsync(string sessionId, List<ChatMessage> messages)
        {
            // This check exits before the lock is taken, so no Release is needed on this path.
            if (string.IsNullOrWhiteSpace(sessionId) || messages == null) return;

            // The read, merge and rewrite form one critical section, so concurrent merges for a
            // session cannot overwrite each other's results.
            await _messageCacheLock.WaitAsync();
            try
            {
                var messagesToSave = messages;
                var cachedMessages = await ReadSessionMessagesCacheCoreAsync(sessionId);
                // messagesToSave is the same list instance as messages, so whatever MergeHistory
                // does to it is exactly what gets serialized below.
                ResearchHistoryPolicy.MergeHistory(messagesToSave, cachedMessages);
                var folder = await GetSessionMessagesCacheFolderAsync(createIfMissing: true);
                // This return still runs the finally block, so the lock is released even when no
                // folder is available.
                if (folder == null) return;

                // ReplaceExisting rewrites the whole cache file with the merged list; nothing is
                // appended.
                var file = await folder.CreateFileAsync(GetSessionMessagesCacheFileName(sessionId), CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(file, JsonConvert.SerializeObject(messages));
            }
            catch { }
            finally
            {
                _messageCacheLock.Release();
            }
        }

        public async Task<(bool Success, List<UserMemory> Memories, string Error)> UpdateUserConfigAsync(UserConfig config)
        {
            try
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(config);
                using var response = await _httpClient.SendWithAuthRetryAsync(() =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, new Uri(ServerConfig.GetServerUrl() + "/api/users/me/update-config", UriKind.Absolute));
                    req.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    return req;
                }, onUnauthorized: HandleUnauthorized);
                var body = await response.Content.ReadAsStringAsync();
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<MemoryResponse>(body);
                // Success needs both a 2xx status and Success == true in the body; a 2xx without
                // that flag is treated as a failure.
                if (response.IsSuccessStatusCode && parsed?.Success == true)
                {
                    // A successful response with no memory payload yields an empty list rather
                    // than null.
                    return (true, parsed.Memory?.Memories ?? new List<UserMemory>(), null);
                }

                // The error text is chosen in this order: the response's Error, then its Message,
                // then whatever GetServerMessage pulls from the raw body, with a fixed fallback.
                return (false, null, parsed?.Error ?? parsed?.Message ?? GetServerMessage(body, "保存个性化设置失败。"));
            }
            catch
            {
                return (false, null, "无法连接服务器以保存个性化设置。");
            }
        }
    }
}
