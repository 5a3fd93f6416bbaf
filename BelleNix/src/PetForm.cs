using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BelleNix
{
    /// <summary>
    /// The desktop pet, driven by the app's pet:config, pet:set and pet:bubble: a borderless window
    /// of the configured size that draws a plain placeholder with the current state's name. A
    /// click and each showing or hiding are written to the bridge's PetClick\ folder for the app.
    /// </summary>
    internal sealed class PetForm : PetFormBase
    {
        private const string HiddenState = "hide";
        private const int AnimationIntervalMs = 120;
        private static PetForm _current;
        private readonly PetBubbleForm _bubble = new PetBubbleForm();
        private readonly System.Windows.Forms.Timer _animationTimer = new System.Windows.Forms.Timer { Interval = AnimationIntervalMs };
        private bool _enabled;
        private string _clickAction = "main";
        private bool _roundedBubble = true;
        private bool _dark;
        private int _phase;

        public PetForm()
        {
            DoubleBuffered = true;
            // The window's title is the state it shows.
            Text = "idle";
            Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            // Until a pet:config says otherwise: the app's default size, at the bottom right of the screen.
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Size = SelectionDpi.Scale(new Size(192, 192));
            Location = new Point(area.Right - Width - SelectionDpi.Scale(24), area.Bottom - Height - SelectionDpi.Scale(24));
            _animationTimer.Tick += (s, e) => { _phase++; Invalidate(); };
            MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) SendClick(); };
        }

        private static string ClickDirectory
        {
            get { return Path.Combine(CommandEngine.BridgeDirectory, "PetClick"); }
        }

        /// <summary>
        /// Runs one pet action on the UI thread; the pet window is made on the first.
        /// </summary>
        internal static void HandleAction(string action, string json)
        {
            if (_current == null || _current.IsDisposed)
            {
                _current = new PetForm();
                // The app only polls this folder once it exists.
                try { Directory.CreateDirectory(ClickDirectory); } catch { }
            }
            switch (action)
            {
                case "pet:config":
                    int size = CommandEngine.ReadJsonInt(json, "size");
                    _current.ApplyConfig(CommandEngine.ReadJsonBool(json, "enabled"), size == 128 || size == 256 ? size : 192,
                        CommandEngine.ReadJsonBool(json, "alwaysOnTop"), CommandEngine.ReadJsonField(json, "clickAction"),
                        CommandEngine.ReadJsonField(json, "bubbleCorner") != "square", CommandEngine.ReadJsonBool(json, "animEnabled"));
                    break;
                case "pet:set":
                    string state = CommandEngine.ReadJsonField(json, "state");
                    _current.Text = string.IsNullOrWhiteSpace(state) ? "idle" : state;
                    _current.Invalidate();
                    _current.UpdateVisibility();
                    break;
                case "pet:bubble":
                    if (_current.Visible) _current._bubble.ShowText(CommandEngine.ReadJsonField(json, "text"), _current._roundedBubble, _current.Bounds, _current.TopMost);
                    break;
            }
        }

        private void ApplyConfig(bool enabled, int size, bool alwaysOnTop, string clickAction, bool roundedBubble, bool animEnabled)
        {
            _enabled = enabled;
            _clickAction = string.IsNullOrWhiteSpace(clickAction) ? "main" : clickAction;
            _roundedBubble = roundedBubble;
            // The bottom right corner stays where it is when the size changes.
            Size scaled = SelectionDpi.Scale(new Size(size, size));
            Bounds = new Rectangle(Right - scaled.Width, Bottom - scaled.Height, scaled.Width, scaled.Height);
            SelectionHookService.SetTopMostNoActivate(this, alwaysOnTop);
            _animationTimer.Enabled = animEnabled;
            Invalidate();
            UpdateVisibility();
        }

        /// <summary>
        /// Shown while enabled and not in state "hide"; each change is told to the app as {visible}.
        /// </summary>
        private void UpdateVisibility()
        {
            bool wanted = _enabled && Text != HiddenState;
            if (wanted == Visible) return;
            if (wanted)
            {
                _dark = SelectionTheme.IsDarkMode();
                Show(); // 配合 ShowWithoutActivation，不夺走前台焦点。
                SelectionHookService.ClampToWorkingArea(this, Rectangle.Empty);
                SelectionHookService.AssertTopMost(this);
            }
            else
            {
                _bubble.Hide();
                Hide();
            }
            WriteRequest(wanted ? "{\"visible\":true}" : "{\"visible\":false}");
        }

        /// <summary>
        /// A click asks the app for the configured click action.
        /// </summary>
        internal void SendClick()
        {
            WriteRequest("{\"action\":\"" + CommandEngine.EscapeJson(_clickAction) + "\",\"time\":\"" + Program.Now() + "\"}");
        }

        private static void WriteRequest(string json)
        {
            try
            {
                Directory.CreateDirectory(ClickDirectory);
                CommandEngine.WriteFileWithRetry(Path.Combine(ClickDirectory, Guid.NewGuid().ToString("N") + ".req.json"), json, 3);
            }
            catch { }
        }

        /// <summary>
        /// A circle with the state's name; with animation on it bobs up and down.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(SelectionTheme.WindowBack(_dark));
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int margin = Width / 8;
            int bob = _animationTimer.Enabled ? (int)Math.Round(Math.Sin(_phase * 0.5) * margin / 2) : 0;
            var circle = new Rectangle(margin, margin + bob, Width - 2 * margin, Height - 2 * margin);
            using (var fill = new SolidBrush(SelectionTheme.AccentColor(_dark)))
                e.Graphics.FillEllipse(fill, circle);
            TextRenderer.DrawText(e.Graphics, Text, Font, circle, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _animationTimer.Dispose();
                _bubble.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
