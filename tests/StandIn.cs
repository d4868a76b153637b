using System;
using System.Data.SqlClient;
using System.IO;
using SqlServerStandIn;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started once for the database tests on a free port and a temporary folder.
    /// </summary>
    public class StandIn : IDisposable
    {
        public const string Login = "sa", Password = "Test-Pass1";

        private readonly string folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));

        public readonly TdsServer Server;

        public StandIn()
        {
            Server = new TdsServer(0, folder, Login, Password);
            Server.Start();
        }

        public string Address
        {
            get { return "127.0.0.1," + Server.Port; }
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            Server.Stop();
            Directory.Delete(folder, true);
        }
    }

    [CollectionDefinition("database")]
    public class DatabaseCollection : ICollectionFixture<StandIn>
    {
    }
}
