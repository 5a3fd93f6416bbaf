/*
 * Connects AI tool calls that need user consent to the chat page, and also handles Enter-to-send,
 * send or stop, file drops and the streaming reply bubble. Each permission request returns a
 * TaskCompletionSource task. Whichever comes first completes it: a button click, a 60-second
 * timer, leaving the page, or stopping the stream with the send button. TrySetResult turns every
 * later completion into a no-op. The shared fields _toolPermissionTcs and _directoryPermissionTcs
 * each hold the one live request of their kind. StartThinkingAnimation builds the per-reply UI and
 * fields that ClearStreamState later releases.
 */
using EVNOVIO.Models;
using EVNOVIO.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.DragDrop.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Text;
using Windows.UI.Xaml.Input;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.Graphics.Capture;
namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        /// <summary>
        /// Answers an AI request to run a sensitive tool. Once the page is left, every request
        /// resolves as Ignored and no prompt is shown. A tool already in the always-allowed set
        /// resolves as AllowedAlways without asking. Otherwise the returned task stays pending
        /// until the user picks a button or the 60-second window ends. Every open chat page hears
        /// the request; one that is not streaming answers Ignored and shows nothing.
        /// </summary>
        private Task<ToolPermissionDecision> OnToolPermissionRequestedHandler(string toolName, string description, string fullDetail)
        {
            // A request that arrives after leaving the page, or while no reply is streaming,
            // resolves at once, so the tool call never waits out the 60-second window.
            if (_isNavigatedAway || !_isStreaming)
            {
                return Task.FromResult(ToolPermissionDecision.Ignored);
            }

            // A null or empty name skips the lookup and always goes to a prompt. The set only
            // gains entries through ToolPermissionAlwaysButton_Click.
            if (!string.IsNullOrEmpty(toolName) && _alwaysAllowedTools.Contains(toolName))
            {
                return Task.FromResult(ToolPermissionDecision.AllowedAlways);
            }

            var tcs = new TaskCompletionSource<ToolPermissionDecision>();
            // The timer is started but not awaited, and it starts before the prompt is shown. The
            // 60 seconds therefore count from the request, not from when the prompt appears.
            ExpireToolPermissionAsync(tcs);
            _ = Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                // The dispatcher callback can run after the page was left. In that case the
                // request is resolved without touching the UI.
                if (_isNavigatedAway)
                {
                    tcs.TrySetResult(ToolPermissionDecision.Ignored);
                    return;
                }

                // The timer or navigation may already have completed the request before this
                // callback ran. Showing a prompt for it then would leave a button with nothing to
                // answer.
                if (tcs.Task.IsCompleted)
                {
                    return;
                }

                // When a tool cannot run on mobile, the title changes and the Always button is
                // hidden, so the user cannot add that tool to the always-allowed set from this
                // prompt.
                bool unsupportedOnMobile = IsMobileDevice && IsUnsupportedMobileTool(toolName);
                ToolPermissionTitle.Text = unsupportedOnMobile ? "功能在移动端不可用" : "AI 请求执行敏感操作";
                ToolPermissionAlwaysButton.Visibility = unsupportedOnMobile ? Visibility.Collapsed : Visibility.Visible;
                // Any prompt already on screen resolves as Ignored before the new request takes
                // the shared fields. This call also collapses the preview and nulls the tool name,
                // so it must come before the field writes and before the preview is shown again.
                CompleteToolPermission(ToolPermissionDecision.Ignored);
                _toolPermissionTcs = tcs;
                _toolPermissionToolName = toolName ?? string.Empty;
                _toolPermissionFullDetail = fullDetail ?? string.Empty;
                ToolPermissionText.Text = $"{description}\n60 秒内未操作将返回授权超时，操作不会执行。";
                // The full-command button appears only when fullDetail has non-whitespace text.
                ToolPermissionFullCommandButton.Visibility = !string.IsNullOrWhiteSpace(_toolPermissionFullDetail) ? Visibility.Visible : Visibility.Collapsed;
                ToolPermissionPreview.Visibility = Visibility.Visible;
                ReplyNotificationService.NotifyToolPermissionRequested(toolName, description);
            });
            return tcs.Task;
        }

        private async Task ExpireToolPermissionAsync(TaskCompletionSource<ToolPermissionDecision> pending)
        {
            // 主动授权请求必须有权限提示框和人工点击兜底；超过等待窗口后自动拒绝，避免生成任务永久挂起。
            await Task.Delay(60000);
            // After navigation the request resolves directly on this thread without touching the
            // UI.
            if (_isNavigatedAway)
            {
                pending.TrySetResult(ToolPermissionDecision.Ignored);
            }
            else if (!pending.Task.IsCompleted)
            {
                // The completion check is repeated inside the callback because a click can
                // complete the request while the callback waits in the dispatcher queue. Without
                // it, a late timeout would append the timeout line and dismiss a newer prompt.
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    if (!pending.Task.IsCompleted)
                    {
                        ToolPermissionText.Text += "\n授权等待超时，本次操作未执行。";
                        // CompleteToolPermission resolves whatever request _toolPermissionTcs
                        // currently holds and collapses the preview.
                        CompleteToolPermission(ToolPermissionDecision.Ignored);
                    }
                });
            }
        }

        private void ToolPermissionIgnoreButton_Click(object sender, RoutedEventArgs e)
        {
            CompleteToolPermission(ToolPermissionDecision.Ignored);
        }

        /// <summary>
        /// Asks the user to choose a local working directory. The result is a string, and
        /// "permission:ignored" is returned when the page is gone, runs no stream, or local
        /// computer access is unsupported. At most one directory request is live at a time, and a newer request
        /// resolves the older one as ignored.
        /// </summary>
        private Task<string> OnWorkingDirectoryRequestedHandler()
        {
            // Directory requests return a string, and "permission:ignored" is the value for every
            // non-answer: unsupported platform, no stream, leaving the page, a newer request,
            // cancel or timeout.
            if (_isNavigatedAway || !_isStreaming || !LocalComputerService.IsSupported)
            {
                return Task.FromResult("permission:ignored");
            }

            var tcs = new TaskCompletionSource<string>();
            // The static timer runs independently of the prompt and only completes the task. The
            // panel is left as it is.
            ExpireDirectoryPermissionAsync(tcs);
            _ = Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                if (_isNavigatedAway)
                {
                    tcs.TrySetResult("permission:ignored");
                    return;
                }

                // 请求挂起期间页面可能已被松开引用（例如生成中途回退页面）。完成它时必须复用
                // 监听流程捕获的稳定实例，不能再读取已清空的共享字段。
                var activeRequest = _directoryPermissionTcs;
                // A newer request replaces an older pending one, so at most one directory request
                // is live. The older caller gets "permission:ignored".
                if (activeRequest != null && !ReferenceEquals(activeRequest, tcs) && !activeRequest.Task.IsCompleted)
                {
                    activeRequest.TrySetResult("permission:ignored");
                }

                _directoryPermissionTcs = tcs;
                _isAnalysisDirectoryPickerActive = true;
                // The continuation runs on the thread pool when the request completes by any path.
                // It clears the picker flag there, then hops back through _dispatcherQueue to
                // clear the shared field. It clears the field only if the field still points at
                // this request, so a newer request's field is not wiped.
                _ = tcs.Task.ContinueWith(completedRequest =>
                {
                    _isAnalysisDirectoryPickerActive = false;
                    _ = _dispatcherQueue.TryEnqueue(() =>
                    {
                        if (ReferenceEquals(_directoryPermissionTcs, tcs))
                        {
                            _directoryPermissionTcs = null;
                        }
                    });
                }, TaskScheduler.Default);
                CancelAnalysisDirectoryPanelHide();
                // The wording and the button content depend on whether a working folder is already
                // chosen. With no folder, the text asks the user to choose one and the button
                // shows an icon. With a folder, the button reads as "change directory".
                AnalysisDirectoryText.Text = string.IsNullOrWhiteSpace(_workingDirectoryFolder?.Path)
                    ? "AI 需要授权访问本机目录以读取或编辑文件。请选择当前生成结果要使用的工作目录。"
                    : "AI 请求访问本机目录。你可以选择其他目录，或收起此提示框稍后处理。";
                AnalysisDirectoryChangeButton.Content = string.IsNullOrWhiteSpace(_workingDirectoryFolder?.Path) ? "🗂️" : "更改目录";
                AnalysisDirectoryPanel.Visibility = Visibility.Visible;
                ReplyNotificationService.NotifyWorkingDirectoryRequested();
            });
            return tcs.Task;
        }

        private static async Task ExpireDirectoryPermissionAsync(TaskCompletionSource<string> pending)
        {
            // 用户完全忽略目录提示框时不应永久保留生成任务。等待窗口与工具授权一致，超时后以
            // 普通取消结束，让流式界面恢复可操作状态。
            await Task.Delay(60000);
            // After 60 seconds the request completes as ignored, which is a no-op if the user or a
            // newer request already answered it.
            pending.TrySetResult("permission:ignored");
        }

        private void ToolPermissionAlwaysButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty or null name is not stored, yet the decision sent back is still
            // AllowedAlways.
            if (!string.IsNullOrEmpty(_toolPermissionToolName))
            {
                _alwaysAllowedTools.Add(_toolPermissionToolName);
            }
            CompleteToolPermission(ToolPermissionDecision.AllowedAlways);
        }

        private void ToolPermissionAllowButton_Click(object sender, RoutedEventArgs e)
        {
            CompleteToolPermission(ToolPermissionDecision.AllowedOnce);
        }

        private void ToolPermissionDenyButton_Click(object sender, RoutedEventArgs e)
        {
            CompleteToolPermission(ToolPermissionDecision.Denied);
        }

        /// <summary>关闭权限提示框并把用户选择返回给 AI 工具调用。</summary>
        private void CompleteToolPermission(ToolPermissionDecision decision)
        {
            // The preview collapses even when nothing is pending, so callers such as the stop
            // button can call this without checking first.
            ToolPermissionPreview.Visibility = Visibility.Collapsed;
            // The field is read and cleared before TrySetResult. Any continuation that runs during
            // completion therefore sees no pending prompt, and a second call finds tcs null and
            // only collapses the preview again.
            var tcs = _toolPermissionTcs;
            _toolPermissionTcs = null;
            _toolPermissionToolName = null;
            tcs?.TrySetResult(decision);
        }

        private void InputTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            try
            {
                if (e.Key == Windows.System.VirtualKey.Enter)
                {
                    bool isShiftDown = false;
                    bool isControlDown = false;
                    // Modifier state comes from the CoreWindow. Without a window, Shift and
                    // Control both count as up.
                    var coreWindow = Windows.UI.Xaml.Window.Current?.CoreWindow;
                    if (coreWindow != null)
                    {
                        isShiftDown = (coreWindow.GetKeyState(Windows.System.VirtualKey.Shift) & Windows.UI.Core.CoreVirtualKeyStates.Down) == Windows.UI.Core.CoreVirtualKeyStates.Down;
                        isControlDown = (coreWindow.GetKeyState(Windows.System.VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) == Windows.UI.Core.CoreVirtualKeyStates.Down;
                    }

                    // Keep Shift / Control + Enter as manual line breaks, while bare Enter sends the message.
                    bool enterToSendEnabled = ServerConfig.GetEnterToSendEnabled();
                    // Example: Shift+Enter, or Enter with the setting off, leaves e.Handled false,
                    // so the TextBox inserts a line break. A bare Enter with the setting on starts
                    // the send without awaiting it and swallows the key.
                    if (!isShiftDown && !isControlDown && enterToSendEnabled)
                    {
                        SendMessageAsync();
                        e.Handled = true;
                    }
                }
            }
            catch { }
        }

