/*
 * Persists per-session chat data as JSON files in the app's local cache folder, one file per
 * session in a dedicated subfolder. Artifact saves are read-modify-write: existing batches are
 * loaded, the new file ids are merged under their message content, and the whole set is rewritten.
 * Setting-change saves overwrite the session file with the given list as is. Both methods swallow
 * every exception, so callers get no signal when a write fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using EVNOVIO.Models;
using EVNOVIO.Services;
using EVNOVIO.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        /// <summary>
        /// Records that fileIds belong to the message whose text is content within sessionId,
        /// merging them with what is already stored for that session.
        /// </summary>
        private static async Task SaveSessionArtifactsAsync(
            string sessionId,
            List<string> fileIds,
            string content)
        {
            try
            {
                // There is nothing to save without a session or ids, and returning here also
                // avoids rewriting the file unchanged.
                if (string.IsNullOrWhiteSpace(sessionId) || fileIds == null || fileIds.Count == 0)
                    return;

                // Item1 maps message content to its file ids, and Item2 holds ids stored without
                // content. Both are rewritten below, so this load must finish before the file is
                // replaced.
                var byContent = await LoadSessionArtifactPayloadsAsync(sessionId);
                var files = byContent.Item1;
                var legacyFileIds = byContent.Item2;
                // A null content is stored under the empty-string key.
                var key = content ?? string.Empty;
                var current = new List<string>();
                if (files.ContainsKey(key))
                    current.AddRange(files[key]);
                // New ids follow existing ones, and Distinct keeps the first spelling: existing
                // ["a.png"] plus ["A.PNG", "b.png"] becomes ["a.png", "b.png"].
                current.AddRange(fileIds);
                files[key] = current
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var batches = new List<ArtifactBatch>();
                foreach (var kvp in files)
                    batches.Add(new ArtifactBatch
                    {
                        Content = kvp.Key,
                        Files = kvp.Value
                    });
                // Ids tied to no message are written back as a separate batch with empty Content
                // so the next load returns them again.
                if (legacyFileIds.Count > 0)
                    batches.Add(new ArtifactBatch
                    {
                        Content = string.Empty,
                        Files = legacyFileIds
                    });

                var folder = await ApplicationData.Current.LocalCacheFolder
                    .CreateFolderAsync("SessionArtifacts", CreationCollisionOption.OpenIfExists)
                    .AsTask()
                    .ConfigureAwait(false);
                // ReplaceExisting discards the old file, so the batches built above must carry
                // every entry that should survive.
                var file = await folder.CreateFileAsync(
                        SanitizeSessionFileName(sessionId) + ".json",
                        CreationCollisionOption.ReplaceExisting)
                    .AsTask()
                    .ConfigureAwait(false);
                await FileIO.WriteTextAsync(
                        file,
                        JsonConvert.SerializeObject(batches))
                    .AsTask().ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Replaces the stored setting changes for sessionId with changes.
        /// </summary>
        private static async Task SaveSessionSettingChangesAsync(
            string sessionId,
            List<PersistedSettingChange> changes)
        {
            try
            {
                // An empty list is still written, which clears earlier stored changes; only a null
                // list skips the write.
                if (string.IsNullOrWhiteSpace(sessionId) || changes == null)
                    return;

                var folder = await ApplicationData.Current.LocalCacheFolder
                    .CreateFolderAsync("SettingChanges", CreationCollisionOption.OpenIfExists)
                    .AsTask()
                    .ConfigureAwait(false);
                var file = await folder.CreateFileAsync(
                        SanitizeSessionFileName(sessionId) + ".json",
                        CreationCollisionOption.ReplaceExisting)
                    .AsTask()
                    .ConfigureAwait(false);
                await FileIO.WriteTextAsync(
                        file,
                        JsonConvert.SerializeObject(changes))
                    .AsTask().ConfigureAwait(false);
            }
            catch { }
        }

    }
}
