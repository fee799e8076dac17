using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Xml;
using ZenmeVio;

namespace SBUL_BusinessLogic
{
    /// <summary>
    /// KiStAM requests to the BZSt (church-tax deduction feature): the request file in XML or CSV, and the import of
    /// the BZSt reply (Antwort, file name with "_KISTARM.") or error feedback file.
    /// The Ordnungskriterium of each request is the PERSON_ID, so a reply names the person; the reply also carries the
    /// request's DatensatzUUID (T_KISTAM_EXP.UUID).
    /// </summary>
    public class C_KiStA : C_ElmaBase
    {
        public const string NS_KISTAM = "urn:bzst:elma:kistam";

        /// <summary>Art of the request (T_KISTAM_EXP.AnfrageArt): Status1 = Art 2 (IdNr known, asks KiStAM),
        /// Status2 = Art 3 (no IdNr: asks IdNr and KiStAM by name, birth date and address).</summary>
        public enum Anfrageart
        {
            Status1 = 2,
            Status2 = 3,
        }

        /// <summary>Reason of the request ("Grund der Anfrage"): the yearly regular query or an event query.</summary>
        public enum Anlassgrund
        {
            Regelanfrage = 0,
            Begruendung_Geschaeftsbeziehung = 1,
            Auf_Veranlassung_Kunde = 2,
        }

        /// <summary>Texts of the reply return codes (unknown codes give a text with the code).</summary>
        public class RetCodes
        {
            private readonly Dictionary<string, string> m_Texte = new Dictionary<string, string>
            {
                { "-1", "Noch keine Antwort" },
                { "0", "Verarbeitung ohne Fehler" },
                { "1", "Identifikationsnummer unbekannt" },
                { "2", "Person nicht eindeutig ermittelbar" },
                { "3", "Person nicht ermittelbar" },
                { "4", "Identifikationsnummer und Geburtsdatum passen nicht zusammen" },
                { "5", "Sperrvermerk (Widerspruch gegen den Datenabruf)" },
                { "9", "Anfrage fehlerhaft" },
            };

            public string this[string code]
            {
                get
                {
                    string text;
                    return m_Texte.TryGetValue((code ?? "").Trim(), out text) ? text : "Unbekannter Rückgabewert " + code;
                }
            }
        }

        public static RetCodes ARetCode { get; } = new RetCodes();

        /// <summary>CSV: every field in quotation marks.</summary>
        public bool bAZ { get; set; }

        public void CheckBasics()
        {
            CheckAngaben("KiStAM");
        }

        #region Export CSV

        /// <summary>
        /// Starts a CSV file: sets Filename and gives the file's UUID. The content starts empty: the caller writes
        /// the version lines and the header, and each record begins with a line break.
        /// </summary>
        public string CreateEnvelope(DateiZiel ziel, Anfrageart art, out string uuid)
        {
            uuid = Guid.NewGuid().ToString();
            Filename = MakeFilename(ziel == DateiZiel.BZStOnline ? "KISTAM_ONLINE" : "KISTAM", "csv");
            return "";
        }

        /// <summary>CSV record Art 2: Ordnungskriterium;Anfragedatum;Grund der Anfrage;Identifikationsnummer;Geburtsdatum.</summary>
        public string Create_Anfrageart_2(DateiZiel ziel, DataRow dr, out string uuid, Anlassgrund grund)
        {
            string idnr = CheckIdNr(dr);
            uuid = Guid.NewGuid().ToString();
            return "\n" + CsvZeile(bAZ, Val(dr, "PERSON_ID"), CU_GV.Today.ToString("dd.MM.yyyy"), ((int)grund).ToString(), idnr, Datum(dr, "GEBURTSDATUM", "dd.MM.yyyy"));
        }

        /// <summary>CSV record Art 3 (17 fields, from Ordnungskriterium to Staat).</summary>
        public string Create_Anfrageart_3(DateiZiel ziel, DataRow dr, out string uuid, Anlassgrund grund)
        {
            CheckArt3(dr);
            uuid = Guid.NewGuid().ToString();
            bool ausland = Flag(dr, "AuslandsAdresse");
            return "\n" + CsvZeile(bAZ, Val(dr, "PERSON_ID"), CU_GV.Today.ToString("dd.MM.yyyy"), ((int)grund).ToString(),
                "", Val(dr, "NAME"), Val(dr, "VORNAME"), "", Val(dr, "NAMENSERW"),
                Datum(dr, "GEBURTSDATUM", "dd.MM.yyyy"), ausland ? "A" : "I", ausland ? Val(dr, "AdrZusatz") : "",
                Val(dr, "Strasse"), Val(dr, "HausNr"), Val(dr, "HausNr_Zusatz"),
                Val(dr, "POSTLEITZAHL"), Val(dr, "ORT"), ausland ? Val(dr, "LAND") : "");
        }

        #endregion

        #region Export XML

