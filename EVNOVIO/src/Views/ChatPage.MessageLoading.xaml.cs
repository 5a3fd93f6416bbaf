/*
 * Loads a session's messages along one of three paths: custom local storage, the official cache
 * (shown at once, then synced from the cloud in the background), or a network fetch that is then
 * cached. After each await, results are shown only if the page still shows the same session. Also
 * reads per-session setting-change records from a JSON file, and finishes a regeneration by
 * marking the old reply as replaced on the server.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.Storage;
using Windows.UI.Xaml.Controls;
using EVNOVIO.Models;
using EVNOVIO.Services;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        /// <summary>异步加载当前会话的 assistant 消息。</summary>
        private async Task LoadMessagesAsyncById(string sessionId)
        {
            // Captured before any await so this load can be compared later and its loading
            // indicator matched against newer loads.
            var loadVersion = _sessionLoadVersion;

            try
            {
                var sid = _sessionId;

                // 自定义本地聊天与官方缓存隔离，打开会话时必须在官方内存消息/官方缓存加载前处理。
                if (await TryUpgradeSessionToCustomModeAsync(sid))
                {
                    var customMessages = await CustomLocalChatService.Instance.GetMessagesAsync(sid);
                    // While the await ran, the user may have left the page or switched session, so
                    // stale results are dropped.
                    if (!_isNavigatedAway && string.Equals(sid, _sessionId, StringComparison.Ordinal))
                    {
                        DisplaySessionMessages(customMessages);
                    }
                    // Returning here keeps custom sessions from ever reaching the official cache
                    // or cloud paths.
                    return;
                }

                var cachedMessages = await ChatService.Instance.LoadSessionMessagesFromCacheAsync(sid);
                if (cachedMessages != null && cachedMessages.Count > 0)
                {
                    if (_isNavigatedAway || !string.Equals(sid, _sessionId, StringComparison.Ordinal))
                    {
                        return;
                    }

                    DisplaySessionMessages(cachedMessages);
                    if (!IsImportedOfficialSession())
                    {
                        // Not awaited: cached messages stay visible while the cloud copy
                        // refreshes. Imported sessions skip this.
                        _ = SyncSessionMessagesFromCloudAsync(sid);
                    }
                    return;
                }

                ShowInitialSessionLoading(loadVersion);
                var messages = await ChatService.Instance.GetSessionMessagesAsync(sid);
                if (!IsCurrentSessionLoad(sid, loadVersion))
                {
                    return;
                }

                if (messages != null)
                {
                    // Saving before display means the next open of this session takes the cache
                    // branch.
                    await ChatService.Instance.SaveSessionMessagesToCacheAsync(sid, messages);
                    DisplaySessionMessages(messages);
                }
            }
            catch { }
            finally
            {
                // Runs on every path, including early returns and swallowed exceptions, so the
                // indicator shown for this load is not left showing.
                HideInitialSessionLoading(loadVersion);
            }
        }

        /// <summary>读取会话保存的设置变更记录；读取失败时返回空列表。</summary>
        private async Task<List<PersistedSettingChange>> LoadPersistedSettingChangesAsync(string? sessionId)
        {
            try
            {
                var sid = sessionId ?? _sessionId ?? string.Empty;
                var folder = await ApplicationData.Current.LocalCacheFolder
                    .CreateFolderAsync("SettingChanges", CreationCollisionOption.OpenIfExists)
                    .AsTask().ConfigureAwait(false);
                // A missing file makes GetFileAsync throw, which the catch turns into an empty
                // list.
                var file = await folder.GetFileAsync(SanitizeSessionFileName(sid) + ".json")
                    .AsTask().ConfigureAwait(false);
                var json = await FileIO.ReadTextAsync(file).AsTask().ConfigureAwait(false);
                // JSON text "null" deserializes to null, hence the fallback.
                return JsonConvert.DeserializeObject<List<PersistedSettingChange>>(json) ?? new List<PersistedSettingChange>();
            }
            catch
            {
                return new List<PersistedSettingChange>();
            }
        }

        /// <summary>重新生成完成后，将旧回复标记为已被新回复替代。</summary>
        private async Task CompleteRegenerationAsync(string? aiContent)
        {
            var replyId = _regenerationPendingReplyId;
            // Pending ids are cleared before any early return so they cannot carry over into the
            // next generation.
            _regenerationPendingMessageId = null;
            _regenerationPendingReplyId = null;
            var pendingAssistantMessageId = _newAssistantMessageId;
            _newAssistantMessageId = null;

            // Only official cloud sessions with a pending reply id get the server-side mark.
            if (string.IsNullOrEmpty(replyId)
                || string.IsNullOrWhiteSpace(_sessionId)
                || _isCustomLocalChat
                || _isTemporaryChat
                || CustomApiConfig.IsCustomModelId(_selectedModel))
            {
                return;
            }

            var newAssistantMessageId = pendingAssistantMessageId;
            if (string.IsNullOrEmpty(newAssistantMessageId))
            {
                // Without a recorded id, the new reply is looked up by its content.
                newAssistantMessageId = await FindAssistantMessageIdAsync(_sessionId, aiContent ?? string.Empty);
            }

            var marked = await ChatService.Instance.MarkMessageRegeneratedAsync(_sessionId, replyId, newAssistantMessageId);
            if (!marked && !_isNavigatedAway)
            {
                ShowRegenerationHint("旧回复的折叠标记未能同步到服务器，刷新会话后可能仍会显示旧回复。");
            }
        }
    }
}
