/*
 * Builds PDFs in memory with CU_PdfDoc, CU_Pdf_Table and CU_Pdf_Overlay. Each test opens the
 * document, writes to it and closes it before taking the bytes from MemStream or NewStream. It
 * then reads them back with iTextSharp's PdfReader to check the page count, orientation and drawn
 * text. PageText and FormText collect the string operands of a page's content stream and of its
 * form XObjects, which is all the text checks rest on. MakeReport builds the shared report: a
 * table with a header row, the given data rows and a "Summe" row, then a separator.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;
using ZenmeVio;

namespace TelraRa.Tests
{
    public class PdfTests
    {
        /// <summary>The strings a page shows (the string operands of its content stream, in order, one per line).</summary>
        internal static string PageText(PdfReader reader, int page)
        {
            // Only string tokens are kept, so a cell's text is found only if it is drawn as one
            // string; kerned arrays come out in pieces.
            PrTokeniser tok = new PrTokeniser(reader.GetPageContent(page));
            StringBuilder sb = new StringBuilder();
            while (tok.NextToken())
            {
                if (tok.TokenType == PrTokeniser.TK_STRING)
                    sb.Append(tok.StringValue).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>The strings of the form XObjects a page uses (the page count is filled into one at the end).</summary>
        private static string FormText(PdfReader reader, int page)
        {
            StringBuilder sb = new StringBuilder();
            // The page must have a Resources dictionary with XObjects, or GetAsDict yields null;
            // the tests call it only on pages of MakeReport documents.
            PdfDictionary xobjects = reader.GetPageN(page).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject);
            foreach (PdfName name in xobjects.Keys)
            {
                // GetStreamBytes decodes each XObject's stream before it is tokenised.
                PrTokeniser tok = new PrTokeniser(PdfReader.GetStreamBytes((PrStream)xobjects.GetAsStream(name)));
                while (tok.NextToken())
                {
                    if (tok.TokenType == PrTokeniser.TK_STRING)
                        sb.Append(tok.StringValue).Append('\n');
                }
            }
            return sb.ToString();
        }

        private static CU_PdfDoc MakeReport(string file, IEnumerable<string[]> rows)
        {
            CU_PdfDoc doc = new CU_PdfDoc(file, "Testbericht Kontenliste", "", 80, "Musterstadt", "tester");
            doc.Open();
            CU_Pdf_Table t = new CU_Pdf_Table(100, 1, 10);
            t.AddColumn(1, 0, 10, 0, 0);
            t.AddColumn(2, 0, 10, 0, 0);
            // The third column is right-aligned for the balances.
            t.AddColumn(1, Element.ALIGN_RIGHT);
            t.SetPadding(5, 2, 5, 5);
            // Background applies to the rows added after it: grey for the header row, white for
            // the data.
            t.Background = Color.LIGHT_GRAY;
            t.AddRow(new[] { "KontoNr", "Inhaber", "Saldo" }, 10, 1, 8);
            t.Background = Color.WHITE;
            foreach (string[] r in rows)
                t.AddRow(r);
            t.AddRowSpan("Summe", 0, 3, 1, 0);
            doc.Doc.Add(t.Table);
            doc.Doc.Add(CU_PdfDoc.Separator());
            // Close finishes the document; MemStream holds the bytes afterwards.
            doc.Close();
            return doc;
        }

        [Fact]
        public void Table_rows_are_in_the_pdf()
        {
            var rows = new List<string[]>
            {
                new[] { "4711", "Müller", "1.234,56" },
                new[] { "4712", "Schäfer", "99,00" },
                new[] { "4713", "Weiß" }, // one cell short: filled up
            };
            CU_PdfDoc doc = MakeReport(@"C:\Reports\RSL_test.pdf", rows);

            // The expected name has its backslashes turned into the platform's separator, so the
            // check holds on Windows and elsewhere.
            Assert.Equal(@"C:\Reports\RSL_test.pdf".Replace('\\', Path.DirectorySeparatorChar), doc.Filename);
            byte[] pdf = doc.MemStream.ToArray();
            Assert.True(pdf.Length > 0);
            // Every PDF file begins with the ASCII header %PDF.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));

            PdfReader reader = new PdfReader(pdf);
            Assert.Equal(1, reader.NumberOfPages);
            string text = PageText(reader, 1);
            foreach (string[] r in rows)
                foreach (string cell in r)
                    Assert.Contains(cell, text);
            Assert.Contains("KontoNr", text);
            Assert.Contains("Summe", text);
            Assert.Contains("Testbericht Kontenliste", text);
            Assert.Contains("Musterstadt", text);
            Assert.Contains("tester", text);
            // The page shows "Seite 1 von", but the total is drawn in a form XObject, so the
            // number is looked for in FormText.
            Assert.Contains("Seite 1 von", text);
            Assert.Contains("1", FormText(reader, 1));
            reader.Close();

            // Close twice is harmless (the callers' error paths do it).
            doc.Close();
        }

        [Fact]
        public void Long_table_goes_over_pages_with_page_numbers()
        {
            var rows = new List<string[]>();
            // 120 rows must spill onto more than one page; ids 10000 and 10119 check that the
            // first and last rows both survive the break.
            for (int i = 0; i < 120; i++)
                rows.Add(new[] { (10000 + i).ToString(), "Name" + i, i + ",00" });
            CU_PdfDoc doc = MakeReport("Liste.pdf", rows);

            PdfReader reader = new PdfReader(doc.MemStream.ToArray());
            Assert.True(reader.NumberOfPages > 1);
            var all = new StringBuilder();
            for (int p = 1; p <= reader.NumberOfPages; p++)
                all.Append(PageText(reader, p));
            Assert.Contains("10000", all.ToString());
            Assert.Contains("10119", all.ToString());
            Assert.Contains("Seite 2 von", PageText(reader, 2));
            // On page 2 the form must hold the final page count.
            Assert.Contains(reader.NumberOfPages.ToString(), FormText(reader, 2));
            reader.Close();
        }

        [Fact]
        public void Empty_document_is_a_valid_pdf()
        {
            CU_PdfDoc doc = new CU_PdfDoc("leer.pdf", "Leer", "", 80, "", "tester");
            // Rotate(true) before Open gives a landscape page, checked below as width > height.
            doc.Rotate(true);
            doc.Open();
            // Opening and closing with nothing added must still give one valid page.
            doc.Close();
            PdfReader reader = new PdfReader(doc.MemStream.ToArray());
            Assert.Equal(1, reader.NumberOfPages);
            Assert.True(reader.GetPageSizeWithRotation(1).Width > reader.GetPageSizeWithRotation(1).Height);
            reader.Close();
        }

        [Fact]
        public void TextBox_and_overlay_write_on_the_page()
        {
            CU_PdfDoc doc = new CU_PdfDoc("Steuerbescheinigung", "", "", 80, "", "tester");
            // With user, place, version and date turned off, "tester" must not appear in the page
            // text, as the last check asserts.
            doc.bShowUser = doc.bShowOrt = false;
            doc.bShowVersion = doc.bShowDatum = false;
            // Takes two placeholders, for the page number and the page total.
            doc.SeiteFormatString = "{0}/{1}";
            doc.Open();
            // The third argument false means the font is not embedded; CP1252 covers the "ü" in
            // the text below.
            BaseFont bf = BaseFont.CreateFont(doc.BFName, BaseFont.CP1252, false);
            PdfContentByte cb = doc.ContentByte(10, 0.5f);
            doc.TextBox(cb, "Bescheinigung für Konto 4711", 0, 0, 180, 10, 5, new Font(bf, 10, Font.NORMAL), Element.ALIGN_LEFT);
            doc.TextRect(cb, "Anschrift", 5, 35, 80, 20, 5, new Font(bf, 10, Font.NORMAL), true, 0, 0, 0);
            doc.Rect(cb, -2, 40, 85, 35);
            doc.Line(cb, -20, 95, -15, 95);
            doc.Close();
            // These finished bytes become the input of the overlay.
            byte[] original = doc.MemStream.ToArray();

            // Reopens the finished PDF so more text can be drawn on its existing page 1 with the
            // same TextBox method through PDoc.
            CU_Pdf_Overlay overlay = new CU_Pdf_Overlay(original);
            Font f = new Font(overlay.BFont, 20, Font.BOLD, Color.GRAY);
            PdfContentByte content = overlay.GetPageContent(1);
            overlay.PDoc.TextBox(content, "Ersatzbescheinigung", 100, 50, 180, 80, 20, f, Element.ALIGN_LEFT);
            overlay.Close();

            // The overlaid result must hold both the first document's text and the new
            // "Ersatzbescheinigung".
            PdfReader reader = new PdfReader(overlay.NewStream.GetBuffer());
            string text = PageText(reader, 1);
            Assert.Contains("Bescheinigung für Konto 4711", text);
            Assert.Contains("Anschrift", text);
            Assert.Contains("Ersatzbescheinigung", text);
            Assert.DoesNotContain("tester", text);
            reader.Close();
        }
    }
}
