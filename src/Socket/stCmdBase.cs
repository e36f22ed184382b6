using System;
using System.Runtime.InteropServices;

namespace MobileBaseCommon.Socket
{
    /// <summary>
    /// 命令基类: a command's bytes are the fields of its struct, in order with no padding
    /// (derived commands are declared [StructLayout(LayoutKind.Sequential, Pack = 1)]).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class stCmdBase
    {
        //结构体大小
        public int getstructsize
        {
            get { return Marshal.SizeOf(this); }
        }

        //不压缩的发送数据: 包头(长度,0,0) + 结构体, 补齐到8的倍数
        public byte[] GetSendData()
        {
            return Packet(GetStructBytes(), 0);
        }

        //压缩的发送数据: 包头(压缩后长度,0,1) + 原长度 + zlib数据, 补齐到8的倍数
        public byte[] GetRarSendData()
        {
            return Packet(MsgProcess.ByteToRar(GetStructBytes()), 1);
        }

        private byte[] GetStructBytes()
        {
            int size = getstructsize;
            byte[] data = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(this, ptr, false);
                Marshal.Copy(ptr, data, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return data;
        }

        private static byte[] Packet(byte[] body, byte rarFlag)
        {
            int bodyLength = rarFlag != 0 ? body.Length - 4 : body.Length;
            byte[] packet = new byte[((body.Length + 6 + 7) / 8) * 8];
            Buffer.BlockCopy(BitConverter.GetBytes(bodyLength), 0, packet, 0, 4);
            packet[5] = rarFlag;
            Buffer.BlockCopy(body, 0, packet, 6, body.Length);
            return packet;
        }
    }
}
