/*
 * Provides a settings page for managing OpenAI-compatible API entries: a list built from
 * CustomApiConfig.GetAll, an editor for one entry, a switch for saving local conversations, and a
 * CRF file import. The editor state lives in _selectedApiId, which is null for a new entry and
 * holds the id of the loaded entry otherwise; it is passed to CustomApiConfig.TrySave so the same
 * Save button both creates and updates. The list is rebuilt from storage after every save or
 * removal, and each ListViewItem carries its CustomApiConfig in Tag, which selection and
 * re-selection read back. Importing and switch changes are forwarded to MainPage when it is the
 * root frame's content.
 */
namespace EVNOVIO.Views
{
    using System;
    using System.Threading.Tasks;
    using EVNOVIO.Models;
    using EVNOVIO.Services;
    using Windows.Storage.Pickers;
    using Windows.UI.Xaml;
    using Windows.UI.Xaml.Controls;
    using Windows.UI.Xaml.Media;
    using Windows.UI.Xaml.Navigation;

    /// <summary>
    /// 第三方 OpenAI 兼容 API 管理页面。
    /// </summary>
    public sealed partial class SettingsCustomApiPage : Page
    {
        /// <summary>
        /// Null when the editor describes a new entry; set by LoadEditor and by a successful save,
        /// and cleared by ClearEditor.
        /// </summary>
        private string _selectedApiId;
        /// <summary>
        /// True only while OnNavigatedTo sets the switch from stored settings, so the Toggled
        /// handler does not write that same value back or refresh MainPage.
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// 初始化第三方 API 管理页面。
        /// </summary>
        public SettingsCustomApiPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// 在导航进入页面后初始化配置列表和编辑区。
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            SettingsPageNavigation.SetTitle("自定义 API 管理");
            this._isLoading = true;
            // Setting IsOn raises Toggled; the surrounding flag makes the handler return early for
            // this programmatic change.
            this.SaveLocalConversationsToggleSwitch.IsOn = ServerConfig.GetCustomApiLocalChatSavingEnabled();
            this._isLoading = false;
            // The list is built before the editor is cleared, so the page opens with no selection
            // and the editor in new-entry mode.
            this.RefreshApiList();
            this.ClearEditor();
        }

        /// <summary>
        /// 保存第三方对话本地保存开关，并刷新本地会话。
        /// </summary>
        private void SaveLocalConversationsToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (this._isLoading)
            {
                return;
            }

