/*
 * Part of the chat page that restores cached per-session decorations, builds the desktop attach
 * and model flyouts in code, limits how many messages are shown or sent, and tracks the selected
 * model. The desktop menu builders register each button's label, and optionally its check icon, in
 * two button-keyed maps, which SetDesktopMenuLabel later reads to restyle items.
 * UpdateDesktopModelMenuSelection does nothing until ConfigureDesktopMenus has built the model
 * panel, so on desktop the menus must exist before a selection shows up in them. GetMessageLimit
 * drives display trimming, request trimming and mobile trimming alike, with zero meaning no limit
 * outside mobile.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Popups;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Core;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.System;
using Windows.UI;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using EVNOVIO.Models;
using EVNOVIO.Services;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        // 命中缓存时直接套用该会话的装饰(文件/设置变更卡片)解析结果,否则重置为空。
        private bool TryApplyCachedDecorations(string sessionId)
        {
            // On a hit, the cached dictionary and list objects are used directly rather than
            // copied, so later edits to the fields also change the cache entry.
            if (_artifactDecorationCache.TryGetValue(sessionId,
                    out System.Tuple<Dictionary<string, List<string>>, List<string>> artifacts))
            {
                _artifactFilesByContent = artifacts.Item1;
                _legacyArtifactFileIds = artifacts.Item2;
                // The two caches are looked up separately, so a session may have cached artifacts
                // but no cached setting changes; in that case it gets an empty map instead of
                // keeping the previous session's data.
                _settingChangesByContent = _settingChangeDecorationCache.TryGetValue(sessionId,
                    out Dictionary<string, List<SettingChange>> settingChanges)
                    ? settingChanges
                    : new Dictionary<string, List<SettingChange>>(StringComparer.Ordinal);
                return true;
            }
            // On a miss, all three fields are reset with ordinal key comparison so that lookups by
            // message content only match exact text, and nothing from the last session remains
            // visible.
            _artifactFilesByContent = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            _legacyArtifactFileIds = new List<string>();
            _settingChangesByContent = new Dictionary<string, List<SettingChange>>(StringComparer.Ordinal);
            return false;
        }

        // 解析结果中是否含有任何文件或设置变更装饰。
        private static bool HasAnyDecoration(
            Tuple<Dictionary<string, List<string>>, List<string>> artifacts,
            Dictionary<string, List<SettingChange>> settingChangesByContent)
        {
            // A null artifacts tuple, a null or empty legacy list, and file lists that are all
            // null or empty all count as having no file decoration.
            if (artifacts != null)
            {
                if (artifacts.Item2 != null && artifacts.Item2.Count > 0)
                    return true;
                if (artifacts.Item1 != null)
                    foreach (List<string> ids in artifacts.Item1.Values)
                        if (ids != null && ids.Count > 0)
                            return true;
            }
            // Setting changes count as soon as the map has any key, even if the list stored under
            // it is empty.
            return settingChangesByContent != null && settingChangesByContent.Count > 0;
        }

        // 清除指定会话的两份装饰缓存。
        private void InvalidateDecorationCache(string sessionId)
        {
            // An empty or missing session id is ignored; otherwise both caches are cleared
            // together so TryApplyCachedDecorations cannot combine fresh artifacts with stale
            // setting changes.
            if (string.IsNullOrEmpty(sessionId)) return;
            _artifactDecorationCache.Remove(sessionId);
            _settingChangeDecorationCache.Remove(sessionId);
        }

        // ==================== 移动端/桌面端分流 ====================
        private static bool IsMobileDevice => DeviceCompatibilityService.IsWindowsMobile;

        private static bool IsDesktopDevice => DeviceCompatibilityService.UseDesktopWinUi;

        private void ConfigureDesktopMenus()
        {
            // On non-desktop devices no flyouts are attached, so the menu fields and panel stay
            // null and the menu update methods return early.
            if (!IsDesktopDevice) return;

            _desktopAttachFlyout = new Flyout { Placement = FlyoutPlacementMode.Top };
            _desktopAttachFlyout.Content = CreateDesktopAttachMenu();
            _desktopAttachFlyout.Opened += AttachFlyout_Opened;
            AttachButton.Flyout = _desktopAttachFlyout;

            _desktopModelFlyout = new Flyout { Placement = FlyoutPlacementMode.Top };
            _desktopModelFlyout.Content = CreateDesktopModelMenu();
            // Both flyouts use the same Opened handler as the attach menu.
            _desktopModelFlyout.Opened += AttachFlyout_Opened;
            ModelSelectorButton.Flyout = _desktopModelFlyout;
        }

        private Border CreateDesktopMenuSurface(FrameworkElement content)
        {
            // Fixed 320-pixel width with a transparent, borderless background, so the flyout's own
            // chrome provides the visible surface.
            return new Border
            {
                Width = 320,
                Padding = new Thickness(4),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Child = content
            };
        }

        private static TextBlock CreateDesktopMenuHeader(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = Windows.UI.Text.FontWeights.SemiBold,
                // 浅深主题都用标准前景基础中等色，避免硬编码灰色在深色模式里发脏。
                Foreground = GetThemeBrush("SystemControlForegroundBaseMediumBrush", Colors.Gray),
                Margin = new Thickness(8, 8, 8, 4)
            };
        }

        /// <summary>
        /// The tag identifies the menu item to the shared click handler and, in the model menu,
        /// holds the model id that selection is matched against.
        /// </summary>
        private Button CreateDesktopMenuButton(string tag, string text, string glyph, bool showCheck = false)
        {
            Button button = new Button
            {
                Tag = tag,
                Height = 44,
                Margin = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(10, 6, 10, 6),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            Grid content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Three columns: a glyph of fixed width, a label that fills the remaining space and is
            // trimmed with an ellipsis, and a check mark on the right.
            FontIcon icon = new FontIcon
            {
                Glyph = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 18,
                Width = 30,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Colors.White)
            };
            content.Children.Add(icon);

            TextBlock label = new TextBlock
            {
                Text = text,
                FontSize = 14,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Colors.White)
            };
            Grid.SetColumn(label, 1);
            content.Children.Add(label);

            // The check mark starts collapsed; only SetDesktopMenuLabel shows it, and only for
            // buttons created with showCheck.
            FontIcon check = new FontIcon
            {
                Glyph = "\uE73E",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 16,
                Margin = new Thickness(10, 0, 2, 0),
                Visibility = Visibility.Collapsed,
                Foreground = GetThemeBrush("SystemControlForegroundBaseHighBrush", Colors.White),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(check, 2);
            content.Children.Add(check);

            // Every button's label is registered so its text can be replaced later; the check is
            // registered only when requested, so buttons without a check never show one.
            _desktopMenuLabels[button] = label;
            if (showCheck) _desktopMenuChecks[button] = check;

            button.Content = content;
            // Every desktop menu button, in both menus, is wired to this single click handler.
            button.Click += LegacyMenuButton_Click;
            return button;
        }

        private FrameworkElement CreateDesktopAttachMenu()
        {
            StackPanel stack = new StackPanel();
            stack.Children.Add(CreateDesktopMenuHeader("添加内容"));
            stack.Children.Add(CreateDesktopMenuButton("file", "上传文件", "\uE898"));
            stack.Children.Add(CreateDesktopMenuButton("image", "上传图片", "\uEB9F"));
            stack.Children.Add(CreateDesktopMenuButton("clipboard", "从剪贴板添加", "\uE8C8"));
            stack.Children.Add(CreateDesktopMenuHeader("工作模式"));
            // The toggle items are kept in fields so their labels and checks can be refreshed from
            // outside the builder; the compress item has no check because it is an action rather
            // than a state.
            _desktopLocalComputerMenuButton = CreateDesktopMenuButton("local", "本地电脑", "\uE7F8", true);
            _desktopThinkingModeMenuButton = CreateDesktopMenuButton("thinking_toggle", "推理模式", "\uE945", true);
            _desktopInternetSearchMenuButton = CreateDesktopMenuButton("internet_toggle", "联网搜索", "\uE774", true);
            stack.Children.Add(_desktopLocalComputerMenuButton);
            stack.Children.Add(_desktopThinkingModeMenuButton);
            stack.Children.Add(_desktopInternetSearchMenuButton);
            stack.Children.Add(CreateDesktopMenuHeader("上下文"));
            _desktopCompressContextMenuButton = CreateDesktopMenuButton("compress", "压缩上下文", "\uE74D");
            _desktopAutoCompressMenuButton = CreateDesktopMenuButton("auto_toggle", "自动压缩上下文", "\uE9D2", true);
            stack.Children.Add(_desktopCompressContextMenuButton);
            stack.Children.Add(_desktopAutoCompressMenuButton);
            return CreateDesktopMenuSurface(stack);
        }

        private FrameworkElement CreateDesktopModelMenu()
        {
            // The panel is kept in a field because UpdateDesktopModelMenuSelection walks its
            // Button children, which skips the headers and the separator.
            _desktopModelPanel = new StackPanel();
            _desktopModelPanel.Children.Add(CreateDesktopMenuHeader("智能选择"));
            _desktopModelPanel.Children.Add(CreateDesktopMenuButton("auto", "智能模型", "\uE945", true));
            _desktopModelPanel.Children.Add(CreateDesktopMenuHeader("模式"));
            _desktopModelPanel.Children.Add(CreateDesktopMenuButton("fast", "快速", "\uE945", true));
            _desktopModelPanel.Children.Add(CreateDesktopMenuButton("thinking", "推理", "\uE9D9", true));
            _desktopModelPanel.Children.Add(CreateDesktopMenuButton("research", "深度研究 · 多模型", "\uE8A7", true));
            _desktopModelPanel.Children.Add(CreateDesktopMenuHeader("模型"));
            _desktopModelPanel.Children.Add(CreateDesktopMenuButton("gpt-6.1-sol", "GPT 6.1 Sol", "\uE8D4", true));
            _desktopModelPanel.Children.Add(CreateDesktopMenuButton("claude-sonnet-5", "Claude Sonnet 5", "\uE8D4", true));
            _desktopModelPanel.Children.Add(CreateDesktopMenuButton("gemini-3.6-flash-low", "Gemini 3.6", "\uE8D4", true));
            _desktopModelPanel.Children.Add(CreateDesktopMenuButton("deepseek-flash", "DeepSeek Flash", "\uE8D4", true));
            _desktopModelPanel.Children.Add(CreateDesktopMenuButton("nemotron-3-ultra", "Nemotron 3 Ultra", "\uE8D4", true));
            _desktopModelPanel.Children.Add(CreateDesktopMenuHeader("图像"));
            _desktopModelPanel.Children.Add(CreateDesktopMenuButton("kolors-free", "Kolors Free", "\uE8B9", true));
            _desktopModelPanel.Children.Add(CreateDesktopMenuButton("gpt-image-2", "GPT Image 2", "\uEB9F", true));
            // 自定义模型分隔线 + 标题,默认隐藏。
            _desktopCustomModelSeparator = new Border
            {
                Height = 1,
                Margin = new Thickness(8, 6, 8, 2),
                Background = GetThemeBrush(
                    "SystemControlForegroundBaseLowBrush",
                    Windows.UI.Color.FromArgb(80, 128, 128, 128)),
                Visibility = Visibility.Collapsed
            };
            _desktopModelPanel.Children.Add(_desktopCustomModelSeparator);
            _desktopCustomModelHeader = CreateDesktopMenuHeader("自定义 API");
            _desktopCustomModelHeader.Visibility = Visibility.Collapsed;
            _desktopModelPanel.Children.Add(_desktopCustomModelHeader);
            return CreateDesktopMenuSurface(_desktopModelPanel);
        }

        private void SetDesktopMenuLabel(Button button, string text, bool selected)
        {
            if (button == null) return;
            // The label text is replaced only for buttons registered by CreateDesktopMenuButton.
            if (_desktopMenuLabels.TryGetValue(button, out TextBlock label))
                label.Text = text;
            if (_desktopMenuChecks.TryGetValue(button, out FontIcon check))
                check.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
            // A selected item uses the accent brush and white text; an unselected item goes back
            // to transparent with the theme's high base foreground.
            button.Background = selected
                ? GetThemeBrush("SystemControlHighlightAccentBrush", Windows.UI.Color.FromArgb(255, 0, 120, 215))
                : new SolidColorBrush(Colors.Transparent);
            Brush foreground = selected
                ? new SolidColorBrush(Colors.White)
                : GetThemeBrush("SystemControlForegroundBaseHighBrush", Colors.White);
            if (_desktopMenuLabels.TryGetValue(button, out TextBlock itemLabel))
                itemLabel.Foreground = foreground;
            button.Foreground = foreground;
        }

        private void UpdateDesktopModelMenuSelection()
        {
            if (_desktopModelPanel == null) return;
            foreach (Button button in _desktopModelPanel.Children.OfType<Button>())
            {
                // Tags are normalized the same way as in SetSelectedModel and compared
                // case-insensitively, so alias tags still match the stored id.
                string tag = ServerConfig.NormalizeModelId(button.Tag?.ToString());
                bool selected = string.Equals(tag, _selectedModel, StringComparison.OrdinalIgnoreCase);
                // Every button's text is overwritten with GetModelDisplayName, so the text passed
                // when the menu was built is only shown until the first update.
                SetDesktopMenuLabel(button, GetModelDisplayName(tag), selected);
            }
        }

        private static bool IsUnsupportedMobileTool(string toolName)
        {
            // Tool names are compared case-insensitively; only these two names count as
            // unsupported.
            return string.Equals(toolName, "run_command", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(toolName, "sandbox_exec", StringComparison.OrdinalIgnoreCase);
        }

        private static int GetMessageLimit()
        {
            int configured = ServerConfig.GetChatHistoryLimit();
            // Mobile caps the limit at 100 and treats zero as 100; desktop returns the configured
            // value unchanged. For example, a configured 250 gives 100 on mobile and 250 on
            // desktop, while zero gives 100 on mobile and stays 0, meaning no limit, on desktop.
            return IsMobileDevice ? Math.Min(configured == 0 ? 100 : configured, 100) : configured;
        }

        private static List<ChatMessage> GetRecentMessages(List<ChatMessage> messages)
        {
            if (messages == null || messages.Count == 0)
                return new List<ChatMessage>();

            List<ChatMessage> visible = new List<ChatMessage>(messages.Count);
            // Null entries and tool-history messages are removed before the limit is applied, so
            // the limit counts only visible messages.
            foreach (ChatMessage message in messages)
                if (message != null && !message.IsToolHistory) visible.Add(message);

            int limit = GetMessageLimit();
            if (limit == 0 || visible.Count <= limit) return visible;
            // Keeps the newest messages: with 150 visible and a limit of 100, the range starts at
            // index 50 and returns the last 100.
            return visible.GetRange(visible.Count - limit, limit);
        }

        private static List<ChatMessage> BuildRequestMessages(List<ChatMessage> messages)
        {
            if (messages == null || messages.Count == 0)
                return new List<ChatMessage>();

            List<ChatMessage> full = SanitizeToolHistory(messages);
            int limit = GetMessageLimit();
            // The request is trimmed only after it passes twice the limit. With a limit of 100,
            // 180 sanitized messages are all sent, while 250 are cut to the last 100.
            if (limit == 0 || full.Count <= limit * 2) return full;

            // The cut can start in the middle of a tool-call group, leaving results without their
            // call at the front, so the slice is sanitized again to drop those orphans.
            return SanitizeToolHistory(full.GetRange(full.Count - limit, limit));
        }

        private static List<ChatMessage> SanitizeToolHistory(List<ChatMessage> messages)
        {
            if (messages == null || messages.Count == 0)
                return new List<ChatMessage>();

            List<ChatMessage> result = new List<ChatMessage>(messages.Count);
            int i = 0;
            while (i < messages.Count)
            {
                var m = messages[i];
                if (m == null) { i++; continue; }

                // An assistant message with N tool calls takes all consecutive tool-result
                // messages after it as its group. The group is kept only if at least N results
                // follow; otherwise the call and its results are dropped together. For example, a
                // message with 2 calls followed by 1 result and then a user message is dropped
                // along with that result, and scanning resumes at the user message.
                if (m.ToolCalls != null && m.ToolCalls.Count > 0)
                {
                    int expected = m.ToolCalls.Count;
                    int j = i + 1;
                    while (j < messages.Count && !string.IsNullOrEmpty(messages[j]?.ToolCallId)) j++;
                    if (j - (i + 1) >= expected)
                        for (int k = i; k < j; k++) result.Add(messages[k]);
                    // The index jumps past the whole group whether or not it was kept, so its
                    // results are never handled again as orphans below.
                    i = j;
                    continue;
                }

                // An orphan tool result cannot be interpreted without its assistant call and
                // must never be sent to a model or rendered as user content.
                if (!string.IsNullOrEmpty(m.ToolCallId)) { i++; continue; }

                result.Add(m);
                i++;
            }
            return result;
        }

        private void TrimMessagesForMobile()
        {
            if (!IsMobileDevice) return;
            int limit = GetMessageLimit();
            // Trimming on mobile waits until the list is larger than twice the limit and then
            // drops the oldest entries, leaving exactly the limit. With a limit of 100 and 201
            // messages, 101 are removed.
            if (limit > 0 && _messages.Count > limit * 2)
                _messages.RemoveRange(0, _messages.Count - limit);
        }

        private bool ShouldRefreshMessageDisplay()
        {
            int limit = GetMessageLimit();
            // True when there are more messages than the limit, meaning the display window cannot
            // show them all; always false when there is no limit.
            return limit > 0 && _messages.Count > limit;
        }

        private void ModelSelectorButton_Click(object sender, RoutedEventArgs e)
        {
            // The custom model entry is synchronized when the button is clicked, so the menu
            // reflects the current custom API settings.
            SynchronizeCustomModelMenuItem();
        }

        private void SetSelectedModel(string model, string displayName = null)
        {
            // A research model needs research options that were set up for the current account;
            // without them the selection falls back to auto and any caller-supplied display name
            // is dropped.
            if (PromptPolicy.IsResearch(model) &&
                (_researchOptions == null || _researchAccount != FileLibraryService.AccountContext))
            {
                model = "auto";
                displayName = null;
            }
            _selectedModel = ServerConfig.NormalizeModelId(model);
            // Research models get a generated label made of mode, agent count and round cap; for
            // example, mode "deep" with 3 agent models and 4 rounds gives "深度研究 · 3模型 · ≤4轮".
            _selectedModelDisplayName = PromptPolicy.IsResearch(_selectedModel)
                ? ((_researchOptions.Mode == "deep" ? "深度研究" : "快速研究")
                   + " · " + _researchOptions.AgentModels.Length + "模型 · ≤" + _researchOptions.MaxRounds + "轮")
                : (displayName ?? GetModelDisplayName(_selectedModel));
            // The compact selector, the desktop menu checks and the input placeholder are
            // refreshed together, and the placeholder changes for image generation models.
            UpdateModelSelectorPresentation();
            UpdateDesktopModelMenuSelection();
            InputTextBox.PlaceholderText = IsImageGenerationModel(_selectedModel)
                ? "描述想生成的图片..."
                : "输入消息...";
        }

        private void ChatPage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The selector presentation and preview layout are recalculated on every size change.
            UpdateModelSelectorPresentation();
            UpdatePreviewLayout();
        }
    }
}
