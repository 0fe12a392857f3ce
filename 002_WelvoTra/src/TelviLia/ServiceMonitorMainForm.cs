using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using TelviLia.Utils;
using WelvoTra;
using WelvoTra.Utils;

namespace TelviLia
{
    /// <summary>
    /// Watches the connector: the service's status with its icon, the connector's version, and the tray icon while
    /// minimized; starts, stops and restarts the service and opens the terminal interaction window.
    /// </summary>
    public partial class ServiceMonitorMainForm : Form
    {
        public static int terminalsOnline = 0;

        private readonly string port = ReadPort();

        public ServiceMonitorMainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The port that the connector listens on: HKLM\Software\Seldevo "Port", 11843 when absent.
        /// </summary>
        private static string ReadPort()
        {
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)
                .OpenSubKey(@"Software\Seldevo");
            return Convert.ToString(key?.GetValue("Port") ?? 11843);
        }

        /// <summary>
        /// Shows what the last ping found, then pings again for the next tick.
        /// </summary>
        private void StatusTimer_Tick(object sender, EventArgs e)
        {
            terminalsOnline = HicapsInteractionHandler.NumberOfAvailableTerminals(HicapsInteractionHandler.GetTerminalsList());
            Icon icon = VisbleStatusSignalizersFactory.ChangeVisibleElements(WindowState, ServiceStatusLabel);
            if (icon != null)
            {
                Icon = icon;
                TrayIcon.Icon = icon;
            }
            VersionLabel.Text = WebSocketPortHandler.seldevoWSVersion;
            WebSocketPortHandler.pingSeldevoWS(port);
        }

        private void StartButton_Click(object sender, EventArgs e)
        {
            ServiceHandler.Start();
        }

        private void StopButton_Click(object sender, EventArgs e)
        {
            ServiceHandler.Stop();
        }

        private void RestartButton_Click(object sender, EventArgs e)
        {
            ServiceHandler.Restart();
        }

        private void TerminalsButton_Click(object sender, EventArgs e)
        {
            new TerminalInteractionForm().Show();
        }

        private void ServiceMonitorMainForm_Resize(object sender, EventArgs e)
        {
            // While the tray icon shows, the window is being restored from it and stays shown.
            if (WindowState == FormWindowState.Minimized && !TrayIcon.Visible)
            {
                Hide();
                TrayIcon.Visible = true;
            }
        }

        private void TrayIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            Show();
            WindowState = FormWindowState.Normal;
            TrayIcon.Visible = false;
        }
    }
}
