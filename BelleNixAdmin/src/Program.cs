/*
 * Runs as a single-instance elevated helper that executes command requests dropped as "*.req.json"
 * files in an admin folder under a bridge directory, writing each result to "<id>.resp.json" in
 * the bridge directory. Main resolves the directories, checks elevation, then starts a heartbeat
 * thread, two file watchers with a polling timer, and a scan of files already waiting.
 * "*.cancel.json" files name a running request by id so CommandEngine can cancel it. A shared
 * dictionary stops the watchers, timer and scan from handling one path at the same time, and each
 * handled file is deleted afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;

namespace BelleNix
{
    internal static class Program
    {
        private const string AdminHeartbeatFileName = "adminheartbeat.json";
        private const string ElevationDeniedFileName = "elevation_denied.json";
        private const int HeartbeatIntervalMs = 5000;
        private const int IdleExitMinutes = 30;
        private const int IdleCheckIntervalMs = 60000;

        private static string _bridgeDirectory;
        private static string _adminDirectory;
        private static FileSystemWatcher _watcher;
        private static FileSystemWatcher _cancelWatcher;
        private static Timer _fallbackTimer;
        /// <summary>
        /// Set when the class initializes, so the idle countdown starts at startup; only request
        /// and cancel files refresh it, never the heartbeat.
        /// </summary>
        private static DateTime _lastActivityUtc = DateTime.UtcNow;
        /// <summary>
        /// Keys are paths being handled right now; the byte value is unused. Case-insensitive
        /// comparison makes paths that differ only in case count as one file.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> _processingFiles = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        private static int Main()
        {
            // The session-local named mutex allows one instance; a second launch returns 0 at once
            // without touching any files.
            using (Mutex singleton = new Mutex(true, @"Local\BelleNixAdmin_Singleton", out bool createdNew))
            {
                if (!createdNew) return 0;

                // Exit code 1 means no bridge directory was found or the admin folder could not be
                // created; 2 means the process is not elevated.
                _bridgeDirectory = CommandEngine.ProbeBridgeDirectory();
                if (_bridgeDirectory == null) return 1;
                CommandEngine.BridgeDirectory = _bridgeDirectory;
                _adminDirectory = CommandEngine.AdminDirectory;
                try { Directory.CreateDirectory(_adminDirectory); } catch { return 1; }

                if (!IsProcessElevated())
                {
                    // The marker is written before exiting so whatever watches the admin folder
                    // can tell a refused elevation apart from a crash.
                    WriteElevationDeniedMarker();
                    return 2;
                }

                // The callback ends the whole process with code 0, bypassing the idle loop.
                AppLifetimeMonitor.Start(_bridgeDirectory, () => Environment.Exit(0));
                StartHeartbeat();
                WatchAdminDirectory();
                // The scan runs after the watchers are enabled, so a file created in between is
                // not missed. If it is seen twice, the second pass is either skipped by
                // _processingFiles or finds the file already deleted.
                ProcessPendingRequests();
                // Blocks the main thread; returning from here ends Main and the process, since the
                // other threads are background threads.
                return IdleMonitor();
            }
        }

        private static bool IsProcessElevated()
        {
            try
            {
                // Under UAC the Administrator role is reported only for an elevated token; any
                // failure is treated as not elevated.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        private static void WriteElevationDeniedMarker()
        {
            try
            {
                File.WriteAllText(
                    Path.Combine(_adminDirectory, ElevationDeniedFileName),
                    "{\"time\":\"" + DateTimeOffset.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture) + "\"}",
                    System.Text.Encoding.UTF8);
            }
            catch { }
        }

        private static void StartHeartbeat()
        {
            // A background thread, so it never keeps the process alive; failed writes are ignored
            // and just skip one beat.
            new Thread(() =>
            {
                while (true)
                {
                    WriteHeartbeat();
                    Thread.Sleep(HeartbeatIntervalMs);
                }
            })
            { IsBackground = true, Name = "BelleNixAdmin-Heartbeat" }.Start();
        }

        private static void WriteHeartbeat()
        {
            try
            {
                File.WriteAllText(
                    Path.Combine(_adminDirectory, AdminHeartbeatFileName),
                    "{\"pid\":" + Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ",\"time\":\"" + DateTimeOffset.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture) +
                    "\",\"elevated\":true}",
                    System.Text.Encoding.UTF8);
            }
            catch { }
        }

        private static void ProcessPendingRequests()
        {
            try
            {
                // Builds synthetic Created events with a null sender so pending files take the
                // same path as watcher events.
                foreach (string file in Directory.GetFiles(_adminDirectory, "*.req.json"))
                    OnRequestFileCreated(null, new FileSystemEventArgs(WatcherChangeTypes.Created, _adminDirectory, Path.GetFileName(file)));
                foreach (string file in Directory.GetFiles(_adminDirectory, "*.cancel.json"))
                    OnCancelFileCreated(null, new FileSystemEventArgs(WatcherChangeTypes.Created, _adminDirectory, Path.GetFileName(file)));
            }
            catch { }
        }

        private static void WatchAdminDirectory()
        {
            // 65536 bytes lowers the chance of buffer overflow. Changed is handled too, so a file
            // that was still empty when Created fired is read again on its next write.
            _watcher = new FileSystemWatcher(_adminDirectory, "*.req.json")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                InternalBufferSize = 65536,
                EnableRaisingEvents = true
            };
            _watcher.Created += OnRequestFileCreated;
            _watcher.Changed += OnRequestFileCreated;
            _watcher.Error += OnWatcherError;

            _cancelWatcher = new FileSystemWatcher(_adminDirectory, "*.cancel.json")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                InternalBufferSize = 65536,
                EnableRaisingEvents = true
            };
            _cancelWatcher.Created += OnCancelFileCreated;
            _cancelWatcher.Changed += OnCancelFileCreated;
            _cancelWatcher.Error += OnWatcherError;

            // A cheap 5s timer scan compensates for any FileSystemWatcher event loss.
            _fallbackTimer = new Timer(_ => ProcessPendingRequests(), null, HeartbeatIntervalMs, HeartbeatIntervalMs);
        }

        /// <summary>
        /// Raised for errors such as a buffer overflow: after a short pause the watcher is
        /// restarted by toggling it, then a rescan picks up files whose events were lost.
        /// </summary>
        private static void OnWatcherError(object sender, ErrorEventArgs e)
        {
            try { Thread.Sleep(300); } catch { }
            try
            {
                if (sender is FileSystemWatcher watcher)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.EnableRaisingEvents = true;
                }
            }
            catch { }
            ProcessPendingRequests();
        }

        private static void OnCancelFileCreated(object sender, FileSystemEventArgs e)
        {
            // TryAdd fails while another thread holds this path, so each file has one handler at a
            // time.
            if (!_processingFiles.TryAdd(e.FullPath, 0)) return;
            try
            {
                _lastActivityUtc = DateTime.UtcNow;
                string json = CommandEngine.ReadFileWithRetry(e.FullPath, 3);
                if (string.IsNullOrWhiteSpace(json)) return;
                string id = ReadJsonId(json);
                if (string.IsNullOrEmpty(id)) return;
                CommandEngine.TryCancelRunning(id);
            }
            catch { }
            finally
            {
                // The entry is removed before the file is deleted, so a later duplicate event
                // finds the file gone rather than being blocked.
                _processingFiles.TryRemove(e.FullPath, out _);
                try { if (File.Exists(e.FullPath)) File.Delete(e.FullPath); } catch { }
            }
        }

        private static void OnRequestFileCreated(object sender, FileSystemEventArgs e)
        {
            if (!_processingFiles.TryAdd(e.FullPath, 0)) return;
            try
            {
                _lastActivityUtc = DateTime.UtcNow;
                string json = CommandEngine.ReadFileWithRetry(e.FullPath, 3);
                if (string.IsNullOrWhiteSpace(json)) return;
                CommandRequest request = CommandEngine.ParseRequest(json);
                // The id becomes a file name, so it must be non-empty and free of invalid file
                // name characters; path separators are among them, which keeps the response inside
                // the bridge directory. For example, id "abc" gives "abc.resp.json".
                if (string.IsNullOrEmpty(request.Id) || request.Id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
                string responsePath = Path.Combine(_bridgeDirectory, request.Id + ".resp.json");
                string response = CommandEngine.Execute(request);
                // Any exception here is swallowed, and then no response file is written.
                CommandEngine.WriteFileWithRetry(responsePath, response, 5);
            }
            catch { }
            finally
            {
                _processingFiles.TryRemove(e.FullPath, out _);
                try { if (File.Exists(e.FullPath)) File.Delete(e.FullPath); } catch { }
            }
        }

        /// <summary>
        /// A minimal scan rather than a JSON parser: it finds the first "id" text anywhere, skips
        /// whitespace after the colon, requires a quote and takes the characters up to the next
        /// quote, ignoring escapes. {"id": "42"} gives 42; with no closing quote it returns the
        /// rest of the string, and any other mismatch gives an empty string.
        /// </summary>
        private static string ReadJsonId(string json)
        {
            const string key = "\"id\"";
            int keyIdx = json.IndexOf(key, StringComparison.Ordinal);
            if (keyIdx < 0) return string.Empty;
            int colon = json.IndexOf(':', keyIdx + key.Length);
            if (colon < 0) return string.Empty;
            int quote1 = colon + 1;
            while (quote1 < json.Length && char.IsWhiteSpace(json[quote1])) quote1++;
            if (quote1 >= json.Length || json[quote1] != '"') return string.Empty;
            quote1++;
            int quote2 = quote1;
            while (quote2 < json.Length && json[quote2] != '"') quote2++;
            return json.Substring(quote1, Math.Max(0, quote2 - quote1));
        }

        private static int IdleMonitor()
        {
            while (true)
            {
                Thread.Sleep(IdleCheckIntervalMs);
                // Checked once a minute, so the exit comes 30 to 31 minutes after the last
                // activity; 31 idle minutes exceeds 30 and returns 0.
                if ((DateTime.UtcNow - _lastActivityUtc).TotalMinutes > IdleExitMinutes)
                    return 0;
            }
        }
    }
}
