/*
 * Builds the session sidebar's visual rows in code rather than XAML: folder headers with their
 * nested sessions, flat session lists split by date labels, and single session rows.
 * CreateFolderControl puts together one folder's header, rename editor, options menu and, when the
 * folder is expanded, the session rows made by CreateFolderSessionControl. The page fields
 * _renamingFolderId and _folderToAnimateId choose per folder whether the header shows an editor
 * and whether the content plays its entrance animation. Each row keeps its ChatFolder or
 * SessionInfo in Tag, which the event handlers read back.
 */
namespace EVNOVIO.Views
{
    using Windows.UI;
    using Windows.UI.Xaml.Input;
    using Windows.UI.Xaml;
    using Windows.UI.Xaml.Automation;
    using Windows.UI.Xaml.Automation.Peers;
    using Windows.UI.Xaml.Controls;
    using Windows.UI.Xaml.Media;
    using EVNOVIO.Converters;
    using EVNOVIO.Helpers;
    using EVNOVIO.Models;
    using EVNOVIO.Services;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Security.Cryptography;
    using Windows.ApplicationModel;
    using Windows.ApplicationModel.DataTransfer;
    using Windows.Foundation;
    using Windows.Graphics.Imaging;
    using Windows.Media.Capture;
    using Windows.Storage;
    using Windows.Storage.Pickers;
    using Windows.Storage.Streams;
    using Window = Windows.UI.Xaml.Window;

    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Returns a vertical stack with the header row first and, only when the folder is expanded
        /// and displayedSessions is not empty, a bordered panel of its session rows second.
        /// </summary>
        private UIElement CreateFolderControl(ChatFolder folder, IList<SessionInfo> displayedSessions)
        {
            var folderStack = new StackPanel();

            // Two columns: a star column for the header content and an auto column on the right
            // for the options button, so a long name is squeezed but the menu button is always
            // shown.
            var folderHeader = new Grid
            {
                Margin = new Thickness(4, 0, 4, 0),
                Height = 34,
            };
            folderHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            folderHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Four columns in order: chevron, folder icon, name (star, so it absorbs leftover
            // width and trims with an ellipsis), then the session count or the rename buttons.
            var headerContent = new Grid { Margin = new Thickness(2, 0, 0, 0) };
            headerContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The chevron has no Grid.SetColumn call, so it stays in column 0, and its glyph
            // follows IsExpanded.
            headerContent.Children.Add(new FontIcon
            {
                Glyph = folder.IsExpanded ? "\uE70D" : "\uE76C",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                Width = 26,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var icon = new FontIcon
            {
                Glyph = "\uE8B7",
                FontSize = 14,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(icon, 1);
            headerContent.Children.Add(icon);
            var nameText = new TextBlock
            {
                Text = folder.Name,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(nameText, 2);
            headerContent.Children.Add(nameText);
            var countText = new TextBlock
            {
                Text = folder.SessionCount.ToString(),
                FontSize = 12,
                Foreground = new SolidColorBrush(Windows.UI.Colors.Gray),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(countText, 3);
            headerContent.Children.Add(countText);

            // Ordinal comparison against the page-level rename target means at most one folder,
            // the one whose Id matches, is drawn in edit mode on a rebuild.
            if (string.Equals(_renamingFolderId, folder.Id, StringComparison.Ordinal))
            {
                // The name and count are collapsed, not removed, because the text box and the
                // save/cancel buttons take over columns 2 and 3.
                nameText.Visibility = Visibility.Collapsed;
                countText.Visibility = Visibility.Collapsed;
                var nameBox = new TextBox
                {
                    Text = folder.Name,
                    MaxLength = 80,
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = new FolderRenameAction { Folder = folder, NameBox = null },
                };
                var renameAction = (FolderRenameAction)nameBox.Tag;
                renameAction.NameBox = nameBox;
                nameBox.KeyDown += OnFolderRenameBoxKeyDown;
                // Focus and SelectAll must wait for Loaded, since a control that is not yet in the
                // visual tree cannot take focus. Typing then replaces the whole old name.
                nameBox.Loaded += delegate
                {
                    nameBox.Focus(FocusState.Programmatic);
                    nameBox.SelectAll();
                };
                Grid.SetColumn(nameBox, 2);
                headerContent.Children.Add(nameBox);

                var renameActions = new StackPanel { Orientation = Orientation.Horizontal };
                var saveRenameButton = new Button
                {
                    Content = "\uE73E",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 13,
                    Width = 28,
                    Height = 28,
                    Padding = new Thickness(0),
                    Background = new SolidColorBrush(Windows.UI.Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    Tag = renameAction,
                };
                ToolTipService.SetToolTip(saveRenameButton, "保存文件夹名称");
                saveRenameButton.Click += OnSaveFolderRenameClick;
                renameActions.Children.Add(saveRenameButton);
                var cancelRenameButton = new Button
                {
                    Content = "\uE711",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 13,
                    Width = 28,
                    Height = 28,
                    Padding = new Thickness(0),
                    Background = new SolidColorBrush(Windows.UI.Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    Tag = folder,
                };
                ToolTipService.SetToolTip(cancelRenameButton, "取消重命名");
                cancelRenameButton.Click += CancelFolderRenameButton_Click;
                renameActions.Children.Add(cancelRenameButton);
                Grid.SetColumn(renameActions, 3);
                headerContent.Children.Add(renameActions);

                // In edit mode the header content goes straight into the grid without a wrapping
                // button, so clicks in the text box do not reach FolderHeaderButton_Click.
                Grid.SetColumn(headerContent, 0);
                folderHeader.Children.Add(headerContent);
            }
            else
            {
                // Outside edit mode, the whole header content is the content of one stretched,
                // borderless button tagged with the folder, so clicking anywhere on the row goes
                // to FolderHeaderButton_Click.
                var headerButton = new Button
                {
                    Content = headerContent,
                    Tag = folder,
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch,
                    Background = GetFolderHeaderBackground(folder),
                    BorderThickness = new Thickness(0),
                };
                Windows11VisualStyleService.StyleRoundedControl(headerButton);
                // The tooltip text is chosen from IsExpanded, like the chevron glyph.
                ToolTipService.SetToolTip(headerButton, folder.IsExpanded ? "收起文件夹" : "展开文件夹");
                headerButton.Click += FolderHeaderButton_Click;
                headerButton.PointerEntered += FolderHeaderButton_PointerEntered;
                headerButton.PointerExited += FolderHeaderButton_PointerExited;
                Grid.SetColumn(headerButton, 0);
                folderHeader.Children.Add(headerButton);
            }

            // The options button is added in both modes and opens the flyout that
            // CreateFolderFlyout builds for this folder.
            var rowMenuButton = new Button
            {
                Content = "\uE712",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 13,
                Width = 30,
                Height = 30,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Windows.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                Tag = folder,
            };
            ToolTipService.SetToolTip(rowMenuButton, "文件夹选项");
            rowMenuButton.Flyout = CreateFolderFlyout(folder);
            Grid.SetColumn(rowMenuButton, 1);
            folderHeader.Children.Add(rowMenuButton);

            folderStack.Children.Add(folderHeader);

            if (folder.IsExpanded && displayedSessions.Count > 0)
            {
                var folderContent = new StackPanel();
                foreach (var session in displayedSessions)
                {
                    folderContent.Children.Add(CreateFolderSessionControl(session));
                }
                // When this folder is the animation target, the content starts invisible, 10
                // pixels higher and scaled to 0.96 in height. Any other folder is drawn in its
                // final state at once. The transform origin (0.5, 0) makes the scale shrink toward
                // the top edge, under the header.
                var animatedFolderContent = new Border
                {
                    Child = folderContent,
                    Opacity = string.Equals(_folderToAnimateId, folder.Id, StringComparison.Ordinal) ? 0 : 1,
                    RenderTransformOrigin = new Point(0.5, 0),
                    RenderTransform = new CompositeTransform
                    {
                        TranslateY = string.Equals(_folderToAnimateId, folder.Id, StringComparison.Ordinal) ? -10 : 0,
                        ScaleY = string.Equals(_folderToAnimateId, folder.Id, StringComparison.Ordinal) ? 0.96 : 1,
                    },
                };
                folderStack.Children.Add(animatedFolderContent);
                // The animation starts only after the border has been added to folderStack, so the
                // element it animates is already part of the returned tree.
                if (string.Equals(_folderToAnimateId, folder.Id, StringComparison.Ordinal))
                {
                    AnimateFolderConversationExpansion(animatedFolderContent);
                }
            }

            return folderStack;
        }

        /// <summary>
        /// Returns a new transparent brush on every call. The pointer-exit handler uses it to put
        /// the header back after the hover highlight.
        /// </summary>
        private Brush GetFolderHeaderBackground(ChatFolder folder)
        {
            return new SolidColorBrush(Windows.UI.Colors.Transparent);
        }

        private void FolderHeaderButton_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            var button = sender as Button;
            var folder = button?.Tag as ChatFolder;
            // Only collapsed folders get the hover brush. An expanded folder's header keeps its
            // current background when the pointer enters.
            if (folder != null && !folder.IsExpanded)
            {
                button.Background = (Brush)Resources["SessionItemPointerOverBrush"];
            }
        }

        private void FolderHeaderButton_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            var button = sender as Button;
            var folder = button?.Tag as ChatFolder;
            // Unlike the enter handler, this one resets the background whether or not the folder
            // is expanded, so a folder that was expanded while the pointer was over it is still
            // cleared.
            if (folder != null)
            {
                button.Background = GetFolderHeaderBackground(folder);
            }
        }

        /// <summary>
        /// Adds the sessions to the list newest first and puts a non-selectable label row before
        /// each run of sessions that share a date label.
        /// </summary>
        private void AddDatedSessionItems(ListView list, IEnumerable<SessionInfo> sessions)
        {
            // Capturing now once gives every session in this pass the same reference time, so two
            // items near a day boundary cannot be labelled against different clocks.
            var now = DateTime.Now;
            string lastLabel = null;
            foreach (var session in sessions.OrderByDescending(
                item => SessionDateHelper.GetLocalDate(item.UpdatedAt, item.CreatedAt)))
            {
                var label = SessionDateHelper.GetGroupLabel(
                        SessionDateHelper.GetLocalDate(
                            session.UpdatedAt,
                            session.CreatedAt),
                        now);
                // lastLabel starts as null, so the first session gets a header as long as its
                // label is not null. Example: labels A, A, B after sorting give header A, item,
                // item, header B, item. A label that comes back after a different one gets a
                // second header.
                if (label != lastLabel)
                {
                    list.Items.Add(new ListViewItem
                    {
                        Content = new TextBlock
                        {
                            Text = label,
                            FontSize = 12,
                            Foreground = (Brush)Windows.UI.Xaml.Application.Current.Resources["SystemControlForegroundBaseMediumBrush"],
                        },
                        IsHitTestVisible = false,
                        IsTabStop = false,
                        MinHeight = 0,
                        Padding = new Thickness(8, 10, 8, 4),
                        Background = new SolidColorBrush(Windows.UI.Colors.Transparent),
                    });
                    lastLabel = label;
                }
                list.Items.Add(CreateSessionListItem(session));
            }
        }

        private ListViewItem CreateSessionListItem(SessionInfo session)
        {
            // The kind check ignores case, so "Temporary_Saved" also counts as temporary for the
            // background choice.
            var isTemporary = string.Equals(session.SessionKind, "temporary_saved", StringComparison.OrdinalIgnoreCase);
            var content = CreateSessionContent(session, false);
            var item = new ListViewItem
            {
                Content = content,
                Tag = session,
                Background = GetSessionBackground(session, isTemporary),
            };
            Windows11VisualStyleService.StyleRoundedControl(item);
            return item;
        }

        /// <summary>
        /// Sessions inside folders are Borders, not ListViewItems, so they bring no list selection
        /// of their own. The pointer handlers attached below give them their hover behaviour.
        /// </summary>
        private UIElement CreateFolderSessionControl(SessionInfo session)
        {
            var isTemporary = string.Equals(session.SessionKind, "temporary_saved", StringComparison.OrdinalIgnoreCase);
            var border = new Border
            {
                Margin = new Thickness(28, 1, 4, 1),
                Background = GetSessionBackground(session, isTemporary),
                Tag = session,
                Child = CreateSessionContent(session, true),
                CornerRadius = Windows11VisualStyleService.IsEnabled ? new CornerRadius(8) : new CornerRadius(0),
            };
            border.PointerEntered += FolderSessionBorder_PointerEntered;
            border.PointerExited += FolderSessionBorder_PointerExited;
            return border;
        }
    }
}
