/*
 * Adds client identity headers to outgoing requests and uses them to ask the server whether this
 * software client may proceed. The same four headers are attached to both System.Net.Http and
 * Windows.Web.Http requests: a fixed client key, a composed User-Agent, the device name and a
 * device fingerprint, the last two taken from DeviceService. VerifyCapabilitiesAsync sends a GET
 * to the capabilities endpoint with these headers and turns the reply into an allowed flag plus a
 * message. The User-Agent is built from the package version, the package architecture and the OS
 * version decoded from the packed device family version.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace EVNOVIO.Services
{
    /// <summary>
    /// 为项目自有软件客户端生成可验证的客户端标识请求头。
    /// </summary>
    public static class ClientIdentity
    {
        private const string ClientKeyHeaderName = "X-LORLEVEL-Client-Key";

        private const string SoftwareClientKey = "<CLIENT_KEY>";

        /// <summary>
        /// TryAddWithoutValidation skips header format parsing, so the long User-Agent string is
        /// not rejected; its boolean result is ignored, so a header that cannot be added is
        /// silently skipped.
        /// </summary>
        public static void AddHeaders(HttpRequestMessage request)
        {
            request.Headers.TryAddWithoutValidation(ClientKeyHeaderName, SoftwareClientKey);
            request.Headers.TryAddWithoutValidation("User-Agent", GetUserAgent());
            request.Headers.TryAddWithoutValidation("X-LORLEVEL-Device-Name", Services.DeviceService.Instance.GetCurrentDevice().DeviceName);
            request.Headers.TryAddWithoutValidation("X-LORLEVEL-Device-Fingerprint", Services.DeviceService.Instance.GetFingerprint());
        }

        /// <summary>
        /// Same four headers in the same order as the System.Net.Http overload, written through
        /// Append on the Windows.Web.Http header collection.
        /// </summary>
        public static void AddHeaders(Windows.Web.Http.HttpRequestMessage request)
        {
            request.Headers.Append(ClientKeyHeaderName, SoftwareClientKey);
            request.Headers.Append("User-Agent", GetUserAgent());
            request.Headers.Append("X-LORLEVEL-Device-Name", Services.DeviceService.Instance.GetCurrentDevice().DeviceName);
            request.Headers.Append("X-LORLEVEL-Device-Fingerprint", Services.DeviceService.Instance.GetFingerprint());
        }

        /// <summary>
        /// Allowed only when the status is 2xx and the body's success field is true, in which case
        /// the message is null. Otherwise the message prefers error, then message, then a fallback
        /// carrying the numeric status, so a 403 with neither field yields text ending in "HTTP
        /// 403". Any exception, including a timeout or a body that is not JSON, returns the
        /// connection-failure message instead.
        /// </summary>
        public static async Task<(bool Allowed, string Message)> VerifyCapabilitiesAsync()
        {
            try
            {
                using var client = new HttpClient();
                // When this 15-second limit is exceeded, SendAsync throws and the catch below
                // handles it.
                client.Timeout = TimeSpan.FromSeconds(15);
                using var request = new HttpRequestMessage(
                    HttpMethod.Get,
                    Models.ServerConfig.GetServerUrl() + "/api/client/capabilities");

                AddHeaders(request);
                using var response = await client.SendAsync(request);
                var json = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<CapabilityResponse>(json);

                if (response.IsSuccessStatusCode && result?.Success == true)
                {
                    return (true, null);
                }

                return (false, result?.Error ?? result?.Message ?? "软件客户端身份验证失败（HTTP " + (int)response.StatusCode + "）。");
            }
            catch
            {
                return (false, "无法连接服务器以验证软件客户端身份。");
            }
        }

        private static string GetUserAgent()
        {
            var version = Windows.ApplicationModel.Package.Current.Id.Version;
            var windowsVersion = GetWindowsInternalVersion();
            var architectureSuffix = GetArchitectureSuffix();
            return "Mozilla/5.0 (Windows NT 10.0" + architectureSuffix + "; WindowsBuild/"
                + windowsVersion + ") AppleWebKit/537.36 (KHTML, like Gecko) Chrome/42.0.2311.135 Safari/537.36 Edge/18."
                + version.Build + " LORDAVIO-LORLEVEL/" + version.Major + "." + version.Minor + "." + version.Build;
        }

        /// <summary>
        /// Any architecture not matched here, including X64 and neutral packages, gets the x64
        /// suffix.
        /// </summary>
        private static string GetArchitectureSuffix()
        {
            switch (Windows.ApplicationModel.Package.Current.Id.Architecture)
            {
                case Windows.System.ProcessorArchitecture.X86:
                    return "; Win32; x86";
                case Windows.System.ProcessorArchitecture.Arm:
                    return "; ARM";
                case Windows.System.ProcessorArchitecture.Arm64:
                    return "; ARM64";
                default:
                    return "; Win64; x64";
            }
        }

        /// <summary>
        /// DeviceFamilyVersion packs four 16-bit fields, from high to low. For example,
        /// 2814751014977536 decodes to 10.0.19041.0. If the value cannot be parsed, the result is
        /// just "10.0".
        /// </summary>
        private static string GetWindowsInternalVersion()
        {
            if (!ulong.TryParse(Windows.System.Profile.AnalyticsInfo.VersionInfo.DeviceFamilyVersion, out var version))
            {
                return "10.0";
            }

            var major = (version >> 48) & 0xffff;
            var minor = (version >> 32) & 0xffff;
            var build = (version >> 16) & 0xffff;
            var revision = version & 0xffff;
            return major + "." + minor + "." + build + "." + revision;
        }

        /// <summary>
        /// Only these three JSON fields are read; any other properties in the reply are ignored.
        /// </summary>
        private class CapabilityResponse
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("error")]
            public string Error { get; set; }
        }
    }
}
