/*
 * Static helpers that join two URL parts with exactly one slash and read a stream to its end into
 * a byte array.
 */
using System;
using System.IO;

namespace Zenlanix
{
    /// <summary>
    /// 通用辅助函数
    /// </summary>
    public static class FIUtility
    {
        /// <summary>
        /// 合并URL, 两部分之间只保留一个"/"
        /// </summary>
        public static string CombinURL(string baseurl, string relativeurl)
        {
            return baseurl.TrimEnd('/') + "/" + relativeurl.TrimStart('/');
        }

        /// <summary>
        /// 读取流中的全部数据
        /// </summary>
        public static byte[] ReadBytesFromStream(Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Copies from the stream's current position, not from its start.
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
