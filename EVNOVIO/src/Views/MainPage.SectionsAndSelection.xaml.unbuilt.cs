// Kept out of the build (EVNOVIO.csproj): members of MainPage.SectionsAndSelection.xaml.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
using EVNOVIO.Models;
using EVNOVIO.Services;
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Media.SpeechRecognition;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage
    {
        private async void ShowRenameFolderDialogAsync(ChatFolder folder)
        {
            var original = folder.Name ?? "";
            var nameBox = new TextBox
            {
                Text = original,
                SelectionStart = original.Length,
                MinWidth = 300,
                Margin = new Thickness(0, 8, 0, 0),
            };

            var dialog = new ContentDialog
            {
                Title = "修改文件夹名称",
                PrimaryButtonText = "保存",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Primary,
                Background = PageBackground,
                Foreground = PrimaryTextBrush,
                BorderBrush = BorderBrush,
                Content = nameBox,
            };

            var result = await dialog.ShowAsync();
            // Cancel, Escape or closing the dialog leaves the folder untouched.
            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            await SaveFolderRenameAsync(folder, nameBox.Text);
        }

        private async void SaveFolderRenameButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(((sender as Button)?.Tag) is ChatFolder folder))
                return;

            // The inline edit box is located by its Tag holding the folder Id, compared ordinally;
            // if no box is found a null name is passed on.
            var nameBox = FindDescendant<TextBox>(FolderListPanel, candidate =>
                string.Equals(candidate.Tag as string, folder.Id, System.StringComparison.Ordinal));
            await SaveFolderRenameAsync(folder, nameBox?.Text);
        }

        private async void FolderRenameNameBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (!(sender is TextBox textBox) || !(textBox.Tag is string folderId))
                return;

            if (e.Key == VirtualKey.Escape)
            {
                e.Handled = true;
                CancelFolderRename(folderId);
                return;
            }

            if (e.Key != VirtualKey.Enter)
                return;

            e.Handled = true;
            // The folder is reloaded by Id because the key handler only has the Id in the TextBox
            // Tag; a folder deleted meanwhile yields null and the save is skipped.
            var folder = LoadChatFolders().FirstOrDefault(candidate =>
                string.Equals(candidate.Id, folderId, System.StringComparison.Ordinal));
            await SaveFolderRenameAsync(folder, textBox.Text);
        }

        private async Task SaveFolderRenameAsync(ChatFolder folder, string proposedName)
        {
            if (folder == null)
                return;

            // Edit mode ends only on a successful rename, so a rejected name keeps the inline
            // editor open for correction.
            if (await RenameFolderAsync(folder, proposedName))
            {
                _renamingFolderId = null;
                RefreshSessionList(SearchBox.Text, skipDebounce: true);
            }
        }

        private async void DeleteFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuFlyoutItem item) || !(item.Tag is ChatFolder folder))
                return;

            await DeleteFolderAsync(folder);
        }

        private async void MoveSessionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuFlyoutItem item) || !(item.Tag is SessionInfo session))
                return;

            await MoveSessionFromMenuAsync(session);
        }
    }
}
