using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace DorriTo.Desktop.Tests;

public class MainFormTests
{
    private const string Site = "https://www.oa-portal.example/smart-oa/";

    [Fact]
    public void StartLoadsTheHomePage() => Ui.Run(async form =>
    {
        await Ui.Loaded(form, "星舟工作台");
        Assert.Equal("星舟工作台", Ui.Get<Label>(form, "pageTitle").Text);
        // Over https, the security label shows a fixed prefix followed by the page's host.
        Assert.Equal("安全连接 · www.oa-portal.example", Ui.Get<ToolStripStatusLabel>(form, "securityLabel").Text);
        Assert.Equal(Site + "index.php", Ui.Get<WebView2>(form, "browser").Source!.AbsoluteUri);
    });

    [Fact]
    public void ButtonsAndShortcutsNavigateThePortal() => Ui.Run(async form =>
    {
        await Ui.Loaded(form, "星舟工作台");
        Ui.Follow(form, "待办事项");
        await Ui.Loaded(form, "待办事项");
        Ui.Get<Button>(form, "backButton").PerformClick();
        await Ui.Loaded(form, "星舟工作台");
        Ui.Get<Button>(form, "forwardButton").PerformClick();
        await Ui.Loaded(form, "待办事项");
        Ui.Get<Button>(form, "refreshButton").PerformClick();
        // The status is read straight after the click: the stub raises NavigationStarting before
        // Load's first await, so the loading text is already set at that point.
        Assert.Equal("正在载入...", Ui.Get<ToolStripStatusLabel>(form, "statusLabel").Text);
        await Ui.Loaded(form, "待办事项");
        Ui.Get<Button>(form, "homeButton").PerformClick();
        await Ui.Loaded(form, "星舟工作台");
        // History is now index, tasks, index, because the home button added a new entry after
        // tasks. Alt+Left therefore steps back to entry 1, tasks.php.
        Ui.Call(form, "OnKeyDown", new KeyEventArgs(Keys.Alt | Keys.Left));
        await Ui.Loaded(form, "待办事项");
        Assert.Equal(Site + "tasks.php", Ui.Get<WebView2>(form, "browser").Source!.AbsoluteUri);
    });

    [Fact]
    public void OutsideLinksLeaveTheViewAndNewWindowsStayInIt() => Ui.Run(async form =>
    {
        var browser = Ui.Get<WebView2>(form, "browser");
        await Ui.Loaded(form, "星舟工作台");
        // The answer is armed before the click, so its timer catches the warning box that the
        // outside link raises. The view keeps index.php as its source.
        Task<string> warning = Ui.Answer(DialogResult.OK);
        Ui.Follow(form, "外部网站");
        Assert.Equal("无法打开外部链接，请检查默认浏览器设置。", await warning);
        Assert.Equal(Site + "index.php", browser.Source!.AbsoluteUri);
        // This link has target="_blank", so the stub raises NewWindowRequested, and the page still
        // ends up loaded in the same view.
        Ui.Follow(form, "报表中心（新窗口）");
        await Ui.Loaded(form, "报表中心");

        // Only https hosts equal to oa-portal.example or below it pass; plain http and a host that
        // only ends in the same letters both fail.
        Assert.True((bool)Ui.Call(typeof(MainForm), "IsTrusted", new Uri("https://oa-portal.example/"))!);
        Assert.True((bool)Ui.Call(typeof(MainForm), "IsTrusted", new Uri("https://mail.oa-portal.example/a"))!);
        Assert.False((bool)Ui.Call(typeof(MainForm), "IsTrusted", new Uri("http://www.oa-portal.example/"))!);
        Assert.False((bool)Ui.Call(typeof(MainForm), "IsTrusted", new Uri("https://eviloa-portal.example/"))!);
        // Navigate takes a path relative to the portal, which resolves to Site + "tasks.php".
        Ui.Call(form, "Navigate", "tasks.php");
        await Ui.Loaded(form, "待办事项");
        Assert.Equal(Site + "tasks.php", browser.Source!.AbsoluteUri);
    });

    [Fact]
    public void ChatMessageRaisesTheAlertsAndClickingReturnsToItsPage() => Ui.Run(async form =>
    {
        var tray = Ui.Get<NotifyIcon>(form, "trayIcon");
        await Ui.Loaded(form, "星舟工作台");
        Ui.Follow(form, "即时沟通");
        await Ui.Until(() => Ui.Get<Form?>(form, "mascotAlert") is { Visible: true });
        var popup = Ui.Get<Form>(form, "mascotAlert");
        // Docked labels are added body, title, caption, so reversing the collection gives the
        // order on screen.
        Assert.Equal(new[] { "即时沟通", "王经理", "请今天下班前确认入库单。" }, popup.Controls.Cast<Control>().Select(c => c.Text).Reverse());
        Assert.Equal("王经理", tray.BalloonTipTitle);
        Assert.Equal("请今天下班前确认入库单。", tray.BalloonTipText);
        // Calling OnClick directly hides the popup and runs its click action, which loads
        // tasks.php.
        Ui.Call(popup, "OnClick", EventArgs.Empty);
        await Ui.Loaded(form, "待办事项");
        Assert.False(popup.Visible);
        Assert.Equal(Site + "tasks.php", Ui.Get<WebView2>(form, "browser").Source!.AbsoluteUri);
    });

