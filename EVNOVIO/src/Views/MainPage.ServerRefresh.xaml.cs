/*
 * Refreshes the main page's session sidebar from server sessions, server folders and, optionally,
 * locally saved custom-API chats. RefreshSessionsFromServer is the central path;
 * _sessionRefreshLock makes concurrent refreshes run one after another. It merges the fetched
 * list, caches it when it changed, then refreshes folders and local sessions before hiding the
 * loading indicator. The background refresh and the refresh button both call it.
 * RefreshSessionList redraws the list only when a comparison reports a change, and several steps
 * stop early once _isNavigatedAway is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.Storage.Pickers;
using Windows.Storage;
using EVNOVIO.Models;
using EVNOVIO.Services;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage : Page
    {
        public async Task RefreshCustomLocalSessionsAsync()
        {
            try
            {
                List<SessionInfo> sessions;
                // When local saving is off, the list becomes empty, so local sessions shown
                // earlier disappear at the next change check.
                if (ServerConfig.GetCustomApiLocalChatSavingEnabled())
                {
                    sessions = await CustomLocalChatService.Instance.GetSessionsAsync();
                }
                else
                {
                    sessions = new List<SessionInfo>();
                }

                // The comparison runs before the field is replaced, because it needs the old list;
                // the list is redrawn only on a real change.
                var changed = !SessionListsEqual(_customLocalSessions, sessions);
                _customLocalSessions = sessions;
                if (changed)
                {
                    RefreshSessionList(SearchBox?.Text, preserveSelection: true);
                }
            }
            catch
            {
                // Local sessions are optional; keep the current list.
            }
        }

        private async Task RefreshSessionsFromServer()
        {
            // Serializes refreshes; the release in finally frees the lock on success, early return
            // and failure alike.
            await _sessionRefreshLock.WaitAsync();
            try
            {
                var sessions = await ChatService.Instance.GetSessionsAsync();
                // The page may have been left during the await; returning skips all UI and cache
                // updates, but finally still releases the lock.
                if (_isNavigatedAway)
                {
                    return;
                }

                if (sessions != null)
                {
                    // Captured before _sessions is replaced, so it holds the metadata the page
                    // last knew for the active session.
                    var previousActiveSession = _sessions.FirstOrDefault(item =>
                        string.Equals(item.Id, _activeSessionId, StringComparison.Ordinal));
                    // The official_imported kind is carried over from the previous list by id. For
                    // example, if the old list has session "a" marked official_imported and the
                    // fresh "a" has another kind, the fresh one is set to official_imported.
                    foreach (var session in sessions)
                    {
                        var previousSession = _sessions.FirstOrDefault(item =>
                            string.Equals(item.Id, session.Id, StringComparison.Ordinal) &&
                            string.Equals(item.SessionKind, "official_imported", StringComparison.OrdinalIgnoreCase));
                        if (previousSession != null)
                        {
                            session.SessionKind = "official_imported";
                        }
                    }

                    var freshActiveSession = sessions.FirstOrDefault(item =>
                        string.Equals(item.Id, _activeSessionId, StringComparison.Ordinal));
                    var activeSessionChanged = HasSessionMetadataChanged(previousActiveSession, freshActiveSession);
                    var sessionListChanged = !SessionListsEqual(_sessions, sessions);
                    // A metadata-only change updates the cache, but only a change to the list
                    // itself redraws the sidebar.
                    var sessionContentChanged = sessionListChanged || !SessionMetadataListsEqual(_sessions, sessions);

                    _sessions = sessions;
                    if (sessionContentChanged)
                    {
                        ChatService.Instance.SaveSessionsToCache(sessions);
                    }
                    if (sessionListChanged)
                    {
                        RefreshSessionList(SearchBox.Text, preserveSelection: true);
                    }

                    try
                    {
                        await RefreshFoldersFromServerAsync();
                    }
                    catch (Exception)
                    {
                        // Folder membership is auxiliary data; a folder probe
                        // failure must never stop the recents list from refreshing.
                    }

                    // The open chat is reloaded only when the active session's own metadata
                    // changed, not on every refresh.
                    if (activeSessionChanged && ContentFrame.Content is ChatPage chatPage)
                    {
                        chatPage.RefreshCurrentConversation();
                    }
                }

                // Runs even when the server returned null, so local sessions are still refreshed.
                await RefreshCustomLocalSessionsAsync();
                ShowLoading(false);
            }
            catch
            {
                // Without the server an empty list falls back to the cached sessions; a list already
                // shown is kept as it is, so a failed timer refresh does not redraw it.
                if (_sessions.Count == 0)
                {
                    // Cached sessions are loaded only when nothing is shown yet.
                    LoadCachedSessionsImmediately();
                }
                ShowLoading(false);
            }
            finally
            {
                _sessionRefreshLock.Release();
            }
        }

        private async Task RefreshFoldersFromServerAsync()
        {
            var folders = await ChatFolderService.Instance.GetFoldersAsync();
            if (folders == null || _isNavigatedAway)
            {
                return;
            }

            // Allows at most three folder detail requests at once.
            using (var folderRequestLock = new SemaphoreSlim(3, 3))
            {
                var sessionProbeTasks = folders.Select(async folder =>
                {
                    // Without an explicit version, the normalized UpdatedAt serves as the version
                    // to request.
                    var requestedVersion = folder.Version ?? ChatFolderService.NormalizeSyncToken(folder.UpdatedAt);
                    await folderRequestLock.WaitAsync();
                    try
                    {
                        var detail = await ChatFolderService.Instance.GetFolderSessionsCompleteAsync(
                            folder.Id, expectedVersion: requestedVersion);
                        if (detail?.Sessions != null)
                        {
                            // These writes go to the freshly fetched folder objects, before they
                            // are compared with _folders.
                            folder.LoadedSynchronizedVersion = requestedVersion;
                            // The sidebar draws the folder's rows from its sessions.
                            folder.Sessions = detail.Sessions;
                            foreach (var session in detail.Sessions)
                            {
                                if (!string.IsNullOrWhiteSpace(session.Id))
                                {
                                    folder.SessionIds.Add(session.Id);
                                }
                            }
                        }
                    }
                    finally
                    {
                        folderRequestLock.Release();
                    }
                });

                // ToList starts every probe. A failure in any probe surfaces here and propagates
                // to the caller, whose catch keeps the sessions refresh going.
                await Task.WhenAll(sessionProbeTasks.ToList());
            }

            if (_isNavigatedAway)
            {
                return;
            }

            // The comparison runs after the details are loaded, so changed folder contents count
            // as a change.
            var changed = !FolderListsEqual(_folders, folders);
            _folders = folders;
            if (changed)
            {
                ChatFolderService.Instance.SaveFoldersToCache(folders);
                RefreshSessionList(SearchBox.Text, preserveSelection: true);
            }
        }

        private async void RefreshSessionsInBackground()
        {
            // Skips the refresh while the window is hidden or the page has been left.
            if (!App.IsWindowVisible || _isNavigatedAway)
            {
                return;
            }

            try
            {
                // Authentication is refreshed first, so the session request uses current
                // credentials.
                if (ServerConfig.UsesMobilePersistentAuthentication())
                {
                    await AuthService.Instance.RefreshAuthenticationIfNeededAsync();
                }

                await RefreshSessionsFromServer();
            }
            catch
            {
                // Best-effort background refresh; keep cached sessions visible
            }
        }

        private async void RefreshCurrentChatButton_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled and its glyph swapped while the refresh runs; finally
            // restores both.
            RefreshCurrentChatButton.IsEnabled = false;
            RefreshCurrentChatButton.Content = "\uE895";
            try
            {
                if (ContentFrame.Content is ChatPage chatPage)
                {
                    chatPage.RefreshCurrentConversation();
                }

                var refreshTask = RefreshSessionsFromServer();
                // Waits at most 20 seconds. After a timeout the refresh keeps running and holds
                // the lock, so a second click waits for it.
                await Task.WhenAny(refreshTask, Task.Delay(TimeSpan.FromSeconds(20)));
            }
            catch
            {
                // Best-effort foreground check; keep the local-first view usable.
            }
            finally
            {
                RefreshCurrentChatButton.Content = "\uE72C";
                RefreshCurrentChatButton.IsEnabled = true;
            }
        }
    }
}
