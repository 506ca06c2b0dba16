/*
 * Tests of the main window against portal pages served on loopback. They cover the title following
 * the page, cancelled off-server links, pop-ups kept in the window, the offline page and its
 * buttons, full screen, the system-menu commands, and bounds kept in settings.ini. An App opens
 * the window on the harness's UI thread and closes it on Dispose. Tests reach into it with
 * Harness.Ui and Harness.Click, and wait with Harness.Wait, because navigations finish later.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace CampusPresense.Staff.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Subscribes on the UI thread, where the core raises its events, then queues the error
        /// status of each finished navigation. Navigations that ended before this call are not
        /// counted.
        /// </summary>
        private static ConcurrentQueue<CoreWebView2WebErrorStatus> Navigations(App app)
        {
            ConcurrentQueue<CoreWebView2WebErrorStatus> done = new ConcurrentQueue<CoreWebView2WebErrorStatus>();
            Harness.Ui(app.Window, () => { app.Window.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().First().CoreWebView2.NavigationCompleted += (s, e) => done.Enqueue(e.WebErrorStatus); return 0; });
            return done;
        }

        [Fact]
        public void TheTitleFollowsThePageLinksOffTheServerAreCancelledAndPopUpsOnItOpenInTheSameWindow()
        {
            using (Portal portal = new Portal())
            using (App app = new App(portal.Address))
            {
                app.WaitTitle("Dashboard");
                Assert.Equal("Dashboard — Campus Presense Staff", app.Title);
                // The user agent sent is the core's default setting with CampusPresenseStaff/1.1.0
                // added after it.
                Assert.Contains("/CampusPresense_2.0/admin/dashboard.php Mozilla/5.0 (WebView2 stand-in) CampusPresenseStaff/1.1.0", portal.Requests);
                ConcurrentQueue<CoreWebView2WebErrorStatus> done = Navigations(app);
                Harness.Click(app.Window, "Help (off the server)");
                // OperationCanceled comes only from a navigation whose NavigationStarting handler
                // set Cancel, so this shows the off-server link was cancelled.
                Harness.Wait(() => done.Contains(CoreWebView2WebErrorStatus.OperationCanceled));
                Harness.Click(app.Window, "Offline scanner in a new window");
                app.WaitTitle("Offline Scanner");
                Assert.Single(Application.OpenForms.OfType<MainWindow>());
                // Two navigations are counted: the cancelled link and the pop-up page opened in
                // this same window.
                Assert.Equal(2, done.Count);
            }
        }

        [Fact]
        public void AnUnreachableServerGivesTheOfflinePageWhoseButtonsWork()
        {
            // This port stays free for a portal started only later. The address the app opens uses
            // another free port where nothing listens, which gives CannotConnect.
            int port = Harness.FreePort();
            string address = "http://127.0.0.1:" + port + "/CampusPresense_2.0/";
            using (App app = new App("http://127.0.0.1:" + Harness.FreePort() + "/elsewhere/"))
            {
                app.WaitTitle("Can't reach the server");
                Assert.Contains(Harness.All(app.Window), c => c.Text.Contains("Reason: CannotConnect"));

                // Server address…: Cancel keeps the address, Save takes the new one and opens it,
                // which fails too and brings the offline page back
                ConcurrentQueue<CoreWebView2WebErrorStatus> done = Navigations(app);
                Harness.Click(app.Window, "Server address…");
                Dialog("Server address", f => Harness.Click(f, "Cancel"));
                Harness.Click(app.Window, "Server address…");
                Dialog("Server address", f => { Harness.Ui(f, () => f.Controls.OfType<TextBox>().First().Text = address.TrimEnd('/')); Harness.Click(f, "Save"); });
                Harness.Wait(() => done.Count == 2);
                Assert.Contains("server=" + address, File.ReadAllLines(Path.Combine(Program.DataDir, "settings.ini")));

                // The portal listens only while the scanner page loads. Once it is gone, the
                // system command sent next fails and brings the offline page back.
                using (new Portal(port))
                {
                    Harness.Click(app.Window, "Open offline scanner");
                    app.WaitTitle("Offline Scanner");
                }
                app.SysCommand(0x1002);
                app.WaitTitle("Can't reach the server");
                using (new Portal(port))
                {
                    Harness.Click(app.Window, "Try again");
                    app.WaitTitle("Dashboard");
                }
            }
        }

        // answers a dialog and waits until the window is enabled again: until then, Mono's
        // modal loop ignores a close or a click sent to it
        private static void Dialog(string title, Action<Form> answer)
        {
            Form dialog = Harness.Find<Form>(f => f.Text == title);
            answer(dialog);
            MainWindow window = Application.OpenForms.OfType<MainWindow>().Single();
            Harness.Wait(() => !Application.OpenForms.Cast<Form>().Contains(dialog) && Harness.Ui(window, () => window.Enabled));
        }

        [Fact]
        public void FullScreenGivesBackTheSizeAndState()
        {
            string data = Harness.NewFolder();
            Rectangle before;
            using (Portal portal = new Portal())
            using (App app = new App(portal.Address, data))
            {
                app.WaitTitle("Dashboard"); // as a person, once the window is up
                before = Harness.Ui(app.Window, () => app.Window.Bounds);
                // F11 should cover the whole primary screen with no border. Escape should restore
                // the earlier bounds, the sizable border and the normal state.
                app.Key(Keys.F11);
                Assert.Equal(Screen.PrimaryScreen.Bounds, Harness.Ui(app.Window, () => app.Window.Bounds));
                Assert.Equal(FormBorderStyle.None, Harness.Ui(app.Window, () => app.Window.FormBorderStyle));
                app.Key(Keys.Escape);
                Assert.Equal(before, Harness.Ui(app.Window, () => app.Window.Bounds));
                Assert.Equal(FormBorderStyle.Sizable, Harness.Ui(app.Window, () => app.Window.FormBorderStyle));
                Assert.Equal(FormWindowState.Normal, Harness.Ui(app.Window, () => app.Window.WindowState));
                app.Key(Keys.F11); // closed in full screen
            }
            // The bounds saved when the window closed in full screen must be the ones from before
            // full screen, not the screen's.
            Assert.Contains("bounds=" + before.X + "," + before.Y + "," + before.Width + "," + before.Height, File.ReadAllLines(Path.Combine(data, "settings.ini")));
        }

        [Fact]
        public void EachSystemMenuCommandDoesItsJob()
        {
            using (Portal portal = new Portal())
            using (App app = new App(portal.Address))
            {
                app.WaitTitle("Dashboard");
                app.SysCommand(0x1001);
                app.WaitTitle("Offline Scanner");
                // The count is taken first, so the wait below sees exactly one new request from
                // the next command, which must be for the scanner page again.
                int asked = portal.Requests.Count;
                app.SysCommand(0x1002);
                Harness.Wait(() => portal.Requests.Count == asked + 1);
                Assert.StartsWith("/CampusPresense_2.0/admin/offline_scanner.php", portal.Requests.Last());
                app.SysCommand(0x1004);
                Harness.Wait(() => Harness.Ui(app.Window, () => app.Window.Bounds) == Screen.PrimaryScreen.Bounds);
                app.SysCommand(0x1003);
                Dialog("Server address", f => Harness.Click(f, "Cancel"));
                app.SysCommand(0x1005);
                Dialog("About", f => Harness.Click(f, "OK"));
            }
        }

        [Fact]
        public void SizeAndMaximisedStateAreKeptForTheNextWindow()
        {
            string data = Harness.NewFolder(), settings = Path.Combine(data, "settings.ini");
            Rectangle moved = new Rectangle(50, 60, 700, 560);
            using (Portal portal = new Portal())
            {
                using (App app = new App(portal.Address, data))
                    Harness.Ui(app.Window, () => app.Window.Bounds = moved);
                Assert.Contains("bounds=50,60,700,560", File.ReadAllLines(settings));
                Assert.Contains("maximized=0", File.ReadAllLines(settings));
                using (App app = new App(portal.Address, data))
                    Assert.Equal(moved, Harness.Ui(app.Window, () => app.Window.Bounds));

                // too small, or off every screen: the default layout (Xvfb has no window manager to
                // maximise a window, so this one is looked at before it is shown)
                Rectangle work = Screen.PrimaryScreen.WorkingArea;
                // The expected default is inset a tenth of the working area's width and a twelfth
                // of its height, and sized 8/10 by 10/12. For example, a 1920×1080 working area at
                // 0,0 gives 192,90,1536,900.
                Rectangle standard = new Rectangle(work.X + work.Width / 10, work.Y + work.Height / 12, work.Width * 8 / 10, work.Height * 10 / 12);
                // A width of 300 is too small and -5000,-5000 lies off every screen. Both must
                // give the default layout, still maximised as saved.
                foreach (string bounds in new[] { "50,60,300,560", "-5000,-5000,700,560" })
                {
                    File.WriteAllLines(settings, new[] { "bounds=" + bounds, "maximized=1" });
                    Settings.Load();
                    Tuple<Rectangle, FormWindowState> opened = Harness.Result(Harness.Start(() => { using (MainWindow w = new MainWindow()) return Tuple.Create(w.Bounds, w.WindowState); }));
                    Assert.Equal(Tuple.Create(standard, FormWindowState.Maximized), opened);
                }
            }
        }
    }
}
