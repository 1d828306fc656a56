/*
 * Describes a file returned by a query and fills its name, source connection type and UTC
 * timestamps from an XML string. Data is never read from the XML; it is set separately, as
 * QueryResult.FileInfo does.
 */
using System;
using System.Xml;

namespace Zenlanix.Data.Connector.DataObjects
{
    /// <summary>
    /// 文件信息对象类
    /// </summary>
    public class FIFileData
    {
        /// <summary>
        /// 文件信息名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 文件创建时间，UTC时间
        /// </summary>
        public DateTime CreationTime_Utc { get; set; }

        /// <summary>
        /// 文件最后写入时间，UTC时间
        /// </summary>
        public DateTime LastWritetime_Utc { get; set; }

        /// <summary>
        /// 原数据来源的连接类型
        /// </summary>
        public string ConnectionType { get; set; }

        /// <summary>
        /// 文件数据
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// 根据XML获取对象信息
        /// </summary>
        public void LoadFromXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            // Only direct children of the root are examined. Names match case-insensitively,
            // unknown elements are skipped, and a missing element leaves its property unchanged.
            foreach (XmlNode eleinfo in doc.DocumentElement)
            {
                if (String.Compare(eleinfo.Name, "filename", true) == 0)
                {
                    Name = eleinfo.InnerText;
                    continue;
                }

                if (String.Compare(eleinfo.Name, "connectiontype", true) == 0)
                {
                    ConnectionType = eleinfo.InnerText;
                    continue;
                }

                if (String.Compare(eleinfo.Name, "createtime_utc", true) == 0)
                {
                    // The text must be a tick count. Non-numeric text makes Convert.ToInt64 throw,
                    // and the resulting DateTime has Kind Unspecified even though the property
                    // name says UTC.
                    Int64 tick = Convert.ToInt64(eleinfo.InnerText);
                    CreationTime_Utc = new DateTime(tick);
                    continue;
                }

                if (String.Compare(eleinfo.Name, "lastwritetime_utc", true) == 0)
                {
                    Int64 tick = Convert.ToInt64(eleinfo.InnerText);
                    LastWritetime_Utc = new DateTime(tick);
                    continue;
                }
            }
        }
    }
}
