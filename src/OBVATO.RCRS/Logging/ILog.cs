using System;

namespace OBVATO.RCRS.Logging
{
    /// <summary>
    /// 轻量级日志工具。
    /// 本人不推荐使用WriteLog(string message)方法，也不建议使用WriteLog(string message, LogType type)方法。
    /// 建议：使用WriteLog(string message, LogType type, DateTime datetime)方法。这个方法强制记录日志时间。
    /// </summary>
    public interface ILog
    {
        void WriteLog(string message);
        void WriteLog(string message, LogType type);
        void WriteLog(string message, LogType type, DateTime datetime);
    }

    /// <summary>
    /// Each member is a separate bit, so types combine; Warn | Error is 6.
    /// </summary>
    [Flags]
    public enum LogType
    {
        Debug = 1
        ,Warn = 2
        ,Error = 4
    };

    /// <summary>
    /// 运行日志的等级
    /// </summary>
    [Flags]
    public enum LogLevelType
    {
        /// <summary>
        /// Same numbers as LogType, member for member.
        /// </summary>
        Debug = 1,
        Warn = 2,
        Error = 4
    }
}
