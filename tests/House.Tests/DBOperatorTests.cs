using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using HouseClient.Tools;
using Xunit;

namespace House.Tests
{
    public class DBOperatorTests
    {
        [Fact]
        public void WritesAndReadsRowsThroughParameters()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            using (DBOperator db = new DBOperator(path, false))
            {
                db.ExecuteNonQuery("create table house (id integer primary key, title text, price integer)", null);
                db.ExecuteNonQuery("insert into house (title, price) values (@title, @price)",
                    new DbParameter[] { new SQLiteParameter("@title", "两室一厅"), new SQLiteParameter("@price", 120) });
                db.ExecuteNonQuery("insert into house (title, price) values (@title, @price)",
                    new DbParameter[] { new SQLiteParameter("@title", "三室"), new SQLiteParameter("@price", 300) });

                DataSet ds = db.ExecuteQuery("select title from house where price < @max",
                    new DbParameter[] { new SQLiteParameter("@max", 200) });
                Assert.Equal(1, ds.Tables[0].Rows.Count);
                Assert.Equal("两室一厅", ds.Tables[0].Rows[0]["title"]);
                Assert.Equal(420L, Convert.ToInt64(db.ExecuteScalar("select sum(price) from house", null)));
                Assert.Contains("house", db.GetTables());
                Assert.True(db.ContainsTable(" HOUSE "));
                Assert.False(db.ContainsTable("street"));
            }
            File.Delete(path);
        }
    }
}
