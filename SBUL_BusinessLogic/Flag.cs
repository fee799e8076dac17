/*
 * Turns the single-character transaction type codes into German display texts. The match is exact
 * and case-sensitive, so "a" gets no named text. Codes that are not listed still yield a readable
 * label.
 */
namespace SBUL_BusinessLogic
{
    /// <summary>Texts of the transaction type letters (T_TRANS.Typ / T_REPORTS.Typ).</summary>
    public static class Flag
    {
        public static string GetText(string flag)
        {
            // Switching on a string accepts null, and null falls through to default.
            switch (flag)
            {
                case "A": return "Kontoauflösung";
                case "C": return "Einzahlung";
                case "D": return "Auszahlung";
                case "E": return "Eigenkapitalwandlung";
                case "F": return "Storno Einzahlung";
                case "H": return "Storno Auszahlung";
                case "I": return "Import";
                case "L": return "Kontolöschung";
                case "M": return "Manuelle Erfassung";
                case "N": return "Mahnung";
                case "O": return "Mahnung zurückgesetzt";
                case "R": return "Report";
                case "S": return "Storno";
                case "V": return "Vereinnahmung";
                case "X": return "Buchung";
                case "Z": return "Zinslauf";
                case "0": return "GPV-Übertragung";
                case "9": return "GPV-Übernahme";
                // Example: "Q" gives "Vorgang Q", and null gives "Vorgang " with nothing after it.
                default: return "Vorgang " + flag;
            }
        }
    }
}
