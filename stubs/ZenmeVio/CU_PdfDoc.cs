// Replacement of the maker's framework library (ZenmeVio), written for this project: a PDF document (A4) in memory over iTextSharp, with header and footer.
using System;
using System.IO;
using System.Reflection;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.draw;

namespace ZenmeVio
{
    /// <summary>
    /// The document is written into MemStream between Open and Close; Filename is where the
    /// callers store it. A report (title constructor) gets on every page a header with title and
    /// logo and a footer with place, date, user, version and "Seite x von y" as the bShow* flags
    /// say. A letter (logo constructor) gets the logo on top and the footer logo at the bottom.
    /// TextBox, TextRect, Line and Rect take millimetres: x from the left margin, y downwards
    /// from the top of the page plus the offset given to ContentByte.
    /// </summary>
    public class CU_PdfDoc
    {
        private const float MM = 72f / 25.4f;
        private const float MARGIN_LEFT = 20 * MM;

        private readonly string m_Title;
        private readonly string m_Logo;
        private readonly float m_LogoPercent;
        private readonly string m_LogoFuss;
        private readonly float m_LogoFussPercent;
        private readonly string m_Ort;
        private readonly string m_User;
        private Rectangle m_PageSize = PageSize.A4;
        private float m_OffsetTop = 10;
        private PdfWriter m_Writer;

        public string Filename { get; private set; }
        public Document Doc { get; private set; }
        public MemoryStream MemStream { get; private set; }

        /// <summary>Name of the base font for BaseFont.CreateFont.</summary>
        public string BFName { get; set; } = BaseFont.HELVETICA;

        // Font and box settings of TextBox/TextRect (font when none is given; padding in points; frame border mask).
        public float FontSize { get; set; } = 10;
        public int FontAttr { get; set; } = Font.NORMAL;
        public float PadTop { get; set; }
        public float PadBottom { get; set; }
        public float PadLeft { get; set; }
        public float PadRight { get; set; }
        public int Border { get; set; } = Rectangle.BOX;

        /// <summary>Page number in the footer: {0} = page, {1} = number of pages.</summary>
        public string SeiteFormatString { get; set; } = "Seite {0} von {1}";
        public bool bShowDatum;
        public bool bShowSeite;
        public bool bShowUser;
        public bool bShowVersion;
        public bool bShowOrt;
        /// <summary>Fold marks (105 and 210 mm) and punch mark (148.5 mm) at the left edge.</summary>
        public bool bShowMarker;

        /// <summary>A report: title and logo (scaled to logoPercent) in the header; place and user in the footer.</summary>
        public CU_PdfDoc(string filename, string title, string logo, float logoPercent, string ort, string user)
        {
            Filename = NormPath(filename);
            m_Title = title ?? "";
            m_Logo = logo;
            m_LogoPercent = logoPercent;
            m_Ort = ort ?? "";
            m_User = string.IsNullOrEmpty(user) ? Environment.UserName : user;
            bShowDatum = bShowSeite = bShowUser = bShowVersion = bShowOrt = true;
        }

        /// <summary>A letter: logo on top, footer logo at the bottom, no report header or footer.</summary>
        public CU_PdfDoc(string filename, string logo, float logoPercent, string logoFuss, float logoFussPercent)
        {
            Filename = NormPath(filename);
            m_Logo = logo;
            m_LogoPercent = logoPercent;
            m_LogoFuss = logoFuss;
            m_LogoFussPercent = logoFussPercent;
            m_Ort = "";
            m_User = Environment.UserName;
        }

        /// <summary>For drawing on the pages of an existing PDF (CU_Pdf_Overlay).</summary>
        internal CU_PdfDoc(Rectangle pageSize)
        {
            m_PageSize = pageSize;
        }

        /// <summary>Static separator line over the text width, to add to Doc.</summary>
        public static IElement Separator()
        {
            Paragraph p = new Paragraph(new Chunk(new LineSeparator(0.5f, 100, BaseColor.Black, Element.ALIGN_CENTER, -4)));
            p.SpacingAfter = 6;
            return p;
        }

        /// <summary>Landscape (true) or portrait; called before Open.</summary>
        public void Rotate(bool landscape)
        {
            m_PageSize = landscape ? PageSize.A4.Rotate() : PageSize.A4;
        }

        public void Open()
        {
            MemStream = new MemoryStream();
            bool brief = m_Title == null;
            Doc = new Document(m_PageSize, MARGIN_LEFT, (brief ? 20 : 15) * MM, (brief ? 35 : 30) * MM, (brief ? 25 : 20) * MM);
            m_Writer = PdfWriter.GetInstance(Doc, MemStream);
            m_Writer.CloseStream = false;
            m_Writer.PageEvent = new CPageEvent(this);
            if (!brief)
                Doc.AddTitle(m_Title);
            Doc.AddCreator("TelraRa");
            Doc.Open();
        }

