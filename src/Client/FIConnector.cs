/*
 * Sends commands from a client to remote agents and to a registry endpoint over HTTP, and turns
 * the replies into DataTables, LDAP user records and agent lists. Each request body is compressed
 * and then AES-encrypted with a key and IV made fresh for that call. The key and IV are
 * RSA-encrypted with the embedded public key, and the reply must carry a signature that verifies
 * against that same key before it is decrypted with the call's key and IV and decompressed. Query
 * methods build a QueryCommand and go through InvokeAgent and InvokeAsync to agentinvoke.ashx,
 * while GetAgents and GetDbConnections send XML through Invoke to regagent.ashx. Each URL lookup
 * picks one configured base address at random, and the static constructor sets global HTTP
 * settings before the class is first used.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.Data;
using Zenlanix;
using Zenlanix.Security;
using Zenlanix.Data.Connector.DataObjects;
using Zenlanix.DataAccess;
using System.Security.Cryptography;

namespace Zenlanix.Data.Connector.Client
{
    /// <summary>
    /// Filled by GetAgents from one agent element; a property stays null when its child element is
    /// absent.
    /// </summary>
    public class AgentInfo
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string OrganizationName { get; set; }
        public string Notes { get; set; } 
    }

    /// <summary>
    /// Filled by GetDbConnections from one connection element; DatabaseType and ConnectionType are
    /// cast from the integers in DbType and ConnectionType, so a number outside the enum is stored
    /// as it is.
    /// </summary>
    public class AgentDbConnectionInfo
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public DatabaseTypes DatabaseType { get; set; }
        public ConnectionTypes ConnectionType { get; set; }
        public string Notes { get; set; } 
    }
    
    public class FIConnector
    {
        /// <summary>
        /// Passed to each RSACryptoServiceProvider before the blob in PUBLICKEY is imported into
        /// it.
        /// </summary>
        private const int KEYSIZE = 2048;
        /// <summary>
        /// CSP blob that every RSA encrypt and verify call imports. Request keys are encrypted to
        /// it and response signatures must verify against it, so the server side has to hold the
        /// matching private key.
        /// </summary>
        private static readonly byte[] PUBLICKEY = new byte[] { 0x06, 0x02, 0x00, 0x00, 0x00, 0xA4, 0x00, 0x00, 0x52, 0x53, 0x41, 0x31, 0x00, 0x08, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00, 0x21, 0xC4, 0x8A, 0x3C, 0x2B, 0xA1, 0x63, 0xC8, 0xD9, 0xE6, 0x13, 0x80, 0x50, 0x83, 0x9A, 0xBF, 0xF0, 0x56, 0xA2, 0x24, 0x29, 0x2F, 0x73, 0xE5, 0xA2, 0x23, 0xB3, 0x73, 0xFD, 0xCE, 0x2B, 0xDA, 0x13, 0x6F, 0x72, 0xB6, 0xC7, 0xBA, 0x8A, 0x90, 0x52, 0xD5, 0xAE, 0x95, 0x37, 0xD2, 0x06, 0x2C, 0x2D, 0xDE, 0x82, 0x19, 0x34, 0xD8, 0xD8, 0x33, 0xCB, 0x22, 0xFA, 0x17, 0x1C, 0x30, 0x72, 0x8C, 0x97, 0x10, 0x6F, 0xB6, 0x16, 0xDC, 0xDF, 0xE2, 0x19, 0xF5, 0x6C, 0x7B, 0xB2, 0xDD, 0x53, 0xE5, 0x78, 0x72, 0x3E, 0x1E, 0xBC, 0xE7, 0xF5, 0x58, 0xBF, 0x93, 0xE7, 0x2C, 0x50, 0xFB, 0xC7, 0xF0, 0xB0, 0x54, 0x88, 0x0C, 0xE9, 0xBC, 0xA7, 0xE4, 0xCE, 0xBB, 0x88, 0x80, 0x33, 0xE0, 0x40, 0x73, 0x74, 0xDC, 0x24, 0xA6, 0x2C, 0xF6, 0x4A, 0xED, 0x72, 0x24, 0x60, 0x86, 0xF5, 0x9F, 0x87, 0x81, 0xA9, 0x7A, 0xC1, 0x6F, 0x43, 0x1B, 0xD0, 0x44, 0xF6, 0xEE, 0x96, 0x50, 0x38, 0xE0, 0xF2, 0x5E, 0x6B, 0xC5, 0xD7, 0x06, 0x86, 0xD1, 0xCC, 0x85, 0x87, 0xBB, 0x90, 0xD2, 0xF0, 0xA5, 0x38, 0x15, 0xEA, 0xB2, 0xA2, 0x80, 0xF2, 0x5A, 0x9F, 0x49, 0x1C, 0x0D, 0x6E, 0xD9, 0x83, 0xF3, 0x52, 0x92, 0x97, 0x3E, 0xFF, 0x5B, 0x83, 0xB0, 0xEA, 0x01, 0x0C, 0x74, 0x95, 0x47, 0xA0, 0x68, 0xD8, 0x2F, 0x01, 0x55, 0xEE, 0x50, 0x4E, 0x2F, 0x9A, 0x4D, 0x01, 0xC9, 0xA5, 0xCE, 0xFB, 0xA5, 0xDD, 0x1A, 0x92, 0x37, 0x0E, 0x93, 0x76, 0xDD, 0xBA, 0x27, 0x70, 0x22, 0x15, 0x2B, 0xAD, 0xD4, 0x03, 0xF8, 0x1A, 0x12, 0xE0, 0x4D, 0x6E, 0x9C, 0xE4, 0x7A, 0xF4, 0x43, 0xA3, 0x91, 0x0C, 0x92, 0x1F, 0x95, 0x69, 0xD5, 0x20, 0x43, 0xD5, 0xDD, 0x59, 0xEF, 0x4A, 0x98, 0xDB, 0x5C, 0x77, 0xD2, 0xFB, 0xB9 };

        /// <summary>
        /// Encrypts a small buffer, here the per-call AES key or IV, with the embedded public key;
        /// a new provider is created and disposed on each call.
        /// </summary>
        private static byte[] RSAEncrypt(byte[] buffer)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(KEYSIZE))
            {
                rsa.ImportCspBlob(PUBLICKEY);
                // true selects OAEP padding, so the receiver must decrypt with OAEP as well.
                return rsa.Encrypt(buffer, true);
            }
        }

        /// <summary>
        /// Checks that signdata is a valid RSA signature over buffer using a SHA1 hash. A mismatch
        /// returns false rather than throwing, and ReadServerResponseData turns that into error
        /// 600018.
        /// </summary>
        private static bool VerifyData(byte[] buffer, byte[] signdata)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(KEYSIZE))
            {
                rsa.ImportCspBlob(PUBLICKEY);
                return rsa.VerifyData(buffer, new SHA1CryptoServiceProvider(), signdata);
            }
        }

        /// <summary>
        /// Seconds, not milliseconds: InvokeAgent passes it to InvokeAsync, which multiplies by
        /// 1000, so the default 500 becomes a 500000 ms deadline. Zero or less keeps the request's
        /// own default timeout.
        /// </summary>
        public int Timeout = 500;
        /// <summary>
        /// Sent as the clienttoken header on agent queries and as the token element in GetAgents
        /// and GetDbConnections.
        /// </summary>
        private string AccessToken = string.Empty;

        /// <summary>
        /// Candidate server roots; BaseAddress picks one each time a URL is built.
        /// </summary>
        private List<string> _BaseAddresses = new List<string>();
        public string CompanyID { get; private set; }

        public FIConnector(string baseaddress, string companyid, string accesstoken)
        {
            string[] ss = baseaddress.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in ss)
            {
                if (string.IsNullOrEmpty(item) == false)
                    _BaseAddresses.Add(item);
            }

            this.CompanyID = companyid;
            this.AccessToken = accesstoken;
        }

        /// <summary>
        /// Takes the array as given, with no splitting and no filtering of empty entries.
        /// </summary>
        public FIConnector(string[] baseaddress, string companyid, string accesstoken)
        {
            this._BaseAddresses.AddRange(baseaddress);

            this.CompanyID = companyid;
            this.AccessToken = accesstoken;
        }

        /// <summary>
        /// Builds the encrypted envelope and writes it as the POST body. Headers must already be
        /// set, because they can no longer change once GetRequestStream is called. timeout is in
        /// seconds, and zero or less leaves the request's default.
        /// </summary>
        private static void PostToServer(HttpWebRequest request, int timeout, byte[] buffer, byte[] key, byte[] iv)
        {
            ClientRequestDataObject rdo = new ClientRequestDataObject();

            // Order matters: the data is compressed and then encrypted here, and the reply is
            // undone in reverse order, decrypted first and decompressed last.
            byte[] data = SecurityHelper.Compress(buffer);
            rdo.Data = SecurityHelper.AesEncrypt(data, key, iv);
            // Only the RSA-encrypted key and IV travel with the data; the plain pair stays with
            // the caller so it can decrypt the reply.
            rdo.Key = RSAEncrypt(key);
            rdo.IV = RSAEncrypt(iv);

            byte[] senddata = rdo.ToArray();

            request.Method = "POST";
            request.ContentType = "application/octet-stream";
            if (timeout > 0)
                request.Timeout = timeout * 1000;
            // ContentLength must match the bytes written below, or the request fails when the
            // stream is closed.
            request.ContentLength = senddata.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(senddata, 0, senddata.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Reads the whole body and checks the server signature over the still-encrypted Data. It
        /// then decrypts with the same key and IV that encrypted the request and decompresses. A
        /// failed check throws FIException 600018 before any decryption.
        /// </summary>
        private static byte[] ReadServerResponseData(HttpWebResponse response, byte[] key, byte[] iv)
        {
            byte[] buffer = null;
            using (Stream stream = response.GetResponseStream())
            {
                buffer = FIUtility.ReadBytesFromStream(stream);

                // Closed as soon as the body is in memory, so the parsing below does not hold the
                // connection.
                response.Close();
            }

            ServerResponseDataObject sdo = new ServerResponseDataObject();
            sdo.FromBuffer(buffer);

            if (VerifyData(sdo.Data, sdo.SignData) == false)
            {
                throw new FIException(600018, "Verify server response data failed.");
            }

            byte[] result = SecurityHelper.AesDecrypt(sdo.Data, key, iv);
            return SecurityHelper.Decompress(result);
        }

        /// <summary>
        /// Serializes the document to bytes in the encoding its declaration names; these bytes
        /// become the plain payload for Invoke.
        /// </summary>
        private static byte[] XmlToBuffer(XmlDocument doc)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                doc.Save(stream);
                stream.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Parses a decrypted reply from a read-only stream over the buffer; with a null
        /// XmlResolver, no external resources are fetched while loading.
        /// </summary>
        private static XmlDocument BufferToXml(byte[] buffer)
        {
            using (MemoryStream stream = new MemoryStream(buffer, false))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(stream);
                return doc;
            }
        }

        /// <summary>
        /// Starts a request document with a Command child that names the registry operation.
        /// </summary>
        private static XmlDocument CreateDocument(string command)
        {
            XmlDocument doc = XmlHelper.CreateXmlDocument();
            XmlHelper.AppendChildNode(doc.DocumentElement, "Command", command);

            return doc;
        }

        /// <summary>
        /// Runs once, before the first use of FIConnector, so the global HTTP settings are in place
        /// before any request is created.
        /// </summary>
        static FIConnector()
        {
            HttpServicePoint.Init();
        }

        /// <summary>
        /// Sends one encrypted request to url and returns the decrypted reply. It uses Begin/End
        /// calls polled every 10 ms so that one deadline can abort the whole exchange. The key and
        /// IV generated here are the only state linking the request to its reply.
        /// </summary>
        private static byte[] InvokeAsync(string url, string companyid, string clienttoken, int timeout, byte[] buffer)
        {
            byte[] key = null;
            byte[] iv = null;

            // A fresh key and IV for each call; the reply can only be decrypted with this pair.
            SecurityHelper.GenKeyAndIV(out key, out iv);

            ClientRequestDataObject rdo = new ClientRequestDataObject();

            byte[] data = SecurityHelper.Compress(buffer);
            rdo.Data = SecurityHelper.AesEncrypt(data, key, iv);
            rdo.Key = RSAEncrypt(key);
            rdo.IV = RSAEncrypt(iv);

            byte[] senddata = rdo.ToArray();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // clientid and clienttoken identify the caller in headers, unlike registry calls,
            // which send them inside the XML body.
            request.Headers.Add("clientid", companyid);
            request.Headers.Add("clienttoken", clienttoken);
            request.Method = "POST";
            request.ContentType = "application/octet-stream";
            if (timeout > 0)
                request.Timeout = timeout * 1000;
            request.ContentLength = senddata.Length;

            // One deadline covers getting the request stream, writing the body and waiting for the
            // response, so all three phases share the budget; with Timeout 500 the whole exchange
            // gets 500000 ms. Reading the body inside ReadServerResponseData is not polled against
            // it. If timeout is zero or less, the deadline comes from request.Timeout's existing
            // value.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(request.Timeout);
            IAsyncResult asyncresult = request.BeginGetRequestStream(null, null);
            // Polling instead of blocking lets AbortOnTimeout run between checks; each End call
            // below is reached only after its operation has completed.
            while (!asyncresult.IsCompleted)
            {
                AbortOnTimeout(request, deadline);
                System.Threading.Thread.Sleep(10);
            }

            
            using (Stream stream = request.EndGetRequestStream(asyncresult))
            {
                IAsyncResult writeasyncresult = stream.BeginWrite(senddata, 0, senddata.Length, null, null);
                while (!writeasyncresult.IsCompleted)
                {
                    AbortOnTimeout(request, deadline);
                    System.Threading.Thread.Sleep(10);
                }

                stream.EndWrite(writeasyncresult);
                stream.Flush();
            }

            IAsyncResult getresponseasyncresult = request.BeginGetResponse(null, null);
            while (!getresponseasyncresult.IsCompleted)
            {
                AbortOnTimeout(request, deadline);
                System.Threading.Thread.Sleep(10);
            }
            // EndGetResponse throws a WebException for error statuses, so no status check is made
            // before decoding.
            return ReadServerResponseData((HttpWebResponse)request.EndGetResponse(getresponseasyncresult), key, iv);
        }

        /// <summary>
        /// HttpWebRequest.Timeout does not apply to Begin/End calls: abort the request once it has passed
        /// </summary>
        private static void AbortOnTimeout(HttpWebRequest request, DateTime deadline)
        {
            if (DateTime.UtcNow < deadline)
                return;

            // Aborting makes any pending Begin call complete with an error, so nothing is left in
            // flight after the throw.
            request.Abort();
            throw new WebException("The operation has timed out.", WebExceptionStatus.Timeout);
        }

        /// <summary>
        /// Blocking variant used for registry calls. It adds 120 seconds to the caller's timeout,
        /// so the 60 passed by GetAgents becomes 180 s, or 180000 ms on the request. A status other
        /// than OK throws FIException 600019 with the status code and description.
        /// </summary>
        private static byte[] Invoke(string url, string companyid, string clienttoken, int timeout, byte[] buffer)
        {
            byte[] key = null;
            byte[] iv = null;

            SecurityHelper.GenKeyAndIV(out key, out iv);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("clientid", companyid);
            request.Headers.Add("clienttoken", clienttoken);
            PostToServer(request, timeout + 120, buffer, key, iv);

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return ReadServerResponseData(response, key, iv);
                }
                response.Close();

                throw new FIException(600019, string.Format("{0}: {1}", response.StatusCode, response.StatusDescription));
            }
        }

        /// <summary>
        /// 在指定的ServicePoint中同步执行命令
        /// </summary>
        /// <param name="cmd">命令</param>
        /// <returns>查询结果</returns>
        public QueryResult InvokeAgent(QueryCommand cmd)
        {
            // The agent's error code inside the result is not checked here; each public caller
            // checks ErrorCode itself.
            byte[] buffer = cmd.ToArray();
            // QueryUrl picks a base address at random on each read, so repeated calls can go to
            // different servers.
            byte[] resultbuffer = FIConnector.InvokeAsync(this.QueryUrl, this.CompanyID, this.AccessToken, this.Timeout, buffer);

            QueryResult result = new QueryResult();
            result.FromBuffer(resultbuffer);

            
            return result;
        }

         
        public string BaseAddress
        {
            get
            {
                // A single address is returned directly. Otherwise one is chosen at random, e.g.
                // three addresses give index 0, 1 or 2. With no addresses, Next(0) returns 0 and
                // the indexer throws ArgumentOutOfRangeException.
                if (this._BaseAddresses.Count == 1)
                    return this._BaseAddresses[0];


                int index = _Random.Next(this._BaseAddresses.Count);
                return this._BaseAddresses[index];
            }
        }

        /// <summary>
        /// Shared by all instances, so the choice of address is not tied to one connector.
        /// </summary>
        private static Random _Random = new Random();

        private string QueryUrl
        {
            get
            {
                return FIUtility.CombinURL(this.BaseAddress, "agentinvoke.ashx");
            }
        }

        private string RegUrl
        {
            get
            {
                // regagent.ashx receives the XML registry commands from GetAgents and
                // GetDbConnections.
                return FIUtility.CombinURL(this.BaseAddress, "regagent.ashx");
            }
        }

        /// <summary>
        /// 通过agentid行的连接信息查询
        /// </summary>
        /// <param name="cmd">查询命令</param>
        /// <param name="lastquerytime_utc">查询时间(UTC)</param>
        /// <returns>查询结果</returns>
        public DataTable GetDatatable(QueryCommand cmd, out DateTime lastquerytime_utc)
        {
            QueryResult result = InvokeAgent(cmd);
            if (result.ErrorCode != 0)
            {
                throw new FIException((uint)result.ErrorCode, result.ErrorMessage);
            }

            lastquerytime_utc = result.AsofTime_UTC;
            // The wire table is converted to a regular DataTable before the result is disposed.
            DataTable retdt = FIDbAccess.ConvertDataTable(result.ResultTable);
            result.Dispose();

            return retdt;
        }

        public DataTable GetDatatable(QueryCommand cmd, out DateTime lastquerytime_utc, out DataTable schematable)
        {
            schematable = null;
            // Overwrites any Reserve value already on the caller's command; this flag goes with
            // reading the schema from ResultFileName below.
            cmd.Reserve = "IncludeSchemaTable";
            QueryResult result = this.InvokeAgent(cmd);
            if (result.ErrorCode != 0)
            {
                throw new FIException((uint)result.ErrorCode, result.ErrorMessage);
            }

            lastquerytime_utc = result.AsofTime_UTC;
            // schematable stays null when no schema XML came back.
            if (!string.IsNullOrEmpty(result.ResultFileName))
            {
                schematable = FIConnector.XmlToDatatable(result.ResultFileName);
            }
            DataTable retdt = FIDbAccess.ConvertDataTable(result.ResultTable);
            result.Dispose();

            return retdt;
        }

        /// <summary>
        /// Builds a QueryCommand from the arguments and runs it through the GetDatatable overload
        /// that takes a command; Reserve is left unset.
        /// </summary>
        public DataTable GetDatatable(string agentid, string agentaccesstoken, string dbconnectionid, string sql, bool allowcache, bool istwophaseexec, out DateTime lastquerytime_utc)
        {
            QueryCommand cmd = new QueryCommand();
            cmd.AccessToken = agentaccesstoken;
            cmd.AgentID = agentid;
            cmd.DbConnectionID = dbconnectionid;
            cmd.Command = sql;
            cmd.AllowCache = allowcache;
            cmd.TwoPhaseExecute = istwophaseexec;

            return GetDatatable(cmd, out lastquerytime_utc);
        }

        /// <summary>
        /// The file name travels as a FileName element serialized into Command. The file data is
        /// read from result.FileInfo before the result is disposed.
        /// </summary>
        public FIFileData DownloadFile(string agentid, string agentaccesstoken, string dbconnectionid, string filename, bool allowcache, out DateTime lastquerytime_utc)
        {
            var doc = XmlHelper.CreateXmlDocument();

            XmlHelper.AppendChildNode(doc.DocumentElement, "FileName", filename);
    
            QueryCommand cmd = new QueryCommand();
            cmd.AccessToken = agentaccesstoken;
            cmd.AgentID = agentid;
            cmd.DbConnectionID = dbconnectionid;
            cmd.Command = doc.InnerXml;
            cmd.AllowCache = allowcache;
    
            QueryResult result = this.InvokeAgent(cmd);
            if (result.ErrorCode != 0)
            {
                throw new FIException((uint)result.ErrorCode, result.ErrorMessage);
            }

            lastquerytime_utc = result.AsofTime_UTC;
            FIFileData fileinfo = result.FileInfo;
            result.Dispose();

            return fileinfo;
        }

        /// <summary>
        /// Same as the other argument-based overload, but it routes to the schema-returning
        /// GetDatatable, which sets Reserve.
        /// </summary>
        public DataTable GetDatatable(string agentid, string agentaccesstoken, string dbconnectionid, string sql, bool allowcache, bool istwophaseexec, out DateTime lastquerytime_utc, out DataTable schematable)
        {
              
            QueryCommand cmd = new QueryCommand();
            cmd.AccessToken = agentaccesstoken;
            cmd.AgentID = agentid;
            cmd.DbConnectionID = dbconnectionid;
            cmd.Command = sql;
            cmd.AllowCache = allowcache;
            cmd.TwoPhaseExecute = istwophaseexec;

            return GetDatatable(cmd, out lastquerytime_utc, out schematable);
        }

        /// <summary>
        /// Turns schema XML text back into a DataTable. The string is written to memory as UTF-8
        /// and rewound to position 0 so the reader starts at the beginning. It is then read with
        /// DTDs prohibited and no resolver. DataTable.ReadXml needs the XML to carry its own
        /// schema.
        /// </summary>
        private static DataTable XmlToDatatable(string xmlstr)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8))
                {
                    writer.Write(xmlstr);
                    writer.Flush();
                    stream.Position = 0;
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    using (XmlReader xmlreader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    {
                        DataTable retdt = new DataTable();
                        retdt.ReadXml(xmlreader);
                        return retdt;
                    }
                }
            }
        }

        /// <summary>
        /// 查询数据管道上的数据库对象
        /// </summary>
        /// <param name="agentid">Agent ID</param>
        /// <param name="agentaccesstoken">Agent访问令牌</param>
        /// <param name="dbconnectionid">数据库连接ID</param>
        /// <returns>读取数据库对象问题</returns>
        public KeyValuePair<string, string>[] GetDatabaseObjects(string agentid, string agentaccesstoken, string dbconnectionid)
        {
            QueryCommand cmd = new QueryCommand();
            cmd.AgentID = agentid;
            cmd.AccessToken = agentaccesstoken;
            cmd.DbConnectionID = dbconnectionid;
            // The command is the fixed name _GetDbObjects_ rather than SQL. The reply is read
            // through NAME and TYPE columns, and a missing column makes the row indexer throw.
            cmd.Command = "_GetDbObjects_";
            cmd.AllowCache = true;    // 允许使用缓存
            QueryResult result = InvokeAgent(cmd);

            if (result.ErrorCode != 0)
            {
                throw new FIException((uint)result.ErrorCode, result.ErrorMessage);
            }

            // No table means no objects: an empty array, not null.
            if (result.ResultTable == null)
                return new KeyValuePair<string, string>[0];


            DataTable dt = FIDbAccess.ConvertDataTable(result.ResultTable);
            result.Dispose();
            List<KeyValuePair<string, string>> names = new List<KeyValuePair<string, string>>(dt.Rows.Count);
            foreach (DataRow dr in dt.Rows)
            {
                string name = dr["NAME"].ToString();
                string type = dr["TYPE"].ToString();
                // The comparison ignores case: "U" or "table" become Table, and any other type,
                // e.g. "V" or an empty string, becomes View. Duplicate names are kept.
                if (string.Compare(type, "U", true) == 0 || string.Compare(type, "Table", true) == 0)
                    type = "Table";
                else
                    type = "View";

                KeyValuePair<string, string> kv = new KeyValuePair<string, string>(name, type);
                names.Add(kv);
            }

            return names.ToArray();
        }

        /// <summary>
        /// 获取指定表的数据库定义
        /// </summary>
        /// <param name="agentid">Agent ID</param>
        /// <param name="agentaccesstoken">Agent访问令牌</param>
        /// <param name="dbconnectionid">数据库连接ID</param>
        /// <param name="tablename">表名</param>
        /// <returns>读取指定表的数据库定义</returns>
        public DataTable GetSchemaTable(string agentid, string agentaccesstoken, string dbconnectionid, string tablename)
        {
            QueryCommand cmd = new QueryCommand();
            cmd.AgentID = agentid;
            cmd.AccessToken = agentaccesstoken;
            cmd.DbConnectionID = dbconnectionid;
            // The table name travels in Reserve, not Command; null is returned when the agent
            // sends no table.
            cmd.Command = "_GETSchemaTable_";
            cmd.Reserve = tablename;
            cmd.AllowCache = true;    // 允许使用缓存

            QueryResult result = InvokeAgent(cmd);

            if (result.ErrorCode != 0)
            {
                throw new FIException((uint)result.ErrorCode, result.ErrorMessage);
            }

            if (result.ResultTable == null)
                return null;

            DataTable dt = FIDbAccess.ConvertDataTable(result.ResultTable);
            result.Dispose();

            
            return dt;
        }

        public LdapUserInfo LdapAuthenticate(string agentid, string agentaccesstoken, string username, string password, string searchpath)
        {
            QueryCommand cmd = new QueryCommand();
            cmd.AccessToken = agentaccesstoken;
            // The DbConnectionID slot carries the operation name LdapUserAuthenticate instead of a
            // database connection id.
            cmd.DbConnectionID = "LdapUserAuthenticate";
            cmd.AgentID = agentid;
            cmd.AllowCache = false;    // 因为涉及到时间，不能使用缓存

            // The credentials and search path are sent as child elements of an XML document whose
            // InnerXml becomes the command text.
            XmlDocument doc = XmlHelper.CreateXmlDocument();
            XmlHelper.AppendChildNode(doc.DocumentElement, "UserName", username);
            XmlHelper.AppendChildNode(doc.DocumentElement, "Password", password);
            XmlHelper.AppendChildNode(doc.DocumentElement, "SearchPath", searchpath);

            cmd.Command = doc.InnerXml;

            QueryResult result = InvokeAgent(cmd);

            if (result.ErrorCode != 0)
            {
                throw new FIException((uint)result.ErrorCode, result.ErrorMessage);
            }

            // Returns null when there is no table or no rows; otherwise only the first row is
            // mapped.
            if (result.ResultTable == null)
                return null;

            DataTable dt = FIDbAccess.ConvertDataTable(result.ResultTable);
            result.Dispose();
            if (dt.Rows.Count == 0)
                return null;

            return ConvertToLdapUserInfo(dt.Rows[0]);
        }

        public LdapUserInfo[] SearchLdapUsers(string agentid, string agentaccesstoken, string username)
        {
            QueryCommand cmd = new QueryCommand();
            cmd.AccessToken = agentaccesstoken;
            // LdapUserSearch selects the operation, and the user name is sent as the raw command
            // text.
            cmd.DbConnectionID = "LdapUserSearch";
            cmd.AgentID = agentid;
            cmd.AllowCache = false;    // 因为涉及到时间，不能使用缓存

            cmd.Command = username;

            QueryResult result = InvokeAgent(cmd);

            if (result.ErrorCode != 0)
            {
                throw new FIException((uint)result.ErrorCode, result.ErrorMessage);
            }

            // No table and no rows both give an empty array; every row becomes one LdapUserInfo.
            if (result.ResultTable == null)
                return new LdapUserInfo[0];

            DataTable dt = FIDbAccess.ConvertDataTable(result.ResultTable);
            result.Dispose();
            if (dt.Rows.Count == 0)
                return new LdapUserInfo[0];

            List<LdapUserInfo> li = new List<LdapUserInfo>();
            foreach (DataRow dr in dt.Rows)
            {
                li.Add(FIConnector.ConvertToLdapUserInfo(dr));
            }

            return li.ToArray();
        }


        /// <summary>
        /// Null or DBNull falls back to the default; any other value uses ToString.
        /// </summary>
        private static string GetFieldString(object obj, string defaultvalue)
        {
            if (obj == null || Convert.IsDBNull(obj))
                return defaultvalue;

            return obj.ToString();
        }

        /// <summary>
        /// Null, DBNull or a value that Convert.ToInt32 rejects all fall back to the default, e.g.
        /// "1" gives 1 and "yes" gives the default.
        /// </summary>
        private static int GetFieldInt(object obj, int defaultvalue)
        {
            if (obj == null || Convert.IsDBNull(obj))
                return defaultvalue;

            try
            {
                return Convert.ToInt32(obj);
            }
            catch
            {
                return defaultvalue;
            }
        }

        /// <summary>
        /// The first nine columns must exist, because the DataRow indexer throws for an unknown
        /// column. The last five are read only when present, so replies without them still map.
        /// </summary>
        private static LdapUserInfo ConvertToLdapUserInfo(DataRow dr)
        {
            LdapUserInfo info = new LdapUserInfo();
            info.ObjectGuid = GetFieldString(dr["ObjectGuid"], string.Empty);
            info.ID = GetFieldString(dr["ID"], string.Empty);
            info.DisplayName = GetFieldString(dr["DisplayName"], string.Empty);
            info.Name = GetFieldString(dr["Name"], string.Empty);
            info.MemberOf = GetFieldString(dr["MemberOf"], string.Empty);
            info.OU = GetFieldString(dr["OU"], string.Empty);
            info.DistinguishedName = GetFieldString(dr["DistinguishedName"], string.Empty);
            // Any integer above zero counts as true, so 1 gives Enabled true, while 0, DBNull or
            // non-numeric text give false.
            info.Enabled = GetFieldInt(dr["Enabled"], 0) > 0;
            info.Locked = GetFieldInt(dr["Locked"], 0) > 0;

            if (dr.Table.Columns.Contains("UserPrincipalName"))
                info.UserPrincipalName = GetFieldString(dr["UserPrincipalName"], string.Empty);

            if (dr.Table.Columns.Contains("SAMAccountName"))
                info.SAMAccountName = GetFieldString(dr["SAMAccountName"], string.Empty);

            if (dr.Table.Columns.Contains("FirstName"))
                info.FirstName = GetFieldString(dr["FirstName"], string.Empty);

            if (dr.Table.Columns.Contains("LastName"))
                info.LastName = GetFieldString(dr["LastName"], string.Empty);

            if (dr.Table.Columns.Contains("CN"))
                info.CN = GetFieldString(dr["CN"], string.Empty);

            return info;
        }

        /// <summary>
        /// Same as the five-argument overload with an empty search path.
        /// </summary>
        public LdapUserInfo LdapAuthenticate(string agentid, string agentaccesstoken, string username, string password)
        {
            return this.LdapAuthenticate(agentid, agentaccesstoken, username, password, string.Empty);
        }

        /// <summary>
        /// Matches names without regard to case, so "AGENT" and "agent" compare equal.
        /// </summary>
        private static bool IsEqual(string a, string b)
        {
            return string.Compare(a, b, true) == 0;
        }

        /// <summary>
        /// Lists agents from the registry endpoint. The company id and token go inside the XML
        /// body, the header values are empty, and Invoke gets 60 seconds plus its own 120.
        /// </summary>
        public AgentInfo[] GetAgents()
        {
            XmlDocument doc = CreateDocument("getavailableagents");
            XmlHelper.AppendChildNode(doc.DocumentElement, "companyid", this.CompanyID);
            XmlHelper.AppendChildNode(doc.DocumentElement, "token", this.AccessToken);

            byte[] buffer = XmlToBuffer(doc);
            // The decrypted reply is parsed as XML, and its Error element is checked before any
            // agent is read.
            XmlDocument retdoc = BufferToXml(Invoke(RegUrl, string.Empty, string.Empty, 60, buffer));

            KeyValuePair<int, string> err = ParseError(retdoc);
            if (err.Key != 0)
            {
                // err.Key is an int, so a negative code such as -1 becomes 4294967295 after the
                // unchecked cast.
                throw new FIException((uint)err.Key, err.Value);
            }

            List<AgentInfo> agents = new List<AgentInfo>();
            // Only top-level agent elements count; other elements, including Error, are skipped,
            // and an unknown child element leaves its property unset.
            foreach (XmlNode node in retdoc.DocumentElement)
            {
                if (IsEqual(node.Name, "agent"))
                {
                    AgentInfo ai = new AgentInfo();
                    foreach (XmlNode subnode in node.ChildNodes)
                    {
                        if (IsEqual(subnode.Name, "ID"))
                            ai.ID = subnode.InnerText;
                        else if (IsEqual(subnode.Name, "Name"))
                            ai.Name = subnode.InnerText;
                        else if (IsEqual(subnode.Name, "OrganizationName"))
                            ai.OrganizationName = subnode.InnerText;
                        else if (IsEqual(subnode.Name, "Notes"))
                            ai.Notes = subnode.InnerText;
                    }

                    agents.Add(ai);
                }
            }

            return agents.ToArray();
        }

        /// <summary>
        /// Same registry exchange as GetAgents, with an added agentid element; the reply is read
        /// from connection elements.
        /// </summary>
        public AgentDbConnectionInfo[] GetDbConnections(string agentid)
        {
            XmlDocument doc = CreateDocument("GetDbConnections");
            XmlHelper.AppendChildNode(doc.DocumentElement, "companyid", this.CompanyID);
            XmlHelper.AppendChildNode(doc.DocumentElement, "agentid", agentid);
            XmlHelper.AppendChildNode(doc.DocumentElement, "token", this.AccessToken);

            byte[] buffer = XmlToBuffer(doc);
            XmlDocument retdoc = BufferToXml(Invoke(RegUrl, string.Empty, string.Empty, 60, buffer));

            KeyValuePair<int, string> err = ParseError(retdoc);
            if (err.Key != 0)
            {
                throw new FIException((uint)err.Key, err.Value);
            }

            List<AgentDbConnectionInfo> dbs = new List<AgentDbConnectionInfo>();
            foreach (XmlNode node in retdoc.DocumentElement)
            {
                if (IsEqual(node.Name, "connection"))
                {
                    AgentDbConnectionInfo ai = new AgentDbConnectionInfo();
                    foreach (XmlNode subnode in node.ChildNodes)
                    {
                        if (IsEqual(subnode.Name, "ID"))
                            ai.ID = subnode.InnerText;
                        else if (IsEqual(subnode.Name, "Name"))
                            ai.Name = subnode.InnerText;
                        else if (IsEqual(subnode.Name, "DbType"))
                            ai.DatabaseType = (DatabaseTypes)Convert.ToInt32(subnode.InnerText);
                        else if (IsEqual(subnode.Name, "ConnectionType"))
                            ai.ConnectionType = (ConnectionTypes)Convert.ToInt32(subnode.InnerText);
                        else if (IsEqual(subnode.Name, "Notes"))
                            ai.Notes = subnode.InnerText;
                    }

                    dbs.Add(ai);
                }
            }


            return dbs.ToArray();
        }

        /// <summary>
        /// Looks only at the first Error child of the root and returns its Code and Message.
        /// &lt;Error&gt;&lt;Code&gt;7&lt;/Code&gt;&lt;Message&gt;x&lt;/Message&gt;&lt;/Error&gt;
        /// gives (7, "x"). No Error element gives (0, ""), which callers read as success; an Error
        /// without a Code also gives 0 and is treated as success. Non-numeric Code text makes
        /// int.Parse throw.
        /// </summary>
        private static KeyValuePair<int, string> ParseError(XmlDocument doc)
        {
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (IsEqual(node.Name, "Error"))
                {
                    int errcode = 0;
                    string errmsg = string.Empty;
                    foreach (XmlNode item in node.ChildNodes)
                    {
                        if (IsEqual(item.Name, "Code"))
                            errcode = int.Parse(item.InnerText);
                        else if (IsEqual(item.Name, "Message"))
                            errmsg = item.InnerText;
                    }

                    return new KeyValuePair<int, string>(errcode, errmsg);
                }
            }

            return new KeyValuePair<int, string>(0, string.Empty);
        }

    }
}
