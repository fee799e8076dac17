/*
 * Builds the yearly inventory PDF for savings accounts, either for one product variant or, when no
 * variant row is found for the id, for all variants together. Requests flagged as rent-deposit
 * accounts are handed to a separate method before any work starts. Twelve statistics tables for
 * the previous and the current year are loaded and each one is folded into a pair of DBC_Report
 * totals through AddCReports. Those totals then feed a heading, a table for interest-bearing
 * accounts, a table for non-interest-bearing accounts and a signature block. The document must be
 * opened before anything is added, and it is closed before it is returned or when an error occurs.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;

using iTextSharp;
using iTextSharp.text;
using iTextSharp.text.pdf;

using ZenmeVio;
using SCUser;
using SBUL_BusinessLogic;

namespace TelraRa
{
  /// <summary>
  ///
  /// Business Controller Statistiken, Reports
  ///
  /// </summary>
  public partial class CCtrlStatistik: CCtrlReport
  {
    #region public Member -------------------------

    /// <summary>
    /// Jahres-Inventar Report 
    /// </summary>
    /// <param name="jahr">Geschäftsjahr</param>
    /// <param name="gpv_id">Gesamtproduktvariante id</param>
    /// <param name="endlauf">Endlauf schon durchgeführt?</param>
    /// <param name="isMKK">ist Mietkautionskonto</param>
    /// <returns></returns>
    public CU_PdfDoc CreateReport_JahresInventar_PDFDoc(int jahr, Int64 gpv_id, bool endlauf, bool isMKK)
    {
      // Returns null at once when reports are switched off, so callers must handle a null document
      // as well as a finished one.
      if (DisableReports) { return null; }
      // Rent-deposit reports return here, so everything below runs only for the other account
      // kind.
      if (isMKK) { return CreateReport_JahresInventarMKK_PDFDoc(jahr, gpv_id, endlauf, isMKK); }

      CU_Logging.Log(U_LogType.LT_Info, "Report 'Jahres-Inventar' erstellen", string.Empty, string.Empty);
      CU_PdfDoc PDF_Doc = null;
      try
      {
        // Stores the report mode in an instance field of the controller rather than passing it
        // along, and does so before any data is loaded.
        myReportMode = ReportMode.RM_InvJahr;
        string strReportTitle = "R_Inventar";
        string strGPVKommentar = "";
        string strGPVOrdner = "";

        // Daten holen ---------------------
        int alt_jahr = Convert.ToInt32(jahr) - 1;
        // The two prior-year tables come first. They supply the opening balances of both tables.
        // Every other query uses the requested year.
        DataTable dtblZinslaeufeAlt = CBuLoStatistik.GetRepZinslaeufe(alt_jahr, gpv_id);
        DataTable dtblWandlungAlt = CBuLoStatistik.GetRepEKWandlungen(alt_jahr, gpv_id);
        DataTable dtblImporte = CBuLoStatistik.GetRepImporte(jahr, gpv_id);
        DataTable dtblAufloesungen = CBuLoStatistik.GetRepAufloesungen(jahr, gpv_id);
        DataTable dtblZinslaeufe = CBuLoStatistik.GetRepZinslaeufe(jahr, gpv_id);
        DataTable dtblWandlung = CBuLoStatistik.GetRepEKWandlungen(jahr, gpv_id);
        DataTable dtblVereinnahmung = CBuLoStatistik.GetRepVereinnahmungen(jahr, gpv_id);
        DataTable dtblEinzahlung = CBuLoStatistik.GetRepEinzahlungen(jahr, gpv_id);
        DataTable dtblAuszahlung = CBuLoStatistik.GetRepAuszahlungen(jahr, gpv_id);
        DataTable dtblLoeschung = CBuLoStatistik.GetRepLoeschungen(jahr, gpv_id);
        DataTable dtblExporte = CBuLoStatistik.GetRepPVAbgang(jahr, gpv_id);
        DataTable dtblImporteGPV = CBuLoStatistik.GetRepPVZugang(jahr, gpv_id);
        // This query takes only the variant id and no year, so it reflects the current sums and
        // not the sums at year end.
        DataTable dtblAuffangkonten = CBuLoStatistik.GetAktSummeAuffangkonten(gpv_id);

        // A null row means the id matched no variant. Null is then used throughout as the signal
        // for the combined report over all variants.
        DataRow rowGPV = CCtrlStD.GetGPVRow(gpv_id);
        if (rowGPV == null) 
        { 
          strGPVKommentar = isMKK ? "Summe aller Kontoarten" : "Summe aller Varianten"; 
          strGPVOrdner = "Alle_GPV";
        }
        else
        {
          // TechName is used as the folder-style part of the file name, and Name is used as the
          // readable comment in the heading.
          strGPVOrdner = rowGPV["TechName"].ToString();
          strGPVKommentar = rowGPV["Name"].ToString();      // eigene Produktvariante
        }
        // The file name is built from the report folder, the variant part, the year and the fixed
        // title, for example {folder}\Alle_GPV_{jahr}_R_Inventar.pdf when no variant was found.
        string strPdfPath = string.Format(@"{0}\{1}_{2}_{3}.pdf",PathReportsBuchhaltung, strGPVOrdner, jahr, strReportTitle);
        string strMetaInfo = string.Format("Sparbuch {0} - Inventar {1}", isMKK ? "MKK" : "UL", jahr.ToString());
        string strImgPath = "";
        // A logo path is passed only when logo printing is on, a path is set and the file exists.
        // In every other case an empty string means no image.
        if (PrintKundenLogo && KundenLogo.Length > 0 && File.Exists(KundenLogo))
        {
          strImgPath = KundenLogo;
        }
        string bottom = CU_GV.KundenOrt;
        PDF_Doc =
          new CU_PdfDoc(strPdfPath, strMetaInfo, strImgPath, 80f, bottom,
                                  SCUser.CUser.getInstance.WinLogin);
        // iTextSharp documents must be opened before Doc.Add is called. Every paragraph and table
        // below depends on this call.
        PDF_Doc.Open();

        // The CP1252 encoding lets the labels show German umlauts such as Ü and ö. NOT_EMBEDDED
        // leaves the font out of the PDF file.
        BaseFont bf = BaseFont.CreateFont(PDF_Doc.BFName, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
        Font ffText = new Font(bf, 11, Font.BOLD);
        Font ffTextu = new Font(bf, 11, Font.BOLD | Font.UNDERLINE);
        Font ffNorm = new Font(bf, 11, Font.NORMAL);
        Font ffSmall = new Font(bf, 10, Font.NORMAL);

        // Ueberschrift    
        string strGPV = isMKK ? "Kontoart: " : "Produktvariante: " ;
        // The combined report shows only the comment. A single variant also shows its TechName in
        // brackets.
        if (rowGPV == null) { strGPV += strGPVKommentar; }
        else { strGPV += string.Format("{0} ({1})", strGPVKommentar, strGPVOrdner); }
        PDF_Doc.Doc.Add(new Paragraph(20, strGPV, ffText));


        // CReports einbinden
        DBC_Report crepZins = new DBC_Report("Z");
        // Each type letter appears twice because every AddCReports call fills two reports from one
        // table. The report without the suffix serves the interest-bearing table. The second
        // report serves the non-interest table, except for the conversion and collection totals,
        // which are also read in the interest-bearing table.
        DBC_Report crepZinsAlt = new DBC_Report("Z");
        DBC_Report crepWandlung = new DBC_Report("E");
        DBC_Report crepWandlungAlt = new DBC_Report("E");
        DBC_Report crepImport = new DBC_Report("I");
        DBC_Report crepImportAlt = new DBC_Report("I");
        DBC_Report crepZinsUL = new DBC_Report("Z");
        DBC_Report crepZinsULAlt = new DBC_Report("Z");
        DBC_Report crepAufloesung = new DBC_Report("A");
        DBC_Report crepAufloesungAlt = new DBC_Report("A");
        DBC_Report crepWandlungUL = new DBC_Report("E");
        DBC_Report crepWandlungULAlt = new DBC_Report("E");
        DBC_Report crepVereinnahmung = new DBC_Report("V");
        DBC_Report crepVereinnahmungAlt = new DBC_Report("V");
        DBC_Report crepEinzahlung = new DBC_Report("C");
        DBC_Report crepEinzahlungAlt = new DBC_Report("C");
        DBC_Report crepAuszahlung = new DBC_Report("D");
        DBC_Report crepAuszahlungAlt = new DBC_Report("D");
        DBC_Report crepLoeschung = new DBC_Report("L");
        DBC_Report crepLoeschungAlt = new DBC_Report("L");
        DBC_Report crepExport = new DBC_Report("0");
        DBC_Report crepExportAlt = new DBC_Report("0");
        DBC_Report crepImportGPV = new DBC_Report("9");
        DBC_Report crepImportGPVAlt = new DBC_Report("9");

        // The prior-year interest runs and conversions fill the totals used for the opening lines.
        // The remaining current-year tables fill the totals used for the movements and the closing
        // lines.
        AddCReports(dtblZinslaeufeAlt, ref crepZins, ref crepZinsAlt);
        AddCReports(dtblWandlungAlt, ref crepWandlung, ref crepWandlungAlt);
        AddCReports(dtblImporte, ref crepImport, ref crepImportAlt);
        AddCReports(dtblZinslaeufe, ref crepZinsUL, ref crepZinsULAlt);
        AddCReports(dtblAufloesungen, ref crepAufloesung, ref crepAufloesungAlt);
        AddCReports(dtblWandlung, ref crepWandlungUL, ref crepWandlungULAlt);
        AddCReports(dtblVereinnahmung, ref crepVereinnahmung, ref crepVereinnahmungAlt);
        AddCReports(dtblEinzahlung, ref crepEinzahlung, ref crepEinzahlungAlt);
        AddCReports(dtblAuszahlung, ref crepAuszahlung, ref crepAuszahlungAlt);
        AddCReports(dtblLoeschung, ref crepLoeschung, ref crepLoeschungAlt);
        AddCReports(dtblExporte, ref crepExport, ref crepExportAlt);
        AddCReports(dtblImporteGPV, ref crepImportGPV, ref crepImportGPVAlt);

        // verzinsliche Sparkonten  ---------------------------------------------------
        if (isMKK)
        {
          PDF_Doc.Doc.Add(new Paragraph(30, "Mietkautionskonten", ffTextu)); 
        }
        else
        {
          PDF_Doc.Doc.Add(new Paragraph(30, "Verzinsliche Sparkonten (<= " + CCtrlImport.getInstance.iEKWandlungJahre.ToString() + " Jahre umsatzlos)" , ffTextu));
        }

        CU_Pdf_Table PDFTableZins = new CU_Pdf_Table(90, 1, 10);
        PDFTableZins.AddColumn(2, 0, 10);     // Kommentar
        PDFTableZins.AddColumn(1, Element.ALIGN_RIGHT, 10);     // Anzahl
        PDFTableZins.AddColumn(1, Element.ALIGN_RIGHT, 10);   // Betrag
        PDFTableZins.AddColumn(0.5f, 0, 10);     // weitere Einordnung
        PDFTableZins.SetPadding(5, 2, 5, 5);

        // Titel
        PDFTableZins.Background = Color.LIGHT_GRAY;
        // The background is switched to gray only around the header row and reset at once, so all
        // later rows are added on white.
        PDFTableZins.AddRow(new string[] { "", "Anzahl", "Betrag", "WE" }, 10, Element.ALIGN_CENTER, 0);
        PDFTableZins.Background = Color.WHITE;

        // The opening interest-bearing stock is the prior-year run total minus the prior-year
        // conversions. For example, 120 accounts and 5 converted give 115.
        if (rowGPV == null) { Inv_FirstLine(PDFTableZins, "alle Konten verzinslich", crepZins.Anzahl - crepWandlungAlt.Anzahl, crepZins.Saldo_neu - crepWandlungAlt.Saldo_neu, "(Inventar per 31.12." + alt_jahr.ToString() + ")"); }
        else { Inv_FirstLine(PDFTableZins, "Konto " + rowGPV["HK_Kapital_Z"].ToString(), crepZins.Anzahl - crepWandlungAlt.Anzahl, crepZins.Saldo_neu - crepWandlungAlt.Saldo_neu, "(Inventar per 31.12." + alt_jahr.ToString() + ")"); }
        Inv_NewLine(PDFTableZins, "Zugang durch Import", crepImport.Anzahl, crepImport.Saldo_alt, "(Importe lfd. Jahr)");
        // The dissolved-on-import count is taken from the RevisionsNr total and always printed
        // with an amount of zero.
        Inv_DavonLine(PDFTableZins, "aufgelöst importiert", crepImport.RevisionsNr, 0.0m);
        // Transfers to and from other variants appear only for a single variant, and only when
        // their count is above zero.
        if (rowGPV != null)
        {
          if (crepExport.Anzahl > 0)
            Inv_NewLine(PDFTableZins, "Exporte nach GPV", crepExport.Anzahl, crepExport.Saldo_alt, "(Übertragung nach anderer Produktvariante)");
          if (crepImportGPV.Anzahl > 0)
            Inv_NewLine(PDFTableZins, "Importe aus GPV", crepImportGPV.Anzahl, crepImportGPV.Saldo_alt, "(Übertragung aus anderer Produktvariante)");
        }
        if (isMKK)
        {
          Inv_NewLine(PDFTableZins, "Einzahlungen", crepEinzahlung.Anzahl, crepEinzahlung.Saldo_alt, "(Einzahlungen lfd. Jahr)");
          Inv_NewLine(PDFTableZins, "Auszahlungen", crepAuszahlung.Anzahl, crepAuszahlung.Saldo_alt, "(Auszahlungen lfd. Jahr)");
          Inv_NewLine(PDFTableZins, "Konto-Löschungen", crepLoeschung.Anzahl, crepLoeschung.Saldo_alt, "(Löschungen lfd. Jahr)");         
        }
        Inv_NewLine(PDFTableZins, "Sparbuchauflösung", crepAufloesung.Anzahl, crepAufloesung.Saldo_alt, "(lfd. Jahr)");
        if (!isMKK)
        {
          Inv_NewLine(PDFTableZins, "Übertrag in unverzinslich Umsatzlose", crepVereinnahmungAlt.Anzahl, crepVereinnahmungAlt.Saldo_neu, "durch unterjährige Vereinnahmung");
        }
        // The interest expense adds the dissolutions to the year-end run. For example, 40
        // dissolutions at 200.00 plus 900 run accounts at 5000.00 give 940 at 5200.00. The two
        // breakdown lines that follow show these parts.
        Inv_NewLine(PDFTableZins, "Zinsaufwand", crepZinsUL.Anzahl + crepAufloesung.Anzahl, crepZinsUL.Zinsaufwand + crepAufloesung.Zinsaufwand, "(Kapitalsammelkonto verzinslich)");
        Inv_DavonLine(PDFTableZins, "Sparbuchauflösungen", crepAufloesung.Anzahl, crepAufloesung.Zinsaufwand);
        Inv_DavonLine(PDFTableZins, "Jahres-Endlauf", crepZinsUL.Anzahl, crepZinsUL.Zinsaufwand);
        // The statutory deductions start as capital gains tax plus solidarity surcharge, kept
        // separately for dissolutions and for the year-end run.
        decimal dZA_Z = crepAufloesung.AGST + crepAufloesung.SOLI;
        decimal dZA_NZ = crepZinsUL.AGST + crepZinsUL.SOLI;
        decimal dZA_Sum = dZA_Z + dZA_NZ;
        // Feature 3000 adds church tax to both parts and rebuilds the sum, so the total and the
        // breakdown lines stay consistent.
        if (CCustomerCtrl.getInstance.HasFeature(3000))
        {
          dZA_Z += crepAufloesung.KIST;
          dZA_NZ += crepZinsUL.KIST;
          dZA_Sum = dZA_Z + dZA_NZ;
        }
        // With feature 3100 and credit notes switched on, credited tax amounts are subtracted from
        // the total only. The two breakdown lines still show the gross parts. For example, 105.50
        // gross minus 10.00 credited prints 95.50.
        if (CCustomerCtrl.getInstance.HasFeature(3100) && GVars.getInstance.Gutschriften)
        {
          decimal dZA_Gut = crepAufloesung.AGST_G + crepAufloesung.SOLI_G;
          if (CCustomerCtrl.getInstance.HasFeature(3000)) dZA_Gut += crepAufloesung.KIST_G;
          dZA_Gut += crepZinsUL.AGST_G + crepZinsUL.SOLI_G;
          if (CCustomerCtrl.getInstance.HasFeature(3000)) dZA_Gut += crepZinsUL.KIST_G;
          dZA_Sum -= dZA_Gut;
        }
        Inv_NewLine(PDFTableZins, "Gesetzliche Abzüge aus Zinskap.", crepZinsUL.Anzahl + crepAufloesung.Anzahl, dZA_Sum, "");
        Inv_DavonLine(PDFTableZins, "Sparbuchauflösungen", crepAufloesung.Anzahl, dZA_Z);
        Inv_DavonLine(PDFTableZins, "Jahres-Endlauf", crepZinsUL.Anzahl, dZA_NZ);
        if (!isMKK)
        {
          Inv_NewLine(PDFTableZins, "Übertrag in unverzinslich Umsatzlose", crepWandlungULAlt.Anzahl, crepWandlungULAlt.Saldo_neu, "durch Jahres-Endlauf");
        }
        // The constructor throws for a year outside 1 to 9999, and the catch below turns that into
        // a report error. ToShortDateString follows the current culture, while the opening lines
        // hard-code the 31.12. text.
        DateTime dtInvDate = new DateTime(jahr, 12, 31);
        // The closing interest-bearing stock is the current-year run total minus the current-year
        // conversions, which mirrors the opening line.
        if (rowGPV == null) { Inv_NewLine(PDFTableZins, "alle Konten verzinslich", crepZinsUL.Anzahl - crepWandlungULAlt.Anzahl, crepZinsUL.Saldo_neu - crepWandlungULAlt.Saldo_neu, "(Inventar per " + dtInvDate.ToShortDateString() + " nach Jahres-Endlauf)"); }
        else { Inv_NewLine(PDFTableZins, "Konto " + rowGPV["HK_Kapital_Z"].ToString(), crepZinsUL.Anzahl - crepWandlungULAlt.Anzahl, crepZinsUL.Saldo_neu - crepWandlungULAlt.Saldo_neu, "(Inventar per " + dtInvDate.ToShortDateString() + " nach Jahres-Endlauf)"); }
        // Column 0 of the first row is read as the count and column 1 as the sum. A DBNull value
        // leaves zero in place, and the line is printed only when both values are non-zero.
        if (isMKK && dtblAuffangkonten != null && dtblAuffangkonten.Rows.Count > 0)
        {
          int iAnz = 0;
          decimal dSum = 0m;
          if (dtblAuffangkonten.Rows[0][0] != DBNull.Value) { iAnz = Convert.ToInt32(dtblAuffangkonten.Rows[0][0]); }
          if (dtblAuffangkonten.Rows[0][1] != DBNull.Value) { dSum = Convert.ToDecimal(dtblAuffangkonten.Rows[0][1]); }
          if (iAnz != 0 && dSum != 0m)
          {
            // The plural label is used for the combined report and the singular label for a single
            // variant.
            if (rowGPV == null) { Inv_DavonLine(PDFTableZins, "Auffangkonten", iAnz, dSum); }
            else { Inv_DavonLine(PDFTableZins, "Auffangkonto", iAnz, dSum); }
          }
        }
        PDF_Doc.Doc.Add(PDFTableZins.Table);


        // nichtverzinsliche Sparkonten  -------------------------------------------------
        if (!isMKK)
        {
          PDF_Doc.Doc.Add(new Paragraph(30, "Vereinnahmte/nicht-verzinsliche Sparkonten (> " + CCtrlImport.getInstance.iEKWandlungJahre.ToString() + " Jahre umsatzlos)", ffTextu));

          // This table uses the same four-column layout and gray header as the interest-bearing
          // table, so both tables line up on the page.
          CU_Pdf_Table PDFTableNZins = new CU_Pdf_Table(90, 1, 10);
          PDFTableNZins.AddColumn(2, 0, 10);     // Kommentar
          PDFTableNZins.AddColumn(1, Element.ALIGN_RIGHT, 10);     // Anzahl
          PDFTableNZins.AddColumn(1, Element.ALIGN_RIGHT, 10);   // Betrag
          PDFTableNZins.AddColumn(0.5f, 0, 10);     // weitere Einordnung
          PDFTableNZins.SetPadding(5, 2, 5, 5);

          // Titel
          PDFTableNZins.Background = Color.LIGHT_GRAY;
          PDFTableNZins.AddRow(new string[] { "", "Anzahl", "Betrag", "WE" }, 10, Element.ALIGN_CENTER, 0);
          PDFTableNZins.Background = Color.WHITE;

          // The opening non-interest stock adds the prior-year conversions to the second
          // prior-year run total, whereas the interest-bearing table subtracts them.
          if (rowGPV == null) { Inv_FirstLine(PDFTableNZins, "alle Konten unverzinslich", crepZinsAlt.Anzahl + crepWandlungAlt.Anzahl, crepZinsAlt.Saldo_neu + crepWandlungAlt.Saldo_neu, "(Inventar per 31.12." + alt_jahr.ToString() + ")"); }
          else { Inv_FirstLine(PDFTableNZins, "Konto " + rowGPV["HK_Kapital_NZ"].ToString(), crepZinsAlt.Anzahl + crepWandlungAlt.Anzahl, crepZinsAlt.Saldo_neu + crepWandlungAlt.Saldo_neu, "(Inventar per 31.12." + alt_jahr.ToString() + ")"); }
          Inv_NewLine(PDFTableNZins, "Zugang durch Import", crepImportAlt.Anzahl, crepImportAlt.Saldo_alt, "(Importe lfd. Jahr)");
          Inv_DavonLine(PDFTableNZins, "aufgelöst importiert", crepImportAlt.RevisionsNr, 0.0m);
          Inv_NewLine(PDFTableNZins, "Sparbuchauflösungen", crepAufloesungAlt.Anzahl, crepAufloesungAlt.Saldo_alt, "(lfd. Jahr)");
          // The collection transfer is the same count and amount that the interest-bearing table
          // printed as an outflow, here shown as an inflow.
          Inv_NewLine(PDFTableNZins, "Übertrag aus verzinslich Umsatzlosen", crepVereinnahmungAlt.Anzahl, crepVereinnahmungAlt.Saldo_neu, "durch unterjährige Vereinnahmung");
          // The interest expense, the extraordinary expense and, below, the deductions are printed
          // only when extraordinary-interest accounting is switched on.
          if (GVars.getInstance.AOAufwandVerzinsung)
          {
            Inv_NewLine(PDFTableNZins, "Zinsaufwand", crepAufloesungAlt.Anzahl, crepAufloesungAlt.Zinsaufwand, "(Kapitalsammelkonten nichtverzinslich)");
            Inv_NewLine(PDFTableNZins, "AO-Zinsaufwand", crepAufloesungAlt.Anzahl, crepAufloesungAlt.AOZinsaufwand, "(ausserordentlicher Zinsaufwand)");
          }
          if (GVars.getInstance.AOAufwandVerzinsung)
          {
            // The deductions reuse the variables from the interest-bearing table, but they are
            // reset from the dissolution totals first, so no earlier values carry over.
            dZA_Z = crepAufloesungAlt.AGST + crepAufloesungAlt.SOLI;
            dZA_Sum = dZA_Z;
            if (CCustomerCtrl.getInstance.HasFeature(3000))
            {
              dZA_Z += crepAufloesungAlt.KIST;
              dZA_Sum = dZA_Z;
            }
            if (CCustomerCtrl.getInstance.HasFeature(3100) && GVars.getInstance.Gutschriften)
            {
              decimal dZA_Gut = crepAufloesungAlt.AGST_G + crepAufloesungAlt.SOLI_G;
              if (CCustomerCtrl.getInstance.HasFeature(3000)) dZA_Gut += crepAufloesungAlt.KIST_G;
              dZA_Sum -= dZA_Gut;
            }
            Inv_NewLine(PDFTableNZins, "Gesetzliche Abzüge aus Zinskap.", crepAufloesungAlt.Anzahl, dZA_Sum, "");
          }
          // The year-end conversions printed as an outflow above reappear here as an inflow before
          // the closing stock.
          Inv_NewLine(PDFTableNZins, "Übertrag aus verzinslich Umsatzlosen", crepWandlungULAlt.Anzahl, crepWandlungULAlt.Saldo_neu, "durch Jahres-Endlauf");
          // The closing non-interest stock is the second current-year run total plus the
          // current-year conversions.
          if (rowGPV == null) { Inv_NewLine(PDFTableNZins, "alle Konten unverzinslich", crepZinsULAlt.Anzahl + crepWandlungULAlt.Anzahl, crepZinsULAlt.Saldo_neu + crepWandlungULAlt.Saldo_neu, "(Inventar per " + dtInvDate.ToShortDateString() + " nach Jahres-Endlauf)"); }
          else { Inv_NewLine(PDFTableNZins, "Konto " + rowGPV["HK_Kapital_NZ"].ToString(), crepZinsULAlt.Anzahl + crepWandlungULAlt.Anzahl, crepZinsULAlt.Saldo_neu + crepWandlungULAlt.Saldo_neu, "(Inventar per " + dtInvDate.ToShortDateString() + " nach Jahres-Endlauf)"); }

          PDF_Doc.Doc.Add(PDFTableNZins.Table);
        }
        // UNterschriften
        Unterschriften_PDF(PDF_Doc, UZeile.Erstellt | UZeile.Geprueft);
        // The document is closed before it is returned, so callers receive a finished file and
        // cannot add content to it.
        PDF_Doc.Close();

        return PDF_Doc;
      }
      catch (Exception ex)
      {
        // PDF_Doc is still null if the failure happened before construction. Otherwise the
        // document is closed so the file is not left open.
        if (PDF_Doc != null) { PDF_Doc.Close(); }
        CU_Logging.Log(ZenmeVio.U_LogType.LT_Error, "Report Jahres-Inventar", ex.Message, ex.StackTrace);
        // The error is rethrown with the report name and the message only. The original stack
        // trace is kept only in the log entry written above.
        throw new Exception("Report Jahres-Inventar" + "\n" + ex.Message);            
      }
    }
    #endregion //PUBLIC
  }
}
