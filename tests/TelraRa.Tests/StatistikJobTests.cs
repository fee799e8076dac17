/*
 * Runs CCtrlStatistik's report jobs against the test database and checks the PDFs they store. Each
 * test builds accounts with TestDb.Konto and Konto2 and seeds T_REPORTS rows through Rep. It then
 * notes TestDb.MaxRid(), calls one CreateReport_ method on the controller from Ctrl(), and reads
 * the new report back with Report. Report asserts there is exactly one new T_REPORTFILES row and
 * that its bytes match the file in m_Dir. It then flattens the PDF text into a bar-separated
 * string that the assertions search. The controller is a shared singleton, so tests that change
 * its settings or flags set them back, often in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SBUL_BusinessLogic;
using Xunit;

namespace TelraRa.Tests
{
    /// <summary>
    /// The statistics and list reports of CCtrlStatistik (and CCtrlReport's own jobs), called as the front end
    /// calls them, on accounts and T_REPORTS rows of a fresh product variant (GPV) per test.
    /// </summary>
    public class StatistikJobTests
    {
        /// <summary>
        /// One folder serves as both report paths in Ctrl, so Report can find every written PDF by
        /// file name under m_Dir.
        /// </summary>
        private static readonly string m_Dir = TestDb.TempDir("StatistikJobTests");
        /// <summary>
        /// Closure date used by Aufloesung. The monthly booking for March 2025 and the 2025 closure
        /// lists pick up closures only because of this date.
        /// </summary>
        private static readonly DateTime Maerz = new DateTime(2025, 3, 10);

        private static CCtrlStatistik Ctrl()
        {
            // Sign in first: without a session the jobs throw "keine Berechtigung", as the last
            // test shows.
            TestDb.SignIn();
            // getInstance returns the shared controller, so earlier tests' settings may still be
            // set. The next lines reapply what every report test needs.
            CCtrlStatistik c = CCtrlStatistik.getInstance;
            // Keeps the job from opening a viewer on the generated PDF.
            c.OpenPDF = false;
            c.PathReportsBuchhaltung = m_Dir;
            c.PathReportsAufloesung = m_Dir;
            return c;
        }

        /// <summary>
        /// The one report stored since vorher: checks the PDF file in the report folder and returns the
        /// stored PDF's text as "|line|line|…|" without empty lines.
        /// </summary>
        private static string Report(long vorher, string prefix, out long r_id)
        {
            // R_ID > vorher selects only rows written after the snapshot the test took just before
            // the job.
            DataTable dt = TestDb.Read("SELECT R_ID, Datei, Data FROM T_REPORTFILES WHERE R_ID>" + vorher);
            // Exactly one row: a job that stores nothing or stores twice fails here.
            Assert.Equal(1, dt.Rows.Count);
            string datei = dt.Rows[0]["Datei"].ToString();
            // The file name prefix shows which report type and GPV the job wrote.
            Assert.StartsWith(prefix, datei);
            byte[] pdf = (byte[])dt.Rows[0]["Data"];
            // The archived bytes in the database must equal the file written to the report folder.
            Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(m_Dir, datei)));
            r_id = Convert.ToInt64(dt.Rows[0]["R_ID"]);
            return "|" + string.Join("|", TestDb.PdfText(pdf).Replace('\u0080', '€').Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)) + "|";
        }

        /// <summary>
        /// Overload for tests that do not need the stored report's id.
        /// </summary>
        private static string Report(long vorher, string prefix)
        {
            return Report(vorher, prefix, out long r_id);
        }

        /// <summary>A second account of the GPV of kid.</summary>
        private static long Konto2(long kid, decimal saldo)
        {
            // TestDb.Konto creates the account with "Zweit" as the holder's name, which later
            // shows up in place of "Muster" in list rows.
            long k2 = TestDb.Konto(saldo, "Zweit");
            // Moves the new account into kid's variant, so the GPV-scoped reports see both
            // accounts together.
            TestDb.Exec("UPDATE T_KONTEN SET GPV_ID=@p0 WHERE KONTO_ID=@p1", TestDb.Gpv(kid), k2);
            return k2;
        }

        /// <summary>
        /// Seeds one movement row of type typ for account kid. The optional amounts default to
        /// zero, and storniert marks the row cancelled.
        /// </summary>
        private static void Rep(string typ, long kid, DateTime datum, decimal alt, decimal neu, decimal zins = 0, decimal agst = 0, decimal soli = 0, bool storniert = false)
        {
            // INSERT … SELECT copies GPV_ID, KONTO_ID and KONTONR from T_KONTEN, so nothing is
            // inserted for an unknown kid. Jahr is taken from datum. ValidSince reuses @p1, so it
            // equals Datum.
            TestDb.Exec("INSERT INTO T_REPORTS (Typ, GPV_ID, KONTO_ID, KONTONR, Datum, Jahr, Anzahl, Saldo_alt, Saldo_neu, Zinsaufwand, AGST, SOLI, Eigenkapital, Storniert, ChangedBy, ValidSince) " +
                "SELECT @p0, GPV_ID, KONTO_ID, KONTONR, @p1, @p2, 1, @p3, @p4, @p5, @p6, @p7, 0, @p8, 'tester', @p1 FROM T_KONTEN WHERE KONTO_ID=@p9",
                typ, datum, datum.Year, alt, neu, zins, agst, soli, storniert, kid);
        }

        /// <summary>The closure of kid in March 2025: 1000 plus 12.50 interest less 3.10 AGST and 0.17 SOLI.</summary>
        private static void Aufloesung(long kid)
        {
            // 1000 + 12.50 − 3.10 − 0.17 = 1009.23, the new balance paid out.
            Rep("A", kid, Maerz, 1000m, 1009.23m, 12.5m, 3.1m, 0.17m);
            // Closes the account with balance 0, so open-account lists leave it out, and records
            // 1009.23 as the payout the closure lists sum up.
            TestDb.Exec("UPDATE T_KONTEN SET StatusClosed=1, SALDO=0, Auszahlung=1009.23, Aufloesungsdatum=@p0 WHERE KONTO_ID=@p1", Maerz, kid);
        }

        private static string RheinlandPfalz(long kid)
        {
            // The holder, not the account, carries the federal state, so the state split lines of
            // the booking reports are driven from here.
            TestDb.Exec("UPDATE T_PERSONEN SET BLAND_ID='RP' WHERE PERSON_ID=(SELECT PERSON_ID FROM T_KONTEN WHERE KONTO_ID=@p0)", kid);
            // Returns the state's display name, which is the text the reports print.
            return CBuLoStD.BLANDGetName("RP");
        }

        [Fact]
        public void Settings_are_saved_and_loaded_again()
        {
            CCtrlStatistik c = Ctrl();
            // Snapshot of the stored settings so the end of the test can put them back for the
            // other tests.
            int jahr = c.LetztesZinsKapJahr, monat = c.LetzteMonatsBuchung;
            string staffel = c.StaffelSaldo;
            // A fresh, not yet created subfolder, so the path check below starts out false.
            c.PathReportsAufloesung = Path.Combine(m_Dir, Guid.NewGuid().ToString("N"));
            string auf = c.PathReportsAufloesung;
            c.LetztesZinsKapJahr = 2024;
            c.LetzteMonatsBuchung = 202411;
            c.StaffelSaldo = "0,100,1000";
            // Bit value 5: the assertions below show that 1 turns on Mit_U_Erstellt and 4 turns on
            // Mit_U_Gebucht, with Mit_U_Geprueft left off.
            c.Unterschrift = 1 + 4;
            // Both settings groups are stored separately, so both saves must succeed.
            Assert.True(c.SaveStatSettings() && c.SaveSettings());

            // Spoils the values in memory, so the loads below prove they come back from storage.
            c.PathReportsAufloesung = "";
            c.LetzteMonatsBuchung = 1;
            c.StaffelSaldo = "";
            c.Unterschrift = 7;
            c.LetztesZinsKapJahr = 1999;
            Assert.Equal(2024, c.LetztesZinsKapJahr);   // the getter re-reads the stored year
            Assert.True(c.LoadStatSettings() && c.LoadSettings());
            Assert.Equal(auf, c.PathReportsAufloesung);
            Assert.Equal(202411, c.LetzteMonatsBuchung);
            Assert.Equal("0,100,1000", c.StaffelSaldo);
            Assert.True(c.Mit_U_Erstellt && !c.Mit_U_Geprueft && c.Mit_U_Gebucht);
            // The folder does not exist yet; creating it turns the check true.
            Assert.False(c.Check_PathReportsAufloesungen());
            Directory.CreateDirectory(c.PathReportsAufloesung);
            Assert.True(c.Check_PathReportsAufloesungen());

            // the other tests' settings back
            c.Unterschrift = 7;
            // Restores the controller state the other tests rely on after the save below.
            c.OpenPDF = false;
            c.LetztesZinsKapJahr = jahr;
            c.LetzteMonatsBuchung = monat;
            c.StaffelSaldo = staffel;
            Assert.True(c.SaveSettings() && c.SaveStatSettings());
        }

        [Fact]
        public void Archived_report_is_found_and_written_back_to_a_file()
        {
            long kid = TestDb.Konto(1000m);
            CCtrlStatistik c = Ctrl();
            long vorher = TestDb.MaxRid();
            // Any report job returns 0 on success. The rate list is used here only to get some
            // archived report.
            Assert.Equal(0, c.CreateReport_Zinssatz(TestDb.Gpv(kid)));
            Report(vorher, "ZSList_", out long r_id);
            string datei = TestDb.Scalar("SELECT Datei FROM T_REPORTFILES WHERE R_ID=" + r_id).ToString();
            byte[] data = (byte[])TestDb.Scalar("SELECT Data FROM T_REPORTFILES WHERE R_ID=" + r_id);

            // The lookup still finds the report under a different folder, so only the file name is
            // matched.
            Assert.True(c.ReportFileExists(Path.Combine("anderer", "Ordner", datei)));
            Assert.False(c.ReportFileExists("gibt_es_nicht.pdf"));
            string ziel = Path.Combine(m_Dir, "archiv.pdf");
            // Writes the archived bytes of r_id to ziel.
            Assert.Equal(0, c.DBReadReportFile(r_id, ziel, "T_REPORTFILES", false));
            Assert.Equal(data, File.ReadAllBytes(ziel));
            // The two-argument overload returns the archived bytes instead of writing a file.
            Assert.Equal(data, c.DBReadReportFile(r_id, "T_REPORTFILES"));

            // a copy from the history table gets the HIST_ prefix
            long hist_id = r_id + 1000000;
            // The id is shifted far past the stored report so it cannot clash with existing
            // history rows.
            TestDb.Exec("INSERT INTO T_REPORTFILESHISTORY (R_ID, Datei, Data, ReportTyp) VALUES (@p0, @p1, @p2, 11)", hist_id, datei, data);
            Assert.Equal(0, c.DBReadReportFile(hist_id, ziel, "T_REPORTFILESHISTORY", false));
            // A history copy lands beside ziel under the same name with "HIST_" in front.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(m_Dir, "HIST_archiv.pdf")));
        }

        [Fact]
        public void AktuellesInventar_takes_the_movements_from_january_up_to_the_day()
        {
            // Movements are seeded so each report line is explained by exactly one row.
            long k1 = TestDb.Konto(1000m);
            long k2 = Konto2(k1, 500m);
            Rep("Z", k1, new DateTime(2024, 12, 31), 990m, 1000m, 10m);
            Rep("I", k2, new DateTime(2025, 2, 1), 500m, 500m);
            Aufloesung(k1);
            // A cancelled closure of k2 in April must not be counted.
            Rep("A", k2, new DateTime(2025, 4, 1), 500m, 500m, storniert: true);   // cancelled
            Rep("A", k2, new DateTime(2025, 7, 1), 500m, 501m, 1m);                // after the day
            long vorher = TestDb.MaxRid();

            // Reporting day 30.06.2025: January up to that day counts, so the July row is left out
            // as well.
            Assert.Equal(0, Ctrl().CreateReport_AktuellesInventar(1, new DateTime(2025, 6, 30), TestDb.Gpv(k1)));

            // The file name carries the GPV number and the reporting day as yyyyMMdd.
            string t = Report(vorher, "GPV" + TestDb.Nr(k1) + "_20250630");
            // Start inventory is k1's 1000 from the 2024 year-end row.
            Assert.Contains("|1|1.000,00|€|(Inventar per 31.12.2024)|", t);
            Assert.Contains("|Zugang durch Import gesamt|1|500,00|", t);
            Assert.Contains("|Sparbuchauflösungen|1|1.000,00|", t);
            Assert.Contains("|Zinsaufwand|1|12,50|", t);
            // 3.10 AGST + 0.17 SOLI from the March closure.
            Assert.Contains("|Gesetzliche Abzüge aus Zinskap.|1|3,27|", t);
            // Only k2 with 500 remains open on the reporting day.
            Assert.Contains("|Inventar|1|500,00|", t);
        }

        [Fact]
        public void JahresInventar_adds_closures_and_year_end_run()
        {
            long k1 = TestDb.Konto(1000m);
            // k2's balance is set to 505.5, the value it has after its 2025 year-end run below.
            long k2 = Konto2(k1, 505.5m);
            Rep("Z", k1, new DateTime(2024, 12, 31), 990m, 1000m, 10m);
            Rep("I", k2, new DateTime(2025, 2, 1), 500m, 500m);
            Aufloesung(k1);
            Rep("Z", k2, new DateTime(2025, 12, 31), 500m, 505.5m, 7.5m, 1.88m, 0.12m);
            long vorher = TestDb.MaxRid();

            // Year 2025: the closure and the year-end run both fall in it, while the 2024 row only
            // provides the start inventory.
            Assert.Equal(0, Ctrl().CreateReport_JahresInventar(1, 2025, TestDb.Gpv(k1), true));

            string t = Report(vorher, "GPV" + TestDb.Nr(k1) + "_2025_R_Inventar");
            Assert.Contains("|1|1.000,00|€|(Inventar per 31.12.2024)|", t);
            Assert.Contains("|Zugang durch Import|1|500,00|", t);
            Assert.Contains("|Sparbuchauflösung|1|1.000,00|", t);
            // 12.50 from the closure + 7.50 from the 2025 run = 20.00 from two rows. The 10 of the
            // 2024 row is not counted.
            Assert.Contains("|Zinsaufwand|2|20,00|", t);
            Assert.Contains("|davon: Jahres-Endlauf|1|7,50|", t);
            // (3.10 + 0.17) + (1.88 + 0.12) = 5.27.
            Assert.Contains("|Gesetzliche Abzüge aus Zinskap.|2|5,27|", t);
            // The date text comes from ToShortDateString, so it follows the current culture just
            // as the report's own output does.
            Assert.Contains("|1|505,50|€|(Inventar per " + new DateTime(2025, 12, 31).ToShortDateString() + " nach Jahres-Endlauf)|", t);
        }

        [Fact]
        public void Buchung_Monat_books_the_closures_of_the_month_split_by_state()
        {
            long k1 = TestDb.Konto(1000m);
            long k2 = Konto2(k1, 500m);
            // Only k1's holder lives in RP, so the state split shows k1's AGST alone.
            string land = RheinlandPfalz(k1);
            Aufloesung(k1);
            // k2's closure is in April, outside the booked month, and must not appear.
            Rep("A", k2, new DateTime(2025, 4, 1), 500m, 501m, 1m, 0.25m);   // next month
            CCtrlStatistik c = Ctrl();
            // The last booked month is 202502, so March 2025 is the next month to book.
            c.LetzteMonatsBuchung = 202502;
            c.SaveStatSettings();
            long vorher = TestDb.MaxRid();

            // Books March 2025 for the variant. The false flag is passed as the front end would
            // pass it.
            Assert.Equal(0, c.CreateReport_Buchung_Monat(1, 2025, 3, TestDb.Gpv(k1), false));

            string t = Report(vorher, "GPV" + TestDb.Nr(k1) + "_2025-03_R_Buchung_Monat");
            Assert.Contains("|Konto|1|1.000,00|€|(Kapitalsammelkonto verzinslich)|", t);
            Assert.Contains("|HK|1|Soll|12,50|€|(Zinsaufwand verzinslich)|", t);
            // 12.50 interest − 3.10 − 0.17 = 9.23 added to the balance before payout.
            Assert.Contains("|kapitalisierte Zinsen|1|9,23|", t);
            Assert.Contains("|HK|1|Haben|3,10|€|(abzuführende Abgeltungssteuer)|", t);
            Assert.Contains("|HK|1|Haben|0,17|€|(abzuführender Solidaritätszuschlag)|", t);
            Assert.Contains("|" + TestDb.Nr(k1) + "|Muster, Erika|1.009,23|", t);
            // The state line prints the AGST with F2 in the current culture.
            Assert.Contains("|" + land + "|" + string.Format("{0:F2}", 3.1m) + "|", t);
            Assert.DoesNotContain(TestDb.Nr(k2), t);
            // The job advances the last booked month to 202503 in memory…
            Assert.Equal(202503, c.LetzteMonatsBuchung);
            c.LoadStatSettings();
            // …and stores it, because a reload still returns 202503.
            Assert.Equal(202503, c.LetzteMonatsBuchung);
        }

        [Fact]
        public void Buchung_Jahr_books_the_year_end_run_with_the_stored_state_split()
        {
            // Balance after the run: 1000 + 10 − 2.50 − 0.17 = 1007.33.
            long k1 = TestDb.Konto(1007.33m);
            string land = RheinlandPfalz(k1);
            Rep("Z", k1, new DateTime(2025, 12, 31), 1000m, 1007.33m, 10m, 2.5m, 0.17m);
            // The yearly booking takes the state split from this stored table, not from the
            // holders' rows, so it is seeded here.
            TestDb.Exec("INSERT INTO T_REPORTS_SPLIT_BLAND (GPV_ID, Jahr, Anzahl, BLAND_ID, Split) VALUES (@p0, 2025, 1, 'RP', 2.5)", TestDb.Gpv(k1));
            long vorher = TestDb.MaxRid();

            Assert.Equal(0, Ctrl().CreateReport_Buchung_Jahr(1, 2025, TestDb.Gpv(k1), true));

            string t = Report(vorher, "GPV" + TestDb.Nr(k1) + "_2025_R_Buchung");
            Assert.Contains("|Konto|1|Saldo|1.000,00|€|(Kapitalsammelkonto verzinslich)|", t);
            Assert.Contains("|HK|1|Soll|10,00|€|(Zinsaufwand)|", t);
            Assert.Contains("|HK|1|Haben|2,50|€|(abzuführende Abgeltungssteuer)|", t);
            // 7.33 capitalised is the interest less AGST and SOLI.
            Assert.Contains("|HK|1|Haben|7,33|€|(Zinskapitalisierung verzinslich)|", t);
            Assert.Contains("|Konto|1|Saldo|1.007,33|€|(Kapitalsammelkonto verzinslich)|", t);
            Assert.Contains("|" + land + "|" + string.Format("{0:F2}", 2.5m) + "|", t);
        }

        [Fact]
        public void ULStatistik_counts_accounts_per_years_without_movement()
        {
            long k1 = TestDb.Konto(1000m);
            long k2 = Konto2(k1, 250m);
            // With mode 0 the earlier date counts: 2014 for k1 and 1990 for k2.
            TestDb.Exec("UPDATE T_KONTEN SET DAT_LETZT_KUBU='2014-06-01', LETZTE_BUCH_VORL='2016-03-01' WHERE KONTO_ID=@p0", k1);
            TestDb.Exec("UPDATE T_KONTEN SET DAT_LETZT_KUBU='1990-06-01', LETZTE_BUCH_VORL='1991-03-01' WHERE KONTO_ID=@p0", k2);
            CCtrlStatistik c = Ctrl();
            CCtrlImport import = CCtrlImport.getInstance;
            // CCtrlImport is a shared singleton too, so its values are saved and restored in the
            // finally block.
            int jahre = import.iEKWandlungJahre, mode = import.iEKWandlungMode;
            import.iEKWandlungJahre = 30;   // divider at 30 years; mode 0: the earlier of both dates counts
            import.iEKWandlungMode = 0;
            long vorher = TestDb.MaxRid();
            try
            {
                // Reporting year 2025: k1 is 11 years without movement (2025 − 2014) and k2 is 35
                // (2025 − 1990).
                Assert.Equal(0, c.CreateReport_ULStatistik(1, TestDb.Gpv(k1), 2025, 1));
            }
            finally
            {
                import.iEKWandlungJahre = jahre;
                import.iEKWandlungMode = mode;
            }

            // The expected file name is taken from the controller's own FilenameULStats, without
            // its folder.
            string t = Report(vorher, Path.GetFileName(c.FilenameULStats(TestDb.Gpv(k1), 2025, 1)));
            Assert.Contains("|11|2014|1|1.000,00|0|0,00|", t);
            // The divider year is 2025 − 30 = 1995. k1's 1000 falls into "Summen nach" and k2's
            // 250 into "Summen vor"; the total is 2 accounts with 1250.
            Assert.Contains("|35|1990|1|250,00|0|0,00|Summen nach|1995|1|1.000,00|0|0,00|Summen vor|1995|1|250,00|0|0,00|Gesamt|2|1.250,00|0|0,00|", t);
        }

        [Fact]
        public void Export_REPORTS_JEL_writes_the_year_end_rows_to_csv()
        {
            long kid = TestDb.Konto(1010m);
            // The housing company's SK_Treu value has to reach the CSV row through the GPV's OE_ID
            // link set next.
            long wu = TestDb.Exec("INSERT INTO T_MKK_WU (NAME, SK_Treu) VALUES ('Hausverwaltung', 'SK4711')");
            TestDb.Exec("UPDATE T_GPV_STD SET OE_ID=@p0 WHERE GPV_ID=@p1", wu, TestDb.Gpv(kid));
            // The account is flagged IsAuffang before the year-end row is seeded for the export.
            TestDb.Exec("UPDATE T_KONTEN SET IsAuffang=1 WHERE KONTO_ID=@p0", kid);
            Rep("Z", kid, new DateTime(2025, 12, 31), 1000m, 1010m, 10m, 2.5m, 0.17m);
            CCtrlStatistik c = Ctrl();
            c.PathReportsBuchhaltung = Path.Combine(m_Dir, "jel" + kid);
            Directory.CreateDirectory(c.PathReportsBuchhaltung);

            // the success message is a MessageBox: press its button as the user would
            string meldung = null;
            // A Windows Forms timer ticks on the UI thread. The modal loop of the MessageBox keeps
            // pumping messages, so Tick fires while the export blocks in that box.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // The form list is copied first because clicking a button closes its form and
                // changes Application.OpenForms.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    foreach (Button b in f.Controls.OfType<Button>().ToList())
                    {
                        // Records the caption of the last form whose button was pressed. The
                        // assertion expects "Info", the success box.
                        meldung = f.Text;
                        b.PerformClick();
                    }
            };
            timer.Start();
            // Blocks until the message box is closed by the timer.
            c.Export_REPORTS_JEL(2025);
            timer.Stop();

            Assert.Equal("Info", meldung);
            // Exactly one JEL file for 2025 must appear in the fresh per-account folder.
            string csv = File.ReadAllText(Directory.GetFiles(c.PathReportsBuchhaltung, "JEL_2025_GPV_*.csv").Single());
            string zeile = csv.Split('\n').Single(l => l.Contains(";" + TestDb.Nr(kid) + ";"));
            Assert.StartsWith("Z;2025;", zeile);
            // Amounts are written with four decimals and a comma as decimal separator.
            Assert.Contains(";1000,0000;1010,0000;10,0000;", zeile);
            Assert.Contains(";SK4711;", zeile);
        }

        [Fact]
        public void AOAufloesungen_lists_the_closures_of_the_year()
        {
            long k1 = TestDb.Konto(1000m);
            long k2 = Konto2(k1, 500m);
            Aufloesung(k1);
            // k2's closure is in 2024, so the 2025 list leaves it out.
            Rep("A", k2, new DateTime(2024, 5, 1), 500m, 501m, 1m);   // other year
            long vorher = TestDb.MaxRid();

            Assert.Equal(0, Ctrl().CreateReport_AOAufloesungen(TestDb.Gpv(k1), 2025));

            string t = Report(vorher, "AOAuflsg_2025_GPV" + TestDb.Nr(k1));
            // The sum is the payout 1009.23, not the balance before closure.
            Assert.Contains("|Anzahl:|1|Summe:|1.009,23|", t);
            Assert.Contains("|" + TestDb.Nr(k1) + "|", t);
            Assert.DoesNotContain(TestDb.Nr(k2), t);
        }

        [Fact]
        public void Liste_shows_the_sections_chosen_for_the_period()
        {
            long k1 = TestDb.Konto(1000m);
            long k2 = Konto2(k1, 500m);
            long k3 = Konto2(k1, 40m);
            Aufloesung(k1);
            // In June, after the 1–31 March window, so it stays out of the closure section.
            Rep("A", k2, new DateTime(2025, 6, 1), 500m, 501m, 1m);   // after the period
            Rep("S", k2, new DateTime(2025, 3, 20), 500m, 502m, 2m, storniert: true);
            Rep("S", k3, new DateTime(2025, 3, 21), 40m, 0m, storniert: true);
            // With no new balance, k3's cancelled row counts toward the number of rows but adds
            // nothing to the sum: 502 + nothing = 502 over 2 rows.
            TestDb.Exec("UPDATE T_REPORTS SET Saldo_neu=NULL WHERE KONTO_ID=@p0 AND Typ='S'", k3);   // no balance
            long trans = TestDb.Exec("INSERT INTO T_TRANS (Typ, Datum) VALUES ('I', '2025-03-05')");
            Rep("I", k2, new DateTime(2025, 3, 5), 500m, 500m);
            // The import row and the account both point to the same T_TRANS row, which makes k2
            // count as imported in March.
            TestDb.Exec("UPDATE T_REPORTS SET TRANS_ID=@p0 WHERE KONTO_ID=@p1 AND Typ='I'", trans, k2);
            TestDb.Exec("UPDATE T_KONTEN SET TRANS_ID_Import=@p0 WHERE KONTO_ID=@p1", trans, k2);
            // The conversion date 15.03.2025 lies inside the period, so k3 appears in the
            // converted section with its 40.
            TestDb.Exec("UPDATE T_KONTEN SET Eigenkapital=1, Eigenkapital_Datum='2025-03-15', Eigenkapital_Jahr=2025 WHERE KONTO_ID=@p0", k3);
            long vorher = TestDb.MaxRid();

            // Selected sections: "ASIE". The manual section is not chosen, which the last
            // assertion checks.
            Assert.Equal(0, Ctrl().CreateReport_Liste(TestDb.Gpv(k1), "ASIE", new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), ""));

            string t = Report(vorher, "RList_GPV" + TestDb.Nr(k1));
            Assert.Contains("|Aufgelöste Konten|", t);
            Assert.Contains("|Anzahl:|1|Summe:|1.009,23|€|", t);
            Assert.Contains("|" + TestDb.Nr(k1) + "|Muster, Erika|1.009,23|", t);
            Assert.Contains("|Stornierte Kontoauflösungen|Anzahl:|2|Summe:|502,00|", t);
            Assert.Contains("|Importierte Konten|Anzahl:|1|", t);
            Assert.Contains("|Summe:|500,00|", t);
            // The search starts at the import section, because k2's number also appears among the
            // cancelled closures.
            Assert.Contains("|" + TestDb.Nr(k2) + "|", t.Substring(t.IndexOf("|Importierte Konten|")));
            Assert.Contains("|EK-gewandelte Konten|Anzahl:|1|Summe:|40,00|", t);
            Assert.DoesNotContain("|Manuell erfasste Konten|", t);
        }

        [Fact]
        public void Disabled_reports_write_nothing()
        {
            long kid = TestDb.Konto(1000m);
            Aufloesung(kid);
            CCtrlStatistik c = Ctrl();
            long vorher = TestDb.MaxRid();
            // DisableReports lives on the shared controller, so it is reset in finally.
            c.DisableReports = true;
            try
            {
                // Disabled jobs still report success…
                Assert.Equal(0, c.CreateReport_Buchung_Monat(1, 2025, 3, TestDb.Gpv(kid), false));
                Assert.Equal(0, c.CreateReport_AOAufloesungen(TestDb.Gpv(kid), 2025));
                // …except Kontenbestand, which throws instead.
                Assert.Throws<Exception>(() => c.CreateReport_Kontenbestand(TestDb.Gpv(kid), 2, 2, 0, false, false));
            }
            finally
            {
                c.DisableReports = false;
            }
            // None of the three calls stored a report.
            Assert.Equal(vorher, TestDb.MaxRid());
        }

        [Fact]
        public void Reports_are_written_to_file_without_the_report_table()
        {
            long kid = TestDb.Konto(1000m);
            Aufloesung(kid);
            // Called only for its sign-in and settings; the instance it returns is not used.
            Ctrl();
            CCtrlStatistik c;
            // The table is hidden while a fresh instance is built through the non-public
            // constructor (Activator with nonPublic true), so that instance sees no report table.
            TestDb.Exec("RENAME TABLE T_REPORTFILES TO T_REPORTFILES_AUS");
            try { c = (CCtrlStatistik)Activator.CreateInstance(typeof(CCtrlStatistik), true); }
            finally { TestDb.Exec("RENAME TABLE T_REPORTFILES_AUS TO T_REPORTFILES"); }
            string dir = TestDb.TempDir("OhneReportTabelle");
            c.OpenPDF = false;
            c.PathReportsBuchhaltung = dir;
            c.PathReportsAufloesung = dir;

            // The fresh instance has noted that reports cannot be stored in the database.
            Assert.False(c.ReportInDB);
            Assert.Equal(0, c.CreateReport_AOAufloesungen(TestDb.Gpv(kid), 2025));
            // The report still reaches the folder as a PDF.
            Assert.Single(Directory.GetFiles(dir, "AOAuflsg_*.pdf"));
        }

        [Fact]
        public void Kontenbestand_lists_the_open_accounts()
        {
            long k1 = TestDb.Konto(1000m);
            long k2 = Konto2(k1, 500m);
            // k2 is closed, so only k1 remains in the open-account list.
            Aufloesung(k2);
            long vorher = TestDb.MaxRid();

            // The last flag false lists ordinary accounts; the rerun below sets it to true for
            // estate accounts.
            Assert.Equal(0, Ctrl().CreateReport_Kontenbestand(TestDb.Gpv(k1), 2, 0, 1, false, false));

            string t = Report(vorher, "KBestand_GPV" + TestDb.Nr(k1));
            Assert.Contains("|Anzahl:|1|Summe:|1.000,00|", t);
            Assert.Contains("|Muster|Erika|1.000,00|", t);
            Assert.DoesNotContain("Zweit", t);

            // estate accounts: date of death and the balance on that day (the current amount needs the interest and tax rates)
            TestDb.Steuersaetze();
            // A 0 % rate for the variant plus the stored tax rates let the current amount be
            // worked out.
            TestDb.Exec("INSERT INTO T_GPV_ZINSSAETZE (Zinssatz, SatzNr, GPV_ID, GueltigVon, GueltigBis) VALUES (0, 1, @p0, '2020-01-01', '2099-12-31')", TestDb.Gpv(k1));
            long k3 = Konto2(k1, 300m);
            TestDb.Exec("UPDATE T_PERSONEN SET Todestag='2024-05-01' WHERE PERSON_ID=(SELECT PERSON_ID FROM T_KONTEN WHERE KONTO_ID=@p0)", k3);
            // The balance on the day of death is the entry before it: 280 from 01.04.2024, not 300
            // from 01.06.2024.
            TestDb.Exec("INSERT INTO T_NACHTRAEGE (KONTO_ID, BUCHUNGS_TAG, KONTOSALDO) VALUES (@p0, '2024-04-01', 280), (@p0, '2024-06-01', 300)", k3);
            vorher = TestDb.MaxRid();
            Assert.Equal(0, Ctrl().CreateReport_Kontenbestand(TestDb.Gpv(k1), 2, 0, 1, false, true));
            t = Report(vorher, "KBestand_GPV" + TestDb.Nr(k1));
            // The sum shows the current 300, while the row shows 280 on the date of death.
            Assert.Contains("|Anzahl:|1|Summe:|300,00|", t);
            Assert.Contains("|Zweit|Erika|" + new DateTime(2024, 5, 1).ToShortDateString() + "|280,00|", t);
            // k1's holder has no date of death, so k1 is not listed as an estate account.
            Assert.DoesNotContain("|Muster|", t);
        }

        [Fact]
        public void KontenbestandSaldo_prints_the_balance_bands()
        {
            long kid = TestDb.Konto(1000m);
            DataTable baender = new DataTable();
            foreach (string s in new[] { "Von", "Bis", "Anzahl", "Summe" })
                baender.Columns.Add(s);
            // Band values are given as ready-formatted strings and must come out unchanged.
            baender.Rows.Add("100", "1000", "3", "1.234,56");
            baender.Rows.Add("1000", "", "1", "1.000,00");
            long vorher = TestDb.MaxRid();

            Assert.Equal(0, Ctrl().CreateReport_KontenbestandSaldo(baender, TestDb.Gpv(kid), 1));

            string t = Report(vorher, "KBestandSaldo_GPV" + TestDb.Nr(kid));
            // The empty Bis of the second band leaves no line, so its 1000 is followed directly by
            // the count.
            Assert.Contains("|100|1000|3|1.234,56|1000|1|1.000,00|", t);
        }

        [Fact]
        public void DetailsZinslauf_prints_the_provisional_interest_of_one_account()
        {
            long kid = TestDb.Konto(1000m);
            TestDb.Exec("INSERT INTO T_GPV_ZINSSAETZE (Zinssatz, SatzNr, GPV_ID, GueltigVon, GueltigBis) VALUES (1.5, 1, @p0, '2020-01-01', '2099-12-31')", TestDb.Gpv(kid));
            TestDb.Steuersaetze();
            CKonto konto = CCtrlKonto.getInstance.MU_LoadKonto(kid);
            // Runs the interest run for 2025 for one account and returns the totals, the factor
            // spans and the per-span results the report prints.
            C_Factors summen = CCtrlKonto.getInstance.Zinslauf(konto, new DateTime(2025, 1, 1), new DateTime(2025, 12, 31), out List<C_Factors> factors, out List<C_Factors> results, false, false, null);
            long vorher = TestDb.MaxRid();

            Assert.Equal(0, Ctrl().CreateReport_DetailsZinslauf(konto, factors, results, null, summen));

            string t = Report(vorher, "KDetailsZinslauf_" + TestDb.Nr(kid));
            Assert.Contains("|Kontonummer:|" + TestDb.Nr(kid) + "|Inhaber:|Muster, Erika|", t);
            // 1.5 % of 1000 over the whole year = 15.00 interest.
            Assert.Contains("|Zinsaufwand|" + string.Format("{0,8:F2}", 15m).Trim() + "|", t);
            // 1000 + 15.00 − 3.96 deductions = 1011.04. The deductions come from the rates that
            // TestDb.Steuersaetze stores.
            Assert.Contains("|Saldo neu|" + string.Format("{0,8:F2}", 1011.04m).Trim() + "|", t);
            // The detail line prints the rate with three decimals, then the base and the interest
            // with two.
            Assert.Contains("|" + 1.5m.ToString("#,###0.000") + "|" + 1000m.ToString("#,##0.00") + "|" + 15m.ToString("#,##0.00") + "|", t);
        }

        [Fact]
        public void GpvBestand_counts_and_sums_per_variant()
        {
            // the job runs over all accounts: drop other tests' accounts of variants that do not exist
            TestDb.Exec("DELETE FROM T_KONTEN WHERE GPV_ID IS NULL OR GPV_ID NOT IN (SELECT GPV_ID FROM T_GPV_STD)");
            // After the cleanup the variant gets three accounts: 1000 and 250 as interest-bearing,
            // and 40 converted.
            long k1 = TestDb.Konto(1000m);
            Konto2(k1, 250m);
            long ek = Konto2(k1, 40m);
            TestDb.Exec("UPDATE T_KONTEN SET Eigenkapital=1 WHERE KONTO_ID=@p0", ek);
            CCtrlStatistik c = Ctrl();
            // Counts per variant: the converted account is not among the interest-bearing ones.
            DataRow zeile = c.GpvBest_GetData().Select("GPV_ID=" + TestDb.Gpv(k1)).Single();
            Assert.Equal(2, Convert.ToInt32(zeile["AnzahlVZ"]));
            // 1000 + 250 = 1250 over the two interest-bearing accounts.
            Assert.Equal(1250m, Convert.ToDecimal(zeile["SummeVZ"]));
            long vorher = TestDb.MaxRid();

            Assert.Equal(0, c.CreateReport_GpvBestand());

            string t = Report(vorher, "GPVBest_");
            // The converted 40 appears in its own count and sum columns.
            Assert.Contains("|GPV" + TestDb.Nr(k1) + "|2|1.250,00|€|1|40,00|€|", t);
        }

        [Fact]
        public void Zinssatz_lists_show_the_rates_and_their_changes()
        {
            long kid = TestDb.Konto(1000m);
            // ValidSince 05.05.2025 puts this rate change in the May window and outside the June
            // window.
            TestDb.Exec("INSERT INTO T_GPV_ZINSSAETZE (Zinssatz, SatzNr, GPV_ID, GueltigVon, GueltigBis, ValidSince, ChangedBy) VALUES (1.25, 1, @p0, '2020-01-01', '2099-12-31', '2025-05-05', 'tester')", TestDb.Gpv(kid));
            CCtrlStatistik c = Ctrl();
            long vorher = TestDb.MaxRid();
            Assert.Equal(0, c.CreateReport_Zinssatz(TestDb.Gpv(kid)));
            Assert.Contains("|" + new DateTime(2020, 1, 1).ToShortDateString() + "|-|" + new DateTime(2099, 12, 31).ToShortDateString() + "|" + string.Format("{0:0.000}", 1.25m) + " %|", Report(vorher, "ZSList_GPV" + TestDb.Nr(kid)));

            vorher = TestDb.MaxRid();
            Assert.Equal(0, c.CreateReport_ZinssatzAend(TestDb.Gpv(kid), new DateTime(2025, 5, 1), new DateTime(2025, 5, 31)));
            // Change lines show who changed the rate, its validity span and the rate with three
            // decimals.
            Assert.Contains("|tester|" + new DateTime(2020, 1, 1).ToShortDateString() + " bis " + new DateTime(2099, 12, 31).ToShortDateString() + " : " + string.Format("{0:0.000}", 1.25m) + "%|", Report(vorher, "ZSAList_GPV" + TestDb.Nr(kid)));

            vorher = TestDb.MaxRid();
            Assert.Equal(0, c.CreateReport_ZinssatzAend(TestDb.Gpv(kid), new DateTime(2025, 6, 1), new DateTime(2025, 6, 30)));
            // A window with no change still produces a report, with "keine Daten".
            Assert.Contains("|keine Daten|", Report(vorher, "ZSAList_GPV" + TestDb.Nr(kid)));
        }

        [Fact]
        public void ZinsenUndSteuern_sums_the_tax_certificates_of_the_period()
        {
            long kid = TestDb.Konto(1000m);
            // 14:00 on the period's last day is still counted, so the end date covers the whole
            // day.
            TestDb.Exec("INSERT INTO T_STEUERBESCH (KONTO_ID, Datum, Zinsaufwand, AGST, SOLI, KIST) VALUES (@p0, '2025-12-31 14:00', 10, 2.5, 0.13, 0)", kid);
            TestDb.Exec("INSERT INTO T_STEUERBESCH (KONTO_ID, Datum, Zinsaufwand, AGST, SOLI, KIST) VALUES (@p0, '2025-03-10', 4, 1, 0.05, 0)", kid);
            // The 2024 certificate lies outside the period; its 99 must not appear.
            TestDb.Exec("INSERT INTO T_STEUERBESCH (KONTO_ID, Datum, Zinsaufwand, AGST, SOLI, KIST) VALUES (@p0, '2024-12-31', 99, 9, 0.5, 0)", kid);
            long vorher = TestDb.MaxRid();

            Assert.Equal(0, Ctrl().CreateReport_Konten_ZinsenUndSteuern(new DateTime(2025, 1, 1), new DateTime(2025, 12, 31), TestDb.Gpv(kid), 0, 0, false));

            string t = Report(vorher, "ZiSt_");
            // 10 + 4 = 14 interest, printed with four decimals.
            Assert.Contains("|Anzahl Konten:|1|Zinsaufwand:|" + 14m.ToString("F4") + "|", t);
            // 2.50 + 1.00 = 3.50 AGST.
            Assert.Contains("|AgSt:|" + 3.5m.ToString("F4") + "|", t);
            // The account row shows the latest certificate date in the period, 31.12.2025.
            Assert.Contains("|" + TestDb.Nr(kid) + "|Muster|Erika|" + new DateTime(2025, 12, 31).ToShortDateString() + "|" + 14m.ToString("N2") + "|" + 3.5m.ToString("N2") + "|", t);
            // The account number is removed first, as it might contain "99" itself.
            Assert.DoesNotContain("99", t.Replace(TestDb.Nr(kid), ""));
        }

        [Fact]
        public void HasHistReportFiles_finds_archived_reports_of_the_account()
        {
            long kid = TestDb.Konto(1000m);
            CKonto konto = CCtrlKonto.getInstance.MU_LoadKonto(kid);
            CCtrlStatistik c = Ctrl();
            // The name is "KID" plus kid with an extra 0, another account's id, so a plain prefix
            // match on kid must not find it.
            TestDb.Exec("INSERT INTO T_REPORTFILESHISTORY (Datei, ReportTyp, Data) VALUES (@p0, @p1, 'x')", "Aufl_KID" + kid + "0_1.pdf", (int)ReportMode.RM_AufKunde);   // another account's id
            Assert.False(c.HasHistReportFiles(ReportMode.RM_AufKunde, konto));
            TestDb.Exec("INSERT INTO T_REPORTFILESHISTORY (Datei, ReportTyp, Data) VALUES (@p0, @p1, 'x')", "Aufl_KID" + kid + "_1.pdf", (int)ReportMode.RM_AufKunde);
            // The exact name of kid's closure report matches.
            Assert.True(c.HasHistReportFiles(ReportMode.RM_AufKunde, konto));
            // A history file counts only for its own report type.
            Assert.False(c.HasHistReportFiles(ReportMode.RM_Kontoauszug, konto));
        }

        [Fact]
        public void Reports_without_permission_throw_and_store_nothing()
        {
            long kid = TestDb.Konto(1000m);
            Aufloesung(kid);
            CCtrlStatistik c = Ctrl();
            c.LetzteMonatsBuchung = 202502;
            c.SaveStatSettings();
            long vorher = TestDb.MaxRid();
            // Without a session both jobs must refuse and touch nothing.
            TestDb.SignOut();
            try
            {
                Assert.Equal("keine Berechtigung", Assert.Throws<Exception>(() => c.CreateReport_Buchung_Monat(1, 2025, 3, TestDb.Gpv(kid), false)).Message);
                Assert.Equal("keine Berechtigung", Assert.Throws<Exception>(() => c.CreateReport_JahresInventar(1, 2025, TestDb.Gpv(kid), false)).Message);
            }
            finally
            {
                // Signs back in even if an assertion fails, so later tests keep their session.
                TestDb.SignIn();
            }
            // No report was stored.
            Assert.Equal(vorher, TestDb.MaxRid());
            c.LoadStatSettings();
            // The refused monthly booking did not advance the stored month.
            Assert.Equal(202502, c.LetzteMonatsBuchung);
        }
    }
}
