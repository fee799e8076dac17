/*
 * Name constants for the tables and columns that queries build their SQL from, grouped into one
 * static class per table. GV holds the master-table columns, and each per-table class derives from
 * Fld_Base, so names such as GV.Fld_Konto.ValidSince resolve to the base constants. Several
 * strings appear in more than one class (KONTO_ID, TRANS_ID, Storniert, ValidSince, ChangedBy) and
 * must stay identical there. Each value is a const, so it is compiled into every caller, and
 * callers in other assemblies keep the old text until they are rebuilt.
 */
namespace SBUL_BusinessLogic
{
    /// <summary>Table and column names of T_BUCHUNGEN.</summary>
    public static class DBBuchung
    {
        /// <summary>
        /// Table name; the remaining constants are its column names.
        /// </summary>
        public const string T_BUCHUNGEN = "T_BUCHUNGEN";
        public const string BUCH_ID = "BUCH_ID";
        public const string TRANS_ID = "TRANS_ID";
        public const string BuchungsTyp = "BuchungsTyp";
        public const string SollKonto_ID = "SollKonto_ID";
        public const string HabenKonto_ID = "HabenKonto_ID";
        public const string Betrag = "Betrag";
        public const string Zeitpunkt = "Zeitpunkt";
        /// <summary>
        /// Same column name as DBReports.Storniert; keep the two equal.
        /// </summary>
        public const string Storniert = "Storniert";
        public const string ToDo = "ToDo";
    }

    /// <summary>Table and column names of T_KONTEN.</summary>
    public static class DBDefKonto
    {
        public const string T_KONTEN = "T_KONTEN";
        /// <summary>
        /// Also declared as GV.Fld_Konto.KONTO_ID with the same text, so both point at one column.
        /// </summary>
        public const string KONTO_ID = "KONTO_ID";
        public const string SALDO = "SALDO";
        public const string IsAuffang = "IsAuffang";
        /// <summary>
        /// Duplicates GV.Fld_Base.ValidSince and ChangedBy below; a rename has to change both
        /// classes.
        /// </summary>
        public const string ValidSince = "ValidSince";
        public const string ChangedBy = "ChangedBy";
    }

    /// <summary>Table and column names of T_NACHTRAEGE.</summary>
    public static class DBNachtraege
    {
        public const string T_NACHTRAEGE = "T_NACHTRAEGE";
        public const string NACHTRAGS_ID = "NACHTRAGS_ID";
        /// <summary>
        /// KONTO_ID and TRANS_ID are repeated in GV.Fld_Nachtraege with the same values.
        /// </summary>
        public const string KONTO_ID = "KONTO_ID";
        public const string TRANS_ID = "TRANS_ID";
    }

    /// <summary>Table and column names of T_REPORTS.</summary>
    public static class DBReports
    {
        public const string T_REPORTS = "T_REPORTS";
        public const string TRANS_ID = "TRANS_ID";
        public const string KONTO_ID = "KONTO_ID";
        public const string Storniert = "Storniert";
    }

    /// <summary>Column names of the master tables, grouped by table.</summary>
    public static class GV
    {
        /// <summary>Columns every master table has.</summary>
        public class Fld_Base
        {
            /// <summary>
            /// Static constants are reachable through each derived class name, so every Fld_* class
            /// exposes these four columns without declaring them again.
            /// </summary>
            public const string ValidSince = "ValidSince";
            public const string ChangedBy = "ChangedBy";
            public const string RevisionsNr = "RevisionsNr";
            public const string Status = "Status";
        }

        /// <summary>T_GPV_STD</summary>
        public class Fld_GPV : Fld_Base
        {
            public const string GPV_ID = "GPV_ID";
            public const string TechName = "TechName";
            public const string AGGM = "AGGM";
        }

        /// <summary>T_KONTEN (and the person's allowance FFSB)</summary>
        public class Fld_Konto : Fld_Base
        {
            /// <summary>
            /// Only this class and Fld_Person carry PERSON_ID and PERSONEN_NR, which are the
            /// columns that join an account to its person.
            /// </summary>
            public const string KONTO_ID = "KONTO_ID";
            public const string KONTONR = "KONTONR";
            public const string GPV_ID = "GPV_ID";
            public const string PERSON_ID = "PERSON_ID";
            public const string PERSONEN_NR = "PERSONEN_NR";
            public const string SALDO = "SALDO";
            public const string IBAN = "IBAN";
            public const string Eigenkapital = "Eigenkapital";
            public const string StatusClosed = "StatusClosed";
            public const string AGGM_Wert = "AGGM_Wert";
            public const string NT_Berechnet = "NT_Berechnet";
            public const string TRANS_ID_Import = "TRANS_ID_Import";
            public const string FFSB = "FFSB";
        }

        /// <summary>T_PERSONEN</summary>
        public class Fld_Person : Fld_Base
        {
            /// <summary>
            /// Same strings as the person columns in Fld_Konto.
            /// </summary>
            public const string PERSON_ID = "PERSON_ID";
            public const string PERSONEN_NR = "PERSONEN_NR";
        }

        /// <summary>T_NACHTRAEGE</summary>
        public class Fld_Nachtraege : Fld_Base
        {
            /// <summary>
            /// The column-name strings match DBNachtraege, but the two classes are separate.
            /// </summary>
            public const string KONTO_ID = "KONTO_ID";
            public const string TRANS_ID = "TRANS_ID";
            public const string NACHTRAGS_ART = "NACHTRAGS_ART";
            public const string NACHTRAGS_BETRAG = "NACHTRAGS_BETRAG";
            public const string NACHTRAGS_TEXTZ = "NACHTRAGS_TEXTZ";
            public const string BUCHUNGS_TAG = "BUCHUNGS_TAG";
            public const string BETRAGS_TXT = "BETRAGS_TXT";
            public const string WAEHRUNGS_SCHL = "WAEHRUNGS_SCHL";
        }
    }
}
