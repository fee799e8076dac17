/*
 * Builds a one-page tax certificate PDF for a savings account from a DBC_Steuerbesch record. The
 * id overload loads the record and passes it to the record overload, which draws the page. A
 * separate _alt method draws a similar page with different wording and an extra account line. Each
 * drawing method opens a CU_PdfDoc, sets its metadata, places address blocks at fixed coordinates,
 * moves a running yPos down through title, certification sentence, table header and six amount
 * rows, then closes and returns the document. Any failure is rethrown as a plain Exception that
 * carries only the original message.
 */
using System;
using SBUL_BusinessLogic;
using iTextSharp.text;
using iTextSharp.text.pdf;
using ZenmeVio;
using SCUser;

namespace TelraRa
{
    public partial class CCtrlKonto : CCtrlReport
    {
        #region Singleton
        private static readonly object padlock = new object();
        #endregion

        #region Steuerbescheinigung

        /// <summary>
        /// Loads the record from the id through the DBC_Steuerbesch constructor, then delegates all
        /// layout to the record overload below.
        /// </summary>
        public CU_PdfDoc CreateReport_Steuerbesch_PDFDoc(long steuerbesch_id)
        {
            try
            {
                DBC_Steuerbesch bruttounst = new SBUL_BusinessLogic.DBC_Steuerbesch(steuerbesch_id);

                return CreateReport_Steuerbesch_PDFDoc(bruttounst);

            }
            catch (Exception ex)
            {
                // Only the message survives, so callers lose the original exception type, its
                // stack trace and any inner exception.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Differs from the record overload in the issuer heading, an extra "Bescheinigung für das
        /// Konto" line under the title, the first row's label, and the lack of the CU_DBBlock
        /// check.
        /// </summary>
        public CU_PdfDoc CreateReport_Steuerbesch_PDFDoc_alt(DBC_Steuerbesch bescheinigung)
        {
            try
            {
                CU_PdfDoc doc = new CU_PdfDoc("Steuerbescheinigung", "", "", (float)80, "", CUser.getInstance.WinLogin);
                // Of the built-in header and footer items, only the page number and the marker are
                // shown.
                doc.bShowUser = doc.bShowOrt = false;
                doc.bShowVersion = doc.bShowDatum = false;
                doc.bShowSeite = true;
                doc.bShowMarker = true;
                doc.SeiteFormatString = "{0}/{1}";

                // Open comes before any drawing, and Close at the end finishes the document that
                // is returned.
                doc.Open();
                doc.Doc.AddTitle("Steuerbescheinigung");
                doc.Doc.AddAuthor("Automatisch erstellt durch Sparbuch UL");
                doc.Doc.AddCreationDate();
                doc.Doc.AddSubject("Kapitalerträge des Sparkontos");
                // The keyword year comes from Datum, not from the certified period, so the two
                // years can differ.
                doc.Doc.AddKeywords(String.Format("Steuerbescheinigung Sparbuch UL {0} {1} {2}", bescheinigung.VORNAME, bescheinigung.NAME, bescheinigung.Datum.Year));

                // CP1252 covers the umlauts and ß in the labels, and the false argument leaves the
                // font unembedded.
                BaseFont bf = BaseFont.CreateFont(doc.BFName, BaseFont.CP1252, false);

                iTextSharp.text.Font font6n = new iTextSharp.text.Font(bf, 6, Font.NORMAL);
                iTextSharp.text.Font font8n = new iTextSharp.text.Font(bf, 8, Font.NORMAL);
                iTextSharp.text.Font font9n = new iTextSharp.text.Font(bf, 9, Font.NORMAL);
                iTextSharp.text.Font font10b = new iTextSharp.text.Font(bf, 10, Font.BOLD);
                iTextSharp.text.Font font10n = new iTextSharp.text.Font(bf, 10, Font.NORMAL);
                iTextSharp.text.Font font12B = new iTextSharp.text.Font(bf, 12, Font.BOLD);
                iTextSharp.text.Font font20B = new iTextSharp.text.Font(bf, 20, Font.BOLD, iTextSharp.text.Color.GRAY);

                PdfContentByte cb = doc.ContentByte(10, (float)0.5);
                // A thin 0.5 stroke is set for the frame drawn later.
                cb.SetLineWidth((float)0.5);

                float yPos = 0;

                // After the text come two corner coordinates. The y values grow down the page, as
                // yPos and the footer at 255 to 290 show.
                doc.TextBox(cb, "Bezeichnung der ausstellenden Stelle", 0, 0, 100, 40, 6, font8n, Element.ALIGN_LEFT);

                // Accounts flagged IsAuffang get no account-number line at the top right.
                if (!bescheinigung.IsAuffang)
                {
                    string txt = String.Format("Kontonummer: {0}", bescheinigung.KontoNr);
                    doc.TextBox(cb, txt, 100, 0, 175, 40, 6, font10n, Element.ALIGN_RIGHT);
                }

                // The issuing office's address comes from the CU_GV fields as three lines: name,
                // street, postcode with town.
                string steuerstelle = String.Format("{0}\n{1}\n{2} {3}", 
                    CU_GV.KundenName,
                    CU_GV.KundenStrNr,
                    CU_GV.KundenPLZ,
                    CU_GV.KundenOrt
                );

                doc.TextBox(cb, steuerstelle, 0, 10, 100, 40, 6, font10n, Element.ALIGN_LEFT);

                // Absenderadresse für die Rücksendung
                string absender = string.Format("{0}, {1}, {2} {3}",
                    CU_GV.KundenName,
                    CU_GV.KundenStrNr,
                    CU_GV.KundenPLZ,
                    CU_GV.KundenOrt
                );

                // The same address on one line in 6-point type sits above the recipient block as a
                // return line.
                doc.TextBox(cb, absender, 2, 42, 75, 52, 4, font6n, Element.ALIGN_LEFT);
                // A light grey frame is drawn around the address area. The stroke is then set back
                // to black so later lines are not grey.
                cb.SetColorStroke(iTextSharp.text.Color.LIGHT_GRAY);
                doc.Rect(cb, -2, 40, 85, 35);
                cb.SetColorStroke(iTextSharp.text.Color.BLACK);

                // Zahlungsempfänger, Adresse
                string empfaenger = String.Format("{0} {1}\n{2} {3}\n{4} {5}",
                    bescheinigung.VORNAME,
                    bescheinigung.NAME,
                    bescheinigung.Strasse,
                    bescheinigung.HausNr,
                    bescheinigung.POSTLEITZAHL,
                    bescheinigung.ORT
                );

                // The recipient block spans 50 to 90 and lists name, street with house number, and
                // postcode with town.
                doc.TextBox(cb, empfaenger, 2, 50, 75, 90, 4, font10n, Element.ALIGN_LEFT);

                // The title starts at 80. In this variant the rows land at 130, 143, 156, 169, 182
                // and 195, and the closing statement at 215.
                yPos = 80;
                doc.TextBox(cb, "Steuerbescheinigung", 0, yPos, 180, yPos + 10, 8, font12B, Element.ALIGN_CENTER);
                yPos += 10;

                doc.TextBox(cb, "Bescheinigung für das Konto " + bescheinigung.KontoNr, 0, yPos, 180, yPos + 10, 8, font8n, Element.ALIGN_CENTER);
                yPos += 15;

                DateTime bis = bescheinigung.Zeitraum_bis;
                string bescheinigt = "";
                // A period ending on month 12, day 31 counts as a calendar year and prints only
                // Zeitraum_von's year, even if it starts in an earlier year. Any other end prints
                // both dates via ToShortDateString, which follows the current culture.
                if ((12 == bis.Month) && (31 == bis.Day))
                {
                    bescheinigt = String.Format("Für {0} {1}, {2} {3}, {4} {5} (Kontoinhaber/in), werden für das Kalenderjahr {6} folgende Angaben bescheinigt:",
                        bescheinigung.VORNAME,
                        bescheinigung.NAME,
                        bescheinigung.Strasse,
                        bescheinigung.HausNr,
                        bescheinigung.POSTLEITZAHL,
                        bescheinigung.ORT,
                        bescheinigung.Zeitraum_von.Year.ToString()
                    );
                }

                else
                {
                    bescheinigt = String.Format("Für {0} {1}, {2} {3}, {4} {5}, werden für den Zeitraum vom {6} bis {7} folgende Angaben bescheinigt:",
                        bescheinigung.VORNAME,
                        bescheinigung.NAME,
                        bescheinigung.Strasse,
                        bescheinigung.HausNr,
                        bescheinigung.POSTLEITZAHL,
                        bescheinigung.ORT,
                        bescheinigung.Zeitraum_von.ToShortDateString(),
                        bescheinigung.Zeitraum_bis.ToShortDateString()
                    );
                }

                // The box is 20 high for the long sentence, but yPos moves on by only 15.
                doc.TextBox(cb, bescheinigt, 0, yPos, 175, yPos + 20, 5, font10n, Element.ALIGN_LEFT);
                yPos += 15;

                // SteuerbeschTabellenkopf draws the three column headings. Each SteuerbeschBetrag
                // row that follows takes 13 units.
                SteuerbeschTabellenkopf(doc, cb, "Posten", "Steuererklärung", "Wert", yPos, font10b);
                yPos += 10;

                // The first amount row shows Zinsaufwand as the capital income, under this
                // variant's longer label.
                SteuerbeschBetrag(doc, cb, "Gewinn aus Kapitalerträgen (Ohne Erträge aus Lebens-versicherungen im Sinne des §20 Abs. 1 Nr. 6 Satz 2 EStG)",
                    "Anlage KAP", bescheinigung.Zinsaufwand, yPos, font10n, font8n);
                yPos += 13;

                SteuerbeschBetrag(doc, cb, "Höhe des in Anspruch genommenen Sparer-Pauschbetrages",
                    "Anlage KAP", bescheinigung.IAFSB, yPos, font10n, font8n);
                yPos += 13;

                SteuerbeschBetrag(doc, cb, "Kapitalertragsteuer",
                    "Anlage KAP", bescheinigung.AGST, yPos, font10n, font8n);
                yPos += 13;

                SteuerbeschBetrag(doc, cb, "Solidaritätszuschlag",
                    "Anlage KAP", bescheinigung.SOLI, yPos, font10n, font8n);
                yPos += 13;

                SteuerbeschBetrag(doc, cb, "___________________ Kirchensteuer zur Kapitalertragsteuer",
                    "Anlage KAP", bescheinigung.KIST, yPos, font10n, font8n);
                yPos += 13;

                // The second church-tax row always shows a fixed 0.0M, with a blank underline in
                // its label.
                SteuerbeschBetrag(doc, cb, "___________________ Kirchensteuer zur Kapitalertragsteuer",
                    "Anlage KAP", 0.0M, yPos, font10n, font8n);
                yPos += 20;

                // Drawn 20 below the last row, at whatever yPos it has reached.
                doc.TextBox(cb, "Wir versichern, dass für dieses Konto und diesen Zeitraum keine weiteren Steuerbescheinigungen ausgestellt worden sind.",
                    0, yPos, 175, yPos + 20, 5, font10n, Element.ALIGN_LEFT);

                // Versandhinweis
                doc.TextBox(cb, "Diese Bescheinigung wird nicht unterschrieben, da maschinell erstellt.", 0, 255, 180, 265, 4, font8n, Element.ALIGN_LEFT);
                // Both footer lines use fixed positions (255 and 280), so they never move with
                // yPos.
                doc.TextBox(cb, "(C) Nordlicht Datentechnik AG, Musterstadt", 0, 280, 180, 290, 4, font6n, Element.ALIGN_CENTER);

                // Letzte Seite Schließen
                doc.Close();
                // The document is already closed when it is returned.
                return doc;

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }



        /// <summary>
        /// Main layout: the same page as the _alt method, but without the account line under the
        /// title, so every later element sits 15 units higher.
        /// </summary>
        public CU_PdfDoc CreateReport_Steuerbesch_PDFDoc(DBC_Steuerbesch bescheinigung)
        {
            try
            {
                // If CU_DBBlock.GetBlock returns false, an error entry is logged and the PDF is
                // still built.
                if (!CU_DBBlock.GetBlock())
                {
                    CU_Logging.Log(U_LogType.Error, "Report 'Steuerbescheinigung' erstellen", string.Empty, string.Empty);
                }

                CU_PdfDoc doc = new CU_PdfDoc("Steuerbescheinigung", "", "", (float)80, "", CUser.getInstance.WinLogin);
                doc.bShowUser = doc.bShowOrt = false;
                doc.bShowVersion = doc.bShowDatum = false;
                doc.bShowSeite = true;
                doc.bShowMarker = true;
                doc.SeiteFormatString = "{0}/{1}";

                doc.Open();
                doc.Doc.AddTitle("Steuerbescheinigung");
                doc.Doc.AddAuthor("Automatisch erstellt durch Sparbuch UL");
                doc.Doc.AddCreationDate();
                doc.Doc.AddSubject("Kapitalerträge des Sparkontos");
                doc.Doc.AddKeywords(String.Format("Steuerbescheinigung Sparbuch UL {0} {1} {2}", bescheinigung.VORNAME, bescheinigung.NAME, bescheinigung.Datum.Year));

                BaseFont bf = BaseFont.CreateFont(doc.BFName, BaseFont.CP1252, false);

                iTextSharp.text.Font font6n = new iTextSharp.text.Font(bf, 6, Font.NORMAL);
                iTextSharp.text.Font font8n = new iTextSharp.text.Font(bf, 8, Font.NORMAL);
                iTextSharp.text.Font font9n = new iTextSharp.text.Font(bf, 9, Font.NORMAL);
                iTextSharp.text.Font font10b = new iTextSharp.text.Font(bf, 10, Font.BOLD);
                iTextSharp.text.Font font10n = new iTextSharp.text.Font(bf, 10, Font.NORMAL);
                iTextSharp.text.Font font12B = new iTextSharp.text.Font(bf, 12, Font.BOLD);
                iTextSharp.text.Font font20B = new iTextSharp.text.Font(bf, 20, Font.BOLD, iTextSharp.text.Color.GRAY);

                PdfContentByte cb = doc.ContentByte(10, (float)0.5);
                cb.SetLineWidth((float)0.5);

                float yPos = 0;

                // The heading reads "auszahlenden Stelle" here, where the _alt method prints
                // "ausstellenden".
                doc.TextBox(cb, "Bezeichnung der auszahlenden Stelle", 0, 0, 100, 40, 6, font8n, Element.ALIGN_LEFT);

                if (!bescheinigung.IsAuffang)
                {
                    string txt = String.Format("Kontonummer: {0}", bescheinigung.KontoNr);
                    doc.TextBox(cb, txt, 100, 0, 175, 40, 6, font10n, Element.ALIGN_RIGHT);
                }

                string steuerstelle = String.Format("{0}\n{1}\n{2} {3}",
                    CU_GV.KundenName,
                    CU_GV.KundenStrNr,
                    CU_GV.KundenPLZ,
                    CU_GV.KundenOrt
                );

                doc.TextBox(cb, steuerstelle, 0, 10, 100, 40, 6, font10n, Element.ALIGN_LEFT);

                // Absenderadresse für die Rücksendung
                string absender = string.Format("{0}, {1}, {2} {3}",
                    CU_GV.KundenName,
                    CU_GV.KundenStrNr,
                    CU_GV.KundenPLZ,
                    CU_GV.KundenOrt
                );

                doc.TextBox(cb, absender, 2, 42, 75, 52, 4, font6n, Element.ALIGN_LEFT);
                cb.SetColorStroke(iTextSharp.text.Color.LIGHT_GRAY);
                doc.Rect(cb, -2, 40, 85, 35);
                cb.SetColorStroke(iTextSharp.text.Color.BLACK);

                // Zahlungsempfänger, Adresse
                string empfaenger = String.Format("{0} {1}\n{2} {3}\n{4} {5}",
                    bescheinigung.VORNAME,
                    bescheinigung.NAME,
                    bescheinigung.Strasse,
                    bescheinigung.HausNr,
                    bescheinigung.POSTLEITZAHL,
                    bescheinigung.ORT
                );

                doc.TextBox(cb, empfaenger, 2, 50, 75, 90, 4, font10n, Element.ALIGN_LEFT);

                yPos = 80;
                doc.TextBox(cb, "Steuerbescheinigung", 0, yPos, 180, yPos + 10, 8, font12B, Element.ALIGN_CENTER);
                // The sentence follows the title at 90. The header then lands at 105, the rows at
                // 115 to 180, and the closing statement at 200.
                yPos += 10;

                DateTime bis = bescheinigung.Zeitraum_bis;
                string bescheinigt = "";
                if ((12 == bis.Month) && (31 == bis.Day))
                {
                    bescheinigt = String.Format("Für {0} {1}, {2} {3}, {4} {5} (Kontoinhaber/in), werden für das Kalenderjahr {6} folgende Angaben bescheinigt:",
                        bescheinigung.VORNAME,
                        bescheinigung.NAME,
                        bescheinigung.Strasse,
                        bescheinigung.HausNr,
                        bescheinigung.POSTLEITZAHL,
                        bescheinigung.ORT,
                        bescheinigung.Zeitraum_von.Year.ToString()
                    );
                }

                else
                {
                    bescheinigt = String.Format("Für {0} {1}, {2} {3}, {4} {5}, werden für den Zeitraum vom {6} bis {7} folgende Angaben bescheinigt:",
                        bescheinigung.VORNAME,
                        bescheinigung.NAME,
                        bescheinigung.Strasse,
                        bescheinigung.HausNr,
                        bescheinigung.POSTLEITZAHL,
                        bescheinigung.ORT,
                        bescheinigung.Zeitraum_von.ToShortDateString(),
                        bescheinigung.Zeitraum_bis.ToShortDateString()
                    );
                }

                doc.TextBox(cb, bescheinigt, 0, yPos, 175, yPos + 20, 5, font10n, Element.ALIGN_LEFT);
                yPos += 15;

                SteuerbeschTabellenkopf(doc, cb, "Posten", "Steuererklärung", "Wert", yPos, font10b);
                yPos += 10;

                // Zinsaufwand fills the capital income row; the next three rows take IAFSB, AGST
                // and SOLI, then KIST.
                SteuerbeschBetrag(doc, cb, "Höhe der Kapitalerträge",
                    "Anlage KAP", bescheinigung.Zinsaufwand, yPos, font10n, font8n);
                yPos += 13;

                SteuerbeschBetrag(doc, cb, "Höhe des in Anspruch genommenen Sparer-Pauschbetrages",
                    "Anlage KAP", bescheinigung.IAFSB, yPos, font10n, font8n);
                yPos += 13;

                SteuerbeschBetrag(doc, cb, "Kapitalertragsteuer",
                    "Anlage KAP", bescheinigung.AGST, yPos, font10n, font8n);
                yPos += 13;

                SteuerbeschBetrag(doc, cb, "Solidaritätszuschlag",
                    "Anlage KAP", bescheinigung.SOLI, yPos, font10n, font8n);
                yPos += 13;

                SteuerbeschBetrag(doc, cb, "___________________ Kirchensteuer zur Kapitalertragsteuer",
                    "Anlage KAP", bescheinigung.KIST, yPos, font10n, font8n);
                yPos += 13;

                // As in the _alt method, this row carries a constant zero amount.
                SteuerbeschBetrag(doc, cb, "___________________ Kirchensteuer zur Kapitalertragsteuer",
                    "Anlage KAP", 0.0M, yPos, font10n, font8n);
                yPos += 20;

                doc.TextBox(cb, "Wir versichern, dass für dieses Konto und diesen Zeitraum keine weiteren Steuerbescheinigungen ausgestellt worden sind.",
                    0, yPos, 175, yPos + 20, 5, font10n, Element.ALIGN_LEFT);

                // Versandhinweis
                doc.TextBox(cb, "Diese Bescheinigung wird nicht unterschrieben, da maschinell erstellt.", 0, 255, 180, 265, 4, font8n, Element.ALIGN_LEFT);
                doc.TextBox(cb, "(C) Nordlicht Datentechnik AG, Musterstadt", 0, 280, 180, 290, 4, font6n, Element.ALIGN_CENTER);

                // Letzte Seite Schließen
                doc.Close();
                return doc;

            }
            catch (Exception ex)
            {
                // This catch applies the same message-only rethrow to failures in the log check as
                // well as in the drawing.
                throw new Exception(ex.Message);
            }
        }

        #endregion

    }


}
