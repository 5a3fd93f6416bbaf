/*
 * Lets the packaged app drive a full-trust helper process by exchanging JSON files in a
 * CommandBridge folder under the app's LocalCacheFolder. Each public call builds a JObject with a
 * fresh GUID id and hands it to ExecuteRequestAsync. That method first makes sure a helper is up,
 * launching one through FullTrustProcessLauncher and retiring a running one whose build differs
 * from the installed executable. It then writes the request under a temporary name, renames it to
 * id.req.json and polls for id.resp.json until a deadline. Helper liveness is judged only from the
 * time stamp in heartbeat.json, while the app publishes its own state to app-lifetime.json on a
 * timer and on demand. The elevated write and copy helpers send PowerShell scripts through
 * RunCommandAsync with elevation requested.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EVNOVIO.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel;
using Windows.Foundation.Metadata;
using Windows.Storage;

namespace EVNOVIO.Services
{
    /// <summary>
    /// 主程序启动 helper 并通过 file bridge（ApplicationData LocalCacheFolder）提交命令。
    /// </summary>
    public sealed class CommandBridgeService
    {
        /// <summary>
        /// A single lazily created instance. Lifetime and retirement state live in static fields,
        /// while the startup lock and launch throttle belong to this one instance.
        /// </summary>
        private static readonly Lazy<CommandBridgeService> _instance =
            new Lazy<CommandBridgeService>(() => new CommandBridgeService());

        public static CommandBridgeService Instance => _instance.Value;

        private CommandBridgeService() { }

        /// <summary>
        /// Request, response and cancel files are all named from the request id inside this
        /// subfolder.
        /// </summary>
        private const string BridgeFolderName = "CommandBridge";
        private const string HeartbeatFileName = "heartbeat.json";
        /// <summary>
        /// A heartbeat older than this counts as no helper running.
        /// </summary>
        private static readonly TimeSpan HeartbeatFreshWindow = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Delay between looks for a response file while waiting for a reply.
        /// </summary>
        private const int PollIntervalMs = 200;
        /// <summary>
        /// Probe step while waiting for a helper to come up; HelperStartupWaitMs /
        /// HelperProbeIntervalMs gives 3000 / 100 = 30 probes.
        /// </summary>
        private const int HelperProbeIntervalMs = 100;
        /// <summary>
        /// A second launch within 3 s of the last attempt is skipped, so repeated calls that see no
        /// heartbeat yet don't start several helpers.
        /// </summary>
        private static readonly TimeSpan LaunchThrottleWindow = TimeSpan.FromSeconds(3);
        private const int HelperStartupWaitMs = 3000;
        /// <summary>
        /// LaunchGraceMs and ExtraWaitMs are added to the command timeout to form the response
        /// deadline, giving the helper time beyond the command's own limit to reply.
        /// </summary>
        private const int LaunchGraceMs = 3000;
        private const int ExtraWaitMs = 15000;

        /// <summary>
        /// Set only to true, by SetAppLifetimeAsync(true) or by a matching shutdown request. Once
        /// set, starting the bridge and publishing non-closed lifetime updates stop.
        /// </summary>
        private static volatile bool _appClosing = false;
        /// <summary>
        /// Reported to the helper as "resident" in app-lifetime.json, and only while not closed.
        /// </summary>
        private static volatile bool _appResident = false;
        /// <summary>
        /// Read and written with Interlocked so the 64-bit value is never torn; SetAppResidentAsync
        /// leaves it unchanged when given 0.
        /// </summary>
        private static long _mainWindowHandle = 0;
        /// <summary>
        /// Serialises writes of app-lifetime.json between the timer and explicit calls.
        /// </summary>
        private static readonly SemaphoreSlim _lifetimeLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Captured when the type initialises. A shutdown request stamped earlier than this is
        /// ignored, so a leftover shutdown file cannot close a newly started app.
        /// </summary>
        private static readonly DateTimeOffset _lifetimeStartedUtc = DateTimeOffset.UtcNow;
        private static System.Threading.Timer? _lifetimeTimer;
        /// <summary>
        /// Set to 1 while a timer-driven publish is in flight, so overlapping ticks are skipped
        /// rather than queued.
        /// </summary>
        private static int _publishingLifetime = 0;

        public static bool IsSupported => DeviceCompatibilityService.SupportsFullTrustProcess;

        /// <summary>
        /// ApiInformation is queried once per instance and the answer reused for later calls.
        /// </summary>
        private bool _launcherChecked;
        private bool _launcherAvailable;

        private bool IsFullTrustLauncherAvailable()
        {
            if (!_launcherChecked)
            {
                _launcherAvailable = ApiInformation.IsTypePresent(
                    "Windows.ApplicationModel.FullTrustProcessLauncher");
                _launcherChecked = true;
            }
            return _launcherAvailable;
        }

        /// <summary>
        /// 根据 heartbeat 文件判断 helper 是否在运行。
        /// </summary>
        public async Task<bool> IsHelperRunningAsync()
        {
            try
            {
                // Passes false so that merely checking does not create the bridge folder; a
                // missing folder means no helper.
                var bridgeFolder = await GetBridgeFolderAsync(false).ConfigureAwait(false);
                if (bridgeFolder == null)
                    return false;
                var heartbeatFile = await bridgeFolder.GetFileAsync(HeartbeatFileName).AsTask().ConfigureAwait(false);
                string json = await FileIO.ReadTextAsync(heartbeatFile).AsTask().ConfigureAwait(false);
                // Example: a heartbeat written 16 s ago fails the 15 s window and yields false,
                // and one written 2 s ago yields true.
                if (DateTimeOffset.TryParse(ParseBridgeJson(json)?.Value<string>("time"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var heartbeatTime))
                    return DateTimeOffset.UtcNow - heartbeatTime < HeartbeatFreshWindow;
            }
            catch { }
            // Missing files, unreadable JSON or an unparsable time all fall through to false.
            return false;
        }

        /// <summary>
        /// Reads freshness and the helper's build stamp. Each field keeps its default (false, 0)
        /// when the folder, file or value is missing or malformed.
        /// </summary>
        private static async Task<HelperHeartbeat> ReadHelperHeartbeatAsync()
        {
            var heartbeat = new HelperHeartbeat();
            try
            {
                var bridgeFolder = await GetBridgeFolderAsync(false).ConfigureAwait(false);
                if (bridgeFolder == null)
                    return heartbeat;
                var heartbeatFile = await bridgeFolder.GetFileAsync(HeartbeatFileName).AsTask().ConfigureAwait(false);
                var obj = ParseBridgeJson(await FileIO.ReadTextAsync(heartbeatFile).AsTask().ConfigureAwait(false));
                if (DateTimeOffset.TryParse(obj.Value<string>("time"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var heartbeatTime))
                    heartbeat.Fresh = DateTimeOffset.UtcNow - heartbeatTime < HeartbeatFreshWindow;
                // The build value is read as a string and parsed, so it can be compared with the
                // installed executable's modification time in UTC ticks.
                if (long.TryParse(obj.Value<string>("build"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long buildTicks))
                    heartbeat.BuildTicks = buildTicks;
            }
            catch { }
            return heartbeat;
        }

        /// <summary>
        /// Uses the last-modified time of the helper executable in the installed package as its
        /// build stamp, in UTC ticks. Returns 0 when it can't be read.
        /// </summary>
        private static async Task<long> GetInstalledHelperBuildTicksAsync()
        {
            try
            {
                var helperFile = await Package.Current.InstalledLocation.GetFileAsync("BelleNix.exe").AsTask().ConfigureAwait(false);
                var properties = await helperFile.GetBasicPropertiesAsync().AsTask().ConfigureAwait(false);
                return properties.DateModified.UtcTicks;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 正在运行的 helper 与安装包中的 helper 版本不一致时返回 true。
        /// </summary>
        private static async Task<bool> IsStaleHelperAsync()
        {
            try
            {
                long installedTicks = await GetInstalledHelperBuildTicksAsync().ConfigureAwait(false);
                // An unknown installed stamp can't prove staleness, so the running helper is kept.
                if (installedTicks <= 0)
                    return false;
                var heartbeat = await ReadHelperHeartbeatAsync().ConfigureAwait(false);
                // Stale only when a live heartbeat reports a known build that differs. A silent
                // helper or one with no build value isn't considered stale here.
                return heartbeat.Fresh && heartbeat.BuildTicks > 0 && heartbeat.BuildTicks != installedTicks;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 请求旧版 helper 退出，并等待其停止。
        /// </summary>
        private async Task RetireStaleHelperAsync()
        {
            // The static flag keeps a second retirement from starting while one is in progress;
            // EnsureBridgeStartedAsync also checks it before calling.
            if (_retiringStaleHelper)
                return;
            _retiringStaleHelper = true;
            try
            {
                var bridgeFolder = await GetBridgeFolderAsync(true).ConfigureAwait(false);
                string id = Guid.NewGuid().ToString("N");
                // Sent with the same temp-then-rename pattern as normal requests, but no response
                // is awaited.
                var request = new JObject { ["id"] = id, ["action"] = "helper:exit" };
                var tmpFile = await bridgeFolder.CreateFileAsync(id + ".tmp", CreationCollisionOption.ReplaceExisting).AsTask().ConfigureAwait(false);
                await FileIO.WriteTextAsync(tmpFile, request.ToString(Formatting.None)).AsTask().ConfigureAwait(false);
                await tmpFile.RenameAsync(id + ".req.json", NameCollisionOption.ReplaceExisting).AsTask().ConfigureAwait(false);

                // Waits for the heartbeat to go stale. 34 polls of 500 ms give 17 s, just past the
                // 15 s freshness window, and the loop stops early once the app is closing.
                for (int i = 0; i < 34 && !_appClosing; i++)
                {
                    if (!await IsHelperRunningAsync().ConfigureAwait(false))
                        return;
                    await Task.Delay(500).ConfigureAwait(false);
                }
            }
            catch { }
            finally
            {
                // Cleared on every exit path, including the early return when the helper has
                // stopped.
                _retiringStaleHelper = false;
            }
        }

        /// <summary>
        /// MinValue lets the first launch attempt pass the throttle check.
        /// </summary>
        private DateTimeOffset _lastLaunchAttemptUtc = DateTimeOffset.MinValue;

        /// <summary>
        /// Lets one caller at a time run the check-and-launch sequence.
        /// </summary>
        private readonly SemaphoreSlim _startupLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// 启动 FullTrust helper 并等待它启动监听。
        /// </summary>
        public async Task EnsureBridgeStartedAsync(CancellationToken cancellationToken = default)
        {
            // Does nothing once the app is closing, or where full-trust launching is missing or
            // unsupported on the device.
            if (_appClosing || !IsFullTrustLauncherAvailable() || !IsSupported) return;
            // Taken before the startup lock, so app-lifetime.json is rewritten on every call even
            // when no launch is needed.
            await SetAppLifetimeAsync(false).ConfigureAwait(false);

            // Cancellation while waiting throws to the caller before the try block, so the finally
            // only releases a lock that was actually taken.
            await _startupLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Rechecked after the wait, since the app may have begun closing meanwhile.
                if (_appClosing) return;
                bool running = await IsHelperRunningAsync().ConfigureAwait(false);
                if (running)
                {
                    // A running helper whose build differs from the installed one is asked to
                    // exit.
                    if (!_retiringStaleHelper && await IsStaleHelperAsync().ConfigureAwait(false))
                    {
                        await RetireStaleHelperAsync().ConfigureAwait(false);
                        // Resetting to MinValue lets the relaunch below skip the 3 s throttle.
                        _lastLaunchAttemptUtc = DateTimeOffset.MinValue;
                    }
                    // Rechecked because retirement may have stopped the helper. If it is still
                    // alive, the call returns and the old helper keeps serving.
                    running = await IsHelperRunningAsync().ConfigureAwait(false);
                }
                if (running)
                    return;

                // Example: a launch at t=0 blocks another until t=3 s. A caller in between returns
                // without a helper and relies on ExecuteRequestAsync's own wait.
                if (DateTimeOffset.UtcNow - _lastLaunchAttemptUtc < LaunchThrottleWindow)
                    return;
                _lastLaunchAttemptUtc = DateTimeOffset.UtcNow;

                try
                {
                    // The wait below returns as soon as the heartbeat is fresh, or else after 30
                    // probes of about 100 ms each.
                    await FullTrustProcessLauncher.LaunchFullTrustProcessForCurrentAppAsync()
                        .AsTask(cancellationToken).ConfigureAwait(false);

                    // 等待 helper 启动，最多 HelperStartupWaitMs
                    for (int i = 0; i < HelperStartupWaitMs / HelperProbeIntervalMs && !cancellationToken.IsCancellationRequested; i++)
                    {
                        if (await IsHelperRunningAsync().ConfigureAwait(false))
                            return;
                        await Task.Delay(HelperProbeIntervalMs, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch
                {
                    // Launch failures and cancellation of the probe delay are swallowed; callers
                    // find out through their own liveness check.
                    return;
                }
            }
            finally
            {
                _startupLock.Release();
            }
        }

        /// <summary>
        /// 执行命令并返回结果。
        /// </summary>
        /// <param name="command">要执行的命令字符串</param>
        /// <param name="cwd">工作目录，如果为空则使用默认目录</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <param name="elevated">是否请求以管理员权限执行</param>
        public async Task<CommandResult> RunCommandAsync(string command, string cwd, int timeoutMs, CancellationToken cancellationToken, bool elevated = false)
        {
            // Unsupported devices and blank commands get a failed result instead of an exception.
            if (!IsSupported)
                return new CommandResult { Success = false, Error = "移动端不支持执行命令。" };

            if (string.IsNullOrWhiteSpace(command))
                return new CommandResult { Success = false, Error = "命令不能为空。" };

            // Clamps the timeout to 1 s–600 s, with 30 s for zero or negative values: 0 → 30 000,
            // 500 → 1 000, 900 000 → 600 000. ExecuteRequestAsync applies the same clamp to the
            // value it reads back.
            int effectiveTimeout = Math.Max(1_000, Math.Min(timeoutMs > 0 ? timeoutMs : 30_000, 600_000));

            string id = Guid.NewGuid().ToString("N");
            var request = new JObject
            {
                ["id"] = id,
                ["command"] = command,
                ["cwd"] = cwd ?? string.Empty,
                ["timeoutMs"] = effectiveTimeout,
                ["elevated"] = elevated
            };

            var normal = await ExecuteRequestAsync(request, cancellationToken).ConfigureAwait(false);
            // Returns the first result unless the helper flagged it as needing elevation on a
            // non-elevated attempt; cancellation also prevents the retry.
            if (elevated || !normal.ElevationRequired || cancellationToken.IsCancellationRequested)
            {
                return normal;
            }

            // The retry gets a new id so its request and response files can't collide with the
            // first attempt's.
            var elevatedRequest = new JObject
            {
                ["id"] = Guid.NewGuid().ToString("N"),
                ["command"] = command,
                ["cwd"] = cwd ?? string.Empty,
                ["timeoutMs"] = effectiveTimeout,
                ["elevated"] = true
            };
            var elevatedResult = await ExecuteRequestAsync(elevatedRequest, cancellationToken).ConfigureAwait(false);
            if (elevatedResult.Success)
            {
                // Marks that success came from the elevated retry; a failed retry is returned as
                // is.
                elevatedResult.RetriedElevated = true;
            }
            return elevatedResult;
        }

        /// <summary>
        /// Result shape shared by the autostart and admin-mode calls.
        /// </summary>
        public sealed class AutoStartResult
        {
            public bool Success { get; set; }
            public bool Enabled { get; set; }
            public string? Error { get; set; }
        }

        /// <summary>
        /// Result of the selection feature calls, with each flag filled from the helper's reply or
        /// a fallback.
        /// </summary>
        public sealed class SelectionFeatureStateResult
        {
            public bool Success { get; set; }
            public bool Explain { get; set; }
            public bool Translate { get; set; }
            public bool Running { get; set; }
            public string? Error { get; set; }
        }

        public async Task<AutoStartResult> SetAutoStartEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
        {
            string id = Guid.NewGuid().ToString("N");
            var request = new JObject { ["id"] = id, ["action"] = "autostart:set", ["enabled"] = enabled };
            var result = await ExecuteRequestAsync(request, cancellationToken).ConfigureAwait(false);
            // When the reply carries no boolean "enabled", the requested value is reported back;
            // the getter below falls back to false instead.
            return new AutoStartResult { Success = result.Success, Enabled = result.Enabled ?? enabled, Error = result.Error };
        }

        public async Task<AutoStartResult> GetAutoStartEnabledAsync(CancellationToken cancellationToken = default)
        {
            string id = Guid.NewGuid().ToString("N");
            var request = new JObject { ["id"] = id, ["action"] = "autostart:get" };
            var result = await ExecuteRequestAsync(request, cancellationToken).ConfigureAwait(false);
            return new AutoStartResult { Success = result.Success, Enabled = result.Enabled ?? false, Error = result.Error };
        }

        /// <summary>
        /// Sends a warm-up request and waits for its reply without a cancellation token; any
        /// failure is ignored.
        /// </summary>
        public async Task WarmAdminWorkerAsync()
        {
            try
            {
                string id = Guid.NewGuid().ToString("N");
                var request = new JObject { ["id"] = id, ["action"] = "admin:warm" };
                await ExecuteRequestAsync(request, CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Fire-and-forget: the request is written without waiting for a reply. Nothing is sent
        /// when the pet is disabled or the text is blank.
        /// </summary>
        public async Task NotifyPetBubbleAsync(string text)
        {
            try
            {
                if (!IsSupported || !ServerConfig.GetPetEnabled() || string.IsNullOrWhiteSpace(text))
                    return;
                string id = Guid.NewGuid().ToString("N");
                var request = new JObject { ["id"] = id, ["action"] = "pet:bubble", ["text"] = text };
                await ExecuteRequestAsync(request, CancellationToken.None, false).ConfigureAwait(false);
            }
            catch { }
        }

        public async Task NotifyPetStateAsync(string state)
        {
            try
            {
                if (!IsSupported || !ServerConfig.GetPetEnabled())
                    return;
                string id = Guid.NewGuid().ToString("N");
                // Blank states are sent as "idle".
                var request = new JObject { ["id"] = id, ["action"] = "pet:set", ["state"] = string.IsNullOrWhiteSpace(state) ? "idle" : state };
                await ExecuteRequestAsync(request, CancellationToken.None, false).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Unlike the other pet calls, this one is not gated on the pet being enabled, so an
        /// "enabled" of false still reaches the helper. Blank click action and bubble corner
        /// default to "main" and "rounded".
        /// </summary>
        public async Task NotifyPetConfigAsync(bool enabled, int size, bool alwaysOnTop, string clickAction, string bubbleCorner, bool animEnabled)
        {
            try
            {
                if (!IsSupported)
                    return;
                string id = Guid.NewGuid().ToString("N");
                var request = new JObject
                {
                    ["id"] = id,
                    ["action"] = "pet:config",
                    ["enabled"] = enabled,
                    ["size"] = size,
                    ["alwaysOnTop"] = alwaysOnTop,
                    ["clickAction"] = string.IsNullOrWhiteSpace(clickAction) ? "main" : clickAction,
                    ["bubbleCorner"] = string.IsNullOrWhiteSpace(bubbleCorner) ? "rounded" : bubbleCorner,
                    ["animEnabled"] = animEnabled
                };
                await ExecuteRequestAsync(request, CancellationToken.None, false).ConfigureAwait(false);
            }
            catch { }
        }

        public async Task<SelectionFeatureStateResult> SetSelectionStateAsync(bool explain, bool translate, CancellationToken cancellationToken)
        {
            string id = Guid.NewGuid().ToString("N");
            var request = new JObject { ["id"] = id, ["action"] = "selection:set", ["explain"] = explain, ["translate"] = translate };
            var result = await ExecuteRequestAsync(request, cancellationToken).ConfigureAwait(false);
            // Explain and translate fall back to the requested values, and running falls back to
            // false.
            return new SelectionFeatureStateResult { Success = result.Success, Explain = result.Explain ?? explain, Translate = result.Translate ?? translate, Running = result.Running ?? false, Error = result.Error };
        }

        public async Task<SelectionFeatureStateResult> GetSelectionStateAsync(CancellationToken cancellationToken)
        {
            string id = Guid.NewGuid().ToString("N");
            var request = new JObject { ["id"] = id, ["action"] = "selection:get" };
            var result = await ExecuteRequestAsync(request, cancellationToken).ConfigureAwait(false);
            // All three flags default to false when the reply leaves them out.
            return new SelectionFeatureStateResult { Success = result.Success, Explain = result.Explain ?? false, Translate = result.Translate ?? false, Running = result.Running ?? false, Error = result.Error };
        }

        public async Task<AutoStartResult> SetAdminModeAsync(bool enabled, CancellationToken cancellationToken = default)
        {
            string id = Guid.NewGuid().ToString("N");
            var request = new JObject { ["id"] = id, ["action"] = "adminmode:set", ["enabled"] = enabled };
            var result = await ExecuteRequestAsync(request, cancellationToken).ConfigureAwait(false);
            // Same fallback as autostart: the requested value is used when the reply omits it.
            return new AutoStartResult { Success = result.Success, Enabled = result.Enabled ?? enabled, Error = result.Error };
        }

        public async Task<AutoStartResult> GetAdminModeAsync(CancellationToken cancellationToken = default)
        {
            string id = Guid.NewGuid().ToString("N");
            var request = new JObject { ["id"] = id, ["action"] = "adminmode:get" };
            var result = await ExecuteRequestAsync(request, cancellationToken).ConfigureAwait(false);
            return new AutoStartResult { Success = result.Success, Enabled = result.Enabled ?? false, Error = result.Error };
        }

        /// <summary>
        /// The default instance (Fresh false, BuildTicks 0) stands for an unknown or absent helper.
        /// </summary>
        private sealed class HelperHeartbeat
        {
            public bool Fresh;
            public long BuildTicks;
        }

        /// <summary>
        /// Filled by ParseResponse. The nullable flags stay null unless the reply carried a JSON
        /// boolean, and Success only says the helper replied without an error, not that ExitCode is
        /// 0.
        /// </summary>
        public sealed class CommandResult
        {
            public bool Success { get; set; }
            public int ExitCode { get; set; }
            public string Stdout { get; set; }
            public string Stderr { get; set; }
            public string Error { get; set; }
            public bool? Enabled { get; set; }
            public bool? Explain { get; set; }
            public bool? Translate { get; set; }
            public bool? Running { get; set; }
            public bool ElevationRequired { get; set; }
            public bool RetriedElevated { get; set; }
        }

        /// <summary>
        /// Every failure built here also triggers the helper error notification.
        /// </summary>
        private static CommandResult HelperFailure(string error)
        {
            ReplyNotificationService.NotifyHelperError();
            return new CommandResult { Success = false, Error = error };
        }

        /// <summary>
        /// Matches a fixed phrase inside the helper's error text; such failures are returned
        /// without the helper error notification.
        /// </summary>
        private static bool IsExpectedUacCancellation(string error)
        {
            return !string.IsNullOrEmpty(error)
                && error.IndexOf("用户拒绝了系统授权", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Starts a timer that publishes lifetime state immediately and then every 5 s. The null
        /// check makes repeated calls no-ops, and no timer starts once the app is closing.
        /// </summary>
        public static void StartAppLifetimeHeartbeat()
        {
            if (!IsSupported || _appClosing || _lifetimeTimer != null)
                return;
            _lifetimeTimer = new System.Threading.Timer(async _ =>
            {
                // If the previous tick's publish hasn't finished, this tick is dropped.
                if (Interlocked.Exchange(ref _publishingLifetime, 1) != 0) return;
                try { await SetAppLifetimeAsync(false); }
                finally { Volatile.Write(ref _publishingLifetime, 0); }
            }, null, 0, 5000);
        }

        /// <summary>
        /// Updates residency and, when non-zero, the main window handle, then publishes at once
        /// instead of waiting for the next timer tick.
        /// </summary>
        public static async Task SetAppResidentAsync(bool resident, long windowHandle = 0)
        {
            if (_appClosing)
                return;
            _appResident = resident;
            if (windowHandle != 0)
                Interlocked.Exchange(ref _mainWindowHandle, windowHandle);
            await SetAppLifetimeAsync(false).ConfigureAwait(false);
        }

        public static async Task SetAppLifetimeAsync(bool closed)
        {
            if (!IsSupported)
                return;
            // Closing is recorded and the timer stopped before the lock is taken, so no new
            // periodic publish starts while the final one waits.
            if (closed)
            {
                _appClosing = true;
                _appResident = false;
                _lifetimeTimer?.Dispose();
                _lifetimeTimer = null;
            }
            else if (_appClosing)
            {
                return;
            }
            await _lifetimeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // A non-closing publish that was already waiting on the lock stops here, so it
                // cannot write over a closed state published before it.
                if (!closed && _appClosing)
                    return;
                var appFolder = await GetBridgeFolderAsync(true).ConfigureAwait(false);
                uint appProcessId = Windows.System.Diagnostics.ProcessDiagnosticInfo.GetForCurrentProcess().ProcessId;
                // A shutdown request is honoured only when its pid matches this process and its
                // time is no earlier than the static start time. The app then marks itself closed,
                // stops keep-alive, exits through the UI dispatcher, and this same publish reports
                // closed.
                var shutdownFile = await appFolder.TryGetItemAsync("shutdown.req.json").AsTask().ConfigureAwait(false) as StorageFile;
                if (!closed && shutdownFile != null)
                {
                    try
                    {
                        var shutdown = ParseBridgeJson(await FileIO.ReadTextAsync(shutdownFile).AsTask().ConfigureAwait(false));
                        var requestedPid = shutdown.Value<long?>("pid");
                        if (requestedPid == appProcessId && DateTimeOffset.TryParse(shutdown.Value<string>("time"), out var shutdownTime) && shutdownTime >= _lifetimeStartedUtc)
                        {
                            closed = true;
                            _appClosing = true;
                            _appResident = false;
                            _lifetimeTimer?.Dispose();
                            _lifetimeTimer = null;
                            KeepAliveService.Stop();
                            _ = Windows.ApplicationModel.Core.CoreApplication.MainView.Dispatcher.RunAsync(
                                Windows.UI.Core.CoreDispatcherPriority.Normal, () => { Windows.UI.Xaml.Application.Current.Exit(); });
                        }
                    }
                    catch { }
                }
                // "resident" is forced to false when closed, and the user's helper-error
                // notification setting travels with each publish.
                var request = new JObject
                {
                    ["pid"] = appProcessId,
                    ["closed"] = closed,
                    ["resident"] = !closed && _appResident,
                    ["helperErrorNotifications"] = ServerConfig.GetHelperErrorNotificationEnabled(),
                    ["window"] = Interlocked.Read(ref _mainWindowHandle),
                    ["time"] = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                };
                // A unique temporary name followed by a replacing rename means app-lifetime.json
                // holds either the previous or the new complete content.
                var file = await appFolder.CreateFileAsync("app-lifetime-" + Guid.NewGuid().ToString("N") + ".tmp",
                    CreationCollisionOption.ReplaceExisting).AsTask().ConfigureAwait(false);
                await FileIO.WriteTextAsync(file, request.ToString(Formatting.None)).AsTask().ConfigureAwait(false);
                await file.RenameAsync("app-lifetime.json", NameCollisionOption.ReplaceExisting).AsTask().ConfigureAwait(false);
            }
            catch { }
            finally
            {
                _lifetimeLock.Release();
            }
        }

        /// <summary>
        /// 提交命令并等待结果。
        /// </summary>
        private async Task<CommandResult> ExecuteRequestAsync(JObject request, CancellationToken cancellationToken, bool waitForResponse = true)
        {
            // May return without a helper (throttled, unsupported or failed launch); the checks
            // below decide whether to go on.
            await EnsureBridgeStartedAsync(cancellationToken).ConfigureAwait(false);

            // 等待 helper 完成启动
            if (!await IsHelperRunningAsync().ConfigureAwait(false))
            {
                // Gives a helper launched by another caller up to 30 more probes of 100 ms to
                // produce a fresh heartbeat.
                for (int i = 0; i < HelperStartupWaitMs / HelperProbeIntervalMs && !cancellationToken.IsCancellationRequested; i++)
                {
                    await Task.Delay(HelperProbeIntervalMs, cancellationToken).ConfigureAwait(false);
                    if (await IsHelperRunningAsync().ConfigureAwait(false)) break;
                }
            }

            // 最终检查 helper 是否在运行
            if (!await IsHelperRunningAsync().ConfigureAwait(false))
            {
                // Failing here also raises the helper error notification through HelperFailure.
                return HelperFailure("辅助进程未能启动，请重新打开 LORDAVIO LORLEVEL 后重试。");
            }

            var bridgeFolder = await GetBridgeFolderAsync(true).ConfigureAwait(false);
            if (bridgeFolder == null)
            {
                return HelperFailure("无法访问命令执行通道。");
            }

            string id = request.Value<string>("id");
            string reqName = id + ".req.json";
            string tmpName = id + ".req.tmp";
            string respName = id + ".resp.json";
            // Action requests carry no timeoutMs, which reads as 0 and so takes the 30 s default:
            // deadline = 30 000 + 3 000 + 15 000 ms = 48 s from now.
            int timeoutMs = request.Value<int>("timeoutMs");
            int effectiveTimeout = Math.Max(1_000, Math.Min(timeoutMs > 0 ? timeoutMs : 30_000, 600_000));
            var deadline = DateTimeOffset.UtcNow.AddMilliseconds(effectiveTimeout + LaunchGraceMs + ExtraWaitMs);

            try
            {
                // Written as .req.tmp and then renamed to .req.json, so the request appears under
                // its final name only with its full content.
                var tmpFile = await bridgeFolder.CreateFileAsync(tmpName, CreationCollisionOption.ReplaceExisting).AsTask().ConfigureAwait(false);
                await FileIO.WriteTextAsync(tmpFile, request.ToString(Formatting.None)).AsTask().ConfigureAwait(false);
                await tmpFile.RenameAsync(reqName, NameCollisionOption.ReplaceExisting).AsTask().ConfigureAwait(false);

                // Notify calls return success as soon as the request is in place; the request and
                // any reply are deleted 5 s later in the background.
                if (!waitForResponse)
                {
                    _ = CleanupNotifyFilesAsync(bridgeFolder, reqName, tmpName, respName);
                    return new CommandResult { Success = true };
                }

                while (DateTimeOffset.UtcNow < deadline)
                {
                    // Cancellation lands in the OperationCanceledException handler below, which
                    // tells the helper and cleans up before rethrowing.
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        // A missing response raises FileNotFoundException, and a file still in use
                        // may raise IOException. Both just wait 200 ms and poll again.
                        var respFile = await bridgeFolder.GetFileAsync(respName).AsTask().ConfigureAwait(false);
                        string json = await FileIO.ReadTextAsync(respFile).AsTask().ConfigureAwait(false);
                        // The response is deleted once read, so replies don't accumulate in the
                        // folder.
                        await respFile.DeleteAsync(StorageDeleteOption.PermanentDelete).AsTask().ConfigureAwait(false);

                        var parsed = ParseResponse(json);
                        // Failures other than the expected elevation-prompt phrase raise the
                        // helper error notification; the parsed result is returned either way.
                        if (!parsed.Success && !parsed.ElevationRequired && !IsExpectedUacCancellation(parsed.Error))
                            ReplyNotificationService.NotifyHelperError();
                        return parsed;
                    }
                    catch (FileNotFoundException)
                    {
                        await Task.Delay(PollIntervalMs, cancellationToken).ConfigureAwait(false);
                    }
                    catch (IOException)
                    {
                        await Task.Delay(PollIntervalMs, cancellationToken).ConfigureAwait(false);
                    }
                }

                // On deadline, the helper is told to cancel and the leftover request, temp and
                // response files are removed, here and in the admin subfolder. A timeout failure
                // naming the clamped seconds is returned, e.g. 30 for 30 000 ms.
                await SendCancelAsync(bridgeFolder, id).ConfigureAwait(false);
                await DeleteSilentlyAsync(bridgeFolder, reqName).ConfigureAwait(false);
                await DeleteSilentlyAsync(bridgeFolder, tmpName).ConfigureAwait(false);
                await DeleteSilentlyAsync(bridgeFolder, respName).ConfigureAwait(false);
                await DeleteSilentlyFromAdminAsync(bridgeFolder, id).ConfigureAwait(false);
                return HelperFailure($"操作超时（{effectiveTimeout / 1000} 秒）。");
            }
            catch (OperationCanceledException)
            {
                // Same cleanup as the timeout path, then the cancellation propagates to the
                // caller.
                await SendCancelAsync(bridgeFolder, id).ConfigureAwait(false);
                await DeleteSilentlyAsync(bridgeFolder, reqName).ConfigureAwait(false);
                await DeleteSilentlyAsync(bridgeFolder, tmpName).ConfigureAwait(false);
                await DeleteSilentlyAsync(bridgeFolder, respName).ConfigureAwait(false);
                await DeleteSilentlyFromAdminAsync(bridgeFolder, id).ConfigureAwait(false);
                throw;
            }
            catch (Exception ex)
            {
                // Any other storage failure becomes a failed result carrying the exception
                // message.
                return HelperFailure("操作失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes id.cancel.json holding the id, deletes it after the wait, and swallows every
        /// error so the caller's cleanup continues.
        /// </summary>
        private static async Task SendCancelAsync(StorageFolder bridgeFolder, string id)
        {
            try
            {
                string cancelName = id + ".cancel.json";
                var cancelFile = await bridgeFolder.CreateFileAsync(cancelName, CreationCollisionOption.ReplaceExisting).AsTask().ConfigureAwait(false);

                var cancelJson = new JObject { ["id"] = id };
                await FileIO.WriteTextAsync(cancelFile, cancelJson.ToString(Formatting.None)).AsTask().ConfigureAwait(false);

                // 给 helper 留出读取取消信号的时间后再删除文件
                await Task.Delay(500).ConfigureAwait(false);

                await cancelFile.DeleteAsync(StorageDeleteOption.PermanentDelete).AsTask().ConfigureAwait(false);
            }
            catch
            {
                // 取消信号发送失败不阻断清理
            }
        }

        /// <summary>
        /// Deletes the request, temp and response files 5 s after a notify request, leaving the
        /// helper time to pick the request up; errors are ignored.
        /// </summary>
        private static async Task CleanupNotifyFilesAsync(StorageFolder bridgeFolder, string requestName, string requestTmpName, string responseName)
        {
            try
            {
                await Task.Delay(5000).ConfigureAwait(false);
                await DeleteSilentlyAsync(bridgeFolder, requestName).ConfigureAwait(false);
                await DeleteSilentlyAsync(bridgeFolder, requestTmpName).ConfigureAwait(false);
                await DeleteSilentlyAsync(bridgeFolder, responseName).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A non-empty "error" produces a failure that keeps only that message; otherwise the
        /// result counts as success whatever exitCode says. Flags are copied only when the JSON
        /// value is a real boolean, so "true" as a string stays null, and elevationRequired is true
        /// only for a boolean true.
        /// </summary>
        private static CommandResult ParseResponse(string responseJson)
        {
            try
            {
                var obj = JObject.Parse(responseJson);
                string error = obj.Value<string>("error");
                if (!string.IsNullOrEmpty(error))
                {
                    return new CommandResult { Success = false, Error = error };
                }

                return new CommandResult
                {
                    Success = true,
                    ExitCode = obj.Value<int>("exitCode"),
                    Stdout = obj.Value<string>("stdout") ?? string.Empty,
                    Stderr = obj.Value<string>("stderr") ?? string.Empty,
                    Enabled = obj["enabled"]?.Type == JTokenType.Boolean ? obj.Value<bool>("enabled") : (bool?)null,
                    Explain = obj["explain"]?.Type == JTokenType.Boolean ? obj.Value<bool>("explain") : (bool?)null,
                    Translate = obj["translate"]?.Type == JTokenType.Boolean ? obj.Value<bool>("translate") : (bool?)null,
                    Running = obj["running"]?.Type == JTokenType.Boolean ? obj.Value<bool>("running") : (bool?)null,
                    ElevationRequired = obj["elevationRequired"]?.Type == JTokenType.Boolean && obj.Value<bool>("elevationRequired")
                };
            }
            catch (JsonException)
            {
                // Malformed JSON yields a failed result instead of an exception, and
                // ExecuteRequestAsync then raises the notification.
                return new CommandResult { Success = false, Error = "命令执行通道返回了无法解析的结果。" };
            }
        }

        /// <summary>
        /// Parses a bridge file with its dates left as text, so a "time" read back with
        /// Value&lt;string&gt; keeps its UTC offset.
        /// </summary>
        internal static JObject ParseBridgeJson(string json)
        {
            return JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        /// <summary>
        /// create=true opens the folder or makes it. create=false only opens it, and returns null
        /// when it is absent or any other error occurs.
        /// </summary>
        private static async Task<StorageFolder> GetBridgeFolderAsync(bool create)
        {
            try
            {
                if (create)
                {
                    return await ApplicationData.Current.LocalCacheFolder.CreateFolderAsync(
                        BridgeFolderName,
                        CreationCollisionOption.OpenIfExists).AsTask().ConfigureAwait(false);
                }
                return await ApplicationData.Current.LocalCacheFolder.GetFolderAsync(BridgeFolderName).AsTask().ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Static so it guards retirement across the whole process.
        /// </summary>
        private static bool _retiringStaleHelper;

        /// <summary>
        /// Deletes one file permanently if it exists; a missing file or any failure is ignored.
        /// </summary>
        private static async Task DeleteSilentlyAsync(StorageFolder folder, string fileName)
        {
            try
            {
                var file = await folder.GetFileAsync(fileName).AsTask().ConfigureAwait(false);
                await file.DeleteAsync(StorageDeleteOption.PermanentDelete).AsTask().ConfigureAwait(false);
            }
            catch { /* 忽略清理失败 */ }
        }

        /// <summary>
        /// Removes this id's request and cancel files from the bridge's admin subfolder when that
        /// subfolder exists.
        /// </summary>
        private static async Task DeleteSilentlyFromAdminAsync(StorageFolder bridgeFolder, string id)
        {
            try
            {
                var adminFolder = await bridgeFolder.GetFolderAsync("admin").AsTask().ConfigureAwait(false);
                if (adminFolder != null)
                {
                    await DeleteSilentlyAsync(adminFolder, id + ".req.json").ConfigureAwait(false);
                    await DeleteSilentlyAsync(adminFolder, id + ".cancel.json").ConfigureAwait(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null on success, or an error message otherwise. A cancelled write yields a fixed
        /// cancellation message, and other exceptions yield their own message.
        /// </summary>
        public static async Task<string> WriteTextElevatedAsync(string absolutePath, string content, CancellationToken cancellationToken)
        {
            try
            {
                // The content is staged as UTF-8 bytes in a bridge temp file and copied from there,
                // so quotes, newlines and any bytes survive and the command line stays short.
                var stageFolder = await GetBridgeFolderAsync(true).ConfigureAwait(false);
                string stageName = "write-" + Guid.NewGuid().ToString("N") + ".tmp";
                var stageFile = await stageFolder.CreateFileAsync(stageName, CreationCollisionOption.ReplaceExisting).AsTask(cancellationToken).ConfigureAwait(false);
                try
                {
                    // Null content is written as an empty file.
                    await FileIO.WriteBytesAsync(stageFile, System.Text.Encoding.UTF8.GetBytes(content ?? string.Empty)).AsTask(cancellationToken).ConfigureAwait(false);
                    // The script creates the target's parent directory if it is missing and copies
                    // the staged bytes over the target. On failure it exits with 1 and the
                    // exception message, which RunElevatedPowerShellAsync turns into the returned
                    // text.
                    string script =
                        "try { " +
                            "$p = " + ToPowerShellStringExpression(absolutePath) + "; " +
                            "$d = [IO.Path]::GetDirectoryName($p); " +
                            "if ($d -and -not (Test-Path -LiteralPath $d)) { New-Item -ItemType Directory -Path $d -Force | Out-Null }; " +
                            "[IO.File]::WriteAllBytes($p, [IO.File]::ReadAllBytes(" + ToPowerShellStringExpression(stageFile.Path) + ")); " +
                            "Write-Output 'OK' " +
                        "} catch { Write-Error $_.Exception.Message; exit 1 }";
                    return await RunElevatedPowerShellAsync(script, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // The staged file is removed whether the elevated copy succeeded, failed or
                    // was cancelled.
                    await DeleteSilentlyAsync(stageFolder, stageName).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                return "写入已被取消。";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Same contract as WriteTextElevatedAsync: null on success, otherwise a message. The
        /// target is overwritten and its directory created when missing.
        /// </summary>
        public static async Task<string> CopyFileElevatedAsync(string sourcePath, string targetAbsolutePath, CancellationToken cancellationToken)
        {
            try
            {
                string script =
                    "try { " +
                        "$s = " + ToPowerShellStringExpression(sourcePath) + "; " +
                        "$t = " + ToPowerShellStringExpression(targetAbsolutePath) + "; " +
                        "$d = [IO.Path]::GetDirectoryName($t); " +
                        "if ($d -and -not (Test-Path -LiteralPath $d)) { New-Item -ItemType Directory -Path $d -Force | Out-Null }; " +
                        "[IO.File]::Copy($s, $t, $true); " +
                        "Write-Output 'OK' " +
                    "} catch { Write-Error $_.Exception.Message; exit 1 }";
                return await RunElevatedPowerShellAsync(script, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return "写入已被取消。";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Turns any string into a PowerShell expression that decodes it from base64 UTF-8 at run
        /// time, so quotes, spaces and non-ASCII characters in paths need no escaping.
        /// </summary>
        private static string ToPowerShellStringExpression(string value)
        {
            string encoded = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
            return "[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + encoded + "'))";
        }

        /// <summary>
        /// -EncodedCommand takes base64 of UTF-16LE text, which is why Encoding.Unicode is used.
        /// The script runs through RunCommandAsync with a 60 s timeout and elevation requested.
        /// </summary>
        private static async Task<string> RunElevatedPowerShellAsync(string script, CancellationToken cancellationToken)
        {
            string encodedCommand = System.Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
            string psCommand = "powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encodedCommand;
            var result = await CommandBridgeService.Instance.RunCommandAsync(psCommand, null, 60_000, cancellationToken, elevated: true).ConfigureAwait(false);
            // Success needs a helper reply without error and exit code 0. Otherwise the message
            // comes from Error, then from trimmed Stderr, then from a generic text carrying the
            // exit code.
            if (result.Success && result.ExitCode == 0)
            {
                return null;
            }
            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                return result.Error;
            }
            if (!string.IsNullOrWhiteSpace(result.Stderr))
            {
                return result.Stderr.Trim();
            }
            return "管理员权限写入失败（退出码 " + result.ExitCode + "）。";
        }
    }
}
