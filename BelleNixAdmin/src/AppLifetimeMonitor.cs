using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BelleNix
{
    /// <summary>
    /// Keeps the elevated helper tied to the visible interactive CX LORLEVEL process.
    /// Missing, malformed or stale leases indicate that visible ownership was lost,
    /// and the helper exits so CX LORLEVEL can start a fresh one.
    /// </summary>
    internal static class AppLifetimeMonitor
    {
        private static Timer _timer;
        private static int _checking;
        private static int _generation;
        private static int _exitSignalled;
        private static DateTime _startedUtc;
        private static DateTime _lastValidUtc;
        private static bool _attached;
        private static bool _resident;
        private static long _window;

        public static void Start(string bridgeDirectory, Action exit)
        {
            Start(bridgeDirectory, exit, null);
        }

        public static void Start(string bridgeDirectory, Action exit, Action<bool, long, int> setResident)
        {
            Stop();
            int generation = Volatile.Read(ref _generation);
            _startedUtc = _lastValidUtc = DateTime.UtcNow;
            _attached = _resident = false;
            _window = 0;
            _exitSignalled = 0;
            _timer = new Timer(_ =>
            {
                if (generation != Volatile.Read(ref _generation) || Interlocked.Exchange(ref _checking, 1) != 0) return;
                try
                {
                    DateTime now = DateTime.UtcNow;
                    string lease = CommandEngine.ReadFileWithRetry(Path.Combine(bridgeDirectory, "app-lifetime.json"), 2);
                    int pid = CommandEngine.ReadJsonInt(lease, "pid");
                    bool valid = DateTime.TryParse(CommandEngine.ReadJsonField(lease, "time"), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out DateTime published);
                    if (pid <= 0 || !valid)
                    {
                        if ((now - _lastValidUtc).TotalSeconds > (_attached ? 60 : 30)) SignalExit(exit, generation);
                        return;
                    }
                    bool closed = CommandEngine.ReadJsonBool(lease, "closed");
                    bool resident = CommandEngine.ReadJsonBool(lease, "resident");
                    if (closed && !_attached && (now - _startedUtc).TotalSeconds < 10) return;
                    try
                    {
                        using (Process owner = Process.GetProcessById(pid))
                        {
                            if (owner.HasExited || owner.ProcessName != "CX LORLEVEL"
                                || LeaseMustExit(closed, resident, published.ToUniversalTime(), now, owner.StartTime.ToUniversalTime()))
                            { SignalExit(exit, generation); return; }
                        }
                    }
                    catch (ArgumentException) { SignalExit(exit, generation); return; }
                    catch (InvalidOperationException) { SignalExit(exit, generation); return; }

                    _attached = true;
                    _lastValidUtc = now;
                    long window = CommandEngine.ReadJsonLong(lease, "window");
                    if (resident != _resident || window != _window)
                    {
                        _resident = resident;
                        _window = window;
                        if (generation == Volatile.Read(ref _generation)) setResident?.Invoke(resident, window, pid);
                    }
                }
                catch { if ((DateTime.UtcNow - _lastValidUtc).TotalSeconds > 60) SignalExit(exit, generation); }
                finally { Volatile.Write(ref _checking, 0); }
            }, null, 500, 1000);
        }

        internal static bool LeaseMustExit(bool closed, bool resident, DateTime publishedUtc, DateTime nowUtc, DateTime ownerStartedUtc)
        {
            if (closed) return true;
            // A stale or future timestamp cannot outlive the specific process it
            // authenticates; a PID without its current start time is untrusted.
            if (ownerStartedUtc > publishedUtc || publishedUtc > nowUtc.AddSeconds(5)) return true;
            return resident && (nowUtc - publishedUtc).TotalSeconds > 60;
        }

        private static void SignalExit(Action exit, int generation)
        {
            if (generation == Volatile.Read(ref _generation) && Interlocked.Exchange(ref _exitSignalled, 1) == 0)
                exit();
        }

        public static void Stop()
        {
            Interlocked.Increment(ref _generation);
            _timer?.Dispose();
            _timer = null;
        }
    }
}
