/*
 * Runs the sidebar's collapsible session sections, its text scaling and inline folder renaming,
 * and opens a chat session in the content frame. Expand and collapse methods set the section flags
 * even when the list controls are not built yet, and touch the list and chevron only if they
 * exist. Font scaling and folder renaming both rebuild the session list through RefreshSessionList
 * with skipDebounce. Opening a session records the active id, repaints the row backgrounds in
 * every session list and in the folder panel, and then navigates to ChatPage.
 */
using EVNOVIO.Models;
using EVNOVIO.Services;
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Media.SpeechRecognition;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Fades in and slides a section's content down from its top edge. The start state is set
        /// before the storyboard begins so the element is not drawn at full opacity for a frame.
        /// The RenderTransform is replaced with a fresh CompositeTransform so the TranslateY and
        /// ScaleY property paths below have a target. The origin (0.5, 0.0) makes the 0.96 to 1.0
        /// scale grow from the top edge.
        /// </summary>
        private void AnimateSectionPopup(UIElement sectionContent)
        {
            sectionContent.Opacity = 0.0;
            sectionContent.RenderTransformOrigin = new Point(0.5, 0.0);
            sectionContent.RenderTransform = new CompositeTransform
            {
                TranslateY = -10.0,
                ScaleY = 0.96,
            };

            var storyboard = new Storyboard();
            // One ease-out curve is shared by all three animations. They all run for 210 ms, so
            // they finish together.
            var easing = new ExponentialEase
            {
                EasingMode = EasingMode.EaseOut,
                Exponent = 5.0,
            };
            var opacityAnimation = new DoubleAnimation
            {
                From = 0.0,
                To = 1.0,
                Duration = new Duration(System.TimeSpan.FromMilliseconds(210)),
                EasingFunction = easing,
            };
            var translateAnimation = new DoubleAnimation
            {
                From = -10.0,
                To = 0.0,
                Duration = new Duration(System.TimeSpan.FromMilliseconds(210)),
                EasingFunction = easing,
            };
            var scaleAnimation = new DoubleAnimation
            {
                From = 0.96,
                To = 1.0,
                Duration = new Duration(System.TimeSpan.FromMilliseconds(210)),
                EasingFunction = easing,
            };

            Storyboard.SetTarget(opacityAnimation, sectionContent);
            Storyboard.SetTargetProperty(opacityAnimation, nameof(UIElement.Opacity));
            storyboard.Children.Add(opacityAnimation);

            Storyboard.SetTarget(translateAnimation, sectionContent);
            Storyboard.SetTargetProperty(
                translateAnimation,
                "(UIElement.RenderTransform).(CompositeTransform.TranslateY)");
            storyboard.Children.Add(translateAnimation);

            Storyboard.SetTarget(scaleAnimation, sectionContent);
            Storyboard.SetTargetProperty(
                scaleAnimation,
                "(UIElement.RenderTransform).(CompositeTransform.ScaleY)");
            storyboard.Children.Add(scaleAnimation);

            storyboard.Begin();
        }

        /// <summary>
        /// Returns early when the section is already collapsed, so repeated calls change nothing.
        /// The flags are updated before the null check, so a call made before the list view exists
        /// still fixes the state for when it is built. The animate flag is cleared so this
        /// programmatic change is not animated.
        /// </summary>
        public void CollapsePinnedSection()
        {
            if (!_arePinnedSessionsExpanded)
                return;

            _arePinnedSessionsExpanded = false;
            _animatePinnedSectionExpansion = false;
            if (PinnedSessionListView == null)
                return;

            PinnedSessionListView.Visibility = Visibility.Collapsed;
            PinnedSectionChevron.Glyph = "\uE76C";
        }

        public void CollapseUncategorizedSection()
        {
            if (!_areUncategorizedSessionsExpanded)
                return;

            _areUncategorizedSessionsExpanded = false;
            _animateUncategorizedSectionExpansion = false;
            if (SessionListView == null)
                return;

            SessionListView.Visibility = Visibility.Collapsed;
            UncategorizedSectionChevron.Glyph = "\uE76C";
        }

        /// <summary>
        /// Mirrors CollapseUncategorizedSection: it is idempotent, records the flag even without a
        /// list view, and shows the list and switches the chevron glyph when the control exists.
        /// </summary>
        public void ExpandUncategorizedSection()
        {
            if (_areUncategorizedSessionsExpanded)
                return;

            _areUncategorizedSessionsExpanded = true;
            _animateUncategorizedSectionExpansion = false;
            if (SessionListView == null)
                return;

            SessionListView.Visibility = Visibility.Visible;
            UncategorizedSectionChevron.Glyph = "\uE70D";
        }

        /// <summary>
        /// Same pattern as ExpandUncategorizedSection, applied to the pinned section's flags, list
        /// view and chevron.
        /// </summary>
        public void ExpandPinnedSection()
        {
            if (_arePinnedSessionsExpanded)
                return;

            _arePinnedSessionsExpanded = true;
            _animatePinnedSectionExpansion = false;
            if (PinnedSessionListView == null)
                return;

            PinnedSessionListView.Visibility = Visibility.Visible;
            PinnedSectionChevron.Glyph = "\uE70D";
        }

        public void ApplySidebarMenuFontSizePreference()
        {
            // The refresh is skipped while one is already in progress. Sizes are applied after
            // this call, so rows it adds to the tree synchronously are scaled as well.
            if (!_isRefreshingSessionList && SessionListView != null)
            {
                RefreshSessionList(SearchBox?.Text, skipDebounce: true);
            }

            ApplySidebarTextSizes(SidebarPanel, GetSidebarMenuFontScale());
        }

        private static double GetSidebarMenuFontScale()
        {
            // Any mode other than "small" or "large", including null, gives the normal scale of
            // 1.0.
            return ServerConfig.GetSidebarMenuFontSizeMode() switch
            {
                "small" => 0.90,
                "large" => 1.15,
                _ => 1.00,
            };
        }

        /// <summary>
        /// Walks the whole visual tree under the element. The first time it visits a TextBlock or
        /// AutoSuggestBox, it stores the control's current FontSize in Tag. Every later call scales
        /// from that stored base, so the sizes never compound. For example, a base of 14 becomes
        /// 16.1 at 1.15, and a later 0.90 call gives 12.6, not 16.1 × 0.90. Any non-double Tag
        /// already on these controls is overwritten.
        /// </summary>
        private static void ApplySidebarTextSizes(DependencyObject element, double scale)
        {
            if (element is TextBlock textBlock)
            {
                if (!(textBlock.Tag is double))
                {
                    textBlock.Tag = textBlock.FontSize;
                }
                textBlock.FontSize = (double)textBlock.Tag * scale;
            }
            else if (element is AutoSuggestBox searchBox)
            {
                if (!(searchBox.Tag is double))
                {
                    searchBox.Tag = searchBox.FontSize;
                }
                searchBox.FontSize = (double)searchBox.Tag * scale;
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                ApplySidebarTextSizes(VisualTreeHelper.GetChild(element, i), scale);
            }
        }

        private void RenameFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuFlyoutItem item) || !(item.Tag is ChatFolder folder))
                return;

            // In "dialog" mode the rename is handed to RenameFolder. Otherwise the folder's id is
            // recorded and the list is rebuilt, so the rebuild knows which folder is being
            // renamed.
            if (ServerConfig.GetFolderNamingMode() == "dialog")
            {
                RenameFolder(folder);
                return;
            }

            _renamingFolderId = folder.Id;
            RefreshSessionList(SearchBox.Text, skipDebounce: true);
        }

        private void CancelFolderRenameButton_Click(object sender, RoutedEventArgs e)
        {
            var folder = ((sender as Button)?.Tag) as ChatFolder;
            if (folder != null)
            {
                CancelFolderRename(folder.Id);
            }
        }

        private void CancelFolderRename(string folderId)
        {
            // Ordinal match only. A cancel for a folder that is not the one being renamed leaves
            // the state alone and skips the list rebuild.
            if (!string.Equals(_renamingFolderId, folderId, System.StringComparison.Ordinal))
            {
                return;
            }

            _renamingFolderId = null;
            RefreshSessionList(SearchBox.Text, skipDebounce: true);
        }

        private void OpenSessionButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.Tag is SessionInfo session))
                return;

            OpenSession(session);
        }

        public void OpenImportedSession(SessionInfo session)
        {
            OpenSession(session);
        }

        // saveVisit keeps a server session as the last-opened one that the "last chat" start
        // destination reopens; restoreScroll changes nothing here, the chat page keeps its own
        // scroll position.
        private void OpenSession(SessionInfo session, bool keepSidebarOpen = false, bool saveVisit = true, bool restoreScroll = false)
        {
            // Sessions with no usable id are ignored.
            if (session == null || string.IsNullOrWhiteSpace(session.Id))
                return;

            // When the session is already active and ChatPage is showing, there is no need to
            // navigate again. The call only hides the sidebar, unless the caller asked to keep it
            // open.
            if (string.Equals(_activeSessionId, session.Id, System.StringComparison.Ordinal) &&
                ContentFrame.Content is ChatPage)
            {
                if (!keepSidebarOpen)
                {
                    HideSidebar(true);
                }
                return;
            }

            if (!keepSidebarOpen)
            {
                HideSidebar(true);
            }

            WelcomePanel.Visibility = Visibility.Collapsed;
            ContentFrame.Visibility = Visibility.Visible;
            _activeSessionId = session.Id;
            // Sessions of kind "custom_local", compared case-insensitively, are never stored as
            // the last opened cloud session, even when saveVisit is true.
            if (saveVisit && !string.Equals(session.SessionKind, "custom_local", System.StringComparison.OrdinalIgnoreCase))
                ServerConfig.SetLastOpenedCloudSessionId(session.Id);
            // The active id is set just above, before this repaint and before navigation, so the
            // row backgrounds already reflect the newly opened session.
            UpdateSessionSelectionVisuals();
            SetTopBarTitle(session.Title ?? "对话", session.SessionKind);
            SetCurrentChatRefreshVisible(true);

            try
            {
                NavigateContentFrame(typeof(ChatPage), session);
            }
            catch (System.Exception)
            {
            }
        }

        private void UpdateSessionSelectionVisuals()
        {
            // The three list views are assumed to exist here; none of them is null-checked.
            var sessionListViews = new[] { PinnedSessionListView, SessionListView, CustomLocalSessionListView };
            foreach (var listView in sessionListViews)
            {
                // Clearing SelectedItem leaves the highlight to the background that
                // GetSessionBackground computes. Only ListViewItem entries whose Tag is a
                // SessionInfo are repainted; any other items are skipped.
                listView.SelectedItem = null;
                foreach (var item in listView.Items.OfType<ListViewItem>())
                {
                    if (!(item.Tag is SessionInfo itemSession))
                        continue;

                    var isSavedTemporary = string.Equals(
                        itemSession.SessionKind,
                        "temporary_saved",
                        System.StringComparison.OrdinalIgnoreCase);
                    item.Background = GetSessionBackground(itemSession, isSavedTemporary);
                }
            }

            // Sessions inside folders sit in Borders in the folder panel rather than in these list
            // views, so they are repainted by a separate tree walk.
            UpdateFolderSelectionVisuals(FolderListPanel);
        }

        /// <summary>
        /// Recursively repaints every Border tagged with a SessionInfo, at any depth. The walk
        /// continues into the children of a matched Border, so nested tagged Borders are repainted
        /// too.
        /// </summary>
        private void UpdateFolderSelectionVisuals(DependencyObject root)
        {
            if (root is Border border && border.Tag is SessionInfo session)
            {
                var isSavedTemporary = string.Equals(
                    session.SessionKind,
                    "temporary_saved",
                    System.StringComparison.OrdinalIgnoreCase);
                border.Background = GetSessionBackground(session, isSavedTemporary);
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                UpdateFolderSelectionVisuals(VisualTreeHelper.GetChild(root, i));
            }
        }
    }
}
