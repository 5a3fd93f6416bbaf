/*
 * Runs two endless background loops that let a helper process drive the app through files under
 * LocalCache/CommandBridge. One loop polls the PetClick subfolder for request files; each request
 * either syncs pet visibility into ServerConfig and the PetVisibilityChanged event, or queues a
 * click action on the UI dispatcher. That same loop deletes stale temp files and, every 25th pass,
 * old response files. The other loop watches for a shutdown request and exits the app. Start must
 * be called once to launch both loops; PushConfigAsync sends pet settings the other way through
 * CommandBridgeService.
 */
using System;
using System.Threading.Tasks;
using EVNOVIO.Models;
using EVNOVIO.Views;
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel.Core;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;

namespace EVNOVIO.Services
{
    /// <summary>
    /// 宠物桥接：
    /// - 轮询 LocalCache/CommandBridge/PetClick/ 目录下的点击请求文件
    /// - 处理后删除请求、清理过期临时文件、定期清理桥接目录中的孤儿响应
    /// - 同时监听桥接目录中的退出请求文件
    ///
    /// 设计原则：只扫描固定目录中的既知后缀文件；任何异常只记录
    /// 日志并继续下一轮，不影响主对话和模型请求。
    /// </summary>
    public sealed class PetBridgeService
    {
        private const string PetClickFolderName = "PetClick";
        private const int PollIntervalMs = 200;
        /// <summary>
        /// Caps how long one request file may hold up a pass; RunForeverAsync also uses it as the
        /// pause before restarting a loop that ended.
        /// </summary>
        private const int PerFileProcessingTimeoutMs = 3000;
        /// <summary>
        /// A pass that runs longer than this is no longer awaited and the next pass begins, but the
        /// slow pass is not cancelled.
        /// </summary>
        private const int PollIterationTimeoutMs = 15000;
        private static readonly TimeSpan ClickFreshWindow = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan StaleTempAge = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Response files in the bridge folder older than this count as orphans and are deleted
        /// during maintenance.
        /// </summary>
        private static readonly TimeSpan OrphanResponseAge = TimeSpan.FromSeconds(10);
        private const int ShutdownPollIntervalMs = 500;
        /// <summary>
        /// Lazy creates the single instance on first use of Instance, and its default mode makes
        /// that creation thread-safe.
        /// </summary>
        private static readonly Lazy<PetBridgeService> _instance = new(() => new PetBridgeService());
        private bool _started;
        /// <summary>
        /// Shutdown requests stamped before this moment are treated as left over from an earlier
        /// run and ignored.
        /// </summary>
        private DateTimeOffset _shutdownWatchStartedUtc;
        /// <summary>
        /// Counts polling passes so that the orphan cleanup runs only on every 25th pass.
        /// </summary>
        private int _maintenanceCounter;

        public static PetBridgeService Instance => _instance.Value;

        /// <summary>
        /// Raised directly from request handling with the new visibility, not through the
        /// dispatcher that click actions use.
        /// </summary>
        public static event EventHandler<bool> PetVisibilityChanged;

        private PetBridgeService() { }

        /// <summary>与命令桥接服务的支持条件一致。</summary>
        public static bool IsSupported => CommandBridgeService.IsSupported;

        /// <summary>
        /// The _started flag makes repeated calls do nothing. Both loops are fire-and-forget, so
        /// Start returns at once.
        /// </summary>
        public void Start()
        {
            if (_started || !IsSupported) return;
            _shutdownWatchStartedUtc = DateTimeOffset.UtcNow;
            _started = true;
            _ = RunForeverAsync(PollLoopAsync);
            _ = RunForeverAsync(ShutdownWatchLoopAsync);
        }

        /// <summary>
        /// Restarts a loop after it returns or throws, pausing 3 s between runs. This is why the
        /// shutdown watcher runs again after it handles a quit request.
        /// </summary>
        private static async Task RunForeverAsync(Func<Task> loop)
        {
            while (true)
            {
                try { await loop(); }
                catch { }
                try { await Task.Delay(PerFileProcessingTimeoutMs); }
                catch { }
            }
        }

