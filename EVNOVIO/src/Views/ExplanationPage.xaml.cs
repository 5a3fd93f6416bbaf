/*
 * Shows AI explanations for a chat, either for one selected passage or as the list of selection
 * explanations already recorded for a session. OnNavigatedTo takes the request from the navigation
 * parameter, sets the header, and starts LoadAsync without awaiting it. LoadAsync asks the
 * ChatService singleton for data and then renders either markdown or bordered cards into
 * ContentPanel, or puts a message in StatusTextBlock. The _isNavigatedAway flag, set in
 * OnNavigatedFrom, keeps a late-finishing load from updating a page that has already been left.
 */
using EVNOVIO.Helpers;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Windows.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;

namespace EVNOVIO.Views
{
    public sealed partial class ExplanationPage : global::Windows.UI.Xaml.Controls.Page
    {
        /// <summary>
        /// Null when the navigation parameter is not an ExplanationPageRequest; LoadAsync then
        /// shows the missing-information status.
        /// </summary>
        private ExplanationPageRequest? _request;
        /// <summary>
        /// Reset on every arrival and set on departure, so only a load that finishes while the page
        /// is shown touches the controls.
        /// </summary>
        private bool _isNavigatedAway;

        public ExplanationPage()
        {
            this.InitializeComponent();
        }

        protected override void OnNavigatedTo(global::Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _isNavigatedAway = false;
            _request = e.Parameter as ExplanationPageRequest;
            // Comparing with true treats a null request as the session view, so the selected-text
            // block stays collapsed.
            var isSelection = _request?.IsSelection == true;
            TitleTextBlock.Text = isSelection ? "选区解释" : "本对话解释";
            SelectedTextBlock.Text = _request?.SelectedText ?? string.Empty;
            SelectedTextBlock.Visibility = isSelection ? global::Windows.UI.Xaml.Visibility.Visible : global::Windows.UI.Xaml.Visibility.Collapsed;
            // The task is discarded; exceptions thrown inside LoadAsync's try end up in
            // StatusTextBlock instead of being awaited here.
            _ = LoadAsync();
        }

        protected override void OnNavigatedFrom(global::Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            _isNavigatedAway = true;
        }

        private async Task LoadAsync()
        {
            // The null-conditional check runs first, so reading _request.Session.Id below cannot
            // hit a null request or session.
            if (_request?.Session == null || string.IsNullOrWhiteSpace(_request.Session.Id))
            {
                StatusTextBlock.Text = "缺少解释所需的对话信息。";
                return;
            }

            try
            {
                if (_request.IsSelection)
                {
                    var result = await ChatService.Instance.GetSelectionExplanationAsync(
                        _request.SelectedText,
                        _request.Context,
                        sessionId: _request.Session.Id);
                    // The await can finish after the user has left; returning here leaves that
                    // page's controls untouched.
                    if (_isNavigatedAway)
                    {
                        return;
                    }

                    // The panel is cleared before the success check, so old content is removed
                    // even when this load fails.
                    ContentPanel.Children.Clear();
                    if (!result.Success)
                    {
                        StatusTextBlock.Text = result.Message ?? "无法加载解释。";
                        return;
                    }

                    StatusTextBlock.Text = string.Empty;
                    AddMarkdown(result.Content);
                }
                else
                {
                    var result = await ChatService.Instance.GetSessionSelectionExplanationsAsync(_request.Session.Id);
                    if (_isNavigatedAway)
                    {
                        return;
                    }

                    ContentPanel.Children.Clear();
                    if (!result.Success)
                    {
                        StatusTextBlock.Text = result.Message ?? "无法加载解释记录。";
                        return;
                    }

                    // An empty list gets its own message rather than an empty panel.
                    if (result.Cards.Count == 0)
                    {
                        StatusTextBlock.Text = "本对话还没有选词解释记录。";
                        return;
                    }

                    StatusTextBlock.Text = string.Empty;
                    foreach (var card in result.Cards)
                    {
                        // Each card stacks optional bold selected text, the rendered markdown and
                        // an optional gray timestamp, then sits in a bordered box with 12 px below
                        // it.
                        var item = new StackPanel();
                        if (!string.IsNullOrWhiteSpace(card.SelectedText))
                        {
                            item.Children.Add(new TextBlock
                            {
                                Text = card.SelectedText,
                                TextWrapping = global::Windows.UI.Xaml.TextWrapping.Wrap,
                                FontWeight = global::Windows.UI.Text.FontWeights.SemiBold,
                                Margin = new global::Windows.UI.Xaml.Thickness(0, 0, 0, 8)
                            });
                        }
                        // Unlike AddMarkdown, this has no plain-text fallback: a throw here goes
                        // to the outer catch, and the cards already added stay in the panel.
                        var markdown = MarkdownHelper.RenderMarkdown(
                            ChatPage.NormalizeAiOrdinalEmojis(card.Content, useMarkdownBold: true),
                            ServerConfig.GetChatFontSize(),
                            normalizeCompactMarkdown: false);
                        markdown.Margin = new global::Windows.UI.Xaml.Thickness(0, 0, 0, 8);
                        item.Children.Add(markdown);
                        if (!string.IsNullOrWhiteSpace(card.CreatedAt))
                        {
                            item.Children.Add(new TextBlock
                            {
                                Text = card.CreatedAt,
                                FontSize = 12,
                                Foreground = new global::Windows.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Colors.Gray)
                            });
                        }

                        ContentPanel.Children.Add(new global::Windows.UI.Xaml.Controls.Border
                        {
                            Padding = new global::Windows.UI.Xaml.Thickness(10),
                            Margin = new global::Windows.UI.Xaml.Thickness(0, 0, 0, 12),
                            BorderThickness = new global::Windows.UI.Xaml.Thickness(1),
                            BorderBrush = global::Windows.UI.Xaml.Application.Current.Resources["SystemControlForegroundBaseLowBrush"] as global::Windows.UI.Xaml.Media.Brush,
                            Child = item
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from both the service call and the rendering, showing the
                // exception message after a fixed prefix.
                StatusTextBlock.Text = "加载解释失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Renders the content as markdown. If rendering throws, it adds a wrapped TextBlock with
        /// the same text, normalized without markdown bold, at the same chat font size.
        /// </summary>
        private void AddMarkdown(string content)
        {
            try
            {
                ContentPanel.Children.Add(MarkdownHelper.RenderMarkdown(
                    ChatPage.NormalizeAiOrdinalEmojis(content, useMarkdownBold: true),
                    ServerConfig.GetChatFontSize(),
                    normalizeCompactMarkdown: false));
            }
            catch
            {
                ContentPanel.Children.Add(new TextBlock
                {
                    Text = ChatPage.NormalizeAiOrdinalEmojis(content, useMarkdownBold: false),
                    TextWrapping = global::Windows.UI.Xaml.TextWrapping.Wrap,
                    FontSize = ServerConfig.GetChatFontSize()
                });
            }
        }

        private void BackButton_Click(object sender, global::Windows.UI.Xaml.RoutedEventArgs e)
        {
            // Without back history, the click does nothing.
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }
    }
}
