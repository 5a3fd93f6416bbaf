/*
 * Builds the right-click menu for a chat session and handles the main page's sidebar, search box,
 * back navigation and explanation view. Local sessions get a short menu that returns early, with
 * export, optional separate-window, rename and delete items. Other sessions also get share items
 * when their kind allows it, folder add/remove submenus, a pin toggle and an explanation view.
 * Each MenuFlyoutItem carries the session, or an action object wrapping it, in Tag, and the click
 * handlers read it back by pattern matching. The sidebar handlers share the _isAnimating,
 * _isSidebarOpen and _isSidebarPinned fields, which decide between an instant pinned toggle and
 * HideSidebar/ShowSidebar.
 */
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
        /// Builds a new flyout on each call, so the folder lists and the pin label reflect the
        /// session and _folders as they are when the menu is built.
        /// </summary>
        private MenuFlyout CreateSessionFlyout(SessionInfo session)
        {
            MenuFlyout menu = new MenuFlyout();

            // The two export items come first for every session, whatever its kind.
            MenuFlyoutItem exportVerifiableItem = new MenuFlyoutItem
            {
                Text = "导出可验证对话",
                Tag = session
            };
            exportVerifiableItem.Click += ExportVerifiableConversation_Click;
            menu.Items.Add(exportVerifiableItem);

            MenuFlyoutItem exportCrfItem = new MenuFlyoutItem
            {
                Text = "导出为 CRF",
                Tag = session
            };
            exportCrfItem.Click += ExportOfficialCrf_Click;
            menu.Items.Add(exportCrfItem);
            menu.Items.Add(new MenuFlyoutSeparator());

            // Local sessions leave through the early return below, so they never get the share,
            // folder, pin or explanation items.
            if (CustomLocalChatService.IsLocalSession(session))
            {
                // The separator is added together with the window item, so an unsupported platform
                // does not get two separators in a row.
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
                renameItem.Click += OnRenameSessionClick;
                menu.Items.Add(renameItem);

                MenuFlyoutItem deleteItem = new MenuFlyoutItem
                {
                    Text = "删除对话",
                    Tag = session
                };
                deleteItem.Click += DeleteMenu_Click;
                menu.Items.Add(deleteItem);

                // Styling is applied before each of the two returns, so both menu shapes look the
                // same.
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

            // Share and unshare are both shown whatever the current share state. Their lambdas
            // capture session directly instead of reading Tag.
            if (ConversationSharePolicy.IsShareableKind(session.SessionKind))
            {
                MenuFlyoutItem shareItem = new MenuFlyoutItem
                {
                    Text = "分享对话",
                    Tag = session
                };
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

            // Computed once for the remove submenu. The add submenu below filters on the opposite
            // condition, so each folder appears in exactly one of the two submenus.
            List<ChatFolder> foldersContainingSession =
                _folders.Where(folder => folder.SessionIds.Contains(session.Id)).ToList();
            bool addedMove = false;

            // For example, with two folders that both already contain the session, the add loop
            // yields no items. The add submenu is then dropped and only the remove submenu is
            // shown.
            if (_folders.Count > 0)
            {
                MenuFlyoutSubItem addToFolderItem = new MenuFlyoutSubItem
                {
                    Text = "添加到文件夹"
                };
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
                    folderItem.Click += OnSessionFolderMenuToggled;
                    addToFolderItem.Items.Add(folderItem);
                }

                // An empty submenu is not attached and does not count toward addedMove.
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
                    // Leaving AddToFolder unset is what separates these removal actions from the
                    // add entries above, which set it to true. Both kinds go to the same click
                    // handler.
                    MenuFlyoutItem folderItem = new MenuFlyoutItem
                    {
                        Text = folder.Name,
                        Tag = new SessionFolderAction
                        {
                            Session = session,
                            FolderId = folder.Id
                        }
                    };
                    folderItem.Click += OnSessionFolderMenuToggled;
                    removeFromFolderItem.Items.Add(folderItem);
                }
                menu.Items.Add(removeFromFolderItem);
                addedMove = true;
            }

            // A separator follows the folder section only when at least one folder submenu was
            // added.
            if (addedMove)
            {
                menu.Items.Add(new MenuFlyoutSeparator());
            }

            // The label and the Tag both use the current pin state, not the target state. A pinned
            // session shows "取消置顶" and carries IsPinned = true.
            MenuFlyoutItem pinItem = new MenuFlyoutItem
            {
                Text = session.IsPinned ? "取消置顶" : "置顶",
                Tag = new SessionPinAction
                {
                    Session = session,
                    IsPinned = session.IsPinned
                }
            };
            pinItem.Click += SessionPin_Click;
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
            renameItemWithPin.Click += OnRenameSessionClick;
            menu.Items.Add(renameItemWithPin);

            MenuFlyoutItem deleteItemWithPin = new MenuFlyoutItem
            {
                Text = "删除对话",
                Tag = session
            };
            deleteItemWithPin.Click += DeleteMenu_Click;
            menu.Items.Add(deleteItemWithPin);

            Windows11VisualStyleService.StyleMenuFlyout(menu);
            return menu;
        }

        /// <summary>
        /// Returns a title usable as a file name. A null or whitespace title takes the fallback,
        /// and the loop then replaces every character that Path.GetInvalidFileNameChars lists with
        /// '_'. For example, "  a:b  " becomes "a_b" on Windows.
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

        /// <summary>
        /// Shows a single-button dialog. The returned task completes when the user closes it.
        /// </summary>
        private static async Task ShowStorageMessageAsync(string title, string content)
        {
            // These dialogs are not tied to the clicked element; they show over the current window.
            await new ContentDialog
            {
                Title = title,
                Content = content,
                CloseButtonText = "确定"
            }.ShowAsync();
        }

        /// <summary>
        /// Clears the pinned flag, then hides the sidebar and swaps the welcome panel for the
        /// content frame. It navigates to ExplanationPage with SelectedText null, which asks for a
        /// whole-session explanation.
        /// </summary>
        private async void ViewSessionExplanationsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuFlyoutItem)?.Tag is SessionInfo session)
            {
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

        /// <summary>
        /// Public entry point for showing an explanation. It ignores requests without a session id.
        /// Unlike the menu handler, it leaves _isSidebarPinned unchanged and passes true to
        /// HideSidebar.
        /// </summary>
        public void ShowExplanationPage(ExplanationPageRequest request)
        {
            if (request?.Session == null || string.IsNullOrWhiteSpace(request.Session.Id))
            {
                return;
            }

            HideSidebar(true);
            WelcomePanel.Visibility = Visibility.Collapsed;
            ContentFrame.Visibility = Visibility.Visible;
            // The title depends on whether the request covers a text selection or the whole
            // session.
            SetTopBarTitle(request.IsSelection ? "选区解释" : "本对话解释", null);
            SetCurrentChatRefreshVisible(false);
            ContentFrame.Navigate(typeof(ExplanationPage), request);
        }

        /// <summary>
        /// The menu only wires this handler when ChatWindowService.IsSupported is true.
        /// </summary>
        private async void OpenSessionInNewWindowMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuFlyoutItem)?.Tag is SessionInfo session)
            {
                await ChatWindowService.OpenSessionAsync(session);
            }
        }

        /// <summary>
        /// Only typed input re-filters the list, so programmatic Text changes do not trigger a
        /// refresh. Any exception from the refresh is swallowed.
        /// </summary>
        private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            try
            {
                if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
                {
                    RefreshSessionList(sender.Text, true);
                }
            }
            catch {}
        }

        /// <summary>
        /// Clicks during an animation are ignored. A pinned sidebar is toggled instantly through
        /// the column width and transform. An unpinned one goes through the animated show/hide
        /// helpers.
        /// </summary>
        private void HamburgerButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_isAnimating) return;
                if (_isSidebarPinned)
                {
                    _isSidebarOpen = !_isSidebarOpen;
                    // Stops any running animation first, so it cannot overwrite the width and
                    // offset set below.
                    StopSidebarAnimation();
                    SidebarColumn.Width = new GridLength(_isSidebarOpen ? SidebarWidth : 0);
                    SidebarPanel.Visibility = _isSidebarOpen ? Visibility.Visible : Visibility.Collapsed;
                    // The closed offset uses _activeSidebarWidth, while the column width uses
                    // SidebarWidth.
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

        /// <summary>
        /// The blue border is drawn only for keyboard focus, so a mouse or touch focus shows no
        /// outline. LostFocus removes it.
        /// </summary>
        private void HamburgerButton_GotFocus(object sender, RoutedEventArgs e)
        {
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

        /// <summary>
        /// Tapping the overlay closes an open sidebar, unless an animation is running.
        /// </summary>
        private void SidebarOverlay_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_isAnimating || !_isSidebarOpen) return;
                HideSidebar(true);
            }
            catch {}
        }

        /// <summary>
        /// Back is handled in order: close an open unpinned sidebar, then pop the frame's history,
        /// then return from a visible frame to the welcome panel. If none applies, Handled stays
        /// false and the system processes the request.
        /// </summary>
        private void MainPage_BackRequested(object sender, Windows.UI.Core.BackRequestedEventArgs e)
        {
            if (_isSidebarOpen && !_isSidebarPinned)
            {
                HideSidebar(true);
                e.Handled = true;
                return;
            }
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
