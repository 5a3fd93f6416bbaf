using System;
using System.Windows.Forms;

namespace EVNOVIOInstaller;

/// <summary>
/// .NET Framework has no Environment.ProcessPath; this supplies it so the callers read as on
/// newer runtimes.
/// </summary>
internal static class EnvironmentProcessPath
{
    extension(Environment)
    {
        public static string ProcessPath => Application.ExecutablePath;
    }
}
