/*
 * End-to-end tests that drive the client connector against a hub started in-process. The hub is
 * configured from the sample settings and listens on two loopback ports. One HubFixture instance
 * is shared by all tests in HubTests, so the hub starts once and is disposed after the last test.
 * Each test calls one connector operation: listing agents and connections, SQL queries with
 * parameters or a schema table, table listings and column descriptions, file download, and
 * directory login and search. Each checks both the returned data and the error codes that surface
 * as FIException. A final test serves a single reply from a bare HttpListener to check how the
 * connector treats a response it cannot verify.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;
using Zenlanix;
using Zenlanix.Data.Connector.Client;
using Zenlanix.Data.Connector.DataObjects;

namespace Zenlanix.Data.Connector.Tests
{
    /// <summary>
    /// Starts the hub stand-in with its sample settings on two free loopback ports.
    /// </summary>
    public class HubFixture : IDisposable
    {
        public readonly AgentHub.Hub Hub;
        public readonly string Address1, Address2;
        /// <summary>
        /// The sample folder is copied next to the test assembly and holds hub.xml and the files
        /// folder used by the download test.
        /// </summary>
        public static readonly string Sample = Path.Combine(Path.GetDirectoryName(typeof(HubFixture).Assembly.Location), "sample");

        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back and released so that the hub
        /// can bind it. The returned prefix ends in a slash because HttpListener prefixes require
        /// one.
        /// </summary>
        public static string FreeAddress()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        public HubFixture()
        {
            Address1 = FreeAddress();
            Address2 = FreeAddress();
            Hub = new AgentHub.Hub(Path.Combine(Sample, "hub.xml"));
            // The hub serves on both addresses, and tests reach it through a connector that knows
            // both.
            Hub.Start(Address1, Address2);
        }

        public void Dispose()
        {
            Hub.Dispose();
        }
    }

    public class HubTests : IClassFixture<HubFixture>
    {
        private readonly HubFixture _Hub;
        private readonly FIConnector _Connector;

        public HubTests(HubFixture hub)
        {
            _Hub = hub;
            // Both addresses go into one connection string separated by a semicolon. The last two
            // arguments are the credentials the sample settings accept;
            // RefusedTokensBecomeFIException swaps in a wrong token.
            _Connector = new FIConnector(hub.Address1 + ";" + hub.Address2, "demo", "demo-token");
        }

        /// <summary>
        /// Runs a query against the sales connection of agent1 with both boolean options off,
        /// returning the table and the time reported with it.
        /// </summary>
        private DataTable Query(string sql, out DateTime time)
        {
            return _Connector.GetDatatable("agent1", "agent1-token", "sales", sql, false, false, out time);
        }

        [Fact]
        public void ListsAgentsOverEitherAddress()
        {
            // The call is repeated four times and must give the same two agents every time,
            // whichever address answers.
            for (int i = 0; i < 4; i++)
            {
                AgentInfo[] agents = _Connector.GetAgents();
                Assert.Equal(new[] { "agent1", "agent2" }, Array.ConvertAll(agents, a => a.ID));
                Assert.Equal("Head office", agents[0].Name);
                Assert.Equal("Demo Co", agents[0].OrganizationName);
                Assert.Equal("Sample agent", agents[0].Notes);
            }
            // Checks that after connector calls the process-wide protocol setting does not include
            // SSL 3.
            Assert.False(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3));
        }

        [Fact]
        public void ListsAgentConnections()
        {
            // Connections come back in configuration order. Agent2 has none and returns an empty
            // array rather than null.
            AgentDbConnectionInfo[] connections = _Connector.GetDbConnections("agent1");
            Assert.Equal(new[] { "sales", "reports" }, Array.ConvertAll(connections, c => c.ID));
            Assert.Equal(DatabaseTypes.Other, connections[0].DatabaseType);
            Assert.Equal(ConnectionTypes.ODBC, connections[0].ConnectionType);
            Assert.Equal(ConnectionTypes.Excel, connections[1].ConnectionType);
            Assert.Equal("Reports", connections[1].Name);
            Assert.Empty(_Connector.GetDbConnections("agent2"));
        }

        [Fact]
        public void RunsSqlWithTypedColumnsAndParameters()
        {
            DateTime time;
            // The ID column arrives as long, and a missing Region arrives as DBNull. The reported
            // time must lie within a minute of the current UTC time.
            DataTable dt = Query("SELECT ID, Customer, Region FROM Orders ORDER BY ID", out time);
            Assert.Equal(4, dt.Rows.Count);
            Assert.Equal(typeof(long), dt.Columns["ID"].DataType);
            Assert.Equal("Fabrikam", dt.Rows[1]["Customer"]);
            Assert.Equal(DBNull.Value, dt.Rows[3]["Region"]);
            Assert.True((DateTime.UtcNow - time).TotalMinutes < 1);

            QueryCommand cmd = new QueryCommand();
            cmd.AgentID = "agent1";
            cmd.AccessToken = "agent1-token";
            cmd.DbConnectionID = "sales";
            cmd.Command = "SELECT Customer FROM Orders WHERE Region = @region AND Amount > @amount ORDER BY ID";
            cmd.Parameters.Add(new QueryParam("@region", "North", QueryPramTypes.String));
            // The amount is sent as text tagged Float, and only one row satisfies both conditions.
            cmd.Parameters.Add(new QueryParam("@amount", "100", QueryPramTypes.Float));
            dt = _Connector.GetDatatable(cmd, out time);
            Assert.Equal("Contoso", Assert.Single(dt.Rows.Cast<DataRow>())["Customer"]);

            // A failing statement becomes FIException carrying the hub's query error code and the
            // database's message text.
            FIException e = Assert.Throws<FIException>(() => Query("SELECT * FROM Missing", out time));
            Assert.Equal(AgentHub.Hub.ERR_QUERY, e.ErrorCode);
            Assert.Contains("no such table", e.Message);
        }

        [Fact]
        public void RunsSqlWithSchemaTable()
        {
            DateTime time;
            DataTable schema;
            // This overload also returns a schema table with one row per result column, named in
            // the ColumnName column.
            DataTable dt = _Connector.GetDatatable("agent1", "agent1-token", "sales", "SELECT * FROM NorthOrders", false, false, out time, out schema);
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(new[] { "ID", "Customer", "Amount" }, schema.Rows.Cast<DataRow>().Select(r => r["ColumnName"]).ToArray());
        }

        [Fact]
        public void ListsTablesAndViews()
        {
            KeyValuePair<string, string>[] objects = _Connector.GetDatabaseObjects("agent1", "agent1-token", "sales");
            // Each entry pairs an object name with its kind, and the expected order is exact: the
            // view comes before the table.
            Assert.Equal(new[] { new KeyValuePair<string, string>("NorthOrders", "View"), new KeyValuePair<string, string>("Orders", "Table") }, objects);
        }

        [Fact]
        public void DescribesTableColumns()
        {
            DataTable dt = _Connector.GetSchemaTable("agent1", "agent1-token", "sales", "Orders");
            // The column description uses lowercase name and type columns, one row per table
            // column in declaration order.
            Assert.Equal(new[] { "ID", "Customer", "Region", "Amount", "OrderDate" }, dt.Rows.Cast<DataRow>().Select(r => r["name"]).ToArray());
            Assert.Equal("TEXT", dt.Rows[1]["type"]);
        }

        [Fact]
        public void DownloadsFile()
        {
            DateTime time;
            // The downloaded bytes must equal the sample file exactly, and both timestamps must
            // match the file's with zero tolerance.
            FIFileData file = _Connector.DownloadFile("agent1", "agent1-token", "reports", "sales.csv", false, out time);
            string path = Path.Combine(HubFixture.Sample, "files", "sales.csv");
            Assert.Equal(File.ReadAllBytes(path), file.Data);
            Assert.Equal("sales.csv", file.Name);
            Assert.Equal("Excel", file.ConnectionType);
            Assert.Equal(File.GetLastWriteTimeUtc(path), file.LastWritetime_Utc, TimeSpan.Zero);
            Assert.Equal(File.GetCreationTimeUtc(path), file.CreationTime_Utc, TimeSpan.Zero);

            // A file name the agent cannot find yields the hub's file error code.
            FIException e = Assert.Throws<FIException>(() => _Connector.DownloadFile("agent1", "agent1-token", "reports", "missing.csv", false, out time));
            Assert.Equal(AgentHub.Hub.ERR_FILE, e.ErrorCode);
        }

        [Fact]
        public void AuthenticatesDirectoryUser()
        {
            LdapUserInfo user = _Connector.LdapAuthenticate("agent1", "agent1-token", "alice", "alice-pw");
            Assert.Equal("Alice Smith", user.DisplayName);
            Assert.Equal("alice@demo.local", user.UserPrincipalName);
            Assert.True(user.Enabled);
            Assert.False(user.Locked);

            // The extra argument limits the login to one organisational unit. A user there can log
            // in even while disabled and locked, and the flags are reported as they are stored.
            user = _Connector.LdapAuthenticate("agent1", "agent1-token", "alan", "alan-pw", "OU=Warehouse,DC=demo,DC=local");
            Assert.Equal("1002", user.ID);
            Assert.False(user.Enabled);
            Assert.True(user.Locked);

            // A wrong password, or a valid user outside the given unit, returns null instead of
            // throwing.
            Assert.Null(_Connector.LdapAuthenticate("agent1", "agent1-token", "alice", "wrong"));
            Assert.Null(_Connector.LdapAuthenticate("agent1", "agent1-token", "alice", "alice-pw", "OU=Warehouse,DC=demo,DC=local"));
        }

        [Fact]
        public void SearchesDirectoryUsers()
        {
            // The uppercase search text matches lowercase names, and results come back in a fixed
            // order. Text with no match gives an empty array.
            LdapUserInfo[] users = _Connector.SearchLdapUsers("agent1", "agent1-token", "AL");
            Assert.Equal(new[] { "alice", "alan" }, Array.ConvertAll(users, u => u.Name));
            Assert.Equal("CN=Alan Brown,OU=Warehouse,DC=demo,DC=local", users[1].DistinguishedName);
            Assert.Empty(_Connector.SearchLdapUsers("agent1", "agent1-token", "zzz"));
        }

        [Fact]
        public void RefusedTokensBecomeFIException()
        {
            // A wrong connector token and a wrong agent token both map to the same token error
            // code.
            FIConnector connector = new FIConnector(_Hub.Address1, "demo", "wrong");
            Assert.Equal(AgentHub.Hub.ERR_TOKEN, Assert.Throws<FIException>(() => connector.GetAgents()).ErrorCode);
            Assert.Equal(AgentHub.Hub.ERR_TOKEN, Assert.Throws<FIException>(() => _Connector.GetDatabaseObjects("agent1", "wrong", "sales")).ErrorCode);
        }

        [Fact]
        public void UnverifiedReplyBecomesFIException()
        {
            string address = HubFixture.FreeAddress();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(address);
                listener.Start();
                // Answers exactly one request with a serialised response whose data and signature
                // are zero-filled arrays. The connector must reject it with the error code checked
                // below.
                listener.BeginGetContext(ar =>
                {
                    HttpListenerContext context = listener.EndGetContext(ar);
                    ServerResponseDataObject sdo = new ServerResponseDataObject();
                    sdo.Data = new byte[32];
                    sdo.SignData = new byte[256];
                    byte[] body = sdo.ToArray();
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }, null);

                FIConnector connector = new FIConnector(address, "demo", "demo-token");
                Assert.Equal(600018u, Assert.Throws<FIException>(() => connector.GetAgents()).ErrorCode);
            }
        }
    }
}
