/*
 * Drives a few chat-list actions on the main page: exporting a conversation to JSON, finishing or
 * cancelling a folder rename from the keyboard, adding or removing a session from a folder, and
 * importing a CRF conversation file. Export branches on whether the session is stored locally or
 * on the server. CRF import uses the file's source and signature status to pick one of two
 * targets: a local third-party session or a new server session whose messages go to the local
 * cache. Either way it refreshes the session list and opens the result. The `_isImportingCrfFile`
 * flag keeps two imports from running at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using EVNOVIO.Controls;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Shapes;

#nullable enable
namespace EVNOVIO.Views;

public sealed partial class MainPage
{
    private async void ExportVerifiableConversation_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem menuItem || menuItem.Tag is not SessionInfo session || string.IsNullOrWhiteSpace(session.Id)) return;

        // The item stays disabled for the whole export so it cannot start twice; the `finally`
        // block turns it back on even after an early return or an exception.
        menuItem.IsEnabled = false;
        try
        {
            var localSession = CustomLocalChatService.IsLocalSession(session);
            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                SuggestedFileName = GetSafeFileName(session.Title, "CX-LORLEVEL-verifiable-conversation"),
                DefaultFileExtension = ".json"
            };
            picker.FileTypeChoices.Add("JSON 对话文件", new List<string> { ".json" });

            // A null file means the user closed the picker, so nothing is exported.
            var file = await picker.PickSaveFileAsync();
            if (file == null) return;

            var confirmDialog = new ContentDialog
            {
                Title = "导出可验证对话",
                Content = "JSON 对话仅作为存档使用，无法直接在 CX LORLEVEL 客户端中导入。仍要导出吗？",
                PrimaryButtonText = "仍要导出",
                SecondaryButtonText = "取消",
                DefaultButton = ContentDialogButton.Secondary
            };
            // Secondary is the default button, so pressing Enter cancels; any result other than
            // Primary, including dismissing the dialog, stops the export.
            if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary) return;

            string resultMessage;
            if (localSession)
            {
                var messages = await CustomLocalChatService.Instance.GetMessagesAsync(session.Id);
                if (messages == null || messages.Count == 0)
                {
                    await ShowStorageMessageAsync("导出失败", "此对话没有可导出的消息。");
                    return;
                }

                // Local sessions are written by this app and may or may not get a signature;
                // `IsSigned` picks which line is added to the success message.
                var exportResult = await ConversationExportService.ExportThirdPartyJsonAsync(file, session.Title, session.Model, messages);
                resultMessage = "对话已保存为 UTF-8 编码的 JSON 文件。";
                if (exportResult.IsSigned)
                {
                    resultMessage = resultMessage + "\n\n已包含签名，可在 " + ServerConfig.GetCrfVerifyUrl() + " 验签。";
                }
                else
                {
                    resultMessage += "\n\n当前无法获取签名，此文件无法通过验签。";
                }
            }
            else
            {
                // Server sessions are exported from the server itself, so the message always says
                // an official signature is included.
                await ConversationExportService.ExportOfficialAsync(file, session.Id, true);
                resultMessage = "对话已从服务器导出为 JSON 文件，已包含官方签名。\n\n可在 " + ServerConfig.GetCrfVerifyUrl() + " 验签。";
            }

            await ShowStorageMessageAsync("导出成功", resultMessage);
        }
        catch (Exception ex)
        {
            // Any failure from the picker, the services or file writing ends up here and only its
            // message is shown.
            await ShowStorageMessageAsync("导出失败", ex.Message);
        }
        finally
        {
            menuItem.IsEnabled = true;
        }
    }

    private async void OnFolderRenameBoxKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (sender is not TextBox { Tag: FolderRenameAction action } || action.Folder == null) return;
        if (e.Key == VirtualKey.Enter)
        {
            // Marking the key as handled stops the TextBox from also processing Enter or Escape.
            e.Handled = true;
            await SaveFolderRenameAsync(action.Folder, action.NameBox.Text);
        }
        else if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            CancelFolderRename(action.Folder.Id);
        }
    }

    private async void OnSessionFolderMenuToggled(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem item || item.Tag is not SessionFolderAction action || string.IsNullOrEmpty(action.Session?.Id)) return;

        var folder = _folders.FirstOrDefault(candidate => candidate.Id == action.FolderId);
        if (folder == null) return;

        // The folder's whole session list is rebuilt and sent as a replacement. A null `Sessions`
        // counts as empty, and blank ids are dropped.
        var sessionIds = (folder.Sessions ?? new()).Select(session => session.Id).Where(id => !string.IsNullOrEmpty(id)).ToList();
        if (action.AddToFolder)
        {
            // The contains check keeps an id from being added twice if the toggle fires for a
            // session already in the folder.
            if (!sessionIds.Contains(action.Session.Id)) sessionIds.Add(action.Session.Id);
        }
        else
        {
            sessionIds.RemoveAll(id => id == action.Session.Id);
        }

        // Lists are refreshed only when the server accepts the change; on failure the UI keeps
        // showing the old membership.
        if (await ChatFolderService.Instance.ReplaceFolderSessionsAsync(folder.Id, sessionIds))
        {
            await RefreshFoldersFromServerAsync();
            RefreshSessionList(SearchBox.Text, refreshFolders: true);
        }
    }

    public async Task ImportCrfFileAsync(StorageFile file)
    {
        // A call made while an import is running returns silently. The flag is set before the
        // first await, so a second call always sees it.
        if (file == null || _isImportingCrfFile) return;
        _isImportingCrfFile = true;

        try
        {
            var imported = await CrfConversationService.ImportAsync(file);
            if (imported == null || imported.Messages == null || imported.Messages.Count == 0)
            {
                // An empty import is turned into an exception so the catch block reports it like
                // any other failure.
                throw new InvalidOperationException("CRF 文件中没有可导入的消息。");
            }

            // If a non-third-party source is not Verified, it goes through the unverified dialog,
            // and this includes Tampered. The tampered dialog is therefore only reached for
            // third-party sources. For example, an official source marked Tampered asks once and
            // can continue only as a third-party import.
            var importAsThirdParty = CrfConversationService.IsThirdPartySource(imported.Source);
            if (!importAsThirdParty && imported.SignatureStatus != CrfSignatureStatus.Verified)
            {
                var importAction = await ShowCrfUnverifiedImportDialogAsync();
                if (importAction != CrfTamperedImportAction.ImportAsThirdParty) return;
                importAsThirdParty = true;
            }
            else if (imported.SignatureStatus == CrfSignatureStatus.Tampered)
            {
                var importAction = await ShowCrfTamperedImportDialogAsync();
                if (importAction != CrfTamperedImportAction.ImportAsThirdParty) return;
            }

            // A third-party import maps the file's model through `GetThirdPartyImportModel`; an
            // official import keeps the model as written.
            var importedModel = importAsThirdParty ? GetThirdPartyImportModel(imported.Model) : imported.Model;

            SessionInfo? session;
            if (importAsThirdParty)
            {
                // Local saving is switched on before the import so the local chat service stores
                // the new session.
                ServerConfig.SetCustomApiLocalChatSavingEnabled(true);
                session = await CustomLocalChatService.Instance.ImportSessionAsync(imported.Title, importedModel, imported.Messages);
            }
            else
            {
                // An official import creates an empty server session, then puts the messages only
                // into the local cache under that session id.
                var sessionId = await ChatService.Instance.CreateSessionAsync(imported.Title, importedModel, "chat");
                if (string.IsNullOrWhiteSpace(sessionId)) throw new InvalidOperationException("无法创建官方对话。");

                session = new SessionInfo
                {
                    Id = sessionId,
                    Title = string.IsNullOrWhiteSpace(imported.Title) ? "导入的官方对话" : imported.Title,
                    Model = importedModel,
                    SessionKind = "official_imported",
                    UpdatedAt = DateTimeOffset.UtcNow.ToString("o")
                };
                await ChatService.Instance.SaveSessionMessagesToCacheAsync(session.Id, imported.Messages);
                // Inserting at index 0 puts the new session at the top before the list cache is
                // saved.
                _sessions.Insert(0, session);
                ChatService.Instance.SaveSessionsToCache(_sessions);
            }

            // Only the local import path can leave `session` null; the official path either
            // assigns one or throws.
            if (session == null) throw new InvalidOperationException("无法创建本地新对话。");
            if (!string.IsNullOrWhiteSpace(imported.WorkDirectory)) await TryHealLocalComputerWorkdirAsync(session, imported.WorkDirectory);

            // Local sessions come from the local chat service and official ones from `_sessions`,
            // so the matching list is refreshed before opening.
            if (CustomLocalChatService.IsLocalSession(session))
            {
                await RefreshCustomLocalSessionsAsync();
            }
            else
            {
                RefreshSessionList(SearchBox?.Text, refreshFolders: true);
            }
            OpenImportedSession(session);
            // The result message depends on both the signature status and whether the session was
            // imported as third party.
            await ShowStorageMessageAsync("导入成功", GetCrfSignatureStatusText(imported, importAsThirdParty));
        }
        catch (Exception ex)
        {
            await ShowStorageMessageAsync("导入失败", ex.Message);
        }
        finally
        {
            _isImportingCrfFile = false;
        }
    }
}
#nullable restore
