/*
 * Builds the yearly booking report PDF for one product variant, or a summary over all variants
 * when no GPV row is found, plus two helpers for the UL statistics report. The booking report
 * loads interest-run and conversion tables and folds them into four DBC_Report accumulators via
 * AddCReports. It fills state and church tax split objects the same way. From these it lays out
 * one table of balances before the run, postings and balances after the run. Further pages follow
 * with the withholding tax split by state and, if enabled, the church tax split. The feature flags
 * AF_UL_KiSt and AF_UL_Gutschrift decide which tax rows exist, and isMKK switches labels and
 * leaves out the non-interest-bearing accounts.
 */
using System;
using System.Data;
using System.IO;

using iTextSharp.text;
using iTextSharp.text.pdf;

using ZenmeVio;

using SCUser;

using SBUL_BusinessLogic;


namespace TelraRa
{
    public partial class CCtrlStatistik : CCtrlReport
    {
        // erstellt den Pdf-Buchungsreport und gibt das Pdf-Doc-Objekt zurück
        public CU_PdfDoc CreateReport_Buchung_Jahr_PDFDoc(int jahr, long gpv_id, bool endlauf, bool isMKK)
        {
            // With reports disabled the method returns null before logging or touching any file,
            // so every caller has to handle a null result.
            if (DisableReports) return null;
            CU_Logging.Log(U_LogType.Information, String.Format("Buchungsreport '{0}' erstellen", jahr), String.Empty, String.Empty);
            CU_PdfDoc pdfdoc = null;

            // Any exception below closes the document if it was created, is logged with its stack
            // trace and is rethrown as a plain Exception carrying only the message.
            try
            {
                // The shared report mode field is set here and is not reset when the method
                // returns.
                myReportMode = ReportMode.RM_BuchJahr;
                // The suffix ends up in the file name built below; the summary report replaces it
                // with R_Buchung_Sum.
                string fn = "R_Buchung";
                string kontoname, techname;

                // jahr is already an int, so the Convert.ToInt32 calls in the following lines pass
                // it through unchanged.
                DataTable tblZins = CBuLoStatistik.GetRepZinslaeufe(jahr, gpv_id);
                DataTable tblWandlung = CBuLoStatistik.GetRepEKWandlungen(jahr, gpv_id);
                DataTable tblBLandSplits = CBuloKonto.GetBLANDSplitsInJahr(Convert.ToInt32(jahr), gpv_id);
                // At most one of these two tables is loaded, and only with the church tax feature:
                // UseKistam selects the religion splits, otherwise the confession splits are used.
                DataTable tblKonfSplits = null;
                DataTable tblReliSplits = null;

                DataRow drGPV = CCtrlStD.GetGPVRow(gpv_id);
                DataRow drAGST = CCtrlStD.GetSteuerRow("AGST");
                DataRow drSOLI = CCtrlStD.GetSteuerRow("SOLI");
                DataRow drKIST = null;
                if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_KiSt))
                {
                    drKIST = CCtrlStD.GetSteuerRow("KIST");
                    if (GVars.getInstance.UseKistam) tblReliSplits = CBuloKonto.GetRELISplitsInJahr(Convert.ToInt32(jahr), gpv_id);
                    else tblKonfSplits = CBuloKonto.GetKONFSplitsInJahr(Convert.ToInt32(jahr), gpv_id);
                }

                // The same drGPV null test later selects the summary table layout and suppresses
                // the signature block, so file name, heading and layout always follow this one
                // decision.
                if (drGPV == null) // bei gpv_id gleich null wird eine Summe über alle No-Loss-Prämien gezogen
                {
                    fn = "R_Buchung_Sum";
                    kontoname = (isMKK) ? "Summe aller Kontoarten" : "Summe aller Varianten";
                    techname = "Alle_GPV";
                }
                else
                {
                    techname = drGPV["TechName"].ToString();
                    kontoname = drGPV["Name"].ToString();
                }

                // rz and rzneg are filled from the interest runs and rl and rlneg from the equity
                // conversions; the figures below read rz, rzneg and rlneg.
                DBC_Report rz = new DBC_Report("Z");
                DBC_Report rzneg = new DBC_Report("Z");
                DBC_Report rl = new DBC_Report("E");
                DBC_Report rlneg = new DBC_Report("E");

