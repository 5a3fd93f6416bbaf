using System;
using System.IO;
using Xunit;

namespace BelleNix.Tests
{
    public class CommandBridgeTests
    {
        [Fact]
        public void RequestFileIsAnsweredWithOutputAndExitCode()
        {
            using (var bridge = new HelperBridge())
            {
                bridge.StartHelper();
                // Waiting for the heartbeat first ensures the helper is running before the request
                // file appears.
                Assert.True(CommandEngine.ReadJsonLong(bridge.WaitFor("heartbeat.json"), "build") > 0);
                // One command writes to stdout and to stderr and exits 3. The two streams come
                // back apart, and exit 3 is a result, not an error.
                string response = bridge.Request("r1", "{\"id\":\"r1\",\"command\":\"echo \\\"hello\\\"; pwd; echo oops 1>&2; exit 3\",\"cwd\":\"" + bridge.Root + "\",\"timeoutMs\":5000,\"elevated\":false}");
                Assert.Equal(3, CommandEngine.ReadJsonInt(response, "exitCode"));
                // The pwd output proves that cwd was applied.
                Assert.Equal("hello\n" + bridge.Root + "\n", CommandEngine.ReadJsonField(response, "stdout"));
                Assert.Equal("oops\n", CommandEngine.ReadJsonField(response, "stderr"));
                Assert.Null(CommandEngine.ReadJsonField(response, "error"));
            }
        }

        [Fact]
        public void TimeoutKillsTheWholeCommandTree()
        {
            HelperBridge.UseStubs();
            string pidFile = Path.GetTempFileName();
            // sleep runs in the background and its pid goes to a file. wait keeps the shell alive
            // until the timeout, so the check is on a grandchild, not the shell.
            string response = CommandEngine.Execute(new CommandRequest { Id = "t1", Command = "sleep 30 & echo $! > " + pidFile + "; wait", TimeoutMs = 1000 });
            // A timeout of 1000 ms is reported as 1 秒.
            Assert.StartsWith("命令执行超时（1 秒）", CommandEngine.ReadJsonField(response, "error"));
            // Reads /proc, so this test needs Linux.
            string stat = "/proc/" + File.ReadAllText(pidFile).Trim() + "/stat";
            // Gone, or a zombie waiting to be reaped: either way no longer running.
            Assert.True(!File.Exists(stat) || File.ReadAllText(stat).Contains(") Z "));
            File.Delete(pidFile);
        }

        [Fact]
        public void EmptyCommandAnswersAnError()
        {
            // A command of only whitespace counts as empty.
            Assert.Equal("命令不能为空。", CommandEngine.ReadJsonField(CommandEngine.Execute(new CommandRequest { Id = "e1", Command = " " }), "error"));
        }

        [Fact]
        public void CancelFileStopsTheRunningCommand()
        {
            using (var bridge = new HelperBridge())
            {
                bridge.StartHelper();
                bridge.Send("c1.req", "{\"id\":\"c1\",\"command\":\"sleep 30\",\"timeoutMs\":60000}");
                // Gives the command time to start, so the cancel stops a running command and not a
                // queued one.
                System.Threading.Thread.Sleep(1500);
                bridge.Send("c1.cancel", "{\"id\":\"c1\"}");
                // The cancel must answer within 8 s, long before the 60 s timeout.
                Assert.Equal("命令已取消。", CommandEngine.ReadJsonField(bridge.WaitFor("c1.resp.json", 8000), "error"));
            }
        }

        [Fact]
        public void HelperExitEndsTheHelperAndItsHeartbeat()
        {
            using (var bridge = new HelperBridge())
            {
                var helper = bridge.StartHelper();
                bridge.Send("x1.req", "{\"id\":\"x1\",\"action\":\"helper:exit\"}");
                Assert.True(helper.WaitForExit(10000));
                Assert.False(File.Exists(Path.Combine(bridge.Folder, "heartbeat.json")));
            }
        }

        [Fact]
        public void ElevatedRequestIsAnsweredByTheAdminHelper()
        {
            using (var bridge = new HelperBridge())
            {
                bridge.StartHelper();
                string response = bridge.Request("a1", "{\"id\":\"a1\",\"command\":\"echo elevated\",\"timeoutMs\":5000,\"elevated\":true}");
                Assert.Equal("elevated\n", CommandEngine.ReadJsonField(response, "stdout"));
                Assert.True(CommandEngine.ReadJsonBool(bridge.WaitFor("admin/adminheartbeat.json"), "elevated"));
            }
        }