        /// <summary>
        /// New XML request document with the ELMA header; list is the element Anfragen the requests go into,
        /// uuid the file's UUID. test marks the file for the BZSt test server.
        /// </summary>
        public XmlDocument CreateEnvelope(Anfrageart art, out XmlNode list, out string uuid, bool test)
        {
            uuid = Guid.NewGuid().ToString();
            Filename = MakeFilename("KISTAM", "xml");
            XmlDocument xdoc = new XmlDocument();
            xdoc.AppendChild(xdoc.CreateXmlDeclaration("1.0", "UTF-8", null));
            XmlElement root = xdoc.CreateElement("KiStAM_Anfrage", NS_KISTAM);
            root.SetAttribute("version", "2.3.0");
            xdoc.AppendChild(root);
            XmlElement kopf = Add(root, "Kopf", null);
            Add(kopf, "AuthSteuernummer", AuthSteuerNr);
            Add(kopf, "AccountID", AccountID);
            Add(kopf, "DateiID", DateiID);
            Add(kopf, "UUID", uuid);
            Add(kopf, "KundeneigeneID", KundeneigeneID);
            Add(kopf, "Ordnungsbegriff", OrdBegriff);
            Add(kopf, "Erstellungszeitpunkt", CU_GV.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
            Add(kopf, "Produktionslauf", IsProduktionslauf ? "true" : "false");
            Add(kopf, "Testmerker", test ? "true" : "false");
            Add(kopf, "Anfrageart", ((int)art).ToString());
            AddInstitut(kopf, "", NS_KISTAM);
            list = Add(root, "Anfragen", null);
            return xdoc;
        }

        /// <summary>Request Art 2 (IdNr known). Throws when the IdNr is not 11 digits.</summary>
        public XmlNode Create_Anfrageart_2(XmlDocument xdoc, DataRow dr, out string uuid, Anlassgrund grund)
        {
            string idnr = CheckIdNr(dr);
            uuid = Guid.NewGuid().ToString();
            XmlElement a = NewAnfrage(xdoc, dr, uuid, Anfrageart.Status1, grund);
            Add(a, "IdNr", idnr);
            string geb = Datum(dr, "GEBURTSDATUM", "yyyy-MM-dd");
            if (geb.Length > 0)
                Add(a, "Geburtsdatum", geb);
            return a;
        }

        /// <summary>Request Art 3 (no IdNr): name, birth date and address. Throws when name, birth date or place are missing.</summary>
        public XmlNode Create_Anfrageart_3(XmlDocument xdoc, DataRow dr, out string uuid, Anlassgrund grund)
        {
            CheckArt3(dr);
            uuid = Guid.NewGuid().ToString();
            XmlElement a = NewAnfrage(xdoc, dr, uuid, Anfrageart.Status2, grund);
            Add(a, "Name", Val(dr, "NAME"));
            Add(a, "Vorname", Val(dr, "VORNAME"));
            Add(a, "Namenszusatz", Val(dr, "NAMENSERW"));
            Add(a, "Geburtsdatum", Datum(dr, "GEBURTSDATUM", "yyyy-MM-dd"));
            bool ausland = Flag(dr, "AuslandsAdresse");
            XmlElement adr = Add(a, "Adresse", null);
            Add(adr, "Adressart", ausland ? "A" : "I");
            Add(adr, "Strasse", Val(dr, "Strasse"));
            Add(adr, "Hausnummer", Val(dr, "HausNr"));
            Add(adr, "Zusatz", Val(dr, "HausNr_Zusatz"));
            Add(adr, "Postleitzahl", Val(dr, "POSTLEITZAHL"));
            Add(adr, "Ort", Val(dr, "ORT"));
            if (ausland)
            {
                Add(adr, "Auslandsadressergaenzung", Val(dr, "AdrZusatz"));
                Add(adr, "Staat", Val(dr, "LAND"));
            }
            return a;
        }

        #endregion

        #region Import

        /// <summary>
        /// Reads a reply or feedback file. Reply (root KiStAM_Antwort): one row per Antwort with the columns
        /// PERSON_ID, ReturnCode, IDNr, AnlassDatum, KiStAM, KiStSatz, UUID, AnfrageArt (AnlassDatum DBNull for regular queries).
        /// Feedback (root KiStAM_Feedback): one row per error, with DatensatzUUID and Fehlertext ("code text") for errors
        /// in a record, else Fehlercode, Fehlertext for errors of the whole file.
        /// </summary>
        public DataTable Import_XML(string path)
        {
            XmlDocument xdoc = Load(path);
            XmlElement root = xdoc.DocumentElement;
            DataTable dt = new DataTable();
            if (root.LocalName == "KiStAM_Antwort")
            {
                Filename = Text(root, "*[local-name()='Kopf']/*[local-name()='Dateiname']");
                DateiID = Text(root, "*[local-name()='Kopf']/*[local-name()='DateiID']");
                dt.Columns.Add("PERSON_ID");
                dt.Columns.Add("ReturnCode");
                dt.Columns.Add("IDNr");
                dt.Columns.Add("AnlassDatum", typeof(DateTime));
                dt.Columns.Add("KiStAM");
                dt.Columns.Add("KiStSatz");
                dt.Columns.Add("UUID");
                dt.Columns.Add("AnfrageArt");
                foreach (XmlNode a in root.SelectNodes("//*[local-name()='Antwort']"))
                {
                    DataRow r = dt.NewRow();
                    r["PERSON_ID"] = Text(a, "*[local-name()='Ordnungskriterium']");
                    r["ReturnCode"] = Text(a, "*[local-name()='ReturnCode']");
                    r["IDNr"] = Text(a, "*[local-name()='IdNr']");
                    string anlass = Text(a, "*[local-name()='AnlassDatum']");
                    r["AnlassDatum"] = anlass.Length > 0 ? (object)DateTime.Parse(anlass, CultureInfo.InvariantCulture) : DBNull.Value;
                    r["KiStAM"] = Text(a, "*[local-name()='KiStAM']");
                    string satz = Text(a, "*[local-name()='KiStSatz']");
                    // given without trailing zeros, so that CCtrlKista's parsing reads 9 as 9 in every culture
                    r["KiStSatz"] = satz.Length > 0 ? decimal.Parse(satz.Replace(',', '.'), CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.InvariantCulture) : "";
                    r["UUID"] = Text(a, "*[local-name()='DatensatzUUID']");
                    r["AnfrageArt"] = Text(a, "*[local-name()='Anfrageart']");
                    dt.Rows.Add(r);
                }
                return dt;
            }
            if (root.LocalName == "KiStAM_Feedback")
            {
                XmlNodeList fehler = root.SelectNodes("//*[local-name()='Fehler']");
                bool mitSatz = root.SelectSingleNode("//*[local-name()='Fehler']/*[local-name()='DatensatzUUID']") != null;
                dt.Columns.Add(mitSatz ? "DatensatzUUID" : "Fehlercode");
                dt.Columns.Add("Fehlertext");
                foreach (XmlNode f in fehler)
                {
                    if (mitSatz)
                        dt.Rows.Add(Text(f, "*[local-name()='DatensatzUUID']"), Text(f, "*[local-name()='Code']") + " " + Text(f, "*[local-name()='Text']"));
                    else
                        dt.Rows.Add(Text(f, "*[local-name()='Code']"), Text(f, "*[local-name()='Text']"));
                }
                return dt;
            }
            throw new Exception("Die Datei ist keine KiStAM-Antwort- oder Feedbackdatei: " + Path.GetFileName(path));
        }

        /// <summary>True when the file is a KiStAM reply (root KiStAM_Antwort).</summary>
        public bool Import_XML_CheckAntwort(string path)
        {
            return Load(path).DocumentElement.LocalName == "KiStAM_Antwort";
        }

        /// <summary>
        /// For a feedback file (root KiStAM_Feedback) the values of its Kopf (DateiID, UUID, Status, Text …) by element name,
        /// plus "Anzahl" = number of errors; null for any other file.
        /// </summary>
        public Dictionary<string, string> Import_XML_CheckFeedback(string path)
        {
            XmlElement root = Load(path).DocumentElement;
            if (root.LocalName != "KiStAM_Feedback")
                return null;
            Dictionary<string, string> info = new Dictionary<string, string>();
            XmlNode kopf = root.SelectSingleNode("*[local-name()='Kopf']");
            if (kopf != null)
                foreach (XmlNode n in kopf.ChildNodes)
                    if (n.NodeType == XmlNodeType.Element)
                        info[n.LocalName] = n.InnerText.Trim();
            info["Anzahl"] = root.SelectNodes("//*[local-name()='Fehler']").Count.ToString();
            return info;
        }

        #endregion

        #region helpers

        private XmlElement NewAnfrage(XmlDocument xdoc, DataRow dr, string uuid, Anfrageart art, Anlassgrund grund)
        {
            XmlElement a = xdoc.CreateElement("Anfrage", NS_KISTAM);
            Add(a, "DatensatzUUID", uuid);
            Add(a, "Ordnungskriterium", Val(dr, "PERSON_ID"));
            Add(a, "Anfrageart", ((int)art).ToString());
            Add(a, "Anfragedatum", CU_GV.Today.ToString("yyyy-MM-dd"));
            Add(a, "Grund", ((int)grund).ToString());
            return a;
        }

        private static string CheckIdNr(DataRow dr)
        {
            string idnr = Val(dr, "Steuer_IdNr");
            if (idnr.Length != 11)
                throw new Exception("Keine gültige Steuer-IdNr (11 Stellen)");
            return idnr;
        }

        private static void CheckArt3(DataRow dr)
        {
            if (Val(dr, "NAME").Length == 0) throw new Exception("Kein Name");
            if (Val(dr, "GEBURTSDATUM").Length == 0) throw new Exception("Kein Geburtsdatum");
            if (Val(dr, "ORT").Length == 0) throw new Exception("Kein Ort");
        }

        private static XmlElement Add(XmlNode parent, string name, string text)
        {
            return Add(parent, "", name, NS_KISTAM, text);
        }

        #endregion
    }
}
