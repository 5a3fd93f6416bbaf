using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Newtonsoft.Json.Linq;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace EVNOVIO.Views
{
    /// <summary>
    /// The tags of the sidebar's row actions, saved temporary chats, sharing, the translation
    /// history refresh and the approval of another device's QR sign-in.
    /// </summary>
    public sealed partial class MainPage
    {
        /// <summary>The new-folder row's name box, shared by its create button and key handler.</summary>
        private sealed class FolderCreateAction
        {
            public TextBox NameBox { get; set; }
        }

        /// <summary>A folder in inline rename and its name box, shared by the save button and key handler.</summary>
        private sealed class FolderRenameAction
        {
            public ChatFolder Folder { get; set; }
            public TextBox NameBox { get; set; }
        }

        /// <summary>The pin state of a session when its menu was built.</summary>
        private sealed class SessionPinAction
        {
            public SessionInfo Session { get; set; }
            public bool IsPinned { get; set; }
        }

        /// <summary>Adds the session to the folder, or removes it when AddToFolder is false.</summary>
        private sealed class SessionFolderAction
        {
            public SessionInfo Session { get; set; }
            public string FolderId { get; set; }
            public bool AddToFolder { get; set; }
        }

        /// <summary>
        /// A temporary chat the server keeps (kind "temporary_saved"): TryRestoreTemporaryConversationAsync
        /// creates it, reloads the list and opens it.
        /// </summary>
        private static class SavedTemporaryChatUi
        {
            public static Task<bool> OpenAsync(MainPage page) => page.TryRestoreTemporaryConversationAsync();
        }

        /// <summary>Shares the session by a public link, or revokes it; the service asks first.</summary>
        private static Task SetSessionShareAsync(SessionInfo session, bool share) =>
            ConversationShareService.ShowAsync(session, revoke: !share);

        /// <summary>
        /// Translations of selected text are saved into the pinned translation session (ChatService.
        /// EnsurePinnedTranslationSessionAsync): the list is reloaded, and that chat, when open, shows them.
        /// </summary>
        private async Task RefreshTranslationHistoryAsync()
        {
            await RefreshSessionsFromServer();
            if (ContentFrame.Content is ChatPage chat &&
                string.Equals(_activeSessionId, ServerConfig.GetTranslationSessionId(), StringComparison.Ordinal))
            {
                chat.RefreshCurrentConversation();
            }
        }

        /// <summary>
        /// Approves another device's sign-in: its QR code is scanned (camera or image), claimed on the
        /// server, the device the claim names is shown, and the answer is sent only after the user
        /// chooses. Leaving, hiding the window or signing out cancels it (IsQrApprovalCurrent).
        /// </summary>
        private async void ScanLoginButton_Click(object sender, RoutedEventArgs e)
        {
            QrApprovalAttempt attempt;
            try
            {
                attempt = new QrApprovalAttempt(ServerConfig.GetServerUrl(), ServerConfig.GetToken());
            }
            catch (ArgumentException)
            {
                await ShowQrNoticeAsync("无法扫码授权", "请先登录，再扫码授权其他设备。");
                return;
            }

            CloseQrApproval();
            _qrApprovalAttempt = attempt;
            try
            {
                QrLoginCode code = await ScanQrLoginCodeAsync(attempt);
                var codePayload = new JObject { ["id"] = code.Id, ["scanToken"] = code.ScanToken };
                JObject claim = await AuthService.Instance.QrApprovalRequestAsync("claim", codePayload, attempt);
                bool approved = await ConfirmQrApprovalAsync(attempt, claim);
                codePayload["approved"] = approved;
                await AuthService.Instance.QrApprovalRequestAsync("confirm", codePayload, attempt);
                if (approved)
                {
                    await ShowQrNoticeAsync("已授权登录", "另一台设备将登录你的账号。");
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (QrScanExpiredException)
            {
                await ShowQrNoticeAsync("二维码已过期", "请在另一台设备上刷新二维码后重新扫描。");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("auth", ex.GetType().Name);
                await ShowQrNoticeAsync("扫码授权未完成", "请检查网络后重新扫描。");
            }
            finally
            {
                if (ReferenceEquals(_qrApprovalAttempt, attempt))
                {
                    attempt.Close();
                    _qrApprovalAttempt = null;
                }
            }
        }

        private static Task<string> DecodeQrFileAsync(StorageFile file) => QrCameraScanner.DecodeFileAsync(file);

        /// <summary>Flips the live preview only; frames are decoded as the camera gives them.</summary>
        private static void ApplyQrPreviewMirror(CaptureElement preview, bool mirrored)
        {
            preview.RenderTransform = new ScaleTransform { ScaleX = mirrored ? -1 : 1 };
        }

        private static void ConfigureQrImagePickerFilters(FileOpenPicker picker, IEnumerable<string> extensions)
        {
            picker.ViewMode = PickerViewMode.Thumbnail;
            foreach (string extension in extensions)
            {
                picker.FileTypeFilter.Add(extension);
            }
        }
    }
}
