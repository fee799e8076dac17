// Replacement of the maker's framework (ZenmeVio), written for this project: global values, German formats and the institute's master data.
using System;
using System.Data.Common;
using System.Globalization;

namespace ZenmeVio
{
    /// <summary>
    /// Global values: the clock, the German money and date formats and the institute's master data,
    /// which is kept as settings in T_PROPERTY (named as the member, its text value, through CU_Property) and read on each access.
    /// </summary>
    public class CU_GV
    {
        private static readonly NumberFormatInfo m_DeGeld = new NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };
        private static readonly string[] m_DeFormate = { "d.M.yyyy", "d.M.yyyy H:mm:ss", "d.M.yyyy H:mm" };

        public static DateTime Now { get { return DateTime.Now; } }
        public static DateTime Today { get { return DateTime.Today; } }

        /// <summary>Money in German format with two decimals: 1234.5 → "1.234,50" (no currency sign).</summary>
        public static string ToCurrency(decimal betrag)
        {
            return Math.Round(betrag, 2, MidpointRounding.AwayFromZero).ToString("#,##0.00", m_DeGeld);
        }

        /// <summary>The calendar day of a point in time (time of day cut off).</summary>
        public static DateTime ToDate(DateTime zeitpunkt)
        {
            return zeitpunkt.Date;
        }

        /// <summary>
        /// A date as text: in German form (dd.MM.yyyy, optionally with time), else as a DataRow value's
        /// ToString() gives it (current culture). Empty text gives DateTime.MinValue.
        /// </summary>
        public static DateTime ParseDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return DateTime.MinValue;
            DateTime d;
            if (DateTime.TryParseExact(text.Trim(), m_DeFormate, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d;
            return DateTime.Parse(text, CultureInfo.CurrentCulture);
        }

        /// <summary>A time stamp for file names: yyyyMMdd_HHmmss.</summary>
        public static string DateForFilename(DateTime zeitpunkt)
        {
            return zeitpunkt.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        }

        // The institute's master data (settings in T_PROPERTY)
        public static string KundenName { get { return Prop("KundenName"); } }
        public static string KundenBLZ { get { return Prop("KundenBLZ"); } }
        public static string KundenBAKNr { get { return Prop("KundenBAKNr"); } }
        public static string KundenBAKNr_AEOI { get { return Prop("KundenBAKNr_AEOI"); } }
        public static string KundenBAKNr_DL { get { return Prop("KundenBAKNr_DL"); } }
        public static string KundenBAKNr_FSAK { get { return Prop("KundenBAKNr_FSAK"); } }
        public static string KundenBZStAccID { get { return Prop("KundenBZStAccID"); } }
        public static string KundenBZStAccID_AEOI { get { return Prop("KundenBZStAccID_AEOI"); } }
        public static string KundenBZStAccID_FSAK { get { return Prop("KundenBZStAccID_FSAK"); } }
        public static string KundenBZStNr { get { return Prop("KundenBZStNr"); } }
        public static string KundenSteuerNr { get { return Prop("KundenSteuerNr"); } }
        public static string KundenStrNr { get { return Prop("KundenStrNr"); } }
        public static string KundenPLZ { get { return Prop("KundenPLZ"); } }
        public static string KundenOrt { get { return Prop("KundenOrt"); } }
        public static string KundenTelefon { get { return Prop("KundenTelefon"); } }
        public static string KundenFax { get { return Prop("KundenFax"); } }
        public static string KundenEmail { get { return Prop("KundenEmail"); } }
        public static string KundenName_DL { get { return Prop("KundenName_DL"); } }
        public static string Mandant { get { return Prop("Mandant"); } }

        /// <summary>Setting: changes of the stock need the previous month's interest accrual.</summary>
        public static bool ZinsAbgrenzung_Forced
        {
            get
            {
                bool wert = false;
                using (DbConnection cn = CU_DBAccess.getInstance.DBOpen())
                    CU_Property.DBCReadBoolProperty(cn, "ZinsAbgrenzung_Forced", ref wert);
                return wert;
            }
        }

        /// <summary>Set by the front end when the stock was changed after an accrual; reset after the next accrual is saved.</summary>
        public static bool ZinsAbgrenzung_BestandFix { get; set; }

        /// <summary>The text of a setting in T_PROPERTY; a missing one is entered empty (CU_Property) and gives "".</summary>
        private static string Prop(string name)
        {
            string wert = string.Empty;
            using (DbConnection cn = CU_DBAccess.getInstance.DBOpen())
                CU_Property.DBCReadStringProperty(cn, name, ref wert);
            return wert;
        }
    }

    /// <summary>The same global values under their other name, with the table and column names that SQL is built from.</summary>
    public class U_GV : CU_GV
    {
        public const string T_BUCHUNGEN = "T_BUCHUNGEN";
        public const string T_KONTEN = "T_KONTEN";
        public const string T_MT940 = "T_MT940";
        public const string T_NACHTRAEGE = "T_NACHTRAEGE";
        public const string T_REPORTFILES = "T_REPORTFILES";
        public const string T_REPORTS = "T_REPORTS";
        public const string T_TRANS = "T_TRANS";

        public const string BUCHUNGS_TAG = "BUCHUNGS_TAG";
        public const string BUCH_ID = "BUCH_ID";
        public const string CHANGEDBY = "ChangedBy";
        public const string DATEI = "Datei";
        public const string EIGENKAPITAL = "Eigenkapital";
        public const string EINBEH_KIST = "Einbehalt_KIST";
        public const string FSA = "FSA";
        public const string FSA_DATUM = "FSA_Datum";
        public const string KONTOSALDO = "KontoSaldo";
        public const string KONTO_ID = "KONTO_ID";
        public const string NACHTRAGS_BETRAG = "NACHTRAGS_BETRAG";
        public const string NACHTRAGS_ID = "NACHTRAGS_ID";
        public const string NACHTRAGS_TEXTZ = "NACHTRAGS_TEXTZ";
        public const string NSP = "NSP";
        public const string NVB = "NVB";
        public const string REPORT_ID = "REPORT_ID";
        public const string R_ID = "R_ID";
        public const string SALDO = "SALDO";
        public const string STEUER_IDNR = "Steuer_IdNr";
        public const string TRANS_ID = "TRANS_ID";
        public const string TRANS_ID_appr = "TRANS_ID_appr";
        public const string TYP = "TYP";
        public const string Todo = "ToDo";
        public const string VALID_SINCE = "ValidSince";
        public const string WAEHRUNGS_SCHL = "WAEHRUNGS_SCHL";
        public const string ZUSATZTXT = "ZUSATZTXT";

        /// <summary>Currency code shown before euro amounts.</summary>
        public const string WKZ_EUR = "EUR";
    }
}
