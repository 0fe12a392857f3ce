/*
 * Drives the service monitor's forms and helpers against a live service and terminal handler,
 * pumping the Windows Forms message loop so timers and event handlers can update controls before
 * anything is asserted. PumpUntil polls a condition while processing messages. CloseMessageBox
 * dismisses the modal box an action shows and reports its text. CloseMessageBoxOnOwnThread does
 * the same on a separate thread. The tests share static state (ServiceHandler's controller,
 * WebSocketPortHandler's status and version fields, the form's terminal count), and the service
 * test puts its swapped controller and removed service entry back in a finally block.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using TelviLia;
using TelviLia.Utils;
using WelvoTra;
using WelvoTra.Utils;
using Xunit;

namespace Tests
{
    public class MonitorTests
    {
        static void PumpUntil(Func<bool> done)
        {
            // Checks the condition before each round, then processes pending messages and sleeps
            // 50 ms; it gives up silently after 30 seconds, so every caller asserts the condition
            // again afterwards.
            for (DateTime end = DateTime.Now.AddSeconds(30); !done() && DateTime.Now < end; Thread.Sleep(50))
                Application.DoEvents();
        }

        /// <summary>
        /// Runs the action and gives the text of the message box that it shows, closing it.
        /// </summary>
        static string CloseMessageBox(Action action)
        {
            // Stays null if no open form with the private msgbox_text field appears while the
            // action runs.
            string shown = null;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                // A modal box runs its own message loop on this thread, so this Tick still fires
                // while action() is blocked showing it.
                timer.Tick += (sender, e) =>
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        // Forms without that private field are skipped, and the first form that
                        // has it is the one read and closed.
                        FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (text == null)
                            continue;
                        shown = (string)text.GetValue(open);
                        // Stopped before closing, so a later tick cannot catch a second form.
                        timer.Stop();
                        open.Close();
                        return;
                    }
                };
                timer.Start();
                action();
            }
            return shown;
        }

        /// <summary>
        /// As CloseMessageBox, on a thread of its own, whose message queue takes the quit that Application.Exit posts.
        /// </summary>
        static string CloseMessageBoxOnOwnThread(Action action)
        {
            string shown = null;
            Exception thrown = null;
            // Any exception from the action is captured here and rethrown on the test's thread, so
            // an assertion failure inside it still fails the test.
            Thread thread = new Thread(() =>
            {
                try
                {
                    shown = CloseMessageBox(action);
                }
                catch (Exception e)
                {
                    thrown = e;
                }
            });
            thread.Start();
            // Blocks until the action has returned and its box has been closed.
            thread.Join();
            if (thrown != null)
                throw thrown;
            return shown;
        }

        [Fact]
        public void MainWindow_ShowsTheServiceStatusAndVersion_ThroughStartRestartStopMinimizeAndRestore()
        {
            // Starts from a stopped service with its certificates removed, so Start must succeed
            // from scratch.
            ServiceHandler.Stop();
            Machine.RemoveTorvovelCertificates();
            Assert.True(ServiceHandler.Start());
            Machine.Ping(11843);

            using (ServiceMonitorMainForm form = new ServiceMonitorMainForm())
            {
                form.Show();
                Control status = form.Controls["ServiceStatusLabel"];
                PumpUntil(() => status.Text == "RUNNING");
                Assert.Equal("RUNNING", status.Text);
                Assert.StartsWith("1.0.0.0", form.Controls["VersionLabel"].Text);
                // The form's static terminal count must be 1 once the status reads RUNNING.
                Assert.Equal(1, ServiceMonitorMainForm.terminalsOnline);

                ((Button)form.Controls["RestartButton"]).PerformClick();
                // Clearing the label means the next wait only passes once the form has written
                // RUNNING again after the restart.
                status.Text = "";
                PumpUntil(() => status.Text == "RUNNING");
                // Waits 3 seconds after the status returns, so a connector that dies soon after
                // restarting fails the check below.
                Thread.Sleep(3000);
                Assert.True(ServiceHandler.IsServiceRunning(), "the connector ended after its restart");

                ((Button)form.Controls["StopButton"]).PerformClick();
                PumpUntil(() => status.Text == "SERVICE DOWN");
                Assert.Equal("SERVICE DOWN", status.Text);
                Assert.Equal("Not connected!", form.Controls["VersionLabel"].Text);

                // Minimizing should hide the form and show the tray icon; the private icon field
                // is read through reflection.
                form.WindowState = FormWindowState.Minimized;
                NotifyIcon tray = (NotifyIcon)typeof(ServiceMonitorMainForm).GetField("TrayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                PumpUntil(() => tray.Visible);
                Assert.True(tray.Visible);
                Assert.False(form.Visible);

                // Calls the private handler directly with a left-button, two-click event, standing
                // for a double-click on the tray icon.
                typeof(ServiceMonitorMainForm).GetMethod("TrayIcon_MouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { tray, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) });
                PumpUntil(() => form.WindowState == FormWindowState.Normal);
                Assert.True(form.Visible);
                Assert.False(tray.Visible);
            }
        }

        [Fact]
        public void ServiceHandler_AServiceThatIsNotInstalledIsNeitherRunningNorStoppedNorStarted()
        {
            // Swaps in a controller for the "Seldevo ServiceApp" service and removes the first
            // service entry from ServiceController's private static table, so that service is not
            // found.
            FieldInfo controller = typeof(ServiceHandler).GetField("serviceController", BindingFlags.NonPublic | BindingFlags.Static);
            object installed = controller.GetValue(null);
            XElement services = (XElement)typeof(ServiceController).GetField("Services", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            XElement service = services.Element("service");
            service.Remove();
            controller.SetValue(null, new ServiceController("Seldevo ServiceApp"));
            try
            {
                // Both start as true, so the false results prove each call returned false rather
                // than leaving them untouched.
                bool stopped = true, started = true;
                // Each call must show a box starting with this text; it runs on its own thread as
                // the helper's summary explains.
                Assert.StartsWith("Dradavia Windows Service is unavailable.", CloseMessageBoxOnOwnThread(() => stopped = ServiceHandler.Stop()));
                Assert.StartsWith("Dradavia Windows Service is unavailable.", CloseMessageBoxOnOwnThread(() => started = ServiceHandler.Start()));
                Assert.False(stopped);
                Assert.False(started);
            }
            finally
            {
                // Restores the removed entry and the original controller even when an assertion
                // fails.
                services.Add(service);
                controller.SetValue(null, installed);
            }
        }

        [Theory]
        [InlineData(FormWindowState.Normal, 1, "REQUESTED", "Not connected!")]
        [InlineData(FormWindowState.Normal, 2, "CONN  LOST", "Not connected!")]
        [InlineData(FormWindowState.Minimized, 2, "", "1.0.0.0")]
        public void StatusSignalizers_ShowAConnectorThatDoesNotAnswer(FormWindowState windowState, int socketStatus, string shown, string version)
        {
            ServiceHandler.Start();
            WebSocketPortHandler.ServiceStatus = socketStatus;
            WebSocketPortHandler.seldevoWSVersion = "1.0.0.0";
            Label label = new Label();

            Assert.NotNull(VisbleStatusSignalizersFactory.ChangeVisibleElements(windowState, label));
            Assert.Equal(shown, label.Text);
            Assert.Equal(version, WebSocketPortHandler.seldevoWSVersion);
            // A maximized window gets no signalizer, so the result is null.
            Assert.Null(VisbleStatusSignalizersFactory.ChangeVisibleElements(FormWindowState.Maximized, label));
            ServiceHandler.Stop();
        }

        [Fact]
        public void TerminalWindow_ListsTheTerminalsAndTestsAndListsTheProvidersOfTheSelectedOne()
        {
            using (TerminalInteractionForm form = new TerminalInteractionForm())
            {
                form.Show();
                ListBox terminals = (ListBox)form.Controls["ListOfAllTerminals"];
                Control dialog = form.Controls["TerminalDialogWindow"];
                Button test = (Button)form.Controls["TerminalTestButton"];
                Button providers = (Button)form.Controls["ListOfAllProvidersGetterButton"];

                ((Button)form.Controls["RefreshButton"]).PerformClick();
                // After a refresh the list holds exactly the two terminal ids, in this order.
                Assert.Equal(new object[] { "TERM0001", "TERM0002" }, terminals.Items.Cast<object>());
                // With nothing selected, both buttons show the same box.
                Assert.Equal("No Terminal Selected", CloseMessageBox(test.PerformClick));
                Assert.Equal("No Terminal Selected", CloseMessageBox(providers.PerformClick));

                // The first terminal answers its test with code 00 and echoes its id; its provider
                // list includes provider number 02.
                terminals.SelectedIndex = 0;
                test.PerformClick();
                Assert.Contains("ResponseCode = 00\r\n", dialog.Text);
                Assert.Contains("Terminal Id = TERM0001\r\n", dialog.Text);
                providers.PerformClick();
                Assert.Contains("No 02 = Provider Number = 2405678B Provider Name = Dr Ben Jones", dialog.Text);

                // The second terminal times out, and the dialog shows only code TO, its text and a
                // blank line.
                terminals.SelectedIndex = 1;
                test.PerformClick();
                Assert.Equal("ResponseCode = TO\r\nResponseText = Transaction Timed Out\r\n\r\n", dialog.Text);
            }
        }

        [Fact]
        public void ParsedResponses_ShowAResponseWithoutText()
        {
            // With only ResponseCode set, ResponseText is printed empty. The terminal test output
            // then goes on with an empty Merchant Id. The provider list ends after the blank line
            // because it has no providers.
            Assert.StartsWith("ResponseCode = EN\r\nResponseText = \r\n\r\nMerchant Id = \r\n",
                HicapsInteractionHandler.parseTerminalTest(new HicapsConnectControl.HicapsConnectControl.TerminalTestResponse { ResponseCode = "EN" }));
            Assert.Equal("ResponseCode = EN\r\nResponseText = \r\n\r\n",
                HicapsInteractionHandler.parse(new HicapsConnectControl.HicapsConnectControl.AllProviderListResponse { ResponseCode = "EN" }));
        }

        [Fact]
        public void NumberOfAvailableTerminals_CountsTheTerminalsThatAnswer()
        {
            // An empty list gives 0; of the listed terminals, only one is expected to answer.
            Assert.Equal(0, HicapsInteractionHandler.NumberOfAvailableTerminals(new string[0]));
            Assert.Equal(1, HicapsInteractionHandler.NumberOfAvailableTerminals(HicapsInteractionHandler.GetTerminalsList()));
        }
    }
}
