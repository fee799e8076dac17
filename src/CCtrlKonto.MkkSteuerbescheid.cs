/*
 * Lays out a German capital-income tax certificate (Steuerbescheinigung) as a PDF from one
 * DBC_Steuerbesch record, and offers an entry point that builds a booking report for a CKonto and
 * hands it on to be saved and shown. The certificate method opens a CU_PdfDoc, sets its footer
 * flags and metadata, and creates fonts from one base font. It then draws every block at fixed
 * page positions: the issuer header, the address window, the introductory sentences and the amount
 * table. It closes the document before returning it. The issuer's name and address come from the
 * CU_GV globals, and the recipient and amounts come from the record.
 */
using System;
using System.Windows.Forms;

using ZenmeVio;
using SCUser;
using SBUL_BusinessLogic;


using iTextSharp.text;
using iTextSharp.text.xml;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.draw;
using System.Data.SqlClient;

namespace TelraRa
{
    public partial class CCtrlKonto : CCtrlReport
    {
        public static CCtrlKonto getInstance
        {
            get
            {
                // When no singleton is stored, a fresh instance is returned without being stored.
                // Otherwise the stored CCtrlReport singleton is cast, which throws
                // InvalidCastException if it is some other subclass.
                if (CCtrlReport._singleton == null) return new CCtrlKonto();
                return (CCtrlKonto)CCtrlReport._singleton;
            }
        }

