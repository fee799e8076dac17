// Replacement of the maker's framework library (ZenmeVio), written for this project: a table for the PDF reports over iTextSharp's PdfPTable.
using System.Collections.Generic;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace ZenmeVio
{
    /// <summary>
    /// Columns are declared first (relative width, alignment, font size, font style, border),
    /// then rows are added; Table gives the PdfPTable to add to CU_PdfDoc.Doc.
    /// Borders are iTextSharp masks (Rectangle.TOP=1, BOTTOM=2, LEFT=4, RIGHT=8, BOX=15): a row's
    /// border wins over the column's, the column's over the table's. Paddings are in points.
    /// </summary>
    public class CU_Pdf_Table
    {
        public const int _DEFAULT_FONTSZ = 10;

        public enum CU_Pdf_HAlign
        {
            left = Element.ALIGN_LEFT,
            right = Element.ALIGN_RIGHT
        }

        public class CU_Pdf_Column
        {
            internal float Width;
            internal int Align;
            internal float FontSize;
            internal int FontAttr;
            internal int Border;
            public int PadLeft;
            internal int PadTop;
            internal int PadRight;
            internal int PadBottom;
        }

        private static BaseFont m_BaseFont;
        private readonly float m_WidthPercent;
        private readonly int m_Border;
        private readonly float m_SpacingAfter;
        private int m_PadLeft, m_PadTop, m_PadRight, m_PadBottom;
        private PdfPTable m_Table;

        public List<CU_Pdf_Column> Columns { get; } = new List<CU_Pdf_Column>();

        /// <summary>Background of the rows added from now on (null: none).</summary>
        public BaseColor Background { get; set; }

        /// <param name="widthPercent">width of the table in percent of the text width</param>
        /// <param name="border">border mask of the cells whose row and column set none</param>
        /// <param name="spacing">space after the table in points</param>
        public CU_Pdf_Table(float widthPercent, int border = 0, float spacing = 0)
        {
            m_WidthPercent = widthPercent;
            m_Border = border;
            m_SpacingAfter = spacing;
        }

        public PdfPTable Table
        {
            get { return GetTable(); }
        }

        public void SetPadding(int left, int top, int right, int bottom)
        {
            m_PadLeft = left; m_PadTop = top; m_PadRight = right; m_PadBottom = bottom;
            foreach (CU_Pdf_Column c in Columns)
            {
                c.PadLeft = left; c.PadTop = top; c.PadRight = right; c.PadBottom = bottom;
            }
        }

        public void AddColumn(float width, int align = Element.ALIGN_LEFT, float fontsize = _DEFAULT_FONTSZ, int fontattr = Font.NORMAL, int border = 0)
        {
            Columns.Add(new CU_Pdf_Column
            {
                Width = width, Align = align, FontSize = fontsize, FontAttr = fontattr, Border = border,
                PadLeft = m_PadLeft, PadTop = m_PadTop, PadRight = m_PadRight, PadBottom = m_PadBottom
            });
        }

        public void AddColumn(float width, U_HAlign align)
        {
            AddColumn(width, (int)align);
        }

        public void AddColumn(float width, CU_Pdf_HAlign align, float fontsize = _DEFAULT_FONTSZ)
        {
            AddColumn(width, (int)align, fontsize);
        }

        /// <summary>A row in the columns' own fonts; missing cells stay empty.</summary>
        public void AddRow(params string[] cells)
        {
            AddCells(cells, null, null, 0);
        }

        public void AddRow(string[] cells, float fontsize, int fontattr = Font.NORMAL, int border = 0)
        {
            AddCells(cells, fontsize, fontattr, border);
        }

        public void AddRow(string[] cells, float fontsize, CU_UseBoldAttribute bold, int border = 0)
        {
            AddCells(cells, fontsize, Font.BOLD, border);
        }

        /// <summary>One cell spanning colspan columns (at most all of them), e.g. a group heading.</summary>
        public void AddRowSpan(string text, int align, int colspan, int fontattr, int border)
        {
            PdfPTable t = GetTable();
            CU_Pdf_Column col = Columns.Count > 0 ? Columns[0] : null;
            PdfPCell cell = MakeCell(text, col, col != null ? col.FontSize : _DEFAULT_FONTSZ, fontattr, border);
            cell.HorizontalAlignment = align;
            cell.Colspan = System.Math.Max(1, System.Math.Min(colspan, t.NumberOfColumns));
            t.AddCell(cell);
            t.CompleteRow();
        }

        private void AddCells(string[] cells, float? fontsize, int? fontattr, int border)
        {
            PdfPTable t = GetTable();
            int n = t.NumberOfColumns;
            int count = System.Math.Max(cells.Length, 1);
            // Rows longer than the table go on in the next line; the last line is filled up.
            int total = (count + n - 1) / n * n;
            for (int i = 0; i < total; i++)
            {
                CU_Pdf_Column col = i % n < Columns.Count ? Columns[i % n] : null;
                string text = i < cells.Length ? cells[i] : "";
                float size = fontsize ?? (col != null ? col.FontSize : _DEFAULT_FONTSZ);
                int attr = fontattr ?? (col != null ? col.FontAttr : Font.NORMAL);
                PdfPCell cell = MakeCell(text, col, size, attr, border);
                t.AddCell(cell);
            }
        }

        private PdfPCell MakeCell(string text, CU_Pdf_Column col, float size, int attr, int border)
        {
            if (m_BaseFont == null)
                m_BaseFont = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
            // An empty cell keeps the height of one line of its font.
            PdfPCell cell = new PdfPCell(new Phrase(string.IsNullOrEmpty(text) ? " " : text, new Font(m_BaseFont, size, attr)));
            if (border == 0 && col != null)
                border = col.Border;
            if (border == 0)
                border = m_Border;
            cell.Border = border;
            cell.BorderWidth = 0.5f;
            if (col != null)
            {
                cell.HorizontalAlignment = col.Align;
                cell.PaddingLeft = col.PadLeft;
                cell.PaddingTop = col.PadTop;
                cell.PaddingRight = col.PadRight;
                cell.PaddingBottom = col.PadBottom;
            }
            if (Background != null)
                cell.BackgroundColor = Background;
            return cell;
        }

        private PdfPTable GetTable()
        {
            if (m_Table == null)
            {
                float[] widths = new float[System.Math.Max(Columns.Count, 1)];
                for (int i = 0; i < widths.Length; i++)
                    widths[i] = Columns.Count > 0 ? Columns[i].Width : 1;
                m_Table = new PdfPTable(widths);
                m_Table.WidthPercentage = m_WidthPercent;
                m_Table.SpacingAfter = m_SpacingAfter;
            }
            return m_Table;
        }
    }
}
