// Stand-in for the overlay's WebSocket server. Serves ws://localhost:PORT/ (first argument, 42070
// when left out), prints each text message it receives on a line of its own, and sends each line
// typed on standard input to every connected client.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;

class Program
{
    private static readonly ConcurrentDictionary<WebSocket, bool> Clients = new();

    static async Task Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{(args.Length == 0 ? "42070" : args[0])}/");
        listener.Start();

        _ = Task.Run(async () =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                foreach (WebSocket client in Clients.Keys)
                {
                    await client.SendAsync(Encoding.UTF8.GetBytes(line), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
        });

        while (true)
        {
            HttpListenerContext context = await listener.GetContextAsync();
            _ = Serve((await context.AcceptWebSocketAsync(null)).WebSocket);
        }
    }

    private static async Task Serve(WebSocket socket)
    {
        Clients[socket] = true;
        byte[] buffer = new byte[8192];
        MemoryStream message = new MemoryStream();
        try
        {
            while (true)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                Console.WriteLine(Encoding.UTF8.GetString(message.ToArray()));
                message.SetLength(0);
            }
        }
        finally
        {
            Clients.TryRemove(socket, out _);
        }
    }
}
