// System
using System;
using System.IO;
// SIO
using System.Data;
// Objekte
using SBUL_BusinessLogic;
using iTextSharp.text.pdf;
using iTextSharp.text;
using SCUser;
using ZenmeVio;

namespace TelraRa
{
    public partial class CCtrlKonto : CCtrlReport
    {
        /// <summary>
        /// Builds the booking report PDF for closing one account, or one account within a mass
        /// closing when bMassenAuflsg is true. It writes a header table with tenant data, a booking
        /// table with capital, interest and tax lines from the closing-report row, a transfer
        /// table, and signature lines. Returns the closed document, or null when reports are
        /// disabled. Any exception is logged and rethrown as a new Exception that carries only the
        /// message.
        /// </summary>
        public CU_PdfDoc MKK_CreateReport_Buchung_PDFDoc(CKonto konto, Boolean bMassenAuflsg = false)
        {
            // The early exit happens before any field is touched, so myReportMode keeps its
            // previous value when reports are off.
            if (DisableReports)
                return null;

            try
            {
                // Sets the controller's shared report mode before the document is built. The value
                // stays set after this method returns.
                myReportMode = ReportMode.RM_AufBuchung;

                CCtrlStatistik CtrlRep = CCtrlStatistik.getInstance;

                // Only the first row of this table is read. It supplies Saldo_alt, Zinsaufwand,
                // AOZinsaufwand, the calculated and paid (_G) amounts for AGST, SOLI and KIST, the
                // KIST_1 and KIST_2 shares, and Datum.
                DataTable dtbl = CBuLoStatistik.GetRepAufloesung(konto.Konto_ID);
                if (dtbl == null)
                    throw new Exception("Konto nicht in Reporttabelle gefunden");
                DataRow drw = dtbl.Rows[0];

                CU_Logging.Log(U_LogType.Information, "Report 'Buchung' erstellen", string.Empty, string.Empty);
                string sNumber = konto.KontoNr;

                // The file name joins the account number, account id and the template string with
                // fixed parts. For example, number 4711, id 12 and an empty template give
                // "4711_KID12_Buchung.pdf".
                string path = String.Format("{0}_KID{1}_{2}Buchung.pdf", sNumber, konto.Konto_ID, m_sTemplate);
                string sTitle = "Sparbuch MKK - Buchungsreport ";
                sTitle += bMassenAuflsg ? "Konto-Massenauflösung" : "Kontoauflösung";
                string sLogo = "";
                // A customer logo is passed only when logo printing is enabled, the configured
                // path is non-empty and the file exists. In every other case an empty logo string
                // goes to the document.
                if (CtrlRep.PrintKundenLogo && CtrlRep.KundenLogo.Length > 0)
                {
                    if (File.Exists(CtrlRep.KundenLogo))
                        sLogo = CtrlRep.KundenLogo;
                }
                string ort = CU_GV.KundenOrt;

                // The document gets the path, title, logo, customer location and the current
                // Windows login of the user.
                CU_PdfDoc pdfDoc = new CU_PdfDoc(path, sTitle, sLogo, 80, ort, CUser.getInstance.WinLogin);
                // Open must run before every Doc.Add call below.
                pdfDoc.Open();    //open the document for writing                

                // The base font is built from the document's font name with CP1252 encoding, so
                // umlauts and the euro sign in the fixed texts can be encoded. The false argument
                // means the font is not embedded.
                BaseFont bftmes = BaseFont.CreateFont(pdfDoc.BFName, BaseFont.CP1252, false);
                Font fontBoldC = new Font(bftmes, 11, 5);

                // The section heading is added as its own paragraph before the header table.
                pdfDoc.Doc.Add(new Paragraph(20, "Kautionskontoabrechnung", fontBoldC));

                pdfDoc.FontSize = 11;
                pdfDoc.FontAttr = 0;
                pdfDoc.PadTop = 5;
                pdfDoc.PadBottom = 0;
                pdfDoc.PadLeft = 0;
                pdfDoc.PadRight = 5;
                pdfDoc.Border = 0;
                // The header table has two columns in a 1:2 width ratio: a label on the left and a
                // value on the right.
                CU_Pdf_Table t = new CU_Pdf_Table(90, 0, 10);
                t.SetPadding(0, 5, 5, 5);

                t.AddColumn(1.0f, 0, 10, 0, 0);
                t.AddColumn(2.0f, 0, 10, 0, 0);

                string title1;
                string text1;

                // Both strings start empty. The action/suffix block below may fill them. title1 is
                // reused later for the formatted payout amount.
                title1 = string.Empty;
                text1 = string.Empty;

                // The tenant number is read from the account row and trimmed.
                t.AddRow(new string[] { "Mieternummer", konto.Konto["MieterNr"].ToString().Trim() });

                // 2019-07-29
                if (CCustomerCtrl.getInstance.HasFeature((int)eFeature.F_Feature_NR_Zusatz) && GVars.getInstance.NummernZusatz)
                {
                    // The action/suffix row is added only when the feature is licensed and the
                    // global NummernZusatz flag is on. DBNull columns are treated as empty
                    // strings.
                    string sAktion = "";
                    if (konto.Konto["AKTIONS_NAME"] != System.DBNull.Value)
                        sAktion = konto.Konto["AKTIONS_NAME"].ToString().Trim();

                    string sZusatz = "";
                    if (konto.Konto["NR_ZUSATZ"] != System.DBNull.Value)
                        sZusatz = konto.Konto["NR_ZUSATZ"].ToString().Trim();

                    // With an action and a suffix, the row reads "Aktion (Zusatz)" with "action
                    // (suffix)". With only a suffix it reads "Zusatz" with the suffix. With an
                    // action but no suffix, the title is "Aktion" and text1 stays empty. With
                    // neither, title1 stays empty and no row is added.
                    if (sAktion.Length > 0)
                    {
                        title1 = "Aktion";
                        if (sZusatz.Length > 0)
                        {
                            title1 += " (Zusatz)";
                            text1 = sAktion + " (" + sZusatz + ")";
                        }
                    }
                    else if (sZusatz.Length > 0)
                    {
                        title1 = "Zusatz";
                        text1 = sZusatz;
                    }
                    if (title1.Length > 0)
                        t.AddRow(new string[] { title1, text1 });
                }

                // The name cell joins first name and surname with one space, then adds five spaces
                // before the name extension from konto.Person.
                t.AddRow(new string[] { "Name", string.Format("{0} {1}     {2}", konto.Vorname.Trim(), konto.Name.Trim(), konto.Person["NAMENSERW"].ToString().Trim()) });
                // The account-type cell shows the display name looked up from the GPV technical
                // name, followed by that technical name in parentheses.
                t.AddRow(new string[] { "Kontoart", string.Format("{0} ({1})", CCtrlStD.GetGPVNamefromTechName(konto.GPV["TechName"].ToString().Trim()),konto.GPV["TechName"].ToString().Trim()) });

                string sPersonKonto = "";
                string sKapital_Z = "";
                string sAgSt = "";
                string sSoli = "";
                string sKist = "";
                // The WU table supplies the collective account numbers. If it is null or has no
                // rows, all five strings stay empty and the rows below print blanks.
                DataTable dtblWU = GetWUzuKontoID(konto.Konto_ID);
                bool isTrKt = CBuloKonto.IsTreuhandkonto(konto.Konto_ID);
                // Trust accounts take their collective account from SK_Treu, all others from
                // SK_Echt. The interest and tax account numbers come from the same first row in
                // both cases.
                if (dtblWU != null && dtblWU.Rows.Count > 0)
                {
                    if (isTrKt)
                        sPersonKonto = dtblWU.Rows[0]["SK_Treu"].ToString();
                    else
                        sPersonKonto = dtblWU.Rows[0]["SK_Echt"].ToString();
                    sKapital_Z = dtblWU.Rows[0]["HK_Zins"].ToString();
                    sAgSt = dtblWU.Rows[0]["HK_AgSt"].ToString();
                    sSoli = dtblWU.Rows[0]["HK_Soli"].ToString();
                    sKist = dtblWU.Rows[0]["HK_KiSt"].ToString();
                }

                t.AddRow(new string[] { "Sammelkonto-Nr.", sPersonKonto });
                // The header table is added here, before the booking section heading, so the
                // sections appear in code order.
                pdfDoc.Doc.Add(t.Table);

                pdfDoc.Doc.Add(new Paragraph(20, "Buchungsauftrag", fontBoldC));

                // The booking table has five columns in a 3:1:1.5:0.5:2 ratio. The header row
                // fills four cells. Among the rows here, only the non-interest capital line passes
                // a fifth cell, for the conversion-year note.
                CU_Pdf_Table tb = new CU_Pdf_Table(100, 1, 20);
                tb.AddColumn(3.0f, 0, 10, 0, 0);
                tb.AddColumn(1.0f, 0, 10, 0, 0);
                tb.AddColumn(1.5f, 2, 10, 0, 0);
                tb.AddColumn(0.5f, 0, 10, 0, 0);
                tb.AddColumn(2.0f, 0, 10, 0, 0);
                tb.SetPadding(5, 2, 5, 5);
                // The background is gray only for the header row. It must be set back to white
                // before any data rows.
                tb.Background = Color.LIGHT_GRAY;
                tb.AddRow(new string[] { "Sammelkonto", "", "Wert", "WE" }, 10, 1, 0);
                tb.Background = Color.WHITE;
                tb.SetPadding(5, 5, 5, 0);

                string saldoKonto = "";
                string sZinsen = "";

                // +++ 2019-12-13: ids
                bool isMKK = GVars.getInstance.IsMKK;
                // In MKK mode, the capital and interest account numbers come from the WU table
                // read above. Otherwise they come from the product's GPV record.
                if (isMKK)
                {
                    saldoKonto = sPersonKonto;
                    sZinsen = sKapital_Z;
                }
                else
                {
                    saldoKonto = konto.GPV["HK_Kapital_Z"].ToString();
                    // These GPV columns are used only in the non-MKK, interest-bearing case. The
                    // Eigenkapital branch reads its own GPV columns.
                    sZinsen = konto.GPV["HK_Zinsaufwand"].ToString();
                }

                // +++ 2019-12-12
                if (!Convert.ToBoolean(konto.Konto["Eigenkapital"]))
                {
                    // For accounts not flagged Eigenkapital, the capital and interest lines use
                    // the accounts chosen above. Each booking line is followed by a caption row in
                    // size 8, and the padding is changed before each of these rows.
                    tb.AddRow(new string[] { saldoKonto, "Soll", string.Format("{0}", CU_GV.ToCurrency(Convert.ToDecimal(drw["Saldo_alt"]))), "€" });
                    tb.SetPadding(5, 0, 5, 10);
                    tb.AddRow(new string[] { "(Kapitalsammelkonto verzinslich)" }, 8, 0, 0);
                    tb.SetPadding(5, 5, 5, 0);
                    // The interest expense is printed as an absolute value, so a negative stored
                    // amount still appears as a positive Soll amount.
                    tb.AddRow(new string[] { sZinsen, "Soll", string.Format("{0}", CU_GV.ToCurrency(Math.Abs(Convert.ToDecimal(drw["Zinsaufwand"])))), "€" });
                    tb.SetPadding(5, 0, 5, 10);
                    tb.AddRow(new string[] { "(Zinsaufwand)" }, 8, 0, 0);
                }
                else
                {
                    // Eigenkapital accounts always use the non-interest GPV accounts, whatever the
                    // MKK mode. They add a fifth cell "EK Wandlung in <year>" when
                    // Eigenkapital_Jahr is set, and an empty cell when it is DBNull.
                    tb.AddRow(new string[] { konto.GPV["HK_Kapital_NZ"].ToString(), "Soll", string.Format("{0}", CU_GV.ToCurrency(Convert.ToDecimal(drw["Saldo_alt"]))), "€", konto.Konto["Eigenkapital_Jahr"] == System.DBNull.Value ? "" : "EK Wandlung in " + konto.Konto["Eigenkapital_Jahr"].ToString() });
                    tb.SetPadding(5, 0, 5, 10);
                    tb.AddRow(new string[] { "(Kapitalsammelkonto nichtverzinslich)" }, 8, 0, 0);
                    tb.SetPadding(5, 5, 5, 0);
                    tb.AddRow(new string[] { konto.GPV["HK_Zinsaufwand_NZ"].ToString(), "Soll", string.Format("{0}", CU_GV.ToCurrency(Math.Abs(Convert.ToDecimal(drw["Zinsaufwand"])))), "€"});
                    tb.SetPadding(5, 0, 5, 10);
                    tb.AddRow(new string[] { "(Zinsaufwand nichtverzinslich)" }, 8, 0, 0);
                    // An extra AO-interest Soll line is printed only in the Eigenkapital branch,
                    // and only when the global AOAufwandVerzinsung flag is on.
                    if (GVars.getInstance.AOAufwandVerzinsung) // +++ dm 2019-12-19
                    {
                        tb.SetPadding(5, 5, 5, 0);
                        tb.AddRow(new string[] { konto.GPV["HK_AOZinsaufwand"].ToString(), "Soll", string.Format("{0}", CU_GV.ToCurrency(Math.Abs(Convert.ToDecimal(drw["AOZinsaufwand"])))), "€" });
                        tb.SetPadding(5, 0, 5, 10);
                        tb.AddRow(new string[] { "(AO-Zinsaufwand)" }, 8, 0, 0);
                    }
                }

                // Calculated and paid withholding tax are both taken as absolute values. These two
                // variables are reused below for the solidarity surcharge and church tax.
                decimal calced_Abgeltungssteuer = Math.Abs(Convert.ToDecimal(drw["AGST"]));
                decimal gezahlte_Abgeltungssteuer = Math.Abs(Convert.ToDecimal(drw["AGST_G"]));

                string haben1 = "";
                string haben2 = "";
                // In MKK mode, the deduction account and the credit account are the same WU tax
                // account. With the GS feature, this sends the flow into the netting branch below.
                if (isMKK)
                {
                    haben1 = sAgSt;
                    haben2 = sAgSt;
                }
                else
                {
                    // Outside MKK mode, the deduction account and the credit account come from the
                    // AGST record. If the two differ, the separate-lines branch is used.
                    haben1 = konto.AGST["HK_Steuerabzug"].ToString();
                    haben2 = konto.AGST["HK_Gutschrift"].ToString();
                }
                string sHaben = "(abzuführende Abgeltungssteuer)";
                string sHaben2 = "(Gutschrift Abgeltungssteuer)";
                string sHabenSHabenL = "Haben";

                // With the GS feature and one shared account, a single netted line is printed. It
                // shows the gap between paid and calculated tax: Haben when the calculated tax is
                // larger or equal, Soll with the credit caption when the paid tax is larger.
                // Example: calculated 30.00 and paid 45.00 give Soll 15.00; equal amounts give
                // Haben 0.00.
                if (CCustomerCtrl.getInstance.HasFeature((int)eFeature.F_Feature_GS) && haben1 == haben2)
                {
                    // could be either calced OR gezahlte, depending on which is bigger, first do calc
                    if (gezahlte_Abgeltungssteuer > calced_Abgeltungssteuer)
                    {
                        haben1 = haben2;
                        sHaben = sHaben2;
                        sHabenSHabenL = "Soll";
                    }
                    // we only print one position if they are equal,
                    // we print the difference if they are different.
                    // so the user has to pay/get the payed AGST back.
                    calced_Abgeltungssteuer = Math.Abs(gezahlte_Abgeltungssteuer - calced_Abgeltungssteuer);
                    tb.SetPadding(5, 5, 5, 0);
                    tb.AddRow(new string[] { haben1, sHabenSHabenL, string.Format("{0}", CU_GV.ToCurrency(calced_Abgeltungssteuer)), "€" });
                    tb.SetPadding(5, 0, 5, 10);
                    tb.AddRow(new string[] { sHaben }, 8, 0, 0);
                }
                else
                {
                    // Otherwise, the full calculated tax is booked as Haben on the deduction
                    // account. A separate Soll credit line follows only with the GS feature and a
                    // paid amount of at least one cent.
                    tb.SetPadding(5, 5, 5, 0);
                    tb.AddRow(new string[] { haben1, "Haben", string.Format("{0}", CU_GV.ToCurrency(calced_Abgeltungssteuer)), "€" });
                    tb.SetPadding(5, 0, 5, 10);
                    tb.AddRow(new string[] { sHaben }, 8, 0, 0);
                    // only if the sep Konto is used, print the GS position
                    if (CCustomerCtrl.getInstance.HasFeature((int)eFeature.F_Feature_GS) && gezahlte_Abgeltungssteuer >= 0.01m)
                    {
                        tb.SetPadding(5, 5, 5, 0);
                        tb.AddRow(new string[] { haben2, "Soll", string.Format("{0}", CU_GV.ToCurrency(gezahlte_Abgeltungssteuer)), "€" });
                        tb.SetPadding(5, 0, 5, 10);
                        tb.AddRow(new string[] { sHaben2 }, 8, 0, 0);
                    }
                }

                // The solidarity surcharge follows the same scheme as withholding tax, using SOLI
                // and SOLI_G in the reused AGST variables. The account strings and captions are
                // reset first, so nothing carries over from the AGST block.
                calced_Abgeltungssteuer = Math.Abs(Convert.ToDecimal(drw["SOLI"]));
                gezahlte_Abgeltungssteuer = Math.Abs(Convert.ToDecimal(drw["SOLI_G"]));

                haben1 = "";
                haben2 = "";

                // +++ 2019
                if (isMKK)
                {
                    haben1 = sSoli;
                    haben2 = sSoli;
                }
                else
                {
                    haben1 = konto.SOLI["HK_Steuerabzug"].ToString();
                    haben2 = konto.SOLI["HK_Gutschrift"].ToString();
                }

                sHaben = "(abzuführender Solidaritätszuschlag)";
                sHaben2 = "(Gutschrift Solidaritätszuschlag)";
                sHabenSHabenL = "Haben";

                // Same rule as for AGST: netting needs both the GS feature and identical deduction
                // and credit accounts.
                if (CCustomerCtrl.getInstance.HasFeature((int)eFeature.F_Feature_GS) && haben1 == haben2)
                {
                    // wie AGST
                    if (gezahlte_Abgeltungssteuer > calced_Abgeltungssteuer)
                    {
                        haben1 = haben2;
                        sHaben = sHaben2;
                        sHabenSHabenL = "Soll";
                    }

                    // wie AGST
                    calced_Abgeltungssteuer = Math.Abs(gezahlte_Abgeltungssteuer - calced_Abgeltungssteuer);
                    tb.SetPadding(5, 5, 5, 0);
                    tb.AddRow(new string[] { haben1, sHabenSHabenL, string.Format("{0}", CU_GV.ToCurrency(calced_Abgeltungssteuer)), "€" });
                    tb.SetPadding(5, 0, 5, 10);
                    tb.AddRow(new string[] { sHaben }, 8, 0, 0);
                }
                else
                {
                    tb.SetPadding(5, 5, 5, 0);
                    tb.AddRow(new string[] { haben1, "Haben", string.Format("{0}", CU_GV.ToCurrency(calced_Abgeltungssteuer)), "€" });
                    tb.SetPadding(5, 0, 5, 10);
                    tb.AddRow(new string[] { sHaben }, 8, 0, 0);
                    // wie AGST
                    if (CCustomerCtrl.getInstance.HasFeature((int)eFeature.F_Feature_GS) && gezahlte_Abgeltungssteuer >= 0.01m)
                    {
                        tb.SetPadding(5, 5, 5, 0);
                        tb.AddRow(new string[] { haben2, "Soll", string.Format("{0}", CU_GV.ToCurrency(gezahlte_Abgeltungssteuer)), "€" });
                        tb.SetPadding(5, 0, 5, 10);
                        tb.AddRow(new string[] { sHaben2 }, 8, 0, 0);
                    }
                }

                // Church tax lines appear only with the church-tax split feature. Without it, the
                // report has no church tax line at all.
                if (CCustomerCtrl.getInstance.HasFeature((int)eFeature.F_Feature_KirchsteuerAufteilung))
                {
                    // Each church-tax amount is made absolute and then rounded with K_Runde.
                    // KIST_1 and KIST_2 are the calculated shares of the first and second
                    // denomination.
                    calced_Abgeltungssteuer = CU_DCF.K_Runde(Math.Abs(Convert.ToDecimal(drw["KIST"])));
                    decimal calced1 = CU_DCF.K_Runde(Math.Abs(Convert.ToDecimal(drw["KIST_1"])));
                    decimal calced2 = CU_DCF.K_Runde(Math.Abs(Convert.ToDecimal(drw["KIST_2"])));
                    gezahlte_Abgeltungssteuer = CU_DCF.K_Runde(Math.Abs(Convert.ToDecimal(drw["KIST_G"])));
                    decimal gezahlt1 = 0;
                    decimal gezahlt2 = 0;
                    // The paid church tax is split into two denomination shares by KonfSplit. Any
                    // rounding gap goes to the second share, so the two shares always add up to
                    // the total. Example: paid 10.01 split as 5.00 and 5.00 leaves the second
                    // share at 5.01.
                    if (gezahlte_Abgeltungssteuer >= 0.01m)
                    {
                        CCtrlStatistik.getInstance.KonfSplit(konto.Konto, gezahlte_Abgeltungssteuer, ref gezahlt1, ref gezahlt2);
                        // es können nun rundungsfehler auftreten... nehmen wir mal die zweite Konfession die volle Differenz
                        if (gezahlt1 + gezahlt2 != gezahlte_Abgeltungssteuer)
                            gezahlt2 = gezahlte_Abgeltungssteuer - gezahlt1;
                    }

                    haben1 = "";
                    haben2 = "";

                    // The account selection is the same as for AGST and SOLI: in MKK mode both
                    // accounts are the WU church-tax account, otherwise they come from the KIST
                    // record.
                    if (isMKK)
                    {
                        haben1 = sKist;
                        haben2 = sKist;
                    }
                    else
                    {
                        haben1 = konto.KIST["HK_Steuerabzug"].ToString();
                        haben2 = konto.KIST["HK_Gutschrift"].ToString();
                    }

                    sHaben = "(abzuführende Kirchensteuer)";
                    sHaben2 = "(Gutschrift Kirchensteuer)";
                    sHabenSHabenL = "Haben";

                    string konfTitle1 = string.Empty;
                    string konfTitle2 = string.Empty;

                    // With UseKistam, the labels come from GetKiStAM at the report date: the
                    // account holder always, and the second person only when PERSON_ID2 is set and
                    // positive. Otherwise the labels come from the person's two denomination ids.
                    // Missing values leave a label empty.
                    if (GVars.getInstance.UseKistam)
                    {
                        DateTime dt = Convert.ToDateTime(drw["Datum"]);
                        konfTitle1 = GetKiStAM(konto.Person_ID, dt);
                        if (konto.Konto["PERSON_ID2"] != System.DBNull.Value && Convert.ToInt64(konto.Konto["PERSON_ID2"]) > 0)
                        {
                            konfTitle2 = GetKiStAM(konto.Person_ID2, dt);
                        }
                    }
                    else
                    {
                        if (konto.Person["fkKONFESSION_ID_1"] != System.DBNull.Value)
                            konfTitle1 = CBuLoStD.KONFESSIONGetName(Convert.ToInt64(konto.Person["fkKONFESSION_ID_1"]));
                        if (konto.Person["fkKONFESSION_ID_2"] != System.DBNull.Value)
                            konfTitle2 = CBuLoStD.KONFESSIONGetName(Convert.ToInt64(konto.Person["fkKONFESSION_ID_2"]));
                    }

                    // Unlike AGST and SOLI, netting here needs only identical accounts, not the GS
                    // feature. The feature only decides whether a larger paid amount turns the
                    // line into a Soll credit.
                    if (haben1 == haben2)
                    {
                        if (CCustomerCtrl.getInstance.HasFeature((int)eFeature.F_Feature_GS) && gezahlte_Abgeltungssteuer > calced_Abgeltungssteuer)
                        {
                            haben1 = haben2;
                            sHaben = sHaben2;
                            sHabenSHabenL = "Soll";
                        }

                        // The netted amount is the absolute gap between paid and calculated church
                        // tax. Both values were already rounded above.
                        decimal diff = Math.Abs(gezahlte_Abgeltungssteuer - calced_Abgeltungssteuer);
                        tb.SetPadding(5, 5, 5, 0);
                        tb.AddRow(new string[] { haben1, sHabenSHabenL, string.Format("{0}", CU_GV.ToCurrency(diff)), "€" });
                        tb.SetPadding(5, 0, 5, diff > 0 ? 0 : 5);
                        tb.AddRow(new string[] { sHaben }, 8, 0, 0);

                        // 2019-12-17: war ["Haben"]: only for the actual print not the gs
                        if (diff >= 0.01m && sHabenSHabenL == "Haben")
                        {
                            // The denomination breakdown is printed only under a Haben line of at
                            // least one cent. Each share is the absolute gap between that
                            // denomination's paid and calculated amounts. Example: calculated 8.00
                            // and 4.00, paid 6.00 and 3.00, give a 3.00 line with shares 2.00 and
                            // 1.00. If both gaps are zero, the whole difference is shown under the
                            // first label.
                            decimal diff2 = Math.Abs(gezahlt1 - calced1); // only diff should be printed
                            decimal diff3 = Math.Abs(gezahlt2 - calced2);
                            if (diff2 == 0 && diff3 == 0)
                                diff2 = diff; // normaler Modus => beide Konfessionen die Volle Differenz

                            tb.AddRow(new string[] { "davon:" }, 8, 0, 0);
                            // aus irgendeinem Grunde kommt sonst der default PDF-Wert...
                            tb.Columns[0].PadLeft = 30;
                            if (diff2 >= 0.01m)
                                tb.AddRow(new string[] { konfTitle1, "Haben", string.Format("{0}", CU_GV.ToCurrency(diff2)), "€" }, 8, 0, 0);

                            if (diff3 >= 0.01m)
                                tb.AddRow(new string[] { konfTitle2, "Haben", string.Format("{0}", CU_GV.ToCurrency(diff3)), "€" }, 8, 0, 0);
                        }
                    }
                    else
                    {
                        // With separate deduction and credit accounts, the full calculated church
                        // tax is booked as Haben, followed by its denomination shares.
                        decimal diff = Math.Abs(calced_Abgeltungssteuer);
                        tb.SetPadding(5, 5, 5, 0);
                        tb.AddRow(new string[] { haben1, "Haben", string.Format("{0}", CU_GV.ToCurrency(diff)), "€" });
                        tb.SetPadding(5, 0, 5, diff > 0 ? 0 : 5);
                        tb.AddRow(new string[] { sHaben }, 8, 0, 0);


                        // The breakdown appears only when the church tax is at least one cent. If
                        // KIST_1 and KIST_2 are both zero, the whole amount is shown under the
                        // first denomination.
                        if (diff >= 0.01m)
                        {
                            if (calced1 == 0 && calced2 == 0)
                                calced1 = diff; // normaler Modus => beide Konfessionen die Volle Differenz

                            tb.AddRow(new string[] { "davon:" }, 8, 0, 0);
                            // aus irgendeinem Grunde kommt sonst der default PDF-Wert...
                            tb.Columns[0].PadLeft = 30;
                            if (calced1 >= 0.01m)
                                tb.AddRow(new string[] { konfTitle1, "Haben", string.Format("{0}", CU_GV.ToCurrency(calced1)), "€" }, 8, 0, 0);

                            if (calced2 >= 0.01m)
                                tb.AddRow(new string[] { konfTitle2, "Haben", string.Format("{0}", CU_GV.ToCurrency(calced2)), "€" }, 8, 0, 0);
                        }

                        // only if the sep Konto is used, print the GS position
                        if (CCustomerCtrl.getInstance.HasFeature((int)eFeature.F_Feature_GS) && gezahlte_Abgeltungssteuer >= 0.01m)
                        {
                            // The credit line needs the GS feature and a paid amount of at least
                            // one cent. Its shares come from the KonfSplit result; if both shares
                            // are zero, the whole paid amount is shown under the first label.
                            if (gezahlt1 == 0 && gezahlt2 == 0)
                                gezahlt1 = gezahlte_Abgeltungssteuer; // normaler Modus => beide Konfessionen die Volle Differenz

                            tb.SetPadding(5, 5, 5, 0);
                            tb.AddRow(new string[] { haben2, "Soll", string.Format("{0}", CU_GV.ToCurrency(gezahlte_Abgeltungssteuer)), "€" });
                            tb.SetPadding(5, 0, 5, 0);
                            tb.AddRow(new string[] { sHaben2 }, 8, 0, 0);
                            tb.AddRow(new string[] { "davon:" }, 8, 0, 0);
                            // aus irgendeinem Grunde kommt sonst der default PDF-Wert...
                            tb.Columns[0].PadLeft = 30;
                            if (gezahlt1 >= 0.01m)
                                tb.AddRow(new string[] { konfTitle1, "Haben", string.Format("{0}", CU_GV.ToCurrency(gezahlt1)), "€" }, 8, 0, 0);
                            if (gezahlt2 >= 0.01m)
                                tb.AddRow(new string[] { konfTitle2, "Haben", string.Format("{0}", CU_GV.ToCurrency(gezahlt2)), "€" }, 8, 0, 0);
                        }
                    }
                }
                // Resets the indentation raised in the church-tax breakdown, so the total row
                // starts at the normal left edge.
                tb.Columns[0].PadLeft = 0;
                tb.SetPadding(5, 10, 5, 0);
                // The payout total is the absolute amount of the last row of konto.Nachtraege, not
                // a sum of the booking lines above. The Nachtraege table needs at least one row
                // here.
                decimal Auszahlung = Math.Abs(Convert.ToDecimal(konto.Nachtraege.Rows[konto.Nachtraege.Rows.Count - 1]["NACHTRAGS_BETRAG"]));
                title1 = string.Format("{0}", CU_GV.ToCurrency(Auszahlung));
                // The total row uses a size-11 style, with its amount in the same value column as
                // the booking amounts.
                tb.AddRow(new string[] { "Auszahlungsbetrag gesamt", "", title1, "€" }, 11, 1, 0);
                pdfDoc.Doc.Add(tb.Table);

                // The transfer table differs by mode. For a mass closing it lists only the housing
                // company's target account and RZA_WU. Otherwise it shows the tenant and the
                // company side by side, with RZA_Mieter and RZA_WU.
                CU_Pdf_Table t1 = new CU_Pdf_Table(100, 1, 20);
                // Both amounts are read before the branch, although the mass-closing layout uses
                // only RZA_WU.
                decimal RZA_Mieter = Convert.ToDecimal(konto.Konto["RZA_Mieter"]);
                decimal RZA_WU = Convert.ToDecimal(konto.Konto["RZA_WU"]);

                // +++ dms 2020-11-19
                if (bMassenAuflsg)
                {
                    t1.AddColumn(1.2f, 0, 10, 0, 0);
                    t1.AddColumn(3.0f, 0, 10, 0, 0);

                    t1.SetPadding(5, 2, 5, 5);
                    t1.Background = Color.LIGHT_GRAY;
                    t1.AddRow(new string[] { "Überweisung auf Konto:", "Wohnungsunternehmen" }, 10, 1, 0);
                    t1.Background = Color.WHITE;

                    t1.SetPadding(5, 5, 5, 0);
                    t1.AddRow(new string[] { "Empfänger:", konto.Konto["WU_DestInhaber"].ToString()});
                    t1.SetPadding(5, 10, 5, 5);
                    t1.AddRow(new string[] { "IBAN:", konto.Konto["WU_DestIBAN"].ToString()});
                    t1.SetPadding(5, 10, 5, 5);
                    t1.AddRow(new string[] { "BIC:", konto.Konto["WU_DestBIC"].ToString()});
                    t1.SetPadding(5, 10, 5, 5);
                    // The transfer amount gets the euro sign appended to the formatted currency
                    // string, unlike the booking table, which uses a separate column for it.
                    t1.AddRow(new string[] { "Überweisungsbetrag:", CU_GV.ToCurrency(RZA_WU) + " €" }, 11, 1, 0);
                    t1.SetPadding(5, 10, 5, 5);
                    t1.AddRow(new string[] { "Verwendungszweck:", konto.Konto["WU_DestZweck"].ToString()});
                }
                else
                {
                    t1.AddColumn(1.2f, 0, 10, 0, 0);
                    t1.AddColumn(1.5f, 0, 10, 0, 0);
                    t1.AddColumn(1.5f, 0, 10, 0, 0);

                    t1.SetPadding(5, 2, 5, 5);
                    t1.Background = Color.LIGHT_GRAY;
                    t1.AddRow(new string[] { "Überweisung auf Konto:", "Mieter", "WU" }, 10, 1, 0);
                    t1.Background = Color.WHITE;

                    t1.SetPadding(5, 5, 5, 0);
                    t1.AddRow(new string[] { "Empfänger:", konto.Konto["DestInhaber"].ToString(), konto.Konto["WU_DestInhaber"].ToString() });
                    t1.SetPadding(5, 10, 5, 5);
                    t1.AddRow(new string[] { "IBAN:", konto.Konto["DestIBAN"].ToString(), konto.Konto["WU_DestIBAN"].ToString()});
                    t1.SetPadding(5, 10, 5, 5);
                    t1.AddRow(new string[] { "BIC:", konto.Konto["DestBIC"].ToString(), konto.Konto["WU_DestBIC"].ToString()});
                    t1.SetPadding(5, 10, 5, 5);
                    t1.AddRow(new string[] { "Überweisungsbetrag:", CU_GV.ToCurrency(RZA_Mieter) + " €", CU_GV.ToCurrency(RZA_WU) + " €" }, 11, 1, 0);
                    t1.SetPadding(5, 10, 5, 5);
                    t1.AddRow(new string[] { "Verwendungszweck:", konto.Konto["DestZweck"].ToString(), konto.Konto["WU_DestZweck"].ToString() });
                }
                pdfDoc.Doc.Add(t1.Table);

                // The signature block with the created, booked and checked lines is appended as
                // the last content before Close.
                CtrlRep.Unterschriften_PDF(pdfDoc,
                    UZeile.Erstellt | UZeile.Gebucht | UZeile.Geprueft);

                // The document is closed before it is returned, so the caller receives a finished
                // file and cannot add more content.
                pdfDoc.Close();

                return pdfDoc;
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.Error, "Report Kontoauflösung Buchung", ex.Message, ex.StackTrace);
                // The message and stack trace are logged here. The exception thrown on to the
                // caller carries only the message.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Builds the customer report through MKK_CreateReport_Kunde_PDFDoc, then saves and shows
        /// it. Returns 0 on success or when reports are disabled, and -1 when no document was
        /// produced.
        /// </summary>
        public int MKK_CreateReport_Kunde(CKonto konto, C_Factors summen)
        {
            if (DisableReports)
                return 0;

            try
            {
                CU_PdfDoc pdfDoc = MKK_CreateReport_Kunde_PDFDoc(konto, summen);
                if (pdfDoc != null)
                {
                    // Saving and showing use the controller's current TRANS_ID field, so it must
                    // be set before this call.
                    Report_SaveShow_PDF(pdfDoc, true, TRANS_ID);
                    return 0;
                }
                else
                    return -1;
            }
            catch (Exception ex)
            {
                // Rethrows with the message only. This method does not log the error itself.
                throw new Exception(ex.Message);
            }
        }
    }
}
