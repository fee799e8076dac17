/*
 * Runs the account jobs of the controller singleton against a test database and checks what they
 * leave behind through direct SQL reads. Every test calls Ctrl(), which signs in, points both
 * report paths at one shared temp directory and records the highest T_REPORTFILES key, so Pdfs()
 * later returns only the files that test filed. Setup rows are written with TestDb.Exec, whose
 * return value the tests use as the new row's key. ZinslaufBis sets the state of the year-end
 * interest run that the closing jobs check. Most tests run one booking job, assert the balances,
 * postings, report rows and transaction types, then render the matching report and search its PDF
 * text.
 */
using System;
using System.Data;
using System.IO;
using Xunit;
using SBUL_BusinessLogic;
using ZenmeVio;

namespace TelraRa.Tests
{
    /// <summary>
    /// The account jobs of CCtrlKonto, called as the front end calls them.
    /// </summary>
    public class KontoJobTests
    {
        /// <summary>
        /// One temp directory, obtained once when the class is first used and shared by every test.
        /// Reports land here, but most tests read them back from T_REPORTFILES; only the tax
        /// certificate test opens files in it by name.
        /// </summary>
        private static readonly string Dir = TestDb.TempDir("konto-reports");
        /// <summary>
        /// Highest T_REPORTFILES key at the moment Ctrl() ran. Pdfs() and the TRANS_ID check in the
        /// deletion test only look at rows above it, so files from earlier tests are ignored. xUnit
        /// creates a new instance per test, so each test has its own value.
        /// </summary>
        private long m_RID;

        /// <summary>The controller as the front end uses it, signed in, reports into Dir.</summary>
        private CCtrlKonto Ctrl()
        {
            TestDb.SignIn();
            // Both report paths go to Dir, so closing reports and accounting reports end up in the
            // same place.
            CCtrlStatistik.getInstance.PathReportsBuchhaltung = Dir;
            CCtrlStatistik.getInstance.PathReportsAufloesung = Dir;
            // Must be read before the job under test files anything; a report filed before this
            // point would not be found by Pdfs().
            m_RID = TestDb.MaxRid();
            CCtrlKonto ctrl = CCtrlKonto.getInstance;
            // The controller is a singleton shared by all tests, so this setting stays in force
            // for later tests as well.
            ctrl.OpenPDF = false;
            return ctrl;
        }

        /// <summary>The year-end run is done up to jahr (T_REPORTS "Z" rows).</summary>
        private static void ZinslaufBis(int jahr)
        {
            // Removes the run markers for any later year, then adds one for jahr dated 31
            // December, so the newest 'Z' row is exactly jahr; markers for earlier years are left
            // alone. Example: ZinslaufBis(2025) deletes a 2026 marker and inserts one for 2025.
            TestDb.Exec("DELETE FROM T_REPORTS WHERE Typ='Z' AND Jahr>@p0", jahr);
            TestDb.Exec("INSERT INTO T_REPORTS (Typ, Jahr, Datum, Anzahl, TRANS_ID) VALUES ('Z', @p0, @p1, 0, 0)", jahr, new DateTime(jahr, 12, 31));
        }

        /// <summary>The text of the PDFs filed in T_REPORTFILES since Ctrl(), with their names.</summary>
        private string Pdfs()
        {
            // Only files with R_ID above m_RID, in filing order. Each entry is the file name, a
            // newline and the extracted text, so one string lets a test search both names and
            // contents.
            DataTable dt = TestDb.Read("SELECT Datei, Data FROM T_REPORTFILES WHERE R_ID>" + m_RID + " ORDER BY R_ID");
            string s = "";
            foreach (DataRow r in dt.Rows)
                s += r["Datei"] + "\n" + TestDb.PdfText((byte[])r["Data"]) + "\n";
            return s;
        }

        /// <summary>
        /// Reads one T_KONTEN column of an account. A deleted account gives null, which the
        /// deletion test relies on. col is pasted into the SQL, so it must be a bare column name.
        /// </summary>
        private static object Col(string col, long kid) { return TestDb.Scalar("SELECT " + col + " FROM T_KONTEN WHERE KONTO_ID=" + kid); }

        /// <summary>A new person, entered as holder col (PERSON_ID3/PERSON_ID4) of the live account kid only.</summary>
        private static long Holder(long kid, string col)
        {
            // The returned key of the insert is the new person. Holder links it to kid in column
            // col only; a test may link it to other accounts afterwards.
            long pid = TestDb.Exec("INSERT INTO T_PERSONEN (NAME, VORNAME) VALUES ('Mitinhaber', 'Max')");
            TestDb.Exec("UPDATE T_KONTEN SET " + col + "=@p0 WHERE KONTO_ID=@p1", pid, kid);
            return pid;
        }

