using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace EVNOVIOInstaller;

/// <summary>
/// Installs the sideload package that lies beside the installer: the app bundle, its signing
/// certificate and the dependency packages for this machine's architecture.
/// </summary>
internal static class InstallerCore
{
    /// <summary>
    /// Setting AllowAllTrustedApps to 1 here lets Windows install apps whose signer is in a trusted
    /// store, such as the certificate added below.
    /// </summary>
    private const string AppModelUnlockKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\AppModelUnlock";

    /// <summary>
    /// The folder that holds the package; the installer's own folder unless a caller points it
    /// elsewhere.
    /// </summary>
    internal static string PackageDirectory { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

    // The files the last installation used; ScheduleSelfDelete removes exactly these.
    private static string[] _usedPackageFiles;

    /// <summary>
    /// Exit code 0 on success and 1 on any failure, with the reason written to standard error.
    /// </summary>
    public static int InstallSilent()
    {
        try
        {
            Install(new ConsoleProgress());
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("安装失败：" + ex.Message);
            return 1;
        }
    }

    public static void Install(IProgress<string> progress)
    {
        progress.Report("正在查找安装包...");
        // With several matches the first in case-insensitive name order is used, so repeated runs
        // pick the same file.
        string bundle = FindSingleFile(PackageDirectory, "*.appxbundle", "应用安装包");
        string certificate = FindSingleFile(PackageDirectory, "*.cer", "签名证书");
        string architecture = GetArchitecture();
        string dependencyDirectory = Path.Combine(PackageDirectory, "Dependencies", architecture);
        if (!Directory.Exists(dependencyDirectory))
        {
            throw new DirectoryNotFoundException($"未找到 {architecture} 架构的依赖目录：{dependencyDirectory}");
        }

        // Sorted so the dependency order is the same on every run. An empty folder gives zero
        // dependencies, and -DependencyPath is then left out.
        string[] dependencies = Directory.GetFiles(dependencyDirectory, "*.appx").OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
        progress.Report($"安装包：{Path.GetFileName(bundle)}，架构：{architecture}，依赖 {dependencies.Length} 个");

        progress.Report("正在安装证书到“受信任的人”...");
        // The certificate and the sideload switch go in before Add-AppxPackage runs.
        using (X509Certificate2 cert = new(certificate))
        {
            X509Store store = new(StoreName.TrustedPeople, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
            }
            finally
            {
                store.Close();
            }
        }

        progress.Report("正在启用旁加载权限...");
        // The 64-bit view makes a 32-bit process write the real key rather than the WOW6432Node
        // copy.
        using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey unlock = machine.CreateSubKey(AppModelUnlockKey))
        {
            unlock.SetValue("AllowAllTrustedApps", 1, RegistryValueKind.DWord);
        }

        progress.Report("正在安装依赖和应用包...");
        string command = "Add-AppxPackage -Path " + QuotePowerShell(bundle);
        if (dependencies.Length > 0)
        {
            command += " -DependencyPath " + string.Join(",", dependencies.Select(QuotePowerShell));
        }

        // -ForceApplicationShutdown closes running instances of the app so that an update can
        // replace them.
        RunPowerShell(command + " -ForceApplicationShutdown");
        // Recorded only after PowerShell exits with 0. A failed first install leaves this null, so
        // nothing is deleted later.
        _usedPackageFiles = new[] { bundle, certificate }.Concat(dependencies).ToArray();
        progress.Report("应用包安装完成");
    }

    /// <summary>
    /// Starts a detached PowerShell that waits for this process to exit and then deletes the
    /// package files the installation used. Returns at once.
    /// </summary>
    public static void ScheduleSelfDelete() => ScheduleDelete(Process.GetCurrentProcess().Id);

    internal static void ScheduleDelete(int processId)
    {
        if (_usedPackageFiles == null)
        {
            return;
        }

        // Wait-Process holds off the deletion until this process has gone. SilentlyContinue lets
        // the deletion go ahead if it has already exited.
        string command = $"Wait-Process -Id {processId} -ErrorAction SilentlyContinue; " +
            "Remove-Item -LiteralPath " + string.Join(",", _usedPackageFiles.Select(QuotePowerShell)) + " -Force -ErrorAction SilentlyContinue";
        // Not waited for. Dispose only releases the handle, and the PowerShell keeps running after
        // this process ends.
        Process.Start(CreatePowerShellStartInfo(command))?.Dispose();
    }

    private static string FindSingleFile(string directory, string pattern, string description)
    {
        // A missing folder is reported the same way as a folder with no match.
        string file = Directory.Exists(directory)
            ? Directory.GetFiles(directory, pattern).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).FirstOrDefault()
            : null;
        return file ?? throw new FileNotFoundException($"未找到{description}（{pattern}）：{directory}");
    }

    private static string GetArchitecture()
    {
        // In a 32-bit process on 64-bit Windows, PROCESSOR_ARCHITECTURE says x86.
        // PROCESSOR_ARCHITEW6432 then holds the native value.
        string name = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
        if (string.IsNullOrEmpty(name))
        {
            name = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
        }

        if (string.IsNullOrEmpty(name))
        {
            name = RuntimeInformation.OSArchitecture.ToString();
        }

        // Maps onto the folder names under Dependencies. Any value not listed falls back to x86.
        return name.ToUpperInvariant() switch
        {
            "AMD64" or "X64" => "x64",
            "ARM64" => "arm64",
            "ARM" => "arm",
            _ => "x86"
        };
    }

    private static void RunPowerShell(string command)
    {
        ProcessStartInfo startInfo = CreatePowerShellStartInfo(command);
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;

        using Process process = Process.Start(startInfo);
        // Standard error is drained asynchronously while standard output is read. Otherwise a full
        // pipe could block the child and this wait together.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            string detail = (error.Result + output).Trim();
            throw new InvalidOperationException($"安装应用包失败（退出代码 {process.ExitCode}）：{detail}");
        }
    }

    /// <summary>
    /// The command sits inside double quotes, which is why paths are quoted with single quotes.
    /// </summary>
    private static ProcessStartInfo CreatePowerShellStartInfo(string command) => new("powershell.exe",
        "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + command + "\"")
    {
        UseShellExecute = false,
        CreateNoWindow = true
    };

    /// <summary>
    /// Single-quoted PowerShell text takes no variables or escapes, and a quote inside is doubled:
    /// O'Neil becomes 'O''Neil'.
    /// </summary>
    private static string QuotePowerShell(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// Silent mode has no window: each step goes to the console as it happens.
    /// </summary>
    private sealed class ConsoleProgress : IProgress<string>
    {
        public void Report(string value) => Console.WriteLine(value);
    }
}
