using EVNOVIO.Constants;
using EVNOVIO.Controls;
using EVNOVIO.Helpers;
using EVNOVIO.Models;
using EVNOVIO.Services;
using EVNOVIO.ViewModels;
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
        private async void OcrAttachmentButton_Click(object sender, RoutedEventArgs e) {
            StorageFile selectedFile = null;
            string ocrText = null;
            try {
                FileOpenPicker picker = new Windows.Storage.Pickers.FileOpenPicker();
                picker.ViewMode = PickerViewMode.List;
                picker.SuggestedStartLocation = PickerLocationId.Desktop;
                picker.FileTypeFilter.Add(".jpg");
                picker.FileTypeFilter.Add(".jpeg");
                picker.FileTypeFilter.Add(".png");
                picker.FileTypeFilter.Add(".bmp");
                picker.FileTypeFilter.Add(".gif");
                picker.FileTypeFilter.Add(".tiff");
                picker.FileTypeFilter.Add(".tif");
                picker.FileTypeFilter.Add(".webp");
                StorageFile pickedFile = await picker.PickSingleFileAsync();
                if (pickedFile == null) {
                    return;
                }
                selectedFile = pickedFile;
                // selectedFile is set before OCR runs, so the inserted header can still name the
                // file even when recognition throws.
                ocrText = await RecognizeImageTextAsync(pickedFile);
                if (string.IsNullOrWhiteSpace(ocrText)) {
                    ocrText = "未识别到文字。";
                }
            } catch (Exception ex) {
                ocrText = "OCR失败：" + ex.Message;
            }
            try {
                // The OCR text is inserted at the caret even when it is the "nothing recognised"
                // or error text. The dialog then offers to send the same text again.
                string insertedText = "[OCR结果] 文件：" + ((selectedFile != null) ? selectedFile.Name : null) + "\r\n\r\n" + ocrText;
                InputTextBox.Text = FileUploadHelper.InsertPromptText(InputTextBox.Text, insertedText, InputTextBox.SelectionStart);
                await ShowOcrResultDialogAsync(ocrText);
            } catch (Exception ex) {
                await ShowOcrErrorDialogAsync("打开OCR结果失败：" + ex.Message);
            }
        }
        
        private static async Task<string> RecognizeImageTextAsync(StorageFile file) {
            if (file == null) {
                return "";
            }
            SoftwareBitmap bitmap = await LoadOcrBitmapAsync(file);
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
        
        private async Task ShowOcrResultDialogAsync(string recognizedText) {
            StackPanel panel = new StackPanel();
            TextBox textBox = new TextBox();
            textBox.Text = recognizedText;
            textBox.IsReadOnly = true;
            textBox.AcceptsReturn = true;
            textBox.TextWrapping = TextWrapping.Wrap;
            textBox.MinHeight = 260;
            textBox.MinWidth = 560;
            textBox.FontFamily = new Windows.UI.Xaml.Media.FontFamily("Cascadia Mono");
            panel.Children.Add(textBox);
            Button copyButton = new Button();
            copyButton.Content = "复制全部";
            copyButton.Margin = new Thickness(0, 8, 0, 0);
            copyButton.HorizontalAlignment = HorizontalAlignment.Left;
            copyButton.Click += delegate { CopyText(recognizedText); };
            panel.Children.Add(copyButton);
            FrostedContentDialog dialog = new FrostedContentDialog();
            dialog.Title = "OCR结果";
            dialog.Content = panel;
            dialog.PrimaryButtonText = "发送到对话";
            dialog.SecondaryButtonText = "取消";
            dialog.DefaultButton = ContentDialogButton.Primary;
            dialog.PrimaryButtonClick += delegate (ContentDialog sender, ContentDialogButtonClickEventArgs args) {
                // This sends the text box contents, which the user cannot edit because the box is
                // read-only. clearOcrState is false here.
                SendOcrResultToChatInput(textBox.Text, clearOcrState: false);
            };
            // XamlRoot is set on a best-effort basis. If it throws, the dialog is shown without
            // it.
            try {
                dialog.XamlRoot = base.XamlRoot;
            }
            catch {
            }
            await dialog.ShowAsync();
        }
        
        private static async Task ShowOcrErrorDialogAsync(string message) {
            StackPanel panel = new StackPanel();
            TextBlock textBlock = new TextBlock();
            textBlock.Text = (string.IsNullOrWhiteSpace(message) ? "OCR失败。" : message);
            textBlock.TextWrapping = TextWrapping.Wrap;
            textBlock.MaxWidth = 540;
            panel.Children.Add(textBlock);
            Button copyButton = new Button();
            copyButton.Content = "复制错误信息";
            copyButton.Margin = new Thickness(0, 8, 0, 0);
            copyButton.HorizontalAlignment = HorizontalAlignment.Left;
            // This copies the displayed text, so the default message is copied when the message
            // passed in is blank.
            copyButton.Click += delegate { CopyText(textBlock.Text); };
            panel.Children.Add(copyButton);
            FrostedContentDialog dialog = new FrostedContentDialog();
            dialog.Title = "OCR结果";
            dialog.Content = panel;
            dialog.CloseButtonText = "关闭";
            await dialog.ShowAsync();
        }
        
        private async Task SetSharedFileAttachmentAsync(SharedFileChatRequest request) {
            if (request == null || !request.HasFile) {
                return;
            }
            // A clipboard attachment folder replaces any current files and is kept as a folder
            // reference. No single file becomes pending, so _pendingFile is left untouched.
            if (ClipboardAttachmentService.TryGetAttachmentRoot(request.FilePath, out var clipboardFolder)) {
                await DetachCurrentFilesAsync();
                _clipboardAttachmentFolder = clipboardFolder;
                InputTextBox.Text = FileUploadHelper.InsertPromptText(InputTextBox.Text, request.Prompt, InputTextBox.SelectionStart);
                try {
                    // Selection writes are wrapped because setting them can throw. A failure here
                    // only leaves the caret where it was, while the prompt has already been
                    // inserted.
                    InputTextBox.SelectionStart = InputTextBox.Text.Length;
                    InputTextBox.SelectionLength = 0;
                }
                catch {
                }
                InputTextBox.Focus(FocusState.Programmatic);
                return;
            }
            try {
                // With UseOriginalFile the file is read in place from its path. Otherwise a copy
                // is written into the staging folder, and any earlier file with the same staged
                // name is replaced.
                StorageFile file = request.UseOriginalFile
                    ? await StorageFile.GetFileFromPathAsync(request.FilePath)
                    : await (await ensureSharedFileStagingFolder()).CreateFileAsync(request.StagedFileName, CreationCollisionOption.ReplaceExisting);
                if (!request.UseOriginalFile) {
                    using (Stream source = File.OpenRead(request.FilePath))
                    using (Stream target = await file.OpenStreamForWriteAsync()) {
                        await source.CopyToAsync(target);
                    }
                }
                // _pendingFile is set only after the copy has finished, so a failed copy never
                // leaves a half-written file pending.
                _pendingFile = file;
                InputTextBox.Text = FileUploadHelper.InsertPromptText(InputTextBox.Text, request.Prompt, InputTextBox.SelectionStart);
                try {
                    InputTextBox.SelectionStart = InputTextBox.Text.Length;
                    InputTextBox.SelectionLength = 0;
                }
                catch {
                }
                InputTextBox.Focus(FocusState.Programmatic);
            }
            catch (Exception ex) {
                await ShowMessageAsync("接收文件失败：" + ex.Message);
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
        
        private void StandaloneChatPage_Suspending(object sender, Windows.ApplicationModel.SuspendingEventArgs e) {
            SaveSuspensionState();
        }
        
        /// <summary>
        /// The pending file is restored only when both the file name and its staging folder name
        /// are present and the file still resolves. A missing file is silently dropped.
        /// </summary>
        public async Task RestoreSuspensionStateAsync(SuspendedChatState state) {
            if (state == null) {
                return;
            }
            InputTextBox.Text = state.InputText ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(state.PendingFileName)
                && !string.IsNullOrWhiteSpace(state.SharedStagingFolderName)&& SuspendedChatStateService.TryGetStagedFile(state.SharedStagingFolderName, state.PendingFileName, out StorageFile file, out StorageFolder folder)) {
                _sharedFileStagingFolder = folder;
                _pendingFile = file;
            }
            if (!string.IsNullOrWhiteSpace(state.ClipboardAttachmentFolderName)&& SuspendedChatStateService.TryGetClipboardFolder(state.ClipboardAttachmentFolderName, out StorageFolder clipboardFolder)) {
                _clipboardAttachmentFolder = clipboardFolder;
            }
        }
        
        private async Task ClearPendingAttachmentAsync() {
            _pendingFile = null;
            await DetachCurrentFilesAsync();
            // The staging folder field takes whatever the clear call returns, which can be a new
            // folder or null.
            _sharedFileStagingFolder = await ClearSharedFileStagingFolderAsync();
        }
        
        private async Task StartMessageStreamAsync(bool? internetMode = null, ChatMessage quotedMessage = null, string workingDirectoryContext = null) {
            // A second send while a stream is running is ignored. The flag is set below, before
            // the first await that can yield.
            if (_isStreaming) {
                return;
            }
            // Ordinary sessions use the chat service's per-session attachment folder. Other
            // session kinds look up their folder without creating it, so the folder can stay null.
            if (_sessionKind == ChatService.OrdinarySessionKind) {
                if (_sharedFileStagingFolder == null) {
                    _sharedFileStagingFolder = ChatService.Instance.GetSessionAttachmentFolder(_sessionId);
                }
            }
            else if (_sharedFileStagingFolder == null) {
                _sharedFileStagingFolder = await firstScheduleService.GetAttachmentFolderAsync(_sessionId, create: false);
            }
            _isStreaming = true;
            AddLoadingIndicator(explicitScroll: false);
            SendButton.Content = "■";
            string userMessage = InputTextBox.Text;
            // A file chosen through FileUploadHelper is used only when nothing is already pending,
            // so a shared or restored file takes priority.
            _pendingFile = _pendingFile ?? FileUploadHelper.CurrentFile;
            // These locals capture the attachment state before ClearPendingAttachmentAsync resets
            // the fields, so the stream still gets the folders that were attached when Send was
            // pressed.
            StorageFile capturedFile = _pendingFile;
            string attachmentFolderName = _sharedFileStagingFolder?.Name;
            StorageFolder attachmentFolder = _sharedFileStagingFolder;
            StorageFolder clipboardAttachmentFolder = _clipboardAttachmentFolder;
            ImageAttachmentInput imageInput = null;
            string fileContentForModel = null;
            try {
                if (capturedFile != null) {
                    ChatFileSelectionInfo = $"\r\n\r\n文件:{capturedFile.Name}";
                    if (FileUploadHelper.IsImageFile(capturedFile.Name)) {
                        imageInput = await FileUploadHelper.PrepareImageInputForModelAsync(capturedFile);
                    }
                    else {
                        fileContentForModel = await FileUploadHelper.ReadFileContentAsync(capturedFile);
                    }
                }
            }
            catch (Exception ex) {
                AppCrashLogHelper.WriteInfo("attachment.pending.failed", ex.Message + "\r\n使用文件:" + capturedFile?.Name + "\r\n路径:" + capturedFile?.Path);
                await ShowMessageAsync("附件处理失败：" + ex.Message);
                ResetSendState();
                return;
            }
            // The pending attachment is cleared only after its content has been read into
            // imageInput or fileContentForModel. Clearing it earlier would leave capturedFile
            // pointing at a staging folder that has already been emptied.
            await ClearPendingAttachmentAsync();
            List<ChatMessage> supplementalContextMessages = BuildCurrentChatInputProductAttachmentContextMessages();
            string promptWithFile = FileUploadHelper.BuildPromptWithFileContent(userMessage, fileContentForModel);
            // The count is a logged diagnostic only. An image with a file id counts twice (once
            // for the image, once for the id), and the captured file, staging folder and clipboard
            // folder each add one more. For example, an image with an id, a picked file and a
            // staging folder gives 1 + 1 + 1 + 1 + 0 = 4.
            int sendAttachmentCount = ((imageInput != null) ? 1 : 0) + (string.IsNullOrWhiteSpace(imageInput?.FileId) ? 0 : 1) + ((capturedFile == null) ? 0 : 1) + ((attachmentFolder != null) ? 1 : 0) + ((clipboardAttachmentFolder != null) ? 1 : 0);
            AppCrashLogHelper.WriteInfo("chat.send.pending_attachments_before_stream", "sendAttachmentCount=" + sendAttachmentCount + "\r\nuserMessageLength=" + (userMessage?.Length ?? 0) + "\r\npromptWithFileLength=" + (promptWithFile?.Length ?? 0) + "\r\nfileContentLength=" + (fileContentForModel?.Length ?? 0) + "\r\nfields=AttachmentNames/AttachmentFiles/AttachmentContents/AttachmentFileIds/imageInput/sharedFileStagingFolder/clipboardAttachmentFolder");
            ChatMessage userMsg = new ChatMessage();
            userMsg.Role = "user";
            userMsg.Content = FileUploadHelper.CollapseAttachmentPromptForDisplay(promptWithFile);
            CloudChatAttachmentResult cloudAttachments;
            // An image that has a local source path is stored as an inline image attachment with
            // its data URL and thumbnail. Anything else goes through the cloud attachment builder.
            if (imageInput != null && !string.IsNullOrWhiteSpace(imageInput.SourcePath)) {
                string attachmentName = imageInput.OriginalFileName ?? Path.GetFileName(imageInput.SourcePath) ?? imageInput.FileId;
                userMsg.Attachments.Add(new ChatAttachment
                {
                    Type = "image",
                    OriginalName = attachmentName,
                    FileName = imageInput.FileId,
                    Size = imageInput.Size,
                    ImageData = imageInput.DataUrl,
                    ThumbnailData = imageInput.ThumbnailDataUrl,
                    Width = imageInput.Width,
                    Height = imageInput.Height,
                    FilePath = imageInput.SourcePath,
                    Hash = imageInput.ContentHash,
                    ModifiedAt = imageInput.ModifiedAt
                });
            }
            else {
                cloudAttachments = await BuildCloudChatAttachmentsAsync(imageInput, capturedFile);
                AddCloudChatAttachments(userMsg, cloudAttachments);
            }
            int imageCount = userMsg.Attachments.Count((ChatAttachment attachment) => string.Equals(attachment.Type, "image", StringComparison.OrdinalIgnoreCase));
            int fileAttachmentCount = userMsg.Attachments.Count - imageCount;
            AppCrashLogHelper.WriteInfo("chat.send.pending_attachments_built", "imageCount=" + imageCount + "\r\nfileAttachmentCount=" + fileAttachmentCount + "\r\nuserMessageContentLength=" + (userMsg.Content?.Length ?? 0));
            AddUserMessageToUI(userMsg, userMessage);
            // The image is registered with the history before it is saved. The capture below runs
            // only after AddMessageAsync has succeeded.
            if (imageInput != null && !string.IsNullOrWhiteSpace(imageInput.SourcePath)) {
                (ChatService.Instance.ImageHistory as ISessionImageAttachmentHistory)?.RegisterImageAttachment(_sessionId, imageInput.SourcePath);
            }
            // The input is cleared only after the bubble is shown. If saving fails later, the text
            // is not restored.
            InputTextBox.Text = string.Empty;
            AppCrashLogHelper.WriteInfo("chat.send.pending_attachments_displayed", "messageAttachments=" + (userMsg.Attachments?.Count ?? 0) + "\r\nvisibleContentLength=" + (userMsg.Content?.Length ?? 0) + "\r\nsendAttachmentCount=" + sendAttachmentCount);
            try {
                await ChatService.Instance.AddMessageAsync(_sessionId, userMsg);
                if (imageInput != null && !string.IsNullOrWhiteSpace(imageInput.SourcePath)) {
                    await SessionImageAttachmentHistoryService.CaptureAfterSuccessfulSaveAsync(ChatService.Instance.ImageHistory, _sessionId, userMsg);
                }
                AppCrashLogHelper.WriteInfo("chat.send.pending_attachments_persisted", "sessionId=" + _sessionId + "\r\nmessageAttachments=" + (userMsg.Attachments?.Count ?? 0));
            }
            catch (Exception ex) {
                await ShowMessageAsync("添加用户消息失败：" + ex.Message);
                ResetSendState();
                return;
            }
            List<ChatMessageItem> contextPayload;
            try {
                contextPayload = await ChatService.Instance.SelectContextForModelAsync(_sessionId, CancellationToken.None);
            }
            catch (Exception ex) {
                await ShowMessageAsync("添加用户消息失败：" + ex.Message);
                ResetSendState();
                return;
            }
            await StartStreamInternalAsync(internetMode, promptWithFile, imageInput?.DataUrl, attachmentFolderName, attachmentFolder, clipboardAttachmentFolder, allowNativeSearch: false, extraUserMessageContexts: supplementalContextMessages, quotedMessage: quotedMessage, workingDirectoryContext: workingDirectoryContext, contextMessagesOverride: contextPayload, attachmentFileId: imageInput?.FileId, imageDimensions: imageInput == null ? null : (imageInput.Width, imageInput.Height));
        }

        /// <summary>
        /// Ordinary sessions are skipped here. For other kinds the history is rebuilt from the
        /// visual tree, so only rows whose first Border carries a string Tag are kept, and the role
        /// is inferred from alignment: right-aligned rows are the user's.
        /// </summary>
        private async Task SaveCurrentMessagesAsync() {
            if (_sessionKind == ChatService.OrdinarySessionKind) {
                return;
            }
            try {
                List<ChatMessage> msgs = new List<ChatMessage>();
                foreach (UIElement el in MessagePanel.Children.ToList<UIElement>()) {
                    if (el is StackPanel sp) {
                        Border border = sp.Children.OfType<Border>().FirstOrDefault<Border>();
                        if (border != null) {
                            string content = border.Tag as string;
                            bool isUser = sp.HorizontalAlignment == HorizontalAlignment.Right;
                            if (!string.IsNullOrEmpty(content)) {
                                msgs.Add(new ChatMessage {
                                    Role = (isUser ? "user" : "assistant"),
                                    Content = content
                                });
                            }
                        }
                    }
                }
                // ReplaceMessagesAsync overwrites the stored list, so any bubble without a Tag is
                // lost. Failures are swallowed.
                await ChatService.Instance.ReplaceMessagesAsync(_sessionId, msgs);
            }
            catch (Exception) {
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
        
        private async Task AddRenderedAiMessageToUI(ChatMessage message) {
            try {
                RefreshEmptyState();
                Border bubbleBorder = new Border();
                bubbleBorder.MaxWidth = 600.0;
                bubbleBorder.MinWidth = 50.0;
                bubbleBorder.Padding = new Thickness(12.0, 8.0, 12.0, 8.0);
                bubbleBorder.CornerRadius = new CornerRadius(0.0);
                bubbleBorder.Background = GetThemeBrush("SystemControlBackgroundBaseLowBrush", Windows.UI.Color.FromArgb(byte.MaxValue, 32, 32, 32));
                StackPanel bubbleContent = new StackPanel();
                EVNOVIO.Services.Windows11VisualStyleService.StyleAssistantMessageBubble(bubbleBorder);
                if (!IsTextSelectionAvailable) {
                    bubbleBorder.Child = CreateCompatibleSelectableTextBox(message, message.Content, null, false);
                    if (IsContextFlyoutAvailable) {
                        bubbleBorder.ContextFlyout = CreateMessageContextMenu(message, true);
                    }
                    StackPanel row = new StackPanel();
                    row.Margin = new Thickness(0.0, 5.0, 0.0, 5.0);
                    row.MaxWidth = 600.0;
                    row.HorizontalAlignment = HorizontalAlignment.Left;
                    row.Children.Add(bubbleBorder);
                    MessagePanel.Children.Add(row);
                    ScrollToBottom();
                }
                else {
                    TextBlock selectableTextBlock = new TextBlock();
                    selectableTextBlock.Text = message.Content;
                    selectableTextBlock.TextWrapping = TextWrapping.Wrap;
                    selectableTextBlock.FontSize = ChatFontSize;
                    selectableTextBlock.Margin = new Thickness(0.0, 2.0, 0.0, 10.0);
                    selectableTextBlock.Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Windows.UI.Colors.White);
                    // At most 2 Markdown images are rendered per message. Whatever the renderer
                    // puts in bubbleContent is cleared just below, leaving only the text block,
                    // which the renderer is expected to have filled.
                    await ChatMarkdownRenderer.RenderToPanelAsync(selectableTextBlock, bubbleContent, message.Content, imageRenderBudget: new ChatMarkdownRenderer.MarkdownImageRenderBudget(2), defaultTableGridLines: ChatTableGridLinesHelper.DefaultForChatBubble);
                    EnableSelectionActions(selectableTextBlock, message, true);
                    bubbleContent.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
                    bubbleContent.Children.Clear();
                    bubbleContent.Children.Add(selectableTextBlock);
                    bubbleBorder.Child = bubbleContent;
                    if (IsContextFlyoutAvailable) {
                        bubbleBorder.ContextFlyout = CreateMessageContextMenu(message, true);
                    }
                    StackPanel row2 = new StackPanel();
                    row2.Margin = new Thickness(0.0, 5.0, 0.0, 5.0);
                    row2.MaxWidth = 600.0;
                    row2.HorizontalAlignment = HorizontalAlignment.Left;
                    row2.Children.Add(bubbleBorder);
                    MessagePanel.Children.Add(row2);
                    ScrollToBottom();
                }
            }
            catch (Exception exception) {
                Debug.WriteLine("ChatPage rendering error: " + exception.ToString());
                AddMessageToUI(message.Content, "assistant");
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
                button2.Click += MessageAttachmentSaveButton_Click;
                ToolTipService.SetToolTip(saveButton, "把附件保存到其他位置");
                stackPanel.Children.Add(saveButton);
                card.Child = stackPanel;
                return card;
            }
            catch {
                return null;
            }
        }
        
        private async void MessageAttachmentSaveButton_Click(object sender, RoutedEventArgs e) {
            if (!(sender is Button { Tag: ChatAttachment attachment })) {
                return;
            }
            try {
                StorageFile source;
                // With no local path, the file is looked up by FileName in the chat service's
                // attachment store. A path, when present, is opened directly.
                if (string.IsNullOrWhiteSpace(attachment.FilePath)) {
                    if (string.IsNullOrWhiteSpace(attachment.FileName)) {
                        await ShowMessageAsync("附件文件不存在。");
                        return;
                    }
                    StorageFile localFile = await ChatService.Instance.GetAttachmentStorageFileAsync(attachment.FileName);
                    if (localFile == null) {
                        await ShowMessageAsync("附件文件不存在。");
                        return;
                    }
                    source = localFile;
                }
                else {
                    source = await StorageFile.GetFileFromPathAsync(attachment.FilePath);
                }
                FileSavePicker picker = new Windows.Storage.Pickers.FileSavePicker();
                string extension = Path.GetExtension(source.Name);
                if (string.IsNullOrWhiteSpace(extension)) {
                    extension = Path.GetExtension(attachment.OriginalName);
                }
                // The file type choice needs an extension that starts with a dot, so ".dat" is
                // used when neither name gives one.
                if (string.IsNullOrWhiteSpace(extension) || !extension.StartsWith(".")) {
                    extension = ".dat";
                }
                picker.SuggestedFileName = (string.IsNullOrWhiteSpace(attachment.OriginalName) ? source.Name : attachment.OriginalName);
                picker.FileTypeChoices.Add("文件", new List<string> { extension });
                StorageFile target = await picker.PickSaveFileAsync();
                if (target == null) {
                    return;
                }
                // Updates are deferred around the copy so that remote or cached targets are
                // committed once, after the copy.
                CachedFileManager.DeferUpdates(target);
                await source.CopyAndReplaceAsync(target);
                await CachedFileManager.CompleteUpdatesAsync(target);
                await ShowMessageAsync("附件已保存：" + target.Name);
            }
            catch (Exception ex) {
                await ShowMessageAsync("保存附件失败：" + ex.Message);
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
