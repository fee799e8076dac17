/*
 * Builds PDF accounting reports: an account-holdings list, a holdings list tiered by balance
 * bands, an interest-run detail for one account, and a per-product-variant holdings report, plus
 * the data table behind that last one. Each public CreateReport_ method follows the same path: it
 * refuses when reports are disabled, obtains a transaction id into the shared TRANS_ID field,
 * builds a CU_PdfDoc from tables returned by private PdfTable_ helpers, closes it, passes it with
 * TRANS_ID to Report_SaveShow_PDF, and resets TRANS_ID in finally. TRANS_ID, myReportMode and
 * OpenPDF are instance fields, so concurrent calls on one instance would overwrite each other's
 * values. GpvBest_GetData prepares a per-variant table and fills it by calling GpvBest_GetSummen
 * twice, once for Eigenkapital=0 accounts and once for Eigenkapital=1 accounts.
 */
using System;
using System.Data;
using System.Collections.Generic;
using ZenmeVio;
using iTextSharp.text;
using iTextSharp.text.pdf;
using SBUL_BusinessLogic;

namespace TelraRa
{
    public partial class CCtrlStatistik : CCtrlReport
    {
        /***********************************************************************************/
        /// <summary>Report Kontenbestand erstellen</summary>
        /***********************************************************************************/
        public Int32 CreateReport_Kontenbestand(Int64 gpv_id, Int32 eigenkapital, Int32 status, Int32 sorter, Boolean openfile, Boolean nachlasskonten)
        {
            // Throws when reports are disabled, so callers must catch; CreateReport_GpvBestand
            // instead returns 0 in this case.
            if (DisableReports)
            {
                throw new Exception("Erstellung Reports ist deaktiviert");
            }
            // Prüfschritte
            CU_Logging.Log(U_LogType.INFO, string.Format("Report 'Kontenbestand ({0})' erstellen", CU_GV.Now.ToString()), string.Empty, string.Empty);
            // TRANS_ID is cleared and then assigned whatever transaction.Add() returns. Zero or a
            // negative value means no id was issued. Because this check sits before the try, the
            // finally block does not run on that path, and TRANS_ID keeps the value Add returned.
            TRANS_ID = 0;
            DBC_Trans transaction = new DBC_Trans("R");
            if ((TRANS_ID = transaction.Add()) <= 0)
            {
                throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
            }

            // Declared outside the try so the catch block can close a document that was opened but
            // not finished.
            CU_PdfDoc newPdf = null;
            try
            {
                myReportMode = ReportMode.RM_KontenBestand;

                String filePrefix = "KBestand";
                String gpvtext, gpvfile;
                // A gpv_id that matches no variant makes GetGPVRow return null, and the report is
                // then labelled and named for all variants. Otherwise the variant's Name goes into
                // the header and its TechName into the file name.
                DataRow gpvRow = CCtrlStD.GetGPVRow(gpv_id);
                if (gpvRow == null)
                {
                    gpvtext = "Alle Varianten";
                    gpvfile = "Alle_GPV";
                }
                else
                {
                    gpvtext = gpvRow["Name"].ToString();
                    gpvfile = gpvRow["TechName"].ToString();
                }

                // Produces PathReportsBuchhaltung\KBestand_<TechName or Alle_GPV>_<date
                // stamp>.pdf. The backslash separator is hard-coded.
                String filename = String.Format(@"{0}\{1}_{2}_{3}.pdf", PathReportsBuchhaltung, filePrefix, gpvfile, CU_GV.DateForFilename(CU_GV.Now));
                String title = string.Format("Sparbuch UL - Kontenbestand am {0}", CU_GV.Now.ToShortDateString());
                // The CALNORA flag changes only the product name in the title; the date part stays
                // the same.
                if (GVars.getInstance.IsCALNORA)
                {
                    title = string.Format("Sparbuch CALNORA - Kontenbestand am {0}", CU_GV.Now.ToShortDateString());
                }
                String logo = String.Empty;
                // The logo path is used only when logo printing is enabled, the path is non-empty
                // and the file exists. Otherwise an empty string is passed and the header has no
                // logo.
                if (PrintKundenLogo && KundenLogo.Length > 0 && System.IO.File.Exists(KundenLogo))
                {
                    logo = KundenLogo;
                }
                String ort = CU_GV.KundenOrt;

                newPdf = new CU_PdfDoc(filename, title, logo, 80f, ort, SCUser.CUser.getInstance.WinLogin);
                // Rotate(true) is called before Open, and only in this report. The tiered and
                // interest-run reports keep CU_PdfDoc's default page setup.
                newPdf.Rotate(true);
                newPdf.Open();

                // The data is read once and reused for both the summary and the detail table, so
                // the printed count and sum always describe exactly the listed rows.
                DataTable dt = CBuloKonto.ReadKontenBestand(gpv_id, eigenkapital, status, sorter, nachlasskonten);
                newPdf.Doc.Add(PdfTable_Kontenbestand_Kopf(gpvtext, eigenkapital, status, sorter, nachlasskonten).Table);

                // Kopfzeile bauen
                decimal sum = SpaltenSumme(dt, "Saldo");
                // The summary row is added before the detail table, so it appears at the top. The
                // count is the number of rows returned, and the sum is the column total of
                // "Saldo".
                newPdf.Doc.Add(PdfTable_Kontenbestand_Summen(dt.Rows.Count, sum).Table);

                // nachlasskonten affects both the query (it is passed to ReadKontenBestand) and
                // which detail-table layout is used.
                if (nachlasskonten)
                {
                    newPdf.Doc.Add(PdfTable_Kontenbestand_nlk(gpv_id, dt).Table);
                }
                else
                {
                    newPdf.Doc.Add(PdfTable_Kontenbestand(gpv_id, dt).Table);
                }

                // The document is closed before it is handed to Report_SaveShow_PDF, so the file
                // is complete when it is saved or shown.
                newPdf.Close();

                // OpenPDF is swapped for the caller's openfile value only for the duration of
                // Report_SaveShow_PDF and restored afterwards. The restore happens only when that
                // call returns normally.
                Boolean bOpenFile = OpenPDF;
                OpenPDF = openfile;
                Report_SaveShow_PDF(newPdf, true, TRANS_ID);
                OpenPDF = bOpenFile;
                return 0;
            }
            catch (Exception e)
            {
                // The exception is logged with its stack trace and then rethrown as a new
                // exception whose message is prefixed with "Kontenbestand" and a newline. The
                // original stack trace is kept only in the log.
                if (newPdf != null)
                    newPdf.Close();
                CU_Logging.Log(U_LogType.ERROR, "Kontenbestand", e.Message, e.StackTrace);
                throw new Exception("Kontenbestand\n" + e.Message);
            }
            finally
            {
                // Runs on both success and failure, so TRANS_ID is 0 again once the method has
                // passed its id check.
                TRANS_ID = 0;
            }
        }






