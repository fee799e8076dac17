/*
 * Queries accounts and their account holders for two reporting modes, writes them out as a CSV
 * file or as XML report files, and later reads the reply file back to record a result per account.
 * The thresholds and the export and import directories live in fields of one lazily created
 * instance, and LoadSettingsAEOI and SaveSettingsAEOI mirror them to named database properties.
 * Export_AEOI runs inside one database transaction: it asks Get_AEOI_ExpStatus about each
 * account's latest export, appends an account report, and logs file and account rows through
 * Insert_AEOI_File and Insert_AEOI_Exp. Import_AEOI then stamps those rows with an import
 * transaction ID and error codes, which is what Get_AEOI_ExpStatus reads on the next run, so an
 * exported account is refused again until a reply for it has been imported. Per-record failures
 * collect in m_dtErrors, which CreateReport_AEOI_Export_PDFDoc turns into a PDF.
 */
using System;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Xml;

using ZenmeVio;
using SCUser;
using SBUL_BusinessLogic;
using iTextSharp.text;
using iTextSharp.text.pdf;


namespace TelraRa
{
    #region Controller Aeoi
    /// <summary>
    /// Derives from CCtrlReport, whose TRANS_ID, DBWriteFile, UpdateProgress, DisableReports and
    /// report helpers are used throughout; TRANS_ID is set anew by each export or import and later
    /// read by the PDF report for its file name and its save call.
    /// </summary>
    public class CCtrlAeoi:CCtrlReport
    {
        #region Var

        // statics
        static volatile CCtrlAeoi instance;
        /// <summary>
        /// Guards only the creation of the instance; reads of instance outside the lock rely on the
        /// field being volatile, so that other threads see a fully built object.
        /// </summary>
        private static readonly Object padlock = new Object();
        /// <summary>
        /// {0} and {1} receive the reporting year and the next year, so booking entries count from
        /// 1 January of the year up to and including midnight of 1 January of the next. The LEFT
        /// OUTER JOIN keeps accounts with no matching entry, giving them null entry columns, while
        /// DISTINCT still yields one row per account and qualifying entry, so one account can
        /// appear on several rows. The INNER JOIN to the ISO table drops persons whose
        /// ISO_LAENDER_CODE has no IsoNum match.
        /// </summary>
        private static string sSelectfrom = "select distinct P.PERSON_ID,K.KONTO_ID,K.KONTONR,P.PERSONEN_NR, \r\n" +
            "P.NAME,P.VORNAME,P.Strasse,P.HausNr,P.HausNr_Zusatz,P.POSTLEITZAHL,P.ORT,P.LAND,P.ISO_LAENDER_CODE,\r\n" +
            "P.GEBURTSDATUM,P.GEBURTSORT,P.Steuer_IdNr,\r\n" +
            "P.AuslandsAdresse,I.CRS_Beitritt,I.CRS_IsoAlpha2,\r\n" +
            "N.NACHTRAGS_TEXTZ,N.BUCHUNGS_TAG,N.NACHTRAGS_BETRAG,K.SALDO,K.StatusClosed,CONVERT(NVARCHAR,K.Aufloesungsdatum,104) as Aufloesung,K.Auszahlung\r\n" +
            "FROM T_PERSONEN as P INNER JOIN T_KONTEN as K ON P.PERSON_ID=K.PERSON_ID LEFT OUTER JOIN\r\n" +
            "T_NACHTRAEGE as N ON K.KONTO_ID=N.KONTO_ID AND N.BUCHUNGS_TAG BETWEEN CONVERT(DATETIME,'{0}-01-01 00:00:00',102) AND \r\n" +
            "CONVERT(DATETIME,'{1}-01-01 00:00:00',102) AND (N.NACHTRAGS_TEXTZ IN (SELECT NACHTRAGS_TEXTZ FROM T_NTART WHERE (AEOI_Zins=1)))\r\n" +
            "INNER JOIN T_ISOLAENDERCODES as I ON P.ISO_LAENDER_CODE=I.IsoNum";

        // statusforExport Kontoexport (AEOIStatus)
        public enum AEOI_ExpStatus { Success, NoData, WaitForImport, HasError}

        
        // Var
        private string m_sPathExport;
        /// <summary>
        /// Both directories start from the base class paths, are replaced by the stored values in
        /// LoadSettingsAEOI, and are tested by Check_Export_Path and Check_Import_Path.
        /// </summary>
        private string m_sPathImport;
        /// <summary>
        /// Error list of the last Export_AEOI run, with the columns Name, Vorname and Fehler that
        /// the PDF report reads by name; being readonly, dtErrors always hands out this same table,
        /// whose rows are cleared at the start of each run.
        /// </summary>
        private readonly DataTable m_dtErrors;
        /// <summary>
        /// Minimum balance or payout for the first reporting mode, formatted into QueryKontenAeoi
        /// with no decimals; the constructor default stays in place unless the database property
        /// exists.
        /// </summary>
        private decimal m_Min4Aeoi;
        /// <summary>
        /// Same role as Min4Aeoi, but used by QueryKontenFatca.
        /// </summary>
        private decimal m_Min4Fatca;

        /// <summary>
        /// Chooses the report mode under which DoExport records its CSV file; any value outside the
        /// two cases writes no file.
        /// </summary>
        public enum AeoiMode { M_AEOI, M_FATCA}
        #endregion


        #region properties

