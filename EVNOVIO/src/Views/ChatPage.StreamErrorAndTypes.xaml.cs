/*
 * Handles an error reported for a streaming chat reply, and declares the lookup data and small
 * holder types that the rest of the page uses. The error handler drops errors from any stream
 * except the active one, then checks again on the UI thread. It marks the research progress as
 * failed and stores it on the last user message, removes the half-built reply and clears every
 * per-stream reference and flag. If the page has been left, it only unsubscribes. Otherwise it
 * turns input back on and shows the error as an assistant reply.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net.Http;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Graphics.Imaging;
using Windows.UI.Xaml.Media.Imaging;
using EVNOVIO.Services;
using System.Linq;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Windows.UI;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using Windows.Media.Ocr;
using Windows.Globalization;
using Windows.Graphics;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.Streams;

namespace EVNOVIO.Views
{
    /// <summary>
    /// 聊天页面 - 核心聊天交互界面
    /// </summary>
    public sealed partial class ChatPage : Page
    {
        /// <summary>
        /// The stream id ties the error to one request, and the error text is shown after a bold
        /// label.
        /// </summary>
        private void ChatService_OnError(Guid streamId, string error)
        {
            // This early check avoids queuing UI work for a stream that has already ended or been
            // replaced.
            if (!_isStreaming || streamId != _activeStreamId) return;

            _ = Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
            {
                // Checked again because the stream may have finished or changed between queuing
                // this work and running it.
                if (!_isStreaming || streamId != _activeStreamId)
                {
                    return;
                }

                _isStreamRenderPending = false;
                EVNOVIO.Services.ResearchProgressRecord? errorProgress = null;
                // Finish(false) marks the progress as failed, and the snapshot is taken under the
                // same lock that guards the streamed text. A null snapshot skips both the save and
                // the progress render.
                lock (_streamContentLock)
                {
                    _researchProgress.Finish(false);
                    errorProgress = _researchProgress.Capture();
                }
                if (errorProgress != null)
                {
                    // The progress goes on the newest user message. If there is none, the messages
                    // are still saved without it.
                    var lastUserMessage = _messages.LastOrDefault(m => m?.Role == "user");
                    if (lastUserMessage != null)
                    {
                        lastUserMessage.ResearchProgress = errorProgress;
                    }
                    _ = SaveCurrentMessagesAsync();
                    RenderResearchProgress();
                }

                // The container is removed only while it is still in the visual tree.
                if (_currentAiContainer != null && _currentAiContainer.Parent != null)
                {
                    MessagePanel.Children.Remove(_currentAiContainer);
                }

                lock (_streamContentLock)
                {
                    _currentAiContent.Clear();
                    _currentAiReasoning.Clear();
                }
                _currentAiContainer = null;
                _currentStreamTextBlock = null;
                _currentStreamContent = null;
                _currentReasoningToggle = null;
                _currentReasoningTextBlock = null;
                _currentReasoningArrow = null;
                _thinkingRing = null;
                _thinkingStatusText = null;
                _thinkingStatusToggle = null;
                _imageGenerationStatusBubble = null;
                _imageGenerationRing = null;
                _imageGenerationStatusText = null;
                // Reset to zero so the next stream renders its content from the start.
                _lastRenderedContentLength = 0;
                _isStreaming = false;
                // With _isStreaming false and the id set to Guid.Empty, any late event for the old
                // stream fails both guards above.
                _activeStreamId = Guid.Empty;
                // Unsubscribed so that a completion for this failed stream does not run the normal
                // finish path as well.
                ChatService.Instance.OnStreamCompleted -= ChatService_OnStreamCompleted;
                ClearStreamState(false);

                // State is reset even after navigation away, but the controls on the page are left
                // alone because the page is no longer shown; the handlers it kept for this stream
                // are let go.
                if (_isNavigatedAway)
                {
                    ChatService.Instance.OnEventReceived -= ChatService_OnEventReceived;
                    ChatService.Instance.OnError -= ChatService_OnError;
                    return;
                }

                // Any tool permission request still waiting is settled as Ignored so it does not
                // stay pending.
                CompleteToolPermission(ToolPermissionDecision.Ignored);
                SendButton.Content = "➤";
                InputTextBox.IsEnabled = true;
                SetCurrentChatRefreshEnabled(true);
                // The error is shown as an ordinary assistant reply, with the label in Markdown
                // bold. The render is not awaited.
                _ = RenderAssistantReplyAsync(new ChatMessage
                {
                    Role = "assistant",
                    Content = $"**错误:** {error}"
                });
            });
        }
        private static readonly Regex MarkdownImageRegex = new(
            @"!\[([^\]]*)\]\(((?:[^\s()]|\([^()]*\))+)(?:\s+""[^""]*"")?\)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Keys include the leading dot and are compared case-insensitively, so ".PDF" finds
        /// "pdf.png". Many extensions share one icon file.
        /// </summary>
        private static readonly Dictionary<string, string> FileIconMap = new(StringComparer.OrdinalIgnoreCase)
        {
            // Word & 模板
            [".docx"] = "docx.png", [".doc"] = "word.png",
            [".dotx"] = "dotx.png",
            // Excel & 表格
            [".xlsx"] = "xlsx.png", [".xls"] = "xlsx.png",
            [".ods"] = "ods.png",
            // PowerPoint
            [".pptx"] = "pptx.png", [".ppt"] = "ppt.png",
            [".potx"] = "potx.png",
            // PDF
            [".pdf"] = "pdf.png",
            // 文本类
            [".txt"] = "txt.png", [".md"] = "txt.png", [".log"] = "txt.png",
            [".json"] = "txt.png", [".xml"] = "txt.png", [".csv"] = "txt.png",
            [".ini"] = "txt.png", [".yaml"] = "txt.png", [".yml"] = "txt.png",
            [".html"] = "html.png", [".htm"] = "html.png",
            // 压缩包
            [".zip"] = "zip.png", [".7z"] = "zip.png",
            [".rar"] = "RAR.png",
            // 可执行文件
            [".exe"] = "exe.png", [".msi"] = "exe.png", [".bat"] = "exe.png", [".cmd"] = "exe.png",
            // 图片
            [".png"] = "png.png", [".jpg"] = "png.png", [".jpeg"] = "png.png",
            [".gif"] = "png.png", [".bmp"] = "png.png", [".webp"] = "png.png", [".ico"] = "png.png",
            // 音频
            [".mp3"] = "music.png", [".wav"] = "music.png", [".flac"] = "music.png",
            [".m4a"] = "music.png", [".aac"] = "music.png", [".ogg"] = "music.png",
            // 视频
            [".mp4"] = "video.png", [".avi"] = "video.png", [".mkv"] = "video.png",
            [".mov"] = "video.png", [".wmv"] = "video.png", [".flv"] = "video.png",
            // 字体
            [".otf"] = "font.png", [".ttf"] = "font.png", [".woff"] = "font.png", [".woff2"] = "font.png",
            // 其他
            [".rtf"] = "rtf.png", [".odt"] = "odt.png", [".odp"] = "odp.png"
        };

        /// <summary>
        /// Holds the URL and controls for one generated image preview. The controls are nullable
        /// until they are created and assigned.
        /// </summary>
        private sealed class GeneratedImagePreviewContext
        {
            public string ImageUrl { get; set; }
            public bool IsExternalImage { get; set; }
            public Image? Image { get; set; }
            public StackPanel? LoadingPanel { get; set; }
            public ProgressRing? LoadingRing { get; set; }
            public TextBlock? LoadingText { get; set; }
            public Button? PreviewButton { get; set; }
        }

        /// <summary>
        /// Records which message an action belongs to and whether it came from the assistant.
        /// </summary>
        private sealed class MessageActionContext
        {
            public ChatMessage? Message { get; set; }
            public bool IsAssistant { get; set; }
        }

        /// <summary>
        /// Like the message action context, but also holds the TextBlock or TextBox the selection
        /// came from. Either may be null.
        /// </summary>
        private sealed class SelectionActionContext
        {
            public ChatMessage? Message { get; set; }
            public bool IsAssistant { get; set; }
            public TextBlock? TextBlock { get; set; }
            public TextBox? TextBox { get; set; }
        }

        /// <summary>
        /// Pairs a setting name with the value it had before the change.
        /// </summary>
        private sealed class SettingChange
        {
            public string? Name;
            public string? OldValue;
        }

        /// <summary>
        /// The JSON keys are fixed as "name", "old" and "content", so renaming the properties keeps
        /// the JSON shape, while editing the attribute strings changes it.
        /// </summary>
        private sealed class PersistedSettingChange
        {
            [Newtonsoft.Json.JsonProperty("name")] public string? Name { get; set; }
            [Newtonsoft.Json.JsonProperty("old")] public string? Old { get; set; }
            [Newtonsoft.Json.JsonProperty("content")] public string? Content { get; set; }
        }

        /// <summary>
        /// Maps a JSON object with a "files" list and a "content" string. Either may be missing and
        /// come back null.
        /// </summary>
        private sealed class ArtifactBatch
        {
            [Newtonsoft.Json.JsonProperty("files")] public List<string>? Files { get; set; }
            [Newtonsoft.Json.JsonProperty("content")] public string? Content { get; set; }
        }

    }
}
