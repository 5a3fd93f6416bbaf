// Kept out of the build (EVNOVIO.csproj): members of MainPage.TopBarAndSessionList.xaml.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using EVNOVIO.Models;
using EVNOVIO.Services;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace EVNOVIO.Views
{
    public sealed partial class MainPage
    {
        public async Task RefreshCustomLocalSessionsAsync()
        {
            try
            {
                var localSessions = await CustomLocalChatService.ListSessionsAsync();
                _customLocalSessions = _customLocalSessions.Where(session => !CustomLocalChatService.IsLocalSession(session)).ToList();
                foreach (var localSession in localSessions)
                {
                    _customLocalSessions.RemoveAll(existing => string.Equals(existing.Id, localSession.Id, StringComparison.Ordinal));
                    _customLocalSessions.Add(localSession);
                }

                RefreshSessionList(SearchBox.Text, false);
            }
            catch { }
        }
    }
}
