/*
 * Logs the user in to the configured server and keeps that session alive. It handles password and
 * two-factor login, registration, token checks, silent renewal, logout, profile edits, and QR-code
 * login and approval. ServerConfig picks one of two renewal modes. Mobile mode keeps the refresh
 * cookies as a string in ServerConfig and sends them by hand on a plain HttpClient. Web mode keeps
 * them in a Windows HttpBaseProtocolFilter cookie store that sends them by itself. Every login
 * path ends in SaveLoginResultAsync, and both refresh paths share one semaphore so callers queued
 * behind a refresh that already replaced the token reuse that token.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using EVNOVIO.Models;

namespace EVNOVIO.Services
{
    /// <summary>
    /// Used as a process-wide singleton through Instance. Besides its HTTP clients and cookie
    /// filter it keeps no login state of its own; tokens, user details and flags are read from and
    /// written to ServerConfig on each call.
    /// </summary>
    public class AuthService
    {
        /// <summary>
        /// Lazy with a factory defaults to thread-safe execution, so the private constructor runs
        /// once, on the first read of Instance, even when several threads race for it.
        /// </summary>
        private static readonly Lazy<AuthService> _instance = new(() => new AuthService());
        public static AuthService Instance => _instance.Value;

        /// <summary>
        /// General client for JSON calls in both modes, including mobile-mode login, refresh and
        /// logout, and avatar and profile requests.
        /// </summary>
        private readonly System.Net.Http.HttpClient _httpClient;
        /// <summary>
        /// QR-only client whose handler neither follows redirects nor keeps a cookie jar, so no
        /// cookies from earlier responses go out on QR requests and Set-Cookie headers are handled
        /// only by this class.
        /// </summary>
        private readonly System.Net.Http.HttpClient _qrHttpClient;
        /// <summary>
        /// Windows cookie store used in web mode; it stays null in mobile mode, and every method
        /// that touches it checks for null first.
        /// </summary>
        private readonly Windows.Web.Http.Filters.HttpBaseProtocolFilter _webSessionFilter;
        private readonly Windows.Web.Http.HttpClient _webSessionHttpClient;
        /// <summary>
        /// One permit shared by the web and mobile refresh paths, so at most one refresh request of
        /// either kind is in flight at a time.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock;

        /// <summary>
        /// Re-read from ServerConfig on every access, while the constructor reads it only once. If
        /// the mode switches to web later, the web client is still null, and
        /// RefreshWebSessionCoreAsync checks for that.
        /// </summary>
        private static bool UsesMobilePersistentAuthentication =>
            ServerConfig.UsesMobilePersistentAuthentication();

        private static bool UsesNativeTokenAuthentication =>
            ServerConfig.UsesNativeTokenAuthentication();

        private AuthService()
        {
            // The 30-second timeout makes a stalled server surface as an exception, which each
            // public method turns into a failure message.
            _httpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // Redirects are turned off, so a redirect comes back as a non-success status and
            // QrRequestAsync and QrApprovalRequestAsync report it as an incomplete request instead
            // of following it.
            _qrHttpClient = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            }) { Timeout = TimeSpan.FromSeconds(30) };
            // Starts with one free permit, making it a mutual-exclusion lock that can be awaited
            // without blocking a thread.
            _refreshLock = new SemaphoreSlim(1, 1);
            // The web-mode filter and client are created only outside mobile mode, so
            // ClearWebRefreshSessionCookies, GetWebRefreshSessionCookieCount and
            // AcceptQrRefreshCookies do nothing in mobile mode.
            if (!UsesMobilePersistentAuthentication)
            {
                // With default cookie behaviour the filter stores cookies from responses and sends
                // matching ones back. That lets web-mode login leave refresh cookies behind which
                // later refresh and logout requests carry without extra code.
                _webSessionFilter = new Windows.Web.Http.Filters.HttpBaseProtocolFilter
                {
                    CookieUsageBehavior = Windows.Web.Http.Filters.HttpCookieUsageBehavior.Default
                };
                _webSessionHttpClient = new Windows.Web.Http.HttpClient(_webSessionFilter);
                // Every request sent through the web-session client asks for JSON, because login,
                // refresh and logout replies are parsed as JSON.
                _webSessionHttpClient.DefaultRequestHeaders.Append("Accept", "application/json");
            }
        }

        /// <summary>
        /// Sends email, password and the device fingerprint and name. It returns one of three
        /// results: a two-factor challenge, a saved successful login, or a failure message.
        /// Exceptions never escape; they become a connection-failure message.
        /// </summary>
        public async Task<LoginResult> LoginAsync(string email, string password)
        {
            try
            {
                var serverUrl = ServerConfig.GetServerUrl();
                var url = $"{serverUrl}/api/auth/login";
                var json = JsonConvert.SerializeObject(new
                {
                    email,
                    password,
                    deviceId = DeviceService.Instance.GetFingerprint(),
                    deviceName = DeviceService.Instance.GetCurrentDevice().DeviceName
                });

                // SendLoginJsonAsync picks the client for the current mode. In mobile mode it also
                // collects the refresh cookies from the response, which later reach
                // SaveLoginResultAsync as response.RefreshSession.
                var response = await SendLoginJsonAsync(url, json);
                if (response.Success)
                {
                    // DeserializeResponse returns null for a body that is not valid JSON, so a
                    // garbled 2xx reply gets its own message instead of reaching the catch below.
                    var data = DeserializeResponse<LoginResponse>(response.ResponseBody);
                    if (data == null)
                    {
                        return new LoginResult { Message = "服务器返回了无法识别的登录响应。" };
                    }

                    // The challenge is returned only when the flag is true and a non-blank
                    // challenge token came with it. A flag with an empty challenge token falls
                    // through to the token check and, with no access token, ends as an error
                    // message.
                    if (data?.RequiresTwoFactor == true && !string.IsNullOrWhiteSpace(data.TwoFactorToken))
                    {
                        return new LoginResult
                        {
                            Message = "需要双因素验证码",
                            RequiresTwoFactor = true,
                            TwoFactorToken = data.TwoFactorToken
                        };
                    }
                    var token = data?.Token;
                    // When the server sends no user object, the email stands in for the display
                    // name stored by SaveLoginResultAsync.
                    var username = data?.User?.Username ?? email;

                    if (!string.IsNullOrEmpty(token))
                    {
                        // Stores the identity and token, then sets up renewal for the current
                        // mode. The returned warning is non-null only in mobile mode when the
                        // response carried no refresh cookies.
                        var refreshSessionWarning = await SaveLoginResultAsync(
                            email, token, username, data?.User?.AvatarUrl, data?.RefreshToken, response.RefreshSession);

                        return new LoginResult
                        {
                            Success = true,
                            Message = "登录成功",
                            Token = token,
                            Username = username,
                            RefreshSessionWarning = refreshSessionWarning
                        };
                    }
                    else
                    {
                        // token 为空
                        return new LoginResult
                        {
                            Message = data?.Error ?? data?.Message ?? "服务器未返回有效令牌"
                        };
                    }
                }
                else
                {
                    // Uses the server's error or message field if present, otherwise the raw body
                    // cut to 200 characters, otherwise the generic login-failure text.
                    var errorMsg = GetResponseMessage(response.ResponseBody, "登录失败");
                    return new LoginResult { Message = errorMsg };
                }
            }
            catch (Exception ex)
            {
                return new LoginResult { Message = $"连接失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// Second login step: sends the challenge token that LoginAsync returned together with the
        /// user's code, and on success saves the session exactly as LoginAsync does.
        /// </summary>
        public async Task<LoginResult> VerifyTwoFactorAsync(
            string email, string twoFactorToken, string code)
        {
            try
            {
                // Blank input is rejected here without a network call, which also keeps Trim below
                // from running on a null code.
                if (string.IsNullOrWhiteSpace(twoFactorToken) || string.IsNullOrWhiteSpace(code))
                {
                    return new LoginResult { Message = "请输入双因素验证码" };
                }

                var serverUrl = ServerConfig.GetServerUrl();
                var url = $"{serverUrl}/api/auth/login/2fa";
                // The code is trimmed so spaces pasted around it do not fail verification. The
                // device fields match those sent at the first step.
                var json = JsonConvert.SerializeObject(new
                {
                    twoFactorToken,
                    code = code.Trim(),
                    deviceId = DeviceService.Instance.GetFingerprint(),
                    deviceName = DeviceService.Instance.GetCurrentDevice().DeviceName
                });

                var response = await SendLoginJsonAsync(url, json);
                if (!response.Success)
                {
                    return new LoginResult
                    {
                        Message = GetResponseMessage(response.ResponseBody, "双因素验证失败")
                    };
                }

                var data = DeserializeResponse<LoginResponse>(response.ResponseBody);
                if (data == null)
                {
                    return new LoginResult { Message = "服务器返回了无法识别的双因素验证响应。" };
                }

                var token = data?.Token;
                var username = data?.User?.Username ?? email;
                if (string.IsNullOrWhiteSpace(token))
                {
                    return new LoginResult
                    {
                        Message = data?.Error ?? data?.Message ?? "服务器未返回有效令牌"
                    };
                }

                // The warning about a missing refresh session reaches the caller in the same way
                // as for a one-step login.
                var refreshSessionWarning = await SaveLoginResultAsync(
                    email, token, username, data?.User?.AvatarUrl,
                    data?.RefreshToken, response.RefreshSession);

                return new LoginResult
                {
                    Success = true,
                    Message = "登录成功",
                    Token = token,
                    Username = username,
                    RefreshSessionWarning = refreshSessionWarning
                };
            }
            catch (Exception ex)
            {
                return new LoginResult { Message = $"连接失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// Creates the account only; it stores nothing and does not log in, so the caller must
        /// still run LoginAsync afterwards.
        /// </summary>
        public async Task<(bool Success, string Message)> RegisterAsync(string email, string password, string username)
        {
            try
            {
                var serverUrl = ServerConfig.GetServerUrl();
                var url = $"{serverUrl}/api/auth/register";
                var json = JsonConvert.SerializeObject(new
                {
                    email = email,
                    password = password,
                    username = username
                });

                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url);
                // The client identity headers are added before the body is attached, in the same
                // way as on every other request in this class.
                ClientIdentity.AddHeaders(request);
                request.Content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
                using var response = await DiagnosticTransport.SendAsync(_httpClient, request);
                var responseBody = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return (true, "注册成功，请登录");
                }
                else
                {
                    // Deserialized without the safe wrapper, so an error body that is not JSON
                    // throws here and the catch below reports it as a connection failure.
                    var errorData = JsonConvert.DeserializeObject<ApiResponse>(responseBody);
                    var errorMsg = errorData?.Error ?? errorData?.Message ?? "注册失败";
                    return (false, errorMsg);
                }
            }
            catch (Exception ex)
            {
                return (false, $"连接失败: {ex.Message}");
            }
        }

        public async Task<bool> VerifyTokenAsync()
        {
            return (await VerifyTokenWithDiagnosticAsync()).Success;
        }

        /// <summary>
        /// Checks the stored access token with the verify endpoint. With no token it returns a
        /// default result that is neither success nor invalid, so callers treat it as "not logged
        /// in" and not as a rejected credential.
        /// </summary>
        public async Task<AutoLoginResult> VerifyTokenWithDiagnosticAsync()
        {
            try
            {
                var token = ServerConfig.GetToken();
                if (string.IsNullOrEmpty(token)) return new AutoLoginResult();

                var serverUrl = ServerConfig.GetServerUrl();
                var url = $"{serverUrl}/api/auth/verify";
                var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                ClientIdentity.AddHeaders(request);
                var response = await DiagnosticTransport.SendAsync(_httpClient, request);

                if (!response.IsSuccessStatusCode)
                {
                    // Only 401 and 403 mark the credential as rejected; any other status, such as
                    // 500, counts as a temporary failure that keeps the stored login.
                    var invalid = (int)response.StatusCode == 401 || (int)response.StatusCode == 403;
                    return new AutoLoginResult
                    {
                        CredentialInvalid = invalid,
                        Message = invalid ? "登录会话已失效，请重新登录。" : "暂时无法验证登录会话。"
                    };
                }

                var responseBody = await response.Content.ReadAsStringAsync();
                // A success body that is not JSON throws here and ends in the catch as a temporary
                // failure, even though the server accepted the token.
                var data = JsonConvert.DeserializeObject<LoginResponse>(responseBody);
                if (data?.User != null)
                {
                    // Keeps the stored username when the server omits it, but overwrites the
                    // avatar URL with whatever came back, including null.
                    ServerConfig.SetUsername(data.User.Username ?? ServerConfig.GetUsername());
                    ServerConfig.SetAvatarUrl(data.User.AvatarUrl);
                }
                return new AutoLoginResult { Success = true };
            }
            catch (Exception ex)
            {
                // Only the exception's HResult is logged, not its message, and the caller sees a
                // generic text.
                DiagnosticLog.Write("auth", "error", 0, ex.HResult);
                return new AutoLoginResult { Message = "暂时无法验证登录会话。" };
            }
        }

        /// <summary>
        /// 异步尝试自动登录（避免阻塞UI线程）
        /// </summary>
        public async Task<bool> TryAutoLoginAsync()
        {
            return (await TryAutoLoginWithDiagnosticAsync()).Success;
        }

        /// <summary>
        /// Renews without checking token expiry. Mobile mode always tries its stored cookie
        /// session, while web mode tries only when an earlier login left refresh cookies, as
        /// recorded by the refresh-enabled flag.
        /// </summary>
        public async Task<bool> TryRefreshAuthenticationAsync()
        {
            if (UsesMobilePersistentAuthentication)
                return (await RefreshMobileAuthenticationAsync()).Success;
            if (!ServerConfig.GetWebRefreshSessionEnabled()) return false;
            return (await RefreshWebSessionAsync()).Success;
        }

        /// <summary>
        /// 在访问受保护 API 之前确保当前令牌仍然有效，令牌即将过期时先刷新。
        /// </summary>
        public async Task<bool> RefreshAuthenticationIfNeededAsync()
        {
            // Web mode always returns false here, because renewal there runs through
            // TryRefreshAuthenticationAsync and the refresh cookies, not expiry checks.
            if (!UsesMobilePersistentAuthentication) return false;

            var token = ServerConfig.GetToken();
            // With exp ten minutes ahead the token counts as fresh and true comes back without a
            // network call; with exp four minutes ahead, or a blank token, a refresh runs. A token
            // that cannot be decoded counts as fresh.
            if (!IsAccessTokenExpiringSoon(token))
                return !string.IsNullOrWhiteSpace(token);

            return (await RefreshMobileAuthenticationAsync()).Success;
        }
        /// <summary>
        /// Runs at startup when auto-login is on. It tries the renewal path for the current mode,
        /// clears stored credentials only when the server rejected them outright, and returns an
        /// empty result when there is nothing to renew.
        /// </summary>
        public async Task<AutoLoginResult> TryAutoLoginWithDiagnosticAsync()
        {
            if (!ServerConfig.GetAutoLoginEnabled()) return new AutoLoginResult();

            if (UsesMobilePersistentAuthentication)
            {
                var mobileRefresh = await RefreshMobileAuthenticationAsync();
                if (mobileRefresh.Success) return new AutoLoginResult { Success = true };
                if (mobileRefresh.CredentialInvalid)
                {
                    // A rejected mobile session clears the access token, the refresh token and the
                    // cookie string, so the next start goes straight to manual login instead of
                    // retrying credentials the server already refused.
                    ServerConfig.ClearAccessToken();
                    ServerConfig.ClearRefreshToken();
                    ServerConfig.ClearMobileRefreshSession();
                    return new AutoLoginResult { CredentialInvalid = true, Message = "登录会话已失效，请手动登录后完成双因素验证。" };
                }
                // RefreshMobileSessionAsync returns a null message when no cookie session is
                // stored, so that case becomes a plain empty result, while network errors keep
                // their message.
                return string.IsNullOrWhiteSpace(mobileRefresh.Message)
                    ? new AutoLoginResult()
                    : new AutoLoginResult { Message = mobileRefresh.Message };
            }

            if (ServerConfig.GetWebRefreshSessionEnabled())
            {
                var refreshResult = await RefreshWebSessionAsync();
                if (refreshResult.Success) return new AutoLoginResult { Success = true };
                if (refreshResult.CredentialInvalid)
                {
                    ServerConfig.ClearAccessToken();
                    // Deletes the filter's cookies and turns the flag off together, so later calls
                    // to TryRefreshAuthenticationAsync also stop trying.
                    ClearWebRefreshSessionCookies();
                    ServerConfig.SetWebRefreshSessionEnabled(false);
                    return new AutoLoginResult { CredentialInvalid = true, Message = "登录会话已失效，请手动登录后完成双因素验证。" };
                }
                // Other failures keep the cookies and the flag, so a later attempt can still
                // succeed once the network or server recovers.
                return new AutoLoginResult { Message = refreshResult.Message ?? "无法刷新登录会话。" };
            }

            return new AutoLoginResult();
        }

        /// <summary>
        /// Reads the token before waiting for the lock. If after getting the lock the stored token
        /// is non-blank and different, another caller already renewed it. Example: A and B both see
        /// T1, A refreshes to T2, then B sees T2 and returns success without a request.
        /// </summary>
        private async Task<(bool Success, bool CredentialInvalid, string Message)> RefreshWebSessionAsync()
        {
            var token = ServerConfig.GetToken();
            await _refreshLock.WaitAsync();
            try
            {
                var current = ServerConfig.GetToken();
                if (!string.IsNullOrWhiteSpace(current) && !string.Equals(current, token, StringComparison.Ordinal))
                    return (true, false, null);
                return await RefreshWebSessionCoreAsync();
            }
            finally
            {
                // Released in finally, so an exception inside the core refresh cannot leave later
                // refreshes waiting forever.
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// Posts to the refresh endpoint through the cookie filter, so the stored refresh cookies
        /// go out by themselves. The number of cookies the filter holds for that URI is logged
        /// before sending, with no cookie content.
        /// </summary>
        private async Task<(bool Success, bool CredentialInvalid, string Message)> RefreshWebSessionCoreAsync()
        {
            // Guards against the mode switching to mobile after construction, which would leave
            // the web client null.
            if (UsesMobilePersistentAuthentication || _webSessionHttpClient == null)
                return (false, false, "此设备不支持自动续期，请在令牌过期后重新登录。");

            var refreshUri = new Uri($"{ServerConfig.GetServerUrl()}/api/auth/refresh");
            var cookieCount = GetWebRefreshSessionCookieCount(refreshUri);
            DiagnosticLog.Write("auth", "started", cookieCount, 0);

            try
            {
                var refreshRequest = new Windows.Web.Http.HttpRequestMessage(Windows.Web.Http.HttpMethod.Post, refreshUri);
                // Carries the custom refresh marker header, an Origin equal to the configured
                // server URL and a no-store cache directive on top of the usual client identity
                // headers.
                refreshRequest.Headers.Append("X-LORLEVEL-Refresh", "1");
                refreshRequest.Headers.Append("Origin", ServerConfig.GetServerUrl());
                refreshRequest.Headers.Append("Cache-Control", "no-store");
                ClientIdentity.AddHeaders(refreshRequest);
                // Sends the same device fingerprint and name as login, so the server sees the same
                // device as at login.
                refreshRequest.Content = new Windows.Web.Http.HttpStringContent(
                    JsonConvert.SerializeObject(new { deviceId = DeviceService.Instance.GetFingerprint(), deviceName = DeviceService.Instance.GetCurrentDevice().DeviceName }),
                    Windows.Storage.Streams.UnicodeEncoding.Utf8,
                    "application/json");

                using var response = await DiagnosticTransport.SendAsync(_webSessionHttpClient, refreshRequest);
                var responseBody = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Only 401 and 403 mark the session as invalid. The message adds the status
                    // code and any server error text, so a 401 with {"error":"expired"} ends with
                    // the code 401 followed by a colon and "expired".
                    var invalid = response.StatusCode == Windows.Web.Http.HttpStatusCode.Unauthorized ||
                        response.StatusCode == Windows.Web.Http.HttpStatusCode.Forbidden;
                    var safeMessage = GetSafeServerMessage(responseBody);
                    DiagnosticLog.Write("auth", "error", 0, (int)response.StatusCode);

                    return (false, invalid,
                        $"无法刷新登录会话（HTTP {(int)response.StatusCode}）" +
                        (string.IsNullOrWhiteSpace(safeMessage) ? "。" : "：" + safeMessage));
                }

                // The reply must have Success set to true and a non-blank token; a 2xx body
                // without both is a failure but does not count as a rejected credential.
                var data = JsonConvert.DeserializeObject<LoginResponse>(responseBody);
                if (data?.Success != true || string.IsNullOrWhiteSpace(data.Token))
                {
                    return (false, false, "刷新接口返回了不完整的登录信息。");
                }

                // Only the access token is stored here; any rotated refresh cookie from the same
                // response has already been saved by the filter.
                ServerConfig.SetToken(data.Token);
                if (data.User != null)
                {
                    ServerConfig.SetUsername(data.User.Username ?? ServerConfig.GetUsername());
                    ServerConfig.SetAvatarUrl(data.User.AvatarUrl);
                }
                return (true, false, null);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("auth", "error", 0, ex.HResult);
                return (false, false, "刷新登录会话时发生网络或服务异常，请检查网络后重试。");
            }
        }

        /// <summary>
        /// Native-token renewal: posts the stored refresh token to the native refresh endpoint.
        /// Without a stored refresh token it returns failure with no message and no rejection flag.
        /// It takes no lock itself.
        /// </summary>
        private async Task<(bool Success, bool CredentialInvalid, string Message)> RefreshAccessTokenAsync()
        {
            var refreshToken = ServerConfig.GetRefreshToken();
            if (string.IsNullOrWhiteSpace(refreshToken))
                return (false, false, null);

            try
            {
                using var request = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Post, ServerConfig.GetServerUrl() + "/api/auth/native/refresh");
                ClientIdentity.AddHeaders(request);
                // Adds a client-type header with the value "uwp", added without validation, on top
                // of the standard identity headers.
                request.Headers.TryAddWithoutValidation("X-LORLEVEL-Client", "uwp");
                request.Content = new System.Net.Http.StringContent(JsonConvert.SerializeObject(new { refreshToken }),
                    System.Text.Encoding.UTF8, "application/json");
                using var response = await DiagnosticTransport.SendAsync(_httpClient, request);
                var responseBody = await response.Content.ReadAsStringAsync();
                var statusCode = (int)response.StatusCode;
                if (!response.IsSuccessStatusCode)
                {
                    return (false, statusCode == 401 || statusCode == 403,
                        $"无法刷新登录令牌（HTTP {statusCode}）。");
                }

                var data = JsonConvert.DeserializeObject<LoginResponse>(responseBody);
                if (string.IsNullOrWhiteSpace(data?.Token))
                    return (false, false, "刷新接口返回了不完整的登录信息。");

                ServerConfig.SetToken(data.Token);
                // A rotated refresh token replaces the stored one only when the reply includes
                // one, so a blank value never wipes out the old token.
                if (!string.IsNullOrWhiteSpace(data.RefreshToken))
                    ServerConfig.SetRefreshToken(data.RefreshToken);
                if (data.User != null)
                {
                    ServerConfig.SetUsername(data.User.Username ?? ServerConfig.GetUsername());
                    ServerConfig.SetAvatarUrl(data.User.AvatarUrl);
                }
                return (true, false, null);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("auth", "error", 0, ex.HResult);
                return (false, false, "无法刷新登录令牌，请检查网络后重试。");
            }
        }

        /// <summary>
        /// Same re-check under the lock as RefreshWebSessionAsync. The semaphore is shared, so a
        /// mobile refresh also waits behind a web refresh that is in progress.
        /// </summary>
        private async Task<(bool Success, bool CredentialInvalid, string Message)> RefreshMobileAuthenticationAsync()
        {
            var accessTokenBeforeRefresh = ServerConfig.GetToken();
            await _refreshLock.WaitAsync();
            try
            {
                var current = ServerConfig.GetToken();
                if (!string.IsNullOrWhiteSpace(current) && !string.Equals(current, accessTokenBeforeRefresh, StringComparison.Ordinal))
                    return (true, false, null);
                return await RefreshMobileAuthenticationCoreAsync();
            }
            finally { _refreshLock.Release(); }
        }
        private async Task<(bool Success, bool CredentialInvalid, string Message)> RefreshMobileAuthenticationCoreAsync()
        {
            return await RefreshMobileSessionAsync();
        }

        /// <summary>
        /// Sends the stored cookie string by hand as the Cookie header. With no stored string it
        /// returns a failure with a null message and no rejection flag, which auto-login turns into
        /// an empty result.
        /// </summary>
        private async Task<(bool Success, bool CredentialInvalid, string Message)> RefreshMobileSessionAsync()
        {
            var cookieHeader = ServerConfig.GetMobileRefreshSession();
            if (string.IsNullOrWhiteSpace(cookieHeader))
                return (false, false, null);

            try
            {
                using var request = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Post,
                    ServerConfig.GetServerUrl() + "/api/auth/refresh");
                ClientIdentity.AddHeaders(request);
                request.Headers.TryAddWithoutValidation("X-LORLEVEL-Refresh", "1");
                request.Headers.TryAddWithoutValidation("Origin", ServerConfig.GetServerUrl());
                request.Headers.TryAddWithoutValidation("Cache-Control", "no-store");
                request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                // Asks for JSON explicitly because _httpClient, unlike the web-session client, has
                // no default Accept header.
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                request.Content = new System.Net.Http.StringContent(JsonConvert.SerializeObject(new
                {
                    deviceId = DeviceService.Instance.GetFingerprint(),
                    deviceName = DeviceService.Instance.GetCurrentDevice().DeviceName
                }), System.Text.Encoding.UTF8, "application/json");

                using var response = await DiagnosticTransport.SendAsync(_httpClient, request);
                var responseBody = await response.Content.ReadAsStringAsync();
                var statusCode = (int)response.StatusCode;
                if (!response.IsSuccessStatusCode)
                {
                    var safeMessage = GetSafeServerMessage(responseBody);
                    DiagnosticLog.Write("auth", "error", 0, statusCode);
                    // A rejected credential comes back with a null message, since
                    // TryAutoLoginWithDiagnosticAsync supplies its own text for that case; other
                    // failures get a retry hint.
                    var invalid = statusCode == 401 || statusCode == 403;
                    return (false, invalid,
                        invalid
                            ? null
                            : "无法恢复登录会话，请检查网络后重试。");
                }

                var data = JsonConvert.DeserializeObject<LoginResponse>(responseBody);
                if (data?.Success != true || string.IsNullOrWhiteSpace(data.Token))
                    return (false, false, "刷新接口返回了不完整的登录信息。");

                // The new access token is saved before the cookies are merged, so a throw while
                // merging still leaves the renewed token stored.
                ServerConfig.SetToken(data.Token);
                if (data.User != null)
                {
                    ServerConfig.SetUsername(data.User.Username ?? ServerConfig.GetUsername());
                    ServerConfig.SetAvatarUrl(data.User.AvatarUrl);
                }
                // Folds the response's Set-Cookie values into the stored string. Example: stored
                // "a=1; r=old" with "r=new; Path=/" in the reply becomes a=1 and r=new. If every
                // cookie is expired the result is null and the session is cleared. With no
                // Set-Cookie header nothing is written.
                var mergedCookies = MergeMobileRefreshSession(cookieHeader, response, out var receivedCookie);
                if (receivedCookie)
                {
                    if (string.IsNullOrWhiteSpace(mergedCookies)) ServerConfig.ClearMobileRefreshSession();
                    else ServerConfig.SetMobileRefreshSession(mergedCookies);
                }
                return (true, false, null);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("auth", "error", 0, ex.HResult);
                return (false, false, "无法恢复登录会话，请检查网络后重试。");
            }
        }

        /// <summary>
        /// Gives only the cookies set by this response, with attributes removed, or null when there
        /// were none; login uses it to capture a fresh refresh session.
        /// </summary>
        private static string GetRefreshSessionFromResponse(System.Net.Http.HttpResponseMessage response)
        {
            return MergeMobileRefreshSession(null, response, out _);
        }

        /// <summary>
        /// Each Set-Cookie value is cut at its first semicolon to keep just name=value, so the
        /// stored string can be sent as a Cookie header. receivedCookie becomes true for any
        /// well-formed cookie, including one that only deletes.
        /// </summary>
        private static string MergeMobileRefreshSession(
            string existingSession, System.Net.Http.HttpResponseMessage response, out bool receivedCookie)
        {
            var cookies = ParseCookieHeader(existingSession);
            receivedCookie = false;
            if (!response.Headers.TryGetValues("Set-Cookie", out var values))
            {
                return SerializeCookies(cookies);
            }

            foreach (var value in values)
            {
                var semicolon = value.IndexOf(';');
                var pair = (semicolon < 0 ? value : value.Substring(0, semicolon)).Trim();
                var equals = pair.IndexOf('=');
                // Skips values with no '=' or an empty name, such as "flag" or "=x", so they
                // neither set receivedCookie nor change the stored set.
                if (string.IsNullOrWhiteSpace(pair) || equals <= 0) continue;
                var name = pair.Substring(0, equals).Trim();
                if (string.IsNullOrWhiteSpace(name)) continue;
                receivedCookie = true;
                // An expiring cookie is removed by name; any other cookie adds or replaces the
                // entry with the same name.
                if (IsExpiredCookie(value)) cookies.Remove(name);
                else cookies[name] = pair;
            }

            return SerializeCookies(cookies);
        }
        /// <summary>
        /// Splits a Cookie header on ';' and keys each trimmed "name=value" by its case-sensitive
        /// name, a later duplicate replacing an earlier one. Example: " a=1; b=2; junk; =3" gives
        /// a→"a=1" and b→"b=2". Null gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> ParseCookieHeader(string cookieHeader)
        {
            var cookies = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var rawPart in (cookieHeader ?? string.Empty).Split(';'))
            {
                var part = rawPart.Trim();
                var equals = part.IndexOf('=');
                if (equals > 0)
                {
                    var name = part.Substring(0, equals).Trim();
                    if (!string.IsNullOrWhiteSpace(name)) cookies[name] = part;
                }
            }
            return cookies;
        }

        private static string SerializeCookies(Dictionary<string, string> cookies)
        {
            // An empty set becomes null, not an empty string, so callers can test for "no session"
            // with IsNullOrWhiteSpace.
            return cookies == null || cookies.Count == 0 ? null : string.Join("; ", cookies.Values);
        }

        /// <summary>
        /// Looks case-insensitively anywhere in the header text for a zero or negative Max-Age; an
        /// Expires date in the past is not checked.
        /// </summary>
        private static bool IsExpiredCookie(string setCookie)
        {
            return setCookie.IndexOf("max-age=0", StringComparison.OrdinalIgnoreCase) >= 0 ||
                setCookie.IndexOf("max-age=-", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Counts the distinct named cookies in a Cookie header string using the same rules as
        /// ParseCookieHeader.
        /// </summary>
        private static int CountCookies(string cookieHeader)
        {
            return ParseCookieHeader(cookieHeader).Count;
        }

        /// <summary>
        /// Decodes the middle segment of a three-part JWT and reads "exp" in Unix seconds. It
        /// returns true when the token is blank or expires within 300 seconds. Example: now 1000
        /// and exp 1250 gives 1250 ≤ 1300, so true. A wrong segment count, a decode error or a
        /// missing exp give false.
        /// </summary>
        private static bool IsAccessTokenExpiringSoon(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return true;
            try
            {
                var parts = token.Split('.');
                if (parts.Length != 3) return false;
                // Maps base64url characters back to standard base64 and pads with '='. Example: a
                // 10-character payload gets (4 - 10 % 4) % 4 = 2 pad characters, and a
                // 12-character one gets 0.
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload));
                var exp = JObject.Parse(json).Value<long?>("exp");
                return exp.HasValue && exp.Value <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300;
            }
            catch { return false; }
        }

        /// <summary>
        /// Tells the server to log out using the current mode's client. On 401 it tries one refresh
        /// and, if that works, sends logout once more. Local state is cleared whatever happens, and
        /// errors are only logged.
        /// </summary>
        public async Task LogoutAsync()
        {
            try
            {
                var statusCode = UsesMobilePersistentAuthentication
                    ? await SendMobileSessionLogoutAsync()
                    : await SendWebSessionLogoutAsync();
                // Only 401 triggers the refresh-and-retry; any other failing status goes straight
                // to local cleanup without a retry.
                if (statusCode == 401)
                {
                    var refreshed = UsesMobilePersistentAuthentication
                        ? (await RefreshMobileAuthenticationAsync()).Success
                        : (await RefreshWebSessionAsync()).Success;
                    if (refreshed && UsesMobilePersistentAuthentication)
                        await SendMobileSessionLogoutAsync();
                    else if (refreshed)
                        await SendWebSessionLogoutAsync();
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("auth", "error", 0, ex.HResult);
            }
            finally
            {
                // Runs in finally, so the device ends up logged out even when the server is
                // unreachable or logout fails. Web cookies, the chat stream and cache, saved
                // credentials and the translation session all go.
                ClearWebRefreshSessionCookies();
                ChatService.Instance.CancelCurrentStream();
                ChatService.Instance.ClearSessionsCache();
                ServerConfig.ClearSavedCredentials();
                ServerConfig.SetTranslationSessionId(null);
            }
        }

        /// <summary>
        /// 登出目前凭据背后账户的所有设备，并清除本机会话状态
        /// </summary>
        public async Task<(bool Success, string Message)> LogoutAllDevicesAsync()
        {
            // The bearer token is required here; without one the call fails at once and local
            // state stays as it is.
            var token = ServerConfig.GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                return (false, "登录已失效，请重新登录后重试。");
            }

            try
            {
                using (var logoutAllRequest = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Post, $"{ServerConfig.GetServerUrl()}/api/auth/logout-all"))
                {
                    ClientIdentity.AddHeaders(logoutAllRequest);
                    logoutAllRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    using (var response = await DiagnosticTransport.SendAsync(_httpClient, logoutAllRequest))
                    {
                        var responseBody = await response.Content.ReadAsStringAsync();
                        if (!response.IsSuccessStatusCode)
                        {
                            // On a server error, return happens before the cleanup below, so this
                            // device stays logged in when the request fails.
                            return (false, GetResponseMessage(responseBody, "登出所有设备失败"));
                        }
                    }
                }

                // Local cleanup runs only after the server confirms success and matches
                // LogoutAsync except that the translation session id is not reset here.
                ClearWebRefreshSessionCookies();

                // 清除本机会话状态
                ChatService.Instance.CancelCurrentStream();
                ChatService.Instance.ClearSessionsCache();
                ServerConfig.ClearSavedCredentials();

                return (true, "所有设备已退出登录。");
            }
            catch (Exception ex)
            {
                return (false, $"登出所有设备失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes every cookie the filter returns for the server URL. In mobile mode it does
        /// nothing. An invalid server URL or a cookie-store error is logged and not thrown.
        /// </summary>
        public void ClearWebRefreshSessionCookies()
        {
            if (_webSessionFilter == null) return;
            try
            {
                var serverUri = new Uri(ServerConfig.GetServerUrl());
                foreach (var cookie in _webSessionFilter.CookieManager.GetCookies(serverUri))
                {
                    _webSessionFilter.CookieManager.DeleteCookie(cookie);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("auth", "error", 0, ex.HResult);
            }
        }

        /// <summary>
        /// 上传头像
        /// </summary>
        public async Task<(bool Success, string Message, string AvatarUrl)> UploadAvatarAsync(Windows.Storage.StorageFile file)
        {
            if (file == null) return (false, "请选择头像图片", null);

            try
            {
                // 校验扩展名
                var ext = System.IO.Path.GetExtension(file.Name)?.ToLowerInvariant();
                // GetExtension returns an empty string for a name without an extension, which maps
                // to null and is rejected with the supported-formats message.
                var contentType = GetAvatarContentType(ext);
                if (contentType == null)
                {
                    return (false, "请选择 JPG、PNG、GIF 或 WebP 图片", null);
                }

                // 校验文件大小 (<= 5MB)
                var props = await file.GetBasicPropertiesAsync();
                // Zero-byte files are rejected along with oversized ones, using the same size
                // message.
                if (props.Size == 0 || props.Size > 5 * 1024 * 1024)
                {
                    return (false, "头像图片大小必须在 5 MB 以内", null);
                }

                var token = ServerConfig.GetToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    return (false, "登录已失效，请重新登录后再上传头像", null);
                }

                // 读取文件到 byte[]
                var buffer = await Windows.Storage.FileIO.ReadBufferAsync(file);
                var fileBytes = new byte[buffer.Length];
                using (var reader = Windows.Storage.Streams.DataReader.FromBuffer(buffer))
                {
                    reader.ReadBytes(fileBytes);
                }

                var fileContent = new System.Net.Http.ByteArrayContent(fileBytes);
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);

                using var multipart = new System.Net.Http.MultipartFormDataContent();
                multipart.Add(fileContent, "avatar", file.Name);

                var serverUrl = ServerConfig.GetServerUrl();
                var url = $"{serverUrl}/api/user/avatar";

                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                ClientIdentity.AddHeaders(request);
                request.Content = multipart;
                using var response = await DiagnosticTransport.SendAsync(_httpClient, request);

                var responseBody = await response.Content.ReadAsStringAsync();
                // A reply that is not JSON throws here and reaches the catch; a JSON reply counts
                // as success only with a 2xx status, a true Success flag and a non-empty avatar
                // URL.
                var result = JsonConvert.DeserializeObject<AvatarUploadResponse>(responseBody);

                if (response.IsSuccessStatusCode && result != null && result.Success && !string.IsNullOrEmpty(result.AvatarUrl))
                {
                    // 刷新本地头像缓存
                    ServerConfig.SetAvatarUrl(result.AvatarUrl);
                    return (true, "头像已更新", result.AvatarUrl);
                }
                else
                {
                    var errorMsg = result?.Error ?? result?.Message;
                    // With no server text, the failure message shows the HTTP status code, for
                    // example 413.
                    return (false, string.IsNullOrWhiteSpace(errorMsg) ? $"头像上传失败（HTTP {(int)response.StatusCode}）" : errorMsg, null);
                }
            }
            catch (Exception ex)
            {
                return (false, $"头像上传失败: {ex.Message}", null);
            }
        }

        /// <summary>
        /// 更新用户名；服务器返回新令牌时一并保存。
        /// </summary>
        public async Task<(bool Success, string Username, string Message)> UpdateUsernameAsync(string username)
        {
            username = (username ?? string.Empty).Trim();
            if (username.Length > 80)
            {
                return (false, null, "用户名不能超过 80 个字符。");
            }

            var token = ServerConfig.GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                return (false, null, "登录已失效，请重新登录后再修改用户名。");
            }

            try
            {
                var serverUrl = ServerConfig.GetServerUrl();
                var url = $"{serverUrl}/api/user/profile";
                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Put, url);
                ClientIdentity.AddHeaders(request);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                // Sends the stored email together with the new username in a PUT to the profile
                // endpoint.
                var json = JsonConvert.SerializeObject(new { email = ServerConfig.GetEmail(), username = username });
                request.Content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
                using var response = await DiagnosticTransport.SendAsync(_httpClient, request);

                var responseBody = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<ProfileUpdateResponse>(responseBody);

                if (response.IsSuccessStatusCode && result?.Success == true)
                {
                    // A new token from the server replaces the stored one before the username is
                    // saved; with no token in the reply the old one stays.
                    if (!string.IsNullOrWhiteSpace(result.Token))
                    {
                        ServerConfig.SetToken(result.Token);
                    }

                    // The name the server echoes back takes priority over the requested one, and a
                    // blank avatar URL in the reply leaves the stored avatar unchanged.
                    var savedUsername = result.User?.Username ?? username;
                    ServerConfig.SetUsername(savedUsername);
                    if (!string.IsNullOrWhiteSpace(result.User?.AvatarUrl))
                    {
                        ServerConfig.SetAvatarUrl(result.User.AvatarUrl);
                    }

                    return (true, savedUsername, result.Message ?? "用户名已更新。");
                }

                var errorMsg = result?.Error ?? result?.Message;
                return (false, null, errorMsg ?? $"更新用户资料失败（HTTP {(int)response.StatusCode}）。");
            }
            catch (Exception ex)
            {
                return (false, null, $"用户名更新失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Matching is case-sensitive, so UploadAvatarAsync lowercases the extension first.
        /// Anything outside these four formats gives null.
        /// </summary>
        private static string GetAvatarContentType(string extension)
        {
            switch (extension)
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".gif":
                    return "image/gif";
                case ".webp":
                    return "image/webp";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Used by a signed-in device to approve another device's QR login, through the claim and
        /// then confirm steps. It uses the attempt's own server URL and token. It checks
        /// attempt.CanApprove against the current server and token again after sending and after
        /// reading, and throws cancellation if that check fails.
        /// </summary>
        public async Task<JObject> QrApprovalRequestAsync(
            string action, JObject payload, QrApprovalAttempt attempt,
            CancellationToken cancellationToken = default)
        {
            // Throws for any action other than "claim" or "confirm", so no other QR endpoint can
            // be hit with the bearer token.
            if (action != "claim" && action != "confirm") throw new ArgumentException("Unsupported QR approval action");
            if (attempt == null || !attempt.CanApprove(ServerConfig.GetServerUrl(), ServerConfig.GetToken()))
                throw new OperationCanceledException();
            var serverUrl = attempt.ServerUrl.TrimEnd('/');
            using var request = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Post, $"{serverUrl}/api/auth/qr/{action}");
            ClientIdentity.AddHeaders(request);
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", attempt.Token);
            request.Content = new System.Net.Http.StringContent(
                payload.ToString(Formatting.None), System.Text.Encoding.UTF8, "application/json");
            // Cancellation reaches only the send; reading the body does not observe the token, so
            // the check after reading covers that step.
            using var response = await DiagnosticTransport.SendAsync(
                _qrHttpClient, request, cancellationToken);
            DiagnosticLog.Write("auth", $"qr_{action}", 0, (int)response.StatusCode);
            // Repeated after the response because the user may have logged out or switched server
            // while the request ran; the reply is then dropped even if it succeeded.
            if (!attempt.CanApprove(ServerConfig.GetServerUrl(), ServerConfig.GetToken())
                || cancellationToken.IsCancellationRequested) throw new OperationCanceledException();
            // A 410 on claim becomes its own exception type so callers can tell an expired code
            // from other failures; 410 on confirm is treated as a general failure.
            if (action == "claim" && (int)response.StatusCode == 410) throw new QrScanExpiredException();
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("扫码授权请求未完成");
            var body = await response.Content.ReadAsStringAsync();
            var result = JObject.Parse(body);
            if (!attempt.CanApprove(ServerConfig.GetServerUrl(), ServerConfig.GetToken())
                || cancellationToken.IsCancellationRequested) throw new OperationCanceledException();
            return result;
        }

        /// <summary>
        /// Runs the QR login steps on the device being logged in: create, poll, image, consume and
        /// cancel. No bearer header is sent. Every action except cancel needs attempt.CanAccept to
        /// pass first, so cancel can still reach the server after the attempt is dropped.
        /// </summary>
        public async Task<JObject> QrRequestAsync(
            string action, JObject payload, QrLoginAttempt attempt)
        {
            if (attempt == null) throw new ArgumentNullException(nameof(attempt));
            if (action != "create" && action != "poll" && action != "image" && action != "consume" && action != "cancel")
                throw new ArgumentException("Unsupported QR action");
            if (action != "cancel"
                && !attempt.CanAccept(ServerConfig.GetServerUrl(), ServerConfig.GetToken()))
                throw new OperationCanceledException();
            var serverUrl = attempt.ServerUrl.TrimEnd('/');
            var url = $"{serverUrl}/api/auth/qr/{action}";
            using var request = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Post, url);
            ClientIdentity.AddHeaders(request);
            request.Content = new System.Net.Http.StringContent(
                payload.ToString(Formatting.None),
                System.Text.Encoding.UTF8,
                "application/json");
            using var response = await DiagnosticTransport.SendAsync(_qrHttpClient, request);
            DiagnosticLog.Write("auth", $"qr_{action}", 0, (int)response.StatusCode);
            var body = await response.Content.ReadAsStringAsync();
            // The body is parsed before the status check, so an error reply that is not JSON
            // surfaces as a JSON parse exception instead of the request-incomplete error.
            var result = JObject.Parse(body);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException("扫码登录请求未完成");
            // Consume returns real tokens, so if the attempt can no longer be accepted or the
            // reply is incomplete, the issued token is revoked first, so the server session it
            // opened is logged out.
            if (action == "consume")
            {
                var login = result.ToObject<LoginResponse>();
                if (!attempt.CanAccept(ServerConfig.GetServerUrl(), ServerConfig.GetToken()))
                {
                    await RevokeUnacceptedQrSessionAsync(serverUrl, login?.Token);
                    throw new OperationCanceledException();
                }
                if (string.IsNullOrWhiteSpace(login?.Token) || login.User == null)
                {
                    await RevokeUnacceptedQrSessionAsync(serverUrl, login?.Token);
                    throw new InvalidOperationException("登录响应不完整");
                }
                // 记住密码时保留扫码登录返回的 refresh Cookie，以便静默续期。
                if (!UsesMobilePersistentAuthentication && ServerConfig.GetRememberPassword())
                    AcceptQrRefreshCookies(response, serverUrl);
                // Saves through the same path as password login; the email comes from the reply's
                // user object, and the mobile refresh session from this response's Set-Cookie
                // headers.
                await SaveLoginResultAsync(
                    result["user"]?.Value<string>("email"), login.Token, login.User.Username,
                    login.User.AvatarUrl, login.RefreshToken, GetRefreshSessionFromResponse(response));
            }
            return result;
        }

        /// <summary>
        /// Copies refresh cookies from a QR consume response, which came through the cookie-less QR
        /// client, into the web filter. Then web-mode refresh and logout send them the same way as
        /// after a password login.
        /// </summary>
        private void AcceptQrRefreshCookies(System.Net.Http.HttpResponseMessage response,
            string server)
        {
            if (_webSessionFilter == null) return;
            if (!response.Headers.TryGetValues("Set-Cookie", out var values)) return;
            // 接收全部响应 Cookie，再把所有有效的 refresh Cookie 复制到 Web 会话。
            var cookies = new CookieContainer();
            var submittedOrigin = new Uri(server + "/api/auth/qr/consume");
            foreach (var value in values) cookies.SetCookies(submittedOrigin, value);
            // Asking for the cookies that would go to the refresh URL keeps only those whose path
            // covers it, for example Path=/api/auth but not Path=/api/other; expired cookies and
            // cookies without Secure are then skipped.
            foreach (Cookie cookie in cookies.GetCookies(new Uri(server + "/api/auth/refresh")))
            {
                if (cookie.Expired || !cookie.Secure) continue;
                // The native cookie is bound to the consume host and the original path and is
                // always marked Secure and HttpOnly.
                var native = new Windows.Web.Http.HttpCookie(
                    cookie.Name, submittedOrigin.Host, cookie.Path);
                native.Value = cookie.Value;
                native.Secure = true;
                native.HttpOnly = true;
                // DateTime.MinValue means the header had no expiry, so the native cookie is left
                // as a session cookie.
                if (cookie.Expires != DateTime.MinValue)
                    native.Expires = new DateTimeOffset(cookie.Expires.ToUniversalTime());
                _webSessionFilter.CookieManager.SetCookie(native);
            }
        }

        /// <summary>
        /// Logs out a token this client will not keep. A blank token skips the call, and failures
        /// are only logged by exception type, so the caller's own exception is still the one
        /// thrown.
        /// </summary>
        private async Task RevokeUnacceptedQrSessionAsync(string server, string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return;
            try
            {
                using var request = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Post, $"{server}/api/auth/logout");
                ClientIdentity.AddHeaders(request);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                using var response = await DiagnosticTransport.SendAsync(_qrHttpClient, request);
                DiagnosticLog.Write("auth", "qr_discard_revoke", 0, (int)response.StatusCode);
            }
            catch (Exception ex) { DiagnosticLog.Write("auth", ex.GetType().Name); }
        }

        /// <summary>
        /// Writes email, username, avatar and token, and clears any translation session. Web
        /// without remember-password deletes the refresh cookies and turns renewal off. Mobile
        /// mode, whatever the remember setting, stores the cookie string or returns a warning when
        /// there is none. Web with remember-password turns renewal on only if refresh cookies
        /// exist.
        /// </summary>
        private async Task<string> SaveLoginResultAsync(
            string email, string token, string username, string avatarUrl,
            string refreshToken = null, string mobileRefreshSession = null)
        {
            ServerConfig.SetTranslationSessionId(null);
            ServerConfig.SetEmail(email);
            ServerConfig.SetUsername(username);
            ServerConfig.SetAvatarUrl(avatarUrl);
            ServerConfig.SetToken(token);
            if (!ServerConfig.GetRememberPassword() && !UsesMobilePersistentAuthentication)
            {
                ClearWebRefreshSessionCookies();
                ServerConfig.SetWebRefreshSessionEnabled(false);
                return null;
            }
            if (UsesMobilePersistentAuthentication)
            {
                if (!string.IsNullOrWhiteSpace(mobileRefreshSession))
                    ServerConfig.SetMobileRefreshSession(mobileRefreshSession);
                if (string.IsNullOrWhiteSpace(mobileRefreshSession))
                    return "登录成功，但服务器未返回可续期的登录凭据，请在令牌过期后重新登录。";
                return null;
            }
            var refreshUri = new Uri($"{ServerConfig.GetServerUrl()}/api/auth/refresh");
            // In web mode the login reply went through the filter client, so any refresh cookie it
            // set is already in the store; renewal is turned on only if the filter has a cookie
            // for the refresh URL.
            ServerConfig.SetWebRefreshSessionEnabled(GetWebRefreshSessionCookieCount(refreshUri) > 0);
            return null;
        }

        /// <summary>
        /// Returns 0 in mobile mode and when the cookie store throws, so callers treat both cases
        /// as having no refresh cookies.
        /// </summary>
        private int GetWebRefreshSessionCookieCount(Uri refreshUri)
        {
            if (_webSessionFilter == null) return 0;
            try { return _webSessionFilter.CookieManager.GetCookies(refreshUri).Count; }
            catch { return 0; }
        }

        /// <summary>
        /// Prefers the server's error field over its message field and returns null when both are
        /// blank; any text is cleaned and cut by TruncateResponseMessage.
        /// </summary>
        private static string GetSafeServerMessage(string responseBody)
        {
            var data = DeserializeResponse<ApiResponse>(responseBody);
            var message = data?.Error ?? data?.Message;
            return string.IsNullOrWhiteSpace(message) ? null : TruncateResponseMessage(message);
        }

        /// <summary>
        /// Catches only JSON errors, logging their HResult and returning null; the class constraint
        /// makes null a usable "unreadable" value.
        /// </summary>
        private static T DeserializeResponse<T>(string responseBody) where T : class
        {
            try { return JsonConvert.DeserializeObject<T>(responseBody); }
            catch (JsonException ex) { DiagnosticLog.Write("auth", "error", 0, ex.HResult); return null; }
        }

        /// <summary>
        /// Falls back in three steps. Example: the body "&lt;html&gt;Bad Gateway&lt;/html&gt;"
        /// fails to parse, so there is no safe message, and because the body is not blank it is
        /// returned cut to 200 characters; an empty body returns the fallback text.
        /// </summary>
        private static string GetResponseMessage(string responseBody, string fallbackMessage)
        {
            var safeMessage = GetSafeServerMessage(responseBody);
            if (!string.IsNullOrWhiteSpace(safeMessage)) return safeMessage;
            return string.IsNullOrWhiteSpace(responseBody)
                ? fallbackMessage
                : TruncateResponseMessage(responseBody);
        }

        /// <summary>
        /// Replaces carriage returns and line feeds with spaces and trims, so the text fits on one
        /// line in the UI. Example: a 250-character message keeps its first 200 characters.
        /// </summary>
        private static string TruncateResponseMessage(string message)
        {
            var normalized = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return normalized.Length <= 200 ? normalized : normalized.Substring(0, 200);
        }

        /// <summary>
        /// Web-mode POST through the filter client, so Set-Cookie headers in the reply, such as the
        /// login's refresh cookie, land in the cookie store.
        /// </summary>
        private async Task<Windows.Web.Http.HttpResponseMessage> SendWebSessionJsonAsync(string url, string json)
        {
            var request = new Windows.Web.Http.HttpRequestMessage(
                Windows.Web.Http.HttpMethod.Post,
                new Uri(url));
            ClientIdentity.AddHeaders(request);
            request.Content = new Windows.Web.Http.HttpStringContent(
                json,
                Windows.Storage.Streams.UnicodeEncoding.Utf8,
                "application/json");

            return await DiagnosticTransport.SendAsync(_webSessionHttpClient, request);
        }

        /// <summary>
        /// Copies status, body and refresh cookies out of either client's response, so the login
        /// methods do not depend on which client was used. RefreshSession is set only in mobile
        /// mode.
        /// </summary>
        private sealed class LoginHttpResponse
        {
            public bool Success { get; set; }
            public int StatusCode { get; set; }
            public string ResponseBody { get; set; }
            public string RefreshSession { get; set; }
        }

        private async Task<LoginHttpResponse> SendLoginJsonAsync(string url, string json)
        {
            if (UsesMobilePersistentAuthentication)
            {
                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url);
                ClientIdentity.AddHeaders(request);
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                request.Content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
                using var response = await DiagnosticTransport.SendAsync(_httpClient, request);
                return new LoginHttpResponse
                {
                    Success = response.IsSuccessStatusCode,
                    StatusCode = (int)response.StatusCode,
                    ResponseBody = await response.Content.ReadAsStringAsync(),
                    RefreshSession = GetRefreshSessionFromResponse(response)
                };
            }
            // In web mode RefreshSession stays null; the refresh cookies live in the filter, and
            // SaveLoginResultAsync counts them there.
            using var response2 = await SendWebSessionJsonAsync(url, json);
            return new LoginHttpResponse
            {
                Success = response2.IsSuccessStatusCode,
                StatusCode = (int)response2.StatusCode,
                ResponseBody = await response2.Content.ReadAsStringAsync()
            };
        }

        /// <summary>
        /// Maps the profile update reply; the token field is filled only when the server issues a
        /// replacement token.
        /// </summary>
        public class ProfileUpdateResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("token")]
            public string Token { get; set; }

            [JsonProperty("user")]
            public LoginUser User { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("error")]
            public string Error { get; set; }
        }

        /// <summary>
        /// Sends logout through the filter client, so the refresh cookies go with it and the server
        /// can end the renewable session. The bearer token is added only if present, and the status
        /// code goes back for LogoutAsync's 401 retry.
        /// </summary>
        private async Task<int> SendWebSessionLogoutAsync()
        {
            using var request = new Windows.Web.Http.HttpRequestMessage(
                Windows.Web.Http.HttpMethod.Post,
                new Uri($"{ServerConfig.GetServerUrl()}/api/auth/logout"));
            request.Headers.Append("Cache-Control", "no-store");
            ClientIdentity.AddHeaders(request);
            var token = ServerConfig.GetToken();
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Append("Authorization", "Bearer " + token);
            }

            using var response = await DiagnosticTransport.SendAsync(_webSessionHttpClient, request);
            return (int)response.StatusCode;
        }

        /// <summary>
        /// Mobile counterpart: adds the stored cookie string by hand next to the bearer token,
        /// since the general client does not keep those cookies itself.
        /// </summary>
        private async Task<int> SendMobileSessionLogoutAsync()
        {
            using var request = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Post, $"{ServerConfig.GetServerUrl()}/api/auth/logout");
            ClientIdentity.AddHeaders(request);
            request.Headers.TryAddWithoutValidation("Cache-Control", "no-store");
            var token = ServerConfig.GetToken();
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            var cookieHeader = ServerConfig.GetMobileRefreshSession();
            if (!string.IsNullOrWhiteSpace(cookieHeader))
                request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
            using var response = await DiagnosticTransport.SendAsync(_httpClient, request);
            return (int)response.StatusCode;
        }
    }
}
