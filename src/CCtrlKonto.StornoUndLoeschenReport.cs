/*
 * Builds the PDF accounting reports for cancelling an account closure (Storno) and for deleting
 * accounts, and stores or shows tax-certificate reports. Each PDF builder returns null when
 * DisableReports is set. Otherwise it sets myReportMode and opens a CU_PdfDoc under
 * cCtrlStatistik.PathReportsBuchhaltung. It then fills the document with iTextSharp paragraphs and
 * CU_Pdf_Table tables, appends signature lines through Unterschriften_PDF, and closes it. The int
 * wrappers pass a finished document to Report_SaveShow_PDF and return 0, or -1 when no document
 * was built. Failures are logged and rethrown as a new Exception that carries only the message.
 */
using SBUL_BusinessLogic;
using ZenmeVio;
using SCUser;
using System;
using System.Data;

namespace TelraRa
{
    public partial class CCtrlKonto : CCtrlReport
    {
        #region Storno-Report
        /// <summary>
        /// Builds the Storno report for one account. It combines data from konto with the last row
        /// of GetRepStorno (the cancellation figures) and the last row of GetRepAufloesungenHist
        /// (the closure being cancelled). It returns null only when reports are disabled. Otherwise
        /// it returns a closed document, or throws when either report table has no row for the
        /// account.
        /// </summary>
        public CU_PdfDoc CreateReport_Storno_PDFDoc(CKonto konto)
        {
            if (DisableReports)
                return null;

            try
            {
                // The mode is kept in a field of the class, so it stays set after this method
                // returns, and also after a later step throws.
                myReportMode = ReportMode.RM_AufStorno;
                CCtrlStatistik cCtrlStatistik = CCtrlStatistik.getInstance;
                DataTable storno = CBuLoStatistik.GetRepStorno(konto.Konto_ID);
                if (storno == null || storno.Rows.Count == 0)
                    throw new Exception("Konto nicht in Reporttabelle gefunden");
                // Only the row at the end of the table is used; any earlier rows for the same
                // account are ignored. The same rule applies to hist_row below.
                DataRow storno_row = storno.Rows[storno.Rows.Count - 1];
                DataTable hist = CBuLoStatistik.GetRepAufloesungenHist(konto.Konto_ID);
                if (hist == null || hist.Rows.Count == 0)
                    throw new Exception("Konto nicht in History-Reporttabelle gefunden");
                DataRow hist_row = hist.Rows[hist.Rows.Count - 1];

                CU_Logging.Log(U_LogType.ltINFO, "Report 'Storno' erstellen", string.Empty, string.Empty);
                string konto_nr = konto.KontoNr;
                // File name example: KontoNr 12345, Konto_ID 77 and m_sTemplate "A" give
                // "<PathReportsBuchhaltung>\12345_KID77_AStorno.pdf", so a repeated run for the
                // same account builds the same path.
                string dateiname = $"{cCtrlStatistik.PathReportsBuchhaltung}\\{konto_nr}_KID{konto.Konto_ID}_{m_sTemplate}Storno.pdf";
                string errline = "Sparbuch UL - Stornoreport";
                if (GVars.getInstance.IsMKK)
                    errline = "Sparbuch MKK - Stornoreport";
                string logo = string.Empty;
                // A logo path is passed only when logo printing is on, the configured path is not
                // empty and the file exists. In every other case the document gets an empty
                // string. The nesting means File.Exists is never called with an empty path.
                if (cCtrlStatistik.PrintKundenLogo)
                    if (cCtrlStatistik.KundenLogo.Length > 0)
                        if (System.IO.File.Exists(cCtrlStatistik.KundenLogo))
                            logo = cCtrlStatistik.KundenLogo;
                string ort = CU_GV.KundenOrt;
                var output = new CU_PdfDoc(dateiname, errline, logo, 80.0F, ort,
                    SCUser.CUser.getInstance.WinLogin);

                // Open comes before anything is added to output.Doc, and Close at the end of the
                // method finishes the file. Content is added only between these two calls.
                output.Open();
                // The base font uses the Windows-1252 code page and is not embedded. That code
                // page covers the umlauts and the € sign used in the labels and amounts below.
                iTextSharp.text.pdf.BaseFont bf = iTextSharp.text.pdf.BaseFont.CreateFont(output.BFName, "Cp1252", false);
                iTextSharp.text.Font FSB = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font FSU = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.BOLD | iTextSharp.text.Font.UNDERLINE);
                iTextSharp.text.Font FS = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.NORMAL);
                iTextSharp.text.Font FSV = new iTextSharp.text.Font(bf, 10, iTextSharp.text.Font.NORMAL);
                iTextSharp.text.Font FSVS = new iTextSharp.text.Font(bf, 9, iTextSharp.text.Font.NORMAL);
                output.Doc.Add(new iTextSharp.text.Paragraph(20F, "Kontodaten", FSU));
                string bet;

                output.FontSize = 11;
                output.FontAttr = iTextSharp.text.Font.NORMAL;
                output.PadTop = 5;
                output.PadBottom = 0;
                output.PadLeft = 0;
                output.PadRight = 5;
                output.Border = 0;
                // t0 is the label/value table for the account data. Every AddRow below passes one
                // label and one value, or an empty label for a continuation line.
                CU_Pdf_Table t0 = new CU_Pdf_Table(90F, 0, 10F);
                t0.SetPadding(0, 5, 5, 5);
                t0.AddColumn(1, 0, 10, 0, 0);
                t0.AddColumn(2, 0, 10, 0, 0);

