/*
 * Builds rotated PDF reports: a table of counts and amounts per product variant or account type, a
 * list of interest-rate changes in a period, a list of current rates including tiered rates, and
 * the filter header of an interest-and-tax report. Each public *_PDFDoc builder follows the same
 * path: it stops when DisableReports is set, logs, sets myReportMode, builds a dated file name
 * under PathReportsBuchhaltung, then creates and opens a CU_PdfDoc. It then adds tables built by
 * the private helpers, closes the document and returns it. The CreateReport_* wrappers without
 * that suffix pass false for the CALNORA flag and hand the closed document to Report_SaveShow_PDF
 * together with TRANS_ID. On an exception, each builder closes any document it opened, logs a
 * blocking error and throws a new exception whose message starts with a report label.
 */
namespace TelraRa
{
   using System;
   using System.Data;
   using System.IO;

   using iTextSharp.text;
   using iTextSharp.text.pdf;

   using SBUL_BusinessLogic;
   
   using ZenmeVio;
   using SCUser;

   public partial class CCtrlStatistik : CCtrlReport
   {
      /// <summary>
      /// Builds the overview from GpvBest_GetData in one of two layouts, chosen by bIsCalnora. One
      /// layout has eight columns for AnzahlVZ/SummeVZ and AnzahlEK/SummeEK. The other has fourteen
      /// columns for the active count and amount plus the UbAuf, UbAus, UbEin, Diff and Korr
      /// amounts. Returns the closed document, or null when DisableReports is set.
      /// </summary>
      public CU_PdfDoc CreateReport_GpvBestand_PDFDoc ( bool bIsCalnora )
      {
         // When reports are disabled, nothing is logged or written, and the caller gets null
         // instead of a document.
         if (true == DisableReports)
         {
            return null;
         }
         CU_Logging.Log(U_LogType.LT_InfoMsg, "Report 'Bestand nach GPVs' erstellen", string.Empty, string.Empty);
         CU_PdfDoc pdfDoc = null;
         try
         {
            // myReportMode is instance state, and nothing in this method resets it. It keeps this
            // report's mode after the method returns or throws.
            myReportMode = ReportMode.RM_GpvBestand;

            CU_Pdf_Table tblData;

            string sRptName = "GPVBest";
            // The file name is the reports folder, a backslash, the fixed prefix GPVBest, an
            // underscore, the CU_GV.DateForFilename value for the current time and .pdf. Two runs
            // get different files only when that value differs.
            string sPdfName = string.Format("{0}\\{1}_{2}.pdf", PathReportsBuchhaltung, sRptName, CU_GV.DateForFilename(CU_GV.Now));
            string sReportTitle = "Sparbuch UL - Bestand";
            if (bIsCalnora)
            {
               sReportTitle = "Sparbuch CALNORA - Bestand nach Kontoarten";
            }
            string sKundenLogo = "";
            // The logo path is used only when printing is enabled, the path is non-empty and the
            // file exists. Otherwise an empty string is passed, so a missing logo file is never
            // handed to CU_PdfDoc.
            if ((true == PrintKundenLogo) && (KundenLogo.Length > 0) && (File.Exists(KundenLogo)))
            {
               sKundenLogo = KundenLogo;
            }
            string sLogoTxt = CU_GV.KundenOrt;
            // Rotate and Open are called here, before any content is added through Doc.Add further
            // down.
            pdfDoc = new CU_PdfDoc(sPdfName, sReportTitle, sKundenLogo, 80, sLogoTxt, CUser.getInstance.WinLogin);
            pdfDoc.Rotate(true);
            pdfDoc.Open();

            // Cp1252 is the Windows Western European code page, which covers the umlauts and the
            // euro sign used in these texts. The false argument means the font is not embedded.
            BaseFont bfont = BaseFont.CreateFont(pdfDoc.BFName, "Cp1252", false);
            Font fontHlp1 = new Font(bfont, 11, Font.BOLD);
            Font fontHlp2 = new Font(bfont, 11, Font.BOLD | Font.UNDERLINE);
            Font fontData = new Font(bfont, 11, Font.NORMAL);
            Font fontSmall = new Font(bfont, 10, Font.NORMAL);


            //-------------------------------------------------------------------------------------
            // sonstiger Text
            string sHlpName = "Produktvariante";
            // The same label is used in the heading text and in the first header cell of the
            // table.
            if (bIsCalnora)
            {
               sHlpName = "Kontoart";
            }
            string sTxt = "Übersicht Bestand nach {0} am {1}";
            string sHlpText = sHlpName;
            // Example: with bIsCalnora false, the heading reads "Übersicht Bestand nach
            // Produktvariante am " followed by today's short date in the current culture.
            string sTitle = string.Format(sTxt, sHlpText, DateTime.Today.ToShortDateString());

            //-------------------------------------------------------------------------------------
            // read data 
            DataTable dtHlp = CCtrlStatistik.getInstance.GpvBest_GetData();

            //-------------------------------------------------------------------------------------
            // Report-Überschrift
            pdfDoc.Doc.Add(new Paragraph(50, sTitle, fontHlp2));
            // This note depends on the global CALNORA flag, not on bIsCalnora, so the two can
            // disagree.
            if (GVars.getInstance.IsCALNORA)
            {
               pdfDoc.Doc.Add(new Paragraph(30, "ergänzt/vermindert um unbestätigte Buchungen", fontSmall));
            }

            //-------------------------------------------------------------------------------------
            // Erstelle Tabelle -- Tabelle
            tblData = new CU_Pdf_Table (100, 1, 30);
            // In the non-CALNORA layout, the fifth and eighth of the eight columns are narrow
            // euro-sign columns. The header, data and Summen rows each supply eight cells.
            if (bIsCalnora == false)
            {
               tblData.AddColumn(2);
               tblData.AddColumn(2);
               tblData.AddColumn(1, 2);
               tblData.AddColumn(1, 2);
               tblData.AddColumn(0.3f);
               tblData.AddColumn(1, 2);
               tblData.AddColumn(1, 2);
               tblData.AddColumn(0.3f);
               tblData.SetPadding(5, 2, 5, 5);

               // The grey background is set only around the header row and is switched back to
               // white right after, so the rows added later use white.
               tblData.Background = Color.LIGHT_GRAY;
               tblData.AddRow(new string[] {sHlpName , "Techn. Name",
                                               "Anzahl\nverzinslich", "Summe\nverzinslich", "", 
                                               "Anzahl\nEigenkapital", "Summe\nEigenkapital", "" }, 10, 1, 0);
               tblData.Background = Color.WHITE;

               if (dtHlp != null && dtHlp.Rows.Count > 0)
               {
                  foreach (DataRow dr in dtHlp.Rows)
                  {
                     // Convert.ToInt32 and Convert.ToDecimal throw on DBNull. A row with an empty
                     // count or amount therefore ends in the catch block, and no document is
                     // returned.
                     tblData.AddRow(new string[] { dr["Name"].ToString(), dr["TechName"].ToString(),
                                             Convert.ToInt32(dr["AnzahlVZ"]).ToString(), CU_GV.ToCurrency(Convert.ToDecimal(dr["SummeVZ"])), "€",
                                             Convert.ToInt32(dr["AnzahlEK"]).ToString(), CU_GV.ToCurrency(Convert.ToDecimal(dr["SummeEK"])), "€" });
                  }
                  // Summen für AnzahlVZ/Summe und EK ausgeben
                  int iSummeAnzahlVZ = Convert.ToInt32(SpaltenSumme(dtHlp, "AnzahlVZ"));
                  // The totals come from SpaltenSumme, called on the same DataTable whose rows
                  // were printed above.
                  int iSummeAnzahlEK = Convert.ToInt32(SpaltenSumme(dtHlp, "AnzahlEK"));
                  decimal dSummeVZ = SpaltenSumme(dtHlp, "SummeVZ");
                  decimal dSummeEK = SpaltenSumme(dtHlp, "SummeEK");
                  tblData.AddRow(new string[] { "", "Summen", iSummeAnzahlVZ.ToString(), CU_GV.ToCurrency(dSummeVZ), "€",
                                          iSummeAnzahlEK.ToString(), CU_GV.ToCurrency(dSummeEK), "€" },
                              11, 1, 1);
                  // The VZ variables are reused for the grand total only after the Summen row has
                  // been added; doing this earlier would put combined values into the Summen row.
                  // Example: counts 10 and 4 give a Gesamt count of 14, and amounts 1000,00 and
                  // 250,00 give 1250,00.
                  iSummeAnzahlVZ += iSummeAnzahlEK;
                  dSummeVZ += dSummeEK;
                  // The Gesamt row supplies only five cells. Its combined count and amount fall
                  // under the "verzinslich" columns.
                  tblData.AddRow(new string[] { "", "Gesamt", iSummeAnzahlVZ.ToString(), CU_GV.ToCurrency(dSummeVZ), "€" },
                              11, 1, 3);
               }
               else
               {
                  // With no data, a single "keine Daten" cell replaces the data, Summen and Gesamt
                  // rows.
                  tblData.AddRow(new string[] { "keine Daten" }, 10, 1, 0);
               }
            }
            else
            {
               // The CALNORA layout has 14 columns, each amount followed by a narrow "€" column.
               // The header, data and totals rows each supply exactly 14 cells.
               tblData.AddColumn(2f);
               // Each amount column takes 1 unit of width and each following euro column 0.1, next
               // to a 2-unit name column and a 0.7-unit count column.
               tblData.AddColumn(0.7f, 2);
               tblData.AddColumn(1f, 2);
               tblData.AddColumn(0.1f);
               tblData.AddColumn(1f, 2);
               tblData.AddColumn(0.1f);
               tblData.AddColumn(1f, 2);
               tblData.AddColumn(0.1f);
               tblData.AddColumn(1f, 2);
               tblData.AddColumn(0.1f);
               tblData.AddColumn(1f, 2);
               tblData.AddColumn(0.1f);
               tblData.AddColumn(1f, 2);
               tblData.AddColumn(0.1f);
               tblData.SetPadding( 5, 2, 5, 5);

               tblData.Background = Color.LIGHT_GRAY;
               tblData.AddRow(new string[] {sHlpName ,
                                    "Anzahl\naktive",
                                    "Summe\naktive","",
                                    "Summe\nAuflösungen","",
                                    "Summe\nAuszahlungen","",
                                    "Summe\nEinzahlungen","",
                                    "Summe\nunbestätigt","",
                                    "Bestand\nkorrigiert","" }, 10, 1, 0);
               tblData.Background = Color.WHITE;

               if (dtHlp != null && dtHlp.Rows.Count > 0)
               {
                  foreach (DataRow dr in dtHlp.Rows)
                  {
                     // SummeVZ appears under "Summe aktive", SummeDiff under "Summe unbestätigt"
                     // and SummeKorr under "Bestand korrigiert".
                     tblData.AddRow(new string[] { dr["Name"].ToString(),
                                          Convert.ToInt32(dr["AnzahlVZ"]).ToString(),
                                          CU_GV.ToCurrency(Convert.ToDecimal(dr["SummeVZ"])), "€",
                                          CU_GV.ToCurrency(Convert.ToDecimal(dr["SummeUbAuf"])), "€",
                                          CU_GV.ToCurrency(Convert.ToDecimal(dr["SummeUbAus"])), "€",
                                          CU_GV.ToCurrency(Convert.ToDecimal(dr["SummeUbEin"])), "€",
                                          CU_GV.ToCurrency(Convert.ToDecimal(dr["SummeDiff"])), "€",
                                          CU_GV.ToCurrency(Convert.ToDecimal(dr["SummeKorr"])), "€" });
                  }
                  // Summen für AnzahlVZ/Summe und EK ausgeben
                  CCtrlStatistik ctrlStat = getInstance;
                  // In this branch SpaltenSumme is called on the singleton, whereas the
                  // non-CALNORA branch calls it on this object.
                  int iSummeAnzahlVZ = Convert.ToInt32(ctrlStat.SpaltenSumme(dtHlp, "AnzahlVZ"));
                  int iSummeAnzahlEK = Convert.ToInt32(ctrlStat.SpaltenSumme(dtHlp, "AnzahlEK"));
                  decimal dSummeVZ = ctrlStat.SpaltenSumme(dtHlp, "SummeVZ");
                  decimal dSummeEK = ctrlStat.SpaltenSumme(dtHlp, "SummeEK");
                  int iSummeAnzUbAuf = Convert.ToInt32(ctrlStat.SpaltenSumme(dtHlp, "AnzahlUbAuf"));
                  decimal dSummeUbAuf = ctrlStat.SpaltenSumme(dtHlp, "SummeUbAuf");
                  int iSummAnzUbAus = Convert.ToInt32(ctrlStat.SpaltenSumme(dtHlp, "AnzahlUbAus"));
                  decimal dSummeUbAus = ctrlStat.SpaltenSumme(dtHlp, "SummeUbAus");
                  int iSummeAnzUbEin = Convert.ToInt32(ctrlStat.SpaltenSumme(dtHlp, "AnzahlUbEin"));
                  decimal dSummeUbEin = ctrlStat.SpaltenSumme(dtHlp, "SummeUbEin");
                  decimal dSummeDiff = ctrlStat.SpaltenSumme(dtHlp, "SummeDiff");
                  decimal dSummeKorr = ctrlStat.SpaltenSumme(dtHlp, "SummeKorr");
                  // This totals row starts with "Summen" in the name column. Unlike the other
                  // layout, there is no separate Gesamt row.
                  tblData.AddRow(new string[] {
                                          "Summen",
                                          iSummeAnzahlVZ.ToString(), CU_GV.ToCurrency(dSummeVZ),"€",
                                          CU_GV.ToCurrency(dSummeUbAuf),"€",
                                          CU_GV.ToCurrency(dSummeUbAus),"€",
                                          CU_GV.ToCurrency(dSummeUbEin),"€",
                                          CU_GV.ToCurrency(dSummeDiff),"€",
                                          CU_GV.ToCurrency(dSummeKorr),"€", },

                                                11, 1, 3);
               }
               else
               {
                  tblData.AddRow(new string[] { "keine Daten" }, 10, 1, 0);
               }
            }

            // The table is added to the document only once, after all its rows. An exception while
            // filling it means the table is never added.
            pdfDoc.Doc.Add(tblData.Table);                        // Tabelle ausgeben

            // The document is closed before it is returned.
            pdfDoc.Close();
            return pdfDoc;
         }
         catch (Exception ex)
         {
            // pdfDoc is still null when the failure came before or inside the CU_PdfDoc
            // constructor, so Close is called only on a document that exists.
            if (pdfDoc != null)
            {
               pdfDoc.Close();
            }
            CU_Logging.Log(U_LogType.LT_BlockingError, "Report GPVBestand", ex.Message, ex.StackTrace);
            // The new exception carries only the message text, prefixed with the report label. The
            // original stack trace survives only in the log entry.
            throw new Exception("Report GPVBestand\n" + ex.Message);
         }
      }

