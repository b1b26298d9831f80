/*
 * Converts between bytes and Base64 text. Streams are pushed through a ToBase64Transform into
 * memory, while byte arrays and strings go through Convert.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Solterix.Pgp
{
    public class Base64
    {
        public static string FromStream(Stream stream)
        {
            using (var output = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(output,
                                                            new ToBase64Transform(),
                                                            CryptoStreamMode.Write))
                {
                    stream.CopyTo(cryptoStream);
                    // FlushFinalBlock encodes the last partial three-byte group with its padding;
                    // without it, trailing bytes would be missing from the text.
                    cryptoStream.FlushFinalBlock();

                    // Rewinds so the reader starts at the beginning of the encoded text rather
                    // than at its end.
                    output.Position = 0;
                    return new StreamReader(output).ReadToEnd();
                }
            }
        }

        public static string FromByteArray(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        public static byte[] ToByteArray(string data)
        {
            return Convert.FromBase64String(data);
        }
    }
}
