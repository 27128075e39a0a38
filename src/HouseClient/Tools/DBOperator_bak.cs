/*
 * Wraps a SQLite database file behind three execute methods that open the connection on first use.
 * The connection is held in one field. With autoCloseAfterOperation, each call closes it in a
 * finally block and the next call opens a fresh one; otherwise it stays open until Dispose.
 * Dispose only closes and clears the connection, so the object can still be used afterwards and
 * will reconnect.
 */
using System;
using System.Data.SQLite;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;

namespace HouseClient.Tools
{
    /// <summary>
    /// 数据库操作
    /// </summary>
    public class DBOperator_bak : IDisposable
    {
        private DbConnection conn;
        private string databasePath;
        private bool isAutoClose;

        public DBOperator_bak(string dbPath, bool autoCloseAfterOperation)
        {
            this.databasePath = dbPath;
            this.isAutoClose = autoCloseAfterOperation;
        }

        /// <summary>
        /// Uses a fixed file name under Program.GetCurrentPath and keeps the connection open
        /// between calls.
        /// </summary>
        public DBOperator_bak()
            : this(Program.GetCurrentPath() + "fkthousecomparedb", false)
        {
        }

        private void OpenDB()
        {
            lock (this)
            {
                // Checked again inside the lock, so two threads that both saw no open connection
                // do not each create one.
                if ((this.conn == null) || (this.conn.State != ConnectionState.Open))
                {
                    // Synchronous=Off makes SQLite skip waiting for disk flushes on writes. The
                    // database path is inserted at {0}.
                    const string connStr = "Data Source={0};Compress=True;Synchronous=Off;UTF8Encoding=True;Version=3;";
                    string realConnStr = string.Format(connStr, this.databasePath);
                    conn = new SQLiteConnection(realConnStr);
                    this.conn.Open();
                }
            }
        }

        public void Dispose()
        {
            try
            {
                if (this.conn != null)
                {
                    this.conn.Close();
                    // Clearing conn makes the next execute call open a new connection. Any error
                    // while closing is swallowed.
                    this.conn = null;
                }
            }
            catch
            {
            }
        }

        public DataSet ExecuteQuery(string sql, DbParameter[] parameters)
        {
            if ((this.conn == null) || (this.conn.State != ConnectionState.Open))
            {
                this.OpenDB();
            }
            try
            {
                DataSet set = new DataSet();

                // Parameters are added to the adapter's select command, and Fill adds one table to
                // the DataSet per result set.
                var da = new SQLiteDataAdapter(sql, conn as SQLiteConnection);
                if (parameters != null)
                    da.SelectCommand.Parameters.AddRange(parameters);
                da.Fill(set);

                return set;
            }
            finally
            {
                // In auto-close mode the connection is closed even when the query throws, and the
                // exception still reaches the caller.
                if (this.isAutoClose)
                {
                    this.Dispose();
                }
            }
        }

        public object ExecuteScalar(string sql, DbParameter[] parameters)
        {
            if ((this.conn == null) || (this.conn.State != ConnectionState.Open))
            {
                this.OpenDB();
            }
            try
            {
                object result = null;
                using (DbCommand cmd = new SQLiteCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Connection = this.conn;
                    if (parameters != null)
                        cmd.Parameters.AddRange(parameters);
                    // Returns the first column of the first row, or null when there is no row.
                    result = cmd.ExecuteScalar();
                }
                return result;
            }
            finally
            {
                if (this.isAutoClose)
                {
                    this.Dispose();
                }
            }
        }

        public int ExecuteNonQuery(string sql, DbParameter[] parameters)
        {
            if ((this.conn == null) || (this.conn.State != ConnectionState.Open))
            {
                this.OpenDB();
            }
            try
            {
                int result = 0;
                using (DbCommand cmd = new SQLiteCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Connection = this.conn;
                    if (parameters != null)
                        cmd.Parameters.AddRange(parameters);
                    // Returns the count the provider reports for affected rows.
                    result = cmd.ExecuteNonQuery();
                }
                return result;
            }
            finally
            {
                if (this.isAutoClose)
                {
                    this.Dispose();
                }
            }
        }
    }
}
