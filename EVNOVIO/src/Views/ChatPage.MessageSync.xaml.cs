/*
 * Keeps the chat page's message list in step with local storage and the server.
 * SaveCurrentMessagesAsync optionally appends an assistant reply and writes the list to either the
 * custom local store or the session cache. EnsureViewConsistencyWithCloud,
 * SyncSessionMessagesFromCloudAsync and RefreshMessagesFromCloud fetch server messages and redraw
 * through DisplaySessionMessages. They share _sessionId, _messages and the _isStreaming,
 * _isSending and _isNavigatedAway flags, and re-check these after each await because the user may
 * switch chats or start sending meanwhile. The retry handler cuts the list, saves it, then
 * restarts streaming.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.Storage;
using Windows.UI.Core;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using EVNOVIO.Models;
using EVNOVIO.Services;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        /// <summary>
        /// With no content the call only re-persists the current list. Custom local chats save only
        /// when that setting is on; otherwise the cache is written off mobile, for imported
        /// official sessions, or when any message has research progress. Errors are swallowed.
        /// </summary>
        private async Task SaveCurrentMessagesAsync(string? content = null, string? reasoning = null)
        {
            try
            {
                // Without a session id there is no key to store under.
                if (string.IsNullOrEmpty(_sessionId)) return;
                
                if (!string.IsNullOrEmpty(content))
                {
                    _messages.Add(new ChatMessage
                    {
                        Role = "assistant",
                        Content = content,
                        ReasoningContent = reasoning
                    });
                }

                // Trimming runs before either save, so the trimmed list is what gets persisted.
                TrimMessagesForMobile();
                if (_isCustomLocalChat)
                {
                    if (ServerConfig.GetCustomApiLocalChatSavingEnabled())
                        await CustomLocalChatService.Instance.SaveMessagesAsync(_sessionId, _messages);
                }
                else if (!IsMobileDevice || IsImportedOfficialSession() || _messages.Any(m => m?.ResearchProgress != null))
                {
                    await ChatService.Instance.SaveSessionMessagesToCacheAsync(_sessionId, _messages);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Chat refresh stays disabled for the whole run; the finally block turns it back on unless
        /// the page was left.
        /// </summary>
        private async void EnsureViewConsistencyWithCloud()
        {
            // Skipped while a reply is in progress, so an in-flight list is not replaced.
            if (_isStreaming || _isSending || string.IsNullOrEmpty(_sessionId)) return;

            SetCurrentChatRefreshEnabled(false);
            try
            {
                List<ChatMessage>? serverMsgs = null;
                // Sessions that upgrade to custom mode are read from the local custom store, not
                // the server.
                if (await TryUpgradeSessionToCustomModeAsync(_sessionId!))
                {
                    serverMsgs = await CustomLocalChatService.Instance.GetMessagesAsync(_sessionId!);
                    DisplaySessionMessages(serverMsgs);
                    return;
                }
                if (IsImportedOfficialSession())
                {
                    serverMsgs = await ChatService.Instance.LoadSessionMessagesFromCacheAsync(_sessionId!);
                    DisplaySessionMessages(serverMsgs);
                    return;
                }

                // The id is captured before the fetch; if _sessionId differs afterwards, the user
                // switched chats and the result is dropped.
                var requestedSessionId = _sessionId!;
                serverMsgs = await ChatService.Instance.GetSessionMessagesAsync(requestedSessionId);
                 
                if (serverMsgs != null)
                {
                    if (!_isNavigatedAway && !_isStreaming && !_isSending &&
                        string.Equals(requestedSessionId, _sessionId, StringComparison.Ordinal))
                    {
                        // The cache is refreshed even when the view turns out unchanged.
                        await ChatService.Instance.SaveSessionMessagesToCacheAsync(_sessionId!, serverMsgs);

                        // Equality is judged by serialized JSON: if every serialized field of both
                        // lists matches, no redraw happens.
                        var currentJson = JsonConvert.SerializeObject(_messages);
                        var serverJson = JsonConvert.SerializeObject(serverMsgs);

                        if (currentJson != serverJson)
                        {
                            DisplaySessionMessages(serverMsgs);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Not re-enabled after navigating away.
                if (!_isNavigatedAway)
                    SetCurrentChatRefreshEnabled(true);
            }
        }

        /// <summary>
        /// Follows the server path of EnsureViewConsistencyWithCloud without the custom-mode
        /// upgrade or refresh toggling.
        /// </summary>
        private async Task SyncSessionMessagesFromCloudAsync(string sessionId)
        {
            try
            {
                if (_isCustomLocalChat || IsImportedOfficialSession()) return;

                var serverMsgs = await ChatService.Instance.GetSessionMessagesAsync(sessionId);
                if (serverMsgs == null) return;
                if (_isNavigatedAway || _isStreaming || _isSending ||
                    !string.Equals(sessionId, _sessionId, StringComparison.Ordinal))
                {
                    return;
                }

                await ChatService.Instance.SaveSessionMessagesToCacheAsync(sessionId, serverMsgs);

                var currentJson = JsonConvert.SerializeObject(_messages);
                var serverJson = JsonConvert.SerializeObject(serverMsgs);
                if (currentJson != serverJson)
                {
                    DisplaySessionMessages(serverMsgs);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Polls up to three times, waiting 500 ms before each fetch, and stops at the first server
        /// list longer than the list at entry. Example: 4 local messages and server counts 4, 4, 5
        /// merge on the third attempt, about 1.5 s in. A null result or a state change ends
        /// polling.
        /// </summary>
        public async Task RefreshMessagesFromCloud(string sessionId)
        {
            try
            {
                int initialCount = _messages.Count;
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    await Task.Delay(500);
                    var messages = await ChatService.Instance.GetSessionMessagesAsync(sessionId);
                    if (messages == null || _isNavigatedAway || _isStreaming ||
                        !string.Equals(sessionId, _sessionId, StringComparison.Ordinal))
                    {
                        return;
                    }

                    if (messages.Count > initialCount)
                    {
                        // The flags are checked again on the UI thread, since they can change
                        // between fetch and dispatch.
                        await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                        {
                            if (_isNavigatedAway || _isStreaming ||
                                !string.Equals(sessionId, _sessionId, StringComparison.Ordinal))
                            {
                                return;
                            }

                            // The merge receives DeepCopyMessages(_messages) rather than the live
                            // list.
                            var merged = MergeMessageProgress(DeepCopyMessages(_messages), messages);
                            DisplaySessionMessages(merged);
                        });
                        return;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes every persisted entry with this name, saves under the current session (empty
        /// string if none), and invalidates the decoration cache. Errors are swallowed.
        /// </summary>
        private async Task RemoveSettingChangeAsync(string name)
        {
            try
            {
                var items = await LoadPersistedSettingChangesAsync(null);
                items.RemoveAll(i => i.Name == name);
                await ChatPage.SaveSessionSettingChangesAsync(_sessionId ?? string.Empty, items);
                InvalidateDecorationCache(_sessionId ?? string.Empty);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Throws when no OCR engine exists for the user's profile languages; the bitmap is
        /// disposed after recognition, and a null result yields an empty string.
        /// </summary>
        private async Task<string> RecognizePdfOcrTextAsync(StorageFile file)
        {
            var ocrEngine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (ocrEngine == null)
            {
                throw new InvalidOperationException("Windows 未安装可用的 OCR 语言包。");
            }

            using var bitmap = await LoadOcrBitmapAsync(file);
            var ocrResult = await ocrEngine.RecognizeAsync(bitmap);
            return ocrResult?.Text ?? string.Empty;
        }
        #region Message feedback handlers

        private async void FeedbackMenu_Retry_Click(object sender, RoutedEventArgs e)
        {
            var context = (sender as MenuFlyoutItem)?.Tag as MessageActionContext;
            if (_isStreaming || _isSending || context?.Message == null) return;

            int index = _messages.IndexOf(context.Message);
            // Index zero or not found returns, so the first message cannot be retried.
            if (index <= 0) return;

            // Pending ids are cleared before the cut, so none refers to a removed message.
            _regenerationPendingMessageId = null;
            _regenerationPendingReplyId = null;
            _newAssistantMessageId = null;
            // Removes the chosen message and all after it. Example: 6 messages, retry at index 4
            // removes 2 and keeps indices 0 to 3.
            _messages.RemoveRange(index, _messages.Count - index);
            DisplaySessionMessages(_messages);
            await SaveCurrentMessagesAsync();

            try
            {
                await StartMessageStreamAsync(null, null, null);
            }
            catch
            {
                // On a failed start the input controls are restored so the user can send again.
                _isStreaming = false;
                SendButton.Content = "➤";
                InputTextBox.IsEnabled = true;
            }
        }
        #endregion
    }
}
