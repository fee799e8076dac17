/*
 * Builds two PDF tables for the Zinsen und Steuern list from a result DataTable.
 * PdfTable_ZiSt_Summen turns the table into a totals block with the account count and the sums of
 * the Zinsaufwand, AgSt, SoLi and KiSt columns. PdfTable_ZiSt_Daten lays out one line per account
 * under a gray header row. Both return a CU_Pdf_Table for the caller to place. The data table adds
 * a GPV column only when gpv_id is 0, that is, when no single GPV is selected.
 */
using SBUL_BusinessLogic;
using ZenmeVio;
using SCUser;
using System;
using System.Data;
using System.Windows.Forms;

namespace TelraRa
{
    public partial class CCtrlStatistik : CCtrlReport
    {
        #region Listen an PDF

        /// <summary>
        /// Static, so one lock object is shared by every CCtrlStatistik instance.
        /// </summary>
        private static readonly object padlock = new object();

        private CU_Pdf_Table PdfTable_ZiSt_Summen(DataTable dt)
        {
            CU_Pdf_Table table = new CU_Pdf_Table(100.0f, 1, 10);
            table.AddColumn(0.5f, 0, 10);
            table.AddColumn(0.2f, CU_Pdf_Table.CU_Pdf_HAlign.right, 10);
            table.AddColumn(2.0f, 0, 10);
            table.SetPadding(5, 2, 5, 5);
            // The totals start with a row holding a single empty cell. The count row that follows
            // has only two cells, so its currency column stays empty.
            table.AddRow(new string[] { "" });

            int zw1 = dt.Rows.Count;
            table.AddRow(new string[] { "Anzahl Konten:", zw1.ToString() }, 10, 1, 0);

            // Totals are printed with decimal's default ToString, not the N2 format used for the
            // data rows, so the number of decimals shown follows the summed values.
            decimal dcspsp = SpaltenSumme(dt, "Zinsaufwand");
            table.AddRow(new string[] { "Zinsaufwand:", dcspsp.ToString(), "€" }, 10, 1, 0);
            dcspsp = SpaltenSumme(dt, "AgSt");
            table.AddRow(new string[] { "AgSt:", dcspsp.ToString(), "€"}, 10, 1, 0);
            dcspsp = SpaltenSumme(dt, "SoLi");
            table.AddRow(new string[] { "Soli:", dcspsp.ToString(), "€" }, 10, 1, 0);
            dcspsp = SpaltenSumme(dt, "KiSt");
            table.AddRow(new string[] { "KiSt:", dcspsp.ToString(), "€"}, 10, 1, 0);

            return table;
        }

        private CU_Pdf_Table PdfTable_ZiSt_Daten(long gpv_id, DataTable dt)
        {
            // NR_ZUSATZ values are printed only when feature 3200 is active and NummernZusatz is
            // set. Otherwise the column stays in the layout, but every cell in it is blank.
            bool flag = CCustomerCtrl.getInstance.HasFeature(3200)
                        && GVars.getInstance.NummernZusatz;
            CU_Pdf_Table table = new CU_Pdf_Table(100.0f, 1, 0.0f);

            table.AddColumn(4f + 5f, 0);
            table.AddColumn(1f + 2f, CU_Pdf_Table.CU_Pdf_HAlign.left);

            // With gpv_id 0 the table has ten columns, otherwise nine, so the header and every
            // data row must supply the same count in the same order.
            if (gpv_id == 0L)
                table.AddColumn(4f + 5f + 5f, 0);

            table.AddColumn(5f + 4f + 3f + 4f, 0);
            table.AddColumn(3f + 4f + 2f + 3f, 0);
            table.AddColumn(3f + 3f + 3f, CU_Pdf_Table.CU_Pdf_HAlign.left);
            table.AddColumn(1 + 1 + 1 + 1 + 1, CU_Pdf_Table.CU_Pdf_HAlign.right);
            table.AddColumn(1 + 1 + 1 + 1 + 1, CU_Pdf_Table.CU_Pdf_HAlign.right);
            table.AddColumn(1 + 1 + 1 + 1 + 1, CU_Pdf_Table.CU_Pdf_HAlign.right);
            table.AddColumn(1 + 1 + 1 + 1 + 1, CU_Pdf_Table.CU_Pdf_HAlign.right);
            table.SetPadding(5, 2, 5, 5);
            // Background is set to LIGHT_GRAY before the header row and back to WHITE before the
            // data rows, so each setting applies to the rows added after it.
            table.Background = iTextSharp.text.Color.LIGHT_GRAY;
            if (gpv_id == 0L)
                table.AddRow(new string[]
                {
                    "KontoNr",
                    "",
                    "GPV",
                    "Name",
                    "Vorname",
                    "Datum",
                    "Zinsen",
                    "AGST",
                    "SOLI",
                    "KIST"
                }, 10, 1, 4);
            else
                table.AddRow(
                    new string[]
                    {
                        "KontoNr",
                        "",
                        "Name",
                        "Vorname",
                        "Datum",
                        "Zinsen",
                        "AGST",
                        "SOLI",
                        "KIST"
                    }
                , 10, 1, 4);

            table.Background = iTextSharp.text.Color.WHITE;
            // A null or empty table yields one row with the text keine Daten instead of data
            // lines.
            if (dt == null || dt.Rows.Count == 0)
                table.AddRow(new string[] { "keine Daten" });
            else
            {
                foreach (DataRow row in dt.Rows)
                {
                    // A DBNull Datum prints as an empty cell. The four amount columns go through
                    // Convert.ToDecimal, which throws on DBNull, so those columns must hold
                    // values. N2 gives two decimals with the current culture's group separator, so
                    // 1234.5 becomes 1,234.50 under an English culture.
                    if (gpv_id == 0L)
                        table.AddRow(
                            new string[]
                            {
                                row["KONTONR"].ToString(),
                                flag && row["NR_ZUSATZ"] != System.DBNull.Value ? row["NR_ZUSATZ"].ToString() : "",
                                row["GP_VARIANTE"].ToString(),
                                row["NAME"].ToString(),
                                row["VORNAME"].ToString(),
                                row["Datum"] == System.DBNull.Value
                                  ? ""
                                  : Convert.ToDateTime(row["Datum"]).ToShortDateString(),
                                Convert.ToDecimal(row["Zinsaufwand"]).ToString("N2"),
                                Convert.ToDecimal(row["AGST"]).ToString("N2"),
                                Convert.ToDecimal(row["SOLI"]).ToString("N2"),
                                Convert.ToDecimal(row["KIST"]).ToString("N2")
                            }
                        , 10);
                    else
                        table.AddRow(
                            new string[]
                            {
                                row["KONTONR"].ToString(),
                                flag && row["NR_ZUSATZ"] != System.DBNull.Value ? row["NR_ZUSATZ"].ToString() : "",
                                row["NAME"].ToString(),
                                row["VORNAME"].ToString(),
                                row["Datum"] == System.DBNull.Value
                                  ? ""
                                  : Convert.ToDateTime(row["Datum"]).ToShortDateString(),
                                Convert.ToDecimal(row["Zinsaufwand"]).ToString("N2"),
                                Convert.ToDecimal(row["AGST"]).ToString("N2"),
                                Convert.ToDecimal(row["SOLI"]).ToString("N2"),
                                Convert.ToDecimal(row["KIST"]).ToString("N2")
                            }
                        , 10);
                }
            }
            return table;
        }

        #endregion Listen an PDF
    }
}
