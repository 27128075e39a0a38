using System;
using System.IO;
using HouseClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace House.Tests
{
    public class LogManagerTests
    {
        [Fact]
        public void ErrorWithoutExceptionRecordsTheBody()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            LogManager.SetLogPath(dir);
            LogManager.Error("Tag.Refresh: body is:", null, "<html>page body</html>");
            // Passing the 40K buffer flushes it to the day's file.
            LogManager.Error("filler", null, new string('x', 41000));

            string text = File.ReadAllText(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
            Assert.Contains("Tag.Refresh: body is:", text);
            Assert.Contains("<html>page body</html>", text);
            Directory.Delete(dir, true);
        }
    }
}
