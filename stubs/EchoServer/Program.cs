// Stand-in game server, which is not rebuilt: `dotnet run --project stubs/EchoServer -- PORT` listens
// on 127.0.0.1 at PORT and sends back every byte it receives, on each connection, and closes a
// connection when its peer does. The tests start it in their own process through Listen.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace EchoServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Listen(int.Parse(args[0]));
            Console.WriteLine("echo server listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Port 0 takes a free port; the listener's LocalEndpoint tells which.
        public static TcpListener Listen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    System.Net.Sockets.Socket peer = await listener.AcceptSocketAsync();
                    _ = Task.Run(async () =>
                    {
                        using (NetworkStream stream = new NetworkStream(peer, true))
                            await stream.CopyToAsync(stream);
                    });
                }
            });
            return listener;
        }
    }
}
