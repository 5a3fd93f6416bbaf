/*
 * Describes the local Windows device and loads the user's active and past login devices from the
 * server. The device description comes from the system's device information. The fingerprint is a
 * random ID that is created once and then kept in local app settings. GetDevicesAsync sends a
 * bearer-token GET to the devices endpoint. Each failure path is turned into a (false, null, null,
 * message) tuple, and after a 401/403 it asks AuthService for one refresh and retries once.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage;
using Windows.System.Profile;
using EVNOVIO.Models;

namespace EVNOVIO.Services
{
    public sealed class DeviceService
    {
        /// <summary>
        /// Mirrors the JSON body of the devices endpoint. It is used only inside this class,
        /// through DeserializeResponse.
        /// </summary>
        private sealed class DeviceResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("active")]
            public List<LoginDevice> Active { get; set; }

            [JsonProperty("history")]
            public List<LoginDevice> History { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("error")]
            public string Error { get; set; }
        }

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds exactly one instance even if several threads
        /// race, and the private constructor stops any other instance from being made.
        /// </summary>
        private static readonly Lazy<DeviceService> _instance = new Lazy<DeviceService>(() => new DeviceService());
        private const string DeviceIdKey = "LORLEVEL_DeviceId";

        /// <summary>
        /// One client is shared by every request from the singleton. The 30-second timeout raises
        /// an exception, which GetDevicesAsync reports as a connection failure.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        private DeviceService()
        {
        }

        public static DeviceService Instance => _instance.Value;

        public LoginDevice GetCurrentDevice()
        {
            try
            {
                EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
                string deviceName = deviceInfo.FriendlyName;
                // The name falls back from FriendlyName to SystemProductName, then to a fixed
                // generic label, so DeviceName is never blank.
                if (string.IsNullOrWhiteSpace(deviceName))
                {
                    deviceName = string.IsNullOrWhiteSpace(deviceInfo.SystemProductName)
                        ? "Windows 设备"
                        : deviceInfo.SystemProductName;
                }

                return new LoginDevice
                {
                    DeviceName = deviceName,
                    OsName = string.IsNullOrWhiteSpace(deviceInfo.OperatingSystem) ? "Windows" : deviceInfo.OperatingSystem,
                    OsVersion = BuildSystemVersion(AnalyticsInfo.VersionInfo.DeviceFamilyVersion),
                    BrowserName = "Edge HTML",
                    IsCurrent = true
                };
            }
            catch (Exception)
            {
                // Any exception while reading device information still yields a usable
                // current-device record, with the version shown as unknown.
                return new LoginDevice
                {
                    DeviceName = "Windows 设备",
                    OsName = "Windows",
                    OsVersion = "未知",
                    BrowserName = "Edge HTML",
                    IsCurrent = true
                };
            }
        }

        /// <summary>
        /// The fingerprint is the persisted random ID, not a value derived from hardware, so it
        /// changes if local settings are cleared.
        /// </summary>
        public string GetFingerprint()
        {
            return GetOrCreateDeviceId();
        }

        public async Task<(bool Success, List<LoginDevice> ActiveDevices, List<LoginDevice> HistoryDevices, string Error)> GetDevicesAsync()
        {
            const int maxAttempts = 2;

            // There are two attempts: attempt 0 may refresh and continue, while on attempt 1
            // shouldRetry is false, so a second 401/403 returns an error.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    string token = ServerConfig.GetToken();
                    // With no stored token, a refresh is tried first. If the refresh reports
                    // success but still leaves no token, the method gives up.
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        bool refreshedWithoutToken = await AuthService.Instance.TryRefreshAuthenticationAsync().ConfigureAwait(false);
                        if (!refreshedWithoutToken)
                        {
                            return (false, null, null, "登录已失效，请重新登录后重试。");
                        }

                        token = ServerConfig.GetToken();
                        if (string.IsNullOrWhiteSpace(token))
                        {
                            return (false, null, null, "登录已失效，请重新登录后重试。");
                        }
                    }

                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, ServerConfig.GetServerUrl() + "/api/user/devices"))
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                        ClientIdentity.AddHeaders(request);

                        using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                        {
                            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // This may be null for an empty or malformed body, so every later use
                            // of payload is null-conditional.
                            DeviceResponse payload = DeserializeResponse(body);

                            // Success needs both a 2xx status and "success": true in the body.
                            // Missing lists come back as empty, never null.
                            if (response.IsSuccessStatusCode && payload?.Success == true)
                            {
                                return (
                                    true,
                                    payload.Active ?? new List<LoginDevice>(),
                                    payload.History ?? new List<LoginDevice>(),
                                    null);
                            }

                            bool shouldRetry = (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                                && attempt < (maxAttempts - 1);

                            if (shouldRetry)
                            {
                                bool refreshed = await AuthService.Instance.TryRefreshAuthenticationAsync().ConfigureAwait(false);
                                if (refreshed)
                                {
                                    continue;
                                }
                            }

                            // Precedence is error, then message, then a generic text with the
                            // status code, e.g. 500 gives "…HTTP 500…". Because ?? only skips
                            // null, an empty error string is returned as is.
                            string apiMessage = payload?.Error ?? payload?.Message ?? ("无法加载登录设备（HTTP " + ((int)response.StatusCode) + "）。");
                            return (false, null, null, apiMessage);
                        }
                    }
                }
                catch
                {
                    // Any exception, including timeouts, network errors or a failing refresh, ends
                    // the call at once without a retry.
                    return (false, null, null, "无法连接服务器以加载登录设备。");
                }
            }

            // Returned only if the loop finishes without one of the returns above.
            return (false, null, null, "登录已失效，请重新登录后重试。");
        }

        private static DeviceResponse DeserializeResponse(string responseBody)
        {
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<DeviceResponse>(responseBody);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// "N" formatting gives 32 hex digits with no hyphens. A missing value, a value that is not
        /// a string, or a blank stored value is replaced and saved again.
        /// </summary>
        private static string GetOrCreateDeviceId()
        {
            ApplicationDataContainer settings = ApplicationData.Current.LocalSettings;
            if (settings.Values[DeviceIdKey] is string existing && !string.IsNullOrWhiteSpace(existing))
            {
                return existing;
            }

            string created = Guid.NewGuid().ToString("N");
            settings.Values[DeviceIdKey] = created;
            return created;
        }

        /// <summary>
        /// DeviceFamilyVersion packs four 16-bit parts into one 64-bit number, high to low. For
        /// example, 2814751014977537 splits into 10, 0, 19041 and 1, giving "10.0.19041.1". Text
        /// that does not parse gives the unknown label.
        /// </summary>
        private static string BuildSystemVersion(string deviceFamilyVersion)
        {
            ulong version;
            if (!ulong.TryParse(deviceFamilyVersion, out version))
            {
                return "未知";
            }

            ulong major = (version >> 48) & 0xFFFF;
            ulong minor = (version >> 32) & 0xFFFF;
            ulong build = (version >> 16) & 0xFFFF;
            ulong revision = version & 0xFFFF;
            return string.Format("{0}.{1}.{2}.{3}", major, minor, build, revision);
        }
    }
}
