// Kept out of the build (EVNOVIO.csproj): members of ChatPage.HintsAndDialogs.xaml.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
using System;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using EVNOVIO.Services;
using EVNOVIO.Helpers;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage
    {
        private static async Task ShowDeleteMessageErrorAsync(string message)
        {
            var dialog = new ContentDialog
            {
                Title = "删除消息失败",
                Content = message,
                CloseButtonText = "确定"
            };
            await dialog.ShowAsync();
        }
    }
}
