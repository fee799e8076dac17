/*
 * Builds the bookkeeping "Reportliste" PDF for a product variant and date range, plus table
 * helpers for the account-holdings report. CreateReport_Liste allocates a transaction ID and
 * delegates to CreateReport_Liste_PDFDoc. That method opens the document, writes a header table,
 * and then adds one section for each letter found in the rtypes string: A, S, I, M, E and L. Each
 * section fetches its rows from the statistics or account queries, adds a count/sum table and a
 * detail table, and starts a new page when it is not the first. The import and equity-conversion
 * sections either print one account table or, when no variant is given, print a named sub-table
 * for each variant. The table helpers return CU_Pdf_Table objects that the caller adds to the
 * document.
 */
using SBUL_BusinessLogic;
using ZenmeVio;
using SCUser;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace TelraRa
{
    public partial class CCtrlStatistik : CCtrlReport
    {
        #region CreateReportBuchhaltung

        /// <summary>
        /// Appends one row per source row to the table passed in and returns that same table, so
        /// callers may ignore the return value. Rows whose PERSON_ID is zero or negative, or whose
        /// person is not found in T_PERSONEN, are skipped without a placeholder. The mkk flag picks
        /// the short layout (date, tenant number, name) over the full layout (date, account, person
        /// number, name, equity year, balance, €).
        /// </summary>
        private CU_Pdf_Table PdfTable_KontenListeImport(CU_Pdf_Table t2,DataTable dt,bool mkk)
        {
            // Decided once per call; when true, every layout gets an extra NR_ZUSATZ column after
            // the account or tenant number, so the header built by the caller must use the same
            // setting.
            bool ZinssatzMitNummern = CCustomerCtrl.getInstance.HasFeature(3200) && GVars.getInstance.NummernZusatz; //GF_Zinssatz_mit_Nummern_aendern
            
            // Only reachable when a caller passes an empty table; the import section in this file
            // calls this method only after checking Rows.Count > 0.
            if (dt.Rows.Count == 0)
                t2.AddRow(new string[] { "keine Daten" });
            else
            {
                foreach (DataRow row in dt.Rows)
                {
                    long pers_id = Convert.ToInt64(row["PERSON_ID"]);
                    if (pers_id > 0)
                    {
                        // One lookup per detail row, keyed by the numeric PERSON_ID, to fetch the
                        // person number and "Name, Vorname" that the import query does not deliver
                        // itself.
                        DataRow rperson = CU_DBAccess.getInstance.DBLookUp(string.Format("SELECT * from {0} WHERE {1}={2}", "T_PERSONEN", "PERSON_ID", pers_id));
                        if (rperson != null)
                        {
                            // Full layout: 8 cells with the number suffix, 7 without. An
                            // Eigenkapital_Jahr of "0" and an empty SALDO_TXT both print as blank
                            // cells instead of "0" or a formatted amount.
                            if (mkk == false)
                            {
                                if (ZinssatzMitNummern)
                                    t2.AddRow(new string[] {
                                        (row["Datum"]==DBNull.Value)? "" : Convert.ToDateTime(row["Datum"]).ToShortDateString(),
                                        row["KONTONR"].ToString(),
                                        (row["NR_ZUSATZ"]==DBNull.Value)? "" : row["NR_ZUSATZ"].ToString(),
                                        rperson["PERSONEN_NR"].ToString(),
                                        rperson["NAME"].ToString()+", "+rperson["VORNAME"].ToString(),
                                        (row["Eigenkapital_Jahr"].ToString()=="0")? "" : row["Eigenkapital_Jahr"].ToString()  ,
                                        (row["SALDO_TXT"].ToString().Length==0)? "" : CU_GV.ToCurrency(Convert.ToDecimal(row["SALDO_TXT"])),"€" }, 10);
                                else
                                    t2.AddRow(new string[] {
                                        (row["Datum"]==DBNull.Value)? "" : Convert.ToDateTime(row["Datum"]).ToShortDateString(),
                                        row["KONTONR"].ToString(),
                                        rperson["PERSONEN_NR"].ToString(),
                                        rperson["NAME"].ToString()+", "+rperson["VORNAME"].ToString(),
                                        (row["Eigenkapital_Jahr"].ToString()=="0")? "" : row["Eigenkapital_Jahr"].ToString()  ,
                                        (row["SALDO_TXT"].ToString().Length==0)? "" : CU_GV.ToCurrency(Convert.ToDecimal(row["SALDO_TXT"])),"€" }, 10);
                            }
                            else
                            {
                                // Short layout: 4 cells with the number suffix, 3 without; no
                                // balance or equity year is shown.
                                if (ZinssatzMitNummern)
                                    t2.AddRow(new string[]
                                    {
                                        (row["Datum"]==DBNull.Value)? "" : Convert.ToDateTime(row["Datum"]).ToShortDateString(),
                                        row["MieterNr"].ToString(),
                                        (row["NR_ZUSATZ"]==DBNull.Value)? "" : row["NR_ZUSATZ"].ToString(),
                                        rperson["NAME"].ToString()+", "+rperson["VORNAME"].ToString() },10);
                                else
                                    t2.AddRow(new string[]
                                    {
                                        (row["Datum"]==DBNull.Value)? "" : Convert.ToDateTime(row["Datum"]).ToShortDateString(),
                                        row["MieterNr"].ToString(),
                                        rperson["NAME"].ToString()+", "+rperson["VORNAME"].ToString() },10);
                            }
                        }
                    }
                }
            }
            return t2;
        }

        /// <summary>
        /// Same per-person loop as the import variant, for equity-converted accounts. The date
        /// comes from Eigenkapital_Datum, and the equity year and balance are always printed.
        /// SALDO_TXT is passed straight to Convert.ToDecimal, so each row needs a numeric value
        /// there.
        /// </summary>
        private CU_Pdf_Table PdfTable_KontenListeEKW(CU_Pdf_Table t2, DataTable dt)
        {
            bool ZinssatzMitNummern = CCustomerCtrl.getInstance.HasFeature(3200) && GVars.getInstance.NummernZusatz; //GF_Zinssatz_mit_Nummern_aendern

            if (dt.Rows.Count == 0)
                t2.AddRow(new string[] { "keine Daten" });
            else
            {
                foreach (DataRow row in dt.Rows)
                {
                    long pers_id = Convert.ToInt64(row["PERSON_ID"]);
                    if (pers_id > 0)
                    {
                        DataRow rperson = CU_DBAccess.getInstance.DBLookUp(string.Format("SELECT * from {0} WHERE {1}={2}", "T_PERSONEN", "PERSON_ID", pers_id));
                        if (rperson != null)
                        {
                            // 8 cells with the number suffix and 7 without; this must match the
                            // header written by KontenListeKopfEKW.
                            if (ZinssatzMitNummern)
                                t2.AddRow(new string[] {
                                    (row["Eigenkapital_Datum"]==DBNull.Value)? "" : Convert.ToDateTime(row["Eigenkapital_Datum"]).ToShortDateString(),
                                    row["KONTONR"].ToString(),
                                    (row["NR_ZUSATZ"]==DBNull.Value)? "" : row["NR_ZUSATZ"].ToString(),
                                    rperson["PERSONEN_NR"].ToString(),
                                    rperson["NAME"].ToString()+", "+rperson["VORNAME"].ToString(),
                                    row["Eigenkapital_Jahr"].ToString(),
                                    CU_GV.ToCurrency(Convert.ToDecimal(row["SALDO_TXT"])),"€" }, 10);
                            else
                                t2.AddRow(new string[] {
                                    (row["Eigenkapital_Datum"]==DBNull.Value)? "" : Convert.ToDateTime(row["Eigenkapital_Datum"]).ToShortDateString(),
                                    row["KONTONR"].ToString(),
                                    rperson["PERSONEN_NR"].ToString(),
                                    rperson["NAME"].ToString()+", "+rperson["VORNAME"].ToString(),
                                    row["Eigenkapital_Jahr"].ToString(),
                                    CU_GV.ToCurrency(Convert.ToDecimal(row["SALDO_TXT"])),"€" }, 10);
                        }
                    }
                }
            }
            return t2;
        }

        /// <summary>
        /// Returns 0 when reports are disabled or the PDF was saved and shown, and -1 when no
        /// document was produced; errors are rethrown with only their message. It always builds the
        /// non-MKK variant.
        /// </summary>
        public int CreateReport_Liste(long gpv_id, string rtypes, DateTime von, DateTime bis, string userlogin)
        {
            if (DisableReports)
                return 0;

            try
            {
                // TRANS_ID is shared instance state that Report_SaveShow_PDF reads. It is cleared
                // before allocation and again in finally, so an ID never carries over into a later
                // report.
                TRANS_ID = 0;
                DBC_Trans logdbt = new DBC_Trans("R");
                // A new "R" transaction must yield a positive ID before anything is built; 0 or
                // less aborts the report.
                if ((TRANS_ID = logdbt.Add()) <= 0)
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");

                // The last argument false selects the UL layout (mkk = false) for every section.
                CU_PdfDoc reppdf = CreateReport_Liste_PDFDoc(gpv_id, rtypes, von, bis, userlogin, false);
                if (reppdf!=null)
                {
                    Report_SaveShow_PDF(reppdf, true, TRANS_ID);
                    return 0;
                }
                else
                    return -1;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                // Runs on success, on the -1 path and on exceptions alike.
                TRANS_ID = 0;
            }
        }

        /// <summary>
        /// Returns null when reports are disabled and otherwise a closed CU_PdfDoc. Sections are
        /// emitted in the fixed order A, S, I, M, E, L whatever the order of letters in rtypes, so
        /// "SA" still prints the resolved accounts before the cancellations. Unknown letters are
        /// ignored.
        /// </summary>
        public CU_PdfDoc CreateReport_Liste_PDFDoc(long gpv_id, string rtypes, DateTime von, DateTime bis, string userlogin, bool mkk)
        {
            if (DisableReports)
                return null;

            CU_Logging.Log(U_LogType.LT_Information, string.Format("ReportListe '({0}) vom {1} bis {2}' erstellen", rtypes, von.ToShortDateString(), bis.ToShortDateString()), string.Empty, string.Empty);
            
            CU_PdfDoc reppdf = null;
            try
            {
                // Stored on the instance so shared report code can tell which report is being
                // built.
                myReportMode = ReportMode.RM_KontenListe;

                string prefix = "RList";
                string gpv_name = "", login_txt = "";
                string gpv_files;
                int reportcount = 0;
                CU_Pdf_Table tab, tab2;
                DataTable dt;

                // A gpv_id with no matching row, for example 0, means all variants. The heading
                // text depends on mkk, and the file name uses the fixed token "Alle_GPV" instead
                // of a TechName.
                DataRow rgpv = CCtrlStD.GetGPVRow(gpv_id);
                if (rgpv == null)
                    // wenn nicht angegeben, dann ALLE
                {
                    if (mkk == false)
                        gpv_name = "Alle Varianten";
                    else
                        gpv_name = "Alle Kontoarten";
                    gpv_files = "Alle_GPV";
                }
                else // wenn angegeben dann alle der Gruppe
                {
                    gpv_name = rgpv["Name"].ToString();
                    gpv_files = rgpv["TechName"].ToString();
                }
                // An empty login means the queries below are not narrowed to one user, and the
                // header shows "Alle Benutzer".
                if (userlogin.Length == 0)
                    login_txt = "Alle Benutzer";
                else
                    login_txt = userlogin;

                // For example, PathReportsBuchhaltung\RList_<TechName>_<date stamp>.pdf; the time
                // stamp keeps repeated runs from writing to the same file name.
                string pdffile = string.Format("{0}\\{1}_{2}_{3}.pdf", PathReportsBuchhaltung, prefix, gpv_files, CU_GV.DateForFilename(CU_GV.Now));
                // The title only switches between "MKK" and "UL"; all other header data comes from
                // the header table.
                string title = string.Format("Sparbuch {0} - Reportliste", (mkk)? "MKK":"UL");
                string logo = "";
                // The customer logo is used only when printing it is enabled, the path is
                // non-empty and the file exists; otherwise an empty logo path is passed.
                if (PrintKundenLogo && KundenLogo.Length > 0 && File.Exists(KundenLogo))
                    logo = KundenLogo;
                string ort = CU_GV.KundenOrt;

                reppdf = new CU_PdfDoc(pdffile, title, logo, 80, ort, CUser.getInstance.WinLogin);
                // Rotation is set before Open, ahead of any content being written.
                reppdf.Rotate(true);
                reppdf.Open();

                iTextSharp.text.pdf.BaseFont bf = iTextSharp.text.pdf.BaseFont.CreateFont(reppdf.BFName, iTextSharp.text.pdf.BaseFont.CP1252, false);
                iTextSharp.text.Font stdB11 = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font stdBU11 = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.BOLD | iTextSharp.text.Font.UNDERLINE);
                iTextSharp.text.Font stdN11 = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.NORMAL);
                iTextSharp.text.Font stdN10 = new iTextSharp.text.Font(bf, 10, iTextSharp.text.Font.NORMAL);

                // The header table (variant, period, user) always goes first, so every later
                // section starts below it or on a new page.
                tab = PdfTable_ReportsListe_Kopf(gpv_name, von, bis, login_txt, mkk);
                reppdf.Doc.Add(tab.Table);

                // Each section follows the same pattern: start a new page if an earlier section
                // already printed, add a heading, add the count/sum table, add the detail table,
                // and wrap any error with a section prefix.
                if (rtypes.Contains("A")) // AUFLOESUNG
                {
                    bool aoaufwand = false;
                    // Taxes are added to the total only when both feature/setting pairs are on:
                    // 3500 with AOAufwandVerzinsung, and 3960 with ZinsenAb2009.
                    if (CCustomerCtrl.getInstance.HasFeature(3500) && GVars.getInstance.AOAufwandVerzinsung && CCustomerCtrl.getInstance.HasFeature(3960) && GVars.getInstance.ZinsenAb2009) //GF_Abbuchung_von_Aufwand_Verzinsung
                        aoaufwand = true;

                    try
                    {
                        // reportcount only tells whether this is the first section. For rtypes
                        // "AS", A prints on the current page and S starts page two.
                        if (reportcount > 0)
                            reppdf.Doc.NewPage();
                        reportcount++;

                        reppdf.Doc.Add(new iTextSharp.text.Paragraph(20, "Aufgelöste Konten", stdBU11));

                        dt = CBuLoStatistik.GetRepReportsInZeitraum("A", gpv_id, von, bis, userlogin);

                        decimal aosteuern = 0.0M;
                        // With aoaufwand, the sum line becomes Saldo_neu plus the AGST, SOLI and
                        // KIST column totals, for example 1000.00 + 25.00 + 1.37 + 2.00 = 1028.37.
                        // The detail table still lists the rows from dt unchanged.
                        if (aoaufwand)
                            aosteuern = SpaltenSumme(dt, "AGST") + SpaltenSumme(dt, "SOLI") + SpaltenSumme(dt, "KIST");

                        reppdf.Doc.Add(PdfTable_ReportsListe_Summen(dt.Rows.Count, SpaltenSumme(dt, "Saldo_neu") + aosteuern).Table);
                        reppdf.Doc.Add(PdfTable_ReportsListe(dt, "A", mkk).Table);
                    }
                    catch (Exception ex)
                    {
                        // The prefix names the section in the final message, which the outer catch
                        // turns into, for example, "ReportListe\nAuflösung:<message>".
                        throw new Exception("Auflösung:" + ex.Message);
                    }
                }

                if (rtypes.Contains("S")) // STORNO
                {
                    try
                    {
                        if (reportcount > 0)
                            reppdf.Doc.NewPage();
                        reportcount++;

                        reppdf.Doc.Add(new iTextSharp.text.Paragraph(20, "Stornierte Kontoauflösungen", stdBU11));

                        dt = CBuLoStatistik.GetRepReportsInZeitraum("S", gpv_id, von, bis, userlogin);

                        // Cancellations use the plain row count and the Saldo_neu total, with no
                        // tax addition.
                        reppdf.Doc.Add(PdfTable_ReportsListe_Summen(dt.Rows.Count, SpaltenSumme(dt, "Saldo_neu")).Table);
                        reppdf.Doc.Add(PdfTable_ReportsListe(dt, "S", mkk).Table);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Storno:" + ex.Message);
                    }
                }

                // Import rows are summary records. Their Anzahl and RevisionsNr columns are
                // summed, and the individual accounts are then loaded through the transaction IDs
                // of those records.
                if (rtypes.Contains("I")) // IMPORT
                {
                    try
                    {
                        if (reportcount > 0)
                            reppdf.Doc.NewPage();
                        reportcount++;

                        reppdf.Doc.Add(new iTextSharp.text.Paragraph(20, "Importierte Konten", stdBU11));

                        dt = CBuLoStatistik.GetRepReportsInZeitraum("I", gpv_id, von, bis, userlogin);
                        // The number of imported accounts is the sum of Anzahl, not the number of
                        // summary rows; the RevisionsNr total is printed as "bereits aufgelöst".
                        int anz = Convert.ToInt32(SpaltenSumme(dt, "Anzahl"));
                        int rev = Convert.ToInt32(SpaltenSumme(dt, "RevisionsNr"));
                        decimal sum = SpaltenSumme(dt, "Saldo_alt");

                        tab = PdfTable_ReportsListe_Summen(anz, rev,"bereits aufgelöst", sum);
                        reppdf.Doc.Add(tab.Table);

                        // tab2 holds only the table frame; the column header rows are added by
                        // KontenListeKopfImport for each group below.
                        tab2 = PdfTable_KontenListeKopfImport(mkk);
                        if (anz > 0)
                        {
                            // The IDs are joined as quoted values for an SQL IN list, for example
                            // ["12","15"] gives "'12','15',", and the last character is then cut
                            // to remove the trailing comma.
                            List<string> lids = CBuLoStatistik.GetTransIDs(dt);
                            string sids = "";
                            foreach (var value in lids)
                                sids += "'"+value + "'"+",";
                            sids = sids.Substring(0, sids.Length - 1);
                            // With a single variant there is one header and one account query.
                            // Otherwise each row from GetKontenZuTransIDsKurz becomes its own
                            // group with its own title and header.
                            if (gpv_id > 0)
                            {
                                KontenListeKopfImport(tab2,mkk);
                                DataTable dt2 = CBuloKonto.GetKontenZuGPVuTransIDsImport(gpv_id,sids);
                                if (dt2 != null && dt2.Rows.Count > 0)
                                    PdfTable_KontenListeImport(tab2, dt2,mkk);
                            }
                            else
                            {
                                long actgpv_id = 0;
                                DataTable dt3 = CBuloKonto.GetKontenZuTransIDsKurz(sids);
                                foreach (DataRow row in dt3.Rows)
                                {
                                    actgpv_id = Convert.ToInt64(row["GPV_ID"]);
                                    string gpv = CBuLoStD.GetNamefromGPVID(actgpv_id);
                                    // The empty row is a spacer, and the row spanning 10 cells
                                    // carries the variant name above that group's column header.
                                    tab2.AddRow(new string[] { });
                                    tab2.AddRowSpan(gpv, 0, 10, 1, 0);
                                    KontenListeKopfImport(tab2,mkk);
                                    DataTable dt4 = CBuloKonto.GetKontenZuGPVuTransIDsImport(actgpv_id,sids);
                                    if (dt4 != null && dt4.Rows.Count > 0)
                                        PdfTable_KontenListeImport(tab2, dt4,mkk);
                                }
                            }
                        }
                        else
                        {
                            // With no imported accounts, the header is still printed with a single
                            // "keine Daten" row, so the section never appears without its table.
                            KontenListeKopfImport(tab2, mkk);
                            tab2.AddRow(new string[] { "keine Daten" });
                        }
                        if (tab2 != null && tab2.Table != null)
                            reppdf.Doc.Add(tab2.Table);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Import:" + ex.Message);
                    }
                }

                // Manually entered accounts come from the import-report query with its final flag
                // set to true, not from GetRepReportsInZeitraum.
                if (rtypes.Contains("M")) // MANUELL
                {
                    try
                    {
                        if (reportcount > 0)
                            reppdf.Doc.NewPage();
                        reportcount++;

                        reppdf.Doc.Add(new iTextSharp.text.Paragraph(20, "Manuell erfasste Konten", stdBU11));

                        dt = CBuLoStatistik.GetRepImportReportsInZeitraum(gpv_id, von, bis, userlogin, true);
                        int anz = Convert.ToInt32(SpaltenSumme(dt, "Anzahl"));
                        decimal sum = SpaltenSumme(dt, "Saldo_alt");

                        reppdf.Doc.Add(PdfTable_ReportsListe_Summen(anz, sum).Table);
                        reppdf.Doc.Add(PdfTable_ReportsListe(dt, "M", mkk).Table);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("ManuelleErfassung:" + ex.Message);
                    }
                }

                // Equity conversions are read from the accounts by conversion date. The count is
                // the number of rows and the sum is the SALDO total, both shown before the detail
                // table.
                if (rtypes.Contains("E")) // EKWandlung
                {
                    try
                    {
                        if (reportcount > 0)
                            reppdf.Doc.NewPage();
                        reportcount++;

                        reppdf.Doc.Add(new iTextSharp.text.Paragraph(20, "EK-gewandelte Konten", stdBU11));

                        dt = CBuloKonto.GetKontenZuGPVuEKDatum(gpv_id, von, bis);
                        int anz = dt.Rows.Count;
                        decimal sum = SpaltenSumme(dt, "SALDO");

                        reppdf.Doc.Add(PdfTable_ReportsListe_Summen(anz, sum).Table);

                        tab2 = PdfTable_KontenListeKopfEKW();
                        // With a single variant, the rows already loaded into dt are printed under
                        // one header.
                        if (gpv_id > 0)
                        {
                            KontenListeKopfEKW(tab2);
                            PdfTable_KontenListeEKW(tab2, dt);
                        }
                        else
                        {
                            // For all variants, an empty overall result prints "keine Daten"
                            // without asking for the list of variants.
                            if (anz == 0)
                                tab2.AddRow(new string[] { "keine Daten" });
                            else
                            {
                                // dt is reused here for the list of variants with conversions in
                                // the period, so the count and sum above still reflect the earlier
                                // account query.
                                dt = CBuloKonto.GetGPVsZuEKDatum(von, bis);
                                long gpv_idact = 0, gpv_idold = 0;
                                foreach (DataRow row in dt.Rows)
                                {
                                    gpv_idact = Convert.ToInt64(row["GPV_ID"]);
                                    // A title and header are written only when GPV_ID differs from
                                    // the previous row, so consecutive rows of the same variant
                                    // share one heading.
                                    if (gpv_idact != gpv_idold && tab2!=null)
                                    {
                                        string gpv = CBuLoStD.GetNamefromGPVID(gpv_idact);
                                        tab2.AddRow(new string[] { });
                                        tab2.AddRowSpan(gpv, 0, 10, 1, 0);
                                        gpv_idold = gpv_idact;
                                        KontenListeKopfEKW(tab2);
                                    }
                                    // Accounts are loaded again for each variant row, with the
                                    // same period as the overall query.
                                    DataTable dtkonten = CBuloKonto.GetKontenZuGPVuEKDatum(gpv_idact, von, bis);
                                    if (dtkonten != null && dtkonten.Rows.Count > 0)
                                        PdfTable_KontenListeEKW(tab2, dtkonten);
                                }
                            }
                        }
                        if(tab2!=null)
                            reppdf.Doc.Add(tab2.Table);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("EKWandlung:" + ex.Message);
                    }
                }

                // The deletion section prints only the heading and detail table, with no count/sum
                // table, and does not update reportcount.
                if (rtypes.Contains("L")) // Löschung
                {
                    try
                    {
                        if (reportcount > 0)
                            reppdf.Doc.NewPage();

                        reppdf.Doc.Add(new iTextSharp.text.Paragraph(20, "Gelöschte Konten", stdBU11));

                        dt = CBuLoStatistik.GetRepReportsInZeitraum("L", gpv_id, von, bis, userlogin);
                        reppdf.Doc.Add(PdfTable_ReportsListe(dt, "L", mkk).Table);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("KontoLoeschung:" + ex.Message);
                    }
                }


                // The document is closed before it is returned, so callers receive a finished file
                // and must not add further content.
                reppdf.Close();
                return reppdf;
            }
            catch (Exception ex)
            {
                // On any section error, the partly written document is closed, the error is logged
                // with its stack trace, and a new exception carrying only the message is thrown.
                if (reppdf != null)
                    reppdf.Close();
                CU_Logging.Log(U_LogType.LT_Exception, "ReportListe", ex.Message, ex.StackTrace);
                throw new Exception("ReportListe\n" + ex.Message);
            }
        }
        #endregion
        #region private Tables
        /// <summary>
        /// Header block for the account-holdings report, with three relative column widths of 0.5,
        /// 0.5 and 2. Each setting is printed as a label in the first column and its text in the
        /// second.
        /// </summary>
        private CU_Pdf_Table PdfTable_Kontenbestand_Kopf(string gpvtxt, int eigenkapital, int status, int sorter, bool nachlasskonten)
        {
            string txt = string.Empty;
            CU_Pdf_Table tab = new CU_Pdf_Table(100, 1, 10);
            tab.AddColumn(0.5f, 0, 10);
            tab.AddColumn(0.5f, 0, 10);
            tab.AddColumn(2f, 0, 10);
            tab.SetPadding(5, 2, 5, 5);

            // The empty first row adds space above the header lines.
            tab.AddRow(new string[] { "" });

            // The 12-point "Nachlass-Konten" line appears only for estate-account listings.
            if (nachlasskonten)
                tab.AddRow(new string[] { "Nachlass-Konten" }, 12, 1, 0);

            tab.AddRow(new string[] { "Produktvariante:", gpvtxt }, 10, 1, 0);
            // Only 0 and 1 have their own text; 2 and any other value print "alle Konten". The
            // status switch below follows the same rule.
            switch (eigenkapital)
            {
                case 0: txt = "verzinsliche Konten"; break;
                case 1: txt = "EK-Konten"; break;
                case 2: default: txt = "alle Konten"; break;
            }
            tab.AddRow(new string[] { "Konto-Art:", txt }, 10, 1, 0);
            switch (status)
            {
                case 0: txt = "aktive Konten"; break;
                case 1: txt = "aufgelöste Konten"; break;
                case 2: default: txt = "alle Konten"; break;
            }
            tab.AddRow(new string[] { "Konto-Status:", txt }, 10, 1, 0);
            // Values 1 to 5 name a sort column; 0 and any unknown value print "Produktvariante".
            switch (sorter)
            {
                case 1: txt = "Konto-Nr"; break;
                case 2: txt = "Personen-Nr"; break;
                case 3: txt = "Name"; break;
                case 4: txt = "Saldo"; break;
                case 5: txt = "Aktionsname"; break;
                case 0: default: txt = "Produktvariante"; break;
            }
            tab.AddRow(new string[] { "Sortiert nach:", txt }, 10, 1, 0);

            return tab;
        }

        /// <summary>
        /// Count and total block; the sum row is "Summe:", the formatted amount and "€", followed
        /// by an empty spacer row.
        /// </summary>
        private CU_Pdf_Table PdfTable_Kontenbestand_Summen(int anzahl, decimal summe)
        {
            CU_Pdf_Table tab = new CU_Pdf_Table(100, 1, 0);
            tab.AddColumn(0.5f, 0, 10);
            tab.AddColumn(0.5f, 2, 10);
            tab.AddColumn(2f, 0, 10);
            tab.SetPadding(5, 2, 5, 5);

            tab.AddRow(new string[] { "Anzahl:", anzahl.ToString() }, 10, 1, 0);
            // The amount sits in the middle column, which is created with the same second
            // AddColumn argument that the balance columns use in the listing tables.
            tab.AddRow(new string[] { "Summe:", CU_GV.ToCurrency(summe), "€" }, 10, 1, 0);
            tab.AddRow(new string[] { });

            return tab;
        }

        /// <summary>
        /// With gpv_id 0 the table gets an extra GPV column, giving 12 columns instead of 11. The
        /// relative widths add up to 111 in both layouts.
        /// </summary>
        private CU_Pdf_Table PdfTable_Kontenbestand(long gpv_id, DataTable dt)
        {
            bool ZinssatzMitNummern = CCustomerCtrl.getInstance.HasFeature(3200) && GVars.getInstance.NummernZusatz; //GF_Zinssatz_mit_Nummern_aendern
            // Each header row supplies one label fewer than there are columns; the narrow last
            // column holds the € sign in data rows.
            CU_Pdf_Table tab = new CU_Pdf_Table(100, 1, 0);
            if (gpv_id == 0)
            {
                tab.AddColumn(9, 0, 10);
                tab.AddColumn(3, 0, 10);
                tab.AddColumn(11, 0, 10);
                tab.AddColumn(14, 0, 10);
                tab.AddColumn(9, 0, 10);
                tab.AddColumn(16, 0, 10);
                tab.AddColumn(12, 0, 10);
                tab.AddColumn(9, 0, 10);
                tab.AddColumn(9, 0, 10);
                tab.AddColumn(5, 1, 10);
                tab.AddColumn(11, 2, 10);
                tab.AddColumn(3, 0, 10);
            }
            else
            {
                tab.AddColumn(9, 0, 10);
                tab.AddColumn(3, 0, 10);
                tab.AddColumn(11, 0, 10);
                tab.AddColumn(9, 0, 10);
                tab.AddColumn(25, 0, 10);
                tab.AddColumn(17, 0, 10);
                tab.AddColumn(9, 0, 10);
                tab.AddColumn(9, 0, 10);
                tab.AddColumn(5, 1, 10);
                tab.AddColumn(11, 2, 10);
                tab.AddColumn(3, 0, 10);
            }
            tab.SetPadding(5, 2, 5, 5);
            tab.Background = iTextSharp.text.Color.LIGHT_GRAY;
            // The background is light grey only while the header row is added and is set back to
            // white before the data rows.
            if (gpv_id == 0)
                tab.AddRow(new string[] { "KontoNr", "Z", "Aktion", "GPV", "PersonenNr", "Name", "Vorname", "Letzte KuBu", "Letzte BuVo", "EK", "Saldo" }, 10, 1, 4);
            else
                tab.AddRow(new string[] { "KontoNr", "Z", "Aktion","PersonenNr", "Name", "Vorname", "Letzte KuBu", "Letzte BuVo", "EK", "Saldo" }, 10, 1, 4);
            tab.Background = iTextSharp.text.Color.WHITE;
            if (dt == null || dt.Rows.Count == 0)
                tab.AddRow(new string[] { "keine Daten" });
            else
            {
                foreach (DataRow row in dt.Rows)
                {
                    // In the all-variants layout, the EK cell shows Eigenkapital_Jahr only when
                    // Eigenkapital is true. The single-variant layout prints Eigenkapital_Jahr
                    // whenever it is not DBNull.
                    string txt = "";
                    if (Convert.ToBoolean(row["Eigenkapital"]))
                        txt = row["Eigenkapital_Jahr"].ToString();

                    // Suppl and Aktion cells are filled only when the number-suffix feature is on;
                    // otherwise they stay blank so the columns still line up.
                    if (gpv_id == 0)
                        tab.AddRow(new string[] { row["KontoNr"].ToString(), 
                        (ZinssatzMitNummern && row["Suppl"] != DBNull.Value)? row["Suppl"].ToString() : "",
                        (ZinssatzMitNummern && row["Aktion"] != DBNull.Value)? row["Aktion"].ToString() : "",
                        row["GPV"].ToString(), row["PersonenNr"].ToString(),
                        row["Name"].ToString(), row["Vorname"].ToString(),
                        (row["Letzte_KuBu"]==DBNull.Value)? "" : Convert.ToDateTime(row["Letzte_KuBu"]).ToShortDateString(),
                        (row["Letzte_BuVo"]==DBNull.Value)? "" : Convert.ToDateTime(row["Letzte_BuVo"]).ToShortDateString(),
                        txt,
                        (row["Saldo"]==DBNull.Value)? "" : CU_GV.ToCurrency(Convert.ToDecimal(row["Saldo"])),"€" }, 10);
                    else
                        tab.AddRow(new string[] { row["KontoNr"].ToString(),
                        (ZinssatzMitNummern && row["Suppl"] != DBNull.Value)? row["Suppl"].ToString() : "",
                        (ZinssatzMitNummern && row["Aktion"] != DBNull.Value)? row["Aktion"].ToString() : "", 
                        row["PersonenNr"].ToString(),
                        row["Name"].ToString(), row["Vorname"].ToString(),
                        (row["Letzte_KuBu"]==DBNull.Value)? "" : Convert.ToDateTime(row["Letzte_KuBu"]).ToShortDateString(),
                        (row["Letzte_BuVo"]==DBNull.Value)? "" : Convert.ToDateTime(row["Letzte_BuVo"]).ToShortDateString(),
                        (row["Eigenkapital_Jahr"]==DBNull.Value)? "" : row["Eigenkapital_Jahr"].ToString(),
                        (row["Saldo"]==DBNull.Value)? "" : CU_GV.ToCurrency(Convert.ToDecimal(row["Saldo"])),"€" }, 10);
                }
            }
            return tab;
        }

        /// <summary>
        /// Estate-account listing with the date of death, the balance on that date, the current
        /// balance and the stored balance. There is no Aktion column, so it has 12 columns with all
        /// variants and 11 for a single variant.
        /// </summary>
        private CU_Pdf_Table PdfTable_Kontenbestand_nlk(long gpv_id, DataTable dt)
        {
            bool ZinssatzMitNummern = CCustomerCtrl.getInstance.HasFeature(3200) && GVars.getInstance.NummernZusatz; //GF_Zinssatz_mit_Nummern_aendern
            CU_Pdf_Table tab = new CU_Pdf_Table(100, 1, 0);
            if (gpv_id == 0)
            {
                tab.AddColumn(9, 0, 10);  //Konton
                tab.AddColumn(3, 0, 10);  //Zusatz
                tab.AddColumn(14, 0, 10); //GPV
                tab.AddColumn(9, 0, 10);  //PersonenNr
                tab.AddColumn(12, 0, 10); //Name
                tab.AddColumn(12, 0, 10); //Vorname
                tab.AddColumn(5, 1, 10);  //EK
                tab.AddColumn(9, 0, 10);  //Todestag
                tab.AddColumn(9, 2, 10);  //Saldo am Todestag
                tab.AddColumn(9, 2, 10);  //aktueller Saldo
                tab.AddColumn(9, 2, 10);  //Saldo
                tab.AddColumn(3, 0, 10);  //EUR
            }
            else
            {
                tab.AddColumn(9, 0, 10);
                tab.AddColumn(3, 0, 10);
                tab.AddColumn(9, 0, 10);
                tab.AddColumn(12, 0, 10);
                tab.AddColumn(12, 0, 10);
                tab.AddColumn(5, 1, 10);
                tab.AddColumn(9, 1, 10);
                tab.AddColumn(9, 2, 10);
                tab.AddColumn(9, 2, 10);
                tab.AddColumn(9, 2, 10);
                tab.AddColumn(3, 0, 10);
            }
            tab.SetPadding(5, 2, 5, 5);
            tab.Background = iTextSharp.text.Color.LIGHT_GRAY;
            if (gpv_id == 0)
                tab.AddRow(new string[] { "KontoNr", "", "GPV", "PersonenNr", "Name", "Vorname", "EK", "Todestag", "Saldo am\nTodestag", "akt. Saldo", "Saldo" }, 10, 1, 4);
            else
                tab.AddRow(new string[] { "KontoNr", "", "PersonenNr", "Name", "Vorname", "EK", "Todestag", "Saldo am\nTodestag", "akt. Saldo", "Saldo" }, 10, 1, 4);
            tab.Background = iTextSharp.text.Color.WHITE;
            if (dt == null || dt.Rows.Count == 0)
                tab.AddRow(new string[] { "keine Daten" });
            else
            {
                foreach (DataRow row in dt.Rows)
                {
                    string txt = "";
                    if (Convert.ToBoolean(row["Eigenkapital"]))
                        txt = row["Eigenkapital_Jahr"].ToString();
                    // The current balance is not read from the row: it comes from one GetAktBetrag
                    // call per account, with its second argument set to true.
                    long konto_id = Convert.ToInt64(row["KONTO_ID"]);
                    decimal aktsaldo = CCtrlKonto.getInstance.GetAktBetrag(konto_id, true);

                    // Same cell order in both branches, except that the GPV name follows the
                    // suffix column only when gpv_id is 0; DBNull dates and balances print as
                    // blank cells.
                    if (gpv_id == 0)
                        tab.AddRow(new string[] { row["KontoNr"].ToString(),
                        (ZinssatzMitNummern && row["Suppl"] != DBNull.Value)? row["Suppl"].ToString() : "",
                        row["GPV"].ToString(), row["PersonenNr"].ToString(),
                        row["Name"].ToString(), row["Vorname"].ToString(),
                        txt,
                        (row["TTDatum"]==DBNull.Value)? "" : Convert.ToDateTime(row["TTDatum"]).ToShortDateString(),
                        (row["TTSaldo"]==DBNull.Value)? "" : CU_GV.ToCurrency(Convert.ToDecimal(row["TTSaldo"])),
                        CU_GV.ToCurrency(aktsaldo),
                        (row["Saldo"]==DBNull.Value)? "" : CU_GV.ToCurrency(Convert.ToDecimal(row["Saldo"])),
                        "€" }, 10);
                    else
                        tab.AddRow(new string[] { row["KontoNr"].ToString(),
                        (ZinssatzMitNummern && row["Suppl"] != DBNull.Value)? row["Suppl"].ToString() : "",
                        row["PersonenNr"].ToString(), 
                        row["Name"].ToString(), row["Vorname"].ToString(),
                        txt,
                        (row["TTDatum"]==DBNull.Value)? "" : Convert.ToDateTime(row["TTDatum"]).ToShortDateString(),
                        (row["TTSaldo"]==DBNull.Value)? "" : CU_GV.ToCurrency(Convert.ToDecimal(row["TTSaldo"])),
                        CU_GV.ToCurrency(aktsaldo),
                        (row["Saldo"]==DBNull.Value)? "" : CU_GV.ToCurrency(Convert.ToDecimal(row["Saldo"])),
                        "€" }, 10);
                }
            }
            return tab;
        }

        #endregion
    }
}