      /// <summary>
      /// Builds the five-column change list for the rate rows in dt. When gpv_id is zero or
      /// negative, a name row is inserted whenever GPV_ID differs from the previous row's, so rows
      /// must arrive grouped by GPV_ID to get one heading per variant. Example: GPV_IDs 3, 3, 5
      /// give a heading for 3, two rows, a heading for 5 and one row, while 3, 5, 3 give three
      /// headings.
      /// </summary>
      private CU_Pdf_Table PdfTable_ReportsListeZinsatzAend(long gpv_id, DataTable dt)
      {
         CU_Pdf_Table table = new CU_Pdf_Table(100, 1, 10);
         table.AddColumn(0.6f);
         table.AddColumn(0.8f);
         table.AddColumn(1f);
         table.AddColumn(1f);
         table.AddColumn(0.5f);
         table.SetPadding(5, 2, 5, 10);

         table.Background = Color.LIGHT_GRAY;
         table.AddRow(new string[] { "Datum Änderung", "Mitarbeiter", "alte Werte", "aktuelle Werte", "geprüft" }, 10, 1, 0);
         table.Background = Color.WHITE;

         // dt must not be null. An empty table gives a single "keine Daten" row under the header.
         if (dt.Rows.Count == 0)
         {
            table.AddRow(new string[] { "keine Daten" });
         }
         else
         {
            long revNr;
            // GPVID_Before starts at 0, so the first row always gets a heading unless its GPV_ID
            // is 0.
            long GPVID = 0;
            long GPVID_Before = 0;
            foreach (DataRow drData in dt.Rows)
            {
               // Konto-Name ermitteln und als Summenzeile ausgeben
               if (gpv_id <= 0)
               {
                  GPVID = Convert.ToInt64(drData["GPV_ID"]);
                  if (GPVID != GPVID_Before)
                  {
                     string sHlp = CBuLoStD.GetNamefromGPVID(GPVID);
                     table.AddRow(new string[] { sHlp }, 10, 1, 0);

                     GPVID_Before = GPVID;
                  }
               }


               string sValueOld = string.Empty;
               // Both values are reset for each row, so a row without a RevisionsNr never reuses
               // the previous row's revision or old value.
               revNr = 0;

               // A null or empty RevisionsNr leaves revNr at 0. That skips the old-value lookup
               // and leaves the "alte Werte" cell empty.
               if ((drData["RevisionsNr"] != DBNull.Value) && (drData["RevisionsNr"].ToString().Length > 0))
               {
                  revNr = Convert.ToInt64(drData["RevisionsNr"]);
               }

               if (revNr > 0)
               {
                  int iStaffelNr;
                  iStaffelNr = Convert.ToInt32(drData["SatzNr"]);
                  // The preceding revision is looked up only when both SatzNr and the revision are
                  // positive. Example: SatzNr 12 with RevisionsNr 4 queries T_GPV_ZINSSAETZE for
                  // SatzNr 12 and RevisionsNr 3.
                  if (iStaffelNr > 0)
                  {
                     string sSQLAlt = string.Format("SELECT * FROM {0} WHERE {1}={2} AND {3}={4}",
                          "T_GPV_ZINSSAETZE", "SatzNr", iStaffelNr, "RevisionsNr", revNr - 1);
                     DataRow drZSAlt = CU_DBAccess.getInstance.DBLookUp(sSQLAlt);
                     // If no earlier revision is found, sValueOld stays empty and the row is still
                     // written.
                     if (drZSAlt != null)
                     {
                        // The rate is shown with three decimals in the current culture, so 2.5
                        // becomes 2.500, or 2,500 under a German culture. The validity dates are
                        // shown as short dates.
                        sValueOld = string.Format("{0} bis {1} : {2}%",
                                                Convert.ToDateTime(drZSAlt["GueltigVon"]).ToShortDateString(),
                                                Convert.ToDateTime(drZSAlt["GueltigBis"]).ToShortDateString(),
                                                string.Format("{0:0.000}", Convert.ToDecimal(drZSAlt["Zinssatz"])));
                     }
                  }
               }

               // The change time comes from ValidSince via the full ToString, so it includes the
               // time of day, unlike the short-date validity range beside it.
               table.AddRow(new string[] { Convert.ToDateTime(drData["ValidSince"]).ToString(),
                                          drData["ChangedBy"].ToString(),
                                         sValueOld,
                                         string.Format("{0} bis {1} : {2}%",
                                                Convert.ToDateTime(drData["GueltigVon"]).ToShortDateString(),
                                                Convert.ToDateTime(drData["GueltigBis"]).ToShortDateString(),
                                                string.Format("{0:0.000}", Convert.ToDecimal(drData["Zinssatz"]))) }, 10);

            }
         }

         return table;

      }

