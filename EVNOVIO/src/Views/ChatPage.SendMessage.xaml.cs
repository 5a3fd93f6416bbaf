/*
 * Sends the composer text, with an optional attachment, either as a new user message or as an edit
 * of an earlier one, and then starts streaming the reply through StartMessageStreamAsync. The edit
 * path rewrites the chosen message in place, drops everything after it and works out which server
 * message and reply ids the regeneration should replace. The new-message path appends the message,
 * uploads any pending file and creates a local or cloud session if none exists yet. Page fields
 * such as _isSending, _sessionId, _pendingAttachment and the regeneration ids carry state between
 * these steps. A success flag set just before streaming decides whether the finally block rolls
 * the appended message back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using ZXing;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        /// <summary>
        /// This is async void, so the catch block below is what keeps an exception from escaping
        /// the UI event handler.
        /// </summary>
        private async void SendMessageAsync()
        {
            // Any busy flag blocks a second send, so a click during streaming, context compression
            // or an attachment import does nothing at all.
            if (_isStreaming || _isSending || _isCompressingContext || _importingAttachment)
            {
                return;
            }

            // Trimmed text that is empty or whitespace is only sendable when an attachment is
            // pending.
            var message = InputTextBox.Text.Trim();
            if (string.IsNullOrEmpty(message) && _pendingAttachment == null)
            {
                return;
            }

            // messageAdded stays null on the edit path, so the rollback in finally only ever
            // removes a freshly appended message, never an edited one.
            ChatMessage? messageAdded = null;
            string? failedMessageText = message;
            // Set to true just before StartMessageStreamAsync, so once streaming begins, a later
            // failure no longer removes the user message.
            var currentSendCompletedSuccessfully = false;

            try
            {
                // Setting the flag inside try means finally always clears it, even on the early
                // returns below.
                _isSending = true;
                // The box is cleared at once, so each early-return path below puts the text back
                // itself.
                InputTextBox.Text = string.Empty;
                // _editingMessageIndex of -1, or any index outside the list, means this is treated
                // as a new message.
                var editingExistingMessage = _editingMessageIndex >= 0 && _editingMessageIndex < _messages.Count;
                // Returns before any message state changes, so nothing needs to be rolled back.
                if (editingExistingMessage && _pendingAttachment != null)
                {
                    InputTextBox.Text = message;
                    var notice = new ContentDialog
                    {
                        Title = "重新编辑不支持附件",
                        Content = "重新编辑消息时暂不支持更换或新增附件，请先移除附件后重试。",
                        CloseButtonText = "确定"
                    };
                    await notice.ShowAsync();
                    return;
                }

                if (editingExistingMessage)
                {
                    var editedMessage = _messages[_editingMessageIndex];
                    var originalEditedContent = editedMessage.Content ?? string.Empty;
                    var originalUserMessageId = editedMessage.Id;
                    string? originalReplyMessageId = null;
                    // Only the message directly after the edited one counts as its reply, and only
                    // if its role is "assistant", compared case-insensitively.
                    if (_editingMessageIndex + 1 < _messages.Count
                        && string.Equals(_messages[_editingMessageIndex + 1].Role, "assistant", StringComparison.OrdinalIgnoreCase))
                    {
                        originalReplyMessageId = _messages[_editingMessageIndex + 1].Id;
                    }

                    editedMessage.Content = message;
                    // Removes every message after the edited one. With 6 messages and index 2, the
                    // count is 6 - 2 - 1 = 3, so entries 3, 4 and 5 go.
                    _messages.RemoveRange(_editingMessageIndex + 1, _messages.Count - _editingMessageIndex - 1);
                    _editingMessageIndex = -1;
                    DisplaySessionMessages(_messages);
                    InputTextBox.IsEnabled = false;
                    SendButton.IsEnabled = false;
                    StartThinkingAnimation();
                    if (_thinkingStatusText != null) _thinkingStatusText.Text = "正在发送...";

                    // Yields so the cleared composer and the thinking state render before the id
                    // lookup does network work.
                    await Task.Yield();

                    // A server lookup by the original text runs only when an id is missing, and
                    // only for cloud sessions, not local custom, temporary or custom-model chats.
                    if (string.IsNullOrEmpty(originalUserMessageId)
                        || string.IsNullOrEmpty(originalReplyMessageId))
                    {
                        if (!string.IsNullOrEmpty(_sessionId)
                            && !_isCustomLocalChat
                            && !_isTemporaryChat
                            && !CustomApiConfig.IsCustomModelId(_selectedModel))
                        {
                            var (resolvedUserMessageId, resolvedReplyMessageId) =
                                await FindUserMessageIdsAsync(_sessionId, originalEditedContent);
                            // Resolved ids only fill the gaps. An id already known from the local
                            // message is kept.
                            if (string.IsNullOrEmpty(originalUserMessageId))
                            {
                                originalUserMessageId = resolvedUserMessageId;
                            }
                            if (string.IsNullOrEmpty(originalReplyMessageId))
                            {
                                originalReplyMessageId = resolvedReplyMessageId;
                            }
                        }
                    }

                    // These fields tell the streaming step which server message and reply the
                    // regenerated answer replaces. The id of the previous new assistant message is
                    // cleared.
                    _regenerationPendingMessageId = originalUserMessageId;
                    _regenerationPendingReplyId = originalReplyMessageId;
                    _newAssistantMessageId = null;

                    // Publish the truncated branch before streaming.
                    await SaveCurrentMessagesAsync();
                }

                // The request context records the local send time and whether the command bridge
                // is available.
                var userMessage = new ChatMessage
                {
                    Role = "user",
                    Content = message,
                    RequestContext = PromptPolicy.UserContext(DateTimeOffset.Now, CommandBridgeService.IsSupported)
                };

                // Computed once and reused below for the attachment check, session creation and
                // the edit sync.
                var isEarlyCustomModel = CustomApiConfig.IsCustomModelId(_selectedModel);
                // Runs before the message is appended, so rejecting the attachment here leaves
                // _messages untouched.
                if (!editingExistingMessage && isEarlyCustomModel && _pendingAttachment != null)
                {
                    InputTextBox.Text = message;
                    var notice = new ContentDialog
                    {
                        Title = "自定义 API 不支持附件",
                        Content = "当前自定义 API 仅支持文本对话。请移除附件后重试。",
                        CloseButtonText = "确定"
                    };
                    await notice.ShowAsync();
                    return;
                }

                // Add pending attachment to message
                if (!editingExistingMessage && _pendingAttachment != null)
                {
                    // The attachment is linked before upload so it shows in the UI at once. After
                    // a successful upload the same object is relinked with its server file id.
                    userMessage.Attachments = new List<ChatAttachment> { _pendingAttachment };
                }

                if (!editingExistingMessage)
                {
                    messageAdded = userMessage;
                    _messages.Add(userMessage);
                    // Trimming can drop older entries, which is why ShouldRefreshMessageDisplay
                    // may call for a full redraw instead of appending one bubble.
                    TrimMessagesForMobile();

                    if (ShouldRefreshMessageDisplay())
                    {
                        DisplaySessionMessages(_messages);
                    }
                    else
                    {
                        AddUserMessageToUI(userMessage);
                    }

                    InputTextBox.IsEnabled = false;
                    SendButton.IsEnabled = false;
                    SetCurrentChatRefreshEnabled(false);
                    StartThinkingAnimation();
                    if (_thinkingStatusText != null) _thinkingStatusText.Text = "正在发送...";

                    // Update top bar title immediately with first message preview
                    if (string.IsNullOrEmpty(_sessionId))
                    {
                        if (Window.Current.Content is Frame rootFrame && rootFrame.Content is MainPage mainPage)
                        {
                            // The preview keeps the first 20 characters plus "...": a 25-character
                            // message shows 20 characters and "...", while a 20-character one is
                            // shown whole.
                            var previewTitle = message.Length > 20 ? message.Substring(0, 20) + "..." : message;
                            mainPage.SetTopBarTitle(previewTitle, _sessionKind);
                        }
                    }

                    // Let the composer clear and show the thinking state before starting
                    // any model-specific session creation or upload work.
                    await Task.Yield();
                }

                // Upload pending attachment before sending.
                if (!editingExistingMessage && _pendingAttachment != null && _pendingFile != null)
                {
                    // A local copy, so the code below keeps working with this attachment object
                    // after the upload awaits.
                    var pendingAttachment = _pendingAttachment;

                    AttachmentUploadProgress.IsActive = true;
                    AttachmentUploadProgress.Visibility = Visibility.Visible;
                    UploadResult uploadResult;
                    // The finally hides the progress ring even if the upload throws.
                    try
                    {
                        uploadResult = await ChatService.Instance.UploadFileAsync(_pendingFile);
                    }
                    finally
                    {
                        AttachmentUploadProgress.IsActive = false;
                        AttachmentUploadProgress.Visibility = Visibility.Collapsed;
                    }

                    // On failure the text is restored and the method returns. Because the success
                    // flag is still false, finally removes the appended message.
                    if (!uploadResult.Success)
                    {
                        InputTextBox.Text = message;
                        var errDialog = new ContentDialog
                        {
                            Title = "文件上传失败",
                            Content = "文件无法上传。请确认网络正常且文件不超过 20 MB 后重试。",
                            CloseButtonText = "确定"
                        };
                        await errDialog.ShowAsync();
                        return;
                    }

                    // The server's filename becomes the attachment's FileId, and the server path
                    // is recorded beside it.
                    pendingAttachment.FileId = uploadResult.Filename;
                    pendingAttachment.FilePath = uploadResult.FilePath;
                    userMessage.Attachments = new List<ChatAttachment> { pendingAttachment };

                    // Redraws so the message shows the uploaded attachment, then restarts the
                    // thinking state for the send.
                    ClearStreamState();
                    DisplaySessionMessages(_messages);
                    StartThinkingAnimation();
                    if (_thinkingStatusText != null) _thinkingStatusText.Text = "正在发送...";
                }

                // Create session if new
                if (string.IsNullOrEmpty(_sessionId))
                {
                    // The session title uses the same 20-character truncation as the top bar
                    // preview. A message with only an attachment gives an empty title.
                    var customTitle = message.Length > 20 ? message.Substring(0, 20) + "..." : message;
                    // Custom models with local saving get a local session. Non-temporary standard
                    // models get a cloud session. Temporary chats, and custom models without local
                    // saving, keep an empty _sessionId and nothing is stored.
                    if (isEarlyCustomModel && ServerConfig.GetCustomApiLocalChatSavingEnabled())
                    {
                        var localSession = await CustomLocalChatService.Instance.CreateSessionAsync(customTitle, _selectedModel);
                        _sessionId = localSession.Id;
                        _sessionKind = localSession.SessionKind;
                        _isCustomLocalChat = true;
                        if (Window.Current.Content is Frame localFrame && localFrame.Content is MainPage localMainPage)
                        {
                            await localMainPage.RefreshCustomLocalSessionsAsync();
                        }
                    }
                    else if (!_isTemporaryChat && !isEarlyCustomModel)
                    {
                        _sessionId = await ChatService.Instance.CreateSessionAsync(customTitle, _selectedModel, "chat");
                        // An empty id means creation failed. The return leaves the success flag
                        // false, so the appended message is rolled back.
                        if (string.IsNullOrEmpty(_sessionId))
                        {
                            InputTextBox.Text = message;
                            var errDialog = new ContentDialog
                            {
                                Title = "创建对话失败",
                                Content = "无法创建对话，请检查网络连接后重试。",
                                CloseButtonText = "确定"
                            };
                            await errDialog.ShowAsync();
                            return;
                        }
                        // Remembers this cloud session as the one last opened.
                        ServerConfig.SetLastOpenedCloudSessionId(_sessionId);
                    }

                    if (Window.Current.Content is Frame rootFrame && rootFrame.Content is MainPage mainPage)
                    {
                        mainPage.SetTopBarTitle(customTitle, _sessionKind);
                    }
                }

                // Link new session with pending WorkingDirectory
                if (!string.IsNullOrEmpty(_sessionId) && !string.IsNullOrEmpty(_pendingWorkingDirectoryToken) && _workingDirectoryFolder != null)
                {
                    // A working directory chosen before the session existed is bound to it now.
                    // Clearing the token means this binding happens only once per chosen folder.
                    LocalComputerService.Instance.SaveWorkingDirectory(_sessionId!, _workingDirectoryFolder, _pendingWorkingDirectoryToken);
                    _pendingWorkingDirectoryToken = null;
                    // The server update is not awaited, and its result is discarded.
                    _ = ChatService.Instance.UpdateSessionLocalContextAsync(_sessionId!, localComputerUsed: true, workingDirectory: _workingDirectoryFolder.Path);
                }

                // Only cloud sessions with a known server message id get the edited text pushed to
                // the server. A failed push only shows a hint, and the send continues.
                if (editingExistingMessage
                    && !_isCustomLocalChat
                    && !_isTemporaryChat
                    && !isEarlyCustomModel
                    && !string.IsNullOrEmpty(_sessionId)
                    && !string.IsNullOrWhiteSpace(_regenerationPendingMessageId))
                {
                    var editPersisted = await ChatService.Instance.UpdateSessionMessageContentAsync(
                        _sessionId!, _regenerationPendingMessageId!, message);
                    if (!editPersisted && !_isNavigatedAway)
                    {
                        ShowRegenerationHint("消息内容更新未能同步到服务器，刷新会话后可能显示编辑前的文本。");
                    }
                }

                if (editingExistingMessage)
                {
                    // The quote is captured before clearing, so it goes into this request alone.
                    var quotedMessage = _quotedMessage;
                    ClearQuotedMessage();

                    var useInternetSearch = InternetSearchToggleSwitch.IsOn;
                    string? editWorkingDirectoryContext = null;
                    if (_workingDirectoryEnabled && _workingDirectoryFolder != null)
                    {
                        var editWorkingDirectorySummary = await LocalComputerService.Instance
                            .GetWorkingDirectorySummaryAsync(_workingDirectoryFolder);
                        editWorkingDirectoryContext = LocalComputerService.BuildWorkingDirectoryContext(
                            editWorkingDirectorySummary);
                    }
                    // Marked successful before streaming, so an exception inside the stream goes
                    // to the catch but does not undo the edit.
                    currentSendCompletedSuccessfully = true;
                    await StartMessageStreamAsync(
                        useInternetSearch,
                        quotedMessage,
                        editWorkingDirectoryContext);
                }
                else
                {
                    // Consolidate if needed
                    await TryAutoCompressLongContextAsync();

                    await SaveCurrentMessagesAsync();

                    var quotedMessage = _quotedMessage;
                    ClearQuotedMessage();

                    bool useInternetSearchNow = InternetSearchToggleSwitch.IsOn;

                    // Get WorkingDirectory summary if enabled
                    string? workingDirectoryContext = null;
                    if (_workingDirectoryEnabled && _workingDirectoryFolder != null)
                    {
                        var wdSummary = await LocalComputerService.Instance.GetWorkingDirectorySummaryAsync(_workingDirectoryFolder);
                        workingDirectoryContext = LocalComputerService.BuildWorkingDirectoryContext(wdSummary);
                    }

                    // If the page was left during the awaits above, streaming is skipped. finally
                    // then removes the appended message without touching the UI.
                    if (_isNavigatedAway)
                    {
                        return;
                    }

                    // The pending attachment is cleared only if it is the same object linked to
                    // this message.
                    if (_pendingAttachment != null && (userMessage.Attachments?.Contains(_pendingAttachment) ?? false))
                    {
                        await ClearPendingAttachmentAsync();
                    }

                    currentSendCompletedSuccessfully = true;
                    await StartMessageStreamAsync(useInternetSearchNow, quotedMessage, workingDirectoryContext);
                }
            }
            catch (Exception)
            {
                // Exceptions stop here rather than escaping the async void method. This block
                // resets the stream state and the regeneration ids so the next send starts clean.
                _isStreaming = false;
                ClearStreamState();
                SendButton.Content = "➤";
                InputTextBox.IsEnabled = true;
                _regenerationPendingMessageId = null;
                _regenerationPendingReplyId = null;
                _newAssistantMessageId = null;
            }
            finally
            {
                // Rollback for a new message that never reached streaming. It is removed from
                // _messages, and if the page is still shown, the list is redrawn and the typed
                // text restored.
                if (messageAdded != null && !currentSendCompletedSuccessfully)
                {
                    ClearStreamState();
                    _messages.Remove(messageAdded);
                    if (!_isNavigatedAway)
                    {
                        DisplaySessionMessages(_messages);
                        InputTextBox.Text = failedMessageText ?? string.Empty;
                    }
                }
                _isSending = false;
                SendButton.IsEnabled = true;
                // If _isStreaming is still set when this runs, the input box stays disabled,
                // though the send button and chat refresh are re-enabled.
                if (!_isStreaming)
                {
                    InputTextBox.IsEnabled = true;
                }
                SetCurrentChatRefreshEnabled(true);
            }
        }
    }
}