                string konto_nr_alt, konto_nr_pr = string.Empty, konto_nr_zu, vollName;
                // Outside MKK, the account number is shown with the old number appended when
                // ALTEKONTONR is neither blank nor "0". For example, KontoNr "123" with
                // ALTEKONTONR "456" prints "123     (alt:456)". In MKK the row shows MieterNr
                // instead.
                if (!GVars.getInstance.IsMKK)
                {
                    konto_nr_zu = konto.Konto["ALTEKONTONR"].ToString().Trim();
                    if (konto_nr_zu.Length == 0 || konto_nr_zu == "0")
                        konto_nr_pr = konto.KontoNr.Trim();
                    else
                        konto_nr_pr = $"{konto.KontoNr.Trim()}     (alt:{konto_nr_zu})";
                    t0.AddRow(new string[] { "Kontonummer", konto_nr_pr });
                }
                else
                {
                    konto_nr_alt = konto.Konto["MieterNr"].ToString().Trim();
                    t0.AddRow(new string[] { "Mieternummer", konto_nr_alt });
                }

                // Both extra rows need the client-management feature and the NummernZusatz
                // setting. Each row is also added only when its column is not DBNull and is not
                // blank after trimming.
                if (CCustomerCtrl.getInstance.HasFeature(EU_RTCode.rtcMandantenverwaltung) && GVars.getInstance.NummernZusatz)
                {
                    string nrzus = "";
                    if (konto.Konto["NR_ZUSATZ"] != DBNull.Value)
                        nrzus = konto.Konto["NR_ZUSATZ"].ToString().Trim();
                    if (nrzus.Length > 0)
                        t0.AddRow(new string[] { "Zusatz:", nrzus });
                    string aktnm = "";
                    if (konto.Konto["AKTIONS_NAME"] != DBNull.Value)
                        aktnm = konto.Konto["AKTIONS_NAME"].ToString().Trim();
                    if (aktnm.Length > 0)
                        t0.AddRow(new string[] { "Aktion:", aktnm });
                }

                // The name row holds first name, last name, five spaces and then NAMENSERW, each
                // trimmed; a NAMENSERW of DBNull prints as an empty string.
                t0.AddRow(new string[] { "Name", $"{konto.Vorname.Trim()} {konto.Name.Trim()}     " +
                    $"{konto.Person["NAMENSERW"].ToString().Trim()}" });

                // The second holder is listed only when PERSON_ID2 is neither DBNull nor an empty
                // string. Any failure, such as a non-numeric id in Convert.ToInt64 or an error
                // inside ReadPerson, is swallowed, and the report goes on without the row. The
                // empty label places the line directly under "Name".
                if (konto.Konto["PERSON_ID2"] != DBNull.Value)
                {
                    if (konto.Konto["PERSON_ID2"].ToString().Length > 0)
                    {
                        try
                        {
                            DataTable PER2 = CBuloKonto.ReadPerson(Convert.ToInt64(konto.Konto["PERSON_ID2"]), "");
                            if (PER2 != null && PER2.Rows.Count > 0)
                            {
                                t0.AddRow(new string[] { "", PER2.Rows[0]["VORNAME"].ToString().Trim() + " " +
                                    PER2.Rows[0]["NAME"].ToString().Trim() + "     " + PER2.Rows[0]["NAMENSERW"].ToString().Trim() });
                            }
                        }
                        catch
                        {
                            ; // Person2 ist ungültigerweise im Konto eingetragen -> hier ignorieren
                        }
                    }
                }

                // Only the label differs between the two branches ("Produktvariante" or
                // "Kontoart"). The value is the same in both: the GPV display name followed by its
                // technical name in parentheses.
                if (!GVars.getInstance.IsMKK)
                {
                    t0.AddRow(new string[] { "Produktvariante",
                    $"{CCtrlStD.GetGPVNamefromTechName(konto.GPV["TechName"].ToString().Trim())} " +
                    $"({konto.GPV["TechName"].ToString().Trim()})" });
                }
                else
                {
                    t0.AddRow(new string[] { "Kontoart",
                    $"{CCtrlStD.GetGPVNamefromTechName(konto.GPV["TechName"].ToString().Trim())} " +
                    $"({konto.GPV["TechName"].ToString().Trim()})" });
                }

                // The federal state row exists only outside MKK. The country name is appended in
                // parentheses only when both LAND_KZ and ISO_LAENDER_CODE differ from "004" and
                // LAND is not empty.
                if (!GVars.getInstance.IsMKK)
                {
                    vollName = $"{CBuLoStD.BLANDGetName(konto.Person["BLAND_ID"].ToString())}";
                    if (konto.Person["LAND_KZ"].ToString() != "004" && konto.Person["ISO_LAENDER_CODE"].ToString() != "004")
                        if (konto.Person["LAND"].ToString().Length > 0)
                            vollName += $" ({konto.Person["LAND"].ToString()})";
                    t0.AddRow(new string[] { "Bundesland", vollName });
                }
                // The closure date and user come from hist_row, and the cancellation date and user
                // from storno_row. The dates use DateTime.ToString(), so their format follows the
                // current thread culture.
                t0.AddRow(new string[] { "Auflösungsdatum", Convert.ToDateTime(hist_row["ValidSince"]).ToString() });
                t0.AddRow(new string[] { "Aufgelöst durch", hist_row["ChangedBy"].ToString() });
                t0.AddRow(new string[] { "Stornodatum", Convert.ToDateTime(storno_row["ValidSince"]).ToString() });
                t0.AddRow(new string[] { "Storniert durch", storno_row["ChangedBy"].ToString() });