        /***********************************************************************************/
        /// <summary>Report Kontenbestand erstellen</summary>
        /***********************************************************************************/
        private CU_Pdf_Table PdfTable_KontenbestandSaldo_Kopf(String gpvtxt, Int32 eigenkapital)
        {
            // Builds a two-column header with widths in a 1:3 ratio. The first row is an empty
            // spacer row.
            String sEigenkapital = String.Empty;
            CU_Pdf_Table t_head = new CU_Pdf_Table(100, 1, 10);
            t_head.AddColumn(1, 0, 10);
            t_head.AddColumn(3, 0, 10);
            t_head.SetPadding(5, 2, 5, 5);
            t_head.AddRow(new string[] { "" });
            t_head.AddRow(new string[] { "Produktvariante:", gpvtxt }, 11, Element.ALIGN_CENTER, 0);
            // Maps eigenkapital to a label: 1 gives "verzinsliche Konten", 2 gives "vereinnahmte
            // Konten", and any other value, including 0, gives "alle Konten".
            switch (eigenkapital)
            {
                case 1: sEigenkapital = "verzinsliche Konten"; break;
                case 2: sEigenkapital = "vereinnahmte Konten"; break;
                default: sEigenkapital = "alle Konten"; break;
            }
            t_head.AddRow(new string[] { "Konto-Art:", sEigenkapital }, 11, Element.ALIGN_CENTER, 0);
            // A trailing empty row separates this header from the band table that follows.
            t_head.AddRow(new string[] { "" }, 11, Element.ALIGN_CENTER, 0);
            return t_head;
        }

        /***********************************************************************************/
        /// <summary>Report Kontenbestand gestaffelt erstellen</summary>
        /***********************************************************************************/
        private CU_Pdf_Table PdfTable_KontenbestandSaldo(DataTable dt)
        {
            // Four equal, right-aligned columns. Their headers are: lower bound (inclusive), upper
            // bound (exclusive), count and sum.
            CU_Pdf_Table t_det = new CU_Pdf_Table(80, 0, 0);
            t_det.AddColumn(1, Element.ALIGN_RIGHT, 10);
            t_det.AddColumn(1, Element.ALIGN_RIGHT, 10);
            t_det.AddColumn(1, Element.ALIGN_RIGHT, 10);
            t_det.AddColumn(1, Element.ALIGN_RIGHT, 10);
            t_det.SetPadding(5, 2, 5, 5);

            t_det.Background = Color.LIGHT_GRAY;
            // Only the header row gets the grey background; Background is reset to white before
            // the data rows are added.
            t_det.AddRow(new string[] { "größer gleich [€]", "kleiner [€]", "Anzahl", "Summe [€]" }, 11, Element.ALIGN_CENTER, 0);
            t_det.Background = Color.WHITE;
            // A null or empty table yields a single "keine Daten" row instead of band rows.
            if (dt == null || dt.Rows.Count == 0)
            {
                t_det.AddRow(new string[] { "keine Daten" });
            }
            else
            {
                foreach (DataRow row in dt.Rows)
                {
                    // Cells are taken by position from columns 0 to 3, and column names are
                    // ignored, so the caller's table must be in band-low, band-high, count, sum
                    // order. Values are printed with plain ToString and are not number-formatted.
                    t_det.AddRow(new string[] { row[0].ToString(), row[1].ToString(), row[2].ToString(), row[3].ToString() }, 11);
                }
            }
            return t_det;
        }

