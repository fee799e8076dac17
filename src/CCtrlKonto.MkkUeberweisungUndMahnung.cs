/*
 * Builds PDF booking reports and assembles SQL for the dunning screens. For a booking,
 * MKK_CreateReport_Ueberweisung and MKK_CreateReport_RTS call their _PDFDoc builders. A builder
 * loads one booking row by Guid through GetBuchungsInfo and writes it into a CU_PdfDoc between
 * Open and Close. The caller then hands the closed document to Report_SaveShow_PDF. Every report
 * method first checks the shared DisableReports flag, and the builders set the shared myReportMode
 * field. For dunning, GetMahnSummen picks a stage-1 or stage-n query builder, and both derive a
 * cutoff date from the stage's Zeitabstand; the result is wrapped in a count/sum aggregate, as
 * GetOffeneMahnSummen does for open dunnings.
 */
#region Using
using System;
using System.Data;
using System.IO;

using SBUL_BusinessLogic;
using ZenmeVio;
using SCUser;
#endregion Using


namespace TelraRa
{
    public partial class CCtrlKonto : CCtrlReport
    {
        #region Buchung

        //---------------------------------
        // GetBuchungsInfo()
        //---------------------------------
        public DataTable GetBuchungsInfo(string guid)
        {
            // Any failure, whether in the query or in the database read, is rethrown as a plain
            // Exception prefixed with the method name.
            try
            {
                // Each booking is joined twice to T_KONTEN, T_PERSONEN and T_MKK_WU: once for the
                // debit account (S_ columns) and once for the credit account (H_ columns, aliases
                // ending in _1). The user who entered the transaction is joined through T_TRANS.
                // All joins are inner joins, so a booking with any missing partner row yields no
                // row. A null guid becomes an empty string, and single quotes are doubled so the
                // value stays inside the SQL literal.
                string qsel = "SELECT T_BUCHUNGEN.TRANS_ID, T_TRANS.Datum, T_BUCHUNGEN.BuchungsTyp, T_BUCHUNGSTYP.Langtext AS BuchungsText, \r\n" +
                    "T_MKK_WU.NAME AS S_WUName, T_KONTEN.MieterNr AS S_MieterNr, T_PERSONEN.NAME AS S_Name, T_PERSONEN.VORNAME AS S_Vorname, T_KONTEN.IsAuffang AS S_IsAFK, T_KONTEN.GPV_ID as S_GPV_ID,  \r\n" +
                    "T_MKK_WU_1.NAME AS H_WUName, T_KONTEN_1.MieterNr AS H_MieterNr, T_PERSONEN_1.NAME AS H_Name, T_PERSONEN_1.VORNAME AS H_Vorname, T_KONTEN_1.IsAuffang AS H_IsAFK, T_KONTEN_1.GPV_ID as H_GPV_ID,  \r\n" +
                    "T_BUCHUNGEN.Betrag, T_BUCHUNGEN.Zweck, T_BUCHUNGEN.DestInhaber, T_BUCHUNGEN.DestBIC, T_BUCHUNGEN.DestIBAN, T_BUCHUNGEN.Zeitpunkt, \r\n" +
                    "T_MKK_WU.SK_Treu AS S_THKonto, T_MKK_WU_1.SK_Treu AS H_THKonto,\r\n" +
                    "T_MKK_WU.SK_Echt AS S_EchtKonto, T_MKK_WU_1.SK_Echt AS H_EchtKonto,\r\n" +
                    "T_BUCHUNGEN.SollKonto_ID, T_BUCHUNGEN.HabenKonto_ID, \r\n" +
                    "T_USER.WinLogin AS TWinlogin, T_USER.Nachname AS TName, T_USER.Vorname AS TVorname  \r\n" +
                    "FROM T_MKK_WU INNER JOIN\r\n" +
                    "T_KONTEN INNER JOIN\r\n" +
                    "T_BUCHUNGEN INNER JOIN\r\n" +
                    "T_BUCHUNGSTYP ON T_BUCHUNGEN.BuchungsTyp = T_BUCHUNGSTYP.BuchungsTyp INNER JOIN\r\n" +
                    "T_TRANS ON T_BUCHUNGEN.TRANS_ID = T_TRANS.TRANS_ID ON T_KONTEN.KONTO_ID = T_BUCHUNGEN.SollKonto_ID INNER JOIN\r\n" +
                    "T_KONTEN AS T_KONTEN_1 ON T_BUCHUNGEN.HabenKonto_ID = T_KONTEN_1.KONTO_ID INNER JOIN\r\n" +
                    "T_PERSONEN ON T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID INNER JOIN\r\n" +
                    "T_PERSONEN AS T_PERSONEN_1 ON T_KONTEN_1.PERSON_ID = T_PERSONEN_1.PERSON_ID ON T_MKK_WU.WU_ID = T_KONTEN.WU_ID INNER JOIN\r\n" +
                    "T_MKK_WU AS T_MKK_WU_1 ON T_KONTEN_1.WU_ID = T_MKK_WU_1.WU_ID INNER JOIN\r\n" +
                    "T_USER ON T_TRANS.USER_ID = T_USER.USER_ID \r\n" +
                    "WHERE T_BUCHUNGEN.Guid='" + (guid ?? "").Replace("'", "''") + "'";
                // The table may be empty; both report builders check the row count and throw
                // "keine Buchungs-Info" in that case.
                return (ZenmeVio.CU_DBAccess.getInstance.DBRead(qsel));
            }
            catch (Exception fe)
            {
                // Only the message is carried into the new exception; the original type and stack
                // trace are not.
                throw new Exception("GetBuchungsInfo:" + fe.Message);
            }
        }


