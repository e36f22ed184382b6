/*
 * Checks MsgProcess against fixed bytes. Packets that stCmdBase builds are split back into
 * messages by processcmd, and compressed bodies are standard zlib both ways. AES is CBC with
 * PKCS7, and text defaults to GB2312. The number, address, time, id and MD5 helpers give set
 * results. No test uses the network.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MobileBaseCommon.Socket;
using Xunit;

namespace MobileBaseCommon.Tests
{
    public class MsgProcessTests
    {
        [Fact]
        public void GetSendDataIsHeaderAndStructPaddedToEight()
        {
            stTestCmd cmd = new stTestCmd { id = 0x01020304, kind = 5, flag = 6 };
            // Packed int, short and byte make 7 bytes, and the 6-byte header plus 7 rounds up from
            // 13 to 16. So the packet is length 7, two zeros (flag 0), the little-endian fields,
            // then three padding zeros.
            Assert.Equal(7, cmd.getstructsize);
            Assert.Equal(new byte[] { 7, 0, 0, 0, 0, 0, 4, 3, 2, 1, 5, 0, 6, 0, 0, 0 }, cmd.GetSendData());
        }

        [Fact]
        public void ProcesscmdQueuesWholePacketsAndReturnsThePartialRest()
        {
            stTestCmd small = new stTestCmd { id = 1, kind = 2, flag = 3 };
            stBigCmd big = stBigCmd.Filled(7);
            // Only 10 of an uncompressed big packet's 128 bytes are here, so its header is whole
            // but its 120-byte body is not, and processcmd must hand it back as the rest.
            byte[] partial = new stBigCmd().GetSendData().Take(10).ToArray();
            byte[] buffer = small.GetSendData().Concat(big.GetRarSendData()).Concat(partial).ToArray();
            // The second packet starts at 16, and its byte 5 is the compression flag.
            Assert.Equal(1, buffer[16 + 5]);

            Queue<byte[]> queue = new Queue<byte[]>();
            byte[] rest = MsgProcess.processcmd(buffer, queue);

            // An uncompressed message is the 10 bytes after the header, padding included; a
            // compressed one is inflated to exactly its 120 data bytes.
            Assert.Equal(new byte[] { 1, 0, 0, 0, 2, 0, 3, 0, 0, 0 }, queue.Dequeue());
            Assert.Equal(big.data, queue.Dequeue());
            Assert.Empty(queue);
            Assert.Equal(partial, rest);
        }

        [Fact]
        public void ProcesscmdStopsAtABadLength()
        {
            byte[] buffer = new byte[16];
            // A negative length consumes nothing: the whole buffer comes back and nothing is
            // queued.
            BitConverter.GetBytes(-100).CopyTo(buffer, 0);
            Queue<byte[]> queue = new Queue<byte[]>();
            Assert.Equal(buffer, MsgProcess.processcmd(buffer, queue));
            Assert.Empty(queue);
        }

        [Fact]
        public void CompressionIsZlibBothWays()
        {
            // zlib.compress(b'hello from another zlib, hello from another zlib') in python3
            byte[] fromZlib = { 0x78, 0x9C, 0xCB, 0x48, 0xCD, 0xC9, 0xC9, 0x57, 0x48, 0x2B, 0xCA, 0xCF, 0x55, 0x48, 0xCC, 0xCB, 0x2F, 0xC9, 0x48, 0x2D, 0x52, 0xA8, 0xCA, 0xC9, 0x4C, 0xD2, 0x51, 0xC8, 0xC0, 0x2E, 0x01, 0x00, 0xB5, 0x9B, 0x11, 0xE1 };
            byte[] text = MsgProcess.DecomBytes(fromZlib);
            Assert.Equal("hello from another zlib, hello from another zlib", Encoding.ASCII.GetString(text));

            // Our output must begin with the same two-byte zlib header and end with the same
            // four-byte Adler-32 trailer, since both checksum the same text.
            byte[] written = MsgProcess.EncomBytes(text);
            Assert.Equal(new byte[] { 0x78, 0x9C }, written.Take(2).ToArray());
            Assert.Equal(new byte[] { 0xB5, 0x9B, 0x11, 0xE1 }, written.Skip(written.Length - 4).ToArray());
            Assert.Equal(text, MsgProcess.DecomBytes(written));
        }

        [Fact]
        public void RarToByteOfCorruptDataGivesTwoBytes()
        {
            byte[] packet = { 8, 0, 0, 0, 0, 1, 20, 0, 0, 0, 0x78, 0x9C, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            // Bytes 6 to 9 hold the original length, and the zlib data after its header is
            // garbage. RarToByte returns two zero bytes rather than throwing. The 8 matches the
            // packet's length field.
            Assert.Equal(new byte[2], MsgProcess.RarToByte(packet, 8));
        }

        [Fact]
        public void AesIsCbcWithPkcs7()
        {
            // NIST SP 800-38A, F.2.1: the first block; PKCS7 adds a second one.
            byte[] key = MD5PWD.ConvertHexToBytes("2b7e151628aed2a6abf7158809cf4f3c");
            byte[] iv = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            byte[] plain = MD5PWD.ConvertHexToBytes("6bc1bee22e409f96e93d7e117393172a");
            byte[] encrypted = MsgProcess.EnAes(key, iv, plain);
            // A 16-byte input gives 32 bytes because PKCS7 adds a whole block when the input is
            // already aligned.
            Assert.Equal(32, encrypted.Length);
            Assert.Equal(MD5PWD.ConvertHexToBytes("7649abac8119b246cee98e9b12e9197d"), encrypted.Take(16).ToArray());
            Assert.Equal(plain, MsgProcess.DeAes(key, iv, encrypted));
        }

        [Fact]
        public void TextIsGB2312UnlessAnotherEncodingIsGiven()
        {
            byte[] gb = { 0xD6, 0xD0, 0xCE, 0xC4 };
            Assert.Equal(gb, MsgProcess.StringToBytes("中文"));
            // BytesToString stops at the first zero byte, so the trailing 0x41 is dropped; a given
            // encoding replaces GB2312 both ways.
            Assert.Equal("中文", MsgProcess.BytesToString(gb.Concat(new byte[] { 0, 0x41 }).ToArray()));
            Assert.Equal(new byte[] { 0xE4, 0xB8, 0xAD }, MsgProcess.StringToBytes("中", Encoding.UTF8));
            Assert.Equal("中", MsgProcess.BytesToString(new byte[] { 0xE4, 0xB8, 0xAD, 0, 0x41 }, Encoding.UTF8));
        }

        [Fact]
        public void SplitsAndMergesNumbers()
        {
            long value = 0x123456789ABCDEF0;
            Assert.Equal(0x9ABCDEF0u, MsgProcess.LowUint(value));
            Assert.Equal(0x12345678u, MsgProcess.HiUint(value));
            Assert.Equal(0xFFFFFFFFu, MsgProcess.HiUint(-1));
            Assert.Equal((ushort)0x1234, MsgProcess.HiUshot(0x12345678u));
            Assert.Equal(0x123456789ABCDEF0ul, MsgProcess.Merge(0x12345678u, 0x9ABCDEF0u));
            Assert.Equal(0x0000000100000002L, MsgProcess.Merge(1, 2));
            // A negative low half is kept as its raw 32 bits (-2 becomes 0xFFFFFFFE) without
            // spilling into the high half; the short overload does the same at 16 bits.
            Assert.Equal(0x00000001FFFFFFFEL, MsgProcess.Merge(1, -2));
            Assert.Equal(0x12345678u, MsgProcess.Merge((ushort)0x1234, (ushort)0x5678));
            Assert.Equal((ushort)0x1234, MsgProcess.Merge((byte)0x12, (byte)0x34));
            Assert.Equal(0x00010002, MsgProcess.Merge((short)1, (short)2));
            Assert.Equal(0x0001FFFE, MsgProcess.Merge((short)1, (short)-2));
        }

        [Fact]
        public void ConvertsAddressesTimeAndIds()
        {
            // Host order puts the first octet in the top byte, and net order is that value
            // byte-reversed.
            Assert.Equal(0xC0A80102u, MsgProcess.IpToHostOrder("192.168.1.2"));
            Assert.Equal(0x0201A8C0u, MsgProcess.IpToNetOrder("192.168.1.2"));
            Assert.InRange((long)MsgProcess.getTimeSecs(), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 2, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2);
            Assert.True(MsgProcess.isUnionId("0f8fad5b-d9cb-469f-a165-70867728950e"));
            Assert.False(MsgProcess.isUnionId("not-a-guid"));
        }

        [Fact]
        public void Md5IsLowerCaseHexOfGB2312Bytes()
        {
            // hashlib.md5('中文'.encode('gb2312')).hexdigest() in python3
            Assert.Equal("bcce109775e8e1972e9f5fcda3e12895", MD5PWD.getMd5Hash("中文"));
            // getMd5Hash hashes the GB2312 bytes of its string, so hashing those same bytes
            // directly gives the same lowercase hex.
            Assert.Equal("bcce109775e8e1972e9f5fcda3e12895", MD5PWD.getByteMd5Hash(MD5PWD.ConvertHexToBytes("d6d0cec4")));
        }
    }
}
