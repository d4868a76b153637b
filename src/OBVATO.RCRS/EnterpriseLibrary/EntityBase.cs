/*
 * Base for entities: it tracks whether an instance is new and which properties were changed
 * through SetValue. It fills primary keys according to the key's PrimaryType and runs SQL through
 * commands and connections from ConnectionPool. FillEntity copies same-named columns into a new T
 * for each row and then calls AcceptChanged, so loaded entities start as not new with an empty
 * Modifies. ExecuteNonQuery opens a closed connection only for the length of its call and leaves
 * an already open one, such as a session's, open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    /// <summary>
    /// Entity实体的非泛型基类：记录状态与修改，并执行数据库命令。
    /// </summary>
    public abstract class Entity : IEntity
    {
        private bool _isNew = true;

        /// <summary>
        /// Maps a property name to the last value given through SetValue; setting the same name
        /// again overwrites it, and plain property setters never reach it.
        /// </summary>
        private Dictionary<string, object> _modifies = new Dictionary<string, object>();

        public bool IsNew
        {
            get { return _isNew; }
        }

        public void SetValue(string property, object value)
        {
            PropertyHelper.SetValueToProperty(GetType().GetProperty(property), this, value);
            _modifies[property] = value;
        }

        public object GetValue(string property)
        {
            return PropertyHelper.GetValue(GetType().GetProperty(property), this);
        }

        public Dictionary<string, object> Modifies
        {
            get { return _modifies; }
        }

        public void AcceptChanged()
        {
            _modifies.Clear();
            _isNew = false;
        }

        /// <summary>
        /// 按主键的生成方式生成Id：Guid生成新值，Assign保留调用者的值。
        /// </summary>
        protected void CreateId()
        {
            PropertyInfo pi = EntityHelper.GetPrimaryProperty(GetType());
            // With any other PrimaryType the property keeps the value the caller gave it.
            if (EntityHelper.GetPrimaryAttribute(pi).PrimaryType == PrimaryType.Guid)
                PropertyHelper.SetValueToProperty(pi, this, Guid.NewGuid());
        }

        protected object GetIdValue()
        {
            return PropertyHelper.GetValue(EntityHelper.GetPrimaryProperty(GetType()), this);
        }

        /// <summary>
        /// 执行命令；会话中已打开的连接保持打开，其它连接在调用前后打开和关闭。
        /// </summary>
        protected static int ExecuteNonQuery(SqlCommand cmd)
        {
            // True only when this call opened the connection, so the finally closes just that one;
            // a session's connection, already open, stays open for the next command.
            bool open = cmd.Connection.State != ConnectionState.Open;
            if (open)
                cmd.Connection.Open();
            try
            {
                return cmd.ExecuteNonQuery();
            }
            finally
            {
                if (open)
                    cmd.Connection.Close();
            }
        }

        /// <summary>
        /// 查询数据表；SqlDataAdapter只开关它自己打开的连接。
        /// </summary>
        protected static DataTable GetDataTable(string sql)
        {
            SqlCommand cmd = ConnectionPool.Pool.GetCommand();
            cmd.CommandText = sql;
            DataTable dt = new DataTable();
            new SqlDataAdapter(cmd).Fill(dt);
            return dt;
        }

        /// <summary>
        /// 用同名列填充[Primary]和[Property]属性，返回的实体不是新实体。
        /// </summary>
        protected static T FillEntity<T>(DataRow dr)
        {
            T entity = Activator.CreateInstance<T>();
            foreach (PropertyInfo pi in typeof(T).GetProperties())
            {
                // Unmarked properties and those without a same-named column keep their defaults; a
                // NULL column reaches PropertyHelper as DBNull.Value.
                if ((EntityHelper.GetPrimaryAttribute(pi) != null || EntityHelper.GetPropertyAttribute(pi) != null)
                    && dr.Table.Columns.Contains(pi.Name))
                    PropertyHelper.SetValueToProperty(pi, entity, dr[pi.Name]);
            }
            ((IEntity)entity).AcceptChanged();
            return entity;
        }

        /// <summary>
        /// One entity per row, in row order; an empty table gives an empty list.
        /// </summary>
        protected static List<T> FillEntity<T>(DataTable dt)
        {
            List<T> list = new List<T>();
            foreach (DataRow dr in dt.Rows)
                list.Add(FillEntity<T>(dr));
            return list;
        }
    }
}