                output.Doc.Add(t0.Table);

                // Buchungsauftrag
                bet = "Buchungsauftrag";
                // The booking section follows: an optional note, then table t with one line per
                // booking and a small remark line under each.
                output.Doc.Add(new iTextSharp.text.Paragraph(20F, bet, FSU));
                // ggf Hinweis auf Aufwandsdatei, die gelöscht werden soll!
                if (CCustomerCtrl.getInstance.HasFeature(EU_RTCode.rtcZinsaufwand) && GVars.getInstance.Ertragsdatei && Convert.ToBoolean(konto.Konto["Ertragsdatei"]))
                {
                    bet = "Bestandskunde - Zinsaufwand aus Ertragsdatei löschen!";
                    output.Doc.Add(new iTextSharp.text.Paragraph(20F, bet, FSB));
                    bet = "Es werden keine Steuern ausgewiesen.";
                    output.Doc.Add(new iTextSharp.text.Paragraph(20F, bet, FSVS));
                }

                // The technical account names come from the first row of GetWUzuKontoID. For trust
                // accounts SK_Treu is used, otherwise SK_Echt. When that table is null or empty,
                // all five names stay empty strings.
                string sk_techname = string.Empty, hk_zins = string.Empty, astTech = string.Empty, soliTech = string.Empty, kistTech = string.Empty;
                DataTable WUTech = GetWUzuKontoID(konto.Konto_ID);
                bool treuhand = CBuloKonto.IsTreuhandkonto(konto.Konto_ID);
                if (WUTech != null && WUTech.Rows.Count > 0)
                {
                    if (treuhand)
                        sk_techname = WUTech.Rows[0]["SK_Treu"].ToString();
                    else
                        sk_techname = WUTech.Rows[0]["SK_Echt"].ToString();
                    hk_zins = WUTech.Rows[0]["HK_Zins"].ToString();
                    astTech = WUTech.Rows[0]["HK_AgSt"].ToString();
                    soliTech = WUTech.Rows[0]["HK_Soli"].ToString();
                    kistTech = WUTech.Rows[0]["HK_KiSt"].ToString();
                }

                string skTech = "", zsTech = "";
                // ksKonto is simply IsMKK. For MKK the capital, interest and tax accounts are
                // taken from the WUTech names above. Otherwise they come from the GPV row and the
                // AGST, SOLI and KIST rows of the account.
                bool ksKonto = GVars.getInstance.IsMKK ? true : false;
                if (ksKonto)
                {
                    skTech = sk_techname;
                    zsTech = hk_zins;
                }
                else
                {
                    skTech = konto.GPV["HK_Kapital_Z"].ToString();
                    zsTech = konto.GPV["HK_Zinsaufwand"].ToString();
                }
                // t is the booking table. Each booking line holds the account, "Soll" or "Haben",
                // the amount, the currency and "Storno".
                CU_Pdf_Table t = new CU_Pdf_Table(90F, 1, 20F);
                t.AddColumn(3, 0, 10, 0, 0);
                t.AddColumn(1, 0, 10, 0, 0);
                t.AddColumn(1.5f, 2, 10, 0, 0);
                t.AddColumn(0.5f, 0, 10, 0, 0);
                t.AddColumn(2, 0, 10, 0, 0);
                t.SetPadding(5, 2, 5, 5);
                // Background and padding are set before the rows they should affect and changed
                // right after. So only the header row is gray. Each booking line uses bottom
                // padding 0, and its remark line uses bottom padding 10 to close the group.
                t.Background = iTextSharp.text.Color.LIGHT_GRAY;
                t.AddRow(new string[] { "Konto", "", "Wert", "WE" }, 10, 1, 0);
                t.Background = iTextSharp.text.Color.WHITE;
                t.SetPadding(5, 5, 5, 0);
                // For accounts that are not Eigenkapital, the capital line uses skTech and a
                // remark that depends on MKK. For Eigenkapital accounts it reads "Konto " plus
                // HK_Kapital_NZ_Aufwand, with nothing appended when that value is null. In both
                // cases Saldo_alt is printed with its sign, while the other amounts in this table
                // go through Math.Abs.
                if (!Convert.ToBoolean(konto.Konto[EU_KontoField.Eigenkapital.ToString()]))
                {
                    t.AddRow(new string[] { skTech, "Soll", string.Format("{0}",
                    CU_GV.ToCurrency(Convert.ToDecimal(storno_row["Saldo_alt"]))), "€", "Storno" });
                    t.SetPadding(5, 0, 5, 10);
                    if (GVars.getInstance.IsMKK)
                        t.AddRow(new[] { "(Kapitalsammelkonto)" }, 8, 0, 0);
                    else
                        t.AddRow(new[] { "(Kapitalbetrag verzinslich)" }, 8, 0, 0);
                }
                else
                {
                    t.AddRow(new string[] { "Konto "+ konto.GPV["HK_Kapital_NZ_Aufwand"]?.ToString(), "Soll", string.Format("{0}", 
                        CU_GV.ToCurrency(Convert.ToDecimal(storno_row["Saldo_alt"]))), "€", "Storno" });
                    t.SetPadding(5, 0, 5, 10);
                    t.AddRow(new[] { "(Kapitalsammelkonto, nichtverz. AO-Aufwand)" }, 8, 0, 0);
                }

