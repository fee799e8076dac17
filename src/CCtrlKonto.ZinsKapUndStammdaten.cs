/*
 * Computes an account's new balance from an interest run and writes person, account, entry and
 * report rows to the database. ZinsKap picks one of two calculation paths: a two-step
 * prior-year/current-year run when the account carries an equity flag or an interest suspension,
 * and otherwise a single run. It then adds the AG amount and credits and rounds the result. The
 * CreateGPV* helpers build empty per-GPV containers from the GPV table, keyed by TechName. The
 * write methods open one transaction, fill adapters with their select commands, copy values from
 * the CKonto rows and commit or roll back. Write_ME and EinAuszahlung both store a newly allocated
 * transaction id in the shared TRANS_ID field, which their report rows then carry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using SBUL_BusinessLogic;
using ZenmeVio;
using SCUser;

namespace TelraRa
{
    /// <summary>
    /// Control-Klasse für .Net-Version SBU Lohnsteuer: Konto 
    /// </summary>
    public partial class CCtrlKonto : CCtrlReport
    {
        /// <summary>
        /// Returns the C_Factors whose Kontosaldo_neu is the new balance. factors and results
        /// collect the per-period detail of whichever path runs. aosummen, aoaufwaende and agmwert
        /// are only filled on the KKV path, and mit_salden is passed only to the normal run. Any
        /// exception is logged and rethrown as CU_Exception with the caption prepended.
        /// </summary>
        public C_Factors ZinsKap(CKonto konto, DateTime start, DateTime ende, out List<C_Factors> factors, out List<C_Factors> results,
            out C_Factors aosummen, out List<C_Factors> aoaufwaende, out decimal agmwert, bool mit_salden)
        {
            // Stays null only if the chosen calculation returns null; in that case the AG and
            // credit block below is skipped and null is returned.
            C_Factors result = null;
            try
            {
                // These three out parameters get defaults first, so they are assigned on the
                // normal path as well. factors and results are assigned inside each branch
                // instead.
                aosummen = new C_Factors();
                aoaufwaende = new List<C_Factors>();
                agmwert = 0.0m;

                // 2019, KKV eingeführt
                bool ek = konto.Konto[GV.Fld_Konto.Eigenkapital] != System.DBNull.Value
                    && System.Convert.ToBoolean(konto.Konto[GV.Fld_Konto.Eigenkapital])
                    && GVars.getInstance.AOAufwandVerzinsung;

                // 02.2020, KKV erweitert für Aussetzung im alten Jahr
                // bis 10.2021: Zinsaussetzung oder Eintragung
                DateTime stichtag;
                int aussetzungsjahr;
                // The suspension check counts only when the global AOAufwandVerzinsung switch is
                // on, the same switch that gates ek above; aussetzungsjahr is filled but not used
                // further here.
                bool ar = CBuloKonto.Zinsaussetzung(konto, ende, out aussetzungsjahr) && GVars.getInstance.AOAufwandVerzinsung;

                // Either condition selects the two-step path, so an equity account and a suspended
                // account are calculated the same way.
                if (ek || ar)
                {
                    // Calc for KKVj 

                    decimal old_ffsb = konto.Person[GV.Fld_Konto.FFSB] == DBNull.Value ? 0.0m : Convert.ToDecimal(konto.Person[GV.Fld_Konto.FFSB]);

                    // Both lists start empty and receive the step 1 entries followed by the step 2
                    // entries, in that order.
                    factors = new List<C_Factors>();
                    results = new List<C_Factors>();

                    List<C_Factors> my_facs;
                    List<C_Factors> my_res;

                    // STEP 1: KKV for VJ
                    aosummen = this.KKV_VorjahreVerzinsen(ende, ref konto, out aoaufwaende, out my_facs, out my_res, out stichtag);
                    // my_facs and my_res are reused as out targets for step 2, so their step 1
                    // content must be copied into factors and results before that call.
                    factors.AddRange(my_facs);
                    results.AddRange(my_res);

                    // Step 2 starts from a copy of the step 1 sums. Because step 1 takes konto by
                    // ref, the FFSB value saved before it is written back into konto.Person before
                    // step 2 runs, so step 2 sees the pre-step-1 value.
                    result = new C_Factors(aosummen);

                    // 10.2021: Nachtraege KKV in ein Jahr verschieben
                    konto.Person[GV.Fld_Konto.FFSB] = old_ffsb;

                    // STEP 2: KKV for actual year
                    result = this.KKV_AktuellesJahrZinsKap(ende, ref konto, ref aoaufwaende, ref result, out my_facs, out my_res, true, true);

                    // Step 2 entries are appended after those of step 1, so callers get prior-year
                    // detail first.
                    factors.AddRange(my_facs);
                    results.AddRange(my_res);

                }
                else
                {
                    // normale Zinsberechnung
                    result = this.Zinslauf_EinAus(konto, start, ende, out factors, out results, true, false, null, mit_salden);
                }

                // Stays 0 unless the AG rule below applies, so it adds nothing to the balance sums
                // when AG is off.
                decimal my_ag = 0.0m;

                // AG is applied before interest: both balance sums below start from Kontosaldo_alt
                // and add my_ag together with the interest credit.
                if (result != null)
                {
                    // erst AG, dann Zinsen
                    // AG-Zeitfensterregelung siehe Report_Drucken
                    if (GVars.getInstance.AGGM && konto.GPV[GV.Fld_GPV.AGGM] != System.DBNull.Value
                       && konto.GPV[GV.Fld_GPV.AGGM].ToString().Length > 0 && Convert.ToInt64(konto.GPV[GV.Fld_GPV.AGGM]) == 1)
                    {
                        // The AGGM flag in the GPV row must be present, non-empty and numerically
                        // 1, and the global AGGM switch must be on. If AGGM_Wert does not parse,
                        // TryParse leaves my_ag at 0.
                        decimal.TryParse(konto.Konto[GV.Fld_Konto.AGGM_Wert].ToString(), out my_ag);

                        // With Kontosaldo_alt 1000 and my_ag 50, this sets 1050 rounded to
                        // Precision places.
                        if (my_ag > 0.0m)
                        {
                            // This value is overwritten by one of the two sums below, and both of
                            // them include my_ag.
                            result.Kontosaldo_neu = CU_DCF.K_Runde(result.Kontosaldo_alt + my_ag, GVars.getInstance.Precision);
                        }
                    }

                    // Credit evaluation needs both customer feature 3100 and the global
                    // Gutschriften switch; otherwise only the interest credit is added.
                    if (CCustomerCtrl.getInstance.HasFeature(3100) && GVars.getInstance.Gutschriften)
                    {
                        // Passing result by ref lets GutschriftenEvaluieren fill the AGST_G,
                        // SOLI_G and KIST_G fields that the next line adds.
                        GutschriftenEvaluieren(konto, ref result);
                        // Example: alt 1000, Zinsgutschrift 10, AGST_G 2, SOLI_G 0.5, KIST_G 1,
                        // my_ag 0 gives 1013.5 before rounding to Precision places.
                        result.Kontosaldo_neu = CU_DCF.K_Runde(result.Kontosaldo_alt + result.Zinsgutschrift + result.AGST_G + result.SOLI_G + result.KIST_G + my_ag, GVars.getInstance.Precision);
                    }
                    else
                    {
                        // Without credit evaluation the new balance is alt plus interest credit
                        // plus AG, for example 1000 + 10 + 0 = 1010.
                        result.Kontosaldo_neu = CU_DCF.K_Runde(result.Kontosaldo_alt + result.Zinsgutschrift + my_ag, GVars.getInstance.Precision);
                    }

                }

                return result;
            }
            catch (Exception ex)
            {
                // The caption is used both as the log title and as the first line of the rethrown
                // message.
                string my_caption = "Kontosaldo berechnen";
                CU_Logging.Log(U_LogType.ERROR, my_caption, ex.Message, ex.StackTrace);
                throw new CU_Exception(my_caption + "\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Structure to integrate and calc. GPV_ID values, 
        /// 2020: erweitert Cflow
        /// </summary>
        private Dictionary<string, C_Factors> CreateGPVStorage(DateTime start, DateTime ende, DataTable dtGPV = null)
        {
            // Builds one C_Factors per GPV row, each spanning start to ende, keyed by the row's
            // TechName. Callers that already hold the GPV table can pass it as dtGPV to avoid a
            // fetch.
            try
            {
                DataTable dt = null;

                // A supplied table is used as is; only a null dtGPV triggers CBuLoStD.GetdtGPV.
                if (dtGPV != null)
                {
                    dt = dtGPV;
                }
                else
                {
                    dt = CBuLoStD.GetdtGPV(ReadMode.Fetch);
                }

                Dictionary<string, C_Factors> retval = new Dictionary<string, C_Factors>();

                // A null or empty GPV table yields an empty dictionary rather than an error.
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Dictionary.Add throws on a repeated TechName. The catch below turns that
                        // into an Exception, so TechName must be unique across the table.
                        retval.Add(dr[GV.Fld_GPV.TechName].ToString(), new C_Factors(start, ende));
                    }
                }

                return retval;
            }
            catch (Exception ex)
            {

                // ex.Source is logged here instead of the stack trace, and the rethrown Exception
                // carries only the message.
                CU_Logging.Log(U_LogType.ERROR, "CreateGPVStorage", ex.Message, ex.Source);
                throw new Exception("CreateGPVStorage" + "\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Struktur fuer GPV-Summe je Bundesland
        /// </summary>
        /// <param name="jahr"></param>
        /// <param name="dtGPV"></param>
        /// <returns></returns>
        private Dictionary<string, C_SplitBLand> CreateGPVBLSplitStorage(int jahr, DataTable dtGPV = null)
        {
            // Same pattern as CreateGPVStorage, but each TechName maps to a C_SplitBLand created
            // from the row's GPV_ID and the given year.
            try
            {
                DataTable dt = null;

                if (dtGPV != null)
                {
                    dt = dtGPV;
                }
                else
                {
                    dt = CBuLoStD.GetdtGPV(ReadMode.Fetch);
                }

                Dictionary<string, C_SplitBLand> retval = new Dictionary<string, C_SplitBLand>();

                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // GPV_ID goes through Convert.ToInt64, so a DBNull in that column throws
                        // and is reported under this method's name.
                        retval.Add(dr[GV.Fld_GPV.TechName].ToString(), new C_SplitBLand(Convert.ToInt64(dr[GV.Fld_GPV.GPV_ID]), jahr));
                    }
                }

                return retval;
            }
            catch (Exception ex)
            {

                // Log and rethrow use this method's name as the caption so failures can be told
                // apart from the sibling builders.
                CU_Logging.Log(U_LogType.ERROR, "CreateGPVBLSplitStorage", ex.Message, ex.Source);
                throw new Exception("CreateGPVBLSplitStorage" + "\r\n" + ex.Message);
            }
        }


        /// <summary>
        /// Struktur fuer GPV-Summe je Kontenart
        /// </summary>
        /// <param name="jahr"></param>
        /// <param name="dtGPV"></param>
        /// <returns></returns>
        private Dictionary<string, C_SplitKonf> CreateGPVKonfSplitStorage(int jahr, DataTable dtGPV = null)
        {
            // Builds per-TechName C_SplitKonf containers from GPV_ID and jahr; table selection and
            // empty-table handling match the sibling builders.
            try
            {
                DataTable dt = null;

                if (dtGPV != null)
                {
                    dt = dtGPV;
                }
                else
                {
                    dt = CBuLoStD.GetdtGPV(ReadMode.Fetch);
                }

                Dictionary<string, C_SplitKonf> retval = new Dictionary<string, C_SplitKonf>();

                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // A repeated TechName or a non-numeric GPV_ID makes this method throw
                        // instead of skipping the row.
                        retval.Add(dr[GV.Fld_GPV.TechName].ToString(), new C_SplitKonf(Convert.ToInt64(dr[GV.Fld_GPV.GPV_ID]), jahr));
                    }
                }

                return retval;
            }
            catch (Exception ex)
            {

                CU_Logging.Log(U_LogType.ERROR, "CreateGPVKonfSplitStorage", ex.Message, ex.Source);
                throw new Exception("CreateGPVKonfSplitStorage" + "\r\n" + ex.Message);
            }
        }


        /// <summary>
        /// Struktur fuer GPV-Summe je Religion
        /// </summary>
        /// <param name="jahr"></param>
        /// <param name="dtGPV"></param>
        /// <returns></returns>
        private Dictionary<string, C_SplitReligion> CreateGPVReliSplitStorage(int jahr, DataTable dtGPV = null)
        {
            // Builds per-TechName C_SplitReligion containers from GPV_ID and jahr, with the same
            // table fallback as the other builders.
            try
            {
                DataTable dt = null;

                if (dtGPV != null)
                {
                    dt = dtGPV;
                }
                else
                {
                    dt = CBuLoStD.GetdtGPV(ReadMode.Fetch);
                }

                Dictionary<string, C_SplitReligion> retval = new Dictionary<string, C_SplitReligion>();

                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // One entry per GPV row; the dictionary size equals the table's row count
                        // when no error occurs.
                        retval.Add(dr[GV.Fld_GPV.TechName].ToString(), new C_SplitReligion(Convert.ToInt64(dr[GV.Fld_GPV.GPV_ID]), jahr));
                    }
                }

                return retval;
            }
            catch (Exception ex)
            {

                CU_Logging.Log(U_LogType.ERROR, "CreateGPVReliSplitStorage", ex.Message, ex.Source);
                throw new Exception("CreateGPVReliSplitStorage" + "\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Generiert IBANs
        /// </summary>
        /// <param name="nur_leere">true, wenn nur fehlende Überschrieben werden sollen</param>
        /// <returns>Anzahl generierter IBANs</returns>
        public int CreateIBANs(long appopt, bool nur_leere)
        {
            // Records whether this call set the database block, so that the finally block only
            // releases a block it owns.
            bool is_blocked = false;
            DataTable dt_konto = null;
            DataTable dt_konto_id = null;
            long kt_count = 0;

            try
            {
                // The permission check runs before any lock is taken, so a refused user leaves the
                // block state untouched.
                if (!CUser.getInstance.Allowed(appopt))
                {
                    throw new Exception("keine Berechtigung");
                }

                // If another process holds the block, the exception is thrown while is_blocked is
                // still false, so that block is not released in finally.
                if (CU_DBBlock.GetBlock())
                {
                    throw new Exception("Die Datenbank ist zur Zeit gesperrt");
                } 
                else 
                {
                    // is_blocked takes SetBlock's return value, so a failed SetBlock leaves
                    // nothing to release later.
                    is_blocked = CU_DBBlock.SetBlock(true);
                }

                // The active-account count sets the progress maximum and gates the loop, which
                // keeps the percentage division below away from zero.
                kt_count = CBuloKonto.GetAnzahlAktiveKonten();

                // Progress runs from 0 to kt_count, with Current advanced once per account row.
                var UP = new CU_ProgressParam(0, (int)kt_count, 0);

                CU_Logging.Log(U_LogType.INFO, "IBANs erzeugen", string.Empty, string.Empty);

                int retval;

                // With no active accounts nothing is read or written and the method still returns
                // 1.
                if (kt_count > 0)
                {
                    dt_konto_id = CBuloKonto.ReadAktiveKontoIDs();

                    if (dt_konto_id != null)
                    {
                        foreach (DataRow cetu in dt_konto_id.Rows)
                        {
                            // The percentage is taken before the increment. With 200 accounts it
                            // reports 0 for the first row and 199*100/200 = 99 for the last.
                            UpdateProgress(UP.Current * 100 / UP.MaxVal, string.Empty);
                            UP.Current++;

                            // Each account is re-read by id so the IBAN check uses the stored row,
                            // not the id list.
                            dt_konto = CBuloKonto.ReadKonto(Convert.ToInt64(cetu["KONTO_ID"]));

                            if (dt_konto != null && dt_konto.Rows.Count > 0)
                            {
                                // With nur_leere false every account is regenerated. With
                                // nur_leere true only a null or whitespace-only IBAN is replaced.
                                if (!nur_leere || dt_konto.Rows[0][GV.Fld_Konto.IBAN] == DBNull.Value
                                    || dt_konto.Rows[0][GV.Fld_Konto.IBAN].ToString().Trim().Length <= 0)
                                {
                                    // The IBAN is derived solely from the stored KONTONR and
                                    // written straight back to the same KONTO_ID.
                                    string iban = C_IBAN.Create(dt_konto.Rows[0]["KONTONR"].ToString());
                                    CBuloKonto.UpdateKontoIBAN(Convert.ToInt64(cetu["KONTO_ID"]), iban);
                                }
                            }

                        }
                    }
                }

                // The value returned is 1 on every completed run, independent of how many IBANs
                // were written.
                retval = 1;
                return retval;
            }
            catch (Exception ex)
            {

                CU_Logging.Log(U_LogType.ERROR, "IBANs erzeugen", ex.Message, ex.StackTrace);
                throw new Exception("IBANs erzeugen" + "\n" + ex.Message);
            }
            finally
            {
                CU_Logging.Log(U_LogType.INFO, "IBANs erzeugen beendet", string.Empty, string.Empty);

                // Clearing the id table releases its rows once the run ends, whether or not it
                // failed.
                if (dt_konto_id != null && dt_konto_id.Rows.Count > 0)
                {
                    dt_konto_id.Clear();
                }

                // The block is released only if this call set it, and this runs after both success
                // and failure.
                if (is_blocked)
                {
                    CU_DBBlock.SetBlock(false);
                }


            }
        }

        /// <summary>
        /// Saves person and account in one transaction. UPDATE writes history rows and overwrites
        /// the existing rows; INSERT adds a person row and then an account row linked to the new
        /// person id. Any failure rolls back and rethrows with the message only. Another Savemode
        /// value commits an empty transaction and returns true.
        /// </summary>
        public bool Write_PersonAndKonto(CKonto konto, CU_Savemode mode)
        {
            DbConnection my_connection = null;
            DbCommand my_command = null;
            DbTransaction my_transaction = null;

            bool write_nulls = SBUL_BusinessLogic.GVars.getInstance.SaveNullRecs;

            try
            {
                // DBTAStart provides the connection, command and transaction that every adapter
                // and history write below is bound to.
                CU_DBAccess.getInstance.DBTAStart(out my_connection, out my_command, out my_transaction);

                try
                {

                    // History entries for both tables are written before the rows change, inside
                    // the same transaction, so a rollback removes them as well.
                    if (mode == CU_Savemode.UPDATE)
                    {
                        // 2 HISTORY
                        CU_DBAccess.getInstance.DBCTWriteHistory(0, "T_PERSONEN",
                                            Convert.ToInt64(konto.Person_ID), CUser.getInstance.USER_ID, "Änderung", my_connection, my_transaction);

                        CU_DBAccess.getInstance.DBCTWriteHistory(0, "T_KONTEN",
                                            Convert.ToInt64(konto.Konto_ID), CUser.getInstance.USER_ID, "Änderung", my_connection, my_transaction);

                        // 3 PERSON
                        DbDataAdapter my_person_adapter = CU_DBAccess.getInstance.Provider.CreateDataAdapter();
                        // The select command is bound to the open connection and transaction so
                        // the fill and the builder-generated update run inside the transaction.
                        my_person_adapter.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                        my_person_adapter.SelectCommand.Connection = my_connection;
                        my_person_adapter.SelectCommand.Transaction = my_transaction;
                        // The id is formatted into the SQL text, so the select returns at most the
                        // one row with that PERSON_ID.
                        my_person_adapter.SelectCommand.CommandText = String.Format("SELECT * from {0} WHERE {1}={2}", "T_PERSONEN", GV.Fld_Person.PERSON_ID, konto.Person_ID);

                        // Assigning the adapter to a command builder lets Update derive
                        // INSERT/UPDATE statements from this SELECT.
                        CU_DBAccess.getInstance.Provider.CreateCommandBuilder().DataAdapter = my_person_adapter;

                        DataSet my_person_dataset = new DataSet();
                        my_person_adapter.Fill(my_person_dataset);

                        // If no person row exists, nothing is changed and the following Update
                        // writes nothing.
                        if (my_person_dataset.Tables[0].Rows.Count > 0)
                        {
                            // Override all vals
                            for (int i = 0; i < my_person_dataset.Tables[0].Columns.Count; i++)
                            {
                                // Values are copied by column position, so konto.Person must have
                                // its columns in the same order as T_PERSONEN.
                                my_person_dataset.Tables[0].Rows[0][i] = konto.Person[i];

                                my_person_dataset.Tables[0].Rows[0][GV.Fld_Base.ValidSince] = CU_GV.Now;
                                my_person_dataset.Tables[0].Rows[0][GV.Fld_Base.ChangedBy] = "Änderung";
                            }
                        }

                        // Update writes only the modified row; history and row changes stay
                        // pending until the commit below.
                        my_person_adapter.Update(my_person_dataset);

                        // 3 KONTO
                        DbDataAdapter my_konto_adapter = CU_DBAccess.getInstance.Provider.CreateDataAdapter();
                        my_konto_adapter.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                        my_konto_adapter.SelectCommand.Connection = my_connection;
                        my_konto_adapter.SelectCommand.Transaction = my_transaction;
                        my_konto_adapter.SelectCommand.CommandText = String.Format("SELECT * from {0} WHERE {1}={2}", "T_KONTEN", GV.Fld_Konto.KONTO_ID, konto.Konto_ID);

                        CU_DBAccess.getInstance.Provider.CreateCommandBuilder().DataAdapter = my_konto_adapter;

                        DataSet my_konto_dataset = new DataSet();
                        my_konto_adapter.Fill(my_konto_dataset);

                        if (my_konto_dataset.Tables[0].Rows.Count > 0)
                        {
                            // Override all vals
                            for (int i = 0; i < my_konto_dataset.Tables[0].Columns.Count; i++)
                            {
                                // The account row is also copied by column position, so
                                // konto.Konto must match T_KONTEN's column order.
                                my_konto_dataset.Tables[0].Rows[0][i] = konto.Konto[i];
                            }

                            // Validity time and changer text are set after the copy, so they
                            // replace whatever konto.Konto held.
                            my_konto_dataset.Tables[0].Rows[0][GV.Fld_Base.ValidSince] = CU_GV.Now;
                            my_konto_dataset.Tables[0].Rows[0][GV.Fld_Base.ChangedBy] = "Änderung";
                        }

                        my_konto_adapter.Update(my_konto_dataset);

                    }
                    else if (mode == CU_Savemode.INSERT)
                    {
                        // NEW PERSON
                        DbDataAdapter my_person_adapter = CU_DBAccess.getInstance.Provider.CreateDataAdapter();
                        my_person_adapter.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                        my_person_adapter.SelectCommand.Connection = my_connection;
                        my_person_adapter.SelectCommand.Transaction = my_transaction;
                        my_person_adapter.SelectCommand.CommandText = String.Format("SELECT * from {0} WHERE {1}={2}", "T_PERSONEN", GV.Fld_Person.PERSON_ID, konto.Person_ID);

                        CU_DBAccess.getInstance.Provider.CreateCommandBuilder().DataAdapter = my_person_adapter;

                        DataSet my_person_dataset = new DataSet();
                        my_person_adapter.Fill(my_person_dataset);

                        // The select only provides the table schema here; the new row gets values
                        // by column name from konto.Person.
                        DataRow my_person_new_row = my_person_dataset.Tables[0].NewRow();

                        foreach (DataColumn dc in my_person_dataset.Tables[0].Columns)
                        {
                            my_person_new_row[dc.ColumnName] = konto.Person[dc.ColumnName];
                        }

                        // A new person is created active with revision 0 and the text "Neuanlage",
                        // overriding the copied values.
                        my_person_new_row[GV.Fld_Person.Status] = true;
                        my_person_new_row[GV.Fld_Base.ValidSince] = CU_GV.Now;
                        my_person_new_row[GV.Fld_Base.ChangedBy] = "Neuanlage";
                        my_person_new_row[GV.Fld_Base.RevisionsNr] = 0;

                        my_person_dataset.Tables[0].Rows.Add(my_person_new_row);

                        // After this insert, DBCLastInsertId on the same connection and
                        // transaction supplies the new person id used to link the account.
                        my_person_adapter.Update(my_person_dataset);

                        // Lookup latest ID
                        long akt_person_id = CU_DBAccess.getInstance.DBCLastInsertId(my_connection, my_transaction);

                        // NEW KONTO 
                        DbDataAdapter my_konto_adapter = CU_DBAccess.getInstance.Provider.CreateDataAdapter();
                        my_konto_adapter.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                        my_konto_adapter.SelectCommand.Connection = my_connection;
                        my_konto_adapter.SelectCommand.Transaction = my_transaction;
                        my_konto_adapter.SelectCommand.CommandText = String.Format("SELECT * from {0} WHERE {1}={2}", "T_KONTEN", GV.Fld_Konto.KONTO_ID, konto.Konto_ID);

                        CU_DBAccess.getInstance.Provider.CreateCommandBuilder().DataAdapter = my_konto_adapter;

                        DataSet my_konto_dataset = new DataSet();
                        my_konto_adapter.Fill(my_konto_dataset);

                        // The variable is reused for the account row, which is built from the
                        // T_KONTEN schema and konto.Konto by column name.
                        my_person_new_row = my_konto_dataset.Tables[0].NewRow();

                        foreach (DataColumn dc in my_konto_dataset.Tables[0].Columns)
                        {
                            my_person_new_row[dc.ColumnName] = konto.Konto[dc.ColumnName];
                        }

                        my_person_new_row[GV.Fld_Konto.Status] = true;
                        my_person_new_row[GV.Fld_Konto.ValidSince] = CU_GV.Now;
                        my_person_new_row[GV.Fld_Konto.ChangedBy] = "Neuanlage";
                        my_person_new_row[GV.Fld_Konto.RevisionsNr] = 0;
                        // PERSON_ID is set last so the account points to the person just inserted,
                        // not to the value copied from konto.Konto.
                        my_person_new_row[GV.Fld_Konto.PERSON_ID] = akt_person_id;

                        my_konto_dataset.Tables[0].Rows.Add(my_person_new_row);

                        my_konto_adapter.Update(my_konto_dataset);

                    }

                    // Commit happens only after every write in the chosen mode has succeeded; an
                    // exception before it leads to the rollback below.
                    my_transaction.Commit();


                    return true;
                }
                catch (Exception ex)
                {
                    // Rethrowing as a new Exception hands the error to the outer catch, which
                    // performs the rollback.
                    throw new Exception(ex.Message);
                }
            }
            catch (Exception ex)
            {
                // my_transaction is null only if DBTAStart failed before creating it, in which
                // case there is nothing to roll back.
                if (my_transaction != null)
                {
                    my_transaction.Rollback();
                }

                throw new Exception(ex.Message);
            }
            finally
            {
                // The connection is closed on both the success and the failure path.
                if (my_connection != null)
                {
                    CU_DBAccess.getInstance.DBClose(my_connection);
                }
            }
        }

        /// <summary>
        /// Reports whether T_PERSONEN has a column named BS. The query for PERSON_ID 0 is used only
        /// for the returned columns, so no matching row has to exist.
        /// </summary>
        public bool Tabelle_PersonenMitBS()
        {
            try
            {
                DataTable dt = DBGet.getAllfromTableWhereValeqVal("T_PERSONEN", "PERSON_ID", 0, null);

                // A null table yields false, the same as a table without the column.
                if (dt != null && dt.Columns.Contains("BS")) {

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

        }

        /// <summary>
        /// Custom Storage: True=ok
        /// 10-2019 Adaption data model
        /// </summary>
        public bool Write_ME(CKonto ckonto, CU_Savemode p_sm, List<C_MENachtrag> nt)
        {
            // Saves a manual entry: the person (update or insert), a new account row and one entry
            // row per item in nt, all in one transaction. After the commit it adds a report row
            // and links the account to the transaction record. The transaction id allocated first
            // is stored in TRANS_ID and on every written row.
            DbConnection my_connection = null;
            DbTransaction my_transaction = null;

            DbDataAdapter my_p_adapter;
            DbDataAdapter my_k_adapter;
            DbDataAdapter my_n_adapter;

            // local DataTables for DBAniso
            DataSet my_p_dataset;
            DataSet my_k_dataset;
            DataSet my_n_dataset;


            try
            {
                long p_id = 0;
                string p_nr = string.Empty;

                long k_id = 0;
                string k_nr = string.Empty;

                int retval = 0;

                // neue TRANS_ID holen
                TRANS_ID = 0;

                // The "M" transaction record must be added before any data is written, because its
                // id is stored on the account, entry and report rows.
                var my_trans = new DBC_Trans("M");

                if ((TRANS_ID = my_trans.Add()) <= 0)
                {
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                }

                // A DBNull id leaves p_id and k_id at 0, so the data sets below are loaded for id
                // 0.
                if (ckonto.Person[GV.Fld_Person.PERSON_ID] != System.DBNull.Value)
                {
                    p_id = Convert.ToInt64(ckonto.Person[GV.Fld_Person.PERSON_ID]);
                }

                if (ckonto.Konto[GV.Fld_Konto.KONTO_ID] != System.DBNull.Value)
                {
                    k_id = Convert.ToInt64(ckonto.Konto[GV.Fld_Konto.KONTO_ID]);
                }


                // Create DataSets for parent tables:

                my_p_dataset = getInstance.GetDataSetPerson(p_id, out my_p_adapter);
                // Each adapter gets a command builder here; the generated commands pick up
                // connection and transaction from the select command assigned below.
                CU_DBAccess.getInstance.Provider.CreateCommandBuilder().DataAdapter = my_p_adapter;

                my_k_dataset = getInstance.GetDataSetKonto(k_id, out my_k_adapter);
                CU_DBAccess.getInstance.Provider.CreateCommandBuilder().DataAdapter = my_k_adapter;

                my_n_dataset = getInstance.GetDataSetNachtraege(k_id, out my_n_adapter);
                CU_DBAccess.getInstance.Provider.CreateCommandBuilder().DataAdapter = my_n_adapter;

                // OPEN ALL DATA
                my_connection = CU_DBAccess.getInstance.DBOpen();

                // prepare transaction
                if (my_connection != null)
                {
                    // If DBOpen returns null, none of this block runs and the method returns true
                    // without having written anything.
                    my_transaction = my_connection.BeginTransaction();

                    // assign transaction


                    my_p_adapter.SelectCommand.Connection = my_connection;
                    // All three select commands share one connection and transaction, so person,
                    // account and entry writes commit or roll back together.
                    my_p_adapter.SelectCommand.Transaction = my_transaction;

                    my_k_adapter.SelectCommand.Connection = my_connection;
                    my_k_adapter.SelectCommand.Transaction = my_transaction;

                    my_n_adapter.SelectCommand.Connection = my_connection;
                    my_n_adapter.SelectCommand.Transaction = my_transaction;


                    // write person

                    if (p_sm == CU_Savemode.UPDATE)
                    {
                        // The history row is written with the new TRANS_ID before the person row
                        // is overwritten.
                        CU_DBAccess.getInstance.DBCTWriteHistory(TRANS_ID, "T_PERSONEN", p_id,
                            CUser.getInstance.USER_ID, "Änderung Erfassung", my_connection, my_transaction);

                        if (my_p_dataset.Tables[0].Rows.Count > 0)
                        {
                            foreach (DataColumn dc in my_p_dataset.Tables[0].Columns)
                            {
                                my_p_dataset.Tables[0].Rows[0][dc.ColumnName] = ckonto.Person[dc.ColumnName];
                            }

                            my_p_dataset.Tables[0].Rows[0][GV.Fld_Base.ValidSince] = CU_GV.Now;
                            my_p_dataset.Tables[0].Rows[0][GV.Fld_Base.ChangedBy] = "Erfassung";
                        }

                        // Update mode copies values by column name and then sets validity time and
                        // the "Erfassung" marker. If no person row was found, the Rows[0] read
                        // below throws.
                        retval += CU_DBAccess.getInstance.DBDataSet_Update(my_p_adapter, my_p_dataset);


                        // hole personen_nr
                        p_id = Convert.ToInt64(my_p_dataset.Tables[0].Rows[0]["PERSON_ID"]);
                        ckonto.PersonenNr = ckonto.Person["PERSONEN_NR"].ToString();
                    }
                    else if (p_sm == CU_Savemode.INSERT)
                    {
                        // For a new person the changer is the Windows login instead of a fixed
                        // text, with status active and revision 0.
                        DataRow my_new_row = my_p_dataset.Tables[0].NewRow();

                        foreach (DataColumn dc in my_p_dataset.Tables[0].Columns)
                        {
                            my_new_row[dc.ColumnName] = ckonto.Person[dc.ColumnName];
                        }

                        my_new_row[GV.Fld_Person.Status] = true;
                        my_new_row[GV.Fld_Person.ValidSince] = CU_GV.Now;
                        my_new_row[GV.Fld_Person.ChangedBy] = CUser.getInstance.WinLogin;
                        my_new_row[GV.Fld_Person.RevisionsNr] = 0;

                        my_p_dataset.Tables[0].Rows.Add(my_new_row);

                        // Each Update call adds its affected row count to retval, which is only
                        // collected and never returned.
                        retval += my_p_adapter.Update(my_p_dataset);

                        // The generated person id is written back into both the CKonto row and its
                        // Person_ID property so the account row can reference it.
                        p_id = CU_DBAccess.getInstance.DBCLastInsertId(my_connection, my_transaction);
                        ckonto.Person[GV.Fld_Person.PERSON_ID] = p_id;
                        ckonto.Person_ID = p_id;

                        // hole personen_nr
                        ckonto.PersonenNr = ckonto.Person["PERSONEN_NR"].ToString();
                    }


                    // p_nr is read from the person row for any Savemode, including one that wrote
                    // no person row.
                    p_nr = ckonto.Person[GV.Fld_Person.PERSONEN_NR].ToString();


                    // write konto

                    DataRow my_kn_row = my_k_dataset.Tables[0].NewRow();

                    // The account is always inserted as a new row, even when the person was
                    // updated.
                    foreach (DataColumn dc in my_k_dataset.Tables[0].Columns)
                    {
                        my_kn_row[dc.ColumnName] = ckonto.Konto[dc.ColumnName];
                    }

                    // Person id and number come from the person step, not from the copied konto
                    // values.
                    my_kn_row[GV.Fld_Konto.PERSON_ID] = p_id;
                    my_kn_row[GV.Fld_Konto.PERSONEN_NR] = p_nr;
                    my_kn_row[GV.Fld_Konto.NT_Berechnet] = true;    // Fremdkonto wegen WE
                    // Linking the account to TRANS_ID ties it to the "M" transaction; StatusClosed
                    // false creates it as open.
                    my_kn_row[GV.Fld_Konto.TRANS_ID_Import] = TRANS_ID;
                    my_kn_row[GV.Fld_Konto.StatusClosed] = false;    // 10-2019: !! Not AUTO OPEN
                    my_kn_row[GV.Fld_Base.Status] = true;
                    my_kn_row[GV.Fld_Base.ValidSince] = CU_GV.Now;
                    my_kn_row[GV.Fld_Base.ChangedBy] = CUser.getInstance.WinLogin;
                    my_kn_row[GV.Fld_Base.RevisionsNr] = 0;
                    
                    my_k_dataset.Tables[0].Rows.Add(my_kn_row);

                    retval += my_k_adapter.Update(my_k_dataset);


                    // lese konto_id
                    k_id = CU_DBAccess.getInstance.DBCLastInsertId(my_connection, my_transaction);
                    // The new account id from DBCLastInsertId is stored on the row and the
                    // property and then used as KONTO_ID for every entry row.
                    ckonto.Konto[GV.Fld_Konto.KONTO_ID] = k_id;
                    ckonto.Konto_ID = k_id;
                    ckonto.KontoNr = ckonto.Konto[GV.Fld_Konto.KONTONR].ToString();
                    k_nr = ckonto.KontoNr;


                    // Nachtraege sind fuer alle NT immer neu

                    foreach (C_MENachtrag cm in nt)
                    {
                        // Each entry item becomes a new row linked to the new account and
                        // transaction; an empty nt list writes no entry rows.
                        DataRow my_dt_row = my_n_dataset.Tables[0].NewRow();

                        my_dt_row[GV.Fld_Nachtraege.KONTO_ID] = k_id;
                        my_dt_row[GV.Fld_Nachtraege.TRANS_ID] = TRANS_ID;

                        // Freie UMSATZ_ID: KontoNr+Textz
                        my_dt_row["UMSATZ_ID"] = CBuloKonto.CreateUmsatzID(k_nr, cm.TextZ);

                        // Account number, number suffix and action name are copied from the
                        // account so each entry row carries them itself.
                        my_dt_row["KONTONR"] = k_nr;
                        my_dt_row["NR_ZUSATZ"] = ckonto.Konto["NR_ZUSATZ"].ToString();   // 10-2019: Konto-Nr-zusatz 
                        my_dt_row["AKTIONS_NAME"] = ckonto.Konto["AKTIONS_NAME"].ToString();
                        my_dt_row[GV.Fld_Nachtraege.BUCHUNGS_TAG] = cm.Buchungstag;
                        // Entry type '3' and balance source 'M' are fixed for every manual entry
                        // row.
                        my_dt_row[GV.Fld_Nachtraege.NACHTRAGS_ART] = '3';
                        my_dt_row[GV.Fld_Nachtraege.NACHTRAGS_TEXTZ] = cm.TextZ;
                        my_dt_row[GV.Fld_Nachtraege.WAEHRUNGS_SCHL] = cm.WE;
                        my_dt_row[GV.Fld_Nachtraege.NACHTRAGS_BETRAG] = cm.Betrag;
                        my_dt_row[GV.Fld_Nachtraege.BETRAGS_TXT] = cm.Betrag.ToString();
                        my_dt_row["KontoSaldo"] = cm.Kontosaldo;
                        my_dt_row["KontoSaldo_Quelle"] = 'M';
                        // A positive amount is marked "H" and zero or a negative one "S"; 150
                        // gives "H", -20 gives "S".
                        my_dt_row["sollhaben"] = cm.Betrag > 0.0m ? "H" : "S";

                        my_dt_row[GV.Fld_Base.Status] = true;
                        my_dt_row[GV.Fld_Base.ValidSince] = CU_GV.Now;
                        my_dt_row[GV.Fld_Base.ChangedBy] = CUser.getInstance.WinLogin;
                        my_dt_row[GV.Fld_Base.RevisionsNr] = 0;


                        my_n_dataset.Tables[0].Rows.Add(my_dt_row);

                        // Update runs once per item. Rows already sent are accepted by the adapter
                        // and are not inserted again, so each call writes only the newest row.
                        retval += my_n_adapter.Update(my_n_dataset);
                    }

                    // COMMIT
                    my_transaction.Commit();
                    // Setting the transaction to null after the commit keeps the catch below from
                    // rolling back a committed transaction if the report step fails.
                    my_transaction = null;

                    // ok, lets continue

                    // T_INSTANCE: um INSTANCE erweitern und Status setzen
                    try
                    {
                        // The report row is written outside the committed transaction. If it
                        // fails, person, account and entries stay saved and the error is still
                        // thrown.
                        var my_report = new DBC_Report("I");

                        // TypS muss erhalten bleiben, um Rec verifizieren zu koennen
                        my_report.TypS = "M";
                        my_report.TRANS_ID = TRANS_ID;
                        my_report.KONTO_ID = Convert.ToInt64(ckonto.Konto[GV.Fld_Konto.KONTO_ID]);
                        my_report.KONTONR = ckonto.Konto[GV.Fld_Konto.KONTONR].ToString();
                        my_report.GPV_ID = Convert.ToInt64(ckonto.Konto[GV.Fld_Konto.GPV_ID]);

                        my_report.Anzahl = 1;
                        my_report.Saldo_alt = Convert.ToDecimal(ckonto.Konto["SALDO"]);

                        if (ckonto.Konto[GV.Fld_Konto.Eigenkapital] != System.DBNull.Value)
                        {
                            my_report.Eigenkapital = Convert.ToBoolean(ckonto.Konto[GV.Fld_Konto.Eigenkapital]);
                        }

                        my_report.DBWrite(CU_Savemode.INSERT);

                        // The transaction record gets its KONTO_ID only now, since the account id
                        // did not exist when the record was added.
                        my_trans.KONTO_ID = my_report.KONTO_ID;
                        my_trans.Update();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Schreibe in T_REPORTS: " + ex.Message, ex.InnerException);
                    }

                    return true;
                }

                // Reached only when no connection was opened.
                return true;
            }
            catch (Exception ex)
            {
                // Rollback happens only while the transaction is still open, meaning a failure
                // before the commit.
                if (my_transaction != null)
                {
                    my_transaction.Rollback();
                }

                throw new Exception("Write_ME:" + ex.Message, ex.InnerException);
            }
            finally
            {
                // The close runs only for a connection that is still open.
                if (my_connection != null && my_connection.State == ConnectionState.Open)
                {
                    CU_DBAccess.getInstance.DBClose(my_connection);
                }
            }
        }

        /// <summary>
        /// EIN/AUS: Ein/Auszahlung besonders gekennzeichnet, ohne T_STEUERBESCH-Eintrag
        /// </summary>
        public bool EinAuszahlung(CKonto konto, decimal betrag, bool auszahlung)
        {
            // Adds a deposit or withdrawal to the balance held in memory, writes it through
            // CBuloKonto with a new transaction id and records a "C" (deposit) or "D" (withdrawal)
            // report row. It returns false when the database write reports failure.
            try
            {
                // A zero amount is rejected before any transaction id is allocated.
                if (betrag == 0.0m)
                {
                    throw new Exception("Betrag ist nicht angegeben");
                }

                TRANS_ID = 0;

                // The transaction type matches the report type below: "D" for a withdrawal, "C"
                // for a deposit, always tied to this account.
                var my_trans = new DBC_Trans(auszahlung ? "D" : "C", konto.Konto_ID);
                if ((TRANS_ID = my_trans.Add()) <= 0)
                {
                    throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                }


                decimal my_saldo = Convert.ToDecimal(konto.Konto["SALDO"]);


                // The sign of betrag is ignored; auszahlung alone decides the direction. Both -50
                // and 50 give +50 as a deposit and -50 as a withdrawal.
                decimal value_to_write = Math.Abs(betrag);

                // Auszahlung
                if (auszahlung)
                {
                    value_to_write *= -1;
                }


                // Example: SALDO 200 and a withdrawal of 50 give my_saldo 150.
                my_saldo += value_to_write;
                // The balance in memory changes before the write; if the write returns false it
                // is reset and the method returns false.
                konto.Konto[GV.Fld_Konto.SALDO] = my_saldo;
                konto.KontoSaldo = my_saldo;

                // Entries are re-read from the database after a successful write, so
                // konto.Nachtraege includes the new entry.
                if (CBuloKonto.EinAuszahlung_DBWrite(konto, value_to_write, auszahlung, TRANS_ID))
                {
                    // neu lesen fuer ME etc
                    konto.Nachtraege = CBuloKonto.ReadNachtraege(0, konto.Konto_ID);

                    // Insert to Reports
                    try
                    {
                        var dbc_report = new DBC_Report(auszahlung ? "D" : "C");

                        dbc_report.TRANS_ID = TRANS_ID;
                        dbc_report.Datum = CU_GV.Now;
                        dbc_report.Jahr = CU_GV.Now.Year;
                        dbc_report.GPV_ID = (int)konto.GPV_ID;
                        if (konto.Konto[GV.Fld_Konto.Eigenkapital] != System.DBNull.Value)
                        {
                            dbc_report.Eigenkapital = Convert.ToBoolean(konto.Konto[GV.Fld_Konto.Eigenkapital]);
                        }
                        dbc_report.KONTO_ID = konto.Konto_ID;
                        dbc_report.KONTONR = konto.KontoNr;
                        dbc_report.Anzahl = 1;
                        // Both report balance fields hold the signed amount, not the account
                        // balance before and after.
                        dbc_report.Saldo_alt = value_to_write;
                        dbc_report.Saldo_neu = value_to_write;
                        dbc_report.RevisionsNr = 0;

                        // The report id is kept on konto. A report failure is thrown after the
                        // balance write has already succeeded.
                        konto.Report_ID = dbc_report.DBWrite(CU_Savemode.INSERT);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("WriteReport" + "\n" + ex.Message);
                    }
                }
                else
                {
                    // Subtracting the signed amount restores the earlier balance: 150 - (-50) =
                    // 200 for the withdrawal example.
                    konto.Konto[GV.Fld_Konto.SALDO] = my_saldo - value_to_write;
                    konto.KontoSaldo = my_saldo - value_to_write;
                    return false;
                }


                // The logged amount is signed, so withdrawals appear as negative values.
                string my_msg = string.Format("Konto Ein-/Auszahlung ID:{0}, KtoNr.:{1}, Betrag:{2}", konto.Konto_ID, konto.KontoNr, value_to_write);
                CU_Logging.Log(U_LogType.INFO, my_msg, string.Empty, string.Empty);

                return true;
            }
            catch (Exception ex)
            {
                string my_caption = "Konto Ein-/Auszahlung";
                CU_Logging.Log(U_LogType.ERROR, my_caption, ex.Message, ex.StackTrace);
                throw new Exception(my_caption + "\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Returns one row per tax assessment of the account, with its id and the year of
        /// Zeitraum_bis in a column named Jahr.
        /// </summary>
        public DataTable GetSTBsZuKonto(long kontoid)
        {
            try
            {
                // kontoid is a long formatted into the SQL text, so the filter is a plain numeric
                // comparison on KONTO_ID.
                string my_sql = string.Format("SELECT {0},YEAR({1}) AS {2} FROM {3} WHERE {4}={5}",
                                                            "STEUERBESCH_ID", "Zeitraum_bis", "Jahr", "T_STEUERBESCH",
                                                            GV.Fld_Konto.KONTO_ID, kontoid);

                // The table is returned as DBRead delivers it; read errors are rethrown with a
                // "Read STBs:" prefix.
                return CU_DBAccess.getInstance.DBRead(my_sql);
            }
            catch (Exception ex)
            {
                throw new Exception("Read STBs:" + ex.Message);
            }
        }

    }
}
