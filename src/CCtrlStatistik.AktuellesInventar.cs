/*
 * Builds the current-inventory PDF report for one product variant or, when no variant row is
 * found, for all of them, and wraps the annual-inventory report in a permission check. The PDF
 * method reads the previous year's closing data and this year's movement tables per booking type,
 * and folds each table into a pair of DBC_Report totals through AddCReports. It then writes one
 * table for interest-bearing accounts and, outside MKK mode, a second one for non-interest
 * accounts. Each table runs from an opening row through the year's movements to a computed closing
 * Inventar row. Both methods return early when DisableReports is set.
 */
using System;
using System.Data;

using SBUL_BusinessLogic;
using SCUser;
using ZenmeVio;

namespace TelraRa
{
  public partial class CCtrlStatistik : CCtrlReport
  {
    /// <summary>
    /// Returns the PDF already closed, or null when reports are disabled. Any exception is logged
    /// and rethrown as a new Exception whose message is prefixed with "Report Inventar". The
    /// original stack trace only survives in the log.
    /// </summary>
    public CU_PdfDoc CreateReport_AktuellesInventar_PDFDoc(DateTime datum, long gpv_id, bool isMKK)
    {
      if (DisableReports)
        return null;

      CU_Logging.Log(U_LogType.Information, "Report 'Aktuelles Inventar' erstellen", string.Empty, string.Empty);

      CU_PdfDoc PDoc = null;
      try {
        // The mode is stored on the instance rather than passed along, and it stays set after this
        // method returns.
        myReportMode = ReportMode.RM_InvAktuell;

        // Despite the name, this is the year before datum's year: a date in year Y gives Y-1. The
        // opening rows are therefore labelled as the inventory at 31.12. of Y-1.
        int VorVorjahr = datum.Year - 1;

        // Opening figures come from the previous year's runs, while the movement tables below are
        // queried with datum itself.
        System.Data.DataTable dtAnfZ = CBuLoStatistik.GetRepZinslaeufe(VorVorjahr, gpv_id);
        System.Data.DataTable dtAnfE = CBuLoStatistik.GetRepEKWandlungen(VorVorjahr, gpv_id);
        System.Data.DataTable dtZginZ = CBuLoStatistik.GetRepTypInJahrBisTag(datum, gpv_id, "I");     // Import
        System.Data.DataTable dtABzZ = CBuLoStatistik.GetRepTypInJahrBisTag(datum, gpv_id, "A");      // Sparbuchauf
        System.Data.DataTable dtEKZ = CBuLoStatistik.GetRepTypInJahrBisTag(datum, gpv_id, "V");       // Vereinnahmung
        System.Data.DataTable dtEinzZ = CBuLoStatistik.GetRepTypInJahrBisTag(datum, gpv_id, "C");     // Einzahlung
        System.Data.DataTable dtAuszZ = CBuLoStatistik.GetRepTypInJahrBisTag(datum, gpv_id, "D");      // Auszahlung
        System.Data.DataTable dtExpZ = CBuLoStatistik.GetRepTypInJahrBisTag(datum, gpv_id, "0");      // Export nach GPV
        System.Data.DataTable dtImpZ = CBuLoStatistik.GetRepTypInJahrBisTag(datum, gpv_id, "9");      // Import aus GPV

        // A missing row, for example for an id that matches no variant, switches the whole report
        // to the "all variants" summary. That affects the labels, the file name part "Alle_GPV"
        // and which rows are shown.
        DataRow drGPVrow = CCtrlStD.GetGPVRow(gpv_id);
        string KontoBez, FileNameGPVPart;
        if (drGPVrow == null) {
          KontoBez = isMKK ? "Summe aller Kontoarten" : "Summe aller Varianten";
          FileNameGPVPart = "Alle_GPV";
        }
        else {
          FileNameGPVPart = drGPVrow["TechName"].ToString().Trim();                     // Kurzbezeichnung
          KontoBez = drGPVrow["Name"].ToString().Trim();         // Bezeichnung
        }

        // The file goes into PathReportsBuchhaltung and is named from the variant's TechName and
        // the report date, so a second run for the same variant and date produces the same name.
        string filename = string.Format("{0}\\{1}_{2}_R_Inventar_Aktuell.pdf", PathReportsBuchhaltung, FileNameGPVPart, CU_GV.DateForFilename(datum));
        string Title = string.Format("Sparbuch {0} - Inventar am {1}", isMKK ? "MKK" : "UL", datum.ToShortDateString());
        string logoFile = "";
        // The customer logo is only used when printing is enabled, the path is non-empty and the
        // file exists; otherwise an empty path is passed.
        if (PrintKundenLogo && KundenLogo.Length > 0 && System.IO.File.Exists(KundenLogo))
          logoFile = KundenLogo;

        PDoc = new CU_PdfDoc(filename, Title, logoFile, 80, CU_GV.KundenOrt, CUser.getInstance.WinLogin);
        PDoc.Open();

        // Cp1252 is needed so the German umlauts in the row labels, such as "aufgelöst" and
        // "Übertrag", can be encoded with the document's base font.
        iTextSharp.text.pdf.BaseFont baseFont = iTextSharp.text.pdf.BaseFont.CreateFont(PDoc.BFName, "Cp1252", false);

        iTextSharp.text.Font titleFont = new iTextSharp.text.Font(baseFont, 11, iTextSharp.text.Font.BOLD);
        iTextSharp.text.Font subTitleFont = new iTextSharp.text.Font(baseFont, 11, iTextSharp.text.Font.BOLD | iTextSharp.text.Font.UNDERLINE);

        string TruePhrase = isMKK ? "Kontoart: " : "Produktvariante: ";
        if (drGPVrow == null)
          TruePhrase += KontoBez;
        else
          TruePhrase += string.Format("{0} ({1})", KontoBez, FileNameGPVPart);

        PDoc.Doc.Add(new iTextSharp.text.Paragraph(20, TruePhrase, titleFont));

        // The WU name line is only added in MKK mode for a concrete id and only when the lookup
        // returns at least one row; only the first row is used.
        if (isMKK && gpv_id > 0) {
          System.Data.DataTable dtWUname = CBuLoStatistik.GetWUzuGPVID(gpv_id);
          if (dtWUname != null && dtWUname.Rows.Count > 0)
            PDoc.Doc.Add(new iTextSharp.text.Paragraph(20, dtWUname.Rows[0]["Name"].ToString(), titleFont));
        }

        // Each booking type gets a pair of totals that AddCReports fills by ref from the same
        // table. The cl_ objects feed the interest-bearing table and the plain objects feed the
        // non-interest table.
        DBC_Report cl_repZ = new DBC_Report("Z");
        DBC_Report repZ = new DBC_Report("Z");
        DBC_Report cl_repE = new DBC_Report("E");
        DBC_Report repE = new DBC_Report("E");
        DBC_Report cl_repI = new DBC_Report("I");
        DBC_Report repI = new DBC_Report("I");
        DBC_Report cl_repA = new DBC_Report("A");
        DBC_Report repA = new DBC_Report("A");
        DBC_Report cl_repV = new DBC_Report("V");
        DBC_Report repV = new DBC_Report("V");
        DBC_Report cl_repC = new DBC_Report("C");
        DBC_Report repC = new DBC_Report("C");
        DBC_Report cl_repD = new DBC_Report("D");
        DBC_Report repD = new DBC_Report("D");
        DBC_Report cl_repEx = new DBC_Report("0");
        DBC_Report repEx = new DBC_Report("0");
        DBC_Report cl_repIm = new DBC_Report("9");
        DBC_Report repIm = new DBC_Report("9");

        AddCReports(dtAnfZ, ref cl_repZ, ref repZ);
        AddCReports(dtAnfE, ref cl_repE, ref repE);
        AddCReports(dtZginZ, ref cl_repI, ref repI);
        AddCReports(dtABzZ, ref cl_repA, ref repA);
        AddCReports(dtEKZ, ref cl_repV, ref repV);
        AddCReports(dtEinzZ, ref cl_repC, ref repC);
        AddCReports(dtAuszZ, ref cl_repD, ref repD);
        AddCReports(dtExpZ, ref cl_repEx, ref repEx);
        AddCReports(dtImpZ, ref cl_repIm, ref repIm);

        // zinsloses Inventar 
        if (isMKK)
          PDoc.Doc.Add(new iTextSharp.text.Paragraph(30, "Mietkautionskonten", subTitleFont));
        else
          PDoc.Doc.Add(new iTextSharp.text.Paragraph(30, "Verzinsliche Sparkonten (<= " + CCtrlImport.getInstance.iEKWandlungJahre.ToString() + " Jahre umsatzlos)", subTitleFont));
        CU_Pdf_Table OneTable = new CU_Pdf_Table(90, 1, 10);
        OneTable.AddColumn(2, 0, 10);
        OneTable.AddColumn(1, 2, 10);
        OneTable.AddColumn(1, 2, 10);
        OneTable.AddColumn(0.5f, 0, 10);
        OneTable.SetPadding(5, 2, 5, 5);
        // The gray background is set only around the header row and reset to white, so the data
        // rows after it are added on white.
        OneTable.Background = iTextSharp.text.Color.LIGHT_GRAY;
        OneTable.AddRow(new string[] { "", "Anzahl", "Betrag", "WE" }, 10, 1, 0);
        OneTable.Background = iTextSharp.text.Color.WHITE;

        if (drGPVrow == null) {
          // The E totals are moved out of the interest-bearing opening and into the non-interest
          // opening below. For example, cl_repZ.Anzahl 100 and repE.Anzahl 5 give an opening count
          // of 95 here.
          Inv_FirstLine(OneTable, "alle Konten verzinslich", cl_repZ.Anzahl - repE.Anzahl, cl_repZ.Saldo_neu - repE.Saldo_neu, "(Inventar per 31.12." + VorVorjahr + ")");
        }
        else {
          Inv_FirstLine(OneTable, "Konto " + drGPVrow["HK_Kapital_Z"]?.ToString(), cl_repZ.Anzahl - repE.Anzahl, cl_repZ.Saldo_neu - repE.Saldo_neu, "(Inventar per 31.12." + VorVorjahr + ")");
        }
        Inv_NewLine(OneTable, "Zugang durch Import gesamt", cl_repI.Anzahl, cl_repI.Saldo_alt, "(Importe lfd. Jahr)");
        // The "davon" row shows RevisionsNr as the count of resolved imports with a zero amount.
        // That count is subtracted again in the closing count.
        Inv_DavonLine(OneTable, "aufgelöst importiert", cl_repI.RevisionsNr, 0.0M);

        // Transfers between variants are only listed for a concrete variant and only when their
        // count is positive.
        if (drGPVrow != null) {
          if (cl_repEx.Anzahl > 0)
            Inv_NewLine(OneTable, "Exporte nach GPV", cl_repEx.Anzahl, cl_repEx.Saldo_alt, "(Übertragung nach anderer Produktvariante)");
          if (cl_repIm.Anzahl > 0)
            Inv_NewLine(OneTable, "Importe aus GPV", cl_repIm.Anzahl, cl_repIm.Saldo_alt, "(Übertragung aus anderer Produktvariante)");
        }

        // Deposit and withdrawal rows appear only for MKK. Their amounts enter the closing
        // balance, but their counts do not.
        if (isMKK) {
          Inv_NewLine(OneTable, "Einzahlungen", cl_repC.Anzahl, cl_repC.Saldo_alt, "(Einzahlungen lfd. Jahr)");
          Inv_NewLine(OneTable, "Auszahlungen", cl_repD.Anzahl, cl_repD.Saldo_alt, "(Auszahlungen lfd. Jahr)");
        }

        Inv_NewLine(OneTable, "Sparbuchauflösungen", cl_repA.Anzahl, cl_repA.Saldo_alt, "(lfd. Jahr)");
        // The V totals leave this table here and are added to the non-interest table's closing
        // figures.
        Inv_NewLine(OneTable, "Übertrag in unverzinslich Umsatzlose", repV.Anzahl, repV.Saldo_alt, "(durch unterjährige Vereinnahmung)");
        Inv_NewLine(OneTable, "Zinsaufwand", cl_repA.Anzahl, cl_repA.Zinsaufwand, "(Kapitalsammelkonten verzinslich lfd. Jahr)");
        // Legal deductions are AGST plus SOLI, plus KIST under feature 3000. With 3100 and
        // Gutschriften, the matching _G amounts are subtracted. Example: 100 + 5.5 + 8 = 113.5,
        // minus 10 + 0.55 + 0.8 = 11.35, gives 102.15.
        decimal ZASt = cl_repA.AGST + cl_repA.SOLI;
        if (CCustomerCtrl.getInstance.HasFeature(3000))
          ZASt += cl_repA.KIST;
        if (CCustomerCtrl.getInstance.HasFeature(3100) && GVars.getInstance.Gutschriften) {
          decimal ZASt_G = cl_repA.AGST_G + cl_repA.SOLI_G;
          if (CCustomerCtrl.getInstance.HasFeature(3000))
            ZASt_G += cl_repA.KIST_G;
          ZASt -= ZASt_G;
        }
        Inv_NewLine(OneTable, "Gesetzliche Abzüge aus Zinskap.", cl_repA.Anzahl, ZASt, "(lfd. Jahr)");
        // The closing row is the opening plus all listed movements. The interest expense and
        // deduction rows are shown for information only and are not part of this sum.
        Inv_NewLine(OneTable, "Inventar", cl_repZ.Anzahl - repE.Anzahl + cl_repI.Anzahl - cl_repI.RevisionsNr - cl_repA.Anzahl - repV.Anzahl - cl_repEx.Anzahl + cl_repIm.Anzahl,
                                           cl_repZ.Saldo_neu - repE.Saldo_neu + cl_repI.Saldo_alt - cl_repA.Saldo_alt - repV.Saldo_alt + cl_repC.Saldo_alt + cl_repD.Saldo_alt - cl_repEx.Saldo_alt + cl_repIm.Saldo_alt,
                                         "(per " + datum.ToShortDateString() + ")");
        PDoc.Doc.Add(OneTable.Table);

        // MKK reports end after the first table; only savings accounts get the non-interest
        // section.
        if (!isMKK) {
          // nichtverzinsliches Inventar
          PDoc.Doc.Add(new iTextSharp.text.Paragraph(30, "Vereinnahmte/nicht-verzinsliche Sparkonten (> " + CCtrlImport.getInstance.iEKWandlungJahre.ToString() + " Jahre umsatzlos)", subTitleFont));
          CU_Pdf_Table OneTable2 = new CU_Pdf_Table(90, 1, 10);
          OneTable2.AddColumn(2, 0, 10);
          OneTable2.AddColumn(1, 2, 10);
          OneTable2.AddColumn(1, 2, 10);
          OneTable2.AddColumn(0.5f, 0, 10);
          OneTable2.SetPadding(5, 2, 5, 5);
          OneTable2.Background = iTextSharp.text.Color.LIGHT_GRAY;
          OneTable2.AddRow(new string[] { "", "Anzahl", "Betrag", "WE" }, 10, 1, 0);
          OneTable2.Background = iTextSharp.text.Color.WHITE;

          if (drGPVrow == null) {
            // Here repE is added to the opening, mirroring its subtraction in the interest-bearing
            // table, so both openings together cover Z plus E.
            Inv_FirstLine(OneTable2, "alle Konten unverzinslich", repZ.Anzahl + repE.Anzahl, repZ.Saldo_neu + repE.Saldo_neu, "(Inventar per 31.12." + VorVorjahr + ")");
          }
          else {
            Inv_FirstLine(OneTable2, "Konto " + drGPVrow["HK_Kapital_NZ"]?.ToString(), repZ.Anzahl + repE.Anzahl, repZ.Saldo_neu + repE.Saldo_neu, "(Inventar per 31.12." + VorVorjahr + ")");
          }
          Inv_NewLine(OneTable2, "Zugang durch Import gesamt", repI.Anzahl, repI.Saldo_alt, "(Importe lfd. Jahr)");
          Inv_DavonLine(OneTable2, "aufgelöst importiert", repI.RevisionsNr, 0.0M);
          Inv_NewLine(OneTable2, "Sparbuchauflösungen", repA.Anzahl, repA.Saldo_alt, "(lfd. Jahr)");
          Inv_NewLine(OneTable2, "Übertrag aus verzinslich Umsatzlosen", repV.Anzahl, repV.Saldo_alt, "(durch unterjährige Vereinnahmung)");
          Inv_NewLine(OneTable2, "Zinsaufwand", repA.Anzahl, repA.Zinsaufwand, "(Kapitalsammelkonten nichtverzinslich lfd. Jahr)");
          // AO interest expense is shown only when the AOAufwandVerzinsung flag is set, and it is
          // not part of the closing sum.
          if (GVars.getInstance.AOAufwandVerzinsung) 
            Inv_NewLine(OneTable2, "AO-Zinsaufwand", repA.Anzahl, repA.AOZinsaufwand, "(ausserordentlicher Zinsaufwand lfd. Jahr)");
          // The deductions are computed the same way as in the first table, but from the plain A
          // totals.
          decimal ZASt2 = repA.AGST + repA.SOLI;
          if (CCustomerCtrl.getInstance.HasFeature(3000))
            ZASt2 += repA.KIST;
          if (CCustomerCtrl.getInstance.HasFeature(3100) && GVars.getInstance.Gutschriften) {
            decimal ZASt_G = repA.AGST_G + repA.SOLI_G;
            if (CCustomerCtrl.getInstance.HasFeature(3000))
              ZASt_G += repA.KIST_G;
            ZASt2 -= ZASt_G;
          }

          if (drGPVrow != null) {
            if (repEx.Anzahl > 0)
              Inv_NewLine(OneTable2, "Exporte nach GPV", repEx.Anzahl, repEx.Saldo_alt, "(Übertragung nach anderer Produktvariante)");
            if (repIm.Anzahl > 0)
              Inv_NewLine(OneTable2, "Importe aus GPV", repIm.Anzahl, repIm.Saldo_alt, "(Übertragung aus anderer Produktvariante)");
          }

          Inv_NewLine(OneTable2, "Gesetzliche Abzüge aus Zinskap.", repA.Anzahl, ZASt2, "(lfd. Jahr)");
          // Unlike the first table, V is added here and no deposit or withdrawal amounts are
          // included.
          Inv_NewLine(OneTable2, "Inventar", repZ.Anzahl + repE.Anzahl + repI.Anzahl - repI.RevisionsNr - repA.Anzahl + repV.Anzahl - repEx.Anzahl + repIm.Anzahl,
                                               repZ.Saldo_neu + repE.Saldo_neu + repI.Saldo_alt - repA.Saldo_alt + repV.Saldo_alt - repEx.Saldo_alt + repIm.Saldo_alt,
                                           "(per " + datum.ToShortDateString() + ")");
          PDoc.Doc.Add(OneTable2.Table);
        }

        // The signature lines for "created" and "checked" must be added before Close, because the
        // document cannot take content afterwards.
        Unterschriften_PDF(PDoc, UZeile.Erstellt | UZeile.Geprueft);
        PDoc.Close();

        return PDoc;
      }
      catch (Exception e) {
        // The document is closed on failure so the file is not left open. The partly written file
        // stays on disk.
        if (PDoc != null)
          PDoc.Close();

        CU_Logging.Log(U_LogType.Fehler, "Report Inventar", e.Message, e.StackTrace);
        throw new Exception("Report Inventar\n" + e.Message);
      }
    }

    /// <summary>
    /// Returns 0 after the annual report is saved and shown, and -1 when the builder returns null.
    /// It also returns 0 when reports are disabled, so callers cannot tell that case from success.
    /// </summary>
    public int CreateReport_JahresInventar(long appopt, int jahr, long gpv_id, bool endlauf)
    {
      if (DisableReports)
        return 0;

      try {
        // A missing permission is thrown and ends up in the catch below, so the caller only
        // receives the message "keine Berechtigung".
        if (!CUser.getInstance.Allowed(appopt))
          throw new Exception("keine Berechtigung");

        CU_PdfDoc PDoc = CreateReport_JahresInventar_PDFDoc(jahr, gpv_id, endlauf, GVars.getInstance.IsMKK);
        if (PDoc != null) {
          // The report is saved and shown together with TRANS_ID.
          Report_SaveShow_PDF(PDoc, true, TRANS_ID);
          return 0;
        }

        return -1;
      }
      catch (Exception e) {
        // Rethrowing as a new Exception keeps only the message, so the original exception type and
        // stack trace are lost to the caller.
        throw new Exception(e.Message);
      }
    }

  }
}
