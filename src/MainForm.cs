using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorriTo.Desktop;

internal sealed class MainForm : Form
{
    private const string HomeUrl = "https://www.oa-portal.example/smart-oa/index.php";
    private const string VersionUrl = "https://www.oa-portal.example/smart-oa/desktop-version.php";
    private const string ClientVersion = "1.4.2";
    private readonly WebView2 browser = new();
    private readonly Panel browserHost = new();
    private readonly Button backButton;
    private readonly Button forwardButton;
    private readonly Button refreshButton;
    private readonly Button homeButton;
    /// <summary>
    /// Shares the navigation button styling but is resized, relabelled and darkened in the
    /// constructor so it reads as a text button rather than an icon.
    /// </summary>
    private readonly Button externalButton;
    private readonly Button updateButton;
    private readonly Label pageTitle = new();
    private readonly ToolTip toolTip = new();
    private readonly ToolStripStatusLabel statusLabel = new();
    private readonly ToolStripStatusLabel securityLabel = new();
    private readonly ToolStripProgressBar progress = new();
    private readonly NotifyIcon trayIcon = new();
    private DesktopMascotAlert? mascotAlert;
    /// <summary>
    /// Starts at the home page so a balloon or popup clicked before any chat message arrives still
    /// lands inside the portal.
    /// </summary>
    private string lastAlertUrl = HomeUrl;

    public MainForm()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        Text = "星舟 - 智能物流供应链";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(980, 680);
        BackColor = Color.White;
        KeyPreview = true;

        trayIcon.Icon = Icon;
        trayIcon.Text = "星舟即时沟通提醒";
        trayIcon.Visible = true;
        trayIcon.BalloonTipIcon = ToolTipIcon.Info;
        // Clicking the balloon restores and maximizes the window before navigating, so a form left
        // hidden or minimized is brought back first.
        trayIcon.BalloonTipClicked += (_, _) => { Show(); WindowState = FormWindowState.Maximized; Activate(); Navigate(lastAlertUrl); };
        // Any activation ends the taskbar flash, so however the user returns to the window, the
        // alert stops.
        Activated += (_, _) => NativeMethods.StopTaskbarFlash(Handle);

        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.FromArgb(16, 91, 166), Padding = new Padding(16, 9, 12, 8) };
        var logoLabel = new Label { AutoSize = false, Width = 215, Dock = DockStyle.Left, ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 16, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Text = "星舟" };
        var navigation = new FlowLayoutPanel { AutoSize = false, Width = 500, Dock = DockStyle.Left, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = Padding.Empty };
        backButton = CreateNavButton("←", "返回");
        forwardButton = CreateNavButton("→", "前进");
        refreshButton = CreateNavButton("↻", "刷新");
        homeButton = CreateNavButton("⌂", "返回工作台首页");
        navigation.Controls.Add(backButton);
        navigation.Controls.Add(forwardButton);
        navigation.Controls.Add(refreshButton);
        externalButton = CreateNavButton("↗", "使用默认浏览器打开当前页面");
        updateButton = CreateNavButton("↓", "检查桌面版更新");
        externalButton.Width = 142;
        externalButton.Text = "↗ 浏览器";
        externalButton.Font = new Font("Microsoft YaHei UI", 9, FontStyle.Regular);
        externalButton.BackColor = Color.FromArgb(8, 75, 143);
        updateButton.Width = 108;
        updateButton.Text = "↓ 更新";
        updateButton.Font = new Font("Microsoft YaHei UI", 9, FontStyle.Regular);
        updateButton.BackColor = Color.FromArgb(8, 75, 143);
        navigation.Controls.Add(homeButton);
        navigation.Controls.Add(updateButton);
        navigation.Controls.Add(externalButton);

        pageTitle.Dock = DockStyle.Fill;
        pageTitle.ForeColor = Color.FromArgb(225, 239, 252);
        pageTitle.Font = new Font("Microsoft YaHei UI", 10, FontStyle.Regular);
        pageTitle.TextAlign = ContentAlignment.MiddleLeft;
        pageTitle.AutoEllipsis = true;
        pageTitle.Padding = new Padding(14, 0, 10, 0);
        pageTitle.Text = "智能物流供应链工作台";

        // Docked controls are laid out in reverse order of addition: the logo takes the left edge
        // first, then the navigation, and the fill-docked title gets what remains.
        header.Controls.Add(pageTitle);
        header.Controls.Add(navigation);
        header.Controls.Add(logoLabel);

        var status = new StatusStrip { Dock = DockStyle.Bottom, SizingGrip = false, BackColor = Color.FromArgb(247, 249, 252), ForeColor = Color.FromArgb(70, 82, 96), Font = new Font("Microsoft YaHei UI", 9) };
        statusLabel.Spring = true;
        statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        statusLabel.Text = "正在启动...";
        securityLabel.Text = "安全连接 · oa-portal.example";
        progress.Style = ProgressBarStyle.Marquee;
        progress.MarqueeAnimationSpeed = 24;
        progress.Width = 90;
        status.Items.Add(statusLabel);
        status.Items.Add(progress);
        status.Items.Add(securityLabel);

        browserHost.Dock = DockStyle.Fill;
        browserHost.BackColor = Color.White;
        // The browser is sized by hand in LayoutBrowserSurface rather than docked, so its bounds
        // are always the host's full client area, at least 1x1.
        browser.Dock = DockStyle.None;
        browser.BackColor = Color.White;
        browserHost.Controls.Add(browser);
        browserHost.Resize += (_, _) => LayoutBrowserSurface();
        // As with the header, the fill-docked host is added first so the status strip and header
        // claim their edges before it fills the rest.
        Controls.Add(browserHost);
        Controls.Add(status);
        Controls.Add(header);

        backButton.Click += (_, _) => { if (browser.CanGoBack) browser.GoBack(); };
        forwardButton.Click += (_, _) => { if (browser.CanGoForward) browser.GoForward(); };
        refreshButton.Click += (_, _) => { if (browser.CoreWebView2 is not null) browser.Reload(); };
        homeButton.Click += (_, _) => Navigate(HomeUrl);
        externalButton.Click += (_, _) => OpenExternal(browser.Source?.AbsoluteUri ?? HomeUrl);
        updateButton.Click += async (_, _) => await CheckForUpdatesAsync(true);
        Shown += async (_, _) => await InitializeBrowserAsync();
        // Layout is posted rather than run inline so the host has its new DPI-scaled size by the
        // time the browser is resized.
