/*
 * Builds SQL from the entity attributes: the table comes from [Record], and the columns from the
 * [Primary] and [Property] properties. Insert, update and delete commands are taken from
 * ConnectionPool and carry entity values as @pN parameters. Update sets only the names in Modifies
 * and keys on the current primary value. Caller conditions and sort text are pasted in as given,
 * and BuildGetEntitySQL inlines the id as a quoted literal.
 */
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.Text;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    /// <summary>
    /// 根据实体类的定义生成SQL命令，所有值都作为参数传递。
    /// </summary>
    public class SQLBuilder
    {
        private SQLBuilder()
        {
        }

        public static readonly SQLBuilder Instance = new SQLBuilder();

        public SqlCommand BuildInsertCommand<T>(IEntity entity)
        {
            SqlCommand cmd = ConnectionPool.Pool.GetCommand();
            StringBuilder columns = new StringBuilder();
            StringBuilder values = new StringBuilder();
            // Columns and values grow in the same loop, so they stay paired whatever order
            // reflection returns the properties in.
            foreach (PropertyInfo pi in typeof(T).GetProperties())
            {
                if (EntityHelper.GetPrimaryAttribute(pi) == null && EntityHelper.GetPropertyAttribute(pi) == null)
                    continue;
                if (columns.Length > 0)
                {
                    columns.Append(",");
                    values.Append(",");
                }
                columns.AppendFormat("[{0}]", pi.Name);
                // For User this gives "[Id],[Name],[Deleted]" against "@p0,@p1,@p2", with each
                // parameter typed from its property.
                values.Append(AddParameter(cmd, pi, PropertyHelper.GetValue(pi, entity)));
            }
            cmd.CommandText = string.Format("Insert Into [{0}]({1}) Values({2})", GetTableName(typeof(T)), columns, values);
            return cmd;
        }

        /// <summary>
        /// 只更新Modifies中的列。
        /// </summary>
        public SqlCommand BuildUpdateCommand<T>(IEntity entity)
        {
            SqlCommand cmd = ConnectionPool.Pool.GetCommand();
            StringBuilder sets = new StringBuilder();
            // Set parameters are added before the key's, so with Modifies holding Name the text is
            // "Update [T_User] Set [Name]=@p0 Where [Id] in (@p1)".
            foreach (string property in entity.Modifies.Keys)
            {
                if (sets.Length > 0)
                    sets.Append(",");
                sets.AppendFormat("[{0}]={1}", property, AddParameter(cmd, typeof(T).GetProperty(property), entity.Modifies[property]));
            }
            cmd.CommandText = string.Format("Update [{0}] Set {1} Where {2}", GetTableName(typeof(T)), sets, GetIdCondition<T>(cmd, new object[] { GetIdValue<T>(entity) }));
            return cmd;
        }

        public SqlCommand BuildDeleteCommand<T>(IEntity entity)
        {
            return BuildDeleteCommand<T>(new object[] { GetIdValue<T>(entity) });
        }

        public SqlCommand BuildDeleteCommand<T>(object[] idValues)
        {
            SqlCommand cmd = ConnectionPool.Pool.GetCommand();
            cmd.CommandText = string.Format("Delete From [{0}] Where {1}", GetTableName(typeof(T)), GetIdCondition<T>(cmd, idValues));
            return cmd;
        }

        /// <summary>
        /// condition为调用者的SQL条件，不含"where"。
        /// </summary>
        public SqlCommand BuildDeleteCommand<T>(string condition)
        {
            SqlCommand cmd = ConnectionPool.Pool.GetCommand();
            // A null or empty condition leaves out Where, so every row of the table is deleted.
            cmd.CommandText = string.Format("Delete From [{0}]{1}", GetTableName(typeof(T)), GetWhere(condition));
            return cmd;
        }

        public string BuildGetEntitySQL<T>(object id)
        {
            // The id is inlined as text with its quotes doubled, so O'Neil becomes 'O''Neil'.
            return string.Format("Select * From [{0}] Where [{1}]='{2}'", GetTableName(typeof(T)),
                EntityHelper.GetPrimaryProperty(typeof(T)).Name, id.ToString().Replace("'", "''"));
        }

        /// <summary>
        /// maxrecord为-1时不限制记录数。
        /// </summary>
        public string BuildListSQL(Type type, string condition, string sort, int maxrecord)
        {
            // Example: User, "Name = 'Bob'", "Name desc" and 2 give "Select top 2 * From [T_User]
            // Where Name = 'Bob' Order By Name desc"; any value but -1, 0 included, goes into top.
            return string.Format("Select {0}* From [{1}]{2}{3}", maxrecord == -1 ? "" : string.Format("top {0} ", maxrecord),
                GetTableName(type), GetWhere(condition), string.IsNullOrEmpty(sort) ? "" : " Order By " + sort);
        }

        private static string GetTableName(Type type)
        {
            return EntityHelper.GetRecordAttribute(type).TableName;
        }

        private static string GetWhere(string condition)
        {
            return string.IsNullOrEmpty(condition) ? "" : " Where " + condition;
        }

        private static object GetIdValue<T>(IEntity entity)
        {
            return PropertyHelper.GetValue(EntityHelper.GetPrimaryProperty(typeof(T)), entity);
        }

        private static string GetIdCondition<T>(SqlCommand cmd, object[] idValues)
        {
            PropertyInfo pi = EntityHelper.GetPrimaryProperty(typeof(T));
            string[] names = new string[idValues.Length];
            for (int i = 0; i < idValues.Length; i++)
                names[i] = AddParameter(cmd, pi, idValues[i]);
            // One parameter per id, all typed by the key property; for example, two ids on a fresh
            // command give "[Id] in (@p0,@p1)".
            return string.Format("[{0}] in ({1})", pi.Name, string.Join(",", names));
        }

        /// <summary>
        /// 添加按属性类型定类型的参数，返回参数名。
        /// </summary>
        private static string AddParameter(SqlCommand cmd, PropertyInfo property, object value)
        {
            string name = "@p" + cmd.Parameters.Count;
            // Names follow the current parameter count, so they stay unique within one command;
            // null becomes DBNull.Value because SqlClient treats a null Value as a parameter not
            // supplied.
            cmd.Parameters.Add(name, DataTypeMapping.GetSqlDbType(property.PropertyType)).Value = value ?? DBNull.Value;
            return name;
        }
    }
}
