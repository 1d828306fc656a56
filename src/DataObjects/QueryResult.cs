 /*
  * Wraps the outcome of a query for the trip back to the client: an error code and texts, an
  * optional result table, an optional result file with its name, a timestamp and a Reserve string.
  * Reserve may hold file metadata as XML, which IsExcelFile and FileInfo parse through
  * FIFileData.LoadFromXml. ToArray writes a version byte, the scalar fields, a table marker with
  * the table, then a file length with the file bytes. FromBuffer reads them back in that order.
  */
 using System;
 using System.Linq;
 using System.Text;
 using System.IO;
 
 using Zenlanix.ServiceModel;
 
 namespace Zenlanix.Data.Connector.DataObjects
 {
     /// <summary>
     /// 查询结果封装
     /// </summary>
     public class QueryResult : TransObject
     {
         public int ErrorCode = 0;
         public string ErrorMessage = String.Empty;
         public string ErrorDetail = String.Empty;
 
         /// <summary>
         /// Null means no table. FromBuffer creates one only when the marker it reads is positive.
         /// </summary>
         public FIDataTable ResultTable = null;
         public byte []   ResultFile = null;
         /// <summary>
         /// 附加信息，用于服务器在不升级的情况下满足客户端的一些特殊要求
         /// </summary>
         public string Reserve = String.Empty;
 
         /// <summary>
         /// 数据查询时间，用来标识数据时间，如果数据来源不是ACC的话，那么该时间可以为空
         /// </summary>
         public DateTime AsofTime_UTC = DateTime.UtcNow;
 
         /// <summary>
         /// 结果文件名
         /// </summary>
         public string ResultFileName = String.Empty;
 
         /// <summary>
         /// 检查ResultFile是否EXCEL文件
         /// </summary>
         public bool IsExcelFile
         {
             // No file means false, and a file with an empty Reserve is assumed to be Excel.
             // Otherwise the ConnectionType in Reserve's XML decides, compared case-insensitively,
             // so "excel" also counts.
             get
             {
                 // 文件为空，肯定不是EXCEL文件
                 if (ResultFile == null || ResultFile.Length == 0)
                 {
                     return false;
                 }
 
                 if (String.IsNullOrEmpty(Reserve))
                 {
                     return true;
                 }
 
                 FIFileData fileinfo = new FIFileData();
                 // Invalid XML in Reserve makes LoadFromXml throw out of this getter.
                 fileinfo.LoadFromXml(Reserve);
                 return String.Compare(fileinfo.ConnectionType, "Excel", true) == 0;
             }
         }
 
         /// <summary>
         /// 获取返回文件的文件信息
         /// </summary>
         public FIFileData FileInfo
         {
             // Builds a new FIFileData on each access. It holds the same ResultFile array, not a
             // copy.
             get
             {
                 if (ResultFile == null || ResultFile.Length == 0)
                 {
                     return null;
                 }
 
                 FIFileData fileinfo = new FIFileData();
                 fileinfo.Data = ResultFile;
                 if (String.IsNullOrEmpty(Reserve))
                 {
                     // Without Reserve the defaults match IsExcelFile: the name comes from
                     // ResultFileName and the type is taken as Excel.
                     fileinfo.Name = ResultFileName;
                     fileinfo.ConnectionType = "Excel";
                 }
                 else
                 {
                     // When Reserve is present, Name comes only from its filename element, and
                     // ResultFileName is not consulted.
                     fileinfo.LoadFromXml(Reserve);
                 }
 
                 return fileinfo;
             }
         }
         
         private const byte VER = 0;
         #region TransObject 虚函数实现
         public override void FromBuffer(byte[] buffer)
         {
             using (MemoryStream stream = new MemoryStream(buffer, false))
             {
                 using (BinaryReader srbr = new BinaryReader(stream, Encoding.UTF8))
                 {
                     // Skips the version byte without checking it.
                     srbr.ReadByte();
 
                     this.ErrorCode = srbr.ReadInt32();
                     this.ErrorMessage = srbr.ReadString();
                     this.ErrorDetail = srbr.ReadString();
                     this.Reserve = srbr.ReadString();
                     // The ticks come back as a DateTime of Kind Unspecified, even though ToArray
                     // wrote them from the UTC field.
                     this.AsofTime_UTC = new DateTime(srbr.ReadInt64());
                     this.ResultFileName = srbr.ReadString();
                     // ToArray writes -1 for no table, or 1 before the table's own data. Any
                     // positive value therefore means a table follows, and FillFromBuffer
                     // continues reading from the same reader.
                     int nReadLen = srbr.ReadInt32();
                     if (nReadLen > 0)
                     {
                         this.ResultTable = new FIDataTable();
                         this.ResultTable.FillFromBuffer(srbr);
                     }
 
                     nReadLen = srbr.ReadInt32();
                     // A length of -1 leaves ResultFile null and 0 gives an empty array. A larger
                     // length is clamped to the bytes that remain.
                     if (nReadLen >= 0)
                     {
                         this.ResultFile = srbr.ReadBytes(Math.Min(nReadLen, (int)(stream.Length - stream.Position)));
                     }
 
                     stream.Close();
                 }
             }
         }
 
         /// <summary>
         /// Unlike the parameterless ToArray, this overload writes the table as its byte length
         /// followed by the bytes of ResultTable.ToArray(). It does not flush the writer, so
         /// flushing is up to the caller.
         /// </summary>
         public void ToArray(BinaryWriter bw)
         {
             bw.Write(VER);
             bw.Write(ErrorCode);
             bw.Write(ErrorMessage == null? String.Empty :  ErrorMessage);
             bw.Write(ErrorDetail == null? String.Empty : ErrorDetail);
             bw.Write(Reserve == null ? String.Empty : Reserve);
             bw.Write(AsofTime_UTC.Ticks);
             bw.Write(ResultFileName == null ? String.Empty : ResultFileName);
             int nLen = -1;
             if (ResultTable == null)
             {
                 bw.Write(nLen);
             }
             else
             {
                 byte[] byData = ResultTable.ToArray();
                 nLen = byData.Length;
                 bw.Write(nLen);
                 bw.Write(byData, 0, nLen);
             }
 
             if (ResultFile == null)
             {
                 nLen = -1;
                 bw.Write(nLen);
             }
             else
             {
                 nLen = ResultFile.Length;
                 bw.Write(nLen);
                 bw.Write(ResultFile, 0, nLen);
             }
         }
 
         public override byte[] ToArray()
         {
             using (MemoryStream stream = new MemoryStream())
             {
                 using (BinaryWriter srbw = new BinaryWriter(stream, Encoding.UTF8))
                 {
                     srbw.Write(VER);
                     srbw.Write(ErrorCode);
                     srbw.Write(ErrorMessage == null ? String.Empty : ErrorMessage);
                     srbw.Write(ErrorDetail == null ? String.Empty : ErrorDetail);
                     srbw.Write(Reserve == null ? String.Empty : Reserve);
                     srbw.Write(AsofTime_UTC.Ticks);
                     srbw.Write(ResultFileName == null ? String.Empty : ResultFileName);
                     int nLen = -1;
                     if (ResultTable == null)
                     {
                         srbw.Write(nLen);
                     }
                     else
                     {
                         // Here 1 is a marker, not a byte count; the table serializes itself
                         // straight into this writer.
                         nLen = 1;
                         srbw.Write(nLen);
                         ResultTable.ToArray(srbw);
                     }
 
                     if (ResultFile == null)
                     {
                         nLen = -1;
                         srbw.Write(nLen);
                     }
                     else
                     {
                         nLen = ResultFile.Length;
                         srbw.Write(nLen);
                         srbw.Write(ResultFile, 0, nLen);
                     }
 
                     srbw.Flush();
                     return stream.ToArray();
                 }
             }
         }
 
         /// <summary>
         /// Disposes the owned ResultTable and nulls the other references. Through Dispose() this
         /// runs at most once per instance.
         /// </summary>
         protected override void Dispose(bool dispose)
         {
             base.Dispose(dispose);
             if (ResultTable != null)
             {
                 ResultTable.Dispose();
                 ResultTable = null;
             }
 
             if (ResultFile != null)
             {
                 ResultFile = null;
             }
 
             Reserve = null;
             ErrorMessage = null;
             ErrorDetail = null;
             ResultFileName = null;
         }
         #endregion
     }
 }
