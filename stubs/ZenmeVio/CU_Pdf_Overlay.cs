// Replacement of the maker's framework library (ZenmeVio), written for this project: writes over the pages of an existing PDF (iTextSharp's PdfStamper).
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace ZenmeVio
{
    /// <summary>
    /// Opens a PDF given as bytes; GetPageContent gives a page's content to write on (with
    /// PDoc.TextBox etc., same units as CU_PdfDoc); after Close, NewStream holds the new PDF
    /// (its buffer is exactly the PDF's bytes).
    /// </summary>
    public class CU_Pdf_Overlay
    {
        private readonly PdfReader m_Reader;
        private readonly PdfStamper m_Stamper;
        private readonly MemoryStream m_Out = new MemoryStream();

        public BaseFont BFont { get; private set; }
        public CU_PdfDoc PDoc { get; private set; }
        public MemoryStream NewStream { get; private set; }

        public CU_Pdf_Overlay(byte[] pdf)
        {
            m_Reader = new PdfReader(pdf);
            m_Stamper = new PdfStamper(m_Reader, m_Out);
            m_Stamper.Writer.CloseStream = false;
            BFont = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
            PDoc = new CU_PdfDoc(m_Reader.GetPageSizeWithRotation(1));
        }

        /// <summary>The content over page (1-based).</summary>
        public PdfContentByte GetPageContent(int page)
        {
            return m_Stamper.GetOverContent(page);
        }

        public void Close()
        {
            m_Stamper.Close();
            m_Reader.Close();
            byte[] data = m_Out.ToArray();
            NewStream = new MemoryStream(data, 0, data.Length, false, true);
        }
    }
}
