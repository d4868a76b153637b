/*
 * Keeps the connection string in one static field shared by every thread; the example sets it
 * before any entity call.
 */
namespace OBVATO.RCRS.EnterpriseLibrary
{
    /// <summary>
    /// 库的设置，由调用者设定。
    /// </summary>
    public class Config
    {
        private static string _connectionString;

        /// <summary>
        /// 数据库连接字符串。
        /// </summary>
        public static string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }
    }
}
