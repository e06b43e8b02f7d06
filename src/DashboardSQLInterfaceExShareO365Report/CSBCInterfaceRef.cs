using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;

namespace NSSMOInterface
{
    /// <summary>
    /// Describes where a query runs and how to log in there. When m_bWinAuth is true the login name
    /// and password are ignored.
    /// </summary>
    class SourceInfo
    {
        /// <summary>
        /// The SQL server name where the query has to be executed
        /// </summary>
        public string m_strServerName;

        /// <summary>
        /// This flag indicates whether or not we are to use windows authentication
        /// </summary>
        public bool m_bWinAuth;

        /// <summary>
        /// This variable holds the login name for connecting to SQL Server
        /// </summary>
        public string m_strLoginName;

        /// <summary>
        /// This variable holds the password for the SQL login
        /// </summary>
        public string m_strLoginPwd;

        /// <summary>
        /// This variable holds the database name on which the query has to be executed
        /// </summary>
        public string m_strDBName;

        /// <summary>
        /// This variable is used to collect the Query
        /// </summary>
        public string m_strQuery;
    }

    /// <summary>
    /// Describes the table that receives the copied rows. When m_bWinAuth is true the login name
    /// and password are ignored.
    /// </summary>
    class DestinationInfo
    {
        /// <summary>
        /// The SQL server name where the query has to be executed
        /// </summary>
        public string m_strServerName;

        /// <summary>
        /// This flag indicates whether or not we are to use windows authentication
        /// </summary>
        public bool m_bWinAuth;

        /// <summary>
        /// This variable holds the login name for connecting to SQL Server
        /// </summary>
        public string m_strLoginName;

        /// <summary>
        /// This variable holds the password for the SQL login
        /// </summary>
        public string m_strLoginPwd;

        /// <summary>
        /// This variable holds the database name on which the query has to be executed
        /// </summary>
        public string m_strDBName;
        
        /// <summary>
        /// This variable holds the table name in which the returned data must be inserted
        /// </summary>
        public string m_strTableName;
    }

    /// <summary>
    /// This class provides all the required methods for interfacing with TSQL
    /// </summary>
    class CSBCInterfaceRef : IDisposable
    {
        private DestinationInfo m_destinationInfo;
        /// <summary>
        /// In seconds. It applies to both the destination and the source connections.
        /// </summary>
        private int m_iConnectTimeout;

        //lock object for writing log to the log file
        private static object m_objLockLogFile = new object();

        /// <summary>
        /// Creates the interface that copies into the given destination
        /// </summary>
        /// <param name="destinationInfo">DestinationInfo class object</param>
        /// <param name="iConnectTimeout">Connect timeout in seconds</param>
        public CSBCInterfaceRef(DestinationInfo destinationInfo, int iConnectTimeout)
        {
            m_destinationInfo = destinationInfo;
            m_iConnectTimeout = iConnectTimeout;
        }

        #region Public Methods