        /***********************************************************************************/
        /// <summary>Report Kontenbestand gestaffelt erstellen</summary>
        /***********************************************************************************/
        public Int32 CreateReport_KontenbestandSaldo(DataTable dtStaffelWerte, Int64 gpv_id, Int32 eigenkapital)
        {
            // Uses the same guards and transaction-id handling as CreateReport_Kontenbestand,
            // including the throw when reports are disabled.
            if (DisableReports)
            {
                throw new Exception("Erstellung Reports ist deaktiviert");
            }
            // Prüfschritte
            CU_Logging.Log(U_LogType.INFO, string.Format("Report 'KontenbestandSaldo ({0})' erstellen", CU_GV.Now.ToString()), string.Empty, string.Empty);
            TRANS_ID = 0;
            DBC_Trans transaction = new DBC_Trans("R");
            if ((TRANS_ID = transaction.Add()) <= 0)
            {
                throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
            }

            CU_PdfDoc newPdf = null;
            try
            {
                // Uses the same report mode as the plain holdings report, even though the layout
                // differs.
                myReportMode = ReportMode.RM_KontenBestand;

                // This prefix distinguishes the file from the plain holdings report in the same
                // folder.
                String filePrefix = "KBestandSaldo";
                String gpvtext, gpvfile;
                DataRow gpvRow = CCtrlStD.GetGPVRow(gpv_id);
                if (gpvRow == null)
                {
                    gpvtext = "Alle Varianten";
                    gpvfile = "Alle_GPV";
                }
                else
                {
                    gpvtext = gpvRow["Name"].ToString();
                    gpvfile = gpvRow["TechName"].ToString();
                }

                String filename = String.Format(@"{0}\{1}_{2}_{3}.pdf", PathReportsBuchhaltung, filePrefix, gpvfile, CU_GV.DateForFilename(CU_GV.Now));
                String title = string.Format("Sparbuch UL - Kontenbestand gestaffelt am {0}", CU_GV.Now.ToShortDateString());
                if (GVars.getInstance.IsCALNORA)
                {
                    title = string.Format("Sparbuch CALNORA - Kontenbestand gestaffelt am {0}", CU_GV.Now.ToShortDateString());
                }
                String logo = String.Empty;
                if (PrintKundenLogo && KundenLogo.Length > 0 && System.IO.File.Exists(KundenLogo))
                {
                    logo = KundenLogo;
                }
                String ort = CU_GV.KundenOrt;

                newPdf = new CU_PdfDoc(filename, title, logo, 80f, ort, SCUser.CUser.getInstance.WinLogin);
                // No Rotate call here, so this report keeps the default orientation.
                newPdf.Open();

                // This method runs no query of its own. gpv_id only provides the label and file
                // name, eigenkapital only provides the header text, and the band rows come
                // entirely from dtStaffelWerte.
                newPdf.Doc.Add(PdfTable_KontenbestandSaldo_Kopf(gpvtext, eigenkapital).Table);

                newPdf.Doc.Add(PdfTable_KontenbestandSaldo(dtStaffelWerte).Table);

                newPdf.Close();

                Report_SaveShow_PDF(newPdf, true, TRANS_ID);
                return 0;
            }
            catch (Exception e)
            {
                if (newPdf != null)
                    newPdf.Close();
                // Logs and rethrows under the name "KontenbestandStaffel", not under the method's
                // name.
                CU_Logging.Log(U_LogType.ERROR, "KontenbestandStaffel", e.Message, e.StackTrace);
                throw new Exception("KontenbestandStaffel\n" + e.Message);
            }
            finally
            {
                TRANS_ID = 0;
            }
        }





