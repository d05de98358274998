// Stands in for Microsoft SQL Server, which cannot run here: listens for TDS clients and keeps the
// one SQLite database and the stored procedures they share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// A TDS listener on 127.0.0.1; each client connection gets a thread and a SQLite connection
    /// of its own, all on one database file in the temp folder, named by the port, that a start
    /// makes anew and a stop deletes.
    /// </summary>
    public class StandInServer
    {
        private readonly TcpListener m_Listener;
        private string m_DatabaseFile;
        private readonly Dictionary<string, string> m_Procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<TcpClient> m_Clients = new List<TcpClient>();

        /// <summary>
        /// A listener for the given port; 0 takes a free one, read from Port after Start.
        /// </summary>
        public StandInServer(int port)
        {
            this.m_Listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// The port the listener is bound to.
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)this.m_Listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Creates the database and starts accepting clients.
        /// </summary>
        public void Start()
        {
            this.m_Listener.Start();
            // A stand-in that was ended without Stop leaves its file behind; it is not reused.
            this.m_DatabaseFile = Path.Combine(Path.GetTempPath(), "SqlServerStandIn-" + this.Port + ".db");
            File.Delete(this.m_DatabaseFile);
            Thread accept = new Thread(this.Accept);
            accept.IsBackground = true;
            accept.Start();
        }

        /// <summary>
        /// Stops listening, drops every client and the database.
        /// </summary>
        public void Stop()
        {
            this.m_Listener.Stop();
            lock (this.m_Clients)
            {
                foreach (TcpClient client in this.m_Clients)
                {
                    client.Close();
                }
            }
            File.Delete(this.m_DatabaseFile);
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = this.m_Listener.AcceptTcpClient();
                    lock (this.m_Clients)
                    {
                        this.m_Clients.Add(client);
                    }
                    Thread session = new Thread(new TdsSession(this, client).Run);
                    session.IsBackground = true;
                    session.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Opens a new connection to the shared database.
        /// </summary>
        internal SqliteConnection OpenDatabase()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + this.m_DatabaseFile);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Keeps the body of a procedure under its name.
        /// </summary>
        internal void SetProcedure(string name, string body)
        {
            lock (this.m_Procedures)
            {
                this.m_Procedures[name] = body;
            }
        }

        /// <summary>
        /// The body kept under a procedure name, or null.
        /// </summary>
        internal string GetProcedure(string name)
        {
            lock (this.m_Procedures)
            {
                string body;
                return this.m_Procedures.TryGetValue(name, out body) ? body : null;
            }
        }
    }
}
