/*
 * Runs one TCP connection at a time: SocketAsyncEventArgs connects, then chained Begin/EndReceive
 * calls read and chained Begin/EndSend calls write. Received bytes go into a LoopBuff that cuts
 * them into framed packets. Each packet goes to OnMsgParse on the receive callback thread before
 * the next read is posted. Outgoing data is appended to a second LoopBuff under a lock, and
 * m_sendState allows a single send chain, each completion pulling the next chunk. Closing compares
 * the callback's socket with m_socket, so a late callback from an old connection leaves a newer
 * one open.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MobileBaseCommon.Socket
{
    public class MyTcpClient
    {

        #region 定义委托
        //定义委托
        public delegate void DelegateSessionEvent(MyTcpClient client);
        public delegate void DelegateSSLSessionMsgEvent(MyTcpClient client,byte[] msg);
        #endregion

        #region 定义事件
        //连接服务器事件
        public DelegateSessionEvent OnConnected;

        //和服务器断开
        public DelegateSessionEvent OnDisConnected;

        //有数据到来
        public DelegateSSLSessionMsgEvent OnMsgParse;

        #endregion

        private string m_host;
        private int m_port;
        private IPEndPoint m_ipEndPoint;

        /// <summary>
        /// Reused for every connect attempt; its Completed handler is ProcessConnect.
        /// </summary>
        private SocketAsyncEventArgs m_connectEventArgs;
        private System.Net.Sockets.Socket m_socket;

        //接受环式缓冲区
        private byte[] m_receiveBuffer;
        /// <summary>
        /// Filled by m_receiveLoopBuffer and drained on the receive thread.
        /// </summary>
        private Queue<byte[]> m_packetQueue = new Queue<byte[]>();
        private LoopBuff m_receiveLoopBuffer;
        private LoopBuff m_sendLoopBuffer;
        /// <summary>
        /// 1 while a send chain is running, 0 otherwise; always switched through Interlocked.
        /// </summary>
        private int m_sendState = 0;
        /// <summary>
        /// True from the start of a connect until ProcessConnect runs, blocking a second Connect or
        /// ReConnect.
        /// </summary>
        private bool m_boConnectEvent = false;

        public string Host
        {
            get { return m_host; }
        }

        public int Port
        {
            get { return m_port; }
        }

        public bool Connected
        {
            get
            {
                if (m_socket == null)
                    return false;
                return m_socket.Connected;
            }
        }

        public MyTcpClient(string host, int port, int buffersize = 1024*8)
        {
            // A failed lookup leaves m_ipEndPoint, Host and Port unset, so Connect does nothing
            // until ReConnect supplies a resolvable host.
            IPAddress ipaddress = ParseAddress(host);
            //解析不了的地址也要建好缓冲区, 以便之后ReConnect
            m_receiveBuffer = new byte[buffersize];
            m_receiveLoopBuffer = new LoopBuff(buffersize);
            m_sendLoopBuffer = new LoopBuff(buffersize);
            m_connectEventArgs = new SocketAsyncEventArgs();
            m_connectEventArgs.UserToken = null;
            m_connectEventArgs.Completed +=
             new EventHandler<SocketAsyncEventArgs>(ProcessConnect);
            if(ipaddress != null)
            {
                 m_host = host;
                 m_port = port;
                 m_ipEndPoint = new IPEndPoint(ipaddress, port);
                 m_connectEventArgs.RemoteEndPoint = m_ipEndPoint;

            }
        }

        private IPAddress ParseAddress(string host)
        {
            IPAddress ipaddress = null;
            if(!IPAddress.TryParse(host,out ipaddress))
            {
                try
                {
                    // For a name that is not an address literal the first DNS result is used,
                    // which may be IPv6; the socket takes that address family. Any lookup error
                    // gives null.
                    ipaddress = System.Net.Dns.GetHostAddresses(host)[0];
                }
                catch
                {
                    ipaddress = null;
                }
            }
            return ipaddress;
             
        }
 
        public void Connect()
        {
            if (Connected == false && m_boConnectEvent == false && m_ipEndPoint != null)
            {
                m_boConnectEvent = true;
                // Drops bytes left from an earlier connection and resets the send flag so the
                // first Send can start a chain.
                m_receiveLoopBuffer.Clear();
                m_sendLoopBuffer.Clear();
                Interlocked.Exchange(ref m_sendState, 0);
                m_socket = new System.Net.Sockets.Socket(m_ipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                m_connectEventArgs.AcceptSocket = m_socket;
                // A false return means the connect finished synchronously and Completed will not
                // fire, so the handler is called directly.
                if (!m_socket.ConnectAsync(m_connectEventArgs))
                    ProcessConnect(this, m_connectEventArgs);
            }
        }

        public void ReConnect(string host, int port)
        {
            // Ignored while connected or connecting; an unresolvable host changes nothing.
            if (Connected == false && m_boConnectEvent == false && !String.IsNullOrEmpty(host) && port > 0)
            {
                IPAddress ipaddress = ParseAddress(host);
                if(ipaddress != null)
                {

                    m_receiveLoopBuffer.Clear();
                    m_sendLoopBuffer.Clear();
                    m_host = host;
                    m_port = port;
                    m_ipEndPoint = new IPEndPoint(ipaddress, port);
                    m_connectEventArgs.RemoteEndPoint = m_ipEndPoint;
                    Connect();
                }
            }
        }


        ///连接完成消息
        private void ProcessConnect(object sender, SocketAsyncEventArgs connectEventArgs)
        {
            // Cleared in both outcomes so a later Connect is allowed.
            m_boConnectEvent = false;
            if (connectEventArgs.SocketError == SocketError.Success)
            {
                m_socket = connectEventArgs.AcceptSocket;
                if (OnConnected != null)
                    OnConnected(this);
                BeginReceiveAsync();
                return;
            }
            // A failed attempt closes the socket and, for any error other than TypeNotFound,
            // raises OnDisConnected.
            CloseSocket(connectEventArgs.SocketError);
        }
        /// ///接收数据
        private void BeginReceiveAsync()
        {
            try
            {
                // The socket rides along as AsyncState so the callback knows which connection it
                // belongs to.
                m_socket.BeginReceive(m_receiveBuffer, 0, m_receiveBuffer.Length, SocketFlags.None, EndReceiveAsync, m_socket);
            }
            catch
            {
                CloseSocket(SocketError.NoRecovery);
            }
        }

        private void EndReceiveAsync(IAsyncResult ar)
        {
            System.Net.Sockets.Socket socket=(System.Net.Sockets.Socket)ar.AsyncState;
            try
            {
                int receiveSize = socket.EndReceive(ar);
                // Zero bytes means the peer closed the connection.
                if (receiveSize <= 0)
                {
                    CloseSocket(socket, SocketError.NoRecovery);
                    return;
                }
                //消息处理接收
                m_receiveLoopBuffer.Put(m_receiveBuffer, 0, receiveSize);
                // A bad header length returns here without posting another read, so this socket
                // receives nothing more.
                if (m_receiveLoopBuffer.GetProcPacket(m_packetQueue) == false)
                    return;
                while (m_packetQueue.Count > 0)
                {
                    byte[] procdata = m_packetQueue.Dequeue();
                    // Handlers run on this callback thread; an exception from one is caught below
                    // and closes the connection.
                    if (OnMsgParse != null)
                        OnMsgParse(this, procdata);
                }
                BeginReceiveAsync();
            }

            catch
            {
                CloseSocket(socket, SocketError.NoRecovery);
                return;
            }

        }
        ///发送数据
        public void Send(stCmdBase basecmd, Boolean boRar = true)
        {
            byte[] data = null;
            // Payloads whose getstructsize exceeds 64 go compressed unless boRar is false.
            if (basecmd.getstructsize > 64 && boRar)
            {
                data = basecmd.GetRarSendData();
            }
            else
            {
                data = basecmd.GetSendData();
            }

            if (data != null)
                Send(data);
        }

        private void Send(byte[] data)
        {
            if (!Connected)
                return;
            //限定顺序发送
            lock (m_sendLoopBuffer)
            {
                // Appending under the lock keeps each message's bytes contiguous and in call
                // order.
                m_sendLoopBuffer.Put(data, 0, data.Length);
            }
            // Only the caller that flips 0 to 1 starts sending; otherwise the running chain picks
            // up the new bytes in SendComplete.
            if (Interlocked.CompareExchange(ref m_sendState, 1, 0) == 0)
            {
                byte[] buf=null;
                lock (m_sendLoopBuffer)
                {
                    buf = m_sendLoopBuffer.GetBuf();
                    // Clearing the flag under the same lock as the read means a concurrent Put
                    // either gets taken now or finds the flag at 0 and starts its own send.
                    if (buf == null || buf.Length == 0)
                        Interlocked.Exchange(ref m_sendState, 0);
                }

                if(buf != null)
                {
                    if (buf.Length == 0)
                        return;
                    try
                    {
                        m_socket.BeginSend(buf, 0, buf.Length, SocketFlags.None, SendComplete, m_socket);
                    }
                    catch
                    {
                        CloseSocket(SocketError.IOPending);
                    }
                }
            }
        }

        private void SendComplete(IAsyncResult ar)
        {
            System.Net.Sockets.Socket socket = (System.Net.Sockets.Socket)ar.AsyncState;
            try
            {
                socket.EndSend(ar);
                byte[] buf=null;
                //取数据和清发送标志在同一把锁内, 其他线程放入的数据不会漏发
                lock (m_sendLoopBuffer)
                {
                    // Each BeginSend carries at most the send buffer's initial size; the chain
                    // repeats until GetBuf returns nothing.
                    buf = m_sendLoopBuffer.GetBuf();
                    if (buf == null || buf.Length == 0)
                        Interlocked.Exchange(ref m_sendState, 0);
                }
                if (buf != null && buf.Length > 0)
                {
                    m_socket.BeginSend(buf, 0, buf.Length, SocketFlags.None, SendComplete, m_socket);
                }
            }
            catch
            {
                CloseSocket(socket, SocketError.OperationAborted);
            }
        }

        //只关闭回调所属的连接: 已关闭连接的回调不能关掉重连后的新连接
        private void CloseSocket(System.Net.Sockets.Socket socket, SocketError error)
        {
            lock (this)
            {
                if (socket == m_socket)
                    CloseSocket(error);
            }
        }

        /// <summary>
        /// The default TypeNotFound marks a caller-requested close and suppresses OnDisConnected;
        /// any other error raises it.
        /// </summary>
        public void CloseSocket(SocketError error= SocketError.TypeNotFound)
        {
            lock (this)
            {
                if (m_socket == null)
                    return;
                try
                {
                    // Shutdown can throw on a socket that is not connected; Close still runs in
                    // the catch.
                    m_socket.Shutdown(SocketShutdown.Both);
                    m_socket.Close();
                }
                catch
                {
                    m_socket.Close();
                }

                if (OnDisConnected != null && error != SocketError.TypeNotFound)
                    OnDisConnected(this);
                // With m_socket null, Connected is false, so Send drops data and Connect may open
                // a new socket.
                m_socket = null;
            }

        }
    }
}
