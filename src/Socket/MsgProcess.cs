/*
 * Static helpers for the socket layer: zlib compression and size-limited decompression, splitting
 * a byte array into framed packets, packing and unpacking integer halves, IPv4-to-integer
 * conversion, Unix-time seconds, text conversion defaulting to GB2312, and Rijndael encryption.
 * processcmd uses the same framing as LoopBuff: a 6-byte header holding a body length and a
 * compression flag at byte 5, padded to 8 bytes. Compressed bodies go through RarToByte, which
 * skips four bytes after the header, matching the 4-byte length prefix that ByteToRar writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Collections;
using MobileBaseCommon.zlib;
using MobileBaseCommon.util;

namespace MobileBaseCommon.Socket
{
    public class MsgProcess
    {
        #region 静态变量
        public static int nMaxBuffSize = 1024 * 64;//64k
        private const int MaxPacketSize = 20971520;
        /// <summary>
        /// Default encoding for BytesToString and StringToBytes when no encoding is passed.
        /// </summary>
        private static GB2312Encoding enc = new GB2312Encoding();
        #endregion

        #region 压缩静态方法
        /// <summary>
        /// 流读取
        /// </summary>
        /// <param name="InputStream"></param>
        /// <param name="OutputStream"></param>
        private static void CopyStream(Stream InputStream, Stream OutputStream)
        {
            byte[] Data = new byte[512];
            int Len = 0;
            // Read returning 0 ends the loop; a partial read writes only Len bytes.
            while ((Len = InputStream.Read(Data, 0, Data.Length)) > 0)
            {
                OutputStream.Write(Data, 0, Len);
            }
            OutputStream.Flush();
        }

        /// <summary>
        /// 解压缩
        /// </summary>
        /// <param name="SourceStream"></param>
        /// <returns></returns>
        private static MemoryStream DecompressStream(Stream SourceStream)
        {
            MemoryStream outstream = new MemoryStream();
            ZOutputStream zStream =
                new ZOutputStream(outstream);
            // The returned stream is left at its end; callers here use ToArray, which ignores the
            // position.
            CopyStream(SourceStream, zStream);
            zStream.finish();
            return outstream;
        }

        private static MemoryStream DecompressStream(Stream SourceStream, int maxLength)
        {
            MemoryStream outstream = new MemoryStream();
            ZOutputStream zStream =
                new ZOutputStream(outstream);
            byte[] Data = new byte[512];
            int Len = 0;
            while ((Len = SourceStream.Read(Data, 0, Data.Length)) > 0)
            {
                zStream.Write(Data, 0, Len);
                // Checked after every 512-byte chunk, so oversized output stops early; the check
                // after finish() catches bytes emitted at the end.
                if (outstream.Length > maxLength)
                    throw new InvalidDataException();
            }
            zStream.Flush();
            zStream.finish();
            if (outstream.Length > maxLength)
                throw new InvalidDataException();
            return outstream;
        }




        /// <summary>
        /// 解压缩
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static byte[] RarToByte(byte[] bytes, int rarsize)
        {
            try
            {

                // rarsize comes from the frame header, and bytes 6 to 9 are skipped; if rarsize
                // runs past the array, BlockCopy throws.
                byte[] unrarData = new byte[rarsize];
                Buffer.BlockCopy(bytes, 10, unrarData, 0, rarsize);
                using (MemoryStream InStream = new MemoryStream(unrarData))
                {
                    using (MemoryStream decompressStream = DecompressStream(InStream, MaxPacketSize))
                    {
                        return decompressStream.ToArray();
                    }
                }

            }
            catch
            {
                // Any failure, including output above MaxPacketSize, yields a two-byte zero array
                // instead of an exception.
                return new byte[2];
            }
        }


        /// <summary>
        /// 压缩
        /// </summary>
        /// <param name="SourceStream"></param>
        /// <returns></returns>
        private static MemoryStream compressStream(Stream SourceStream)
        {
            MemoryStream outstream = new MemoryStream();
            ZOutputStream zStream =
                new ZOutputStream(outstream,zlibConst.Z_DEFAULT_COMPRESSION);
            CopyStream(SourceStream, zStream);
            zStream.finish();
            return outstream;
        }
        /// <summary>
        /// 压缩
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static byte[] ByteToRar(byte[] bytes)
        {
            using (MemoryStream InStream = new MemoryStream(bytes))
            {
                using (MemoryStream compressStream = MsgProcess.compressStream(InStream))
                {
                    var rarData = new byte[compressStream.Length + 4];
                    // compressStream returns a stream positioned at its end, so it is rewound
                    // before Read.
                    compressStream.Position = 0;
                    compressStream.Read(rarData, 4, (int)compressStream.Length);
                    // Layout: four BitConverter bytes of the uncompressed length, then the
                    // compressed data.
                    Buffer.BlockCopy(BitConverter.GetBytes(bytes.Length), 0, rarData, 0, 4);
                    return rarData;
                }
            }
        }
        #endregion

        //返回包是完整的还是残余数据
        public static byte[] processcmd(byte[] buffer,Queue<byte[]> msgqueue)
        {

            // Null or shorter than one header: returned unchanged with nothing queued.
            if(buffer != null && buffer.Length >= 6 )
            { 
                //复制一份
                Queue<byte[]> quetemp = new Queue<byte[]>();
                int nLength = buffer.Length;
                byte[] remainbytes = new byte[nLength];
                Buffer.BlockCopy(buffer, 0, remainbytes, 0, nLength);


                // Each whole frame shrinks remainbytes by copying the rest into a new array; 40
                // bytes holding a 16-byte frame and a 24-byte frame end as an empty array.
                while (nLength >= 6)
                {
                    //包的完整度验证
                    int iResult = BitConverter.ToInt32(remainbytes, 0) + 6;
                    // An out-of-range length stops splitting instead of failing: earlier frames
                    // are still queued and the bad bytes come back as remainder.
                    if (iResult <= 0 || iResult > MaxPacketSize)
                        break;
                    if (remainbytes[5] != 0)
                        iResult += 4;
                    iResult = ((iResult + 7) / 8) * 8;
                    if (nLength >= iResult)
                    {
                        byte[] msg = new byte[iResult];
                        Buffer.BlockCopy(remainbytes, 0, msg, 0, iResult);
                        quetemp.Enqueue(msg);
                        nLength -= iResult;
                        byte[] buftemp = new byte[nLength];
                        Buffer.BlockCopy(remainbytes, iResult, buftemp, 0, nLength);
                        remainbytes = buftemp;
                    }
                    else
                    {
                        // A partial frame stays in remainbytes for the caller to join with later
                        // data.
                        nLength = 0;
                    }
                }

                while (quetemp.Count > 0)
                {
                    byte[] msg = quetemp.Dequeue();
                    if (msg[5] != 0)
                    {
                        byte[] rarmsg = MsgProcess.RarToByte(msg, BitConverter.ToInt32(msg, 0));
                        msgqueue.Enqueue(rarmsg);
                    }
                    else
                    {
                        byte[] originalmsg = new byte[msg.Length - 6];
                        Buffer.BlockCopy(msg, 6, originalmsg, 0, originalmsg.Length);
                        msgqueue.Enqueue(originalmsg);
                    }
                }

                return remainbytes;
            }

            return buffer;
        }

        #region  类型转换
        /// <summary>
        /// 取长整数的低32位
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public static uint LowUint(Int64 i)
        {
            // Example: 0x100000002 gives 2 here and 1 from HiUint.
            return Convert.ToUInt32(i & 0xFFFFFFFF);
        }

        /// <summary>
        /// 取长整数的高32位
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public static uint HiUint(Int64 i)
        {
            // The shift is arithmetic, so the mask drops sign bits: -1 gives 0xFFFFFFFF.
            return Convert.ToUInt32((i >> 32) & 0xFFFFFFFF);
        }

        public static ushort HiUshot(UInt32 i)
        {
            // Top 16 bits; the shifted value always fits a ushort.
            return Convert.ToUInt16(i >> 16);
        }

        public static bool isUnionId(string str)
        {
            try
            {
                // Null or malformed text makes the constructor throw, giving false.
                var g = new Guid(str);
                return true;
            }
            catch
            {
                return false;
            }

        }

        #endregion

        #region 合并操作

        /// <summary>
        /// 合并长整数
        /// </summary>
        /// <param name="high"></param>
        /// <param name="low"></param>
        /// <returns></returns>
        public static UInt64 Merge(UInt32 high, UInt32 low)
        {
            return (Convert.ToUInt64(high) << 32) + Convert.ToUInt64(low);
        }
        public static Int64 Merge(Int32 high, Int32 low)
        {
            // low passes through UInt32 so its sign does not spill into the high half: high 1, low
            // -1 gives 0x1FFFFFFFF.
            return (Convert.ToInt64(high) << 32) + (Int64)(UInt32)low;
        }

        /// <summary>
        /// 合并成整数
        /// </summary>
        /// <param name="high"></param>
        /// <param name="low"></param>
        /// <returns></returns>
        public static uint Merge(ushort high, ushort low)
        {
            return (Convert.ToUInt32(high) << 16) + Convert.ToUInt32(low);
        }


        /// <summary>
        /// 合并成短整数
        /// </summary>
        /// <param name="high"></param>
        /// <param name="low"></param>
        /// <returns></returns>
        public static ushort Merge(byte high, byte low)
        {
            // At most 0xFFFF, so Convert.ToUInt16 never overflows.
            return Convert.ToUInt16((Convert.ToUInt16(high) << 8) + Convert.ToUInt16(low));
        }

        public static int Merge(short high, short low)
        {
            // Same for shorts: high 1, low -1 gives 0x1FFFF.
            return (Convert.ToInt32(high) << 16) + Convert.ToInt32((UInt16)low);
        }
        #endregion


        /// <summary>
        /// 取服务器IP的主机字节顺序
        /// </summary>
        /// <param name="strIP"></param>
        /// <returns></returns>
        public static uint IpToHostOrder(string strIp)
        {
            System.Net.IPAddress ipAddress = System.Net.IPAddress.Parse(strIp);
            Byte[] ip = ipAddress.GetAddressBytes();
            return (((uint)ip[0]) << 24) + (((uint)ip[1]) << 16) + (((uint)ip[2]) << 8) + ((uint)ip[3]);
        }

        /// <summary>
        /// 取服务器IP的网络字节顺序（小字节序）
        /// </summary>
        /// <param name="strIP"></param>
        /// <returns></returns>
        public static uint IpToNetOrder(string strIp)
        {
            System.Net.IPAddress ipAddress = System.Net.IPAddress.Parse(strIp);
            Byte[] ip = ipAddress.GetAddressBytes();
            return ((uint)ip[0]) + (((uint)ip[1]) << 8) + (((uint)ip[2]) << 16) + (((uint)ip[3]) << 24);
        }

        //增加一个获取时间函数
        public static uint getTimeSecs()
        {
            DateTime timestamp = DateTime.Now;
            timestamp = timestamp.ToUniversalTime();
            // Whole seconds since the Unix epoch in UTC, truncated; Convert.ToUInt32 throws once
            // the count exceeds uint range.
            return Convert.ToUInt32((timestamp.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond);
        }

        public static string BytesToString(byte[] bytes, System.Text.Encoding encode = null)
        {
            if(encode == null)
                return enc.GetString(bytes).Split(new char[] { '\0' })[0];
            return encode.GetString(bytes).Split(new char[] { '\0' })[0];
        }

        public static byte[] StringToBytes(string str, System.Text.Encoding encode = null)
        {
            if (encode == null)
                return enc.GetBytes(str);
            return encode.GetBytes(str);
        }

        #region 加解密过程
        public static byte[] EnAes(byte[] pa_btAesKey, byte[] pa_btAesIV, byte[] inData)
        {         
            // Uses Rijndael's default mode, padding and 128-bit block, so the key and IV lengths
            // must suit them or CreateEncryptor throws.
            Rijndael rijndael = Rijndael.Create();
            using (MemoryStream encryptStream = new MemoryStream())
            using (CryptoStream stream = new CryptoStream(
            encryptStream, rijndael.CreateEncryptor(pa_btAesKey, pa_btAesIV),CryptoStreamMode.Write))
            {
                stream.Write(inData, 0, inData.Length);
                // FlushFinalBlock writes the padded last block; without it the output lacks its
                // tail.
                stream.FlushFinalBlock();

                return encryptStream.ToArray();
            }
        }

        public static byte[] EncomBytes(byte[] EncomData)
        {
            using (MemoryStream InStream = new MemoryStream(EncomData))
            {
                using (MemoryStream compressStream = MsgProcess.compressStream(InStream))
                {
                    // Raw compressed bytes without ByteToRar's length prefix; DecomBytes reverses
                    // this.
                    return compressStream.ToArray();
                }
            }
        }
        public static byte[] DeAes(byte[] pa_btAesKey, byte[] pa_btAesIV, byte[] EnDesData)
        {
            using (MemoryStream decryptStream = new MemoryStream())
            {
                Rijndael rijndael = Rijndael.Create();

                using (CryptoStream stream = new CryptoStream(
                    decryptStream, rijndael.CreateDecryptor(pa_btAesKey, pa_btAesIV), CryptoStreamMode.Write))
                {
                    stream.Write(EnDesData, 0, EnDesData.Length);
                    // Here FlushFinalBlock removes the padding; a wrong key or damaged data
                    // typically throws CryptographicException.
                    stream.FlushFinalBlock();

                    return decryptStream.ToArray();
                }
            }
        }
        public static byte[] DecomBytes(byte[] EncomData)
        {
            using (MemoryStream EncomStream = new MemoryStream(EncomData))
            {
                // No output size limit on this path, unlike RarToByte.
                using (MemoryStream decompressStream = DecompressStream(EncomStream))
                {
                    return decompressStream.ToArray();
                }
            }
        }
        #endregion

    }

}