        private async Task ShutdownWatchLoopAsync()
        {
            while (true)
            {
                try
                {
                    var folder = await GetBridgeFolderAsync();
                    // A missing bridge folder or missing file both give null, so the loop simply
                    // sleeps and tries again.
                    var file = folder == null ? null : await TryGetFileAsync(folder, "shutdown.req.json");
                    if (file != null)
                    {
                        bool shouldQuit = false;
                        try
                        {
                            var raw = await FileIO.ReadTextAsync(file);
                            var token = CommandBridgeService.ParseBridgeJson(raw)?.Value<string>("time");
                            // Example: if the watcher started at 10:00:00Z, a request with time
                            // 09:59:50Z is ignored and a request with 10:00:05Z quits. A missing
                            // or unparseable time never quits.
                            if (DateTimeOffset.TryParse(token, out var requestedAt))
                                shouldQuit = requestedAt >= _shutdownWatchStartedUtc;
                        }
                        catch { }
                        // The request is deleted whether or not it triggers an exit, so it cannot
                        // fire again on the next poll.
                        try { await file.DeleteAsync(StorageDeleteOption.PermanentDelete); } catch { }

                        if (shouldQuit)
                        {
                            _ = LogAsync("收到辅助进程退出请求，退出应用");
                            try
                            {
                                await CoreApplication.MainView.Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                                    () => { try { Windows.UI.Xaml.Application.Current.Exit(); } catch { } });
                            }
                            catch { }
                            // Ends this run of the loop after asking the UI thread to exit.
                            return;
                        }
                        // Skips the 500 ms delay so that another request already waiting is seen
                        // at once.
                        continue;
                    }
                }
                catch { }
                try { await Task.Delay(ShutdownPollIntervalMs); } catch { }
            }
        }

        /// <summary>把当前宠物配置主动推一份给辅助进程（设置变更时调用，不必等下次启动）。</summary>
        public async Task PushConfigAsync()
        {
            if (!IsSupported) return;
            // Reads each pet setting fresh from ServerConfig at call time and forwards all six in
            // one notification.
            await CommandBridgeService.Instance.NotifyPetConfigAsync(
                ServerConfig.GetPetEnabled(),
                ServerConfig.GetPetSize(),
                ServerConfig.GetPetAlwaysOnTop(),
                ServerConfig.GetPetClickAction(),
                ServerConfig.GetPetBubbleCorner(),
                ServerConfig.GetPetAnimEnabled());
        }

        private async Task PollLoopAsync()
        {
            while (true)
            {
                try
                {
                    // The pass is raced against a 15 s timer instead of awaited. Any exception it
                    // throws stays inside the task and does not reach the catch below.
                    var loopTask = PollOnceAsync();
                    await Task.WhenAny(loopTask, Task.Delay(PollIterationTimeoutMs));
                }
                catch { }

                try { await Task.Delay(PollIntervalMs); }
                catch { }
            }
        }

