/*
 * Starts a streamed chat reply and handles several chat-page actions: a full command preview
 * dialog, automatic compression of long custom-API conversations, voice input into the message
 * box, and warming per-session decoration caches. Starting a stream resets per-stream state, locks
 * the input box, decides internet mode and whether search images are shown, rebinds the completion
 * handler and then passes the built request messages to ChatService. Compression, speech input and
 * warmup each guard against re-entry, with a bool flag or a set of in-flight session ids that is
 * cleared in a finally block. Compression and warmup both redraw through DisplaySessionMessages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Hosting;
using Windows.UI.Composition;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        private async Task StartMessageStreamAsync(bool? internetMode = null, ChatMessage? quotedMessage = null, string? workingDirectoryContext = null)
        {
            // The search image list is cleared under the same lock that guards stream content, so
            // it starts empty for each new request.
            lock (_streamContentLock)
            {
                _currentSearchImages.Clear();
            }
            // A null internetMode falls back to the current state of the internet search toggle.
            var isUsingInternet = internetMode ?? InternetSearchToggleSwitch.IsOn;
            // Takes the newest message whose role is "user", ignoring case; if there is none or
            // its content is null, the check below runs on an empty string.
            var latestUserContent = _messages.LastOrDefault(message =>
                string.Equals(message?.Role, "user", StringComparison.OrdinalIgnoreCase))?.Content ?? string.Empty;
            // Search images are shown only in internet mode and when the prompt names images, in
            // Chinese or as whole English words: "show photos of cats" matches, "photography tips"
            // does not, because the regex needs a word boundary after "photo" or "photos".
            _showSearchImagesForCurrentRequest = isUsingInternet &&
                (latestUserContent.Contains("图片")
                 || latestUserContent.Contains("照片")
                 || latestUserContent.Contains("图像")
                 || Regex.IsMatch(latestUserContent, @"\b(images?|photos?|pictures?)\b", RegexOptions.IgnoreCase));
            _isStreaming = true;
            // A fresh Guid identifies this stream and is passed as the first argument to
            // SendMessageAsync.
            _activeStreamId = Guid.NewGuid();
            _sessionArtifacts.Clear();
            _sessionSettingChanges.Clear();
            // The send button turns into a stop symbol and stays enabled while the text box is
            // locked.
            SendButton.Content = "■";
            SendButton.IsEnabled = true;
            InputTextBox.IsEnabled = false;
            SetCurrentChatRefreshEnabled(false);

            // The thinking animation starts only when no AI reply container is attached to the
            // visual tree.
            if (_currentAiContainer == null || _currentAiContainer.Parent == null)
                StartThinkingAnimation();

            if (_thinkingStatusText != null)
                _thinkingStatusText.Text = IsImageGenerationModel(_selectedModel) ? "正在提交图片提示词..." : "RAI分析";

            // The pet state call is discarded rather than awaited, so it does not hold up sending;
            // "desktop" is sent when the working directory is enabled.
            if (CommandBridgeService.IsSupported)
            {
                _ = CommandBridgeService.Instance.NotifyPetStateAsync(_workingDirectoryEnabled ? "desktop" : "chat");
                PetChatterService.Instance.SetStreaming(true);
            }
            // ChatService_OnError drops the completion handler of a failed stream; each new stream
            // takes it again, once.
            ChatService.Instance.OnStreamCompleted -= ChatService_OnStreamCompleted;
            // Removing before adding leaves exactly one subscription, since removing a handler
            // that is not attached does nothing.
            ChatService.Instance.OnStreamCompleted += ChatService_OnStreamCompleted;
            // Research options are snapshotted only when the research account equals the file
            // library's current account context; otherwise null is sent.
            await ChatService.Instance.SendMessageAsync(_activeStreamId, _sessionId, BuildRequestMessages(_messages),
                _selectedModel, isUsingInternet, _isTemporaryChat,
                quotedMessage?.Content, quotedMessage?.Role, workingDirectoryContext,
                _researchAccount == FileLibraryService.AccountContext ? _researchOptions?.Snapshot() : null);
        }

        private async void ShowFullCommandPreview_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no stored full detail there is nothing to show, so no dialog opens.
                if (string.IsNullOrWhiteSpace(_toolPermissionFullDetail))
                    return;

                var viewerScroll = new ScrollViewer
                {
                    MaxHeight = 420,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                };
                viewerScroll.Content = new TextBlock
                {
                    Text = _toolPermissionFullDetail,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Colors.White)
                };
                var viewer = new ContentDialog
                {
                    Title = "完整命令预览",
                    Content = viewerScroll,
                    PrimaryButtonText = "关闭",
                    DefaultButton = ContentDialogButton.Primary
                };
                // Any failure while building or showing the dialog is swallowed, so the click
                // never throws.
                await viewer.ShowAsync();
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when the message list was replaced by a compressed one; every guard,
        /// failed result or exception returns false.
        /// </summary>
        private async Task<bool> TryAutoCompressLongContextAsync()
        {
            // Skips the call while a compression is already running, when the setting is off, or
            // when the chat is not a custom-API conversation.
            if (_isCompressingContext || !ServerConfig.GetAutoContextCompressionEnabled() || !IsCustomApiConversation())
                return false;
            if (!ContextCompressionService.ShouldAutoCompress(_messages))
                return false;

            var config = CustomApiConfig.GetByModelId(_selectedModel);
            // A missing or unconfigured API config for the selected model stops compression before
            // the flag is set.
            if (config?.IsConfigured != true)
                return false;

            _isCompressingContext = true;
            try
            {
                var result = await ContextCompressionService.CompressAsync(
                    config, _messages, CancellationToken.None);
                if (!result.Success)
                    return false;

                // The list is replaced before redrawing so the display shows the summarized
                // history.
                _messages = result.Messages;
                DisplaySessionMessages(_messages);
                // The hint gives how many early messages were folded into the summary and notes
                // when the local fallback summary was used.
                ShowRegenerationHint($"上下文较长，已自动归纳 {result.CompressedMessageCount} 条早期消息为摘要{(result.UsedFallback ? "（本地摘要）" : "")}");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // The flag is reset even after an exception, so a later call can compress again.
                _isCompressingContext = false;
            }
        }

        private async void VoiceInputButton_Click(object sender, RoutedEventArgs e)
        {
            // Voice input is ignored on mobile devices and while a send, a stream or another
            // recognition is in progress.
            if (IsMobileDevice || _isSending || _isStreaming || _isRecognizingSpeech)
                return;

            // The flag and the disabled button block a second recognition session until the
            // finally block restores both.
            _isRecognizingSpeech = true;
            VoiceInputButton.IsEnabled = false;
            try
            {
                using var recognizer = new Windows.Media.SpeechRecognition.SpeechRecognizer();
                var compilation = await recognizer.CompileConstraintsAsync();
                if (compilation.Status != Windows.Media.SpeechRecognition.SpeechRecognitionResultStatus.Success)
                {
                    await ShowSpeechInputErrorAsync("Windows 语音识别当前不可用。请确认已启用在线语音识别，并安装了当前语言的语音功能。");
                    return;
                }

                recognizer.UIOptions.AudiblePrompt = "请说出要输入的消息";
                recognizer.UIOptions.ExampleText = "例如：帮我总结这段内容";
                var result = await recognizer.RecognizeWithUIAsync();
                // A cancelled or empty recognition leaves the text box unchanged.
                if (result.Status != Windows.Media.SpeechRecognition.SpeechRecognitionResultStatus.Success ||
                    string.IsNullOrWhiteSpace(result.Text)) return;

                var recognizedText = result.Text.Trim();
                // Recognized text is appended after one space: existing "hello  " plus "world"
                // gives "hello world".
                InputTextBox.Text = string.IsNullOrWhiteSpace(InputTextBox.Text)
                    ? recognizedText
                    : InputTextBox.Text.TrimEnd() + " " + recognizedText;
                InputTextBox.Focus(FocusState.Programmatic);
                // Puts the caret at the end of the text so typing continues after the inserted
                // words.
                InputTextBox.Select(InputTextBox.Text.Length, 0);
            }
            catch (UnauthorizedAccessException)
            {
                await ShowSpeechInputErrorAsync("麦克风权限未授予。请在 Windows 设置中允许 LORDAVIO LORLEVEL 使用麦克风。");
            }
            catch
            {
                await ShowSpeechInputErrorAsync("无法启动语音输入。请检查麦克风、网络连接和 Windows 在线语音识别设置。");
            }
            finally
            {
                _isRecognizingSpeech = false;
                VoiceInputButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Fills the in-memory decoration caches for a session and redraws it when it is
        /// the current one. This never writes files and does not mutate any message.
        /// </summary>
        private async Task WarmupSessionDecorationsAsync(string sessionId)
        {
            // HashSet.Add returns false when this session is already warming up, so overlapping
            // calls for one session return at once.
            if (!_decorationWarmupInFlight.Add(sessionId)) return;
            try
            {
                var artifacts = await LoadSessionArtifactPayloadsAsync(sessionId);
                var settingChanges = await LoadPersistedSettingChangesAsync(sessionId);
                // Setting changes are grouped by their Content, with null stored under the empty
                // string; entries without a name are skipped.
                var grouped = new Dictionary<string, List<SettingChange>>(StringComparer.Ordinal);
                foreach (var change in settingChanges)
                {
                    if (string.IsNullOrWhiteSpace(change.Name)) continue;
                    if (!grouped.ContainsKey(change.Content ?? string.Empty))
                        grouped[change.Content ?? string.Empty] = new List<SettingChange>();
                    grouped[change.Content ?? string.Empty].Add(new SettingChange
                    {
                        Name = change.Name,
                        OldValue = change.Old ?? string.Empty
                    });
                }
                _artifactDecorationCache[sessionId] = artifacts;
                _settingChangeDecorationCache[sessionId] = grouped;

                // The page is redrawn only when there is something to decorate, the page is still
                // shown and the session is the current one.
                if (HasAnyDecoration(artifacts, grouped) &&
                    !_isNavigatedAway &&
                    string.Equals(sessionId, _sessionId, StringComparison.Ordinal))
                {
                    DisplaySessionMessages(_messages);
                }
            }
            catch
            {
                // Decoration warmup is opportunistic and must never affect chat state.
            }
            finally { _decorationWarmupInFlight.Remove(sessionId); }
        }
    }

    /// <summary>
    /// Input passed when opening the explanation viewer page.
    /// </summary>
    public sealed class ExplanationPageRequest
    {
        public SessionInfo? Session { get; set; }
        public string? SelectedText { get; set; }
        public string? Context { get; set; }
        /// <summary>
        /// True when SelectedText has any non-whitespace character.
        /// </summary>
        public bool IsSelection => !string.IsNullOrWhiteSpace(SelectedText);
    }
}
