using System;
using System.Threading;

namespace NSSMOInterface
{
    /// <summary>
    /// Runs one copy from the command line
    /// </summary>
    class Program
    {
        /// <summary>
        /// Fills the source and destination from the arguments and runs the named copy
        /// </summary>
        /// <param name="args">Command line arguments, see the usage line</param>
        /// <returns>0 when the copy ran, 1 when the arguments are wrong</returns>
        internal static int Main(string[] args)
        {
            // Exactly eleven arguments, and the first must be one of the three job names; anything
            // else prints the usage and returns 1.
            if (args.Length != 11 || Array.IndexOf(new string[] { "bulk", "bulk_old", "direct" }, args[0]) < 0)
            {
                Console.WriteLine("usage: <bulk|bulk_old|direct> <source server> <source login> <source password> <source database> <query> <destination server> <destination login> <destination password> <destination database> <destination table>");
                return 1;
            }

            SourceInfo sourceInfo = new SourceInfo();
            sourceInfo.m_strServerName = args[1];
            // An empty login selects Windows authentication; the empty login is still stored.
            sourceInfo.m_bWinAuth = args[2].Length == 0;
            sourceInfo.m_strLoginName = args[2];
            sourceInfo.m_strLoginPwd = args[3];
            sourceInfo.m_strDBName = args[4];
            sourceInfo.m_strQuery = args[5];

            DestinationInfo destinationInfo = new DestinationInfo();
            destinationInfo.m_strServerName = args[6];
            destinationInfo.m_bWinAuth = args[7].Length == 0;
            destinationInfo.m_strLoginName = args[7];
            destinationInfo.m_strLoginPwd = args[8];
            destinationInfo.m_strDBName = args[9];
            destinationInfo.m_strTableName = args[10];

            using (CSBCInterfaceRef objInterface = new CSBCInterfaceRef(destinationInfo, 15))
            {
                if (args[0] == "direct")
                {
                    objInterface.DirectCopyFrom(sourceInfo);
                }
                else
                {
                    // The bulk jobs run on their own thread with sourceInfo as its start argument.
                    // Join holds Main until the copy ends, so the using cannot dispose
                    // objInterface while the copy is still running.
                    Thread objThread = new Thread(args[0] == "bulk" ? objInterface.BulkCopyFrom : objInterface.BulkCopyFrom_Old);
                    objThread.Start(sourceInfo);
                    objThread.Join();
                }
            }
            // 0 means only that the arguments were accepted. The tests expect 0 from a failed copy
            // as well.
            return 0;
        }
    }
}