        [Fact]
        public void EinAuszahlung_BooksDepositAndWithdrawal()
        {
            // Starts at 500. After the deposit of 200 and the withdrawal of 50 the balance is 500
            // + 200 − 50 = 650.
            long kid = TestDb.Konto(500m);
            CCtrlKonto ctrl = Ctrl();

            CKonto konto = ctrl.MU_LoadKonto(kid);
            Assert.True(ctrl.EinAuszahlung(konto, 200m, false));
            // Reloaded after the deposit, so the withdrawal starts from the account state the
            // first booking left.
            konto = ctrl.MU_LoadKonto(kid);
            // A negative amount with the flag true books the withdrawal. Its report row gets Typ
            // 'D' and Saldo_neu −50, while the deposit's row gets 'C'.
            Assert.True(ctrl.EinAuszahlung(konto, -50m, true));

            Assert.Equal(650m, TestDb.Saldo(kid));
            DataTable reports = TestDb.Read("SELECT Typ, Saldo_neu FROM T_REPORTS WHERE KONTO_ID=" + kid + " ORDER BY REPORT_ID");
            Assert.Equal(2, reports.Rows.Count);
            Assert.Equal("C", reports.Rows[0]["Typ"].ToString().Trim());
            Assert.Equal("D", reports.Rows[1]["Typ"].ToString().Trim());
            Assert.Equal(-50m, Convert.ToDecimal(reports.Rows[1]["Saldo_neu"]));
            // Postings in booking order: the first carries the 200 deposit, the second the balance
            // of 650 after the withdrawal.
            DataTable nt = TestDb.Read("SELECT NACHTRAGS_BETRAG, KontoSaldo FROM T_NACHTRAEGE WHERE KONTO_ID=" + kid + " ORDER BY NACHTRAGS_ID");
            Assert.Equal(200m, Convert.ToDecimal(nt.Rows[0]["NACHTRAGS_BETRAG"]));
            Assert.Equal(650m, Convert.ToDecimal(nt.Rows[1]["KontoSaldo"]));
        }

        [Fact]
        public void Ausbuchen_ClosesAccount_AndPrintsClosingReports()
        {
            CCtrlKonto ctrl = Ctrl();
            int jahr = CU_GV.Today.Year;
            // Last year's run marked as done, the one state in which the refusal test shows a
            // closing this year going ahead.
            ZinslaufBis(jahr - 1);
            long kid = TestDb.Konto(300m);
            CKonto konto = ctrl.MU_LoadKonto(kid);

            // Closes from 1 January of this year to today, with no deduction, in mass PDF mode.
            // The returned factors report the old 300 as Kontosaldo_neu, while the account itself
            // drops to 0 with a −300 posting.
            C_Factors f = ctrl.AusbuchenOhneZinskap(1, konto, new DateTime(jahr, 1, 1), CU_GV.Today, false, false, 0m, 0, MassA.MsA_MassPDF);

            Assert.Equal(300m, f.Kontosaldo_neu);
            Assert.True(ctrl.IsClosed(kid));
            Assert.Equal(0m, TestDb.Saldo(kid));
            Assert.Equal(-300m, Convert.ToDecimal(TestDb.Scalar("SELECT NACHTRAGS_BETRAG FROM T_NACHTRAEGE WHERE KONTO_ID=" + kid)));
            // The controller's TRANS_ID now holds the closing's transaction, typed 'A', and the
            // 'A' report row keeps the old balance of 300.
            Assert.Equal("A", TestDb.Scalar("SELECT Typ FROM T_TRANS WHERE TRANS_ID=" + ctrl.TRANS_ID));
            Assert.Equal(300m, Convert.ToDecimal(TestDb.Scalar("SELECT Saldo_alt FROM T_REPORTS WHERE Typ='A' AND TRANS_ID=" + ctrl.TRANS_ID)));
            // Rendered from the konto object loaded before the closing, together with the factors
            // the closing returned; 0 is the success result.
            Assert.Equal(0, ctrl.CreateReports(ctrl.TRANS_ID, konto, f));
            string pdf = Pdfs();
            Assert.Contains("Kunde.pdf", pdf);
            Assert.Contains("Buchung.pdf", pdf);
            Assert.Contains(konto.KontoNr, pdf);
        }