#if !MONO
        DpiChanged += (_, _) => BeginInvoke(LayoutBrowserSurface);
#endif
        KeyDown += HandleShortcut;
        FormClosed += (_, _) => { trayIcon.Visible = false; trayIcon.Dispose(); };
    }

    private Button CreateNavButton(string text, string hint)
    {
        var button = new Button
        {
            Width = 48,
            Height = 38,
            Margin = new Padding(0, 0, 6, 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Color.White,
            Font = new Font("Microsoft YaHei UI", 13, FontStyle.Bold),
            Text = text,
            TabStop = false,
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(39, 112, 184);
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(8, 70, 132);
        toolTip.SetToolTip(button, hint);
        return button;
    }

    /// <summary>
    /// Creates the WebView2 environment with a per-user data folder, configures it, hooks events,
    /// loads the home page and then checks for updates quietly. A missing runtime gets its own
    /// prompt; any other failure stops with an error dialog.
    /// </summary>
    private async Task InitializeBrowserAsync()
    {
        try
        {
            string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalnoTro", "WebView2");
            Directory.CreateDirectory(userData);
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userData);
            // Every CoreWebView2 setting and handler below needs the core to exist, so this await
            // must finish first.
            await browser.EnsureCoreWebView2Async(environment);
            LayoutBrowserSurface();
            ApplyDpiZoom();
            browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            browser.CoreWebView2.Settings.IsZoomControlEnabled = true;
            browser.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = true;
            browser.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            browser.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            browser.CoreWebView2.NavigationStarting += BrowserNavigationStarting;
            browser.CoreWebView2.NavigationCompleted += BrowserNavigationCompleted;
            browser.CoreWebView2.NewWindowRequested += BrowserNewWindowRequested;
            browser.CoreWebView2.DocumentTitleChanged += (_, _) => UpdateTitle();
            browser.CoreWebView2.WebMessageReceived += BrowserWebMessageReceived;
            browser.CoreWebView2.DownloadStarting += (_, _) => BeginInvoke(() => statusLabel.Text = "文件正在下载，请在下载列表中查看");
            // A dead browser process leaves the control unusable until it is made again, so the app
            // restarts; a page process comes back by reloading.
            browser.CoreWebView2.ProcessFailed += (_, e) => BeginInvoke(() => { statusLabel.Text = "页面进程需要恢复"; if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) Application.Restart(); else browser.Reload(); });
            Navigate(HomeUrl);
            // Runs after the home page request so a slow version server does not delay the portal;
            // false keeps "already current" and failure dialogs silent.
            await CheckForUpdatesAsync(false);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            progress.Visible = false;
            statusLabel.Text = "缺少 Edge WebView2 运行组件";
            DialogResult result = MessageBox.Show(this, "电脑缺少 Microsoft Edge WebView2 运行组件，安装后才能使用星舟电脑桌面版。是否打开微软官方下载页面？", "需要安装运行组件", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (result == DialogResult.Yes) OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
        }
        catch (Exception ex)
        {
            progress.Visible = false;
            statusLabel.Text = "启动失败";
            MessageBox.Show(this, "星舟电脑桌面版启动失败：\n" + ex.Message, "启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Only messages with type "ryt-notification" and kind "communication" raise an alert; a
    /// missing kind counts as "work" and is dropped. Missing title, body or url fall back to
    /// defaults.
    /// </summary>
    private void BrowserWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string json = e.WebMessageAsJson ?? string.Empty;
        if (!Regex.IsMatch(json, "\\\"type\\\"\\s*:\\s*\\\"ryt-notification\\\"", RegexOptions.IgnoreCase)) return;
        string kind = JsonText(json, "kind", "work");
        if (!string.Equals(kind, "communication", StringComparison.OrdinalIgnoreCase)) return;
        string title = JsonText(json, "title", "星舟即时消息");
        string body = JsonText(json, "body", "您有新的即时沟通消息");
        string url = JsonText(json, "url", HomeUrl);
        ShowDesktopAlert(title, body, url, true);
    }

    /// <summary>
    /// Reads one string field with a regex instead of a JSON parser. The capture allows escaped
    /// quotes, and "\/" is turned into "/" before Regex.Unescape handles the other escapes.
    /// Non-string values and absent keys return the fallback.
    /// </summary>
    private static string JsonText(string json, string key, string fallback)
    {
        Match match = Regex.Match(json, "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*\\\"((?:\\\\.|[^\\\"])*)\\\"");
        return match.Success ? Regex.Unescape(match.Groups[1].Value.Replace("\\/", "/")) : fallback;
    }

    private void ShowDesktopAlert(string title, string body, string url = HomeUrl, bool isChat = false)
    {
        // Posted to the UI thread because the tray icon, window state and popup may only be
        // touched there.
        BeginInvoke(() =>
        {
            lastAlertUrl = string.IsNullOrWhiteSpace(url) ? HomeUrl : url;
            System.Media.SystemSounds.Exclamation.Play();
            // Cut to 63 and 240 characters so the tray icon accepts the title and text; longer
            // strings would otherwise be rejected.
            trayIcon.BalloonTipTitle = title.Length > 63 ? title.Substring(0, 63) : title;
            trayIcon.BalloonTipText = body.Length > 240 ? body.Substring(0, 240) : body;
            trayIcon.ShowBalloonTip(10000);
            // Flashes only when the user is elsewhere; the Activated handler stops it again.
            if (WindowState == FormWindowState.Minimized || !ContainsFocus) NativeMethods.StartTaskbarFlash(Handle);
            ShowMascotAlert(title, body, url, isChat);
        });
    }

    private void ShowMascotAlert(string title, string body, string url, bool isChat)
    {
        // One popup is reused for all alerts and rebuilt only after it has been disposed, so
        // repeated messages update one window instead of stacking.
        if (mascotAlert is null || mascotAlert.IsDisposed)
        {
            mascotAlert = new DesktopMascotAlert(() =>
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Maximized;
                Show();
                Activate();
                NativeMethods.StopTaskbarFlash(Handle);
                // Reads lastAlertUrl when clicked, not the url at creation, so the reused popup
                // always opens the most recent alert's page.
                Navigate(lastAlertUrl);
            });
        }

        mascotAlert.SetContent(title, body, isChat);
        Rectangle workingArea = Screen.FromControl(this).WorkingArea;
        // Places the popup 18 px in from the bottom-right of the working area, clamped to the
        // top-left so it stays on screen when it is larger than the area.
        mascotAlert.Location = new Point(Math.Max(workingArea.Left, workingArea.Right - mascotAlert.Width - 18), Math.Max(workingArea.Top, workingArea.Bottom - mascotAlert.Height - 18));
        if (!mascotAlert.Visible) mascotAlert.Show(this);
        mascotAlert.BringToFront();
    }

    private void BrowserNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Relative or unparsable addresses are left to the browser.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? target)) return;
        if (!IsTrusted(target))
        {
            // Any host outside the portal is cancelled here and handed to the default browser, so
            // the embedded view only ever shows the portal over https.
            e.Cancel = true;
            OpenExternal(target.AbsoluteUri);
            return;
        }

        progress.Visible = true;
        statusLabel.Text = "正在载入...";
        securityLabel.Text = "安全连接 · " + target.Host;
    }

    private void BrowserNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        progress.Visible = false;
        statusLabel.Text = e.IsSuccess ? "已连接" : "页面载入失败，请检查网络后刷新";
        ApplyDpiZoom();
        UpdateTitle();
    }

    private void ApplyDpiZoom()
    {
        browser.ZoomFactor = 1.0d;
    }

    private void LayoutBrowserSurface()
    {
        browser.SetBounds(0, 0, Math.Max(1, browserHost.ClientSize.Width), Math.Max(1, browserHost.ClientSize.Height));
    }

    private void BrowserNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Always marked handled so WebView2 never opens its own popup window; portal links load in
        // this view and the rest open externally.
        e.Handled = true;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? target) && IsTrusted(target)) Navigate(target.AbsoluteUri);
        else OpenExternal(e.Uri);
    }

    private void UpdateTitle()
    {
        string title = browser.CoreWebView2 is null ? string.Empty : browser.CoreWebView2.DocumentTitle;
        pageTitle.Text = string.IsNullOrWhiteSpace(title) ? "智能物流供应链工作台" : title;
        Text = string.IsNullOrWhiteSpace(title) ? "星舟 - 智能物流供应链" : title + " - 星舟";
    }

    /// <summary>
    /// Accepts https only, for the bare domain or a real subdomain; the leading dot in the suffix
    /// check stops hosts like "eviloa-portal.example".
    /// </summary>
    private static bool IsTrusted(Uri target)
    {
        if (!string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
        return string.Equals(target.Host, "oa-portal.example", StringComparison.OrdinalIgnoreCase) ||
               target.Host.EndsWith(".oa-portal.example", StringComparison.OrdinalIgnoreCase);
    }

    private void Navigate(string url)
    {
        // Relative paths are resolved against the home page, so "inbox.php" becomes
        // ".../smart-oa/inbox.php".
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? target))
        {
            Uri home = new(HomeUrl);
            if (!Uri.TryCreate(home, url, out target)) return;
        }
        if (!IsTrusted(target))
        {
            OpenExternal(url);
            return;
        }
        // Before the core exists the request is dropped without an error.
        if (browser.CoreWebView2 is not null) browser.CoreWebView2.Navigate(target.AbsoluteUri);
    }

    private static void OpenExternal(string url)
    {
        try
        {
            // Only http, https and mailto reach the shell; anything else throws into the catch and
            // shows the same warning as a failed launch.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? target) || !(target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeMailto)) throw new InvalidOperationException();
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { MessageBox.Show("无法打开外部链接，请检查默认浏览器设置。", "星舟", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private async Task CheckForUpdatesAsync(bool showCurrent)
    {
        try
        {
            using var client = new WebClient();
            client.Encoding = System.Text.Encoding.UTF8;
            // The timestamp query gives a new address on every check so a cached response cannot
            // hide a new version.
            string json = await client.DownloadStringTaskAsync(VersionUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            Match versionMatch = Regex.Match(json, "\\\"version_name\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"");
            Match urlMatch = Regex.Match(json, "\\\"download_url\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"");
            // Only a 64-character hex value counts; anything else is passed on as empty and makes
            // the install refuse.
            Match hashMatch = Regex.Match(json, "\\\"sha256\\\"\\s*:\\s*\\\"([a-fA-F0-9]{64})\\\"");
            if (!versionMatch.Success) return;
            // A malformed version string throws here and ends up in the catch as "cannot check".
            var latest = new Version(versionMatch.Groups[1].Value);
            var current = new Version(ClientVersion);
            if (latest > current)
            {
                string notes = JsonText(json, "release_notes", string.Empty);
                if (notes.Length > 600) notes = notes.Substring(0, 600) + "...";
                DialogResult result = MessageBox.Show(this, "发现星舟电脑桌面版 " + latest + "，是否立即在 APP 内下载并安装？" + (string.IsNullOrWhiteSpace(notes) ? string.Empty : "\n\n本次更新：\n" + notes), "发现新版本", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (result == DialogResult.Yes && urlMatch.Success) await DownloadAndInstallUpdateAsync(urlMatch.Groups[1].Value.Replace("\\/", "/"), hashMatch.Success ? hashMatch.Groups[1].Value : string.Empty, latest.ToString());
            }
            else if (showCurrent)
            {
                MessageBox.Show(this, "当前已是最新版本 " + ClientVersion + "。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch
        {
            if (showCurrent) MessageBox.Show(this, "暂时无法检查更新，请稍后重试。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Downloads the installer into the temp folder, requires at least 1024 bytes and a matching
    /// SHA-256, then starts it and exits the app. On any failure the file is deleted and the UI is
    /// restored.
    /// </summary>
    private async Task DownloadAndInstallUpdateAsync(string url, string expectedHash, string version)
    {
        // The download must come from the same https portal hosts as navigation.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? source) || !IsTrusted(source))
        {
            MessageBox.Show(this, "更新下载地址未通过安全校验。", "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string target = Path.Combine(Path.GetTempPath(), "dorrito-windows-setup-v" + version + ".exe");
        updateButton.Enabled = false;
        progress.Visible = true;
        progress.Style = ProgressBarStyle.Continuous;
        progress.Minimum = 0;
        progress.Maximum = 100;
        progress.Value = 0;
        statusLabel.Text = "正在下载电脑端更新...";
        bool launched = false;

        try
        {
            // Removes an old file of the same name so a stale installer can never pass the checks
            // that follow.
            if (File.Exists(target)) File.Delete(target);
            using var client = new WebClient();
            client.DownloadProgressChanged += (_, args) =>
            {
                // Progress events come off the UI thread and may fire while the form is closing,
                // so disposed forms are skipped before posting.
                if (IsDisposed) return;
                BeginInvoke(() =>
                {
                    // Clamped to 0..100 because ProgressBar.Value throws outside its range.
                    progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, args.ProgressPercentage));
                    statusLabel.Text = "正在下载电脑端更新 " + args.ProgressPercentage + "%";
                });
            };
            await client.DownloadFileTaskAsync(source, target);
            if (!File.Exists(target) || new FileInfo(target).Length < 1024) throw new InvalidDataException("下载的安装包不完整。");
            if (string.IsNullOrWhiteSpace(expectedHash)) throw new InvalidDataException("服务器没有提供安装包校验值。");
            string actualHash = ComputeSha256(target);
            if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装包安全校验失败，请重新检查更新。");

            statusLabel.Text = "下载完成，正在启动安装程序...";
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            // Set before Application.Exit so the finally block leaves the UI alone while the app
            // shuts down.
            launched = true;
            Application.Exit();
        }
        catch (Exception ex)
        {
            try { if (File.Exists(target)) File.Delete(target); } catch { }
            MessageBox.Show(this, "电脑端更新失败：\n" + ex.Message, "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            if (!launched)
            {
                updateButton.Enabled = true;
                progress.Style = ProgressBarStyle.Marquee;
                progress.Value = 0;
                progress.Visible = false;
                statusLabel.Text = "更新检查完成";
            }
        }
    }

    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        byte[] bytes = sha.ComputeHash(stream);
        var builder = new System.Text.StringBuilder(bytes.Length * 2);
        // Lower-case hex; the comparison ignores case, so upper-case hashes from the server also
        // match.
        foreach (byte value in bytes) builder.Append(value.ToString("x2"));
        return builder.ToString();
    }

    private void HandleShortcut(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F5 || (e.Control && e.KeyCode == Keys.R))
        {
            if (browser.CoreWebView2 is not null) browser.Reload();
            e.Handled = true;
        }
        else if (e.Alt && e.KeyCode == Keys.Left && browser.CanGoBack)
        {
            browser.GoBack();
            e.Handled = true;
        }
        else if (e.Alt && e.KeyCode == Keys.Right && browser.CanGoForward)
        {
            browser.GoForward();
            e.Handled = true;
        }
        else if (e.Control && e.KeyCode == Keys.Home)
        {
            Navigate(HomeUrl);
            e.Handled = true;
        }
    }
}
