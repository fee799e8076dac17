// Replacement of the maker's framework (ZenmeVio), written for this project: the base of the ELMA export file builders (KiStAM, AEOI, FSAK).
using System;
using System.Data;
using System.IO;
using System.Xml;

namespace ZenmeVio
{
    /// <summary>
    /// What the files for the BZSt (ELMA procedure) have in common: the sender's data, the file number
    /// and where the file goes. The builders (C_KiStA, C_Aeoi, C_FSAK) derive from it.
    /// </summary>
    public abstract class C_ElmaBase
    {
        /// <summary>File format. xml/ascii are the AEOI names of XML and the text (CSV) format.</summary>
        public enum DateiTyp
        {
            XML = 0,
            CSV = 1,
            IAF = 2,
            xml = XML,
            ascii = CSV,
        }

        /// <summary>Where a text (CSV) file is delivered: by ELMA upload, or through the BZSt online portal (header line at the top).</summary>
        public enum DateiZiel
        {
            ELMA = 0,
            BZStOnline = 1,
        }

        public DateiTyp Dateityp { get; set; }
        public string OutPath { get; set; } = string.Empty;
        /// <summary>The file name the builder gave the current file.</summary>
        public string Filename { get; protected set; } = string.Empty;
        /// <summary>The running file number (LfdNr), zero-padded.</summary>
        public string DateiID { get; set; } = string.Empty;
        public bool IsProduktionslauf { get; set; }
        public string AuthSteuerNr { get; set; } = string.Empty;
        public string AccountID { get; set; } = string.Empty;
        public string KundeneigeneID { get; set; } = string.Empty;
        public string OrdBegriff { get; set; } = string.Empty;
        public string Institut { get; set; } = string.Empty;
        public string ZulassungsNr { get; set; } = string.Empty;
        public string Dienstleister { get; set; } = string.Empty;
        public string ZulassungsNr_DL { get; set; } = string.Empty;

        /// <summary>The highest file number (column LfdNr) used so far in the given file table (T_KISTAM_FIL, T_FSAK_FIL, T_AEOI_FIL); 0 when none.</summary>
        public static int MaxAbfrageNr(string tabelle)
        {
            // LfdNr is text, zero-padded to different widths (6 or 9 digits), so the numbers are compared here.
            int max = 0;
            DataTable dt = CU_DBAccess.getInstance.DBRead(string.Format("SELECT LfdNr FROM {0}", tabelle));
            foreach (DataRow dr in dt.Rows)
            {
                int nr;
                if (dr["LfdNr"] != DBNull.Value && int.TryParse(dr["LfdNr"].ToString().Trim(), out nr) && nr > max)
                    max = nr;
            }
            return max;
        }

        /// <summary>
        /// Throws "&lt;verfahren&gt;: Es fehlen Angaben:" with a line for each missing value: the output folder (must exist),
        /// AuthSteuerNr, AccountID, Institut, DateiID. nachAccount and amEnde are the builder's own missing values
        /// (each led by "\n"), listed after AccountID and at the end.
        /// </summary>
        protected void CheckAngaben(string verfahren, string nachAccount = "", string amEnde = "")
        {
            string fehlt = "";
            if (string.IsNullOrEmpty(OutPath) || !Directory.Exists(OutPath)) fehlt += "\nAusgabeverzeichnis";
            if (string.IsNullOrEmpty(AuthSteuerNr)) fehlt += "\nBZSt-Steuernummer";
            if (string.IsNullOrEmpty(AccountID)) fehlt += "\nBZSt-Account-ID";
            fehlt += nachAccount;
            if (string.IsNullOrEmpty(Institut)) fehlt += "\nName des Instituts";
            if (string.IsNullOrEmpty(DateiID)) fehlt += "\nDatei-ID";
            fehlt += amEnde;
            if (fehlt.Length > 0)
                throw new Exception(verfahren + ": Es fehlen Angaben:" + fehlt);
        }

