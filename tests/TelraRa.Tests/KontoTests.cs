using System;
using System.Data;
using System.Data.Common;
using SBUL_BusinessLogic;
using Xunit;
using ZenmeVio;

namespace TelraRa.Tests
{
    /// <summary>
    /// The account store the account jobs rest on: an account read with its holder and postings,
    /// the year's interest and taxes written with their postings (deposits and closings: KontoJobTests).
    /// </summary>
    public class KontoTests
    {
        private static long Insert(string sql, params object[] paras)
        {
            CU_DBAccess db = CU_DBAccess.getInstance;
            using (DbConnection cn = db.DBOpen())
            using (DbCommand cmd = cn.CreateCommand())
            {
                cmd.CommandText = sql;
                for (int i = 0; i < paras.Length; i += 2)
                {
                    object v = paras[i + 1];
                    db.CmdAddParameter(cmd, (string)paras[i], v is DateTime ? DbType.DateTime : v is decimal ? DbType.Decimal : v is long ? DbType.Int64 : DbType.String, v);
                }
                cmd.ExecuteNonQuery();
                return db.DBCLastInsertId(cn);
            }
        }

        private static string Neu()
        {
            return "K" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>The posting kinds the writes use, where the database lacks them.</summary>
        private static void NTArten()
        {
            string[,] arten = { { "01", "EINZ" }, { "03", "ZINS" }, { "04", "AGST" }, { "05", "SOLI" }, { "08", "AUFL" } };
            for (int i = 0; i < arten.GetLength(0); i++)
                if (CBuLoStD.GetNTTEXTZByTechName(arten[i, 1]).Length == 0)
                    Insert("INSERT INTO T_NTART (NACHTRAGS_TEXTZ, TechName) VALUES (@z, @t)", "z", arten[i, 0], "t", arten[i, 1]);
        }

        /// <summary>A holder, a GPV and an open account with balance saldo and one opening posting.</summary>
        private static long Konto(decimal saldo)
        {
            NTArten();
            long pid = Insert("INSERT INTO T_PERSONEN (NAME, VORNAME, PERSONEN_NR, Status) VALUES ('Muster', 'Erika', @nr, 1)", "nr", Neu());
            long gpv = Insert("INSERT INTO T_GPV_STD (TechName, Name) VALUES (@t, 'Test')", "t", Neu());
            long kid = Insert("INSERT INTO T_KONTEN (KONTONR, SALDO, PERSON_ID, GPV_ID, Status, StatusClosed, Eigenkapital) VALUES (@nr, @s, @p, @g, 1, 0, 0)",
                "nr", Neu(), "s", saldo, "p", pid, "g", gpv);
            Insert("INSERT INTO T_NACHTRAEGE (KONTO_ID, BUCHUNGS_TAG, NACHTRAGS_TEXTZ, NACHTRAGS_BETRAG, KontoSaldo) VALUES (@k, @d, '01', @s, @s)",
                "k", kid, "d", new DateTime(2020, 1, 2), "s", saldo);
            return kid;
        }

        /// <summary>The account loaded the way the controllers use it.</summary>
        private static CKonto Laden(long kid)
        {
            CKonto konto = new CKonto();
            konto.Konto = CBuloKonto.ReadKonto(kid).Rows[0];
            konto.Konto_ID = kid;
            konto.KontoNr = konto.Konto["KONTONR"].ToString();
            konto.Person_ID = Convert.ToInt64(konto.Konto["PERSON_ID"]);
            konto.Person = CBuloKonto.ReadPerson(konto.Person_ID, "").Rows[0];
            konto.Nachtraege = CBuloKonto.ReadNachtraege(0, kid);
            konto.KontoSaldo = Convert.ToDecimal(konto.Konto["SALDO"]);
            return konto;
        }

        [Fact]
        public void Account_reads_with_holder_and_postings_in_booking_order()
        {
            long kid = Konto(100m);
            Insert("INSERT INTO T_NACHTRAEGE (KONTO_ID, BUCHUNGS_TAG, NACHTRAGS_TEXTZ, NACHTRAGS_BETRAG, KontoSaldo) VALUES (@k, @d, '01', 5, 105)",
                "k", kid, "d", new DateTime(2019, 5, 1));

            CKonto konto = Laden(kid);

            Assert.Equal("Muster", konto.Person["NAME"].ToString());
            Assert.Equal(2, konto.Nachtraege.Rows.Count);
            Assert.Equal(new DateTime(2019, 5, 1), Convert.ToDateTime(konto.Nachtraege.Rows[0]["BUCHUNGS_TAG"]));
            Assert.Equal("Erika", CBuloKonto.ReadPerson(konto.Person_ID, "VORNAME").Rows[0]["VORNAME"].ToString());
            Assert.True(CBuloKonto.GetAnzahlAktiveKontenFuerZinslauf() >= 1);
            Assert.Contains(CBuloKonto.ReadKontoIDsZinslauf().Select(), r => Convert.ToInt64(r["KONTO_ID"]) == kid);
        }

        [Fact]
        public void Interest_run_books_interest_and_taxes_and_marks_the_year()
        {
            CKonto konto = Laden(Konto(1000m));
            DateTime ende = new DateTime(2024, 12, 31);
            C_Factors f = new C_Factors(new DateTime(2024, 1, 1), ende);
            f.Kontosaldo_alt = 1000m;
            f.Zinsaufwand = 20m;
            f.AGST = -5m;
            f.SOLI = -0.275m;
            f.Kontosaldo_neu = 1014.72m;

            Assert.True(CBuloKonto.JahresZinslauf_DBWrite(konto, f, ende, 0));
            CBuloKonto.UpdateKontoZinslauf(konto.Konto_ID, ende, false, 0);

            DataRow k = CBuloKonto.ReadKonto(konto.Konto_ID).Rows[0];
            Assert.Equal(1014.72m, Convert.ToDecimal(k["SALDO"]));
            Assert.Equal(2024, Convert.ToInt32(k["LetzterZinslauf_Jahr"]));
            Assert.Equal(DBNull.Value, k["LetzteVerzinsung"]);
            DataTable nt = CBuloKonto.ReadNachtraege(0, konto.Konto_ID);
            Assert.Equal(4, nt.Rows.Count);
            Assert.Equal(20m, Convert.ToDecimal(nt.Rows[1]["NACHTRAGS_BETRAG"]));
            Assert.Equal(-5m, Convert.ToDecimal(nt.Rows[2]["NACHTRAGS_BETRAG"]));
            Assert.Equal(-0.28m, Convert.ToDecimal(nt.Rows[3]["NACHTRAGS_BETRAG"]));
            Assert.Equal(1014.72m, Convert.ToDecimal(nt.Rows[3]["KontoSaldo"]));
            // the account now counts as run for 2024, so 2026 sees a suspension
            konto.Konto = k;
            Assert.False(CBuloKonto.Zinsaussetzung(konto, new DateTime(2025, 6, 30), out int jahr));
            Assert.True(CBuloKonto.Zinsaussetzung(konto, new DateTime(2026, 6, 30), out jahr));
            Assert.Equal(2024, jahr);
        }
    }
}
