/*
 * Finds update packages in a shared OneDrive folder without an API key. LoadOneDrivePageHtmlAsync
 * fetches the share page, following redirects by hand and carrying a FedAuth cookie from hop to
 * hop. The two Extract methods scrape an access token and a drive URL from that HTML.
 * CollectAppxPackagesRecursiveAsync then uses them to walk folders through
 * ListOneDriveChildrenAsync, keeping only appxbundle files that suit the current device and have a
 * parseable version in their name. Failures surface as UpdateServiceException with an error kind,
 * except cancellation through the caller's token, which is rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.Storage;
using Windows.Web.Http.Headers;
using Windows.Web.Http;

namespace EVNOVIO.Services
{
    public sealed partial class UpdateCheckService
    {
        /// <summary>
        /// Makes at most five requests. A 3xx answer moves on to its Location target, so a chain of
        /// more than four redirects ends in an Http error with no status code. Any other status
        /// must be a success, and its body is returned as text.
        /// </summary>
        private async Task<string> LoadOneDrivePageHtmlAsync(CancellationToken cancellationToken)
        {
            try
            {
                var currentUrl = OneDriveFolderUrl;
                string cookieHeader = null;

                for (var i = 0; i < 5; i++)
                {
                    // Each hop gets its own five-minute limit linked to the caller's token. A slow
                    // hop is cancelled only through pageCts, so the caller's token still shows
                    // whether the user cancelled.
                    using (var pageCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        pageCts.CancelAfter(OneDrivePageTimeout);

                        var request = new Windows.Web.Http.HttpRequestMessage(Windows.Web.Http.HttpMethod.Get, new Uri(currentUrl));
                        if (!string.IsNullOrEmpty(cookieHeader))
                        {
                            request.Headers.TryAppendWithoutValidation("Cookie", cookieHeader);
                        }

                        // The page client has automatic redirects disabled, so 3xx responses
                        // arrive here with their headers readable.
                        using (var response = await _oneDrivePageClient.SendRequestAsync(request).AsTask(pageCts.Token).ConfigureAwait(false))
                        {
                            var statusValue = (int)response.StatusCode;
                            if (statusValue >= 300 && statusValue < 400)
                            {
                                var locationValue = GetOneDriveHeader(response, "Location");
                                if (string.IsNullOrEmpty(locationValue))
                                {
                                    throw new UpdateServiceException(
                                        UpdateServiceErrorKind.Http,
                                        "无法连接，请从Github页面手动下载最新版本。",
                                        statusCode: statusValue);
                                }

                                // Only the first name=value pair before ';' is kept, dropping
                                // attributes such as path or expiry. A cookie that is not FedAuth
                                // leaves any earlier one in place.
                                var setCookieValue = GetOneDriveHeader(response, "Set-Cookie");
                                if (!string.IsNullOrEmpty(setCookieValue) && setCookieValue.StartsWith("FedAuth=", StringComparison.OrdinalIgnoreCase))
                                {
                                    cookieHeader = setCookieValue.Split(';')[0];
                                }

                                // Location may be relative, so it is resolved against the URL just
                                // requested.
                                currentUrl = new Uri(new Uri(currentUrl), locationValue).ToString();
                                continue;
                            }

                            if (!response.IsSuccessStatusCode)
                            {
                                throw new UpdateServiceException(
                                    UpdateServiceErrorKind.Http,
                                    "无法连接，请从Github页面手动下载最新版本。",
                                    statusCode: statusValue);
                            }

                            return await response.Content.ReadAsStringAsync().AsTask(pageCts.Token).ConfigureAwait(false);
                        }
                    }
                }

                throw new UpdateServiceException(UpdateServiceErrorKind.Http, "无法连接，请从Github页面手动下载最新版本。");
            }
            catch (UpdateServiceException)
            {
                throw;
            }
            catch (TaskCanceledException ex)
            {
                // When the caller's token is not cancelled, the cancellation came from the per-hop
                // timer and is reported as a timeout.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                throw new UpdateServiceException(UpdateServiceErrorKind.Timeout, "无法连接，请从Github页面手动下载最新版本。", ex);
            }
            catch (Exception ex)
            {
                throw new UpdateServiceException(UpdateServiceErrorKind.Network, "无法连接，请从Github页面手动下载最新版本。", ex);
            }
        }
        /// <summary>
        /// Scans case-insensitively and returns the value of the first header whose name matches,
        /// or null if none does.
        /// </summary>
        private static string GetOneDriveHeader(Windows.Web.Http.HttpResponseMessage response, string name)
        {
            foreach (var pair in response.Headers)
            {
                if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Pulls the quoted value of the ".driveAccessToken" key out of the page's inline JSON; the
        /// capture stops at the next quote. An "access_token=" prefix is removed so callers can
        /// append the bare token to their own query strings. Returns null when the key is absent.
        /// </summary>
        private static string ExtractOneDriveToken(string html)
        {
            var match = Regex.Match(html, @"""\.driveAccessToken"":""([^""]+)""");
            if (!match.Success)
            {
                return null;
            }

            var value = match.Groups[1].Value;
            if (value.StartsWith("access_token=", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring("access_token=".Length);
            }

            return value;
        }

        /// <summary>
        /// Uses the same pattern as the token lookup, for the ".driveUrl" key. The value becomes
        /// the base for item listing and content URLs.
        /// </summary>
        private static string ExtractOneDriveDriveUrl(string html)
        {
            var match = Regex.Match(html, @"""\.driveUrl"":""([^""]+)""");
            if (!match.Success)
            {
                return null;
            }

            return match.Groups[1].Value;
        }

        /// <summary>
        /// Pages through a folder's children, up to 999 per request, following each NextLink until
        /// none is returned, and gathers all pages into one list. A null body or missing value
        /// array adds nothing and ends the loop.
        /// </summary>
        private async Task<List<OneDriveChild>> ListOneDriveChildrenAsync(string driveUrl, string itemId, string token, CancellationToken cancellationToken)
        {
            var children = new List<OneDriveChild>();
            var url = driveUrl + "/items/" + itemId + "/children?$top=999&access_token=" + token;

            while (!string.IsNullOrEmpty(url))
            {
                using (var request = CreateRequest(url, "application/json"))
                using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new UpdateServiceException(
                            UpdateServiceErrorKind.Http,
                            "无法连接，请从Github页面手动下载最新版本。",
                            statusCode: (int)response.StatusCode);
                    }

                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var payload = JsonConvert.DeserializeObject<OneDriveChildrenResponse>(json);
                    if (payload?.Value != null)
                    {
                        children.AddRange(payload.Value);
                    }

                    url = null;
                    if (!string.IsNullOrEmpty(payload?.NextLink))
                    {
                        url = payload.NextLink;
                        // A next link that lacks the token gets it appended, with '?' or '&'
                        // depending on whether the link already has a query.
                        if (!url.Contains("access_token="))
                        {
                            url += (url.Contains("?") ? "&" : "?") + "access_token=" + token;
                        }
                    }
                }
            }

            return children;
        }

        /// <summary>
        /// Depth 0 is the root, so with MaxCollectDepth of 4, folders up to four levels below the
        /// root are listed and deeper ones are ignored. Folders are descended as they are met,
        /// before later siblings, and matching files are appended to the shared packages list.
        /// </summary>
        private async Task CollectAppxPackagesRecursiveAsync(
            List<OneDrivePackage> packages,
            string driveUrl,
            string itemId,
            string token,
            CancellationToken cancellationToken,
            int depth)
        {
            if (depth > MaxCollectDepth)
            {
                return;
            }

            var children = await ListOneDriveChildrenAsync(driveUrl, itemId, token, cancellationToken);
            foreach (var child in children)
            {
                // An entry without a name or id can be neither listed nor downloaded.
                if (child == null || string.IsNullOrEmpty(child.Name) || string.IsNullOrEmpty(child.Id))
                {
                    continue;
                }

                if (child.IsFolder)
                {
                    await CollectAppxPackagesRecursiveAsync(packages, driveUrl, child.Id, token, cancellationToken, depth + 1);
                    continue;
                }

                if (!child.Name.EndsWith(".appxbundle", StringComparison.OrdinalIgnoreCase) || !IsPackageForThisDevice(child.Name))
                {
                    continue;
                }

                // A file whose name yields no version makes ParseFileNameVersion throw. The empty
                // catch drops that file and the scan continues.
                try
                {
                    // When the listing gives no direct download URL, a content URL is built from
                    // the drive URL, the item id and the token.
                    packages.Add(new OneDrivePackage
                    {
                        Name = child.Name,
                        DownloadUrl = string.IsNullOrEmpty(child.DownloadUrl)
                            ? driveUrl + "/items/" + child.Id + "/content?access_token=" + token
                            : child.DownloadUrl,
                        Version = ParseFileNameVersion(child.Name)
                    });
                }
                catch (UpdateServiceException)
                {
                }
            }
        }

        /// <summary>
        /// Matches on substrings of the file name. On desktop, "App_1.2.3_x64.appxbundle" passes.
        /// On mobile, "App_1.2.3_arm.appxbundle" passes, but a name containing "x86_x64_arm" does
        /// not, because it also names a desktop architecture.
        /// </summary>
        private static bool IsPackageForThisDevice(string fileName)
        {
            var name = fileName ?? string.Empty;
            var hasX86 = name.IndexOf("x86", StringComparison.OrdinalIgnoreCase) >= 0;
            var hasX64 = name.IndexOf("x64", StringComparison.OrdinalIgnoreCase) >= 0;
            var hasArm = name.IndexOf("_arm", StringComparison.OrdinalIgnoreCase) >= 0;

            if (IsMobileDevice)
            {
                // 手机只装 arm，既不要 x86 也不要 x64
                return hasArm && !hasX86 && !hasX64;
            }

            // 电脑只装 x86 或 x64
            return hasX86 || hasX64;
        }

        private static bool IsMobileDevice
        {
            get { return DeviceCompatibilityService.IsWindowsMobile; }
        }

        private static Version ParseFileNameVersion(string fileName)
        {
            var match = Regex.Match(fileName, @"_(\d+(?:\.\d+){2,3})_");
            if (!match.Success)
            {
                match = Regex.Match(fileName, @"(\d+(?:\.\d+){2,3})");
            }

            if (!match.Success)
            {
                throw new UpdateServiceException(UpdateServiceErrorKind.InvalidResponse, "OneDrive 更新包文件名版本号无效。");
            }

            var tag = match.Groups[1].Value;
            if (tag.Count(character => character == '.') == 2)
            {
                tag += ".0";
            }

            Version version;
            if (!Version.TryParse(tag, out version))
            {
                throw new UpdateServiceException(UpdateServiceErrorKind.InvalidResponse, "OneDrive 更新包文件名版本号无效。");
            }

            return version;
        }
    }
}
