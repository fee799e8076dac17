/*
 * Selects persons whose personal data may be erased, writes them to a CSV backup and then
 * overwrites their personal fields in the database. A single shared instance loads its settings on
 * construction from stored properties: replacement name, address and date, export path, retention
 * in years and a lost-report flag. The setters change only memory until SaveExportSettings writes
 * the values back. Query builders produce SQL for each DMode, and the get methods bind the
 * closed-status flag and a cutoff date of now minus the retention years. ExportUndAnonymisieren
 * gathers persons without accounts and persons whose accounts qualify, backs them up through
 * ExportBackup, and passes them to Anonymisieren only when every row was written.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using ZenmeVio;

namespace TelraRa
{
    /// <summary>
    /// Keeps all settings as instance fields, so every caller that goes through getInstance reads
    /// and changes the same values.
    /// </summary>
    public class CCtrlDSchutz : CCtrlReport
    {
        #region fields
        /// <summary>
        /// Chooses the SELECT list a query builder produces: a count, the ID columns only, or all
        /// columns. Each builder applies the same filter conditions in all three modes.
        /// </summary>
        private enum DMode
        {
            COUNT = 0,
            ID_ONLY,
            ALL_COLUMNS,
        }
        /// <summary>
        /// Lock object used only by getInstance while it creates the single instance.
        /// </summary>
        private static readonly object padlock = new object();

        /// <summary>
        /// Volatile, so a thread that reads a non-null value outside the lock sees a fully
        /// constructed object.
        /// </summary>
        private static volatile CCtrlDSchutz instance;
        /// <summary>
        /// Starts as PathDataOut and is replaced by the stored DS_PathExport value when one exists.
        /// </summary>
        private string m_sPathExport;
        /// <summary>
        /// Set only in the constructor, and always to true there, so the person queries always add
        /// the Status&lt;&gt;0 condition.
        /// </summary>
        private readonly bool m_bNurAktive;
        /// <summary>
        /// When true, queryDSPersonen and getKonten add Verlustmeldung&lt;&gt;1, which leaves out
        /// accounts that carry a lost report.
        /// </summary>
        private bool m_bKeineVerlustmeldung;

        #endregion fields

        #region public methods
        /// <summary>
        /// Uses double-checked locking. The second null test inside the lock is needed because
        /// another thread may have created the instance while this one waited. The first access
        /// runs the constructor and therefore LoadExportSettings, so that first access opens the
        /// database and can throw.
        /// </summary>
        public static CCtrlDSchutz getInstance
        {
            get
            {
                if (instance == null)
                {
                    lock (padlock)
                    {
                        if (instance == null)
                        {
                            instance = new CCtrlDSchutz();
                        }
                    }
                }
                return instance;
            }
        }
        #endregion  public methods


        // Defaultvalues for anonymisation
        private string m_sDefName = "gelöscht";
        private string m_sDefAdr = "gelöscht";
        /// <summary>
        /// Replacement value for GEBURTSDATUM and LegAusstelldatum during anonymisation. It is
        /// stored as a short date string under DS_DefDatum.
        /// </summary>
        private DateTime m_dtDefDatum = new DateTime(1900, 1, 1);
        /// <summary>
        /// Retention period in years. The cutoff is the current date minus this many years.
        /// getKonten and ExportUndAnonymisieren read this field, while the public count and list
        /// methods take the years as a parameter.
        /// </summary>
        private int m_iJahre = 10;

        #region construction and destruct
        /// <summary>
        /// The export path must be assigned before LoadExportSettings runs, because that method
        /// stores the current value as the default when no DS_PathExport property exists yet.
        /// </summary>
        private CCtrlDSchutz()
        {
            m_bNurAktive = true;
            m_sPathExport = PathDataOut;
            LoadExportSettings();
        }
        #endregion construction and destruct

        /// <summary>
        /// Each setting follows a read-or-seed rule. If reading the property fails, the current
        /// in-memory default is written, so the next load finds it. The method returns true or
        /// throws and never returns false.
        /// </summary>
        public bool LoadExportSettings()
        {
            DbConnection DBConn = null;
            try
            {
                DBConn = CU_DBAccess.getInstance.DBOpen();
                if (!CU_Property.DBCReadStringProperty(DBConn, "DS_DefName", ref m_sDefName))
                    CU_Property.DBCWriteProperty(DBConn, "DS_DefName", m_sDefName);

                if (!CU_Property.DBCReadStringProperty(DBConn, "DS_DefAdr", ref m_sDefAdr))
                    CU_Property.DBCWriteProperty(DBConn, "DS_DefAdr", m_sDefAdr);

                // The date goes through ToShortDateString and DateTime.TryParse, and both use the
                // current culture. If the stored text does not parse, TryParse sets m_dtDefDatum
                // to DateTime.MinValue.
                string dat = m_dtDefDatum.ToShortDateString();
                if (!CU_Property.DBCReadStringProperty(DBConn, "DS_DefDatum", ref dat))
                    CU_Property.DBCWriteProperty(DBConn, "DS_DefDatum", dat);
                else
                    DateTime.TryParse(dat, out m_dtDefDatum);

                if (!CU_Property.DBCReadStringProperty(DBConn, "DS_PathExport", ref m_sPathExport))
                    CU_Property.DBCWriteProperty(DBConn, "DS_PathExport", m_sPathExport);

                // Int and bool settings use the DBCWriteProperty overload that takes a string, an
                // int and a bool: Jahre goes in the int slot and the flag in the bool slot.
                if (!CU_Property.DBCReadIntProperty(DBConn, "DS_Jahre", ref m_iJahre))
                    CU_Property.DBCWriteProperty(DBConn, "DS_Jahre", "", m_iJahre, false);

                if (!CU_Property.DBCReadBoolProperty(DBConn, "DS_KeineVerlustmeldung", ref m_bKeineVerlustmeldung))
                    CU_Property.DBCWriteProperty(DBConn, "DS_KeineVerlustmeldung", "", 0, m_bKeineVerlustmeldung);

                return true;
            }
            catch (Exception ex)
            {
                // The new exception carries only the combined message text. The original exception
                // is logged but is not attached as the inner exception.
                string message = "Datenschutz:\r\nFehler beim Laden der Settings";
                CU_Logging.Log(U_LogType.ERROR, message, ex.Message, ex.Source);
                throw new Exception((message + "\r\n" + ex.Message));
            }
            finally
            {
                // Runs on success and on failure. The null check covers the case where DBOpen
                // itself threw.
                if (DBConn != null) CU_DBAccess.getInstance.DBClose(DBConn);
            }
        }

        /// <summary>
        /// Writes all six settings unconditionally, whether or not they changed, and returns true
        /// or throws.
        /// </summary>
        public bool SaveExportSettings()
        {
            DbConnection DBConn = null;
            try
            {
                DBConn = CU_DBAccess.getInstance.DBOpen();
                CU_Property.DBCWriteProperty(DBConn, "DS_DefName", m_sDefName);
                CU_Property.DBCWriteProperty(DBConn, "DS_defAdr", m_sDefAdr);
                string dat = m_dtDefDatum.ToShortDateString();
                CU_Property.DBCWriteProperty(DBConn, "DS_DefDatum", dat);
                CU_Property.DBCWriteProperty(DBConn, "DS_PathExport", m_sPathExport);
                CU_Property.DBCWriteProperty(DBConn, "DS_Jahre", "", m_iJahre, false);

                CU_Property.DBCWriteProperty(DBConn, "DS_KeineVerlustmeldung", "", 0, m_bKeineVerlustmeldung);

                return true;
            }
            catch (Exception ex)
            {
                string message = "Datenschutz:\r\nFehler beim Speichern der Settings";
                CU_Logging.Log(U_LogType.ERROR, message, ex.Message, ex.Source);
                throw new Exception((message + "\r\n" + ex.Message));
            }
            finally
            {
                if (DBConn != null) CU_DBAccess.getInstance.DBClose(DBConn);
            }
        }




        /// <summary>
        /// Directory.Exists returns false for a missing directory rather than throwing, so the
        /// catch block handles only unexpected errors.
        /// </summary>
        public bool Check_ExportPath()
        {
            try
            {
                return System.IO.Directory.Exists(m_sPathExport);
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.ERROR, "Pfad für Export existiert nicht", ex.Message, ex.Source);
                throw new Exception("Pfad für Export existiert nicht\r\n " + ex.Message);
            }
        }

        #region properties
        /// <summary>
        /// These setters change only the in-memory values. SaveExportSettings must be called to
        /// persist them. Changes to Jahre or KeineVerlustmeldung affect the next query built.
        /// </summary>
        public string DefName
        {
            get { return m_sDefName; }
            set { m_sDefName = value; }
        }

        public string DefAdr
        {
            get { return m_sDefAdr; }
            set { m_sDefAdr = value; }
        }

        public DateTime DefDatum
        {
            get { return m_dtDefDatum; }
            set { m_dtDefDatum = value; }
        }

        public string PathExport
        {
            get { return m_sPathExport; }
            set { m_sPathExport = value; }
        }

        public int Jahre
        {
            get { return m_iJahre; }
            set { m_iJahre = value; }
        }

        public bool KeineVerlustmeldung
        {
            get { return m_bKeineVerlustmeldung; }
            set { m_bKeineVerlustmeldung = value; }
        }
        #endregion properties

        #region export backup
        /// <summary>
        /// Selects closed accounts whose Aufloesungsdatum is strictly before the bound value. The
        /// conditions come from DBGet.GenPara, so callers must add parameters named StatusClosed
        /// and Aufloesungsdatum, as getDSKonten and getDSKontenAnzahl do, in the same order as the
        /// conditions appear.
        /// </summary>
        private string queryDSKonten(DMode dMode)
        {
            string sqlCmdtxt = string.Empty;
            switch (dMode)
            {
                case DMode.COUNT:
                    sqlCmdtxt = string.Format("select count({0}) from {1}", "KONTO_ID", "T_KONTEN");
                    sqlCmdtxt += string.Format(" where {0} and {1}",
                        DBGet.GenPara("StatusClosed", "=", null),
                        DBGet.GenPara("Aufloesungsdatum", "<", null));
                    break;
                case DMode.ID_ONLY:
                    sqlCmdtxt = string.Format("select {0},{1} from {2}", "KONTO_ID", "Aufloesungsdatum", "T_KONTEN");
                    sqlCmdtxt += string.Format(" where {0} and {1} order by {2}",
                        DBGet.GenPara("StatusClosed", "=", null),
                        DBGet.GenPara("Aufloesungsdatum", "<", null),
                        "KONTO_ID");
                    break;
                case DMode.ALL_COLUMNS:
                    sqlCmdtxt = string.Format("select * from {0}", "T_KONTEN");
                    sqlCmdtxt += string.Format(" where {0} and {1} order by {2}",
                        DBGet.GenPara("StatusClosed", "=", null),
                        DBGet.GenPara("Aufloesungsdatum", "<", null),
                        "KONTO_ID");
                    break;
            }
            return sqlCmdtxt;
        }

        /// <summary>
        /// With iJahre 10, the cutoff is ten years before today. An account closed eleven years ago
        /// is returned, while one closed nine years ago is not. bAllColumns chooses between full
        /// rows and KONTO_ID with Aufloesungsdatum.
        /// </summary>
        public DataTable getDSKonten(int iJahre, bool bAllColumns)
        {
            try
            {
                string query = queryDSKonten(bAllColumns ? DMode.ALL_COLUMNS : DMode.ID_ONLY);
                DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                cmd.CommandText = query;
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "StatusClosed", DbType.Boolean, true);

                DateTime dtData = CU_GV.Today.AddYears(-iJahre);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "Aufloesungsdatum", DbType.DateTime, dtData);

                return CU_DBAccess.getInstance.DBRead(cmd);
            }
            catch (Exception ex)
            {
                // Only the message is rethrown. The exception type and stack trace of the failure
                // are lost.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Runs the COUNT query and converts the first cell of the first row. It returns 0 when the
        /// result is null or has no rows.
        /// </summary>
        public int getDSKontenAnzahl(int iJahre)
        {
            try
            {
                int count = 0;
                DateTime dtData = CU_GV.Today.AddYears(-iJahre);
                string query = queryDSKonten(DMode.COUNT);
                DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                cmd.CommandText = query;
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "StatusClosed", DbType.Boolean, true);

                CU_DBAccess.getInstance.CmdAddParameter(cmd, "Aufloesungsdatum", DbType.DateTime, dtData);

                DataTable dtResult = CU_DBAccess.getInstance.DBRead(cmd);
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    count = Convert.ToInt32(dtResult.Rows[0][0]);
                }
                return count;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        #endregion export backup

        #region personen ohne konto
        /// <summary>
        /// Finds persons who appear on no account, neither as PERSON_ID nor as PERSON_ID2. COUNT
        /// gets this through a left outer join that keeps unmatched persons, while the other modes
        /// use two NOT IN subqueries. The trailing conditions are appended after whichever where
        /// clause was built, so all modes are filtered the same way.
        /// </summary>
        private string queryDSPersonenOhneKonto(DMode dMode)
        {
            string sqlCmdtxt = string.Empty;
            switch (dMode)
            {
                case DMode.COUNT:
                    sqlCmdtxt = "select count(T_PERSONEN.PERSON_ID) as Anzahl from T_PERSONEN\r\n" +
                                "left outer join T_KONTEN ON (T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID or T_KONTEN.PERSON_ID2 = T_PERSONEN.PERSON_ID)\r\n" +
                                "where T_KONTEN.KONTO_ID IS NULL";

                    break;
                case DMode.ID_ONLY:
                    sqlCmdtxt = "select T_PERSONEN.PERSON_ID from T_PERSONEN\r\n" +
                       "where T_PERSONEN.PERSON_ID not in (select T_KONTEN.PERSON_ID from T_KONTEN where T_KONTEN.PERSON_ID=T_PERSONEN.PERSON_ID)\r\n" +
                       "and T_PERSONEN.PERSON_ID not in (select T_KONTEN.PERSON_ID2 from T_KONTEN where T_KONTEN.PERSON_ID2=T_PERSONEN.PERSON_ID)";


                    break;
                case DMode.ALL_COLUMNS:

                    sqlCmdtxt = "select T_PERSONEN.* from T_PERSONEN\r\n" +
                                "where T_PERSONEN.PERSON_ID not in (select T_KONTEN.PERSON_ID from T_KONTEN where T_KONTEN.PERSON_ID=T_PERSONEN.PERSON_ID)\r\n" +
                                "and T_PERSONEN.PERSON_ID not in (select T_KONTEN.PERSON_ID2 from T_KONTEN where T_KONTEN.PERSON_ID2=T_PERSONEN.PERSON_ID)";

                    break;
            }
            // Anonymisieren sets Anonym to true, so this condition keeps already anonymised
            // persons out of any later run.
            sqlCmdtxt += " and T_PERSONEN.Anonym = 0";
            if (m_bNurAktive)
            {
                sqlCmdtxt += " and T_PERSONEN.Status <> 0";
            }
            return sqlCmdtxt;
        }

        /// <summary>
        /// Binds no parameters, because this query has no placeholders and does not depend on a
        /// date or on the retention years.
        /// </summary>
        public DataTable getDSPersonenOhneKonto(bool bAllColumns)
        {
            try
            {
                string query = queryDSPersonenOhneKonto(bAllColumns ? DMode.ALL_COLUMNS : DMode.ID_ONLY);
                DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                cmd.CommandText = query;
                return CU_DBAccess.getInstance.DBRead(cmd);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Counts distinct rows of the ID_ONLY result instead of running the COUNT query, so each
        /// person is counted once.
        /// </summary>
        public int getDSPersonenOhneKontoAnzahl()
        {
            try
            {
                int count = 0;
                string query = queryDSPersonenOhneKonto(DMode.ID_ONLY);
                DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                cmd.CommandText = query;
                DataTable dtResult = CU_DBAccess.getInstance.DBRead(cmd);
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    dtResult = dtResult.DefaultView.ToTable(true);
                    count = dtResult.Rows.Count;
                }
                return count;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        #endregion personen ohne konto

        #region personen export backup
        // with Konten
        private string queryDSPersonen(DMode dMode)
        {
            // The inner join yields one row for each account on which the person is first or
            // second holder and which closed on or before the cutoff (<=, unlike the < in
            // queryDSKonten). A person with two such accounts appears twice, and the callers
            // remove duplicates with ToTable(true).
            string sqlCmdtxt = string.Empty;
            switch (dMode)
            {
                case DMode.COUNT:
                    sqlCmdtxt = string.Format("select COUNT({0}.{1}) from {0}", "T_PERSONEN", "PERSON_ID");
                    sqlCmdtxt += string.Format(" inner join {0} on ({0}.{1} = {2}.{1} or {0}.{3} = {2}.{1})", "T_KONTEN", "PERSON_ID", "T_PERSONEN", "PERSON_ID2");
                    sqlCmdtxt += string.Format(" where {0} and {1}",
                        DBGet.GenPara("StatusClosed", "=", null),
                        DBGet.GenPara("Aufloesungsdatum", "<=", null));
                    break;
                case DMode.ID_ONLY:
                    sqlCmdtxt = string.Format("select {0}.{1} from {0}", "T_PERSONEN", "PERSON_ID");
                    sqlCmdtxt += string.Format(" inner join {0} on ({0}.{1} = {2}.{1} or {0}.{3} = {2}.{1})", "T_KONTEN", "PERSON_ID", "T_PERSONEN", "PERSON_ID2");
                    sqlCmdtxt += string.Format(" where {0} and {1}",
                         DBGet.GenPara("StatusClosed", "=", null),
                         DBGet.GenPara("Aufloesungsdatum", "<=", null));
                    break;
                case DMode.ALL_COLUMNS:
                    sqlCmdtxt = string.Format("select {0}.* from {0}", "T_PERSONEN");
                    sqlCmdtxt += string.Format(" inner join {0} on ({0}.{1} = {2}.{1} or {0}.{3} = {2}.{1})", "T_KONTEN", "PERSON_ID", "T_PERSONEN", "PERSON_ID2");
                    sqlCmdtxt += string.Format(" where {0} and {1}",
                        DBGet.GenPara("StatusClosed", "=", null),
                        DBGet.GenPara("Aufloesungsdatum", "<=", null));
                    break;
            }
            sqlCmdtxt += " and T_PERSONEN.Anonym=0";
            if (m_bNurAktive)
            {
                sqlCmdtxt += " and T_PERSONEN.Status<>0";
            }
            if (m_bKeineVerlustmeldung)
            {
                sqlCmdtxt += " and T_KONTEN.Verlustmeldung<>1";
            }
            // Only the row-returning modes are ordered. The COUNT query has no PERSON_ID column
            // left to order by.
            if (dMode == DMode.ID_ONLY || dMode == DMode.ALL_COLUMNS)
            {
                sqlCmdtxt += " order by T_PERSONEN.PERSON_ID";
            }

            return sqlCmdtxt;
        }

        /// <summary>
        /// Returns which of the listed persons also have a closed account whose Aufloesungsdatum is
        /// after dtDatum, meaning an account closed within the retention period. sIn is a
        /// comma-separated ID list from MakeIDList and is placed directly into the IN clause.
        /// </summary>
        public DataTable getDSPersonenIDsAufgeloestNach(DateTime dtDatum, string sIn)
        {
            try
            {
                string query = "";
                // An empty list would produce IN (). Instead, the method runs a query that only
                // matches PERSON_ID 0, which still returns a PERSON_ID column for the merge in
                // getDSPersonen.
                if (sIn.Length == 0)
                {
                    query = string.Format("select {0} from {1} where {0}=0", "PERSON_ID", "T_PERSONEN");
                    return CU_DBAccess.getInstance.DBRead(query);
                }
                else
                {
                    query = string.Format("select {0}.{1} from {0}", "T_PERSONEN", "PERSON_ID");
                    query += string.Format(" inner join {0} on ({0}.{1} = {2}.{1} or {0}.{3} = {2}.{1})", "T_KONTEN", "PERSON_ID", "T_PERSONEN", "PERSON_ID2");
                    query += string.Format(" where {0} and {1}",
                        DBGet.GenPara("StatusClosed", "=", null),
                        DBGet.GenPara("Aufloesungsdatum", ">", null));
                    query += string.Format(" and {0}.{1} in ({2})", "T_PERSONEN", "PERSON_ID", sIn);
                }

                DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                cmd.CommandText = query;
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "StatusClosed", DbType.Boolean, true);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "Aufloesungsdatum", DbType.DateTime, dtDatum);

                DataTable dt = CU_DBAccess.getInstance.DBRead(cmd);
                if (dt != null && dt.Rows.Count > 0)
                {
                    dt = dt.DefaultView.ToTable(true);
                }
                return dt;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns which of the listed persons still hold an account that is not closed
        /// (StatusClosed bound to false). No date applies here.
        /// </summary>
        public DataTable getDSPersonenIDsNichtAufgeloest(string sIn)
        {
            try
            {
                string query = "";
                if (sIn.Length == 0)
                {
                    query = string.Format("select {0} from {1} where {0}=0", "PERSON_ID", "T_PERSONEN");
                    return CU_DBAccess.getInstance.DBRead(query);
                }
                else
                {
                    query = string.Format("select {0}.{1} from {0}", "T_PERSONEN", "PERSON_ID");
                    query += string.Format(" inner join {0} on ({0}.{1} = {2}.{1} or {0}.{3} = {2}.{1})", "T_KONTEN", "PERSON_ID", "T_PERSONEN", "PERSON_ID2");
                    query += string.Format(" where {0}", DBGet.GenPara("StatusClosed", "=", null));
                    query += string.Format(" and {0}.{1} in ({2})", "T_PERSONEN", "PERSON_ID", sIn);
                }

                DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                cmd.CommandText = query;
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "StatusClosed", DbType.Boolean, false);

                DataTable dt = CU_DBAccess.getInstance.DBRead(cmd);
                if (dt != null && dt.Rows.Count > 0)
                {
                    dt = dt.DefaultView.ToTable(true);
                }
                return dt;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns every person on any account where a listed person is the first or second holder,
        /// including co-holders who are not in the list. Example: if person 9 shares an account
        /// with person 12, passing "9" returns both 9 and 12.
        /// </summary>
        public DataTable getDSPersonenIDsAusschluss(string sAusschluss) // ausgeschlossene
        {
            try
            {
                string query = "";
                if (sAusschluss.Length == 0)
                {
                    query = string.Format("select {0} from {1} where {0}=0", "PERSON_ID", "T_PERSONEN");
                    return CU_DBAccess.getInstance.DBRead(query);
                }
                else
                {
                    query = string.Format("select {0}.{1} from {0}", "T_PERSONEN", "PERSON_ID");
                    query += string.Format(" inner join {0} on ({0}.{1} = {2}.{1} or {0}.{3} = {2}.{1})", "T_KONTEN", "PERSON_ID", "T_PERSONEN", "PERSON_ID2");
                    query += string.Format(" where {0}.{1} in ({2}) or {0}.{3} in ({2})", "T_KONTEN", "PERSON_ID", sAusschluss, "PERSON_ID2");
                }

                DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                cmd.CommandText = query;

                DataTable dt = CU_DBAccess.getInstance.DBRead(cmd);
                if (dt != null && dt.Rows.Count > 0)
                {
                    dt = dt.DefaultView.ToTable(true);
                }
                return dt;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Starts from persons with accounts that closed before the cutoff. It then removes anyone
        /// who has an account closed after the cutoff or an open account, together with everyone
        /// who shares an account with such a person. The result has distinct rows in the same
        /// columns as the query.
        /// </summary>
        public DataTable getDSPersonen(int iJahre, bool bAllColumns)
        {
            try
            {
                DataTable dtResult = null;
                string query = queryDSPersonen(bAllColumns ? DMode.ALL_COLUMNS : DMode.ID_ONLY);
                DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                cmd.CommandText = query;
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "StatusClosed", DbType.Boolean, true);

                DateTime dtData = CU_GV.Now.AddYears(-iJahre);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "Aufloesungsdatum", DbType.DateTime, dtData);

                DataTable tmpDt = CU_DBAccess.getInstance.DBRead(cmd);
                if (tmpDt != null && tmpDt.Rows.Count > 0)
                {
                    tmpDt = tmpDt.DefaultView.ToTable(true);
                    // Clone copies the schema without any rows, so kept rows can be added with
                    // their ItemArray.
                    dtResult = tmpDt.Clone();

                    // suche alle Konten, aufgelöst nach Datum und nicht aufgelöst
                    // zieh die nicht aufgelösten von den aufgelösten ab (Person kommt innerhalb Frist mit Anderem Konto wieder)
                    string sPIDs = MakeIDList(tmpDt);

                    // MakeIDList reads column 0 of tmpDt. In ID_ONLY mode that column is
                    // PERSON_ID.
                    DataTable dtAufger = getDSPersonenIDsAufgeloestNach(dtData, sPIDs);

                    DataTable dtNichtAufger = getDSPersonenIDsNichtAufgeloest(sPIDs);

                    // Both tables have the single PERSON_ID column, so their rows can be appended
                    // as they are. Example: candidates 5, 7 and 9, where 9 has a recently closed
                    // account and 7 has an open one, give "9,7".
                    DataTable dtMerge = dtAufger.Copy();
                    foreach (DataRow row in dtNichtAufger.Rows)
                    {
                        dtMerge.Rows.Add(row.ItemArray);
                    }

                    string sMergePIDs = MakeIDList(dtMerge);

                    // Continuing the example, this returns 7, 9 and any co-holders of their
                    // accounts, such as 12. Only person 5 is exported.
                    DataTable dtAuschluss = getDSPersonenIDsAusschluss(sMergePIDs);

                    foreach (DataRow row in tmpDt.Rows)
                    {
                        bool exportme = true;
                        long pid = Convert.ToInt64(row["PERSON_ID"]);
                        if (dtAuschluss != null && dtAuschluss.Rows.Count > 0)
                        {
                            // A DataTable filter expression matches this person's ID within the
                            // exclusion set. Any hit drops the row.
                            DataRow[] results = dtAuschluss.Select(string.Format("{0}='{1}'", "PERSON_ID", pid.ToString()));
                            if (results.Length > 0)
                            {
                                exportme = false;
                            }
                        }
                        if (exportme)
                        {
                            dtResult.Rows.Add(row.ItemArray);
                        }
                    }

                    // Removes duplicate rows again after the filtering loop.
                    dtResult = dtResult.DefaultView.ToTable(true);
                }
                else
                {
                    // Covers the case where no candidate matched, returning a copy of the empty or
                    // null-checked read result.
                    dtResult = tmpDt.Copy();
                }

                return dtResult;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Uses the ID-only person list and counts distinct rows, so the count matches what
        /// ExportUndAnonymisieren would select for the same years.
        /// </summary>
        public int getDSAnzahlPersonen(int iJahre)
        {
            try
            {
                int count = 0;
                DataTable dtResult = getDSPersonen(iJahre, false);
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    dtResult = dtResult.DefaultView.ToTable(true);
                    count = dtResult.Rows.Count;
                }
                return count;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns 0 without writing any file when the table is null or empty. Otherwise it returns
        /// the count reported by the CSV writer, which ExportUndAnonymisieren compares against the
        /// row count.
        /// </summary>
        public int ExportBackup(DataTable dtPersonen, string sFullpath)
        {
            int count = 0;
            try
            {
                if (dtPersonen != null && dtPersonen.Rows.Count > 0)
                {
                    CU_DB2CSV db2csv = new CU_DB2CSV();
                    count = db2csv.WriteDataTable2Csv(sFullpath, dtPersonen, true);
                    CU_Logging.Log(U_LogType.INFO, string.Format("Backup von {0} Personendatensätzen wurde erstellt", count), "", "");

                }
                return count;
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.ERROR, "Fehler beim Backup der Personendatensätze", ex.Message, "");

                // The new exception takes the original's inner exception, not the original itself,
                // so the top-level stack trace is lost.
                throw new Exception(ex.Message, ex.InnerException);
            }
        }
        #endregion personen export backup

        #region anonymisieren
        /// <summary>
        /// Joins the values of column 0 with commas. For example, rows with IDs 3, 8 and 15 become
        /// "3,8,15". A null or empty table gives "", which the query methods check for before
        /// building an IN list.
        /// </summary>
        public string MakeIDList(DataTable dt)
        {
            try
            {
                string sIDs = "";
                if (dt != null && dt.Rows.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        sb.Append(dt.Rows[i][0].ToString());
                        if (i < dt.Rows.Count - 1)
                        {
                            sb.Append(",");
                        }
                    }
                    sIDs = sb.ToString();
                }
                return sIDs;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Selects accounts of the listed persons, matched only on PERSON_ID and not on PERSON_ID2,
        /// that closed on or before the current time minus m_iJahre. It uses the field value, not a
        /// caller-supplied number of years.
        /// </summary>
        private DataTable getKonten(string sPIDs)
        {
            try
            {
                DataTable dtResult = null;
                string query = string.Format("select {0} from {1} where {2} in ({3}) and {4} and {5}",
                    "KONTO_ID",
                    "T_KONTEN",
                    "PERSON_ID",
                    sPIDs,
                    DBGet.GenPara("StatusClosed", "=", null),
                    DBGet.GenPara("Aufloesungsdatum", "<=", null));

                if (m_bKeineVerlustmeldung)
                {
                    query += " and Verlustmeldung<>1";
                }
                DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                cmd.CommandText = query;
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "StatusClosed", DbType.Boolean, true);

                DateTime dtData = CU_GV.Now.AddYears(-m_iJahre);
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "Aufloesungsdatum", DbType.DateTime, dtData);

                dtResult = CU_DBAccess.getInstance.DBRead(cmd);
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    dtResult = dtResult.DefaultView.ToTable(true);
                }
                return dtResult;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Updates T_PERSONEN and T_PERSONENHISTORY for the IDs in column 0 of dtPersonen, then
        /// clears the payment target and IBAN fields of those persons' qualifying accounts and
        /// their history. It returns the number of T_PERSONEN rows updated, or 0 for a null or
        /// empty table.
        /// </summary>
        public int Anonymisieren(DataTable dtPersonen)
        {
            DbConnection DBConn = null;
            DbCommand cmd;
            int affectK = 0;
            int affect = 0;

            try
            {
                //personen
                affect = dtPersonen != null ? dtPersonen.Rows.Count : 0;
                if (dtPersonen != null && affect > 0)
                {
                    string sPIDs = MakeIDList(dtPersonen);
                    DBConn = CU_DBAccess.getInstance.DBOpen();
                    cmd = CU_DBAccess.getInstance.Provider.CreateCommand();

                    // The parameters below are added under these same names and in this same
                    // order. A column added here needs a matching CmdAddParameter call.
                    string[] cols = {
                        "TIN",
                        "GEBURTSDATUM",
                        "NAME",
                        "VORNAME",
                        "NAMENSERW",
                        "GEBURTSNAME",
                        "GEBURTSORT",
                        "STRASSE_NR",
                        "ORT",
                        "POSTLEITZAHL",
                        "POSTFACH",
                        "eTIN",
                        "Strasse",
                        "HausNr",
                        "HausNr_Zusatz",
                        "Anrede",
                        "Geschlecht",
                        "Familienstand",
                        "LegNummer",
                        "LegAusstellBehoerde",
                        "LegAbweichOrt",
                        "LegAusstelldatum",
                        "Steuer_IdNr",
                        "Telefon",
                        "Status",
                        "Anonym"
                    };
                    // CreateUpdateCmdtxt builds the SET part for these columns, and the where
                    // clause limits it to the listed person IDs.
                    string sql = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_PERSONEN",
                                        cols);
                    sql += string.Format(" where {0} in ({1})", "PERSON_ID", sPIDs);
                    cmd.Connection = DBConn;
                    cmd.CommandText = sql;
                    cmd.Parameters.Clear();
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "TIN", DbType.String, "");
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "GEBURTSDATUM", DbType.DateTime, m_dtDefDatum);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "NAME", DbType.String, m_sDefName);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "VORNAME", DbType.String, m_sDefName);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "NAMENSERW", DbType.String, m_sDefName);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "GEBURTSNAME", DbType.String, m_sDefName);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "GEBURTSORT", DbType.String, m_sDefAdr);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "STRASSE_NR", DbType.String, m_sDefAdr);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "ORT", DbType.String, m_sDefAdr);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "POSTLEITZAHL", DbType.String, "");
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "POSTFACH", DbType.String, "");
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "eTIN", DbType.String, "");
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Strasse", DbType.String, m_sDefAdr);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "HausNr", DbType.String, "");
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "HausNr_Zusatz", DbType.String, "");
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Anrede", DbType.Int32, 0);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Geschlecht", DbType.Int32, 0);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Familienstand", DbType.Int32, 0);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "LegNummer", DbType.String, "");
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "LegAusstellBehoerde", DbType.String, "");
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "LegAbweichOrt", DbType.String, "");
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "LegAusstelldatum", DbType.DateTime, m_dtDefDatum);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Steuer_IdNr", DbType.String, "");
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Telefon", DbType.String, "");
                    // Setting Status to false and Anonym to true is what keeps these persons out
                    // of later selections, through the Status<>0 and Anonym=0 filters.
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Status", DbType.Boolean, false);
                    CU_DBAccess.getInstance.CmdAddParameter(cmd, "Anonym", DbType.Boolean, true);
                    // From here, affect holds the number of rows actually updated instead of the
                    // input row count.
                    affect = cmd.ExecuteNonQuery();

                    // Personenhistory
                    sql = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_PERSONENHISTORY",
                                        cols);
                    sql += string.Format(" where {0} in ({1})", "PERSON_ID", sPIDs);
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                    CU_Logging.Log(U_LogType.INFO, string.Format("{0} Personendatensätze wurden anonymisiert.", affect), "", "");
                    //Konten
                    DataTable dtKonten = getKonten(sPIDs);
                    if (dtKonten != null && dtKonten.Rows.Count > 0)
                    {
                        string sKIDs = MakeIDList(dtKonten);

                        cols = new string[]{
                        "DestKontoNr",
                        "DestInhaber",
                        "DestIBAN",
                        "DestZweck",
                        "WU_DestInhaber",
                        "WU_DestIBAN",
                        "WU_DestZweck",
                        "IBAN"
                    };


                        sql = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_KONTEN",
                                    cols);
                        sql += string.Format(" where {0} in ({1})", "KONTO_ID", sKIDs);
                        cmd.Connection = DBConn;
                        cmd.CommandText = sql;
                        // Clearing is required because the person parameters are still attached,
                        // and the account update uses different names.
                        cmd.Parameters.Clear();
                        CU_DBAccess.getInstance.CmdAddParameter(cmd, "DestKontoNr", DbType.String, "");
                        CU_DBAccess.getInstance.CmdAddParameter(cmd, "DestInhaber", DbType.String, m_sDefName);
                        CU_DBAccess.getInstance.CmdAddParameter(cmd, "DestIBAN", DbType.String, "");
                        CU_DBAccess.getInstance.CmdAddParameter(cmd, "DestZweck", DbType.String, "");
                        CU_DBAccess.getInstance.CmdAddParameter(cmd, "WU_DestInhaber", DbType.String, m_sDefName);
                        CU_DBAccess.getInstance.CmdAddParameter(cmd, "WU_DestIBAN", DbType.String, "");
                        CU_DBAccess.getInstance.CmdAddParameter(cmd, "WU_DestZweck", DbType.String, "");
                        CU_DBAccess.getInstance.CmdAddParameter(cmd, "IBAN", DbType.String, "");
                        affectK = cmd.ExecuteNonQuery();
                        // KontenHistory
                        sql = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_KONTENHISTORY",
                                    cols);
                        sql += string.Format(" where {0} in ({1})", "KONTO_ID", sKIDs);
                        cmd.CommandText = sql;
                        // Only the T_KONTEN count is logged. The history update count is
                        // discarded.
                        cmd.ExecuteNonQuery();

                        CU_Logging.Log(U_LogType.INFO, string.Format("{0} Kontodatensätze wurden anonymisiert.", affectK), "", "");
                    }

                    // Returns the person count. The account count appears only in the log.
                    return affect;

                }
                return 0;
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.ERROR, "Fehler beim Anonymisieren", ex.Message, "");

                throw new Exception(ex.Message, ex.InnerException);
            }
            finally
            {
                // Closes the connection opened above, also after an exception. DBConn stays null
                // when the input was empty.
                if (DBConn != null) DBConn.Close();

            }
        }

        /// <summary>
        /// Backs up and then anonymises every eligible person, using m_iJahre as the retention
        /// period. It returns the number anonymised, or 0 when nothing qualified or when the counts
        /// disagreed.
        /// </summary>
        public int ExportUndAnonymisieren(string sFullpath)
        {
            int affected = 0;
            int exportedRows = 0;
            int anonymRows = 0;
            try
            {
                DataTable dtPnoK = getDSPersonenOhneKonto(true);
                DataTable dtPers = getDSPersonen(m_iJahre, true);
                if (dtPnoK != null && dtPnoK.Rows.Count > 0)
                {
                    foreach (DataRow row in dtPnoK.Rows)
                    {
                        // Both tables hold T_PERSONEN.* columns, so the rows can be appended. The
                        // two sets cannot overlap, because one requires a matching account and the
                        // other requires none.
                        dtPers.Rows.Add(row.ItemArray);
                    }
                }
                affected = dtPers != null ? dtPers.Rows.Count : 0;
                if (dtPers != null && affected > 0)
                {
                    exportedRows = ExportBackup(dtPers, sFullpath);
                    // Anonymisation runs only if the CSV writer reports every row. Example: for 40
                    // rows with 38 written, nothing is changed.
                    if (exportedRows == affected)
                    {
                        anonymRows = Anonymisieren(dtPers);
                    }
                }
                // Success requires the export and update counts to match. For example, 40 exported
                // and 40 updated returns 40, while 40 exported and 39 updated returns 0, even
                // though those 39 updates have already run.
                if (exportedRows > 0 && anonymRows > 0 && exportedRows == anonymRows)
                {
                    return anonymRows;
                }
                return 0;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex.InnerException);
            }
        }
        #endregion anonymisieren
    }
}
