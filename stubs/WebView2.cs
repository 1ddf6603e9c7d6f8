// Stand-in for the Microsoft.Web.WebView2 package off Windows, where neither the Edge WebView2
// runtime nor its WinForms control runs. It fetches pages with WebClient (so http_proxy and the
// trusted CA apply) and shows their title, address and links; it renders nothing else and runs no
// script but chrome.webview.postMessage. Only the members that MainForm uses are here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>Throws when WEBVIEW2_BROWSER_EXECUTABLE_FOLDER names a folder that doesn't exist.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            // userDataFolder is ignored here, whereas the real environment keeps its browser
            // profile in that folder.
            string? folder = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) throw new WebView2RuntimeNotFoundException("No WebView2 runtime in " + folder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>Kept, not acted on.</summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = string.Empty;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = string.Empty;
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; } = string.Empty;
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs { }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;
        internal readonly List<Uri> History = new();
        internal int Index = -1;

        internal CoreWebView2(WinForms.WebView2 view) => this.view = view;

        public CoreWebView2Settings Settings { get; } = new();
        public string DocumentTitle { get; private set; } = string.Empty;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<object?>? DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        /// <summary>Never raised: there is no separate browser process.</summary>
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed { add { } remove { } }

        public void Navigate(string uri) => Load(new Uri(uri), Index + 1, true);

        internal void Follow(Uri target, bool newWindow)
        {
            if (!newWindow) Load(target, Index + 1, true);
            else NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = target.AbsoluteUri });
        }

        /// <summary>Loads the history entry index again, for back, forward and reload.</summary>
        internal void Go(int index) => Load(History[index], index, false);

        /// <summary>Loads target as history entry index; a new entry drops the forward ones.</summary>
        internal async void Load(Uri target, int index, bool newEntry)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = target.AbsoluteUri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            string page;
            bool success = true;
            try
            {
                using var client = new WebClient();
                // Each load downloads the page again with a fresh WebClient, with no cookies or
                // cache, so nothing a page sets carries over to the next page as it would in the
                // real control.
                byte[] data = await client.DownloadDataTaskAsync(target);
                if ((client.ResponseHeaders?["Content-Disposition"] ?? string.Empty).StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
                {
                    DownloadStarting?.Invoke(this, new CoreWebView2DownloadStartingEventArgs());
                    return;
                }
                // The page is always decoded as UTF-8, whatever charset the response declares,
                // while the real control honours the declared charset.
                page = Encoding.UTF8.GetString(data);
            }
            catch (Exception ex)
            {
                // A failed load shows the exception message as the page heading, where the real
                // control shows its built-in error page.
                page = ex.Message;
                success = false;
            }

            if (newEntry)
            {
                History.RemoveRange(index, History.Count - index);
                History.Add(target);
            }
            Index = index;
            string title = success ? WebUtility.HtmlDecode(Regex.Match(page, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value.Trim()) : string.Empty;
            view.ShowPage(target, success ? title : page, success ? page : string.Empty);
            if (title != DocumentTitle)
            {
                DocumentTitle = title;
                DocumentTitleChanged?.Invoke(this, null);
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
            if (!success) return;
            // Messages are raised by scanning the page source for postMessage calls with an object
            // literal once the load completes, not when a script runs. Each such call in the text
            // is raised once, even one that a script would never reach.
            foreach (Match message in Regex.Matches(page, "chrome\\.webview\\.postMessage\\((\\{.*?\\})\\)", RegexOptions.Singleline))
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = message.Groups[1].Value });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private readonly FlowLayoutPanel page = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) };

        public WebView2() => Controls.Add(page);

        public CoreWebView2? CoreWebView2 { get; private set; }
        public Uri? Source => CoreWebView2 is { Index: >= 0 } core ? core.History[core.Index] : null;
        public bool CanGoBack => CoreWebView2 is { Index: > 0 };
        public bool CanGoForward => CoreWebView2 is { } core && core.Index < core.History.Count - 1;
        /// <summary>
        /// Stored only: nothing is scaled here, while the real control zooms the page.
        /// </summary>
        public double ZoomFactor { get; set; } = 1.0d;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            // The environment argument is ignored and the task is already complete, whereas the
            // real control starts a browser process from that environment.
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public void GoBack() { if (CanGoBack) CoreWebView2!.Go(CoreWebView2.Index - 1); }

        public void GoForward() { if (CanGoForward) CoreWebView2!.Go(CoreWebView2.Index + 1); }

        public void Reload() { if (Source is not null) CoreWebView2!.Go(CoreWebView2.Index); }

        /// <summary>Shows the heading (the title, or a failed load's error) and address, then each link of the page.</summary>
        internal void ShowPage(Uri address, string heading, string html)
        {
            while (page.Controls.Count > 0) page.Controls[0].Dispose();
            page.Controls.Add(new Label { AutoSize = true, Font = new Font(Font.FontFamily, 14, FontStyle.Bold), Text = heading + "\n" + address.AbsoluteUri });
            foreach (Match anchor in Regex.Matches(html, "<a\\s[^>]*?href=\"([^\"]*)\"[^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                var link = new LinkLabel { AutoSize = true, Margin = new Padding(0, 8, 0, 0), Text = WebUtility.HtmlDecode(Regex.Replace(anchor.Groups[2].Value, "<.*?>", string.Empty)) };
                var target = new Uri(address, WebUtility.HtmlDecode(anchor.Groups[1].Value));
                bool newWindow = Regex.IsMatch(anchor.Value, "target=\"_blank\"", RegexOptions.IgnoreCase);
                link.LinkClicked += (_, _) => CoreWebView2!.Follow(target, newWindow);
                page.Controls.Add(link);
            }
        }
    }
}
