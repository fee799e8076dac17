/*
 * Static facade for reference data: GPV variants, Zinssaetze, Steuern and their rates, constant
 * booking texts (NT), Bundeslaender and Konfessionen. Most members pass their arguments straight
 * to CBuLoStD and return its result unchanged. The MU_Get methods also return a DbDataAdapter
 * through an out parameter together with a DataSet, and the MU_Write, MU_Insert and MU_Update
 * methods take such an adapter and dataset back, so a caller loads with an MU_Get method first and
 * then passes both objects into the matching write. A few methods do their own work: the rate
 * checks compare a proposed value with the first stored rate, and the Konfession methods build SQL
 * text and replace assignments inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

using SBUL_BusinessLogic;
using ZenmeVio;

namespace TelraRa
{
    public static class CCtrlStD
	{
        #region GenPfl_Variante        

        public static string GetGPVNamefromTechName(string techname)
        {
            return CBuLoStD.GetGPVNamefromTechName(techname);
        }

        public static DataRow GetGPVRow(long gpv_id)
        {
            return CBuLoStD.GetGPVRow(gpv_id);
        }

        public static DataRow GetGPVRow(string techname)
        {
            return CBuLoStD.GetGPVRow(techname);
        }

        /// <summary>
        /// Reads all GPV rows (ReadMode.all) and copies only the TechName column. Returns an empty
        /// list, not null, when the table is null or has no rows; a DBNull TechName becomes an
        /// empty string through ToString.
        /// </summary>
        public static List<string> GetGPV_TechNames()
        {
            List<string> gpv_techNames = new List<string>();
            DataTable dtGPV = CBuLoStD.GetdtGPV(ReadMode.all);
            if (dtGPV != null && dtGPV.Rows.Count > 0)
            {
                foreach (DataRow row in dtGPV.Rows)
                {
                    gpv_techNames.Add(row["TechName"].ToString());
                }
            }
            return gpv_techNames;
        }

        #endregion GenPfl_Variante

        #region Zinssaetze
        
        public static int GetZinssaetze_MaxNr(string spalte)
        {
            return CBuLoStD.GetZinssaetze_MaxNr(spalte);
        }

        public static int GetAnzahlStaffelZins(int staffelnr)
        {
            return CBuLoStD.GetAnzahlStaffelZins(staffelnr);
        }

        public static void UpdateZinssaetze_StaffelNr(long id, int staffelnr)
        {
            CBuLoStD.UpdateZinssaetze_StaffelNr(id, staffelnr);
        }
       
        public static DataTable GetZinssaetzeZuGPV(long gpv_id)
        {
            return CBuLoStD.GetZinssaetzeZuGPV(gpv_id);
        }

        /// <summary>
        /// public static DataTable GetZinssaetzeZuGPV(long gpv_id)
        /// neue Zinssaetze muessen bis dahin vorher abgefragt werden !
        /// nicht fuer ZS Ueberblick_Datagrid
        /// </summary>
        /// <param name="gpv_id"></param>
        /// <param name="adapter"></param>
        /// <returns></returns>
        public static DataSet MU_GetZinssaetzeZuGPV(long gpv_id, out DbDataAdapter adapter)
        {           
            return CBuLoStD.MU_GetZinssaetzeZuGPV(gpv_id, out adapter);
        }

        /// <summary>
        /// ref = diff for msg formatted
        /// </summary>
        /// <param name="gpv_id"></param>
        /// <param name="newsatz"></param>
        /// <returns></returns>
        public static int CheckZinssatz(long gpv_id, ref decimal newsatz)
        {
            // Returns one of three codes. It returns 1 when newsatz exceeds 2.0, checked before
            // any database read. It returns 2 when newsatz differs from the Zinssatz of the first
            // row returned for gpv_id by 1.0 or more, and 0 otherwise, including when no rate
            // exists yet. Only code 2 changes newsatz, overwriting it with the absolute
            // difference. Example: stored 0.50 and proposed 1.80 give a difference of 1.30, so the
            // method returns 2 and newsatz becomes 1.30; proposed 1.20 gives 0.70 and returns 0
            // with newsatz unchanged.
            try
            {
                if (newsatz > 2.0m)
                {
                    return 1;
                }

                DataTable dtZins = CBuLoStD.GetZinssaetzeZuGPV(gpv_id);
                if (dtZins.Rows.Count > 0)
                {
                    decimal difference = Math.Abs(Convert.ToDecimal(dtZins.Rows[0]["Zinssatz"]) - newsatz);
                    // The threshold is inclusive: a difference of exactly 1.0 already returns 2.
                    if (difference >= 1.0m)
                    {
                        newsatz = difference;
                        return 2;
                    }
                }
                return 0;
            }
            catch (Exception se)
            {
                // Rethrows as a new plain Exception carrying only the message text, so callers do
                // not receive the original exception type, inner exception or stack trace.
                throw new Exception(se.Message);
            }
        }

        public static void InsertDefaultZinssatz(long gpv_id, long staffel_id, decimal zinssatz)
        {            
            CBuLoStD.InsertDefaultZinssatz(gpv_id, staffel_id, zinssatz);
        }

        public static void WriteZinssatz(CU_Savemode savemode, long gpv_zins_id, long gpv_id, decimal satz, DateTime von, DateTime bis)
        {            
            CBuLoStD.WriteZinssatz(savemode, gpv_zins_id, gpv_id, satz, von, bis);
        }

        public static void MU_WriteZinssatz(DbDataAdapter adapter, DataSet dataset, CU_Savemode savemode, long gpv_zins_id, long gpv_id, decimal satz, DateTime von, DateTime bis)
        {
            CBuLoStD.MU_WriteZinssatz(adapter, dataset, savemode, gpv_zins_id, gpv_id, satz, von, bis);
        }

        /// <summary>
        /// rückgabe zinsen function e Konto noch vorhanden für gpv
        /// berichtigt das von datum, falls zinssatz benutzt von berichtigt
        /// von, falls von vor erstem Benutzungsdatum, wird auf dieses gesetzt und true zurückgegeben
        /// wird das Datum geändert wird true zurück gegeben, achtung !!! schon eventl.
        /// verändert, erst vergleichen  
        /// </summary>
        /// <param name="von"></param>
        /// <param name="bis"></param>
        /// <returns></returns>
        public static bool CheckZinssatzBenutzung(long gpvid, ref DateTime von, DateTime bis)
        {
            return CBuLoStD.CheckZinssatzBenutzung(gpvid, ref von, bis);
        }
                
        #endregion

        #region Steuern
        
        public static DataTable GetdtSTEUERN()
        {
            return CBuLoStD.GetdtSTEUERN();
        }
        
        public static DataTable GetdtAktiveSTEUERN()
        {
            return CBuLoStD.GetdtAktiveSTEUERN();
        }
        
        public static long GetSTEUERID_by_Name(string name)
        {
            return CBuLoStD.GetSTEUERID_by_Name(name);
        }

        public static long GetSTEUERID_by_TechName(string techname)
        {
            return CBuLoStD.GetSTEUERID_by_TechName(techname);
        }

        public static DataRow GetSteuerRow(string techname)
        {
            return CBuLoStD.GetSteuerRow(techname);
        }

        public static DataTable GetSteuersaetzeZuSteuer(long steuer_id)
        {
            return CBuLoStD.GetSteuersaetzeZuSteuerID(steuer_id);
        }

        /// <summary>
        /// public static DataTable GetSteuerSaetzeZuSteuer(long steeuer_id)
        /// neue Steuersätze bitte vorher selbst abfragen 
        /// nicht für Steuern Uebersicht_Datagridview
        /// </summary>
        /// <param name="steuer_id"></param>
        /// <param name="adapter"></param>
        /// <returns></returns>
        public static DataSet MU_GetSteuersaetzeZuSteuerID(long steuer_id, out DbDataAdapter adapter)
        {
            return CBuLoStD.MU_GetSteuersaetzeZuSteuerID(steuer_id, out adapter);
        }

        public static string GetTechName_by_STEUERID(long steuer_id)
        {
            return CBuLoStD.GetTechName_by_STEUERID(steuer_id);
        }
        public static string GetName_by_STEUERID(long steuer_id)
        {
            return CBuLoStD.GetName_by_STEUERID(steuer_id);
        }

        /// <summary>
        /// Runs the same comparison as CheckZinssatz against the Steuersatz of the first row for
        /// steuer_id, but without an upper limit, so only 0 or 2 can come back; on 2, satz is
        /// replaced by the absolute difference. Example: stored 19 and proposed 7 give 12, so the
        /// method returns 2 and satz becomes 12; with no stored rate the result is 0.
        /// </summary>
        public static int CheckSteuersatz(long steuer_id, ref decimal satz)
        {
            try
            {
                DataTable dtSt = CBuLoStD.GetSteuersaetzeZuSteuerID(steuer_id);
                if (dtSt.Rows.Count > 0)
                {                    
                    decimal difference = Math.Abs( Convert.ToDecimal(dtSt.Rows[0]["Steuersatz"]) - satz);
                    if (difference >= 1.0m)
                    {
                        satz = difference;
                        return 2;                        
                    }
                }
                return 0;
            }
            catch (Exception se)
            {
                throw new Exception(se.Message);
            }
        }

        
        public static void WriteSteuersatz(CU_Savemode savemode, long steuersatz_id, long steuer_id, decimal satz, decimal satz_2, DateTime von, DateTime bis)
        {
            CBuLoStD.WriteSteuersatz(savemode, steuersatz_id, steuer_id, satz, satz_2, von, bis);
        }

        public static void MU_WriteSteuersatz(DbDataAdapter adapter, DataSet dataset, CU_Savemode savemode, long steuersatz_id, long steuer_id, decimal satz, decimal satz_2, DateTime von, DateTime bis)
        {
            CBuLoStD.MU_WriteSteuersatz(adapter, dataset, savemode, steuersatz_id, steuer_id, satz, satz_2, von, bis);
        }

        /// <summary>
        /// rückgabe des Steuerkontos, wird für den Steuersatz eins der Steuerkonten benutzt
        /// prüft aber nur üer alle verwendeten Steuerkonten
        /// berichtigt das von datum, falls zinssatz benutzt von berichtigt
        /// false, wenn zinssatz nicht benutzt wird oder von berichtigt wird
        /// von, falls von vor erstem Benutzungsdatum, wird auf dieses gesetzt
        /// </summary>
        /// <param name="von"></param>
        /// <param name="bis"></param>
        public static bool CheckSteuersatzBenutzung(ref DateTime von, DateTime bis)
        {
            return CBuLoStD.CheckSteuersatzBenutzung(ref von, bis);
        }

        #endregion

        #region Konstante Buchungstexte

        public static bool CreateNTArtAndText()
        {
            return CBuLoStD.CreateNTArtAndText();
        }

        public static DataTable GetNTArten()
        {
            return CBuLoStD.GetNTArten();
        }

        /// <summary>
        /// gibt alle Daten ausser dem fuer filiale gesperrten
        /// zurueck
        /// </summary>
        /// <returns></returns>
        public static DataTable GetNTTexte()
        {
            return CBuLoStD.GetNTTexte();
        }

        public static DataSet MU_GetNTTexte(out DbDataAdapter adapter)
        {
            return CBuLoStD.MU_GetNTTexte(out adapter);
        }

        public static string GetNTTextByNTTEXTID(long id)
        {
            return CBuLoStD.GetNTTextByNTTEXTID(id);
        }

        public static long InsertNTText(string text, bool flag)
        {
            return CBuLoStD.InsertNTText(text, flag);
        }

        public static bool MU_InsertNTText(DbDataAdapter adapter, DataSet dataset, string text, bool flag)
        {
            return CBuLoStD.MU_InsertNTText(adapter, dataset, text, flag);
        }
        
        public static void UpdateNTText(long id, string text)
        {
            CBuLoStD.UpdateNTText(id, text);
        }

        public static bool MU_UpdateNTText(DbDataAdapter adapter, DataSet dataset, long id, string text)
        {
            return CBuLoStD.MU_UpdateNTText(adapter, dataset, id, text);
        }
        #endregion Konstante Buchungstexte

        #region Konfession

        public static DataTable GetdtBLaender()
        {
            return CBuLoStD.GetdtBLaender();
        }

        public static DataRow GetBLandZuPLZ(string plz)
        {
            return CBuLoStD.GetBLandZuPLZ(plz);
        }

        public static DataRow GetBLandZuBundesland(string bundesland)
        {
            return CBuLoStD.GetBLandZuBundesland(bundesland);
        }

        public static DataTable GetdtKonfessionen()
        {
            return CBuLoStD.GetdtKonfessionen();
        }

        /// <summary>
        /// verdoppelt Hochkommas, damit der Wert als SQL-Literal sicher ist
        /// </summary>
        private static string SqlLiteral(string value)
        {
            // Null passes through as null, and string.Format renders a null argument as an empty
            // string, so a null key ends up compared with ''. Example: a'b becomes a''b.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// gibt konfessionsid zurück, falls zuordnung mit übergebenem blandid existiert
        /// andernfalls 0
        /// </summary>
        /// <param name="schluessel"></param>
        /// <param name="blandid"></param>
        /// <returns></returns>
        public static Int64 KONFESSIONGetID(string schluessel, string blandid)
        {
            // Both values are placed between quotes in the SQL text after their quotes are
            // doubled; if DBLookUp returns null, the result stays at 0.
            try
            {
                Int64 kid = 0;
                string selectCmdtxt = string.Format(
                    "SELECT  T_KONFESSIONEN.KONFESSION_ID as KONFESSION_ID " +
                     "FROM T_BLAND2KONFESSION INNER JOIN " +
                     "T_KONFESSIONEN ON T_BLAND2KONFESSION.fk_KONFESSION_ID = T_KONFESSIONEN.KONFESSION_ID " +
                     "WHERE (T_KONFESSIONEN.Schluessel = '{0}') AND (T_BLAND2KONFESSION.fk_BLAND_ID = '{1}')",
                    SqlLiteral(schluessel), SqlLiteral(blandid));

                DataRow drow = CU_DBAccess.getInstance.DBLookUp(selectCmdtxt);
                if (drow != null)
                {
                    kid = Convert.ToInt64(drow["KONFESSION_ID"]);
                }
                return kid;
            }
            catch (Exception gfe)
            {
                // The rethrown exception puts the method name before the message and passes on the
                // caught exception's inner exception, not the caught exception itself.
                throw new Exception("Ctrl::KONFESSIONGetID" + gfe.Message, gfe.InnerException);
            }
        }

        /// <summary>
        /// gibt konfessionsname aus tabelle zurück, falls schlüssel
        /// existiert andernfalls string.empty
        /// </summary>
        /// <param name="schluessel"></param>
        /// <returns></returns>
        public static string KONFESSIONGetName(string schluessel)
        {
            return CBuLoStD.KONFESSIONGetName(schluessel);
        }

        /// <summary>
        /// gibt konfessionsschlüssel aus tabelle zurück, falls konfessions_id
        /// existiert andernfalls string.empty
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string KONFESSIONGetSchluessel(long id)
        {
            return CBuLoStD.KONFESSIONGetSchluessel(id);
        }

        public static DataTable GetKonfListBLandAssigned(string bland_id)
        {
            try
            {
                // The join is a LEFT OUTER JOIN, but the WHERE clause filters on fk_BLAND_ID from
                // the joined table. As a result, only Konfessionen that already have an assignment
                // row for bland_id are returned.
                string selectCmdtxt = String.Format(
                   "SELECT T_KONFESSIONEN.KONFESSION_ID," +
                   "T_KONFESSIONEN.Religion," +
                   "T_KONFESSIONEN.Schluessel," +
                   "T_BLAND2KONFESSION.fk_BLAND_ID " +
                   "FROM T_KONFESSIONEN LEFT OUTER JOIN T_BLAND2KONFESSION " +
                   "ON T_KONFESSIONEN.KONFESSION_ID=T_BLAND2KONFESSION.fk_KONFESSION_ID " +
                   "where fk_BLAND_ID='{0}'",
                   SqlLiteral(bland_id)
                );
                return CU_DBAccess.getInstance.DBRead(selectCmdtxt);
            }
            catch (Exception se)
            {
                throw new Exception("Ctrl::GetKonfListBLandAssigned" + se.Message, se.InnerException);
            }
        }

        /// <summary>
        /// Replaces all Konfession assignments of one Bundesland with the rows of appopts in a
        /// single transaction. It resolves the BLAND_ID and deletes every T_BLAND2KONFESSION row
        /// for it. It then inserts one row for each appopts row whose BLAND_ID column is non-empty,
        /// using that row's KONFESSION_ID and its Schluessel cut to two characters. On success it
        /// commits and returns false. Any failure rolls back and is rethrown with an
        /// UpdateBLand2Konfession prefix, and an opened connection is closed in every case.
        /// </summary>
        public static bool UpdateBLand2Konfession(DataTable appopts, CU_Savemode savemode, string bland_id)
        {
            DbConnection myConn = null;
            DbCommand myCmd;
            DbTransaction myTrans = null;

            string mybland_id = "";
            try
            {
                // savemode is tested as flags. Any value containing the Modify bit uses the given
                // bland_id, while only the exact New value looks the Bundesland up. Any other
                // value leaves mybland_id empty, which ends in the keine BLAND_ID exception.
                if ((savemode & CU_Savemode.Modify) != 0)
                {
                    if (bland_id != "")
                    {
                        mybland_id = bland_id;
                    }
                }
                else
                {
                    if (savemode == CU_Savemode.New)
                    {
                        // For New, the BLAND_ID is taken from the T_BLAENDER row with the highest
                        // ID, so the Bundesland row must already be inserted when this method
                        // runs.
                        string selectCmdtxt = String.Format(
                            "SELECT TOP 1 * FROM {0} ORDER BY {1} DESC",
                            "T_BLAENDER", "ID");

                        DataTable mydtBlaender = CU_DBAccess.getInstance.DBRead(selectCmdtxt);

                        if (mydtBlaender != null && mydtBlaender.Rows.Count > 0)
                        {
                            mybland_id = mydtBlaender.Rows[0]["BLAND_ID"].ToString();
                        }
                    }
                }

                //reset blind keine Rechte, oder man löscht Bundesland                
                CU_DBAccess.getInstance.DBTAStart(out myConn, out myCmd, out myTrans);

                // The transaction is already open here, so the missing-ID exception below still
                // reaches the outer catch, which rolls it back.
                if (mybland_id != "")
                {
                    // zuordnungen löschen ...
                    try
                    {
                        String tablename = "T_BLAND2KONFESSION";

                        string updateCmdtxt = String.Format(
                            "DELETE FROM {0} WHERE {1}='{2}'",
                            tablename, "fk_BLAND_ID", SqlLiteral(mybland_id)
                        );

                        myCmd.CommandText = updateCmdtxt;
                        // Deleting before inserting makes this a full replace. Assignments not
                        // present in appopts are gone after the commit, and an appopts table with
                        // no qualifying rows leaves the Bundesland with none.
                        myCmd.ExecuteNonQuery();

                        foreach (DataRow row in appopts.Rows)
                        {
                            // A DBNull BLAND_ID also becomes an empty string through ToString, so
                            // such rows are skipped. The value written is always mybland_id, not
                            // the row's own BLAND_ID.
                            if (row["BLAND_ID"].ToString() != "")
                            {
                                string schluessel = KONFESSIONGetSchluessel(Convert.ToInt64(row["KONFESSION_ID"]));
                                // Keys longer than two characters are cut, so ABCD is stored as
                                // AB; shorter keys are kept as they are.
                                if (schluessel.Length > 2)
                                {
                                    schluessel = schluessel.Substring(0, 2);
                                }

                                string[] fields = new string[] { "fk_BLAND_ID", "fk_KONFESSION_ID", "Schluessel" };

                                // ... und eintragen
                                string insertCmdtxt = CU_DBAccess.CreateInsertCmdtxt(tablename, fields);
                                myCmd.CommandText = insertCmdtxt;
                                // The same command object is reused for every insert, so the
                                // previous row's parameters must be cleared before the three new
                                // ones are added.
                                myCmd.Parameters.Clear();

                                CU_DBAccess.getInstance.CmdAddParameter(myCmd, "fk_BLAND_ID", DbType.StringFixedLength, mybland_id);
                                CU_DBAccess.getInstance.CmdAddParameter(myCmd, "fk_KONFESSION_ID", DbType.Int64, row["KONFESSION_ID"]);
                                CU_DBAccess.getInstance.CmdAddParameter(myCmd, "Schluessel", DbType.StringFixedLength, schluessel);

                                myCmd.ExecuteNonQuery();
                            }
                        }
                    }
                    catch (Exception se)
                    {
                        throw new Exception("Speichern Konfessionszuweisung:\n" + se.Message);
                    }
                }
                else
                {
                    throw new Exception("keine BLAND_ID");
                }
                
                // Changes in die DB schreiben
                try
                {
                    
                    myTrans.Commit();
                }
                catch (Exception se)
                {
                    throw new Exception(se.Message);
                }

                // A successful run always yields false; failures are reported only as exceptions.
                return false;                
            }
            catch (Exception se)
            {
                // myTrans stays null if the transaction was never started, so the rollback only
                // runs once a transaction exists.
                if (myTrans != null)
                {
                    myTrans.Rollback();
                }

                throw new Exception("UpdateBLand2Konfession:\n" + se.Message, se.InnerException);
            }
            finally
            {
                if (myConn != null)
                {
                    CU_DBAccess.getInstance.DBClose(myConn);
                }
            }
        }
        #endregion Konfession
    }
}
