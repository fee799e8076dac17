// §24c KWG, file layout FB670 (FZVE): the fixed-length record per account holder (FB670), the header (ASatz)
// and the trailer record (ESatz). Written for this project from the callers in src/C_P24c.cs.
// Namespace ZenmeVio because C_P24c.cs imports only that one.
using System;
using System.Collections.Generic;
using System.Text;

namespace ZenmeVio
{
    /// <summary>One field of a fixed-length record: name, length in bytes and offset from the record start.</summary>
    public class FeldDef
    {
        public string Name { get; private set; }
        public int Len { get; private set; }
        public int Offset { get; private set; }

        public FeldDef(string name, int len, int offset)
        {
            Name = name;
            Len = len;
            Offset = offset;
        }

        /// <summary>Builds the field table in record order; each field starts where the one before ends.</summary>
        internal static Dictionary<string, FeldDef> Layout(params object[] nameLen)
        {
            Dictionary<string, FeldDef> defs = new Dictionary<string, FeldDef>();
            int offset = 0;
            for (int i = 0; i < nameLen.Length; i += 2)
            {
                FeldDef fd = new FeldDef((string)nameLen[i], (int)nameLen[i + 1], offset);
                defs.Add(fd.Name, fd);
                offset += fd.Len;
            }
            return defs;
        }

        /// <summary>
        /// Writes a record: every text field is padded with blanks or cut to its length and encoded
        /// (single-byte EBCDIC, so one character is one byte); Satzlaenge is written as a big-endian Int32.
        /// </summary>
        internal static byte[] Build(Dictionary<string, FeldDef> defs, int satzlaenge, Encoding enc, Dictionary<string, string> werte)
        {
            byte[] satz = new byte[satzlaenge];
            foreach (FeldDef fd in defs.Values)
            {
                if (fd.Name == "Satzlaenge")
                {
                    byte[] len = BitConverter.GetBytes(satzlaenge);
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(len);
                    len.CopyTo(satz, fd.Offset);
                    continue;
                }
                string wert;
                if (!werte.TryGetValue(fd.Name, out wert) || wert == null)
                    wert = "";
                byte[] b = enc.GetBytes(FB670.Fit(wert, fd.Len));
                Array.Copy(b, 0, satz, fd.Offset, Math.Min(b.Length, fd.Len));
            }
            return satz;
        }
    }

    /// <summary>
    /// The FZVE data record (670 bytes) for one holder of an account. The *_L fields hold the used length of the
    /// matching *_I field (written as binary Int16 by C_P24c.SetLengths); text values are cut to their field length.
    /// </summary>
    public class FB670
    {
        public const int SATZLAENGE = 670;

        private static readonly Dictionary<string, FeldDef> s_FeldDefs = FeldDef.Layout(
            "Satzlaenge", 4,
            "Satzart", 1,
            "Datensatz_Typ", 1,
            "Kodierung", 1,
            "Kontonummer_L", 2,
            "Kontonummer_I", 72,
            "Waehrungscode", 3,
            "BLZ", 8,
            "Produktmerkmal", 35,
            "Referenznummer", 35,
            "Einrichtungsdatum", 8,
            "Gueltigkeitsbeginn_Date", 8,
            "Gueltigkeitsbeginn_Time", 6,
            "Aufloesungsdatum_L", 2,
            "Aufloesungsdatum_I", 8,
            "Kennzeichen_Person", 1,
            "Nachname_L", 2,
            "Nachname_I", 140,
            "Vorname_L", 2,
            "Vorname_I", 140,
            "Geburtsdatum_L", 2,
            "Geburtsdatum_I", 8,
            "Strasse_L", 2,
            "Strasse_I", 70,
            "PLZ_Ort_L", 2,
            "PLZ_Ort_I", 70,
            "Filler", 37);

        /// <summary>The fields in record order (name, length, offset).</summary>
        public Dictionary<string, FeldDef> FeldDefs { get { return s_FeldDefs; } }

        private string m_Kontonummer_I = "", m_Waehrungscode = "", m_BLZ = "", m_Produktmerkmal = "", m_Referenznummer = "";
        private string m_Einrichtungsdatum = "", m_Gueltigkeitsbeginn_Date = "", m_Gueltigkeitsbeginn_Time = "", m_Aufloesungsdatum_I = "";
        private string m_Nachname_I = "", m_Vorname_I = "", m_Geburtsdatum_I = "", m_Strasse_I = "", m_PLZ_Ort_I = "", m_Filler = "";

