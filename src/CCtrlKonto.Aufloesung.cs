/*
 * Closes savings accounts, either one at a time or in a mass run, and builds the PDF paperwork for
 * them. MassenAufloesung2 checks the permission and the year-end state once and reserves one
 * transaction ID. It then calls AusbuchenOhneZinskap in MsA_MassNoPDF mode for each account, adds
 * each balance to per-product-variant VZ or EK totals, and collects "kontonr;text" lines for
 * successes and failures. These outputs go to CreateReport_MassA, which builds the summary through
 * CreateReport_MassA_PDFDoc and saves it under the shared TRANS_ID field, so the report must be
 * created on the same instance after the run. The remaining helpers look up account holders and
 * the landlord (WU) row, lay out a letter's address, sender, contact and date blocks plus side
 * marks, and append the closing greeting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Forms;
using SCUser;
using ZenmeVio;
using SBUL_BusinessLogic;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Diagnostics;

namespace TelraRa
{
    /// <summary>
    /// Sparbuch Control (Konten, Report)
    /// </summary>
    public partial class CCtrlKonto : CCtrlReport
    {
         /// <summary>
        /// Massenauflösung der übergebenen Konten,
        /// es werden @see TRANS_ID für die Gesamtauflösung ermittelt und ausgegeben.
        /// Die Transaktionen in der DB werden mit der @see TRANS_ID markiert!
        /// </summary>
        /// <param name="appopt">User-ID-Option</param>
        /// <param name="dtKonten">Konten die aufgelöst werden sollen</param>
        /// <param name="gesamt_vz">Summen Produkte VZ</param>
        /// <param name="gesamt_ek">Summen Produkte EK</param>
        /// <param name="aufgeloest">Kontonummern</param>
        /// <param name="fehler">Kontonummern</param>
        /// <param name="transID">TransaktionssID</param>
        /// <exception cref="System.Exception"></exception>
        public void MassenAufloesung2(long appopt, DataTable dtKonten, out Dictionary<long, C_GPVSum> gesamt_vz,
                                                                    out Dictionary<long, C_GPVSum> gesamt_ek,
                                                                    out List<string> aufgeloest,
                                                                    out List<string> fehler,
                                                                    out long transID)
        {
            // Declared outside the loop so the per-row catch can name the account. It is reset to
            // empty at the start of each row, so an error raised before the account is loaded is
            // logged with an empty account number.
            string kontonr = "";
            try
            {
                // Permission is checked once for the whole run. AusbuchenOhneZinskap checks it
                // again for each account.
                if (!CUser.getInstance.Allowed(appopt)) { throw new ZenmeVio.CU_Exception("keine Berechtigung"); }
                // Every account in the run is closed with today as the end date, and its interest
                // period starts on 1 January of the current year.
                DateTime Ende = CU_GV.Today;
                DateTime Start = new DateTime(Ende.Year, 1, 1);
                int iLetztesZinslaufJahr = GetLetztesZinslaufJahr();

                // Only a last interest run in exactly the previous year lets the run proceed.
                // Example for a current year of 2024: a last run of 2024 fails here, a last run of
                // 2022 fails at the next check, and only 2023 passes.
                if (Ende.Year <= iLetztesZinslaufJahr)
                {
                    throw new CU_Exception(string.Format("Für das aktuelle Jahr ({0}) wurde bereits der Jahreszinslauf durchgeführt!\nEs können bis zum Jahresende keine Kontoauflösungen ausgeführt werden.", Ende.Year));
                }

                if (iLetztesZinslaufJahr < (Ende.Year - 1))
                {
                    throw new CU_Exception("Der Jahres-Endlauf für ein vergangenes Jahr wurde noch nicht ausgeführt!\nKonten können erst wieder aufgelöst werden, wenn der Jahres-Endlauf durchgeführt wurde.");
                }

                // The product totals are indexed directly by GPV_ID further down. A variant that
                // is not a key in these dictionaries throws inside the row's try and is recorded
                // as an error for that account.
                gesamt_vz = CreateGPVSummen(false, null);
                gesamt_ek = CreateGPVSummen(true, null);
                // The out lists are created only after the checks pass. An early failure reaches
                // the caller as an exception, with no partial results.
                aufgeloest = new List<string>();
                fehler = new List<string>();

                // TRANS_ID is a field; AusbuchenOhneZinskap books every account under it, and
                // CreateReport_MassA reads it.
                TRANS_ID = 0;
                // The run transaction is created without a KONTO_ID, unlike the per-account one in
                // AusbuchenOhneZinskap, and uses the same TRANS_ID_appr value 11. Add returns the
                // new ID, and a result of zero or less stops the run before any account is
                // touched.
                DBC_Trans trans = new DBC_Trans("A");
                trans.TRANS_ID_appr = 11;
                if ((TRANS_ID = trans.Add()) <= 0)
                {
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                }
                // The caller receives the same ID that is now held in the TRANS_ID field.
                // AusbuchenOhneZinskap gets it as transID, so it reuses the ID instead of creating
                // its own.
                transID = TRANS_ID;
                // This mode stays in effect during the bookings. CreateReport_MassA_PDFDoc later
                // switches it to RM_MassA.
                myReportMode = ReportMode.RM_AufBuchung;
                
                // Progress runs from 0 up to the row count. The percentage is computed before the
                // increment, so with 4 rows the reports are 0, 25, 50 and 75. With no rows the
                // loop body never runs, so the division is never reached.
                ZenmeVio.CU_ProgressParam param = new ZenmeVio.CU_ProgressParam(0, dtKonten.Rows.Count, 0);
                foreach (DataRow dr in dtKonten.Rows)
                {
                    // Each account has its own try, so one failing account is logged and listed
                    // while the rest of the run continues.
                    try
                    {
                        kontonr = "";
                        UpdateProgress((param.Current * 100) / param.MaxVal, string.Empty);
                        param.Current++;
                        // A DBNull KONTO_ID makes Convert throw. That error, like the explicit
                        // zero check, is recorded with an empty account number because the account
                        // has not been loaded yet.
                        long KontoID = Convert.ToInt64(dr["KONTO_ID"]);
                        if (KontoID == 0)
                        {
                            throw new Exception("Die KONTO_ID ist 0 ???");
                        }
                        CKonto konto = MU_LoadKonto(KontoID, null, null, null, null);
                        // The number is set right after loading, so every later failure for this
                        // row is reported with its account number.
                        kontonr = konto.KontoNr;
                        // GPV_ID, balance and equity flag are read before the booking, so the
                        // totals use the balance as it was before closing.
                        long gpvId = Convert.ToInt64(konto.Konto["GPV_ID"]);
                        decimal saldo = Convert.ToDecimal(konto.Konto["SALDO"]);
                        bool EK = Convert.ToBoolean(konto.Konto["Eigenkapital"]);
                        // Each account is booked under the shared run ID. MsA_MassNoPDF skips
                        // the per-account year-run checks, because they were already done once
                        // above.
                        AusbuchenOhneZinskap(appopt, konto, Start, Ende, false, false, 0.0m, transID, MassA.MsA_MassNoPDF);
                        // The Eigenkapital flag chooses the dictionary. Non-equity accounts are
                        // added to the VZ totals and equity accounts to the EK totals, each adding
                        // its balance and a count of one.
                        if (!EK)
                        {
                            gesamt_vz[gpvId].Saldo += saldo;
                            gesamt_vz[gpvId].Anzahl += 1;
                        }
                        else
                        {
                            gesamt_ek[gpvId].Saldo += saldo;
                            gesamt_ek[gpvId].Anzahl += 1;
                        }
                        // Success entries have the form "kontonr;formatted balance". The report
                        // splits them on ';' and prints the first two parts.
                        aufgeloest.Add(string.Format("{0};{1}", kontonr, ZenmeVio.CU_GV.ToCurrency(saldo)));
                    }
                    catch (Exception exim)
                    { 
                        // Error entries have the same "kontonr;message" form. The report prints
                        // only the part after the first ';', so a message that contains ';'
                        // appears shortened.
                        fehler.Add(string.Format("{0};{1}", kontonr, exim.Message));
                        ZenmeVio.CU_Logging.Log(U_LogType.Error, "MassenAuflsg: KtoNr='" + kontonr + "'", exim.Message, string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message and the inner exception of the caught exception are carried
                // over. The caller therefore always receives a plain Exception, whatever type was
                // thrown.
                throw new Exception(ex.Message, ex.InnerException);
            }
        }
        /// <summary>
        /// Es wird nur ausgebucht (kein ZinsNachErtrag), das Konto wird aufgelöst
        /// </summary>
        /// <param name="appopt">User</param>
        /// <param name="konto">Konto das aufgelöst wird</param>
        /// <param name="start">Die Auflösung des Kontos WIRD dieses Jahr noch verzinst!</param>
        /// <param name="ende">Die Auflösung des Kontos WIRD NICHT (mehr) in diesem Jahr verzinst!</param>
        /// <param name="isMKK">Der zweite Parameter wird verwendet</param>
        /// <param name="inProzent">2. Parameter ist ein Betrag oder ein Prozentsatz</param>
        /// <param name="prozentORabzug">Abzug als Betrag oder als Prozentsatz</param>
        /// <param name="transID">die von der Kombiauflösung zurückgegebene TransaktionsID</param>
        /// <param name="massenauflsg">Mode MassenAuflösung</param>
        /// <exception cref="ZenmeVio.CU_Exception">Exceptions werden für den User weiter gereicht</exception>
        /// <exception cref="System.Exception"></exception>
        /// <exception cref="ZenmeVio.MUI_Exception"></exception>
        public C_Factors AusbuchenOhneZinskap(long appopt, CKonto konto, DateTime start, DateTime ende,
                                            bool isMKK, bool inProzent, decimal prozentORabzug, long transID, MassA massenauflsg)
        {
            try
            {
                // The number is taken from the row here and compared further down with the KontoNr
                // property. A mismatch between the two aborts the closing.
                string ktonr = konto.Konto["KONTONR"].ToString();
                if (!CUser.getInstance.Allowed(appopt)) { throw new CU_Exception("keine Berechtigung"); }

                //wenn Massenauflösung, dann muss der Ende-Termin in diesem Jahr liegen
                DataTable dtKto;
                // The year-end checks run only in MsA_MassPDF mode and are tested against the end
                // date's year, not against today. In MsA_MassNoPDF mode the mass-run caller has
                // already done them once, and in the other modes they are skipped.
                if (massenauflsg == MassA.MsA_MassPDF)
                {
                    int iLetztesZinslaufJahr = GetLetztesZinslaufJahr();

                    if (ende.Year <= iLetztesZinslaufJahr)
                    {
                        throw new CU_Exception(string.Format("Für das aktuelle Jahr ({0}) wurde bereits der Jahreszinslauf durchgeführt!\nEs können bis zum Jahresende keine Kontoauflösungen ausgeführt werden.", ende.Year));
                    }

                    if (iLetztesZinslaufJahr < (ende.Year - 1))
                    {
                        throw new CU_Exception("Der Jahres-Endlauf für ein vergangenes Jahr wurde noch nicht ausgeführt!\nKonten können erst wieder aufgelöst werden, wenn der Jahres-Endlauf durchgeführt wurde.");
                    }
                }
                if (konto == null)
                {
                    throw new Exception("kein Konto geladen");
                }
                // Both values come from the same loaded CKonto: the data row and the property.
                if (ktonr != konto.KontoNr)
                {
                    //das wird in der DB sicherlich auch geprüft - aber auch in der Anwendung
                    throw new Exception("Kontonummer ist falsch");
                }

                //10.9.2014 von notify: die Konten sind schon aufgelöst...
                if (konto.StatusClosed)
                {
                    throw new CU_Exception("Konto ist bereits aufgelöst");
                }

                //die Auflösung soll schnell gehen ... im notify ist es sowieso zu spät ...
                //aber ev. mit notify etwas detaillierter Info "Das Konto ... wurde zwischenzeitlich ... aufgelöst"
                dtKto = DBGet.getColumnsFromTableWhereValeqVal("StatusClosed", "T_KONTEN", "KONTO_ID", konto.Konto_ID);
                if (dtKto != null && dtKto.Rows.Count > 0 && Convert.ToBoolean(dtKto.Rows[0]["StatusClosed"]))
                {
                    // This is thrown as MUI_Exception rather than CU_Exception. The matching catch
                    // below logs it as an error and rethrows it with the same type.
                    throw new MUI_Exception("Das Konto wurde zwischenzeitlich aufgelöst");
                }

                //die History-Algorithmen
                C_Factors FactorsX = new C_Factors(start, ende);
                // Old and new balance are set to the same SALDO, so no interest or deduction is
                // applied. The payout written to Auszahlung equals the current balance.
                FactorsX.Kontosaldo_alt = Convert.ToDecimal(konto.Konto["SALDO"]);
                FactorsX.Kontosaldo_neu = FactorsX.Kontosaldo_alt;

                if (FactorsX != null)
                {
                    //Stand 24.05.2017
                    //auch ohne Zins, Skonto und Nachertrag ist der 'Kontosaldo_neu' verändert worden, es müsste die Rundung sein
                    //da bisher aber noch nichts verändert wurde, wird es mit dem Original Kontosaldo gleich gesetzt.
                    konto.Konto["Auszahlung"] = FactorsX.Kontosaldo_neu;
               
                    // In MKK mode the payout is split between the landlord share RZA_WU and the
                    // tenant share RZA_Mieter. In every other mode both shares are zero.
                    if (isMKK)
                    {
                        //z.Zt bucht es nur MKK auf RZA_WU/RZA_Mieter 
                        if (inProzent)
                        {
                            // prozentORabzug is used as a fraction, not as a percent number.
                            // Example: balance 1000.00 and 0.25 give 250.00 for RZA_WU and
                            // 750.00 for RZA_Mieter. Only the landlord's deduction is rounded, and
                            // the tenant gets the remainder, so the two always add up to the
                            // balance.
                            decimal abzug = CU_DCF.K_Runde(FactorsX.Kontosaldo_neu * prozentORabzug);
                            konto.Konto["RZA_WU"] = abzug;
                            konto.Konto["RZA_Mieter"] = FactorsX.Kontosaldo_neu - abzug;
                        }
                        else
                        {
                            // In amount mode the deduction is capped at the balance. Example: with
                            // a balance of 500.00, a deduction of 200.00 gives 200.00 to RZA_WU
                            // and 300.00 to RZA_Mieter, while 800.00 gives 500.00 and 0.00. A zero
                            // or negative balance sets both shares to zero.
                            if (FactorsX.Kontosaldo_neu > decimal.Zero)
                            {
                                if (FactorsX.Kontosaldo_neu >= prozentORabzug)
                                {
                                    konto.Konto["RZA_Mieter"] = FactorsX.Kontosaldo_neu - prozentORabzug;
                                    konto.Konto["RZA_WU"] = prozentORabzug;
                                }
                                else
                                {
                                    konto.Konto["RZA_Mieter"] = decimal.Zero;
                                    konto.Konto["RZA_WU"] = FactorsX.Kontosaldo_neu;
                                }
                            }
                            else
                            {
                                konto.Konto["RZA_Mieter"] = decimal.Zero;
                                konto.Konto["RZA_WU"] = decimal.Zero;
                            }
                        }
                    }
                    else
                    {
                        // Both shares are still written as zero, so the report row further down
                        // never reads DBNull from them for non-MKK closings.
                        konto.Konto["RZA_Mieter"] = decimal.Zero;
                        konto.Konto["RZA_WU"] = decimal.Zero;
                    }
                    // A closing without a caller's transaction gets its own one tied to
                    // KONTO_ID; a mass run's shared ID marks this booking and the report row.
                    TRANS_ID = transID;
                    DBC_Trans trans = new DBC_Trans("A", konto.Konto_ID);
                    trans.TRANS_ID_appr = 11;
                    // Add runs only when no shared ID was passed, because of the short-circuit: a
                    // single closing with transID 0 gets a new ID bound to this KONTO_ID. With a
                    // positive transID, TRANS_ID keeps the shared value and the trans object is
                    // never added.
                    if (transID <= 0 && (TRANS_ID = trans.Add()) <= 0)
                    {
                        throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                    }
                    // transID now holds the ID that both the booking and the report row use.
                    transID = TRANS_ID;
                    //Parameter Buchungen null
                    if (CBuloKonto.Ausbuchen_DBWrite(konto, FactorsX, ende, null, transID, massenauflsg))
                    {
                        //bestimme die Nachträge, Extensions etc. all unsere Konteninformationen
                        konto.Nachtraege = CBuloKonto.ReadNachtraege(0, konto.Konto_ID);
                        // The report row is written only when Ausbuchen_DBWrite returns true. When
                        // it returns false the method still logs the closing and returns the
                        // factors, with no report row.
                        try
                        {
                            // Each closed account gets its own report row with Anzahl 1, old and
                            // new balance, GPV_ID, the equity flag and the two MKK shares, all
                            // under the booking's transaction ID.
                            DBC_Report DBReport = new DBC_Report("A");
                            DBReport.TRANS_ID = transID;
                            DBReport.Datum = ende;
                            DBReport.Jahr = ende.Year;
                            DBReport.GPV_ID = (int)konto.GPV_ID;
                            DBReport.Eigenkapital = Convert.ToBoolean(konto.Konto["Eigenkapital"]);
                            DBReport.KONTO_ID = konto.Konto_ID;
                            DBReport.KONTONR = konto.KontoNr;
                            DBReport.Anzahl = 1;
                            DBReport.Saldo_alt = FactorsX.Kontosaldo_alt;
                            DBReport.Saldo_neu = FactorsX.Kontosaldo_neu;
                            // Missing values for Kautions_Soll and the two shares are stored as
                            // zero instead of DBNull.
                            if (konto.Konto["Kautions_Soll"] != DBNull.Value)
                            {
                                DBReport.Kautions_Soll = Convert.ToDecimal(konto.Konto["Kautions_Soll"]);
                            }
                            else
                            {
                                DBReport.Kautions_Soll = decimal.Zero;
                            }
                            if (konto.Konto["RZA_Mieter"] != DBNull.Value)
                            {
                                DBReport.RZA_Mieter = Convert.ToDecimal(konto.Konto["RZA_Mieter"]);
                            }
                            else
                            {
                                DBReport.RZA_Mieter = decimal.Zero;
                            }
                            if (konto.Konto["RZA_WU"] != DBNull.Value)
                            {
                                DBReport.RZA_WU = Convert.ToDecimal(konto.Konto["RZA_WU"]);
                            }
                            else
                            {
                                DBReport.RZA_WU = decimal.Zero;
                            }
                            // The ID returned by the INSERT is kept on the account object as
                            // Report_ID.
                            konto.Report_ID = DBReport.DBWrite(CU_Savemode.INSERT);
                        }
                        catch (Exception ex)
                        {
                            // At this point the booking is already written. The failure is
                            // rethrown with a prefix and then logged a second time as an error by
                            // the general catch below.
                            throw new Exception("WriteReport, Konto auflösen.\n" + ex.Message);
                        }
                    }
                }

                //die Protokollierung des Auflösens ... welches Konto wird aufgelöst
                string szMsg = string.Format("Konto-Auflösung ID:{0}, KtoNr.:{1}", konto.Konto_ID, konto.KontoNr);
                // The info log entry is written only when the method gets this far without
                // throwing.
                CU_Logging.Log(U_LogType.Info, szMsg, string.Empty, string.Empty);
                return FactorsX;
            }
            catch (CU_Exception exU)
            {
                // A CU_Exception is logged as a warning but rethrown as a plain Exception that
                // carries only the message. Callers therefore cannot catch it by its original
                // type.
                string caption = "Konto auflösen";
                CU_Logging.Log(U_LogType.Warning, caption, exU.Message, exU.StackTrace);
                throw new Exception(exU.Message);
            }
            catch (MUI_Exception exMUI)
            {
                string caption = "Konto auflösen";
                CU_Logging.Log(U_LogType.Error, caption, exMUI.Message, exMUI.StackTrace);
                throw new MUI_Exception(exMUI.Message);
            }
            catch (Exception ex)
            {
                string caption = "Konto auflösen";
                CU_Logging.Log(U_LogType.Error, caption, ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// erstellt einen MassA-Report auf Grundlage der aufgelösten Konten
        /// </summary>
        /// <param name="ende">Auflösungstag</param>
        /// <param name="gesamt_vz"></param>
        /// <param name="gesamt_ek"></param>
        /// <param name="aufgeloeste"></param>
        /// <param name="fehler"></param>
        /// <param name="mkk"></param>
        /// <returns></returns>
        public int CreateReport_MassA(DateTime ende,
                                        Dictionary<long, C_GPVSum> gesamt_vz,
                                        Dictionary<long, C_GPVSum> gesamt_ek,
                                        List<string> aufgeloeste,
                                        List<string> fehler,
                                        bool mkk)
        {
            // Disabled reports return 0, the same value as a successful save, without building a
            // document.
            if (DisableReports) { return 0; }
            try
            {
                // The return value is 0 when a document was built and saved and -1 when the
                // builder returned null. Errors from the builder are rethrown with their message
                // only.
                CU_PdfDoc pDoc = CreateReport_MassA_PDFDoc(ende, gesamt_vz, gesamt_ek, aufgeloeste, fehler, mkk);

                if (pDoc != null)
                {
                    // TRANS_ID is the field, which after a mass run holds the run's
                    // transaction ID.
                    Report_SaveShow_PDF(pDoc, true, TRANS_ID);
                    // The PDF is saved under the TRANS_ID field, which after MassenAufloesung2
                    // holds the run's ID, so this must follow the run on the same instance.
                    return 0;
                }
                return -1;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        public CU_PdfDoc CreateReport_MassA_PDFDoc(DateTime ende,
                                        Dictionary<long, C_GPVSum> gesamt_vz,
                                        Dictionary<long, C_GPVSum> gesamt_ek,
                                        List<string> aufgeloeste,
                                        List<string> fehler,
                                        bool mkk)
        {
            // Returning null here makes the caller return -1, but CreateReport_MassA already
            // returns 0 on its own check before calling this.
            if (DisableReports) { return null; }
            CU_PdfDoc pDoc = null;
            try
            {
                myReportMode = ReportMode.RM_MassA;
                CU_Logging.Log(U_LogType.Info, "Report 'Massenauflösung' erstellen", string.Empty, string.Empty);

                string BaseFileName = "MassAuflsg";
                // The file goes to the accounting report folder as MassAuflsg_ plus the current
                // time formatted by DateForFilename, so each run gets its own file name.
                string sPDFFile = string.Format("{0}\\{1}_{2}.pdf", CCtrlStatistik.getInstance.PathReportsBuchhaltung, BaseFileName, CU_GV.DateForFilename(CU_GV.Now));
                // The mkk flag changes only the document title between MKK and UL. The heading
                // paragraph added below is fixed.
                string title = string.Format("Sparbuch {0} - Massen-Auflösung", mkk ? "MKK" : "UL");
                string sLogo = "";
                // The customer logo is used only when printing is enabled, a path is set and the
                // file exists. Otherwise an empty logo path is passed.
                if (PrintKundenLogo && KundenLogo.Length > 0 && File.Exists(KundenLogo))
                {
                    sLogo = KundenLogo;
                }
                string pdfFooter = CU_GV.KundenOrt;
                pDoc = new CU_PdfDoc(sPDFFile, title, sLogo, 80f, pdfFooter, CUser.getInstance.WinLogin);
                pDoc.Open();

                //die diversen Fonts
                BaseFont baseFont = BaseFont.CreateFont(pDoc.BFName, BaseFont.CP1252, false);
                // Both fonts come from the document's base font with CP1252 encoding and no
                // embedding, which covers the umlauts and the euro sign used in the texts.
                Font SmallFontBold = new Font(baseFont, 10, Font.BOLD | Font.UNDERLINE);
                Font SmallFont = new Font(baseFont, 10, Font.NORMAL);

                // These are the document defaults: bold 11-point text, padding 5 except on the
                // left, and no border.
                pDoc.FontSize = 11;
                pDoc.FontAttr = Font.BOLD;
                pDoc.PadTop = 5;
                pDoc.PadBottom = 5;
                pDoc.PadLeft = 0;
                pDoc.PadRight = 5;
                pDoc.Border = 0;

                pDoc.Doc.Add(new Paragraph(20f, "Massen-Auflösung von Konten in Sparbuch UL", SmallFontBold));

                CU_Pdf_Table tbl;
                // This first table has two columns, holding the closing date and the Windows login
                // of the user who ran the report.
                tbl = new CU_Pdf_Table(90f, 0, 10);
                tbl.SetPadding(0, 0, 5, 5);

                tbl.AddColumn(1, 0, 10);
                tbl.AddColumn(2, 0, 10);
                tbl.AddRow(new string[] { "Aufgelöst am:", ende.ToShortDateString() });
                tbl.AddRow(new string[] { "Aufgelöst von:", CUser.getInstance.WinLogin });
                pDoc.Doc.Add(tbl.Table);

                // The summary table has six columns: variant, VZ/EK, count, sum, currency sign and
                // HK_Kapital.
                tbl = new CU_Pdf_Table(90f, 0, 10);
                tbl.SetPadding(5, 5, 5, 5);
                int iUlFontSize = 13;

                tbl.AddColumn(4, 0, 10);
                tbl.AddColumn(1, 1, 10);
                tbl.AddColumn(1, 2, 10);
                tbl.AddColumn(2, 2, 10);
                tbl.AddColumn(0.4f, 1, 10);
                tbl.AddColumn(1.5f, 1, 10);
                tbl.Background = Color.LIGHT_GRAY;
                // Gray is set only for the header row and reset to white, so every data row that
                // follows has a white background.
                tbl.AddRow(new string[] { "Produktvariante", "VZ/EK", "Anzahl", "Summe", "", "HK" }, 10, 1, iUlFontSize);
                tbl.Background = Color.WHITE;

                int anz = 0;
                decimal saldo = 0.0m;

                // The loop walks the VZ keys only and looks up the same key in gesamt_ek. A key
                // missing there throws and is handled by the catch at the end, and variants that
                // exist only in gesamt_ek are not printed. Example: VZ with 3 accounts and 3000.00
                // plus EK with 1 account and 500.00 add 4 accounts and 3500.00 to the totals.
                foreach (KeyValuePair<long, C_GPVSum> k in gesamt_vz)
                {
                    // Font sizes mark the row kind: 13 for the VZ row carrying the variant name,
                    // 12 for the EK row below it, and 15 for the grand total.
                    iUlFontSize = 13;
                    tbl.AddRow(new string[] { k.Value.Name, "VZ", k.Value.Anzahl.ToString(), CU_GV.ToCurrency(k.Value.Saldo), "€", k.Value.HK_Kapital }, 10, 0, iUlFontSize);
                    anz += k.Value.Anzahl;
                    saldo += k.Value.Saldo;
                    iUlFontSize = 12;
                    tbl.AddRow(new string[] { "", "EK", gesamt_ek[k.Key].Anzahl.ToString(), CU_GV.ToCurrency(gesamt_ek[k.Key].Saldo), "€", gesamt_ek[k.Key].HK_Kapital }, 10, 0, iUlFontSize);
                    anz += gesamt_ek[k.Key].Anzahl;
                    saldo += gesamt_ek[k.Key].Saldo;
                }
                iUlFontSize = 15;
                tbl.AddRow(new string[] { "Gesamt", "", anz.ToString(), CU_GV.ToCurrency(saldo), "€", "" }, 10, 1, iUlFontSize);

                pDoc.Doc.Add(tbl.Table);

                // The notice is inflected by count. One error gives "wurde 1 Meldung", and three
                // give "wurden 3 Meldungen".
                if (fehler.Count == 0)
                {
                    pDoc.Doc.Add(new Paragraph(20f, "Es wurden keine Meldungen aufgezeichnet.", SmallFont));
                }
                else
                {
                    pDoc.Doc.Add(new Paragraph(20f, string.Format("Im Rahmen der Massenauflösung wurde{0} {1} Meldung{2} aufgezeichnet, siehe letzte Seiten.", fehler.Count > 1 ? "n" : "", fehler.Count, fehler.Count > 1 ? "en" : ""), SmallFont));
                }

                #region Ausgabe der aufgelösten Kontonummern
                // The list of closed accounts starts on a new page. Each entry is split on ';', so
                // it must contain at least one ';' to provide the second column.
                if (aufgeloeste.Count > 0)
                {
                    pDoc.Doc.NewPage();
                    pDoc.Doc.Add(new Paragraph(20f, "Die folgenden Konten wurden aufgelöst", SmallFontBold));

                    tbl = new CU_Pdf_Table(90f, 0, 10);
                    tbl.SetPadding(0, 0, 5, 5);
                    iUlFontSize = 0;

                    tbl.AddColumn(1, 0, 10);
                    tbl.AddColumn(1, 2, 10);
                    tbl.AddColumn(3, 2, 10);
                    tbl.Background = Color.LIGHT_GRAY;
                    tbl.AddRow(new string[] { "Kontonummer", "Saldo [€]" }, 10, 1, iUlFontSize);
                    tbl.Background = Color.WHITE;
                    foreach (string sa in aufgeloeste)
                    {
                        string[] ss = sa.Split(';');
                        tbl.AddRow(new string[] { ss[0], ss[1] }, 10, 0, iUlFontSize);
                    }
                    pDoc.Doc.Add(tbl.Table);
                }
                #endregion

                #region Ausgabe der Meldungen wenn es Meldungen gibt
                // Errors are listed on a separate page after the closed accounts, with the account
                // number and the text after the first ';'.
                if (fehler.Count > 0)
                {
                    pDoc.Doc.NewPage();
                    pDoc.Doc.Add(new Paragraph(20f, "Bei den folgenden Konten sind Meldungen aufgezeichnet worden:", SmallFontBold));

                    tbl = new CU_Pdf_Table(90f, 0, 10);
                    tbl.SetPadding(0, 0, 5, 5);
                    iUlFontSize = 0;

                    tbl.AddColumn(1, 0, 10);
                    tbl.AddColumn(4, 0, 10);
                    tbl.Background = Color.LIGHT_GRAY;
                    tbl.AddRow(new string[] { "Kontonummer", "Hinweis" }, 10, 1, iUlFontSize);
                    tbl.Background = Color.WHITE;
                    foreach (string fe in fehler)
                    {
                        string[] ss = fe.Split(';');
                        tbl.AddRow(new string[] { ss[0], ss[1] }, 10, 0, iUlFontSize);
                    }
                    pDoc.Doc.Add(tbl.Table);
                }
                #endregion
                //Enter-Zeile
                pDoc.Doc.Add(new Paragraph(20f, " ", SmallFont));
                // The signature block gets the created, booked and checked lines.
                CCtrlStatistik.getInstance.Unterschriften_PDF(pDoc, UZeile.Erstellt | UZeile.Gebucht | UZeile.Geprueft);
                // The document is closed here, so the caller receives a finished file and saves or
                // shows it as it is.
                pDoc.Close();
                return (pDoc);
            }
            catch (Exception ex)
            {
                // On any failure the document is closed if it was created, and the error is
                // logged. It is rethrown with a prefix so the caller can tell it came from the
                // mass-closing report.
                if (pDoc != null) pDoc.Close();
                CU_Logging.Log(U_LogType.Error, "MassenAuflsg", ex.Message, ex.StackTrace);
                throw new Exception("MassenAuflsg\n" + ex.Message);
            }
        }

        /// <summary>
        /// sucht alle Konteninhaber in der Mandantendatenbank raus (wenn max. 5: Haupteigentümer & max. 4)
        /// </summary>
        /// <param name="iKontoID">Das Konto</param>
        /// <returns></returns>
        public DataTable GetListeKontoinhaber(long iKontoID)
        {
            try
            {
                // The account row is read by KONTO_ID. When no row exists the method returns null
                // instead of an empty table.
                DataTable dtKonto = CU_DBAccess.getInstance.DBRead(string.Format("select * from {0} where {1}={2}", "T_KONTEN", "KONTO_ID", iKontoID));
                if (dtKonto == null || dtKonto.Rows.Count == 0)
                {
                    return null;
                }
                // Only the first row of this read is used by the overload below.
                return GetListeKontoinhaber(dtKonto);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// sucht alle Konteninhaber in der Mandantendatenbank raus (wenn max. 5: Haupteigentümer & max. 4)
        /// </summary>
        /// <param name="dtKonto">Konto</param>
        /// <returns></returns>
        public DataTable GetListeKontoinhaber(DataTable dtKonto)
        {
            try
            {
                //die Personen bestimmen
                DataTable dtPers = null;
                DataTable dtPers2 = null;
                long pers_id = 0;
                long pers_id2 = 0;
                long pers_id3 = 0;
                long pers_id4 = 0;
                //die *Person* merken
                Int64.TryParse(dtKonto.Rows[0]["PERSON_ID"].ToString(), out pers_id);
                Int64.TryParse(dtKonto.Rows[0]["PERSON_ID2"].ToString(), out pers_id2);
                Int64.TryParse(dtKonto.Rows[0]["PERSON_ID3"].ToString(), out pers_id3);
                Int64.TryParse(dtKonto.Rows[0]["PERSON_ID4"].ToString(), out pers_id4);
                //die Adressen-Tabelle
                string sqlstr = string.Format("SELECT * FROM T_PERSONEN WHERE (PERSON_ID={0})", pers_id);

                // The primary holder is always queried, even when pers_id is 0. This result table
                // receives the other holders' rows in the order PERSON_ID2, 3 and 4, so the list
                // holds at most four rows when the primary query returns one. A null result makes
                // the first append throw, which is rethrown with a prefix.
                dtPers = CU_DBAccess.getInstance.DBRead(sqlstr);

                if (pers_id2 > 0)
                {
                    sqlstr = string.Format("SELECT * FROM T_PERSONEN WHERE (PERSON_ID={0})", pers_id2);
                    dtPers2 = CU_DBAccess.getInstance.DBRead(sqlstr);
                    if (dtPers2 != null && dtPers2.Rows.Count > 0)
                    {
                        // Only the first row of each lookup is copied in by value through its
                        // ItemArray. Its column layout matches because the same SELECT * on
                        // T_PERSONEN produced it, and repeated IDs are appended again.
                        dtPers.Rows.Add(dtPers2.Rows[0].ItemArray);
                    }
                }

                if (pers_id3 > 0)
                {
                    sqlstr = string.Format("SELECT * FROM T_PERSONEN WHERE (PERSON_ID={0})", pers_id3);
                    dtPers2 = CU_DBAccess.getInstance.DBRead(sqlstr);
                    if (dtPers2 != null && dtPers2.Rows.Count > 0)
                    {
                        dtPers.Rows.Add(dtPers2.Rows[0].ItemArray);
                    }
                }

                if (pers_id4 > 0)
                {
                    sqlstr = string.Format("SELECT * FROM T_PERSONEN WHERE (PERSON_ID={0})", pers_id4);
                    dtPers2 = CU_DBAccess.getInstance.DBRead(sqlstr);
                    if (dtPers2 != null && dtPers2.Rows.Count > 0)
                    {
                        dtPers.Rows.Add(dtPers2.Rows[0].ItemArray);
                    }
                }

                return dtPers;
            }
            catch (Exception ex)
            {
                throw new Exception("getListeKontoinhaber: " + ex.Message);
            }
        }

        /// <summary>
        /// ermittelt anhand der Konto_ID die WU-Daten (also Vermieter)
        /// </summary>
        /// <param name="iKontoID"></param>
        /// <returns></returns>
        public DataTable GetWUzuKontoID(long iKontoID)
        {
            try
            {
                // The landlord is found through the account's WU_ID, and every T_MKK_WU column is
                // returned.
                string sqlstr = "SELECT T_MKK_WU.* FROM T_MKK_WU INNER JOIN T_KONTEN ON T_MKK_WU.WU_ID = T_KONTEN.WU_ID WHERE T_KONTEN.KONTO_ID=" + iKontoID.ToString();

                DataTable dtWU = CU_DBAccess.getInstance.DBRead(sqlstr);
                // No match is returned as null, not as an empty table.
                if (dtWU != null && dtWU.Rows.Count > 0)
                {
                    return dtWU;
                }
                return null;
            }
            catch (Exception ex)
            {
                throw new Exception("GetWUzuKontoID: " + ex.Message);
            }
        }

        /// <summary>
        /// Namensauflistung in der Form "Vorname Name" für das Adressfeld
        /// </summary>
        /// <param name="dtPers">Kontoinhaberadressen</param>
        /// <returns></returns>
        private string GetAdrNamen(DataTable dtPers)
        {
            try
            {
                // Each holder becomes "VORNAME NAME", with a line break between entries and none
                // after the last. Two rows give "VORNAME NAME\nVORNAME NAME", and an empty table
                // gives an empty string.
                string strNamen = "";
                int n = 0;
                foreach (DataRow drAdr in dtPers.Rows)
                {
                    strNamen += string.Format("{0} {1}", drAdr["VORNAME"].ToString(), drAdr["NAME"].ToString());
                    n++;
                    if (n < dtPers.Rows.Count)
                    {
                        strNamen += "\n";
                    }
                }
                return strNamen;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        private string GetAdresse(DataTable dtPers)
        {
            try
            {
                // Only the first holder's address is used. House number and its suffix are joined
                // without a space, an address supplement gets its own line only when it is
                // non-empty, and postcode and town follow on the last line.
                string sHausNr = string.Format("{0} {1}{2}", dtPers.Rows[0]["Strasse"].ToString(), dtPers.Rows[0]["HausNr"].ToString(), dtPers.Rows[0]["HausNr_Zusatz"].ToString());
                if (dtPers.Rows[0]["AdrZusatz"] != DBNull.Value && dtPers.Rows[0]["AdrZusatz"].ToString().Length > 0)
                {
                    sHausNr = string.Format("{0}\n{1}", sHausNr, dtPers.Rows[0]["AdrZusatz"].ToString());
                }
                sHausNr = string.Format("{0}\n{1} {2}", sHausNr, dtPers.Rows[0]["POSTLEITZAHL"].ToString(), dtPers.Rows[0]["ORT"].ToString()); 
                return sHausNr;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Initialisierung des PDF-Dokumentes:
        /// für den Brief an den Kontoinhaber werden die Schriften an die vorgegebenen Werte angepasst
        /// </summary>
        /// <returns></returns>
        private CU_PdfDoc InitPdfBrief(CU_PdfDoc PDoc, string sPDFFile, bool bAnVermieter, DataTable dtPers, DataTable dtWU, string sLogo, float fLogoPercent, string sLogoFuss, float fLogoFussPercent)
        {
            // This is a fixed false, so the fold cross is not drawn and every text rectangle below
            // is drawn without an outline.
            bool markInRectangle = false;

            // A new document is created and given letter defaults only when none is passed. A
            // passed document is reused as it is, which lets several letters go into one file.
            if (PDoc == null)
            {
                PDoc = new CU_PdfDoc(sPDFFile, sLogo, fLogoPercent, sLogoFuss, fLogoFussPercent);
                PDoc.Open();
                PDoc.FontSize = 10;
                PDoc.FontAttr = Font.NORMAL;
                PDoc.PadTop = 0;
                PDoc.PadBottom = 0;
                PDoc.PadLeft = 0;
                PDoc.PadRight = 0;
                PDoc.Border = 15;
            }
            BaseFont baseFont = BaseFont.CreateFont(PDoc.BFName, BaseFont.CP1252, false);
            Font font10b = new Font(baseFont, 10, Font.NORMAL);
            Font zLoSchFont = new Font(baseFont, 8, Font.NORMAL);
            Font StruNrFont = new Font(baseFont, 6, Font.UNDERLINE);
            PdfContentByte to = PDoc.ContentByte(10,0.5f);     //die Zeilenbreite muss jetzt 0,5 sein
            //Falzmarken Start
            float iMarkOffsetY = -10;
            if (markInRectangle)
            {
                PDoc.Line(to, -5, iMarkOffsetY + 0, 5, iMarkOffsetY + 0);
                PDoc.Line(to, 0, iMarkOffsetY - 5, 0, iMarkOffsetY + 5);
            }

            //die Absenderzeile über dem Adressfeld
            string st0;
            // For this one tenant value the sender line leaves out the street, and every other
            // tenant value includes it.
            if (CU_GV.Mandant == "ZALREDOR_MIVAVIK")
            {
                st0 = string.Format("{0} | {1} {2}", CU_GV.KundenName, CU_GV.KundenPLZ, CU_GV.KundenOrt);
            }
            else
            {
                st0 = string.Format("{0} | {1} | {2} {3}", CU_GV.KundenName, CU_GV.KundenStrNr, CU_GV.KundenPLZ, CU_GV.KundenOrt);
            }
            PDoc.TextRect(to, st0, 5, iMarkOffsetY + 45, 80, 5, 4, StruNrFont, markInRectangle, 0, 0, 0);

            // A letter to the landlord takes its address from the first dtWU row, while holder
            // letters use the names and address from dtPers.
            if (bAnVermieter)
            {              //Absenderadresse = Vermieter
                string NAME = dtWU.Rows[0]["NAME"].ToString();
                string STRASSE = dtWU.Rows[0]["STRASSE_NR"].ToString();
                string POSTLEITZAHL = dtWU.Rows[0]["POSTLEITZAHL"].ToString();
                string ORT = dtWU.Rows[0]["ORT"].ToString();
                string st1 = string.Format("{0}\n{1}\n{2} {3}", NAME, STRASSE, POSTLEITZAHL, ORT);
               
                //13.6.2015 14pt (1em = 10pt) --> empirischer Faktoren 1,4*1,15 = 161% für 3 Zeilen --> x * 1,25 = 4; x = 32/5
                PDoc.TextRect(to, st1, 5, iMarkOffsetY + 50, 80, 40, 6, font10b, markInRectangle, 0, 0, 0);
            }
            else
            {
                string Name = GetAdrNamen(dtPers);
                //Anz Namenzeilen 1, 2, 3
                float NameHoehe = dtPers.Rows.Count * 4 + 2;
                PDoc.TextRect(to, Name, 5, iMarkOffsetY + 50, 80, NameHoehe, 4, font10b, markInRectangle, 0, 0, 0);
                string Anschrift = GetAdresse(dtPers);
                PDoc.TextRect(to, Anschrift, 5, iMarkOffsetY + NameHoehe + 50, 80, 40 - NameHoehe, 6, font10b, markInRectangle, 0, 0, 0);
            }

            string sAstrTeleInfo;
            // The contact block depends on the tenant. The default branch reads Telefon_1 from the
            // first dtWU row, so for such tenants dtWU must have a row even in letters to holders.
            switch (CU_GV.Mandant)
            {
                case "ZALREDOR_MIVAVIK":
                    sAstrTeleInfo = string.Format("Marktservice\n{0}\n{1} {2}\n\nTelefon {3}\nTelefax {4}\nEmail {5}",
                        CU_GV.KundenStrNr, CU_GV.KundenPLZ, CU_GV.KundenOrt,
                        CU_GV.KundenTelefon, CU_GV.KundenFax, CU_GV.KundenEmail);
                    //Absenderinfo: Absenderin, Strasse, PLZOrt, Anrede mit Name etc.
                    PDoc.TextRect(to, sAstrTeleInfo, 130, iMarkOffsetY + 45, 70, 50, 5, zLoSchFont, markInRectangle, 0, 0, 0);
                    break;
                case "ZALREDOR":
                    sAstrTeleInfo = string.Format("Ihr Ansprechpartner:\nMarktservice\nTel.: {0}\nFAX: {1}\nEmail: {2}",
                        CU_GV.KundenTelefon, CU_GV.KundenFax, CU_GV.KundenEmail);
                    //Absenderinfo: Absenderin, Strasse, PLZOrt, Anrede mit Name etc.
                    PDoc.TextRect(to, sAstrTeleInfo, 130, iMarkOffsetY + 45, 70, 50, 5, zLoSchFont, markInRectangle, 0, 0, 0);
                    break;
                default:
                    //13.6.2015 Ansprechpartner aus T_Wu_MKK - immer Telefon_1
                    string sTelefon1 = dtWU.Rows[0]["Telefon_1"].ToString();
                    sAstrTeleInfo = string.Format("Ihr Ansprechpartner:\nKautions-Service-Team\nTel.: {0}", sTelefon1);
                    //Absenderinfo: Absenderin, Strasse, PLZOrt, Anrede mit Name etc.
                    PDoc.TextRect(to, sAstrTeleInfo, 130, iMarkOffsetY + 45, 55, 40, 6, zLoSchFont, markInRectangle, 0, 0, 0);
                    break;
            }

            // The letter shows today's date, not the closing date of the account.
            string sDatum = CU_GV.Today.ToShortDateString();
            //Datum, Gez-Nr etc.
            PDoc.TextRect(to, sDatum, 130, iMarkOffsetY + 90, 55, 40, 6, font10b, markInRectangle, 0, 0, 0);

            //Info-Zeile
            PDoc.Line(to, -20, iMarkOffsetY + 105, -15, iMarkOffsetY + 105);
            //Start Brieftext
            PDoc.Line(to, -20, iMarkOffsetY + 148.5f, -15, iMarkOffsetY + 148.5f);
            //oberer Sockel und Falz, unterer Rand
            PDoc.Line(to, -20, iMarkOffsetY + 210, -15, iMarkOffsetY + 210);

            // The passed or newly created document is returned open, so body text can be added
            // after this header.
            return PDoc;
        }

        private void AddBriefGruss(CU_PdfDoc pDoc, Font fFont)
        {
            try
            {
                string strGRuss;
                // The greeting depends on the tenant. The two listed values get "Mit freundlichen
                // Grüßen", and all others get "Freundlich grüßt Sie".
                switch (CU_GV.Mandant)
                {
                    case "ZALREDOR":
                    case "ZALREDOR_MIVAVIK":
                        strGRuss = "\n\nMit freundlichen Grüßen";
                        break;
                    default:
                        strGRuss = "\n\nFreundlich grüßt Sie";
                        break;
                }
                pDoc.Doc.Add(new Paragraph(15f, strGRuss, fFont));
                // The customer name follows the greeting as the signing party.
                pDoc.Doc.Add(new Paragraph(15f, "\n" + CU_GV.KundenName, fFont));

                switch (CU_GV.Mandant)
                {
                    case "ZALREDOR":
                    case "ZALREDOR_MIVAVIK":
                        // Only the two listed tenant values get the note that the letter is
                        // machine-made and unsigned.
                        pDoc.Doc.Add(new Paragraph(15f, "\n\nDieser Brief ist maschinell erstellt wird nicht unterschrieben.", fFont));
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // The message and the caught exception's inner exception are kept, but the caller
                // receives a plain Exception.
                throw new Exception(ex.Message, ex.InnerException);
            }
        }
    }
}
