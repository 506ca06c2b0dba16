/*
 * Tests of how the program starts. Main is called in-process on the harness's UI thread, and built
 * copies run as their own mono processes with HOME in a temp folder. They check where settings.ini
 * lands for an installed and a portable copy, that a second start opens no second window, the exit
 * code after declining the WebView2 download, and what setup and uninstall leave on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CampusPresense.Staff.Tests
{
    public class StartTests
    {
        private static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Main is not public, so it is called by reflection. Its int result is the exit code the
        /// tests compare.
        /// </summary>
        private static int Main(params string[] args)
        {
            return (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        // runs the built program as a user does, in a session of its own so that nothing it starts outlives the test
        private static Process Run(string exe, string home, string args)
        {
            // setsid starts mono in a new session, so End can kill everything it started by the
            // started process's id. LD_LIBRARY_PATH points the native library search at the test's
            // build folder.
            ProcessStartInfo start = new ProcessStartInfo("setsid", "mono \"" + exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = home };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = Built;
            return Process.Start(start);
        }

        private static void End(Process session)
        {
            Process.Start("pkill", "-s " + session.Id).WaitForExit();
        }

        [Fact]
        public void TheInstalledCopyKeepsItsDataInLocalAppDataAndASecondStartOpensNoSecondWindow()
        {
            string home = Harness.NewFolder();
            // Under Mono, LocalApplicationData follows XDG_DATA_HOME, so the installed copy's data
            // folder lands under home.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            try
            {
                using (Portal portal = new Portal())
                {
                    // The address is passed without its trailing slash; the settings.ini check
                    // below expects it back with one.
                    var first = Harness.Start(() => Main("--server=" + portal.Address.TrimEnd('/')));
                    MainWindow window = Harness.Find<MainWindow>(w => true);
                    Harness.Wait(() => Harness.Ui(window, () => window.Text) == "Dashboard — Campus Presense Staff");
                    Assert.Equal(Path.Combine(home, "CampusPresenseStaff"), Program.DataDir);
                    Assert.Contains("server=" + portal.Address, File.ReadAllLines(Path.Combine(Program.DataDir, "settings.ini")));

                    // A second Main in the same process should return 0 at once and leave a single
                    // main window.
                    Assert.Equal(0, Main());
                    Assert.Single(Application.OpenForms.OfType<MainWindow>());
                    window.BeginInvoke((Action)window.Close);
                    Assert.Equal(0, Harness.Result(first));
                }
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
        }

        [Fact]
        public void APortableCopyKeepsItsDataBesideIt()
        {
            string folder = Harness.NewFolder(), exe = Path.Combine(folder, "Campus Presense Staff portable.exe");
            // A copy of the setup exe whose name says portable should run as the app and keep its
            // data in "Campus Presense Staff Data" beside it.
            File.Copy(Path.Combine(Built, "Campus Presense Staff Setup.exe"), exe);
            using (Portal portal = new Portal())
            {
                Process app = Run(exe, folder, "--server=" + portal.Address);
                try
                {
                    // The window belongs to another process, so xdotool looks for it by title,
                    // which must end in "(portable)".
                    Harness.Wait(() => Process.Start(new ProcessStartInfo("xdotool", "search --name \"^Dashboard .* Campus Presense Staff \\(portable\\)$\"") { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadToEnd() != "");
                    Assert.Contains("server=" + portal.Address, File.ReadAllLines(Path.Combine(folder, "Campus Presense Staff Data", "settings.ini")));
                }
                finally { End(app); }
            }
        }

        [Fact]
        public void WithoutWebView2TheDownloadPromptEndsTheStartWithOne()
        {
            // An empty runtime folder holds no WebView2Loader.dll, so the download prompt appears;
            // answering No must end Run with 1.
            Program.DataDir = Program.RuntimeDir = Harness.NewFolder();
            var start = Harness.Start(() => AppStart.Run(null));
            Form prompt = Harness.Find<Form>(f => f.Text == Program.AppName);
            Harness.Click(prompt, "No");
            Assert.Equal(1, Harness.Result(start));
        }

        [Fact]
        public void SetupInstallsAndStartsTheAppAndUninstallRemovesAllButItsData()
        {
            string home = Harness.NewFolder(), work = Harness.NewFolder();
            string setup = Path.Combine(work, "Campus Presense Staff Setup.exe"), folder = Path.Combine(home, ".local/share/Programs/Campus Presense Staff");
            string installed = Path.Combine(folder, "Campus Presense Staff.exe"), data = Path.Combine(home, ".local/share/CampusPresenseStaff");
            string shortcut = Path.Combine(home, "Campus Presense Staff.url");
            // Mono keeps the registry as XML files under ~/.mono/registry, so the uninstall entry
            // is read as a plain file.
            string registry = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/campuspresensestaff/values.xml");
            File.Copy(Path.Combine(Built, "Campus Presense Staff Setup.exe"), setup);

            // With no arguments, setup should install, write the shortcut and the uninstall
            // values, start the installed copy and exit with 0.
            Process session = Run(setup, home, "");
            try
            {
                Harness.Wait(() => session.HasExited);
                Assert.Equal(0, session.ExitCode);
                Assert.True(File.Exists(installed));
                Assert.Equal(new[] { "[InternetShortcut]", "URL=" + new Uri(installed).AbsoluteUri, "IconFile=" + installed, "IconIndex=0" }, File.ReadAllLines(shortcut));
                string values = File.ReadAllText(registry);
                foreach (string value in new[] { ">Campus Presense Staff<", ">1.1.0<", ">" + folder + "<", ">" + installed + "<", "&quot;" + installed + "&quot; --uninstall<", "&quot;" + installed + "&quot; --uninstall --quiet<" })
                    Assert.Contains(value, values);
                // the installed copy is started: it unpacks into its data folder
                Harness.Wait(() => File.Exists(Path.Combine(data, "runtime", Program.WebViewVersion, "WebView2Loader.dll")));

                // The quiet uninstall must remove the program, the shortcut and the registry
                // entry, but keep the data folder.
                Process uninstall = Run(installed, home, "--uninstall --quiet");
                Harness.Wait(() => uninstall.HasExited);
                Assert.Equal(0, uninstall.ExitCode);
                Assert.False(Directory.Exists(folder));
                Assert.False(File.Exists(shortcut));
                Assert.False(File.Exists(registry));
                Assert.True(Directory.Exists(data));
            }
            finally { End(session); }
        }
    }
}
