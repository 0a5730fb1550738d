using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Websocket client: connects in the background and raises one onMessageReceived per whole text message,
    /// then onError and onClosed when the connection ends. Disposing closes it quietly.
    /// </summary>
    public class CPLLCWS : IDisposable
    {
        /// <summary>Feedback handler(s)</summary>
        public Action<string> onConsole, onMessageReceived, onError;
        public Action<string, Exception> onException;
        public Action onOpened, onClosed;

        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly CancellationTokenSource ending = new CancellationTokenSource();
        private readonly object sendSync = new object();
        private Uri address;

        /// <summary>True while the connection is open.</summary>
        public bool Connected => socket.State == WebSocketState.Open;

        /// <summary>Take the ws:// or wss:// address to open.</summary>
        public bool Link(string url)
        {
            onConsole?.Invoke("CPLLCWS.Link: " + url);
            return Uri.TryCreate(url, UriKind.Absolute, out address) && (address.Scheme == "ws" || address.Scheme == "wss");
        }

        /// <summary>Connect and receive in the background.</summary>
        public void Open()
        {
            Task.Run(receive);
        }

        private async Task receive()
        {
            string reason = "closed by the server";
            try
            {
                await socket.ConnectAsync(address, ending.Token);
                onOpened?.Invoke();

                var buffer = new byte[8192];
                var message = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ending.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    if (result.MessageType == WebSocketMessageType.Text)
                        onMessageReceived?.Invoke(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                }
            }
            catch (Exception e)
            {
                reason = e.Message;
            }

            // A disposed socket ends quietly.
            if (ending.IsCancellationRequested)
                return;
            onError?.Invoke(reason);
            onClosed?.Invoke();
        }

        /// <summary>Send one text message.</summary>
        public void Send(string text)
        {
            lock (sendSync)
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, ending.Token).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            onConsole?.Invoke("CPLLCWS.Dispose");
            ending.Cancel();
            socket.Dispose();
        }
    }
}
