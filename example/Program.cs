// MobileBaseCommon's example: `dotnet run --project example -- HOST PORT` connects to a game server
// (or the stand-in in stubs/EchoServer), sends a small command and one of more than 64 bytes (which
// goes compressed), prints each message that comes back, then closes.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using MobileBaseCommon.Socket;

namespace Example
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class stLoginCmd : stCmdBase
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string name;
        public int version;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class stChatCmd : stCmdBase
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string text;
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            ManualResetEventSlim connected = new ManualResetEventSlim();
            ManualResetEventSlim done = new ManualResetEventSlim();
            int received = 0;
            MyTcpClient client = new MyTcpClient(args[0], int.Parse(args[1]));
            client.OnConnected = c => { Console.WriteLine("connected to " + c.Host + ":" + c.Port); connected.Set(); };
            client.OnDisConnected = c => { Console.WriteLine("disconnected"); done.Set(); };
            client.OnMsgParse = (c, msg) =>
            {
                Console.WriteLine("message of " + msg.Length + " bytes: " + MsgProcess.BytesToString(msg));
                if (Interlocked.Increment(ref received) == 2)
                    done.Set();
            };
            client.Connect();
            if (connected.Wait(5000))
            {
                client.Send(new stLoginCmd { name = "player", version = 1 });
                client.Send(new stChatCmd { text = "a chat line of more than 64 bytes, which MyTcpClient sends compressed" });
                done.Wait(5000);
            }
            client.CloseSocket();
        }
    }
}
