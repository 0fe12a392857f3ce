// Stand-in for the Fleck WebSocket server library: a wss/ws server on websocket-sharp that hands each
// connection to the Start callback and its text messages to the connection's OnMessage.
using System;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public class WebSocketServer : IDisposable
    {
        private readonly WebSocketSharp.Server.WebSocketServer m_server;

        /// <summary>
        /// supportDualStack is ignored here, unlike Fleck, which uses it to accept IPv6 and IPv4
        /// connections on one socket.
        /// </summary>
        public WebSocketServer(string location, bool supportDualStack)
        {
            m_server = new WebSocketSharp.Server.WebSocketServer(location);
        }

        /// <summary>
        /// This is only stored, and nothing here reads it, unlike Fleck, which restarts listening
        /// after a listen error when it is true.
        /// </summary>
        public bool RestartAfterListenError { get; set; }
        public X509Certificate2 Certificate { get; set; }
        public SslProtocols EnabledSslProtocols { get; set; }

        public void Start(Action<IWebSocketConnection> config)
        {
            m_server.Log.Output = (data, file) => FleckLog.Log(ToFleckLevel(data.Level), data.Message);
            m_server.Log.Level = WebSocketSharp.LogLevel.Trace;
            if (m_server.IsSecure)
            {
                m_server.SslConfiguration.ServerCertificate = Certificate;
                m_server.SslConfiguration.EnabledSslProtocols = EnabledSslProtocols;
            }
            m_server.AddWebSocketService<Behavior>("/", behavior => config(behavior.Connection));
            m_server.Start();
            // A connection that the server ends is reset rather than left closing: Mono lists a closing connection's
            // port among the listeners, so the connector's next start would take the port for taken. Accepted
            // connections inherit this from the listening socket.
            TcpListener listener = (TcpListener)typeof(WebSocketSharp.Server.WebSocketServer).GetField("_listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_server);
            listener.Server.LingerState = new LingerOption(true, 0);
        }

        public void Dispose()
        {
            if (m_server.IsListening)
                m_server.Stop();
        }

        private static LogLevel ToFleckLevel(WebSocketSharp.LogLevel level)
        {
            switch (level)
            {
                case WebSocketSharp.LogLevel.Trace:
                case WebSocketSharp.LogLevel.Debug:
                    return LogLevel.Debug;
                case WebSocketSharp.LogLevel.Info:
                    return LogLevel.Info;
                case WebSocketSharp.LogLevel.Warn:
                    return LogLevel.Warn;
                default:
                    return LogLevel.Error;
            }
        }

        private class Behavior : WebSocketBehavior
        {
            public readonly Connection Connection;

            public Behavior()
            {
                Connection = new Connection(this);
            }

            public void SendText(string message)
            {
                Send(message);
            }

            public void CloseSocket()
            {
                Context.WebSocket.Close();
            }

            protected override void OnOpen()
            {
                Connection.OnOpen();
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                // Binary messages are dropped here, whereas Fleck hands them to the connection's
                // OnBinary.
                if (e.IsText)
                    Connection.OnMessage(e.Data);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                Connection.OnClose();
            }

            protected override void OnError(ErrorEventArgs e)
            {
                Connection.OnError(e.Exception);
            }
        }

        private class Connection : IWebSocketConnection, IWebSocketConnectionInfo
        {
            private readonly Behavior m_behavior;

            public Connection(Behavior behavior)
            {
                m_behavior = behavior;
            }

            public Action OnOpen { get; set; } = () => { };
            public Action OnClose { get; set; } = () => { };
            public Action<string> OnMessage { get; set; } = message => { };
            public Action<Exception> OnError { get; set; } = exception => { };
            public IWebSocketConnectionInfo ConnectionInfo => this;
            public Guid Id { get; } = Guid.NewGuid();

            public void Send(string message)
            {
                m_behavior.SendText(message);
            }

            public void Close()
            {
                m_behavior.CloseSocket();
            }
        }
    }
}
