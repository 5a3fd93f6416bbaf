// Kept out of the build (EVNOVIO.csproj): members of ChatPage.SessionRestore.xaml.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LinqSystemRegex = global::System.Text.RegularExpressions.Regex;
using ZXing.Common;
using ZXing;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.Networking.BackgroundTransfer;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Control = Windows.UI.Xaml.Controls.Control;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        private async Task PersistCurrentSessionAsync()
        {
            if (string.IsNullOrEmpty(_sessionId))
            {
                return;
            }

            // Custom local chats are saved only to local storage, and only if saving is turned on.
            // They never reach the cache branch below.
            if (_isCustomLocalChat)
            {
                if (ServerConfig.GetCustomApiLocalChatSavingEnabled())
                {
                    await CustomLocalChatService.Instance.SaveMessagesAsync(_sessionId, _messages);
                    var rootFrame = Window.Current.Content as Frame;
                    if (rootFrame?.Content is MainPage main)
                    {
                        await main.RefreshCustomLocalSessionsAsync();
                    }
                }
                return;
            }

            // On mobile, the cache is written only for imported official sessions or sessions with
            // research progress. On other devices it is always written.
            if (!IsMobileDevice || IsImportedOfficialSession() ||
                _messages.Any(m => m?.ResearchProgress != null))
            {
                await ChatService.Instance.SaveSessionMessagesToCacheAsync(_sessionId, _messages);
            }
        }
    }
}
