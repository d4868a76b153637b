/*
 * Appends semicolon-separated lines to data-log/log_data.txt under the application base directory,
 * filtering each entry against the LogLevel bit mask. Before each write, GetFileInfo creates the
 * file with a header line when it is absent. Once the file reaches 1024000 bytes, GetFileInfo
 * renames it to a dated backup and starts a fresh one.
 */
using System;
using System.Linq;
using System.IO;

namespace OBVATO.RCRS.Logging
{
    public class FileLog : ILog
    {
        private string path;
        private LogLevelType? logLevel;
        public FileLog()
        { }

        private string LogPath
        {
            get
            {
                // path holds a directory, and File.Exists is false for directories, so this branch
                // runs on every access, rebuilding the path and creating the folder if needed.
                if (path == null || !File.Exists(path))
                {
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data-log");
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        public LogLevelType? LogLevel
        {
            get
            {
                // Unset and set-to-null both read back as Error alone.
                if (logLevel == null)
                    logLevel = LogLevelType.Error;
                return logLevel;
            }

            set { logLevel = value; }
        }

        public void WriteLog(string message)
        {
            WriteLog(message, LogType.Debug);
        }


        public void WriteLog(string message, LogType type)
        {
            WriteLog(message, type, DateTime.Now);
        }

        public void WriteLog(string message, LogType type, DateTime datetime)
        {
            // LogType and LogLevelType share bit values, so the cast keeps the bit. With the
            // default level Error (4), a Warn entry (2) gives 2 & 4 = 0 and is dropped, while
            // level Warn|Error (6) lets it through. Plain WriteLog(message) logs as Debug, so it
            // is dropped under the default.
            LogLevelType logType = (LogLevelType)type;
            
            if ((int)(logType & LogLevel) == 0)
                return;

            // Serializes writes and rotation for this instance only; FileShare.ReadWrite lets
            // others open the file meanwhile.
            lock (this)
            {
                FileInfo fileInfo = GetFileInfo();
                using StreamWriter sw = new StreamWriter(fileInfo.Open(FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                sw.WriteLine(string.Format("{0};    {1};    {2};", type, datetime.ToString("yyyy-MM-dd HH:mm:ss"), message));
                sw.Flush();
                sw.Close();
            }
        }


        private FileInfo GetFileInfo()
        {
            FileInfo fileInfo = new FileInfo(Path.Combine(LogPath, "log_data.txt"));
            if (!fileInfo.Exists)
            {
                CreateLogFile(fileInfo);
            }
            else if (fileInfo.Length >= 1024000)
            {
                // The backup is named by the file's creation date as MMdd; if that name is taken,
                // suffixes _1 through _9999 are tried in turn.
                string bakFileName = Path.Combine(LogPath, string.Format("log_data_{0}.txt", fileInfo.CreationTime.ToString("MMdd")));
                if (File.Exists(bakFileName))
                {
                    for (int i = 1; i < 10000; i++)
                    {
                        bakFileName = Path.Combine(LogPath, string.Format("log_data_{0}_{1}.txt", fileInfo.CreationTime.ToString("MMdd"), i));
                        if (!File.Exists(bakFileName))
                            break;
                    }
                }
                // If all 9999 suffixed names exist, bakFileName is still the last one tried and
                // MoveTo throws IOException.
                fileInfo.MoveTo(bakFileName);
                fileInfo = new FileInfo(Path.Combine(LogPath, "log_data.txt"));
                CreateLogFile(fileInfo);
            }
            return fileInfo;

        }

        private void CreateLogFile(FileInfo fileInfo)
        {
            string path = Path.Combine(LogPath, fileInfo.Name);
            try
            {
                using FileStream fileStream = File.Create(path);
                StreamWriter sw = new StreamWriter(fileStream);
                sw.WriteLine("Log Type;    Date Time;   Content;");
                sw.Close();
                fileStream.Close();
            }
            catch (Exception ex)
            {
                // Only the original stack trace text is kept in the message; the caught exception
                // is not attached as InnerException.
                throw new ApplicationException(string.Format("Try to create log file failed!:{0}", ex.StackTrace));
            }
        }
    }
}
