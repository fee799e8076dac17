/*
 * Builds the account-closure booking report as a PDF and offers a wrapper that creates and saves
 * the capture report. CreateReport_Buchung_PDFDoc reads a single report row for the account and
 * builds the document in order: the account data table, then the booking table, then the transfer
 * details and the signature lines. The booking table holds the capital and interest-expense
 * debits, then the withholding-tax, solidarity-surcharge and church-tax rows, then the payout
 * amount. Which rows appear depends on several HasFeature checks and GVars flags, and on whether
 * the account's Eigenkapital flag is set. CreateReport_Erfassung hands a document from
 * CreateReport_Erfassung_PDFDoc to Report_SaveShow_PDF and maps the outcome to 0 or -1.
 */
using System;
using System.Data;
using System.Diagnostics;
using SBUL_BusinessLogic;
using iTextSharp.text;
using iTextSharp.text.pdf;
using ZenmeVio;
using SCUser;

namespace TelraRa
{
    /// <summary>
    /// Datenbereitstellung für Kontoerfassung
    /// </summary>
    public partial class CCtrlKonto : CCtrlReport
    {
        /// <summary>
        /// Buchungsreport Kontoauflösung als PDF-Dokument erzeugen
        /// </summary>
        public CU_PdfDoc CreateReport_Buchung_PDFDoc(CKonto konto)
        {
            // When reports are disabled, no file is created and the caller receives null instead
            // of a document.
            if (DisableReports)
                return null;

            // Every failure below ends in the catch at the end, which logs it and rethrows only
            // the message.
            try
            {
                CU_Logging.Log(U_LogType.Information, "Report 'Buchung' erstellen");
                // Stores the report kind in the shared myReportMode field before anything is
                // built; the value stays set after this method returns.
                myReportMode = ReportMode.RM_AufBuchung;
                CCtrlStatistik CS = CCtrlStatistik.getInstance;

                // Null means the account is missing from the report source. An empty but non-null
                // table passes this check and then fails at Rows[0], which ends in the outer
                // catch.
                DataTable tab = CBuLoStatistik.GetRepAufloesung(konto.Konto_ID);
                if (tab == null)
                    throw new System.Exception("Konto nicht in Reporttabelle gefunden");

                // All booked amounts below (Saldo_alt, Zinsaufwand, AOZinsaufwand, taxes, Datum)
                // are read from this first row only.
                DataRow rowRep = tab.Rows[0];

                string KontoNr = konto.KontoNr;
                // Example: with PathReportsBuchhaltung "R", KontoNr "12345", Konto_ID 77 and
                // m_sTemplate "T1", the file is "R\12345_KID77_T1Buchung.pdf".
                string pdffile = string.Format("{0}\\{1}_KID{2}_{3}Buchung.pdf", CS.PathReportsBuchhaltung, KontoNr, konto.Konto_ID, m_sTemplate);

                string title = "Sparbuch UL - Buchungsreport Kontoauflösung";
                if (GVars.getInstance.IsMKK)
                    title = "Sparbuch MKK - Buchungsreport Kontoauflösung";

                string logo = "";
                // The logo path is passed only if logo printing is on, the configured path is
                // non-empty and the file exists; otherwise an empty string is passed.
                if (CS.PrintKundenLogo && (CS.KundenLogo.Length > 0) && System.IO.File.Exists(CS.KundenLogo))
                    logo = CS.KundenLogo;

                string Ort = CU_GV.KundenOrt;
                // The document must be opened before any paragraph or table is added to pdfDoc.Doc
                // below.
                CU_PdfDoc pdfDoc = new CU_PdfDoc(pdffile, title, logo, 80f, Ort, CUser.getInstance.WinLogin);
                pdfDoc.Open();

                // Uses code page 1252 with embedding off, so umlauts and the € sign in the rows
                // can be encoded.
                BaseFont baseFontArial = BaseFont.CreateFont(pdfDoc.BFName, BaseFont.CP1252, false);
                
                Font catFont = new Font(baseFontArial, 11.0f, Font.BOLD);          //Titel Buchung Auftrag u. Kto.Erfassung
                Font caption = new Font(baseFontArial, 11.0f, Font.BOLD | Font.UNDERLINE);
                Font smallFont = new Font(baseFontArial, 11.0f, Font.NORMAL);      //Tabellentitel Zinswerte
                Font inputFont = new Font(baseFontArial, 10.0f, Font.NORMAL);      //Adresse Auftraggeber

                Font warningFont = new Font(baseFontArial, 9.0f, Font.NORMAL);

                pdfDoc.Doc.Add(new Paragraph(20, "Sparkontoabrechnung", caption));

                pdfDoc.FontSize = 11;
                pdfDoc.FontAttr = 0;
                pdfDoc.PadTop = 5;
                pdfDoc.PadBottom = 0;
                pdfDoc.PadLeft = 0;
                pdfDoc.PadRight = 5;
                pdfDoc.Border = 0;
                // Two-column label/value table for the account header data.
                CU_Pdf_Table tblkonto = new CU_Pdf_Table(90f, 0, 10.0f);       //Kontotitel
                tblkonto.SetPadding(0, 5, 5, 5);

                tblkonto.AddColumn(1.0f, 0, 10, 0, 0);
                tblkonto.AddColumn(1.0f, 0, 10, 0, 0);

                string tmpKontoNr = string.Empty;
                // DBNull converts to an empty string, so a missing value also takes the first
                // branch. Example: KontoNr "12345" with ALTEKONTONR "987" gives "12345
                // (alt:987)"; with "0" or blank it gives "12345".
                string altKontoNr = konto.Konto["ALTEKONTONR"].ToString().Trim();
                if ((altKontoNr.Length == 0) || (altKontoNr == "0"))
                    tmpKontoNr = konto.KontoNr.Trim();
                else
                    tmpKontoNr = string.Format("{0}     (alt:{1})", konto.KontoNr.Trim(), altKontoNr);

                tblkonto.AddRow("Kontonummer", tmpKontoNr);

                // Number suffix and campaign name rows are added only when both the feature and
                // the NummernZusatz flag are on, and each row only if its trimmed value is
                // non-empty.
                if (CCustomerCtrl.getInstance.HasFeature(3200) && SBUL_BusinessLogic.GVars.getInstance.NummernZusatz)
                {
                    string nz = "";
                    if (konto.Konto["NR_ZUSATZ"] != DBNull.Value)
                        nz = konto.Konto["NR_ZUSATZ"].ToString().Trim();

                    if (nz.Length > 0)
                        tblkonto.AddRow("Nummernzusatz", nz);

                    string aktion = "";
                    if (konto.Konto["AKTIONS_NAME"] != DBNull.Value)
                        aktion = konto.Konto["AKTIONS_NAME"].ToString().Trim();

                    if (aktion.Length > 0)
                        tblkonto.AddRow("Aktionsname", aktion);
                }

                // tmpKontoNr is reused here for the person number.
                tmpKontoNr = konto.PersonenNr.Trim();

                tblkonto.AddRow("Personennummer", tmpKontoNr);

                tblkonto.AddRow("Name", string.Format("{0} {1}     {2}", konto.Vorname.Trim(), konto.Name.Trim(), konto.Person["NAMENSERW"].ToString().Trim()));
                // A second holder is listed under an empty label. Any error while reading that
                // person is swallowed, so the row is just left out and the report goes on.
                if ((konto.Konto["PERSON_ID2"] != DBNull.Value) && (konto.Konto["PERSON_ID2"].ToString().Length > 0))
                {
                    try
                    {
                        DataTable tab2 = CBuloKonto.ReadPerson(Convert.ToInt64(konto.Konto["PERSON_ID2"]),"");
                        if ((tab2 != null) && (tab2.Rows.Count > 0))
                            tblkonto.AddRow("", string.Format("{0} {1}     {2}", tab2.Rows[0]["VORNAME"].ToString().Trim(), tab2.Rows[0]["NAME"].ToString().Trim(), tab2.Rows[0]["NAMENSERW"].ToString().Trim()));
                    }
                    catch { }
                }

                int kfrist = 0;
                // kfrist only picks the singular "Monat" for exactly 1. An unparsable value leaves
                // 0 and gives "Monate", and the row shows the raw KFrist text.
                int.TryParse(konto.GPV["KFrist"].ToString(), out kfrist);
                string sMonate = (kfrist == 1) ? "Monat" : "Monate";

                // Shows the display name resolved from the technical name, followed by the
                // technical name in parentheses.
                tblkonto.AddRow("Produktvariante", string.Format("{0} ({1})", CCtrlStD.GetGPVNamefromTechName(konto.GPV["TechName"].ToString().Trim()), konto.GPV["TechName"].ToString().Trim()));

                tblkonto.AddRow("Kündigungsfrist", (konto.GPV["KFrist"].ToString() + " " + sMonate));

                string tmpBl = string.Format("{0}", CBuLoStD.BLANDGetName(konto.Person["BLAND_ID"].ToString()));
                // The country name is appended only if neither LAND_KZ nor ISO_LAENDER_CODE equals
                // "004" and LAND is non-empty.
                if ((konto.Person["LAND_KZ"].ToString() != "004") && (konto.Person["ISO_LAENDER_CODE"].ToString() != "004") && (konto.Person["LAND"].ToString().Length > 0))
                    tmpBl += " (" + konto.Person["LAND"].ToString() + ")";
                tblkonto.AddRow("Bundesland", tmpBl);

                // Both years are converted with Convert.ToInt32, so a null LetzteVerzinsung or
                // Eigenkapital_Jahr on such an account ends in the outer catch.
                if(konto.Konto["Eigenkapital"] != DBNull.Value && Convert.ToBoolean(konto.Konto["Eigenkapital"]))
                {
                    tblkonto.AddRow("Letzte Verzinsung vor Vereinnahmung", Convert.ToInt32(konto.Konto["LetzteVerzinsung"]).ToString());
                    tblkonto.AddRow("Gewinnwirksame Vereinnahmung", Convert.ToInt32(konto.Konto["Eigenkapital_Jahr"]).ToString());
                }

                pdfDoc.Doc.Add(tblkonto.Table);

                string sText = "Buchungsauftrag";
                pdfDoc.Doc.Add(new Paragraph(20, sText, caption));

                // Because && short-circuits, the account's Ertragsdatei column is only converted
                // when the feature and the global flag are both on. The flag adds a notice here,
                // renames the interest-expense rows and adds a total row below.
                bool bErtragsdatei = CCustomerCtrl.getInstance.HasFeature(3900) && GVars.getInstance.Ertragsdatei && Convert.ToBoolean(konto.Konto["Ertragsdatei"]);

                if (bErtragsdatei)
                {
                    sText = "Bestandskunde - Zinsaufwand in Ertragsdatei eintragen!";
                    pdfDoc.Doc.Add(new Paragraph(20, sText, catFont));

                    sText = "Es werden keine Steuern ausgewiesen.";
                    pdfDoc.Doc.Add(new Paragraph(20, sText, warningFont));
                }

                // Five columns in relative widths 3 : 1 : 1.5 : 0.5 : 2. Booking rows fill four
                // cells: account, Soll/Haben side, amount and currency.
                CU_Pdf_Table tbl = new CU_Pdf_Table(100, 1, 20);       //Layout für die Daten 

                tbl.AddColumn(3.0f, 0, 10, 0, 0);
                tbl.AddColumn(1.0f, 0, 10, 0, 0);
                tbl.AddColumn(1.5f, 2, 10, 0, 0);
                tbl.AddColumn(0.5f, 0, 10);
                tbl.AddColumn(2.0f, 0, 10);
                tbl.SetPadding(5, 2, 5, 5);
                tbl.Background = iTextSharp.text.Color.LIGHT_GRAY;
                // The positional 10, 1 correspond to the fontsize and border parameters that are
                // named on the payout row further down.
                tbl.AddRow(new string[] { "Konten", "", "Wert", "WE" }, 10, 1);

                tbl.Background = iTextSharp.text.Color.WHITE;
                // Each booking row and its 8-point caption row swap padding around them, so every
                // pair reads as one block.
                tbl.SetPadding(5, 5, 5, 0);

                string sETitle = "Zinsaufwand über Ertragsdatei";

                // Eigenkapital is read again with the same DBNull check as the table rows
                // above. The choice here selects the capital and interest-expense accounts,
                // interest-bearing or non-interest-bearing.
                if (konto.Konto["Eigenkapital"] == DBNull.Value || !Convert.ToBoolean(konto.Konto["Eigenkapital"]))
                {
                    // The old balance is always debited to HK_Kapital_Z in this branch, formatted
                    // through CU_GV.ToCurrency.
                    tbl.AddRow(new string[] { "Konto " + konto.GPV["HK_Kapital_Z"], "Soll", string.Format("{0}", CU_GV.ToCurrency(Convert.ToDecimal(rowRep["Saldo_alt"]))), "€" });
                    tbl.SetPadding(5, 0, 5, 10); tbl.AddRow(new string[] { "(Kapitalbetrag verzinslich)" }, fontsize: 8);

                    tbl.SetPadding(5, 5, 5, 0);
                    // With bErtragsdatei, the ledger account label is replaced by sETitle; the
                    // amount stays Zinsaufwand.
                    tbl.AddRow(new string[] { bErtragsdatei ? sETitle : "HK " + konto.GPV["HK_Zinsaufwand"], "Soll", string.Format("{0}", CU_GV.ToCurrency(Convert.ToDecimal(rowRep["Zinsaufwand"]))), "€" });
                    tbl.SetPadding(5, 0, 5, 10); tbl.AddRow(new string[] { "(Zinsaufwand)" }, fontsize: 8);

                    // The AO row needs the feature, the Zinsaussetzung flag and a positive amount;
                    // zero or negative amounts print nothing.
                    if (CCustomerCtrl.getInstance.HasFeature(3800) && GVars.getInstance.Zinsaussetzung)
                    {
                        decimal aozinsaufwand = Convert.ToDecimal(rowRep["AOZinsaufwand"]);

                        if (aozinsaufwand > 0)
                        {
                            tbl.SetPadding(5, 5, 5, 0);
                            tbl.AddRow(new string[] { "HK " + konto.GPV["HK_AOZinsaufwand"], "Soll", string.Format("{0}", CU_GV.ToCurrency(aozinsaufwand)), "€" });
                            tbl.SetPadding(5, 0, 5, 10); tbl.AddRow(new string[] { "(AO-Zinsaufwand)" }, fontsize: 8);
                        }
                    }
                }
                else
                {
                    // For Eigenkapital accounts, capital and interest are booked to the
                    // non-interest-bearing accounts from GPV instead.
                    tbl.AddRow(new string[] { "Konto " + konto.GPV["HK_Kapital_NZ_Aufwand"], "Soll", string.Format("{0}", CU_GV.ToCurrency(Convert.ToDecimal(rowRep["Saldo_alt"]))), "€" });
                    tbl.SetPadding(5, 0, 5, 10); tbl.AddRow(new string[] { "(Kapitalbetrag, nichtverz. AO-Aufwand)" }, fontsize: 8);

                    tbl.SetPadding(5, 5, 5, 0);
                    tbl.AddRow(new string[] { bErtragsdatei ? sETitle :"HK " + konto.GPV["HK_Zinsaufwand_NZ"], "Soll", string.Format("{0}", CU_GV.ToCurrency(Convert.ToDecimal(rowRep["Zinsaufwand"]))), "€" });
                    tbl.SetPadding(5, 0, 5, 10); tbl.AddRow(new string[] { "(Zinsaufwand nichtverzinslich)" }, fontsize: 8);

                    // Here the AO row depends only on AOAufwandVerzinsung and is printed whatever
                    // the amount is.
                    if (GVars.getInstance.AOAufwandVerzinsung)
                    {
                        tbl.SetPadding(5, 5, 5, 0);
                        tbl.AddRow(new string[] { bErtragsdatei ? sETitle : "HK " + konto.GPV["HK_AOZinsaufwand"], "Soll", string.Format("{0}", CU_GV.ToCurrency(Convert.ToDecimal(rowRep["AOZinsaufwand"]))), "€" });
                        tbl.SetPadding(5, 0, 5, 10); tbl.AddRow(new string[] { "(AO-Zinsaufwand)" }, fontsize: 8);
                    }
                }

                // dzins is the interest total for the Ertragsdatei row. AOZinsaufwand is added
                // under the same flags that govern the AO rows above. Example: Zinsaufwand 12.50
                // and AOZinsaufwand 3.00 give 15.50.
                decimal dzins = Convert.ToDecimal(rowRep["Zinsaufwand"]);

                if (konto.Konto["Eigenkapital"] != DBNull.Value && Convert.ToBoolean(konto.Konto["Eigenkapital"]))
                {
                    if (GVars.getInstance.AOAufwandVerzinsung)
                        dzins += Convert.ToDecimal(rowRep["AOZinsaufwand"]);
                }
                else
                    if (CCustomerCtrl.getInstance.HasFeature(3800) && GVars.getInstance.Zinsaussetzung)
                        dzins += Convert.ToDecimal(rowRep["AOZinsaufwand"]);

                // Withheld withholding tax (AGST) and its credit (AGST_G) are taken as absolute
                // values, so the sign in the report row does not matter.
                decimal iVal = Math.Abs(Convert.ToDecimal(rowRep["AGST"]));
                decimal iValG = Math.Abs(Convert.ToDecimal(rowRep["AGST_G"]));

                string sKeyHK = konto.AGST["HK_Steuerabzug"].ToString();
                string sKeyHKG = konto.AGST["HK_Gutschrift"].ToString();
                string sKeyHKT = "(abzuführende Abgeltungssteuer)";
                string sKeyHKTG = "(Gutschrift Abgeltungssteuer)";
                string sKeyHKD = "Haben";

                // If both keys name the same account and feature 3100 is on, one net row is
                // printed. Example: AGST 40.00 and AGST_G 55.00 give Soll 15.00 with the credit
                // caption; the reverse gives Haben 15.00.
                if (CCustomerCtrl.getInstance.HasFeature(3100) && sKeyHK == sKeyHKG)
                {
                    if (iValG > iVal)
                    {
                        sKeyHK = sKeyHKG;
                        sKeyHKT = sKeyHKTG;
                        sKeyHKD = "Soll";
                    }
                    iVal = Math.Abs(iValG - iVal);

                    tbl.SetPadding(5, 5, 5, 0);
                    tbl.AddRow(new string[] { "HK " + sKeyHK, sKeyHKD, string.Format("{0}", CU_GV.ToCurrency(iVal)), "€" });
                    tbl.SetPadding(5, 0, 5, 10); tbl.AddRow(new string[] { sKeyHKT }, fontsize: 8);
                }
                else
                {
                    tbl.SetPadding(5, 5, 5, 0);
                    // Otherwise the withheld amount is always booked to Haben, even when it is
                    // zero. A separate Soll credit row follows only with feature 3100 and a credit
                    // of at least 0.01.
                    tbl.AddRow(new string[] { "HK " + sKeyHK, "Haben", string.Format("{0}", CU_GV.ToCurrency(iVal)), "€" });
                    tbl.SetPadding(5, 0, 5, 10); tbl.AddRow(new string[] { sKeyHKT }, fontsize: 8);

                    if (CCustomerCtrl.getInstance.HasFeature(3100) && iValG >= new decimal(0.01))
                    {
                        tbl.SetPadding(5, 5, 5, 0);
                        tbl.AddRow(new string[] { "HK " + sKeyHKG, "Soll", string.Format("{0}", CU_GV.ToCurrency(iValG)), "€" });
                        tbl.SetPadding(5, 0, 5, 10); tbl.AddRow(new string[] { sKeyHKTG }, fontsize: 8);
                    }
                }

                // Same netting and separate-row logic as for AGST, now using the SOLI columns and
                // the konto.SOLI accounts; the same variables are reused.
                iVal = Math.Abs(Convert.ToDecimal(rowRep["SOLI"]));
                iValG = Math.Abs(Convert.ToDecimal(rowRep["SOLI_G"]));

                sKeyHK = konto.SOLI["HK_Steuerabzug"].ToString();
                sKeyHKG = konto.SOLI["HK_Gutschrift"].ToString();
                sKeyHKT = "(abzuführender Solidaritätszuschlag)";
                sKeyHKTG = "(Gutschrift Solidaritätszuschlag)";
                sKeyHKD = "Haben";

                if (CCustomerCtrl.getInstance.HasFeature(3100) && sKeyHK == sKeyHKG)
                {
                    if (iValG > iVal)
                    {
                        sKeyHK = sKeyHKG;
                        sKeyHKT = sKeyHKTG;
                        sKeyHKD = "Soll";
                    }
                    iVal = Math.Abs(iValG - iVal);

                    tbl.SetPadding(5, 5, 5, 0);
                    tbl.AddRow(new string[] { "HK " + sKeyHK, sKeyHKD, string.Format("{0}", CU_GV.ToCurrency(iVal)), "€" });
                    tbl.SetPadding(5, 0, 5, 10); tbl.AddRow(new string[] { sKeyHKT }, fontsize: 8);
                }
                else
                {
                    tbl.SetPadding(5, 5, 5, 0);
                    tbl.AddRow(new string[] { "HK " + sKeyHK, "Haben", string.Format("{0}", CU_GV.ToCurrency(iVal)), "€" });
                    tbl.SetPadding(5, 0, 5, 10); tbl.AddRow(new string[] { sKeyHKT }, fontsize: 8);

                    if (CCustomerCtrl.getInstance.HasFeature(3100) && iValG >= new decimal(0.01))
                    {
                        tbl.SetPadding(5, 5, 5, 0);
                        tbl.AddRow(new string[] { "HK " + sKeyHKG, "Soll", string.Format("{0}", CU_GV.ToCurrency(iValG)), "€" });
                        tbl.SetPadding(5, 0, 5, 10); tbl.AddRow(new string[] { sKeyHKTG }, fontsize: 8);
                    }
                }

                //Kirchensteuer
                if (CCustomerCtrl.getInstance.HasFeature(3000))
                {
                    // Church-tax values are made absolute and then rounded with CU_DCF.K_Runde.
                    // KIST is the total, KIST_1 and KIST_2 are its two parts, and KIST_G is the
                    // credit.
                    iVal = CU_DCF.K_Runde(Math.Abs(Convert.ToDecimal(rowRep["KIST"])));
                    decimal valA1 = CU_DCF.K_Runde(Math.Abs(Convert.ToDecimal(rowRep["KIST_1"])));
                    decimal valA2 = CU_DCF.K_Runde(Math.Abs(Convert.ToDecimal(rowRep["KIST_2"])));
                    iValG = CU_DCF.K_Runde(Math.Abs(Convert.ToDecimal(rowRep["KIST_G"])));
                    decimal valG1 = 0;
                    decimal valG2 = 0;

                    // The credit is split into two parts by KonfSplit. If they do not add up, the
                    // second part absorbs the difference. Example: a credit of 10.01 split into
                    // 5.00 / 5.00 becomes 5.00 / 5.01.
                    if (iValG >= new decimal(0.01))
                    {
                        CCtrlStatistik.getInstance.KonfSplit(konto.Konto, iValG, ref valG1, ref valG2);
                        if (valG1 + valG2 != iValG)
                            valG2 = iValG - valG1;
                    }

                    sKeyHK = konto.KIST["HK_Steuerabzug"].ToString();
                    sKeyHKG = konto.KIST["HK_Gutschrift"].ToString();
                    sKeyHKT = "(abzuführende Kirchensteuer)";
                    sKeyHKTG = "(Gutschrift Kirchensteuer)";
                    sKeyHKD = "Haben";


                    string kistName1 = string.Empty;
                    string kistName2 = string.Empty;
                    // With UseKistam, names come from GetKiStAM for each holder on the report
                    // date, and the second name only when PERSON_ID2 is positive. Otherwise they
                    // are the confession names of the person's two confession ids.
                    if (GVars.getInstance.UseKistam)
                    {
                        DateTime Datum = Convert.ToDateTime(rowRep["Datum"]);

                        kistName1 = GetKiStAM(konto.Person_ID, Datum);
                        if ((konto.Konto["PERSON_ID2"] != DBNull.Value) && (Convert.ToInt64(konto.Konto["PERSON_ID2"]) > 0))
                            kistName2 = GetKiStAM(konto.Person_ID2, Datum);
                    }
                    else
                    {
                        if (konto.Person["fkKONFESSION_ID_1"] != DBNull.Value)
                            kistName1 = CBuLoStD.KONFESSIONGetName(Convert.ToInt64(konto.Person["fkKONFESSION_ID_1"]));

                        if (konto.Person["fkKONFESSION_ID_2"] != DBNull.Value)
                            kistName2 = CBuLoStD.KONFESSIONGetName(Convert.ToInt64(konto.Person["fkKONFESSION_ID_2"]));
                    }

                    // With one shared account, the net difference is always booked, but the side
                    // switches to Soll only with feature 3100. Example: KIST 20.00 and KIST_G 8.00
                    // give Haben 12.00.
                    if (sKeyHK == sKeyHKG)
                    {
                        if (CCustomerCtrl.getInstance.HasFeature(3100) && iValG > iVal)
                        {
                            sKeyHK = sKeyHKG;
                            sKeyHKT = sKeyHKTG;
                            sKeyHKD = "Soll";
                        }

                        decimal valD = Math.Abs(iValG - iVal);

                        tbl.SetPadding(5, 5, 5, 0);
                        tbl.AddRow(new string[] { "HK " + sKeyHK, sKeyHKD, string.Format("{0}", CU_GV.ToCurrency(valD)), "€" });
                        // The caption's bottom padding is 0 when an amount follows, so the
                        // "davon:" breakdown stays close to it, and 5 otherwise.
                        tbl.SetPadding(5, 0, 5, (valD > 0) ? 0: 5); tbl.AddRow(new string[] { sKeyHKT }, fontsize: 8);

                        // The breakdown appears only on the Haben side. Each part is the absolute
                        // difference between credit part and withheld part. If both parts are 0,
                        // the whole net amount is shown under the first name.
                        if ((valD >= new decimal(0.01)) && (sKeyHKD == "Haben"))
                        {
                            decimal kistwert1 = Math.Abs(valG1 - valA1);
                            decimal kistwert2 = Math.Abs(valG2 - valA2);
                            if ((kistwert1 == 0) && (kistwert2 == 0))
                                kistwert1 = valD;

                            tbl.AddRow(new string[] { "davon:" }, fontsize: 8);
                            // Indents the breakdown rows; the indent stays in effect until it is
                            // reset after the church-tax block.
                            tbl.Columns[0].PadLeft = 30;
                            if (kistwert1 >= new decimal(0.01))
                                tbl.AddRow(new string[] { kistName1, "Haben", string.Format("{0}", CU_GV.ToCurrency(kistwert1)), "€" }, fontsize: 8);
                            if (kistwert2 >= new decimal(0.01))
                                tbl.AddRow(new string[] { kistName2, "Haben", string.Format("{0}", CU_GV.ToCurrency(kistwert2)), "€" }, fontsize: 8);
                        }
                    }
                    else
                    {
                        decimal valD = Math.Abs(iValG - iVal);

                        tbl.SetPadding(5, 5, 5, 0);
                        // With separate accounts, the full withheld church tax is booked to Haben.
                        // Its breakdown uses KIST_1 and KIST_2, and falls back to the first name
                        // if both are 0.
                        tbl.AddRow(new string[] { "HK " + sKeyHK, "Haben", string.Format("{0}", CU_GV.ToCurrency(iVal)), "€" });
                        tbl.SetPadding(5, 0, 5, (iVal > 0) ? 0: 5); tbl.AddRow(new string[] { sKeyHKT }, fontsize: 8);

                        if (iVal >= new decimal(0.01))
                        {
                            if ((valA1 == 0) && (valA2 == 0))
                                valA1 = iVal;

                            tbl.AddRow(new string[] { "davon:" }, fontsize: 8);
                            tbl.Columns[0].PadLeft = 30;
                            if (valA1 >= new decimal(0.01))
                                tbl.AddRow(new string[] { kistName1, "Haben", string.Format("{0}", CU_GV.ToCurrency(valA1)), "€" }, fontsize: 8);
                            if (valA2 >= new decimal(0.01))
                                tbl.AddRow(new string[] { kistName2, "Haben", string.Format("{0}", CU_GV.ToCurrency(valA2)), "€" }, fontsize: 8);
                        }

                        // The credit gets its own Soll row and breakdown from the KonfSplit parts;
                        // the same first-name fallback applies if both parts are 0.
                        if (CCustomerCtrl.getInstance.HasFeature(3100) && iValG >= new decimal(0.01))
                        {
                            if ((valG1 == 0) && (valG2 == 0))
                                valG1 = iValG;

                            tbl.SetPadding(5, 5, 5, 0);
                            tbl.AddRow(new string[] { "HK " + sKeyHKG, "Soll", string.Format("{0}", CU_GV.ToCurrency(iValG)), "€" });
                            tbl.SetPadding(5, 0, 5, 0); tbl.AddRow(new string[] { sKeyHKTG }, fontsize: 8);

                            tbl.AddRow(new string[] { "davon:" }, fontsize: 8);
                            tbl.Columns[0].PadLeft = 30;
                            if (valG1 >= new decimal(0.01))
                                tbl.AddRow(new string[] { kistName1, "Haben", string.Format("{0}", CU_GV.ToCurrency(valG1)), "€" }, fontsize: 8);
                            if (valG2 >= new decimal(0.01))
                                tbl.AddRow(new string[] { kistName2, "Haben", string.Format("{0}", CU_GV.ToCurrency(valG2)), "€" }, fontsize: 8);
                        }
                    }
                }

                // Removes the breakdown indent so the total rows start at the left edge again.
                tbl.Columns[0].PadLeft = 0;
                tbl.SetPadding(5, 10, 5, 0);

                if (bErtragsdatei)
                {
                    tmpKontoNr = string.Format("{0}", CU_GV.ToCurrency(dzins));
                    // The positional 11, 1 are the font size and border, matching the named
                    // arguments on the payout row.
                    tbl.AddRow(new string[] { "Zinsen f. Ertragsdatei", "", tmpKontoNr, "€" }, 11, 1);
                }

                // The payout is the absolute NACHTRAGS_BETRAG of the last row in konto.Nachtraege;
                // an empty table makes the index -1 and ends in the outer catch.
                decimal dAmount = Math.Abs(Convert.ToDecimal(konto.Nachtraege.Rows[konto.Nachtraege.Rows.Count - 1]["NACHTRAGS_BETRAG"]));

                tmpKontoNr = string.Format("{0}", CU_GV.ToCurrency(dAmount));
                tbl.AddRow(new string[] { "Auszahlungsbetrag Kunde", "", tmpKontoNr, "€" }, fontsize: 11, border: 1);

                // With feature 3950 and SteuernZahltInst, a note is added under the payout saying
                // that no taxes were deducted.
                if (CCustomerCtrl.getInstance.HasFeature(3950) && GVars.getInstance.SteuernZahltInst)
                {
                    tbl.SetPadding(5, 0, 5, 0);
                    tbl.AddRow(new string[] { "ohne Abzug v. Steuern" }, fontsize: 8);

                    tbl.SetPadding(5, 10, 5, 0);
                }

                GVars gVars = GVars.getInstance;

                // With AuflsgNoIBANTest, the transfer heading is replaced by a blank row, and the
                // bank table shows the beneficiary plus the configured text instead of IBAN and
                // BIC.
                if (gVars.AuflsgNoIBANTest)
                    tbl.AddRow(new string[] { "" });
                else
                    tbl.AddRow(new string[] { "Überweisung auf Konto:" });

                pdfDoc.Doc.Add(tbl.Table);

                // Bank details in a second table with label and value columns in a 1 : 2 ratio.
                CU_Pdf_Table tblb = new CU_Pdf_Table(50.0f, 1, 0);       //Bankverbindung

                tblb.AddColumn(1.0f, 0, 10, 0, 0);
                tblb.AddColumn(2.0f, 0, 10, 0, 2);
                if (!gVars.AuflsgNoIBANTest)       //alte Variante
                {
                    tblb.SetPadding(5, 5, 5, 5);
                    tblb.AddRow(new string[] { "Inhaber:", konto.Konto["DestInhaber"].ToString() });

                    tblb.SetPadding(5, 5, 5, 5);
                    tblb.AddRow(new string[] { "IBAN:", konto.Konto["DestIBAN"].ToString() });

                    tblb.SetPadding(5, 5, 5, 5);
                    tblb.AddRow(new string[] { "BIC:", konto.Konto["DestBIC"].ToString() });
                }
                else
                {
                    tblb.SetPadding(5, 5, 5, 5);
                    tblb.AddRow(new string[] { "Begünstigter:", konto.Konto["DestInhaber"].ToString() });

                    tblb.SetPadding(5, 5, 5, 5);
                    tblb.AddRow(new string[] { "", gVars.AuflsgNoIBANText });
                }

                pdfDoc.Doc.Add(tblb.Table);

                // Adds signature lines for the three combined flags created, booked and checked.
                CS.Unterschriften_PDF(pdfDoc, UZeile.Erstellt | UZeile.Gebucht | UZeile.Geprueft);

                // The document is closed before it is returned, so callers receive it already
                // closed.
                pdfDoc.Close();

                return pdfDoc;
            }
            catch (System.Exception ex)
            {
                CU_Logging.Log(U_LogType.Error, "Report Kontoauflösung Buchung", ex.Message, ex.StackTrace);
                // Only the message is passed on; the exception type and stack trace are kept only
                // in the log entry written just before.
                throw new System.Exception(ex.Message);
            }
        }

        /// <summary>
        /// Report PDF erzeugen, Rückgabe 0 = OK
        /// </summary>
        public int CreateReport_Erfassung(long transID, CKonto konto, bool preview)
        {
            // A disabled report returns 0, the same code as success.
            if (DisableReports)
                return 0;

            try
            {
                // Builds the capture document with the preview flag. If one comes back, it goes to
                // Report_SaveShow_PDF with true and transID and 0 is returned; null gives -1.
                CU_PdfDoc pdfDoc = CreateReport_Erfassung_PDFDoc(konto, preview);

                if (pdfDoc != null)
                {
                    Report_SaveShow_PDF(pdfDoc, true, transID);
                    return 0;
                }
                return -1;
            }
            catch (System.Exception ex)
            {
                // Unlike the booking report, nothing is logged here; the exception is rethrown
                // with its message only.
                throw new System.Exception(ex.Message);
            }
        }
    }
}
