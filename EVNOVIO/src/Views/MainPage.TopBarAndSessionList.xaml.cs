/*
 * Drives the main page's top bar and sidebar session list. The top bar title and background follow
 * the session kind, which is stored in _activeTopBarSessionKind so theme changes and the Windows
 * Mobile status bar tint can reuse it. The status bar color comes from a configured color or from
 * the top bar brush. User name and avatar come from ServerConfig. Reply-notification changes
 * update the unread badge and then rebuild the sidebar, which RefreshSessionList recreates from
 * _sessions, _folders and _customLocalSessions as folder, pinned, uncategorized and local
 * sections, filtered by the search text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Compares folders by position, so the same folders in a different order count as
        /// different. A null list on either side, even both, gives false. Otherwise each pair must
        /// match on Id, Name, SessionCount and IsExpanded, and their session lists must match
        /// through SessionListsEqual.
        /// </summary>
        private static bool FolderListsEqual(IList<ChatFolder> previous, IList<ChatFolder> current)
        {
            if (previous == null || current == null || previous.Count != current.Count)
            {
                return false;
            }

            for (int index = 0; index < previous.Count; index++)
            {
                ChatFolder left = previous[index];
                ChatFolder right = current[index];
                if (left.Id != right.Id ||
                    left.Name != right.Name ||
                    left.SessionCount != right.SessionCount ||
                    left.IsExpanded != right.IsExpanded ||
                    !SessionListsEqual(left.Sessions, right.Sessions))
                {
                    return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Shows or hides the loading panel and starts or stops its ring together; any exception
        /// from the controls is swallowed.
        /// </summary>
        private void ShowLoading(bool show)
        {
            try
            {
                LoadingPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                LoadingRing.IsActive = show;
            }
            catch { }
        }

        public void SetTopBarTitle(string title, string sessionKind = null)
        {
            try
            {
                // An empty or null title falls back to the fixed default text. The color is then
                // reapplied for sessionKind, so a call without a kind resets the bar to the
                // default chrome brush.
                TopBarTitle.Text = string.IsNullOrEmpty(title) ? "LORDAVIO LORLEVEL" : title;
                SetTopBarColor(sessionKind);
            }
            catch { }
        }

        public void SetCurrentChatRefreshVisible(bool visible)
        {
            // The top-right refresh button is always hidden.
            RefreshCurrentChatButton.Visibility = Visibility.Collapsed;
        }

        public void SetCurrentChatRefreshEnabled(bool enabled)
        {
            RefreshCurrentChatButton.IsEnabled = enabled;
        }

        private void SetTopBarColor(string sessionKind = null)
        {
            // Stored before painting so the theme-change handler and the status bar fallback can
            // recompute the same brush later.
            _activeTopBarSessionKind = sessionKind;
            // Kinds are matched case-insensitively. "temporary_saved" and "temporary" get their
            // own brushes, and null or any other kind gets the system chrome brush.
            if (string.Equals(sessionKind, "temporary_saved", StringComparison.OrdinalIgnoreCase))
            {
                Windows11VisualStyleService.SetPageHeaderBackground(TopBar, ResolveTopBarBrush("SavedTemporaryChatBrush"));
            }
            else if (string.Equals(sessionKind, "temporary", StringComparison.OrdinalIgnoreCase))
            {
                Windows11VisualStyleService.SetPageHeaderBackground(TopBar, ResolveTopBarBrush("ClassicTemporaryChatBrush"));
            }
            else
            {
                Windows11VisualStyleService.SetPageHeaderBackground(TopBar, ResolveTopBarBrush("SystemControlBackgroundChromeMediumBrush"));
            }

            // The mobile status bar is retinted after every top bar color change so both stay in
            // step.
            ApplyMobileStatusBarTint();
        }

        private void ApplyMobileStatusBarTint()
        {
            try
            {
                // Only Windows Mobile has a status bar to tint; everywhere else this returns at
                // once.
                if (!DeviceCompatibilityService.IsWindowsMobile)
                {
                    return;
                }

                // StatusBar is reached through reflection: first by assembly-qualified name, then
                // by looking it up in the assembly that holds ApplicationView. If neither finds
                // it, or GetForCurrentView yields null, the method quietly does nothing.
                var statusBarType = Type.GetType("Windows.UI.ViewManagement.StatusBar, Windows")
                    ?? typeof(Windows.UI.ViewManagement.ApplicationView).GetTypeInfo().Assembly.GetType("Windows.UI.ViewManagement.StatusBar");
                if (statusBarType == null)
                {
                    return;
                }

                var statusBar = statusBarType.GetMethod("GetForCurrentView", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
                if (statusBar == null)
                {
                    return;
                }

                Color backgroundColor = GetMobileStatusBarBackgroundColor();
                // Picks the icon and text color from weighted luminance: above 160 gives black,
                // otherwise white. For the light fallback 243,243,243 the sum is 243, so it turns
                // black. For the dark fallback 32,32,32 the sum is 32, so it turns white.
                Color foregroundColor = ((0.299 * backgroundColor.R + 0.587 * backgroundColor.G + 0.114 * backgroundColor.B) > 160)
                    ? Colors.Black
                    : Colors.White;

                statusBarType.GetProperty("BackgroundColor")?.SetValue(statusBar, backgroundColor);
                // Opacity 1.0 makes the background color show fully. Properties that cannot be
                // found are skipped by the null-conditional calls.
                statusBarType.GetProperty("BackgroundOpacity")?.SetValue(statusBar, 1.0);
                statusBarType.GetProperty("ForegroundColor")?.SetValue(statusBar, foregroundColor);
            }
            catch { }
        }

        public void RefreshMobileStatusBarTint()
        {
            ApplyMobileStatusBarTint();
        }

        /// <summary>
        /// Tries sources in order and returns an opaque color. First comes a configured color that
        /// parses, with its alpha forced to 255. Then the top bar's current solid brush, then the
        /// brush for the active session kind or _defaultTopBarBackground, then the system chrome
        /// brush. Last is a fixed dark or light gray chosen by the active theme.
        /// </summary>
        private Color GetMobileStatusBarBackgroundColor()
        {
            Color configured;
            if (AccentColorService.TryParseColor(ServerConfig.GetMobileStatusBarColor(), out configured))
            {
                return Color.FromArgb(255, configured.R, configured.G, configured.B);
            }

            // A top bar background that is not a SolidColorBrush, or is fully transparent, cannot
            // supply a color, so the next source is tried.
            var brush = TopBar.Background as SolidColorBrush;
            if (brush == null || brush.Color.A == 0)
            {
                // Mirrors the kind-to-brush choice in SetTopBarColor, except a plain or unknown
                // kind uses _defaultTopBarBackground instead of the chrome brush.
                string topBarBrushKey = string.Equals(_activeTopBarSessionKind, "temporary_saved", StringComparison.OrdinalIgnoreCase)
                    ? "SavedTemporaryChatBrush"
                    : string.Equals(_activeTopBarSessionKind, "temporary", StringComparison.OrdinalIgnoreCase)
                        ? "ClassicTemporaryChatBrush"
                        : null;
                brush = (topBarBrushKey == null ? _defaultTopBarBackground : ResolveTopBarBrush(topBarBrushKey)) as SolidColorBrush;
            }

            if (brush == null || brush.Color.A == 0)
            {
                brush = ResolveTopBarBrush("SystemControlBackgroundChromeMediumBrush") as SolidColorBrush ?? (_defaultTopBarBackground as SolidColorBrush);
            }

            if (brush != null && brush.Color.A > 0)
            {
                return Color.FromArgb(255, brush.Color.R, brush.Color.G, brush.Color.B);
            }

            return AppThemeService.IsDarkThemeActive() ? Color.FromArgb(255, 32, 32, 32) : Color.FromArgb(255, 243, 243, 243);
        }

        /// <summary>
        /// Looks the key up in the page's own resources first, then in the application's. A failed
        /// lookup in either is swallowed, and null comes back when neither holds a Brush under that
        /// key.
        /// </summary>
        private Brush ResolveTopBarBrush(string key)
        {
            try
            {
                var local = Resources[key];
                if (local is Brush)
                {
                    return (Brush)local;
                }
            }
            catch { }

            try
            {
                return Application.Current.Resources[key] as Brush;
            }
            catch { }

            return null;
        }

        private void MainPage_ActualThemeChanged(FrameworkElement sender, object args)
        {
            // Brushes resolve differently per theme, so the top bar and status bar are recomputed
            // for the same session kind.
            SetTopBarColor(_activeTopBarSessionKind);
        }
        
        private void LoadUserInfo()
        {
            try
            {
                string username = ServerConfig.GetUsername();
                // An empty username leaves the name text as it was, while the avatar letter below
                // falls back to "U".
                if (!string.IsNullOrEmpty(username))
                {
                    UsernameTextBlock.Text = username;
                }
                
                AvatarTextBlock.Text = string.IsNullOrEmpty(username) ? "U" : username.Substring(0, 1).ToUpper();
                // The accent background and initial are set first so they remain if LoadUserAvatar
                // finds no avatar path or fails.
                UserAvatarBorder.Background = (Brush)Application.Current.Resources["SystemControlHighlightAccentBrush"];
                
                LoadUserAvatar();
            }
            catch { }
        }
        
        private void LoadUserAvatar()
        {
            try
            {
                string baseUrl = ServerConfig.GetServerUrl();
                string avatarPath = ServerConfig.GetAvatarUrl();
                if (!string.IsNullOrEmpty(avatarPath))
                {
                    try
                    {
                        var bitmapImage = new Windows.UI.Xaml.Media.Imaging.BitmapImage();
                        // An absolute avatar URL is used as is. Otherwise the path is appended to
                        // the server URL after trailing slashes are trimmed from the server URL.
                        // If building the URI throws, the inner catch keeps the accent background
                        // and initial.
                        var uri = Uri.TryCreate(avatarPath, UriKind.Absolute, out var absoluteUri)
                            ? absoluteUri
                            : new Uri(baseUrl.TrimEnd('/') + avatarPath);
                        bitmapImage.UriSource = uri;
                        var brush = new ImageBrush { ImageSource = bitmapImage };
                        UserAvatarBorder.Background = brush;
                        // The initial is cleared only once the image brush is in place, so the
                        // letter and the picture never show together.
                        AvatarTextBlock.Text = "";
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reloads the name and initial as well as the picture, since LoadUserInfo resets the
        /// background before loading the avatar.
        /// </summary>
        public void RefreshUserAvatar()
        {
            LoadUserInfo();
        }

        public void NotifyUnviewedAiReply(string sessionId)
        {
            // The service state changes first so the badge and the rebuilt list both read the new
            // unread state. The list is rebuilt with the current search text so the filter
            // survives.
            ReplyNotificationService.NotifyUnviewedReply(sessionId);
            UpdateUnreadReplyIndicator();
            RefreshSessionList(SearchBox.Text);
        }

        public void MarkChatReplyRead(string sessionId)
        {
            // Same order as NotifyUnviewedAiReply, clearing the mark instead of setting it.
            ReplyNotificationService.MarkReplyRead(sessionId);
            UpdateUnreadReplyIndicator();
            RefreshSessionList(SearchBox.Text);
        }

        public void RefreshReplyNotificationIndicators()
        {
            UpdateUnreadReplyIndicator();
            RefreshSessionList(SearchBox.Text);
        }

        public void ShowWelcomeAfterSessionDeleted(string sessionId)
        {
            // Only deleting the currently open session resets the page; deleting any other session
            // changes nothing here.
            if (!string.IsNullOrEmpty(sessionId) && string.Equals(_activeSessionId, sessionId, StringComparison.Ordinal))
            {
                // Cleared before UpdateSessionSelectionVisuals so no sidebar entry stays
                // highlighted.
                _activeSessionId = null;
                UpdateSessionSelectionVisuals();
                ContentFrame.Visibility = Visibility.Collapsed;
                WelcomePanel.Visibility = Visibility.Visible;
                SetTopBarTitle("LORDAVIO LORLEVEL");
                SetCurrentChatRefreshVisible(false);
            }
        }

        private void UpdateUnreadReplyIndicator()
        {
            // The badge shows only when the setting is enabled and the service reports at least
            // one unread reply.
            UnreadReplyIndicator.Visibility = ServerConfig.GetReplyUnreadBadgeEnabled() && ReplyNotificationService.HasUnreadReplies() ? Visibility.Visible : Visibility.Collapsed;
        }

        // The list is always rebuilt whole, folders included, and the active session's highlight
        // comes back from _activeSessionId; the other flags callers pass change nothing here.
        private void RefreshSessionList(string filter = "", bool refreshPinned = true, bool restoreScroll = false,
            bool preserveSelection = false, bool preserveScroll = false, bool skipDebounce = false,
            bool skipThemeRefresh = false, bool refreshFolders = false, bool keepLoadingUntilServerSync = false)
        {
            try
            {
                // True while the lists are being rebuilt, and reset in finally even when a step
                // throws.
                _isRefreshingSessionList = true;
                SessionListView.Items.Clear();
                
                // Local sessions are kept out of the main sections and shown only by
                // RefreshCustomLocalSessionList. With a filter, a session matches when its title
                // contains the text, ignoring case; a null title never matches.
                var sessions = _sessions.Where(session => !CustomLocalChatService.IsLocalSession(session)).ToList();
                var filteredSessions = string.IsNullOrEmpty(filter) ? sessions : sessions.Where(session => session.Title != null && session.Title.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

                // Step 1: Populate folders
                RefreshFolderList(filter);

                // Step 2: Filter out sessions that are already in folders.
                var uncategorizedSessions = filteredSessions.Where(session => !IsSessionInAnyFolder(session.Id)).ToList();
                // Pinned sessions are drawn from all filtered sessions, not only uncategorized
                // ones, so a pinned session that also sits in a folder appears in both places.
                var pinnedSessions = filteredSessions.Where(session => session.IsPinned).ToList();
                var unpinnedUncategorizedSessions = uncategorizedSessions.Where(session => !session.IsPinned).ToList();

                // When refreshPinned is false, the pinned list keeps its previous items, header
                // and count.
                if (refreshPinned)
                {
                    PinnedSessionListView.Items.Clear();
                    foreach (var session in pinnedSessions)
                    {
                        PinnedSessionListView.Items.Add(CreateSessionListItem(session));
                    }

                    PinnedSectionHeader.Visibility = pinnedSessions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    // The header stays visible while pinned sessions exist, but the list shows
                    // only when the section is expanded. The chevron uses one glyph for expanded
                    // and another for collapsed.
                    PinnedSessionListView.Visibility = pinnedSessions.Count > 0 && _arePinnedSessionsExpanded ? Visibility.Visible : Visibility.Collapsed;
                    PinnedSessionCountText.Text = pinnedSessions.Count.ToString();
                    PinnedSectionChevron.Glyph = _arePinnedSessionsExpanded ? "\uE70D" : "\uE76C";
                    if (_animatePinnedSectionExpansion && pinnedSessions.Count > 0 && _arePinnedSessionsExpanded)
                    {
                        AnimateTopLevelSectionExpansion(PinnedSessionListView);
                    }
                }

                // Step 3: Populate Uncategorized SessionListView
                UncategorizedSectionHeaderButton.Visibility = unpinnedUncategorizedSessions.Count > 0 || pinnedSessions.Count == 0 && FolderListPanel.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                UncategorizedSessionCountText.Text = unpinnedUncategorizedSessions.Count.ToString();
                UncategorizedSectionChevron.Glyph = _areUncategorizedSessionsExpanded ? "\uE70D" : "\uE76C";
                SessionListView.Visibility = _areUncategorizedSessionsExpanded ? Visibility.Visible : Visibility.Collapsed;
                // A collapsed section gets no items, because they were cleared at the start, and
                // its selection is reset.
                if (_areUncategorizedSessionsExpanded)
                {
                    AddDatedSessionItems(SessionListView, unpinnedUncategorizedSessions);
                    if (_animateUncategorizedSectionExpansion && unpinnedUncategorizedSessions.Count > 0)
                    {
                        AnimateTopLevelSectionExpansion(SessionListView);
                    }
                }
                else
                {
                    SessionListView.SelectedItem = null;
                }

                RefreshCustomLocalSessionList(filter);
            }
            catch { }
            finally
            {
                _isRefreshingSessionList = false;
                // Reapplies the sidebar font scale across the sidebar after the items are
                // recreated, whether or not the rebuild succeeded.
                ApplySidebarTextSizes(SidebarPanel, GetSidebarMenuFontScale());
            }
        }

        private void RefreshCustomLocalSessionList(string filter)
        {
            // With local chat saving turned off, the local section is hidden and emptied
            // regardless of _customLocalSessions.
            if (!ServerConfig.GetCustomApiLocalChatSavingEnabled())
            {
                CustomLocalSectionHeaderButton.Visibility = Visibility.Collapsed;
                CustomLocalSessionListView.Visibility = Visibility.Collapsed;
                CustomLocalSessionListView.Items.Clear();
                return;
            }

            // Only entries that CustomLocalChatService reports as local are shown. A null title is
            // treated as empty, so it matches only when there is no filter.
            var localSessions = _customLocalSessions.Where(CustomLocalChatService.IsLocalSession).ToList();
            var filteredLocalSessions = string.IsNullOrEmpty(filter)
                ? localSessions
                : localSessions.Where(session => (session.Title ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            CustomLocalSectionHeaderButton.Visibility = filteredLocalSessions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            CustomLocalSessionCountText.Text = filteredLocalSessions.Count.ToString();
            CustomLocalSectionChevron.Glyph = _areCustomLocalSessionsExpanded ? "\uE70D" : "\uE76C";
            // Items are cleared every time and refilled only when the section is expanded. The
            // header hides whenever no local session matches the filter.
            CustomLocalSessionListView.Items.Clear();
            CustomLocalSessionListView.Visibility = filteredLocalSessions.Count > 0 && _areCustomLocalSessionsExpanded ? Visibility.Visible : Visibility.Collapsed;
            if (_areCustomLocalSessionsExpanded)
            {
                AddDatedSessionItems(CustomLocalSessionListView, filteredLocalSessions);
                if (_animateCustomLocalSectionExpansion && filteredLocalSessions.Count > 0)
                {
                    AnimateTopLevelSectionExpansion(CustomLocalSessionListView);
                }
            }
        }

        private bool IsSessionInAnyFolder(string sessionId)
        {
            // Matches ids by exact string equality across every folder's session list. A null or
            // empty id is never in a folder, and folders with a null Sessions list are skipped.
            return !string.IsNullOrEmpty(sessionId) && _folders.Any(folder => folder.Sessions != null && folder.Sessions.Any(session => session.Id == sessionId));
        }

        private void RefreshFolderList(string filter)
        {
            FolderListPanel.Children.Clear();

            FolderSectionChevron.Glyph = _areFoldersExpanded ? "\uE70D" : "\uE76C";
            // The count shows every folder, not just those that match the filter.
            FolderSectionCountText.Text = _folders.Count.ToString();
            NewFolderButton.Visibility = _areFoldersExpanded && !_isCreatingFolder ? Visibility.Visible : Visibility.Collapsed;
            FolderListPanel.Visibility = _areFoldersExpanded ? Visibility.Visible : Visibility.Collapsed;
            
            // A collapsed folder section ends with an empty panel, which RefreshSessionList then
            // reads as having no folders.
            if (!_areFoldersExpanded) return;

            if (_isCreatingFolder)
            {
                // The new-folder editor goes first, ahead of existing folders, while the New
                // Folder button stays hidden.
                FolderListPanel.Children.Add(CreateNewFolderControl());
            }

            foreach (var folder in _folders)
            {
                var matchingSessions = (folder.Sessions ?? new List<SessionInfo>())
                    .Where(session => string.IsNullOrEmpty(filter) || (session.Title ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
                bool matchesFolderName = !string.IsNullOrEmpty(filter) && (folder.Name ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                // A folder appears when there is no filter, when its name contains the filter, or
                // when any of its session titles do. A name match shows all its sessions;
                // otherwise only the matching ones are shown. For filter "work", a folder named
                // "Work notes" shows all of its sessions. A folder "Misc" holding "Homework" and
                // "Recipes" shows only "Homework".
                if (string.IsNullOrEmpty(filter) || matchesFolderName || matchingSessions.Count > 0)
                {
                    var sessionsToDisplay = matchesFolderName
                        ? folder.Sessions ?? new List<SessionInfo>()
                        : matchingSessions;
                    FolderListPanel.Children.Add(CreateFolderControl(folder, sessionsToDisplay));
                }
            }

            // Animates only when the section is expanded and has at least one control to show.
            if (_animateFolderSectionExpansion && FolderListPanel.Visibility == Visibility.Visible && FolderListPanel.Children.Count > 0)
            {
                AnimateTopLevelSectionExpansion(FolderListPanel);
            }
        }
    }
}
