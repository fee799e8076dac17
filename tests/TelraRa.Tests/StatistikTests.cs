/*
 * Checks how CBuLoStatistik selects by date window and how it sums, using rows the tests insert
 * directly through TestDb. Each test draws a random GPV_ID and writes its own report, posting,
 * account and instalment rows under it, so one test's rows are kept apart from another's. Report
 * and Konto fill in the columns these queries need and put fixed values in the rest.
 */
using System;
using System.Data;
using SBUL_BusinessLogic;
using Xunit;
using ZenmeVio;

namespace TelraRa.Tests
{
    /// <summary>
    /// The period rules and sums of CBuLoStatistik, on rows each test writes under a GPV_ID of its own.
    /// </summary>
    public class StatistikTests
    {
        /// <summary>
        /// One generator serves all tests, because Random instances created in quick succession can
        /// share a seed and would then repeat the same GPV_IDs.
        /// </summary>
        private static readonly Random m_Random = new Random();

        private static long NeueGpvId()
        {
            // Values run from 900001 to 100899998, so a test's GPV_ID is unlikely to meet that of
            // another test.
            return 900000 + m_Random.Next(1, 99999999);
        }

        private static void Report(string typ, long gpv, DateTime datum, decimal saldo_neu, bool storniert = false, long konto_id = 0)
        {
            // Saldo_alt and Saldo_neu both take @p5, Anzahl is always 1, and ValidSince is the
            // report date; Jahr is copied from datum.
            TestDb.Exec("INSERT INTO T_REPORTS (Typ, GPV_ID, KONTO_ID, Datum, Jahr, Anzahl, Saldo_alt, Saldo_neu, Eigenkapital, Storniert, ChangedBy, ValidSince) " +
                 "VALUES (@p0, @p1, @p2, @p3, @p4, 1, @p5, @p5, 0, @p6, 'test', @p3)",
                 typ, gpv, konto_id, datum, datum.Year, saldo_neu, storniert);
        }

        private static long Konto(long gpv, decimal saldo, bool auffang = false, bool closed = false)
        {
            // Each account gets a new person as its holder; MKK_ReadRueckstand returns that
            // holder's name "Muster".
            long pid = TestDb.Exec("INSERT INTO T_PERSONEN (NAME, VORNAME, PERSONEN_NR) VALUES ('Muster', 'Max', 'P1')");
            // Returns the account id through LAST_INSERT_ID; Kautions_Soll is fixed at 600 and
            // Eigenkapital at 0.
            return TestDb.Exec("INSERT INTO T_KONTEN (PERSON_ID, GPV_ID, KONTONR, MieterNr, SALDO, IsAuffang, StatusClosed, Eigenkapital, Kautions_Soll, EROEFFNUNGSDATUM) " +
                        "VALUES (@p0, @p1, 'K1', 'M1', @p2, @p3, @p4, 0, 600, '2023-01-01')", pid, gpv, saldo, auffang, closed);
        }

        [Fact]
        public void Zeitraum_LetzterTagIstDrin_TagDanachNicht()
        {
            long gpv = NeueGpvId();
            DateTime von = new DateTime(2024, 3, 1), bis = new DateTime(2024, 3, 31);
            Report("A", gpv, von, 10m);                                  // first day 00:00: in
            Report("A", gpv, bis.AddHours(23).AddMinutes(59), 20m);      // last day 23:59: in
            Report("A", gpv, bis.AddDays(1), 40m);                       // the day after: out
            Report("A", gpv, von.AddSeconds(-1), 80m);                   // the day before: out
            Report("C", gpv, bis, 160m);                                 // other type: out

            DataTable dt = CBuLoStatistik.GetRepReportsInZeitraum("A", gpv, von, bis, "");

            // The window is 1 to 31 March. The rows at 00:00 on the first day and 23:59 on the
            // last day count, giving 10 + 20 = 30. The row one second earlier, the row on 1 April
            // and the C row do not count.
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(30m, Convert.ToDecimal(dt.Compute("SUM(Saldo_neu)", "")));
            // The same window with "jemand" instead of "" as the last argument returns no rows at
            // all.
            Assert.Empty(CBuLoStatistik.GetRepReportsInZeitraum("A", gpv, von, bis, "jemand").Rows);
        }

        [Fact]
        public void Jahr_BisSilvester_OhneStornierte()
        {
            long gpv = NeueGpvId();
            // 18:00 on 31 December still belongs to 2023.
            Report("A", gpv, new DateTime(2023, 12, 31, 18, 0, 0), 100m);
            Report("A", gpv, new DateTime(2023, 1, 1), 50m);
            Report("A", gpv, new DateTime(2024, 1, 1), 999m);
            // This reversed row falls inside 2023 and is still left out, both here and by
            // GetRepTypInJahrBisTag, which finds only the 1 January row up to 30 December.
            Report("A", gpv, new DateTime(2023, 6, 1), 7m, storniert: true);

            DataTable dt = CBuLoStatistik.GetRepAufloesungen(2023, gpv);

            Assert.Equal(2, dt.Rows.Count);
            // 100 + 50 = 150; neither the 2024 row nor the reversed 7 is counted.
            Assert.Equal(150m, Convert.ToDecimal(dt.Compute("SUM(Saldo_neu)", "")));
            // The month selection ends with the month's last day.
            Assert.Single(CBuLoStatistik.GetRepAufloesungenInMonat(2023, 12, gpv).Rows);
            // From 1 January up to the end of the given day.
            Assert.Single(CBuLoStatistik.GetRepTypInJahrBisTag(new DateTime(2023, 12, 30), gpv, "A").Rows);
        }

