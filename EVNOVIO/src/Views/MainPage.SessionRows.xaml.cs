/*
 * Builds and manages the rows and section headers of the conversation sidebar.
 * CreateSessionContent assembles each row from a session: its title, unread dot, time label,
 * local-computer icon and options button. The pointer handlers recolour a row's border by
 * comparing the session with _activeSessionId. The header click handlers flip an expansion flag
 * and, for some sections, persist it through ServerConfig. They then raise a one-shot animation
 * flag and call RefreshSessionList, clearing the flag in a finally block. Two static helpers
 * produce the status text and the target model used when a CRF conversation is imported.
 */
using EVNOVIO.Controls;
using EVNOVIO.Helpers;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Shapes;
using Windows.UI.Input.Inking;
using Windows.UI.Text.Core;
using Windows.Media.Ocr;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Hover highlighting applies only when the border's Tag holds a SessionInfo that is not
        /// the active session, so the active row keeps its selected brush while the pointer is over
        /// it.
        /// </summary>
        private void FolderSessionBorder_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            Border border = sender as Border;
            SessionInfo session = border?.Tag as SessionInfo;
            if (border != null && session != null && session.Id != _activeSessionId)
            {
                border.Background = (Brush)Resources["SessionItemPointerOverBrush"];
            }
        }

        /// <summary>
        /// Restores the resting brush instead of clearing it, so leaving the active row returns it
        /// to the selected background rather than transparent. The SessionKind comparison ignores
        /// case.
        /// </summary>
        private void FolderSessionBorder_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            Border border = sender as Border;
            SessionInfo session = border?.Tag as SessionInfo;
            if (border != null && session != null)
            {
                bool isSavedTemporary = string.Equals(session.SessionKind, "temporary_saved", StringComparison.OrdinalIgnoreCase);
                border.Background = GetSessionBackground(session, isSavedTemporary);
            }
        }

        /// <summary>
        /// The active session gets the accent selection brush and every other session gets a new
        /// transparent brush.
        /// </summary>
        private Brush GetSessionBackground(SessionInfo session, bool isSavedTemporary)
        {
            if (session.Id == _activeSessionId)
            {
                return GetMenuSelectedBackground();
            }
            return new SolidColorBrush(Colors.Transparent);
        }

        /// <summary>
        /// Read from application-level resources rather than the page's Resources, so it follows
        /// the app theme resource each time it is called.
        /// </summary>
        private static Brush GetMenuSelectedBackground()
        {
            return (Brush)Application.Current.Resources["SystemControlHighlightListAccentLowBrush"];
        }

        /// <summary>
        /// The row is a fixed 34-pixel grid. A star column holds the title and an auto column holds
        /// the trailing time, icon and options button, so long titles are trimmed before they push
        /// the trailing controls out.
        /// </summary>
        private Grid CreateSessionContent(SessionInfo session, bool openOnClick)
        {
            Grid content = new Grid { Height = 34 };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The dot appears only when the unread-badge setting is enabled and the notification
            // service reports this session as unread. If either check fails, the row looks read.
            bool isUnread = ServerConfig.GetReplyUnreadBadgeEnabled() && ReplyNotificationService.IsReplyUnread(session.Id);

            Grid titleGrid = new Grid();
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The dot is collapsed rather than removed when read, so the title's auto column
            // shrinks to zero width and the title sits flush in that case.
            Ellipse unreadDot = new Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = new SolidColorBrush(Color.FromArgb(255, 232, 17, 35)),
                Margin = new Thickness(8, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = isUnread ? Visibility.Visible : Visibility.Collapsed
            };
            titleGrid.Children.Add(unreadDot);

            TextBlock titleBlock = new TextBlock
            {
                Text = session.Title ?? "新对话",
                FontSize = 13 * GetSidebarMenuFontScale(),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(8, 0, 0, 0)
            };
            // When the dot is shown, its margins supply the spacing, so the title drops its own
            // left margin. Unread rows therefore have 8+7+7=22 pixels before the title, and read
            // rows have the title's 8-pixel margin alone.
            if (isUnread)
            {
                titleBlock.Margin = new Thickness(0);
            }
            Grid.SetColumn(titleBlock, 1);
            titleGrid.Children.Add(titleBlock);

            // With openOnClick the title is wrapped in a borderless transparent button that
            // stretches to fill the cell. The session goes in its Tag so OpenSessionButton_Click
            // can find which conversation to open; without openOnClick the title grid is added
            // directly and is not clickable.
            if (openOnClick)
            {
                Button openButton = new Button
                {
                    Content = titleGrid,
                    Tag = session,
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch,
                    Background = new SolidColorBrush(Colors.Transparent),
                    BorderThickness = new Thickness(0)
                };
                openButton.Click += OpenSessionButton_Click;
                content.Children.Add(openButton);
            }
            else
            {
                content.Children.Add(titleGrid);
            }

            // Each row gets its own flyout instance built now from this session, so menu items act
            // on the row's own session.
            Button optionsButton = new Button
            {
                Content = "\uE712",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                Width = 28,
                Height = 28,
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 4, 0),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Tag = session,
                Flyout = CreateSessionFlyout(session)
            };
            ToolTipService.SetToolTip(optionsButton, "对话选项");

            // The icon shows if the service has recorded a working directory for this session or
            // if the session itself carries the LocalComputerUsed flag.
            bool usedLocalComputer = LocalComputerService.HasSessionUsedWorkingDirectory(session.Id) || session.LocalComputerUsed;
            FontIcon localComputerIcon = new FontIcon
            {
                Glyph = "\uE968",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 11,
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = usedLocalComputer ? Visibility.Visible : Visibility.Collapsed
            };
            // The tooltip adds the most recent working directory on a second line only when that
            // path is not blank.
            ToolTipService.SetToolTip(
                localComputerIcon,
                string.IsNullOrWhiteSpace(session.WorkingDirectory)
                    ? "此对话使用过本地电脑"
                    : "此对话使用过本地电脑\n最近工作目录：" + session.WorkingDirectory);

            StackPanel trailingPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The label is computed against the current local time. When it comes back empty, no
            // text block is added, and the trailing panel holds only the icon and the options
            // button.
            string timeLabel = SessionDateHelper.GetTimeLabel(
                SessionDateHelper.GetLocalDate(session.UpdatedAt, session.CreatedAt),
                DateTime.Now);
            if (!string.IsNullOrEmpty(timeLabel))
            {
                trailingPanel.Children.Add(new TextBlock
                {
                    Text = timeLabel,
                    FontSize = 11,
                    Margin = new Thickness(6, 0, 2, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)Application.Current.Resources["SystemControlForegroundBaseMediumBrush"]
                });
            }
            // Order in the panel is time label, then local-computer icon, then options button, so
            // the options button is always the rightmost element.
            trailingPanel.Children.Add(localComputerIcon);
            trailingPanel.Children.Add(optionsButton);
            Grid.SetColumn(trailingPanel, 1);
            content.Children.Add(trailingPanel);

            // Tagging the grid lets SessionContent_RightTapped recover the session from the
            // sender.
            content.Tag = session;
            content.RightTapped += SessionContent_RightTapped;
            return content;
        }

        /// <summary>
        /// A right-tap anywhere on the row opens a freshly built session flyout at the pointer
        /// position inside the row. Marking the event handled stops it from bubbling to parents.
        /// Any exception while building or showing the menu is dropped, so the tap simply has no
        /// effect.
        /// </summary>
        private void SessionContent_RightTapped(object sender, RightTappedRoutedEventArgs e)
        {
            try
            {
                FrameworkElement element = sender as FrameworkElement;
                SessionInfo session = element?.Tag as SessionInfo;
                if (element == null || session == null)
                {
                    return;
                }
                CreateSessionFlyout(session).ShowAt(element, e.GetPosition(element));
                e.Handled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both items carry the folder in their Tag so the rename and delete handlers know which
        /// folder they act on.
        /// </summary>
        private MenuFlyout CreateFolderFlyout(ChatFolder folder)
        {
            MenuFlyout flyout = new MenuFlyout();
            MenuFlyoutItem renameItem = new MenuFlyoutItem { Text = "重命名", Tag = folder };
            renameItem.Click += RenameFolderMenuItem_Click;
            MenuFlyoutItem deleteItem = new MenuFlyoutItem { Text = "删除文件夹", Tag = folder };
            deleteItem.Click += DeleteFolderMenuItem_Click;
            flyout.Items.Add(renameItem);
            flyout.Items.Add(deleteItem);
            Windows11VisualStyleService.StyleMenuFlyout(flyout);
            return flyout;
        }

        /// <summary>
        /// The new state is saved before refreshing. The animation flag is raised only when
        /// expanding and is reset in finally, so just this one refresh animates, even if
        /// RefreshSessionList throws.
        /// </summary>
        private void FolderSectionHeaderButton_Click(object sender, RoutedEventArgs e)
        {
            _areFoldersExpanded = !_areFoldersExpanded;
            ServerConfig.SetFoldersExpanded(_areFoldersExpanded);
            _animateFolderSectionExpansion = _areFoldersExpanded;
            try
            {
                RefreshSessionList(SearchBox.Text, true);
            }
            finally
            {
                _animateFolderSectionExpansion = false;
            }
        }

        /// <summary>
        /// Collapsing stores the height mode "collapsed". Expanding restores the previous mode only
        /// if the stored mode is still "collapsed", so a mode changed elsewhere in the meantime is
        /// left untouched.
        /// </summary>
        private void UncategorizedSectionHeaderButton_Click(object sender, RoutedEventArgs e)
        {
            _areUncategorizedSessionsExpanded = !_areUncategorizedSessionsExpanded;
            if (_areUncategorizedSessionsExpanded)
            {
                if (ServerConfig.GetUncategorizedConversationHeightMode() == "collapsed")
                {
                    ServerConfig.SetUncategorizedConversationHeightMode(ServerConfig.GetUncategorizedConversationHeightPreviousMode());
                }
            }
            else
            {
                ServerConfig.SetUncategorizedConversationHeightMode("collapsed");
            }
            _animateUncategorizedSectionExpansion = _areUncategorizedSessionsExpanded;
            try
            {
                RefreshSessionList(SearchBox.Text, true);
            }
            finally
            {
                _animateUncategorizedSectionExpansion = false;
            }
        }

        /// <summary>
        /// Unlike the other headers, this expansion state lives only in the field and is not
        /// written to ServerConfig.
        /// </summary>
        private void CustomLocalSectionHeaderButton_Click(object sender, RoutedEventArgs e)
        {
            _areCustomLocalSessionsExpanded = !_areCustomLocalSessionsExpanded;
            _animateCustomLocalSectionExpansion = _areCustomLocalSessionsExpanded;
            try
            {
                RefreshSessionList(SearchBox.Text, true);
            }
            finally
            {
                _animateCustomLocalSectionExpansion = false;
            }
        }

        /// <summary>
        /// Checks run in priority order. A verified signature wins first: a third-party source gets
        /// the content-unchanged text, and otherwise the signature timestamp is shown in the local
        /// short "g" date-time format. FromUnixTimeSeconds throws for out-of-range values, which
        /// falls back to the plain verified text. After that, an import as third party from a
        /// non-third-party source overrides the Unavailable, Tampered and unsigned texts.
        /// </summary>
        private static string GetCrfSignatureStatusText(CrfConversation crf, bool importedAsThirdParty)
        {
            if (crf.SignatureStatus == CrfSignatureStatus.Verified)
            {
                if (CrfConversationService.IsThirdPartySource(crf.Source))
                {
                    return "✓ 官方导出 · 内容未被篡改";
                }
                try
                {
                    string exportedAt = DateTimeOffset.FromUnixTimeSeconds(crf.SignatureTimestamp).ToLocalTime().ToString("g");
                    return "✓ 官方认证 · 导出于 " + exportedAt;
                }
                catch
                {
                    return "✓ 官方认证";
                }
            }
            if (importedAsThirdParty && !CrfConversationService.IsThirdPartySource(crf.Source))
            {
                return "无法验证来源 · 已导入至第三方 AI 本地对话。";
            }
            if (crf.SignatureStatus == CrfSignatureStatus.Unavailable)
            {
                return "未认证 · 当前无法完成验签，对话已正常导入。";
            }
            if (crf.SignatureStatus == CrfSignatureStatus.Tampered)
            {
                return "签名验证失败 · 已导入至第三方 AI 本地对话。";
            }
            return "未认证 · 对话已正常导入。";
        }

        /// <summary>
        /// Keeps the requested model only if it is a custom model id with a valid configuration.
        /// Otherwise it takes the first configured custom API's model id. If none is configured, it
        /// falls back to the fixed "custom:unconfigured" id.
        /// </summary>
        private static string GetThirdPartyImportModel(string model)
        {
            if (CustomApiConfig.IsCustomModelId(model) && CustomApiConfig.HasValidConfiguration(model))
            {
                return model;
            }
            return CustomApiConfig.GetAll().FirstOrDefault(api => api.IsConfigured)?.ModelId ?? "custom:unconfigured";
        }

        /// <summary>
        /// Follows the same persisted height-mode pattern as the uncategorized header, using the
        /// pinned-section settings.
        /// </summary>
        private void PinnedSectionHeaderButton_Click(object sender, RoutedEventArgs e)
        {
            _arePinnedSessionsExpanded = !_arePinnedSessionsExpanded;
            if (_arePinnedSessionsExpanded)
            {
                if (ServerConfig.GetPinnedConversationHeightMode() == "collapsed")
                {
                    ServerConfig.SetPinnedConversationHeightMode(ServerConfig.GetPinnedConversationHeightPreviousMode());
                }
            }
            else
            {
                ServerConfig.SetPinnedConversationHeightMode("collapsed");
            }
            _animatePinnedSectionExpansion = _arePinnedSessionsExpanded;
            try
            {
                RefreshSessionList(SearchBox.Text, true);
            }
            finally
            {
                _animatePinnedSectionExpansion = false;
            }
        }

        /// <summary>
        /// In "dialog" naming mode the work is handed to CreateFolder_Click. Otherwise the creation
        /// flag is set and the list is rebuilt so the refreshed list can render the inline-creation
        /// state.
        /// </summary>
        private void NewFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (ServerConfig.GetFolderNamingMode() == "dialog")
            {
                CreateFolder_Click(sender, e);
                return;
            }
            _isCreatingFolder = true;
            RefreshSessionList(SearchBox.Text, true);
        }

        private void CancelNewFolderButton_Click(object sender, RoutedEventArgs e)
        {
            CancelNewFolder();
        }

        /// <summary>
        /// Returns early when no folder is being created, which avoids an unneeded list rebuild.
        /// </summary>
        private void CancelNewFolder()
        {
            if (!_isCreatingFolder)
            {
                return;
            }
            _isCreatingFolder = false;
            RefreshSessionList(SearchBox.Text, true);
        }

        private void FolderHeaderButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is ChatFolder folder)
            {
                ToggleFolderExpansion(folder);
            }
        }

        /// <summary>
        /// Folders behave as an accordion. Every folder is collapsed first, and then the target
        /// gets the inverse of its earlier state, so clicking an open folder leaves all folders
        /// closed. The state is cached before refreshing, and an animation id is set only when a
        /// folder opens.
        /// </summary>
        private void ToggleFolderExpansion(ChatFolder folder)
        {
            bool expand = !folder.IsExpanded;
            foreach (ChatFolder item in _folders)
            {
                item.IsExpanded = false;
            }
            folder.IsExpanded = expand;
            ChatFolderService.Instance.SaveFoldersToCache(_folders);
            _folderToAnimateId = expand ? folder.Id : null;
            try
            {
                // Passes false as the second argument, where the section header handlers pass
                // true.
                RefreshSessionList(SearchBox.Text, false);
            }
            finally
            {
                _folderToAnimateId = null;
            }
        }

        /// <summary>
        /// Folder conversation lists and top-level sections share the same popup animation through
        /// AnimateSectionPopup.
        /// </summary>
        private void AnimateFolderConversationExpansion(UIElement conversationScrollViewer)
        {
            AnimateSectionPopup(conversationScrollViewer);
        }

        private void AnimateTopLevelSectionExpansion(UIElement sectionContent)
        {
            AnimateSectionPopup(sectionContent);
        }
    }

}
