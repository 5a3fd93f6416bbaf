/*
 * Shows a modal dialog for configuring research and returns the chosen ResearchOptions, or null
 * when the user does not apply. When the dialog opens, it asks the server which models are
 * disabled and only then fills the coordinator list and the discussion-model checkboxes. A shared
 * loaded flag, a validate routine and a cancellation token tie the async load, the UI events and
 * the closing of the dialog together. The Apply button is enabled only when loading has succeeded,
 * 1 to 4 discussion models are checked, a coordinator is selected and consent is ticked. The
 * account passed in is compared with the current account context both before the lists are filled
 * and again when Apply is clicked.
 */
using EVNOVIO.Models;
using EVNOVIO.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;

namespace EVNOVIO.Views
{
    internal static class ResearchSettingsDialog
    {
        /// <summary>
        /// A null previous falls back to ResearchOptions.Default(). The result is null when the
        /// dialog closes any way other than a successful Apply.
        /// </summary>
        public static async Task<ResearchOptions> ShowAsync(ResearchOptions previous, string account)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = UiText.Get("只对当前会话明确选择的研究模式生效；智能模型仍使用 Flash。", "Applies only to research explicitly selected for this conversation; Smart Model still uses Flash.", "僅對目前對話明確選擇的研究模式生效；智慧模型仍使用 Flash。"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });

