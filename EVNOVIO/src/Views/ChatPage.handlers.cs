/*
 * Implements several chat page actions: copying an attached file to a location the user picks,
 * asking for an explanation of selected text, choosing a file or image to attach, and applying a
 * local working directory. Each handler checks its sender and page state first and returns early
 * when they don't fit. The handlers share page state: _isNavigatedAway stops UI from appearing
 * after the page is left, _isSending and _isStreaming block attaching, and _sessionId decides
 * where explanation requests and working directory settings are tied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using EVNOVIO.Helpers;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Windows.Storage.Pickers;
using Windows.Data.Pdf;
using Windows.Storage.Streams;
using Windows.UI.StartScreen;
using Windows.ApplicationModel.Core;
using System.Runtime.InteropServices;


#nullable enable

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page, IComponentConnector, IComponentConnector2
    {
        /// <summary>
        /// Copies the StorageFile kept in the button's Tag to a user-chosen path. The button stays
        /// disabled for the whole operation and is re-enabled in the finally block, whether the
        /// user cancels, the copy succeeds or an error dialog was shown.
        /// </summary>
        private async void SaveAsFile_ClickAsync(object sender, RoutedEventArgs e)
        {
            // If the sender is not a Button or its Tag is not a StorageFile, the handler exits
            // before touching the button.
            if (!(sender is Button btn) || !(btn.Tag is StorageFile file))
                return;
            // operationName is built into the error dialog text, so it must be set before any step
            // that can throw.
            string operationName = "写入文件数据";
            try
            {
                try
                {
                    btn.IsEnabled = false;
                    string ext = GetFileSaveExtension(file.Name);
                    string baseName = GetFileBaseName(file.Name);
                    FileSavePicker savePicker = new FileSavePicker();
                    savePicker.SuggestedStartLocation = PickerLocationId.Downloads;
                    savePicker.SuggestedFileName = baseName;
                    // The picker offers a single file type choice, using the extension
                    // GetFileSaveExtension derives from the source file name.
                    savePicker.FileTypeChoices.Add("文件", new List<string> { ext });
                    StorageFile saveFile = await savePicker.PickSaveFileAsync();
                    // PickSaveFileAsync returns null when the user cancels, and then nothing is
                    // written.
                    if (saveFile != null)
                    {
                        operationName = "写入文件数据";
                        using Stream srcStream = await file.OpenStreamForReadAsync();
                        using Stream dstStream = await saveFile.OpenStreamForWriteAsync();
                        // Truncates the target before copying. Without it, writing a 10-byte file
                        // over an existing 100-byte file would leave 90 old bytes at the end.
                        dstStream.SetLength(0);
                        await srcStream.CopyToAsync(dstStream);
                        await dstStream.FlushAsync();
                    }
                }
                catch (Exception ex)
                {
                    // The failure dialog is shown only while the page is still the active one.
                    if (!this._isNavigatedAway)
                    {
                        ContentDialog dlg = new ContentDialog();
                        dlg.Title = "另存为失败";
                        dlg.Content = operationName + "时发生错误: " + ex.Message;
                        dlg.CloseButtonText = "确定";
                        await dlg.ShowAsync();
                    }
                }
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }
        /// <summary>
        /// Gets an explanation of the selected text. In compatibility mode the request is passed to
        /// MainPage. Otherwise a dialog shows a placeholder, and the placeholder is replaced in
        /// place by the result.
        /// </summary>
        private async void ExplainSelection_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuFlyoutItem item || item.Tag is not SelectionActionContext actionContext)
                return;
            string selectedText = GetSelectedText(actionContext);
            if (string.IsNullOrEmpty(selectedText))
                return;

            // The compatibility path needs a non-blank _sessionId and a MainPage hosted in the
            // window's Frame. If either is missing, the click does nothing.
            if (ChatPage.Uses14393Compatibility)
            {
                if (Window.Current?.Content is Frame frame &&
                    frame.Content is MainPage mainPage &&
                    !string.IsNullOrWhiteSpace(_sessionId))
                {
                    mainPage.ShowExplanationPage(new ExplanationPageRequest
                    {
                        Session = new SessionInfo
                        {
                            Id = _sessionId,
                            SessionKind = _sessionKind
                        },
                        SelectedText = selectedText,
                        Context = GetSelectionContext(actionContext, selectedText)
                    });
                }
                return;
            }
            try
            {
                // Set by the Closed event, so a response that arrives after the user cancels is
                // not written into a dismissed dialog.
                bool dialogClosed = false;
                StackPanel panel = new StackPanel();
                TextBlock textBlock = new TextBlock();
                textBlock.Text = "正在询问...";
                textBlock.FontSize = this.ChatFontSize;
                textBlock.Foreground = GetThemeBrush("SystemControlForegroundBaseMediumBrush", Colors.Gray);
                textBlock.Margin = new Thickness(0, 0, 0, 12);
                panel.Children.Add(textBlock);
                ContentDialog dialog = new ContentDialog();
                dialog.Title = "询问选区";
                ScrollViewer content = new ScrollViewer();
                content.Content = panel;
                content.MaxHeight = 480.0;
                content.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                dialog.Content = content;
                dialog.CloseButtonText = "取消";
                dialog.Closed += (_, _) => dialogClosed = true;
                // The dialog is started but not awaited, so the request runs while the placeholder
                // is visible. The same operation is awaited at the end.
                IAsyncOperation<ContentDialogResult> asyncOperation = dialog.ShowAsync();
                // ConfigureAwait(true) resumes on the UI thread, which the following changes to
                // panel children require.
                SelectionExplanationResult results = await EVNOVIO.Services.ChatService.Instance.GetSelectionExplanationAsync(selectedText, GetSelectionContext(actionContext, selectedText), this._sessionId, null).ConfigureAwait(true);
                if (this._isNavigatedAway || dialogClosed)
                    return;
                panel.Children.Clear();
                StackPanel stackPanel;
                if (results.Success)
                {
                    try
                    {
                        // If Markdown rendering throws, the catch shows the same content as
                        // wrapped plain text instead, normalized with the second argument set to
                        // false.
                        stackPanel = EVNOVIO.Helpers.MarkdownHelper.RenderMarkdown(NormalizeAiOrdinalEmojis(results.Content, true), this.ChatFontSize, false);
                        stackPanel.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
                        panel.Children.Add(stackPanel);
                    }
                    catch
                    {
                        TextBlock fallbackText = new TextBlock();
                        fallbackText.Text = NormalizeAiOrdinalEmojis(results.Content, false);
                        fallbackText.TextWrapping = TextWrapping.Wrap;
                        fallbackText.FontSize = this.ChatFontSize;
                        fallbackText.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
                        panel.Children.Add(fallbackText);
                    }
                    dialog.CloseButtonText = "关闭";
                }
                else
                {
                    // On failure, results.Message is shown in place of the placeholder.
                    TextBlock errorText = new TextBlock();
                    errorText.Text = results.Message;
                    errorText.TextWrapping = TextWrapping.Wrap;
                    errorText.FontSize = this.ChatFontSize;
                    errorText.Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Colors.White);
                    errorText.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
                    panel.Children.Add(errorText);
                    dialog.CloseButtonText = "关闭";
                }
                // Keeps the handler alive until the user closes the dialog. Any exception in this
                // path is swallowed.
                await asyncOperation;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Ignored while a message is being sent or streamed. A Tag of "image" limits the picker to
        /// five image extensions, and any other Tag allows every file type.
        /// </summary>
        private async void ChooseAttachment_Click(object sender, RoutedEventArgs e)
        {
            if (this._isSending || this._isStreaming || !(sender is FrameworkElement frameworkElement))
                return;
            string tag = frameworkElement.Tag?.ToString();
            try
            {
                // Hiding the flyout is best effort, and a failure there does not stop the picker
                // from opening.
                this.AttachButton.Flyout.Hide();
            }
            catch
            {
            }
            try
            {
                FileOpenPicker picker = new FileOpenPicker();
                if (tag == "image")
                {
                    picker.FileTypeFilter.Add(".png");
                    picker.FileTypeFilter.Add(".jpg");
                    picker.FileTypeFilter.Add(".jpeg");
                    picker.FileTypeFilter.Add(".gif");
                    picker.FileTypeFilter.Add(".webp");
                }
                else
                {
                    picker.FileTypeFilter.Add("*");
                }
                StorageFile file = await picker.PickSingleFileAsync();
                if (file != null)
                {
                    // Only one attachment can be pending, so the previous one is cleared before
                    // being replaced. If the picker is cancelled, the existing attachment is kept.
                    await this.ClearPendingAttachmentAsync();
                    string attachmentType = ((tag == "image") ? "image" : "file");
                    // The metadata and the StorageFile are stored as a pair, and the preview is
                    // then built from the same file.
                    this._pendingAttachment = new ChatAttachment
                    {
                        Type = attachmentType,
                        FileName = file.Name,
                        OriginalName = file.Name,
                        MimeType = file.ContentType,
                        Size = (long)(await file.GetBasicPropertiesAsync()).Size
                    };
                    this._pendingFile = file;
                    await this.ShowAttachmentPreviewAsync(file, attachmentType);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Makes the folder the active working directory and turns on the local computer mode and
        /// its preview UI.
        /// </summary>
        private async Task ApplyWorkingDirectoryAsync(StorageFolder folder)
        {
            this._workingDirectoryFolder = folder;
            this._workingDirectoryEnabled = true;
            // Cleared first, so a token from an earlier folder does not survive when a session
            // already exists.
            this._pendingWorkingDirectoryToken = null;
            // Enabling a working directory switches thinking mode off, both in the saved
            // configuration and in the toggle.
            if (ServerConfig.GetThinkingModeEnabled())
            {
                ServerConfig.SetThinkingModeEnabled(false);
                this.SetThinkingModeToggle(false);
            }
            // With a session, the folder is saved under its id, and the session's local context
            // update is started without being awaited. Without one, the folder is saved under an
            // empty id and the returned token is kept as pending.
            if (!string.IsNullOrEmpty(this._sessionId))
            {
                LocalComputerService.Instance.SaveWorkingDirectory(this._sessionId, folder, null);
                _ = ChatService.Instance.UpdateSessionLocalContextAsync(this._sessionId, true, folder.Path);
            }
            else
            {
                this._pendingWorkingDirectoryToken = LocalComputerService.Instance.SaveWorkingDirectory(string.Empty, folder, null);
            }
            this.SetLocalComputerToggle(true);
            // Shows the folder's name when its Path is empty.
            this.WorkingDirectoryPathText.Text = string.IsNullOrEmpty(folder.Path) ? folder.Name : folder.Path;
            this.WorkingDirectoryPreview.Visibility = Visibility.Visible;
        }
    }
}
