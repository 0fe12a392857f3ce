// Stand-in for the Fleck WebSocket server library: the connection handed to WebSocketServer.Start's callback.
using System;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<Exception> OnError { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        void Send(string message);
        void Close();
    }

    public interface IWebSocketConnectionInfo
    {
        Guid Id { get; }
    }
}
