using System;
using System.Data;
using System.Data.Common;

using ZenmeVio;

namespace TelraRa
{
    /// <summary>
    /// Import settings for the conversion of dormant accounts to equity (EK-Wandlung) and the
    /// recalculation of the running balances of an account's postings.
    /// </summary>
    public class CCtrlImport : CCtrlReport
    {
        private static volatile CCtrlImport instance;
        private static readonly object padlock = new object();

        private bool m_bEKWandlungZinslauf = false;
        private bool m_bEKWandlungGPV = false;
        private int m_iEKWandlungJahre = 30;
        private int m_iEKWandlungMode = 0;

        public static CCtrlImport getInstance
        {
            get
            {
                if (instance == null)
                {
                    lock (padlock)
                    {
                        if (instance == null)
                        {
                            instance = new CCtrlImport();
                        }
                    }
                }
                return instance;
            }
        }

        private CCtrlImport()
        {
            LoadSettingsImport();
        }

        /// <summary>
        /// Conversion to equity runs with the annual interest run.
        /// </summary>
        public bool bEKWandlungZinslauf
        {
            get { return m_bEKWandlungZinslauf; }
            set { m_bEKWandlungZinslauf = value; }
        }

        /// <summary>
        /// A GPV's own number of years (EKW_GPV_Jahre) counts when it is shorter.
        /// </summary>
        public bool bEKWandlungGPV
        {
            get { return m_bEKWandlungGPV; }
            set { m_bEKWandlungGPV = value; }
        }

        /// <summary>
        /// Years without turnover after which an account is converted.
        /// </summary>
        public int iEKWandlungJahre
        {
            get { return m_iEKWandlungJahre; }
            set { m_iEKWandlungJahre = value; }
        }

        /// <summary>
        /// 1 = last book template, 2 = last customer booking, 3 = both, otherwise either.
        /// </summary>
        public int iEKWandlungMode
        {
            get { return m_iEKWandlungMode; }
            set { m_iEKWandlungMode = value; }
        }

        public bool LoadSettingsImport()
        {
            DbConnection dbconn = null;
            try
            {
                dbconn = CU_DBAccess.getInstance.DBOpen();
                if (!CU_Property.DBCReadBoolProperty(dbconn, "I_EKWandlungZinslauf", ref m_bEKWandlungZinslauf))
                    CU_Property.DBCWriteProperty(dbconn, "I_EKWandlungZinslauf", "", 0, m_bEKWandlungZinslauf);
                if (!CU_Property.DBCReadBoolProperty(dbconn, "I_EKWandlungGPV", ref m_bEKWandlungGPV))
                    CU_Property.DBCWriteProperty(dbconn, "I_EKWandlungGPV", "", 0, m_bEKWandlungGPV);
                if (!CU_Property.DBCReadIntProperty(dbconn, "I_EKWandlungJahre", ref m_iEKWandlungJahre))
                    CU_Property.DBCWriteProperty(dbconn, "I_EKWandlungJahre", "", m_iEKWandlungJahre, false);
                if (!CU_Property.DBCReadIntProperty(dbconn, "I_EKWandlungMode", ref m_iEKWandlungMode))
                    CU_Property.DBCWriteProperty(dbconn, "I_EKWandlungMode", "", m_iEKWandlungMode, false);
                return true;
            }
            catch (Exception e)
            {
                string msgtitle = "Daten-Import:\r\nFehler beim Laden der Settings";
                CU_Logging.Log(U_LogType.Error, msgtitle, e.Message, e.Source);
                throw new Exception(msgtitle + "\r\n" + e.Message);
            }
            finally
            {
                if (dbconn != null)
                    CU_DBAccess.getInstance.DBClose(dbconn);
            }
        }

        /// <summary>
        /// Sets KontoSaldo of every posting (T_NACHTRAEGE) of the account, going back from the
        /// current account balance: the last posting carries the balance and each earlier one the
        /// later balance less the later amount.
        /// </summary>
        public void NachtragsSalden_Berechnen(DbConnection conn, DbTransaction trans, DataRow konto, bool bVomKontosaldo)
        {
            DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
            CU_DBAccess.getInstance.CmdAddParameter(cmd, "KONTO_ID", DbType.Int64, Convert.ToInt64(konto["KONTO_ID"]));
            // read anew: the caller may have changed the balance in this transaction after reading konto
            cmd.CommandText = "SELECT SALDO FROM T_KONTEN WHERE KONTO_ID=@KONTO_ID";
            DataTable dtKonto = CU_DBAccess.getInstance.DBCTRead(cmd, conn, trans);
            decimal saldo = dtKonto.Rows.Count == 0 || dtKonto.Rows[0]["SALDO"] == DBNull.Value ? 0 : Convert.ToDecimal(dtKonto.Rows[0]["SALDO"]);
            cmd.CommandText = "SELECT NACHTRAGS_ID, NACHTRAGS_BETRAG FROM T_NACHTRAEGE WHERE KONTO_ID=@KONTO_ID ORDER BY BUCHUNGS_TAG DESC, NACHTRAGS_ID DESC";
            DataTable dtNT = CU_DBAccess.getInstance.DBCTRead(cmd, conn, trans);

            cmd.Parameters.Clear();
            cmd.CommandText = CU_DBAccess.getInstance.CreateUpdateCmdtxt("T_NACHTRAEGE", new string[] { "KontoSaldo" }, "NACHTRAGS_ID");
            CU_DBAccess.getInstance.CmdAddParameter(cmd, "KontoSaldo", DbType.Decimal, 0M);
            CU_DBAccess.getInstance.CmdAddParameter(cmd, "NACHTRAGS_ID", DbType.Int64, 0L);
            foreach (DataRow dr in dtNT.Rows)
            {
                CU_DBAccess.getInstance.CmdSetParameter(cmd, "KontoSaldo", saldo);
                CU_DBAccess.getInstance.CmdSetParameter(cmd, "NACHTRAGS_ID", dr["NACHTRAGS_ID"]);
                cmd.ExecuteNonQuery();
                saldo -= dr["NACHTRAGS_BETRAG"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["NACHTRAGS_BETRAG"]);
            }
        }
    }
}
