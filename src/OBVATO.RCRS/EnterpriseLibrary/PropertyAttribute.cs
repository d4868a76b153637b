using System;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    /// <summary>
    /// 标记与数据表同名列对应的属性。
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyAttribute : Attribute
    {
    }
}
