/*
 * A lazily created singleton that holds the export settings and moves old log rows into CSV files.
 * The constructor sets the defaults and then reads each setting from the property table, storing
 * the current field value for any setting that is missing. LogExport runs inside a single
 * transaction: it reads the rows older than a date, writes them to a file, deletes them and
 * commits. On failure it rolls back, logs the error and rethrows.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;

using ZenmeVio;

namespace TelraRa
{
    /// <summary>
    /// Export settings and the export of old log rows to CSV, which removes them from the table.
    /// </summary>
    public class CCtrlExport : CCtrlReport
    {
        /// <summary>
        /// volatile keeps other threads from seeing a reference to a half-constructed object during
        /// the double-checked lock below.
        /// </summary>
        private static volatile CCtrlExport instance;
        private static readonly object padlock = new object();

        private string m_sPathExportCSV;
        private bool m_bLogAutoDelete = false;
        private int m_iLogJahre = 10;

        public static CCtrlExport getInstance
        {
            get
            {
                // The fast path takes no lock once the instance exists.
                if (instance == null)
                {
                    lock (padlock)
                    {
                        // A second check is needed because another thread may have created the
                        // instance while this one waited for the lock.
                        if (instance == null)
                        {
                            // If the constructor throws, instance stays null, so the next
                            // getInstance call tries again.
                            instance = new CCtrlExport();
                        }
                    }
                }
                return instance;
            }
        }

        private CCtrlExport()
        {
            // The default must be set before loading, because a missing property is written back
            // using the field's current value.
            m_sPathExportCSV = PathDataOut;
            LoadSettingsExport();
        }

        public string PathExportCSV
        {
            get { return m_sPathExportCSV; }
            set { m_sPathExportCSV = value; }
        }

        /// <summary>
        /// The annual interest run exports and removes log rows older than LogJahre years.
        /// </summary>
        public bool LogAutoDelete
        {
            get { return m_bLogAutoDelete; }
            set { m_bLogAutoDelete = value; }
        }

        public int LogJahre
        {
            get { return m_iLogJahre; }
            set { m_iLogJahre = value; }
        }

        public bool LoadSettingsExport()
        {
            DbConnection dbconn = null;
            try
            {
                dbconn = CU_DBAccess.getInstance.DBOpen();
                // Each write uses the slot that matches the type: text for the path, the int
                // argument for LogJahre and the bool argument for LogAutoDelete.
                if (!CU_Property.DBCReadStringProperty(dbconn, "E_PathExportCSV", ref m_sPathExportCSV))
                    CU_Property.DBCWriteProperty(dbconn, "E_PathExportCSV", m_sPathExportCSV, 0, false);
                if (!CU_Property.DBCReadBoolProperty(dbconn, "E_LogAutoDelete", ref m_bLogAutoDelete))
                    CU_Property.DBCWriteProperty(dbconn, "E_LogAutoDelete", "", 0, m_bLogAutoDelete);
                if (!CU_Property.DBCReadIntProperty(dbconn, "E_LogJahre", ref m_iLogJahre))
                    CU_Property.DBCWriteProperty(dbconn, "E_LogJahre", "", m_iLogJahre, false);
                return true;
            }
            catch (Exception e)
            {
                string msgtitle = "Daten-Export:\r\nFehler beim Laden der Settings";
                CU_Logging.Log(U_LogType.Error, msgtitle, e.Message, e.Source);
                // The caller gets the title followed by the original message, and the error is
                // already logged.
                throw new Exception(msgtitle + "\r\n" + e.Message);
            }
            finally
            {
                if (dbconn != null)
                    CU_DBAccess.getInstance.DBClose(dbconn);
            }
        }

        /// <summary>
        /// Writes the rows of the log table dated before bis to &lt;table&gt;_&lt;timestamp&gt;.csv in
        /// path and deletes them. Returns the number of rows exported.
        /// </summary>
        public int LogExport(string table, DateTime bis, string path)
        {
            DbConnection conn = null;
            DbCommand cmd;
            DbTransaction trans = null;
            try
            {
                CU_DBAccess.getInstance.DBTAStart(out conn, out cmd, out trans);
                // The table name is inserted into the SQL text as given, so the table must have a
                // Datum column. Rows are selected when Datum is earlier than bis.
                cmd.CommandText = string.Format("SELECT * FROM {0} WHERE {1}", table, DBGet.GenPara("Datum", "<", "bis"));
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "bis", DbType.DateTime, bis);
                DataTable dt = CU_DBAccess.getInstance.DBCTRead(cmd, conn, trans);
                // With no matching rows, no file is written, the empty transaction still commits
                // and 0 is returned.
                if (dt.Rows.Count > 0)
                {
                    // Example: table T_LOG produces T_LOG_<timestamp>.csv inside path.
                    string file = Path.Combine(path, string.Format("{0}_{1}.csv", table, CU_GV.DateForFilename(CU_GV.Now)));
                    // The file is written before the delete runs. If writing fails, the rollback
                    // keeps the rows. If the delete fails later, the file remains but the rows are
                    // restored.
                    File.WriteAllText(file, new CU_DB2CSV().WriteDataTable2CSV(dt), Encoding.UTF8);
                    // The delete reuses the condition and the bis parameter already bound to the
                    // command, so it targets the same date range within the same transaction.
                    cmd.CommandText = string.Format("DELETE FROM {0} WHERE {1}", table, DBGet.GenPara("Datum", "<", "bis"));
                    cmd.ExecuteNonQuery();
                }
                trans.Commit();
                return dt.Rows.Count;
            }
            catch (Exception e)
            {
                // trans is still null if DBTAStart failed before it was assigned.
                if (trans != null)
                    trans.Rollback();
                CU_Logging.Log(U_LogType.Error, "LogExport " + table, e.Message, e.StackTrace);
                throw new Exception("LogExport " + table + "\r\n" + e.Message);
            }
            finally
            {
                CU_DBAccess.getInstance.DBClose(conn);
            }
        }
    }
}