                // All three split objects are created even when their tables are empty or not
                // loaded, so the split pages below always receive an object, never null.
                C_SplitBLand bLandSplit = new C_SplitBLand(gpv_id, Convert.ToInt32(jahr));
                C_SplitKonf konfSplit = new C_SplitKonf(gpv_id, Convert.ToInt32(jahr));
                C_SplitReligion reliSplit = new C_SplitReligion(gpv_id, Convert.ToInt32(jahr));

                AddCReports(tblZins, ref rz, ref rzneg);
                AddCReports(tblWandlung, ref rl, ref rlneg);

                // Splits are only added when the query returned rows; otherwise the split object
                // stays as constructed.
                if (tblBLandSplits != null && tblBLandSplits.Rows.Count > 0)
                    AddBLANDSplits(tblBLandSplits, ref bLandSplit);

                // The feature and UseKistam checks repeat the ones used when loading, so each Add
                // call only sees the table that was actually queried.
                if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_KiSt))
                {
                    if (GVars.getInstance.UseKistam)
                    {
                        if (tblReliSplits != null && tblReliSplits.Rows.Count > 0)
                            AddRELISplits(tblReliSplits, ref reliSplit);
                    }
                    else
                    {
                        if (tblKonfSplits != null && tblKonfSplits.Rows.Count > 0)
                            AddKONFSplits(tblKonfSplits, ref konfSplit);
                    }
                }

                // The path has the form PathReportsBuchhaltung\<techname>_<jahr>_<fn>.pdf, joined
                // with a literal backslash, so the summary file is
                // Alle_GPV_<jahr>_R_Buchung_Sum.pdf.
                string ffn = String.Format("{0}\\{1}_{2}_{3}.pdf", PathReportsBuchhaltung, techname, jahr, fn);
                string title = String.Format("Sparbuch {0} - Buchungsreport {1} Jahreszinslauf", (isMKK) ? "MKK" : "UL", jahr);
                string logo = String.Empty;
                // The customer logo is used only when printing is enabled, the path is non-empty
                // and the file exists; otherwise an empty string is passed and the document has no
                // logo.
                if (PrintKundenLogo && KundenLogo.Length > 0 && File.Exists(KundenLogo))
                    logo = KundenLogo;
                string ort = CU_GV.KundenOrt;

                /*** BASE PDF ***/
                pdfdoc = new CU_PdfDoc(ffn, title, logo, 80, ort, CUser.getInstance.WinLogin);
                // The document must be opened before the font lookup and any Add call below.
                pdfdoc.Open();
                // Cp1252 encoding covers the umlauts and the euro sign used in the labels; the
                // base font name comes from the document itself.
                BaseFont _bfSpezial = BaseFont.CreateFont(pdfdoc.BFName, "Cp1252", false);
                Font head = new Font(_bfSpezial, 11f, Font.BOLD);
                Font secHead = new Font(_bfSpezial, 11f, Font.BOLD | Font.UNDERLINE);

                // kontoname is overwritten with the full heading, e.g. "Produktvariante: <Name>
                // (<TechName>)", and this heading is repeated at the top of every later page.
                string kStr = (isMKK) ? "Kontoart: " : "Produktvariante: ";
                if (drGPV == null) kStr += kontoname;
                else kStr += String.Format("{0} ({1})", kontoname, techname);
                kontoname = kStr;

                pdfdoc.Doc.Add(new Paragraph(20f, kontoname, head));

                DataTable tblWarenpool = null;
                // The goods pool row is only looked up for MKK reports with a positive gpv_id; its
                // first row supplies a second heading and, in the single layout, the account
                // numbers.
                if (isMKK && gpv_id > 0)
                {
                    tblWarenpool = CBuLoStatistik.GetWUzuGPVID(gpv_id);
                    if (tblWarenpool != null && tblWarenpool.Rows.Count > 0)
                        pdfdoc.Doc.Add(new Paragraph(20f, tblWarenpool.Rows[0]["Name"].ToString(), head));
                }
                if (drGPV == null)      // Summenbuchung
                    pdfdoc.Doc.Add(new Paragraph(30f, "Summe Buchungsaufträge (Übersicht)", secHead));
                else                    // einzelne Buchung
                    pdfdoc.Doc.Add(new Paragraph(30f, "Buchungsauftrag", secHead));
                // The table has five columns: label, count, posting side or "Saldo", amount and
                // currency unit; single-cell rows are used for section headings and captions.
                CU_Pdf_Table pt = new CU_Pdf_Table(90, 1, 20);
                pt.AddColumn(2f);
                pt.AddColumn(1f, 2);
                pt.AddColumn(0.5f);
                pt.AddColumn(1f, 2);
                pt.AddColumn(0.5f);
                // Kopfzeile
                pt.SetPadding(5, 2, 5, 5);
                // Only the header row is gray; the background is reset to white for every row
                // after it.
                pt.Background = Color.LIGHT_GRAY;
                pt.AddRow(new string[] { "Bestandsänderung", "Anzahl", "", "Wert", "WE" }, 10, (int)TextAlign.BOLD);
                pt.Background = Color.WHITE;
                // Balances before the run use Saldo_alt, balances after the run use Saldo_neu.
                string anzK1 = rz.Anzahl.ToString();
                string betragK1 = String.Format("{0}", CU_GV.ToCurrency(rz.Saldo_alt));
                string anzK2 = rzneg.Anzahl.ToString();
                string betragK2 = String.Format("{0}", CU_GV.ToCurrency(rzneg.Saldo_alt));
                string anzK1K2 = (rz.Anzahl + rzneg.Anzahl).ToString();
                string betragK1K2 = String.Format("{0}", CU_GV.ToCurrency(rz.Saldo_alt + rzneg.Saldo_alt));
                // Example: rz.Anzahl 10, rzneg.Anzahl 4, rlneg.Anzahl 3 gives 7 interest-bearing
                // accounts after the run, 7 non-interest-bearing accounts and a total of 10 - 3 +
                // 4 + 3 = 14. The rlneg terms cancel, so the total always equals rz plus rzneg,
                // and the amounts at 145 behave the same way.
                string anzK1K3 = (rz.Anzahl - rlneg.Anzahl).ToString();
                string betragK1K3 = String.Format("{0}", CU_GV.ToCurrency(rz.Saldo_neu - rlneg.Saldo_neu));
                string anzK2K4 = (rzneg.Anzahl + rlneg.Anzahl).ToString();
                string betragK2K4 = String.Format("{0}", CU_GV.ToCurrency(rzneg.Saldo_neu + rlneg.Saldo_neu));
                string anzK1K2K3K4 = (rz.Anzahl - rlneg.Anzahl + rzneg.Anzahl + rlneg.Anzahl).ToString();
                string betragK1K2K3K4 = String.Format("{0}", CU_GV.ToCurrency(rz.Saldo_neu - rlneg.Saldo_neu + rzneg.Saldo_neu + rlneg.Saldo_neu));
                // Every posting row reports the count of interest-run accounts rz.Anzahl; only the
                // conversion rows use rlneg.Anzahl.
                string anzK5 = rz.Anzahl.ToString();
                string betragK5 = String.Format("{0}", CU_GV.ToCurrency(rz.Zinsaufwand));
                string anzK17 = rz.Anzahl.ToString();
                string betragK17 = String.Format("{0}", CU_GV.ToCurrency(rz.SOLI));
                string anzK16 = rz.Anzahl.ToString();
                string betragK16 = String.Format("{0}", CU_GV.ToCurrency(rz.AGST));
                // These strings stay empty unless the matching feature is on, and the rows that
                // print them are guarded by the same feature checks.
                string anzG16 = String.Empty;
                string betragG16 = String.Empty;
                string anzG17 = String.Empty;
                string betragG17 = String.Empty;
                string anzK15 = String.Empty;
                string betragK15 = String.Empty;
                string anzG15 = String.Empty;
                string betragG15 = String.Empty;

                if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_KiSt))
                {
                    anzK15 = rz.Anzahl.ToString();
                    betragK15 = String.Format("{0}", CU_GV.ToCurrency(rz.KIST));
                }

                if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_Gutschrift))
                {
                    anzG16 = rz.Anzahl.ToString();
                    betragG16 = String.Format("{0}", CU_GV.ToCurrency(rz.SOLI_G));
                    anzG17 = rz.Anzahl.ToString();
                    betragG17 = String.Format("{0}", CU_GV.ToCurrency(rz.AGST_G));
                    if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_KiSt))
                    {
                        anzG15 = rz.Anzahl.ToString();
                        betragG15 = String.Format("{0}", CU_GV.ToCurrency(rz.KIST_G));
                    }
                }

                string anzK18 = rz.Anzahl.ToString();
                // Capitalised interest is interest expense minus the deducted taxes plus any tax
                // credits. Example: Zinsaufwand 100.00, AGST 25.00 and SOLI 1.37 with neither
                // feature gives 73.63, shown on the Haben side.
                decimal tmp = rz.Zinsaufwand;
                tmp -= rz.AGST;
                tmp -= rz.SOLI;
                // Church tax is only subtracted, and its credit only added, when the church tax
                // feature is on, matching the rows that are printed.
                if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_KiSt)) tmp -= rz.KIST;
                if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_Gutschrift))
                {
                    tmp += rz.SOLI_G;
                    tmp += rz.AGST_G;
                    if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_KiSt)) tmp += rz.KIST_G;
                }
                string betragK18 = String.Format("{0}", CU_GV.ToCurrency(tmp));

                // The conversion rows use the new balance of rlneg; the same amount is posted to
                // both capital accounts in the single layout.
                string anzK10 = rlneg.Anzahl.ToString();
                string betragK10 = String.Format("{0}", CU_GV.ToCurrency(rlneg.Saldo_neu));
                // The summary layout shows plain labels without account numbers, since there is no
                // single GPV row to take them from.
                if (drGPV == null)      // Summenberechnung
                {
                    pt.SetPadding(5, 5, 5, 10);
                    pt.AddRow(new string[] { "Bestände vor Zinslauf" }, 10, (int)TextAlign.BOLD);
                    pt.SetPadding(5, 0, 5, 10);
                    pt.AddRow(new string[] { "Kapitalsammelkonten (verzinst)", anzK1, "", betragK1, "€" });
                    // MKK reports have no non-interest-bearing capital accounts, so those rows and
                    // the conversion row are left out.
                    if (!isMKK)
                        pt.AddRow(new string[] { "Kapitalsammelkonten (unverzinst)", anzK2, "", betragK2, "€" });
                    pt.AddRow(new string[] { "Summe", anzK1K2, "", betragK1K2, "€" }, 10, (int)TextAlign.BOLD);
                    pt.SetPadding(5, 10, 5, 10);
                    pt.AddRow(new string[] { "Nachrichtliche Summenwerte" }, 10, (int)TextAlign.BOLD);
                    pt.SetPadding(5, 0, 5, 10);
                    pt.AddRow(new string[] { "Zinsaufwandskonten", anzK5, "Soll", betragK5, "€" });
                    pt.AddRow(new string[] { "abzuführende Abgeltungssteuer", anzK16, "Haben", betragK16, "€" });
                    // A credit row appears only when the feature is on and the credit is at least
                    // one cent, so zero credits produce no row.
                    if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_Gutschrift) && rz.AGST_G >= 0.01m)
                        pt.AddRow(new string[] { "Gutschrift Abgeltungssteuer", anzG17, "Soll", betragG17, "€" });
                    pt.AddRow(new string[] { "abzuführender Solidaritätszuschlag", anzK17, "Haben", betragK17, "€" });
                    if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_Gutschrift) && rz.SOLI_G >= 0.01m)
                        pt.AddRow(new string[] { "Gutschrift Solidaritätszuschlag", anzG16, "Soll", betragG16, "€" });
                    if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_KiSt))
                    {
                        pt.AddRow(new string[] { "abzuführende Kirchensteuer", anzK15, "Haben", betragK15, "€" });
                        if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_Gutschrift) && rz.KIST_G >= 0.01m)
                            pt.AddRow(new string[] { "Gutschrift Kirchensteuer", anzG15, "Soll", betragG15, "€" });
                    }
                    // The side is chosen from the sign of tmp: positive gives Haben, zero or
                    // negative gives Soll.
                    pt.AddRow(new string[] { "Zinskapitalisierung", anzK18, (tmp > 0) ? "Haben" : "Soll", betragK18, "€" });
                    if (!isMKK)
                        pt.AddRow(new string[] { "Vereinnahmung", anzK10, string.Empty, betragK10, "€" });
                    pt.SetPadding(5, 10, 5, 10);
                    pt.AddRow(new string[] { "Bestände nach Jahres-Endlauf" }, 10, (int)TextAlign.BOLD);
                    pt.SetPadding(5, 0, 5, 10);
                    pt.AddRow(new string[] { "Kapitalsammelkonten (verzinst)", anzK1K3, "", betragK1K3, "€" });
                    if (!isMKK)
                        pt.AddRow(new string[] { "Kapitalsammelkonten (unverzinst)", anzK2K4, "", betragK2K4, "€" });
                    else    // beim MKK-Report wird noch das Auffangkonto mit abgebildet
                    {
                        // For MKK the fallback accounts are summed for gpv_id; the first column
                        // holds the count and the second the balance.
                        DataTable tbl = CBuLoStatistik.GetAktSummeAuffangkonten(gpv_id);
                        if (tbl != null && tbl.Rows.Count > 0)
                        {
                            int ak_anz = 0;
                            decimal ak_saldo = 0.0m;

                            if (tbl.Rows[0][0] != DBNull.Value) ak_anz = Convert.ToInt32(tbl.Rows[0][0]);
                            if (tbl.Rows[0][1] != DBNull.Value) ak_saldo = Convert.ToDecimal(tbl.Rows[0][1]);
                            // In this layout the row needs both a non-zero count and a non-zero
                            // balance. A conversion error here reaches the outer catch and aborts
                            // the whole report.
                            if (ak_anz != 0 && ak_saldo != 0.0m)
                            {
                                // Column 0 is indented to 35 for this one sub-row and then
                                // restored, so later rows keep their original padding.
                                int iCol = pt.Columns[0].PadLeft;
                                pt.Columns[0].PadLeft = 35;
                                pt.AddRow(new string[] { "davon: Auffangkonten", ak_anz.ToString(), "", string.Format("{0}", CU_GV.ToCurrency(ak_saldo)), "€" }, 9, 0);
                                pt.Columns[0].PadLeft = iCol;
                            }
                        }
                    }
                    pt.AddRow(new string[] { "Summe", anzK1K2K3K4, "", betragK1K2K3K4, "€" }, 10, (int)TextAlign.BOLD);
                }
                else                    // einzelne Buchung
                {
                    // For MKK the account numbers in the GPV, AGST, SOLI and KIST rows are
                    // replaced in place from the goods pool, so every Konto/HK label below reads
                    // the replaced values.
                    if (isMKK && tblWarenpool != null && tblWarenpool.Rows.Count > 0)
                    {
                        // A TechName starting with "E" takes the SK_Echt account, any other takes
                        // SK_Treu.
                        if (drGPV["TechName"].ToString().StartsWith("E"))
                            drGPV["HK_Kapital_Z"] = tblWarenpool.Rows[0]["SK_Echt"].ToString();
                        else
                            drGPV["HK_Kapital_Z"] = tblWarenpool.Rows[0]["SK_Treu"].ToString();

                        drGPV["HK_Zinsaufwand"] = tblWarenpool.Rows[0]["HK_Zins"].ToString();
                        drAGST["HK_Steuerabzug"] = tblWarenpool.Rows[0]["HK_AgSt"].ToString();
                        drSOLI["HK_Steuerabzug"] = tblWarenpool.Rows[0]["HK_Soli"].ToString();
                        // drKIST is only loaded with the church tax feature, so it may be null
                        // here.
                        if (drKIST != null)
                            drKIST["HK_Steuerabzug"] = tblWarenpool.Rows[0]["HK_KiSt"].ToString();
                    }
                    // Each posting is two rows: the account line with no bottom padding, then a
                    // small caption with bottom padding 10. The SetPadding call before each row
                    // sets this spacing.
                    pt.SetPadding(5, 5, 5, 10);
                    pt.AddRow(new string[] { "Bestände vor Zinslauf" }, 10, (int)TextAlign.BOLD);
                    pt.SetPadding(5, 0, 5, 0);
                    // The ?. only guards against a null reference; a DBNull column value prints as
                    // an empty account number.
                    pt.AddRow(new string[] { "Konto " + drGPV["HK_Kapital_Z"]?.ToString(), anzK1, "Saldo", betragK1, "€" });
                    pt.SetPadding(5, 0, 5, 10);
                    pt.AddRow(new string[] { "(Kapitalsammelkonto verzinslich)" }, 8, 0);
                    if (!isMKK)
                    {
                        pt.SetPadding(5, 5, 5, 0);
                        pt.AddRow(new string[] { "Konto " + drGPV["HK_Kapital_NZ"]?.ToString(), anzK2, "Saldo", betragK2, "€" });
                        pt.SetPadding(5, 0, 5, 10);
                        pt.AddRow(new string[] { "(Kapitalsammelkonto nicht verzinslich)" }, 8, 0);
                    }
                    pt.SetPadding(5, 5, 5, 10);
                    pt.AddRow(new string[] { "Buchungen" }, 10, (int)TextAlign.BOLD);
                    pt.SetPadding(5, 0, 5, 0);
                    pt.AddRow(new string[] { "HK " + drGPV["HK_Zinsaufwand"]?.ToString(), anzK5, "Soll", betragK5, "€" });
                    pt.SetPadding(5, 0, 5, 10);
                    pt.AddRow(new string[] { "(Zinsaufwand)" }, 8, 0);
                    pt.SetPadding(5, 5, 5, 0);
                    pt.AddRow(new string[] { "HK " + drAGST["HK_Steuerabzug"]?.ToString(), anzK16, "Haben", betragK16, "€" });
                    pt.SetPadding(5, 0, 5, 10);
                    pt.AddRow(new string[] { "(abzuführende Abgeltungssteuer)" }, 8, 0);
                    // The credit account comes from the HK_Gutschrift column of the tax row, not
                    // from HK_Steuerabzug.
                    if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_Gutschrift) && rz.AGST_G >= 0.01m)
                    {
                        pt.SetPadding(5, 5, 5, 0);
                        pt.AddRow(new string[] { "HK " + drAGST["HK_Gutschrift"]?.ToString(), anzG17, "Soll", betragG17, "€" });
                        pt.SetPadding(5, 0, 5, 10);
                        pt.AddRow(new string[] { "(Gutschrift Abgeltungssteuer)" }, 8, 0);
                    }
                    pt.SetPadding(5, 5, 5, 0);
                    pt.AddRow(new string[] { "HK " + drSOLI["HK_Steuerabzug"]?.ToString(), anzK17, "Haben", betragK17, "€" });
                    pt.SetPadding(5, 0, 5, 10);
                    pt.AddRow(new string[] { "(abzuführender Solidaritätszuschlag)" }, 8, 0);
                    if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_Gutschrift) && rz.SOLI_G >= 0.01m)
                    {
                        pt.SetPadding(5, 5, 5, 0);
                        pt.AddRow(new string[] { "HK " + drSOLI["HK_Gutschrift"]?.ToString(), anzG16, "Soll", betragG16, "€" });
                        pt.SetPadding(5, 0, 5, 10);
                        pt.AddRow(new string[] { "(Gutschrift Solidaritätszuschlag)" }, 8, 0);
                    }
                    // drKIST is non-null inside this branch because it was loaded under the same
                    // feature check.
                    if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_KiSt))
                    {
                        pt.SetPadding(5, 5, 5, 0);
                        pt.AddRow(new string[] { "HK " + drKIST["HK_Steuerabzug"]?.ToString(), anzK15, "Haben", betragK15, "€" });
                        pt.SetPadding(5, 0, 5, 10);
                        pt.AddRow(new string[] { "(abzuführende Kirchensteuer)" }, 8, 0);
                        if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_Gutschrift) && rz.KIST_G >= 0.01m)
                        {
                            pt.SetPadding(5, 5, 5, 0);
                            pt.AddRow(new string[] { "HK " + drKIST["HK_Gutschrift"]?.ToString(), anzG15, "Soll", betragG15, "€" });
                            pt.SetPadding(5, 0, 5, 10);
                            pt.AddRow(new string[] { "(Gutschrift Kirchensteuer)" }, 8, 0);
                        }
                    }
                    pt.SetPadding(5, 5, 5, 0);
                    // The capitalisation posting goes to the interest-bearing capital account with
                    // the same sign rule as in the summary layout.
                    pt.AddRow(new string[] { "HK " + drGPV["HK_Kapital_Z"]?.ToString(), anzK18, (tmp > 0) ? "Haben" : "Soll", betragK18, "€" });
                    pt.SetPadding(5, 0, 5, 10);
                    pt.AddRow(new string[] { "(Zinskapitalisierung verzinslich)" }, 8, 0);
                    pt.SetPadding(5, 5, 5, 0);
                    // The conversion amount is booked Soll on the interest-bearing account and,
                    // for non-MKK reports, Haben on the non-interest-bearing account.
                    pt.AddRow(new string[] { "HK " + drGPV["HK_Kapital_Z"]?.ToString(), anzK10, "Soll", betragK10, "€" });
                    pt.SetPadding(5, 0, 5, 10);
                    pt.AddRow(new string[] { "(Eigenkapital-Wandlung verzinslich)" }, 8, 0);
                    if (!isMKK)
                    {
                        pt.SetPadding(5, 5, 5, 0);
                        pt.AddRow(new string[] { "HK " + drGPV["HK_Kapital_NZ"]?.ToString(), anzK10, "Haben", betragK10, "€" });
                        pt.SetPadding(5, 0, 5, 10);
                        pt.AddRow(new string[] { "(Eigenkapital-Wandlung nicht verzinslich)" }, 8, 0);
                    }
                    pt.SetPadding(5, 5, 5, 10);
                    pt.AddRow(new string[] { "Bestände nach Jahres-Endlauf" }, 10, (int)TextAlign.BOLD);
                    pt.SetPadding(5, 0, 5, 0);
                    pt.AddRow(new string[] { "Konto " + drGPV["HK_Kapital_Z"]?.ToString(), anzK1K3, "Saldo", betragK1K3, "€" });
                    pt.SetPadding(5, 0, 5, 10);
                    pt.AddRow(new string[] { "(Kapitalsammelkonto verzinslich)" }, 8, 0);
                    if (!isMKK)
                    {
                        pt.SetPadding(5, 5, 5, 0);
                        pt.AddRow(new string[] { "Konto " + drGPV["HK_Kapital_NZ"]?.ToString(), anzK2K4, "Saldo", betragK2K4, "€" });
                        pt.SetPadding(5, 0, 5, 10);
                        pt.AddRow(new string[] { "(Kapitalsammelkonto nicht verzinslich)" }, 8, 0);
                    }
                    else // beim MKK-Report wird noch das Auffangkonto mit abgebildet
                    {
                        // Unlike the summary layout, this fallback row needs a positive count. Any
                        // conversion error is caught and ignored, so the report continues without
                        // the row.
                        DataTable tbl = CBuLoStatistik.GetAktSummeAuffangkonten(gpv_id);
                        if (tbl != null && tbl.Rows.Count > 0)
                        {
                            try
                            {
                                int ak_anz = 0;
                                decimal ak_saldo = 0.0m;

                                if (tbl.Rows[0][0] != DBNull.Value) ak_anz = Convert.ToInt32(tbl.Rows[0][0]);
                                if (ak_anz > 0)
                                {
                                    // An empty string in the balance column is skipped before
                                    // conversion, leaving the balance at zero and suppressing the
                                    // row.
                                    if (tbl.Rows[0][1] != DBNull.Value && tbl.Rows[0][1].ToString().Length > 0) ak_saldo = Convert.ToDecimal(tbl.Rows[0][1]);
                                    if (ak_saldo != 0.0m)
                                    {
                                        int iCol = pt.Columns[0].PadLeft;
                                        pt.Columns[0].PadLeft = 35;
                                        pt.AddRow(new string[] { "davon: Auffangkonto", ak_anz.ToString(), "", string.Format("{0}", CU_GV.ToCurrency(ak_saldo)), "€" }, 9, 0);
                                        pt.Columns[0].PadLeft = iCol;
                                    }
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }

                }
                // The table is added only after one of the two layouts has filled it.
                pdfdoc.Doc.Add(pt.Table);

                // Aufteilung der Abgeltungssteuer
                pdfdoc.Doc.NewPage();
                // Every new page repeats the variant heading built above.
                pdfdoc.Doc.Add(new Paragraph(20f, kontoname, head));
                pdfdoc.Doc.Add(new Paragraph(30f, "Aufteilung der Abgeltungssteuer nach Bundesländern", secHead));
                // pt is replaced by a new table built from the state splits; it is added even when
                // no split rows were found.
                pt = PdfTable_Abgeltungssteuer(bLandSplit);
                pdfdoc.Doc.Add(pt.Table);

                // Aufteilung der Kirchensteuer
                if (CCustomerCtrl.getInstance.HasFeature(CApp_Features.AF_UL_KiSt))
                {
                    pdfdoc.Doc.NewPage();
                    pdfdoc.Doc.Add(new Paragraph(20f, kontoname, head));
                    pdfdoc.Doc.Add(new Paragraph(30f, "Aufteilung der Kirchensteuer nach Konfessionen", secHead));
                    // The split object chosen here is the same one filled above under the same
                    // UseKistam check.
                    if (GVars.getInstance.UseKistam)
                        pt = PdfTable_Kirchensteuer(reliSplit);
                    else
                        pt = PdfTable_Kirchensteuer(konfSplit);
                    pdfdoc.Doc.Add(pt.Table);
                }
                // The signature block is added for single-variant reports only.
                if (drGPV != null)
                {
                    // Unterschrift wird nur bei Einzelreport angehängt
                    Unterschriften_PDF(pdfdoc, UZeile.Erstellt | UZeile.Gebucht | UZeile.Geprueft);
                }

                // The document is closed before it is returned, so the caller receives a finished
                // report.
                pdfdoc.Close();
                return pdfdoc;
            }
            catch (Exception ex)
            {
                // The document is closed on failure as well, and the error is logged before the
                // message is rethrown.
                if (pdfdoc != null) pdfdoc.Close();
                CU_Logging.Log(U_LogType.Error, "Buchungsreport", ex.Message, ex.StackTrace);
                throw new Exception("Buchungsreport\n" + ex.Message);
            }
        }

        /// <summary>
        /// Returns 0 when reports are disabled and also on success, and returns -1 when the PDF
        /// builder gives null. A missing permission for appopt throws "keine Berechtigung", which
        /// is caught and rethrown as a new Exception with the same message.
        /// </summary>
        public int CreateReport_ULStatistik(long appopt, long gpv_id, int jahr, int mode)
        {
            if (DisableReports) return 0;
            try
            {
                if (!CUser.getInstance.Allowed(appopt)) throw new Exception("keine Berechtigung");
                CU_PdfDoc pdfdoc = CreateReport_ULStatistik_PDFDoc(gpv_id, jahr, mode);

                if (pdfdoc != null)
                {
                    // The finished PDF is handed to Report_SaveShow_PDF together with TRANS_ID for
                    // saving and display.
                    Report_SaveShow_PDF(pdfdoc, true, TRANS_ID);
                    return 0;
                }
                return -1;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Builds the statistics file name under PathReportsBuchhaltung from the variant's
        /// technical name, or from Alle_GPV when no GPV row is found.
        /// </summary>
        public string FilenameULStats(long gpv_id, int jahr, int mode)
        {
            DataRow drGPV = CCtrlStD.GetGPVRow(gpv_id);
            string strTechName;
            // TechName is trimmed here, e.g. "X1 " becomes X1, so mode 1 gives
            // X1_<jahr>_R_ULStats_V.pdf.
            if (drGPV == null) strTechName = "Alle_GPV";
            else strTechName = drGPV["TechName"].ToString().Trim();

            string fn = string.Empty;
            switch (mode)
            {
                // Mode 0 stamps the current date from CU_GV.Now instead of jahr; modes 1 and 2 use
                // jahr with suffix _V or _N.
                case 0:
                    fn = String.Format("{0}_{1}_R_ULStats", strTechName, CU_GV.DateForFilename(CU_GV.Now));
                    break;
                case 1:
                    fn = String.Format("{0}_{1}_R_ULStats_V", strTechName, jahr);
                    break;
                case 2:
                    fn = String.Format("{0}_{1}_R_ULStats_N", strTechName, jahr);
                    break;
            }
            // For a mode other than 0 to 2, fn is still empty at this point and Path.Combine
            // returns the directory path alone. The length check below only sees an empty result
            // when PathReportsBuchhaltung is empty as well.
            fn = Path.Combine(PathReportsBuchhaltung, fn);
            if (fn.Length > 0) fn += ".pdf";
            return fn;
        }
    }
}
