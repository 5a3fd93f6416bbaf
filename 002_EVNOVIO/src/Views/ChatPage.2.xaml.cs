using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Text;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using EVNOVIO.Models;
using EVNOVIO.Services;
using App = EVNOVIO.App;
using Image = Windows.UI.Xaml.Controls.Image;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        private void UpdatePreviewLayout()
        {
            // The layout is narrow on mobile or below 480 px. ActualWidth is 0 before the first
            // layout pass, so an unmeasured page counts as wide.
            var narrow = IsMobileDevice || (ActualWidth > 0 && ActualWidth < 480);
            ApplyPreviewLayout(WorkingDirectoryButtonsPanel, narrow);
            ApplyPreviewLayout(ToolPermissionButtonsPanel, narrow);
        }

        private static void ApplyPreviewLayout(StackPanel buttonsPanel, bool narrow)
        {
            if (narrow)
            {
                // 窄窗口：按钮移到下方一行
                Grid.SetRow(buttonsPanel, 1);
                Grid.SetColumn(buttonsPanel, 0);
                // In the narrow layout the panel takes row 1 across all three columns, so the grid
                // needs at least two rows and three columns.
                Grid.SetColumnSpan(buttonsPanel, 3);
                buttonsPanel.HorizontalAlignment = HorizontalAlignment.Right;
                buttonsPanel.VerticalAlignment = VerticalAlignment.Center;
                buttonsPanel.Margin = new Thickness(0, 8, 0, 0);
            }
            else
            {
                // 宽窗口：按钮在右侧同行
                Grid.SetRow(buttonsPanel, 0);
                Grid.SetColumn(buttonsPanel, 2);
                Grid.SetColumnSpan(buttonsPanel, 1);
                buttonsPanel.HorizontalAlignment = HorizontalAlignment.Right;
                buttonsPanel.VerticalAlignment = VerticalAlignment.Center;
                buttonsPanel.Margin = new Thickness(8, 0, 0, 0);
            }
        }
        private void UpdateModelSelectorPresentation()
        {
            // Below 480 px the button shows only a glyph from the icon font. The full model name
            // remains available in the tooltip.
            var mobile = ActualWidth > 0 && ActualWidth < 480;
            ModelSelectorButton.Content = mobile ? "\uE8F2" : _selectedModelDisplayName;
            ModelSelectorButton.FontFamily = mobile
                ? new FontFamily("Segoe MDL2 Assets")
                : new FontFamily("Segoe UI");
            ModelSelectorButton.FontSize = mobile ? 16 : 12;
            ToolTipService.SetToolTip(ModelSelectorButton, $"当前模型: {_selectedModelDisplayName}");
        }

        private static string GetModelDisplayName(string model)
        {
            // A configured custom model's own display name wins over the built-in table. Lookup is
            // case-insensitive, and null or unknown ids map to the generic label.
            var customConfig = CustomApiConfig.GetByModelId(model);
            if (customConfig?.IsConfigured == true) return customConfig.DisplayName;
            return (model ?? string.Empty).ToLowerInvariant() switch
            {
                "fast" => "快速",
                "thinking" => "推理",
                "research" => "深度研究 · 多模型",
                "gpt-6.1-sol" => "GPT 6.1 Sol",
                "claude-sonnet-5" => "Claude Sonnet 5",
                "gemini-3.6-flash-low" => "Gemini 3.6",
                "gpt-image-2" => "GPT Image 2",
                "deepseek-flash" => "DeepSeek Flash",
                "nemotron-3-ultra" => "Nemotron 3 Ultra",
                "kolors-free" => "Kolors Free",
                _ => "智能模型"
            };
        }

        private static bool IsImageGenerationModel(string model)
        {
            return string.Equals(model, "gpt-image-2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(model, "kolors-free", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsCustomApiConversation()
        {
            return _isCustomLocalChat || CustomApiConfig.IsCustomModelId(_selectedModel);
        }

        private void SynchronizeCustomModelMenuItem()
        {
            // Custom entries are removed before being rebuilt from the current config, so repeated
            // calls never duplicate them. ToList is needed because the collection is modified
            // inside the loop.
            foreach (var item in ModelSelectorFlyout.Items.OfType<MenuFlyoutItem>()
                .Where(item => CustomApiConfig.IsCustomModelId(item.Tag?.ToString())).ToList())
            {
                ModelSelectorFlyout.Items.Remove(item);
            }

            if (CustomModelSeparator != null)
                ModelSelectorFlyout.Items.Remove(CustomModelSeparator);

            if (_desktopModelPanel != null)
            {
                foreach (var button in _desktopModelPanel.Children.OfType<Button>()
                    .Where(button => CustomApiConfig.IsCustomModelId(button.Tag?.ToString())).ToList())
                {
                    // Label and check lookups are dropped together with the button, so nothing
                    // keeps referencing removed buttons.
                    _desktopMenuLabels.Remove(button);
                    _desktopMenuChecks.Remove(button);
                    _desktopModelPanel.Children.Remove(button);
                }
            }

            var configuredModels = CustomApiConfig.GetAll().Where(config => config.IsConfigured).ToList();
            if (configuredModels.Count > 0)
            {
                if (CustomModelSeparator != null)
                    ModelSelectorFlyout.Items.Add(CustomModelSeparator);
            }

            if (_desktopCustomModelSeparator != null)
                _desktopCustomModelSeparator.Visibility = configuredModels.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_desktopCustomModelHeader != null)
                _desktopCustomModelHeader.Visibility = configuredModels.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (var config in configuredModels)
            {
                var item = new MenuFlyoutItem
                {
                    Text = config.DisplayName,
                    Tag = config.ModelId
                };
                item.Click += ModelItem_Click;
                ModelSelectorFlyout.Items.Add(item);

                if (_desktopModelPanel != null)
                {
                    _desktopModelPanel.Children.Add(CreateDesktopMenuButton(
                        config.ModelId,
                        config.DisplayName,
                        "\uE8F2",
                        true));
                }
            }

            // In a custom local chat only custom models stay selectable. Items without a Tag, such
            // as the separator, are disabled in that case.
            foreach (var item in ModelSelectorFlyout.Items.OfType<MenuFlyoutItem>())
                item.IsEnabled = !_isCustomLocalChat || CustomApiConfig.IsCustomModelId(item.Tag?.ToString());

            if (_desktopModelPanel != null)
            {
                foreach (var button in _desktopModelPanel.Children.OfType<Button>())
                    button.IsEnabled = !_isCustomLocalChat || CustomApiConfig.IsCustomModelId(button.Tag?.ToString());
                UpdateDesktopModelMenuSelection();
            }
        }

        private void LegacyMenuButton_Click(object sender, RoutedEventArgs e)
        {
            var tag = (sender as Button)?.Tag?.ToString();
            if (string.IsNullOrEmpty(tag))
                return;

            if (tag == "file" || tag == "image")
            {
                // A throwaway Button carries the tag, because the target handler reads only
                // sender.Tag.
                AttachActionButton_Click(new Button { Tag = tag }, e);
                return;
            }

            if (tag == "clipboard")
            {
                ClipboardAttachmentButton_Click(sender, e);
                return;
            }

            if (tag == "compress")
            {
                CompressContextMenuItem_Click(sender, e);
                return;
            }

            if (tag == "local" || tag == "thinking_toggle" || tag == "internet_toggle" || tag == "auto_toggle")
            {
                // Legacy tags are mapped to the names used by the toggle menu. Any other tag is
                // treated as local.
                var menuTag = tag == "thinking_toggle" ? "thinking"
                    : tag == "internet_toggle" ? "internet"
                    : tag == "auto_toggle" ? "auto_compress"
                    : "local";
                AttachToggleMenuItem_Click(new Button { Tag = menuTag }, e);
                return;
            }

            // Any unrecognised tag is handled as a model id.
            ModelItem_Click(sender, e);
        }

        private void AttachButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SynchronizeAttachMenuState();
            }
            catch
            {
            }
        }

        private void AttachMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var tag = (sender as FrameworkElement)?.Tag?.ToString();
            if (string.Equals(tag, "clipboard", StringComparison.OrdinalIgnoreCase))
            {
                ClipboardAttachmentButton_Click(sender, e);
            }
            else if (tag == "file" || tag == "image")
            {
                AttachActionButton_Click(new Button { Tag = tag }, e);
            }
        }

        private void AttachToggleMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var tag = (sender as FrameworkElement)?.Tag?.ToString();
            try
            {
                AttachButton.Flyout.Hide();
            }
            catch
            {
            }

            switch (tag)
            {
                case "local":
                    // The switch is flipped with Toggled suppressed, then the handler is called
                    // directly. Without the suppression, the Toggled event would run
                    // HandleLocalComputerToggleAsync a second time.
                    SetLocalComputerToggle(!LocalComputerToggleSwitch.IsOn);
                    _ = HandleLocalComputerToggleAsync();
                    break;
                case "thinking":
                {
                    var enable = !ServerConfig.GetThinkingModeEnabled();
                    // Thinking mode and local-folder access exclude each other. Turning thinking
                    // on remembers the bound folder and clears the working directory. The clear is
                    // not awaited, so the setting is saved before it finishes.
                    if (enable && _workingDirectoryEnabled)
                    {
                        _rememberedWorkingDirectoryFolder = _workingDirectoryFolder;
                        _ = ClearWorkingDirectoryAsync();
                        ShowModeSwitchHint("深度思考模式下无法进行文件操作，已自动关闭本地电脑");
                    }
                    ServerConfig.SetThinkingModeEnabled(enable);
                    break;
                }
                case "internet":
                    ServerConfig.SetInternetSearchEnabled(!ServerConfig.GetInternetSearchEnabled());
                    break;
                case "auto_compress":
                {
                    var enable = !ServerConfig.GetAutoContextCompressionEnabled();
                    ServerConfig.SetAutoContextCompressionEnabled(enable);
                    ShowModeSwitchHint(enable ? "已开启自动压缩上下文" : "已关闭自动压缩上下文");
                    break;
                }
            }

            SynchronizeAttachMenuState();
        }

        private void AttachFlyout_Opened(object sender, object e)
        {
            try
            {
                if (Window.Current != null)
                {
                    foreach (var popup in VisualTreeHelper.GetOpenPopups(Window.Current))
                    {
                        var presenter = FindFlyoutPresenter(popup.Child);
                        if (presenter != null)
                            Windows11VisualStyleService.StyleFlyoutPresenter(presenter);
                    }
                }

                // Rounded corners are applied only where Control.CornerRadius exists and the build
                // is 22000 or later. The styling pass above runs on every build.
                if (Window.Current == null || !Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent("Windows.UI.Xaml.Controls.Control", "CornerRadius"))
                    return;
                if (DeviceCompatibilityService.WindowsBuildNumber < 22000)
                    return;

                foreach (var popup in VisualTreeHelper.GetOpenPopups(Window.Current))
                {
                    var presenter = FindFlyoutPresenter(popup.Child);
                    if (presenter != null)
                        presenter.CornerRadius = new CornerRadius(8);
                }
            }
            catch
            {
            }
        }

        private static Control FindFlyoutPresenter(DependencyObject root)
        {
            // The presenter is matched by type name, since the popup tree may contain a derived or
            // templated presenter. A null root is safe because the pattern test fails before the
            // null check.
            if (root is Control control && string.Equals(control.GetType().Name, "FlyoutPresenter", StringComparison.Ordinal))
                return control;

            if (root == null)
                return null;

            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                var result = FindFlyoutPresenter(VisualTreeHelper.GetChild(root, i));
                if (result != null)
                    return result;
            }

            return null;
        }

        private void SynchronizeAttachMenuState()
        {
            // Raising the sync flag makes the Toggled handlers return early, so writing IsOn from
            // stored settings does not write those settings back or start a folder bind. The
            // finally block lowers the flag even if a getter throws.
            _syncingAttachMenuToggles = true;
            try
            {
                LocalComputerToggleSwitch.IsOn = _workingDirectoryEnabled;
                ThinkingModeToggleSwitch.IsOn = ServerConfig.GetThinkingModeEnabled();
                InternetSearchToggleSwitch.IsOn = ServerConfig.GetInternetSearchEnabled();
                AutoCompressToggleSwitch.IsOn = ServerConfig.GetAutoContextCompressionEnabled();
                // Manual compression is allowed only for custom-API chats while nothing is
                // sending, streaming or compressing.
                CompressContextButton.IsEnabled = IsCustomApiConversation() && !_isStreaming && !_isSending && !_isCompressingContext;
            }
            finally
            {
                _syncingAttachMenuToggles = false;
            }

            UpdateAttachMenuLabels();
        }

        private void UpdateAttachMenuLabels()
        {
            var local = _workingDirectoryEnabled;
            var thinking = ServerConfig.GetThinkingModeEnabled();
            var internet = ServerConfig.GetInternetSearchEnabled();
            var autoCompress = ServerConfig.GetAutoContextCompressionEnabled();

            if (LocalComputerMenuItem != null)
            {
                LocalComputerMenuItem.Text = $"本地电脑 {(local ? "✓" : "")}";
                LocalComputerMenuItem.IsEnabled = LocalComputerService.IsSupported && !_isSending && !_isStreaming;
            }
            if (ThinkingModeMenuItem != null)
                ThinkingModeMenuItem.Text = $"推理模式 {(thinking ? "✓" : "")}";
            if (InternetSearchMenuItem != null)
                InternetSearchMenuItem.Text = $"联网搜索 {(internet ? "✓" : "")}";
            if (AutoCompressMenuItem != null)
                AutoCompressMenuItem.Text = $"自动压缩上下文 {(autoCompress ? "✓" : "")}";
            if (CompressContextMenuItem != null)
                CompressContextMenuItem.IsEnabled = IsCustomApiConversation() && !_isStreaming && !_isSending && !_isCompressingContext;
            // The button mirrors the menu item. It stays disabled when the menu item is absent.
            CompressContextButton.IsEnabled = CompressContextMenuItem?.IsEnabled == true;

            SetDesktopMenuLabel(_desktopLocalComputerMenuButton, "本地电脑", local);
            SetDesktopMenuLabel(_desktopThinkingModeMenuButton, "推理模式", thinking);
            SetDesktopMenuLabel(_desktopInternetSearchMenuButton, "联网搜索", internet);
            SetDesktopMenuLabel(_desktopAutoCompressMenuButton, "自动压缩上下文", autoCompress);
            if (_desktopCompressContextMenuButton != null)
                _desktopCompressContextMenuButton.IsEnabled = IsCustomApiConversation() && !_isStreaming && !_isSending && !_isCompressingContext;
            if (_desktopLocalComputerMenuButton != null)
                _desktopLocalComputerMenuButton.IsEnabled = LocalComputerService.IsSupported && !_isSending && !_isStreaming;
        }

        private void SetLocalComputerToggle(bool isOn)
        {
            // The previous flag value is restored rather than cleared. This keeps a nested call
            // from inside SynchronizeAttachMenuState from lowering the outer suppression too
            // early. The same pattern is used in the three setters below.
            var wasSyncing = _syncingAttachMenuToggles;
            _syncingAttachMenuToggles = true;
            try
            {
                LocalComputerToggleSwitch.IsOn = isOn;
            }
            finally
            {
                _syncingAttachMenuToggles = wasSyncing;
            }
        }

        private void SetThinkingModeToggle(bool isOn)
        {
            var wasSyncing = _syncingAttachMenuToggles;
            _syncingAttachMenuToggles = true;
            try
            {
                ThinkingModeToggleSwitch.IsOn = isOn;
            }
            finally
            {
                _syncingAttachMenuToggles = wasSyncing;
            }
        }

        private void SetInternetSearchToggle(bool isOn)
        {
            var wasSyncing = _syncingAttachMenuToggles;
            _syncingAttachMenuToggles = true;
            try
            {
                InternetSearchToggleSwitch.IsOn = isOn;
            }
            finally
            {
                _syncingAttachMenuToggles = wasSyncing;
            }
        }

        private void SetAutoCompressToggle(bool isOn)
        {
            var wasSyncing = _syncingAttachMenuToggles;
            _syncingAttachMenuToggles = true;
            try
            {
                AutoCompressToggleSwitch.IsOn = isOn;
            }
            finally
            {
                _syncingAttachMenuToggles = wasSyncing;
            }
        }

        private void LocalComputerToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncingAttachMenuToggles)
                return;
            _ = HandleLocalComputerToggleAsync();
        }

        private async Task HandleLocalComputerToggleAsync()
        {
            // Reads the switch's new state. Callers must set IsOn before invoking this.
            if (LocalComputerToggleSwitch.IsOn)
            {
                if (!LocalComputerService.IsSupported)
                {
                    SetLocalComputerToggle(false);
                    await ShowLocalComputerUnsupportedDialogAsync();
                    return;
                }

                // 关闭推理模式
                if (ServerConfig.GetThinkingModeEnabled())
                {
                    ServerConfig.SetThinkingModeEnabled(false);
                    SetThinkingModeToggle(false);
                }

                // 本地电脑优先：关闭互联网搜索
                if (ServerConfig.GetInternetSearchEnabled())
                {
                    ServerConfig.SetInternetSearchEnabled(false);
                    SetInternetSearchToggle(false);
                    ShowModeSwitchHint("已关闭互联网模式");
                }

                // Enabled before the folder picker opens. If no folder is bound, both the switch
                // and the enabled state are rolled back.
                SetWorkingDirectoryEnabled(true);

                var selected = await BindWorkingDirectoryAsync();
                if (!selected)
                {
                    SetLocalComputerToggle(false);
                    SetWorkingDirectoryEnabled(false);
                }
            }
            else
            {
                SetWorkingDirectoryEnabled(false);
                await ClearWorkingDirectoryAsync();
            }
        }

        private void ThinkingModeToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncingAttachMenuToggles)
                return;

            // 开启推理模式时，关闭本地电脑
            if (ThinkingModeToggleSwitch.IsOn && _workingDirectoryEnabled)
            {
                _rememberedWorkingDirectoryFolder = _workingDirectoryFolder;
                _ = ClearWorkingDirectoryAsync();
                ShowModeSwitchHint("深度思考模式下无法进行文件操作，已自动关闭本地电脑");
            }

            ServerConfig.SetThinkingModeEnabled(ThinkingModeToggleSwitch.IsOn);
        }

        private void InternetSearchToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncingAttachMenuToggles)
                return;
            ServerConfig.SetInternetSearchEnabled(InternetSearchToggleSwitch.IsOn);
        }

        private void AutoCompressToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncingAttachMenuToggles)
                return;
            ServerConfig.SetAutoContextCompressionEnabled(AutoCompressToggleSwitch.IsOn);
            ShowModeSwitchHint(AutoCompressToggleSwitch.IsOn ? "已开启自动压缩上下文" : "已关闭自动压缩上下文");
        }

        private void AttachMenuRow_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            SetAttachMenuRowBackground(sender as Panel, 0.08);
        }

        private void AttachMenuRow_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            SetAttachMenuRowBackground(sender as Panel, 0);
        }

        private void AttachMenuRow_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            SetAttachMenuRowBackground(sender as Panel, 0.15);
        }

        private void AttachMenuRow_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            SetAttachMenuRowBackground(sender as Panel, 0.08);
        }

        private static void SetAttachMenuRowBackground(Panel row, double opacity)
        {
            if (row == null)
                return;

            // Zero or a negative value means no hover, so a transparent brush is used instead of
            // alpha 0.
            if (opacity <= 0)
            {
                row.Background = new SolidColorBrush(Colors.Transparent);
                return;
            }

            var isDark = row.ActualTheme == ElementTheme.Dark;
            // The opacity scales the alpha channel, for example 0.08 * 255 ≈ 20 and 0.15 * 255 ≈
            // 38. White is used on a dark theme and black on a light one.
            var channel = (byte)Math.Round(255 * opacity);
            row.Background = new SolidColorBrush(isDark
                ? Color.FromArgb(channel, 255, 255, 255)
                : Color.FromArgb(channel, 0, 0, 0));
        }

        // ── 上下文自动压缩 ─────────────────────────────────────────

        private async void CompressContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!IsCustomApiConversation() || _isStreaming || _isSending || _isCompressingContext)
                return;

            var config = ActiveCustomApiConfig ?? CustomApiConfig.GetByModelId(_selectedModel);
            var validationError = CustomApiService.ValidateConfig(config);
            if (validationError != null)
            {
                await ShowCustomApiErrorDialogAsync(validationError);
                return;
            }

            // Only successful messages with text count toward the minimum of two. With one usable
            // message the user gets a notice instead of a compression request.
            var usable = _chatHistory.Where(m => m != null && m.IsSuccess && !string.IsNullOrWhiteSpace(m.Message)).ToList();
            if (usable.Count < 2)
            {
                await ShowErrorDialogAsync("当前对话还不需要压缩");
                return;
            }

            // The busy flag is set before awaiting, so re-entrant clicks and auto-compression bail
            // out through their _isCompressingContext checks. The menu and input buttons are
            // refreshed at once so they show as disabled.
            _isCompressingContext = true;
            SynchronizeAttachMenuState();
            UpdateInputActionButtons();
            try
            {
                await CompressContextHistoryAsync(config);
                UpdateChatDisplay();
                await ScrollToBottomAsync();
                _ = SaveCurrentSessionToStorageAsync();
            }
            catch (Exception ex)
            {
                await ShowErrorDialogAsync($"上下文压缩失败：{ex.Message}");
            }
            finally
            {
                // Always cleared, even after a failure, or compression would stay blocked for the
                // rest of the session.
                _isCompressingContext = false;
                SynchronizeAttachMenuState();
                UpdateInputActionButtons();
            }
        }

        private async Task<bool> TryAutoCompressContextAsync()
        {
            if (!IsCustomApiConversation() || !ServerConfig.GetAutoContextCompressionEnabled())
                return false;

            // 群聊自动压缩由多角色轮询流程统一处理，避免并发重复压缩。
            if (!App.IsMobile && _isGroupChat)
                return false;

            if (_isStreaming || _isSending || _isCompressingContext)
                return false;

            var config = ActiveCustomApiConfig ?? CustomApiConfig.GetByModelId(_selectedModel);
            if (CustomApiService.ValidateConfig(config) != null)
                return false;

            // At least two successful, non-blank messages are required. Null entries, failed
            // messages and whitespace-only messages do not count, which matches the manual
            // compress check.
            if (_chatHistory.Count(m => m != null && m.IsSuccess && !string.IsNullOrWhiteSpace(m.Message)) < 2)
                return false;

            // Snapshot of the conversation fields taken before compression. It is restored only
            // when compression returns false and a new usable user message is found against the
            // snapshotted history. The snapshot holds references, not copies, so lists that are
            // mutated in place are not rolled back by this.
            var oldState = new
            {
                _chatHistory,
                _conversationMode,
                _currentSessionId,
                _isContinuationConversation,
                _messages,
                _isGroupChat,
                _groupParticipants,
                _groupTurnCount
            };
            _isCompressingContext = true;
            SynchronizeAttachMenuState();
            try
            {
                var compressed = await CompressContextHistoryAsync(config);
                // Rollback runs only on a non-compressed result. An exception from
                // CompressContextHistoryAsync skips it and propagates to the caller, while the
                // finally block still clears the busy flag.
                if (!compressed && AnyNewUsableUserMessage(oldState._chatHistory))
                {
                    _chatHistory = oldState._chatHistory;
                    _conversationMode = oldState._conversationMode;
                    _currentSessionId = oldState._currentSessionId;
                    _isContinuationConversation = oldState._isContinuationConversation;
                    _messages = oldState._messages;
                    _isGroupChat = oldState._isGroupChat;
                    _groupParticipants = oldState._groupParticipants;
                    _groupTurnCount = oldState._groupTurnCount;
                    UpdateChatDisplay();
                    _ = SaveCurrentSessionToStorageAsync();
                }
                return compressed;
            }
            finally
            {
                _isCompressingContext = false;
                SynchronizeAttachMenuState();
                UpdateInputActionButtons();
            }
        }

        private async void AttachActionButton_Click(object sender, RoutedEventArgs e)
        {
            var actionTag = (sender as Control)?.Tag?.ToString();

            try
            {
                // Full-screen mode is exited before opening a picker. Failures are ignored, so the
                // pick can still go ahead.
                if (ApplicationView.GetForCurrentView().IsFullScreenMode)
                    ApplicationView.GetForCurrentView().ExitFullScreenMode();
            }
            catch
            {
            }

            if (actionTag == "image")
            {
                await PickSingleImageFromDeviceAsync();
                await ScrollToBottomAsync();
                FocusChatInput();
                return;
            }

            if (actionTag == "file")
            {
                var picker = new FileOpenPicker();
                picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
                picker.FileTypeFilter.Add("*");
                var files = await picker.PickMultipleFilesAsync();
                AddPreviewFiles(files);
                FocusChatInput();
                return;
            }

            // "workingdir" 标记是兼容调用（如欢迎页），进入相同入口
            var selected = await BindWorkingDirectoryAsync();
            // On desktop a cancelled bind turns local-folder access back off. On mobile the state
            // is left unchanged.
            if (!App.IsMobile && !selected)
            {
                SetWorkingDirectoryEnabled(false);
            }
        }

        private async Task BindWorkingDirectoryAsync(StorageFolder folder)
        {
            // Any pending scan or return wait is dropped, even when folder is null, so a cancelled
            // pick also resets that state.
            _pendingWorkingDirectoryScan = null;
            _awaitingWorkingDirectoryReturn = false;
            if (folder == null)
                return;

            if (!TryValidateWorkingDirectory(folder, out var validationMessage))
            {
                await ShowErrorDialogAsync(validationMessage);
                return;
            }
            _workingDirectoryFolder = folder;
            try
            {
                // Storing the folder under a fixed token lets RestoreWorkingDirectoryAsync reopen
                // it without a picker. A failure here is ignored, and restore then falls back to
                // the stored path.
                StorageApplicationPermissions.FutureAccessList.AddOrReplace(WorkingDirectoryAccessToken, folder);
            }
            catch
            {
            }

            // Binding a folder starts a fresh file-mode conversation. The session id is cleared
            // and all history, API file-op history, messages and previews are emptied.
            _conversationMode = "file";
            _currentSessionId = null;
            _isContinuationConversation = false;
            _apiHistoryFileOps.Clear();
            _chatHistory.Clear();
            _messages.Clear();
            ClearPreviewFiles();

            _lastWorkingDirectoryInfo = new WorkingDirectoryInfo
            {
                DirName = folder.DisplayName ?? folder.Name,
                FileCount = 0,
                BackupCreated = false,
                BackupDir = null
            };

            UpdateChatDisplay();
            WorkingDirectoryStatusText.Text = $"已绑定目录：{_workingDirectoryFolder.Name}";
            WorkingDirectoryStatusText.Visibility = Visibility.Visible;
            WelcomeSectionPanel.Visibility = Visibility.Collapsed;
            SetWorkingDirectoryEnabled(true);
            HideRenameButton();
            UpdateScrollArrowsVisibility();
            UpdateInputActionButtons();

            // The confirmation notice is added only for the first bind while this flag is unset.
            // Later binds show the folder preview instead.
            if (_workingDirectorySelectionSent)
            {
                await ShowWorkingDirectoryPreviewAsync();
            }
            else
            {
                _workingDirectorySelectionSent = true;
                var welcome = new ChatMessage
                {
                    Timestamp = DateTime.Now,
                    Role = "assistant",
                    Message = "LORDAVIO AI的文件夹功能仅限处理小型代码项目，可读取目录树并按指令修改或新建文件，请谨慎处理您的重要文件。",
                    ModelLabel = "确认",
                    IsSuccess = true,
                    IsFileOperationSummary = true,
                    WorkingDirectory = _workingDirectoryFolder.Name,
                    WorkingDirectoryCount = 0
                };
                // History was cleared above, so this is normally empty. A synthetic user entry is
                // added so the assistant notice does not open the history.
                if (_chatHistory.Count == 0)
                {
                    _chatHistory.Add(new ChatMessage
                    {
                        Timestamp = DateTime.Now,
                        Role = "user",
                        Message = $"用户选择了目录：{folder.Name}"
                    });
                }
                _chatHistory.Add(welcome);
                UpdateChatDisplay();
                _ = SaveCurrentSessionToStorageAsync();
            }
        }

        private async Task RestoreWorkingDirectoryAsync()
        {
            if (string.IsNullOrWhiteSpace(_workingDirectoryPath))
                return;

            try
            {
                var accessList = StorageApplicationPermissions.FutureAccessList;
                StorageFolder folder = null;
                // The access-list token is tried first. The raw path is only a fallback, which may
                // fail without a stored permission; any failure leaves the folder unbound.
                if (accessList.ContainsItem(WorkingDirectoryAccessToken))
                {
                    folder = await accessList.GetFolderAsync(WorkingDirectoryAccessToken);
                }

                if (folder == null)
                {
                    var expandedPath = Environment.ExpandEnvironmentVariables(_workingDirectoryPath);
                    // A relative path, after environment-variable expansion, is resolved against
                    // the process's current directory.
                    if (!Path.IsPathRooted(expandedPath))
                        expandedPath = Path.GetFullPath(expandedPath);

                    folder = await StorageFolder.GetFolderFromPathAsync(expandedPath);
                }

                await BindWorkingDirectoryAsync(folder);
            }
            catch
            {
            }
        }

        // ── 作业目录按钮事件 ─────────────────────────────────

        private async void OpenWorkingDirectoryButton_Click(object sender, RoutedEventArgs e)
        {
            if (_workingDirectoryFolder == null)
            {
                await ShowErrorDialogAsync("当前没有绑定工作目录");
                return;
            }

            // The first click while a scan is pending only reopens the folder and marks the page
            // as awaiting the user's return. Later clicks fall through and create a new scan.
            if (_pendingWorkingDirectoryScan != null && !_awaitingWorkingDirectoryReturn)
            {
                _awaitingWorkingDirectoryReturn = true;
                await LocalComputerService.OpenFolderAsync(_workingDirectoryFolder);
                return;
            }

            var currentPath = GetWorkingDirectoryPath(_workingDirectoryFolder);
            // Equality is case-insensitive, matching Windows path rules. An empty last-output path
            // never counts as the same directory.
            if (string.Equals(currentPath, _lastOutputWorkingDirectoryPath, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(_lastOutputWorkingDirectoryPath))
            {
                var reselect = await ShowSameWorkingDirectorySelectionDialogAsync();
                if (reselect)
                {
                    // Passing nulls is acceptable because that handler ignores its arguments. It
                    // does nothing unless a scan is already pending, which is not set at this
                    // point on the first open.
                    ReselectWorkingDirectoryButton_Click(null, null);
                    return;
                }
            }

            _pendingWorkingDirectoryScan = new WorkingDirectoryScan
            {
                Root = _workingDirectoryFolder,
                DirName = _workingDirectoryFolder.DisplayName ?? _workingDirectoryFolder.Name
            };
            _awaitingWorkingDirectoryReturn = false;

            var opened = await LocalComputerService.OpenFolderAsync(_workingDirectoryFolder);
            if (!opened)
            {
                _pendingWorkingDirectoryScan = null;
                WorkingDirectoryStatusText.Text = "输出目录位置工具打开失败，请重试";
                WorkingDirectoryStatusText.Visibility = Visibility.Visible;
            }
        }

        private async void ReselectWorkingDirectoryButton_Click(object sender, RoutedEventArgs e)
        {
            // Reselecting only makes sense after an open has created a pending scan. Otherwise the
            // click is ignored.
            if (_pendingWorkingDirectoryScan == null)
                return;

            _awaitingWorkingDirectoryReturn = false;

            await BindWorkingDirectoryAsync();
        }

        private void ClearWorkingDirectoryButton_Click(object sender, RoutedEventArgs e)
        {
            _ = ClearWorkingDirectoryAsync();
        }

        private async Task ClearWorkingDirectoryAsync()
        {
            // Running media generation and hidden server tasks are cancelled before the state is
            // reset, so their results do not land in the cleared chat.
            await CancelMediaGenerationForStateChangeAsync();
            CancelHiddenServerTaskForStateChange();

            _pendingWorkingDirectoryScan = null;
            _awaitingWorkingDirectoryReturn = false;

            _conversationMode = "chat";
            _rememberedWorkingDirectoryFolder = null;
            _workingDirectoryFolder = null;
            // When DuplicateCurrentSessionName is set, a temporary id is used instead of null.
            _currentSessionId = DuplicateCurrentSessionName ? CreateTemporarySessionId() : null;
            _isContinuationConversation = false;

            _chatHistory.Clear();
            _messages.Clear();

            UpdateChatDisplay();
            WorkingDirectoryStatusText.Visibility = Visibility.Collapsed;
            WelcomeSectionPanel.Visibility = Visibility.Visible;
            UpdateScrollArrowsVisibility();
        }

        private async void ShowModeSwitchHint(string message)
        {
            var hint = new ChatMessage
            {
                Message = message,
                ModelLabel = "提示",
                IsSuccess = false,
                IsModeSwitchHint = true,
                ShowInMainChat = true
            };
            // The same thing happens whether or not messages exist. The hint is added to _messages
            // only, not _chatHistory, so it is not part of the conversation history.
            if (_messages.Count == 0)
            {
                _messages.Add(hint);
                UpdateChatDisplay();
                await ScrollToBottomAsync();
                return;
            }

            _messages.Add(hint);
            UpdateChatDisplay();
            await ScrollToBottomAsync();
        }
    }
}
