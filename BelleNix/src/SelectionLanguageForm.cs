/*
 * A modal, top-most dialog in which the user picks a source and a target language code, then
 * passes the chosen pair to a callback. ShowForLanguages is the entry point. It applies theme
 * colours, stores the callback, preselects the last saved pair, places the window near a screen
 * point and blocks in ShowDialog. Confirm saves the pair, closes the dialog and only then calls
 * the callback. Cancel, Escape or closing the window never calls it. Only the input list has an
 * extra "auto" entry at index 0, so the two combos' indexes are offset by one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BelleNix
{
    internal sealed class SelectionLanguageForm : Form
    {
        private readonly ComboBox _inputCombo;
        private readonly ComboBox _outputCombo;
        private readonly TableLayoutPanel _root;
        /// <summary>
        /// Replaced on every ShowForLanguages call and read only by Confirm.
        /// </summary>
        private Action<string, string> _onConfirm;
        /// <summary>
        /// Only these buttons are recoloured by ApplyTheme.
        /// </summary>
        private readonly List<Button> _themeButtons = new List<Button>();

        public SelectionLanguageForm()
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            // Starting size only; the block after the layout is built may enlarge it to fit.
            ClientSize = SelectionDpi.Scale(new Size(300, 152));
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = SystemColors.Window;
            Font = new Font("Microsoft YaHei UI", 9F);
            Text = "CX LORLEVEL 翻译";

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = SelectionDpi.Scale(new Padding(12)),
                ColumnCount = 2,
                RowCount = 3,
            };

            // Labels get a fixed column, and the percent column takes the remaining width so the
            // left/right-anchored combos stretch.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, SelectionDpi.Scale(76)));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The fixed third row holds the button strip.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, SelectionDpi.Scale(36)));

            _inputCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = SelectionDpi.Scale(170),
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
            };
            _outputCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = SelectionDpi.Scale(170),
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
            };
            // Both combos must exist before this runs, because it fills both.
            FillLanguages();

            var ok = new Button { Text = "翻译", Width = SelectionDpi.Scale(76), Height = SelectionDpi.Scale(28) };
            var cancel = new Button { Text = "取消", Width = SelectionDpi.Scale(76), Height = SelectionDpi.Scale(28) };
            _themeButtons.Add(ok);
            _themeButtons.Add(cancel);
            // Confirm closes the dialog and then invokes the callback; cancel only closes it, so
            // the callback is skipped.
            ok.Click += delegate { Confirm(); };
            cancel.Click += delegate { SafeClose(); };

            // Controls flow right to left, so ok, added first, sits at the right edge and cancel
            // sits to its left.
            var buttonHost = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
            };
            buttonHost.Controls.Add(ok);
            buttonHost.Controls.Add(cancel);

            layout.Controls.Add(new Label
            {
                Text = "输入语言",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = SelectionDpi.Scale(new Padding(0, 8, 0, 0)),
            }, 0, 0);
            layout.Controls.Add(_inputCombo, 1, 0);
            layout.Controls.Add(new Label
            {
                Text = "输出语言",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = SelectionDpi.Scale(new Padding(0, 8, 0, 0)),
            }, 0, 1);
            layout.Controls.Add(_outputCombo, 1, 1);
            layout.Controls.Add(buttonHost, 0, 2);
            layout.SetColumnSpan(buttonHost, 2);

            Controls.Add(layout);
            _root = layout;
            // Clamps again once shown, passing an empty rectangle, because the final size is known
            // only then.
            Shown += delegate { SelectionHookService.ClampToWorkingArea(this, Rectangle.Empty); };
            // The client area only grows. For example, a preferred size of 310x150 with a scaled
            // slack of 4 gives width max(300, 314) = 314 and height max(152, 154) = 154. Zero
            // preferred sizes are skipped, and any exception keeps the current size.
            try
            {
                var preferred = layout.PreferredSize;
                int slack = SelectionDpi.Scale(4);
                if (preferred.Width > 0 && preferred.Height > 0 &&
                    (preferred.Width + slack > ClientSize.Width || preferred.Height + slack > ClientSize.Height))
                {
                    ClientSize = new Size(
                        Math.Max(ClientSize.Width, preferred.Width + slack),
                        Math.Max(ClientSize.Height, preferred.Height + slack));
                }
            }
            catch
            {
            }
            // Enter clicks ok and Escape clicks cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// The output list follows the same order as the input list but has no "auto" entry.
        /// </summary>
        private void FillLanguages()
        {
            _inputCombo.Items.Add(new LanguageOption("auto", "自动检测"));
            foreach (var pair in SelectionHookService.Languages)
            {
                _inputCombo.Items.Add(new LanguageOption(pair.Key, pair.Value));
                _outputCombo.Items.Add(new LanguageOption(pair.Key, pair.Value));
            }
        }

        private void ApplyTheme()
        {
            // Theme state is read at each show, so a change between shows takes effect. Combos and
            // labels are not recoloured.
            bool dark = SelectionTheme.IsDarkMode();
            BackColor = SelectionTheme.ContentBack(dark);
            if (_root != null)
            {
                _root.BackColor = BackColor;
            }

            foreach (var button in _themeButtons)
            {
                button.BackColor = SelectionTheme.PanelBack(dark);
                button.ForeColor = SelectionTheme.TextColor(dark);
                button.FlatAppearance.BorderColor = SelectionTheme.BorderColor(dark);
            }
        }

        /// <summary>
        /// Blocks until the dialog closes. The saved pair is read by index, input code at 0 and
        /// output code at 1.
        /// </summary>
        public void ShowForLanguages(Point cursor, Action<string, string> onConfirm)
        {
            ApplyTheme();
            _onConfirm = onConfirm;
            var last = SelectionHookService.LoadLastLanguages();
            SelectItem(_inputCombo, last[0]);
            SelectItem(_outputCombo, last[1]);
            PositionNear(cursor);
            SelectionHookService.AssertTopMost(this);
            ShowDialog();
        }

        /// <summary>
        /// Matches codes case-insensitively, and the first match wins. With no match, index 0 is
        /// chosen, which is "auto" for the input combo and the first listed language for the output
        /// combo.
        /// </summary>
        private static void SelectItem(ComboBox combo, string code)
        {
            foreach (var item in combo.Items)
            {
                var option = item as LanguageOption;
                if (option != null && string.Equals(option.Code, code, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            combo.SelectedIndex = 0;
        }

        private void Confirm()
        {
            var inp = _inputCombo.SelectedItem as LanguageOption;
            // The fallbacks are "auto" for input and "en" for output when nothing is selected.
            string input = inp != null ? inp.Code : "auto";
            var outp = _outputCombo.SelectedItem as LanguageOption;
            string output = outp != null ? outp.Code : "en";
            SelectionHookService.SaveLastLanguages(input, output);
            // The callback is copied to a local before closing and called afterwards, so the pair
            // is already saved and the dialog closing when the caller acts.
            var cb = _onConfirm;
            SafeClose();
            if (cb != null) cb(input, output);
        }

        /// <summary>
        /// Any exception from Close is swallowed.
        /// </summary>
        public void SafeClose()
        {
            try
            {
                Close();
            }
            catch
            {
            }
        }

        private sealed class LanguageOption
        {
            public readonly string Code;
            public readonly string Name;
            public LanguageOption(string code, string name) { Code = code; Name = name; }
            /// <summary>
            /// The combos display Name, while Code is the value read back by SelectItem and
            /// Confirm.
            /// </summary>
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// Places the window below and to the right of the cursor, offset by a scaled margin. It
        /// flips left on overflow past the right edge and above on overflow past the bottom, never
        /// above the working area's top. For example, with the area's right edge at 1920, cursor X
        /// 1800, width 300 and margin 22, 1822 + 300 exceeds 1920, so x becomes 1800 - 300 - 22 =
        /// 1478.
        /// </summary>
        private void PositionNear(Point cursor)
        {
            Rectangle area = Screen.GetWorkingArea(cursor);
            int margin = SelectionDpi.Scale(22);
            int x = cursor.X + margin;
            int y = cursor.Y + margin;
            if (x + Width > area.Right) x = cursor.X - Width - margin;
            if (y + Height > area.Bottom) y = Math.Max(area.Top, cursor.Y - Height - margin);
            // Flipping can push the window past the left or top edge, so it is pinned back here
            // before the final clamp.
            if (x < area.Left) x = area.Left;
            if (y < area.Top) y = area.Top;
            Location = new Point(x, y);
            SelectionHookService.ClampToWorkingArea(this, area);
        }
    }
}