        [Fact]
        public void RefusedElevationWritesTheMarkerAndTellsTheApp()
        {
            using (var bridge = new HelperBridge())
            {
                // This helper cannot elevate. The app gets elevationRequired, a marker file is
                // written, and no request is passed to admin/.
                bridge.StartHelper(asNobody: true);
                string response = bridge.Request("d1", "{\"id\":\"d1\",\"command\":\"echo never\",\"timeoutMs\":5000,\"elevated\":true}");
                Assert.True(CommandEngine.ReadJsonBool(response, "elevationRequired"));
                Assert.NotNull(bridge.WaitFor("admin/elevation_denied.json", 1000));
                Assert.False(File.Exists(Path.Combine(bridge.Folder, "admin", "d1.req.json")));
            }
        }

        [Fact]
        public void AdminModeIsKeptAcrossRestartsAndSendsCommandsToTheAdminHelper()
        {
            using (var bridge = new HelperBridge())
            {
                var helper = bridge.StartHelper();
                // Admin mode is stored, so after the restart a request with elevated false still
                // runs as uid 0.
                Assert.True(CommandEngine.ReadJsonBool(bridge.Request("m1", "{\"id\":\"m1\",\"action\":\"adminmode:set\",\"enabled\":true}"), "enabled"));
                bridge.Send("m2.req", "{\"id\":\"m2\",\"action\":\"helper:exit\"}");
                Assert.True(helper.WaitForExit(10000));

                bridge.StartHelper();
                Assert.True(CommandEngine.ReadJsonBool(bridge.Request("m3", "{\"id\":\"m3\",\"action\":\"adminmode:get\"}"), "enabled"));
                Assert.Equal("0\n", CommandEngine.ReadJsonField(bridge.Request("m4", "{\"id\":\"m4\",\"command\":\"id -u\",\"elevated\":false}"), "stdout"));
                Assert.NotNull(bridge.WaitFor("admin/adminheartbeat.json", 1000));
            }
        }

        [Fact]
        public void AutoStartIsSetInTheRunKeyAndReadBack()
        {
            using (var bridge = new HelperBridge())
            {
                bridge.StartHelper();
                Assert.True(CommandEngine.ReadJsonBool(bridge.Request("s1", "{\"id\":\"s1\",\"action\":\"autostart:set\",\"enabled\":true}"), "enabled"));
                Assert.True(CommandEngine.ReadJsonBool(bridge.Request("s2", "{\"id\":\"s2\",\"action\":\"autostart:get\"}"), "enabled"));
                Assert.False(CommandEngine.ReadJsonBool(bridge.Request("s3", "{\"id\":\"s3\",\"action\":\"autostart:set\",\"enabled\":false}"), "enabled"));
                Assert.Equal("未知操作：nope", CommandEngine.ReadJsonField(bridge.Request("s4", "{\"id\":\"s4\",\"action\":\"nope\"}"), "error"));
            }
        }

        [Fact]
        public void LeaseRulesDecideWhenTheHelperExits()
        {
            DateTime now = DateTime.UtcNow, ownerStarted = now.AddMinutes(-10);
            // Baseline: a lease 2 s old from an owner started 10 minutes ago keeps the helper.
            // Each case below changes one input from it.
            Assert.False(AppLifetimeMonitor.LeaseMustExit(false, false, now.AddSeconds(-2), now, ownerStarted));
            Assert.True(AppLifetimeMonitor.LeaseMustExit(true, false, now.AddSeconds(-2), now, ownerStarted));
            // A pid reused by a process started after the lease was published.
            Assert.True(AppLifetimeMonitor.LeaseMustExit(false, false, now.AddSeconds(-2), now, now.AddSeconds(-1)));
            // A lease stamped 6 s in the future also ends the helper.
            Assert.True(AppLifetimeMonitor.LeaseMustExit(false, false, now.AddSeconds(6), now, ownerStarted));
            // Only a resident app must keep its lease fresh within 60 s.
            Assert.True(AppLifetimeMonitor.LeaseMustExit(false, true, now.AddSeconds(-61), now, ownerStarted));
            Assert.False(AppLifetimeMonitor.LeaseMustExit(false, false, now.AddSeconds(-61), now, ownerStarted));
        }
    }
}