      /// <summary>
      /// Builds the change list without the CALNORA title and passes it, with the current TRANS_ID,
      /// to Report_SaveShow_PDF. Returns 0 when reports are disabled or the document was handed
      /// over, and -1 when the builder returned null.
      /// </summary>
      public int CreateReport_ZinssatzAend(long gpv_id, DateTime von, DateTime bis)
      {
         if (true == DisableReports)
         {
            return 0;
         }
         try
         {
            CU_PdfDoc pdfDoc = CreateReport_ZinssatzAend_PDFDoc(gpv_id, von, bis, false);
            if (pdfDoc != null)
            {
               Report_SaveShow_PDF(pdfDoc, true, TRANS_ID);
               return 0;
            }
            return -1;
         }
         catch (Exception ex)
         {
            // Only the message is carried over; the original exception's type and stack trace are
            // not.
            throw new Exception (ex.Message );
         }
      }


      /// <summary>
      /// Builds the interest-rate change list for gpv_id between von and bis. If GetGPVRow finds no
      /// row, the heading and file name use the all-variants texts. Independently of that, a
      /// non-positive gpv_id makes PdfTable_ReportsListeZinsatzAend insert variant headings.
      /// </summary>
      public CU_PdfDoc CreateReport_ZinssatzAend_PDFDoc(long gpv_id, DateTime von, DateTime bis, bool calnora)
      {
         if (true == DisableReports)
         {
            return null;
         }
         CU_Logging.Log(U_LogType.LT_InfoMsg, string.Format("Report 'Zinssätze vom {0} bis {1}' erstellen", 
                                          von.ToShortDateString(), bis.ToShortDateString()) , string.Empty, string.Empty);
         CU_PdfDoc pdfDoc = null;
         try
         {
            myReportMode = ReportMode.RM_ZinsListe;

            string sRptName = "ZSAList";
            string sGpvName;
            string sGpvTechName;
            DataRow drGpv = CCtrlStD.GetGPVRow(gpv_id);
            if (drGpv == null)
            {
               sGpvName= "Alle Varianten";
               sGpvTechName = "Alle_GPV";
            }
            else
            {
               sGpvName = drGpv["Name"].ToString();
               sGpvTechName = drGpv["TechName"].ToString();
            }
            // Example: with no variant row found, the name is the reports folder, a backslash,
            // ZSAList_Alle_GPV_, then the CU_GV.DateForFilename value and .pdf.
            string sPdfName = string.Format("{0}\\{1}_{2}_{3}.pdf", PathReportsBuchhaltung, sRptName, sGpvTechName, CU_GV.DateForFilename(CU_GV.Now));
            string sReportTitle = "Sparbuch UL - ZinssatzÄnderungen-Liste";
            if (calnora)
            {
               sReportTitle = "Sparbuch CALNORA - ZinssatzÄnderungen-Liste";
            }

            string sKundenLogo = "";
            if ((true == PrintKundenLogo) && (KundenLogo.Length > 0) && (File.Exists(KundenLogo)))
            {
               sKundenLogo = KundenLogo;
            }
            string sLogoTxt = CU_GV.KundenOrt;
            pdfDoc = new CU_PdfDoc(sPdfName, sReportTitle, sKundenLogo, 80, sLogoTxt, CUser.getInstance.WinLogin);
            pdfDoc.Rotate(true);
            pdfDoc.Open();

            BaseFont bfont = BaseFont.CreateFont(pdfDoc.BFName, "Cp1252", false);
            Font fontHlp1 = new Font(bfont, 11, Font.BOLD);
            Font fontHlp2 = new Font(bfont, 11, Font.BOLD | Font.UNDERLINE);
            Font fontData = new Font(bfont, 11, Font.NORMAL);
            Font fontSmall = new Font(bfont, 10, Font.NORMAL);

            //-------------------------------------------------------------------------------------
            // Report-Überschrift
            CU_Pdf_Table tableKopf = PdfTable_ReportsListe_Kopf(sGpvName, von, bis, "", calnora);
            // The header table is built from the display name, the period and the CALNORA flag,
            // and is added before the "Zinssatz-Änderungen" heading.
            pdfDoc.Doc.Add(tableKopf.Table);
            pdfDoc.Doc.Add(new Paragraph(20, "Zinssatz-Änderungen", fontHlp2));

            // The gpv_id passed here also decides, inside PdfTable_ReportsListeZinsatzAend,
            // whether variant headings are inserted.
            DataTable dtZS = CBuLoStD.GetZinssatzInZeitraum(gpv_id, von, bis);

            pdfDoc.Doc.Add(PdfTable_ReportsListeZinsatzAend(gpv_id, dtZS).Table);

            pdfDoc.Close();
            return pdfDoc;
         }
         catch (Exception ex)
         {
            if (pdfDoc != null)
            {
               pdfDoc.Close();
            }
            CU_Logging.Log(U_LogType.LT_BlockingError, "ReportListe", ex.Message, ex.StackTrace);
            throw new Exception("ReportListe\n" + ex.Message);
         }
      }

