/*
 * Gives each entity type T table-mapped save, delete and query operations built on the inherited
 * Entity base. SQL text and commands come from SQLBuilder, they run through the base class's
 * ExecuteNonQuery and GetDataTable, and rows become objects through FillEntity. EntityHelper reads
 * the Record and Primary attributes on a type through reflection and throws when a required one is
 * absent. PropertyHelper writes column values onto properties and maps DBNull.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Transactions;
using System.Collections.Generic;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    /// <summary>
    /// Entity实体基类。
    /// </summary>
    /// <typeparam name="T">实体类</typeparam>
    public abstract class Entity<T> : Entity
    {
        /// <summary>
        /// 表名称
        /// </summary>
        public static string TableName
        {
            get
            {
                // Takes the first RecordAttribute on T, inherited ones included. With none it
                // yields an empty string instead of throwing as EntityHelper.GetRecordAttribute
                // does.
                object[] os = typeof(T).GetCustomAttributes(typeof(RecordAttribute), true);
                if (os != null && os.Length > 0)
                    return ((RecordAttribute)os[0]).TableName;

                return string.Empty;

            }
        }

        /// <summary>
        /// 保存实体
        /// </summary>
        /// <returns></returns>
        public virtual object Save()
        {
            SqlCommand sqlCmd = null;
            // CreateId runs before the insert command is built, so the builder already sees the id
            // set.
            if (IsNew)
            {
                CreateId();
                sqlCmd = SQLBuilder.Instance.BuildInsertCommand<T>(this);
            }
            else
            {
                // An existing entity with no recorded modifications builds no command, so nothing
                // is executed and AcceptChanged is skipped.
                if (Modifies.Count > 0)
                {
                    sqlCmd = SQLBuilder.Instance.BuildUpdateCommand<T>(this);
                }
            }
            if (sqlCmd != null)
            {
                ExecuteNonQuery(sqlCmd);

                //当数据保存之后，数据库与对象统一，所以要改变对象的状态为未改变。
                AcceptChanged();
            }

            // Returned in every branch, including when nothing was written.
            return GetIdValue();
        }
        /// <summary>
        /// 删除该实体
        /// </summary>
        public virtual void Delete()
        {
            SqlCommand sqlCmd = SQLBuilder.Instance.BuildDeleteCommand<T>(this);
            ExecuteNonQuery(sqlCmd);
        }

        /// <summary>
        /// 删除指定ID的实体
        /// </summary>
        /// <param name="idValues"></param>
        public static void Delete(object idValues)
        {
            // Wraps the single id in a one-element array. A string argument binds to the
            // Delete(string condition) overload instead, so a string id has to be passed typed as
            // object to reach this one.
            Delete(new object[] { idValues });
        }

        /// <summary>
        /// 删除指定Id集合的实体
        /// </summary>
        /// <param name="idValues"></param>
        public static void Delete(Object[] idValues)
        {
            SqlCommand sqlCmd = SQLBuilder.Instance.BuildDeleteCommand<T>(idValues);
            ExecuteNonQuery(sqlCmd);
        }

        public static void Delete(string condition)
        {
            // The condition text goes to the builder as given; no quoting is applied here.
            SqlCommand sqlCmd = SQLBuilder.Instance.BuildDeleteCommand<T>(condition);
            ExecuteNonQuery(sqlCmd);
        }

        /// <summary>
        /// 获取实体根据Id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static T GetById(object id)
        {
            string sql = SQLBuilder.Instance.BuildGetEntitySQL<T>(id);
            
            DataTable dt = GetDataTable(sql);

            // Zero rows and more than one row both yield default(T), which is null when T is a
            // class.
            if (dt.Rows.Count == 1)
            {
                DataRow dr = dt.Rows[0];
                return FillEntity<T>(dr); 
            }
            return default(T);
        }

        /// <summary>
        /// 得到实体表的所有实体。
        /// </summary>
        /// <param name="condition">查询的条件，不含"where"例如：id = '10' and sex = '1'</param>
        /// <returns></returns>
        public static List<T> GetByCondition(string condition)
        {
            return GetByCondition(condition, string.Empty);
        }

        /// <summary>
        /// 得到实体表的所有实体。
        /// </summary>
        /// <param name="condition">查询的条件，不含"where"例如：id = '10' and sex = '1'</param>
        /// <param name="sort">查询的排序方式，不含“order by”例如:id desc</param>
        /// <returns></returns>
        public static List<T> GetByCondition(string condition,string sort)
        {
            // -1 goes unchanged to BuildListSQL as the maximum record count. Together with the
            // empty sort from the one-argument overload, it forms the defaults that these shorter
            // forms pass on.
            return GetByCondition(condition,sort,-1);
        }

        /// <summary>
        /// 得到实体表的所有实体。
        /// </summary>
        /// <param name="condition">查询的条件，不含"where"例如：id = '10' and sex = '1'</param>
        /// <param name="sort">查询的排序方式，不含“order by”例如:id desc</param>
        /// <param name="maxrecord">查询最大记录数</param>
        /// <returns></returns>
        public static List<T> GetByCondition(string condition, string sort, int maxrecord)
        {
            string sql = SQLBuilder.Instance.BuildListSQL(typeof(T), condition, sort, maxrecord);

            DataTable dt = GetDataTable(sql);

            return FillEntity<T>(dt);
        }

        public static List<Entity<T>> GetEntityByCondition(string condition)
        {
            // The cast goes through object because C# cannot convert T to Entity<T> directly. An
            // element whose type does not derive from Entity<T> throws InvalidCastException, while
            // null stays null.
            return GetByCondition(condition).ConvertAll(t => (Entity<T>)(object)t);
        }
    }

    /// <summary>
    /// 该类主要存储Entity的数据结构
    /// </summary>
    internal class EntityHelper
    {
        internal static RecordAttribute GetRecordAttribute(Type type)
        {
            object[] os = type.GetCustomAttributes(typeof(RecordAttribute), true);
            if (os != null && os.Length > 0)
            {
                return (RecordAttribute)os[0];
            }

            // A type without RecordAttribute fails here with RCRSCommException, unlike the empty
            // string from Entity<T>.TableName.
            throw new RCRSCommException(string.Format("Can't find out a RcrordAttribute from this class: {0}", type.Name));

        }

        internal static PrimaryAttribute GetPrimaryAttribute(Type type)
        {
            PropertyInfo[] pis = type.GetProperties();

            PrimaryAttribute pa = null;
            // Stops at the first public property marked Primary, so when several properties are
            // marked only one is reported.
            foreach (PropertyInfo pi in pis)
            {
                pa = GetPrimaryAttribute(pi);
                if (pa != null)
                {
                    break;
                }
            }
            if (pa != null)
            {
                return pa;
            }

            throw new RCRSCommException(string.Format("A entity class need to define a primary key property: {0}", type.Name));
        }

        /// <summary>
        /// Returns null rather than throwing when the property is unmarked, so the Type overload
        /// can keep searching.
        /// </summary>
        internal static PrimaryAttribute GetPrimaryAttribute(PropertyInfo property)
        {

            PrimaryAttribute pa = null;
            object[] objs = property.GetCustomAttributes(typeof(PrimaryAttribute), true);

            if (objs != null && objs.Length > 0)
            {
                pa = (PrimaryAttribute)objs[0];
            }
            return pa;
        }

        internal static PropertyAttribute GetPropertyAttribute(PropertyInfo property)
        {
            object[] objs = property.GetCustomAttributes(typeof(PropertyAttribute), true);
            PropertyAttribute pa = null;
            if (objs != null && objs.Length > 0)
            {
                pa = (PropertyAttribute)objs[0];
            }
            return pa;
        }

        /// <summary>
        /// Uses the same first-match search as GetPrimaryAttribute(Type), but returns the
        /// PropertyInfo itself and throws the same exception when no property is marked.
        /// </summary>
        internal static PropertyInfo GetPrimaryProperty(Type type)
        {
            PropertyInfo[] pis = type.GetProperties();
            PropertyInfo rPi = null;
            foreach (PropertyInfo pi in pis)
            {
                object[] oj = pi.GetCustomAttributes(typeof(PrimaryAttribute), true);
                if (oj != null && oj.Length > 0)
                {
                    rPi = pi;
                    break;

                }
            }
            if (rPi != null)
            {
                return rPi;
            }
            throw new RCRSCommException(string.Format("A entity class need to define a primary key property: {0}", type.Name));
        }

    }

    internal class PropertyHelper
    {
        internal static void SetValueToProperty(PropertyInfo property,object instance, object value)
        {
            // DBNull becomes null only for reference-type properties. Value-type ones, Nullable<T>
            // included since it is a value type, keep whatever they held; for example, an int?
            // keeps its prior value.
            if (value == DBNull.Value)
            {
                if (!property.PropertyType.IsValueType)
                {
                    property.SetValue(instance, null, null);
                }
            }
            else
            {
                // No conversion happens here, so the column value's runtime type must fit the
                // property or SetValue throws ArgumentException.
                property.SetValue(instance, value, null);
            }
        }

        internal static object GetValue(PropertyInfo property,object instance)
        {
            return property.GetValue(instance, null);
        }
    }
}
