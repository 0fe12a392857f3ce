/*
 * Keeps one static WebSocket client to a local service, along with a reachability code. The code
 * is 1 while waiting, 2 after a failed send and 0 once the reply carries the version marker, and
 * the version text is kept in seldevoWSVersion. pingSeldevoWS starts or reuses a connection and
 * attaches the ping exchange to it as a continuation, so the method returns before any status
 * changes.
 */
using TelviLia;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelvoTra.Utils
{
    internal class WebSocketPortHandler
    {

        public static int ServiceStatus = 1;
        public static string seldevoWSVersion = "Not connected!";
        static ClientWebSocket websocketClient = new ClientWebSocket();
        static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        static Task connection = null;

        public static void pingSeldevoWS(string port)
        {
          
            seldevoWSVersion = "Not connected!";
            // A closed or aborted client cannot reconnect, so a fresh client and token source
            // replace it. A client that has never connected connects directly. An open or
            // connecting client keeps its existing connection task when one exists.
            if (websocketClient.State == WebSocketState.Closed || websocketClient.State == WebSocketState.Aborted)
            {
                websocketClient = new ClientWebSocket();
                cancellationTokenSource = new CancellationTokenSource();
                connection = websocketClient.ConnectAsync(new Uri("wss://localhost:" + port), cancellationTokenSource.Token);
            }
            else if (websocketClient.State == WebSocketState.None)
            {
                connection = websocketClient.ConnectAsync(new Uri("wss://localhost:" + port), cancellationTokenSource.Token);
            } else if (connection == null)
            {
                websocketClient = new ClientWebSocket();
                cancellationTokenSource = new CancellationTokenSource();
                connection = websocketClient.ConnectAsync(new Uri("wss://localhost:" + port), cancellationTokenSource.Token);
            }


            // The continuation runs whether the connect succeeded or failed. On a reused, already
            // finished task it runs at once and sends another ping on the same socket.
            connection.ContinueWith(async tsk =>
            {
                ServiceStatus = 1;

                try
                {
                    await websocketClient.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(@"{""command"":{""#text"":""monitorping""}}")), WebSocketMessageType.Text, true, cancellationTokenSource.Token);
                }
                catch (Exception e) {
                    // A send on a socket that failed to connect or broke counts as failed. The
                    // receive below still runs, and it may throw inside the continuation where no
                    // caller observes it.
                    ServiceStatus = 2;
                }
              
                // Only one receive of up to 128 bytes is made, so a longer reply is read only in
                // part.
                var buffer = new byte[128];
                WebSocketReceiveResult received = await websocketClient.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationTokenSource.Token);

                // Only the received bytes make the version string, not the zeros after them.
                string reply = Encoding.UTF8.GetString(buffer, 0, received.Count);
                if (reply.Contains("SeldevoWS v. ")) // that mask indicates well websocket connection
                {
                    // Everything except the marker is kept, so a reply of "SeldevoWS v. 1.2"
                    // stores "1.2".
                    seldevoWSVersion = reply.Replace("SeldevoWS v. ", "");
                    ServiceStatus = 0;
                }

             

            });
            // Prints the connect task's state at call time, which is usually before the
            // continuation has finished.
            Console.WriteLine(connection.Status);
        }
    }

}
