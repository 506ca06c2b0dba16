/*
 * Runs a staff desktop client that shows a web staff area inside an embedded WebView2 browser, and
 * also installs or removes itself for the current user. Main picks a mode from the arguments and
 * from the executable's own name, sets Program.DataDir, then unpacks the embedded WebView2
 * libraries into it and hooks assembly resolution before AppStart reaches any WebView2 type.
 * Settings keeps key=value pairs in settings.ini inside DataDir, and Server builds every page
 * address from the saved server entry. MainWindow loads the dashboard, sends links outside the
 * server to the default browser, shows a local offline page whose buttons post messages back to
 * it, and saves its size on close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CampusPresense.Staff
{
    /// <summary>
    /// Holds the constants and three static fields that the other classes read. DataDir and
    /// RuntimeDir are only assigned in Main, so Settings, Server and MainWindow must not run before
    /// Main has set them.
    /// </summary>
    internal static class Program
    {
        public const string AppName = "Campus Presense Staff";
        public const string AppId = "CampusPresenseStaff";
        public const string Version = "1.1.0";
        public const string DefaultServer = "https://attendance-server.example/CampusPresense_2.0/";
        public const string OldServer = "https://old-attendance-server.example/CampusPresense_2.0/";
        /// <summary>
        /// Names the runtime subfolder, so a different value unpacks into its own folder under
        /// runtime instead of over the existing files.
        /// </summary>
        public const string WebViewVersion = "1.0.4191.47";

        public static string DataDir;     // where this app keeps its own data
        public static string RuntimeDir;  // unpacked WebView2 libraries
        /// <summary>
        /// Set only in Main; it moves DataDir next to the executable and adds " (portable)" to
        /// window titles.
        /// </summary>
        public static bool Portable;

        [STAThread]
        private static int Main(string[] args)
        {
            // Both calls have to come before any form or message box is created, which is why they
            // run ahead of the install and uninstall branches that show dialogs.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string exeName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
            List<string> argList = new List<string>(args);

            // behaviour is decided by how the program is named and what it's told —
            // a name with "setup" installs, a name with "portable" runs anywhere
            if (argList.Contains("--uninstall"))
                return Installer.Uninstall(argList.Contains("--quiet"));
            // --uninstall is tested first, so even a setup-named copy given that flag removes
            // rather than installs. The name test ignores case, so "Staff-SETUP.exe" installs with
            // no arguments.
            if (argList.Contains("--install") || exeName.IndexOf("setup", StringComparison.OrdinalIgnoreCase) >= 0)
                return Installer.Install();

            // Example: D:\Tools\Staff-portable.exe keeps its data in D:\Tools\Campus Presense
            // Staff Data, while an installed copy uses LocalApplicationData\CampusPresenseStaff.
            Portable = argList.Contains("--portable") || exeName.IndexOf("portable", StringComparison.OrdinalIgnoreCase) >= 0;
            DataDir = Portable ? Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Campus Presense Staff Data")
                               : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppId);
            // The folder must exist before the mutex name is built from it and before the
            // libraries are unpacked into it.
            Directory.CreateDirectory(DataDir);

            // one window per copy — launching again brings the open one forward
            bool first;
            // The mutex name comes from DataDir's hash, so the limit is one window per data
            // folder: an installed copy and a portable copy in another folder can run together,
            // but two launches sharing a folder cannot. The mutex stays open until AppStart.Run
            // returns and the using block ends.
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, @"Local\CampusPresenseStaff-" + DataDir.GetHashCode().ToString("x"), out first))
            {
                if (!first)
                {
                    // The second launch only hands focus to the running window and exits with 0.
                    Native.FocusOtherCopy();
                    return 0;
                }

                // Main names no WebView2 type itself; those appear only in AppStart and
                // MainWindow, which are reached after the files exist and the resolve handler is
                // attached.
                try { RuntimeDir = UnpackLibraries(); }
                catch (Exception ex)
                {
                    MessageBox.Show("The app couldn't unpack its files:\n\n" + ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                // Lets the runtime find the WebView2 assemblies in RuntimeDir rather than only
                // beside the executable.
                AppDomain.CurrentDomain.AssemblyResolve += ResolveLibrary;

                string serverOverride = null;
                // The last --server= argument wins; Substring(9) drops the nine characters of
                // "--server=". A bare "--server=" gives "", which Normalize turns into the default
                // address and AppStart then saves.
                foreach (string arg in args) if (arg.StartsWith("--server=")) serverOverride = arg.Substring(9);
                return AppStart.Run(serverOverride);
            }
        }

        // the WebView2 libraries are embedded in this program
        private static string UnpackLibraries()
        {
            // Example: DataDir\runtime\1.0.4191.47 holds the three unpacked files.
            string folder = Path.Combine(DataDir, "runtime", WebViewVersion);
            Directory.CreateDirectory(folder);
            Assembly self = Assembly.GetExecutingAssembly();
            // These names must match the manifest resource names exactly, or
            // GetManifestResourceStream returns null.
            foreach (string name in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
            {
                string path = Path.Combine(folder, name);
                using (Stream src = self.GetManifestResourceStream(name))
                {
                    // The exception reaches Main's catch, which shows it and exits with code 1.
                    if (src == null) throw new FileNotFoundException("Missing packed file " + name);
                    // Length is the only check: an existing file of the same size is kept, so
                    // later starts skip the copy.
                    if (File.Exists(path) && new FileInfo(path).Length == src.Length) continue;
                    using (FileStream dst = File.Create(path)) src.CopyTo(dst);
                }
            }
            return folder;
        }

        /// <summary>
        /// Maps a requested name such as "Microsoft.Web.WebView2.Core, Version=…, Culture=neutral"
        /// to RuntimeDir\Microsoft.Web.WebView2.Core.dll; returning null leaves the load failure to
        /// the runtime as usual.
        /// </summary>
        private static Assembly ResolveLibrary(object sender, ResolveEventArgs args)
        {
            string path = Path.Combine(RuntimeDir, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }

    // -- settings (server address, saved window size) ----------------------

    internal static class Settings
    {
        /// <summary>
        /// Built on each use from DataDir, so it follows the folder chosen for the current mode.
        /// </summary>
        private static string FilePath { get { return Path.Combine(Program.DataDir, "settings.ini"); } }

        /// <summary>
        /// In-memory copy of the file; every Set rewrites the whole file from this dictionary.
        /// </summary>
        private static readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static void Load()
        {
            // Clearing first makes Load replace, not merge, whatever was read before.
            values.Clear();
            if (!File.Exists(FilePath)) return;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                int eq = line.IndexOf('=');
                // Only the first '=' splits, so "server = a=b" gives key "server" and value "a=b".
                // Lines without '=' or starting with it are skipped, and a repeated key keeps its
                // last value.
                if (eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public static string Get(string key, string fallback)
        {
            string v;
            // An empty stored value counts as missing and returns the fallback.
            return values.TryGetValue(key, out v) && v != "" ? v : fallback;
        }

        public static void Set(string key, string value)
        {
            values[key] = value;
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> kv in values) lines.Add(kv.Key + "=" + kv.Value);
            // Set writes at once; only IOException is ignored here, and the new value stays in
            // memory either way.
            try { File.WriteAllLines(FilePath, lines); } catch (IOException) { }
        }
    }

    // -- start-up: make sure WebView2 is there, then open the window -------------

    internal static class AppStart
    {
        public static int Run(string serverOverride)
        {
            // Loading comes before the override so the --server value replaces the saved one and
            // persists for later starts.
            Settings.Load();
            if (serverOverride != null) Settings.Set("server", Server.Normalize(serverOverride));

            try
            {
                // Points the loader at the unpacked WebView2Loader.dll; it has to be set before
                // any environment is created.
                Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(Program.RuntimeDir);
                // Used only as a probe: any exception here, including a loader failure, is treated
                // as a missing runtime.
                Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (Exception)
            {
                if (MessageBox.Show(
                        "This app needs Microsoft Edge WebView2, which is part of Windows 10 and 11 but is missing on this PC.\n\nOpen the download page now?",
                        Program.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    System.Diagnostics.Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                // Returns 1 whether or not the user chose to open the download page.
                return 1;
            }

            // Blocks until the main window closes.
            Application.Run(new MainWindow());
            return 0;
        }
    }

    internal static class Server
    {
        public static string Normalize(string address)
        {
            address = (address ?? "").Trim();
            if (address == "") return Program.DefaultServer;
            if (!address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !address.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) address = "https://" + address;
            if (!address.EndsWith("/")) address += "/";
            return address;
        }

        public static string Base
        {
            get
            {
                // Read from Settings on every access, so a change saved by ChangeServer applies to
                // the next Page or IsInside call; normalizing again covers values typed into
                // settings.ini by hand.
                string url = Normalize(Settings.Get("server", Program.DefaultServer));
                // The comparison happens after normalizing, so a saved old address without its
                // trailing slash also matches; the file is rewritten so later reads get the
                // default directly.
                if (string.Equals(url, Program.OldServer, StringComparison.OrdinalIgnoreCase))
                {
                    Settings.Set("server", Program.DefaultServer);
                    return Program.DefaultServer;
                }
                return url;
            }
        }

        // the staff area everything opens into
        public static string Page(string path) { return Base + path; }

        // links that point anywhere else are opened in the default browser instead
        public static bool IsInside(string url)
        {
            Uri u, root;
            // An address that doesn't parse counts as outside, and OpenOutside then decides
            // whether it goes anywhere.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || !Uri.TryCreate(Base, UriKind.Absolute, out root)) return false;
            // These schemes carry no server, so they are let through before the server comparison
            // and stay in the window.
            if (u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob") return true;
            return Uri.Compare(u, root, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0
                   && u.AbsolutePath.StartsWith(root.AbsolutePath, StringComparison.OrdinalIgnoreCase);
        }
    }

    // -- the main window ---------------------------------------------------

    internal class MainWindow : Form
    {
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 web;
        /// <summary>
        /// Covers the browser until the first navigation completes, and shows start-up errors if
        /// the browser never comes up.
        /// </summary>
        private readonly Label status;

        public MainWindow()
        {
            Text = Program.AppName + (Program.Portable ? " (portable)" : "");
            // If the icon can't be read, the form keeps its default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            MinimumSize = new System.Drawing.Size(420, 520);
            // Manual placement is needed so the Bounds assigned below are used instead of a
            // position Windows chooses.
            StartPosition = FormStartPosition.Manual;

            // open at most of the screen's work area, sized and placed for a desktop screen
            System.Drawing.Rectangle work = Screen.PrimaryScreen.WorkingArea;
            System.Drawing.Rectangle saved = ParseBounds(Settings.Get("bounds", ""));
            // Saved bounds are used only when valid and touching some screen's work area, so a
            // window last shown on a detached monitor falls back to the default. Example: a
            // 1920×1040 work area at 0,0 gives X 192, Y 86, width 1536, height 866.
            Bounds = saved != System.Drawing.Rectangle.Empty && IsOnScreen(saved)
                ? saved
                : new System.Drawing.Rectangle(work.X + work.Width / 10, work.Y + work.Height / 12, work.Width * 8 / 10, work.Height * 10 / 12);
            // Maximizing after Bounds is set means restoring the window returns to the saved
            // bounds.
            if (Settings.Get("maximized", "0") == "1") WindowState = FormWindowState.Maximized;

            // The same colour as the offline page's background, also given to the browser so the
            // area doesn't change colour before a page paints.
            BackColor = System.Drawing.Color.FromArgb(31, 29, 34);
            KeyPreview = true;

            status = new Label();
            status.Dock = DockStyle.Fill;
            status.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            status.ForeColor = System.Drawing.Color.FromArgb(220, 216, 222);
            status.Font = new System.Drawing.Font("Segoe UI", 11f);
            status.Text = "Opening Campus Presense…";

            web = new Microsoft.Web.WebView2.WinForms.WebView2();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = BackColor;
            Controls.Add(web);

            // a small "opening…" line on top until the first page is up
            Controls.Add(status);
            // The label is added after the browser and raised, so it draws on top of it until
            // NavigationCompleted hides it.
            status.BringToFront();

            // The handler is async, so its exceptions are caught inside it; on failure
            // NavigationCompleted never fires and the label stays visible with the error.
            Load += async (s, e) =>
            {
                try
                {
                    // The browser profile lives in DataDir\WebView2, so each data folder, portable
                    // or installed, has its own cookies and page storage.
                    Microsoft.Web.WebView2.Core.CoreWebView2Environment env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataDir, "WebView2"), new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions());
                    await web.EnsureCoreWebView2Async(env);
                    // Handlers are attached before the first Navigate so that navigation's events
                    // are already handled.
                    SetUpBrowser();
                    web.CoreWebView2.Navigate(Server.Page("admin/dashboard.php"));
                }
                catch (Exception ex)
                {
                    status.Text = "The app couldn't start its browser part:\n" + ex.Message;
                }
            };

            FormClosing += (s, e) =>
            {
                // Leaving full screen first makes the saved values those of the normal window, not
                // the borderless screen-sized one.
                if (fullScreen) ToggleFullScreen(); // remember the normal size
                Settings.Set("maximized", WindowState == FormWindowState.Maximized ? "1" : "0");
                // RestoreBounds gives the normal-state position when the window is maximized or
                // minimized. The "x,y,w,h" text is the format ParseBounds reads back.
                System.Drawing.Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                Settings.Set("bounds", r.X + "," + r.Y + "," + r.Width + "," + r.Height);
            };
        }

        /// <summary>
        /// Runs once, after EnsureCoreWebView2Async has created web.CoreWebView2.
        /// </summary>
        private void SetUpBrowser()
        {
            Microsoft.Web.WebView2.Core.CoreWebView2 core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = true; // Ctrl+C/X/V/Z/F and the rest
            // Appends " CampusPresenseStaff/1.1.0" to the default agent string, so each request
            // carries the app id and version.
            core.Settings.UserAgent = core.Settings.UserAgent + " " + Program.AppId + "/" + Program.Version;

            core.DocumentTitleChanged += (s, e) =>
            {
                string t = core.DocumentTitle;
                // Example: "Dashboard | Campus Presense" becomes "Dashboard — Campus Presense
                // Staff"; an empty title or one starting with a scheme shows only the app name.
                Text = (string.IsNullOrEmpty(t) || t.StartsWith("http") || t.StartsWith("about:") || t.StartsWith("data:")
                        ? Program.AppName : t.Replace(" | Campus Presense", "") + " — " + Program.AppName)
                       + (Program.Portable ? " (portable)" : "");
            };

            core.NavigationStarting += (s, e) =>
            {
                if (Server.IsInside(e.Uri)) return;
                // Cancelling comes before handing the address on, so the page never loads in the
                // app window.
                e.Cancel = true;                       // never inside the app, but useful outside it
                OpenOutside(e.Uri);
            };

            core.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;                      // no extra windows inside the app
                // Inside links replace the current page in this same view rather than opening a
                // second window.
                if (Server.IsInside(e.Uri)) core.Navigate(e.Uri);
                else OpenOutside(e.Uri);
            };

            core.NavigationCompleted += (s, e) =>
            {
                // Hidden on the first completed navigation, whether it worked or not.
                status.Visible = false;
                // OperationCanceled is excluded, so a navigation stopped by the Cancel above
                // doesn't replace the page. The offline page itself loads from a string and
                // succeeds, so it doesn't loop.
                if (!e.IsSuccess && e.WebErrorStatus != Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.OperationCanceled)
                    ShowOfflinePage(e.WebErrorStatus.ToString());
            };

            core.WebMessageReceived += (s, e) =>
            {
                string msg = e.TryGetWebMessageAsString();
                // The three strings match the buttons on the offline page; other messages are
                // ignored.
                if (msg == "retry") core.Navigate(Server.Page("admin/dashboard.php"));
                else if (msg == "offline-scanner") core.Navigate(Server.Page("admin/offline_scanner.php"));
                else if (msg == "server") ChangeServer();
            };
        }

        private static void OpenOutside(string url)
        {
            // Only these four prefixes reach the shell, compared with case; anything else is
            // dropped silently, as are start failures.
            if (url.StartsWith("http://") || url.StartsWith("https://") || url.StartsWith("mailto:") || url.StartsWith("tel:"))
                try { System.Diagnostics.Process.Start(url); } catch (Exception) { }
        }

        private void ShowOfflinePage(string reason)
        {
            // Built as one inline string with no outside files, so it shows without any
            // connection. Server.Base and the reason are HTML-encoded; the reason is an error
            // status name such as "HostNameNotResolved", and "Unknown" is left out.
            string page = "<!doctype html><html><head><meta charset='utf-8'><title>Can't reach the server | Campus Presense</title>"
                + "<style>body{margin:0;min-height:100vh;display:grid;place-items:center;background:#1f1d22;color:#ecebee;font:15px 'Segoe UI',sans-serif}"
                + ".box{max-width:460px;padding:32px;text-align:center}h1{margin:0 0 8px;font-size:22px}p{color:#b9b3bc;line-height:1.5}"
                + "button{margin:6px;padding:11px 18px;border:0;border-radius:10px;font:600 14px 'Segoe UI';cursor:pointer}"
                + ".main{background:#b4505a;color:#fff}.alt{background:#2f2c33;color:#ecebee;border:1px solid #47424b}"
                + "small{color:#7d7682}</style></head><body><div class='box'>"
                + "<h1>Can't reach Campus Presense</h1>"
                + "<p>There's no connection to the server right now. Gate scans can still be recorded with the Offline Scanner and will sync when the connection is back.</p>"
                + "<button class='main' onclick=\"chrome.webview.postMessage('offline-scanner')\">Open offline scanner</button>"
                + "<button class='alt' onclick=\"chrome.webview.postMessage('retry')\">Try again</button>"
                + "<button class='alt' onclick=\"chrome.webview.postMessage('server')\">Server address…</button>"
                + "<p><small>Server: " + System.Net.WebUtility.HtmlEncode(Server.Base) + (reason == "Unknown" ? "" : "<br>Reason: " + System.Net.WebUtility.HtmlEncode(reason)) + "<br>The Offline Scanner works here if it was opened once while online.</small></p>"
                + "</div></body></html>";
            web.CoreWebView2.NavigateToString(page);
        }

        private void ChangeServer()
        {
            // Cancel returns null and changes nothing; an empty entry saves the default server
            // through Normalize.
            string address = Prompt.Show("Server address", "Address of the Campus Presense site (ask your administrator):", Server.Base);
            if (address == null) return;
            Settings.Set("server", Server.Normalize(address));
            // Reloads the dashboard from the new address, since Server.Base reads the setting just
            // saved.
            web.CoreWebView2.Navigate(Server.Page("admin/dashboard.php"));
        }

        // -- full screen / F11 -------------------------------------------

        private bool fullScreen;
        /// <summary>
        /// These three fields mean something only while fullScreen is true.
        /// </summary>
        private FormWindowState stateBeforeFullScreen;
        private FormBorderStyle borderBeforeFullScreen;
        private System.Drawing.Rectangle boundsBeforeFullScreen;

        private void ToggleFullScreen()
        {
            // The flag flips first, so FormClosing can call this once to leave full screen.
            fullScreen = !fullScreen;
            if (fullScreen)
            {
                // The state and border are captured before the change so that leaving full screen
                // returns to a maximized window too. The state is set to Normal first, because a
                // maximized form ignores new Bounds. The normal bounds are kept once the state is
                // Normal, and given back when leaving.
                stateBeforeFullScreen = WindowState;
                borderBeforeFullScreen = FormBorderStyle;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                boundsBeforeFullScreen = Bounds;
                // Uses the whole bounds of the monitor holding the window, not its work area, so
                // the taskbar is covered too.
                Bounds = Screen.FromControl(this).Bounds;
            }
            else
            {
                // Restoring in this order puts back the border and normal bounds while the state
                // is still Normal, then maximizes again if the window was maximized before.
                FormBorderStyle = borderBeforeFullScreen;
                Bounds = boundsBeforeFullScreen;
                WindowState = stateBeforeFullScreen;
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true stops further handling of the key. Escape is taken only in full
            // screen; otherwise it goes on as usual.
            if (keyData == Keys.F11) { ToggleFullScreen(); return true; }
            if (keyData == Keys.Escape && fullScreen) { ToggleFullScreen(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // -- window and system menus --------------------------------------

        private const int MenuOffline = 0x1001, MenuReload = 0x1002, MenuServer = 0x1003, MenuFullScreen = 0x1004, MenuAbout = 0x1005;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The entries are added each time the handle is created; their ids come back in
            // WM_SYSCOMMAND, handled in WndProc.
            IntPtr sys = Native.GetSystemMenu(Handle, false);
            Native.AppendMenu(sys, 0x800, IntPtr.Zero, null);
            Native.AppendMenu(sys, 0, (IntPtr)MenuOffline, "Open offline scanner");
            Native.AppendMenu(sys, 0, (IntPtr)MenuReload, "Reload\tF5");
            Native.AppendMenu(sys, 0, (IntPtr)MenuFullScreen, "Full screen\tF11");
            Native.AppendMenu(sys, 0, (IntPtr)MenuServer, "Server address…");
            Native.AppendMenu(sys, 0, (IntPtr)MenuAbout, "About " + Program.AppName);
        }

        protected override void WndProc(ref Message m)
        {
            // Until the browser exists, every system command goes straight to base, so the added
            // entries do nothing during start-up.
            if (m.Msg == 0x112 && web.CoreWebView2 != null) // WM_SYSCOMMAND
            {
                // The mask keeps the low 16 bits, where the Menu ids are compared.
                int id = m.WParam.ToInt32() & 0xFFFF;
                if (id == MenuOffline) web.CoreWebView2.Navigate(Server.Page("admin/offline_scanner.php"));
                else if (id == MenuReload) web.CoreWebView2.Reload();
                else if (id == MenuFullScreen) ToggleFullScreen();
                else if (id == MenuServer) ChangeServer();
                else if (id == MenuAbout) MessageBox.Show(Program.AppName + " " + Program.Version + "\n\nThe Campus Presense staff portal and offline gate scanner.\nServer: " + Server.Base + "\nData: " + Program.DataDir + "\nBrowser engine: Microsoft Edge WebView2 " + Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString() + "\n\nCampus Presense capstone project, pilot testing.", "About", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else base.WndProc(ref m);
                // Unmatched ids were already passed to base inside this branch, so move, size and
                // close still work; returning here avoids passing them twice.
                return;
            }
            base.WndProc(ref m);
        }

        private static System.Drawing.Rectangle ParseBounds(string text)
        {
            string[] parts = text.Split(',');
            int x, y, w, h;
            // Needs four integers with width and height over 300; negative x or y is allowed.
            // "100,80,1200,900" gives a rectangle, while "100,80,200,900" and "" give Empty.
            if (parts.Length == 4 && int.TryParse(parts[0], out x) && int.TryParse(parts[1], out y) && int.TryParse(parts[2], out w) && int.TryParse(parts[3], out h) && w > 300 && h > 300)
                return new System.Drawing.Rectangle(x, y, w, h);
            return System.Drawing.Rectangle.Empty;
        }

        private static bool IsOnScreen(System.Drawing.Rectangle r)
        {
            // Any overlap counts, even a sliver of the window.
            foreach (Screen s in Screen.AllScreens) if (s.WorkingArea.IntersectsWith(r)) return true;
            return false;
        }
    }

    internal static class Prompt
    {
        /// <summary>
        /// A modal box that returns the text on Save or Enter and null on Cancel, Escape or
        /// closing. The text is read before the form is disposed at the end of the using block.
        /// </summary>
        public static string Show(string title, string label, string value)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = f.MaximizeBox = false;
                f.ClientSize = new System.Drawing.Size(460, 130);
                f.Font = new System.Drawing.Font("Segoe UI", 9.5f);

                Label l = new Label { Text = label, Left = 14, Top = 14, Width = 430 };
                TextBox t = new TextBox { Text = value, Left = 14, Top = 40, Width = 430 };
                Button ok = new Button { Text = "Save", Left = 278, Top = 82, Width = 80, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", Left = 364, Top = 82, Width = 80, DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { l, t, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                return f.ShowDialog() == DialogResult.OK ? t.Text : null;
            }
        }
    }

    // -- install and uninstall for the current user --------------------------

    internal static class Installer
    {
        /// <summary>
        /// A per-user uninstall entry under HKEY_CURRENT_USER, named by AppId, so no administrator
        /// rights are needed.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Program.AppId;

        /// <summary>
        /// LocalApplicationData\Programs\Campus Presense Staff.
        /// </summary>
        private static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Program.AppName); } }
        /// <summary>
        /// The .url shortcut goes into the current user's Start menu Programs folder.
        /// </summary>
        private static string Shortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Program.AppName + ".url"); } }

        public static int Install()
        {
            try
            {
                // the copy's name has no "setup", so starting it opens the app
                string exe = Path.Combine(Folder, Program.AppName + ".exe");
                Directory.CreateDirectory(Folder);
                // Overwrite is allowed, so running setup again replaces an installed copy's exe.
                File.Copy(Application.ExecutablePath, exe, true);
                // a plain .url shortcut needs no COM
                File.WriteAllLines(Shortcut, new[] { "[InternetShortcut]", "URL=" + new Uri(exe).AbsoluteUri, "IconFile=" + exe, "IconIndex=0" });
                // CreateSubKey also opens an existing key, so a reinstall rewrites the values.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    key.SetValue("DisplayName", Program.AppName);
                    key.SetValue("DisplayVersion", Program.Version);
                    key.SetValue("DisplayIcon", exe);
                    key.SetValue("InstallLocation", Folder);
                    // The path is quoted because the folder and file names contain spaces; Main
                    // routes these arguments to Uninstall.
                    key.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                    key.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall --quiet");
                }
                // The installed copy starts as the app with the default data folder, and the setup
                // process exits with 0.
                System.Diagnostics.Process.Start(exe);
                return 0;
            }
            catch (Exception ex)
            {
                // Steps already done, such as the copied file, stay in place when a later step
                // fails.
                MessageBox.Show("The app couldn't be installed:\n\n" + ex.Message, Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        // The data folder stays: it holds the settings and the browser profile, where the offline
        // scanner keeps gate scans that may not have synced yet.
        public static int Uninstall(bool quiet)
        {
            // Answering No returns 1 with nothing removed; quiet mode skips every dialog.
            if (!quiet && MessageBox.Show("Remove " + Program.AppName + " from this PC?", Program.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 1;
            try
            {
                // Deleting a file that isn't there raises no error, so a partly removed install
                // can still be uninstalled.
                File.Delete(Shortcut);
                // The false argument keeps a missing key from throwing.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
                // Windows can't delete a running program but can move it out of the folder first.
                if (Application.ExecutablePath.StartsWith(Folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    File.Move(Application.ExecutablePath, Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
                // Deleted after the running exe was moved out of it; the moved file stays in the
                // temp folder.
                if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            }
            catch (Exception ex)
            {
                if (!quiet) MessageBox.Show("The app couldn't be removed:\n\n" + ex.Message, Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returns 1 on failure; the uninstall entry or folder may still remain.
                return 1;
            }
            if (!quiet) MessageBox.Show(Program.AppName + " was removed.", Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
    }

    // -- Windows calls (system menu, the other copy's window) ----------------

    internal static class Native
    {
        [DllImport("user32.dll")] public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool AppendMenu(IntPtr hMenu, int uFlags, IntPtr uIDNewItem, string lpNewItem);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Matches copies by process name, meaning the same exe file name. If none has a main
        /// window yet, nothing is focused and the second launch still exits.
        /// </summary>
        public static void FocusOtherCopy()
        {
            System.Diagnostics.Process self = System.Diagnostics.Process.GetCurrentProcess();
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(self.ProcessName))
            {
                // Skips itself and processes whose main window hasn't been created.
                if (p.Id == self.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                // 9 is SW_RESTORE: a minimised window comes back at its normal size
                if (IsIconic(p.MainWindowHandle)) ShowWindow(p.MainWindowHandle, 9);
                // Only the first matching window is brought forward.
                SetForegroundWindow(p.MainWindowHandle);
                return;
            }
        }
    }
}
