using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EVNOVIOInstaller.Tests;

/// <summary>
/// Runs the installer against a package folder made by the test, with stubs/powershell.exe on
/// PATH standing in for Windows' package deployment.
/// </summary>
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// The installer must trust this certificate. The install test finds it by subject in
    /// TrustedPeople, and Dispose removes it.
    /// </summary>
    private const string CertificatePem = """
        -----BEGIN CERTIFICATE-----
        MIIBmTCCAT+gAwIBAgIUUAHeNKPyj+1lo34gYtx/HoFvrFQwCgYIKoZIzj0EAwIw
        ITEfMB0GA1UEAwwWRVZOT1ZJTyBJbnN0YWxsZXIgVGVzdDAgFw0yNjEyMTQwODQw
        MjlaGA8yMTI2MTEyMDA4NDAyOVowITEfMB0GA1UEAwwWRVZOT1ZJTyBJbnN0YWxs
        ZXIgVGVzdDBZMBMGByqGSM49AgEGCCqGSM49AwEHA0IABDJr5700Bh0OAAdyJldK
        qApAJILLiwoPXPBWhJXc7q81Gh5NrdxCSh1/0Tpii/VGiJpnlUndpoe2vGlCKsww
        SjCjUzBRMB0GA1UdDgQWBBQVJ+KjAMWdAimqQeM4JhjMheVZwDAfBgNVHSMEGDAW
        gBQVJ+KjAMWdAimqQeM4JhjMheVZwDAPBgNVHRMBAf8EBTADAQH/MAoGCCqGSM49
        BAMCA0gAMEUCIC50yG1QiFKjtGSxLJVgfwKyPfrwGOlwRWtFvhGBzCHdAiEAx7Kb
        dl0FAE0CofsNW4SBuLFpYkKhOtcqyl5tn/HQLw0=
        -----END CERTIFICATE-----
        """;

    /// <summary>
    /// xUnit makes a new instance per test, so every test gets its own package folder.
    /// </summary>
    private readonly string _package = Path.Combine(Path.GetTempPath(), "evnovio-installer-" + Guid.NewGuid().ToString("N"));
    private readonly string _installed;
    private readonly string _bundle;
    private readonly string _x64Dependency;
    private readonly string _x86Dependency;

    public InstallerTests()
    {
        // The stubs folder sits five levels above the test output. Putting it first on PATH makes
        // its powershell.exe win over the system one.
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // AMD64 selects the x64 dependencies. The arm64 test changes this value and restores it.
        Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "AMD64");
        _installed = Path.Combine(_package, "installed");
        // The .installed records read below appear under this folder. Keeping it inside _package
        // lets Dispose delete it with everything else.
        Environment.SetEnvironmentVariable("APPX_PACKAGE_ROOT", _installed);

        Directory.CreateDirectory(Path.Combine(_package, "Dependencies", "x64"));
        Directory.CreateDirectory(Path.Combine(_package, "Dependencies", "x86"));
        _bundle = Path.Combine(_package, "EVNOVIO_1.2.3.0_x86_x64_arm.appxbundle");
        _x64Dependency = Path.Combine(_package, "Dependencies", "x64", "Microsoft.VCLibs.x64.14.00.appx");
        _x86Dependency = Path.Combine(_package, "Dependencies", "x86", "Microsoft.VCLibs.x86.14.00.appx");
        File.WriteAllText(_bundle, "bundle");
        File.WriteAllText(_x64Dependency, "x64");
        File.WriteAllText(_x86Dependency, "x86");
        File.WriteAllText(Path.Combine(_package, "EVNOVIO_1.2.3.0_Test.cer"), CertificatePem);
        InstallerCore.PackageDirectory = _package;
    }

    public void Dispose()
    {
        // This runs after every test, including those that never installed the certificate.
        using (X509Certificate2 cert = new(System.Text.Encoding.ASCII.GetBytes(CertificatePem)))
        {
            X509Store store = new(StoreName.TrustedPeople, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(cert);
            store.Close();
        }

        // The recursive delete also removes the installed records.
        Directory.Delete(_package, true);
    }

    [Fact]
    public void SilentInstallTrustsCertificateEnablesSideloadingAndInstallsBundleWithThisArchitecturesDependencies()
    {
        Assert.Equal(0, InstallerCore.InstallSilent());

        X509Store store = new(StoreName.TrustedPeople, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        Assert.Contains(store.Certificates.Cast<X509Certificate2>(), cert => cert.Subject == "CN=EVNOVIO Installer Test");
        store.Close();

        using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey unlock = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\AppModelUnlock"))
        {
            Assert.Equal(1, unlock.GetValue("AllowAllTrustedApps"));
        }

        string[] record = File.ReadAllLines(Path.Combine(_installed, Path.GetFileName(_bundle) + ".installed"));
        // The record lists the bundle, then only the x64 dependency. The x86 one is left out under
        // AMD64.
        Assert.Equal(new[] { _bundle, _x64Dependency }, record);
    }

    [Fact]
    public void SilentInstallFailsWithMessageWhenBundleIsMissing()
    {
        // With no bundle, the install must fail before anything is deployed, so the installed
        // folder must never appear.
        File.Delete(_bundle);
        StringWriter error = new();
        TextWriter original = Console.Error;
        Console.SetError(error);
        try
        {
            Assert.NotEqual(0, InstallerCore.InstallSilent());
        }
        finally
        {
            // Console.Error is process-wide, so it is restored even when the assertion fails.
            Console.SetError(original);
        }

        Assert.Contains("*.appxbundle", error.ToString());
        Assert.False(Directory.Exists(_installed));
    }

    [Fact]
    public void InstallFailsWhenThisArchitectureHasNoDependencies()
    {
        // There is no Dependencies\arm64 folder. The error is expected to name the lowercase
        // architecture.
        Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "ARM64");
        try
        {
            DirectoryNotFoundException ex = Assert.Throws<DirectoryNotFoundException>(() => InstallerCore.Install(new Progress<string>()));
            Assert.Contains("arm64", ex.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "AMD64");
        }
    }

    [Fact]
    public void SelfDeleteRemovesOnlyTheUsedPackageAfterTheProcessExits()
    {
        // Install first, so the delete covers exactly the files that were used.
        InstallerCore.Install(new Progress<string>());
        using Process waiting = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false });

        InstallerCore.ScheduleDelete(waiting.Id);
        // After 500 ms the watched process is still running, so nothing may be deleted yet.
        Thread.Sleep(500);
        Assert.True(File.Exists(_bundle));

        waiting.WaitForExit();
        // Polls for up to 50 × 100 ms = 5 s after the process exits.
        for (int i = 0; i < 50 && File.Exists(_bundle); i++)
        {
            Thread.Sleep(100);
        }

        Assert.False(File.Exists(_bundle));
        Assert.False(File.Exists(_x64Dependency));
        // The bundle, the x64 dependency and the certificate are removed. The unused x86
        // dependency must stay.
        Assert.Empty(Directory.GetFiles(_package, "*.cer"));
        Assert.True(File.Exists(_x86Dependency));
    }

    [Fact]
    public void WindowInstallsAsksAboutThePackageAndCloses()
    {
        InstallerForm form = null;
        Exception failure = null;
        // WinForms needs an STA thread. Failures are caught here because an exception on this
        // thread would never reach xUnit.
        Thread ui = new(() =>
        {
            try
            {
                form = new InstallerForm();
                // The WinForms timer ticks on the UI thread, so it may close the dialog. It checks
                // every 200 ms until a question appears.
                System.Windows.Forms.Timer answer = new() { Interval = 200 };
                answer.Tick += (_, _) =>
                {
                    // The question is the only other open form; "No" keeps the package.
                    Form question = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form);
                    if (question != null)
                    {
                        question.DialogResult = DialogResult.No;
                    }
                };
                answer.Start();
                Application.Run(form);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // The 60 s limit turns a stuck dialog into a failed test instead of a hang.
        Assert.True(ui.Join(TimeSpan.FromSeconds(60)), "the installer window did not close");

        Assert.Null(failure);
        Assert.True(form.IsDisposed);
        Assert.True(File.Exists(Path.Combine(_installed, Path.GetFileName(_bundle) + ".installed")));
        // Answering "No" means the bundle stays after a finished install.
        Assert.True(File.Exists(_bundle));
    }
}
