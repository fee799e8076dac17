/*
 * Posts and reverses bookings between accounts. Static lookups test for or read booking and
 * account rows, and three instance methods each run one whole posting inside a single database
 * transaction. Buchung_Zahlung, Buchung_Umbuchung and Buchung_Uebertragen follow the same order:
 * open the transaction with DBTAStart, pick a TRANS_ID_appr value by booking type, and create a
 * DBC_Trans record to get a transaction ID. They then read the old balances, move money with
 * B_Einzahlung, B_Auszahlung or the Buchung_TeilStorno chain, read the new balances, write the
 * booking row and commit. The static helpers that take a DbCommand reuse the caller's command,
 * connection and transaction, so they belong between DBTAStart and Commit, and most of them
 * overwrite the command text. The public methods log errors and rethrow them as a new Exception
 * carrying the message, and a failure after the transaction has started rolls it back.
 */
using System;
using System.Linq;
using System.Data.Common;
using System.Data;
using System.Windows.Forms;
using SCUser;
using ZenmeVio;
using SBUL_BusinessLogic;

namespace TelraRa
{
    public partial class CCtrlKonto : CCtrlReport
    {
        //--------------------------------------------------------------------------------------------
        public static bool Buchung_Exists(string guid)
        {
            // Looks up BUCH_ID rows in T_BUCHUNGEN whose Guid column equals the given text.
            // Returns true when at least one row comes back, and false for a null or empty result.
            try
            {
                DataTable tBuchung = DBGet.getColumnsFromTableWhereTxteqTxt("BUCH_ID", "T_BUCHUNGEN", "Guid", guid);
                if (tBuchung != null && tBuchung.Rows.Count > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                // Failures are logged under this method's name and rethrown as a plain Exception
                // that carries only the message.
                CU_Logging.Log(U_LogType.Error, "Buchung_Exists: ", e.Message, e.StackTrace);
                throw new Exception(e.Message);
            }
        }
        //--------------------------------------------------------------------------------------------
        public static bool Buchung_Exists(BuchungTyp btyp, long SollID, long HabenID)
        {
            // Returns true when a booking exists with the same booking type and the same Soll and
            // Haben account pair, e.g. type Lastschrift from account 12 to account 40. The enum is
            // written into the SQL as its integer value.
            try
            {
                string sqlString = string.Format("SELECT {0} FROM {1} WHERE {2}={3} AND {4}={5} AND {6}={7}",
                    DBBuchung.BUCH_ID, DBBuchung.T_BUCHUNGEN, DBBuchung.BuchungsTyp, (int)btyp, DBBuchung.SollKonto_ID, SollID, DBBuchung.HabenKonto_ID, HabenID);
                DataTable tBuchung = CU_DBAccess.getInstance.DBRead(sqlString);

                if (tBuchung != null && tBuchung.Rows.Count > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Error, "Buchung_Exists: ", e.Message, e.StackTrace);
                throw new Exception(e.Message);
            }
        }
        //--------------------------------------------------------------------------------------------
        public static bool Buchung_UpdateToDo(long buchID, bool todo)
        {
            // conn stays null until DBOpen succeeds, so the finally block only closes a connection
            // that was actually opened.
            DbConnection conn = null;

            try
            {
                // Works on its own connection, outside the transactions used by the posting
                // methods below.
                conn = CU_DBAccess.getInstance.DBOpen();
                string Command = string.Format("SELECT * from {0} WHERE {1}={2}", DBBuchung.T_BUCHUNGEN, DBBuchung.BUCH_ID, buchID);
                DbDataAdapter dbda = CU_DBAccess.getInstance.Provider.CreateDataAdapter();
                DbCommand cmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                cmd.Connection = conn;
                cmd.CommandText = Command;
                dbda.SelectCommand = cmd;
                // The command builder is attached to the adapter so that dbda.Update can derive
                // the UPDATE statement from the SELECT. Without it, Update would have no command
                // for the modified row.
                DbCommandBuilder scb = CU_DBAccess.getInstance.Provider.CreateCommandBuilder();
                scb.DataAdapter = dbda;

                DataTable bTable = new DataTable();
                dbda.Fill(bTable);
                // Only the first row of the result is changed. If no row matches, nothing is
                // written and false is returned.
                if (bTable.Rows.Count > 0)
                {
                    DataRow drBuchung = bTable.Rows[0];
                    drBuchung[DBBuchung.ToDo] = todo;
                    // Update writes the modified row back through the generated command.
                    dbda.Update(bTable);
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Error, "Buchung_UpdateToDo: ", e.Message, e.StackTrace);
                throw new Exception(e.Message);
            }
            finally
            {
                if (conn != null)
                {
                    CU_DBAccess.getInstance.DBClose(conn);
                }
            }
        }
        //--------------------------------------------------------------------------------------------
        public static DataTable getBuchung(long buch_id)
        {
            try
            {
                // Returns the full booking table for this BUCH_ID, or null rather than an empty
                // table when nothing matches, so callers test for null.
                DataTable tBuchung = DBGet.getAllfromTableWhereValeqVal(DBBuchung.T_BUCHUNGEN, DBBuchung.BUCH_ID, buch_id);
                if (tBuchung != null && tBuchung.Rows.Count > 0)
                {
                    return tBuchung;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Error, "getBuchung: ", e.Message, e.StackTrace);
                throw new Exception(e.Message);
            }
        }
        //--------------------------------------------------------------------------------------------
        public static DataTable getAuffangkonto(long konto_id)
        {
            try
            {
                // Returns the account row only when it has the given KONTO_ID and its IsAuffang
                // flag is true. An existing account without the flag yields null, as does an
                // unknown ID.
                string Command = string.Format("SELECT * FROM {0} WHERE {1}={2}", DBDefKonto.T_KONTEN, DBDefKonto.KONTO_ID, konto_id);
                Command += string.Format(" AND {0}", DBGet.GenPara(DBDefKonto.IsAuffang));
                DbCommand sqlCmd = CU_DBAccess.getInstance.Provider.CreateCommand();
                sqlCmd.CommandText = Command;
                // The IsAuffang condition is built by GenPara and filled by a parameter of the
                // same name set to true.
                CU_DBAccess.getInstance.CmdAddParameter(sqlCmd, DBDefKonto.IsAuffang, DbType.Boolean, true);
                DataTable tKonto = CU_DBAccess.getInstance.DBRead(sqlCmd);

                if (tKonto != null && tKonto.Rows.Count > 0)
                {
                    return tKonto;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Error, "getAuffangkonto: ", e.Message, e.StackTrace);
                throw new Exception(e.Message);
            }
        }
        //--------------------------------------------------------------------------------------------
        public long Buchung_Zahlung(long iBestFlag, BuchungTyp btyp, long SollID, long HabenID, long old_TID, decimal betrag, DateTime bDatum, string zweck, string guid
            , string inhaber = "", string iban = "", string bic = "", string hkk_zweck = "", string hkk_inhaber = "", string hkk_iban = "", string hkk_bic = "")
        {
            DbConnection conn = null;
            DbCommand sqlCmd;
            DbTransaction tran = null;
            bool bAuffang;
            bool bauffangflag;
            // The method either returns the committed transaction ID, which is above 0, or throws;
            // retwert is only assigned after Commit.
            long retwert = 0;

            try
            {
                // Both accounts are checked before any connection is opened. A refused account
                // throws into the outer catch while tran is still null, so only logging happens
                // there.
                if (!KontoAllowed(SollID) || !KontoAllowed(HabenID))
                {
                    throw new Exception("Konto kann nicht bebucht werden (aufgelöst oder gelöscht).");
                }

                bAuffang = getInstance.IsAuffangKonto(SollID);
                bauffangflag = false;

                // DBTAStart hands back the connection, a command and a transaction. Every later
                // step here passes sqlCmd, so its reads and writes belong to this one transaction.
                CU_DBAccess.getInstance.DBTAStart(out conn, out sqlCmd, out tran);
                try
                {
                    // TRANS_ID is reset first so that a failure before Add leaves it at 0 instead
                    // of holding the ID of an earlier posting.
                    TRANS_ID = 0;

                    long bestflag = 0;
                    // Chooses the value stored as TRANS_ID_appr on the new transaction: 10 for the
                    // import, HKK and manual order types, 11 for OBF_Ueberweisung, and 0
                    // otherwise. The HKK types also raise bauffangflag when the Soll account is an
                    // Auffang account.
                    switch (btyp)
                    {
                        case BuchungTyp.ImportSEPA:
                            bestflag = 10;
                            break;
                        case BuchungTyp.InitHKK:
                        case BuchungTyp.ImportHKK:
                            if (bAuffang)
                            {
                                bauffangflag = true;
                            }

                            bestflag = 10;
                            break;
                        case BuchungTyp.OBF_Ueberweisung:
                            bestflag = 11;
                            break;
                        case BuchungTyp.ManuallyDischargingOrder:
                            bestflag = 10;
                            break;
                        case BuchungTyp.ManuallyCollectingOrder:
                        case BuchungTyp.ManuallyTransferOrder:
                            bestflag = 10;
                            break;
                        case BuchungTyp.Ueberweisung:
                        case BuchungTyp.Dauerauftrag:
                        case BuchungTyp.Lastschrift:
                        default:
                            break;
                    }

                    DBC_Trans transClass = new DBC_Trans("X", SollID);
                    transClass.USER_ID = CUser.getInstance.USER_ID;
                    // A positive iBestFlag from the caller overrides the value chosen by type,
                    // while 0 or a negative value keeps it. Example: ImportSEPA with iBestFlag 0
                    // stores 10, and with iBestFlag 12 stores 12.
                    if (iBestFlag > 0)
                    {
                        transClass.TRANS_ID_appr = iBestFlag;
                    }
                    else
                    {
                        transClass.TRANS_ID_appr = bestflag;
                    }

                    // old_TID links the new transaction to a previous one only when it is
                    // positive.
                    if (old_TID > 0)
                    {
                        transClass.Prev_TRANS_ID = old_TID;
                    }
                    // Add creates the transaction record and returns its ID. Any value of 0 or
                    // below aborts the whole posting.
                    TRANS_ID = transClass.Add();
                    if (TRANS_ID <= 0)
                    {
                        throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                    }

                    long transID = TRANS_ID;
                    // The names are crossed: sollAltSaldo holds the Haben account's balance and
                    // habenAltSaldo the Soll account's. Buchung_Insert below receives them in
                    // swapped positions, so each account is still stored with its own old and new
                    // balance.
                    decimal sollAltSaldo = getKontoSaldo(sqlCmd, HabenID);
                    decimal habenAltSaldo = getKontoSaldo(sqlCmd, SollID);

                    // Moves the money. Inflow types call B_Einzahlung on SollID and outflow types
                    // call B_Auszahlung on HabenID, and the technical account updates run only
                    // when that call returns true. The OKF entry gets Math.Abs(betrag) and the AUF
                    // entry the signed amount, e.g. betrag -50 gives 50 to OKF and -50 to AUF.
                    switch (btyp)
                    {
                        case BuchungTyp.ImportSEPA:
                            // ImportSEPA only updates the OKF technical account with
                            // BuchungMode.Setzen and moves no balance here.
                            CBuloKonto.UpdateTechKonto(sqlCmd, 0, AppHier.OKF, Math.Abs(betrag), BuchungMode.Setzen);
                            break;
                        case BuchungTyp.InitHKK:
                            // InitHKK passes the hkk_ holder, IBAN and BIC to the inflow, whereas
                            // ImportHKK below passes empty strings.
                            if (B_Einzahlung(sqlCmd, btyp, SollID, transID, betrag, bDatum, hkk_inhaber, hkk_iban, hkk_bic))
                            {
                                CBuloKonto.UpdateTechKonto(sqlCmd, 0, AppHier.OKF, Math.Abs(betrag), BuchungMode.Setzen);
                            }
                            break;
                        case BuchungTyp.ImportHKK:
                            if (B_Einzahlung(sqlCmd, btyp, SollID, transID, betrag, bDatum, "", "", ""))
                            {
                                CBuloKonto.UpdateTechKonto(sqlCmd, 0, AppHier.OKF, Math.Abs(betrag), BuchungMode.Setzen);
                                // ImportHKK also updates the Soll account's AUF technical entry
                                // with BuchungMode.Setzen, without first asking GetTechKonto
                                // whether one exists.
                                CBuloKonto.UpdateTechKonto(sqlCmd, SollID, AppHier.AUF, betrag, BuchungMode.Setzen);
                            }
                            break;
                        case BuchungTyp.ManuallyCollectingOrder:
                            if (B_Einzahlung(sqlCmd, btyp, SollID, transID, betrag, bDatum, hkk_inhaber, hkk_iban, hkk_bic))
                            {
                                CBuloKonto.UpdateTechKonto(sqlCmd, 0, AppHier.OKF, Math.Abs(betrag), BuchungMode.Setzen);
                            }
                            break;
                        case BuchungTyp.OBF_Ueberweisung:
                            // For outflows the OKF entry is updated with BuchungMode.Addieren. The
                            // Haben account's AUF entry is updated only if GetTechKonto finds one
                            // for it.
                            if (B_Auszahlung(sqlCmd, btyp, HabenID, transID, betrag, bDatum))
                            {
                                CBuloKonto.UpdateTechKonto(sqlCmd, 0, AppHier.OKF, Math.Abs(betrag), BuchungMode.Addieren);
                                if (CBuloKonto.GetTechKonto(sqlCmd, HabenID) != null)
                                {
                                    CBuloKonto.UpdateTechKonto(sqlCmd, HabenID, AppHier.AUF, betrag, BuchungMode.Addieren);
                                }
                            }
                            break;
                        case BuchungTyp.ManuallyTransferOrder:
                            if (B_Auszahlung(sqlCmd, btyp, HabenID, transID, betrag, bDatum))
                            {
                                CBuloKonto.UpdateTechKonto(sqlCmd, 0, AppHier.OKF, Math.Abs(betrag), BuchungMode.Addieren);
                                if (CBuloKonto.GetTechKonto(sqlCmd, HabenID) != null)
                                {
                                    CBuloKonto.UpdateTechKonto(sqlCmd, HabenID, AppHier.AUF, betrag, BuchungMode.Addieren);
                                }
                            }
                            break;
                        case BuchungTyp.ManuallyDischargingOrder:
                            if (B_Auszahlung(sqlCmd, btyp, HabenID, transID, betrag, bDatum))
                            {
                                CBuloKonto.UpdateTechKonto(sqlCmd, 0, AppHier.OKF, Math.Abs(betrag), BuchungMode.Addieren);
                                if (CBuloKonto.GetTechKonto(sqlCmd, HabenID) != null)
                                {
                                    CBuloKonto.UpdateTechKonto(sqlCmd, HabenID, AppHier.AUF, betrag, BuchungMode.Addieren);
                                }
                            }
                            break;
                        // Ueberweisung, Dauerauftrag and Lastschrift move nothing in this method,
                        // but the booking row below is still written, with old and new balances
                        // read unchanged.
                        case BuchungTyp.Ueberweisung:
                        case BuchungTyp.Dauerauftrag:
                        case BuchungTyp.Lastschrift:
                        default:
                            break;
                    }

                    // Balances are read again after the movement, through the same transaction, so
                    // the booking row records before and after values.
                    decimal habenNeuSaldo = getKontoSaldo(sqlCmd, HabenID);
                    decimal sollNeuSaldo = getKontoSaldo(sqlCmd, SollID);
                    Buchung_Insert(sqlCmd, btyp, transID, SollID, habenAltSaldo, sollNeuSaldo, HabenID, sollAltSaldo, habenNeuSaldo, betrag, bDatum, bauffangflag
                        , zweck, guid, inhaber, iban, bic, hkk_zweck, hkk_inhaber, hkk_iban, hkk_bic);
                    // Commit is the last step. Any earlier throw leaves the work uncommitted, and
                    // the outer catch then rolls it back.
                    tran.Commit();
                    retwert = transID;
                }
                catch (Exception fe)
                {
                    // Inner failures are rethrown with their message so that the outer catch
                    // performs rollback and logging once.
                    throw new Exception(fe.Message);
                }
            }
            catch (Exception e)
            {
                // tran is null when the failure came before DBTAStart, e.g. a refused account, and
                // then there is nothing to roll back.
                if (tran != null)
                {
                    tran.Rollback();
                }
                CU_Logging.Log(U_LogType.Error, "Buchung_Zahlung: ", e.Message, e.StackTrace);
                throw new Exception(e.Message);
            }
            finally
            {
                // The connection is closed on every path, after either commit or rollback.
                if (conn != null)
                {
                    CU_DBAccess.getInstance.DBClose(conn);
                }
            }

            return retwert;
        }
        //--------------------------------------------------------------------------------------------
        public long Buchung_Umbuchung(BuchungTyp btyp, long SollID, long old_TID, string zweck, string guid)
        {
            DbConnection conn = null;
            DbCommand sqlCmd;
            DbTransaction tran = null;
            bool bAuffang;
            bool bauffangflag;
            long retwert = 0;

            try
            {
                // Rebooks an earlier booking identified by old_TID onto account SollID. The old
                // booking is partly reversed on its original Soll account and the amount is paid
                // into SollID. A new booking is written and the old transaction is marked
                // Storniert, all in one transaction.
                bAuffang = getInstance.IsAuffangKonto(SollID);
                bauffangflag = false;

                CU_DBAccess.getInstance.DBTAStart(out conn, out sqlCmd, out tran);
                try
                {
                    TRANS_ID = 0;

                    long bestflag = 0;
                    // TRANS_ID_appr is 10 for Ueberweisung, Dauerauftrag, Lastschrift and
                    // Pauschalumlage, 11 for PauschalUmlage_Out, and 0 otherwise. Only Lastschrift
                    // raises bauffangflag, and only when SollID is an Auffang account.
                    switch (btyp)
                    {
                        case BuchungTyp.Ueberweisung:
                        case BuchungTyp.Dauerauftrag:
                            bestflag = 10;
                            break;
                        case BuchungTyp.Lastschrift:
                            if (bAuffang)
                            {
                                bauffangflag = true;
                            }
                            bestflag = 10;
                            break;
                        case BuchungTyp.Pauschalumlage:
                            bestflag = 10;
                            break;
                        case BuchungTyp.PauschalUmlage_Out:
                            bestflag = 11;
                            break;
                        case BuchungTyp.ManuallyDischargingOrder:
                        default:
                            break;
                    }

                    // get old transaction
                    long old_buchID = 0;
                    long old_SollID = 0;
                    long old_HabenID = 0;
                    decimal old_Betrag = 0;
                    // These defaults never reach a posting: a non-positive old_TID or a missing
                    // booking row throws before any money moves.
                    DateTime old_bDatum = DateTime.Now;
                    if (old_TID > 0)
                    {
                        // Reads the first booking row with the old transaction ID. Its accounts,
                        // amount and date become the basis of the rebooking, so the new booking
                        // keeps the old amount and date.
                        DataRow drBuchung = Buchung_ReadByTID(sqlCmd, old_TID);
                        if (drBuchung != null)
                        {
                            // Convert throws on DBNull values, which lands in the rollback path
                            // like any other failure.
                            old_buchID = Convert.ToInt64(drBuchung[DBBuchung.BUCH_ID]);
                            old_SollID = Convert.ToInt64(drBuchung[DBBuchung.SollKonto_ID]);
                            old_HabenID = Convert.ToInt64(drBuchung[DBBuchung.HabenKonto_ID]);
                            old_Betrag = Convert.ToDecimal(drBuchung[DBBuchung.Betrag]);
                            old_bDatum = Convert.ToDateTime(drBuchung[DBBuchung.Zeitpunkt]);
                        }
                        else
                        {
                            throw new Exception("Buchungsdatensatz nicht gefunden");
                        }
                    }
                    else
                    {
                        throw new Exception("ungültige Transaktions-ID");
                    }

                    DBC_Trans transClass = new DBC_Trans("X", SollID);
                    transClass.USER_ID = CUser.getInstance.USER_ID;
                    transClass.TRANS_ID_appr = bestflag;
                    // Prev_TRANS_ID is always set here, since old_TID has already been checked to
                    // be positive.
                    if (old_TID > 0)
                    {
                        transClass.Prev_TRANS_ID = old_TID;
                    }
                    TRANS_ID = transClass.Add();
                    if (TRANS_ID <= 0)
                    {
                        throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                    }

                    long transID = TRANS_ID;
                    // These are the starting balances of the old booking's accounts. The rebooking
                    // cases below replace them after swapping the account IDs, while the other
                    // types keep them.
                    decimal sollAltSaldo = getKontoSaldo(sqlCmd, old_HabenID);
                    decimal habenAltSaldo = getKontoSaldo(sqlCmd, old_SollID);

                    // In each rebooking case the old Soll account becomes the giving account and
                    // SollID the receiving one. Example: old booking Soll 5, Haben 7, Betrag 100,
                    // SollID 9 gives old_HabenID 5 and old_SollID 9, so 100 is taken from account
                    // 5 and paid into account 9.
                    switch (btyp)
                    {
                        case BuchungTyp.Ueberweisung:
                            old_HabenID = old_SollID;
                            old_SollID = SollID;
                            sollAltSaldo = getKontoSaldo(sqlCmd, old_HabenID);
                            habenAltSaldo = getKontoSaldo(sqlCmd, old_SollID);
                            bool bStorno = Buchung_TeilStorno(sqlCmd, transID, old_HabenID, old_TID, old_buchID, old_Betrag, false);
                            if (bStorno)
                            {
                                // Among the rebooking types, only Ueberweisung adds old_Betrag to
                                // the giving account's AUF technical entry.
                                CBuloKonto.UpdateTechKonto(sqlCmd, old_HabenID, AppHier.AUF, old_Betrag, BuchungMode.Addieren);
                                old_SollID = SollID;
                                if (this.B_Einzahlung(sqlCmd, btyp, old_SollID, transID, old_Betrag, old_bDatum, "", "", ""))
                                {
                                }
                            }
                            break;
                        case BuchungTyp.Dauerauftrag:
                            old_HabenID = old_SollID;
                            old_SollID = SollID;
                            sollAltSaldo = getKontoSaldo(sqlCmd, old_HabenID);
                            habenAltSaldo = getKontoSaldo(sqlCmd, old_SollID);
                            bStorno = Buchung_TeilStorno(sqlCmd, transID, old_HabenID, old_TID, old_buchID, old_Betrag, false);
                            if (bStorno && this.B_Einzahlung(sqlCmd, btyp, old_SollID, transID, old_Betrag, old_bDatum, "", "", ""))
                            {
                            }
                            break;
                        case BuchungTyp.Lastschrift:
                            // If the receiving account has no catch-all entry the rebooking is
                            // refused and nothing is written.
                            if (getAuffangkonto(SollID) != null)
                            {
                                // getAuffangkonto above runs its own query through DBRead, not
                                // through sqlCmd.
                                old_HabenID = old_SollID;
                                old_SollID = SollID;
                                sollAltSaldo = getKontoSaldo(sqlCmd, old_HabenID);
                                habenAltSaldo = getKontoSaldo(sqlCmd, old_SollID);
                                bStorno = Buchung_TeilStorno(sqlCmd, transID, old_HabenID, old_TID, old_buchID, old_Betrag, true);
                                if (bStorno)
                                {
                                    if (this.B_Einzahlung(sqlCmd, btyp, old_SollID, transID, old_Betrag, old_bDatum, "", "", ""))
                                    {
                                        // After a successful inflow, the receiving account's AUF
                                        // entry is set to old_Betrag with BuchungMode.Setzen.
                                        CBuloKonto.UpdateTechKonto(sqlCmd, old_SollID, AppHier.AUF, old_Betrag, BuchungMode.Setzen);
                                    }
                                }
                            }
                            else
                            {
                                // Throws inside the inner try, so the outer catch rolls back the
                                // transaction.
                                throw new Exception("Kein Auffangkonto vorhanden");
                            }
                            break;
                        // Pauschalumlage, PauschalUmlage_Out and ManuallyDischargingOrder move no
                        // money here. The new booking and the Storniert mark on the old
                        // transaction are still written.
                        case BuchungTyp.Pauschalumlage:
                        case BuchungTyp.PauschalUmlage_Out:
                        case BuchungTyp.ManuallyDischargingOrder:
                        default:
                            break;
                    }

                    // Both balances are read again after the movement. Buchung_Insert pairs the
                    // receiving account old_SollID with habenAltSaldo and habenNeuSaldo and the
                    // giving account old_HabenID with the sollAlt and sollNeu values, each read
                    // from that account. The bank and hkk fields are left empty.
                    decimal sollNeuSaldo = getKontoSaldo(sqlCmd, old_HabenID);
                    decimal habenNeuSaldo = getKontoSaldo(sqlCmd, old_SollID);
                    Buchung_Insert(sqlCmd, btyp, transID, old_SollID, habenAltSaldo, habenNeuSaldo, old_HabenID, sollAltSaldo, sollNeuSaldo, old_Betrag, old_bDatum
                        , bauffangflag, zweck, guid, "", "", "", "", "", "", "");

                    // The old transaction is loaded by its ID and flagged Storniert after the new
                    // booking row exists and before commit.
                    DBC_Trans old_transClass = new DBC_Trans(old_TID);
                    old_transClass.Storniert = true;
                    old_transClass.Update();

                    tran.Commit();
                    retwert = transID;
                }
                catch (Exception fe)
                {
                    throw new Exception(fe.Message);
                }
            }
            catch (Exception e)
            {
                if (tran != null)
                {
                    tran.Rollback();
                }
                CU_Logging.Log(U_LogType.Error, "Buchung_Umbuchung: ", e.Message, e.StackTrace);
                throw new Exception(e.Message);
            }
            finally
            {
                if (conn != null)
                {
                    CU_DBAccess.getInstance.DBClose(conn);
                }
            }

            return retwert;
        }
        //--------------------------------------------------------------------------------------------
        public long Buchung_Uebertragen(BuchungTyp btyp, long VonID, long NachID, decimal Betrag, string zweck, string guid)
        {
            DbConnection conn = null;
            DbCommand sqlCmd;
            DbTransaction tran = null;
            bool bAuffang;
            bool bauffangflag;
            long retwert = 0;

            try
            {
                // Transfers Betrag from VonID to NachID in one transaction. Unlike
                // Buchung_Zahlung, the Auffang test here looks at the receiving account NachID.
                bAuffang = getInstance.IsAuffangKonto(NachID);
                bauffangflag = false;

                CU_DBAccess.getInstance.DBTAStart(out conn, out sqlCmd, out tran);
                try
                {
                    TRANS_ID = 0;

                    long bestflag = 0;
                    // TRANS_ID_appr is 10 for ZUE_Zweckueberweisung, Zweckumbuchung and
                    // Versetzung, and 0 for Verschiebung and any other type. Versetzung and
                    // Verschiebung raise bauffangflag when NachID is an Auffang account.
                    switch (btyp)
                    {
                        case BuchungTyp.ZUE_Zweckueberweisung:
                        case BuchungTyp.Zweckumbuchung:
                            bestflag = 10;
                            break;
                        case BuchungTyp.Versetzung:
                            if (bAuffang)
                            {
                                bauffangflag = true;
                            }
                            bestflag = 10;
                            break;
                        case BuchungTyp.Verschiebung:
                            if (bAuffang)
                            {
                                bauffangflag = true;
                            }
                            bestflag = 00;
                            break;
                        default:
                            break;
                    }

                    DBC_Trans transClass = new DBC_Trans("X", VonID);
                    transClass.USER_ID = CUser.getInstance.USER_ID;
                    transClass.TRANS_ID_appr = bestflag;
                    // In IsMKK mode a user ID of 0 is replaced by 1, so the transaction still
                    // records a user.
                    if (GVars.getInstance.IsMKK && transClass.USER_ID == 0)
                    {
                        transClass.USER_ID = 1;
                    }
                    TRANS_ID = transClass.Add();
                    if (TRANS_ID <= 0)
                    {
                        throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
                    }

                    long transID = TRANS_ID;
                    long sollID = 0;
                    long habenID = 0;
                    decimal betrag = Betrag;
                    // The booking date is the current time from CU_GV, not a value supplied by the
                    // caller.
                    DateTime bDatum = CU_GV.Now;

                    sollID = VonID;
                    habenID = NachID;

                    decimal sollAltSaldo = getKontoSaldo(sqlCmd, sollID);
                    decimal habenAltSaldo = getKontoSaldo(sqlCmd, habenID);

                    // Each type first takes the amount from VonID with B_Auszahlung and, only on
                    // success, pays it into NachID with B_Einzahlung. ZUE_Zweckueberweisung and
                    // Verschiebung add the amount to the giving account's AUF entry, and
                    // Versetzung and Verschiebung set the receiving account's AUF entry to it. Any
                    // other type moves nothing but still gets a booking row.
                    switch (btyp)
                    {
                        case BuchungTyp.ZUE_Zweckueberweisung:
                            if (B_Auszahlung(sqlCmd, btyp, sollID, transID, betrag, bDatum))
                            {
                                CBuloKonto.UpdateTechKonto(sqlCmd, sollID, AppHier.AUF, betrag, BuchungMode.Addieren);
                                if (this.B_Einzahlung(sqlCmd, btyp, habenID, transID, betrag, bDatum, "", "", ""))
                                {
                                }
                            }
                            break;
                        case BuchungTyp.Zweckumbuchung:
                            if (B_Auszahlung(sqlCmd, btyp, sollID, transID, betrag, bDatum))
                            {
                                if (this.B_Einzahlung(sqlCmd, btyp, habenID, transID, betrag, bDatum, "", "", ""))
                                {
                                }
                            }
                            break;
                        case BuchungTyp.Versetzung:
                            if (B_Auszahlung(sqlCmd, btyp, sollID, transID, betrag, bDatum))
                            {
                                if (this.B_Einzahlung(sqlCmd, btyp, habenID, transID, betrag, bDatum, "", "", ""))
                                {
                                    CBuloKonto.UpdateTechKonto(sqlCmd, habenID, AppHier.AUF, betrag, BuchungMode.Setzen);
                                }
                            }
                            break;
                        case BuchungTyp.Verschiebung:
                            if (B_Auszahlung(sqlCmd, btyp, sollID, transID, betrag, bDatum))
                            {
                                CBuloKonto.UpdateTechKonto(sqlCmd, sollID, AppHier.AUF, betrag, BuchungMode.Addieren);
                                if (this.B_Einzahlung(sqlCmd, btyp, habenID, transID, betrag, bDatum, "", "", ""))
                                {
                                    CBuloKonto.UpdateTechKonto(sqlCmd, habenID, AppHier.AUF, betrag, BuchungMode.Setzen);
                                }
                            }
                            break;
                        default:

                            break;
                    }

                    decimal sollNeuSaldo = getKontoSaldo(sqlCmd, sollID);
                    decimal habenNeuSaldo = getKontoSaldo(sqlCmd, habenID);

                    // The receiving account NachID goes into the sollKID position and VonID into
                    // habenKID, each with the old and new balance read from that account.
                    Buchung_Insert(sqlCmd, btyp, transID, habenID, habenAltSaldo, habenNeuSaldo, sollID, sollAltSaldo, sollNeuSaldo, betrag, bDatum, bauffangflag
                        , zweck, guid, "", "", "", "", "", "", "");

                    tran.Commit();
                    retwert = transID;
                }
                catch (Exception fe)
                {
                    throw new Exception(fe.Message);
                }
            }
            catch (Exception e)
            {
                if (tran != null)
                {
                    tran.Rollback();
                }
                CU_Logging.Log(U_LogType.Error, "Buchung_Uebertragen: ", e.Message, e.StackTrace);
                throw new Exception(e.Message);
            }
            finally
            {
                if (conn != null)
                {
                    CU_DBAccess.getInstance.DBClose(conn);
                }
            }

            return retwert;
        }
        //--------------------------------------------------------------------------------------------
        public static decimal getKontoSaldo(DbCommand sqlcmd, long kid)
        {
            try
            {
                // Reads SALDO for one account through the caller's command, connection and
                // transaction. The command text is overwritten, so callers set their own text
                // again afterwards. An unknown account gives 0 rather than an error.
                string cmdtxt = string.Format("SELECT {0} from {1} WHERE {2}={3}", DBDefKonto.SALDO, DBDefKonto.T_KONTEN, DBDefKonto.KONTO_ID, kid);
                sqlcmd.CommandText = cmdtxt;
                DataTable tKonto = CU_DBAccess.getInstance.DBCTRead(sqlcmd, sqlcmd.Connection, sqlcmd.Transaction);
                if (tKonto != null && tKonto.Rows.Count > 0)
                {
                    return Convert.ToDecimal(tKonto.Rows[0][DBDefKonto.SALDO]);
                }
                return 0.0M;
            }
            catch (Exception e)
            {
                // Errors are rethrown with a prefix and not logged here; the calling posting
                // method logs them.
                throw new Exception("getKontoSaldo: " + e.Message);
            }
        }
        //--------------------------------------------------------------------------------------------
        public static bool Buchung_TeilStorno(DbCommand sqlcmd, long new_TransID, long kontoID, long old_TransID, long old_BuchID, decimal betrag, bool todo)
        {
            try
            {
                string cmdtxt = string.Format("SELECT * from {0} WHERE {1}={2}", DBDefKonto.T_KONTEN, DBDefKonto.KONTO_ID, kontoID);
                DataTable tKonto = CU_DBAccess.getInstance.DBCTRead(cmdtxt, sqlcmd.Connection, sqlcmd.Transaction);
                if (tKonto != null && tKonto.Rows.Count > 0)
                {
                    // The row was read before the balance change and TeilStorno_KontoSaldo writes
                    // only to the database, so tKonto.Rows[0] still holds the old SALDO when it
                    // reaches TeilStorno_NTBerechnen.
                    TeilStorno_KontoSaldo(sqlcmd, tKonto.Rows[0], betrag, true);
                    TeilStorno_NTDelete(sqlcmd, old_TransID, kontoID, new_TransID);
                    TeilStorno_NTBerechnen(sqlcmd, tKonto.Rows[0]);
                    TeilStorno_Buchung(sqlcmd, old_BuchID, todo);
                    TeilStorno_ReportStorno(sqlcmd, old_TransID, kontoID);
                    return true;
                }
                else
                {
                    throw new Exception("Konto nicht gefunden");
                }
            }
            catch (Exception e)
            {
                // Prefixes nest through the helpers. Example: an amount above the balance surfaces
                // as "TeilStornoTS-Kontosaldo:Der Betrag überschreitet den Kontosaldo".
                throw new Exception("TeilStorno" + e.Message, e.InnerException);
            }
        }
        //--------------------------------------------------------------------------------------------
        public static bool TeilStorno_KontoSaldo(DbCommand sqlcmd, DataRow drKonto, decimal betrag, bool auszahlung)
        {
            try
            {
                // Computes the new balance from the row's SALDO and the absolute amount, then
                // writes it back for this KONTO_ID.
                long konto_ID = Convert.ToInt64(drKonto[DBDefKonto.KONTO_ID]);

                decimal iSaldo = Convert.ToDecimal(drKonto[DBDefKonto.SALDO]);
                decimal iSaldoNeu = iSaldo;
                decimal betragAbs = Math.Abs(betrag);

                // For an outflow the amount is subtracted, and it is refused only when the balance
                // is positive and smaller than the amount. Examples: balance 100 and betrag -30
                // gives 70, balance 50 and betrag 80 throws, and balance 0 with betrag 20 gives
                // -20 without a check. Otherwise the absolute amount is added.
                if (auszahlung)
                {
                    if (iSaldo > 0.0M && betragAbs > iSaldo)
                        throw new Exception("Der Betrag überschreitet den Kontosaldo");

                    betragAbs *= -1.0M;
                }

                iSaldoNeu += betragAbs;

                // write to DB
                string[] cParameters = { DBDefKonto.SALDO, DBDefKonto.ValidSince, DBDefKonto.ChangedBy };
                string cmdtxt = CU_DBAccess.getInstance.CreateUpdateCmdtxt(DBDefKonto.T_KONTEN, cParameters, DBDefKonto.KONTO_ID);
                sqlcmd.CommandText = cmdtxt;
                // Parameters are cleared because the shared command may still carry parameters
                // from an earlier step.
                sqlcmd.Parameters.Clear();

                // Parameters are added in column order with the KONTO_ID key last, matching the
                // generated update text.
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, DBDefKonto.SALDO, DbType.Decimal, iSaldoNeu);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, DBDefKonto.ValidSince, DbType.DateTime, CU_GV.Now);
                // ChangedBy records the current user's Windows login, and ValidSince records the
                // current time.
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, DBDefKonto.ChangedBy, DbType.String, CUser.getInstance.WinLogin);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, DBDefKonto.KONTO_ID, DbType.Int64, konto_ID);