        /// <summary>
        /// Executes the copying process using the given query
        /// </summary>
        /// <param name="ObjSourceInfo">SourceInfo class object</param>
        public void BulkCopyFrom_Old(Object ObjSourceInfo)
        {
            // The argument must be a SourceInfo, or the cast throws before anything is logged.
            // Taking Object lets the method be passed where a single Object parameter is expected.
            SourceInfo sourceInfo = (SourceInfo)ObjSourceInfo;

            //build the connection string for the destination database
            SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder();
            connectionStringBuilder.ConnectTimeout = m_iConnectTimeout;
            connectionStringBuilder.DataSource = m_destinationInfo.m_strServerName;
            connectionStringBuilder.IntegratedSecurity = m_destinationInfo.m_bWinAuth;
            // SQL login credentials are set only when Windows authentication is off.
            if (!m_destinationInfo.m_bWinAuth)
            {
                connectionStringBuilder.UserID = m_destinationInfo.m_strLoginName;
                connectionStringBuilder.Password = m_destinationInfo.m_strLoginPwd;
            }
            connectionStringBuilder.InitialCatalog = m_destinationInfo.m_strDBName;

            //create the destination SQL connection
            SqlConnection destinationConnection = null;
            try
            {
                destinationConnection = new SqlConnection(connectionStringBuilder.ConnectionString);
            }
            catch (Exception)
            {
                destinationConnection = null;
            }

            if (destinationConnection != null)
            {
                //open the destination connection
                SqlBulkCopy destinationBulkCopy = null;
                try
                {
                    // The destination is opened before the source, so the source query never runs
                    // when the destination cannot be reached.
                    destinationConnection.Open();

                    //create the bulk copy object
                    destinationBulkCopy = new SqlBulkCopy(destinationConnection);
                }
                catch (Exception e)
                {
                    destinationBulkCopy = null;
                    WriteLog(@"C:\lass_query_log", "BulkCopyFrom.txt",
                    @"failed in opening the destination connection Exception : " + "\r\n" + e.ToString() + "\r\n for query : \r\n" + sourceInfo.m_strQuery + "\r\n\r\n");
                }
                if (destinationBulkCopy != null)
                {
                    //set the destination table    
                    destinationBulkCopy.DestinationTableName = m_destinationInfo.m_strTableName;
                    // Without internal transactions, batches sent before a failure stay in the
                    // destination table.
                    destinationBulkCopy.BatchSize = 10000;
                    // Zero means no time limit, for both the bulk copy and the source command.
                    destinationBulkCopy.BulkCopyTimeout = 0;

                    //build the connection string for the source database
                    connectionStringBuilder.DataSource = sourceInfo.m_strServerName;
                    connectionStringBuilder.IntegratedSecurity = sourceInfo.m_bWinAuth;
                    if (!sourceInfo.m_bWinAuth)
                    {
                        connectionStringBuilder.UserID = sourceInfo.m_strLoginName;
                        connectionStringBuilder.Password = sourceInfo.m_strLoginPwd;
                    }
                    connectionStringBuilder.InitialCatalog = sourceInfo.m_strDBName;

                    //create the source SQL connection
                    SqlConnection sourceConnection = null;
                    try
                    {
                        sourceConnection = new SqlConnection(connectionStringBuilder.ConnectionString);
                    }
                    catch (Exception)
                    {
                        sourceConnection = null;
                    }

                    if (sourceConnection != null)
                    {
                        //retrieve the data into a data reader and load it into the SqlBulkCopy object
                        try
                        {
                            sourceConnection.Open();

                            SqlCommand objSqlCommand = sourceConnection.CreateCommand();
                            objSqlCommand.CommandText = sourceInfo.m_strQuery;
                            // Zero lets the source query run without a time limit, however long it
                            // takes.
                            objSqlCommand.CommandTimeout = 0;
                            SqlDataReader dataReader = objSqlCommand.ExecuteReader();
                            if (dataReader != null)
                            {
                                destinationBulkCopy.WriteToServer(dataReader);
                            }
                        }
                        catch (Exception e)
                        {
                            WriteLog(@"C:\lass_query_log", "BulkCopyFrom.txt",
                            @"failed in WriteToServer Exception : " + "\r\n" + e.ToString() + "\r\n for query : \r\n" + sourceInfo.m_strQuery + "\r\n\r\n");
                        }
                        finally
                        {
                            // The connection is closed in finally so that it is released whether
                            // the copy succeeded or failed.
                            if (sourceConnection.State == ConnectionState.Open)
                                sourceConnection.Close();
                        }
                    }
                }

                //close the destination connection
                if (destinationConnection.State == ConnectionState.Open)
                    destinationConnection.Close();
            }
        }


