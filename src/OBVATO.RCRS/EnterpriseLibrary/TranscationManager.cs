/*
 * Keeps a stack of SqlTransaction entries for each thread, begun on the top session connection of
 * SessionManager, so a session must be open first. The first BeginTranscation starts a real
 * transaction; a nested RequiresNew call pushes the same transaction again, and other modes push
 * nothing. Commit and Rollback pop one entry and act only when no entry still holds that
 * transaction, so inner calls change nothing. Example: Begin, Begin(RequiresNew), Commit, Commit
 * commits once, at the last call.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    /// <summary>
    /// 事务管理：每个线程一个事务栈，事务开在当前会话的连接上。
    /// </summary>
    public class TranscationManager : Stack<SqlTransaction>
    {
        [ThreadStatic]
        private static TranscationManager _instance;

        /// <summary>
        /// 获取当前线程的事务栈。
        /// </summary>
        public static TranscationManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new TranscationManager();
                return _instance;
            }
        }

        /// <summary>
        /// 在当前会话中开始事务。
        /// </summary>
        public static void BeginTranscation(TranscationMode mode)
        {
            if (Instance.Count == 0)
            {
                Instance.Push(SessionManager.Instance.Peek().BeginTransaction());
            }
            else if (mode == TranscationMode.RequiresNew)
            {
                Instance.Push(Instance.Peek());
            }
        }

        /// <summary>
        /// 提交事务，最后一个引用提交时才真正提交。
        /// </summary>
        public static void Commit()
        {
            SqlTransaction trans = Instance.Pop();
            if (!Instance.Contains(trans))
                trans.Commit();
        }

        /// <summary>
        /// 回滚事务，最后一个引用回滚时才真正回滚。
        /// </summary>
        public static void Rollback()
        {
            SqlTransaction trans = Instance.Pop();
            if (!Instance.Contains(trans))
                trans.Rollback();
        }
    }
}
