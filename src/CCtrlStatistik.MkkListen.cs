/*
 * Builds the PDF tables for two tenant-account reports and starts the inventory report. For the
 * account-stock report, three builders each return one table from rows passed in: a header block,
 * a totals block and a detail block. The detail block's columns depend on whether one manager
 * (gpv_id not 0) or all managers are shown, and on the account status. For the arrears list, the
 * public entry method calls the document builder, which opens a PDF, reads rows once through
 * CBuLoStatistik.MKK_ReadRueckstand and adds the header, totals and detail tables in that order
 * before closing it. GetNVG and GetVerwalter turn row fields into multi-part cell text, and the
 * class members DisableReports and OpenPDF govern whether and how documents are produced and
 * shown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using iTextSharp.text;
using iTextSharp.text.pdf;
using ZenmeVio;
using SCUser;
using SBUL_BusinessLogic;

namespace TelraRa
{
    public partial class CCtrlStatistik : CCtrlReport
    {
        #region MKK Kontenbestand

        /// <summary>
        /// Builds the account-stock report header as a two-column label/value table. The manager
        /// line reads "Alle Kontoarten" unless dtWu has at least one row, in which case only row 0
        /// is used. Status 0 and 1 get their own wording and any other value reads as all accounts.
        /// Sorter values 1 to 5 name a column, and anything else, including 0, reads as sorted by
        /// manager.
        /// </summary>
        private CU_Pdf_Table MKK_PdfTable_Kontenbestand2_Kopf(DataTable dtWu, int status, int sorter, bool sort_desc)
        {
            string tempString = string.Empty;
            string strVerwalter = "Alle Kontoarten";
            if (dtWu != null && dtWu.Rows.Count > 0)
            {
                strVerwalter = dtWu.Rows[0]["Name"].ToString();
            }

            var pdfTable = new CU_Pdf_Table(100, 1, 10);
            pdfTable.AddColumn(0.5f, 0);
            pdfTable.AddColumn(2, 0);
            pdfTable.SetPadding(5, 2, 5, 5);
            pdfTable.AddRow("");
            pdfTable.AddRow(new[] { "Verwalter:", strVerwalter }, 10, 1, 0);

            switch (status)
            {
                case 0:
                    tempString = "aktive Konten"; break;
                case 1:
                    tempString = "aufgelöste Konten"; break;
                default:
                    tempString = "alle Konten"; break;
            }
            pdfTable.AddRow(new[] { "Konto-Status:", tempString }, 10, 1, 0);

            switch (sorter)
            {
                case 1:
                    tempString = "Mieternummer"; break;
                case 2:
                    tempString = "Mieter-Name"; break;
                case 3:
                    tempString = "Eröffnungsdatum"; break;
                case 4:
                    tempString = "Saldo"; break;
                case 5:
                    tempString = "Kaution"; break;
                default:
                    tempString = "Verwalter"; break;
            }
            // The direction suffix is always appended, so the label reads, for example, "Saldo
            // (absteigend)" for sorter 4 with sort_desc true.
            if (sort_desc)
                tempString += " (absteigend)";
            else
                tempString += " (aufsteigend)";
            pdfTable.AddRow(new[] { "Sortiert nach:", tempString }, 10, 1, 0);

            // The address lines appear only when a manager row exists, so the all-managers header
            // stops after the sort line.
            if (dtWu != null && dtWu.Rows.Count > 0)
            {
                pdfTable.AddRow(new[] { "Verwalter:", dtWu.Rows[0]["Name"].ToString() }, 10, 1, 0);
                pdfTable.AddRow(new[] { "Anschrift:", dtWu.Rows[0]["STRASSE_NR"].ToString() }, 10, 1, 0);
                // PLZ and Ort are joined with a space only when PLZ is present: "12345" and "X"
                // give "12345 X", while an empty PLZ and "X" give just "X".
                string plzort = "";
                if (dtWu.Rows[0]["POSTLEITZAHL"] != DBNull.Value && dtWu.Rows[0]["POSTLEITZAHL"].ToString().Length > 0)
                    plzort = dtWu.Rows[0]["POSTLEITZAHL"].ToString();
                if (plzort.Length > 0) plzort += " ";
                if (dtWu.Rows[0]["ORT"] != DBNull.Value && dtWu.Rows[0]["ORT"].ToString().Length > 0)
                    plzort += dtWu.Rows[0]["ORT"].ToString();
                pdfTable.AddRow(new[] { "", plzort }, 10, 1, 0);
                pdfTable.AddRow(new[] { "Treuhand-Sammelkonto:", dtWu.Rows[0]["SK_Treu"].ToString() }, 10, 1, 0);
            }
            return pdfTable;      
        }

        /// <summary>
        /// Builds the totals block with three columns: label, right-aligned amount and currency
        /// sign. The count row fills only the first two cells.
        /// </summary>
        private CU_Pdf_Table MKK_PdfTable_Kontenbestand2_Summen(int anzahl, decimal saldo, decimal kaution)
        {
            var pdfTable = new CU_Pdf_Table(100, 1, 0);
            pdfTable.AddColumn(0.5f, 0);
            pdfTable.AddColumn(0.5f, 2);
            pdfTable.AddColumn(2, 0);
            pdfTable.SetPadding(5, 2, 5, 5);
            pdfTable.AddRow(new[] { "Anzahl Konten:", anzahl.ToString() }, 10, 1, 0);
            pdfTable.AddRow(new[] { "Saldo gesamt:", ZenmeVio.CU_GV.ToCurrency(saldo), "€" }, 10, 1, 0);
            pdfTable.AddRow(new[] { "Kautionen gesamt:", ZenmeVio.CU_GV.ToCurrency(kaution), "€" }, 10, 1, 0);
            pdfTable.AddRow();
            return pdfTable;
        }

        /// <summary>
        /// Builds the detail table of the account-stock report from rows the caller has already
        /// read and sorted. The same status value picks both the column layout and the header row,
        /// so the column count always matches the cell count. With all managers this is 7 columns
        /// for active or closed and 9 for all; with one manager it is 6 or 8. The extra last column
        /// holds the formatted manager block from GetVerwalter.
        /// </summary>
        private CU_Pdf_Table MKK_PdfTable_Kontenbestand2(long gpv_id, int status, DataTable dt)
        {
            var displayNummerZusatz = CCustomerCtrl.getInstance.HasFeature((int) SBULOption.ZusatzNummerAnzeigen)
                                      && GVars.getInstance.NummernZusatz;

            var pdfTable = new CU_Pdf_Table(100, 1, 0);
            if (gpv_id == 0)
            {       // alle Verwalter
                // The comparison against KontoStatus.all relies on the enum order, with active and
                // closed ranking below all. Both of those share the narrower seven-column widths.
                if (status < (int)KontoStatus.all)
                {
                    pdfTable.AddColumn(0.7f, 0);        // MieterNr                
                    pdfTable.AddColumn(1.5f, 0);        // Mieter
                    pdfTable.AddColumn(1.3f, 0);        // Anschrift
                    pdfTable.AddColumn(0.6f, 0);        // EroDatum
                    pdfTable.AddColumn(0.6f, Element.ALIGN_RIGHT);        // Kaution
                    pdfTable.AddColumn(0.6f, Element.ALIGN_RIGHT);      // Saldo
                    pdfTable.AddColumn(1.7f, 0);        // Verwalter
                }
                else
                {
                    pdfTable.AddColumn(0.7f, 0);        // MieterNr                
                    pdfTable.AddColumn(1.4f, 0);        // Mieter
                    pdfTable.AddColumn(1.2f, 0);        // Anschrift
                    pdfTable.AddColumn(0.7f, 0);        // EroDatum
                    pdfTable.AddColumn(0.6f, Element.ALIGN_RIGHT);        // Kaution
                    pdfTable.AddColumn(0.6f, Element.ALIGN_RIGHT);      // Saldo
                    pdfTable.AddColumn(0.7f, Element.ALIGN_RIGHT);      // Auszahlung
                    pdfTable.AddColumn(0.6f, Element.ALIGN_RIGHT);      // Auflösung
                    pdfTable.AddColumn(1.7f, 0);        // Verwalter
                }
            }
            else
            {                      // 1 Verwalter
                if (status < (int)KontoStatus.all)
                {
                    pdfTable.AddColumn(0.7f, 0);        // MieterNr                
                    pdfTable.AddColumn(1.8f, 0);        // Mieter
                    pdfTable.AddColumn(1.7f, 0);        // Anschrift
                    pdfTable.AddColumn(0.6f, 0);        // EroDatum
                    pdfTable.AddColumn(0.6f, Element.ALIGN_RIGHT);        // Kaution
                    pdfTable.AddColumn(0.6f, Element.ALIGN_RIGHT);      // Saldo
                }
                else
                {
                    pdfTable.AddColumn(0.7f, 0);        // MieterNr                
                    pdfTable.AddColumn(1.8f, 0);        // Mieter
                    pdfTable.AddColumn(1.7f, 0);        // Anschrift
                    pdfTable.AddColumn(0.6f, 0);        // EroDatum
                    pdfTable.AddColumn(0.6f, Element.ALIGN_RIGHT);        // Kaution
                    pdfTable.AddColumn(0.6f, Element.ALIGN_RIGHT);      // Saldo
                    pdfTable.AddColumn(0.6f, Element.ALIGN_RIGHT);      // Auszahlung
                    pdfTable.AddColumn(0.6f, Element.ALIGN_RIGHT);      // Auflösung
                }
            }

            pdfTable.SetPadding(5, 2, 5, 5);

            // The grey background is set before the heading row and reset to white afterwards, so
            // only the heading is shaded.
            pdfTable.Background = Color.LIGHT_GRAY;
            /* Überschriften */
            string strMietNr = "Mieternummer";
            string strMieter = "Mieter";
            string strAnschrift = "Anschrift";
            string strEroDatum = "Eröffnung";
            string strKaut = "Kaution";
            string strSaldo = "Saldo (ist)";
            string strAusz = "Auszahlung";
            string strAufl = "Auflösung";
            string strVerwalter = "Verwalter";

            // A status outside active, closed and all adds no heading row, and the data loop below
            // then adds no rows either.
            if (gpv_id == 0)
            {       // alle Verwalter
                switch (status)
                {
                    case (int)KontoStatus.active:
                        pdfTable.AddRow(new[] { strMietNr, strMieter, strAnschrift, strEroDatum, strKaut, strSaldo, strVerwalter }, 10, 1, 4);
                        break;
                    case (int)KontoStatus.closed:
                        pdfTable.AddRow(new[] { strMietNr, strMieter, strAnschrift, strEroDatum, strAusz, strAufl, strVerwalter }, 10, 1, 4);
                        break;
                    case (int)KontoStatus.all:
                        pdfTable.AddRow(new[] { strMietNr, strMieter, strAnschrift, strEroDatum, strKaut, strSaldo, strAusz, strAufl, strVerwalter }, 10, 1, 4);
                        break;
                    default:
                        break;
                }
            }
            else
            {                      // 1 Verwalter
                switch (status)
                {
                    case (int)KontoStatus.active:
                        pdfTable.AddRow(new[] { strMietNr, strMieter, strAnschrift, strEroDatum, strKaut, strSaldo }, 10, 1, 4);
                        break;
                    case (int)KontoStatus.closed:
                        pdfTable.AddRow(new[] { strMietNr, strMieter, strAnschrift, strEroDatum, strAusz, strAufl }, 10, 1, 4);
                        break;
                    case (int)KontoStatus.all:
                        pdfTable.AddRow(new[] { strMietNr, strMieter, strAnschrift, strEroDatum, strKaut, strSaldo, strAusz, strAufl }, 10, 1, 4);
                        break;
                    default:
                        break;
                }
            }

            //setze hintergrund auf weiss für die personen
            pdfTable.Background = Color.WHITE;

            // A null or empty table yields a single "keine Daten" row instead of an empty grid.
            if (dt == null || dt.Rows.Count == 0)
            {
                pdfTable.AddRow("keine Daten");
            }
            else
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // Nr
                    var mieterNr = $"{dr["MieterNr"]}";

                    // Personen aufbereiten
                    var tenants = "";
                    // Up to four tenants are stacked in one cell, separated by newlines. If tenant
                    // 1 is empty but tenant 2 is not, the cell starts with a newline because
                    // tenants is still empty when the separator is added.
                    var person = GetNVG(dr, "Mieter1_Name", "Mieter1_Vorname", "Mieter1_GebDat");
                    if (person.Length > 0)
                        tenants = person;
                    person = GetNVG(dr, "Mieter2_Name", "Mieter2_Vorname", "Mieter2_GebDat");
                    if (person.Length > 0)
                        tenants = tenants + "\n" + person;
                    person = GetNVG(dr, "Mieter3_Name", "Mieter3_Vorname", "Mieter3_GebDat");
                    if (person.Length > 0)
                        tenants = tenants + "\n" + person;
                    person = GetNVG(dr, "Mieter4_Name", "Mieter4_Vorname", "Mieter4_GebDat");
                    if (person.Length > 0)
                        tenants = tenants + "\n" + person;

                    // Interpolation turns DBNull into an empty string, so missing parts leave
                    // blank lines rather than throwing.
                    var street = $"{dr["Strasse-Nr"]}";
                    var plz = $"{dr["PLZ"]}";
                    var ort = $"{dr["Ort"]}";
                    var address = $"{street}\n{plz} {ort}";

                    var openDate = "";
                    if (dr["EROEFFNUNGSDATUM"] != DBNull.Value && dr["EROEFFNUNGSDATUM"].ToString().Length > 0)
                    {
                        // The date goes through its string form with TryParse, so a value that
                        // does not parse leaves the cell blank instead of failing the report.
                        if (DateTime.TryParse(dr["EROEFFNUNGSDATUM"].ToString(), out DateTime datum))
                            openDate = datum.ToShortDateString();                        
                    }

                    var deposit = "";
                    // Kaution and Saldo are formatted only when the trimmed text is non-empty,
                    // which keeps Convert.ToDecimal away from blank strings.
                    if (dr["Kaution"] != DBNull.Value && dr["Kaution"].ToString().Trim().Length > 0)
                        deposit = CU_GV.ToCurrency(Convert.ToDecimal(dr["Kaution"]));

                    var balance = "";
                    if (dr["Saldo"] != DBNull.Value && dr["Saldo"].ToString().Trim().Length > 0)
                        balance = CU_GV.ToCurrency(Convert.ToDecimal(dr["Saldo"]));


                    // Convert.ToBoolean has no DBNull guard here, so every row is expected to
                    // carry a StatusClosed value.
                    var closed = Convert.ToBoolean(dr["StatusClosed"]);

                    var paidOut = "";
                    // The payout is shown only when the report covers more than active accounts
                    // and the row itself is closed, so in the all-accounts view open accounts get
                    // blank payout cells.
                    if (status > (int)KontoStatus.active)
                    {
                        if (dr["Auszahlung"] != DBNull.Value && dr["Auszahlung"].ToString().Trim().Length > 0)
                        {
                            if (closed)
                            {
                                paidOut = CU_GV.ToCurrency(Convert.ToDecimal(dr["Auszahlung"]));
                            }
                        }
                    }

                    var dissolved = "";
                    // The dissolution date follows the same two conditions as the payout: a status
                    // above active and a closed row, plus a date that parses.
                    if (status > (int)KontoStatus.active)
                    {
                        if (dr["Aufloesungsdatum"] != DBNull.Value && dr["Aufloesungsdatum"].ToString().Length > 0)
                        {
                            if (closed)
                                if (DateTime.TryParse(dr["Aufloesungsdatum"].ToString(), out DateTime datum))
                                    dissolved = datum.ToShortDateString();
                        }
                    }

                    var verwalter = "";
                    // The cell order in each case matches the heading row built above for the same
                    // gpv_id and status pair.
                    if (gpv_id == 0)
                    {
                        verwalter = GetVerwalter(dr);
                        switch (status)
                        {
                            case (int)KontoStatus.active:
                                pdfTable.AddRow(new[] { mieterNr, tenants, address, openDate, deposit, balance, verwalter }, 9);
                                break;
                            case (int)KontoStatus.closed:
                                pdfTable.AddRow(new[] { mieterNr, tenants, address, openDate, paidOut, dissolved, verwalter }, 9);
                                break;
                            case (int)KontoStatus.all:
                                pdfTable.AddRow(new[] { mieterNr, tenants, address, openDate, deposit, balance, paidOut, dissolved, verwalter }, 9);
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        switch (status)
                        {
                            case (int)KontoStatus.active:
                                pdfTable.AddRow(new[] { mieterNr, tenants, address, openDate, deposit, balance }, 9);
                                break;
                            case (int)KontoStatus.closed:
                                pdfTable.AddRow(new[] { mieterNr, tenants, address, openDate, paidOut, dissolved }, 9);
                                break;
                            case (int)KontoStatus.all:
                                pdfTable.AddRow(new[] { mieterNr, tenants, address, openDate, deposit, balance, paidOut, dissolved }, 9);
                                break;
                            default:
                                break;
                        }
                    }

                }
            }
            return pdfTable;
        }

        #endregion

        #region MKK Rückstandsliste

        /// <summary>
        /// Formats one person as "Name, Vorname (Geburtsdatum)" from the three column names given.
        /// The comma appears only when a surname exists, and the date part only when the value
        /// parses. For example, "Berg", "Eva" and no date give "Berg, Eva", while an empty surname
        /// with "Eva" gives "Eva". The DataRow indexer yields DBNull rather than null, and
        /// DBNull.ToString() is empty, so missing names become empty parts. An empty result tells
        /// the caller to skip that tenant.
        /// </summary>
        public string GetNVG(DataRow row, string n, string v, string g)
        {
            string nvg = "";
            string name = "";
            if (row[n] != null && row[n].ToString().Length > 0)
                name = row[n].ToString();
            string vn = "";
            if (row[v] != null && row[v].ToString().Length > 0)
                vn = row[v].ToString();
            string gv = "";
            if (row[g] != DBNull.Value && row[g].ToString().Length > 0)
            {
                if (DateTime.TryParse(row[g].ToString(), out DateTime dat))
                {
                    gv = dat.ToShortDateString();
                }
            }
            nvg = name;
            if (nvg.Length > 0) nvg += ", ";
            nvg += vn;
            if (gv.Length > 0) nvg += String.Format(" ({0})", gv);
            return nvg;
        }

        /// <summary>
        /// Builds the four-line manager block: name, street, "PLZ Ort" and "SK:" with the
        /// collective account. Trim removes only leading and trailing whitespace, so blank inner
        /// fields still leave empty lines. If every field is empty, the text "\n\n \nSK: " trims
        /// down to "SK:".
        /// </summary>
        public string GetVerwalter(DataRow row)
        {
            string sWu = "";
            if (row["WU-Name"] != null && row["WU-Name"].ToString().Length > 0)
                sWu = row["WU-Name"].ToString();

            string s1 = "";
            if (row["WU-Strasse-Nr"] != null && row["WU-Strasse-Nr"].ToString().Length > 0)
                s1 = row["WU-Strasse-Nr"].ToString();

            string s2 = "";
            if (row["WU-Plz"] != null && row["WU-Plz"].ToString().Length > 0)
                s2 = row["WU-Plz"].ToString();
            
            string s3 = "";
            if (row["WU-Ort"] != null && row["WU-Ort"].ToString().Length > 0)
                s3 = row["WU-Ort"].ToString();

            string sTH = "";
            if (row["Sammelkonto-TH"] != null && row["Sammelkonto-TH"].ToString().Length > 0)
                sTH = row["Sammelkonto-TH"].ToString();

            return String.Format("{0}\n{1}\n{2} {3}\nSK: {4}", sWu, s1, s2, s3, sTH).Trim();
        }

        /// <summary>
        /// Returns 0 when reports are disabled or the PDF was saved, and -1 when the builder
        /// returned no document. Exceptions are rethrown with their message.
        /// </summary>
        public int MKK_CreateReport_Rueckstandsliste(DateTime datum, long gpv_id, int eigenkapital, int status, int sorter, bool sort_desc, bool openfile)
        {
            if (DisableReports) return 0;
            try
            {
                CU_PdfDoc doc = MKK_CreateReport_Rueckstandsliste_PdfDoc(datum, gpv_id, eigenkapital, status, sorter, sort_desc);

                if (doc != null)
                {
                    // OpenPDF is swapped for the call so the openfile argument decides whether
                    // this one report is shown, and the previous setting is put back afterwards.
                    bool bOpenPDF = OpenPDF;
                    OpenPDF = openfile;
                    Report_SaveShow_PDF(doc, true, TRANS_ID);
                    OpenPDF = bOpenPDF;
                    return 0;
                }

                return -1;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Erzeugt Rückstandsliste
        /// </summary>
        public CU_PdfDoc MKK_CreateReport_Rueckstandsliste_PdfDoc(DateTime datum, long gpv_id, int eigenkapital, int status, int sorter, bool sort_desc)
        {
            // Unlike the int-returning entry point, this method throws when reports are disabled,
            // because callers that expect a document have no status code to check.
            if (DisableReports)
                throw new Exception("Erstellung Reports ist deaktiviert");
            ZenmeVio.CU_Logging.Log(ZenmeVio.U_LogType.Info, String.Format("Report 'Rückstandsliste' ({0}) erstellen", CU_GV.Now.ToString()), string.Empty, string.Empty);

            CU_PdfDoc doc = null;
            try
            {

                // The report mode is set before any table is built, so class code that depends on
                // myReportMode sees the arrears mode.
                myReportMode = ReportMode.RM_Rueckstand;

                // get Wohnungsunternehmen
                string sGPV = "";
                string sWu = "";
                DataRow gpvrow = CCtrlStD.GetGPVRow(gpv_id);
                DataTable dtWUzuGPVID = CBuLoStatistik.GetWUzuGPVID(gpv_id);
                // With no matching GPV row, for example gpv_id 0, the file name part becomes
                // "Alle_GPV". Otherwise it is the row's TechName.
                if (gpvrow == null)
                    sGPV = "Alle_GPV";
                else
                    sGPV = gpvrow["TechName"].ToString();
                // The account-type caption is looked up only for a specific GPV, and an empty Name
                // falls back to Bezeichnung. For gpv_id 0 sWu stays empty and the header prints
                // "Alle".
                if (gpv_id > 0 && dtWUzuGPVID != null && dtWUzuGPVID.Rows.Count > 0)
                {
                    sWu = dtWUzuGPVID.Rows[0]["Name"].ToString();
                    if (sWu.Length == 0)
                        sWu = dtWUzuGPVID.Rows[0]["Bezeichnung"].ToString();
                }

                // create pdf
                string pdfname = String.Format("RSL_{0}_{1}.pdf", ZenmeVio.CU_GV.DateForFilename(ZenmeVio.CU_GV.Now), sGPV);
                string titel = String.Format("Sparbuch MKK - Rückstands-Überwachung {0}", CU_GV.Now.ToString());
                string logofile = "";
                // The customer logo is used only if printing it is enabled, a path is set and the
                // file exists, so a missing file yields a document without a logo rather than an
                // error.
                if (PrintKundenLogo && KundenLogo.Length > 0 && File.Exists(KundenLogo))
                    logofile = KundenLogo;
                string footer = CU_GV.KundenOrt;
                doc = new CU_PdfDoc(pdfname, titel, logofile, 80, footer, CUser.getInstance.WinLogin);
                // The page orientation is set before Open, and the tables are only added after
                // opening.
                doc.Rotate(true);
                doc.Open();

                // read data
                DataTable dt = CBuLoStatistik.MKK_ReadRueckstand(datum, gpv_id, eigenkapital, status, sorter, sort_desc);

                // header
                doc.Doc.Add(MKK_PdfTable_Rueckstand_Kopf(sWu, sorter, sort_desc).Table);

                // summen
                decimal saldo = SpaltenSumme(dt, "Saldo");
                decimal kaution = SpaltenSumme(dt, "KautionsSoll");
                decimal rate = SpaltenSumme(dt, "SumSollRaten");
                // The count passed here is the number of rows read, which is also the number of
                // detail lines.
                doc.Doc.Add(MKK_PdfTable_Rueckstand_Summen(dt.Rows.Count, saldo, kaution, rate).Table);

                // daten
                doc.Doc.Add(MKK_PdfTable_Rueckstand(dt).Table);

                // Close is called before the document is returned, so the caller receives a
                // finished document to save or show.
                doc.Close();

                return doc;
            }
            catch (Exception ex)
            {
                // The document is closed on failure if it was already created. The error is then
                // logged with its stack trace and rethrown with the report name as the first line.
                if (doc != null)
                    doc.Close();
                ZenmeVio.CU_Logging.Log(ZenmeVio.U_LogType.Error, "Rückstandsliste", ex.Message, ex.StackTrace);
                throw new Exception("Rückstandsliste\n" + ex.Message);
            }
        }

        /// <summary>
        /// Builds the arrears header, where an empty sWu prints "Alle". Sorter 1 to 7 name a column
        /// and any other value, including 0, reads as sorted by product variant. The sort choices
        /// listed here differ from those in the account-stock header, so the same number can mean
        /// different columns in the two reports.
        /// </summary>
        private CU_Pdf_Table MKK_PdfTable_Rueckstand_Kopf(string sWu, int sorter, bool sort_desc)
        {
            string tempString = string.Empty;
            var pdfTable = new CU_Pdf_Table(100, 1, 10);
            pdfTable.AddColumn(0.5f, 0);
            pdfTable.AddColumn(2.5f, 0);
            pdfTable.SetPadding(5, 2, 5, 5);
            pdfTable.AddRow("");
            if (sWu.Length > 0)
            { pdfTable.AddRow(new[] { "Kontoart:", sWu }, 10, 1, 0); }
            else
            { pdfTable.AddRow(new[] { "Kontoart:", "Alle" }, 10, 1, 0); }

            switch (sorter)
            {
                case 1:
                    tempString = "Konto-Nr"; break;
                case 2:
                    tempString = "Personen-Nr"; break;
                case 3:
                    tempString = "Name"; break;
                case 4:
                    tempString = "Eröffnungsdatum"; break;
                case 5:
                    tempString = "Saldo"; break;
                case 6:
                    tempString = "Kaution"; break;
                case 7:
                    tempString = "Rückstand"; break;
                default:
                    tempString = "Produktvariante"; break;
            }
            if (sort_desc)
                tempString += " (absteigend)";
            else
                tempString += " (aufsteigend)";
            pdfTable.AddRow(new[] { "Sortiert nach:", tempString }, 10, 1, 0);
            return pdfTable;
        }

        /// <summary>
        /// Builds the arrears totals. The last row is saldo minus rate: a balance of 1200 against
        /// 1500 in due instalments shows -300.
        /// </summary>
        private CU_Pdf_Table MKK_PdfTable_Rueckstand_Summen(int anzahl, decimal saldo, decimal kaution, decimal rate)
        {
            var pdfTable = new CU_Pdf_Table(100, 1, 0);
            pdfTable.AddColumn(0.5f, 0);
            pdfTable.AddColumn(0.5f, Element.ALIGN_RIGHT);
            pdfTable.AddColumn(2, 0);
            pdfTable.SetPadding(5, 2, 5, 5);
            pdfTable.AddRow(new[] { "Anzahl:", anzahl.ToString() }, 10, 1, 0);
            pdfTable.AddRow(new[] { "Kautionen:", CU_GV.ToCurrency(kaution), "€" }, 10, 1, 0);
            pdfTable.AddRow(new[] { "Kautionsraten:", ZenmeVio.CU_GV.ToCurrency(rate), "€" }, 10, 1, 0);
            pdfTable.AddRow(new[] { "Salden:", ZenmeVio.CU_GV.ToCurrency(saldo), "€" }, 10, 1, 0);
            pdfTable.AddRow(new[] { "Kautionsrückstände:", ZenmeVio.CU_GV.ToCurrency(saldo - rate), "€" }, 10, 1, 0);
            pdfTable.AddRow();
            return pdfTable;
        }

        /// <summary>
        /// Builds the arrears detail table. Each amount column is followed by a narrow column for
        /// the currency sign. The widths are relative weights: twelve values that add up to 106.
        /// </summary>
        private CU_Pdf_Table MKK_PdfTable_Rueckstand(DataTable dt)
        {
            var displayNummerZusatz = CCustomerCtrl.getInstance.HasFeature((int) SBULOption.ZusatzNummerAnzeigen)
                                      && GVars.getInstance.NummernZusatz;

            var pdfTable = new CU_Pdf_Table(100, 1, 0);

            pdfTable.AddColumn(12, 0);  // MieterNr                
            pdfTable.AddColumn(9, 0);   // EroDatum
            pdfTable.AddColumn(20, 0);  // Name
            pdfTable.AddColumn(15, 0);  // Vorname
            pdfTable.AddColumn(10, Element.ALIGN_RIGHT);    // Kaution
            pdfTable.AddColumn(2.5f, 0);
            pdfTable.AddColumn(10, Element.ALIGN_RIGHT);      // KautionsRate
            pdfTable.AddColumn(2.5f, 0);
            pdfTable.AddColumn(10, Element.ALIGN_RIGHT);    // Saldo
            pdfTable.AddColumn(2.5f, 0);
            pdfTable.AddColumn(10, Element.ALIGN_RIGHT);    // Rückstand
            pdfTable.AddColumn(2.5f, 0);
            pdfTable.SetPadding(5, 2, 5, 5);
            pdfTable.Background = Color.LIGHT_GRAY;
            pdfTable.AddRow(new[] { "MieterNr", "Eröffnung", "Name", "Vorname", "Kaution(soll)", "", "Raten(soll)", "", "Saldo (ist)", "", "Rückstand" }, 10, 1, 0);
            pdfTable.Background = Color.WHITE;

            // A null or empty input gives a single "keine Daten" row.
            if (dt == null || dt.Rows.Count == 0)
                pdfTable.AddRow("keine Daten");
            else
            {
                foreach (DataRow dr in dt.Rows)
                {
                    var nr = $"{dr["MieterNr"]}";
                    var name = $"{dr["Name"]}".Length > 0 ? $"{dr["Name"]}" : "";
                    var vorname = $"{dr["Vorname"]}".Length > 0 ? $"{dr["Vorname"]}" : "";
                    // Blank or DBNull amounts count as 0, so they are shown as zero amounts rather
                    // than empty cells.
                    var saldo = (dr["Saldo"] != DBNull.Value && dr["Saldo"].ToString().Trim().Length > 0) ? Convert.ToDecimal(dr["Saldo"]) : 0;
                    var saldoString = CU_GV.ToCurrency(saldo);

                    var kaution = (dr["KautionsSoll"] != DBNull.Value && dr["KautionsSoll"].ToString().Trim().Length > 0) ? Convert.ToDecimal(dr["KautionsSoll"]) : 0;
                    var kautionString = CU_GV.ToCurrency(kaution);

                    var rate = (dr["SumSollRaten"] != DBNull.Value && dr["SumSollRaten"].ToString().Trim().Length > 0) ? Convert.ToDecimal(dr["SumSollRaten"]) : 0;
                    var rateString = CU_GV.ToCurrency(rate);

                    var rueckstand = (dr["Rueckstand"] != DBNull.Value && dr["Rueckstand"].ToString().Trim().Length > 0) ? Convert.ToDecimal(dr["Rueckstand"]) : 0;
                    var rueckstandString = CU_GV.ToCurrency(rueckstand);

                    // Convert.ToDateTime is wrapped in an empty catch, so an unconvertible opening
                    // date leaves the cell blank and processing continues.
                    var datum = "";
                    if (dr["EROEFFNUNGSDATUM"] != DBNull.Value && dr["EROEFFNUNGSDATUM"].ToString().Length > 0)
                    { try { datum = Convert.ToDateTime(dr["EROEFFNUNGSDATUM"]).ToShortDateString(); } catch (Exception) { } }

                    // The arrears amount and its currency sign are shown only when the value is
                    // negative: -250 is printed, while 0 or 40 leave both cells empty.
                    pdfTable.AddRow(new[] { nr, datum, name, vorname, kautionString, "€", rateString, "€", saldoString, "€", rueckstand >= 0 ? "" : rueckstandString, rueckstand >= 0 ? "" : "€" }, 10);
                }
            }
            return pdfTable;
        }

        /// <summary>
        /// Inventarliste
        /// </summary>
        public int CreateReport_AktuellesInventar(long appopt, DateTime datum, long gpv_id)
        {
            // Returns 0 when reports are disabled, without checking the permission.
            if (DisableReports) return 0;
            try
            {
                // A missing permission for appopt raises an exception that the catch below
                // rethrows with the same message, so callers see "keine Berechtigung".
                if (CUser.getInstance.Allowed(appopt) == false)
                    throw new Exception("keine Berechtigung");

                // The current MKK setting is passed to the document builder, and the current
                // OpenPDF setting is kept for showing the result.
                CU_PdfDoc doc = CreateReport_AktuellesInventar_PDFDoc(datum, gpv_id, GVars.getInstance.IsMKK);

                if (doc != null)
                {
                    Report_SaveShow_PDF(doc, true, TRANS_ID);
                    return 0;
                }

                return -1;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }


        #endregion
    }
}
