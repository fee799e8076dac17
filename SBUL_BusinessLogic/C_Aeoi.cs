using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Xml;
using ZenmeVio;

namespace SBUL_BusinessLogic
{
    /// <summary>
    /// AEOI/CRS report to the BZSt (ELMA): an OECD CRS XML message (CRS_OECD v2.0) inside an ELMA envelope, one
    /// AccountReport per account, and the import of the BZSt status reply.
    /// </summary>
    public class C_Aeoi : C_ElmaBase
    {
        public const string NS_ELMA = "urn:bzst:elma:aeoi";
        public const string NS_CRS = "urn:oecd:ties:crs:v2";
        public const string NS_CFC = "urn:oecd:ties:commontypesfatcacrs:v2";
        public const string NS_STF = "urn:oecd:ties:crsstf:v5";

        /// <summary>DocTypeIndic of the OECD schema: 0 resent, 1 new, 2 corrected, 3 deleted; 10-13 the same as test data.</summary>
        public enum DocTypeIndicator
        {
            OECD0 = 0,
            OECD1 = 1,
            OECD2 = 2,
            OECD3 = 3,
            OECD10 = 10,
            OECD11 = 11,
            OECD12 = 12,
            OECD13 = 13,
        }

        /// <summary>No file and no database rows are meant to be written for real (test run); the file name says TEST.</summary>
        public bool bTesting { get; set; }
        /// <summary>Tax number of the reporting financial institution (IN of ReportingFI).</summary>
        public string FISteuerNr { get; set; } = string.Empty;
        public int Meldejahr { get; set; }
        /// <summary>Export: the MessageRefId of the current file. Import: the MessageRefId of the original file the reply refers to.</summary>
        public string MessageRefID { get; private set; } = string.Empty;
        /// <summary>Import: the status code of the reply (8000 = accepted) and its text.</summary>
        public string FB_Status { get; private set; } = string.Empty;
        public string FB_StatusText { get; private set; } = string.Empty;

        private int m_DocNr;

        /// <summary>Throws when a value the file needs is missing.</summary>
        public void CheckBasics()
        {
            CheckAngaben("AEOI", string.IsNullOrEmpty(FISteuerNr) ? "\nSteuernummer des Instituts" : "", Meldejahr < 2014 ? "\nMeldejahr" : "");
        }

        /// <summary>
        /// New document: ELMA envelope, MessageSpec and ReportingFI. list is the ReportingGroup the AccountReports go into,
        /// fullpath the file it will be saved as, docRefId the DocRefId of the ReportingFI.
        /// </summary>
        public XmlDocument CreateEnvelope(DocTypeIndicator doctype, out XmlNode list, out string fullpath, out string msgRefId, out string docRefId)
        {
            DateTime now = CU_GV.Now;
            m_DocNr = 0;
            MessageRefID = string.Format("DE{0}{1}{2}{3:yyyyMMddHHmmss}", Meldejahr, Clean(FISteuerNr), DateiID, now);
            msgRefId = MessageRefID;
            Filename = string.Format("{0}CRS_{1}_{2}_{3}_{4:yyyyMMddHHmmss}.xml", bTesting ? "TEST_" : "", Clean(AccountID), DateiID, Meldejahr, now);
            fullpath = Path.Combine(OutPath, Filename);

            XmlDocument xdoc = new XmlDocument();
            xdoc.AppendChild(xdoc.CreateXmlDeclaration("1.0", "UTF-8", null));
            XmlElement root = xdoc.CreateElement("elma", "Lieferung", NS_ELMA);
            root.SetAttribute("xmlns:crs", NS_CRS);
            root.SetAttribute("xmlns:cfc", NS_CFC);
            root.SetAttribute("xmlns:stf", NS_STF);
            xdoc.AppendChild(root);

            XmlElement kopf = Add(root, "elma", "Kopf", NS_ELMA, null);
            Add(kopf, "elma", "AuthSteuernummer", NS_ELMA, AuthSteuerNr);
            Add(kopf, "elma", "AccountID", NS_ELMA, AccountID);
            Add(kopf, "elma", "DateiID", NS_ELMA, DateiID);
            Add(kopf, "elma", "Dateiname", NS_ELMA, Filename);
            Add(kopf, "elma", "KundeneigeneID", NS_ELMA, KundeneigeneID);
            Add(kopf, "elma", "Ordnungsbegriff", NS_ELMA, OrdBegriff);
            Add(kopf, "elma", "Produktionslauf", NS_ELMA, IsProduktionslauf && !bTesting ? "true" : "false");
            AddInstitut(kopf, "elma", NS_ELMA);

            XmlElement daten = Add(root, "elma", "Daten", NS_ELMA, null);
            XmlElement crs = Add(daten, "crs", "CRS_OECD", NS_CRS, null);
            crs.SetAttribute("version", "2.0");
            XmlElement spec = Add(crs, "crs", "MessageSpec", NS_CRS, null);
            Add(spec, "crs", "SendingCompanyIN", NS_CRS, FISteuerNr);
            Add(spec, "crs", "TransmittingCountry", NS_CRS, "DE");
            Add(spec, "crs", "ReceivingCountry", NS_CRS, "DE");
            Add(spec, "crs", "MessageType", NS_CRS, "CRS");
            Add(spec, "crs", "MessageRefId", NS_CRS, MessageRefID);
            Add(spec, "crs", "MessageTypeIndic", NS_CRS, doctype == DocTypeIndicator.OECD2 || doctype == DocTypeIndicator.OECD3
                || doctype == DocTypeIndicator.OECD12 || doctype == DocTypeIndicator.OECD13 ? "CRS702" : "CRS701");
            Add(spec, "crs", "ReportingPeriod", NS_CRS, string.Format("{0}-12-31", Meldejahr));
            Add(spec, "crs", "Timestamp", NS_CRS, now.ToString("yyyy-MM-ddTHH:mm:ss"));

            XmlElement body = Add(crs, "crs", "CrsBody", NS_CRS, null);
            XmlElement fi = Add(body, "crs", "ReportingFI", NS_CRS, null);
            Add(fi, "crs", "ResCountryCode", NS_CRS, "DE");
            XmlElement fin = Add(fi, "crs", "IN", NS_CRS, FISteuerNr);
            fin.SetAttribute("issuedBy", "DE");
            Add(fi, "crs", "Name", NS_CRS, Institut);
            XmlElement adr = Add(fi, "crs", "Address", NS_CRS, null);
            Add(adr, "cfc", "CountryCode", NS_CFC, "DE");
            Add(adr, "cfc", "AddressFree", NS_CFC, string.Format("{0} {1} {2}", CU_GV.KundenStrNr, CU_GV.KundenPLZ, CU_GV.KundenOrt).Trim());
            docRefId = NextDocRefId();
            AddDocSpec(fi, doctype, docRefId, null);

            list = Add(body, "crs", "ReportingGroup", NS_CRS, null);
            return xdoc;
        }

