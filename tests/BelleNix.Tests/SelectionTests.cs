using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace BelleNix.Tests
{
    [Collection("BridgeDirectory")]
    public class SelectionTests
    {
        [Fact]
        public void SubmittedRequestIsWrittenAndItsAnswerShownInTheResultWindow()
        {
            using (var bridge = new HelperBridge())
            {
                CommandEngine.BridgeDirectory = bridge.Folder;
                string selection = Path.Combine(bridge.Folder, "Selection");
                OnUiThread(() =>
                {
                    // The request file must exist when this call returns, because it is read
                    // straight away.
                    SelectionHookService.SubmitRequest("explain", "量子 entanglement", new Point(100, 100), "auto", "en", false);
                    string request = Directory.GetFiles(selection, "*.req.json").Single();
                    string json = File.ReadAllText(request);
                    Assert.Equal("explain", CommandEngine.ReadJsonField(json, "action"));
                    Assert.Equal("量子 entanglement", CommandEngine.ReadJsonField(json, "text"));
                    string id = CommandEngine.ReadJsonField(json, "id");
                    // The file is named after the request id, and the answer files below reuse
                    // that id.
                    Assert.Equal(id + ".req.json", Path.GetFileName(request));

                    // The app's side: a partial answer, then the final one in markdown.
                    SelectionResultForm form = Application.OpenForms.OfType<SelectionResultForm>().Single();
                    RichTextBox box = Controls(form).OfType<RichTextBox>().Single();
                    // A partial answer is shown first. The final one replaces it, with markdown
                    // reduced to text: "## 量子纠缠\n**两个**…" becomes "量子纠缠\n两个…".
                    File.WriteAllText(Path.Combine(selection, id + ".partial.json"), "{\"content\":\"量子纠\"}");
                    // The form picks up files through UI-thread events, so the message loop must
                    // be pumped.
                    Assert.True(PumpUntil(() => box.Text == "量子纠"));
                    File.WriteAllText(Path.Combine(selection, id + ".resp.json"),
                        "{\"id\":\"" + id + "\",\"success\":true,\"content\":\"## 量子纠缠\\n**两个**粒子的状态 `相关`\",\"error\":\"\"}");
                    Assert.True(PumpUntil(() => box.Text == "量子纠缠\n两个粒子的状态 相关"));
                    form.SafeClose();
                });
            }
        }

        [Fact]
        public void LanguageDialogKeepsTheLastLanguagesPicked()
        {
            try
            {
                OnUiThread(() =>
                {
                    string chosen = null;
                    using (var first = new SelectionLanguageForm())
                    {
                        // BeginInvoke runs this after the dialog is up. chosen is checked right
                        // after ShowForLanguages, so the callback has run by then.
                        first.Shown += (s, e) => first.BeginInvoke(new Action(() =>
                        {
                            ComboBox[] combos = Controls(first).OfType<ComboBox>().ToArray();
                            combos[0].SelectedIndex = combos[0].FindStringExact("日语");
                            combos[1].SelectedIndex = combos[1].FindStringExact("法语");
                            first.AcceptButton.PerformClick();
                        }));
                        first.ShowForLanguages(new Point(50, 50), (input, output) => chosen = input + ">" + output);
                    }
                    Assert.Equal("ja>fr", chosen);
                    using (var second = new SelectionLanguageForm())
                    {
                        // Accepted without changes, so the result can only come from the languages
                        // remembered from the first dialog.
                        second.Shown += (s, e) => second.BeginInvoke(new Action(() => second.AcceptButton.PerformClick()));
                        second.ShowForLanguages(new Point(50, 50), (input, output) => chosen = "again " + input + ">" + output);
                    }
                    Assert.Equal("again ja>fr", chosen);
                });
            }
            finally
            {
                // Removes the stored choices so the test leaves the user's settings as they were.
                // Passing false means no exception if a value is missing.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Program.SettingsSubKey, true))
                {
                    key?.DeleteValue("SelectionInputLang", false);
                    key?.DeleteValue("SelectionOutputLang", false);
                }
            }
        }

        [Fact]
        public void SelectionStateIsSetAndKeptAcrossRestarts()
        {
            using (var bridge = new HelperBridge())
            {
                var helper = bridge.StartHelper();
                string set = bridge.Request("s1", "{\"id\":\"s1\",\"action\":\"selection:set\",\"explain\":true,\"translate\":false}");
                Assert.True(CommandEngine.ReadJsonBool(set, "explain"));
                Assert.False(CommandEngine.ReadJsonBool(set, "translate"));
                // The low-level mouse hook is user32: wanted, but not running on Linux.
                Assert.False(CommandEngine.ReadJsonBool(set, "running"));
                // Setting the state creates the Selection folder the app writes to.
                Assert.True(Directory.Exists(Path.Combine(bridge.Folder, "Selection")));
                bridge.Send("s2.req", "{\"id\":\"s2\",\"action\":\"helper:exit\"}");
                Assert.True(helper.WaitForExit(10000));

                bridge.StartHelper();
                string get = bridge.Request("s3", "{\"id\":\"s3\",\"action\":\"selection:get\"}");
                Assert.True(CommandEngine.ReadJsonBool(get, "explain"));
                Assert.False(CommandEngine.ReadJsonBool(get, "translate"));
            }
        }

        [Fact]
        public void UiaWorkerAnswersARequestFile()
        {
            using (var bridge = new HelperBridge())
            {
                string work = Path.Combine(bridge.Root, "SelectionUia");
                Directory.CreateDirectory(work);
                File.WriteAllText(Path.Combine(work, "q1.req.json"), "{\"id\":\"q1\",\"hwnd\":4242}");
                var info = new ProcessStartInfo(HelperBridge.HelperExe, Program.UiaModeArgument + " worker \"" + work + "\" " + Process.GetCurrentProcess().Id) { UseShellExecute = false };
                using (Process worker = Process.Start(info))
                {
                    // It leaves 3 s after its last request.
                    Assert.True(worker.WaitForExit(15000));
                    Assert.Equal(0, worker.ExitCode);
                }
                // No UI Automation in Mono: the query fails and the answer says so.
                Assert.Equal("{\"ok\":false}", File.ReadAllText(Path.Combine(work, "q1.resp.json")));
                // The worker removes each request it answers.
                Assert.False(File.Exists(Path.Combine(work, "q1.req.json")));
            }
        }

        internal static void OnUiThread(Action action)
        {
            Exception failure = null;
            // Windows Forms needs an STA thread. An exception is caught there and rethrown here
            // with its stack, so the test fails instead of the thread.
            var thread = new Thread(() =>
            {
                try { action(); }
                catch (Exception ex) { failure = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Pumps messages every 20 ms for up to 10 s. On timeout it returns false, so the assert
        /// reports it.
        /// </summary>
        private static bool PumpUntil(Func<bool> done)
        {
            for (int waited = 0; waited < 10000; waited += 20)
            {
                Application.DoEvents();
                if (done()) return true;
                Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>
        /// Depth-first, each control before its children.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandchild in Controls(child)) yield return grandchild;
            }
        }
    }
}