        // Details-Zinslauf
        private static CU_Pdf_Table PdfTable_DetailsZinslauf_Kopf1(CKonto konto,
                                                                List<C_Factors> results, List<C_Factors> nachtraege)
        {
            // nachtraege takes precedence when it is non-null; otherwise results is used. The same
            // choice is made in PdfTable_DetailsZinslauf.
            List<C_Factors> fr;
            if (nachtraege != null)
            {
                fr = nachtraege;
            }
            else
            {
                fr = results;
            }
            // The list must be non-empty: fr[0] and fr[cntf - 1] are read below, and an empty list
            // throws ArgumentOutOfRangeException.
            int cntf = fr.Count;

            string sInhaber = String.Empty;
            CU_Pdf_Table t_head = new CU_Pdf_Table(100, 0, 10);
            // With feature 3200, a narrow middle column is added for the account suffix. The
            // widths 0.8 and 0.2 add up to 1, so the label column plus the middle column take the
            // same share as the single label column in the 1:3 layout.
            if (SCUser.CCustomerCtrl.getInstance.HasFeature(3200))
            {
                t_head.AddColumn(0.8f, 0, 11, 1, 0);
                t_head.AddColumn(0.2f, 0, 11, 1, 0);
                t_head.AddColumn(3, 0, 11, 1, 0);
            }
            else
            {
                t_head.AddColumn(1, 0, 11, 1, 0);
                t_head.AddColumn(3, 0, 11, 1, 0);
            }
            t_head.SetPadding(5, 2, 5, 5);
            t_head.AddRow(new string[] { "" });
            sInhaber = konto.Name;
            // The first name is appended only when it is present, which gives "Name, Vorname";
            // otherwise only the name is printed.
            if (konto.Vorname != null && konto.Vorname.Length > 0)
            {
                sInhaber = sInhaber + ", " + konto.Vorname;
            }

            if (SCUser.CCustomerCtrl.getInstance.HasFeature(3200))
            {
                // In the three-column layout, the middle cell is empty except in the Zusatz row,
                // where it holds NR_ZUSATZ and the right cell holds AKTIONS_NAME.
                t_head.AddRow(new string[] { "Kontonummer:", "", konto.KontoNr });
                t_head.AddRow(new string[] { "Zusatz:", konto.Konto["NR_ZUSATZ"].ToString(), konto.Konto["AKTIONS_NAME"].ToString() });
                t_head.AddRow(new string[] { "Inhaber:", "", sInhaber });
                t_head.AddRow(new string[] { "Zinsrechnung" });
                // The period runs from the Start of the first entry to the Ende of the last entry,
                // so the list is assumed to be in date order.
                t_head.AddRow(new string[] { "Von:", "", fr[0].Start.ToShortDateString() });
                t_head.AddRow(new string[] { "Bis:", "", fr[cntf - 1].Ende.ToShortDateString() });
            }
            else
            {
                t_head.AddRow(new string[] { "Kontonummer:", konto.KontoNr });
                t_head.AddRow(new string[] { "Inhaber:", sInhaber });
                t_head.AddRow(new string[] { "Zinsrechnung" });
                t_head.AddRow(new string[] { "Von:", fr[0].Start.ToShortDateString() });
                t_head.AddRow(new string[] { "Bis:", fr[cntf - 1].Ende.ToShortDateString() });
            }
            return t_head;
        }

