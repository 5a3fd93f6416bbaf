using System;
using System.Runtime.CompilerServices;
using EVNOVIO.Services;
using Xunit;

namespace EVNOVIO.Tests
{
    /// <summary>
    /// The update rules behind LoginUpdatePage and SettingsAboutPage: which remote version and
    /// package a check reports, and which failures come back as UpdateServiceException kinds.
    /// </summary>
    public class PageRulesTests
    {
        /// <summary>
        /// For a static method the first parameter only names the declaring type, so these tests
        /// pass null for it.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "PopulateRelease")]
        private static extern void PopulateRelease(UpdateCheckService service, GitHubRelease release);

        [UnsafeAccessor(UnsafeAccessorKind.StaticMethod, Name = "ParseFileNameVersion")]
        private static extern Version ParseFileNameVersion(UpdateCheckService service, string fileName);

        private static GitHubReleaseAsset Asset(string name, string url = "https://example.test/a") =>
            new GitHubReleaseAsset { Name = name, DownloadUrl = url };

        [Fact]
        public void GitHubReleaseGetsAFourPartVersionAndTheFirstDesktopBundleWithAUrl()
        {
            // Only the last asset is a desktop .appxbundle with a non-empty URL. The arm bundle,
            // the .msix and the x64 bundle with an empty URL are all passed over. The tag's spaces
            // and leading "v" are dropped, and the missing fourth part becomes 0.
            var release = new GitHubRelease
            {
                TagName = " v1.2.3 ",
                Assets = new[]
                {
                    Asset("app_1.2.3_arm.appxbundle"),
                    Asset("app_1.2.3_x64.msix"),
                    Asset("app_1.2.3_x64.appxbundle", url: ""),
                    Asset("app_1.2.3_x86_x64.appxbundle")
                }
            };

            PopulateRelease(null, release);

            Assert.Equal(new Version(1, 2, 3, 0), release.Version);
            Assert.Equal("app_1.2.3_x86_x64.appxbundle", release.AppxBundle.Name);
        }

        /// <summary>
        /// Each row fails in one way: no tag, a two-part tag, a non-numeric part, or only an arm
        /// bundle.
        /// </summary>
        [Theory]
        [InlineData(null, "app_x64.appxbundle")]
        [InlineData("1.2", "app_x64.appxbundle")]
        [InlineData("v1.x.3", "app_x64.appxbundle")]
        [InlineData("1.2.3", "app_arm.appxbundle")]
        public void GitHubReleaseWithoutAUsableTagOrBundleIsAnInvalidResponse(string tag, string asset)
        {
            var release = new GitHubRelease { TagName = tag, Assets = new[] { Asset(asset) } };

            var error = Assert.Throws<UpdateServiceException>(() => PopulateRelease(null, release));
            Assert.Equal(UpdateServiceErrorKind.InvalidResponse, error.Kind);
        }

        /// <summary>
        /// The version next to the product name is taken, not the stray "2.0.0" in front of it.
        /// Underscores, hyphens and a "v" prefix are all accepted around it.
        /// </summary>
        [Theory]
        [InlineData("2.0.0 EVNOVIO_1.0.5.2_x86.appxbundle", "1.0.5.2")]
        [InlineData("EVNOVIO_2.3.4_x64.appxbundle", "2.3.4.0")]
        [InlineData("EVNOVIO-v3.1.4-x64.appxbundle", "3.1.4.0")]
        public void OneDrivePackageVersionComesFromTheFileName(string fileName, string expected)
        {
            Assert.Equal(Version.Parse(expected), ParseFileNameVersion(null, fileName));
        }

        [Fact]
        public void OneDrivePackageWithoutAVersionIsAnInvalidResponse()
        {
            // "latest" has no digits, so the name yields no version at all.
            var error = Assert.Throws<UpdateServiceException>(() => ParseFileNameVersion(null, "EVNOVIO_latest_x64.appxbundle"));
            Assert.Equal(UpdateServiceErrorKind.InvalidResponse, error.Kind);
        }
    }
}
