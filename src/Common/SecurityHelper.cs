/*
 * Wraps AES and GZip as whole-buffer transforms on byte arrays: generating a random key and IV,
 * encrypting and decrypting with the default AES mode and padding, and compressing and
 * decompressing in memory. AesDecrypt needs the same key and IV that AesEncrypt used, and
 * Decompress reverses Compress.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Zenlanix.Security
{
    /// <summary>
    /// 加密与压缩: AES (CBC, PKCS7) 和 GZip
    /// </summary>
    public static class SecurityHelper
    {
        /// <summary>
        /// 生成随机的AES密钥(256位)和IV
        /// </summary>
        public static void GenKeyAndIV(out byte[] key, out byte[] iv)
        {
            using (Aes aes = Aes.Create())
            {
                // KeySize is set before GenerateKey so the key comes out as 32 bytes; the IV is
                // one 16-byte block.
                aes.KeySize = 256;
                aes.GenerateKey();
                aes.GenerateIV();
                key = aes.Key;
                iv = aes.IV;
            }
        }

        public static byte[] AesEncrypt(byte[] data, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform transform = aes.CreateEncryptor(key, iv))
            {
                // The whole buffer is handled in one call that adds padding, so the output is a
                // whole number of 16-byte blocks: 20 bytes in give 32 out, and 16 bytes in also
                // give 32.
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }

        public static byte[] AesDecrypt(byte[] data, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform transform = aes.CreateDecryptor(key, iv))
            {
                // Throws CryptographicException when the padding does not check out, as happens
                // with most wrong keys, or when the length is not a multiple of 16.
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }

        public static byte[] Compress(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The GZipStream must be disposed before ms.ToArray so that its last block and
                // footer are flushed into ms.
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress))
                {
                    zip.Write(data, 0, data.Length);
                }

                return ms.ToArray();
            }
        }

        public static byte[] Decompress(byte[] data)
        {
            // Decompression reads until the GZip stream ends, so the data must hold one complete
            // GZip stream.
            using (MemoryStream ms = new MemoryStream(data, false))
            using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
            {
                return FIUtility.ReadBytesFromStream(zip);
            }
        }
    }
}