#pragma warning restore CA1416

#pragma warning disable CA1416
        /// <summary>
        /// Shows the speech-input error in a dialog rooted at the window's XamlRoot, with a hint
        /// about system speech permission and offline recognition support.
        /// </summary>
        private static async Task ShowSpeechInputErrorAsync(string message)
        {
            var dialog = new ContentDialog
            {
                Title = "语音输入",
                Content = $"{message}\n\n请检查系统语音输入权限是否已开启，并确认当前语言支持离线语音识别。",
                CloseButtonText = "隐藏",
                XamlRoot = FindWindowXamlRoot()
            };
            await dialog.ShowAsync();
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // While a reply streams, the send button acts as a stop button and does not send
                // anything.
                if (_isStreaming)
                {
                    ChatService.Instance.CancelStream(_activeStreamId);
                    // A client tool waiting on a prompt holds the stream until it is answered.
                    CompleteToolPermission(ToolPermissionDecision.Ignored);
                    // A pending directory request is also released, but its panel visibility is
                    // left unchanged here.
                    _directoryPermissionTcs?.TrySetResult("permission:ignored");
#pragma warning disable CA1416
                    SendButton.Content = "➤";
#pragma warning restore CA1416
                    InputTextBox.IsEnabled = true;
                    // These steps restore the input UI at once instead of waiting for the stream
                    // to end.
                    SetCurrentChatRefreshEnabled(true);
                    return;
                }
                SendMessageAsync();
            }
            catch { }
        }
