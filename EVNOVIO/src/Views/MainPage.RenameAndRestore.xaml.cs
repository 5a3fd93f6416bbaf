/*
 * Renames chat sessions and folders from the main page, restores a suspended chat after relaunch,
 * and re-links a session's local computer working directory. A session rename picks the custom
 * local service or the cloud chat service by session kind. On success it patches the page's
 * in-memory session lists so the sidebar shows the new name without reloading. The cloud branch
 * also rewrites the session cache, refreshes folders and updates the top bar. A folder rename
 * starts from a button whose Tag carries a FolderRenameAction and goes through
 * SaveFolderRenameAsync.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using ZXing;
using ZXing.Common;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Renames a session from its context menu item. Any exception is swallowed, so a failure
        /// shows either a message dialog or nothing at all.
        /// </summary>
        private async void OnRenameSessionClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The menu item's Tag must hold the SessionInfo. Without it, or without an id, the
                // handler quietly does nothing.
                if (!(sender is MenuFlyoutItem menuItem)) return;

                var session = menuItem.Tag as SessionInfo;
                if (session == null || string.IsNullOrWhiteSpace(session.Id)) return;

                var nameBox = new TextBox
                {
                    Text = session.Title ?? "新对话",
                    MaxLength = 80
                };
                // Preselecting the text lets the user type a new name straight over the old one.
                nameBox.SelectAll();

                var dialog = new ContentDialog
                {
                    Title = "修改对话名称",
                    Content = nameBox,
                    PrimaryButtonText = "保存",
                    CloseButtonText = "取消",
                    DefaultButton = ContentDialogButton.Primary
                };

                var dialogResult = await dialog.ShowAsync();
                // Closing or cancelling the dialog leaves everything unchanged.
                if (dialogResult != ContentDialogResult.Primary) return;

                var newTitle = nameBox.Text?.Trim();
                if (string.IsNullOrEmpty(newTitle))
                {
                    await ShowStorageMessageAsync("修改失败", "对话名称不能为空。");
                    return;
                }
                // The comparison is ordinal, so a change of case alone still counts as a rename.
                // An identical title returns without any service call.
                if (string.Equals(session.Title, newTitle, StringComparison.Ordinal)) return;

                // Disabling the item blocks a second rename while the awaits run. The finally
                // block turns it back on on every path, including early returns.
                menuItem.IsEnabled = false;
                string confirmedTitle = null;
                // This flag picks the service now and decides later which in-memory list and cache
                // to update.
                var isCustomLocal = CustomLocalChatService.IsLocalSession(session);

                if (isCustomLocal)
                {
                    var renamed = await CustomLocalChatService.Instance.RenameSessionAsync(session.Id, newTitle);
                    if (!renamed)
                    {
                        await ShowStorageMessageAsync("修改失败", "无法修改对话名称，请稍后重试。");
                    }
                    else
                    {
                        confirmedTitle = newTitle;
                    }
                }
                else
                {
                    var result = await ChatService.Instance.RenameSessionAsync(session.Id, newTitle);
                    if (result.Success)
                    {
                        // The server may send back its own form of the title. That form wins, and
                        // the typed text is only used when the server returns none.
                        confirmedTitle = result.Title ?? newTitle;
                    }
                    else
                    {
                        var message = "无法修改对话名称，请检查网络连接后重试。";
                        // Only three errors get their own message. Every other failure keeps the
                        // network message.
                        if (result.Error == RenameSessionError.InvalidTitle)
                        {
                            message = "该名称无效，不能为空或使用默认占位标题。";
                        }
                        else if (result.Error == RenameSessionError.NotFound)
                        {
                            message = "该对话不存在或已被删除。";
                        }
                        else if (result.Error == RenameSessionError.Unauthorized)
                        {
                            message = "登录状态已失效，请重新登录后再试。";
                        }

                        await ShowStorageMessageAsync("修改失败", message);
                    }
                }

                // A null here means the rename failed, so no local state is touched.
                if (confirmedTitle != null)
                {
                    session.Title = confirmedTitle;
                    if (isCustomLocal)
                    {
                        // Ids are matched case-insensitively, so every copy of the session in the
                        // local list gets the new title.
                        foreach (var local in _customLocalSessions.Where(s => string.Equals(s.Id, session.Id, StringComparison.OrdinalIgnoreCase)))
                        {
                            local.Title = confirmedTitle;
                        }
                    }
                    else
                    {
                        foreach (var cloud in _sessions.Where(s => string.Equals(s.Id, session.Id, StringComparison.OrdinalIgnoreCase)))
                        {
                            cloud.Title = confirmedTitle;
                        }
                        // Only the cloud list is written to the session cache after being patched.
                        ChatService.Instance.SaveSessionsToCache(_sessions);

                        try
                        {
                            // A failed folder refresh is ignored, so the confirmed rename still
                            // shows in the list.
                            await RefreshFoldersFromServerAsync();
                        }
                        catch (Exception)
                        {
                        }
                        if (string.Equals(_activeSessionId, session.Id, StringComparison.Ordinal))
                        {
                            // The top bar is updated only when the renamed session is the one
                            // currently open.
                            SetTopBarTitle(confirmedTitle, session.SessionKind);
                        }
                    }
                    // Rebuilds the sidebar with the current search text and keeps the scroll
                    // position.
                    RefreshSessionList(SearchBox.Text, preserveScroll: true);
                }
            }
            catch
            {
            }
            finally
            {
                if (sender is MenuFlyoutItem current)
                {
                    current.IsEnabled = true;
                }
            }
        }
        /// <summary>
        /// Tries to reach a session's saved working directory on this device and binds it to the
        /// session. It only asks the user to pick a new folder when both lookups fail. Errors are
        /// swallowed because the caller can go on without a working directory.
        /// </summary>
        private async Task TryHealLocalComputerWorkdirAsync(SessionInfo session, string workDirectory)
        {
            if (!LocalComputerService.IsSupported || string.IsNullOrWhiteSpace(session?.Id) || string.IsNullOrWhiteSpace(workDirectory))
            {
                return;
            }

            try
            {
                StorageFolder resolved = null;

                // Future access list entries whose metadata equals the path, ignoring case, are
                // tried in order. An entry whose token no longer opens is skipped, and the first
                // folder that opens wins.
                foreach (var entry in StorageApplicationPermissions.FutureAccessList.Entries)
                {
                    if (!string.Equals(entry.Metadata, workDirectory, StringComparison.OrdinalIgnoreCase))
                        continue;
                    try
                    {
                        resolved = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(entry.Token);
                        break;
                    }
                    catch
                    {
                    }
                }
                if (resolved == null)
                {
                    try
                    {
                        // This fallback opens the path directly and succeeds only if the app
                        // already has access to it.
                        resolved = await StorageFolder.GetFolderFromPathAsync(workDirectory);
                    }
                    catch
                    {
                    }
                }

                if (resolved != null)
                {
                    LocalComputerService.Instance.SaveWorkingDirectory(session.Id, resolved);
                    return;
                }

                // The default button is Ignore, and the message says the chat can still be used
                // without a working directory.
                var choose = new ContentDialog
                {
                    Title = "本地电脑工作目录不可用",
                    Content = "此对话使用了本地电脑工作目录：\n" + workDirectory +
                              "\n\n当前设备无法访问该目录。是否更换工作路径？不更换也能正常导入对话。",
                    PrimaryButtonText = "更换工作路径",
                    SecondaryButtonText = "忽略",
                    DefaultButton = ContentDialogButton.Secondary
                };
                if (await choose.ShowAsync() == ContentDialogResult.Primary)
                {
                    var picked = await LocalComputerService.Instance.PickWorkingDirectoryAsync();
                    // A cancelled picker returns null, and the session then keeps no new binding.
                    if (picked != null)
                    {
                        LocalComputerService.Instance.SaveWorkingDirectory(session.Id, picked);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reopens the chat saved at suspension and passes the saved state to the ChatPage it
        /// opens.
        /// </summary>
        private async Task RestoreSuspendedSessionAsync()
        {
            var state = await SuspendedChatStateService.TakeAsync();
            // Nothing is restored if no state was saved or the page has already been navigated
            // away from.
            if (state == null || _isNavigatedAway) return;

            // Temporary and saved temporary sessions get the temporary chat title. Every other
            // kind gets the generic one.
            var title = string.Equals(state.SessionKind, "temporary", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(state.SessionKind, "temporary_saved", StringComparison.OrdinalIgnoreCase)
                ? "临时对话"
                : "对话";

            var model = "auto";
            // A custom local session must still exist in local storage, or the restore stops. When
            // it exists, its stored title and model replace the defaults.
            if (string.Equals(state.SessionKind, "custom_local", StringComparison.OrdinalIgnoreCase))
            {
                var sessions = await CustomLocalChatService.Instance.GetSessionsAsync();
                var match = sessions.FirstOrDefault(s => string.Equals(s.Id, state.SessionId, StringComparison.OrdinalIgnoreCase));
                if (match == null) return;

                title = match.Title ?? title;
                model = match.Model;
            }

            OpenChat(title, new SessionInfo
            {
                Id = state.SessionId,
                Title = title,
                Model = model,
                SessionKind = state.SessionKind
            });

            // The state is only passed on if OpenChat left a ChatPage in the content frame.
            if (ContentFrame.Content is ChatPage page)
            {
                await page.RestoreSuspensionStateAsync(state);
            }
        }
        /// <summary>
        /// Saves a folder's inline rename. A blank name returns and keeps the editor open, and an
        /// unchanged name just closes the editor.
        /// </summary>
        private async Task SaveFolderRenameAsync(ChatFolder folder, string proposedName)
        {
            var name = proposedName?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            if (string.Equals(folder.Name, name, StringComparison.Ordinal))
            {
                CancelFolderRename(folder.Id);
                return;
            }

            var renamed = await ChatFolderService.Instance.RenameFolderAsync(folder.Id, name);
            // When the service rejects the rename, the folder stays in rename mode so the user can
            // try again.
            if (!renamed)
            {
                return;
            }

            // The renaming id is cleared before the refresh, so the rebuilt list shows the folder
            // as a normal row rather than an editor.
            _renamingFolderId = null;
            await RefreshFoldersFromServerAsync();
            RefreshSessionList(SearchBox.Text, preserveScroll: true);
        }

        private async void OnSaveFolderRenameClick(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries both the folder and the TextBox holding the proposed name.
            // Without either one the click is ignored.
            var action = (sender as Button)?.Tag as FolderRenameAction;
            if (action?.Folder == null || action.NameBox == null)
            {
                return;
            }

            await SaveFolderRenameAsync(action.Folder, action.NameBox.Text);
        }
    }
}
