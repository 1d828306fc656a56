/*
 * Defines the binary envelopes exchanged between client and server, each a TransObject that turns
 * its fields into one byte array and back. ClientRequestDataObject, ServerResponseDataObject and
 * ServerCallRequestObject use the TransObject block helpers. They write each field as a 4-byte
 * length followed by its bytes and read the fields back in the same order. ServerCallResultObject
 * uses BinaryWriter and BinaryReader instead, with a length of -1 standing for a null result. In
 * every class, ToArray and FromBuffer must handle fields in the same order.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace Zenlanix.Data.Connector.DataObjects
{
    /// <summary>
    /// 解释对象Key和IV使用的传输对象，这个类需要在初始化的时候就具有固定的序列化的结果，否则客户端的版本需要为每个服务器定制
    /// </summary>
    public class ClientRequestDataObject : TransObject
    {
        #region ITransferObject 成员
        /// <summary>
        /// Key, IV and Data must all be non-null before ToArray is called, because their lengths
        /// size the output buffer.
        /// </summary>
        public byte[] Key = null;
        public byte[] IV = null;
        public byte[] Data = null;
        public override byte[] ToArray()
        {
            // The extra 12 bytes hold the three 4-byte length prefixes. For a 32-byte key, a
            // 16-byte IV and a 100-byte body, the buffer is 32+16+100+12 = 160 bytes.
            byte[] body = new byte[Key.Length + IV.Length + this.Data.Length + 12];
            int offset = 0;

            TransObject.WriteData(Key, body, ref offset);
            TransObject.WriteData(IV, body, ref offset);
            TransObject.WriteData(this.Data, body, ref offset);

           return body;
	    }

        /// <summary>
        /// Blocks are read back in the order they were written, and ReadData throws if a length
        /// prefix points past the end of buffer.
        /// </summary>
        public override void FromBuffer(byte[] buffer)
        {
            int offset = 0;
            Key = TransObject.ReadData(buffer, ref offset);
            IV = TransObject.ReadData(buffer, ref offset);
            this.Data = TransObject.ReadData(buffer, ref offset);
        }
		#endregion
      
        /// <summary>
        /// The base call runs first. TransObject's public Dispose reaches this override only once
        /// per instance.
        /// </summary>
        protected override void Dispose(bool dispose)
        {
            base.Dispose(dispose);
            Key = null;
            IV = null;
            this.Data = null;
        }
    }

    /// <summary>
    /// 服务端返回给客户的原始数据结构
    /// </summary>
    public class ServerResponseDataObject : TransObject
    {
        #region ITransferObject 成员
        /// <summary>
        /// 服务器对数据的所做的签名
        /// </summary>
        public byte[] SignData = null;
        /// <summary>
        /// 加密的数据体
        /// </summary>
        public byte[] Data = null;
        public override byte[] ToArray()
        {
            int offset = 0;
            // The 8 covers the two 4-byte length prefixes, one for SignData and one for Data.
            byte[] response = new byte[8 + SignData.Length + this.Data.Length];

            WriteData(SignData, response, ref offset);
            WriteData(Data, response, ref offset);

            return response;
        }

        public override void FromBuffer(byte[] buffer)
        {
            int offset = 0;
            SignData = TransObject.ReadData(buffer, ref offset);
            this.Data = TransObject.ReadData(buffer, ref offset);
		}
		#endregion
       
        protected override void Dispose(bool dispose)
        {
            base.Dispose(dispose);

            SignData = null;
            this.Data = null;
        }
    }

    /// <summary>
    /// 用于请求服务器调用
    /// </summary>
    public class ServerCallRequestObject : TransObject
    {
        /// <summary>
        /// 请求ID信息，如果不等于String.Empty,或null这个字符串有关的数据将不通过Queue队列进行传递，而是以这个ID进行传递
        /// 这种需求主要是为了解决断点续传的问题。
        /// </summary>
        public String CallID = String.Empty;

        /// <summary>
        /// 用于存储请求的数据信息，该数据在请求被处理前是加密过的
        /// </summary>
        public byte[] Body = null;

        /// <summary>
        /// 等待超时的时间，服务器继续处理的时间
        /// </summary>
        public Int32 WaittingTime = 300;

        /// <summary>
        /// The wait time travels as its own length-prefixed 4-byte block, between CallID and Body.
        /// </summary>
        public override void FromBuffer(byte[] buffer)
        {
            int offset = 0;
            byte[] byCallID = TransObject.ReadData(buffer, ref offset);
            byte[] byWaittingTime = TransObject.ReadData(buffer, ref offset);
            Body = TransObject.ReadData(buffer, ref offset);
            
            // An empty CallID block decodes to String.Empty.
            CallID = Encoding.UTF8.GetString(byCallID);
            // ToInt32 needs at least 4 bytes in the block, which ToArray provides through
            // BitConverter.GetBytes.
            WaittingTime = BitConverter.ToInt32(byWaittingTime,0);
		}

        public override byte[] ToArray()
        {
            byte[] byCallID = Encoding.UTF8.GetBytes(CallID);
            byte[] byWaittingTime = BitConverter.GetBytes(WaittingTime);
            // Example: CallID "abc" (3 UTF-8 bytes), the 4-byte wait time and a 10-byte body give
            // 3+4+10+12 = 29 bytes, the 12 being three length prefixes.
            byte[] response = new byte[byCallID.Length + byWaittingTime.Length + Body.Length + 12];
            int offset = 0;

            WriteData(byCallID, response, ref offset);
            WriteData(byWaittingTime, response, ref offset);
            WriteData(Body, response, ref offset);

            return response;
        }

        protected override void Dispose(bool dispose)
        {
            base.Dispose(dispose);
            this.Body = null;
        }
    }

    /// <summary>
    /// 服务器返回给客户的结果集
    /// </summary>
    public class ServerCallResultObject : TransObject
    {
        public String CallID = String.Empty;
        public Int32 ErrorCode = Int32.MinValue;
        public String ErrorMessage = String.Empty;
        public Byte[] Result = null;

        /// <summary>
        /// The layout is CallID, a 4-byte ErrorCode, ErrorMessage, a 4-byte result length and then
        /// the result bytes; both strings are length-prefixed UTF-8.
        /// </summary>
        public override void FromBuffer(byte[] buffer)
        {
            using (MemoryStream stream = new MemoryStream(buffer, false))
            {
                using (BinaryReader br = new BinaryReader(stream, Encoding.UTF8))
                {
                    CallID = br.ReadString();
                    ErrorCode = br.ReadInt32();
                    ErrorMessage = br.ReadString();

                    int nLen = br.ReadInt32();
                    // A length of -1 marks a null result and leaves Result untouched. A length of
                    // 0 yields an empty array, which is distinct from null.
                    if (nLen >= 0)
                    {
                        // The count is clamped to the bytes left in the stream, so a length larger
                        // than the remaining data reads only what is left.
                        Result = br.ReadBytes(Math.Min(nLen, (int)(stream.Length - stream.Position)));
                    }
                }
                stream.Close();
            }
        }

        public override byte[] ToArray()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(stream, Encoding.UTF8))
                {
                    bw.Write(CallID);
                    bw.Write(ErrorCode);
                    // A null ErrorMessage is written as an empty string, so it comes back as
                    // String.Empty rather than null.
                    bw.Write(ErrorMessage == null? String.Empty : ErrorMessage );

                    // Null is encoded as -1 so that FromBuffer can tell it apart from an empty
                    // array.
                    int nLen = Result == null ? -1 : Result.Length;
                    bw.Write(nLen);
                    if (nLen >= 0)
                    {
                        bw.Write(Result, 0, nLen);
                    }
                    // Flushing before stream.ToArray makes sure every written byte has reached the
                    // MemoryStream.
                    bw.Flush();

                    byte[] response = stream.ToArray();
                    stream.Close();

                    return response;
                }
            }
        }
        protected override void Dispose(bool dispose)
        {
            base.Dispose(dispose);
            Result = null;
            ErrorMessage = null;
            CallID = null;
        }
    }
}
