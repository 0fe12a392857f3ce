/*
 * Wraps one Windows service, named by a fixed constant, in static start, stop and restart helpers
 * that block until the service reaches the target state. Every call shares one ServiceController,
 * and IsServiceRunning refreshes it before reading status, so each action checks the live state
 * first. Restart falls back to Start when the service is not running.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;

namespace TelviLia.Utils
{
    class ServiceHandler
    {
        private static readonly string ServiceName = "Seldevo ServiceApp";
        /// <summary>
        /// Shared by all methods; its cached Status is only current after Refresh.
        /// </summary>
        private static ServiceController serviceController = new ServiceController(ServiceName);

        public static bool Start()
        {
            serviceController.Refresh();

            // A stopped but uninstalled service returns false without calling Start.
            if (!IsServiceRunning() && IsServiceExists())
            {
                serviceController.Start();
                // With no timeout given, this blocks the caller until Running is reached.
                serviceController.WaitForStatus(ServiceControllerStatus.Running);
                return true;
            }
            return false;
        }

        public static bool Stop()
        {
            // No Refresh is needed here because IsServiceRunning performs it before reading
            // Status.
            if (IsServiceRunning())
            {
                serviceController.Stop();
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                return true;
            }
            return false;
        }

        public static bool Restart()
        {
            if (IsServiceRunning())
            {
                serviceController.Stop();
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                serviceController.Start();
                serviceController.WaitForStatus(ServiceControllerStatus.Running);
                return true;
            }
            else
            {
                // This branch returns true even when Start returns false, for example when the
                // service is not installed.
                Start();
                return true;
            }
        }

        public static bool IsServiceRunning()
        {
            try
            {
                serviceController.Refresh();
                if (!serviceController.Status.Equals(ServiceControllerStatus.Running))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // On any failure reading the status, the user is warned and Application.Exit is
                // requested; the service counts as not running.
                MessageBox.Show("Dradavia Windows Service is unavailable. Have nothing to monitor. Press OK to close this app."
                    , "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Application.Exit();
                return false;
            }
            return true;
        }

        public static bool IsServiceExists()
        {
            // Compares the exact, case-sensitive name.
            var svc = ServiceController.GetServices()
                .FirstOrDefault(s => s.ServiceName == ServiceName);
            if (svc == null)
                return false;
            return true;
        }

        /// <summary>
        /// Blocks until the opposite of the given state: "STOPPED" waits for Running and returns
        /// "RUNNING", while any other string, including "stopped", waits for Stopped; status must
        /// not be null.
        /// </summary>
        public static string WaitForStatusChanging(string status)
        {
            if (status.Equals("STOPPED"))
            {
                serviceController.WaitForStatus(ServiceControllerStatus.Running);
                return "RUNNING";
            }
            else
            {
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                return "STOPPED";
            }
        }
    }
}
