/*
 * Maps the window state and the current service, socket and terminal values to an icon, and in the
 * normal state also sets the status label's text and colour. The socket code comes from
 * WebSocketPortHandler.ServiceStatus, which reaches 0 only after pingSeldevoWS gets a matching
 * reply, so the connected icons depend on that ping having run. Every call builds a new Icon from
 * a file under the relative icons folder.
 */
using System.Drawing;
using System.Windows.Forms;

using TelviLia; 
using  TelviLia.Utils;

namespace WelvoTra.Utils
{
    /// <summary>
    /// Responsible for the visual representation of the service status: the status label
    /// and the icon shown by the window and in the system tray.
    /// </summary>
    internal class VisbleStatusSignalizersFactory
    {
        /// <summary>
        /// Proceedes service status and at the end depends on that status sets desirable service state.
        /// </summary>
        /// <returns>
        /// Returns an Icon model for <c>Icon</c> object in <c>ServiceMonitorMainForm.cs</c>
        /// </returns>
        public static Icon ChangeVisibleElements(FormWindowState windowState, Label serviceStatusLabel) {
            // Matches on the enum's name, so only Normal and Minimized produce an icon. Maximized
            // falls through to the null return.
            switch (windowState.ToString()) {
                case "Normal":
                    // A running service with socket code 0 counts as connected. The icon file is
                    // named after the online terminal count, so 3 terminals load icons\3.ico.
                    if (ServiceStatus() && (SocketStatus() == 0))
                    {
                        serviceStatusLabel.Text = "RUNNING";
                        serviceStatusLabel.ForeColor = Color.Green;
                        return new Icon("icons\\" + ((AvailableTerminals()).ToString()) + ".ico");
                    }
                    else if ((ServiceStatus()) && (SocketStatus() == 1))
                    {
                        serviceStatusLabel.Text = "REQUESTED";
                        serviceStatusLabel.ForeColor = Color.Orange;
                        // This branch and the two below it reset the shown version text, so a
                        // stale version is not displayed once the socket is no longer confirmed.
                        WebSocketPortHandler.seldevoWSVersion = "Not connected!";
                        return new Icon("icons\\seldevo_problems.ico");
                    }
                    else if ((ServiceStatus()) && (SocketStatus() == 2))
                    {
                        serviceStatusLabel.Text = "CONN  LOST";
                        serviceStatusLabel.ForeColor = Color.Orange;
                        WebSocketPortHandler.seldevoWSVersion = "Not connected!";
                        // Windows paths ignore case, so this loads the same file as
                        // "seldevo_problems.ico".
                        return new Icon("icons\\seldevo_PROBLEMS.ico");
                    }
                    else
                    {
                        // Reached when the service is not running, or when it runs with a socket
                        // code other than 0, 1 or 2.
                        serviceStatusLabel.Text = "SERVICE DOWN";
                        serviceStatusLabel.ForeColor = Color.Red;
                        WebSocketPortHandler.seldevoWSVersion = "Not connected!";
                        return new Icon("icons\\seldevo_inactive.ico");
                    }

                // Minimized leaves the label untouched and only picks the icon. The connected icon
                // gets a D prefix, so 3 terminals load icons\D3.ico, and codes 1 and 2 share one
                // icon.
                case "Minimized":
                    if (ServiceStatus() && (SocketStatus() == 0))
                    {
                        return new Icon("icons\\D" + ((AvailableTerminals()).ToString()) + ".ico");
                    }
                    else if ((ServiceStatus()) && (SocketStatus() == 1))
                    {
                        return new Icon("icons\\seldevo_problems.ico");
                    }
                    else if ((ServiceStatus()) && (SocketStatus() == 2))
                    {
                        return new Icon("icons\\seldevo_problems.ico");
                    }
                    else
                    {
                        return new Icon("icons\\seldevo_inactive.ico");
                    }

                default:
                    break;
            }
            return null;
        }

        private static bool ServiceStatus()
        {
            return ServiceHandler.IsServiceRunning();
        }

        private static int SocketStatus() { 
            return WebSocketPortHandler.ServiceStatus; 
        }

        /// <summary>
        /// Reads a static count kept on the main form; this class does not update it.
        /// </summary>
        private static int AvailableTerminals(){ 
            return ServiceMonitorMainForm.terminalsOnline; 
        }
    }
}
