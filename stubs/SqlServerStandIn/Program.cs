// Stands in for Microsoft SQL Server, which cannot run here: starts the TDS listener of this folder.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Starts the stand-in on 127.0.0.1 at the port given as the first argument, and runs until
    /// the process is ended.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Entry point: SqlServerStandIn.exe PORT
        /// </summary>
        public static void Main(string[] args)
        {
            StandInServer server = new StandInServer(Convert.ToInt32(args[0]));
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
