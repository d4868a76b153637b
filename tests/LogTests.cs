/*
 * Checks the default log: error entries are written to data-log/log_data.txt under the base
 * directory, debug entries are dropped, and a file grown large enough is moved to a name carrying
 * its creation month and day before new entries go to a fresh file.
 */
using System;
using System.IO;
using OBVATO.RCRS.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    public class LogTests
    {
        [Fact]
        public void DefaultLogWritesErrorsDropsDebugAndMovesALargeFile()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data-log");
            // Deleting the folder first means the file holds only this test's lines.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            ILog log = LogFactory.GetDefaultLog();
            log.WriteLog("first error", LogType.Error);
            log.WriteLog("a debug line");
            string file = Path.Combine(folder, "log_data.txt");
            string text = File.ReadAllText(file);
            Assert.Contains("Error;", text);
            Assert.Contains("first error", text);
            Assert.DoesNotContain("a debug line", text);

            // Appending about a megabyte pushes the file past the size that makes the next write
            // move it.
            File.AppendAllText(file, new string('x', 1024000));
            // The moved name uses the file's creation time formatted as MMdd.
            string moved = Path.Combine(folder, string.Format("log_data_{0:MMdd}.txt", File.GetCreationTime(file)));
            log.WriteLog("second error", LogType.Error);
            Assert.Contains("first error", File.ReadAllText(moved));
            text = File.ReadAllText(file);
            Assert.Contains("second error", text);
            Assert.DoesNotContain("first error", text);
        }
    }
}
