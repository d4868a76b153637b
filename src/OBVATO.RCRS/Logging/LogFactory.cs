/*
 * Hands out one FileLog, created with the class and shared by every caller and thread.
 */
namespace OBVATO.RCRS.Logging
{
    /// <summary>
    /// 日志工厂。
    /// </summary>
    public class LogFactory
    {
        private static readonly ILog defaultLog = new FileLog();

        /// <summary>
        /// 获取默认日志(文件日志)。
        /// </summary>
        public static ILog GetDefaultLog()
        {
            return defaultLog;
        }
    }
}
