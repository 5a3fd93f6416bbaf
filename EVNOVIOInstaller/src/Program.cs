using System;
using System.Linq;
using System.Windows.Forms;

namespace EVNOVIOInstaller;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        bool silent = HasArgument(args, "--silent");

        if (silent)
        {
            // Silent mode never creates a window; the result of InstallSilent becomes the process
            // exit code.
            Environment.ExitCode = InstallerCore.InstallSilent();
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InstallerForm());
    }

    /// <summary>
    /// Flags match case-insensitively, so "--SILENT" also selects silent mode.
    /// </summary>
    private static bool HasArgument(string[] args, string name) => args.Any(argument => string.Equals(argument, name, StringComparison.OrdinalIgnoreCase));
}
