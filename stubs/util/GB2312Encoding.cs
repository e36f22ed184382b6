// Replacement for the GB2312 encoding class that MsgProcess uses: code page 936 from the
// System.Text.Encoding.CodePages package, with only the members MsgProcess calls.
using System.Text;

namespace MobileBaseCommon.util
{
    public class GB2312Encoding
    {
        private static readonly Encoding gb2312 = CodePagesEncodingProvider.Instance.GetEncoding(936);

        public string GetString(byte[] bytes)
        {
            return gb2312.GetString(bytes);
        }

        public byte[] GetBytes(string str)
        {
            return gb2312.GetBytes(str);
        }
    }
}
