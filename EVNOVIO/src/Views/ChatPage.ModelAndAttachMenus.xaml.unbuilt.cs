// Kept out of the build (EVNOVIO.csproj): members of ChatPage.ModelAndAttachMenus.xaml.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Text;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using EVNOVIO.Models;
using EVNOVIO.Services;
using App = EVNOVIO.App;
using Image = Windows.UI.Xaml.Controls.Image;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        private async void ShowModeSwitchHint(string message)
        {
            var hint = new ChatMessage
            {
                Message = message,
                ModelLabel = "提示",
                IsSuccess = false,
                IsModeSwitchHint = true,
                ShowInMainChat = true
            };
            // The same thing happens whether or not messages exist. The hint is added to _messages
            // only, not _chatHistory, so it is not part of the conversation history.
            if (_messages.Count == 0)
            {
                _messages.Add(hint);
                UpdateChatDisplay();
                await ScrollToBottomAsync();
                return;
            }

            _messages.Add(hint);
            UpdateChatDisplay();
            await ScrollToBottomAsync();
        }

        private async Task ClearWorkingDirectoryAsync()
        {
            // Running media generation and hidden server tasks are cancelled before the state is
            // reset, so their results do not land in the cleared chat.
            await CancelMediaGenerationForStateChangeAsync();
            CancelHiddenServerTaskForStateChange();

            _pendingWorkingDirectoryScan = null;
            _awaitingWorkingDirectoryReturn = false;

            _conversationMode = "chat";
            _rememberedWorkingDirectoryFolder = null;
            _workingDirectoryFolder = null;
            // When DuplicateCurrentSessionName is set, a temporary id is used instead of null.
            _currentSessionId = DuplicateCurrentSessionName ? CreateTemporarySessionId() : null;
            _isContinuationConversation = false;

            _chatHistory.Clear();
            _messages.Clear();

            UpdateChatDisplay();
            WorkingDirectoryStatusText.Visibility = Visibility.Collapsed;
            WelcomeSectionPanel.Visibility = Visibility.Visible;
            UpdateScrollArrowsVisibility();
        }

        private async void ReselectWorkingDirectoryButton_Click(object sender, RoutedEventArgs e)
        {
            // Reselecting only makes sense after an open has created a pending scan. Otherwise the
            // click is ignored.
            if (_pendingWorkingDirectoryScan == null)
                return;

            _awaitingWorkingDirectoryReturn = false;

            await BindWorkingDirectoryAsync();
        }

        private async void OpenWorkingDirectoryButton_Click(object sender, RoutedEventArgs e)
        {
            if (_workingDirectoryFolder == null)
            {
                await ShowErrorDialogAsync("当前没有绑定工作目录");
                return;
            }

            // The first click while a scan is pending only reopens the folder and marks the page
            // as awaiting the user's return. Later clicks fall through and create a new scan.
            if (_pendingWorkingDirectoryScan != null && !_awaitingWorkingDirectoryReturn)
            {
                _awaitingWorkingDirectoryReturn = true;
                await LocalComputerService.OpenFolderAsync(_workingDirectoryFolder);
                return;
            }

            var currentPath = GetWorkingDirectoryPath(_workingDirectoryFolder);
            // Equality is case-insensitive, matching Windows path rules. An empty last-output path
            // never counts as the same directory.
            if (string.Equals(currentPath, _lastOutputWorkingDirectoryPath, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(_lastOutputWorkingDirectoryPath))
            {
                var reselect = await ShowSameWorkingDirectorySelectionDialogAsync();
                if (reselect)
                {
                    // Passing nulls is acceptable because that handler ignores its arguments. It
                    // does nothing unless a scan is already pending, which is not set at this
                    // point on the first open.
                    ReselectWorkingDirectoryButton_Click(null, null);
                    return;
                }
            }

            _pendingWorkingDirectoryScan = new WorkingDirectoryScan
            {
                Root = _workingDirectoryFolder,
                DirName = _workingDirectoryFolder.DisplayName ?? _workingDirectoryFolder.Name
            };
            _awaitingWorkingDirectoryReturn = false;

            var opened = await LocalComputerService.OpenFolderAsync(_workingDirectoryFolder);
            if (!opened)
            {
                _pendingWorkingDirectoryScan = null;
                WorkingDirectoryStatusText.Text = "输出目录位置工具打开失败，请重试";
                WorkingDirectoryStatusText.Visibility = Visibility.Visible;
            }
        }

        private async Task RestoreWorkingDirectoryAsync()
        {
            if (string.IsNullOrWhiteSpace(_workingDirectoryPath))
                return;

            try
            {
                var accessList = StorageApplicationPermissions.FutureAccessList;
                StorageFolder folder = null;
                // The access-list token is tried first. The raw path is only a fallback, which may
                // fail without a stored permission; any failure leaves the folder unbound.
                if (accessList.ContainsItem(WorkingDirectoryAccessToken))
                {
                    folder = await accessList.GetFolderAsync(WorkingDirectoryAccessToken);
                }

                if (folder == null)
                {
                    var expandedPath = Environment.ExpandEnvironmentVariables(_workingDirectoryPath);
                    // A relative path, after environment-variable expansion, is resolved against
                    // the process's current directory.
                    if (!Path.IsPathRooted(expandedPath))
                        expandedPath = Path.GetFullPath(expandedPath);

                    folder = await StorageFolder.GetFolderFromPathAsync(expandedPath);
                }

                await BindWorkingDirectoryAsync(folder);
            }
            catch
            {
            }
        }

        private async Task BindWorkingDirectoryAsync(StorageFolder folder)
        {
            // Any pending scan or return wait is dropped, even when folder is null, so a cancelled
            // pick also resets that state.
            _pendingWorkingDirectoryScan = null;
            _awaitingWorkingDirectoryReturn = false;
            if (folder == null)
                return;

            if (!TryValidateWorkingDirectory(folder, out var validationMessage))
            {
                await ShowErrorDialogAsync(validationMessage);
                return;
            }
            _workingDirectoryFolder = folder;
            try
            {
                // Storing the folder under a fixed token lets RestoreWorkingDirectoryAsync reopen
                // it without a picker. A failure here is ignored, and restore then falls back to
                // the stored path.
                StorageApplicationPermissions.FutureAccessList.AddOrReplace(WorkingDirectoryAccessToken, folder);
            }
            catch
            {
            }

            // Binding a folder starts a fresh file-mode conversation. The session id is cleared
            // and all history, API file-op history, messages and previews are emptied.
            _conversationMode = "file";
            _currentSessionId = null;
            _isContinuationConversation = false;
            _apiHistoryFileOps.Clear();
            _chatHistory.Clear();
            _messages.Clear();
            ClearPreviewFiles();

            _lastWorkingDirectoryInfo = new WorkingDirectoryInfo
            {
                DirName = folder.DisplayName ?? folder.Name,
                FileCount = 0,
                BackupCreated = false,
                BackupDir = null
            };

            UpdateChatDisplay();
            WorkingDirectoryStatusText.Text = $"已绑定目录：{_workingDirectoryFolder.Name}";
            WorkingDirectoryStatusText.Visibility = Visibility.Visible;
            WelcomeSectionPanel.Visibility = Visibility.Collapsed;
            SetWorkingDirectoryEnabled(true);
            HideRenameButton();
            UpdateScrollArrowsVisibility();
            UpdateInputActionButtons();

            // The confirmation notice is added only for the first bind while this flag is unset.
            // Later binds show the folder preview instead.
            if (_workingDirectorySelectionSent)
            {
                await ShowWorkingDirectoryPreviewAsync();
            }
            else
            {
                _workingDirectorySelectionSent = true;
                var welcome = new ChatMessage
                {
                    Timestamp = DateTime.Now,
                    Role = "assistant",
                    Message = "LORDAVIO AI的文件夹功能仅限处理小型代码项目，可读取目录树并按指令修改或新建文件，请谨慎处理您的重要文件。",
                    ModelLabel = "确认",
                    IsSuccess = true,
                    IsFileOperationSummary = true,
                    WorkingDirectory = _workingDirectoryFolder.Name,
                    WorkingDirectoryCount = 0
                };
                // History was cleared above, so this is normally empty. A synthetic user entry is
                // added so the assistant notice does not open the history.
                if (_chatHistory.Count == 0)
                {
                    _chatHistory.Add(new ChatMessage
                    {
                        Timestamp = DateTime.Now,
                        Role = "user",
                        Message = $"用户选择了目录：{folder.Name}"
                    });
                }
                _chatHistory.Add(welcome);
                UpdateChatDisplay();
                _ = SaveCurrentSessionToStorageAsync();
            }
        }

        private async void AttachActionButton_Click(object sender, RoutedEventArgs e)
        {
            var actionTag = (sender as Control)?.Tag?.ToString();

            try
            {
                // Full-screen mode is exited before opening a picker. Failures are ignored, so the
                // pick can still go ahead.
                if (ApplicationView.GetForCurrentView().IsFullScreenMode)
                    ApplicationView.GetForCurrentView().ExitFullScreenMode();
            }
            catch
            {
            }

            if (actionTag == "image")
            {
                await PickSingleImageFromDeviceAsync();
                await ScrollToBottomAsync();
                FocusChatInput();
                return;
            }

            if (actionTag == "file")
            {
                var picker = new FileOpenPicker();
                picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
                picker.FileTypeFilter.Add("*");
                var files = await picker.PickMultipleFilesAsync();
                AddPreviewFiles(files);
                FocusChatInput();
                return;
            }

            // "workingdir" 标记是兼容调用（如欢迎页），进入相同入口
            var selected = await BindWorkingDirectoryAsync();
            // On desktop a cancelled bind turns local-folder access back off. On mobile the state
            // is left unchanged.
            if (!App.IsMobile && !selected)
            {
                SetWorkingDirectoryEnabled(false);
            }
        }

        private async Task<bool> TryAutoCompressContextAsync()
        {
            if (!IsCustomApiConversation() || !ServerConfig.GetAutoContextCompressionEnabled())
                return false;

            // 群聊自动压缩由多角色轮询流程统一处理，避免并发重复压缩。
            if (!App.IsMobile && _isGroupChat)
                return false;

            if (_isStreaming || _isSending || _isCompressingContext)
                return false;

            var config = ActiveCustomApiConfig ?? CustomApiConfig.GetByModelId(_selectedModel);
            if (CustomApiService.ValidateConfig(config) != null)
                return false;

            // At least two successful, non-blank messages are required. Null entries, failed
            // messages and whitespace-only messages do not count, which matches the manual
            // compress check.
            if (_chatHistory.Count(m => m != null && m.IsSuccess && !string.IsNullOrWhiteSpace(m.Message)) < 2)
                return false;

            // Snapshot of the conversation fields taken before compression. It is restored only
            // when compression returns false and a new usable user message is found against the
            // snapshotted history. The snapshot holds references, not copies, so lists that are
            // mutated in place are not rolled back by this.
            var oldState = new
            {
                _chatHistory,
                _conversationMode,
                _currentSessionId,
                _isContinuationConversation,
                _messages,
                _isGroupChat,
                _groupParticipants,
                _groupTurnCount
            };
            _isCompressingContext = true;
            SynchronizeAttachMenuState();
            try
            {
                var compressed = await CompressContextHistoryAsync(config);
                // Rollback runs only on a non-compressed result. An exception from
                // CompressContextHistoryAsync skips it and propagates to the caller, while the
                // finally block still clears the busy flag.
                if (!compressed && AnyNewUsableUserMessage(oldState._chatHistory))
                {
                    _chatHistory = oldState._chatHistory;
                    _conversationMode = oldState._conversationMode;
                    _currentSessionId = oldState._currentSessionId;
                    _isContinuationConversation = oldState._isContinuationConversation;
                    _messages = oldState._messages;
                    _isGroupChat = oldState._isGroupChat;
                    _groupParticipants = oldState._groupParticipants;
                    _groupTurnCount = oldState._groupTurnCount;
                    UpdateChatDisplay();
                    _ = SaveCurrentSessionToStorageAsync();
                }
                return compressed;
            }
            finally
            {
                _isCompressingContext = false;
                SynchronizeAttachMenuState();
                UpdateInputActionButtons();
            }
        }

        private async void CompressContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!IsCustomApiConversation() || _isStreaming || _isSending || _isCompressingContext)
                return;

            var config = ActiveCustomApiConfig ?? CustomApiConfig.GetByModelId(_selectedModel);
            var validationError = CustomApiService.ValidateConfig(config);
            if (validationError != null)
            {
                await ShowCustomApiErrorDialogAsync(validationError);
                return;
            }

            // Only successful messages with text count toward the minimum of two. With one usable
            // message the user gets a notice instead of a compression request.
            var usable = _chatHistory.Where(m => m != null && m.IsSuccess && !string.IsNullOrWhiteSpace(m.Message)).ToList();
            if (usable.Count < 2)
            {
                await ShowErrorDialogAsync("当前对话还不需要压缩");
                return;
            }

            // The busy flag is set before awaiting, so re-entrant clicks and auto-compression bail
            // out through their _isCompressingContext checks. The menu and input buttons are
            // refreshed at once so they show as disabled.
            _isCompressingContext = true;
            SynchronizeAttachMenuState();
            UpdateInputActionButtons();
            try
            {
                await CompressContextHistoryAsync(config);
                UpdateChatDisplay();
                await ScrollToBottomAsync();
                _ = SaveCurrentSessionToStorageAsync();
            }
            catch (Exception ex)
            {
                await ShowErrorDialogAsync($"上下文压缩失败：{ex.Message}");
            }
            finally
            {
                // Always cleared, even after a failure, or compression would stay blocked for the
                // rest of the session.
                _isCompressingContext = false;
                SynchronizeAttachMenuState();
                UpdateInputActionButtons();
            }
        }

        private async Task HandleLocalComputerToggleAsync()
        {
            // Reads the switch's new state. Callers must set IsOn before invoking this.
            if (LocalComputerToggleSwitch.IsOn)
            {
                if (!LocalComputerService.IsSupported)
                {
                    SetLocalComputerToggle(false);
                    await ShowLocalComputerUnsupportedDialogAsync();
                    return;
                }

                // 关闭推理模式
                if (ServerConfig.GetThinkingModeEnabled())
                {
                    ServerConfig.SetThinkingModeEnabled(false);
                    SetThinkingModeToggle(false);
                }

                // 本地电脑优先：关闭互联网搜索
                if (ServerConfig.GetInternetSearchEnabled())
                {
                    ServerConfig.SetInternetSearchEnabled(false);
                    SetInternetSearchToggle(false);
                    ShowModeSwitchHint("已关闭互联网模式");
                }

                // Enabled before the folder picker opens. If no folder is bound, both the switch
                // and the enabled state are rolled back.
                SetWorkingDirectoryEnabled(true);

                var selected = await BindWorkingDirectoryAsync();
                if (!selected)
                {
                    SetLocalComputerToggle(false);
                    SetWorkingDirectoryEnabled(false);
                }
            }
            else
            {
                SetWorkingDirectoryEnabled(false);
                await ClearWorkingDirectoryAsync();
            }
        }
    }
}
