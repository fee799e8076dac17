using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using SBUL_BusinessLogic;
using Xunit;
using ZenmeVio;

namespace TelraRa.Tests
{
    /// <summary>
    /// The file builders of the exports to the authorities (C_Aeoi, C_KiStA, C_FSAK, FB670/ASatz/ESatz) on their own.
    /// </summary>
    public class ElmaTests
    {
        private static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "elma_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string SetProp(string name, string wert)
        {
            object alt = TestDb.Scalar("SELECT PROP_STRING FROM T_PROPERTY WHERE PROP_NAME='" + name + "'");
            TestDb.Exec("REPLACE INTO T_PROPERTY (PROP_NAME, PROP_STRING) VALUES (@p0, @p1)", name, wert);
            return alt == null || alt == DBNull.Value ? "" : alt.ToString();
        }

        private static DataRow Row(params object[] nameWert)
        {
            DataTable dt = new DataTable();
            for (int i = 0; i < nameWert.Length; i += 2)
                dt.Columns.Add((string)nameWert[i], nameWert[i + 1] == null ? typeof(string) : nameWert[i + 1].GetType());
            DataRow r = dt.NewRow();
            for (int i = 0; i < nameWert.Length; i += 2)
                r[(string)nameWert[i]] = nameWert[i + 1] ?? (object)DBNull.Value;
            dt.Rows.Add(r);
            return r;
        }

        private static C_Aeoi NewAeoi(string dir)
        {
            return new C_Aeoi
            {
                Dateityp = C_Aeoi.DateiTyp.xml, OutPath = dir, AuthSteuerNr = "2612345678", AccountID = "1234567",
                FISteuerNr = "26/123/45678", DateiID = "000007", Institut = "Sparkasse Test", Meldejahr = 2025,
                KundeneigeneID = "Sparbuch UL", OrdBegriff = "TransId_1", IsProduktionslauf = false,
            };
        }