      /// <summary>
      /// Sets the six columns and the grey header row on a table the caller has created, and is
      /// called before any data row is added to it. In data rows, the narrow second column holds
      /// only a "-" between the two dates.
      /// </summary>
      private void PdfTable_ReportsListeZinsatz_Header(CU_Pdf_Table table)
      {
         try
         {
            table.AddColumn(1);
            table.AddColumn(0.5f, 1);
            table.AddColumn(1);
            table.AddColumn(0.6f, 2);
            table.AddColumn(1);
            table.AddColumn(2);
            table.SetPadding(5, 2, 5, 10);

            table.Background = Color.LIGHT_GRAY;
            table.AddRow(new string[] { "gültig Von", "", "gültig Bis", "Zinssatz", "geändert", "Mitarbeiter" }, 10, 1, 0);
            table.Background = Color.WHITE;
         }
         catch (Exception ex)
         {
            // Wraps any failure in a new exception with the same message and the original's inner
            // exception, rather than the original exception itself.
            throw new Exception(ex.Message, ex.InnerException);
         }
      }

      /// <summary>
      /// Writes one six-cell rate row: both dates as short dates with a "-" between them, the rate,
      /// the change time including time of day, and the user. With bSZ true, as in the tiered
      /// branch, the rate cell is blank and 1 is passed to AddRow instead of 0.
      /// </summary>
      private void PdfTable_ReportsListeZinsatz_AddRow(CU_Pdf_Table table, DataRow rowZS, bool bSZ = false)
      {
         try
         {
            table.AddRow(new string[] { Convert.ToDateTime(rowZS["GueltigVon"]).ToShortDateString(),
                                          "-",
                                          Convert.ToDateTime(rowZS["GueltigBis"]).ToShortDateString(),
                                          ((true == bSZ) ? "" : string.Format("{0:0.000} %", Convert.ToDecimal(rowZS["Zinssatz"]))),
                                          Convert.ToDateTime(rowZS["ValidSince"]).ToString(),
                                          rowZS["ChangedBy"].ToString() }, 10, ((true == bSZ) ? 1 : 0));
         }
         catch (Exception ex)
         {
            throw new Exception(ex.Message, ex.InnerException);
         }
      }

