using System;
using System.Linq;

using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MobileBaseCommon.Socket
{
    /// <summary>
    /// MD5 helpers returning 32 lowercase hex characters.
    /// </summary>
    public class MD5PWD
    {
        public MD5PWD()
        { }
        public static string getMd5Hash(string input)
        {

            // Hashes the text's bytes in MsgProcess's default GB2312 encoding, so non-ASCII text
            // gives a different digest than its UTF-8 bytes would.
            MD5 md5Hash = MD5.Create();
            // Convert the input string to a byte array and compute the hash. 
            byte[] data = md5Hash.ComputeHash(MsgProcess.StringToBytes(input));

            // Create a new Stringbuilder to collect the bytes 
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data  
            // and format each one as a hexadecimal string. 
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            return sBuilder.ToString();
        }

        public static byte[] ConvertHexToBytes(string value)
        {
            // A trailing odd character is ignored: "abc" gives the single byte 0xAB. A non-hex
            // pair throws FormatException.
            int l = value.Length / 2;
            byte[] ret = new byte[l];
            for (int n = 0; n < l; n++)
                ret[n] = Convert.ToByte(Convert.ToInt32(value.Substring(n * 2, 2), 16));
            return ret;
        }
        /// <summary>
        /// Same output format as getMd5Hash, but over raw bytes.
        /// </summary>
        public static string getByteMd5Hash(byte[] input)
        {
            MD5 md5Hash = MD5.Create();
            // Convert the input string to a byte array and compute the hash. 
            byte[] data = md5Hash.ComputeHash(input);

            // Create a new Stringbuilder to collect the bytes 
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data  
            // and format each one as a hexadecimal string. 
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            return sBuilder.ToString();
        }
    }
}
