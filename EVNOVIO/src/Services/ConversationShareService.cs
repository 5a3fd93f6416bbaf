/*
 * Creates or revokes a public share link for a server-side session through a confirm dialog, an
 * authenticated HTTP call and a result dialog. ShowAsync captures the account context before its
 * first await and re-checks it after each await, quitting silently through
 * OperationCanceledException if the account changed. A static flag stops a second flow from
 * starting while one is open. InvalidOperationException messages are shown to the user as they
 * are, and other failures get a generic network message.
 */
using EVNOVIO.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
namespace EVNOVIO.Services
{
    public static class ConversationShareService
    {
        /// <summary>
        /// Set for the whole of ShowAsync; a call made while it is true returns at once.
        /// </summary>
        private static bool Showing;
        /// <summary>
        /// Redirects and cookies are off, requests time out after 30 seconds, and buffered response
        /// bodies are capped at 64 KiB, which bounds the JSON parsed later.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        }) { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 64 * 1024 };
        public static async Task ShowAsync(SessionInfo session, bool revoke)
        {
            // Local sessions, sessions without an id and kinds other than chat or flow are ignored
            // without showing any dialog.
            if (Showing || session == null || string.IsNullOrEmpty(session.Id) ||
                CustomLocalChatService.IsLocalSession(session) || !ConversationSharePolicy.IsShareableKind(session.SessionKind))
                return;
            Showing = true;
            var baseUrl = ServerConfig.GetServerUrl().TrimEnd('/');
            // Captured before any await so later steps can detect an account switch that happens
            // during a dialog or a request.
            var account = FileLibraryService.AccountContext;
            try
            {
                var confirm = new ContentDialog
                {
                    Title = revoke ? "撤销分享" : "分享对话",
                    Content = revoke ? "撤销后，已发出的分享链接将无法查看。是否继续？" :
                        "将生成有效期 7 天的公开只读快照，持有链接的人均可查看用户问题与 LORLEVEL 正文。不会分享思考、工具记录、系统提示词或附件文件，但正文可能仍包含个人信息，请先检查。创建新链接会替换旧链接。",
                    PrimaryButtonText = revoke ? "撤销链接" : "创建分享",
                    SecondaryButtonText = "取消"
                };
                if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
                if (account != FileLibraryService.AccountContext)
                    throw new OperationCanceledException();
                // The server address must be an absolute https URI with no user info, query or
                // fragment, because the share path and key are appended to it as plain text.
                if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var endpoint) ||
                    endpoint.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(endpoint.UserInfo) ||
                    !string.IsNullOrEmpty(endpoint.Query) || !string.IsNullOrEmpty(endpoint.Fragment))
                    throw new InvalidOperationException("分享需要安全的 HTTPS 服务器地址。");
                var url = baseUrl + "/api/sessions/" + Uri.EscapeDataString(session.Id) + "/share";
                HttpResponseMessage response;
                using (response = await ApiRequestHelper.SendWithAuthRetryAsync(Client,
                    () =>
                    {
                        // Re-checked each time the helper invokes this factory, so a request is
                        // never built for an account that has since changed.
                        if (account != FileLibraryService.AccountContext)
                            throw new OperationCanceledException();
                        var request = new HttpRequestMessage(revoke ? HttpMethod.Delete : HttpMethod.Post, url);
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                            "Bearer", ServerConfig.GetToken());
                        ClientIdentity.AddHeaders(request);
                        if (!revoke)
                            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                        return request;
                    },
                    HttpCompletionOption.ResponseContentRead,
                    System.Threading.CancellationToken.None,
                    () => { }))
                {
                if (account != FileLibraryService.AccountContext)
                    throw new OperationCanceledException();
                DiagnosticLog.Write("share", revoke ? "revoke" : "create", 0, (int)response.StatusCode);
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException((int)response.StatusCode == 404
                        ? "当前服务器尚不支持分享，或该对话已删除。" : "分享操作未成功，请检查登录状态后重试。");
                // The body is parsed as JSON for both actions, so a successful revoke with a
                // non-JSON body ends in the generic error dialog.
                var obj = JObject.Parse(await response.Content.ReadAsStringAsync());
                if (revoke)
                {
                    var disabled = new ContentDialog { Title = "已撤销分享", Content = "旧链接已失效。", PrimaryButtonText = "关闭" };
                    await disabled.ShowAsync(); return;
                }
                var key = obj.Value<string>("key");
                // Accepts only a key of exactly 43 characters from A–Z, a–z, 0–9, '_' and '-'; a
                // missing key becomes an empty string and fails the match.
                if (!Regex.IsMatch(key ?? "", "^[A-Za-z0-9_-]{43}$")) throw new InvalidOperationException("服务器返回的分享链接无效。");
                // The key is placed after '#', so it sits in the fragment of the share page URL.
                var shareUrl = baseUrl + "/share.html#" + key;
                var body = new StackPanel();
                body.Children.Add(new TextBlock { Text = "链接 7 天有效；可从会话更多菜单随时撤销。接收方可在网页查看，或通过网页打开 LORDAVIO LORLEVEL。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
                var box = new TextBox { Text = shareUrl, IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
                AutomationProperties.SetName(box, "分享链接");
                body.Children.Add(box);
                var created = new ContentDialog { Title = "分享已创建", Content = body, PrimaryButtonText = "复制链接", SecondaryButtonText = "关闭" };
                // The link is copied only if the account is still the same after the dialog
                // closes.
                if (await created.ShowAsync() == ContentDialogResult.Primary && account == FileLibraryService.AccountContext)
                {
                    var package = new DataPackage(); package.SetText(shareUrl); Clipboard.SetContent(package);
                }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                DiagnosticLog.Write("share", ex.GetType().Name);
                // The error dialog is skipped when the account changed, so an old failure is not
                // shown to the new account.
                if (account == FileLibraryService.AccountContext)
                {
                    var dialog = new ContentDialog
                    {
                        Title = "分享操作未完成",
                        Content = ex is InvalidOperationException ? ex.Message : "网络或服务异常，请稍后重试。",
                        PrimaryButtonText = "关闭"
                    };
                    await dialog.ShowAsync();
                }
            }
            finally { Showing = false; }
        }
    }
}
