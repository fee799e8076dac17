/*
 * Runs the rental deposit jobs of the account controller and the statistics singleton with the
 * IsMKK property on. It checks bookings, report rows, letters, dunning data and list reports
 * through SQL and PDF text. Mkk wraps every test: it signs in, sends reports to a temp directory,
 * turns PDF opening off and sets IsMKK, then clears the property in a finally block. Kto creates
 * an account with its own property manager row, tenant number and deposit target; Einzahlen and
 * Uebertragen book the payments most tests start from, after Typ has set the booking type text.
 * Filed reports are read back with TestDb.ReportPdf, unfiled letters through their memory stream.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using SBUL_BusinessLogic;
using Xunit;
using ZenmeVio;

namespace TelraRa.Tests
{
    /// <summary>
    /// The rental deposit (MKK) jobs with GVars.IsMKK on: bookings, their reports, letters,
    /// dunning, URNr move, deletions, inventories and arrears list.
    /// </summary>
    public class MkkJobTests
    {
        /// <summary>
        /// Footer lines handed to every letter builder.
        /// </summary>
        private static readonly List<string> m_Fuss = new List<string> { "Sparkasse Mainz" };

        /// <summary>Runs the test with IsMKK on and switches it off again.</summary>
        private static void Mkk(Action<CCtrlKonto> test)
        {
            TestDb.SignIn();
            // A fresh temp directory for each test's reports.
            string dir = TestDb.TempDir("mkk");
            CCtrlStatistik.getInstance.PathReportsBuchhaltung = dir;
            CCtrlStatistik.getInstance.PathReportsAufloesung = dir;
            // Both singletons stay configured for later tests, since they are shared.
            CCtrlStatistik.getInstance.OpenPDF = false;
            CCtrlKonto c = CCtrlKonto.getInstance;
            c.OpenPDF = false;
            // IsMKK is a database property, so it is switched on for the test and off again in
            // finally, even when the test fails.
            CU_Property.DBWriteProperty("IsMKK", "", 0, true);
            try { test(c); }
            finally { CU_Property.DBWriteProperty("IsMKK", "", 0, false); }
        }

        private static long Kto(decimal saldo, string name, long gpvWie = 0)
        {
            // Each call inserts its own property manager row, so no two accounts share one; its
            // name shows up in the letters.
            long wu = TestDb.Exec("INSERT INTO T_MKK_WU (NAME, SK_Treu, SK_Echt, STRASSE_NR, POSTLEITZAHL, ORT, Telefon_1) VALUES ('Wohnbau Mainz', 'TH-4711', 'EK-4712', 'Ring 2', '55116', 'Mainz', '06131-1')");
            long k = TestDb.Konto(saldo, name);
            // Tenant number is 'M' followed by the account key, which the letter and CSV checks
            // rebuild as "M" + k. Every account gets a deposit target of 900.
            TestDb.Exec("UPDATE T_KONTEN SET MieterNr=CONCAT('M', KONTO_ID), WU_ID=@p0, Kautions_Soll=900 WHERE KONTO_ID=@p1", wu, k);
            // gpvWie copies another account's GPV. The nested derived table lets MySQL read
            // T_KONTEN inside the UPDATE that writes it.
            if (gpvWie > 0)
                TestDb.Exec("UPDATE T_KONTEN SET GPV_ID=(SELECT GPV_ID FROM (SELECT GPV_ID FROM T_KONTEN WHERE KONTO_ID=@p0) g) WHERE KONTO_ID=@p1", gpvWie, k);
            return k;
        }

        private static void Typ(BuchungTyp t, string text)
        {
            // Deletes any row for the type first, so repeated calls leave one row with the given
            // text.
            TestDb.Exec("DELETE FROM T_BUCHUNGSTYP WHERE BuchungsTyp=@p0", (int)t);
            TestDb.Exec("INSERT INTO T_BUCHUNGSTYP (BuchungsTyp, Kurztext, Langtext) VALUES (@p0, @p1, @p1)", (int)t, text);
        }

        /// <summary>
        /// Text of a document built in memory, for letters that are not filed.
        /// </summary>
        private static string Text(CU_PdfDoc doc) { return TestDb.PdfText(doc.MemStream.ToArray()); }

        private static long Einzahlen(CCtrlKonto c, long k, decimal betrag, string guid, int monat = 3)
        {
            // Books the amount on the Soll side of account k, dated the first of the given month
            // of 2026, with the payer name and IBAN stored in the booking. Returns the transaction
            // id.
            Typ(BuchungTyp.ManuallyCollectingOrder, "Einzahlung manuell");
            return c.Buchung_Zahlung(0, BuchungTyp.ManuallyCollectingOrder, k, 0, 0, betrag, new DateTime(2026, monat, 1), "Kaution", guid, "", "", "", "", "Erika Alpha", "DE02120300000000202051", "BYLADEM1001");
        }

        [Fact]
        public void Zahlung_BooksDepositWithPostingReportAndTechAccount()
        {
            Mkk(c =>
            {
                long k = Kto(0m, "Alpha");
                string g = Guid.NewGuid().ToString();
                long t = Einzahlen(c, k, 300m, g);

                Assert.Equal(300m, TestDb.Saldo(k));
                // The booking is found by its guid.
                DataRow b = TestDb.Read("SELECT * FROM T_BUCHUNGEN WHERE Guid='" + g + "'").Rows[0];
                Assert.Equal(t, Convert.ToInt64(b["TRANS_ID"]));
                Assert.Equal(k, Convert.ToInt64(b["SollKonto_ID"]));
                Assert.Equal(300m, Convert.ToDecimal(b["SollSaldo_neu"]));
                Assert.Equal("Erika Alpha", b["HKK_Inhaber"].ToString());
                // Typ and TRANS_ID_appr of the transaction, joined into one string.
                Assert.Equal("X10", TestDb.Scalar("SELECT CONCAT(Typ, TRANS_ID_appr) FROM T_TRANS WHERE TRANS_ID=" + t).ToString());
                Assert.Equal(300m, Convert.ToDecimal(TestDb.Scalar("SELECT KontoSaldo FROM T_NACHTRAEGE WHERE TRANS_ID=" + t + " AND KONTO_ID=" + k)));
                Assert.Equal(300m, Convert.ToDecimal(TestDb.Scalar("SELECT Saldo_neu FROM T_REPORTS WHERE Typ='C' AND TRANS_ID=" + t)));
                // The technical account row for key 0 at level 0 also shows the 300.
                Assert.Equal(300m, Convert.ToDecimal(TestDb.Scalar("SELECT Saldo FROM T_TECHKONTEN WHERE KONTO_ID=0 AND AppHier=0")));

                // a later deposit leaves the balances that the first booking's info shows
                Einzahlen(c, k, 50m, Guid.NewGuid().ToString());
                // C_TransInfo still shows the first transaction's balances as booked, 0 before and
                // 300 after, although the account now holds 350.
                DataRow info = TestDb.Read(C_TransInfo.SelectCommand(t)).Rows[0];
                Assert.Equal(new[] { 0m, 300m }, new[] { Convert.ToDecimal(info["Saldo_alt"]), Convert.ToDecimal(info["Saldo_neu"]) });
            });
        }

        [Fact]
        public void Zahlung_PayoutOverBalanceIsRefusedAndNothingBooked()
        {
            Mkk(c =>
            {
                long k = Kto(100m, "Beta");
                Typ(BuchungTyp.ManuallyTransferOrder, "Auszahlung manuell");
                string g = Guid.NewGuid().ToString();
                // The payout account is the fourth argument. 150 is more than the balance of 100,
                // so it throws.
                Exception e = Assert.ThrowsAny<Exception>(() => c.Buchung_Zahlung(0, BuchungTyp.ManuallyTransferOrder, 0, k, 0, 150m, DateTime.Today, "Rueckzahlung", g));
                Assert.Contains("überschreitet den Kontosaldo", e.Message);
                Assert.Equal(100m, TestDb.Saldo(k));
                // The guid was not stored, so the same guid can be reused for the valid payout
                // below.
                Assert.False(CCtrlKonto.Buchung_Exists(g));

                // 100 − 40 = 60, posted as −40.
                c.Buchung_Zahlung(0, BuchungTyp.ManuallyTransferOrder, 0, k, 0, 40m, DateTime.Today, "Rueckzahlung", g);
                Assert.Equal(60m, TestDb.Saldo(k));
                Assert.Equal(-40m, Convert.ToDecimal(TestDb.Scalar("SELECT NACHTRAGS_BETRAG FROM T_NACHTRAEGE WHERE KONTO_ID=" + k)));
            });
        }

        [Fact]
        public void Zahlung_OnClosedAccountIsRefused()
        {
            Mkk(c =>
            {
                Kto(10m, "Offen");
                long k = Kto(0m, "Zu");
                TestDb.Exec("UPDATE T_KONTEN SET StatusClosed=1 WHERE KONTO_ID=@p0", k);
                // Refused before booking, so the balance stays 0.
                Exception e = Assert.ThrowsAny<Exception>(() => Einzahlen(c, k, 5m, Guid.NewGuid().ToString()));
                Assert.Contains("kann nicht bebucht werden", e.Message);
                Assert.Equal(0m, TestDb.Saldo(k));
            });
        }

        [Fact]
        public void Buchung_Queries_FindUpdateAndCatchAll()
        {
            Mkk(c =>
            {
                long k = Kto(0m, "Gamma"), afk = Kto(0m, "Auffang");
                // With afk flagged as catch-all, getAuffangkonto returns a row for it and null for
                // k.
                TestDb.Exec("UPDATE T_KONTEN SET IsAuffang=1 WHERE KONTO_ID=@p0", afk);
                string g = Guid.NewGuid().ToString();
                Einzahlen(c, k, 20m, g);
                long b = Convert.ToInt64(TestDb.Scalar("SELECT BUCH_ID FROM T_BUCHUNGEN WHERE Guid='" + g + "'"));

                Assert.True(CCtrlKonto.Buchung_Exists(g));
                Assert.False(CCtrlKonto.Buchung_Exists(Guid.NewGuid().ToString()));
                Assert.True(CCtrlKonto.Buchung_Exists(BuchungTyp.ManuallyCollectingOrder, k, 0));
                Assert.True(CCtrlKonto.Buchung_UpdateToDo(b, true));
                Assert.True(Convert.ToBoolean(CCtrlKonto.getBuchung(b).Rows[0]["ToDo"]));
                Assert.NotNull(CCtrlKonto.getAuffangkonto(afk));
                Assert.Null(CCtrlKonto.getAuffangkonto(k));
            });
        }

        private static string Uebertragen(CCtrlKonto c, out long von, out long nach, out long t)
        {
            // von gets 300 from a deposit and nach starts at 50; the 100 transfer leaves 200 and
            // 150. Returns the transfer guid, with its transaction in t.
            von = Kto(0m, "Von");
            nach = Kto(50m, "Nach");
            Einzahlen(c, von, 300m, Guid.NewGuid().ToString());
            Typ(BuchungTyp.ZUE_Zweckueberweisung, "Zweckueberweisung");
            string g = Guid.NewGuid().ToString();
            t = c.Buchung_Uebertragen(BuchungTyp.ZUE_Zweckueberweisung, von, nach, 100m, "Teilbetrag", g);
            return g;
        }

        [Fact]
        public void Uebertragen_MovesAmountBetweenAccounts()
        {
            Mkk(c =>
            {
                long von, nach, t;
                string g = Uebertragen(c, out von, out nach, out t);
                Assert.Equal(200m, TestDb.Saldo(von));
                Assert.Equal(150m, TestDb.Saldo(nach));
                // In the booking info the receiving account is the S side and the giving one the H
                // side.
                DataRow info = c.GetBuchungsInfo(g).Rows[0];
                Assert.Equal(t, Convert.ToInt64(info["TRANS_ID"]));
                Assert.Equal("Nach", info["S_Name"].ToString());
                Assert.Equal("Von", info["H_Name"].ToString());
                // One report row for each of the two accounts.
                Assert.Equal(2, Convert.ToInt32(TestDb.Scalar("SELECT COUNT(*) FROM T_REPORTS WHERE TRANS_ID=" + t)));

                // a rebooking's info: the amount leaves the one account and reaches the other
                Typ(BuchungTyp.Zweckumbuchung, "Zweckumbuchung");
                // The rebooking of 20 takes 200/150 to 180/170, read as 'v Saldo' and 'n Saldo'.
                long u = c.Buchung_Uebertragen(BuchungTyp.Zweckumbuchung, von, nach, 20m, "Umbuchung", Guid.NewGuid().ToString());
                DataRow ui = TestDb.Read(C_TransInfo.SelectCommand(u)).Rows[0];
                Assert.Equal(new[] { 180m, 170m }, new[] { Convert.ToDecimal(ui["v Saldo"]), Convert.ToDecimal(ui["n Saldo"]) });
            });
        }

        [Fact]
        public void CreateReport_Ueberweisung_MarksReversal()
        {
            Mkk(c =>
            {
                long von, nach, t;
                string g = Uebertragen(c, out von, out nach, out t);
                // true renders the transfer as a reversal: the reversal text and exactly one file
                // named KBuchStorno_TID plus the transaction.
                Assert.Equal(0, c.MKK_CreateReport_Ueberweisung(g, t, true));
                string txt = TestDb.ReportPdf(t);
                Assert.Contains("Storno von Buchung", txt);
                Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("SELECT COUNT(*) FROM T_REPORTFILES WHERE Datei LIKE 'KBuchStorno_TID" + t + "_%'")));
                // The holder names of both accounts appear.
                Assert.Contains("Erika Von", txt);
                Assert.Contains("Erika Nach", txt);
            });
        }

        [Fact]
        public void CreateReport_RTS_NamesCatchAllAndAmount()
        {
            Mkk(c =>
            {
                long von, nach, t;
                string g = Uebertragen(c, out von, out nach, out t);
                // Rendered from the same transfer; the text carries the purpose given.
                Assert.Equal(0, c.MKK_CreateReport_RTS(g, t));
                string txt = TestDb.ReportPdf(t);
                Assert.Contains("Rück-Überweisung", txt);
                Assert.Contains("Teilbetrag", txt);
            });
        }

        [Fact]
        public void Umbuchung_ReversesOldBookingAndRebooks()
        {
            Mkk(c =>
            {
                long alt = Kto(0m, "Falsch"), neu = Kto(0m, "Richtig");
                // 300 go into the wrong account on 1 March; the right account gets 100 on 1 April
                // (month 4).
                long t1 = Einzahlen(c, alt, 300m, Guid.NewGuid().ToString());
                Einzahlen(c, neu, 100m, Guid.NewGuid().ToString(), 4);
                Typ(BuchungTyp.Ueberweisung, "Rueckbuchung");
                // Moves t1 to neu: alt drops to 0 and neu rises to 400. The new booking has neu as
                // Soll and alt as Haben.
                long t2 = c.Buchung_Umbuchung(BuchungTyp.Ueberweisung, neu, t1, "Umbuchung", Guid.NewGuid().ToString());

                Assert.Equal(0m, TestDb.Saldo(alt));
                Assert.Equal(400m, TestDb.Saldo(neu));
                // booked back at the old booking's date: the running balances follow the dates
                Assert.Equal(300m, Convert.ToDecimal(CCtrlKonto.GetSaldoAm(neu, new DateTime(2026, 3, 15))["KontoSaldo"]));
                // On 15 March neu holds only the 300 dated 1 March; from 1 April its own 100
                // brings it to 400.
                Assert.Equal(400m, Convert.ToDecimal(CCtrlKonto.GetSaldoAm(neu, new DateTime(2026, 4, 1))["KontoSaldo"]));
                // The old booking is marked reversed in bookings, transactions and reports, and
                // its postings on alt are gone.
                Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("SELECT Storniert FROM T_BUCHUNGEN WHERE TRANS_ID=" + t1)));
                Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("SELECT Storniert FROM T_TRANS WHERE TRANS_ID=" + t1)));
                Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("SELECT Storniert FROM T_REPORTS WHERE TRANS_ID=" + t1)));
                Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("SELECT COUNT(*) FROM T_NACHTRAEGE WHERE KONTO_ID=" + alt)));
                DataRow b = TestDb.Read("SELECT * FROM T_BUCHUNGEN WHERE TRANS_ID=" + t2).Rows[0];
                Assert.Equal(neu, Convert.ToInt64(b["SollKonto_ID"]));
                Assert.Equal(alt, Convert.ToInt64(b["HabenKonto_ID"]));

                // a rebooking without an old booking is refused
                Assert.Contains("ungültige Transaktions-ID", Assert.ThrowsAny<Exception>(() => c.Buchung_Umbuchung(BuchungTyp.Ueberweisung, neu, 0, "x", "")).Message);
                // An unknown transaction throws too. After both refusals neu's balance is still
                // 400.
                Assert.Contains("nicht gefunden", Assert.ThrowsAny<Exception>(() => c.Buchung_Umbuchung(BuchungTyp.Ueberweisung, neu, t2 + 100000, "x", "")).Message);
                Assert.Equal(400m, TestDb.Saldo(neu));

                // a direct debit to an account without catch-all entry is refused, the old booking stays
                long t3 = Einzahlen(c, alt, 20m, Guid.NewGuid().ToString());
                // The direct debit type needs a catch-all entry on the target, which neu lacks, so
                // t3 stays unreversed.
                Typ(BuchungTyp.Lastschrift, "Lastschrift");
                Assert.Contains("Kein Auffangkonto", Assert.ThrowsAny<Exception>(() => c.Buchung_Umbuchung(BuchungTyp.Lastschrift, neu, t3, "x", "")).Message);
                Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("SELECT Storniert FROM T_TRANS WHERE TRANS_ID=" + t3)));
            });
        }

        [Fact]
        public void Briefe_KontoauszugZahlungsbestEinzahlung()
        {
            Mkk(c =>
            {
                long von, k, t;
                string g = Uebertragen(c, out von, out k, out t);
                // k is the receiving account: 50 + 100 transfer + 300 deposit = 450, the amount
                // the statement shows.
                Einzahlen(c, k, 300m, Guid.NewGuid().ToString());

                string ka = Text(c.MKK_Brief_Kontoauszug_PDFDoc(k, "", 0, "", 0, m_Fuss));
                Assert.Contains("Kautionsbestätigung", ka);
                Assert.Matches("450[.,]00", ka);
                Assert.Contains("Erika Nach", ka);
                // The caller supplies the posting query. Its column aliases are the fields the
                // letter prints, and the payer IBAN from the deposit appears.
                string zb = Text(c.MKK_Brief_Zahlungsbest_PDFDoc(k, "SELECT BUCHUNGS_TAG AS BTag, NACHTRAGS_TEXTZ AS NTText, ZUSATZTXT AS Zweck, NACHTRAGS_BETRAG AS Betrag, KontoSaldo AS Saldo FROM T_NACHTRAEGE WHERE KONTO_ID=" + k, "", 0, "", 0, m_Fuss));
                Assert.Contains("Zahlungsbestätigung für MieterNr. M" + k, zb);
                Assert.Contains("DE02120300000000202051", zb);
                // Letter for the transfer guid g, so the amount is 100. The property manager's
                // name comes from the WU row.
                string ez = Text(c.MKK_Brief_Einzahlung_PDFDoc(k, g, "", 0, "", 0, m_Fuss));
                Assert.Matches("Umsatz in Höhe\nvon 100[.,]00 EUR", ez);
                Assert.Contains("Wohnbau Mainz", ez);
            });
        }

        [Fact]
        public void Aufloesung_ReportsAndLetterSplitTenantAndLandlord()
        {
            Mkk(c =>
            {
                long k = Kto(800m, "Zeta");
                CKonto kt = c.MU_LoadKonto(k);
                // Closes 800 with the deduction flag on and percent off, so 200 goes to the
                // landlord and 600 to the tenant; mode without mass PDF.
                C_Factors s = c.AusbuchenOhneZinskap(1, kt, new DateTime(2026, 1, 1), new DateTime(2026, 5, 31), true, false, 200m, 0, MassA.MsA_MassNoPDF);
                long t = c.TRANS_ID;
                // Reloaded so the reports see the closed account.
                kt = c.MU_LoadKonto(k);

                Assert.Equal(0, c.MKK_CreateReport_Buchung(kt));
                Assert.Contains("Buchungsreport Kontoauflösung", TestDb.ReportPdf(t));
                Assert.Equal(0, c.MKK_CreateReport_Kunde(kt, s));
                Assert.Contains("Auszahlungsbetrag gesamt: EUR 800,00", TestDb.ReportPdf(t));
                string brief = Text(c.MKK_Brief_Aufloesung_PDFDoc(k, "", 0, "", 0, m_Fuss));
                Assert.Contains("Einbehalt für den Vermieter:", brief);
                Assert.Matches("200[.,]00 EUR", brief);
                Assert.Matches("600[.,]00 EUR", brief);

                // a deduction in percent goes to the landlord as well
                long k2 = Kto(1000m, "Eta");
                // With the percent flag on, 0.25 × 1000 = 250 goes to the landlord (RZA_WU) and
                // 750 to the tenant.
                c.AusbuchenOhneZinskap(1, c.MU_LoadKonto(k2), new DateTime(2026, 1, 1), new DateTime(2026, 5, 31), true, true, 0.25m, 0, MassA.MsA_MassNoPDF);
                DataRow r = TestDb.Read("SELECT RZA_WU, RZA_Mieter FROM T_KONTEN WHERE KONTO_ID=" + k2).Rows[0];
                Assert.Equal(new[] { 250m, 750m }, new[] { Convert.ToDecimal(r["RZA_WU"]), Convert.ToDecimal(r["RZA_Mieter"]) });
            });
        }

        [Fact]
        public void CreateReport_Erfassung_ShowsCapturedAccount()
        {
            Mkk(c =>
            {
                long k = Kto(900m, "Erfasst");
                TestDb.Exec("UPDATE T_KONTEN SET ValidSince='2026-02-01', LETZTE_BUCH_VORL='2026-02-01', Mietbeginn='2026-03-01' WHERE KONTO_ID=@p0", k);
                long t = TestDb.Exec("INSERT INTO T_TRANS (Typ, KONTO_ID, Datum) VALUES ('M', @p0, NOW())", k);
                // Report row written by hand: type 'I', old balance 0, new 900, target 900, under
                // the 'M' transaction.
                TestDb.Exec("INSERT INTO T_REPORTS (Typ, TRANS_ID, KONTO_ID, KONTONR, GPV_ID, Datum, Jahr, Anzahl, Saldo_alt, Saldo_neu, Kautions_Soll) SELECT 'I', @p0, KONTO_ID, KONTONR, GPV_ID, NOW(), 2026, 1, 0, 900, 900 FROM T_KONTEN WHERE KONTO_ID=@p1", t, k);
                Assert.Equal(0, c.MKK_CreateReport_Erfassung(t, c.MU_LoadKonto(k)));
                Assert.Contains("Erfasst", TestDb.ReportPdf(t));
            });
        }

        [Fact]
        public void AddReports_Steuerbesch_StoresCertificate()
        {
            Mkk(c =>
            {
                long k = Kto(100m, "Steuer");
                long sb = TestDb.Exec("INSERT INTO T_STEUERBESCH (KONTO_ID, Datum, Zeitraum_von, Zeitraum_bis, Zinsaufwand, AGST, SOLI) VALUES (@p0, '2025-12-31', '2025-01-01', '2025-12-31', 10, 2.5, 0.13)", k);
                // Stores the certificate in Original_Doc, carrying the tenant number and the 2,50
                // tax.
                Assert.True(c.MKK_AddReports_Steuerbesch(sb));
                string txt = TestDb.PdfText((byte[])TestDb.Scalar("SELECT Original_Doc FROM T_STEUERBESCH WHERE STEUERBESCH_ID=" + sb));
                Assert.Contains("Mieter-Nr. M" + k, txt);
                Assert.Matches("2[.,]50", txt);
            });
        }

        [Fact]
        public void Mahnungen_WriteExportPayAndReset()
        {
            Mkk(c =>
            {
                // Clears all dunning tables, so the counts only see this test's rows.
                foreach (string t in new[] { "T_MKK_KAUTIONSRATEN", "T_MKK_MAHNUNGEN", "T_MKK_RATEN2MAHN", "T_MKK_MAHNSTUFEN" })
                    TestDb.Exec("DELETE FROM " + t);
                // Two levels, 14 days apart each.
                TestDb.Exec("INSERT INTO T_MKK_MAHNSTUFEN (Mahnstufe, Zeitabstand) VALUES (1, 14), (2, 14)");
                long m1 = Kto(100m, "Mahn1"), m2 = Kto(0m, "Mahn2");
                // m1 owes 300 in January and 300 in February. m2 owes 450 in January and 450 in
                // 2099, which is not yet due.
                TestDb.Exec("INSERT INTO T_MKK_KAUTIONSRATEN (KONTO_ID, SollEinzahlung, SollDatum) VALUES (@p0, 300, '2026-01-01'), (@p0, 300, '2026-02-01'), (@p1, 450, '2026-01-01'), (@p1, 450, '2099-01-01')", m1, m2);

                // At 1 April 2026 the sum due is 300 + 300 + 450 = 1050, over two accounts.
                DataRow sum = c.GetMahnSummen(1, new DateTime(2026, 4, 1)).Rows[0];
                Assert.Equal(2, Convert.ToInt32(sum["Anzahl"]));
                Assert.Equal(1050m, Convert.ToDecimal(sum["SumSoll"]));

                // two accounts, so the instalment links are written for more than one notice
                long tm = c.WriteMahnungen(1, new DateTime(2026, 4, 1), new Dictionary<string, decimal> { { m1.ToString(), 500m }, { m2.ToString(), 450m } });
                Assert.Equal(3, Convert.ToInt32(TestDb.Scalar("SELECT COUNT(*) FROM T_MKK_RATEN2MAHN")));
                Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("SELECT Ermahnt FROM T_KONTEN WHERE KONTO_ID=" + m2)));
                Assert.True(c.WriteMahnungenCSV(tm) > 0);
                // The CSV is filed under the notices' transaction with a name starting MS1_; each
                // row holds the tenant number and the level.
                string csv = System.Text.Encoding.UTF8.GetString((byte[])TestDb.Scalar("SELECT Data FROM T_REPORTFILES WHERE Datei LIKE 'MS1_%' AND TRANS_ID=" + tm));
                Assert.Contains("M" + m1 + ";1;", csv);
                Assert.Contains("Mahn2", csv);
                Assert.Equal(2, Convert.ToInt32(c.GetOffeneMahnSummen(1).Rows[0]["Anzahl"]));

                // paid exactly the sum due (2 × 300)
                TestDb.Exec("UPDATE T_KONTEN SET SALDO=600 WHERE KONTO_ID=@p0", m1);
                Assert.Equal(1, Convert.ToInt32(c.GetBezahltMahnSummen(1).Rows[0]["Anzahl"]));
                Assert.True(c.ResetMahnungen(1));
                Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("SELECT Offen FROM T_MKK_MAHNUNGEN WHERE KONTO_ID=" + m1)));

                // level 2 for the notice still open, once its interval has passed
                DataRow sum2 = c.GetMahnSummen(2, CU_GV.Now.AddDays(30)).Rows[0];
                Assert.Equal(1, Convert.ToInt32(sum2["Anzahl"]));
                Assert.Equal(450m, Convert.ToDecimal(sum2["SumSoll"]));
            });
        }

        [Fact]
        public void MoveURNr_WritesTransactionAndReport()
        {
            Mkk(c =>
            {
                // Called with null arguments, count 2 and sum 500; the transaction it writes is
                // typed '0'.
                Assert.True(c.MKK_MoveURNr(null, null, null, null, 2, 500m));
                long t = c.TRANS_ID;
                Assert.Equal("0", TestDb.Scalar("SELECT Typ FROM T_TRANS WHERE TRANS_ID=" + t).ToString());
                Assert.Equal(0, c.CreateReport_MKK_MoveURNr(2, 500m, "GPV-Alt", "GPV-Neu"));
                string txt = TestDb.ReportPdf(t);
                Assert.Contains("GPV-Alt", txt);
                Assert.Contains("GPV-Neu", txt);
            });
        }

        [Fact]
        public void KontoLoeschen_ClosesEmptyAccountOnly()
        {
            Mkk(c =>
            {
                long k = Kto(0m, "Leer"), voll = Kto(10m, "Voll");
                // A zero-balance account ends with Status 0, StatusClosed 1 and one 'L' report
                // row.
                Assert.True(c.MKK_KontoLoeschen(k));
                long t = c.TRANS_ID;
                Assert.Equal("01", TestDb.Scalar("SELECT CONCAT(Status, StatusClosed) FROM T_KONTEN WHERE KONTO_ID=" + k).ToString());
                Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("SELECT COUNT(*) FROM T_REPORTS WHERE Typ='L' AND KONTO_ID=" + k)));
                Assert.Equal(0, c.MKK_CreateReport_Loeschen(t, k));
                // The report lists the holder as name, comma, first name.
                Assert.Contains("Leer, Erika", TestDb.ReportPdf(t));

                // A nonzero balance is refused, and deleting k a second time is refused as well.
                Assert.Contains("nicht 0,00", Assert.ThrowsAny<Exception>(() => c.MKK_KontoLoeschen(voll)).Message);
                Assert.Contains("bereits gelöscht", Assert.ThrowsAny<Exception>(() => c.MKK_KontoLoeschen(k)).Message);
            });
        }

        [Fact]
        public void TransID_KontenLoeschen_DeletesImportedAccounts()
        {
            Mkk(c =>
            {
                long import = TestDb.Exec("INSERT INTO T_TRANS (Typ, Datum) VALUES ('I', NOW())");
                long k = Kto(0m, "Import");
                TestDb.Exec("UPDATE T_KONTEN SET TRANS_ID_Import=@p0 WHERE KONTO_ID=@p1", import, k);
                int kts = 0, nts = 0, pers = 0, ohne = 0;
                // Returns the deleted rows, which the report document then takes; counts are one
                // account and one person.
                DataTable dt = c.MKK_TransID_KontenLoeschen(import, ref kts, ref nts, ref pers, ref ohne);
                Assert.Equal(1, kts);
                Assert.Equal(1, pers);
                Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("SELECT COUNT(*) FROM T_KONTEN WHERE KONTO_ID=" + k)));
                Assert.Contains("M" + k, Text(c.MKK_CreateReport_ImportLoeschen_PDFDoc(import, dt)));
            });
        }

        [Fact]
        public void JahresInventar_ListsDepositsAndPayouts()
        {
            Mkk(c =>
            {
                long k = Kto(0m, "Inventar");
                Einzahlen(c, k, 300m, Guid.NewGuid().ToString());
                Typ(BuchungTyp.ManuallyTransferOrder, "Auszahlung manuell");
                c.Buchung_Zahlung(0, BuchungTyp.ManuallyTransferOrder, 0, k, 0, 40m, new DateTime(2026, 4, 1), "Rueckzahlung", Guid.NewGuid().ToString());
                // The statistics controller files under its TRANS_ID, set here to a fresh 'R'
                // transaction.
                long t = CCtrlStatistik.getInstance.TRANS_ID = TestDb.Exec("INSERT INTO T_TRANS (Typ, Datum) VALUES ('R', NOW())");
                Assert.Equal(0, CCtrlStatistik.getInstance.CreateReport_JahresInventar(1, 2026, TestDb.Gpv(k), false));
                string txt = TestDb.ReportPdf(t);
                // For the account's GPV in 2026: one deposit of 300 and one payout of −40.
                Assert.Contains("Einzahlungen\n1\n300,00", txt);
                Assert.Contains("Auszahlungen\n1\n-40,00", txt);
            });
        }

        private static long Bestand(out long gpv)
        {
            // k1 holds 150 against a 300 instalment; k2 holds 900 against 900 and shares k1's GPV.
            // The report transaction is set on the statistics controller and returned.
            long k1 = Kto(150m, "Bestand1"), k2 = Kto(900m, "Bestand2", k1);
            TestDb.Exec("INSERT INTO T_MKK_KAUTIONSRATEN (KONTO_ID, SollEinzahlung, SollDatum) VALUES (@p0, 300, '2026-01-01'), (@p1, 900, '2026-01-01')", k1, k2);
            gpv = TestDb.Gpv(k1);
            CCtrlStatistik.getInstance.TRANS_ID = TestDb.Exec("INSERT INTO T_TRANS (Typ, Datum) VALUES ('R', NOW())");
            return CCtrlStatistik.getInstance.TRANS_ID;
        }

        [Fact]
        public void Kontenbestand_ListsDepositsAndTotals()
        {
            Mkk(c =>
            {
                long gpv, t = Bestand(out gpv);
                Assert.Equal(0, CCtrlStatistik.getInstance.MKK_CreateReport_Kontenbestand(gpv, 2, 2, 0, false, false, false, false));
                string txt = TestDb.ReportPdf(t);
                Assert.Contains("Bestand1", txt);
                // 1.050,00 = 150 + 900, and −750,00 is that total less the two deposit targets of
                // 900 each.
                Assert.Contains("1.050,00", txt);
                Assert.Contains("-750,00", txt);
            });
        }

        [Fact]
        public void Kontenbestand2_ListsByPropertyManager()
        {
            Mkk(c =>
            {
                long gpv, t = Bestand(out gpv);
                Assert.Equal(0, CCtrlStatistik.getInstance.MKK_CreateReport_Kontenbestand2(gpv, 2, 2, 0, false, false, false));
                string txt = TestDb.ReportPdf(t);
                Assert.Contains("Bestand2, Erika", txt);
                // 1.800,00 is the two deposit targets of 900 added up.
                Assert.Contains("1.800,00", txt);
            });
        }

        [Fact]
        public void Rueckstandsliste_ShowsArrearsOnly()
        {
            Mkk(c =>
            {
                long gpv, t = Bestand(out gpv);
                // On 1 June k1 is 150 short of its 300, hence −150; k2 has paid its 900 and is not
                // listed.
                Assert.Equal(0, CCtrlStatistik.getInstance.MKK_CreateReport_Rueckstandsliste(new DateTime(2026, 6, 1), gpv, 2, 2, 0, false, false));
                string txt = TestDb.ReportPdf(t);
                Assert.Contains("Bestand1", txt);
                Assert.DoesNotContain("Bestand2", txt);
                Assert.Contains("-150,00", txt);
            });
        }
    }
}
