/*
 * Checks for and downloads app updates from two sources: the latest GitHub release, or a shared
 * OneDrive folder handled by the OneDrive part of this class. Each check compares the remote
 * version with the installed package version from GetCurrentVersion and returns an
 * UpdateCheckResult. The release or package in that result is then passed to the matching download
 * method, which streams the file into the Downloads folder with progress reports and deletes it
 * again on failure. Errors reach callers as UpdateServiceException tagged with a kind, except that
 * cancellation through the caller's token is rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Web.Http.Filters;
using ProductInfoHeaderValue = System.Net.Http.Headers.ProductInfoHeaderValue;

namespace EVNOVIO.Services
{
    /// <summary>
    /// Update check source.
    /// </summary>
    public sealed partial class UpdateCheckService
    {
        public const string Repository = "PelreLia/CX-LORLEVEL";
        public const string LatestReleaseUrl = "https://api.github.com/repos/PelreLia/CX-LORLEVEL/releases/latest";
        public const string OneDriveFolderUrl = "https://updates.example/:f:/g/personal/share-owner/update-folder";

        /// <summary>
        /// Applies to API calls and folder listings made through _httpClient.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Package bodies can be large, so downloads use their own client with a longer overall
        /// limit.
        /// </summary>
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Applied per request by LoadOneDrivePageHtmlAsync rather than as a client timeout.
        /// </summary>
        private static readonly TimeSpan OneDrivePageTimeout = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Deepest folder level below the OneDrive root that CollectAppxPackagesRecursiveAsync
        /// lists.
        /// </summary>
        private const int MaxCollectDepth = 4;

        private readonly HttpClient _httpClient;
        private readonly HttpClient _downloadHttpClient;
        /// <summary>
        /// Windows.Web.Http client used only for the share page, because its filter lets redirects
        /// be handled manually.
        /// </summary>
        private readonly Windows.Web.Http.HttpClient _oneDrivePageClient;

        public UpdateCheckService()
        {
            _httpClient = new HttpClient
            {
                Timeout = RequestTimeout
            };
            _downloadHttpClient = new HttpClient
            {
                Timeout = DownloadTimeout
            };

            // Turning off automatic redirects lets LoadOneDrivePageHtmlAsync see each 3xx response
            // and read its Location and Set-Cookie headers.
            var filter = new HttpBaseProtocolFilter
            {
                AllowAutoRedirect = false
            };

            _oneDrivePageClient = new Windows.Web.Http.HttpClient(filter);
            _oneDrivePageClient.DefaultRequestHeaders.UserAgent.TryParseAdd("CX-LORLEVEL-Update-Checker");
            _oneDrivePageClient.DefaultRequestHeaders.Accept.TryParseAdd("text/html");
        }

        /// <summary>
        /// Checks GitHub releases and compares remote appxbundle version with the current package version.
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        {
            // Fetches the latest release JSON and lets PopulateRelease validate the tag and pick
            // the device's appxbundle. An update is reported only when the installed version is
            // strictly lower, so equal versions give HasUpdate false.
            try
            {
                using (var request = CreateRequest(LatestReleaseUrl))
                using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new UpdateServiceException(
                            UpdateServiceErrorKind.Http,
                            "GitHub 返回了错误状态。",
                            statusCode: (int)response.StatusCode);
                    }

                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var release = JsonConvert.DeserializeObject<GitHubRelease>(json);

                    PopulateRelease(release);
                    var currentVersion = GetCurrentVersion();

                    return new UpdateCheckResult
                    {
                        CurrentVersion = currentVersion,
                        Source = UpdateSource.GitHub,
                        LatestRelease = release,
                        HasUpdate = currentVersion.CompareTo(release.Version) < 0
                    };
                }
            }
            catch (UpdateServiceException)
            {
                throw;
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient signals its own timeout as a TaskCanceledException too, so the
                // caller's token decides between passing the cancellation on and reporting a
                // timeout.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                throw new UpdateServiceException(UpdateServiceErrorKind.Timeout, "Github连接超时，请尝试切换更新源或更换网络环境。", ex);
            }
            catch (HttpRequestException ex)
            {
                throw new UpdateServiceException(UpdateServiceErrorKind.Network, "无法连接到 GitHub。", ex);
            }
            catch (JsonException ex)
            {
                // A body that is not valid release JSON ends up here. A literal null body instead
                // deserializes to null and fails in PopulateRelease.
                throw new UpdateServiceException(UpdateServiceErrorKind.InvalidResponse, "GitHub 返回的数据格式无效。", ex);
            }
        }

        /// <summary>
        /// Downloads the selected release package into the system Downloads folder.
        /// </summary>
        public async Task<UpdateDownloadResult> DownloadUpdateAsync(
            GitHubRelease release,
            IProgress<double> progress = null,
            CancellationToken cancellationToken = default)
        {
            // Declared outside the try so every catch can remove a file created before the
            // failure.
            StorageFile file = null;
            try
            {
                if (release == null || release.AppxBundle == null || string.IsNullOrEmpty(release.AppxBundle.DownloadUrl))
                {
                    throw new UpdateServiceException(UpdateServiceErrorKind.InvalidResponse, "没有可下载的 appxbundle 更新包。");
                }

                // Keeps only the last path segment of the asset name, so the file is created
                // directly in Downloads.
                var fileName = Path.GetFileName(release.AppxBundle.Name);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    throw new UpdateServiceException(UpdateServiceErrorKind.InvalidResponse, "更新包文件名无效。");
                }

                // GenerateUniqueName avoids overwriting an earlier file of the same name. The name
                // actually used is therefore read back from file.Name for the result.
                file = await DownloadsFolder.CreateFileAsync(fileName, CreationCollisionOption.GenerateUniqueName);

                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // in chunks instead of buffered in memory, still within the ten-minute client
                // limit.
                using (var request = CreateRequest(release.AppxBundle.DownloadUrl, "application/vnd.github+json"))
                using (var response = await _downloadHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new UpdateServiceException(
                            UpdateServiceErrorKind.Http,
                            "GitHub 更新包下载失败。",
                            statusCode: (int)response.StatusCode);
                    }

                    // Content-Length may be missing; progress then stays at 0 until the final
                    // report of 1.
                    var totalBytes = response.Content.Headers.ContentLength;
                    long downloadedBytes = 0;
                    progress?.Report(0);

                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var destination = await file.OpenStreamForWriteAsync().ConfigureAwait(false))
                    {
                        var buffer = new byte[81920];
                        int bytesRead;
                        while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                            downloadedBytes += bytesRead;

                            if (totalBytes.HasValue && totalBytes.Value > 0)
                            {
                                // Example: with 40,000,000 total bytes, the report after
                                // 10,000,000 bytes is 0.25. Math.Min holds it at 1 if more bytes
                                // arrive than announced.
                                progress?.Report(Math.Min(1, (double)downloadedBytes / totalBytes.Value));
                            }
                        }

                        await destination.FlushAsync().ConfigureAwait(false);
                    }

                    progress?.Report(1);

                    return new UpdateDownloadResult
                    {
                        File = file,
                        FileName = file.Name,
                        BytesDownloaded = downloadedBytes
                    };
                }
            }
            catch (UpdateServiceException)
            {
                // A validation failure before file creation leaves file null, which
                // DeleteIncompleteFileAsync ignores.
                await DeleteIncompleteFileAsync(file).ConfigureAwait(false);
                throw;
            }
            catch (TaskCanceledException ex)
            {
                await DeleteIncompleteFileAsync(file).ConfigureAwait(false);
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                throw new UpdateServiceException(UpdateServiceErrorKind.Timeout, "Github连接超时，请尝试切换更新源或更换网络环境。", ex);
            }
            catch (HttpRequestException ex)
            {
                await DeleteIncompleteFileAsync(file).ConfigureAwait(false);
                throw new UpdateServiceException(UpdateServiceErrorKind.Network, "无法连接到 GitHub。", ex);
            }
            catch (Exception ex)
            {
                // Any remaining failure, such as creating or writing the local file, is reported
                // as a Download error after the partial file is removed.
                await DeleteIncompleteFileAsync(file).ConfigureAwait(false);
                throw new UpdateServiceException(UpdateServiceErrorKind.Download, "更新包保存失败。", ex);
            }
        }

        /// <summary>
        /// Every request carries a User-Agent made of the product name and the installed version,
        /// which GitHub's API requires. A null or empty accept leaves out the Accept header.
        /// </summary>
        private HttpRequestMessage CreateRequest(string url, string accept = "application/vnd.github+json")
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.Add(new ProductInfoHeaderValue("CX-LORLEVEL", GetCurrentVersion().ToString()));

            if (!string.IsNullOrEmpty(accept))
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
            }

            return request;
        }

        /// <summary>
        /// Checks the public OneDrive share folder for the newest remote appxbundle.
        /// </summary>
        public async Task<UpdateCheckResult> CheckOneDriveForUpdatesAsync(CancellationToken cancellationToken = default)
        {
            // Loads the share page, scrapes the access token and drive URL, collects
            // device-matching packages from the folder tree starting at "root", and picks the
            // highest version. Among equal versions the first one collected wins, because
            // OrderByDescending is stable.
            try
            {
                var html = await LoadOneDrivePageHtmlAsync(cancellationToken);
                var token = ExtractOneDriveToken(html);
                var driveUrl = ExtractOneDriveDriveUrl(html);

                // Both values are needed: the drive URL is the base for every listing, and the
                // token authorises each call.
                if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(driveUrl))
                {
                    throw new UpdateServiceException(UpdateServiceErrorKind.InvalidResponse, "无法连接，请从Github页面手动下载最新版本。");
                }

                var packages = new List<OneDrivePackage>();
                await CollectAppxPackagesRecursiveAsync(packages, driveUrl, "root", token, cancellationToken, 0);

                var latest = packages.OrderByDescending(item => item.Version).FirstOrDefault();
                // Also reached when bundles exist but none fits this device or none has a
                // parseable version.
                if (latest == null)
                {
                    throw new UpdateServiceException(UpdateServiceErrorKind.InvalidResponse, "OneDrive 中没有找到 appxbundle 更新包。");
                }

                var currentVersion = GetCurrentVersion();

                return new UpdateCheckResult
                {
                    CurrentVersion = currentVersion,
                    Source = UpdateSource.OneDrive,
                    LatestPackage = latest,
                    HasUpdate = currentVersion.CompareTo(latest.Version) < 0
                };
            }
            catch (UpdateServiceException)
            {
                throw;
            }
            catch (TaskCanceledException ex)
            {
                // LoadOneDrivePageHtmlAsync already maps its own errors, so these handlers mainly
                // cover the folder listing requests and JSON parsing.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                throw new UpdateServiceException(UpdateServiceErrorKind.Timeout, "无法连接，请从Github页面手动下载最新版本。", ex);
            }
            catch (HttpRequestException ex)
            {
                throw new UpdateServiceException(UpdateServiceErrorKind.Network, "无法连接，请从Github页面手动下载最新版本。", ex);
            }
            catch (JsonException ex)
            {
                throw new UpdateServiceException(UpdateServiceErrorKind.InvalidResponse, "OneDrive 返回的数据格式无效。", ex);
            }
        }

        /// <summary>
        /// Downloads an OneDrive appxbundle update into the system Downloads folder.
        /// </summary>
        public async Task<UpdateDownloadResult> DownloadOneDriveUpdateAsync(
            OneDrivePackage package,
            IProgress<double> progress = null,
            CancellationToken cancellationToken = default)
        {
            // Mirrors DownloadUpdateAsync with OneDrive-specific messages. The package's
            // DownloadUrl, set during collection, is used as is.
            StorageFile file = null;
            try
            {
                if (package == null || string.IsNullOrEmpty(package.DownloadUrl))
                {
                    throw new UpdateServiceException(UpdateServiceErrorKind.InvalidResponse, "没有可下载的 OneDrive 更新包。");
                }

                var fileName = Path.GetFileName(package.Name);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    throw new UpdateServiceException(UpdateServiceErrorKind.InvalidResponse, "更新包文件名无效。");
                }

                file = await DownloadsFolder.CreateFileAsync(fileName, CreationCollisionOption.GenerateUniqueName);

                // Requests raw bytes, with the same streaming, progress reporting and cleanup as
                // the GitHub path.
                using (var request = CreateRequest(package.DownloadUrl, "application/octet-stream"))
                using (var response = await _downloadHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new UpdateServiceException(
                            UpdateServiceErrorKind.Http,
                            "OneDrive 更新包下载失败。",
                            statusCode: (int)response.StatusCode);
                    }

                    var totalBytes = response.Content.Headers.ContentLength;
                    long downloadedBytes = 0;
                    progress?.Report(0);

                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var destination = await file.OpenStreamForWriteAsync().ConfigureAwait(false))
                    {
                        var buffer = new byte[81920];
                        int bytesRead;
                        while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                            downloadedBytes += bytesRead;

                            if (totalBytes.HasValue && totalBytes.Value > 0)
                            {
                                progress?.Report(Math.Min(1, (double)downloadedBytes / totalBytes.Value));
                            }
                        }

                        await destination.FlushAsync().ConfigureAwait(false);
                    }

                    progress?.Report(1);

                    return new UpdateDownloadResult
                    {
                        File = file,
                        FileName = file.Name,
                        BytesDownloaded = downloadedBytes
                    };
                }
            }
            catch (UpdateServiceException)
            {
                await DeleteIncompleteFileAsync(file).ConfigureAwait(false);
                throw;
            }
            catch (TaskCanceledException ex)
            {
                await DeleteIncompleteFileAsync(file).ConfigureAwait(false);
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                throw new UpdateServiceException(UpdateServiceErrorKind.Timeout, "无法连接，请从Github页面手动下载最新版本。", ex);
            }
            catch (HttpRequestException ex)
            {
                await DeleteIncompleteFileAsync(file).ConfigureAwait(false);
                throw new UpdateServiceException(UpdateServiceErrorKind.Network, "无法连接，请从Github页面手动下载最新版本。", ex);
            }
            catch (Exception ex)
            {
                await DeleteIncompleteFileAsync(file).ConfigureAwait(false);
                throw new UpdateServiceException(UpdateServiceErrorKind.Download, "更新包保存失败。", ex);
            }
        }

        private static void PopulateRelease(GitHubRelease release)
        {
            if (release == null || string.IsNullOrWhiteSpace(release.TagName))
            {
                throw new UpdateServiceException(UpdateServiceErrorKind.InvalidResponse, "GitHub release 缺少版本标签。");
            }

            var tag = release.TagName.Trim();
            if (tag.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                tag = tag.Substring(1);
            }

            if (tag.Count(character => character == '.') == 2)
            {
                tag += ".0";
            }

            Version version;
            if (!Version.TryParse(tag, out version) || version.Build < 0 || version.Revision < 0)
            {
                throw new UpdateServiceException(UpdateServiceErrorKind.InvalidResponse, "GitHub release 版本标签无效。");
            }

            // A release with no assets array is treated like one with an empty list and fails at
            // the check below.
            var assets = release.Assets ?? new GitHubReleaseAsset[0];
            // The first asset in listed order that is an appxbundle for this device and has a
            // download URL is chosen.
            var appxBundle = assets.FirstOrDefault(item =>
                item != null &&
                !string.IsNullOrEmpty(item.Name) &&
                item.Name.EndsWith(".appxbundle", StringComparison.OrdinalIgnoreCase) &&
                IsPackageForThisDevice(item.Name) &&
                !string.IsNullOrEmpty(item.DownloadUrl));

            if (appxBundle == null)
            {
                throw new UpdateServiceException(UpdateServiceErrorKind.InvalidResponse, "GitHub release 缺少 appxbundle 资产。");
            }

            release.Version = new Version(version.Major, version.Minor, version.Build < 0 ? 0 : version.Build, version.Revision < 0 ? 0 : version.Revision);
            release.AppxBundle = appxBundle;
        }

        /// <summary>
        /// Converts the installed package's version into System.Version so it can be compared with
        /// remote versions.
        /// </summary>
        private static Version GetCurrentVersion()
        {
            var version = Package.Current.Id.Version;
            return new Version(version.Major, version.Minor, version.Build, version.Revision);
        }

        /// <summary>
        /// Removes the file on a best-effort basis: a null file means nothing was created, and
        /// errors from the delete are swallowed so the caller sees the original failure.
        /// </summary>
        private static async Task DeleteIncompleteFileAsync(StorageFile file)
        {
            if (file == null)
            {
                return;
            }

            try
            {
                await file.DeleteAsync();
            }
            catch
            {
            }
        }
    }
}
