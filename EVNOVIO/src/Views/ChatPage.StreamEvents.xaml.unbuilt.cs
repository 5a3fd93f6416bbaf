// Kept out of the build (EVNOVIO.csproj): members of ChatPage.StreamEvents.xaml.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Core;
using Windows.UI;
using Windows.UI.Xaml.Documents;
using Windows.UI.Text;
using Windows.Foundation;
using Windows.System.Profile;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using Windows.Storage.Pickers;
using Windows.ApplicationModel.DataTransfer;
using EVNOVIO.Services;
using EVNOVIO.Data;
using EVNOVIO.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        /// <summary>
        /// Removes every recorded change whose name matches ordinally, duplicates included, then
        /// writes the rest back to the current session.
        /// </summary>
        private async Task RemoveSettingChangeAsync(string name)
        {
            var changes = await LoadSettingChangesAsync();
            // The change list is read from the current session because no ID is passed, so it
            // matches the session it is saved to.
            changes.RemoveAll(c => string.Equals(c.Name, name, StringComparison.Ordinal));
            await SaveSettingChangesAsync(_sessionId, changes);
        }

        private async Task AddSettingUndoButtonAsync(StackPanel wrapper, string name, string oldValue)
        {
            var icon = new FontIcon
            {
                Glyph = "\uE72B", // revert
                FontSize = 14
            };
            var btn = new Button
            {
                Content = icon,
                Background = new SolidColorBrush(Colors.Transparent),
                Padding = new Thickness(6, 2, 6, 2),
                MinWidth = 0,
                Height = 26,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
                Foreground = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255))
            };
            // On success, clearing the wrapper also removes this button, so the revert cannot run
            // twice. On failure nothing changes and the button stays.
            btn.Click += async (_, __) =>
            {
                var ok = await ChatService.Instance.SetSettingAsync(name, oldValue);
                if (ok)
                {
                    // Restored: remove the recorded change for this setting.
                    await RemoveSettingChangeAsync(name);
                    wrapper.Children.Clear();
                    wrapper.Children.Add(new TextBlock
                    {
                        Text = "已恢复该设置。",
                        Foreground = new SolidColorBrush(Color.FromArgb(200, 160, 220, 160)),
                        FontSize = 11,
                        Margin = new Thickness(2, 0, 0, 0)
                    });
                }
            };
            wrapper.Children.Add(btn);
        }

        private async void ArtifactSaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The sender's Tag must hold the artifact's file ID as a string. Any other sender is
            // ignored.
            if (!(sender is FrameworkElement btn) || !(btn.Tag is string fileId))
                return;

            var file = ArtifactStorage.Resolve(fileId);
            if (file == null)
            {
                var lang = MessageBox.GetLanguage();
                // The title follows the app language, and languages not listed fall back to the
                // Chinese title.
                await MessageBox.ShowAsync(
                    ArtifactRestoreUi.NotFoundBody(lang),
                    (lang == "en-US" || lang == "en-GB") ? "File not available"
                        : (lang == "ja-JP") ? "ファイルはありません"
                        : (lang == "ko-KR") ? "파일을 사용할 수 없습니다"
                        : "文件无法打开",
                    true);
                return;
            }

            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                SuggestedFileName = file.Name
            };
            // Only the file's own type is offered, so the saved copy keeps its extension.
            picker.FileTypeChoices.Add(file.DisplayType, new List<string> { file.FileType });
            var dest = await picker.PickSaveFileAsync();
            // A cancelled picker returns null.
            if (dest == null) return;
            // Overwrites whatever file the user chose as the destination.
            await file.CopyAndReplaceAsync(dest);
        }

        private async Task AddArtifactLinksAsync(List<string> fileIds)
        {
            // A null or empty list returns before clearing, so the links already shown stay in
            // place.
            if (fileIds == null || fileIds.Count == 0) return;
            // Clearing before rebuilding keeps a repeated call from duplicating links.
            _artifactLinks.Children.Clear();

            foreach (var fileId in fileIds)
            {
                var button = await BuildArtifactLinkButtonAsync(fileId);
                _artifactLinks.Children.Add(button);
            }
        }

        private async Task<FrameworkElement> BuildArtifactLinkButtonAsync(string fileId)
        {
            // Fallbacks for a file that cannot be resolved: the ID as the name, size 0 and the
            // default type label.
            string fileName = fileId;
            string extension = string.Empty;
            long size = 0;
            string fileType = "UTF-8 编码的文本文件";
            var icon = new Image { Width = 16, Height = 16 };
            var storageFile = ArtifactStorage.Resolve(fileId);
            if (storageFile != null)
            {
                var props = await storageFile.GetBasicPropertiesAsync();
                fileName = storageFile.Name;
                extension = storageFile.FileType;
                size = (long)props.Size;
                icon.Source = new BitmapImage(new Uri(GetFileIconUri(storageFile.Name)));
            }
            else
            {
                icon.Source = new BitmapImage(new Uri(GetFileIconUri(fileId)));
            }

            // Every assistant message that marks this file as deleted overwrites the label, so the
            // last one wins. Any such mark also hides the save-as link.
            var deleted = new List<ArtifactState>();
            foreach (var m in _messages.Where(x => x.Role == "assistant"))
            {
                if (m.ArtifactStates == null) continue;
                var state = m.ArtifactStates.FirstOrDefault(x => x.FileId == fileId);
                if (state != null && state.IsDeleted)
                {
                    deleted.Add(state);
                    if (!state.CanExport) fileType = FileTypeLabel(storageFile, MessageBox.GetLanguage());
                    else if (string.IsNullOrEmpty(extension)) fileType = FileTypeLabel(storageFile, MessageBox.GetLanguage());
                    else fileType = extension.TrimStart('.') + " 文件";
                }
            }

            var topRow = new StackPanel { Orientation = Orientation.Horizontal };
            topRow.Children.Add(icon);
            topRow.Children.Add(new TextBlock
            {
                Text = fileName,
                FontSize = Math.Max(ChatFontSize - 2, 12),
                Foreground = new SolidColorBrush(Colors.White),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            var bottomRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(22, 2, 0, 0)
            };
            bottomRow.Children.Add(new TextBlock
            {
                Text = fileType + " • " + FormatFileSize(size),
                FontSize = Math.Max(ChatFontSize - 4, 10),
                Foreground = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
                Margin = new Thickness(0, 0, 10, 0)
            });

            var saveAs = new HyperlinkButton { Content = "另存为", Tag = fileId };
            saveAs.Click += ArtifactSaveButton_Click;

            var button = new HyperlinkButton
            {
                Content = new StackPanel { Orientation = Orientation.Vertical, Children = { topRow, bottomRow } },
                Tag = fileId,
                Margin = new Thickness(0)
            };
            button.Padding = new Thickness(6, 8, 12, 8);
            button.Click += ArtifactOpenButton_Click;

            var row = new Grid();
            // The open button takes the remaining width, and save-as sits in an auto-sized column
            // on the right.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(button);
            if (deleted.Count == 0)
            {
                Grid.SetColumn(saveAs, 1);
                row.Children.Add(saveAs);
            }

            return row;
        }

        /// <summary>
        /// Any failure is swallowed, so a partial save leaves whatever was already written.
        /// </summary>
        private static async Task SaveSessionArtifactBatchAsync(string sessionId, string content, List<string> fileIds)
        {
            try
            {
                var session = await DatabaseService.GetSessionAsync(sessionId);
                if (session == null) return;
                // The session-level artifact JSON is cleared even when no matching message is
                // found below.
                session.SessionArtifactsJson = null;
                await DatabaseService.SaveSessionAsync(session);

                var messages = await DatabaseService.GetMessagesAsync(sessionId);
                // Matches the newest assistant message whose trimmed content equals the trimmed
                // reply.
                var target = messages.LastOrDefault(m => m.Role == "assistant" &&
                    string.Equals((m.Content ?? string.Empty).Trim(), (content ?? string.Empty).Trim(), StringComparison.Ordinal));
                if (target != null)
                {
                    // Null IDs are stored as an empty JSON array.
                    target.ClientArtifactIdsJson = JsonConvert.SerializeObject(fileIds ?? new List<string>());
                    await DatabaseService.SaveMessageAsync(target);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns a map from trimmed reply content to its IDs, plus every ID in message order with
        /// duplicates kept. Any failure yields an empty pair.
        /// </summary>
        private static async Task<Tuple<Dictionary<string, List<string>>, List<string>>> LoadSessionArtifactsAsync(string sessionId)
        {
            try
            {
                var db = await DatabaseService.GetMessagesAsync(sessionId);
                var map = new Dictionary<string, List<string>>();
                var urgentOrder = new List<string>();
                foreach (var m in db.Where(x => x.Role == "assistant"))
                {
                    if (string.IsNullOrEmpty(m.ClientArtifactIdsJson)) continue;
                    var ids = JsonConvert.DeserializeObject<List<string>>(m.ClientArtifactIdsJson);
                    if (ids == null || ids.Count == 0) continue;
                    foreach (var id in ids)
                    {
                        // Replies with empty content still add to the order but never to the map.
                        // A later reply with the same content replaces an earlier entry.
                        urgentOrder.Add(id);
                    }
                    var trimmed = (m.Content ?? string.Empty).Trim();
                    if (!string.IsNullOrEmpty(trimmed))
                        map[trimmed] = ids;
                }
                return Tuple.Create(map, urgentOrder);
            }
            catch { return Tuple.Create(new Dictionary<string, List<string>>(), new List<string>()); }
        }

        private static async Task SaveSettingChangesAsync(string sessionId, List<PersistedSettingChange> changes)
        {
            try
            {
                var session = await DatabaseService.GetSessionAsync(sessionId);
                if (session == null) return;
                // SystemPrompt holds a JSON dictionary of change lists keyed by
                // AppSettings.SettingChangesSessionKey. Other keys are kept when it is rewritten.
                // Unparsable JSON throws, and then nothing is saved.
                var all = string.IsNullOrWhiteSpace(session.SystemPrompt)
                    ? new Dictionary<string, List<PersistedSettingChange>>()
                    : JsonConvert.DeserializeObject<Dictionary<string, List<PersistedSettingChange>>>(session.SystemPrompt) ?? new Dictionary<string, List<PersistedSettingChange>>();
                // An empty or null list removes the key instead of storing an empty list.
                if (changes == null || changes.Count == 0) all.Remove(AppSettings.SettingChangesSessionKey);
                else all[AppSettings.SettingChangesSessionKey] = changes;
                session.SystemPrompt = JsonConvert.SerializeObject(all);
                await DatabaseService.SaveSessionAsync(session);
            }
            catch { }
        }

        /// <summary>
        /// Defaults to the current session. A missing session, an empty field, a missing key or any
        /// exception yields an empty list, never null.
        /// </summary>
        private async Task<List<PersistedSettingChange>> LoadSettingChangesAsync(string sessionId = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sessionId))
                    sessionId = _sessionId;
                if (string.IsNullOrWhiteSpace(sessionId)) return new List<PersistedSettingChange>();
                var session = await DatabaseService.GetSessionAsync(sessionId);
                if (string.IsNullOrWhiteSpace(session?.SystemPrompt)) return new List<PersistedSettingChange>();
                var all = JsonConvert.DeserializeObject<Dictionary<string, List<PersistedSettingChange>>>(session.SystemPrompt);
                return all != null && all.TryGetValue(AppSettings.SettingChangesSessionKey, out var found)
                    ? found ?? new List<PersistedSettingChange>()
                    : new List<PersistedSettingChange>();
            }
            catch { return new List<PersistedSettingChange>(); }
        }

        // Resolves the stored IDs of the edited pair from the user's message content.
        private async Task<(string UserId, string AssistantId)> ResolveEditedMessageIdsAsync(string sessionId, string originalContent)
        {
            var db = await DatabaseService.GetMessagesAsync(sessionId);
            // Needs an exact ordinal content match, and the newest such user message wins. The
            // reply must name it as its parent. AssistantId is null when it has no reply.
            var userMsg = db.Where(m => m.Role == "user" && string.Equals(m.Content, originalContent, StringComparison.Ordinal))
                            .OrderByDescending(m => m.CreatedAt).FirstOrDefault();
            if (userMsg == null) return (null, null);
            var ai = db.Where(m => m.Role == "assistant" && m.ParentMessageId == userMsg.Id)
                       .OrderByDescending(m => m.CreatedAt).FirstOrDefault();
            return (userMsg.Id, ai?.Id);
        }

        private async Task<string> ResolveNewAssistantMessageIdAsync(string sessionId, string aiContent)
        {
            var db = await DatabaseService.GetMessagesAsync(sessionId);
            // A null reply is matched as empty content.
            var match = db
                .Where(m => m.Role == "assistant" && string.Equals(m.Content, aiContent ?? string.Empty, StringComparison.Ordinal))
                .OrderByDescending(m => m.CreatedAt)
                .FirstOrDefault();
            return match?.Id;
        }

        private async Task MarkRegeneratedPairIfPendingAsync(string aiContent)
        {
            // Runs only when a pending pair exists and belongs to the message being edited.
            if (_state.PendingPairUserMessageId == null || _state.PendingPairUserMessageId != _editingMessageId) return;
            try
            {
                // Prefer the ID received during the stream; fall back to a
                // content lookup.
                var expectedAi = _newAssistantMessageId
                    ?? await RegenerationRecovery.ResolveNewAssistantMessageIdAsync(_state, _sessionId, aiContent);
                RegenerationRecovery.MarkPairIfRegenerated(_state, _sessionId, _msgService, expectedAi);
            }
            catch { }
        }

        private void ChatService_OnStreamCompleted(Guid streamId, bool completed)
        {
            // Without an active stream, this completion is a background one. It is handled before
            // the stream-ID check below.
            if (!_isStreaming)
            {
                RefreshSessionAfterBackgroundStream(streamId);
                return;
            }
            // Completions of streams other than the active one are ignored.
            if (streamId != _activeStreamId) return;

            _ = Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                // Waits 800 ms, then clears the activity panel only if no new stream has begun and
                // the page is still shown.
                await Task.Delay(800);
                if (!_isNavigatedAway && !_isStreaming && _streamActivityPanel != null)
                {
                    _streamActivityPanel.Children.Clear();
                }

                string fullContent;
                string fullReasoning;
                // Both buffers are copied under the lock that guards them, so content and
                // reasoning match.
                lock (_streamContentLock)
                {
                    fullContent = _currentAiContent.ToString();
                    fullReasoning = _currentAiReasoning.ToString();
                }

                if (!string.IsNullOrEmpty(fullContent))
                {
                    // Only a stream that did not complete gets the interrupted marker.
                    if (!completed)
                    {
                        fullContent = AddInterruptedMarker(fullContent);
                    }
                    fullContent = AddSearchedImagesWhenMissing(fullContent);
                    // Images are queued from both content and reasoning.
                    ChatService.Instance.QueueGeneratedImageCachesForMessage(
                        fullContent + "\n" + fullReasoning,
                        _sessionId);

                    // Persist the reply only when no stored message ID has
                    // been received for it yet.
                    if (_newAssistantMessageId == null)
                    {
                        await PersistBackgroundReplyAsync(fullContent, fullReasoning);
                    }

                    await MarkRegeneratedPairIfPendingAsync(fullContent);
                    // After navigating away, the result goes to the page state, and UI recovery
                    // and read marking are skipped.
                    if (_isNavigatedAway)
                    {
                        _state?.ApplyRegenerateResult(fullContent);
                        return;
                    }

                    RecoverRegeneratedMessages();
                }

                // Marking as read runs even when the reply was empty, but only for a completed
                // stream on a visible page.
                if (completed && !_isNavigatedAway)
                {
                    MarkReplyAsRead();
                }
            });
        }

        private async Task PersistBackgroundReplyAsync(string content, string reasoning)
        {
            try
            {
                if (string.IsNullOrEmpty(_sessionId)) return;

                var session = await DatabaseService.GetSessionAsync(_sessionId);
                if (session == null || session.IsDeleted) return;

                var messages = await DatabaseService.GetMessagesAsync(_sessionId);
                // A negative difference in minutes means the message is in the past. Greater than
                // -10 means it was saved within the last ten minutes: 3 minutes ago gives -3,
                // which counts as already saved.
                var alreadySaved = messages.Any(m =>
                    m.Role == "assistant" &&
                    string.Equals(m.Content ?? string.Empty, content, StringComparison.Ordinal) &&
                    (m.CreatedAt - DateTime.UtcNow).TotalMinutes > -10);
                if (alreadySaved) return;

                // SegmentsJson stays null when parsing finds no segments.
                var segments = ChatSegment.Parse(content);
                var dbMessage = new DbChatMessage
                {
                    SessionId = _sessionId,
                    Role = "assistant",
                    Content = content ?? string.Empty,
                    Reasoning = reasoning,
                    SegmentsJson = segments.Count > 0 ? JsonConvert.SerializeObject(segments) : null,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };
                await DatabaseService.SaveMessageAsync(dbMessage);

                // The session is re-read after the message is saved, and UpdatedAt is skipped if
                // it was deleted in the meantime.
                var current = await DatabaseService.GetSessionAsync(_sessionId);
                if (current != null && !current.IsDeleted)
                {
                    current.UpdatedAt = DateTime.UtcNow;
                    await DatabaseService.SaveSessionAsync(current);
                }
                // Recording the ID makes a later completion skip persisting this reply again.
                _newAssistantMessageId = dbMessage.Id;
                MainPage.Current?.NotifyChatRegenerationPairUpdated();
            }
            catch { }
        }

        private async void ScheduleResearchRender(Guid streamId)
        {
            // Waits 180 ms, then checks the stream both before dispatch and again on the UI
            // thread, because a new stream can start in between.
            await Task.Delay(180);
            if (_isNavigatedAway || streamId != _activeStreamId) return;
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                if (streamId != _activeStreamId) return;
                RenderResearchProgress();
            });
        }
    }
}
