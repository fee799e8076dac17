// Replacement of the maker's framework library (ZenmeVio), written for this project: the enums of the PDF table helper.
namespace ZenmeVio
{
    /// <summary>Horizontal alignment of a table column (same values as iTextSharp's Element.ALIGN_LEFT/RIGHT).</summary>
    public enum U_HAlign
    {
        HA_left = 0,
        HA_right = 2
    }

    /// <summary>Font style of a table row (same value as iTextSharp's Font.BOLD).</summary>
    public enum TextAlign
    {
        BOLD = 1
    }

    /// <summary>Bold setting of a table row: Always sets the whole row in bold.</summary>
    public enum CU_UseBoldAttribute
    {
        Always = 1
    }
}
