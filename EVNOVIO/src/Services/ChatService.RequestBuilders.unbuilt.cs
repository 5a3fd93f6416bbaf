// Kept out of the build (EVNOVIO.csproj): members of ChatService.RequestBuilders.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks (a stand-in
// in ChatService.RequestBuilders.cs then says so). The README lists each.
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Windows.Networking;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EVNOVIO.Models;

namespace EVNOVIO.Services
{
    /// <summary>
    /// 聊天流式服务
    /// </summary>
    public partial class ChatService
    {

        /// <summary>清理本地会话消息缓存，返回删除的缓存实体数量。</summary>
        /// <returns>删除的本地会话消息缓存数量；目录不存在时为 0。</returns>
        private async Task<int> ClearSessionMessagesCacheAsync()
        {
            try
            {
                var cacheFolder = await GetSessionMessagesCacheFolderAsync(false);
                // A null folder means the cache was never created, so 0 is reported.
                if (cacheFolder == null)
                {
                    return 0;
                }

                var deleted = (await cacheFolder.GetFilesAsync()).Count;
                await cacheFolder.DeleteAsync(StorageDeleteOption.PermanentDelete);
                return deleted;
            }
            catch (FileNotFoundException)
            {
                return 0;
            }
            catch
            {
                return 0;
            }
        }
    }
}
