/*
 * Shows a small borderless, topmost strip near the cursor with the selected text and up to two
 * action buttons, without taking focus from the window the user is working in. ShowFor applies the
 * theme, stores the callback, fills in the text, shows or hides each button, positions the form
 * and then shows it. An action button logs the choice, closes the strip and only then passes
 * "explain" or "translate" to the stored callback. The close button closes the strip without
 * calling anything.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelleNix
{
    // 划词出现的小操作条：左上角显示“CX LORLEVEL 划词”品牌标识，右上角是“✕”关闭按钮。
    internal sealed class SelectionPopupForm : Form
    {
        private readonly Label _brandLabel;
        private readonly Label _textLabel;
        private readonly Button _explainButton;
        private readonly Button _translateButton;
        private readonly TableLayoutPanel _root;
        /// <summary>
        /// Set by each ShowFor call and read once by Choose; if it is null, an action click only
        /// closes the strip.
        /// </summary>
        private Action<string> _onAction;

        public SelectionPopupForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            // With GrowAndShrink the form takes the size of its layout, so the Height that
            // PositionNear reads depends on the text and on which buttons are visible.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.FromArgb(252, 252, 252);
            Font = new Font("Microsoft YaHei UI", 9F);

            var layout = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = SelectionDpi.Scale(new Padding(10)),
                BackColor = BackColor,
                ColumnCount = 1,
            };

            var headerRow = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                Dock = DockStyle.Top,
            };

            _brandLabel = new Label
            {
                Text = "CX LORLEVEL 划词",
                Font = new Font("Microsoft YaHei UI", 8F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 215),
                AutoSize = true,
            };

            var closeButton = new Button
            {
                Text = "✕",
                Width = SelectionDpi.Scale(22),
                Height = SelectionDpi.Scale(20),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8F),
                TabStop = false,
                Margin = SelectionDpi.Scale(new Padding(24, 0, 0, 0)),
                Padding = new Padding(0),
            };
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(235, 235, 235);
            // Closing here skips Choose, so the stored callback is not invoked.
            closeButton.Click += (s, e) => SafeClose();

            headerRow.Controls.Add(_brandLabel, 0, 0);
            headerRow.Controls.Add(closeButton, 1, 0);

            // MaximumSize with AutoEllipsis caps the label at a scaled 320x44 and cuts longer text
            // with an ellipsis; PositionNear also uses this width to estimate the strip's width.
            _textLabel = new Label
            {
                AutoSize = true,
                MaximumSize = SelectionDpi.Scale(new Size(320, 44)),
                AutoEllipsis = true,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei UI", 9F),
                Margin = SelectionDpi.Scale(new Padding(0, 6, 0, 8)),
            };

            var buttonRow = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
            };

            _explainButton = CreateActionButton("解释");
            _translateButton = CreateActionButton("翻译");
            // These strings are the action keys passed to the callback.
            _explainButton.Click += (s, e) => Choose("explain");
            _translateButton.Click += (s, e) => Choose("translate");
            buttonRow.Controls.Add(_explainButton);
            buttonRow.Controls.Add(_translateButton);

            layout.RowCount = 3;
            layout.Controls.Add(headerRow, 0, 0);
            layout.Controls.Add(_textLabel, 0, 1);
            layout.Controls.Add(buttonRow, 0, 2);
            Controls.Add(layout);
            // Kept so ApplyTheme can recolour the layout panel to match the form background.
            _root = layout;

            // After the first show the real size is known, so the form is clamped again; here
            // Rectangle.Empty is passed instead of a computed work area.
            Shown += (s, e) => SelectionHookService.ClampToWorkingArea(this, Rectangle.Empty);
        }

        /// <summary>
        /// Builds the shared style for the two action buttons; their colours are replaced by
        /// ApplyTheme on every ShowFor.
        /// </summary>
        private static Button CreateActionButton(string text)
        {
            return new Button
            {
                Text = text,
                Width = SelectionDpi.Scale(72),
                Height = SelectionDpi.Scale(28),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(0, 120, 215),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                Margin = SelectionDpi.Scale(new Padding(0, 0, 8, 0)),
                FlatAppearance = { BorderColor = Color.FromArgb(200, 210, 220), MouseOverBackColor = Color.FromArgb(232, 243, 253) }
            };
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE：不出现在任务栏，也不抢走点击所在窗口的前台焦点。
                cp.ExStyle |= 0x08000080;
                return cp;
            }
        }

        /// <summary>
        /// Reads the dark-mode setting again on every call, so a strip shown after a theme change
        /// picks up the new colours.
        /// </summary>
        private void ApplyTheme()
        {
            var dark = SelectionTheme.IsDarkMode();
            BackColor = SelectionTheme.WindowBack(dark);
            if (_root != null) { _root.BackColor = BackColor; }
            _textLabel.ForeColor = SelectionTheme.TextColor(dark);
            _brandLabel.ForeColor = SelectionTheme.AccentColor(dark);
            foreach (var b in new[] { _explainButton, _translateButton })
            {
                b.BackColor = SelectionTheme.PanelBack(dark);
                b.ForeColor = SelectionTheme.AccentColor(dark);
                b.FlatAppearance.BorderColor = SelectionTheme.BorderColor(dark);
                b.FlatAppearance.MouseOverBackColor = SelectionTheme.HoverBack(dark);
            }
        }

        /// <summary>
        /// Positioning happens before Show so the strip first appears at its final place; if both
        /// flags are false, only the header and text are shown.
        /// </summary>
        public void ShowFor(string text, Point cursor, bool showExplain, bool showTranslate, Action<string> onAction)
        {
            ApplyTheme();
            _onAction = onAction;
            _textLabel.Text = SelectionHookService.TrimForTitle(text);
            _explainButton.Visible = showExplain;
            _translateButton.Visible = showTranslate;
            PositionNear(cursor);
            Show(); // 配合 ShowWithoutActivation，不夺走前台焦点。
            SelectionHookService.AssertTopMost(this);
        }

        /// <summary>
        /// The handler is copied to a local and the strip is closed before the handler runs, so the
        /// action starts with the strip already gone.
        /// </summary>
        private void Choose(string action)
        {
            SelectionHookService.Log("操作条动作触发：" + action);
            var handler = _onAction;
            SafeClose();
            if (handler != null) { handler(action); }
        }

        public void SafeClose()
        {
            // Any exception thrown by Close is swallowed.
            try { Close(); } catch { }
        }

        /// <summary>
        /// Places the strip below and to the right of the cursor, flipping left or up when it would
        /// cross the work area. At a scale of 1: offset 22, estimated width min(360, max(240,
        /// 320+34)) = 354. With a cursor at (1800, 500) and a right edge of 1920, 1822+354
        /// overflows, so x = 1800-354-22 = 1424.
        /// </summary>
        private void PositionNear(Point cursor)
        {
            var bounds = Screen.GetWorkingArea(cursor);
            int offset = SelectionDpi.Scale(22);
            int x = cursor.X + offset;
            int y = cursor.Y + offset;
            // An upper width estimate is used for the horizontal test rather than the current
            // Width.
            int estimatedMaxWidth = Math.Min(SelectionDpi.Scale(360), Math.Max(SelectionDpi.Scale(240), _textLabel.MaximumSize.Width + SelectionDpi.Scale(34)));
            if (x + estimatedMaxWidth > bounds.Right) { x = cursor.X - estimatedMaxWidth - offset; }
            if (x < bounds.Left) { x = bounds.Left; }
            Location = new Point(x, y);
            // The vertical test uses the real Height; when the strip would cross the bottom, it
            // moves above the cursor but never above bounds.Top.
            if (y + Height > bounds.Bottom)
            {
                Location = new Point(x, Math.Max(bounds.Top, cursor.Y - Height - offset));
            }
            SelectionHookService.ClampToWorkingArea(this, bounds);
        }
    }
}
