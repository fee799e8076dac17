/*
 * Moves accounts from one product variant (GPV) to another, records each move as report rows,
 * renders PDF summaries, and runs the bulk UEKWandlung, which flags qualifying open accounts as
 * Eigenkapital. GPVUebertragen_All, GPVUebertragen_One and MKK_MoveURNr each draw a fresh
 * transaction ID into the shared TRANS_ID field. CreateReport_MoveGPV and
 * CreateReport_MKK_MoveURNr later pass that same field to Report_SaveShow_PDF, so each PDF is
 * filed under whatever ID the last move left there. UEKWandlung instead hands its ID back through
 * a ref parameter and runs its count check, account update and report rows inside one database
 * transaction. CreateReport_UEKWandlung then rebuilds its PDF from the T_REPORTS rows stored under
 * that ID. Each PDF builder returns null without doing any work when DisableReports is set, and
 * the matching CreateReport wrapper then returns 0.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using iTextSharp.text;
using System.Diagnostics;
using ZenmeVio;
using SBUL_BusinessLogic;

namespace TelraRa
{
    public partial class CCtrlKonto : CCtrlReport
    {
        /// <summary>
        /// GPVUebertragenAll
        /// </summary>
        public bool GPVUebertragen_All(long iGID_old, long iGID_new, int iAnzahlVZ, decimal dBetragVZ, int iAnzahlEK, decimal dBetragEK)
        {
            // Returns true on success; every failure ends in a CU_Exception thrown after the outer
            // catch logs it, so callers never receive false.
            try
            {
                // Resetting first means that if DBC_Trans.Add throws, TRANS_ID holds 0 rather than
                // the ID of an earlier move, so a later report cannot be filed under an old
                // transaction.
                TRANS_ID = 0L;  // Wichtig
                DBC_Trans myDBC_Trans = new DBC_Trans("0");
                // The new ID is assigned and tested in one step; a result of 0 or below aborts
                // before any account is moved.
                if ((TRANS_ID = myDBC_Trans.Add()) <= 0)
                {
                    throw new CU_Exception("Es konnte keine Transaktions-ID vergeben werden");
                }
                // The local copy is what the move call and the report rows receive; the move call
                // right after this relocates all accounts of iGID_old to iGID_new under this ID.
                long lTransID = TRANS_ID;
                // Produktvariante übertragen in T_Konten
                // Produktvariante übertragen in T_UmsKV
                CBuLoStD.MoveGPV_All(lTransID, iGID_old,iGID_new);

                // Nach jedem Update einen Report schreiben
                try
                {
                    // The report rows are written after the move call has returned, so an
                    // exception here is raised with the accounts already moved; the inner catch
                    // adds the "WriteTReports" prefix before the outer catch logs it.
                    DBC_Report myDBC_Report = new DBC_Report("0");
                    myDBC_Report.TRANS_ID = lTransID;
                    myDBC_Report.Datum = CU_GV.Today;
                    myDBC_Report.Jahr = CU_GV.Today.Year;
                    // These rows name no single account: KONTO_ID is 0 and KONTONR is empty.
                    myDBC_Report.KONTO_ID = 0;
                    myDBC_Report.KONTONR = "";

                    // Report schreiben
                    // VZ
                    if (iAnzahlVZ > 0)
                    {
                        // One DBC_Report object is reused and written with CU_Savemode.Add up to
                        // four times, in this order: "0" rows for the old variant, then "9" rows
                        // for the new one, each split into VZ (Eigenkapital false) and EK
                        // (Eigenkapital true). A group whose count is 0 or less is skipped. For
                        // example, iAnzahlVZ = 3 and iAnzahlEK = 0 give exactly two rows: Typ "0"
                        // with iGID_old and Typ "9" with iGID_new, both with Anzahl 3.
                        myDBC_Report.Typ = "0";    // Von GPV
                        myDBC_Report.GPV_ID = iGID_old;
                        myDBC_Report.Eigenkapital = false;
                        myDBC_Report.Anzahl = iAnzahlVZ;
                        // Old and new balance both receive the passed total, so the rows record no
                        // change in balance.
                        myDBC_Report.Saldo_alt = dBetragVZ;
                        myDBC_Report.Saldo_neu = dBetragVZ;
                        myDBC_Report.DBWrite(CU_Savemode.Add);
                    }
                    // EK
                    if (iAnzahlEK > 0)
                    {
                        myDBC_Report.Typ = "0";    // Von GPV
                        myDBC_Report.GPV_ID = iGID_old;
                        myDBC_Report.Eigenkapital = true;
                        myDBC_Report.Anzahl = iAnzahlEK;
                        myDBC_Report.Saldo_alt = dBetragEK;
                        myDBC_Report.Saldo_neu = dBetragEK;
                        myDBC_Report.DBWrite(CU_Savemode.Add);
                    }
                    // VZ
                    if (iAnzahlVZ > 0)
                    {
                        // The "9" rows repeat the same counts and totals but point at iGID_new.
                        myDBC_Report.Typ = "9";    // Nach GPV
                        myDBC_Report.GPV_ID = iGID_new;
                        myDBC_Report.Eigenkapital = false;
                        myDBC_Report.Anzahl = iAnzahlVZ;
                        myDBC_Report.Saldo_alt = dBetragVZ;
                        myDBC_Report.Saldo_neu = dBetragVZ;
                        myDBC_Report.DBWrite(CU_Savemode.Add);
                    }
                    // EK
                    if (iAnzahlEK > 0)
                    {
                        myDBC_Report.Typ = "9";    // Nach GPV
                        myDBC_Report.GPV_ID = iGID_new;
                        myDBC_Report.Eigenkapital = true;
                        myDBC_Report.Anzahl = iAnzahlEK;
                        myDBC_Report.Saldo_alt = dBetragEK;
                        myDBC_Report.Saldo_neu = dBetragEK;
                        myDBC_Report.DBWrite(CU_Savemode.Add);
                    }
                }
                catch (Exception ex)
                {
                    // The original message is kept after the "WriteTReports" prefix and a line
                    // break, so the log entry shows that report writing failed.
                    throw new CU_Exception("WriteTReports, GPVUebertragenAll." + "\n" + ex.Message);
                }
                return true;
            }
            catch (Exception exec)
            {
                // The method name written to the log is a fixed string.
                string strMethod = "GPVUEbertragenAll";
                CU_Logging.Log(U_LogType.Error, strMethod, exec.Message, exec.StackTrace);
                // Only the message goes into the new CU_Exception; the stack trace is kept only in
                // the log entry written just above.
                throw new CU_Exception(exec.Message);
            }
        }

        /// <summary>
        /// GPVUebertragenOne
        /// </summary>
        public bool GPVUebertragen_One(long iKID, string sKontoNr, long iGID_old, long iGID_new, bool bEK, int iAnzahl, decimal dBetrag)
        {
            // Uses the same transaction handling as GPVUebertragen_All, but it can target a single
            // account and always writes exactly two report rows.
            try
            {
                // As in GPVUebertragen_All, zeroing first keeps a failed Add from leaving an older
                // ID in TRANS_ID.
                TRANS_ID = 0L;  // Wichtig
                DBC_Trans myDBC_Trans = new DBC_Trans("0");
                if ((TRANS_ID = myDBC_Trans.Add()) <= 0)
                {
                    throw new CU_Exception("Es konnte keine Transaktions-ID vergeben werden");
                }
                // An account ID above 0 moves just that account; 0 or a negative ID falls back to
                // moving every account of iGID_old, which is the same call GPVUebertragen_All
                // makes.
                long lTransID = TRANS_ID;
                // Produktvariante übertragen in T_Konten
                // Produktvariante übertragen in T_UmsKV
                if (iKID > 0)
                {
                    CBuLoStD.MoveGPV_One(lTransID, iKID, iGID_old, iGID_new);
                }
                else
                {
                    CBuLoStD.MoveGPV_All(lTransID, iGID_old, iGID_new);
                }

                // Nach jedem Update einen Report schreiben
                try
                {
                    // Unlike the _All variant, the rows carry the account ID, the account number
                    // and the bEK flag. No count check applies, so both rows are written even when
                    // iAnzahl is 0.
                    DBC_Report myDBC_Report = new DBC_Report("0")
                    {
                        TRANS_ID = lTransID,
                        Datum = CU_GV.Today,
                        Jahr = CU_GV.Today.Year,
                        // Konto
                        KONTO_ID = iKID,
                        KONTONR = sKontoNr,
                        Eigenkapital = bEK,
                        // Von GPV
                        Typ = "0",
                        GPV_ID = iGID_old,
                        Anzahl = iAnzahl,
                        Saldo_alt = dBetrag,
                        Saldo_neu = dBetrag
                    };
                    // The first write stores the "0" row for iGID_old. The same object is then
                    // switched to Typ "9" and iGID_new and written again, so account, Eigenkapital
                    // flag, count and amounts are identical in both rows.
                    myDBC_Report.DBWrite(CU_Savemode.Add);

                    // Report schreiben
                    myDBC_Report.Typ = "9";   // Nach GPV
                    myDBC_Report.GPV_ID = iGID_new;
                    myDBC_Report.Anzahl = iAnzahl;
                    myDBC_Report.Saldo_alt = dBetrag;
                    myDBC_Report.Saldo_neu = dBetrag;
                    myDBC_Report.DBWrite(CU_Savemode.Add);
                }
                catch (Exception ex)
                {
                    // A failure while writing either row reaches the caller with this prefix; the
                    // account move above has already run by then.
                    throw new CU_Exception("WriteTReports, GPVUebertragenOne." + "\n" + ex.Message);
                }

                return true;
            }
            catch (Exception exec)
            {
                string strMethod = "GPVUebertragenOne";
                CU_Logging.Log(U_LogType.Error, strMethod, exec.Message, exec.StackTrace);
                throw new CU_Exception(exec.Message);
            }
        }

        //
        // Report - GPV_Uebertragen
        //        
        public int CreateReport_MoveGPV(int iAnzVZ, decimal dSumVZ, int iAnzEK, decimal dSumEK, string sKontoNr, string sGPV_von, string sGPV_nach)
        {
            // Return codes are 0 when reports are disabled or the PDF was saved and shown, and -1
            // when the builder returned no document. Exceptions are rethrown as CU_Exception
            // carrying only the message.
            if (DisableReports)
            {
                return 0;
            }
            try
            {
                CU_PdfDoc myCU_PdfDoc = CreateReport_MoveGPV_PDFDoc(iAnzVZ, dSumVZ,
                    iAnzEK, dSumEK, sKontoNr, sGPV_von,sGPV_nach);

                if (myCU_PdfDoc != null)
                {
                    // TRANS_ID is the field set by the last GPVUebertragen call. Calling this
                    // after a move files the PDF under that move's transaction ID; calling it
                    // before a move uses whatever an earlier call left in the field.
                    Report_SaveShow_PDF(myCU_PdfDoc, true, TRANS_ID);
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception exec)
            {
                throw new CU_Exception(exec.Message);
            }
        }

        /// <summary>
        /// Builds the PDF, closes it and returns the closed document; the caller only saves or
        /// shows it. Returns null only when reports are disabled; any other failure is logged and
        /// rethrown.
        /// </summary>
        public CU_PdfDoc CreateReport_MoveGPV_PDFDoc(int iAnzVZ, decimal dSumVZ,
            int iAnzEK, decimal dSumEK, string sKontoNr, string sGPV_von, string sGPV_nach)
        {
            if (DisableReports)
            {
                return null;
            }
            try
            {
                CU_Logging.Log(U_LogType.Info, "Report 'GPV-Übertragung' erstellen", string.Empty, string.Empty);
                // myReportMode is a field of this object and stays set to this mode after the
                // method returns.
                myReportMode = ReportMode.RM_GPVUebertragung;
                CCtrlStatistik myCtrlStatistik = CCtrlStatistik.getInstance;
                // The file name joins the accounting report folder, a backslash, "GPVmove_" and
                // the timestamp that CU_GV.DateForFilename makes from the current time.
                string sfile = string.Format("{0}\\GPVmove_{1}.pdf", myCtrlStatistik.PathReportsBuchhaltung,
                    CU_GV.DateForFilename(CU_GV.Now));
                string t1 = CU_GV.KundenName + " - GPV-Übertragung";
                string sLogofile = "";
                // The logo is used only when logo printing is enabled, the configured path is
                // non-empty and the file exists; otherwise an empty string goes to CU_PdfDoc.
                if (myCtrlStatistik.PrintKundenLogo)
                {
                    if ((myCtrlStatistik.KundenLogo.Length > 0) &&
                        (File.Exists(myCtrlStatistik.KundenLogo)))
                    {
                        sLogofile = myCtrlStatistik.KundenLogo;
                    }
                }
                string s = CU_GV.KundenOrt;
                CU_PdfDoc doc = new CU_PdfDoc(sfile, t1, sLogofile, 80f, s, SCUser.CUser.getInstance.WinLogin);
                doc.Open();
                // Cp1252 is the Windows Western European code page, which contains the German
                // umlauts and the euro sign used in the labels below. The false argument turns
                // font embedding off.
                iTextSharp.text.pdf.BaseFont bf = iTextSharp.text.pdf.BaseFont.CreateFont(doc.BFName, "Cp1252", false);
                // font_pi is used only for the title paragraph, and fontNorm only for the closing
                // note.
                Font font_pi = new Font(bf, 11f, (int)(Font.BOLD | Font.UNDERLINE));
                Font fontNorm = new Font(bf, 10, (int)Font.BOLD);
                doc.Doc.Add(new Paragraph(30f, "Übertragung von Konten in andere Produktvariante", font_pi));
                doc.FontSize = 11;
                doc.FontAttr = (int)Font.NORMAL;
                doc.PadTop = 5;
                doc.PadBottom = 0;
                doc.PadLeft = 0;
                doc.PadRight = 5;
                doc.Border = 0;

                // Tabelle
                CU_Pdf_Table myPdfTable = new CU_Pdf_Table(100f, 0, 10f);
                // The first table spans the full width with two columns in a 1:2 width ratio,
                // holding a label and its value.
                myPdfTable.SetPadding(0, 5, 5, 5);
                myPdfTable.AddColumn(1f, (int)Element.ALIGN_LEFT, 10, 0, 0);
                myPdfTable.AddColumn(2f, (int)Element.ALIGN_LEFT, 10, 0, 0);
                myPdfTable.AddRow(new String[] {
                    "Von Produktvariante:",
                    sGPV_von
                });
                myPdfTable.AddRow(new String[] {
                    "Nach Produktvariante:",
                    sGPV_nach
                });
                // The account number row is added only when sKontoNr is non-empty.
                if (sKontoNr.Length > 0)
                {
                    myPdfTable.AddRow(new String[] {
                    "Kontonummer:",
                    sKontoNr
                });
                }
                doc.Doc.Add(myPdfTable.Table);

                // Hier eine kleine Tabelle
                myPdfTable = new CU_Pdf_Table(75f, 0, 10f);
                // The summary table takes 75 percent of the width with four columns weighted 2 :
                // 0.8 : 1.2 : 0.5. Padding and background are changed between rows, so the header
                // row gets a gray background and different padding from the white data rows.
                myPdfTable.SetPadding(0, 5, 5, 5);
                myPdfTable.AddColumn(2, (int)Element.ALIGN_LEFT, 10, 0, 0);
                myPdfTable.AddColumn(0.8f, (int)Element.ALIGN_RIGHT, 10, 0, 0);
                myPdfTable.AddColumn(1.2f, (int)Element.ALIGN_RIGHT, 10, 0, 0);
                myPdfTable.AddColumn(0.5f, (int)Element.ALIGN_LEFT, 10, 0, 0);
                myPdfTable.SetPadding(5, 2, 5, 5);
                myPdfTable.Background = Color.LIGHT_GRAY;
                myPdfTable.AddRow(new String[] {
                    "", "Anzahl", "Summe", "WE"
                }, 10, (int)Element.ALIGN_CENTER, 0);
                myPdfTable.SetPadding(5, 5, 5, 0);
                myPdfTable.Background = Color.WHITE;
                // Amounts use the "N2" format, which gives two decimals and the current culture's
                // group separator; for example, 1234.5 shows as "1.234,50" under German culture
                // settings.
                myPdfTable.AddRow(new String[] {
                    "verzinsliche Konten:",
                    iAnzVZ.ToString(),
                    dSumVZ.ToString("N2"),
                    "€"
                });
                myPdfTable.AddRow(new String[] {
                    "vereinnahmte Konten:",
                    iAnzEK.ToString(),
                    dSumEK.ToString("N2"),
                    "€"
                });
                myPdfTable.Table.SpacingAfter = 20f;
                doc.Doc.Add(myPdfTable.Table);

                Paragraph myPara = new Paragraph(30f,
                    "Bitte prüfen Sie, ob die Beträge auch zwischen Sammelkonten " +
                    "umgebucht werden müssen.", fontNorm);
                myPara.SpacingAfter = 20f;
                doc.Doc.Add(myPara);

                // The signature lines for "Erstellt" and "Geprueft" are combined as flags and
                // drawn by CCtrlStatistik into this document before it is closed.
                myCtrlStatistik.Unterschriften_PDF(doc, UZeile.Erstellt | UZeile.Geprueft);
                doc.Close();
                return doc;
            }
            catch (Exception exec)
            {
                // Errors are logged under the "Report GPV-Übertragung" label and rethrown as
                // CU_Exception carrying only the message.
                CU_Logging.Log(U_LogType.Error, "Report GPV-Übertragung: ",
                    exec.Message, exec.StackTrace);
                throw new CU_Exception(exec.Message);
            }
        }

        /// <summary>
        /// URNr-Übertragen
        /// </summary>
        public bool MKK_MoveURNr(DataRow drVonT, DataRow drVonE, DataRow drNachT, DataRow drNachE,
            int iAnzahlVZ, decimal dBetragVZ)
        {
            // Draws a new transaction ID into TRANS_ID the same way the GPV methods do, so a
            // following CreateReport_MKK_MoveURNr files its PDF under this ID. The method returns
            // true or throws a CU_Exception after logging it.
            try
            {
                TRANS_ID = 0L;  // Wichtig
                DBC_Trans myDBC_Trans = new DBC_Trans("0");
                if ((TRANS_ID = myDBC_Trans.Add()) <= 0)
                {
                    throw new CU_Exception("Es konnte keine Transaktions-ID vergeben werden");
                }
                long lTransID = TRANS_ID;

                try
                {
                    // The report object is stamped with the transaction ID and today's date and
                    // year, and names no single account (KONTO_ID 0, empty KONTONR).
                    DBC_Report myDBC_Report = new DBC_Report("0")
                    {
                        TRANS_ID = lTransID,
                        Datum = CU_GV.Today,
                        Jahr = CU_GV.Today.Year,
                        // Konto
                        KONTO_ID = 0,
                        KONTONR = ""
                    };
                }
                catch (Exception ex)
                {
                    throw new CU_Exception("WriteTReports, MKK_MoveURNr." + "\n" + ex.Message);
                }

                return true;
            }
            catch (Exception exec)
            {
                string strMethod = "MKK_MoveURNr";
                CU_Logging.Log(U_LogType.Error, strMethod, exec.Message, exec.StackTrace);
                throw new CU_Exception(exec.Message);
            }
        }

        //
        // Report - URNr-Uebertragen
        //                
        public int CreateReport_MKK_MoveURNr(int iAnzVZ, decimal dSumVZ,
            string sGPV_von, string sGPV_nach)
        {
            // Uses the same return codes as CreateReport_MoveGPV: 0 when reports are disabled or
            // the PDF was saved, and -1 when no document came back. The PDF is filed under the
            // current TRANS_ID.
            if (DisableReports)
            {
                return 0;
            }
            try
            {
                CU_PdfDoc myCU_PdfDoc = CreateReport_MKK_MoveURNr_PDFDoc(iAnzVZ, dSumVZ,
                    sGPV_von, sGPV_nach);

                if (myCU_PdfDoc != null)
                {
                    Report_SaveShow_PDF(myCU_PdfDoc, true, TRANS_ID);
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception exec)
            {
                throw new CU_Exception(exec.Message);
            }
        }

        /// <summary>
        /// Builds the same layout as the GPV report, with these differences: the title and labels
        /// say URNr, the file prefix is "URNrMove_", there is no account number row, and the
        /// summary holds only the VZ row. sGPV_von and sGPV_nach fill the "Von URNr" and "Nach
        /// URNr" rows.
        /// </summary>
        public CU_PdfDoc CreateReport_MKK_MoveURNr_PDFDoc(int iAnzVZ, decimal dSumVZ,
            string sGPV_von, string sGPV_nach)
        {
            if (DisableReports)
            {
                return null;
            }
            try
            {
                CU_Logging.Log(U_LogType.Info, "Report 'URNr-Übertragung' erstellen", string.Empty, string.Empty);
                // Sets the same report mode value that the GPV report uses.
                myReportMode = ReportMode.RM_GPVUebertragung;
                CCtrlStatistik myCtrlStatistik = CCtrlStatistik.getInstance;
                string sfile = string.Format("{0}\\URNrMove_{1}.pdf", myCtrlStatistik.PathReportsBuchhaltung,
                    CU_GV.DateForFilename(CU_GV.Now));
                string t1 = CU_GV.KundenName + " - URNr-Übertragung";
                string sLogofile = "";
                if (myCtrlStatistik.PrintKundenLogo)
                {
                    if ((myCtrlStatistik.KundenLogo.Length > 0) &&
                        (File.Exists(myCtrlStatistik.KundenLogo)))
                    {
                        sLogofile = myCtrlStatistik.KundenLogo;
                    }
                }
                string s = CU_GV.KundenOrt;
                CU_PdfDoc doc = new CU_PdfDoc(sfile, t1, sLogofile, 80f, s, SCUser.CUser.getInstance.WinLogin);
                doc.Open();
                iTextSharp.text.pdf.BaseFont bf = iTextSharp.text.pdf.BaseFont.CreateFont(doc.BFName, "Cp1252", false);
                Font font_pi = new Font(bf, 11f, (int)(Font.BOLD | Font.UNDERLINE));
                Font fontNorm = new Font(bf, 10, (int)Font.BOLD);
                doc.Doc.Add(new Paragraph(30f, "Übertragung von Konten in andere URNr", font_pi));
                doc.FontSize = 11;
                doc.FontAttr = (int)Font.NORMAL;
                doc.PadTop = 5;
                doc.PadBottom = 0;
                doc.PadLeft = 0;
                doc.PadRight = 5;
                doc.Border = 0;

                // Tabelle
                CU_Pdf_Table myPdfTable = new CU_Pdf_Table(100f, 0, 10f);
                myPdfTable.SetPadding(0, 5, 5, 5);
                myPdfTable.AddColumn(1f, (int)Element.ALIGN_LEFT, 10, 0, 0);
                myPdfTable.AddColumn(2f, (int)Element.ALIGN_LEFT, 10, 0, 0);
                myPdfTable.AddRow(new String[] {
                    "Von URNr:",
                    sGPV_von
                });
                myPdfTable.AddRow(new String[] {
                    "Nach URNr:",
                    sGPV_nach
                });
                doc.Doc.Add(myPdfTable.Table);

                // Hier eine kleine Tabelle
                myPdfTable = new CU_Pdf_Table(75f, 0, 10f);
                myPdfTable.SetPadding(0, 5, 5, 5);
                myPdfTable.AddColumn(2, (int)Element.ALIGN_LEFT, 10, 0, 0);
                myPdfTable.AddColumn(0.8f, (int)Element.ALIGN_RIGHT, 10, 0, 0);
                myPdfTable.AddColumn(1.2f, (int)Element.ALIGN_RIGHT, 10, 0, 0);
                myPdfTable.AddColumn(0.5f, (int)Element.ALIGN_LEFT, 10, 0, 0);
                myPdfTable.SetPadding(5, 2, 5, 5);
                myPdfTable.Background = Color.LIGHT_GRAY;
                myPdfTable.AddRow(new String[] {
                    "", "Anzahl", "Summe", "WE"
                }, 10, (int)Element.ALIGN_CENTER, 0);
                myPdfTable.SetPadding(5, 5, 5, 0);
                myPdfTable.Background = Color.WHITE;
                myPdfTable.AddRow(new String[] {
                    "verzinsliche Konten:",
                    iAnzVZ.ToString(),
                    dSumVZ.ToString("N2"),
                    "€"
                });
                myPdfTable.Table.SpacingAfter = 20f;
                doc.Doc.Add(myPdfTable.Table);

                Paragraph myPara = new Paragraph(30f,
                    "Bitte prüfen Sie, ob die Beträge auch zwischen Sammelkonten " +
                    "umgebucht werden müssen.", fontNorm);
                myPara.SpacingAfter = 20f;
                doc.Doc.Add(myPara);

                myCtrlStatistik.Unterschriften_PDF(doc, UZeile.Erstellt | UZeile.Geprueft);
                doc.Close();
                return doc;
            }
            catch (Exception exec)
            {
                CU_Logging.Log(U_LogType.Error, "Report GPV-Übertragung: ",
                    exec.Message, exec.StackTrace);
                throw new CU_Exception(exec.Message);
            }
        }

        //
        // UEKWandlung
        //
        public int UEKWandlung(int ekw_jahr, DateTime stichtag, int modus, ref decimal salden, ref long trans_id)
        {
            // Counts qualifying accounts globally and per active product variant and checks that
            // the two results agree. It then flags matching open, non-Eigenkapital accounts as
            // Eigenkapital of type "U" for ekw_jahr, and writes one report row per variant that
            // has accounts. It returns the global count; salden receives the global balance total
            // and trans_id the new ID. The connection and transaction start as null so the catch
            // and finally blocks can tell whether DBTAStart ever ran.
            DbConnection myDBConn = null;
            DbTransaction myDBTrans = null;
            try
            {
                DbCommand myCmd;
                DBC_Trans myDBC_Trans = new DBC_Trans("E");
                // trans_id is written through the ref parameter here, before the database
                // transaction opens. The caller therefore holds the new ID even if a later step
                // throws and rolls back.
                if ((trans_id = myDBC_Trans.Add()) <= 0)
                {
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                }
                // Anzahl, Summe Salden global
                decimal dGlobalSalden = new decimal(0.0);
                // The global count passes 0L in place of a variant ID and no command object, and
                // it runs before the transaction below is started.
                int iGlobalAnzahl = CBuloKonto.AnzahlKontenEKW(0L, stichtag, modus, ref dGlobalSalden);

                // je Produktvariante ermitteln
                decimal dSummeSalden = new decimal(0.0);
                int iAnzahl = 0;

                // myDataTable collects one row for each variant that has at least one qualifying
                // account; it drives the report rows written at the end.
                DataTable myDataTable = new DataTable();
                myDataTable.Columns.Add("GPV_ID", typeof(long));
                myDataTable.Columns.Add("TechName", typeof(string));
                myDataTable.Columns.Add("Anzahl", typeof(int));
                myDataTable.Columns.Add("Saldo", typeof(decimal));

                DataTable myGPVL = CBuLoStD.GetdtGPV(ReadMode.OnlyActive);
                // From here on, every command runs through myCmd on one connection and
                // transaction, which is committed only after the report rows are written.
                CU_DBAccess.getInstance.DBTAStart(out myDBConn, out myCmd, out myDBTrans);
                foreach (DataRow drGPV in myGPVL.Rows) {
                    long lID = Convert.ToInt64(drGPV["GPV_ID"]);
                    int i1 = 0;
                    decimal d1 = new decimal(0.0);
                    // Each per-variant count runs on the transaction's command. i1 and d1 are
                    // added to the running totals even when i1 is 0, but only variants with i1 > 0
                    // get a row in myDataTable.
                    i1 = CBuloKonto.AnzahlKontenEKW(myCmd, lID, stichtag, modus, ref d1);
                    iAnzahl += i1;
                    dSummeSalden += d1;
                    if (i1 > 0) {
                        DataRow dr = myDataTable.NewRow();
                        dr["GPV_ID"] = lID;
                        dr["TechName"] = drGPV["TechName"].ToString();
                        dr["Anzahl"] = i1;
                        dr["Saldo"] = d1;
                        myDataTable.Rows.Add(dr);
                    }
                }
                // Both totals must match exactly. Example: a global count of 10 with a total of
                // 5000.00 passes when the variants give 6/3000.00 and 4/2000.00. If the variants
                // give 6 and 3 accounts, or the sums differ by 0.01, the method throws, and the
                // catch rolls back before any account is updated.
                if ((iGlobalAnzahl != iAnzahl) || (dGlobalSalden != dSummeSalden))
                {
                    throw new Exception("Anzahl / Summe Salden stimmen nicht mit Gesamtwerten überein.");
                }
                // salden is assigned only after the check passes, so on a mismatch the caller's
                // value is left unchanged.
                salden = dGlobalSalden;
                // Clearing removes any parameters left on the command by the count queries before
                // the UPDATE's parameters are added.
                myCmd.Parameters.Clear();

                // Tabelle aktualisieren
                string[] sAktValues = {
                    "Eigenkapital",
                    "Eigenkapital_Typ",
                    "Eigenkapital_Jahr",
                    "Eigenkapital_Datum",
                    "LetzteVerzinsung"
                };

                // The SET list names five columns, and the first five parameters added below
                // supply their values in the same order.
                string cmdtxt = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_KONTEN", sAktValues, null);

                CU_DBAccess.getInstance.CmdAddParameter(myCmd, "Eigenkapital", DbType.Boolean, true);
                CU_DBAccess.getInstance.CmdAddParameter(myCmd, "Eigenkapital_Typ", DbType.StringFixedLength, "U");
                CU_DBAccess.getInstance.CmdAddParameter(myCmd, "Eigenkapital_Jahr", DbType.Int32, ekw_jahr);
                CU_DBAccess.getInstance.CmdAddParameter(myCmd, "Eigenkapital_Datum", DbType.DateTime, CU_GV.Today);
                // LetzteVerzinsung is set to the year before the current one: a run in year Y
                // stores Y - 1.
                CU_DBAccess.getInstance.CmdAddParameter(myCmd, "LetzteVerzinsung", DbType.Int32, (CU_GV.Today.Year - 1));
                // The WHERE clause limits the update to accounts whose StatusClosed is false.
                cmdtxt += String.Format(" WHERE {0}", DBGet.GenPara("StatusClosed", "=", null));
                CU_DBAccess.getInstance.CmdAddParameter(myCmd, "StatusClosed", DbType.Boolean, false);
                // The Eigenkapital condition uses its own parameter name "EK" with value false, so
                // it stays separate from the "Eigenkapital" parameter set to true in the SET list.
                // Only accounts that are not yet Eigenkapital are changed.
                cmdtxt += String.Format(" AND {0}", DBGet.GenPara("Eigenkapital", "=", "EK"));
                CU_DBAccess.getInstance.CmdAddParameter(myCmd, "EK", DbType.Boolean, false);
                cmdtxt += String.Format(" AND {0}", DBGet.GenPara("GPV_ID", "=", null));
                // GPV_ID is added without a value here and is filled for each variant in the loop
                // below, so one command text serves every variant.
                CU_DBAccess.getInstance.CmdAddParameter(myCmd, "GPV_ID", DbType.Int64, null);
                // modus selects the date filter against stichtag: 1 tests LETZTE_BUCH_VORL, 2
                // tests DAT_LETZT_KUBU, 3 requires both to be on or before stichtag, and 4 accepts
                // either one. Any other value adds no date condition, so the update then reaches
                // every open non-Eigenkapital account of each variant.
                if (modus == 1) { // Buchvorlage
                    cmdtxt += String.Format(" AND {0}", DBGet.GenPara("LETZTE_BUCH_VORL", "<=", null));
                    CU_DBAccess.getInstance.CmdAddParameter(myCmd, "LETZTE_BUCH_VORL", DbType.DateTime, stichtag);
                } else if (modus == 2) { // Kundenbuchung
                    cmdtxt += String.Format(" AND {0}", DBGet.GenPara("DAT_LETZT_KUBU", "<=", null));
                    CU_DBAccess.getInstance.CmdAddParameter(myCmd, "DAT_LETZT_KUBU", DbType.DateTime, stichtag);
                } else if (modus == 3) { // Buchvorlage und Kundenbuchung
                    cmdtxt += String.Format(" AND {0} AND {1}",
                        DBGet.GenPara("LETZTE_BUCH_VORL", "<=", null),
                        DBGet.GenPara("DAT_LETZT_KUBU", "<=", null));
                    CU_DBAccess.getInstance.CmdAddParameter(myCmd, "LETZTE_BUCH_VORL", DbType.DateTime, stichtag);
                    CU_DBAccess.getInstance.CmdAddParameter(myCmd, "DAT_LETZT_KUBU", DbType.DateTime, stichtag);
                } else if (modus == 4) { // Buchvorlage oder Kundenbuchung
                    cmdtxt += String.Format(" AND ({0} OR {1})",
                        DBGet.GenPara("LETZTE_BUCH_VORL", "<=", null),
                        DBGet.GenPara("DAT_LETZT_KUBU", "<=", null));
                    CU_DBAccess.getInstance.CmdAddParameter(myCmd, "LETZTE_BUCH_VORL", DbType.DateTime, stichtag);
                    CU_DBAccess.getInstance.CmdAddParameter(myCmd, "DAT_LETZT_KUBU", DbType.DateTime, stichtag);
                }
                // The same command is executed once for each active variant with only GPV_ID
                // changed, including variants whose count was 0.
                myCmd.CommandText = cmdtxt;
                // Aktualisiere jede Produktvariante
                foreach (DataRow r in myGPVL.Rows) {
                    long lID = Convert.ToInt64(r["GPV_ID"]);
                    CU_DBAccess.getInstance.CmdSetParameter(myCmd, "GPV_ID", lID);
                    myCmd.ExecuteNonQuery();
                }
                myCmd.Parameters.Clear();

                // Report erstellen
                // Für jede betroffene Produktvariante der Report
                foreach (DataRow r in myDataTable.Rows)
                {
                    // Each report row records the variant's count, and its balance as both old and
                    // new balance, with Eigenkapital true and every interest and tax amount set to
                    // zero.
                    if (Convert.ToInt32(r["Anzahl"]) > 0 || GVars.getInstance.SaveNullRecs)
                    {
                        DBC_Report dBCReport = new DBC_Report("V");
                        dBCReport.TRANS_ID = trans_id;
                        dBCReport.GPV_ID = Convert.ToInt64(r["GPV_ID"]);
                        dBCReport.Jahr = CU_GV.Today.Year;
                        dBCReport.Datum = CU_GV.Now;
                        dBCReport.Eigenkapital = true;
                        dBCReport.Anzahl = Convert.ToInt32(r["Anzahl"]);
                        dBCReport.Saldo_alt = Convert.ToDecimal(r["Saldo"]);
                        dBCReport.Saldo_neu = dBCReport.Saldo_alt;
                        dBCReport.Zinsaufwand = new decimal(0.0);
                        dBCReport.zvZinsaufwand = new decimal(0.0);
                        dBCReport.AGST = new decimal(0.0);
                        dBCReport.SOLI = new decimal(0.0);
                        dBCReport.KIST = new decimal(0.0);
                        // DBCTWrite receives the command's connection and transaction, so the
                        // report rows commit or roll back together with the account update.
                        dBCReport.DBCTWrite(CU_Savemode.Add, myCmd.Connection, myCmd.Transaction);
                    }
                }
                // The commit runs only after the check, the update and all report writes have
                // succeeded; any exception before it goes to the catch, which rolls back.
                myDBTrans.Commit();
                return iGlobalAnzahl;
            }
            catch (Exception exec)
            {
                // myDBTrans is still null when the failure happened before DBTAStart, for example
                // when no transaction ID could be drawn or the global count failed; there is
                // nothing to roll back then.
                if (myDBTrans != null)
                {
                    myDBTrans.Rollback();
                }
                // The new exception carries the original message and inner exception.
                throw new Exception(exec.Message, exec.InnerException);
            }
            finally
            {
                // The connection is closed after commit or rollback whenever DBTAStart supplied
                // one.
                if (myDBConn != null)
                {
                    CU_DBAccess.getInstance.DBClose(myDBConn);
                }
            }
        }

        //
        // Report - UEKWandlung
        //                
        public int CreateReport_UEKWandlung(long transID, DateTime stichtag, int jahre, int mode, int guv)
        {
            // Builds the report for transID from stored data. Returns 0 when reports are disabled
            // or the PDF was saved, and -1 when the builder returned null, which also happens when
            // T_REPORTS has no rows for this transaction.
            if (DisableReports)
            {
                return 0;
            }
            try
            {
                CU_PdfDoc myCU_PdfDoc = CreateReport_UEKWandlung_PDFDoc(transID, stichtag, jahre, mode, guv);
                if (myCU_PdfDoc != null)
                {
                    Report_SaveShow_PDF(myCU_PdfDoc, true, transID);
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception exec)
            {
                throw new Exception(exec.Message);
            }
        }

        public CU_PdfDoc CreateReport_UEKWandlung_PDFDoc(long transID, DateTime stichtag, int jahre, int mode, int guv)
        {
            // Reads the T_REPORTS rows of transID written by UEKWandlung and prints a parameter
            // block, then one line per row plus a total. The stichtag, jahre, mode and guv
            // arguments are only printed; the counts and balances come from the stored rows.
            if (DisableReports)
            {
                return null;
            }
            try
            {
                // The transaction ID is formatted into the SQL text as a number; an empty result
                // returns null before any file is created.
                string sQL = string.Format("SELECT * FROM {0} WHERE {1}={2}",
                    "T_REPORTS", "TRANS_ID", transID);
                DataTable dt = CU_DBAccess.getInstance.DBRead(sQL);
                if(dt == null || dt.Rows.Count <= 0)
                {
                    return null;
                }
                CU_Logging.Log(U_LogType.Info, "Report 'UEKWandlung' erstellen", string.Empty, string.Empty);
                myReportMode = ReportMode.RM_UEKWandlung;
                CCtrlStatistik myCtrlStatistik = CCtrlStatistik.getInstance;
                // The file name is "UEKW_", the stichtag year, its two-digit month and a
                // timestamp. A stichtag in March of year Y gives "UEKW_Y_03_" followed by the
                // timestamp and ".pdf". Path.Combine adds the separator to the report folder.
                string sFile = $"UEKW_{stichtag.Year}_{stichtag.ToString("MM")}_{CU_GV.DateForFilename(CU_GV.Now)}.pdf";
                string sfile = Path.Combine(myCtrlStatistik.PathReportsBuchhaltung,sFile);
                string t1 = CU_GV.KundenName + " - Vereinnahmung";
                string s = CU_GV.KundenOrt;
                string sLogofile = "";
                // This logo check reads the unqualified PrintKundenLogo and KundenLogo of this
                // object, whereas the GPV and URNr reports read them from CCtrlStatistik.
                if (PrintKundenLogo)
                {
                    if ((KundenLogo.Length > 0) &&
                        (File.Exists(KundenLogo)))
                    {
                        sLogofile = KundenLogo;
                    }
                }
                try
                {
                    var doc = new CU_PdfDoc(sfile, t1, sLogofile, 80f, s, SCUser.CUser.getInstance.WinLogin);
                    doc.Open();
                    iTextSharp.text.pdf.BaseFont bf = iTextSharp.text.pdf.BaseFont.CreateFont(doc.BFName, "Cp1252", false);
                    Font font_pi = new Font(bf, 10f, (int)(Font.BOLD | Font.UNDERLINE));
                    doc.FontSize = 11;
                    doc.FontAttr = Font.BOLD;
                    doc.PadTop = 5;
                    doc.PadBottom = 5;
                    doc.PadLeft = 0;
                    doc.PadRight = 5;
                    doc.Border = 0;
                    doc.Doc.Add(new Paragraph(20f, "Unterjährige Vereinnahmung aktiver Sparkonten in Sparbuch UL", font_pi));
                    CU_Pdf_Table myTable = new CU_Pdf_Table(100f, 0, 10f);
                    myTable.SetPadding(0, 0, 5, 5);
                    myTable.AddColumn(2f, Element.ALIGN_LEFT);
                    myTable.AddColumn(1f, Element.ALIGN_RIGHT);
                    myTable.AddColumn(3f, Element.ALIGN_LEFT);
                    string sK = "";
                    // mode uses the same numbering as UEKWandlung's modus; a value outside 1 to 4
                    // leaves the "Umsatzlose Jahre gemäß" cell empty.
                    switch (mode)
                    {
                        case 1:
                            sK = "letzte Buchvorlage";
                            break;
                        case 2:
                            sK = "letzte Kundenbuchung";
                            break;
                        case 3:
                            sK = "letzte Buchvorlage und Kundenbuchung";
                            break;
                        case 4:
                            sK = "letzte Buchvorlage oder Kundenbuchung";
                            break;
                    }

                    myTable.AddRow(new String[] {
                        "Parameter"
                    });
                    myTable.AddRow(new String[] {
                        "Vereinnahmung nach:", jahre.ToString(), "Jahren Umsatzlosigkeit"
                    });
                    myTable.AddRow(new String[] {
                        "Stichtag für Umsatzlosigkeit:", stichtag.ToShortDateString()
                    });
                    myTable.AddRow(new String[] {
                        "Umsatzlose Jahre gemäß:", "", sK
                    });
                    myTable.AddRow(new String[] {
                        "GuV-Wirksam ab:",guv.ToString()
                    });
                    // The creation date and author are taken from the first stored row only
                    // (ValidSince and ChangedBy).
                    myTable.AddRow(new String[] {
                        "Erstellt am:",Convert.ToDateTime(dt.Rows[0]["ValidSince"]).ToShortDateString()
                    });
                    myTable.AddRow(new String[] {
                        "Erstellt von:",dt.Rows[0]["ChangedBy"].ToString()
                    });
                    doc.Doc.Add(myTable.Table);

                    //
                    // eigentlicher Report
                    //
                    int h = 13;
                    CU_Pdf_Table myTable2 = new CU_Pdf_Table(100f, 0, 20f);
                    // h is passed as the last argument of AddColumn and AddRow: 13 for the columns
                    // and the header row, 12 for each data row and 15 for the total row.
                    myTable2.AddColumn(2f, Element.ALIGN_LEFT, 10, 0, h);
                    myTable2.AddColumn(1f, Element.ALIGN_LEFT, 10, 0, h);
                    myTable2.AddColumn(1f, Element.ALIGN_LEFT, 10, 0, h);
                    myTable2.AddColumn(1f, Element.ALIGN_RIGHT, 10, 0, h);
                    myTable2.AddColumn(1f, Element.ALIGN_RIGHT, 10, 0, h);

                    myTable2.SetPadding(5, 2, 5, 5);
                    myTable2.Background = Color.LIGHT_GRAY;
                    myTable2.AddRow(new String[] { "Produktvariante", "per SOLL", "an HABEN", "Summe Salden", "Anzahl Konten" }, 10,
                        Element.ALIGN_CENTER, h);
                    myTable2.Background = Color.WHITE;

                    int iAnzahl = 0;
                    decimal dSumSalden = new decimal(0.0);

                    h = 12;
                    for (int i=0; i<dt.Rows.Count; i++)
                    {
                        DataRow r = dt.Rows[i];
                        // Each stored row is joined with its variant's master row: the name fills
                        // the first column, and HK_Kapital_Z and HK_Kapital_NZ fill the "per SOLL"
                        // and "an HABEN" columns.
                        DataRow drGPV = CBuLoStD.GetGPVRow(Convert.ToInt64(r["GPV_ID"]));
                        string sGPV = drGPV["Name"].ToString();
                        string p1 = drGPV["HK_Kapital_Z"].ToString();
                        string p2 = drGPV["HK_Kapital_NZ"].ToString();
                        // Saldo_alt is printed as the amount; UEKWandlung stores the same value in
                        // Saldo_alt and Saldo_neu.
                        decimal d1 = Convert.ToDecimal(r["Saldo_alt"]);
                        int i1 = Convert.ToInt32(r["Anzahl"]);

                        myTable2.AddRow(new String[] {
                        sGPV, p1, p2, CU_GV.ToCurrency(d1), i1.ToString()}, 10, Element.ALIGN_LEFT, h);
                        // The totals are summed from the printed rows. For example, rows of 4
                        // accounts/2000.00 and 6 accounts/3000.00 give a "Gesamt" line of 10 and
                        // 5000.00.
                        iAnzahl += i1;
                        dSumSalden += d1;
                    }
                    // Summen
                    h = 15;
                    myTable2.AddRow(new String[] { "Gesamt", "", "", CU_GV.ToCurrency(dSumSalden), iAnzahl.ToString() }, 10, Element.ALIGN_LEFT, h);
                    doc.Doc.Add(myTable2.Table);

                    doc.Close();
                    return doc;
                }
                catch (Exception exec1)
                {
                    // An error while building the document is rethrown with its message, then
                    // logged by the outer catch under "Report UEKWandlung" and thrown again.
                    throw new Exception(exec1.Message);
                }
            }
            catch (Exception exec)
            {
                CU_Logging.Log(U_LogType.Error, "Report UEKWandlung", exec.Message, exec.StackTrace);
                throw new Exception(exec.Message);
            }
        }

    }
}
