 /*
  * Carries a client's query to the server: the command text, routing and access identifiers, a row
  * limit, execution flags and a list of typed parameters. QueryCommand.ToArray writes a version
  * byte, the string fields, the limit and the flags. It then writes a parameter count, followed by
  * each QueryParam's own serialized bytes behind a 4-byte length. FromBuffer reads the same
  * sequence back and rebuilds each parameter through QueryParam.FromBuffer. ToString renders the
  * command and its parameters as XML, with QueryParam.ToXml filling each Param element.
  */
 using System;
 using System.Collections.Generic;
 using System.Linq;
 using System.Text;
 using System.IO;
 using System.Xml;
 
 using Zenlanix.ServiceModel;
 
 namespace Zenlanix.Data.Connector.DataObjects
 {
     /// <summary>
     /// 查询参数枚举
     /// </summary>
 
     public enum QueryPramTypes
     {
         String = 0,
         Integer = 1,
         Float = 2,
         Datetime = 3,
     }
 
     /// <summary>
     /// 数据查询参数类
     /// </summary>
     public sealed class QueryParam : TransObject
     {
         /// <summary>
         /// The type travels as its int value and is cast back without a range check, so an unknown
         /// number survives as an unnamed enum value.
         /// </summary>
         public QueryPramTypes ParamType;
         public string Name = String.Empty;
         public string Value = String.Empty;
         public string Reserve = String.Empty;
 
         public QueryParam()
         {
         }
 
         /// <summary>
         /// This constructor leaves Reserve as String.Empty.
         /// </summary>
         public QueryParam(string name, string value, QueryPramTypes paramtype)
         {
             this.Name = name;
             this.Value = value;
             this.ParamType = paramtype;
         }
 
         #region TransObject 虚函数实现
         private const byte VER = 0;
         /// <summary>
         /// The layout is a version byte, then Name, Value and Reserve as length-prefixed UTF-8
         /// strings, then the type as a 4-byte int. Null strings are written as empty, so they read
         /// back as String.Empty.
         /// </summary>
         public override byte[] ToArray()
         {
             using (MemoryStream stream = new MemoryStream())
             {
                 using (BinaryWriter srbw = new BinaryWriter(stream, Encoding.UTF8))
                 {
                     srbw.Write(VER);
                     srbw.Write(Name == null ? String.Empty : Name);
                     srbw.Write(Value == null ? String.Empty : Value);
                     srbw.Write(Reserve == null ? String.Empty : Reserve);
                     srbw.Write((int)ParamType);
 
                     srbw.Flush();
                     return stream.ToArray();
                 }
             }
         }
 
         public override void FromBuffer(byte[] buffer)
         {
             using (MemoryStream stream = new MemoryStream(buffer, false))
             {
                 using (BinaryReader srbr = new BinaryReader(stream, Encoding.UTF8))
                 {
                     // Skips the version byte without checking its value.
                     srbr.ReadByte();
 
                     // The strings must be read in the exact order ToArray wrote them, since the
                     // binary form carries no field names.
                     this.Name = srbr.ReadString();
                     this.Value = srbr.ReadString();
                     this.Reserve = srbr.ReadString();
 
                     int nParamType = srbr.ReadInt32();
                     this.ParamType = (QueryPramTypes)nParamType;
                 }
             }
         }
 
         #endregion
 
         public void ToXml(XmlNode node)
         {
             XmlHelper.AppendChildNode(node, "Name", this.Name);
             XmlHelper.AppendChildNode(node, "Value", this.Value);
             XmlHelper.AppendChildNode(node, "Reserve", this.Reserve);
             // ParamType is written by its enum name, for example "Datetime", not by its number.
             XmlHelper.AppendChildNode(node, "ParamType", this.ParamType.ToString());
         }
     }
 
     /// <summary>
     /// 客户端发起的数据查询调用，包含了查询需要的参数, 以及查询相关的一些控制参数
     /// </summary>
     public class QueryCommand : TransObject
     {
         /// <summary>
         /// This list is exposed only through the read-only Parameters property, so callers add to
         /// it rather than replace it.
         /// </summary>
         List<QueryParam> _Params = new List<QueryParam>();
         public string AgentID = String.Empty;
         public string DbConnectionID = String.Empty;
         public string AccessToken = String.Empty;
         public string Command = string.Empty;
         public string Reserve = String.Empty;
 
         /// <summary>
         /// 最大返回行数
         /// </summary>
         public int MaxRows = -1;
 
         /// <summary>
         /// 指示是执行两段式执行
         /// SQLDescribeParam
         /// 此时查询方式可能会时先运行
         /// SET FMTONLY ON
         /// 再运行
         /// SET FMTONLY OFF
         /// </summary>
         public bool TwoPhaseExecute = false;
 
         /// <summary>
         /// 指示是否允许缓存查询结果
         /// </summary>
         public bool AllowCache = true;
 
         /// <summary>
         /// 获取参数集合
         /// </summary>
         public List<QueryParam> Parameters
         {
             get
             {
                 return _Params;
             }
         }
 
         #region TransObject 虚函数实现
         /// <summary>
         /// Written first by ToArray and discarded by FromBuffer, separately from the one inside
         /// each QueryParam.
         /// </summary>
         private const byte VER = 0;
 
         public override void FromBuffer(byte[] buffer)
         {
             using (MemoryStream stream = new MemoryStream(buffer, false))
             {
                 using (BinaryReader srbr = new BinaryReader(stream, Encoding.UTF8))
                 {
                     srbr.ReadByte();
                     this.AgentID = srbr.ReadString();
                     this.DbConnectionID = srbr.ReadString();
                     this.AccessToken = srbr.ReadString();
                     this.Command = srbr.ReadString();
                     this.Reserve = srbr.ReadString();
                     this.MaxRows = srbr.ReadInt32();
                     this.TwoPhaseExecute = srbr.ReadBoolean();
                     this.AllowCache = srbr.ReadBoolean();
                     // Each parameter is preceded by its own byte length, so the loop finds the
                     // next parameter without knowing QueryParam's internal layout.
                     int nParams = srbr.ReadInt32();
                     for (int i = 0; i < nParams; i++)
                     {
                         int nLen = srbr.ReadInt32();
                         // Clamping to the remaining bytes keeps a too-large length from reading
                         // past the stream. QueryParam.FromBuffer then throws if the shortened
                         // block is incomplete.
                         byte[] byParam = srbr.ReadBytes(Math.Min(nLen, (int)(stream.Length - stream.Position)));
                         QueryParam qp = new QueryParam();
                         qp.FromBuffer(byParam);
 
                         // Parsed parameters are added after any already in the list, because the
                         // list is not cleared first.
                         this._Params.Add(qp);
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
                     srbw.Write(AgentID == null ? String.Empty : AgentID);
                     srbw.Write(DbConnectionID == null ? String.Empty : DbConnectionID);
                     srbw.Write(AccessToken == null ? String.Empty : AccessToken);
                     srbw.Write(Command == null ? String.Empty : Command);
                     srbw.Write(Reserve == null ? String.Empty : Reserve);
                     srbw.Write(MaxRows);
                     srbw.Write(TwoPhaseExecute);
                     srbw.Write(AllowCache);
                     // nLen is reused, first as the parameter count and then as each parameter's
                     // byte length. Two parameters of 20 and 25 bytes add 4 + (4+20) + (4+25) = 57
                     // bytes after the flags.
                     int nLen = _Params.Count;
                     srbw.Write(nLen);
                     foreach (QueryParam param in _Params)
                     {
                         byte[] byData = param.ToArray();
                         nLen = byData.Length;
                         srbw.Write(nLen);
                         srbw.Write(byData, 0, byData.Length);
                     }
                     srbw.Flush();
                 }
 
                 // This runs after the writer's using block has closed the stream;
                 // MemoryStream.ToArray still returns the data once the stream is closed.
                 return stream.ToArray();
             }
         }
         #endregion
 
         public override string ToString()
         {
             XmlDocument doc = XmlHelper.CreateXmlDocument();
 
             XmlHelper.AppendChildNode(doc.DocumentElement, "AgentID", AgentID);
             XmlHelper.AppendChildNode(doc.DocumentElement, "DbConnectionID", DbConnectionID);
             XmlHelper.AppendChildNode(doc.DocumentElement, "AccessToken", AccessToken);
             XmlHelper.AppendChildNode(doc.DocumentElement, "Command", Command);
             XmlHelper.AppendChildNode(doc.DocumentElement, "Reserve", Reserve);
             XmlHelper.AppendChildNode(doc.DocumentElement, "MaxRows", MaxRows.ToString());
             // The flags are written as the literal words "True" and "False".
             XmlHelper.AppendChildNode(doc.DocumentElement, "TwoPhaseExecute", TwoPhaseExecute ? "True" : "False");
             XmlHelper.AppendChildNode(doc.DocumentElement, "AllowCache", AllowCache ? "True" : "False");
 
             // The Parameters element is omitted entirely when the list is empty.
             if (this._Params.Count > 0)
             {
                 XmlNode parentnode = XmlHelper.AppendChildNode(doc.DocumentElement, "Parameters");
                 foreach (QueryParam param in this._Params)
                 {
                     XmlNode eleParam = XmlHelper.AppendChildNode(parentnode, "Param");
                     param.ToXml(eleParam);
                 }
             }
 
             return doc.InnerXml;
         }
     }
 }
