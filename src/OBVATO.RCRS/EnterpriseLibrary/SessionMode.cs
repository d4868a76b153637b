using System.Data.SqlClient;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    /// <summary>
    /// 会话模式的设定
    /// </summary>
    public enum SessionMode
    {
        /// <summary>
        /// 如果未建立，就区当前线程直接建立一个数据库连接会话。如果已经建立连接会话就不会进行任何动作。
        /// </summary>
        Required
        ,
        /// <summary>
        /// 如果未建立，就区当前线程直接建立一个数据库连接会话。如果已经建立连接会话，会话模式不会改变。只会使引用计数增加1.
        /// 这是一个新对象，请勿参考以"安全"方法实现。
        /// </summary>
        RequiresNew

    }
}
