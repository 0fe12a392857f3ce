using System;
using Fleck;
using Newtonsoft.Json.Linq;
using Seldevo.Net;

namespace Tests
{
    /// <summary>
    /// A client's end of the socket as FlashSocketServer hands it to HicapsConnector: a message goes to Process,
    /// and what the connector sends back is kept.
    /// </summary>
    class ConnectorSocket : IWebSocketConnection
    {
        public string Sent;

        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<string> OnMessage { get; set; }
        public Action<Exception> OnError { get; set; }
        public IWebSocketConnectionInfo ConnectionInfo => null;
        public void Send(string message) { Sent = message; }
        public void Close() { }

        public static string Text(string command)
        {
            ConnectorSocket socket = new ConnectorSocket();
            new HicapsConnector(socket).Process(command);
            return socket.Sent;
        }

        public static JToken Json(string command)
        {
            return JObject.Parse(Text(command))["response"];
        }
    }
}