            var mode = new ComboBox { Header = UiText.Get("研究方式", "Research mode", "研究方式"), HorizontalAlignment = HorizontalAlignment.Stretch };
            mode.Items.Add(new ComboBoxItem { Content = UiText.Get("快速研究", "Quick research", "快速研究"), Tag = "fast" });
            mode.Items.Add(new ComboBoxItem { Content = UiText.Get("深度研究", "Deep research", "深度研究"), Tag = "deep" });
            // Only the exact string "deep" selects index 1. Any other mode value, including null,
            // selects quick research.
            mode.SelectedIndex = (previous ?? ResearchOptions.Default()).Mode == "deep" ? 1 : 0;
            panel.Children.Add(mode);
            var master = new ComboBox { Header = UiText.Get("主控（整理最终回答）", "Coordinator (prepares the final answer)", "主控（整理最終回答）"), HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 12, 0, 0) };
            panel.Children.Add(master);
            panel.Children.Add(new TextBlock { Text = UiText.Get("参与讨论的子模型（1–4 个）", "Discussion models (1–4)", "參與討論的子模型（1–4 個）"), Margin = new Thickness(0, 14, 0, 4) });
            var choices = new StackPanel();
            panel.Children.Add(choices);
            // initial supplies every later default: the round count, the token limit, the checked
            // discussion models and the coordinator.
            var checks = new List<CheckBox>(); var initial = previous ?? ResearchOptions.Default();
            var roundLabel = new TextBlock(); panel.Children.Add(roundLabel);
            // Minimum and Maximum are set before Value in the initializer, so a stored MaxRounds
            // outside 1–50 is coerced into that range by the slider.
            var rounds = new Slider { Minimum = 1, Maximum = 50, StepFrequency = 1, Value = initial.MaxRounds };
            AutomationProperties.SetName(rounds, UiText.Get("研究轮次上限，1至50轮", "Research round limit, 1 to 50 rounds", "研究輪次上限，1 至 50 輪"));
            Action updateRounds = () => roundLabel.Text = UiText.Format("最多 {0} 轮讨论（主控可提前结束）", "Up to {0} discussion rounds (the coordinator may finish early)", "最多 {0} 輪討論（主控可提前結束）", (int)rounds.Value);
            // updateRounds is called once directly so the label shows the starting value before
            // the user moves the slider.
            rounds.ValueChanged += (s, e) => updateRounds(); updateRounds(); panel.Children.Add(rounds);
            var output = new ComboBox { Header = UiText.Get("最终回答输出长度上限", "Final answer token limit", "最終回答輸出長度上限"), HorizontalAlignment = HorizontalAlignment.Stretch };
            // The stored limit is merged into the presets, then deduplicated and sorted. For
            // example, a stored 3000 appears between 2000 and 4000 and is selected, while a stored
            // 4000 is not listed twice. The int Tag is read back when Apply is clicked.
            foreach (var n in new[] { 1000, 2000, 4000, 6000, 8000, initial.MaxOutputTokens }.Distinct().OrderBy(n => n))
            {
                var item = new ComboBoxItem { Content = UiText.Format("{0} token", "{0} tokens", "{0} token", n), Tag = n };
                output.Items.Add(item);
                if (n == initial.MaxOutputTokens) output.SelectedItem = item;
            }
            panel.Children.Add(output);
            panel.Children.Add(new TextBlock { Text = UiText.Get("每个模型的发言、主控判断和最终回答都会消耗额度；轮次越多通常花费越高。输出长度不是总费用上限。服务端在模型不可用时可能使用备用模型，实际过程会显示在研究进度中。", "Each model contribution, coordinator decision and final answer consumes usage; more rounds usually cost more. The output limit is not a total spending limit. The server may use a fallback when a model is unavailable; the actual process appears in research progress.", "每個模型的發言、主控判斷和最終回答都會消耗額度；輪次越多通常花費越高。輸出長度不是總費用上限。伺服器在模型無法使用時可能使用備用模型，實際過程會顯示在研究進度中。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 8) });
            var consent = new CheckBox { Content = new TextBlock { Text = UiText.Get("我已确认模型、轮次及额外用量", "I acknowledge the models, round limit and additional usage", "我已確認模型、輪次及額外用量"), TextWrapping = TextWrapping.Wrap } };
            panel.Children.Add(consent);
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(status);
            var retry = new Button { Content = UiText.Get("重新检查模型", "Check models again", "重新檢查模型"), Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(retry);
            var dialog = new ContentDialog
            {
                Title = UiText.Get("配置研究模式", "Configure research", "設定研究模式"),
                PrimaryButtonText = UiText.Get("应用研究配置", "Apply research settings", "套用研究設定"),
                SecondaryButtonText = UiText.Get("取消", "Cancel", "取消"),
                IsPrimaryButtonEnabled = false,
                Content = new ScrollViewer
                {
                    Content = panel,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    MaxHeight = Math.Max(200, Window.Current.Bounds.Height - 220)
                }
            };
            // Set only by the primary-button handler, and cleared there again if building the
            // options fails.
            ResearchOptions selected = null;
            bool loaded = false;
            // Closing the dialog cancels this token, which aborts an in-flight availability
            // request. The source is disposed when the method returns.
            using var cts = new CancellationTokenSource();
            dialog.Closed += (s, e) => cts.Cancel();
            // Recomputes whether Apply is allowed. The status line is rewritten only after loading
            // has succeeded, so loading and error messages are not overwritten.
            Action validate = () =>
            {
                int count = checks.Count(c => c.IsChecked == true);
                dialog.IsPrimaryButtonEnabled = loaded &&
                    count >= 1 && count <= 4 && master.SelectedItem != null &&
                    consent.IsChecked == true;
                if (loaded)
                    status.Text = count > 4
                        ? UiText.Get("最多选择 4 个子模型，请取消多余选择。", "Choose up to 4 discussion models. Deselect the extras.", "最多選擇 4 個子模型，請取消多餘選擇。")
                        : count == 0
                            ? UiText.Get("至少选择一个子模型，不会自动替换为 Pro。", "Select at least one discussion model. Pro will not be substituted automatically.", "至少選擇一個子模型，不會自動替換為 Pro。")
                            : UiText.Format("已选 {0} 个子模型；取消不会更改当前模式。", "Selected {0} discussion model(s); cancelling will not change the current mode.", "已選 {0} 個子模型；取消不會變更目前模式。", count);
            };
            Func<Task> load = async () =>
            {
                // loaded is reset first so that Apply is disabled while a retry is running.
                loaded = false; validate();
                retry.IsEnabled = false; status.Text = UiText.Get("正在检查服务器模型状态…", "Checking server model availability…", "正在檢查伺服器模型狀態…");
                try
            {
                string server = ServerConfig.GetServerUrl().TrimEnd('/');
                // Redirects and cookies are disabled, and the request times out after 15 seconds.
                using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(15) };
                using var resp = await http.GetAsync(server + "/api/model-availability", cts.Token);
                resp.EnsureSuccessStatusCode();
                string json = await resp.Content.ReadAsStringAsync();
                var availability = JObject.Parse(json);
                // Checked after the awaits so that a dialog closed during the request never has
                // its lists filled.
                cts.Token.ThrowIfCancellationRequested();
                // If the account changed while the dialog was open, this is routed to the
                // OperationCanceledException branch. That branch shows a message because the token
                // itself was not cancelled.
                if (account != FileLibraryService.AccountContext) throw new OperationCanceledException();
                // A missing or non-array disabledModels field throws InvalidOperationException,
                // which lands in the generic failure branch. Model ids are compared exactly
                // (ordinal).
                var disabled = new HashSet<string>((availability["disabledModels"] as JArray ?? throw new InvalidOperationException()).Values<string>(), StringComparer.Ordinal);
                // The lists are cleared first so that a retry rebuilds them instead of adding
                // duplicates.
                checks.Clear(); choices.Children.Clear(); master.Items.Clear();
                foreach (var id in ResearchOptions.AllowedModels.Where(id => !disabled.Contains(id)))
                {
                    // Previously chosen models that are now disabled simply disappear. If the
                    // stored coordinator is disabled, nothing is selected and Apply stays off
                    // until the user picks one.
                    var check = new CheckBox { Tag = id, Content = ResearchOptions.Label(id), IsChecked = initial.AgentModels.Contains(id) };
                    check.Checked += (s, e) => validate(); check.Unchecked += (s, e) => validate();
                    checks.Add(check); choices.Children.Add(check);
                    var item = new ComboBoxItem { Tag = id, Content = ResearchOptions.Label(id) };
                    master.Items.Add(item); if (id == initial.MasterModel) master.SelectedItem = item;
                }
                // validate runs after loaded is set so that the selection count appears in the
                // status line.
                loaded = true; retry.Visibility = Visibility.Collapsed; validate();
            }
            catch (OperationCanceledException)
            {
                // A cancelled token means the dialog was closed, so no message is shown.
                if (!cts.IsCancellationRequested)
                {
                    status.Text = UiText.Get("账号或服务器已改变，请取消后重新配置。", "The account or server has changed. Cancel and configure research again.", "帳號或伺服器已變更，請取消後重新設定。");
                    retry.Visibility = Visibility.Visible;
                }
            }
            catch
            {
                // Covers network errors, non-success status codes, invalid JSON and a malformed
                // disabledModels field. loaded stays false, so Apply remains disabled.
                status.Text = UiText.Get("无法检查模型状态，未启用研究。请重试或取消。", "Unable to check model availability. Research has not been enabled. Retry or cancel.", "無法檢查模型狀態，尚未啟用研究。請重試或取消。");
                retry.Visibility = Visibility.Visible;
            }
            finally { retry.IsEnabled = true; }
            };
            consent.Checked += (s, e) => validate(); consent.Unchecked += (s, e) => validate();
            master.SelectionChanged += (s, e) => validate();
            // Retry re-runs the same load path, which resets loaded and rebuilds the lists.
            retry.Click += async (s, e) => await load();
            // Loading starts only once the dialog is shown, so the controls it updates already
            // exist on screen.
            dialog.Opened += async (s, e) => await load();
            dialog.PrimaryButtonClick += (s, e) =>
            {
                try
                {
                    // The account is checked again here because it may have changed after loading
                    // finished. An ArgumentException is thrown so that this case goes through the
                    // same stay-open path as invalid input.
                    if (!loaded || consent.IsChecked != true ||
                        account != FileLibraryService.AccountContext)
                        throw new ArgumentException(UiText.Get("账号或服务器已改变，请重新打开配置。", "The account or server has changed. Reopen research settings.", "帳號或伺服器已變更，請重新開啟設定。"));
                    // The item casts rely on mode, master and output having selections. Any
                    // exception from these casts or from the constructor is caught below.
                    selected = new ResearchOptions(
                    (string)((ComboBoxItem)mode.SelectedItem).Tag,
                    checks.Where(c => c.IsChecked == true).Select(c => (string)c.Tag),
                    (string)((ComboBoxItem)master.SelectedItem).Tag,
                    (int)rounds.Value,
                    (int)((ComboBoxItem)output.SelectedItem).Tag);
                }
                catch (Exception ex)
                {
                    // Cancelling the button click keeps the dialog open, so ShowAsync does not
                    // return Primary with stale options.
                    e.Cancel = true;
                    selected = null;
                    status.Text = ex is ArgumentException ? UiText.Get("研究配置无效，请检查选择或重新打开配置。", "Invalid research settings. Review your choices or reopen settings.", "研究設定無效，請檢查選擇或重新開啟設定。") : UiText.Get("请检查研究配置。", "Please review the research settings.", "請檢查研究設定。");
                }
            };
            // selected is returned only for a Primary result. The Apply handler clears it on
            // failure, so a failed Apply never leaks options.
            return await dialog.ShowAsync() == ContentDialogResult.Primary ? selected : null;
        }
    }
}
