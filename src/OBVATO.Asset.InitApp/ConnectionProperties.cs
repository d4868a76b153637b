using System;
using System.Data.SqlClient;

namespace OBVATO.Asset.InitApp
{
    /// <summary>
    /// Holds the server and login settings entered in setup and builds connection strings from
    /// them.
    /// </summary>
    internal class ConnectionProperties
    {
        /// <summary>
        /// SQL login is the default; Uid and Password are used only in that mode.
        /// </summary>
        private ConnectionType type = ConnectionType.SQL;
        private string server;
        private string database;
        private string uid;
        private string password;

        /// <summary>
        /// Get or set connection type
        /// </summary>
        internal ConnectionType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        /// <summary>
        /// Get or set your datasource server params
        /// </summary>
        public string Server
        {
            get { return this.server; }
            set { this.server = value; }
        }

        /// <summary>
        /// Get or set database connection to.
        /// </summary>
        public string Database
        {
            get { return this.database; }
            set { this.database = value; }
        }

        /// <summary>
        /// Get or set the connection account if you set type to SQL
        /// </summary>
        public string Uid
        {
            get { return this.uid; }
            set { this.uid = value; }
        }

        /// <summary>
        /// Get or set the connection account password if you set type to SQL
        /// </summary>
        public string Password
        {
            get { return this.password; }
            set { this.password = value; }
        }

        #region Constructor
        public ConnectionProperties()
        {
        }

        #endregion

        /// <summary>
        /// Get master connnection string for test connection or create database
        /// </summary>
        /// <returns></returns>
        public string GetMasterConnectionString()
        {
            // Always targets master, because the application database may not exist yet when
            // testing the connection or creating it.
            if (this.Type == ConnectionType.SQL)
            {
                return new SqlConnectionStringBuilder { DataSource = this.Server, InitialCatalog = "master", PersistSecurityInfo = true,
                    UserID = this.Uid, Password = this.Password }.ConnectionString;
            }
           // Any type other than SQL falls through to Windows integrated security, and Uid and
           // Password are ignored.
           return new SqlConnectionStringBuilder { DataSource = this.Server, InitialCatalog = "master", IntegratedSecurity = true }.ConnectionString;
        }

        /// <summary>
        /// Generate full connection string
        /// </summary>
        /// <returns></returns>
        public string GetConnectionString()
        {
            // Same as the master string but with the chosen Database as the initial catalog, so it
            // only works after that database exists.
            if (this.Type == ConnectionType.SQL)
            {
                return new SqlConnectionStringBuilder { DataSource = this.Server, InitialCatalog = this.Database, PersistSecurityInfo = true,
                    UserID = this.Uid, Password = this.Password }.ConnectionString;
            }
            else
            {
                return new SqlConnectionStringBuilder { DataSource = this.Server, InitialCatalog = this.Database, IntegratedSecurity = true }.ConnectionString;
            }
        }

        internal enum ConnectionType
        {
            Windows = 0,
            SQL = 1
        }
    }
}
