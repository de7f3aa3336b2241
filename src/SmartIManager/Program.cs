/*
 * Entry point that refuses to start a second copy of the manager. When it is the only copy, an
 * optional single numeric argument sets ManagerForm.Mode before the form is created, and the form
 * then runs the message loop.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace SmartIManager
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (!AnotherInstanceExists())
            {
                // Only exactly one argument is read. A non-numeric argument leaves Mode at 0,
                // which starts the admin UI.
                if (args.Length == 1)
                {
                    int mode = 0;
                    if (int.TryParse(args[0], out mode))
                    {
                        ManagerForm.Mode = mode;
                    }
                }
                Application.Run(new ManagerForm());
            }
            else
            {
                MessageBox.Show("Smart-I Manager is already running!", "Smart-I Manager", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                System.Windows.Forms.Application.Exit();
            }
        }

        /// <summary>
        /// Another instance counts only when it has the same process name and the same full
        /// executable path, and a different process id. This means a copy with the same name from
        /// another folder does not block startup.
        /// </summary>
        public static bool AnotherInstanceExists()
        {
            Process currentProcess = Process.GetCurrentProcess();
            foreach (Process process in Process.GetProcessesByName(currentProcess.ProcessName))
            {
                try
                {
                    if (currentProcess.MainModule != null && process.MainModule != null &&
                        process.MainModule.FileName == currentProcess.MainModule.FileName &&
                        process.Id != currentProcess.Id)
                        return true;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // another user's or an elevated process, whose main module can't be read
                }
            }
            return false;
        }

    }
}
