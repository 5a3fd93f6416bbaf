/*
 * Restores a chat page's per-session state and looks up server ids for messages it has already
 * shown. After a suspension it puts back the draft and any pending attachment. It also rebinds a
 * local working directory, or lets the user pick one, and switches the page into the custom local
 * chat mode. Several methods check `_sessionId` and `_isNavigatedAway` again after an await, so a
 * result that arrives late is dropped once the page has moved on. The two lookup helpers poll the
 * stored session messages and match them by trimmed content.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ZXing.Common;
using ZXing;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.Networking.BackgroundTransfer;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Control = Windows.UI.Xaml.Controls.Control;

namespace EVNOVIO.Views
{
    /// <summary>
    /// 聊天页面 - 主对话界面。
    /// </summary>
    public sealed partial class ChatPage : Page
    {
        /// <summary>
        /// Applies state only when it belongs to the current session; null ids compare as empty
        /// strings, so a state with a null id matches a page whose `_sessionId` is also null.
        /// </summary>
        private async Task ApplySuspendedStateAsync(SuspendedChatState state)
        {
            if (state == null || _isNavigatedAway ||
                !string.Equals(state.SessionId ?? string.Empty, _sessionId ?? string.Empty, StringComparison.Ordinal))
            {
                return;
            }

            // The draft is restored on its own, even when there is no attachment.
            InputTextBox.Text = state.Draft ?? string.Empty;

            if (state.Attachment != null)
            {
                // The shared staging folder wins over the clipboard folder; when both names are
                // set, only the staging folder is reopened into its field.
                if (!string.IsNullOrWhiteSpace(state.SharedStagingFolderName))
                {
                    _sharedFileStagingFolder = await ShareTargetService.Instance
                        .GetStagingFolderAsync(state.SharedStagingFolderName);
                }
                else if (!string.IsNullOrWhiteSpace(state.ClipboardAttachmentFolderName))
                {
                    _clipboardAttachmentFolder = await TryGetChildFolderAsync(
                        state.ClipboardAttachmentFolderName);
                }

                // Example: "image/png" or "IMAGE/JPEG" gives "image", while "application/pdf" or a
                // null content type gives "file".
                string attachmentType = state.Attachment.ContentType != null &&
                                        state.Attachment.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                    ? "image"
                    : "file";
                // The size is read from the file's basic properties inside the initializer, so a
                // failure there propagates to the caller before `_pendingFile` is set.
                _pendingAttachment = new ChatAttachment
                {
                    Type = attachmentType,
                    FileName = state.Attachment.Name,
                    OriginalName = state.Attachment.Name,
                    MimeType = state.Attachment.ContentType,
                    Size = (long)(await state.Attachment.GetBasicPropertiesAsync()).Size
                };
                _pendingFile = state.Attachment;
                await ShowAttachmentPreviewAsync(state.Attachment, attachmentType);
            }
        }

        private async Task ApplyLocalComputerBindingAsync()
        {
            // Nothing is bound when the platform lacks support or the page has no session id.
            if (!LocalComputerService.IsSupported || string.IsNullOrEmpty(_sessionId))
            {
                return;
            }

            var folder = await LocalComputerService.Instance.TryGetWorkingDirectoryAsync(_sessionId);
            // Falls back to the last-used directory only for sessions recorded as having used one,
            // so a new session does not inherit a folder.
            if (folder == null && LocalComputerService.HasSessionUsedWorkingDirectory(_sessionId))
            {
                folder = await LocalComputerService.Instance.TryGetLastWorkingDirectoryAsync();
            }

            if (folder == null)
            {
                return;
            }

            _workingDirectoryFolder = folder;
            _workingDirectoryEnabled = true;
            // Binding a folder turns thinking mode off in both the stored config and the visible
            // toggle.
            if (ServerConfig.GetThinkingModeEnabled())
            {
                ServerConfig.SetThinkingModeEnabled(false);
                SetThinkingModeToggle(false);
            }
            SetLocalComputerToggle(true);
            // Shows the folder name when its path is empty.
            WorkingDirectoryPathText.Text = string.IsNullOrEmpty(folder.Path) ? folder.Name : folder.Path;
            WorkingDirectoryPreview.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Declared async void, so any exception would go unobserved by its caller; both catch
        /// blocks therefore swallow everything. It does nothing while a message is being sent or
        /// streamed.
        /// </summary>
        private async void TryPickWorkingDirectoryAfterLoadAsync()
        {
            try
            {
                if (_isSending || _isStreaming)
                {
                    return;
                }

                var folder = await LocalComputerService.Instance.PickWorkingDirectoryAsync();
                if (folder == null)
                {
                    return;
                }

                // Reads the thinking flag before binding so a hint can be shown when binding
                // turned it off. This assumes ApplyWorkingDirectoryAsync disables thinking mode the
                // same way ApplyLocalComputerBindingAsync does.
                bool thinkingWasEnabled = ServerConfig.GetThinkingModeEnabled();
                await ApplyWorkingDirectoryAsync(folder);
                if (thinkingWasEnabled)
                {
                    ShowModeSwitchHint("文件操作需关闭深度思考，已自动切换");
                }
            }
            catch (NotSupportedException)
            {
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when the page is already in custom mode or was just upgraded; it returns
        /// false for non-local ids or when the session changed during the lookup.
        /// </summary>
        private async Task<bool> TryUpgradeSessionToCustomModeAsync(string sessionId)
        {
            if (_isCustomLocalChat)
            {
                return true;
            }
            if (!CustomLocalChatService.IsLocalSessionId(sessionId))
            {
                return false;
            }

            var info = await CustomLocalChatService.Instance.GetSessionAsync(sessionId);
            // This check runs after the await, so a late answer for an old session is discarded.
            if (_isNavigatedAway || !string.Equals(sessionId, _sessionId, StringComparison.Ordinal))
            {
                return false;
            }

            _isCustomLocalChat = true;
            _sessionKind = "custom_local";
            // `info` may be null, and then a null model id is passed to the check.
            if (CustomApiConfig.IsCustomModelId(info?.Model))
            {
                SetSelectedModel(info.Model, null);
            }
            SynchronizeCustomModelMenuItem();
            return true;
        }

        /// <summary>
        /// Polls up to three times, waiting 500 ms before each fetch, so a miss costs at least 1.5
        /// s. It returns null when nothing matches or any call throws.
        /// </summary>
        private async Task<string> FindAssistantMessageIdAsync(string sessionId, string aiContent)
        {
            try
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    await Task.Delay(500);
                    var sessionMsgs = await ChatService.Instance.GetSessionMessagesAsync(sessionId);
                    if (sessionMsgs == null)
                    {
                        continue;
                    }
                    // Scanning from the end picks the most recent assistant message whose trimmed
                    // text equals the reply.
                    for (int i = sessionMsgs.Count - 1; i >= 0; i--)
                    {
                        var msg = sessionMsgs[i];
                        if (msg != null && string.Equals(msg.Role, "assistant", StringComparison.OrdinalIgnoreCase) &&
                            !string.IsNullOrEmpty(msg.Content) &&
                            string.Equals(msg.Content.Trim(), (aiContent ?? string.Empty).Trim(), StringComparison.Ordinal))
                        {
                            return msg.Id;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Works like the assistant lookup with a 400 ms delay, but it matches the user message and
        /// pairs it with the reply that follows it.
        /// </summary>
        private async Task<(string userId, string assistantId)> FindUserMessageIdsAsync(string sessionId, string originalContent)
        {
            try
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    await Task.Delay(400);
                    var sessionMsgs = await ChatService.Instance.GetSessionMessagesAsync(sessionId);
                    if (sessionMsgs == null)
                    {
                        continue;
                    }
                    for (int i = sessionMsgs.Count - 1; i >= 0; i--)
                    {
                        var msg = sessionMsgs[i];
                        if (msg != null && string.Equals(msg.Role, "user", StringComparison.OrdinalIgnoreCase) &&
                            !string.IsNullOrEmpty(msg.Content) &&
                            string.Equals(msg.Content.Trim(), (originalContent ?? string.Empty).Trim(), StringComparison.Ordinal))
                        {
                            string assistantId = null;
                            // Example: with [user A, assistant B] and a match at i = 0, it returns
                            // (A.Id, B.Id); if the matched user message is last, assistantId stays
                            // null.
                            if (i + 1 < sessionMsgs.Count &&
                                string.Equals(sessionMsgs[i + 1].Role, "assistant", StringComparison.OrdinalIgnoreCase))
                            {
                                assistantId = sessionMsgs[i + 1].Id;
                            }
                            return (msg.Id, assistantId);
                        }
                    }
                }
            }
            catch { }
            return (null, null);
        }
    }
}
