// Kept out of the build (EVNOVIO.csproj): members of ChatPage.DecorationStorage.xaml.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using EVNOVIO.Models;
using EVNOVIO.Services;
using EVNOVIO.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        private async void UpdateResearchUI(Guid streamId)
        {
            var state = _researchProgress;
            lock (_streamContentLock)
            {
                // Coalesce redraws: while one delayed render is pending, further calls return at
                // once, so bursts of progress updates produce at most one redraw per 100 ms
                // window.
                if (_researchRenderPending || _isNavigatedAway)
                    return;
                _researchRenderPending = true;
                state = _researchProgress;
            }

            try
            {
                // The delay lets several updates pile up before one dispatcher pass draws the
                // latest state.
                await Task.Delay(100);
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    try
                    {
                        if (_isNavigatedAway) return;
                        lock (_streamContentLock)
                        {
                            // Check again under the lock, because navigation may have happened
                            // while the callback was queued.
                            if (!_researchRenderPending || _isNavigatedAway)
                                return;
                            UpdateResearchIndicators(state);
                            // Clear the pending flag only if no newer progress object replaced the
                            // one just drawn, so a swap during the render does not close the gate.
                            if (ReferenceEquals(state, _researchProgress))
                                _researchRenderPending = false;
                        }
                    }
                    catch { }
                });
            }
            catch
            {
                // If the delay or dispatch fails, release the flag so later updates can still
                // schedule a render.
                lock (_streamContentLock)
                {
                    if (ReferenceEquals(state, _researchProgress))
                        _researchRenderPending = false;
                }
            }
        }
    }
}
