/*
 * Detects SQLite "database disk image is malformed" errors and rebuilds the damaged file. It dumps
 * the file with the sqlite3 shell and reloads the dump into a fresh file. Init prepares a repairdb
 * folder under the current directory, holding a batch script and two sqlite3 command scripts. The
 * database wrappers call TryRepair from their catch blocks. It checks the error, marks the path as
 * in repair and runs the caller's close callback. It then runs the script, swaps in the rebuilt
 * file after backing up the original, and runs the caller's retry callback. One static lock
 * serializes all repairs, and paths are compared in lower case.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;

using System.Windows.Forms;

namespace HouseClient.Tools
{
    public class RepairDBHelper
    {
        /// <summary>
        /// All paths are fixed from the current directory when the class is first used. ExecBat
        /// makes the batch script cd to that same directory, so sqlite3.exe is expected to be
        /// there.
        /// </summary>
        private static string _RepairFolderRootPath = Path.Combine(Directory.GetCurrentDirectory(), "repairdb");
        private static string _RepairTempFolderPath = Path.Combine(_RepairFolderRootPath, "temp");
        private static string _Sqlite3FilePath = Path.Combine(Directory.GetCurrentDirectory(), "sqlite3.exe");
        private static string _RepairBatFilePath = Path.Combine(_RepairFolderRootPath, "repair.bat");
        private static string _Repair1FilePath = Path.Combine(_RepairFolderRootPath, "repair_1");
        private static string _Repair2FilePath = Path.Combine(_RepairFolderRootPath, "repair_2");

        /// <summary>
        /// Lower-cased paths of databases under repair. The list is read and changed only inside
        /// _lockRepair.
        /// </summary>
        private static List<string> _RepairDBList = new List<string>();

        /// <summary>
        /// Set before the setup work runs, so a failed Init is only logged and is not retried.
        /// </summary>
        private static bool _HasInit = false;

        private static object _lockInit = new object();

        /// <summary>
        /// Only the first call rebuilds the repairdb folder and scripts; later calls return at
        /// once. Errors are logged rather than thrown.
        /// </summary>
        public static void Init()
        {
            try
            {
                lock (_lockInit)
                {
                    if (!_HasInit)
                    {
                        _HasInit = true;
                        CreateBatFile();
                        DownloadSqliteShell();
                    }
                }
            }
            catch(Exception ex)
            {
                LogManager.Error("Init", ex);
            }
        }

        private static object _lockRepair = new object();

        /// <summary>
        /// 尝试修复
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="dbPath"></param>
        /// <returns></returns>
        public static bool TryRepair(Exception ex,string dbPath,MethodInvoker disposeHandler,MethodInvoker reoperHandler)
        {
            // Returns true only when the error was a malformed-database error, the path was not
            // already under repair, and the retry ran without throwing. An exception from the
            // retry propagates to the caller after EndRepair.
            bool isRepair = false;
            lock (_lockRepair)
            {
                bool isMalformed = Malformed(ex);
                if (isMalformed)
                {
                    // Other threads wait on _lockRepair, so the path can already be listed only
                    // through a nested TryRepair on this same thread. That case returns false, and
                    // the caller rethrows.
                    bool isInRepair = BeginRepair(dbPath);
                    if(isInRepair)
                    {   //同一个数据库文件正在修复
                        
                    }
                    else
                    {
                        // Closes the caller's connection before the script runs, so that Replace
                        // can move the database file.
                        disposeHandler.Invoke();

                        try
                        {
                            // Repair failures are only logged; the retry still runs against
                            // whatever file is at the path.
                            RepairDBHelper.Repair(dbPath);
                        }
                        catch (Exception ex2)
                        {
                            LogManager.Error("TryRepair",ex2);
                        }

                        try
                        {
                            reoperHandler.Invoke();
                        }
                        finally
                        {
                            EndRepair(dbPath);
                        }
                        isRepair = true;
                    }
                }
            }
            return isRepair;
        }

        /// <summary>
        /// 是否数据损坏
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static bool Malformed(Exception ex)
        {
            string feature = "database disk image is malformed";
            // ex.ToString() includes the message, inner exceptions and stack trace, and the match
            // ignores case.
            if (ex.ToString().ToLower().Contains(feature))
            {
                LogManager.Error("RepairDBHelper.Malformed: " + feature);
            }
            return ex.ToString().ToLower().Contains(feature);
        }

        #region 私有方法

        /// <summary>
        /// 修复
        /// </summary>
        /// <param name="path"></param>
        private static void Repair(string path)
        {
            // Calls Init so the scripts exist even if nothing called Init earlier.
            Init();
            LogManager.Error("RepairDBHelper.Repair:" + path);

            FileInfo fileInfo = new FileInfo(path);

            ExecBat(fileInfo);

            Replace(fileInfo);
        }

        private static void DownloadSqliteShell()
        {
            if (!File.Exists(_Sqlite3FilePath))
            {
            }
        }

        /// <summary>
        /// 创建批处理文件
        /// </summary>
        private static void CreateBatFile()
        {
            // Starts from an empty repairdb folder with an empty temp subfolder each time setup
            // runs, which removes any earlier dump or rebuilt files.
            if (Directory.Exists(_RepairFolderRootPath))
            {
                ClearFolder(_RepairFolderRootPath);
            }
            else
            {
                Directory.CreateDirectory(_RepairFolderRootPath);
            }
            Directory.CreateDirectory(_RepairTempFolderPath);

            StringBuilder sb = new StringBuilder();
            // The batch arguments are: %1, a drive such as C: to switch to; %2, the folder to cd
            // into; %3, the database path relative to that folder, which gets dumped; %4, the bare
            // file name used for the rebuilt copy in repairdb/temp.
            sb.AppendLine("Rem");
            sb.AppendLine("%1");
            sb.AppendLine("cd %2");
            sb.AppendLine("sqlite3 %3 <repairdb/repair_1");
            sb.AppendLine("sqlite3 repairdb/temp/%4 <repairdb/repair_2");
            // When the debug marker file is present, the window waits for a key after sqlite3
            // finishes.
            if (IsDebug)
                sb.AppendLine("pause");
            using (StreamWriter sw = File.CreateText(_RepairBatFilePath))
            {
                sw.WriteLine(sb.ToString());
            }

            sb = new StringBuilder();
            // repair_1 makes sqlite3 write the whole database as SQL text to repairdb/temp/db.tmp.
            sb.AppendLine(".output \"repairdb/temp/db.tmp\"");
            sb.AppendLine(".dump");
            sb.AppendLine(".quit");
            using (StreamWriter sw = File.CreateText(_Repair1FilePath))
            {
                sw.WriteLine(sb.ToString());
            }

            sb = new StringBuilder();
            // repair_2 replays that SQL into the new database named on the sqlite3 command line.
            sb.AppendLine(".read \"repairdb/temp/db.tmp\"");
            sb.AppendLine(".quit");
            using (StreamWriter sw = File.CreateText(_Repair2FilePath))
            {
                sw.WriteLine(sb.ToString());
            }
        }

        /// <summary>
        /// 执行批处理文件
        /// </summary>
        /// <param name="fileInfo"></param>
        private static void ExecBat(FileInfo fileInfo)
        {
            string currentPath = Directory.GetCurrentDirectory();
            string tmpPath = fileInfo.FullName;
            // Strips the current directory (compared in lower case) and the separator after it.
            // With current directory C:\App, the file C:\App\data\x.db becomes data\x.db, and the
            // result stays lower-cased.
            string relatePath = tmpPath.ToLower().Replace(currentPath.ToLower(), "");
            relatePath = relatePath.Substring(1, relatePath.Length - 1);
            LogManager.Error("RepairDBHelper.ExecBat:" + fileInfo.FullName);
            Process p = new Process();//创建进程
            // Without the debug marker, the batch window is hidden.
            if (!IsDebug)
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.FileName = _RepairBatFilePath;
            // For example: C: "C:\App" "data\x.db" "x.db"
            p.StartInfo.Arguments = string.Format("{0} \"{1}\" \"{2}\" \"{3}\"", fileInfo.Directory.Root.Name[0] + ":", Directory.GetCurrentDirectory(), relatePath, fileInfo.Name);
            // A rebuilt copy left in temp by an earlier repair of a file of this name would take
            // the new dump on top of its own rows.
            File.Delete(Path.Combine(_RepairTempFolderPath, fileInfo.Name));
            p.Start();
            // Blocks until both sqlite3 runs end, so Replace sees the finished file.
            p.WaitForExit();
            p.Dispose();
        }

        private static void Replace(FileInfo fileInfo)
        {
            //替换原有文件
            LogManager.Error("RepairDBHelper.Replace:" + fileInfo.FullName);
            // Looks up the rebuilt copy by the original file name in repairdb/temp. If sqlite3
            // produced nothing, the damaged file stays in place and only a log line is written.
            string newFilePath = Path.Combine(_RepairTempFolderPath, fileInfo.Name);
            if (File.Exists(newFilePath))
            {
                FileInfo newFi = new FileInfo(newFilePath);
                LogManager.Error("RepairDBHelper.Replace.Exists NewFilePah:" + newFilePath + " NewFileSize:" + newFi.Length);
                if (File.Exists(fileInfo.FullName))
                {
                    // Renames the original to its full name plus _bakfile_ and the current date as
                    // yyyy_MM_dd, then copies the rebuilt file to the original path.
                    string backupFilePath = string.Format("{0}_bakfile_{1}", fileInfo.FullName, DateTime.Now.ToString("yyyy_MM_dd"));
                    File.Move(fileInfo.FullName, backupFilePath);
                }
                File.Copy(newFilePath, fileInfo.FullName);
            }
            else
            {
                LogManager.Error("RepairDBHelper.Replace.Not Exists NewFilePah:" + newFilePath);
            }
        }

        /// <summary>
        /// 清空文件夹
        /// </summary>
        /// <param name="dir"></param>
        private static void ClearFolder(string dir)
        {
            foreach (string d in Directory.GetFileSystemEntries(dir))
            {
                if (File.Exists(d))
                {
                    FileInfo fi = new FileInfo(d);
                    // Clears ReadOnly first, because File.Delete refuses read-only files.
                    if (fi.Attributes.ToString().IndexOf("ReadOnly") != -1)
                        fi.Attributes = FileAttributes.Normal;
                    File.Delete(d); //删除文件
                }
                else
                {
                    DirectoryInfo d1 = new DirectoryInfo(d);
                    // Empties subfolders that hold files, recursing, before Directory.Delete
                    // removes them.
                    if (d1.GetFiles().Length > 0)
                    {
                        ClearFolder(d1.FullName);
                    }

                    Directory.Delete(d); //删除子文件夹
                }
            }
        }

        /// <summary>
        /// 删除文件夹
        /// </summary>
        /// <param name="dir"></param>
        private static void DeleteFolder(string dir)
        {
            foreach (string d in Directory.GetFileSystemEntries(dir))
            {
                if (File.Exists(d))
                {
                    FileInfo fi = new FileInfo(d);
                    if (fi.Attributes.ToString().IndexOf("ReadOnly") != -1)
                        fi.Attributes = FileAttributes.Normal;
                    File.Delete(d); //删除文件
                }
                else
                    ClearFolder(d);
                Directory.Delete(d);
            }
        }

        /// <summary>
        /// 尝试开始修复
        /// </summary>
        /// <param name="dbPath"></param>
        /// <returns></returns>
        private static bool BeginRepair(string dbPath)
        {
            bool isInRepair = true;
            // Lower-casing makes paths that differ only in case count as the same database.
            string key = dbPath.ToLower();
            if (!_RepairDBList.Contains(key))
            {
                isInRepair = false;
                _RepairDBList.Add(key);
            }
            // Returns true when the path was already listed; otherwise lists it and returns false.
            return isInRepair;
        }

        /// <summary>
        /// 结束修复
        /// </summary>
        /// <param name="dbPath"></param>
        private static void EndRepair(string dbPath)
        {
            string key = dbPath.ToLower();
            _RepairDBList.Remove(key);
        }

        private static bool IsDebug
        {
            get
            {
                // Debug mode is on while a file named debug exists in the folder of the executing
                // assembly. The check runs on every access.
                return File.Exists(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar, "debug"));
            }
        }
        #endregion
    }
}
