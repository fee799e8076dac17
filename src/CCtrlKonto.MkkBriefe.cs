/*
 * Builds the German-language PDF letters for a rental deposit account: a deposit confirmation, a
 * payment history, a notice of a single booking (two overloads) and a closing statement. The
 * letter methods here all follow the same path. They return null when DisableReports is set or
 * when the account row, the account holders or the housing company row is missing. They then set
 * myReportMode on the instance, call InitPdfBrief, add a 200-point spacer under the letterhead,
 * add paragraphs and CU_Pdf_Table blocks, end with AddBriefGruss and Close, and return the closed
 * document. The two-page letters call Doc.NewPage and then InitPdfBrief again with true before the
 * second page. Any exception is logged under a letter-specific title and rethrown as a new
 * Exception that carries only the message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SBUL_BusinessLogic;
using System.Diagnostics;
using ZenmeVio;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace TelraRa
{
    public partial class CCtrlKonto : CCtrlReport
    {
        #region  Buchungs-Report

        /// <summary>
        /// Builds the deposit confirmation for one account. It returns null when reports are
        /// disabled or any of the three lookups below yields no rows, so the caller must handle a
        /// null result without an error being logged. The wording and several table cells depend on
        /// whether CBuloKonto.IsTreuhandkonto reports a trust account.
        /// </summary>
        public CU_PdfDoc MKK_Brief_Kontoauszug_PDFDoc(long iKontoID, string sLogo, float fLogoPercent, string sLogoFuss, float fLogoFussPercent, List<string> lsFooter)
        {
            // pruefe, ob Reports per SCWR generier werden sollen
            if (DisableReports)
                return null;

            // Everything after the disabled check runs inside this try, so a missing column or a
            // value that cannot be converted to decimal is logged as "Report Konto-Auszug" and
            // then rethrown.
            try
            {
                // jetzt Konto-Daten
                DataTable dt_Konto = CBuloKonto.GetKonto(iKontoID);

                // Only the first row of this table is read below, so any extra rows are ignored.
                if (dt_Konto == null || dt_Konto.Rows.Count == 0)
                    return null;

                // jetzt die Kontoinhaber mit ihren Adressdaten
                DataTable dtKontoinhaber = this.GetListeKontoinhaber(dt_Konto);

                // The holder list is derived from the account table, so this lookup can only run
                // after the account row has been checked.
                if (dtKontoinhaber == null || dtKontoinhaber.Rows.Count == 0)
                    return null;

                // jetzt die Wohnungsverwaltung
                DataTable dt_Wogenossenschaft = this.GetWUzuKontoID(iKontoID);

                // The housing company row supplies the holder name and, for trust accounts, the
                // SK_Treu account number used in the body text.
                if (dt_Wogenossenschaft == null || dt_Wogenossenschaft.Rows.Count == 0)
                    return null;
              
                // hole Statistikdaten der PdfTexte
                CCtrlStatistik ctrlStat = CCtrlStatistik.getInstance;

                // pruefe, ob Tretuhandkonto
                bool bIsTreuhand = CBuloKonto.IsTreuhandkonto(iKontoID);

                // The report mode is stored on the instance and stays set after this method
                // returns. It is set before InitPdfBrief runs.
                this.myReportMode = ReportMode.RM_Kontoauszug;

                // The file name is the prefix, the tenant number and the CU_GV timestamp. For
                // tenant number 4711 it becomes "KautBest_4711_" followed by the DateForFilename
                // text and ".pdf".
                string sFilename = string.Format("KautBest_{0}_{1}.pdf", dt_Konto.Rows[0]["MieterNr"].ToString(), CU_GV.DateForFilename(CU_GV.Now));

                CU_PdfDoc brief = null;
                // InitPdfBrief receives a null document and the flag false here. Its return value
                // is the document that all later content is added to.
                brief = this.InitPdfBrief(brief, sFilename, false, dtKontoinhaber, dt_Wogenossenschaft, sLogo, fLogoPercent, sLogoFuss, fLogoFussPercent);
                // The base font uses code page 1252 and is not embedded (third argument false).
                // This code page covers the umlauts, the euro sign and the paragraph sign that
                // appear in the letter texts.
                BaseFont basefontNormal = BaseFont.CreateFont(brief.BFName, BaseFont.CP1252, false);

                Font font11Header = new Font(basefontNormal, 11, Font.BOLD);
                Font fontNormal10 = new Font(basefontNormal, 10, Font.NORMAL);
                Font fontNormal6Anmerkung = new Font(basefontNormal, 6, Font.UNDERLINE);
                // The content byte is fetched here, but the only call made on it in this method is
                // SetLineWidth.
                PdfContentByte cb = brief.ContentByte(10, 0.5f);

                // This line break is placed between the salutation and the first body sentence in
                // the formatted paragraphs.
                string s11Eol = "\n";
             
                // For a trust account this name from the housing company is shown as the account
                // holder. Otherwise the holders' own names are shown.
                string sKontoInhaber = dt_Wogenossenschaft.Rows[0]["NAME"].ToString();
              
                int iKontoinhaber = dtKontoinhaber.Rows.Count;
                // The holder table supplies both the names and the address text. For a non-trust
                // account the same names fill both the holder row and the tenant row.
                string sAdrNamen = this.GetAdrNamen(dtKontoinhaber);
                string sAdr = this.GetAdresse(dtKontoinhaber);

                // Platzhalter nach Briefkopf
                brief.Doc.Add(new Paragraph(200, " ", fontNormal10));

                string s11;

                // The bold header cites the tenant number for a trust account and the account
                // number KONTONR otherwise.
                if (bIsTreuhand)
                    s11 = string.Format("Kautionsbestätigung gem. § 551 BGB für Mieter-Nr. {0}", dt_Konto.Rows[0]["MieterNr"].ToString());
                else
                    s11 = string.Format("Kautionsbestätigung gem. § 551 BGB für Konto-Nr. {0}", dt_Konto.Rows[0]["KONTONR"].ToString());

                brief.Doc.Add(new Paragraph(20, s11, font11Header));

                // Einfügen gerader Linie
                cb.SetLineWidth(0.5f);

                // A trust account is identified by the housing company's SK_Treu number. Any other
                // account is identified by its own KONTONR.
                if (bIsTreuhand)
                    s11 = string.Format("Sehr geehrte Damen und Herren,{0}wir bestätigen Ihnen hiermit, dass auf das Treuhandkonto Nr. {1} folgende Kaution geleistet wurde:",
                          s11Eol, dt_Wogenossenschaft.Rows[0]["SK_Treu"].ToString());
                else
                    s11 = string.Format("Sehr geehrte Damen und Herren,{0}wir bestätigen Ihnen hiermit, dass auf das Konto Nr. {1} folgende Kaution geleistet wurde:", 
                          s11Eol, dt_Konto.Rows[0]["KONTONR"].ToString());

                brief.Doc.Add(new Paragraph(20, s11, fontNormal10));
              
                // fUFZEILEN fuer Summarys
                int iFooterHeightSum = 15;

                // erzeuge neue Tabelle
                CU_Pdf_Table pdfTab = new CU_Pdf_Table(100, 0, 10f);
                // The column weights 1 and 2 give the label column one third of the table width
                // and the value column two thirds.
                pdfTab.SetPadding(5, 2, 5, 5);
                pdfTab.AddColumn(1f);
                pdfTab.AddColumn(2f);

                #region   zweiter Textblock: Vermieter, Objekt, Mieter, Vertrag
               
                string sCol1 = "";
                string sCol2 = "";

                // Kautions_Soll is formatted with N2 in the current culture plus a euro sign. For
                // 1500, de-DE gives "1.500,00 €" and en-US gives "1,500.00 €".
                sCol1 = "Grundkaution";
                sCol2 = Convert.ToDecimal(dt_Konto.Rows[0]["Kautions_Soll"]).ToString("N2") + " €";
                pdfTab.AddRow(new string[] { sCol1, sCol2 }, 10, 0, iFooterHeightSum);

                // The balance row is left out for mandant "DSGF". For all other mandants it shows
                // SALDO dated with CU_GV.Today.
                if(CU_GV.Mandant != "DSGF")
                {
                    sCol1 = "Saldo per " + CU_GV.Today.ToShortDateString();
                    sCol2 = Convert.ToDecimal(dt_Konto.Rows[0]["SALDO"]).ToString("N2") + " €";
                    pdfTab.AddRow(new string[] { sCol1, sCol2 }, 10, 0, iFooterHeightSum);
                }

                // For mandant "DSGF" the label reads "Kontoinhaber/Vermieter". Other mandants keep
                // the plain label.
                sCol1 = "Kontoinhaber";
                if(CU_GV.Mandant == "DSGF")
                    sCol1 += "/Vermieter";

                // A trust account shows the housing company name here. Other accounts repeat the
                // holder names that also appear in the tenant row.
                if (bIsTreuhand)
                    sCol2 = sKontoInhaber;
                else
                    sCol2 = sAdrNamen;
                pdfTab.AddRow(new string[] { sCol1, sCol2 }, 10, 0, iFooterHeightSum);

                sCol1 = "Objekt";
                sCol2 = sAdr;

                pdfTab.AddRow(new string[] { sCol1, sCol2 }, 10, 0,iFooterHeightSum );

                sCol1 = "Mieter";
                sCol2 = sAdrNamen;
                pdfTab.AddRow(new string[] { sCol1, sCol2 }, 10, 0, iFooterHeightSum );

                // The table is added to the document only after all its rows exist, so it is
                // placed under the salutation paragraph.
                brief.Doc.Add(pdfTab.Table);

                #endregion

                // Zins-Text holen und einfuegen
                string sGVName = CU_GV.KundenName;
                // The interest text names the customer from CU_GV.KundenName. It is added as a
                // plain paragraph with 13-point leading.
                sCol1 = "Für das Konto gilt der Zinssatz für Spareinlagen mit 3-monatiger Kündigungsfrist bei der " + sGVName +
                        ". Die Zinsen werden jährlich und bei Kautionsauflösung (ggf. abzüglich Kapitalertragsteuer im Rahmen der gesetzlichen Vorschriften) vergütet und dem Kapital zugeschlagen. Sie erhöhen die Kautionsleistung und sind zusammen mit dieser zur Auszahlung fällig.";

                brief.Doc.Add(new Paragraph(13f, sCol1, fontNormal10));

                // The legal paragraph differs by account type. Only the non-trust text says the
                // savings deposit belongs to the tenant and is pledged to the landlord.
                if (bIsTreuhand)
                    sCol2 =
                       "Der Kontoinhaber hat der " + sGVName +
                       " erklärt, dass auf dieses Konto ausnahmslos Beträge eingezahlt werden, die er gem. § 551 Abs. 3 BGB als Gelder des Mieters von seinem Vermögen gesondert zu halten hat, die ihm also in seiner Stellung als Vermieter treuhänderisch anvertraut worden sind.";
                else
                    sCol2 =
                      "Der Kontoinhaber hat der " + sGVName +
                      " erklärt, dass auf dieses Konto ausnahmslos Beträge eingezahlt werden, die er gem. § 551 Abs. 3 BGB als Gelder des Mieters von seinem Vermögen gesondert zu halten hat. Gläubiger der Spareinlage ist der Mieter. Die Einlage wird zugunsten des Vermieters verpfändet."; 
       
                brief.Doc.Add(new Paragraph(13f, sCol2, fontNormal10));

                string s3 =
                    "Mit Rücksicht auf die Erklärung des Kontoinhabers wird die Sparkasse weder ein Aufrechnungs- noch ein ihr sonst zustehendes Pfand- oder Zurückbehaltungsrecht geltend machen, es sei denn wegen Forderungen, die in Bezug auf dieses Konto selbst entstanden sind.";

                    // A second sentence is appended after a line break. Payouts are tied to the
                    // account holder for a trust account and to the landlord otherwise.
                    s3 = s3 +
                        "\n" +
                        "Auszahlungen zu Lasten dieses Kontos sind nur durch den " + 
                        (bIsTreuhand ? "Kontoinhaber" : "Vermieter") + " und dessen Bevollmächtigte möglich.";

                brief.Doc.Add(new Paragraph(13f, s3, fontNormal10));

                // The closing greeting must be added before Close, because nothing can be added
                // after the document is closed.
                this.AddBriefGruss(brief, fontNormal10);

                brief.Close();

                return brief;
            }
            catch (Exception ex)
            {
                // The log entry keeps the original stack trace. The rethrown exception carries
                // only the message text.
                CU_Logging.Log(U_LogType.CU_LT_EXCEPTION, "Report Konto-Auszug", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
        }//PDFDoc

        /// <summary>
        /// Builds the payment history letter. Besides the three lookups, it needs sQuery to return
        /// at least one booking row with the columns BTag, NTText, Zweck, Betrag and Saldo. It
        /// returns null if the query text is null, empty or yields no rows.
        /// </summary>
        public CU_PdfDoc MKK_Brief_Zahlungsbest_PDFDoc(long kontoID, string sQuery, string sLogo, float fLogoPercent, string sLogoFooter, float fLogoFooterPercent, List<string> lsFooter)
        {
            // pruefe, ob Reports per SCWR generier werden sollen
            if (DisableReports)
                return null;

            try
            {
                // jetzt Konto-Daten
                DataTable dt_Konto = CBuloKonto.GetKonto(kontoID);

                if (dt_Konto == null || dt_Konto.Rows.Count == 0)
                    return null;

                // jetzt die Kontoinhaber mit ihren Adressdaten
                DataTable dtKontoinhaber = this.GetListeKontoinhaber(dt_Konto);

                if (dtKontoinhaber == null || dtKontoinhaber.Rows.Count == 0)
                    return null;

                // jetzt die Wohnungsverwaltung
                DataTable dt_Wogenossenschaft = this.GetWUzuKontoID(kontoID);

                if (dt_Wogenossenschaft == null || dt_Wogenossenschaft.Rows.Count == 0)
                    return null;

                 // lese die Buchungen
                    DataTable dt_Buchungen = null;
                    // Every "@KONTO_ID" in the query text is replaced by the number as text. With
                    // kontoID 42, "... WHERE KONTO_ID = @KONTO_ID" becomes "... WHERE KONTO_ID =
                    // 42".
                    if (sQuery != null && sQuery.Length > 0)
                    {
                        string sQueryInstance = sQuery.Replace("@KONTO_ID", kontoID.ToString());
                        dt_Buchungen = CU_DBAccess.getInstance.DBRead(sQueryInstance);
                    }

                    // This check also covers a null or empty query, so a letter with an empty
                    // booking table is never produced.
                    if (dt_Buchungen == null || dt_Buchungen.Rows.Count == 0)
                        return null;

                // hole Statistikdaten der PdfTexte
                CCtrlStatistik ctrlStat = CCtrlStatistik.getInstance;

                // pruefe, ob Tretuhandkonto
                bool bIsTreuhand = CBuloKonto.IsTreuhandkonto(kontoID);

                // This letter uses the same report mode as the deposit confirmation.
                this.myReportMode = ReportMode.RM_Kontoauszug;
                // Same naming scheme as the confirmation but with the prefix "ZahlungsBest".
                string sFilename = string.Format("ZahlungsBest_{0}_{1}.pdf", dt_Konto.Rows[0]["MieterNr"].ToString(), CU_GV.DateForFilename(CU_GV.Now));

                DateTime dtPrint = CU_GV.Now;

                CU_PdfDoc brief = null;
                brief = this.InitPdfBrief(brief, sFilename, false, dtKontoinhaber, dt_Wogenossenschaft, sLogo, fLogoPercent, sLogoFooter, fLogoFooterPercent);
                BaseFont basefontNormal = BaseFont.CreateFont(brief.BFName, BaseFont.CP1252, false);

                Font font11Header = new Font(basefontNormal, 11, Font.BOLD);
                Font font11bold = new Font(basefontNormal, 11, Font.BOLD);
                Font fontNormal10 = new Font(basefontNormal, 10, Font.NORMAL);
                Font fontNormal6Anmerkung = new Font(basefontNormal, 6, Font.UNDERLINE);
                PdfContentByte cb = brief.ContentByte(10, 0.5f);

                string s11Eol = "\n";

                string sKontoInhaber = dt_Wogenossenschaft.Rows[0]["NAME"].ToString();
                string sWUKuerzel = dt_Wogenossenschaft.Rows[0]["Telefon_1"].ToString();

                int iKontoinhaber = dtKontoinhaber.Rows.Count;
                string sAdrNamen = this.GetAdrNamen(dtKontoinhaber);
                string sAdr = this.GetAdresse(dtKontoinhaber);

                // Platzhalter nach Briefkopf
                brief.Doc.Add(new Paragraph(200, " ", fontNormal10));

                string s11;




                // Einfügen gerader Linie
                cb.SetLineWidth(0.5f);
                // Mandants "DSGF" and "DSGF_HGP" get a "Zahlungsverlauf" title, an info table and
                // a salutation written on behalf of the landlord. All other mandants get a bold
                // header with the tenant number and a salutation that continues into a second bold
                // line.
                if (CU_GV.Mandant == "DSGF" || CU_GV.Mandant == "DSGF_HGP")
                {
                    // Einfügen Überschrift
                    brief.Doc.Add(new Paragraph(20, "Zahlungsverlauf", font11bold));

                    //Infos per Tabelle
                    CU_Pdf_Table pdfTabInfo = new CU_Pdf_Table(100, 0, 20f);
                    pdfTabInfo.SetPadding(5, 2, 5, 5);
                    pdfTabInfo.AddColumn(1f);
                    pdfTabInfo.AddColumn(2f);

                    #region   Vermieter, Objekt, Mieter, Mieter-Nr.

                    string sCol21 = "";
                    string sCol22 = "";

                    sCol21 = "Kontoinhaber/Vermieter";
                    // As in the confirmation, a trust account shows the housing company name and
                    // any other account shows the holder names.
                    sCol22 = bIsTreuhand? sKontoInhaber : sAdrNamen;

                    pdfTabInfo.AddRow(new string[] { sCol21, sCol22 }, 10);

                    sCol21 = "Objekt";
                    sCol22 = sAdr;
                     
                    pdfTabInfo.AddRow(new string[] { sCol21, sCol22 }, 10);

                    sCol21 = "Mieter";

                    string mieter = sAdrNamen;

                    sCol22 = mieter;


                    pdfTabInfo.AddRow(new string[] { sCol21, sCol22 }, 10);

                    sCol21 = "Mieter-Nr.";
                    // The tenant number row appears only in this mandant branch. The other branch
                    // puts the number in the headers instead.
                    sCol22 = dt_Konto.Rows[0]["MieterNr"].ToString();

                    pdfTabInfo.AddRow(new string[] { sCol21, sCol22 }, 10);
                    brief.Doc.Add(pdfTabInfo.Table);

                    #endregion


                    s11 = string.Format("Sehr geehrte Damen und Herren,{0}nachfolgend erhalten Sie im Auftrag Ihres Vermieters den Verlauf der Zahlungen Ihrer Mietkaution.", s11Eol);
                    brief.Doc.Add(new Paragraph(20, s11, fontNormal10));
                }
                else
                {
                    // The two bold lines bracket a normal-weight sentence that stops at "die
                    // angeforderte". The second bold line completes that phrase.
                    s11 = string.Format("Zahlungsbestätigung für MieterNr. {0}", dt_Konto.Rows[0]["MieterNr"].ToString());
                    // Einfügen Überschrift
                    brief.Doc.Add(new Paragraph(20, s11, font11Header));
                    s11 = string.Format("Sehr geehrte Damen und Herren,{0}nachfolgend erhalten Sie die angeforderte", s11Eol);
                    // Einfügen Überschrift Zeile 4
                    brief.Doc.Add(new Paragraph(20, s11, fontNormal10));

                    s11 = string.Format("Übersicht über die Nachträge für Mieter-Nr.: {0}", dt_Konto.Rows[0]["MieterNr"].ToString());
                    brief.Doc.Add(new Paragraph(20, s11, font11Header));
                }


                // The booking table is added after whichever header branch ran, so it always
                // follows the salutation.
                CU_Pdf_Table pdfTab = new CU_Pdf_Table(100, 0, 20f);

                // fußzeilen fuer Summarys and andere Werte
               int iFooterHeightSum = 15;

                // The five weights sum to 7.5. Zweck gets 3 of 7.5 parts, which is 40 percent of
                // the width, and each of the other four gets 13 to 20 percent.
                pdfTab.AddColumn(1f, 1, 10, 0, iFooterHeightSum);
                pdfTab.AddColumn(1.5f, 0, 10, 0, iFooterHeightSum);
                pdfTab.AddColumn(3f, 0, 10, 0, iFooterHeightSum);
                pdfTab.AddColumn(1f, 2, 10, 0, iFooterHeightSum);
                pdfTab.AddColumn(1f, 2, 10, 0, iFooterHeightSum);

                pdfTab.SetPadding(5, 2, 5, 5);

                //Zeile Grau
                pdfTab.Background = iTextSharp.text.Color.LIGHT_GRAY;
                pdfTab.AddRow(new string[] { "Datum", "Nachtragstext", "Zweck", "Umsatz", "Saldo" }, 10, 0, iFooterHeightSum);

                pdfTab.Background = iTextSharp.text.Color.WHITE;
                //Zeilen

                foreach (DataRow drBuchung in dt_Buchungen.Rows)
                {
                    // One table row is added per booking, in the order the query returns them. The
                    // date is shown in short form. Betrag and Saldo use plain ToString rather than
                    // N2, so their format follows the column type and culture. A null BTag makes
                    // Convert.ToDateTime throw, and the catch below logs it.
                    pdfTab.AddRow(new string[] { Convert.ToDateTime(drBuchung["BTag"]).ToShortDateString(), drBuchung["NTText"].ToString(), drBuchung["Zweck"].ToString(), drBuchung["Betrag"].ToString(), drBuchung["Saldo"].ToString() }, 10, 0, iFooterHeightSum);
                }

                brief.Doc.Add(pdfTab.Table);


                this.AddBriefGruss(brief, fontNormal10);

                brief.Close();

                return brief;
            }
            catch (Exception ex)
            {
                // Logged as "Report Zahlungsverlauf", then rethrown with the message only.
                CU_Logging.Log(U_LogType.CU_LT_EXCEPTION, "Report Zahlungsverlauf", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
        }//PDFDoc



        #endregion

        #region  Buchungs-Report

        /// <summary>
        /// Looks up a booking by its GUID text and passes the first row to the DataRow overload,
        /// with null for the footer list. If no row is found it throws "keine Buchungs-Info" inside
        /// its own try, so that case is logged as "Report Überweisung". An exception from the inner
        /// overload is logged twice, once under each title.
        /// </summary>
        public CU_PdfDoc MKK_Brief_Einzahlung_PDFDoc(long iKontoID, string sGuid, string sLogo, float fLogoPercent, string sLogoFuss, float fLogoFussPercent, List<string> lsFooter)
        {
            // pruefe, ob Reports per SCWR generier werden sollen
            if (DisableReports)
                return null;

            try
            {
                // jetzt Buchungs-Daten
                DataTable dt_Buchung = this.GetBuchungsInfo(sGuid);

                DataRow dr_Buchung = null;
                // Only the first booking row is used, even if the GUID lookup returns several.
                if (dt_Buchung != null && dt_Buchung.Rows.Count > 0)
                {
                    dr_Buchung = dt_Buchung.Rows[0];
                    return MKK_Brief_Einzahlung_PDFDoc(iKontoID, dr_Buchung, sLogo, fLogoPercent, sLogoFuss, fLogoFussPercent, null);
                }
                else
                {
                    throw new Exception("keine Buchungs-Info");
                }
           }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.CU_LT_EXCEPTION, "Report Überweisung", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Builds a two-page booking notice. Page one addresses the tenant and shows the trustee's
        /// address. Page two addresses a general recipient and names the tenant. drBuchung must
        /// contain Zeitpunkt and Betrag. The balance comes from the account row, not from the
        /// booking.
        /// </summary>
        public CU_PdfDoc MKK_Brief_Einzahlung_PDFDoc(long iKontoID, System.Data.DataRow drBuchung, string sLogo, float fLogoPercent, string sLogoFuss, float fLogoFussPercent, List<string> lsFooter)
        {
            // pruefe, ob Reports per SCWR generier werden sollen
            if (DisableReports)
                return null;

            try
            {
                // jetzt Konto-Daten
                DataTable dt_Konto = CBuloKonto.GetKonto(iKontoID);

                if (dt_Konto == null || dt_Konto.Rows.Count == 0)
                    return null;

                // jetzt die Kontoinhaber mit ihren Adressdaten
                DataTable dtKontoinhaber = this.GetListeKontoinhaber(dt_Konto);

                if (dtKontoinhaber == null || dtKontoinhaber.Rows.Count == 0)
                    return null;

                // jetzt die Wohnungsverwaltung
                DataTable dt_Wogenossenschaft = this.GetWUzuKontoID(iKontoID);

                if (dt_Wogenossenschaft == null || dt_Wogenossenschaft.Rows.Count == 0)
                    return null;

                // hole Statistikdaten der PdfTexte
                CCtrlStatistik ctrlStat = CCtrlStatistik.getInstance;

                // pruefe, ob Tretuhandkonto
                bool bIsTreuhand = CBuloKonto.IsTreuhandkonto(iKontoID);

                // Unlike the other letters, this one sets the booking report mode.
                this.myReportMode = ReportMode.RM_Buchung;
                string sFilename = string.Format("Einzahlung_Brief_{0}_{1}.pdf", dt_Konto.Rows[0]["MieterNr"].ToString(), CU_GV.DateForFilename(CU_GV.Now));

                CU_PdfDoc brief = null;
                brief = this.InitPdfBrief(brief, sFilename, false, dtKontoinhaber, dt_Wogenossenschaft, sLogo, fLogoPercent, sLogoFuss, fLogoFussPercent);
                BaseFont basefontNormal = BaseFont.CreateFont(brief.BFName, BaseFont.CP1252, false);

                Font font11Header = new Font(basefontNormal, 11, Font.BOLD);
                Font fontNormal10 = new Font(basefontNormal, 10, Font.NORMAL);
                Font fontNormal6Anmerkung = new Font(basefontNormal, 6, Font.UNDERLINE);
                PdfContentByte cb = brief.ContentByte(10, 0.5f);

                string s11Eol = "\n";

                // Name, street, postcode and town of the housing company form the trustee block on
                // page one.
                string sKontoInhaber = dt_Wogenossenschaft.Rows[0]["NAME"].ToString();
                string sWU_Strasse = dt_Wogenossenschaft.Rows[0]["STRASSE_NR"].ToString();
                string sWU_PLZ = dt_Wogenossenschaft.Rows[0]["POSTLEITZAHL"].ToString();
                string sWU_Ort = dt_Wogenossenschaft.Rows[0]["ORT"].ToString();

                int iKontoinhaber = dtKontoinhaber.Rows.Count;
                string sAdrNamen = this.GetAdrNamen(dtKontoinhaber);
                string sAdr = this.GetAdresse(dtKontoinhaber);

                // Platzhalter nach Briefkopf
                brief.Doc.Add(new Paragraph(200, " ", fontNormal10));

                string s5;


                //Kontoinhaber**function***************************************************
                CU_Pdf_Table pdfTab = new CU_Pdf_Table(100, 0, 0f);
                pdfTab.SetPadding(0, 2, 0, 2);
                pdfTab.AddColumn(1f);
                pdfTab.AddColumn(3f);

                // The rows use size 11 with CU_UseBoldAttribute.Always.
                pdfTab.AddRow(new string[] { "MieterNr.:", dt_Konto.Rows[0]["MieterNr"].ToString() }, 11, CU_UseBoldAttribute.Always);
                pdfTab.AddRow(new string[] { "Treuhänder:", sKontoInhaber }, 11, CU_UseBoldAttribute.Always);
                // Empty label cells keep the street and the "postcode town" line aligned under the
                // value of the Treuhänder row.
                pdfTab.AddRow(new string[] { "", sWU_Strasse }, 11, CU_UseBoldAttribute.Always);
                pdfTab.AddRow(new string[] { "", sWU_PLZ + " " + sWU_Ort }, 11, CU_UseBoldAttribute.Always);


                brief.Doc.Add(pdfTab.Table);

                s5 = "Sehr geehrte Mieterin, sehr geehrter Mieter,";

                brief.Doc.Add(new Paragraph(30, s5, fontNormal10));

                // The format puts a line break before "am" and another after "Höhe". With Betrag
                // 250, the amount prints as "250,00" in de-DE.
                s5 = string.Format("{0}am {1} haben wir auf Ihrem Mietkautionskonto einen Umsatz in Höhe{0} von {2:N2} EUR gebucht.",
                    s11Eol, Convert.ToDateTime(drBuchung["Zeitpunkt"]).ToShortDateString(), Convert.ToDecimal(drBuchung["Betrag"]));

                brief.Doc.Add(new Paragraph(15, s5, fontNormal10));

                // The balance is SALDO from the account row, dated with today. It is not derived
                // from the booking amount, so it reflects whatever the account row holds when the
                // letter is generated.
                s5 = string.Format("{0}Damit ergibt sich per {1} folgender Saldo: {2:N2} EUR.",
                 s11Eol, CU_GV.Today.ToShortDateString(), Convert.ToDecimal(dt_Konto.Rows[0]["SALDO"]));

                brief.Doc.Add(new Paragraph(15, s5, fontNormal10));


                // The greeting closes page one before the page break.
                this.AddBriefGruss(brief, fontNormal10);

                //Folgeseite/////////////////////////////////////////////////////////////////////////////
                brief.Doc.NewPage();

                // InitPdfBrief now receives the existing document and the flag true after NewPage.
                // Its return value replaces brief, and page two's content goes into that document.
                brief = this.InitPdfBrief(brief, sFilename, true, dtKontoinhaber, dt_Wogenossenschaft, sLogo, fLogoPercent, sLogoFuss, fLogoFussPercent);

                // The spacer is repeated so that page two's text also starts below the letterhead.
                brief.Doc.Add(new Paragraph(200, " ", fontNormal10));


                //Kontoinhaber**function***************************************************
                CU_Pdf_Table pdfTab1 = new CU_Pdf_Table(100, 0, 0f);
                // The same 25/75 split as page one, but only the tenant number row is shown.
                pdfTab1.SetPadding(0, 2, 0, 2);
                pdfTab1.AddColumn(1f, 0, 10);
                pdfTab1.AddColumn(3f, 0, 10);

                pdfTab1.AddRow(new string[] { "MieterNr.:", dt_Konto.Rows[0]["MieterNr"].ToString() }, 11, CU_UseBoldAttribute.Always);

                brief.Doc.Add(pdfTab1.Table);

                s5 = "Sehr geehrte Damen und Herren,";

                brief.Doc.Add(new Paragraph(30, s5, fontNormal10));


                // This table uses no font or bold arguments, so the tenant names and address use
                // its default row style.
                CU_Pdf_Table pdfTab2 = new CU_Pdf_Table(100, 0, 15f);
                pdfTab2.SetPadding(0, 2, 0, 2);
                pdfTab2.AddColumn(1f);
                pdfTab2.AddColumn(3f);

                pdfTab2.AddRow(new string[] { "der Mieter:", sAdrNamen });
                pdfTab2.AddRow(new string[] { "", sAdr });

                brief.Doc.Add(pdfTab2.Table);

                // The argument order differs from page one: {0} is the booking date and {1} is the
                // line break after "Höhe".
                s5 = string.Format("hat am {0} auf Ihr Mietkautionskonto einen Umsatz in Höhe{1} von {2:N2} EUR gebucht.",
                    Convert.ToDateTime(drBuchung["Zeitpunkt"]).ToShortDateString(), s11Eol, Convert.ToDecimal(drBuchung["Betrag"]));

                brief.Doc.Add(new Paragraph(15, s5, fontNormal10));

                // Same balance sentence as on page one, read from the same SALDO value.
                s5 = string.Format("{0}Damit ergibt sich per {1} folgender Saldo: {2:N2} EUR.",
                 s11Eol, CU_GV.Today.ToShortDateString(), Convert.ToDecimal(dt_Konto.Rows[0]["SALDO"]));

                brief.Doc.Add(new Paragraph(15, s5, fontNormal10));


                this.AddBriefGruss(brief, fontNormal10);

                brief.Close();

                return brief;
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.CU_LT_EXCEPTION, "Brief Einzahlung", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
        }//PDFDoc
        #endregion

        #region  Brief Auflösung


        /// <summary>
        /// Builds the two-page closing statement. Page one tells the tenant how the payout was
        /// split and to which IBAN the refund went. Page two lists both shares with their IBANs.
        /// The account row must contain RZA_Mieter, RZA_WU, Auszahlung, DestIBAN, WU_DestIBAN and
        /// Aufloesungsdatum.
        /// </summary>
        public CU_PdfDoc MKK_Brief_Aufloesung_PDFDoc(long iKontoID, string sLogo, float fLogoPercent, string sLogoFuss, float fLogoFussPercent, List<string> lsFooter)
        {
            // pruefe, ob Reports per SCWR generier werden sollen
            if (DisableReports)
                return null;

            try
            {
                // jetzt Konto-Daten
                DataTable dt_Konto = CBuloKonto.GetKonto(iKontoID);

                if (dt_Konto == null || dt_Konto.Rows.Count == 0)
                    return null;

                // jetzt die Kontoinhaber mit ihren Adressdaten
                DataTable dtKontoinhaber = this.GetListeKontoinhaber(dt_Konto);

                if (dtKontoinhaber == null || dtKontoinhaber.Rows.Count == 0)
                    return null;

                // jetzt die Wohnungsverwaltung
                DataTable dt_Wogenossenschaft = this.GetWUzuKontoID(iKontoID);

                if (dt_Wogenossenschaft == null || dt_Wogenossenschaft.Rows.Count == 0)
                    return null;

                // hole Statistikdaten der PdfTexte
                CCtrlStatistik ctrlStat = CCtrlStatistik.getInstance;

                // pruefe, ob Tretuhandkonto
                bool bIsTreuhand = CBuloKonto.IsTreuhandkonto(iKontoID);

                // The report mode for this letter is RM_AufKunde.
                this.myReportMode = ReportMode.RM_AufKunde;

                string sFilename = string.Format("Aufloesung_Brief_{0}_{1}.pdf", dt_Konto.Rows[0]["MieterNr"].ToString(), CU_GV.DateForFilename(CU_GV.Now));

                // The tenant share, the landlord share and the total payout come from the account
                // row. A null value in any of them makes Convert.ToDecimal throw, which ends in
                // the catch below.
                decimal OG_AP = Convert.ToDecimal(dt_Konto.Rows[0]["RZA_Mieter"]);
                decimal WG_Entgelt = Convert.ToDecimal(dt_Konto.Rows[0]["RZA_WU"]);
                decimal dAuszahlung = Convert.ToDecimal(dt_Konto.Rows[0]["Auszahlung"]);
                decimal AP = Decimal.Zero;

                string sWG_Entgelt = string.Format("{0:N2} EUR", WG_Entgelt);
                string sOG_AP = string.Format("{0:N2} EUR", OG_AP);
                string sAuszahlung = string.Format("{0:N2} EUR", dAuszahlung);
                string sIBAN_OG = dt_Konto.Rows[0]["DestIBAN"].ToString();
                string sIBAN_WG = dt_Konto.Rows[0]["WU_DestIBAN"].ToString();
                // The closing date appears in the first sentence of both pages.
                DateTime dtAufloesung = Convert.ToDateTime(dt_Konto.Rows[0]["Aufloesungsdatum"]);
                
                //Kautionsentgelt herausfinden
                DataTable dt_Nachtrage = CBuloKonto.ReadNachtraege(0, iKontoID);
                if (dt_Nachtrage != null && dt_Nachtrage.Rows.Count > 0)
                {
                    
                    // The loop runs backwards from the last row. The first row with text code "YA"
                    // and an amount of exactly -2.5 or -5.0 sets AP to its absolute value and ends
                    // the loop. If the rows at indexes 3 and 7 both match, index 7 wins and AP is
                    // 2.50. Without a match AP stays 0.
                    for (int i = dt_Nachtrage.Rows.Count-1; i >= 0 ; i--)
                    {
                        DataRow dr = dt_Nachtrage.Rows[i];
                        if (dr["NACHTRAGS_TEXTZ"].ToString() == "YA")
                        {
                            decimal nachtragsbetrag = Convert.ToDecimal(dr["NACHTRAGS_BETRAG"]);
                            if (nachtragsbetrag == -2.5m || nachtragsbetrag == -5.0m)
                            {
                                AP = Math.Abs(nachtragsbetrag);
                                break;
                            }
                        }
                    }
                }

                // AP is formatted even when it is zero. The fee text is printed only when AP is
                // greater than zero.
                string sAP = string.Format("{0:N2} EUR", AP);

                // A zero share prints "/" instead of an IBAN. If RZA_WU is 0, page two shows "an
                // IBAN: /" under the landlord's retention.
                if (WG_Entgelt == 0)
                    sIBAN_WG = "/";

                if (OG_AP == 0)
                    sIBAN_OG = "/";


                // Page one is initialised only after all amounts and IBAN texts are prepared, so a
                // data error stops the method before any document is created.
                CU_PdfDoc brief = null;
                brief = this.InitPdfBrief(brief, sFilename, false, dtKontoinhaber, dt_Wogenossenschaft, sLogo, fLogoPercent, sLogoFuss, fLogoFussPercent);
                BaseFont basefontNormal = BaseFont.CreateFont(brief.BFName, BaseFont.CP1252, false);

                Font font11Header = new Font(basefontNormal, 11, Font.BOLD);
                Font fontNormal10 = new Font(basefontNormal, 10, Font.NORMAL);
                Font fontNormal6Anmerkung = new Font(basefontNormal, 6, Font.UNDERLINE);
                PdfContentByte cb = brief.ContentByte(10, 0.5f);

                string s11Eol = "\n";

                string sKontoInhaber = dt_Wogenossenschaft.Rows[0]["NAME"].ToString();
                string sWU_Strasse = dt_Wogenossenschaft.Rows[0]["STRASSE_NR"].ToString();
                string sWU_PLZ = dt_Wogenossenschaft.Rows[0]["POSTLEITZAHL"].ToString();
                string sWU_Ort = dt_Wogenossenschaft.Rows[0]["ORT"].ToString();

                int iKontoinhaber = dtKontoinhaber.Rows.Count;
                string sAdrNamen = this.GetAdrNamen(dtKontoinhaber);
                string sAdr = this.GetAdresse(dtKontoinhaber);

                // Platzhalter nach Briefkopf
                brief.Doc.Add(new Paragraph(200, " ", fontNormal10));

                string s5;


                //Kontoinhaber**function***************************************************
                CU_Pdf_Table pdfTab = new CU_Pdf_Table(100, 0, 0f);
                pdfTab.SetPadding(0, 2, 0, 2);
                pdfTab.AddColumn(1f, 0, 10);
                pdfTab.AddColumn(3f, 0, 10);

                pdfTab.AddRow(new string[] { "MieterNr.:", dt_Konto.Rows[0]["MieterNr"].ToString() }, 11, CU_UseBoldAttribute.Always);
                pdfTab.AddRow(new string[] { "Treuhänder:", sKontoInhaber }, 11, CU_UseBoldAttribute.Always);
                pdfTab.AddRow(new string[] { "", sWU_Strasse }, 11, CU_UseBoldAttribute.Always);
                pdfTab.AddRow(new string[] { "", sWU_PLZ + " " + sWU_Ort }, 11, CU_UseBoldAttribute.Always);

                brief.Doc.Add(pdfTab.Table);

                s5 = "Sehr geehrte Mieterin, sehr geehrter Mieter,";
                brief.Doc.Add(new Paragraph(30, s5, fontNormal10));
                // The total payout is shown before the split. The line break comes before "am" and
                // after "Höhe".
                s5 = string.Format("{0}am {1} haben wir Ihr Mietkautionskonto aufgelöst und das Guthaben in Höhe{0} von {2} wie folgt aufgeteilt:",
                    s11Eol, dtAufloesung.ToShortDateString(), sAuszahlung);
                brief.Doc.Add(new Paragraph(15, s5, fontNormal10));

                // These three equal columns hold the label and amount pairs of the split.
                CU_Pdf_Table pdfTab1 = new CU_Pdf_Table(100, 0, 15f);
                pdfTab1.SetPadding(0, 2, 0, 2);
                pdfTab1.AddColumn(1f);
                pdfTab1.AddColumn(1f, 2, 10);
                pdfTab1.AddColumn(1f);

                pdfTab1.AddRow(new string[] { "Einbehalt für den Vermieter:", sWG_Entgelt });
                pdfTab1.AddRow(new string[] { "", "" });
                pdfTab1.AddRow(new string[] { "Ihre Rückzahlung:", sOG_AP });
                // The closing fee rows and the note in size 8 are added only when the loop above
                // found a fee.
                if (AP > 0)
                {
                    pdfTab1.AddRow(new string[] { "", "" });
                    pdfTab1.AddRow(new string[] { "Auflösungsentgelt:", sAP });
                    pdfTab1.AddRow(new string[] { "(umsatzsteuerfreie Finanzdienstleistung)", "" }, 8);
                }

                brief.Doc.Add(pdfTab1.Table);


                s5 = "\nDen Rückzahlungsbetrag haben wir an folgende Bankverbindung überwiesen:";
                brief.Doc.Add(new Paragraph(15, s5, fontNormal10));

                // Page one shows only the tenant's IBAN. When the tenant share is zero this prints
                // "/".
                CU_Pdf_Table pdfTab1_1 = new CU_Pdf_Table(100, 0, 15f);
                pdfTab1_1.SetPadding(0, 2, 0, 2);
                pdfTab1_1.AddColumn(1f);
                pdfTab1_1.AddColumn(3f);
                pdfTab1_1.AddRow(new string[] { "IBAN", sIBAN_OG });

                brief.Doc.Add(pdfTab1_1.Table);

                this.AddBriefGruss(brief, fontNormal10);

                //Folgeseite/////////////////////////////////////////////////////////////////////////////
                brief.Doc.NewPage();

                // As in the booking notice, the second InitPdfBrief call uses the true flag and
                // runs after NewPage.
                brief = this.InitPdfBrief(brief, sFilename, true, dtKontoinhaber, dt_Wogenossenschaft, sLogo, fLogoPercent, sLogoFuss, fLogoFussPercent);

                brief.Doc.Add(new Paragraph(200, " ", fontNormal10));

                //Kontoinhaber**function***************************************************
                CU_Pdf_Table pdfTab2 = new CU_Pdf_Table(100, 0, 0f);
                pdfTab2.SetPadding(0, 2, 0, 2);
                pdfTab2.AddColumn(1f, 0, 10);
                pdfTab2.AddColumn(3f, 0, 10);

                pdfTab2.AddRow(new string[] { "MieterNr.:", dt_Konto.Rows[0]["MieterNr"].ToString() }, 11, CU_UseBoldAttribute.Always);

                brief.Doc.Add(pdfTab2.Table);

                s5 = "Sehr geehrte Damen und Herren,";

                brief.Doc.Add(new Paragraph(30, s5, fontNormal10));


                // This sentence is split around the tenant names and address table. It reads "am …
                // haben wir das Mietkautionskonto", then the table, then "aufgelöst …".
                s5 = string.Format("{0}am {1} haben wir das Mietkautionskonto", s11Eol, dtAufloesung.ToShortDateString());

                brief.Doc.Add(new Paragraph(15, s5, fontNormal10));


                // This single-column table holds the tenant names on one row and the address on
                // the next.
                CU_Pdf_Table pdfTab2_3 = new CU_Pdf_Table(100, 0, 15f);
                pdfTab2_3.SetPadding(0, 2, 0, 2);
                pdfTab2_3.AddColumn(1f);
                pdfTab2_3.AddRow(new string[] { sAdrNamen });
                pdfTab2_3.AddRow(new string[] { sAdr });


                brief.Doc.Add(pdfTab2_3.Table);

                
                s5 = string.Format("aufgelöst und das Guthaben in Höhe von {0} wie folgt aufgeteilt:", sAuszahlung);
                brief.Doc.Add(new Paragraph(15, s5, fontNormal10));

                CU_Pdf_Table pdfTab2_2 = new CU_Pdf_Table(100, 0, 15f);
                pdfTab2_2.SetPadding(0, 2, 0, 2);
                pdfTab2_2.AddColumn(1f);
                pdfTab2_2.AddColumn(1f, 2, 10);
                pdfTab2_2.AddColumn(1f);


                // Page two pairs each share with its destination IBAN. A zero share shows "/" for
                // its IBAN, as set above.
                pdfTab2_2.AddRow(new string[] { "Einbehalt Vermieter:", sWG_Entgelt });
                pdfTab2_2.AddRow(new string[] { "an IBAN:", sIBAN_WG });
                pdfTab2_2.AddRow(new string[] { "", "" });
                pdfTab2_2.AddRow(new string[] { "Rückzahlung Mieter:", sOG_AP });
                pdfTab2_2.AddRow(new string[] { "an IBAN:", sIBAN_OG });

                if (AP > 0)
                {
                    pdfTab2_2.AddRow(new string[] { "", "" });
                    pdfTab2_2.AddRow(new string[] { "Auflösungsentgelt:", sAP });
                    pdfTab2_2.AddRow(new string[] { "(umsatzsteuerfreie Finanzdienstleistung)", "" }, 8);
                }

                brief.Doc.Add(pdfTab2_2.Table);



                this.AddBriefGruss(brief, fontNormal10);


                brief.Close();

                return brief;
            }
            catch (Exception ex)
            {
                // Logged as "Brief Auflösung" and rethrown with the message only.
                CU_Logging.Log(U_LogType.CU_LT_EXCEPTION, "Brief Auflösung", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
        }//PDFDoc
        #endregion
    }// end of class
}// end of namespace
