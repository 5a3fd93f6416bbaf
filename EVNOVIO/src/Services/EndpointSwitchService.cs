/*
 * Keeps the app's configured server URL on the fastest reachable endpoint. A background loop
 * started by Start repeats the same round: it fetches the endpoint list from the current server,
 * falling back to a cached list or to a single "direct" entry. It then probes every endpoint's
 * health path three times and compares median latencies. A switch needs the CanSwitchNow guard and
 * a passing health check on the target, otherwise the previous URL is restored. ServerConfig is
 * the shared state: switching calls SetServerUrl and the next round reads it back as the current
 * base, while rounds.json and switch.log record each result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using EVNOVIO.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace EVNOVIO.Services
{
    /// <summary>
    /// 双线路自动择优。每次测速前都向当前服务端拉取线路列表，
    /// 拉到的列表持久化到本地，拉取失败时回落到缓存线路或默认直连线路。每轮结果写入 rounds.json
    /// （最近 10 轮），设置页可见。
    /// </summary>
    public sealed class EndpointSwitchService
    {
        /// <summary>
        /// Minimum gap between automatic switches, compared with _lastSwitchUtc in CanSwitchNow;
        /// ManualSwitchAsync never checks it and ResumeAutomaticAsync resets it.
        /// </summary>
        private static readonly TimeSpan MinSwitchInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// The constructor is private, so Instance is the only way in and every caller shares one
        /// loop, one HTTP client and one round history.
        /// </summary>
        private static readonly Lazy<EndpointSwitchService> _instance = new Lazy<EndpointSwitchService>(() => new EndpointSwitchService());
        public static EndpointSwitchService Instance => _instance.Value;

        /// <summary>
        /// Both paths are appended to a base URL with its trailing slashes trimmed; HealthPath is
        /// also the probe path for any endpoint whose entry gives none.
        /// </summary>
        private const string EndpointsPath = "/api/network/endpoints";
        private const string HealthPath = "/api/health";
        /// <summary>
        /// _intervalMs starts at the desktop value on every device; MobileIntervalMs only acts as a
        /// floor when the server supplies an interval.
        /// </summary>
        private const int DesktopIntervalMs = 30000;
        private const int MobileIntervalMs = 60000;
        /// <summary>
        /// Each endpoint gets ProbeCount HEAD requests per round, and each request is cancelled
        /// after ProbeTimeoutMs, so one dead endpoint costs about 9.2 seconds.
        /// </summary>
        private const int ProbeCount = 3;
        private const int ProbeTimeoutMs = 3000;
        private const int FetchTimeoutMs = 8000;
        /// <summary>
        /// The current line is dropped when its median exceeds best / threshold; with 0.8 and a
        /// best of 80 ms, that means anything above 100 ms.
        /// </summary>
        private const double DefaultSwitchThreshold = 0.8;

        private readonly HttpClient _httpClient;
        /// <summary>
        /// Serializes list refreshes so the loop and settings-page calls never interleave writes to
        /// _currentEndpoints and the cache file.
        /// </summary>
        private readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards _cts and _loopTask in Start, Stop and IsRunning, and the snapshot taken in
        /// GetCurrentEndpoints.
        /// </summary>
        private readonly object _stateLock = new object();
        private readonly object _roundsLock = new object();
        private CancellationTokenSource _cts;
        private Task _loopTask;
        /// <summary>
        /// MinValue makes the first automatic switch pass the five-minute check at once.
        /// </summary>
        private DateTimeOffset _lastSwitchUtc = DateTimeOffset.MinValue;
        private int _intervalMs = DesktopIntervalMs;
        private double _switchThreshold = DefaultSwitchThreshold;
        /// <summary>
        /// The server the current list came from; a cached list is only trusted when this equals
        /// the configured URL.
        /// </summary>
        private string _lastFetchedBase;
        private List<EndpointInfo> _currentEndpoints = new List<EndpointInfo>();
        private readonly List<EndpointRoundRecord> _recentRounds = new List<EndpointRoundRecord>();

        /// <summary>
        /// Raised with (old base, new base) only after the target passed its health check, for both
        /// automatic and manual switches.
        /// </summary>
        public event Action<string, string> Switched;

        /// <summary>
        /// One candidate line: display name, base URL without trailing slash, and the path probed
        /// on it.
        /// </summary>
        private sealed class EndpointInfo
        {
            public string Name;
            public string Base;
            public string HealthPath;
        }

        private EndpointSwitchService()
        {
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(3000);
        }

        /// <summary>测速主循环是否在跑（设置页状态展示）。</summary>
        public bool IsRunning
        {
            // Stop clears _loopTask, so this turns false immediately even if the loop is still
            // finishing its current round.
            get { lock (_stateLock) return _loopTask != null && !_loopTask.IsCompleted; }
        }

        /// <summary>最近轮次（最旧→最新，最多 10 轮）。</summary>
        public IReadOnlyList<EndpointRoundRecord> GetRecentRounds()
        {
            // Returns a copy so callers can enumerate while new rounds are appended.
            lock (_roundsLock) return _recentRounds.ToList();
        }

        /// <summary>
        /// 当前可用线路候选（供设置页手动切换）：当前线路列表，附最近一轮的测速中位数；
        /// 没测过速则中位数为 null。
        /// </summary>
        public IReadOnlyList<EndpointCandidate> GetCurrentEndpoints()
        {
            List<EndpointInfo> endpoints;
            // Snapshot under the lock so the list can be read without holding it.
            lock (_stateLock) endpoints = _currentEndpoints.ToList();
            if (endpoints.Count == 0) return new List<EndpointCandidate>();
            // Medians come only from the newest round, keyed case-insensitively by base; an
            // endpoint missing from that round, or unreachable in it, gets null.
            var lastMedians = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
            var rounds = GetRecentRounds();
            if (rounds.Count > 0)
            {
                foreach (var lat in rounds[rounds.Count - 1].Latencies)
                    lastMedians[lat.Base] = lat.MedianMs;
            }
            return endpoints.Select(e => new EndpointCandidate
            {
                Name = e.Name,
                Base = e.Base,
                MedianMs = lastMedians.ContainsKey(e.Base) ? lastMedians[e.Base] : null
            }).ToList();
        }

        /// <summary>刷新当前线路列表后返回（设置页进入时刷新下拉项）。</summary>
        public async Task<IReadOnlyList<EndpointCandidate>> GetCurrentEndpointsAsync()
        {
            // Waits for the refresh, so the returned candidates reflect the freshly fetched list
            // or the fallback it chose.
            await RefreshEndpointsAsync();
            return GetCurrentEndpoints();
        }

        /// <summary>
        /// 手动切换到指定线路 base。不经过守卫与 5 分钟频控（手动操作），
        /// 目标为空时返回 false，目标不可达时回退原地址。
        /// </summary>
        public async Task<bool> ManualSwitchAsync(string baseUrl)
        {
            var target = baseUrl?.Trim()?.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(target)) return false;

            var before = ServerConfig.GetServerUrl();
            // Choosing the line already in use counts as success without probing.
            if (string.Equals(before, target, StringComparison.OrdinalIgnoreCase)) return true;

            // The target is applied before its health check, so other code reading ServerConfig
            // meanwhile sees the target; on failure the old URL is put back.
            ServerConfig.SetServerUrl(target);
            var healthy = await IsEndpointHealthyAsync(target);
            if (!healthy)
            {
                ServerConfig.SetServerUrl(before);
                Log("手动切换失败，已回退原线路：" + before);
                return false;
            }
            // Stamping the time holds off automatic switches for five minutes; setting
            // _lastFetchedBase lets a later failed fetch fall back to a cache written for the new
            // server.
            _lastSwitchUtc = DateTimeOffset.UtcNow;
            _lastFetchedBase = target;
            Log("手动切换线路：" + before + " → " + target);
            ReplyNotificationService.NotifyEndpointSwitched(target);
            Switched?.Invoke(before, target);
            return true;
        }

        /// <summary>恢复自动择优：启动主循环并立即刷新线路 + 测速一次。</summary>
        public async Task<string> ResumeAutomaticAsync()
        {
            // Start is idempotent, and clearing _lastSwitchUtc lets this immediate round switch
            // even right after an earlier switch. Returns the resulting server URL, or null if the
            // round threw.
            Start();
            _lastSwitchUtc = DateTimeOffset.MinValue;
            try
            {
                await RefreshEndpointsGuardedAsync();
                await MeasureAndMaybeSwitchAsync();
                return ServerConfig.GetServerUrl();
            }
            catch (Exception ex)
            {
                Log("恢复自动择优失败：" + ex.Message);
                return null;
            }
        }

        /// <summary>启动测速主循环（幂等）。</summary>
        public void Start()
        {
            lock (_stateLock)
            {
                // A loop that is still running is left alone, so repeated calls start one loop at
                // most.
                if (_loopTask != null && !_loopTask.IsCompleted) return;
                // Each start gets a fresh token source because Stop cancels the old one and drops
                // it.
                _cts = new CancellationTokenSource();
                _loopTask = Task.Run(() => RunLoopAsync(_cts.Token));
            }
        }

        public void Stop()
        {
            CancellationTokenSource cts;
            lock (_stateLock)
            {
                // The source is swapped out under the lock and cancelled outside it; a second Stop
                // finds null and does nothing.
                cts = _cts;
                _cts = null;
                _loopTask = null;
            }
            // The token is only passed to the delay between rounds, so cancelling ends the loop
            // after the current round rather than interrupting it.
            try { cts?.Cancel(); } catch { }
        }

        public async Task RefreshEndpointsAsync()
        {
            await RefreshEndpointsGuardedAsync();
        }

        private async Task RunLoopAsync(CancellationToken ct)
        {
            // Errors from a round are logged and the loop goes on; only cancellation during the
            // wait ends it.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await RefreshEndpointsGuardedAsync();
                    await MeasureAndMaybeSwitchAsync();
                }
                catch (Exception ex)
                {
                    Log("测速循环异常：" + ex.Message);
                }

                try
                {
                    // _intervalMs is read anew each pass, so an interval set by the last fetched
                    // list applies to the next wait.
                    await Task.Delay(_intervalMs, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task RefreshEndpointsGuardedAsync()
        {
            try
            {
                // Waits without a token; if acquiring the gate throws, this refresh is skipped
                // silently.
                await _refreshGate.WaitAsync();
            }
            catch
            {
                return;
            }
            try
            {
                await RefreshEndpointsCoreAsync();
            }
            finally
            {
                // Released in finally so a failed refresh never blocks later ones.
                _refreshGate.Release();
            }
        }

        private async Task RefreshEndpointsCoreAsync()
        {
            // Read once, so the fetched list and the log are attributed to the server that served
            // them even if the URL changes meanwhile.
            var currentBase = ServerConfig.GetServerUrl();
            List<EndpointInfo> endpoints = null;
            try
            {
                var url = currentBase.TrimEnd('/') + EndpointsPath;
                // The timeout covers sending and receiving headers; the body read that follows is
                // not bound to this token.
                using (var cts = new CancellationTokenSource(FetchTimeoutMs))
                using (var request = CreateRequest(HttpMethod.Get, url))
                using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var body = await response.Content.ReadAsStringAsync();
                        endpoints = ParseEndpoints(body, out var intervalMs, out var threshold);
                        // An empty list, including one returned on parse failure, is treated like
                        // a failed fetch and falls through to the cache path.
                        if (endpoints != null && endpoints.Count > 0)
                        {
                            // Intervals under 5000 ms are ignored. A server value of 20000 gives
                            // 20000 ms on desktop but 60000 ms on mobile.
                            if (intervalMs.HasValue && intervalMs.Value >= 5000)
                            {
                                _intervalMs = IsMobileDevice()
                                    ? Math.Max(intervalMs.Value, MobileIntervalMs)
                                    : intervalMs.Value;
                            }
                            // Only values in (0, 1] are accepted, which keeps the later division
                            // by the threshold away from zero; 1 means switch whenever another
                            // line is faster at all.
                            if (threshold.HasValue && threshold.Value > 0 && threshold.Value <= 1)
                                _switchThreshold = threshold.Value;
                            _lastFetchedBase = currentBase;
                            _currentEndpoints = endpoints;
                            SaveEndpointsToCache(endpoints);
                            Log("线路列表已更新（来自 " + currentBase + "）：" +
                                string.Join(", ", endpoints.Select(e => e.Name + "=" + e.Base)) +
                                "，interval=" + _intervalMs + "ms，threshold=" + _switchThreshold);
                            return;
                        }
                    }
                }
            }
            catch { }

            // The cache is used only if its file was written for the current URL (checked inside
            // the loader) and the list in memory also came from that URL.
            var cached = await LoadEndpointsFromCacheAsync();
            if (cached != null && cached.Count > 0 &&
                string.Equals(_lastFetchedBase, ServerConfig.GetServerUrl(), StringComparison.OrdinalIgnoreCase))
            {
                _currentEndpoints = cached;
                Log("线路拉取失败，使用缓存线路：" + string.Join(", ", cached.Select(e => e.Name + "=" + e.Base)));
            }
            else
            {
                // Otherwise the round measures just the configured server under the name "direct".
                _currentEndpoints = new List<EndpointInfo>
                {
                    new EndpointInfo
                    {
                        Name = "direct",
                        Base = ServerConfig.GetServerUrl(),
                        HealthPath = HealthPath
                    }
                };
                // Recording the current URL lets a later failed fetch from the same server use the
                // cache, if its file matches.
                _lastFetchedBase = ServerConfig.GetServerUrl();
                Log("线路拉取失败，使用默认直连线路：" + ServerConfig.GetServerUrl());
            }
        }

        /// <summary>每轮探测每端点测速。守卫：对话流/划词/频控时记录轮次但不切换。</summary>
        private async Task MeasureAndMaybeSwitchAsync()
        {
            var currentBase = ServerConfig.GetServerUrl();
            // The current base is always measured, even when the fetched list does not contain it.
            var endpoints = GetEndpointsForMeasurement(currentBase);
            if (endpoints.Count == 0) return;

            var round = new EndpointRoundRecord { Timestamp = DateTime.UtcNow };
            var medians = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Endpoints are probed one after another, so round time grows with the list length.
            foreach (var endpoint in endpoints)
            {
                var median = await MeasureMedianAsync(endpoint);
                medians[endpoint.Base] = median;
                names[endpoint.Base] = endpoint.Name;
                round.Latencies.Add(new EndpointLatency
                {
                    Name = endpoint.Name,
                    Base = endpoint.Base,
                    MedianMs = median
                });
            }

            // Null means every probe to the current line failed.
            var currentMedian = medians.ContainsKey(currentBase) ? medians[currentBase] : null;
            var best = PickBest(endpoints, medians);
            var bestMedian = best != null && medians.ContainsKey(best.Base) ? medians[best.Base] : null;

            string decision = "保持当前线路";
            bool wouldSwitch = false;
            // Three cases: nothing reachable keeps the line; current unreachable but another
            // reachable proposes a switch; both reachable proposes one when current > best /
            // threshold. With 0.8 and a best of 100 ms, a current median of 130 ms (over 125)
            // switches and 120 ms does not. Because the threshold is at most 1, best equal to
            // current never triggers a switch.
            if (best == null)
            {
                decision = "所有线路均不可达，保持当前线路";
            }
            else if (!currentMedian.HasValue && bestMedian.HasValue)
            {
                wouldSwitch = true;
                decision = "当前线路不可达，候选 " + best.Name + "（" + best.Base + "）";
            }
            else if (currentMedian.HasValue && bestMedian.HasValue && currentMedian.Value > bestMedian.Value / _switchThreshold)
            {
                wouldSwitch = true;
                decision = "当前线路劣化（" + Math.Round(currentMedian.Value) + "ms vs 最优 " + best.Name + " " + Math.Round(bestMedian.Value) + "ms），候选切换";
            }

            round.Decision = decision;
            Log("测速完成 当前=" + (names.ContainsKey(currentBase) ? names[currentBase] : "?") +
                "(" + (currentMedian.HasValue ? Math.Round(currentMedian.Value) + "ms" : "不可达") + ") " +
                "最优=" + (best == null ? "无" : best.Name + "(" + (bestMedian.HasValue ? Math.Round(bestMedian.Value) + "ms" : "不可达") + ")") +
                " 决策=" + decision);

            // The round is recorded whatever happens; the switch also needs the guard, and its
            // outcome lands in SwitchedTo or SwitchFailed.
            if (wouldSwitch && CanSwitchNow())
            {
                var switched = await TrySwitchToAsync(best);
                if (switched) round.SwitchedTo = best.Base;
                else round.SwitchFailed = true;
            }

            AddRoundAndPersist(round);
        }

        private List<EndpointInfo> GetEndpointsForMeasurement(string currentBase)
        {
            // Copied so adding the "direct" entry leaves _currentEndpoints unchanged.
            var candidates = _currentEndpoints.ToList();
            if (!candidates.Any(e => string.Equals(e.Base, currentBase, StringComparison.OrdinalIgnoreCase)))
            {
                candidates.Add(new EndpointInfo
                {
                    Name = "direct",
                    Base = currentBase,
                    HealthPath = HealthPath
                });
            }
            return candidates;
        }

        /// <summary>
        /// Strict &lt; keeps the earlier list entry on a tie; unreachable endpoints are skipped and
        /// null comes back when none answered.
        /// </summary>
        private static EndpointInfo PickBest(List<EndpointInfo> endpoints, Dictionary<string, double?> medians)
        {
            EndpointInfo best = null;
            var min = double.MaxValue;
            foreach (var endpoint in endpoints)
            {
                double? m;
                if (medians.TryGetValue(endpoint.Base, out m) && m.HasValue && m.Value < min)
                {
                    min = m.Value;
                    best = endpoint;
                }
            }
            return best;
        }

        /// <summary>
        /// 守卫：存在进行中的对话流或划词生成进行中 → 拒绝；
        /// 无条件 5 分钟频控（本地计时）。
        /// </summary>
        private bool CanSwitchNow()
        {
            // The guards run in order: active chat streams, then selection generation, then the
            // five-minute limit; the first to hit is logged and blocks the switch.
            if (ChatService.Instance.HasActiveStreams())
            {
                Log("跳过切换：存在进行中的对话流/工具处理");
                return false;
            }
            if (SelectionBridgeService.Instance.IsProcessing)
            {
                Log("跳过切换：划词生成进行中");
                return false;
            }
            if (DateTimeOffset.UtcNow - _lastSwitchUtc < MinSwitchInterval)
            {
                Log("跳过切换：5 分钟内已切换过线路");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same apply-probe-rollback sequence as ManualSwitchAsync; a target equal to the current
        /// URL counts as already switched.
        /// </summary>
        private async Task<bool> TrySwitchToAsync(EndpointInfo target)
        {
            var before = ServerConfig.GetServerUrl();
            if (string.Equals(before, target.Base, StringComparison.OrdinalIgnoreCase)) return true;

            ServerConfig.SetServerUrl(target.Base);
            var healthy = await IsEndpointHealthyAsync(target.Base);
            if (!healthy)
            {
                ServerConfig.SetServerUrl(before);
                Log("新线路连接失败，已回退原线路：" + before);
                return false;
            }
            _lastSwitchUtc = DateTimeOffset.UtcNow;
            _lastFetchedBase = target.Base;
            Log("已切换线路：" + before + " → " + target.Base);
            ReplyNotificationService.NotifyEndpointSwitched(target.Base);
            Switched?.Invoke(before, target.Base);
            return true;
        }

        /// <summary>
        /// One HEAD request to baseUrl plus the default /api/health, whatever the endpoint's own
        /// health path; any exception or timeout reads as unhealthy.
        /// </summary>
        private async Task<bool> IsEndpointHealthyAsync(string baseUrl)
        {
            try
            {
                using (var cts = new CancellationTokenSource(ProbeTimeoutMs))
                using (var request = CreateRequest(HttpMethod.Head, baseUrl.TrimEnd('/') + HealthPath))
                using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                    return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only successful responses add samples, and the time measured runs until headers arrive.
        /// </summary>
        private async Task<double?> MeasureMedianAsync(EndpointInfo endpoint)
        {
            var samples = new List<double>();
            for (var i = 0; i < ProbeCount; i++)
            {
                try
                {
                    var sw = Stopwatch.StartNew();
                    using (var cts = new CancellationTokenSource(ProbeTimeoutMs))
                    using (var request = CreateRequest(HttpMethod.Head, endpoint.Base.TrimEnd('/') + endpoint.HealthPath))
                    using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                    {
                        if (response.IsSuccessStatusCode) samples.Add(sw.Elapsed.TotalMilliseconds);
                    }
                }
                catch { }
                // A 100 ms pause separates probes, with none after the last.
                if (i < ProbeCount - 1) await Task.Delay(100);
            }
            if (samples.Count == 0) return null;
            samples.Sort();
            // Upper median of the sorted samples: [40, 55, 90] gives 55, two samples [40, 90] give
            // 90, and none gives null.
            return samples[samples.Count / 2];
        }

        /// <summary>
        /// 解析服务端返回的 endpoints 响应。endpoints 缺失或解析失败时返回空列表。
        /// </summary>
        private static List<EndpointInfo> ParseEndpoints(string json, out int? intervalMs, out double? threshold)
        {
            intervalMs = null;
            threshold = null;
            var list = new List<EndpointInfo>();
            try
            {
                var obj = JObject.Parse(json);
                intervalMs = obj.Value<int?>("interval_ms");
                threshold = obj.Value<double?>("switch_threshold");

                var arr = obj["endpoints"] as JArray;
                if (arr == null) return list;
                foreach (var item in arr)
                {
                    var o = item as JObject;
                    if (o == null) continue;
                    var name = o.Value<string>("name") ?? "endpoint";
                    var epBase = o.Value<string>("base");
                    var health = o.Value<string>("health");
                    if (string.IsNullOrWhiteSpace(epBase)) continue;
                    list.Add(new EndpointInfo
                    {
                        Name = name,
                        Base = epBase.TrimEnd('/'),
                        HealthPath = string.IsNullOrWhiteSpace(health) ? HealthPath : health
                    });
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Adds the current server's bearer token, when one is set, and the client identity
        /// headers, including on probes to other endpoints.
        /// </summary>
        private HttpRequestMessage CreateRequest(HttpMethod method, string url)
        {
            var request = new HttpRequestMessage(method, url);
            var token = ServerConfig.GetToken();
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            ClientIdentity.AddHeaders(request);
            return request;
        }

        /// <summary>
        /// Fire-and-forget: the caller does not wait and errors are swallowed. The file stores the
        /// URL configured at write time, which the loader compares.
        /// </summary>
        private async void SaveEndpointsToCache(List<EndpointInfo> endpoints)
        {
            try
            {
                var obj = new JObject();
                obj["base"] = ServerConfig.GetServerUrl();
                obj["endpoints"] = new JArray(endpoints.Select(e => new JObject
                {
                    ["name"] = e.Name,
                    ["base"] = e.Base,
                    ["health"] = e.HealthPath
                }));
                var folder = await GetFolderAsync();
                var file = await folder.CreateFileAsync("endpoints.json", CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(file, obj.ToString(Formatting.None));
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the file is missing, unreadable, written for another server, or holds
        /// no entries. Unlike ParseEndpoints, a missing base becomes an empty string and a blank
        /// health path is kept.
        /// </summary>
        private static async Task<List<EndpointInfo>> LoadEndpointsFromCacheAsync()
        {
            try
            {
                var folder = await GetFolderAsync();
                var file = await folder.GetFileAsync("endpoints.json");
                var json = await FileIO.ReadTextAsync(file);
                var obj = JObject.Parse(json);
                if (!string.Equals(obj.Value<string>("base"), ServerConfig.GetServerUrl(), StringComparison.OrdinalIgnoreCase))
                    return null;
                var list = new List<EndpointInfo>();
                var arr = obj["endpoints"] as JArray;
                if (arr == null) return null;
                foreach (var item in arr)
                {
                    var o = item as JObject;
                    if (o == null) continue;
                    list.Add(new EndpointInfo
                    {
                        Name = o.Value<string>("name") ?? "endpoint",
                        Base = (o.Value<string>("base") ?? string.Empty).TrimEnd('/'),
                        HealthPath = o.Value<string>("health") ?? HealthPath
                    });
                }
                return list.Count > 0 ? list : null;
            }
            catch { return null; }
        }

        /// <summary>本轮记录追加进 10 轮环形缓冲并持久化（设置页可见）。</summary>
        private void AddRoundAndPersist(EndpointRoundRecord round)
        {
            // Appends and drops the oldest until at most 10 rounds remain.
            lock (_roundsLock)
            {
                _recentRounds.Add(round);
                while (_recentRounds.Count > 10) _recentRounds.RemoveAt(0);
            }
            // Not awaited; the file gets whatever snapshot GetRecentRounds returns when the write
            // runs.
            PersistRoundsAsync();
        }

        private async Task PersistRoundsAsync()
        {
            try
            {
                var folder = await GetFolderAsync();
                var file = await folder.CreateFileAsync("rounds.json", CreationCollisionOption.ReplaceExisting);
                var json = JsonConvert.SerializeObject(GetRecentRounds(), Formatting.None);
                await FileIO.WriteTextAsync(file, json);
            }
            catch { }
        }

        /// <summary>
        /// Once switch.log exceeds 512 KB it is emptied entirely before the next line is appended;
        /// timestamps use local time.
        /// </summary>
        private static async void Log(string message)
        {
            try
            {
                var folder = await GetFolderAsync();
                var file = await folder.CreateFileAsync("switch.log", CreationCollisionOption.OpenIfExists);
                var props = await file.GetBasicPropertiesAsync();
                if (props.Size > 512 * 1024)
                    await FileIO.WriteTextAsync(file, string.Empty);
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine;
                await FileIO.AppendTextAsync(file, line);
            }
            catch { }
        }

        private static async Task<StorageFolder> GetFolderAsync()
        {
            // Folder under LocalCacheFolder, created on first use, holding endpoints.json,
            // rounds.json and switch.log.
            return await ApplicationData.Current.LocalCacheFolder.CreateFolderAsync(
                "EndpointSwitch", CreationCollisionOption.OpenIfExists);
        }

        /// <summary>
        /// Decides whether a server-supplied interval is raised to the mobile floor.
        /// </summary>
        private static bool IsMobileDevice() => DeviceCompatibilityService.IsWindowsMobile;
    }
}
