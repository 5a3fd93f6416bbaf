/*
 * The settings hub page of categories plus a search box. Each navigation here sets the title and
 * shows or hides the server and desktop entries. It then rebuilds the search index and refreshes
 * the results for whatever text is already in the box. Typing or submitting in the box switches
 * between the category panel and the result list. Clicking a result or a category button navigates
 * this page's Frame to the matching settings sub-page.
 */
using System.Collections.Generic;
using EVNOVIO.Services;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    public sealed partial class SettingsPage : Page
    {
        public SettingsPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            SettingsPageNavigation.SetTitle("设置");
            // The server button and its separator take the same value, so the separator appears
            // and disappears with the button.
            Visibility serverMenuVisibility = SettingsPageNavigation.IsServerMenuUnlocked
                ? Visibility.Visible
                : Visibility.Collapsed;
            ServerMenuButton.Visibility = serverMenuVisibility;
            ServerMenuSeparator.Visibility = serverMenuVisibility;
            // The desktop entry is collapsed only on Windows Mobile and visible everywhere else.
            bool isMobile = DeviceCompatibilityService.IsWindowsMobile;
            DesktopMenuButton.Visibility = isMobile
                ? Visibility.Collapsed
                : Visibility.Visible;
            // The index is rebuilt before the refresh, so a keyword still in the box on return is
            // searched against a fresh index, not stale results.
            SettingsSearchService.RebuildIndex();
            UpdateSettingsSearchResults();
        }

        private void SettingsSearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            UpdateSettingsSearchResults();
        }

        private void SettingsSearchBox_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
        {
            UpdateSettingsSearchResults();
        }

        private void UpdateSettingsSearchResults()
        {
            // A null box or null text counts as not searching, as does whitespace like "   ".
            string keyword = SettingsSearchBox?.Text;
            bool isSearching = !string.IsNullOrWhiteSpace(keyword);
            SettingsCategoriesPanel.Visibility = isSearching ? Visibility.Collapsed : Visibility.Visible;
            SettingsSearchResultsListView.Visibility = isSearching ? Visibility.Visible : Visibility.Collapsed;

            if (!isSearching)
            {
                // Clearing the source drops stale results from the hidden list.
                SettingsSearchResultsListView.ItemsSource = null;
                SettingsSearchEmptyTextBlock.Visibility = Visibility.Collapsed;
                return;
            }

            IReadOnlyList<SettingsSearchResult> results = SettingsSearchService.Search(keyword);
            SettingsSearchResultsListView.ItemsSource = results;
            // The empty-results message shows only when a real search returns zero items.
            SettingsSearchEmptyTextBlock.Visibility = results.Count > 0
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void SettingsSearchResult_Click(object sender, ItemClickEventArgs e)
        {
            // Results without a PageType are ignored instead of navigating.
            if (e.ClickedItem is SettingsSearchResult result && result.PageType != null)
            {
                Frame.Navigate(result.PageType);
            }
        }

        private void SettingsCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            // The Tag is matched as a string. A missing Tag gives null, so it, like any unlisted
            // tag, matches no case and does nothing.
            switch (button.Tag?.ToString())
            {
                case "general":
                    Frame.Navigate(typeof(SettingsGeneralPage));
                    break;
                case "custom-api":
                    Frame.Navigate(typeof(SettingsCustomApiPage));
                    break;
                case "account":
                    Frame.Navigate(typeof(SettingsAccountPage));
                    break;
                case "personalization":
                    Frame.Navigate(typeof(SettingsPersonalizationPage));
                    break;
                case "memory":
                    Frame.Navigate(typeof(SettingsMemoryPage));
                    break;
                case "notifications":
                    Frame.Navigate(typeof(SettingsNotificationsPage));
                    break;
                case "desktop":
                    Frame.Navigate(typeof(SettingsDesktopPage));
                    break;
                case "storage":
                    Frame.Navigate(typeof(SettingsStoragePage));
                    break;
                case "server":
                    Frame.Navigate(typeof(SettingsServerPage));
                    break;
                case "about":
                    Frame.Navigate(typeof(SettingsAboutPage));
                    break;
            }
        }
    }
}
