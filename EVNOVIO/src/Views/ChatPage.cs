/*
 * Reads text from picked images with Windows OCR, saves a chat's state for app suspension, and
 * builds the message bubbles and attachment cards shown in MessagePanel. SaveSuspensionState
 * cancels any running stream and clears every streaming reference before it persists the input
 * text and attachment references; in a standalone window, StandaloneChatPage_Suspending runs it on
 * the page's own dispatcher under a deferral. The user and context-summary bubble builders each
 * call RefreshEmptyState first, append one row to MessagePanel and then scroll to the bottom. User
 * bubbles on the selectable-text path pass through AddMessageAttachmentsToUI, which uses
 * CreateMessageAttachmentControl and BuildAttachmentMetaText, and EnableSelectionActions attaches
 * the message and selection menus. The bubble builders swallow their own exceptions, so one bad
 * message does not stop the rest of a list from rendering.
 */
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
        
        /// <summary>
        /// A null file and a missing OCR engine both give an empty string, and an image that cannot
        /// be decoded gives a readable error text instead. The caller can therefore tell an
        /// unreadable image apart from one with no recognisable text.
        /// </summary>
        private static async Task<string> RecognizeImageTextAsync(StorageFile file) {
            if (file == null) {
                return "";
            }
            // A null bitmap means the image could not be opened or decoded, and OCR is not
            // attempted.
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
            // A null OcrResult is treated like an image with no text.
            return result?.Text ?? "";
        }
        
        /// <summary>
        /// Any failure while opening or decoding the file gives null rather than an exception. The
        /// decode is awaited inside the using block, so the stream stays open until the bitmap has
        /// been fully read.
        /// </summary>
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
            // The service is told to cancel only when a stream id was recorded; an empty Guid
            // means no stream of this page is known to the service.
            if (_isStreaming && _activeStreamId != Guid.Empty) {
                ChatService.Instance.CancelStream(_activeStreamId);
            }
            // The partial bubble is removed only if it is still attached to a parent.
            if (_currentAiContainer != null && _currentAiContainer.Parent != null) {
                MessagePanel.Children.Remove(_currentAiContainer);
            }
            // Every reference into the streaming bubble, the thinking indicator and the
            // image-generation status is cleared, so the page is left as if no reply were in
            // progress.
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
            // The send button is reset to its send glyph and the input is re-enabled, so a page
            // restored from this state accepts new input at once.
            SendButton.Content = "➤";
            InputTextBox.IsEnabled = true;
            // The view id is recorded only for a standalone window that subscribed to suspension.
            // Otherwise 0 is saved.
            SuspendedChatStateService.Save(_sessionId, _sessionKind, InputTextBox.Text, _pendingFile, _sharedFileStagingFolder?.Name, _clipboardAttachmentFolder?.Name, _isStandaloneSuspensionSubscribed ? Windows.UI.ViewManagement.ApplicationView.GetForCurrentView().Id : 0);
        }
        
        /// <summary>
        /// The handler is async void, so the deferral is what keeps suspension from finishing
        /// early. The finally block completes the deferral even if the dispatch throws, because
        /// otherwise suspension would wait on it.
        /// </summary>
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
        
        /// <summary>
        /// Builds a left-aligned bubble up to 600 wide, with an accent title above the summary
        /// text. A null Content is shown as empty text.
        /// </summary>
        private void AddContextSummaryMessageToUI(ChatMessage message) {
            try {
                RefreshEmptyState();
                StackPanel bubbleContent = new StackPanel();
                TextBlock title = new TextBlock();
                title.Text = "上下文已压缩";
                title.FontSize = 12.0;
                title.FontWeight = FontWeights.SemiBold;
                title.Foreground = GetThemeBrush("SystemControlHighlightAccentBrush", Windows.UI.Color.FromArgb(byte.MaxValue, 0, 120, 215));
                title.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);
                bubbleContent.Children.Add(title);
                TextBlock body = new TextBlock();
                body.Text = (message.Content ?? string.Empty);
                body.TextWrapping = TextWrapping.Wrap;
                body.FontSize = 13.0;
                body.Foreground = GetThemeBrush("SystemControlForegroundBaseMediumHighBrush", Windows.UI.Color.FromArgb(byte.MaxValue, 170, 170, 170));
                bubbleContent.Children.Add(body);
                StackPanel row = new StackPanel();
                row.Margin = new Thickness(0.0, 8.0, 0.0, 8.0);
                row.MaxWidth = 600.0;
                row.HorizontalAlignment = HorizontalAlignment.Left;
                Border bubble = new Border();
                bubble.Background = GetThemeBrush("SystemControlBackgroundBaseLowBrush", Windows.UI.Color.FromArgb(byte.MaxValue, 32, 32, 32));
                bubble.BorderBrush = GetThemeBrush("SystemControlForegroundBaseLowBrush", Windows.UI.Color.FromArgb(byte.MaxValue, 90, 90, 90));
                bubble.BorderThickness = new Thickness(1.0);
                bubble.CornerRadius = new CornerRadius(4.0);
                bubble.Padding = new Thickness(12.0, 10.0, 12.0, 10.0);
                bubble.MaxWidth = 600.0;
                bubble.Child = bubbleContent;
                row.Children.Add(bubble);
                MessagePanel.Children.Add(row);
                ScrollToBottom();
            }
            catch {
            }
        }
        
        /// <summary>
        /// displayContent changes only the text that is shown. The context menus and selection
        /// actions still receive the full message.
        /// </summary>
        private void AddUserMessageToUI(ChatMessage message, string displayContent = null) {
            try {
                RefreshEmptyState();
                StackPanel bubbleRow = new StackPanel();
                bubbleRow.Margin = new Thickness(0.0, 5.0, 0.0, 5.0);
                bubbleRow.MaxWidth = 600.0;
                bubbleRow.HorizontalAlignment = HorizontalAlignment.Right;
                Border bubbleBorder = new Border();
                bubbleBorder.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(byte.MaxValue, 0, 120, 215));
                bubbleBorder.CornerRadius = new CornerRadius(0.0);
                bubbleBorder.Padding = new Thickness(12.0, 8.0, 12.0, 8.0);
                bubbleBorder.MaxWidth = 600.0;
                EVNOVIO.Services.Windows11VisualStyleService.StyleUserMessageBubble(bubbleBorder);
                // Without text selection support a compatible text box is used, and no attachment
                // cards are shown. Attachment cards are added only on the TextBlock path.
                if (!IsTextSelectionAvailable) {
                    // This path has no attachment cards. The compatible text box gets white text,
                    // and the final false is also passed to the context menu as the isAssistant
                    // flag.
                    bubbleBorder.Child = CreateCompatibleSelectableTextBox(message, displayContent ?? message.Content, new SolidColorBrush(Colors.White), false);
                    if (IsContextFlyoutAvailable) {
                        bubbleBorder.ContextFlyout = CreateMessageContextMenu(message, false);
                    }
                    bubbleRow.Children.Add(bubbleBorder);
                    MessagePanel.Children.Add(bubbleRow);
                    ScrollToBottom();
                }
                else {
                    // Attachment cards are added before the text block, so they appear above the
                    // message text inside the bubble.
                    StackPanel bubbleContent = new StackPanel();
                    AddMessageAttachmentsToUI(bubbleContent, message, false);
                    TextBlock selectableTextBlock = new TextBlock();
                    selectableTextBlock.Text = (displayContent ?? message.Content);
                    selectableTextBlock.TextWrapping = TextWrapping.Wrap;
                    selectableTextBlock.Foreground = new SolidColorBrush(Colors.White);
                    selectableTextBlock.FontSize = ChatFontSize;
                    // The block is not in the visual tree yet, so EnableSelectionActions only
                    // configures the block itself and finds no children to walk.
                    EnableSelectionActions(selectableTextBlock, message, false);
                    bubbleContent.Children.Add(selectableTextBlock);
                    bubbleBorder.Child = bubbleContent;
                    // The border gets its own message menu in addition to the one on the text
                    // block, so a right-click on the padding still opens a menu.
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
        
        /// <summary>
        /// A null message, a null list or an empty list adds nothing. An attachment whose control
        /// comes back null is skipped, and the remaining attachments are still shown.
        /// </summary>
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
        
        /// <summary>
        /// The card is a three-column grid holding the icon, the name and the metadata, with a Save
        /// As button below it. The star column lets a long name shrink and be trimmed with an
        /// ellipsis. Any exception gives null, which the caller skips.
        /// </summary>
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
                StackPanel cardContent = new StackPanel();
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
                Image icon = new Image();
                // The icon is picked from the display name, so it reflects the name's extension
                // rather than the stored FileName.
                icon.Source = new BitmapImage(FileIconHelper.GetIconUri(fileName));
                icon.Width = 20.0;
                icon.Height = 20.0;
                icon.VerticalAlignment = VerticalAlignment.Center;
                icon.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
                Grid.SetColumn(icon, 0);
                grid.Children.Add(icon);
                TextBlock nameBlock = new TextBlock();
                nameBlock.Text = fileName;
                nameBlock.FontSize = ChatFontSize;
                nameBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                nameBlock.VerticalAlignment = VerticalAlignment.Center;
                nameBlock.Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Colors.White);
                Grid.SetColumn(nameBlock, 1);
                grid.Children.Add(nameBlock);
                // The metadata column is filled only when there is text for it. When it is empty,
                // its Auto width leaves the name the full remaining space.
                string metaText = BuildAttachmentMetaText(attachment);
                if (!string.IsNullOrEmpty(metaText)) {
                    TextBlock meta = new TextBlock();
                    meta.Text = metaText;
                    meta.FontSize = 11.0;
                    meta.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
                    meta.VerticalAlignment = VerticalAlignment.Center;
                    meta.Foreground = GetThemeBrush("SystemControlForegroundBaseMediumBrush", Colors.Gray);
                    Grid.SetColumn(meta, 2);
                    grid.Children.Add(meta);
                }
                cardContent.Children.Add(grid);
                Button saveButton = new Button();
                saveButton.Content = "另存为";
                saveButton.FontSize = 12.0;
                saveButton.Height = 32.0;
                saveButton.Padding = new Thickness(10.0, 0.0, 10.0, 0.0);
                saveButton.Margin = new Thickness(0.0, 4.0, 0.0, 0.0);
                saveButton.HorizontalAlignment = HorizontalAlignment.Left;
                // The Tag holds the attachment so the shared click handler can find its source.
                saveButton.Tag = attachment;
                saveButton.Click += SaveAttachmentAs_Click;
                ToolTipService.SetToolTip(saveButton, "把附件保存到其他位置");
                cardContent.Children.Add(saveButton);
                card.Child = cardContent;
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
            // The local marker comes before the size, and the parts are joined by one space. For
            // example, a file with a path and a size of 2048 gives "（本机） 2 KB".
            List<string> metadata = new List<string>();
            if (!string.IsNullOrWhiteSpace(attachment.FilePath)) {
                metadata.Add("（本机）");
            }
            if (attachment.Size > 0) {
                long size = attachment.Size;
                // The unit is chosen before rounding, so 1048575 bytes becomes 1023.999 KB and is
                // formatted by "0.#" as "1024 KB", not "1 MB".
                if (size >= 1048576) {
                    metadata.Add((size / 1048576.0).ToString("0.#") + " MB");
                }
                else if (size >= 1024) {
                    metadata.Add((size / 1024.0).ToString("0.#") + " KB");
                }
                else {
                    // Sizes under 1024 are shown as whole bytes with no decimals, for example "512
                    // B".
                    metadata.Add(size + " B");
                }
            }
            if (metadata.Count != 0) {
                return string.Join(" ", metadata);
            }
            // With no path and no positive size, the empty result makes the caller leave out the
            // metadata column.
            return string.Empty;
        }

        /// <summary>
        /// Menus are wired up for every TextBlock found in the subtree. When text is selected the
        /// context menu switches to the selection menu, and when the selection is empty it switches
        /// back to the message menu.
        /// </summary>
        private void EnableSelectionActions(DependencyObject element, ChatMessage message, bool isAssistant) {
            // A TextBlock starts with the message menu, and that menu is set only where
            // ContextFlyout exists on this platform.
            if (element is TextBlock textBlock) {
                MenuFlyout messageMenu = CreateMessageContextMenu(message, isAssistant);
                if (IsContextFlyoutAvailable) {
                    textBlock.ContextFlyout = messageMenu;
                }
                if (IsTextSelectionAvailable) {
                    textBlock.IsTextSelectionEnabled = true;
                    // The selection menu is built once per text block and reused on every
                    // selection change, with no rebuild on each event.
                    MenuFlyout selectionMenu = CreateSelectionContextMenu(message, isAssistant, textBlock, null);
                    // The handler keeps both menus in its closure. A selection made only of
                    // whitespace counts as empty and brings back the message menu.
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
                // Each child is checked the same way, so every TextBlock at any depth under
                // element gets its own pair of menus.
                EnableSelectionActions(VisualTreeHelper.GetChild(element, i), message, isAssistant);
            }
        }
    }
}
