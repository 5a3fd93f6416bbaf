/*
 * Settings page that shows whether long-term memory is on and lets the user view, add, delete or
 * clear the saved memories. Loading happens once per page instance, on the first navigation: the
 * user config is fetched, the toggle is set from it, and the memory list is fetched only if memory
 * is enabled. Each user action calls ChatService, then rebuilds the list from the memories
 * returned in that result. After every await, the handlers check _isNavigatedAway so they stop
 * updating controls or showing dialogs once the page has been left.
 */
using Windows.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using EVNOVIO.Services;
using Windows.UI.Text;
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml;

namespace EVNOVIO.Views
{
    public sealed partial class SettingsMemoryPage : Page
    {
        /// <summary>
        /// Stays null until a fetch succeeds. EnsureUserConfigAsync retries the fetch, so the
        /// toggle still works after a failed first load.
        /// </summary>
        private UserConfig _userConfig;
        /// <summary>
        /// Set on OnNavigatedFrom and cleared on OnNavigatedTo. Code that resumes after an await
        /// checks it before touching the UI.
        /// </summary>
        private bool _isNavigatedAway;
        /// <summary>
        /// Keeps a repeated navigation to this same page instance from loading the settings again.
        /// </summary>
        private bool _hasLoaded;
        /// <summary>
        /// Starts true so the Toggled events raised by setting IsOn in code during the initial load
        /// are ignored. The toggle handler also sets it briefly around its own reverts.
        /// </summary>
        private bool _isLoading = true;

        public SettingsMemoryPage()
        {
            this.InitializeComponent();
        }

        protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            _isNavigatedAway = false;

            SettingsPageNavigation.SetTitle("LORLEVEL 记忆");
            if (!_hasLoaded)
            {
                _hasLoaded = true;
                // The call is not awaited. Navigation finishes right away while the config and
                // memories load in the background.
                LoadSettingsAsync();
            }
        }

        protected override void OnNavigatedFrom(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            _isNavigatedAway = true;
        }

        private async Task LoadSettingsAsync()
        {
            try
            {
                var result = await ChatService.Instance.GetUserConfigAsync();
                // If the user left while the request was running, returning here still reaches the
                // finally block, so _isLoading is cleared.
                if (_isNavigatedAway) return;

                _userConfig = result.Config;
                if (_userConfig == null)
                {
                    await ShowMessageAsync("LORLEVEL 记忆不可用", result.ErrorMessage ?? "无法加载记忆设置，请检查网络后重试。");
                    return;
                }

                // _isLoading is still true at this point, so this assignment does not trigger a
                // save through LongMemoryToggleSwitch_Toggled.
                LongMemoryToggleSwitch.IsOn = _userConfig.LongMemoryEnabled;
                UpdateMemoryControls();
                if (_userConfig.LongMemoryEnabled)
                {
                    await LoadMemoriesAsync();
                }
            }
            finally
            {
                // Runs on every exit path: missing config, navigation away, or an exception. After
                // that, user toggles are handled.
                _isLoading = false;
            }
        }

        /// <summary>
        /// Returns true when a config is available, using the cached one when present. Returns
        /// false if the page was left during the fetch, or after showing an error when the fetch
        /// gave no config.
        /// </summary>
        private async Task<bool> EnsureUserConfigAsync()
        {
            if (_userConfig != null)
            {
                return true;
            }

            var result = await ChatService.Instance.GetUserConfigAsync();
            if (_isNavigatedAway)
            {
                return false;
            }

            _userConfig = result.Config;
            if (_userConfig != null)
            {
                return true;
            }

            await ShowMessageAsync("LORLEVEL 记忆不可用", result.ErrorMessage ?? "无法加载记忆设置，请检查网络后重试。");
            return false;
        }

