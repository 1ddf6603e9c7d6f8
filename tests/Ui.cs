using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorriTo.Desktop.Tests;

/// <summary>Drives MainForm as Program runs it, through its own controls and handlers.</summary>
internal static class Ui
{
    private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

    private static readonly BlockingCollection<Action> Work = new();

    /// <summary>
    /// One UI thread for all tests: Mono posts every await's continuation to the thread that made
    /// the first WindowsFormsSynchronizationContext.
    /// </summary>
    static Ui()
    {
        var thread = new Thread(() => { foreach (Action action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Runs a MainForm with Application.Run on the UI thread and, once shown, the steps; the form
    /// closes after them. Returns when the form's message loop ends, which only a client that
    /// exits may end before the steps do.
    /// </summary>
    public static void Run(Func<MainForm, Task> steps, bool exits = false)
    {
        Exception? failure = null;
        bool finished = false;
        using var ended = new ManualResetEventSlim();
        Work.Add(() =>
        {
            var form = new MainForm();
            form.Shown += async (_, _) =>
            {
                try { await steps(form); finished = true; }
                catch (Exception ex) { failure = ex; }
                form.Close();
            };
            Application.Run(form);
            ended.Set();
        });
        Assert.True(ended.Wait(TimeSpan.FromSeconds(60)), "the client did not finish");
        if (failure is not null) throw new Exception(failure.Message, failure);
        Assert.True(finished != exits, exits ? "the client did not exit" : "the client exited");
    }

    public static T Get<T>(object target, string name) => (T)target.GetType().GetField(name, Members)!.GetValue(target)!;

    public static object? Call(object target, string name, params object?[] args) =>
        (target as Type ?? target.GetType()).GetMethod(name, Members)!.Invoke(target is Type ? null : target, args);

    public static async Task Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>Waits until the page with this title has loaded and the window title follows it.</summary>
    public static Task Loaded(MainForm form, string title) =>
        Until(() => Get<ToolStripStatusLabel>(form, "statusLabel").Text == "已连接" && form.Text == title + " - 星舟");

    /// <summary>Clicks the link with this text in the browser's page.</summary>
    public static void Follow(MainForm form, string text)
    {
        LinkLabel link = Get<Control>(form, "browser").Controls[0].Controls.OfType<LinkLabel>().Single(l => l.Text == text);
        Call(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
    }

    /// <summary>
    /// Answers the next message box, after handing its text to first while it is open, and gives
    /// back its text once the box has closed.
    /// </summary>
    public static Task<string> Answer(DialogResult answer, Action<string>? first = null)
    {
        var text = new TaskCompletionSource<string>();
        Form? box = null;
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            if (box is null && OpenMessageBox() is Form open)
            {
                box = open;
                first?.Invoke(Get<string>(box, "msgbox_text"));
                Get<Button[]>(box, "buttons").First(b => b?.Text == answer.ToString()).PerformClick();
            }
            else if (box is not null && OpenMessageBox() != box)
            {
                timer.Dispose();
                text.SetResult(Get<string>(box, "msgbox_text"));
            }
        };
        timer.Start();
        return text.Task;
    }

    public static Form? OpenMessageBox() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
}

/// <summary>
/// A portal stand-in of the test's own, announcing version and serving installer, that the client
/// reaches as its proxy until disposed; with no version, nothing listens there.
/// </summary>
internal sealed class Portal : IDisposable
{
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    private readonly IWebProxy before = WebRequest.DefaultWebProxy;
    private readonly Process? process;

    public Portal(string? version = null, string? installer = null)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        if (version is not null)
        {
            process = Process.Start(new ProcessStartInfo("python3", $"\"{Stubs}/portal.py\" {port} {version} \"{installer}\"") { UseShellExecute = false });
            for (int i = 0; i < 50 && !Listening(port); i++) Thread.Sleep(100);
        }
        WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
    }

    private static bool Listening(int port)
    {
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    public void Dispose()
    {
        WebRequest.DefaultWebProxy = before;
        process?.Kill();
    }
}
