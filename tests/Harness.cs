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

// the app keeps its state in statics, so the tests take turns
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CampusPresense.Staff.Tests
{
    internal static class Harness
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cps-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void Wait(Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 20, "timed out");
                Thread.Sleep(50);
            }
        }

        // Every start runs on this one UI thread, as in the program: under Mono, WinForms hands
        // posted work to the first UI thread it met.
        private static readonly BlockingCollection<Action> starts = new BlockingCollection<Action>();

        static Harness()
        {
            Thread ui = new Thread(() => { foreach (Action start in starts.GetConsumingEnumerable()) start(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        public static Task<T> Start<T>(Func<T> run)
        {
            TaskCompletionSource<T> exit = new TaskCompletionSource<T>();
            starts.Add(() => { try { exit.SetResult(run()); } catch (Exception ex) { exit.SetException(ex); } });
            return exit.Task;
        }

        // waits for a start to end, or fails the test instead of hanging the run
        public static T Result<T>(Task<T> task)
        {
            Wait(() => task.IsCompleted);
            return task.Result;
        }

        public static T Find<T>(Func<T, bool> match) where T : Form
        {
            T found = null;
            Wait(() => (found = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.IsHandleCreated && match(f))) != null);
            return found;
        }

        public static T Ui<T>(Control c, Func<T> f) { return (T)c.Invoke(f); }

        // clicks a button or a link of a form or page, as a person would
        public static void Click(Control root, string text)
        {
            root.BeginInvoke((Action)(() =>
            {
                Control c = All(root).First(x => x.Text == text);
                if (c is LinkLabel)
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new LinkLabelLinkClickedEventArgs(((LinkLabel)c).Links[0]) });
                else ((Button)c).PerformClick();
            }));
        }

        public static System.Collections.Generic.IEnumerable<Control> All(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }
    }

    // the portal's stand-in pages, served from the test on loopback; notes each request
    internal sealed class Portal : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Address;
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

        public Portal(int port = 0)
        {
            string prefix = "http://127.0.0.1:" + (port == 0 ? Harness.FreePort() : port) + "/";
            Address = prefix + "CampusPresense_2.0/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch (Exception) { return; }
                Requests.Enqueue(c.Request.Url.AbsolutePath + " " + c.Request.UserAgent);
                string file = Path.Combine(Harness.Root, "stubs/server" + c.Request.Url.AbsolutePath);
                c.Response.StatusCode = File.Exists(file) ? 200 : 404;
                if (File.Exists(file)) { byte[] page = File.ReadAllBytes(file); c.Response.OutputStream.Write(page, 0, page.Length); }
                c.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }
    }

    // the main window as AppStart.Run opens it, with its data in a folder of its own
    internal sealed class App : IDisposable
    {
        public MainWindow Window;
        private readonly Task<int> exit;

        public App(string server, string dataDir = null)
        {
            Program.DataDir = dataDir ?? Harness.NewFolder();
            Program.Portable = false;
            Program.RuntimeDir = (string)typeof(Program).GetMethod("UnpackLibraries", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            exit = Harness.Start(() => AppStart.Run(server));
            Window = Harness.Find<MainWindow>(w => true);
        }

        public string Title { get { return Harness.Ui(Window, () => Window.Text); } }

        public void WaitTitle(string start) { Harness.Wait(() => Title.StartsWith(start)); }

        public void SysCommand(int id)
        {
            Window.BeginInvoke((Action)(() => typeof(MainWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Window, new object[] { Message.Create(Window.Handle, 0x112, (IntPtr)id, IntPtr.Zero) })));
        }

        public void Key(Keys key)
        {
            Harness.Ui(Window, () => { Message m = Message.Create(Window.Handle, 0x100, (IntPtr)key, IntPtr.Zero); return Window.PreProcessMessage(ref m); });
        }

        // closes the window as its close box does; Mono ignores a close that comes while it is
        // still leaving a dialog's modal loop, so the close is sent again until the window goes
        public void Dispose()
        {
            Harness.Wait(() =>
            {
                if (!exit.IsCompleted && Window.IsHandleCreated) Window.BeginInvoke((Action)Window.Close);
                return exit.Wait(2000);
            });
            Assert.Equal(0, exit.Result);
        }
    }
}