      /// <summary>
      /// Fills a caller-created table with the header and then one row per rate. An empty dtZS
      /// gives a single "keine Daten" row, and dtZS must not be null.
      /// </summary>
      private void PdfTable_ReportsListeZinsatz_Alle(CU_Pdf_Table table, DataTable dtZS)
      {
         try
         {
            PdfTable_ReportsListeZinsatz_Header(table);
            if (dtZS.Rows.Count == 0)
            {
               table.AddRow(new string[] { "keine Daten" });
            }
            else
            {
               foreach (DataRow drZS in dtZS.Rows)
               {
                  PdfTable_ReportsListeZinsatz_AddRow(table, drZS);
               }
            }
         }
         catch (Exception ex)
         {
            throw new Exception(ex.Message, ex.InnerException);
         }
      }
      /// <summary>
      /// Writes one tier row: lower and upper balance formatted with {0:C} in the current culture's
      /// currency, a "-" between them, the rate with three decimals, the change time and the user.
      /// </summary>
      private void PdfTable_ReportsListeStaffelZinsatz_AddRow(CU_Pdf_Table table, DataRow rowSZ)
      {
         try
         {
            table.AddRow(new string[] { string.Format("{0:C}", Convert.ToDecimal(rowSZ["VonSaldo"])),
                                          "-",
                                          string.Format("{0:C}", Convert.ToDecimal(rowSZ["BisSaldo"])),
                                          string.Format("{0:0.000} %", Convert.ToDecimal(rowSZ["Zinssatz"])),
                                          Convert.ToDateTime(rowSZ["ValidSince"]).ToString(),
                                          rowSZ["ChangedBy"].ToString() }, 10);
         }
         catch (Exception ex)
         {
            throw new Exception(ex.Message, ex.InnerException);
         }
      }