        private async Task PollOnceAsync()
        {
            var folder = await GetBridgeFolderAsync();
            if (folder == null) return;

            // GetFolderAsync throws if PetClick does not exist, so a missing subfolder ends this
            // pass without processing anything.
            var petFolder = await folder.GetFolderAsync(PetClickFolderName);
            if (petFolder == null) return;

            var files = await petFolder.GetFilesAsync();
            foreach (var f in files)
            {
                try
                {
                    // A .tmp file is deleted only after it has gone unmodified for a minute, so a
                    // file the helper is still writing is left alone.
                    if (f.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    {
                        await DeleteIfStaleAsync(f, StaleTempAge);
                        continue;
                    }
                    if (!f.Name.EndsWith(".req.json", StringComparison.OrdinalIgnoreCase)) continue;
                    // Requests are handled one at a time, but each one is waited on for at most 3
                    // s before the loop moves to the next file.
                    var handle = ProcessRequestAsync(petFolder, f);
                    await Task.WhenAny(handle, Task.Delay(PerFileProcessingTimeoutMs));
                }
                catch { }
            }

            // At 200 ms between passes, the cleanup runs at most once every 5 s or so.
            if (++_maintenanceCounter % 25 == 0)
            {
                await CleanupOrphanResponsesAsync(folder);
            }
        }

        private static async Task DeleteIfStaleAsync(StorageFile file, TimeSpan maxAge)
        {
            try
            {
                var props = await file.GetBasicPropertiesAsync();
                if (DateTimeOffset.UtcNow - props.DateModified > maxAge)
                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch { }
        }

        /// <summary>
        /// Scans the top-level bridge folder, not PetClick. A failure on one file skips only that
        /// file.
        /// </summary>
        private static async Task CleanupOrphanResponsesAsync(StorageFolder bridgeFolder)
        {
            try
            {
                var files = await bridgeFolder.GetFilesAsync();
                foreach (var f in files)
                {
                    try
                    {
                        if (!f.Name.EndsWith(".resp.json", StringComparison.OrdinalIgnoreCase)) continue;
                        var props = await f.GetBasicPropertiesAsync();
                        if (DateTimeOffset.UtcNow - props.DateModified > OrphanResponseAge)
                            await f.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Every request file is deleted in finally once it has been read, even if it was stale,
        /// malformed or only a visibility sync. Only a read failure keeps the file, so the next
        /// pass can retry it.
        /// </summary>
        private async Task ProcessRequestAsync(StorageFolder folder, StorageFile requestFile)
        {
            var keepFile = false;
            try
            {
                var raw = await ReadWithRetryAsync(requestFile);
                if (raw == null)
                {
                    keepFile = true;
                    _ = LogAsync("宠物请求读取失败，保留文件下轮重试：" + requestFile.Name);
                    return;
                }

                // If parsing throws, or gives null so that the indexer below throws, the catch
                // logs the error and the file is still deleted.
                var json = CommandBridgeService.ParseBridgeJson(raw);

                // 可见性同步请求
                if (json["visible"]?.Type == Newtonsoft.Json.Linq.JTokenType.Boolean)
                {
                    // A boolean visible field marks the request as a visibility sync, and no click
                    // action runs for it.
                    var visible = json.Value<bool>("visible");
                    ServerConfig.SetPetEnabled(visible);
                    PetVisibilityChanged?.Invoke(this, visible);
                    _ = LogAsync("宠物可见性同步：visible=" + visible);
                    return;
                }

                // 时间窗口
                var action = json.Value<string>("action") ?? "main";
                var timeToken = json.Value<string>("time");
                // A missing or unparseable time counts as fresh, and so does a future time,
                // because the difference is negative. Example: a time 3 minutes old gives 3 > 2,
                // so the click is dropped.
                if (!string.IsNullOrWhiteSpace(timeToken)
                    && DateTimeOffset.TryParse(timeToken, out var when)
                    && DateTimeOffset.UtcNow - when > ClickFreshWindow)
                {
                    _ = LogAsync("宠物点击过期忽略：action=" + action);
                    return;
                }

                // 点击动作必须运行在 UI 主线程
                _ = LogAsync("宠物点击动作开始执行：action=" + action);
                // Not awaited: the file is deleted as soon as the action is queued, and the 3 s
                // cap covers only reading and queuing, not the action itself.
                _ = CoreApplication.MainView.Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                    async () =>
                    {
                        try
                        {
                            await ExecuteActionAsync(action);
                            _ = LogAsync("宠物点击动作执行完成：action=" + action);
                        }
                        catch (Exception ex)
                        {
                            _ = LogAsync("宠物点击动作执行异常：action=" + action + "，" + ex.Message);
                        }
                    });
            }
            catch (Exception ex)
            {
                _ = LogAsync("宠物请求解析异常：" + ex.Message);
            }
            finally
            {
                if (!keepFile)
                {
                    try { await requestFile.DeleteAsync(StorageDeleteOption.PermanentDelete); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Makes up to 5 attempts with 120 ms waits, about 600 ms in all, to cover a writer that
        /// still holds the file. Other exception types propagate to the caller.
        /// </summary>
        private static async Task<string> ReadWithRetryAsync(StorageFile file)
        {
            for (var attempt = 0; attempt < 5; attempt++)
            {
                try { return await FileIO.ReadTextAsync(file); }
                catch (System.IO.FileLoadException) { await Task.Delay(120); }
                catch (System.IO.IOException) { await Task.Delay(120); }
                catch (UnauthorizedAccessException) { await Task.Delay(120); }
            }
            return null;
        }

        /// <summary>
        /// Creates CommandBridge and pet.log when needed, so logging works even before the bridge
        /// folder exists. Lines use local time, and any failure is ignored.
        /// </summary>
        private static async Task LogAsync(string message)
        {
            try
            {
                var local = ApplicationData.Current.LocalCacheFolder;
                var folder = await local.CreateFolderAsync("CommandBridge", CreationCollisionOption.OpenIfExists);
                var file = await folder.CreateFileAsync("pet.log", CreationCollisionOption.OpenIfExists);
                await FileIO.AppendTextAsync(file,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + "\n");
            }
            catch { }
        }

        private static async Task ExecuteActionAsync(string action)
        {
            // Matching is case-insensitive, so "NEW_WINDOW" behaves the same as "new_window".
            switch ((action ?? string.Empty).ToLowerInvariant())
            {
                case "main":
                    await ActivateOrLaunchAsync();
                    break;
                case "new_window":
                    await OpenNewSmallWindowChatAsync();
                    break;
                // Any other action first brings the main window forward. An unknown action does
                // only that, because the inner switch has no default.
                default:
                    await BringMainWindowToFrontAsync();
                    // After the window is activated the page may still be loading, so the action
                    // waits for MainPage before calling into it.
                    var mainPage = await WaitForMainPageAsync(30);
                    if (mainPage == null)
                    {
                        _ = LogAsync($"宠物点击动作中止：30 秒内主界面未就绪（action={action}）");
                        return;
                    }

                    switch ((action ?? string.Empty).ToLowerInvariant())
                    {
                        case "new":
                            mainPage.OpenNewChat();
                            break;
                        case "temporary":
                            mainPage.OpenNewTemporaryChat();
                            break;
                        case "temporary_saved":
                            await mainPage.OpenNewSavedTemporaryChatAsync();
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Checks every 500 ms, about 60 times in 30 s. Window.Current reflects the calling
        /// thread's window, so this only works when run on the UI thread, as it is through the
        /// dispatcher.
        /// </summary>
        private static async Task<MainPage> WaitForMainPageAsync(int timeoutSeconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    if (Windows.UI.Xaml.Window.Current?.Content is Windows.UI.Xaml.Controls.Frame frame &&
                        frame.Content is MainPage mainPage)
                    {
                        return mainPage;
                    }
                }
                catch { }

                await Task.Delay(ShutdownPollIntervalMs);
            }
            return null;
        }

        private static async Task<bool> BringMainWindowToFrontAsync()
        {
            try
            {
                // Hidden window: protocol activation reopens it, then up to 10 checks 100 ms apart
                // (about 1 s) look for MainPage.
                if (!App.IsWindowVisible)
                {
                    await Windows.System.Launcher.LaunchUriAsync(new Uri("evnovio:open"));
                    for (int attempt = 0; attempt < 10; attempt++)
                    {
                        if (Windows.UI.Xaml.Window.Current?.Content is Windows.UI.Xaml.Controls.Frame frame &&
                            frame.Content is MainPage)
                        {
                            return true;
                        }
                        await Task.Delay(100);
                    }
                }

                // Returns true only when the frame already shows MainPage. Any exception gives
                // false.
                if (Windows.UI.Xaml.Window.Current?.Content is Windows.UI.Xaml.Controls.Frame readyFrame)
                {
                    Windows.UI.Xaml.Window.Current.Activate();
                    return readyFrame.Content is MainPage;
                }
                return false;
            }
            catch { return false; }
        }

        private static async Task ActivateOrLaunchAsync()
        {
            // 尽量复用现有主窗口；主窗口尚未存在时才通过协议重新拉起。
            if (Windows.UI.Xaml.Window.Current?.Content is Windows.UI.Xaml.Controls.Frame)
            {
                Windows.UI.Xaml.Window.Current.Activate();
                return;
            }
            try
            {
                // If the protocol launch fails, nothing is retried or logged.
                await Windows.System.Launcher.LaunchUriAsync(new Uri("evnovio:open"));
            }
            catch { }
        }

        /// <summary>
        /// Does not create CommandBridge. Until another component creates it, every poll returns
        /// null and both loops stay idle.
        /// </summary>
        private static async Task<StorageFolder> GetBridgeFolderAsync()
        {
            try
            {
                var local = Windows.Storage.ApplicationData.Current.LocalCacheFolder;
                return await local.GetFolderAsync("CommandBridge");
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null both when the file is absent and when it cannot be opened.
        /// </summary>
        private static async Task<StorageFile> TryGetFileAsync(StorageFolder folder, string fileName)
        {
            try { return await folder.GetFileAsync(fileName); }
            catch { return null; }
        }

        private static async Task OpenNewSmallWindowChatAsync()
        {
            try
            {
                // The separate chat window is opened only when a non-empty session id comes back.
                // Failures anywhere are silently ignored.
                var id = await ChatService.Instance.CreateSessionAsync("新对话", "auto", "chat");
                if (!string.IsNullOrEmpty(id))
                    await ChatWindowService.OpenAsync(new SessionInfo
                    {
                        Id = id,
                        Title = "新对话",
                        Model = "auto",
                        SessionKind = "chat"
                    });
            }
            catch { }
        }
    }
}
