// Kept out of the build (EVNOVIO.csproj): members of ChatService.MessageCache.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks (a stand-in
// in ChatService.MessageCache.cs then says so). The README lists each.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Newtonsoft.Json;
using EVNOVIO.Models;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace EVNOVIO.Services
{
    public partial class ChatService
    {

        private async Task SaveSessionMessagesToCacheAsync(string sessionId, List<ChatMessage> messages)
        {
            try
            {
                var cacheFolder = await GetSessionMessagesCacheFolderAsync(create: true);
                // ReplaceExisting overwrites the whole cache file, so each save must pass the
                // complete message list, not just new messages.
                var file = await cacheFolder.CreateFileAsync(GetSessionMessagesCacheFileName(sessionId), CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(file, JsonConvert.SerializeObject(messages));
            }
            catch { }
        }
    }
}
