using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Fleck;
using Seldevo.Logging;

namespace Seldevo.Net
{
    public class FlashSocketServer
    {
        X509Certificate2 m_certificate = null;
        int m_port = 11843;

        private bool m_bExit = false;

        public FlashSocketServer(X509Certificate2 certificate, int port)
        {
            m_certificate = certificate;
            m_port = port;
        }

        public void Stop()
        {
            m_bExit = true;
        }

        public void Listen()
        {
            var l_connectors = new ConcurrentDictionary<IWebSocketConnection, HicapsConnector>();
            WebSocketServer l_webSocketServer = null;
            try
            {               
                // FleckLog is static, so this level and log routing apply to every Fleck server in
                // the process, sending its messages into the application log with a "fleck:"
                // prefix.
                FleckLog.Level = LogLevel.Debug;
                FleckLog.LogAction = (level, message, ex) =>
                {
                    CTorvovelLogger.WriteLog(String.Format("fleck: {0}: {1} {2}", level, message, ex));
                };


                l_webSocketServer = new WebSocketServer(String.Format("wss://127.0.0.1:{0}", m_port), true);

                // Lets Fleck resume listening after a listen error instead of leaving the server
                // dead.
                l_webSocketServer.RestartAfterListenError = true;
                l_webSocketServer.Certificate = m_certificate;
                l_webSocketServer.EnabledSslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Default;

               

                CTorvovelLogger.WriteLog("FlashSocketServer:waiting for a connection... ");

                // The callback runs once per accepted socket. The connector is created up front,
                // so OnMessage can use it even though it enters the dictionary only when OnOpen
                // fires.
                l_webSocketServer.Start(socket =>
                {
                    HicapsConnector l_connector = new HicapsConnector(socket);
                    socket.OnOpen = () =>
                    {
                        // TryAdd fails only if this socket is already a key; the failure is just
                        // logged, and messages still reach the captured connector.
                        if (l_connectors.TryAdd(socket, l_connector))
                        {
                            CTorvovelLogger.WriteLog(String.Format("{0} added", socket.ConnectionInfo.Id));
                        }
                        else
                        {
                            CTorvovelLogger.WriteLog(String.Format("{0} add failed", socket.ConnectionInfo.Id));
                        }
                    };
                    socket.OnMessage = message =>
                    {
                        CTorvovelLogger.WriteLog(String.Format("{0} sent message: {1}", socket.ConnectionInfo.Id, message));
                        // The connector captured by this lambda handles the message; the
                        // dictionary is not consulted.
                        l_connector.Process(message);
                    };
                    socket.OnClose = () =>
                    {
                        CTorvovelLogger.WriteLog(String.Format("{0} OnClose()", socket.ConnectionInfo.Id));
                        HicapsConnector connector;
                        // TryRemove fails when the socket was never added or was already removed,
                        // for example by the Clear in the finally block.
                        if (l_connectors.TryRemove(socket, out connector))
                        {
                            CTorvovelLogger.WriteLog(String.Format("{0} removed", socket.ConnectionInfo.Id));
                        }
                        else
                        {
                            CTorvovelLogger.WriteLog(String.Format("{0} remove failed", socket.ConnectionInfo.Id));
                        }
                    };
                    socket.OnError = exception =>
                    {
                    };
                });

                // Fleck serves connections through the callbacks above, so this loop only keeps
                // Listen from returning; a Stop call is noticed within about one second.
                while (!m_bExit)
                {
                    Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                CTorvovelLogger.WriteLog(String.Format("Exception: {0}", e));
            }
            finally
            {
                CTorvovelLogger.WriteLog("FlashSocketServer quits... ");
                
                // close connections
                foreach (var connector in l_connectors)
                  connector.Key.Close();
                l_connectors.Clear();

                // The null check covers an exception thrown before the server was constructed.
                if (l_webSocketServer != null)
                {
                    l_webSocketServer.Dispose();
                    l_webSocketServer = null;
                }

                CTorvovelLogger.WriteLog("FlashSocketServer finito");
            }
        }
    }
}
