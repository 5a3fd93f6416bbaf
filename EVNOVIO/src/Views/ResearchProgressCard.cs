/*
 * Builds and updates a vertical panel with a heading, a summary line and one expandable entry per
 * research step. Render can be called repeatedly: the first time a step key appears, a button and
 * a collapsed detail block are created, added to Root and stored in two dictionaries. Every call
 * then rewrites the texts of each step passed in. Clicking a button toggles its own detail block
 * and updates the button's accessibility help text.
 */
using System.Collections.Generic;
using EVNOVIO.Services;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;

namespace EVNOVIO.Views
{
    internal sealed class ResearchProgressCard
    {
        private readonly TextBlock summary;
        /// <summary>
        /// Keyed by step key, together with details, so each key gets one button and detail pair
        /// that later calls reuse.
        /// </summary>
        private readonly Dictionary<string, TextBlock> labels;
        private readonly Dictionary<string, TextBlock> details;

        public StackPanel Root { get; }

        public ResearchProgressCard()
        {
            Root = new StackPanel
            {
                Margin = new Thickness(0, 8, 0, 12)
            };
            summary = new TextBlock
            {
                TextWrapping = Windows.UI.Xaml.TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 8)
            };
            labels = new Dictionary<string, TextBlock>();
            details = new Dictionary<string, TextBlock>();
            Root.Children.Add(new TextBlock
            {
                Text = "研究与任务进度",
                FontSize = 16
            });
            Root.Children.Add(summary);
        }

        /// <summary>
        /// Any status not listed, including null, falls through to the in-progress label.
        /// </summary>
        private static string StatusLabel(string status)
        {
            return status switch
            {
                "done" => "完成",
                "ended" => "已结束",
                "error" or "failed" => "失败",
                "stopped" => "已停止",
                "queued" or "pending" => "等待中",
                _ => "进行中"
            };
        }

        public void Render(string text, ResearchProgressStep[] steps)
        {
            summary.Text = text ?? "正在准备研究任务…";
            // Steps that are absent from a later call keep their existing entries, because nothing
            // is ever removed from Root.
            foreach (var step in steps)
            {
                // A key repeated within one array reuses the same entry, so the last step with
                // that key sets its text.
                if (!labels.ContainsKey(step.Key))
                {
                    var label = new TextBlock { TextWrapping = Windows.UI.Xaml.TextWrapping.Wrap };
                    var detail = new TextBlock
                    {
                        TextWrapping = Windows.UI.Xaml.TextWrapping.Wrap,
                        Visibility = Visibility.Collapsed,
                        Margin = new Thickness(8),
                        IsTextSelectionEnabled = true
                    };
                    var button = new Button
                    {
                        Content = label,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 4, 0, 0)
                    };
                    // The lambda captures this iteration's detail and button, so each handler
                    // toggles only its own pair.
                    button.Click += (_, _) =>
                    {
                        detail.Visibility = detail.Visibility == Visibility.Visible
                            ? Visibility.Collapsed : Visibility.Visible;
                        AutomationProperties.SetHelpText(button, detail.Visibility == Visibility.Visible
                            ? "已展开，点击收起" : "已收起，点击展开");
                    };
                    AutomationProperties.SetHelpText(button, "点击展开模型发言和状态");
                    Root.Children.Add(button);
                    Root.Children.Add(detail);
                    labels[step.Key] = label;
                    details[step.Key] = detail;
                }

                // The role "master" gets a fixed label, and a null or empty role gets a generic
                // one; any other role is shown as is.
                var title = step.Role == "master" ? "主控" : string.IsNullOrEmpty(step.Role) ? "任务" : step.Role;
                // The round segment appears only when Round is positive: Round 2 adds a round-2
                // segment, while Round 0 omits it.
                labels[step.Key].Text = $"{title}{(step.Round > 0 ? $" · 第 {step.Round} 轮" : "")} · {StatusLabel(step.Status)}";
                // Content, when present, follows the detail after a blank line.
                details[step.Key].Text = $"{step.Detail}{(string.IsNullOrEmpty(step.Content) ? "" : "\n\n" + step.Content)}";
            }
        }
    }
}
