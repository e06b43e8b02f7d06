// SQL Server's stand-in for tries and tests, not SQL Server: a small server that speaks enough of
// SQL Server's protocol (TDS 7.4) to System.Data.SqlClient and runs each statement on SQLite.
// Start: SqlServer <port> <data folder>; each database is the file <data folder>/<name>.db.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace NSSqlServerStandIn
{
    /// <summary>
    /// One client connection of the stand-in: reads its TDS messages and answers them from SQLite
    /// </summary>
    public class Server
    {
        /// <summary>
        /// Type info of nvarchar(4000) with a collation that the client accepts
        /// </summary>
        private static readonly byte[] m_NVarChar = { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private TcpClient m_client;
        private string m_strFolder;
        private SqliteConnection m_connection;

        /// <summary>
        /// The table named by the last insert bulk statement
        /// </summary>
        private string m_strBulkTable;

        /// <summary>
        /// The tokens of the reply being built
        /// </summary>
        private MemoryStream m_reply = new MemoryStream();
        private BinaryWriter m_writer;

        /// <summary>
        /// Starts the stand-in on 127.0.0.1: SqlServer port data-folder
        /// </summary>
        /// <param name="args">The port and the data folder</param>
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Listen(listener, args[1]);
        }

        /// <summary>
        /// Serves each connection that the started listener accepts on its own thread
        /// </summary>
        /// <param name="listener">Started listener</param>
        /// <param name="strFolder">Folder of the database files</param>
        public static void Listen(TcpListener listener, string strFolder)
        {
            while (true)
            {
                Server server = new Server();
                server.m_client = listener.AcceptTcpClient();
                server.m_strFolder = strFolder;
                server.m_writer = new BinaryWriter(server.m_reply, Encoding.Unicode);
                new Thread(server.Run) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Answers the messages of the connection until it closes
        /// </summary>
        private void Run()
        {
            try
            {
                while (true)
                {
                    int iType;
                    bool bReset;
                    byte[] message = ReadMessage(out iType, out bReset);
                    // Only an open transaction is rolled back on a reset. SQL Server's connection
                    // reset also clears other session state, such as temporary tables and SET
                    // options, which this stub keeps.
                    if (bReset && SQLitePCL.raw.sqlite3_get_autocommit(m_connection.Handle) == 0)
                    {
                        Execute("ROLLBACK");
                    }
                    try
                    {
                        Answer(iType, message);
                    }
                    catch (Exception e)
                    {
                        Error(e.Message);
                    }
                    Send();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                m_connection?.Dispose();
                m_client.Dispose();
            }
        }

        /// <summary>
        /// Reads the packets of one message; an attention packet drops the message it interrupts
        /// </summary>
        private byte[] ReadMessage(out int iType, out bool bReset)
        {
            MemoryStream message = new MemoryStream();
            iType = -1;
            bReset = false;
            while (true)
            {
                byte[] header = ReadExactly(8);
                byte[] body = ReadExactly((header[2] << 8 | header[3]) - 8);
                if (header[0] == 6)
                {
                    iType = 6;
                    return body;
                }
                if (iType < 0)
                {
                    iType = header[0];
                    bReset = (header[1] & 8) != 0;
                }
                message.Write(body);
                if ((header[1] & 1) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private byte[] ReadExactly(int iCount)
        {
            byte[] data = new byte[iCount];
            m_client.GetStream().ReadExactly(data);
            return data;
        }

        /// <summary>
        /// Sends the reply built so far in packets of type 4 of at most 4096 bytes
        /// </summary>
        private void Send()
        {
            byte[] data = m_reply.ToArray();
            m_reply.SetLength(0);
            for (int iStart = 0, iPacket = 1; iStart < data.Length; iStart += 4088, iPacket++)
            {
                int iLength = Math.Min(4088, data.Length - iStart);
                byte[] packet = new byte[iLength + 8];
                packet[0] = 4;
                packet[1] = (byte)(iStart + iLength == data.Length ? 1 : 0);
                packet[2] = (byte)((iLength + 8) >> 8);
                packet[3] = (byte)(iLength + 8);
                packet[6] = (byte)iPacket;
                Buffer.BlockCopy(data, iStart, packet, 8, iLength);
                m_client.GetStream().Write(packet);
            }
        }

        /// <summary>
        /// Builds the reply to one message
        /// </summary>
        private void Answer(int iType, byte[] message)
        {
            switch (iType)
            {
                case 18:
                    //PRELOGIN: only the option ENCRYPTION, not supported
                    m_writer.Write(new byte[] { 1, 0, 6, 0, 1, 0xFF, 2 });
                    break;
                case 16:
                    Login(message);
                    break;
                case 1:
                    int iHeaders = BitConverter.ToInt32(message, 0);
                    Batch(Encoding.Unicode.GetString(message, iHeaders, message.Length - iHeaders));
                    break;
                case 14:
                    Transaction(BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0)));
                    break;
                case 7:
                    BulkLoad(message);
                    break;
                case 6:
                    Done(0x20, 0, 0);
                    break;
                default:
                    throw new NotSupportedException("TDS message type " + iType + " is not supported");
            }
        }

        /// <summary>
        /// LOGIN7: opens SQLite with the login's database first, then every other database file
        /// </summary>
        private void Login(byte[] message)
        {
            // Only the database name is read from the login. The login name and password are never
            // checked, so any credentials get in, unlike SQL Server.
            string strDatabase = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
            m_connection = new SqliteConnection("Data Source=:memory:;Pooling=False");
            m_connection.Open();
            // At most ten databases are attached, with the login's own database first, so any
            // database file beyond those ten cannot be reached, unlike SQL Server.
            IEnumerable<string> databases = new string[] { strDatabase }
                .Concat(Directory.GetFiles(m_strFolder, "*.db").Select(Path.GetFileNameWithoutExtension))
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(10);
            foreach (string strName in databases)
            {
                Execute("ATTACH '" + Path.Combine(m_strFolder, strName + ".db").Replace("'", "''") + "' AS [" + strName.Replace("]", "]]") + "]");
            }
            m_writer.Write((byte)0xAD);
            m_writer.Write((ushort)22);
            m_writer.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            WriteName("SQLite");
            m_writer.Write(new byte[] { 16, 0, 0, 0 });
            Done(0, 0, 0);
        }

        /// <summary>
        /// SQL batch: runs its statements on SQLite and returns their result sets and row counts
        /// </summary>
        private void Batch(string strSql)
        {
            // The schema dbo is dropped, so [Src].dbo.Orders becomes SQLite's [Src].Orders in an
            // attached database. Any other schema name stays, and SQLite reads it as a database
            // name, unlike SQL Server.
            strSql = Regex.Replace(strSql, @"(\[dbo\]|\bdbo)\.", "", RegexOptions.IgnoreCase);
            Match bulkMatch = Regex.Match(strSql, @"^\s*insert bulk (.+?) \(", RegexOptions.IgnoreCase);
            if (bulkMatch.Success)
            {
                // Only the table name is kept. The column list and options of insert bulk are
                // ignored, and BulkLoad takes the columns from the bulk load message itself.
                m_strBulkTable = bulkMatch.Groups[1].Value;
                Done(0, 0, 0);
                return;
            }

            //SqlBulkCopy asks for @@trancount, the table's columns and a collation row per column
            Match metadataMatch = Regex.Match(strSql, @"SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF");
            if (metadataMatch.Success)
            {
                // The first result stands for @@trancount and is always 0 here, even inside a
                // transaction begun by Transaction, unlike SQL Server.
                strSql = "select 0; select * from " + metadataMatch.Groups[1].Value + " limit 0";
            }
            using (SqliteCommand command = Command(strSql))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                int iColumns = 0;
                do
                {
                    if (reader.FieldCount > 0)
                    {
                        iColumns = WriteResult(reader);
                    }
                }
                while (reader.NextResult());
                if (metadataMatch.Success)
                {
                    object[] collationRow = { DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value };
                    WriteResult(new string[] { "a", "b", "c", "collation" }, Enumerable.Repeat(m_NVarChar, 4).ToArray(),
                        Enumerable.Repeat(collationRow, iColumns).ToList());
                }
                Done(reader.RecordsAffected < 0 ? 0 : 0x10, 0, Math.Max(0, reader.RecordsAffected));
            }
        }

        /// <summary>
        /// Writes the current result set of the reader and returns its column count
        /// </summary>
        private int WriteResult(SqliteDataReader reader)
        {
            string[] names = new string[reader.FieldCount];
            string[] declaredTypes = new string[reader.FieldCount];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = reader.GetName(i);
                declaredTypes[i] = reader.GetDataTypeName(i).ToUpperInvariant();
            }
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] values = new object[names.Length];
                reader.GetValues(values);
                rows.Add(values);
            }
            byte[][] types = new byte[names.Length][];
            for (int i = 0; i < names.Length; i++)
            {
                //the values decide; the declared type only where all are NULL
                IEnumerable<object> values = rows.Select(row => row[i]);
                // Every column goes out as one of only four types: int, bigint, float or
                // nvarchar(4000). SQL Server would send the column's declared type instead.
                string strKind = values.Any(v => v is string) ? "TEXT" : values.Any(v => v is double) ? "REAL"
                    : values.Any(v => v is long) ? "INT" : declaredTypes[i];
                bool bBig = declaredTypes[i].Contains("BIGINT") || values.Any(v => v is long l && l != (int)l);
                types[i] = strKind.Contains("INT") ? new byte[] { 0x26, (byte)(bBig ? 8 : 4) }
                    : Regex.IsMatch(strKind, "REAL|FLOA|DOUB") ? new byte[] { 0x6D, 8 } : m_NVarChar;
            }
            WriteResult(names, types, rows);
            return names.Length;
        }

        /// <summary>
        /// Writes COLMETADATA, a ROW per row and the DONE of a result set
        /// </summary>
        private void WriteResult(string[] names, byte[][] types, List<object[]> rows)
        {
            m_writer.Write((byte)0x81);
            m_writer.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                m_writer.Write(0);
                m_writer.Write((ushort)1);
                m_writer.Write(types[i]);
                WriteName(names[i]);
            }
            foreach (object[] row in rows)
            {
                m_writer.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (types[i][0] == 0xE7)
                    {
                        string strValue = row[i] is DBNull ? null : Convert.ToString(row[i], CultureInfo.InvariantCulture);
                        m_writer.Write((ushort)(strValue == null ? 0xFFFF : 2 * strValue.Length));
                        m_writer.Write((strValue ?? "").ToCharArray());
                    }
                    else if (row[i] is DBNull)
                    {
                        m_writer.Write((byte)0);
                    }
                    else
                    {
                        m_writer.Write(types[i][1]);
                        if (types[i][0] == 0x6D)
                        {
                            m_writer.Write(Convert.ToDouble(row[i]));
                        }
                        else if (types[i][1] == 4)
                        {
                            m_writer.Write(Convert.ToInt32(row[i]));
                        }
                        else
                        {
                            m_writer.Write(Convert.ToInt64(row[i]));
                        }
                    }
                }
            }
            Done(0x11, 0xC1, rows.Count);
        }

        /// <summary>
        /// Bulk load message: inserts its rows into the table of the last insert bulk, in one savepoint
        /// </summary>
        private void BulkLoad(byte[] message)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.ReadByte();
            byte[] types = new byte[reader.ReadUInt16()];
            string[] names = new string[types.Length];
            for (int i = 0; i < types.Length; i++)
            {
                reader.ReadBytes(6);
                types[i] = reader.ReadByte();
                reader.ReadBytes(types[i] == 0xE7 ? 7 : 1);
                names[i] = "[" + new string(reader.ReadChars(reader.ReadByte())).Replace("]", "]]") + "]";
            }
            using (SqliteCommand command = Command("INSERT INTO " + m_strBulkTable + " (" + string.Join(", ", names)
                + ") VALUES (" + string.Join(", ", names.Select((strName, i) => "$" + i)) + ")"))
            {
                for (int i = 0; i < types.Length; i++)
                {
                    command.Parameters.Add(new SqliteParameter("$" + i, null));
                }
                int iRows = 0;
                Execute("SAVEPOINT bulk");
                try
                {
                    while (reader.ReadByte() == 0xD1)
                    {
                        for (int i = 0; i < types.Length; i++)
                        {
                            int iLength = types[i] == 0xE7 ? reader.ReadUInt16() : reader.ReadByte();
                            command.Parameters[i].Value = iLength == 0xFFFF || (iLength == 0 && types[i] != 0xE7) ? DBNull.Value
                                : types[i] == 0xE7 ? new string(reader.ReadChars(iLength / 2))
                                : types[i] == 0x6D ? reader.ReadDouble()
                                : iLength == 4 ? reader.ReadInt32() : (object)reader.ReadInt64();
                        }
                        iRows += command.ExecuteNonQuery();
                    }
                    Execute("RELEASE bulk");
                }
                catch (Exception)
                {
                    Execute("ROLLBACK TO bulk");
                    Execute("RELEASE bulk");
                    throw;
                }
                Done(0x10, 0, iRows);
            }
        }

        /// <summary>
        /// Transaction manager request: 5 begin, 7 commit, 8 rollback, each answered by its ENVCHANGE
        /// </summary>
        private void Transaction(int iRequest)
        {
            // Any request other than 5 and 7 is taken as a rollback, and every transaction gets
            // the same descriptor, whereas SQL Server gives each transaction its own.
            Execute(iRequest == 5 ? "BEGIN" : iRequest == 7 ? "COMMIT" : "ROLLBACK");
            byte[] transactionId = { 8, 1, 0, 0, 0, 0, 0, 0, 0 };
            m_writer.Write((byte)0xE3);
            m_writer.Write((ushort)11);
            m_writer.Write((byte)(iRequest == 5 ? 8 : iRequest == 7 ? 9 : 10));
            if (iRequest != 5)
            {
                m_writer.Write((byte)0);
            }
            m_writer.Write(transactionId);
            if (iRequest == 5)
            {
                m_writer.Write((byte)0);
            }
            Done(0, 0, 0);
        }

        /// <summary>
        /// ERROR token with the message, then the last DONE with its error flag
        /// </summary>
        private void Error(string strMessage)
        {
            m_writer.Write((byte)0xAA);
            m_writer.Write((ushort)(14 + 2 * strMessage.Length));
            // Every error has number 50000 and severity 16, whatever went wrong, unlike SQL
            // Server, which reports the number of the specific error.
            m_writer.Write(50000);
            m_writer.Write(new byte[] { 1, 16 });
            m_writer.Write((ushort)strMessage.Length);
            m_writer.Write(strMessage.ToCharArray());
            m_writer.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
            Done(2, 0, 0);
        }

        private void Done(int iStatus, int iCommand, long lCount)
        {
            m_writer.Write((byte)0xFD);
            m_writer.Write((ushort)iStatus);
            m_writer.Write((ushort)iCommand);
            m_writer.Write(lCount);
        }

        private void WriteName(string strName)
        {
            m_writer.Write((byte)strName.Length);
            m_writer.Write(strName.ToCharArray());
        }

        private SqliteCommand Command(string strSql)
        {
            SqliteCommand command = m_connection.CreateCommand();
            command.CommandText = strSql;
            return command;
        }

        private void Execute(string strSql)
        {
            using (SqliteCommand command = Command(strSql))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