        [Fact]
        public void Aeoi_AccountReport_FileParsesAndHoldsAccountAndDocRefId()
        {
            string dir = TempDir();
            C_Aeoi aeoi = NewAeoi(dir);
            aeoi.CheckBasics();
            XmlNode list; string path, msgRefId, fiDocRefId;
            XmlDocument xdoc = aeoi.CreateEnvelope(C_Aeoi.DocTypeIndicator.OECD1, out list, out path, out msgRefId, out fiDocRefId);
            DataRow r = Row("KONTO_ID", 17L, "KONTONR", "4711", "NAME", "Dupont", "VORNAME", "Marie", "Strasse", "Rue X", "HausNr", "3",
                "POSTLEITZAHL", "75001", "ORT", "Paris", "CRS_IsoAlpha2", "FR", "GEBURTSDATUM", new DateTime(1970, 5, 6), "GEBURTSORT", "Lyon",
                "Steuer_IdNr", null, "SALDO", 1234.5m, "StatusClosed", false, "NACHTRAGS_BETRAG", 12.34m);
            string sXml, docRefId;
            XmlNode rep = aeoi.Create_AccountReport(xdoc, r, C_Aeoi.DocTypeIndicator.OECD1, true, out sXml, out docRefId, null);
            list.AppendChild(rep);
            aeoi.SaveDocument(xdoc);

            Assert.Equal(Path.Combine(dir, aeoi.Filename), path);
            XmlDocument back = new XmlDocument();
            back.Load(path);
            XmlNamespaceManager ns = aeoi.GetNSManager(back);
            Assert.Equal(msgRefId, back.SelectSingleNode("//crs:MessageSpec/crs:MessageRefId", ns).InnerText);
            Assert.Equal(fiDocRefId, back.SelectSingleNode("//crs:ReportingFI/crs:DocSpec/stf:DocRefId", ns).InnerText);
            XmlNodeList reps = back.SelectNodes("//crs:ReportingGroup/crs:AccountReport", ns);
            Assert.Single(reps);
            Assert.NotEqual(fiDocRefId, docRefId);
            Assert.Equal(docRefId, reps[0].SelectSingleNode("crs:DocSpec/stf:DocRefId", ns).InnerText);
            Assert.Equal("OECD1", reps[0].SelectSingleNode("crs:DocSpec/stf:DocTypeIndic", ns).InnerText);
            Assert.Equal("4711", reps[0].SelectSingleNode("crs:AccountNumber", ns).InnerText);
            Assert.Equal("Dupont", reps[0].SelectSingleNode("crs:AccountHolder/crs:Individual/crs:Name/crs:LastName", ns).InnerText);
            Assert.Equal("true", reps[0].SelectSingleNode("crs:AccountHolder/crs:Individual/crs:TIN/@unknown", ns).Value);
            Assert.Equal("1970-05-06", reps[0].SelectSingleNode("crs:AccountHolder/crs:Individual/crs:BirthInfo/crs:BirthDate", ns).InnerText);
            Assert.Equal("1234.50", reps[0].SelectSingleNode("crs:AccountBalance", ns).InnerText);
            Assert.Equal("12.34", reps[0].SelectSingleNode("crs:Payment/crs:PaymentAmnt", ns).InnerText);

            // without the country of residence the account is refused
            DataRow ohneLand = Row("KONTONR", "1", "NAME", "X", "CRS_IsoAlpha2", "");
            Assert.Throws<Exception>(() => aeoi.Create_AccountReport(xdoc, ohneLand, C_Aeoi.DocTypeIndicator.OECD1, true, out sXml, out docRefId, null));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Aeoi_ImportXml_ReadsStatusAndRecordErrors()
        {
            string dir = TempDir();
            string file = Path.Combine(dir, "reply.xml");
            File.WriteAllText(file, @"<?xml version=""1.0""?>
<csm:CRSStatusMessage_OECD xmlns:csm=""urn:oecd:ties:csm:v2"">
  <csm:CRSStatusMessage>
    <csm:OriginalMessage><csm:OriginalMessageRefID>DE2025X</csm:OriginalMessageRefID>
      <csm:FileMetaData><csm:DateiID>000007</csm:DateiID><csm:FileName>CRS_1_000007.xml</csm:FileName></csm:FileMetaData></csm:OriginalMessage>
    <csm:ValidationErrors>
      <csm:RecordError><csm:Code>80010</csm:Code><csm:Details>TIN fehlt</csm:Details><csm:DocRefIDInError>DE2025X-000002</csm:DocRefIDInError></csm:RecordError>
    </csm:ValidationErrors>
    <csm:ValidationResult><csm:Status>Accepted</csm:Status></csm:ValidationResult>
  </csm:CRSStatusMessage>
</csm:CRSStatusMessage_OECD>");
            C_Aeoi aeoi = new C_Aeoi();
            DataTable dt = aeoi.Import_XML(file);
            Assert.Equal("DE2025X", aeoi.MessageRefID);
            Assert.Equal("000007", aeoi.DateiID);
            Assert.Equal("CRS_1_000007.xml", aeoi.Filename);
            Assert.Equal("8000", aeoi.FB_Status);
            Assert.Single(dt.Rows);
            Assert.Equal("80010", dt.Rows[0]["FehlerID"]);
            Assert.Equal("TIN fehlt", dt.Rows[0]["FehlerText"]);
            Assert.Equal("DE2025X-000002", dt.Rows[0]["DocRefId"]);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void P24c_ASatz_ESatz_FieldsAtOffsetsAndRecordLength()
        {
            string alt = SetProp("KundenBLZ", "12345678");
            try
            {
                Encoding enc = Encoding.GetEncoding("IBM273");
                ASatz a = new ASatz();
                byte[] b = a.CreateSatz(enc);
                Assert.Equal(670, b.Length);
                Assert.Equal(new byte[] { 0, 0, 0x02, 0x9E }, new[] { b[0], b[1], b[2], b[3] });
                Assert.Equal("A", enc.GetString(b, a.FeldDefs["Satzart"].Offset, 1));
                Assert.Equal("12345678", enc.GetString(b, a.FeldDefs["BLZ"].Offset, 8));
                Assert.Equal(DateTime.Today.ToString("yyyyMMdd"), enc.GetString(b, a.FeldDefs["Erstellungsdatum"].Offset, 8));
                Assert.Equal(new string(' ', a.FeldDefs["Filler"].Len), enc.GetString(b, a.FeldDefs["Filler"].Offset, a.FeldDefs["Filler"].Len));

                ESatz e = new ESatz();
                b = e.CreateSatz(enc, 42, "Ende");
                Assert.Equal(670, b.Length);
                Assert.Equal("E", enc.GetString(b, e.FeldDefs["Satzart"].Offset, 1));
                Assert.Equal("0000000042", enc.GetString(b, e.FeldDefs["Anzahl"].Offset, 10));
                Assert.Equal("Ende".PadRight(100), enc.GetString(b, e.FeldDefs["Text"].Offset, 100));
            }
            finally
            {
                SetProp("KundenBLZ", alt);
            }
        }

        [Fact]
        public void P24c_FB670_RecordThroughCP24c_HasFieldsAtTheirOffsets()
        {
            string alt = SetProp("KundenBLZ", "12345678");
            try
            {
                Encoding enc = Encoding.GetEncoding("IBM273");
                DataRow r = Row("KONTO_ID", 5L, "KONTONR", "1000", "IBAN", "DE02120300000000202051", "MieterNr", null,
                    "EROEFFNUNGSDATUM", new DateTime(2021, 3, 3, 14, 5, 9), "NAME", "Müller", "VORNAME", "Jörg",
                    "GEBURTSDATUM", new DateTime(1980, 1, 2), "KZ_Person", "K");
                FB670 satz = global::TelraRa.C_P24c.Create_Satz(r);
                int summe = 0;
                foreach (FeldDef fd in satz.FeldDefs.Values)
                {
                    Assert.Equal(summe, fd.Offset);
                    summe += fd.Len;
                }
                Assert.Equal(670, summe);

                global::TelraRa.C_P24c p = new global::TelraRa.C_P24c { FileEncoding = enc };
                byte[] b = p.Create_File(new List<FB670> { satz });
                Assert.Equal(670, b.Length);
                Dictionary<string, FeldDef> f = satz.FeldDefs;
                Assert.Equal("C", enc.GetString(b, f["Satzart"].Offset, 1));
                Assert.Equal(new byte[] { 0, 22 }, new[] { b[f["Kontonummer_L"].Offset], b[f["Kontonummer_L"].Offset + 1] });
                Assert.Equal("DE02120300000000202051", enc.GetString(b, f["Kontonummer_I"].Offset, 22));
                Assert.Equal("12345678", enc.GetString(b, f["BLZ"].Offset, 8));
                Assert.Equal("20210303", enc.GetString(b, f["Einrichtungsdatum"].Offset, 8));
                Assert.Equal("140509", enc.GetString(b, f["Gueltigkeitsbeginn_Time"].Offset, 6));
                Assert.Equal(new byte[] { 0, 6 }, new[] { b[f["Nachname_L"].Offset], b[f["Nachname_L"].Offset + 1] });
                Assert.Equal("Müller", enc.GetString(b, f["Nachname_I"].Offset, 6));
                Assert.Equal("Jörg", enc.GetString(b, f["Vorname_I"].Offset, 4));
                Assert.Equal("19800102", enc.GetString(b, f["Geburtsdatum_I"].Offset, 8));

                // a name longer than its field is cut to the field, so the record keeps its layout
                satz.Nachname_I = new string('x', 200);
                Assert.Equal(f["Nachname_I"].Len, satz.Nachname_I.Length);
            }
            finally
            {
                SetProp("KundenBLZ", alt);
            }
        }

        [Fact]
        public void KiStAM_ImportXml_ReplyGivesTheRowsTheControllerWrites()
        {
            string dir = TempDir();
            string file = Path.Combine(dir, "ELMA_KISTARM.xml");
            File.WriteAllText(file, @"<?xml version=""1.0""?>
<KiStAM_Antwort xmlns=""urn:bzst:elma:kistam"">
  <Kopf><DateiID>000000003</DateiID><Dateiname>KISTAM_1_2_000000003.xml</Dateiname></Kopf>
  <Antworten>
    <Antwort><DatensatzUUID>u-1</DatensatzUUID><Ordnungskriterium>101</Ordnungskriterium><Anfrageart>3</Anfrageart>
      <ReturnCode>0</ReturnCode><IdNr>12345678901</IdNr><KiStAM>rk</KiStAM><KiStSatz>9.00</KiStSatz></Antwort>
    <Antwort><DatensatzUUID>u-2</DatensatzUUID><Ordnungskriterium>102</Ordnungskriterium><Anfrageart>2</Anfrageart>
      <ReturnCode>1</ReturnCode><AnlassDatum>2025-04-01</AnlassDatum></Antwort>
  </Antworten>
</KiStAM_Antwort>");
            C_KiStA k = new C_KiStA();
            Assert.True(k.Import_XML_CheckAntwort(file));
            Assert.Null(k.Import_XML_CheckFeedback(file));
            DataTable dt = k.Import_XML(file);
            Assert.Equal(2, dt.Rows.Count);
            Assert.False(dt.Columns.Contains("DatensatzUUID"));
            foreach (string c in new[] { "ReturnCode", "IDNr", "AnlassDatum", "KiStAM", "KiStSatz", "UUID", "PERSON_ID", "AnfrageArt" })
                Assert.True(dt.Columns.Contains(c), c);
            Assert.Equal("101", dt.Rows[0]["PERSON_ID"]);
            Assert.Equal("0", dt.Rows[0]["ReturnCode"]);
            Assert.Equal("12345678901", dt.Rows[0]["IDNr"]);
            Assert.Equal("9", dt.Rows[0]["KiStSatz"]);
            Assert.Equal("u-1", dt.Rows[0]["UUID"]);
            Assert.Equal("3", dt.Rows[0]["AnfrageArt"]);
            Assert.Equal(DBNull.Value, dt.Rows[0]["AnlassDatum"]);
            Assert.Equal(new DateTime(2025, 4, 1), dt.Rows[1]["AnlassDatum"]);
            Assert.Equal("Identifikationsnummer unbekannt", C_KiStA.ARetCode[dt.Rows[1]["ReturnCode"].ToString()]);

            string fb = Path.Combine(dir, "ELMA_KISTA.xml");
            File.WriteAllText(fb, @"<KiStAM_Feedback><Kopf><DateiID>000000003</DateiID><Status>1</Status></Kopf>
<Fehler><DatensatzUUID>u-9</DatensatzUUID><Code>E12</Code><Text>Geburtsdatum fehlt</Text></Fehler></KiStAM_Feedback>");
            Assert.False(k.Import_XML_CheckAntwort(fb));
            Dictionary<string, string> info = k.Import_XML_CheckFeedback(fb);
            Assert.Equal("000000003", info["DateiID"]);
            Assert.Equal("1", info["Anzahl"]);
            DataTable fdt = k.Import_XML(fb);
            Assert.True(fdt.Columns.Contains("DatensatzUUID"));
            Assert.Equal("E12", fdt.Rows[0]["Fehlercode"]);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void KiStAM_Requests_XmlAndCsv()
        {
            C_KiStA k = new C_KiStA { AuthSteuerNr = "2612345678", AccountID = "99", DateiID = "000000001", Institut = "Spk", IsProduktionslauf = true, bAZ = true };
            XmlNode list; string fuuid, uuid;
            XmlDocument xdoc = k.CreateEnvelope(C_KiStA.Anfrageart.Status1, out list, out fuuid, false);
            DataRow mitId = Row("PERSON_ID", 101L, "Steuer_IdNr", "12345678901", "NAME", "Muster", "VORNAME", "Max", "GEBURTSDATUM", new DateTime(1960, 2, 3));
            XmlNode a = k.Create_Anfrageart_2(xdoc, mitId, out uuid, C_KiStA.Anlassgrund.Regelanfrage);
            list.AppendChild(a);
            Assert.EndsWith(".xml", k.Filename);
            Assert.Equal("12345678901", a["IdNr"].InnerText);
            Assert.Equal("101", a["Ordnungskriterium"].InnerText);
            Assert.Equal(uuid, a["DatensatzUUID"].InnerText);
            Assert.Equal("2", a["Anfrageart"].InnerText);

            // a person without tax id cannot be asked by Art 2, and Art 3 needs the birth date
            DataRow ohneId = Row("PERSON_ID", 102L, "Steuer_IdNr", "", "NAME", "Muster", "VORNAME", "Eva", "GEBURTSDATUM", null, "ORT", "Ulm");
            Assert.Throws<Exception>(() => k.Create_Anfrageart_2(xdoc, ohneId, out uuid, C_KiStA.Anlassgrund.Regelanfrage));
            Assert.Throws<Exception>(() => k.Create_Anfrageart_3(xdoc, ohneId, out uuid, C_KiStA.Anlassgrund.Regelanfrage));

            k.CreateEnvelope(C_ElmaBase.DateiZiel.ELMA, C_KiStA.Anfrageart.Status2, out fuuid);
            DataRow art3 = Row("PERSON_ID", 103L, "NAME", "Muster", "VORNAME", "Eva", "GEBURTSDATUM", new DateTime(1990, 12, 24),
                "Strasse", "Hauptstr.", "HausNr", "5", "POSTLEITZAHL", "89073", "ORT", "Ulm", "AuslandsAdresse", false);
            string line = k.Create_Anfrageart_3(C_ElmaBase.DateiZiel.ELMA, art3, out uuid, C_KiStA.Anlassgrund.Begruendung_Geschaeftsbeziehung);
            Assert.StartsWith("\n", line);
            string[] f = line.Substring(1).Split(';');
            Assert.Equal(17, f.Length);
            Assert.Equal("\"103\"", f[0]);
            Assert.Equal("\"1\"", f[2]);
            Assert.Equal("\"Muster\"", f[4]);
            Assert.Equal("\"24.12.1990\"", f[8]);
            Assert.Equal("\"I\"", f[9]);
            Assert.Equal("\"Ulm\"", f[15]);
        }

        [Fact]
        public void FSAK_Meldung_Has42FieldsAndSpouse()
        {
            C_FSAK fsak = new C_FSAK { AuthSteuerNr = "2612345678", AccountID = "5", DateiID = "000000001" };
            string ident;
            Assert.Equal("", fsak.CreateEnvelope(1, out ident));
            Assert.Equal("#v6.2", fsak.CreateEnvelope(0, out ident));
            Assert.EndsWith(".csv", fsak.Filename);

            DataRow r = Row("ID", 7L, "Meldejahr", 2025, "Betrag", 123.4m, "IdNr", "12345678901", "Nachname", "Muster", "VornameTitel", "Max",
                "Geburtsdatum", new DateTime(1960, 2, 3), "AuslandsAdresse", false, "Strasse", "Weg", "HausNr", "1", "Postleitzahl", "89073", "Ort", "Ulm",
                "PERSON_ID_EHE", 8L, "IdNr_E", "10987654321", "Nachname_E", "Muster", "VornameTitel_E", "Erika", "Geburtsdatum_E", new DateTime(1962, 4, 5));
            string err;
            string line = fsak.Create_Meldung(1, r, out err);
            Assert.Equal("", err);
            string[] f = line.Substring(1).Split(';');
            Assert.Equal(42, f.Length);
            Assert.Equal("7", f[0]);
            Assert.Equal("2025", f[2]);
            Assert.Equal("2", f[3]);
            Assert.Equal("123,40", f[5]);
            Assert.Equal("12345678901", f[6]);
            Assert.Equal("Muster", f[9]);
            Assert.Equal("Max", f[14]);
            Assert.Equal("03.02.1960", f[15]);
            Assert.Equal("10987654321", f[24]);
            Assert.Equal("Erika", f[32]);

            DataRow ohne = Row("ID", 9L, "Meldejahr", 2025, "Betrag", 10m, "IdNr", "", "Nachname", "Muster", "Geburtsdatum", null);
            Assert.Throws<Exception>(() => fsak.Create_Meldung(1, ohne, out err));
        }

        [Fact]
        public void FSAK_IAFSB_ReadSumsTheYearAndSetExportiertFilters()
        {
            TestDb.Exec("CREATE TABLE IF NOT EXISTS T_FSAK_EXP (ID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY, PERSON_ID BIGINT, PERSON_ID_EHE BIGINT, Jahr INT, Betrag DECIMAL(19,4), Exportiert TINYINT(1) DEFAULT 0)");
            int jahr = 2300 + new Random().Next(0, 600);
            long p1 = TestDb.Exec("INSERT INTO T_PERSONEN (NAME, VORNAME, Steuer_IdNr, FSA) VALUES ('Fsak', 'Max', '12345678901', 1)");
            long p2 = TestDb.Exec("INSERT INTO T_PERSONEN (NAME, VORNAME, FSA) VALUES ('Fsak', 'Erika', 1)");
            long k1 = TestDb.Exec("INSERT INTO T_KONTEN (KONTONR, PERSON_ID, PERSON_ID2, EheKto) VALUES ('F1', @p0, @p1, 1)", p1, p2);
            TestDb.Exec("INSERT INTO T_REPORTS (KONTO_ID, Jahr, Zinsaufwand, FSA, Storniert) VALUES (@p0, @p1, 10.5, 1, 0)", k1, jahr);
            TestDb.Exec("INSERT INTO T_REPORTS (KONTO_ID, Jahr, Zinsaufwand, FSA, Storniert) VALUES (@p0, @p1, 4.5, 1, 0)", k1, jahr);
            TestDb.Exec("INSERT INTO T_REPORTS (KONTO_ID, Jahr, Zinsaufwand, FSA, Storniert) VALUES (@p0, @p1, 99, 1, 1)", k1, jahr);

            DataTable dt = C_FSAK.IAFSB_Read(jahr, true);
            Assert.Single(dt.Rows);
            Assert.Equal(15m, Convert.ToDecimal(dt.Rows[0]["Betrag"]));
            Assert.Equal("Max", dt.Rows[0]["VornameTitel"]);
            Assert.Equal("Erika", dt.Rows[0]["VornameTitel_E"]);

            C_FSAK.IAFSB_SetExportiert(Convert.ToInt64(dt.Rows[0]["ID"]), true);
            Assert.Empty(C_FSAK.IAFSB_Read(jahr, true).Rows);
            Assert.Single(C_FSAK.IAFSB_Read(jahr, false).Rows);
        }
    }
}
