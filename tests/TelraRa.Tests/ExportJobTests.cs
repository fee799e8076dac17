/*
 * Runs the export jobs for the authorities and the data-protection job against the test database
 * through the controller singletons, then checks the files, database rows and report PDFs they
 * leave behind. xUnit creates a new instance for each test, so the constructor and Dispose wrap
 * every test. The constructor swaps in the test bank's properties and a temporary output folder.
 * Dispose restores the properties, deletes the folder and removes the rows whose ids Person and
 * Konto recorded. Within a test, later assertions often read what earlier calls left, such as the
 * last TRANS_ID, dtErrors, written files or flags set in the database, so the call order inside
 * each test matters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using SBUL_BusinessLogic;
using Xunit;
using ZenmeVio;

namespace TelraRa.Tests
{
    /// <summary>
    /// The exports to the authorities and data protection, called as the front end calls them:
    /// AEOI, data protection, FSAK, KiStAM and §24c.
    /// </summary>
    public class ExportJobTests : IDisposable
    {
        /// <summary>
        /// Name/value pairs written into T_PROPERTY for every test; the exports read the bank's
        /// data from there, and later checks expect these values, for example BLZ 12345678 in the
        /// FZVE header record.
        /// </summary>
        private static readonly string[,] s_Kunde = {
            { "KundenName", "Testbank" }, { "KundenBLZ", "12345678" }, { "KundenBZStNr", "2612345678" }, { "KundenBZStAccID", "111" },
            { "KundenBZStAccID_AEOI", "222" }, { "KundenBZStAccID_FSAK", "333" }, { "KundenSteuerNr", "26/123/45678" }, { "KundenBAKNr", "999" } };
        /// <summary>
        /// The value each property had before the test; a null entry makes Dispose delete the
        /// property instead of restoring it.
        /// </summary>
        private readonly Dictionary<string, object> m_Alt = new Dictionary<string, object>();
        private readonly string m_Dir;
        /// <summary>
        /// The ids created through Person and Konto; Dispose deletes only rows with these ids,
        /// while Leeren wipes the whole tables.
        /// </summary>
        private readonly List<long> m_Personen = new List<long>(), m_Konten = new List<long>();

        public ExportJobTests()
        {
            TestDb.SignIn();
            for (int i = 0; i < s_Kunde.GetLength(0); i++)
            {
                // The old value must be read before the REPLACE below overwrites it, or Dispose
                // could not put it back.
                m_Alt[s_Kunde[i, 0]] = TestDb.Scalar("SELECT PROP_STRING FROM T_PROPERTY WHERE PROP_NAME='" + s_Kunde[i, 0] + "'");
                TestDb.Exec("REPLACE INTO T_PROPERTY (PROP_NAME, PROP_STRING) VALUES (@p0, @p1)", s_Kunde[i, 0], s_Kunde[i, 1]);
            }
            // Every export in the tests writes into this fresh folder, which Dispose deletes
            // recursively.
            m_Dir = TestDb.TempDir("exporte_");
            CCtrlStatistik.getInstance.PathReportsBuchhaltung = m_Dir;
            // PDF opening is switched off on the four report controllers, so creating a report
            // only stores it.
            foreach (CCtrlReport c in new CCtrlReport[] { CCtrlAeoi.getInstance, CCtrlFSAK.getInstance, CCtrlKista.getInstance, CCtrlP24c.getInstance })
                c.OpenPDF = false;
        }

        public void Dispose()
        {
            // Restores each saved property: it deletes the property when there was none before and
            // writes the old value back otherwise.
            foreach (KeyValuePair<string, object> kv in m_Alt)
                if (kv.Value == null)
                    TestDb.Exec("DELETE FROM T_PROPERTY WHERE PROP_NAME=@p0", kv.Key);
                else
                    TestDb.Exec("REPLACE INTO T_PROPERTY (PROP_NAME, PROP_STRING) VALUES (@p0, @p1)", kv.Key, kv.Value);
            Directory.Delete(m_Dir, true);
            // the rows of the test go again, so that jobs of other tests over all accounts do not meet them
            string k = string.Join(",", m_Konten.DefaultIfEmpty(0)), p = string.Join(",", m_Personen.DefaultIfEmpty(0));
            // The dependent tables are cleared by account id before T_KONTEN itself; the
            // person-keyed tables follow the same order, with T_PERSONEN last.
            foreach (string t in new[] { "T_REPORTS", "T_NACHTRAEGE", "T_AEOI_EXP", "T_KONTEN" })
                TestDb.Exec("DELETE FROM " + t + " WHERE KONTO_ID IN (" + k + ")");
            foreach (string t in new[] { "T_FSAK_EXP", "T_KISTAM_EXP", "T_KISTAM_INFO", "T_PERSONEN" })
                TestDb.Exec("DELETE FROM " + t + " WHERE PERSON_ID IN (" + p + ")");
            // These rows are found by key and not by id. In LIKE, the "_" matches any single
            // character, so the last statement removes every TechName of "P24" followed by at
            // least one character, such as the "P24" + person id that the FZVE test uses.
            TestDb.Exec("DELETE FROM T_NTART WHERE NACHTRAGS_TEXTZ='Z9'");
            TestDb.Exec("DELETE FROM T_ISOLAENDERCODES WHERE IsoNum IN ('250','756')");
            TestDb.Exec("DELETE FROM T_GPV_STD WHERE TechName LIKE 'P24_%'");
        }

        /// <summary>INSERT of the column/value pairs (a later pair overrides an earlier one); returns the new id.</summary>
        private static long Ins(string table, params object[] nv)
        {
            // Pairs are read two at a time: even positions are column names and odd positions are
            // values. An odd count makes nv[i + 1] throw.
            Dictionary<string, object> w = new Dictionary<string, object>();
            for (int i = 0; i < nv.Length; i += 2)
                w[(string)nv[i]] = nv[i + 1];
            // Parameters @p0, @p1, … follow the key order; a Dictionary enumerates Keys and Values
            // in matching order, so every name lines up with its value.
            return TestDb.Exec("INSERT INTO " + table + " (" + string.Join(",", w.Keys) + ") VALUES (" + string.Join(",", w.Keys.Select((k, i) => "@p" + i)) + ")", w.Values.ToArray());
        }

        /// <summary>The jobs over all accounts or persons: start from no accounts and persons.</summary>
        private static void Leeren()
        {
            // Accounts are deleted before persons. Rows removed here are not restored by Dispose.
            TestDb.Exec("DELETE FROM T_KONTEN");
            TestDb.Exec("DELETE FROM T_PERSONEN");
        }

        /// <summary>
        /// Fills the fixed test address and uses the name as PERSONEN_NR. Extra pairs come after
        /// the defaults, so through Ins they override them. The id is tracked for Dispose.
        /// </summary>
        private long Person(string name, string idnr, DateTime? geb, params object[] nv)
        {
            return Track(m_Personen, Ins("T_PERSONEN", new object[] { "NAME", name, "VORNAME", "Vera", "Steuer_IdNr", idnr, "GEBURTSDATUM", geb,
                "Strasse", "Weg", "HausNr", "1", "POSTLEITZAHL", "89073", "ORT", "Ulm", "PERSONEN_NR", name }.Concat(nv).ToArray()));
        }

        private long Konto(long pid, params object[] nv)
        {
            // The default opening date 2020-01-02 reappears as Einrichtungsdatum "20200102" in the
            // FZVE check.
            long id = Ins("T_KONTEN", new object[] { "PERSON_ID", pid, "SALDO", 1000m, "EROEFFNUNGSDATUM", new DateTime(2020, 1, 2, 10, 11, 12) }.Concat(nv).ToArray());
            // The account number can only be set once the new id is known; the tests then look for
            // "K" + id in the exports.
            TestDb.Exec("UPDATE T_KONTEN SET KONTONR=CONCAT('K', KONTO_ID) WHERE KONTO_ID=@p0", id);
            return Track(m_Konten, id);
        }

        private static long Track(List<long> l, long id)
        {
            l.Add(id);
            return id;
        }

        private static string[] Lines(string path)
        {
            // Removing "\r" makes CRLF and LF files split alike. RemoveEmptyEntries drops blank
            // lines, so the line counts in the tests count only non-empty lines.
            return File.ReadAllText(path).Replace("\r", "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void Settings_SaveLoadAndCheckPaths()
        {
            string fehlt = Path.Combine(m_Dir, "fehlt");
            CCtrlAeoi a = CCtrlAeoi.getInstance;
            CCtrlFSAK f = CCtrlFSAK.getInstance;
            CCtrlKista k = CCtrlKista.getInstance;
            CCtrlP24c p = CCtrlP24c.getInstance;
            CCtrlDSchutz d = CCtrlDSchutz.getInstance;
            // The stored settings are saved in this order (AEOI export, AEOI import, FSAK, KiStAM,
            // §24c, data protection), and the finally block restores them by index.
            string[] alt = { a.PathExport, a.PathImport, f.PathExportFSAK, k.PathExportKista, p.PathExportP24c, d.PathExport };
            decimal min = a.Min4Aeoi;
            int jahre = d.Jahre;
            try
            {
                // All paths point at the existing test folder, and the values saved with them are
                // the ones the later Load must bring back.
                a.PathExport = a.PathImport = f.PathExportFSAK = k.PathExportKista = p.PathExportP24c = d.PathExport = m_Dir;
                a.Min4Aeoi = 1000m;
                d.Jahre = 7;
                Assert.True(a.SaveSettingsAEOI() && f.SaveSettingsFSAK() && k.SaveSettingsKista() && p.SaveSettingsP24c() && d.SaveExportSettings());
                // The folder "fehlt" is never created, so these paths do not exist. The new limit
                // and year count stay in memory only and are not saved.
                a.PathExport = f.PathExportFSAK = k.PathExportKista = p.PathExportP24c = d.PathExport = fehlt;
                a.Min4Aeoi = 1m;
                d.Jahre = 1;
                // Four controllers signal a missing export folder by throwing; the data-protection
                // check returns false instead.
                Assert.Throws<Exception>(() => a.Check_Export_Path());
                Assert.Throws<Exception>(() => f.Check_Export_Path());
                Assert.Throws<Exception>(() => k.Check_Export_Path());
                Assert.Throws<Exception>(() => p.Check_Export_Path());
                Assert.False(d.Check_ExportPath());
                // Loading must replace the unsaved in-memory values with the saved m_Dir, 1000 and
                // 7.
                Assert.True(a.LoadSettingsAEOI() && f.LoadSettingsFSAK() && k.LoadSettingsKista() && p.LoadSettingsP24c() && d.LoadExportSettings());
                Assert.Equal(new[] { m_Dir, m_Dir, m_Dir, m_Dir, m_Dir }, new[] { a.PathExport, f.PathExportFSAK, k.PathExportKista, p.PathExportP24c, d.PathExport });
                Assert.Equal(1000m, a.Min4Aeoi);
                Assert.Equal(7, d.Jahre);
                Assert.True(a.Check_Export_Path() && a.Check_Import_Path() && f.Check_Export_Path() && k.Check_Export_Path() && p.Check_Export_Path() && d.Check_ExportPath());
            }
            finally
            {
                // The original settings are written back even when an assertion failed, so the
                // stored settings are the same after the test as before it.
                a.PathExport = alt[0]; a.PathImport = alt[1]; f.PathExportFSAK = alt[2]; k.PathExportKista = alt[3]; p.PathExportP24c = alt[4]; d.PathExport = alt[5];
                a.Min4Aeoi = min; d.Jahre = jahre;
                a.SaveSettingsAEOI(); f.SaveSettingsFSAK(); k.SaveSettingsKista(); p.SaveSettingsP24c(); d.SaveExportSettings();
            }
        }

        // ---------- AEOI ----------

        private const int Jahr = 2024;

        /// <summary>France (reportable since 2017) and three persons living there: two reportable accounts, two not.</summary>
        private long[] AeoiBestand()
        {
            // Deleting first lets the codes be inserted again if an earlier run left them behind.
            TestDb.Exec("DELETE FROM T_ISOLAENDERCODES WHERE IsoNum IN ('250','756')");
            // France (250) has reporting duty 1 and Switzerland (756) has 0; only persons from a
            // country with duty can be selected.
            Ins("T_ISOLAENDERCODES", "IsoNum", "250", "CRS_Beitritt", 2017, "CRS_IsoAlpha2", "FR", "Meldepflicht", 1, "IsoAlpha2", "FR");
            Ins("T_ISOLAENDERCODES", "IsoNum", "756", "CRS_Beitritt", 2017, "CRS_IsoAlpha2", "CH", "Meldepflicht", 0, "IsoAlpha2", "CH");
            long p1 = Person("Dupont", null, new DateTime(1970, 5, 6), "AuslandsAdresse", 1, "ISO_LAENDER_CODE", "250", "eTIN", "FR123");
            long p2 = Person("Martin", "98765432109", null, "AuslandsAdresse", 1, "ISO_LAENDER_CODE", "250");
            long p3 = Person("Keller", null, null, "AuslandsAdresse", 1, "ISO_LAENDER_CODE", "756");
            // The first person's open account holds 2000, above the 875 limit the tests set.
            long offen = Konto(p1, "SALDO", 2000m);
            TestDb.Exec("DELETE FROM T_NTART WHERE NACHTRAGS_TEXTZ='Z9'");
            // An entry type flagged as AEOI interest, so the booking of 12.5 on 31 December of
            // Jahr shows up as NACHTRAGS_BETRAG of that account.
            Ins("T_NTART", "NACHTRAGS_TEXTZ", "Z9", "TechName", "AEOIZINS", "AEOI_Zins", 1);
            Ins("T_NACHTRAEGE", "KONTO_ID", offen, "BUCHUNGS_TAG", new DateTime(Jahr, 12, 31), "NACHTRAGS_TEXTZ", "Z9", "NACHTRAGS_BETRAG", 12.5m);
            // This account was closed during Jahr and paid out 900, so it is reportable although
            // its balance is 0.
            long zu = Konto(p2, "SALDO", 0m, "StatusClosed", 1, "Auszahlung", 900m, "Aufloesungsdatum", new DateTime(Jahr, 6, 1));
            Konto(p1, "SALDO", 100m);                                                                                   // below 875
            Konto(p2, "SALDO", 0m, "StatusClosed", 1, "Auszahlung", 900m, "Aufloesungsdatum", new DateTime(Jahr - 1, 6, 1)); // closed the year before
            Konto(p3, "SALDO", 5000m);                                                                                  // not reportable country
            // Only the two accounts expected to be reportable are returned; the other three are
            // controls.
            return new[] { offen, zu };
        }

        [Fact]
        public void Aeoi_SelectionAndCountryErrors()
        {
            Leeren();
            CCtrlAeoi c = CCtrlAeoi.getInstance;
            c.Min4Aeoi = 875m;
            long[] ids = AeoiBestand();
            // An extra resident of France with LAND_KZ 400; the test expects its account in both
            // the AEOI and the FATCA selection.
            long usa = Konto(Person("Smith", null, null, "AuslandsAdresse", 1, "LAND_KZ", "400", "ISO_LAENDER_CODE", "250"), "SALDO", 50000m);
            DataTable dt = c.GetKontenAeoi(Jahr);
            // The selection is compared after sorting by id, so it must hold exactly these three
            // accounts and none of the controls.
            Assert.Equal(new[] { ids[0], ids[1], usa }, dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["KONTO_ID"])).OrderBy(x => x));
            Assert.Equal(12.5m, dt.Select("KONTO_ID=" + ids[0])[0]["NACHTRAGS_BETRAG"]);
            Assert.Equal(new[] { usa }, c.GetKontenFatca(Jahr).Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["KONTO_ID"])));
            // the open accounts of persons without a federal state (BLAND_ID XX)
            Assert.Null(CCtrlAeoi.ReadAEOI());
            long xx = Konto(Person("Xaver", null, null, "BLAND_ID", "XX", "eTIN", "E1"));
            DataRow ra = CCtrlAeoi.ReadAEOI().Rows.Cast<DataRow>().Single();
            // The single row for the person with BLAND_ID XX carries the person's eTIN and the
            // country code DE.
            Assert.Equal(new object[] { xx, "E1", "DE" }, new[] { Convert.ToInt64(ra["KONTO_ID"]), ra["eTIN"], ra["CountryCode"] });

            // mode 0: German name without German codes; 1: foreign name without a code; 2: German code
            Person("A", null, null, "LAND", "Deutschland", "LAND_KZ", "", "ISO_LAENDER_CODE", "");
            Person("B", null, null, "LAND", "Frankreich", "LAND_KZ", "", "ISO_LAENDER_CODE", "250");
            Person("C", null, null, "LAND", "", "LAND_KZ", "004", "ISO_LAENDER_CODE", "");
            Person("D", null, null, "LAND", "", "LAND_KZ", "", "ISO_LAENDER_CODE", "276");
            Person("E", null, null, "LAND", "Schweiz", "LAND_KZ", "276", "ISO_LAENDER_CODE", "004"); // codes the wrong way round: no German code
            // The five persons differ only in LAND, LAND_KZ and ISO_LAENDER_CODE; each mode counts
            // its own kind of country error.
            Assert.Equal(new[] { 1, 1, 2 }, new[] { c.GetAnzahlKorrekturen(0), c.GetAnzahlKorrekturen(1), c.GetAnzahlKorrekturen(2) });
        }

        [Fact]
        public void Aeoi_DoExport_WritesSelectionAsCsv()
        {
            Leeren();
            CCtrlAeoi c = CCtrlAeoi.getInstance;
            c.Min4Aeoi = 875m;
            long[] ids = AeoiBestand();
            DataTable dt = c.GetKontenAeoi(Jahr);
            string file = Path.Combine(m_Dir, "aeoi.csv");
            long tid = 0;
            // DoExport returns 0 here and reports the id of the transaction it created through
            // tid.
            Assert.Equal(0, c.DoExport(CCtrlAeoi.AeoiMode.M_AEOI, file, dt, ref tid));
            string[] l = Lines(file);
            Assert.Contains("KONTO_ID", l[0]);
            Assert.Contains("CRS_ISOALPHA2", l[0]);
            // One header line plus one line per selected account: 1 + 2 = 3.
            Assert.Equal(3, l.Length);
            Assert.Contains(l, z => z.Contains("Dupont") && z.Contains("FR"));
            // The transaction is stored with type 3, and the written file is registered in
            // T_REPORTFILES.
            Assert.Equal("3", TestDb.Scalar("SELECT Typ FROM T_TRANS WHERE TRANS_ID=" + tid));
            Assert.NotNull(TestDb.Scalar("SELECT R_ID FROM T_REPORTFILES WHERE Datei LIKE '%aeoi.csv'"));
        }

        [Fact]
        public void Aeoi_ExportXml_ImportReply_AndReexportRules()
        {
            Leeren();
            CCtrlAeoi c = CCtrlAeoi.getInstance;
            c.Min4Aeoi = 875m;
            long[] ids = AeoiBestand();
            // An empty selection is refused with an exception.
            Assert.Throws<Exception>(() => c.Export_AEOI(Jahr, new DataTable(), C_Aeoi.DocTypeIndicator.OECD1, m_Dir, false, 100, false));

            DataTable dt = c.GetKontenAeoi(Jahr);
            // test run, split at maxdata-5: two files of one account each, nothing in the database
            string test = Directory.CreateDirectory(Path.Combine(m_Dir, "test")).FullName;
            // With maxdata 6 and the split at maxdata − 5, each file holds 6 − 5 = 1 account, so
            // the two accounts give two TEST_ files. A test run stores no file rows.
            Assert.Equal(0, c.Export_AEOI(Jahr, dt, C_Aeoi.DocTypeIndicator.OECD1, test, false, 6, true));
            string[] files = Directory.GetFiles(test, "TEST_*.xml");
            Assert.Equal(2, files.Length);
            Assert.All(files, f => { XmlDocument t = new XmlDocument(); t.Load(f); Assert.Single(t.GetElementsByTagName("AccountReport", C_Aeoi.NS_CRS).Cast<XmlNode>()); });
            Assert.Empty(TestDb.Read("SELECT ID_FIL FROM T_AEOI_FIL WHERE TRANS_ID=" + c.TRANS_ID).Rows);

            // A production run with maxdata 100 puts both accounts into one file and one
            // T_AEOI_FIL row of this transaction.
            Assert.Equal(0, c.Export_AEOI(Jahr, dt, C_Aeoi.DocTypeIndicator.OECD1, m_Dir, false, 100, false));
            DataTable fil = TestDb.Read("SELECT * FROM T_AEOI_FIL WHERE TRANS_ID=" + c.TRANS_ID);
            Assert.Single(fil.Rows);
            string file = Path.Combine(m_Dir, fil.Rows[0]["Dateiname"].ToString());
            XmlDocument x = new XmlDocument();
            x.Load(file);
            XmlNamespaceManager ns = new C_Aeoi().GetNSManager(x);
            // The MessageRefId written into the file is the one stored on the file row; replies
            // are matched through it.
            Assert.Equal(fil.Rows[0]["MsgRefId"], x.SelectSingleNode("//crs:MessageRefId", ns).InnerText);
            XmlNodeList reps = x.SelectNodes("//crs:AccountReport", ns);
            // a French resident's German tax id is issued by Germany
            XmlNode tin = x.SelectSingleNode("//crs:AccountReport[crs:AccountNumber='K" + ids[1] + "']//crs:TIN", ns);
            Assert.Equal(new[] { "98765432109", "DE" }, new[] { tin.InnerText, tin.Attributes["issuedBy"].Value });
            Assert.Equal(new[] { "K" + ids[0], "K" + ids[1] }.OrderBy(s => s), reps.Cast<XmlNode>().Select(n => n["crs:AccountNumber"].InnerText).OrderBy(s => s));
            // One T_AEOI_EXP row per account, each with the DocRefId that replies use to name a
            // record.
            DataTable exp = TestDb.Read("SELECT KONTO_ID, DocRefId FROM T_AEOI_EXP WHERE ID_FIL=" + fil.Rows[0]["ID_FIL"] + " ORDER BY KONTO_ID");
            Assert.Equal(ids, exp.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])));

            // waiting for the reply: refused
            Assert.Equal(2, c.Export_AEOI(Jahr, dt, C_Aeoi.DocTypeIndicator.OECD1, m_Dir, false, 100, false));
            Assert.Contains("Warte auf Import", c.dtErrors.Rows[0]["Fehler"].ToString());
            // The report is built from dtErrors and stored under the transaction, so the refusal
            // text must show up in its PDF.
            c.CreateReport_AEOI_Export(c.dtErrors);
            Assert.Contains("Warte auf Import", TestDb.ReportPdf(c.TRANS_ID, "AEOIExp"));

            // the reply names the second account with an error
            string reply = Path.Combine(m_Dir, "reply.xml");
            // The reply accepts the file but names one record in error: exp.Rows[1][1] is the
            // DocRefId of ids[1], because exp is sorted by KONTO_ID and the earlier assertion
            // fixed that order.
            File.WriteAllText(reply, "<csm:CRSStatusMessage_OECD xmlns:csm=\"urn:oecd:ties:csm:v2\"><csm:CRSStatusMessage><csm:OriginalMessage><csm:OriginalMessageRefID>"
                + fil.Rows[0]["MsgRefId"] + "</csm:OriginalMessageRefID></csm:OriginalMessage><csm:ValidationErrors><csm:RecordError><csm:Code>80010</csm:Code><csm:Details>TIN fehlt</csm:Details><csm:DocRefIDInError>"
                + exp.Rows[1][1] + "</csm:DocRefIDInError></csm:RecordError></csm:ValidationErrors><csm:ValidationResult><csm:Status>Accepted</csm:Status></csm:ValidationResult></csm:CRSStatusMessage></csm:CRSStatusMessage_OECD>");
            // The import writes its own transaction id into every row of the file and stores the
            // error code only for the named record; the other record gets an empty code.
            Assert.True(c.Import_AEOI(0, reply));
            DataTable imp = TestDb.Read("SELECT TRANS_ID_Import, FehlerID FROM T_AEOI_EXP WHERE ID_FIL=" + fil.Rows[0]["ID_FIL"] + " ORDER BY KONTO_ID");
            Assert.Equal(c.TRANS_ID, Convert.ToInt64(imp.Rows[0][0]));
            Assert.Equal("", imp.Rows[0][1]);
            Assert.Equal("80010", imp.Rows[1][1]);

            // reported accounts are refused, the account with an error is sent again
            Assert.Equal(1, c.Export_AEOI(Jahr, dt, C_Aeoi.DocTypeIndicator.OECD1, m_Dir, false, 100, false));
            Assert.Contains("erfolgreich gemeldet", c.dtErrors.Rows[0]["Fehler"].ToString());
            Assert.Equal(ids[1], Convert.ToInt64(TestDb.Scalar("SELECT E.KONTO_ID FROM T_AEOI_EXP E JOIN T_AEOI_FIL F ON E.ID_FIL=F.ID_FIL WHERE F.TRANS_ID=" + c.TRANS_ID)));

            // a reply that rejects the whole file is stored on the file row
            File.WriteAllText(reply, "<m xmlns:csm=\"urn:oecd:ties:csm:v2\"><csm:OriginalMessageRefID>" + fil.Rows[0]["MsgRefId"]
                + "</csm:OriginalMessageRefID><csm:FileError><csm:Code>50005</csm:Code><csm:Details>Schema</csm:Details></csm:FileError></m>");
            // A file-level error makes the import throw, yet the code 50005 is still written on
            // the file row.
            Assert.Throws<Exception>(() => c.Import_AEOI(0, reply));
            Assert.Equal("50005", TestDb.Scalar("SELECT FehlerID FROM T_AEOI_FIL WHERE ID_FIL=" + fil.Rows[0]["ID_FIL"]));

            // a reply that accepts the re-sent file without record errors: its account counts as reported
            File.WriteAllText(reply, "<m xmlns:csm=\"urn:oecd:ties:csm:v2\"><csm:OriginalMessageRefID>" + TestDb.Scalar("SELECT F.MsgRefId FROM T_AEOI_FIL F JOIN T_AEOI_EXP E ON E.ID_FIL=F.ID_FIL WHERE E.KONTO_ID=" + ids[1] + " ORDER BY F.ID_FIL DESC LIMIT 1")
                + "</csm:OriginalMessageRefID><csm:ValidationResult><csm:Status>Accepted</csm:Status></csm:ValidationResult></m>");
            Assert.True(c.Import_AEOI(0, reply));
            // With both accounts reported, a new export refuses both, and every error line says
            // so.
            Assert.Equal(2, c.Export_AEOI(Jahr, dt, C_Aeoi.DocTypeIndicator.OECD1, m_Dir, false, 100, false));
            Assert.All(c.dtErrors.Rows.Cast<DataRow>(), r => Assert.Contains("erfolgreich gemeldet", r["Fehler"].ToString()));
        }

        // ---------- Datenschutz ----------

        [Fact]
        public void DSchutz_PreviewBackupAndAnonymise()
        {
            Leeren();
            CCtrlDSchutz c = CCtrlDSchutz.getInstance;
            c.Jahre = 10;
            // Replacement text for names and addresses that the checks below expect after
            // anonymising.
            c.DefName = c.DefAdr = "gelöscht";
            c.KeineVerlustmeldung = false;
            // Twelve years back is outside the 10-year period, while the closure two years back is
            // inside it.
            DateTime alt = DateTime.Today.AddYears(-12);
            long a = Person("Alt", "12345678901", new DateTime(1950, 1, 1));
            long ka = Konto(a, "StatusClosed", 1, "Aufloesungsdatum", alt, "IBAN", "DE02120300000000202051", "DestInhaber", "Alt");
            long b = Person("Kunde", null, null);
            Konto(b, "StatusClosed", 1, "Aufloesungsdatum", alt);
            Konto(b);                                                                    // still open
            long e = Person("Neu", null, null);
            Konto(e, "StatusClosed", 1, "Aufloesungsdatum", DateTime.Today.AddYears(-2)); // inside the period
            long o = Person("Ohne", null, null);                                          // no account
            // A person already marked anonymous, which no count may include.
            Person("Schon", null, null, "Anonym", 1);

            // Only "Alt" has solely closed accounts older than the period; "Kunde" still has an
            // open account. The accounts counted are the two old closed ones.
            Assert.Equal(1, c.getDSAnzahlPersonen(10));
            Assert.Equal(1, c.getDSPersonenOhneKontoAnzahl());
            Assert.Equal(2, c.getDSKontenAnzahl(10));
            string file = Path.Combine(m_Dir, "backup.csv");
            // Two persons are backed up and anonymised: "Alt" and "Ohne", the person without any
            // account.
            Assert.Equal(2, c.ExportUndAnonymisieren(file));

            string[] l = Lines(file);
            // One header line plus the two persons.
            Assert.Equal(3, l.Length);
            Assert.Contains(l, z => z.Contains("Alt") && z.Contains("12345678901"));
            Assert.Contains(l, z => z.Contains("Ohne"));
            DataTable p = TestDb.Read("SELECT PERSON_ID, NAME, Steuer_IdNr, Anonym, Status FROM T_PERSONEN WHERE PERSON_ID IN (" + a + "," + o + "," + b + ") ORDER BY PERSON_ID");
            // Rows are sorted by PERSON_ID, which is creation order here: row 0 is "Alt", row 1
            // "Kunde", row 2 "Ohne". Anonymising replaces the name, empties the tax id and sets
            // Anonym 1 and Status 0.
            Assert.Equal(new object[] { "gelöscht", "", 1, 0 }, new object[] { p.Rows[0]["NAME"], p.Rows[0]["Steuer_IdNr"], Convert.ToInt32(p.Rows[0]["Anonym"]), Convert.ToInt32(p.Rows[0]["Status"]) });
            Assert.Equal("Kunde", p.Rows[1]["NAME"]);
            Assert.Equal("gelöscht", p.Rows[2]["NAME"]);
            // The account's bank data is cleared too: the IBAN is emptied and the holder's name
            // replaced.
            Assert.Equal("", TestDb.Scalar("SELECT IBAN FROM T_KONTEN WHERE KONTO_ID=" + ka));
            Assert.Equal("gelöscht", TestDb.Scalar("SELECT DestInhaber FROM T_KONTEN WHERE KONTO_ID=" + ka));

            // nothing left to do
            Assert.Equal(0, c.ExportUndAnonymisieren(Path.Combine(m_Dir, "backup2.csv")));
        }

        // ---------- FSAK ----------

        [Fact]
        public void FSAK_ExportCsvWithErrorReport()
        {
            // A year between 3000 and 3899 keeps this test's T_REPORTS and T_FSAK_EXP rows apart
            // from other runs, because this test does not call Leeren.
            int jahr = 3000 + new Random().Next(0, 900);
            CCtrlFSAK c = CCtrlFSAK.getInstance;
            // Before any data exists for the year, the export throws.
            Assert.Throws<Exception>(() => c.Export_FSAK(0, 1, 100, m_Dir, true, jahr, true));
            long p1 = Person("Fsak", "12345678901", new DateTime(1960, 2, 3), "FSA", 1);
            long p2 = Person("Ohne", null, null, "FSA", 1);
            foreach (long p in new[] { p1, p2 })
                Ins("T_REPORTS", "KONTO_ID", Konto(p), "Jahr", jahr, "Zinsaufwand", 20m, "FSA", 1, "Storniert", 0);

            // the XML type is refused before a file row is written
            Assert.Contains("Nur DateiTyp CSV erlaubt", Assert.Throws<Exception>(() => c.Export_FSAK(0, 0, 1, m_Dir, true, jahr, true)).Message);
            Assert.Equal(0L, Convert.ToInt64(TestDb.Scalar("SELECT COUNT(*) FROM T_FSAK_FIL WHERE TRANS_ID=" + c.TRANS_ID)));

            // The person without a tax id is the one error (return value 1), and only the other
            // person is written.
            Assert.Equal(1, c.Export_FSAK(0, 1, 100, m_Dir, true, jahr, true));
            Assert.Contains("Keine Steuer-IdNr", c.dtErrors.Rows[0]["Fehler"].ToString());
            string[] l = Lines(Path.Combine(m_Dir, c.Filenames[0]));
            Assert.Equal("#v6.2", l[0]);
            string[] f = l[1].Split(';');
            // A record has 42 fields; amounts use a decimal comma (20m gives "20,00"), and the
            // name sits at index 9.
            Assert.Equal(42, f.Length);
            Assert.Equal(new[] { jahr.ToString(), "1", "20,00", "12345678901", "Fsak" }, new[] { f[2], f[3], f[5], f[6], f[9] });
            // The version line plus one record: the person with the error is left out of the file.
            Assert.Equal(2, l.Length);
            Assert.Equal(c.Filenames[0], TestDb.Scalar("SELECT Dateiname FROM T_FSAK_FIL WHERE TRANS_ID=" + c.TRANS_ID));
            // The written person is marked as exported for the year.
            Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("SELECT Exportiert FROM T_FSAK_EXP WHERE Jahr=" + jahr + " AND PERSON_ID=" + p1)));
            c.CreateReport_FSAK_Export(jahr, 2, c.dtErrors, m_Dir);
            Assert.Contains("Keine Steuer-IdNr", TestDb.ReportPdf(c.TRANS_ID, "FSAKExp"));
        }

        // ---------- KiStAM ----------

        private long[] KistaBestand()
        {
            // Starts from empty tables, because the KiStAM queries read all persons.
            Leeren();
            long mit = Person("Mit", "12345678901", new DateTime(1960, 2, 3));
            long ohne = Person("Ohne", "", new DateTime(1990, 12, 24));
            long fehler = Person("Fehler", null, null);
            long zu = Person("Zu", null, new DateTime(1980, 1, 1));
            Konto(mit); Konto(ohne); Konto(fehler);
            // "Zu" has one closed account and one Auffang account; "Mit" is the only person with
            // both a tax id and a birth date.
            Konto(zu, "StatusClosed", 1);
            Konto(zu, "IsAuffang", 1);
            return new[] { mit, ohne, fehler, zu };
        }

        [Fact]
        public void KiStAM_RegelAnfrage_ListAndXmlFile()
        {
            long[] p = KistaBestand();
            CCtrlKista c = CCtrlKista.getInstance;
            // All four persons are due for a regular query; the Status1 list holds only "Mit", the
            // one with a tax id.
            Assert.Equal(4, CCtrlKista.ReadKistamRegelAnfrageAnzahl());
            Assert.Equal(new[] { p[0] }, CCtrlKista.ReadKistamRegelAnfrage(C_KiStA.Anfrageart.Status1).Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["PERSON_ID"])));
            Assert.Equal(3, CCtrlKista.ReadKistamRegelAnzahl(1, 0, 0, false, false));
            // Setting the fourth flag narrows the count from 3 to 1.
            Assert.Equal(1, CCtrlKista.ReadKistamRegelAnzahl(1, 0, 0, true, false));

            // Status2 without a birth date is an error: "Fehler" is reported in dtErrors, and the
            // return value counts it.
            Assert.Equal(1, c.Export_KiStAM_RegelAnfrage(C_ElmaBase.DateiTyp.XML, C_ElmaBase.DateiZiel.ELMA, m_Dir, 100, C_KiStA.Anfrageart.Status2, false, true));
            Assert.Equal(new object[] { "Fehler", "Kein Geburtsdatum" }, new[] { c.dtErrors.Rows[0][1], c.dtErrors.Rows[0][3] });
            DataTable fil = TestDb.Read("SELECT ID_FIL, Dateiname FROM T_KISTAM_FIL WHERE TRANS_ID=" + c.TRANS_ID);
            XmlDocument x = new XmlDocument();
            x.Load(Path.Combine(m_Dir, fil.Rows[0][1].ToString()));
            XmlNamespaceManager ns = new XmlNamespaceManager(x.NameTable);
            ns.AddNamespace("k", C_KiStA.NS_KISTAM);
            // the regular query also asks for holders of an Auffang account (only the filtered list leaves them out)
            XmlNodeList a = x.SelectNodes("//k:Anfrage", ns);
            Assert.Equal(new[] { p[1].ToString(), p[3].ToString() }, a.Cast<XmlNode>().Select(n => n["Ordnungskriterium", C_KiStA.NS_KISTAM].InnerText));
            // The comment node right before the first query names the query kind, Art 3.
            Assert.Equal("Regelanfrage Art 3", a[0].PreviousSibling.Value);
            // Each query's DatensatzUUID is stored in T_KISTAM_EXP with AnfrageArt 3 and
            // ReturnCode −1 until a reply arrives.
            Assert.Equal(TestDb.Scalar("SELECT UUID FROM T_KISTAM_EXP WHERE ID_FIL=" + fil.Rows[0][0] + " AND PERSON_ID=" + p[1] + " AND AnfrageArt=3 AND ReturnCode=-1"),
                a[0]["DatensatzUUID", C_KiStA.NS_KISTAM].InnerText);
            c.CreateReport_KiStAM_Export(c.dtErrors);
            Assert.Contains("Kein Geburtsdatum", TestDb.ReportPdf(c.TRANS_ID, "KISTAMExp"));
        }

        [Fact]
        public void KiStAM_RegelAnfrage_Csv()
        {
            Leeren();
            CCtrlKista c = CCtrlKista.getInstance;
            // With no persons left after Leeren, the CSV export throws instead of writing an empty
            // file.
            Assert.Throws<Exception>(() => c.Export_KiStAM_RegelAnfrage(C_ElmaBase.DateiTyp.CSV, C_ElmaBase.DateiZiel.ELMA, m_Dir, 100, C_KiStA.Anfrageart.Status1, false, false));
            long[] p = KistaBestand();
            Assert.Equal(0, c.Export_KiStAM_RegelAnfrage(C_ElmaBase.DateiTyp.CSV, C_ElmaBase.DateiZiel.ELMA, m_Dir, 100, C_KiStA.Anfrageart.Status1, false, false));
            string[] l = Lines(Path.Combine(m_Dir, TestDb.Scalar("SELECT Dateiname FROM T_KISTAM_FIL WHERE TRANS_ID=" + c.TRANS_ID).ToString()));
            // Three header lines come first: the two version lines and the column names.
            Assert.Equal(new[] { "#v2.0", "#ve2.3.0", "Ordnungskriterium;Anfragedatum;Grund der Anfrage;Identifikationsnummer;Geburtsdatum" }, l.Take(3));
            // The one record is "Mit": ordering key = person id, today's date, reason 0, tax id
            // and birth date in dd.MM.yyyy.
            Assert.Equal(p[0] + ";" + DateTime.Today.ToString("dd.MM.yyyy") + ";0;12345678901;03.02.1960", l[3]);
            Assert.Equal(4, l.Length);
        }

        [Fact]
        public void KiStAM_AnlassAnfrage_CsvForChosenPersons()
        {
            long[] p = KistaBestand();
            CCtrlKista c = CCtrlKista.getInstance;
            // The chosen persons come with an AnfrageGrund column, which the export carries into
            // the file and into T_KISTAM_EXP.
            DataTable dt = TestDb.Read("SELECT *, 1 AS AnfrageGrund FROM T_PERSONEN WHERE PERSON_ID IN (" + p[1] + "," + p[2] + ") ORDER BY PERSON_ID");
            // Of the two chosen persons one is reported as an error, so the file holds the three
            // header lines and one record.
            Assert.Equal(1, c.Export_KiStAM_AnlassAnfrage(dt, C_ElmaBase.DateiTyp.CSV, C_ElmaBase.DateiZiel.ELMA, m_Dir, 100, C_KiStA.Anfrageart.Status2, false, false));
            string[] l = Lines(Path.Combine(m_Dir, TestDb.Scalar("SELECT Dateiname FROM T_KISTAM_FIL WHERE TRANS_ID=" + c.TRANS_ID).ToString()));
            Assert.Equal(4, l.Length);
            string[] f = l[3].Split(';');
            // Field 9 holds "I" and field 15 the town from the fixed test address.
            Assert.Equal(new[] { p[1].ToString(), "1", "Ohne", "24.12.1990", "I", "Ulm" }, new[] { f[0], f[2], f[4], f[8], f[9], f[15] });
            Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("SELECT AnfrageGrund FROM T_KISTAM_EXP WHERE PERSON_ID=" + p[1] + " ORDER BY ID_EXP DESC")));
        }

        [Fact]
        public void KiStAM_Adressen_CsvAndObjectionFlag()
        {
            long[] p = KistaBestand();
            // Only "Ohne" and "Fehler" fall under these arguments.
            Assert.Equal(2, CCtrlKista.ReadAdressenAnzahl(1, 0, 0, true, false));
            Assert.True(CCtrlKista.getInstance.Export_Adressen(1, 0, 0, true, false, m_Dir, true));
            string[] l = Lines(Directory.GetFiles(m_Dir, "AdrLst_*.csv").Single());
            Assert.Equal(3, l.Length);
            Assert.Contains(l, z => z.Contains("Ohne") && z.Contains("89073"));
            // The export sets the objection flag exactly for the two exported persons, in the
            // order mit, ohne, fehler, zu.
            Assert.Equal(new[] { 0, 1, 1, 0 }, p.Select(id => Convert.ToInt32(TestDb.Scalar("SELECT KISTAM_Widerspruch FROM T_PERSONEN WHERE PERSON_ID=" + id))));
            // After the export, the count with the last argument set finds those two flagged
            // persons.
            Assert.Equal(2, CCtrlKista.ReadKistamRegelAnzahl(1, 0, 0, false, true));
        }

        [Fact]
        public void KiStAM_ImportReplyAndFeedback()
        {
            long[] p = KistaBestand();
            CCtrlKista c = CCtrlKista.getInstance;
            // The Status2 export stores UUIDs for "Ohne" and "Zu", which the reply below must
            // quote.
            c.Export_KiStAM_RegelAnfrage(C_ElmaBase.DateiTyp.XML, C_ElmaBase.DateiZiel.ELMA, m_Dir, 100, C_KiStA.Anfrageart.Status2, false, true);
            string uuid = TestDb.Scalar("SELECT UUID FROM T_KISTAM_EXP WHERE PERSON_ID=" + p[1] + " ORDER BY ID_EXP DESC").ToString();
            string uuid3 = TestDb.Scalar("SELECT UUID FROM T_KISTAM_EXP WHERE PERSON_ID=" + p[3] + " ORDER BY ID_EXP DESC").ToString();
            string reply = Path.Combine(m_Dir, "ELMA_KISTARM.xml");
            // Two answers: an Art 3 answer for "Ohne" with a new tax id and rate 9.00, and an Art
            // 2 answer for "Zu" with an event date and rate 8.
            File.WriteAllText(reply, "<KiStAM_Antwort xmlns=\"urn:bzst:elma:kistam\"><Antworten><Antwort><DatensatzUUID>" + uuid + "</DatensatzUUID><Ordnungskriterium>" + p[1]
                + "</Ordnungskriterium><Anfrageart>3</Anfrageart><ReturnCode>0</ReturnCode><IdNr>10987654321</IdNr><KiStAM>rk</KiStAM><KiStSatz>9.00</KiStSatz></Antwort>"
                + "<Antwort><DatensatzUUID>" + uuid3 + "</DatensatzUUID><Ordnungskriterium>" + p[3] + "</Ordnungskriterium><Anfrageart>2</Anfrageart><ReturnCode>0</ReturnCode>"
                + "<AnlassDatum>2025-04-01</AnlassDatum><KiStAM>ev</KiStAM><KiStSatz>8</KiStSatz></Antwort></Antworten></KiStAM_Antwort>");
            // The reply is recognised as an answer file before it is imported; the import returns
            // one row per answer.
            Assert.True(CCtrlKista.PruefeAufAntwortDatei(C_ElmaBase.DateiTyp.XML, reply));
            DataTable dt = c.Import_KiStAM(C_ElmaBase.DateiTyp.XML, reply);
            Assert.Equal(2, dt.Rows.Count);
            // an event reply is valid from its date, and Art 2 leaves the tax id as it is
            Assert.Equal(new DateTime(2025, 4, 1), TestDb.Scalar("SELECT GueltigVon FROM T_KISTAM_INFO WHERE KiStAM='ev' AND PERSON_ID=" + p[3]));
            Assert.Equal(DateTime.Today.Year, Convert.ToInt32(TestDb.Scalar("SELECT Jahr FROM T_KISTAM_EXP WHERE UUID='" + uuid3 + "'")));
            Assert.Equal(DBNull.Value, TestDb.Scalar("SELECT Steuer_IdNr FROM T_PERSONEN WHERE PERSON_ID=" + p[3]));
            Assert.Equal("10987654321", TestDb.Scalar("SELECT Steuer_IdNr FROM T_PERSONEN WHERE PERSON_ID=" + p[1]));
            DataTable exp = TestDb.Read("SELECT TRANS_ID_Import, ReturnCode, KiStAM, KiStSatz, Jahr FROM T_KISTAM_EXP WHERE UUID='" + uuid + "'");
            // Each export row gets the import's transaction, return code 0, church tax data and a
            // year. For the Art 3 answer that year is the next one, and its info row is valid from
            // 1 January of that year.
            Assert.Equal(new object[] { c.TRANS_ID, 0, "rk", 9m, DateTime.Today.Year + 1 }, new object[] { Convert.ToInt64(exp.Rows[0][0]), Convert.ToInt32(exp.Rows[0][1]), exp.Rows[0][2], Convert.ToDecimal(exp.Rows[0][3]), Convert.ToInt32(exp.Rows[0][4]) });
            DataTable info = TestDb.Read("SELECT IDNr, KiStAM, KiStSatz, GueltigVon FROM T_KISTAM_INFO WHERE PERSON_ID=" + p[1]);
            Assert.Equal(new object[] { "10987654321", "rk", 9m, new DateTime(DateTime.Today.Year + 1, 1, 1) }, new[] { info.Rows[0][0], info.Rows[0][1], Convert.ToDecimal(info.Rows[0][2]), info.Rows[0][3] });
            // The import also writes a CSV copy next to the reply file.
            Assert.True(File.Exists(Path.Combine(m_Dir, "ELMA_KISTARM.csv")));
            c.CreateReport_KiStAM_Import(dt, reply, true);
            Assert.Contains("Verarbeitung ohne Fehler", TestDb.ReportPdf(c.TRANS_ID, "KISTAMImp"));

            // error feedback: returned, nothing written
            string fb = Path.Combine(m_Dir, "ELMA_KISTA.xml");
            File.WriteAllText(fb, "<KiStAM_Feedback><Kopf><DateiID>1</DateiID></Kopf><Fehler><DatensatzUUID>" + uuid + "</DatensatzUUID><Code>E12</Code><Text>Anlassdatum fehlt</Text></Fehler></KiStAM_Feedback>");
            // A feedback file is counted by its error entries and is not taken for an answer file.
            Assert.Equal("1", CCtrlKista.PruefeAufFeedbackDatei(C_ElmaBase.DateiTyp.XML, fb)["Anzahl"]);
            Assert.False(CCtrlKista.PruefeAufAntwortDatei(C_ElmaBase.DateiTyp.XML, fb));
            DataTable fehler = c.Import_KiStAM(C_ElmaBase.DateiTyp.XML, fb);
            Assert.Equal(uuid, fehler.Rows[0][0]);
            c.CreateReport_KiStAM_Import(fehler, fb, false);
            Assert.Contains("E12 Anlassdatum fehlt", TestDb.ReportPdf(c.TRANS_ID, "KISTAMImp"));
            // The error feedback leaves the stored return code at 0 from the earlier answer.
            Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("SELECT ReturnCode FROM T_KISTAM_EXP WHERE UUID='" + uuid + "'")));
        }

        // ---------- §24c ----------

        [Fact]
        public void P24c_CsvOfOpeningsAndClosures_MarksThemReported()
        {
            Leeren();
            CCtrlP24c c = CCtrlP24c.getInstance;
            long a = Person("Neu", "12345678901", new DateTime(1970, 3, 4));
            long b = Person("Zweit", null, null);
            // k1 has a second holder, so the report of its opening gives one line per holder.
            long k1 = Konto(a, "PERSON_ID2", b);
            // k2 was reported a year ago and closed today, so it counts only as a closure.
            long k2 = Konto(b, "StatusClosed", 1, "Aufloesungsdatum", DateTime.Today, "P24Meldedatum", DateTime.Today.AddYears(-1));
            Assert.Single(CCtrlP24c.GetAnzahlMeldungen().Rows);
            DataTable dt = CCtrlP24c.GetMeldungen();
            string file = Path.Combine(m_Dir, "P24c-M_1.csv");
            long tid = 0;
            // One account is exported (return value 1) and its transaction comes back through tid.
            Assert.Equal(1, c.DoExport(CCtrlP24c.P24cMode.M_MELDUNG, file, dt, ref tid));
            string[] l = Lines(file);
            // One header line plus the two holders of k1. Dates are written as dd-MM-yyyy.
            Assert.Equal(3, l.Length);
            Assert.Contains("STEUER_IDNR", l[0]);
            Assert.Contains(l, z => z.Contains("K" + k1) && z.Contains("Neu") && z.Contains("04-03-1970") && z.Contains("12345678901"));
            Assert.Contains(l, z => z.Contains("Zweit"));
            // The export sets today's report date on k1, so the next selection of openings is
            // empty.
            Assert.Equal(DateTime.Today, TestDb.Scalar("SELECT P24Meldedatum FROM T_KONTEN WHERE KONTO_ID=" + k1));
            Assert.Empty(CCtrlP24c.GetMeldungen().Rows);

            Assert.Single(CCtrlP24c.GetAnzahlAufloesungen().Rows);
            dt = CCtrlP24c.GetAufloesungen();
            // The same path is passed, but the closure list is read back from P24c-A_1.csv.
            Assert.Equal(1, c.DoExport(CCtrlP24c.P24cMode.M_AUFLOESUNG, file, dt, ref tid));
            Assert.Contains(Lines(Path.Combine(m_Dir, "P24c-A_1.csv")), z => z.Contains("K" + k2) && z.Contains(DateTime.Today.ToString("dd-MM-yyyy")));
            // The closure is marked with P24Aufgeloest, so it is not selected again.
            Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("SELECT P24Aufgeloest FROM T_KONTEN WHERE KONTO_ID=" + k2)));
            Assert.Empty(CCtrlP24c.GetAufloesungen().Rows);
        }

        [Fact]
        public void P24c_ExportP24c_AsCoded_WritesFsakReport()
        {
            // A random far-off year, as in the FSAK test, keeps this test's rows apart from other
            // runs.
            int jahr = 3000 + new Random().Next(0, 900);
            CCtrlP24c c = CCtrlP24c.getInstance;
            long p = Person("Pvier", "12345678901", new DateTime(1960, 2, 3), "FSA", 1);
            Ins("T_REPORTS", "KONTO_ID", Konto(p), "Jahr", jahr, "Zinsaufwand", 30m, "FSA", 1, "Storniert", 0);
            // The file has the same layout as the FSAK file: the version line, a header line
            // starting with "Ordnungsbegriff;", and the name at index 9. The transaction is stored
            // with type 4.
            Assert.Equal(0, c.Export_P24c(1, 1, 100, m_Dir, true, jahr, true));
            string[] l = Lines(Path.Combine(m_Dir, c.Filenames[0]));
            Assert.Equal("#v6.2", l[0]);
            Assert.StartsWith("Ordnungsbegriff;", l[1]);
            Assert.Equal("Pvier", l[2].Split(';')[9]);
            Assert.Equal("4", TestDb.Scalar("SELECT Typ FROM T_TRANS WHERE TRANS_ID=" + c.TRANS_ID));
            c.CreateReport_P24c_Export(jahr, 1, c.dtErrors, m_Dir);
            Assert.NotEmpty(TestDb.ReportPdf(c.TRANS_ID, "P24cExp"));
        }

        [Fact]
        public void P24c_FzveFile_FixedRecordsAndCsvView()
        {
            Leeren();
            long a = Person("Müller", null, new DateTime(1980, 1, 2));
            long b = Person("Zweit", null, null);
            // TechName "P24" + person id matches the LIKE pattern in Dispose, which removes this
            // row afterwards.
            long gpv = Ins("T_GPV_STD", "TechName", "P24" + a, "Name", "Sparbuch");
            Konto(a, "PERSON_ID2", b, "GPV_ID", gpv, "IBAN", "DE02120300000000202051");
            // A closed account of the same person; with 4 records in all (header, two holder
            // records, trailer) and a count of 2, it adds no record.
            Konto(a, "GPV_ID", gpv, "StatusClosed", 1);
            // IBM273 is an EBCDIC code page; reading the bytes back through it checks the umlaut
            // in "Müller" as well as the ASCII fields.
            Encoding enc = Encoding.GetEncoding("IBM273");
            string file = Path.Combine(m_Dir, "fzve.dat");
            Assert.True(new global::TelraRa.C_P24c().Export(file, enc, true, true));
            byte[] d = File.ReadAllBytes(file);
            Assert.Equal(4 * 670, d.Length);
            // The field tables give each field's offset and length; the offsets count from the
            // start of a record, including its 4-byte length.
            Dictionary<string, FeldDef> f = new FB670().FeldDefs;
            // each record starts with its length (670) as a 4-byte number
            Assert.Equal(new byte[] { 0, 0, 0x02, 0x9E }, d.Take(4));
            Dictionary<string, FeldDef> fa = new ASatz().FeldDefs, fe = new ESatz().FeldDefs;
            Assert.Equal("A", enc.GetString(d, 4, 1));
            // The header record (type A) starts at byte 0: the bank's BLZ from the test
            // properties, today's date and a blank filler.
            Assert.Equal("12345678", enc.GetString(d, fa["BLZ"].Offset, 8));
            Assert.Equal(DateTime.Today.ToString("yyyyMMdd"), enc.GetString(d, fa["Erstellungsdatum"].Offset, 8));
            Assert.Equal(new string(' ', fa["Filler"].Len), enc.GetString(d, fa["Filler"].Offset, fa["Filler"].Len));
            // The trailer record (type E) starts at 3 × 670 = 2010 and holds the record count as
            // 10 digits and the text padded to 100.
            Assert.Equal("E", enc.GetString(d, 3 * 670 + 4, 1));
            Assert.Equal("0000000002", enc.GetString(d, 3 * 670 + fe["Anzahl"].Offset, 10));
            Assert.Equal("Test".PadRight(100), enc.GetString(d, 3 * 670 + fe["Text"].Offset, 100));
            int s = 670;
            Assert.Equal("C", enc.GetString(d, s + f["Satzart"].Offset, 1));
            Assert.Equal("DE02120300000000202051", enc.GetString(d, s + f["Kontonummer_I"].Offset, 22));
            // The two-byte length of the account number, highest byte first: 22, the length of the
            // IBAN.
            Assert.Equal(new byte[] { 0, 22 }, d.Skip(s + f["Kontonummer_L"].Offset).Take(2));
            Assert.Equal("12345678", enc.GetString(d, s + f["BLZ"].Offset, 8));
            Assert.Equal("20200102", enc.GetString(d, s + f["Einrichtungsdatum"].Offset, 8));
            // The two holder records may come in either order, so the names are sorted before
            // comparing, and m picks the offset of Müller's record for the birth date check.
            string[] namen = { enc.GetString(d, s + f["Nachname_I"].Offset, 140).Trim(), enc.GetString(d, s + 670 + f["Nachname_I"].Offset, 140).Trim() };
            Assert.Equal(new[] { "Müller", "Zweit" }, namen.OrderBy(n => n));
            int m = namen[0] == "Müller" ? s : s + 670;
            Assert.Equal("19800102", enc.GetString(d, m + f["Geburtsdatum_I"].Offset, 8));

            string csv = Path.Combine(m_Dir, "fzve.csv");
            // The CSV view has a header line and one line per holder record.
            Assert.True(new global::TelraRa.C_P24c().ExportCSV(csv));
            string[] l = Lines(csv);
            Assert.Equal(3, l.Length);
            Assert.Contains("Nachname_I", l[0]);
            Assert.Contains(l, z => z.Contains("Müller") && z.Contains("DE02120300000000202051"));
        }
    }
}