      /// <summary>
      /// Creates its own six-column table with no header row. Its column widths equal those set by
      /// PdfTable_ReportsListeZinsatz_Header, so the tiers line up under the rate table added just
      /// before.
      /// </summary>
      private CU_Pdf_Table PdfTable_ReportsListeStaffelZinsatz_Alle(DataTable dtSZ)
      {
         try
         {
            CU_Pdf_Table table = new CU_Pdf_Table(100, 1, 10);
            table.AddColumn(1, 2);
            table.AddColumn(0.5f, 1);
            table.AddColumn(1, 2);
            table.AddColumn(0.6f, 2);
            table.AddColumn(1);
            table.AddColumn(2);
            table.SetPadding(5, 2, 5, 10);

            // CreateReport_Zinssatz_PDFDoc calls this only when dtSZ has rows.
            if (dtSZ.Rows.Count == 0)
            {
               table.AddRow(new string[] { "Staffelzins fehlt" });
            }
            else
            {
               foreach (DataRow drSZ in dtSZ.Rows)
               {
                  PdfTable_ReportsListeStaffelZinsatz_AddRow(table, drSZ);
               }
            }

            return table;
         }
         catch (Exception ex)
         {
            throw new Exception(ex.Message, ex.InnerException);
         }
      }



      /// <summary>
      /// Follows the same pattern as CreateReport_ZinssatzAend for the current rate list of gpv_id.
      /// Returns 0 when disabled or handed over, and -1 when the document is null.
      /// </summary>
      public int CreateReport_Zinssatz(long gpv_id)
      {
         if (true == DisableReports)
         {
            return 0;
         }
         try
         {
            CU_PdfDoc pdfDoc = CreateReport_Zinssatz_PDFDoc(gpv_id, false);
            if (pdfDoc != null)
            {
               Report_SaveShow_PDF(pdfDoc, true, TRANS_ID);
               return 0;
            }
            return -1;
         }
         catch (Exception ex)
         {
            throw new Exception (ex.Message );
         }
      }

