/*
 * Handles three context-menu actions: deleting a chat folder, deleting a conversation, and
 * exporting a conversation to a .crf file. Each handler reads its target from the sender's Tag and
 * asks the user through a dialog or file picker. It then calls either the custom local chat
 * service or the cloud services, chosen by CustomLocalChatService.IsLocalSession. After a
 * successful delete, the handler updates the page's session data and folders, then rebuilds the
 * visible list using the current search box text.
 */
#nullable disable

using System;
using System.Collections.Generic;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using EVNOVIO.Models;
using EVNOVIO.Services;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage
    {
        /// <summary>
        /// Deletes the folder in the item's Tag. The dialog says the chats in it stay in the
        /// conversation list.
        /// </summary>
        private async void DeleteFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuFlyoutItem item && item.Tag is ChatFolder folder)
            {
                ContentDialog dialog = new ContentDialog();
                dialog.Title = "删除文件夹";
                dialog.Content = $"确定要删除「{folder.Name}」吗？其中的对话会保留在对话列表中。";
                dialog.PrimaryButtonText = "删除";
                dialog.CloseButtonText = "取消";
                // Close is the default button, so pressing Enter cancels instead of deleting.
                dialog.DefaultButton = ContentDialogButton.Close;
                var result = await dialog.ShowAsync();
                if (result == ContentDialogResult.Primary)
                {
                    bool success = await ChatFolderService.Instance.DeleteFolderAsync(folder.Id);
                    if (success)
                    {
                        // The folder reload is awaited before the session list is rebuilt. If the
                        // server delete reports failure, nothing is refreshed.
                        await RefreshFoldersFromServerAsync();
                        RefreshSessionList(SearchBox.Text, skipThemeRefresh: true);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the user to confirm, then deletes one conversation from local storage or from the
        /// server. If the delete succeeds, the handler clears the cached state tied to that
        /// session.
        /// </summary>
        private async void DeleteMenu_Click(object sender, RoutedEventArgs e)
        {
            // Any exception thrown in this handler is caught by the empty catch below, so the
            // handler ends without showing anything.
            try
            {
                if (sender is Control item && item.Tag is SessionInfo session)
                {
                    ContentDialog dialog = new ContentDialog();
                    dialog.Title = "删除对话";
                    // A session with a null Title is shown in the prompt under the default
                    // new-conversation name.
                    dialog.Content = $"确定要删除「{session.Title ?? "新对话"}」吗？此操作不可撤销。";
                    dialog.PrimaryButtonText = "删除";
                    dialog.SecondaryButtonText = "取消";
                    dialog.DefaultButton = ContentDialogButton.Close;

                    var result = await dialog.ShowAsync();
                    if (result == ContentDialogResult.Primary)
                    {
                        // Disables the menu item while the delete is awaited. It is re-enabled
                        // only on the failure branch.
                        item.IsEnabled = false;
                        bool customLocal = CustomLocalChatService.IsLocalSession(session);
                        bool deleteOk = customLocal
                            ? await CustomLocalChatService.Instance.DeleteSessionAsync(session.Id)
                            : await ChatService.Instance.DeleteSessionAsync(session.Id);
                        if (deleteOk)
                        {
                            // This check applies only to cloud sessions. The id comparison ignores
                            // case, so a remembered last-opened id that differs only in letter
                            // case is still cleared.
                            if (!customLocal && string.Equals(
                                    ServerConfig.GetLastOpenedCloudSessionId(),
                                    session.Id,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                ServerConfig.ClearLastOpenedCloudSessionId();
                            }
                            if (customLocal)
                            {
                                // Local sessions are removed from their own list, and the page
                                // switches away from the deleted session.
                                _customLocalSessions.RemoveAll(s => s.Id == session.Id);
                                ShowWelcomeAfterSessionDeleted(session.Id);
                            }
                            else
                            {
                                // For cloud sessions, the remaining sessions are written back to
                                // the cache, the deleted session's cached messages are cleared,
                                // and folders are reloaded.
                                _sessions.RemoveAll(s => s.Id == session.Id);
                                ChatService.Instance.SaveSessionsToCache(_sessions);
                                await ChatService.Instance.ClearSessionMessagesCacheAsync(session.Id);
                                await RefreshFoldersFromServerAsync();
                            }
                            RefreshSessionList(SearchBox.Text, skipThemeRefresh: true);
                        }
                        else
                        {
                            item.IsEnabled = true;
                            ContentDialog failDialog = new ContentDialog();
                            failDialog.Title = "删除失败";
                            failDialog.Content = "无法删除该对话，请检查网络连接后重试。";
                            failDialog.CloseButtonText = "确定";
                            await failDialog.ShowAsync();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Exports a conversation as a .crf file. Local sessions are written by
        /// CrfConversationService from their stored messages. Cloud sessions are exported through
        /// ConversationExportService from the server.
        /// </summary>
        private async void ExportOfficialCrf_Click(object sender, RoutedEventArgs e)
        {
            // Sessions with a blank Id are ignored.
            if (sender is MenuFlyoutItem item && item.Tag is SessionInfo session && !string.IsNullOrWhiteSpace(session.Id))
            {
                // Disables the item for the whole export. The finally block re-enables it even
                // after a cancelled picker or an early return.
                item.IsEnabled = false;

                try
                {
                    bool customLocal = CustomLocalChatService.IsLocalSession(session);
                    FileSavePicker picker = new FileSavePicker();
                    picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
                    // When the title cannot give a usable name, GetSafeFileName falls back to the
                    // fixed default name given here.
                    picker.SuggestedFileName = GetSafeFileName(session.Title, "LORDAVIO-LORLEVEL-conversation");
                    picker.DefaultFileExtension = ".crf";
                    picker.FileTypeChoices.Add("LORDAVIO LORLEVEL 对话文件", new List<string> { ".crf" });

                    StorageFile file = await picker.PickSaveFileAsync();
                    // A null file means the user cancelled the picker, so nothing is exported.
                    if (file == null)
                    {
                        return;
                    }

                    List<ChatMessage> messages = null;
                    if (customLocal)
                    {
                        messages = await CustomLocalChatService.Instance.GetMessagesAsync(session.Id);
                        // A null or empty message list stops the export with a message. The chosen
                        // file is left as it is.
                        if (messages == null || messages.Count == 0)
                        {
                            await ShowStorageMessageAsync("导出失败", "此对话没有可导出的消息。");
                            return;
                        }

                        var localCfg = CustomApiConfig.GetByModelId(session.Model);
                        // The label uses the config's DisplayName, then its ModelName, then the
                        // raw session.Model. If no config matches, localCfg is null and
                        // session.Model is used.
                        string modelLabel = localCfg?.DisplayName ?? localCfg?.ModelName ?? session.Model;
                        string thirdPartySource = CrfConversationService.GetThirdPartySource(modelLabel);
                        string workingDirectory = null;
                        // A working directory is optional. When none is found, null is passed to
                        // the export.
                        StorageFolder workingFolder = await LocalComputerService.Instance.TryGetWorkingDirectoryAsync(session.Id);
                        if (workingFolder != null)
                        {
                            workingDirectory = workingFolder.Path;
                        }
                        CrfExportResult result = await CrfConversationService.ExportAsync(
                            file,
                            session.Title,
                            session.Model,
                            messages,
                            thirdPartySource,
                            workingDirectory);
                        string localMessage = "对话已保存为 UTF-8 编码的 CRF 文件。";
                        // The result reports whether the file could be signed. If not, a note is
                        // added saying an unsigned file was exported.
                        if (!result.IsSigned)
                        {
                            localMessage += "\n\n当前无法获取签名，已导出无签名 CRF 文件。";
                        }
                        await ShowStorageMessageAsync("导出成功", localMessage);
                        return;
                    }

                    // Cloud sessions skip the local branch and export from the server. The success
                    // message includes the verification address from ServerConfig.
                    await ConversationExportService.ExportOfficialAsync(file, session.Id, false);
                    await ShowStorageMessageAsync(
                        "导出成功",
                        "对话已从服务器导出为 CRF 文件，已包含官方签名。\n\n可在 " + ServerConfig.GetCrfVerifyUrl() + " 验签。");
                }
                catch (Exception ex)
                {
                    // Any failure in picking, loading or writing is shown to the user using the
                    // exception's message.
                    await ShowStorageMessageAsync("导出失败", ex.Message);
                }
                finally
                {
                    item.IsEnabled = true;
                }
            }
        }
    }
}
