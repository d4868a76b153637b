/*
 * Sets up and maintains the application's SQL Server database: connection tests, database creation
 * from script files, version upgrades, adding a user with permissions, and importing data sets
 * from an older version. Callers pass a full connection string to each static method, which opens
 * its own SqlConnection and closes it before returning or rethrowing. Creation and upgrade route
 * through ExecuteScript, which runs .sql files found in the application base directory batch by
 * batch. Importing old data first rebuilds one table per DataTable from text columns and then runs
 * a migration script over those tables.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using OBVATO.RCRS.Logging;

namespace OBVATO.Asset.InitApp
{
    internal class DBHelper
    {
        /// <summary>
        /// Returns true after a successful open and close; any failure is rethrown, so this never
        /// returns false.
        /// </summary>
        internal static bool Testing(string connection)
        {
            System.Data.SqlClient.SqlConnection conn = new SqlConnection(connection);
            try
            {
                conn.Open();
                conn.Close();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            return true;
        }

        internal static void AddUser(string connection, string userName)
        {
            System.Data.SqlClient.SqlConnection conn = new SqlConnection(connection);
            SqlTransaction trans = null;
            try
            {
                conn.Open();
                trans = conn.BeginTransaction();
                // The duplicate check runs inside the same transaction as the inserts, so the
                // count and the new rows commit or roll back together.
                SqlCommand comm = new SqlCommand(string.Format("Select count(*) From T_User where Name='{0}'", userName.Replace("'","''")));
                comm.Connection = conn;
                comm.Transaction = trans;
                int c = (int)comm.ExecuteScalar();
                if (c > 0)
                {
                    // Throwing here lands in the catch below, which rolls back the still-empty
                    // transaction before rethrowing.
                    throw new System.ApplicationException("The user has exits!");
                }
                InsertUserAndPermissions(comm, userName);
                trans.Commit();
                conn.Close();
            }
            catch (System.Exception ex)
            {
                // Rollback is only tried while the connection is open; if Open itself failed,
                // trans is still null and nothing is undone.
                if (conn.State == ConnectionState.Open)
                {
                    if (trans != null)
                        trans.Rollback();
                    conn.Close();
                }
                throw ex;
            }
        }

        /// <summary>
        /// Reuses the caller's command, so every statement here joins the caller's transaction and
        /// connection.
        /// </summary>
        private static void InsertUserAndPermissions(SqlCommand comm,string userName)
        {
           // The new user's own Id is written as CreateBy and UpdateBy, so the row records itself
           // as creator.
           Guid userId = Guid.NewGuid();
            // Single quotes in the name are doubled so a name like O'Neil is stored as typed.
            comm.CommandText = string.Format("Insert Into T_User(Id,Name,Deleted,CreateBy,CreateDate,UpdateBy,UpdateDate) Values('{0}','{1}',0,'{0}',getdate(),'{0}',getdate())", userId,userName.Replace("'","''"));
            comm.ExecuteNonQuery();
            // For each of the 15 descriptions, the function row is looked up, inserted if absent,
            // and then linked to the user by one T_Permission row.
            List<string> functions = GetFunctionItem();
            SqlDataReader reader;
            Guid? fId;
            foreach (string func in functions)
            {
                comm.CommandText = string.Format("Select Id From T_Function where Description='{0}'", func);
                reader = comm.ExecuteReader();
                fId = null;
                if (reader.Read())
                {
                    fId = (Guid)reader[0];
                }
                // The reader must be closed before the same connection runs the next statement, as
                // SqlClient allows one open reader per connection by default.
                reader.Close();
                if (!fId.HasValue)
                {
                    fId = Guid.NewGuid();
                    comm.CommandText = string.Format("Insert Into T_Function(id,Description) values('{0}','{1}')",fId.Value,func);
                    comm.ExecuteNonQuery();
                }
                // Every permission row gets HasRight 15 and a server-generated Id from newid().
                comm.CommandText = string.Format("Insert Into T_Permission(Id,FunctionId,UserId,HasRight) Values(newid(),'{0}','{1}',15)",fId.Value,userId);
                comm.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The strings must match T_Function.Description exactly, since lookup is by equality; a
        /// changed wording makes a new function row instead of reusing the old one.
        /// </summary>
        private static List<string> GetFunctionItem()
        {
            List<string> list = new List<string>();
            list.Add("Colour Maintenance");
            list.Add("Horse Ownership Maintenance");
            list.Add("Output Racing Colours");
            list.Add("Pattern Maintenance");
            list.Add("Purge Audit Log");
            list.Add("Racing Colours Approve/Reject");
            list.Add("Racing Colours De-Register");
            list.Add("Racing Colours Design");
            list.Add("Racing Colours Register");
            list.Add("Rebuild Racing Colours");
            list.Add("Reports");
            list.Add("Similarity Maintenance");
            list.Add("System Config");
            list.Add("User Maintenance");
            list.Add("Owner Maintenance");
            return list;
        }

        /// <summary>
        /// Shorthand that always issues CREATE DATABASE before running the scripts.
        /// </summary>
        internal static void CreateDatabase(string connection,string databaseName)
        {
            CreateDatabase(connection, databaseName,true);
        }

        /// <summary>
        /// With isCreateDatabase false, the named database must already exist, and the scripts are
        /// run into it as they are.
        /// </summary>
        internal static void CreateDatabase(string connection, string databaseName,bool isCreateDatabase)
        {
            SqlConnection conn = new SqlConnection(connection);
            try
            {
                conn.Open();
                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;
                if (isCreateDatabase)
                {
                    // A ] in the name is doubled to stay inside the bracketed identifier, e.g. a]b
                    // becomes [a]]b].
                    comm.CommandText = string.Format("Create Database [{0}] COLLATE Chinese_PRC_CI_AS", databaseName.Replace("]", "]]"));
                    comm.ExecuteNonQuery();
                }
                // Switches the open connection to the new database so the scripts below create
                // their objects there and not in the catalog of the connection string.
                conn.ChangeDatabase(databaseName);

                // Tables, then stored procedures, then views; a script file that is absent is
                // skipped without error.
                ExecuteTableScript(comm);
                ExecuteStoredProcedureScript(comm);
                ExecuteViewScript(comm);
                conn.Close();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }
        }

        /// <summary>
        /// The presence of the T_Colour user table is the test for an existing database; without it
        /// an ApplicationException is thrown instead of upgrading.
        /// </summary>
        internal static bool UpgradeDatabase(string connection)
        {
            SqlConnection conn = new SqlConnection(connection);
            try
            {
                conn.Open();
                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;
                if (ExistsTColour(comm))
                {
                    // Finds no script for the current assembly version and returns quietly, so the
                    // method still reports true.
                    ExecuteUpgradeScript(comm);
                }
                else
                {
                    throw new ApplicationException("数据库不存在，是否需要重新创建?");
                }
                conn.Close();
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Dispose();
            }
            return true;
        }

        internal static bool ExistsTColour(SqlCommand comm)
        {
            // type 'U' limits the match to user tables, so a view or procedure named T_Colour does
            // not count.
            comm.CommandText = "Select count(*) from sysobjects where Name='T_Colour' and type ='U'";
            return (int)comm.ExecuteScalar() > 0;
        }

        /// <summary>
        /// Checks for the Windows login name of the running process; any error, such as a missing
        /// T_User table, is swallowed and reported as false.
        /// </summary>
        internal static bool ExistsCurrentUser(string connection)
        {
            SqlCommand comm = new SqlCommand();
            comm.Connection = new SqlConnection(connection);
            bool flag = false;
            try
            {
                comm.Connection.Open();
                comm.CommandText = "Select count(*) From T_User where Name=@name";
                comm.Parameters.AddWithValue("@name", System.Environment.UserName);
                if ((int)comm.ExecuteScalar() > 0)
                {
                    flag = true;
                }
                else
                {
                    flag = false;
                }
                comm.Connection.Close();
            }
            catch
            {
                if (comm.Connection.State == ConnectionState.Open)
                {
                    comm.Connection.Close();
                }
            }
            return flag;
        }

        internal static bool ExistsDatabase(string connection,string database)
        {
            SqlCommand comm = new SqlCommand();
            comm.Connection = new SqlConnection(connection);
            bool flag = false;
            try
            {
                comm.Connection.Open();
                comm.CommandText = "select count(*) from master.dbo.sysdatabases where name=@name";
                // A null name becomes DBNull, which matches no row, so the result is false.
                comm.Parameters.AddWithValue("@name", (object)database ?? DBNull.Value);
                if ((int)comm.ExecuteScalar() > 0)
                {
                    flag = true;
                }
                else
                {
                    flag = false;
                }
                comm.Connection.Close();
            }
            catch
            {
                if (comm.Connection.State == ConnectionState.Open)
                {
                    comm.Connection.Close();
                }
            }
            return flag;
        }

        private static void ExecuteTableScript(SqlCommand comm)
        {
            string scriptFileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Asset_TableScript.sql");
            if (!File.Exists(scriptFileName))
            {
                return;
            }
            ExecuteScript(comm, scriptFileName);
        }

        private static void ExecuteViewScript(SqlCommand comm)
        {
            string scriptFileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Asset_ViewScript.sql");
            if (!File.Exists(scriptFileName))
            {
                return;
            }
            ExecuteScript(comm, scriptFileName);
        }

        private static void ExecuteStoredProcedureScript(SqlCommand comm)
        {
            string scriptFileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Asset_StoreProdure.sql");
            if (!File.Exists(scriptFileName))
            {
                return;
            }
            ExecuteScript(comm, scriptFileName);
        }

        private static void ExecuteUpgradeScript(SqlCommand comm)
        {
            Version version = typeof(DBHelper).Assembly.GetName().Version;
            string scriptFileName = System.AppDomain.CurrentDomain.BaseDirectory + string.Format("RCRS_Script_{0}_{1}_{2}_{3}.sql", version.Major, version.Minor, version.Build, version.Revision);
            if (!File.Exists(scriptFileName))
            {
                return;
            }
            ExecuteScript(comm, scriptFileName);
        }

        /// <summary>
        /// Splits the file into batches at lines of GO alone and runs each batch on its own,
        /// because GO is a tool separator that SQL Server rejects inside a command.
        /// </summary>
        private static void ExecuteScript(SqlCommand comm, string scriptFileName)
        {
            using System.IO.StreamReader sr = new System.IO.StreamReader(scriptFileName,System.Text.Encoding.Default);
            // Lines are gathered into sql until a GO line; text after the last GO is never sent,
            // so every batch must be closed by a GO line.
            string line = sr.ReadLine();
            string sql = "";
            while (line != null)
            {
                // A line of GO alone, in any case, is a separator.
                if (line.Trim().ToUpper() == "GO")
                {
                    try
                    {
                        comm.CommandText = sql;
                        // Skips empty batches, such as two GO lines in a row, which would leave
                        // sql empty.
                        if (sql.Length > 0)
                            comm.ExecuteNonQuery();
                    }
                    catch (System.Exception ex)
                    {
                        // The failing batch text is logged before rethrowing; batches already run
                        // stay applied and the rest of the file is not run.
                        LogFactory.GetDefaultLog().WriteLog(string.Format("SQL:{0}", sql), LogType.Error);
                        throw ex;
                    }
                    sql = "";
                }
                else
                {
                    // Each line is prefixed with a line break, so a batch keeps its line
                    // structure.
                    sql = sql + "\r\n" + line;
                }
                line = sr.ReadLine();
            }
            sr.Close();
        }

        /// <summary>
        /// Returns true when no object named BODYPATN exists; otherwise throws, so callers use it
        /// as a guard before importing.
        /// </summary>
        internal static bool OldDataHasImported(string connection)
        {
            SqlConnection conn = new SqlConnection(connection);
            conn.Open();
            try
            {
                SqlCommand comm = new SqlCommand();
                comm.CommandText = string.Format("Select count(*) From sysobjects where Name='{0}'", "BODYPATN");
                comm.Connection = conn;
                int c = (int)comm.ExecuteScalar();
                if (c > 0)
                {
                    throw new ApplicationException("Can't reduplicate migration data!");
                }
                return true;
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Each table is loaded on a freshly opened connection, closed in finally before the next;
        /// the first failure is logged and stops the import, leaving earlier tables in place.
        /// </summary>
        public static void ImportOldVerData(DataSet oset,string connection)
        {
            SqlConnection conn = new SqlConnection(connection);
            try
            {
                foreach (DataTable dt in oset.Tables)
                {
                    conn.Open();
                    try
                    {
                        UpdateOldVerDataTable(dt, conn);
                    }
                    catch (System.Exception ex1)
                    {
                        LogFactory.GetDefaultLog().WriteLog(string.Format("Fail to import {0} :{1}", dt.TableName,ex1.Message));
                        throw ex1;
                    }
                    finally
                    {
                        conn.Close();
                    }
                }

                conn.Open();
                try
                {
                    SqlCommand comm = new SqlCommand();
                    comm.Connection = conn;
                    // Runs only after every table loaded; the script is expected to read the
                    // tables just built from the data set.
                    ExecuteScript(comm, System.AppDomain.CurrentDomain.BaseDirectory + "RCRS_Stript_Migration.sql");
                }
                catch (System.Exception ex2)
                {
                    LogFactory.GetDefaultLog().WriteLog(string.Format("Fail to execute upgrade script:{0}\n\r{1}", ex2.Message,ex2.StackTrace));
                    throw ex2;
                }
                finally
                {
                    conn.Close();
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Drops and recreates a table named after the DataTable with every column as
        /// nVarchar(1000), then inserts each row through parameters.
        /// </summary>
        private static void UpdateOldVerDataTable(DataTable table, SqlConnection conn)
        {
            System.Data.SqlClient.SqlCommand comm = new SqlCommand();
            comm.Connection = conn;

            StringBuilder strBui = new StringBuilder();
            // For a table T with columns A and B this builds: IF exists(...) Drop Table T;Create
            // Table T(A nVarchar(1000),B nVarchar(1000));
            strBui.AppendFormat("IF exists(Select * From sysobjects where name='{0}')", table.TableName);
            strBui.AppendFormat("   Drop Table {0};", table.TableName);
            strBui.AppendFormat("Create Table {0}(", table.TableName);
            for (int i = 0; i < table.Columns.Count; i++)
            {
                if (i > 0)
                {
                    strBui.Append(",");
                }
                strBui.AppendFormat("{0} {1}", table.Columns[i].ColumnName,string.Format("nVarchar({0})",1000));
                // The closing parenthesis is only added after the last column, so the list stays
                // well formed for any column count above zero.
                if (i == table.Columns.Count - 1)
                {
                    strBui.Append(");");
                }
            }
            LogFactory.GetDefaultLog().WriteLog(strBui.ToString());
            comm.CommandText = strBui.ToString();
            comm.ExecuteNonQuery();
            // flag is false until the first row is inserted; parameters are added once for that
            // row and their values replaced for later rows.
            bool flag = false;
            try
            {
                foreach (DataRow row in table.Rows)
                {
                    string sqlInsert = table.TableName;
                    string param = "Values";
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        if (i == 0)
                        {
                            sqlInsert += "(";
                            param += "(";
                        }
                        if (i > 0)
                        {
                            sqlInsert += ",";
                            param += ",";
                        }
                        // The column list and the parameter list are built in step, e.g. T(A,B)
                        // and Values(@A,@B), giving Insert Into T(A,B) Values(@A,@B);
                        sqlInsert += table.Columns[i].ColumnName;
                        param += string.Format("@{0}", table.Columns[i].ColumnName);
                        if (!flag)
                        {
                            // Values are passed as parameters, so the text and nulls of old data
                            // reach the table unchanged.
                            comm.Parameters.AddWithValue(table.Columns[i].ColumnName, row[table.Columns[i].ColumnName]);
                        }
                        else
                        {
                            comm.Parameters[table.Columns[i].ColumnName].Value = row[table.Columns[i].ColumnName];
                        }
                        if (i == table.Columns.Count - 1)
                        {
                            sqlInsert += ")";
                            param += ")";
                        }
                    }
                    sqlInsert = string.Format("Insert Into {0} {1};", sqlInsert, param);
                    comm.CommandText = sqlInsert;
                    comm.ExecuteNonQuery();
                    flag = true;
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            // The Id column is added only after all rows are in, and its default newid() fills a
            // distinct value for every row already inserted.
            comm.CommandText = string.Format("Alter Table {0} Add [Id]  uniqueidentifier not null default newid()", table.TableName);
            comm.ExecuteNonQuery();
        }
    }
}
