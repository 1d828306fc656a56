// Stand-in for the data-agent hub and its agents, for trying and testing the library; not the hub itself.
// It answers FIConnector's two URLs from a settings file (see sample/hub.xml): agents and connections,
// SQL on SQLite databases, files from a folder, and a list of directory users.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Mono.Data.Sqlite;
using Zenlanix;
using Zenlanix.Security;
using Zenlanix.ServiceModel;
using Zenlanix.Data.Connector.Client;
using Zenlanix.Data.Connector.DataObjects;

namespace AgentHub
{
    public class Hub : IDisposable
    {
        public const uint ERR_TOKEN = 700001;
        public const uint ERR_AGENT = 700002;
        public const uint ERR_CONNECTION = 700003;
        public const uint ERR_COMMAND = 700004;
        public const uint ERR_QUERY = 700005;
        public const uint ERR_FILE = 700006;

        private static readonly string[] USERFIELDS = { "ObjectGuid", "ID", "DisplayName", "Name", "MemberOf", "OU", "DistinguishedName",
            "UserPrincipalName", "SAMAccountName", "FirstName", "LastName", "CN" };

        private readonly XmlElement _Settings;
        private readonly string _Folder;
        private readonly RSACryptoServiceProvider _Rsa = new RSACryptoServiceProvider();
        private readonly List<string> _TempDatabases = new List<string>();
        private readonly HttpListener _Listener = new HttpListener();

        /// <summary>
        /// Reads the settings and makes a new database from each connection's Script.
        /// </summary>
        public Hub(string settingsfile)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(settingsfile);
            _Settings = doc.DocumentElement;
            _Folder = Path.GetDirectoryName(Path.GetFullPath(settingsfile));

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("hubkey.xml"))
            using (StreamReader reader = new StreamReader(stream))
            {
                _Rsa.FromXmlString(reader.ReadToEnd());
            }

