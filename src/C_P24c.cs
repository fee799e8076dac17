/*
 * Turns open accounts and the persons linked to them into a fixed-layout account export, either as
 * a binary file or as CSV. Rows loaded by GetKonten are converted one by one by Create_Satz into
 * FB670 records, which Fill_Saetze appends to the shared list m_Saetze. For the binary file,
 * Fill_Line renders each record as a padded text line in FeldDefs order. Create_File re-encodes
 * each line into FileEncoding and lets SetLengths overwrite the length fields with big-endian
 * integers, and Export wraps the result in optional A and E records. Fill_Saetze must run before
 * Create_File or ExportCSV read the list, and because the list is only created in the constructor,
 * each further fill on the same instance adds to the records already there.
 */
using ZenmeVio;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.IO;


namespace TelraRa
{
    /// <summary>
    /// Assembliert die FZVE-Datei 
    /// </summary>
    public class C_P24c
    {
        #region Public Felder

        /// <summary>
        /// Shared by Fill_Saetze, which appends to it, and by Create_File and ExportCSV, which read
        /// it; nothing in this class empties it after construction.
        /// </summary>
        private readonly List<FB670> m_Saetze;
        /// <summary>
        /// Categorie: FZVE, List der Sätze vom Export
        /// </summary>
        public List<FB670> Saetze
        {
            get
            {
                return m_Saetze;
            }
        }

        /// <summary>
        /// Zero or a negative value means no limit in Create_File; Export resets it to zero before
        /// building the file.
        /// </summary>
        private int m_MaxSaetze;
        /// <summary>
        /// Maximale Anzahl Sätze ->FZVESaetze
        /// </summary>
        public int MaxSaetze
        {
            get { return m_MaxSaetze; }
            set { m_MaxSaetze = value; }
        }
        private Decimal m_MinSaldo = 0.0M;
        /// <summary>
        /// Categorie: FZVE, Minimalsaldo für einen Satz
        /// </summary>
        public Decimal MinSaldo
        {
            get { return m_MinSaldo; }
            set { m_MinSaldo = value; }
        }
        /// <summary>
        /// Target encoding for the record bytes; Export overwrites it with its own encoding
        /// argument. The byte offsets used by SetLengths match the character positions built by
        /// Fill_Line only when each character encodes to one byte, as in a single-byte code page
        /// like this one.
        /// </summary>
        private Encoding m_FileEncoding = Encoding.GetEncoding("IBM273");
        /// <summary>
        /// File-Encoding (EBCDIC IBM273)
        /// </summary>
        public Encoding FileEncoding
        {
            get { return m_FileEncoding; }
            set { m_FileEncoding = value; }
        }
        #endregion Public Felder

        #region Construktor

        /// <summary>
        /// Constructor
        /// </summary>
        public C_P24c()
        {
            m_Saetze = new List<FB670>();
            m_Saetze.Clear();
        }
        #endregion Construktor

        #region Public Methoden

        /// <summary>
        /// Laden der T_Konten in eine DataTable
        /// </summary>
        public static DataTable GetKonten()
        {
            try
            {
                // Reads every account that is not closed once for its first and once for its
                // second person, both exposed as PERSON_ID, so the result has one row per account
                // and person. An account whose second person is not set drops out of the second
                // part through the inner join, and UNION removes identical rows.
                string query = @"
SELECT T_KONTEN.KONTO_ID, T_KONTEN.PERSON_ID, T_KONTEN.KONTONR, T_KONTEN.IBAN, 
T_KONTEN.MieterNr, T_KONTEN.EROEFFNUNGSDATUM, T_PERSONEN.NAME, T_PERSONEN.VORNAME, T_PERSONEN.GEBURTSDATUM, 'K' as KZ_Person  
FROM T_KONTEN INNER JOIN T_PERSONEN ON T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID 
WHERE T_KONTEN.StatusClosed=0
UNION 
SELECT T_KONTEN.KONTO_ID, T_KONTEN.PERSON_ID2 as PERSON_ID, T_KONTEN.KONTONR, T_KONTEN.IBAN, 
T_KONTEN.MieterNr, T_KONTEN.EROEFFNUNGSDATUM, T_PERSONEN.NAME, T_PERSONEN.VORNAME, T_PERSONEN.GEBURTSDATUM, 'K' as KZ_Person  
FROM T_KONTEN INNER JOIN T_PERSONEN ON T_KONTEN.PERSON_ID2 = T_PERSONEN.PERSON_ID 
WHERE T_KONTEN.StatusClosed=0
ORDER BY KONTO_ID";
                return CU_DBAccess.getInstance.DBRead(query);
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception carrying only the message with a
                // 'getKonten:' prefix; the original exception and its type are not kept.
                throw new Exception("getKonten:" + ex.Message);
            }
        }