        //---------------------------------
        // MKK_CreateReport_Ueberweisung
        //--------------------------------- 
        public int MKK_CreateReport_Ueberweisung(string sGuid, long iTransID, bool bStorno)
        {
            // With reports disabled this returns 0, the same value as a successful run, and
            // produces no file.
            if (this.DisableReports == true)
            {
                return 0;
            }
            try
            {
                // The builder throws when no booking matches the guid, so a missing booking
                // surfaces as an exception here rather than as -1.
                ZenmeVio.CU_PdfDoc pPdfCom = MKK_CreateReport_Ueberweisung_PDFDoc(sGuid, iTransID, bStorno);
                if (pPdfCom != null)
                {
                    // Report anzeigen, wenn eine Datei erzeugt wurde.
                    Report_SaveShow_PDF(pPdfCom, true, iTransID);
                    // The document is already closed by the builder before it is saved and shown
                    // here.
                    return 0;
                }
            }
            catch (Exception fe)
            {
                // The rethrow keeps only the message text.
                throw new Exception(fe.Message);
            }
            // Reached only when the builder returned null without throwing.
            return -1;
        }


        //---------------------------------
        // MKK_CreateReport_Ueberweisung_PDFDoc
        //---------------------------------
        public ZenmeVio.CU_PdfDoc MKK_CreateReport_Ueberweisung_PDFDoc(string sGuid, long iTransID, bool bStorno)
        {
            if (this.DisableReports == true)
            {
                return null;
            }
            try
            {
                // The same guid lookup is used by the RTS report.
                DataTable dt = GetBuchungsInfo(sGuid);
                DataRow dataRow = null;

                if (dt != null && dt.Rows.Count > 0)
                {
                    // Only the first row is used; the guid is expected to identify a single
                    // booking.
                    dataRow = dt.Rows[0];
                    return MKK_CreateReport_Ueberweisung_PDFDoc(dataRow, iTransID, bStorno);
                }
                // This throw happens inside the try, so it is logged below and then rethrown with
                // the same message.
                throw new Exception("keine Buchungs-Info");
            }
            catch (Exception fe)
            {
                // Errors are logged with the stack trace before the message-only rethrow, so this
                // log entry is the place to look for the origin.
                CU_Logging.Log(U_LogType.Error, "Report Überweisung", fe.Message, fe.StackTrace);
                throw new Exception(fe.Message);
            }
        }


