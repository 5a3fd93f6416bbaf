/*
 * Persists one chat's unfinished state (session id and kind, draft text, an attachment and two
 * folder names) in local app settings so it can be restored once. Every key gets a per-view suffix
 * from GetKey. Save clears any earlier state before writing flat values and keeps the attachment
 * as a FutureAccessList token. TakeAsync returns the state and then clears it, so each saved state
 * is consumed once. State saved under a different ServerConfig cache scope is discarded instead of
 * returned.
 */
using System;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;
using EVNOVIO.Models;

namespace EVNOVIO.Services
{
    /// <summary>
    /// Filled by TakeAsync. The string fields are empty rather than null, except the two folder
    /// names, which are null when they were not saved.
    /// </summary>
    public sealed class SuspendedChatState
    {
        public string SessionId { get; set; }
        public string SessionKind { get; set; }
        public string Draft { get; set; }
        public StorageFile Attachment { get; set; }
        public string SharedStagingFolderName { get; set; }
        public string ClipboardAttachmentFolderName { get; set; }
    }

    public static class SuspendedChatStateService
    {
        /// <summary>
        /// Written as true by Save. TakeAsync treats a missing value, or any value that is not
        /// true, as no saved state.
        /// </summary>
        private const string HasStateKey = "LORLEVEL_SuspendedChat_HasState";
        /// <summary>
        /// Holds the ServerConfig cache scope at save time, so state is restored only under the
        /// same scope.
        /// </summary>
        private const string ScopeKey = "LORLEVEL_SuspendedChat_Scope";
        private const string SessionIdKey = "LORLEVEL_SuspendedChat_SessionId";
        private const string SessionKindKey = "LORLEVEL_SuspendedChat_SessionKind";
        private const string DraftKey = "LORLEVEL_SuspendedChat_Draft";
        private const string AttachmentTokenKey = "LORLEVEL_SuspendedChat_AttachmentToken";
        private const string SharedStagingFolderNameKey = "LORLEVEL_SuspendedChat_SharedStagingFolderName";
        private const string ClipboardAttachmentFolderNameKey = "LORLEVEL_SuspendedChat_ClipboardAttachmentFolderName";

        public static void Save(
            string sessionId,
            string sessionKind,
            string draft,
            StorageFile attachment,
            string sharedStagingFolderName,
            string clipboardAttachmentFolderName,
            int viewId = 0)
        {
            // Clearing first removes optional keys left from an earlier save, such as an old
            // attachment token, and releases that token's access-list entry before a new one is
            // added.
            Clear(viewId);
            var values = ApplicationData.Current.LocalSettings.Values;
            values[GetKey(HasStateKey, viewId)] = true;
            values[GetKey(ScopeKey, viewId)] = ServerConfig.GetCacheScope();
            // Null strings are stored as empty strings, so TakeAsync returns them as empty.
            values[GetKey(SessionIdKey, viewId)] = sessionId ?? string.Empty;
            values[GetKey(SessionKindKey, viewId)] = sessionKind ?? string.Empty;
            values[GetKey(DraftKey, viewId)] = draft ?? string.Empty;
            // Whitespace-only folder names are not stored, so they come back as null.
            if (!string.IsNullOrWhiteSpace(sharedStagingFolderName))
            {
                values[GetKey(SharedStagingFolderNameKey, viewId)] = sharedStagingFolderName;
            }
            if (!string.IsNullOrWhiteSpace(clipboardAttachmentFolderName))
            {
                values[GetKey(ClipboardAttachmentFolderNameKey, viewId)] = clipboardAttachmentFolderName;
            }
            if (attachment != null)
            {
                // If adding to the access list throws, the error is swallowed and the state is
                // saved without an attachment.
                try
                {
                    values[GetKey(AttachmentTokenKey, viewId)] =
                        StorageApplicationPermissions.FutureAccessList.Add(attachment);
                }
                catch
                {
                }
            }
        }

        public static async Task<SuspendedChatState> TakeAsync(int viewId = 0)
        {
            var values = ApplicationData.Current.LocalSettings.Values;
            object rawHasState;
            if (!values.TryGetValue(GetKey(HasStateKey, viewId), out rawHasState) ||
                !(rawHasState is bool) || !(bool)rawHasState)
            {
                return null;
            }
            // A scope mismatch means the state belongs to another server configuration, so it is
            // cleared and not returned.
            if (!string.Equals(
                    values[GetKey(ScopeKey, viewId)] as string,
                    ServerConfig.GetCacheScope(),
                    StringComparison.Ordinal))
            {
                Clear(viewId);
                return null;
            }

            var state = new SuspendedChatState
            {
                SessionId = values[GetKey(SessionIdKey, viewId)] as string ?? string.Empty,
                SessionKind = values[GetKey(SessionKindKey, viewId)] as string ?? string.Empty,
                Draft = values[GetKey(DraftKey, viewId)] as string ?? string.Empty,
                SharedStagingFolderName =
                    values[GetKey(SharedStagingFolderNameKey, viewId)] as string,
                ClipboardAttachmentFolderName =
                    values[GetKey(ClipboardAttachmentFolderNameKey, viewId)] as string
            };

            string token = values[GetKey(AttachmentTokenKey, viewId)] as string ?? string.Empty;
            // If GetFileAsync throws, for example because the file is gone, the attachment stays
            // null and the rest of the state is still returned.
            if (!string.IsNullOrWhiteSpace(token))
            {
                try
                {
                    state.Attachment = await StorageApplicationPermissions
                        .FutureAccessList.GetFileAsync(token);
                }
                catch
                {
                }
            }

            // Clearing after reading makes each take one-shot and also removes the token from the
            // access list.
            Clear(viewId);
            return state;
        }

        public static void Clear(int viewId = 0)
        {
            var values = ApplicationData.Current.LocalSettings.Values;
            // The token is read before the keys are removed, because the token is the only way to
            // release its access-list entry.
            string token = values[GetKey(AttachmentTokenKey, viewId)] as string;
            if (!string.IsNullOrWhiteSpace(token))
            {
                try
                {
                    StorageApplicationPermissions.FutureAccessList.Remove(token);
                }
                catch
                {
                }
            }
            values.Remove(GetKey(HasStateKey, viewId));
            values.Remove(GetKey(ScopeKey, viewId));
            values.Remove(GetKey(SessionIdKey, viewId));
            values.Remove(GetKey(SessionKindKey, viewId));
            values.Remove(GetKey(DraftKey, viewId));
            values.Remove(GetKey(AttachmentTokenKey, viewId));
            values.Remove(GetKey(SharedStagingFolderNameKey, viewId));
            values.Remove(GetKey(ClipboardAttachmentFolderNameKey, viewId));
        }

        /// <summary>
        /// A viewId of 0 gives "LORLEVEL_SuspendedChat_Draft" and 3 gives "LORLEVEL_SuspendedChat_Draft_3".
        /// </summary>
        private static string GetKey(string key, int viewId)
        {
            return viewId == 0 ? key : key + "_" + viewId.ToString();
        }
    }
}
