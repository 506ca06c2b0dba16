// A plain stand-in for Microsoft Edge WebView2 on machines without it. It fetches pages over
// http or https and shows them plainly: their text, their links and the buttons that post a
// message. No CSS, no scripts.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private static string loaderFolder;

        public static void SetLoaderDllFolderPath(string folderPath) { loaderFolder = folderPath; }

        // like WebView2, this fails when the loader isn't where it was said to be
        public static string GetAvailableBrowserVersionString()
        {
            if (!File.Exists(Path.Combine(loaderFolder ?? AppDomain.CurrentDomain.BaseDirectory, "WebView2Loader.dll")))
                throw new DllNotFoundException("WebView2Loader.dll");
            return "stand-in " + typeof(CoreWebView2).Assembly.GetName().Version;
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // The browser folder and options are ignored. A null user data folder throws here,
            // where WebView2 falls back to a default folder.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These start false here, where WebView2 starts them true, and this class never reads
        /// them.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public string UserAgent { get; set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown = 0, Timeout = 7, CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14 }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2
    {
        // a page is read as a run of these: skipped parts, links, buttons, other tags and text
        private static readonly Regex Parts = new Regex(@"<(head|style|script)\b.*?</\1>|<a\b([^>]*)>(.*?)</a>|<button\b([^>]*)>(.*?)</button>|<[^>]*>|[^<]+", RegexOptions.Singleline | RegexOptions.IgnoreCase);

        private readonly SynchronizationContext ui = SynchronizationContext.Current;
        private readonly FlowLayoutPanel page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = System.Drawing.Color.White };
        private string source = "about:blank", sourceHtml;

        internal CoreWebView2(Control host)
        {
            // The default user agent is this fixed string, not the browser's own.
            Settings = new CoreWebView2Settings { UserAgent = "Mozilla/5.0 (WebView2 stand-in)" };
            host.Controls.Add(page);
        }

        public CoreWebView2Settings Settings { get; private set; }
        public string DocumentTitle { get; private set; }

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // as in WebView2, the events come after these return, on the UI thread
        public void Navigate(string uri) { ui.Post(_ => Go(uri, null), null); }
        public void NavigateToString(string htmlContent) { ui.Post(_ => Go("about:blank", htmlContent), null); }
        public void Reload() { ui.Post(_ => Go(source, sourceHtml), null); }

        private async void Go(string uri, string html)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            CoreWebView2WebErrorStatus status = starting.Cancel ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.Unknown;
            if (html == null && !starting.Cancel)
            {
                try
                {
                    using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                    {
                        client.Headers[HttpRequestHeader.UserAgent] = Settings.UserAgent;
                        html = await client.DownloadStringTaskAsync(uri);
                    }
                }
                catch (WebException ex)
                {
                    // an HTTP error status is not a success either, and stays Unknown
                    if (ex.Status == WebExceptionStatus.ConnectFailure) status = CoreWebView2WebErrorStatus.CannotConnect;
                    else if (ex.Status == WebExceptionStatus.NameResolutionFailure) status = CoreWebView2WebErrorStatus.HostNameNotResolved;
                    else if (ex.Status == WebExceptionStatus.Timeout) status = CoreWebView2WebErrorStatus.Timeout;
                }
            }
            if (html != null && !starting.Cancel) Show(uri, html);
            if (NavigationCompleted != null)
                NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = html != null && !starting.Cancel, WebErrorStatus = status });
        }

        private void Show(string uri, string html)
        {
            source = uri;
            sourceHtml = uri == "about:blank" ? html : null;
            Match title = Regex.Match(html, @"<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            DocumentTitle = title.Success ? Text(title.Groups[1].Value) : uri;

            // a clicked link held the focus: the control keeps it, so keys still reach the window
            bool focused = page.ContainsFocus;
            page.Controls.Clear();
            if (focused) page.Parent.Focus();
            foreach (Match part in Parts.Matches(html))
            {
                if (part.Groups[2].Success)
                {
                    string href = Attribute(part.Groups[2].Value, "href");
                    if (href == null) continue;
                    string target = new Uri(new Uri(uri), href).AbsoluteUri;
                    bool newWindow = Attribute(part.Groups[2].Value, "target") == "_blank";
                    LinkLabel link = new LinkLabel { Text = Text(part.Groups[3].Value), AutoSize = true };
                    // Handled is never read, and with no handler nothing opens. WebView2 opens its
                    // own pop-up window when a request is left unhandled.
                    link.LinkClicked += (s, e) =>
                    {
                        if (!newWindow) Navigate(target);
                        else if (NewWindowRequested != null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = target });
                    };
                    page.Controls.Add(link);
                }
                else if (part.Groups[4].Success)
                {
                    Match post = Regex.Match(part.Groups[4].Value, @"chrome\.webview\.postMessage\('([^']*)'\)");
                    if (!post.Success) continue;
                    Button button = new Button { Text = Text(part.Groups[5].Value), AutoSize = true };
                    button.Click += (s, e) => { if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(post.Groups[1].Value)); };
                    page.Controls.Add(button);
                }
                else if (!part.Groups[1].Success && !part.Value.StartsWith("<") && Text(part.Value) != "")
                    page.Controls.Add(new Label { Text = Text(part.Value), AutoSize = true });
            }
            if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
        }

        private static string Attribute(string tag, string name)
        {
            Match m = Regex.Match(tag, name + @"\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value + m.Groups[2].Value) : null;
        }

        private static string Text(string html)
        {
            return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")), @"\s+", " ").Trim();
        }
    }
}
