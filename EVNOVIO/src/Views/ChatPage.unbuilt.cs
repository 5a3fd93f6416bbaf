// Kept out of the build (EVNOVIO.csproj): members of ChatPage.cs moved here unchanged but for mended faults, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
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
        private async Task ClearPendingAttachmentAsync() {
            _pendingFile = null;
            await DetachCurrentFilesAsync();
            // The staging folder field takes whatever the clear call returns, which can be a new
            // folder or null.
            _sharedFileStagingFolder = await ClearSharedFileStagingFolderAsync();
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

        private async Task StartMessageStreamAsync(bool? internetMode = null, ChatMessage quotedMessage = null, string workingDirectoryContext = null) {
            // A second send while a stream is running is ignored. The flag is set here, before
            // the first await that can yield.
            if (_isStreaming) {
                return;
            }
            _isStreaming = true;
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
                    // At most 2 Markdown images are rendered per message. The images and tables
                    // the renderer puts in bubbleContent stay; the text block, which the renderer
                    // is expected to have filled, goes first unless it already has a parent.
                    await ChatMarkdownRenderer.RenderToPanelAsync(selectableTextBlock, bubbleContent, message.Content, imageRenderBudget: new ChatMarkdownRenderer.MarkdownImageRenderBudget(2), defaultTableGridLines: ChatTableGridLinesHelper.DefaultForChatBubble);
                    EnableSelectionActions(selectableTextBlock, message, true);
                    bubbleContent.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
                    if (selectableTextBlock.Parent == null) bubbleContent.Children.Insert(0, selectableTextBlock);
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
    }
}