                t.SetPadding(5, 5, 5, 0);
                // The interest expense is always listed as a Soll line with its absolute value,
                // including when it is zero.
                t.AddRow(new string[] { zsTech, "Soll", string.Format("{0}",
                    CU_GV.ToCurrency(Math.Abs(Convert.ToDecimal(storno_row["Zinsaufwand"])))), "€", "Storno" });
                t.SetPadding(5, 0, 5, 10);
                t.AddRow(new[] { "(Zinsaufwand)" }, 8, 0, 0);
                // The AO interest line appears only for Eigenkapital accounts when the
                // AOAufwandVerzinsung setting is on.
                if (Convert.ToBoolean(konto.Konto["Eigenkapital"]) &&
                    GVars.getInstance.AOAufwandVerzinsung)
                {
                    t.SetPadding(5, 5, 5, 0);
                    t.AddRow(new string[] { konto.GPV["HK_AOZinsaufwand"].ToString(), "Soll", string.Format("{0}",
                    CU_GV.ToCurrency(Math.Abs(Convert.ToDecimal(storno_row["AOZinsaufwand"])))), "€", "Storno" });
                    t.SetPadding(5, 0, 5, 10);
                    t.AddRow(new[] { "(AO-Zinsaufwand)" }, 8, 0, 0);
                }
                // wert1 holds the withheld withholding tax (AGST) and wert2 the credited part
                // (AGST_G), both as absolute values. The same pair of variables is reused for each
                // tax type below.
                decimal wert1 = Math.Abs(Convert.ToDecimal(storno_row["AGST"]));
                decimal wert2 = Math.Abs(Convert.ToDecimal(storno_row["AGST_G"]));
                string sk, bem;
                // For MKK, the deduction account and the credit account are the same name, so the
                // sk == bem test below always holds there. Outside MKK they come from the
                // HK_Steuerabzug and HK_Gutschrift columns of konto.AGST.
                if (ksKonto)
                {
                    sk = astTech;
                    bem = astTech;
                }
                else
                {
                    sk = konto.AGST["HK_Steuerabzug"].ToString();
                    bem = konto.AGST["HK_Gutschrift"].ToString();
                }

