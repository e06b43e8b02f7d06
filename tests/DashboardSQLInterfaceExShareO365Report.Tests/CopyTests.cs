using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;
using NSSqlServerStandIn;
using Xunit;

namespace NSSMOInterface
{
    /// <summary>
    /// Runs each copy job through Program.Main against SQL Server's stand-in and reads the destination table
    /// </summary>
    public class CopyTests
    {
        /// <summary>
        /// Static initializers run in textual order, so the folder exists before StartServer on the
        /// next line writes the database files into it.
        /// </summary>
        private static readonly string m_strFolder = Directory.CreateTempSubdirectory().FullName;
        private static readonly string m_strServer = StartServer();

        /// <summary>
        /// Makes the source and destination databases and starts the stand-in on a free loopback port
        /// </summary>
        private static string StartServer()
        {
            // Row 2 has a NULL name and row 3 an integer amount in a REAL column, so the copy must
            // carry a NULL and the value 4.
            Sql("Src", "CREATE TABLE Orders(id INTEGER, name TEXT, amount REAL); INSERT INTO Orders VALUES (1, 'apple', 1.5), (2, NULL, 2.25), (3, 'pear', 4)");
            Sql("Dest", "CREATE TABLE Target(id INTEGER, name TEXT, amount REAL)");
            // Port 0 lets the system pick a free port, which is read back below.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() => Server.Listen(listener, m_strFolder)) { IsBackground = true }.Start();
            return "127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Runs the statement on the database file and returns the rows as id|name|amount separated by ;
        /// </summary>
        private static string Sql(string strDatabase, string strSql)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(m_strFolder, strDatabase + ".db") + ";Pooling=False"))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = strSql;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    string strRows = "";
                    while (reader.Read())
                    {
                        // A NULL comes back as DBNull, which concatenates as empty text, so row 2
                        // reads 2||2.25;.
                        strRows += reader.GetValue(0) + "|" + reader.GetValue(1) + "|" + reader.GetValue(2) + ";";
                    }
                    return strRows;
                }
            }
        }

        /// <summary>
        /// Empties the destination table, runs the program and returns the destination rows
        /// </summary>
        private static string Copy(string strJob, string strQuery, string strTable)
        {
            // All cases share the same database files, so the destination is emptied first to keep
            // rows from an earlier case out of the result.
            Sql("Dest", "DELETE FROM Target");
            Assert.Equal(0, Program.Main(new string[] { strJob, m_strServer, "sa", "pwd", "Src", strQuery, m_strServer, "sa", "pwd", "Dest", strTable }));
            return Sql("Dest", "SELECT id, name, amount FROM Target ORDER BY id");
        }

        [Theory]
        [InlineData("bulk", "SELECT id, name, amount FROM Orders", "Target")]
        [InlineData("bulk_old", "SELECT id, name, amount FROM Orders", "Target")]
        [InlineData("direct", "SELECT id, name, amount FROM [Src].dbo.Orders", "dbo.Target")]
        public void CopiesTheQueryRows(string strJob, string strQuery, string strTable)
        {
            Assert.Equal("1|apple|1.5;2||2.25;3|pear|4;", Copy(strJob, strQuery, strTable));

            //once the pools are cleared, no connection of the copy may still be open
            SqlConnection.ClearAllPools();
            Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(), c => c.RemoteEndPoint.ToString() == m_strServer.Replace(',', ':') && c.State == TcpState.Established);
        }

        [Theory]
        [InlineData("bulk", "SELECT id, name, amount FROM Missing", "Target", "BulkCopyFrom.txt", "failed in WriteToServer", "no such table: Missing")]
        [InlineData("bulk_old", "SELECT id, name, amount FROM Missing", "Target", "BulkCopyFrom.txt", "failed in WriteToServer", "no such table: Missing")]
        [InlineData("direct", "SELECT id, name, amount FROM [Src].dbo.Missing", "dbo.Target", "DirectCopyFrom.txt", "failed in running the insert", "no such table: Src.Missing")]
        public void FailedCopyIsLogged(string strJob, string strQuery, string strTable, string strLogFile, string strFailure, string strError)
        {
            Directory.CreateDirectory(@"C:\lass_query_log");
            File.Delete(@"C:\lass_query_log\" + strLogFile);
            // A failed copy must leave the destination empty, not partly filled.
            Assert.Equal("", Copy(strJob, strQuery, strTable));
            string strLog = File.ReadAllText(@"C:\lass_query_log\" + strLogFile);
            Assert.Contains(strFailure, strLog);
            Assert.Contains(strError, strLog);
            Assert.Contains(strQuery, strLog);
        }
    }
}
