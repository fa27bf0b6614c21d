using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace FT.TradingBL
{
    public static class CommonMethods
    {
        public static string DecryptTDES(string strText, string strKey)
        {
            return FT.GenericBL.GenericMethods.DecryptTDES(strText, strKey);
        }
    }

    public static class jZlib
    {
        // Base64 of a zlib stream (RFC 1950): the 2-byte header is skipped, the deflate data inflated, the Adler-32 left unread.
        public static string UnCompressDataJZLib(string strCompressed)
        {
            byte[] bytes = Convert.FromBase64String(strCompressed);
            using (DeflateStream inflater = new DeflateStream(new MemoryStream(bytes, 2, bytes.Length - 2), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(inflater, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