        /// <summary>
        /// Singleton instance
        /// </summary>
        public static CCtrlAeoi getInstance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops a thread that waited on the lock from building a second
                // one. If the constructor throws, for example because LoadSettingsAEOI fails,
                // instance stays null and the next access tries again.
                if (instance == null)
                {
                    lock (padlock)
                    {
                        if (instance == null)
                        {
                            instance = new CCtrlAeoi();
                        }
                    }
                }
                return instance;
            }
        }

        public string PathExport
        {
            get { return m_sPathExport; }
            set { m_sPathExport = value; }
        }

        public string PathImport
        {
            get { return m_sPathImport; }
            set { m_sPathImport = value; }
        }

        /// <summary>
        /// Setting a threshold changes only the field; the value reaches the database only through
        /// SaveSettingsAEOI.
        /// </summary>
        public decimal Min4Aeoi
        {
            get { return m_Min4Aeoi; }
            set { m_Min4Aeoi = value; }
        }
        public decimal Min4Fatca
        {
            get { return m_Min4Fatca; }
            set { m_Min4Fatca = value; }
        }
        /// <summary>
        /// Returns the live table, not a copy, so its contents change when the next Export_AEOI
        /// clears and refills it.
        /// </summary>
        public DataTable dtErrors
        {
            get { return m_dtErrors; }
        }
        #endregion


        #region cTor

        /// <summary>
        /// The defaults are set before LoadSettingsAEOI runs, because that method reads each
        /// property into the field by ref and writes the field back when the property is missing; a
        /// failing load makes the constructor throw.
        /// </summary>
        private CCtrlAeoi()
        {
            m_sPathExport = PathDataOut;
            m_sPathImport = PathDataIn;
            m_dtErrors = new DataTable();
            m_dtErrors.Columns.Add("Name");
            m_dtErrors.Columns.Add("Vorname");
            m_dtErrors.Columns.Add("Fehler");
            m_Min4Aeoi = 875.0m;
            m_Min4Fatca = 45000.0m;

            LoadSettingsAEOI();
        }
        #endregion

        #region settings

        /// <summary>
        /// For each of the four settings the stored text wins when the read succeeds; otherwise the
        /// current field value is stored under that name, so a first run seeds the database with
        /// the defaults. Numbers go out through ToString and come back through Convert.ToDecimal,
        /// both under the current culture. Any failure is logged and rethrown as a new exception
        /// carrying only the message, and the connection is closed in every case.
        /// </summary>
        public bool LoadSettingsAEOI()
        {
            DbConnection cn = null;
            try
            {
                cn = CU_DBAccess.getInstance.DBOpen();
                // path export aeoi
                if (!CU_Property.DBCReadStringProperty(cn, "E_PathExportAeoi", ref m_sPathExport))
                {
                    CU_Property.DBCWriteProperty(cn, "E_PathExportAeoi", m_sPathExport,0,false);
                }
                // path import aeoi
                if (!CU_Property.DBCReadStringProperty(cn, "E_PathImportAeoi", ref m_sPathImport))
                {
                    CU_Property.DBCWriteProperty(cn, "E_PathImportAeoi", m_sPathImport,0,false);
                }
                
                // Min4Aeoi
                string val = m_Min4Aeoi.ToString();
                // val carries the default as text, so a failed read still has a value to store.
                if (!CU_Property.DBCReadStringProperty(cn, "E_Min4Aeoi", ref val))
                {
                    CU_Property.DBCWriteProperty(cn, "E_Min4Aeoi", val,0,false);
                }
                else
                {
                    m_Min4Aeoi = Convert.ToDecimal(val);
                }
                
                val = m_Min4Fatca.ToString();
                // Min4Fatca
                if (!CU_Property.DBCReadStringProperty(cn, "E_Min4Fatca", ref val))
                {
                    CU_Property.DBCWriteProperty(cn, "E_Min4Fatca", val,0,false);
                }
                else
                {
                    m_Min4Fatca = Convert.ToDecimal(val);
                }
                    
                return true;
            }
            catch (Exception e)
            {
                string s = "CCtrlAeoi:\r\nFehler beim Laden der Settings";
                CU_Logging.Log(U_LogType.Error, s, e.Message, e.Source);
                throw new Exception(s + "\r\n" + e.Message);
            }
            finally
            {
                // Runs on success and on failure alike, so no connection is left open by a thrown
                // read or write.
                if (cn != null) CU_DBAccess.getInstance.DBClose(cn);
            }
        }
        /// <summary>
        /// Settings speichern (Singleton)
        /// </summary> 
        public bool SaveSettingsAEOI()
        {
            DbConnection cn = null;
            try
            {
                // Writes all four settings every time, under the same names and flags that
                // LoadSettingsAEOI uses for seeding; the method returns true or throws, never
                // false.
                cn = CU_DBAccess.getInstance.DBOpen();

                // CU_Property.DBCWriteProperty updated oder insertet auch
                CU_Property.DBCWriteProperty(cn, "E_PathExportAeoi", m_sPathExport,0,false);
                CU_Property.DBCWriteProperty(cn, "E_PathImportAeoi", m_sPathImport,0,false);
                string val = m_Min4Aeoi.ToString();
                CU_Property.DBCWriteProperty(cn, "E_Min4Aeoi", val,0,false);
                val = m_Min4Fatca.ToString();
                CU_Property.DBCWriteProperty(cn, "E_Min4Fatca", val,0,false);

                return true;
            }
            catch (Exception e)
            {
                string s = "CCtrlAeoi:\r\nFehler beim Speichern der Einstellungen";
                CU_Logging.Log(U_LogType.Error, s, e.Message, e.Source);
                throw new Exception(s + "\r\n" + e.Message);
            }
            finally
            {
                if (cn != null) CU_DBAccess.getInstance.DBClose(cn);
            }
        }
        /// <summary>
        /// Returns true when the directory exists and otherwise throws; the inner throw is caught
        /// by its own handler, logged, and rethrown with the same text again as prefix, so callers
        /// never get false. A null or empty path counts as missing, because Directory.Exists
        /// returns false for it.
        /// </summary>
        public bool Check_Export_Path()
        {
            try
            {
                if (System.IO.Directory.Exists(m_sPathExport))
                    return true;
                else
                    throw new Exception("Pfad für Export existiert nicht");
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Error, "Check_Export_Path", e.Message, e.Source);
                throw new Exception("Pfad für Export existiert nicht\r\n " + e.Message);
            }
        }
        
        /// <summary>
        /// Same pattern as Check_Export_Path, applied to the import directory.
        /// </summary>
        public bool Check_Import_Path()
        {
            try
            {
                if (System.IO.Directory.Exists(m_sPathImport))
                    return true;
                else
                    throw new Exception("Pfad für Import existiert nicht");
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Error, "Check_Import_Path", e.Message, e.Source);
                throw new Exception("Pfad für Import existiert nicht\r\n " + e.Message);
            }
        }
        #endregion

        #region access Konten
        
        /// <summary>
        /// Die Query zum Ermitteln des Datenbestandes 
        /// </summary> 
        /// <returns>Sql-String</returns>
        private string QueryKontenAeoi(int jahr)
        {
            // Builds two selects on the same column list, one for open and one for closed
            // accounts, and joins them with UNION, which also drops rows that occur in both. Both
            // parts require the foreign address flag, a country flagged Meldepflicht and a
            // CRS_Beitritt between 1 and jahr, so countries that join after the year are skipped.
            try
            {
                // query select from personen join konten left outer join nachtraege und int join iso
                string sq_sel = string.Format(sSelectfrom,jahr, jahr + 1);
                // where clause offene konten
                string sq_w1 = " WHERE (P.AuslandsAdresse=1)\r\nAND (K.StatusClosed=0)\r\nAND (K.SALDO>={0:0})\r\nAND (I.Meldepflicht=1)" +
                    " \r\nAND (I.CRS_Beitritt>0 AND I.CRS_Beitritt<={1})";
                // {0:0} prints the threshold with no decimals, e.g. 875.0m becomes 875, so the SQL
                // literal carries no culture-dependent decimal separator.
                sq_w1 = string.Format(sq_w1,Min4Aeoi, jahr);
                string s1 = sq_sel + sq_w1;
                // where clause closed konten
                string sq_w2 = " WHERE (P.AuslandsAdresse=1)\r\nAND (K.StatusClosed=1)\r\nAND (K.Auszahlung>={0:0})" +
                    "\r\nAND (I.Meldepflicht=1)" +
                    " \r\nAND (I.CRS_Beitritt>0 AND I.CRS_Beitritt<={1})" +
                    "\r\nAND (K.Aufloesungsdatum BETWEEN CONVERT(DATETIME,'{1}-01-01 00:00:00',102) AND CONVERT(DATETIME,'{1}-12-31 00:00:00',102))";
                // Closed accounts are compared by payout instead of balance and must have been
                // closed within jahr; for a year J the range runs from J-01-01 to J-12-31 at
                // midnight.
                sq_w2=string.Format(sq_w2,Min4Aeoi, jahr);
                string s2 =sq_sel + sq_w2;
                // Both halves start from the same sq_sel, so their column lists match, as UNION
                // requires.
                return s1+" union " + s2;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        
        /// <summary>
        /// Die Query zum Ermitteln des Datenbestandes 
        /// </summary> 
        /// <returns>Sql-String</returns>
        private string QueryKontenFatca(int jahr)
        {
            // Same shape as QueryKontenAeoi, but selects persons by country through four
            // alternative column tests instead of the ISO table flags, and compares against
            // Min4Fatca.
            try
            {
                // query select from personen join konten left outer join nachtraege und int join iso
                string sq_sel = string.Format(sSelectfrom, jahr, jahr + 1);
                // where clause offene konten
                string sq_w1 = " WHERE (P.AuslandsAdresse=1)\r\nAND (K.StatusClosed=0)\r\nAND (K.SALDO>={0:0})\r\nAND (P.LAND_KZ='400' OR P.ISO_LAENDER_CODE='840' OR P.LAND='Vereinigte Staaten von Amerika' OR P.LAND='USA')";
                // Only the threshold is formatted here, so open accounts are chosen without regard
                // to jahr, apart from the entry date range in sSelectfrom.
                sq_w1 = string.Format(sq_w1,Min4Fatca);
                string s1=sq_sel + sq_w1;
                // where clause closed konten
                string sq_w2 = " WHERE (P.AuslandsAdresse=1)\r\nAND (K.StatusClosed=1)\r\nAND (K.Auszahlung>={0:0})" +
                    "\r\nAND (P.LAND_KZ='400' OR P.ISO_LAENDER_CODE='840' OR P.LAND='Vereinigte Staaten von Amerika' OR P.LAND='USA')"+
                    "\r\nAND (K.Aufloesungsdatum BETWEEN CONVERT(DATETIME,'{1}-01-01 00:00:00',102) AND CONVERT(DATETIME,'{1}-12-31 00:00:00',102))";
                // Here {1} is jahr and bounds the closing date, as in the other mode.
                sq_w2=string.Format(sq_w2,Min4Fatca, jahr);
                string s2 =sq_sel + sq_w2;
                return s1+" union " + s2;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Konten und NR. im der SBUL-DB lesen
        /// </summary> 
        /// <returns>DataTable</returns>
        public DataTable GetKontenAeoi(int jahr)
        {
            try
            {
                // read Data
                string sql = QueryKontenAeoi(jahr);
                // Returns the DBRead result as it stands, so callers get the raw joined rows,
                // possibly several per account; errors are logged under the method name and
                // rethrown with it as prefix.
                return CU_DBAccess.getInstance.DBRead(sql);
            }
            catch (Exception e)
            {
                string s = "GetKontenAeoi";
                CU_Logging.Log(U_LogType.Error, s, e.Message, e.Source);
                throw new Exception(s + ": " + e.Message);
            }
        }
        /// <summary>
        /// Konten und NR. im der SBUL-DB lesen
        /// </summary> 
        /// <returns>DataTable</returns>
        public DataTable GetKontenFatca(int jahr)
        {
            try
            {
                // read Data
                string sql = QueryKontenFatca(jahr);
                // Same as GetKontenAeoi, but for the second mode's query.
                return CU_DBAccess.getInstance.DBRead(sql);
            }
            catch (Exception e)
            {
                string s = "GetKontenFatca";
                CU_Logging.Log(U_LogType.Error, s, e.Message, e.Source);
                throw new Exception(s + ": " + e.Message);
            }
        }
        #endregion

        #region Export Import

               

        /// <summary>
        /// Export in .csv-Datei 
        /// </summary> 
        /// <param name="mode">Aeoi/Fatca</param> 
        /// <param name="sFullpath">Pfad und Dateiname</param> 
        /// <param name="dtData">Daten die Exportiert werden (können auch Korrekturdaten sein, s.u.)</param> 
        /// <returns>int 0=Success</returns>
        public int DoExport(AeoiMode mode, string sFullpath,DataTable dtData,ref long iTransID)
        {
            // A new transaction ID is fetched first and handed back through iTransID, even when
            // writing fails later. Column names of dtData are upper-cased in place, so the
            // caller's table changes for every mode, before the mode picks the report mode under
            // which the CSV is recorded. The return value is 0 whenever no exception escapes,
            // including for a mode with no case.
            try
            {
                // TransID  für Export und für Protokolltabelle besorgen
                TRANS_ID = 0;
                DBC_Trans dbctrans = new DBC_Trans("3");
                // Add returning zero or less means no ID could be assigned; the assignment inside
                // the condition also stores the ID in TRANS_ID.
                if ((TRANS_ID = dbctrans.Add()) <= 0)
                {
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                }
                else
                {
                    iTransID = TRANS_ID;
                }
                CU_DB2CSV db2csv = new CU_DB2CSV();
                foreach (DataColumn dc in dtData.Columns)
                {
                    dc.ColumnName=dc.ColumnName.ToUpper();
                }
                
                switch (mode)
                {
                    case AeoiMode.M_AEOI:
                        db2csv.WriteDataTable2Csv(sFullpath, dtData, true);
                        DBWriteFile(sFullpath, 0, CU_Savemode.Export_EXP, ReportMode.RM_AeoiExport, 0);
                        break;
                    case AeoiMode.M_FATCA:
                        db2csv.WriteDataTable2Csv(sFullpath, dtData,  true);
                        DBWriteFile(sFullpath, 0, CU_Savemode.Export_EXP, ReportMode.RM_FatcaExport, 0);
                        break;
                    // default abfangen
                    default:
                        break;
                }
                return 0;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// schauen, ob im aktuellen Bestand fehlerhafte Daten vorhanden sind 
        /// </summary> 
        /// <param name="mode">Aeoi/Fatca</param> 
        /// <returns>int anzahl</returns>
        public int GetAnzahlKorrekturen(int mode)
        {
            // Counts persons in T_PERSONEN whose country data fall into one of three cases, and
            // returns 0 for any other mode or for an empty result. The column and table names are
            // fixed literals inserted by string.Format. Because SQL comparisons with NULL are
            // never true, persons with NULL in a tested column are not counted by cases 0 and 1.
            try
            {
                DataTable dt = null;
                string sql = "";

                switch (mode)
                {
                    case 0:
                        // kein land, landIso <>Deutschland
                        sql = string.Format("select count({0}) from {1} where ({2}='' or {2}='Deutschland') and {3}<>'004' and {4}<>'276'",
                            "PERSON_ID", "T_PERSONEN",
                            "LAND", "LAND_KZ", "ISO_LAENDER_CODE");
                        break;
                    // Case 1 needs a country name that is neither empty nor the German name,
                    // neither special code, and at least one of the two codes empty; e.g. LAND set
                    // and LAND_KZ filled but ISO_LAENDER_CODE '' is counted.
                    case 1:
                        // land entspricht nicht iso
                        sql = string.Format("select count({0}) from {1}\r\nwhere {2}<>'' and {2}<>'Deutschland' \r\n" +
                            "and {3}<>'004' and {4}<>'276' \r\n"+
                            "and ({3}='' or {4}='')",
                            "PERSON_ID", "T_PERSONEN",
                            "LAND", "LAND_KZ", "ISO_LAENDER_CODE");
                        break;
                    // Either code alone is enough here, so a person with LAND_KZ '004' is counted
                    // whatever the ISO code holds.
                    case 2:
                        // AuslandsAdresse=0
                        sql =string.Format( "select count({0}) from {1} where {2}='004' or {3}='276'",
                            "PERSON_ID", "T_PERSONEN",
                            "LAND_KZ", "ISO_LAENDER_CODE");
                        break;
                }
                if (sql.Length > 0)
                {
                    dt = CU_DBAccess.getInstance.DBRead(sql);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        // count yields a single row, so its first cell holds the number.
                        return Convert.ToInt32(dt.Rows[0][0]);
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                throw new Exception("GetAnzahl ("+mode.ToString()+"): " + e.Message);
            }
        }
        #endregion

        #region Betra.Stelle

        /// <summary>
        /// Static, unlike the other members, and its columns match what Export_AEOI reads:
        /// KONTO_ID, NAME and VORNAME, plus a constant CountryCode of 'DE'. Only open accounts of
        /// persons with BLAND_ID 'XX' are returned. An empty result comes back as null rather than
        /// as an empty table, and Export_AEOI refuses null with "keine Datensätze".
        /// </summary>
        public static DataTable ReadAEOI()
        {
            try
            {
                string sql = @"
SELECT dbo.T_KONTEN.KONTO_ID, dbo.T_KONTEN.KONTONR, dbo.T_KONTEN.SALDO, dbo.T_KONTEN.StatusClosed, 
dbo.T_KONTEN.Auszahlung, dbo.T_PERSONEN.NAME, dbo.T_PERSONEN.VORNAME, dbo.T_PERSONEN.GEBURTSORT,dbo.T_PERSONEN.GEBURTSDATUM, 
dbo.T_PERSONEN.Strasse, dbo.T_PERSONEN.HausNr, dbo.T_PERSONEN.HausNr_Zusatz, dbo.T_PERSONEN.Steuer_IdNr, dbo.T_PERSONEN.POSTLEITZAHL,
dbo.T_PERSONEN.ORT, dbo.T_PERSONEN.eTIN, 'DE' AS CountryCode 
FROM dbo.T_KONTEN INNER JOIN
dbo.T_PERSONEN ON dbo.T_KONTEN.PERSON_ID = dbo.T_PERSONEN.PERSON_ID
WHERE(dbo.T_PERSONEN.BLAND_ID = N'XX') AND(dbo.T_KONTEN.StatusClosed = 0)";

                DataTable dtAeoi = CU_DBAccess.getInstance.DBRead(sql);
                if (dtAeoi != null && dtAeoi.Rows.Count > 0)
                {
                    return dtAeoi;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Error, "ReadAEOI: Fehler", e.Message, e.StackTrace);
                throw new Exception("ReadAEOI: " + e.Message, e.InnerException);
            }

        }
        /// <summary>
        /// Writes the accounts in dt into one or more XML files and, unless testing, logs each file
        /// in T_AEOI_FIL and each account in T_AEOI_EXP within one transaction. A failing row does
        /// not stop the run: it is counted, added to m_dtErrors with its NAME and VORNAME, and the
        /// transaction still commits the other rows. The return value is that count; a failure
        /// outside the row loop rolls everything back and rethrows. If no transaction can be
        /// started, nothing is written and 0 is returned.
        /// </summary>
        public int Export_AEOI(int meldejahr, DataTable dt, C_Aeoi.DocTypeIndicator doctype, string path, bool isproduktionslauf, int maxdata, bool testing)
        {
            DbConnection cn=null;
            DbCommand cmd=null;
            DbTransaction trans = null;
            int fehler = 0;
            try
            {
                // errors resetten
                m_dtErrors.Rows.Clear();
                // data ok?
                if (dt == null || dt.Rows.Count == 0)
                {
                    // A null or empty dt fails before a transaction ID is taken.
                    throw new Exception("keine Datensätze");
                }
                // TransID  für Export und für Protokolltabelle besorgen 
                TRANS_ID = 0;
                DBC_Trans dbctrans = new DBC_Trans("3");
                // The transaction ID goes into OrdBegriff of every file and into each T_AEOI_FIL
                // row, tying them to this run.
                if ((TRANS_ID = dbctrans.Add()) <= 0)
                {
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                }
                // connect 1 transaction 
                if (CU_DBAccess.getInstance.DBTAStart(out cn, out cmd, out trans))
                {
                    // All C_Aeoi properties, mostly client settings from CU_GV, are assigned
                    // before CheckBasics is called.
                    C_Aeoi aeoi = new C_Aeoi();
                    aeoi.bTesting = testing;
                    aeoi.Dateityp = C_Aeoi.DateiTyp.xml;
                    aeoi.OutPath = path;
                    aeoi.AuthSteuerNr = CU_GV.KundenBZStNr;
                    aeoi.AccountID = CU_GV.KundenBZStAccID_AEOI;
                    aeoi.ZulassungsNr = CU_GV.KundenBAKNr_AEOI;
                    aeoi.FISteuerNr = CU_GV.KundenSteuerNr;
                    // Filenumberaktuell bestimmen
                    int filenr = 0;
                    // The next file number follows the highest stored one and is printed with six
                    // digits, e.g. 41 becomes "000041"; from 999000 upward it starts again at 1.
                    filenr=C_Aeoi.MaxAbfrageNr("T_AEOI_FIL");
                    filenr += 1;
                    if (filenr >= 999000)
                    {		// bei 6stelliger FileID Überlauf vermeiden 
                        filenr = 1;
                    }
                    aeoi.DateiID = filenr.ToString("000000");
                    aeoi.IsProduktionslauf = isproduktionslauf;
                    aeoi.KundeneigeneID = "Sparbuch UL";
                    aeoi.OrdBegriff = "TransId_"+TRANS_ID.ToString();
                    aeoi.Institut = CU_GV.KundenName; 
                    aeoi.Dienstleister = CU_GV.KundenName_DL;
                    aeoi.ZulassungsNr_DL = CU_GV.KundenBAKNr_DL;
                    aeoi.Meldejahr = meldejahr;
                    aeoi.CheckBasics();
                    string sfullpath = "";
                    string slfdnr = "";
                    XmlDocument xdoc = null;
                    XmlNode xnode = null;
                    string sMsgRefId = "";
                    string sDocRefid = "";
                     if (aeoi.Dateityp == C_Aeoi.DateiTyp.xml)
                     {
                        // CreateEnvelope returns the document, the node xnode that account reports
                        // are appended to, the output path, and the message and document reference
                        // IDs stored with the file row.
                        xdoc = aeoi.CreateEnvelope(doctype, out xnode, out sfullpath,out sMsgRefId,out sDocRefid);
                        aeoi.GetNSManager(xdoc);
                    }
                      else
                     {
                        throw new Exception("Nur DateiTyp XML erlaubt.");
                    }

                    // wenn Testing keine Abfragesätze in die DB schreiben (deshalb auch krit im Testmodus, dass die Datei nicht überschrieben wird)
                    long fileid=0;
                    // fileid stays 0 in test runs and Insert_AEOI_Exp is skipped there too, so a
                    // test records no export and leaves later status checks unchanged.
                    if (!testing)
                    {
                        fileid = Insert_AEOI_File(cmd, TRANS_ID, (int)doctype,sMsgRefId,sDocRefid, aeoi.DateiID, aeoi.Filename);
                    }
                    // Schleife über alle KontoIDs zum Datensätze erzeugen (mit Filesplit ab Max Eintragsanzahl)
                    int i = 0;
                    int total = dt.Rows.Count;
                    
                    // Progress-Bar initial auf Wert setzen (ab 100 Einträgen max mal noch minimal function überlassen)
                    int steps = total / 100;
                    // Example: total 250 gives steps 2, so the progress bar updates on every
                    // second row; below 100 rows steps is 1 and every row updates.
                    if (steps < 1) steps = 1;
                    int n = 0;

                    // Each row is checked against its own export history first; the catch below
                    // turns any exception in a row, including the two status rejections, into an
                    // error entry.
                    foreach (DataRow r in dt.Rows)
                    {
                        try
                        {
                            // hat Konto keinen existierenden Export? s.u.

                            long kid = Convert.ToInt64(r["KONTO_ID"]);
                            string fid = "";
                            string ftxt = "";
                            // Get_AEOI_ExpStatus reads through the open transaction, so rows
                            // inserted earlier in this run are seen: an account that appears twice
                            // in dt, as the joined queries can produce, is rejected as waiting for
                            // import the second time, unless testing.
                            switch (Get_AEOI_ExpStatus(cmd, kid, out fid, out ftxt))
                            {
                                // Wartet auf Import > = exception
                                case AEOI_ExpStatus.WaitForImport:
                                    {
                                        throw new Exception("Datensatz wurde bereits exportiert (Warte auf Import von Antwort)");
                                    }
                                // Status Success > exception
                                case AEOI_ExpStatus.Success:
                                    {
                                        throw new Exception("Datensatz wurde bereits erfolgreich gemeldet");
                                    }
                                // NoData and HasError both end up here, so accounts never exported
                                // and accounts whose last reply carried an error are exported.
                                default:
                                    // maxdata Sätze  -5 zur sicherheit= export, dann neue FileID, dann daten...
                                    if (i >= maxdata - 5)
                                    {
                                        // Example: maxdata 100 splits once 95 accounts are in the
                                        // file, so the 96th starts a new one. With maxdata 5 or
                                        // less the test holds even for the first row, so each file
                                        // gets one account and the first envelope is saved without
                                        // any.
                                        i = 0;
                                        // Wenn Export ueber maxdata liegt, neue Datei anlegen.
                                        // prev. file save
                                        if (aeoi.Dateityp == C_Aeoi.DateiTyp.ascii)
                                        {
                                            aeoi.SaveDocument(slfdnr);
                                        }
                                        if (aeoi.Dateityp == C_Aeoi.DateiTyp.xml)
                                        {
                                            aeoi.SaveDocument(xdoc);
                                        }
            
                                        filenr++;
                                        // Inside the loop the number wraps only at 999999, not at
                                        // the 999000 used before the first file.
                                        if (filenr >= 999999)
                                        {	// bei 6stelliger FileID Überlauf vermeiden 
                                            filenr = 1;	
                                        }		
                                        aeoi.DateiID = filenr.ToString("000000");
                                        if (aeoi.Dateityp == C_Aeoi.DateiTyp.xml)
                                        {
                                            // The new envelope refreshes xnode, sMsgRefId and
                                            // sDocRefid, and the new T_AEOI_FIL row supplies the
                                            // fileid that the following account rows reference.
                                            xdoc = aeoi.CreateEnvelope(doctype, out xnode, out sfullpath,out sMsgRefId, out sDocRefid);
                                            aeoi.GetNSManager(xdoc);
                                        }
                                        // wenn Testing keine Abfragesätze in die DB schreiben (deshalb auch krit im Testmodus, dass die Datei nicht überschrieben wird)
                                        if (!testing)
                                        {
                                            fileid = Insert_AEOI_File(cmd, TRANS_ID, (int)doctype,sMsgRefId,sDocRefid,  aeoi.DateiID, aeoi.Filename);
                                        }
                                    }

                                    #region Progress
                                    // n counts only rows that reach this branch, so rejected rows
                                    // do not advance the bar, and because perc divides by total it
                                    // can stay below 100 when rows were rejected.
                                    n++;
                                    // Feedback Progressbar (max 100 Updates)
                                    if (n % steps == 0)
                                    {
                                        // Example: total 250 and n 50 give 20 percent.
                                        int perc = (int)((n * 100.00) / total);
                                        UpdateProgress(perc, "");
                                    }
                                    #endregion
                                    if (aeoi.Dateityp == C_Aeoi.DateiTyp.xml)
                                    {
                                        XmlNode x = null;
                                        string testsd = null;
                                        bool oecd303 = true;
                                        // Account reports always get DocTypeIndicator.OECD1 and
                                        // true for oecd303, whatever doctype the envelope
                                        // received; sDocRefid is overwritten with the report's own
                                        // reference, which is what Insert_AEOI_Exp stores.
                                        x = aeoi.Create_AccountReport(xdoc, r, C_Aeoi.DocTypeIndicator.OECD1, oecd303,  out testsd,  out sDocRefid, null);
                                        // A null report appends nothing and leaves i unchanged, so
                                        // it neither counts toward the split nor is recorded.
                                        if (x != null)
                                        {
                                            xnode.AppendChild(x);
                                            i++;
                                            if (!testing)
                                            {
                                                Insert_AEOI_Exp(cmd, fileid, Convert.ToInt64(r["KONTO_ID"]), sDocRefid);
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            fehler++;
                            // The error row is filled by position in the Name, Vorname, Fehler
                            // order set in the constructor; if dt lacks NAME or VORNAME this line
                            // throws out of the loop and the whole run is rolled back.
                            m_dtErrors.Rows.Add(new object[] { r["NAME"].ToString(), r["VORNAME"].ToString(), e.Message });
                        }

                   }
                    // save remaining
                    if (aeoi.Dateityp == C_Aeoi.DateiTyp.xml)
                    {
                        // Saves the open document, which holds the accounts added since the last
                        // split, or all of them when no split occurred.
                        aeoi.SaveDocument(xdoc);
                    }
                    else
                    {
                        throw new Exception("Nur DateiTyp XML erlaubt.");
                    }
                    if (trans != null)
                    {
                        // The commit comes after all files are saved, so a failing save rolls back
                        // every file and account row of the run.
                        trans.Commit();
                    }
 
                    // Datei ins Protokoll übernehmen - kann erst nach committ erfolgen
                    if (!testing)
                    {
                        string fullpath = System.IO.Path.Combine(aeoi.OutPath, aeoi.Filename);
                        // Records the path built from OutPath and the current aeoi.Filename under
                        // this run's TRANS_ID.
                        DBWriteFile(fullpath, TRANS_ID, CU_Savemode.Export_EXP, ReportMode.RM_Export, 0);
                    }
                    // Fehlerprotokoll erstellen 
                    if (m_dtErrors.Rows.Count > 0)
                    {
                        // The error list goes to SaveErrors whenever any row failed, and the same
                        // table stays reachable through dtErrors for the PDF report.
                        aeoi.SaveErrors(m_dtErrors);
                    }
                }
                return fehler;
            }
            catch (Exception e)
            {
                // Rollback removes every T_AEOI_FIL and T_AEOI_EXP row of the run; files already
                // written to disk are not deleted here.
                if (trans != null)
                {
                    trans.Rollback();
                }
                CU_Logging.Log(U_LogType.Error, "Export_AEOI", e.Message, e.Source);
                throw new Exception("Export_AEOI: " + e.Message, e.InnerException);
            }
            finally
            {
                if (cn != null && cn.State != System.Data.ConnectionState.Closed)
                {
                    CU_DBAccess.getInstance.DBClose(cn);
                }
                // This log line is written on success and on failure alike, with the count of
                // failed rows and a "-Test" marker for test runs.
                CU_Logging.Log(U_LogType.Info, string.Format("Export_AEOI{0}: {1} Fehler", testing ? "-Test" : "",fehler), "", "");
            }
        }

        /// <summary>
        /// Returns 0 when reports are disabled or when the PDF was saved and shown under TRANS_ID,
        /// and -1 when no document was built, which happens when fehler is null.
        /// </summary>
        public int CreateReport_AEOI_Export(DataTable fehler)
        {
            if (DisableReports)
            {
                return 0;
            }
            try
            {
                CU_PdfDoc pdf = CreateReport_AEOI_Export_PDFDoc(fehler);
                if (pdf != null)
                {
                    Report_SaveShow_PDF(pdf, true, TRANS_ID);
                    return 0;
                }
                else return -1;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Builds and closes a PDF listing the rows of fehler, which must have the Name, Vorname
        /// and Fehler columns of m_dtErrors; it returns null when reports are disabled or fehler is
        /// null. The file name combines the reports path, TRANS_ID and a date stamp, so it reflects
        /// whichever export or import last set TRANS_ID.
        /// </summary>
        public CU_PdfDoc CreateReport_AEOI_Export_PDFDoc(DataTable fehler)
        {
           if (DisableReports)
            {
                return null;
            }
            try
            {
                if (fehler == null)
                {
                    return null;
                }
                else
                {

                    CU_Logging.Log(U_LogType.Info, "Report 'AEOI-Export' erstellen", string.Empty, string.Empty);
                    myReportMode = ReportMode.RM_KistamExport;
                    CCtrlStatistik c_statistik = CCtrlStatistik.getInstance;
                    DateTime now = CU_GV.Now;
                    string targetPath = string.Format("{0}\\AEOIExp_TID{1}_{2}.pdf", c_statistik.PathReportsBuchhaltung, TRANS_ID, CU_GV.DateForFilename(now));
                    string sTitle = CU_GV.KundenName + " - Fehlerreport AEOI-Export";
                    string sLogo = "";
                    // The logo is used only when printing it is enabled, a path is set and the
                    // file exists; otherwise sLogo stays empty.
                    if (c_statistik.PrintKundenLogo && c_statistik.KundenLogo.Length > 0)
                    {
                        if (System.IO.File.Exists(c_statistik.KundenLogo))
                        {
                            sLogo = c_statistik.KundenLogo;
                        }
                    }
                    string sOrt = CU_GV.KundenOrt;
                    // Doc exportieren
                    CU_PdfDoc pdfdoc = new CU_PdfDoc(targetPath,  // targetfilename
                                                        sTitle,     // header
                                                        sLogo,      // logo
                                                        80,         // width logo
                                                        sOrt,
                                                        CUser.getInstance.WinLogin);
                    pdfdoc.Open();
                    // Font definition
                    BaseFont f = BaseFont.CreateFont(pdfdoc.BFName, "Cp1252", BaseFont.NOT_EMBEDDED);
                    Font fh1 = new Font(f, 11, Font.BOLD | Font.UNDERLINE);

                    // Überschrift
                    pdfdoc.Doc.Add(new Paragraph(20, "Bericht zur Erstellung der AEOI - Meldedatei", fh1));

                    // man muss gemerkt es muss im header definert werden d.h Kopftabelle setzen
                    pdfdoc.FontSize = 11;
                    pdfdoc.FontAttr = 0;
                    pdfdoc.PadTop = 5;
                    pdfdoc.PadBottom = 0;
                    pdfdoc.PadLeft = 0;
                    pdfdoc.PadRight = 5;
                    pdfdoc.Border = 0;
                    CU_Pdf_Table tableKopf = new CU_Pdf_Table(100, 0,10);
                    // es geht also per tabelle sonst machmal pos nicht richtig
                    tableKopf.SetPadding(0,5,5,5); 
                    tableKopf.AddColumn(1, 0, 10, 0, 0);
                    tableKopf.AddColumn(2, 0, 10, 0, 0);

                    // The header table has a single row naming the login taken from
                    // CUser.getInstance.WinLogin.
                    tableKopf.AddRow(new string[] { "Ausgeführt von", CUser.getInstance.WinLogin });
                    // und nun als element einfügen
                    pdfdoc.Doc.Add(tableKopf.Table);
                    string s;
                    if (fehler.Rows.Count == 0)
                    {
                        s = "Es sind keine Fehler beim Erstellen der Datei aufgetreten.";
                        pdfdoc.Doc.Add(new Paragraph(20, s));
                    }
                    else
                    {
                        // Example: one row gives "Es wurde 1 Fehler", three rows give "Es wurden 3
                        // Fehler".
                        s = string.Format("Es wurde{0} {1} Fehler beim Erstellen der Datei erkannt.", fehler.Rows.Count > 1 ? "n" : "", fehler.Rows.Count);
                        pdfdoc.Doc.Add(new Paragraph(20, s));
                        
                        // und nun eine tabelle definieren damit viele zeilen bei bedarf auch fortfuehrbar
                        CU_Pdf_Table table = new CU_Pdf_Table(100, 1, 20);
                        table.AddColumn(1, 0, 10, 0, 0);
                        table.AddColumn(2, 0, 10, 0, 0);
                        table.SetPadding(5,2,5,5);

                        // The heading row is drawn on light gray, then the background is switched
                        // to white before the data rows are added.
                        table.Background = iTextSharp.text.Color.LIGHT_GRAY;// table.BackgroundColor
                        table.AddRow(new string[] { "Name, Vorname", "Fehlertext" }, 10, 1, 0);

                        table.Background = iTextSharp.text.Color.WHITE;// table.BackgroundColor
                        foreach (DataRow dr in fehler.Rows)
                        {
                            string name = dr["Name"].ToString();
                            string vorname = dr["Vorname"].ToString();
                            string fehlertext = dr["Fehler"].ToString();
                            table.AddRow(new string[] { name + ", " + vorname, fehlertext }, 10, 0, 0);
                        }
                        // und als Element hinzufuegen
                        pdfdoc.Doc.Add(table.Table);
                    }
                    // pdffile schliessen
                    pdfdoc.Close();
                    // The document is closed before it is returned, so the caller receives a
                    // finished file rather than one to add to.
                    return pdfdoc;
                }
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.Error, "Report AEOI-Export", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
        }

        
        /// <summary>
        /// Reads a reply file, finds the T_AEOI_FIL row of the export it answers, and in one
        /// transaction marks that file's account rows as imported and attaches error codes per
        /// DocRefId. Only modus 0 parses anything; for other values dtErrorlist stays null and the
        /// checks below end in an exception, so the loop over dtErrorlist always gets a table.
        /// Returns true or throws; if no transaction can be started, it returns true without
        /// writing.
        /// </summary>
        public bool Import_AEOI(int modus,string fullpath)
        {
            DbConnection cn = null;
            DbCommand cmd = null;
            DbTransaction trans = null;
            try
            {
                CU_Logging.Log(U_LogType.Info, "Import AEOI-Antwortdatei", "", "");
                if (!File.Exists(fullpath))
                {
                    throw new Exception("Die Datei " + fullpath + " existiert nicht!");
                }
                else
                {
                    C_Aeoi aeoi = new C_Aeoi();
                    DataTable dtErrorlist = null;
                     
                    if (modus == 0) //XML
                    {
                        dtErrorlist = aeoi.Import_XML(fullpath);
                    }
                    long fileid=0;
                    // The message reference is tried first, and the file number together with the
                    // file name is the fallback; 0 means no matching export is known.
                    if (aeoi.MessageRefID.Length > 0)
                    {
                        fileid = Get_AEOI_File_FileId(aeoi.MessageRefID);
                    }
                    else if(aeoi.DateiID.Length>0 && aeoi.Filename.Length>0)
                    {
                        fileid = Get_AEOI_File_FileId(aeoi. DateiID,aeoi.Filename);
                    }             
                    // A reply without per-record errors passes this point when it was accepted.
                    // A rejected reply throws, and an unparsed file ends as "Keine Datensätze".
                    if (dtErrorlist == null || dtErrorlist.Rows.Count == 0)
                    {
                        // Any non-empty status other than "8000" counts as a rejection; the status
                        // is stored through Update_AEOI_File on its own connection before the
                        // throw, so it stays stored although the method then fails.
                        if (aeoi.FB_Status.Length > 0 && aeoi.FB_Status != "8000")
                        {
                            if (fileid > 0)
                            {
                                Update_AEOI_File(fileid, aeoi.FB_Status, aeoi.FB_StatusText);
                            }
                            throw (new Exception(string.Format("Fehler {0}:\n{1}\nDie Datei wurde vom BZSt abgewiesen.", aeoi.FB_Status, aeoi.FB_StatusText)));
                        }
                        else if (dtErrorlist == null)
                        {
                            throw new Exception("Keine Datensätze");
                        }
                    }
                    // TransID  für Import und für Protokolltabelle besorgen 
                    TRANS_ID = 0;
                    // Import transaction IDs use type "I", while the exports above use "3".
                    DBC_Trans dbctrans = new DBC_Trans("I");
                    if ((TRANS_ID = dbctrans.Add()) <= 0)
                    {
                        throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                    }
                    long transid = TRANS_ID;
                    // connect 1 transaction 
                    if (CU_DBAccess.getInstance.DBTAStart(out cn, out cmd, out trans))
                    {
                        // Order matters: first every account row of the file gets this import ID
                        // and empty error fields, which Get_AEOI_ExpStatus then reads as Success;
                        // after that the error rows overwrite FehlerID and FehlerText for their
                        // DocRefId. Swapping the two steps would clear the errors again.
                        if (fileid > 0)
                        {
                            // Import für alle Exporte der Datei per Fileid protokollieren 
                            string[] cols = new string[] { "TRANS_ID_Import",
                        "FehlerID","FehlerText"};

                            string cmd1 = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_AEOI_EXP",
                            cols, "ID_FIL");

                            cmd.CommandText = cmd1;
                            cmd.Parameters.Clear();
                            CU_DBAccess.getInstance.CmdAddParameter(cmd, "TRANS_ID_Import", DbType.Int64, transid);
                            CU_DBAccess.getInstance.CmdAddParameter(cmd, "FehlerID", DbType.String, "");
                            CU_DBAccess.getInstance.CmdAddParameter(cmd, "FehlerText", DbType.String, "");
                            CU_DBAccess.getInstance.CmdAddParameter(cmd, "ID_FIL", DbType.Int64, fileid);
                            cmd.ExecuteNonQuery();
                        }
                        // Errors in Datei einzeln protokollieren per DocRefId 
                        string[] cols1 = new string[] { "TRANS_ID_Import",
                        "FehlerID","FehlerText"};

                        string cmd2 = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_AEOI_EXP",
                        cols1,"DocRefId");
                        // ID_FIL joins the WHERE clause, so a DocRefId is matched only within the
                        // answered file; with fileid 0 the updates can only reach rows stored with
                        // ID_FIL 0.
                        cmd2 += string.Format(" AND {0}", DBGet.GenPara("ID_FIL", "=", null));
                        cmd.CommandText = cmd2;

                        cmd.Parameters.Clear();
                        // The parameters are created once with null values and set per row, so the
                        // same command text runs for each error.
                        CU_DBAccess.getInstance.CmdAddParameter(cmd, "TRANS_ID_Import", DbType.Int64, null);
                        CU_DBAccess.getInstance.CmdAddParameter(cmd, "FehlerID", DbType.String, null);
                        CU_DBAccess.getInstance.CmdAddParameter(cmd, "FehlerText", DbType.String, null);
                        CU_DBAccess.getInstance.CmdAddParameter(cmd, "DocRefId", DbType.String, null);
                        CU_DBAccess.getInstance.CmdAddParameter(cmd, "ID_FIL", DbType.Int64, null);
                         foreach (DataRow dr in dtErrorlist.Rows)
                        {
                            CU_DBAccess.getInstance.CmdSetParameter(cmd, "TRANS_ID_Import", transid);
                            CU_DBAccess.getInstance.CmdSetParameter(cmd, "FehlerID", dr["FehlerID"]);
                            CU_DBAccess.getInstance.CmdSetParameter(cmd, "FehlerText", dr["FehlerText"]);
                            CU_DBAccess.getInstance.CmdSetParameter(cmd, "DocRefId", dr["DocRefId"]);
                            CU_DBAccess.getInstance.CmdSetParameter(cmd, "ID_FIL", fileid);
                            cmd.ExecuteNonQuery();
                        }
  
                        if (trans != null)
                        {
                            trans.Commit();
                        }
                        CU_Logging.Log(U_LogType.Info, "Import AEOI-Antwort Ende", "", "");
                        // The reply file is recorded after the commit, under the import TRANS_ID.
                        DBWriteFile(fullpath,TRANS_ID, CU_Savemode.Export_EXP,ReportMode.RM_Import,0);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                if (trans != null)
                {
                    trans.Rollback();
                }

                CU_Logging.Log(U_LogType.Error, "Import AEOI-Antwortdatei", e.Message, e.Source);
                throw new Exception("Import AEOI-Antwortdatei: " + e.Message, e.InnerException);
            }
            finally
            {
                if (cn != null && cn.State != System.Data.ConnectionState.Closed)
                {
                    CU_DBAccess.getInstance.DBClose(cn);
                }
            }
        }
        

        /// <summary>
        /// read fileid in aeoi table by msgrefid
        /// </summary> 
        /// <param name="msgrefid">is uniqe</param> 
        /// <returns>id_fil<>0 else 0</returns>
        public long Get_AEOI_File_FileId(string msgrefid)
        {
            // Returns the ID_FIL of the first row with this MsgRefId, or 0 when none is found;
            // errors are rethrown with a prefix.
            try
            {
                DataTable dt = DBGet.getColumnsFromTableWhereTxteqTxt("ID_FIL",
                "T_AEOI_FIL", "MsgRefId", msgrefid);
 
                if (dt != null && dt.Rows.Count>0)
                {
                    return Convert.ToInt64(dt.Rows[0][0]);
                }
                return 0;
            }
            catch (Exception e)
            {
                throw new Exception("GetAEOI_FileId:" + e.Message);
            }
        }
        /// <summary>
        /// read fileid in aeoi table by lfdnr and dateiname (unique)
        /// </summary> 
        /// <param name="lfdnr">Laufende Nr.</param> 
        /// <param name="filename">Dateiname</param> 
        /// <returns> id_fil<>0 else 0</returns>
        public long Get_AEOI_File_FileId(string lfdnr,string filename)
        {
            try
            {
                // Single quotes are doubled and null becomes empty, so a value a'b becomes the
                // literal 'a''b'; the first match is returned, or 0.
                string sql = string.Format("SELECT {0} FROM {1}  WHERE {2}='{3}' AND {4}='{5}'", 
                    "ID_FIL",
                    "T_AEOI_FIL", "LfdNr", (lfdnr ?? "").Replace("'", "''"),
                    "Dateiname", (filename ?? "").Replace("'", "''"));
                DataTable dt = CU_DBAccess.getInstance.DBRead(sql);
                if (dt != null && dt.Rows.Count > 0)
                {
                    return Convert.ToInt64(dt.Rows[0][0]);
                }
                return 0;
            }
            catch (Exception e)
            {
                throw new Exception("GetAEOI_FileId:" + e.Message);
            }
        }
        public long Insert_AEOI_File(DbCommand sqlcmd, long transid,int doctype, string msgrefid,string docrefid, string lfdnr, string filename)
        {
            // Runs on the caller's command, so the insert belongs to the caller's connection and
            // transaction; parameters are cleared first because that command is reused for other
            // statements.
            try
            {
                string[] cols = new string[] { "TRANS_ID", 
                    "DocType",
                    "MsgRefId", 
                    "DocRefId", 
                    "LfdNr", 
                    "Dateiname",
                    "FehlerID",
                    "FehlerText"};
                
                string cmd = CU_DBAccess.CreateInsertCmdtxt("T_AEOI_FIL", cols);

                sqlcmd.CommandText = cmd;

                sqlcmd.Parameters.Clear();
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "TRANS_ID",
                        DbType.Int64, transid);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "DocType",
                        DbType.Int32, doctype);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "MsgRefId",
                        DbType.String, msgrefid);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "DocRefId",
                        DbType.String, docrefid);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "LfdNr",
                        DbType.String, lfdnr);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "Dateiname",
                        DbType.String, filename);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "FehlerID",
                        DbType.String, "");
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "FehlerText",
                        DbType.String, "");
                sqlcmd.ExecuteNonQuery();
 
                // The ID is read back on the same connection and transaction and becomes the
                // ID_FIL of the account rows that Insert_AEOI_Exp writes next.
                return CU_DBAccess.getInstance.DBCLastInsertId(sqlcmd.Connection, sqlcmd.Transaction);
        }
          catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Error, "Insert_AEOI_File", e.Message, e.Source);
                throw new Exception("Insert_AEOI_File: " + e.Message, e.InnerException);
            }
        }
        
        /// <summary>
        /// write errorfields in aeoi table 
        /// </summary> 
        /// <param name="idfil">IdFil to update</param> 
        /// <param name="fehlerid">FehlerID</param> 
        /// <param name="fehlertext">FehlerText</param> 
        /// <returns>bool</returns>
        public bool Update_AEOI_File(long idfil, string fehlerid, string fehlertext)
        {
            DbConnection cn = null;
            try
            {
                // Opens its own connection, so the update runs outside any transaction the caller
                // holds; in Import_AEOI the rejection status therefore stays stored even though
                // that method throws right after.
                cn = CU_DBAccess.getInstance.DBOpen();
                if (cn != null)
                {
                    DbCommand sqlcmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                    sqlcmd.Connection = cn; 

                    string[] cols = new string[] { "FehlerID", 
                    "FehlerText" };

                    string cmd = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_AEOI_FIL", cols,
                        "ID_FIL");

                    sqlcmd.CommandText = cmd;
                    sqlcmd.Parameters.Clear();
                    CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "FehlerID", DbType.String, fehlerid);
                    CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "FehlerText", DbType.String, fehlertext);
                    CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "ID_FIL", DbType.Int64, idfil);
                    sqlcmd.ExecuteNonQuery();
                    return true;
                }
                // False only when DBOpen yields no connection.
                return false;
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Error, "Update_AEOI_File", e.Message, e.Source);
                throw new Exception("Update_AEOI_File: " + e.Message, e.InnerException);
            }
            finally
            {
                if (cn != null && cn.State != System.Data.ConnectionState.Closed)
                {
                    cn.Close();
                }
            }

        }

        /// <summary>
        /// read status of last export in aeoi table 
        /// </summary> 
        /// <param name="cmd">cmd with connection and transaction</param> 
        /// <param name="kid">Konto_ID</param> 
        /// <param name="fid">FehlerID</param> 
        /// <param name="ftxt">FehlerText</param> 
        /// <returns>AEOI_ExpStatus</returns>
        public AEOI_ExpStatus Get_AEOI_ExpStatus(DbCommand cmd,long kid,out string fid,out string ftxt)
        {
            // Looks only at the newest export of the account, the one with the highest ID_EXP;
            // older exports and their replies are ignored. That row without an import transaction
            // ID means WaitForImport; with one, a non-empty FehlerID means HasError and fills fid
            // and ftxt, otherwise Success. No export row at all gives NoData, and fid and ftxt
            // stay empty in every case but HasError.
            try
            {
                fid = "";
                ftxt = "";
                // ID_EXP from last export
                string sql = string.Format("SELECT MAX({0}) FROM {1} WHERE {2}={3}",
                        "ID_EXP", "T_AEOI_EXP",
                        "KONTO_ID", kid);
                // Reads through the caller's connection and transaction, so rows inserted earlier
                // in the same uncommitted run count.
                DataTable dt = CU_DBAccess.getInstance.DBCTRead(sql, cmd.Connection, cmd.Transaction);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // MAX over no rows returns one row holding NULL, which this test turns into
                    // NoData.
                    if (dt.Rows[0][0] != System.DBNull.Value && dt.Rows[0][0].ToString().Length > 0)
                    {
                        long id_exp =Convert.ToInt64(dt.Rows[0][0]);
                        // read data by ID_EXP
                        sql = string.Format("SELECT * FROM {0} WHERE {1}={2}",
                        "T_AEOI_EXP", "ID_EXP", id_exp);
                        dt = CU_DBAccess.getInstance.DBCTRead(sql, cmd.Connection, cmd.Transaction);
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            if (dt.Rows[0]["TRANS_ID_Import"] != System.DBNull.Value
                                && dt.Rows[0]["TRANS_ID_Import"].ToString().Length > 0)
                            {
                                // ist importiert wurrden - sehen ob es ein Ergebnis gibt
                                if (dt.Rows[0]["FehlerID"] != System.DBNull.Value
                                && dt.Rows[0]["FehlerID"].ToString().Length > 0)
                                {
                            		fid = dt.Rows[0]["FehlerID"].ToString();
                                	ftxt = dt.Rows[0]["FehlerText"].ToString();
                                    return AEOI_ExpStatus.HasError;
                                }
                                else
                                {
                            		return AEOI_ExpStatus.Success;
                                }
                            }
                            else
                            {
                                return AEOI_ExpStatus.WaitForImport;
                            }
                        }
                    }
                }
                return AEOI_ExpStatus.NoData;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// insert aeoi export data 
        /// </summary> 
        /// <param name="sqlcmd">SqlCommand</param> 
        /// <param name="id_fil">FileId</param> 
        /// <param name="kontoid">KontoID</param> 
        /// <param name="docrefid">DocRefId</param> 
        /// <returns>bool</returns>
        public bool Insert_AEOI_Exp(DbCommand sqlcmd, long id_fil, long kontoid, string docrefid)
        {
            // Only ID_FIL, KONTO_ID and DocRefId are set; TRANS_ID_Import and the error fields are
            // filled later by Import_AEOI, and until then Get_AEOI_ExpStatus reads the row as
            // waiting for import.
            try
            {
                string[] cols = new string[] { "ID_FIL",
                    "KONTO_ID", "DocRefId"};

                string cmd = CU_DBAccess.CreateInsertCmdtxt("T_AEOI_EXP", cols);

                sqlcmd.CommandText = cmd;
                sqlcmd.Parameters.Clear();
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "ID_FIL", DbType.Int64, id_fil);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "KONTO_ID", DbType.Int64, kontoid);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, "DocRefId", DbType.String, docrefid);
                sqlcmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Error, "Write_AEOI_Exp", e.Message, e.Source);
                throw new Exception("Write_AEOI_Exp: " + e.Message, e.InnerException);
            }
        }


        #endregion

    }
    #endregion
}
