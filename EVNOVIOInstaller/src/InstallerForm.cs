using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.ComponentModel;

namespace EVNOVIOInstaller;

/// <summary>
/// The window cannot be closed until installation ends, because the control box and close button
/// stay off and user close requests are refused until success or failure.
/// </summary>
internal sealed class InstallerForm : Form
{
    private readonly Label _statusLabel;
    private readonly TextBox _logBox;
    private readonly ProgressBar _progressBar;
    private readonly Button _closeButton;
    private bool _started;

    public InstallerForm()
    {
        Text = "CX LORLEVEL 桌面安装程序";
        ClientSize = new Size(620, 360);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = true;
        ControlBox = false;
        Font = new Font("Microsoft YaHei UI", 9F);

        try
        {
            // ProcessPath can be null, and the empty-path fallback then throws into the catch
            // below.
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? string.Empty);
        }
        catch
        {
            // Icon extraction is cosmetic and should never block installation.
        }

        Label titleLabel = new()
        {
            AutoSize = true,
            Location = new Point(28, 22),
            Font = new Font(Font, FontStyle.Bold),
            Text = "CX LORLEVEL 桌面版"
        };

        Label subtitleLabel = new()
        {
            AutoSize = true,
            Location = new Point(29, 52),
            ForeColor = Color.DimGray,
            Text = "正在配置证书、旁加载权限和对应架构依赖"
        };

        _statusLabel = new Label
        {
            AutoSize = true,
            Location = new Point(29, 88),
            Text = "正在准备安装..."
        };

        _progressBar = new ProgressBar
        {
            Location = new Point(29, 116),
            Size = new Size(562, 18),
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 25
        };

        _logBox = new TextBox
        {
            Location = new Point(29, 151),
            Size = new Size(562, 150),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.White,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };

        _closeButton = new Button
        {
            Location = new Point(499, 318),
            Size = new Size(92, 28),
            Text = "关闭",
            Enabled = false,
            Anchor = AnchorStyles.Right | AnchorStyles.Bottom
        };
        _closeButton.Click += (_, _) => Close();

        Controls.Add(titleLabel);
        Controls.Add(subtitleLabel);
        Controls.Add(_statusLabel);
        Controls.Add(_progressBar);
        Controls.Add(_logBox);
        Controls.Add(_closeButton);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        // OnShown can run again if the form is re-shown; this flag keeps installation from
        // starting twice.
        if (_started)
        {
            return;
        }

        _started = true;
        // Fire-and-forget is used because InstallAsync catches every exception itself and reports
        // it in the log.
        _ = InstallAsync();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing && !_closeButton.Enabled)
        {
            e.Cancel = true;
        }

        base.OnFormClosing(e);
    }

    private async Task InstallAsync()
    {
        // Progress is created on the UI thread, so its callback updates the controls there even
        // though Install runs on a pool thread.
        Progress<string> progress = new(message =>
        {
            _statusLabel.Text = message;
            _logBox.AppendText(message + Environment.NewLine);
        });

        try
        {
            // Install runs off the UI thread so the marquee keeps animating and the window stays
            // responsive.
            await Task.Run(() => InstallerCore.Install(progress));
            _statusLabel.Text = "安装完成";
            _closeButton.Enabled = true;
            ControlBox = true;

            bool deletePackage = MessageBox.Show(
                this,
                "CX LORLEVEL 安装完成。" + Environment.NewLine + Environment.NewLine +
                "是否删除本次使用的安装包？" + Environment.NewLine + Environment.NewLine +
                "选择「否」会保留安装包，便于在其他电脑上再次安装。",
                "安装完成",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes;

            if (deletePackage)
            {
                _logBox.AppendText("安装完成，安装包将在程序退出后自动删除。" + Environment.NewLine);
                // Deletion only takes effect after the process exits, so the form can still close
                // normally.
                InstallerCore.ScheduleSelfDelete();
            }
            else
            {
                _logBox.AppendText("安装完成，安装包已保留。" + Environment.NewLine);
            }

            // A short pause of 1200 ms lets the final log line be seen before the window closes
            // itself.
            await Task.Delay(1200);

            // The user may already have closed the window during the delay, since the close button
            // is enabled by now.
            if (!IsDisposed)
            {
                Close();
            }
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "安装失败，请查看详细信息";
            _logBox.AppendText(Environment.NewLine + ex.Message + Environment.NewLine);
            _logBox.AppendText(ex + Environment.NewLine);
            // The marquee is replaced by an empty continuous bar so the failed state no longer
            // looks busy.
            _progressBar.Style = ProgressBarStyle.Continuous;
            _progressBar.Value = 0;
            _closeButton.Enabled = true;
            ControlBox = true;
        }
    }
}