        public CU_PdfDoc MKK_CreateReport_Steuerbesch_PDFDoc(DBC_Steuerbesch bescheinigung)
        {
            CU_PdfDoc Doc = null;
            iTextSharp.text.Font fTitle = null;
            iTextSharp.text.Font fTiny = null;
            iTextSharp.text.Font fTiny_bold = null;
            iTextSharp.text.Font fSm = null;
            iTextSharp.text.Font fNrm = null;
            iTextSharp.text.Font fBold = null;
            iTextSharp.text.Font fBoldRed = null;

            iTextSharp.text.pdf.PdfContentByte canvas;
            String str = "";
            float ySpacing = -1;
            float dy = 5.0f;


            string title_row1   = "Steuerbescheinigung";
            string title_row2 = "der die Kapitalerträge auszahlenden Stelle für";
            string title_row3 = "Konten und/oder Depots bei Einkünften im Sinne";
            string title_row4 = "der §§ 13, 15, 18 und 21 Einkommensteuergesetz";
            // Rows two to four are joined with newlines into one text box drawn in the smaller
            // font, while row one is drawn on its own in the larger font.
            string title_row = string.Format("{0}\n{1}\n{2}", title_row2, title_row3, title_row4);

            string Aussteller = "Bezeichnung der ausstellenden Stelle:";

            String s1 = CU_GV.KundenName;
            String s2 = CU_GV.KundenStrNr;
            String s3 = $"{CU_GV.KundenPLZ} {CU_GV.KundenOrt}";

            // The issuer block is three lines: name, street and "postcode town", all from CU_GV.
            // The same values are reused at the address window as a one-line sender line.
            String ausstellerStr = $"{s1}\n{s2}\n{s3}";

            String kontoNrStr = $"Kontonummer: {bescheinigung.KontoNr}";

            try
            {
                // A log entry is written only when CU_DBBlock.GetBlock() returns false.
                if (!CU_DBBlock.GetBlock())
                {
                    CU_Logging.Log(U_LogType.Info, "Report 'Steuerbescheinigung' erstellen", string.Empty, string.Empty);
                }

                Doc = new CU_PdfDoc("Steuerbescheinigung", "", "", 80f, "", CUser.getInstance.WinLogin);

                // The chained assignment turns off four footer items at once, leaving only the
                // page marker and page number. The page number uses the two-placeholder format set
                // below.
                Doc.bShowUser = Doc.bShowOrt = Doc.bShowVersion = Doc.bShowDatum = false;
                Doc.bShowSeite = true;
                Doc.bShowMarker = true;
                Doc.SeiteFormatString = @"{0}/{1}";
                Doc.Open();

                // Set metadata values
                Doc.Doc.AddTitle("Steuerbescheinigung");
                Doc.Doc.AddAuthor("Automatisch erstellt durch Sparbuch MKK");
                Doc.Doc.AddCreationDate();
                Doc.Doc.AddSubject("Kapitalerträge des Mietkautionskontos");
                Doc.Doc.AddKeywords($"Steuerbescheinigung Sparbuch MKK {bescheinigung.VORNAME} {bescheinigung.NAME} {bescheinigung.Datum.Year}");


                // Code page 1252 covers the umlauts and ß in the German labels, and the final
                // false leaves the font unembedded.
                iTextSharp.text.pdf.BaseFont bf = iTextSharp.text.pdf.BaseFont.CreateFont(Doc.BFName, iTextSharp.text.pdf.BaseFont.CP1252, false);

                fTiny = new iTextSharp.text.Font(bf, 6, iTextSharp.text.Font.NORMAL);
                fSm = new iTextSharp.text.Font(bf, 8, iTextSharp.text.Font.NORMAL);
                fNrm = new iTextSharp.text.Font(bf, 9, iTextSharp.text.Font.NORMAL);
                fTiny_bold = new iTextSharp.text.Font(bf, 10, iTextSharp.text.Font.BOLD);
                // Despite the names, fBold is 10-point normal weight and fTiny_bold is 10-point
                // bold. Headings in this method use fBold.
                fBold = new iTextSharp.text.Font(bf, 10, iTextSharp.text.Font.NORMAL);
                fTitle = new iTextSharp.text.Font(bf, 12, iTextSharp.text.Font.NORMAL);
                fBoldRed = new iTextSharp.text.Font(bf, 12, iTextSharp.text.Font.BOLD);
                iTextSharp.text.Font fHuge = new iTextSharp.text.Font(bf, 20, iTextSharp.text.Font.BOLD, iTextSharp.text.Color.GRAY);

                canvas = Doc.ContentByte(10, 0.5f);
                canvas.SetLineWidth(0.5f); 

                //--------------------ZAHLUNGSEMPFÄNGER-INFO--------------------
                // Ausgabe des Zahlungempfänger-Infoblockes
                ySpacing = -1;
                dy = 5f;

                canvas.SetColorStroke(iTextSharp.text.Color.BLACK);

                float x1 = 0;
                float x2 = 80;




                // A frame around both header columns. The left column spans x 0 to 80 and the
                // right column spans x 100 to 180.
                Doc.Rect(canvas, x1 - 2, -2, 186, 22);

                Doc.TextBox(canvas, title_row1, x1, ySpacing, x2, ySpacing + 1.2f*dy, 5, fBold, PdfContentByte.ALIGN_LEFT); ySpacing += dy;
                // Trace of the left column: the title row fills y -1 to 5, ySpacing becomes 4, and
                // the three subtitle lines fill y 4 to 19. ySpacing is then reset so the right
                // column starts level with it.
                Doc.TextBox(canvas, title_row, x1, ySpacing, x2, ySpacing + 3* dy, 4, fSm, PdfContentByte.ALIGN_LEFT); 

                ySpacing = -1;



                x1 = x2 + 20;
                x2 = 180;

                Doc.TextBox(canvas, Aussteller, x1, ySpacing, x2, ySpacing + 1.2f * dy, 5, fBold, PdfContentByte.ALIGN_LEFT); ySpacing += dy;
                Doc.TextBox(canvas, ausstellerStr, x1, ySpacing, x2, ySpacing + 3 * dy, 4, fSm, PdfContentByte.ALIGN_LEFT); ySpacing += 2*dy;
                // Trace of the right column: the label fills y -1 to 5, the address fills y 4 to
                // 19, and ySpacing ends at 4 + 10 + 2.5 = 16.5. This places the account-number
                // line inside the small frame drawn at y 16.
                ySpacing += 0.5f*dy;
                // Only ordinary accounts get the boxed account number in the header. A catch-all
                // account (IsAuffang) is identified in the sentence further down instead.
                if (!bescheinigung.IsAuffang)
                {
                    Doc.Rect(canvas, x1+28, 16, 56, 4);
                    Doc.TextBox(canvas, "Kontonummer:", x1 + 30, ySpacing, x1 + 50, ySpacing + 1.2f * dy, 5, fTiny, PdfContentByte.ALIGN_LEFT);
                    Doc.TextBox(canvas, bescheinigung.KontoNr, x1 + 50, ySpacing, x2, ySpacing + 1.2f * dy, 5, fSm, PdfContentByte.ALIGN_LEFT);
                }


                //---------------------EMPFÄNGER-INFO---------------------- 

                string vermieter = $"{CU_GV.KundenName}, {CU_GV.KundenStrNr}, {CU_GV.KundenPLZ} {CU_GV.KundenOrt}";

                // A one-line sender line in the tiny font sits above the recipient address, inside
                // the light-gray frame of the address window.
                Doc.TextBox(canvas, vermieter, 2, 42, 75, 52, 4, fTiny, PdfContentByte.ALIGN_LEFT);
                canvas.SetColorStroke(iTextSharp.text.Color.LIGHT_GRAY);
                Doc.Rect(canvas, -2, 40, 85, 35);
                canvas.SetColorStroke(iTextSharp.text.Color.BLACK);

                string kontoinhaber = "";
                string person2 = "";
                string person3 = "";
                string person4 = "";




                person2 = GetPersonName(bescheinigung.KONTO_ID, "PERSON_ID2");
                person3 = GetPersonName(bescheinigung.KONTO_ID, "PERSON_ID3");
                person4 = GetPersonName(bescheinigung.KONTO_ID, "PERSON_ID4");

                kontoinhaber = bescheinigung.VORNAME + " " + bescheinigung.NAME;
                // Extra holders are appended on new lines, and empty names are skipped. The result
                // is the multi-line recipient block. The same names are joined with commas again
                // further down for the sentence.
                if (person2.Length > 0) { kontoinhaber += "\n" + person2; }
                if (person3.Length > 0) { kontoinhaber += "\n" + person3; }
                if (person4.Length > 0) { kontoinhaber += "\n" + person4; }


                str = $"{kontoinhaber}\n{bescheinigung.Strasse} {bescheinigung.HausNr}\n{bescheinigung.POSTLEITZAHL} {bescheinigung.ORT}";

                Doc.TextBox(canvas, str, 2, 46, 75, 90, 4, fBold, PdfContentByte.ALIGN_LEFT);
                // For trust accounts a second block headed "Mietkaution" repeats the holder lines
                // to the right of the address window.
                if (bescheinigung.IsTREUHAND)
                {
                    str = string.Format("Mietkaution\n{0}",kontoinhaber);
                    Doc.TextBox(canvas, str, 100, 56, 150, 90, 4, fBold, PdfContentByte.ALIGN_LEFT);
                }

                //--------------------STEUERBITTE----------------------
                ySpacing = 100;

                Doc.TextBox(canvas, "Steuerbescheinigung", 0, ySpacing, 180, ySpacing + 10, 8, fBoldRed, PdfContentByte.ALIGN_CENTER); ySpacing += dy + dy;
                DateTime bemessungszeitraum_bis = bescheinigung.Zeitraum_bis;
                string kontoNummerStr = "";

                kontoinhaber = bescheinigung.VORNAME + " " + bescheinigung.NAME;
                if (person2.Length > 0) { kontoinhaber += ", " + person2; }
                if (person3.Length > 0) { kontoinhaber += ", " + person3; }
                if (person4.Length > 0) { kontoinhaber += ", " + person4; }

                // The default sentence names the account, the tenant number, the comma-joined
                // holders and the holder's address. For a catch-all account it is replaced
                // wholesale by one naming the WU_ fields.
                kontoNummerStr = $"Bescheinigung für das Konto {bescheinigung.KontoNr}, Mieter-Nr. {bescheinigung.MieterNr} {kontoinhaber}, {bescheinigung.Strasse} {bescheinigung.HausNr}, {bescheinigung.POSTLEITZAHL} {bescheinigung.ORT}.";

                if (bescheinigung.IsAuffang)
                {
                    kontoNummerStr = $"Bescheinigung für das Auffangkonto {bescheinigung.KontoNr}, {bescheinigung.WU_Bezeichnung}, {bescheinigung.WU_STRASSE_NR}, {bescheinigung.WU_POSTLEITZAHL} {bescheinigung.WU_ORT}.";
                }
                Doc.TextBox(canvas, kontoNummerStr, 0, ySpacing, 175, ySpacing + 20, 5, fBold, PdfContentByte.ALIGN_LEFT); ySpacing += 2 * dy + dy;



                string zeitraumStr = "";

                // A period that ends on 31 December is certified as the calendar year of
                // Zeitraum_von. Any other end day is printed as "den Zahlungstag" plus that day in
                // the current culture's short date format.
                if (12 == bemessungszeitraum_bis.Month && 31 == bemessungszeitraum_bis.Day)
                {
                    zeitraumStr = $"das Kalenderjahr {bescheinigung.Zeitraum_von.Year}";
                }
                else {

                    zeitraumStr = $"den Zahlungstag { bemessungszeitraum_bis:d}";
                }

                string zeitraumAngabe = $"Für {zeitraumStr} werden folgende Angaben bescheinigt:";

                // Trace from the heading at y 100: ySpacing goes to 110, then 125 after the
                // account sentence, then 145 after this line. That is where the table header goes.
                Doc.TextBox(canvas, zeitraumAngabe, 0, ySpacing, 175, ySpacing + 20, 5, fBold, PdfContentByte.ALIGN_LEFT); ySpacing += 4 * dy;

                SteuerbeschTabellenkopf(Doc, canvas, "Posten", "Steuererklärung", "Betrag", ySpacing, fTiny_bold);
                ySpacing += 10;

                // The first row is 18 units tall because its long label wraps. Every later row
                // advances by 10, so the rows start at y 155, 173, 183, 193, 203 and 213.
                SteuerbeschBetrag(Doc, canvas, "Gewinn aus Kapitalerträgen (Ohne Erträge aus Lebensversicherungen im Sinne des §20 Abs. 1 Nr. 6 Satz 2 EStG)", "Zeile 7 Anlage KAP", bescheinigung.Zinsaufwand, ySpacing, fBold, fSm);
                ySpacing += 18;

                SteuerbeschBetrag(Doc, canvas, "Höhe des in Anspruch genommenen Sparer-Pauschbetrages", "Zeile 12 oder 13 Anlage KAP", bescheinigung.IAFSB, ySpacing, fBold, fSm);
                ySpacing += 10;

                SteuerbeschBetrag(Doc, canvas, "Kapitalertragsteuer", "Zeile 48 Anlage KAP", bescheinigung.AGST, ySpacing, fBold, fSm);
                ySpacing += 10;
                SteuerbeschBetrag(Doc, canvas, "Solidaritätszuschlag", "Zeile 49 Anlage KAP", bescheinigung.SOLI, ySpacing, fBold, fSm);
                ySpacing += 10;
                SteuerbeschBetrag(Doc, canvas, "Kirchensteuer zur Kapitalertragsteuer", "Zeile 50 Anlage KAP", bescheinigung.KIST, ySpacing, fBold, fSm);
                ySpacing += 10;
                SteuerbeschBetrag(Doc, canvas, "Kirchensteuer zur Kapitalertragsteuer", "Zeile 50 Anlage KAP", 0.0m, ySpacing, fBold, fSm);
                
                // The footer is placed at a fixed y of 255 no matter where the table ended. A
                // table that grows further would run into it.
                ySpacing = 255;
                Doc.TextBox(canvas, "Diese Bescheinigung wird nicht unterschrieben, da maschinell erstellt.", 0, ySpacing, 180, 265, 4, fSm, PdfContentByte.ALIGN_LEFT); ySpacing += 25;

                Doc.TextBox(canvas, "(C) Vallalix Business Solutions GmbH, Mainz", 0, ySpacing, 180, 290, 4, fTiny, PdfContentByte.ALIGN_CENTER);


                // The document is closed before it is returned, so the caller gets a finished PDF
                // and should not add content to it.
                Doc.Close();

                return Doc;
            }
            catch (Exception ex)
            {
                // Any failure surfaces as a plain Exception that carries only the original message
                // text.
                throw new System.Exception(ex.Message);
            }
        }



        public int MKK_CreateReport_Buchung(CKonto konto)
        {
            // When reports are disabled, nothing is built and the call still reports success with
            // 0.
            if (DisableReports == true)
                return 0;

            try
            {
                // The second argument is passed as false to the builder, and the result is checked
                // for null rather than assumed.
                CU_PdfDoc doc = MKK_CreateReport_Buchung_PDFDoc(konto, false);
                if (doc != null)
                {
                    // The document is handed over together with the TRANS_ID of this controller
                    // and the flag true. The method returns 0 after the hand-over.
                    Report_SaveShow_PDF(doc, true, TRANS_ID);
                    return 0;
                }
                else
                {
                    // -1 signals that no document was produced, which is distinct from the 0
                    // returned when reports are disabled.
                    return -1;
                }
            }
            catch (Exception ex)
            {
                // As in the certificate method, an exception from building or saving the report is
                // rethrown as a plain Exception with only its message.
                throw new System.Exception(ex.Message);
            }
        }
    }
}
