/*
 * Reads the device family name and packed version from AnalyticsInfo and derives flags that choose
 * a UI path. Desktop builds at 10240 or higher take the desktop WinUI path, and everything else
 * takes the compatibility path. UiProfileName names the chosen profile. Every property queries the
 * system again on each read, and nothing is cached.
 */
namespace EVNOVIO.Services
{
    /// <summary>
    /// 根据当前 Windows 设备系列和版本选择受支持的 XAML UI 兼容路径。
    /// </summary>
    public static class DeviceCompatibilityService
    {
        private const int Windows10Build = 10240;
        private const int Windows11Build = 22000;

        /// <summary>
        /// A null value or any exception yields an empty string, so every Is* check below is then
        /// false.
        /// </summary>
        public static string DeviceFamily
        {
            get
            {
                try
                {
                    return Windows.System.Profile.AnalyticsInfo.VersionInfo.DeviceFamily ?? string.Empty;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Unlike DeviceFamily this has no try/catch. An unparsable value returns 0, which makes
        /// WindowsBuildNumber 0.
        /// </summary>
        public static ulong DeviceFamilyVersion
        {
            get
            {
                if (!ulong.TryParse(Windows.System.Profile.AnalyticsInfo.VersionInfo.DeviceFamilyVersion, out var version))
                {
                    return 0;
                }

                return version;
            }
        }

        /// <summary>
        /// 从 DeviceFamilyVersion 中取出内部版本号；Windows 10 为 10240 起，Windows 11 为 22000 起。
        /// </summary>
        public static int WindowsBuildNumber
        {
            // Bits 16 to 31 hold the build; for example, 2814751014977536 gives 19041.
            get { return (int)((DeviceFamilyVersion >> 16) & 0xffff); }
        }

        public static bool IsWindowsMobile
        {
            get { return string.Equals(DeviceFamily, "Windows.Mobile", System.StringComparison.OrdinalIgnoreCase); }
        }

        public static bool IsWindowsDesktop
        {
            get { return string.Equals(DeviceFamily, "Windows.Desktop", System.StringComparison.OrdinalIgnoreCase); }
        }

        public static bool IsWindows10OrLaterDesktop
        {
            get { return IsWindowsDesktop && WindowsBuildNumber >= Windows10Build; }
        }

        public static bool IsWindows11
        {
            get { return IsWindowsDesktop && WindowsBuildNumber >= Windows11Build; }
        }

        /// <summary>
        /// This is true for mobile, for any non-desktop family, and for a desktop whose build is
        /// below 10240 or unreadable.
        /// </summary>
        public static bool UseCompatibilityUi
        {
            get { return !IsWindows10OrLaterDesktop; }
        }

        public static bool UseDesktopWinUi
        {
            get { return IsWindows10OrLaterDesktop; }
        }

        /// <summary>
        /// Only on the desktop WinUI path does this also check at runtime that the launcher type
        /// exists.
        /// </summary>
        public static bool SupportsFullTrustProcess
        {
            get
            {
                return UseDesktopWinUi
                    && Windows.Foundation.Metadata.ApiInformation.IsTypePresent("Windows.ApplicationModel.FullTrustProcessLauncher");
            }
        }

        /// <summary>
        /// Windows 11 is tested before Windows 10 because any build at or above 22000 also passes
        /// the 10240 check. An unknown or empty family falls through to "compatibility".
        /// </summary>
        public static string UiProfileName
        {
            get
            {
                if (IsWindowsMobile)
                {
                    return "wp10-compat";
                }

                if (IsWindows11)
                {
                    return "desktop-winui11";
                }

                if (IsWindows10OrLaterDesktop)
                {
                    return "desktop-winui10";
                }

                return "compatibility";
            }
        }
    }
}
