/*
 * Builds the iTextSharp-based PDF tables for the statistics and account-report printouts: tax
 * breakdowns per federal state, per denomination and per religion, a signature block, header and
 * total blocks for account report lists, the list body itself, and header tables for import and
 * EKW lists. Most builders follow one pattern. They create a CU_Pdf_Table, declare its columns,
 * add a light-gray header row, switch the background back to white, then add body rows whose cell
 * count matches the column layout, and return the table to the caller. Column sets and cell
 * contents are chosen at call time from customer features (CCustomerCtrl) and global settings
 * (GVars), so a column builder and the matching header or row writer must see the same flags.
 * Unterschriften_PDF is the one method that adds its table to the document itself, and
 * HasHistReportFiles is a database query rather than a table builder.
 */
using iTextSharp.text;
using SBUL_BusinessLogic;
using ZenmeVio;
using SCUser;
using System;
using System.Data;

namespace TelraRa
{
    public partial class CCtrlStatistik : CCtrlReport
    {
        /// <summary>
        /// Erstellt eine Tabelle zum Ausweis der berechneten Abgeltungssteuer differenziert nach Bundesländern.
        /// </summary>
        /// <param name="bl_split">Die entsprechenden CBLSplit-Instanz.</param>
        /// <returns>Eine PDF-Tabelle.</returns>
        private CU_Pdf_Table PdfTable_Abgeltungssteuer(C_SplitBLand bl_split)
        {
            CU_Pdf_Table t1 = new CU_Pdf_Table(90, 1, 20);

            // Seven columns: the Bundesland name, then three amount columns (deduction, credit,
            // net sum), each followed by a narrow column that holds only the euro sign. Every
            // header, body and total row below supplies exactly seven cells, so a new column must
            // be added to all of them alike.
            t1.AddColumn(3, 0, CU_Pdf_Table._DEFAULT_FONTSZ, 0, 0);
            t1.AddColumn(1, Element.ALIGN_RIGHT, CU_Pdf_Table._DEFAULT_FONTSZ, 0, 0);
            t1.AddColumn(0.3f, 0, CU_Pdf_Table._DEFAULT_FONTSZ, 0, 0);
            t1.AddColumn(1, Element.ALIGN_RIGHT, CU_Pdf_Table._DEFAULT_FONTSZ, 0, 0);
            t1.AddColumn(0.3f, 0, CU_Pdf_Table._DEFAULT_FONTSZ, 0, 0);
            t1.AddColumn(1, Element.ALIGN_RIGHT, CU_Pdf_Table._DEFAULT_FONTSZ, 0, 0);
            t1.AddColumn(0.3f, 0, CU_Pdf_Table._DEFAULT_FONTSZ, 0, 0);

            // Background and padding are set before the header row is added and reset right after
            // it, so only the header is shaded and the body rows use the tighter padding.
            t1.SetPadding(5, 2, 5, CU_Pdf_Table._DEFAULT_FONTSZ);
            t1.Background = Color.LIGHT_GRAY;
            // With the UBERTRAG_ABGELTUNGSSTEUER feature, the deduction and credit get their own
            // columns. Without it, those headings stay blank and only the Summe column carries a
            // value, but the seven-column layout stays the same.
            if (CCustomerCtrl.getInstance.HasFeature(FEATURE.UBERTRAG_ABGELTUNGSSTEUER))
            {
                t1.AddRow(new string[] { "Bundesland", "Abzug", "", "Gutschrift", "", "Summe", "" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            }
            else
            {
                t1.AddRow(new string[] { "Bundesland", "", "", "", "", "Summe", "" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            }

            t1.Background = Color.WHITE;
            t1.SetPadding(5, 0, 5, CU_Pdf_Table._DEFAULT_FONTSZ);

            // sum totals the deductions (never negative) and sum_g the credits (never positive)
            // over all states, for the closing Summe row.
            decimal sum = 0, sum_g = 0;

            // One row per entry of CBuLoStD.dtBLAND, in that table's order; both splits are looked
            // up by BLAND_ID converted to a string.
            for (int i = 0; i < CBuLoStD.dtBLAND.Rows.Count; ++i)
            {
                // Signs are normalised regardless of how the split stores them: the deduction is
                // made non-negative and the credit non-positive, so s+s_g is the net amount.
                // Example: Split 12.50 and Split_G 3.20 (or -3.20) give s = 12.50, s_g = -3.20 and
                // a Summe cell of 9.30.
                decimal s = Math.Abs(bl_split.Split[CBuLoStD.dtBLAND.Rows[i]["BLAND_ID"].ToString()]);
                decimal s_g = -1 * Math.Abs(bl_split.Split_G[CBuLoStD.dtBLAND.Rows[i]["BLAND_ID"].ToString()]);

                if (CCustomerCtrl.getInstance.HasFeature(FEATURE.UBERTRAG_ABGELTUNGSSTEUER))
                {
                    // A zero deduction or credit leaves both its amount cell and its euro cell
                    // empty, while the net Summe is always printed, so a state with no tax still
                    // shows 0.00 €. "{0:F2}" gives two decimals with the current culture's decimal
                    // separator.
                    bool s_nz = s != 0.0m, s_g_nz = s_g != 0.0m;
                    t1.AddRow(new string[] { CBuLoStD.BLANDGetName(CBuLoStD.dtBLAND.Rows[i]["BLAND_ID"].ToString()),
                      s_nz ? String.Format("{0:F2}", s): "",  s_nz ? "€" : "",
                      s_g_nz ? String.Format("{0:F2}", s_g): "", s_g_nz ? "€" : "",
                      String.Format("{0:F2}", s+s_g), "€"}, CU_Pdf_Table._DEFAULT_FONTSZ);
                    sum += s;
                    sum_g += s_g;
                }
                else
                {
                    // Without the feature, the credit is neither printed nor added up; the Summe
                    // column shows only the deduction, and sum_g stays 0.
                    t1.AddRow(new string[] { CBuLoStD.BLANDGetName(CBuLoStD.dtBLAND.Rows[i]["BLAND_ID"].ToString()),
                    "", "", "","", String.Format("{0:F2}", s), "€"}, CU_Pdf_Table._DEFAULT_FONTSZ);
                    sum += s;
                }

            }
            // Closing total row, built with the same blanking rule as the body rows; its net value
            // is sum+sum_g.
            if (CCustomerCtrl.getInstance.HasFeature(FEATURE.UBERTRAG_ABGELTUNGSSTEUER))
            {
                bool sum_nz = sum != 0.0m, sum_g_nz = sum_g != 0.0m;
                t1.AddRow(new string[]{ "Summe",
                      sum_nz ? String.Format("{0:F2}", sum): "", sum_nz ? "€" : "",
                      sum_g_nz ? String.Format("{0:F2}", sum_g): "", sum_g_nz ? "€" : "",
                      String.Format("{0:F2}", sum+sum_g), "€" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 1);
            }
            else
            {
                t1.AddRow(new string[]{ "Summe",
                      "", "", "", "",
                      String.Format("{0:F2}", sum), "€" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 1);
            }
            return t1;
        }

        /// <summary>
        /// Erstellt eine Tabelle zum Ausweis der berechneten Kirchensteuer differenziert nach Konfessionen.
        /// </summary>
        /// <param name="ko_split">Die entsprechende CKOSplit-Instanz.</param>
        /// <returns>Eine PDF-Tabelle.</returns>
        private CU_Pdf_Table PdfTable_Kirchensteuer(C_SplitKonf ko_split)
        {
            CU_Pdf_Table t1 = new CU_Pdf_Table(90, 1, 20);

            // Same seven-column layout as the Bundesland table, with a wider first column for the
            // denomination name.
            t1.AddColumn(4, 0, CU_Pdf_Table._DEFAULT_FONTSZ);
            t1.AddColumn(1, Element.ALIGN_RIGHT, CU_Pdf_Table._DEFAULT_FONTSZ);
            t1.AddColumn(0.3f, 0, CU_Pdf_Table._DEFAULT_FONTSZ);
            t1.AddColumn(1, Element.ALIGN_RIGHT, CU_Pdf_Table._DEFAULT_FONTSZ);
            t1.AddColumn(0.3f, 0, CU_Pdf_Table._DEFAULT_FONTSZ);
            t1.AddColumn(1, Element.ALIGN_RIGHT, CU_Pdf_Table._DEFAULT_FONTSZ);
            t1.AddColumn(0.3f, 0, CU_Pdf_Table._DEFAULT_FONTSZ);

            t1.SetPadding(5, 2, 5, CU_Pdf_Table._DEFAULT_FONTSZ);
            t1.Background = Color.LIGHT_GRAY;
            if (CCustomerCtrl.getInstance.HasFeature(FEATURE.UBERTRAG_ABGELTUNGSSTEUER))
            {
                t1.AddRow(new string[] { "Konfession", "Abzug", "", "Gutschrift", "", "Summe", "" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            }
            else
            {
                t1.AddRow(new string[] { "Konfession", "", "", "", "", "Summe", "" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            }

            t1.Background = Color.WHITE;
            // Body rows come from CBuLoStD.dtKONF; the padding set here ends in 8, where the
            // header padding used _DEFAULT_FONTSZ.
            DataTable dt = CBuLoStD.dtKONF;
            t1.SetPadding(5, 0, 5, 8);

            decimal sum = 0, sum_g = 0;

            foreach (DataRow row in dt.Rows)
            {
                // Only denominations whose KISTPflicht column converts to true get a row and count
                // toward the totals; all others are skipped entirely.
                if (Convert.ToBoolean(row["KISTPflicht"]))
                {
                    // Unlike the Bundesland split, this split is indexed by the numeric
                    // KONFESSION_ID.
                    long konf_id = Convert.ToInt64(row["KONFESSION_ID"]);
                    // Same sign normalisation as in the Bundesland table: the deduction is made
                    // non-negative and the credit non-positive.
                    decimal s = Math.Abs(ko_split.Split[konf_id]);
                    decimal s_g = -1 * Math.Abs(ko_split.Split_G[konf_id]);

                    if (CCustomerCtrl.getInstance.HasFeature(FEATURE.UBERTRAG_ABGELTUNGSSTEUER))
                    {
                        bool s_nz = s != 0.0m, s_g_nz = s_g != 0.0m;
                        t1.AddRow(new string[] {CBuLoStD.KONFESSIONGetName(konf_id),
                          s_nz ? String.Format ( "{0:F2}", s): "",  s_nz ? "€" : "",
                          s_g_nz ? String.Format ( "{0:F2}", s_g): "", s_g_nz ? "€" : "",
                          String.Format ( "{0:F2}", s+s_g), "€" }, CU_Pdf_Table._DEFAULT_FONTSZ);
                        sum += s;
                        sum_g += s_g;
                    }
                    else
                    {
                        t1.AddRow(new string[] {CBuLoStD.KONFESSIONGetName(konf_id),
                        "", "", "","",String.Format ( "{0:F2}", s), "€" }, CU_Pdf_Table._DEFAULT_FONTSZ);
                        sum += s;
                        // sum_g is accumulated here too, but the non-feature total row below
                        // prints only sum, so it has no effect on the output.
                        sum_g += s_g;
                    }
                }
            }
            // Total row: zero totals blank their amount and euro cells, while the net sum+sum_g is
            // always shown.
            if (CCustomerCtrl.getInstance.HasFeature(FEATURE.UBERTRAG_ABGELTUNGSSTEUER))
            {
                bool sum_nz = sum != 0.0m, sum_g_nz = sum_g != 0.0m;
                t1.AddRow(new string[]{ "Summe",
                      sum_nz ? String.Format ( "{0:F2}", sum): "", sum_nz ? "€" : "",
                      sum_g_nz ? String.Format ( "{0:F2}", sum_g): "", sum_g_nz ? "€" : "",
                      String.Format ( "{0:F2}", sum+sum_g), "€" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 1);
            }
            else
            {
                t1.AddRow(new string[]{ "Summe",
                      "", "", "","",String.Format ( "{0:F2}", sum), "€" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 1);
            }
            return t1;
        }

        /// <summary>
        /// Erstellt eine Tabelle zum Ausweis der berechneten Kirchensteuer differenziert nach Religion.
        /// </summary>
        /// <param name="ko_split">Die entsprechende CKOSplit-Instanz.</param>
        /// <returns>Eine PDF-Tabelle.</returns>
        private CU_Pdf_Table PdfTable_Kirchensteuer(C_SplitReligion ko_split)
        {
            CU_Pdf_Table t1 = new CU_Pdf_Table(100, 1, 20);

            // The St.OEID and MS key columns come first, then the religion name. The column count
            // depends on the feature: nine columns with it, five without.
            t1.AddColumn(1, 0, CU_Pdf_Table._DEFAULT_FONTSZ);
            t1.AddColumn(0.7f, 0, CU_Pdf_Table._DEFAULT_FONTSZ);
            // The wide name column of the five-column layout gets 6.6, which equals 3.8 + 1.1 +
            // 0.3 + 1.1 + 0.3. The first arguments of the replaced columns therefore add up to the
            // same total, and the last two columns keep the same values in both layouts.
            if (CCustomerCtrl.getInstance.HasFeature(FEATURE.UBERTRAG_ABGELTUNGSSTEUER))
            {
                t1.AddColumn(3.8f, 0, CU_Pdf_Table._DEFAULT_FONTSZ);
                t1.AddColumn(1.1f, Element.ALIGN_RIGHT, CU_Pdf_Table._DEFAULT_FONTSZ);
                t1.AddColumn(0.3f, 0, CU_Pdf_Table._DEFAULT_FONTSZ);
                t1.AddColumn(1.1f, Element.ALIGN_RIGHT, CU_Pdf_Table._DEFAULT_FONTSZ);
                t1.AddColumn(0.3f, 0, CU_Pdf_Table._DEFAULT_FONTSZ);
            }
            else
            {
                t1.AddColumn(6.6f, 0, CU_Pdf_Table._DEFAULT_FONTSZ);
            }
            t1.AddColumn(1, Element.ALIGN_RIGHT, CU_Pdf_Table._DEFAULT_FONTSZ);
            t1.AddColumn(0.3f, 0, CU_Pdf_Table._DEFAULT_FONTSZ);

            t1.SetPadding(5, 2, 5, CU_Pdf_Table._DEFAULT_FONTSZ);
            t1.Background = Color.LIGHT_GRAY;
            // Header cell counts follow the layout chosen above: nine cells with the feature, five
            // without.
            if (CCustomerCtrl.getInstance.HasFeature(FEATURE.UBERTRAG_ABGELTUNGSSTEUER))
            {
                t1.AddRow(new string[] { "St.OEID", "MS", "Religion", "Abzug", "", "Gutschrift", "", "Summe", "" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            }
            else
            {
                t1.AddRow(new string[] { "St.OEID", "MS", "Religion", "Summe", "" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            }

            t1.Background = Color.WHITE;
            DataTable dt = CBuLoStD.dtRELIGION;
            t1.SetPadding(5, 0, 5, 5);

            decimal sum = 0, sum_g = 0;
            foreach (DataRow row in dt.Rows)
            {
                // Every religion in dtRELIGION gets a row, with no filter like the KISTPflicht
                // check of the denomination table; both splits are keyed by RELIGION_ID.
                long konf_id = Convert.ToInt64(row["RELIGION_ID"]);
                decimal s = Math.Abs(ko_split.Split[konf_id]);
                decimal s_g = -1 * Math.Abs(ko_split.Split_G[konf_id]);

                // Nine cells: the three key and name cells, then deduction and credit, each with a
                // euro cell blanked when zero, then the net sum and its euro sign.
                if (CCustomerCtrl.getInstance.HasFeature(FEATURE.UBERTRAG_ABGELTUNGSSTEUER))
                {
                    bool s_nz = s != 0.0m, s_g_nz = s_g != 0.0m;
                    t1.AddRow(new string[] { CBuLoStD.RELIGIONGetStOEID(konf_id), CBuLoStD.RELIGIONGetSchluessel(konf_id), CBuLoStD.RELIGIONGetName(konf_id),
                          s_nz ? String.Format ( "{0:F2}", s): "", s_nz ? "€" : "",  s_g_nz ? String.Format ( "{0:F2}", s_g): "",  s_g_nz ? "€" : "",
                          String.Format ( "{0:F2}", s+s_g), "€"}, CU_Pdf_Table._DEFAULT_FONTSZ);
                    sum += s;
                    sum_g += s_g;
                }
                else
                {
                    // Five cells matching the narrow layout; the credit is not shown, and sum_g
                    // plays no part in the printed total.
                    t1.AddRow(new string[]{ CBuLoStD.RELIGIONGetStOEID(konf_id),
                      CBuLoStD.RELIGIONGetSchluessel(konf_id), CBuLoStD.RELIGIONGetName(konf_id),
                      String.Format ( "{0:F2}", s), "€" }, CU_Pdf_Table._DEFAULT_FONTSZ);
                    sum += s;
                    sum_g += s_g;
                }
            }
            if (CCustomerCtrl.getInstance.HasFeature(FEATURE.UBERTRAG_ABGELTUNGSSTEUER))
            {
                bool sum_nz = sum != 0.0m, sum_g_nz = sum_g != 0.0m;

                // The total row puts "Summe" into the St.OEID column and leaves MS and Religion
                // empty so the amounts stay under their headings.
                t1.AddRow(new string[]{ "Summe",
                                  "", "",
                                  sum_nz ? String.Format ( "{0:F2}", sum): "", sum_nz ? "€" : "",  sum_g_nz ? String.Format ( "{0:F2}", sum_g): "",  sum_g_nz ? "€" : "",
                                  String.Format ( "{0:F2}", sum+sum_g), "€" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 1);
            }
            else
            {
                t1.AddRow(new string[]{ "Summe",
                                  "", "",  String.Format ( "{0:F2}", sum), "€" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 1);
            }
            return t1;
        }

        /// <summary>
        /// Zeichnet Felder für die Unterschriften auf den Drucken.
        /// </summary>
        /// <param name="doc">PDF-Dokument.</param>
        public void Unterschriften_PDF(CU_PdfDoc doc, UZeile uzeile)
        {
            // Any exception while building or adding the signature table is caught and discarded.
            // The document then simply has no signature block, and the caller is not told.
            try
            {
                // Three columns: the line label, the date cell, and a wider cell for name and
                // signature. Each caption row below labels the two right-hand cells with sl1 and
                // sl2.
                CU_Pdf_Table t1 = new CU_Pdf_Table(80, 0, CU_Pdf_Table._DEFAULT_FONTSZ);
                string sl1 = "(Datum)";
                string sl2 = "(Name, Stempel/Unterschrift)";

                string s = String.Empty;
                // The current user's WinLogin is put into the "erstellt" line only outside MKK
                // mode; otherwise that cell stays blank.
                if (!GVars.getInstance.IsMKK)
                {
                    s = String.Format("{0}", CUser.getInstance.WinLogin);
                }
                string sl3 = String.Empty;

                int nRow = 0;
                t1.AddColumn(1.5f, 0, CU_Pdf_Table._DEFAULT_FONTSZ, 0, 0);
                t1.AddColumn(1.5f, 0, CU_Pdf_Table._DEFAULT_FONTSZ, 0, Element.ALIGN_RIGHT);
                t1.AddColumn(5, 0, CU_Pdf_Table._DEFAULT_FONTSZ, 0, Element.ALIGN_RIGHT);

                // Each of the three lines is printed only when its instance switch
                // (Mit_U_Erstellt, Mit_U_Gebucht, Mit_U_Geprueft) and its bit in uzeile are both
                // set. Example: uzeile = UZeile.Erstellt | UZeile.Geprueft with all switches on
                // gives two lines, four rows and nRow = 2.
                if (Mit_U_Erstellt && (UZeile.Erstellt & uzeile) != 0)
                {
                    // Each line is two rows: the label row with the larger padding, then a caption
                    // row added with size 8. Only the "erstellt" line fills in today's date from
                    // CU_GV.Now and the login; the other lines leave those cells empty for
                    // handwriting.
                    t1.SetPadding(5, 5, 5, 5);
                    t1.AddRow(new string[] { "erstellt", CU_GV.Now.ToShortDateString(), s });
                    t1.SetPadding(5, 2, 5, 5);
                    t1.AddRow(new string[] { sl3, sl1, sl2 }, 8, 0, 0);
                    ++nRow;
                }
                if (Mit_U_Gebucht && (UZeile.Gebucht & uzeile) != 0)
                {
                    t1.SetPadding(5, 5, 5, 5);
                    t1.AddRow(new string[] { "gebucht", sl3, sl3 });
                    t1.SetPadding(5, 2, 5, 5);
                    t1.AddRow(new string[] { sl3, sl1, sl2 }, 8, 0, 0);
                    ++nRow;
                }
                if (Mit_U_Geprueft && (UZeile.Geprueft & uzeile) != 0)
                {
                    t1.SetPadding(5, 5, 5, 5);
                    t1.AddRow(new string[] { "geprüft", sl3, sl3 });
                    t1.SetPadding(5, 2, 5, 5);
                    t1.AddRow(new string[] { sl3, sl1, sl2 }, 8, 0, 0);
                    ++nRow;
                }

                // The table is added only if at least one line was written, so no empty table
                // appears; unlike the other builders, this method puts its table straight into
                // doc.Doc.
                if (nRow > 0)
                    doc.Doc.Add(t1.Table);
            }
            catch { }
        }

        /// <summary>
        /// Proft, ob in der PDF-Datenbank schon Report-Dateien vom angegebenen Typ für das angegebene Konto vorhanden sind.
        /// </summary>
        /// <param name="mode">Der Report-Typ.</param>
        /// <param name="konto">Das entsprechende Konto.</param>
        /// <returns>True, wenn bereits vorhanden, sonst false.</returns>
        public bool HasHistReportFiles(ReportMode mode, CKonto konto)
        {
            try
            {
                // Only the ID column is selected because the caller needs nothing but whether any
                // row matches.
                string s = String.Format("SELECT {0} FROM {1}", "ID_REPORTFILES_HISTORY", "T_REPORTFILESHISTORY");
                // ESCAPE '!' makes "!_" in the pattern a literal underscore instead of LIKE's
                // single-character wildcard. The two placeholders from DBGet.GenPara are filled by
                // the parameters named ReportTyp and Datei added below, so those names must stay
                // in step.
                s += String.Format(" WHERE {0} AND {1} ESCAPE '!'",
                    DBGet.GenPara("ReportTyp", "=", null),
                    DBGet.GenPara("Datei", " LIKE ", null));

                var command = CU_DBAccess.getInstance.Provider.CreateCommand();
                command.CommandText = s;
                // The report mode is bound as a 32-bit integer.
                CU_DBAccess.getInstance.CmdAddParameter(command, "ReportTyp", System.Data.DbType.Int32, mode);
                // Matches any archived file name containing "_KID" followed by the account id and
                // "_". For example, id 12 gives "%!_KID12!_%", which does not match ids 120 or 1234.
                CU_DBAccess.getInstance.CmdAddParameter(command, "Datei", System.Data.DbType.String, String.Format("%!_KID{0}!_%", konto.Konto_ID));
                DataTable dt = CU_DBAccess.getInstance.DBRead(command);
                // One matching row is enough for true; an empty result falls through to false.
                if (dt.Rows.Count > 0)
                    return true;
            }
            catch (Exception e)
            {
                // Every failure, including a failed database read, is rethrown as a plain
                // Exception whose message starts with the method name. Only the original message
                // is carried over, not the original exception object.
                throw new Exception("HasHistReportFiles\r\n" + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Erstellt die Tabelle mit dem Reports-Listen-Kopf für Konto-Reports.
        /// </summary>
        /// <param name="gpvtxt">Der Text zum Produktvarianten-Typ.</param>
        /// <param name="von">Zeitraum von.</param>
        /// <param name="bis">Zeitraum bis.</param>
        /// <param name="usertxt">Der User-Name.</param>
        /// <returns>Die PDF-Tabelle.</returns>
        private CU_Pdf_Table PdfTable_ReportsListe_Kopf(String gpvtxt, DateTime von, DateTime bis, String usertxt, bool mkk)
        {
            CU_Pdf_Table t1 = new CU_Pdf_Table(100, 1, 10);

            // Three columns with alignments 0, 2 and 0, which are iTextSharp's Element.ALIGN_LEFT
            // and Element.ALIGN_RIGHT; the label rows below supply at most two cells.
            t1.AddColumn(0.5f, 0, 10);
            t1.AddColumn(0.5f, 2, 10);
            t1.AddColumn(2.0f, 0, 10);

            t1.SetPadding(5, 2, 5, CU_Pdf_Table._DEFAULT_FONTSZ);
            // A one-cell empty row placed first as spacing above the labels.
            t1.AddRow(new string[] { "" });
            // In MKK mode gpvtxt is labelled "Kontoart:" instead of "Produktvariante:".
            if (!mkk)
            {
                t1.AddRow(new String[] { "Produktvariante:", gpvtxt }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            }
            else
            {
                t1.AddRow(new String[] { "Kontoart:", gpvtxt }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            }
            t1.AddRow(new String[] { "Auswertungszeitraum:" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            // Both period bounds use the current culture's short date format, without time.
            t1.AddRow(new String[] { "Vom:", von.ToShortDateString() }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            t1.AddRow(new String[] { "Bis:", bis.ToShortDateString() }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);

            // usertxt must not be null; an empty string simply leaves out the "Benutzer:" row.
            if (usertxt.Length > 0)
            {
                t1.AddRow(new String[] { "Benutzer:", usertxt }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            }

            return t1;
        }
        /// <summary>
        /// Header variant without a reporting period. It has the same three columns and spacer row,
        /// but its last row gives the creation time from CU_GV.Now with date and time, placed after
        /// the user row.
        /// </summary>
        private CU_Pdf_Table PdfTable_ReportsListe_Kopf_2(String gpvtxt, String usertxt, bool mkk)
        {
            CU_Pdf_Table t1 = new CU_Pdf_Table(100, 1, 10);

            t1.AddColumn(0.5f, 0, 10);
            t1.AddColumn(0.5f, 2, 10);
            t1.AddColumn(2.0f, 0, 10);

            t1.SetPadding(5, 2, 5, CU_Pdf_Table._DEFAULT_FONTSZ);
            t1.AddRow(new string[] { "" });

            if (!mkk)
            {
                t1.AddRow(new String[] { "Produktvariante:", gpvtxt }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            }
            else
            {
                t1.AddRow(new String[] { "Kontoart:", gpvtxt }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            }
            if (usertxt.Length > 0)
            {
                t1.AddRow(new String[] { "Benutzer:", usertxt }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            }
            t1.AddRow(new String[] { "erstellt:", CU_GV.Now.ToString() }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);

            return t1;
        }

        /// <summary>
        /// Erstellt die Tabelle mit den Reports-Listen-Summen für Konto-Reports.
        /// </summary>
        /// <param name="anzahl">Die Anzahl der Konten.</param>
        /// <param name="summe">Die Summe der Konten.</param>
        /// <returns>Die PDF-Tabelle.</returns>
        private CU_Pdf_Table PdfTable_ReportsListe_Summen(int anzahl, decimal summe)
        {
            CU_Pdf_Table t1 = new CU_Pdf_Table(100, 1, 10);

            t1.AddColumn(0.5f, 0, 10);
            t1.AddColumn(0.5f, 2, 10);
            t1.AddColumn(2.0f, 0, 10);

            t1.SetPadding(5, 2, 5, 5);
            // Two rows: the count, then the sum formatted by CU_GV.ToCurrency, with the euro sign
            // in the third column.
            t1.AddRow(new String[] { "Anzahl:", anzahl.ToString() }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            t1.AddRow(new String[] { "Summe:", CU_GV.ToCurrency(summe), "€" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);

            return t1;
        }

        /// <summary>
        /// Erstellt die Tabelle mit den Reports-Listen-Summen für Konto-Reports.
        /// </summary>
        /// <param name="anzahl">Die Anzahl der Konten.</param>
        /// <param name="davon">Die Anzahl von den Konten.</param>
        /// <param name="summe">Die Summe der Konten.</param>
        /// <returns>Die PDF-Tabelle.</returns>
        private CU_Pdf_Table PdfTable_ReportsListe_Summen(int anzahl, int davon, string davontxt, decimal summe)
        {
            CU_Pdf_Table t1 = new CU_Pdf_Table(100, 1, 10);

            t1.AddColumn(0.5f, 0, 10);
            t1.AddColumn(0.5f, 2, 10);
            t1.AddColumn(2.0f, 0, 10);

            t1.SetPadding(5, 2, 5, 5);
            t1.AddRow(new String[] { "Anzahl:", anzahl.ToString() }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            // Extra indented row between count and sum for a sub-count, with davontxt in the third
            // column describing what it counts.
            t1.AddRow(new String[] { "     davon:", davon.ToString(), davontxt }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            t1.AddRow(new String[] { "Summe:", CU_GV.ToCurrency(summe), "€" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);

            return t1;
        }

        /// <summary>
        /// Erstellt die Tabelle zum PDF-Report für Konto-Report-Listen.
        /// </summary>
        /// <param name="dtA">Die Datensätze.</param>
        /// <param name="rtyp">Der Typ der Auswertung.</param>
        /// <returns>Eine PDF-Tabelle.</returns>
        private CU_Pdf_Table PdfTable_ReportsListe(DataTable dtA, string rtyp, bool mkk)
        {
            // The number-suffix column (Z) appears only when the customer has the
            // ERWEITERT_KONTONR feature and the global NummernZusatz setting is on. The same flag
            // shapes both the header and every body row.
            bool mit_nr_zusatz = CCustomerCtrl.getInstance.HasFeature(FEATURE.ERWEITERT_KONTONR) && GVars.getInstance.NummernZusatz;
            CU_Pdf_Table t1 = new CU_Pdf_Table(100, 1, 10);

            bool mit_ao_zins = false;
            if (!mkk)
            {
                // AO-interest columns are used only outside MKK mode, only for report type "A",
                // and only when both AO features and both matching global settings are enabled.
                if (CCustomerCtrl.getInstance.HasFeature(FEATURE.AO_AUFWAND) && GVars.getInstance.AOAufwandVerzinsung
                    && CCustomerCtrl.getInstance.HasFeature(FEATURE.AO_ZINSEN_2009) && GVars.getInstance.ZinsenAb2009 && rtyp == "A")
                {
                    mit_ao_zins = true;
                }
                // Layouts that the header and body rows must match cell for cell: the AO layout
                // has 8 columns (9 with Z) and the normal layout 7 (8 with Z). The MKK layout has
                // 4 for type "L" and 6 otherwise, plus one with Z.
                if (mit_ao_zins)
                {
                    t1.AddColumn(0.7f, 0, 10);          // date
                    t1.AddColumn(0.7f, 0, 10);          // kontonr
                    if (mit_nr_zusatz)
                    {
                        t1.AddColumn(0.2f, 0, 10);      // nr zusatz
                    }
                    t1.AddColumn(0.7f, 0, 10);          // person nr
                    t1.AddColumn(2, 0, 10);             // Name, Vorname
                    t1.AddColumn(0.7f, Element.ALIGN_RIGHT, 10);    // AO-Zinsen
                    t1.AddColumn(0.7f, Element.ALIGN_RIGHT, 10);    // Auszahlung
                    t1.AddColumn(0.2f, 0, 10);          // projektwaehrung
                    t1.AddColumn(1, 0, 10);             // Benutzer

                    t1.SetPadding(5, 2, 5, CU_Pdf_Table._DEFAULT_FONTSZ);
                    t1.Background = Color.LIGHT_GRAY;
                    if (mit_nr_zusatz)
                    {
                        t1.AddRow(new string[] { "Datum", "KontoNr", "Z", "PersonenNr", "Inhaber", "AO-Zinsen", "Auszahlung", "W", "Benutzer" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 8);
                    }
                    else
                    {
                        t1.AddRow(new string[] { "Datum", "KontoNr", "PersonenNr", "Inhaber", "AO-Zinsen", "Auszahlung", "W", "Benutzer" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 8);
                    }
                }
                else
                {
                    t1.AddColumn(0.8f, 0, 10);      // date
                    t1.AddColumn(1, 0, 10);         // kontonr
                    if (mit_nr_zusatz)
                    {
                        t1.AddColumn(0.2f, 0, 10);      // nr zusatz
                    }
                    t1.AddColumn(1, 0, 10);         // person nr
                    t1.AddColumn(2.5f, 0, 10);      // Name, Vorname
                    t1.AddColumn(1, 2, 10);         // Neuer Saldo
                    t1.AddColumn(0.2f, 0, 10);      // projektwaehrung
                    t1.AddColumn(1, 0, 10);         // Benutzer

                    t1.SetPadding(5, 2, 5, CU_Pdf_Table._DEFAULT_FONTSZ);
                    t1.Background = Color.LIGHT_GRAY;
                    if (mit_nr_zusatz)
                    {
                        t1.AddRow(new string[] { "Datum", "KontoNr", "Z", "PersonenNr", "Inhaber", "Betrag", "W", "Benutzer" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 8);
                    }
                    else
                    {
                        t1.AddRow(new string[] { "Datum", "KontoNr", "PersonenNr", "Inhaber", "Betrag", "W", "Benutzer" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 8);
                    }
                }
            }
            else
            {
                // In MKK mode, the account number is replaced by the tenant number and there is no
                // person number column; type "L" also drops the amount and currency columns.
                t1.AddColumn(1f, 0, 10);            // date
                t1.AddColumn(1, 0, 10);             // customernr
                if (mit_nr_zusatz)
                {
                    t1.AddColumn(0.2f, 0, 10);      // nr zusatz
                }
                t1.AddColumn(3.5f, 0, 10);          // Name, Vorname
                if (rtyp != "L")
                {
                    t1.AddColumn(1, Element.ALIGN_RIGHT, 10);       // Neuer Saldo
                    t1.AddColumn(0.2f, 0, 10);      // projektwaehrung
                }
                t1.AddColumn(1, 0, 10);             // Benutzer

                t1.SetPadding(5, 2, 5, CU_Pdf_Table._DEFAULT_FONTSZ);
                t1.Background = Color.LIGHT_GRAY;
                if (mit_nr_zusatz)
                {
                    if (rtyp == "L")
                    {
                        t1.AddRow(new string[] { "Datum", "MieterNr", "Z", "Name", "Benutzer" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
                    }
                    else
                    {
                        t1.AddRow(new string[] { "Datum", "MieterNr", "Z", "Name", "Betrag", "W", "Benutzer" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
                    }
                }
                else
                {
                    if (rtyp == "L")
                    {
                        t1.AddRow(new string[] { "Datum", "MieterNr", "Name", "Benutzer" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
                    }
                    else
                    {
                        t1.AddRow(new string[] { "Datum", "MieterNr", "Name", "Betrag", "W", "Benutzer" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
                    }
                }
            }

            t1.Background = Color.WHITE;

            // An empty input table yields the header plus a single "keine Daten" row.
            if (dtA.Rows.Count == 0)
            {
                t1.AddRow(new string[] { "keine Daten" });
            }
            else
            {
                // date is declared outside the loop, but it is reassigned for every printed row
                // before use.
                string date = String.Empty;
                foreach (DataRow row in dtA.Rows)
                {
                    // A row is printed only if KONTO_ID is positive, the account exists in
                    // T_KONTEN, its PERSON_ID is positive and the person exists in T_PERSONEN. Any
                    // failed step skips the row silently, so the table can have fewer rows than
                    // dtA, and each printed row costs two database lookups.
                    long kid = Convert.ToInt64(row["KONTO_ID"]);
                    if (kid > 0)
                    {
                        DataRow d1 = CU_DBAccess.getInstance.DBLookUp(String.Format("SELECT * from {0} WHERE {1}={2}", "T_KONTEN", "KONTO_ID", kid));
                        if (d1 != null)
                        {
                            long pid = Convert.ToInt64(d1["PERSON_ID"]);
                            if (pid > 0)
                            {
                                DataRow d2 = CU_DBAccess.getInstance.DBLookUp(String.Format("SELECT * from {0} WHERE {1}={2}", "T_PERSONEN", "PERSON_ID", pid));
                                if (d2 != null)
                                {
                                    // date
                                    if (rtyp == "A")
                                    {
                                        // For type "A" the date comes from the account's
                                        // Aufloesungsdatum column, for all other types from the
                                        // input row's Datum; a DBNull date gives an empty cell.
                                        date = d1["Aufloesungsdatum"] == DBNull.Value ? "" : Convert.ToDateTime(d1["Aufloesungsdatum"]).ToShortDateString();
                                    }
                                    else
                                    {
                                        date = row["Datum"] == DBNull.Value ? "" : Convert.ToDateTime(row["Datum"]).ToShortDateString();
                                    }
                                    // The amount column reads Saldo_alt for type "M" and Saldo_neu
                                    // for every other type. The AO layout does not use it and
                                    // takes Zi2009 and Auszahlung from the account row instead.
                                    String bName = (rtyp == "M") ? "Saldo_alt" : "Saldo_neu";

                                    // columns
                                    if (!mkk)
                                    {
                                        if (mit_ao_zins)
                                        {
                                            if (mit_nr_zusatz)
                                            {
                                                // The owner cell is built as "NAME, VORNAME" from
                                                // the person row. A DBNull amount gives an empty
                                                // amount cell, while the euro cell is still filled.
                                                t1.AddRow(new string[] { date, d1["KONTONR"].ToString(),
                                                (d1["NR_ZUSATZ"]==DBNull.Value)? "":d1["NR_ZUSATZ"].ToString(),
                                                d2["PERSONEN_NR"].ToString(), d2["NAME"].ToString() + ", " + d2["VORNAME"].ToString(),
                                                (d1["Zi2009"]==DBNull.Value)?"":CU_GV.ToCurrency(Convert.ToDecimal(d1["Zi2009"])),
                                                (d1["Auszahlung"]==DBNull.Value)?"":CU_GV.ToCurrency(Convert.ToDecimal(d1["Auszahlung"])), "€",
                                                row["ChangedBy"].ToString() }, CU_Pdf_Table._DEFAULT_FONTSZ);
                                            }
                                            else
                                            {
                                                t1.AddRow(new string[] { date, d1["KONTONR"].ToString(), d2["PERSONEN_NR"].ToString(), d2["NAME"].ToString() + ", " + d2["VORNAME"].ToString(),
                                                (d1["Zi2009"]==DBNull.Value)?"":CU_GV.ToCurrency(Convert.ToDecimal(d1["Zi2009"])), (d1["Auszahlung"]==DBNull.Value)?"":CU_GV.ToCurrency(Convert.ToDecimal(d1["Auszahlung"])), "€",
                                                row["ChangedBy"].ToString() }, CU_Pdf_Table._DEFAULT_FONTSZ);
                                            }
                                        }
                                        else
                                        {
                                            if (mit_nr_zusatz)
                                            {
                                                t1.AddRow(new string[] { date, d1["KONTONR"].ToString(),
                                                (d1["NR_ZUSATZ"]==DBNull.Value)? "":d1["NR_ZUSATZ"].ToString(),
                                                d2["PERSONEN_NR"].ToString(), d2["NAME"].ToString() + ", " + d2["VORNAME"].ToString(),
                                                (row[bName]==DBNull.Value)?"":CU_GV.ToCurrency(Convert.ToDecimal(row[bName])), "€",
                                                row["ChangedBy"].ToString() }, CU_Pdf_Table._DEFAULT_FONTSZ);
                                            }
                                            else
                                            {
                                                t1.AddRow(new string[] { date, d1["KONTONR"].ToString(), d2["PERSONEN_NR"].ToString(), d2["NAME"].ToString() + ", " + d2["VORNAME"].ToString(),
                                                (row[bName]==DBNull.Value)?"":CU_GV.ToCurrency(Convert.ToDecimal(row[bName])), "€",
                                                row["ChangedBy"].ToString() }, CU_Pdf_Table._DEFAULT_FONTSZ);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // MKK rows take MieterNr from the account row and omit the
                                        // person number, matching the MKK header.
                                        if (mit_nr_zusatz)
                                        {
                                            if (rtyp == "L")
                                            {
                                                t1.AddRow(new string[] { date, d1["MieterNr"].ToString(),
                                                (d1["NR_ZUSATZ"]==DBNull.Value)? "":d1["NR_ZUSATZ"].ToString(),
                                                d2["NAME"].ToString() + ", " + d2["VORNAME"].ToString(), row["ChangedBy"].ToString() }, CU_Pdf_Table._DEFAULT_FONTSZ);
                                            }
                                            else
                                            {
                                                t1.AddRow(new string[] { date, d1["MieterNr"].ToString(),
                                                (d1["NR_ZUSATZ"]==DBNull.Value)? "":d1["NR_ZUSATZ"].ToString(),
                                                d2["NAME"].ToString() + ", " + d2["VORNAME"].ToString(), (row[bName]==DBNull.Value)?"":CU_GV.ToCurrency(Convert.ToDecimal(row[bName])), "€",
                                                row["ChangedBy"].ToString() }, CU_Pdf_Table._DEFAULT_FONTSZ);
                                            }
                                        }
                                        else
                                        {
                                            if (rtyp == "L")
                                            {
                                                t1.AddRow(new string[] { date, d1["MieterNr"].ToString(), d2["NAME"].ToString() + ", " + d2["VORNAME"].ToString(),
                                                    row["ChangedBy"].ToString() }, CU_Pdf_Table._DEFAULT_FONTSZ);
                                            }
                                            else
                                            {
                                                t1.AddRow(new string[] { date, d1["MieterNr"].ToString(), d2["NAME"].ToString() + ", " + d2["VORNAME"].ToString(),
                                            (row[bName]==DBNull.Value)?"":CU_GV.ToCurrency(Convert.ToDecimal(row[bName])), "€",
                                            row["ChangedBy"].ToString() }, CU_Pdf_Table._DEFAULT_FONTSZ);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return t1;
        }

        /// <summary>
        /// Erstellt die Tabelle für den Kopf der Konten-Import-PDF-Liste.
        /// </summary>
        /// <returns>Die PDF-Tabelle.</returns>
        private CU_Pdf_Table PdfTable_KontenListeKopfImport(bool mkk)
        {
            // mit_nr_zusatz is evaluated here and again in KontenListeKopfImport. Both calls must
            // therefore happen under the same feature and setting state, or the heading row will
            // not fit the column count.
            bool mit_nr_zusatz = CCustomerCtrl.getInstance.HasFeature(FEATURE.ERWEITERT_KONTONR) && GVars.getInstance.NummernZusatz;
            CU_Pdf_Table t1 = new CU_Pdf_Table(100, 1, 10);

            t1.AddColumn(1.0f, 0, 10);
            t1.AddColumn(1.0f, 0, 10);
            if (mit_nr_zusatz)
            {
                t1.AddColumn(0.2f, 0, 10);      // nr zusatz
            }
            // Non-MKK gives seven columns (eight with Z), ending in a narrow 0.2 column; MKK gives
            // three (four with Z), with one wide name column. Alignments 1 and 2 are iTextSharp's
            // center and right.
            if (!mkk)
            {
                t1.AddColumn(1.0f, 0, 10);
                t1.AddColumn(2.5f, 0, 10);
                t1.AddColumn(0.5f, 1, 10);
                t1.AddColumn(1.0f, 2, 10);
                t1.AddColumn(0.2f, 0, 10);
            }
            else
            {
                t1.AddColumn(4.0f, 0, 10);
            }

            t1.SetPadding(5, 2, 5, 5);

            return t1;
        }

        /// <summary>
        /// Writes the shaded heading row into a table built by PdfTable_KontenListeKopfImport with
        /// the same mkk value, then resets the background to white for the rows the caller adds.
        /// </summary>
        private void KontenListeKopfImport(CU_Pdf_Table t2, bool mkk)
        {
            bool mit_nr_zusatz = CCustomerCtrl.getInstance.HasFeature(FEATURE.ERWEITERT_KONTONR) && GVars.getInstance.NummernZusatz;
            t2.Background = Color.LIGHT_GRAY;
            if (!mkk)
            {
                if (mit_nr_zusatz)
                {
                    // The non-MKK headings give one cell fewer than there are columns, so the
                    // trailing narrow column has no heading text. The Z column heading is empty
                    // here, where the report list uses "Z".
                    t2.AddRow(new string[] { "Datum Import", "KontoNr", "", "PersonenNr", "Inhaber", "EK-Jahr", "Betrag" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
                }
                else
                {
                    t2.AddRow(new string[] { "Datum Import", "KontoNr", "PersonenNr", "Inhaber", "EK-Jahr", "Betrag" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
                }
            }
            else
            {
                if (mit_nr_zusatz)
                {
                    t2.AddRow(new string[] { "Datum Import", "MieterNr", "", "Mieter" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
                }
                else
                {
                    t2.AddRow(new string[] { "Datum Import", "MieterNr", "Mieter" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
                }
            }
            t2.Background = Color.WHITE;
        }

        /// <summary>
        /// Erstellt die Tabelle für den Kopf der PDF-EKW-Liste.
        /// </summary>
        private CU_Pdf_Table PdfTable_KontenListeKopfEKW()
        {
            // Same column layout as the non-MKK import list, except for a narrower first column
            // (0.8).
            bool mit_nr_zusatz = CCustomerCtrl.getInstance.HasFeature(FEATURE.ERWEITERT_KONTONR) && GVars.getInstance.NummernZusatz;
            CU_Pdf_Table t1 = new CU_Pdf_Table(100, 1, 10);

            t1.AddColumn(0.8f, 0, 10);
            t1.AddColumn(1.0f, 0, 10);
            if (mit_nr_zusatz)
            {
                t1.AddColumn(0.2f, 0, 10);      // nr zusatz
            }
            t1.AddColumn(1.0f, 0, 10);
            t1.AddColumn(2.5f, 0, 10);
            t1.AddColumn(0.5f, 1, 10);
            t1.AddColumn(1.0f, 2, 10);
            t1.AddColumn(0.2f, 0, 10);

            t1.SetPadding(5, 2, 5, 5);

            return t1;
        }

        /// <summary>
        /// Heading row for a table from PdfTable_KontenListeKopfEKW. Like the import heading, it
        /// reads mit_nr_zusatz again and leaves the last narrow column without heading text.
        /// </summary>
        private void KontenListeKopfEKW(CU_Pdf_Table t2)
        {
            bool mit_nr_zusatz = CCustomerCtrl.getInstance.HasFeature(FEATURE.ERWEITERT_KONTONR) && GVars.getInstance.NummernZusatz;
            t2.Background = Color.LIGHT_GRAY;
            if (mit_nr_zusatz)
            {
                t2.AddRow(new string[] { "Datum EKW", "KontoNr", "", "PersonenNr", "Inhaber", "EK-Jahr", "Betrag" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            }
            else
            {
                t2.AddRow(new string[] { "Datum EKW", "KontoNr", "PersonenNr", "Inhaber", "EK-Jahr", "Betrag" }, CU_Pdf_Table._DEFAULT_FONTSZ, 1, 0);
            }
            t2.Background = Color.WHITE;
        }
    }
}
