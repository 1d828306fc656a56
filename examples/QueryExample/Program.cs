/*
 * Command-line example that builds one connector from the hub address, company id and token, then
 * prints three tab-separated listings in turn. Each call goes through that same connector: the
 * agent list, the connections of the agent named by the fourth argument, and the column names and
 * rows returned for the SQL text run on the given connection.
 */
using System;
using System.Data;
using System.Linq;
using Zenlanix.Data.Connector.Client;

namespace QueryExample
{
    /// <summary>
    /// Prints the company's agents, one agent's connections, and the rows of a SQL statement run on one of them.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // All seven arguments are positional and any extras are ignored; with fewer than
            // seven, usage goes to stderr and the exit code is 1.
            if (args.Length < 7)
            {
                Console.Error.WriteLine("usage: mono QueryExample.exe <hub address(es)> <company id> <token> <agent id> <agent token> <connection id> <sql>");
                return 1;
            }

            FIConnector connector = new FIConnector(args[0], args[1], args[2]);

            Console.WriteLine("Agents:");
            foreach (AgentInfo agent in connector.GetAgents())
            {
                Console.WriteLine("  {0}\t{1}\t{2}", agent.ID, agent.Name, agent.OrganizationName);
            }

            Console.WriteLine("Connections of {0}:", args[3]);
            foreach (AgentDbConnectionInfo connection in connector.GetDbConnections(args[3]))
            {
                Console.WriteLine("  {0}\t{1}\t{2}", connection.ID, connection.Name, connection.ConnectionType);
            }

            DateTime time;
            DataTable table = connector.GetDatatable(args[3], args[4], args[5], args[6], false, false, out time);
            Console.WriteLine("Rows (as of {0:u}):", time);
            // The header lists column names in table order, which is the order of each row's
            // ItemArray below.
            Console.WriteLine("  " + string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow row in table.Rows)
            {
                // string.Join calls ToString on each cell, so a DBNull cell prints as an empty
                // field and a byte[] cell prints as its type name.
                Console.WriteLine("  " + string.Join("\t", row.ItemArray));
            }

            return 0;
        }
    }
}
