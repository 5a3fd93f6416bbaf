/*
 * Copies a shared file into its own subfolder under the app's local SharedFiles folder. It records
 * that subfolder's name and the file's name in local settings, so a later call can rebuild a
 * request for the file. StageFileAsync first clears any earlier pending share, deleting its
 * folder, before copying. GetPendingFileAsync reads the recorded names back, resolves the file,
 * and attaches a session when SetPendingSession has stored an id. A failure there wipes the stored
 * record. All callers share one instance through Instance.
 */
using System;
using System.Threading.Tasks;
using Windows.Storage;
using Newtonsoft.Json;
using EVNOVIO.Models;

namespace EVNOVIO.Services
{
    public class ShareTargetService
    {
        private const string SharedFilesFolderName = "SharedFiles";
        /// <summary>
        /// These three keys together form the pending-share record in local settings, and
        /// ClearPendingReference removes all three.
        /// </summary>
        private const string PendingShareFolderKey = "LORLEVEL_PendingShareFolder";
        private const string PendingShareFileKey = "LORLEVEL_PendingShareFile";
        private const string PendingShareSessionIdKey = "LORLEVEL_PendingShareSessionId";

        /// <summary>
        /// Lazy in its default mode builds the single instance on the first read of Instance.
        /// </summary>
        private static readonly Lazy<ShareTargetService> _instance =
            new Lazy<ShareTargetService>(() => new ShareTargetService());

        public static ShareTargetService Instance => _instance.Value;

        private ShareTargetService()
        {
        }

        /// <summary>
        /// Returns false on null input or on any exception. Returns true once the copy exists and
        /// both names are recorded.
        /// </summary>
        public async Task<bool> StageFileAsync(StorageFile sourceFile)
        {
            if (sourceFile == null)
            {
                return false;
            }

            try
            {
                // Runs first, so the previous share's folder is deleted and all its keys,
                // including any session id, are removed. A new share therefore never inherits an
                // old session.
                await ClearPendingFileAsync();

                var stagingRoot = await ApplicationData.Current.LocalFolder.CreateFolderAsync(
                    SharedFilesFolderName,
                    CreationCollisionOption.OpenIfExists);
                // A new GUID in N format (32 hex digits, no hyphens) gives each share its own
                // folder, so two shares of files with the same name don't collide.
                var stagingFolder = await stagingRoot.CreateFolderAsync(
                    Guid.NewGuid().ToString("N"),
                    CreationCollisionOption.FailIfExists);
                var copiedFile = await sourceFile.CopyAsync(stagingFolder, sourceFile.Name, NameCollisionOption.FailIfExists);

                // Only names are stored, not paths. GetPendingFileAsync rebuilds the location from
                // LocalFolder, SharedFiles and these two names.
                var settings = ApplicationData.Current.LocalSettings.Values;
                settings[PendingShareFolderKey] = stagingFolder.Name;
                settings[PendingShareFileKey] = sourceFile.Name;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when either key is missing. Also returns null when a stored name is blank,
        /// or when the folder or file can't be opened; in those cases the stored record is cleared
        /// as well.
        /// </summary>
        public async Task<SharedFileChatRequest> GetPendingFileAsync()
        {
            var settings = ApplicationData.Current.LocalSettings.Values;
            if (!settings.ContainsKey(PendingShareFolderKey) || !settings.ContainsKey(PendingShareFileKey))
            {
                return null;
            }

            try
            {
                var folderName = settings[PendingShareFolderKey] as string;
                var fileName = settings[PendingShareFileKey] as string;
                if (string.IsNullOrWhiteSpace(folderName) || string.IsNullOrWhiteSpace(fileName))
                {
                    ClearPendingReference();
                    return null;
                }

                var stagingRoot = await ApplicationData.Current.LocalFolder.GetFolderAsync(SharedFilesFolderName);
                var stagingFolder = await stagingRoot.GetFolderAsync(folderName);
                var file = await stagingFolder.GetFileAsync(fileName);

                // The session id is optional. When present, a SessionInfo is built with the file's
                // name as title and "auto" as model; otherwise Session stays null.
                string pendingSessionId = settings.ContainsKey(PendingShareSessionIdKey)
                    ? settings[PendingShareSessionIdKey] as string
                    : null;

                return new SharedFileChatRequest
                {
                    File = file,
                    StagingFolder = stagingFolder,
                    Session = string.IsNullOrWhiteSpace(pendingSessionId)
                        ? null
                        : new SessionInfo
                        {
                            Id = pendingSessionId,
                            Title = file.Name,
                            Model = "auto"
                        }
                };
            }
            catch
            {
                ClearPendingReference();
                return null;
            }
        }

        /// <summary>
        /// Removes only the settings entries and leaves the staging folder on disk, which
        /// DeleteStagingFolderAsync handles.
        /// </summary>
        public void ClearPendingReference()
        {
            var settings = ApplicationData.Current.LocalSettings.Values;
            settings.Remove(PendingShareFolderKey);
            settings.Remove(PendingShareFileKey);
            settings.Remove(PendingShareSessionIdKey);
        }

        /// <summary>
        /// A null, empty or whitespace id removes the stored session id instead of storing it.
        /// </summary>
        public void SetPendingSession(string sessionId)
        {
            var settings = ApplicationData.Current.LocalSettings.Values;
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                settings.Remove(PendingShareSessionIdKey);
            }
            else
            {
                settings[PendingShareSessionIdKey] = sessionId;
            }
        }

        /// <summary>
        /// Returns null for a blank name, or when SharedFiles or the named subfolder can't be
        /// opened.
        /// </summary>
        public async Task<StorageFolder> GetStagingFolderAsync(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName))
            {
                return null;
            }

            try
            {
                var stagingRoot = await ApplicationData.Current.LocalFolder.GetFolderAsync(SharedFilesFolderName);
                return await stagingRoot.GetFolderAsync(folderName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes permanently, without the recycle bin. Any exception is ignored, so a folder that
        /// is already gone causes no error.
        /// </summary>
        public async Task DeleteStagingFolderAsync(StorageFolder stagingFolder)
        {
            if (stagingFolder == null)
            {
                return;
            }

            try
            {
                await stagingFolder.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the pending share before clearing its keys, because the folder to delete is only
        /// known through those keys. The explicit clear also covers the case where the read
        /// succeeded.
        /// </summary>
        private async Task ClearPendingFileAsync()
        {
            var pending = await GetPendingFileAsync();
            ClearPendingReference();
            if (pending != null)
            {
                await DeleteStagingFolderAsync(pending.StagingFolder);
            }
        }
    }
}
