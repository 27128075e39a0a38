/*
 * Tests the static logger by pointing it at a fresh temporary folder, writing entries and reading
 * back the day's log file, and checks that start-up removes old logs and empties the temp folder.
 * The tests change shared static state (the log path and the current user), so the assembly
 * attribute below runs them one at a time.
 */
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
            // A new GUID folder per call keeps entries from earlier tests out of the file being
            // read.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            LogManager.SetLogPath(dir);
            write();
            // The 41000-character body is larger than the buffer, so everything written before it
            // has reached the file by the time it is read.
            LogManager.Error("filler", null, new string('x', 41000));
            // The file is named after the current date, e.g. 2024-05-01.log, so the read has to
            // use the same yyyy-MM-dd format.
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
            // A non-ASCII argument checks that formatted text reaches the file without losing
            // characters.
            string text = LogText(() => LogManager.ErrorFormat(new InvalidOperationException("boom"), "City {0} failed", "广州"));
            Assert.Contains("City 广州 failed", text);
            Assert.Contains("System.InvalidOperationException: boom", text);
        }

        [Fact]
        public void InitialPrunesOldLogsAndEmptiesTemp()
        {
            HouseUserInfo user = HouseGlobal.CurrentUser;
            // The user is swapped before the CityManager paths are read, and the old one is put
            // back right after Initial.
            HouseGlobal.CurrentUser = new HouseUserInfo { UserName = "logger" };
            string[] logs = { Path.Combine(CityManager.UserPath, "Log"), Path.Combine(CityManager.CurrentPath, "Log"), Path.Combine(CityManager.FktongPath, "Log") };
            foreach (string log in logs)
            {
                Directory.CreateDirectory(log);
                string old = Path.Combine(log, "old.log");
                File.WriteAllText(old, "old");
                // Mono takes a file's creation time from its last write.
                File.SetCreationTime(old, DateTime.Now.AddDays(-4));
                File.SetLastWriteTime(old, DateTime.Now.AddDays(-4));
            }
            // This file is written now, so it must survive and shows that pruning goes by age, not
            // by folder.
            string recent = Path.Combine(logs[0], "recent.log");
            File.WriteAllText(recent, "recent");
            string temp = Path.Combine(CityManager.FktongPath, "temp");
            Directory.CreateDirectory(temp);
            File.WriteAllText(Path.Combine(temp, "download.tmp"), "x");

            LogManager.Initial();
            HouseGlobal.CurrentUser = user;

            Assert.All(logs, log => Assert.False(File.Exists(Path.Combine(log, "old.log"))));
            Assert.True(File.Exists(recent));
            // The temp folder itself must remain; only its contents are removed.
            Assert.True(Directory.Exists(temp));
            Assert.Empty(Directory.GetFileSystemEntries(temp));
        }
    }
}