    [Fact]
    public void AlertRulesFiltersDefaultsEscapesAndCuts() => Ui.Run(async form =>
    {
        var tray = Ui.Get<NotifyIcon>(form, "trayIcon");
        void Send(string json) => Ui.Call(form, "BrowserWebMessageReceived", null, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json });
        await Ui.Loaded(form, "星舟工作台");
        // Neither a work notification nor one with no kind creates the popup at all; the delay
        // gives any alert time to appear.
        Send("{\"type\":\"ryt-notification\",\"kind\":\"work\",\"title\":\"工作\"}");
        Send("{\"type\":\"ryt-notification\",\"title\":\"无类别\"}");
        await Task.Delay(300);
        Assert.Null(Ui.Get<Form?>(form, "mascotAlert"));

        // A title of 70 characters and a body of 250 come out in the balloon as 63 and 240
        // characters.
        Ui.Call(form, "ShowDesktopAlert", new string('题', 70), new string('文', 250), "chat.php", true);
        await Ui.Until(() => tray.BalloonTipTitle == new string('题', 63));
        Assert.Equal(new string('文', 240), tray.BalloonTipText);
        // A communication notice with no title or body gets the default texts, and with no address
        // the last alert address becomes Site + "index.php".
        Send("{\"type\":\"ryt-notification\",\"kind\":\"communication\"}");
        await Ui.Until(() => tray.BalloonTipTitle == "星舟即时消息");
        Assert.Equal("您有新的即时沟通消息", tray.BalloonTipText);
        Assert.Equal(Site + "index.php", Ui.Get<string>(form, "lastAlertUrl"));
        Assert.Equal("a\"b/c星", Ui.Call(typeof(MainForm), "JsonText", "{\"t\":\"a\\\"b\\/c\\u661f\"}", "t", "-"));
    });

    [Fact]
    public void UpdateDownloadsVerifiesAndStartsTheInstaller()
    {
        // The downloaded installer is expected in the temp folder under a name carrying the
        // offered version.
        string installer = Path.Combine(Portal.Stubs, ".run", "setup.exe");
        string target = Path.Combine(Path.GetTempPath(), "dorrito-windows-setup-v1.5.0.exe");
        string offer = string.Empty;
        using (new Portal("1.5.0", installer))
        {
            Ui.Run(async form =>
            {
                // The offer made at startup is declined; the one from the update button is
                // accepted and its text is kept.
                Assert.StartsWith("发现星舟电脑桌面版 1.5.0", await Ui.Answer(DialogResult.No));
                _ = Ui.Answer(DialogResult.Yes, text => offer = text);
                Ui.Get<Button>(form, "updateButton").PerformClick();
                // The steps never finish: accepting makes the client exit to run the installer,
                // which is why exits is true.
                await Task.Delay(Timeout.Infinite);
            }, exits: true);
        }
        Assert.Equal("发现星舟电脑桌面版 1.5.0，是否立即在 APP 内下载并安装？\n\n本次更新：\n修复即时沟通提醒，提升页面载入速度。", offer);
        // The saved file must match the served installer byte for byte.
        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(target));
    }

    [Fact]
    public void UpdateSaysWhenItCannotCheckIsCurrentOrGetsABadInstaller()
    {
        // With no version, the proxy points at a port where nothing listens, so both the page load
        // and the update check fail.
        var unreachable = new Portal();
        Ui.Run(async form =>
        {
            var updateButton = Ui.Get<Button>(form, "updateButton");
            var status = Ui.Get<ToolStripStatusLabel>(form, "statusLabel");
            await Ui.Until(() => status.Text == "页面载入失败，请检查网络后刷新");
            await Task.Delay(500);
            // A failed check at startup opens no message box; only the button's check reports the
            // failure.
            Assert.Null(Ui.OpenMessageBox());
            Task<string> failed = Ui.Answer(DialogResult.OK);
            updateButton.PerformClick();
            Assert.Equal("暂时无法检查更新，请稍后重试。", await failed);
            // Once Dispose restores the earlier proxy, the check reports the current version,
            // 1.4.2.
            unreachable.Dispose();
            Task<string> current = Ui.Answer(DialogResult.OK);
            updateButton.PerformClick();
            Assert.Equal("当前已是最新版本 1.4.2。", await current);

            string installer = Path.GetTempFileName();
            File.Copy(Path.Combine(Portal.Stubs, ".run", "setup.exe"), installer, true);
            using (new Portal("1.5.0", installer))
            {
                // Appending to the installer while the offer is open makes the served file differ
                // from what the check announced, so verification refuses it.
                Task<string> offer = Ui.Answer(DialogResult.Yes, _ => File.AppendAllText(installer, "changed after the check"));
                updateButton.PerformClick();
                await offer;
                Task<string> refused = Ui.Answer(DialogResult.OK);
                Assert.Equal("电脑端更新失败：\n安装包安全校验失败，请重新检查更新。", await refused);
            }
            File.Delete(installer);
            await Ui.Until(() => updateButton.Enabled);
            Assert.Equal("更新检查完成", status.Text);
            // The refused download leaves no installer behind in the temp folder.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "dorrito-windows-setup-v1.5.0.exe")));
        });
    }
}
