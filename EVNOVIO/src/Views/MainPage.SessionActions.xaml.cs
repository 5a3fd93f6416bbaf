/*
 * Handles the session actions offered from the main page's menus: starting a temporary chat,
 * toggling whether a session is pinned, and showing a session's history of word explanations. Each
 * handler reads what it needs from the Tag of the MenuFlyoutItem that raised the click. It
 * disables that item while an asynchronous ChatService call is running. After a successful change
 * it refreshes the session list from the server. The explanation handler opens its dialog right
 * away with a loading message, then fills the same panel once the history arrives, unless the user
 * has already closed the dialog.
 */
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Input;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using EVNOVIO.Models;
using EVNOVIO.Services;
using EVNOVIO.Helpers;
using Windows.UI.ViewManagement;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Awaiting ShowAsync means the caller resumes only after the user dismisses the dialog.
        /// </summary>
        private async Task ShowInfoDialog(string title, string content)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                CloseButtonText = "确定"
            };
            await dialog.ShowAsync();
        }

        /// <summary>
        /// A Tag equal to "saved", compared without regard to case, creates a session on the
        /// server. Any other Tag, including null, opens a local chat with kind "temporary" and no
        /// Id. Every exception is caught and ignored, so nothing escapes this async void handler.
        /// </summary>
        private async void TemporaryChat_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var menuItem = sender as MenuFlyoutItem;
                if (menuItem != null)
                {
                    if (string.Equals(menuItem.Tag?.ToString(), "saved", StringComparison.OrdinalIgnoreCase))
                    {
                        // Keeping the item disabled while the request is pending stops a second
                        // click from starting another session creation.
                        menuItem.IsEnabled = false;
                        var sid = await ChatService.Instance.CreateSessionAsync("临时对话", "auto", "temporary_saved");
                        menuItem.IsEnabled = true;

                        // A null or empty id is treated as a failed creation, so the chat is not
                        // opened without an Id.
                        if (string.IsNullOrEmpty(sid))
                        {
                            var dlg = new ContentDialog
                            {
                                Title = "创建失败",
                                Content = "无法创建临时对话，请检查网络连接后重试。",
                                CloseButtonText = "确定"
                            };
                            await dlg.ShowAsync();
                            return;
                        }

                        // The list is refreshed before the chat opens, so the new session is
                        // already listed.
                        await RefreshSessionsFromServer();
                        OpenChat("临时对话", new SessionInfo { Id = sid, Title = "临时对话", Model = "auto", SessionKind = "temporary_saved" });
                    }
                    else
                    {
                        OpenChat("临时对话", new SessionInfo { Title = "临时对话", SessionKind = "temporary" });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The request sends the opposite of IsPinned; for example, IsPinned true sends false and
        /// unpins the session. The item is re-enabled only when the request returns false, so the
        /// user can retry. On success it stays disabled while the list refreshes.
        /// </summary>
        private async void SessionPin_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuFlyoutItem;
            var action = menuItem?.Tag as SessionPinAction;
            if (action == null || string.IsNullOrEmpty(action.Session?.Id)) return;
            menuItem.IsEnabled = false;
            var ok = await ChatService.Instance.SetSessionPinnedAsync(action.Session.Id, !action.IsPinned);
            if (ok)
            {
                await RefreshSessionsFromServer();
                return;
            }
            menuItem.IsEnabled = true;
        }

        private async void SessionExplanation_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuFlyoutItem;
            if (!(menuItem?.Tag is SessionInfo session) || string.IsNullOrWhiteSpace(session.Id))
            {
                return;
            }

            // When this compatibility mode is forced, the session is handed to a separate page,
            // and no history request or dialog happens here.
            if (ServerConfig.Is14393CompatibilityModeForced())
            {
                ShowExplanationPage(new ExplanationPageRequest
                {
                    Session = session
                });
                return;
            }

            menuItem.IsEnabled = false;

            var root = new StackPanel();
            root.Children.Add(new TextBlock
            {
                Text = "正在加载解释记录...",
                Foreground = new SolidColorBrush(Colors.Gray),
                Margin = new Thickness(0, 0, 0, 12)
            });

            var dialog = new ContentDialog
            {
                Title = "本对话解释",
                Content = new ScrollViewer
                {
                    Content = root,
                    MaxHeight = 520,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                },
                CloseButtonText = "关闭"
            };
            // The Closed event sets this flag. Once the history arrives, the flag tells the code
            // to stop instead of filling a dialog the user has already dismissed.
            var dialogClosed = false;
            dialog.Closed += (_, __) => dialogClosed = true;
            // ShowAsync is started but not awaited, so the loading text is visible during the
            // fetch. The operation is awaited at the end of the method.
            var dialogOperation = dialog.ShowAsync();

            var history = await ChatService.Instance.GetSessionSelectionExplanationsAsync(session.Id);
            menuItem.IsEnabled = true;
            if (dialogClosed)
            {
                return;
            }

            // Clearing the panel removes the loading message before the result is shown.
            root.Children.Clear();
            if (!history.Success)
            {
                root.Children.Add(new TextBlock
                {
                    Text = history.Message ?? "无法加载解释记录。",
                    TextWrapping = TextWrapping.Wrap
                });
            }
            else if (history.Cards.Count == 0)
            {
                root.Children.Add(new TextBlock
                {
                    Text = "本对话还没有选词解释记录。"
                });
            }
            else
            {
                // Each card becomes a bordered box. It holds the selected text in semibold if
                // present, then the rendered content, then CreatedAt in small gray text if
                // present.
                foreach (var card in history.Cards)
                {
                    var block = new StackPanel();
                    if (!string.IsNullOrWhiteSpace(card.SelectedText))
                    {
                        block.Children.Add(new TextBlock
                        {
                            Text = card.SelectedText,
                            TextWrapping = TextWrapping.Wrap,
                            FontWeight = FontWeights.SemiBold,
                            Margin = new Thickness(0, 0, 0, 8)
                        });
                    }

                    // The content goes through ChatPage's normalization first. It is then rendered
                    // at the chat font size from ServerConfig.
                    var markdown = EVNOVIO.Helpers.MarkdownHelper.RenderMarkdown(
                        ChatPage.NormalizeAiOrdinalEmojis(card.Content, true),
                        EVNOVIO.Models.ServerConfig.GetChatFontSize(),
                        false);
                    markdown.Margin = new Thickness(0, 0, 0, 8);
                    block.Children.Add(markdown);

                    if (!string.IsNullOrWhiteSpace(card.CreatedAt))
                    {
                        block.Children.Add(new TextBlock
                        {
                            Text = card.CreatedAt,
                            FontSize = 12,
                            Foreground = new SolidColorBrush(Colors.Gray),
                            Margin = new Thickness(0, 0, 0, 8)
                        });
                    }

                    // The "as" cast gives a null border brush if the theme resource is not a
                    // Brush.
                    root.Children.Add(new Border
                    {
                        Padding = new Thickness(10),
                        Margin = new Thickness(0, 0, 0, 12),
                        BorderThickness = new Thickness(1),
                        BorderBrush = Application.Current.Resources["SystemControlForegroundBaseLowBrush"] as Brush,
                        Child = block
                    });
                }
            }
            // The handler stays active until the dialog closes.
            await dialogOperation;
        }
    }
}
