/*
 * Builds a PDF proposal that pays interest on an account up to a closing date, and holds the two
 * calculation steps behind it plus a small storno report wrapper. CreateReport_KKV_PDFDoc first
 * calls KKV_VorjahreVerzinsen, which runs Zinslauf once per full prior year and carries the
 * balance forward. It then calls KKV_AktuellesJahrZinsKap, which adds the partial current year
 * into the same totals and computes taxes. The konto object is shared mutable state: both steps
 * overwrite KontoSaldo, Konto["SALDO"] and Person["FFSB"], so they must run in this order on the
 * same instance. The per-period list aufwaende from the first step is extended by the second and
 * then rendered row by row as the balance table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.Common;
using iTextSharp.text.pdf;
using iTextSharp.text;
using ZenmeVio;

using SCUser;
using SBUL_BusinessLogic;

namespace TelraRa
{

    public partial class CCtrlKonto : CCtrlReport
    {
        /// <summary>
        /// Returns null when reports are disabled. Otherwise it computes the interest, writes the
        /// PDF, closes it and returns the closed document. Any failure is logged and rethrown as a
        /// new Exception that carries only the message.
        /// </summary>
        public CU_PdfDoc CreateReport_KKV_PDFDoc(CKonto konto, DateTime aufldatum)
        {
            if (DisableReports) return null;
            try
            {
                CU_Logging.Log(U_LogType.INFO, "Report 'Kulanzverzinsung' erstellen", string.Empty, string.Empty);
                myReportMode = ReportMode.RM_AufKunde;
                CCtrlStatistik ctrl = CCtrlStatistik.getInstance; // wegen Reportpfad
                // Only a null table is rejected here. An empty table fails at Rows[0] below, and
                // the catch block turns that into a logged exception; row1 is read again later for
                // the church tax lookup date.
                DataTable tblRep = CBuLoStatistik.GetRepAufloesung(konto.Konto_ID);
                if (tblRep == null) throw new Exception("Konto nicht in Reporttabelle gefunden");
                DataRow row1 = tblRep.Rows[0];
                string kontoNr = konto.KontoNr;
                // Builds the file name from report path, account number, account ID and template.
                // For example, path P, number 123, ID 45 and template T give P\123_KID45_TKKV.pdf.
                string sOut = string.Format("{0}\\{1}_KID{2}_{3}KKV.pdf", ctrl.PathReportsBuchhaltung, kontoNr, konto.Konto_ID, m_sTemplate);
                string sTCP = CU_GV.KundenName + " - Kulanzverzinsung";
                string sLogo = "";
                if (ctrl.PrintKundenLogo)
                {
                    // The customer logo is used only when printing is enabled, a path is set and
                    // the file exists; otherwise an empty logo path goes to the PDF.
                    if (ctrl.KundenLogo.Length > 0 && File.Exists(ctrl.KundenLogo))
                        sLogo = ctrl.KundenLogo;
                }
                string sAuth = CU_GV.KundenOrt;

                decimal FFSBTemp;
                if (konto.Person["FFSB"] == DBNull.Value) FFSBTemp = 0.0M;
                else FFSBTemp = Convert.ToDecimal(konto.Person["FFSB"]);
                DateTime datVZLZ;
                List<C_Factors> aufwaende;

                List<C_Factors> factors;
                List<C_Factors> results;
                List<C_Factors> all_factors = new List<C_Factors>(), all_results = new List<C_Factors>();
                // Mutates konto (balance and SALDO) and returns the prior-year totals. aufwaende
                // receives one entry per year, plus a zero-length marker entry when the run
                // crosses into 2002.
                C_Factors blocks = this.KKV_VorjahreVerzinsen(aufldatum, ref konto,
                     out aufwaende, out factors, out results, out datVZLZ);

                all_factors.AddRange(factors);
                all_results.AddRange(results);
                // zw1 is built from blocks through the C_Factors constructor. The current-year
                // step accumulates into it, and it holds every total shown in the report.
                C_Factors zw1 = new C_Factors(blocks);

                konto.Person["FFSB"] = FFSBTemp;
                // steuerrechnung is true, so AGST, SOLI and KIST are computed. mit_salden is false
                // for this report.
                zw1 = this.KKV_AktuellesJahrZinsKap(aufldatum, ref konto, ref aufwaende,
                    ref zw1, out factors, out results, true, false);
                all_factors.AddRange(factors);
                all_results.AddRange(results);

                CU_PdfDoc pdf = new CU_PdfDoc(sOut, sTCP, sLogo, 80.0f, sAuth, CUser.getInstance.WinLogin);
                pdf.Open();
                // The font name comes from the PDF wrapper, uses Cp1252 encoding and is not
                // embedded (the third CreateFont argument). All fonts below share it.
                BaseFont bf = BaseFont.CreateFont(pdf.BFName, "Cp1252", false);
                Font fontB1 = new Font(bf, 11, Font.BOLD);
                Font fontB2 = new Font(bf, 11, Font.BOLD | Font.UNDERLINE);
                Font fontN = new Font(bf, 11, Font.NORMAL);
                Font fN = new Font(bf, 10, Font.NORMAL);

                pdf.Doc.Add(new Paragraph(20.0f, "Vorschlag einer Kulanzverzinsung", fontB2));
                pdf.FontSize = 11; pdf.FontAttr = 0;
                pdf.PadTop = 5; pdf.PadBottom = 0; pdf.PadLeft = 0; pdf.PadRight = 5; pdf.Border = 0;
                // Header block with two columns in a 1:2 width ratio, used for label/value pairs.
                CU_Pdf_Table table = new CU_Pdf_Table(90.0f, 0, 10.0f);
                table.SetPadding(0, 5, 5, 5);
                table.AddColumn(1.0f, 0, 10, 0, 0);
                table.AddColumn(2.0f, 0, 10, 0, 0);

                string kontoNrText = string.Empty;
                string oldKontoNr = konto.Konto["ALTEKONTONR"].ToString().Trim();
                // The old account number is shown next to the current one only when it is
                // non-empty and not "0".
                if (oldKontoNr.Length == 0 || oldKontoNr == "0") kontoNrText = konto.KontoNr.Trim();
                else kontoNrText = string.Format("{0}     (alt:{1})", konto.KontoNr.Trim(), oldKontoNr);
                table.AddRow(new string[] { "Kontoinhaber", string.Format("{0} {1}     {2}", konto.Vorname.Trim()
                    , konto.Name.Trim(), konto.Person["NAMENSERW"].ToString().Trim()) });
                
                table.AddRow(new string[] { "Kontonummer", kontoNrText });
                // Suffix and campaign rows are added only behind this feature flag and setting,
                // and only when the field holds non-empty text.
                if (CCustomerCtrl.getInstance.HasFeature(3200) && GVars.getInstance.NummernZusatz)
                {
                    string zusatz = "";
                    if (konto.Konto["NR_ZUSATZ"] != DBNull.Value) zusatz = konto.Konto["NR_ZUSATZ"].ToString().Trim();
                    if(zusatz.Length > 0) table.AddRow(new string[] { "Zusatz:", zusatz });
                    string aktion = "";
                    if (konto.Konto["AKTIONS_NAME"] != DBNull.Value) aktion = konto.Konto["AKTIONS_NAME"].ToString().Trim();
                    if(aktion.Length > 0) table.AddRow(new string[] { "Aktion:", aktion });
                }
                table.AddRow(new string[] { "Produktvariante", String.Format("{0} ({1})"
                    , CCtrlStD.GetGPVNamefromTechName(konto.GPV["TechName"].ToString().Trim()), konto.GPV["TechName"].ToString().Trim())});
                DateTime dateV;
                // For equity accounts the period starts on January 1 of the year after
                // Eigenkapital_Jahr; for example, 2015 prints 31.12.2015 and starts the period on
                // 1.1.2016. Otherwise it starts at the first aufwaende entry. That list is never
                // empty here, because the current-year step always appends one entry.
                if (Convert.ToBoolean(konto.Konto["Eigenkapital"]))
                {
                    int iJ = Convert.ToInt32(konto.Konto["Eigenkapital_Jahr"]);
                    int jJ = iJ + 1;
                    dateV = new DateTime(iJ, 12, 31);
                    table.AddRow(new string[] { "Vereinnahmung", dateV.ToShortDateString() });
                    dateV = new DateTime(jJ, 1, 1);
                }
                else
                    dateV = aufwaende[0].Start;
                table.AddRow(new string[] { "Zeitraum der Kulanzverzinsung", string.Format("{0} bis {1}", dateV.ToShortDateString(), aufldatum.ToShortDateString()) });
                string bland = string.Format("{0}", CBuLoStD.BLANDGetName(konto.Person["BLAND_ID"].ToString()));
                // The country name is appended in brackets only when neither LAND_KZ nor
                // ISO_LAENDER_CODE equals "004" and LAND is non-empty.
                if (konto.Person["LAND_KZ"].ToString() != "004" && konto.Person["ISO_LAENDER_CODE"].ToString() != "004" && konto.Person["LAND"].ToString().Length > 0)
                    bland += " (" + konto.Person["LAND"].ToString() + ")";
                table.AddRow(new string[] { "Bundesland", bland });

                pdf.Doc.Add(table.Table);

                // Balance table with five columns: description, date, amount, running balance and
                // currency unit. The header row uses a gray background that is switched back to
                // white for the data rows.
                CU_Pdf_Table tabelle = new CU_Pdf_Table(90.0f, 1, 20.0f);
                tabelle.AddColumn(4.0f, 0, 10, 0, 0);
                tabelle.AddColumn(1.5f, 2, 10, 0, 0);
                tabelle.AddColumn(1.5f, 2, 10, 0, 0);
                tabelle.AddColumn(1.5f, 2, 10, 0, 0);
                tabelle.AddColumn(0.8f, 0, 10, 0, 0);

                tabelle.SetPadding(5, 2, 5, 5);
                tabelle.Background = Color.LIGHT_GRAY;
                tabelle.AddRow(new string[] { "Beschreibung", "Datum", "Wert", "Saldo", "WE" }, 10, 1, 0);
                tabelle.Background = Color.WHITE;

                // Umrechnung D-Kontosaldo, wenn gesamter Zeitraum im Jahr 2001 liegt
                if (dateV.Year < 2002)
                {
                    zw1.Kontosaldo_alt = CU_DCF.K_Runde(zw1.Kontosaldo_alt * GVars.getInstance.DM2Euro);
                }

                // The opening balance row is dated with the last relevant Nachtrag date (or the
                // calculation start) from the prior-year step. Its unit is DM when the period
                // starts before 2002.
                tabelle.AddRow(new string[] { "letzter Kontosaldo", datVZLZ.ToShortDateString(), string.Empty, string.Format("{0}", CU_GV.ToCurrency(zw1.Kontosaldo_alt)), dateV.Year < 2002 ? "DM" : "€" }, 10, 1, 2);

                int idx = 0;
                // current is the running balance printed in the balance column. zvCurrent sums the
                // same amounts.
                decimal current = zw1.Kontosaldo_alt;
                decimal zvCurrent = 0.0M;
                foreach (C_Factors iZP in aufwaende)
                {
                    // Entries whose Start equals Ende are skipped. This drops the euro marker that
                    // KKV_VorjahreVerzinsen adds with both dates set to the switch date.
                    if (iZP.Ende == iZP.Start)
                        continue;
                    current += iZP.Zinsaufwand;
                    zvCurrent += iZP.Zinsaufwand;
                    tabelle.AddRow(new string[] { "anteiliger Zinsertrag | Zwischensaldo", iZP.Ende.Year.ToString(), string.Format("{0}", CU_GV.ToCurrency(iZP.Zinsaufwand))
                                                , string.Format("{0}", CU_GV.ToCurrency(current)), iZP.Ende.Year < 2002 ? "DM" : "€"});
                    idx += 1;
                    // After the entry ending in 2001, an extra conversion row is printed. The
                    // running balance is reset to (Kontosaldo_alt + Zinsaufwand) / DM2Euro of that
                    // entry, so later additions are in euros.
                    if (iZP.Ende.Year == 2001)
                    {
                        tabelle.AddRow(new string[] { "Euro-Umstellung", (iZP.Ende.Year + 1).ToString(), string.Empty
                                                    , string.Format("{0}", CU_GV.ToCurrency((iZP.Kontosaldo_alt + iZP.Zinsaufwand) / GVars.getInstance.DM2Euro))
                                                    , "€" });
                        current = (iZP.Kontosaldo_alt + iZP.Zinsaufwand) / GVars.getInstance.DM2Euro;
                        idx += 1;
                    }
                }

                // From here on, the amount column shows totals from zw1, while the balance column
                // keeps the running value built in the loop.
                tabelle.AddRow(new string[] { "Werte vor Steuerabzug", aufldatum.ToShortDateString(), string.Format("{0}", CU_GV.ToCurrency(zw1.Zinsaufwand))
                                        , string.Format("{0}", CU_GV.ToCurrency(current)), "€" }, 10, 1, 1);
                tabelle.AddRow(new string[] { "Zu versteuernder Zinsertrag", aufldatum.ToShortDateString(), string.Format("{0}", CU_GV.ToCurrency(zw1.zvZinsaufwand))
                                        , string.Empty, "€" });

                String sAbg = "abzuführende Abgeltungssteuer";
                String sWert = string.Format("{0}", CU_GV.ToCurrency(zw1.AGST));
                tabelle.AddRow(new string[] { sAbg, aufldatum.ToShortDateString(), sWert
                                        , string.Empty, "€" });
                sAbg = "abzuführender Solidaritätszuschlag";
                sWert = string.Format("{0}", CU_GV.ToCurrency(zw1.SOLI));
                tabelle.AddRow(new string[] { sAbg, aufldatum.ToShortDateString(), sWert
                                        , string.Empty, "€" });
                // Church tax rows appear only behind this feature flag. Total and parts are
                // rounded with K_Runde before display.
                if (CCustomerCtrl.getInstance.HasFeature(3000))
                {
                    decimal ki_ges = CU_DCF.K_Runde(zw1.KIST);
                    decimal ki_1 = CU_DCF.K_Runde(zw1.KIST_1);
                    decimal ki_2 = CU_DCF.K_Runde(zw1.KIST_2);
                    sAbg = "abzuführende Kirchensteuer";
                    string kist = string.Empty;
                    string kist2 = string.Empty;
                    // With KiStAM enabled, names come from GetKiStAM for each person on the date
                    // in row1. The second person is looked up only when PERSON_ID2 is set and
                    // positive. Otherwise the confession fields of the person row are used.
                    if (GVars.getInstance.UseKistam)
                    {
                        DateTime kistDate = Convert.ToDateTime(row1["Datum"]);
                        kist = GetKiStAM(konto.Person_ID, kistDate);
                        if (konto.Konto["PERSON_ID2"] != DBNull.Value && Convert.ToInt64(konto.Konto["PERSON_ID2"]) > 0)
                            kist2 = GetKiStAM(konto.Person_ID2, kistDate);
                    }
                    else
                    {
                        if (konto.Person["fkKONFESSION_ID_1"] != DBNull.Value)
                            kist = CBuLoStD.KONFESSIONGetName(Convert.ToInt64(konto.Person["fkKONFESSION_ID_1"]));
                        if (konto.Person["fkKONFESSION_ID_2"] != DBNull.Value)
                            kist2 = CBuLoStD.KONFESSIONGetName(Convert.ToInt64(konto.Person["fkKONFESSION_ID_2"]));
                    }
                    // Bottom padding drops to 0 so the church tax detail rows sit close to their
                    // total.
                    tabelle.SetPadding(5, 2, 5, 0);
                    tabelle.AddRow(new string[] { sAbg, aufldatum.ToShortDateString(), string.Format("{0}", CU_GV.ToCurrency(ki_ges))
                                        , string.Empty, "€" });
                    // The breakdown is printed only for a total of at least one cent. If both
                    // parts are zero, the whole total goes to the first name; for example, a total
                    // of 12.34 with parts 0 and 0 prints one row of 12.34.
                    if (Math.Abs(ki_ges) >= 0.01M)
                    {
                        if (ki_1 == 0 && ki_2 == 0) ki_1 = ki_ges;
                        tabelle.AddRow(new string[] { "davon:" }, 8, 0, 0);
                        tabelle.Columns[0].PadLeft = 30;
                        if (Math.Abs(ki_1) >= 0.01M)
                        {
                            tabelle.AddRow(new string[] { kist, string.Empty, string.Format("{0}", CU_GV.ToCurrency(ki_1))
                                                , string.Empty, "€" }, 8, 0, 0);
                        }
                        if (Math.Abs(ki_2) >= 0.01M)
                        {
                            tabelle.AddRow(new string[] { kist2, string.Empty, string.Format("{0}", CU_GV.ToCurrency(ki_2))
                                                , string.Empty, "€" }, 8, 0, 0);
                        }
                    }
                }
                tabelle.SetPadding(5, 5, 5, 5);
                tabelle.Columns[0].PadLeft = 0;
                // The sum uses the unrounded zw1.KIST, while the church tax row above shows the
                // rounded value.
                string wert = string.Format("{0}", CU_GV.ToCurrency(zw1.AGST + zw1.SOLI + zw1.KIST));
                tabelle.AddRow(new string[] { "Steuerabzüge", aufldatum.ToShortDateString(), wert, string.Empty, "€" }, 11, 1, 0);

                wert = string.Format("{0}", CU_GV.ToCurrency(zw1.Zinsgutschrift));
                tabelle.AddRow(new string[] { "Nettoertrag", aufldatum.ToShortDateString(), wert, string.Empty, "€" }, 11, 1, 0);

                // The payout is the running balance plus the three tax fields. The taxes are
                // added, not subtracted, so the result depends on the sign Steuerrechnung gives
                // them.
                wert = string.Format("{0}", CU_GV.ToCurrency(current + zw1.AGST + zw1.SOLI + zw1.KIST));
                tabelle.SetPadding(5, 10, 5, 20);
                tabelle.AddRow(new string[] { "Auszahlungsbetrag", aufldatum.ToShortDateString(), string.Empty, wert, "€" }, 11, 1, 0);

                pdf.Doc.Add(tabelle.Table);

                // At most one tax note is printed, chosen in order: NSP (only with the extra flag
                // 2100), then NVB, then FSA.
                if (CCustomerCtrl.getInstance.HasFeature(2000))
                {
                    string steuerInfos = "";
                    if (CCustomerCtrl.getInstance.HasFeature(2100)
                        && konto.Person["NSP"] != DBNull.Value && Convert.ToBoolean(konto.Person["NSP"]))
                    {
                        steuerInfos = "Der Kontoinhaber ist als allgemein beschränkt steuerpflichtige Person gekennzeichnet.";
                    }
                    else if (konto.Person["NVB"] != DBNull.Value && Convert.ToBoolean(konto.Person["NVB"]))
                    {
                        steuerInfos = "Eine Nicht-Veranlagungsbescheinigung liegt vor.";
                    }
                    else if (konto.Person["FSA"] != DBNull.Value && Convert.ToBoolean(konto.Person["FSA"]))
                    {
                        if (konto.Person["Steuer_IdNr"] != DBNull.Value && konto.Person["Steuer_IdNr"].ToString().Length > 0)
                        {
                            // The exemption used is the gap between interest and taxable interest;
                            // for example, 150 interest and 100 taxable gives 50. The note appears
                            // only when that gap is positive and FSA_Datum is set; a missing tax
                            // ID gives the other note instead.
                            decimal freistellung = Math.Abs(zw1.Zinsaufwand - zw1.zvZinsaufwand);
                            if (freistellung > 0 && konto.Person["FSA_Datum"] != DBNull.Value)
                            {
                                steuerInfos = string.Format("Ein Freistellungs-Auftrag (vom {0}) in Höhe von {1} € wurde berücksichtigt."
                                    , Convert.ToDateTime(konto.Person["FSA_Datum"]).ToShortDateString(), CU_GV.ToCurrency(freistellung));
                            }
                        }
                        else
                        {
                            steuerInfos = "Ein Freistellungs-Auftrag konnte nicht berücksichtigt werden, da keine Steuernummer vorliegt.";
                        }
                    }
                    if (steuerInfos.Length > 0)
                    {
                        pdf.Doc.Add(new Paragraph(20.0f, steuerInfos, fN));
                    }
                }
                if (CCustomerCtrl.getInstance.HasFeature(3000) && !GVars.getInstance.UseKistam)
                {
                    string kirchInfo = "";
                    // The note needs NVB, NSP and Einbehalt_KIST all non-null, with NVB and NSP
                    // both false. Its wording depends on Einbehalt_KIST.
                    if (konto.Person["NVB"] != DBNull.Value
                        && konto.Person["NSP"] != DBNull.Value
                        && konto.Person["Einbehalt_KIST"] != DBNull.Value
                        && !Convert.ToBoolean(konto.Person["NVB"])
                        && !Convert.ToBoolean(konto.Person["NSP"]))
                    {
                        kirchInfo = string.Format("Ein Antrag auf Einbehalt von Kirchensteuer liegt {0}vor.", (Convert.ToBoolean(konto.Person["Einbehalt_KIST"]) ? "" : "nicht "));
                    }
                    if (kirchInfo.Length > 0)
                    {
                        pdf.Doc.Add(new Paragraph(20.0f, kirchInfo, fN));
                    }
                }

                kontoNrText = "Diese Kalkulation ist ein Vorschlag für eine Kulanzverzinsung des EK-Kontos.";
                // kontoNrText is reused for the closing remark. No font is passed, so the
                // paragraph uses the document default.
                pdf.Doc.Add(new Paragraph(20.0f, kontoNrText));

                // Signature lines for created and checked are added before the document is closed.
                ctrl.Unterschriften_PDF(pdf, UZeile.Erstellt | UZeile.Geprueft);

                pdf.Close();
                return pdf;
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.ERROR, "Report Kulanzverzinsung", e.Message, e.StackTrace);
                throw new Exception(e.Message);
            }
        }


        /// <summary>
        /// Calculates interest for every full year from the last interest year up to the year
        /// before aufldatum. It writes the running balance into konto after each year, so the next
        /// Zinslauf call starts from it. It returns one block with totals over all those years.
        /// aufwaende, factors and results collect the per-year outputs, and lastNTDatum returns the
        /// date of the last relevant Nachtrag. When the start lies before the euro switch, the
        /// balance is converted and a marker entry is added after 2001. It can also delete a euro
        /// Nachtrag from the database.
        /// </summary>
        public C_Factors KKV_VorjahreVerzinsen(DateTime aufldatum, ref CKonto konto, out List<C_Factors> aufwaende, out List<C_Factors> factors, out List<C_Factors> results, out DateTime lastNTDatum)
        {
            string tzEuro = CBuLoStD.GetNTTEXTZByTechName("EURO");
            DateTime dateEuro = CCtrlStatistik.getInstance.Datum_DM2Euro;
            int iLastNacht = 0;
            // Zinsaussetzung supplies the last interest year. An equity account without that flag
            // instead takes LetzteVerzinsung, or Eigenkapital_Jahr when LetzteVerzinsung is null.
            bool hasZA = CBuloKonto.Zinsaussetzung(konto, aufldatum, out iLastNacht);
            if (konto.Konto["Eigenkapital"] != DBNull.Value && Convert.ToBoolean(konto.Konto["Eigenkapital"]) && !hasZA)
            {
                if (konto.Konto["LetzteVerzinsung"] != DBNull.Value)
                    iLastNacht = Convert.ToInt32(konto.Konto["LetzteVerzinsung"]);
                else
                    iLastNacht = Convert.ToInt32(konto.Konto["Eigenkapital_Jahr"]);
            }
            // When the last interest year is before the switch year, only the first Nachtrag with
            // the EURO text key is deleted, both from the in-memory table and from T_NACHTRAEGE.
            // RemoveAt happens before the break, so the shifted index is never reused. If no open
            // connection is obtained, only the in-memory row is removed and no error is raised.
            if (iLastNacht < dateEuro.Year)
            {
                for (int i = 0; i < konto.Nachtraege.Rows.Count; i++)
                {
                    DataRow row = konto.Nachtraege.Rows[i];
                    if (row["NACHTRAGS_TEXTZ"].ToString() == tzEuro)
                    {
                        Int64 ntID = Convert.ToInt64(row["NACHTRAGS_ID"]);
                        string sql = string.Format("DELETE FROM {0} WHERE {1}={2}", "T_NACHTRAEGE", "NACHTRAGS_ID", ntID);
                        DbConnection cnn = null;
                        try
                        {
                            konto.Nachtraege.Rows.RemoveAt(i);
                            cnn = CU_DBAccess.getInstance.DBOpen();
                            if (cnn != null && cnn.State == ConnectionState.Open)
                            {
                                DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                                cmd.Connection = cnn;
                                cmd.CommandText = sql;
                                cmd.ExecuteNonQuery();
                                cnn.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            string txt = "KKV_VorjahreVerzinsen: Löschen Euroumstellung";
                            CU_Logging.Log(U_LogType.ERROR, txt, ex.Message, ex.StackTrace);
                            if (cnn != null && cnn.State != ConnectionState.Closed) cnn.Close();
                            throw new Exception(txt + " " + ex.Message, ex.InnerException);
                        }
                        break;
                    }
                }
            }

            aufwaende = new List<C_Factors>();
            factors = new List<C_Factors>();
            results = new List<C_Factors>();
            lastNTDatum = new DateTime(1900, 1, 1);

            int lastNTYear = 0;
            decimal ffsb = konto.Person["FFSB"] == DBNull.Value ? 0.0M : Convert.ToDecimal(konto.Person["FFSB"]);
            // Scans from the newest row backwards. It skips rows with source "A" or text "X2" and,
            // while Zinsaussetzung holds, rows with amount zero as well. It stops at the first
            // other row, or ends with i = -1 when every row is skipped.
            if (konto.Nachtraege.Rows.Count > 0)
            {
                int i = konto.Nachtraege.Rows.Count - 1;
                while (i >= 0)
                {
                    string quel = konto.Nachtraege.Rows[i]["KontoSaldo_Quelle"].ToString();
                    string text = konto.Nachtraege.Rows[i]["NACHTRAGS_TEXTZ"].ToString();
                    if (CBuloKonto.Zinsaussetzung(konto, aufldatum, out int iLast))
                    {
                        decimal nb = Convert.ToDecimal(konto.Nachtraege.Rows[i]["NACHTRAGS_BETRAG"]);
                        if (quel != "A" && text != "X2" && nb != 0.0M) break;
                        i--;
                    }
                    else
                    {
                        if (quel != "A" && text != "X2") break;
                        i--;
                    }
                }
                if (i >= 0)
                {
                    lastNTDatum = Convert.ToDateTime(konto.Nachtraege.Rows[i]["BUCHUNGS_TAG"]);
                    lastNTYear = lastNTDatum.Year;
                    // A euro-switch entry booked in 2002 counts as year 2001.
                    if (konto.Nachtraege.Rows[i]["NACHTRAGS_TEXTZ"].ToString() == CBuLoStD.GetNTTEXTZByTechName("EURO")
                        && lastNTYear == 2002) { lastNTYear--; }
                }
            }
            int addByLJA = 0;
            if (konto.Konto["AbJahresanfang"] != DBNull.Value)
                addByLJA = Convert.ToInt32(konto.Konto["AbJahresanfang"]);

            iLastNacht = Math.Max(iLastNacht, lastNTYear);
            // das folgende ist für die Sonderprozesse wenn das letzte Mal im Jahr des letzten NT verzinst wurde,
            //   gehen wir auf das Folgejahr.
            int iStart = iLastNacht;
            // The start year is bumped when the last interest year equals the last Nachtrag year,
            // or when bit 0 of AbJahresanfang is clear. For example, with last year 2010, Nachtrag
            // year 2008 and AbJahresanfang 1, the run starts at 2010; with AbJahresanfang 0 it
            // starts at 2011.
            if (iLastNacht == lastNTYear || (addByLJA & 1) == 0) iStart++;
            bool isDM = iStart < 2002;
            try
            {
                // When iStart is already past aufldatum.Year - 1, the loop below never runs. The
                // block then returns with only the balances and FFSB set, and aufwaende stays
                // empty.
                DateTime tVon = new DateTime(iStart, 1, 1);
                DateTime tBis = new DateTime(aufldatum.Year - 1, 12, 31, 23, 59, 59);
                C_Factors block = new C_Factors(tVon, tBis);

                if (lastNTDatum == new DateTime(1900, 1, 1)) lastNTDatum = tVon;

                block.Kontosaldo_alt = konto.KontoSaldo;
                block.Kontosaldo_neu = konto.KontoSaldo;
                block.FFSB_alt = ffsb;
                block.FFSB_neu = ffsb;

                // Vorjahre werden komplett beachtet wenn lastVerzinsung vor Jahr 2002 ist
                if (isDM)
                {
                    // Multiplies the stored balance by DM2Euro and rounds it; both block balances
                    // start from the result.
                    konto.KontoSaldo = konto.KontoSaldo * GVars.getInstance.DM2Euro;
                    konto.KontoSaldo = CU_DCF.K_Runde(konto.KontoSaldo);
                    block.Kontosaldo_alt = konto.KontoSaldo;
                    block.Kontosaldo_neu = konto.KontoSaldo;
                }
                decimal summe = block.Kontosaldo_alt;
                // The loop is bounded by the year before the closing date (aufldatum).
                while (iStart <= aufldatum.Year - 1)
                {
                    tVon = new DateTime(iStart, 1, 1);
                    tBis = new DateTime(iStart, 12, 31, 23, 59, 59);
                    // Each year is a separate Zinslauf from January 1 to December 31 23:59:59.
                    // summe accumulates the interest, and the new balance is stored in konto
                    // before the next year runs.
                    C_Factors werte = Zinslauf(konto, tVon, tBis, out List<C_Factors> jahrFactors, out List<C_Factors> jahrResults, false, true, null, true, true);

                    summe += werte.Zinsaufwand;
                    block.Zinsaufwand += werte.Zinsaufwand;
                    block.zvZinsaufwand += werte.zvZinsaufwand;
                    block.Zinsgutschrift = block.Zinsaufwand;
                    block.IAFSB = 0.0M;
                    block.FFSB_neu = block.FFSB_alt; // FFSB_neu bleibt  unverändert, wird im Aufruflauf genutzt
                    block.Kontosaldo_neu = summe;
                    konto.KontoSaldo = block.Kontosaldo_neu;
                    konto.Konto["SALDO"] = block.Kontosaldo_neu;

                    werte.Kontosaldo_neu = block.Kontosaldo_neu;
                    aufwaende.Add(werte);
                    factors.AddRange(jahrFactors);
                    results.AddRange(jahrResults);
                    iStart++;
                    // After 2001 has been processed in DM mode, the block totals and summe are
                    // divided by DM2Euro and rounded. Interest and taxable interest are then
                    // replaced by the converted balance difference; with DM2Euro of 2, balances
                    // 1000 and 1100 become 500 and 550, giving 50. A zero-length marker entry
                    // dated at the switch date carries the converted balance.
                    if (iStart == 2002 && isDM)
                    {
                        isDM = false;
                        // Euroumstellung hier
                        block.Zinsaufwand = CU_DCF.K_Runde(block.Zinsaufwand / GVars.getInstance.DM2Euro);
                        block.zvZinsaufwand = CU_DCF.K_Runde(block.zvZinsaufwand / GVars.getInstance.DM2Euro);
                        block.Kontosaldo_alt = CU_DCF.K_Runde(block.Kontosaldo_alt / GVars.getInstance.DM2Euro);
                        block.Kontosaldo_neu = CU_DCF.K_Runde(block.Kontosaldo_neu / GVars.getInstance.DM2Euro);
                        summe = CU_DCF.K_Runde(summe / GVars.getInstance.DM2Euro);
                        decimal diff = block.Kontosaldo_neu - block.Kontosaldo_alt;
                        block.Zinsaufwand = diff;
                        block.zvZinsaufwand = diff;
                        konto.KontoSaldo = block.Kontosaldo_neu;
                        konto.Konto["SALDO"] = block.Kontosaldo_neu;
                        C_Factors umstellen = new C_Factors(dateEuro, dateEuro);
                        umstellen.Kontosaldo_alt = block.Kontosaldo_neu;
                        aufwaende.Add(umstellen);
                    }
                    else
                    {
                        // In every other year all block values and the account balance are rounded
                        // to cents, so rounding happens per year rather than once at the end.
                        block.Zinsaufwand = CU_DCF.K_Runde(block.Zinsaufwand);
                        block.zvZinsaufwand = CU_DCF.K_Runde(block.zvZinsaufwand);
                        block.Kontosaldo_neu = CU_DCF.K_Runde(block.Kontosaldo_neu);
                        block.Kontosaldo_alt = CU_DCF.K_Runde(block.Kontosaldo_alt);
                        konto.KontoSaldo = CU_DCF.K_Runde(konto.KontoSaldo);
                        konto.Konto["SALDO"] = konto.KontoSaldo;
                    }
                }
                return block;
            }
            catch (Exception e)
            {
                // The wrapper prefixes the method name and passes on the caught exception's
                // InnerException.
                throw new Exception("KKV_VorjahreVerzinsen: " + e.Message, e.InnerException);
            }
        } // Vorjahre verzinsen

        /// <summary>
        /// Calculates interest from January 1 of aufldatum's year up to aufldatum and appends that
        /// period to aufwaende. It adds the interest into gesamt and then passes gesamt through
        /// CheckZuVersteuern. When steuerrechnung is set, it recomputes AGST, SOLI and KIST from
        /// zero through Steuerrechnung. It also writes Person["FFSB"] back to the value read on
        /// entry and returns the updated gesamt.
        /// </summary>
        public C_Factors KKV_AktuellesJahrZinsKap(DateTime aufldatum, ref CKonto konto
            , ref List<C_Factors> aufwaende, ref C_Factors gesamt
            , out List<C_Factors> factors, out List<C_Factors> results
            , bool steuerrechnung, bool mit_salden = true)
        {
            try
            {
                C_Factors werte;
                decimal ffsb = konto.Person["FFSB"] == DBNull.Value ? 0.0M : Convert.ToDecimal(konto.Person["FFSB"]);

                // aktuelles Jahr - Anfangswert holen 
                DateTime tVon = new DateTime(aufldatum.Year, 1, 1);
                DateTime tBis = aufldatum;
                // Unlike the prior-year calls, the first flag is true, and mit_salden comes from
                // the caller.
                werte = Zinslauf(konto, tVon, tBis, out factors, out results, true, true, null, mit_salden, true);

                // The entry's end balance includes its own interest. Ende is cut to the date so it
                // prints as a plain year and day.
                werte.Kontosaldo_neu = werte.Kontosaldo_neu + werte.Zinsaufwand;
                werte.Ende = new DateTime(tBis.Year, tBis.Month, tBis.Day);
                aufwaende.Add(werte);
                gesamt.Zinsaufwand += werte.Zinsaufwand;
                gesamt.Zinsgutschrift = gesamt.Zinsaufwand;
                // Taxable interest is first set to the full interest total. CheckZuVersteuern then
                // returns the gesamt used from here on.
                gesamt.zvZinsaufwand = gesamt.Zinsaufwand;
                gesamt.Kontosaldo_neu += werte.Zinsaufwand;
                konto.Person["FFSB"] = ffsb;
                gesamt.FFSB_alt = ffsb;
                gesamt.FFSB_neu = ffsb;

                gesamt = CheckZuVersteuern(ref konto, ref gesamt);
                // Taxes start from zero so repeated calls do not accumulate. The last entry of
                // factors is passed on, so an empty factors list fails here and is rethrown
                // wrapped.
                if (steuerrechnung)
                {
                    gesamt.AGST = 0.0M;
                    gesamt.KIST = 0.0M;
                    gesamt.SOLI = 0.0M;
                    this.Steuerrechnung(konto, factors[factors.Count - 1], ref gesamt); // setzt weitere Werte im gesamt nach
                }
                return gesamt;
            }
            catch (Exception e)
            {
                throw new Exception("AktuellesJahrZinsKap: " + e.Message, e.InnerException);
            }
        } // aktuelles Jahr

        /// <summary>
        /// Returns 0 when reports are disabled or the PDF was saved, and -1 when the builder
        /// returned null. Exceptions are rethrown with only their message.
        /// </summary>
        public int CreateReport_Storno(Int64 transID, CKonto konto)
        {
            if (DisableReports) return 0;
            try
            {
                CU_PdfDoc pdf = CreateReport_Storno_PDFDoc(konto);
                if (pdf != null)
                {
                    // true and transID are passed to the save-and-show helper together with the
                    // built document.
                    Report_SaveShow_PDF(pdf, true, transID);
                    return 0;
                }
                return -1;
            }
            catch (Exception err)
            {
                throw new Exception(err.Message);
            }
        }
    }
}
