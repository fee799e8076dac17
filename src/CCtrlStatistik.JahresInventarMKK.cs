/*
 * Builds the yearly inventory PDF for one product variant or account type, or for all of them, and
 * returns the closed document; a second method checks the user's permission, builds a monthly
 * booking PDF and saves or shows it. The inventory method first loads every statistics table, for
 * the previous and the current year. It then folds each table into a pair of report accumulators.
 * Finally it writes one or two tables that run from the previous year-end balance, through the
 * current year's movements, to the balance after the year-end run. The isMKK flag switches between
 * rental-deposit rows and a second table for non-interest-bearing dormant accounts.
 */
#region

using System;
using System.IO;
using System.Windows.Forms;
using iTextSharp.text;
using iTextSharp.text.pdf;
using SBUL_BusinessLogic;
using ZenmeVio;
using SCUser;

#endregion

namespace TelraRa
{
    public partial class CCtrlStatistik : CCtrlReport
    {
        /// <summary>
        /// Returns null when reports are disabled. Otherwise it returns the finished, already
        /// closed document. Any failure is logged and rethrown as a new Exception with a prefixed
        /// message.
        /// </summary>
        public CU_PdfDoc CreateReport_JahresInventarMKK_PDFDoc(int jahr, long gpv_id, bool endlauf, bool isMKK)
        {
            if (DisableReports)
            {
                return null;
            }

            CU_Logging.Log(U_LogType.LT_Info, "Report 'Jahres-Inventar' erstellen");

            CU_PdfDoc PDFDoc = null;
            try
            {
                // The report mode is instance state. It is set before any row is built and stays
                // set after the method returns, including when it fails.
                myReportMode = ReportMode.RM_InvJahr;

                string sRId;
                int Vjahr = jahr - 1;
                string s_iTechName;
                // All data is loaded before the PDF is opened. dt and dt_v use jahr - 1 and feed
                // the opening balance as of 31.12. of the previous year. The other queries, except
                // dt_y, use the evaluation year itself.
                var dt = CBuLoStatistik.GetRepZinslaeufe(jahr - 1, gpv_id); //Zinsläufe vor vor Auswertejahr
                var dt_v = CBuLoStatistik.GetRepEKWandlungen(jahr - 1, gpv_id); //Umsatzlose bis Auswertejahr
                var dt_c = CBuLoStatistik.GetRepImporte(jahr, gpv_id); //Summe Importe
                var dt_d = CBuLoStatistik.GetRepAufloesungen(jahr, gpv_id); //Summe SpBuchauf
                var dt_e = CBuLoStatistik.GetRepAufloesungenWU(jahr, gpv_id); //Summe SpBuchauf mit NachtragWU
                var dt_r = CBuLoStatistik.GetRepZinslaeufe(jahr, gpv_id); //Zinsläufe vor Auswertejahr
                var dt_ra = CBuLoStatistik.GetRepEKWandlungen(jahr, gpv_id); //Umsatzlose EK-Wandlungen
                var dt_s = CBuLoStatistik.GetRepEinzahlungen(jahr, gpv_id); //Einzahlungen
                var dt_t = CBuLoStatistik.GetRepAuszahlungen(jahr, gpv_id); //Auszahlungen per Nachtrag
                var dt_u = CBuLoStatistik.GetRepLoeschungen(jahr, gpv_id); //Löschungen im AwJahr
                var dt_w = CBuLoStatistik.GetRepPVAbgang(jahr, gpv_id); //Produktvariantenwechsel AB
                var dt_x = CBuLoStatistik.GetRepPVZugang(jahr, gpv_id); //Produktvariantenwechsel ZU
                var dt_y = CBuLoStatistik.GetAktSummeAuffangkonten(gpv_id); //Auffangkonten Anzahl / Saldo
                // When no row comes back for gpv_id, the report is a total over all variants. A
                // fixed tech name and a summary label replace the row's values in the file name
                // and the heading.
                var gpv_row = CCtrlStD.GetGPVRow(gpv_id);
                if (gpv_row == null)
                {
                    s_iTechName = "Alle_GPV";
                    sRId = isMKK ? "Summe aller Kontoarten" : "Summe aller Varianten";
                }
                else
                {
                    s_iTechName = gpv_row["TechName"].ToString();
                    sRId = gpv_row["Name"].ToString();
                }

                // The file name joins the reports folder, tech name, year and a fixed suffix, for
                // example <folder>\Alle_GPV_<jahr>_R_Inventar.pdf. Reports for the same variant
                // and year therefore share one path.
                var sPDFName = string.Format("{0}\\{1}_{2}_{3}.pdf", PathReportsBuchhaltung, s_iTechName, jahr, "R_Inventar");
                var sCaption = $"Sparbuch {(isMKK ? "MKK" : "UL")} - Inventar {jahr}";
                var sLogo = "";
                // A logo is only passed when printing it is enabled, the path is non-empty and the
                // file exists. Otherwise the document gets an empty string.
                if (PrintKundenLogo && KundenLogo.Length > 0 && File.Exists(KundenLogo))
                {
                    sLogo = KundenLogo;
                }

                var sOrt = CU_GV.KundenOrt;
                PDFDoc = new CU_PdfDoc(sPDFName, sCaption, sLogo, 80, sOrt, CUser.getInstance.WinLogin);
                PDFDoc.Open();
                // CP1252 encoding is used so that labels with umlauts and ß render. The font is
                // not embedded.
                var bf = BaseFont.CreateFont(PDFDoc.BFName, BaseFont.CP1252, false);

                var fontBold = new Font(bf, 11, Font.BOLD);
                var FontU = new Font(bf, 11, Font.BOLD | Font.UNDERLINE);
                var sKA = isMKK ? "Kontoart: " : "Produktvariante: ";
                if (gpv_row == null)
                {
                    sKA += sRId;
                }
                else
                {
                    sKA += string.Format("{0} ({1})", sRId, s_iTechName);
                }

                PDFDoc.Doc.Add(new Paragraph(20, sKA, fontBold));

                // Only for MKK and a positive gpv_id: the name from the first row returned by
                // GetWUzuGPVID is added as a second heading line. Any further rows are ignored.
                if (isMKK && gpv_id > 0)
                {
                    var UL_row = CBuLoStatistik.GetWUzuGPVID(gpv_id);
                    if (UL_row != null && UL_row.Rows.Count > 0)
                    {
                        PDFDoc.Doc.Add(new Paragraph(20, UL_row.Rows[0]["Name"].ToString(), fontBold));
                    }
                }

                // Each pair is filled from one table. The plain-named report feeds the
                // interest-bearing section. The one ending in i mostly feeds the
                // non-interest-bearing section, but rEi and rEKi are also subtracted in the first
                // table.
                var rZ = new DBC_Report("Z");
                var rZi = new DBC_Report("Z");
                var rE = new DBC_Report("E");
                var rEi = new DBC_Report("E");
                var rI = new DBC_Report("I");
                var rIi = new DBC_Report("I");
                var rA = new DBC_Report("Z");
                var rAi = new DBC_Report("Z");

                var rSB = new DBC_Report("A");
                var rSBi = new DBC_Report("A");
                var rSBe = new DBC_Report("A");
                var rSBei = new DBC_Report("A");

                var rEK = new DBC_Report("E");
                var rEKi = new DBC_Report("E");
                var rAZ = new DBC_Report("C");
                var rAAZ = new DBC_Report("C");

                var rAZA = new DBC_Report("D");
                var rAZAq = new DBC_Report("D");

                var rPAaw = new DBC_Report("L");
                var rPAawq = new DBC_Report("L");
                var rPVZua = new DBC_Report("0");
                var rPVZuq = new DBC_Report("0");
                var rPVABe = new DBC_Report("9");
                var rPVABq = new DBC_Report("9");

                // AddCReports receives both accumulators by ref, so it can fill or replace them.
                // Every later row reads only these objects, not the DataTables.
                AddCReports(dt, ref rZ, ref rZi);
                AddCReports(dt_v, ref rE, ref rEi);
                AddCReports(dt_c, ref rI, ref rIi);
                AddCReports(dt_r, ref rA, ref rAi);
                AddCReports(dt_d, ref rSB, ref rSBi);
                AddCReports(dt_e, ref rSBe, ref rSBei);
                AddCReports(dt_ra, ref rEK, ref rEKi);
                AddCReports(dt_s, ref rAZ, ref rAAZ);
                AddCReports(dt_t, ref rAZA, ref rAZAq);
                AddCReports(dt_u, ref rPAaw, ref rPAawq);
                AddCReports(dt_w, ref rPVZua, ref rPVZuq);
                AddCReports(dt_x, ref rPVABe, ref rPVABq);


                int iKontenAF = 0;
                decimal dSaldoAF = 0;

                // The counts and balance of the catch-all accounts come from columns 0 and 1 of
                // the first row. They are read only for MKK. A DBNull in either column leaves that
                // value at 0.
                if (isMKK && dt_y != null && dt_y.Rows.Count > 0)
                {
                    if (dt_y.Rows[0][0] != DBNull.Value)
                    {
                        iKontenAF = Convert.ToInt32(dt_y.Rows[0][0]);
                    }

                    if (dt_y.Rows[0][1] != DBNull.Value)
                    {
                        dSaldoAF = Convert.ToDecimal(dt_y.Rows[0][1]);
                    }
                }

                if (isMKK)
                {
                    PDFDoc.Doc.Add(new Paragraph(30, "Mietkautionskonten", FontU));
                }
                else
                {
                    PDFDoc.Doc.Add(new Paragraph(30, "Umsatzlose Sparkonten <= " + CCtrlImport.getInstance.iEKWandlungJahre + " Jahre (verzinslich)",
                        FontU));
                }

                // Four columns: label, count, amount, and a fourth column headed WE that carries
                // the explanatory note of each row. The second table repeats this layout.
                var InvTable = new CU_Pdf_Table(90, 1, 10);
                InvTable.AddColumn(2, U_HAlign.HA_left);
                InvTable.AddColumn(1, U_HAlign.HA_right);
                InvTable.AddColumn(1, U_HAlign.HA_right);
                InvTable.AddColumn(0.5f, U_HAlign.HA_left);

                InvTable.SetPadding(5, 2, 5, 5);

                // The background is switched back to white right after the header row, so rows
                // added afterwards are not shaded.
                InvTable.Background = Color.LIGHT_GRAY;
                InvTable.AddRow(new[] {"", "Anzahl", "Betrag", "WE"}, 10);
                InvTable.Background = Color.WHITE;

                if (gpv_row == null)
                {
                    // The opening count and balance exclude the dormant accounts that counted as
                    // non-interest-bearing the year before. For example, rZ.Anzahl 120 minus
                    // rEi.Anzahl 15 gives 105 accounts.
                    Inv_FirstLine(InvTable, "alle Konten verzinslich", rZ.Anzahl - rEi.Anzahl, rZ.Saldo_neu - rEi.Saldo_neu, "(Inventar per 31.12." + Vjahr + ")");
                }
                else
                {
                    Inv_FirstLine(InvTable, "Konto " + gpv_row["HK_Kapital_Z"], rZ.Anzahl - rEi.Anzahl, rZ.Saldo_neu - rEi.Saldo_neu,
                        "(Inventar per 31.12." + Vjahr + ")");
                }

                if (isMKK)
                {
                    if (gpv_row == null)
                    {
                        // In the opening section the catch-all row shows only a count with amount
                        // 0. Its balance appears only as a sub-line of the closing balance further
                        // down.
                        Inv_NewLine(InvTable, "Auffangkonten", iKontenAF, 0);
                    }
                    else
                    {
                        Inv_NewLine(InvTable, "Auffangkonto", iKontenAF, 0);
                    }
                }

                int iAnzahl = 0;
                decimal dRZASumme = 0;
                // GetSummeNachtraegeVorJEL writes into iAnzahl and dRZASumme through ref. This row
                // takes its count from rI and only its amount from the returned sum.
                CBuLoStatistik.GetSummeNachtraegeVorJEL("X1", jahr, gpv_id, ref iAnzahl, ref dRZASumme);
                Inv_NewLine(InvTable, "Zugang durch Import", rI.Anzahl, dRZASumme, "(Importe lfd. Jahr)");

                // Variant-change rows exist only for a single variant, and only when the
                // respective count is above zero. Their amounts use Saldo_alt.
                if (gpv_row != null)
                {
                    if (rPVZua.Anzahl > 0) //Produktvariantenwechsel AB
                    {
                        Inv_NewLine(InvTable, "Exporte nach GPV", rPVZua.Anzahl, rPVZua.Saldo_alt, "(Übertragung nach anderer Kontoart)");
                    }

                    if (rPVABe.Anzahl > 0) //Produktvariantenwechsel ZU
                    {
                        Inv_NewLine(InvTable, "Importe aus GPV", rPVABe.Anzahl, rPVABe.Saldo_alt, "(Übertragung aus anderer Kontoart)");
                    }
                }


                if (isMKK)
                {
                    // iAnzahl and dRZASumme are overwritten by each call. Each row must therefore
                    // be added straight after the call that filled them.
                    CBuLoStatistik.GetSummeNachtraegeVorJEL("YE", jahr, gpv_id, ref iAnzahl, ref dRZASumme);
                    Inv_NewLine(InvTable, "Einzahlungen", iAnzahl, dRZASumme, "(Einzahlungen lfd. Jahr)");

                    CBuLoStatistik.GetSummeNachtraegeVorJEL("YA", jahr, gpv_id, ref iAnzahl, ref dRZASumme);
                    Inv_NewLine(InvTable, "Auszahlungen", iAnzahl, dRZASumme, "(Auszahlungen lfd. Jahr)");
                    // Math.Abs(...) * -1 forces outflows to be negative, whatever the sign of the
                    // stored value. Both 7 and -7 become -7.
                    Inv_NewLine(InvTable, "Konto-Löschungen", Math.Abs(rPAaw.Anzahl) * -1, Math.Abs(rPAaw.Saldo_alt) * -1, "(Löschungen lfd. Jahr)");
                }

                Inv_NewLine(InvTable, "Sparbuchauflösung", Math.Abs(rSB.Anzahl) * -1, Math.Abs(rSB.Saldo_alt) * -1, "(lfd. Jahr)");
                // Withheld amounts are shown as a sub-line of the closures, with RZA_WU from the
                // closures that carry a supplement.
                Inv_DavonLine(InvTable, "Einbehalt", rSBe.Anzahl, rSBe.RZA_WU);

                // Interest expense adds the closures to the year-end run. For example, 100
                // accounts with 500.00 plus 10 accounts with 40.00 gives 110 and 540.00. The two
                // sub-lines below show each part.
                Inv_NewLine(InvTable, "Zinsaufwand", rA.Anzahl + rSB.Anzahl, rA.Zinsaufwand + rSB.Zinsaufwand, "(Kapitalsammelkonto verzinslich)");
                Inv_DavonLine(InvTable, "Sparbuchauflösungen", rSB.Anzahl, rSB.Zinsaufwand);
                Inv_DavonLine(InvTable, "Jahres-Endlauf", rA.Anzahl, rA.Zinsaufwand);

                // AGST and SOLI are summed per source. Feature 3000 adds KIST. Feature 3100
                // combined with the Gutschriften setting subtracts the credited parts from the
                // total only. For example, 30 + 120 = 150 minus 20 credit gives 130, printed as
                // -130. The sub-lines keep 30 and 120 without credits.
                var aGST = (rSB.AGST + rSB.SOLI);
                var aGST2 = (rA.AGST + rA.SOLI);
                var Summe_AGS = aGST + aGST2;
                if (CCustomerCtrl.getInstance.HasFeature(3000))
                {
                    aGST += rSB.KIST;
                    aGST2 += rA.KIST;
                    Summe_AGS = aGST + aGST2;
                }

                if (CCustomerCtrl.getInstance.HasFeature(3100) && GVars.getInstance.Gutschriften)
                {
                    var gutschrift = rSB.AGST_G + rSB.SOLI_G + rA.AGST_G + rA.SOLI_G;
                    if (CCustomerCtrl.getInstance.HasFeature(3000))
                    {
                        gutschrift += rSB.KIST_G;
                        gutschrift += rA.KIST_G;
                    }

                    Summe_AGS -= gutschrift;
                }

                Inv_NewLine(InvTable, "Gesetzliche Abzüge aus Zinskap.", rA.Anzahl + rSB.Anzahl, Math.Abs(Summe_AGS) * -1, "");
                Inv_DavonLine(InvTable, "Sparbuchauflösungen", rSB.Anzahl, Math.Abs(aGST) * -1);
                Inv_DavonLine(InvTable, "Jahres-Endlauf", rA.Anzahl, Math.Abs(aGST2) * -1);

                // Only for non-MKK: accounts moved to non-interest-bearing by the year-end run
                // leave this table. The same rEKi values reappear as an inflow in the second
                // table.
                if (!isMKK)
                {
                    Inv_NewLine(InvTable, "Übertrag in unverzinslich Umsatzlose", rEKi.Anzahl, rEKi.Saldo_neu, "durch Jahres-Endlauf");
                }

                // The closing date is 31.12. of jahr. ToShortDateString formats it by the current
                // culture, unlike the fixed "31.12." text of the opening row.
                var sJEL = new DateTime(jahr, 12, 31);
                if (gpv_row == null)
                {
                    // The closing balance is the year-end run result minus the accounts moved to
                    // non-interest-bearing. For example, rA.Anzahl 110 minus rEKi.Anzahl 8 gives
                    // 102.
                    Inv_NewLine(InvTable, "alle Konten verzinslich", rA.Anzahl - rEKi.Anzahl, rA.Saldo_neu - rEKi.Saldo_neu,
                        "(Inventar per " + sJEL.ToShortDateString() + " nach Jahres-Endlauf)");
                }
                else
                {
                    Inv_NewLine(InvTable, "Konto " + gpv_row["HK_Kapital_Z"], rA.Anzahl - rEKi.Anzahl, rA.Saldo_neu - rEKi.Saldo_neu,
                        "(Inventar per " + sJEL.ToShortDateString() + " nach Jahres-Endlauf)");
                }

                if (isMKK)
                {
                    if (gpv_row == null)
                    {
                        Inv_DavonLine(InvTable, "Auffangkonten", iKontenAF, dSaldoAF);
                    }
                    else
                    {
                        Inv_DavonLine(InvTable, "Auffangkonto", iKontenAF, dSaldoAF);
                    }
                }

                PDFDoc.Doc.Add(InvTable.Table);

                // The second table covers dormant non-interest-bearing accounts and is written
                // only when isMKK is false.
                if (!isMKK)
                {
                    PDFDoc.Doc.Add(new Paragraph(30, "Umsatzlose Sparkonten > " + CCtrlImport.getInstance.iEKWandlungJahre + " Jahre (unverzinslich)",
                        FontU));
                    var IT2 = new CU_Pdf_Table(90, 1, 10);
                    IT2.AddColumn(2, U_HAlign.HA_left);
                    IT2.AddColumn(1, U_HAlign.HA_right);
                    IT2.AddColumn(1, U_HAlign.HA_right);
                    IT2.AddColumn(0.5f, U_HAlign.HA_left);

                    IT2.SetPadding(5, 2, 5, 5);

                    IT2.Background = Color.LIGHT_GRAY;
                    IT2.AddRow(new[] {"", "Anzahl", "Betrag", "WE"}, 10);
                    IT2.Background = Color.WHITE;

                    if (gpv_row == null)
                    {
                        // Here the previous year's dormant accounts are added rather than
                        // subtracted, mirroring the opening row of the first table. For example, 5
                        // plus 15 gives 20.
                        Inv_FirstLine(IT2, "alle Konten unverzinslich", rZi.Anzahl + rEi.Anzahl, rZi.Saldo_neu + rEi.Saldo_neu,
                            "(Inventar per 31.12." + Vjahr + ")");
                    }
                    else
                    {
                        Inv_FirstLine(IT2, "Konto " + gpv_row["HK_Kapital_NZ"], rZi.Anzahl + rEi.Anzahl, rZi.Saldo_neu + rEi.Saldo_neu,
                            "(Inventar per 31.12." + Vjahr + ")");
                    }

                    Inv_NewLine(IT2, "Zugang durch Import", rIi.Anzahl, rIi.Saldo_alt, "(Importe lfd. Jahr)");
                    Inv_NewLine(IT2, "Sparbuchauflösungen", rSBi.Anzahl, rSBi.Saldo_alt, "(lfd. Jahr)");
                    // Interest rows for the non-interest-bearing closures appear only when
                    // AOAufwandVerzinsung is set. The deduction row below depends on the same
                    // setting.
                    if (GVars.getInstance.AOAufwandVerzinsung)
                    {
                        Inv_NewLine(IT2, "Zinsaufwand", rSBi.Anzahl, rSBi.Zinsaufwand, "(Kapitalsammelkonten nichtverzinslich)");
                        Inv_NewLine(IT2, "AO-Zinsaufwand", rSBi.Anzahl, rSBi.AOZinsaufwand, "(ausserordentlicher Zinsaufwand)");
                    }

                    // This block overwrites aGST and Summe_AGS with the deductions of the
                    // non-interest-bearing closures only, and Summe_AGS is not printed as a
                    // negative absolute value, unlike the first table.
                    if (GVars.getInstance.AOAufwandVerzinsung)
                    {
                        aGST = (rSBi.AGST + rSBi.SOLI);
                        Summe_AGS = aGST;
                        if (CCustomerCtrl.getInstance.HasFeature(3000))
                        {
                            aGST += rSBi.KIST;
                            Summe_AGS = aGST;
                        }

                        if (CCustomerCtrl.getInstance.HasFeature(3100) && GVars.getInstance.Gutschriften)
                        {
                            var gutschrift_NZ = rSBi.AGST_G + rSBi.SOLI_G;
                            if (CCustomerCtrl.getInstance.HasFeature(3000))
                            {
                                gutschrift_NZ += rSBi.KIST_G;
                            }

                            Summe_AGS = Summe_AGS - gutschrift_NZ;
                        }

                        Inv_NewLine(IT2, "Gesetzliche Abzüge aus Zinskap.", rSBi.Anzahl, Summe_AGS, "");
                    }

                    Inv_NewLine(IT2, "Übertrag aus verzinslich Umsatzlosen", rEKi.Anzahl, rEKi.Saldo_neu, "durch Jahres-Endlauf");

                    if (gpv_row == null)
                    {
                        // The closing balance adds the accounts moved in by this year's run to the
                        // non-interest-bearing result of the year-end run.
                        Inv_NewLine(IT2, "alle Konten unverzinslich", rAi.Anzahl + rEKi.Anzahl, rAi.Saldo_neu + rEKi.Saldo_neu,
                            "(Inventar per " + sJEL.ToShortDateString() + " nach Jahres-Endlauf)");
                    }
                    else
                    {
                        Inv_NewLine(IT2, "Konto " + gpv_row["HK_Kapital_NZ"], rAi.Anzahl + rEKi.Anzahl, rAi.Saldo_neu + rEKi.Saldo_neu,
                            "(Inventar per " + sJEL.ToShortDateString() + " nach Jahres-Endlauf)");
                    }

                    PDFDoc.Doc.Add(IT2.Table);
                }

                // The signature lines go in last, after both tables. The document is then closed
                // before it is returned, so callers receive it closed.
                Unterschriften_PDF(PDFDoc, UZeile.Erstellt | UZeile.Geprueft);
                PDFDoc.Close();
                return PDFDoc;
            }
            catch (Exception e)
            {
                // PDFDoc is still null if the constructor failed. Otherwise a partly written
                // document is closed before the error is logged and rethrown.
                if (PDFDoc != null)
                {
                    PDFDoc.Close();
                }

                CU_Logging.Log(U_LogType.LT_Error, "Report Jahres-Inventar", e.Message, e.StackTrace);
                throw new Exception("Report Jahres-Inventar\n" + e.Message);
            }
        }

        /// <summary>
        /// Returns 0 when reports are disabled or the PDF was saved and shown, and -1 when no
        /// document was built. Errors, including a missing permission, reach the caller as an
        /// Exception that carries only the message.
        /// </summary>
        public int CreateReport_Buchung_Monat(long appopt, int jahr, int monat, long gpv_id, bool endlauf)
        {
            if (DisableReports)
            {
                return 0;
            }

            try
            {
                // The permission check runs before any data is loaded. Its "keine Berechtigung"
                // text becomes the message of the rethrown exception.
                if (!CUser.getInstance.Allowed(appopt))
                {
                    throw new Exception("keine Berechtigung");
                }

                // The MKK flag is taken from the global settings rather than from a parameter,
                // unlike in the inventory report.
                var PDFDoc = CreateReport_Buchung_Monat_PDFDoc(jahr, monat, gpv_id, endlauf, GVars.getInstance.IsMKK);
                if (PDFDoc != null)
                {
                    Report_SaveShow_PDF(PDFDoc, true, TRANS_ID);
                    return 0;
                }

                return -1;
            }
            catch (Exception e)
            {
                // Only e.Message is passed on. The inner exception and its stack trace do not
                // reach the caller.
                throw new Exception(e.Message);
            }
        }
    }
}