        /// <summary>Finishes the PDF in MemStream; does nothing if not open (may be called twice).</summary>
        public void Close()
        {
            if (Doc == null || !Doc.IsOpen())
                return;
            // A document without any content still gets its (empty) first page.
            if (m_Writer.PageNumber == 1)
                m_Writer.PageEmpty = false;
            Doc.Close();
        }

        /// <summary>The page's content to draw on; offsetTop (mm) moves the y origin of TextBox/TextRect/Line/Rect down from the page top.</summary>
        public PdfContentByte ContentByte(float offsetTop, float lineWidth)
        {
            m_OffsetTop = offsetTop;
            PdfContentByte cb = m_Writer.DirectContent;
            cb.SetLineWidth(lineWidth);
            return cb;
        }

        /// <summary>Text in the box (x1,y1)-(x2,y2), leading in mm, align as Element.ALIGN_*.</summary>
        public void TextBox(PdfContentByte cb, string text, float x1, float y1, float x2, float y2, float leading, Font font, int align)
        {
            ColumnText ct = new ColumnText(cb);
            ct.SetSimpleColumn(new Phrase(text, font ?? DefaultFont()), X(x1), Y(y2), X(x2), Y(y1), leading * MM, align);
            ct.Go();
        }

        /// <summary>
        /// Text in the rectangle (x,y,w,h), inside the paddings Pad*; bFrame draws the frame with
        /// the mask border (0: Border). valign: Element.ALIGN_MIDDLE/ALIGN_BOTTOM, otherwise top.
        /// </summary>
        public void TextRect(PdfContentByte cb, string text, float x, float y, float w, float h, float leading, Font font, bool bFrame, int align, int border, int valign)
        {
            float llx = X(x), lly = Y(y + h), urx = X(x + w), ury = Y(y);
            if (bFrame)
            {
                Rectangle r = new Rectangle(llx, lly, urx, ury);
                r.Border = border != 0 ? border : Border;
                r.BorderWidth = 0.5f;
                cb.Rectangle(r);
            }
            Phrase phrase = new Phrase(text, font ?? DefaultFont());
            float top = ury - PadTop, bottom = lly + PadBottom;
            if (valign == Element.ALIGN_MIDDLE || valign == Element.ALIGN_BOTTOM)
            {
                ColumnText sim = new ColumnText(cb);
                sim.SetSimpleColumn(phrase, llx + PadLeft, bottom, urx - PadRight, top, leading * MM, align);
                sim.Go(true);
                float rest = sim.YLine - sim.Descender - bottom;
                top -= valign == Element.ALIGN_MIDDLE ? rest / 2 : rest;
            }
            ColumnText ct = new ColumnText(cb);
            ct.SetSimpleColumn(phrase, llx + PadLeft, bottom, urx - PadRight, top, leading * MM, align);
            ct.Go();
        }

        public void Line(PdfContentByte cb, float x1, float y1, float x2, float y2)
        {
            cb.MoveTo(X(x1), Y(y1));
            cb.LineTo(X(x2), Y(y2));
            cb.Stroke();
        }

        public void Rect(PdfContentByte cb, float x, float y, float w, float h)
        {
            cb.Rectangle(X(x), Y(y + h), w * MM, h * MM);
            cb.Stroke();
        }

        private float X(float mm)
        {
            return MARGIN_LEFT + mm * MM;
        }

        private float Y(float mm)
        {
            return m_PageSize.Height - (m_OffsetTop + mm) * MM;
        }

        private Font DefaultFont()
        {
            return new Font(BaseFont.CreateFont(BFName, BaseFont.CP1252, BaseFont.NOT_EMBEDDED), FontSize, FontAttr);
        }

        private static string NormPath(string path)
        {
            // The callers build paths with '\'; on other systems they are turned into real directories.
            return path == null ? null : path.Replace('\\', Path.DirectorySeparatorChar);
        }

        private static Image LoadImage(string file, float percent, float maxWidth, float maxHeight)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return null;
            Image img = Image.GetInstance(file);
            if (percent > 0)
                img.ScalePercent(percent);
            if (img.ScaledWidth > maxWidth || img.ScaledHeight > maxHeight)
                img.ScaleToFit(maxWidth, maxHeight);
            return img;
        }

        /// <summary>Draws header and footer of each page; the number of pages is filled in at the end.</summary>
        private class CPageEvent : PdfPageEventHelper
        {
            private readonly CU_PdfDoc m_Pdf;
            private BaseFont m_Font;
            private PdfTemplate m_Total;
            private string m_TotalFormat = "";
            private Image m_Logo, m_LogoFuss;

            public CPageEvent(CU_PdfDoc pdf)
            {
                m_Pdf = pdf;
            }