        /// <summary>The prefixes elma, crs, cfc and stf for XPath on the document.</summary>
        public XmlNamespaceManager GetNSManager(XmlDocument xdoc)
        {
            XmlNamespaceManager nsm = new XmlNamespaceManager(xdoc.NameTable);
            nsm.AddNamespace("elma", NS_ELMA);
            nsm.AddNamespace("crs", NS_CRS);
            nsm.AddNamespace("cfc", NS_CFC);
            nsm.AddNamespace("stf", NS_STF);
            return nsm;
        }

        /// <summary>
        /// The AccountReport of one account (row of CCtrlAeoi.GetKontenAeoi/Fatca) for an individual holder.
        /// oecd303 writes the legalAddressType OECD303 on the address; corrDocRefId (for corrections) is put into
        /// the DocSpec as CorrDocRefId. sXml is the report's XML text, docRefId its DocRefId.
        /// Throws when the name or the country of residence is missing.
        /// </summary>
        public XmlNode Create_AccountReport(XmlDocument xdoc, DataRow r, DocTypeIndicator doctype, bool oecd303, out string sXml, out string docRefId, string corrDocRefId)
        {
            string name = Val(r, "NAME");
            string land = Val(r, "CRS_IsoAlpha2");
            if (name.Length == 0)
                throw new Exception("Kein Name");
            if (land.Length == 0)
                throw new Exception("Kein Land des steuerlichen Wohnsitzes (CRS_IsoAlpha2)");
            bool closed = Flag(r, "StatusClosed");

            XmlElement rep = xdoc.CreateElement("crs", "AccountReport", NS_CRS);
            docRefId = NextDocRefId();
            AddDocSpec(rep, doctype, docRefId, corrDocRefId);

            XmlElement nr = Add(rep, "crs", "AccountNumber", NS_CRS, Val(r, "KONTONR"));
            if (closed)
                nr.SetAttribute("ClosedAccount", "true");

            XmlElement ind = Add(Add(rep, "crs", "AccountHolder", NS_CRS, null), "crs", "Individual", NS_CRS, null);
            Add(ind, "crs", "ResCountryCode", NS_CRS, land);
            string tin = Val(r, "TIN");
            if (tin.Length == 0) tin = Val(r, "eTIN");
            if (tin.Length == 0) tin = Val(r, "Steuer_IdNr");
            XmlElement xtin = Add(ind, "crs", "TIN", NS_CRS, tin.Length > 0 ? tin : "NOTIN");
            xtin.SetAttribute("issuedBy", tin.Length > 0 && tin == Val(r, "Steuer_IdNr") ? "DE" : land);
            if (tin.Length == 0)
                xtin.SetAttribute("unknown", "true");
            XmlElement xname = Add(ind, "crs", "Name", NS_CRS, null);
            Add(xname, "crs", "FirstName", NS_CRS, Val(r, "VORNAME"));
            Add(xname, "crs", "LastName", NS_CRS, name);

            XmlElement adr = Add(ind, "crs", "Address", NS_CRS, null);
            if (oecd303)
                adr.SetAttribute("legalAddressType", "OECD303");
            Add(adr, "cfc", "CountryCode", NS_CFC, land);
            XmlElement fix = Add(adr, "cfc", "AddressFix", NS_CFC, null);
            Add(fix, "cfc", "Street", NS_CFC, Val(r, "Strasse"));
            Add(fix, "cfc", "BuildingIdentifier", NS_CFC, (Val(r, "HausNr") + " " + Val(r, "HausNr_Zusatz")).Trim());
            Add(fix, "cfc", "PostCode", NS_CFC, Val(r, "POSTLEITZAHL"));
            Add(fix, "cfc", "City", NS_CFC, Val(r, "ORT"));

            string geb = Datum(r, "GEBURTSDATUM", "yyyy-MM-dd");
            if (geb.Length > 0)
            {
                XmlElement birth = Add(ind, "crs", "BirthInfo", NS_CRS, null);
                Add(birth, "crs", "BirthDate", NS_CRS, geb);
                Add(birth, "crs", "City", NS_CRS, Val(r, "GEBURTSORT"));
            }

            decimal saldo = closed ? 0m : Dec(r, "SALDO");
            Add(rep, "crs", "AccountBalance", NS_CRS, saldo.ToString("0.00", CultureInfo.InvariantCulture)).SetAttribute("currCode", "EUR");
            if (Val(r, "NACHTRAGS_BETRAG").Length > 0)
            {
                XmlElement pay = Add(rep, "crs", "Payment", NS_CRS, null);
                Add(pay, "crs", "Type", NS_CRS, "CRS502");
                Add(pay, "crs", "PaymentAmnt", NS_CRS, Dec(r, "NACHTRAGS_BETRAG").ToString("0.00", CultureInfo.InvariantCulture)).SetAttribute("currCode", "EUR");
            }
            sXml = rep.OuterXml;
            return rep;
        }