        [Fact]
        public void CreateReport_KKV_ProposesGoodwillInterestForEquityAccount()
        {
            CCtrlKonto ctrl = Ctrl();
            int jahr = CU_GV.Today.Year;
            ZinslaufBis(jahr - 1);
            // Tax rate rows are set up before the interest report runs.
            TestDb.Steuersaetze();
            long kid = TestDb.Konto(1000m);
            // Equity account with its last interest three years back, so the year before last and
            // last year are both still without interest.
            TestDb.Exec("UPDATE T_KONTEN SET Eigenkapital=1, Eigenkapital_Jahr=@p0, LetzteVerzinsung=@p0 WHERE KONTO_ID=@p1", jahr - 3, kid);
            // A 2 % rate for this account's GPV, valid over the whole test range. The second
            // account below borrows this GPV to get the same rate.
            TestDb.Exec("INSERT INTO T_GPV_ZINSSAETZE (Zinssatz, SatzNr, GPV_ID, GueltigVon, GueltigBis) SELECT 2, 1, GPV_ID, '2020-01-01', '2099-12-31' FROM T_KONTEN WHERE KONTO_ID=" + kid);
            // A 1000 posting in 2020, before the interest years, so the balance history has a
            // start.
            TestDb.Exec("INSERT INTO T_NACHTRAEGE (KONTO_ID, BUCHUNGS_TAG, NACHTRAGS_TEXTZ, NACHTRAGS_BETRAG, KontoSaldo) VALUES (@p0, '2020-01-02', '01', 1000, 1000)", kid);
            CKonto konto = ctrl.MU_LoadKonto(kid);
            // The closing gets a freshly loaded copy. konto from the line above keeps the
            // pre-closing state, and that copy is what the KKV report receives.
            ctrl.AusbuchenOhneZinskap(1, ctrl.MU_LoadKonto(kid), new DateTime(jahr, 1, 1), CU_GV.Today, false, false, 0m, 0, MassA.MsA_MassPDF);

            // The 1.020,00 base checked below is the 1000 balance plus 20, the interest of the
            // year before last at the same 2 %.
            Assert.Equal(0, ctrl.CreateReport_KKV(konto, CU_GV.Today));

            string pdf = Pdfs();
            Assert.Contains("KKV.pdf", pdf);
            Assert.Contains("20,40", pdf);  // last year: 2 % on 1.020,00
            Assert.Contains(konto.KontoNr, pdf);

            // closed in the middle of last year: last year is not a whole year before the closing
            konto = ctrl.MU_LoadKonto(TestDb.Konto(1000m));
            // Takes kid's GPV so that the rate row inserted above applies. The account is then
            // reloaded so the object carries the equity flags.
            TestDb.Exec("UPDATE T_KONTEN SET Eigenkapital=1, Eigenkapital_Jahr=@p0, LetzteVerzinsung=@p0, GPV_ID=@p1 WHERE KONTO_ID=@p2", jahr - 3, TestDb.Gpv(kid), konto.Konto_ID);
            konto = ctrl.MU_LoadKonto(konto.Konto_ID);
            // Closing on 30 June of last year leaves only the year before last as a whole year: 2
            // % of 1000 gives 20, with no interest on interest.
            Assert.Equal(20m, ctrl.KKV_VorjahreVerzinsen(new DateTime(jahr - 1, 6, 30), ref konto, out _, out _, out _, out _).Zinsaufwand);
        }

        [Fact]
        public void CreateReport_Storno_ShowsReversedClosing()
        {
            CCtrlKonto ctrl = Ctrl();
            ZinslaufBis(CU_GV.Today.Year - 1);
            long kid = TestDb.Konto(120m);
            CKonto konto = ctrl.MU_LoadKonto(kid);
            ctrl.AusbuchenOhneZinskap(1, konto, new DateTime(CU_GV.Today.Year, 1, 1), CU_GV.Today, false, false, 0m, 0, MassA.MsA_MassPDF);
            // the rows the reversal of the closing leaves: the closing row in the history, an "S" row
            TestDb.Exec("INSERT INTO T_REPORTSHISTORY (REPORT_ID, Typ, KONTO_ID, KONTONR, GPV_ID, Datum, Jahr, Saldo_alt, Saldo_neu, ValidSince, ChangedBy, DATUM_HISTORY) SELECT REPORT_ID, Typ, KONTO_ID, KONTONR, GPV_ID, Datum, Jahr, Saldo_alt, Saldo_neu, ValidSince, ChangedBy, NOW() FROM T_REPORTS WHERE Typ='A' AND KONTO_ID=" + kid);
            // With the history copy and the 'S' row in place, the report job finds a reversed
            // closing. Old and new balance are both the 120 of the closed account.
            TestDb.Exec("INSERT INTO T_REPORTS (Typ, KONTO_ID, KONTONR, GPV_ID, Datum, Jahr, Saldo_alt, Saldo_neu, Anzahl, ValidSince, ChangedBy) SELECT 'S', KONTO_ID, KONTONR, GPV_ID, NOW(), Jahr, 120, 120, 1, NOW(), 'Tester' FROM T_REPORTS WHERE Typ='A' AND KONTO_ID=" + kid);

            // Uses the closing's transaction id that is still on the controller.
            Assert.Equal(0, ctrl.CreateReport_Storno(ctrl.TRANS_ID, konto));

            string pdf = Pdfs();
            Assert.Contains("Storno.pdf", pdf);
            Assert.Contains("Storniert durch", pdf);
            Assert.Contains(konto.KontoNr, pdf);
        }

