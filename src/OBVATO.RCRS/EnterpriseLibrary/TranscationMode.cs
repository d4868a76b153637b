using System.Data.SqlClient;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    /// <summary>
    /// 事务处理模式设定。
    /// </summary>
    public enum TranscationMode
    {
        /// <summary>
        /// 如果目前没有事物。在线程内开启一个新事务。如果目前事务已经开始，此修饰并不会改变。
        /// </summary>
        Required
        ,
        /// <summary>
        /// 如果目前没有事物。在线程内开启一个新事务。如果目前事务已经开始，此修饰并不会改变。只会使引用计数增加1.
        /// 这是一个新对象，请勿参考以"安全"方法实现。
        /// </summary>
        RequiresNew
    }
}
