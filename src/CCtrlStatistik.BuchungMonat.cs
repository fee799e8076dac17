/*
 * Builds the monthly booking report as a PDF and records which month was last reported. The
 * monthly builder loads the month's account closures for one GPV entry, or for all of them when no
 * GPV row is found. It sums those closures into two DBC_Report accumulators and splits the tax
 * amounts by federal state and by religion or confession. From these it draws a summary table of
 * postings, a list of closed accounts, the split tables and a signature page, then stores the
 * month if it is newer than the stored one. The yearly method checks a permission, builds the
 * yearly document through CreateReport_Buchung_Jahr_PDFDoc and passes it to Report_SaveShow_PDF.
 */
namespace TelraRa
{
    #region using
    using System;
    using System.Data;
    using System.IO;

    using ZenmeVio;

    using iTextSharp.text;
    using iTextSharp.text.pdf;

    using SCUser;
    using SBUL_BusinessLogic;
    #endregion

    #region public class CCtrlStatistik : CCtrlReport
    public partial class CCtrlStatistik : CCtrlReport
    {
        #region PDF Dokument erstellen
        #region public ZenmeVio.CU_PdfDoc CreateReport_Buchung_Monat_PDFDoc(int jahr, int monat, long gpv_id, bool endlauf, bool isMKK)
        /// <summary>
        /// Report eines Buchungsdurchlaufes für Monat erzeugen
        /// </summary>
        /// <param name="jahr">Wertstellungsjahr</param>
        /// <param name="monat">Wertstellungsmonat</param>
        /// <param name="gpv_id">ID aus GPV</param>
        /// <param name="isMKK">Report nach Kontoart (MKK) oder nach Produktvariante (UL)</param>
        /// <returns>PDF-Datei</returns>
        public ZenmeVio.CU_PdfDoc CreateReport_Buchung_Monat_PDFDoc(int jahr, int monat, long gpv_id, bool endlauf, bool isMKK)
        {
            // When reports are disabled the method returns null at once, without logging or
            // updating the stored last month, so callers must accept a null document.
            if (DisableReports) return null;

            // Declared outside the try block so the catch handler can close a document that was
            // already opened when a later step failed.
            CU_PdfDoc pdfDoc = null;
            CU_Logging.Log(U_LogType.LogOut, string.Format("Buchungsreport Monat '{0:D2}/{1}' erstellen", monat, jahr), string.Empty, string.Empty);

            try
            {
                // Stored in the instance field before any data is loaded, so other members of the
                // class see the monthly booking mode while this report is built.
                myReportMode = ReportMode.RM_BuchMonat;
                // Becomes the last part of the file name, and is replaced by the sum variant when
                // no GPV row exists.
                string techName = "R_Buchung_Monat";

                string reportName;
                // This one table feeds the totals, the state and church tax splits, and the
                // closed-accounts list on the second page.
                DataTable dt = CBuLoStatistik.GetRepAufloesungenInMonat(jahr, monat, gpv_id);

                // A null GPV row switches the whole method to the summed layout: file name,
                // headline, section title and table rows all branch on it.
                DataRow rowGPV = CCtrlStD.GetGPVRow(gpv_id);
                DataRow rowSteuerAGST = CCtrlStD.GetSteuerRow("AGST");
                DataRow rowSteuerSOLI = CCtrlStD.GetSteuerRow("SOLI");
                // Loaded only with the church tax license; every later use of rowSteuerKIST sits
                // behind the same license check, so a null row is never read.
                DataRow rowSteuerKIST = null;
                if (SCUser.CCustomerCtrl.getInstance.HasFeature((long)FilialLicense.SteuerKIST))
                {
                    rowSteuerKIST = CCtrlStD.GetSteuerRow("KIST");
                }
                string LautAendLandtechname;
                if (rowGPV == null)
                {
                    techName = "R_Buchung_MonatSum";
                    reportName = isMKK ? "Summe aller Kontoarten" : "Summe aller Varianten";
                    // Replaces the GPV tech name in the file name, giving
                    // Alle_GPV_yyyy-MM_R_Buchung_MonatSum.pdf for the summed report.
                    LautAendLandtechname = "Alle_GPV";
                }
                else
                {
                    LautAendLandtechname = rowGPV["TechName"].ToString();
                    reportName = rowGPV["Name"].ToString();
                }

                // AddCReports fills both accumulators; repInt feeds every row labelled
                // verzinslich, repNonInt every row labelled nichtverzinslich, and the combined
                // rows add the two.
                DBC_Report repNonInt = new DBC_Report("A");
                DBC_Report repInt = new DBC_Report("A");

                // The split objects are created even for an empty month, so the split pages are
                // still drawn. Only one of auRel and auKonf is non-null, chosen by UseKistam, and
                // the same flag picks which one is printed later.
                C_SplitBLand aufBL = new C_SplitBLand(gpv_id, Convert.ToInt32(jahr));
                C_SplitKonf auKonf = null;
                C_SplitReligion auRel = null;
                if (GVars.getInstance.UseKistam)
                    auRel = new C_SplitReligion(gpv_id, Convert.ToInt32(jahr));
                else
                    auKonf = new C_SplitKonf(gpv_id, Convert.ToInt32(jahr));

                // Endsummen ermitteln
                AddCReports(dt, ref repInt, ref repNonInt);
                // AddCReports has already run on dt before this check, but the splits are only
                // filled when there are rows to distribute.
                if ((dt != null) && dt.Rows.Count > 0)
                {
                    // Steueraufteilung nach zuständigem Landesfinanzamt
                    AddBLandSplitsAuf(dt, ref aufBL);
                    // Without the church tax license the religion and confession splits stay
                    // unfilled, and their page is skipped further down.
                    if (SCUser.CCustomerCtrl.getInstance.HasFeature((long)FilialLicense.SteuerKIST))
                    {
                        if (GVars.getInstance.UseKistam)
                            AddRelSplitsAuf(dt, ref auRel);
                        else
                            AddKonfSplitsAuf(dt, ref auKonf);
                    }
                }

                // Serves only for the yyyy-MM part of the file name; an invalid month such as 13
                // throws here and ends up in the catch handler.
                DateTime da = new DateTime(jahr, monat, 1);
                // For a single GPV the file name is
                // PathReportsBuchhaltung\TechName_yyyy-MM_R_Buchung_Monat.pdf.
                string fileName = string.Format("{0}\\{1}_{2}_{3}.pdf", new object[] { PathReportsBuchhaltung, LautAendLandtechname, da.ToString("yyyy-MM"), techName });

                // The last day of the month comes from DaysInMonth, so month 2 of a leap year
                // gives day 29 and the title reads per that date.
                DateTime dt2 = new DateTime(jahr, monat, DateTime.DaysInMonth(jahr, monat));
                // The MMMM format writes the month name in the current culture, followed by the
                // year and the short month-end date.
                string pdfTitle = string.Format("Sparbuch {0} - Buchungsreport {1:MMMM} {2} per {3}", (isMKK) ? "MKK" : "UL", dt2, jahr, dt2.ToShortDateString());

                // Logo eintragen
                string logoPath = "";
                // A logo path is passed only when printing is enabled, the setting is non-empty
                // and the file exists; otherwise an empty path is used.
                if (PrintKundenLogo && (KundenLogo.Length > 0) && File.Exists(KundenLogo))
                    logoPath = KundenLogo;

                string kundenOrt = CU_GV.KundenOrt;
                pdfDoc = new CU_PdfDoc(fileName, pdfTitle, logoPath, 80f, kundenOrt, SCUser.CUser.getInstance.WinLogin);

                #region PDF-Datei auf: ab hier alles zeichnen/holen Daten.
                // The document must be open before any Doc.Add call below.
                pdfDoc.Open();

                // The Cp1252 encoding covers the umlauts and the € sign used in the labels; the
                // third argument creates the font without embedding it.
                BaseFont bf = BaseFont.CreateFont(pdfDoc.BFName, "Cp1252", false);

                Font fontBoldL = new Font(bf, 11, Font.BOLD); // 11
                Font fontBoldU = new Font(bf, 11, Font.BOLD | Font.UNDERLINE); // 11

                string headline = (isMKK) ? "Kontoart: " : "Produktvariante: ";
                // Only a single GPV adds its tech name in parentheses; the summed report shows
                // just the sum label.
                if (rowGPV == null)
                    headline += reportName;
                else
                    headline += string.Format("{0} ({1})", reportName, LautAendLandtechname);

                pdfDoc.Doc.Add(new Paragraph(20f, headline, fontBoldL));

                if (rowGPV == null)
                    pdfDoc.Doc.Add(new Paragraph(40f, "Summe Kontoauflösungen", fontBoldU));
                else
                    pdfDoc.Doc.Add(new Paragraph(40f, "Buchungsauftrag aus Kontoauflösungen", fontBoldU));
                // Five columns with relative widths 2 : 1 : 0.5 : 1 : 0.5 hold label, count,
                // Soll/Haben side, amount and unit, matching the header row below.
                CU_Pdf_Table table = new CU_Pdf_Table(90f, 1, 20f);
                table.AddColumn(2.0f);
                table.AddColumn(1.0f, Element.ALIGN_RIGHT);
                table.AddColumn(0.5f);
                table.AddColumn(1.0f, Element.ALIGN_RIGHT);
                table.AddColumn(0.5f);
                table.SetPadding(5, 2, 5, 5);

                table.Background = Color.LIGHT_GRAY;
                // The grey background applies only to this header row; it stays set on the table
                // until it is switched back to white for the data rows.
                table.AddRow(new string[] { "Bestandsänderung", "Anzahl", "", "Wert", "WE" }, 10, 1);

                table.Background = Color.WHITE;
                // Most rows reuse one accumulator's Anzahl as their count, while the combined tax
                // and capitalised-interest rows add both counts.
                string anzahl_k_saldo_alt = repNonInt.Anzahl.ToString();
                string saldo_alt_k = string.Format("{0}", CU_GV.ToCurrency(repNonInt.Saldo_alt));
                string anzahl_m_saldo_alt = repInt.Anzahl.ToString();
                string saldo_alt_m = string.Format("{0}", CU_GV.ToCurrency(repInt.Saldo_alt));

                string anzahl_m_zins = repInt.Anzahl.ToString();
                string zins_m = string.Format("{0}", CU_GV.ToCurrency(repInt.Zinsaufwand));
                string anzahl_k_zins = repNonInt.Anzahl.ToString();
                string zins_k_ = string.Format("{0}", CU_GV.ToCurrency(repNonInt.Zinsaufwand));

                string anzahl_k_ao = repNonInt.Anzahl.ToString();
                string ao_k_zins = string.Format("{0}", CU_GV.ToCurrency(repNonInt.AOZinsaufwand));

                string anzahl_cu_saldo = (repInt.Anzahl + repNonInt.Anzahl).ToString();
                // Capitalised interest is the new balance minus the old balance over both groups;
                // old balances of 1000.00 and 0.00 with new balances of 1050.00 and 0.00 give
                // 50.00.
                string cu_saldo_ = string.Format("{0}", CU_GV.ToCurrency((repInt.Saldo_neu + repNonInt.Saldo_neu) - repInt.Saldo_alt - repNonInt.Saldo_alt));

                string anzahl_stAnt = (repInt.Anzahl + repNonInt.Anzahl).ToString();
                string st_ant_ = string.Format("{0}", CU_GV.ToCurrency((repInt.SOLI + repNonInt.SOLI)));
                string anzahl_stAgst = (repInt.Anzahl + repNonInt.Anzahl).ToString();
                string st_agst_ = string.Format("{0}", CU_GV.ToCurrency((repInt.AGST + repNonInt.AGST)));

                // Empty defaults keep the credit and church tax strings defined when a license is
                // missing; the rows that print them are added only under the same license checks.
                string anzahl_kiag_stAnt = string.Empty;
                string st_antG_ = string.Empty;
                string an_ag_stAgst = string.Empty;
                string agst_Gut = string.Empty;
                string anzahl_kist = string.Empty;
                string st_kist_ = string.Empty;
                string kist_Gut = string.Empty;
                string anzahl_kiag_kist = string.Empty;
                if (SCUser.CCustomerCtrl.getInstance.HasFeature((long)FilialLicense.SteuerGutschrift))
                {
                    anzahl_kiag_stAnt = repInt.Anzahl.ToString();
                    st_antG_ = string.Format("{0}", CU_GV.ToCurrency((repInt.SOLI_G + repNonInt.SOLI_G)));
                    an_ag_stAgst = repInt.Anzahl.ToString();
                    agst_Gut = string.Format("{0}", CU_GV.ToCurrency((repInt.AGST_G + repNonInt.AGST_G)));
                }
                if (SCUser.CCustomerCtrl.getInstance.HasFeature((long)FilialLicense.SteuerKIST))
                {
                    anzahl_kist = (repInt.Anzahl + repNonInt.Anzahl).ToString();
                    st_kist_ = string.Format("{0}", CU_GV.ToCurrency((repInt.KIST + repNonInt.KIST)));
                    anzahl_kiag_kist = (repInt.Anzahl + repNonInt.Anzahl).ToString();
                    kist_Gut = string.Format("{0}", CU_GV.ToCurrency((repInt.KIST_G + repNonInt.KIST_G)));
                }
                // The summed layout writes one row per posting. The GPV layout writes each posting
                // as an account row followed by a caption row in size 8 naming what the account
                // is.
                if (rowGPV == null)
                {
                    table.SetPadding(5, 5, 5, 10);
                    // Non-interest-bearing capital and interest rows appear only in the UL report;
                    // MKK reports show just the interest-bearing side.
                    if (!isMKK)
                        table.AddRow(new string[] { "Kapitalsammelkonten nichtverzinslich", anzahl_k_saldo_alt, "", saldo_alt_k, "€" });
                    table.AddRow(new string[] { "Kapitalsammelkonten verzinslich", anzahl_m_saldo_alt, "", saldo_alt_m, "€" });
                    table.AddRow(new string[] { "Zinsaufwandskonten verzinslich", anzahl_m_zins, "Soll", zins_m, "€" });
                    if (!isMKK)
                        table.AddRow(new string[] { "Zinsaufwandskonten nichtverzinslich", anzahl_k_zins, "Soll", zins_k_, "€" });
                    if (GVars.getInstance.AOAufwandVerzinsung)
                        table.AddRow(new string[] { "AO-Zinsaufwände", anzahl_k_ao, "Soll", ao_k_zins, "€" });
                    table.AddRow(new string[] { "kapitalisierte Zinsen (nachrichtlich)", anzahl_cu_saldo, "", cu_saldo_, "€" });
                    table.AddRow(new string[] { "abzuführende Abgeltungssteuer", anzahl_stAgst, "Haben", st_agst_, "€" });
                    // A credit row needs the credit license and at least 0.01 in combined credits,
                    // so credits of zero are left out instead of printed as 0.00.
                    if (SCUser.CCustomerCtrl.getInstance.HasFeature((long)FilialLicense.SteuerGutschrift) && ((repInt.AGST_G + repNonInt.AGST_G) >= 0.01m))
                        table.AddRow(new string[] { "Gutschrift Abgeltungssteuer", an_ag_stAgst, "Soll", agst_Gut, "€" });
                    table.AddRow(new string[] { "abzuführender Solidaritätszuschlag", anzahl_stAnt, "Haben", st_ant_, "€" });
                    if (SCUser.CCustomerCtrl.getInstance.HasFeature((long)FilialLicense.SteuerGutschrift) && ((repInt.SOLI_G + repNonInt.SOLI_G) >= 0.01m))
                        table.AddRow(new string[] { "Gutschrift Solidaritätszuschlag", anzahl_kiag_stAnt, "Soll", st_antG_, "€" });
                    if (SCUser.CCustomerCtrl.getInstance.HasFeature((long)FilialLicense.SteuerKIST))
                    {
                        table.AddRow(new string[] { "abzuführende Kirchensteuer", anzahl_kist, "Haben", st_kist_, "€" });
                        if (SCUser.CCustomerCtrl.getInstance.HasFeature((long)FilialLicense.SteuerGutschrift) && ((repInt.KIST_G + repNonInt.KIST_G) >= 0.01m))
                            table.AddRow(new string[] { "Gutschrift Kirchensteuer", anzahl_kiag_kist, "Soll", kist_Gut, "€" });
                    }
                }
                else
                {
                    if (!isMKK)
                    {
                        // The alternating padding values pair each account row with its caption
                        // row and leave a gap before the next pair.
                        table.SetPadding(5, 5, 5, 0);
                        // The account number comes from the GPV row; a DBNull value prints as an
                        // empty string after "Konto ".
                        table.AddRow(new string[] { "Konto " + rowGPV["HK_Kapital_NZ"]?.ToString(), anzahl_k_saldo_alt, "", saldo_alt_k, "€" });
                        table.SetPadding(5, 0, 5, 10);
                        table.AddRow(new string[] { "(Kapitalsammelkonto nichtverzinslich)" }, 8);
                    }
                    table.SetPadding(5, 5, 5, 0);
                    table.AddRow(new string[] { "Konto " + rowGPV["HK_Kapital_Z"]?.ToString(), anzahl_m_saldo_alt, "", saldo_alt_m, "€" });
                    table.SetPadding(5, 0, 5, 10);
                    table.AddRow(new string[] { "(Kapitalsammelkonto verzinslich)" }, 8);

                    table.SetPadding(5, 5, 5, 0);
                    table.AddRow(new string[] { "HK " + rowGPV["HK_Zinsaufwand"]?.ToString(), anzahl_m_zins, "Soll", zins_m, "€" });
                    table.SetPadding(5, 0, 5, 10);
                    table.AddRow(new string[] { "(Zinsaufwand verzinslich)" }, 8);
                    if (!isMKK)
                    {
                        table.SetPadding(5, 5, 5, 0);
                        table.AddRow(new string[] { "HK " + rowGPV["HK_Zinsaufwand_NZ"]?.ToString(), anzahl_k_zins, "Soll", zins_k_, "€" });
                        table.SetPadding(5, 0, 5, 10);
                        table.AddRow(new string[] { "(Zinsaufwand nichtverzinslich)" }, 8);
                    }
                    if (GVars.getInstance.AOAufwandVerzinsung)
                    {
                        table.SetPadding(5, 5, 5, 0);
                        table.AddRow(new string[] { "HK " + rowGPV["HK_AOZinsaufwand"]?.ToString(), anzahl_k_ao, "Soll", ao_k_zins, "€" });
                        table.SetPadding(5, 0, 5, 10);
                        table.AddRow(new string[] { "(AO-Zinsaufwände)" }, 8);
                    }
                    table.SetPadding(5, 5, 5, 0);
                    table.AddRow(new string[] { "kapitalisierte Zinsen", anzahl_cu_saldo, "", cu_saldo_, "€" });
                    table.SetPadding(5, 0, 5, 10);
                    table.AddRow(new string[] { "(nachrichtlich)" }, 8);

                    table.SetPadding(5, 5, 5, 0);
                    // The tax account numbers come from the tax rows, not the GPV row, so every
                    // GPV report posts tax to the same accounts.
                    table.AddRow(new string[] { "HK " + rowSteuerAGST["HK_Steuerabzug"]?.ToString(), anzahl_stAgst, "Haben", st_agst_, "€" });
                    table.SetPadding(5, 0, 5, 5);
                    table.AddRow(new string[] { "(abzuführende Abgeltungssteuer)" }, 8);
                    if (SCUser.CCustomerCtrl.getInstance.HasFeature((long)FilialLicense.SteuerGutschrift) && ((repInt.AGST_G + repNonInt.AGST_G) >= 0.01m))
                    {
                        table.SetPadding(5, 5, 5, 0);
                        table.AddRow(new string[] { "HK " + rowSteuerAGST["HK_Gutschrift"]?.ToString(), an_ag_stAgst, "Soll", agst_Gut, "€" });
                        table.SetPadding(5, 0, 5, 5);
                        table.AddRow(new string[] { "(Gutschrift Abgeltungssteuer)" }, 8);
                    }
                    table.SetPadding(5, 5, 5, 0);
                    table.AddRow(new string[] { "HK " + rowSteuerSOLI["HK_Steuerabzug"]?.ToString(), anzahl_stAnt, "Haben", st_ant_, "€" });
                    table.SetPadding(5, 0, 5, 10);
                    table.AddRow(new string[] { "(abzuführender Solidaritätszuschlag)" }, 8);
                    if (SCUser.CCustomerCtrl.getInstance.HasFeature((long)FilialLicense.SteuerGutschrift) && ((repInt.SOLI_G + repNonInt.SOLI_G) >= 0.01m))
                    {
                        table.SetPadding(5, 5, 5, 0);
                        table.AddRow(new string[] { "HK " + rowSteuerSOLI["HK_Gutschrift"]?.ToString(), anzahl_kiag_stAnt, "Soll", st_antG_, "€" });
                        table.SetPadding(5, 0, 5, 10);
                        table.AddRow(new string[] { "(Gutschrift Solidaritätszuschlag)" }, 8);
                    }
                    if (SCUser.CCustomerCtrl.getInstance.HasFeature((long)FilialLicense.SteuerKIST))
                    {
                        table.SetPadding(5, 5, 5, 0);
                        table.AddRow(new string[] { "HK " + rowSteuerKIST["HK_Steuerabzug"]?.ToString(), anzahl_kist, "Haben", st_kist_, "€" });
                        table.SetPadding(5, 0, 5, 5);
                        table.AddRow(new string[] { "(abzuführende Kirchensteuer)" }, 8);
                        if (SCUser.CCustomerCtrl.getInstance.HasFeature((long)FilialLicense.SteuerGutschrift) && ((repInt.KIST_G + repNonInt.KIST_G) >= 0.01m))
                        {
                            table.SetPadding(5, 5, 5, 0);
                            table.AddRow(new string[] { "HK " + rowSteuerKIST["HK_Gutschrift"]?.ToString(), anzahl_kiag_kist, "Soll", kist_Gut, "€" });
                            table.SetPadding(5, 0, 5, 5);
                            table.AddRow(new string[] { "(Gutschrift Kirchensteuer)" }, 8);
                        }
                    }
                }

                // The summary table fills the first page; each following section starts on its own
                // page.
                pdfDoc.Doc.Add(table.Table);
                pdfDoc.Doc.NewPage();

                pdfDoc.Doc.Add(new Paragraph(20f, "Aufgelöste Konten", fontBoldU));
                // The closed-accounts list is built from the same data table as the totals above,
                // so the list and the sums cover the same rows.
                table = PdfTable_Aufloesungen(dt);
                pdfDoc.Doc.Add(table.Table);

                pdfDoc.Doc.NewPage();

                pdfDoc.Doc.Add(new Paragraph(20f, "Aufteilung der Abgeltungssteuer nach Bundesländern", fontBoldU));
                // The federal state page is always added, even when the month had no closures to
                // split.
                table = PdfTable_Abgeltungssteuer(aufBL);
                pdfDoc.Doc.Add(table.Table);

                if (SCUser.CCustomerCtrl.getInstance.HasFeature((long)FilialLicense.SteuerKIST))
                {
                    pdfDoc.Doc.NewPage();

                    pdfDoc.Doc.Add(new Paragraph(20f, "Aufteilung der Kirchensteuer nach Konfessionen", fontBoldU));
                    // Uses the same UseKistam flag as the construction above, so the non-null
                    // split object is printed.
                    if (GVars.getInstance.UseKistam)
                        table = PdfTable_Kirchensteuer(auRel);
                    else
                        table = PdfTable_Kirchensteuer(auKonf);
                    pdfDoc.Doc.Add(table.Table);
                }


                pdfDoc.Doc.NewPage();
                // The last page carries signature lines for created, booked and checked.
                Unterschriften_PDF(pdfDoc, UZeile.Erstellt | UZeile.Gebucht | UZeile.Geprueft);
                #endregion

                // The document is closed before the month is stored, so a failure while writing
                // leaves the stored month unchanged.
                pdfDoc.Close();

                int oldMonatsBuchung = 0;
                // Year and month are packed into one comparable integer, so month 12 of year Y
                // gives Y12 and month 1 of year Y+1 gives a larger (Y+1)01.
                int newMonatsBuchung = jahr * 100 + monat;
                // The old value starts at 0, so unless the read sets it, any month counts as
                // newer.
                CU_Property.DBReadIntProperty("R_LetzteMonatsBuchung", ref oldMonatsBuchung);
                // The stored month only moves forward; re-running an earlier month leaves both the
                // property and m_iLetzteMonatsBuchung unchanged.
                if (newMonatsBuchung > oldMonatsBuchung)
                {
                    m_iLetzteMonatsBuchung = newMonatsBuchung;
                    CU_Property.DBWriteProperty("R_LetzteMonatsBuchung", string.Empty, newMonatsBuchung, false);
                }
                return pdfDoc;
            }
            catch (Exception ex)
            {
                // A half-written document is closed first. The rethrown exception carries only the
                // report name and message, while the stack trace goes to the log.
                if (pdfDoc != null) pdfDoc.Close();

                CU_Logging.Log(U_LogType.LogError, "Buchungsreport Monat", ex.Message, ex.StackTrace);
                throw new Exception("Buchungsreport Monat\n" + ex.Message);
            }
        }
        #endregion
        #endregion

        #region public int CreateReport_Buchung_Jahr(long appopt, int jahr, long gpv_id, bool endlauf)
        /// <summary>
        /// Yearly counterpart: it takes the MKK flag from the global settings and returns 0 on
        /// success or when reports are disabled, and -1 when no document was produced.
        /// </summary>
        public int CreateReport_Buchung_Jahr(long appopt, int jahr, long gpv_id, bool endlauf)
        {
            if (DisableReports) return 0;

            try
            {
                // A missing permission throws here and leaves through the catch below with the
                // same message.
                if (!SCUser.CUser.getInstance.Allowed(appopt))
                    throw new Exception("keine Berechtigung");
                CU_PdfDoc pdfDoc = CreateReport_Buchung_Jahr_PDFDoc(jahr, gpv_id, endlauf, GVars.getInstance.IsMKK);

                if (pdfDoc != null)
                {
                    // The document is saved and shown only when the builder returned one.
                    Report_SaveShow_PDF(pdfDoc, true, this.TRANS_ID);
                    return 0;
                }
                return -1;
            }
            catch (Exception ex)
            {
                // Only the message is kept in the rethrown exception; the original type and stack
                // trace are lost.
                throw new Exception(ex.Message);
            }
        }
        #endregion
    }
    #endregion
}