        [Fact]
        public void Ausbuchen_RefusesClosedAccount_Rights_AndYearEndState()
        {
            CCtrlKonto ctrl = Ctrl();
            int jahr = CU_GV.Today.Year;
            long kid = TestDb.Konto(100m);
            CKonto konto = ctrl.MU_LoadKonto(kid);
            // Each call repeats the same closing with the konto variable the lambda captures; when
            // konto is reassigned below, later calls pass the new object. Only the exception
            // message is returned.
            Func<string> aufl = () => Assert.ThrowsAny<Exception>(() => ctrl.AusbuchenOhneZinskap(1, konto, new DateTime(jahr, 1, 1), CU_GV.Today, false, false, 0m, 0, MassA.MsA_MassPDF)).Message;

            // A marker for the current year means this year's run is already done, so a closing
            // dated this year is refused.
            ZinslaufBis(jahr);
            Assert.Contains("bereits der Jahreszinslauf", aufl());
            // All markers are cleared, so the one written next is the newest.
            TestDb.Exec("DELETE FROM T_REPORTS WHERE Typ='Z'");
            // Newest marker two years back means last year's run is missing, which is refused too.
            ZinslaufBis(jahr - 2);
            Assert.Contains("noch nicht ausgeführt", aufl());
            ZinslaufBis(jahr - 1);
            // The database now says closed, while konto is still the open copy loaded earlier, so
            // the job reports a closing made in the meantime.
            TestDb.Exec("UPDATE T_KONTEN SET StatusClosed=1 WHERE KONTO_ID=" + kid);
            Assert.Contains("zwischenzeitlich aufgelöst", aufl());
            // After reloading, the object itself is closed, which gives the already-closed message
            // instead.
            konto = ctrl.MU_LoadKonto(kid);
            Assert.Contains("bereits aufgelöst", aufl());
            // Without a session the rights check fails. The test signs in again afterwards, and
            // Ctrl() signs in for every test anyway.
            TestDb.SignOut();
            Assert.Contains("keine Berechtigung", aufl());
            TestDb.SignIn();
        }

        [Fact]
        public void MassenAufloesung_ClosesListedAccounts_AndPrintsTotals()
        {
            CCtrlKonto ctrl = Ctrl();
            ZinslaufBis(CU_GV.Today.Year - 1);
            // Two open accounts, one closed account and a number that matches no account.
            long k1 = TestDb.Konto(100m), k2 = TestDb.Konto(250m), zu = TestDb.Konto(5m);
            TestDb.Exec("UPDATE T_KONTEN SET StatusClosed=1 WHERE KONTO_ID=" + zu);
            DataTable dt = new DataTable();
            dt.Columns.Add("KONTONR");
            foreach (string nr in new[] { TestDb.Nr(k1), TestDb.Nr(k2), TestDb.Nr(zu), "gibtsnicht" })
                dt.Rows.Add(nr);
            // The totals before the run count every known account, closed or not: 100 + 250 + 5 =
            // 355. The unknown number adds nothing.
            Assert.Equal(355m, ctrl.MassenAuflsg_getGesamt(dt).Saldo);

            // Each row is either closed or reported in fehler, in list order: first the already
            // closed account, then the unknown number.
            ctrl.MassenAufloesung(1, dt, out var vz, out var ek, out var aufgeloest, out var fehler, out long transID);

            Assert.Equal(2, aufgeloest.Count);
            Assert.Equal(2, fehler.Count);
            Assert.Contains("aufgelöst", fehler[0]);
            Assert.Contains("nicht im Bestand", fehler[1]);
            long gpv = TestDb.Gpv(k2);
            // vz is keyed by GPV. The group of k2's GPV totals 250, which is k2's balance alone.
            Assert.Equal(250m, vz[gpv].Saldo);
            // After the run all three real accounts are closed, so the closed count is 3; the
            // unknown number is not counted.
            Assert.Equal(3, ctrl.MassenAuflsg_getAufgeloest(dt).Anzahl);
            Assert.Equal("A", TestDb.Scalar("SELECT Typ FROM T_TRANS WHERE TRANS_ID=" + transID));
            Assert.Equal(0, ctrl.CreateReport_MassA(CU_GV.Today, vz, ek, aufgeloest, fehler, true));
            string pdf = Pdfs();
            Assert.Contains("MKK", pdf);
            Assert.Contains(TestDb.Nr(k2), pdf);
        }

