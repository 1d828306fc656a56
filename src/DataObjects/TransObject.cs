 /*
  * Base class for transfer objects: subclasses turn themselves into one byte array with ToArray
  * and refill themselves from one with FromBuffer. Two helpers frame a byte block as a 4-byte
  * length, in BitConverter's byte order, followed by the bytes. Dispose calls the virtual
  * Dispose(bool) at most once.
  */
 using System;
 using System.Text;
 
 namespace Zenlanix.Data.Connector.DataObjects
 {
     /// <summary>
     /// 定义了传输对象的基本操作接口
     /// </summary>
     public abstract class TransObject : IDisposable
     {
         /// <summary>
         /// 将参数复制到指向的内存块中，并修改偏移
         /// </summary>
         /// <param name="src">源</param>
         /// <param name="dest">目标</param>
         /// <param name="destoffset">偏移</param>
         protected static void WriteData(byte[] src, byte[] dest, ref Int32 destoffset)
         {
             // dest must have room for 4 + src.Length bytes from destoffset. The offset then
             // advances past the block; for example, a 10-byte src written at offset 0 leaves it
             // at 14.
             Buffer.BlockCopy(BitConverter.GetBytes(src.Length), 0, dest, destoffset, 4);
             Buffer.BlockCopy(src, 0, dest, destoffset + 4, src.Length);
             destoffset += 4 + src.Length;
         }
 
         /// <summary>
         /// 读取一个整体,约定这个块的长度是存储在前4个字节中
         /// </summary>
         /// <param name="offset">数据流的偏移</param>
         /// <returns>读取到的二进制数据</returns>
         protected static byte[] ReadData(byte[] src, ref Int32 offset)
         {
             int nLen = BitConverter.ToInt32(src, offset);
             // Rejects negative lengths and lengths beyond what follows the 4-byte prefix, so a
             // corrupt buffer throws instead of copying out of range.
             if (nLen < 0 || nLen > src.Length - offset - 4)
             {
                 throw new ArgumentException("数据块长度超出缓冲区范围", "src");
             }
             byte[] body = new byte[nLen];
             Buffer.BlockCopy(src, offset + 4, body, 0, nLen);
             offset += nLen + 4;
             return body;
         }
         /// <summary>
         /// 取得一个序列化的数据块
         /// </summary>
         /// <returns>序列化的数据块</returns>
         public abstract byte[] ToArray();
         
         /// <summary>
         /// 通过一个序列化的数据块建立对象
         /// </summary>
         /// <param name="buffer">数据</param>
         public abstract void FromBuffer(byte[] buffer);
         
 		#region IDisposable Members
 		private bool disposed = false;
 
         protected virtual void Dispose(bool dispose)
         {
 
         }
 
 		public void Dispose()
 		{
 			if (this.disposed) return;
 			
 			// The flag is set before Dispose(true), so a repeat call returns at once even if the
 			// override threw.
 			this.disposed = true;
             Dispose(true);
 		}
 		#endregion
     }
 }
