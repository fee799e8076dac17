/*
 * Builds closed PDF documents for deposit accounts through the CU_PdfDoc and CU_Pdf_Table wrappers
 * over iTextSharp: a customer settlement listing the account's supplements with running balances
 * and tax notes, a manual account-capture report, and deletion reports for one account or for a
 * table of imported accounts. Every builder returns null when DisableReports is set; otherwise it
 * records its kind in the shared myReportMode field, creates and opens a document with title,
 * optional customer logo, place and Windows login, adds paragraphs and tables, closes it and
 * returns it. The two int wrappers pass a non-null document to Report_SaveShow_PDF with the
 * transaction id and report -1 for null. Builders log failures with their stack trace, then
 * rethrow a new Exception carrying only the message. The CCtrlStatistik singleton supplies logo
 * settings, the accounting report path and the signature block for three of the reports.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using SBUL_BusinessLogic;

using iTextSharp.text;
using iTextSharp.text.pdf;

using ZenmeVio;

namespace TelraRa
{
    public partial class CCtrlKonto : CCtrlReport
    {
        //################################# public functions
        public CU_PdfDoc MKK_CreateReport_Kunde_PDFDoc(CKonto konto, C_Factors summen)
        {
            // Callers must expect null here, since no document is built at all while reports are
            // switched off.
            if (DisableReports) { return null; };

            try
            {
                CU_Logging.Log(U_LogType.ULOG_STATION, "Report 'Kunde' erstellen", string.Empty, string.Empty);
                // myReportMode is shared by all report builders of this class, so it reflects
                // whichever report was started last.
                myReportMode = ReportMode.RM_AufKunde;

                var _ = CCtrlStatistik.getInstance;

                string kontoID = konto.KontoNr;
                // The name has no directory part, unlike the capture report, which builds a full
                // path. Example: KontoNr "4711", Konto_ID 12 and m_sTemplate "A" give
                // "4711_KID12_AKunde.pdf".
                String filename = String.Format("{0}_KID{1}_{2}Kunde.pdf", kontoID, konto.Konto_ID, m_sTemplate);
                string title = CU_GV.KundenName + " - Kontoauflösung";
                string kundenOrt = CU_GV.KundenOrt;
                string kuLogo = "";
                // The logo path is passed only when printing is enabled, the path is non-empty and
                // the file exists; in every other case an empty string goes to the document.
                if (PrintKundenLogo && KundenLogo.Length > 0 && File.Exists(KundenLogo))
                {
                    kuLogo = KundenLogo;
                }

                // Nachträge nach konto_id holen
                konto.Nachtraege = CBuloKonto.ReadNachtraege(0, konto.Konto_ID);

                // The inner catch prefixes "Report Kunde" and a line break to the message; the
                // outer catch then logs and rethrows it, so callers see the prefixed text.
                try
                {
                    // neues PDF
                    // Header
                    CU_PdfDoc doc = new CU_PdfDoc(filename, title, kuLogo, 80, kundenOrt, SCUser.CUser.getInstance.WinLogin);
                    // The document must be opened before anything is added to doc.Doc, and it
                    // stays open until Close near the end of this block.
                    doc.Open();

                    // The base font is created with the CP1252 encoding and not embedded; CP1252
                    // covers the German umlauts used in the fixed texts.
                    BaseFont bfont = BaseFont.CreateFont(doc.BFName, BaseFont.CP1252, false);
                    Font bFont_bld = new Font(bfont, 11, Font.BOLD);
                    // Style flags are combined by adding them, which works because UNDERLINE and
                    // BOLD are separate bit values.
                    Font bFont_bldu = new Font(bfont, 11, (int)Font.UNDERLINE + (int)Font.BOLD);
                    Font smFont_bldu = new Font(bfont, 10, (int)Font.UNDERLINE + (int)Font.BOLD);
                    Font smFont = new Font(bfont, 10, Font.NORMAL);

                    doc.FontSize = 11;
                    doc.FontAttr = 1;  // fett
                    doc.PadTop = 5;
                    doc.PadBottom = 5;
                    doc.PadLeft = 0;
                    doc.PadRight = 5;
                    doc.Border = 0;

                    // Person fields go through ToString, so a DBNull NAMENSERW prints as an empty
                    // string instead of failing; 40 is the paragraph leading.
                    doc.Doc.Add(new Paragraph(40, string.Format("{0} {1}          {2}", konto.Vorname.Trim(), konto.Name.Trim(), konto.Person["NAMENSERW"].ToString().Trim()), bFont_bld));
                    doc.Doc.Add(new Paragraph(40, "Kautionskontoabrechnung", bFont_bldu));

                    // Mieter Angaben

                    CU_Pdf_Table tPM = new CU_Pdf_Table(90, 0, 10);
                    tPM.SetPadding(0, 5, 5, 5);
                    tPM.AddColumn(1, 0, 10);
                    tPM.AddColumn(2, 0, 10);

                    // sNSaldo, KontoSaldo and sBulBLg are reused for several rows and notes
                    // further down.
                    string sNSaldo = string.Empty;
                    string KontoSaldo;
                    string sBulBLg;
                    tPM.AddRow(new string[] { "Mieternummer", konto.Konto["MieterNr"].ToString().Trim() });
                    doc.Doc.Add(tPM.Table);

                    doc.Doc.Add(new Paragraph(30f, "Dokumentation der Nachträge (Saldenverlauf)", smFont_bldu));

                    CU_Pdf_Table tPMM = new CU_Pdf_Table(100, 0, 20);
                    tPMM.AddColumn(1.5f, 0, 10);
                    tPMM.AddColumn(3.5f, 0, 10);
                    // The five columns match the five header cells below; each AddRow must supply
                    // exactly this many strings.
                    tPMM.AddColumn(1.5f, 2, 10);
                    tPMM.AddColumn(1, 1, 10);
                    tPMM.AddColumn(1.5f, 2, 10);

                    tPMM.SetPadding(5, 2, 5, 5);
                    tPMM.Background = Color.LIGHT_GRAY;
                    // Background is kept as state on the table, so it is set to gray just for the
                    // header row and reset to white before the data rows.
                    tPMM.AddRow(new string[] { "Buchungstag", "Text", "Umsatz", "Währung", "Guthaben" }, 10, 1);
                    tPMM.Background = Color.WHITE;

                    // First pass: find the index of the first and the last supplement whose text
                    // code is "X8" or "X9". Both stay -1 when there is none. Example: codes X8 at
                    // rows 3 and 4 and X9 at row 7 give begin 3 and end 7.
                    int cEinlaufbegin = -1;
                    int cEinlaufend = -1;
                    for (int z = 0; z < konto.Nachtraege.Rows.Count; z++)
                    {
                        DataRow row = konto.Nachtraege.Rows[z];
                        // Rows with a DBNull text code are skipped here, because ToString on
                        // DBNull would give an empty string that never matches.
                        if (row["NACHTRAGS_TEXTZ"] != DBNull.Value)
                        {
                            if (row["NACHTRAGS_TEXTZ"].ToString() == "X8" || row["NACHTRAGS_TEXTZ"].ToString() == "X9")
                            {
                                if (cEinlaufbegin < 0)
                                {
                                    cEinlaufbegin = z;
                                }
                                cEinlaufend = z;
                            }
                        }
                    }

                    for (int z = 0; z < konto.Nachtraege.Rows.Count; z++)
                    {
                        DataRow row = konto.Nachtraege.Rows[z];
                        // A balance is printed only when it is present and at least 0.01, or when
                        // this is the last row; zero, negative or sub-cent balances on earlier
                        // rows print "0,00". Example: 0.004 on row 2 of 5 prints "0,00".
                        if ((row["KontoSaldo"] != DBNull.Value && 
                            Convert.ToDecimal(row["KontoSaldo"]) >= ((decimal)1/(decimal)100)) ||
                            z == konto.Nachtraege.Rows.Count - 1)
                        {
                            sNSaldo
                                = string.Format("{0}", CU_GV.ToCurrency(Convert.ToDecimal(row["KontoSaldo"])));
                        }
                        else
                        {
                            sNSaldo = "0,00";
                        }
                        // iFlags marks the first X8/X9 row with 1 and the last with 2; when a
                        // single such row exists it is both and gets 3. Every other row passes 0.
                        int iFlags = 0;
                        if (z == cEinlaufbegin)
                        {
                            iFlags += 1;
                        }
                        if (z == cEinlaufend)
                        {
                            iFlags += 2;
                        }
                        // Each DBNull field becomes an empty cell; the date uses the current
                        // culture's short format and the text code is replaced by its looked-up
                        // description.
                        tPMM.AddRow(new string[]
                        {
                            row["BUCHUNGS_TAG"] == DBNull.Value ? "" : Convert.ToDateTime(row["BUCHUNGS_TAG"]).ToShortDateString(),
                            row["NACHTRAGS_TEXTZ"] == DBNull.Value ? "" : CBuLoStD.GetNTTextByTEXTZ(row["NACHTRAGS_TEXTZ"].ToString()),
                            row["NACHTRAGS_BETRAG"] == DBNull.Value ? "" : string.Format("{0}", CU_GV.ToCurrency(Convert.ToDecimal(row["NACHTRAGS_BETRAG"]))),
                            row["WAEHRUNGS_SCHL"] == DBNull.Value ? "" : row["WAEHRUNGS_SCHL"].ToString(),
                            sNSaldo}, 10, 0, iFlags);
                        if (z > 0 && z % 25 == 0)
                        {
                            doc.Doc.NewPage();
                        };
                    }
                    // The table is added only after all rows are collected, so it appears below
                    // the "Saldenverlauf" heading in one piece.
                    doc.Doc.Add(tPMM.Table);
                    // The payout total is the absolute value of the last supplement's amount,
                    // always labelled EUR; a DBNull amount leaves the figure empty. With no
                    // supplement rows, indexing Count-1 throws and the report fails through the
                    // catch blocks. Example: -1250.50 is shown as ToCurrency(1250.50).
                    KontoSaldo = string.Format("Auszahlungsbetrag gesamt: {0} {1}", "EUR",
                        konto.Nachtraege.Rows[konto.Nachtraege.Rows.Count - 1]["NACHTRAGS_BETRAG"] == DBNull.Value
                            ? ""
                            : CU_GV.ToCurrency(Math.Abs(Convert.ToDecimal(konto.Nachtraege.Rows[konto.Nachtraege.Rows.Count - 1]["NACHTRAGS_BETRAG"]))));
                    doc.Doc.Add(new Paragraph(20, KontoSaldo, bFont_bld));

                    CU_Pdf_Table tMWU = new CU_Pdf_Table(100, 1, 20);
                    // Both payout shares are converted directly from the account row, so a DBNull
                    // value here ends the report with an exception.
                    Decimal deRZAMieter = Convert.ToDecimal(konto.Konto["RZA_Mieter"]);
                    Decimal deRZAWU = Convert.ToDecimal(konto.Konto["RZA_WU"]);

                    tMWU.AddColumn(1.2f, 0, 10);
                    tMWU.AddColumn(1.5f, 0, 10);
                    tMWU.AddColumn(1.5f, 0, 10);
                    tMWU.SetPadding(5, 2, 5, 5);
                    tMWU.Background = Color.LIGHT_GRAY;
                    tMWU.AddRow(new string[] { "Auszahlung an:", "Mieter", "WU" }, 10, 1);
                    tMWU.Background = Color.WHITE;

                    tMWU.SetPadding(5, 5, 5, 0);
                    // The value row gets a wider bottom padding of 0 removed and a larger font
                    // size 11; its first cell stays empty under the "Auszahlung an:" label.
                    tMWU.AddRow(new string[] { "", CU_GV.ToCurrency(deRZAMieter) + " €", CU_GV.ToCurrency(deRZAWU) + " €" }, 11, 1);
                    doc.Doc.Add(tMWU.Table);

                    // Tax status note, at most one: NSP wins when feature 2100 is also active,
                    // then NVB, then a FSA order with a tax id. If NSP is set but feature 2100 is
                    // off, the NVB and FSA checks are still tried.
                    if (SCUser.CCustomerCtrl.getInstance.HasFeature(2000))
                    {
                        sBulBLg = "";
                        if (SCUser.CCustomerCtrl.getInstance.HasFeature(2100)
                            && konto.Person["NSP"] != DBNull.Value && Convert.ToBoolean(konto.Person["NSP"]))
                        {
                            sBulBLg = "Der Mieter ist als allgemein beschränkt steuerpflichtige Person gekennzeichnet.";
                        }
                        else if (konto.Person["NVB"] != DBNull.Value && Convert.ToBoolean(konto.Person["NVB"]))
                        {
                            sBulBLg = "Eine Nicht-Veranlagungsbescheinigung liegt vor.";
                        }
                        else if (konto.Person["FSA"] != DBNull.Value && Convert.ToBoolean(konto.Person["FSA"])
                            && konto.Person["Steuer_IdNr"] != DBNull.Value && konto.Person["Steuer_IdNr"].ToString().Length > 0)
                        {
                            // The allowance used is the absolute difference of the old and new
                            // FFSB sums. Example: alt 801 and neu 500 give 301, printed only if
                            // FSA_Datum is present; a difference of 0 prints nothing.
                            Decimal ded = Math.Abs(summen.FFSB_alt - summen.FFSB_neu);
                            if (ded > 0.0m && konto.Person["FSA_Datum"] != DBNull.Value)
                            {
                                sBulBLg = string.Format("Ein Freistellungs-Auftrag (vom {0}) in Höhe von {1} € wurde berücksichtigt.",
                                    Convert.ToDateTime(konto.Person["FSA_Datum"]).ToShortDateString(),
                                    ZenmeVio.CU_GV.ToCurrency(ded));
                            }
                        }
                        // An empty text means no branch applied, and no paragraph is added.
                        if (sBulBLg.Length > 0)
                        {
                            doc.Doc.Add(new Paragraph(20, sBulBLg, smFont));
                        }
                    }
                    if (SCUser.CCustomerCtrl.getInstance.HasFeature(3100))
                    {
                        // The note appears only when at least one of the three tax credit sums is
                        // positive, and names summen.LastYear as the last calculated year.
                        if (summen.AGST_G > 0 || summen.SOLI_G > 0 || summen.KIST_G > 0)
                        {
                            sBulBLg = string.Format("Gutschriften zu Steuerabzügen wurden bis einschließlich {0} berechnet.", summen.LastYear);
                            doc.Doc.Add(new Paragraph(20, sBulBLg, smFont));
                        }
                    }
                    if (SCUser.CCustomerCtrl.getInstance.HasFeature(3000) && !GVars.getInstance.UseKistam)
                    {
                        sBulBLg = "";
                        // All three person flags must be present and both NVB and NSP false; the
                        // format then inserts either nothing or "nicht " into the sentence.
                        if (konto.Person["NVB"] != DBNull.Value && konto.Person["NSP"] != DBNull.Value
                            && konto.Person["Einbehalt_KIST"] != DBNull.Value
                            && !Convert.ToBoolean(konto.Person["NVB"]) && !Convert.ToBoolean(konto.Person["NSP"]))
                        {
                            sBulBLg = string.Format("Ein Antrag auf Einbehalt von Kirchensteuer liegt {0}vor.",
                                    (Convert.ToBoolean(konto.Person["Einbehalt_KIST"]) ? "" : "nicht "));
                        }
                        if (sBulBLg.Length > 0)
                        {
                            doc.Doc.Add(new Paragraph(20, sBulBLg, smFont));
                        }
                    }
                    // This closing line is added to every customer report, regardless of features.
                    sBulBLg = "Dieser Ausdruck wurde maschinell erstellt und muss nicht unterschrieben werden.";
                    doc.Doc.Add(new Paragraph(20, sBulBLg, smFont));

                    // The document is closed before it is returned; saving or showing it is left
                    // to the caller.
                    doc.Close();
                    return doc;
                }
                catch (Exception ex)
                {
                    // Datei konnte nicht erstellt werden
                    throw new Exception("Report Kunde\n" + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // The stack trace is only logged here; the rethrown exception carries the message
                // alone and a new stack.
                CU_Logging.Log(U_LogType.ULOG_ERROR, "Report Kunde", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns 0 both when reports are disabled and after the document has been saved or shown;
        /// -1 means the builder returned null.
        /// </summary>
        public int MKK_CreateReport_Erfassung(long transID, CKonto konto)
        {
            if (DisableReports) { return 0; };
            try
            {
                CU_PdfDoc doc = MKK_CreateReport_Erfassung_PDFDoc(konto);
                if (doc != null)
                {
                    Report_SaveShow_PDF(doc, true, transID);
                    return 0;
                }
                return -1;
            }
            catch (Exception ex)
            {
                // Rethrows with only the message, so the original exception type is not passed on.
                throw new Exception(ex.Message);
            }
        }

        public CU_PdfDoc MKK_CreateReport_Erfassung_PDFDoc(CKonto konto)
        {
            if (DisableReports) { return null; };
            try
            {
                myReportMode = ReportMode.RM_Erfassung;

                // The statistics singleton provides the report path, the logo settings and the
                // signature block used below.
                var _ = CCtrlStatistik.getInstance;
                DataTable dtSS = CBuLoStatistik.GetRepErfassung(konto.Konto_ID);
                // A null result stops the report with a readable message; an empty table would
                // instead fail on Rows[0] below.
                if (dtSS == null)
                {
                    throw new Exception("Erfasstes Konto nicht in Reporttabelle gefunden");
                }
                DataRow rowSS = dtSS.Rows[0];

                CU_Logging.Log(U_LogType.ULOG_STATION, "Report 'Erfassung' erstellen", string.Empty, string.Empty);

                string kontoID = konto.KontoNr;
                // Full path under the accounting report folder, one fixed name per account.
                // Example: KontoNr "4711", Konto_ID 12 give
                // "<PathReportsBuchhaltung>\4711_KID12_RKME.pdf", so a second capture report for
                // the account targets the same path.
                String reportfile = String.Format("{0}\\{1}_KID{2}_RKME.pdf", _.PathReportsBuchhaltung, kontoID, konto.Konto_ID);
                string title = CU_GV.KundenName + " - Erfassungsbericht";

                string kuLogo = "";
                // Unlike the customer report, the logo settings come from the statistics
                // singleton, not from this class's own properties.
                if (_.PrintKundenLogo && _.KundenLogo.Length > 0 && File.Exists(_.KundenLogo))
                {
                    kuLogo = _.KundenLogo;
                }
                string kundenOrt = CU_GV.KundenOrt;

                CU_PdfDoc doc = new CU_PdfDoc(reportfile, title, kuLogo, 80, kundenOrt, SCUser.CUser.getInstance.WinLogin);
                doc.Open();

                BaseFont bfont = BaseFont.CreateFont(doc.BFName, BaseFont.CP1252, false);
                Font bFont_bldu = new Font(bfont, 11, (int)Font.UNDERLINE + (int)Font.BOLD);
                Font smFont = new Font(bfont, 10, Font.NORMAL);

                // The heading is added before the document defaults below are set.
                doc.Doc.Add(new Paragraph(30, "Manuelle Konto-Erfassung", bFont_bldu));

                doc.FontSize = 11;
                doc.FontAttr = 0;  // nicht fett
                doc.PadTop = 5;
                doc.PadBottom = 0;
                doc.PadLeft = 0;
                doc.PadRight = 5;
                doc.Border = 0;

                CU_Pdf_Table t = new CU_Pdf_Table(90, 1, 10);
                t.SetPadding(0, 5, 5, 5);
                t.AddColumn(1, 0, 10);
                t.AddColumn(2, 0, 10);

                string sAusgabe = string.Empty;
                string sName = string.Empty;

                // With user control active and a non-blank user name, the entry reads "Name,
                // Vorname", the comma only when a first name exists; otherwise the account's
                // ChangedBy value is shown.
                if (SCUser.CUser.UsrCtrlActivated && SCUser.CUser.getInstance.Name.Trim().Length > 0)
                {
                    sAusgabe = SCUser.CUser.getInstance.Name;
                    if (SCUser.CUser.getInstance.Vorname.Trim().Length > 0)
                    {
                        sAusgabe = sAusgabe + ", ";
                        sAusgabe = sAusgabe + SCUser.CUser.getInstance.Vorname;
                    }
                }
                else
                {
                    sAusgabe = konto.Konto["ChangedBy"].ToString();
                }


                t.SetPadding(0, 10, 5, 0);
                t.AddRow(new string[] { "Erfasst von:", sAusgabe });
                t.AddRow(new string[] { "Datum:", Convert.ToDateTime(konto.Konto["ValidSince"]).ToShortDateString() });

                // SetPadding is kept on the table, so section headings get a top padding of 20 and
                // the following data rows are set back to 10.
                t.SetPadding(0, 20, 5, 0);
                t.AddRow(new string[] { "Personendaten" }, 10, 1);

                t.SetPadding(0, 10, 5, 0);
                t.AddRow(new string[] { "Personennummer:", konto.Person["PERSONEN_NR"].ToString() });

                // Shown as "NAME, VORNAME" when a first name exists, or just the trimmed surname.
                sName = konto.Person["NAME"].ToString().Trim();
                if (konto.Person["VORNAME"].ToString().Trim().Length > 0)
                {
                    sName = sName + ", " + konto.Person["VORNAME"].ToString().Trim();
                }
                t.AddRow(new string[] { "Name:", sName });

                t.SetPadding(0, 20, 5, 0); 
                t.AddRow(new string[] { "Kontodaten" }, 10, 1);


                t.SetPadding(0, 10, 5, 0);
                t.AddRow(new string[] { "Kontonummer:", konto.Konto["KONTONR"].ToString() });

                // The label and value depend on which of AKTIONS_NAME and NR_ZUSATZ are filled:
                // both give "Aktion (Zusatz): name (zusatz)", one gives "Aktion: name" or "Zusatz:
                // zusatz", neither adds no row.
                if (SCUser.CCustomerCtrl.getInstance.HasFeature(3200)
                    && GVars.getInstance.NummernZusatz)
                {
                    sAusgabe = string.Empty;
                    string aktion = "";
                    if (konto.Konto["AKTIONS_NAME"] != DBNull.Value)
                    {
                        aktion = konto.Konto["AKTIONS_NAME"].ToString().Trim();
                    }
                    string zusatz = "";
                    if (konto.Konto["NR_ZUSATZ"] != DBNull.Value)
                    {
                        zusatz = konto.Konto["NR_ZUSATZ"].ToString().Trim();
                    }
                    if (aktion.Length > 0)
                    {
                        sAusgabe = "Aktion";
                        sName = aktion;
                        if (zusatz.Length > 0)
                        {
                            sAusgabe += " (Zusatz)";
                            sName = sName + " (" + zusatz + ")";
                        }
                    }
                    else if (zusatz.Length > 0)
                    {
                        sAusgabe = "Zusatz";
                        sName = zusatz;
                    }

                    if (sAusgabe.Length > 0)
                    {
                        t.AddRow(new string[] { sAusgabe + ":", sName });
                    }

                    // Action date and balance are shown only when both are present; a zero balance
                    // shows just the date.
                    if (
                        konto.Konto["AKTIONS_SALDO"] != DBNull.Value
                        && konto.Konto["AKTIONS_DATUM"] != DBNull.Value
                        )
                    {
                        decimal de = Convert.ToDecimal(konto.Konto["AKTIONS_SALDO"]);
                        DateTime da = Convert.ToDateTime(konto.Konto["AKTIONS_DATUM"]);

                        t.AddRow(new string[] { "Aktionsdatum:", da.ToShortDateString() });

                        if (de != 0)
                        {
                            // The currency label follows the action date: before 1 January 2002 it
                            // is DM, from then on EUR. Example: 15.12.2001 prints "DM".
                            t.AddRow(new string[] { "Aktionssaldo:", string.Format("{0} {1}", CU_GV.ToCurrency(de), da < new DateTime(2002, 1, 1) ? "DM" : "EUR") });
                        }
                    }
                }

                sName = konto.Konto["ALTEKONTONR"].ToString().Trim();
                // An empty old account number or the value "0" means there is none, and the row is
                // left out.
                if (sName.Length > 0 && sName != "0")
                {
                    t.AddRow(new string[] { "Alte Kontonummer:", sName } );
                }

                // Shows the account type's display name with its technical name in brackets, both
                // from the GPV row.
                t.AddRow(new string[] { "Kontoart:", string.Format("{0} ({1})",
                    CCtrlStD.GetGPVNamefromTechName(konto.GPV["TechName"].ToString().Trim()), 
                    konto.GPV["TechName"].ToString().Trim())});

                DateTime dt;
                // For equity accounts the collection date is 31 December of Eigenkapital_Jahr.
                // Example: 2019 gives 31.12.2019 in the current short date format.
                if (konto.Konto["Eigenkapital"] != DBNull.Value && Convert.ToBoolean(konto.Konto["Eigenkapital"]))
                {
                    int iYear = Convert.ToInt32(konto.Konto["Eigenkapital_Jahr"]);
                    dt = new DateTime(iYear, 12, 31);
                    t.AddRow(new string[] { "Vereinnahmung:", dt.ToShortDateString() });
                }

                // The opening date is taken from LETZTE_BUCH_VORL; dt is reused here after the
                // equity branch.
                dt = Convert.ToDateTime(konto.Konto["LETZTE_BUCH_VORL"]);

                t.AddRow(new string[] { "Kontoeröffnung:", dt.ToShortDateString() });
                // The book balance uses the currency code stored with it, while the deposit amount
                // is always labelled EUR.
                t.AddRow(new string[] { "Buchsaldo:", CU_GV.ToCurrency(Convert.ToDecimal(konto.Konto["BUCHSALDO"])) + " " + konto.Konto["BUCHSALDO_W"].ToString() });
                t.AddRow(new string[] { "Kautionshöhe:", CU_GV.ToCurrency(Convert.ToDecimal(konto.Konto["Kautions_Soll"])) + " EUR" });
                t.AddRow(new string[] { "Mietbeginn:",  Convert.ToDateTime(konto.Konto["Mietbeginn"]).ToShortDateString() });

                doc.Doc.Add(t.Table);

                // Unterschrift
                _.Unterschriften_PDF(doc, UZeile.Erstellt | UZeile.Geprueft);

                // Closing comes after the signature block so that it is part of the finished
                // document.
                doc.Close();
                return doc;
            }
            catch (Exception ex)
            {
                // Datei konnte nicht erstellt werden
                CU_Logging.Log(U_LogType.ULOG_ERROR, "Report Erfassung: ", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns 0 when reports are disabled or the document was saved or shown, and -1 when no
        /// account row was found for kontoID.
        /// </summary>
        public int MKK_CreateReport_Loeschen(long transID, long kontoID)
        {
            if (DisableReports) { return 0; };
            try
            {
                CU_PdfDoc doc = MKK_CreateReport_Loeschen_PDFDoc(transID, kontoID);

                if (doc != null)
                {
                    Report_SaveShow_PDF(doc, true, transID);
                    return 0;
                }
                return -1;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public CU_PdfDoc MKK_CreateReport_Loeschen_PDFDoc(long transID, long kontoID)
        {
            if (DisableReports) { return null; };

            try
            {
                CU_Logging.Log(U_LogType.ULOG_STATION, "Report 'Loeschen' erstellen", string.Empty, string.Empty);
                myReportMode = ReportMode.RM_Loeschen;

                // konto lesen
                DataTable konto = ZenmeVio.DBGet.getAllfromTableWhereValeqVal("T_KONTEN", "KONTO_ID", kontoID);
                // A missing or empty result returns null without creating a file; the wrapper
                // above turns this into -1.
                if (konto == null || konto.Rows.Count == 0)
                {
                    return null;
                }

                var _ = CCtrlStatistik.getInstance;

                DateTime dt = ZenmeVio.CU_GV.Now;
                // The timestamp from DateForFilename is part of the name, so deletion reports for
                // the same account are told apart by creation time.
                String outfile = String.Format("KDel_KID{0}_{1}.pdf", kontoID, ZenmeVio.CU_GV.DateForFilename(dt));
                string title = CU_GV.KundenName + " - Report Kontolöschung";

                string kuLogo = "";
                if (_.PrintKundenLogo && _.KundenLogo.Length > 0 && File.Exists(_.KundenLogo))
                {
                    kuLogo = _.KundenLogo;
                }
                string kundenOrt = CU_GV.KundenOrt;

                CU_PdfDoc doc = new CU_PdfDoc(outfile, title, kuLogo, 80, kundenOrt, SCUser.CUser.getInstance.WinLogin);
                doc.Open();

                BaseFont bfont = BaseFont.CreateFont(doc.BFName, BaseFont.CP1252, false);
                Font smFont_bld = new Font(bfont, 11, Font.BOLD);
                Font smFont_bldu = new Font(bfont, 11, (int)Font.UNDERLINE + (int)Font.BOLD);
                Font smFont = new Font(bfont, 11, Font.NORMAL);
                Font smFonts = new Font(bfont, 10, Font.NORMAL);

                doc.Doc.Add(new Paragraph(20, "Löschung von Kautionskonto", smFont_bldu));

                doc.FontSize = 11;
                doc.FontAttr = 0;
                doc.PadTop = 5;
                doc.PadBottom = 0;
                doc.PadLeft = 0;
                doc.PadRight = 5;
                doc.Border = 0;

                CU_Pdf_Table tMK = new CU_Pdf_Table(100, 0, 10);
                tMK.SetPadding(0, 5, 5, 5);
                tMK.AddColumn(1, 0, 10);
                tMK.AddColumn(2, 0, 10);
                // This report names the executing user by Windows login, not by the display name
                // used in the capture report.
                tMK.AddRow(new string[] { "Ausgeführt von", SCUser.CUser.getInstance.WinLogin } );
                doc.Doc.Add(tMK.Table);

                string sText;
                // Empty tables return earlier, so reaching this branch means exactly one row and
                // the singular sentence fits.
                if (konto.Rows.Count < 2)
                {
                    sText = "Es wurde 1 Konto gelöscht.";
                }
                else
                {
                    sText = string.Format("Es wurden {0} Konten gelöscht.", konto.Rows.Count);
                }
                doc.Doc.Add(new Paragraph(20, sText));

                // Listheader
                CU_Pdf_Table tMKL = new CU_Pdf_Table(100, 1, 20);
                tMKL.AddColumn(1.5f, 0, 10);
                tMKL.AddColumn(0.5f, 0, 10);
                tMKL.AddColumn(2, 0, 10);
                tMKL.AddColumn(4, 0, 10);

                tMKL.SetPadding(5, 2, 5, 5);
                tMKL.Background = Color.LIGHT_GRAY;
                // The empty second header cell sits over the NR_ZUSATZ column; 8 is passed as the
                // row flag for the header only.
                tMKL.AddRow(new string[] { "MieterNr", "", "KtoArt", "Name" }, 10, 1, 8);
                tMKL.Background = Color.WHITE;

                // Inhalt
                string mieterNr;  // hier aktuell: Mieternummer
                string nrZusatz;  // hier aktuell: Zusatznummer
                string name;
                string gpvName;

                // One list row per account row; the rows must carry MieterNr, NR_ZUSATZ, GPV_ID
                // and PERSON_ID.
                foreach (DataRow zeile in konto.Rows)
                {
                    mieterNr = zeile["MieterNr"].ToString();
                    nrZusatz = zeile["NR_ZUSATZ"].ToString();
                    name = string.Empty;
                    // GPV_ID and PERSON_ID are converted directly, so a DBNull in either ends the
                    // report through the catch block.
                    gpvName = CBuLoStD.GetTechNamefromGPVID(Convert.ToInt64(zeile["GPV_ID"]));
                    DataTable personenTable = CBuloKonto.ReadPerson(Convert.ToInt64(zeile["PERSON_ID"]), "");
                    // Without a person row the name cell stays empty; otherwise it reads "NAME,
                    // VORNAME", the comma only when a first name exists.
                    if (personenTable != null && personenTable.Rows.Count > 0)
                    {
                        string namenVal = personenTable.Rows[0]["NAME"].ToString();
                        string vornameVal = personenTable.Rows[0]["VORNAME"].ToString();
                        name = namenVal;
                        if (vornameVal.Length > 0)
                        {
                            name = name + ", " + vornameVal;
                        }
                    }

                    tMKL.AddRow(new string[] { mieterNr, nrZusatz, gpvName, name });
                }

                doc.Doc.Add(tMKL.Table);

                // Unterschrift
                _.Unterschriften_PDF(doc, UZeile.Erstellt | UZeile.Geprueft);

                // The signature block is added before closing, as in the capture report.
                doc.Close();
                return doc;
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.ULOG_ERROR, "Report Konten löschen", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }

        }

        /// <summary>
        /// Same layout as the single-account deletion report, but the rows come from the caller's
        /// table, and no wrapper saves or shows the result.
        /// </summary>
        public CU_PdfDoc MKK_CreateReport_ImportLoeschen_PDFDoc(long transID, DataTable dtKonten)
        {
            if (DisableReports) { return null; };

            try
            {
                CU_Logging.Log(U_LogType.ULOG_STATION, "Report 'Import löschen' erstellen", string.Empty, string.Empty);
                myReportMode = ReportMode.RM_Loeschen;

                // konten prüfen
                if (dtKonten == null || dtKonten.Rows.Count == 0)
                {
                    return null;
                }

                var _ = CCtrlStatistik.getInstance;

                DateTime dt = CU_GV.Now;
                // The name uses the transaction id instead of an account id. Example: transID 88
                // gives "KDel_TID88_<timestamp>.pdf".
                String outfile = String.Format("KDel_TID{0}_{1}.pdf", transID, CU_GV.DateForFilename(dt));
                string title = CU_GV.KundenName + " - Report Kontolöschung";

                string kuLogo = "";
                if (_.PrintKundenLogo && _.KundenLogo.Length > 0 && File.Exists(_.KundenLogo))
                {
                    kuLogo = _.KundenLogo;
                }
                string kundenOrt = CU_GV.KundenOrt;

                CU_PdfDoc doc = new CU_PdfDoc(outfile, title, kuLogo, 80, kundenOrt, SCUser.CUser.getInstance.WinLogin);
                doc.Open();

                BaseFont bfont = BaseFont.CreateFont(doc.BFName, BaseFont.CP1252, false);
                Font smFont_bld = new Font(bfont, 11, Font.BOLD);
                Font smFont_bldu = new Font(bfont, 11, (int)Font.UNDERLINE + (int)Font.BOLD);
                Font smFont = new Font(bfont, 11, Font.NORMAL);
                Font smFonts = new Font(bfont, 10, Font.NORMAL);

                doc.Doc.Add(new Paragraph(20, "Löschung von Kautionskonto", smFont_bldu));

                doc.FontSize = 11;
                doc.FontAttr = 0;
                doc.PadTop = 5;
                doc.PadBottom = 0;
                doc.PadLeft = 0;
                doc.PadRight = 5;
                doc.Border = 0;

                CU_Pdf_Table tMK = new CU_Pdf_Table(100, 0, 10);
                tMK.SetPadding(0, 5, 5, 5);
                tMK.AddColumn(1, 0, 10);
                tMK.AddColumn(2, 0, 10);
                tMK.AddRow(new string[] { "Ausgeführt von", SCUser.CUser.getInstance.WinLogin });
                doc.Doc.Add(tMK.Table);

                string sText;
                // Empty tables returned earlier, so fewer than 2 rows here means exactly one.
                if (dtKonten.Rows.Count < 2)
                {
                    sText = "Es wurde 1 Konto gelöscht.";
                }
                else
                {
                    sText = string.Format("Es wurden {0} Konten gelöscht.", dtKonten.Rows.Count);
                }
                doc.Doc.Add(new Paragraph(20, sText));

                // Listheader
                CU_Pdf_Table tMKL = new CU_Pdf_Table(100, 1, 20);
                tMKL.AddColumn(1.5f, 0, 10);
                tMKL.AddColumn(0.5f, 0, 10);
                tMKL.AddColumn(2, 0, 10);
                tMKL.AddColumn(4, 0, 10);

                tMKL.SetPadding(5, 2, 5, 5);
                tMKL.Background = Color.LIGHT_GRAY;
                tMKL.AddRow(new string[] { "MieterNr", "", "KtoArt", "Name" }, 10, 1, 8);
                tMKL.Background = Color.WHITE;

                // Inhalt
                string mieterNr;  // hier aktuell: Mieternummer
                string nrZusatz;  // hier aktuell: Zusatznummer
                string name;
                string gpvName;

                // Each row of dtKonten needs the same columns as in the single-account report:
                // MieterNr, NR_ZUSATZ, GPV_ID and PERSON_ID.
                foreach (DataRow zeile in dtKonten.Rows)
                {
                    mieterNr = zeile["MieterNr"].ToString();
                    nrZusatz = zeile["NR_ZUSATZ"].ToString();
                    name = string.Empty;
                    gpvName = CBuLoStD.GetTechNamefromGPVID(Convert.ToInt64(zeile["GPV_ID"]));
                    // The person is read separately for each row; a missing person leaves the name
                    // cell empty.
                    DataTable personenTable = CBuloKonto.ReadPerson(Convert.ToInt64(zeile["PERSON_ID"]), "");
                    if (personenTable != null && personenTable.Rows.Count > 0)
                    {
                        string namenVal = personenTable.Rows[0]["NAME"].ToString();
                        string vornameVal = personenTable.Rows[0]["VORNAME"].ToString();
                        name = namenVal;
                        if (vornameVal.Length > 0)
                        {
                            name = name + ", " + vornameVal;
                        }
                    }

                    tMKL.AddRow(new string[] { mieterNr, nrZusatz, gpvName, name });
                }

                doc.Doc.Add(tMKL.Table);

                // Unterschrift
                _.Unterschriften_PDF(doc, UZeile.Erstellt | UZeile.Geprueft);

                // The returned document is already closed; the caller decides where it is saved.
                doc.Close();
                return doc;
            }
            catch (Exception ex)
            {
                // Logged under the same caption as the single-account deletion report, then
                // rethrown with only the message.
                CU_Logging.Log(U_LogType.ULOG_ERROR, "Report Konten löschen", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }

        }
    }
} // end namespace TelraRa