        [Fact]
        public void SummeNachtraege_ImJahr()
        {
            long gpv = NeueGpvId();
            long kid = Konto(gpv, 1000m);
            string nt = "INSERT INTO T_NACHTRAEGE (KONTO_ID, BUCHUNGS_TAG, NACHTRAGS_TEXTZ, NACHTRAGS_BETRAG, KONTOSALDO) VALUES (@p0, @p1, @p2, @p3, 0)";
            TestDb.Exec(nt, kid, new DateTime(2023, 2, 1), "YE", 100.50m);
            TestDb.Exec(nt, kid, new DateTime(2023, 12, 31, 12, 0, 0), "YE", 49.50m);
            TestDb.Exec(nt, kid, new DateTime(2024, 1, 1), "YE", 1000m);
            TestDb.Exec(nt, kid, new DateTime(2023, 5, 1), "YA", -20m);

            // Starting both values at -1 shows that the call overwrites both ref results.
            int anzahl = -1;
            decimal summe = -1m;
            // Only YE postings dated in 2023 count, giving 100.50 + 49.50 = 150.00 over 2 rows.
            // The 2024 YE posting and the YA posting are left out.
            CBuLoStatistik.GetSummeNachtraegeVorJEL("YE", 2023, gpv, ref anzahl, ref summe);

            Assert.Equal(2, anzahl);
            Assert.Equal(150.00m, summe);
        }

        [Fact]
        public void EinAuszahlungen_ImZinszeitraum_AeltesteZuerst()
        {
            long kid = Konto(NeueGpvId(), 500m);
            // ende runs to the last second of 2023, so postings made at any time on 31 December
            // fall inside the period.
            DateTime start = new DateTime(2023, 1, 1), ende = new DateTime(2023, 12, 31, 23, 59, 59);
            string nt = "INSERT INTO T_NACHTRAEGE (KONTO_ID, BUCHUNGS_TAG, NACHTRAGS_TEXTZ, NACHTRAGS_BETRAG, KONTOSALDO) VALUES (@p0, @p1, @p2, @p3, @p4)";
            TestDb.Exec(nt, kid, new DateTime(2023, 9, 1), "YA", -100m, 500m);
            TestDb.Exec(nt, kid, new DateTime(2023, 3, 1), "YE", 200m, 600m);
            TestDb.Exec(nt, kid, new DateTime(2023, 6, 1), "03", 5m, 605m);     // interest: no deposit
            TestDb.Exec(nt, kid, new DateTime(2024, 1, 1), "YE", 50m, 550m);    // after the period

            DataTable dt = CBuLoStatistik.GetNTEinAusInZeitraum(kid, start, ende);

            // Only the YE and YA postings of 2023 qualify. Ordered by day, the March deposit of
            // 200 comes first and the September payout, with KontoSaldo 500, second.
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(200m, Convert.ToDecimal(dt.Rows[0]["NACHTRAGS_BETRAG"]));
            Assert.Equal(500m, Convert.ToDecimal(dt.Rows[1]["KontoSaldo"]));
        }

        [Fact]
        public void Auffangkonten_AnzahlUndSaldo()
        {
            long gpv = NeueGpvId();
            Konto(gpv, 10.25m, auffang: true);
            Konto(gpv, 5m, auffang: true);
            Konto(gpv, 77m, auffang: true, closed: true);
            Konto(gpv, 1000m);

            DataTable dt = CBuLoStatistik.GetAktSummeAuffangkonten(gpv);

            // Column 0 counts the open catch-all accounts and column 1 sums their balances: 10.25
            // + 5 = 15.25. The closed account holding 77 and the ordinary account are left out.
            Assert.Equal(2, Convert.ToInt32(dt.Rows[0][0]));
            Assert.Equal(15.25m, Convert.ToDecimal(dt.Rows[0][1]));
        }

        [Fact]
        public void Rueckstand_NurFaelligeRaten()
        {
            long gpv = NeueGpvId();
            // The account has paid 300 towards two instalments of 200, due on 15 January and 15
            // February.
            long kid = Konto(gpv, 300m);
            string rate = "INSERT INTO T_MKK_KAUTIONSRATEN (KONTO_ID, SollDatum, SollEinzahlung) VALUES (@p0, @p1, 200)";
            TestDb.Exec(rate, kid, new DateTime(2024, 1, 15));
            TestDb.Exec(rate, kid, new DateTime(2024, 2, 15));

            // Up to 14.02. only the first instalment is due: 300 paid, 200 due, no arrears.
            Assert.Empty(CBuLoStatistik.MKK_ReadRueckstand(new DateTime(2024, 2, 14), gpv, 2, 0, 1, false).Rows);

            // On the second due day, 400 is due. Rueckstand is paid minus due, 300 − 400 = −100,
            // so the account now appears in the result.
            DataTable dt = CBuLoStatistik.MKK_ReadRueckstand(new DateTime(2024, 2, 15), gpv, 2, 0, 1, false);
            Assert.Single(dt.Rows);
            Assert.Equal(400m, Convert.ToDecimal(dt.Rows[0]["SumSollRaten"]));
            Assert.Equal(-100m, Convert.ToDecimal(dt.Rows[0]["Rueckstand"]));
            Assert.Equal("Muster", dt.Rows[0]["Name"].ToString());
        }
    }
}