        public int Satzlaenge { get; set; } = SATZLAENGE;
        public char Satzart { get; set; } = 'C';
        public char Datensatz_Typ { get; set; } = 'V';
        public char Kodierung { get; set; } = 'A';
        public int Kontonummer_L { get; set; }
        public string Kontonummer_I { get { return m_Kontonummer_I; } set { m_Kontonummer_I = Cut(value, "Kontonummer_I"); } }
        public string Waehrungscode { get { return m_Waehrungscode; } set { m_Waehrungscode = Cut(value, "Waehrungscode"); } }
        public string BLZ { get { return m_BLZ; } set { m_BLZ = Cut(value, "BLZ"); } }
        public string Produktmerkmal { get { return m_Produktmerkmal; } set { m_Produktmerkmal = Cut(value, "Produktmerkmal"); } }
        public string Referenznummer { get { return m_Referenznummer; } set { m_Referenznummer = Cut(value, "Referenznummer"); } }
        /// <summary>yyyyMMdd</summary>
        public string Einrichtungsdatum { get { return m_Einrichtungsdatum; } set { m_Einrichtungsdatum = Cut(value, "Einrichtungsdatum"); } }
        /// <summary>yyyyMMdd</summary>
        public string Gueltigkeitsbeginn_Date { get { return m_Gueltigkeitsbeginn_Date; } set { m_Gueltigkeitsbeginn_Date = Cut(value, "Gueltigkeitsbeginn_Date"); } }
        /// <summary>HHmmss</summary>
        public string Gueltigkeitsbeginn_Time { get { return m_Gueltigkeitsbeginn_Time; } set { m_Gueltigkeitsbeginn_Time = Cut(value, "Gueltigkeitsbeginn_Time"); } }
        public int Aufloesungsdatum_L { get; set; }
        public string Aufloesungsdatum_I { get { return m_Aufloesungsdatum_I; } set { m_Aufloesungsdatum_I = Cut(value, "Aufloesungsdatum_I"); } }
        /// <summary>'K' = Kontoinhaber</summary>
        public char Kennzeichen_Person { get; set; } = 'K';
        public int Nachname_L { get; set; }
        public string Nachname_I { get { return m_Nachname_I; } set { m_Nachname_I = Cut(value, "Nachname_I"); } }
        public int Vorname_L { get; set; }
        public string Vorname_I { get { return m_Vorname_I; } set { m_Vorname_I = Cut(value, "Vorname_I"); } }
        public int Geburtsdatum_L { get; set; }
        public string Geburtsdatum_I { get { return m_Geburtsdatum_I; } set { m_Geburtsdatum_I = Cut(value, "Geburtsdatum_I"); } }
        public int Strasse_L { get; set; }
        public string Strasse_I { get { return m_Strasse_I; } set { m_Strasse_I = Cut(value, "Strasse_I"); } }
        public int PLZ_Ort_L { get; set; }
        public string PLZ_Ort_I { get { return m_PLZ_Ort_I; } set { m_PLZ_Ort_I = Cut(value, "PLZ_Ort_I"); } }
        public string Filler { get { return m_Filler; } set { m_Filler = Cut(value, "Filler"); } }

        private static string Cut(string value, string feld)
        {
            value = value ?? "";
            int len = s_FeldDefs[feld].Len;
            return value.Length > len ? value.Substring(0, len) : value;
        }

        /// <summary>Pads with blanks or cuts to exactly len characters.</summary>
        internal static string Fit(string value, int len)
        {
            value = value ?? "";
            return value.Length > len ? value.Substring(0, len) : value.PadRight(len);
        }
    }

    /// <summary>Header record (Satzart 'A') of the FZVE file: the institute's BLZ and the time of creation.</summary>
    public class ASatz
    {
        private static readonly Dictionary<string, FeldDef> s_FeldDefs = FeldDef.Layout(
            "Satzlaenge", 4,
            "Satzart", 1,
            "Kodierung", 1,
            "BLZ", 8,
            "Erstellungsdatum", 8,
            "Erstellungszeit", 6,
            "Filler", FB670.SATZLAENGE - 28);

        public Dictionary<string, FeldDef> FeldDefs { get { return s_FeldDefs; } }

        /// <summary>The 670-byte header record in the given encoding (IBM273).</summary>
        public byte[] CreateSatz(Encoding enc)
        {
            DateTime now = CU_GV.Now;
            Dictionary<string, string> werte = new Dictionary<string, string>
            {
                { "Satzart", "A" },
                { "Kodierung", "A" },
                { "BLZ", CU_GV.KundenBLZ },
                { "Erstellungsdatum", now.ToString("yyyyMMdd") },
                { "Erstellungszeit", now.ToString("HHmmss") },
            };
            return FeldDef.Build(s_FeldDefs, FB670.SATZLAENGE, enc, werte);
        }
    }

    /// <summary>Trailer record (Satzart 'E') of the FZVE file: the number of data records and a free text.</summary>
    public class ESatz
    {
        private static readonly Dictionary<string, FeldDef> s_FeldDefs = FeldDef.Layout(
            "Satzlaenge", 4,
            "Satzart", 1,
            "Kodierung", 1,
            "BLZ", 8,
            "Anzahl", 10,
            "Text", 100,
            "Filler", FB670.SATZLAENGE - 124);

        public Dictionary<string, FeldDef> FeldDefs { get { return s_FeldDefs; } }

        /// <summary>The 670-byte trailer record; anzahl is written as 10 digits with leading zeros.</summary>
        public byte[] CreateSatz(Encoding enc, int anzahl, string text)
        {
            Dictionary<string, string> werte = new Dictionary<string, string>
            {
                { "Satzart", "E" },
                { "Kodierung", "A" },
                { "BLZ", CU_GV.KundenBLZ },
                { "Anzahl", anzahl.ToString("0000000000") },
                { "Text", text },
            };
            return FeldDef.Build(s_FeldDefs, FB670.SATZLAENGE, enc, werte);
        }
    }
}
