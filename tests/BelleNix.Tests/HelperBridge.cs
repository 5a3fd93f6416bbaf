using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace BelleNix.Tests
{
    /// <summary>
    /// A bridge folder laid out as the app's (Packages\...\LocalCache\CommandBridge under a temp
    /// LocalApplicationData), and the helper processes started against it.
    /// </summary>
    internal sealed class HelperBridge : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "bellenix-" + Guid.NewGuid().ToString("N"));
        public readonly string Folder;
        private readonly List<Process> _started = new List<Process>();

        public HelperBridge()
        {
            Folder = Path.Combine(Root, "Packages", "Test.App_x", "LocalCache", "CommandBridge");
            Directory.CreateDirectory(Folder);
            UseStubs();
        }

        /// <summary>Puts stubs/ (cmd.exe, taskkill.exe stand-ins) first on PATH.</summary>
        public static void UseStubs()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "cmd.exe"))) dir = Path.GetDirectoryName(dir);
            string stubs = Path.Combine(dir, "stubs");
            string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            if (!path.StartsWith(stubs, StringComparison.Ordinal)) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
        }

        public static readonly string HelperExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelleNix.exe");

        /// <summary>Starts BelleNix.exe as the app does (no arguments) and waits for its first heartbeat.</summary>
        public Process StartHelper(bool asNobody = false)
        {
            ProcessStartInfo info;
            if (asNobody)
            {
                // Mono counts root as an administrator; as nobody the admin helper is not elevated.
                // nobody needs the folder and a readable copy of the X authority file.
                string xauthority = Environment.GetEnvironmentVariable("XAUTHORITY");
                if (xauthority != null) File.Copy(xauthority, Path.Combine(Root, "Xauthority"));
                Process.Start("chmod", "-R 777 " + Root).WaitForExit();
                info = new ProcessStartInfo("setpriv", "--reuid=65534 --regid=65534 --clear-groups mono \"" + HelperExe + "\"");
                if (xauthority != null) info.EnvironmentVariables["XAUTHORITY"] = Path.Combine(Root, "Xauthority");
            }
            else info = new ProcessStartInfo(HelperExe);
            info.UseShellExecute = false;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Root;
            info.EnvironmentVariables["HOME"] = Root;
            Process process = Process.Start(info);
            _started.Add(process);
            Assert.NotNull(WaitFor("heartbeat.json"));
            return process;
        }

        /// <summary>Writes a request the way the app does (tmp, then rename) and waits for its response.</summary>
        public string Request(string id, string json)
        {
            Send(id + ".req", json);
            return WaitFor(id + ".resp.json");
        }

        public void Send(string name, string json)
        {
            File.WriteAllText(Path.Combine(Folder, name + ".tmp"), json);
            File.Move(Path.Combine(Folder, name + ".tmp"), Path.Combine(Folder, name + ".json"));
        }

        public string WaitFor(string relativePath, int timeoutMs = 20000)
        {
            string path = Path.Combine(Folder, relativePath);
            for (int waited = 0; waited < timeoutMs; waited += 100)
            {
                string text = CommandEngine.ReadFileWithRetry(path, 1);
                if (!string.IsNullOrEmpty(text)) return text;
                Thread.Sleep(100);
            }
            return null;
        }

        public void Dispose()
        {
            int adminPid = CommandEngine.ReadJsonInt(CommandEngine.ReadFileWithRetry(Path.Combine(Folder, "admin", "adminheartbeat.json"), 1), "pid");
            if (adminPid > 0) try { Process.GetProcessById(adminPid).Kill(); } catch { }
            foreach (Process process in _started)
                try { if (!process.HasExited) process.Kill(); } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
