using System;
using System.IO;
using HouseClient;
using HouseCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace House.Tests
{
    public class LogManagerTests
    {
        /// <summary>
        /// Logs through write into a new folder and are flushed there by passing the 40K buffer.
        /// </summary>
        private static string LogText(Action write)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            LogManager.SetLogPath(dir);
            write();
            LogManager.Error("filler", null, new string('x', 41000));
            return File.ReadAllText(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
        }

        [Fact]
        public void ErrorWithoutExceptionRecordsTheBody()
        {
            string text = LogText(() => LogManager.Error("Tag.Refresh: body is:", null, "<html>page body</html>"));
            Assert.Contains("Tag.Refresh: body is:", text);
            Assert.Contains("<html>page body</html>", text);
        }

        [Fact]
        public void ErrorFormatRecordsTheTextAndTheException()
        {
            string text = LogText(() => LogManager.ErrorFormat(new InvalidOperationException("boom"), "City {0} failed", "广州"));
            Assert.Contains("City 广州 failed", text);
            Assert.Contains("System.InvalidOperationException: boom", text);
        }

        [Fact]
        public void InitialPrunesOldLogsAndEmptiesTemp()
        {
            string log = Path.Combine(CityManager.CurrentPath, "Log");
            Directory.CreateDirectory(log);
            string old = Path.Combine(log, "old.log");
            string recent = Path.Combine(log, "recent.log");
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");
            // Mono takes a file's creation time from its last write.
            File.SetCreationTime(old, DateTime.Now.AddDays(-4));
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-4));
            string temp = Path.Combine(CityManager.FktongPath, "temp");
            Directory.CreateDirectory(temp);
            File.WriteAllText(Path.Combine(temp, "download.tmp"), "x");

            LogManager.Initial();

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            Assert.True(Directory.Exists(temp));
            Assert.Empty(Directory.GetFileSystemEntries(temp));
        }
    }
}
