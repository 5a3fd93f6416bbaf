/*
 * Keeps chat sessions for the custom protocol entirely on the device. A sessions.json index in the
 * app's local folder holds each session's metadata, and each session's messages sit in their own
 * JSON file, named from the escaped session id. Every index load, and every change written back to
 * it, runs under one semaphore, so these updates happen one at a time. Creating a session adds an
 * index entry and then writes an empty message file. Saving messages rewrites that file and then
 * refreshes the entry's timestamp and preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Newtonsoft.Json;
using EVNOVIO.Models;

namespace EVNOVIO.Services
{
    /// <summary>
    /// 自定义 OpenAI 协议的本机会话。它不复用服务器会话；标识和文件均独立保存。
    /// </summary>
    public sealed class CustomLocalChatService
    {
        /// <summary>
        /// This kind value is stamped on every session created here, and index entries without it
        /// are dropped on load.
        /// </summary>
        public const string SessionKind = "custom_local";
        /// <summary>
        /// Every id created here starts with this prefix, so IsLocalSessionId can classify an id
        /// without reading the index.
        /// </summary>
        private const string SessionIdPrefix = "local-custom-";
        private const string StorageFolderName = "CustomApiConversations";
        private const string SessionIndexFileName = "sessions.json";
        /// <summary>
        /// Lazy builds one shared instance on first access, so all callers share the same index
        /// lock.
        /// </summary>
        private static readonly Lazy<CustomLocalChatService> _instance = new(() => new CustomLocalChatService());
        // Every read and read-modify-write of the index holds this, so overlapping saves, renames
        // and creates neither lose one another's changes nor replace the file while it is in use.
        private readonly SemaphoreSlim _indexLock = new(1, 1);

        public static CustomLocalChatService Instance => _instance.Value;
        private CustomLocalChatService() { }

        /// <summary>
        /// The kind is matched without regard to case. A null session passes null to string.Equals
        /// and yields false.
        /// </summary>
        public static bool IsLocalSession(SessionInfo? session) =>
            string.Equals(session?.SessionKind, SessionKind, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Matching ignores case, so an id starting "LOCAL-CUSTOM-" is also accepted.
        /// </summary>
        public static bool IsLocalSessionId(string? sessionId) =>
            !string.IsNullOrWhiteSpace(sessionId) &&
            sessionId.StartsWith(SessionIdPrefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Sorting happens after the lock is released, newest first by the UpdatedAt text. A
        /// missing UpdatedAt becomes the empty string and so sorts last.
        /// </summary>
        public async Task<List<SessionInfo>> GetSessionsAsync()
        {
            List<SessionInfo> sessions;
            await _indexLock.WaitAsync();
            try { sessions = await LoadSessionIndexAsync(); }
            finally { _indexLock.Release(); }
            return sessions.OrderByDescending(session => session.UpdatedAt ?? string.Empty).ToList();
        }

        public async Task<SessionInfo?> GetSessionAsync(string sessionId)
        {
            // Ids without the prefix return null without touching storage.
            if (!IsLocalSessionId(sessionId)) return null;
            var sessions = await GetSessionsAsync();
            return sessions.FirstOrDefault(session => string.Equals(session.Id, sessionId, StringComparison.Ordinal));
        }

        public async Task<SessionInfo?> CreateSessionAsync(string? title, string? model)
        {
            // The id is the prefix plus a GUID written as 32 hex digits without hyphens ("N"
            // format). A blank title falls back to a default.
            var session = new SessionInfo
            {
                Id = SessionIdPrefix + Guid.NewGuid().ToString("N"),
                Title = string.IsNullOrWhiteSpace(title) ? "新对话" : title,
                Model = model,
                SessionKind = SessionKind,
                UpdatedAt = DateTimeOffset.UtcNow.ToString("o"),
            };
            await _indexLock.WaitAsync();
            try
            {
                // With forUpdate set, an index that exists but cannot be read throws here.
                // Otherwise it would be overwritten by a list holding only the new session.
                var sessions = await LoadSessionIndexAsync(forUpdate: true);
                sessions.Add(session);
                await SaveSessionIndexAsync(sessions);
            }
            finally { _indexLock.Release(); }
            // This runs after the lock is released because SaveMessagesAsync takes the same lock
            // itself. A SemaphoreSlim of count one is not reentrant, so nesting the call would
            // wait forever.
            await SaveMessagesAsync(session.Id, new List<ChatMessage>());
            return session;
        }

        public async Task<SessionInfo?> ImportSessionAsync(string? title, string? model, List<ChatMessage>? messages)
        {
            // The entry and an empty file are created first, then overwritten with the supplied
            // messages. Null messages leave the session empty.
            var session = await CreateSessionAsync(title, model);
            if (session == null) return null;
            await SaveMessagesAsync(session.Id, messages ?? new List<ChatMessage>());
            return session;
        }

        public async Task<List<ChatMessage>> GetMessagesAsync(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) return new List<ChatMessage>();
            // Any failure yields an empty list: a missing folder, a missing file, a failed read or
            // invalid JSON. A new session and a damaged one therefore look the same to callers.
            try
            {
                var folder = await GetStorageFolderAsync(create: false);
                if (folder == null) return new List<ChatMessage>();
                var file = await folder.GetFileAsync(GetMessagesFileName(sessionId));
                var json = await FileIO.ReadTextAsync(file);
                return JsonConvert.DeserializeObject<List<ChatMessage>>(json) ?? new List<ChatMessage>();
            }
            catch { return new List<ChatMessage>(); }
        }

        public async Task SaveMessagesAsync(string sessionId, List<ChatMessage>? messages)
        {
            // Null messages are ignored, while an empty list clears the session's file.
            if (string.IsNullOrWhiteSpace(sessionId) || messages == null) return;
            var folder = await GetStorageFolderAsync(create: true);
            // The message file is replaced outside the lock, before the index is touched. If no
            // index entry has this id, the file is still written and the index stays unchanged.
            var file = await folder!.CreateFileAsync(GetMessagesFileName(sessionId), CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, JsonConvert.SerializeObject(messages));

            await _indexLock.WaitAsync();
            try
            {
                var sessions = await LoadSessionIndexAsync(forUpdate: true);
                var session = sessions.FirstOrDefault(item => string.Equals(item.Id, sessionId, StringComparison.Ordinal));
                // Returning here still releases the lock through the finally block.
                if (session == null) return;
                session.UpdatedAt = DateTimeOffset.UtcNow.ToString("o");
                // The preview is the last message with non-blank content that is neither tool
                // history nor a context summary. For example, [user "hi", summary "x"] gives "hi".
                // If no message qualifies, LastMessage becomes null.
                var lastMessage = messages.LastOrDefault(message =>
                    !string.IsNullOrWhiteSpace(message?.Content) && !message.IsToolHistory && !message.IsContextSummary);
                session.LastMessage = lastMessage?.Content;
                await SaveSessionIndexAsync(sessions);
            }
            finally { _indexLock.Release(); }
        }

        public async Task<bool> DeleteSessionAsync(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) return false;
            await _indexLock.WaitAsync();
            try
            {
                var sessions = await LoadSessionIndexAsync(forUpdate: true);
                // RemoveAll returns how many entries matched. Zero means the id is unknown, and
                // the index is left unwritten.
                if (sessions.RemoveAll(item => string.Equals(item.Id, sessionId, StringComparison.Ordinal)) == 0)
                    return false;
                await SaveSessionIndexAsync(sessions);
            }
            finally { _indexLock.Release(); }
            // The message file is removed only after the index is saved. A missing file or a
            // failed delete is ignored, and the method still reports success.
            try
            {
                var folder = await GetStorageFolderAsync(create: false);
                if (folder != null)
                    await (await folder.GetFileAsync(GetMessagesFileName(sessionId))).DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch { }
            return true;
        }

        public async Task<bool> RenameSessionAsync(string sessionId, string? title)
        {
            // Blank titles are refused rather than stored.
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(title)) return false;
            await _indexLock.WaitAsync();
            try
            {
                var sessions = await LoadSessionIndexAsync(forUpdate: true);
                var session = sessions.FirstOrDefault(item => string.Equals(item.Id, sessionId, StringComparison.Ordinal));
                if (session == null) return false;
                session.Title = title;
                await SaveSessionIndexAsync(sessions);
                return true;
            }
            finally { _indexLock.Release(); }
        }

        /// <summary>
        /// Deletes the whole folder, sessions.json included, without taking the index lock. It
        /// returns how many files the folder held, index included, so two sessions give 3. Any
        /// error returns 0.
        /// </summary>
        public async Task<int> ClearAsync()
        {
            try
            {
                var folder = await GetStorageFolderAsync(create: false);
                if (folder == null) return 0;
                var files = await folder.GetFilesAsync();
                var count = files.Count;
                await folder.DeleteAsync(StorageDeleteOption.PermanentDelete);
                return count;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Escaping keeps the id usable as a file name. Ids built here contain only letters, digits
        /// and hyphens, so they pass through unchanged.
        /// </summary>
        private static string GetMessagesFileName(string sessionId) =>
            Uri.EscapeDataString(sessionId) + ".json";

        /// <summary>
        /// forUpdate is true when the list is saved back: a missing or unparsable index still reads
        /// as empty, but an index that cannot be read now throws, so it is not overwritten.
        /// </summary>
        private async Task<List<SessionInfo>> LoadSessionIndexAsync(bool forUpdate = false)
        {
            try
            {
                var folder = await GetStorageFolderAsync(create: false);
                // A failure to read or parse the index is treated as an empty index when only
                // reading; a missing or unparsable one is also replaced by the next save.
                if (folder == null) return new List<SessionInfo>();
                var file = await folder.GetFileAsync(SessionIndexFileName);
                var json = await FileIO.ReadTextAsync(file);
                var sessions = JsonConvert.DeserializeObject<List<SessionInfo>>(json) ?? new List<SessionInfo>();
                // Entries of another kind or with a blank id are discarded. Any later save then
                // drops them from the file too.
                sessions.RemoveAll(session => !IsLocalSession(session) || string.IsNullOrWhiteSpace(session.Id));
                return sessions;
            }
            catch (Exception ex) when (!forUpdate || ex is System.IO.FileNotFoundException || ex is JsonException) { return new List<SessionInfo>(); }
        }

        private async Task SaveSessionIndexAsync(List<SessionInfo>? sessions)
        {
            // ReplaceExisting overwrites the whole index each time, creating the folder if needed.
            // A null list is written as an empty JSON array.
            var folder = await GetStorageFolderAsync(create: true);
            var file = await folder!.CreateFileAsync(SessionIndexFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, JsonConvert.SerializeObject(sessions ?? new List<SessionInfo>()));
        }

        /// <summary>
        /// Any failure, including an absent folder when create is false, returns null. Callers
        /// passing create as true use the result without a null check.
        /// </summary>
        private static async Task<StorageFolder?> GetStorageFolderAsync(bool create)
        {
            try
            {
                if (create)
                {
                    return await ApplicationData.Current.LocalFolder
                        .CreateFolderAsync(StorageFolderName, CreationCollisionOption.OpenIfExists);
                }
                return await ApplicationData.Current.LocalFolder.GetFolderAsync(StorageFolderName);
            }
            catch { return null; }
        }
    }
}
