/*
 * Builds the bubble for an assistant chat message and appends it to MessagePanel. It picks a
 * selectable compatibility text box or rich rendering, and falls back to plain text if rendering
 * throws. Below the bubble it adds stored feedback, file cards and setting undo buttons found by
 * the message's content text. The live render and the restore path share _renderedArtifactFileIds,
 * so a file id already in that set gets no second card. Both paths check _isNavigatedAway, and the
 * restore path checks it again after each await.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.Core;
using Windows.Foundation.Metadata;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.Storage;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
        {
         // Adds an undo button for a persisted setting change.
                  private async Task AddSettingUndoButtonAsync(
                StackPanel wrapper, string name, string oldValue)
            {
                    // A blank name gives the undo nothing to act on, and a page that has been left
                    // should not get new controls.
                    if (_isNavigatedAway || string.IsNullOrWhiteSpace(name)) return;

                    var undoButton = new Button
                    {
                        Background = new SolidColorBrush(Colors.Transparent),
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(0),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(12, 2, 0, 0)
                    };
                    var undoRow = new StackPanel { Orientation = Orientation.Horizontal };
                    undoRow.Children.Add(new TextBlock
                    {
                        Text = "撤销更改",
                        FontSize = ChatFontSize,
                        Foreground = GetThemeBrush(
                            "SystemControlHyperlinkTextBrush",
                            Color.FromArgb(255, 0, 120, 215)),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    undoButton.Content = undoRow;
                    // TextDecorations is missing on older Windows builds, so the underline is set
                    // only where the API reports the property.
                    if (ApiInformation.IsPropertyPresent("Windows.UI.Xaml.Controls.TextBlock", "TextDecorations"))
                        (undoRow.Children[0] as TextBlock).TextDecorations = TextDecorations.Underline;

                    var settingName = name;
                    var oldSetting  = oldValue;
                    undoButton.Click += async (sender, args) =>
                    {
                            // The button is disabled before the awaits, so a second click cannot
                            // start another undo while the first is still running.
                            undoButton.IsEnabled = false;
                            await SettingsToolService.UndoAsync(settingName, oldSetting, CancellationToken.None);
                            // The setting is restored first, and only then is its recorded change
                            // removed.
                            await RemoveSettingChangeAsync(settingName);
                            // The button is hidden rather than removed, and the confirmation text
                            // is appended below it in the same wrapper.
                            undoButton.Visibility = Visibility.Collapsed;
                            var confirmText = new TextBlock
                            {
                                Text = "已撤销",
                                FontSize = 12,
                                Margin = new Thickness(12, 2, 0, 0),
                                Foreground = GetThemeBrush("SystemControlForegroundBaseMediumBrush", Colors.Gray)
                            };
                            wrapper.Children.Add(confirmText);
                    };

                    wrapper.Children.Add(undoButton);
            }

        /// <summary>
        /// The whole body runs inside a try with an empty catch, so an exception partway through
        /// leaves in place whatever was already added to MessagePanel or the wrapper.
        /// </summary>
        private async Task RenderAssistantReplyAsync(ChatMessage message)
        {
            try
            {
                var replyWrapper = new StackPanel
                {
                    Margin = new Thickness(0, 5, 0, 5),
                    MaxWidth = 600,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                var bubble = new Border
                {
                    Background = GetThemeBrush("SystemControlBackgroundBaseLowBrush", Color.FromArgb(255, 32, 32, 32)),
                    CornerRadius = new CornerRadius(0),
                    Padding = new Thickness(12, 8, 12, 8),
                    MaxWidth = 600
                };
                EVNOVIO.Services.Windows11VisualStyleService.StyleAssistantReplyBubble(bubble);

                FrameworkElement contentElement;
                // The compatibility text box is used only when text selection is unavailable, the
                // conversation is not a custom API one and the 14393 compatibility mode is off.
                // Every other case takes the rich rendering path.
                if (!IsTextSelectionAvailable && !IsCustomApiConversation() && !Uses14393Compatibility)
                {
                    contentElement = CreateCompatibleSelectableTextBox(
                        message,
                        NormalizeAiOrdinalEmojis(message.Content, false),
                        GetThemeBrush("SystemControlForegroundBaseHighBrush", Colors.White),
                        true);
                }
                else
                {
                    try
                    {
                        contentElement = RenderAiMessageContent(message.Content, IsCustomApiConversation(), true);
                    }
                    catch
                    {
                        // If rich rendering throws, the normalized text is shown as a plain
                        // wrapped TextBlock so the reply still appears.
                        contentElement = new TextBlock
                        {
                            Text = NormalizeAiOrdinalEmojis(message.Content, false),
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = ChatFontSize,
                            Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Colors.White)
                        };
                    }
                    // Selection actions are wired to whichever element was produced, rich or
                    // fallback.
                    EnableSelectionActions(contentElement, message, true);
                }

                var bubbleContent = new StackPanel();
                // Inside the bubble the order is attachments, then the optional reasoning section,
                // then the reply content.
                AddMessageAttachmentsToUI(bubbleContent, message, false);
                if (!string.IsNullOrWhiteSpace(message.ReasoningContent))
                    bubbleContent.Children.Add(CreateReasoningSection(message.ReasoningContent));
                bubbleContent.Children.Add(contentElement);
                bubble.Child = bubbleContent;
                if (IsContextFlyoutAvailable)
                    bubble.ContextFlyout = CreateMessageContextMenu(message, true);
                replyWrapper.Children.Add(bubble);

                // Feedback is looked up by the message object and shown as small gray text under
                // the bubble.
                if (_messageFeedback.TryGetValue(message, out var feedback))
                {
                    replyWrapper.Children.Add(new TextBlock
                    {
                        Text = feedback,
                        FontSize = 12,
                        Margin = new Thickness(4, 2, 0, 0),
                        Foreground = GetThemeBrush("SystemControlForegroundBaseMediumBrush", Colors.Gray)
                    });
                }
                MessagePanel.Children.Add(replyWrapper);

                // Artifacts are keyed by the message text, with null content mapped to the empty
                // string. Two messages with identical text find the same list, but the shared set
                // stops a second card for an id.
                if (_artifactFilesByContent.TryGetValue(message.Content ?? string.Empty, out var fileIds))
                {
                    foreach (var fileId in fileIds)
                    {
                        // Add returns false when the id is already marked, and that id is skipped.
                        // The id stays marked even if its card turns out null below.
                        if (!_renderedArtifactFileIds.Add(fileId)) continue;
                        FrameworkElement card = await CreateClickableFileElementByIdAsync(fileId);
                        if (card != null)
                            replyWrapper.Children.Add(card);
                    }
                }

                // Undo buttons go after the file cards, in the order of the stored change list.
                if (_settingChangesByContent.TryGetValue(message.Content ?? string.Empty, out var settingChanges))
                {
                    foreach (var change in settingChanges)
                        await AddSettingUndoButtonAsync(replyWrapper, change.Name, change.OldValue);
                }

                // This is stored as the most recent reply container before the view scrolls down.
                _lastReplyWrapper = replyWrapper;
                ScrollToBottom();
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds file cards for a restored message, giving each card its own left-aligned
        /// wrapper.
        /// </summary>
        private async Task RestoreArtifactCardsForMessageAsync(
            string sessionId,
            string content,
            List<string> fileIds)
        {
                if (fileIds == null || fileIds.Count == 0 || _isNavigatedAway) return;

                var wrappers = new List<StackPanel>();
                foreach (var fileId in fileIds)
                {
                    // Card creation awaits, so the page may have been left since the last check.
                    if (_isNavigatedAway) return;
                    // This uses the same set as RenderAssistantReplyAsync, so a card already shown
                    // by the live render is not added again.
                    if (!_renderedArtifactFileIds.Add(fileId)) continue;

                    FrameworkElement card = await CreateClickableFileElementByIdAsync(fileId);
                    if (card != null)
                    {
                        var wrapper = new StackPanel
                        {
                            Margin = new Thickness(0, 2, 0, 2),
                            MaxWidth = 600,
                            HorizontalAlignment = HorizontalAlignment.Left
                        };
                        wrapper.Children.Add(card);
                        wrappers.Add(wrapper);
                    }
                }

                // All cards are gathered first and then added in one dispatcher call that is not
                // awaited. The navigation check repeats inside the callback because it runs later.
                if (wrappers.Count > 0 && !_isNavigatedAway)
                    _ = Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        if (_isNavigatedAway) return;
                        foreach (var w in wrappers)
                            MessagePanel.Children.Add(w);
                        ScrollToBottom();
                    });
        }

    }
}
