// Stand-in for Microsoft SQL Server, which can't be had on these machines: a TCP server that
// speaks TDS 7.4 (the public [MS-TDS] specification) to System.Data.SqlClient and runs the SQL on
// SQLite, one file a database in the data folder. It serves only what this project sends.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Listens on 127.0.0.1 and serves each client on a thread of its own.
    /// Start: dotnet run --project stubs/SqlServer -- PORT DATAFOLDER LOGIN PASSWORD
    /// </summary>
    public class TdsServer
    {
        private readonly TcpListener listener;

        internal readonly string DataFolder, Login, Password;

        public TdsServer(int port, string dataFolder, string login, string password)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            DataFolder = dataFolder;
            Login = login;
            Password = password;
            Directory.CreateDirectory(dataFolder);
            File.Open(DatabaseFile("master"), FileMode.OpenOrCreate).Dispose();
        }

        /// <summary>
        /// The port listened on, also when it was started on port 0.
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (SocketException) { return; }
                    catch (ObjectDisposedException) { return; }
                    new Thread(() => new TdsSession(this, client).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        internal string DatabaseFile(string name)
        {
            return Path.Combine(DataFolder, name + ".db");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: PORT DATAFOLDER LOGIN PASSWORD");
                return;
            }
            TdsServer server = new TdsServer(int.Parse(args[0]), args[1], args[2], args[3]);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
