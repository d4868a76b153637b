/*
 * Marks the primary-key property; insert writes it like any marked property, and CreateId puts a
 * new Guid in it only when PrimaryType is Guid.
 */
using System;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    /// <summary>
    /// 标记主键属性及其生成方式。
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryAttribute : Attribute
    {
        private PrimaryType _primaryType;

        /// <summary>
        /// 主键的生成方式，默认为Guid。
        /// </summary>
        public PrimaryType PrimaryType
        {
            get { return _primaryType; }
            set { _primaryType = value; }
        }
    }
}
