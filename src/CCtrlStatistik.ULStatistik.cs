/*
 * Builds PDF reports and a CSV export over savings-account data. The first report sorts accounts
 * into bands by their number of years without activity and splits the totals at a configured
 * threshold. The second lists accounts closed in a given year. CreateReport_AOAufloesungen
 * reserves a transaction ID in the shared TRANS_ID field, calls CreateReport_AOAufloesungen_PDFDoc
 * to build the document, then saves it under that ID. Both PDF builders follow the same pattern:
 * they set the shared myReportMode field, open a CU_PdfDoc, add tables, and close it, and on
 * failure they close it, log, and rethrow with a prefixed message.
 */
using System;
using System.Data;
using System.IO;
using ZenmeVio;
using SCUser;
using SBUL_BusinessLogic;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Windows.Forms;

namespace TelraRa
{
    public partial class CCtrlStatistik : CCtrlReport
    {

        /// <summary>
        /// Returns null when reports are disabled; otherwise it returns the document already
        /// closed. Mode 0 selects RM_ULStats and an inventory subject dated today. Modes 1 and 2
        /// select RM_ULStatsJahr, with a before-run or after-run subject for iZinslaufJahr. Any
        /// other mode still selects RM_ULStatsJahr but adds no subject paragraph.
        /// </summary>
        public CU_PdfDoc CreateReport_ULStatistik_PDFDoc(long gpv_id, int iZinslaufJahr, int mode)
        {
            // Callers must handle the null return, because no document or file is created in this
            // case.
            if (DisableReports)
                return null;
            //
            CU_Logging.Log(U_LogType.Debug, "Report 'UL-Statistik' erstellen", string.Empty, string.Empty);
            // Declared outside the try so that the catch block can close a document that was
            // opened but only partly filled.
            CU_PdfDoc myReportDoc = null;
            //
            float fMargleftinch = 80;// 2.6f;
            try
            {
                // Sets the report mode field shared by the class before anything else is built.
                if (mode == 0)
                {
                    myReportMode = ReportMode.RM_ULStats;
                }
                else
                {
                    myReportMode = ReportMode.RM_ULStatsJahr;
                }
                //
                int iEKWandlungJahre = CCtrlImport.getInstance.iEKWandlungJahre;
                // The mode picks which activity date counts, and it feeds both the data query and
                // the condition sentence printed below.
                int iEKWandlungMode = CCtrlImport.getInstance.iEKWandlungMode;
                string sEKMode;
                // Modes 1 to 3 have their own wording; 0 and any unknown value fall to the default
                // OR wording.
                switch (iEKWandlungMode)
                {
                case 1:
                    sEKMode = "Datum Letzte Buchvorlage";
                    break;
                case 2:
                    sEKMode = "Datum Letzte Kundenbuchung";
                    break;
                case 3:
                    sEKMode = "Datum Letzte Buchvorlage UND Letzte Kundenbuchung";
                    break;
                default:
                    sEKMode = "Datum Letzte Buchvorlage ODER Letzte Kundenbuchung";
                    break;
                }
                //
                int iMinimumJahre = CCtrlImport.getInstance.iEKWandlungJahre;
                // The cut-off is Dec 31 of the run year minus the threshold. For run year Y and
                // threshold 30, it is Dec 31 of Y-30.
                DateTime dtMinimumYear = new DateTime(iZinslaufJahr, 12, 31);
                // AddYears with a negative count moves the date back. A Feb 29 result cannot occur
                // here, because the start is always Dec 31.
                dtMinimumYear = dtMinimumYear.AddYears(Convert.ToInt32(iMinimumJahre * -1));
                string sMinimumDate = dtMinimumYear.ToShortDateString();
                //
                DataTable dtAnzahlSaldoNachJahren = CBuloKonto.GetAnzahlSummeNachEKJahren(gpv_id, iZinslaufJahr, iEKWandlungMode);
                //
                DataRow drUmsatzlos = dtAnzahlSaldoNachJahren.NewRow();
                // NewRow gives a row with the table's schema but does not add it to the table.
                // That lets these rows act as accumulators that are not part of the Rows being
                // iterated. Every column is zeroed so the additions below never meet DBNull.
                drUmsatzlos["Jahre"] = 0;
                drUmsatzlos["Anzahl_VZ"] = 0;
                drUmsatzlos["Saldo_VZ"] = decimal.Zero;
                drUmsatzlos["Anzahl_EK"] = 0;
                drUmsatzlos["Saldo_EK"] = decimal.Zero;
                // Second accumulator, for rows at or above the threshold.
                DataRow drRegular= dtAnzahlSaldoNachJahren.NewRow();
                drRegular["Jahre"] = 0;
                drRegular["Anzahl_VZ"] = 0;
                drRegular["Saldo_VZ"] = decimal.Zero;
                drRegular["Anzahl_EK"] = 0;
                drRegular["Saldo_EK"] = decimal.Zero;
                //
                foreach (DataRow drNachJahren in dtAnzahlSaldoNachJahren.Rows)
                {
                    DataRow drNachJahrentmp;
                    // Rows with fewer years than the threshold go to drUmsatzlos; all others go to
                    // drRegular. With threshold 30, a row with Jahre 29 lands in drUmsatzlos and
                    // one with Jahre 30 in drRegular.
                    if ((Convert.ToInt32(drNachJahren["Jahre"])) < iEKWandlungJahre)
                    {
                        drNachJahrentmp = drUmsatzlos;
                    }
                    else
                    {
                        drNachJahrentmp = drRegular;
                    }
                    //  
                    drNachJahrentmp["Jahre"] = 0;// Summe
                    // Adds this band's values onto the chosen accumulator. A DBNull in any count
                    // or saldo column of the query result makes Convert throw, and that ends in
                    // the catch below.
                    drNachJahrentmp["Anzahl_VZ"] = Convert.ToInt32(drNachJahrentmp["Anzahl_VZ"]) + Convert.ToInt32(drNachJahren["Anzahl_VZ"]);
                    drNachJahrentmp["Saldo_VZ"] = Convert.ToDecimal(drNachJahrentmp["Saldo_VZ"]) + Convert.ToDecimal(drNachJahren["Saldo_VZ"]);
                    drNachJahrentmp["Anzahl_EK"] = Convert.ToInt32(drNachJahrentmp["Anzahl_EK"]) + Convert.ToInt32(drNachJahren["Anzahl_EK"]);
                    drNachJahrentmp["Saldo_EK"] = Convert.ToDecimal(drNachJahrentmp["Saldo_EK"]) + Convert.ToDecimal(drNachJahren["Saldo_EK"]);
                }
                // A null result means no single variant matched gpv_id, and the report is labelled
                // as the sum of all variants.
                DataRow dr = CCtrlStD.GetGPVRow(gpv_id);
                //
                string sNameGPV,sTechName;
                if (dr == null)
                {
                    sNameGPV = "Summe aller Varianten";
                    sTechName = "Alle_GPV";
                }
                else
                {
                    // Trimmed because the values are printed in the variant line.
                    sTechName = dr["TechName"].ToString().Trim();
                    sNameGPV = dr["Name"].ToString().Trim();
                }
                //
                string sFileName = FilenameULStats(gpv_id, iZinslaufJahr, mode);
                //
                string sUeberschrift = "Sparbuch UL - \nGliederung nach Umsatzlosigkeit";
                // Only the product name in the title changes for MKK.
                if (GVars.getInstance.IsMKK)
                {
                    sUeberschrift = "Sparbuch MKK - \nGliederung nach Umsatzlosigkeit";
                }
                string sLogo = string.Empty;
                // The logo is used only when printing is enabled, the path is non-empty and the
                // file exists. Otherwise an empty path is passed and no logo is drawn.
                if (PrintKundenLogo && KundenLogo.Length > 0 && System.IO.File.Exists(KundenLogo))
                    sLogo = KundenLogo;
                string sHeaderOben = CU_GV.KundenOrt;
                // The file name comes from FilenameULStats. The Windows login of the current user
                // is passed into the document header data.
                myReportDoc = new CU_PdfDoc(sFileName, sUeberschrift, sLogo, fMargleftinch, sHeaderOben, CUser.getInstance.WinLogin);
                // The document is opened before any element is added to Doc.
                myReportDoc.Open();
                // Uses the document's base font with Cp1252 encoding, not embedded. That encoding
                // covers the German umlauts and the euro sign used in the texts below.
                BaseFont bf = BaseFont.CreateFont(myReportDoc.BFName, "Cp1252", false);
                //
                
                Font fSectionHeader = new Font(bf, 11, Font.BOLD);
                Font fTableColumn = new Font(bf, 10, Font.NORMAL);
                //
                string sSubject;

                // The subject line depends only on mode; mode 0 uses the current date from
                // CU_GV.Now rather than the run year.
                switch (mode)
                {
                    case 0:
                        sSubject = string.Format("Inventarreport UL-Statistik am {0}", CU_GV.Now.ToShortDateString());
                        break;
                    case 1:
                        sSubject = string.Format("Jahres-Endlaufreport UL-Statistik VOR Lauf ({0})", iZinslaufJahr);
                        break;
                    case 2:
                        sSubject = string.Format("Jahres-Endlaufreport UL-Statistik NACH Lauf ({0})", iZinslaufJahr);
                        break;
                    default:
                        sSubject = string.Empty;
                        break;

                }
                // Skips the subject paragraph for unknown modes, whose subject is empty.
                if (sSubject.Length > 0)
                {
                    myReportDoc.Doc.Add(new Paragraph(20, sSubject, fSectionHeader));
                }
                //
                //
                if (dr == null)
                {
                    // sSubject is reused for the variant label, which includes the tech name in
                    // parentheses when a variant row exists.
                    sSubject = sNameGPV;
                }
                else
                {
                    sSubject = string.Format("{0} ({1})", sNameGPV, sTechName);
                }
                // Two-column label/value table that shows the product variant.
                CU_Pdf_Table ins_GPVListe = new CU_Pdf_Table(100, 1, 10);
                //
                ins_GPVListe.SetPadding(5, 2, 5, 5);
                ins_GPVListe.AddColumn(1);
                ins_GPVListe.AddColumn(3);
                ins_GPVListe.AddRow(new string[] { "Produktvariante:", sSubject });
                //
                myReportDoc.Doc.Add(ins_GPVListe.Table);
                // 
                myReportDoc.Doc.Add(CU_PdfDoc.Separator());
                // A paragraph holding one space serves as vertical spacing.
                myReportDoc.Doc.Add(new Paragraph(15, " ", fTableColumn));
                //
                sSubject = string.Format("Die Trennlinie bedeutet, dass {0} umsatzlose Jahre zur Eigenkapitalisierung führen können."
                    , iEKWandlungJahre);
                // Explains the marked row that the loop below sets through iSpecialLook at the
                // first band that reaches the threshold.
                myReportDoc.Doc.Add(new Paragraph(15, sSubject, fTableColumn));
                //
                sSubject = string.Format("Bedingung: {0} vor dem {1}.", sEKMode, sMinimumDate);
                // States the date rule and the cut-off date computed above.
                myReportDoc.Doc.Add(new Paragraph(15, sSubject, fTableColumn));
                //
                myReportDoc.Doc.Add(new Paragraph(15, " ", fTableColumn));
                //

                //
                CU_Pdf_Table ins_Liste = new CU_Pdf_Table(100, 1, 10);
                // The weights 1, 1, 2, 2 add up to the same total as the six unit weights of the
                // next table. Each heading of weight 2 therefore sits above one count/saldo pair.
                ins_Liste.AddColumn(1);
                ins_Liste.AddColumn(1);
                ins_Liste.AddColumn(2);
                ins_Liste.AddColumn(2);
                // The header rows are gray and the data rows white; the Background set before each
                // AddRow decides the row's shading.
                ins_Liste.Background = Color.LIGHT_GRAY;
                ins_Liste.SetPadding(5, 2, 5, 5);
                ins_Liste.AddRow(new string[] { "Volle", "Letzte", "Verzinsliche Konten", "Nicht-verzinsliche Konten" });
                myReportDoc.Doc.Add(ins_Liste.Table);
                //
                ins_Liste = new CU_Pdf_Table(100, 1, 0);
                ins_Liste.AddColumn(1, 1);
                ins_Liste.AddColumn(1, 1);
                ins_Liste.AddColumn(1, 2);
                ins_Liste.AddColumn(1, 2);
                ins_Liste.AddColumn(1, 2);
                ins_Liste.AddColumn(1, 2);
                ins_Liste.Background = Color.LIGHT_GRAY;
                ins_Liste.SetPadding(5, 2, 5, 5);
                // With a single variant, the second header row also shows the capital accounts of
                // the interest-bearing and non-interest-bearing groups. With no variant row, only
                // the first two cells are given.
                if (dr != null)
                {
                    ins_Liste.AddRow(new string[] { "umsatzlose", "Bewegung","HK", dr["HK_Kapital_Z"].ToString(), "HK", dr["HK_Kapital_NZ"].ToString()});
                } else                 {
                    ins_Liste.AddRow(new string[] { "umsatzlose", "Bewegung"});
                }
                // Column captions: years without activity, year of last movement, then count and
                // balance for each group.
                ins_Liste.AddRow(new string[] { "Jahre", "in", "Anzahl", "Saldo [€]", "Anzahl", "Saldo [€]" });
                //
                ins_Liste.Background = Color.WHITE;
                int iPos = 0;
                int iAnzahlKonten_Z = 0;
                decimal dSaldoKonten_Z = decimal.Zero;
                int iAnzahlKonten_NZ = 0;
                decimal dSaldoKonten_NZ = decimal.Zero;
                // bLine makes sure that only the first row, in table order, whose Jahre reaches
                // the threshold gets iSpecialLook 1 and so carries the dividing mark.
                bool bLine = false;
                foreach (DataRow dr1 in dtAnzahlSaldoNachJahren.Rows)
                {
                    //New Color if EK Wandlung
                    int iSpecialLook = 0;
                    if ((Convert.ToInt32(dr1["Jahre"])) >= iEKWandlungJahre)
                    {   
                        if (!bLine)
                        {
                            iSpecialLook = 1;
                            bLine = true;
                        }
                    }
                    // The second cell is the year of last movement, run year minus years, so Jahre
                    // 5 in run year Y shows Y-5. Only the non-interest count uses the grouped
                    // "#,#0" format.
                    ins_Liste.AddRow(new string[]{  dr1["Jahre"].ToString()
                                               , (iZinslaufJahr - Convert.ToInt32(dr1["Jahre"])).ToString()
                                               , Convert.ToInt32(dr1["Anzahl_VZ"]).ToString()
                                               , CU_GV.ToCurrency(Convert.ToDecimal(dr1["Saldo_VZ"]))
                                               , Convert.ToInt32(dr1["Anzahl_EK"]).ToString("#,#0")
                                               , CU_GV.ToCurrency(Convert.ToDecimal(dr1["Saldo_EK"]))}
                                               , 10, 0, iSpecialLook);
                    //
                    iPos++;
                    // 
                    iAnzahlKonten_Z += Convert.ToInt32(dr1["Anzahl_VZ"]);
                    // These totals add up every row whatever its band. Gesamt therefore always
                    // equals the sum of the two accumulator rows printed below.
                    dSaldoKonten_Z += Convert.ToDecimal(dr1["Saldo_VZ"]);
                    // 
                    iAnzahlKonten_NZ += Convert.ToInt32(dr1["Anzahl_EK"]);
                    dSaldoKonten_NZ += Convert.ToDecimal(dr1["Saldo_EK"]);

                }
                // The summary rows are shaded gray. Rows below the threshold had their last
                // movement after the cut-off year, so they print as "Summen nach"; the others
                // print as "Summen vor". Each sum row appears only when its two counts add up to
                // more than zero.
                ins_Liste.Background = Color.LIGHT_GRAY;
                //Anzeige Umsatzlos vs regular
                if (Convert.ToInt32(drUmsatzlos["Anzahl_VZ"]) + Convert.ToInt32(drUmsatzlos["Anzahl_EK"]) > 0)
                {
                    //
                    ins_Liste.AddRow(new string[]{"Summen nach"
                                               ,dtMinimumYear.Year.ToString()
                                               , Convert.ToInt32(drUmsatzlos["Anzahl_VZ"]).ToString()
                                               , CU_GV.ToCurrency(Convert.ToDecimal(drUmsatzlos["Saldo_VZ"]))
                                               , Convert.ToInt32(drUmsatzlos["Anzahl_EK"]).ToString()
                                               , CU_GV.ToCurrency(Convert.ToDecimal(drUmsatzlos["Saldo_EK"]))}, 10, 1, 1);
                }
                // An empty band, for example when no account reaches the threshold, produces no
                // "Summen vor" row.
                if (Convert.ToInt32(drRegular["Anzahl_VZ"]) + Convert.ToInt32(drRegular["Anzahl_EK"]) > 0)
                {
                    ins_Liste.AddRow(new string[]{ "Summen vor"
                                               ,dtMinimumYear.Year.ToString()
                                               , Convert.ToInt32(drRegular["Anzahl_VZ"]).ToString()
                                               , CU_GV.ToCurrency(Convert.ToDecimal(drRegular["Saldo_VZ"]))
                                               , Convert.ToInt32(drRegular["Anzahl_EK"]).ToString()
                                               , CU_GV.ToCurrency(Convert.ToDecimal(drRegular["Saldo_EK"]))}, 10, 1, 1);
                }
                //
                ins_Liste.AddRow(new string[]{"Gesamt" 
                                           ,"" 
                                           , iAnzahlKonten_Z.ToString()
                                           , CU_GV.ToCurrency(dSaldoKonten_Z)
                                           , iAnzahlKonten_NZ.ToString()
                                           , CU_GV.ToCurrency(dSaldoKonten_NZ)}, 10, 1, 1);
                // The whole count table is added as one element after all rows are filled.
                myReportDoc.Doc.Add(ins_Liste.Table);
                myReportDoc.Doc.Add(new Paragraph(15, " ", fTableColumn));
                // Footnote on how a band is assigned: the years between the reference activity
                // date and the current year end, rounded down.
                sSubject = "Die Zuordnung der Konten zu einem Jahresband erfolgt über die Bestimmung der zeitlichen Differenz zwischen den zwei folgenden Bezugszeitpunkten:\n - Der erste Bezugszeitpunkt ergibt sich aus der letzten Kundenbuchung und/oder der letzten Buchvorlage entsprechend den EK-Wandlungs-Einstellungen.\n - Der zweite Bezugszeitpunkt ist das aktuelle Jahresende.\n Die Differenz wird abgerundet.";
                myReportDoc.Doc.Add(new Paragraph(15, sSubject, fTableColumn));
                //
                myReportDoc.Close();

                // The document is closed before it is returned; the caller only saves or shows it.
                return myReportDoc;
            }
            catch (Exception ex)
            {
                // Closing here ends the partly written document before the error is logged.
                if (myReportDoc != null)
                    myReportDoc.Close();

                // The original stack trace survives only in the log. The exception thrown below
                // carries only the message text, with no inner exception.
                CU_Logging.Log(U_LogType.Error, "Report ULStatistik", ex.Message, ex.StackTrace);
                //
                throw new Exception("Report ULStatistik:\n" + ex.Message);
            }
        }
 
 
        //
        /// <summary>
        /// Exports data for JEL Sperren Statistik (user supplied year) to CSV
        /// </summary>
        /// <param name="iJahr"></param>
        public void Export_REPORTS_JEL(int iJahr)
        {
            // Every failure is caught here and shown in a message box, so callers never see an
            // exception from this export.
            try
            {
                // The file name combines the year and a filename-safe timestamp of now, so
                // repeated exports do not overwrite each other unless they share that timestamp.
                string sFilePath = string.Format(@"{0}\JEL_{1}_GPV_{2}.csv"
                                                , PathReportsBuchhaltung
                                                , iJahr
                                                , CU_GV.DateForFilename(CU_GV.Now));
                //
                string sStatement = string.Format(@"SELECT R.Typ,R.Jahr,R.Datum,R.KONTO_ID,R.KONTONR,R.GPV_ID,G.Eigentumsart,G.TechName,R.Anzahl,A.SALDO as Saldo_AK,R.Saldo_alt,R.Saldo_neu,R.Zinsaufwand,R.zvZinsaufwand,R.AGST,R.SOLI,R.KIST,R.KIST_1,R.KIST_2,R.NSP,R.NVB,R.FSA,W.SK_Treu,W.SK_Treu_Bez,W.SK_Echt,W.SK_Echt_Bez,W.HK_Zins,W.HK_AgSt,W.HK_Soli,W.HK_KiSt FROM T_REPORTS as R inner join T_GPV_STD as G on G.GPV_ID = R.GPV_ID inner join T_KONTEN as A on (A.GPV_ID = R.GPV_ID and A.IsAuffang=1) inner join T_MKK_WU as W on W.WU_ID = G.OE_ID where Jahr={0} and Typ='Z' order by Eigentumsart desc,TechName", iJahr);
                // Reads year-end report rows of type 'Z' for the given year. The inner joins drop
                // report rows that lack a variant, a collecting account (IsAuffang = 1) or an
                // MKK_WU entry. A variant with several collecting accounts yields one output row
                // per account.
                DataTable dtRes = CU_DBAccess.getInstance.DBRead(sStatement);
                // When there is no result or no row, nothing is written and no message is shown.
                if (dtRes != null && dtRes.Rows.Count > 0)
                {
                    CU_DB2CSV Conv = new CU_DB2CSV();
                    Conv.WriteDataTable2Csv(sFilePath, dtRes, true);
                    // Confirms the year and the full target path to the user.
                    MessageBox.Show("Daten zum JEL " + iJahr.ToString() + " wurden nach " + sFilePath + " exportiert.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // The error text comes from the exception message only.
                MessageBox.Show("Fehler beim Export der Daten aus REPORTS: " + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        //
        public int CreateReport_AOAufloesungen(long gpv_id, int iJahr)
        {
            // Disabled reports return 0, the same value as success.
            if (DisableReports)
                return 0;
            try
            {
                // A fresh transaction of type "R" is created; its ID must be positive, or the
                // report is not built at all.
                TRANS_ID = 0;
                DBC_Trans oT = new DBC_Trans("R");
                TRANS_ID = oT.Add();
                if (TRANS_ID <= 0) { throw new Exception("Es konnte keine Transaktions-ID vergeben werden"); }
                //
                CU_PdfDoc doctmp = CreateReport_AOAufloesungen_PDFDoc(gpv_id, iJahr);
                // A null document returns -1 instead of throwing.
                if (doctmp != null)
                {
                    // Saves and shows the closed PDF under the reserved transaction ID.
                    Report_SaveShow_PDF(doctmp, true, TRANS_ID);
                    return 0;
                }
                else return -1;
            }
            catch (Exception ex)
            {
                // Rethrows with the message only; the original stack trace is not kept.
                throw new Exception(ex.Message);
            }
            finally
            {
                // Runs on every exit path, so a used transaction ID never remains in the shared
                // field for later reports.
                TRANS_ID = 0;
            }
        }
        //
        public CU_PdfDoc CreateReport_AOAufloesungen_PDFDoc(long gpv_id, int iJahr)
        {
            // Same early return as the count report; the wrapper above turns null into -1.
            if (DisableReports)
                return null;
            //
            CU_Logging.Log(U_LogType.Debug, string.Format("Report AO-Auflösungen ({0}) erstellen", iJahr), string.Empty, string.Empty);
            CU_PdfDoc myReportDoc = null;
            //
            try
            {
                // The closed-accounts report uses the account-list mode.
                myReportMode = ReportMode.RM_KontenListe;
                string sFilenameKey = "AOAuflsg";
                string sNameGPV;
                string sTechName;
                // A null row means no single variant matched. The label and the file-name part
                // then name all variants.
                DataRow drGPV = CCtrlStD.GetGPVRow(gpv_id);
                if (drGPV == null)
                {
                    sNameGPV = "Alle Varianten";
                    sTechName = "Alle-GPV";
                }
                else
                {
                    sNameGPV = drGPV["Name"].ToString();
                    sTechName = drGPV["TechName"].ToString();
                }
                // The file name has the form key_year_techname_timestamp.pdf in the accounting
                // reports folder.
                string FilePath = string.Format("{0}\\{1}_{2}_{3}_{4}.pdf"
                                                        , PathReportsBuchhaltung
                                                        , sFilenameKey
                                                        , iJahr
                                                        , sTechName
                                                        , CU_GV.DateForFilename(CU_GV.Now));
                float fMargleftinch = 80;// 2.6f;
                // The product name in the title is always UL here, unlike the count report, which
                // checks IsMKK.
                string sUeberschrift = string.Format("Sparbuch {0} - AO-Auflösungen", "UL") ;
                string sLogo = string.Empty;
                if (PrintKundenLogo && KundenLogo.Length > 0 && File.Exists(KundenLogo))
                    sLogo = KundenLogo;
                string sHeaderOben = CU_GV.KundenOrt;
                myReportDoc = new CU_PdfDoc(FilePath, sUeberschrift, sLogo, fMargleftinch, sHeaderOben, CUser.getInstance.WinLogin);
                // The rotation is set before Open, so it applies from the first page.
                myReportDoc.Rotate(true);
                myReportDoc.Open();
                BaseFont bf = BaseFont.CreateFont(myReportDoc.BFName, "Cp1252", false);
                //
                Font fSubSectionHeader = new Font(bf, 11, Font.BOLD | Font.UNDERLINE);
                //
                int iProduktvarianten = 0;
                //
                //Table Produktvariante und Datum
                CU_Pdf_Table ins_GPVListe = new CU_Pdf_Table(100, 1, 10);
                //
                ins_GPVListe.AddColumn(0.5f, 0);
                // Three column weights, 0.5, 0.5 and 2, for the small header table.
                ins_GPVListe.AddColumn(0.5f,2);
                ins_GPVListe.AddColumn(2);
                ins_GPVListe.SetPadding(5, 2, 5, 10);
                // An empty first row gives space above the variant and period lines.
                ins_GPVListe.AddRow(new string[] { "" });

                ins_GPVListe.AddRow(new string[] { "Produktvariante:", sNameGPV });
                ins_GPVListe.AddRow(new string[] { "Zeitraum:", iJahr.ToString() });
                //
                myReportDoc.Doc.Add(ins_GPVListe.Table);
                //
                bool bAOAufwandsZinsenVerzinsung = false;
                // The flag is true only when all four conditions hold. The detail table repeats
                // this test, so the extra tax amounts in the total and the extra columns appear
                // together.
                if ((SCUser.CCustomerCtrl.getInstance.HasFeature((int)U_Features.WEITERE_ZINSEN)) &&
                    (SBUL_BusinessLogic.GVars.getInstance.AOAufwandVerzinsung) &&
                    (SCUser.CCustomerCtrl.getInstance.HasFeature((int)U_Features.NEUES_BMF)) && 
                    GVars.getInstance.ZinsenAb2009)
                {
                    bAOAufwandsZinsenVerzinsung = true;
                }
                try
                {
                    // iProduktvarianten stays 0 in this method, so no page break is inserted
                    // before the section.
                    if (iProduktvarianten > 0)
                        myReportDoc.Doc.NewPage();
                    myReportDoc.Doc.Add(new Paragraph(20, "Aufgelöste Konten", fSubSectionHeader));
                    // Loads the report rows of type "A" for the variant and year.
                    DataTable dtA = CBuLoStatistik.GetRepReportsInJahr("A", gpv_id, iJahr, 2, "");
                    // With the flag, the total adds the withholding tax, SOLI and church tax sums
                    // to the new balances. For example, balances 1000 plus AGST 250, SOLI 13.75
                    // and KIST 0 give 1263.75.
                    decimal dSteuern = 0.0m;
                    if (bAOAufwandsZinsenVerzinsung)
                        dSteuern = SpaltenSumme(dtA, "AGST") + SpaltenSumme(dtA, "SOLI") + SpaltenSumme(dtA, "KIST");
                    // The summary uses the raw row count of dtA. The detail table can list fewer
                    // rows, because it skips rows whose account or person lookup fails.
                    myReportDoc.Doc.Add(PdfTable_ReportsListe_Summen(dtA.Rows.Count, SpaltenSumme(dtA, "Saldo_neu") + dSteuern).Table);
                    myReportDoc.Doc.Add(PdfTable_ReportsListeAOAuflsg(dtA).Table);
                }
                catch (Exception ex2)
                {
                    // The inner prefix marks errors from this section; the outer catch adds its
                    // own prefix on top.
                    throw new Exception("Auflösung:" + ex2.Message);
                }

                // The document is closed before it is returned; the wrapper saves it.
                myReportDoc.Close();
                return myReportDoc;
            }
            catch (Exception ex)
            {
                // Closes the partly built document before logging and rethrowing.
                if (myReportDoc != null)
                    myReportDoc.Close();
                CU_Logging.Log(U_LogType.Error, "AO-Auflösungen", ex.Message, ex.StackTrace);
                //
                throw new Exception("AO-Auflösungen\n" + ex.Message);
            }

        }
 
        /// <summary>
        /// Each report row becomes one table line with data looked up from the account and person
        /// tables. The column layout depends on two feature flags.
        /// </summary>
        private CU_Pdf_Table PdfTable_ReportsListeAOAuflsg(DataTable dtA)
        {
            // The number-suffix column "Z" appears only when the multi-customer feature and the
            // setting are both on.
            bool bNummernZusatz = SCUser.CCustomerCtrl.getInstance.HasFeature((int)U_Features.MULTI_KUNDE) &&
                      SBUL_BusinessLogic.GVars.getInstance.NummernZusatz;
            //
            CU_Pdf_Table ins_Liste = new CU_Pdf_Table(100, 1, 10);
            //
            bool bAOAufwandsZinsenVerzinsung = false;
            // Same four-part test as in CreateReport_AOAufloesungen_PDFDoc; both must stay in
            // step, or the total and the columns disagree.
            if ((SCUser.CCustomerCtrl.getInstance.HasFeature((int)U_Features.WEITERE_ZINSEN)) &&
                (SBUL_BusinessLogic.GVars.getInstance.AOAufwandVerzinsung) &&
                (SCUser.CCustomerCtrl.getInstance.HasFeature((int)U_Features.NEUES_BMF)) && GVars.getInstance.ZinsenAb2009)
            {
                bAOAufwandsZinsenVerzinsung = true;
            }
            if (bAOAufwandsZinsenVerzinsung)
            {
                // With the flag there are 9 columns, or 10 with "Z". Each header row below has
                // exactly that many cells, so any added column needs a matching header cell and
                // data cell.
                ins_Liste.AddColumn(0.8f);
                ins_Liste.AddColumn(0.8f);
                if (bNummernZusatz) ins_Liste.AddColumn(0.2f);
                ins_Liste.AddColumn(1.5f);
                ins_Liste.AddColumn(0.8f);
                ins_Liste.AddColumn(2f);
                ins_Liste.AddColumn(0.7f,2);
                ins_Liste.AddColumn(0.8f,2);
                ins_Liste.AddColumn(0.2f);
                ins_Liste.AddColumn(1);
                ins_Liste.SetPadding(5, 2, 5, 10);
                ins_Liste.Background = Color.LIGHT_GRAY;
                if (bNummernZusatz)
                    ins_Liste.AddRow(new string[] { "Datum", "KontoNr", "Z", "GPV", "PersonenNr", "Inhaber", "AO-Zinsen", "Auszahlung", "W", "Benutzer" }, 10, 1, 8);
                else
                    ins_Liste.AddRow(new string[] { "Datum", "KontoNr", "GPV", "PersonenNr", "Inhaber", "AO-Zinsen", "Auszahlung", "W", "Benutzer" }, 10, 1, 8);
                //
            }
            else
            {
                // Without the flag there are 8 columns, or 9 with "Z", and a single amount column
                // labelled Betrag.
                ins_Liste.AddColumn(0.7f);
                ins_Liste.AddColumn(0.7f);
                if (bNummernZusatz) ins_Liste.AddColumn(0.2f);
                ins_Liste.AddColumn(1.5f);
                ins_Liste.AddColumn(0.7f);
                ins_Liste.AddColumn(2f);
                ins_Liste.AddColumn(0.8f,2);
                ins_Liste.AddColumn(0.2f);
                ins_Liste.AddColumn(1);
                ins_Liste.SetPadding(5, 2, 5, 10);
                ins_Liste.Background = Color.LIGHT_GRAY;
                if (bNummernZusatz)
                    ins_Liste.AddRow(new string[] { "Datum", "KontoNr", "Z", "GPV", "PersonenNr", "Inhaber", "Betrag", "W", "Benutzer" }, 10, 1, 8);
                else
                    ins_Liste.AddRow(new string[] { "Datum", "KontoNr", "GPV", "PersonenNr", "Inhaber", "Betrag", "W", "Benutzer" }, 10, 1, 8);
                //
            }

            ins_Liste.Background = Color.WHITE;
            // An empty input gives only the header and a single "keine Daten" row.
            if (dtA.Rows.Count == 0)
            {
                ins_Liste.AddRow(new string[] { "keine Daten" });
                return ins_Liste;
            }
            // sDatum is reassigned for every printed row before use, so no value carries over
            // between rows.
            string sDatum = string.Empty;
            foreach (DataRow dr in dtA.Rows)
            {
                // Rows whose KONTO_ID is not positive, or whose account or person cannot be found,
                // are skipped without a line.
                long lngKONTO_ID = Convert.ToInt64(dr["KONTO_ID"]);
                if (lngKONTO_ID > 0)
                {
                    // Each printed row costs two lookups, one for the account and one for its
                    // owner, so n rows mean up to 2n queries.
                    DataRow dr1 = CU_DBAccess.getInstance.DBLookUp(string.Format
                        ("SELECT * from {0} WHERE {1}={2}", "T_KONTEN", "KONTO_ID", lngKONTO_ID));
                    if (dr1 != null)
                    {
                        long lngPERSON_ID = Convert.ToInt64(dr1["PERSON_ID"]);
                        if (lngPERSON_ID > 0)
                        {
                            DataRow dr2 = CU_DBAccess.getInstance.DBLookUp(string.Format
                                ("SELECT * from {0} WHERE {1}={2}", "T_PERSONEN", "PERSON_ID", lngPERSON_ID));
                            if (dr2 != null)
                            {
                                // The closing date comes from the account record, not the report
                                // row, and stays empty when it is DBNull.
                                sDatum = (dr1["Aufloesungsdatum"] == DBNull.Value) ? "" : Convert.ToDateTime(dr1["Aufloesungsdatum"]).ToShortDateString();
                                //

                                string sBuchung = "Saldo_neu";
                                // With the flag, the interest and payout amounts come from the
                                // account record's Zi2009 and Auszahlung columns. Without it, the
                                // amount comes from the report row's Saldo_neu. The last two cells
                                // are always the euro sign and the user from ChangedBy.
                                if (bAOAufwandsZinsenVerzinsung)
                                {
                                    if (bNummernZusatz)
                                        ins_Liste.AddRow(new string[] { sDatum, dr1["KONTONR"].ToString(),
                                                              dr1["NR_ZUSATZ"]==DBNull.Value?"":dr1["NR_ZUSATZ"].ToString(),
                                                              dr1["GP_VARIANTE"].ToString(),
                                                              dr2["PERSONEN_NR"].ToString(), 
                                                              dr2["NAME"].ToString() + ", " +dr2["VORNAME"].ToString()
                                                              ,dr1["Zi2009"]==DBNull.Value?"":CU_GV.ToCurrency( Convert.ToDecimal(dr1["Zi2009"]))
                                                              ,dr1["Auszahlung"] == DBNull.Value ? "" : CU_GV.ToCurrency( Convert.ToDecimal(dr1["Auszahlung"]))
                                                              ,"€",dr["ChangedBy"].ToString() }, 10);
                                    else
                                        ins_Liste.AddRow(new string[] { sDatum, dr1["KONTONR"].ToString(), 
                                                              dr1["GP_VARIANTE"].ToString(),
                                                              dr2["PERSONEN_NR"].ToString(), 
                                                              dr2["NAME"].ToString() + ", " +dr2["VORNAME"].ToString()
                                                              ,dr1["Zi2009"]==DBNull.Value?"":CU_GV.ToCurrency( Convert.ToDecimal(dr1["Zi2009"]))
                                                              ,dr1["Auszahlung"] == DBNull.Value ? "" : CU_GV.ToCurrency( Convert.ToDecimal(dr1["Auszahlung"]))
                                                              ,"€",dr["ChangedBy"].ToString() }, 10);
                                }
                                else
                                {
                                    // Same as above, with one amount cell instead of two.
                                    if (bNummernZusatz)
                                        ins_Liste.AddRow(new string[] { sDatum, dr1["KONTONR"].ToString(),
                                                              dr1["NR_ZUSATZ"]==DBNull.Value?"":dr1["NR_ZUSATZ"].ToString(),
                                                              dr1["GP_VARIANTE"].ToString(),
                                                              dr2["PERSONEN_NR"].ToString(), 
                                                              dr2["NAME"].ToString() + ", " +dr2["VORNAME"].ToString()
                                                              ,dr[sBuchung] == DBNull.Value ? "" : CU_GV.ToCurrency( Convert.ToDecimal(dr[sBuchung]))
                                                              ,"€",dr["ChangedBy"].ToString() }, 10);
                                    else
                                        ins_Liste.AddRow(new string[] { sDatum, dr1["KONTONR"].ToString(),
                                                              dr1["GP_VARIANTE"].ToString(),
                                                              dr2["PERSONEN_NR"].ToString(), 
                                                              dr2["NAME"].ToString() + ", " +dr2["VORNAME"].ToString()
                                                              ,dr[sBuchung] == DBNull.Value ? "" : CU_GV.ToCurrency( Convert.ToDecimal(dr[sBuchung]))
                                                              ,"€",dr["ChangedBy"].ToString() }, 10);
                                }

                            }
                        }
                    }
                }
            }
            //
            return ins_Liste;
        }
        //
        private CU_Pdf_Table PdfTable_Aufloesungen(DataTable dtA)
        {
            // Same "Z" column rule as in the list above.
            bool bNummernZusatz = SCUser.CCustomerCtrl.getInstance.HasFeature((int)U_Features.MULTI_KUNDE) &&
                      SBUL_BusinessLogic.GVars.getInstance.NummernZusatz;
            //
            CU_Pdf_Table ins_Liste = new CU_Pdf_Table(90, 1,20);
            //
            ins_Liste.AddColumn(1);
            // There are 6 columns, or 7 with "Z"; the final narrow column holds the euro sign of
            // each data row.
            ins_Liste.AddColumn(1);
            if (bNummernZusatz) ins_Liste.AddColumn(0.2f);
            ins_Liste.AddColumn(1);
            ins_Liste.AddColumn(2.5f);
            ins_Liste.AddColumn(1f,2);
            ins_Liste.AddColumn(0.2f);
            ins_Liste.SetPadding(5, 2, 5, 10);
            ins_Liste.Background = Color.LIGHT_GRAY;
            // The header rows have one cell fewer than the column count; the euro column has no
            // caption.
            if (bNummernZusatz)
                ins_Liste.AddRow(new string[] { "Datum", "KontoNr", "Z", "PersonenNr", 
                                                                             "Inhaber", "Auszahlung" }, 10, 1);
            else
                ins_Liste.AddRow(new string[] { "Datum", "KontoNr", "PersonenNr", 
                                                                             "Inhaber", "Auszahlung" }, 10, 1);
            //
            ins_Liste.Background = Color.WHITE;
            // An empty input yields only the header and a "keine Daten" row, and no sum row.
            if (dtA.Rows.Count == 0)
            {
                ins_Liste.AddRow(new string[] { "keine Daten" });
                return ins_Liste;
            }
            // Running total of the payout amounts over the printed rows.
            decimal dSumme;
            dSumme = 0;
            foreach (DataRow dr in dtA.Rows)
            {
                long lngKONTO_ID = Convert.ToInt64(dr["KONTO_ID"]);
                if (lngKONTO_ID > 0)
                {
                    DataRow dr1 = CU_DBAccess.getInstance.DBLookUp(string.Format
                        ("SELECT * from {0} WHERE {1}={2}", "T_KONTEN", "KONTO_ID", lngKONTO_ID));
                    if (dr1 != null)
                    {
                        long lngPERSON_ID = Convert.ToInt64(dr1["PERSON_ID"]);
                        if (lngPERSON_ID > 0)
                        {
                            DataRow dr2 = CU_DBAccess.getInstance.DBLookUp(string.Format
                                ("SELECT * from {0} WHERE {1}={2}", "T_PERSONEN", "PERSON_ID", lngPERSON_ID));
                            if (dr2 != null)
                            {
                                // A DBNull Saldo_neu counts as 0 in the sum while its cell stays
                                // empty.
                                decimal dWert;
                                dWert = 0;
                                if (dr["Saldo_neu"] != DBNull.Value)
                                {
                                    dWert = Convert.ToDecimal(dr["Saldo_neu"]);
                                }
                                //
                                if (bNummernZusatz)
                                    ins_Liste.AddRow(new string[] { dr1["Aufloesungsdatum"]==DBNull.Value?"":Convert.ToDateTime(dr1["Aufloesungsdatum"]).ToShortDateString(),
                                                                      dr1["KONTONR"].ToString(),
                                                                      dr1["NR_ZUSATZ"]==DBNull.Value?"":dr1["NR_ZUSATZ"].ToString(),
                                                                      dr2["PERSONEN_NR"].ToString(), 
                                                                      dr2["NAME"].ToString() + ", " +dr2["VORNAME"].ToString()
                                                                      ,dr["Saldo_neu"] == DBNull.Value ? "" : CU_GV.ToCurrency( dWert)
                                                                      ,"€" }, 10);
                                else
                                    ins_Liste.AddRow(new string[] { dr1["Aufloesungsdatum"]==DBNull.Value?"":Convert.ToDateTime(dr1["Aufloesungsdatum"]).ToShortDateString(), 
                                                                      dr1["KONTONR"].ToString(), 
                                                                      dr2["PERSONEN_NR"].ToString(), 
                                                                      dr2["NAME"].ToString() + ", " +dr2["VORNAME"].ToString()
                                                                      ,dr["Saldo_neu"] == DBNull.Value ? "" : CU_GV.ToCurrency( dWert)
                                                                      ,"€" }, 10);
                                // Only rows that passed both lookups add to the sum, so skipped
                                // report rows are not included.
                                dSumme += dWert;
                            }
                        }
                    }
                }
            }
            // The empty strings pad the sum row so the total lines up under the Auszahlung column
            // and the euro sign under the unit column.
            if (bNummernZusatz)
                ins_Liste.AddRow(new string[] { "Summe", "", "", "", "", CU_GV.ToCurrency(dSumme), "€" }, 10, 1, 1);
            else
                ins_Liste.AddRow(new string[] { "Summe", "", "", "", CU_GV.ToCurrency(dSumme), "€" }, 10, 1, 1);
            //
            return ins_Liste;
        }
        //

    }
}
