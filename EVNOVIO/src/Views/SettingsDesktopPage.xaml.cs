/*
 * Shows and edits the desktop-program settings: pet options, main-window close behaviour, system
 * selection tools, auto-start and the helper's admin mode. On each navigation, OnNavigatedTo
 * writes values from ServerConfig into the controls while _isLoading is set. It then starts three
 * asynchronous loads that ask CommandBridgeService or SelectionBridgeService for state held by the
 * helper process. Toggle and selection handlers save changes back to ServerConfig or send them to
 * the helper. Helper-backed switches are reverted when a call fails, and each programmatic IsOn
 * write is wrapped in a suppress flag so that it does not re-enter its own handler.
 */
using EVNOVIO.Models;
using EVNOVIO.Services;
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    public sealed partial class SettingsDesktopPage : Page
    {
        /// <summary>
        /// True only while OnNavigatedTo copies stored values into controls; each of those writes
        /// raises SelectionChanged or Toggled, and every handler returns early on this flag so the
        /// values are not written back to config or pushed to the helper.
        /// </summary>
        private bool _isLoading = false;
        /// <summary>
        /// Each suppress flag is raised around one programmatic IsOn assignment so the matching
        /// Toggled handler ignores that change instead of treating it as a user action and calling
        /// the helper again.
        /// </summary>
        private bool _suppressAutoStartToggled = false;
        private bool _suppressSelectionToggled = false;
        private bool _suppressAdminModeToggled = false;
        /// <summary>
        /// Set by either selection toggle handler; both status refresh routines check it after
        /// their waits and return without touching the status text, so an older query result cannot
        /// replace the outcome of the user's own change.
        /// </summary>
        private bool _selectionUserChanged = false;
        /// <summary>
        /// The explain/translate pair last confirmed by config load or by a successful
        /// SetStateAsync; it decides whether a warning is wanted and is the fallback when
        /// RevertSelectionTogglesAsync cannot read the real state.
        /// </summary>
        private bool _lastKnownExplain = false;
        private bool _lastKnownTranslate = false;
        private bool _suppressPetEnabledToggled = false;

        public SettingsDesktopPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            SettingsPageNavigation.SetTitle("桌面程序");
            // Must be set before the assignments below, because each one fires its control's
            // change handler synchronously.
            _isLoading = true;
            LocalizeMainWindowCloseBehavior();
            // Index 0 means keep running after the main window closes and index 1 means exit;
            // MainWindowCloseBehaviorComboBox_SelectionChanged reverses this by storing
            // SelectedIndex == 0.
            MainWindowCloseBehaviorComboBox.SelectedIndex = ServerConfig.GetKeepRunningAfterMainWindowClose() ? 0 : 1;
            // When the command bridge is unsupported, the stored choice is still shown but cannot
            // be changed.
            MainWindowCloseBehaviorComboBox.IsEnabled = CommandBridgeService.IsSupported;
            PetEnabledToggleSwitch.IsOn = ServerConfig.GetPetEnabled();
            SelectPetSize(ServerConfig.GetPetSize());
            PetAlwaysOnTopToggleSwitch.IsOn = ServerConfig.GetPetAlwaysOnTop();
            PetAnimEnabledToggleSwitch.IsOn = ServerConfig.GetPetAnimEnabled();
            SelectPetClickAction(ServerConfig.GetPetClickAction());
            SelectPetChatterFrequency(ServerConfig.GetPetChatterFrequency());
            SelectPetBubbleCorner(ServerConfig.GetPetBubbleCorner());
            _isLoading = false;
            // Removing before adding keeps exactly one subscription even if the same page instance
            // is navigated to repeatedly; OnNavigatedFrom removes it again.
            PetBridgeService.PetVisibilityChanged -= PetBridgeService_PetVisibilityChanged;
            PetBridgeService.PetVisibilityChanged += PetBridgeService_PetVisibilityChanged;
            // The three loads are not awaited and run after _isLoading is cleared, interleaving at
            // their awaits; LoadAutoStartStateAsync would return immediately if _isLoading were
            // still true.
            _ = LoadAutoStartStateAsync();
            _ = LoadSelectionStateAsync();
            _ = LoadAdminModeStateAsync();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            PetBridgeService.PetVisibilityChanged -= PetBridgeService_PetVisibilityChanged;
        }

        /// <summary>
        /// Runs the update through the page's dispatcher before touching the switch, and sets IsOn
        /// under _suppressPetEnabledToggled so that mirroring the pet's visibility does not save
        /// config or notify the helper a second time.
        /// </summary>
        private void PetBridgeService_PetVisibilityChanged(object? sender, bool visible)
        {
            _ = this.Dispatcher.RunAsync(
                Windows.UI.Core.CoreDispatcherPriority.Normal,
                () =>
                {
                    if (_isLoading) return;
                    _suppressPetEnabledToggled = true;
                    PetEnabledToggleSwitch.IsOn = visible;
                    _suppressPetEnabledToggled = false;
                });
        }

        /// <summary>
        /// Switches show the stored values at once; the hook query follows and only updates the
        /// status text.
        /// </summary>
        private async System.Threading.Tasks.Task LoadSelectionStateAsync()
        {
            _lastKnownExplain = ServerConfig.GetSelectionExplainEnabled();
            _lastKnownTranslate = ServerConfig.GetSelectionTranslateEnabled();
            _suppressSelectionToggled = true;
            SelectionExplainToggleSwitch.IsOn = _lastKnownExplain;
            SelectionTranslateToggleSwitch.IsOn = _lastKnownTranslate;
            _suppressSelectionToggled = false;
            // 启动时和每次进入设置页时都重新读一次钩子线程是否还活着。
            await RefreshSelectionStatusAsync();
        }

        /// <summary>
        /// Makes up to three queries with 1.5 s between them, stopping at the first result that
        /// succeeds and reports Running. For example, a failure then a running result costs one
        /// delay; three failures cost two delays, about 3 s. A warning appears only when at least
        /// one feature is wanted: an unreachable helper gives the communication message, a
        /// reachable but stopped hook gives the not-running message, and otherwise the text is
        /// cleared and collapsed.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshSelectionStatusAsync()
        {
            CommandBridgeService.SelectionFeatureStateResult? last = null;
            // 开关点击后如果钩子刚好在重连/重启，稍等一次能自动变成“正在运行”，不用让用户来回切换页面。
            for (int attempt = 0; attempt < 3; attempt++)
            {
                last = await SelectionBridgeService.Instance.GetStateAsync();
                if (last != null && last.Success && last.Running) break;
                if (attempt < 2)
                    await System.Threading.Tasks.Task.Delay(1500);
            }
            // Checked only after all attempts, so a toggle made during the up-to-3 s wait discards
            // this whole result.
            if (_selectionUserChanged) return; // 用户正在操作，别用旧结果覆盖
            bool wanted = _lastKnownExplain || _lastKnownTranslate;
            bool hookUnreachable = last == null || !last.Success;
            bool running = last != null && last.Running;
            string statusText = string.Empty;
            if (wanted && hookUnreachable)
            {
                statusText = "无法与划词辅助进程通信。请稍后重试，或重启 LORDAVIO LORLEVEL。";
            }
            else if (wanted && !running)
            {
                statusText = "划词钩子未在运行。请完全关闭 LORDAVIO LORLEVEL（包括托盘里的 BelleNix 进程）后重新打开，再试一次。";
            }
            SelectionStatusTextBlock.Text = statusText;
            SelectionStatusTextBlock.Visibility = string.IsNullOrEmpty(statusText) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Waits 3 s and then runs the full refresh with its own retries, so the last check can
        /// land about 6 s after the user's action. Exceptions are swallowed because callers discard
        /// the returned task.
        /// </summary>
        private async System.Threading.Tasks.Task DelayRefreshSelectionStatusAsync()
        {
            // 冷启动钩子可能在用户操作后的几秒才重启完成，过后再查一次。
            try
            {
                await System.Threading.Tasks.Task.Delay(3000);
                if (_selectionUserChanged) return;
                await RefreshSelectionStatusAsync();
            }
            catch { }
        }

        /// <summary>
        /// Both selection handlers share ApplySelectionStateAsync, which reads both switches, so
        /// either toggle sends the complete explain/translate pair.
        /// </summary>
        private async void SelectionExplainToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_isLoading || _suppressSelectionToggled) return;
            _selectionUserChanged = true;
            await ApplySelectionStateAsync();
        }

        private async void SelectionTranslateToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_isLoading || _suppressSelectionToggled) return;
            _selectionUserChanged = true;
            await ApplySelectionStateAsync();
        }

        private async System.Threading.Tasks.Task ApplySelectionStateAsync()
        {
            var explain = SelectionExplainToggleSwitch.IsOn;
            var translate = SelectionTranslateToggleSwitch.IsOn;

            // Both switches stay disabled for the whole call, including any revert dialog, so a
            // second click cannot start an overlapping SetStateAsync; the finally block re-enables
            // them on every path.
            SelectionExplainToggleSwitch.IsEnabled = false;
            SelectionTranslateToggleSwitch.IsEnabled = false;
            try
            {
                var selectionResult = await SelectionBridgeService.Instance.SetStateAsync(explain, translate);
                if (selectionResult.Success)
                {
                    // Stores the values the helper reports back rather than the requested ones,
                    // and persists them to config only on success.
                    _lastKnownExplain = selectionResult.Explain;
                    _lastKnownTranslate = selectionResult.Translate;
                    ServerConfig.SetSelectionExplainEnabled(selectionResult.Explain);
                    ServerConfig.SetSelectionTranslateEnabled(selectionResult.Translate);
                    // 这里主动检查一次，提前告诉用户状态（进入页面时的 LoadSelectionStateAsync 也会复查）。
                    bool wanted = selectionResult.Explain || selectionResult.Translate;
                    // The unreachable-helper message is not needed here because Success is already
                    // true; only the Running flag of the set result decides the warning.
                    SelectionStatusTextBlock.Text = wanted && !selectionResult.Running
                        ? "划词钩子未在运行。请完全关闭 LORDAVIO LORLEVEL（包括托盘里的 BelleNix 进程）后重新打开，再试一次。"
                        : string.Empty;
                    SelectionStatusTextBlock.Visibility = wanted && !selectionResult.Running
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    if (wanted && !selectionResult.Running)
                    {
                        // 有时 IPC 刚恢复、钩子线程还在启动中；过几秒再查一次，给个更好的提示。
                        _ = DelayRefreshSelectionStatusAsync();
                    }
                    // Skips the revert below; the finally block still re-enables the switches.
                    return;
                }

                // A failed result with a null Error falls back to a generic message.
                await RevertSelectionTogglesAsync(selectionResult.Error ?? "无法更新系统划词功能状态，请确认辅助进程正在运行。");
            }
            catch (Exception ex)
            {
                await RevertSelectionTogglesAsync(ex.Message);
            }
            finally
            {
                SelectionExplainToggleSwitch.IsEnabled = true;
                SelectionTranslateToggleSwitch.IsEnabled = true;
            }
        }

        /// <summary>
        /// The switches are set from a fresh GetStateAsync when that succeeds, otherwise from the
        /// last known pair. For example, if the user turns explain on and both Set and Get fail,
        /// explain returns to _lastKnownExplain. The dialog is awaited, so the caller's finally
        /// block, and re-enabling the switches, waits until it is closed.
        /// </summary>
        private async System.Threading.Tasks.Task RevertSelectionTogglesAsync(string message)
        {
            // 接口失败时回退到接口返回的真实状态，而不是用户刚刚点击的值。
            var snapshot = await SelectionBridgeService.Instance.GetStateAsync();
            _suppressSelectionToggled = true;
            SelectionExplainToggleSwitch.IsOn = snapshot.Success ? snapshot.Explain : _lastKnownExplain;
            SelectionTranslateToggleSwitch.IsOn = snapshot.Success ? snapshot.Translate : _lastKnownTranslate;
            _suppressSelectionToggled = false;
            await new ContentDialog
            {
                Title = "划词功能设置失败",
                Content = message,
                CloseButtonText = "确定"
            }.ShowAsync();
        }

        // ---------- 系统开机自启 ----------
        private async System.Threading.Tasks.Task LoadAutoStartStateAsync()
        {
            if (_isLoading) return;
            // The switch stays disabled until a read succeeds; after three failed attempts it
            // remains disabled and only the description shows the error.
            AutoStartToggleSwitch.IsEnabled = false;
            try
            {
                CommandBridgeService.AutoStartResult? lastResult = null;
                // 冷启动时辅助进程可能还没起来；短暂重试，避免设置页误报"未就绪"。
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    lastResult = await CommandBridgeService.Instance.GetAutoStartEnabledAsync();
                    if (lastResult != null && lastResult.Success) break;
                    if (attempt < 2)
                        await System.Threading.Tasks.Task.Delay(3000);
                }
                if (lastResult != null && lastResult.Success)
                {
                    _suppressAutoStartToggled = true;
                    AutoStartToggleSwitch.IsOn = lastResult.Enabled;
                    _suppressAutoStartToggled = false;
                    AutoStartToggleSwitch.IsEnabled = true;
                }
                else
                {
                    // A null result or a null Error both produce the fallback error text.
                    AutoStartDescriptionTextBlock.Text = "无法读取开机自启状态：" + (lastResult?.Error ?? "未知错误");
                }
            }
            catch (Exception ex)
            {
                AutoStartDescriptionTextBlock.Text = "无法读取开机自启状态：" + ex.Message;
            }
        }

        private async void AutoStartToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_isLoading || _suppressAutoStartToggled) return;
            var enable = AutoStartToggleSwitch.IsOn;
            AutoStartToggleSwitch.IsEnabled = false;
            try
            {
                var result = await CommandBridgeService.Instance.SetAutoStartEnabledAsync(enable);
                // On a failed result the switch is flipped back to its previous position and the
                // error is shown both in the description and in a dialog.
                if (!result.Success)
                {
                    _suppressAutoStartToggled = true;
                    AutoStartToggleSwitch.IsOn = !enable;
                    _suppressAutoStartToggled = false;
                    AutoStartDescriptionTextBlock.Text = "开机自启设置失败：" + result.Error;
                    await new ContentDialog
                    {
                        Title = "开机自启设置失败",
                        Content = result.Error,
                        CloseButtonText = "确定"
                    }.ShowAsync();
                }
            }
            catch (Exception ex)
            {
                // 辅助进程未就绪或 IPC 通信异常时的兜底处理。
                AutoStartDescriptionTextBlock.Text = "开机自启设置失败：" + ex.Message;
            }
            finally
            {
                AutoStartToggleSwitch.IsEnabled = true;
            }
        }

        // ---------- 辅助程序管理员模式 ----------
        private async System.Threading.Tasks.Task LoadAdminModeStateAsync()
        {
            // Makes a single attempt; any failure or exception leaves the switch unchanged and
            // shows nothing.
            try
            {
                var result = await CommandBridgeService.Instance.GetAdminModeAsync();
                if (result.Success)
                {
                    _suppressAdminModeToggled = true;
                    HelperAdminModeToggleSwitch.IsOn = result.Enabled;
                    _suppressAdminModeToggled = false;
                }
            }
            catch { }
        }

        private async void HelperAdminModeToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_isLoading || _suppressAdminModeToggled) return;
            var enable = HelperAdminModeToggleSwitch.IsOn;
            HelperAdminModeToggleSwitch.IsEnabled = false;
            try
            {
                var result = await CommandBridgeService.Instance.SetAdminModeAsync(enable);
                // Unlike auto-start, both a failed result and an exception revert the switch to
                // the previous position and show a dialog.
                if (!result.Success)
                {
                    _suppressAdminModeToggled = true;
                    HelperAdminModeToggleSwitch.IsOn = !enable;
                    _suppressAdminModeToggled = false;
                    await new ContentDialog
                    {
                        Title = "管理员模式设置失败",
                        Content = result.Error ?? "无法更新辅助程序管理员模式。",
                        CloseButtonText = "确定"
                    }.ShowAsync();
                }
            }
            catch (Exception ex)
            {
                _suppressAdminModeToggled = true;
                HelperAdminModeToggleSwitch.IsOn = !enable;
                _suppressAdminModeToggled = false;
                await new ContentDialog
                {
                    Title = "管理员模式设置失败",
                    Content = ex.Message,
                    CloseButtonText = "确定"
                }.ShowAsync();
            }
            finally
            {
                HelperAdminModeToggleSwitch.IsEnabled = true;
            }
        }
        // ---------- 桌宠设置 ----------
        private void PetEnabledToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            // _suppressPetEnabledToggled is set while PetBridgeService_PetVisibilityChanged
            // mirrors the pet's own visibility, and this check stops that change from being echoed
            // back.
            if (_isLoading || _suppressPetEnabledToggled) return;
            var enabled = PetEnabledToggleSwitch.IsOn;
            ServerConfig.SetPetEnabled(enabled);
            PetBridgeService.Instance.PushConfigAsync();
            // The helper is told "idle" when the pet is turned on and "hide" when it is turned
            // off.
            _ = CommandBridgeService.Instance.NotifyPetStateAsync(enabled ? "idle" : "hide");
        }

        /// <summary>
        /// Matches the stored number against each item's Tag text. A size with no matching Tag,
        /// such as 160, falls back to the second item.
        /// </summary>
        private void SelectPetSize(int size)
        {
            foreach (var item in PetSizeComboBox.Items)
            {
                if (item is ComboBoxItem cbi && cbi.Tag?.ToString() == size.ToString())
                {
                    PetSizeComboBox.SelectedItem = cbi;
                    return;
                }
            }
            PetSizeComboBox.SelectedIndex = 1;
        }

        private void SelectPetClickAction(string action)
        {
            // Falls back to the first item when no Tag equals the stored action.
            foreach (var item in PetClickActionComboBox.Items)
            {
                if (item is ComboBoxItem cbi && cbi.Tag?.ToString() == action)
                {
                    PetClickActionComboBox.SelectedItem = cbi;
                    return;
                }
            }
            PetClickActionComboBox.SelectedIndex = 0;
        }

        private void PetSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;
            if (PetSizeComboBox.SelectedItem is not ComboBoxItem cbi) return;
            // Only Tags "128" and "256" are recognised; any other Tag, including a null one, saves
            // 192.
            var size = 192;
            if (cbi.Tag?.ToString() == "128") size = 128;
            else if (cbi.Tag?.ToString() == "256") size = 256;
            ServerConfig.SetPetSize(size);
            PetBridgeService.Instance.PushConfigAsync();
        }

        private void PetAlwaysOnTopToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            ServerConfig.SetPetAlwaysOnTop(PetAlwaysOnTopToggleSwitch.IsOn);
            PetBridgeService.Instance.PushConfigAsync();
        }

        private void PetAnimEnabledToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            ServerConfig.SetPetAnimEnabled(PetAnimEnabledToggleSwitch.IsOn);
            PetBridgeService.Instance.PushConfigAsync();
        }

        private void PetClickActionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;
            if (PetClickActionComboBox.SelectedItem is not ComboBoxItem cbi) return;
            // A null Tag saves "main".
            ServerConfig.SetPetClickAction(cbi.Tag?.ToString() ?? "main");
            PetBridgeService.Instance.PushConfigAsync();
        }

        private void SelectPetChatterFrequency(string frequency)
        {
            foreach (var item in PetChatterFrequencyComboBox.Items)
            {
                if (item is ComboBoxItem cbi && cbi.Tag?.ToString() == frequency)
                {
                    PetChatterFrequencyComboBox.SelectedItem = cbi;
                    return;
                }
            }
            // An unmatched frequency selects the second item.
            PetChatterFrequencyComboBox.SelectedIndex = 1;
        }

        private void PetChatterFrequencyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;
            if (PetChatterFrequencyComboBox.SelectedItem is not ComboBoxItem cbi) return;
            // Only saves to config; unlike the other pet settings, this change does not call
            // PushConfigAsync.
            ServerConfig.SetPetChatterFrequency(cbi.Tag?.ToString() ?? "local");
        }

        private void SelectPetBubbleCorner(string corner)
        {
            foreach (var item in PetBubbleCornerComboBox.Items)
            {
                if (item is ComboBoxItem cbi && cbi.Tag?.ToString() == corner)
                {
                    PetBubbleCornerComboBox.SelectedItem = cbi;
                    return;
                }
            }
            // An unmatched corner selects the first item.
            PetBubbleCornerComboBox.SelectedIndex = 0;
        }

        private void PetBubbleCornerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;
            if (PetBubbleCornerComboBox.SelectedItem is not ComboBoxItem cbi) return;
            // A null Tag saves "rounded", and the change is then pushed to the pet.
            ServerConfig.SetPetBubbleCorner(cbi.Tag?.ToString() ?? "rounded");
            PetBridgeService.Instance.PushConfigAsync();
        }
        /// <summary>
        /// Chooses the header and item texts through UiText.Get, which takes three language
        /// variants. The item tagged "resident" gets the keep-running text and every other item
        /// gets the exit text.
        /// </summary>
        private void LocalizeMainWindowCloseBehavior()
        {
            MainWindowCloseBehaviorComboBox.Header = UiText.Get("关闭主窗口后", "When the main window closes", "關閉主視窗後");
            foreach (var item in MainWindowCloseBehaviorComboBox.Items)
            {
                if (item is ComboBoxItem cbi)
                {
                    cbi.Content = cbi.Tag?.ToString() == "resident"
                        ? UiText.Get("保留划词、翻译和系统托盘（默认）", "Keep selection tools, translation and the system tray (default)", "保留劃詞、翻譯及系統匣（預設）")
                        : UiText.Get("退出应用和辅助程序", "Exit the app and helper", "結束應用程式及輔助程式");
                }
            }
            // The hint is found by position: it must be a TextBlock placed immediately after the
            // combo box in the same Panel; with any other layout the hint text is left unchanged.
            if (MainWindowCloseBehaviorComboBox.Parent is Panel panel)
            {
                var index = panel.Children.IndexOf(MainWindowCloseBehaviorComboBox);
                if (index >= 0 && index + 1 < panel.Children.Count && panel.Children[index + 1] is TextBlock hint)
                {
                    hint.Text = UiText.Get("常驻模式会保留后台处理服务；点击系统托盘图标可重新打开主窗口。托盘中的“退出”始终结束应用和辅助程序。", "Resident mode keeps background processing available. Click the system tray icon to reopen the main window. Exit in the tray always stops both the app and helper.", "常駐模式會保留背景處理服務；點選系統匣圖示可重新開啟主視窗。系統匣中的「結束」一律結束應用程式及輔助程式。");
                }
            }
        }

        private void MainWindowCloseBehaviorComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A negative index means nothing is selected, so nothing is saved.
            if (_isLoading || MainWindowCloseBehaviorComboBox.SelectedIndex < 0) return;
            ServerConfig.SetKeepRunningAfterMainWindowClose(MainWindowCloseBehaviorComboBox.SelectedIndex == 0);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Going back only happens when the frame has a page to return to; otherwise the click
            // does nothing.
            if (Frame.CanGoBack)
                Frame.GoBack();
        }
    }
}
