/*
 * Round-trip tests for the connector's data objects. Each test fills an object and serialises it,
 * either as binary through ToArray and FromBuffer or as XML through ToXml, ToString and FromXml.
 * It then reads the result into a fresh instance and compares member by member or by the XML text.
 * Tables travel wrapped in FIDataTable and are turned back with FIDbAccess.ConvertDataTable before
 * being compared with a newly built sample. Further tests check defaults and edge cases: null
 * members that stay null, values kept when the input lacks them, Reserve XML overriding file
 * details, and length prefixes that run past the end of the buffer.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;
using Zenlanix.Data.Connector.Client;
using Zenlanix.Data.Connector.DataObjects;
using Zenlanix.DataAccess;
using Zenlanix.ServiceModel;

namespace Zenlanix.Data.Connector.Tests
{
    public class LdapUserInfoTests
    {
        [Fact]
        public void WritesAndReadsBackXml()
        {
            // Every value differs from its default, so any field that failed to round-trip would
            // show up. Locked is false here, while the reader below starts with it set to true.
            LdapUserInfo user = new LdapUserInfo { ObjectGuid = "g", ID = "7", DisplayName = "Alice Smith", Name = "alice", MemberOf = "CN=Sales",
                OU = "Sales", DistinguishedName = "CN=Alice", UserPrincipalName = "alice@demo", SAMAccountName = "alice1", FirstName = "Alice",
                LastName = "Smith", CN = "Alice S", Enabled = true, Locked = false };

            // Starting Locked at true proves that FromXml overwrites a field with the value it
            // reads, rather than only setting it when the value is true.
            LdapUserInfo fromnode = new LdapUserInfo { Locked = true };
            // ToXml returns a document whose root holds an LdapUser element, and the node overload
            // of FromXml reads that element.
            fromnode.FromXml(user.ToXml().DocumentElement.SelectSingleNode("LdapUser"));
            LdapUserInfo fromstring = new LdapUserInfo();
            fromstring.FromXml(user.ToString());

            foreach (LdapUserInfo read in new[] { fromnode, fromstring })
            {
                // GetFields returns public fields only, so this compares each public field of the
                // original with both read-back copies. Any member declared as a property is not
                // checked by this loop.
                foreach (var field in typeof(LdapUserInfo).GetFields())
                {
                    Assert.Equal(field.GetValue(user), field.GetValue(read));
                }
            }
        }

        [Fact]
        public void DocumentWithoutUserKeepsValues()
        {
            LdapUserInfo user = new LdapUserInfo { Name = "alice", Enabled = true };
            // The Name element sits under Other, not under a user element, so it must not be
            // picked up. With no user element, the existing values stay as they were.
            user.FromXml("<Root><Other><Name>bob</Name></Other></Root>");
            Assert.Equal("alice", user.Name);
            Assert.True(user.Enabled);
        }
    }

    public class WireObjectTests
    {
        /// <summary>
        /// The eight columns cover each value type the wire format has to carry. The second row
        /// puts DBNull in the nullable columns and NaN in the double column.
        /// </summary>
        private static DataTable SampleTable()
        {
            DataTable dt = new DataTable("Sample");
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Big", typeof(long));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Price", typeof(decimal));
            dt.Columns.Add("Rate", typeof(double));
            dt.Columns.Add("When", typeof(DateTime));
            dt.Columns.Add("Flag", typeof(bool));
            dt.Columns.Add("Blob", typeof(byte[]));
            // 1L << 40 is 1,099,511,627,776, which is beyond the int range, so a long stored in 32
            // bits would come back different.
            dt.Rows.Add(1, 1L << 40, "one", 1.25m, 0.1, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), true, new byte[] { 1, 2 });
            // Double.Equals treats two NaN values as equal, so the item-array comparison passes as
            // long as NaN survives the round trip.
            dt.Rows.Add(2, -5L, DBNull.Value, -3m, double.NaN, DBNull.Value, false, DBNull.Value);
            return dt;
        }

        /// <summary>
        /// Compares the table name, the column names with their types in order, the row count and
        /// every row's values. Column order matters because rows are compared as item arrays.
        /// </summary>
        private static void AssertSameTable(DataTable expected, DataTable actual)
        {
            Assert.Equal(expected.TableName, actual.TableName);
            Assert.Equal(expected.Columns.Cast<DataColumn>().Select(c => c.ColumnName + ":" + c.DataType),
                actual.Columns.Cast<DataColumn>().Select(c => c.ColumnName + ":" + c.DataType));
            Assert.Equal(expected.Rows.Count, actual.Rows.Count);
            for (int i = 0; i < expected.Rows.Count; i++)
            {
                Assert.Equal(expected.Rows[i].ItemArray, actual.Rows[i].ItemArray);
            }
        }

        [Fact]
        public void QueryCommandRoundTripsWithParameters()
        {
            // AllowCache false and TwoPhaseExecute true make both bool states appear in the
            // serialised form.
            QueryCommand cmd = new QueryCommand { AgentID = "a", DbConnectionID = "c", AccessToken = "t", Command = "SELECT 1", Reserve = "r",
                MaxRows = 10, TwoPhaseExecute = true, AllowCache = false };
            // Only the first parameter sets Reserve. The second must come back with an empty or
            // null Reserve, as the empty slot in the expected string shows.
            cmd.Parameters.Add(new QueryParam("@p", "2026-01-01", QueryPramTypes.Datetime) { Reserve = "x" });
            cmd.Parameters.Add(new QueryParam("@q", "5", QueryPramTypes.Integer));

            QueryCommand read = new QueryCommand();
            read.FromBuffer(cmd.ToArray());
            // Comparing the XML text of the two commands checks every scalar member at once.
            Assert.Equal(cmd.ToString(), read.ToString());
            Assert.Equal(new[] { "@p|2026-01-01|x|Datetime", "@q|5||Integer" },
                read.Parameters.Select(p => p.Name + "|" + p.Value + "|" + p.Reserve + "|" + p.ParamType));

            // Pins the XML layout: the bool is written as False, the parameter type by its enum
            // name, and one Param element per parameter under Parameters.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(cmd.ToString());
            Assert.Equal("False", doc.SelectSingleNode("/Root/AllowCache").InnerText);
            Assert.Equal("Datetime", doc.SelectSingleNode("/Root/Parameters/Param/ParamType").InnerText);
            Assert.Equal(2, doc.SelectNodes("/Root/Parameters/Param").Count);
        }

        [Fact]
        public void QueryResultRoundTripsFromBothForms()
        {
            QueryResult result = new QueryResult { ErrorCode = 3, ErrorMessage = "m", ErrorDetail = "d", Reserve = "", ResultFileName = "f.xls",
                AsofTime_UTC = new DateTime(2026, 5, 6), ResultTable = new FIDataTable(SampleTable()), ResultFile = new byte[] { 9, 8, 7 } };

            // This is the second encoding: writing into a caller's BinaryWriter must give bytes
            // that FromBuffer reads the same way as the ToArray output.
            byte[] writerform;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(stream, Encoding.UTF8))
            {
                result.ToArray(bw);
                // Flushing before taking the stream contents makes sure nothing is left buffered
                // in the writer.
                bw.Flush();
                writerform = stream.ToArray();
            }

            foreach (byte[] buffer in new[] { result.ToArray(), writerform })
            {
                QueryResult read = new QueryResult();
                read.FromBuffer(buffer);
                Assert.Equal(3, read.ErrorCode);
                Assert.Equal("m", read.ErrorMessage);
                Assert.Equal("d", read.ErrorDetail);
                Assert.Equal("f.xls", read.ResultFileName);
                Assert.Equal(result.AsofTime_UTC, read.AsofTime_UTC);
                Assert.Equal(result.ResultFile, read.ResultFile);
                // The decoded table is compared with a newly built sample, so the check does not
                // rely on the instance that was serialised.
                AssertSameTable(SampleTable(), FIDbAccess.ConvertDataTable(read.ResultTable));
            }

            // A default QueryResult round-trips with a null table and a null file, not empty ones.
            QueryResult empty = new QueryResult();
            empty.FromBuffer(new QueryResult().ToArray());
            Assert.Null(empty.ResultTable);
            Assert.Null(empty.ResultFile);
        }

        [Fact]
        public void FileInfoAndExcelCheckFollowReserve()
        {
            // With Reserve unset, FileInfo takes its name from ResultFileName and reports Excel,
            // and an .xls name with a non-empty file counts as Excel.
            QueryResult result = new QueryResult { ResultFileName = "a.xls", ResultFile = new byte[] { 1 } };
            Assert.True(result.IsExcelFile);
            Assert.Equal("a.xls", result.FileInfo.Name);
            Assert.Equal("Excel", result.FileInfo.ConnectionType);

            // Once Reserve holds this XML, the name, connection type and both times come from it.
            // The time elements are lowercase and their numbers are read as ticks, so 100 becomes
            // a DateTime of 100 ticks.
            result.Reserve = "<Root><FileName>b.txt</FileName><connectiontype>ODBC</connectiontype><createtime_utc>100</createtime_utc>"
                + "<lastwritetime_utc>200</lastwritetime_utc></Root>";
            Assert.False(result.IsExcelFile);
            FIFileData info = result.FileInfo;
            Assert.Equal("b.txt", info.Name);
            Assert.Equal("ODBC", info.ConnectionType);
            Assert.Equal(100, info.CreationTime_Utc.Ticks);
            Assert.Equal(200, info.LastWritetime_Utc.Ticks);
            // Same rather than Equal: FileInfo hands out the ResultFile array itself, not a copy.
            Assert.Same(result.ResultFile, info.Data);

            // An empty file turns off both checks: IsExcelFile is false and FileInfo is null, even
            // though Reserve still describes a file.
            result.ResultFile = new byte[0];
            Assert.False(result.IsExcelFile);
            Assert.Null(result.FileInfo);
        }

        [Fact]
        public void SchemasRoundTrip()
        {
            DbSchemas schemas = new DbSchemas { Reserve = "r" };
            schemas.SchemaTables.Add(new SchemaTable { Name = "Orders", Reserve = "x", ObjectType = DbObjectTypes.View, Schema = new FIDataTable(SampleTable()) });
            // The second table sets only Name. After reading, it shows the defaults: an empty
            // Reserve, the Table object type and a null schema.
            schemas.SchemaTables.Add(new SchemaTable { Name = "Empty" });

            DbSchemas read = new DbSchemas();
            read.FromBuffer(schemas.ToArray());
            Assert.Equal("r", read.Reserve);
            Assert.Equal(new[] { "Orders|x|View", "Empty||Table" }, read.SchemaTables.Select(t => t.Name + "|" + t.Reserve + "|" + t.ObjectType));
            AssertSameTable(SampleTable(), FIDbAccess.ConvertDataTable(read.SchemaTables[0].Schema));
            Assert.Null(read.SchemaTables[1].Schema);
        }

        [Fact]
        public void TransferObjectsRoundTrip()
        {
            ClientRequestDataObject request = new ClientRequestDataObject { Key = new byte[] { 1 }, IV = new byte[] { 2, 3 }, Data = new byte[] { 4, 5, 6 } };
            ClientRequestDataObject readrequest = new ClientRequestDataObject();
            readrequest.FromBuffer(request.ToArray());
            Assert.Equal(new[] { request.Key, request.IV, request.Data }, new[] { readrequest.Key, readrequest.IV, readrequest.Data });

            ServerResponseDataObject response = new ServerResponseDataObject { SignData = new byte[] { 7 }, Data = new byte[0] };
            ServerResponseDataObject readresponse = new ServerResponseDataObject();
            readresponse.FromBuffer(response.ToArray());
            Assert.Equal(new[] { response.SignData, response.Data }, new[] { readresponse.SignData, readresponse.Data });

            ServerCallRequestObject call = new ServerCallRequestObject { CallID = "id", WaittingTime = 42, Body = new byte[] { 8 } };
            ServerCallRequestObject readcall = new ServerCallRequestObject();
            readcall.FromBuffer(call.ToArray());
            Assert.Equal("id|42|8", readcall.CallID + "|" + readcall.WaittingTime + "|" + readcall.Body.Single());

            // A null ErrorMessage comes back as an empty or null string, as the empty slot in the
            // expected text shows. The negative error code must keep its sign.
            ServerCallResultObject callresult = new ServerCallResultObject { CallID = "id", ErrorCode = -2, ErrorMessage = null, Result = new byte[] { 9 } };
            ServerCallResultObject readresult = new ServerCallResultObject();
            readresult.FromBuffer(callresult.ToArray());
            Assert.Equal("id|-2||9", readresult.CallID + "|" + readresult.ErrorCode + "|" + readresult.ErrorMessage + "|" + readresult.Result.Single());
            // Result is preset before reading a buffer from an object that has no Result.
            // FromBuffer leaves the preset array in place instead of clearing it.
            readresult.Result = new byte[] { 1 };
            readresult.FromBuffer(new ServerCallResultObject { CallID = "n" }.ToArray());
            Assert.Equal(new byte[] { 1 }, readresult.Result);
        }

        [Fact]
        public void ReadDataRefusesLengthPastBuffer()
        {
            // The object has three 4-byte members. Cutting off the last byte leaves the final
            // length claiming one byte more than remains.
            byte[] buffer = new ClientRequestDataObject { Key = new byte[4], IV = new byte[4], Data = new byte[4] }.ToArray();
            Array.Resize(ref buffer, buffer.Length - 1);
            Assert.Throws<ArgumentException>(() => new ClientRequestDataObject().FromBuffer(buffer));
            // The first four bytes, which the reader takes as the first length, become -1. A
            // negative length must also be refused with ArgumentException.
            BitConverter.GetBytes(-1).CopyTo(buffer, 0);
            Assert.Throws<ArgumentException>(() => new ClientRequestDataObject().FromBuffer(buffer));
        }
    }
}