                sqlcmd.ExecuteNonQuery();

                return true;

            }
            catch (Exception e)
            {
                throw new Exception("TS-Kontosaldo:" + e.Message, e.InnerException);
            }
        }
        //--------------------------------------------------------------------------------------------
        public static bool TeilStorno_Buchung(DbCommand sqlcmd, long buchID, bool todo)
        {
            try
            {
                sqlcmd.Parameters.Clear();
                string[] cParameters = { DBBuchung.Storniert, DBBuchung.ToDo };
                string cmdtxt = CU_DBAccess.getInstance.CreateUpdateCmdtxt(DBBuchung.T_BUCHUNGEN, cParameters, DBBuchung.BUCH_ID);
                sqlcmd.CommandText = cmdtxt;
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, DBBuchung.Storniert, DbType.Boolean, true);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, DBBuchung.ToDo, DbType.Boolean, todo);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, DBBuchung.BUCH_ID, DbType.Int64, buchID);
                sqlcmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                throw new Exception("TS-Buchung:" + e.Message, e.InnerException);
            }
        }
        //--------------------------------------------------------------------------------------------
        public static bool TeilStorno_ReportStorno(DbCommand sqlcmd, long transID, long kontoID)
        {
            try
            {
                sqlcmd.Parameters.Clear();
                // Marks report rows Storniert only where both TRANS_ID and KONTO_ID match, so rows
                // of the same transaction on other accounts are left as they are.
                string cmdtxt = CU_DBAccess.getInstance.CreateUpdateCmdtxt(DBReports.T_REPORTS, DBReports.Storniert, DBReports.TRANS_ID);
                cmdtxt += string.Format(" AND {0}", DBGet.GenPara(DBReports.KONTO_ID));
                sqlcmd.CommandText = cmdtxt;
                // Parameters follow the text order: the SET column, the key column, then the
                // appended KONTO_ID condition.
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, DBReports.Storniert, DbType.Boolean, true);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, DBReports.TRANS_ID, DbType.Int64, transID);
                CU_DBAccess.getInstance.CmdAddParameter(sqlcmd, DBReports.KONTO_ID, DbType.Int64, kontoID);
                sqlcmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                throw new Exception("TS-Report:" + e.Message, e.InnerException);
            }
        }
        //--------------------------------------------------------------------------------------------
        public static bool TeilStorno_NTDelete(DbCommand sqlcmd, long old_TransID, long kontoID, long new_TransID)
        {
            try
            {
                // get needed info for history
                string Command = string.Format("SELECT {0} from {1} WHERE {2}={3}", DBNachtraege.NACHTRAGS_ID, DBNachtraege.T_NACHTRAEGE, DBNachtraege.TRANS_ID, old_TransID);
                // Before deleting, one history entry per Nachtrag row selected by TRANS_ID is
                // written under the new transaction ID, with the current user and a fixed text.
                DataTable tNachtraege = CU_DBAccess.getInstance.DBCTRead(Command, sqlcmd.Connection, sqlcmd.Transaction);
                if (tNachtraege != null && tNachtraege.Rows.Count > 0)
                {
                    foreach (DataRow drNachtraege in tNachtraege.Rows)
                    {
                        long nachtrags_id = Convert.ToInt64(drNachtraege[DBNachtraege.NACHTRAGS_ID]);
                        CU_DBAccess.getInstance.DBCTWriteHistory(new_TransID, DBNachtraege.T_NACHTRAEGE
                            , nachtrags_id, CUser.getInstance.USER_ID, "Teilstorno Umbuchung", sqlcmd.Connection, sqlcmd.Transaction);
                    }
                }

                // delete Nachtrags-Buchung
                sqlcmd.Parameters.Clear();
                // Deletes this account's Nachtraege of the old transaction. The IDs are placed
                // directly into the text, so the cleared parameter list is not used.
                string cmdtxt = string.Format("delete from {0} where {1}={2} and {3}={4}", DBNachtraege.T_NACHTRAEGE, DBNachtraege.TRANS_ID, old_TransID, DBNachtraege.KONTO_ID, kontoID);
                sqlcmd.CommandText = cmdtxt;
                sqlcmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                throw new Exception("TS-NTDelete:" + e.Message, e.InnerException);
            }
        }
        //--------------------------------------------------------------------------------------------
        public static bool TeilStorno_NTBerechnen(DbCommand sqlcmd, DataRow konto)
        {
            try
            {
                // With a null row nothing is recomputed and false is returned. Otherwise the
                // recomputation is delegated to CCtrlImport with the caller's connection and
                // transaction.
                if (konto != null)
                {
                    // Berechnen NTs
                    CCtrlImport.getInstance.NachtragsSalden_Berechnen(sqlcmd.Connection, sqlcmd.Transaction, konto, true);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                throw new Exception("TS-NTBerechnen:" + e.Message, e.InnerException);
            }
        }
        //--------------------------------------------------------------------------------------------
        public static DataRow Buchung_ReadByTID(DbCommand sqlcmd, long transID)
        {
            DataRow retrow = null;

            try
            {
                // Returns the first booking row with this transaction ID, or null when none
                // exists. Parameters are cleared because the reused command may still carry some
                // from earlier steps.
                string Command = string.Format("SELECT * from {0} WHERE {1}={2}", DBBuchung.T_BUCHUNGEN, DBBuchung.TRANS_ID, transID);
                sqlcmd.CommandText = Command;
                sqlcmd.Parameters.Clear();
                DataTable bTable = CU_DBAccess.getInstance.DBCTRead(sqlcmd, sqlcmd.Connection, sqlcmd.Transaction);
                if (bTable != null && bTable.Rows.Count > 0)
                {
                    retrow = bTable.Rows[0];
                }
            }
            catch (Exception e)
            {
                throw new Exception("Buchung Read" + e.Message, e.InnerException);
            }

            return retrow;
        }
        //--------------------------------------------------------------------------------------------
        public static long Buchung_Insert(DbCommand sqlcmd, BuchungTyp btyp, long transID, long sollKID, decimal sollAlt, decimal sollNeu, long habenKID, decimal habenAlt, decimal habenNeu, decimal betrag, DateTime bDatum, bool todo, string zweck, string guid
            , string inhaber = "", string iban = "", string bic = "", string hkk_zweck = "", string hkk_inhaber = "", string hkk_iban = "", string hkk_bic = "")
        {
            try
            {
                long retbak = CBuloKonto.Buchung_Insert(sqlcmd, (int)btyp, transID, sollKID, sollAlt, sollNeu, habenKID, habenAlt, habenNeu, betrag, bDatum, todo, zweck, guid
                    , inhaber, iban, bic, hkk_zweck, hkk_inhaber, hkk_iban, hkk_bic);

                return retbak;
            }
            catch (Exception e)
            {
                throw new Exception("Buchung Write" + e.Message, e.InnerException);
            }
        }
        //--------------------------------------------------------------------------------------------
    }
}
