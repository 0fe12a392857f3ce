using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace WelvoTra.Utils
{
    internal class RightsManager
    {
        /// <summary>
        /// Validates administrative rights and returns true or false.
        /// </summary>
        public static bool IsUserAdministrator()
        {
            WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();
            WindowsPrincipal windowsPrincipal = new WindowsPrincipal(windowsIdentity);
            return windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator);

        }

        /// <summary>
        /// Restarts current process and asks for administrative rights by user UAC.
        /// </summary>
        public static void RestartAsAdministrator()
        {
            // Starts the same executable again so the new process runs the same program with
            // raised rights.
            string userProgram = Process.GetCurrentProcess().MainModule.FileName;
            Process elevatedProcess = new Process();
            elevatedProcess.StartInfo.FileName = userProgram;
            elevatedProcess.StartInfo.UseShellExecute = true;
            // With UseShellExecute set to true, the "runas" verb makes Windows show the UAC
            // elevation prompt.
            elevatedProcess.StartInfo.Verb = "runas";
            try
            {
                elevatedProcess.Start();
                // The current instance exits only if Start succeeds. If the user declines UAC,
                // Start throws, the exception is swallowed, and the unelevated instance keeps
                // running.
                Application.Exit();
            } catch (Exception e) { }

        }
    }

}
