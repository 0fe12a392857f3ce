/*
 * Runs the monitor form only in an administrator process; otherwise it asks RightsManager to
 * restart elevated and returns from Main without showing any window.
 */
using System;
using System.Windows.Forms;
using WelvoTra.Utils;

namespace TelviLia
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            if (!RightsManager.IsUserAdministrator())
            {
                RightsManager.RestartAsAdministrator();
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ServiceMonitorMainForm());
        }
    }
}