        private static CU_Pdf_Table PdfTable_DetailsZinslauf_Kopf2(bool bSteuernZahltInst, List<C_Factors> factors, C_Factors summen)
        {
            // The rate columns use the last factor entry. When factors is empty, lastfactorrow
            // stays null and every rate is printed as 0.
            C_Factors lastfactorrow = null;
            if (factors.Count > 0)
            {
                lastfactorrow = factors[factors.Count - 1];
            }

            // Kopfzeile bauen
            CU_Pdf_Table t_head2 = new CU_Pdf_Table(100, 1, 10);
            // Eight columns: label, amount, currency, second label, second amount, tax label, tax
            // rate and tax amount. The first three use 12 pt and the rest 10 pt.
            t_head2.AddColumn(1, 0, 12, 1, 0);
            t_head2.AddColumn(0.8f, Element.ALIGN_RIGHT, 12, 1, 0);
            t_head2.AddColumn(0.6f, 0, 12, 1, 0);
            t_head2.AddColumn(0.8f, 0, 10);
            t_head2.AddColumn(0.6f, Element.ALIGN_RIGHT, 10);
            t_head2.AddColumn(0.5f, 0, 10);
            t_head2.AddColumn(0.7f, Element.ALIGN_RIGHT, 10);
            t_head2.AddColumn(0.7f, Element.ALIGN_RIGHT, 10);
            t_head2.SetPadding(5, 2, 5, 5);
            // When the institution pays the taxes, every tax amount is printed as 0, and Saldo neu
            // is computed here as old balance plus Zinsaufwand. For example, 1000.00 plus 12.50
            // gives 1012.50, whatever summen holds for AGST. "{0,8:F2}" right-aligns the value to
            // eight characters with two decimals, so 12.5 becomes "   12.50".
            if (bSteuernZahltInst)
            {
                // Saldo alt   
                t_head2.AddRow(new string[] { "Saldo alt", string.Format("{0,8:F2}", summen.Kontosaldo_alt), "€", "",
                                                            "", "",
                                                            "St.Satz", "Steuern" });
                // Brutto-Zinsen
                t_head2.AddRow(new string[] { "Zinsaufwand", string.Format("{0,8:F2}", summen.Zinsaufwand), "€", "i.A.g.FSB",
                                                             string.Format("{0,8:F2}", 0) + " €", "AGSt.",
                                                             string.Format("{0,8:F3}", lastfactorrow != null ? lastfactorrow.AGST : 0) + " %", string.Format("{0,8:F2}", 0) + " €" });
                // AGSt, SoLi, KiSt
                t_head2.AddRow(new string[] { "abz. Steuern", string.Format("{0,8:F2}", 0), "€", "zu verst. ZA",
                                                             string.Format("{0,8:F2}", 0) + " €", "SOLI",
                                                             string.Format("{0,8:F3}", lastfactorrow != null ? lastfactorrow.SOLI : 0) + " %", string.Format("{0,8:F2}", 0) + " €" });
                // Saldo neu
                t_head2.AddRow(new string[] { "Saldo neu", string.Format("{0,8:F2}", summen.Kontosaldo_alt + summen.Zinsaufwand), "€", "",
                                                            "", "KIST",
                                                            string.Format("{0,8:F3}", lastfactorrow != null ? lastfactorrow.KIST : 0) + " %", string.Format("{0,8:F2}", 0) + " €" });
            }
            else
            {
                // Holds the sum of the three tax amounts. It is printed as a negative magnitude,
                // so AGST 3.00 + SOLI 0.16 + KIST 0.24 = 3.40 is shown as "   -3.40".
                decimal netto_zinsen = summen.AGST + summen.SOLI + summen.KIST;

                // Saldo alt   
                t_head2.AddRow(new string[] { "Saldo alt", string.Format("{0,8:F2}", summen.Kontosaldo_alt), "€", "",
                                                            "", "",
                                                            "St.Satz", "Steuern" });
                // Brutto-Zinsen
                t_head2.AddRow(new string[] { "Zinsaufwand", string.Format("{0,8:F2}", summen.Zinsaufwand), "€", "i.A.g.FSB",
                                                             string.Format("{0,8:F2}", summen.IAFSB) + " €", "AGSt.",
                                                             string.Format("{0,8:F3}", lastfactorrow != null ? lastfactorrow.AGST : 0) + " %", string.Format("{0,8:F2}", summen.AGST) + " €" });
                // AGSt, SoLi, KiSt
                t_head2.AddRow(new string[] { "abz. Steuern", string.Format("{0,8:F2}", Math.Abs(netto_zinsen) * -1.0M), "€", "zu verst. ZA",
                                                             string.Format("{0,8:F2}", summen.zvZinsaufwand) + " €", "SOLI",
                                                             string.Format("{0,8:F3}", lastfactorrow != null ? lastfactorrow.SOLI : 0) + " %", string.Format("{0,8:F2}", summen.SOLI) + " €" });
                // Saldo neu
                t_head2.AddRow(new string[] { "Saldo neu", string.Format("{0,8:F2}", summen.Kontosaldo_neu), "€", "", "", "KIST",
                                                            string.Format("{0,8:F3}", lastfactorrow != null ? lastfactorrow.KIST : 0) + " %", string.Format("{0,8:F2}", summen.KIST) + " €" });
            }
            // In the taxed branch, Saldo neu is taken from summen.Kontosaldo_neu rather than
            // computed here. It therefore matches the amounts above it only if the caller's totals
            // are consistent.
            return t_head2;
        }

        private static CU_Pdf_Table PdfTable_DetailsZinslauf(List<C_Factors> factors, List<C_Factors> nachtraege, List<C_Factors> results)
        {
            // bNachtrag is true only when nachtraege is null, that is, when the rows come from
            // results. Only then is the rate column filled.
            List<C_Factors> fr;
            bool bNachtrag = false;
            if (nachtraege != null)
            {
                fr = nachtraege;
            }
            else
            {
                fr = results;
                bNachtrag = true;
            }
            // The row count comes from the chosen list, but factors is indexed with the same x on
            // every row. factors must therefore have at least cntf entries, or
            // ArgumentOutOfRangeException is thrown.
            int cntf = fr.Count;

            // Details
            CU_Pdf_Table t_det = new CU_Pdf_Table(100, 0, 20);
            t_det.AddColumn(1, 0, 10);
            t_det.AddColumn(1, 0, 10);
            t_det.AddColumn(0.7f, Element.ALIGN_CENTER, 10);
            t_det.AddColumn(1, Element.ALIGN_RIGHT, 10);
            t_det.AddColumn(1, Element.ALIGN_RIGHT, 10);
            t_det.AddColumn(1, Element.ALIGN_RIGHT, 10);
            t_det.AddColumn(1, Element.ALIGN_RIGHT, 10);
            t_det.SetPadding(5, 2, 5, 5);

            t_det.Background = Color.LIGHT_GRAY;
            // Header row in grey with seven columns: from, to, days, rate, old balance, interest
            // and new balance.
            t_det.AddRow(new string[] { "Von", "Bis", "Tage", "Z.Satz [%]", "Saldo alt [€]", "Zinsen [€]", "Saldo neu [€]" }, 11, Element.ALIGN_CENTER, 12);
            t_det.Background = Color.WHITE;

            for (int x = 0; x < cntf; x++)
            {
                var fr1 = fr[x];
                var fe1 = factors[x];

                // Days are DCF × 360 converted with Convert.ToInt32, which rounds to the nearest
                // integer with ties to even; a DCF of 0.083333 gives 29.99988 and prints as 30.
                // The rate cell prints factors[x].Zinsaufwand with three decimals. The new balance
                // is computed per row as old balance plus interest.
                t_det.AddRow(new string[] { fr1.Start.ToShortDateString(),
                                          fr1.Ende.ToShortDateString(),
                                          Convert.ToInt32(fr1.DCF * 360).ToString(),
                                          bNachtrag ? fe1.Zinsaufwand.ToString("#,###0.000") : "",
                                          fr1.Kontosaldo_alt.ToString("#,##0.00"),
                                          fr1.Zinsaufwand.ToString("#,##0.00"),
                                          (fr1.Kontosaldo_alt + fr1.Zinsaufwand).ToString("#,##0.00")
                                          });
            }

            return t_det;
        }

