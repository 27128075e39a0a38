/*
 * Exercises the SQLite wrappers DBOperator, DBOperatorV2 and DBOperator_bak on throwaway files in
 * the temp folder, then RepairDBHelper on databases damaged on purpose. DatabaseBytes builds a
 * small database through DBOperator and returns its raw bytes, so one test can feed them to
 * DBOperatorV2 as a template and another can corrupt one page before writing them out. The repair
 * test runs in order: Init lays out the scripts and temp folder, the scripts are checked and
 * replaced with a shell version, and only then are the damaged files written through each wrapper.
 * Its last checks use the path left from the loop.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using HouseClient.Tools;
using Xunit;

namespace House.Tests
{
    public class DBOperatorTests
    {
        private static string TempDb()
        {
            // A new GUID in "N" form gives a unique file name, so tests never share a database
            // file.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        }

        /// <summary>
        /// The bytes of a database file holding one table of that name with one row, and an index
        /// on the table in its third page.
        /// </summary>
        private static byte[] DatabaseBytes(string table)
        {
            // The file exists only while it is built; once its bytes are read it is deleted, so
            // only the bytes outlive the call.
            string path = TempDb();
            using (DBOperator db = new DBOperator(path, true))
            {
                db.ExecuteNonQuery("create table " + table + " (name text)", null);
                db.ExecuteNonQuery("insert into " + table + " (name) values ('" + table + " row')", null);
                // The index adds a page of its own to the file, and the repair test overwrites
                // that page.
                db.ExecuteNonQuery("create index " + table + "_name on " + table + " (name)", null);
            }
            byte[] bytes = File.ReadAllBytes(path);
            File.Delete(path);
            return bytes;
        }

        [Fact]
        public void WritesAndReadsRowsThroughParameters()
        {
            string path = TempDb();
            using (DBOperator db = new DBOperator(path, false))
            {
                db.ExecuteNonQuery("create table house (id integer primary key, title text, price integer)", null);
                // Values go in as SQLiteParameter objects rather than text spliced into the SQL,
                // so the Chinese titles reach the table as they are.
                db.ExecuteNonQuery("insert into house (title, price) values (@title, @price)",
                    new DbParameter[] { new SQLiteParameter("@title", "两室一厅"), new SQLiteParameter("@price", 120) });
                db.ExecuteNonQuery("insert into house (title, price) values (@title, @price)",
                    new DbParameter[] { new SQLiteParameter("@title", "三室"), new SQLiteParameter("@price", 300) });

                DataSet ds = db.ExecuteQuery("select title from house where price < @max",
                    new DbParameter[] { new SQLiteParameter("@max", 200) });
                // Only the 120 row is below 200; the 300 row is filtered out by the @max
                // parameter.
                Assert.Equal(1, ds.Tables[0].Rows.Count);
                Assert.Equal("两室一厅", ds.Tables[0].Rows[0]["title"]);
                // 120 + 300 = 420; Convert.ToInt64 accepts whatever numeric type the scalar comes
                // back as.
                Assert.Equal(420L, Convert.ToInt64(db.ExecuteScalar("select sum(price) from house", null)));
                Assert.Contains("house", db.GetTables());
                // The padded, upper-case name still matches the lower-case table, so ContainsTable
                // trims the name and ignores case.
                Assert.True(db.ContainsTable(" HOUSE "));
                Assert.False(db.ContainsTable("street"));

                // The reader must be disposed before the DBOperator that made it, which the nested
                // using blocks ensure.
                using (DbDataReader reader = db.ExecuteDataReader(new SQLiteCommand("select title from house order by price desc")))
                {
                    Assert.True(reader.Read());
                    Assert.Equal("三室", reader.GetString(0));
                }
            }
            File.Delete(path);
            // Seconds are dropped, not rounded: a time of 21:05:59 still gives "21:05".
            Assert.Equal("2026-12-18 21:05", DBOperator.GetSqliteTime(new DateTime(2026, 12, 18, 21, 5, 59)));
        }

        [Fact]
        public void V2WritesAMissingOrEmptyFileFromBytesAndKeepsAnother()
        {
            byte[] template = DatabaseBytes("template");
            // Both the file and its folder, named by a new GUID, are missing, so DBOperatorV2 has
            // to create them before writing the template bytes.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "new.db");
            using (DBOperatorV2 db = new DBOperatorV2(missing, template, true))
            {
                Assert.Equal("template row", db.ExecuteScalar("select name from template", null));
                db.ExecuteNonQuery("insert into template (name) values (@name)", new DbParameter[] { new SQLiteParameter("@name", "added") });
                // The template's own row plus the one just added makes 2.
                Assert.Equal(2, db.ExecuteQuery("select name from template", null).Tables[0].Rows.Count);
            }

            string empty = TempDb();
            // A zero-length file is treated like a missing one and filled from the template.
            File.WriteAllBytes(empty, new byte[0]);
            using (DBOperatorV2 db = new DBOperatorV2(empty, template, true))
            {
                Assert.Equal("template row", db.ExecuteScalar("select name from template", null));
            }

            string own = TempDb();
            // A file that already holds a database is opened as it is and the template is not
            // written over it.
            File.WriteAllBytes(own, DatabaseBytes("own"));
            using (DBOperatorV2 db = new DBOperatorV2(own, template, true))
            {
                Assert.Equal("own row", db.ExecuteScalar("select name from own", null));
                // sqlite_master lists no table named template, so none of the template's contents
                // reached this file.
                Assert.Equal(0L, Convert.ToInt64(db.ExecuteScalar("select count(*) from sqlite_master where name = 'template'", null)));
            }
        }

        [Fact]
        public void BakQueriesCountsAndWrites()
        {
            string path = TempDb();
            using (DBOperator_bak db = new DBOperator_bak(path, true))
            {
                db.ExecuteNonQuery("create table street (name text)", null);
                // ExecuteNonQuery returns the count of rows changed, 1 for a single insert.
                Assert.Equal(1, db.ExecuteNonQuery("insert into street (name) values (@name)", new DbParameter[] { new SQLiteParameter("@name", "望京") }));
                Assert.Equal(1L, Convert.ToInt64(db.ExecuteScalar("select count(*) from street", null)));
                DataSet ds = db.ExecuteQuery("select name from street where name = @name", new DbParameter[] { new SQLiteParameter("@name", "望京") });
                Assert.Equal("望京", ds.Tables[0].Rows[0]["name"]);
            }
            File.Delete(path);
        }

        [Fact]
        public void RepairRebuildsADamagedFileAndLeavesOtherErrorsAlone()
        {
            // Init writes repair.bat, repair_1 and repair_2 and creates the temp folder, all under
            // repairdb in the current directory, which the asserts below check.
            RepairDBHelper.Init();
            string root = Path.Combine(Directory.GetCurrentDirectory(), "repairdb");
            string bat = File.ReadAllText(Path.Combine(root, "repair.bat"));
            Assert.Contains("sqlite3 %3 <repairdb/repair_1", bat);
            Assert.Contains("sqlite3 repairdb/temp/%4 <repairdb/repair_2", bat);
            Assert.Contains(".dump", File.ReadAllText(Path.Combine(root, "repair_1")));
            Assert.Contains(".read \"repairdb/temp/db.tmp\"", File.ReadAllText(Path.Combine(root, "repair_2")));
            Assert.True(Directory.Exists(Path.Combine(root, "temp")));

            // The marker text is found only in the inner exception and with a capital D, so
            // Malformed searches inner exceptions and ignores case.
            Assert.True(RepairDBHelper.Malformed(new Exception("outer", new Exception("Database disk image is malformed"))));
            Assert.False(RepairDBHelper.Malformed(new Exception("no such table: house")));
            bool invoked = false;
            // For any other error TryRepair returns false and calls neither callback, which the
            // invoked flag shows.
            Assert.False(RepairDBHelper.TryRepair(new Exception("no such table: house"), TempDb(), () => invoked = true, () => invoked = true));
            Assert.False(invoked);

            using (DBOperator db = new DBOperator(TempDb(), true))
            {
                // A fresh database without the house table throws a DbException from ExecuteQuery;
                // the error is not swallowed or repaired.
                Assert.ThrowsAny<DbException>(() => db.ExecuteQuery("select * from house", null));
            }

            // The batch step as a shell script run by the real sqlite3 shell, since the Windows
            // command interpreter isn't here.
            File.WriteAllText(Path.Combine(root, "repair.bat"),
                "#!/bin/sh\ncd \"$2\"\nsqlite3 \"$3\" <repairdb/repair_1\nsqlite3 \"repairdb/temp/$4\" <repairdb/repair_2\n");
            // The shell will not run the script unless it is marked executable.
            Process.Start("chmod", "+x \"" + Path.Combine(root, "repair.bat") + "\"").WaitForExit();

            // Two users' databases of the same name, each with its index page overwritten: each is
            // rebuilt from its own rows alone, the write is retried (through DBOperator for the
            // first, DBOperatorV2 for the second), and the damaged original is kept beside it.
            string name = Guid.NewGuid().ToString("N") + ".db";
            // Declared outside the loop so the checks at the end can reuse the second user's
            // damaged file.
            string damaged = null;
            foreach (string user in new[] { "one", "two" })
            {
                damaged = Path.Combine(Directory.GetCurrentDirectory(), user, name);
                Directory.CreateDirectory(Path.GetDirectoryName(damaged));
                byte[] bytes = DatabaseBytes("house");
                // Bytes 16 and 17 of a SQLite header hold the page size, big-endian; for example
                // 0x10, 0x00 gives 4096.
                int pageSize = bytes[16] << 8 | bytes[17];
                // Bytes from 2 × pageSize up to 3 × pageSize fill the third page, the index page,
                // with 0xFF; the table page and its row survive, so a rebuild can recover them.
                for (int i = 2 * pageSize; i < 3 * pageSize; i++)
                {
                    bytes[i] = 0xFF;
                }
                string insert = "insert into house (name) values (@name)";
                DbParameter[] added = { new SQLiteParameter("@name", "added") };
                // The first user's damaged file is written to disk beforehand; the second passes
                // the damaged bytes as DBOperatorV2's template for a file that does not exist, so
                // DBOperatorV2 writes them itself and then meets the damage.
                if (user == "one")
                {
                    File.WriteAllBytes(damaged, bytes);
                    using (DBOperator db = new DBOperator(damaged, true))
                    {
                        Assert.Equal(1, db.ExecuteNonQuery(insert, added));
                    }
                }
                else
                {
                    using (DBOperatorV2 db = new DBOperatorV2(damaged, bytes, true))
                    {
                        Assert.Equal(1, db.ExecuteNonQuery(insert, added));
                    }
                }
                using (DBOperator db = new DBOperator(damaged, true))
                {
                    // The original row plus the retried insert makes 2, which proves the rebuild
                    // kept the old row and the retry ran once.
                    Assert.Equal(2L, Convert.ToInt64(db.ExecuteScalar("select count(*) from house", null)));
                }
                // The backup name is the original path plus "_bakfile_" and today's date in
                // yyyy_MM_dd, and it holds the damaged bytes unchanged.
                Assert.Equal(bytes, File.ReadAllBytes(damaged + "_bakfile_" + DateTime.Now.ToString("yyyy_MM_dd")));
            }

            // A retry that throws still ends the repair, so the next error on that file is repaired.
            Exception malformed = new Exception("database disk image is malformed");
            // The exception thrown by the second callback passes out of TryRepair to the caller.
            Assert.Throws<InvalidOperationException>(() => RepairDBHelper.TryRepair(malformed, damaged, () => { }, () => { throw new InvalidOperationException(); }));
            // Returns true once the repair and the retry have both run.
            Assert.True(RepairDBHelper.TryRepair(malformed, damaged, () => { }, () => { }));
        }
    }
}