                string bemerkung = "(abzuführende Abgeltungssteuer)";
                string bemerkung2 = "(Gutschrift Abgeltungssteuer)";
                string ss = "Haben";
                // When tax withholding is enabled and both accounts are the same, a single net
                // line is printed. For example, wert1 30.00 and wert2 12.50 give Haben 17.50
                // "(abzuführende Abgeltungssteuer)". Wert1 10.00 and wert2 25.00 give Soll 15.00
                // with the credit remark. Equal values give a Haben line of 0.00.
                if (CCustomerCtrl.getInstance.HasFeature(EU_RTCode.rtcSteuerEinbehalt) && sk == bem)
                {
                    if (wert2 > wert1)
                    {
                        sk = bem;
                        bemerkung = bemerkung2;
                        ss = "Soll";
                    }
                    wert1 = Math.Abs(wert2 - wert1);
                    t.SetPadding(5, 5, 5, 0);
                    t.AddRow(new string[] { sk, ss, string.Format("{0}", CU_GV.ToCurrency(wert1)), "€", "Storno" });
                    t.SetPadding(5, 0, 5, 10);
                    t.AddRow(new string[] { bemerkung }, 8, 0, 0);
                }
                else
                {
                    t.SetPadding(5, 5, 5, 0);
                    t.AddRow(new string[] { sk, "Haben", string.Format("{0}", CU_GV.ToCurrency(wert1)), "€", "Storno"});
                    t.SetPadding(5, 0, 5, 10);
                    t.AddRow(new string[] { bemerkung }, 8, 0, 0);
                    if (CCustomerCtrl.getInstance.HasFeature(EU_RTCode.rtcSteuerEinbehalt) && wert2 >= 0.01m)
                    {
                        t.SetPadding(5, 5, 5, 0);
                        t.AddRow(new string[] { bem, "Soll", string.Format("{0}", CU_GV.ToCurrency(wert2)), "€", "Storno" });
                        t.SetPadding(5, 0, 5, 10);
                        t.AddRow(new string[] { bemerkung2 }, 8, 0, 0);
                    }
                }
                // The solidarity surcharge follows the same rules as the withholding tax above,
                // using SOLI, SOLI_G and the SOLI account row.
                wert1 = Math.Abs(Convert.ToDecimal(storno_row["SOLI"]));
                wert2 = Math.Abs(Convert.ToDecimal(storno_row["SOLI_G"]));
                if (ksKonto)
                {
                    sk = soliTech;
                    bem = soliTech;
                }
                else
                {
                    sk = konto.SOLI["HK_Steuerabzug"].ToString();
                    bem = konto.SOLI["HK_Gutschrift"].ToString();
                }
                bemerkung = "(abzuführender Solidaritätszuschlag)";
                bemerkung2 = "(Gutschrift Solidaritätszuschlag)";
                ss = "Haben";
                if (CCustomerCtrl.getInstance.HasFeature(EU_RTCode.rtcSteuerEinbehalt) && sk == bem)
                {
                    if (wert2 > wert1)
                    {
                        sk = bem;
                        bemerkung = bemerkung2;
                        ss = "Soll";
                    }
                    wert1 = Math.Abs(wert2 - wert1);
                    t.SetPadding(5, 5, 5, 0);
                    t.AddRow(new string[] { sk, ss, string.Format("{0}", CU_GV.ToCurrency(wert1)), "€", "Storno" });
                    t.SetPadding(5, 0, 5, 10);
                    t.AddRow(new string[] { bemerkung }, 8, 0, 0);
                }
                else
                {
                    t.SetPadding(5, 5, 5, 0);
                    t.AddRow(new string[] { sk, "Haben", string.Format("{0}", CU_GV.ToCurrency(wert1)), "€", "Storno" });
                    t.SetPadding(5, 0, 5, 10);
                    t.AddRow(new string[] { bemerkung }, 8, 0, 0);
                    if (CCustomerCtrl.getInstance.HasFeature(EU_RTCode.rtcSteuerEinbehalt) && wert2 >= 0.01m)
                    {
                        t.SetPadding(5, 5, 5, 0);
                        t.AddRow(new string[] { bem, "Soll", string.Format("{0}", CU_GV.ToCurrency(wert2)), "€", "Storno" });
                        t.SetPadding(5, 0, 5, 10);
                        t.AddRow(new string[] { bemerkung2 }, 8, 0, 0);
                    }
                }
                // Church tax appears only with the feature. All amounts are passed through
                // CU_DCF.K_Runde. wert1 is the withheld total, and wert1a and wert1b are its two
                // stored parts (KIST_1, KIST_2). wert2 is the credit, which has no stored parts
                // and is split below.
                if (CCustomerCtrl.getInstance.HasFeature(EU_RTCode.rtcKirchensteuer))
                {
                    wert1 =  CU_DCF.K_Runde(Math.Abs(Convert.ToDecimal(storno_row["KIST"])));
                    decimal wert1a = CU_DCF.K_Runde(Math.Abs(Convert.ToDecimal(storno_row["KIST_1"])));
                    decimal wert1b = CU_DCF.K_Runde(Math.Abs(Convert.ToDecimal(storno_row["KIST_2"])));
                    wert2 = CU_DCF.K_Runde(Math.Abs(Convert.ToDecimal(storno_row["KIST_G"])));
                    decimal wert2a = 0.0m;
                    decimal wert2b = 0.0m;
                    // The credit is split only when it is at least 0.01. If KonfSplit returns
                    // parts whose sum differs from the total, the second part takes the
                    // difference. For example, 10.01 split as 5.00 + 5.00 leaves wert2b at 5.01.
                    if (wert2 >= 0.01m)
                    {
                        CCtrlStatistik.getInstance.KonfSplit(konto.Konto, wert2, ref wert2a, ref wert2b);
                        if (wert2a + wert2b != wert2) //  Rundungsfehler!
                        {
                            wert2b = wert2 - wert2a;
                        }
                    }
                    if (ksKonto)
                    {
                        sk = kistTech;
                        bem = kistTech;
                    }
                    else
                    {
                        sk = konto.KIST["HK_Steuerabzug"].ToString();
                        bem = konto.KIST["HK_Gutschrift"].ToString();
                    }
                    bemerkung = "(abzuführende Kirchensteuer)";
                    bemerkung2 = "(Gutschrift Kirchensteuer)";
                    ss = "Haben";
                    string Konf1 = string.Empty, Konf2 = string.Empty;
                    // Konf1 and Konf2 are the labels of the split lines. With UseKistam they come
                    // from GetKiStAM for each holder on the closure date hist_row["Datum"]; the
                    // second is read only when PERSON_ID2 is set and greater than 0. Otherwise
                    // both come from the two confession ids of the first holder's person row, and
                    // each stays empty when its id is DBNull.
                    if (GVars.getInstance.UseKistam)
                    {
                        DateTime vDatum = Convert.ToDateTime(hist_row["Datum"]);
                        Konf1 = GetKiStAM(konto.Person_ID, vDatum);
                        if (konto.Konto["PERSON_ID2"] != DBNull.Value && Convert.ToInt64(konto.Konto["PERSON_ID2"]) > 0)
                        {
                            Konf2 = GetKiStAM(konto.Person_ID2, vDatum);
                        }
                    }
                    else
                    {
                        if (konto.Person["fkKONFESSION_ID_1"] != DBNull.Value)
                            Konf1 = CBuLoStD.KONFESSIONGetName(Convert.ToInt64(konto.Person["fkKONFESSION_ID_1"]));
                        if (konto.Person["fkKONFESSION_ID_2"] != DBNull.Value)
                            Konf2 = CBuLoStD.KONFESSIONGetName(Convert.ToInt64(konto.Person["fkKONFESSION_ID_2"]));
                    }

                    // Same accounts: unlike the two taxes above, the church tax is netted here
                    // even without the withholding feature. The feature only decides whether a
                    // larger credit turns the net line into a Soll line with the credit remark.
                    if (sk == bem)
                    {
                        if (CCustomerCtrl.getInstance.HasFeature(EU_RTCode.rtcSteuerEinbehalt) && wert2 > wert1)
                        {
                            sk = bem;
                            bemerkung = bemerkung2;
                            ss = "Soll";
                        }
                        decimal wert = Math.Abs(wert2 - wert1);
                        t.SetPadding(5, 5, 5, 0);
                        t.AddRow(new string[] { sk, ss, string.Format("{0}", CU_GV.ToCurrency(wert)), "€", "Storno" });
                        // A non-zero amount leaves no bottom padding, so the "davon:" rows follow
                        // directly. A zero amount gets 5 instead.
                        if (wert > 0) t.SetPadding(5, 0, 5, 0); else t.SetPadding(5, 0, 5, 5);
                        t.AddRow(new string[] { bemerkung }, 8, 0, 0);
                        // aufsplitten im Rueckgabewert vorhanden (KIST_x)
                        if (wert >= 0.01M && ss == "Haben")
                        {
                            decimal wert1a_ = Math.Abs(wert2a - wert1a);
                            decimal wert1b_ = Math.Abs(wert2b - wert1b);
                            if (wert1a_ == 0 && wert1b_ == 0) wert1a_ = wert;
                            t.AddRow(new string[] { "davon:" }, 8f, 0, 0);
                            // The left padding of the first column indents the split rows. It
                            // stays at 30 for all later rows until it is reset after this block.
                            t.Columns[0].PadLeft = 30;
                            if (wert1a_ >= 0.01M)
                            {
                                t.AddRow(new string[] { Konf1, "Haben", string.Format("{0}", CU_GV.ToCurrency(wert1a_)), "€", "Storno" }, 8f, 0, 0);
                            }
                            if (wert1b_ >= 0.01M)
                            {
                                t.AddRow(new string[] { Konf2, "Haben", string.Format("{0}", CU_GV.ToCurrency(wert1b_)), "€", "Storno" }, 8f, 0, 0);
                            }
                        }
                    }
                    else  // Gutschrift und Steuerabzug sind unterschiedlich
                    {
                        // Different accounts: the withheld total is booked as Haben with its own
                        // split. A credit line and its split follow only when the withholding
                        // feature is on and the credit is at least 0.01.
                        t.SetPadding(5, 5, 5, 0);
                        t.AddRow(new string[] { sk, "Haben", string.Format("{0}", CU_GV.ToCurrency(wert1)), "€", "Storno" });
                        if (wert1 > 0) t.SetPadding(5, 0, 5, 0); else t.SetPadding(5, 0, 5, 5);
                        t.AddRow(new string[] { bemerkung }, 8, 0, 0);
                        // aufsplitten im Rueckgabewert vorhanden (KIST_x)
                        if (wert1 >= 0.01M)
                        {
                            // With no stored parts, the whole withheld amount is shown under
                            // Konf1.
                            if (wert1a == 0 && wert1b == 0) wert1a = wert1;
                            t.AddRow(new string[] { "davon:" }, 8f, 0, 0);
                            t.Columns[0].PadLeft = 30;
                            if (wert1a >= 0.01M)
                            {
                                t.AddRow(new string[] { Konf1, "Haben", string.Format("{0}", CU_GV.ToCurrency(wert1a)), "€", "Storno" }, 8f, 0, 0);
                            }
                            if (wert1b >= 0.01M)
                            {
                                t.AddRow(new string[] { Konf2, "Haben", string.Format("{0}", CU_GV.ToCurrency(wert1b)), "€", "Storno" }, 8f, 0, 0);
                            }
                        }
                        if (CCustomerCtrl.getInstance.HasFeature(EU_RTCode.rtcSteuerEinbehalt) && wert2 >= 0.01M)
                        {
                            // In the same way, with no split from KonfSplit the whole credit is
                            // shown under Konf1.
                            if (wert2a == 0 && wert2b == 0) wert2a = wert2;
                            t.SetPadding(5, 5, 5, 0);
                            t.AddRow(new string[] { bem, "Soll", string.Format("{0}", CU_GV.ToCurrency(wert2)), "€", "Storno" });
                            t.SetPadding(5, 0, 5, 0);
                            t.AddRow(new string[] { bemerkung2 }, 8, 0, 0);
                            t.AddRow(new string[] { "davon:" }, 8f, 0, 0);
                            t.Columns[0].PadLeft = 30;
                            if (wert2a >= 0.01M)
                            {
                                t.AddRow(new string[] { Konf1, "Haben", string.Format("{0}", CU_GV.ToCurrency(wert2a)), "€", "Storno" }, 8f, 0, 0);
                            }
                            if (wert2b >= 0.01M)
                            {
                                t.AddRow(new string[] { Konf2, "Haben", string.Format("{0}", CU_GV.ToCurrency(wert2b)), "€", "Storno" }, 8f, 0, 0);
                            }
                        }
                    }
                }
                // This undoes the indentation that a church tax split may have left, so the payout
                // row starts at the normal margin.
                t.Columns[0].PadLeft = 0; // restore
                t.SetPadding(5, 10, 5, 0);
                // The payout amount is the absolute NACHTRAGS_BETRAG of the last row in
                // konto.Nachtraege. An empty table makes the index -1, which throws and ends in
                // the outer catch.
                wert1 = Math.Abs(Convert.ToDecimal(konto.Nachtraege.Rows[konto.Nachtraege.Rows.Count - 1]["NACHTRAGS_BETRAG"]));
                bet = $"{CU_GV.ToCurrency(wert1)}";
                t.AddRow(new string[] { "Auszahlungsbetrag", "", bet, "€", "Storno" }, 11, 0, 0);
                output.Doc.Add(t.Table);
                // An empty paragraph with 40-point leading leaves space between the table and the
                // signature block.
                output.Doc.Add(new iTextSharp.text.Paragraph(40F, " "));