        /***********************************************************************************/
        /// <summary>Erstellt einen Detail-Zwischenzinslauf für ein Konto</summary>
        /***********************************************************************************/
        public int CreateReport_DetailsZinslauf(CKonto konto, List<C_Factors> factors, List<C_Factors> results, List<C_Factors> nachtraege, C_Factors summen)
        {
            if (DisableReports)
            {
                throw new Exception("Erstellung Reports ist deaktiviert");
            }
            // Prüfschritte
            CU_Logging.Log(U_LogType.INFO, string.Format("Report 'Details Zinslauf ({0})' erstellen", CU_GV.Now.ToString()), string.Empty, string.Empty);
            TRANS_ID = 0;
            DBC_Trans transaction = new DBC_Trans("R");
            if ((TRANS_ID = transaction.Add()) <= 0)
            {
                throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
            }

            CU_PdfDoc newPdf = null;
            try
            {
                // This report uses RM_Zwischensaldo, unlike the two holdings reports in this
                // class.
                myReportMode = ReportMode.RM_Zwischensaldo;

                String filePrefix = "KDetailsZinslauf";
                // The file name carries the account number instead of a product variant.
                String filename = String.Format(@"{0}\{1}_{2}_{3}.pdf", PathReportsBuchhaltung, filePrefix, konto.KontoNr, CU_GV.DateForFilename(CU_GV.Now));
                // The default title starts with the customer name. The CALNORA title replaces it
                // entirely and has no date.
                String title = CU_GV.KundenName + " Vorläufige Nachberechnung";
                if (GVars.getInstance.IsCALNORA)
                {
                    title = "Sparbuch CALNORA - Vorläufiger Zinslauf";
                }
                String logo = String.Empty;
                if (PrintKundenLogo && KundenLogo.Length > 0 && System.IO.File.Exists(KundenLogo))
                {
                    logo = KundenLogo;
                }
                String ort = CU_GV.KundenOrt;

                newPdf = new CU_PdfDoc(filename, title, logo, 80f, ort, SCUser.CUser.getInstance.WinLogin);
                newPdf.Open();

                // The font uses CP1252 encoding, which covers the euro sign and umlauts, and is
                // not embedded. In iTextSharp, style 5 is BOLD | UNDERLINE and style 0 is NORMAL.
                BaseFont bf = BaseFont.CreateFont(newPdf.BFName, BaseFont.CP1252, false);
                Font titel_zeiten = new Font(bf, 11, 5);
                Font title_bold = new Font(bf, 10, 0);

                // Mode
                bool bSteuernZahltInst = false;
                // Tax-free display needs both feature 3950 and the global SteuernZahltInst flag.
                // If either is missing, the taxed layout is used.
                if (SCUser.CCustomerCtrl.getInstance.HasFeature(3950)
                    && GVars.getInstance.SteuernZahltInst)
                {
                    bSteuernZahltInst = true;
                }

                // Kopfzeile bauen
                newPdf.Doc.Add(PdfTable_DetailsZinslauf_Kopf1(konto, results, nachtraege).Table);
                if (bSteuernZahltInst)
                {
                    // The notice paragraph, with a leading of 20, is added only in the
                    // institution-pays-taxes mode, between the two header tables.
                    newPdf.Doc.Add(new Paragraph(20, "Eventuell anfallende Steuern übernimmt das Institut.", title_bold));
                }
                newPdf.Doc.Add(PdfTable_DetailsZinslauf_Kopf2(bSteuernZahltInst, factors, summen).Table);

                // Überschrift Details
                newPdf.Doc.Add(new Paragraph(20, "Zinsberechnungs-Zeiträume", titel_zeiten));

                // Details
                newPdf.Doc.Add(PdfTable_DetailsZinslauf(factors, nachtraege, results).Table);

                newPdf.Close();

                Report_SaveShow_PDF(newPdf, true, TRANS_ID);
                return 0;
            }
            catch (Exception e)
            {
                if (newPdf != null)
                    newPdf.Close();
                CU_Logging.Log(U_LogType.ERROR, "DetailsZinslauf", e.Message, e.StackTrace);
                throw new Exception("DetailsZinslauf\n" + e.Message);
            }
            finally
            {
                TRANS_ID = 0;
            }
        }

