/*
 * Starts a local TLS WebSocket server. It gets a certificate from the local machine store,
 * installing one first if none is found, and reads the listening port from the HKLM registry,
 * seeding 11843 when the key is absent. It then builds the server and runs its Listen method on a
 * dedicated thread. The thread is created in Main but started only inside the port check, so if
 * any active TCP connection or listener already uses the port, Main logs and ends with no server
 * running.
 */
using System;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using Seldevo.Logging;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Net;
using Seldevo.Infrastructure;

namespace DorleNia
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        [Obsolete]
        static void Main()
        {
            X509Certificate2 certificate = GetCertificate();
            int defaultPort = 11843;
            int FlashSocketServerListeningPort = GetPortFromTheRegistry(defaultPort);
            var preparedSocketServer = new Seldevo.Net.FlashSocketServer(certificate, FlashSocketServerListeningPort);
            var preparedSocketThread = new Thread(preparedSocketServer.Listen) { Name = "SocketServer" };
            // A started thread is a foreground thread by default, so the process keeps running
            // after Main returns until Listen ends.
            checkForPortDuplicatesInTheSystem(preparedSocketThread, FlashSocketServerListeningPort);
        }

        [Obsolete]
        private static X509Certificate2 GetCertificate()
        {
            string CertificateSubject = "127.0.0.1";
            X509Certificate2 certificate = Certificate.GetCertificateFromStore(StoreName.TrustedPublisher, StoreLocation.LocalMachine, CertificateSubject, "Torvovel CA");
            if (certificate == null)
            {
                Certificate.SetupCertificate();
                // After setup the lookup is retried by calling this method again, so it returns
                // only once the lookup finds a certificate.
                certificate = GetCertificate();
            }
            return certificate;
        }

        private static int GetPortFromTheRegistry(int defaultPort)
        {
            string registryPath = @"Software\Seldevo";
            RegistryKey hklm;
            // Choosing the view from the OS bitness opens the 64-bit hive on 64-bit Windows even
            // from a 32-bit process, instead of the redirected view.
            if (Environment.Is64BitOperatingSystem)
                hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            else
                hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

            var key = hklm.OpenSubKey(registryPath, true);
            if (key != null)
            {
                // A missing "Port" value yields defaultPort; a stored string that is not a number
                // makes Convert.ToInt32 throw.
                return Convert.ToInt32(key.GetValue("Port", defaultPort));
            }
            else
            {
                // When the key is absent it is created and seeded with the default, so later runs
                // read the port from here.
                key = hklm.CreateSubKey(registryPath);
                key.SetValue("Port", defaultPort);
                return defaultPort;
            }
        }

        private static void checkForPortDuplicatesInTheSystem(Thread preparedSocketThread, int port)
        {
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] tcpListenerInfoArray = ipGlobalProperties.GetActiveTcpListeners();

            TcpConnectionInformation[] tcpConnectionInfoArray = ipGlobalProperties.GetActiveTcpConnections();

            // Established connections and listeners are checked separately because a port can show
            // up in only one of the lists, for example 11843 held by a listener with no
            // connections yet.
            foreach (TcpConnectionInformation tci in tcpConnectionInfoArray)
            {
                if (tci.LocalEndPoint.Port == port)
                {

                    CTorvovelLogger.WriteLog("Seldevo WebSocket tried to start, but the port " + port + " is already exists!");
                    return;
                }
            }


            foreach (IPEndPoint tli in tcpListenerInfoArray)
            {
                if (tli.Port == port)
                {

                    CTorvovelLogger.WriteLog("Seldevo WebSocket tried to start, but the port " + port + " is already exists!");
                    return;
                }
            }

            preparedSocketThread.Start();
        }

    }
}
