using System;
using System.Linq;
using ZenmeVio;

namespace SBUL_BusinessLogic
{
    /// <summary>German IBANs (ISO 13616): "DE", two check digits, BLZ (8), account number (10).</summary>
    public static class C_IBAN
    {
        /// <summary>The IBAN of an account number at the customer's own bank (CU_GV.KundenBLZ).</summary>
        public static string Create(string kontonr)
        {
            string blz = CU_GV.KundenBLZ;
            string b = new string((blz ?? "").Where(char.IsDigit).ToArray());
            string k = new string((kontonr ?? "").Where(char.IsDigit).ToArray()).TrimStart('0');
            if (b.Length != 8)
                throw new ArgumentException("BLZ muss 8 Ziffern haben: " + blz);
            if (k.Length == 0 || k.Length > 10)
                throw new ArgumentException("Ungültige Kontonummer für IBAN: " + kontonr);
            string bban = b + k.PadLeft(10, '0');
            // check digits: 98 - (BBAN + "DE00" with letters as numbers, D=13 E=14) mod 97
            int rest = 0;
            foreach (char c in bban + "131400")
                rest = (rest * 10 + (c - '0')) % 97;
            return "DE" + (98 - rest).ToString("00") + bban;
        }
    }
}