        /// <summary>
        /// Executes the copying process using the given query
        /// </summary>
        /// <param name="ObjSourceInfo">SourceInfo class object</param>
        /// <returns>None</returns>
        public void BulkCopyFrom(Object ObjSourceInfo)
        {
            // The argument must be a SourceInfo, or the cast throws. Failures after this point are
            // only written to the log file and never reach the caller.
            SourceInfo sourceInfo = (SourceInfo)ObjSourceInfo;

            //build the connection string for the destination database
            SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder();
            connectionStringBuilder.ConnectTimeout = m_iConnectTimeout;
            connectionStringBuilder.DataSource = m_destinationInfo.m_strServerName;
            connectionStringBuilder.IntegratedSecurity = m_destinationInfo.m_bWinAuth;
            if (!m_destinationInfo.m_bWinAuth)
            {
                connectionStringBuilder.UserID = m_destinationInfo.m_strLoginName;
                connectionStringBuilder.Password = m_destinationInfo.m_strLoginPwd;
            }
            connectionStringBuilder.InitialCatalog = m_destinationInfo.m_strDBName;

            //create the bulk copy object for the destination database
            SqlBulkCopy destinationBulkCopy = null;
            try
            {
               // Only the connection string is checked here. The connection opens inside
               // WriteToServer, so an unreachable destination is logged as a WriteToServer
               // failure.
               destinationBulkCopy = new SqlBulkCopy(connectionStringBuilder.ConnectionString, SqlBulkCopyOptions.UseInternalTransaction); 
            }
            catch (Exception e)
            {
                WriteLog(@"C:\lass_query_log", "BulkCopyFrom.txt",
                @"failed in creating the SqlBulkCopy object Exception : " + "\r\n" + e.ToString() + "\r\n for query : \r\n" + sourceInfo.m_strQuery + "\r\n\r\n");
            }
            if (destinationBulkCopy != null)
            {
                //set the destination table    
                destinationBulkCopy.DestinationTableName = m_destinationInfo.m_strTableName;
                // With UseInternalTransaction each batch of 10000 rows commits on its own. A
                // failure at row 25000 leaves the first 20000 rows in the table.
                destinationBulkCopy.BatchSize = 10000;
                destinationBulkCopy.BulkCopyTimeout = 0;

                //build the connection string for the source database
                connectionStringBuilder.DataSource = sourceInfo.m_strServerName;
                connectionStringBuilder.IntegratedSecurity = sourceInfo.m_bWinAuth;
                if (!sourceInfo.m_bWinAuth)
                {
                    connectionStringBuilder.UserID = sourceInfo.m_strLoginName;
                    connectionStringBuilder.Password = sourceInfo.m_strLoginPwd;
                }
                connectionStringBuilder.InitialCatalog = sourceInfo.m_strDBName;

                //create the source SQL connection
                SqlConnection sourceConnection = null;
                try
                {
                    sourceConnection = new SqlConnection(connectionStringBuilder.ConnectionString);
                }
                catch (Exception e)
                {
                    WriteLog(@"C:\lass_query_log", "BulkCopyFrom.txt",
                    @"failed in creating the SqlConnection object for source database Exception : " + "\r\n" + e.ToString() + "\r\n for query : \r\n" + sourceInfo.m_strQuery + "\r\n\r\n");
                }

                if (sourceConnection != null)
                {
                    //retrieve the data into a data reader and load it into the SqlBulkCopy object
                    SqlCommand objSqlCommand = null;

                    try
                    {
                        sourceConnection.Open();

                        objSqlCommand = sourceConnection.CreateCommand();
                        objSqlCommand.CommandText = sourceInfo.m_strQuery;
                        objSqlCommand.CommandTimeout = 0;
                        SqlDataReader dataReader = objSqlCommand.ExecuteReader();
                        if (dataReader != null)
                        {
                            destinationBulkCopy.WriteToServer(dataReader);
                        }
                    }
                    catch (Exception e)
                    {
                        WriteLog(@"C:\lass_query_log", "BulkCopyFrom.txt",
                        @"failed in WriteToServer Exception : " + "\r\n" + e.ToString() + "\r\n for query : \r\n" + sourceInfo.m_strQuery + "\r\n\r\n");
                    }
                    finally
                    {
                        if (objSqlCommand != null)
                        {
                            // Cancelling stops the server from sending the rest of a result that
                            // WriteToServer left unread, so the close below does not have to drain
                            // it.
                            objSqlCommand.Cancel();
                        }   
                        if (sourceConnection.State == ConnectionState.Open)
                            sourceConnection.Close();
                    }
                }

                //close the bulk copy object and with it its destination connection
                destinationBulkCopy.Close();
            }
        }

