// Kept out of the build (EVNOVIO.csproj): members of ChatPage.xaml.cs moved here unchanged, because another
// member does their job or their body was written for classes this program lacks. The README
// lists each.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Popups;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Core;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.System;
using Windows.UI;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using EVNOVIO.Models;
using EVNOVIO.Services;

namespace EVNOVIO.Views
{
    public sealed partial class ChatPage : Page
    {
        private async void ModelItem_Click(object sender, RoutedEventArgs e)
        {
            RadioMenuFlyoutItem item = sender as RadioMenuFlyoutItem;
            string model = item?.Tag?.ToString();
            if (string.IsNullOrEmpty(model)) return;
            if (PromptPolicy.IsResearch(model))
            {
                await EnsureCustomModelsSynchronizedAsync();
                await EnsureResearchLibraryModelsLoadedAsync();
                _researchOptions = ResearchOrchestratorService.Options.Load(
                    ServerConfig.GetBackendModelOptions(), IsModelAvailable);
                // The account is recorded alongside the options. SetSelectedModel rejects research
                // if the account has changed since the options were loaded.
                _researchAccount = FileLibraryService.AccountContext;
                // Research needs at least 2 usable members on mobile and 3 on desktop. Custom and
                // library models are loaded first so they count toward the total.
                int usableMinimum = IsMobileDevice ? 2 : 3;
                if (_researchOptions.TotalMembers < usableMinimum)
                {
                    // The selection falls back to auto before the configuration flow starts. A
                    // research selection never stays active without enough members, even if the
                    // flow is cancelled.
                    SetSelectedModel("auto");
                    bool configurationOpened = await PrepareResearchConfigurationAsync();
                    if (!configurationOpened && IsMobileDevice)
                    {
                        await new MessageDialog(
                            IsMobileDevice
                                ? "深度研究需要至少 2 个可用模型。请先在服务端点或自定义 API 配置并启用。"
                                : "深度研究需要至少 3 个可用模型。请先在服务端点或自定义 API 配置并启用。",
                            "深度研究不可用").ShowAsync();
                    }
                    UpdateDesktopModelMenuSelection();
                    // When no configuration opened, the method stops here with auto still
                    // selected.
                    if (!configurationOpened) return;
                    await ShowMobileResearchConfigPopupAsync();
                    return;
                }
            }
            SetSelectedModel(model, item?.Text);
        }

        // 后台解析装饰,解析后若仍停留在该 session 则重建一次显示。
        // sessionId 戳防护:解析跨 await 期间用户可能切走。
        private async Task WarmUpDecorationsAndRedisplayAsync(string sessionId)
        {
            await ResolveArtifactDecorationsAsync(sessionId);
            // Redisplay happens only if the user is still on this session after the await.
            if (!string.Equals(_currentSessionId, sessionId, StringComparison.Ordinal)) return;
            // While streaming or auto-compressing, the display is not rebuilt, so an in-progress
            // reply is not disturbed.
            if (_isStreaming || _isAutoCompressing) return;
            // Rebuilding here is best effort. An exception is swallowed so the background warm-up
            // cannot fault.
            try { DisplayMessages(); } catch { }
        }
    }
}