        [Fact]
        public void MassenAufloesung2_ClosesAccountsById()
        {
            CCtrlKonto ctrl = Ctrl();
            ZinslaufBis(CU_GV.Today.Year - 1);
            long kid = TestDb.Konto(80m);
            DataTable dt = new DataTable();
            // This variant takes account keys in a typed KONTO_ID column instead of account
            // numbers.
            dt.Columns.Add("KONTO_ID", typeof(long));
            dt.Rows.Add(kid);

            ctrl.MassenAufloesung2(1, dt, out var vz, out var ek, out var aufgeloest, out var fehler, out long transID);

            Assert.Single(aufgeloest);
            Assert.Empty(fehler);
            Assert.True(ctrl.IsClosed(kid));
            // the closing is marked with the run's transaction, which the report takes
            Assert.Equal(transID, Convert.ToInt64(TestDb.Scalar("SELECT TRANS_ID FROM T_REPORTS WHERE Typ='A' AND KONTO_ID=" + kid)));
            // The controller's TRANS_ID is left at the run's transaction.
            Assert.Equal(transID, ctrl.TRANS_ID);
        }

        [Fact]
        public void Erfassung_WritesPersonAndAccount_AndReport()
        {
            CCtrlKonto ctrl = Ctrl();
            // A unique string serves as account number and, prefixed with 'E', as technical name
            // of a fresh GPV, so repeated runs do not collide.
            string nr = TestDb.Unique("");
            long gpv = TestDb.Exec("INSERT INTO T_GPV_STD (TechName, Name) VALUES (@p0, 'Erfassung')", "E" + nr);
            // Empty account and person objects. The few fields set below are all the insert is
            // given.
            CKonto konto = ctrl.MU_InitKonto(0, 0, 0);
            konto.Person["NAME"] = "Neumann";
            konto.Person["VORNAME"] = "Nora";
            konto.Konto["KONTONR"] = nr;
            konto.Konto["GPV_ID"] = gpv;
            konto.Konto["SALDO"] = 0m;

            // INSERT writes the person and the account, linked through PERSON_ID, as the join
            // below checks.
            Assert.True(ctrl.Write_PersonAndKonto(konto, CU_Savemode.INSERT));

            long kid = Convert.ToInt64(TestDb.Scalar("SELECT KONTO_ID FROM T_KONTEN WHERE KONTONR='" + nr + "'"));
            Assert.Equal("Neumann", TestDb.Scalar("SELECT P.NAME FROM T_PERSONEN P JOIN T_KONTEN K ON K.PERSON_ID=P.PERSON_ID WHERE K.KONTO_ID=" + kid));
            konto = ctrl.MU_LoadKonto(kid);
            Assert.Equal("Neumann", konto.Name);
            Assert.False(ctrl.IsClosed(kid));
            Assert.False(ctrl.IsAuffangKonto(kid));
            // The catch-all flag is read from the database on each call; setting the column
            // directly changes the next answer.
            TestDb.Exec("UPDATE T_KONTEN SET IsAuffang=1 WHERE KONTO_ID=" + kid);
            Assert.True(ctrl.IsAuffangKonto(kid));
            // No account has key −1, so loading it throws.
            Assert.Contains("Kontodaten nicht gefunden", Assert.ThrowsAny<Exception>(() => ctrl.MU_LoadKonto(-1)).Message);
            Assert.Equal("Nora", ctrl.GetListeKontoinhaber(kid).Rows[0]["VORNAME"]);
            konto.Person["ORT"] = "Worms";
            // The update path writes the changed person field back to the row given by
            // konto.Person_ID.
            Assert.True(ctrl.Write_PersonAndKonto(konto, CU_Savemode.UPDATE));
            Assert.Equal("Worms", TestDb.Scalar("SELECT ORT FROM T_PERSONEN WHERE PERSON_ID=" + konto.Person_ID));
            // Rendered from a fresh load of the account; 0 is the success result of every
            // CreateReport call in these tests.
            Assert.Equal(0, ctrl.CreateReport_Erfassung(0, ctrl.MU_LoadKonto(kid), false));
            string pdf = Pdfs();
            Assert.Contains(nr, pdf);
        }