        /// <summary>
        /// Inserts the data returned by the given query into the destination table
        /// </summary>
        /// <param name="sourceInfo">Source information holding the query which returns the data to be inserted</param>
        public void DirectCopyFrom(SourceInfo sourceInfo)
        {
            // Only the database name is bracketed, and each ']' in it is doubled, e.g. "a]b"
            // becomes "[a]]b]". The table name goes in as written, so it must carry its own schema
            // and any brackets, e.g. "dbo.Report" gives "INSERT INTO [a]]b].dbo.Report". The query
            // must return columns in the table's column order.
            string queryToBuild = "INSERT INTO [" + m_destinationInfo.m_strDBName.Replace("]", "]]") + "]."
            + m_destinationInfo.m_strTableName + "\r\n" + sourceInfo.m_strQuery;

            //build the connection string for the destination database
            SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder();
            connectionStringBuilder.ConnectTimeout = m_iConnectTimeout;
            connectionStringBuilder.DataSource = m_destinationInfo.m_strServerName;
            connectionStringBuilder.IntegratedSecurity = m_destinationInfo.m_bWinAuth;
            if (!m_destinationInfo.m_bWinAuth)
            {
                connectionStringBuilder.UserID = m_destinationInfo.m_strLoginName;
                connectionStringBuilder.Password = m_destinationInfo.m_strLoginPwd;
            }
            connectionStringBuilder.InitialCatalog = m_destinationInfo.m_strDBName;

            //create the destination SQL connection
            SqlConnection destinationConnection = null;
            try
            {
                destinationConnection = new SqlConnection(connectionStringBuilder.ConnectionString);
            }
            catch (Exception)
            {
                destinationConnection = null;
            }

            if (destinationConnection != null)
            {
                //open the destination connection
                try
                {
                    // The source query runs on the destination server under the destination login,
                    // so every object it reads must be reachable from there.
                    destinationConnection.Open();

                    //create and run the insert command
                    SqlCommand objSqlCommand = destinationConnection.CreateCommand();
                    objSqlCommand.CommandText = queryToBuild;
                    objSqlCommand.CommandTimeout = 0;

                    // The whole INSERT ... SELECT runs as one statement, so a failure leaves no
                    // rows from this call.
                    objSqlCommand.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    WriteLog(@"C:\lass_query_log", "DirectCopyFrom.txt",
                    @"failed in running the insert Exception : " + "\r\n" + e.ToString() + "\r\n for query : \r\n" + queryToBuild + "\r\n\r\n");
                }

                //close the destination connection
                if (destinationConnection.State == ConnectionState.Open)
                    destinationConnection.Close();
            }
        }

        /// <summary>
        /// Method that writes the log contents
        /// </summary>
        /// <param name="path">File path</param>
        /// <param name="fileName">File Name</param>
        /// <param name="content">Content to be written in log</param>
        private void WriteLog(string path, string fileName, string content)
        {
            // The directory is never created. If it is missing, the log entry is dropped without
            // notice.
            if (Directory.Exists(path))
            {
                // The lock is static, so concurrent copies from any instance cannot interleave
                // their appends to the same file.
                Monitor.Enter(m_objLockLogFile);
                try
                {
                    //check again whether the directory exists or not , in case if there is a multithread program
                    //(SP for V5 ) calling to write the log when there is not directory at the time of log
                    //write it will throw "DirectoryNotFound Exception in write the log contents in the dest file"
                    if (Directory.Exists(path) == true)
                    {
                        // AppendAllText creates the file on first use and appends to it after
                        // that.
                        File.AppendAllText(path + "\\" + fileName, content);
                    }
                }
                finally
                {
                    Monitor.Exit(m_objLockLogFile);
                }
            }
        }

        #endregion
        #region IDisposable Members

        /// <summary>
        /// Releases the managed resources held by this class
        /// </summary>
        private void ReleaseManagedResources()
        {
        }

        /// <summary>
        /// This method is part of the IDisposable method and is the meat of the disposal method
        /// </summary>
        /// <param name="bDisposing">Whether the dispose method is still available to release or not</param>
        protected virtual void Dispose(bool bDisposing)
        {
            // Called with false, nothing is released, because this class holds no unmanaged
            // resources.
            if (bDisposing == true)
            {
                // Get rid of all managed objects
                ReleaseManagedResources();
            }
        }

        /// <summary>
        /// This method is called when we are trying to dispose this class i.e. call the destructor
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Get the Garbage Collection service to not dispose of resources. We have already done that
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
