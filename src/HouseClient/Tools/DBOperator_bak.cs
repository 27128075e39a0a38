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
        /// <summary>
        /// The SQLite connection opens lazily. With auto-close, each call closes it and the next
        /// call reopens it.
        /// </summary>
        private DbConnection conn;
        private string databasePath;
        private bool isAutoClose;

        public DBOperator_bak(string dbPath, bool autoCloseAfterOperation)
        {
            this.databasePath = dbPath;
            this.isAutoClose = autoCloseAfterOperation;
        }

        /// <summary>
        /// The default database file lies in the program directory and stays open between calls.
        /// </summary>
        public DBOperator_bak()
            : this(Program.GetCurrentPath() + "fkthousecomparedb", false)
        {
        }

        private void OpenDB()
        {
            lock (this)
            {
                // Reopens when the connection was never opened, was disposed, or is closed.
                if ((this.conn == null) || (this.conn.State != ConnectionState.Open))
                {
                    // Synchronous=Off skips waiting for disk flushes, so a crash can lose recent
                    // writes.
                    const string str = "Data Source={0};Compress=True;Synchronous=Off;UTF8Encoding=True;Version=3;";
                    string vStr = string.Format(str, this.databasePath);
                    conn = new SQLiteConnection(vStr);
                    this.conn.Open();
                }
            }
        }

        /// <summary>
        /// Safe to call repeatedly, and errors while closing are ignored. A later Execute call
        /// reopens the connection.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (this.conn != null)
                {
                    this.conn.Close();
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

                var vOper = new SQLiteDataAdapter(sql, conn as SQLiteConnection);
                if (parameters != null)
                    vOper.SelectCommand.Parameters.AddRange(parameters);
                vOper.Fill(set);

                return set;
            }
            finally
            {
                // The finally block closes the connection even when the query throws.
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
                object obj2 = null;
                using (DbCommand cmd = new SQLiteCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Connection = this.conn;
                    if (parameters != null)
                        cmd.Parameters.AddRange(parameters);
                    obj2 = cmd.ExecuteScalar();
                }
                return obj2;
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
                int num = 0;
                using (DbCommand cmd = new SQLiteCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Connection = this.conn;
                    if (parameters != null)
                        cmd.Parameters.AddRange(parameters);
                    num = cmd.ExecuteNonQuery();
                }
                return num;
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
