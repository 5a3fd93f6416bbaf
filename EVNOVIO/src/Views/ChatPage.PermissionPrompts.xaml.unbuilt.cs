// Kept out of the build (EVNOVIO.csproj): members of ChatPage.PermissionPrompts.xaml.cs moved here unchanged but for mended faults, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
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
        private async Task ShowAttachmentPreviewAsync(StorageFile file, string attachmentType)
        {
            try
            {
                var window = FindWindowXamlRoot();
                string hideText = "隐藏";

                var previewStack = new StackPanel
                {
                    Spacing = 8,
                    Padding = new Thickness(14)
                };

                var titleBlock = new TextBlock
                {
                    Text = "已添加以下附件",
                    FontSize = ChatFontSize,
                    Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                previewStack.Children.Add(titleBlock);

                // Types "image" and "doc" show the file name, "document" shows an extension chip,
                // and other types show only the title.
                if (attachmentType == "image" || attachmentType == "doc")
                {
                    var fileNameBlock = new TextBlock
                    {
                        Text = file.Name,
                        FontSize = ChatFontSize,
                        Foreground = GetThemeBrush("SystemControlForegroundAccentBrush", Colors.Gray),
                        HorizontalAlignment = HorizontalAlignment.Left
                    };
                    previewStack.Children.Add(fileNameBlock);
                }
                else if (attachmentType == "document")
                {
                    var docChip = new Border
                    {
                        CornerRadius = new CornerRadius(0),
                        Background = GetThemeBrush("SystemControlBackgroundBaseLowBrush", Colors.Black),
                        Padding = new Thickness(10, 8, 10, 8),
                        Width = 240
                    };
                    WindowsFileIconService.SetTextIcon(docChip, Path.GetExtension(file.Name));
                    previewStack.Children.Add(docChip);
                }

                // Show attachment preview for all attachment types
                var dialog = new ContentDialog
                {
                    Title = "附件",
                    Content = previewStack,
                    CloseButtonText = hideText,
                    XamlRoot = window
                };
                await dialog.ShowAsync();
            }
            catch
            {
                // Ignore preview errors silently
            }
        }

        private static async Task DeleteClipboardAttachmentFolderAsync(StorageFolder folder)
        {
            await folder.DeleteAsync(StorageDeleteOption.PermanentDelete);
        }

        /// <summary>
        /// The name is precise to the millisecond. With ReplaceExisting, an existing folder of the
        /// same name would be replaced.
        /// </summary>
        private static async Task<StorageFolder> CreateClipboardAttachmentFolderAsync()
        {
            var localFolder = ApplicationData.Current.LocalFolder;
            string imagesFolderName = $"clipboard_{DateTime.Now:yyyyMMdd_HHmmssfff}";
            return await localFolder.CreateFolderAsync(imagesFolderName, CreationCollisionOption.ReplaceExisting);
        }

        /// <summary>
        /// Replaces any pending attachment with this file and its folder. The previous folder is
        /// not deleted here.
        /// </summary>
        private async Task SetClipboardAttachmentAsync(StorageFile file, StorageFolder folder)
        {
            _pendingClipboardImage = file;
            _pendingClipboardImageFolder = folder;
            _isProcessingClipboardImage = false;
            AttachmentRemoveButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Starts voice input, or finishes it if it is already running. Recognised text is appended
        /// to whatever draft was in the box when recording began. The model picker is disabled and
        /// the box is read-only while recording. An automatic send happens only if the user did not
        /// change the box meanwhile.
        /// </summary>
        private async void VoiceInputButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!VoiceInputService.IsSupported)
                {
                    ShowSpeechInputError("当前设备缺少可用的语音输入组件。");
                    return;
                }

                // 正在识别时再次点击视为“说完了”：立即停止收集，让已识别内容继续交给 AI 处理。
                if (_isVoiceInputActive)
                {
                    await _voiceInputService.StopVoiceInputAsync();
                    return;
                }

                string previousDraft = InputTextBox.Text ?? string.Empty;
                // Locking the box prevents typed text from being interleaved with recognised
                // segments while they are appended.
                ModelSelectButton.IsEnabled = false;
                InputTextBox.IsReadOnly = true;

                // 主界面语音输入直接把最终识别结果放入聊天输入框；自动停止留给统一服务处理，
                // 这样手动点击和系统唤醒借助同一个状态保护，继续对话入口不会误投喂自动内容。
                var draftBuilder = new StringBuilder(previousDraft);
                // The status callback fires on the service's thread, so button changes are
                // marshalled to the dispatcher. ConfigureAwait(true) brings the continuation back
                // to the UI thread, which the control updates below require.
                var completion = await _voiceInputService.StartVoiceInputAsync(
                    (status, action) => _ = Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        SendButton.Content = action == VoiceInputStopAction.Send ? "►" : (status == VoiceInputStatus.RejectEcho ? "语音输入已拦截" : "语音输入");
                    }),
                    result =>
                    {
                        // Blank segments are skipped, so the draft never gains whitespace-only
                        // additions.
                        if (string.IsNullOrWhiteSpace(result))
                        {
                            return;
                        }

                        // The builder keeps growing across segments. For example, a previous draft
                        // "Hi " followed by "there" and then "!" gives the box "Hi there!".
                        draftBuilder.Append(result);
                        string draft = draftBuilder.ToString();
                        _ = Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                        {
                            // Raised around the programmatic text change. A SendMessage call
                            // arriving at that moment re-queues itself until the box holds the
                            // full draft.
                            _isApplyingVoiceInput = true;
                            InputTextBox.Text = draft;
                            InputTextBox.SelectionStart = draft.Length;
                            _isApplyingVoiceInput = false;
                            // Resetting the smoothed width to 0 makes the next width pass start
                            // fresh for the new text length.
                            _voiceInputMaxWidthEma = 0.0;
                            ScheduleVoiceInputMaxWidth();
                        });
                    }).ConfigureAwait(true);

                if (completion.Status == VoiceInputStatus.StartFailed)
                {
                    ShowSpeechInputError(completion.Message ?? "语音输入启动失败。");
                }
                else if (completion.Status == VoiceInputStatus.RejectEcho)
                {
                    ShowSpeechInputError(completion.Message ?? "检测到主机音频回环，已放弃本次语音输入。");
                }

                // 识别过程中用户仍可能继续编辑输入框；只有输入框仍处于语音收尾前的状态时才结束语音模式。
                bool draftChanged = InputTextBox.Text != draftBuilder.ToString();
                ModelSelectButton.IsEnabled = true;
                // The box becomes editable again only when no reply is streaming. Otherwise it
                // stays read-only like the rest of the streaming state.
                InputTextBox.IsReadOnly = _isStreaming;
                SendButton.Content = draftChanged ? "➤" : (_isVoiceInputActive ? "语音输入..." : "➤");
                SendButton.IsEnabled = !_isStreaming;
                // An automatic send requires all three conditions: the draft is unchanged, the
                // service asked to send, and no reply is currently streaming.
                if (!draftChanged && completion.Action == VoiceInputStopAction.Send && !_isStreaming)
                {
                    SendMessage();
                }
            }
            catch (Exception ex)
            {
                // No error dialog is shown after navigation, because the page's controls and root
                // may no longer be valid.
                if (!_isNavigatedAway)
                {
                    ShowSpeechInputError($"语音输入异常：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// Any failure while showing the dialog is swallowed, because reporting an error must not
        /// throw.
        /// </summary>
        private async Task ShowClipboardAttachmentErrorAsync(string message)
        {
            try
            {
                var window = FindWindowXamlRoot();
                string hideText = "隐藏";
                var dialog = new ContentDialog
                {
                    Title = "添加附件",
                    Content = message,
                    CloseButtonText = hideText,
                    XamlRoot = window
                };
                await dialog.ShowAsync();
            }
            catch { }
        }

        /// <summary>
        /// OpenIfExists returns the existing folder, or creates it if it is missing.
        /// </summary>
        private static async Task<StorageFolder> GetClipboardAttachmentFolderAsync(string folderName)
        {
            var localFolder = ApplicationData.Current.LocalFolder;
            return await localFolder.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
        }

        /// <summary>
        /// Saves the clipboard or dropped bitmap as a PNG and makes it the pending attachment. The
        /// bitmap goes into a GUID-named folder with a timestamped folder inside it, so two pastes
        /// in the same millisecond never collide.
        /// </summary>
        private async Task SetClipboardBitmapAttachmentAsync(DataPackageView clipboardContent)
        {
            try
            {
                var imageStream = await clipboardContent.GetBitmapAsync();
                var stream = await imageStream.OpenReadAsync();

                var localFolder = ApplicationData.Current.LocalFolder;
                string clipboardFolderName = $"clipboard_{DateTime.Now:yyyyMMdd_HHmmssfff}";

                var anotherFolder = await localFolder.CreateFolderAsync($"attachment_{Guid.NewGuid()}");
                var folder = await anotherFolder.CreateFolderAsync(clipboardFolderName, CreationCollisionOption.ReplaceExisting);

                var clipboardFile = await folder.CreateFileAsync($"{clipboardFolderName}.png", CreationCollisionOption.ReplaceExisting);

                // Both streams are disposed before the file is handed on, so the data is flushed
                // when the attachment is read.
                using (var destinationStream = await clipboardFile.OpenStreamForWriteAsync())
                using (var sourceStream = stream.AsStream())
                {
                    await sourceStream.CopyToAsync(destinationStream);
                }

                await SetClipboardAttachmentAsync(clipboardFile, folder);
                await ShowAttachmentPreviewAsync(clipboardFile, "image");
            }
            catch (Exception ex)
            {
                await ShowClipboardAttachmentErrorAsync($"添加属性失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Copies the file into a new timestamped folder under local app data and makes it the
        /// pending attachment. Any failure is reported in a dialog and not thrown, so callers
        /// awaiting this never see an exception.
        /// </summary>
        private async Task SetClipboardFileAttachmentAsync(StorageFile sourceFile)
        {
            try
            {
                // Some storage items have an empty FileType, so the extension is taken from the
                // name instead.
                string extension = string.IsNullOrWhiteSpace(sourceFile.FileType)
                    ? Path.GetExtension(sourceFile.Name)
                    : sourceFile.FileType;

                string attachmentType = GetAttachmentTypeFromExtension(extension);

                var folder = await CreateClipboardAttachmentFolderAsync();
                // A nameless source gets a name with millisecond precision, for example
                // "attachment_20240102_030405123.pdf".
                string safeFileName = string.IsNullOrWhiteSpace(sourceFile.Name)
                    ? $"attachment_{DateTime.Now:yyyyMMdd_HHmmssfff}{extension}"
                    : sourceFile.Name;

                // The folder is new, so ReplaceExisting only matters when the same name is written
                // twice into it.
                var destinationFile = await folder.CreateFileAsync(safeFileName, CreationCollisionOption.ReplaceExisting);

                await sourceFile.CopyAndReplaceAsync(destinationFile);

                await SetClipboardAttachmentAsync(destinationFile, folder);
                await ShowAttachmentPreviewAsync(destinationFile, attachmentType);
            }
            catch (Exception ex)
            {
                await ShowClipboardAttachmentErrorAsync($"添加文件失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Sends the current draft plus any pending attachment as one streamed request. The order
        /// matters. Voice input is settled first. Re-entry is blocked by _isSending and by the
        /// attempt guard. The server is checked before any UI changes. Every early return after the
        /// guard resets the attempt state so the next send can start.
        /// </summary>
        private async void SendMessage()
        {
            // Posting itself back to the queue defers the send until the voice text has been
            // written, so the draft read below is complete.
            if (_isApplyingVoiceInput)
            {
                InputTextBox.DispatcherQueue.TryEnqueue(SendMessage);
                return;
            }
            // Always stop voice-input first. During a streaming reply, an idle-timeout stop may hand
            // the recognized text to the edited draft while the current answer is still finishing.
            if (_isVoiceInputActive)
            {
                _voiceInputService.RequestStop();
                // Waiting for the voice completion means the final recognised segment is already
                // in the box before it is read. If a reply started streaming during that wait,
                // this send is dropped.
                await _voiceInputCompletion.ConfigureAwait(true);
                if (_isStreaming)
                {
                    return;
                }
            }

            if (_isSending)
                return;

            if (!TryBeginStreamingAttempt())
                return;

            try
            {
                // Check server connection before sending message
                var apiService = ApiService.Instance;
                var currentServer = apiService.CurrentServer;

                bool serverConnected = false;
                if (currentServer != null)
                {
                    // A failed connection test ends the attempt before any bubble or stream state
                    // is created, and the server UI is refreshed to show the state.
                    serverConnected = await apiService.TestConnectionAsync(currentServer.Url, currentServer.ApiKey);
                }

                if (currentServer == null || !serverConnected)
                {
                    ResetStreamingAttemptState();
                    RefreshCurrentServerUi();
                    return;
                }

                // Show thinking dots immediately so the UI feels responsive (don't wait for chat service updates)
                StartThinkingAnimation();

                _currentMessage = InputTextBox.Text.Trim();
                bool hasPendingAttachment = HasPendingClipboardAttachment;
                if (string.IsNullOrWhiteSpace(_currentMessage) && !hasPendingAttachment)
                {
                    ResetStreamingAttemptState();
                    return;
                }
                // An attachment with no text still sends, using a default prompt: an image prompt
                // for images, and a file-summary prompt that includes the box text otherwise. The
                // panel is hidden but the attachment is kept so it can be attached below.
                if (string.IsNullOrWhiteSpace(_currentMessage) && hasPendingAttachment)
                {
                    _currentMessage = HasPendingImageAttachment
                        ? "请分析这张图片。"
                        : $"请总结这个附件文件：{InputTextBox.Text.Trim()}";
                    HideClipboardAttachmentPanel(clearPendingAttachment: false);
                }
                // The plain text is kept separately. The UI bubble, the queue entry and the
                // version record use it, and only the API message carries the attachment.
                string rawRequestText = _currentMessage;
                _currentMessage = BuildMessageWithPendingAttachment(_currentMessage);
                _lastAutoRefreshUtc = DateTime.UtcNow;

                _isSending = true;
                InputTextBox.IsEnabled = false;
                SendButton.IsEnabled = false;
                ClearInputButton.IsEnabled = false;
                StopVoiceInput();
                _isStreaming = true;
                SetCurrentChatRefreshEnabled(false);
                PetChatterService.Instance.SetStreaming(true);
                ReplyNotificationService.MarkGenerationStarted();
                // The "N" format gives 32 hex digits without hyphens. This id ties the cancel
                // button, the queue entry and the version record to this one stream.
                string streamId = Guid.NewGuid().ToString("N");
                _activeStreamId = streamId;
                if (CommandBridgeService.IsSupported)
                {
                    _ = CommandBridgeService.Instance.NotifyPetStateAsync("thinking");
                }
                // 把用户消息的会话绑定快照入队。发送时《当前聊天》可能已经切换到别的会话，
                // 后台队列在真正发往组件前会再核对一次，避免回答串进错误会话。
                SessionMessageQueueService.Instance.Enqueue(
                    _chatService.GetCurrentChat()?.Id, streamId, rawRequestText);

                // Update button to stop
                SendButton.Content = "⏹";

                // Add user message to UI immediately
                AddUserMessageToUI(rawRequestText);
                // Research progress and tool rows are reset again here after the thinking bubble
                // was created, so every callback below starts from empty state.
                _researchProgress = new ResearchProgressState();
                _researchRenderPending = false;
                _researchProgressCard = null;
                _streamToolRows.Clear();
                SkillService.Instance.BeginRequest(_currentMessage);
                ChatUICallback? chatCallback = null;

                try
                {
                    // Create a simple callback that just updates the UI
                    chatCallback = new ChatUICallback
                    {
                        OnThinkingStarted = () =>
                        {
                            _ = Dispatcher.TryRunAsync(CoreDispatcherPriority.Normal, () => StartThinkingAnimation());
                        },
                        OnTokenReceived = (chatId, token) =>
                        {
                            // Tokens are buffered under the lock, and at most one render is queued
                            // at a time. A burst of tokens therefore triggers one dispatcher
                            // render instead of one per token. The render is expected to clear
                            // _isStreamRenderPending.
                            lock (_streamContentLock)
                            {
                                _currentAiContent.Append(token);
                                if (!_isStreamRenderPending)
                                {
                                    _isStreamRenderPending = true;
                                    _ = Dispatcher.TryRunAsync(CoreDispatcherPriority.Normal, () =>
                                    {
                                        ProcessPendingStreamRender();
                                    });
                                }
                            }
                        },
                        OnReasoningReceived = (chatId, reasoning) =>
                        {
                            // Reasoning text shares the lock and the same pending-render flag as
                            // answer tokens, so either kind of chunk schedules the same single
                            // render.
                            lock (_streamContentLock)
                            {
                                _currentAiReasoning.Append(reasoning);
                                if (!_isStreamRenderPending)
                                {
                                    _isStreamRenderPending = true;
                                    _ = Dispatcher.TryRunAsync(CoreDispatcherPriority.Normal, () =>
                                    {
                                        ProcessPendingStreamRender();
                                    });
                                }
                            }
                        },
                        OnMessageReceived = (chatId, content) =>
                        {
                            // 如果到达的是归档会话（例如重新生成），更新后端存储并跳过 UI 渲染
                            try
                            {
                                // The chat id may be a JSON object that carries "archivedChatId"
                                // for a regenerated archived chat. A plain id fails to parse, the
                                // catch swallows it, and the normal path below runs.
                                if (!string.IsNullOrEmpty(chatId))
                                {
                                    var regenDoc = Newtonsoft.Json.Linq.JObject.Parse(chatId);
                                    if (regenDoc.TryGetValue("archivedChatId", out var archivedChatIdEl))
                                    {
                                        // A present but empty archived id still completes the
                                        // queue and the request, but it writes nothing to the
                                        // archive.
                                        string staleChatId = (string?)archivedChatIdEl ?? "";
                                        if (!string.IsNullOrEmpty(staleChatId))
                                        {
                                            _chatService.UpdateArchivedChatMessage(staleChatId, content);
                                        }
                                        SessionMessageQueueService.Instance.FailLatest("重新生成", "重新生成完成");
                                        SkillService.Instance.FinishRequest(chatId);
                                        return;
                                    }
                                }
                            }
                            catch { }

                            // Completion work touches controls, so it runs on the dispatcher.
                            // After navigation nothing is done, and the queue and skill request
                            // are not completed here.
                            _ = Dispatcher.TryRunAsync(CoreDispatcherPriority.Normal, () =>
                            {
                                try
                                {
                                    if (!_isNavigatedAway)
                                    {
                                        RemoveStreamActivityPanel();
                                        ReplyNotificationService.NotifyReplyCompletedIfNeeded();
                                        SessionMessageQueueService.Instance.CompleteLatest();
                                        SkillService.Instance.FinishRequest(chatId);
                                        PetChatterService.Instance.SetStreaming(false);
                                        if (CommandBridgeService.IsSupported)
                                        {
                                            // 宠物监工：根据本轮关注的路径匹配签名动作。已授权目录内
                                            // 不需要逐文件确认的 read 工具不会被列入；若旧组件快照
                                            // 缺少路径，则归入对话类。
                                            var work = SkillService.Instance.GetCurrentWorkSummary();
                                            _ = CommandBridgeService.Instance.NotifyPetStateAsync(
                                                WindowsPetActionMapper.MapCompletedWork(work.UsingTools, work.FilePaths));
                                            // Read before ClearStreamState below empties the
                                            // buffer. The "done" line is spoken only when the
                                            // reply had visible text.
                                            if (!string.IsNullOrWhiteSpace(_currentAiContent.ToString()))
                                            {
                                                PetChatterService.Instance.SpeakOnEvent("done");
                                            }
                                        }
                                        // The streaming bubble is kept (false) and the chat is
                                        // reloaded from the service, so the saved reply replaces
                                        // the live one. The reload is skipped while refreshing the
                                        // current chat is not allowed.
                                        ClearStreamState(false);
                                        Chat? refreshedChat = _chatService.GetCurrentChat();
                                        if (refreshedChat != null && CanRefreshCurrentChatInUi())
                                            LoadChat(refreshedChat);
                                    }
                                }
                                catch { }
                            });
                        },
                        OnTitleUpdated = (chatId, title) =>
                        {
                            _ = Dispatcher.TryRunAsync(CoreDispatcherPriority.Normal, () =>
                            {
                                try
                                {
                                    if (!_isNavigatedAway)
                                    {
                                        if (!string.IsNullOrEmpty(chatId))
                                        {
                                            _chatService.UpdateChatTitle(chatId, title);
                                        }
                                        // The view reloads only when the renamed chat is the one
                                        // on screen. The title is stored first in either case.
                                        if (_chatService.GetCurrentChat()?.Id == chatId)
                                        {
                                            LoadChat(_chatService.GetCurrentChat());
                                        }
                                    }
                                }
                                catch { }
                            });
                        },
                        OnVersionCreated = (versionChatId, newMessages, userMessage, assistantText) =>
                        {
                            try
                            {
                                // 前台直接生成、后台队列发送、分享接收来源这里同样登记一次性会话去向。
                                _ = _chatService.AddChatVersion(
                                    _chatService.GetCurrentChat()?.Id, streamId, versionChatId, newMessages,
                                    userMessage, assistantText, rawRequestText);
                            }
                            catch { }
                            return true;
                        },
                        OnQueueProcessed = (userMessage, assistantText) =>
                        {
                            _ = Dispatcher.TryRunAsync(CoreDispatcherPriority.Normal, () =>
                            {
                                try
                                {
                                    AddChatMessage(ChatMessageRole.User, userMessage, false, null, false, false, "queue");
                                    AddChatMessage(ChatMessageRole.Assistant, assistantText ?? string.Empty, false, null, true);
                                    // The scroll waits 100 ms so layout can include the two added
                                    // bubbles before it scrolls to the end.
                                    _ = Task.Delay(100).ContinueWith(_ =>
                                        Dispatcher.TryRunAsync(CoreDispatcherPriority.Normal, () => ScrollToBottom()), TaskScheduler.Default);
                                }
                                catch { }
                            });
                        },
                        OnCompressionStatus = (success, summaryPreview) =>
                        {
                            _ = Dispatcher.TryRunAsync(CoreDispatcherPriority.Normal, () =>
                            {
                                try
                                {
                                    ApplyCompressionStatus(success, summaryPreview);
                                    SetCompressionCardState(true);
                                    // The compression card is forced on for 3 seconds to show the
                                    // result, then returns to the state of the compression
                                    // setting.
                                    _ = Task.Delay(3000).ContinueWith(_ =>
                                        Dispatcher.TryRunAsync(CoreDispatcherPriority.Normal, () =>
                                            SetCompressionCardState(_chatService.IsContextCompressionEnabled())), TaskScheduler.Default);
                                }
                                catch { }
                            });
                        },
                        OnLastUserMessageExcluded = (excluded) =>
                        {
                            _ = Dispatcher.TryRunAsync(CoreDispatcherPriority.Normal, () =>
                            {
                                try
                                {
                                    SetCompressionCardState(true);
                                    // The notice and the 3-second revert apply only when the
                                    // message was excluded. Otherwise the card simply stays on.
                                    if (excluded)
                                    {
                                        SetCompressionActionNotice("此消息为最新消息，不压缩。");
                                        _ = Task.Delay(3000).ContinueWith(_ =>
                                            Dispatcher.TryRunAsync(CoreDispatcherPriority.Normal, () =>
                                                SetCompressionCardState(_chatService.IsContextCompressionEnabled())), TaskScheduler.Default);
                                    }
                                }
                                catch { }
                            });
                        },
                        OnShouldStop = () => _exitRequested,
                        OnResearchAgentsDiscovered = (agents) =>
                        {
                            if (!_isNavigatedAway)
                            {
                                lock (_streamContentLock)
                                {
                                    foreach (var (name, role, task) in agents)
                                    {
                                        // The counter goes up before the id is built, which keeps
                                        // ids unique when one name appears twice. For example, a
                                        // second "writer" becomes "agent_writer_2".
                                        _researchProgress.DelegatedSubagentCount++;
                                        var item = new ResearchProgressItem
                                        {
                                            Id = "agent_" + name + "_" + _researchProgress.DelegatedSubagentCount,
                                            Title = !string.IsNullOrWhiteSpace(role) ? role : name,
                                            Subtitle = !string.IsNullOrWhiteSpace(task) ? task : "正在子 Agent 中工作。",
                                            Role = ResearchActivityRole.DelegatedSubagent,
                                            Status = ResearchEvidenceStatus.Working
                                        };
                                        if (!_researchProgress.Sources.Any(s => s.Id == item.Id))
                                        {
                                            _researchProgress.Sources.Add(item);
                                        }
                                        // A tool row is added even when the source id already
                                        // existed, so the two lists grow together.
                                        _streamToolRows.Add(new ResearchToolProgressItem
                                        {
                                            Id = item.Id,
                                            Name = name,
                                            Label = item.Title,
                                            Kind = "子 Agent",
                                            SourceItemId = item.Id,
                                            Status = StreamToolStatus.Running
                                        });
                                    }
                                    _researchRenderPending = true;
                                }
                            }
                        },
                        OnResearchSubagentCompleted = (name, completed, failed) =>
                        {
                            if (!_isNavigatedAway)
                            {
                                lock (_streamContentLock)
                                {
                                    _researchProgress.CompletedSubagentCount += completed;
                                    // The first `completed` sub-agent rows still running are
                                    // marked done, each with the source its SourceItemId names;
                                    // other sources and rows are left as they are.
                                    foreach (var row in _streamToolRows.Where(r => r.Kind == "子 Agent" && r.Status == StreamToolStatus.Running).Take(completed).ToList())
                                    {
                                        var source = _researchProgress.Sources.FirstOrDefault(s => s.Id == row.SourceItemId);
                                        if (source != null) source.Status = ResearchEvidenceStatus.Verified;
                                        row.Status = StreamToolStatus.Succeeded;
                                    }
                                    for (int i = 0; i < failed; i++)
                                    {
                                        // Each failure adds a source and a row. The source id uses
                                        // the count before the add, while the row's SourceItemId
                                        // uses the count after the add minus one, so the two point
                                        // to each other. For example, with 3 sources the source
                                        // becomes "failure_3", the row becomes "agent_failure_4"
                                        // and its SourceItemId is "failure_3".
                                        _researchProgress.Sources.Add(new ResearchProgressItem
                                        {
                                            Id = "failure_" + _researchProgress.Sources.Count,
                                            Title = "子任务失败",
                                            Subtitle = name ?? "本地 Python Agent",
                                            Role = ResearchActivityRole.RuntimeTool,
                                            Status = ResearchEvidenceStatus.NeedsCheck
                                        });
                                        _streamToolRows.Add(new ResearchToolProgressItem
                                        {
                                            Id = "agent_failure_" + _researchProgress.Sources.Count,
                                            Name = name ?? "子 Agent",
                                            Label = "子任务失败",
                                            Kind = "有限重试",
                                            SourceItemId = "failure_" + (_researchProgress.Sources.Count - 1),
                                            Status = StreamToolStatus.Failed
                                        });
                                    }
                                    _researchRenderPending = true;
                                }
                            }
                        },
                        OnResearchStatusUpdated = (status, tool, keyword) =>
                        {
                            if (!_isNavigatedAway)
                            {
                                lock (_streamContentLock)
                                {
                                    _researchProgress.LastStatusText = status ?? string.Empty;
                                    _researchProgress.CurrentTool = tool ?? string.Empty;
                                    _researchProgress.CurrentKeyword = keyword ?? string.Empty;
                                    _researchRenderPending = true;
                                }
                            }
                        },
                        OnResearchReadPage = (page) =>
                        {
                            if (!_isNavigatedAway && page != null)
                            {
                                lock (_streamContentLock)
                                {
                                    // Pages are keyed by URL. Without a URL the key is the title's
                                    // hash. string.GetHashCode is randomised per process on .NET
                                    // Core, so such ids are stable only within one run.
                                    string id = string.IsNullOrWhiteSpace(page.Url) ? "page:" + (page.Title ?? string.Empty).GetHashCode() : "page:" + page.Url;
                                    var existing = _researchProgress.Sources.FirstOrDefault(i => i.Id == id);
                                    if (existing == null)
                                    {
                                        _researchProgress.Sources.Add(new ResearchProgressItem
                                        {
                                            Id = id,
                                            Title = page.Title ?? "源文档",
                                            Subtitle = page.Url ?? page.Preview ?? "精读页面",
                                            Role = ResearchActivityRole.RuntimeTool,
                                            Status = ResearchEvidenceStatus.Verified,
                                            ToolName = page.Tool ?? string.Empty,
                                            Keyword = page.Keyword ?? string.Empty
                                        });
                                    }
                                    else
                                    {
                                        // A repeated page keeps its earlier tool and keyword when
                                        // the new event gives null, and is always marked Verified.
                                        existing.ToolName = page.Tool ?? existing.ToolName;
                                        existing.Keyword = page.Keyword ?? existing.Keyword;
                                        existing.Status = ResearchEvidenceStatus.Verified;
                                    }
                                    _researchRenderPending = true;
                                }
                            }
                        },
                        OnResearchSourceUsed = (title, url, tool, keyword) =>
                        {
                            if (!_isNavigatedAway)
                            {
                                lock (_streamContentLock)
                                {
                                    // Keyed by URL, otherwise by the hash of the title or the
                                    // tool. A repeat only fills in tool and keyword and leaves the
                                    // status unchanged.
                                    string id = !string.IsNullOrWhiteSpace(url) ? "source:" + url : "source:" + (title ?? tool ?? string.Empty).GetHashCode();
                                    var existing = _researchProgress.Sources.FirstOrDefault(i => i.Id == id);
                                    if (existing == null)
                                    {
                                        _researchProgress.Sources.Add(new ResearchProgressItem
                                        {
                                            Id = id,
                                            Title = title ?? "研究来源",
                                            Subtitle = url ?? tool ?? string.Empty,
                                            Role = ResearchActivityRole.RuntimeTool,
                                            Status = ResearchEvidenceStatus.Verified,
                                            ToolName = tool ?? string.Empty,
                                            Keyword = keyword ?? string.Empty
                                        });
                                    }
                                    else
                                    {
                                        existing.ToolName = tool ?? existing.ToolName;
                                        existing.Keyword = keyword ?? existing.Keyword;
                                    }
                                    _researchRenderPending = true;
                                }
                            }
                        },
                        OnResearchActivity = (activity) =>
                        {
                            if (!_isNavigatedAway && activity != null)
                            {
                                lock (_streamContentLock)
                                {
                                    // Placeholders are removed before the id lookup, so the index
                                    // found afterwards refers to the trimmed list.
                                    RemoveSupersededResearchPlaceholders(activity);
                                    // An activity with a blank id never matches, so each such
                                    // event adds a new entry.
                                    int existingIndex = string.IsNullOrWhiteSpace(activity.Id)
                                        ? -1
                                        : _researchProgress.Sources.FindIndex(i => i.Id == activity.Id);
                                    if (existingIndex < 0)
                                    {
                                        _researchProgress.Sources.Add(activity);
                                    }
                                    else
                                    {
                                        // 同 ID 事件代表后台工具的状态更新。保留已积累的来源可见性，同时刷新状态、角色和摘要。
                                        var existing = _researchProgress.Sources[existingIndex];
                                        existing.Title = activity.Title;
                                        existing.Subtitle = activity.Subtitle;
                                        existing.Status = activity.Status;
                                        existing.Role = activity.Role;
                                        existing.Stage = activity.Stage;
                                        existing.ToolName = activity.ToolName;
                                        existing.Keyword = activity.Keyword;
                                        existing.DurationMs = activity.DurationMs;
                                        existing.ItemCount = activity.ItemCount;
                                        existing.ErrorCode = activity.ErrorCode;
                                        existing.Transparency = activity.Transparency;
                                        // Null preview items become an empty list, so renderers
                                        // can enumerate the list without a null check.
                                        existing.PreviewItems = activity.PreviewItems ?? new List<ResearchKeyValueItem>();
                                    }
                                    ApplyResearchActivityToToolRows(activity);
                                    _researchRenderPending = true;
                                }
                            }
                        }
                    };
                    chatCallback.OnApiRequestSent = (summary, messages, attempt) =>
                    {
                        if (!_isNavigatedAway)
                        {
                            lock (_streamContentLock)
                            {
                                // Math.Max keeps the highest attempt number seen, even if
                                // callbacks arrive out of order.
                                _researchProgress.ApiAttemptCount = Math.Max(_researchProgress.ApiAttemptCount, attempt);
                                // 每轮请求发送前重置本轮的“模型正在接收”指标，第一个片段到达后再更新耗时。
                                _researchProgress.RoundReceiveStartedUtc = DateTime.UtcNow;
                                _researchProgress.RoundFirstChunkMs = 0;
                                // Only added when the first entry is not already the request
                                // record. It goes in at index 1, or at 0 when the list is empty,
                                // which keeps index 0 for the newest status item.
                                if (_researchProgress.Sources.Count == 0 || _researchProgress.Sources[0].Title != "发送请求.json")
                                {
                                    _researchProgress.Sources.Insert(
                                        Math.Min(1, _researchProgress.Sources.Count),
                                        new ResearchProgressItem
                                        {
                                            Id = "api_request_inspector",
                                            Title = "发送请求.json",
                                            Subtitle = (summary ?? string.Empty) + "\n" + Newtonsoft.Json.JsonConvert.SerializeObject(messages),
                                            Role = ResearchActivityRole.RuntimeTool,
                                            Status = ResearchEvidenceStatus.Recorded
                                        });
                                }
                                _researchRenderPending = true;
                            }
                        }
                    };
                    chatCallback.OnApiRequestFailed = (reason, attempt, detail) =>
                    {
                        if (!_isNavigatedAway)
                        {
                            lock (_streamContentLock)
                            {
                                _researchProgress.ApiAttemptCount = Math.Max(_researchProgress.ApiAttemptCount, attempt);
                                _researchProgress.LastApiFailureReason = reason ?? string.Empty;
                                // Failures go to the top so the latest retry reason is seen first.
                                // The id includes the attempt, for example "api_failure_2".
                                _researchProgress.Sources.Insert(0, new ResearchProgressItem
                                {
                                    Id = "api_failure_" + attempt,
                                    Title = "连接重试",
                                    Subtitle = reason ?? "模型请求失败",
                                    Role = ResearchActivityRole.RuntimeTool,
                                    Status = ResearchEvidenceStatus.NeedsCheck
                                });
                                _researchRenderPending = true;
                            }
                        }
                    };
                    chatCallback.OnApiResponseChunk = (attempt, hasReasoning) =>
                    {
                        if (!_isNavigatedAway)
                        {
                            lock (_streamContentLock)
                            {
                                // 记录本轮到第一个流式片段的耗时：网络/模型"卡顿"与"回复卡顿"
                                // 的差别，从这两个时间戳直接能看出来。
                                if (_researchProgress.RoundReceiveStartedUtc != DateTime.MinValue
                                    && _researchProgress.RoundFirstChunkMs == 0)
                                {
                                    _researchProgress.RoundFirstChunkMs = (DateTime.UtcNow - _researchProgress.RoundReceiveStartedUtc).TotalMilliseconds;
                                }
                                _researchProgress.Sources.Insert(0, new ResearchProgressItem
                                {
                                    Id = "api_chunk_" + Math.Max(attempt, 1) + "_" + _researchProgress.Chunks.Count,
                                    Title = hasReasoning ? "已接收思考内容" : "已接收回复内容",
                                    Subtitle = $"模型正在输出后续内容（首包 {Math.Round(_researchProgress.RoundFirstChunkMs, 1)} 毫秒）。",
                                    Role = ResearchActivityRole.RuntimeTool,
                                    Status = ResearchEvidenceStatus.Verified
                                });
                                _researchRenderPending = true;
                            }
                        }
                    };
                    chatCallback.OnApiResponseComplete = (result, attempt, reasoning, answer) =>
                    {
                        if (!_isNavigatedAway && result != null)
                        {
                            lock (_streamContentLock)
                            {
                                _researchProgress.ApiAttemptCount = Math.Max(_researchProgress.ApiAttemptCount, attempt);
                                if (result.Success)
                                {
                                    // An entry is added only when the answer text is non-blank, so
                                    // an empty success leaves no "reply formed" record.
                                    if (!string.IsNullOrWhiteSpace(_currentAiContent.ToString()))
                                    {
                                        // 最终回答已经在页面流文本中可见；这里仅保留可审计的响应事件，
                                        // 不复制一份完整回答，避免“响应内容.json”与聊天气泡表达相同内容。
                                        _researchProgress.Sources.Insert(0, new ResearchProgressItem
                                        {
                                            Id = "api_answer_visible",
                                            Title = "已形成回复",
                                            Subtitle = "最终回复正在当前会话中显示。",
                                            Role = ResearchActivityRole.RuntimeTool,
                                            Status = ResearchEvidenceStatus.Recorded
                                        });
                                    }
                                    // reasoning / answer 仅用于响应合同验证，不在页面上单独展示；
                                    // 会话气泡仍显示 ChatService 已经解析好的可视化思考和最终回复。
                                }
                                else
                                {
                                    // A cancel with the balance-refresh reason is shown as queued
                                    // rather than failed. Both the error code and an exact ordinal
                                    // match of the message are required.
                                    bool apiUsageCancellation = result.ErrorCode == ProtocolCallErrorCode.Canceled
                                        && string.Equals(result.ErrorMessage, AnalysisCancelReason.ApiUsageRefresh, StringComparison.Ordinal);
                                    _researchProgress.Sources.Insert(0, new ResearchProgressItem
                                    {
                                        Id = apiUsageCancellation ? "api_usage_refresh" : "api_failure_complete",
                                        Title = apiUsageCancellation ? "后台用量刷新" : "服务请求失败",
                                        Subtitle = apiUsageCancellation
                                            ? "为即时读取 API 余额接口，已中断当前可见回复，并在排队后自动重试。"
                                            : ProtocolCallErrorResolver.BuildFriendlyFailureMessage(result.ErrorCode, result.ErrorMessage),
                                        Role = ResearchActivityRole.RuntimeTool,
                                        Status = apiUsageCancellation ? ResearchEvidenceStatus.Queued : ResearchEvidenceStatus.NeedsCheck
                                    });
                                }
                                _researchRenderPending = true;
                            }
                        }
                    };
                    // 组装本回合可用工具。当前规则完全由用户显式配置决定：
                    //   - 联网搜索：布尔开关（标准 Function Calling，OpenAI/OpenRouter 协议必需）
                    //   - 本机代码 Agent：AgentPack 内置工具（JSON 协议提示词）
                    //   - 画图 / python_coding_agent：用户添加 AgentPack 后开启
                    //   - 其他公开 Agent 商店扩展：只能由用户在《代理能力包》中添加
                    // 一旦添加新的公开 Agent，并且它在列表中开启，对应工具就会自动加入提示词。
                    var agentToolRegistry = new List<EVNOVIO.Services.AgentTool>();
                    // The code-check tools are added only for code-related messages, only when the
                    // pack is present, and only when the tool is enabled.
                    bool localTaskInvolvesCode = IsCodeRelatedTask(_currentMessage);
                    bool agentPackAvailable = false;
                    if (CodeRuntimeEnvironmentService.IsDesktopRuntimeSupported)
                    {
                        agentPackAvailable = EVNOVIO.Services.AgentTools.AgentPackToolRegistry.IsPackAvailable();
                        if (agentPackAvailable && localTaskInvolvesCode && ToolConfig.IsNativeTool("codeCheck"))
                        {
                            agentToolRegistry.AddRange(EVNOVIO.Services.AgentTools.LocalCodeRegionAnalyzer.CreateTools());
                        }
                        if (agentPackAvailable && ToolConfig.IsNativeTool("photoshop"))
                        {
                            agentToolRegistry.AddRange(EVNOVIO.Services.AgentTools.PhotoshopTool.CreateTools());
                        }
                        // Agent 能力包中的同机编排必须保持为企业内部专属能力，不能只靠提示词拒绝。
                        if (agentPackAvailable && OrganizationRestrictionService.IsOrganizationConfigured && ToolConfig.IsNativeTool("agentOrchestrator"))
                        {
                            agentToolRegistry.AddRange(EVNOVIO.Services.AgentTools.AgentOrchestratorTool.CreateTools());
                        }
                    }
                    // Distributed agents also depend on agentPackAvailable. That value stays false
                    // when the desktop runtime is unsupported, so they are skipped there as well.
                    if (agentPackAvailable && DistributedAgentService.TryGetEnabledEntries(out var distributedAgentEntries))
                    {
                        agentToolRegistry.AddRange(DistributedAgentService.CreateTools(distributedAgentEntries));
                    }
                    // Built once the callback exists, so a failure to attach reaches the catch
                    // below through it and ends the stream.
                    var apiMessage = BuildApiMessageWithAttachment(_currentMessage);
                    await _chatService.SendMessageStreamAsync(apiMessage, streamId, chatCallback, agentToolRegistry);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    chatCallback?.OnMessageReceived?.Invoke(
                        string.Empty,
                        ProtocolCallErrorResolver.BuildFriendlyFailureMessage(ProtocolCallErrorCode.Unknown, exception.Message));
                }
                catch (OperationCanceledException)
                {
                    // A cancellation goes through the same path with a Timeout message.
                    chatCallback?.OnMessageReceived?.Invoke(
                        string.Empty,
                        ProtocolCallErrorResolver.BuildFriendlyFailureMessage(ProtocolCallErrorCode.Timeout, "请求超时或已取消"));
                }
            }
            finally
            {
                // Posted to the dispatcher queue so it runs on the UI thread after this method has
                // finished. The buttons depend on _isStreaming, so controls stay locked while a
                // reply is still arriving. Compression and clear-input are always re-enabled.
                _ = _dispatcherQueue.TryEnqueue(() =>
                {
                    _isSending = false;
                    SendButton.IsEnabled = !_isStreaming;
                    ModelSelectButton.IsEnabled = !_isStreaming;
                    ServerSelectButton.IsEnabled = !_isStreaming;
                    CompressionButton.IsEnabled = true;
                    ClearInputButton.IsEnabled = true;
                    InputTextBox.IsReadOnly = _isStreaming;
                });
            }
        }

        private async void ClipboardAttachmentButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isSending || _isStreaming)
            {
                return;
            }

            // A cancelled picker returns null and nothing is attached.
            StorageFile? pickedFile = await PickFileAttachmentAsync();
            if (pickedFile != null)
            {
                await SetClipboardFileAttachmentAsync(pickedFile);
            }
        }

        private async void InputTextBox_Paste(object sender, Windows.UI.Xaml.Controls.TextControlPasteEventArgs e)
        {
            if (_isSending || _isStreaming)
            {
                return;
            }

            // 使用异步 API 重新获取剪贴板，避免 WinRT 事件参数方法在异步分支中无法访问
            try
            {
                // The bitmap check comes first, so a clipboard holding both a screenshot and files
                // attaches the image. Plain text is not handled and pastes normally.
                var clipboardContent = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();

                // 1) 截图：优先使用位图快速通道
                if (clipboardContent.Contains(StandardDataFormats.Bitmap))
                {
                    await SetClipboardBitmapAttachmentAsync(clipboardContent);
                    e.Handled = true;
                    return;
                }

                // 2) 文件：支持图片和文档附件
                if (clipboardContent.Contains(StandardDataFormats.StorageItems))
                {
                    var items = await clipboardContent.GetStorageItemsAsync();
                    // As with drops, only the first item is used when it is a file.
                    if (items.Count > 0 && items[0] is StorageFile file)
                    {
                        await SetClipboardFileAttachmentAsync(file);
                        e.Handled = true;
                    }
                }
            }
            catch
            {
                // 剪贴板读取失败，保持默认行为
            }
        }

        private async void InputTextBox_Drop(object sender, Windows.UI.Xaml.DragEventArgs e)
        {
            if (_isSending || _isStreaming)
            {
                return;
            }

            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                var items = await e.DataView.GetStorageItemsAsync();
                // Only the first dropped item is used, and only if it is a file. Folders or
                // anything else leave the drop unhandled.
                if (items.Count > 0 && items[0] is StorageFile file)
                {
                    await SetClipboardFileAttachmentAsync(file);
                    // 拖放文件仍需通知 XAML 拖放框架已消费，避免回落为同步文件路径。
                    e.Handled = true;
                    return;
                }
            }
            else if (e.DataView.Contains(StandardDataFormats.Bitmap))
            {
                await SetClipboardBitmapAttachmentAsync(e.DataView);
                e.Handled = true;
            }
        }

        private async void ToolPermissionFullCommandButton_Click(object sender, RoutedEventArgs e)
        {
            string detail = _toolPermissionFullDetail ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(detail))
            {
                await ShowReadableContentDialogAsync("工具参数原文", detail);
            }
        }
    }
}
