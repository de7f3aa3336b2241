/*
 * Runs a hidden tray form that starts the Smart-i background services in a fixed order and stops
 * all of them when the form closes. The constructor subscribes to power events and starts an
 * hourly cleanup timer. Load starts the API host, then the admin UI (only when Mode is 0), then
 * the mail server, and stops at the first failure. After that it may schedule a delayed Smart-i
 * launch and starts a thread that watches the services. FormClosing undoes this in order: it
 * unsubscribes, stops the timer, ends the watcher and kills the processes. Smart-i itself is
 * killed on suspend and restarted on resume.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

using System.Threading;
using System.Xml.XPath;

using System.Timers;
using System.Management;

namespace SmartIManager
{
    public partial class ManagerForm : Form
    {
        /// <summary>
        /// Process handles assigned in ManagerForm_Load; they stay null if startup stops before
        /// reaching them, so killProcesses checks each for null.
        /// </summary>
        Process apiProc;
        Process webUIProc;
        Process smtpServerProc;
        Process sqlDbProc;

        System.Timers.Timer smartILaunchTimer;

        /// <summary>
        /// Written when the machine suspends and read when it resumes, so Smart-i is restarted only
        /// if it was running before sleep.
        /// </summary>
        bool wasSmartIRunningBeforeSleep = false;
        System.Timers.Timer libCleanupTimer;

        Thread backgroundServicesMonitorThread;

        /// <summary>
        /// Set by Program.Main before the form is built. At 0, Load starts the installed admin UI;
        /// any other value skips it and counts as success.
        /// </summary>
        public static int Mode = 0;

        public ManagerForm()
        {
            InitializeComponent();

            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerChange;

            libCleanupTimer = new System.Timers.Timer();
            // 60 * 60 * 1000 = 3,600,000 ms, so the cleanup runs once an hour on a thread-pool
            // thread.
            libCleanupTimer.Interval = 60 * 60 * 1000;
            libCleanupTimer.Elapsed += new System.Timers.ElapsedEventHandler((s, e) =>
            {
                string[] files = System.IO.Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp");

                foreach (var item in files)
                {
                    try
                    {
                        // GetAssemblyName reads assembly metadata without loading the file. Temp
                        // files that are not assemblies throw BadImageFormatException, which is
                        // caught below, so they are skipped.
                        AssemblyName currAssemblyInfo = AssemblyName.GetAssemblyName(item);

                        // Both sides are lower-cased, so the name match ignores case; only temp
                        // copies of this one assembly are deleted.
                        if (currAssemblyInfo.Name.ToLower().CompareTo("FaceSDK.Net".ToLower()) == 0)
                        {
                            // Delete failures are only written to the console, so a locked file is
                            // simply tried again on the next hourly run.
                            try
                            {
                                System.IO.File.Delete(item);
                            }
                            catch (System.UnauthorizedAccessException UAEx)
                            {
                                Console.WriteLine("File access denied!");
                            }
                            catch (System.IO.IOException IOEx)
                            {
                                Console.WriteLine("File is in use!");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.Message);
                            }
                        }
                    }
                    catch (FileNotFoundException) { Console.WriteLine("The file cannot be found."); }
                    catch (BadImageFormatException) { Console.WriteLine("The file is not an assembly."); }
                    catch (FileLoadException) { Console.WriteLine("The assembly has already been loaded."); }
                }  
            });
            libCleanupTimer.Start();
        }

        void OnPowerChange(object s, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case Microsoft.Win32.PowerModes.Resume:
                    {
                        if(wasSmartIRunningBeforeSleep)
                        {
                            string procPath = AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar + "Smart-i.exe";
                            Process smartIProc = new Process();
                            smartIProc.StartInfo.FileName = procPath;
                            smartIProc.Start();
                        }
                        break;
                    }
                case Microsoft.Win32.PowerModes.Suspend:
                    {
                        // Only Smart-i processes in this manager's own session are considered, so
                        // other users' instances are left alone.
                        Process[] smartIProcs = Process.GetProcessesByName("Smart-i").Where(p => p.SessionId == Process.GetCurrentProcess().SessionId).ToArray();

                        if (smartIProcs.Length > 0)
                        {
                            wasSmartIRunningBeforeSleep = true;
                            // Only the first match is killed, and the loop polls every 100 ms
                            // until it exits before the suspend handler returns.
                            smartIProcs[0].Kill();
                            while (!smartIProcs[0].HasExited)
                                System.Threading.Thread.Sleep(100);
                        }
                        else
                            wasSmartIRunningBeforeSleep = false;
                        break;
                    }
            }
        }

        /// <summary>
        /// Polls every 2 seconds. webUIProc and sqlDbProc get null checks because webUIProc is
        /// never created when Mode is not 0.
        /// </summary>
        private void backgroundServicesMonitorProc()
        {
            try {
                while (true)
                {
                    if (apiProc.HasExited || (webUIProc != null && webUIProc.HasExited) || smtpServerProc.HasExited || (sqlDbProc != null && sqlDbProc.HasExited))
                    {
                            // MessageBox and Application.Exit run on the UI thread through Invoke,
                            // because this loop runs on its own thread.
                            this.Invoke(new MethodInvoker(() =>
                            {
                                MessageBox.Show("Background service failure occurred! Smart-I manager will close now.", "Smart-I Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                System.Windows.Forms.Application.Exit();
                            }));
                    }
                    Thread.Sleep(2000);
                }
            } catch(System.Threading.ThreadAbortException tae) { }
            catch (System.Exception e) { }
        }
        
        private void ManagerForm_Load(object sender, EventArgs e)
        {            
            // The path goes to the parent of the base directory, e.g. C:\App\Manager\ becomes
            // C:\App\SmartIAdmin\bin\SmartIAdmin.dll. It is quoted below so that spaces survive
            // being passed to dotnet.exe.
            string apiExeLocation = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "../") + @"SmartIAdmin\bin\SmartIAdmin.dll";
            apiProc = new Process();
            apiProc.StartInfo.FileName = "dotnet.exe";
            apiProc.StartInfo.Arguments = "\"" + apiExeLocation + "\"";
            apiProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            bool success = apiProc.Start();
            // The HasExited check also treats a host that dies right after starting as a failure.
            if (!success || apiProc.HasExited)
            {
                MessageBox.Show("Initialization error - App communication", "Smart-i Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                killProcesses();
                System.Windows.Forms.Application.Exit();
                return;
            }
            // Reset so that, when Mode is 0 and the admin UI executable is missing, success stays
            // false and the error below is shown.
            success = false;
            string webUIExeLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SmartI-Admin", "SmartI-Admin.exe");
            if (Mode == 0) {
                if (File.Exists(webUIExeLocation))
                {
                    webUIProc = new Process();
                    webUIProc.StartInfo.FileName = webUIExeLocation;
                    success = webUIProc.Start();
                }
            }
            else
            {
                success = true;
            }

            if (!success)
            {
                MessageBox.Show("Initialization error - AdminUI", "Smart-i Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                killProcesses();
                System.Windows.Forms.Application.Exit();
                return;
            }
            
            // The mail server is started with "npm start" inside the smtp-server folder, which is
            // resolved the same way as the API path.
            string smtpServerFolder = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "../") + @"SmartIAdminUI\smtp-server";
            smtpServerProc = new Process();
            smtpServerProc.StartInfo.FileName = "npm";
            smtpServerProc.StartInfo.Arguments = "start";
            smtpServerProc.StartInfo.WorkingDirectory = smtpServerFolder;
            smtpServerProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            success = smtpServerProc.Start();
            if (!success)
            {
                MessageBox.Show("Initialization error - Mail", "Smart-i Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                killProcesses();
                System.Windows.Forms.Application.Exit();
                return;
            }

            string keyValue = (string)Microsoft.Win32
                .Registry
                .CurrentUser
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false)
                .GetValue("SmartIManager");

            string thisAppPath = Application.ExecutablePath;

            // True only when the Run value exists, is non-empty and equals this executable's path.
            // A value left by a copy at another location leaves the menu item unchecked.
            if (!(String.IsNullOrEmpty(keyValue) || keyValue.CompareTo(thisAppPath) != 0))
            {
                toolStripMenuItemStartup.Checked = true;

                // Smart-i is launched 7000 ms after startup. The handler stops the timer first, so
                // the launch happens once even though the timer would repeat.
                smartILaunchTimer = new System.Timers.Timer();
                smartILaunchTimer.Interval = 7000;
                smartILaunchTimer.Elapsed += new System.Timers.ElapsedEventHandler((s,a)=> { 
                    smartILaunchTimer.Stop();
                    string procPath = AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar + "Smart-i.exe";
                    Process smartIProc = new Process();                    
                    smartIProc.StartInfo.FileName = procPath;                    
                    smartIProc.Start();
                });
                smartILaunchTimer.Start();
            }

            // Started only after every service above has launched. It is a foreground thread, so
            // FormClosing must abort and join it.
            backgroundServicesMonitorThread = new Thread(backgroundServicesMonitorProc);
            backgroundServicesMonitorThread.Start();
        }

        /// <summary>
        /// Depth-first: a WMI query finds the children by ParentProcessID, and each child's subtree
        /// is killed before its parent. For npm, any child process dies before npm itself. Errors
        /// such as an already-exited process are swallowed.
        /// </summary>
        void killProcessTree(int procId)
        {
            ManagementObjectSearcher processSearcher = new ManagementObjectSearcher(
            "Select * From Win32_Process Where ParentProcessID=" + procId);
            foreach (ManagementObject mo in processSearcher.Get())
            {
                killProcessTree(Convert.ToInt32(mo["ProcessID"]));
            }

            try
            {
                var proc = Process.GetProcessById(procId);
                proc.Kill();

                if (!proc.HasExited)
                {
                    proc.Kill();
                    while (!proc.HasExited)
                        Thread.Sleep(25);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The API host is killed and awaited directly. The other services are killed as process
        /// trees so that any processes they spawned go too.
        /// </summary>
        private void killProcesses()
        {          
            if (apiProc != null && !apiProc.HasExited) {
                apiProc.Kill();
                while (!apiProc.HasExited)
                    Thread.Sleep(25);
            }

            if (webUIProc != null)
                killProcessTree(webUIProc.Id);

            if (smtpServerProc != null)
                killProcessTree(smtpServerProc.Id);

            if (sqlDbProc != null)
                killProcessTree(sqlDbProc.Id);
        }

        private void ManagerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // SystemEvents is static, so the handler must be removed or it would keep this form
            // referenced.
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerChange;

            libCleanupTimer.Stop();

            // The watcher is stopped before killProcesses runs. Otherwise it would see the killed
            // services as exited and show the failure message during a normal close.
            if (backgroundServicesMonitorThread != null)
            {
                backgroundServicesMonitorThread.Abort();
                backgroundServicesMonitorThread.Join();
            }

            killProcesses();
        }

        private void toolStripMenuItemExit_Click(object sender, EventArgs e)
        {
            if (System.Windows.Forms.MessageBox.Show("Are you sure? You will no longer be able to update settings for the Smart-i application", "Smart-i Manager", 
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Yes)
            {
                // Close runs the FormClosing cleanup before Application.Exit ends the message
                // loop.
                this.Close();
                System.Windows.Forms.Application.Exit();
            }
        }

        private void toolStripMenuItemStartup_Click(object sender, EventArgs e)
        {
            // CheckOnClick toggles Checked before Click fires, so Checked already holds the new
            // state. The value written is the same executable path that Load compares against.
            if (toolStripMenuItemStartup.Checked)
            {
                Microsoft.Win32
                .Registry
                .CurrentUser
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true)
                .SetValue("SmartIManager", Application.ExecutablePath);
            }
            else
            {
                // Passing false means deleting a value that is already absent does not throw.
                Microsoft.Win32
                .Registry
                .CurrentUser
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true)
                .DeleteValue("SmartIManager", false);
            }
        }
        private void ManagerForm_Shown(object sender, EventArgs e)
        {
            // Prevent window getting focus and being shown on alt+tab task view
            this.Hide();
        }
    }
}
