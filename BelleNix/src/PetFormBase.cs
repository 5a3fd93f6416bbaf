using System.Windows.Forms;

namespace BelleNix
{
    /// <summary>
    /// The pet's windows: borderless, not in the taskbar, and never taking the foreground.
    /// </summary>
    internal abstract class PetFormBase : Form
    {
        protected PetFormBase()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE：不出现在任务栏，也不抢走前台焦点。
                cp.ExStyle |= 0x08000080;
                return cp;
            }
        }
    }
}
