 /*
  * Holds the attributes of one LDAP user as public string fields plus two flags, and copies them
  * to and from XML. ToXml() builds a fresh document and hangs an LdapUser element under its root.
  * ToXml(XmlNode) fills any given element with one child per field. The two FromXml overloads read
  * those children back; the string overload first finds the LdapUser element under the root.
  * ToString serializes through ToXml(), so it reflects the current field values. Fields that were
  * never set stay empty strings, and both flags stay false.
  */
 using System;
 using System.Xml;
 using Zenlanix;
 
 namespace Zenlanix.Data.Connector.Client
 {
     /// <summary>
     /// LDAP用户信息
     /// </summary>
     public class LdapUserInfo
     {
         /// <summary>
         /// ObjectGuid
         /// </summary>
         public  string             ObjectGuid              =   string.Empty;
         /// <summary>
         /// 域内ID
         /// </summary>
         public  string             ID                      =   string.Empty;
         /// <summary>
         /// 显示名
         /// </summary>
         public  string             DisplayName             =   string.Empty;
         /// <summary>
         /// 登录名
         /// </summary>
         public  string             Name                    =   string.Empty;
         /// <summary>
         /// 所属组
         /// </summary>
         public  string             MemberOf                =   string.Empty;
         /// <summary>
         /// 组织
         /// </summary>
         public  string             OU                      =   string.Empty;
         /// <summary>
         /// 域名全名
         /// </summary>
         public  string             DistinguishedName       =   string.Empty;
         /// <summary>
         /// UserPrincipalName
         /// </summary>
         public  string             UserPrincipalName       =   string.Empty;
         /// <summary>
         /// SAMAccountName
         /// </summary>
         public  string             SAMAccountName          =   string.Empty;
         /// <summary>
         /// 名
         /// </summary>
         public  string             FirstName               =   string.Empty;
         /// <summary>
         /// 姓
         /// </summary>
         public  string             LastName                =   string.Empty;
         /// <summary>
         /// CN
         /// </summary>
         public  string             CN                      =   string.Empty;
 
         /// <summary>
         /// 信息是否有效
         /// </summary>
         public bool Enabled = false;
         /// <summary>
         /// 账户是否被锁定
         /// </summary>
         public bool Locked = false;
 
         /// <summary>
         /// 转换为XML文档
         /// </summary>
         public XmlDocument ToXml()
         {
             // The LdapUser element is appended under DocumentElement, so this code relies on the
             // returned document already having a root element.
             XmlDocument   doc = XmlHelper.CreateXmlDocument();
             XmlNode       parent = XmlHelper.AppendChildNode(doc.DocumentElement, "LdapUser");
             // Delegates to the node overload so the element layout is defined in one place, and
             // FromXml(string) finds LdapUser at the same depth.
             ToXml(parent);
 
             return doc;
         }
 
         /// <summary>
         /// 将信息写入XML节点
         /// </summary>
         /// <param name="parent">要添加到节点</param>
         public void ToXml(XmlNode parent)
         {
             // Each child element is named after its field. FromXml(XmlNode) passes these same
             // names when reading, so a rename here must be mirrored there.
             XmlHelper.AppendChildNode(parent, "ObjectGuid", this.ObjectGuid);
             XmlHelper.AppendChildNode(parent, "ID", this.ID);
             XmlHelper.AppendChildNode(parent, "DisplayName", this.DisplayName);
             XmlHelper.AppendChildNode(parent, "Name", this.Name);
             // Enabled and Locked are passed as bool, so their text form comes from the boolean
             // overload of AppendChildNode, and GetSubNodeBoolean has to read it back.
             XmlHelper.AppendChildNode(parent, "Enabled", this.Enabled);
             XmlHelper.AppendChildNode(parent, "Locked", this.Locked);
             XmlHelper.AppendChildNode(parent, "MemberOf", this.MemberOf);
             XmlHelper.AppendChildNode(parent, "OU", this.OU);
             XmlHelper.AppendChildNode(parent, "DistinguishedName", this.DistinguishedName);
             XmlHelper.AppendChildNode(parent, "UserPrincipalName", this.UserPrincipalName);
             XmlHelper.AppendChildNode(parent, "SAMAccountName", this.SAMAccountName);
             XmlHelper.AppendChildNode(parent, "FirstName", this.FirstName);
             XmlHelper.AppendChildNode(parent, "LastName", this.LastName);
             XmlHelper.AppendChildNode(parent, "CN", this.CN);
         }
 
         /// <summary>
         /// 从xml节点中加载数据
         /// </summary>
         /// <param name="parent">节点对象,要求节点名过节点中包含的各节点的名称已经内容</param>
         public void FromXml(XmlNode parent)
         {
             // Every field is assigned from the matching child of parent, so reading into an
             // existing instance replaces all fourteen values rather than merging them.
             this.ObjectGuid = XmlHelper.GetSubNodeInnerText(parent, "ObjectGuid");
             this.ID = XmlHelper.GetSubNodeInnerText(parent, "ID");
             this.DisplayName = XmlHelper.GetSubNodeInnerText(parent, "DisplayName");
             this.Name = XmlHelper.GetSubNodeInnerText(parent, "Name");
             this.Enabled = XmlHelper.GetSubNodeBoolean(parent, "Enabled");
             this.Locked = XmlHelper.GetSubNodeBoolean(parent, "Locked");
             this.MemberOf = XmlHelper.GetSubNodeInnerText(parent, "MemberOf");
             this.OU = XmlHelper.GetSubNodeInnerText(parent, "OU");
             this.DistinguishedName = XmlHelper.GetSubNodeInnerText(parent, "DistinguishedName");
             this.UserPrincipalName = XmlHelper.GetSubNodeInnerText(parent, "UserPrincipalName");
             this.SAMAccountName = XmlHelper.GetSubNodeInnerText(parent, "SAMAccountName");
             this.FirstName = XmlHelper.GetSubNodeInnerText(parent, "FirstName");
             this.LastName = XmlHelper.GetSubNodeInnerText(parent, "LastName");
             this.CN = XmlHelper.GetSubNodeInnerText(parent, "CN");
         }
 
         /// <summary>
         /// 从Xml字符串中获取节点
         /// </summary>
         /// <param name="xmlstr">包含信息的xml字符串</param>
         public void FromXml(String xmlstr)
         {
             // Parses a string such as the one ToString returns. Malformed XML makes LoadXml throw
             // before any field is touched.
             XmlDocument   doc = new XmlDocument();
             // Clearing the resolver stops LoadXml from fetching external DTDs or entities that
             // the input references.
             doc.XmlResolver = null;
             doc.LoadXml(xmlstr);
 
             // Only a direct LdapUser child of the root is searched, which mirrors where ToXml()
             // places it.
             XmlNode    node = doc.DocumentElement.SelectSingleNode("LdapUser");
             // When no LdapUser element exists, the call returns quietly and every field keeps its
             // previous value.
             if (node != null)
             {
                 this.FromXml(node);
             }
         }
 
         public override string ToString()
         {
             // This is the InnerXml of the whole document, so the result includes the root element
             // wrapped around LdapUser.
             return ToXml().InnerXml;
         }
     }
 }
