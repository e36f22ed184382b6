/*
 * Drives MyTcpClient over loopback sockets. Each test wraps the client in a Session that turns its
 * callbacks into events and a message queue. The client then connects to an echo server or a bare
 * listener. The tests check what arrives, in how many messages, and which of OnConnected and
 * OnDisConnected fire. Commands of 7, 120 and 8 MiB bytes give packets of known size.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using MobileBaseCommon.Socket;
using Xunit;

namespace MobileBaseCommon.Tests
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class stTestCmd : stCmdBase
    {
        public int id;
        public short kind;
        public byte flag;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class stBigCmd : stCmdBase
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 120)]
        public byte[] data = new byte[120];

        /// <summary>
        /// Byte i is seed + i, wrapping at 256, so an echoed message can be compared byte for byte.
        /// </summary>
        public static stBigCmd Filled(int seed)
        {
            stBigCmd cmd = new stBigCmd();
            for (int i = 0; i < cmd.data.Length; i++)
                cmd.data[i] = (byte)(seed + i);
            return cmd;
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class stHugeCmd : stCmdBase
    {
        /// <summary>
        /// 8 &lt;&lt; 20 is 8 MiB, far more than the socket buffers hold, so a send of it stays
        /// pending.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8 << 20)]
        public byte[] data = new byte[8 << 20];
    }

    public class MyTcpClientTests
    {
        private sealed class Session
        {
            public readonly MyTcpClient Client;
            public readonly BlockingCollection<byte[]> Messages = new BlockingCollection<byte[]>();
            public readonly ManualResetEventSlim Connected = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Disconnected = new ManualResetEventSlim();

            public Session(string host, int port)
            {
                Client = new MyTcpClient(host, port);
                Client.OnConnected = c => Connected.Set();
                Client.OnDisConnected = c => Disconnected.Set();
                Client.OnMsgParse = (c, msg) => Messages.Add(msg);
            }

            /// <summary>
            /// Waits up to 5 seconds for the next message and fails the test if none comes.
            /// </summary>
            public byte[] Next()
            {
                Assert.True(Messages.TryTake(out byte[] msg, 5000), "no message came");
                return msg;
            }
        }

        private static int PortOf(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void SendsCommandsAndGetsThemBackFromTheServer()
        {
            TcpListener server = EchoServer.Program.Listen(0);
            Session session = new Session("127.0.0.1", PortOf(server));
            session.Client.Connect();
            Assert.True(session.Connected.Wait(5000));

            session.Client.Send(new stTestCmd { id = 0x01020304, kind = 5, flag = 6 });
            // The 7-byte command comes back as 10 bytes, because the padding to a multiple of 8
            // stays in the message.
            Assert.Equal(new byte[] { 4, 3, 2, 1, 5, 0, 6, 0, 0, 0 }, session.Next());
            stBigCmd big = stBigCmd.Filled(1);
            session.Client.Send(big);
            Assert.Equal(big.data, session.Next());
            session.Client.Send(big, false);
            // Sent uncompressed, 120 bytes plus the 6-byte header round up from 126 to 128,
            // leaving two padding zeros. The default send above came back as exactly 120 bytes.
            Assert.Equal(big.data.Concat(new byte[2]).ToArray(), session.Next());

            session.Client.CloseSocket();
            Assert.False(session.Client.Connected);
            // A local close must not raise OnDisConnected within the 300 ms wait.
            Assert.False(session.Disconnected.Wait(300));
            server.Stop();
        }

        [Fact]
        public void RaisesEachPacketOnceWhetherJoinedOrSplitThenTheServerClosing()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Session session = new Session("127.0.0.1", PortOf(server));
            session.Client.Connect();
            using (System.Net.Sockets.Socket peer = server.AcceptSocket())
            {
                byte[] first = new stTestCmd { id = 1 }.GetSendData();
                byte[] second = new stTestCmd { id = 2 }.GetSendData();
                byte[] third = stBigCmd.Filled(3).GetRarSendData();
                // The first read gets two whole packets and 5 bytes of the third, less than its
                // 6-byte header; the sleep makes the rest likely to come as a separate read.
                peer.Send(first.Concat(second).Concat(third.Take(5)).ToArray());
                Thread.Sleep(200);
                peer.Send(third.Skip(5).ToArray());

                Assert.Equal(1, session.Next()[0]);
                Assert.Equal(2, session.Next()[0]);
                Assert.Equal(stBigCmd.Filled(3).data, session.Next());
                // Exactly three messages: a joined or split packet must not be raised twice.
                Assert.False(session.Messages.TryTake(out _, 200));
            }
            // Disposing the peer closes the server side, which must raise OnDisConnected.
            Assert.True(session.Disconnected.Wait(5000));
            server.Stop();
        }

        [Fact]
        public void ReConnectsToAnotherServerByHostName()
        {
            // The first server reads nothing, so the huge command is still being sent when the socket closes.
            TcpListener first = new TcpListener(IPAddress.Loopback, 0);
            first.Server.ReceiveBufferSize = 4096;
            first.Start();
            TcpListener second = EchoServer.Program.Listen(0);
            Session session = new Session("127.0.0.1", PortOf(first));
            session.Client.Connect();
            Assert.True(session.Connected.Wait(5000));
            session.Client.Send(new stHugeCmd(), false);
            Thread.Sleep(300);
            session.Client.CloseSocket();

            // The reset makes the wait below pass only on the new connection. ReConnect resolves a
            // host name and takes the new port, which Port then reports.
            session.Connected.Reset();
            session.Client.ReConnect("localhost", PortOf(second));
            Assert.True(session.Connected.Wait(5000));
            Assert.Equal(PortOf(second), session.Client.Port);
            session.Client.Send(new stTestCmd { id = 9 });
            // The id's low byte comes first, so 9 identifies the echoed command.
            Assert.Equal(9, session.Next()[0]);
            session.Client.CloseSocket();
            first.Stop();
            second.Stop();
        }

        [Fact]
        public void ReConnectsAfterAHostThatDidNotResolve()
        {
            TcpListener server = EchoServer.Program.Listen(0);
            // Names under .invalid never resolve, so Connect fails, and ReConnect must still open
            // a connection after that.
            Session session = new Session("no-such-host.invalid", PortOf(server));
            session.Client.Connect();
            session.Client.ReConnect("127.0.0.1", PortOf(server));
            Assert.True(session.Connected.Wait(5000));
            session.Client.CloseSocket();
            server.Stop();
        }

        [Fact]
        public void ConnectWhereNothingListensRaisesDisconnected()
        {
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = PortOf(closed);
            // Stopping the listener leaves a port where nothing listens, so the connect is refused
            // and only OnDisConnected fires.
            closed.Stop();
            Session session = new Session("127.0.0.1", port);
            session.Client.Connect();
            Assert.True(session.Disconnected.Wait(5000));
            Assert.False(session.Connected.IsSet);
        }
    }
}
