/*
 * Drives the setup program through Main, passing arguments in the order it expects: the command,
 * an optional argument, then server address, database, login and password. Console input is
 * replaced so any prompt reads a scripted answer. Results are judged by the exit code, 0 for
 * success and 1 for failure, and by querying the database directly. Each test that changes data
 * uses its own new database name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using OBVATO.Asset.InitApp;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The setup program's commands, started as Main starts them, against the stand-in.
    /// </summary>
    [Collection("database")]
    public class SetupTests
    {
        private readonly StandIn standIn;

        public SetupTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// Input is set before Main runs. The default empty input means any prompt reads end of
        /// input.
        /// </summary>
        private int Run(string command, string database, string argument = null, string input = "")
        {
            List<string> args = new List<string> { command };
            if (argument != null)
                args.Add(argument);
            args.AddRange(new[] { standIn.Address, database, StandIn.Login, StandIn.Password });
            Console.SetIn(new StringReader(input));
            return Program.Main(args.ToArray());
        }

        /// <summary>
        /// Builds the connection string through the program's own ConnectionProperties. It returns
        /// the first column of the first row, or null for statements such as DDL that return no
        /// rows.
        /// </summary>
        private object Scalar(string database, string sql)
        {
            ConnectionProperties properties = new ConnectionProperties { Server = standIn.Address, Database = database, Uid = StandIn.Login, Password = StandIn.Password };
            using (SqlConnection conn = new SqlConnection(properties.GetConnectionString()))
            {
                conn.Open();
                return new SqlCommand(sql, conn).ExecuteScalar();
            }
        }

        /// <summary>
        /// The user name goes into the SQL literal as given, so callers double any quote
        /// themselves, as in O''Brien.
        /// </summary>
        private static string Rights(string user)
        {
            return string.Format("select count(*) from T_Permission p join T_User u on u.Id = p.UserId where p.HasRight = 15 and u.Name = '{0}'", user);
        }

        /// <summary>
        /// The name does not exist yet, so setup has to create the database.
        /// </summary>
        private static string NewDatabase()
        {
            return "Asset" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        [Fact]
        public void TestOpensWithTheRightLoginOnly()
        {
            Assert.Equal(0, Run("test", "master"));
            // Main is called directly because Run always passes the correct password.
            Assert.Equal(1, Program.Main(new[] { "test", standIn.Address, "master", StandIn.Login, "wrong" }));
        }

        [Fact]
        public void SetupCreatesTheTablesAndGivesTheCurrentUserEveryFunction()
        {
            string database = NewDatabase();
            Assert.Equal(0, Run("setup", database));
            Assert.Equal(4, Scalar(database, "select count(*) from sysobjects where type = 'U' and name in ('T_User', 'T_Function', 'T_Permission', 'T_Colour')"));
            // Setup grants rights to the account running it, found through Environment.UserName.
            Assert.Equal(15, Scalar(database, Rights(Environment.UserName)));
        }

        [Fact]
        public void SetupRunsTheUpgradeScriptAndLogsAFailingBatch()
        {
            string database = NewDatabase();
            Assert.Equal(0, Run("setup", database));
            // Setup run on an existing database picks up this script from the base directory. GO
            // separates its batches.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RCRS_Script_1_0_0_0.sql");
            try
            {
                File.WriteAllText(script, "Create Table T_Upgraded(Id int)\nGO\n");
                Assert.Equal(0, Run("setup", database));
                Assert.Equal(1, Scalar(database, "select count(*) from sysobjects where name = 'T_Upgraded'"));

                File.WriteAllText(script, "Create Table T_Broken(\nGO\n");
                // The broken batch makes setup exit with 1, and the error log holds the failing
                // SQL after a "SQL:" line.
                Assert.Equal(1, Run("setup", database));
                string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data-log", "log_data.txt"));
                Assert.Contains("Error;", log);
                Assert.Contains("SQL:\r\nCreate Table T_Broken(", log);
            }
            finally
            {
                // Removing the script keeps later setup runs from executing it.
                File.Delete(script);
            }
        }

        [Fact]
        public void SetupAsksBeforeCreatingTheTablesOfADatabaseWithoutThem()
        {
            string database = NewDatabase();
            // The database exists but is empty, so setup prompts before creating the tables.
            Scalar("master", string.Format("Create Database [{0}]", database));
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Answering "n" still exits with 0 but creates nothing.
            Assert.Equal(0, Run("setup", database, null, "n\n"));
            Assert.Contains("数据库不存在，是否需要重新创建?", output.ToString());
            Assert.Equal(0, Scalar(database, "select count(*) from sysobjects"));

            // Answering "y" creates the tables and the rights.
            Assert.Equal(0, Run("setup", database, null, "y\n"));
            Assert.Equal(15, Scalar(database, Rights(Environment.UserName)));
        }

        [Fact]
        public void AddUserGivesTheSameRightsRefusesADuplicateAndLeavesNothingOnFailure()
        {
            string database = NewDatabase();
            Assert.Equal(0, Run("setup", database));
            Assert.Equal(0, Run("adduser", database, "O'Brien"));
            Assert.Equal(15, Scalar(database, Rights("O''Brien")));
            Assert.Equal(1, Run("adduser", database, "O'Brien"));
            Assert.Equal(1, Scalar(database, "select count(*) from T_User where Name = 'O''Brien'"));

            // Dropping the permission table makes the next adduser fail partway. No user row is
            // left behind, so the earlier insert is undone.
            Scalar(database, "Drop Table T_Permission");
            Assert.Equal(1, Run("adduser", database, "third"));
            Assert.Equal(0, Scalar(database, "select count(*) from T_User where Name = 'third'"));
        }

        [Fact]
        public void ImportCopiesEveryTableWithAnIdAndRefusesASecondImport()
        {
            string database = NewDatabase();
            Assert.Equal(0, Run("setup", database));
            // The old data is built as a DataSet in memory and written to a temporary XML file for
            // import.
            DataSet oset = new DataSet("Old");
            DataTable patterns = oset.Tables.Add("BODYPATN");
            patterns.Columns.Add("Code");
            patterns.Columns.Add("Name");
            patterns.Rows.Add("B1", "Stripes");
            patterns.Rows.Add("B2", "Hoops");
            oset.Tables.Add("OWNER").Columns.Add("Code");
            oset.Tables["OWNER"].Rows.Add("O1");
            string file = Path.GetTempFileName();
            oset.WriteXml(file);

            Assert.Equal(0, Run("import", database, file));
            Assert.Equal("Hoops", Scalar(database, "select Name from BODYPATN where Code = 'B2'"));
            // Each imported row gets its own Id, so two rows give two distinct values.
            Assert.Equal(2, Scalar(database, "select count(distinct Id) from BODYPATN"));
            Assert.Equal(1, Scalar(database, "select count(Id) from OWNER"));
            // A second import into the same database is refused with exit code 1.
            Assert.Equal(1, Run("import", database, file));
            File.Delete(file);
        }
    }
}