            foreach (XmlElement connection in _Settings.SelectNodes("Agent/Connection[@Script]"))
            {
                string database = Path.Combine(Path.GetTempPath(), "agenthub-" + Guid.NewGuid().ToString("N") + ".db");
                _TempDatabases.Add(database);
                connection.SetAttribute("Database", database);
                using (SqliteConnection conn = Open(connection))
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = File.ReadAllText(Path.Combine(_Folder, connection.GetAttribute("Script")));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Listens on each address, such as http://127.0.0.1:8080/.
        /// </summary>
        public void Start(params string[] addresses)
        {
            foreach (string address in addresses)
            {
                _Listener.Prefixes.Add(address.TrimEnd('/') + "/");
            }
            _Listener.Start();

            Thread thread = new Thread(() =>
            {
                while (_Listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = _Listener.GetContext();
                        ThreadPool.QueueUserWorkItem(state => Handle(context));
                    }
                    catch (HttpListenerException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Dispose()
        {
            _Listener.Close();
            foreach (string database in _TempDatabases)
            {
                File.Delete(database);
            }
        }

        /// <summary>
        /// Reads a ClientRequestDataObject with the private key and answers it compressed, encrypted
        /// with the request's key and IV, and signed.
        /// </summary>
        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                ClientRequestDataObject rdo = new ClientRequestDataObject();
                rdo.FromBuffer(FIUtility.ReadBytesFromStream(context.Request.InputStream));
                byte[] key, iv;
                lock (_Rsa)
                {
                    key = _Rsa.Decrypt(rdo.Key, true);
                    iv = _Rsa.Decrypt(rdo.IV, true);
                }
                byte[] payload = SecurityHelper.Decompress(SecurityHelper.AesDecrypt(rdo.Data, key, iv));

                byte[] reply;
                string path = context.Request.Url.AbsolutePath;
                if (path.EndsWith("/regagent.ashx", StringComparison.OrdinalIgnoreCase))
                {
                    reply = RegAgent(payload);
                }
                else if (path.EndsWith("/agentinvoke.ashx", StringComparison.OrdinalIgnoreCase))
                {
                    QueryCommand cmd = new QueryCommand();
                    cmd.FromBuffer(payload);
                    reply = Invoke(context.Request.Headers["clientid"], context.Request.Headers["clienttoken"], cmd).ToArray();
                }
                else
                {
                    response.StatusCode = 404;
                    response.Close();
                    return;
                }

                ServerResponseDataObject sdo = new ServerResponseDataObject();
                sdo.Data = SecurityHelper.AesEncrypt(SecurityHelper.Compress(reply), key, iv);
                lock (_Rsa)
                {
                    sdo.SignData = _Rsa.SignData(sdo.Data, new SHA1CryptoServiceProvider());
                }
                byte[] body = sdo.ToArray();
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.StatusCode = 500;
            }
            response.Close();
        }

        private bool IsCompany(string companyid, string token)
        {
            return companyid == _Settings.GetAttribute("CompanyID") && token == _Settings.GetAttribute("Token");
        }

        private static XmlElement FindByID(XmlElement parent, string name, string id)
        {
            foreach (XmlElement item in parent.SelectNodes(name))
            {
                if (item.GetAttribute("ID") == id)
                    return item;
            }

            return null;
        }

        private static void AppendAttributes(XmlNode parent, string name, XmlElement source, params string[] attributes)
        {
            XmlNode node = XmlHelper.AppendChildNode(parent, name);
            foreach (string attribute in attributes)
            {
                XmlHelper.AppendChildNode(node, attribute, source.GetAttribute(attribute));
            }
        }

        private static XmlDocument LoadXml(byte[] buffer)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(new MemoryStream(buffer, false));
            return doc;
        }

        /// <summary>
        /// regagent.ashx: getavailableagents and GetDbConnections, or an Error element.
        /// </summary>
        private byte[] RegAgent(byte[] payload)
        {
            XmlElement request = LoadXml(payload).DocumentElement;
            string command = XmlHelper.GetSubNodeInnerText(request, "Command");
            XmlDocument doc = XmlHelper.CreateXmlDocument();
            XmlElement agent = FindByID(_Settings, "Agent", XmlHelper.GetSubNodeInnerText(request, "agentid"));
            uint errcode = 0;
            string errmsg = string.Empty;

            if (!IsCompany(XmlHelper.GetSubNodeInnerText(request, "companyid"), XmlHelper.GetSubNodeInnerText(request, "token")))
            {
                errcode = ERR_TOKEN;
                errmsg = "Company ID or token refused.";
            }
            else if (string.Compare(command, "getavailableagents", true) == 0)
            {
                foreach (XmlElement item in _Settings.SelectNodes("Agent"))
                {
                    AppendAttributes(doc.DocumentElement, "agent", item, "ID", "Name", "OrganizationName", "Notes");
                }
            }
            else if (string.Compare(command, "GetDbConnections", true) != 0)
            {
                errcode = ERR_COMMAND;
                errmsg = "Unknown command: " + command;
            }
            else if (agent == null)
            {
                errcode = ERR_AGENT;
                errmsg = "Unknown agent.";
            }
            else
            {
                foreach (XmlElement item in agent.SelectNodes("Connection"))
                {
                    AppendAttributes(doc.DocumentElement, "connection", item, "ID", "Name", "DbType", "ConnectionType", "Notes");
                }
            }

            if (errcode != 0)
            {
                XmlNode error = XmlHelper.AppendChildNode(doc.DocumentElement, "Error");
                XmlHelper.AppendChildNode(error, "Code", errcode.ToString());
                XmlHelper.AppendChildNode(error, "Message", errmsg);
            }

            using (MemoryStream stream = new MemoryStream())
            {
                doc.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// agentinvoke.ashx: runs the command on the agent's connection; any failure becomes ErrorCode
        /// and ErrorMessage.
        /// </summary>
        private QueryResult Invoke(string clientid, string clienttoken, QueryCommand cmd)
        {
            QueryResult result = new QueryResult();
            try
            {
                XmlElement agent = FindByID(_Settings, "Agent", cmd.AgentID);
                if (!IsCompany(clientid, clienttoken))
                    throw new FIException(ERR_TOKEN, "Company ID or token refused.");
                if (agent == null)
                    throw new FIException(ERR_AGENT, "Unknown agent: " + cmd.AgentID);
                if (agent.GetAttribute("Token") != cmd.AccessToken)
                    throw new FIException(ERR_TOKEN, "Agent access token refused.");

                if (cmd.DbConnectionID == "LdapUserAuthenticate" || cmd.DbConnectionID == "LdapUserSearch")
                {
                    result.ResultTable = new FIDataTable(FindUsers(cmd.DbConnectionID, cmd.Command));
                    return result;
                }

                XmlElement connection = FindByID(agent, "Connection", cmd.DbConnectionID);
                if (connection == null)
                    throw new FIException(ERR_CONNECTION, "Unknown connection: " + cmd.DbConnectionID);

                if (connection.HasAttribute("Folder"))
                    ReadFile(connection, cmd, result);
                else
                    Query(connection, cmd, result);
            }
            catch (FIException e)
            {
                result.ErrorCode = (int)e.ErrorCode;
                result.ErrorMessage = e.Message;
            }
            catch (Exception e)
            {
                result.ErrorCode = (int)ERR_QUERY;
                result.ErrorMessage = e.Message;
            }

            return result;
        }

        private SqliteConnection Open(XmlElement connection)
        {
            SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(_Folder, connection.GetAttribute("Database")));
            conn.Open();
            return conn;
        }

        private static object ParamValue(QueryParam param)
        {
            switch (param.ParamType)
            {
                case QueryPramTypes.Integer: return long.Parse(param.Value, CultureInfo.InvariantCulture);
                case QueryPramTypes.Float: return double.Parse(param.Value, CultureInfo.InvariantCulture);
                case QueryPramTypes.Datetime: return DateTime.Parse(param.Value, CultureInfo.InvariantCulture);
                default: return param.Value;
            }
        }

        /// <summary>
        /// SQL with its parameters, "_GetDbObjects_" or "_GETSchemaTable_"; Reserve "IncludeSchemaTable"
        /// adds the result's schema table as XML in ResultFileName.
        /// </summary>
        private void Query(XmlElement connection, QueryCommand cmd, QueryResult result)
        {
            using (SqliteConnection conn = Open(connection))
            using (SqliteCommand sqlcmd = conn.CreateCommand())
            {
                if (cmd.Command == "_GetDbObjects_")
                {
                    sqlcmd.CommandText = "SELECT name AS NAME, type AS TYPE FROM sqlite_master WHERE type IN ('table', 'view') ORDER BY name";
                }
                else if (cmd.Command == "_GETSchemaTable_")
                {
                    sqlcmd.CommandText = "SELECT * FROM pragma_table_info(@table)";
                    sqlcmd.Parameters.AddWithValue("@table", cmd.Reserve);
                }
                else
                {
                    sqlcmd.CommandText = cmd.Command;
                    foreach (QueryParam param in cmd.Parameters)
                    {
                        sqlcmd.Parameters.AddWithValue(param.Name, ParamValue(param));
                    }
                }

                using (SqliteDataReader reader = sqlcmd.ExecuteReader())
                {
                    if (cmd.Reserve == "IncludeSchemaTable")
                        result.ResultFileName = SchemaXml(reader.GetSchemaTable());

                    DataTable table = new DataTable("Result");
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                    }
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                    result.ResultTable = new FIDataTable(table);
                }
            }
        }

        /// <summary>
        /// The schema table with its schema, as FIConnector reads it back; Type values become their names.
        /// </summary>
        private static string SchemaXml(DataTable schema)
        {
            DataTable table = new DataTable("SchemaTable");
            foreach (DataColumn column in schema.Columns)
            {
                table.Columns.Add(column.ColumnName, column.DataType == typeof(Type) ? typeof(string) : column.DataType);
            }
            foreach (DataRow row in schema.Rows)
            {
                object[] values = row.ItemArray;
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i] is Type)
                        values[i] = ((Type)values[i]).FullName;
                }
                table.Rows.Add(values);
            }

