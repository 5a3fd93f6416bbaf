/*
 * Opens a conversation shared by link and defines the JSON and result shapes used for login,
 * avatar upload and generic API replies. OpenAsync reads a key and an origin from the activation
 * URI's query and checks them. It posts the key to that origin's shares/read endpoint and shows
 * the returned messages as selectable, read-only text in a dialog. Any failure ends in an error
 * dialog instead. A static flag stops a second activation from opening another dialog while one is
 * in progress.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EVNOVIO.Models;

namespace EVNOVIO.Services
{
    public static class SharedConversationService
    {
        /// <summary>
        /// Set for the whole open-and-show sequence and cleared in the finally block, so a failed
        /// or closed dialog lets the next activation through.
        /// </summary>
        private static bool Showing;

        public static async Task OpenAsync(Uri activation)
        {
            if (Showing) return;
            Showing = true;
            try
            {
                var form = new Windows.Foundation.WwwFormUrlDecoder(activation.Query);
                var key = form.GetFirstValueByName("key");
                var originText = form.GetFirstValueByName("origin").TrimEnd('/');
                // The key must be exactly 43 characters from the base64url alphabet. The origin
                // must be an absolute https URI with no user info, query or fragment.
                if (!System.Text.RegularExpressions.Regex.IsMatch(key ?? "", "^[A-Za-z0-9_-]{43}$")
                    || !Uri.TryCreate(originText, UriKind.Absolute, out var origin)
                    || origin.Scheme != "https" || !string.IsNullOrEmpty(origin.UserInfo)
                    || !string.IsNullOrEmpty(origin.Query) || !string.IsNullOrEmpty(origin.Fragment))
                    throw new InvalidOperationException("分享链接格式不正确。");
                if (!string.Equals(originText, ServerConfig.GetServerUrl().TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                    && !(origin.IsDefaultPort && (origin.Host == "primary.example" || origin.Host == "mirror.example" || origin.Host == "backup.example") && origin.AbsolutePath == "/"))
                    throw new InvalidOperationException("分享来源不是当前服务器或 LORLEVEL 官方站点，请在浏览器核实来源后打开。");
                // With redirects and cookies off, the reply can only come from the validated
                // origin and carries no stored session.
                using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
                // Caps the wait at 20 seconds and the buffered body at 2 MiB (2,097,152 bytes).
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 2 * 1024 * 1024 };
                using var content = new StringContent(new JObject { ["key"] = key }.ToString(), Encoding.UTF8, "application/json");
                using var response = await http.PostAsync($"{originText}/api/shares/read", content);
                // Only the HTTP status is logged, never the key.
                DiagnosticLog.Write("share", "read", 0, (int)response.StatusCode);
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException("分享已过期、撤销或暂时无法读取。");
                var data = JObject.Parse(await response.Content.ReadAsStringAsync());
                var panel = new Windows.UI.Xaml.Controls.StackPanel();
                panel.Children.Add(new Windows.UI.Xaml.Controls.TextBlock { Text = "只读快照 · 不会自动导入或执行任何工具", TextWrapping = Windows.UI.Xaml.TextWrapping.Wrap, Margin = new Windows.UI.Xaml.Thickness(0,0,0,16) });
                // If "messages" is missing or is not an array, the loop runs zero times and only
                // the read-only notice is shown.
                foreach (var message in data["messages"] as JArray ?? new JArray())
                {
                    var item = new Windows.UI.Xaml.Controls.StackPanel();
                    // Any role other than "user", including a missing one, gets the assistant
                    // label.
                    item.Children.Add(new Windows.UI.Xaml.Controls.TextBlock { Text = message.Value<string>("role") == "user" ? "用户" : "LORLEVEL", FontWeight = Windows.UI.Text.FontWeights.SemiBold, Margin = new Windows.UI.Xaml.Thickness(0,0,0,8) });
                    item.Children.Add(new Windows.UI.Xaml.Controls.TextBlock { Text = message.Value<string>("content") ?? "", TextWrapping = Windows.UI.Xaml.TextWrapping.Wrap, IsTextSelectionEnabled = true });
                    panel.Children.Add(new Windows.UI.Xaml.Controls.Border { Child = item, Padding = new Windows.UI.Xaml.Thickness(16), Margin = new Windows.UI.Xaml.Thickness(0,0,0,12), BorderThickness = new Windows.UI.Xaml.Thickness(1), BorderBrush = Windows.UI.Xaml.Application.Current.Resources["SystemControlForegroundBaseLowBrush"] as Windows.UI.Xaml.Media.Brush });
                }
                await new ContentDialog { Title = data.Value<string>("title") ?? "分享的对话", Content = new Windows.UI.Xaml.Controls.ScrollViewer { Content = panel, MaxHeight = 540 }, PrimaryButtonText = "关闭" }.ShowAsync();
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged. InvalidOperationException messages are
                // the user-facing ones thrown above; other failures, such as a JSON parse error,
                // get a generic text.
                DiagnosticLog.Write("share", ex.GetType().Name);
                await new ContentDialog { Title = "无法打开分享", Content = ex is InvalidOperationException ? ex.Message : "链接无效或网络异常，请稍后重试。", PrimaryButtonText = "关闭" }.ShowAsync();
            }
            finally { Showing = false; }
        }
    }

    // Login
    public class LoginResponse
    {
        [JsonProperty("token")]
        public string Token { get; set; }
        [JsonProperty("user")]
        public LoginUser User { get; set; }
        [JsonProperty("requiresTwoFactor")]
        public bool RequiresTwoFactor { get; set; }
        [JsonProperty("twoFactorToken")]
        public string TwoFactorToken { get; set; }
        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        [JsonProperty("error")]
        public string Error { get; set; }
    }

    /// <summary>
    /// Login outcome handed back to callers, built from a LoginResponse and not deserialized
    /// itself.
    /// </summary>
    public class LoginResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Token { get; set; }
        public string Username { get; set; }
        public bool RequiresTwoFactor { get; set; }
        public string TwoFactorToken { get; set; }
        public string RefreshSessionWarning { get; set; }
    }

    public class AutoLoginResult
    {
        public bool Success { get; set; }
        public bool CredentialInvalid { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Nested "user" object of the login reply.
    /// </summary>
    public class LoginUser
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("avatar_url")]
        public string AvatarUrl { get; set; }
    }

    public class ApiResponse
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }

    /// <summary>
    /// Reply to an avatar upload, carrying the new avatar URL or an error.
    /// </summary>
    public class AvatarUploadResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("avatar_url")]
        public string AvatarUrl { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
