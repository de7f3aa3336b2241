/*
 * Runs the manager in-process, as its executable would: each test invokes the program's entry
 * point on an STA thread, finds the ManagerForm among the open forms, reads its private fields by
 * reflection, clicks its menu items through the UI thread and answers its message boxes. Processes
 * it starts are inspected through /proc, pgrep and readlink, so the tests assume Linux. Tests run
 * one at a time because they share the per-user Run value, the test runner's own child processes
 * and the folders prepared once in the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartIManager.Tests
{
    // Runs the manager as SmartIManager.exe does, in the product's folders laid out around the
    // test's own folder by stubs/layout, with the stand-ins for the services.
    public class ManagerTests : IDisposable
    {
        /// <summary>
        /// Folder above the test's base directory; product paths are built by appending to it, as
        /// in Root + "share".
        /// </summary>
        static readonly string Root;
        /// <summary>
        /// Per-user autostart key; tests read, set and restore its "SmartIManager" value.
        /// </summary>
        const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Set by Start and read by Field, Click, Exit and Dispose, so Field always reads the most
        /// recently started form.
        /// </summary>
        ManagerForm form;
        Thread ui;

        static ManagerTests()
        {
            // Windows ends the base folder with a separator, and so does Mono's for a program;
            // the test runner's folder on Mono has none, and the manager adds "../" to it
            AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            setup.ApplicationBase = setup.ApplicationBase.TrimEnd('/') + "/";
            // With a base folder of "/x/tests/bin/", this gives "/x/tests/".
            Root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "../");
            // Per-user data folder; the admin UI checked in
            // ModeZeroStartsTheAdminUiAndEndsWhenItIsMissing is expected under Root +
            // "share/Programs".
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root + "share");
            // Root's bin folder comes first, so commands placed there are found before system
            // ones.
            Environment.SetEnvironmentVariable("PATH", Root + "bin:" + Environment.GetEnvironmentVariable("PATH"));
            // Lays out the product's folders around Root once, before any test runs.
            Output("sh", Root + "../../../stubs/layout " + Root);
        }

        [Fact]
        public void StartHidesTheWindowAndStartsTheApiAndTheMailServer()
        {
            Start("1");
            Process api = Field<Process>("apiProc");
            Process mail = Field<Process>("smtpServerProc");

            // Visible is read on the form's own thread; WaitFor keeps polling while the result is
            // false.
            Assert.True(WaitFor(() => !(bool)form.Invoke(new Func<bool>(() => form.Visible))));
            Assert.Contains(Root + @"SmartIAdmin\bin\SmartIAdmin.dll", Cmdline(api.Id));
            // The /proc cwd link gives the mail server's working directory.
            Assert.Equal(Root + "SmartIAdminUI/smtp-server", Output("readlink", "/proc/" + mail.Id + "/cwd").Trim());
            Assert.Null(Field<Process>("webUIProc"));
            Exit();
        }

        [Fact]
        public void ModeZeroStartsTheAdminUiAndEndsWhenItIsMissing()
        {
            string adminUi = Root + "share/Programs/SmartI-Admin/SmartI-Admin.exe";
            Start("0");
            Assert.Contains(adminUi, Cmdline(Field<Process>("webUIProc").Id));
            Exit();

            // Hiding the admin UI makes mode 0 fail; the finally block puts it back even when an
            // assert fails, so later tests still find it.
            File.Move(adminUi, adminUi + ".away");
            try
            {
                Start("0");
                Assert.Equal("Initialization error - AdminUI", Answer(DialogResult.OK));
                Assert.True(ui.Join(20000));
                // The API started before the failure must have been stopped.
                Assert.False(Running(Field<Process>("apiProc").Id));
            }
            finally
            {
                File.Move(adminUi + ".away", adminUi);
            }
        }

        [Fact]
        public void ExitAsksThenStopsEveryServiceWithItsChildren()
        {
            Start("1");
            // Collected before exiting, while the whole tree is alive.
            List<int> services = Tree(Field<Process>("apiProc").Id).Concat(MailServer()).ToList();

            Click("toolStripMenuItemExit");
            Assert.StartsWith("Are you sure?", Answer(DialogResult.No));
            // Gives a wrongly stopped service time to show before the check.
            Thread.Sleep(1000);
            Assert.All(services, p => Assert.True(Running(p)));

            Exit();
            Assert.DoesNotContain(services, Running);
        }

        [Fact]
        public void AnExitedServiceClosesTheManagerAndStopsTheOthers()
        {
            Start("1");
            List<int> mail = MailServer();

            Field<Process>("apiProc").Kill();
            Assert.Equal("Background service failure occurred! Smart-I manager will close now.", Answer(DialogResult.OK));
            Assert.True(ui.Join(20000));
            Assert.DoesNotContain(mail, Running);
        }

        [Fact]
        public void LaunchAtStartupWritesTheRunValueAndStartsSmartIAfterLoad()
        {
            // Keeps the user's own value; it is restored at the end only if there was one, since
            // otherwise the test leaves it removed.
            object before = RunValue();
            // false means no exception when the value is absent.
            Registry.CurrentUser.OpenSubKey(RunKey, true).DeleteValue("SmartIManager", false);
            Start("1");
            Assert.False(Field<ToolStripMenuItem>("toolStripMenuItemStartup").Checked);
            Click("toolStripMenuItemStartup");
            // Returns the first non-null value, or null after the timeout.
            Assert.Equal(Application.ExecutablePath, WaitFor(RunValue));
            Exit();

            // Started before loading, so the elapsed time covers the form's load.
            Stopwatch sinceLoad = Stopwatch.StartNew();
            Start("1");
            Assert.True(Field<ToolStripMenuItem>("toolStripMenuItemStartup").Checked);
            // The entry point runs inside the test runner, so Smart-i.exe appears as the runner's
            // child; until then the lambda yields 0 and WaitFor keeps polling.
            int smartI = WaitFor(() => Children(Process.GetCurrentProcess().Id).FirstOrDefault(p => Cmdline(p).Contains("/Smart-i.exe")));
            Assert.InRange(sinceLoad.Elapsed.TotalSeconds, 6, 12);
            // Keeps the launched program from outliving the test.
            Process.GetProcessById(smartI).Kill();

            Click("toolStripMenuItemStartup");
            Assert.True(WaitFor(() => RunValue() == null));
            Exit();
            if (before != null)
                Registry.CurrentUser.OpenSubKey(RunKey, true).SetValue("SmartIManager", before);
        }

        [Fact]
        public void ASecondStartIsRefused()
        {
            // Mono's runtime under the manager's name, as stubs/layout places it
            string runtime = AppDomain.CurrentDomain.BaseDirectory + "SmartIManager";
            // The second instance runs as its own process, so Exit and the reflection helpers do
            // not apply to it.
            string exe = AppDomain.CurrentDomain.BaseDirectory + "SmartIManager.exe 1";
            Process first = Process.Start(runtime, exe);
            try
            {
                // Two children means the first instance is fully running before the second starts.
                Assert.True(WaitFor(() => Children(first.Id).Count() == 2)); // the API and the mail server
                Process second = Process.Start(runtime, exe);
                // Waits up to 20 seconds for a window titled exactly "Smart-I Manager" and presses
                // Return on it.
                Output("timeout", "20 xdotool search --sync --name \"^Smart-I Manager$\" windowfocus --sync key Return");
                Assert.True(second.WaitForExit(20000));
                Assert.False(first.HasExited);
            }
            finally
            {
                // Kills the first instance with every descendant, deepest first, as Tree orders
                // them.
                Output("kill", string.Join(" ", Tree(first.Id)));
            }
        }

        [Fact]
        public void HourlyCleanupDeletesOnlyTempCopiesOfFaceSdk()
        {
            // notAssembly stays an empty file; otherAssembly gets a real assembly with a different
            // name.
            string faceSdk = Path.GetTempFileName(), otherAssembly = Path.GetTempFileName(), notAssembly = Path.GetTempFileName();
            // An empty assembly whose name is FaceSDK.Net, saved in Root and copied to a temp
            // file.
            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("FaceSDK.Net"), AssemblyBuilderAccess.Save, Root);
            builder.DefineDynamicModule("FaceSDK.Net.dll");
            builder.Save("FaceSDK.Net.dll");
            File.Copy(Root + "FaceSDK.Net.dll", faceSdk, true);
            File.Copy(typeof(ManagerForm).Assembly.Location, otherAssembly, true);

            // Built directly, without the entry point or a UI thread; only its timer is exercised.
            using (form = new ManagerForm())
            {
                System.Timers.Timer libCleanupTimer = Field<System.Timers.Timer>("libCleanupTimer");
                // Shortens the timer so cleanup runs within the wait.
                libCleanupTimer.Interval = 200;
                Assert.True(WaitFor(() => !File.Exists(faceSdk)));
                // Stopped before disposal so no tick runs against a disposed form.
                libCleanupTimer.Stop();
            }
            // Only the FaceSDK.Net copy may be deleted.
            Assert.True(File.Exists(otherAssembly));
            Assert.True(File.Exists(notAssembly));
            File.Delete(otherAssembly);
            File.Delete(notAssembly);
        }

        // A test that failed half-way leaves no manager running for the next
        public void Dispose()
        {
            if (ui != null && ui.IsAlive)
            {
                // Application.Exit is marshalled onto the UI thread; the join is bounded so a
                // stuck manager cannot hang the run.
                form.BeginInvoke(new MethodInvoker(Application.Exit));
                ui.Join(20000);
            }
        }

        // Runs the program's entry point with the mode on a UI thread, and waits for its form
        void Start(string mode)
        {
            // Cleared so a previous test's form is never reused.
            form = null;
            // Passes the mode as the single command-line argument.
            ui = new Thread(() => typeof(ManagerForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { mode } }));
            // Windows Forms needs a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Skips forms disposed by an earlier run.
            form = WaitFor(() => Application.OpenForms.OfType<ManagerForm>().FirstOrDefault(f => !f.IsDisposed));
            // Returns once the monitor thread exists or an error box is open, or after 20 seconds.
            WaitFor(() => Field<Thread>("backgroundServicesMonitorThread") != null || MessageBoxes().Any());
        }

        void Exit()
        {
            Click("toolStripMenuItemExit");
            Assert.StartsWith("Are you sure?", Answer(DialogResult.Yes));
            Assert.True(ui.Join(20000));
        }

        void Click(string menuItem)
        {
            // BeginInvoke returns at once, since a click may open a modal box that Answer must
            // then close.
            form.BeginInvoke(new MethodInvoker(Field<ToolStripMenuItem>(menuItem).PerformClick));
        }

        // npm, and the node that it starts once it has read package.json
        List<int> MailServer()
        {
            int npm = Field<Process>("smtpServerProc").Id;
            // cmdline separates arguments with NUL; 0 means the node process never appeared.
            Assert.NotEqual(0, WaitFor(() => Tree(npm).FirstOrDefault(p => Cmdline(p).StartsWith("node\0service.js"))));
            return Tree(npm);
        }

        // Waits for a message box, answers it on its own thread, and returns its text
        static string Answer(DialogResult result)
        {
            Form box = WaitFor(() => MessageBoxes().FirstOrDefault());
            // Mono's message box keeps its text in this private field.
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            // Setting DialogResult on the box's thread closes the modal box with that answer.
            box.Invoke(new MethodInvoker(() => box.DialogResult = result));
            return text;
        }

        static IEnumerable<Form> MessageBoxes()
        {
            // ToList reads the forms now, so a list changed meanwhile throws
            // InvalidOperationException inside WaitFor's retry.
            return Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList();
        }

        static object RunValue()
        {
            // Null when the value is absent.
            return Registry.CurrentUser.OpenSubKey(RunKey).GetValue("SmartIManager");
        }

        T Field<T>(string name)
        {
            // Private instance fields of the current form only.
            return (T)typeof(ManagerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static T WaitFor<T>(Func<T> value, int seconds = 20)
        {
            T current = default(T);
            // Polls every 100 ms; a bool stays false, its default, until the condition holds.
            for (Stopwatch waited = Stopwatch.StartNew(); waited.Elapsed.TotalSeconds < seconds; Thread.Sleep(100))
            {
                try
                {
                    current = value();
                }
                catch (InvalidOperationException)
                {
                    // The loop's sleep still runs before the retry.
                    continue; // a list of forms that changed while it was read
                }
                if (!EqualityComparer<T>.Default.Equals(current, default(T)))
                    break;
            }
            // The default value after a timeout, which the caller's assert then rejects.
            return current;
        }

        static string Output(string command, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading all output before waiting keeps a full pipe from blocking the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        static string Cmdline(int pid)
        {
            return File.ReadAllText("/proc/" + pid + "/cmdline");
        }

        static bool Running(int pid)
        {
            // The state after "(comm) " is Z for a process that has ended but not been reaped,
            // counted here as not running.
            return File.Exists("/proc/" + pid + "/stat") && !File.ReadAllText("/proc/" + pid + "/stat").Contains(") Z ");
        }

        static IEnumerable<int> Children(int pid)
        {
            // pgrep -P lists direct children, one per line; zombies are dropped.
            return Output("pgrep", "-P " + pid).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).Where(Running);
        }

        // The process and all below it
        static List<int> Tree(int pid)
        {
            // Descendants come before the process itself: npm 10 with child node 11 gives [11,
            // 10].
            return Children(pid).SelectMany(Tree).Concat(new[] { pid }).ToList();
        }
    }
}
