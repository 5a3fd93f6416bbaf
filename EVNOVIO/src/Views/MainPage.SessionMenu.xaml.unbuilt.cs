// Kept out of the build (EVNOVIO.csproj): members of MainPage.SessionMenu.xaml.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using EVNOVIO.Models;
using EVNOVIO.Services;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage
    {
        private async void ExportVerifiableConversationMenuItem_Click(
            object sender, RoutedEventArgs e)
        {
            try
            {
                if ((sender as MenuFlyoutItem)?.Tag is not SessionInfo session) return;
                // Splits on invalid file-name characters, drops empty pieces and joins the rest
                // with "_". So "a:/b" becomes "a_b", because runs of invalid characters collapse
                // into one separator. GetSafeFileName instead replaces each character, turning
                // "a:/b" into "a__b".
                string safeTitle = string.Join("_",
                    (string.IsNullOrWhiteSpace(session.Title) ? "对话" : session.Title.Trim())
                        .Split(System.IO.Path.GetInvalidFileNameChars(),
                            StringSplitOptions.RemoveEmptyEntries));
                FileSavePicker picker = new FileSavePicker
                {
                    SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                    SuggestedFileName = $"{safeTitle}_可验证对话",
                    SettingsIdentifier = "EVNOVIO_VerifiableConversationExport"
                };
                picker.FileTypeChoices.Add("CAPTAIN Replay", new List<string> { ".cxrep" });
                picker.FileTypeChoices.Add("JSON 文件", new List<string> { ".json" });
                picker.FileTypeChoices.Add("Markdown 文件", new List<string> { ".md" });
                picker.FileTypeChoices.Add("TXT 文件", new List<string> { ".txt" });
                StorageFile file = await picker.PickSaveFileAsync();
                // Cancelling the picker returns before any session data is loaded.
                if (file == null) return;

                List<ChatMessageInfo> messages = await LocalChatSessionService.LoadMessagesAsync(session.Id);
                List<ConversationExecutionTraceInfo> traces = await ConversationTraceStorageService
                    .LoadVerifiableTracesAsync(session.Id);
                // The ledger is finalized only when verifiable traces exist. It must run before
                // ExportVerifiableBytes so the written bytes reflect the finalized messages and
                // traces.
                if (traces.Count > 0)
                {
                    ConversationReplayHashBuilder.FinalizeLedger(messages, traces);
                }
                string usageSummary = UsageLedgerMarkdownFormatter.BuildSummaryHtml(
                    await UsageLedgerStorageService.LoadEntriesAsync(session.Id),
                    hasTransferLedgerEntries: false);
                string explanationSummary = ExplanationLedgerMarkdownFormatter.BuildSummaryHtml(
                    await ExplanationLedgerStorageService.LoadEntriesAsync(session.Id));

                // The extension chosen in the picker (.cxrep, .json, .md or .txt) is passed on as
                // file.FileType to select the output format.
                await FileIO.WriteBytesAsync(file, ChatSessionTransferService.ExportVerifiableBytes(
                    session, messages, safeTitle, usageSummary, explanationSummary,
                    traces, file.FileType));
                await ShowStorageMessageAsync("导出可验证对话", $"已保存到：{file.Path}");
            }
            catch (Exception ex)
            {
                await ShowStorageMessageAsync("导出失败", ex.Message);
            }
        }

        private async void ExportCrfMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((sender as MenuFlyoutItem)?.Tag is not SessionInfo session)
                {
                    return;
                }

                string safeTitle = GetSafeFileName(session.Title, "对话");
                FileSavePicker picker = new FileSavePicker
                {
                    SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                    SuggestedFileName = $"{safeTitle}_CRF",
                    SettingsIdentifier = "EVNOVIO_CrfConversationExport"
                };
                picker.FileTypeChoices.Add("LORDAVIO-LORLEVEL CRF", new List<string> { ".crf" });

                StorageFile file = await picker.PickSaveFileAsync();
                if (file == null)
                {
                    return;
                }

                List<ChatMessageInfo> messages =
                    await LocalChatSessionService.LoadMessagesAsync(session.Id);
                List<ConversationExecutionTraceInfo> traces = await
                    ConversationTraceStorageService.LoadVerifiableTracesAsync(session.Id);
                // Same ordering as the verifiable export: finalize first, then serialize.
                if (traces.Count > 0)
                {
                    ConversationReplayHashBuilder.FinalizeLedger(messages, traces);
                }

                string usageSummary = UsageLedgerMarkdownFormatter.BuildSummaryHtml(
                    await UsageLedgerStorageService.LoadEntriesAsync(session.Id),
                    false);
                string explanationSummary = ExplanationLedgerMarkdownFormatter.BuildSummaryHtml(
                    await ExplanationLedgerStorageService.LoadEntriesAsync(session.Id));

                // Reuses the verifiable exporter. The ".crf" extension from the picker is what
                // distinguishes this output.
                await FileIO.WriteBytesAsync(file,
                    ChatSessionTransferService.ExportVerifiableBytes(
                        session,
                        messages,
                        safeTitle,
                        usageSummary,
                        explanationSummary,
                        traces,
                        file.FileType));

                await ShowStorageMessageAsync("导出为 CRF", $"已保存到：{file.Path}");
            }
            catch (Exception ex)
            {
                await ShowStorageMessageAsync("导出失败", ex.Message);
            }
        }

        private async void RenameSessionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((sender as MenuFlyoutItem)?.Tag is SessionInfo session)
                {
                    _isSidebarPinned = false;
                    // The title is read before the rename prompt. If the rename is not saved, the
                    // failure message quotes the name that was showing beforehand. Without a
                    // XamlRoot, the session's own Title is used.
                    string currentTitle = sender is FrameworkElement element
                        && element.XamlRoot != null
                        ? await ChatTitleListService.GetTitleAsync(
                            element.XamlRoot, session.Id, session.Title)
                        : session.Title;
                    bool renamed = await PromptAndRenameSessionAsync(session);
                    if (renamed)
                    {
                        // The top bar is updated only when the renamed session is the one on
                        // screen.
                        if (_selectedSession?.Id == session.Id)
                        {
                            SetTopBarTitle(session.Title, null);
                        }
                    }
                    else
                    {
                        // On failure the cached title list is dropped, so the displayed names are
                        // reloaded rather than left as they were.
                        ChatTitleListService.Invalidate();
                        await EVNOVIO.Helpers.UiDialogHelper.ShowMessageAsync(
                            EVNOVIO.Helpers.UiDialogHelper.FindOwnerRoot(sender as DependencyObject)
                            ?? App.HostWindow.Content.XamlRoot,
                            "修改对话名称失败",
                            $"对话名称未保存。当前显示名称仍为“{currentTitle}”。");
                    }
                }
            }
            catch (Exception ex)
            {
                ContentDialog errorDialog = new ContentDialog
                {
                    Title = "修改对话名称失败",
                    Content = ex.Message,
                    CloseButtonText = "确定",
                    XamlRoot = App.HostWindow.Content.XamlRoot
                };
                await errorDialog.ShowAsync();
            }
        }

        private async void DeleteSessionButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((sender as MenuFlyoutItem)?.Tag is SessionInfo session)
                {
                    _isSidebarPinned = false;
                    ChatTitleListService.Invalidate();
                    // The selection is captured before the delete is awaited, so the comparison
                    // uses the session that was current when the user clicked.
                    SessionInfo currentSession = _selectedSession;
                    bool deletingCurrentChat = currentSession?.Id == session.Id;
                    bool deleted = await DeleteSessionAsync(session);
                    // If nothing was deleted, the list and the current view are left unchanged.
                    if (!deleted) return;
                    RefreshSessionList(_searchText);

                    if (deletingCurrentChat)
                    {
                        // The running flag is reset and the send icon refreshed before the
                        // selection is cleared and the stream stopped.
                        if (_isCurrentChatRunning)
                        {
                            _isCurrentChatRunning = false;
                            UpdateSendButtonIcon();
                        }
                        _selectedSession = null;
                        StopCurrentStreamingLocalChat();

                        // Clearing the frame content, not just hiding it, keeps the deleted chat's
                        // page from reappearing.
                        ContentFrame.Content = null;
                        ContentFrame.Visibility = Visibility.Collapsed;
                        WelcomePanel.Visibility = Visibility.Visible;

                        SetTopBarTitle("LORDAVIO LORLEVEL", null);
                        SetCurrentChatRefreshVisible(false);
                    }
                }
            }
            catch (Exception ex)
            {
                ContentDialog errorDialog = new ContentDialog
                {
                    Title = "Error",
                    Content = ex.Message,
                    CloseButtonText = "OK",
                    XamlRoot = App.HostWindow.Content.XamlRoot
                };
                await errorDialog.ShowAsync();
            }
        }

        private async void ToggleSessionPinMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The SessionPinAction tag uses the state captured when the menu was built. A bare
            // SessionInfo tag falls back to the session's current IsPinned.
            if ((sender as MenuFlyoutItem)?.Tag is SessionPinAction action)
            {
                await SetSessionPinnedAsync(action.Session, !action.IsPinned);
            }
            else if ((sender as MenuFlyoutItem)?.Tag is SessionInfo session)
            {
                await SetSessionPinnedAsync(session, !session.IsPinned);
            }
        }
    }
}
