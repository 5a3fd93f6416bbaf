using EVNOVIO.Controls;
using EVNOVIO.Helpers;
using EVNOVIO.Models;
using EVNOVIO.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        
        private static async Task<string> RecognizeImageTextAsync(StorageFile file) {
            if (file == null) {
                return "";
            }
            SoftwareBitmap bitmap = await LoadSoftwareBitmapAsync(file);
            if (bitmap == null) {
                return "无法读取图片。";
            }
            // A null engine means no OCR language is available from the user profile languages.
            // This is returned as an empty string, which the caller turns into the "nothing
            // recognised" text.
            OcrEngine engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine == null) {
                return "";
            }
            OcrResult result = await engine.RecognizeAsync(bitmap);
            return result?.Text ?? "";
        }
        
        private static async Task<SoftwareBitmap> LoadOcrBitmapAsync(StorageFile file) {
            try {
                using (IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read)) {
                    BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
                    return await decoder.GetSoftwareBitmapAsync();
                }
            } catch {
                return null;
            }
        }
        
        /// <summary>
        /// Any running stream is cancelled and the partial assistant bubble is removed, because an
        /// unfinished reply cannot be restored. Only the input text and the attachment references
        /// are saved.
        /// </summary>
        public void SaveSuspensionState() {
            if (_isStreaming && _activeStreamId != Guid.Empty) {
                ChatService.Instance.CancelStream(_activeStreamId);
            }
            if (_currentAiContainer != null && _currentAiContainer.Parent != null) {
                MessagePanel.Children.Remove(_currentAiContainer);
            }
            _currentAiContainer = null;
            _currentStreamTextBlock = null;
            _currentStreamContent = null;
            _currentReasoningToggle = null;
            _currentReasoningTextBlock = null;
            _currentReasoningArrow = null;
            _thinkingRing = null;
            _thinkingStatusText = null;
            _imageGenerationStatusBubble = null;
            _imageGenerationRing = null;
            _imageGenerationStatusText = null;
            _isStreamRenderPending = false;
            _isStreaming = false;
            _activeStreamId = Guid.Empty;
            SendButton.Content = "➤";
            InputTextBox.IsEnabled = true;
            // The view id is recorded only for a standalone window that subscribed to suspension.
            // Otherwise 0 is saved.
            SuspendedChatStateService.Save(_sessionId, _sessionKind, InputTextBox.Text, _pendingFile, _sharedFileStagingFolder?.Name, _clipboardAttachmentFolder?.Name, _isStandaloneSuspensionSubscribed ? Windows.UI.ViewManagement.ApplicationView.GetForCurrentView().Id : 0);
        }
        
        private async void StandaloneChatPage_Suspending(object sender, Windows.ApplicationModel.SuspendingEventArgs e) {
            // The app raises Suspending on its main window's thread; this page's controls live on
            // its own window's thread, so the state is saved there before suspension goes on.
            var deferral = e.SuspendingOperation.GetDeferral();
            try {
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, SaveSuspensionState);
            }
            finally {
                deferral.Complete();
            }
        }
        
        private void AddContextSummaryMessageToUI(ChatMessage message) {
            try {
                RefreshEmptyState();
                StackPanel stackPanel = new StackPanel();
                UIElementCollection children = stackPanel.Children;
                TextBlock item = new TextBlock();
                item.Text = "上下文已压缩";
                item.FontSize = 12.0;
                item.FontWeight = FontWeights.SemiBold;
                item.Foreground = GetThemeBrush("SystemControlHighlightAccentBrush", Windows.UI.Color.FromArgb(byte.MaxValue, 0, 120, 215));
                item.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);
                children.Add(item);
                UIElementCollection children2 = stackPanel.Children;
                TextBlock item2 = new TextBlock();
                item2.Text = (message.Content ?? string.Empty);
                item2.TextWrapping = TextWrapping.Wrap;
                item2.FontSize = 13.0;
                item2.Foreground = GetThemeBrush("SystemControlForegroundBaseMediumHighBrush", Windows.UI.Color.FromArgb(byte.MaxValue, 170, 170, 170));
                children2.Add(item2);
                StackPanel stackPanel2 = new StackPanel();
                stackPanel2.Margin = new Thickness(0.0, 8.0, 0.0, 8.0);
                stackPanel2.MaxWidth = 600.0;
                stackPanel2.HorizontalAlignment = HorizontalAlignment.Left;
                StackPanel stackPanel3 = stackPanel2;
                UIElementCollection children3 = stackPanel3.Children;
                Border item3 = new Border();
                item3.Background = GetThemeBrush("SystemControlBackgroundBaseLowBrush", Windows.UI.Color.FromArgb(byte.MaxValue, 32, 32, 32));
                item3.BorderBrush = GetThemeBrush("SystemControlForegroundBaseLowBrush", Windows.UI.Color.FromArgb(byte.MaxValue, 90, 90, 90));
                item3.BorderThickness = new Thickness(1.0);
                item3.CornerRadius = new CornerRadius(4.0);
                item3.Padding = new Thickness(12.0, 10.0, 12.0, 10.0);
                item3.MaxWidth = 600.0;
                item3.Child = stackPanel;
                children3.Add(item3);
                MessagePanel.Children.Add(stackPanel3);
                ScrollToBottom();
            }
            catch {
            }
        }
        
        private void AddUserMessageToUI(ChatMessage message, string displayContent = null) {
            try {
                RefreshEmptyState();
                StackPanel stackPanel = new StackPanel();
                stackPanel.Margin = new Thickness(0.0, 5.0, 0.0, 5.0);
                stackPanel.MaxWidth = 600.0;
                stackPanel.HorizontalAlignment = HorizontalAlignment.Right;
                StackPanel bubbleRow = stackPanel;
                Border border = new Border();
                border.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(byte.MaxValue, 0, 120, 215));
                border.CornerRadius = new CornerRadius(0.0);
                border.Padding = new Thickness(12.0, 8.0, 12.0, 8.0);
                border.MaxWidth = 600.0;
                Border bubbleBorder = border;
                EVNOVIO.Services.Windows11VisualStyleService.StyleUserMessageBubble(bubbleBorder);
                // Without text selection support a compatible text box is used, and no attachment
                // cards are shown. Attachment cards are added only on the TextBlock path.
                if (!IsTextSelectionAvailable) {
                    bubbleBorder.Child = CreateCompatibleSelectableTextBox(message, displayContent ?? message.Content, new SolidColorBrush(Colors.White), false);
                    if (IsContextFlyoutAvailable) {
                        bubbleBorder.ContextFlyout = CreateMessageContextMenu(message, false);
                    }
                    bubbleRow.Children.Add(bubbleBorder);
                    MessagePanel.Children.Add(bubbleRow);
                    ScrollToBottom();
                }
                else {
                    StackPanel stackPanel2 = new StackPanel();
                    AddMessageAttachmentsToUI(stackPanel2, message, false);
                    TextBlock textBlock = new TextBlock();
                    textBlock.Text = (displayContent ?? message.Content);
                    textBlock.TextWrapping = TextWrapping.Wrap;
                    textBlock.Foreground = new SolidColorBrush(Colors.White);
                    textBlock.FontSize = ChatFontSize;
                    TextBlock selectableTextBlock = textBlock;
                    EnableSelectionActions(selectableTextBlock, message, false);
                    stackPanel2.Children.Add(selectableTextBlock);
                    bubbleBorder.Child = stackPanel2;
                    if (IsContextFlyoutAvailable) {
                        bubbleBorder.ContextFlyout = CreateMessageContextMenu(message, false);
                    }
                    bubbleRow.Children.Add(bubbleBorder);
                    MessagePanel.Children.Add(bubbleRow);
                    ScrollToBottom();
                }
            }
            catch {
            }
        }
        
        private void AddMessageAttachmentsToUI(StackPanel bubbleContent, ChatMessage message, bool lightText = false) {
            try {
                if (message?.Attachments == null || message.Attachments.Count == 0) {
                    return;
                }
                foreach (ChatAttachment attachment in message.Attachments) {
                    FrameworkElement attachmentControl = CreateMessageAttachmentControl(attachment, lightText);
                    if (attachmentControl != null) {
                        bubbleContent.Children.Add(attachmentControl);
                    }
                }
            }
            catch {
            }
        }
        
        private FrameworkElement CreateMessageAttachmentControl(ChatAttachment attachment, bool lightText = false) {
            try {
                if (attachment == null) {
                    return null;
                }
                // The display name prefers OriginalName, then FileName, then FileId. An attachment
                // with none of these gets no card.
                string fileName = ((!string.IsNullOrWhiteSpace(attachment.OriginalName)) ? attachment.OriginalName : (attachment.FileName ?? attachment.FileId ?? string.Empty));
                if (string.IsNullOrWhiteSpace(fileName)) {
                    return null;
                }
                Border card = new Border();
                card.Background = GetThemeBrush("SystemControlBackgroundBaseLowBrush", Windows.UI.Color.FromArgb(255, 30, 30, 30));
                card.BorderBrush = GetThemeBrush("SystemControlForegroundBaseLowBrush", Windows.UI.Color.FromArgb(255, 70, 70, 70));
                card.BorderThickness = new Thickness(1.0);
                card.CornerRadius = new CornerRadius(6.0);
                card.Padding = new Thickness(10.0, 6.0, 10.0, 6.0);
                card.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);
                card.MaxWidth = 480.0;
                card.HorizontalAlignment = HorizontalAlignment.Stretch;
                StackPanel stackPanel = new StackPanel();
                Grid grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = GridLength.Auto
                });
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = GridLength.Auto
                });
                Image image = new Image();
                image.Source = new BitmapImage(FileIconHelper.GetIconUri(fileName));
                image.Width = 20.0;
                image.Height = 20.0;
                image.VerticalAlignment = VerticalAlignment.Center;
                image.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
                Image icon = image;
                Grid.SetColumn(icon, 0);
                grid.Children.Add(icon);
                TextBlock textBlock = new TextBlock();
                textBlock.Text = fileName;
                textBlock.FontSize = ChatFontSize;
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                textBlock.VerticalAlignment = VerticalAlignment.Center;
                textBlock.Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Colors.White);
                TextBlock nameBlock = textBlock;
                Grid.SetColumn(nameBlock, 1);
                grid.Children.Add(nameBlock);
                string text = BuildAttachmentMetaText(attachment);
                if (!string.IsNullOrEmpty(text)) {
                    TextBlock textBlock2 = new TextBlock();
                    textBlock2.Text = text;
                    textBlock2.FontSize = 11.0;
                    textBlock2.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
                    textBlock2.VerticalAlignment = VerticalAlignment.Center;
                    textBlock2.Foreground = GetThemeBrush("SystemControlForegroundBaseMediumBrush", Colors.Gray);
                    TextBlock meta = textBlock2;
                    Grid.SetColumn(meta, 2);
                    grid.Children.Add(meta);
                }
                stackPanel.Children.Add(grid);
                Button button = new Button();
                button.Content = "另存为";
                button.FontSize = 12.0;
                button.Height = 32.0;
                button.Padding = new Thickness(10.0, 0.0, 10.0, 0.0);
                button.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
                button.HorizontalAlignment = HorizontalAlignment.Left;
                // The Tag holds the attachment so the shared click handler can find its source.
                button.Tag = attachment;
                Button saveButton = button;
                Button button2 = saveButton;
                button2.Click += SaveAttachmentAs_Click;
                ToolTipService.SetToolTip(saveButton, "把附件保存到其他位置");
                stackPanel.Children.Add(saveButton);
                card.Child = stackPanel;
                return card;
            }
            catch {
                return null;
            }
        }
        
        /// <summary>
        /// Sizes use binary units. For example, 1536 gives "1.5 KB" and 1048576 gives "1 MB". A
        /// size of 0 or less is left out. "（本机）" marks an attachment that has a local path.
        /// </summary>
        private static string BuildAttachmentMetaText(ChatAttachment attachment) {
            List<string> metadata = new List<string>();
            if (!string.IsNullOrWhiteSpace(attachment.FilePath)) {
                metadata.Add("（本机）");
            }
            if (attachment.Size > 0) {
                long size = attachment.Size;
                if (size >= 1048576) {
                    metadata.Add((size / 1048576.0).ToString("0.#") + " MB");
                }
                else if (size >= 1024) {
                    metadata.Add((size / 1024.0).ToString("0.#") + " KB");
                }
                else {
                    metadata.Add(size + " B");
                }
            }
            if (metadata.Count != 0) {
                return string.Join(" ", metadata);
            }
            return string.Empty;
        }

        /// <summary>
        /// Menus are wired up for every TextBlock found in the subtree. When text is selected the
        /// context menu switches to the selection menu, and when the selection is empty it switches
        /// back to the message menu.
        /// </summary>
        private void EnableSelectionActions(DependencyObject element, ChatMessage message, bool isAssistant) {
            if (element is TextBlock textBlock) {
                MenuFlyout messageMenu = CreateMessageContextMenu(message, isAssistant);
                if (IsContextFlyoutAvailable) {
                    textBlock.ContextFlyout = messageMenu;
                }
                if (IsTextSelectionAvailable) {
                    textBlock.IsTextSelectionEnabled = true;
                    MenuFlyout selectionMenu = CreateSelectionContextMenu(message, isAssistant, textBlock, null);
                    textBlock.SelectionChanged += delegate {
                        if (IsContextFlyoutAvailable) {
                            textBlock.ContextFlyout = (string.IsNullOrWhiteSpace(textBlock.SelectedText) ? messageMenu : selectionMenu);
                        }
                    };
                }
            }
            // The walk recurses through the visual children, so it reaches nested TextBlocks only
            // once they are in the visual tree.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++) {
                EnableSelectionActions(VisualTreeHelper.GetChild(element, i), message, isAssistant);
            }
        }
    }
}
