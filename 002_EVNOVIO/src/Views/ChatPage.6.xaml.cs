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
        private void ChatService_OnEventReceived(Guid streamId, ChatEvent chatEvent)
        {
            if (streamId != _activeStreamId || chatEvent == null) return;

            if (ResearchProgressState.IsProgressEvent(chatEvent.Type))
            {
                lock (_streamContentLock)
                {
                    _researchProgress.Apply(new ResearchProgressUpdate
                    {
                        Type = chatEvent.Type,
                        StepId = chatEvent.StepId,
                        Role = chatEvent.AgentRole,
                        Status = chatEvent.Status,
                        Detail = chatEvent.Detail ?? chatEvent.Message,
                        Content = chatEvent.Content ?? chatEvent.Delta ?? chatEvent.Text,
                        MasterModel = chatEvent.MasterModel,
                        SelectedModels = chatEvent.SelectedModels,
                        Round = chatEvent.Round,
                        DiscussionRounds = chatEvent.DiscussionRounds,
                        Reset = chatEvent.Reset
                    });
                }
                ScheduleResearchRender(streamId);
                return;
            }

            if (chatEvent.Type == "search_images" && chatEvent.Images != null)
            {
                lock (_streamContentLock)
                {
                    foreach (var imageUrl in chatEvent.Images)
                    {
                        if (Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri)
                            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                            && !_currentSearchImages.Contains(uri.AbsoluteUri))
                        {
                            _currentSearchImages.Add(uri.AbsoluteUri);
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(chatEvent?.MessageId)) _newAssistantMessageId = chatEvent.MessageId;
            var isReasoningEvent = string.Equals(chatEvent.Type, "reasoning", StringComparison.OrdinalIgnoreCase)
                || string.Equals(chatEvent.Type, "thinking", StringComparison.OrdinalIgnoreCase);
            var reasoning = chatEvent.ReasoningContent;
            if (string.IsNullOrEmpty(reasoning)) reasoning = chatEvent.Reasoning;
            if (string.IsNullOrEmpty(reasoning)) reasoning = chatEvent.Thinking;

            var content = !string.IsNullOrEmpty(chatEvent.Content)
                ? chatEvent.Content
                : !string.IsNullOrEmpty(chatEvent.Delta)
                    ? chatEvent.Delta
                    : chatEvent.Text;

            // Reasoning events may carry their text in the content fields.
            // Fall back so thinking text is not lost on repaint.
            if (string.IsNullOrEmpty(reasoning) && isReasoningEvent) reasoning = content;

            if (!string.IsNullOrEmpty(reasoning))
            {
                lock (_streamContentLock) { _currentAiReasoning.Append(reasoning); }
                ScheduleStreamRender();
            }

            if (!isReasoningEvent)
            {
                if (!(chatEvent.Type ?? "").StartsWith("tool", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(content))
                {
                    lock (_streamContentLock) { _currentAiContent.Append(content); }
                    ScheduleStreamRender();
                }
            }
            
            if (_isNavigatedAway) return;

            if (chatEvent.Type == "title" && !string.IsNullOrEmpty(chatEvent.Title))
            {
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    Helpers.AppNotification.Show(
                        $"对话标题已自动改为『{chatEvent.Title}』",
                        titleText: "会话标题更新",
                        duration: TimeSpan.FromSeconds(4));
                });
            }

            if (chatEvent.Type == "tool_status" && string.Equals(chatEvent.Tool, "generate_image", StringComparison.OrdinalIgnoreCase))
            {
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    UpdateImageGenerationStatus(chatEvent.Status, chatEvent.Message);
                });
            }

            if (chatEvent.Type == "tool_status" || chatEvent.Type == "tool" || chatEvent.Type == "tool_pending_client" || chatEvent.Type == "stream_warning")
            {
                var statusText = chatEvent.Message ?? chatEvent.Text ?? "";
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    _thinkingStatusText.Text = statusText;
                    UpdateThinkingStatusCollapse(statusText);
                });
            }

            if (chatEvent.Type == "tool")
            {
                var toolName = chatEvent.Tool ?? string.Empty;
                var toolStatus = chatEvent.Status ?? string.Empty;
                var toolDetail = chatEvent.Message ?? string.Empty;
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    AppendToolEventCard(toolName, toolStatus, toolDetail);
                });
            }

        }

        private void UpdateThinkingStatusCollapse(string text)
        {
            if (_thinkingStatusToggle == null) return;
            // Only need the expand/collapse toggle for long statuses.
            // Short statuses are unaffected; long ones stay capped.
            var needsCollapse = !string.IsNullOrEmpty(text) && text.Length > 100;
            _thinkingStatusToggle.Visibility = needsCollapse ? Visibility.Visible : Visibility.Collapsed;
            if (!needsCollapse)
            {
                _thinkingStatusExpanded = false;
                _thinkingStatusText.MaxLines = 2;
                _thinkingStatusToggle.Content = "展开";
            }
        }

        private async void ScheduleResearchRender(Guid streamId)
        {
            await Task.Delay(180);
            if (_isNavigatedAway || streamId != _activeStreamId) return;
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                if (streamId != _activeStreamId) return;
                RenderResearchProgress();
            });
        }

        private void RenderResearchProgress()
        {
            if (_isNavigatedAway || _streamActivityPanel == null) return;

            lock (_streamContentLock)
            {
                if (!_researchProgress.HasData) return;
                if (_researchProgressCard == null)
                {
                    _researchProgressCard = new ResearchProgressCard();
                    _streamActivityPanel.Children.Insert(0, _researchProgressCard.Root);
                }
                _researchProgressCard.Render(_researchProgress.Summary, _researchProgress.Snapshot());
            }
        }

        private void ScheduleStreamRender()
        {
            if (_isNavigatedAway || _isStreamRenderPending) return;
            _isStreamRenderPending = true;
            Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                _isStreamRenderPending = false;
                RenderStreamContent();
            });
        }

        private void RenderStreamContent()
        {
            if (_isNavigatedAway) return;
            string fullContent;
            string fullReasoning;
            
            lock (_streamContentLock)
            {
                fullContent = _currentAiContent.ToString();
                fullReasoning = _currentAiReasoning.ToString();
            }
            
            if (string.IsNullOrEmpty(fullContent) && string.IsNullOrEmpty(fullReasoning)) return;
            if (fullContent.Length == _lastRenderedContentLength 
                && _currentReasoningTextBlock != null 
                && _currentReasoningTextBlock.Text == fullReasoning) return;

            _lastRenderedContentLength = fullContent.Length;
            fullContent = ChatPresentationPolicy.StreamingText(fullContent);

            var aiBubble = _currentAiContainer?.Children.Count > 0 
                ? _currentAiContainer.Children[0] as Border 
                : null;

            if (aiBubble != null && !string.IsNullOrEmpty(fullReasoning) && _currentReasoningTextBlock == null)
            {
                var headerPanel = aiBubble.Child as StackPanel;
                if (headerPanel != null)
                {
                    var reasoningSection = CreateReasoningSection(fullReasoning);
                    headerPanel.Children.Insert(0, reasoningSection);
                }
            }

            if (_currentReasoningTextBlock != null)
            {
                _currentReasoningTextBlock.Text = fullReasoning;
            }

            if (_thinkingRing != null && _currentStreamContent == null && aiBubble != null && !string.IsNullOrEmpty(fullContent))
            {
                _thinkingStatusText.Text = "生成回答";
                var contentPanel = aiBubble.Child as StackPanel;
                if (contentPanel != null)
                {
                    if (IsCustomApiConversation())
                    {
                        _currentStreamContent = RenderAiMessageContent(fullContent, isPlainText: true);
                    }
                    else
                    {
                        _currentStreamTextBlock = new TextBlock
                        {
                            Text = NormalizeAiOrdinalEmojis(fullContent),
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = ChatFontSize,
                            Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Colors.White)
                        };
                        _currentStreamContent = _currentStreamTextBlock;
                    }
                    _currentStreamContent.Margin = new Thickness(0, 8, 0, 0);
                    contentPanel.Children.Add(_currentStreamContent);
                }
            }
            else if (_currentStreamContent != null && IsCustomApiConversation())
            {
                var contentPanel = aiBubble?.Child as StackPanel;
                if (contentPanel != null)
                {
                    var index = contentPanel.Children.IndexOf(_currentStreamContent);
                    if (index >= 0)
                    {
                        var rendered = RenderAiMessageContent(fullContent, isPlainText: true);
                        rendered.Margin = _currentStreamContent.Margin;
                        contentPanel.Children.RemoveAt(index);
                        contentPanel.Children.Insert(index, rendered);
                        _currentStreamContent = rendered;
                    }
                }
            }
            else if (_currentStreamTextBlock != null)
            {
                _currentStreamTextBlock.Text = NormalizeAiOrdinalEmojis(fullContent);
            }

            ScrollToBottom();
        }

        private void UpdateImageGenerationStatus(string status, string message)
        {
            var text = string.IsNullOrWhiteSpace(message) ? "正在生成图片中..." : message;
            var isRunning = !string.Equals(status, "complete", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase);

            if (_thinkingStatusText != null)
            {
                _thinkingStatusText.Text = text;
                if (_thinkingRing != null)
                    _thinkingRing.IsActive = isRunning;
                return;
            }

            if (_currentAiContainer == null) return;

            if (_imageGenerationStatusBubble == null)
            {
                _imageGenerationRing = new ProgressRing
                {
                    IsActive = isRunning,
                    Width = 24,
                    Height = 24,
                    Margin = new Thickness(0, 2, 0, 2)
                };
                _imageGenerationStatusText = new TextBlock
                {
                    FontSize = ChatFontSize,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                };

                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(_imageGenerationRing);
                panel.Children.Add(_imageGenerationStatusText);

                _imageGenerationStatusBubble = new Border
                {
                    Background = GetThemeBrush("SystemControlBackgroundBaseLowBrush", Color.FromArgb(255, 32, 32, 32)),
                    CornerRadius = new CornerRadius(0),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 4, 0, 0),
                    Child = panel
                };
                _currentAiContainer.Children.Add(_imageGenerationStatusBubble);
            }

            _imageGenerationRing.IsActive = isRunning;
            _imageGenerationStatusText.Text = text;
            ScrollToBottom();
        }

        private async Task PersistBackgroundReplyAsync(string content, string reasoning)
        {
            try
            {
                if (string.IsNullOrEmpty(_sessionId)) return;

                var session = await DatabaseService.GetSessionAsync(_sessionId);
                if (session == null || session.IsDeleted) return;

                var messages = await DatabaseService.GetMessagesAsync(_sessionId);
                var alreadySaved = messages.Any(m =>
                    m.Role == "assistant" &&
                    string.Equals(m.Content ?? string.Empty, content, StringComparison.Ordinal) &&
                    (m.CreatedAt - DateTime.UtcNow).TotalMinutes > -10);
                if (alreadySaved) return;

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

                var current = await DatabaseService.GetSessionAsync(_sessionId);
                if (current != null && !current.IsDeleted)
                {
                    current.UpdatedAt = DateTime.UtcNow;
                    await DatabaseService.SaveSessionAsync(current);
                }
                _newAssistantMessageId = dbMessage.Id;
                MainPage.Current?.NotifyChatRegenerationPairUpdated();
            }
            catch { }
        }

        private void RefreshSessionAfterBackgroundStream(Guid streamId)
        {
            try
            {
                var sessionId = _sessionId;
                if (string.IsNullOrEmpty(sessionId) || _isNavigatedAway) return;
                if (!string.Equals(ChatService.Instance.GetStreamSessionId(streamId), sessionId, StringComparison.Ordinal)) return;
                _ = Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    if (!_isNavigatedAway && string.Equals(_sessionId, sessionId, StringComparison.OrdinalIgnoreCase))
                    {
                        _ = ReloadRegeneratedMessagesAsync(sessionId);
                        MarkReplyAsRead();
                    }
                });
            }
            catch { }
        }

        private string AddSearchedImagesWhenMissing(string content)
        {
            if (!_showSearchImagesForCurrentRequest) return content;

            List<string> images;
            lock (_streamContentLock)
            {
                images = _currentSearchImages.Take(3).ToList();
            }

            if (images.Count == 0) return content;

            var safeContent = content ?? string.Empty;
            var hasImageMarkdown = MarkdownImageRegex.IsMatch(safeContent);
            if (hasImageMarkdown) return content;

            var explainsLocalImageLimit = Regex.IsMatch(
                safeContent,
                "(无法|不能|没有).{0,40}(图片|照片)|(图片|照片).{0,40}(无法|不能)");
            var builder = new StringBuilder(explainsLocalImageLimit
                ? "找到这些网络图片："
                : safeContent.TrimEnd() + "\n\n相关网络图片：");
            for (var i = 0; i < images.Count; i++)
            {
                builder.Append("\n\n![网络图片")
                    .Append(i + 1)
                    .Append("](")
                    .Append(images[i])
                    .Append(')');
            }
            return builder.ToString();
        }

        private void ChatService_OnStreamCompleted(Guid streamId, bool completed)
        {
            if (!_isStreaming)
            {
                RefreshSessionAfterBackgroundStream(streamId);
                return;
            }
            if (streamId != _activeStreamId) return;

            _ = Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                await Task.Delay(800);
                if (!_isNavigatedAway && !_isStreaming && _streamActivityPanel != null)
                {
                    _streamActivityPanel.Children.Clear();
                }

                string fullContent;
                string fullReasoning;
                lock (_streamContentLock)
                {
                    fullContent = _currentAiContent.ToString();
                    fullReasoning = _currentAiReasoning.ToString();
                }

                if (!string.IsNullOrEmpty(fullContent))
                {
                    if (!completed)
                    {
                        fullContent = AddInterruptedMarker(fullContent);
                    }
                    fullContent = AddSearchedImagesWhenMissing(fullContent);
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
                    if (_isNavigatedAway)
                    {
                        _state?.ApplyRegenerateResult(fullContent);
                        return;
                    }

                    RecoverRegeneratedMessages();
                }

                if (completed && !_isNavigatedAway)
                {
                    MarkReplyAsRead();
                }
            });
        }

        private async Task MarkRegeneratedPairIfPendingAsync(string aiContent)
        {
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

        private async Task<string> ResolveNewAssistantMessageIdAsync(string sessionId, string aiContent)
        {
            var db = await DatabaseService.GetMessagesAsync(sessionId);
            var match = db
                .Where(m => m.Role == "assistant" && string.Equals(m.Content, aiContent ?? string.Empty, StringComparison.Ordinal))
                .OrderByDescending(m => m.CreatedAt)
                .FirstOrDefault();
            return match?.Id;
        }

        // Resolves the stored IDs of the edited pair from the user's message content.
        private async Task<(string UserId, string AssistantId)> ResolveEditedMessageIdsAsync(string sessionId, string originalContent)
        {
            var db = await DatabaseService.GetMessagesAsync(sessionId);
            var userMsg = db.Where(m => m.Role == "user" && string.Equals(m.Content, originalContent, StringComparison.Ordinal))
                            .OrderByDescending(m => m.CreatedAt).FirstOrDefault();
            if (userMsg == null) return (null, null);
            var ai = db.Where(m => m.Role == "assistant" && m.ParentMessageId == userMsg.Id)
                       .OrderByDescending(m => m.CreatedAt).FirstOrDefault();
            return (userMsg.Id, ai?.Id);
        }

        private async void ShowRegenerationHint(string message)
        {
            // Must reach the user whether or not the chat page is still showing.
            RegenerationRecovery.ShowHint(this, message);
        }

        private async Task ReloadSessionMessagesAfterStreamAsync(string sessionId)
        {
            await RegenerationRecovery.ReloadAfterStreamAsync(this, sessionId);
        }

        private void MarkReplyAsRead()
        {
            if (_state is ChatPageState state)
            {
                state.MarkReplyReadInRegistry();
                return;
            }
            var main = (Window.Current.Content as Frame)?.Content as MainPage;
            main?.MarkChatReplyRead(_sessionId);
        }

        private void ChatService_OnSessionDeleted(string sessionId)
        {
            if (!string.Equals(sessionId, _sessionId, StringComparison.Ordinal))
                return;
            _ = Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                if (_isNavigatedAway) return;
                _app.ResetCurrentSession();
                ShowNotification("当前会话已被删除");
                await Task.Delay(800);
                MainPage.Current?.ContentFrame?.Navigate(typeof(HomePage));
            });
        }

        private void ChatService_OnClientArtifactCreated(Guid streamId, string fileId)
        {
            if (string.IsNullOrWhiteSpace(fileId)) return;
            _sessionArtifacts.Add(fileId);
        }

        private void ChatService_OnSettingChanged(Guid streamId, string name, string oldValue)
        {
            if (streamId != _activeStreamId || _isNavigatedAway || string.IsNullOrWhiteSpace(name)) return;
            _sessionSettingChanges.Add(new SettingChange { Name = name, OldValue = oldValue ?? string.Empty });
        }

        private void ChatService_OnToolHistoryMessage(Guid streamId, ChatMessage message)
        {
            if (message == null || streamId == Guid.Empty || streamId != _activeStreamId) return;
            Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                if (streamId != _activeStreamId) return;
                _messages.Add(message);
            });
        }

        private void ChatService_OnToolAsk(Guid streamId, JObject ask)
        {
            if (streamId != _activeStreamId || _isNavigatedAway || ask == null) return;
            Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                try
                {
                    if (_isNavigatedAway || streamId != _activeStreamId || _streamActivityPanel == null) return;
                    var card = CreateNativeQuestionCard(ask);
                    _streamActivityPanel.Children.Add(card);
                }
                catch { }
            });
        }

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

        private static async Task SaveSettingChangesAsync(string sessionId, List<PersistedSettingChange> changes)
        {
            try
            {
                var session = await DatabaseService.GetSessionAsync(sessionId);
                if (session == null) return;
                var all = string.IsNullOrWhiteSpace(session.SystemPrompt)
                    ? new Dictionary<string, List<PersistedSettingChange>>()
                    : JsonConvert.DeserializeObject<Dictionary<string, List<PersistedSettingChange>>>(session.SystemPrompt) ?? new Dictionary<string, List<PersistedSettingChange>>();
                if (changes == null || changes.Count == 0) all.Remove(AppSettings.SettingChangesSessionKey);
                else all[AppSettings.SettingChangesSessionKey] = changes;
                session.SystemPrompt = JsonConvert.SerializeObject(all);
                await DatabaseService.SaveSessionAsync(session);
            }
            catch { }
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

        private async Task RemoveSettingChangeAsync(string name)
        {
            var changes = await LoadSettingChangesAsync();
            changes.RemoveAll(c => string.Equals(c.Name, name, StringComparison.Ordinal));
            await SaveSettingChangesAsync(_sessionId, changes);
        }

        private static string GetFileIconUri(string fileName)
        {
            var ext = System.IO.Path.GetExtension(fileName ?? string.Empty);
            var fileName2 = "other.png";
            if (!string.IsNullOrEmpty(ext) && FileIconMap.TryGetValue(ext, out var name))
                fileName2 = name;
            return "ms-appx:///Assets/File%20icon/" + fileName2;
        }

        private static string SanitizeSessionFileName(string sessionId)
        {
            var sb = new StringBuilder();
            foreach (var c in sessionId ?? string.Empty)
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return sb.ToString();
        }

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

        private static async Task SaveSessionArtifactBatchAsync(string sessionId, string content, List<string> fileIds)
        {
            try
            {
                var session = await DatabaseService.GetSessionAsync(sessionId);
                if (session == null) return;
                session.SessionArtifactsJson = null;
                await DatabaseService.SaveSessionAsync(session);

                var messages = await DatabaseService.GetMessagesAsync(sessionId);
                var target = messages.LastOrDefault(m => m.Role == "assistant" &&
                    string.Equals((m.Content ?? string.Empty).Trim(), (content ?? string.Empty).Trim(), StringComparison.Ordinal));
                if (target != null)
                {
                    target.ClientArtifactIdsJson = JsonConvert.SerializeObject(fileIds ?? new List<string>());
                    await DatabaseService.SaveMessageAsync(target);
                }
            }
            catch { }
        }

        private async Task<FrameworkElement> BuildArtifactLinkButtonAsync(string fileId)
        {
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

        private async Task AddArtifactLinksAsync(List<string> fileIds)
        {
            if (fileIds == null || fileIds.Count == 0) return;
            _artifactLinks.Children.Clear();

            foreach (var fileId in fileIds)
            {
                var button = await BuildArtifactLinkButtonAsync(fileId);
                _artifactLinks.Children.Add(button);
            }
        }

        private async void ArtifactSaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement btn) || !(btn.Tag is string fileId))
                return;

            var file = ArtifactStorage.Resolve(fileId);
            if (file == null)
            {
                var lang = MessageBox.GetLanguage();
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
            picker.FileTypeChoices.Add(file.DisplayType, new List<string> { file.FileType });
            var dest = await picker.PickSaveFileAsync();
            if (dest == null) return;
            await file.CopyAndReplaceAsync(dest);
        }
    }
}
