using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Xunit;
using ZenmeVio;

// The tests share one database: run them one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelraRa.Tests
{
    /// <summary>
    /// Rows for the tests, written with plain ADO.NET on the database that db/start made.
    /// </summary>
    internal static class TestDb
    {
        /// <summary>
        /// Runs sql with the parameters @p0, @p1 … and returns LAST_INSERT_ID().
        /// </summary>
        public static long Exec(string sql, params object[] werte)
        {
            using (DbConnection cn = CU_DBAccess.getInstance.DBOpen())
            using (DbCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = sql;
                for (int i = 0; i < werte.Length; i++)
                {
                    DbParameter p = cmd.CreateParameter();
                    p.ParameterName = "@p" + i;
                    p.Value = werte[i] ?? DBNull.Value;
                    cmd.Parameters.Add(p);
                }
                cmd.ExecuteNonQuery();
                cmd.CommandText = "SELECT LAST_INSERT_ID()";
                cmd.Parameters.Clear();
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        public static DataTable Read(string sql)
        {
            return CU_DBAccess.getInstance.DBRead(sql);
        }

        public static object Scalar(string sql)
        {
            DataTable dt = Read(sql);
            return dt.Rows.Count == 0 ? null : dt.Rows[0][0];
        }

        /// <summary>
        /// The OS user as an active user in T_USER, so that CUser.Allowed lets the jobs run.
        /// </summary>
        public static void SignIn()
        {
            Exec("DELETE FROM T_USER WHERE WinLogin=@p0", Environment.UserName);
            Exec("INSERT INTO T_USER (WinLogin, Nachname, Vorname, Aktiv) VALUES (@p0, 'Tester', 'Tina', 1)", Environment.UserName);
        }

        public static void SignOut()
        {
            Exec("DELETE FROM T_USER WHERE WinLogin=@p0", Environment.UserName);
        }

        /// <summary>
        /// The text of every page of a PDF, one string operand per line.
        /// </summary>
        public static string PdfText(byte[] pdf)
        {
            iTextSharp.text.pdf.PdfReader reader = new iTextSharp.text.pdf.PdfReader(pdf);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 1; i <= reader.NumberOfPages; i++)
                sb.Append(PdfTests.PageText(reader, i));
            return sb.ToString();
        }

        /// <summary>
        /// A person and an account of a new GPV with the given balance; returns the account id.
        /// </summary>
        public static long Konto(decimal saldo, string name = "Muster")
        {
            string nr = Guid.NewGuid().ToString("N").Substring(0, 10);
            long gpv = Exec("INSERT INTO T_GPV_STD (TechName, Name) VALUES (@p0, @p1)", "GPV" + nr, "Sparbuch " + nr);
            long person = Exec("INSERT INTO T_PERSONEN (NAME, VORNAME, STRASSE, POSTLEITZAHL, ORT) VALUES (@p0, 'Erika', 'Hauptstr. 1', '55116', 'Mainz')", name);
            return Exec("INSERT INTO T_KONTEN (KONTONR, SALDO, PERSON_ID, GPV_ID, EROEFFNUNGSDATUM) VALUES (@p0, @p1, @p2, @p3, '2020-01-01')", nr, saldo, person, gpv);
        }

        public static string Nr(long kid) { return Scalar("SELECT KONTONR FROM T_KONTEN WHERE KONTO_ID=" + kid).ToString(); }
        public static long Gpv(long kid) { return Convert.ToInt64(Scalar("SELECT GPV_ID FROM T_KONTEN WHERE KONTO_ID=" + kid)); }
        public static decimal Saldo(long kid) { return Convert.ToDecimal(Scalar("SELECT SALDO FROM T_KONTEN WHERE KONTO_ID=" + kid)); }

        /// <summary>prefix and 10 random hex digits, for names that must not exist yet.</summary>
        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>A new empty folder in the temp folder.</summary>
        public static string TempDir(string prefix)
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Unique(prefix))).FullName;
        }

        /// <summary>The highest R_ID in T_REPORTFILES (0 when empty): the files stored after it are the new ones.</summary>
        public static long MaxRid()
        {
            return Convert.ToInt64(Scalar("SELECT IFNULL(MAX(R_ID),0) FROM T_REPORTFILES"));
        }

        /// <summary>The text of the newest file stored in T_REPORTFILES under the transaction whose name contains prefix.</summary>
        public static string ReportPdf(long transId, string prefix = "")
        {
            DataTable dt = Read("SELECT Data FROM T_REPORTFILES WHERE TRANS_ID=" + transId + " AND Datei LIKE '%" + prefix + "%' ORDER BY R_ID DESC");
            Assert.NotEmpty(dt.Rows);
            return PdfText((byte[])dt.Rows[0][0]);
        }

        /// <summary>The only tax rates: AGST 25 %, SOLI 5.5 %, KIST 9 %, valid 2009–2099.</summary>
        public static void Steuersaetze()
        {
            Exec("DELETE FROM T_STEUERSAETZE");
            Exec("INSERT INTO T_STEUERSAETZE (STEUER_ID, Steuersatz, GueltigVon, GueltigBis) SELECT STEUER_ID, CASE TechName WHEN 'AGST' THEN 25 WHEN 'SOLI' THEN 5.5 ELSE 9 END, '2009-01-01', '2099-12-31' FROM T_STEUERN");
        }
    }
}