        [Fact]
        public void StornoEinAuszahlung_StaysRefusedWithoutLicence()
        {
            CCtrlKonto ctrl = Ctrl();
            long kid = TestDb.Konto(500m);
            CKonto konto = ctrl.MU_LoadKonto(kid);
            // A 100 deposit on 500 leaves 600. Its transaction id is kept for the reversal
            // attempt.
            ctrl.EinAuszahlung(konto, 100m, false);
            long trans = ctrl.TRANS_ID;

            // Without the licence the reversal returns false and leaves everything the test checks
            // unchanged: no info row, no new transaction, the same TRANS_ID, balance 600, and a
            // report row still typed 'C'.
            Assert.False(ctrl.StornoEinAuszahlung(1, trans, BuchungTyp.B_2_EINZAHLUNG, ctrl.MU_LoadKonto(kid), out DataRow info, out long neu));

            Assert.Null(info);
            Assert.Equal(0, neu);
            Assert.Equal(trans, ctrl.TRANS_ID);
            Assert.Equal(600m, TestDb.Saldo(kid));
            Assert.Equal("C", TestDb.Scalar("SELECT Typ FROM T_REPORTS WHERE TRANS_ID=" + trans));
        }

        [Fact]
        public void GPVUebertragen_MovesAccounts_AndPrintsReport()
        {
            CCtrlKonto ctrl = Ctrl();
            long k1 = TestDb.Konto(100m), k2 = TestDb.Konto(40m);
            long von = TestDb.Gpv(k1), nach = TestDb.Gpv(k2);

            // Moves k1 alone (count 1, balance 100) from its GPV to k2's. The transaction gets two
            // report rows.
            Assert.True(ctrl.GPVUebertragen_One(k1, TestDb.Nr(k1), von, nach, false, 1, 100m));
            Assert.Equal(nach, TestDb.Gpv(k1));
            Assert.Equal(2L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM T_REPORTS WHERE TRANS_ID=" + ctrl.TRANS_ID)));
            Assert.Equal(0, ctrl.CreateReport_MoveGPV(1, 100m, 0, 0m, TestDb.Nr(k1), "von", "nach"));
            Assert.Contains(TestDb.Nr(k1), Pdfs());

            // Both accounts now sit in nach, so moving all of it back passes count 2 and 100 + 40
            // = 140. The newest report row of that transaction is typed '9'.
            Assert.True(ctrl.GPVUebertragen_All(nach, von, 2, 140m, 0, 0m));
            Assert.Equal(von, TestDb.Gpv(k2));
            Assert.Equal("9", TestDb.Scalar("SELECT Typ FROM T_REPORTS WHERE TRANS_ID=" + ctrl.TRANS_ID + " ORDER BY REPORT_ID DESC LIMIT 1"));
        }

        [Fact]
        public void UEKWandlung_ConvertsInactiveAccounts_AndPrintsReport()
        {
            CCtrlKonto ctrl = Ctrl();
            // Every existing account is flagged first, so the run's count of 1 and its sum of 70
            // come from the account created next.
            TestDb.Exec("UPDATE T_KONTEN SET Eigenkapital=1");
            long kid = TestDb.Konto(70m);
            // Last booking in 2001, before the 2005 cut-off passed to the run.
            TestDb.Exec("UPDATE T_KONTEN SET LETZTE_BUCH_VORL='2001-01-01' WHERE KONTO_ID=" + kid);
            decimal salden = 0m;
            long trans = 0;

            // salden and trans are passed by ref: the run adds the converted balance to salden and
            // hands back its transaction in trans.
            Assert.Equal(1, ctrl.UEKWandlung(2025, new DateTime(2005, 1, 1), 1, ref salden, ref trans));

            Assert.Equal(70m, salden);
            Assert.True(Convert.ToBoolean(Col("Eigenkapital", kid)));
            Assert.Equal("V", TestDb.Scalar("SELECT Typ FROM T_REPORTS WHERE TRANS_ID=" + trans));
            Assert.Equal(0, ctrl.CreateReport_UEKWandlung(trans, new DateTime(2005, 1, 1), 20, 1, 0));
            string pdf = Pdfs();
            // The report file name starts with UEKW_ followed by the cut-off year and month.
            Assert.Contains("UEKW_2005_01_", pdf);
            Assert.Contains("Vereinnahmung", pdf);

            long k2 = TestDb.Konto(30m);
            DataTable dt = new DataTable();
            dt.Columns.Add("KONTO_ID", typeof(long));
            dt.Rows.Add(k2);
            salden = 0m;
            // The list variant converts the keys listed in dt. salden was reset, so it shows only
            // this run's 30.
            Assert.Equal(1, ctrl.UEKWandlung2(2025, dt, k2.ToString(), ref salden, ref trans));
            Assert.Equal(30m, salden);
            Assert.True(Convert.ToBoolean(Col("Eigenkapital", k2)));
        }

        [Fact]
        public void KontoLoeschen_DeletesAccountPostingsAndHolder()
        {
            CCtrlKonto ctrl = Ctrl();
            long kid = TestDb.Konto(0m);
            // The account's main holder, which is deleted along with it.
            long pid = Convert.ToInt64(Col("PERSON_ID", kid));
            TestDb.Exec("INSERT INTO T_NACHTRAEGE (KONTO_ID, BUCHUNGS_TAG, NACHTRAGS_TEXTZ, NACHTRAGS_BETRAG, KontoSaldo) VALUES (@p0, '2020-01-02', '01', 0, 0)", kid);
            // holder4 is the fourth holder of another account and is also set as PERSON_ID2 of
            // kid. Because it is shared, it must survive.
            long holder4 = Holder(TestDb.Konto(0m), "PERSON_ID4");
            TestDb.Exec("UPDATE T_KONTEN SET PERSON_ID2=@p0 WHERE KONTO_ID=@p1", holder4, kid);
            // own3 belongs to kid alone and is deleted with it.
            long own3 = Holder(kid, "PERSON_ID3");
            int kts = 0, nts = 0, pers = 0;

            Assert.True(ctrl.KontoLoeschen(kid, ref kts, ref nts, ref pers));

            // Counts: one account, one posting and two persons, the main holder and own3.
            Assert.Equal(new[] { 1, 1, 2 }, new[] { kts, nts, pers });
            Assert.Null(TestDb.Scalar("SELECT NAME FROM T_PERSONEN WHERE PERSON_ID=" + own3));
            Assert.Null(Col("KONTONR", kid));
            Assert.Null(TestDb.Scalar("SELECT NAME FROM T_PERSONEN WHERE PERSON_ID=" + pid));
            Assert.NotNull(TestDb.Scalar("SELECT NAME FROM T_PERSONEN WHERE PERSON_ID=" + holder4));
            // The deletion runs under an 'L' transaction, which is also stored in the history row
            // of the deleted account.
            Assert.Equal("L", TestDb.Scalar("SELECT Typ FROM T_TRANS WHERE TRANS_ID=" + ctrl.TRANS_ID));
            Assert.Equal(ctrl.TRANS_ID, Convert.ToInt64(TestDb.Scalar("SELECT TRANS_ID_HISTORY FROM T_KONTENHISTORY WHERE KONTO_ID=" + kid)));
            // A second deletion finds no account and throws.
            Assert.Contains("nicht gefunden", Assert.ThrowsAny<Exception>(() => ctrl.KontoLoeschen(kid, ref kts, ref nts, ref pers)).Message);
        }

        [Fact]
        public void TransID_KontenLoeschen_DeletesImportedAccounts_AndPrintsReport()
        {
            CCtrlKonto ctrl = Ctrl();
            long tid = TestDb.Exec("INSERT INTO T_TRANS (Typ, Datum) VALUES ('I', NOW())");
            long k1 = TestDb.Konto(0m), k2 = TestDb.Konto(0m);
            TestDb.Exec("UPDATE T_KONTEN SET TRANS_ID_Import=@p0 WHERE KONTO_ID IN (@p1, @p2)", tid, k1, k2);
            // The account rows are read before the deletion because the report needs them
            // afterwards.
            DataTable konten = TestDb.Read("SELECT * FROM T_KONTEN WHERE TRANS_ID_Import=" + tid);
            // holder3 is linked to an account outside the import and stays.
            long holder3 = Holder(TestDb.Konto(0m), "PERSON_ID3");
            int kts = 0, nts = 0, pers = 0, ohne = 0;

            // The keys are passed as a comma-separated list together with the import transaction.
            Assert.True(ctrl.TransID_KontenLoeschen(k1 + "," + k2, ref kts, ref nts, ref pers, ref ohne, tid));

            Assert.Equal(2, kts);
            Assert.NotNull(TestDb.Scalar("SELECT NAME FROM T_PERSONEN WHERE PERSON_ID=" + holder3));
            Assert.Equal(0L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM T_KONTEN WHERE TRANS_ID_Import=" + tid)));
            Assert.Equal(0, ctrl.CreateReport_Loeschen(konten, tid, 0m, kts, nts, pers, ohne));
            // The report file is filed under the import transaction.
            Assert.Equal(tid, Convert.ToInt64(TestDb.Scalar("SELECT TRANS_ID FROM T_REPORTFILES WHERE R_ID>" + m_RID)));
            string pdf = Pdfs();
            Assert.Contains(konten.Rows[1]["KONTONR"].ToString(), pdf);
        }

        [Fact]
        public void Steuerbescheinigung_OriginalThenReprint()
        {
            CCtrlKonto ctrl = Ctrl();
            long kid = TestDb.Konto(1000m);
            long stb = TestDb.Exec("INSERT INTO T_STEUERBESCH (KONTO_ID, Datum, Zeitraum_von, Zeitraum_bis, Zinsaufwand, AGST, SOLI) VALUES (@p0, '2025-12-31', '2025-01-01', '2025-12-31', 20, 5, 0.27)", kid);
            CKonto konto = ctrl.MU_LoadKonto(kid);
            Assert.Equal(2025, Convert.ToInt32(ctrl.GetSTBsZuKonto(kid).Rows[0]["Jahr"]));

            // STBErstellen opens the file with Process.Start: where no PDF viewer is, that step fails
            // after the file is written.
            Record.Exception(() => ctrl.STBErstellen(konto, stb));
            // The file name is the account number, _STB, the certificate key and the year. The
            // second run below adds E for the replacement.
            string datei = Path.Combine(Dir, konto.KontoNr + "_STB" + stb + "_2025.pdf");
            Assert.Contains(konto.KontoNr, TestDb.PdfText(File.ReadAllBytes(datei)));
            // The second run finds the original and writes the replacement. This flags the account
            // and the certificate row and keeps the original document in Original_Doc.
            Record.Exception(() => ctrl.STBErstellen(konto, stb));
            string ersatz = TestDb.PdfText(File.ReadAllBytes(Path.Combine(Dir, konto.KontoNr + "_STB" + stb + "_2025E.pdf")));
            Assert.Contains("Ersatzbescheinigung", ersatz);
            Assert.True(Convert.ToBoolean(Col("IndivSteuerBesch", kid)));
            Assert.True(Convert.ToBoolean(TestDb.Scalar("SELECT Ersatz FROM T_STEUERBESCH WHERE STEUERBESCH_ID=" + stb)));
            byte[] original = (byte[])TestDb.Scalar("SELECT Original_Doc FROM T_STEUERBESCH WHERE STEUERBESCH_ID=" + stb);
            Assert.Contains("Kalenderjahr 2025", TestDb.PdfText(original));

            Assert.Equal(0, ctrl.CreateReport_Steuerbesch(stb));
            Assert.True(ctrl.CALNORA_AddReports_Steuerbesch(stb));
            // After Original_Len is cleared, the call with an open connection stores the document
            // again, as the length check shows.
            TestDb.Exec("UPDATE T_STEUERBESCH SET Original_Len=0 WHERE STEUERBESCH_ID=" + stb);
            Assert.True(ctrl.CALNORA_AddReports_Steuerbesch(stb, CU_DBAccess.getInstance.DBOpen(), null));
            Assert.True(Convert.ToInt32(TestDb.Scalar("SELECT Original_Len FROM T_STEUERBESCH WHERE STEUERBESCH_ID=" + stb)) > 1000);
            Assert.Equal(0, ctrl.CALNORA_CreateReport_Steuerbesch(stb));
            Assert.Contains(konto.KontoNr, Pdfs());
        }

        [Fact]
        public void CreateIBANs_GivesGermanIbanWithCheckDigits()
        {
            CCtrlKonto ctrl = Ctrl();
            // Bank code property used by the IBAN job; REPLACE keeps a single row for the name.
            TestDb.Exec("REPLACE INTO T_PROPERTY (PROP_NAME, PROP_STRING) VALUES ('KundenBLZ', '37040044')");
            // Every account without an IBAN gets a placeholder, so the job's count of 1 refers to
            // the account created next.
            TestDb.Exec("UPDATE T_KONTEN SET IBAN='DE00' WHERE IFNULL(IBAN,'')=''");
            long kid = TestDb.Konto(10m);
            TestDb.Exec("UPDATE T_KONTEN SET KONTONR='0532013000', IBAN=NULL WHERE KONTO_ID=" + kid);

            Assert.Equal(1, ctrl.CreateIBANs(1, true));

            // Country DE, two check digits, the bank code from the property, then the ten-digit
            // account number.
            Assert.Equal("DE89370400440532013000", Col("IBAN", kid));
            // With the database block on, the job refuses. finally clears the block even if the
            // assertion fails, so later tests are not blocked.
            CU_DBBlock.SetBlock(true);
            try { Assert.Contains("gesperrt", Assert.ThrowsAny<Exception>(() => ctrl.CreateIBANs(1, true)).Message); }
            finally { CU_DBBlock.SetBlock(false); }
            // Signed out, the rights check refuses the job.
            TestDb.SignOut();
            Assert.Contains("keine Berechtigung", Assert.ThrowsAny<Exception>(() => ctrl.CreateIBANs(1, true)).Message);
            TestDb.SignIn();
        }
    }
}
