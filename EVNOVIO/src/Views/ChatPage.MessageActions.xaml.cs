/*
 * Builds the per-message pieces of the chat page: inline image blocks with preview and save
 * buttons, context menus for whole messages and for text selections, and the handlers those menus
 * call. Each menu item carries a context object in its Tag, and each handler reads that object
 * back and acts on shared page state such as _quotedMessage, _editingMessageIndex,
 * _messageFeedback and _messages. Image addresses go through GetChatImageUrl and
 * GetGeneratedImageUrl, which decide whether an image lives on the configured server or is
 * external. Editing and deleting are refused while _isStreaming or _isSending is set, and deletion
 * sets _isSending itself while the server call runs. ScrollToBottom merges repeated requests
 * through _isScrollPending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using EVNOVIO.Models;
using EVNOVIO.Services;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        /// <summary>
        /// Returns null when the address is neither on the server nor an absolute http(s) URL, so
        /// callers must handle a missing control. The container stacks a loading row, the image and
        /// a row of buttons. Server images show a "预览" button, while external images show "加载图片"
        /// and load by themselves only when loadSearchImages is true.
        /// </summary>
        private FrameworkElement CreateGeneratedImageControl(string imageUrl, string description, bool loadSearchImages)
        {
            string imageAddress = GetChatImageUrl(imageUrl);
            if (imageAddress == null)
            {
                return null;
            }

            // GetGeneratedImageUrl returns null for anything whose scheme, host or port differs
            // from the server's, so an https image on another host counts as external here.
            bool isExternalImage = GetGeneratedImageUrl(imageAddress) == null;
            // The image starts collapsed, and nothing in this method makes it visible.
            var image = new Image
            {
                MaxWidth = 560,
                MaxHeight = 560,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = Visibility.Collapsed
            };
            // The ring and text are built inactive and hidden inside loadingPanel, and the preview
            // context hands them to the loader.
            var loadingRing = new ProgressRing
            {
                IsActive = false,
                Width = 24,
                Height = 24,
                Margin = new Thickness(0, 2, 0, 2)
            };
            var loadingText = new TextBlock
            {
                Text = "正在加载图片",
                FontSize = ChatFontSize,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            var loadingPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Visibility = Visibility.Collapsed
            };
            loadingPanel.Children.Add(loadingRing);
            loadingPanel.Children.Add(loadingText);

            var container = new StackPanel
            {
                Margin = new Thickness(0, 4, 0, 4)
            };
            container.Children.Add(loadingPanel);
            image.Margin = new Thickness(0, 4, 0, 0);
            container.Children.Add(image);

            var previewButton = new Button
            {
                Content = isExternalImage ? "加载图片" : "预览",
                FontSize = 12,
                Height = 32,
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 0, 10, 0)
            };
            // The Tag holds the resolved absolute address rather than the raw imageUrl, so the
            // download handler receives the normalized form.
            var saveButton = new Button
            {
                Content = "保存",
                Tag = imageAddress,
                FontSize = 12,
                Height = 32,
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(10, 0, 10, 0)
            };
            saveButton.Click += ImageDownloadButton_Click;
            ToolTipService.SetToolTip(previewButton, string.IsNullOrWhiteSpace(description) ? "预览图片" : description);
            ToolTipService.SetToolTip(saveButton, "保存图片到设备");

            // Bundles every control the loader needs, so the single shared click handler can find
            // them through previewButton.Tag without closures.
            var previewContext = new GeneratedImagePreviewContext
            {
                ImageUrl = imageAddress,
                IsExternalImage = isExternalImage,
                Image = image,
                LoadingPanel = loadingPanel,
                LoadingRing = loadingRing,
                LoadingText = loadingText,
                PreviewButton = previewButton
            };
            previewButton.Tag = previewContext;
            previewButton.Click += GeneratedImagePreviewButton_Click;
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 0)
            };
            buttonPanel.Children.Add(previewButton);
            buttonPanel.Children.Add(saveButton);
            container.Children.Add(buttonPanel);

            // Server images never load on their own, and external ones load on their own only when
            // search images are allowed.
            if (isExternalImage && loadSearchImages)
            {
                bool started = false;
                // Loaded can fire again when the element is removed and re-added to the visual
                // tree. The captured started flag limits the automatic load to one per control,
                // and the task is not awaited.
                container.Loaded += (sender, args) =>
                {
                    if (started)
                    {
                        return;
                    }

                    started = true;
                    LoadGeneratedImagePreviewAsync(previewContext);
                };
            }

            return container;
        }

        /// <summary>
        /// One handler serves every preview button and does nothing for a sender whose Tag is not a
        /// preview context.
        /// </summary>
        private void GeneratedImagePreviewButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not GeneratedImagePreviewContext context)
            {
                return;
            }

            LoadGeneratedImagePreviewAsync(context);
        }

        /// <summary>
        /// Assistant messages get regenerate, quote and good/bad feedback items, and user messages
        /// get edit and quote. Copy comes first and delete last for both. A single context object
        /// is shared by all items of the menu.
        /// </summary>
        private MenuFlyout CreateMessageContextMenu(ChatMessage message, bool isAssistant)
        {
            var context = new MessageActionContext
            {
                Message = message,
                IsAssistant = isAssistant
            };

            var menu = new MenuFlyout();
            AddMessageMenuItem(menu, "复制消息", context, CopyMessage_Click);
            if (isAssistant)
            {
                AddMessageMenuItem(menu, "重新生成", context, FeedbackMenu_Retry_Click);
                AddMessageMenuItem(menu, "引用消息", context, QuoteMessage_Click);
                menu.Items.Add(new MenuFlyoutSeparator());
                AddMessageMenuItem(menu, "良好回复", context, GoodFeedback_Click);
                AddMessageMenuItem(menu, "较差回复", context, BadFeedback_Click);
            }
            else
            {
                AddMessageMenuItem(menu, "重新编辑", context, EditMessage_Click);
                AddMessageMenuItem(menu, "引用消息", context, QuoteMessage_Click);
            }
            menu.Items.Add(new MenuFlyoutSeparator());
            AddMessageMenuItem(menu, "删除消息", context, DeleteMessage_Click);
            return menu;
        }

        /// <summary>
        /// Ask and explain are offered only outside custom API conversations. textBox is optional,
        /// and a TextBlock selection takes priority over it when both exist.
        /// </summary>
        private MenuFlyout CreateSelectionContextMenu(ChatMessage message, bool isAssistant, TextBlock textBlock, TextBox textBox = null)
        {
            var context = new SelectionActionContext
            {
                Message = message,
                IsAssistant = isAssistant,
                TextBlock = textBlock,
                TextBox = textBox
            };

            var menu = new MenuFlyout();
            AddSelectionMenuItem(menu, "复制选择区域", context, CopySelection_Click);
            AddSelectionMenuItem(menu, "引用选择区域", context, QuoteSelection_Click);
            if (!IsCustomApiConversation())
            {
                AddSelectionMenuItem(menu, "询问选择区域", context, AskSelection_Click);
                AddSelectionMenuItem(menu, "解释选择区域", context, ExplainSelection_Click);
            }
            return menu;
        }

        /// <summary>
        /// The item is added first and then read back as the last entry before its Click handler is
        /// attached. AddSelectionMenuItem follows the same pattern.
        /// </summary>
        private static void AddMessageMenuItem(MenuFlyout menu, string text, MessageActionContext context, RoutedEventHandler handler)
        {
            menu.Items.Add(new MenuFlyoutItem { Text = text, Tag = context });
            var item = (MenuFlyoutItem)menu.Items[menu.Items.Count - 1];
            item.Click += handler;
        }

        private static void AddSelectionMenuItem(MenuFlyout menu, string text, SelectionActionContext context, RoutedEventHandler handler)
        {
            menu.Items.Add(new MenuFlyoutItem { Text = text, Tag = context });
            var item = (MenuFlyoutItem)menu.Items[menu.Items.Count - 1];
            item.Click += handler;
        }

        /// <summary>
        /// Returns null when neither control has a selection. Whitespace-only selections trim to an
        /// empty string, which every caller treats as nothing selected.
        /// </summary>
        private static string GetSelectedText(SelectionActionContext context)
        {
            string selected = !string.IsNullOrEmpty(context?.TextBlock?.SelectedText) ? context.TextBlock.SelectedText : context?.TextBox?.SelectedText;
            return selected?.Trim();
        }

        /// <summary>
        /// Returns a window of about 1200 characters around the first ordinal match, with up to 600
        /// on each side. If the window is short, it is extended only backward. Example: a
        /// 5000-character message with a 50-character selection at index 4900 gives start 4300 and
        /// end 5000, and the 700-character span widens to start 3800, for 1200 characters. At index
        /// 100 the start clamps to 0 and the end stays at 750.
        /// </summary>
        private static string GetSelectionContext(SelectionActionContext context, string selectedText)
        {
            string content = context?.Message?.Content ?? string.Empty;
            int index = content.IndexOf(selectedText ?? string.Empty, StringComparison.Ordinal);
            // This branch is taken when the trimmed selection does not appear verbatim in Content,
            // and then only the first 1200 characters are sent.
            if (index < 0)
            {
                return content.Length <= 1200 ? content : content.Substring(0, 1200);
            }

            int start = Math.Max(0, index - 600);
            int end = Math.Min(content.Length, index + selectedText.Length + 600);
            if (end - start < 1200)
            {
                start = Math.Max(0, end - 1200);
            }

            return content.Substring(start, end - start);
        }
        /// <summary>
        /// An empty or missing selection leaves the clipboard untouched.
        /// </summary>
        private void CopySelection_Click(object sender, RoutedEventArgs e)
        {
            string selected = GetSelectedText((sender as MenuFlyoutItem)?.Tag as SelectionActionContext);
            if (string.IsNullOrEmpty(selected))
            {
                return;
            }

            var package = new DataPackage();
            package.SetText(selected);
            Clipboard.SetContent(package);
        }

        private void QuoteSelection_Click(object sender, RoutedEventArgs e)
        {
            var context = (sender as MenuFlyoutItem)?.Tag as SelectionActionContext;
            string selected = GetSelectedText(context);
            if (string.IsNullOrEmpty(selected))
            {
                return;
            }

            // The quote is a new message that holds only the selected text. It has no Id and is
            // not in _messages.
            _quotedMessage = new ChatMessage { Role = context.IsAssistant ? "assistant" : "user", Content = selected };
            QuotedMessageLabel.Text = context.IsAssistant ? "引用 AI 选区" : "引用消息选区";
            QuotedMessageText.Text = GetMessagePreview(selected);
            QuotedMessagePreview.Visibility = Visibility.Visible;
            InputTextBox.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// The custom-API check is repeated here because the menu was built earlier, and the
        /// conversation may have changed since then.
        /// </summary>
        private async void AskSelection_Click(object sender, RoutedEventArgs e)
        {
            if (IsCustomApiConversation())
            {
                await ShowMessageDeleteErrorAsync("自定义 API 模式暂不支持此操作。");
                return;
            }

            var context = (sender as MenuFlyoutItem)?.Tag as SelectionActionContext;
            string selected = GetSelectedText(context);
            if (string.IsNullOrEmpty(selected))
            {
                return;
            }

            // Unlike a plain quote, the quoted content is the surrounding window from
            // GetSelectionContext, so the model sees the text around the selection as well. The
            // preview shows that window too.
            string selectedContext = GetSelectionContext(context, selected);
            _quotedMessage = new ChatMessage
            {
                Role = context.IsAssistant ? "assistant" : "user",
                Content = selectedContext
            };
            QuotedMessageLabel.Text = context.IsAssistant ? "引用 AI 选区" : "引用消息选区";
            QuotedMessageText.Text = GetMessagePreview(selectedContext);
            QuotedMessagePreview.Visibility = Visibility.Visible;
            InputTextBox.PlaceholderText = "选区已设置为上下文，输入你想询问的问题";
            InputTextBox.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// A null Content is copied as an empty string instead of being skipped.
        /// </summary>
        private void CopyMessage_Click(object sender, RoutedEventArgs e)
        {
            var context = (sender as MenuFlyoutItem)?.Tag as MessageActionContext;
            if (context?.Message == null)
            {
                return;
            }

            var package = new DataPackage();
            package.SetText(context.Message.Content ?? string.Empty);
            Clipboard.SetContent(package);
        }

        private void QuoteMessage_Click(object sender, RoutedEventArgs e)
        {
            var context = (sender as MenuFlyoutItem)?.Tag as MessageActionContext;
            if (context?.Message == null)
            {
                return;
            }

            // This stores the original message object itself, not a copy of its text.
            _quotedMessage = context.Message;
            QuotedMessageLabel.Text = context.IsAssistant ? "引用 AI" : "引用消息";
            QuotedMessageText.Text = GetMessagePreview(context.Message.Content);
            QuotedMessagePreview.Visibility = Visibility.Visible;
            InputTextBox.Focus(FocusState.Programmatic);
        }

        private void ClearQuotedMessageButton_Click(object sender, RoutedEventArgs e)
        {
            ClearQuotedMessage();
        }

        /// <summary>
        /// Drops the pending quote and hides its preview bar.
        /// </summary>
        private void ClearQuotedMessage()
        {
            _quotedMessage = null;
            QuotedMessagePreview.Visibility = Visibility.Collapsed;
            QuotedMessageText.Text = "";
        }

        /// <summary>
        /// Collapses every run of whitespace, including newlines, to one space and then trims. Text
        /// longer than 180 characters is cut and gets "...", so 200 characters become 183.
        /// </summary>
        private static string GetMessagePreview(string content)
        {
            string preview = Regex.Replace(content ?? string.Empty, @"\s+", " ").Trim();
            return preview.Length <= 180 ? preview : preview.Substring(0, 180) + "...";
        }

        private void EditMessage_Click(object sender, RoutedEventArgs e)
        {
            var context = (sender as MenuFlyoutItem)?.Tag as MessageActionContext;
            if (_isStreaming || _isSending || context?.Message == null)
            {
                return;
            }

            // If the message is no longer in _messages, nothing changes. Otherwise the stored
            // index lets the send path know which entry is being edited.
            int index = _messages.IndexOf(context.Message);
            if (index < 0)
            {
                return;
            }

            _editingMessageIndex = index;
            InputTextBox.Text = context.Message.Content ?? string.Empty;
            // A quote left from earlier is dropped so that it does not attach to the edited
            // message.
            ClearQuotedMessage();
            InputTextBox.Focus(FocusState.Programmatic);
        }

        private void GoodFeedback_Click(object sender, RoutedEventArgs e)
        {
            SetMessageFeedback((sender as MenuFlyoutItem)?.Tag as MessageActionContext, "已标记为良好回复");
        }

        private void BadFeedback_Click(object sender, RoutedEventArgs e)
        {
            SetMessageFeedback((sender as MenuFlyoutItem)?.Tag as MessageActionContext, "已标记为较差回复");
        }

        /// <summary>
        /// Feedback is keyed by the message object, so a second mark replaces the first. The whole
        /// list is then redrawn so the label appears.
        /// </summary>
        private void SetMessageFeedback(MessageActionContext context, string feedback)
        {
            if (context?.Message == null)
            {
                return;
            }

            _messageFeedback[context.Message] = feedback;
            DisplaySessionMessages(_messages);
        }

        private async void DeleteMessage_Click(object sender, RoutedEventArgs e)
        {
            if (_isStreaming || _isSending)
            {
                return;
            }

            // Messages shown without a session id cannot be deleted on the server, so the user is
            // told to pick a real conversation.
            if (string.IsNullOrEmpty(_sessionId))
            {
                await ShowMessageDeleteErrorAsync("请选择一个真实会话后再删除消息。");
                return;
            }

            var context = (sender as MenuFlyoutItem)?.Tag as MessageActionContext;
            // Messages without a server Id, such as quotes built from a selection, are ignored
            // without any notice.
            if (string.IsNullOrEmpty(context?.Message?.Id))
            {
                return;
            }

            try
            {
                // Setting _isSending blocks edit, delete and the other send-guarded actions while
                // the server call is pending.
                _isSending = true;
                bool deleted = await ChatService.Instance.DeleteChatMessageAsync(_sessionId, context.Message.Id);
                // When the server refuses the deletion, the message is shown as limited to the
                // last message of the session. The flag is cleared before the dialog appears, so
                // the page is not locked while the dialog is open.
                if (!deleted)
                {
                    _isSending = false;
                    await ShowMessageDeleteErrorAsync("只能删除当前会话的最后一条消息。");
                    return;
                }

                // The local list and the feedback map change only after the server confirms the
                // deletion. Saving is started without awaiting it, so a failed save does not reach
                // this catch.
                _messages.Remove(context.Message);
                _messageFeedback.Remove(context.Message);
                DisplaySessionMessages(_messages);
                _ = SaveCurrentMessagesAsync();
            }
            catch (Exception ex)
            {
                await ShowMessageDeleteErrorAsync($"删除消息失败：{ex.Message}");
            }
            finally
            {
                _isSending = false;
            }
        }

        /// <summary>
        /// No dialog is shown once the page has been left or has no content, because the dialog
        /// takes its XamlRoot from Content.
        /// </summary>
        private async Task ShowMessageDeleteErrorAsync(string message)
        {
            if (_isNavigatedAway || Content == null) return;
            var dialog = new ContentDialog
            {
                Title = "删除失败",
                Content = message,
                CloseButtonText = "关闭",
                XamlRoot = Content.XamlRoot
            };
            await SafeShowDialogAsync(dialog);
        }

        private static string GetGeneratedImageUrl(string imageUrl)
        {
            if (!Uri.TryCreate(ServerConfig.GetServerUrl().TrimEnd('/') + "/", UriKind.Absolute, out var serverUri))
            {
                return null;
            }

            if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out var imageUri))
            {
                imageUri = new Uri(serverUri, (imageUrl ?? string.Empty).TrimStart('/'));
            }

            bool sameHost = string.Equals(imageUri.Scheme, serverUri.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(imageUri.Host, serverUri.Host, StringComparison.OrdinalIgnoreCase)
                && imageUri.Port == serverUri.Port;
            bool httpScheme = string.Equals(imageUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || string.Equals(imageUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            return sameHost && httpScheme ? imageUri.AbsoluteUri : null;
        }

        /// <summary>
        /// Server addresses win, and relative paths are resolved through GetGeneratedImageUrl. Any
        /// other absolute http or https URL is accepted as an external image, and every other input
        /// returns null. A relative path also returns null if the server address itself cannot be
        /// parsed.
        /// </summary>
        private static string GetChatImageUrl(string imageUrl)
        {
            string serverImage = GetGeneratedImageUrl(imageUrl);
            if (serverImage != null)
            {
                return serverImage;
            }

            if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out var imageUri))
            {
                return null;
            }

            bool httpScheme = string.Equals(imageUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || string.Equals(imageUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            return httpScheme ? imageUri.AbsoluteUri : null;
        }

        /// <summary>
        /// The match ignores case, so "IMAGE/JPEG" gives ".jpg". Null, unknown types and values
        /// with parameters fall back to ".png".
        /// </summary>
        private static string GetImageExtension(string contentType)
        {
            return (contentType ?? string.Empty).ToLowerInvariant() switch
            {
                "image/jpeg" => ".jpg",
                "image/gif" => ".gif",
                "image/webp" => ".webp",
                "image/bmp" => ".bmp",
                _ => ".png"
            };
        }

        /// <summary>
        /// Falls back when the key is missing or the resource is not a Brush. The fallback is a new
        /// brush built on every call.
        /// </summary>
        private static Brush GetThemeBrush(string resourceKey, Color fallbackColor)
        {
            if (Application.Current.Resources.TryGetValue(resourceKey, out var resource) && resource is Brush brush)
            {
                return brush;
            }

            return new SolidColorBrush(fallbackColor);
        }
        /// <summary>
        /// While a pass is queued, further calls return at once. The queued pass reads
        /// ScrollableHeight when it runs, so it still reaches the newest bottom.
        /// </summary>
        private void ScrollToBottom()
        {
            try
            {
                if (_isScrollPending)
                {
                    return;
                }

                _isScrollPending = true;
                // Low priority lets pending layout and rendering work run before the scroll.
                _ = Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Low, () =>
                {
                    // The flag is cleared on every exit path, because a stuck flag would block all
                    // later scrolls.
                    if (_isNavigatedAway)
                    {
                        _isScrollPending = false;
                        return;
                    }

                    MessageScrollViewer.UpdateLayout();
                    // 二次更新确保动态内容（StackPanel/TextBlock.Loaded）已被 layout 引擎
                    // 纳入计算，否则 ScrollableHeight 偏小导致滚动位置不在最底部
                    _ = Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Low, () =>
                    {
                        try
                        {
                            if (!_isNavigatedAway)
                            {
                                MessageScrollViewer.UpdateLayout();
                                // Passing null for the horizontal offset and the zoom keeps both
                                // as they are, and only the vertical position moves to the bottom.
                                MessageScrollViewer.ChangeView(null, MessageScrollViewer.ScrollableHeight, null);
                            }
                        }
                        finally
                        {
                            _isScrollPending = false;
                        }
                    });
                });
            }
            catch
            {
                // This catch covers exceptions thrown while queuing the first pass, so the flag
                // does not stay set.
                _isScrollPending = false;
            }
        }
    }
}