#pragma warning restore CA1416

        private void StartThinkingAnimation()
        {
            try
            {
                // The research progress state is replaced under _streamContentLock, the same lock
                // that guards the content and reasoning buffers below.
                lock (_streamContentLock)
                {
                    _researchProgress = new ResearchProgressState();
                    _researchRenderPending = false;
                }
                _researchProgressCard = null;
                // Tool rows from the previous reply are dropped so the new reply starts with an
                // empty activity list.
                _streamToolRows.Clear();

                // Ensure we have a container for the AI's streaming response
                lock (_streamContentLock)
                {
                    _currentAiContent.Clear();
                    _currentAiReasoning.Clear();
                }
                // Reset render tracking so the first token triggers a fresh markdown render
                _lastRenderedContentLength = 0;
                _currentStreamTextBlock = null;
                _currentStreamContent = null;
                _currentReasoningToggle = null;
                _currentReasoningTextBlock = null;
                _currentReasoningArrow = null;

                // Holds the whole AI reply. Its references are kept in fields so streaming updates
                // and ClearStreamState can find and remove it.
                _currentAiContainer = new StackPanel
                {
                    Margin = new Thickness(0, 5, 0, 5),
                    MaxWidth = 600,
                    HorizontalAlignment = Windows.UI.Xaml.HorizontalAlignment.Left,
                    Tag = "ai_container"
                };
#pragma warning disable CA1416
                var thinkingBubble = new Border
                {
                    Background = GetThemeBrush("SystemControlBackgroundBaseLowBrush", Color.FromArgb(255, 32, 32, 32)),
                    CornerRadius = new CornerRadius(0),
                    Padding = new Thickness(12, 8, 12, 8),
                    MaxWidth = 600
                };
                Windows11VisualStyleService.StyleAssistantReplyBubble(thinkingBubble);

                _thinkingRing = new ProgressRing
                {
                    IsActive = true,
                    Width = 30,
                    Height = 30,
                    Margin = new Thickness(0, 4, 0, 4)
                };

                // The initial status line depends on whether the selected model is an
                // image-generation model.
                _thinkingStatusText = new TextBlock
                {
                    Text = IsImageGenerationModel(_selectedModel) ? "正在提交图片提示词..." : "RAI分析",
                    FontSize = ChatFontSize,
                    Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Colors.White),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    MaxLines = 2,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                // The toggle starts collapsed and only switches the status text between two lines
                // and no limit.
                _thinkingStatusToggle = new Button
                {
                    Content = "展开",
                    FontSize = 11,
                    Height = 24,
                    Padding = new Thickness(6, 0, 6, 0),
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Visibility = Visibility.Collapsed,
                    Background = new SolidColorBrush(Color.FromArgb(255, 62, 62, 66)),
                    Foreground = new SolidColorBrush(Colors.White),
                    BorderThickness = new Thickness(0)
                };
                _thinkingStatusToggle.Click += (sender, args) =>
                {
                    _thinkingStatusExpanded = !_thinkingStatusExpanded;
                    // A MaxLines value of 0 removes the line limit on a TextBlock.
                    _thinkingStatusText.MaxLines = _thinkingStatusExpanded ? 0 : 2;
                    _thinkingStatusToggle.Content = _thinkingStatusExpanded ? "收起" : "展开";
                };

                var statusPanel = new StackPanel { Orientation = Orientation.Horizontal };
                statusPanel.Children.Add(_thinkingRing);
                statusPanel.Children.Add(_thinkingStatusText);
                statusPanel.Children.Add(_thinkingStatusToggle);
                var stackPanel = new StackPanel();
                stackPanel.Children.Add(statusPanel);
                thinkingBubble.Child = stackPanel;
                _currentAiContainer.Children.Add(thinkingBubble);

                // The activity panel is added before the reply container, so tool activity appears
                // above the reply text.
                _streamActivityPanel = new StackPanel { MaxWidth = 600, HorizontalAlignment = HorizontalAlignment.Stretch };
                MessagePanel.Children.Add(_streamActivityPanel);
                MessagePanel.Children.Add(_currentAiContainer);
#pragma warning restore CA1416
                ScrollToBottom();
            }
            catch { }
        }

        /// <summary>
        /// Builds a collapsed reasoning section and stores its toggle, text and arrow in the
        /// _currentReasoning fields. Each call overwrites those fields, so streaming updates go to
        /// the section created last.
        /// </summary>
        private FrameworkElement CreateReasoningSection(string reasoning)
        {
            var reasoningPanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 8)
            };

            // Reasoning toggle button
            var arrow = new FontIcon
            {
                Glyph = "\uE70D",
                FontSize = 12,
                Margin = new Thickness(0, 0, 6, 0)
            };
            var reasoningLabel = new TextBlock
            {
                Text = "推理过程",
                FontSize = ChatFontSize,
                Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Colors.White),
                VerticalAlignment = VerticalAlignment.Center
            };
            var toggleContent = new StackPanel { Orientation = Orientation.Horizontal };
            toggleContent.Children.Add(arrow);
            toggleContent.Children.Add(reasoningLabel);

            var expandButton = new Button
            {
                Content = toggleContent,
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0)
            };

            var reasoningText = new TextBlock
            {
                Text = reasoning ?? string.Empty,
                TextWrapping = TextWrapping.Wrap,
                FontSize = ChatFontSize,
                Foreground = GetThemeBrush("SystemControlForegroundBaseMediumBrush", Colors.Gray),
                Margin = new Thickness(18, 4, 0, 0),
                Visibility = Visibility.Collapsed
            };

            // Expanded state is read from the text's visibility rather than a separate flag, and
            // the arrow glyph flips to match.
            expandButton.Click += (sender, args) =>
            {
                bool isExpanded = reasoningText.Visibility == Visibility.Visible;
                reasoningText.Visibility = isExpanded ? Visibility.Collapsed : Visibility.Visible;
                arrow.Glyph = isExpanded ? "\uE70D" : "\uE70E";
            };

            reasoningPanel.Children.Add(expandButton);
            reasoningPanel.Children.Add(reasoningText);

            // Store references for streaming updates
            _currentReasoningToggle = expandButton;
            _currentReasoningTextBlock = reasoningText;
            _currentReasoningArrow = arrow;

            return reasoningPanel;
        }

        /// <summary>
        /// Cleans up streaming reply state. When removeBubble is true, the incomplete AI
        /// bubble is physically removed from the UI (e.g. when generation was cancelled before a valid reply).
        /// </summary>
        private void ClearStreamState(bool removeBubble = true)
        {
            try
            {
                // Both rings are stopped before their fields are nulled below, so no orphaned
                // animation keeps running.
                if (_thinkingRing != null)
                {
                    _thinkingRing.IsActive = false;
                }
                if (_imageGenerationRing != null)
                {
                    _imageGenerationRing.IsActive = false;
                }
            }
            catch { }

            // Optionally remove the incomplete AI response bubble from the UI
            if (removeBubble && _currentAiContainer != null && _currentAiContainer.Parent != null)
            {
                // The bubble is removed only while it is still attached. With removeBubble false
                // it stays visible, but the nulled fields below mean later stream updates can no
                // longer reach it.
                MessagePanel.Children.Remove(_currentAiContainer);
            }

            // Reset generation tracking fields
            lock (_streamContentLock)
            {
                _currentAiContent.Clear();
                _currentAiReasoning.Clear();
            }
            // Fields are reset in either case, so the next StartThinkingAnimation begins from an
            // empty state.
            _currentAiContainer = null;
            _currentStreamTextBlock = null;
            _currentStreamContent = null;
            _currentReasoningToggle = null;
            _currentReasoningTextBlock = null;
            _currentReasoningArrow = null;
            _thinkingRing = null;
            _thinkingStatusText = null;
            _imageGenerationStatusBubble = null;
            _imageGenerationRing = null;
            _imageGenerationStatusText = null;
            _lastRenderedContentLength = 0;
            _isStreamRenderPending = false;
            // On platforms with the command bridge, the pet is told streaming has ended.
            if (CommandBridgeService.IsSupported)
            {
                _ = CommandBridgeService.Instance.NotifyPetStateAsync("idle");
                PetChatterService.Instance.SetStreaming(false);
            }
        }

        private void InputTextBox_DragOver(object sender, Windows.UI.Xaml.DragEventArgs e)
        {
            // While a message is sending or streaming, no operation is accepted, so a drop is not
            // possible.
            if (_isSending || _isStreaming)
            {
                return;
            }

            // Only files and bitmaps are accepted, as a copy, with a caption shown in the drag UI.
            if (e.DataView.Contains(StandardDataFormats.StorageItems) || e.DataView.Contains(StandardDataFormats.Bitmap))
            {
                e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
                e.DragUIOverride.Caption = "添加到消息";
                e.Handled = true;
            }
        }


#pragma warning restore CA1416


        private void ClearAttachmentButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the attachment runs without being awaited, and the click handler returns at
            // once.
            _ = ClearPendingAttachmentAsync();
        }


    }
}
