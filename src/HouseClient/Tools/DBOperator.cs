/*
 * Runs SQL against one SQLite database file through a single connection that opens lazily, and
 * holds a lock on the instance for each call. Each Execute method opens the connection if it is
 * not open, attaches it to the command and runs the command. If that throws, the method passes two
 * callbacks to RepairDBHelper.TryRepair: one closes the connection, the other reopens it and
 * repeats the work. If TryRepair declines, the original exception is rethrown. With auto-close on,
 * the query, scalar and non-query methods close the connection afterwards, and the next call
 * reopens it. GetTables and ContainsTable read the table list from sqlite_master.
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
    public class DBOperator : IDisposable
    {
        /// <summary>
        /// The one connection used by every Execute method. It is null until the first call and
        /// again after Dispose, which makes OpenDB build a new one.
        /// </summary>
        private DbConnection conn;
        /// <summary>
        /// Format used by GetSqliteTime: 24-hour time to the minute, with no seconds.
        /// </summary>
        private static readonly string _DateTimeFormat = "yyyy-MM-dd HH:mm";
        private string databasePath;
        /// <summary>
        /// 获取数据库路径
        /// </summary>
        public string DatabasePath
        {
            get { return databasePath; }
        }
        /// <summary>
        /// When true, the query, scalar and non-query methods close the connection in their finally
        /// blocks, so each such call opens a fresh connection.
        /// </summary>
        private bool isAutoClose;
        public DBOperator(string dbPath, bool autoCloseAfterOperation)
        {
            databasePath = dbPath;
            isAutoClose = autoCloseAfterOperation;
        }

        /// <summary>
        /// Uses a file named fkthousecomparedb, appended directly to whatever
        /// Program.GetCurrentPath() returns, and keeps the connection open between calls.
        /// </summary>
        public DBOperator()
            : this(Program.GetCurrentPath() + "fkthousecomparedb", false)
        {
        }

        /// <summary>
        /// 打开数据库
        /// </summary>
        private void OpenDB()
        {
            // Builds a new SQLiteConnection whenever conn is null or not Open. The database path
            // is placed in Data Source with string.Format.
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
        /// Closes and forgets the connection and swallows any error from Close. The instance stays
        /// usable, because the next Execute call reopens the connection through OpenDB.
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

        #region ExecuteDataReader
        /// <summary>
        /// 返回可以结果集读取器,请使用完后关闭结果集读取方便及时释放数据库资源
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public DbDataReader ExecuteDataReader(SQLiteCommand cmd)
        {
            // The lock covers only opening the connection and starting the reader. Rows are read
            // after the lock is released, and isAutoClose is not applied here.
            lock (this)
            {
                if (conn == null || conn.State != System.Data.ConnectionState.Open)
                    OpenDB();
                cmd.Connection = conn as SQLiteConnection;
                return cmd.ExecuteReader();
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
            // Serializes work on this instance. TryRepair runs inside this lock, so a repair
            // blocks other calls on the same object until it finishes.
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
                    // TryRepair runs the close and retry callbacks only for a malformed-database
                    // error. The retry fills the same DataSet ds that is returned below.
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
                        // Rethrows the original exception with its stack trace when TryRepair
                        // reports that no repair was done.
                        throw;
                    }
                }
                finally
                {
                    // Also runs after a retry in the catch block, so with isAutoClose the
                    // connection the retry opened is closed as well.
                    if (isAutoClose)//执行完毕后自动关闭连接
                        this.Dispose();
                }

                // The DataSet may hold no tables, so callers such as GetTables check Tables.Count
                // before reading rows.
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
            // Wraps the SQL in a command with no connection; ExecuteQuery(cmd) attaches the shared
            // one. A null parameters array simply adds none.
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
                    // Builds a fresh command for each call and disposes it with using.
                    // ExecuteScalar gives null when the query returns no rows.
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
                    // The retry callback builds a second command from the same SQL and parameters
                    // on the reopened connection and writes its value into result.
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
                return result;
        }
        }
        #endregion

        #region ExecuteNonQuery
        /// <summary>
        /// Runs a statement that returns no rows and gives back the affected row count, or 0 until
        /// it runs. The method takes ownership of cmd and disposes it in finally, so the caller
        /// must not reuse it.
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
                            // The retry reuses the same command object, attached to the connection
                            // that OpenDB has just created.
                            result = cmd.ExecuteNonQuery();
                        });
                    if (!RepairDBHelper.TryRepair(ex, p, disposeHandler, reoperHandler))
                    {
                        throw;
                    }
                }
                finally
                {
                    // Disposes cmd whether the statement succeeds, is retried or throws.
                    cmd.Dispose();
                    if (isAutoClose)
                        this.Dispose();
                }

                return result;
        }
        }
        /// <summary>
        /// Builds a command for ExecuteNonQuery(cmd), which disposes it after running it.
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

        #region 常用查询方法
        
        public List<string> GetTables()
        {
            List<string> tables = new List<string>();
            // sqlite_master holds the schema; filtering on type='table' leaves out indexes, views
            // and triggers.
            string sql = "select name from sqlite_master where type='table'";
            DataSet ds = ExecuteQuery(sql, null);
            // An empty database gives zero rows, so the list comes back empty rather than null.
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    tables.Add(Convert.ToString(dr["name"]));
                }
            }
            return tables;
        }

        /// <summary>
        /// 是否表包含
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public bool ContainsTable(string table)
        {
            bool isContains = false;
            // Any exception, including one from GetTables or from a null table name, is swallowed
            // and reported as false.
            try
            {
                List<string> list = GetTables();
                foreach (string tb in list)
                {
                    try
                    {
                        // Case-insensitive match after trimming both names, so " Users " matches
                        // users. The loop keeps going after a match.
                        if (tb.ToLower().ToLower().Trim() == table.ToLower().Trim())
                        {
                            isContains = true;
                        }
                    }
                    catch
                    { }
                }
            }
            catch
            { }
            return isContains;
        }

        #endregion

        /// <summary>
        /// Formats a DateTime as text for SQLite; a time of 14:05:59 becomes 14:05, because the
        /// format drops the seconds.
        /// </summary>
        public static string GetSqliteTime(DateTime dt)
        {
            return dt.ToString(_DateTimeFormat);
        }
    }

   
}
