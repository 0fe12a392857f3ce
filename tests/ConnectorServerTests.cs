using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Seldevo.Infrastructure;
using TelviLia.Utils;
using Xunit;

namespace Tests
{
    public class ConnectorServerTests
    {
        static readonly string Connector = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Seldevo.exe");

        [Fact]
        public void FirstStart_CreatesCertificatesAndPortAndServesWss_ASecondStartFindsThePortTaken()
        {
            // Stopping the service and clearing its registry key and certificates makes the next
            // start a first start, which has to create the certificates and the port value anew.
            ServiceHandler.Stop();
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).DeleteSubKeyTree(@"Software\Seldevo", false);
            Machine.RemoveTorvovelCertificates();

            Process first = Machine.StartMono(Connector);
            try
            {
                string reply = Machine.Ping(11843);
                Assert.Equal("SeldevoWS v. " + typeof(Certificate).Assembly.GetName().Version, reply);
                Assert.True(Certificate.GetCertificateFromStore(StoreName.TrustedPublisher, StoreLocation.LocalMachine, "127.0.0.1", "Torvovel CA").HasPrivateKey);

                // Mono writes a registry change to its files 3 s after it is made, and a process reads a key's file once.
                Thread.Sleep(4000);
                Assert.Equal(11843, RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"Software\Seldevo").GetValue("Port"));

                string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Seldevo.log");
                // Only the log text written after this length is checked, so lines left by earlier
                // runs cannot satisfy the assertion.
                int logged = File.ReadAllText(log).Length;
                Process second = Machine.StartMono(Connector);
                // With the port taken, the second start has to end on its own; 30 s bounds the
                // wait.
                Assert.True(second.WaitForExit(30000));
                Assert.Contains("Seldevo WebSocket tried to start, but the port 11843 is already exists!", File.ReadAllText(log).Substring(logged));
            }
            finally
            {
                // Killed in finally so the first connector never keeps port 11843 taken for later
                // tests.
                first.Kill();
            }
        }
    }
}
