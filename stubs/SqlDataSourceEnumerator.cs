// Stand-in for System.Data.Sql.SqlDataSourceEnumerator, whose GetDataSources() Mono does not
// implement. Compiled into the program only off Windows. Like the real one it asks the SQL Browser
// (SSRP, UDP 1434) for its instances, here on this machine only.
using System;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MigrateSQLToAzure
{
    public class SqlDataSourceEnumerator
    {
        public static readonly SqlDataSourceEnumerator Instance = new SqlDataSourceEnumerator();

        public DataTable GetDataSources()
        {
            DataTable table = new DataTable("SqlDataSources");
            table.Columns.Add("ServerName", typeof(string));
            table.Columns.Add("InstanceName", typeof(string));
            table.Columns.Add("IsClustered", typeof(string));
            table.Columns.Add("Version", typeof(string));
            using (UdpClient udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = 1000;
                try
                {
                    udp.Send(new byte[] { 0x03 }, 1, "localhost", 1434);
                    IPEndPoint from = null;
                    byte[] answer = udp.Receive(ref from);
                    // SVR_RESP: 0x05, a two-byte length, then records "key;value;...;;".
                    string text = Encoding.ASCII.GetString(answer, 3, answer.Length - 3);
                    foreach (string record in text.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] parts = record.Split(';');
                        DataRow row = table.NewRow();
                        for (int i = 0; i + 1 < parts.Length; i += 2)
                        {
                            if (table.Columns.Contains(parts[i]))
                                row[parts[i]] = parts[i + 1];
                        }
                        if ("MSSQLSERVER".Equals(row["InstanceName"] as string, StringComparison.OrdinalIgnoreCase))
                            row["InstanceName"] = DBNull.Value;
                        table.Rows.Add(row);
                    }
                }
                catch (SocketException)
                {
                    // No SQL Browser answered: no servers.
                }
            }
            return table;
        }
    }
}