        //^ Details-Zinslauf



        /***********************************************************************************/
        /// <summary>Berechnung Liste GPV-Bestand</summary>
        /***********************************************************************************/
        private DataTable GpvBest_GetSummen(DataTable dtsummen, bool bEigenkapital)
        {
            try
            {
                // Spalten dynamisch definieren
                string strAnzahl = "Anzahl";
                string strSumme = "Summe";
                // The suffix picks the target columns that GpvBest_GetData added: EK when
                // bEigenkapital is true, VZ otherwise.
                if (bEigenkapital)
                {
                    strAnzahl = strAnzahl + "EK";
                    strSumme = strSumme + "EK";
                }
                else
                {
                    strAnzahl = strAnzahl + "VZ";
                    strSumme = strSumme + "VZ";
                }

                // Filter erstellen
                string strSQL = string.Format("SELECT T_GPV_STD.GPV_ID, COUNT(T_KONTEN.KONTO_ID) AS Anzahl, SUM(T_KONTEN.SALDO) AS Summe " +
                                              "FROM T_KONTEN LEFT OUTER JOIN " +
                                              "T_GPV_STD ON T_KONTEN.GPV_ID = T_GPV_STD.GPV_ID " +
                                              "WHERE (T_KONTEN.StatusClosed=0 AND T_KONTEN.Eigenkapital={0}) ", bEigenkapital == true ? 1 : 0);

                strSQL = strSQL + "GROUP BY T_GPV_STD.GPV_ID ";
                DataTable t_list = CU_DBAccess.getInstance.DBRead(strSQL);

                // For each variant row, the grouped results are searched linearly, and the first
                // group with the same GPV_ID is copied. Variants without a group keep the zeros
                // that the caller set before this call.
                if (dtsummen != null && dtsummen.Rows.Count > 0)
                {
                    foreach (DataRow r in dtsummen.Rows)
                    {
                        long gpv_id = Convert.ToInt64(r["GPV_ID"]);
                        if (t_list != null && t_list.Rows.Count > 0)
                        {
                            foreach (DataRow rs in t_list.Rows)
                            {
                                if (Convert.ToInt64(rs["GPV_ID"]) == gpv_id)
                                {
                                    r[strAnzahl] = rs["Anzahl"];
                                    r[strSumme] = rs["Summe"];
                                    break;
                                }
                            }
                        }
                        // Only the Eigenkapital=0 pass adds the three extra sums and the derived
                        // columns; the Eigenkapital=1 pass leaves them untouched.
                        if (bEigenkapital == false)
                        {
                            decimal sum_auf = 0.00M;
                            // Row 0 of each result is read as column 0 = count and column 1 = sum.
                            // The sum is taken only when the count parses as a positive integer
                            // and the sum is not DBNull.
                            DataTable dtr = CBuloKonto.Sum_Unbest_Aufloesungen(0, gpv_id);
                            if (dtr != null && dtr.Rows.Count > 0)
                            {
                                int iout;
                                if (int.TryParse(dtr.Rows[0][0].ToString(), out iout) && iout > 0)
                                {
                                    if (dtr.Rows[0][1] != DBNull.Value)
                                    {
                                        sum_auf = Convert.ToDecimal(dtr.Rows[0][1]);
                                    }
                                }
                                // When TryParse fails, iout is 0, so the count column receives 0
                                // rather than staying DBNull.
                                r["AnzahlUbAuf"] = iout;
                                r["SummeUbAuf"] = sum_auf;
                            }

                            decimal sum_aus = 0.00M;
                            dtr = CBuloKonto.Sum_Unbest_Auszahlungen(0, gpv_id);
                            if (dtr != null && dtr.Rows.Count > 0)
                            {
                                int iout;
                                if (int.TryParse(dtr.Rows[0][0].ToString(), out iout) && iout > 0)
                                {
                                    if (dtr.Rows[0][1] != DBNull.Value)
                                    {
                                        sum_aus = Convert.ToDecimal(dtr.Rows[0][1]);
                                    }
                                }
                                r["AnzahlUbAus"] = iout;
                                r["SummeUbAus"] = sum_aus;
                            }

                            decimal sum_ein = 0.00M;
                            dtr = CBuloKonto.Sum_Unbest_Einzahlungen(0, gpv_id);
                            if (dtr != null && dtr.Rows.Count > 0)
                            {
                                int iout;
                                // Same rule as the two blocks above, written as two statements: an
                                // unparsable count leaves iout at 0, and the sum stays 0.00.
                                int.TryParse(dtr.Rows[0][0].ToString(), out iout);
                                if (iout > 0)
                                {
                                    if (dtr.Rows[0][1] != DBNull.Value)
                                    {
                                        sum_ein = Convert.ToDecimal(dtr.Rows[0][1]);
                                    }
                                }
                                r["AnzahlUbEin"] = iout;
                                r["SummeUbEin"] = sum_ein;
                            }

                            // Example: sums of 100 and 50 minus 30 give a SummeDiff of 120.
                            decimal sum_diff = sum_auf + sum_aus - sum_ein;
                            r["SummeDiff"] = sum_diff;

                            // SummeVZ was filled in this same pass, so 5000 in SummeVZ with the
                            // sums above gives a SummeKorr of 5120. Variants with no open accounts
                            // start from the initial 0.
                            decimal korr_saldo = Convert.ToDecimal(r["SummeVZ"]) + sum_auf + sum_aus - sum_ein;
                            r["SummeKorr"] = korr_saldo;
                        }
                    }
                }
                return dtsummen;
            }
            catch (Exception e)
            {
                // Rethrows with the message only. Logging is left to the caller, GpvBest_GetData.
                throw new Exception(e.Message);
            }
        }
        /***********************************************************************************/
        /// <summary>Berechnung Liste GPV-Bestand</summary>
        /***********************************************************************************/
        public DataTable GpvBest_GetData()
        {
            try
            {
                // Columns are added only when at least one variant row exists. A null or empty
                // table is returned unchanged, without the extra columns.
                DataTable dtout = CBuLoStD.GetdtGPVBestand(ReadMode.READ_ALL);
                if (dtout != null && dtout.Rows.Count > 0)
                {
                    dtout.Columns.Add("AnzahlVZ", typeof(Int32));
                    dtout.Columns.Add("SummeVZ", typeof(decimal));
                    dtout.Columns.Add("AnzahlEK", typeof(Int32));
                    dtout.Columns.Add("SummeEK", typeof(decimal));
                    dtout.Columns.Add("AnzahlUbAuf", typeof(Int32));
                    dtout.Columns.Add("SummeUbAuf", typeof(decimal));
                    dtout.Columns.Add("AnzahlUbAus", typeof(Int32));
                    dtout.Columns.Add("SummeUbAus", typeof(decimal));
                    dtout.Columns.Add("AnzahlUbEin", typeof(Int32));
                    dtout.Columns.Add("SummeUbEin", typeof(decimal));
                    dtout.Columns.Add("AnzahlDiff", typeof(Int32));
                    dtout.Columns.Add("SummeDiff", typeof(decimal));
                    dtout.Columns.Add("SummeKorr", typeof(decimal));
                    foreach (DataRow r in dtout.Rows)
                    {
                        // Only the VZ and EK counts and sums are pre-set to zero. The Ub, Diff and
                        // Korr columns stay DBNull until the Eigenkapital=0 pass writes them, and
                        // AnzahlDiff is never written here.
                        r["AnzahlVZ"] = 0;
                        r["SummeVZ"] = 0.00M;
                        r["AnzahlEK"] = 0;
                        r["SummeEK"] = 0.00M;
                    }
                    // VZ
                    dtout = GpvBest_GetSummen(dtout, false);
                    // EK
                    dtout = GpvBest_GetSummen(dtout, true);
                }
                return dtout;
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.ERROR, "GPV-Bestand GetData", e.Message, e.StackTrace);
                throw new Exception("GPV-Bestand GetData\n" + e.Message);
            }
        }

        /***********************************************************************************/
        /// <summary>Report GpvBestand erstellen</summary>
        /***********************************************************************************/
        public int CreateReport_GpvBestand()
        {
            // Unlike the other report methods, this one returns 0 silently when reports are
            // disabled.
            if (DisableReports)
            {
                return 0;
            }
            try
            {
                TRANS_ID = 0;
                DBC_Trans transaction = new DBC_Trans("R");
                // Here the transaction check sits inside the try, so the finally block resets
                // TRANS_ID even when no id is issued.
                if ((TRANS_ID = transaction.Add()) <= 0)
                {
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                }

                // A null document means no report could be built. The method then returns -1
                // without saving anything, although a transaction id was already issued.
                CU_PdfDoc newPdf = CreateReport_GpvBestand_PDFDoc(false);
                if (newPdf != null)
                {
                    Report_SaveShow_PDF(newPdf, true, TRANS_ID);
                    return 0;
                }
                return -1;
            }
            catch (Exception e)
            {
                // Rethrows with the message only, without logging or any prefix, so the original
                // stack trace is lost.
                throw new Exception(e.Message);
            }
            finally
            {
                TRANS_ID = 0;
            }
        }


    }
}
