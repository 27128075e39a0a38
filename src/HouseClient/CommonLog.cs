/*
 * Buffers timestamped error and trace entries in memory, appends them to a dated UTF-8 log file,
 * and prunes old logs and temp folders at startup. LogManager is a static front whose single
 * LogHelper, created with an empty file prefix, receives every Error and ErrorFormat call, and
 * SetLogPath changes where that helper writes. LogHelper builds each entry outside its lock. Under
 * the lock it appends the entry to a shared buffer and writes the buffer to disk only once the
 * buffer passes 40960 characters or more than ten seconds have passed since the last write.
 * Initial reports its own delete failures through the same buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.IO;
using System.Web;
using System.Security.Cryptography;
using HouseClient;
using System.Data.SQLite;
using System.Threading;

namespace HouseClient
{
    public class LogManager
    {
        /// <summary>
        /// Because the prefix is empty, log file names are just the date plus .log.
        /// </summary>
        private static LogHelper _logHelper = null;
        static LogManager()
        {
            _logHelper = new LogHelper(string.Empty);
        }

        /// <summary>
        /// A null or empty path makes each flush fall back to the Log folder under the user
        /// directory.
        /// </summary>
        public static void SetLogPath(string path)
        {
            _logHelper.Logpath = path;
        }
        public static void Error(string tag, Exception ex)
        {
            Error(tag, ex, null);
        }

        public static void Error(string tag, Exception ex, string msg)
        {
            _logHelper.Error(tag, ex, msg);
        }

        /// <summary>
        /// The message becomes the tag on the entry's header line, with no exception text and no
        /// separate message section.
        /// </summary>
        public static void Error(string msg)
        {
            Error(msg, null);
        }
        /// <summary>
        /// Prunes three Log folders, then empties the temp folders under CurrentPath and FktongPath
        /// by deleting and recreating them. A temp folder that does not exist is not created. Any
        /// exception there is ignored, which can leave the folder as it was or missing.
        /// </summary>
        public static void Initial()
        {
            //[用户目录]下的只保留三天内的Log日志
            var logPath = Path.Combine(HouseCommon.CityManager.UserPath, "Log");
            ClearFolder(logPath);

            //[房客通]下的只保留三天内的Log日志
            logPath = Path.Combine(HouseCommon.CityManager.CurrentPath, "Log");
            ClearFolder(logPath);

            //软件目录中只保留三天内的日志
            logPath = Path.Combine(HouseCommon.CityManager.FktongPath, "Log");
            ClearFolder(logPath);


            logPath = Path.Combine(HouseCommon.CityManager.CurrentPath, "temp");
            if (Directory.Exists(logPath))
            {
                try
                {
                    Directory.Delete(logPath, true);
                    Directory.CreateDirectory(logPath);
                }
                catch
                { }
            }
            logPath = Path.Combine(HouseCommon.CityManager.FktongPath, "temp");
            if (Directory.Exists(logPath))
            {
                try
                {
                    Directory.Delete(logPath, true);
                    Directory.CreateDirectory(logPath);
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Deletes only top-level files whose creation time is more than three days old. A file
        /// created four days ago gives CreationTime plus 3 days still in the past and is removed,
        /// while one created two days ago is kept. A missing folder is skipped.
        /// </summary>
        private static void ClearFolder(string filePath)
        {
            if (Directory.Exists(filePath))
            {
                string[] files = Directory.GetFiles(filePath);
                foreach (string file in files)
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.CreationTime.AddDays(3) < System.DateTime.Now)
                    {
                        try
                        {
                            fileInfo.Delete();
                        }
                        catch (Exception ex)
                        {
                            // A failed delete is logged and the loop moves on to the next file.
                            Error("LogManager.Initial:", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The formatted text is used as the tag, so it leads the entry's header line. A format
        /// that does not match args throws from string.Format before anything is logged.
        /// </summary>
        public static void ErrorFormat(Exception ex, string format, params object[] args)
        {
            Error(string.Format(format, args), ex);
        }

    }

    public class LogHelper
    {
        const int MaxLength = 1024 * 10 * 4;//40K
        /// <summary>
        /// Time of the last flush, or of construction. Each entry's timestamp is compared with it
        /// to decide the ten-second flush.
        /// </summary>
        DateTime lasterWriter;
        public string Logpath = null;
        private string _prefix = null;
        private object _syncRoot = new object();
        System.Text.StringBuilder sbMemory = null;
        public LogHelper(string perfix)
        {
            _prefix = perfix;
            lasterWriter = DateTime.Now;
            sbMemory = new StringBuilder(MaxLength);
        }


        /// <summary>
        /// The header line holds the tag, a date and time, a millisecond count that is not
        /// zero-padded (5 ms prints as .5), and the thread name and id. A separator, the exception
        /// text if any and two blank lines follow, then an optional separator and msg. Nothing
        /// reaches disk until a call meets a flush condition.
        /// </summary>
        public void Error(string tag, Exception ex, string msg)
        {
            var dtNow = DateTime.Now;
            System.Text.StringBuilder errContent = new System.Text.StringBuilder(256);
            errContent.AppendLine(tag + " * " + dtNow.ToString("yyyy-MM-dd HH:mm:ss") + "." + dtNow.Millisecond + " Thread name:" + Thread.CurrentThread.Name + " Thread ID:" + Thread.CurrentThread.ManagedThreadId);
            errContent.AppendLine("===============================================================================================");
            if (ex != null)
            {
                string statckError = ex.ToString();
                errContent.AppendLine(statckError);
                errContent.AppendLine(); errContent.AppendLine();
            }
            else
            {
                errContent.AppendLine(); errContent.AppendLine();
            }
            if (!string.IsNullOrEmpty(msg))
            {
                errContent.AppendLine("===============================================================================================");
                errContent.AppendLine(msg); errContent.AppendLine(); errContent.AppendLine();
            }
            lock (this._syncRoot)
            {
                sbMemory.Append(errContent.ToString());
                var timeSpan = dtNow - lasterWriter;
                // Example: with the last flush at 0 s, an entry at 5 s is only buffered, and an
                // entry at 12 s gives 12 > 10 and writes both. Length counts characters, not
                // bytes.
                if (sbMemory.Length > MaxLength || timeSpan.TotalSeconds > 10)
                {
                    try
                    {
                        var logPath = string.IsNullOrEmpty(Logpath) ? Path.Combine(HouseCommon.CityManager.UserPath, "Log") : Logpath;
                        if (!Directory.Exists(logPath))
                        {
                            Directory.CreateDirectory(logPath);
                        }
                        // The file name uses the current clock rather than dtNow, so a flush just
                        // after midnight goes into the new day's file.
                        logPath = Path.Combine(logPath, _prefix + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                        File.AppendAllText(logPath, sbMemory.ToString(), Encoding.UTF8);
                    }
                    catch { }
                    // The buffer is cleared and the timer reset even when the write threw, so
                    // entries from a failed write are dropped rather than retried.
                    sbMemory.Remove(0, sbMemory.Length);
                    lasterWriter = dtNow;
                }
            }
        }

    }
}
