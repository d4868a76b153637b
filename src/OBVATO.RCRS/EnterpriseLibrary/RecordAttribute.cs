/*
 * Names the table for an entity class; SQLBuilder reads TableName and writes it between square
 * brackets in each statement it builds.
 */
using System;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    /// <summary>
    /// 标记实体类对应的数据表。
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RecordAttribute : Attribute
    {
        private string _tableName;

        public RecordAttribute(string tableName)
        {
            _tableName = tableName;
        }

        /// <summary>
        /// 表名称
        /// </summary>
        public string TableName
        {
            get { return _tableName; }
        }
    }
}
