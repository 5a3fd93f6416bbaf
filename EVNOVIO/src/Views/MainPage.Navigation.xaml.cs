/*
 * Slides the navigation sidebar in and out, and switches the content frame between chat, file
 * library, settings and account pages. ShowSidebar and HideSidebar share _isAnimating,
 * _isSidebarOpen and _activeSidebarStoryboard, so a second sidebar animation cannot start while
 * one is running, and a pinned sidebar ignores both. Each navigation path hides the sidebar, hides
 * the welcome panel, shows ContentFrame, sets or clears _activeSessionId, refreshes the selection
 * visuals and the top bar, and then navigates. The public entry points check _isNavigatedAway,
 * which OnNavigatedTo clears. The suspend and resume hooks hand their work to whatever ChatPage
 * the frame is hosting.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Windows.UI;
using Windows.UI.Core;
using Windows.System;
using Windows.UI.Popups;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.Storage;
using Windows.UI.Xaml.Media.Animation;
using Application = Windows.UI.Xaml.Application;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage : Page
    {
        private void ShowSidebar()
        {
            // A pinned sidebar is already shown, so there is nothing to slide in. Returning while
            // an animation runs keeps two storyboards from fighting over TranslateX.
            if (_isSidebarPinned || _isAnimating) return;
            _isAnimating = true;
            _isSidebarOpen = true;
            // Both elements must be visible before the storyboard starts, or the slide and fade
            // would play unseen. HideSidebar collapses them again.
            SidebarOverlay.Visibility = Visibility.Visible;
            SidebarPanel.Visibility = Visibility.Visible;
            EVNOVIO.Services.Windows11VisualStyleService.RefreshElement(SidebarPanel);

            // Uses the same duration and cubic exponential ease as hiding, but with EaseOut, so
            // the panel slows as it settles into place.
            var duration = new Duration(TimeSpan.FromMilliseconds(AnimationDurationMs));
            var easing = new ExponentialEase
            {
                EasingMode = EasingMode.EaseOut,
                Exponent = 3.0
            };

            var storyboard = new Storyboard();
            // Starts fully off-screen to the left. For example, with a width of 280 it slides from
            // -280 to 0.
            var slideAnimation = new DoubleAnimation
            {
                From = -_activeSidebarWidth,
                To = 0,
                Duration = duration,
                EasingFunction = easing
            };
            Storyboard.SetTarget(slideAnimation, SidebarTransform);
            Storyboard.SetTargetProperty(slideAnimation, "TranslateX");
            storyboard.Children.Add(slideAnimation);

            // The overlay only dims to 0.35 opacity, so the content behind it stays partly
            // visible.
            var fadeAnimation = new DoubleAnimation
            {
                From = 0,
                To = 0.35,
                Duration = duration,
                EasingFunction = easing
            };
            Storyboard.SetTarget(fadeAnimation, SidebarOverlay);
            Storyboard.SetTargetProperty(fadeAnimation, "Opacity");
            storyboard.Children.Add(fadeAnimation);

            // Keeping the current storyboard lets each Completed handler check whether a newer
            // storyboard has replaced it.
            _activeSidebarStoryboard = storyboard;
            storyboard.Completed += (s, e) =>
            {
                // The reference is cleared only if no later storyboard replaced it. _isAnimating
                // is reset either way.
                if (_activeSidebarStoryboard == storyboard)
                {
                    _activeSidebarStoryboard = null;
                }
                _isAnimating = false;
            };
            storyboard.Begin();
        }

        private void HideSidebar(bool animate)
        {
            // Returning when the sidebar is already closed stops a hide from collapsing it twice.
            if (_isSidebarPinned || _isAnimating) return;
            if (!_isSidebarOpen) return;

            // The immediate path applies the same end state as the animated completion handler,
            // but at once, and never touches _isAnimating.
            if (!animate)
            {
                SidebarOverlay.Visibility = Visibility.Collapsed;
                SidebarOverlay.Opacity = 0;
                SidebarPanel.Visibility = Visibility.Collapsed;
                SidebarTransform.TranslateX = -_activeSidebarWidth;
                _isSidebarOpen = false;
                return;
            }

            _isAnimating = true;
            var duration = new Duration(TimeSpan.FromMilliseconds(AnimationDurationMs));
            var easing = new ExponentialEase
            {
                EasingMode = EasingMode.EaseIn,
                Exponent = 3.0
            };

            var storyboard = new Storyboard();
            var slideAnimation = new DoubleAnimation
            {
                From = 0,
                To = -_activeSidebarWidth,
                Duration = duration,
                EasingFunction = easing
            };
            Storyboard.SetTarget(slideAnimation, SidebarTransform);
            Storyboard.SetTargetProperty(slideAnimation, "TranslateX");
            storyboard.Children.Add(slideAnimation);

            // Fades from the overlay's current opacity instead of a fixed 0.35, so the fade starts
            // without a visible jump.
            var fadeAnimation = new DoubleAnimation
            {
                From = SidebarOverlay.Opacity,
                To = 0,
                Duration = duration,
                EasingFunction = easing
            };
            Storyboard.SetTarget(fadeAnimation, SidebarOverlay);
            Storyboard.SetTargetProperty(fadeAnimation, "Opacity");
            storyboard.Children.Add(fadeAnimation);

            _activeSidebarStoryboard = storyboard;
            storyboard.Completed += (s, e) =>
            {
                if (_activeSidebarStoryboard == storyboard)
                {
                    _activeSidebarStoryboard = null;
                }
                // If the sidebar was pinned while the slide ran, the collapse is skipped and the
                // panel stays shown.
                if (_isSidebarPinned) return;
                SidebarOverlay.Visibility = Visibility.Collapsed;
                SidebarPanel.Visibility = Visibility.Collapsed;
                SidebarTransform.TranslateX = -_activeSidebarWidth;
                _isSidebarOpen = false;
                _isAnimating = false;
            };
            storyboard.Begin();
        }

        /// <summary>
        /// Exceptions are swallowed so that a failure while opening a chat does not escape the
        /// click handler.
        /// </summary>
        private void NewChatButton_Click(object sender, RoutedEventArgs e)
        {
            try { OpenChat("新对话", null); } catch { }
        }

        private async void TemporaryChatMenuItem_Click(object sender, RoutedEventArgs e)
        {
            await SavedTemporaryChatUi.OpenAsync(this);
        }

        /// <summary>
        /// The session id comes from a SessionInfo or from a SharedFileChatRequest's Session. Any
        /// other parameter, including null, clears it, so no session entry stays highlighted for a
        /// new chat.
        /// </summary>
        private void OpenChat(string title, object parameter = null)
        {
            HideSidebar(true);
            WelcomePanel.Visibility = Visibility.Collapsed;
            ContentFrame.Visibility = Visibility.Visible;
            _activeSessionId = (parameter as SessionInfo)?.Id ?? (parameter as SharedFileChatRequest)?.Session?.Id;

            UpdateSessionSelectionVisuals();
            // The session kind is passed only for a SessionInfo parameter; every other parameter
            // passes null.
            SetTopBarTitle(title, (parameter as SessionInfo)?.SessionKind);
            SetCurrentChatRefreshVisible(true);
            try
            {
                NavigateContentFrame(typeof(ChatPage), parameter);
            }
            catch (Exception) { }
        }

        private void ShowEmptyNewChat()
        {
            if (_isNavigatedAway) return;

            try
            {
                // If a chat is already shown, it is left in place instead of being replaced with
                // an empty one.
                if (ContentFrame.Content is ChatPage)
                {
                    return;
                }

                HideSidebar(true);
                _activeSessionId = null;
                UpdateSessionSelectionVisuals();
                WelcomePanel.Visibility = Visibility.Collapsed;
                ContentFrame.Visibility = Visibility.Visible;
                SetTopBarTitle("LORDAVIO LORLEVEL", null);
                SetCurrentChatRefreshVisible(true);
                NavigateContentFrame(typeof(ChatPage));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Chat pages load without a transition, while other pages use the frame's default. The
        /// back stack is cleared only after a successful navigation, so the frame keeps no history
        /// to go back to.
        /// </summary>
        private void NavigateContentFrame(Type pageType, object parameter = null)
        {
            if (pageType == typeof(ChatPage))
            {
                if (ContentFrame.Navigate(pageType, parameter, new SuppressNavigationTransitionInfo()))
                    ContentFrame.BackStack.Clear();
                return;
            }

            if (ContentFrame.Navigate(pageType, parameter))
                ContentFrame.BackStack.Clear();
        }

        public void OpenNewChat()
        {
            if (_isNavigatedAway) return;
            try { OpenChat("新对话", null); } catch { }
        }

        public void OpenNewTemporaryChat()
        {
            if (_isNavigatedAway) return;
            // The temporary chat is a fresh SessionInfo whose Id is left unset; OpenChat copies
            // that Id into _activeSessionId.
            try { OpenChat("临时对话", new SessionInfo { Title = "临时对话", SessionKind = "temporary" }); } catch { }
        }

        /// <summary>
        /// Returns false if the page has been navigated away or if opening throws. Otherwise it
        /// returns whatever SavedTemporaryChatUi reports.
        /// </summary>
        public async Task<bool> OpenNewSavedTemporaryChatAsync()
        {
            if (_isNavigatedAway) return false;
            try
            {
                return await SavedTemporaryChatUi.OpenAsync(this);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A hosted chat saves its own suspension state. When no chat is shown, the stored state is
        /// cleared so that resuming does not restore an older chat.
        /// </summary>
        public void PrepareForSuspension()
        {
            if (ContentFrame.Content is ChatPage chat)
            {
                chat.SaveSuspensionState();
                return;
            }

            SuspendedChatStateService.Clear();
        }

        public void RefreshActiveChatAfterResume()
        {
            // The returned task is discarded; RefreshCurrentChatAsync finishes its work
            // synchronously and returns an already completed task.
            _ = RefreshCurrentChatAsync();
        }

        private Task RefreshCurrentChatAsync()
        {
	            if (ContentFrame.Content is ChatPage chat)
	            {
	                chat.RefreshCurrentConversation();
	            }
            return Task.CompletedTask;
        }

        private void SessionListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Ignores selection changes raised while the session list is being rebuilt.
                if (_isRefreshingSessionList) return;
                var list = sender as ListView;
                if (list?.SelectedItem is ListViewItem item && item.Tag is SessionInfo info)
                {
                    // Clearing the selection lets a later click on the same entry fire
                    // SelectionChanged again. The re-entrant call sees a null SelectedItem and
                    // does nothing.
                    list.SelectedItem = null;
                    OpenSession(info, saveVisit: false);
                }
            }
            catch { }
        }

        /// <summary>
        /// The navigation runs before any UI state changes. If it is rejected or throws, the
        /// current view stays as it was and the failure page is shown instead. A false result from
        /// Navigate is reported as an InvalidOperationException.
        /// </summary>
        private void FileLibraryButton_Click(object sender, RoutedEventArgs e)
        {
            DiagnosticLog.Write("files", "open_clicked");
            try
            {
                HideSidebar(true);
                if (!ContentFrame.Navigate(typeof(FileLibraryPage)))
                {
                    ShowPageLoadFailure(typeof(FileLibraryPage), new InvalidOperationException("file_navigation_rejected"));
                    return;
                }
                ContentFrame.BackStack.Clear();
                WelcomePanel.Visibility = Visibility.Collapsed;
                ContentFrame.Visibility = Visibility.Visible;
                _activeSessionId = null;
                UpdateSessionSelectionVisuals();
                SetTopBarTitle("文件", null);
                SetCurrentChatRefreshVisible(false);
                DiagnosticLog.Write("files", "navigation_completed");
            }
            catch (Exception ex)
            {
                ShowPageLoadFailure(typeof(FileLibraryPage), ex);
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                HideSidebar(true);
                WelcomePanel.Visibility = Visibility.Collapsed;
                ContentFrame.Visibility = Visibility.Visible;
                _activeSessionId = null;
                UpdateSessionSelectionVisuals();
                SetTopBarTitle("设置", null);
                SetCurrentChatRefreshVisible(false);
                // The navigation runs last here, its result is ignored, and the back stack is not
                // cleared, unlike the chat and file library paths.
                ContentFrame.Navigate(typeof(SettingsPage));
            }
            catch { }
        }

        private void UserProfileButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                HideSidebar(true);
                WelcomePanel.Visibility = Visibility.Collapsed;
                ContentFrame.Visibility = Visibility.Visible;
                _activeSessionId = null;
                UpdateSessionSelectionVisuals();
                SetTopBarTitle("账户", null);
                SetCurrentChatRefreshVisible(false);
                // Follows the same order as the settings path, so the top bar and session
                // highlight change even if the navigation fails.
                ContentFrame.Navigate(typeof(SettingsAccountPage));
            }
            catch { }
        }

        protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            try
            {
                base.OnNavigatedTo(e);
                _isNavigatedAway = false;

                // Only a non-empty string parameter replaces the displayed username; otherwise the
                // existing text stays.
                if (e.Parameter is string username && !string.IsNullOrEmpty(username))
                    UsernameTextBlock.Text = username;
                // Removing the handler before adding it means repeated navigations to this page
                // register it only once.
                SelectionBridgeService.TranslationSaved -= SelectionBridgeService_TranslationSaved;
                SelectionBridgeService.TranslationSaved += SelectionBridgeService_TranslationSaved;
            }
            catch { }
        }

        private void SelectionBridgeService_TranslationSaved(object sender, EventArgs e)
        {
            try
            {
                // The translation refresh is queued on the page's dispatcher, and the returned
                // operation is discarded. If there is no dispatcher, the event is dropped, and any
                // failure during the refresh is swallowed.
                var dispatcher = Dispatcher;
                if (dispatcher == null) return;
                _ = dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
                {
                    try { await RefreshTranslationHistoryAsync(); } catch { }
                });
            }
            catch { }
        }

    }
}