            // The setting is always stored; MainPage is refreshed only when it is the current root
            // content, and that refresh is not awaited.
            ServerConfig.SetCustomApiLocalChatSavingEnabled(this.SaveLocalConversationsToggleSwitch.IsOn);
            if (Window.Current.Content is Frame rootFrame &&
                rootFrame.Content is MainPage mainPage)
            {
                _ = mainPage.RefreshCustomLocalSessionsAsync();
            }
        }

        /// <summary>
        /// 打开文件选择器并导入 CRF 文件。
        /// </summary>
        private async void ImportCrfButton_Click(object sender, RoutedEventArgs e)
        {
            FileOpenPicker picker = new FileOpenPicker();
            picker.FileTypeFilter.Add(".crf");
            Windows.Storage.StorageFile file = await picker.PickSingleFileAsync();
            if (file == null)
            {
                return;
            }

            // The button is disabled while the import runs and restored in finally, so it comes
            // back after success, failure or an exception.
            this.ImportCrfButton.IsEnabled = false;
            this.ImportCrfButton.Content = "正在导入...";
            try
            {
                // The main page imports the file and shows its own result. When it is not the root
                // frame's content, nothing is imported, and that is reported as a failure.
                if (Window.Current.Content is Frame rootFrame &&
                    rootFrame.Content is MainPage mainPage)
                {
                    await mainPage.ImportCrfFileAsync(file);
                }
                else
                {
                    await ShowMessageAsync("导入失败", "主页面未打开，对话没有导入。");
                }
            }
            catch (Exception ex)
            {
                await ShowMessageAsync("导入失败", ex.Message);
            }
            finally
            {
                this.ImportCrfButton.IsEnabled = true;
                this.ImportCrfButton.Content = "导入 CRF 文件";
            }
        }

        /// <summary>
        /// 保存当前编辑的 API。
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            string id;
            string error;
            // A null _selectedApiId makes this a new entry; on success id returns the stored
            // entry's id, on failure error holds the message shown below.
            if (CustomApiConfig.TrySave(
                this._selectedApiId,
                this.DisplayNameTextBox.Text,
                this.ModelNameTextBox.Text,
                this.ApiUrlTextBox.Text,
                this.ApiKeyPasswordBox.Password,
                out id,
                out error))
            {
                this._selectedApiId = id;
                // Rebuilding the list drops the selection, so SelectApi re-selects the saved
                // entry; that raises SelectionChanged and LoadEditor, which clears the status
                // text, so the status is set only afterwards.
                this.RefreshApiList();
                this.SelectApi(id);
                this.StatusTextBlock.Text = "已保存，可在模型选择器中使用。";
                return;
            }

            this.StatusTextBlock.Text = error;
        }

        /// <summary>
        /// 删除当前选中的 API。
        /// </summary>
        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // With no entry loaded there is nothing to remove, so the button does nothing.
            if (string.IsNullOrWhiteSpace(this._selectedApiId))
            {
                return;
            }

            CustomApiConfig.Remove(this._selectedApiId);
            this.RefreshApiList();
            this.ClearEditor();
            this.StatusTextBlock.Text = "已删除 API。";
        }

        /// <summary>
        /// 新增 API。
        /// </summary>
        private void NewApiButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection raises SelectionChanged with a null item, which returns
            // without touching the editor, so ClearEditor alone resets it.
            this.ApiListView.SelectedItem = null;
            this.ClearEditor();
        }

        /// <summary>
        /// 切换列表选择。
        /// </summary>
        private void ApiListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListViewItem item = this.ApiListView.SelectedItem as ListViewItem;
            // Null also occurs when RefreshApiList clears the items or the selection is reset; the
            // editor keeps its contents then.
            if (item == null)
            {
                return;
            }

            CustomApiConfig config = item.Tag as CustomApiConfig;
            if (config == null)
            {
                return;
            }

            this.LoadEditor(config);
        }

        /// <summary>
        /// 刷新 API 列表。
        /// </summary>
        private void RefreshApiList()
        {
            // Clearing removes the selection too; each new item stores its config in Tag for
            // SelectionChanged and SelectApi to read.
            this.ApiListView.Items.Clear();
            foreach (CustomApiConfig config in CustomApiConfig.GetAll())
            {
                StackPanel panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = config.DisplayName, FontSize = 15 });
                panel.Children.Add(new TextBlock { Text = config.ModelName, FontSize = 12, Foreground = new SolidColorBrush(Windows.UI.Colors.Gray) });
                // The URL line is cut with an ellipsis so a long address does not widen the item.
                panel.Children.Add(new TextBlock { Text = config.ApiUrl, FontSize = 12, Foreground = new SolidColorBrush(Windows.UI.Colors.Gray), TextTrimming = Windows.UI.Xaml.TextTrimming.CharacterEllipsis });

                ListViewItem item = new ListViewItem();
                item.Content = panel;
                item.Tag = config;
                Windows11VisualStyleService.StyleRoundedControl(item);
                this.ApiListView.Items.Add(item);
            }
        }

        /// <summary>
        /// 按 ID 选中列表项。
        /// </summary>
        private void SelectApi(string id)
        {
            foreach (object itemObject in this.ApiListView.Items)
            {
                ListViewItem item = itemObject as ListViewItem;
                if (item == null)
                {
                    continue;
                }

                CustomApiConfig config = item.Tag as CustomApiConfig;
                // Ids are matched with ordinal string equality; if none matches, the current
                // selection is left unchanged.
                if (config != null && config.Id == id)
                {
                    this.ApiListView.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// 加载 API 到编辑区。
        /// </summary>
        private void LoadEditor(CustomApiConfig config)
        {
            this._selectedApiId = config.Id;
            this.EditorTitleTextBlock.Text = "编辑 API";
            this.DisplayNameTextBox.Text = config.DisplayName;
            this.ModelNameTextBox.Text = config.ModelName;
            this.ApiUrlTextBox.Text = config.ApiUrl;
            // The stored key is loaded into the password box, so saving without edits sends the
            // same key back to TrySave.
            this.ApiKeyPasswordBox.Password = config.ApiKey;
            this.RemoveButton.IsEnabled = true;
            // Any earlier status message is cleared when another entry is loaded.
            this.StatusTextBlock.Text = string.Empty;
        }

        /// <summary>
        /// 清空编辑区。
        /// </summary>
        private void ClearEditor()
        {
            // Clearing the id switches Save to creating a new entry; the status text is left as it
            // is, so a message set just after this call stays visible.
            this._selectedApiId = null;
            this.EditorTitleTextBlock.Text = "新增 API";
            this.DisplayNameTextBox.Text = string.Empty;
            this.ModelNameTextBox.Text = string.Empty;
            this.ApiUrlTextBox.Text = string.Empty;
            this.ApiKeyPasswordBox.Password = string.Empty;
            this.RemoveButton.IsEnabled = false;
        }

        /// <summary>
        /// 返回设置页。
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Navigates back only when the frame has history; otherwise the click has no effect.
            if (this.Frame.CanGoBack)
            {
                this.Frame.GoBack();
            }
        }

        /// <summary>
        /// Shows a dialog with a single close button and completes when the user dismisses it.
        /// </summary>
        private static async Task ShowMessageAsync(string title, string content)
        {
            ContentDialog dialog = new ContentDialog();
            dialog.Title = title;
            dialog.Content = content;
            dialog.CloseButtonText = "确定";
            await dialog.ShowAsync();
        }
    }
}
