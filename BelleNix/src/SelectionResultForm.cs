/*
 * Shows the result window for explain and translate requests, streaming in the text that another
 * process writes to files. StartRequest records the request, shows a loading state and starts
 * PollForResponseAsync. Every 300 ms, for up to 150 seconds, that method checks the id's final and
 * partial files and posts updates back through BeginInvoke to ApplyPartialContent or ShowOutcome.
 * ShowError shows a failure directly without polling, and Retry closes the window and resubmits
 * the stored request. Pin state is static and saved under HKCU. Selecting text in the result box
 * starts a 350 ms timer that opens a nested action strip.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelleNix
{
    // 划词“解释 / 翻译”的流式结果浮窗：先显示加载态，再流式追加 App 写入的部分内容。
    internal sealed class SelectionResultForm : Form
    {
        private readonly Label _titleLabel;
        private readonly Label _statusLabel;
        private readonly ProgressBar _progress;
        private readonly RichTextBox _contentBox;
        private readonly Button _copyButton;
        private readonly Button _retryButton;
        private readonly Button _pinButton;
        private readonly TableLayoutPanel _root;
        private const string RegistrySubKey = @"Software\BelleNix";
        private const string RegistryPinName = "SelectionPinEnabled";
        /// <summary>
        /// Initialised once per process; TogglePin updates it, so every later window starts with
        /// the latest choice.
        /// </summary>
        private static bool _pinEnabled = LoadPinState(); // 静态：跨窗口记忆用户最近一次的置顶偏好
        /// <summary>
        /// Set by SafeClose and FormClosing; the polling loop, ApplyPartialContent, ShowOutcome and
        /// the selection handlers all stop early once it is true.
        /// </summary>
        private volatile bool _closed;
        /// <summary>
        /// These request fields are stored by StartRequest and ShowError and replayed by the Retry
        /// button.
        /// </summary>
        private string _action;
        private string _text;
        private string _inputLang;
        private string _outputLang;
        private Point _cursor;
        /// <summary>
        /// Used as a debounce timer; FormClosing disposes it and sets it to null.
        /// </summary>
        private System.Windows.Forms.Timer _loopSelectionTimer;
        private readonly ToolTip _pinToolTip = new ToolTip();
        // 记录 RichTextBox 内最近一次选中完成时的屏幕定位点，用于在选中文字附近弹出嵌套操作条。
        private Point _loopSelectionScreenPos = Point.Empty;

        public SelectionResultForm()
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            // Unlike the action strip, this window appears in the taskbar and uses a normal
            // tool-window frame.
            ShowInTaskbar = true;
            TopMost = _pinEnabled;
            StartPosition = FormStartPosition.Manual;
            // If the icon cannot be extracted, the window keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            ClientSize = SelectionDpi.Scale(new Size(430, 360));
            MinimumSize = SelectionDpi.Scale(new Size(360, 260));
            BackColor = SystemColors.Window;
            Font = new Font("Microsoft YaHei UI", 9F);
            Text = "CX LORLEVEL 划词";

            // 用一个纯代码组合出的 TableLayoutPanel 纵向排列：标题 / 状态 / 结果框 / 按钮区。
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = SelectionDpi.Scale(new Padding(12)),
                ColumnCount = 1,
                RowCount = 5,
                BackColor = BackColor,
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            _titleLabel = new Label
            {
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                MaximumSize = SelectionDpi.Scale(new Size(400, 0)),
            };
            _statusLabel = new Label
            {
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 9F),
                MaximumSize = SelectionDpi.Scale(new Size(400, 0)),
            };
            // The marquee stays visible while waiting and while partial content streams in;
            // ShowOutcome and ShowError hide it.
            _progress = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Height = SelectionDpi.Scale(14),
                Dock = DockStyle.Fill,
            };
            _contentBox = new RichTextBox
            {
                ReadOnly = true,
                Multiline = true,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = SystemColors.Window,
                Font = new Font("Microsoft YaHei UI", 10F),
                DetectUrls = false,
            };

            var buttonRow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                Dock = DockStyle.Fill,
            };
            _copyButton = new Button { Text = "复制", Width = SelectionDpi.Scale(80), Height = SelectionDpi.Scale(28) };
            // Hidden until a final outcome or an error is shown.
            _retryButton = new Button { Text = "重试", Width = SelectionDpi.Scale(80), Height = SelectionDpi.Scale(28), Visible = false };
            var closeButton = new Button { Text = "关闭", Width = SelectionDpi.Scale(80), Height = SelectionDpi.Scale(28) };
            // 置顶图钉：用细线钉线图标直接表达"置顶"这一状态，紧贴"复制"等功能按钮之前。
            _pinButton = new Button
            {
                Width = SelectionDpi.Scale(34),
                Height = SelectionDpi.Scale(28),
                Font = new Font("Segoe MDL2 Assets", 11F),
                Text = _pinEnabled ? "\uE840" : "\uE718",
                FlatStyle = FlatStyle.Flat,
            };
            _pinButton.FlatAppearance.BorderSize = 0;
            _pinButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 235, 235);
            // The tooltip names the action a click will perform, not the current state.
            _pinToolTip.SetToolTip(_pinButton, "点击" + (_pinEnabled ? "取消" : "开启") + "置顶");
            _pinButton.Click += (s, e) => TogglePin();
            buttonRow.Controls.Add(_pinButton);
            buttonRow.Controls.Add(_copyButton);
            buttonRow.Controls.Add(_retryButton);
            buttonRow.Controls.Add(closeButton);

            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The content row takes all leftover height, while the title, status, progress and
            // button rows size to their contents.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(_titleLabel, 0, 0);
            layout.Controls.Add(_statusLabel, 0, 1);
            layout.Controls.Add(_progress, 0, 2);
            layout.Controls.Add(_contentBox, 0, 3);
            layout.Controls.Add(buttonRow, 0, 4);
            Controls.Add(layout);
            _root = layout;

            Shown += (s, e) => SelectionHookService.ClampToWorkingArea(this, Rectangle.Empty);
            _copyButton.Click += (s, e) => CopyResult();
            // Closes this window first and then submits a new request with the saved action, text,
            // cursor and languages.
            _retryButton.Click += (s, e) =>
            {
                SafeClose();
                SelectionHookService.SubmitRequest(_action, _text, _cursor, _inputLang, _outputLang, false);
            };
            closeButton.Click += (s, e) => SafeClose();

            // Marks the window closed before the timer is disposed; the selection handlers test
            // _closed before touching the timer, so they do not reach the field after it is set to
            // null.
            FormClosing += (s, e) =>
            {
                _closed = true;
                if (_loopSelectionTimer != null)
                {
                    _loopSelectionTimer.Stop();
                    _loopSelectionTimer.Dispose();
                    _loopSelectionTimer = null;
                }
            };
            // Removes this window from the service's set of result windows once it is fully
            // closed.
            FormClosed += (s, e) => SelectionHookService.RemoveResultWindow(this);

            // 文字选择循环：用户在结果内容框里选中一段文字后弹出嵌套操作条。
            _loopSelectionTimer = new System.Windows.Forms.Timer { Interval = 350 };
            _loopSelectionTimer.Tick += (s, e) =>
            {
                // Stopping inside Tick makes the timer fire once per selection.
                _loopSelectionTimer.Stop();
                TryShowLoopPopup();
            };
            // Each mouse release with a selection restarts the 350 ms wait, so a new selection
            // made within that time delays the popup.
            _contentBox.MouseUp += (s, e) =>
            {
                if (_closed || _contentBox.SelectionLength <= 0) { return; }
                _loopSelectionScreenPos = _contentBox.PointToScreen(e.Location);
                _loopSelectionTimer.Stop();
                _loopSelectionTimer.Start();
            };
            _contentBox.KeyUp += (s, e) =>
            {
                if (_closed || _contentBox.SelectionLength <= 0) { return; }
                try
                {
                    // For keyboard selections, the popup is anchored at the screen position of the
                    // selection start.
                    _loopSelectionScreenPos = _contentBox.PointToScreen(_contentBox.GetPositionFromCharIndex(_contentBox.SelectionStart));
                }
                catch
                {
                    // If that position cannot be computed, the popup falls back to a point 4,4
                    // inside the content box.
                    _loopSelectionScreenPos = _contentBox.PointToScreen(new Point(4, 4));
                }
                _loopSelectionTimer.Stop();
                _loopSelectionTimer.Start();
            };
        }

        /// <summary>
        /// Checks the selection again, because it may have changed during the 350 ms wait. The text
        /// is trimmed and capped at 3000 characters: a 5000-character selection sends its first
        /// 3000 trimmed characters. Point.Empty is treated as "no position recorded". Any exception
        /// is swallowed.
        /// </summary>
        private void TryShowLoopPopup()
        {
            try
            {
                if (_closed || _contentBox.SelectionLength <= 0) { return; }
                var selected = _contentBox.SelectedText;
                if (string.IsNullOrWhiteSpace(selected)) { return; }
                selected = selected.Trim();
                if (selected.Length > 3000) { selected = selected.Substring(0, 3000); }
                if (_loopSelectionScreenPos == Point.Empty)
                {
                    _loopSelectionScreenPos = _contentBox.PointToScreen(new Point(4, 4));
                }
                SelectionHookService.ShowPopup(selected, _loopSelectionScreenPos, true);
            }
            catch { }
        }

        private void TogglePin()
        {
            // Flips the shared static flag, then saves it and applies it to this window without
            // activating it.
            _pinEnabled = !_pinEnabled;
            SavePinState(_pinEnabled);
            SelectionHookService.SetTopMostNoActivate(this, _pinEnabled);
            _pinButton.Text = _pinEnabled ? "\uE840" : "\uE718";
            _pinToolTip.SetToolTip(_pinButton, "点击" + (_pinEnabled ? "取消" : "开启") + "置顶");
            SelectionHookService.AssertTopMost(this);
            SelectionHookService.Log("划词结果窗置顶已" + (_pinEnabled ? "开启" : "关闭"));
        }

        /// <summary>
        /// Only a DWORD stored as int counts: 0 gives false and any other value gives true. A
        /// missing key, a missing or differently typed value, or any registry exception falls
        /// through to the default.
        /// </summary>
        private static bool LoadPinState()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistrySubKey))
                {
                    if (key?.GetValue(RegistryPinName) is int value) { return value != 0; }
                }
            }
            catch { }
            return true; // 首次启动默认置顶。
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it; if the write fails, the choice lasts only for
        /// this process through the static field.
        /// </summary>
        private static void SavePinState(bool enabled)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                {
                    if (key != null) { key.SetValue(RegistryPinName, enabled ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Only the copy, retry and pin buttons are recoloured. StartRequest and ShowError set the
        /// status colour again after this call.
        /// </summary>
        private void ApplyTheme()
        {
            var dark = SelectionTheme.IsDarkMode();
            BackColor = SelectionTheme.ContentBack(dark);
            if (_root != null) { _root.BackColor = BackColor; }
            _titleLabel.ForeColor = SelectionTheme.TextColor(dark);
            _statusLabel.ForeColor = dark ? Color.FromArgb(180, 180, 180) : Color.Gray;
            _contentBox.BackColor = SelectionTheme.ContentBack(dark);
            _contentBox.ForeColor = SelectionTheme.TextColor(dark);
            foreach (var b in new[] { _copyButton, _retryButton, _pinButton })
            {
                b.BackColor = SelectionTheme.PanelBack(dark);
                b.ForeColor = SelectionTheme.TextColor(dark);
                b.FlatAppearance.BorderColor = SelectionTheme.BorderColor(dark);
                b.FlatAppearance.MouseOverBackColor = SelectionTheme.HoverBack(dark);
            }
        }

        /// <summary>
        /// Order matters: fields and the loading state are set before the window is positioned and
        /// shown, and polling starts last, without being awaited.
        /// </summary>
        public void StartRequest(string action, string text, string id, Point cursor, string inputLang = "auto", string outputLang = "en")
        {
            ApplyTheme();
            _action = action;
            _text = text;
            _cursor = cursor;
            _inputLang = inputLang;
            _outputLang = outputLang;
            _titleLabel.Text = BuildTitle(action, text, outputLang);
            _statusLabel.Text = "正在生成结果，请稍候…";
            _statusLabel.ForeColor = Color.Gray;
            _statusLabel.Visible = true;
            _progress.Visible = true;
            _contentBox.Visible = false;
            _copyButton.Enabled = false;
            _retryButton.Visible = false;
            PositionNear(cursor);
            Show();
            SelectionHookService.AssertTopMost(this);
            SelectionHookService.Log("结果窗已显示 id=" + id + " 位置=(" + Location.X + "," + Location.Y + ") 可见=" + Visible);
            // The task is discarded; the loop catches its own file and parse errors.
            _ = PollForResponseAsync(id);
        }

        /// <summary>
        /// Shows the failure state right away, with Retry visible and no polling; a null message
        /// falls back to the default text.
        /// </summary>
        public void ShowError(string action, string text, string message, Point cursor, string inputLang = "auto", string outputLang = "en")
        {
            ApplyTheme();
            _action = action;
            _text = text;
            _cursor = cursor;
            _inputLang = inputLang;
            _outputLang = outputLang;
            _titleLabel.Text = BuildTitle(action, text, outputLang);
            _statusLabel.Text = message ?? "无法获取结果。";
            _statusLabel.ForeColor = Color.Firebrick;
            _statusLabel.Visible = true;
            _progress.Visible = false;
            _contentBox.Visible = false;
            _copyButton.Enabled = false;
            _retryButton.Visible = true;
            PositionNear(cursor);
            Show();
            SelectionHookService.AssertTopMost(this);
            SelectionHookService.Log("结果窗错误状态已显示：" + (message ?? "未知错误"));
        }

        /// <summary>
        /// Only "translate", compared without case, gets the language form; any other action,
        /// including null, gets the explain title.
        /// </summary>
        private static string BuildTitle(string action, string text, string outputLang)
        {
            if (string.Equals(action, "translate", StringComparison.OrdinalIgnoreCase))
            {
                return "翻译 → " + SelectionHookService.LanguageName(outputLang) + "  ·  " + SelectionHookService.TrimForTitle(text);
            }
            return "解释  ·  " + SelectionHookService.TrimForTitle(text);
        }

        /// <summary>
        /// Polls until the final file arrives, the window closes or 150 seconds pass, which is
        /// about 500 rounds at 300 ms each. The final file is checked before the partial file in
        /// each round, so once the final file exists, no more partial updates are sent.
        /// </summary>
        private async Task PollForResponseAsync(string id)
        {
            var responsePath = System.IO.Path.Combine(SelectionHookService.SelectionDirectory, id + ".resp.json");
            var partialPath = System.IO.Path.Combine(SelectionHookService.SelectionDirectory, id + ".partial.json");
            var deadline = DateTime.Now.AddSeconds(150);
            string lastPartial = null;
            while (!_closed && DateTime.Now < deadline)
            {
                try
                {
                    if (File.Exists(responsePath))
                    {
                        // 只有在最终结果文件存在时才清理部分文件，否则主程序暂存的逐块内容会被窗口自己删掉，导致流式显示失效。
                        try { if (File.Exists(partialPath)) { File.Delete(partialPath); } } catch { }
                        // The final file gets five read attempts and the partial file two. If the
                        // read is empty, the file is kept and read again in the next round.
                        var raw = CommandEngine.ReadFileWithRetry(responsePath, 5);
                        if (!string.IsNullOrEmpty(raw))
                        {
                            // The final file is deleted only after a non-empty read, and the
                            // return then ends the loop.
                            try { File.Delete(responsePath); } catch { }
                            bool success = CommandEngine.ReadJsonBool(raw, "success");
                            string content = CommandEngine.ReadJsonField(raw, "content");
                            string error = CommandEngine.ReadJsonField(raw, "error");
                            SelectionHookService.Log("收到划词响应 id=" + id + " 成功=" + success + (success ? "" : " 错误=" + (error ?? "未知")));
                            BeginInvoke(new Action(() => ShowOutcome(success, content, error)));
                            return;
                        }
                    }
                    if (File.Exists(partialPath))
                    {
                        var partialRaw = CommandEngine.ReadFileWithRetry(partialPath, 2);
                        if (!string.IsNullOrEmpty(partialRaw))
                        {
                            var partialContent = CommandEngine.ReadJsonField(partialRaw, "content");
                            // Only non-empty content that differs from the last forwarded text is
                            // posted, so an unchanged partial file does not repaint the box every
                            // round.
                            if (!string.IsNullOrEmpty(partialContent) && !string.Equals(partialContent, lastPartial, StringComparison.Ordinal))
                            {
                                lastPartial = partialContent;
                                BeginInvoke(new Action(() => ApplyPartialContent(partialContent)));
                            }
                        }
                    }
                }
                catch { }
                await Task.Delay(300);
            }
            // A timeout is reported only if the window is still open; BeginInvoke is wrapped
            // because the handle may already be gone.
            if (!_closed)
            {
                SelectionHookService.Log("等待划词响应超时（150 秒）：id=" + id);
                try
                {
                    BeginInvoke(new Action(() => ShowOutcome(false, null, "等待结果超时。请确认 CX LORLEVEL 正在运行（窗口可以最小化），然后点“重试”。")));
                }
                catch { }
            }
        }

        /// <summary>
        /// The first partial clears and shows the content box and hides the status line; the
        /// progress bar stays on until the outcome. If the new text extends the current text, only
        /// the tail is appended: for "Hello" followed by "Hello world", " world" is appended.
        /// Otherwise the whole text is replaced. The caret then moves to the end so the box
        /// scrolls.
        /// </summary>
        private void ApplyPartialContent(string content)
        {
            if (_closed || string.IsNullOrEmpty(content)) { return; }
            try
            {
                _progress.Visible = true;
                _statusLabel.Visible = false;
                if (!_contentBox.Visible)
                {
                    _contentBox.Text = string.Empty;
                    _contentBox.Visible = true;
                }
                if (content.Length >= _contentBox.TextLength && content.StartsWith(_contentBox.Text, StringComparison.Ordinal))
                {
                    _contentBox.AppendText(content.Substring(_contentBox.TextLength));
                }
                else
                {
                    _contentBox.Text = content;
                }
                _contentBox.SelectionStart = _contentBox.TextLength;
                _contentBox.ScrollToCaret();
                _copyButton.Enabled = true;
            }
            catch { }
        }

        /// <summary>
        /// Success with empty or whitespace-only content is shown as a failure. Retry is visible in
        /// both cases, and on success the streamed text is replaced by the PlainText form of the
        /// final content.
        /// </summary>
        private void ShowOutcome(bool success, string content, string error)
        {
            if (_closed) { return; }
            _progress.Visible = false;
            _retryButton.Visible = true;
            if (success && !string.IsNullOrWhiteSpace(content))
            {
                _statusLabel.Visible = false;
                _contentBox.Text = SelectionHookService.PlainText(content);
                _contentBox.Visible = true;
                _copyButton.Enabled = true;
            }
            else
            {
                _contentBox.Visible = false;
                _statusLabel.Text = error ?? "无法获取结果。";
                _statusLabel.ForeColor = Color.Firebrick;
                _statusLabel.Visible = true;
                _copyButton.Enabled = false;
            }
        }

        private void CopyResult()
        {
            try
            {
                // Waits up to 3 seconds for the shared clipboard lock and returns silently if it
                // is not acquired; Exit runs only when the lock was taken.
                if (!System.Threading.Monitor.TryEnter(SelectionHookService.ClipboardGateForUi, TimeSpan.FromSeconds(3))) { return; }
                try
                {
                    if (!string.IsNullOrEmpty(_contentBox.Text))
                    {
                        Clipboard.SetText(_contentBox.Text);
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(SelectionHookService.ClipboardGateForUi);
                }
            }
            catch { }
        }

        /// <summary>
        /// Setting _closed before Close stops the polling loop even if Close throws.
        /// </summary>
        public void SafeClose()
        {
            _closed = true;
            try { Close(); } catch { }
        }

        /// <summary>
        /// With a cursor at (1700, 900), a work area of 1920x1040, a window of 450x400 and an
        /// offset of 22: x = 1722 overflows, so x = 1700-450-22 = 1228; y = 922 overflows, so y =
        /// max(0, 900-400-22) = 478.
        /// </summary>
        private void PositionNear(Point cursor)
        {
            var bounds = Screen.GetWorkingArea(cursor);
            // 结果窗比操作条始终大，因此必须按真实窗口尺寸把右下角完整放进工作区；
            // 放不下时再上下回退，绝不能留下一半窗口落在屏幕外。
            int offset = SelectionDpi.Scale(22);
            int x = cursor.X + offset;
            int y = cursor.Y + offset;
            if (x + Width > bounds.Right) { x = cursor.X - Width - offset; }
            if (y + Height > bounds.Bottom) { y = Math.Max(bounds.Top, cursor.Y - Height - offset); }
            // These clamps cover the case where the window was flipped but still does not fit,
            // such as a window wider than the space on either side of the cursor.
            if (x < bounds.Left) { x = bounds.Left; }
            if (y < bounds.Top) { y = bounds.Top; }
            Location = new Point(x, y);
            SelectionHookService.ClampToWorkingArea(this, bounds);
        }
    }
}
