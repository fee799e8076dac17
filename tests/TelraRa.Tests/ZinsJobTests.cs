/*
 * Runs the interest and tax jobs of CCtrlKonto and the master-data calls of CCtrlStD against the
 * shared test database, then checks the postings, balances, reports and stored rows they leave.
 * Before each test, the constructor signs in the OS user, lifts the database lock and empties the
 * accounts, postings, GPVs, rates, tax rates and T_ZINSAG. It then writes the three tax rates and
 * the posting kinds, so a run over all GPVs sees only the accounts the test itself makes. Konto
 * builds such an account on top of TestDb.Konto and gives its GPV a rate; Buchungen reads the
 * postings back in booking order for comparison.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using SBUL_BusinessLogic;
using Xunit;
using ZenmeVio;

namespace TelraRa.Tests
{
    /// <summary>
    /// The interest and tax jobs, called as the front end calls
    /// them. Tax rates: AGST 25 %, SOLI 5.5 % of AGST; church tax is a licensed feature and off.
    /// Hand calculation for 10,000.00 € at 1 % over 2024 (30E/360, 360 days): interest 100.00,
    /// AGST 25.00, SOLI 5.5 % of 25.00 = 1.375, truncated by the code to 3 places; the net credit
    /// 100 - 25 - 1.375 = 73.625 is rounded to 73.63, so 1.37 is booked as SOLI.
    /// </summary>
    public class ZinsJobTests
    {
        /// <summary>
        /// The interest period is the year 2024, which 30E/360 counts as 360 days.
        /// </summary>
        private static readonly DateTime Jan1 = new DateTime(2024, 1, 1), Dez31 = new DateTime(2024, 12, 31);

        /// <summary>
        /// Signs in and clears what the runs over all accounts and GPVs read; tax rates through
        /// the master-data controller (valid from 2000), the posting kinds, one federal state.
        /// </summary>
        public ZinsJobTests()
        {
            TestDb.SignIn();
            // A lock left set would make every job run fail with "gesperrt", as
            // JahresZinslauf_RefusesWhileTheDatabaseIsLocked shows.
            CU_DBBlock.SetBlock(false);
            // Runs over all accounts read every row of these tables, so rows left by earlier tests
            // would add postings or bring in a GPV without a rate.
            foreach (string t in new[] { "T_KONTEN", "T_NACHTRAEGE", "T_GPV_STD", "T_GPV_ZINSSAETZE", "T_STEUERSAETZE", "T_ZINSAG" })
                TestDb.Exec("DELETE FROM " + t);
            // Each tuple holds a TechName, a rate and the value passed as the call's next
            // argument; the tax ids are looked up in T_STEUERN by TechName.
            foreach (var s in new[] { Tuple.Create("AGST", 25m, 0m), Tuple.Create("SOLI", 5.5m, 0m), Tuple.Create("KIST", 9m, 8m) })
                CCtrlStD.WriteSteuersatz(CU_Savemode.New, 0, CCtrlStD.GetSTEUERID_by_TechName(s.Item1), s.Item2, s.Item3, new DateTime(2000, 1, 1), new DateTime(9999, 12, 31));
            // The posting kinds supply the text codes that Buchungen maps to TechNames such as
            // ZINS, AGST and SOLI.
            CCtrlStD.CreateNTArtAndText();
        }

        /// <summary>An account of a new GPV (TestDb.Konto, holder in Rheinland-Pfalz) with the given rate (from 2000 on) and balance.</summary>
        private static long Konto(decimal saldo, decimal satz, out long gpv)
        {
            // TestDb.Konto names the GPV "GPV" plus the account number, so the GP_VARIANTE set
            // below equals that TechName.
            long kid = TestDb.Konto(saldo);
            // BLAND_ID RP is the state under which the AGST split is reported. The last-turnover
            // dates in 2020 lie within five years of 2024, unlike the 2015 dates the equity test
            // uses.
            TestDb.Exec("UPDATE T_KONTEN K INNER JOIN T_PERSONEN P ON P.PERSON_ID=K.PERSON_ID SET P.BLAND_ID='RP', K.BUCHSALDO=K.SALDO, K.BUCHSALDO_W='EUR', " +
                "K.GP_VARIANTE=CONCAT('GPV', K.KONTONR), K.DAT_LETZT_KUBU='2020-01-01', K.LETZTE_BUCH_VORL='2020-01-01' WHERE K.KONTO_ID=@p0", kid);
            gpv = TestDb.Gpv(kid);
            // A rate of 0 leaves the GPV without any rate; the no-rate test and the rate-span test
            // rely on this.
            if (satz > 0m)
                CCtrlStD.WriteZinssatz(CU_Savemode.New, 0, gpv, satz, new DateTime(2000, 1, 1), new DateTime(9999, 12, 31));
            return kid;
        }

        private static long Konto(decimal saldo, decimal satz = 1m)
        {
            // Discards the GPV id, for tests that need only the account.
            return Konto(saldo, satz, out long gpv);
        }

        private static CCtrlKonto Ctrl()
        {
            CCtrlKonto ctrl = CCtrlKonto.getInstance;
            ctrl.OpenPDF = false;
            return ctrl;
        }

        /// <summary>The T_USER id of the signed-in OS user.</summary>
        private static long UserId()
        {
            // Reads the row SignIn wrote; its id serves as USER_ID for the transaction and for the
            // group membership.
            return Convert.ToInt64(TestDb.Scalar("SELECT USER_ID FROM T_USER WHERE WinLogin='" + Environment.UserName + "'"));
        }

        private static decimal Dec(string sql)
        {
            // Returns the first column of the first row; Convert.ToDecimal turns the null of a
            // missing row into 0.
            return Convert.ToDecimal(TestDb.Scalar(sql));
        }

        /// <summary>The postings of the account as "TechName amount", in booking order.</summary>
        private static string[] Buchungen(long kid)
        {
            // The LEFT JOIN keeps postings whose text code has no posting kind, leaving their
            // TechName empty. Amounts are written in invariant culture with two places, e.g. "SOLI
            // -1.37".
            return TestDb.Read("SELECT A.TechName, N.NACHTRAGS_BETRAG FROM T_NACHTRAEGE N LEFT JOIN T_NTART A ON A.NACHTRAGS_TEXTZ=N.NACHTRAGS_TEXTZ WHERE N.KONTO_ID=" + kid + " ORDER BY N.NACHTRAGS_ID")
                .Rows.Cast<DataRow>().Select(r => r[0] + " " + Convert.ToDecimal(r[1]).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }

        // Refused without a T_USER row, booked for the signed-in user.
        [Fact]
        public void JahresZinslauf_BooksInterestAndTaxes_WritesCertificateReportsAndYear()
        {
            long kid = Konto(10000m, 1m, out long gpv);
            CCtrlKonto ctrl = Ctrl();
            // The transaction id is needed later to find this run's reports by TRANS_ID.
            ctrl.CreateTransID("Z");
            // With no T_USER row for the OS user, the run must refuse before it books anything.
            TestDb.SignOut();
            Exception ex = Assert.ThrowsAny<Exception>(() => ctrl.JahresZinslauf(0, Jan1, Dez31, out _, out _, out _));
            Assert.Contains("keine Berechtigung", ex.Message);
            Assert.Empty(Buchungen(kid));

            TestDb.SignIn();
            // The run returns 1 here, where the constructor has left only this account; vz
            // collects the computed factors.
            Assert.Equal(1, ctrl.JahresZinslauf(0, Jan1, Dez31, out _, out Dictionary<string, C_Factors> vz, out _));

            // Interest is 1 % on 10,000 over 360 days; AGST is 25 % of that; SOLI is 1.37, as
            // worked out in the class summary.
            Assert.Equal(new[] { "ZINS 100.00", "AGST -25.00", "SOLI -1.37" }, Buchungen(kid));
            // 10,000 + 100 − 25 − 1.37 = 10,073.63.
            Assert.Equal(10073.63m, TestDb.Saldo(kid));
            Assert.Equal(2024, Convert.ToInt32(TestDb.Scalar("SELECT LetzterZinslauf_Jahr FROM T_KONTEN WHERE KONTO_ID=" + kid)));
            DataRow stb = TestDb.Read("SELECT * FROM T_STEUERBESCH WHERE KONTO_ID=" + kid).Rows[0];
            // KIST is 0 because church tax is switched off.
            Assert.Equal(new[] { 100m, 25m, 1.37m, 0m }, new[] { "Zinsaufwand", "AGST", "SOLI", "KIST" }.Select(c => Convert.ToDecimal(stb[c])));
            Assert.Equal(Dez31, Convert.ToDateTime(stb["Zeitraum_bis"]));
            // The report is found by type Z and the transaction created above.
            DataRow rep = TestDb.Read("SELECT * FROM T_REPORTS WHERE Typ='Z' AND TRANS_ID=" + ctrl.TRANS_ID).Rows[0];
            Assert.Equal(new[] { 1m, 10000m, 10073.63m, 100m, 25m, 1.37m }, new[] { "Anzahl", "Saldo_alt", "Saldo_neu", "Zinsaufwand", "AGST", "SOLI" }.Select(c => Convert.ToDecimal(rep[c])));
            // The AGST of −25 is assigned to RP, the state Konto set for the holder.
            Assert.Equal(-25m, Dec("SELECT Split FROM T_REPORTS_SPLIT_BLAND WHERE BLAND_ID='RP' AND REPORT_ID=" + rep["REPORT_ID"]));
            // T_ZINSAG was emptied in the constructor, so the December 2024 row holds this run's
            // net credit of 73.63.
            Assert.Equal(73.63m, Dec("SELECT Zinsgutschrift FROM T_ZINSAG WHERE Jahr=2024 AND Monat=12"));
            int jahr = 0;
            Assert.True(CU_Property.DBReadIntProperty("R_LetztesZinsKapJahr", ref jahr));
            Assert.Equal(2024, jahr);
            // After the run, the database is left unlocked.
            Assert.False(CU_DBBlock.GetBlock());
            Assert.Equal(100m, vz.Values.Sum(f => f.Zinsaufwand));
            // a rate or tax rate changed from June on may only apply after the booked year
            DateTime von = new DateTime(2024, 6, 1);
            // Once 2024 is booked, a change that would start inside 2024 is moved to 1 January
            // 2025; this holds for the interest rate and the tax rate alike.
            Assert.True(CCtrlStD.CheckZinssatzBenutzung(gpv, ref von, new DateTime(9999, 12, 31)));
            Assert.Equal(new DateTime(2025, 1, 1), von);
            von = new DateTime(2024, 6, 1);
            Assert.True(CCtrlStD.CheckSteuersatzBenutzung(ref von, new DateTime(9999, 12, 31)));
            Assert.Equal(new DateTime(2025, 1, 1), von);
        }

        [Fact]
        public void JahresZinslauf_RefusesWhileTheDatabaseIsLocked()
        {
            long kid = Konto(10000m);
            // The lock is set before the run and must be confirmed with true.
            Assert.True(CU_DBBlock.SetBlock(true));
            try
            {
                Exception ex = Assert.ThrowsAny<Exception>(() => Ctrl().JahresZinslauf(0, Jan1, Dez31, out _, out _, out _));
                Assert.Contains("gesperrt", ex.Message);
                Assert.Empty(Buchungen(kid));
            }
            finally
            {
                // The lock is cleared even when an assertion fails.
                CU_DBBlock.SetBlock(false);
            }
        }

        [Fact]
        public void JahresZinslauf_StopsBeforeBookingWhenAGpvHasNoRate()
        {
            long kid = Konto(10000m);
            // This is a second GPV without a rate. The run stops on it, so the account that does
            // have a rate gets no posting either.
            Konto(500m, 0m);
            Exception ex = Assert.ThrowsAny<Exception>(() => Ctrl().JahresZinslauf(0, Jan1, Dez31, out _, out _, out _));
            Assert.Contains("keine Zinsfaktoren", ex.Message);
            Assert.Empty(Buchungen(kid));
        }

        // With the settings: conversion of accounts without turnover for 5 years to equity
        // ("E" report, interest still paid this year) and export of log rows older than 5 years.
        [Fact]
        public void JahresZinslauf_ConvertsDormantAccountsToEquityAndExportsOldLogs()
        {
            long kid = Konto(10000m);
            // The last turnover is in mid-2015, more than five years before the 2024 run.
            TestDb.Exec("UPDATE T_KONTEN SET DAT_LETZT_KUBU='2015-06-30', LETZTE_BUCH_VORL='2015-06-30' WHERE KONTO_ID=@p0", kid);
            // This log row is older than five years and is expected to be exported and then
            // deleted.
            long log = TestDb.Exec("INSERT INTO T_LOG (DATUM, TYP, MELDUNG) VALUES ('2015-01-01', 'Info', 'alt')");
            string dir = TestDb.TempDir("log");
            CCtrlImport import = CCtrlImport.getInstance;
            CCtrlExport export = CCtrlExport.getInstance;
            import.bEKWandlungZinslauf = true;
            import.iEKWandlungJahre = 5;
            // PathExportCSV below sends the exported CSV to a fresh temp folder.
            export.LogAutoDelete = true;
            export.LogJahre = 5;
            export.PathExportCSV = dir;
            try
            {
                CCtrlKonto ctrl = Ctrl();
                ctrl.CreateTransID("Z");
                Assert.Equal(1, ctrl.JahresZinslauf(0, Jan1, Dez31, out _, out _, out _));

                // The dormant account still receives its 2024 interest and taxes.
                Assert.Equal(new[] { "ZINS 100.00", "AGST -25.00", "SOLI -1.37" }, Buchungen(kid));
                DataRow k = TestDb.Read("SELECT Eigenkapital, Eigenkapital_Jahr FROM T_KONTEN WHERE KONTO_ID=" + kid).Rows[0];
                // Eigenkapital is now set, with 2024 as the year of conversion.
                Assert.True(Convert.ToBoolean(k[0]));
                Assert.Equal(2024, Convert.ToInt32(k[1]));
                DataRow e = TestDb.Read("SELECT * FROM T_REPORTS WHERE Typ='E' AND TRANS_ID=" + ctrl.TRANS_ID).Rows.Cast<DataRow>().Single();
                // The E report carries the balance after interest, 10,073.63, and no interest of
                // its own; the 100 stays in the Z report.
                Assert.Equal(new[] { 1m, 10073.63m, 0m }, new[] { "Anzahl", "Saldo_neu", "Zinsaufwand" }.Select(c => Convert.ToDecimal(e[c])));
                Assert.Equal(100m, Dec("SELECT Zinsaufwand FROM T_REPORTS WHERE Typ='Z' AND TRANS_ID=" + ctrl.TRANS_ID));
                // The old row is gone from T_LOG, and its text is found in the single exported CSV
                // file.
                Assert.Null(TestDb.Scalar("SELECT LOG_ID FROM T_LOG WHERE LOG_ID=" + log));
                Assert.Contains("alt", File.ReadAllText(Directory.GetFiles(dir, "T_LOG_*.csv").Single()));
            }
            finally
            {
                import.bEKWandlungZinslauf = false;
                // The two switches are reset so that later runs neither convert accounts nor
                // export logs.
                export.LogAutoDelete = false;
            }
        }

        // Only the selected GPV; its report is written with Status false. A deposit of 1,000.00 on
        // 1 July earns from that day: 10,000 * 1 % * 180/360 + 11,000 * 1 % * 180/360 = 50 + 55 = 105.00,
        // AGST 26.25, SOLI 1.44375 -> 1.443, net 77.307 -> 77.31, so 1.44 is booked.
        [Fact]
        public void JahresZinslaufGPV_BooksOnlyTheSelectedGpv_DepositEarnsFromItsDay()
        {
            // The balance of 11,000 already includes the deposit inserted next, whose KONTOSALDO
            // is 11,000.
            long kid = Konto(11000m, 1m, out long gpv);
            // The EINZ text code is looked up, so the posting shows as EINZ in Buchungen and earns
            // interest from 1 July.
            TestDb.Exec("INSERT INTO T_NACHTRAEGE (KONTO_ID, BUCHUNGS_TAG, NACHTRAGS_TEXTZ, NACHTRAGS_BETRAG, KONTOSALDO) VALUES (@p0, '2024-07-01', @p1, 1000, 11000)",
                kid, CBuLoStD.GetNTTEXTZByTechName("EINZ"));
            // This account belongs to another GPV and must stay untouched by the selected run.
            long andere = Konto(10000m);
            CCtrlKonto ctrl = Ctrl();
            ctrl.CreateTransID("Z");
            Assert.Equal(1, ctrl.JahresZinslaufGPV(gpv.ToString(), 0, Jan1, Dez31, out _, out _, out _));

            // Interest and taxes are as worked out in the comment above the test.
            Assert.Equal(new[] { "EINZ 1000.00", "ZINS 105.00", "AGST -26.25", "SOLI -1.44" }, Buchungen(kid));
            // 11,000 + 105 − 26.25 − 1.44 = 11,077.31.
            Assert.Equal(11077.31m, TestDb.Saldo(kid));
            Assert.Empty(Buchungen(andere));
            DataTable rep = TestDb.Read("SELECT GPV_ID, Status FROM T_REPORTS WHERE Typ='Z' AND TRANS_ID=" + ctrl.TRANS_ID);
            Assert.Equal(gpv, Convert.ToInt64(rep.Rows[0]["GPV_ID"]));
            Assert.False(Convert.ToBoolean(rep.Rows[0]["Status"]));
            Assert.Equal(1, TestDb.Read("SELECT * FROM T_STEUERBESCH WHERE KONTO_ID=" + kid).Rows.Count);
        }

        // Half a year's interest per GPV is stored for the month, nothing is booked; then its report.
        [Fact]
        public void ZinsAbgrenzung_StoresTheMonthAndPrintsIt()
        {
            long kid = Konto(10000m);
            CCtrlKonto ctrl = Ctrl();
            DateTime juni = new DateTime(2024, 6, 30);
            // The accrual runs to 30 June: 10,000 × 1 % × 180/360 = 50.00.
            Assert.Equal(1, ctrl.ZinsAbgrenzung(0, Jan1, juni, out Dictionary<string, C_Factors> vz, false));

            // The accrual books nothing.
            Assert.Empty(Buchungen(kid));
            DataTable zag = ctrl.ZinsAbgrenzung_ReadJahrMonat(2024, 6);
            Assert.Equal(1, zag.Rows.Count);
            Assert.Equal(50m, Convert.ToDecimal(zag.Rows[0]["Zinsaufwand"]));
            // AGST is 25 % of 50, which is 12.50.
            Assert.Equal(12.5m, Convert.ToDecimal(zag.Rows[0]["AGST"]));

            string dir = TestDb.TempDir("zag");
            // The report is written to this folder as ZAG_ followed by the year and month.
            CCtrlStatistik.getInstance.PathReportsBuchhaltung = dir;
            Assert.Equal(0, ctrl.CreateReport_ZinsAbgrenzung(0, juni, zag));
            string pdf = Directory.GetFiles(dir, "ZAG_2024_06_*.pdf").Single();
            // The amount appears in German notation in the PDF.
            Assert.Contains("50,00", TestDb.PdfText(File.ReadAllBytes(pdf)));
        }

        // Preview of a payout on 1 Jan 2025 with a rate change at 1 July: 2 % and 3 % on 180 days each (30E/360).
        [Fact]
        public void ZinsKap_ComputesInterestPerRateSpan()
        {
            // A rate of 0 means Konto writes no rate, so only the two spans below exist.
            long kid = Konto(10000m, 0m, out long gpv);
            CCtrlStD.WriteZinssatz(CU_Savemode.New, 0, gpv, 2m, new DateTime(2000, 1, 1), new DateTime(2024, 6, 30));
            CCtrlStD.WriteZinssatz(CU_Savemode.New, 0, gpv, 3m, new DateTime(2024, 7, 1), new DateTime(9999, 12, 31));
            CCtrlKonto ctrl = Ctrl();
            CKonto konto = ctrl.MU_LoadKonto(kid);
            DateTime auszahlung = new DateTime(2025, 1, 1);

            // ZinsKap returns one factor per rate span.
            C_Factors f = ctrl.ZinsKap(konto, Jan1, auszahlung, out List<C_Factors> factors, out _, out _, out _, out _, false);

            Assert.Equal(2, factors.Count);
            // 10,000 × 2 % × 180/360 = 100 and 10,000 × 3 % × 180/360 = 150.
            Assert.Equal(250m, f.Zinsaufwand);                 // 100.00 + 150.00
            // AGST carries a negative sign here: 25 % of 250.
            Assert.Equal(-62.5m, f.AGST);
            // SOLI is 5.5 % of 62.50 = 3.4375, truncated to 3.437; 184.063 is then rounded to
            // 184.06.
            Assert.Equal(10184.06m, f.Kontosaldo_neu);          // 250 - 62.50 - 3.437 = 184.063
            // GetAktBetrag and Zinsrechnung give the same new balance as ZinsKap for the same
            // period.
            Assert.Equal(10184.06m, ctrl.GetAktBetrag(konto, Jan1, auszahlung, false));
            C_Factors aosummen = new C_Factors();
            Assert.Equal(10184.06m, ctrl.Zinsrechnung(Jan1, auszahlung, ref konto, ref aosummen, out _, out _, out _).Kontosaldo_neu);
            // paid out on 31 Dec, the last day earns nothing: 3 % on 179 days = 149.17
            Assert.Equal(249.17m, ctrl.ZinsKap(konto, Jan1, Dez31, out _, out _, out _, out _, out _, false).Zinsaufwand);
            // None of these previews books anything.
            Assert.Empty(Buchungen(kid));
        }

        // The church-tax data (KiStAM) valid on a day: rate, key and religion.
        [Fact]
        public void KiStAM_LookupTakesTheEntryValidOnTheDay()
        {
            // One person has two yearly church-tax entries, with keys ev and rk and rates 8 and 9.
            long pid = TestDb.Exec("INSERT INTO T_PERSONEN (NAME, VORNAME) VALUES ('Kirche', 'Karl')");
            TestDb.Exec("INSERT INTO T_KISTAM_INFO (PERSON_ID, GueltigVon, GueltigBis, KiStAM, KiStSatz) VALUES (@p0, '2023-01-01', '2023-12-31', 'ev', 8)", pid);
            TestDb.Exec("INSERT INTO T_KISTAM_INFO (PERSON_ID, GueltigVon, GueltigBis, KiStAM, KiStSatz) VALUES (@p0, '2024-01-01', '2024-12-31', 'rk', 9)", pid);
            long rel = TestDb.Exec("INSERT INTO T_RELIGIONEN (Nummer, Name) VALUES ('rk', 'römisch-katholisch')");
            CCtrlKonto ctrl = Ctrl();

            // Mid-2024 falls in the rk entry, so the rate is 9 and the key rk.
            Assert.Equal(9m, ctrl.GetKISTAM_Info(pid, new DateTime(2024, 6, 1), out string kistam));
            Assert.Equal("rk", kistam);
            Assert.Equal(8m, ctrl.GetKISTAM_KistSatz(pid, new DateTime(2023, 6, 1)));
            // The religion id is that of the T_RELIGIONEN row whose Nummer equals the key valid on
            // the day.
            Assert.Equal(rel, ctrl.GetReligionID(pid, new DateTime(2024, 6, 1)));
            // No entry covers 2025, so the key is empty; for 2022 the rate lookup gives null.
            Assert.Equal("", ctrl.GetKiStAM(pid, new DateTime(2025, 1, 1)));
            Assert.Null(ctrl.GetKISTAM_Info(pid, new DateTime(2022, 1, 1)));
        }

        // One year between two snapshots: interest and taxes of 2023 as entries, then saved.
        // Write_ME inserts the captured account as a new row, so the test's row only serves to load it.
        [Fact]
        public void KontoME_CreatesTheYearsEntriesAndSavesThem()
        {
            long kid = Konto(10000m);
            CCtrlKonto ctrl = Ctrl();
            CKonto konto = ctrl.MU_LoadKonto(kid);
            // The loaded konto keeps its data after the row has been deleted.
            TestDb.Exec("DELETE FROM T_KONTEN WHERE KONTO_ID=@p0", kid);
            // These are two snapshots a year apart: the later with 0 and the earlier with 10,000.
            List<C_METask> daten = new List<C_METask>
            {
                new C_METask(MESection.Aktion, false, true, new DateTime(2024, 1, 1), 0m, "EUR"),
                new C_METask(MESection.Aktion, false, true, new DateTime(2023, 1, 1), 10000m, "EUR"),
            };
            C_KontoME me = new C_KontoME(0, ref konto, daten);
            List<C_MENachtrag> nt = me.CreateNt();

            // The entries carry unrounded amounts, so SOLI is 1.375 rather than the 1.37 a job run
            // books.
            Assert.Equal(new[] { "X1 0", "M3 100", "24 -25", "05 -1.375" }, nt.Select(n => n.TextZ + " " + n.Betrag.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).ToArray());
            // The closing balance is rounded: 10,000 + 100 − 25 − 1.375 = 10,073.625, which
            // becomes 10,073.63.
            Assert.Equal(10073.63m, nt.Last().Kontosaldo);
            Assert.True(me.Save(CU_Savemode.UPDATE));
            // The saved postings keep −1.375. konto was passed by ref, and its Konto_ID now names
            // the newly inserted account.
            Assert.Equal(new[] { 0m, 100m, -25m, -1.375m }, TestDb.Read("SELECT NACHTRAGS_BETRAG FROM T_NACHTRAEGE WHERE KONTO_ID=" + konto.Konto_ID + " ORDER BY NACHTRAGS_ID").Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r[0])));
            Assert.Equal(10073.63m, TestDb.Saldo(konto.Konto_ID));
        }

        // GPV lookup, plausibility of a tax rate, booking texts.
        [Fact]
        public void Stammdaten_GpvTaxRateCheckAndBookingTexts()
        {
            Konto(0m, 1m, out long gpv);
            // The TechName is "GPV" plus the account number, as TestDb.Konto wrote it.
            string tech = CCtrlStD.GetGPVRow(gpv)["TechName"].ToString();
            Assert.Contains(tech, CCtrlStD.GetGPV_TechNames());
            // Substring(3) drops "GPV", leaving the number that follows "Sparbuch " in the GPV
            // name.
            Assert.Equal("Sparbuch " + tech.Substring(3), CCtrlStD.GetGPVNamefromTechName(tech));

            long agst = CCtrlStD.GetSTEUERID_by_TechName("AGST");
            decimal satz = 26.5m;
            // 26.5 against the stored 25 returns 2 and replaces satz with the difference, 1.5.
            Assert.Equal(2, CCtrlStD.CheckSteuersatz(agst, ref satz));
            Assert.Equal(1.5m, satz);
            satz = 25.5m;
            // 25.5 is 0.5 above the stored rate and passes with 0.
            Assert.Equal(0, CCtrlStD.CheckSteuersatz(agst, ref satz));

            long id = CCtrlStD.InsertNTText("Sparprämie", false);
            CCtrlStD.UpdateNTText(id, "Bonus");
            Assert.Equal("Bonus", CCtrlStD.GetNTTextByNTTEXTID(id));
            // The text added with true does not appear in GetNTTexte; the one added with false
            // does.
            long gesperrt = CCtrlStD.InsertNTText("nur Zentrale", true);
            List<long> texte = CCtrlStD.GetNTTexte().Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["NTTEXT_ID"])).ToList();
            Assert.Contains(id, texte);
            Assert.DoesNotContain(gesperrt, texte);
        }

        // Plausibility of a new rate against the first stored one.
        [Fact]
        public void CheckZinssatz_WarnsAboveTwoPercentAndOnAJumpOfOnePoint()
        {
            Konto(0m, 0.5m, out long gpv);
            decimal satz = 2.5m;
            // 2.5 is above 2 % and returns warning 1.
            Assert.Equal(1, CCtrlStD.CheckZinssatz(gpv, ref satz));
            satz = 1.75m;
            // 1.75 against the stored 0.5 returns warning 2, and satz becomes the jump of 1.25.
            Assert.Equal(2, CCtrlStD.CheckZinssatz(gpv, ref satz));
            Assert.Equal(1.25m, satz);
            satz = 1.0m;
            // 1.0 is 0.5 above and not over 2 %, so it returns 0.
            Assert.Equal(0, CCtrlStD.CheckZinssatz(gpv, ref satz));
        }

        // The denominations assigned to a state are replaced as a whole.
        [Fact]
        public void UpdateBLand2Konfession_ReplacesTheStatesDenominations()
        {
            long rk = TestDb.Exec("INSERT INTO T_KONFESSIONEN (Religion, Schluessel, KISTPflicht) VALUES ('römisch-katholisch', 'rk', 1)");
            long ev = TestDb.Exec("INSERT INTO T_KONFESSIONEN (Religion, Schluessel, KISTPflicht) VALUES ('evangelisch', 'ev', 1)");
            DataTable zuordnung = new DataTable();
            zuordnung.Columns.Add("KONFESSION_ID", typeof(long));
            zuordnung.Columns.Add("BLAND_ID", typeof(string));
            zuordnung.Rows.Add(rk, "RP");
            // The first save assigns only rk to RP.
            zuordnung.Rows.Add(ev, "");
            CCtrlStD.UpdateBLand2Konfession(zuordnung, CU_Savemode.Modify, "RP");
            zuordnung.Rows[1]["BLAND_ID"] = "RP";
            // The second save, with ev also set to RP, must leave both denominations assigned.
            CCtrlStD.UpdateBLand2Konfession(zuordnung, CU_Savemode.Modify, "RP");

            DataTable dt = CCtrlStD.GetKonfListBLandAssigned("RP");
            // OrderBy(i == rk) puts ev first, so the assertion holds whatever order the query
            // returns; only the two new ids are compared.
            Assert.Equal(new[] { ev, rk }, dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["KONFESSION_ID"])).Where(i => i == rk || i == ev).OrderBy(i => i == rk).ToArray());
            Assert.Equal(rk, CCtrlStD.KONFESSIONGetID("rk", "RP"));
        }

        // The detail SQL of a booking and the list of reversible bookings run and give the rows.
        [Fact]
        public void TransInfo_SqlShowsTheBookingAndTheReversibleOnes()
        {
            long kid = Konto(700m);
            long user = UserId();
            // The transaction, a Kaution booking of 200 and a history row with balance 500 give
            // the detail query its data.
            long tid = TestDb.Exec("INSERT INTO T_TRANS (Typ, USER_ID, KONTO_ID, Datum) VALUES ('X', @p0, @p1, NOW())", user, kid);
            TestDb.Exec("INSERT INTO T_BUCHUNGEN (TRANS_ID, Betrag, SollKonto_ID, Zweck, BuchungsTyp) VALUES (@p0, 200, @p1, 'Kaution', 2)", tid, kid);
            TestDb.Exec("INSERT INTO T_KONTENHISTORY (TRANS_ID_HISTORY, KONTO_ID, SALDO) VALUES (@p0, @p1, 500)", tid, kid);

            // SelectCommand and TransStornoInfo return SQL, which is run here through TestDb.Read.
            DataRow info = TestDb.Read(C_TransInfo.SelectCommand(tid)).Rows[0];
            Assert.Equal("Einzahlung", info["Typ"]);
            // Name is built as NAME, VORNAME of the holder TestDb.Konto wrote.
            Assert.Equal("Muster, Erika", info["Name"]);
            // Saldo_alt comes from the history row's 500.
            Assert.Equal(500m, Convert.ToDecimal(info["Saldo_alt"]));
            DataTable storno = TestDb.Read(C_TransInfo.TransStornoInfo(kid, DateTime.Today.AddDays(-7)));
            // Exactly this transaction is listed as reversible for the account since a week ago.
            Assert.Equal(tid, Convert.ToInt64(storno.Rows.Cast<DataRow>().Single()["TRANS_ID"]));
        }

        // A user is put into a group and taken out again.
        [Fact]
        public void UserAndGroup_SqlAddsListsAndRemovesTheGroup()
        {
            long user = UserId();
            // UserAndGroupUpdate returns SQL that adds the group when passed true and removes it
            // when passed false.
            TestDb.Exec(C_User.UserAndGroupUpdate(user, UserAndGroupUpdateMode.G_SK_Revision, true));
            // Single requires that the signed-in user belongs to no other group.
            Assert.Equal("SK-Revision", TestDb.Read(C_User.UserAndGroupsInfo(user)).Rows.Cast<DataRow>().Single()["Groupname"]);
            TestDb.Exec(C_User.UserAndGroupUpdate(user, UserAndGroupUpdateMode.G_SK_Revision, false));
            Assert.Empty(TestDb.Read(C_User.UserAndGroupsInfo(user)).Rows);
        }
    }
}
