using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EVNOVIO.Helpers;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Newtonsoft.Json;
using Windows.ApplicationModel.Core;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    /// <summary>
    /// 聊天页面 - 构造、导航、服务事件订阅与会话加载。
    /// </summary>
    public sealed partial class ChatPage : Page
    {
        public ChatPage()
        {
            InitializeComponent();
            ConfigureDesktopMenus();
            SetSelectedModel(ServerConfig.GetDefaultModel());
            UpdatePreviewLayout();
        }

        /// <summary>
        /// The parameter is a SessionInfo (an existing chat, or a new temporary one without id), a
        /// SharedFileChatRequest (a shared file, optionally into a session), a ChatAttachment from
        /// the file library, or null for a new chat. A custom local session is recognised while its
        /// messages load (TryUpgradeSessionToCustomModeAsync), which also selects its model.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _isNavigatedAway = false;
            SubscribeChatService();

            // A chat opened in its own window saves its state when the app is suspended.
            if (!CoreApplication.GetCurrentView().IsMain && !_isStandaloneSuspensionSubscribed)
            {
                Application.Current.Suspending += StandaloneChatPage_Suspending;
                Window.Current.Closed += StandaloneChatPage_Closed;
                _isStandaloneSuspensionSubscribed = true;
            }

            var session = e.Parameter as SessionInfo ?? (e.Parameter as SharedFileChatRequest)?.Session;
            if (session != null)
            {
                _sessionId = string.IsNullOrEmpty(session.Id) ? null : session.Id;
                _sessionKind = session.SessionKind;
                _isTemporaryChat = string.Equals(session.SessionKind, "temporary", StringComparison.OrdinalIgnoreCase);
            }

            SynchronizeCustomModelMenuItem();
            SynchronizeAttachMenuState();
            RefreshEmptyState();

            if (e.Parameter is SharedFileChatRequest request)
            {
                await ApplySharedFileRequestAsync(request);
            }
            else if (e.Parameter is ChatAttachment attachment)
            {
                ShowLibraryAttachment(attachment);
            }

            if (!string.IsNullOrEmpty(_sessionId))
            {
                await LoadInitialSessionAsync();
            }
        }

        /// <summary>
        /// A running stream keeps its completion, event and error handlers so the reply is still
        /// saved in the background; StreamCompletionScope removes them once it has.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            _isNavigatedAway = true;
            UnsubscribeChatService(keepStreamHandlers: _isStreaming);
            CompleteToolPermission(ToolPermissionDecision.Ignored);
            _directoryPermissionTcs?.TrySetResult("permission:ignored");
            if (_isStandaloneSuspensionSubscribed)
            {
                Application.Current.Suspending -= StandaloneChatPage_Suspending;
                Window.Current.Closed -= StandaloneChatPage_Closed;
                _isStandaloneSuspensionSubscribed = false;
            }
        }

        /// <summary>
        /// Closing a chat's own window navigates nowhere, so its page lets go of the shared
        /// services here; a stream it started goes on on the server without it.
        /// </summary>
        private void StandaloneChatPage_Closed(object sender, CoreWindowEventArgs e)
        {
            _isNavigatedAway = true;
            UnsubscribeChatService(keepStreamHandlers: false);
            CompleteToolPermission(ToolPermissionDecision.Ignored);
            _directoryPermissionTcs?.TrySetResult("permission:ignored");
            Application.Current.Suspending -= StandaloneChatPage_Suspending;
            _isStandaloneSuspensionSubscribed = false;
        }

        private void SubscribeChatService()
        {
            UnsubscribeChatService(keepStreamHandlers: false);
            var service = ChatService.Instance;
            service.OnEventReceived += ChatService_OnEventReceived;
            service.OnStreamCompleted += ChatService_OnStreamCompleted;
            service.OnError += ChatService_OnError;
            service.OnSessionDeleted += ChatService_OnSessionDeleted;
            service.OnToolPermissionRequested += OnToolPermissionRequestedHandler;
            service.OnWorkingDirectoryRequested += OnWorkingDirectoryRequestedHandler;
            service.OnClientArtifactCreated += ChatService_OnClientArtifactCreated;
            service.OnSettingChanged += ChatService_OnSettingChanged;
            service.OnToolAsk += ChatService_OnToolAsk;
            service.OnToolHistoryMessage += ChatService_OnToolHistoryMessage;
        }

        private void UnsubscribeChatService(bool keepStreamHandlers)
        {
            var service = ChatService.Instance;
            if (!keepStreamHandlers)
            {
                service.OnEventReceived -= ChatService_OnEventReceived;
                service.OnStreamCompleted -= ChatService_OnStreamCompleted;
                service.OnError -= ChatService_OnError;
            }
            service.OnSessionDeleted -= ChatService_OnSessionDeleted;
            service.OnToolPermissionRequested -= OnToolPermissionRequestedHandler;
            service.OnWorkingDirectoryRequested -= OnWorkingDirectoryRequestedHandler;
            service.OnClientArtifactCreated -= ChatService_OnClientArtifactCreated;
            service.OnSettingChanged -= ChatService_OnSettingChanged;
            service.OnToolAsk -= ChatService_OnToolAsk;
            service.OnToolHistoryMessage -= ChatService_OnToolHistoryMessage;
        }

        /// <summary>
        /// The stream's end is handled on the UI thread by StreamCompletionScope. A stream this page
        /// did not start (another window on the same session) only refreshes the messages.
        /// </summary>
        private void ChatService_OnStreamCompleted(Guid streamId, bool completed)
        {
            if (!_isStreaming)
            {
                RefreshSessionAfterBackgroundStream(streamId);
                return;
            }

            var completion = new StreamCompletionScope { page = this, streamId = streamId, completed = completed };
            _ = Dispatcher.RunAsync(CoreDispatcherPriority.Normal, completion.CompleteStream);
        }

        private async Task LoadInitialSessionAsync()
        {
            var sessionId = _sessionId;
            _sessionLoadVersion++;
            await LoadMessagesAsyncById(sessionId);
            if (_isNavigatedAway || !string.Equals(sessionId, _sessionId, StringComparison.Ordinal))
            {
                return;
            }

            await ApplyLocalComputerBindingAsync();
            MarkReplyAsRead();
        }

        /// <summary>
        /// Fetches the session from the server and shows it through SessionMessagesDisplayScope,
        /// which drops the result if the page, stream or session changed meanwhile. Research
        /// progress that only this device holds is carried over onto the fetched messages.
        /// </summary>
        private async Task LoadSessionMessagesAsync()
        {
            var sessionScope = new SessionMessagesScope { page = this, sessionId = _sessionId };
            if (string.IsNullOrEmpty(sessionScope.sessionId) || _isCustomLocalChat)
            {
                return;
            }

            List<ChatMessage> messages;
            try
            {
                messages = await ChatService.Instance.GetSessionMessagesAsync(sessionScope.sessionId);
            }
            catch
            {
                // Its callers do not await it (SessionReloadScope); a failed fetch keeps what is shown.
                return;
            }

            if (messages == null)
            {
                return;
            }

            var display = new SessionMessagesDisplayScope
            {
                messages = MergeMessageProgress(DeepCopyMessages(_messages), messages),
                sessionScope = sessionScope
            };
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, display.ShowMessages);
        }

        /// <summary>
        /// Rebuilds the message list from scratch: the newest messages within the history limit,
        /// each user message followed by its saved research progress, each reply with its file and
        /// setting-change cards. Decorations not yet cached are loaded in the background, which
        /// redraws once they are found.
        /// </summary>
        private void DisplaySessionMessages(List<ChatMessage> messages)
        {
            _messages = messages ?? new List<ChatMessage>();
            MessagePanel.Children.Clear();
            _renderedArtifactFileIds.Clear();
            _lastReplyWrapper = null;
            bool decorated = TryApplyCachedDecorations(_sessionId ?? string.Empty);

            foreach (var message in GetRecentMessages(_messages))
            {
                if (message.IsContextSummary)
                {
                    AddContextSummaryMessageToUI(message);
                }
                else if (string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase))
                {
                    AddUserMessageToUI(message);
                    if (message.ResearchProgress != null)
                    {
                        var card = new ResearchProgressCard();
                        card.Render(message.ResearchProgress.Summary, message.ResearchProgress.Steps ?? new ResearchProgressStep[0]);
                        MessagePanel.Children.Add(card.Root);
                    }
                }
                else if (string.Equals(message.Role, "assistant", StringComparison.OrdinalIgnoreCase))
                {
                    // The reply's wrapper is added before the first await, so the order holds.
                    _ = RenderAssistantReplyAsync(message);
                }
            }

            if (_legacyArtifactFileIds.Count > 0)
            {
                _ = RestoreArtifactCardsForMessageAsync(_sessionId, string.Empty, _legacyArtifactFileIds);
            }

            RefreshEmptyState();
            ScrollToBottom();
            // The warm-up redraws the list, so it waits while a message is being sent or streamed.
            if (!decorated && !string.IsNullOrEmpty(_sessionId) && !_isSending && !_isStreaming)
            {
                _ = WarmupSessionDecorationsAsync(_sessionId);
            }
        }

        /// <summary>
        /// Brings the server's list into the local copy: a server message that matches the next
        /// local one (same id, or same role and text) keeps the local research progress when the
        /// server has none. Unmatched server messages are taken as they are.
        /// </summary>
        internal static List<ChatMessage> MergeMessageProgress(List<ChatMessage> local, List<ChatMessage> server)
        {
            var merged = new List<ChatMessage>(server?.Count ?? 0);
            int next = 0;
            foreach (var message in server ?? new List<ChatMessage>())
            {
                for (int i = next; message != null && local != null && i < local.Count; i++)
                {
                    var previous = local[i];
                    bool sameId = !string.IsNullOrEmpty(message.Id) && string.Equals(message.Id, previous?.Id, StringComparison.Ordinal);
                    bool sameText = string.Equals(message.Role, previous?.Role, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(message.Content, previous?.Content, StringComparison.Ordinal);
                    if (sameId || sameText)
                    {
                        message.ResearchProgress = message.ResearchProgress ?? previous.ResearchProgress;
                        next = i + 1;
                        break;
                    }
                }
                merged.Add(message);
            }
            return merged;
        }

        private static List<ChatMessage> DeepCopyMessages(List<ChatMessage> messages)
        {
            return JsonConvert.DeserializeObject<List<ChatMessage>>(JsonConvert.SerializeObject(messages ?? new List<ChatMessage>()))
                ?? new List<ChatMessage>();
        }

        /// <summary>MainPage 刷新当前对话：与服务器核对后重绘。</summary>
        public void RefreshCurrentConversation()
        {
            EnsureViewConsistencyWithCloud();
        }

        public Task RestoreSuspensionStateAsync(SuspendedChatState state)
        {
            return ApplySuspendedStateAsync(state);
        }

        /// <summary>Only a chat shown inside MainPage drives MainPage's refresh button.</summary>
        private void SetCurrentChatRefreshEnabled(bool enabled)
        {
            if (_isNavigatedAway)
            {
                return;
            }

            ((Window.Current?.Content as Frame)?.Content as MainPage)?.SetCurrentChatRefreshEnabled(enabled);
        }

        private bool IsImportedOfficialSession()
        {
            return string.Equals(_sessionKind, ChatService.ImportedOfficialSessionKind, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsCurrentSessionLoad(string sessionId, int loadVersion)
        {
            return !_isNavigatedAway && loadVersion == _sessionLoadVersion
                && string.Equals(sessionId, _sessionId, StringComparison.Ordinal);
        }

        private void ShowInitialSessionLoading(int loadVersion)
        {
            if (_isNavigatedAway || loadVersion != _sessionLoadVersion)
            {
                return;
            }

            WelcomeSectionPanel.Visibility = Visibility.Collapsed;
            InitialSessionLoadingRing.IsActive = true;
            InitialSessionLoadingRing.Visibility = Visibility.Visible;
        }

        private void HideInitialSessionLoading(int loadVersion)
        {
            if (loadVersion != _sessionLoadVersion)
            {
                return;
            }

            InitialSessionLoadingRing.IsActive = false;
            InitialSessionLoadingRing.Visibility = Visibility.Collapsed;
            RefreshEmptyState();
        }

        private void RefreshEmptyState()
        {
            WelcomeSectionPanel.Visibility = _messages.Count == 0 && MessagePanel.Children.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>A file from the file library is already on the server; it is sent without upload.</summary>
        private void ShowLibraryAttachment(ChatAttachment attachment)
        {
            _pendingAttachment = attachment;
            _pendingFile = null;
            var name = string.IsNullOrWhiteSpace(attachment.OriginalName) ? attachment.FileName ?? attachment.FileId : attachment.OriginalName;
            AttachmentTypeText.Text = attachment.Type == "image" ? "图片" : "文件";
            AttachmentNameText.Text = name ?? string.Empty;
            AttachmentThumbnail.Source = null;
            AttachmentThumbnailBorder.Visibility = Visibility.Collapsed;
            AttachmentFileIconImage.Source = new BitmapImage(FileIconHelper.GetIconUri(name));
            AttachmentFileIconImage.Visibility = Visibility.Visible;
            OcrAttachmentButton.Visibility = Visibility.Collapsed;
            AttachmentPreview.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Answers ChatService's working-directory request: the chosen folder is bound to this
        /// session and its path returned, so the tool runs in it.
        /// </summary>
        private async void AnalysisDirectoryChangeButton_Click(object sender, RoutedEventArgs e)
        {
            var request = _directoryPermissionTcs;
            StorageFolder folder;
            try
            {
                folder = await LocalComputerService.Instance.PickWorkingDirectoryAsync();
            }
            catch (NotSupportedException)
            {
                folder = null;
            }

            if (folder == null || _isNavigatedAway)
            {
                return;
            }

            await ApplyWorkingDirectoryAsync(folder);
            request?.TrySetResult(string.IsNullOrEmpty(folder.Path) ? folder.Name : folder.Path);
            AnalysisDirectoryText.Text = $"已授权目录：{folder.Name}";
            HideAnalysisDirectoryPanelAfterDelay();
        }

        private void AnalysisDirectoryDismissButton_Click(object sender, RoutedEventArgs e)
        {
            CancelAnalysisDirectoryPanelHide();
            AnalysisDirectoryPanel.Visibility = Visibility.Collapsed;
        }

        private async void HideAnalysisDirectoryPanelAfterDelay()
        {
            var version = ++_analysisDirectoryPanelHideVersion;
            await Task.Delay(1500);
            if (version == _analysisDirectoryPanelHideVersion)
            {
                AnalysisDirectoryPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void CancelAnalysisDirectoryPanelHide()
        {
            _analysisDirectoryPanelHideVersion++;
        }

        private static XamlRoot FindWindowXamlRoot()
        {
            return Window.Current?.Content?.XamlRoot;
        }

        private static async Task SafeShowDialogAsync(ContentDialog dialog)
        {
            try
            {
                await dialog.ShowAsync();
            }
            catch
            {
                // Another dialog may already be open; this one is then skipped.
            }
        }

        private static async Task LaunchSavedFileAsync(StorageFile file)
        {
            if (!await Launcher.LaunchFileAsync(file))
            {
                throw new InvalidOperationException("无法打开该文件");
            }
        }
    }
}
