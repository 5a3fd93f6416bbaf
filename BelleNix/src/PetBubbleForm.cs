using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelleNix
{
    // 宠物的对话气泡：显示在宠物上方，圆角或直角，过一会儿自动隐藏。
    internal sealed class PetBubbleForm : PetFormBase
    {
        private const int ShowMs = 8000;
        private readonly System.Windows.Forms.Timer _hideTimer = new System.Windows.Forms.Timer { Interval = ShowMs };
        private bool _rounded;
        private bool _dark;

        public PetBubbleForm()
        {
            Font = new Font("Microsoft YaHei UI", 9F);
            Padding = SelectionDpi.Scale(new Padding(10, 8, 10, 8));
            _hideTimer.Tick += (s, e) => { _hideTimer.Stop(); Hide(); };
        }

        /// <summary>
        /// Shows the text above the pet (inside the working area) and starts the hide timer again.
        /// </summary>
        public void ShowText(string text, bool rounded, Rectangle pet, bool topMost)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            _dark = SelectionTheme.IsDarkMode();
            BackColor = SelectionTheme.WindowBack(_dark);
            ForeColor = SelectionTheme.TextColor(_dark);
            Text = text.Trim();
            _rounded = rounded;
            Size textSize = TextRenderer.MeasureText(Text, Font, SelectionDpi.Scale(new Size(240, 0)), TextFormatFlags.WordBreak);
            Size = new Size(textSize.Width + Padding.Horizontal, textSize.Height + Padding.Vertical);
            Location = new Point(pet.Left + (pet.Width - Width) / 2, pet.Top - Height - SelectionDpi.Scale(6));
            Region = null;
            if (rounded)
            {
                using (GraphicsPath path = Outline(new Rectangle(Point.Empty, Size)))
                    Region = new Region(path);
            }
            TopMost = topMost;
            Show();
            SelectionHookService.ClampToWorkingArea(this, Rectangle.Empty);
            SelectionHookService.AssertTopMost(this);
            Invalidate();
            _hideTimer.Stop();
            _hideTimer.Start();
        }

        private GraphicsPath Outline(Rectangle bounds)
        {
            var path = new GraphicsPath();
            if (!_rounded)
            {
                path.AddRectangle(bounds);
                return path;
            }
            int diameter = SelectionDpi.Scale(16);
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = Outline(new Rectangle(0, 0, Width - 1, Height - 1)))
            using (var border = new Pen(SelectionTheme.BorderColor(_dark)))
                e.Graphics.DrawPath(border, path);
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(Padding.Left, Padding.Top, Width - Padding.Horizontal, Height - Padding.Vertical),
                ForeColor, TextFormatFlags.WordBreak);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _hideTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
