/*
 * Runs SQLite queries, scalar reads and non-queries the same way as DBOperator. It uses the same
 * instance lock, lazy connection, auto-close option and hand-off to RepairDBHelper.TryRepair on
 * failure. Before any of that, the constructor makes sure the database file exists: it writes the
 * supplied bytes to the path when the file is missing or empty. The caller therefore provides a
 * complete initial database image. Execute calls open the connection on demand, and Dispose only
 * closes it, so the next call reopens it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SQLite;
using System.Data.Common;
using System.Data;
using System.Windows.Forms;

namespace HouseClient.Tools
{ 
    public class DBOperatorV2 : IDisposable
    {
        private DbConnection conn;
        private static readonly string _DateTimeFormat = "yyyy-MM-dd HH:mm";

        private string databasePath;
        /// <summary>
        /// 获取数据库路径
        /// </summary>
        public string DatabasePath
        {
            get { return databasePath; }
        }

        private bool isAutoClose;
        /// <summary>
        /// Contents of the initial database file, written by CreateDB only when the file has to be
        /// created. It must be non-null in that case, because its Length is read.
        /// </summary>
        private byte[] createBytes;

        /// <summary>
        /// Creates the file during construction, so file-system errors surface here rather than on
        /// the first query.
        /// </summary>
        public DBOperatorV2(string dbPath, byte[] bytes, bool autoCloseAfterOperation)
        {
            databasePath = dbPath;
            isAutoClose = autoCloseAfterOperation;
            createBytes = bytes;
            CreateDB();
        }

        private void CreateDB()
        {
            // A zero-length file is treated like a missing one: it is deleted, then recreated from
            // createBytes below.
            if (System.IO.File.Exists(databasePath))
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(databasePath);
                if (fileInfo.Length == 0)
                {
                    System.IO.File.Delete(databasePath);
                }

            }

            if (!System.IO.File.Exists(databasePath))
            {
                // CreateDirectory does nothing when the folder already exists, so it can be called
                // unconditionally. databasePath must include a directory part, since an empty
                // directory name makes CreateDirectory throw.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(databasePath));

                // FileMode.Create creates the file or truncates it, and the bytes are written
                // unchanged to become the database that OpenDB opens.
                using (System.IO.FileStream fs = new System.IO.FileStream(databasePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    fs.Write(createBytes, 0, createBytes.Length);
                }
            }
        }

        /// <summary>
        /// 打开数据库
        /// </summary>
        private void OpenDB()
        {
            // Builds a new connection whenever conn is null or not Open, using the same
            // connection-string options as DBOperator.
            if (conn == null || conn.State != ConnectionState.Open)
            {
                string connStr = @"Data Source={0};Compress=True;Synchronous=Off;UTF8Encoding=True;Version=3;";
                string realConnStr = string.Format(connStr, databasePath);
                conn = new System.Data.SQLite.SQLiteConnection(realConnStr);
                conn.Open();
            }
        }

        #region IDisposable 成员
        /// <summary>
        /// Closes and clears conn and ignores any error; later Execute calls reopen it.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (conn != null)
                {
                    conn.Close();
                    conn = null;
                }
            }
            catch
            {
            }
        }

        #endregion

        #region ExecuteQuery
        /// <summary>
        /// 将查询结果填充到返回的DataSet中，线程安全
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns>结果集</returns>
        public DataSet ExecuteQuery(SQLiteCommand cmd)
        {
            // Holds the instance lock across the query, any repair and the auto-close.
            lock (this)
            {
                MethodInvoker disposeHandler = null;
                MethodInvoker reoperHandler = null;
                DataSet ds = new DataSet();
                if (conn == null || conn.State != ConnectionState.Open)
                    OpenDB();
                try
                {
                    cmd.Connection = conn as SQLiteConnection;
                    SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);
                    da.Fill(ds);
                }
                catch (Exception ex)
                {
                    // Hands TryRepair two callbacks: one closes this connection, the other reopens
                    // it and refills the same ds. Unless TryRepair reports it ran them, the
                    // exception is rethrown below.
                    string p = this.databasePath;
                    if (disposeHandler == null)
                        disposeHandler = () =>
                        {
                            this.Dispose();
                        };
                    if (reoperHandler == null)
                        reoperHandler = new MethodInvoker(() =>
                        {
                            this.OpenDB();
                            SQLiteDataAdapter da2 = new SQLiteDataAdapter(cmd);
                            da2.Fill(ds);
                        });
                    if (!RepairDBHelper.TryRepair(ex, p, disposeHandler, reoperHandler))
                    {
                        throw;
                    }
                }
                finally
                {
                    // Also runs after a retry, so auto-close covers the connection the retry
                    // reopened.
                    if (isAutoClose)//执行完毕后自动关闭连接
                        this.Dispose();
                }

                return ds;
            }
        }

        /// <summary>
        /// 将查询结果填充到返回的DataSet中，线程安全
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public DataSet ExecuteQuery(string sql, DbParameter[] parameters)
        {
            // A null parameters array just leaves the command without parameters.
            SQLiteCommand query = new SQLiteCommand(sql);
            if (parameters != null)
                query.Parameters.AddRange(parameters);
            return ExecuteQuery(query);
        }
        #endregion

        #region ExecuteScalar
        /// <summary>
        /// 获取查询结果集第一行第一列
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public object ExecuteScalar(string sql, DbParameter[] parameters)
        {
            lock (this)
            {
                MethodInvoker disposeHandler = null;
                MethodInvoker reoperHandler = null;
                object result = null;
                if (conn == null || conn.State != ConnectionState.Open)
                    OpenDB();
                try
                {
                    // Builds a new command for each call; the retry below repeats it with the same
                    // SQL and parameters.
                    using (DbCommand cmd = new SQLiteCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Connection = conn;
                        if (parameters != null)
                            cmd.Parameters.AddRange(parameters);
                        result = cmd.ExecuteScalar();
                    }
                }
                catch (Exception ex)
                {
                    string p = this.databasePath;
                    if (disposeHandler == null)
                        disposeHandler = () =>
                        {
                            this.Dispose();
                        };
                    if (reoperHandler == null)
                        reoperHandler = new MethodInvoker(() =>
                        {
                            this.OpenDB();
                            using (DbCommand cmd2 = new SQLiteCommand())
                            {
                                cmd2.CommandText = sql;
                                cmd2.Connection = conn;
                                if (parameters != null)
                                    cmd2.Parameters.AddRange(parameters);
                                result = cmd2.ExecuteScalar();
                            }
                        });
                    if (!RepairDBHelper.TryRepair(ex, p, disposeHandler, reoperHandler))
                    {
                        throw;
                    }
                }
                finally
                {
                    if (isAutoClose)
                        this.Dispose();
                }
                // Null when the query returns no rows.
                return result;
            }
        }
        #endregion

        #region ExecuteNonQuery
        /// <summary>
        /// Takes ownership of cmd: it is disposed in finally whether the statement succeeds, is
        /// retried or throws.
        /// </summary>
        public int ExecuteNonQuery(SQLiteCommand cmd)
        {
            lock (this)
            {
                MethodInvoker disposeHandler = null;
                MethodInvoker reoperHandler = null;
                int result = 0;
                if (conn == null || conn.State != ConnectionState.Open)
                    OpenDB();
                try
                {
                    cmd.Connection = conn as SQLiteConnection;
                    result = cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    string p = this.databasePath;
                    if (disposeHandler == null)
                        disposeHandler = () =>
                        {
                            Dispose();
                        };
                    if (reoperHandler == null)
                        reoperHandler = new MethodInvoker(() =>
                        {
                            OpenDB();
                            cmd.Connection = conn as SQLiteConnection;
                            // The retry runs the same command object on the connection OpenDB just
                            // created.
                            result = cmd.ExecuteNonQuery();
                        });
                    if (!RepairDBHelper.TryRepair(ex, p, disposeHandler, reoperHandler))
                    {
                        throw;
                    }
                }
                finally
                {
                    cmd.Dispose();
                    if (isAutoClose)
                        this.Dispose();
                }

                return result;
            }
        }
        /// <summary>
        /// The command built here is disposed by ExecuteNonQuery(cmd).
        /// </summary>
        public int ExecuteNonQuery(string sql, DbParameter[] parameters)
        {
            SQLiteCommand cmd = new SQLiteCommand();
            cmd.CommandText = sql;
            if (parameters != null)
                cmd.Parameters.AddRange(parameters);
            return ExecuteNonQuery(cmd);
        }
        #endregion

        /// <summary>
        /// Gives minute-precision text for storing times; 09:30:45 becomes 09:30.
        /// </summary>
        public static string GetSqliteTime(DateTime dt)
        {
            return dt.ToString(_DateTimeFormat);
        }
    }
}