        /// <summary>
        /// Laden der T_Konten in eine DataTable
        /// </summary>
        public static DataTable GetKonten(string query)
        {
            try
            {
                // Runs whatever query the caller passes; Export and ExportCSV give it the text
                // built by Query, which covers four person columns instead of two.
                return CU_DBAccess.getInstance.DBRead(query);
            }
            catch (Exception ex)
            {
                throw new Exception("getKonten:" + ex.Message);
            }
        }

        /// <summary>
        /// Daten der Konten in die ususellen Sätze konvertieren und diese speichern
        /// </summary>
        /// <param name="dtKonten"></param>
        public void Fill_Saetze(DataTable dtKonten)
        {
            try
            {
                // Each row becomes one record, in table order. If Create_Satz throws for a row,
                // the loop stops and the records added for earlier rows stay in the list; the
                // message then reads like 'Fill_Saetze:Create_Satz:keine Kontonummer'.
                foreach (DataRow ro in dtKonten.Rows)
                {
                    this.m_Saetze.Add(Create_Satz(ro));
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Fill_Saetze:" + ex.Message);
            }
        }


        /// <summary>
        /// Builds one FB670 from a row that must have the columns of the GetKonten queries. The
        /// fixed values set first are the same for every record, and the Satzlaenge of 0 is what
        /// SetLengths later writes into the first four bytes.
        /// </summary>
        public static FB670 Create_Satz(DataRow data)
        {
            try
            {
                FB670 fZVESatz = null;
                fZVESatz = new FB670();
                fZVESatz.Satzlaenge = 0;
                fZVESatz.Satzart = 'C';
                fZVESatz.Datensatz_Typ = 'V';
                fZVESatz.Kodierung = 'A';
                // Wenn MKK -> Bei Treuhandkonten die MieterNr als Kontonummer exportieren
                if (SBUL_BusinessLogic.GVars.getInstance.IsMKK)
                {
                    // With the MKK flag set, the source of the account number depends on the
                    // account kind: trust accounts need a MieterNr, other accounts need KONTONR,
                    // and the IBAN is not used at all. A missing value throws and ends the whole
                    // fill.
                    if (SBUL_BusinessLogic.CBuloKonto.IsTreuhandkonto(Convert.ToInt64(data["KONTO_ID"])))
                    {
                        if (data["MieterNr"] != DBNull.Value && data["MieterNr"].ToString().Length > 0)
                        {
                            fZVESatz.Kontonummer_I = data["MieterNr"].ToString();
                        }
                        else
                        {
                            // keine Mieternummer -> Fehler, weil diese für die Zuordnung im FZVE etc. wichtig ist
                            throw new Exception("keine Mieternummer");
                        }
                    }
                    else if (data["KONTONR"] != DBNull.Value && data["KONTONR"].ToString().Length > 0)
                    {
                        fZVESatz.Kontonummer_I = data["KONTONR"].ToString();
                    }
                    else
                    {
                        // keine Kontonummer -> Fehler, weil diese für die Zuordnung im FZVE etc. wichtig ist
                        throw new Exception("keine Kontonummer");
                    }
                }
                else
                {
                    // Without MKK the IBAN wins over KONTONR, so a non-empty IBAN means KONTONR is
                    // never read. When both are DBNull or empty, KontoNr stays empty and the code
                    // throws.
                    string KontoNr = "";
                    if (data["IBAN"] != DBNull.Value && data["IBAN"].ToString().Length > 0)
                    {
                        KontoNr = data["IBAN"].ToString();
                    }
                    else if (data["KONTONR"] != DBNull.Value && data["KONTONR"].ToString().Length > 0)
                    {
                        KontoNr = data["KONTONR"].ToString();
                    }
                    if (KontoNr.Length > 0)
                    {
                        fZVESatz.Kontonummer_I = KontoNr;
                    }
                    else
                    {
                        // keine IBAN oder Kontonummer -> Fehler, weil diese für die Zuordnung im FZVE etc. wichtig ist
                        throw new Exception("keine IBAN oder Kontonummer");
                    }
                }
                // Length fields hold the character count of their value; for example, a
                // 22-character IBAN gives 22, which SetLengths later writes as two binary bytes.
                fZVESatz.Kontonummer_L = fZVESatz.Kontonummer_I.Length;
                fZVESatz.Waehrungscode = "";
                // BLZ comes from the global setting, not from the row; Fill_Line and Fill_Row read
                // the setting again instead of this field.
                fZVESatz.BLZ = CU_GV.KundenBLZ;
                fZVESatz.Produktmerkmal = "";
                fZVESatz.Referenznummer = "";
                // One opening date fills three fields: yyyyMMdd gives eight digits for both dates,
                // and HHmmss gives six digits on the 24-hour clock. When the column is DBNull or
                // empty these fields keep whatever a new FB670 holds, and Fill_Line still calls
                // PadRight on them.
                if (data["EROEFFNUNGSDATUM"] != DBNull.Value && data["EROEFFNUNGSDATUM"].ToString().Length > 0)
                {
                    fZVESatz.Einrichtungsdatum = Convert.ToDateTime(data["EROEFFNUNGSDATUM"]).ToString("yyyyMMdd");
                    fZVESatz.Gueltigkeitsbeginn_Date = Convert.ToDateTime(data["EROEFFNUNGSDATUM"]).ToString("yyyyMMdd");
                    fZVESatz.Gueltigkeitsbeginn_Time = Convert.ToDateTime(data["EROEFFNUNGSDATUM"]).ToString("HHmmss");
                }
                fZVESatz.Aufloesungsdatum_I = ""; // 00000000
                fZVESatz.Aufloesungsdatum_L = 0;
                // Convert.ToChar needs a one-character value; both shown queries supply 'K'.
                fZVESatz.Kennzeichen_Person = Convert.ToChar(data["KZ_Person"]);
                // A DBNull name becomes an empty string through ToString, giving a length of 0.
                fZVESatz.Nachname_I = data["NAME"].ToString();
                fZVESatz.Nachname_L = fZVESatz.Nachname_I.Length;
                fZVESatz.Vorname_I = data["VORNAME"].ToString();
                fZVESatz.Vorname_L = fZVESatz.Vorname_I.Length;
                // A missing birth date is replaced by a fixed eight-character date, so
                // Geburtsdatum_L is 8 in both branches.
                if (data["GEBURTSDATUM"] != DBNull.Value && data["GEBURTSDATUM"].ToString().Length > 0)
                {
                    fZVESatz.Geburtsdatum_I = Convert.ToDateTime(data["GEBURTSDATUM"]).ToString("yyyyMMdd");
                }
                else
                {
                    fZVESatz.Geburtsdatum_I = "19000101";
                }
                fZVESatz.Geburtsdatum_L = fZVESatz.Geburtsdatum_I.Length;
                // Street and place are always exported empty with length 0, like the closing date
                // above.
                fZVESatz.Strasse_I = "";
                fZVESatz.Strasse_L = 0;
                fZVESatz.PLZ_Ort_I = "";
                fZVESatz.PLZ_Ort_L = 0;
                fZVESatz.Filler = "";
                return fZVESatz;
            }
            catch (Exception ex)
            {
                throw new Exception("Create_Satz:" + ex.Message);
            }
        }

        /// <summary>
        /// Zusammenbauen des Satzes
        /// </summary>
        public string Fill_Line(FB670 satz)
        {
            try
            {
                // Builds one line by walking FeldDefs in its enumeration order, so output
                // positions follow that order, and each appended value must be exactly its field
                // width for SetLengths to hit the right offsets. PadRight only pads: a value
                // longer than fds.Len is kept whole and pushes every later field right, e.g. a
                // 12-character surname in a 10-character field shifts all following fields by 2.
                string line = "";
                foreach (KeyValuePair<string, FeldDef> fd in satz.FeldDefs)
                {
                    FeldDef fds = fd.Value;
                    // Definitions whose names are 4, 5, 8, 11, 12, 15 or 16 characters long add
                    // nothing to the line. None of the names handled below has such a length
                    // (Satzlaenge is 10, BLZ 3, Kennzeichen_Person 18), so all of them pass.
                    if (fds.Name.Length != 11 && fds.Name.Length != 15 && fds.Name.Length != 12 && fds.Name.Length != 16 && fds.Name.Length != 5 && fds.Name.Length != 4 && fds.Name.Length != 8)
                    {
                        // Dispatch on the last character of the name: 'L' for binary length
                        // fields, 'I' for their values, 'e' for Satzlaenge, Waehrungscode and the
                        // two Gueltigkeitsbeginn fields, and everything else in the default
                        // branch. A name that matches no inner case appends nothing, which moves
                        // all later fields left.
                        switch (fds.Name.Substring(fds.Name.Length - 1))
                        {
                            case "L":
                                // Length fields get blanks as placeholders; SetLengths overwrites
                                // them with binary values after encoding, so they must stay
                                // exactly fds.Len wide.
                                line += "".PadRight(fds.Len);
                                break;
                            case "I":
                                switch (fds.Name)
                                {
                                    case "Nachname_I":
                                        line += satz.Nachname_I.PadRight(fds.Len);
                                        break;
                                    case "Vorname_I":
                                        line += satz.Vorname_I.PadRight(fds.Len);
                                        break;
                                    case "Strasse_I":
                                        line += "".PadRight(fds.Len);
                                        break;
                                    case "Geburtsdatum_I":
                                        line += satz.Geburtsdatum_I.PadRight(fds.Len);
                                        break;
                                    case "Kontonummer_I":
                                        line += satz.Kontonummer_I.PadRight(fds.Len);
                                        break;
                                    case "PLZ_Ort_I":
                                    case "Aufloesungsdatum_I":
                                        line += "".PadRight(fds.Len);
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            case "e":
                                switch (fds.Name)
                                {
                                    case "Satzlaenge":
                                    case "Waehrungscode":
                                        // Satzlaenge is blanked here like the other placeholders;
                                        // SetLengths writes its four bytes at offset 0 afterwards.
                                        line += "".PadRight(fds.Len);
                                        break;
                                    case "Gueltigkeitsbeginn_Date":
                                        line += satz.Gueltigkeitsbeginn_Date.PadRight(fds.Len);
                                        break;
                                    case "Gueltigkeitsbeginn_Time":
                                        line += satz.Gueltigkeitsbeginn_Time.PadRight(fds.Len);
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            default:
                                switch (fds.Name)
                                {
                                    case "Datensatz_Typ":
                                        // Single-character fields are appended as one character
                                        // regardless of fds.Len, so they stay aligned only while
                                        // their defined length is 1.
                                        line = string.Concat(line, satz.Datensatz_Typ);
                                        break;
                                    case "Kodierung":
                                        line = string.Concat(line, satz.Kodierung);
                                        break;
                                    case "Kennzeichen_Person":
                                        line = string.Concat(line, satz.Kennzeichen_Person);
                                        break;
                                    case "Satzart":
                                        line = string.Concat(line, satz.Satzart);
                                        break;
                                    case "Produktmerkmal":
                                    case "Referenznummer":
                                    case "Filler":
                                        line += "".PadRight(fds.Len);
                                        break;
                                    case "BLZ":
                                        // Reads the global BLZ again rather than satz.BLZ.
                                        line = line + CU_GV.KundenBLZ.PadRight(fds.Len);
                                        break;
                                    case "Einrichtungsdatum":
                                        line = line + satz.Einrichtungsdatum.PadRight(fds.Len);
                                        break;
                                    default:
                                        break;
                                }
                                break;
                        }
                    }
                }
                return line;
            }
            catch (Exception ex)
            {
                throw new Exception("Fill_Line:" + ex.Message);
            }
        }

        /// <summary>
        /// convert to big-endian
        /// </summary>
        public static byte[] Int2(Int16 val)
        {
            // GetBytes returns the machine's byte order; reversing on little-endian hardware makes
            // the result big-endian everywhere, e.g. 22 becomes the bytes 0x00 0x16.
            var data = BitConverter.GetBytes(val); ;
            if (BitConverter.IsLittleEndian)
                Array.Reverse(data);
            return data;
        }

        /// <summary>
        /// convert to big-endian
        /// </summary>
        public static byte[] Int4(Int32 val)
        {
            // Same for four bytes: 670 becomes 0x00 0x00 0x02 0x9E.
            var data = BitConverter.GetBytes(val);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(data);
            return data;
        }

        /// <summary>
        /// Längenfelder mit Feldlänge und Wert laden
        /// </summary>
        public void SetLengths(FB670 satz, byte[] bytes)
        {
            // Must run on the already encoded bytes, after Fill_Line, because it overwrites the
            // blank placeholders in place at each field's Offset. Lengths are cast to Int16, so a
            // value above 32767 wraps to a negative number. An Offset too close to the end of the
            // array makes CopyTo throw, reported with a 'SetLengths:' prefix.
            try
            {
                // 4 Byte - Satzlaenge
                Int4(satz.Satzlaenge).CopyTo(bytes, 0);
                // 2 Byte - Kontonummer_L
                byte[] val = Int2((Int16)satz.Kontonummer_L);
                val.CopyTo(bytes, satz.FeldDefs["Kontonummer_L"].Offset);
                val = Int2((Int16)satz.Aufloesungsdatum_L);
                val.CopyTo(bytes, satz.FeldDefs["Aufloesungsdatum_L"].Offset);
                val = Int2((Int16)satz.Nachname_L);
                val.CopyTo(bytes, satz.FeldDefs["Nachname_L"].Offset);
                val = Int2((Int16)satz.Vorname_L);
                val.CopyTo(bytes, satz.FeldDefs["Vorname_L"].Offset);
                val = Int2((Int16)satz.Geburtsdatum_L);
                val.CopyTo(bytes, satz.FeldDefs["Geburtsdatum_L"].Offset);
                val = Int2((Int16)satz.Strasse_L);
                val.CopyTo(bytes, satz.FeldDefs["Strasse_L"].Offset);
                val = Int2((Int16)satz.PLZ_Ort_L);
                val.CopyTo(bytes, satz.FeldDefs["PLZ_Ort_L"].Offset);
            }
            catch (Exception ex)
            {
                throw new Exception("SetLengths:" + ex.Message);
            }
        }

        /// <summary>
        /// DD pro 670; CP24c
        /// </summary>
        public byte[] Create_File(List<FB670> saetze)
        {
            try
            {
                // An empty list makes saetze[0] throw, which is reported with a 'Fill_File:'
                // prefix.
                int fzveFileLen = saetze[0].Satzlaenge;
                int offset = 0;
                int count = 0;
                // Datei vorbereiten und mit den Daten aus den Sätzen alle Felder füllen
                byte[] fileData = new byte[saetze.Count * 670];
                foreach (FB670 satz in saetze)
                {
                    count++;
                    // count is raised before the check, so with MaxSaetze 3 the fourth record ends
                    // the loop and only three lines are written; 0 never stops it.
                    if (this.m_MaxSaetze > 0 && count > this.m_MaxSaetze) break;
                    string line = Fill_Line(satz);
                    // compute encodings
                    Encoding sourceEncoding = System.Text.Encoding.Default;
                    // The line becomes bytes in the platform default encoding and is then
                    // converted into the target encoding, so the bytes patched and copied below
                    // are already in the file's code page.
                    byte[] sourceBytes = sourceEncoding.GetBytes(line);
                    Encoding targetEncoding = this.m_FileEncoding;
                    byte[] targetBytes = System.Text.Encoding.Convert(sourceEncoding, targetEncoding, sourceBytes);
                    // Length fields are patched into this record's bytes before they are copied
                    // into fileData.
                    SetLengths(satz, targetBytes);
                    int len = targetBytes.Length;
                    if (fileData.Length < (offset + len))
                    {
                        Array.Resize(ref fileData, fileData.Length + len);
                    }
                    // Records are placed end to end with no separator; offset is the running byte
                    // total.
                    targetBytes.CopyTo(fileData, offset);
                    offset += len;
                }
                return fileData;
            }
            catch (Exception ex)
            {
                throw new Exception("Fill_File:" + ex.Message);
            }
        }

        /// <summary>
        /// Die View deklarieren
        /// </summary>
        /// <returns>den Querystring an Paradox</returns>
        private string Query()
        {
            // An empty BLZ stops the export before any database access.
            string BLZ = CU_GV.KundenBLZ;
            if (BLZ.Length == 0)
            {
                throw new Exception("Die Bankleitzahl in den Einstellungen der Anwendung ist nicht gesetzt!");
            }
            // Doubling single quotes keeps a quote inside the BLZ from ending the SQL string
            // literal it is placed in.
            string blzSql = BLZ.Replace("'", "''");
            string query1 = @"select T_KONTEN.KONTO_ID,T_KONTEN.{0},T_KONTEN.KONTONR,T_KONTEN.IBAN,T_KONTEN.MieterNr,T_KONTEN.EROEFFNUNGSDATUM,
T_PERSONEN.NAME,T_PERSONEN.VORNAME,T_PERSONEN.GEBURTSDATUM,'K' AS KZ_Person,'{1}' AS BLZ 
FROM T_KONTEN INNER JOIN T_PERSONEN ON T_KONTEN.{0}=T_PERSONEN.PERSON_ID INNER JOIN T_GPV_STD ON T_KONTEN.GPV_ID=T_GPV_STD.GPV_ID
WHERE (T_KONTEN.StatusClosed=0)";
            // {0} appears twice, in the select list and in the join, so each of the four parts
            // reads one person column and joins it to T_PERSONEN. UNION takes its column names
            // from the first part, so the person column is always called PERSON_ID. The join to
            // T_GPV_STD keeps only accounts with a matching GPV_ID, and each account yields one
            // row per distinct linked person, up to four.
            string eins = string.Format(query1, "PERSON_ID", blzSql);
            string zwei = string.Format(query1, "PERSON_ID2", blzSql);
            string drei = string.Format(query1, "PERSON_ID3", blzSql);
            string vier = string.Format(query1, "PERSON_ID4", blzSql);
            string query = eins + "\n" + "UNION"
                + " " + zwei + "\n" + "UNION"
                + " " + drei + "\n" + "UNION"
                + " " + vier + "\n" + "ORDER BY KONTO_ID";
            return query;
        }

        /// <summary>
        /// DD pro 670; CP24c
        /// </summary>
        public bool Export(string fullpath, Encoding encoding, bool mit_A, bool mit_E)
        {
            try
            {
                // Daten aus der DB laden und konvertieren
                DataTable dt = GetKonten(this.Query());
                // Kompilieren beginnen
                FileEncoding = encoding;
                // Export always writes every record: MaxSaetze is reset to 0, and FileEncoding
                // takes the caller's encoding, which is also handed to the A and E records.
                MaxSaetze = 0;

                // Records are appended to whatever an earlier call left in the list, and both
                // Create_File and the E record count use the whole list.
                Fill_Saetze(dt);
                byte[] arrASatz = null;
                if (mit_A)
                    arrASatz = new ASatz().CreateSatz(encoding);
                byte[] arrSaetze = this.Create_File(this.Saetze);
                byte[] arrESatz = null;
                if (mit_E)
                {
                    // Die Summe der Konten berechnen
                    var sum = this.Saetze.Count;
                    string text = "Test";
                    // The E record gets the number of records in the list together with the fixed
                    // text above.
                    arrESatz = new ESatz().CreateSatz(encoding, sum, text);
                }

                // The statistics controller is switched to the export report mode before the file
                // is written, so the mode is set even when writing then fails.
                CCtrlStatistik.getInstance.myReportMode = ReportMode.RM_P24cExport;
                // FileMode.Create replaces any existing file at fullpath; the A record, the
                // account records and the E record are written in that order.
                try
                {
                    //Datei erstellen
                    FileStream fs = new FileStream(fullpath, FileMode.Create, FileAccess.Write);
                    // Die Array mit dem Kopfsatz in die FZVE-Datei kopieren
                    if (mit_A && arrASatz != null)
                    {
                        fs.Write(arrASatz, 0, arrASatz.Length);
                    }
                    fs.Write(arrSaetze, 0, arrSaetze.Length);
                    // Die Array mit dem Endsatz in die FZVE-Datei kopieren
                    if (mit_E && arrESatz != null)
                    {
                        fs.Write(arrESatz, 0, arrESatz.Length);
                    }
                    // Den FileSteam sichern und schliessen
                    fs.Flush();
                    fs.Close();
                    return true;
                }
                // IOException -> include ex
                catch (IOException ex)
                {
                    // I/O errors get a message saying the file could not be created, and other
                    // errors one saying saving failed; both keep the original text after a line
                    // break.
                    throw new IOException("Die Datei konnte nicht erstellt werden!\r\n" + ex.Message);
                }
                catch (Exception ex)
                {
                    throw new Exception("Beim Speichern ist ein Fehler aufgetreten\r\n" + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Rebuilds the caught exception as a plain Exception with the same message and
                // that exception's own inner exception, so callers cannot tell an IOException
                // apart by type.
                throw new Exception(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Uses the same query and records as Export but writes them as text columns, with no
        /// encoding conversion, no binary lengths and no A or E records.
        /// </summary>
        public bool ExportCSV(string fullpath)
        {
            try
            {
                // Daten aus der DB laden und konvertieren
                System.Data.DataTable dt = GetKonten(this.Query());
                Fill_Saetze(dt);
                // With no records nothing is written, yet the method still returns true.
                if (this.m_Saetze.Count > 0)
                {
                    System.Data.DataTable dtP24c = SetCSVColumns();
                    foreach (FB670 p24 in this.m_Saetze)
                    {
                        DataRow dr = dtP24c.NewRow();
                        // Each record fills one new row through Fill_Row, and rows are added in
                        // list order.
                        dtP24c.Rows.Add(Fill_Row(p24, dr));
                    }
                    CU_DB2CSV c_Csv = new CU_DB2CSV();
                    c_Csv.WriteDataTable2Csv(fullpath, dtP24c, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex.InnerException);
            }
        }

        private DataTable SetCSVColumns()
        {
            // Column names equal the FeldDef names, because Fill_Row indexes the row by fds.Name;
            // adding a column by name alone creates a string column.
            return new DataTable()
            {
                Columns = { "Satzlaenge", "Satzart", "Datensatz_Typ", "Kodierung", "Kontonummer_L", "Kontonummer_I", "Waehrungscode", "BLZ", "Produktmerkmal", "Referenznummer", "Einrichtungsdatum", "Gueltigkeitsbeginn_Date", "Gueltigkeitsbeginn_Time", "Aufloesungsdatum_L", "Aufloesungsdatum_I", "Kennzeichen_Person", "Nachname_L", "Nachname_I", "Vorname_L", "Vorname_I", "Geburtsdatum_L", "Geburtsdatum_I", "Strasse_L", "Strasse_I", "PLZ_Ort_L", "PLZ_Ort_I", "Filler"
    }

            };
        }

        /// <summary>
        /// Zusammenbauen des Satzes
        /// </summary>

        private DataRow Fill_Row(FB670 satz, DataRow dr)
        {
            // Uses the same name filter as Fill_Line plus length 6, which excludes Filler. Length
            // fields, Waehrungscode, street, place, closing date, Produktmerkmal and
            // Referenznummer are never set, so those columns stay DBNull. Satzlaenge is stored as
            // its decimal text, which is 0 for records from Create_Satz.
            try
            {
                foreach (KeyValuePair<string, FeldDef> fd in satz.FeldDefs)
                {
                    FeldDef fds = fd.Value;
                    if (fds.Name.Length != 11 && fds.Name.Length != 15 && fds.Name.Length != 12 && fds.Name.Length != 16 && fds.Name.Length != 5 && fds.Name.Length != 6 && fds.Name.Length != 4 && fds.Name.Length != 8)
                    {
                        switch (fds.Name.Substring(fds.Name.Length - 1))
                        {
                            case "L":
                                break;
                            case "I":
                                switch (fds.Name)
                                {
                                    case "Nachname_I":
                                        dr[fds.Name] = satz.Nachname_I;
                                        break;
                                    case "Vorname_I":
                                        dr[fds.Name] = satz.Vorname_I;
                                        break;
                                    case "Strasse_I":
                                        break;
                                    case "Geburtsdatum_I":
                                        dr[fds.Name] = satz.Geburtsdatum_I;
                                        break;
                                    case "Kontonummer_I":
                                        dr[fds.Name] = satz.Kontonummer_I;
                                        break;
                                    case "PLZ_Ort_I":
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            case "e":
                                switch (fds.Name)
                                {
                                    case "Satzlaenge":
                                        dr[fds.Name] = satz.Satzlaenge.ToString();
                                        break;
                                    case "Gueltigkeitsbeginn_Date":
                                        dr[fds.Name] = satz.Gueltigkeitsbeginn_Date;
                                        break;
                                    case "Gueltigkeitsbeginn_Time":
                                        dr[fds.Name] = satz.Gueltigkeitsbeginn_Time;
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            default:
                                switch (fds.Name)
                                {
                                    case "Datensatz_Typ":
                                        dr[fds.Name] = satz.Datensatz_Typ;
                                        break;
                                    case "Kodierung":
                                        dr[fds.Name] = satz.Kodierung;
                                        break;
                                    case "Kennzeichen_Person":
                                        dr[fds.Name] = satz.Kennzeichen_Person;
                                        break;
                                    case "Satzart":
                                        dr[fds.Name] = satz.Satzart;
                                        break;
                                    case "Produktmerkmal":
                                    case "Referenznummer":
                                        break;
                                    case "BLZ":
                                        dr[fds.Name] = CU_GV.KundenBLZ;
                                        break;
                                    case "Einrichtungsdatum":
                                        dr[fds.Name] = satz.Einrichtungsdatum;
                                        break;
                                    default:
                                        break;
                                }
                                break;
                        }
                    }
                }
                return dr;
            }
            catch (Exception ex)
            {
                throw new Exception("Fill_Row:" + ex.Message);
            }
        }



        #endregion Public Methoden
    }
}
