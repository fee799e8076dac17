/*
 * Exports account data for reports and flags the exported accounts in T_KONTEN. GetMeldungen and
 * GetAufloesungen select the rows that are due. DoExport writes them to a CSV file, records the
 * file, and then runs the matching Update method so the same accounts are not selected again.
 * Export_P24c takes a separate path through C_FSAK: it writes one or more envelope files inside a
 * database transaction and fills m_Filenames and m_dtErrors. CreateReport_P24c_Export later reads
 * both, so it must run after an Export_P24c call on the shared singleton. The export path is
 * loaded from a stored property when the instance is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OleDb;

using ZenmeVio;
using iTextSharp.text;
using iTextSharp.text.pdf;
using SBUL_BusinessLogic;

using SCUser;

namespace TelraRa
{
    public class CCtrlP24c : CCtrlReport
    {
        /// <summary>
        /// DoExport runs its first branch for M_MELDUNG. Any other value renames the file from
        /// "P24c-M_" to "P24c-A_" and runs both Aufloesungen updates.
        /// </summary>
        public enum P24cMode { M_MELDUNG, M_AUFLOESUNG};

        /// <summary>
        /// Lock object for the double-checked creation in getInstance.
        /// </summary>
        private static readonly object padlock = new object();
        /// <summary>
        /// Marked volatile so a thread that skips the lock sees a fully constructed instance.
        /// </summary>
        private static volatile CCtrlP24c instance;
        /// <summary>
        /// Starts as PathDataOut. LoadSettingsP24c then sets it from the stored property, and each
        /// Export_P24c run sets it to the output path it used.
        /// </summary>
        private string m_sPathExportP24c;
        /// <summary>
        /// Names of the files written by the last Export_P24c run, in order. The list is cleared at
        /// the start of each run, and the report prints entry 0 first.
        /// </summary>
        private readonly List<string> m_Filenames = new List<string>();

        /// <summary>
        /// One row per record that failed in Export_P24c, with columns Name, Vorname and Fehler.
        /// CreateReport_P24c_Export_PDFDoc reads these same three column names.
        /// </summary>
        private readonly DataTable m_dtErrors;

        /// <summary>
        /// Column list shared by GetMeldungen and GetAufloesungen. CONVERT style 105 turns each
        /// date into dd-mm-yyyy text, aliased EROEFFNUNG, AUFLOESUNG and GEBDATUM. The result reads
        /// "K.KONTONR ,CONVERT(NVARCHAR,K.EROEFFNUNGSDATUM,105) as EROEFFNUNG...".
        /// </summary>
        private static string p24cols 
            = string.Format(
                "K.{0}\r\n" +
                ",CONVERT(NVARCHAR,K.{1},105) as EROEFFNUNG"+
                ",CONVERT(NVARCHAR,K.{2},105) as AUFLOESUNG\r\n" +
                ",P.{3},P.{4}\r\n" +
                ",CONVERT(NVARCHAR, P.{5}, 105) as GEBDATUM\r\n" +
                ",P.{6},P.{7},P.{8},P.{9}",
                "KONTONR",
                "EROEFFNUNGSDATUM", "Aufloesungsdatum",
                "NAME", "VORNAME",
                "GEBURTSDATUM",
                "STRASSE_NR", "POSTLEITZAHL", "ORT", "Steuer_IdNr");

        /// <summary>
        /// Creates the single instance on first access. If the constructor throws, instance stays
        /// null and the next access tries again.
        /// </summary>
        public static CCtrlP24c getInstance
        {
            get
            {
                if (instance == null)
                {
                    lock (padlock)
                    {
                        // Second check inside the lock, so two threads that both saw null build
                        // only one instance.
                        if (instance == null)
                        {
                            instance = new CCtrlP24c();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// The default path is set before LoadSettingsP24c, so a missing property gets stored with
        /// PathDataOut. A settings failure propagates out of getInstance.
        /// </summary>
        private CCtrlP24c()
        {
            m_sPathExportP24c = PathDataOut;
            
            m_dtErrors = new DataTable();
            m_dtErrors.Columns.Add("Name");
            m_dtErrors.Columns.Add("Vorname");
            m_dtErrors.Columns.Add("Fehler");
            
            LoadSettingsP24c();

        }

        /// <summary>
        /// Reads E_PathExportP24c into the field. When the read reports failure, it writes the
        /// current value as the stored default. It returns true or throws and never returns false.
        /// </summary>
        public bool LoadSettingsP24c()
        {
            DbConnection myConnection = null;
            try
            {
                myConnection = CU_DBAccess.getInstance.DBOpen();
                if(!CU_Property.DBCReadStringProperty(myConnection, "E_PathExportP24c", ref m_sPathExportP24c))
                {
                    CU_Property.DBCWriteProperty(myConnection, "E_PathExportP24c", m_sPathExportP24c, 0);
                }
                return true;
            }
            catch (Exception ex)
            {
                string msgheader = "Daten-Export:\r\nFehler beim Laden der Settings";
                CU_Logging.Log(U_LogType.Error, msgheader, ex.Message, ex.Source);
                // Callers get a plain Exception whose message joins the header and the original
                // message, with no inner exception attached.
                throw new Exception(msgheader + "\r\n" + ex.Message);
            }
            finally
            {
                // The connection is closed only if DBOpen returned one.
                if (!(myConnection == null))
                {
                    CU_DBAccess.getInstance.DBClose(myConnection);
                }
            }
        }

        /// <summary>
        /// Writes the current path to E_PathExportP24c, whether or not it changed. It returns true
        /// or throws.
        /// </summary>
        public bool SaveSettingsP24c()
        {
            DbConnection myConnection = null;
            try
            {
                myConnection = CU_DBAccess.getInstance.DBOpen();
                CU_Property.DBCWriteProperty(myConnection, "E_PathExportP24c", m_sPathExportP24c, 0);
                return true;
            }
            catch (Exception ex)
            {
                string msgheader = "Daten-Export:\r\nFehler beim Speichern der Settings";
                CU_Logging.Log(U_LogType.Error, msgheader, ex.Message, ex.Source);
                throw new Exception(msgheader + "\r\n" + ex.Message);
            }
            finally
            {
                if (!(myConnection == null))
                {
                    CU_DBAccess.getInstance.DBClose(myConnection);
                }
            }
        }

        /// <summary>
        /// Returns true when the directory exists. Otherwise the inner throw lands in its own
        /// catch, is logged, and is rethrown with the text repeated. It never returns false, and
        /// Directory.Exists is false for a null or empty path.
        /// </summary>
        public bool Check_Export_Path()
        {
            try
            {
                if (Directory.Exists(m_sPathExportP24c))
                {
                    return true;
                }
                throw new Exception("Pfad für Export existiert nicht");
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.Error, "Check_Export_Path", ex.Message, ex.Source);
                throw new Exception("Pfad für Export existiert nicht\r\n " + ex.Message);
            }
        }

        public string PathExportP24c
        {
            get { return m_sPathExportP24c; }
            set { m_sPathExportP24c = value; }
        }

        /// <summary>
        /// Returns the live table, so the next Export_P24c run clears rows the caller is still
        /// holding.
        /// </summary>
        public DataTable dtErrors
        {
            get { return m_dtErrors; }
        }

        public List<String> Filenames
        {
            get { return m_Filenames; }
        }

        /// <summary>
        /// Counts accounts with StatusClosed=0 and no P24Meldedatum. The join matches a person as
        /// either PERSON_ID or PERSON_ID2. DISTINCT keeps an account that matches two persons at
        /// one row, so the row count of the result is the number of accounts.
        /// </summary>
        public static DataTable GetAnzahlMeldungen()
        {
            try
            {
                string qry = string.Format(
                    "select distinct K.KONTO_ID from T_KONTEN as K " +
                    "inner join T_PERSONEN as P on (K.{0}=P.{0} or K.{1}=P.{0}) where K.{2}=0 and K.{3} is NULL",
                    "PERSON_ID", "PERSON_ID2",
                    "StatusClosed", "P24Meldedatum");
                return CU_DBAccess.getInstance.DBRead(qry);
            }
            catch (Exception ex)
            {
                string msgheader = "GetMeldungen";
                CU_Logging.Log(U_LogType.Error, msgheader, ex.Message, ex.Source);
                throw new Exception(msgheader + ": " + ex.Message);
            }
        }


        /// <summary>
        /// Same filter as GetAnzahlMeldungen but without DISTINCT. An account whose PERSON_ID and
        /// PERSON_ID2 both match yields two rows, one per person, so this can return more rows than
        /// the count.
        /// </summary>
        public static DataTable GetMeldungen()
        {
            try
            {
                string qry = string.Format(
                    "select {0}" +
                    " from T_KONTEN as K " +
                    "inner join T_PERSONEN as P on (K.{1}=P.{1} or K.{2}=P.{1}) where K.{3}=0 and K.{4} is NULL",
                    p24cols,
                    "PERSON_ID", "PERSON_ID2",
                    "StatusClosed", "P24Meldedatum");
                return CU_DBAccess.getInstance.DBRead(qry);
            }
            catch (Exception ex)
            {
                string msgheader = "GetMeldungen";
                CU_Logging.Log(U_LogType.Error, msgheader, ex.Message, ex.Source);
                throw new Exception(msgheader + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Sets P24Meldedatum to CU_GV.Today on every T_KONTEN row matching StatusClosed=0 with no
        /// P24Meldedatum. This update has no join to T_PERSONEN. It returns the number of rows the
        /// database changed.
        /// </summary>
        public static int UpdateMeldungen()
        {
            DbConnection myConnection = null;
            DbCommand myCommand = CU_DBAccess.getInstance.Provider.CreateCommand();

            try
            {
                myConnection = CU_DBAccess.getInstance.DBOpen();
                myCommand.Connection = myConnection;
                string whereclause =
                    string.Format(" where {0}=0 and {1} is NULL", "StatusClosed", "P24Meldedatum");
                // The parameter added below uses the same name as this column.
                string[] cols = { "P24Meldedatum" };
                string cmdtext = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_KONTEN", cols);
                cmdtext += whereclause;
                myCommand.CommandText = cmdtext;
                myCommand.Parameters.Clear();
                CU_DBAccess.getInstance.CmdAddParameter(
                    myCommand, "P24Meldedatum", DbType.DateTime, CU_GV.Today);
                return myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                string msgheader = "UpdateMeldungen";
                CU_Logging.Log(U_LogType.Error, msgheader, ex.Message, ex.Source);
                throw new Exception(msgheader + ": " + ex.Message);
            }
            finally
            {
                if (!(myConnection == null))
                {
                    // The connection is closed and disposed here directly rather than through
                    // DBClose.
                    myConnection.Close();
                    myConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Selects closed accounts (StatusClosed=1, Status=1) not yet flagged P24Aufgeloest that
        /// have an Aufloesungsdatum. Either they were never reported, or their Aufloesungsdatum is
        /// strictly later than P24Meldedatum. A closure on the same day as the report date is
        /// excluded.
        /// </summary>
        public static DataTable GetAnzahlAufloesungen()
        {
            try
            {
                string qry = string.Format(
                    "select distinct K.KONTO_ID from T_KONTEN as K " +
                    "inner join T_PERSONEN as P on (K.{0}=P.{0} or K.{1}=P.{0}) where K.{2}=1 and K.{3}=1 and K.{4}=0 and not K.{6} is NULL and ((not K.{5} is NULL and K.{6}>K.{5}) or (K.{5} is NULL))",
                    "PERSON_ID", "PERSON_ID2",
                    "StatusClosed", "Status", "P24Aufgeloest", "P24Meldedatum", "Aufloesungsdatum");

                return CU_DBAccess.getInstance.DBRead(qry);
            }
            catch (Exception ex)
            {
                string msgheader = "GetAufloesungen";
                CU_Logging.Log(U_LogType.Error, msgheader, ex.Message, ex.Source);
                throw new Exception(msgheader + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Same filter as GetAnzahlAufloesungen with the p24cols columns, one row per matching
        /// person.
        /// </summary>
        public static DataTable GetAufloesungen()
        {
            try
            {
                string qry = string.Format(
                    "select {0}" +
                    " from T_KONTEN as K " +
                    "inner join T_PERSONEN as P on (K.{1}=P.{1} or K.{2}=P.{1}) where K.{3}=1 and K.{4}=1 and K.{5}=0 and not K.{7} is NULL and ((not K.{6} is NULL and K.{7}>K.{6}) or (K.{6} is NULL))",
                    p24cols,
                    "PERSON_ID", "PERSON_ID2",
                    "StatusClosed", "Status", "P24Aufgeloest", "P24Meldedatum", "Aufloesungsdatum"
                    );
                return CU_DBAccess.getInstance.DBRead(qry);
            }
            catch (Exception ex)
            {
                string msgheader = "GetAufloesungen";
                CU_Logging.Log(U_LogType.Error, msgheader, ex.Message, ex.Source);
                throw new Exception(msgheader + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Flags P24Aufgeloest only for the branch of the select where P24Meldedatum is set and
        /// Aufloesungsdatum is later. UpdateAufloesungen_2 flags the branch where P24Meldedatum is
        /// NULL. DoExport runs both and adds their counts.
        /// </summary>
        public static int UpdateAufloesungen()
        {
            DbConnection myConnection = null;
            DbCommand myCommand = CU_DBAccess.getInstance.Provider.CreateCommand();

            try
            {
                myConnection = CU_DBAccess.getInstance.DBOpen();
                myCommand.Connection = myConnection;
                string whereclause =
                    string.Format(" where {0}=1 and {1}=1 and {2}=0 and not {4} is Null and not {3} is NULL and {4}>{3}",
                    "StatusClosed", "Status", "P24Aufgeloest", "P24Meldedatum", "Aufloesungsdatum");
                string[] cols = { "P24Aufgeloest" };
                string cmdtext = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_KONTEN", cols);
                cmdtext += whereclause;
                myCommand.CommandText = cmdtext;
                myCommand.Parameters.Clear();
                CU_DBAccess.getInstance.CmdAddParameter(
                    myCommand, "P24Aufgeloest", DbType.Boolean, true);
                return myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                string msgheader = "UpdateAufloesungen";
                CU_Logging.Log(U_LogType.Error, msgheader, ex.Message, ex.Source);
                throw new Exception(msgheader + ": " + ex.Message);
            }
            finally
            {
                if (!(myConnection == null))
                {
                    myConnection.Close();
                    myConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Handles closed accounts that were never reported as opened. It sets the closure flag and
        /// also stamps P24Meldedatum with today, because the closure file includes the opening date
        /// for them. Like the select, it skips accounts without an Aufloesungsdatum.
        /// </summary>
        public static int UpdateAufloesungen_2()
        {
            DbConnection myConnection = null;
            DbCommand myCommand = CU_DBAccess.getInstance.Provider.CreateCommand();

            try
            {
                myConnection = CU_DBAccess.getInstance.DBOpen();
                myCommand.Connection = myConnection;
                string whereclause =
                    string.Format(" where {0}=1 and {1}=1 and {2}=0 and {3} is NULL and not {4} is NULL",
                    "StatusClosed", "Status", "P24Aufgeloest", "P24Meldedatum", "Aufloesungsdatum");
                // Both columns are set in one statement, and the parameters below are added in the
                // same order as cols.
                string[] cols = { "P24Aufgeloest", "P24Meldedatum" };
                string cmdtext = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_KONTEN", cols);
                cmdtext += whereclause;
                myCommand.CommandText = cmdtext;
                myCommand.Parameters.Clear();
                CU_DBAccess.getInstance.CmdAddParameter(
                    myCommand, "P24Aufgeloest", DbType.Boolean, true);
                CU_DBAccess.getInstance.CmdAddParameter(
                    myCommand, "P24Meldedatum", DbType.DateTime, CU_GV.Today);
                return myCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                string msgheader = "UpdateAufloesungen_2";
                CU_Logging.Log(U_LogType.Error, msgheader, ex.Message, ex.Source);
                throw new Exception(msgheader + ": " + ex.Message);
            }
            finally
            {
                if (!(myConnection == null))
                {
                    myConnection.Close();
                    myConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Allocates a transaction ID of kind "3" and returns it through iTransID. It then writes
        /// dtData to CSV, records the file, and flags the exported accounts. The return value is
        /// the number of database rows updated, not the number of lines written. The file is
        /// written before the flags are set, so a failing update leaves the file in place without
        /// flags.
        /// </summary>
        public int DoExport(P24cMode mode, string sFullpath, DataTable dtData, ref long iTransID)
        {
            try
            {
                // Reset first, so a failed Add leaves 0 in TRANS_ID rather than the previous ID.
                TRANS_ID = 0;
                DBC_Trans new_trans = new DBC_Trans("3");
                TRANS_ID = new_trans.Add();
                // A non-positive ID stops the export before any file is written.
                if (TRANS_ID <= 0)
                {
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                }
                iTransID = TRANS_ID;

                // columns -> UPPER
                CU_DB2CSV exporter = new CU_DB2CSV();
                // Renames the columns of the caller's table in place, so the caller sees
                // upper-case names afterwards.
                foreach (DataColumn col in dtData.Columns)
                {
                    col.ColumnName = col.ColumnName.ToUpper();
                }

                int count;
                if(mode == P24cMode.M_MELDUNG)
                {
                    exporter.WriteDataTable2Csv(sFullpath, dtData, true);
                    // The file is recorded with 0 as the transaction argument, not TRANS_ID.
                    DBWriteFile(sFullpath, 0, CU_Savemode.SM_Replace_class_Report,
                        ReportMode.RM_P24cExport);

                    count = UpdateMeldungen();
                }
                else
                {
                    // For example, "x\P24c-M_1.csv" becomes "x\P24c-A_1.csv". A path without
                    // "P24c-M_" is used unchanged.
                    sFullpath = sFullpath.Replace("P24c-M_", "P24c-A_");
                    exporter.WriteDataTable2Csv(sFullpath, dtData, true);
                    DBWriteFile(sFullpath, 0, CU_Savemode.SM_Replace_class_Report,
                        ReportMode.RM_P24cExport);

                    // Both closure updates run. Their counts are summed because they cover
                    // disjoint rows, split on whether P24Meldedatum was NULL.
                    count = UpdateAufloesungen();
                    count += UpdateAufloesungen_2();
                }

                return count;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// Reads the records for meldejahr through C_FSAK and writes them into one or more files of
        /// at most maxdata records inside a database transaction. Failures of single records are
        /// collected in m_dtErrors instead of stopping the run. The method returns the number of
        /// such failures. Any other error rolls back and is rethrown.
        /// </summary>
        public int Export_P24c(int ziel,
            int dateityp, int maxdata, string path, 
            bool isproduktionslauf, int meldejahr, bool filter)
        {
            DbConnection myCon = null;
            DbCommand myCmd = null;
            DbTransaction transaction = null;

            int nFehler = 0;
            try
            {
                // Both lists are reset so the report shows this run only.
                m_Filenames.Clear();
                m_dtErrors.Rows.Clear();
                DataTable dtData = C_FSAK.IAFSB_Read(meldejahr, filter);
                if (dtData == null || dtData.Rows.Count == 0)
                {
                    throw new Exception("keine Datensätze");
                }

                TRANS_ID = 0;
                DBC_Trans oT = new DBC_Trans("4");
                TRANS_ID = oT.Add();
                if (TRANS_ID <= 0)
                {
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                }

                // When DBTAStart returns false, the whole body is skipped and the method returns 0
                // without writing a file.
                if (CU_DBAccess.getInstance.DBTAStart(out myCon, out myCmd, out transaction))
                {
                    C_FSAK oFSAK = new C_FSAK();
                    oFSAK.Dateityp = C_FSAK.DateiTyp.XML;
                    // dateityp 1 selects IAF and any other value selects XML. In XML mode this
                    // loop builds no record text; it only advances progress and file IDs.
                    if (dateityp == 1)
                    {
                        oFSAK.Dateityp = C_FSAK.DateiTyp.IAF;
                    }
                    oFSAK.OutPath = path;
                    oFSAK.AuthSteuerNr = CU_GV.KundenBZStNr;
                    oFSAK.AccountID = CU_GV.KundenBZStAccID_FSAK;

                    int anz = 0;
                    // The next file ID is the highest stored number plus one. Above 999999000 it
                    // wraps to 1, and it is padded to nine digits, so 42 becomes "000000042".
                    anz = ZenmeVio.C_ElmaBase.MaxAbfrageNr("T_FSAK_FIL") + 1;
                    if (anz > 999999000)
                        anz = 1;
                    oFSAK.DateiID = anz.ToString("000000000");

                    oFSAK.IsProduktionslauf = isproduktionslauf;
                    oFSAK.KundeneigeneID = "Sparbuch UL";
                    oFSAK.OrdBegriff = "TransId_" + TRANS_ID.ToString();
                    oFSAK.Institut = CU_GV.KundenName;
                    oFSAK.ZulassungsNr = CU_GV.KundenBAKNr_FSAK;
                    oFSAK.Dienstleister = CU_GV.KundenName_DL;
                    oFSAK.ZulassungsNr_DL = CU_GV.KundenBAKNr_DL;

                    // Called after all properties are assigned, so it sees the final settings.
                    oFSAK.CheckBasics();
                    string xml = "";
                    string envelope = "";
                    if (oFSAK.Dateityp == C_FSAK.DateiTyp.IAF)
                    {
                        envelope = oFSAK.CreateEnvelope(ziel, out xml);
                    }
                    // Read after DateiID is set, so the recorded name belongs to the file about to
                    // be written.
                    m_Filenames.Add(oFSAK.Filename);

                    int datacount = 0;

                    int n = dtData.Rows.Count;
                    // Progress is reported about every hundredth of the rows. With 250 rows, step
                    // is 2. With 50 rows, n/100 is 0 and step becomes 1, so every row reports.
                    int step = n / 100;
                    if (step < 1)
                        step = 1;
                    int cnt = 0;
                    foreach (DataRow dr in dtData.Rows)
                    {
                        try
                        {
                            // Once maxdata records are in the current file, it is saved and a new
                            // envelope with the next file ID is opened, wrapped and padded like
                            // the first ID.
                            if (datacount >= maxdata)
                            {
                                // datacount counts only records that produced text, so failed rows
                                // do not fill a file. With maxdata 2, the first two good records
                                // go to file 1 and the third triggers the save. A maxdata of 0 or
                                // less triggers a rollover before every row.
                                datacount = 0;
                                if (oFSAK.Dateityp == C_FSAK.DateiTyp.IAF)
                                {
                                    oFSAK.SaveDocument(envelope);
                                }
                                anz += 1;
                                if (anz > 999999000)
                                    anz = 1;
                                oFSAK.DateiID = anz.ToString("000000000");
                                if (oFSAK.Dateityp == C_FSAK.DateiTyp.IAF)
                                {
                                    envelope = oFSAK.CreateEnvelope(ziel, out xml);
                                }
                                m_Filenames.Add(oFSAK.Filename);
                            }

                            cnt++;
                            if ((cnt % step) == 0)
                            {
                                // Example: row 125 of 250 gives pct 50, and the last row gives
                                // 100.
                                int pct = (int) ((cnt * 100.0) / n);
                                UpdateProgress(pct, "");
                            }

                            if (oFSAK.Dateityp == C_FSAK.DateiTyp.IAF)
                            {
                                string iafmeldung = "";
                                // The header block is built only while the current file has no
                                // record yet and only for ziel 1. Because iafmeldung is rebuilt on
                                // each row, a failed first row drops the header and the next row
                                // builds it again.
                                if ((datacount == 0) && (ziel == 1))
                                {
                                    // init
                                    iafmeldung = "#v6.2";
                                    // Version line, then a newline and one semicolon-separated
                                    // line of column titles.
                                    iafmeldung += "\nOrdnungsbegriff;Zeitpunkt der Meldung;Meldejahr;Meldeart;Storno;" +
                                        "Betrag;IdNr.;Titel;Vorsatzwort;Nachname;Namenszusatz;Geburtsname;Geburtsort;Geburtsland;Vorname;Geburtsdatum;" +
                                        "Adressart;Strasse;Hausnummer;Zusatz;Postleitzahl;Ort / Sitz;Adressergänzung;Staat;" +
                                        "IdNr. Ehegatte;Titel Ehegatte;Vorsatzwort Ehegatte;Nachname Ehegatte;Namenszusatz Ehegatte;Geburtsname Ehegatte;Geburtsort Ehegatte;Geburtsland Ehegatte;Vorname Ehegatte;Geburtsdatum Ehegatte;" +
                                        "Adressart Ehegatte;Strasse Ehegatte;Hausnummer Ehegatte;Zusatz Ehegatte;Postleitzahl Ehegatte;Ort / Sitz Ehegatte;Adressergänzung Ehegatte;Staat Ehegatte";
                                }

                                string err;
                                string meldung = oFSAK.Create_Meldung(ziel, dr, out err);
                                // A record is only flagged as exported and counted once text was
                                // produced for it. A record without text but with an error message
                                // is listed as an error.
                                if (meldung != null && meldung.Length > 0)
                                {
                                    iafmeldung += meldung;
                                    // Convert.ToInt64 throws on DBNull. The row then goes to the
                                    // catch below without its text being added to the envelope.
                                    C_FSAK.IAFSB_SetExportiert(Convert.ToInt64(dr["ID"]), true);
                                    envelope += iafmeldung;
                                    datacount++;
                                }
                                else if (!string.IsNullOrEmpty(err))
                                {
                                    // Thrown only to reach the row catch. A row with neither text
                                    // nor error is neither counted nor listed.
                                    throw new Exception(err);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The names come from the Nachname and VornameTitel columns. If either
                            // column is missing, this line throws outside the row catch and the
                            // whole export rolls back.
                            nFehler++;
                            m_dtErrors.Rows.Add(
                                dr["Nachname"].ToString(),
                                dr["VornameTitel"].ToString(),
                                ex.Message);
                        }
                    }

                    // Saves the last or only file. This happens even when no record was added to
                    // it, for example when every row failed.
                    if (oFSAK.Dateityp == C_FSAK.DateiTyp.IAF)
                    {
                        oFSAK.SaveDocument(envelope);
                    }

                    if (transaction != null)
                    {
                        // Committed only after every file has been saved.
                        transaction.Commit();
                    }

                    // The path used is remembered and stored through SaveSettings.
                    m_sPathExportP24c = oFSAK.OutPath;
                    SaveSettings();

                    // Only the last file name is recorded with TRANS_ID. Earlier split files
                    // appear only in m_Filenames.
                    string sFullpath = Path.Combine(oFSAK.OutPath, oFSAK.Filename);
                    DBWriteFile(sFullpath, TRANS_ID, CU_Savemode.SM_Replace_class_Report,
                        ReportMode.RM_Export);
                }
                return nFehler;
            }
            catch (Exception ex)
            {
                if (transaction != null)
                {
                    // Rollback does not remove files already saved to disk.
                    transaction.Rollback();
                }
                CU_Logging.Log(U_LogType.Error, "Export_FSAK", ex.Message, ex.Source);
                // The rethrown exception carries the original's inner exception, not the original
                // itself.
                throw new Exception("Export_FSAK: " + ex.Message, ex.InnerException);
            }
            finally
            {
                // Closes the connection only if DBTAStart opened one and it is still open.
                if (!(myCon == null) && myCon.State != ConnectionState.Closed)
                {
                    CU_DBAccess.getInstance.DBClose(myCon);
                }
                // Logged on success and on failure, with the errors counted up to that point.
                CU_Logging.Log(U_LogType.Info, 
                    string.Format("Export_FSAK: {0} Fehler", nFehler), "", "");
            }
        }


        /// <summary>
        /// Returns 0 when reports are disabled or the PDF was saved. It returns -1 when no document
        /// was built, which happens when fehler is null.
        /// </summary>
        public int CreateReport_P24c_Export(int meldejahr, int anz_checked, 
            DataTable fehler, string path)
        {
            if (DisableReports == true)
            {
                return 0;
            }

            try
            {
                CU_PdfDoc pdfDoc = CreateReport_P24c_Export_PDFDoc(meldejahr, anz_checked, fehler, path);
                if (pdfDoc != null)
                {
                    Report_SaveShow_PDF(pdfDoc, true, TRANS_ID);
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Builds the error report for the last Export_P24c run and returns it closed, or null when
        /// reports are disabled or fehler is null. At least one entry in m_Filenames is required,
        /// because entry 0 is read without a check.
        /// </summary>
        public CU_PdfDoc CreateReport_P24c_Export_PDFDoc(int meldejahr, int anz_checked, DataTable fehler, 
            string path)
        {
            if (DisableReports == true)
            {
                return null;
            }

            try
            {
                if (fehler == null)
                    return null;

                CU_Logging.Log(U_LogType.Info,
                    "Report 'P24c-Export' erstellen", string.Empty, string.Empty);

                myReportMode = ReportMode.RM_FSAExport;

                CCtrlStatistik ctrl = CCtrlStatistik.getInstance;
                DateTime dtNow = CU_GV.Now;
                // The file goes to the statistics reports folder and is named from TRANS_ID and
                // the current time, as in "P24cExp_TID7_<time>.pdf".
                string filename = string.Format(
                    "{0}\\P24cExp_TID{1}_{2}.pdf",
                    ctrl.PathReportsBuchhaltung, TRANS_ID, CU_GV.DateForFilename(dtNow));

                string mytitle = CU_GV.KundenName + " - Fehlerreport P24c-Export";
                string logofilename = "";
                // The customer logo is used only when printing it is enabled, the path is not
                // empty and the file exists.
                if (ctrl.PrintKundenLogo == true 
                    && ctrl.KundenLogo.Length > 0 && File.Exists(ctrl.KundenLogo))
                {
                    logofilename = ctrl.KundenLogo;                    
                }

                string headerright = CU_GV.KundenOrt;

                CU_PdfDoc pdfDoc = new CU_PdfDoc(filename, mytitle, logofilename, 80,
                    headerright, CUser.getInstance.WinLogin);
                pdfDoc.Open();

                // Uses Cp1252 encoding for the German text and does not embed the font.
                BaseFont bf = BaseFont.CreateFont(pdfDoc.BFName, "Cp1252", BaseFont.NOT_EMBEDDED);
                Font hf = new Font(bf, 11, Font.BOLD);
                Font hf2 = new Font(bf, 11, Font.BOLD | Font.UNDERLINE);
                Font f = new Font(bf, 11, Font.NORMAL);
                Font tf = new Font(bf, 10, Font.NORMAL);

                pdfDoc.Doc.Add(new Paragraph(20, "Bericht zur Erstellung der P24c - Meldedatei", hf2));
                pdfDoc.FontSize = 11;
                pdfDoc.FontAttr = 0;// Font.NORMAL;
                pdfDoc.PadTop = 5;
                pdfDoc.PadBottom = 0;
                pdfDoc.PadLeft = 0;
                pdfDoc.PadRight = 5;
                pdfDoc.Border = 0;

                CU_Pdf_Table tab;
                tab = new CU_Pdf_Table(100, 0, 10); // Border = 0
                tab.SetPadding(0, 5, 5, 5);
                tab.AddColumn(1, 0, 10, Element.ALIGN_LEFT);
                tab.AddColumn(2, 0, 10, Element.ALIGN_LEFT);

                tab.AddRow(new string[] { "Ausgeführt von:", CUser.getInstance.WinLogin });
                tab.AddRow(new string[] { "Melde-Jahr:", meldejahr.ToString() });
                tab.AddRow(new string[] { "Geprüfte Datensätze:", anz_checked.ToString() });
                // Exported count is checked minus errors, so 120 checked with 3 errors shows 117.
                // Rows skipped without text or error still count as exported here.
                tab.AddRow(new string[] { "Exportierte Datensätze:", (anz_checked - fehler.Rows.Count).ToString() });
                tab.AddRow(new string[] { "Ausgabepfad:", path });
                tab.AddRow(new string[] { "Datei(en):", m_Filenames[0] });
                if (m_Filenames.Count > 1)
                {
                    for (int i = 1; i < m_Filenames.Count; i++)
                    {
                        tab.AddRow(new string[] { "", m_Filenames[i] });
                    }
                }
                pdfDoc.Doc.Add(tab.Table);
                pdfDoc.Doc.Add(CU_PdfDoc.Separator());

                if (fehler.Rows.Count == 0)
                {
                    string msg = "Es sind keine Fehler beim Erstellen der Datei aufgetreten.";
                    pdfDoc.Doc.Add(new Paragraph(20, msg));
                }
                else
                {
                    // The "n" makes the verb plural: 1 gives "Es wurde 1 Fehler", and 3 gives "Es
                    // wurden 3 Fehler".
                    string msg = string.Format("Es wurde{0} {1} Fehler beim Erstellen der Datei erkannt.",
                        (fehler.Rows.Count > 1 ? "n" : ""), fehler.Rows.Count);
                    pdfDoc.Doc.Add(new Paragraph(20, msg));

                    CU_Pdf_Table tab2 = new CU_Pdf_Table(100, 1, 20); // Border = 1
                    tab2.AddColumn(1, 0, 10, Element.ALIGN_LEFT);
                    tab2.AddColumn(2, 0, 10, Element.ALIGN_LEFT);
                    tab2.SetPadding(5, 2, 5, 5);
                    tab2.Background = iTextSharp.text.Color.LIGHT_GRAY;
                    tab2.AddRow(new string[] { "Name, Vorname", "Fehlertext" }, 10, 1);
                    // Only the header row is gray; the background is reset before the data rows
                    // are added.
                    tab2.Background = iTextSharp.text.Color.WHITE;

                    foreach (DataRow dr in fehler.Rows)
                    {
                        // Column names match the layout of m_dtErrors.
                        string name = dr["Name"].ToString();
                        string vorname = dr["Vorname"].ToString();
                        string err = dr["Fehler"].ToString();

                        tab2.AddRow(new string[] { name + ", " + vorname, err }, 10);
                    }

                    pdfDoc.Doc.Add(tab2.Table);
                }

                // Closed before returning; CreateReport_P24c_Export then saves and shows it.
                pdfDoc.Close();
                return pdfDoc;
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.Error,
                    "Report P24c-Export", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
        }
    }
}
