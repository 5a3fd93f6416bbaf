using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EVNOVIO.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EVNOVIO.Tests
{
    // The singleton's events are shared, so these tests run one after another.
    [Collection("ChatService events")]
    public class ChatServiceToolTests
    {
        private sealed class ToolRun : IDisposable
        {
            public readonly Guid StreamId = Guid.NewGuid();
            public readonly List<string> Asked = new List<string>();
            public readonly List<ChatMessage> History = new List<ChatMessage>();
            public readonly List<string> Steps = new List<string>();
            private readonly ChatService _service = ChatService.Instance;
            private readonly ToolPermissionDecision _decision;

            public ToolRun(ToolPermissionDecision decision)
            {
                _decision = decision;
                _service.OnToolPermissionRequested += Ask;
                _service.OnToolHistoryMessage += Record;
                _service.OnEventReceived += Step;
            }

            private Task<ToolPermissionDecision> Ask(string tool, string description, string detail)
            {
                Asked.Add(tool + "|" + description + "|" + detail);
                return Task.FromResult(_decision);
            }
            private void Record(Guid id, ChatMessage message) { if (id == StreamId) History.Add(message); }
            private void Step(Guid id, ChatEvent e) { if (id == StreamId) Steps.Add(e.Tool + ":" + e.Status); }

            public Task<string> RunAsync(string tool, JToken parameters, Guid? streamId = null) =>
                _service.HandlePendingClientToolAsync(streamId ?? StreamId, "session", new ChatEvent
                {
                    Type = "tool_pending_client", Tool = tool, ToolCallId = "call-" + History.Count, RequestId = "req", Parameters = parameters
                }, CancellationToken.None);

            public void Dispose()
            {
                _service.OnToolPermissionRequested -= Ask;
                _service.OnToolHistoryMessage -= Record;
                _service.OnEventReceived -= Step;
            }
        }

        [Fact]
        public async Task DeniedSensitiveToolIsNotRunAndTheRefusalIsSentBack()
        {
            using var run = new ToolRun(ToolPermissionDecision.Denied);
            var script = new string('x', 100);

            var artifact = await run.RunAsync("sandbox_exec", new JObject { ["script"] = script });

            Assert.Null(artifact);
            Assert.Equal("sandbox_exec|执行 PowerShell 脚本：\n" + new string('x', 80) + "…\n（在客户端电脑上真实执行，请确认脚本安全）|" + script, Assert.Single(run.Asked));
            var result = Assert.Single(run.History);
            Assert.Equal(("tool", "call-0"), (result.Role, result.ToolCallId));
            var sent = JObject.Parse(result.Content.Substring("[sandbox_exec] ".Length));
            Assert.Equal(("denied", false), (sent.Value<string>("permission_decision"), sent.Value<bool>("executed")));
            Assert.Equal(new[] { "sandbox_exec:calling", "sandbox_exec:error" }, run.Steps);
        }

        [Fact]
        public async Task ToolPermissionIsAnsweredByThePageThatStreamsNotByTheLastOpened()
        {
            using var run = new ToolRun(ToolPermissionDecision.Denied);
            Func<string, string, string, Task<ToolPermissionDecision>> idlePage = (tool, description, detail) => Task.FromResult(ToolPermissionDecision.Ignored);
            ChatService.Instance.OnToolPermissionRequested += idlePage;
            try { await run.RunAsync("delete_file", new JObject { ["file_id"] = "a.txt" }); }
            finally { ChatService.Instance.OnToolPermissionRequested -= idlePage; }

            Assert.Contains("\"permission_decision\":\"denied\"", Assert.Single(run.History).Content);
        }

        [Fact]
        public async Task ARefusalAnswersTheStreamsLaterSensitiveToolsWithoutAsking()
        {
            using var run = new ToolRun(ToolPermissionDecision.TimedOut);

            await run.RunAsync("delete_file", new JObject { ["file_id"] = "a.txt" });
            await run.RunAsync("write_file", new JObject { ["file_id"] = "b.txt" });
            await run.RunAsync("write_file", new JObject { ["file_id"] = "b.txt" }, Guid.NewGuid());

            Assert.Equal(new[] { "delete_file|删除文件：a.txt（工作目录内，不可撤销）|", "write_file|写入文件：b.txt（工作目录）|" }, run.Asked);
            Assert.All(run.History, message => Assert.Contains("\"permission_decision\":\"timed_out\"", message.Content));
        }

        [Fact]
        public async Task ToolParametersArriveAsAnObjectOrAsJsonText()
        {
            using var run = new ToolRun(ToolPermissionDecision.Ignored);

            await run.RunAsync("copy_file", "{\"from\":\"a.docx\",\"to\":\"b.docx\"}", Guid.NewGuid());
            await run.RunAsync("copy_file", "not json", Guid.NewGuid());
            await run.RunAsync("edit_file", "[1]", Guid.NewGuid());
            await run.RunAsync("evnovio_setting", new JObject { ["action"] = "set", ["name"] = "custom_api", ["value"] = "x" }, Guid.NewGuid());
            await run.RunAsync("Evnovio_Setting", new JObject { ["action"] = "set", ["name"] = "custom_api", ["value"] = "y" }, Guid.NewGuid());

            Assert.Equal(new[]
            {
                "copy_file|复制文件：a.docx → b.docx（工作目录）|",
                "copy_file|复制文件：? → ?（工作目录）|",
                "edit_file|修改文件：?（工作目录）|",
                "evnovio_setting|修改应用设置：custom_api = x（涉及联网同步，请确认）|",
                "Evnovio_Setting|修改应用设置：custom_api = y（涉及联网同步，请确认）|"
            }, run.Asked);
        }

        [Fact]
        public async Task OnlyClientToolsRunAndReadingAsksNoPermission()
        {
            using var run = new ToolRun(ToolPermissionDecision.Denied);

            await run.RunAsync("run_command", new JObject { ["command"] = "dir" });
            await run.RunAsync("read_file", new JObject { ["file_id"] = "a.txt" });

            Assert.Empty(run.Asked);
            Assert.Contains("\"error_code\":\"UNKNOWN_TOOL\"", run.History[0].Content);
        }
    }
}
