/*
 * Runs a polling loop that serves selection requests written into the CommandBridge/Selection
 * folder of the local cache folder, and writes the replies back there. Each pass checks the helper
 * process heartbeat and publishes buffered streaming text as id.partial.json. It then starts one
 * handler for each id.req.json not already claimed, and deletes .req.tmp files left untouched for
 * over two minutes. Handlers run one at a time under a semaphore, ask the chat service to explain
 * or translate, then write id.resp.json and delete the request and partial files. Streaming
 * callbacks and the poll pass share two static dictionaries keyed by request id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EVNOVIO.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace EVNOVIO.Services
{
    // UWP 前台桥：通过 CommandBridge/Selection 文件夹与辅助进程通信，轮询处理划词请求并写回结果。
    // _started 标志阻止重复启动。
    public sealed class SelectionBridgeService
    {
        private const string SelectionFolderName = "Selection";
        private const int PollIntervalMs = 400;
        // 单轮轮询的最长时长；存储 API 偶发挂起时，Task.Delay 兜底保证轮询环不被卡死。
        private const int PollIterationTimeoutMs = 15000;
        /// <summary>
        /// Only the first supported call to Start launches the loops; the flag is never reset.
        /// </summary>
        private bool _started;

        // 辅助进程心跳丢失计数：每轮轮询检测一次，心跳为 true 时清零。
        private static int _helperMissCount;
        private const int HelperMissThreshold = 6; // 6 × PollIntervalMs ≈ 2.4s 连续心跳丢失
        public static SelectionBridgeService Instance => _instance.Value;
        public static event EventHandler TranslationSaved;

        /// <summary>
        /// Lazy creates the single instance on first access to Instance.
        /// </summary>
        private static readonly Lazy<SelectionBridgeService> _instance =
            new Lazy<SelectionBridgeService>(() => new SelectionBridgeService());
        /// <summary>
        /// One slot, so only one request is handled at a time; ProcessRequestAsync waits for it at
        /// most 30 seconds and releases it in its finally block.
        /// </summary>
        private readonly SemaphoreSlim _processLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Request file names already claimed by a handler, so a later pass does not start a second
        /// handler for the same file; names that differ only in case count as one.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _processingFiles =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        // 进度式写回：流式增量内容缓存与"有未落盘更新"集合（见 ProcessRequestAsync）。
        private static readonly ConcurrentDictionary<string, string> _partialContents =
            new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, byte> _partialDirty =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        private SelectionBridgeService()
        {
        }

        /// <summary>
        /// Also reports busy in the gap after a file is claimed but before its handler holds the
        /// lock.
        /// </summary>
        public bool IsProcessing => !_processingFiles.IsEmpty || _processLock.CurrentCount == 0;

        public static bool IsSupported => CommandBridgeService.IsSupported;

        public void Start()
        {
            if (_started || !IsSupported)
            {
                return;
            }

            // The flag is set before the loops start, and both tasks are discarded, so Start
            // returns at once.
            _started = true;
            _ = PollLoopAsync();
            _ = RestoreStoredStateAsync();
        }

        private async Task RestoreStoredStateAsync()
        {
            bool explainEnabled = ServerConfig.GetSelectionExplainEnabled();
            bool translateEnabled = ServerConfig.GetSelectionTranslateEnabled();
            // Nothing is pushed when both features are stored as off.
            if (!explainEnabled && !translateEnabled) return;
            try
            {
                CommandBridgeService.SelectionFeatureStateResult result =
                    await CommandBridgeService.Instance.SetSelectionStateAsync(explainEnabled, translateEnabled, CancellationToken.None);
                // On success the stored flags take the values the helper reports, which may differ
                // from what was asked for.
                if (result.Success)
                {
                    ServerConfig.SetSelectionExplainEnabled(result.Explain);
                    ServerConfig.SetSelectionTranslateEnabled(result.Translate);
                }
            }
            catch
            {
                // 辅助进程可能还没起来，留给下次调用回正状态。
            }
        }

        public async Task<CommandBridgeService.SelectionFeatureStateResult> SetStateAsync(bool explain, bool translate)
        {
            if (!IsSupported)
            {
                // Unsupported platforms get a failure result instead of an exception.
                return new CommandBridgeService.SelectionFeatureStateResult { Success = false, Error = "移动端不支持划词功能。" };
            }

            return await CommandBridgeService.Instance.SetSelectionStateAsync(explain, translate, CancellationToken.None);
        }

        public async Task<CommandBridgeService.SelectionFeatureStateResult> GetStateAsync()
        {
            if (!IsSupported)
            {
                return new CommandBridgeService.SelectionFeatureStateResult { Success = false, Error = "移动端不支持划词功能。" };
            }

            return await CommandBridgeService.Instance.GetSelectionStateAsync(CancellationToken.None);
        }

        private async Task PollLoopAsync()
        {
            while (true)
            {
                try
                {
                    Task pollTask = PollOnceAsync();
                    // WhenAny lets the loop move on after 15 seconds; a stuck pass keeps running
                    // in the background while later passes start.
                    await Task.WhenAny(pollTask, Task.Delay(PollIterationTimeoutMs));
                }
                catch
                {
                }

                try
                {
                    // The wait follows each pass, so passes start every 400 ms plus the pass
                    // duration.
                    await Task.Delay(PollIntervalMs);
                }
                catch
                {
                }
            }
        }

        // 每轮轮询探测辅助进程心跳，连续丢失超过阈值时重新拉起（两次拉起至少间隔 90 秒）。
        private static async Task EnsureHelperAliveAsync()
        {
            try
            {
                if (await CommandBridgeService.Instance.IsHelperRunningAsync())
                {
                    _helperMissCount = 0;
                    return;
                }

                // With a threshold of 6, the sixth false check in a row reaches the relaunch step;
                // inside the 90-second window the count stays at 6 or more and each pass checks
                // the time again.
                _helperMissCount++;
                if (_helperMissCount < HelperMissThreshold)
                {
                    return;
                }

                if (DateTimeOffset.UtcNow - _lastHelperRelaunchUtc < TimeSpan.FromSeconds(90))
                {
                    return;
                }

                _lastHelperRelaunchUtc = DateTimeOffset.UtcNow;
                // Resetting the count means the next relaunch needs another six misses in a row.
                _helperMissCount = 0;
                LogSelection("辅助进程心跳连续失效，尝试重新拉起");
                await CommandBridgeService.Instance.EnsureBridgeStartedAsync(CancellationToken.None);
            }
            catch
            {
            }
        }

        /// <summary>
        /// MinValue keeps the 90-second window from blocking the first relaunch.
        /// </summary>
        private static DateTimeOffset _lastHelperRelaunchUtc = DateTimeOffset.MinValue;

        private async Task PollOnceAsync()
        {
            StorageFolder root = await GetBridgeFolderAsync();
            if (root == null)
            {
                return;
            }

            // The heartbeat is checked only when the bridge folder exists.
            await EnsureHelperAliveAsync();
            StorageFolder folder = await root.GetFolderAsync(SelectionFolderName);
            if (folder == null)
            {
                return;
            }

            // Buffered text is flushed before the scan, so each id gets at most one partial write
            // per pass.
            await PublishPendingPartialsAsync(folder);
            foreach (StorageFile file in await folder.GetFilesAsync())
            {
                if (file.Name.EndsWith(".req.json", StringComparison.OrdinalIgnoreCase))
                {
                    // TryAdd fails while a handler still owns this name, so a slow request is not
                    // started again on the next pass.
                    if (_processingFiles.TryAdd(file.Name, 0))
                    {
                        _ = ProcessRequestAsync(folder, file);
                    }
                }
                else if (file.Name.EndsWith(".req.tmp", StringComparison.OrdinalIgnoreCase))
                {
                    // Temp request files are deleted only after two minutes without changes, so
                    // one still being written is kept.
                    _ = CleanupStaleTempAsync(file);
                }
            }
        }

        private static async Task PublishPendingPartialsAsync(StorageFolder folder)
        {
            foreach (string id in _partialDirty.Keys)
            {
                // The dirty mark is cleared before writing, so a callback during the write marks
                // the id again and the newer text goes out on the next pass.
                if (!_partialDirty.TryRemove(id, out _))
                {
                    continue;
                }

                // The content can be missing after ClearPartialAsync has run for this id.
                if (!_partialContents.TryGetValue(id, out string content) || string.IsNullOrEmpty(content))
                {
                    continue;
                }

                JObject partial = new JObject
                {
                    ["content"] = content
                };

                try
                {
                    // Writing to a temp name and then renaming means a reader sees only complete
                    // JSON; each write replaces the previous partial file.
                    StorageFile tempFile = await folder.CreateFileAsync(
                        id + ".partial.tmp",
                        CreationCollisionOption.ReplaceExisting);
                    await FileIO.WriteTextAsync(
                        tempFile,
                        partial.ToString(Formatting.None));
                    await tempFile.RenameAsync(id + ".partial.json", NameCollisionOption.ReplaceExisting);
                }
                catch
                {
                }
            }
        }

        private static async Task ClearPartialAsync(StorageFolder folder, string id)
        {
            // Cache entries are removed first, so later passes have nothing to publish for this
            // id; the file lookup throws when no partial file exists, and that exception is
            // swallowed.
            _partialContents.TryRemove(id, out _);
            _partialDirty.TryRemove(id, out _);

            try
            {
                StorageFile partial = await folder.GetFileAsync(id + ".partial.json");
                await partial.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch
            {
            }
        }

        private static async Task CleanupStaleTempAsync(StorageFile file)
        {
            try
            {
                BasicProperties properties = await file.GetBasicPropertiesAsync();
                // For example, a file last modified three minutes ago is deleted, while one
                // modified a minute ago is kept and checked again on a later pass.
                if (DateTimeOffset.UtcNow - properties.DateModified > TimeSpan.FromMinutes(2))
                {
                    await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
            }
            catch
            {
            }
        }

        private async Task ProcessRequestAsync(StorageFolder folder, StorageFile requestFile)
        {
            // For example, "abc.req.json" gives the id "abc"; a file named just ".req.json" gives
            // an empty id and is deleted without a reply.
            string id = requestFile.Name.Substring(0, requestFile.Name.Length - ".req.json".Length);
            if (id.Length == 0)
            {
                try
                {
                    await requestFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                }
                catch
                {
                }

                return;
            }

            // On timeout the claim is released and the file is left in place, so the next pass
            // queues it again.
            if (!await _processLock.WaitAsync(TimeSpan.FromSeconds(30)))
            {
                _processingFiles.TryRemove(requestFile.Name, out _);
                LogSelection($"划词请求排队超时（30 秒），已放弃本轮，下轮重试：{requestFile.Name}");
                return;
            }

            // Deletion is the default; only a read that fails with IOException keeps the file for
            // a retry.
            bool shouldDeleteRequestFile = true;

            try
            {
                string requestText;
                try
                {
                    requestText = await FileIO.ReadTextAsync(requestFile);
                }
                catch (FileNotFoundException)
                {
                    // The file is already gone; the finally block still releases the claim and the
                    // lock.
                    return;
                }
                catch (IOException)
                {
                    shouldDeleteRequestFile = false;
                    LogSelection($"划词请求文件尚在写入，保留重试：{requestFile.Name}");
                    return;
                }

                // Invalid JSON goes to the outer catch, which writes a failure reply and then
                // deletes the request.
                JObject request = JObject.Parse(requestText);
                // Missing fields fall back to defaults: explain, empty text, auto input and
                // English output.
                string action = request.Value<string>("action") ?? "explain";
                string text = request.Value<string>("text") ?? string.Empty;
                string inputLang = request.Value<string>("inputLang") ?? "auto";
                string outputLang = request.Value<string>("outputLang") ?? "en";

                // 解释请求的流式增量内容先写入缓存，由 PublishPendingPartialsAsync 在轮询时落盘。
                bool isTranslate = string.Equals(action, "translate", StringComparison.OrdinalIgnoreCase);
                // Translations get no callback, so only explain requests produce partial files.
                Action<string> partialCallback = isTranslate
                    ? null
                    : new Action<string>(partial =>
                    {
                        _partialContents[id] = partial;
                        _partialDirty[id] = 0;
                    });
                SelectionExplanationResult result = isTranslate
                    ? await ChatService.Instance.TranslateTextAsync(text, inputLang, outputLang)
                    : await ChatService.Instance.GetSelectionExplanationAsync(text, null, null, partialCallback);
                // The event fires only for successful translations.
                if (result.Success && string.Equals(action, "translate", StringComparison.OrdinalIgnoreCase))
                {
                    TranslationSaved?.Invoke(this, EventArgs.Empty);
                }
                LogSelection(
                    $"划词请求 id={id} action={action} 文本 {text.Length} 字 结果={(result.Success ? "成功" : $"失败：{result.Message ?? "未知错误"}")}");
                // Both replies use the same fields; on success the error is empty, and on failure
                // it holds the message or a fallback.
                JObject response = new JObject
                {
                    ["id"] = id,
                    ["success"] = result.Success,
                    ["content"] = result.Content ?? string.Empty,
                    ["error"] = result.Success ? string.Empty : (result.Message ?? "无法获取结果。")
                };

                await WriteResponseAsync(folder, id, response);
            }
            catch (Exception ex)
            {
                LogSelection($"划词请求处理异常 id={id}：{ex.Message}");
                try
                {
                    // This write has its own try so a second storage failure cannot escape the
                    // catch block.
                    await WriteResponseAsync(folder, id, new JObject
                    {
                        ["id"] = id,
                        ["success"] = false,
                        ["content"] = string.Empty,
                        ["error"] = $"处理划词请求失败：{ex.Message}"
                    });
                }
                catch
                {
                }
            }
            finally
            {
                // Cleanup ends by releasing the lock, so the next handler starts only after the
                // partial and request files of this one are handled.
                _processingFiles.TryRemove(requestFile.Name, out _);
                await ClearPartialAsync(folder, id);
                if (shouldDeleteRequestFile)
                {
                    try
                    {
                        await requestFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    }
                    catch
                    {
                    }
                }

                _processLock.Release();
            }
        }

        /// <summary>
        /// Temp file and rename so the reader never opens a half-written reply; an older reply with
        /// the same id is overwritten.
        /// </summary>
        private static async Task WriteResponseAsync(StorageFolder folder, string id, JObject response)
        {
            StorageFile tempFile = await folder.CreateFileAsync(id + ".resp.tmp", CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(tempFile, response.ToString(Formatting.None));
            await tempFile.RenameAsync(id + ".resp.json", NameCollisionOption.ReplaceExisting);
        }

        /// <summary>
        /// Unlike GetBridgeFolderAsync, this creates the folders when they are missing; each line
        /// is stamped with local time, and logging errors are ignored.
        /// </summary>
        private static async void LogSelection(string message)
        {
            try
            {
                StorageFolder root = await ApplicationData.Current.LocalCacheFolder.CreateFolderAsync(
                    "CommandBridge", CreationCollisionOption.OpenIfExists);
                StorageFolder selectionFolder = await root.CreateFolderAsync(
                    SelectionFolderName, CreationCollisionOption.OpenIfExists);
                StorageFile logFile = await selectionFolder.CreateFileAsync(
                    "selection_uwp.log", CreationCollisionOption.OpenIfExists);
                await FileIO.AppendTextAsync(logFile,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null when the folder cannot be opened, which makes PollOnceAsync skip the whole
        /// pass, heartbeat check included.
        /// </summary>
        private static async Task<StorageFolder> GetBridgeFolderAsync()
        {
            try
            {
                return await ApplicationData.Current.LocalCacheFolder.GetFolderAsync("CommandBridge");
            }
            catch
            {
                return null;
            }
        }
    }
}
