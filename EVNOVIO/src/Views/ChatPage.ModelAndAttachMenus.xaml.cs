/*
 * Drives the chat page's model selector and attach menu. Layout helpers move button panels and
 * switch the model button between icon and name as the window width crosses 480. Model ids map to
 * display names, with configured custom APIs taking priority, and custom-model entries are rebuilt
 * in both the flyout and the desktop panel. Menu taps are routed by their Tag to attachment,
 * paste, compression, model or toggle handlers. Toggle switches, menu labels and desktop buttons
 * are refreshed from ServerConfig and the working-directory state, and the
 * _syncingAttachMenuToggles flag stops programmatic switch changes from re-running the Toggled
 * handlers.
 */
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
            // The ActualWidth > 0 check keeps an unmeasured page (width 0) from counting as
            // narrow, so only a mobile device or a measured width under 480 gives the stacked
            // layout; for example, 400 is narrow, while 0 is narrow only on mobile.
            var narrow = IsMobileDevice || (ActualWidth > 0 && ActualWidth < 480);
            ApplyPreviewLayout(WorkingDirectoryButtonsPanel, narrow);
            ApplyPreviewLayout(ToolPermissionButtonsPanel, narrow);
        }

        /// <summary>
        /// Positions the panel through Grid attached properties: narrow puts it in row 1 across
        /// three columns with a top gap, and wide puts it in row 0, column 2, with a left gap.
        /// </summary>
        private static void ApplyPreviewLayout(StackPanel buttonsPanel, bool narrow)
        {
            if (narrow)
            {
                // 窄窗口：按钮移到下方一行
                Grid.SetRow(buttonsPanel, 1);
                Grid.SetColumn(buttonsPanel, 0);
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
            // Unlike UpdatePreviewLayout, this ignores IsMobileDevice and depends only on the
            // measured width.
            var narrow = ActualWidth > 0 && ActualWidth < 480;
            // In narrow mode the button shows a single Segoe MDL2 Assets glyph in place of the
            // model name, so the font family and size must change together with the content.
            ModelSelectorButton.Content = narrow ? "\uE8F2" : _selectedModelDisplayName;
            ModelSelectorButton.FontFamily = narrow
                ? new FontFamily("Segoe MDL2 Assets")
                : new FontFamily("Segoe UI");
            ModelSelectorButton.FontSize = narrow ? 16 : 12;
            // The tooltip always carries the full model name, so it stays readable when the button
            // shows only the icon.
            ToolTipService.SetToolTip(ModelSelectorButton, $"当前模型: {_selectedModelDisplayName}");
        }

        /// <summary>
        /// A configured custom API entry wins over the built-in table; otherwise the id is
        /// lower-cased, so "GPT-IMAGE-2" gives "GPT Image 2". Null becomes an empty string and,
        /// like any unknown id, falls through to the generic default name.
        /// </summary>
        private static string GetModelDisplayName(string model)
        {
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
            // Only these two ids count as image models; the comparison ignores case, and null
            // matches neither.
            return string.Equals(model, "gpt-image-2", StringComparison.OrdinalIgnoreCase)
                || string.Equals(model, "kolors-free", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsCustomApiConversation()
        {
            return _isCustomLocalChat || CustomApiConfig.IsCustomModelId(_selectedModel);
        }

        private void SynchronizeCustomModelMenuItem()
        {
            // ToList snapshots the matches before removal, because removing from Items while
            // enumerating it would invalidate the enumeration.
            foreach (var item in ModelSelectorFlyout.Items.OfType<MenuFlyoutItem>()
                .Where(item => CustomApiConfig.IsCustomModelId(item.Tag?.ToString())).ToList())
            {
                ModelSelectorFlyout.Items.Remove(item);
            }

            // The separator is always removed and re-added only when configured models exist, so
            // it ends up just above the rebuilt custom entries and repeated calls never duplicate
            // it.
            if (CustomModelSeparator != null)
                ModelSelectorFlyout.Items.Remove(CustomModelSeparator);

            if (_desktopModelPanel != null)
            {
                foreach (var button in _desktopModelPanel.Children.OfType<Button>()
                    .Where(button => CustomApiConfig.IsCustomModelId(button.Tag?.ToString())).ToList())
                {
                    // The label and check lookups are cleared together with the button so they
                    // hold no entries for buttons that left the panel.
                    _desktopMenuLabels.Remove(button);
                    _desktopMenuChecks.Remove(button);
                    _desktopModelPanel.Children.Remove(button);
                }
            }

            // Only configured entries are listed; an unconfigured custom API gets no menu item,
            // and the separator and header stay collapsed when none remain.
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
                item.Click += OnModelFlyoutSelected;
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

            // In a custom local chat only custom-model entries stay enabled; otherwise every entry
            // is enabled.
            foreach (var item in ModelSelectorFlyout.Items.OfType<MenuFlyoutItem>())
                item.IsEnabled = !_isCustomLocalChat || CustomApiConfig.IsCustomModelId(item.Tag?.ToString());

            if (_desktopModelPanel != null)
            {
                foreach (var button in _desktopModelPanel.Children.OfType<Button>())
                    button.IsEnabled = !_isCustomLocalChat || CustomApiConfig.IsCustomModelId(button.Tag?.ToString());
                // Selection marks are refreshed last, after the desktop buttons have been
                // recreated.
                UpdateDesktopModelMenuSelection();
            }
        }

        /// <summary>
        /// Translates a desktop menu button's Tag into the matching handler; any tag not listed
        /// here is treated as a model id and passed to OnModelFlyoutSelected.
        /// </summary>
        private void LegacyMenuButton_Click(object sender, RoutedEventArgs e)
        {
            var tag = (sender as Button)?.Tag?.ToString();
            if (string.IsNullOrEmpty(tag))
                return;

            if (tag == "file" || tag == "image")
            {
                // A fresh Button carrying only the tag is passed as the sender, so the receiving
                // handler sees the tag it expects.
                ChooseAttachment_Click(new Button { Tag = tag }, e);
                return;
            }

            if (tag == "clipboard")
            {
                Attachment_Paste(sender, null);
                return;
            }

            if (tag == "compress")
            {
                CompressContextButton_Click(sender, e);
                return;
            }

            if (tag == "local" || tag == "thinking_toggle" || tag == "internet_toggle" || tag == "auto_toggle")
            {
                // Maps desktop toggle tags to the names AttachToggleMenuItem_Click switches on,
                // for example "thinking_toggle" to "thinking" and "auto_toggle" to
                // "auto_compress"; "local" passes through unchanged.
                var menuTag = tag == "thinking_toggle" ? "thinking"
                    : tag == "internet_toggle" ? "internet"
                    : tag == "auto_toggle" ? "auto_compress"
                    : "local";
                AttachToggleMenuItem_Click(new Button { Tag = menuTag }, e);
                return;
            }

            OnModelFlyoutSelected(sender, e);
        }

        private void AttachButton_Click(object sender, RoutedEventArgs e)
        {
            // Switch states are refreshed each time the attach button is clicked; any exception
            // from that refresh is swallowed so it does not escape the click handler.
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
                Attachment_Paste(sender, null);
            }
            else if (tag == "file" || tag == "image")
            {
                ChooseAttachment_Click(new Button { Tag = tag }, e);
            }
        }

        private void AttachToggleMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var tag = (sender as FrameworkElement)?.Tag?.ToString();
            try
            {
                // The flyout is hidden before the state changes; a failure here, such as a missing
                // flyout, is ignored so the toggle still applies.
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
                    // ApplyLocalComputerToggleAsync a second time.
                    SetLocalComputerToggle(!LocalComputerToggleSwitch.IsOn);
                    _ = ApplyLocalComputerToggleAsync();
                    break;
                case "thinking":
                {
                    // Turning thinking mode on while the working directory is active remembers the
                    // folder, clears the attachment and shows a hint, which matches
                    // ThinkingModeToggleSwitch_Toggled; turning it off restores nothing.
                    var enable = !ServerConfig.GetThinkingModeEnabled();
                    if (enable && _workingDirectoryEnabled)
                    {
                        _rememberedWorkingDirectoryFolder = _workingDirectoryFolder;
                        _ = ClearWorkingDirectoryAttachment();
                        ShowModeSwitchHint("深度思考模式下无法进行文件操作，已自动关闭本地电脑");
                    }
                    ServerConfig.SetThinkingModeEnabled(enable);
                    break;
                }
                case "internet":
                    // Internet search is a plain inversion of the stored setting and shows no
                    // hint.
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

            // Runs for every tag, including unknown ones, so switches and labels always reflect
            // the stored settings after a tap.
            SynchronizeAttachMenuState();
        }

        private void AttachFlyout_Opened(object sender, object e)
        {
            try
            {
                // First pass: every open popup that holds a flyout presenter gets the shared
                // Windows 11 styling.
                if (Window.Current != null)
                {
                    foreach (var popup in VisualTreeHelper.GetOpenPopups(Window.Current))
                    {
                        var presenter = FindFlyoutPresenter(popup.Child);
                        if (presenter != null)
                            Windows11VisualStyleService.StyleFlyoutPresenter(presenter);
                    }
                }

                // Second pass, only when Control.CornerRadius exists and the OS build is 22000 or
                // higher: found presenters get a radius of 8. The whole method swallows
                // exceptions, so a styling failure never affects the opened flyout.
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

        /// <summary>
        /// Depth-first search that returns the first control whose runtime type name is exactly
        /// "FlyoutPresenter"; a null root yields null, and so does a tree with no match.
        /// </summary>
        private static Control FindFlyoutPresenter(DependencyObject root)
        {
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
            // With the flag set, the Toggled handlers return early, so assigning IsOn here writes
            // no settings and triggers no side effects.
            _syncingAttachMenuToggles = true;
            try
            {
                LocalComputerToggleSwitch.IsOn = _workingDirectoryEnabled;
                ThinkingModeToggleSwitch.IsOn = ServerConfig.GetThinkingModeEnabled();
                InternetSearchToggleSwitch.IsOn = ServerConfig.GetInternetSearchEnabled();
                AutoCompressToggleSwitch.IsOn = ServerConfig.GetAutoContextCompressionEnabled();
                CompressContextButton.IsEnabled = IsCustomApiConversation() && !_isStreaming && !_isSending && !_isCompressingContext;
            }
            finally
            {
                // Unlike the Set*Toggle helpers, this resets the flag to false rather than
                // restoring an earlier value.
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
                // A check mark is appended while the option is on, giving "本地电脑 ✓"; when off, the
                // text keeps its trailing space.
                LocalComputerMenuItem.Text = $"本地电脑 {(local ? "✓" : "")}";
                // Local computer can be toggled only when the service is supported and no message
                // is being sent or streamed.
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
            // Overrides the value set in SynchronizeAttachMenuState; if the menu item is absent,
            // the button ends up disabled.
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

        /// <summary>
        /// Saves and restores the previous flag value so that a call made while a sync is already
        /// running does not clear the guard early.
        /// </summary>
        private void SetLocalComputerToggle(bool isOn)
        {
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
            // Programmatic changes made under the sync flag are ignored; only user flips apply the
            // working-directory change.
            if (_syncingAttachMenuToggles)
                return;
            _ = ApplyLocalComputerToggleAsync();
        }

        private void ThinkingModeToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncingAttachMenuToggles)
                return;

            // 开启推理模式时，关闭本地电脑
            if (ThinkingModeToggleSwitch.IsOn && _workingDirectoryEnabled)
            {
                _rememberedWorkingDirectoryFolder = _workingDirectoryFolder;
                _ = ClearWorkingDirectoryAttachment();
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
            // The hint reports the state that was just stored.
            ServerConfig.SetAutoContextCompressionEnabled(AutoCompressToggleSwitch.IsOn);
            ShowModeSwitchHint(AutoCompressToggleSwitch.IsOn ? "已开启自动压缩上下文" : "已关闭自动压缩上下文");
        }

        private void AttachMenuRow_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            // Hover, press and release use overlay opacities of 0.08, 0.15 and 0.08, so releasing
            // returns the row to its hover shade.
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

            // Zero or negative opacity clears the highlight with a transparent brush and skips the
            // theme check.
            if (opacity <= 0)
            {
                row.Background = new SolidColorBrush(Colors.Transparent);
                return;
            }

            var isDark = row.ActualTheme == ElementTheme.Dark;
            // Opacity becomes the alpha byte, for example 0.08 gives round(20.4) = 20 and 0.15
            // gives round(38.25) = 38; the overlay is white on the dark theme and black on the
            // light one.
            var channel = (byte)Math.Round(255 * opacity);
            row.Background = new SolidColorBrush(isDark
                ? Color.FromArgb(channel, 255, 255, 255)
                : Color.FromArgb(channel, 0, 0, 0));
        }

        // ── 上下文自动压缩 ─────────────────────────────────────────

        // ── 作业目录按钮事件 ─────────────────────────────────

        private void ClearWorkingDirectoryButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing runs without awaiting, so the click returns at once.
            _ = ClearWorkingDirectoryAttachment();
        }

    }
}
