using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using EVNOVIO.Models;

namespace EVNOVIO.Services
{
    /// <summary>
    /// The server's membership calls: status, daily check-in and redeeming a tier with points.
    /// The tier, its end date and the points are always the server's answer; nothing is decided
    /// here.
    /// </summary>
    public sealed class MembershipService
    {
        private sealed class MembershipResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("error")]
            public string Error { get; set; }
        }

        private static readonly Lazy<MembershipService> _instance = new Lazy<MembershipService>(() => new MembershipService());

        private readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        private MembershipService()
        {
        }

        public static MembershipService Instance => _instance.Value;

        /// <summary>
        /// The points a 30-day tier costs, as shown on the redeem buttons. The server charges
        /// and may refuse; an unknown tier has no price.
        /// </summary>
        public static long GetPointsCost(string tier)
        {
            if (string.Equals(tier, "Pro", StringComparison.OrdinalIgnoreCase))
            {
                return 1000;
            }
            if (string.Equals(tier, "MAX", StringComparison.OrdinalIgnoreCase))
            {
                return 3000;
            }
            throw new ArgumentOutOfRangeException(nameof(tier), tier, "未知的会员档位。");
        }

        public async Task<(bool Success, MembershipInfo Membership, string Message)> GetMembershipAsync()
        {
            if (string.IsNullOrWhiteSpace(ServerConfig.GetToken()))
            {
                return (false, null, "登录已失效，请重新登录后重试。");
            }

            try
            {
                var (statusCode, body) = await SendAsync(HttpMethod.Get, "/api/user/membership", null).ConfigureAwait(false);
                return ParseMembershipResponse(statusCode, body);
            }
            catch
            {
                return (false, null, "无法连接服务器以同步会员状态。");
            }
        }

        public async Task<(bool Success, string Message)> CheckinAsync()
        {
            if (string.IsNullOrWhiteSpace(ServerConfig.GetToken()))
            {
                return (false, "登录已失效，请重新登录后重试。");
            }

            try
            {
                var (statusCode, body) = await SendAsync(HttpMethod.Post, "/api/user/membership/checkin", new { }).ConfigureAwait(false);
                return ParseActionResponse(statusCode, body, "签到失败");
            }
            catch
            {
                return (false, "无法连接服务器以完成签到。");
            }
        }

        /// <summary>
        /// The page names tiers by their display form (Pro, MAX); the server's are lower case.
        /// </summary>
        public async Task<(bool Success, string Message)> RedeemAsync(string tier)
        {
            if (string.IsNullOrWhiteSpace(ServerConfig.GetToken()))
            {
                return (false, "登录已失效，请重新登录后重试。");
            }

            try
            {
                var (statusCode, body) = await SendAsync(HttpMethod.Post, "/api/user/membership/redeem",
                    new { tier = (tier ?? string.Empty).ToLowerInvariant() }).ConfigureAwait(false);
                return ParseActionResponse(statusCode, body, "兑换失败");
            }
            catch
            {
                return (false, "无法连接服务器以完成兑换。");
            }
        }

        /// <summary>
        /// The request is built per attempt, so a retry after a token refresh sends the new
        /// token.
        /// </summary>
        private async Task<(int StatusCode, string Body)> SendAsync(HttpMethod method, string path, object body)
        {
            using (HttpResponseMessage response = await _httpClient.SendWithAuthRetryAsync(() =>
            {
                var request = new HttpRequestMessage(method, ServerConfig.GetServerUrl() + path);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ServerConfig.GetToken());
                ClientIdentity.AddHeaders(request);
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
                }
                return request;
            }).ConfigureAwait(false))
            {
                return ((int)response.StatusCode, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }

        /// <summary>
        /// Success needs a 2xx status and "success": true. The membership fields stand in the
        /// same object as "success"; a field the server leaves out keeps the model's default
        /// (free, no points, no check-in).
        /// </summary>
        internal static (bool Success, MembershipInfo Membership, string Message) ParseMembershipResponse(int statusCode, string body)
        {
            var payload = Deserialize<MembershipResponse>(body);
            var membership = Deserialize<MembershipInfo>(body);
            if (statusCode >= 200 && statusCode < 300 && payload?.Success == true && membership != null)
            {
                return (true, membership, payload.Message);
            }
            return (false, null, payload?.Error ?? payload?.Message ?? "无法同步会员状态（HTTP " + statusCode + "）。");
        }

        /// <summary>
        /// The server's "error" wins over "message"; the HTTP status is named only when the body
        /// carries neither.
        /// </summary>
        internal static (bool Success, string Message) ParseActionResponse(int statusCode, string body, string failure)
        {
            var payload = Deserialize<MembershipResponse>(body);
            if (statusCode >= 200 && statusCode < 300 && payload?.Success == true)
            {
                return (true, payload.Message);
            }
            return (false, payload?.Error ?? payload?.Message ?? failure + "（HTTP " + statusCode + "）。");
        }

        /// <summary>
        /// Null for an empty body or one that is not this JSON.
        /// </summary>
        private static T Deserialize<T>(string body) where T : class
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(body);
            }
            catch
            {
                return null;
            }
        }
    }
}