        /// <summary>
        /// The management panel follows the switch's current position, not the saved config value.
        /// </summary>
        private void UpdateMemoryControls()
        {
            MemoryManagementPanel.Visibility = LongMemoryToggleSwitch.IsOn
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private async Task LoadMemoriesAsync()
        {
            var result = await ChatService.Instance.GetUserMemoriesAsync();
            if (_isNavigatedAway) return;

            if (result.Success)
            {
                RenderMemories(result.Memories);
                return;
            }

            // On failure the old rows are removed and the empty-state text is shown before the
            // error dialog opens.
            RenderMemories(null);
            await ShowMessageAsync("加载记忆失败", result.ErrorMessage ?? "无法加载长期记忆，请检查网络后重试。");
        }

        /// <summary>
        /// Rebuilds the list from scratch. A null or empty list shows the empty-state text and
        /// disables the clear button. Otherwise each memory becomes a row with wrapping text in a
        /// star-width column and a delete button in an auto-width column.
        /// </summary>
        private void RenderMemories(List<UserMemory> memories)
        {
            MemoryListPanel.Children.Clear();

            var hasMemories = memories != null && memories.Count > 0;
            NoMemoriesTextBlock.Visibility = hasMemories ? Visibility.Collapsed : Visibility.Visible;
            ClearMemoriesButton.IsEnabled = hasMemories;

            if (!hasMemories) return;

            foreach (var memory in memories)
            {
                var text = new TextBlock
                {
                    Text = memory.Content,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };

                var deleteButton = new Button
                {
                    Content = "删除",
                    FontSize = 12,
                    MinWidth = 56,
                    Margin = new Thickness(8, 0, 0, 0),
                    Tag = memory
                };
                deleteButton.Click += DeleteMemoryButton_Click;
                Windows11VisualStyleService.StyleRoundedControl(deleteButton);

                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(text, 0);
                Grid.SetColumn(deleteButton, 1);
                row.Children.Add(text);
                row.Children.Add(deleteButton);

                MemoryListPanel.Children.Add(row);
            }
        }

        private async void LongMemoryToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;

            // If no config can be obtained, the switch is moved back without a save. With a null
            // config it ends up off, because of the ?? false.
            if (!await EnsureUserConfigAsync())
            {
                _isLoading = true;
                LongMemoryToggleSwitch.IsOn = _userConfig?.LongMemoryEnabled ?? false;
                _isLoading = false;
                return;
            }

            var isEnabled = LongMemoryToggleSwitch.IsOn;
            var previous = _userConfig.LongMemoryEnabled;
            // The model is updated before the save. If the save fails, the model and the switch
            // are both restored to previous.
            _userConfig.LongMemoryEnabled = isEnabled;

            // Disabling the switch blocks a second toggle while this save is still in progress.
            LongMemoryToggleSwitch.IsEnabled = false;
            try
            {
                var result = await ChatService.Instance.SaveUserConfigAsync(_userConfig);
                if (_isNavigatedAway) return;

                if (!result.Success)
                {
                    _userConfig.LongMemoryEnabled = previous;
                    // The _isLoading guard keeps this programmatic revert from re-entering the
                    // handler and saving again.
                    _isLoading = true;
                    LongMemoryToggleSwitch.IsOn = previous;
                    _isLoading = false;
                    await ShowMessageAsync("保存失败", result.ErrorMessage ?? "无法更新长期记忆设置，请检查网络后重试。");
                    return;
                }

                UpdateMemoryControls();
                // When memory is turned off, the list is hidden by UpdateMemoryControls but not
                // cleared.
                if (isEnabled)
                {
                    RenderMemories(result.Memories);
                }
            }
            finally
            {
                LongMemoryToggleSwitch.IsEnabled = true;
            }
        }

        private async void AddMemoryButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimming means text made only of whitespace adds nothing.
            var content = NewMemoryTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(content)) return;

            AddMemoryButton.IsEnabled = false;
            AddMemoryButton.Content = "正在添加...";
            try
            {
                var result = await ChatService.Instance.AddUserMemoryAsync(content);
                if (_isNavigatedAway) return;

                if (!result.Success)
                {
                    await ShowMessageAsync("添加记忆失败", result.ErrorMessage ?? "无法添加长期记忆，请检查网络后重试。");
                    return;
                }

                // The box is cleared only on success, so text that failed to add stays in place
                // for a retry.
                NewMemoryTextBox.Text = string.Empty;
                RenderMemories(result.Memories);
            }
            finally
            {
                AddMemoryButton.IsEnabled = true;
                AddMemoryButton.Content = "添加记忆";
            }
        }

        private async void DeleteMemoryButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not UserMemory memory) return;

            var dialog = new ContentDialog
            {
                Title = "删除记忆",
                Content = "确定要删除这条长期记忆吗？此操作无法撤销。",
                PrimaryButtonText = "删除",
                SecondaryButtonText = UiText.Get("取消", "Cancel", "取消"),
                DefaultButton = ContentDialogButton.Secondary
            };

            // The dialog defaults to the cancel button. Anything other than an explicit delete
            // choice stops here.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

            button.IsEnabled = false;
            try
            {
                var result = await ChatService.Instance.DeleteUserMemoryAsync(memory.Id);
                if (_isNavigatedAway) return;

                if (!result.Success)
                {
                    await ShowMessageAsync("删除记忆失败", result.ErrorMessage ?? "无法删除长期记忆，请检查网络后重试。");
                    return;
                }

                // On success the whole list is rebuilt, so this button is dropped. The finally
                // block then re-enables a control that is no longer shown.
                RenderMemories(result.Memories);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private async void ClearMemoriesButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ContentDialog
            {
                Title = "清空记忆",
                Content = "确定要清空全部长期记忆吗？此操作无法撤销。",
                PrimaryButtonText = "清空",
                SecondaryButtonText = UiText.Get("取消", "Cancel", "取消"),
                DefaultButton = ContentDialogButton.Secondary
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

            ClearMemoriesButton.IsEnabled = false;
            ClearMemoriesButton.Content = "正在清空...";
            try
            {
                var result = await ChatService.Instance.ClearUserMemoriesAsync();
                if (_isNavigatedAway) return;

                if (!result.Success)
                {
                    await ShowMessageAsync("清空记忆失败", result.ErrorMessage ?? "无法清空长期记忆，请检查网络后重试。");
                    return;
                }

                RenderMemories(result.Memories);
            }
            finally
            {
                ClearMemoriesButton.Content = "清空记忆";
                // This runs after RenderMemories, which also sets IsEnabled. The button is enabled
                // only while rows remain, one row per memory, so it stays disabled after a
                // successful clear and is restored if the clear failed.
                ClearMemoriesButton.IsEnabled = MemoryListPanel.Children.Count > 0;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (Frame.CanGoBack) Frame.GoBack();
        }

        /// <summary>
        /// The dialog only informs the user. It has a single close button and the call completes
        /// once the dialog is dismissed.
        /// </summary>
        private static async Task ShowMessageAsync(string title, string content)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                CloseButtonText = "确定",
            };
            await dialog.ShowAsync();
        }
    }
}
