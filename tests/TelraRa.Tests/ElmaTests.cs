/*
 * Exercises the three export builders C_Aeoi, C_KiStA and C_FSAK apart from the jobs that drive
 * them, plus the FSAK read-and-mark cycle against the test database. Each builder test runs in the
 * same order. It sets the header properties, then calls CreateEnvelope to get a document or a
 * first line. It builds one record from a hand-made DataRow and checks its fields. Last, it feeds
 * a row that lacks a required value and expects the builder to throw. The C_Aeoi test saves to a
 * temporary directory and reloads the XML, so what it checks is the written file.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using SBUL_BusinessLogic;
using Xunit;
using ZenmeVio;

namespace TelraRa.Tests
{
    /// <summary>
    /// The file builders of the exports to the authorities (C_Aeoi, C_KiStA, C_FSAK) on their own.
    /// </summary>
    public class ElmaTests
    {
        /// <summary>
        /// Builds one DataRow from alternating name/value arguments; Row("A", 1L, "B", null) gives
        /// an Int64 column A and a string column B holding DBNull. A null value has no type to
        /// copy, so its column becomes a string column. The value is stored as DBNull so the
        /// builders see a missing database value rather than a CLR null. The arguments must come as
        /// pairs with string names.
        /// </summary>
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

        [Fact]
        public void Aeoi_AccountReport_FileParsesAndHoldsAccountAndDocRefId()
        {
            string dir = TestDb.TempDir("elma_");
            C_Aeoi aeoi = new C_Aeoi
            {
                Dateityp = C_Aeoi.DateiTyp.xml, OutPath = dir, AuthSteuerNr = "2612345678", AccountID = "1234567",
                FISteuerNr = "26/123/45678", DateiID = "000007", Institut = "Sparkasse Test", Meldejahr = 2025,
                KundeneigeneID = "Sparbuch UL", OrdBegriff = "TransId_1", IsProduktionslauf = false,
            };
            // CheckBasics must not throw with the header set above.
            aeoi.CheckBasics();
            XmlNode list; string path, msgRefId, fiDocRefId;
            // Besides the document, hands back the list node that account reports go into, the
            // output path and the message and institution reference ids that are checked after
            // reloading.
            XmlDocument xdoc = aeoi.CreateEnvelope(C_Aeoi.DocTypeIndicator.OECD1, out list, out path, out msgRefId, out fiDocRefId);
            // Steuer_IdNr is null, so the builder sees DBNull; the assertions expect the TIN
            // element then to carry unknown="true". The amounts are decimals, so the formatting of
            // 1234.5 and 12.34 can be checked exactly.
            DataRow r = Row("KONTO_ID", 17L, "KONTONR", "4711", "NAME", "Dupont", "VORNAME", "Marie", "Strasse", "Rue X", "HausNr", "3",
                "POSTLEITZAHL", "75001", "ORT", "Paris", "CRS_IsoAlpha2", "FR", "GEBURTSDATUM", new DateTime(1970, 5, 6), "GEBURTSORT", "Lyon",
                "Steuer_IdNr", null, "SALDO", 1234.5m, "StatusClosed", false, "NACHTRAGS_BETRAG", 12.34m);
            string sXml, docRefId;
            // The test appends the returned node into the list from CreateEnvelope itself before
            // saving.
            XmlNode rep = aeoi.Create_AccountReport(xdoc, r, C_Aeoi.DocTypeIndicator.OECD1, true, out sXml, out docRefId, null);
            list.AppendChild(rep);
            // Writes under OutPath with aeoi.Filename; the next assertion expects this to equal
            // the path CreateEnvelope returned.
            aeoi.SaveDocument(xdoc);

            Assert.Equal(Path.Combine(dir, aeoi.Filename), path);
            XmlDocument back = new XmlDocument();
            back.Load(path);
            // Supplies the crs and stf prefixes the XPath queries use.
            XmlNamespaceManager ns = aeoi.GetNSManager(back);
            Assert.Equal(msgRefId, back.SelectSingleNode("//crs:MessageSpec/crs:MessageRefId", ns).InnerText);
            Assert.Equal(fiDocRefId, back.SelectSingleNode("//crs:ReportingFI/crs:DocSpec/stf:DocRefId", ns).InnerText);
            XmlNodeList reps = back.SelectNodes("//crs:ReportingGroup/crs:AccountReport", ns);
            Assert.Single(reps);
            // The account report gets its own DocRefId, distinct from the institution's.
            Assert.NotEqual(fiDocRefId, docRefId);
            Assert.Equal(docRefId, reps[0].SelectSingleNode("crs:DocSpec/stf:DocRefId", ns).InnerText);
            Assert.Equal("OECD1", reps[0].SelectSingleNode("crs:DocSpec/stf:DocTypeIndic", ns).InnerText);
            Assert.Equal("4711", reps[0].SelectSingleNode("crs:AccountNumber", ns).InnerText);
            Assert.Equal("Dupont", reps[0].SelectSingleNode("crs:AccountHolder/crs:Individual/crs:Name/crs:LastName", ns).InnerText);
            Assert.Equal("true", reps[0].SelectSingleNode("crs:AccountHolder/crs:Individual/crs:TIN/@unknown", ns).Value);
            // The expectations fix the formats: birth date as yyyy-MM-dd, the balance 1234.5 with
            // two decimals and a dot ("1234.50"), and the posting amount as the payment amount.
            Assert.Equal("1970-05-06", reps[0].SelectSingleNode("crs:AccountHolder/crs:Individual/crs:BirthInfo/crs:BirthDate", ns).InnerText);
            Assert.Equal("1234.50", reps[0].SelectSingleNode("crs:AccountBalance", ns).InnerText);
            Assert.Equal("12.34", reps[0].SelectSingleNode("crs:Payment/crs:PaymentAmnt", ns).InnerText);

            // without the country of residence the account is refused
            DataRow ohneLand = Row("KONTONR", "1", "NAME", "X", "CRS_IsoAlpha2", "");
            // Assert.Throws<Exception> passes only for exactly System.Exception, not for a
            // subclass, so the builder must throw that plain type.
            Assert.Throws<Exception>(() => aeoi.Create_AccountReport(xdoc, ohneLand, C_Aeoi.DocTypeIndicator.OECD1, true, out sXml, out docRefId, null));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void KiStAM_Requests_XmlAndCsv()
        {
            // The header here carries no OutPath; the XML part of this test only inspects nodes
            // and never saves.
            C_KiStA k = new C_KiStA { AuthSteuerNr = "2612345678", AccountID = "99", DateiID = "000000001", Institut = "Spk", IsProduktionslauf = true, bAZ = true };
            XmlNode list; string fuuid, uuid;
            // This overload starts an XML document and hands back the request list and a file
            // UUID; afterwards Filename must end in .xml.
            XmlDocument xdoc = k.CreateEnvelope(C_KiStA.Anfrageart.Status1, out list, out fuuid, false);
            DataRow mitId = Row("PERSON_ID", 101L, "Steuer_IdNr", "12345678901", "NAME", "Muster", "VORNAME", "Max", "GEBURTSDATUM", new DateTime(1960, 2, 3));
            // The expected elements show PERSON_ID going into Ordnungskriterium, the tax id into
            // IdNr, the returned uuid into DatensatzUUID and 2 into Anfrageart.
            XmlNode a = k.Create_Anfrageart_2(xdoc, mitId, out uuid, C_KiStA.Anlassgrund.Regelanfrage);
            list.AppendChild(a);
            Assert.EndsWith(".xml", k.Filename);
            Assert.Equal("12345678901", a["IdNr"].InnerText);
            Assert.Equal("101", a["Ordnungskriterium"].InnerText);
            Assert.Equal(uuid, a["DatensatzUUID"].InnerText);
            Assert.Equal("2", a["Anfrageart"].InnerText);

            // a person without tax id cannot be asked by Art 2, and Art 3 needs the birth date
            DataRow ohneId = Row("PERSON_ID", 102L, "Steuer_IdNr", "", "NAME", "Muster", "VORNAME", "Eva", "GEBURTSDATUM", null, "ORT", "Ulm");
            // ohneId has both an empty tax id and a null birth date, so the one row drives both
            // refusals.
            Assert.Throws<Exception>(() => k.Create_Anfrageart_2(xdoc, ohneId, out uuid, C_KiStA.Anlassgrund.Regelanfrage));
            Assert.Throws<Exception>(() => k.Create_Anfrageart_3(xdoc, ohneId, out uuid, C_KiStA.Anlassgrund.Regelanfrage));

            // The overload taking DateiZiel.ELMA is called for its effect; its return value is
            // unused, and the request built after it is the string form.
            k.CreateEnvelope(C_ElmaBase.DateiZiel.ELMA, C_KiStA.Anfrageart.Status2, out fuuid);
            DataRow art3 = Row("PERSON_ID", 103L, "NAME", "Muster", "VORNAME", "Eva", "GEBURTSDATUM", new DateTime(1990, 12, 24),
                "Strasse", "Hauptstr.", "HausNr", "5", "POSTLEITZAHL", "89073", "ORT", "Ulm", "AuslandsAdresse", false);
            string line = k.Create_Anfrageart_3(C_ElmaBase.DateiZiel.ELMA, art3, out uuid, C_KiStA.Anlassgrund.Begruendung_Geschaeftsbeziehung);
            // Each record begins with its own newline, which Substring(1) drops before the 17
            // semicolon-separated fields are split.
            Assert.StartsWith("\n", line);
            string[] f = line.Substring(1).Split(';');
            Assert.Equal(17, f.Length);
            // Every field is wrapped in double quotes. PERSON_ID comes first, "1" at index 2, the
            // surname at 4, the birth date as dd.MM.yyyy at 8, "I" at 9 and the town at 15.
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
            // The argument selects the first line: 1 gives an empty string, 0 the version line
            // "#v6.2"; afterwards Filename ends in .csv.
            Assert.Equal("", fsak.CreateEnvelope(1, out ident));
            Assert.Equal("#v6.2", fsak.CreateEnvelope(0, out ident));
            Assert.EndsWith(".csv", fsak.Filename);

            // PERSON_ID_EHE and the _E columns carry the spouse, whose tax id and first name are
            // expected at indexes 24 and 32.
            DataRow r = Row("ID", 7L, "Meldejahr", 2025, "Betrag", 123.4m, "IdNr", "12345678901", "Nachname", "Muster", "VornameTitel", "Max",
                "Geburtsdatum", new DateTime(1960, 2, 3), "AuslandsAdresse", false, "Strasse", "Weg", "HausNr", "1", "Postleitzahl", "89073", "Ort", "Ulm",
                "PERSON_ID_EHE", 8L, "IdNr_E", "10987654321", "Nachname_E", "Muster", "VornameTitel_E", "Erika", "Geburtsdatum_E", new DateTime(1962, 4, 5));
            string err;
            // Problems can come back through err; a complete row leaves it empty.
            string line = fsak.Create_Meldung(1, r, out err);
            Assert.Equal("", err);
            // Unlike the C_KiStA line, the fields are unquoted and German-formatted: 123.4 becomes
            // "123,40", the birth date "03.02.1960".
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

            // Empty tax id and null birth date must make Create_Meldung throw rather than return a
            // line.
            DataRow ohne = Row("ID", 9L, "Meldejahr", 2025, "Betrag", 10m, "IdNr", "", "Nachname", "Muster", "Geburtsdatum", null);
            Assert.Throws<Exception>(() => fsak.Create_Meldung(1, ohne, out err));
        }

        [Fact]
        public void FSAK_IAFSB_ReadSumsTheYearAndSetExportiertFilters()
        {
            // Next(0, 600) gives 0–599, so the year lies in 2300–2899. IAFSB_Read selects by year,
            // and the random year keeps these rows apart from other rows already in the database.
            int jahr = 2300 + new Random().Next(0, 600);
            long p1 = TestDb.Exec("INSERT INTO T_PERSONEN (NAME, VORNAME, Steuer_IdNr, FSA) VALUES ('Fsak', 'Max', '12345678901', 1)");
            long p2 = TestDb.Exec("INSERT INTO T_PERSONEN (NAME, VORNAME, FSA) VALUES ('Fsak', 'Erika', 1)");
            // The account has EheKto = 1 and the second person as PERSON_ID2; the read is expected
            // to return that person in the _E columns.
            long k1 = TestDb.Exec("INSERT INTO T_KONTEN (KONTONR, PERSON_ID, PERSON_ID2, EheKto) VALUES ('F1', @p0, @p1, 1)", p1, p2);
            TestDb.Exec("INSERT INTO T_REPORTS (KONTO_ID, Jahr, Zinsaufwand, FSA, Storniert) VALUES (@p0, @p1, 10.5, 1, 0)", k1, jahr);
            TestDb.Exec("INSERT INTO T_REPORTS (KONTO_ID, Jahr, Zinsaufwand, FSA, Storniert) VALUES (@p0, @p1, 4.5, 1, 0)", k1, jahr);
            // This third report is marked Storniert = 1. The expected sum 10.5 + 4.5 = 15 shows
            // that it is left out.
            TestDb.Exec("INSERT INTO T_REPORTS (KONTO_ID, Jahr, Zinsaufwand, FSA, Storniert) VALUES (@p0, @p1, 99, 1, 1)", k1, jahr);

            // Both counted reports of the account collapse into one row for the year.
            DataTable dt = C_FSAK.IAFSB_Read(jahr, true);
            Assert.Single(dt.Rows);
            Assert.Equal(15m, Convert.ToDecimal(dt.Rows[0]["Betrag"]));
            Assert.Equal("Max", dt.Rows[0]["VornameTitel"]);
            Assert.Equal("Erika", dt.Rows[0]["VornameTitel_E"]);

            // After marking this ID, a read with true no longer returns the row while a read with
            // false still does.
            C_FSAK.IAFSB_SetExportiert(Convert.ToInt64(dt.Rows[0]["ID"]), true);
            Assert.Empty(C_FSAK.IAFSB_Read(jahr, true).Rows);
            Assert.Single(C_FSAK.IAFSB_Read(jahr, false).Rows);
        }
    }
}
