 /*
  * Serializes database schema descriptions. A SchemaTable names one table or view and may carry an
  * FIDataTable describing it, and DbSchemas holds a list of them plus a Reserve string. Both write
  * a version byte first and skip it when reading. DbSchemas stores each SchemaTable as a 4-byte
  * length followed by that table's own serialized bytes, so each entry is parsed from its own
  * slice. SchemaTable has the same ToArray and FromBuffer pair as TransObject but does not derive
  * from it.
  */
 using System;
 using System.Collections.Generic;
 using System.Linq;
 using System.Text;
 using System.IO;
 using Zenlanix.ServiceModel;
 
 namespace Zenlanix.Data.Connector.DataObjects
 {
     /// <summary>
     /// 数据库对象类型
     /// </summary>
 
     public enum DbObjectTypes
     {
         /// <summary>
         /// 表
         /// </summary>
         Table = 0,
         /// <summary>
         /// 视图
         /// </summary>
         View = 1
     }
 
     /// <summary>
     /// 数据表对象
     /// </summary>
     public class SchemaTable
     {
         /// <summary>
         /// 对象类型
         /// </summary>
         public DbObjectTypes ObjectType;
 
         /// <summary>
         /// 附加信息
         /// </summary>
         public string Reserve = String.Empty;
 
         /// <summary>
         /// 表名称
         /// </summary>
         public string Name = String.Empty;
 
         /// <summary>
         /// 描述数据对象信息的数据表
         /// </summary>
         public FIDataTable Schema = null;
 
         private const byte VER = 0;
         /// <summary>
         /// The layout is the version, Reserve, Name, the object type as an int, then the schema's
         /// byte length and bytes, or -1 when Schema is null. Reserve comes before Name, the
         /// reverse of the field order, and FromBuffer matches that.
         /// </summary>
         public byte[]  ToArray()
         {
             using (MemoryStream stream = new MemoryStream())
             {
                 using (BinaryWriter srbw = new BinaryWriter(stream, Encoding.UTF8))
                 {
                     srbw.Write(VER);
                     srbw.Write(Reserve == null ? String.Empty : Reserve);
                     srbw.Write(Name == null ? String.Empty : Name);
                     srbw.Write((int)ObjectType);
                     if (Schema != null)
                     {
                         byte[] data = Schema.ToArray();
                         srbw.Write(data.Length);
                         // Write(byte[]) adds no length of its own, which is why data.Length is
                         // written just before it.
                         srbw.Write(data);
                     }
                     else
                     {
                         int nLen = -1;
                         srbw.Write(nLen);
                     }
                     srbw.Flush();
                     return stream.ToArray();
                 }
             }
         }
 
         public void FromBuffer(byte []buffer)
         {
             using (MemoryStream stream = new MemoryStream(buffer, false))
             {
                 using (BinaryReader srbr = new BinaryReader(stream, Encoding.UTF8))
                 {
                     srbr.ReadByte();
 
                     this.Reserve = srbr.ReadString();
                     this.Name = srbr.ReadString();
                     int nType = srbr.ReadInt32();
                     this.ObjectType = (DbObjectTypes)nType;
                     int nLen = srbr.ReadInt32();
                     // Only a positive length builds a Schema, so both -1 and 0 leave Schema null.
                     if (nLen > 0)
                     {
                         // The read is clamped to the remaining bytes, so an overstated length
                         // reads only what is left.
                         byte[] byData = srbr.ReadBytes(Math.Min(nLen, (int)(stream.Length - stream.Position)));
                         Schema = new FIDataTable();
                         Schema.FillFromBuffer(byData);
                     }
                 }
             }
         }
     }
 
     /// <summary>
     /// 封装服务器返回的数据集构
     /// </summary>
     public class DbSchemas : TransObject
     {
         public string Reserve = String.Empty;
         private List<SchemaTable> _Schemas = new List<SchemaTable>();
         /// <summary>
         /// A read-only accessor; callers add and remove entries on the returned list itself.
         /// </summary>
         public List<SchemaTable> SchemaTables
         {
             get
             {
                 return _Schemas;
             }
         }
 
         private const byte VER = 0;
         public override void FromBuffer(byte[] buffer)
         {
             using (MemoryStream stream = new MemoryStream(buffer, false))
             {
                 using (BinaryReader srbr = new BinaryReader(stream, Encoding.UTF8))
                 {
                     srbr.ReadByte();
                     this.Reserve = srbr.ReadString();
                     int nCount = srbr.ReadInt32();
                     // Example: two tables serialized to 30 and 45 bytes give the count 2,
                     // followed by 4+30 and 4+45 bytes.
                     for (int i = 0; i < nCount; i++)
                     {
                         int nLen = srbr.ReadInt32();
                         byte[] byBody = srbr.ReadBytes(Math.Min(nLen, (int)(stream.Length - stream.Position)));
                         SchemaTable table = new SchemaTable();
                         table.FromBuffer(byBody);
                         // Entries are appended to any already present.
                         _Schemas.Add(table);
                     }
                 }
             }
         }
 
         public override byte[] ToArray()
         {
             using (MemoryStream stream = new MemoryStream())
             {
                 using (BinaryWriter srbw = new BinaryWriter(stream, Encoding.UTF8))
                 {
                     srbw.Write(VER);
                     srbw.Write(Reserve == null ? String.Empty : Reserve);
                     // The count is written before the entries so FromBuffer knows how many
                     // length-prefixed blocks to read.
                     srbw.Write(_Schemas.Count);
                     for (int i = 0; i < _Schemas.Count; i++)
                     {
                         byte []bybody = _Schemas[i].ToArray();
                         srbw.Write(bybody.Length);
                         srbw.Write(bybody);
                     }
                     srbw.Flush();
                     return stream.ToArray();
                 }
             }
         }
     }
 }