            using (StringWriter writer = new StringWriter())
            {
                table.WriteXml(writer, XmlWriteMode.WriteSchema);
                return writer.ToString();
            }
        }

        /// <summary>
        /// A file of the connection's folder, named by FileName in the command's XML.
        /// </summary>
        private void ReadFile(XmlElement connection, QueryCommand cmd, QueryResult result)
        {
            string filename = XmlHelper.GetSubNodeInnerText(LoadXml(System.Text.Encoding.UTF8.GetBytes(cmd.Command)).DocumentElement, "FileName");
            string path = Path.Combine(_Folder, connection.GetAttribute("Folder"), filename);
            if (!File.Exists(path))
                throw new FIException(ERR_FILE, "File not found: " + filename);

            result.ResultFile = File.ReadAllBytes(path);
            XmlDocument info = XmlHelper.CreateXmlDocument();
            XmlHelper.AppendChildNode(info.DocumentElement, "filename", filename);
            XmlHelper.AppendChildNode(info.DocumentElement, "connectiontype", ((ConnectionTypes)int.Parse(connection.GetAttribute("ConnectionType"))).ToString());
            XmlHelper.AppendChildNode(info.DocumentElement, "createtime_utc", File.GetCreationTimeUtc(path).Ticks.ToString());
            XmlHelper.AppendChildNode(info.DocumentElement, "lastwritetime_utc", File.GetLastWriteTimeUtc(path).Ticks.ToString());
            result.Reserve = info.InnerXml;
        }

        /// <summary>
        /// "LdapUserAuthenticate": the user with that UserName and Password (under SearchPath, when given);
        /// "LdapUserSearch": the users whose Name or DisplayName holds the text, ignoring case.
        /// </summary>
        private DataTable FindUsers(string command, string text)
        {
            DataTable table = new DataTable("Users");
            foreach (string field in USERFIELDS)
            {
                table.Columns.Add(field, typeof(string));
            }
            table.Columns.Add("Enabled", typeof(int));
            table.Columns.Add("Locked", typeof(int));

            XmlElement request = command == "LdapUserAuthenticate" ? LoadXml(System.Text.Encoding.UTF8.GetBytes(text)).DocumentElement : null;
            foreach (XmlElement user in _Settings.SelectNodes("User"))
            {
                bool found;
                if (request != null)
                {
                    string searchpath = XmlHelper.GetSubNodeInnerText(request, "SearchPath");
                    found = string.Compare(user.GetAttribute("Name"), XmlHelper.GetSubNodeInnerText(request, "UserName"), true) == 0
                        && user.GetAttribute("Password") == XmlHelper.GetSubNodeInnerText(request, "Password")
                        && user.GetAttribute("DistinguishedName").EndsWith(searchpath, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    found = user.GetAttribute("Name").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                        || user.GetAttribute("DisplayName").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
                }

                if (found)
                {
                    DataRow row = table.NewRow();
                    foreach (DataColumn column in table.Columns)
                    {
                        row[column] = user.GetAttribute(column.ColumnName);
                    }
                    table.Rows.Add(row);
                }
            }

            return table;
        }
    }
}
