/*
 * Keeps a stack of SqlConnection entries for each thread. BeginSession opens a pooled connection
 * only when the stack is empty; a nested call pushes the same connection again under RequiresNew
 * and adds nothing under other modes. EndSession pops one entry and closes the connection once no
 * entry holds it any longer. Begin and end calls must pair, since popping an empty stack throws.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    /// <summary>
    /// 会话管理：每个线程一个连接栈，会话内的实体操作共用栈顶的连接。
    /// </summary>
    public class SessionManager : Stack<SqlConnection>
    {
        [ThreadStatic]
        private static SessionManager _instance;

        /// <summary>
        /// 获取当前线程的会话栈。
        /// </summary>
        public static SessionManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new SessionManager();
                return _instance;
            }
        }

        /// <summary>
        /// 开始会话。
        /// </summary>
        public static void BeginSession(SessionMode mode)
        {
            if (Instance.Count == 0)
            {
                SqlConnection conn = ConnectionPool.Pool.GetConnection();
                conn.Open();
                Instance.Push(conn);
            }
            else if (mode == SessionMode.RequiresNew)
            {
                Instance.Push(Instance.Peek());
            }
        }

        /// <summary>
        /// 结束会话，最后一个引用结束时关闭连接。
        /// </summary>
        public static void EndSession()
        {
            SqlConnection conn = Instance.Pop();
            if (!Instance.Contains(conn))
                conn.Close();
        }
    }
}