      /// <summary>
      /// Lists the rates of every variant that GetdtGPV returns for ReadMode.RM_AllExceptDeleted,
      /// or only the variant matching a positive gpv_id. Each variant with at least one rate gets a
      /// separator and its name as a heading; variants without rates are left out entirely.
      /// </summary>
      public CU_PdfDoc CreateReport_Zinssatz_PDFDoc(long gpv_id, bool calnora)
      {
         if (true == DisableReports)
         {
            return null;
         }
         CU_Logging.Log(U_LogType.LT_InfoMsg, "Report 'Zinssätze' erstellen", string.Empty, string.Empty);
         CU_PdfDoc pdfDoc = null;
         try
         {
            myReportMode = ReportMode.RM_ZinsListe;

            string sRptName = "ZSList";
            string sGpvName;
            string sGpvTechName;
            DataRow drGpv = CCtrlStD.GetGPVRow(gpv_id);
            if (drGpv == null)
            {
               sGpvName= "Alle Varianten";
               sGpvTechName = "Alle_GPV";
            }
            else
            {
               sGpvName = drGpv["Name"].ToString();
               sGpvTechName = drGpv["TechName"].ToString();
            }
            string sPdfName = string.Format("{0}\\{1}_{2}_{3}.pdf", PathReportsBuchhaltung, sRptName, sGpvTechName, CU_GV.DateForFilename(CU_GV.Now));
            string sReportTitle = "Sparbuch UL - Zinssatz-Liste";

            if (calnora)
            {
               sReportTitle = "Sparbuch CALNORA - Zinssatz-Liste";
            }
            string sKundenLogo = "";
            if ((true == PrintKundenLogo) && (KundenLogo.Length > 0) && (File.Exists(KundenLogo)))
            {
               sKundenLogo = KundenLogo;
            }
            string sLogoTxt = CU_GV.KundenOrt;
            pdfDoc = new CU_PdfDoc(sPdfName, sReportTitle, sKundenLogo, 80, sLogoTxt, CUser.getInstance.WinLogin);
            pdfDoc.Rotate(true);
            pdfDoc.Open();

            BaseFont bfont = BaseFont.CreateFont(pdfDoc.BFName, "Cp1252", false);
            Font fontHlp1 = new Font(bfont, 11, Font.BOLD);
            Font fontHlp2 = new Font(bfont, 11, Font.BOLD | Font.UNDERLINE);
            Font fontData = new Font(bfont, 11, Font.NORMAL);
            Font fontSmall = new Font(bfont, 10, Font.NORMAL);

         
            //-------------------------------------------------------------------------------------
            // Report-Überschrift
            CU_Pdf_Table tableKopf = PdfTable_ReportsListe_Kopf_2(sGpvName, SCUser.CUser.getInstance.WinLogin, calnora);
            pdfDoc.Doc.Add(tableKopf.Table);

            //-----------------------------------------------------------
            // alle GPVs durchlaufen
            DataTable dtGPV = null;
            DataTable dtZS  = null;
            DataTable dtSZ  = null;
            // The three tables are read one after another; dtZS and dtSZ are overwritten for each
            // variant and each tier lookup.
            dtGPV = CBuLoStD.GetdtGPV(ReadMode.RM_AllExceptDeleted);
            if ((dtGPV != null) && (dtGPV.Rows.Count > 0))
            {
               foreach (DataRow drGPV in dtGPV.Rows)
               {
                  long lGpvId = Convert.ToInt64(drGPV["GPV_ID"]);
                  // A gpv_id of zero or less keeps every variant. A positive id skips all other
                  // rows, so an id not in the list yields only the header table.
                  if ((gpv_id > 0) && (lGpvId != gpv_id))
                  {
                     continue;
                  }

                  dtZS = CCtrlStD.GetZinssaetzeZuGPV(lGpvId);
                  if ((dtZS != null) && (dtZS.Rows.Count > 0))
                  {
                     // IsStaffelZins is read through Convert.ToBoolean, which throws on DBNull and
                     // so ends the report through the catch block.
                     bool bIsStaffel = Convert.ToBoolean(drGPV["IsStaffelZins"]);
                     string sGPVName = drGPV["Name"].ToString();
                     if (bIsStaffel)
                     {
                        sGPVName += " (Staffelzins)";
                     }

                     pdfDoc.Doc.Add(CU_PdfDoc.Separator());
                     pdfDoc.Doc.Add(new Paragraph(20, sGPVName, fontHlp1));

                     // A plain variant gets one table holding all its rates.
                     if (!bIsStaffel)
                     {
                        CU_Pdf_Table tableZS_Alle = new CU_Pdf_Table(100, 1, 10);
                        PdfTable_ReportsListeZinsatz_Alle(tableZS_Alle, dtZS);
                        pdfDoc.Doc.Add(tableZS_Alle.Table);
                     }
                     else
                     {
                        // A tiered variant gets, for each rate row, its own header-plus-row table
                        // with the rate blank, followed by the tiers for that row's StaffelNr.
                        // Example: rows with StaffelNr 7 and 8 produce a rate table, the tiers of
                        // 7, a rate table, then the tiers of 8.
                        foreach (DataRow drZS in dtZS.Rows)
                        {
                           CU_Pdf_Table tableZS = new CU_Pdf_Table(100, 1, 10);
                           PdfTable_ReportsListeZinsatz_Header(tableZS);
                           PdfTable_ReportsListeZinsatz_AddRow(tableZS, drZS, true);
                           pdfDoc.Doc.Add(tableZS.Table);

                           dtSZ = CBuLoStD.GetStaffelZinsen(Convert.ToInt32(drZS["StaffelNr"]));
                           // When a StaffelNr has no tiers, nothing follows its rate table.
                           if ((dtSZ != null) && (dtSZ.Rows.Count > 0))
                           {
                              pdfDoc.Doc.Add(PdfTable_ReportsListeStaffelZinsatz_Alle(dtSZ).Table);
                           }
                        }
                     }
                  }
               }
            }

            pdfDoc.Close();
            return pdfDoc;
         }
         catch (Exception ex)
         {
            if (pdfDoc != null)
            {
               pdfDoc.Close();
            }
            CU_Logging.Log(U_LogType.LT_BlockingError, "Zinssatz-Report", ex.Message, ex.StackTrace);
            throw new Exception("Zinssatz-Report\n" + ex.Message);
         }
      }

      /// <summary>
      /// Unlike the other wrappers, this one allocates a fresh transaction ID before building and
      /// clears TRANS_ID again in finally, so that ID reaches Report_SaveShow_PDF only for this
      /// call. Returns 0 when disabled or done, and -1 when the builder returned null.
      /// </summary>
      public int CreateReport_Konten_ZinsenUndSteuern(DateTime dtVon, DateTime dtBis, long gpv_id,
                                                int iKontoArt, int iStatus, bool bZinsGT0)
      {
         if (true == DisableReports)
         {
            return 0;
         }
         try
         {
            TRANS_ID = 0;
            DBC_Trans myDBCTrans = new DBC_Trans("R");
            // A result of zero or less aborts with an exception before any PDF is built.
            TRANS_ID = myDBCTrans.Add();
            if (TRANS_ID <= 0)
            {
               throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
            }

            CU_PdfDoc pdfDoc = CreateReport_Konten_ZinsenUndSteuern_PDFDoc(
               false, dtVon, dtBis, gpv_id, iKontoArt, iStatus, bZinsGT0);
            if (pdfDoc != null)
            {
               Report_SaveShow_PDF(pdfDoc, true, TRANS_ID);
               return 0;
            }
            return -1;
         }
         catch (Exception ex)
         {
            // Rethrows with a method prefix and the original's inner exception; the finally block
            // still resets TRANS_ID afterwards.
            throw new Exception("CreateReport_Konten_ZinsenUndSteuern:" + ex.Message, ex.InnerException);
         }
         finally
         {
            TRANS_ID = 0;   // zurücksetzen
         }
      }