        //---------------------------------
        // MKK_CreateReport_Ueberweisung_PDFDoc
        //---------------------------------
        public ZenmeVio.CU_PdfDoc MKK_CreateReport_Ueberweisung_PDFDoc(DataRow drData, long iTransID, bool bStorno)
        {
            if (this.DisableReports == true)
            {
                return null;
            }
            try
            {
                // This overload can also be called with a row from elsewhere; it must carry every
                // column alias produced by GetBuchungsInfo.
                if (drData == null)
                    throw new Exception("keine Buchungs-Info");

                string sMessage = "Report 'Überweisung' erstellen";
                // Logs an information entry each time the report build starts, before any content
                // is written.
                CU_Logging.Log(U_LogType.Information, sMessage, string.Empty, string.Empty);

                // *** erzeuge temporäre PDF-Datei, 
                myReportMode = ReportMode.RM_Buchung;
                // myReportMode is a field of this class, set just above to RM_Buchung before
                // building.
                CCtrlStatistik pCtrlStat = CCtrlStatistik.getInstance;
                string sKundenLogoPath = "";
                // A logo path is passed only when printing is enabled, a path is configured and
                // the file exists; otherwise an empty path goes to CU_PdfDoc.
                if ((pCtrlStat.PrintKundenLogo) && (pCtrlStat.KundenLogo.Length > 0) && (File.Exists(pCtrlStat.KundenLogo)))
                {
                    sKundenLogoPath = pCtrlStat.KundenLogo;
                }
                System.DateTime currentDate = CU_GV.Now;
                // With iTransID 4711 the name is "KBuchStorno_TID4711_" plus the date part for a
                // storno, and "KBuch_TID4711_" plus the date part otherwise.
                string aftername = String.Format("KBuch{0}_TID{1}_{2}.pdf", (bStorno) ? "Storno" : "", iTransID, CU_GV.DateForFilename(currentDate));
                string description = String.Format("{0} - {1}Report Buchungen", CU_GV.KundenName, (bStorno) ? "Storno-" : "");
                string sOrt = CU_GV.KundenOrt;

                ZenmeVio.CU_PdfDoc pPdfCom = new ZenmeVio.CU_PdfDoc(aftername, description, sKundenLogoPath, 80, sOrt , SCUser.CUser.getInstance.WinLogin);

                // The document must be opened before anything is added to Doc and closed after the
                // signature block at the end.
                pPdfCom.Open();
                // In iTextSharp the last argument of CreateFont is the embed flag, so the Cp1252
                // font is referenced, not embedded; the heading font is 11 pt bold underlined.
                iTextSharp.text.pdf.BaseFont bf = iTextSharp.text.pdf.BaseFont.CreateFont(pPdfCom.BFName, "Cp1252", false);
                iTextSharp.text.Font ReportText = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.BOLD | iTextSharp.text.Font.UNDERLINE);

                // These are the document's own text defaults; the CU_Pdf_Table instances below set
                // their own padding.
                pPdfCom.FontSize = 11;
                pPdfCom.FontAttr = iTextSharp.text.Font.NORMAL;
                pPdfCom.PadTop = 5;
                pPdfCom.PadBottom = 0;
                pPdfCom.PadLeft = 0;
                pPdfCom.PadRight = 5;
                pPdfCom.Border = 0;

        
                // *** Buchungsinfo
                BuchungTyp buchungsTyp = (BuchungTyp)Convert.ToInt32(drData["BuchungsTyp"]);
                string sBuchungsTyp = drData["BuchungsText"].ToString();
                // The report time comes from the transaction date (T_TRANS.Datum), not from the
                // booking's Zeitpunkt column.
                string Zeitpunkt = Convert.ToDateTime(drData["Datum"]).ToString("dd.MM.yyyy HH:mm:ss");

                // erstellt is the currently logged-in user, who runs the report. Beauftragt below
                // is the user stored on the transaction.
                string erstellt = CUser.getInstance.Name;
                string erstelltVN = CUser.getInstance.Vorname;
                string erstelltWinLogin = CUser.getInstance.WinLogin;

                string Beauftragt = drData["TName"].ToString();
                string BeauftragtVN = drData["TVorname"].ToString();
                string BeauftragtWinLogin = drData["TWinLogin"].ToString();

                string erstelltString = String.Format("{0} {1} ({2})", erstelltVN, erstellt, erstelltWinLogin);
                // Both strings read "Vorname Name (WinLogin)".
                string BeauftragtString = String.Format("{0} {1} ({2})", BeauftragtVN, Beauftragt, BeauftragtWinLogin);

                ZenmeVio.CU_Pdf_Table tabelleB = null;

                // A storno report first adds a section naming the current user and the current
                // time as executor. It then prints the original booking under a separate heading.
                if (bStorno)
                {

                    // *** Report Ausführung
                    pPdfCom.Doc.Add(new iTextSharp.text.Paragraph(40, "Storno von Buchung", ReportText));

                    tabelleB = new CU_Pdf_Table(100);
                    tabelleB.SetPadding(0, 5, 5, 5);
                    tabelleB.AddColumn(1);
                    tabelleB.AddColumn(3);
                    tabelleB.AddRow("Ausgeführt von", erstelltString);
                    // Uses the current time, while the original-booking table below uses the
                    // stored transaction date.
                    tabelleB.AddRow("Datum/Uhrzeit", CU_GV.Now.ToString("dd.MM.yyyy HH:mm:ss"));
                    pPdfCom.Doc.Add(tabelleB.Table);

                    // *** Report Ursprungsbuchung
                    pPdfCom.Doc.Add(new iTextSharp.text.Paragraph(40, "Ursprünglicher Buchungsbericht", ReportText));
                }
                else
                {
                    pPdfCom.Doc.Add(new iTextSharp.text.Paragraph(40, "Buchungsbericht", ReportText));
                }

                // The variable is reused; the storno table was already added to the document, so
                // replacing it here loses nothing.
                tabelleB = new CU_Pdf_Table(100);
                tabelleB.SetPadding(0, 5, 5, 5);
                tabelleB.AddColumn(1);
                tabelleB.AddColumn(3);
                tabelleB.AddRow("Buchungs-Typ", sBuchungsTyp);
                tabelleB.AddRow("Ausgeführt von", BeauftragtString);
                tabelleB.AddRow("Datum/Uhrzeit", Zeitpunkt);
                pPdfCom.Doc.Add(tabelleB.Table);

                // The debit-side section is drawn for every booking type. The credit-side section
                // is suppressed only for the two storno types tested below.
                bool bDrawBH = false;
                bool bDrawBS = true;
                // *** Infos Gutschriftskonto
                if (buchungsTyp != BuchungTyp.StornoAuslandsueberweisung && buchungsTyp != BuchungTyp.StornoSepaErstattung)
                {
                    bDrawBH = true;
                }
                if (bDrawBH == true)
                {
                    // The credit (Haben) account fills the "Von Konto" section, and the debit
                    // (Soll) account fills the "Nach Konto" section further down.
                    bool bIsAFK1 = Convert.ToBoolean(drData["H_IsAFK"]);
                    string sWUName1 = drData["H_WUName"].ToString();

                    string sTHKonto = drData["H_THKonto"].ToString();
                    string sEchtKonto = drData["H_EchtKonto"].ToString();
                    string sKInhaber1 = String.Format("{0} {1}", drData["H_Vorname"], drData["H_Name"]);
                    string sMieterNr1 = drData["H_MieterNr"].ToString();
                    // Chooses which collective account number to print: the WU's SK_Treu when
                    // IsTreuhandkonto is true for this account, otherwise SK_Echt.
                    bool isTrankonto = CBuloKonto.IsTreuhandkonto(Convert.ToInt64(drData["HabenKonto_ID"]));

                    pPdfCom.Doc.Add(new iTextSharp.text.Paragraph(40, "Von Konto", ReportText));

                    ZenmeVio.CU_Pdf_Table tabelleA = new CU_Pdf_Table(100);
                    tabelleA.SetPadding(0, 5, 5, 5);
                    tabelleA.AddColumn(1);
                    tabelleA.AddColumn(3);
                    tabelleA.AddRow("Unternehmen", sWUName1);
                    long gpv_id1 = Convert.ToInt64(drData["H_GPV_ID"]);
                    // The account type is shown as "Name (technical name)", both looked up from
                    // the GPV id.
                    tabelleA.AddRow("Kontoart", String.Format("{0} ({1})", CBuLoStD.GetNamefromGPVID(gpv_id1), CBuLoStD.GetTechNamefromGPVID(gpv_id1)));

                    if (isTrankonto)
                    {
                        tabelleA.AddRow("Sammelkonto-Nr", sTHKonto);
                    }
                    else
                    {
                        tabelleA.AddRow("Sammelkonto-Nr", sEchtKonto);
                    }

                    // For an Auffangkonto only the MieterNr is shown, under the Auffangkonto
                    // label. For other accounts the holder name and the MieterNr are both listed.
                    if (bIsAFK1)
                    {
                        // *** Auffangkonto
                        tabelleA.AddRow("Auffangkonto", sMieterNr1);
                    }
                    else
                    {
                        tabelleA.AddRow("Kontoinhaber", sKInhaber1);
                        tabelleA.AddRow("MieterNr", sMieterNr1);
                    }

                    pPdfCom.Doc.Add(tabelleA.Table);
                }

                // *** Infos Belastungskonto
                if (bDrawBS == true)
                {
                    bool bIsAFK2 = Convert.ToBoolean(drData["S_IsAFK"]);
                    string sWUName2 = drData["S_WUName"].ToString();
                    
                    string sKInhaber2 = String.Format("{0} {1}", drData["S_Vorname"], drData["S_Name"]);
                    string sMieterNr2 = drData["S_MieterNr"].ToString();

                    // The "c" format uses the current thread culture's currency symbol and decimal
                    // separator.
                    string sBetrag = Convert.ToDecimal(drData["Betrag"]).ToString("c");
                    string sZweck = drData["Zweck"].ToString();

                    if (buchungsTyp == BuchungTyp.StornoAuslandsueberweisung || buchungsTyp == BuchungTyp.StornoSepaErstattung)
                    {
                        pPdfCom.Doc.Add(new iTextSharp.text.Paragraph(40, "Auf Konto", ReportText));
                    }
                    else
                    {
                        pPdfCom.Doc.Add(new iTextSharp.text.Paragraph(40, "Nach Konto", ReportText));
                    }

                    ZenmeVio.CU_Pdf_Table tabelleD = new CU_Pdf_Table(100);
                    tabelleD.SetPadding(0, 5, 5, 5);
                    tabelleD.AddColumn(1);
                    tabelleD.AddColumn(3);

                    // For AbgangExtern the debit side is described by the external beneficiary,
                    // IBAN and BIC stored on the booking, not by an internal account.
                    if (buchungsTyp == BuchungTyp.AbgangExtern)
                    {
                        tabelleD.AddRow("Begünstigter", drData["DestInhaber"].ToString());
                        tabelleD.AddRow("IBAN", drData["DestIBAN"].ToString());
                        tabelleD.AddRow("BIC", drData["DestBIC"].ToString());
                    }
                    else
                    {
                        bool isTrankonto = CBuloKonto.IsTreuhandkonto(Convert.ToInt64(drData["SollKonto_ID"]));

                        string sTHKonto = drData["S_THKonto"].ToString();
                        string sEchtKonto = drData["S_EchtKonto"].ToString();

                        tabelleD.AddRow("Unternehmen", sWUName2);

                        // The credit GPV id is read here even when the credit section was skipped,
                        // because it is needed for the comparison below.
                        long gpv_idH = Convert.ToInt64(drData["H_GPV_ID"]);
                        long gpv_idS = Convert.ToInt64(drData["S_GPV_ID"]);
                        tabelleD.AddRow("Kontoart", String.Format("{0} ({1})", CBuLoStD.GetNamefromGPVID(gpv_idS), CBuLoStD.GetTechNamefromGPVID(gpv_idS)));
                        // The collective account row is printed only when the two sides have
                        // different account types. For example, with GPV ids 3 and 3 the row is
                        // omitted; with 3 and 5 it is shown.
                        if (gpv_idH != gpv_idS)
                        {
                            if (isTrankonto)
                            {
                                tabelleD.AddRow("Sammelkonto-Nr", sTHKonto);
                            }
                            else
                            {
                                tabelleD.AddRow("Sammelkonto-Nr", sEchtKonto);
                            }
                        }

                        if (bIsAFK2)
                        {
                            tabelleD.AddRow("Auffangkonto", sMieterNr2);
                        }
                        else
                        {
                            tabelleD.AddRow("Kontoinhaber", sKInhaber2);
                            tabelleD.AddRow("MieterNr", sMieterNr2);
                        }
                    }
                    // The empty row separates the account details from the amount and purpose.
                    tabelleD.AddRow("");
                    tabelleD.AddRow("Betrag", sBetrag);
                    tabelleD.AddRow("Verwendungszweck", sZweck);

                    pPdfCom.Doc.Add(tabelleD.Table);
                }

                // Platz für Unterschriften
                pPdfCom.Doc.Add(new iTextSharp.text.Paragraph(20, " "));

                // Appends signature lines for the "Erstellt" and "Geprueft" roles after the blank
                // spacer paragraph.
                CCtrlStatistik ctrlStat = CCtrlStatistik.getInstance;
                ctrlStat.Unterschriften_PDF(pPdfCom, UZeile.Erstellt | UZeile.Geprueft);

                // *** schliesse PDF
                pPdfCom.Close();

                // The document is returned closed; saving and displaying it is left to the caller.
                return pPdfCom;
            }
            catch (Exception fe)
            {
                // Logs under the "Report Überweisung" title, then rethrows only the message text.
                CU_Logging.Log(U_LogType.Error, "Report Überweisung", fe.Message, fe.StackTrace);
                throw new Exception(fe.Message);
            }
        }

