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
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Builds the per-conversation context menu. Local sessions get a short menu and return
        /// early. All other sessions also get share, folder, pin and explanation items. Every item
        /// carries the session (or an action object holding it) in Tag, which the click handlers
        /// read back.
        /// </summary>
        private MenuFlyout CreateSessionFlyout(SessionInfo session)
        {
            MenuFlyout menu = new MenuFlyout();

            MenuFlyoutItem exportVerifiableItem = new MenuFlyoutItem
            {
                Text = "导出可验证对话",
                Tag = session
            };
            exportVerifiableItem.Click += ExportVerifiableConversationMenuItem_Click;
            menu.Items.Add(exportVerifiableItem);

            MenuFlyoutItem exportCrfItem = new MenuFlyoutItem
            {
                Text = "导出为 CRF",
                Tag = session
            };
            exportCrfItem.Click += ExportCrfMenuItem_Click;
            menu.Items.Add(exportCrfItem);
            menu.Items.Add(new MenuFlyoutSeparator());

            // Local sessions return from this branch, so they never get share, folder, pin or
            // explanation entries. Any item added below only appears for non-local sessions.
            if (CustomLocalChatService.IsLocalSession(session))
            {
                if (ChatWindowService.IsSupported)
                {
                    MenuFlyoutItem openWindowItem = new MenuFlyoutItem
                    {
                        Text = "在独立窗口打开",
                        Tag = session
                    };
                    openWindowItem.Click += OpenSessionInNewWindowMenuItem_Click;
                    menu.Items.Add(openWindowItem);
                    menu.Items.Add(new MenuFlyoutSeparator());
                }

                MenuFlyoutItem renameItem = new MenuFlyoutItem
                {
                    Text = "修改对话名称",
                    Tag = session
                };
                renameItem.Click += RenameSessionMenuItem_Click;
                menu.Items.Add(renameItem);

                MenuFlyoutItem deleteItem = new MenuFlyoutItem
                {
                    Text = "删除对话",
                    Tag = session
                };
                deleteItem.Click += DeleteSessionButton_Click;
                menu.Items.Add(deleteItem);

                Windows11VisualStyleService.StyleMenuFlyout(menu);
                return menu;
            }

            if (ChatWindowService.IsSupported)
            {
                MenuFlyoutItem openWindowItem = new MenuFlyoutItem
                {
                    Text = "在独立窗口打开",
                    Tag = session
                };
                openWindowItem.Click += OpenSessionInNewWindowMenuItem_Click;
                menu.Items.Add(openWindowItem);
                menu.Items.Add(new MenuFlyoutSeparator());
            }

            if (ConversationSharePolicy.IsShareableKind(session.SessionKind))
            {
                MenuFlyoutItem shareItem = new MenuFlyoutItem
                {
                    Text = "分享对话",
                    Tag = session
                };
                // These handlers capture the session directly instead of reading Tag, so they act
                // on the session this menu was built for.
                shareItem.Click += async (sender, args) =>
                {
                    await SetSessionShareAsync(session, true);
                };
                menu.Items.Add(shareItem);

                MenuFlyoutItem unshareItem = new MenuFlyoutItem
                {
                    Text = "撤销分享",
                    Tag = session
                };
                unshareItem.Click += async (sender, args) =>
                {
                    await SetSessionShareAsync(session, false);
                };
                menu.Items.Add(unshareItem);
            }

            // Computed once, before either submenu is built. It drives both the "add" filter below
            // and the "remove" submenu.
            List<ChatFolder> foldersContainingSession =
                _folders.Where(folder => folder.SessionIds.Contains(session.Id)).ToList();
            // Set only when at least one folder submenu is actually added. This way the separator
            // after the folder section appears only when that section is non-empty.
            bool addedMove = false;

            if (_folders.Count > 0)
            {
                MenuFlyoutSubItem addToFolderItem = new MenuFlyoutSubItem
                {
                    Text = "添加到文件夹"
                };
                // Offers only folders that do not already hold the session. If every folder holds
                // it, the submenu stays empty and is skipped at the count check.
                foreach (ChatFolder folder in _folders.Where(folder =>
                    !folder.SessionIds.Contains(session.Id)))
                {
                    MenuFlyoutItem folderItem = new MenuFlyoutItem
                    {
                        Text = folder.Name,
                        Tag = new SessionFolderAction
                        {
                            Session = session,
                            FolderId = folder.Id,
                            AddToFolder = true
                        }
                    };
                    folderItem.Click += MoveSessionMenuItem_Click;
                    addToFolderItem.Items.Add(folderItem);
                }

                if (addToFolderItem.Items.Count > 0)
                {
                    menu.Items.Add(addToFolderItem);
                    addedMove = true;
                }
            }

            if (foldersContainingSession.Count > 0)
            {
                MenuFlyoutSubItem removeFromFolderItem = new MenuFlyoutSubItem
                {
                    Text = "移出文件夹"
                };
                foreach (ChatFolder folder in foldersContainingSession)
                {
                    MenuFlyoutItem folderItem = new MenuFlyoutItem
                    {
                        Text = folder.Name,
                        Tag = new SessionFolderAction
                        {
                            Session = session,
                            FolderId = folder.Id
                        }
                    };
                    folderItem.Click += MoveSessionMenuItem_Click;
                    removeFromFolderItem.Items.Add(folderItem);
                }
                menu.Items.Add(removeFromFolderItem);
                addedMove = true;
            }

            if (addedMove)
            {
                menu.Items.Add(new MenuFlyoutSeparator());
            }

            // The pin state is snapshotted when the menu is built. The click toggles against this
            // snapshot, not the session's state at click time.
            MenuFlyoutItem pinItem = new MenuFlyoutItem
            {
                Text = session.IsPinned ? "取消置顶" : "置顶",
                Tag = new SessionPinAction
                {
                    Session = session,
                    IsPinned = session.IsPinned
                }
            };
            pinItem.Click += ToggleSessionPinMenuItem_Click;
            menu.Items.Add(pinItem);

            MenuFlyoutItem explanationsItem = new MenuFlyoutItem
            {
                Text = "查看本对话解释",
                Tag = session
            };
            explanationsItem.Click += ViewSessionExplanationsMenuItem_Click;
            menu.Items.Add(explanationsItem);

            MenuFlyoutItem renameItemWithPin = new MenuFlyoutItem
            {
                Text = "修改对话名称",
                Tag = session
            };
            renameItemWithPin.Click += RenameSessionMenuItem_Click;
            menu.Items.Add(renameItemWithPin);

            MenuFlyoutItem deleteItemWithPin = new MenuFlyoutItem
            {
                Text = "删除对话",
                Tag = session
            };
            deleteItemWithPin.Click += DeleteSessionButton_Click;
            menu.Items.Add(deleteItemWithPin);

            Windows11VisualStyleService.StyleMenuFlyout(menu);
            return menu;
        }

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

        /// <summary>
        /// Replaces each invalid file-name character with '_' one for one, so the length is kept. A
        /// null, empty or whitespace title yields the fallback.
        /// </summary>
        private static string GetSafeFileName(string title, string fallback)
        {
            string safeTitle = string.IsNullOrWhiteSpace(title)
                ? fallback : title.Trim();
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                safeTitle = safeTitle.Replace(c, '_');
            }
            return string.IsNullOrWhiteSpace(safeTitle) ? fallback : safeTitle;
        }

        private static async Task ShowStorageMessageAsync(string title, string content)
        {
            // ContentDialog needs a XamlRoot to show. The host window's root is used because these
            // dialogs are not tied to the clicked element.
            await new ContentDialog
            {
                Title = title,
                Content = content,
                CloseButtonText = "确定",
                XamlRoot = App.HostWindow.Content.XamlRoot
            }.ShowAsync();
        }

        private async void ViewSessionExplanationsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuFlyoutItem)?.Tag is SessionInfo session)
            {
                // Clears the pinned flag before hiding, so the explanation view opens with the
                // sidebar closed rather than kept open as pinned.
                _isSidebarPinned = false;
                HideSidebar(false);
                WelcomePanel.Visibility = Visibility.Collapsed;
                ContentFrame.Visibility = Visibility.Visible;
                SetTopBarTitle("本对话解释", null);
                SetCurrentChatRefreshVisible(false);
                ContentFrame.Navigate(typeof(ExplanationPage), new ExplanationPageRequest
                {
                    Session = session,
                    SelectedText = null
                });
            }
        }

        public void ShowExplanationPage(ExplanationPageRequest request)
        {
            // Requests without a session or with a blank session id are ignored. The page is left
            // unchanged.
            if (request?.Session == null || string.IsNullOrWhiteSpace(request.Session.Id))
            {
                return;
            }

            HideSidebar(true);
            WelcomePanel.Visibility = Visibility.Collapsed;
            ContentFrame.Visibility = Visibility.Visible;
            // The same page serves both modes. Only the title differs between a text selection and
            // the whole conversation.
            SetTopBarTitle(request.IsSelection ? "选区解释" : "本对话解释", null);
            SetCurrentChatRefreshVisible(false);
            ContentFrame.Navigate(typeof(ExplanationPage), request);
        }

        private async void OpenSessionInNewWindowMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuFlyoutItem)?.Tag is SessionInfo session)
            {
                await ChatWindowService.OpenSessionAsync(session);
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

        private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            try
            {
                // Only user typing refreshes the list. Text set from code or picked from
                // suggestions does not trigger a refresh.
                if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
                {
                    RefreshSessionList(sender.Text, true);
                }
            }
            catch {}
        }

        private void HamburgerButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clicks during a sidebar animation are ignored, so a second toggle cannot start
                // mid-animation.
                if (_isAnimating) return;
                // A pinned sidebar toggles instantly by setting the column width, visibility and
                // offset directly. Any running animation is stopped first, so it cannot overwrite
                // these values.
                if (_isSidebarPinned)
                {
                    _isSidebarOpen = !_isSidebarOpen;
                    StopSidebarAnimation();
                    SidebarColumn.Width = new GridLength(_isSidebarOpen ? SidebarWidth : 0);
                    SidebarPanel.Visibility = _isSidebarOpen ? Visibility.Visible : Visibility.Collapsed;
                    // When closed, the panel is shifted left by the active sidebar width, which
                    // places it fully off-screen.
                    SidebarTransform.TranslateX = _isSidebarOpen ? 0 : -_activeSidebarWidth;
                    if (_isSidebarOpen)
                    {
                        Windows11VisualStyleService.RefreshElement(SidebarPanel);
                    }
                }
                else if (_isSidebarOpen)
                {
                    HideSidebar(true);
                }
                else
                {
                    ShowSidebar();
                }
            }
            catch {}
        }

        private void HamburgerButton_GotFocus(object sender, RoutedEventArgs e)
        {
            // The focus border is shown only for keyboard focus. Pointer focus leaves the button
            // unchanged.
            if (sender is Button button && button.FocusState == FocusState.Keyboard)
            {
                button.BorderBrush = new Windows.UI.Xaml.Media.SolidColorBrush(
                    Windows.UI.Color.FromArgb(255, 0, 120, 215));
                button.BorderThickness = new Thickness(1);
            }
        }

        private void HamburgerButton_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                button.BorderBrush = new Windows.UI.Xaml.Media.SolidColorBrush(Windows.UI.Colors.Transparent);
                button.BorderThickness = new Thickness(0);
            }
        }

        private void SidebarOverlay_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Has no effect while animating or when the sidebar is already closed.
                if (_isAnimating || !_isSidebarOpen) return;
                HideSidebar(true);
            }
            catch {}
        }

        private void MainPage_BackRequested(object sender, Windows.UI.Core.BackRequestedEventArgs e)
        {
            // Back first closes an open, unpinned sidebar. Only when no such sidebar is open does
            // back navigate.
            if (_isSidebarOpen && !_isSidebarPinned)
            {
                HideSidebar(true);
                e.Handled = true;
                return;
            }
            // Frame history is used next. With no history, a visible frame is swapped for the
            // welcome panel. Otherwise the event stays unhandled and the system's default back
            // behavior applies.
            if (ContentFrame.CanGoBack)
            {
                ContentFrame.GoBack();
                e.Handled = true;
            }
            else if (ContentFrame.Visibility == Visibility.Visible)
            {
                ContentFrame.Visibility = Visibility.Collapsed;
                WelcomePanel.Visibility = Visibility.Visible;
                SetTopBarTitle("LORDAVIO LORLEVEL", null);
                SetCurrentChatRefreshVisible(false);
                e.Handled = true;
            }
        }
    }
}