                // The Storno report gets three signature lines: created, booked and checked.
                cCtrlStatistik.Unterschriften_PDF(output, UZeile.Erstellt | UZeile.Gebucht | UZeile.Geprueft);
                output.Close();
                return output;
            }
            catch (Exception ex)
            {
                // Any failure in building the report is logged with its stack trace. No document
                // is returned; the caller gets a new Exception with the original message only.
                CU_Logging.Log(U_LogType.ltERROR, "Report Storno", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
        }
        #endregion

        #region Loeschen-Report
        /// <summary>
        /// Wrapper for the deletion report. It returns 0 when reports are disabled, and also after
        /// the document has been handed to Report_SaveShow_PDF with transID. It returns -1 when the
        /// builder returned null, which happens for a null or empty konten table.
        /// </summary>
        public int CreateReport_Loeschen(DataTable konten, long transID, decimal saldo, int anz_kts,
                                int anz_nts, int anz_pers, int anz_pers_ohneKonto)
        {
            if (DisableReports)
                return 0;
            else
            {
                try
                {
                    CU_PdfDoc doc = CreateReport_Loeschen_PDFDoc(konten, transID, saldo, anz_kts,
                                    anz_nts, anz_pers, anz_pers_ohneKonto);
                    if (doc != null)
                    {
                        Report_SaveShow_PDF(doc, true, transID);
                        return 0;
                    }
                    else
                        return -1;
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds the deletion report from a table of deleted accounts and the counts the caller
        /// passes in. The summary does not recount konten; anz_kts, anz_nts, anz_pers and summe are
        /// printed exactly as given. It returns null when reports are disabled or konten has no
        /// rows.
        /// </summary>
        public CU_PdfDoc CreateReport_Loeschen_PDFDoc(DataTable konten, long transID, decimal summe,
                                int anz_kts, int anz_nts, int anz_pers, int anz_pers_ohneKonto)
        {
            if (DisableReports)
                return null;

            try
            {
                if (konten == null || konten.Rows.Count <= 0)
                    return null;

                CU_Logging.Log(U_LogType.ltINFO, "Report 'Loeschen' erstellen", string.Empty, string.Empty);
                myReportMode = ReportMode.RM_Loeschen;
                CCtrlStatistik cCtrlStatistik = CCtrlStatistik.getInstance;
                DateTime heute = CU_GV.Now;
                // The file name uses the transaction id and the current time, for example
                // "KDel_TID42_<DateForFilename(now)>.pdf" for transID 42. Two runs for the same
                // transaction can therefore produce different files.
                string dateiname = $"{cCtrlStatistik.PathReportsBuchhaltung}\\KDel_TID{transID}_{CU_GV.DateForFilename(heute)}.pdf";
                string errline = CU_GV.KundenName + " - Report Kontolöschung";
                string logo = string.Empty;
                if (cCtrlStatistik.PrintKundenLogo)
                    if (cCtrlStatistik.KundenLogo.Length > 0)
                        if (System.IO.File.Exists(cCtrlStatistik.KundenLogo))
                            logo = cCtrlStatistik.KundenLogo;
                string ort = CU_GV.KundenOrt;
                var output = new CU_PdfDoc(dateiname, errline, logo, 80.0F, ort,
                    SCUser.CUser.getInstance.WinLogin);

                output.Open();
                iTextSharp.text.pdf.BaseFont bf = iTextSharp.text.pdf.BaseFont.CreateFont(output.BFName, "Cp1252", false);
                iTextSharp.text.Font FSB = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font FSU = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.BOLD | iTextSharp.text.Font.UNDERLINE);
                iTextSharp.text.Font FS = new iTextSharp.text.Font(bf, 11, iTextSharp.text.Font.NORMAL);
                iTextSharp.text.Font FSV = new iTextSharp.text.Font(bf, 10, iTextSharp.text.Font.NORMAL);
                output.Doc.Add(new iTextSharp.text.Paragraph(20F, "Löschen von Sparkonten", FSU));
                string bet;

                output.FontSize = 11;
                output.FontAttr = iTextSharp.text.Font.NORMAL;
                output.PadTop = 5;
                output.PadBottom = 0;
                output.PadLeft = 0;
                output.PadRight = 5;
                output.Border = 0;
                // t0 is the six-column summary. Rows with fewer texts fill only the leading
                // columns. The total balance is printed with decimal.ToString(), not with
                // CU_GV.ToCurrency as in the Storno report.
                CU_Pdf_Table t0 = new CU_Pdf_Table(100F, 0, 10F);
                t0.SetPadding(5, 2, 5, 5);
                t0.AddColumn(1.7f, 0, 10, 0, 0);
                t0.AddColumn(1, 2, 10, 0, 0);
                t0.AddColumn(2, 0, 10, 0, 0);
                t0.AddColumn(1.3f, 0, 10, 0, 0);
                t0.AddColumn(1, 2, 10, 0, 0);
                t0.AddColumn(0.5f, 0, 10, 0, 0);
                t0.AddRow(new string[] { "Ausgeführt von", "", SCUser.CUser.getInstance.WinLogin });
                t0.AddRow(new string[] { "Es wurden gelöscht:" });
                t0.AddRow(new string[] { "Konten", anz_kts.ToString(), "", "Gesamt-Saldo", summe.ToString(), "EUR" }, 
                    10, 0, 0);
                t0.AddRow(new string[] { "Personen", anz_pers.ToString() }, 10, 0, 0);
                t0.AddRow(new string[] { "Nachträge", anz_nts.ToString() }, 10, 0, 0);
                // The count of persons without an account is listed only when it is above zero.
                if (anz_pers_ohneKonto > 0)
                    t0.AddRow(new string[] { "Personen ohne Konto", anz_pers_ohneKonto.ToString() }, 10, 0, 0);
                output.Doc.Add(t0.Table);
                if (konten != null && konten.Rows.Count > 0)
                {
                    bet = "Details:";
                    output.Doc.Add(new iTextSharp.text.Paragraph(20F, bet, FSV));
                    // The detail table has one row per deleted account: KONTONR, NR_ZUSATZ, the
                    // holder, the GPV technical name and SALDO as its raw string. A DBNull GPV_ID
                    // makes Convert.ToInt64 throw, which ends in the outer catch.
                    CU_Pdf_Table t = new CU_Pdf_Table(100F, 1, 20F);
                    t.AddColumn(1.0f, 0, 10, 0, 0);
                    t.AddColumn(0.5f, 0, 10, 0, 0);
                    t.AddColumn(2.5f, 0, 10, 0, 0);
                    t.AddColumn(1.5f, 0, 10, 0, 0);
                    t.AddColumn(1.5f, 2, 10, 0, 0);
                    t.AddColumn(0.5f, 0, 10, 0, 0);
                    t.SetPadding(5, 2, 5, 5);
                    t.Background = iTextSharp.text.Color.LIGHT_GRAY;
                    t.AddRow(new string[] { "KontoNr.", "", "Inhaber", "GPV", "Saldo", "WE" }, 10, 1, 8);
                    t.Background = iTextSharp.text.Color.WHITE;

                    string kontoNr, nrZusatz, inh, gpv, saldo;
                    foreach (DataRow row in konten.Rows)
                    {
                        kontoNr = row["KONTONR"].ToString();
                        nrZusatz = row["NR_ZUSATZ"].ToString();
                        inh = string.Empty;
                        gpv = CBuLoStD.GetTechNamefromGPVID(Convert.ToInt64(row["GPV_ID"]));
                        saldo = row["SALDO"].ToString();
                        // The holder column is optional in the input table. Without it, the holder
                        // cell stays empty for every row.
                        if (konten.Columns.Contains("Inhaber"))
                            inh = row["Inhaber"].ToString();
                        t.AddRow(new string[] { kontoNr, nrZusatz, inh, gpv, saldo, "EUR" }, 10, 0, 0);
                    }
                    output.Doc.Add(t.Table);
                }
                else if (anz_pers_ohneKonto > 0)
                {
                    bet = "Es wurden gelöscht:";
                    output.Doc.Add(new iTextSharp.text.Paragraph(20F, bet, FSV));
                    bet = $"{anz_pers_ohneKonto} Person{(anz_pers_ohneKonto == 1 ? "" : "en")} ohne Konto";
                    output.Doc.Add(new iTextSharp.text.Paragraph(20F, bet, FSV));
                }
                // The deletion report gets only the created and checked signature lines; unlike
                // the Storno report, there is no booked line.
                cCtrlStatistik.Unterschriften_PDF(output, UZeile.Erstellt | UZeile.Geprueft);
                output.Close();
                return output;
            }
            catch (Exception ex)
            {
                // This follows the same rule as the Storno report: log with stack trace, then
                // rethrow with only the message.
                CU_Logging.Log(U_LogType.ltERROR, "Report Konten löschen", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
        }
        #endregion

        #region Steuerbescheinigungen
        /// <summary>
        /// Builds the tax certificate for stbID and saves it in the database. A DBC_Steuerbesch
        /// loaded from the id is passed to the PDF builder. The document's MemStream bytes are then
        /// handed to DBUpdateSteuerBesch, and that call's result is returned. DisableReports is not
        /// checked here. If the builder returns null, reading MemStream throws and the error is
        /// logged and rethrown.
        /// </summary>
        public bool AddReports_Steuerbesch(long stbID)
        {
            System.Data.Common.DbConnection Connection = null;

            try
            {
                DBC_Steuerbesch stb = new DBC_Steuerbesch(stbID);
                CU_PdfDoc doc = CreateReport_Steuerbesch_PDFDoc(stb);
                byte[] FileAsBytes = doc.MemStream.ToArray();
                return CU_DBAccess.getInstance.DBUpdateSteuerBesch(FileAsBytes, stbID);
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.ltERROR, "AddReports_Steuerbesch", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
            finally
            {
                CU_DBAccess.getInstance.DBClose(Connection);
            }
        }

        /// <summary>
        /// Wrapper for the tax certificate report. It returns 0 when reports are disabled or after
        /// save/show, and -1 when the builder returned null. Unlike the deletion wrapper, it passes
        /// the TRANS_ID field to Report_SaveShow_PDF rather than a parameter.
        /// </summary>
        public int CreateReport_Steuerbesch(long steuerbesch_id)
        {
            if (DisableReports)
                return 0;
            else
            {
                try
                {
                    CU_PdfDoc doc = CreateReport_Steuerbesch_PDFDoc(steuerbesch_id);
                    if (doc != null)
                    {
                        Report_SaveShow_PDF(doc, true, TRANS_ID);
                        return 0;
                    }
                    else
                        return -1;
                }
                catch (Exception ex)
                {
                    // The rethrown exception keeps only the message; no logging happens in this
                    // wrapper itself.
                    throw new Exception(ex.Message);
                }
            }
        }
        #endregion
    }
}
