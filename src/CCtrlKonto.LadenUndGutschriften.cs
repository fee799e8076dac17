/*
 * Loads one account (CKonto) from the database and computes the tax refunds on its supplement
 * postings. MU_LoadKonto and MU_InitKonto fill a fresh DataSet on the CKonto through one
 * DbDataAdapter: the account row, its supplement postings, one or two person rows, a product
 * variant row and, in MU_LoadKonto, the tax type rows. MU_LoadKonto throws as soon as something
 * required is missing, while MU_InitKonto fills each missing record with a new initialised row.
 * GutschriftenEvaluieren takes a loaded CKonto, reads its postings again and adds refund amounts
 * into the passed C_Factors. It also uses up the remaining allowance FFSB_neu and writes the rest
 * back to the person row. Every method opens and closes its own connection or read call, so
 * nothing stays open between calls.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Diagnostics;

using SBUL_BusinessLogic;
using ZenmeVio;
using SCUser;

namespace TelraRa
{
    public partial class CCtrlKonto : CCtrlReport
    {
        #region tblKONTO

        # region MU_LoadKonto
        /// <summary>
        /// Builds a fully populated CKonto for account kid or throws. The lookup runs in a fixed
        /// order: account, postings, first person, optional second person, product variant, then
        /// the AGST, SOLI and (with feature 3000) KIST tax rows. Each step runs only if the one
        /// before succeeded. The optional rows and dtGPV let a caller hand in data it already has,
        /// and then the matching query is not run. All tables go into konto.Dataset under the names
        /// tblKONTO, tblNACHTRAEGE, tblPERSON, tblPERSON2, tblGPV and tblAGST/tblSOLI/tblKIST.
        /// </summary>
        public CKonto MU_LoadKonto
        (
            long kid
            , DataRow drAGST = null
            , DataRow drSOLI = null
            , DataRow drKIST = null
            , DataTable dtGPV = null
        )
        {
            CKonto konto = new CKonto();
            // These locals hold the filled tables so that the later steps and the final field copy
            // can read the first row of each.
            DataTable dtKonto = null, dtNacht = null, dtPers = null, dtPers2 = null;
            DbDataAdapter daSel = null;
            DbConnection dbc = null;

            try
            {
                // The connection is opened inside try, so the finally block closes it on every
                // path, including the early throws and the normal return.
                dbc = CU_DBAccess.getInstance.DBOpen();

                daSel = CU_DBAccess.getInstance.Provider.CreateDataAdapter();

                konto.Dataset = new DataSet();

                // kid is formatted straight into the SQL text; for example kid 4711 gives "SELECT
                // * from T_KONTEN WHERE KONTO_ID=4711". The same pattern is used for every query
                // below.
                string sqlTxt = string.Format("SELECT * from {0} WHERE {1}={2}"
                    , "T_KONTEN", "KONTO_ID", kid);
                // Each query gets a new command on the same adapter and connection, and the result
                // is filled into a new table name in the shared DataSet.
                daSel.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                daSel.SelectCommand.Connection = dbc;
                daSel.SelectCommand.CommandText = sqlTxt;
                daSel.Fill(konto.Dataset, "tblKONTO");

                dtKonto = konto.Dataset.Tables["tblKONTO"];
                // Without an account row nothing else is loaded, and control goes to the
                // "Kontodaten nicht gefunden" exception at the end.
                if (dtKonto != null && dtKonto.Rows.Count > 0)
                {
                    // Postings are loaded oldest booking day first, with NACHTRAGS_ID breaking
                    // ties within a day. An account with zero postings is still accepted, and only
                    // a missing table leads to the "Nachtragsdaten" exception.
                    sqlTxt = string.Format("SELECT * from {0} where {1}={2} order by {3},{4}"
                        , "T_NACHTRAEGE", "KONTO_ID", kid, "BUCHUNGS_TAG", "NACHTRAGS_ID");
                    daSel.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                    daSel.SelectCommand.Connection = dbc;
                    daSel.SelectCommand.CommandText = sqlTxt;
                    daSel.Fill(konto.Dataset, "tblNACHTRAEGE");

                    dtNacht = konto.Dataset.Tables["tblNACHTRAEGE"];
                    if (dtNacht != null)
                    {
                        // PERSON_ID is converted without a DBNull check, so a null value there
                        // throws and ends up in the catch block. PERSON_ID2 is checked first and
                        // stays 0 when it is null.
                        long pid = Convert.ToInt64(dtKonto.Rows[0]["PERSON_ID"]);
                        long pid2 = 0;
                        if (System.DBNull.Value != dtKonto.Rows[0]["PERSON_ID2"])
                        {
                            pid2 = Convert.ToInt64(dtKonto.Rows[0]["PERSON_ID2"]);
                        }
                        // When pid is 0 or negative, or no person row comes back, the code falls
                        // out of these blocks to the "Personendaten nicht gefunden" throw below.
                        if (pid > 0)
                        {
                            sqlTxt = string.Format("SELECT * from {0} WHERE {1}={2}"
                                , "T_PERSONEN", "PERSON_ID", pid);
                            daSel.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                            daSel.SelectCommand.Connection = dbc;
                            daSel.SelectCommand.CommandText = sqlTxt;
                            daSel.Fill(konto.Dataset, "tblPERSON");
                            dtPers = konto.Dataset.Tables["tblPERSON"];
                            // The second person is optional. A pid2 of 0 or a missing row leaves
                            // dtPers2 null or empty, and konto.Person2 is then not set.
                            if (pid2 > 0)
                            {
                                sqlTxt = string.Format("SELECT * from {0} WHERE {1}={2}"
                                    , "T_PERSONEN", "PERSON_ID", pid2);
                                daSel.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                                daSel.SelectCommand.Connection = dbc;
                                daSel.SelectCommand.CommandText = sqlTxt;
                                daSel.Fill(konto.Dataset, "tblPERSON2");
                                dtPers2 = konto.Dataset.Tables["tblPERSON2"];
                            }
                            if (dtPers != null && dtPers.Rows.Count > 0)
                            {
                                // GPV is reset first, so the check after both branches sees null
                                // whenever no matching variant was found in either source.
                                konto.GPV = null;
                                // With no preloaded GPV table, the variant is read from T_GPV_STD
                                // using the account's GPV_ID. Unlike the other queries, this text
                                // is passed through CU_DBAccess.ToMariaDb before it runs.
                                if (dtGPV == null)
                                {
                                    // Produktvariante laden (über GPV-ID des Kontos)
                                    sqlTxt = string.Format("SELECT TOP 1 * FROM {0} WHERE {1}={2}"
                                        , "T_GPV_STD"
                                        , "GPV_ID", dtKonto.Rows[0]["GPV_ID"]);
                                    daSel.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                                    daSel.SelectCommand.Connection = dbc;
                                    daSel.SelectCommand.CommandText = CU_DBAccess.ToMariaDb(sqlTxt);
                                    daSel.Fill(konto.Dataset, "tblGPV");
                                    DataTable dtGPVtmp = konto.Dataset.Tables["tblGPV"];
                                    if (dtGPVtmp != null && dtGPVtmp.Rows.Count > 0)
                                    {
                                        konto.GPV = dtGPVtmp.Rows[0];
                                    }
                                }
                                else
                                {
                                    // With a preloaded table, the account's GPV_ID is matched
                                    // against each row's GPV_ID, and the first match wins. If
                                    // there is no match, GPV stays null and the "Produktvariante
                                    // nicht gefunden" exception follows.
                                    long lGPV = Convert.ToInt64(dtKonto.Rows[0]["GPV_ID"]);
                                    foreach ( DataRow drGPV in dtGPV.Rows)
                                    {
                                        if (lGPV == Convert.ToInt64(drGPV["GPV_ID"]))
                                        {
                                            konto.GPV = drGPV;
                                            break;
                                        }
                                    }
                                }

                                // Everything below runs only with a resolved product variant. The
                                // else branch throws instead.
                                if (konto.GPV != null)
                                {
                                    //Steuerarten für Gutschriftenberechnung laden
                                    string tableNameST = "tbl";
                                    // A passed drAGST is used as is. Otherwise the first T_STEUERN
                                    // row with TechName 'AGST' is taken, filled into the table
                                    // "tbl" + "AGST". The SOLI and KIST blocks below follow the
                                    // same pattern.
                                    if (drAGST == null)
                                    {
                                        sqlTxt = string.Format("SELECT * from {0} WHERE {1}='{2}'"
                                        , "T_STEUERN", "TechName", "AGST");
                                        daSel.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                                        daSel.SelectCommand.Connection = dbc;
                                        daSel.SelectCommand.CommandText = sqlTxt;
                                        daSel.Fill(konto.Dataset, tableNameST + "AGST");
                                        DataTable dtST = konto.Dataset.Tables[tableNameST + "AGST"];
                                        if (dtST != null && dtST.Rows.Count > 0)
                                        {
                                            konto.AGST = dtST.Rows[0];
                                        }
                                    }
                                    else
                                    {
                                        konto.AGST = drAGST;
                                    }
                                    // A missing AGST row is fatal here. SOLI is handled the same
                                    // way, and KIST is checked only when feature 3000 is on.
                                    if (konto.AGST == null)
                                    {
                                        throw new Exception("Stammdaten Steuerarten : keine Abgeltungssteuer angelegt");
                                    }
                                    if (drSOLI == null)
                                    {
                                        sqlTxt = string.Format("SELECT * from {0} WHERE {1}='{2}'"
                                        , "T_STEUERN", "TechName", "SOLI");
                                        daSel.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                                        daSel.SelectCommand.Connection = dbc;
                                        daSel.SelectCommand.CommandText = sqlTxt;
                                        daSel.Fill(konto.Dataset, tableNameST + "SOLI");
                                        DataTable dtST = konto.Dataset.Tables[tableNameST + "SOLI"];
                                        if (dtST != null && dtST.Rows.Count > 0)
                                        {
                                            konto.SOLI = dtST.Rows[0];
                                        }
                                    }
                                    else
                                    {
                                        konto.SOLI = drSOLI;
                                    }
                                    if (konto.SOLI == null)
                                    {
                                        throw new Exception("Stammdaten Steuerarten : kein Solidaritätszuschlag angelegt");
                                    }
                                    // Without feature 3000, the KIST row is neither loaded nor
                                    // required, and konto.KIST keeps whatever value a new CKonto
                                    // has.
                                    if (CCustomerCtrl.getInstance.HasFeature(3000))
                                    {
                                        if (drKIST == null)
                                        {
                                            sqlTxt = string.Format("SELECT * from {0} WHERE {1}='{2}'"
                                            , "T_STEUERN", "TechName", "KIST");
                                            daSel.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                                            daSel.SelectCommand.Connection = dbc;
                                            daSel.SelectCommand.CommandText = sqlTxt;
                                            daSel.Fill(konto.Dataset, tableNameST + "KIST");
                                            DataTable dtST = konto.Dataset.Tables[tableNameST + "KIST"];
                                            if (dtST != null && dtST.Rows.Count > 0)
                                            {
                                                konto.KIST = dtST.Rows[0];
                                            }
                                        }
                                        else
                                        {
                                            konto.KIST = drKIST;
                                        }
                                        if (konto.KIST == null)
                                        {
                                            throw new Exception("Stammdaten Steuerarten : keine Kirchensteuer angelegt");
                                        }
                                    }

                                    // From here on only the loaded rows are copied into the CKonto
                                    // fields. The row fields are set before the values derived
                                    // from them.
                                    konto.Konto = dtKonto.Rows[0];
                                    konto.Person = dtPers.Rows[0];
                                    if (dtPers2 != null && dtPers2.Rows.Count > 0)
                                    {
                                        konto.Person2 = dtPers2.Rows[0];
                                    }
                                    konto.Nachtraege = dtNacht;
                                    konto.Konto_ID = kid;
                                    konto.Person_ID = pid;
                                    konto.Person_ID2 = pid2;
                                    konto.GPV_ID = Convert.ToInt64(dtKonto.Rows[0]["GPV_ID"]);
                                    konto.KontoNr = dtKonto.Rows[0]["KONTONR"].ToString();
                                    // DAT_LETZT_KUBU is optional, so LetzteKuBu is assigned only
                                    // when the column is not DBNull. A null Notizen becomes an
                                    // empty string, while SALDO and StatusClosed are converted
                                    // without a null check.
                                    if (dtKonto.Rows[0]["DAT_LETZT_KUBU"] != System.DBNull.Value) { konto.LetzteKuBu = Convert.ToDateTime(dtKonto.Rows[0]["DAT_LETZT_KUBU"]); }
                                    konto.StatusClosed = Convert.ToBoolean(dtKonto.Rows[0]["StatusClosed"]);
                                    konto.GPVtxt = dtKonto.Rows[0]["GP_VARIANTE"].ToString();
                                    if (dtKonto.Rows[0]["Notizen"] != System.DBNull.Value)
                                    {
                                        konto.Notizen = dtKonto.Rows[0]["Notizen"].ToString();
                                    }
                                    else
                                    {
                                        konto.Notizen = string.Empty;
                                    }
                                    konto.KontoSaldo = Convert.ToDecimal(dtKonto.Rows[0]["SALDO"]);
                                    konto.Name = dtPers.Rows[0]["NAME"].ToString();
                                    konto.Vorname = dtPers.Rows[0]["VORNAME"].ToString();
                                    // When the separate street column has text, the address is
                                    // joined as street, a space, then house number and suffix with
                                    // no gap; for example "Lindenweg", "4", "b" gives "Lindenweg
                                    // 4b". Otherwise the combined STRASSE_NR column is used,
                                    // trimmed.
                                    if (dtPers.Rows[0]["Strasse"].ToString().Trim().Length > 0)
                                    {
                                        konto.Strasse = dtPers.Rows[0]["Strasse"].ToString().Trim() + " "
                                            + dtPers.Rows[0]["HausNr"].ToString().Trim()
                                            + dtPers.Rows[0]["HausNr_Zusatz"].ToString().Trim();
                                    }
                                    else
                                    {
                                        konto.Strasse = dtPers.Rows[0]["STRASSE_NR"].ToString().Trim();
                                    }
                                    // Ort is the postcode and town joined by a single space, for
                                    // example "12345 Musterstadt". DBNull values format as empty
                                    // text.
                                    konto.Ort = string.Format("{0} {1}", dtPers.Rows[0]["POSTLEITZAHL"], dtPers.Rows[0]["ORT"]);
                                    konto.PersonenNr = dtPers.Rows[0]["PERSONEN_NR"].ToString();

                                    // This is the only normal exit; every other path ends in one
                                    // of the exceptions below.
                                    return konto;
                                }
                                else
                                {
                                    throw new Exception("Produktvariante nicht gefunden");
                                }
                            }
                        }
                        // This is reached when pid is 0 or negative, or when no person row was
                        // found for it.
                        throw new Exception("Personendaten nicht gefunden");
                    }
                    else
                    {
                        throw new Exception("Nachtragsdaten nicht gefunden");
                    }
                }
                else
                {
                    throw new Exception("Kontodaten nicht gefunden");
                }
            }
            catch (Exception e)
            {
                // Every failure, including the "nicht gefunden" exceptions thrown above, is logged
                // with its message and stack trace. It is then rethrown as a new exception whose
                // message is prefixed with "CtrlKonto:" and a line break, and whose inner
                // exception is the caught exception's own InnerException.
                CU_Logging.Log(U_LogType.Fehler, "CtrlKonto", e.Message, e.StackTrace);
                throw new Exception("CtrlKonto:\r\n" + e.Message, e.InnerException);
            }
            finally
            {
                // The connection is closed whether the method returned or threw.
                CU_DBAccess.getInstance.DBClose(dbc);
            }
        }
        #endregion

        # region MU_InitKonto
        /// <summary>
        /// Prepares a CKonto for the given person, second person and account ids without requiring
        /// any of them to exist. Every table that comes back empty gets one new row, so callers can
        /// always read konto.Person, konto.Person2, konto.Konto and at least one posting row.
        /// Unlike MU_LoadKonto, it loads no tax rows, sets none of the scalar fields such as
        /// Konto_ID or Name, and does not set konto.GPV.
        /// </summary>
        public CKonto MU_InitKonto
        (
            long pid
            , long kid
            , long pid2
        )
        {
            CKonto konto = new CKonto();
            DbConnection dbc = null;
            try
            {
                dbc = CU_DBAccess.getInstance.DBOpen();
                DbDataAdapter daSel = CU_DBAccess.getInstance.Provider.CreateDataAdapter();

                konto.Dataset = new DataSet();

                string sqlTxt;

                sqlTxt = string.Format("SELECT * from {0} WHERE {1}={2}", "T_PERSONEN", "PERSON_ID", pid);
                daSel.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                daSel.SelectCommand.Connection = dbc;
                daSel.SelectCommand.CommandText = sqlTxt;
                daSel.Fill(konto.Dataset, "tblPERSON");
                // If no person matches pid, for example pid 0, a new row is created from the
                // table's schema, given defaults by DBC_Person.InitRow and added to tblPERSON. The
                // new row is added to the table, not only kept in konto.Person.
                if (konto.Dataset.Tables["tblPERSON"].Rows.Count == 0)
                {
                    konto.Person = konto.Dataset.Tables["tblPERSON"].NewRow();
                    DBC_Person.InitRow(konto.Person);
                    konto.Dataset.Tables["tblPERSON"].Rows.Add(konto.Person);
                }
                else
                {
                    konto.Person = konto.Dataset.Tables["tblPERSON"].Rows[0];
                }

                // The second person is handled the same way, so Person2 is always set here, even
                // when pid2 is 0.
                sqlTxt = string.Format("SELECT * from {0} WHERE {1}={2}", "T_PERSONEN", "PERSON_ID", pid2);
                daSel.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                daSel.SelectCommand.Connection = dbc;
                daSel.SelectCommand.CommandText = sqlTxt;
                daSel.Fill(konto.Dataset, "tblPERSON2");
                if (konto.Dataset.Tables["tblPERSON2"].Rows.Count == 0)
                {
                    konto.Person2 = konto.Dataset.Tables["tblPERSON2"].NewRow();
                    DBC_Person.InitRow(konto.Person2);
                    konto.Dataset.Tables["tblPERSON2"].Rows.Add(konto.Person2);
                }
                else
                {
                    konto.Person2 = konto.Dataset.Tables["tblPERSON2"].Rows[0];
                }

                sqlTxt = string.Format("SELECT * from {0} WHERE {1}={2}", "T_KONTEN", "KONTO_ID", kid);
                daSel.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                daSel.SelectCommand.Connection = dbc;
                daSel.SelectCommand.CommandText = sqlTxt;
                daSel.Fill(konto.Dataset, "tblKONTO");
                // A missing account row is likewise replaced by a new row given defaults by
                // DBC_Konto.InitRow.
                if (konto.Dataset.Tables["tblKONTO"].Rows.Count == 0)
                {
                    konto.Konto = konto.Dataset.Tables["tblKONTO"].NewRow();
                    DBC_Konto.InitRow(konto.Konto);
                    konto.Dataset.Tables["tblKONTO"].Rows.Add(konto.Konto);
                }
                else
                {
                    konto.Konto = konto.Dataset.Tables["tblKONTO"].Rows[0];
                }

                // Postings are read here without an ORDER BY, unlike in MU_LoadKonto.
                sqlTxt = string.Format("SELECT * from {0} WHERE {1}={2}", "T_NACHTRAEGE", "KONTO_ID", kid);
                daSel.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                daSel.SelectCommand.Connection = dbc;
                daSel.SelectCommand.CommandText = sqlTxt;
                daSel.Fill(konto.Dataset, "tblNACHTRAEGE");
                konto.Nachtraege = konto.Dataset.Tables["tblNACHTRAEGE"];
                // With no postings, one blank row is added without any InitRow call, so its
                // columns keep the schema defaults.
                if (konto.Nachtraege.Rows.Count == 0)
                {
                    konto.Nachtraege.Rows.Add(konto.Dataset.Tables["tblNACHTRAEGE"].NewRow());
                }

                // The variant query always uses GPV_ID 0. It only creates tblGPV with the
                // T_GPV_STD columns, and konto.GPV is not assigned.
                sqlTxt = string.Format("SELECT * from {0} WHERE {1}={2}", "T_GPV_STD", "GPV_ID", 0);
                daSel.SelectCommand = CU_DBAccess.getInstance.Provider.CreateCommand();
                daSel.SelectCommand.Connection = dbc;
                daSel.SelectCommand.CommandText = sqlTxt;
                daSel.Fill(konto.Dataset, "tblGPV");

                return konto;
            }
            catch (Exception e)
            {
                // The log entry gets e.Source instead of the stack trace used in MU_LoadKonto. The
                // rethrow follows the same pattern as there.
                CU_Logging.Log(U_LogType.Fehler, "CtrlKonto", e.Message, e.Source);
                throw new Exception("CtrlKonto:\r\n" + e.Message, e.InnerException);
            }
            finally
            {
                CU_DBAccess.getInstance.DBClose(dbc);
            }
        }
        #endregion

        #endregion
        #region Gutschriftenberechnung

        /// <summary>
        /// Computes the refunds AGST_G, SOLI_G and KIST_G for one account from its stored postings.
        /// It uses data.FFSB_neu as the allowance that is still available. It returns true only
        /// when feature 3100 is on and the account has at least one posting. Otherwise it returns
        /// false and leaves data and the person row untouched. It needs a CKonto with Person set,
        /// as MU_LoadKonto provides, and reads NVB, NSP, FSA and Steuer_IdNr from that row.
        /// </summary>
        public bool GutschriftenEvaluieren(CKonto konto, ref C_Factors data)
        {
            bool bOK = false;
            try
            {
                // With feature 3100 off, nothing is read and the method returns false.
                if (CCustomerCtrl.getInstance.HasFeature(3100))
                {
                    // Alle Nachträge eines Kontos holen
                    string command = string.Format("SELECT * from {0} where {1}={2} order by {3} desc, {4} desc"
                        , "T_NACHTRAEGE", "KONTO_ID", konto.Konto_ID, "BUCHUNGS_TAG", "NACHTRAGS_ID");
                    DataTable tblNachtraege = CU_DBAccess.getInstance.DBRead(command);
                    if (tblNachtraege != null && tblNachtraege.Rows.Count > 0)
                    {
                        // The three totals are reset only after postings were found, so for an
                        // account without postings the caller keeps its previous values.
                        data.AGST_G = 0.0M;
                        data.SOLI_G = 0.0M;
                        data.KIST_G = 0.0M;
                        // FFS_Rest is the working copy of the allowance. It shrinks as interest is
                        // matched day by day and is written back to data and the person row at the
                        // end.
                        decimal FFS_Rest = data.FFSB_neu;

                        // Auswerturg der Nachrägte inclusieve zeitlicher Einschsränkung
                        foreach (DataRow drNT in tblNachtraege.Rows)
                        {
                            // Each booking day is cut to its date in the in-memory table only.
                            // After that, all comparisons below work on whole days, so postings
                            // made at different times on the same day fall into one group.
                            drNT["BUCHUNGS_TAG"] = Convert.ToDateTime(drNT["BUCHUNGS_TAG"]).Date;
                        }

                        // tblAgst has the same columns but only the postings whose text code maps
                        // to AGST. Its rows set which days get evaluated, and they keep the
                        // newest-first order.
                        DataTable tblAgst = tblNachtraege.Clone();

                        foreach ( DataRow drR in tblNachtraege.Rows)
                        {
                            if (CBuLoStD.GetTechNameByNTTEXTZ(drR["NACHTRAGS_TEXTZ"].ToString()) == "AGST")
                                tblAgst.Rows.Add(drR.ItemArray);
                        }

                        // dRest is the cutoff date; AGST days before it are skipped entirely.
                        DateTime dRest = CCtrlStatistik.getInstance.Datum_DM2Euro;
                        // dNeu starts as the newest booking day of any posting. It keeps that
                        // value when no AGST day reaches the cutoff.
                        DateTime dNeu = Convert.ToDateTime(tblNachtraege.Rows[0]["BUCHUNGS_TAG"]).Date;   // initialisierung

                        DateTime? dVorher = null;
                        foreach(DataRow drR in tblAgst.Rows)
                        {
                            // Since tblAgst is sorted by day, several AGST postings on one day are
                            // next to each other. Comparing with the previous day is enough to
                            // handle each day once.
                            DateTime dNT = Convert.ToDateTime(drR["BUCHUNGS_TAG"]);
                            // Each booking day is evaluated once, even with several tax postings.
                            if (dVorher == dNT)
                            {
                                continue;
                            }
                            dVorher = dNT;
                            if (dNT >= dRest)        // Nachtragsdatum liegt nach dem Stichtag der DM-Euro-Umstellung
                            {
                                // drAkt collects every posting of that day, of any type, so that
                                // interest and all taxes of the same booking day are weighed
                                // together.
                                DataTable drAkt = tblNachtraege.Clone();
                                foreach (DataRow drR2 in tblNachtraege.Rows)
                                {
                                    if (Convert.ToDateTime(drR2["BUCHUNGS_TAG"]) == dNT)        // zum selben Nachtragszeitpunkt
                                    {
                                        drAkt.Rows.Add(drR2.ItemArray);
                                    }
                                }
                                // The day's own AGST posting always matches, so drAkt holds at
                                // least one row at this point.
                                if (drAkt.Rows.Count > 0)
                                {
                                    // dNeu takes each evaluated day. Going newest first, it ends
                                    // as the oldest day processed, or the day where the allowance
                                    // ran out, and its year becomes data.LastYear.
                                    dNeu = dNT;
                                    decimal c25 = 0.0M;
                                    decimal soli = 0.0M;
                                    decimal kist = 0.0M;
                                    decimal zins = 0.0M;
                                    foreach (DataRow drA in drAkt.Rows)
                                    {
                                        string tntech = CBuLoStD.GetTechNameByNTTEXTZ(drA["NACHTRAGS_TEXTZ"].ToString());
                                        // Amounts are taken as absolute values, so postings stored
                                        // as negative count the same as positive ones.
                                        decimal betrag = Math.Abs(Convert.ToDecimal(drA["NACHTRAGS_BETRAG"]));

                                        // With NVB or NSP set, the taxes of the day are summed and
                                        // interest is ignored, and the allowance is not checked.
                                        if (Convert.ToBoolean(konto.Person["NVB"])   ||     // nicht veranlagt -> Steuer ohne FS zurückholen
                                            Convert.ToBoolean(konto.Person["NSP"]))        //  kein Spender (=Verzicht) -steuer holen
                                        {
                                            zins = 0.0M;
                                            if (tntech == "AGST") c25 += betrag;
                                            else if (tntech == "SOLI") soli += betrag;
                                            else if (tntech == "KIST") kist += betrag;
                                        }
                                        else
                                        {
                                            // Otherwise, amounts are summed only when FSA is set,
                                            // a non-empty Steuer_IdNr exists and some allowance is
                                            // left. Once FFS_Rest reaches 0, later days add
                                            // nothing here.
                                            if ((Convert.ToBoolean(konto.Person["FSA"])) &&      // Antrag FrStellung ja
                                            (konto.Person["Steuer_IdNr"] != System.DBNull.Value) &&
                                            (konto.Person["Steuer_IdNr"].ToString().Length > 0) &&
                                            (FFS_Rest > 0.0M))
                                            {
                                                if (tntech == "ZINS")
                                                {
                                                    zins += betrag;
                                                }
                                                else if (tntech == "AGST")
                                                {
                                                    c25 += betrag;
                                                }
                                                else if (tntech == "SOLI")
                                                {
                                                    soli += betrag;
                                                }
                                                else if (tntech == "KIST")
                                                {
                                                    kist += betrag;
                                                }
                                            }
                                        }
                                    }   // end foreach
                                    // The day's sums are applied by the same person flags. NVB or
                                    // NSP refunds all taxes in full and leaves FFS_Rest unchanged.
                                    // FSA with a tax id goes through the allowance. A person with
                                    // none of these flags adds nothing.
                                    if (Convert.ToBoolean(konto.Person["NVB"]) || Convert.ToBoolean(konto.Person["NSP"]))
                                    {
                                        data.AGST_G += c25;
                                        data.SOLI_G += soli;
                                        data.KIST_G += kist;
                                    }
                                    else if (Convert.ToBoolean(konto.Person["FSA"]) &&
                                        konto.Person["Steuer_IdNr"] != System.DBNull.Value &&
                                        konto.Person["Steuer_IdNr"].ToString().Length > 0)
                                    {
                                        // If the day's interest fits into the remaining allowance,
                                        // it is subtracted and the full taxes of that day are
                                        // refunded. For example, with FFS_Rest 500 and interest
                                        // 200, FFS_Rest becomes 300.
                                        if (zins <= FFS_Rest)
                                        {
                                            FFS_Rest -= zins;
                                            data.AGST_G += c25;
                                            data.SOLI_G += soli;
                                            data.KIST_G += kist;
                                        }
                                        else
                                        {
                                            // If the interest exceeds the allowance, only the
                                            // share the allowance covers is refunded. For example,
                                            // FFS_Rest 100, interest 400 and AGST 100 give a
                                            // factor of 0.25, so AGST_G grows by 25.
                                            decimal faktor = 0.0M;
                                            // The factor is 0 when there is no interest. This
                                            // happens when FFS_Rest was already negative on entry:
                                            // the inner sums stay 0 and 0 is not <= a negative
                                            // rest.
                                            if (zins > 0.0M)
                                            {
                                                faktor = FFS_Rest / zins;
                                            }
                                            else
                                            { faktor = 0.0M; }

                                            data.AGST_G += c25 * faktor;
                                            data.SOLI_G += soli * faktor;
                                            data.KIST_G += kist * faktor;
                                            // The allowance is then used up, so it is set to zero.
                                            FFS_Rest = decimal.Zero;
                                            // This break leaves the loop over AGST days, so older
                                            // days are not evaluated after the allowance is
                                            // exhausted.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // The rest and the three totals are passed through CU_DCF.K_Runde with the
                        // global precision only once, after all days, so the partial factors above
                        // are not rounded in between.
                        FFS_Rest = CU_DCF.K_Runde(FFS_Rest, GVars.getInstance.Precision);
                        data.AGST_G = CU_DCF.K_Runde(data.AGST_G, GVars.getInstance.Precision);
                        data.SOLI_G = CU_DCF.K_Runde(data.SOLI_G, GVars.getInstance.Precision);
                        data.KIST_G = CU_DCF.K_Runde(data.KIST_G, GVars.getInstance.Precision);
                        data.LastYear = dNeu.Year;
                        data.FFSB_neu = FFS_Rest;
                        // The new rest is stored in the in-memory person row. This method does not
                        // write it to the database.
                        konto.Person["FFSB"] = FFS_Rest;
                        bOK = true;
                    }
                }
            }
            catch (Exception e)
            {
                CU_Logging.Log(U_LogType.Fehler, "Gutschriften", e.Message, e.StackTrace);
                // The rethrown exception carries only the prefixed message and no inner exception.
                // The details are kept only in the log entry above.
                throw new Exception("Gutschriften\n" + e.Message);
            }
            // This is false unless the whole evaluation ran. Exceptions do not reach this line,
            // because the catch block rethrows them.
            return bOK;
        }
        #endregion
    }
}