            public override void OnOpenDocument(PdfWriter writer, Document document)
            {
                m_Font = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
                m_Total = writer.DirectContent.CreateTemplate(60, 12);
                float right = document.PageSize.Width - document.RightMargin;
                m_Logo = LoadImage(m_Pdf.m_Logo, m_Pdf.m_LogoPercent, right / 2, document.TopMargin - 8 * MM);
                m_LogoFuss = LoadImage(m_Pdf.m_LogoFuss, m_Pdf.m_LogoFussPercent, right - document.LeftMargin, document.BottomMargin - 8 * MM);
            }

            public override void OnEndPage(PdfWriter writer, Document document)
            {
                PdfContentByte cb = writer.DirectContent;
                Rectangle page = document.PageSize;
                float left = document.LeftMargin, right = page.Width - document.RightMargin;
                float top = page.Height - document.TopMargin, bottom = document.BottomMargin;

                if (m_Logo != null)
                {
                    m_Logo.SetAbsolutePosition(right - m_Logo.ScaledWidth, page.Height - 5 * MM - m_Logo.ScaledHeight);
                    cb.AddImage(m_Logo);
                }
                if (m_LogoFuss != null)
                {
                    m_LogoFuss.SetAbsolutePosition((page.Width - m_LogoFuss.ScaledWidth) / 2, 5 * MM);
                    cb.AddImage(m_LogoFuss);
                }
                if (m_Pdf.m_Title != null)
                {
                    ColumnText.ShowTextAligned(cb, Element.ALIGN_LEFT, new Phrase(m_Pdf.m_Title, new Font(m_Font, 12, Font.BOLD)), left, top + 8 * MM, 0);
                    cb.SetLineWidth(0.5f);
                    cb.MoveTo(left, top + 5 * MM);
                    cb.LineTo(right, top + 5 * MM);
                    cb.Stroke();
                }

                Font f8 = new Font(m_Font, 8, Font.NORMAL);
                float yFoot = bottom - 9 * MM;
                string links = "";
                if (m_Pdf.bShowOrt && m_Pdf.m_Ort.Length > 0)
                    links = m_Pdf.m_Ort;
                if (m_Pdf.bShowDatum)
                    links += (links.Length > 0 ? ", " : "") + DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                string mitte = "";
                if (m_Pdf.bShowUser)
                    mitte = m_Pdf.m_User;
                if (m_Pdf.bShowVersion)
                {
                    Assembly a = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                    mitte += (mitte.Length > 0 ? " / " : "") + "Version " + a.GetName().Version;
                }
                if (links.Length > 0 || mitte.Length > 0 || m_Pdf.bShowSeite)
                {
                    cb.SetLineWidth(0.5f);
                    cb.MoveTo(left, bottom - 4 * MM);
                    cb.LineTo(right, bottom - 4 * MM);
                    cb.Stroke();
                }
                if (links.Length > 0)
                    ColumnText.ShowTextAligned(cb, Element.ALIGN_LEFT, new Phrase(links, f8), left, yFoot, 0);
                if (mitte.Length > 0)
                    ColumnText.ShowTextAligned(cb, Element.ALIGN_CENTER, new Phrase(mitte, f8), (left + right) / 2, yFoot, 0);
                if (m_Pdf.bShowSeite)
                {
                    // The text up to {1} is written now, the rest (with the total) into a template at the end.
                    string fmt = m_Pdf.SeiteFormatString;
                    int i = fmt.IndexOf("{1}");
                    string vorn = string.Format(i >= 0 ? fmt.Substring(0, i) : fmt, writer.PageNumber);
                    m_TotalFormat = i >= 0 ? fmt.Substring(i) : "";
                    float x = right - 25 * MM;
                    ColumnText.ShowTextAligned(cb, Element.ALIGN_LEFT, new Phrase(vorn, f8), x, yFoot, 0);
                    cb.AddTemplate(m_Total, x + m_Font.GetWidthPoint(vorn, 8), yFoot - 3);
                }
                if (m_Pdf.bShowMarker)
                {
                    cb.SetLineWidth(0.5f);
                    foreach (float mm in new[] { 105f, 148.5f, 210f })
                    {
                        float y = page.Height - mm * MM;
                        cb.MoveTo(0, y);
                        cb.LineTo((mm == 148.5f ? 8 : 5) * MM, y);
                    }
                    cb.Stroke();
                }
            }

            public override void OnCloseDocument(PdfWriter writer, Document document)
            {
                string total = string.Format(m_TotalFormat.Replace("{0}", ""), "", writer.PageNumber - 1);
                m_Total.BeginText();
                m_Total.SetFontAndSize(m_Font, 8);
                m_Total.SetTextMatrix(0, 3);
                m_Total.ShowText(total);
                m_Total.EndText();
            }
        }
    }
}