        /// <summary>
        /// Reads the BZSt status reply (CRS status message). Sets MessageRefID (OriginalMessageRefID), DateiID and
        /// Filename (FileMetaData of the original file, when given), FB_Status / FB_StatusText (the file error,
        /// else 8000 for an accepted file) and returns one row per record named in the reply:
        /// FehlerID, FehlerText, DocRefId (FehlerID empty for a record reported as accepted).
        /// </summary>
        public DataTable Import_XML(string path)
        {
            XmlDocument xdoc = Load(path);
            MessageRefID = Text(xdoc, "//*[local-name()='OriginalMessageRefID']");
            DateiID = Text(xdoc, "//*[local-name()='FileMetaData']/*[local-name()='DateiID']");
            Filename = Text(xdoc, "//*[local-name()='FileMetaData']/*[local-name()='FileName']");

            XmlNode ferr = xdoc.SelectSingleNode("//*[local-name()='FileError']");
            string status = Text(xdoc, "//*[local-name()='ValidationResult']/*[local-name()='Status']");
            if (ferr != null)
            {
                FB_Status = Text(ferr, "*[local-name()='Code']");
                FB_StatusText = Text(ferr, "*[local-name()='Details']");
            }
            else if (status.Length > 0)
            {
                FB_Status = status.Equals("Accepted", StringComparison.OrdinalIgnoreCase) ? "8000" : status;
                FB_StatusText = status;
            }

            DataTable dt = new DataTable();
            dt.Columns.Add("FehlerID");
            dt.Columns.Add("FehlerText");
            dt.Columns.Add("DocRefId");
            foreach (XmlNode rec in xdoc.SelectNodes("//*[local-name()='RecordError']"))
            {
                string code = Text(rec, "*[local-name()='Code']");
                string details = Text(rec, "*[local-name()='Details']");
                foreach (XmlNode id in rec.SelectNodes("*[local-name()='DocRefIDInError']"))
                    dt.Rows.Add(code, details, id.InnerText.Trim());
            }
            foreach (XmlNode id in xdoc.SelectNodes("//*[local-name()='RecordAccepted']/*[local-name()='DocRefId']"))
                dt.Rows.Add("", "", id.InnerText.Trim());
            return dt;
        }

        #region helpers

        private string NextDocRefId()
        {
            m_DocNr++;
            return string.Format("{0}-{1:000000}", MessageRefID, m_DocNr);
        }

        private static void AddDocSpec(XmlElement parent, DocTypeIndicator doctype, string docRefId, string corrDocRefId)
        {
            XmlElement ds = Add(parent, "crs", "DocSpec", NS_CRS, null);
            Add(ds, "stf", "DocTypeIndic", NS_STF, doctype.ToString());
            Add(ds, "stf", "DocRefId", NS_STF, docRefId);
            if (!string.IsNullOrEmpty(corrDocRefId))
                Add(ds, "stf", "CorrDocRefId", NS_STF, corrDocRefId);
        }

        #endregion
    }
}