        #endregion Buchung

        #region Report RTS

        #region Pdf
        //---------------------------------
        // MKK_CreateReport_RTS
        //--------------------------------- 
        public int MKK_CreateReport_RTS(string guid, long transID)
        {
            // Same control flow as MKK_CreateReport_Ueberweisung: 0 when reports are disabled or
            // the document was shown, -1 when the builder returned null.
            if (this.DisableReports == true)
            {
                return 0;
            }
            try
            {
                ZenmeVio.CU_PdfDoc pPdfCom = MKK_CreateReport_RTS_PDFDoc(guid, transID);
                if (pPdfCom != null)
                {
                    // Report anzeigen, wenn eine Datei erzeugt wurde.
                    Report_SaveShow_PDF(pPdfCom, true, transID);
                    return 0;
                }
            }
            catch (Exception fe)
            {
                throw new Exception(fe.Message);
            }
            return -1;
        }
        //---------------------------------
        // MKK_CreateReport_RTS_PDFDoc
        //--------------------------------- 
        public ZenmeVio.CU_PdfDoc MKK_CreateReport_RTS_PDFDoc(string guid, long transid)
        {
            if (this.DisableReports == true)
            {
                return null;
            }

            try
            {
                // Uses the same guid lookup and row layout as the transfer report.
                DataTable dt = GetBuchungsInfo(guid);
                DataRow dataRow = null;

                if (dt != null && dt.Rows.Count > 0)
                {
                    // Only the first matching row is used.
                    dataRow = dt.Rows[0];
                }
                else
                {
                    throw new Exception("keine Buchungs-Info");
                }

                // *** erzeuge temporäre PDF-Datei, 
                myReportMode = ReportMode.RM_Buchung;
                CCtrlStatistik pCtrlStat = CCtrlStatistik.getInstance;
                string sKundenLogoPath = "";
                if ((pCtrlStat.PrintKundenLogo) && (pCtrlStat.KundenLogo.Length > 0) && (File.Exists(pCtrlStat.KundenLogo)))
                {
                    sKundenLogoPath = pCtrlStat.KundenLogo;
                }
                System.DateTime currentDate = CU_GV.Now;
                // Same name pattern as a non-storno transfer report, for example "KBuch_TID4711_"
                // plus the date part.
                string sFilenameD = String.Format("KBuch_TID{0}_{1}.pdf", transid, CU_GV.DateForFilename(currentDate));
                string description = CU_GV.KundenName + " - Report Buchungen";
                string sOrt = CU_GV.KundenOrt;

                ZenmeVio.CU_PdfDoc pPdfCom = new ZenmeVio.CU_PdfDoc(sFilenameD, description, sKundenLogoPath, 80, sOrt, SCUser.CUser.getInstance.WinLogin);

                pPdfCom.Open();
                iTextSharp.text.pdf.BaseFont bf = iTextSharp.text.pdf.BaseFont.CreateFont(pPdfCom.BFName, "Cp1252", false);
                iTextSharp.text.Font ReportText = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.BOLD | iTextSharp.text.Font.UNDERLINE);

                // The heading is added before the text defaults below are set; it carries its own
                // explicit font, so the order does not change its look.
                pPdfCom.Doc.Add(new iTextSharp.text.Paragraph(40, "Buchungsbericht", ReportText));

                pPdfCom.FontSize = 11;
                pPdfCom.FontAttr = iTextSharp.text.Font.NORMAL;
                pPdfCom.PadTop = 5;
                pPdfCom.PadBottom = 0;
                pPdfCom.PadLeft = 0;
                pPdfCom.PadRight = 5;
                pPdfCom.Border = 0;

                // *** Buchungsinfo
                BuchungTyp buchungsTyp = (BuchungTyp)Convert.ToInt32(dataRow["BuchungsTyp"]);
                // The booking type label and notice text are fixed here; the stored BuchungsText
                // is not used in this report.
                string sBuchungsTyp = "Rück-Gutschrift";
                string sHinweis = "Der Umsatz konnte keinem Kautionskonto zugeordnet werden und wird an den Absender zurück überwiesen.";

                string Zeitpunkt = Convert.ToDateTime(dataRow["Datum"]).ToString("dd.MM.yyyy HH:mm:ss");

                // "Ausgeführt von" shows the current user, not the user stored on the transaction
                // as in the transfer report.
                string Beauftragt = SCUser.CUser.getInstance.Name;
                string BeauftragtVN = SCUser.CUser.getInstance.Vorname;
                string BeauftragtWinLogin = SCUser.CUser.getInstance.WinLogin;

                string BeauftragtString = String.Format("{0} {1} ({2})", BeauftragtVN, Beauftragt, BeauftragtWinLogin);

                ZenmeVio.CU_Pdf_Table tabelleB = new CU_Pdf_Table(100);
                tabelleB.SetPadding(0, 5, 5, 5);
                tabelleB.AddColumn(1);
                tabelleB.AddColumn(3);
                tabelleB.AddRow("Buchungs-Typ", sBuchungsTyp);
                tabelleB.AddRow("", sHinweis);
                tabelleB.AddRow("Ausgeführt von", BeauftragtString);
                tabelleB.AddRow("Datum/Uhrzeit", Zeitpunkt);
                pPdfCom.Doc.Add(tabelleB.Table);

                int i = 1;
                bool bDrawBS = true;

                // *** Infos Gutschriftskonto
                if (i != 0)
                {
                    // The credit-side columns describe the Auffangkonto the amount is returned
                    // from.
                    bool bIsAFK1 = Convert.ToBoolean(dataRow["H_IsAFK"]);
                    string sWUName1 = dataRow["H_WUName"].ToString();
                    string sKInhaber1 = String.Format("{0} {1}", dataRow["H_Vorname"], dataRow["H_Name"]);
                    string sMieterNr1 = dataRow["H_MieterNr"].ToString();

                    string sTHKonto = dataRow["H_THKonto"].ToString();
                    string sEchtKonto = dataRow["H_EchtKonto"].ToString();
                    // Chooses between the WU's SK_Treu and SK_Echt numbers in the same way as the
                    // transfer report.
                    bool isTrankonto = CBuloKonto.IsTreuhandkonto(Convert.ToInt64(dataRow["HabenKonto_ID"]));

                    pPdfCom.Doc.Add(new iTextSharp.text.Paragraph(40, "Von Auffangkonto:", ReportText));

                    ZenmeVio.CU_Pdf_Table tabelleA = new CU_Pdf_Table(100);
                    tabelleA.SetPadding(0, 5, 5, 5);
                    tabelleA.AddColumn(1);
                    tabelleA.AddColumn(3);
                    tabelleA.AddRow("Unternehmen", sWUName1);

                    long gpv_id1 = Convert.ToInt64(dataRow["H_GPV_ID"]);
                    tabelleA.AddRow("Kontoart", String.Format("{0} ({1})", CBuLoStD.GetNamefromGPVID(gpv_id1), CBuLoStD.GetTechNamefromGPVID(gpv_id1)));

                    if (isTrankonto)
                    {
                        tabelleA.AddRow("Sammelkonto-Nr.", sTHKonto);
                    }
                    else
                    {
                        tabelleA.AddRow("Sammelkonto-Nr.", sEchtKonto);
                    }

                    // Only accounts flagged IsAuffang get a number row; otherwise the table ends
                    // with the collective account number.
                    if (bIsAFK1)
                    {
                        // *** Auffangkonto
                        tabelleA.AddRow("Auffangkonto-Nr.", sMieterNr1);
                    }
                    pPdfCom.Doc.Add(tabelleA.Table);
                }
                // *** Infos Belastungskonto
                if (bDrawBS == true)
                {
                    bool bIsAFK2 = Convert.ToBoolean(dataRow["S_IsAFK"]);
                    string sWUName2 = dataRow["S_WUName"].ToString();
                    string sKInhaber2 = String.Format("{0} {1}", dataRow["S_Vorname"], dataRow["S_Name"]);
                    string sMieterNr2 = dataRow["S_MieterNr"].ToString();

                    // The amount is formatted with the current culture's currency format, as in
                    // the transfer report.
                    string sBetrag = Convert.ToDecimal(dataRow["Betrag"]).ToString("c");
                    string sZweck = dataRow["Zweck"].ToString();

                    // The return-transfer target section is always drawn; its content depends on
                    // the booking type below.
                    pPdfCom.Doc.Add(new iTextSharp.text.Paragraph(40, "Rück-Überweisung nach Konto:", ReportText));

                    ZenmeVio.CU_Pdf_Table tabelleD = new CU_Pdf_Table(100);
                    tabelleD.SetPadding(0, 5, 5, 5);
                    tabelleD.AddColumn(1);
                    tabelleD.AddColumn(3);

                    // Only AbgangExtern adds beneficiary, IBAN and BIC. For any other type this
                    // table shows just the amount and the purpose.
                    if (buchungsTyp == BuchungTyp.AbgangExtern)
                    {
                        tabelleD.AddRow("Begünstigter", dataRow["DestInhaber"].ToString());
                        tabelleD.AddRow("IBAN", dataRow["DestIBAN"].ToString());
                        tabelleD.AddRow("BIC", dataRow["DestBIC"].ToString());
                    }

                    tabelleD.AddRow("");
                    tabelleD.AddRow("Betrag", sBetrag);
                    tabelleD.AddRow("Verwendungszweck", sZweck);
                    pPdfCom.Doc.Add(tabelleD.Table);
                }
                // Platz für Unterschriften
                pPdfCom.Doc.Add(new iTextSharp.text.Paragraph(20, " "));

                CCtrlStatistik ctrlStat = CCtrlStatistik.getInstance;
                // Adds the same two signature lines as the transfer report.
                ctrlStat.Unterschriften_PDF(pPdfCom, UZeile.Erstellt | UZeile.Geprueft);

                // *** schliesse PDF
                pPdfCom.Close();

                return pPdfCom;
            }
            catch (Exception fe)
            {
                // Logs under "Report RTS", then rethrows only the message.
                CU_Logging.Log(U_LogType.Error, "Report RTS", fe.Message, fe.StackTrace);
                throw new Exception(fe.Message);
            }

        }

        #endregion Pdf
        #endregion Report RTS

        #region Bankdokumente

        #region Mahnungen

        #region Query

        #region Zu Mahnende Konten

        //---------------------------------
        // GetMahnstufe
        //--------------------------------- 
        public DataRow GetMahnstufe(int mahnstufe)
        {
            try
            {
                // The stage number is an int formatted straight into the SQL. A missing row makes
                // DBLookUp return null, which leads to the throw below.
                DataRow dr = CU_DBAccess.getInstance.DBLookUp(String.Format("SELECT * from {0} WHERE {1}={2}", "T_MKK_MAHNSTUFEN",
                                                                                    "Mahnstufe", mahnstufe));
                if (dr != null)
                {
                    return dr;
                }
                throw new Exception(String.Format("Mahnstufe '{0}' nicht gefunden", mahnstufe));
            }
            catch (Exception fe)
            {
                // The "not found" message passes through unchanged because only the message is
                // rethrown.
                throw new Exception(fe.Message);
            }
        }
        //---------------------------------
        // GetMahnDate
        //--------------------------------- 
        public DateTime GetMahnDate(int mahnstufe, DateTime datum)
        {
            try
            {
                // The cutoff is the given date moved back by the stage's Zeitabstand in days. For
                // example, a Zeitabstand of 14 turns day 30 into day 16.
                int zeitabstand = Convert.ToInt32(GetMahnstufe(mahnstufe)["Zeitabstand"]);
                return (datum.AddDays(-zeitabstand));
            }
            catch (Exception fe)
            {
                // The new exception takes the caught exception's inner exception, not the caught
                // exception itself.
                throw new Exception("GetMahnDate" + fe.Message, fe.InnerException);
            }
        }

        //---------------------------------
        // qselZuMahnendeKontenM1
        //--------------------------------- 
        public string qselZuMahnendeKontenM1(DateTime mahndatum)
        {
            string qsel = "";
            try
            {
                // The stage-1 cutoff is formatted yyyy-MM-dd and parsed by SQL Server CONVERT with
                // style 102.
                System.DateTime dte = ZenmeVio.CU_GV.ToDate(GetMahnDate(1, mahndatum));
                string datum = dte.ToString("yyyy-MM-dd");
     
                // Per account, all installments due on or before the cutoff are summed. An account
                // is kept when it has no linked dunning, or only stage 0 and not-open ones, and
                // the sum exceeds its balance. Fehlbetrag is the sum minus the balance: due
                // installments of 300, 300 and 300 against a Saldo of 600 give 300. MahnID is 0
                // because no dunning exists yet. Grouping by the dunning's Mahnstufe and Offen can
                // split one account into several rows.
                qsel = String.Format(
                    @"
SELECT 
T_MKK_KAUTIONSRATEN.KONTO_ID AS KontoID, 
0 AS MahnID, 
T_KONTEN.MieterNr, 
T_KONTEN.KONTONR AS KontoNr, 
T_KONTEN.SALDO AS Saldo, 
SUM(T_MKK_KAUTIONSRATEN.SollEinzahlung) AS SummeSoll, 
T_PERSONEN.NAME + ', ' + T_PERSONEN.VORNAME AS Mieter,
T_PERSONEN.NAME AS Nachname, 
T_PERSONEN.VORNAME AS Vorname, 
SUM(T_MKK_KAUTIONSRATEN.SollEinzahlung) - T_KONTEN.SALDO AS Fehlbetrag 
FROM T_PERSONEN 
INNER JOIN T_MKK_KAUTIONSRATEN 
INNER JOIN T_KONTEN ON T_MKK_KAUTIONSRATEN.KONTO_ID = T_KONTEN.KONTO_ID ON T_PERSONEN.PERSON_ID = T_KONTEN.PERSON_ID 
LEFT OUTER JOIN T_MKK_MAHNUNGEN 
RIGHT OUTER JOIN T_MKK_RATEN2MAHN ON T_MKK_MAHNUNGEN.MAHN_ID = T_MKK_RATEN2MAHN.MAHN_ID ON T_MKK_KAUTIONSRATEN.RATEN_ID = T_MKK_RATEN2MAHN.RATEN_ID 
WHERE (T_MKK_KAUTIONSRATEN.SollDatum <= CONVERT(DATETIME, '{0}', 102)) 
GROUP BY 
T_MKK_KAUTIONSRATEN.KONTO_ID, 
T_KONTEN.MieterNr, 
T_KONTEN.KONTONR, 
T_KONTEN.SALDO, 
T_MKK_MAHNUNGEN.Mahnstufe, 
T_MKK_MAHNUNGEN.Offen, 
T_PERSONEN.NAME, 
T_PERSONEN.VORNAME 
HAVING 
(T_MKK_MAHNUNGEN.Mahnstufe IS NULL OR T_MKK_MAHNUNGEN.Mahnstufe = 0) AND 
(T_MKK_MAHNUNGEN.Offen IS NULL OR T_MKK_MAHNUNGEN.Offen = 0) AND 
(SUM(T_MKK_KAUTIONSRATEN.SollEinzahlung) > T_KONTEN.SALDO)", datum);
            }
            catch (Exception fe)
            {
                throw new Exception("qselZuMahnendeKontenM1" + fe.Message, fe.InnerException);
            }
            return qsel;
        }
        //---------------------------------
        // qselZuMahnendeKontenMn
        //--------------------------------- 
        public string qselZuMahnendeKontenMn(int mahnstufe, DateTime datum)
        {
            string qsel = "";
            try
            {
                // The cutoff uses the Zeitabstand of the requested stage, while the query selects
                // dunnings of the previous stage.
                System.DateTime dte = ZenmeVio.CU_GV.ToDate(GetMahnDate(mahnstufe, datum));
                string datum2 = dte.ToString("yyyy-MM-dd");
                // For mahnstufe 2, this picks open stage-1 dunnings dated strictly before the
                // cutoff, where the Saldo stored on the dunning is below its stored sum. The Saldo
                // and Fehlbetrag columns use the account's current T_KONTEN.SALDO instead.
                qsel = String.Format(@"
select  T_KONTEN.KONTO_ID AS KontoID, T_MKK_MAHNUNGEN.MAHN_ID AS MahnID, T_KONTEN.MieterNr, T_KONTEN.KONTONR AS KontoNr, 
T_KONTEN.SALDO AS Saldo, T_MKK_MAHNUNGEN.SumSollEinzahlung AS SummeSoll, 
T_PERSONEN.NAME + ', ' + T_PERSONEN.VORNAME AS Mieter, T_PERSONEN.NAME AS Nachname, T_PERSONEN.VORNAME AS Vorname, 
T_MKK_MAHNUNGEN.SumSollEinzahlung - T_KONTEN.SALDO AS Fehlbetrag 
FROM T_MKK_MAHNUNGEN INNER JOIN 
T_KONTEN ON T_MKK_MAHNUNGEN.KONTO_ID = T_KONTEN.KONTO_ID INNER JOIN 
T_PERSONEN ON T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID 
WHERE (T_MKK_MAHNUNGEN.Mahnstufe = {0}) 
AND (T_MKK_MAHNUNGEN.Offen = 1) 
AND (T_MKK_MAHNUNGEN.Saldo < T_MKK_MAHNUNGEN.SumSollEinzahlung) 
AND (T_MKK_MAHNUNGEN.Datum < CONVERT(DATETIME, '{1}', 102))
", mahnstufe - 1, datum2);
            }
            catch (Exception fe)
            {
                throw new Exception("qselZuMahnendeKontenMn" + fe.Message, fe.InnerException);
            }
            return qsel;
        }

        #endregion Zu Mahnende Konten
        //---------------------------------
        // GetMahnSummen
        //--------------------------------- 
        public DataTable GetMahnSummen(int mahnstufe, DateTime mahndate)
        {
            DataTable dtGrid = null;
            try
            {
                string qselZuMahnendeKonten = "";
                // Stage 0 builds no query, so the method returns null. Stage 1 uses the
                // installment-based query, and every other value uses the previous-stage query.
                switch (mahnstufe)
                {
                    case 0: // Alle
                        break;
                    case 1:
                        qselZuMahnendeKonten = qselZuMahnendeKontenM1(mahndate);
                        break;
                    default:
                        qselZuMahnendeKonten = qselZuMahnendeKontenMn(mahnstufe, mahndate);
                        break;
                }
                if (qselZuMahnendeKonten.Length > 0)
                {
                    // The inner query is wrapped as derived table iq and must expose KontoID,
                    // SummeSoll and Saldo. With no matching accounts, SQL returns Anzahl 0 and
                    // NULL sums.
                    string qsel = String.Format("select COUNT(KontoID) AS Anzahl, SUM(SummeSoll) AS SumSoll, Sum(Saldo) AS SumSaldo FROM ({0}) AS iq", qselZuMahnendeKonten);
                    dtGrid = CU_DBAccess.getInstance.DBRead(qsel);
                }
            }
            catch (Exception fe)
            {
                throw new Exception("GetMahnSummen" + fe.Message, fe.InnerException);
            }
            // The result is null for stage 0 and a one-row table otherwise.
            return dtGrid;
        }
        //---------------------------------
        // qselOffeneMahnungen
        //--------------------------------- 
        public string qselOffeneMahnungen(int mahnstufe)
        {
            try
            {
                // Lists dunnings still marked Offen = 1 together with account and tenant data. The
                // column aliases match those used by the zu-mahnende-Konten queries.
                string qsel = String.Format(@"
select T_MKK_MAHNUNGEN.MAHN_ID AS MahnID, T_MKK_MAHNUNGEN.KONTO_ID AS KontoID, T_MKK_MAHNUNGEN.Datum, T_MKK_MAHNUNGEN.Mahnstufe, 
T_MKK_MAHNUNGEN.SumSollEinzahlung AS SummeSoll, T_MKK_MAHNUNGEN.Saldo, T_MKK_MAHNUNGEN.Fehlbetrag, T_KONTEN.MieterNr, 
T_KONTEN.KONTONR AS KontoNr, 
T_PERSONEN.NAME + ', ' + T_PERSONEN.VORNAME AS Mieter, T_PERSONEN.NAME AS Nachname, T_PERSONEN.VORNAME AS Vorname 
FROM T_PERSONEN INNER JOIN 
T_KONTEN ON T_PERSONEN.PERSON_ID = T_KONTEN.PERSON_ID INNER JOIN 
T_MKK_MAHNUNGEN ON T_KONTEN.KONTO_ID = T_MKK_MAHNUNGEN.KONTO_ID 
WHERE  (T_MKK_MAHNUNGEN.Offen = 1)");
                // A stage of 0 or below leaves the stage filter off, so open dunnings of all
                // stages are listed.
                if (mahnstufe > 0)
                {
                    qsel = String.Format("{0} AND (T_MKK_MAHNUNGEN.Mahnstufe = {1})", qsel, mahnstufe);
                }

                return qsel;
            }
            catch (Exception fe)
            {
                throw new Exception("qselOffeneMahnungen" + fe.Message, fe.InnerException);
            }
        }
        //---------------------------------
        // GetOffeneMahnSummen
        //--------------------------------- 
        public DataTable GetOffeneMahnSummen(int mahnstufe)
        {
            try
            {
                string qselZuMahnendeKonten = qselOffeneMahnungen(mahnstufe);
                // Same aggregation as GetMahnSummen, producing one row with the count and the sums
                // of SummeSoll and Saldo over the open dunnings.
                string qsel = String.Format("select COUNT(KontoID) AS Anzahl, SUM(SummeSoll) AS SumSoll, Sum(Saldo) AS SumSaldo FROM ({0}) AS iq", qselZuMahnendeKonten);
                return (ZenmeVio.CU_DBAccess.getInstance.DBRead(qsel));
            }
            catch (Exception fe)
            {
                // Only the method name and message are kept; the inner exception passed on is that
                // of the caught exception.
                throw new Exception("GetOffeneMahnSummen" + fe.Message, fe.InnerException);
            }
        }

        #endregion Query

        #endregion Mahnungen
        #endregion Bankdokumente

    }
}
