/*
 * Collects bytes from a stream in one growable array and hands them back either as framed packets
 * or as raw chunks. Put appends at m_recvOffSet and readers consume from m_procOffSet. ReSetPos
 * then slides the pending span to index 0, so free space stays at the tail. GetProcPacket cuts the
 * span into packets, inflating compressed ones through MsgProcess, while GetBuf takes bytes
 * unframed. After Dispose every method returns early.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MobileBaseCommon.Socket
{
    internal sealed class LoopBuff : IDisposable
    {
        private const int MaxPacketSize = 20971520;

        private byte[] m_buff;
        /// <summary>
        /// End of written data; bytes from m_procOffSet up to here are pending, and between calls 0
        /// &lt;= m_procOffSet &lt;= m_recvOffSet &lt;= m_buff.Length.
        /// </summary>
        private int m_recvOffSet = 0;
        private int m_procOffSet = 0;
        private bool m_boDisposed = false;

        /// <summary>
        /// Initial capacity: m_buff can grow past it in Put, but GetBuf never returns more than
        /// this per call.
        /// </summary>
        private int m_bufferSize;

        public void Dispose()
        {
            m_buff = null;
            m_boDisposed = true;
        }

        internal LoopBuff(int buffSize)
        {
            m_bufferSize = buffSize;
            m_buff = new byte[buffSize];
            m_recvOffSet = 0;
            m_procOffSet = 0;
        }

        internal void Clear()
        {
            if (m_boDisposed)
                return;
            m_recvOffSet = 0;
            m_procOffSet = 0;
        }

        //重设数据 将数据挪到起始位置
        internal void ReSetPos()
        {
            if (m_boDisposed)
                return;
            // Example: proc 100, recv 130 moves 30 bytes to the front and leaves recv 30, proc 0.
            if (m_procOffSet > 0)
            {
                if (m_recvOffSet >= m_procOffSet)
                {
                    byte[] temp = new byte[m_recvOffSet - m_procOffSet];
                    Buffer.BlockCopy(m_buff, m_procOffSet, temp, 0, temp.Length);
                    Buffer.BlockCopy(temp, 0, m_buff, 0, temp.Length);
                    m_recvOffSet -= m_procOffSet;
                    m_procOffSet = 0;
                }
            }
        }

        //将数据放入队列
        internal void Put(byte[] data, int offset, int datalen)
        {
            if (m_boDisposed)
                return;

            // Compacting first lets the space check count consumed bytes as free.
            ReSetPos();

            // A negative value grows the array by exactly the shortfall: length 8192, recv 8000
            // and datalen 500 give -308 and a new length of 8500.
            int spaceLeft = m_buff.Length - m_recvOffSet - datalen;

            if (spaceLeft >= 0)
            {
                Buffer.BlockCopy(data, offset, m_buff, m_recvOffSet, datalen);
                m_recvOffSet += datalen;
            }
            else
            {
                byte[] newDatabuff = new byte[m_buff.Length + Math.Abs(spaceLeft)];
                Buffer.BlockCopy(m_buff, 0, newDatabuff, 0, m_recvOffSet);
                Buffer.BlockCopy(data, offset, newDatabuff, m_recvOffSet, datalen);
                m_recvOffSet += datalen;
                m_buff = newDatabuff;
            }
        }

        //获取可以处理的包
        internal bool GetProcPacket(Queue<byte[]> packetQueue)
        {
            if (m_boDisposed)
                return false;

            // On -1 (bad header length) no offset moves and no packet is queued.
            int count = GetPackets(packetQueue, m_buff, m_procOffSet, m_recvOffSet - m_procOffSet);
            if (count == -1)
                return false;

            m_procOffSet += count;
            ReSetPos();
            return true;
        }

        /// <summary>
        /// Returns the bytes taken by whole frames. A frame is a 6-byte header, whose first four
        /// bytes give the body length and whose byte 5 marks compression (4 extra bytes), padded to
        /// a multiple of 8. Length 10 gives 16 bytes uncompressed; compressed, 10+6+4=20 rounds to
        /// 24.
        /// </summary>
        private int GetPackets(Queue<byte[]> packetsQue, byte[] buffer, int offset, int count)
        {
            int retcount = 0;
            if (buffer.Length - offset >= count && count >= 6)
            {
                Queue<byte[]> quetemp = new Queue<byte[]>();
                while (count >= 6)
                {
                    int msglen = BitConverter.ToInt32(buffer, offset) + 6;

                    // A length near int.MaxValue wraps negative after adding 6 and fails the first
                    // test.
                    if (msglen <= 0 || msglen > MaxPacketSize)
                    {
                        return -1;
                    }

                    if (buffer[offset + 5] != 0)
                    {
                        msglen += 4;
                    }
                    msglen = ((msglen + 7) / 8) * 8;
                    if (count >= msglen)
                    {
                        byte[] msg = new byte[msglen];
                        Buffer.BlockCopy(buffer, offset, msg, 0, msglen);
                        quetemp.Enqueue(msg);
                        offset += msglen;
                        count -= msglen;
                        retcount += msglen;
                        continue;
                    }
                    else
                    {
                        count = 0;
                    }
                }

                // Frames are decoded only after splitting ends, so a -1 return drops frames
                // already found in this call.
                while (quetemp.Count > 0)
                {
                    byte[] msg = quetemp.Dequeue();
                    if (msg[5] != 0)
                    {
                        byte[] realmsg = MsgProcess.RarToByte(msg, BitConverter.ToInt32(msg, 0));
                        packetsQue.Enqueue(realmsg);
                    }
                    else
                    {
                        // The copied body includes any padding up to the 8-byte boundary.
                        byte[] realmsg = new byte[msg.Length - 6];
                        Buffer.BlockCopy(msg, 6, realmsg, 0, realmsg.Length);
                        packetsQue.Enqueue(realmsg);
                    }
                }
            }

            return retcount;
        }

        //获取目前接受的数据
        internal byte[] GetBuf()
        {
            if (m_boDisposed)
                return null;
            // With 10000 pending and size 8192 this yields 8192 now and 1808 next call; the bytes
            // count as consumed.
            int resolveLen = Math.Min(m_recvOffSet - m_procOffSet, m_bufferSize);
            byte[] retBuf = new byte[resolveLen];
            Buffer.BlockCopy(m_buff, m_procOffSet, retBuf, 0, resolveLen);
            m_procOffSet += resolveLen;
            ReSetPos();
            return retBuf;
        }

        //获取目前接受的数据
        internal string GetString()
        {
            if (m_boDisposed)
                return "";
            // The offsets stay untouched, so the text remains pending.
            byte[] retBuf = new byte[m_recvOffSet - m_procOffSet];
            Buffer.BlockCopy(m_buff, m_procOffSet, retBuf, 0, retBuf.Length);
            return MsgProcess.BytesToString(retBuf);
        }
    }
}
