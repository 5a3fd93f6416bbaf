/*
 * Loads the stored general preferences from ServerConfig into this page's controls when the page
 * is shown, and writes each later user change back through the control event handlers. While the
 * controls are being filled, `_isLoading` stays true, so the selection and toggle events raised by
 * that filling return without saving. Some handlers also apply the change right away to the
 * MainPage hosted in the window's root Frame. The Select helpers match a stored value against each
 * ComboBoxItem Tag and fall back to a fixed index when nothing matches.
 */
using System;
using System.Collections.Generic;
using EVNOVIO.Models;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    public sealed partial class SettingsGeneralPage : Page
    {
        /// <summary>
        /// True only for the duration of OnNavigatedTo; every handler checks it so that setting a
        /// control's value from stored config does not echo back into ServerConfig.
        /// </summary>
        private bool _isLoading;

        public SettingsGeneralPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            SettingsPageNavigation.SetTitle("通用");
            _isLoading = true;
            // Must run before SelectDefaultModel, because a stored custom model id can only be
            // matched once its ComboBoxItem has been added.
            SynchronizeCustomModelOption();
            SelectStartupDestination(ServerConfig.GetStartupDestination());
            CrfAutoImportToggleSwitch.IsOn = ServerConfig.GetCrfAutoImportEnabled();
            SelectDefaultModel(ServerConfig.GetDefaultModel());
            SelectChatFontSize(ServerConfig.GetChatFontSize());
            // The visibility change does not affect selection: SelectChatHistoryLimit does not
            // check visibility, so a stored limit equal to this hidden item's Tag still selects
            // it.
            FullChatHistoryLimitItem.Visibility = Services.DeviceCompatibilityService.UseDesktopWinUi
                ? Visibility.Visible
                : Visibility.Collapsed;
            SelectChatHistoryLimit(ServerConfig.GetChatHistoryLimit());
            EnterToSendCheckBox.IsChecked = ServerConfig.GetEnterToSendEnabled();
            var forcedLegacyMode = ServerConfig.Is14393CompatibilityModeForced();
            CompatibilityModeToggleSwitch.IsOn = ServerConfig.Get14393CompatibilityModeEnabled();
            // When the legacy mode is forced, the switch shows the stored value but cannot be
            // changed, so its Toggled handler is never reached from user input.
            CompatibilityModeToggleSwitch.IsEnabled = !forcedLegacyMode;
            CompatibilityModeDescriptionTextBlock.Text = forcedLegacyMode
                ? "当前系统为 Windows 10 build 14393，已强制开启且无法关闭。"
                : "开启后，双因素验证使用兼容输入界面，Markdown 删除线按普通文本显示。";
            SelectSidebarMenuFontSize(ServerConfig.GetSidebarMenuFontSizeMode());
            var forcedCompatibility = ServerConfig.Is14393CompatibilityModeForced();
            // A stored mode other than "dialog" or "inline" leaves both radio buttons unchecked;
            // neither is chosen as a default.
            DialogFolderNamingRadioButton.IsChecked = ServerConfig.GetFolderNamingMode() == "dialog";
            InlineFolderNamingRadioButton.IsChecked = ServerConfig.GetFolderNamingMode() == "inline";
            DialogFolderNamingRadioButton.IsEnabled = !forcedCompatibility;
            InlineFolderNamingRadioButton.IsEnabled = !forcedCompatibility;
            // Any stored value other than "collapsed" (including null) is normalized to "full"
            // before matching.
            SelectConversationHeightMode(
                UncategorizedConversationHeightComboBox,
                ServerConfig.GetUncategorizedConversationHeightMode() == "collapsed"
                    ? "collapsed"
                    : "full");
            SelectConversationHeightMode(
                PinnedConversationHeightComboBox,
                ServerConfig.GetPinnedConversationHeightMode() == "collapsed"
                    ? "collapsed"
                    : "full");
            // The stored profile string becomes a slider position 0 to 3; see
            // GetReasoningProfileSliderValue.
            ReasoningProfileSlider.Value = GetReasoningProfileSliderValue(ServerConfig.GetReasoningProfile());
            // Cleared last so that every assignment above is made with the guard active.
            _isLoading = false;
        }

        private void UncategorizedConversationHeightComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also ignores a null or non-ComboBoxItem selection, such as when the selection is
            // cleared.
            if (_isLoading || UncategorizedConversationHeightComboBox.SelectedItem is not ComboBoxItem item)
                return;

            ServerConfig.SetUncategorizedConversationHeightMode(item.Tag?.ToString());
            // The preference is always stored, but it is applied live only when the root Frame
            // currently shows MainPage; otherwise it takes effect whenever MainPage next reads it.
            if (Window.Current.Content is Frame { Content: MainPage mainPage })
            {
                // Any tag other than "collapsed" expands, matching the normalization used when
                // loading.
                if (item.Tag?.ToString() == "collapsed")
                {
                    mainPage.CollapseUncategorizedSection();
                }
                else
                {
                    mainPage.ExpandUncategorizedSection();
                }
            }
        }

        private void PinnedConversationHeightComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading || PinnedConversationHeightComboBox.SelectedItem is not ComboBoxItem item)
                return;

            ServerConfig.SetPinnedConversationHeightMode(item.Tag?.ToString());
            if (Window.Current.Content is Frame { Content: MainPage mainPage })
            {
                if (item.Tag?.ToString() == "collapsed")
                {
                    mainPage.CollapsePinnedSection();
                }
                else
                {
                    mainPage.ExpandPinnedSection();
                }
            }
        }

        private void DefaultModelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isLoading &&
                DefaultModelComboBox.SelectedItem is ComboBoxItem item)
            {
                ServerConfig.SetDefaultModel(item.Tag?.ToString());
            }
        }

        private void StartupDestinationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isLoading &&
                StartupDestinationComboBox.SelectedItem is ComboBoxItem item)
            {
                ServerConfig.SetStartupDestination(item.Tag?.ToString());
            }
        }

        private void CrfAutoImportToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_isLoading)
                return;

            ServerConfig.SetCrfAutoImportEnabled(CrfAutoImportToggleSwitch.IsOn);
            // Turning auto-import off asks the App to handle a pending CRF file; the returned task
            // is not awaited, so this handler returns at once.
            if (!CrfAutoImportToggleSwitch.IsOn)
            {
                if (Application.Current is App app)
                    app.ProcessPendingCrfFileAsync();
            }
        }

        private void ChatFontSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An item whose Tag does not parse as a double is ignored and nothing is saved.
            if (!_isLoading &&
                ChatFontSizeComboBox.SelectedItem is ComboBoxItem item &&
                double.TryParse(item.Tag?.ToString(), out var size))
            {
                ServerConfig.SetChatFontSize(size);
            }
        }

        private void ChatHistoryLimitComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isLoading &&
                ChatHistoryLimitComboBox.SelectedItem is ComboBoxItem item &&
                int.TryParse(item.Tag?.ToString(), out var limit))
            {
                ServerConfig.SetChatHistoryLimit(limit);
            }
        }

        private void EnterToSendCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (!_isLoading)
            {
                // IsChecked is a nullable bool; the indeterminate (null) state is saved as false.
                ServerConfig.SetEnterToSendEnabled(EnterToSendCheckBox.IsChecked == true);
            }
        }

        private void CompatibilityModeToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (!_isLoading)
            {
                ServerConfig.Set14393CompatibilityModeEnabled(CompatibilityModeToggleSwitch.IsOn);
            }
        }

        private void ReasoningProfileSlider_ValueChanged(object sender, Windows.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (!_isLoading)
            {
                ServerConfig.SetReasoningProfile(GetReasoningProfileForSliderValue(e.NewValue));
            }
        }

        /// <summary>
        /// Any unknown or null profile, including "low", maps to position 0. For example, "high"
        /// gives 2.
        /// </summary>
        private static double GetReasoningProfileSliderValue(string profile)
        {
            return profile switch
            {
                "medium" => 1,
                "high" => 2,
                "mixed" => 3,
                _ => 0
            };
        }

        private static string GetReasoningProfileForSliderValue(double value)
        {
            // Slider values are rounded first: 1.4 becomes 1 ("medium") and 2.6 becomes 3
            // ("mixed"). Math.Round uses banker's rounding by default, so 2.5 gives 2 ("high").
            // Anything outside 1 to 3 is saved as "low".
            return Math.Round(value) switch
            {
                1 => "medium",
                2 => "high",
                3 => "mixed",
                _ => "low"
            };
        }

        private void SidebarMenuFontSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading || SidebarMenuFontSizeComboBox.SelectedItem is not ComboBoxItem item)
                return;

            ServerConfig.SetSidebarMenuFontSizeMode(item.Tag?.ToString());
            // Only the sidebar font size is reapplied here; MainPage reads the stored mode itself.
            if (Window.Current.Content is Frame { Content: MainPage mainPage })
            {
                mainPage.ApplySidebarMenuFontSizePreference();
            }
        }

        private void FolderNamingModeRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (_isLoading)
                return;

            // Both radio buttons share this handler and the sender is identified by reference. Any
            // sender other than the inline button is saved as "dialog".
            ServerConfig.SetFolderNamingMode(
                ReferenceEquals(sender, InlineFolderNamingRadioButton)
                    ? "inline"
                    : "dialog");
        }

        /// <summary>
        /// Matches the Tag case-insensitively. If the stored model matches no item, for example
        /// because its custom API was removed, the first item is selected and that selection is not
        /// saved because `_isLoading` is still set.
        /// </summary>
        private void SelectDefaultModel(string model)
        {
            foreach (var item in DefaultModelComboBox.Items)
            {
                if (item is ComboBoxItem comboBoxItem &&
                    string.Equals(
                        comboBoxItem.Tag?.ToString(),
                        model,
                        StringComparison.OrdinalIgnoreCase))
                {
                    DefaultModelComboBox.SelectedItem = comboBoxItem;
                    return;
                }
            }

            DefaultModelComboBox.SelectedIndex = 0;
        }

        private void SelectStartupDestination(string destination)
        {
            foreach (var item in StartupDestinationComboBox.Items)
            {
                if (item is ComboBoxItem comboBoxItem &&
                    string.Equals(
                        comboBoxItem.Tag?.ToString(),
                        destination,
                        StringComparison.OrdinalIgnoreCase))
                {
                    StartupDestinationComboBox.SelectedItem = comboBoxItem;
                    return;
                }
            }

            StartupDestinationComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Rebuilds the custom-model entries on each navigation: previous custom entries are
        /// removed and the configured ones are added again, so revisiting the page does not
        /// duplicate them.
        /// </summary>
        private void SynchronizeCustomModelOption()
        {
            // Removals are collected first and applied after the loop, because removing from Items
            // while enumerating it would change the collection mid-iteration.
            var staleItems = new List<ComboBoxItem>();
            foreach (var item in DefaultModelComboBox.Items)
            {
                if (item is ComboBoxItem comboBoxItem &&
                    CustomApiConfig.IsCustomModelId(comboBoxItem.Tag?.ToString()))
                {
                    staleItems.Add(comboBoxItem);
                }
            }

            foreach (var staleItem in staleItems)
            {
                DefaultModelComboBox.Items.Remove(staleItem);
            }

            foreach (var customApi in CustomApiConfig.GetAll())
            {
                // Custom APIs that are not configured get no entry, so they cannot become the
                // default model from this page.
                if (!customApi.IsConfigured)
                    continue;

                var customApiItem = new ComboBoxItem
                {
                    Tag = customApi.ModelId,
                    Content = customApi.DisplayName
                };
                Services.Windows11VisualStyleService.StyleRoundedControl(customApiItem);
                DefaultModelComboBox.Items.Add(customApiItem);
            }
        }

        private void SelectChatFontSize(double size)
        {
            foreach (var item in ChatFontSizeComboBox.Items)
            {
                // Compares parsed doubles exactly, so a stored 14.0 matches a Tag of "14".
                if (item is ComboBoxItem comboBoxItem &&
                    double.TryParse(comboBoxItem.Tag?.ToString(), out var itemSize) &&
                    itemSize == size)
                {
                    ChatFontSizeComboBox.SelectedItem = comboBoxItem;
                    return;
                }
            }

            // Unmatched sizes fall back to the second item rather than the first.
            ChatFontSizeComboBox.SelectedIndex = 1;
        }

        private void SelectChatHistoryLimit(int limit)
        {
            foreach (var item in ChatHistoryLimitComboBox.Items)
            {
                if (item is ComboBoxItem comboBoxItem &&
                    int.TryParse(comboBoxItem.Tag?.ToString(), out var itemLimit) &&
                    itemLimit == limit)
                {
                    ChatHistoryLimitComboBox.SelectedItem = comboBoxItem;
                    return;
                }
            }

            ChatHistoryLimitComboBox.SelectedIndex = 1;
        }

        private void SelectSidebarMenuFontSize(string mode)
        {
            foreach (var item in SidebarMenuFontSizeComboBox.Items)
            {
                // Unlike SelectDefaultModel, this comparison is case-sensitive; a mismatch in case
                // falls back to index 1.
                if (item is ComboBoxItem comboBoxItem &&
                    comboBoxItem.Tag?.ToString() == mode)
                {
                    SidebarMenuFontSizeComboBox.SelectedItem = comboBoxItem;
                    return;
                }
            }

            SidebarMenuFontSizeComboBox.SelectedIndex = 1;
        }

        /// <summary>
        /// Static and parameterized so the same matching serves both the uncategorized and pinned
        /// combo boxes; an unmatched mode selects the first item.
        /// </summary>
        private static void SelectConversationHeightMode(ComboBox comboBox, string mode)
        {
            foreach (var item in comboBox.Items)
            {
                if (item is ComboBoxItem comboBoxItem &&
                    comboBoxItem.Tag?.ToString() == mode)
                {
                    comboBox.SelectedItem = comboBoxItem;
                    return;
                }
            }

            comboBox.SelectedIndex = 0;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Guards against an empty back stack, where GoBack would have nowhere to go.
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }
    }
}
