using System;
using System.Data;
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
            Hub = new AgentHub.Hub(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample", "hub.xml"));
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
            _Connector = new FIConnector(hub.Address1 + ";" + hub.Address2, "demo", "demo-token");
        }

        [Fact]
        public void Smoke()
        {
            AgentInfo[] agents = _Connector.GetAgents();
            Assert.Equal(2, agents.Length);
            DateTime time;
            DataTable dt = _Connector.GetDatatable("agent1", "agent1-token", "sales", "SELECT * FROM Orders", false, false, out time);
            foreach (DataColumn c in dt.Columns) Console.WriteLine(c.ColumnName + " " + c.DataType);
            Assert.Equal(4, dt.Rows.Count);
        }
    }
}
