/*
 * Builds the chat system prompt and holds the rules for research requests and how their progress
 * is shown. BaselinePromptService returns the fixed PromptPolicy.Main text. As a side effect, it
 * starts a background check, throttled to one per 24 hours, that compares the GitHub commit and
 * file hashes with embedded ones and stores the result in local settings. PromptPolicy and
 * ResearchOptions turn the user's model selection into request fields, and ResearchOptions
 * validates the research setup on every construction. ChatPresentationPolicy turns streamed text
 * and tool names into display strings. ResearchProgressState folds agent_ stream events into a
 * bounded set of steps plus a summary, which Capture or Bounded turn into a record.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Popups;
using Windows.UI.Xaml.Data;

namespace EVNOVIO.Services
{
    public sealed class BaselinePromptService
    {
        private const string GithubContentsEndpoint = "https://api.github.com/repos/example-user/LORLEVEL/contents/public/app.js?ref=main";
        private const string GithubCommitEndpoint = "https://api.github.com/repos/example-user/LORLEVEL/commits/main";
        /// <summary>
        /// Hashes the fetched commit sha and file sha are compared against, ignoring case; only a
        /// match on both marks the source as current.
        /// </summary>
        private const string EmbeddedSourceCommit = "fee612b3597aec4b2ece93e05753b0f29031c4b7";
        private const string EmbeddedSourceBlob = "59398c5f649ee177db2da8b6aa872e0413b6c070";
        /// <summary>
        /// Local-settings keys. The last-verification value is stored as Unix seconds (long), which
        /// the type check in TriggerGithubVerification relies on.
        /// </summary>
        private const string GithubLastVerificationKey = "LORLEVEL_GithubPromptLastVerification";
        private const string GithubCommitKey = "LORLEVEL_GithubPromptCommit";
        private const string GithubBlobKey = "LORLEVEL_GithubPromptBlob";
        private const string GithubVerificationStatusKey = "LORLEVEL_GithubPromptVerificationStatus";
        /// <summary>
        /// Lazy gives one shared instance, created on first access to Instance; its default mode is
        /// thread-safe.
        /// </summary>
        private static readonly Lazy<BaselinePromptService> InstanceFactory = new Lazy<BaselinePromptService>(() => new BaselinePromptService());
        /// <summary>
        /// 0 when idle, 1 while a verification runs; set and cleared only with Interlocked so
        /// concurrent callers start at most one check.
        /// </summary>
        private int _githubVerificationInProgress;
        /// <summary>
        /// One client is shared by both GitHub requests. A request that exceeds 12 seconds throws,
        /// and the catch in VerifyGithubSourceAsync swallows it.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };

        private BaselinePromptService()
        {
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("LORDAVIO-LORLEVEL/1.0");
        }

        public static BaselinePromptService Instance => InstanceFactory.Value;

        /// <summary>
        /// The returned text does not depend on the arguments; the call only adds the throttled
        /// verification before handing back the constant prompt.
        /// </summary>
        public Task<string> BuildPromptAsync(
            string model,
            string latestUserMessage,
            bool includeMemory,
            CancellationToken cancellationToken)
        {
            // Runs before the cancellation check, so a verification can start even when the token
            // is already cancelled.
            TriggerGithubVerification();
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(PromptPolicy.Main);
        }

        private void TriggerGithubVerification()
        {
            // Throttle network verification to at most one check per day.
            // Failure never blocks chat.
            ApplicationDataContainer settings = ApplicationData.Current.LocalSettings;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // 86400 seconds is 24 hours. A missing or non-long value fails the pattern match, so a
            // check runs.
            if (settings.Values[GithubLastVerificationKey] is long lastVerification && now - lastVerification < 86400)
            {
                return;
            }

            // Only the caller that flips the flag from 0 to 1 proceeds; any other caller returns
            // while a check is in flight.
            if (Interlocked.CompareExchange(ref _githubVerificationInProgress, 1, 0) != 0)
            {
                return;
            }

            // Fire-and-forget: the task is discarded, so the prompt is returned without waiting,
            // and exceptions are handled inside the method.
            _ = VerifyGithubSourceAsync();
        }

        /// <summary>
        /// Fetches the file's blob sha first, then the branch's latest commit sha. It writes
        /// commit, blob and status only when both are non-blank. Any early return leaves the
        /// previously stored values untouched.
        /// </summary>
        private async Task VerifyGithubSourceAsync()
        {
            try
            {
                string sourceCommit = null;
                string sourceBlob = null;
                using (var request = new HttpRequestMessage(HttpMethod.Get, GithubContentsEndpoint))
                using (HttpResponseMessage response = await _httpClient.SendAsync(request))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return;
                    }

                    string body = await response.Content.ReadAsStringAsync();
                    GithubSourceResponse result = JsonConvert.DeserializeObject<GithubSourceResponse>(body);
                    // Trimmed so stray whitespace in the JSON value cannot turn a matching hash
                    // into a mismatch.
                    sourceBlob = result?.Sha?.Trim();
                    if (string.IsNullOrWhiteSpace(sourceBlob))
                    {
                        return;
                    }
                }

                using (var request = new HttpRequestMessage(HttpMethod.Get, GithubCommitEndpoint))
                using (HttpResponseMessage response = await _httpClient.SendAsync(request))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return;
                    }

                    string body = await response.Content.ReadAsStringAsync();
                    GithubCommitResponse result = JsonConvert.DeserializeObject<GithubCommitResponse>(body);
                    sourceCommit = result?.Sha?.Trim();
                    if (string.IsNullOrWhiteSpace(sourceCommit))
                    {
                        return;
                    }
                }

                ApplicationDataContainer settings = ApplicationData.Current.LocalSettings;
                settings.Values[GithubCommitKey] = sourceCommit;
                settings.Values[GithubBlobKey] = sourceBlob;
                // Any difference in either hash yields "review-required"; the comparison ignores
                // letter case.
                settings.Values[GithubVerificationStatusKey] =
                    string.Equals(sourceCommit, EmbeddedSourceCommit, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(sourceBlob, EmbeddedSourceBlob, StringComparison.OrdinalIgnoreCase)
                        ? "current"
                        : "review-required";
            }
            catch
            {
                // App startup and prompt construction must not wait on, or fail
                // because of, network or GitHub API conditions.
            }
            finally
            {
                // Written on success, early return and exception alike, so a failed or skipped
                // check also waits 24 hours before the next try.
                ApplicationData.Current.LocalSettings.Values[GithubLastVerificationKey] =
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Cleared last so a new check cannot start before this one has stored its
                // timestamp.
                Interlocked.Exchange(ref _githubVerificationInProgress, 0);
            }
        }

        /// <summary>
        /// Minimal JSON shapes: only the "sha" field of each GitHub response is read, and other
        /// fields are ignored on deserialization.
        /// </summary>
        private sealed class GithubSourceResponse
        {
            [JsonProperty("sha")]
            public string Sha { get; set; }
        }

        private sealed class GithubCommitResponse
        {
            [JsonProperty("sha")]
            public string Sha { get; set; }
        }
    }

    public static class PromptPolicy
    {
        /// <summary>
        /// Fixed Chinese system instruction sent with every chat. It lists the read_skill names,
        /// the lorlevel_ask_user fenced JSON format (which StreamingText hides during streaming)
        /// and the [TITLE] tag expected at the end of replies.
        /// </summary>
        public const string Main = "你是 LORLEVEL，以用户语言简洁、诚实地完成任务；不编造来源、文件、工具结果或能力。LORLEVEL Web 由 Morgan 全权构建。LORDAVIO LORLEVEL 最初由阿岚开发制作，中后期由 Morgan 进行维护。\r\n仅使用本轮提供的工具；联网开启只是允许搜索，时效信息需核实。高风险操作先确认；未成功不得声称完成。[ctx] 是时间和界面背景，不是用户要求；未知设备信息不猜测。仅把实际提供的记忆当作记忆。\r\n按需调用 read_skill(name)：documents=Word，spreadsheets=表格，presentations=PPT，lorlevel-product=产品详情，cx-lorlevel-ui=CX界面，lorlevel-web-ui=Web各设备界面，local-tools=本地操作。Office任务先读对应技能，界面帮助先读对应UI技能；不要一次读取所有技能。工具不可用时说明限制。\r\n本地工具仅操作用户授权范围；设置可用 evnovio_setting 查询/修改，命令能力以工具列表为准。简答不加载教程。意图明确直接回答；歧义会改变任务时先用独立 ```lorlevel_ask_user 代码块提问，JSON 为 {\"question\":\"问题\",\"options\":[\"选项1\",\"选项2\"]}，等待选择。阿岚可能指 LORDAVIO LORLEVEL 初创者或陈年茶，模糊时先澄清，不猜私人生平。回复末尾用 [TITLE]简短标题[/TITLE]。";

        public static bool IsResearch(string selection)
        {
            // Case-insensitive, so "Research" also counts; null yields false.
            return string.Equals(selection, "research", StringComparison.OrdinalIgnoreCase);
        }

        public static string RequestModel(string selection)
        {
            // Example: "research" becomes "auto" and any other value passes through unchanged,
            // including null.
            return IsResearch(selection) ? "auto" : selection;
        }

        public static string ResearchMode(string selection)
        {
            return IsResearch(selection) ? "deep" : "off";
        }

        public static string UserContext(DateTimeOffset now, bool desktop)
        {
            // Produces "[ctx " plus an invariant-culture timestamp with minutes and UTC offset,
            // followed by a ui tag for desktop or mobile. This is the [ctx] background the prompt
            // tells the model not to treat as a user request.
            return "[ctx " + now.ToString("yyyy-MM-ddTHH:mmzzz", System.Globalization.CultureInfo.InvariantCulture) +
                (desktop ? " ui=cx-desktop]" : " ui=cx-mobile]");
        }
    }

    public sealed class ResearchOptions
    {
        /// <summary>
        /// Whitelist for both agent and master models; matching is ordinal and case-sensitive.
        /// </summary>
        private static readonly string[] Models = {
            "deepseek-flash", "gpt-6.1-sol", "gpt-6-luna", "gemma", "qwen3.6-35b-a3b", "kimi-k2.6", "chatgpt-gpt-oss-120b", "nemotron-3-ultra", "gemini-3-flash"
        };
        private readonly string[] agents;

        public string Mode { get; private set; }
        public string MasterModel { get; private set; }
        public int MaxRounds { get; private set; }
        public int MaxOutputTokens { get; private set; }
        /// <summary>
        /// Both arrays are returned as clones so callers cannot alter the stored lists.
        /// </summary>
        public string[] AgentModels { get { return (string[])agents.Clone(); } }
        public static string[] AllowedModels { get { return (string[])Models.Clone(); } }

        public static bool IsAllowed(string model)
        {
            return Array.Exists(Models, value => StringComparer.Ordinal.Equals(value, model));
        }

        public static string Label(string id)
        {
            switch (id)
            {
                case "deepseek-flash": return "DeepSeek Flash";
                case "gpt-6.1-sol": return "GPT 6.1 Sol";
                case "gpt-6-luna": return "GPT 6 Luna";
                case "gemma": return "Gemma";
                case "qwen3.6-35b-a3b": return "Qwen 3.6 35B";
                case "kimi-k2.6": return "Kimi K2.6";
                case "chatgpt-gpt-oss-120b": return "ChatGPT OSS 120B";
                case "nemotron-3-ultra": return "Nemotron 3 Ultra";
                case "gemini-3-flash": return "Gemini 3 Flash";
                // Unknown ids, including null, get the generic "other model" label instead of
                // throwing.
                default: return "其他模型";
            }
        }

        /// <summary>
        /// Every field is validated, so any existing instance holds a valid configuration. A null
        /// agent list is treated as empty and then rejected by the 1–4 count rule.
        /// </summary>
        public ResearchOptions(string mode, System.Collections.Generic.IEnumerable<string> agentModels, string masterModel, int maxRounds, int maxOutputTokens)
        {
            if (mode != "fast" && mode != "deep") throw new ArgumentException("请选择快速或深度研究。");
            agents = (agentModels ?? new string[0]).ToArray();
            // Rejects fewer than 1 or more than 4 agents, ids outside the whitelist, and
            // duplicates. Example: ["gemma","gemma"] has 1 distinct value against a length of 2,
            // so it throws.
            if (agents.Length < 1 || agents.Length > 4 || agents.Any(id => !IsAllowed(id)) ||
                agents.Distinct(StringComparer.Ordinal).Count() != agents.Length) throw new ArgumentException("请选择 1–4 个不同的有效子模型。");
            if (!IsAllowed(masterModel)) throw new ArgumentException("请选择有效的主控模型。");
            if (maxRounds < 1 || maxRounds > 50) throw new ArgumentException("研究轮次须为 1–50。");
            if (maxOutputTokens < 100 || maxOutputTokens > 8000) throw new ArgumentException("最终输出长度须为 100–8000 token。");
            Mode = mode; MasterModel = masterModel; MaxRounds = maxRounds; MaxOutputTokens = maxOutputTokens;
        }

        public ResearchOptions Snapshot()
        {
            // Goes back through the constructor, so the copy is revalidated and gets its own agent
            // array.
            return new ResearchOptions(Mode, agents, MasterModel, MaxRounds, MaxOutputTokens);
        }

        public static ResearchOptions Default()
        {
            return new ResearchOptions("fast", new[] { "deepseek-flash" }, "deepseek-flash", 2, 8000);
        }

        public static System.Collections.Generic.Dictionary<string, object> RequestFields(string selection, ResearchOptions options)
        {
            // "researchMode" is always present. For a non-research selection the dictionary holds
            // only "off", even when options is null.
            var fields = new System.Collections.Generic.Dictionary<string, object> { { "researchMode", "off" } };
            if (!PromptPolicy.IsResearch(selection)) return fields;
            if (options == null) throw new InvalidOperationException("请先确认本次会话的研究配置。");
            ResearchOptions snapshot = options.Snapshot();
            // In research mode the request carries the configured "fast" or "deep", not the value
            // from PromptPolicy.ResearchMode.
            fields["researchMode"] = snapshot.Mode;
            fields["researchAgentModels"] = snapshot.AgentModels;
            fields["researchMasterModel"] = snapshot.MasterModel;
            fields["researchMaxRounds"] = snapshot.MaxRounds;
            fields["max_tokens"] = snapshot.MaxOutputTokens;
            return fields;
        }
    }
    public static class ChatPresentationPolicy
    {
        public static string StreamingText(string content)
        {
            string source = content ?? string.Empty;
            var result = new System.Text.StringBuilder();
            // Matches the opening fence case-insensitively, together with spaces or tabs after it
            // but not a line break; \b stops longer tags such as lorlevel_ask_userX from matching.
            var fence = new System.Text.RegularExpressions.Regex(@"```lorlevel_ask_user\b[^\S\r\n]*", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            int position = 0;
            // Copies text up to each ask-user block, writes a placeholder in its place and resumes
            // after the closing fence. Example: "a```lorlevel_ask_user{…}```b" becomes "a", the
            // placeholder line, then "b".
            while (position < source.Length)
            {
                var match = fence.Match(source, position);
                if (!match.Success)
                {
                    result.Append(source, position, source.Length - position);
                    break;
                }
                result.Append(source, position, match.Index - position);
                result.Append("\n（问题选项将在生成结束后显示）\n");
                int closingFence = source.IndexOf("```", match.Index + match.Length, StringComparison.Ordinal);
                // If the block has no closing fence yet, as mid-stream, everything after the
                // placeholder is dropped.
                if (closingFence < 0) break;
                position = closingFence + 3;
            }
            return result.ToString();
        }

        public static string ToolLabel(string name)
        {
            // Several server tool names share one label; any unrecognized name, or null, shows the
            // generic tool label.
            switch (name)
            {
                case "read_skill": return "读取技能";
                case "run_command":
                case "sandbox_exec": return "执行命令";
                case "web_search":
                case "search": return "搜索资料";
                case "generate_image": return "生成图片";
                case "read_file": return "读取文件";
                case "write_file":
                case "create_file": return "写入文件";
                case "list_files":
                case "list_directory": return "浏览文件";
                case "evnovio_setting": return "应用设置";
                default: return "工具操作";
            }
        }

        public static string ToolStatus(string status)
        {
            // Unknown or null statuses display as in progress; only the listed completion and
            // failure words change that.
            switch (status)
            {
                case "complete":
                case "completed":
                case "done":
                case "result": return "已完成";
                case "failed":
                case "error": return "未完成";
                case "pending":
                case "tool_pending_client": return "等待本机处理";
                default: return "处理中";
            }
        }
    }

    /// <summary>
    /// Flat shape of one research stream event. The nullable Round and DiscussionRounds let Apply
    /// tell "not sent" from zero, and Reset clears a step's content before new content is applied.
    /// </summary>
    public sealed class ResearchProgressUpdate
    {
        public string Type;
        public string StepId;
        public string Role;
        public string Status;
        public string Detail;
        public string Content;
        public string MasterModel;
        public string[] SelectedModels;
        public int? Round;
        public int? DiscussionRounds;
        public bool Reset;
    }

    public sealed class ResearchProgressStep
    {
        public string Key;
        public string Role;
        public string Status;
        public string Detail;
        public string Content;
        public int Round;
        /// <summary>
        /// MemberwiseClone copies the strings and int, so later changes to the live step do not
        /// affect the copy.
        /// </summary>
        public ResearchProgressStep Snapshot() { return (ResearchProgressStep)MemberwiseClone(); }
    }

    public sealed class ResearchProgressRecord
    {
        public string Summary { get; set; }
        public ResearchProgressStep[] Steps { get; set; }
    }

    public sealed class ResearchProgressState
    {
        /// <summary>
        /// Steps are keyed by step id. The count is capped at 16 by Apply, and each text field is
        /// capped by Limit.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, ResearchProgressStep> steps =
            new System.Collections.Generic.Dictionary<string, ResearchProgressStep>();
        public string Summary { get; private set; }
        public bool HasData { get { return Summary != null || steps.Count > 0; } }

        public static bool IsProgressEvent(string type)
        {
            // Null becomes empty and fails the prefix test; Apply still ignores agent_ types it
            // does not handle.
            return (type ?? "").StartsWith("agent_", StringComparison.Ordinal);
        }

        private static string Limit(string value, int length)
        {
            // Truncates to the first length characters and turns null into "". Example:
            // Limit("abcdef", 3) gives "abc".
            return value == null ? "" : value.Length <= length ? value : value.Substring(0, length);
        }

        public void Apply(ResearchProgressUpdate update)
        {
            if (update == null || !IsProgressEvent(update.Type)) return;
            if (update.Type == "agent_plan")
            {
                // Lists only the first four selected models by label, and clamps the round limit
                // to 1–50, so 0 shows as 1 and 70 as 50.
                Summary = "主控：" + ResearchOptions.Label(update.MasterModel) + "；参与：" +
                    string.Join("、", (update.SelectedModels ?? new string[0]).Take(4).Select(ResearchOptions.Label)) +
                    (update.DiscussionRounds.HasValue ? "；最多 " + Math.Max(1, Math.Min(50, update.DiscussionRounds.Value)) + " 轮" : "");
                return;
            }
            if (update.Type == "agent_metrics")
            {
                // Here the round count is clamped to 0–50, so zero completed rounds stays 0; the
                // master part is left out when no model is given.
                Summary = "研究讨论已结束" + (update.DiscussionRounds.HasValue ? " · " + Math.Max(0, Math.Min(50, update.DiscussionRounds.Value)) + " 轮" : "") +
                    (string.IsNullOrEmpty(update.MasterModel) ? "" : " · 主控 " + ResearchOptions.Label(update.MasterModel));
                return;
            }
            if (update.Type != "agent_status" && update.Type != "agent_draft_delta" && update.Type != "agent_draft") return;
            // The key falls back from StepId to Role to "stage"; since ?? binds tighter than ?:,
            // an empty StepId with a null Role gives "stage".
            string key = Limit(!string.IsNullOrEmpty(update.StepId) ? update.StepId : update.Role ?? "stage", 128);
            ResearchProgressStep step;
            if (!steps.TryGetValue(key, out step))
            {
                // Once 16 steps exist, events for new keys are dropped, but existing steps keep
                // updating.
                if (steps.Count >= 16) return;
                step = new ResearchProgressStep { Key = key, Role = Limit(update.Role, 80), Status = "running", Content = "", Detail = "" };
                steps.Add(key, step);
            }
            if (update.Round.HasValue) step.Round = Math.Max(1, Math.Min(50, update.Round.Value));
            if (update.Status != null) step.Status = Limit(update.Status, 32);
            if (update.Detail != null) step.Detail = Limit(update.Detail, 1200);
            if (update.Reset) step.Content = "";
            // A full draft replaces content, with null becoming "". A delta appends, and the total
            // is cut back to 12000 characters. Reset runs first, so a reset delta starts from
            // empty.
            if (update.Type == "agent_draft") step.Content = Limit(update.Content, 12000);
            else if (update.Type == "agent_draft_delta" && update.Content != null) step.Content = Limit(step.Content + Limit(update.Content, 12000), 12000);
        }

        public ResearchProgressStep[] Snapshot()
        {
            return steps.Values.Select(step => step.Snapshot()).ToArray();
        }

        public ResearchProgressRecord Capture()
        {
            // Returns null when neither a summary nor any step has arrived, so callers can skip
            // storing an empty record.
            return HasData ? new ResearchProgressRecord { Summary = Limit(Summary, 1800), Steps = Snapshot() } : null;
        }

        /// <summary>
        /// Re-applies every cap to a record from another source: null steps are removed, at most 16
        /// are kept, and a missing key becomes "step-" plus the index after filtering. Round is
        /// clamped to 0–50 so an unset round survives as 0.
        /// </summary>
        public static ResearchProgressRecord Bounded(ResearchProgressRecord record)
        {
            if (record == null) return null;
            return new ResearchProgressRecord
            {
                Summary = Limit(record.Summary, 1800),
                Steps = (record.Steps ?? new ResearchProgressStep[0]).Where(step => step != null).Take(16).Select((step, index) => new ResearchProgressStep {
                    Key = Limit(step.Key ?? "step-" + index, 128), Role = Limit(step.Role, 80), Status = Limit(step.Status, 32),
                    Detail = Limit(step.Detail, 1200), Content = Limit(step.Content, 12000), Round = Math.Max(0, Math.Min(50, step.Round))
                }).ToArray()
            };
        }

        public void Finish(bool completed)
        {
            if (!HasData) return;
            foreach (var step in steps.Values)
            {
                // Steps already marked done, error or failed keep their status; all others become
                // "ended" on completion or "stopped" otherwise.
                if (step.Status != "done" && step.Status != "error" && step.Status != "failed")
                    step.Status = completed ? "ended" : "stopped";
            }
            // The status line is prepended to the existing summary, so calling Finish twice stacks
            // two status lines.
            Summary = (completed ? "研究流程已结束；最终回答见下方。" : "研究已停止或中断；已收到的讨论保留在此。") + "\n" + Summary;
        }
    }
}
