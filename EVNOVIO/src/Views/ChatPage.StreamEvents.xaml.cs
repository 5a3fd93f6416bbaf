/*
 * Handles the chat service's events for the page's active stream and turns them into UI updates.
 * Incoming reasoning and answer text is appended to shared buffers under `_streamContentLock`.
 * `ScheduleStreamRender` then queues at most one Dispatcher pass, and `RenderStreamContent` uses
 * it to snapshot the buffers and update the current AI bubble. Research-progress events take a
 * separate path through `_researchProgress`, with their own pending flag. Other handlers record
 * artifacts and setting changes, add tool history and question cards, and react to session
 * deletion. Small helpers append searched web images as markdown, pick file icons and build
 * file-name-safe session ids.
 */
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
using EVNOVIO.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        /// <summary>
        /// Drops anything not from `_activeStreamId`, then routes by type. Research events are
        /// consumed entirely; other events may add search images, reasoning and answer text, and
        /// then trigger the title, image-generation and tool-activity UI updates.
        /// </summary>
        private void ChatService_OnEventReceived(Guid streamId, ChatEvent chatEvent)
        {
            // A stream that is no longer active cannot write into the current bubble, because its
            // events stop here.
            if (streamId != _activeStreamId || chatEvent == null) return;

            // Research progress events never reach the text buffers below; they only update
            // `_researchProgress` and return.
            if (ResearchProgressState.IsProgressEvent(chatEvent.Type))
            {
                lock (_streamContentLock)
                {
                    // The `??` chains take the first non-null field, so an empty Detail or Content
                    // still wins over Message or Delta here, unlike the IsNullOrEmpty fallbacks
                    // further down.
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
                    // One render is queued at a time; ResearchRenderScope clears the flag under
                    // this lock before it draws.
                    if (!_researchRenderPending)
                    {
                        // The flag is set before queueing, so further progress events only update
                        // the state; the one queued render draws whatever state is latest when it
                        // runs.
                        _researchRenderPending = true;
                        var researchScope = new ResearchRenderScope { state = _researchProgress, page = this, streamId = streamId };
                        _ = Dispatcher.RunAsync(CoreDispatcherPriority.Normal, researchScope.RenderResearch);
                    }
                }
                return;
            }

            // Image URLs from search results are collected for `AddSearchedImagesWhenMissing`,
            // which may append them to the final answer.
            if (chatEvent.Type == "search_images" && chatEvent.Images != null)
            {
                lock (_streamContentLock)
                {
                    foreach (var imageUrl in chatEvent.Images)
                    {
                        // Only absolute http or https URLs are kept, deduplicated by their
                        // normalized AbsoluteUri; a relative "img/a.png" or an ftp URL is skipped.
                        if (Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri)
                            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                            && !_currentSearchImages.Contains(uri.AbsoluteUri))
                        {
                            _currentSearchImages.Add(uri.AbsoluteUri);
                        }
                    }
                }
            }

            // The message id is taken from any event that carries one, so the last event with an
            // id sets `_newAssistantMessageId`.
            if (!string.IsNullOrEmpty(chatEvent?.MessageId)) _newAssistantMessageId = chatEvent.MessageId;
            // "reasoning" and "thinking" are matched case-insensitively, so "Thinking" counts too.
            var isReasoningEvent = string.Equals(chatEvent.Type, "reasoning", StringComparison.OrdinalIgnoreCase)
                || string.Equals(chatEvent.Type, "thinking", StringComparison.OrdinalIgnoreCase);
            // Takes the first non-empty of ReasoningContent, Reasoning and Thinking.
            var reasoning = chatEvent.ReasoningContent;
            if (string.IsNullOrEmpty(reasoning)) reasoning = chatEvent.Reasoning;
            if (string.IsNullOrEmpty(reasoning)) reasoning = chatEvent.Thinking;

            // Takes the first non-empty of Content, Delta and Text; empty strings fall through,
            // unlike the `??` chain used for research updates.
            var content = !string.IsNullOrEmpty(chatEvent.Content)
                ? chatEvent.Content
                : !string.IsNullOrEmpty(chatEvent.Delta)
                    ? chatEvent.Delta
                    : chatEvent.Text;

            // Reasoning events may carry their text in the content fields.
            // Fall back so thinking text is not lost on repaint.
            if (string.IsNullOrEmpty(reasoning) && isReasoningEvent) reasoning = content;

            // Reasoning is appended for any event type that carries it, so one non-reasoning event
            // can feed both the reasoning and the answer buffer.
            if (!string.IsNullOrEmpty(reasoning))
            {
                lock (_streamContentLock) { _currentAiReasoning.Append(reasoning); }
                ScheduleStreamRender();
            }

            if (!isReasoningEvent)
            {
                // Types starting with "tool" (tool, tool_status, tool_pending_client) never add
                // answer text even when a content field is set.
                if (!(chatEvent.Type ?? "").StartsWith("tool", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(content))
                {
                    lock (_streamContentLock) { _currentAiContent.Append(content); }
                    ScheduleStreamRender();
                }
            }
            
            // The text buffers above keep filling after navigation away; only the UI notifications
            // below are skipped.
            if (_isNavigatedAway) return;

            if (chatEvent.Type == "title" && !string.IsNullOrEmpty(chatEvent.Title))
            {
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    ShowModeSwitchHintWithoutNotification($"对话标题已自动改为『{chatEvent.Title}』");
                });
            }

            // Only tool_status events for the generate_image tool drive the image-generation
            // indicator.
            if (chatEvent.Type == "tool_status" && string.Equals(chatEvent.Tool, "generate_image", StringComparison.OrdinalIgnoreCase))
            {
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    UpdateImageGenerationStatus(chatEvent.Status, chatEvent.Message);
                });
            }

            // One scope object captures the page, stream id and event for the queued tool UI
            // updates below.
            var eventScope = new StreamEventScope { page = this, streamId = streamId, chatEvent = chatEvent };
            if (chatEvent.Type == "tool_status" || chatEvent.Type == "tool" || chatEvent.Type == "tool_pending_client" || chatEvent.Type == "stream_warning")
            {
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal, eventScope.UpdateToolActivity);
            }

            // Plain "tool" events also update the thinking status line; null fields become empty
            // strings so the scope never holds null.
            if (chatEvent.Type == "tool")
            {
                var toolScope = new ToolStatusScope
                {
                    toolName = chatEvent.Tool ?? string.Empty,
                    toolStatus = chatEvent.Status ?? string.Empty,
                    toolDetail = chatEvent.Message ?? string.Empty,
                    eventScope = eventScope
                };
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal, toolScope.UpdateThinkingStatus);
            }

        }

        /// <summary>
        /// Shows the expand toggle only for texts longer than 100 characters. For example, a
        /// 100-character status hides it and a 101-character one shows it. Hiding also resets the
        /// state to collapsed at two lines, so the next long status starts collapsed; showing
        /// leaves the current expansion untouched.
        /// </summary>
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

        /// <summary>
        /// Builds the research card lazily on first data and inserts it at index 0, so it sits
        /// above other activity items. Rendering stays inside the lock so Summary and Snapshot
        /// agree with concurrent Apply calls.
        /// </summary>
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
            // Coalesces bursts of events into one queued repaint; later events only grow the
            // buffers that the pending pass will read.
            if (_isNavigatedAway || _isStreamRenderPending) return;
            _isStreamRenderPending = true;
            Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                // The flag is cleared before rendering, so text arriving during the render queues
                // a fresh pass rather than being missed.
                _isStreamRenderPending = false;
                RenderStreamContent();
            });
        }

        private void RenderStreamContent()
        {
            if (_isNavigatedAway) return;
            string fullContent;
            string fullReasoning;
            
            // Both buffers are copied under the lock, so the rest of the method works on a
            // consistent snapshot without holding it.
            lock (_streamContentLock)
            {
                fullContent = _currentAiContent.ToString();
                fullReasoning = _currentAiReasoning.ToString();
            }
            
            if (string.IsNullOrEmpty(fullContent) && string.IsNullOrEmpty(fullReasoning)) return;
            // Skips the repaint when the raw answer length is unchanged and the shown reasoning
            // already matches.
            if (fullContent.Length == _lastRenderedContentLength 
                && _currentReasoningTextBlock != null 
                && _currentReasoningTextBlock.Text == fullReasoning) return;

            // The length is recorded before the `StreamingText` transform, so the comparison above
            // always uses untransformed lengths.
            _lastRenderedContentLength = fullContent.Length;
            fullContent = ChatPresentationPolicy.StreamingText(fullContent);

            // The AI container's first child is expected to be the bubble Border; anything else
            // yields null and disables the bubble updates below.
            var aiBubble = _currentAiContainer?.Children.Count > 0 
                ? _currentAiContainer.Children[0] as Border 
                : null;

            // The reasoning section is inserted at the top of the bubble's panel, and only while
            // no reasoning text block exists yet.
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

            // The first answer text replaces the thinking state: custom-API conversations get rich
            // markdown content, others a plain wrapping TextBlock.
            if (_thinkingRing != null && _currentStreamContent == null && aiBubble != null && !string.IsNullOrEmpty(fullContent))
            {
                _thinkingStatusText.Text = "生成回答";
                var contentPanel = aiBubble.Child as StackPanel;
                if (contentPanel != null)
                {
                    if (IsCustomApiConversation())
                    {
                        _currentStreamContent = RenderAiMessageContent(fullContent, normalizeCompactMarkdown: true);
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
                        var rendered = RenderAiMessageContent(fullContent, normalizeCompactMarkdown: true);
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
            // Any status other than "complete" or "failed" (case-insensitive), including null,
            // keeps the ring spinning.
            var isRunning = !string.Equals(status, "complete", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase);

            // When a thinking status line exists it shows the message instead, and no separate
            // bubble is created.
            if (_thinkingStatusText != null)
            {
                _thinkingStatusText.Text = text;
                if (_thinkingRing != null)
                    _thinkingRing.IsActive = isRunning;
                return;
            }

            if (_currentAiContainer == null) return;

            // The status bubble is built once and appended to the AI container; later calls only
            // update its ring and text.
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

        /// <summary>
        /// Re-syncs from the cloud only when the finished stream belongs to the session now shown.
        /// Any exception thrown while checking is discarded.
        /// </summary>
        private void RefreshSessionAfterBackgroundStream(Guid streamId)
        {
            try
            {
                var sessionId = _sessionId;
                if (string.IsNullOrEmpty(sessionId) || _isNavigatedAway) return;
                if (!string.Equals(ChatService.Instance.GetStreamSessionId(streamId), sessionId, StringComparison.Ordinal)) return;
                _ = Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    // Rechecked on the UI thread because the page may have switched sessions or
                    // navigated away before the queued work runs.
                    if (!_isNavigatedAway && string.Equals(_sessionId, sessionId, StringComparison.OrdinalIgnoreCase))
                    {
                        _ = SyncSessionMessagesFromCloudAsync(sessionId);
                        MarkReplyAsRead();
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// Appends up to three searched images as markdown when the feature is on for this request
        /// and the answer has no image markdown. Otherwise the content is returned unchanged,
        /// including null.
        /// </summary>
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

            // Detects wording such as "cannot" or "no" within 40 characters of "picture" or
            // "photo" (in either order) to choose the heading. For example, with two images the
            // text gets a heading followed by "![网络图片1](url1)" and "![网络图片2](url2)".
            var explainsLocalImageLimit = Regex.IsMatch(
                safeContent,
                "(无法|不能|没有).{0,40}(图片|照片)|(图片|照片).{0,40}(无法|不能)");
            var builder = new StringBuilder(safeContent.TrimEnd() + (explainsLocalImageLimit
                ? "\n\n找到这些网络图片："
                : "\n\n相关网络图片："));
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

        private async void ShowRegenerationHint(string message)
        {
            ShowModeSwitchHintWithoutNotification(message);
        }

        private void ReloadSessionMessagesAfterStream(string sessionId)
        {
            new SessionReloadScope { page = this, sessionId = sessionId }.ReloadAfterDelay();
        }

        private void MarkReplyAsRead()
        {
            // Reaches MainPage through the window's root Frame; if the root is not a Frame hosting
            // MainPage, nothing is marked.
            var main = (Window.Current.Content as Frame)?.Content as MainPage;
            main?.MarkChatReplyRead(_sessionId);
        }

        /// <summary>
        /// Reacts only to deletion of the session shown here, compared ordinally.
        /// </summary>
        private void ChatService_OnSessionDeleted(string sessionId)
        {
            if (!string.Equals(sessionId, _sessionId, StringComparison.Ordinal))
                return;
            _ = Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                if (_isNavigatedAway) return;
                ShowModeSwitchHintWithoutNotification("当前会话已被删除");
                // The pause leaves the hint visible before the page navigates home.
                await Task.Delay(800);
                // The page's own frame: MainPage's content frame, or the frame of a chat's own window.
                Frame?.Navigate(typeof(HomePage));
            });
        }

        private void ChatService_OnClientArtifactCreated(Guid streamId, string fileId)
        {
            if (string.IsNullOrWhiteSpace(fileId)) return;
            // Artifacts are recorded for any stream, not just the active one; blank ids are
            // ignored.
            _sessionArtifacts.Add(fileId);
        }

        private void ChatService_OnSettingChanged(Guid streamId, string name, string oldValue)
        {
            if (streamId != _activeStreamId || _isNavigatedAway || string.IsNullOrWhiteSpace(name)) return;
            // Only active-stream changes are kept, with a null old value stored as an empty
            // string.
            _sessionSettingChanges.Add(new SettingChange { Name = name, OldValue = oldValue ?? string.Empty });
        }

        private void ChatService_OnToolHistoryMessage(Guid streamId, ChatMessage message)
        {
            // `Guid.Empty` is rejected, so a message is never attached when no stream is active.
            if (message == null || streamId == Guid.Empty || streamId != _activeStreamId) return;
            Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                // Rechecked on the UI thread because the active stream may change between queueing
                // and running.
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
                    // The question card is appended to the activity panel; any exception thrown
                    // while building or adding it is discarded.
                    var card = CreateNativeQuestionCard(ask);
                    _streamActivityPanel.Children.Add(card);
                }
                catch { }
            });
        }

        private static string GetFileIconUri(string fileName)
        {
            // The extension keeps its leading dot, for example ".pdf". A missing extension or
            // unmapped type falls back to other.png, and "%20" is the encoded space in the assets
            // folder name.
            var ext = System.IO.Path.GetExtension(fileName ?? string.Empty);
            var iconFileName = "other.png";
            if (!string.IsNullOrEmpty(ext) && FileIconMap.TryGetValue(ext, out var name))
                iconFileName = name;
            return "ms-appx:///Assets/File%20icon/" + iconFileName;
        }

        /// <summary>
        /// Replaces every character other than letters, digits, '-' and '_' with '_', keeping the
        /// length. For example, "a:b/c" becomes "a_b_c", and null becomes an empty string.
        /// </summary>
        private static string SanitizeSessionFileName(string sessionId)
        {
            var sb = new StringBuilder();
            foreach (var c in sessionId ?? string.Empty)
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return sb.ToString();
        }

    }
}
