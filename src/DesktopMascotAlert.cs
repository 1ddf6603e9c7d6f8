using System;
using System.Drawing;
using System.Windows.Forms;

namespace DorriTo.Desktop;

/// <summary>
/// The desktop popup for an alert: borderless, topmost and out of the taskbar. MainForm places it
/// bottom-right and reuses it; a click anywhere on it hides it and runs the action it was made with.
/// </summary>
internal sealed class DesktopMascotAlert : Form
{
    private readonly Action clicked;
    private readonly Label caption = new() { Dock = DockStyle.Top, Height = 28, Padding = new Padding(12, 0, 12, 0), BackColor = Color.FromArgb(16, 91, 166), ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 9, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label titleLabel = new() { Dock = DockStyle.Top, Height = 30, Padding = new Padding(12, 6, 12, 0), ForeColor = Color.FromArgb(16, 91, 166), Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold), AutoEllipsis = true };
    private readonly Label bodyLabel = new() { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 8), ForeColor = Color.FromArgb(70, 82, 96), Font = new Font("Microsoft YaHei UI", 9), AutoEllipsis = true };

    public DesktopMascotAlert(Action clicked)
    {
        this.clicked = clicked;
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Size = new Size(320, 128);
        BackColor = Color.FromArgb(247, 249, 252);
        Cursor = Cursors.Hand;
        // Docked controls are laid out in reverse order of addition, as in MainForm's header.
        Controls.Add(bodyLabel);
        Controls.Add(titleLabel);
        Controls.Add(caption);
        foreach (Control control in Controls) control.Click += (_, _) => OnClick(EventArgs.Empty);
    }

    public void SetContent(string title, string body, bool isChat)
    {
        caption.Text = isChat ? "即时沟通" : "工作提醒";
        titleLabel.Text = title;
        bodyLabel.Text = body;
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        Hide();
        clicked();
    }
}
