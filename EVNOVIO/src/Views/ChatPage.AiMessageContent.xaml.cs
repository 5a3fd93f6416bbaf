using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EVNOVIO.Services;
using EVNOVIO.Controls;
using EVNOVIO.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Storage.Pickers;
using System.IO;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        private TextBox CreateCompatibleSelectableTextBox(ChatMessage message, string text, Brush foreground, bool isAssistant)
        {
            var box = new TextBox
            {
                Text = text ?? string.Empty,
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                FontSize = ChatFontSize,
                Foreground = foreground,
                Background = new SolidColorBrush(Windows.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0)
            };
            var messageMenu = CreateMessageContextMenu(message, isAssistant);
            // Both menus are built once and swapped on selection changes, so a right-click offers
            // selection actions only while text is selected.
            var selectionMenu = CreateSelectionContextMenu(message, isAssistant, null, box);
            if (IsContextFlyoutAvailable)
            {
                box.ContextFlyout = messageMenu;
            }
            box.SelectionChanged += (_, _) =>
            {
                if (IsContextFlyoutAvailable)
                {
                    box.ContextFlyout = string.IsNullOrWhiteSpace(box.SelectedText)
                        ? messageMenu
                        : selectionMenu;
                }
            };
            return box;
        }

        private FrameworkElement CreateNativeQuestionCard(JObject ask)
        {
            var panel = new StackPanel();
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            // A block without a "questions" array is treated as one question object.
            var questions = ask["questions"] as JArray ?? new JArray(ask.DeepClone());
            var answers = new List<Func<string>>();
            // Session and account are captured at build time so that a card left on screen cannot
            // submit into another session or account.
            var ownerSession = _sessionId;
            var ownerAccount = FileLibraryService.AccountContext;
            foreach (var question in questions.OfType<JObject>())
            {
                var title = question.Value<string>("question") ?? question.Value<string>("title") ?? "请选择";
                panel.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, FontSize = ChatFontSize, FontWeight = Windows.UI.Text.FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 6) });
                var options = new List<RadioButton>();
                // A unique group name keeps each question's radio buttons independent of other
                // questions and other cards.
                var group = Guid.NewGuid().ToString("N");
                foreach (var token in (question["options"] as JArray ?? new JArray()))
                {
                    var label = token.Type == JTokenType.String ? token.Value<string>() : (token as JObject)?.Value<string>("label");
                    if (string.IsNullOrWhiteSpace(label)) continue;
                    var option = new RadioButton { GroupName = group, Tag = label, Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
                    options.Add(option);
                    panel.Children.Add(option);
                }
                var input = new TextBox { PlaceholderText = question.Value<string>("placeholder") ?? "也可以输入自己的回答", AcceptsReturn = false, Margin = new Thickness(0, 8, 0, 12) };
                AutomationProperties.SetName(input, title + "：自定义回答");
                foreach (var option in options)
                {
                    // Choosing an option clears the custom text, and typing text unchecks the
                    // options, so each question holds at most one answer source.
                    option.Checked += (_, _) => { input.Text = ""; status.Text = "已选择，完成全部问题后点击发送回答。"; };
                }
                input.TextChanged += (_, _) => { if (!string.IsNullOrWhiteSpace(input.Text)) foreach (var option in options) option.IsChecked = false; };
                panel.Children.Add(input);
                answers.Add(() =>
                {
                    var selected = options.FirstOrDefault(option => option.IsChecked == true)?.Tag as string;
                    string value;
                    // Typed text takes precedence over a checked option; a question with neither
                    // returns null, which blocks submission.
                    if (!string.IsNullOrWhiteSpace(input.Text)) value = input.Text.Trim();
                    else value = selected;
                    return string.IsNullOrWhiteSpace(value) ? null : $"{title}：{value}";
                });
            }
            // A card with no usable questions keeps its button disabled.
            var submit = new Button { Content = "发送回答", Margin = new Thickness(0, 8, 0, 0), IsEnabled = answers.Count > 0 };
            submit.Click += (_, _) =>
            {
                // The owner check comes before anything else, so answers are never sent after a
                // session or account switch or after leaving the page.
                if (_isNavigatedAway || ownerSession != _sessionId || ownerAccount != FileLibraryService.AccountContext)
                {
                    status.Text = "会话或账号已改变，请在原会话中回答。";
                    return;
                }
                if (_isStreaming || _isSending) { status.Text = "选择已保留；请等待当前生成结束后发送。"; return; }
                var values = answers.Select(read => read()).ToArray();
                if (values.Any(string.IsNullOrWhiteSpace)) { status.Text = "请先完成每一个问题，也可以填写自己的回答。"; return; }
                // The answers are sent through the main input box, so an existing draft stops
                // submission rather than being overwritten.
                if (!string.IsNullOrWhiteSpace(InputTextBox.Text)) { status.Text = "输入框中有未发送的草稿，请先处理草稿；不会覆盖你的文字。"; return; }
                InputTextBox.Text = string.Join("\n", values);
                SendMessageAsync();
            };
            panel.Children.Add(submit);
            panel.Children.Add(status);
            var card = new Border
            {
                Child = panel,
                Padding = new Thickness(16),
                Margin = new Thickness(0, 8, 0, 8),
                CornerRadius = new CornerRadius(12),
                Background = GetThemeBrush("SystemControlBackgroundBaseLowBrush", Windows.UI.Colors.Transparent)
            };
            card.ChildTransitions = new TransitionCollection { new EntranceThemeTransition() };
            return card;
        }

        private FrameworkElement RenderAiMessageContent(string content, bool normalizeCompactMarkdown = false, bool loadSearchImages = true)
        {
            // Each fenced lorlevel_ask_user block becomes a question card; the text around the blocks
            // is rendered recursively, and that text holds no more such blocks, so the recursion
            // ends after one level.
            var askMatches = Regex.Matches(content ?? "", @"```lorlevel_ask_user\s*([\s\S]*?)```", RegexOptions.IgnoreCase);
            if (askMatches.Count > 0)
            {
                var askPanel = new StackPanel();
                int askIndex = 0;
                foreach (Match askMatch in askMatches)
                {
                    if (askMatch.Index > askIndex)
                        askPanel.Children.Add(RenderAiMessageContent(content.Substring(askIndex, askMatch.Index - askIndex), normalizeCompactMarkdown, loadSearchImages));
                    // While a reply is still streaming the block can be partial JSON, so a parse
                    // failure shows a placeholder instead of throwing.
                    try { askPanel.Children.Add(CreateNativeQuestionCard(JObject.Parse(askMatch.Groups[1].Value))); }
                    catch { askPanel.Children.Add(new TextBlock { Text = "问题格式未完成，请等待生成结束后重试。", TextWrapping = TextWrapping.Wrap }); }
                    askIndex = askMatch.Index + askMatch.Length;
                }
                if (askIndex < content.Length) askPanel.Children.Add(RenderAiMessageContent(content.Substring(askIndex), normalizeCompactMarkdown, loadSearchImages));
                return askPanel;
            }
            // Ordinals are rewritten before image matching so that match indexes and code spans
            // are computed on the same final string.
            content = NormalizeAiOrdinalEmojis(content);
            var codeSpans = MarkdownHelper.FindCodeSpans(content ?? string.Empty);
            var matches = MarkdownImageRegex.Matches(content ?? string.Empty);
            if (matches.Count == 0)
                return MarkdownHelper.RenderMarkdown(content, ChatFontSize, normalizeCompactMarkdown);

            var panel = new StackPanel();
            int lastEnd = 0;
            foreach (Match m in matches)
            {
                // Image syntax inside code is skipped without moving lastEnd, so that text stays
                // in the next "before" segment as plain Markdown.
                if (MarkdownHelper.IsInsideCodeSpan(codeSpans, m.Index)) continue;
                var before = content.Substring(lastEnd, m.Index - lastEnd).Trim();
                if (!string.IsNullOrEmpty(before))
                {
                    var textContent = MarkdownHelper.RenderMarkdown(before, ChatFontSize, normalizeCompactMarkdown);
                    textContent.Margin = new Thickness(0, 0, 0, 8);
                    panel.Children.Add(textContent);
                }
                var label = m.Groups[1].Value;
                var url = m.Groups[2].Value;
                // Labels starting "file:" become download rows; the rest of the label after the
                // prefix is the file name.
                if (label.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    var fileControl = CreateGeneratedFileControl(url, label.Substring(5).Trim());
                    if (fileControl != null)
                        panel.Children.Add(fileControl);
                    else
                        panel.Children.Add(MarkdownHelper.RenderMarkdown(m.Value, ChatFontSize, normalizeCompactMarkdown));
                }
                else
                {
                    var imageControl = CreateGeneratedImageControl(url, label, loadSearchImages);
                    if (imageControl != null)
                        panel.Children.Add(imageControl);
                    else
                        panel.Children.Add(MarkdownHelper.RenderMarkdown(m.Value, ChatFontSize, normalizeCompactMarkdown));
                }
                lastEnd = m.Index + m.Length;
            }
            var remaining = content.Substring(lastEnd).Trim();
            if (!string.IsNullOrEmpty(remaining))
                panel.Children.Add(MarkdownHelper.RenderMarkdown(remaining, ChatFontSize, normalizeCompactMarkdown));
            return panel;
        }
        /// <summary>Converts model-written circled/keycap ordinals to Markdown bold.</summary>
        internal static string NormalizeAiOrdinalEmojis(string content, bool useMarkdownBold = true)
        {
            if (string.IsNullOrEmpty(content)) return content;
            // Any exception returns the input unchanged, so rendering never fails because of this
            // rewrite.
            try
            {
                var output = new StringBuilder(content.Length);
                int index = 0;
                bool atLineStart = true;
                for (; index < content.Length;)
                {
                    // Fenced blocks are copied verbatim so ordinals inside code stay untouched; a
                    // fence only counts at the start of a line.
                    if (atLineStart && MarkdownHelper.TryGetMarkdownFence(content, index, out char fenceChar, out int fenceLength))
                    {
                        int fenceEnd = MarkdownHelper.FindMarkdownFenceEnd(content, index, fenceChar, fenceLength);
                        output.Append(content, index, fenceEnd - index);
                        index = fenceEnd;
                        // After a skipped block, line-start state is recomputed from the last
                        // copied char, so a fence that follows directly on the next line is still
                        // seen.
                        atLineStart = index == 0 || content[index - 1] == '\n';
                        continue;
                    }
                    // An inline code span closes on the next run of the same number of backticks;
                    // e.g. ``a`b`` with two ticks skips the single tick inside.
                    if (content[index] == '`')
                    {
                        int ticks = 1;
                        while (index + ticks < content.Length && content[index + ticks] == '`') ticks++;
                        int close = content.IndexOf(new string('`', ticks), index + ticks, StringComparison.Ordinal);
                        // With no closing run, the rest of the text is copied unchanged, so an
                        // unterminated span protects everything after it.
                        if (close < 0) { output.Append(content, index, content.Length - index); break; }
                        int end = close + ticks;
                        output.Append(content, index, end - index);
                        index = end;
                        atLineStart = index == 0 || content[index - 1] == '\n';
                        continue;
                    }
                    if (TryGetOrdinalEmoji(content, index, out int consumed, out int ordinal))
                    {
                        if (useMarkdownBold) output.Append("**");
                        output.Append(ordinal);
                        if (useMarkdownBold) output.Append("**");
                        index += consumed;
                        atLineStart = false;
                    }
                    else
                    {
                        char ch = content[index++];
                        output.Append(ch);
                        atLineStart = ch == '\n';
                    }
                }
                return output.ToString();
            }
            catch { return content; }
        }

        private static bool TryGetOrdinalEmoji(string content, int index, out int consumed, out int ordinal)
        {
            // consumed starts at 1 so a caller that ignores the false result still advances by one
            // char.
            consumed = 1; ordinal = 0;
            // A surrogate pair is checked first because it is two UTF-16 units and yields 10,
            // while every other match here is a single char.
            if (index + 1 < content.Length && content[index] == '\uD83D' && content[index + 1] == '\uDD1F') { consumed = 2; ordinal = 10; return true; }
            char ch = content[index];
            // Each range maps to 1..N by subtracting the code point just below its first symbol,
            // e.g. '\x2462' - '\x245F' = 3, and '\x2473' gives 20.
            if (ch >= '\x2460' && ch <= '\x2473') { ordinal = ch - '\x245F'; return true; } // ①-⑳
            if (ch >= '\x2776' && ch <= '\x277f') { ordinal = ch - '\x2775'; return true; } // ❶-❿
            if (ch >= '\x2780' && ch <= '\x2789') { ordinal = ch - '\x277f'; return true; } // ➀-➉
            if (ch >= '\x278a' && ch <= '\x2793') { ordinal = ch - '\x2789'; return true; } // ➊-➓
            if (ch >= '\x3280' && ch <= '\x3289') { ordinal = ch - '\x327f'; return true; } // ㊀-㊉
            if (ch >= '\x3220' && ch <= '\x3229') { ordinal = ch - '\x321f'; return true; } // ㈠-㈩
            if (ch >= '0' && ch <= '9' && index + 1 < content.Length)
            {
                int variation = content[index + 1] == '\uFE0F' ? 1 : 0;
                int keycap = index + 1 + variation;
                if (keycap < content.Length && content[keycap] == '\u20E3') { ordinal = ch - '0'; consumed = keycap + 1 - index; return true; }
            }
            return false;
        }

        private FrameworkElement CreateGeneratedFileControl(string fileUrl, string fileName)
        {
            var url = GetGeneratedImageUrl(fileUrl);
            if (url == null)
                return null;
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = "文件";

            var icon = new FontIcon
            {
                Glyph = "\uE8A5",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 20,
                Foreground = GetThemeBrush("SystemControlForegroundBaseMediumBrush", Windows.UI.Colors.Gray),
                VerticalAlignment = VerticalAlignment.Center
            };

            var nameText = new TextBlock
            {
                Text = fileName,
                FontSize = ChatFontSize,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 260,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };

            var downloadBtn = new Button
            {
                Content = "下载",
                Tag = new ChatAttachment { FilePath = url, OriginalName = fileName },
                FontSize = 12,
                Height = 32,
                Padding = new Thickness(10, 0, 10, 0)
            };
            downloadBtn.Click += SaveAttachmentAs_Click;
            ToolTipService.SetToolTip(downloadBtn, "下载 " + fileName + " 到设备");

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 4)
            };
            panel.Children.Add(icon);
            panel.Children.Add(nameText);
            panel.Children.Add(downloadBtn);
            return panel;
        }

        private static string GetFileSaveExtension(string fileName)
        {
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                var dot = fileName.LastIndexOf('.');
                if (dot >= 0 && dot < fileName.Length - 1)
                {
                    var ext = fileName.Substring(dot).ToLowerInvariant();
                    var clean = ext.TrimStart('.');
                    // Extensions of 1 to 5 letters or digits are kept; anything else falls back to
                    // ".bin", e.g. "a.tar.gz" gives ".gz" and "x.json~" gives ".bin".
                    if (clean.Length >= 1 && clean.Length <= 5 && clean.All(char.IsLetterOrDigit))
                        return ext;
                }
            }
            return ".bin";
        }

        private static string GetFileBaseName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return "LORLEVEL-file-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var dot = fileName.LastIndexOf('.');
            // dot > 0 keeps leading-dot names whole, e.g. ".env" stays ".env"; an empty or blank
            // base falls back to a timestamped name.
            var baseName = dot > 0 ? fileName.Substring(0, dot) : fileName;
            return string.IsNullOrWhiteSpace(baseName)
                ? "LORLEVEL-file-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
                : baseName;
        }
    }
}
