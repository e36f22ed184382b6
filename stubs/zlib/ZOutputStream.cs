// Replacement for the ZOutputStream of the zlib port that MsgProcess uses (no registry serves that port).
// It reads and writes real zlib streams (RFC 1950) and hands the deflate work to
// System.IO.Compression.DeflateStream. What is written is kept until finish(), which writes the
// result into the given stream and leaves that stream open.
using System.IO;
using System.IO.Compression;

namespace MobileBaseCommon.zlib
{
    public class ZOutputStream : Stream
    {
        private readonly Stream m_out;
        private readonly bool m_compress;
        private readonly MemoryStream m_in = new MemoryStream();

        // Inflates: zlib data written into it comes out of output as the original bytes.
        public ZOutputStream(Stream output)
        {
            m_out = output;
        }

        // Deflates: bytes written into it come out of output as a zlib stream. Every level is
        // written as DeflateStream's optimal one, which is what Z_DEFAULT_COMPRESSION asks for.
        public ZOutputStream(Stream output, int level)
        {
            m_out = output;
            m_compress = true;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            m_in.Write(buffer, offset, count);
        }

        public override void Flush()
        {
        }

        public void finish()
        {
            byte[] data = m_in.ToArray();
            if (m_compress)
            {
                m_out.WriteByte(0x78);
                m_out.WriteByte(0x9C);
                using (DeflateStream deflate = new DeflateStream(m_out, CompressionLevel.Optimal, true))
                {
                    deflate.Write(data, 0, data.Length);
                }
                WriteAdler(m_out, Adler32(data));
                return;
            }

            if (data.Length < 6 || (data[0] & 0x0F) != 8 || (data[1] & 0x20) != 0 || ((data[0] << 8) | data[1]) % 31 != 0)
                throw new InvalidDataException("not a zlib stream");
            MemoryStream inflated = new MemoryStream();
            using (DeflateStream inflate = new DeflateStream(new MemoryStream(data, 2, data.Length - 6), CompressionMode.Decompress))
            {
                inflate.CopyTo(inflated);
            }
            byte[] result = inflated.ToArray();
            int n = data.Length;
            uint stored = ((uint)data[n - 4] << 24) | ((uint)data[n - 3] << 16) | ((uint)data[n - 2] << 8) | data[n - 1];
            if (stored != Adler32(result))
                throw new InvalidDataException("zlib checksum mismatch");
            m_out.Write(result, 0, result.Length);
        }

        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte x in data)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }

        private static void WriteAdler(Stream output, uint adler)
        {
            output.WriteByte((byte)(adler >> 24));
            output.WriteByte((byte)(adler >> 16));
            output.WriteByte((byte)(adler >> 8));
            output.WriteByte((byte)adler);
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new System.NotSupportedException(); } }
        public override long Position { get { throw new System.NotSupportedException(); } set { throw new System.NotSupportedException(); } }
        public override int Read(byte[] buffer, int offset, int count) { throw new System.NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new System.NotSupportedException(); }
        public override void SetLength(long value) { throw new System.NotSupportedException(); }
    }
}
