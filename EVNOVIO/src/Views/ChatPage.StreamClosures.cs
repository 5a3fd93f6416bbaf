/*
 * Holds the captured state for ChatPage's streaming callbacks: each scope object keeps the page
 * and the values seen when its work was scheduled, and it checks them against the page's current
 * state before touching the UI. Stream and tool events update a panel of collapsible per-tool rows
 * and the thinking-status line. Research rendering and stream completion take _streamContentLock
 * around the research progress and the streamed text buffers. CompleteStream ends a stream: it
 * flushes the last render, stores research progress, then either discards a partial reply or keeps
 * the finished one, saves, and resets the per-stream fields.
 */
#pragma warning disable 1591

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : global::Windows.UI.Xaml.Controls.Page, global::Windows.UI.Xaml.Markup.IComponentConnector, global::Windows.UI.Xaml.Markup.IComponentConnector2
    {
        private sealed partial class StreamEventScope
        {
            /// <summary>
            /// Returns without effect when the page has been left, when a different stream is now
            /// active (the captured streamId no longer equals _activeStreamId), or when there is no
            /// activity panel to hold rows.
            /// </summary>
            internal void UpdateToolActivity()
            {
                if (page._isNavigatedAway || streamId != page._activeStreamId || page._streamActivityPanel == null)
                {
                    return;
                }

                // Every stream_warning shares the single "warning" row. Other events key on the
                // tool call id, falling back to the request id and then to an empty string, plus
                // the tool name. For example, call id "c1" with a null tool gives "c1:tool". Later
                // events with the same key update that row in place.
                string rowKey = ((chatEvent.Type == "stream_warning") ? "warning" : string.Concat(chatEvent.ToolCallId ?? chatEvent.RequestId ?? "", ":", chatEvent.Tool ?? "tool"));
                global::System.Tuple<global::Windows.UI.Xaml.Controls.TextBlock, global::Windows.UI.Xaml.Controls.TextBlock> row;
                string detailText;
                if (!page._streamToolRows.TryGetValue(rowKey, out row))
                {
                    // Once the dictionary holds 64 rows, events for unseen keys are dropped, while
                    // rows that already exist keep updating below.
                    if (page._streamToolRows.Count >= 64)
                    {
                        return;
                    }
                    global::Windows.UI.Xaml.Controls.TextBlock title = new global::Windows.UI.Xaml.Controls.TextBlock();
                    title.TextWrapping = global::Windows.UI.Xaml.TextWrapping.Wrap;
                    global::Windows.UI.Xaml.Controls.TextBlock detail = new global::Windows.UI.Xaml.Controls.TextBlock();
                    detail.TextWrapping = global::Windows.UI.Xaml.TextWrapping.Wrap;
                    // The detail text starts hidden and is shown only after the title button is
                    // clicked.
                    detail.Visibility = global::Windows.UI.Xaml.Visibility.Collapsed;
                    detail.Margin = new global::Windows.UI.Xaml.Thickness(8.0);
                    global::Windows.UI.Xaml.Controls.Button button = new global::Windows.UI.Xaml.Controls.Button();
                    button.Content = title;
                    button.HorizontalAlignment = global::Windows.UI.Xaml.HorizontalAlignment.Stretch;
                    button.HorizontalContentAlignment = global::Windows.UI.Xaml.HorizontalAlignment.Left;
                    global::Windows.UI.Xaml.Controls.StackPanel stackPanel;
                    // Each handler captures its own row's detail block, so a click toggles only
                    // that row.
                    button.Click += delegate(object s, global::Windows.UI.Xaml.RoutedEventArgs args)
                    {
                        detail.Visibility = (detail.Visibility == global::Windows.UI.Xaml.Visibility.Visible) ? global::Windows.UI.Xaml.Visibility.Collapsed : global::Windows.UI.Xaml.Visibility.Visible;
                    };
                    stackPanel = new global::Windows.UI.Xaml.Controls.StackPanel();
                    stackPanel.Children.Add(button);
                    stackPanel.Children.Add(detail);
                    global::Windows.UI.Xaml.Controls.Border border = new global::Windows.UI.Xaml.Controls.Border();
                    border.Child = stackPanel;
                    border.Padding = new global::Windows.UI.Xaml.Thickness(8.0);
                    border.Margin = new global::Windows.UI.Xaml.Thickness(0.0, 4.0, 0.0, 4.0);
                    border.CornerRadius = new global::Windows.UI.Xaml.CornerRadius(10.0);
                    border.Background = global::EVNOVIO.Views.ChatPage.GetThemeBrush("SystemControlBackgroundBaseLowBrush", global::Windows.UI.Colors.Transparent);
                    page._streamActivityPanel.Children.Add(border);
                    // The (title, detail) pair is stored under the key, so later events reach both
                    // text blocks through the dictionary instead of searching the panel.
                    row = global::System.Tuple.Create<global::Windows.UI.Xaml.Controls.TextBlock, global::Windows.UI.Xaml.Controls.TextBlock>(title, detail);
                    page._streamToolRows.Add(rowKey, row);
                }
                // The title is rewritten on every event. Warnings get a fixed label, and tool
                // events join the tool label and a status, using the event Type when Status is
                // null.
                row.Item1.Text = ((chatEvent.Type == "stream_warning") ? "生成未完成" : (global::EVNOVIO.Services.ChatPresentationPolicy.ToolLabel(chatEvent.Tool) + " · " + global::EVNOVIO.Services.ChatPresentationPolicy.ToolStatus(chatEvent.Status ?? chatEvent.Type)));
                detailText = chatEvent.Message ?? "状态更新";
                // A null Message gets a fixed placeholder. Longer text keeps only its first 4000
                // characters, so a 5000-character message shows characters 0 to 3999.
                row.Item2.Text = (detailText.Length <= 4000) ? detailText : detailText.Substring(0, 4000);
            }
        }

        /// <summary>
        /// Holds one tool event's status, name and detail, plus the StreamEventScope whose page is
        /// updated, so that the thinking-status line can be rewritten later from these values.
        /// </summary>
        private sealed class ToolStatusScope
        {
            public string toolStatus;

            public string toolName;

            public string toolDetail;

            public global::EVNOVIO.Views.ChatPage.StreamEventScope eventScope;

            /// <summary>
            /// Only the statuses "calling", "result" and "error", compared case-insensitively,
            /// change the line. Any other status or a null one leaves it as it was. Each branch
            /// also passes the new text to UpdateThinkingStatusCollapse.
            /// </summary>
            internal void UpdateThinkingStatus()
            {
                if (eventScope.page._isNavigatedAway || eventScope.page._thinkingStatusText == null)
                {
                    return;
                }
                if (string.Equals(toolStatus, "calling", global::System.StringComparison.OrdinalIgnoreCase))
                {
                    // With detail "x" this gives the tool label followed by " x". A null or empty
                    // detail gives the label followed by "...".
                    string text = global::EVNOVIO.Services.ChatPresentationPolicy.ToolLabel(toolName) + (string.IsNullOrEmpty(toolDetail) ? "..." : (" " + toolDetail));
                    eventScope.page._thinkingStatusText.Text = text;
                    eventScope.page.UpdateThinkingStatusCollapse(text);
                }
                else if (string.Equals(toolStatus, "result", global::System.StringComparison.OrdinalIgnoreCase))
                {
                    eventScope.page._thinkingStatusText.Text = global::EVNOVIO.Services.ChatPresentationPolicy.ToolLabel(toolName) + "已完成";
                    eventScope.page.UpdateThinkingStatusCollapse(eventScope.page._thinkingStatusText.Text);
                }
                else if (string.Equals(toolStatus, "error", global::System.StringComparison.OrdinalIgnoreCase))
                {
                    eventScope.page._thinkingStatusText.Text = global::EVNOVIO.Services.ChatPresentationPolicy.ToolLabel(toolName) + "未完成";
                    eventScope.page.UpdateThinkingStatusCollapse(eventScope.page._thinkingStatusText.Text);
                }
            }
        }

        /// <summary>
        /// Captures the research state object and the stream id at the time the render was
        /// scheduled.
        /// </summary>
        private sealed class ResearchRenderScope
        {
            public global::EVNOVIO.Services.ResearchProgressState state;

            public global::EVNOVIO.Views.ChatPage page;

            public global::System.Guid streamId;

            internal void RenderResearch()
            {
                // Skipped when _researchProgress has since been replaced by another object or
                // another stream has become active.
                if (!object.ReferenceEquals(state, page._researchProgress) || streamId != page._activeStreamId)
                {
                    return;
                }
                global::System.Threading.Monitor.Enter(page._streamContentLock);
                try
                {
                    // The pending flag is cleared under the shared lock before
                    // RenderResearchProgress runs, so a flag set during that render remains set
                    // afterwards.
                    page._researchRenderPending = false;
                }
                finally
                {
                    global::System.Threading.Monitor.Exit(page._streamContentLock);
                }
                page.RenderResearchProgress();
            }
        }

        private sealed class SessionReloadScope
        {
            public global::EVNOVIO.Views.ChatPage page;

            public string sessionId;

            /// <summary>
            /// After 400 ms it reloads only if no stream has started, the page is still shown and
            /// the session id still matches by ordinal comparison, so switching chats during the
            /// delay never loads the old session into the new one.
            /// </summary>
            internal async void ReloadAfterDelay()
            {
                await global::System.Threading.Tasks.Task.Delay(400);
                if (!page._isStreaming && !page._isNavigatedAway && string.Equals(sessionId, page._sessionId, global::System.StringComparison.Ordinal))
                {
                    await page.LoadSessionMessagesAsync();
                }
            }
        }

        /// <summary>
        /// The completed field tells whether the stream finished normally; false takes the discard
        /// path in CompleteStream.
        /// </summary>
        private sealed class StreamCompletionScope
        {
            public global::EVNOVIO.Views.ChatPage page;

            public global::System.Guid streamId;

            public bool completed;

            internal async void CompleteStream()
            {
                // Ignores the call when no stream is running or when it belongs to a stream other
                // than the active one.
                if (!page._isStreaming || streamId != page._activeStreamId)
                {
                    return;
                }
                // A notification is raised only for a completed reply that the user cannot see,
                // either because the page was left or because the window is not visible.
                if (completed && (page._isNavigatedAway || !global::Windows.UI.Xaml.Window.Current.CoreWindow.Visible))
                {
                    global::EVNOVIO.Services.ReplyNotificationService.NotifyUnviewedReply(page._sessionId);
                }
                // The last render is flushed before the buffers are read, so everything received
                // so far has been drawn.
                page._isStreamRenderPending = false;
                page.RenderStreamContent();

                global::EVNOVIO.Services.ResearchProgressRecord record;
                // Finish and Capture run under the lock. When Capture returns a record, it is
                // attached to the most recent user message, if one exists.
                lock (page._streamContentLock)
                {
                    page._researchProgress.Finish(completed);
                    record = page._researchProgress.Capture();
                }
                if (record != null)
                {
                    global::EVNOVIO.Services.ChatMessage lastUserMessage = global::System.Linq.Enumerable.LastOrDefault(page._messages, m => m?.Role == "user");
                    if (lastUserMessage != null)
                    {
                        lastUserMessage.ResearchProgress = record;
                    }
                }
                page.RenderResearchProgress();

                string content;
                string reasoning;
                // Snapshots both buffers under the lock. The rest of the method works on these
                // strings even after the buffers are cleared.
                lock (page._streamContentLock)
                {
                    content = page._currentAiContent.ToString();
                    reasoning = page._currentAiReasoning.ToString();
                }
                if (completed)
                {
                    // Searched images are added only to completed replies, never to a discarded
                    // partial one.
                    content = page.AddSearchedImagesWhenMissing(content);
                }

                // For an incomplete stream, the partial reply bubble is removed, every per-stream
                // field is reset and the input controls are restored. The messages are saved only
                // when a research record needs to be kept.
                if (!completed)
                {
                    // Any pending tool permission request is resolved as Ignored so that it does
                    // not outlive the stream.
                    page.CompleteToolPermission(global::EVNOVIO.Services.ToolPermissionDecision.Ignored);
                    if (page._currentAiContainer != null && page._currentAiContainer.Parent != null)
                    {
                        page.MessagePanel.Children.Remove(page._currentAiContainer);
                    }
                    page._regenerationPendingMessageId = null;
                    page._regenerationPendingReplyId = null;
                    page._newAssistantMessageId = null;
                    lock (page._streamContentLock)
                    {
                        page._currentAiContent.Clear();
                        page._currentAiReasoning.Clear();
                    }
                    page._currentAiContainer = null;
                    page._currentStreamTextBlock = null;
                    page._currentStreamContent = null;
                    page._currentReasoningToggle = null;
                    page._currentReasoningTextBlock = null;
                    page._currentReasoningArrow = null;
                    page._thinkingRing = null;
                    page._thinkingStatusText = null;
                    page._imageGenerationStatusBubble = null;
                    page._imageGenerationRing = null;
                    page._imageGenerationStatusText = null;
                    page._lastRenderedContentLength = 0;
                    page._isStreaming = false;
                    page._activeStreamId = global::System.Guid.Empty;
                    // After navigating away, the page unsubscribes from the service before
                    // persisting, so no further events reach a page that is no longer shown. The
                    // list is saved without the partial reply.
                    if (page._isNavigatedAway)
                    {
                        global::EVNOVIO.Services.ChatService.Instance.OnStreamCompleted -= page.ChatService_OnStreamCompleted;
                        global::EVNOVIO.Services.ChatService.Instance.OnEventReceived -= page.ChatService_OnEventReceived;
                        global::EVNOVIO.Services.ChatService.Instance.OnError -= page.ChatService_OnError;
                        page.ClearStreamState(false);
                        await page.SaveCurrentMessagesAsync();
                        return;
                    }
                    page.ClearStreamState(false);
                    page.SendButton.Content = "➤";
                    page.InputTextBox.IsEnabled = true;
                    page.SetCurrentChatRefreshEnabled(true);
                    if (record != null)
                    {
                        await page.SaveCurrentMessagesAsync();
                    }
                    return;
                }

                // Completed after the page was left: no message is rendered. The reply is saved
                // through the overload that takes the content and reasoning snapshot, and
                // exceptions from reaching MainPage or re-enabling refresh are swallowed.
                if (page._isNavigatedAway)
                {
                    try
                    {
                        MainPage mainPage = (global::Windows.UI.Xaml.Window.Current.Content as global::Windows.UI.Xaml.Controls.Frame)?.Content as MainPage;
                        if (mainPage != null)
                        {
                            mainPage.RefreshReplyNotificationIndicators();
                        }
                    }
                    catch
                    {
                    }
                    page._isStreaming = false;
                    page._activeStreamId = global::System.Guid.Empty;
                    global::EVNOVIO.Services.ChatService.Instance.OnStreamCompleted -= page.ChatService_OnStreamCompleted;
                    global::EVNOVIO.Services.ChatService.Instance.OnEventReceived -= page.ChatService_OnEventReceived;
                    global::EVNOVIO.Services.ChatService.Instance.OnError -= page.ChatService_OnError;
                    page.ClearStreamState(false);
                    await page.SaveCurrentMessagesAsync(content, reasoning);
                    try
                    {
                        page.SetCurrentChatRefreshEnabled(true);
                    }
                    catch
                    {
                    }
                    if (!string.IsNullOrEmpty(content))
                    {
                        page.CompleteRegenerationAsync(content);
                    }
                    return;
                }

                // Completed on a shown page: the streaming container is removed and replaced by an
                // ordinary assistant message built from the snapshot.
                if (page._currentAiContainer != null && page._currentAiContainer.Parent != null)
                {
                    page.MessagePanel.Children.Remove(page._currentAiContainer);
                }
                // An empty reply in an existing session shows nothing here. A session reload is
                // requested further down instead.
                bool reloadAfterStream = string.IsNullOrEmpty(content) && !string.IsNullOrEmpty(page._sessionId);
                if (!string.IsNullOrEmpty(content))
                {
                    global::EVNOVIO.Services.ChatMessage message = new global::EVNOVIO.Services.ChatMessage
                    {
                        Role = "assistant",
                        Content = content,
                        ReasoningContent = reasoning
                    };
                    page._messages.Add(message);
                    page.TrimMessagesForMobile();
                    // Either the whole list is redisplayed or only this reply is rendered,
                    // depending on ShouldRefreshMessageDisplay. The reply render is started
                    // without awaiting it.
                    if (page.ShouldRefreshMessageDisplay())
                    {
                        page.DisplaySessionMessages(page._messages);
                    }
                    else
                    {
                        _ = page.RenderAssistantReplyAsync(message);
                    }
                }
                // Saves when there is either reply content or a research record, so research from
                // a stream with empty content is still stored.
                if (!string.IsNullOrEmpty(content) || record != null)
                {
                    await page.SaveCurrentMessagesAsync();
                }
                // Resets the per-stream buffers and references, so that the next stream starts
                // from empty and nothing further renders into this bubble.
                lock (page._streamContentLock)
                {
                    page._currentAiContent.Clear();
                    page._currentAiReasoning.Clear();
                }
                page._currentAiContainer = null;
                page._currentStreamTextBlock = null;
                page._currentStreamContent = null;
                page._currentReasoningToggle = null;
                page._currentReasoningTextBlock = null;
                page._currentReasoningArrow = null;
                page._thinkingRing = null;
                page._thinkingStatusText = null;
                page._thinkingStatusToggle = null;
                page._imageGenerationStatusBubble = null;
                page._imageGenerationRing = null;
                page._imageGenerationStatusText = null;
                page._lastRenderedContentLength = 0;
                page._isStreaming = false;
                page._activeStreamId = global::System.Guid.Empty;
                page.ClearStreamState(false);
                page.SendButton.Content = "➤";
                page.InputTextBox.IsEnabled = true;
                page.SetCurrentChatRefreshEnabled(true);
                page.InputTextBox.Focus(global::Windows.UI.Xaml.FocusState.Programmatic);
                page.CompleteToolPermission(global::EVNOVIO.Services.ToolPermissionDecision.Ignored);

                // Artifacts are copied and the session list is cleared before the await, so the
                // saved list is tied to this reply's content. The decoration cache is invalidated
                // before the artifact cards are restored.
                if (page._sessionArtifacts.Count > 0)
                {
                    global::System.Collections.Generic.List<string> artifacts = new global::System.Collections.Generic.List<string>(page._sessionArtifacts);
                    page._sessionArtifacts.Clear();
                    await global::EVNOVIO.Views.ChatPage.SaveSessionArtifactsAsync(page._sessionId ?? string.Empty, artifacts, content ?? string.Empty);
                    page.InvalidateDecorationCache(page._sessionId ?? string.Empty);
                    _ = page.RestoreArtifactCardsForMessageAsync(page._sessionId ?? string.Empty, content ?? string.Empty, artifacts);
                }

                if (page._sessionSettingChanges.Count > 0)
                {
                    // Each setting change is appended to the persisted list with the reply
                    // content. Undo buttons are added only while the page is still shown, and the
                    // change list is cleared in both cases.
                    global::System.Collections.Generic.List<global::EVNOVIO.Views.ChatPage.PersistedSettingChange> persistedChanges = await page.LoadPersistedSettingChangesAsync(null);
                    foreach (global::EVNOVIO.Views.ChatPage.SettingChange change in page._sessionSettingChanges)
                    {
                        persistedChanges.Add(new global::EVNOVIO.Views.ChatPage.PersistedSettingChange
                        {
                            Content = content ?? string.Empty,
                            Name = change.Name,
                            Old = change.OldValue
                        });
                    }
                    await global::EVNOVIO.Views.ChatPage.SaveSessionSettingChangesAsync(page._sessionId ?? string.Empty, persistedChanges);
                    page.InvalidateDecorationCache(page._sessionId ?? string.Empty);
                    if (!page._isNavigatedAway)
                    {
                        foreach (global::EVNOVIO.Views.ChatPage.SettingChange change in page._sessionSettingChanges)
                        {
                            page.AddSettingUndoButtonAsync(page._lastReplyWrapper, change.Name, change.OldValue);
                        }
                    }
                    page._sessionSettingChanges.Clear();
                }

                // Custom local chats are never reloaded. Other chats reload after an empty reply
                // in an existing session, or on mobile for any non-temporary chat that has a
                // session id.
                if (!page._isCustomLocalChat && (reloadAfterStream || (global::EVNOVIO.Views.ChatPage.IsMobileDevice && !page._isTemporaryChat && !string.IsNullOrEmpty(page._sessionId))))
                {
                    page.ReloadSessionMessagesAfterStream(page._sessionId);
                }
                // Regeneration is completed last, after the reply, artifacts and setting changes
                // have been saved.
                if (!string.IsNullOrEmpty(content))
                {
                    await page.CompleteRegenerationAsync(content);
                }
            }
        }

        /// <summary>
        /// Holds the page and the session id captured when a message load began;
        /// SessionMessagesDisplayScope compares this id with the page's current session.
        /// </summary>
        private sealed class SessionMessagesScope
        {
            public global::EVNOVIO.Views.ChatPage page;

            public string sessionId;
        }

        private sealed class SessionMessagesDisplayScope
        {
            public global::System.Collections.Generic.List<global::EVNOVIO.Services.ChatMessage> messages;

            public global::EVNOVIO.Views.ChatPage.SessionMessagesScope sessionScope;

            /// <summary>
            /// Loaded messages are shown and cached only when the page is still shown, no stream is
            /// running and the session id still matches. Otherwise they are discarded.
            /// </summary>
            internal void ShowMessages()
            {
                if (!sessionScope.page._isNavigatedAway && !sessionScope.page._isStreaming && string.Equals(sessionScope.sessionId, sessionScope.page._sessionId, global::System.StringComparison.Ordinal))
                {
                    sessionScope.page.DisplaySessionMessages(messages);
                    // The cache write is started without awaiting it, so the display does not wait
                    // for it.
                    global::EVNOVIO.Services.ChatService.Instance.SaveSessionMessagesToCacheAsync(sessionScope.sessionId, messages);
                }
            }
        }

        private sealed partial class gq
        {
            public string sessionId;

            public global::EVNOVIO.Views.ChatPage bit;
        }
    }
}

#pragma warning restore 1591
