/*
 * Runs CU_DBAccess and CU_Property against a live database: SQL Server style SQL is translated for
 * MariaDB and executed, a rolled-back transaction must leave no row, a read of a missing property
 * must write its default, and a report file is replaced and then given a history row. Each test
 * builds its row names with TestDb.Unique, so its rows in T_PROPERTY, T_REPORTFILES and
 * T_REPORTFILESHISTORY stay apart from those of other tests.
 */
using System;
using System.Data;
using System.Data.Common;
using Xunit;
using ZenmeVio;

namespace TelraRa.Tests
{
    public class DBAccessTests
    {
        [Fact]
        public void DBAccess_Translation_TopConvertBracketsRunOnMariaDb()
        {
            // The query uses SQL Server syntax: TOP, CONVERT with styles 104 and 102, a bracketed
            // alias, LEN, an N'' literal and + on strings. Both dates lie in 2024, so ORDER BY t.d
            // with TOP 1 keeps the March row, and style 104 gives "05.03.2024".
            string sql = "SELECT TOP 1 CONVERT(NVARCHAR,t.d,104) AS [Der Tag], LEN(N'abc') AS L, t.a + ', ' + t.b AS S " +
                "FROM (SELECT CONVERT(DATETIME,'2024-03-05 00:00:00',102) AS d, 'x' AS a, 'y' AS b " +
                "UNION ALL SELECT CONVERT(DATETIME,'2024-04-06 00:00:00',102), 'u', 'v') AS t " +
                "WHERE t.d BETWEEN CONVERT(DATETIME,'2024-01-01 00:00:00',102) AND CONVERT(DATETIME,'2024-12-31 00:00:00',102) ORDER BY t.d";

            // TOP 3 becomes LIMIT 3 at the end, LEN becomes CHAR_LENGTH, and the N prefix and dbo.
            // go, while the brackets inside the string literal stay.
            Assert.Equal("SELECT CHAR_LENGTH('a[b]') FROM T_KONTEN LIMIT 3",
                CU_DBAccess.ToMariaDb("SELECT TOP 3 LEN(N'a[b]') FROM dbo.T_KONTEN"));

            DataTable dt = CU_DBAccess.getInstance.DBRead(sql);
            Assert.Single(dt.Rows);
            Assert.Equal("05.03.2024", dt.Rows[0]["Der Tag"]);
            Assert.Equal(3, Convert.ToInt32(dt.Rows[0]["L"]));
            Assert.Equal("x, y", dt.Rows[0]["S"]);
        }

        [Fact]
        public void DBAccess_RolledBackTransaction_LeavesNoRow()
        {
            CU_DBAccess db = CU_DBAccess.getInstance;
            string name = TestDb.Unique("ta_");
            string select = string.Format("SELECT * FROM T_PROPERTY WHERE PROP_NAME = '{0}'", name);

            // DBTAStart gives an open connection, a command and a transaction; the finally block
            // closes the connection even when an assert fails.
            Assert.True(db.DBTAStart(out DbConnection cn, out DbCommand cmd, out DbTransaction trans));
            try
            {
                cmd.CommandText = CU_DBAccess.CreateInsertCmdtxt("T_PROPERTY", new[] { "PROP_NAME", "PROP_INT" });
                db.CmdAddParameter(cmd, "PROP_NAME", DbType.String, name);
                db.CmdAddParameter(cmd, "PROP_INT", DbType.Int32, 1);
                cmd.ExecuteNonQuery();
                // The update reuses the insert's parameters: only PROP_INT's value is changed, and
                // PROP_NAME still holds the name.
                cmd.CommandText = db.CreateUpdateCmdtxt("T_PROPERTY", "PROP_INT", "PROP_NAME");
                db.CmdSetParameter(cmd, "PROP_INT", 2);
                cmd.ExecuteNonQuery();

                // The lookup runs through the transaction's command, so it sees the uncommitted
                // row with PROP_INT 2.
                DataRow inside = db.DBCTLookUp(select, cmd);
                Assert.NotNull(inside);
                Assert.Equal(2, Convert.ToInt32(inside["PROP_INT"]));
                trans.Rollback();
            }
            finally
            {
                db.DBClose(cn);
            }
            // After the rollback, a lookup on a new connection must find nothing.
            Assert.Null(db.DBLookUp(select));
        }

        [Fact]
        public void DBAccess_MissingProperty_DefaultIsWrittenAndKept()
        {
            string name = TestDb.Unique("p_");
            int value = 7;
            bool flag = true;
            using (DbConnection cn = CU_DBAccess.getInstance.DBOpen())
            {
                // The property is missing, so the read returns false, leaves 7 in value and stores
                // 7 as the default.
                Assert.False(CU_Property.DBCReadIntProperty(cn, name, ref value));
                Assert.Equal(7, value);
                // true is stored for name+"b"; reading again with flag set to false returns true
                // and takes true back from the database.
                Assert.False(CU_Property.DBCReadBoolProperty(cn, name + "b", ref flag));
                flag = false;
                Assert.True(CU_Property.DBCReadBoolProperty(cn, name + "b", ref flag));
                Assert.True(flag);
            }
            int read = 0;
            // On another connection the stored default 7 comes back.
            Assert.True(CU_Property.DBReadIntProperty(name, ref read));
            Assert.Equal(7, read);

            // Writing over the existing name replaces all three values, so the string and int
            // reads give "text" and 9.
            CU_Property.DBWriteProperty(name, "text", 9, false);
            string s = "";
            using (DbConnection cn = CU_DBAccess.getInstance.DBOpen())
            {
                Assert.True(CU_Property.DBCReadStringProperty(cn, name, ref s));
                Assert.True(CU_Property.DBCReadIntProperty(cn, name, ref read));
            }
            Assert.Equal("text", s);
            Assert.Equal(9, read);
        }

        [Fact]
        public void DBAccess_ReportFile_ReplaceAndHistory()
        {
            CU_DBAccess db = CU_DBAccess.getInstance;
            string datei = TestDb.Unique("rep_") + ".pdf";
            // SM_Both stores a new file and returns its id; SM_Replace_class_Report with the same
            // file name must return that id and replace Data with {3}.
            long id = db.DBWriteReportFile(CU_Savemode.SM_Both, 42, datei, new byte[] { 1, 2 }, "tester", 5, 0);
            Assert.True(id > 0);
            long again = db.DBWriteReportFile(CU_Savemode.SM_Replace_class_Report, 42, datei, new byte[] { 3 }, "tester", 6, 0);
            Assert.Equal(id, again);
            DataRow row = db.DBLookUp("SELECT * FROM T_REPORTFILES WHERE R_ID = " + id);
            Assert.Equal(new byte[] { 3 }, (byte[])row["Data"]);

            Assert.True(db.DBTAStart(out DbConnection cn, out DbCommand cmd, out DbTransaction trans));
            try
            {
                // One history row must be written, carrying the file name with user 3 and the
                // reason; it is committed before it is looked up.
                Assert.Equal(1, db.DBCTWriteHistoryReportFile(id, 3, "Storno", cn, trans));
                trans.Commit();
            }
            finally
            {
                db.DBClose(cn);
            }
            DataRow hist = db.DBLookUp("SELECT * FROM T_REPORTFILESHISTORY WHERE R_ID = " + id);
            Assert.NotNull(hist);
            Assert.Equal(datei, hist["Datei"]);
            Assert.Equal(3L, Convert.ToInt64(hist["USER_ID_HISTORY"]));
            Assert.Equal("Storno", hist["GRUND_HISTORY"]);
        }
    }
}
