// Kept out of the build (EVNOVIO.csproj): members of MainPage.Navigation.xaml.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Windows.UI;
using Windows.UI.Core;
using Windows.System;
using Windows.UI.Popups;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.Storage;
using Windows.UI.Xaml.Media.Animation;
using Application = Windows.UI.Xaml.Application;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage
    {
        /// <summary>
        /// Order of choice: the last opened chat if restoring is enabled and a saved sign-in can be
        /// read, then a temporary chat if that preference is set, then an empty new chat.
        /// </summary>
        public async Task OpenStartupDestinationAsync()
        {
            if (ChatPreferencesService.RestoreLastOpenedChatOnStartup
                && TelegramLocalAuthService.CanReadSavedSession())
            {
                try
                {
                    string sessionId = await SecureStorageService.GetLastOpenedChatSessionIdAsync();
                    if (!string.IsNullOrWhiteSpace(sessionId))
                    {
                        // Only the 30 sessions this call returns are searched, so an older
                        // remembered chat is not found and the fallbacks apply.
                        var sessions = await ChatService.GetSessionsAsync(30);
                        // The stored id is trimmed before comparison. Session ids themselves are
                        // compared as returned.
                        var restoredSession = sessions.FirstOrDefault(item => item.Id == sessionId.Trim());
                        if (restoredSession != null)
                        {
                            OpenChat(
                                string.IsNullOrWhiteSpace(restoredSession.DisplayTitle)
                                    ? restoredSession.Title
                                    : restoredSession.DisplayTitle,
                                restoredSession);
                            return;
                        }
                    }
                }
                catch
                {
                    // A failed restore forgets the remembered id, so the next startup does not
                    // retry the same failing session.
                    await SecureStorageService.SetLastOpenedChatSessionIdAsync(null);
                }
            }

            if (ChatPreferencesService.AlwaysOpenTemporaryChat)
            {
                OpenNewTemporaryChat();
                return;
            }

            ShowEmptyNewChat();
        }

        public async Task RestoreSuspendedChatAsync()
        {
            var suspended = await SuspendedChatStateService.InitializeAsync();
            if (suspended == null)
            {
                return;
            }

            // The display title wins when it has non-blank text. Otherwise the plain title is
            // used, and a missing session falls back to the temporary-chat label.
            string title = string.IsNullOrWhiteSpace(suspended.Session?.DisplayTitle)
                ? suspended.Session?.Title ?? "临时对话"
                : suspended.Session.DisplayTitle;
            OpenChat(title, suspended);
        }

	        private async void RefreshCurrentChatButton_Click(object sender, RoutedEventArgs e)
	        {
	            await AppRuntimeRecoveryService.RefreshSignedInShellAsync("chat_refresh");
	        }
    }
}
