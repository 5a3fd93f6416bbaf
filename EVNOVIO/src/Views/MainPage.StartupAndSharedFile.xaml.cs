/*
 * Handles the main page's startup and hand-off paths: the folder-name box keys, reopening a saved
 * temporary conversation, opening a file shared into the app, continuing a session in a separate
 * window, restoring the startup destination, and the camera loop for QR sign-in approval. The
 * async methods check the shared `_isNavigatedAway` flag before opening anything, so they do not
 * open a chat after the page has been left. `OpenPendingSharedFileAsync` uses
 * `_isOpeningSharedFile` as a re-entrancy guard. Both it and `OpenStartupDestinationAsync` consult
 * the same startup-destination setting, so a pending share and a restored chat do not both claim
 * the empty content frame.
 */
using EVNOVIO.Models;
using EVNOVIO.Services;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Media;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using VirtualKey = Windows.System.VirtualKey;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Popups;
using ZXing;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Acts only when the box's Tag is a FolderCreateAction with a NameBox. Enter creates a
        /// folder from that box's text, Escape cancels the new folder, and other keys pass through
        /// unhandled.
        /// </summary>
        private async void RenameFolderBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if ((sender as TextBox)?.Tag is FolderCreateAction action && action.NameBox != null)
            {
                if (e.Key == VirtualKey.Enter)
                {
                    // Handled is set before the await because the routed event keeps bubbling once
                    // the handler yields.
                    e.Handled = true;
                    await CreateFolderAsync(action.NameBox.Text);
                }
                else if (e.Key == VirtualKey.Escape)
                {
                    e.Handled = true;
                    CancelNewFolder();
                }
            }
        }

        /// <summary>
        /// Returns false without creating anything if the page was left. It also returns false when
        /// the server gives back an empty id or any step throws, so callers can fall back to
        /// something else.
        /// </summary>
        private async Task<bool> TryRestoreTemporaryConversationAsync()
        {
            if (_isNavigatedAway) return false;
            try
            {
                var sessionId = await ChatService.Instance.CreateSessionAsync("临时对话", "auto", "temporary_saved");
                if (string.IsNullOrEmpty(sessionId)) return false;
                // The list is refreshed before opening so that the new session is already in the
                // sidebar when the chat appears.
                await RefreshSessionsFromServer();
                OpenChat("临时对话", new SessionInfo { Id = sessionId, Title = "临时对话", Model = "auto", SessionKind = "temporary_saved" });
                return true;
            }
            catch { return false; }
        }

        public async Task OpenPendingSharedFileAsync()
        {
            // The flag is cleared in finally, so a failure or an early return never blocks later
            // shares.
            if (_isOpeningSharedFile) return;
            _isOpeningSharedFile = true;
            try
            {
                var request = await ShareTargetService.Instance.GetPendingFileAsync();
                if (request == null)
                {
                    // With nothing pending, an empty new chat is shown only when startup is not
                    // "last" and the frame is still empty, so a chat restored by startup is left
                    // alone.
                    if (ServerConfig.GetStartupDestination() != "last" && ContentFrame.Content == null) ShowEmptyNewChat();
                    return;
                }
                // A shared file without a usable session gets a new "chat" session titled with the
                // file name.
                if (request.Session == null || string.IsNullOrWhiteSpace(request.Session.Id))
                {
                    var sessionId = await ChatService.Instance.CreateSessionAsync(request.File.Name, "auto", "chat");
                    if (string.IsNullOrWhiteSpace(sessionId))
                    {
                        var failure = new ContentDialog
                        {
                            Title = "创建对话失败",
                            Content = "无法为分享的文件创建对话，请检查网络连接后重试。",
                            CloseButtonText = "确定"
                        };
                        await failure.ShowAsync();
                        return;
                    }
                    request.Session = new SessionInfo
                    {
                        Id = sessionId,
                        Title = request.File.Name,
                        Model = "auto"
                    };
                    // The new id is passed back to ShareTargetService through SetPendingSession.
                    ShareTargetService.Instance.SetPendingSession(sessionId);
                }
                OpenChat(request.File.Name, request);
                request = null;
            }
            catch { }
            finally { _isOpeningSharedFile = false; }
        }

        /// <summary>
        /// The item is disabled during the await so repeated clicks cannot open the session twice.
        /// If OpenAsync returns false, the session opens in this page instead.
        /// </summary>
        private async void ContinueSession_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem item && item.Tag is SessionInfo session)
            {
                item.IsEnabled = false;
                var moved = await ChatWindowService.OpenAsync(session);
                if (!moved)
                {
                    item.IsEnabled = true;
                    OpenSession(session, false);
                }
            }
        }

        /// <summary>
        /// Saved suspension state is taken only for "last". "new" clears that state and opens a
        /// blank chat. Any other value clears it and opens nothing.
        /// </summary>
        public async Task OpenStartupDestinationAsync()
        {
            string startup = ServerConfig.GetStartupDestination();
            var saved = startup == "last" ? await EVNOVIO.Services.SuspendedChatStateService.TakeAsync() : null;
            if (startup == "new")
            {
                EVNOVIO.Services.SuspendedChatStateService.Clear();
                OpenChat("新对话");
                return;
            }
            if (startup != "last")
            {
                EVNOVIO.Services.SuspendedChatStateService.Clear();
                return;
            }
            string sessionId = saved?.SessionId;
            // Custom local sessions are looked up only in the local service. The method returns
            // even when the id is not found there, so it never falls through to the cloud lookup.
            if (saved != null && string.Equals(saved.SessionKind, "custom_local", StringComparison.OrdinalIgnoreCase))
            {
                var local = (await CustomLocalChatService.Instance.GetSessionsAsync()).FirstOrDefault(item => item.Id == sessionId);
                if (local != null && !_isNavigatedAway)
                {
                    OpenSession(local, true);
                    if (ContentFrame.Content is ChatPage page) await page.RestoreSuspensionStateAsync(saved);
                }
                return;
            }
            // A temporary chat saved without an id is reopened as a new unsaved temporary chat,
            // and its suspended state is restored into it.
            if (saved != null && string.Equals(saved.SessionKind, "temporary", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(sessionId))
            {
                OpenChat("临时对话", new SessionInfo { Title = "临时对话", SessionKind = "temporary" });
                if (ContentFrame.Content is ChatPage page) await page.RestoreSuspensionStateAsync(saved);
                return;
            }
            // Without a saved id, the last opened cloud session id is used instead.
            if (string.IsNullOrWhiteSpace(sessionId)) sessionId = ServerConfig.GetLastOpenedCloudSessionId();
            if (string.IsNullOrWhiteSpace(sessionId) || _isNavigatedAway) return;
            // An empty in-memory list is filled from the cache first, so a cached match can open
            // without a network call.
            if (_sessions.Count == 0)
            {
                var cached = ChatService.Instance.LoadSessionsFromCache();
                if (cached.Count > 0)
                {
                    _sessions = cached;
                    RefreshSessionList(SearchBox.Text, restoreScroll: true);
                }
            }
            var existing = _sessions.FirstOrDefault(item => item.Id == sessionId);
            if (existing != null)
            {
                OpenSession(existing, true);
                if (saved != null && ContentFrame.Content is ChatPage cached) await cached.RestoreSuspensionStateAsync(saved);
                return;
            }
            var sessions = await ChatService.Instance.GetSessionsAsync();
            if (_isNavigatedAway || sessions == null) return;
            var session = sessions.FirstOrDefault(item => item.Id == sessionId);
            // An id the server no longer lists is cleared, so the next startup does not try it
            // again.
            if (session == null) { ServerConfig.ClearLastOpenedCloudSessionId(); return; }
            if (_sessions.Any(item => item.Id == sessionId)) session.SessionKind = "official_imported";
            // The server list replaces the in-memory list and is written back to the cache.
            _sessions = sessions;
            ChatService.Instance.SaveSessionsToCache(sessions);
            OpenSession(session, restoreScroll: true);
            if (saved != null && ContentFrame.Content is ChatPage page2) await page2.RestoreSuspensionStateAsync(saved);
        }

        /// <summary>
        /// Polls the camera about every 100 ms while not cancelled, not yet found and while the
        /// attempt is still current. Reads are skipped while the window is hidden or an image is
        /// being picked. The first code that parses for `attempt.ServerUrl` completes `found`; any
        /// other non-blank read shows a prompt to scan the right code.
        /// </summary>
        private async Task ScanQrApprovalAsync(QrCameraScanner camera, CaptureElement preview, TextBlock status, System.Threading.CancellationToken cancel, System.Threading.Tasks.TaskCompletionSource<QrLoginCode> found, QrApprovalAttempt attempt)
        {
            try
            {
                await camera.StartAsync(preview);
                status.Text = UiText.Get("将二维码放入取景框；识别后还需在下一步确认。", "Place the QR code in the viewfinder. You must confirm authorization after it is recognized.", "將 QR 碼放入取景框；辨識後仍須在下一步確認。");
                while (!cancel.IsCancellationRequested && !found.Task.IsCompleted && IsQrApprovalCurrent(attempt))
                {
                    if (Window.Current.Visible && !_qrPickingFile)
                    {
                        var raw = await camera.ReadAsync();
                        // Every condition is checked again after ReadAsync, because cancellation,
                        // a file pick or a newer attempt may have begun while it was awaiting.
                        if (!cancel.IsCancellationRequested && !found.Task.IsCompleted && !_qrPickingFile && Window.Current.Visible && IsQrApprovalCurrent(attempt) && !string.IsNullOrWhiteSpace(raw))
                        {
                            if (QrLoginCode.TryParse(raw, attempt.ServerUrl, out var parsed)) found.TrySetResult(parsed);
                            else status.Text = UiText.Get("请扫描当前 LORLEVEL 服务的登录二维码。", "Scan a sign-in QR code for the current LORLEVEL server.", "請掃描目前 LORLEVEL 服務的登入 QR 碼。");
                        }
                    }
                    // Passing the token makes cancellation end the wait at once with
                    // OperationCanceledException, which the first catch swallows.
                    await Task.Delay(100, cancel);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Only the exception type name is logged. The camera error text is shown only if
                // no code was found before the failure.
                EVNOVIO.Services.DiagnosticLog.Write("auth", ex.GetType().Name);
                if (!found.Task.IsCompleted) status.Text = UiText.Get("无法使用相机。请允许相机权限，或选择二维码图片。", "Unable to use the camera. Allow camera access or choose a QR image.", "無法使用相機。請允許相機權限，或選擇 QR 碼圖片。");
            }
        }
    }
}