      /// <summary>
      /// Reads the data once through CBuloKonto.ReadZiSt_Data and passes the same DataTable to both
      /// the summary table and the detail table. The filter header, summary and detail tables are
      /// added in that order.
      /// </summary>
      public CU_PdfDoc CreateReport_Konten_ZinsenUndSteuern_PDFDoc(bool bIsCalnora,
         DateTime dtVon, DateTime dtBis, long gpv_id, int iKontoArt, int iStatus, bool bZinsGT0)
      {
         if (true == DisableReports)
         {
            return null;
         }
         CU_Logging.Log(U_LogType.LT_InfoMsg, "Report 'Zinsen und Steuern' erstellen", string.Empty, string.Empty);
         CU_PdfDoc pdfDoc = null;
         try
         {
            myReportMode = ReportMode.RM_ZinsenUndSteuern;

            string sRptName = "ZiSt";

            string sGpvName;
            DataRow drGpv = CCtrlStD.GetGPVRow(gpv_id);
            if (drGpv == null)
            {
               sGpvName= "Alle Varianten";
            }
            else
            {
               sGpvName = drGpv["Name"].ToString();
            }
            // Unlike the rate lists, this file name has no variant part, so runs for different
            // variants differ only by the date value.
            string sPdfName = string.Format("{0}\\{1}_{2}.pdf", PathReportsBuchhaltung, sRptName, CU_GV.DateForFilename(CU_GV.Now));
            string sReportTitle = "Sparbuch UL - Bericht Zinsen u. Steuern";

            if (bIsCalnora)
            {
               sReportTitle = "Sparbuch CALNORA - Bericht Zinsen u. Steuern";
            }
            string sKundenLogo = "";
            if ((true == PrintKundenLogo) && (KundenLogo.Length > 0) && (File.Exists(KundenLogo)))
            {
               sKundenLogo = KundenLogo;
            }
            string sLogoTxt = CU_GV.KundenOrt;
            pdfDoc = new CU_PdfDoc(sPdfName, sReportTitle, sKundenLogo, 80, sLogoTxt, CUser.getInstance.WinLogin);
            pdfDoc.Rotate(true);
            pdfDoc.Open();


            // The data is read after the document has been opened, so if the read fails, the catch
            // block still closes the created document.
            DataTable dtHlp = CBuloKonto.ReadZiSt_Data(dtVon, dtBis, gpv_id, iKontoArt, iStatus, bZinsGT0);

            pdfDoc.Doc.Add(PdfTable_ZiSt_Kopf(dtVon, dtBis, sGpvName, iKontoArt, iStatus, bZinsGT0).Table);
            pdfDoc.Doc.Add(PdfTable_ZiSt_Summen(dtHlp).Table);
            pdfDoc.Doc.Add(PdfTable_ZiSt_Daten(gpv_id, dtHlp).Table);

            pdfDoc.Close();
            return pdfDoc;
         }
         catch (Exception ex)
         {
            if (pdfDoc != null)
            {
               pdfDoc.Close();
            }
            CU_Logging.Log(U_LogType.LT_BlockingError, "Report ZinsenUndSteuern", ex.Message, ex.StackTrace);
            throw new Exception("Report ZinsenUndSteuern\n" + ex.Message);
         }
      }

      /// <summary>
      /// Builds the filter table: three columns, a blank first row, then two-cell label/value rows
      /// for the period, the variant, the account kind, the account status and the interest filter.
      /// </summary>
      private CU_Pdf_Table PdfTable_ZiSt_Kopf(DateTime dtVon, DateTime dtBis, string sGpvtxt, int iEK, int iStatus, bool bZinsGT0)
      {
         string sEK = string.Empty;
         CU_Pdf_Table pdfTable = new CU_Pdf_Table(100, 1, 10);
         pdfTable.AddColumn(0.5f);
         pdfTable.AddColumn(0.5f);
         pdfTable.AddColumn(2);
         pdfTable.SetPadding(5, 2, 5, 5);

         pdfTable.AddRow(new string[] { "" } );
         pdfTable.AddRow(new string[] { "Zeitraum von:", dtVon.ToShortDateString() }, 10, 1, 0);
         pdfTable.AddRow(new string[] { "Zeitraum bis:", dtBis.ToShortDateString() }, 10, 1, 0);
         pdfTable.AddRow(new string[] { "Produktvariante:", sGpvtxt }, 10, 1, 0);
         // Account kind codes map 0 to "alle Konten", 1 to "verzinsliche Konten" and 2 to
         // "EK-Konten", with any other value giving "nicht definiert". Example: iEK 2 prints
         // "EK-Konten".
         switch (iEK)
         {
            case 0:
               sEK = "alle Konten";
               break;
            case 1:
               sEK = "verzinsliche Konten";
               break;
            case 2:
               sEK = "EK-Konten";
               break;
            default:
               sEK = "nicht definiert";
               break;
         }
         pdfTable.AddRow(new string[] { "Konto-Art:", sEK }, 10, 1, 0);
         // sEK is reused for the status text: 0 gives "alle Konten", 1 "aktive Konten", 2
         // "aufgelöste Konten", and anything else "nicht definiert".
         switch (iStatus)
         {
            case 0:
               sEK = "alle Konten";
               break;
            case 1:
               sEK = "aktive Konten";
               break;
            case 2:
               sEK = "aufgelöste Konten";
               break;
            default:
               sEK = "nicht definiert";
               break;
         }
         pdfTable.AddRow(new string[] { "Konto-Status:", sEK }, 10, 1, 0);

         // Here bZinsGT0 only selects the printed text, Ja or Nein.
         pdfTable.AddRow(new string[] { "nur mit Zinsertrag:", (bZinsGT0 ? "Ja" : "Nein") }, 10, 1, 0);

         return pdfTable;
      }
   }
}
