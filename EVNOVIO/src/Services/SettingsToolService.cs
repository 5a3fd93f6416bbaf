/*
 * Executes list, get, set, resolve and undo requests for app settings and returns each result as a
 * serialized JSON string. A catalog of setting entries is fetched from the server, held in a
 * process-wide dictionary and mirrored into LocalSettings; EnsureRegistryLoadedAsync runs before
 * dispatch so lookups see it. ExecuteAsync routes by action. Get and set handle the built-in names
 * first (the notification group and its sub-items, auto_start, clear_cache and custom_api), and
 * only then fall back to catalog entries dispatched by their type. Successful set results carry an
 * old_value that UndoAsync accepts to restore the earlier state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EVNOVIO.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel;
using Windows.Storage;

namespace EVNOVIO.Services
{
    /// <summary>
    /// evnovio_setting 工具的执行后端。
    ///
    /// 目录（registry）从服务器接口 /api/evnovio/settings-registry 拉取并缓存
    /// （本地 LocalSettings 一份，进程内一份）。每条带 type / desc / desktop / mobile，
    /// 用于返回设置项的类型、描述和可用性。
    ///
    /// 执行按 type 分发：
    ///   - 通知组 notifications 及四个 name_notification 子项 : bool
    ///   - clear_cache : action
    ///   - custom_api : list
    ///   - auto_start : bool（Bridge）
    ///   - 其余 bool / string / number 写入 LocalSettings；其他类型 → SETTING_NOT_IMPLEMENTED。
    ///
    /// 鉴权由调用方处理，本类只管执行。
    /// </summary>
    internal static class SettingsToolService
    {
        /// <summary>
        /// Catalog age after which EnsureRegistryLoadedAsync starts a background refresh. It is
        /// compared against _lastFetchUtc, so a catalog fetched 7 hours ago is still served as-is
        /// while a refresh runs.
        /// </summary>
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);
        /// <summary>
        /// Created on first access and reused for every catalog fetch. The 15-second timeout limits
        /// how long RefreshRegistryAsync waits on the server; the resulting cancellation is
        /// swallowed by its catch.
        /// </summary>
        private static readonly Lazy<HttpClient> _httpClient = new Lazy<HttpClient>(() => new HttpClient { Timeout = TimeSpan.FromSeconds(15) });

        // ==================== 目录缓存（LocalSettings + 进程内） ====================

        private const string RegistryCacheKey = "LORLEVEL_SettingTool_Registry";
        /// <summary>
        /// The stored version and last-fetch time sit under their own keys next to the serialized
        /// catalog. LoadRegistryFromCache reads all three, but only the catalog text is required.
        /// </summary>
        private const string RegistryVersionKey = "LORLEVEL_SettingTool_RegistryVersion";
        private const string RegistryLastFetchKey = "LORLEVEL_SettingTool_RegistryLastFetch";
        // 通用设置项当前值存于 LocalSettings，键名为 "LORLEVEL_SettingTool_Val_" + 设置 name。
        private const string SettingValuePrefix = "LORLEVEL_SettingTool_Val_";

        /// <summary>
        /// Catalog keyed by setting name with case-insensitive lookup, so "Auto_Start" and
        /// "auto_start" find the same entry. Refresh and cache load replace the whole reference
        /// instead of editing it in place, so code enumerating the previous dictionary keeps
        /// working on that instance.
        /// </summary>
        private static Dictionary<string, JObject> _registry = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Version reported by the server, or 0 when the response omits it; written back into the
        /// LocalSettings cache.
        /// </summary>
        private static long _registryVersion;
        /// <summary>
        /// Time of the last successful fetch. Its default is far in the past, so a catalog loaded
        /// from cache without a stored fetch time counts as stale and triggers a background refresh
        /// on the next call.
        /// </summary>
        private static DateTimeOffset _lastFetchUtc;
        /// <summary>
        /// Single-permit lock that serializes the swap of the catalog fields and the cache write,
        /// so two overlapping refreshes cannot interleave their version, timestamp and persisted
        /// copy.
        /// </summary>
        private static readonly SemaphoreSlim RegistryLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The four notification switches are handled directly through ServerConfig rather than
        /// through the catalog; the group setting reads and writes all of them together.
        /// </summary>
        private static readonly string[] NotificationSubItems = new[]
        {
            "reply_notification",
            "image_notification",
            "tool_permission_notification",
            "tool_file_notification"
        };

        /// <summary>
        /// Platform checks below branch on IsMobileDevice: any device that is not mobile is judged
        /// by an entry's desktop flag.
        /// </summary>
        private static bool IsMobileDevice => DeviceCompatibilityService.IsWindowsMobile;
        private static bool IsDesktopDevice => DeviceCompatibilityService.UseDesktopWinUi;

        /// <summary>
        /// 首波执行前确保 registry 已加载。已加载且过期（6h）时在后台刷新；
        /// 未加载时先读 LocalSettings 的本地缓存，仍为空才等待刷新一次。
        /// </summary>
        public static async Task EnsureRegistryLoadedAsync()
        {
            // Fast path: a loaded catalog is used immediately, even when stale, and the refresh is
            // not awaited, so callers never wait on the network here.
            if (_registry.Count > 0)
            {
                if (DateTimeOffset.UtcNow - _lastFetchUtc > RefreshInterval)
                {
                    // The task is discarded, so a slow or failed refresh never surfaces to this
                    // caller; RefreshRegistryAsync swallows its own exceptions.
                    _ = Task.Run(() => RefreshRegistryAsync());
                }
                return;
            }

            // Cold start: the LocalSettings copy is tried first, and the server is awaited only
            // when that yields nothing, so a start without a reachable server still gets the last
            // saved catalog.
            LoadRegistryFromCache();
            if (_registry.Count == 0)
            {
                // If this refresh also fails, _registry stays empty and callers continue with only
                // the built-in settings.
                await RefreshRegistryAsync();
            }
        }

        /// <summary>从服务器拉取 /api/evnovio/settings-registry，写入 LocalSettings 与进程内缓存。</summary>
        public static async Task RefreshRegistryAsync()
        {
            try
            {
                // With no configured server URL nothing is fetched and the current catalog is left
                // unchanged.
                var url = ServerConfig.GetServerUrl() ?? String.Empty;
                if (string.IsNullOrWhiteSpace(url))
                {
                    return;
                }
                // Trailing slashes are trimmed so a base URL ending in '/' does not produce a
                // double slash before the path.
                var endpoint = $"{url.TrimEnd('/')}/api/evnovio/settings-registry";

                using (var request = new HttpRequestMessage(HttpMethod.Get, endpoint))
                {
                    // The bearer header is attached only when a token exists; without one the
                    // request is still sent.
                    var token = ServerConfig.GetToken();
                    if (!string.IsNullOrEmpty(token))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    }
                    ClientIdentity.AddHeaders(request);

                    // ResponseHeadersRead lets the status be checked before the body is read; a
                    // non-success status leaves the catalog untouched.
                    using (var response = await _httpClient.Value.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return;
                        }

                        var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var json = JObject.Parse(raw);
                        // A missing version becomes 0. A version that cannot be converted to a
                        // number throws here, and the outer catch abandons the whole refresh.
                        var version = (json.Value<long?>("version")) ?? 0;
                        // Expected shape: {"version": n, "items": {name: {type, desc, desktop,
                        // mobile}, ...}}. Without an items object the refresh is dropped and the
                        // old catalog is kept.
                        var items = json["items"] as JObject;
                        if (items == null)
                        {
                            return;
                        }

                        // The lock is taken only after the network read, so it never spans a slow
                        // request. It guards the swap of the three fields and the persisted copy.
                        await RegistryLock.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            var fresh = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
                            foreach (var prop in items)
                            {
                                // Entries whose value is not a JSON object are skipped. Keys that
                                // differ only in case collapse to the last one because of the
                                // case-insensitive comparer.
                                if (prop.Value is JObject entry)
                                {
                                    fresh[prop.Key] = entry;
                                }
                            }
                            _registry = fresh;
                            _registryVersion = version;
                            _lastFetchUtc = DateTimeOffset.UtcNow;
                            // Persisting inside the lock keeps the stored copy consistent with the
                            // fields just assigned.
                            PersistRegistryCache();
                        }
                        finally
                        {
                            RegistryLock.Release();
                        }
                    }
                }
            }
            catch { }
        }

        private static void LoadRegistryFromCache()
        {
            try
            {
                var container = ApplicationData.Current.LocalSettings.Values;
                // A missing key reads as null, so an install that has never cached returns at the
                // blank check below without touching the fields.
                var raw = container[RegistryCacheKey] as string;
                var version = container[RegistryVersionKey];
                var lastFetch = container[RegistryLastFetchKey];
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return;
                }
                // The cached text uses the same envelope as the server response, so the same items
                // extraction applies. Malformed text throws and is swallowed, which leaves the
                // catalog as it was.
                var json = JObject.Parse(raw);
                var items = json["items"] as JObject;
                if (items == null)
                {
                    return;
                }

                var fresh = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
                foreach (var prop in items)
                {
                    if (prop.Value is JObject entry)
                    {
                        fresh[prop.Key] = entry;
                    }
                }
                _registry = fresh;
                // A boxed long is used as-is, null gives 0, and any other stored type goes through
                // Convert.ToInt64.
                _registryVersion = version is long l ? l : (version == null ? 0L : Convert.ToInt64(version));
                // The fetch time is restored only when it was stored as a DateTimeOffset.
                // Otherwise _lastFetchUtc keeps its prior value, which on a cold start is the
                // far-past default, so the next EnsureRegistryLoadedAsync call refreshes in the
                // background.
                if (lastFetch is DateTimeOffset lf)
                {
                    _lastFetchUtc = lf;
                }
            }
            catch { }
        }

        private static void PersistRegistryCache()
        {
            try
            {
                var container = ApplicationData.Current.LocalSettings.Values;
                // Rebuilds the envelope from the in-memory dictionary in the same version/items
                // shape that LoadRegistryFromCache parses back.
                var envelope = new JObject
                {
                    ["version"] = _registryVersion,
                    ["items"] = new JObject()
                };
                foreach (var kv in _registry)
                {
                    envelope["items"][kv.Key] = kv.Value;
                }
                // Compact formatting keeps the stored string small. The version and fetch time are
                // also stored as separate typed values alongside it.
                container[RegistryCacheKey] = envelope.ToString(Newtonsoft.Json.Formatting.None);
                container[RegistryVersionKey] = _registryVersion;
                container[RegistryLastFetchKey] = _lastFetchUtc;
            }
            catch { }
        }

        // ==================== 目录辅助 ====================

        /// <summary>按设置项的 desktop/mobile 布尔标志判断当前平台是否支持。</summary>
        private static bool IsItemSupportedOnCurrentPlatform(JObject item)
        {
            try
            {
                // A missing or null flag counts as unsupported, and only an explicit true enables
                // a platform. Example: {desktop:true} with no mobile key is shown on desktop and
                // hidden on mobile.
                var supportsDesktop = item.Value<bool?>("desktop") == true;
                var supportsMobile = item.Value<bool?>("mobile") == true;
                return IsMobileDevice ? supportsMobile : supportsDesktop;
            }
            catch
            {
                // Any exception yields true, and that includes a null item: the Value call on null
                // throws, so a missing catalog entry passed here is treated as supported.
                return true;
            }
        }

        private static JObject FindRegistryItem(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // Exact lookup comes first and ignores case through the dictionary's comparer.
            if (_registry.TryGetValue(name, out var exact))
            {
                return exact;
            }

            // 名称部分匹配
            return _registry.FirstOrDefault(p => p.Key.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).Value;
        }

        /// <summary>
        /// Entries without a type, and null items, count as bool, which decides how unknown names
        /// are treated in IsSensitiveAction and UndoAsync. GetAsync, SetAsync and UndoAsync compare
        /// the result case-sensitively against lowercase literals, so only lowercase types reach
        /// their typed branches.
        /// </summary>
        private static string GetItemType(JObject item) => item?.Value<string>("type") ?? "bool";
        private static string GetItemDesc(JObject item) => item?.Value<string>("desc") ?? String.Empty;

        /// <summary>
        /// Readable labels for the four sub-items, used in list rows and in set and undo messages.
        /// An unknown name is echoed back unchanged.
        /// </summary>
        private static string NotificationSubDesc(string name)
        {
            switch (name)
            {
                case "reply_notification": return "回复通知";
                case "image_notification": return "图片下载完成通知";
                case "tool_permission_notification": return "工具授权请求通知";
                case "tool_file_notification": return "文件生成/修改完成通知";
                default: return name;
            }
        }

        /// <summary>
        /// Three aliases, compared ignoring case, all address the group switch that covers the four
        /// notification sub-items.
        /// </summary>
        private static bool IsNotificationGroupName(string name)
        {
            return string.Equals(name, "notifications", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "通知", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "notification", StringComparison.OrdinalIgnoreCase);
        }

        // ==================== 通知值访问器 ====================

        private static bool GetNotificationSubValue(string name)
        {
            // The switch matches only the exact lowercase names; any other name reads as enabled.
            switch (name)
            {
                case "reply_notification": return ServerConfig.GetReplyWindowsNotificationEnabled();
                case "image_notification": return ServerConfig.GetImageDownloadNotificationEnabled();
                case "tool_permission_notification": return ServerConfig.GetToolPermissionNotificationEnabled();
                case "tool_file_notification": return ServerConfig.GetToolFileNotificationEnabled();
                default: return true;
            }
        }

        /// <summary>
        /// Names other than the four exact lowercase cases are ignored without error.
        /// </summary>
        private static void SetNotificationSubValue(string name, bool value)
        {
            switch (name)
            {
                case "reply_notification": ServerConfig.SetReplyWindowsNotificationEnabled(value); break;
                case "image_notification": ServerConfig.SetImageDownloadNotificationEnabled(value); break;
                case "tool_permission_notification": ServerConfig.SetToolPermissionNotificationEnabled(value); break;
                case "tool_file_notification": ServerConfig.SetToolFileNotificationEnabled(value); break;
            }
        }

        /// <summary>
        /// The group counts as on only when all four switches are on. A single disabled sub-item
        /// makes the group read as off, and that is the old_value SetAsync records for the group.
        /// </summary>
        private static bool AllNotificationsOn() =>
            GetReplyWindowsNotificationEnabled() && GetImageDownloadNotificationEnabled()
            && GetToolPermissionNotificationEnabled() && GetToolFileNotificationEnabled();

        private static bool GetReplyWindowsNotificationEnabled() => ServerConfig.GetReplyWindowsNotificationEnabled();

        private static bool GetImageDownloadNotificationEnabled() => ServerConfig.GetImageDownloadNotificationEnabled();

        private static bool GetToolPermissionNotificationEnabled() => ServerConfig.GetToolPermissionNotificationEnabled();

        private static bool GetToolFileNotificationEnabled() => ServerConfig.GetToolFileNotificationEnabled();

        // ==================== 通用项存储访问 ====================

        /// <summary>
        /// 读取通用设置项的当前值：
        /// LocalSettings，键 "LORLEVEL_SettingTool_Val_" + name。未设置返回空串。
        /// </summary>
        private static string ReadGenericValue(string name)
        {
            try
            {
                var container = ApplicationData.Current.LocalSettings.Values;
                var key = SettingValuePrefix + name;
                // Booleans come back as lowercase "true"/"false", the same text UndoAsync and
                // TryParseBool parse; bool.ToString would give "True".
                if (container[key] is bool b) { return b ? "true" : "false"; }
                if (container[key] is string s) { return s; }
                // Other stored types fall back to their ToString text. A missing key or any read
                // failure yields an empty string.
                return container[key]?.ToString() ?? String.Empty;
            }
            catch { }
            return String.Empty;
        }

        /// <summary>
        /// 写入通用设置项的当前值：
        /// LocalSettings，键 "LORLEVEL_SettingTool_Val_" + name。
        /// </summary>
        private static void WriteGenericValue(string name, object value)
        {
            try
            {
                // The value keeps its runtime type: SetAsync writes a bool for bool entries and
                // strings for string and number entries, and ReadGenericValue turns both back into
                // text.
                ApplicationData.Current.LocalSettings.Values[SettingValuePrefix + name] = value;
            }
            catch { }
        }

        // ==================== get / list 的值描述 ====================

        private static Task<string> DescribeValueAsync(string name)
        {
            // Renders the current value as display text for list rows. It finishes synchronously
            // and wraps the result in a completed task.
            if (NotificationSubItems.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                return Task.FromResult(GetNotificationSubValue(name) ? "开" : "关");
            }
            if (string.Equals(name, "auto_start", StringComparison.OrdinalIgnoreCase))
            {
                // auto_start is not read here. List rows show a placeholder, and the real value
                // comes from GetAsync through ReadAutoStartAsync.
                return Task.FromResult("见 get"); // get 在别处以当前真值装配
            }
            var raw = ReadGenericValue(name);
            if (string.IsNullOrWhiteSpace(raw))
            {
                // Unset or blank values show as a dash rather than an empty cell.
                return Task.FromResult("—");
            }
            return Task.FromResult(raw);
        }

        // ==================== 入口 ====================

        /// <summary>
        /// 是否属于需要鉴权的敏感操作：
        /// 对 custom_api 或 list 类型设置项的 set 视为敏感，其余不是。
        /// </summary>
        public static bool IsSensitiveAction(string action, string name)
        {
            // Only set can be sensitive; list, get and resolve never are. custom_api matches by
            // name, so it counts even when the catalog lacks it. Any other name counts when its
            // catalog entry, found exactly or by substring, has type list in any letter case.
            if (string.Equals(action, "set", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(name, "custom_api", StringComparison.OrdinalIgnoreCase)) { return true; }
                var item = FindRegistryItem(name);
                if (string.Equals(GetItemType(item), "list", StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// 撤销一次已执行的写修改（多轮策略「执行中断时撤销已更改的内容」）。oldValue 为修改前
        /// 记录的旧值；对自定义 API 的「新增」旧值为「added:<id>」，撤销时移除该条。
        /// </summary>
        public static async Task<string> UndoAsync(string name, string oldValue, CancellationToken cancellationToken)
        {
            try
            {
                // 自定义 API：add 的撤销移除该条；无可回退的 remove 不动。
                if (string.Equals(name, "custom_api", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(oldValue)
                    && oldValue.StartsWith("added:", StringComparison.OrdinalIgnoreCase))
                {
                    // oldValue must have the form "added:<id>", which SetListValueAsync returns
                    // for an add. For example, "added:abc" removes the entry with id "abc". Other
                    // custom_api values fall through to the checks below.
                    var addedId = oldValue.Substring("added:".Length);
                    if (!string.IsNullOrWhiteSpace(addedId))
                    {
                        CustomApiConfig.Remove(addedId);
                    }
                    return Json(new { success = true, name, action = "undo", message = "已撤销，移除新增的自定义 API" });
                }

                if (string.Equals(name, "auto_start", StringComparison.OrdinalIgnoreCase))
                {
                    // Any oldValue other than "true" in any case restores auto-start as off. That
                    // includes the empty string ReadAutoStartAsync returns after a failed read.
                    var enabled = string.Equals(oldValue, "true", StringComparison.OrdinalIgnoreCase);
                    // When the bridge is not supported the restore step is skipped and the success
                    // result below is still returned. CancellationToken.None keeps the caller's
                    // token from interrupting the restore.
                    if (CommandBridgeService.IsSupported)
                    {
                        var result = await CommandBridgeService.Instance
                            .SetAutoStartEnabledAsync(enabled, CancellationToken.None)
                            .ConfigureAwait(false);
                        if (!result.Success)
                        {
                            return Json(new { success = false, error_code = "UNDO_FAILED", error = result.Error ?? "恢复开机自启失败" });
                        }
                    }
                    return Json(new { success = true, name, action = "undo", message = $"已撤销，恢复开机自启：{(enabled ? "开" : "关")}" });
                }

                if (IsNotificationGroupName(name))
                {
                    // One value is written to all four switches. Example: before a group set,
                    // reply was on and image off, so the recorded old_value was false; undoing
                    // then sets all four off, reply included.
                    var on = string.Equals(oldValue, "true", StringComparison.OrdinalIgnoreCase);
                    foreach (var sub in NotificationSubItems)
                    {
                        SetNotificationSubValue(sub, on);
                    }
                    return Json(new { success = true, name, action = "undo", message = $"已撤销，恢复通知设置为：{(on ? "开" : "关")}" });
                }

                if (NotificationSubItems.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    var on = string.Equals(oldValue, "true", StringComparison.OrdinalIgnoreCase);
                    SetNotificationSubValue(name, on);
                    return Json(new { success = true, name, action = "undo", message = $"已撤销，恢复 {NotificationSubDesc(name)}：{(on ? "开" : "关")}" });
                }

                // Remaining names use their catalog type. An unknown name defaults to bool, so a
                // bool is written under its generic key.
                var type = GetItemType(FindRegistryItem(name));
                if (type == "bool")
                {
                    // An empty oldValue, which ReadGenericValue returns for an unset entry,
                    // restores false rather than removing the stored value.
                    var on = string.Equals(oldValue, "true", StringComparison.OrdinalIgnoreCase);
                    WriteGenericValue(name, on);
                    return Json(new { success = true, name, action = "undo", message = $"已撤销，恢复 {name} = {on}" });
                }

                // Non-bool types get the old text back as it was, and null becomes the empty
                // string.
                WriteGenericValue(name, oldValue ?? String.Empty);
                return Json(new { success = true, name, action = "undo", message = $"已撤销，恢复 {name} = {oldValue}" });
            }
            catch (Exception ex)
            {
                // An exception from any branch is reported as UNDO_FAILED with its message instead
                // of propagating.
                return Json(new { success = false, error_code = "UNDO_FAILED", error = ex.Message });
            }
        }

        public static async Task<string> ExecuteAsync(JObject args, CancellationToken cancellationToken)
        {
            // Cancellation is checked once, on entry; no later step receives the token.
            cancellationToken.ThrowIfCancellationRequested();
            // Loading the catalog before dispatch lets list, resolve and catalog-backed get/set
            // see entries. A stale catalog is used while the refresh runs in the background.
            await EnsureRegistryLoadedAsync();

            var action = Value(args, "action");
            var name = Value(args, "name");
            // The value stays a raw token because its shape depends on the setting: a scalar for
            // switches, an object for custom_api, and a category string for clear_cache.
            var valueToken = args?["value"];

            if (string.IsNullOrWhiteSpace(action))
            {
                return Json(new { success = false, error_code = "INVALID_ARGS", error = "action 不能为空（list / get / set）" });
            }

            // Actions match case-insensitively; resolve maps free text onto the other actions.
            switch (action.ToLowerInvariant())
            {
                case "list":
                    return await ListAsync(name);
                case "get":
                    return await GetAsync(name);
                case "set":
                    return await SetAsync(name, valueToken);
                case "resolve":
                    return await ResolveAsync(name);
                default:
                    return Json(new { success = false, error_code = "INVALID_ARGS", error = "action 仅支持 list / get / set / resolve" });
            }
        }

        private static async Task<string> ResolveAsync(string description)
        {
            // For resolve, the name argument holds a free-text intent rather than a setting name.
            var intent = (description ?? String.Empty).Trim();
            if (string.IsNullOrWhiteSpace(intent))
            {
                return Json(new { success = false, error_code = "INVALID_ARGS", error = "resolve 需要 name（意图描述）" });
            }

            var lowered = intent.ToLowerInvariant();

            // 1. 运行时缓存
            string cacheType = null;
            // Cache intents are checked first and in this order, so the earliest matching category
            // wins. "clear all image cache" gives images because image is tested before all,
            // "custom model chats" gives custom, and a bare "cache" also defaults to images.
            if (ContainsAny(lowered, "图片缓存", "图片", "生成图片", "image"))
                cacheType = "images";
            else if (ContainsAny(lowered, "会话消息", "历史消息", "消息缓存", "聊天记录", "message"))
                cacheType = "messages";
            else if (ContainsAny(lowered, "第三方", "本地对话") || (ContainsAny(lowered, "custom") && !ContainsAny(lowered, "api")))
                cacheType = "custom";
            else if (ContainsAny(lowered, "全部缓存", "所有缓存") || (ContainsAny(lowered, "all") && ContainsAny(lowered, "cache")))
                cacheType = "all";
            else if (ContainsAny(lowered, "缓存", "cache", "清除"))
                cacheType = "images";

            // A recognized cache intent goes straight to clearing with its category as the value,
            // so this path never returns the which-category question.
            if (cacheType != null)
            {
                return await ExecuteActionAsync("clear_cache", new JValue(cacheType));
            }

            // 2. 通知
            if (ContainsAny(lowered, "通知", "notification"))
            {
                // An explicit on/off word turns a notification intent into a group set. Without
                // one, the sub-items and their states are listed instead.
                var onOff = ExtractOnOff(intent);
                if (onOff != null)
                {
                    return await SetAsync("notifications", new JValue(onOff.Value));
                }
                return await ListAsync("notifications");
            }

            // 3. 自启动
            if (ContainsAny(lowered, "自启", "自启动", "开机", "自动启动", "auto_start"))
            {
                // Without an on/off word the intent only reads the current auto-start state.
                var onOff = ExtractOnOff(intent);
                if (onOff != null)
                {
                    return await SetAsync("auto_start", new JValue(onOff.Value));
                }
                return await GetAsync("auto_start");
            }

            // 4. 自定义 API
            if (ContainsAny(lowered, "自定义api", "自定义 api", "api列表", "api 列表", "custom_api"))
            {
                // API-list intents only show the list. Adding or removing still needs a set call
                // with an action object.
                return await GetListValueAsync("custom_api");
            }

            // 5. 未识别 → 返回候选列表
            var options = new JArray();
            foreach (var kv in _registry)
            {
                if (IsItemSupportedOnCurrentPlatform(kv.Value))
                {
                    options.Add(kv.Key);
                }
            }
            var notifItem = FindRegistryItem("notifications");
            // A missing notifications entry arrives here as null, which
            // IsItemSupportedOnCurrentPlatform treats as supported, so the group is offered in
            // that case.
            if (IsItemSupportedOnCurrentPlatform(notifItem))
            {
                options.Add("notifications");
            }
            if (!options.Contains("clear_cache")) { options.Add("clear_cache"); }
            if (!options.Contains("custom_api")) { options.Add("custom_api"); }
            if (!options.Contains("auto_start")) { options.Add("auto_start"); }

            var notFound = $"无法识别意图「{intent}」。可用设置项：{string.Join("、", options)}，请用 set 指定。";
            return Json(new
            {
                success = false,
                error_code = "SETTING_RESOLVE_UNKNOWN",
                available_options = options,
                error = notFound,
                message = notFound
            });
        }

        /// <summary>
        /// Case-insensitive substring test that stops at the first keyword found, so keyword order
        /// does not change the result.
        /// </summary>
        private static bool ContainsAny(string text, params string[] keywords)
        {
            foreach (var kw in keywords)
            {
                if (text.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool? ExtractOnOff(string intent)
        {
            var lower = intent.ToLowerInvariant();
            // "关" is checked before "开", so text holding both (e.g. "关闭开机自启") yields false; "no"
            // and "on" match only as whole words, and "开机" alone does not count as a switch word.
            if (ContainsAny(lower, "关", "关闭", "禁用", "off") || Regex.IsMatch(lower, @"\bno\b")) return false;
            if (ContainsAny(lower.Replace("开机", String.Empty), "开", "开启", "启用", "打开", "yes") || Regex.IsMatch(lower, @"\bon\b")) return true;
            // null means the text names no state, which lets callers fall back to reading or
            // listing.
            return null;
        }

        // ==================== action:list ====================

        private static async Task<string> ListAsync(string name)
        {
            // Rows are collected as (name, type, description, display value) tuples and numbered
            // from 1 when turned into JSON.
            var isGroup = IsNotificationGroupName(name);
            var options = new List<Tuple<string, string, string, string>>();

            // 通知子项展开（named「通知」/「notifications」时，或不指定 name 时）
            if (isGroup || string.IsNullOrWhiteSpace(name))
            {
                var notifItem = FindRegistryItem("notifications");
                // Sub-items are shown when the catalog has no notifications entry, or when that
                // entry is enabled for this platform.
                if (notifItem == null || IsItemSupportedOnCurrentPlatform(notifItem))
                {
                    foreach (var sub in NotificationSubItems)
                    {
                        options.Add(Tuple.Create(sub, "bool", NotificationSubDesc(sub), GetNotificationSubValue(sub) ? "开" : "关"));
                    }
                }
            }

            // 当前平台可用的设置项（filter + 子字符串匹配）
            foreach (var kv in _registry)
            {
                var item = kv.Value;
                // Catalog entries disabled for this platform never appear, even when named
                // exactly.
                if (!IsItemSupportedOnCurrentPlatform(item))
                {
                    continue;
                }
                // A non-empty name keeps only keys that contain it as a case-insensitive
                // substring; for example, "cache" keeps "clear_cache".
                if (!string.IsNullOrWhiteSpace(name) &&
                    kv.Key.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0 &&
                    !IsNotificationGroupName(name))
                {
                    continue;
                }
                // 通知总开关已用子项展开，跳过重复
                if (IsNotificationGroupName(kv.Key)) { continue; }

                var key = kv.Key;
                var type = GetItemType(item);
                var desc = GetItemDesc(item);
                // Values come from DescribeValueAsync, so sub-item keys that also appear in the
                // catalog still show on/off from ServerConfig.
                var value = await DescribeValueAsync(key);
                options.Add(Tuple.Create(key, type, desc, value));
            }

            // An empty result still counts as success and carries an empty options array.
            if (options.Count == 0)
            {
                return Json(new
                {
                    success = true,
                    action = "list",
                    options = new JArray(),
                    message = "当前端没有可用的设置项。"
                });
            }

            var optionArray = new JArray();
            for (int i = 0; i < options.Count; i++)
            {
                optionArray.Add(new JObject
                {
                    ["index"] = i + 1,
                    ["name"] = options[i].Item1,
                    ["type"] = options[i].Item2,
                    ["desc"] = options[i].Item3,
                    ["value"] = options[i].Item4
                });
            }

            // A group request or more than one row produces a numbered summary that asks the user
            // which to handle; a single row produces one line. For example, three rows give three
            // numbered description/current-value lines.
            var message = (isGroup || options.Count > 1)
                ? $"目前找到 {options.Count} 个和{(string.IsNullOrWhiteSpace(name) ? "设置" : "通知")}相关的设置项：" + string.Join(string.Empty,
                    options.Select((o, i) => $"\n{i + 1}. {o.Item3}（当前：{o.Item4}）")) + "\n需要我帮你处理第几个？还是需要全部处理？"
                : $"找到设置项：{options[0].Item3}（当前：{options[0].Item4}）。";

            // The same summary text goes into both message and available_options.
            return Json(new
            {
                success = true,
                action = "list",
                options = optionArray,
                message,
                available_options = message
            });
        }

        // ==================== action:get ====================

        private static async Task<string> GetAsync(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return Json(new { success = false, error_code = "INVALID_ARGS", error = "name 不能为空" });
            }

            // Built-in names are checked before the catalog, so they work even when the catalog is
            // empty or lacks them.
            if (IsNotificationGroupName(name))
            {
                var allOn = AllNotificationsOn();
                // value is true only when all four sub-items are on.
                return Json(new { success = true, action = "get", name, type = "bool", value = allOn, message = allOn ? "全部通知已开启" : "部分通知已关闭" });
            }
            if (NotificationSubItems.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                var v = GetNotificationSubValue(name);
                return Json(new { success = true, action = "get", name, type = "bool", value = v, message = $"{NotificationSubDesc(name)}：{(v ? "开" : "关")}" });
            }
            if (string.Equals(name, "auto_start", StringComparison.OrdinalIgnoreCase))
            {
                // value here is a string ("true", "false", or "" after a failed read), unlike the
                // bool values of the other switches. The message shows the empty case as unknown.
                var v = await ReadAutoStartAsync().ConfigureAwait(false);
                return Json(new { success = true, action = "get", name, type = "bool", value = v, message = $"开机自启：{(v == "true" ? "开" : (v == "false" ? "关" : "未知"))}" });
            }
            if (string.Equals(name, "clear_cache", StringComparison.OrdinalIgnoreCase))
            {
                return Json(new { success = true, action = "get", name, type = "action", value = "可执行操作", message = "clear_cache 为操作：用 set 触发，会先询问要清理哪一类缓存" });
            }
            if (string.Equals(name, "custom_api", StringComparison.OrdinalIgnoreCase))
            {
                // custom_api returns the list result as-is, without the action field that other
                // get results carry.
                return await GetListValueAsync(name);
            }

            var item = FindRegistryItem(name);
            if (item == null)
            {
                return Json(new { success = false, error_code = "SETTING_NOT_FOUND", error = $"未找到设置项：{name}" });
            }
            if (!IsItemSupportedOnCurrentPlatform(item))
            {
                return Json(new { success = false, error_code = "SETTING_NOT_SUPPORTED", error = $"{GetItemDesc(item)}仅{(IsMobileDevice ? "移动" : "桌面")}版支持" });
            }

            switch (GetItemType(item))
            {
                case "action":
                    return Json(new { success = true, action = "get", name, type = "action", value = "可执行操作", message = $"该设置项为操作类型（{GetItemDesc(item)}），请用 set 触发。" });
                case "list":
                    // The list result is already a serialized JSON string, and it is embedded as a
                    // string in both value and message.
                    var listValue = await GetListValueAsync(name);
                    return Json(new { success = true, action = "get", name, type = "list", value = listValue, message = listValue });
                default:
                {
                    // Other types return the stored text, which is empty when the entry was never
                    // set.
                    var value = ReadGenericValue(name);
                    return Json(new { success = true, action = "get", name, type = GetItemType(item), value, message = $"{GetItemDesc(item)}：{value}" });
                }
            }
        }

        // ==================== action:set ====================

        private static async Task<string> SetAsync(string name, JToken valueToken)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return Json(new { success = false, error_code = "INVALID_ARGS", error = "name 不能为空" });
            }

            // 通知总开关
            if (IsNotificationGroupName(name))
            {
                // A group set needs a scalar, so objects and arrays are rejected here.
                var jvg = valueToken as JValue;
                if (jvg == null)
                {
                    return Json(new { success = false, error_code = "INVALID_ARGS", error = "通知开关需要布尔值（true/false）" });
                }
                // ParseBool turns any unparseable scalar into false, so a value such as "maybe"
                // switches all four off. The auto_start and generic bool branches reject such
                // input instead.
                var on = ParseBool(jvg);
                // The prior group state is read before writing so it can be returned as old_value
                // for UndoAsync.
                var oldGroup = AllNotificationsOn();
                foreach (var sub in NotificationSubItems)
                {
                    SetNotificationSubValue(sub, on);
                }
                var msg = $"已{(on ? "开启" : "关闭")} LORDAVIO LORLEVEL 全部通知";
                return Json(new
                {
                    success = true,
                    name,
                    action = "set",
                    value = on,
                    old_value = oldGroup,
                    confirmed = on,
                    permission_check_needed = true,
                    available_options = msg,
                    message = msg
                });
            }

            // 通知子项
            if (NotificationSubItems.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                var jv = valueToken as JValue;
                if (jv == null)
                {
                    return Json(new { success = false, error_code = "INVALID_ARGS", error = "需要布尔值（true/false）" });
                }
                var on = ParseBool(jv);
                // The previous state is read before the write so it can be returned for undo.
                var oldSub = GetNotificationSubValue(name);
                SetNotificationSubValue(name, on);
                var msg = $"已{(on ? "开启" : "关闭")}{NotificationSubDesc(name)}";
                return Json(new { success = true, name, action = "set", value = on, old_value = oldSub, confirmed = on, permission_check_needed = true, available_options = msg, message = msg });
            }

            // 开机自启
            if (string.Equals(name, "auto_start", StringComparison.OrdinalIgnoreCase))
            {
                var jv = valueToken as JValue;
                // Unlike the notification branches, unrecognized text such as "maybe" is rejected
                // with INVALID_ARGS.
                if (jv == null || !TryParseBool(jv, out bool want))
                {
                    return Json(new { success = false, error_code = "INVALID_ARGS", error = "auto_start 需要 true/false" });
                }
                // Support is checked after argument validation, so bad input on an unsupported
                // device reports INVALID_ARGS first.
                if (!CommandBridgeService.IsSupported)
                {
                    return Json(new { success = false, error_code = "SETTING_NOT_SUPPORTED", error = "开机自启仅桌面版支持" });
                }
                // 先读当前值作为旧值返回
                var oldAutoStart = await ReadAutoStartAsync().ConfigureAwait(false);
                var result = await CommandBridgeService.Instance
                    .SetAutoStartEnabledAsync(want, CancellationToken.None)
                    .ConfigureAwait(false);
                if (!result.Success)
                {
                    return Json(new { success = false, error_code = "SET_FAILED", error = result.Error ?? "设置开机自启失败" });
                }
                var msg = $"已{(want ? "开启" : "关闭")}开机自启";
                // confirmed is the lowercase text of the new state, while value is the bool.
                // old_value may be empty when the earlier read failed, and UndoAsync then restores
                // off.
                return Json(new { success = true, name, action = "set", value = want, old_value = oldAutoStart, confirmed = want.ToString().ToLowerInvariant(), permission_check_needed = true, available_options = msg, message = msg });
            }

            // 清理缓存（action 类型）
            if (string.Equals(name, "clear_cache", StringComparison.OrdinalIgnoreCase))
            {
                // clear_cache and custom_api are routed by name, so they work without catalog
                // entries.
                return await ExecuteActionAsync(name, valueToken);
            }

            // 自定义 API（list 类型）
            if (string.Equals(name, "custom_api", StringComparison.OrdinalIgnoreCase))
            {
                return await SetListValueAsync(name, valueToken);
            }

            // 名称部分匹配：其余按类型分发
            var item = FindRegistryItem(name);
            if (item == null)
            {
                return Json(new { success = false, error_code = "SETTING_NOT_FOUND", error = $"未找到设置项：{name}" });
            }
            if (!IsItemSupportedOnCurrentPlatform(item))
            {
                return Json(new { success = false, error_code = "SETTING_NOT_SUPPORTED", error = $"{GetItemDesc(item)}仅{(IsMobileDevice ? "移动" : "桌面")}版支持" });
            }

            // Types are compared case-sensitively; anything other than these lowercase names
            // returns SETTING_NOT_IMPLEMENTED.
            switch (GetItemType(item))
            {
                case "action":
                    return await ExecuteActionAsync(name, valueToken);
                case "list":
                    return await SetListValueAsync(name, valueToken);
                case "bool":
                {
                    // Accepts JSON booleans and the texts recognized by IsTrueText and
                    // IsFalseText, such as 1, "on" or "否"; anything else is INVALID_ARGS.
                    if (valueToken is not JValue jv || !TryParseBool(jv, out bool on))
                    {
                        return Json(new { success = false, error_code = "INVALID_ARGS", error = "布尔设置项需要 true/false" });
                    }
                    // old_value is the stored text ("true", "false", or "" when unset), which
                    // UndoAsync converts back to a bool.
                    var oldBool = ReadGenericValue(name);
                    WriteGenericValue(name, on);
                    var msg = $"已设置 {name} = {on}";
                    return Json(new { success = true, name, action = "set", value = on, old_value = oldBool, confirmed = on, permission_check_needed = true, available_options = msg, message = msg });
                }
                case "string":
                case "number":
                {
                    // Values are stored as text: a JSON 5 becomes "5" and is written as a string,
                    // and a missing value stores the empty string.
                    var typeValueGeneric = valueToken?.Value<string>() ?? String.Empty;
                    var oldGeneric = ReadGenericValue(name);
                    WriteGenericValue(name, typeValueGeneric);
                    var msg = $"已设置 {name} = {typeValueGeneric}";
                    return Json(new { success = true, name, action = "set", value = typeValueGeneric, old_value = oldGeneric, confirmed = typeValueGeneric, permission_check_needed = true, available_options = msg, message = msg });
                }
                default:
                    return Json(new { success = false, error_code = "SETTING_NOT_IMPLEMENTED", error = $"暂不支持该类型设置项的修改：{name}" });
            }
        }

        /// <summary>
        /// Only custom_api is handled; any other list name returns SETTING_NOT_IMPLEMENTED.
        /// </summary>
        private static async Task<string> SetListValueAsync(string name, JToken valueToken)
        {
            if (string.Equals(name, "custom_api", StringComparison.OrdinalIgnoreCase))
            {
                // The value must be an object with a non-empty action, and the sub-action is
                // matched ignoring case.
                if (!(valueToken is JObject o) || string.IsNullOrWhiteSpace(o.Value<string>("action")))
                {
                    return Json(new { success = false, error_code = "INVALID_ARGS", error = "custom_api 需要 {\"action\":\"add|remove\",...}" });
                }
                var subAction = o.Value<string>("action").ToLowerInvariant();
                if (subAction == "add")
                {
                    // Each field accepts camelCase or snake_case, and camelCase wins when both are
                    // present.
                    var displayName = o.Value<string>("displayName") ?? o.Value<string>("display_name");
                    var modelName = o.Value<string>("modelName") ?? o.Value<string>("model_name");
                    var apiUrl = o.Value<string>("apiUrl") ?? o.Value<string>("api_url");
                    var apiKey = o.Value<string>("apiKey") ?? o.Value<string>("api_key");
                    // displayName and apiUrl are required. The model name and key may be null and
                    // are passed through to CustomApiConfig as they are.
                    if (string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(apiUrl))
                    {
                        return Json(new { success = false, error_code = "INVALID_ARGS", error = "新增自定义 API 需要 displayName 与 apiUrl" });
                    }
                    // An empty id is passed, and the id of the stored entry comes back in newId. A
                    // failed save returns SAVE_FAILED with the reported error.
                    if (!CustomApiConfig.TrySave(string.Empty, displayName, modelName, apiUrl, apiKey, out var newId, out var saveError))
                    {
                        return Json(new { success = false, error_code = "SAVE_FAILED", error = saveError });
                    }
                    var count = CustomApiConfig.GetAll().Count;
                    var msg = $"已新增自定义 API：{displayName}（当前共 {count} 个）";
                    // old_value "added:<id>" is the token UndoAsync recognizes to remove this
                    // entry again. value is the total entry count after the add.
                    return Json(new { success = true, name, action = "set", value = count, old_value = $"added:{newId}", confirmed = $"added:{newId}", permission_check_needed = true, available_options = msg, message = msg });
                }
                if (subAction == "remove")
                {
                    var id = o.Value<string>("id") ?? String.Empty;
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        return Json(new { success = false, error_code = "INVALID_ARGS", error = "移除自定义 API 需要 id" });
                    }
                    // No old_value is returned for a removal, so UndoAsync has nothing to restore
                    // it from. permission_check_needed is false for this result.
                    CustomApiConfig.Remove(id);
                    var count = CustomApiConfig.GetAll().Count;
                    var msg = $"已移除自定义 API（id: {id}，当前共 {count} 个）";
                    return Json(new { success = true, name, action = "set", value = count, available_options = msg, message = msg, permission_check_needed = false });
                }
                return Json(new { success = false, error_code = "INVALID_ARGS", error = "action 仅支持 add / remove" });
            }

            // 未实现的 list 返回错误
            return Json(new { success = false, error_code = "SETTING_NOT_IMPLEMENTED", error = $"暂不支持该列表：{name}" });
        }

        private static Task<string> GetListValueAsync(string name)
        {
            if (string.Equals(name, "custom_api", StringComparison.OrdinalIgnoreCase))
            {
                // Each entry is listed by id, display name, model name and URL; the API key is not
                // placed in the output.
                var arr = new JArray();
                foreach (var config in CustomApiConfig.GetAll())
                {
                    arr.Add(new JObject
                    {
                        ["id"] = config.Id,
                        ["display_name"] = config.DisplayName,
                        ["model_name"] = config.ModelName,
                        ["api_url"] = config.ApiUrl
                    });
                }
                // A header with the count is followed by one line per entry showing the display
                // name and, in brackets, the model name.
                var summary = $"自定义 API 列表（共 {arr.Count} 个）：\n" + string.Join(
                    "\n",
                    arr.Select(x => $"- {x.Value<string>("display_name")}（{x.Value<string>("model_name")}）"));
                return Task.FromResult(Json(new
                {
                    success = true,
                    name,
                    type = "list",
                    items = arr,
                    message = summary
                }));
            }

            // 未实现的 list 返回错误
            return Task.FromResult(Json(new { success = false, error_code = "SETTING_NOT_IMPLEMENTED", error = $"暂不支持该列表：{name}" }));
        }

        // ==================== 执行动作（action 类型） ====================

        private static async Task<string> ExecuteActionAsync(string name, JToken valueToken)
        {
            if (string.Equals(name, "clear_cache", StringComparison.OrdinalIgnoreCase))
            {
                // The category is trimmed and lowercased. A missing value becomes empty, which
                // returns the question below instead of clearing anything.
                var sub = valueToken?.Value<string>()?.Trim().ToLowerInvariant();
                if (sub == null) sub = String.Empty;

                if (sub.Length == 0)
                {
                    // With no category the caller gets a choice list and needs_user_decision.
                    // Digits 1 to 3 or the listed values can be passed back as the value.
                    var askOptions = new JObject
                    {
                        ["question"] = "需要清理哪一类缓存？",
                        ["options"] = new JArray(
                            new JObject { ["label"] = "仅清理图片缓存", ["value"] = "images" },
                            new JObject { ["label"] = "清理历史会话消息缓存", ["value"] = "messages" },
                            new JObject { ["label"] = "清理第三方模型本地对话", ["value"] = "custom" },
                            new JObject { ["label"] = "全部清理", ["value"] = "all" },
                            new JObject { ["label"] = "取消", ["value"] = "cancel" })
                    };
                    return Json(new
                    {
                        success = true,
                        action = "list",
                        name,
                        verb = "action",
                        ask_options = askOptions,
                        message = "需要清理哪一类缓存？请在下方选择。",
                        available_options = "需要清理哪一类缓存？请在下方选择。",
                        needs_user_decision = true
                    });
                }

                var cleared = new StringBuilder();
                var items = new List<JObject>();
                // Categories are not exclusive: "all" passes all three checks, and digits 1, 2 and
                // 3 select images, messages and custom chats.
                if (sub == "1" || sub == "images" || sub == "image" || sub == "all")
                {
                    // The folder size is measured before clearing, because the files are gone
                    // afterwards.
                    long sizeBytes = await MeasureFolderSizeAsync("GeneratedImages").ConfigureAwait(false);
                    var count = await ChatService.Instance.ClearGeneratedImageCacheAsync().ConfigureAwait(false);
                    // Bytes are converted to megabytes to one decimal place: 3,670,016 bytes gives
                    // 3.5. A size of 0, which is also the result for a missing folder, leaves the
                    // MB part out of the message.
                    double mb = Math.Round((double)sizeBytes / (1024 * 1024), 1);
                    cleared.Append($"图片缓存已清理（{count} 项{(sizeBytes > 0 ? $"，{mb}MB" : String.Empty)}）；");
                    items.Add(new JObject { ["type"] = "images", ["count"] = count, ["cleared_mb"] = mb });
                }
                if (sub == "2" || sub == "messages" || sub == "message" || sub == "all")
                {
                    var count = await ChatService.Instance.ClearSessionMessagesCacheAsync().ConfigureAwait(false);
                    cleared.Append($"历史会话消息缓存已清理（{count} 项）；");
                    items.Add(new JObject { ["type"] = "messages", ["count"] = count });
                }
                if (sub == "3" || sub == "custom" || sub == "custom_local" || sub == "local" || sub == "all")
                {
                    var count = await CustomLocalChatService.Instance.ClearAsync().ConfigureAwait(false);
                    cleared.Append($"第三方模型本地对话已清理（{count} 项）；");
                    items.Add(new JObject { ["type"] = "custom", ["count"] = count });
                }
                // No category matched, so nothing was cleared.
                if (cleared.Length == 0)
                {
                    return Json(new { success = false, error_code = "INVALID_ARGS", error = $"无法识别的清理类别：{sub}，可选 1/2/3/4 或 images/messages/custom/all" });
                }
                // The separator after the last clause is replaced by a final full stop.
                var resultMessage = cleared.ToString().TrimEnd('；') + "。";
                // cleared_mb holds only the image figure, since the other categories record counts
                // but no size. cleared_count adds up all the counts.
                var totalMb = items.Sum(e => e.Value<double?>("cleared_mb") ?? 0);
                var totalCount = items.Sum(e => e.Value<int?>("count") ?? 0);
                return Json(new
                {
                    success = true,
                    name,
                    action = "action",
                    cleared_mb = totalMb,
                    cleared_count = totalCount,
                    available_options = resultMessage,
                    message = resultMessage
                });
            }

            // Only clear_cache is implemented as an action.
            return Json(new { success = false, error_code = "SETTING_NOT_IMPLEMENTED", error = $"暂不支持该操作：{name}" });
        }

        private static async Task<long> MeasureFolderSizeAsync(string folderName)
        {
            try
            {
                // Only the folder's top-level files are summed; subfolders are not entered. A
                // missing folder throws, and the result is 0.
                var folder = await ApplicationData.Current.LocalCacheFolder.GetFolderAsync(folderName).AsTask().ConfigureAwait(false);
                long total = 0;
                var files = await folder.GetFilesAsync().AsTask().ConfigureAwait(false);
                foreach (var file in files)
                {
                    // A file whose properties cannot be read is left out of the total rather than
                    // failing the whole measurement.
                    try { total += (long)(await file.GetBasicPropertiesAsync().AsTask().ConfigureAwait(false)).Size; } catch { }
                }
                return total;
            }
            catch { return 0; }
        }

        // ==================== 布尔解析 ====================

        /// <summary>读取开机自启当前值。返回 "true"/"false"（不支持时为 "false"）或 ""（读取失败）。</summary>
        private static async Task<string> ReadAutoStartAsync()
        {
            try
            {
                // Without the bridge, auto-start reads as off rather than unknown.
                if (!CommandBridgeService.IsSupported)
                {
                    return "false";
                }
                var r = await CommandBridgeService.Instance
                    .GetAutoStartEnabledAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                // There are three outcomes: "true", "false", or "" when the bridge reports failure
                // or throws.
                return r.Success ? (r.Enabled ? "true" : "false") : String.Empty;
            }
            catch { }
            return String.Empty;
        }

        private static bool TryParseBool(JValue scalar, out bool value)
        {
            value = false;

            if (scalar == null)
            {
                return false;
            }

            // JSON booleans are taken directly. Anything else goes through its string form, so
            // integer 1 becomes "1" and parses as true, while 2 is rejected.
            if (scalar.Type == JTokenType.Boolean)
            {
                value = (bool)scalar.Value;
                return true;
            }

            // Text is trimmed first, so " on " parses as true. Empty or whitespace-only text is
            // rejected.
            var text = scalar.Value<string>()?.Trim() ?? String.Empty;
            if (text.Length == 0)
            {
                return false;
            }

            if (IsTrueText(text))
            {
                value = true;
                return true;
            }

            if (IsFalseText(text))
            {
                value = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// English words match ignoring case, while "1" must match exactly.
        /// </summary>
        private static bool IsTrueText(string text)
        {
            return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)
                || text == "1"
                || string.Equals(text, "on", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "开", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "开启", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "启用", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "是", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsFalseText(string text)
        {
            return string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)
                || text == "0"
                || string.Equals(text, "off", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "no", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "关", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "关闭", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "禁用", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "否", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parse failure collapses into false, so callers of this helper cannot tell off from
        /// unrecognized input.
        /// </summary>
        private static bool ParseBool(JValue scalar)
        {
            return TryParseBool(scalar, out var value) && value;
        }

        /// <summary>
        /// A missing argument, a null args object and JSON null all read as the empty string;
        /// numbers are converted to their text.
        /// </summary>
        private static string Value(JObject args, string key)
        {
            return args?[key]?.Value<string>() ?? String.Empty;
        }

        /// <summary>
        /// Result objects are serialized with their property names as written, which gives the
        /// snake_case fields such as error_code and old_value.
        /// </summary>
        private static string Json(object value) => JsonConvert.SerializeObject(value);
    }
}