        /// <summary>The file name &lt;art&gt;_&lt;AuthSteuerNr without / and blanks&gt;_&lt;AccountID&gt;_&lt;DateiID&gt;.&lt;ext&gt;.</summary>
        protected string MakeFilename(string art, string ext)
        {
            return string.Format("{0}_{1}_{2}_{3}.{4}", art, Clean(AuthSteuerNr), AccountID, DateiID, ext);
        }

        public void SaveDocument(XmlDocument xdoc)
        {
            xdoc.Save(Path.Combine(OutPath, Filename));
        }

        public void SaveDocument(string content)
        {
            File.WriteAllText(Path.Combine(OutPath, Filename), content);
        }

        /// <summary>Writes the error list as CSV next to the file (&lt;name&gt;_Fehler.csv).</summary>
        public void SaveErrors(DataTable errors)
        {
            string path = Path.Combine(OutPath, Path.GetFileNameWithoutExtension(Filename) + "_Fehler.csv");
            new CU_DB2CSV().WriteDataTable2Csv(path, errors, true);
        }

        #region helpers of the builders

        /// <summary>The Institut element (Name, ZulassungsNr) and, when there is one, the Dienstleister element of an ELMA header.</summary>
        protected void AddInstitut(XmlElement kopf, string prefix, string ns)
        {
            XmlElement inst = Add(kopf, prefix, "Institut", ns, null);
            Add(inst, prefix, "Name", ns, Institut);
            Add(inst, prefix, "ZulassungsNr", ns, ZulassungsNr);
            if (!string.IsNullOrEmpty(Dienstleister))
            {
                XmlElement dl = Add(kopf, prefix, "Dienstleister", ns, null);
                Add(dl, prefix, "Name", ns, Dienstleister);
                Add(dl, prefix, "ZulassungsNr", ns, ZulassungsNr_DL);
            }
        }

        /// <summary>Appends a new element (prefix "" for none) with the text (null: none) to parent.</summary>
        protected static XmlElement Add(XmlNode parent, string prefix, string name, string ns, string text)
        {
            XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
            XmlElement e = doc.CreateElement(prefix, name, ns);
            if (text != null)
                e.InnerText = text;
            parent.AppendChild(e);
            return e;
        }

        protected static XmlDocument Load(string path)
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(path);
            return xdoc;
        }

        /// <summary>The trimmed text of the node at xpath; "" when there is none.</summary>
        protected static string Text(XmlNode n, string xpath)
        {
            XmlNode x = n.SelectSingleNode(xpath);
            return x == null ? "" : x.InnerText.Trim();
        }

        /// <summary>A line of fields joined by ";" (";" in a field becomes ","); inQuotes: every field in quotation marks.</summary>
        protected static string CsvZeile(bool inQuotes, params string[] felder)
        {
            for (int i = 0; i < felder.Length; i++)
            {
                string f = (felder[i] ?? "").Replace(";", ",");
                felder[i] = inQuotes ? "\"" + f.Replace("\"", "\"\"") + "\"" : f;
            }
            return string.Join(";", felder);
        }

        protected static string Clean(string s)
        {
            return (s ?? "").Replace("/", "").Replace(" ", "");
        }

        /// <summary>The trimmed text of a column; "" when the column is missing or DBNull.</summary>
        protected static string Val(DataRow r, string col)
        {
            if (!r.Table.Columns.Contains(col) || r[col] == DBNull.Value)
                return "";
            return r[col].ToString().Trim();
        }

        protected static decimal Dec(DataRow r, string col)
        {
            return Val(r, col).Length > 0 ? Convert.ToDecimal(r[col]) : 0m;
        }

        /// <summary>A date column in the given format; "" when empty.</summary>
        protected static string Datum(DataRow r, string col, string format)
        {
            return Val(r, col).Length > 0 ? Convert.ToDateTime(r[col]).ToString(format) : "";
        }

        /// <summary>A flag column: true for 1 or true.</summary>
        protected static bool Flag(DataRow r, string col)
        {
            string a = Val(r, col);
            return a == "1" || a.ToLower() == "true";
        }

        #endregion
    }
}
