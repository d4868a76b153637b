using System;
using System.Data;

namespace OBVATO.Asset.InitApp
{
    /// <summary>
    /// Starts the setup tool from the command line:
    /// COMMAND [NAME|FILE] SERVER DATABASE [UID PASSWORD], where COMMAND is test, setup, adduser NAME
    /// or import FILE. A UID selects SQL login; without one Windows login is used.
    /// </summary>
    internal class Program
    {
        internal static int Main(string[] args)
        {
            int at = args.Length > 0 && (args[0] == "adduser" || args[0] == "import") ? 2 : 1;
            if (args.Length != at + 2 && args.Length != at + 4)
            {
                Console.WriteLine("Usage: test|setup|adduser NAME|import FILE SERVER DATABASE [UID PASSWORD]");
                return 1;
            }
            ConnectionProperties properties = new ConnectionProperties();
            properties.Server = args[at];
            properties.Database = args[at + 1];
            if (args.Length == at + 4)
            {
                properties.Uid = args[at + 2];
                properties.Password = args[at + 3];
            }
            else
            {
                properties.Type = ConnectionProperties.ConnectionType.Windows;
            }
            try
            {
                switch (args[0])
                {
                    case "test":
                        DBHelper.Testing(properties.GetMasterConnectionString());
                        Console.WriteLine("The connection works.");
                        break;
                    case "setup":
                        Setup(properties);
                        break;
                    case "adduser":
                        DBHelper.AddUser(properties.GetConnectionString(), args[1]);
                        break;
                    case "import":
                        DBHelper.OldDataHasImported(properties.GetConnectionString());
                        DataSet oset = new DataSet();
                        oset.ReadXml(args[1]);
                        DBHelper.ImportOldVerData(oset, properties.GetConnectionString());
                        break;
                    default:
                        throw new ApplicationException("Unknown command: " + args[0]);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message.Replace(Environment.NewLine, " "));
                return 1;
            }
        }

        /// <summary>
        /// Upgrades an existing database, or creates it; then adds the current user when it is missing.
        /// </summary>
        private static void Setup(ConnectionProperties properties)
        {
            string master = properties.GetMasterConnectionString();
            if (DBHelper.ExistsDatabase(master, properties.Database))
            {
                try
                {
                    DBHelper.UpgradeDatabase(properties.GetConnectionString());
                }
                catch (ApplicationException ex)
                {
                    // The database is there without its tables: ask whether to create them again.
                    Console.WriteLine(ex.Message + " (y/n)");
                    if (Console.ReadLine() != "y")
                        return;
                    DBHelper.CreateDatabase(master, properties.Database, false);
                }
            }
            else
            {
                DBHelper.CreateDatabase(master, properties.Database);
            }
            if (!DBHelper.ExistsCurrentUser(properties.GetConnectionString()))
            {
                DBHelper.AddUser(properties.GetConnectionString(), Environment.UserName);
            }
        }
    }
}
