/*
 * Hands out ADO.NET connections and commands through the shared Pool instance. GetCommand attaches
 * the connection on top of SessionManager's stack when a session exists, plus the top transaction
 * from TranscationManager if one is open; otherwise it attaches a fresh connection built from
 * Config.ConnectionString.
 */
using System.Data.SqlClient;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    /// <summary>
    /// 连接池。
    /// </summary>
    public class ConnectionPool
    {

        /// <summary>
        /// Private, so outside code reaches an instance only through Pool.
        /// </summary>
        private ConnectionPool()
        {

        }

        /// <summary>
        /// 获取数据库连接池。
        /// </summary>
        public static readonly ConnectionPool Pool = new ConnectionPool();

        /// <summary>
        /// 获取Connection链接。
        /// </summary>
        /// <returns></returns>
        public SqlConnection GetConnection()
        {
            // Creates a new, unopened connection on every call; nothing here keeps or disposes it.
            return new SqlConnection(Config.ConnectionString);
        }

        /// <summary>
        /// 获取SqlCommand对象。
        /// </summary>
        /// <returns></returns>
        public SqlCommand GetCommand()
        {
            SqlCommand cmd = new SqlCommand();

            if (SessionManager.Instance.Count > 0)//当前会话的模式。
            {
                cmd.Connection = SessionManager.Instance.Peek();
                if (TranscationManager.Instance.Count > 0)
                {
                    cmd.Transaction = TranscationManager.Instance.Peek();
                }
            }
            else
            {
                cmd.Connection = GetConnection();
            }
            return cmd;
        }
    }
}
