/*
 * Tests the account store on the test database. Konto creates an account with TestDb.Konto and
 * adds an opening posting dated 2020-01-02, whose amount and running balance both equal the
 * balance. Laden reads that account back into a CKonto. The first test checks reading and posting
 * order. The second writes one year's interest run and then checks the balance, the postings, the
 * year marker and the suspension check that depends on it.
 */
using System;
using System.Data;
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
        /// <summary>A holder, a GPV and an open account (TestDb.Konto) with balance saldo and one opening posting.</summary>
        private static long Konto(decimal saldo)
        {
            long kid = TestDb.Konto(saldo);
            TestDb.Exec("INSERT INTO T_NACHTRAEGE (KONTO_ID, BUCHUNGS_TAG, NACHTRAGS_TEXTZ, NACHTRAGS_BETRAG, KontoSaldo) VALUES (@p0, @p1, '01', @p2, @p2)",
                kid, new DateTime(2020, 1, 2), saldo);
            return kid;
        }

        /// <summary>The account loaded the way the controllers use it.</summary>
        private static CKonto Laden(long kid)
        {
            // Person_ID must be taken from the account row before the holder can be read.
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
            // Dated 2019, before the opening posting but inserted after it; the assertion on
            // Rows[0] expects ReadNachtraege to order by BUCHUNGS_TAG, not by insertion.
            TestDb.Exec("INSERT INTO T_NACHTRAEGE (KONTO_ID, BUCHUNGS_TAG, NACHTRAGS_TEXTZ, NACHTRAGS_BETRAG, KontoSaldo) VALUES (@p0, @p1, '01', 5, 105)",
                kid, new DateTime(2019, 5, 1));

            CKonto konto = Laden(kid);

            Assert.Equal("Muster", konto.Person["NAME"].ToString());
            Assert.Equal(2, konto.Nachtraege.Rows.Count);
            Assert.Equal(new DateTime(2019, 5, 1), Convert.ToDateTime(konto.Nachtraege.Rows[0]["BUCHUNGS_TAG"]));
            Assert.Equal("Erika", CBuloKonto.ReadPerson(konto.Person_ID, "VORNAME").Rows[0]["VORNAME"].ToString());
            // Only "at least 1" is checked, because accounts from other tests may be present; the
            // id list must contain this one.
            Assert.True(CBuloKonto.GetAnzahlAktiveKontenFuerZinslauf() >= 1);
            Assert.Contains(CBuloKonto.ReadKontoIDsZinslauf().Select(), r => Convert.ToInt64(r["KONTO_ID"]) == kid);
        }

        [Fact]
        public void Interest_run_books_interest_and_taxes_and_marks_the_year()
        {
            CKonto konto = Laden(Konto(1000m));
            DateTime ende = new DateTime(2024, 12, 31);
            // One year's factors: 1000 + 20 − 5 − 0.275 = 1014.725, given here as the new balance
            // 1014.72.
            C_Factors f = new C_Factors(new DateTime(2024, 1, 1), ende);
            f.Kontosaldo_alt = 1000m;
            f.Zinsaufwand = 20m;
            f.AGST = -5m;
            f.SOLI = -0.275m;
            f.Kontosaldo_neu = 1014.72m;

            // The write must report success; UpdateKontoZinslauf then records the run, and the
            // reread shows LetzterZinslauf_Jahr 2024 with LetzteVerzinsung still null.
            Assert.True(CBuloKonto.JahresZinslauf_DBWrite(konto, f, ende, 0));
            CBuloKonto.UpdateKontoZinslauf(konto.Konto_ID, ende, false, 0);

            DataRow k = CBuloKonto.ReadKonto(konto.Konto_ID).Rows[0];
            Assert.Equal(1014.72m, Convert.ToDecimal(k["SALDO"]));
            Assert.Equal(2024, Convert.ToInt32(k["LetzterZinslauf_Jahr"]));
            Assert.Equal(DBNull.Value, k["LetzteVerzinsung"]);
            DataTable nt = CBuloKonto.ReadNachtraege(0, konto.Konto_ID);
            // Four postings in order: the opening one, then interest, AGST and SOLI.
            Assert.Equal(4, nt.Rows.Count);
            Assert.Equal(20m, Convert.ToDecimal(nt.Rows[1]["NACHTRAGS_BETRAG"]));
            Assert.Equal(-5m, Convert.ToDecimal(nt.Rows[2]["NACHTRAGS_BETRAG"]));
            // SOLI -0.275 is booked rounded half away from zero to -0.28, so 1000 + 20 − 5 − 0.28
            // = 1014.72 matches the last running balance.
            Assert.Equal(-0.28m, Convert.ToDecimal(nt.Rows[3]["NACHTRAGS_BETRAG"]));
            Assert.Equal(1014.72m, Convert.ToDecimal(nt.Rows[3]["KontoSaldo"]));
            // the account now counts as run for 2024, so 2026 sees a suspension
            konto.Konto = k;
            // Compares the date's year with LetzterZinslauf_Jahr 2024: a date in 2025 is no
            // suspension, one in 2026 is, and the year 2024 comes back in jahr.
            Assert.False(CBuloKonto.Zinsaussetzung(konto, new DateTime(2025, 6, 30), out int jahr));
            Assert.True(CBuloKonto.Zinsaussetzung(konto, new DateTime(2026, 6, 30), out jahr));
            Assert.Equal(2024, jahr);
        }
    }
}
