// Replacement of the maker's framework library (ZenmeVio), written for this project: bridges iTextSharp 4.1.6's Color, which the port calls BaseColor.
namespace iTextSharp.text
{
    public class Color : BaseColor
    {
        public static readonly Color WHITE = new Color(255, 255, 255);
        public static readonly Color LIGHT_GRAY = new Color(192, 192, 192);
        public static readonly Color GRAY = new Color(128, 128, 128);
        public static readonly Color BLACK = new Color(0, 0, 0);

        public Color(int red, int green, int blue) : base(red, green, blue)
        {
        }
    }
}
