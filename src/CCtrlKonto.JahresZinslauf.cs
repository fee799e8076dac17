/*
 * Runs a year-end interest pass over each account in the ID list it reads. For each account it
 * writes the result and a tax notice row, then adds the result to per-GPV totals and tax splits,
 * which are later saved as interest accrual and report rows. JahresZinslauf controls the whole
 * order: permission and lock checks, timespan checks for each active GPV, setting the database
 * block, the account loop, the report writes, and releasing the block in finally. Any failure on a
 * single account aborts the whole run. The CALNORA methods render a stored tax notice as a PDF and
 * either store its bytes on the notice row or show it. GetPersonName joins an account to a person
 * to build a display name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;

using ZenmeVio;
using SCUser;
using SBUL_BusinessLogic;

namespace TelraRa
{
    public partial class CCtrlKonto : CCtrlReport
    {

        #region Zinsabruf
        #region Jahreszinslauf

        /// <summary>
        /// function for getting an aggregated Zinslauf from database
        /// </summary>
        /// <param name="appopt">
        /// application option id
        /// </param>
        /// <param name="start">
        /// start of period to be considered
        /// </param>
        /// <param name="ende">
        /// end of period to be considered
        /// </param>
        /// <param name="lsummen">
        /// List of Summmary
        /// </param>
        /// <param name="gesamt_vz">
        /// Dictionary of Summary NOT equity
        /// </param>
        /// <param name="gesamt_ek">
        /// Dictionary of Summary equity
        /// </param>
        /// <param name="mit_salden">
        /// zinslauf with balances
        /// </param>
        /// <returns>
        /// 1 if successful
        /// </returns>
        public int JahresZinslauf(Int64 appopt, DateTime start, DateTime ende, out List<C_Factors> lsummen, out Dictionary<string, C_Factors> gesamt_vz, out Dictionary<string, C_Factors> gesamt_ek, bool mit_salden = false)
        {
            // Becomes true only when this call set the database block itself. The finally block
            // therefore never releases a block held elsewhere, and a throw before the block is set
            // leaves it false.
            bool nDB_blocked = false;
            DataTable loDTKontoIDs = null;
            // The read and write counters are reset here so that the totals logged in finally
            // cover only this run.
            CU_DBAccess.getInstance.ResetCounters();
            Stopwatch watch = new Stopwatch();
            watch.Reset();
            watch.Start();
            // Holds the account count read from the database. Finally logs statistics only when
            // this count is above zero, so a run that fails before counting logs nothing.
            Int64 lonKonten = 0;
            DataTable dtAgst = null;
            DataTable dtSoli = null;
            DataTable dtKist = null;
            // Stays null for the whole run and is passed to every per-account interest
            // calculation.
            C_SWDebug swDebug = null;
            try
            {
                // Both guards throw before the block is set, so for these cases finally has
                // nothing to release.
                if (!CUser.getInstance.Allowed(appopt))
                    throw new Exception("keine Berechtigung");

                if (CU_DBBlock.GetBlock())
                    throw new Exception("Die Datenbank ist zur Zeit gesperrt");

                //check timetables for all gpv
                DataTable dtgpv = CBuLoStD.GetdtGPV(ReadMode.active_only);
                foreach (DataRow drgpv in dtgpv.Rows)
                {
                    // For every active GPV row, the period is cut into a timetable and each
                    // segment is checked by TestTimespanFactors before anything is written. A GPV
                    // whose timetable has fewer than two dates is not checked.
                    Int64 gpv_id = Convert.ToInt64(drgpv["GPV_ID"]);
                    List<DateTime> timetable = GetTimeTable(start, ende, gpv_id);
                    if (timetable.Count >= 2)
                    {
                        int iTimetableCnt;
                        // Every segment except the last ends one day before the next date.
                        // Example: the dates Jan 1, Jul 1 and Dec 31 give Jan 1 to Jun 30 in this
                        // loop and Jul 1 to Dec 31 after it. With exactly two dates the loop body
                        // never runs, and iTimetableCnt stays 0 for the final pair.
                        for (iTimetableCnt = 0; iTimetableCnt < timetable.Count - 2; iTimetableCnt++)
                        {
                            DateTime dt1 = timetable.ElementAt(iTimetableCnt);
                            DateTime dt2 = timetable.ElementAt(iTimetableCnt + 1);
                            CBuLoStD.TestTimespanFactors(dt1, dt2.AddDays(-1), gpv_id);
                        }
                        //last two loop
                        CBuLoStD.TestTimespanFactors(timetable.ElementAt(iTimetableCnt), timetable.ElementAt(iTimetableCnt + 1), gpv_id);
                    }
                }

                // The block is set only after the validation pass, so a failing timetable check
                // leaves the database unblocked.
                nDB_blocked = CU_DBBlock.SetBlock(true);

                // There are three per-GPV accumulators over the same period: accounts not flagged
                // as equity, accounts already flagged as equity, and accounts converted to equity
                // in this run. Each is indexed per account by the trimmed GPV text.
                gesamt_vz = CreateGPVStorage(start, ende);
                gesamt_ek = CreateGPVStorage(start, ende);
                Dictionary<string, C_Factors> gesamt_ek_jahraktuell = CreateGPVStorage(start, ende);
                // The split storages are built for the start year and indexed by GPV text. A key
                // missing from them throws inside the loop and aborts the run.
                Dictionary<string, C_SplitBLand> lhGPVBLSplit = CreateGPVBLSplitStorage(start.Year);
                Dictionary<string, C_SplitKonf> lhGPVKonfSplit = CreateGPVKonfSplitStorage(start.Year);
                Dictionary<string, C_SplitReligion> lhGPVReliSplit = CreateGPVReliSplitStorage(start.Year);
                lsummen = new List<C_Factors>();
                UpdateProgress(0, "Ermittle Konten für Jahreszinslauf");

                // A count of zero or less skips the whole loop and ends in the exception at the
                // bottom of the method.
                lonKonten = CBuloKonto.GetAnzahlAktiveKontenFuerZinslauf();
                // Progress runs from 0 up to the counted accounts. The percentage shown in the
                // loop is computed against this maximum.
                CU_ProgressParam prg = new CU_ProgressParam(0, (int)lonKonten, 0);
                CU_Logging.Log(U_LogType.Info, string.Format("Jahreszinslauf für {0} durchführen",ende.Year), string.Empty, string.Empty);

                //load tax settings
                dtAgst = DBGet.getAllfromTableWhereTxteqTxt("T_STEUERN", "TechName", "AGST");
                dtSoli = DBGet.getAllfromTableWhereTxteqTxt("T_STEUERN", "TechName", "SOLI");
                dtKist = DBGet.getAllfromTableWhereTxteqTxt("T_STEUERN", "TechName", "KIST");

                #region Konten-Loop
                if (lonKonten > 0)
                {
                    // The ID list comes from a separate query than the count, so the progress
                    // maximum and the number of loop passes come from two reads.
                    loDTKontoIDs = CBuloKonto.ReadKontoIDsZinslauf();

                    if (loDTKontoIDs != null)
                    {
                        // Anzahl progressbar
                        int refresh = prg.MaxVal / 200;
                        // mindestens 1
                        refresh = Math.Max(refresh, 1);
                        UpdateProgress(0, "Jahreszinslauf");

                        // Each account is loaded, calculated, written and accumulated in turn. Any
                        // failure is rethrown with a stage prefix and then with "Loop Konten: ",
                        // so the run stops at that account.
                        foreach (DataRow ldrKonto in loDTKontoIDs.Rows)
                        {
                            try
                            {
                                // progressbar aktualisieren
                                if ((prg.Current % refresh) == 0)
                                    UpdateProgress((prg.Current * 100 / prg.MaxVal), string.Empty);

                                // The counter is raised after the check. With 1000 accounts,
                                // refresh is 5, so updates fire when Current is 0, 5 and 10 and
                                // show 0, 0 and 1 percent because of integer division.
                                prg.Current++;

                                // load konto
                                Int64 lonKontoID = Convert.ToInt64(ldrKonto["KONTO_ID"]);
                                // The loaded account carries the Konto, Person and GPV rows used
                                // below. A null result throws "Konto konnte nicht gelesen werden".
                                CKonto lKonto = MU_LoadKonto(lonKontoID, dtAgst.Rows[0], dtSoli.Rows[0], dtKist.Rows[0], dtgpv);

                                if (lKonto != null)
                                {
                                    C_Factors lSumFactor;
                                    List<C_Factors> lINTVFactors;
                                    List<C_Factors> lBalVFactors_1;
                                    // With balances, the full Zinslauf runs; otherwise
                                    // Zinslauf_EinAus runs and receives mit_salden, which is false
                                    // on that branch. The interval and balance factor lists are
                                    // discarded and only the summed factors are used.
                                    if (mit_salden)
                                        lSumFactor = Zinslauf(lKonto, start, ende, out lINTVFactors, out lBalVFactors_1, false, false, swDebug, true, true);
                                    else
                                        lSumFactor = Zinslauf_EinAus(lKonto, start, ende, out lINTVFactors, out lBalVFactors_1, false, false, swDebug, mit_salden);

                                    if (lSumFactor != null)
                                    {
                                        // The account result is written with the run's TRANS_ID. A
                                        // false result is treated like missing sums and aborts the
                                        // run with the same message.
                                        bool bZinslaufOK = CBuloKonto.JahresZinslauf_DBWrite(lKonto, lSumFactor, ende, TRANS_ID);

                                        if (bZinslaufOK)
                                        {
                                            // Steuerbescheid Speichern

                                            try
                                            {
                                                // The notice covers January 1 of the end year
                                                // through ende and is dated ende.Date. The NSP flag
                                                // is read from the account's person row.
                                                DBC_Steuerbesch dbcstbesch = new DBC_Steuerbesch(lKonto.Konto_ID, TRANS_ID,
                                                    ende.Date, new DateTime(ende.Year, 1, 1), ende, false, Convert.ToBoolean(lKonto.Person["NSP"]),
                                                    lSumFactor, DateTime.Now, CUser.getInstance.WinLogin, 0, true);
                                                // The returned ID of the new notice row is what the
                                                // CALNORA step uses to attach the rendered document
                                                // to this notice.
                                                long ldonSteuerbeschId = dbcstbesch.DBInsert();
                                                // Only CALNORA also renders the notice as a PDF and
                                                // stores it on the new row.
                                                if (GVars.getInstance.IsCALNORA)
                                                {
                                                    CALNORA_AddReports_Steuerbesch(ldonSteuerbeschId);
                                                }
                                            }
                                            catch (Exception lex)
                                            {
                                                throw new Exception("SteuereBesch.: " + lex.Message, lex.InnerException);
                                            }


                                            // split AgSt 
                                            string lsGpvTxt = lKonto.GPVtxt.Trim();
                                            // Adds the account's AGST to the bucket for the
                                            // person's BLAND_ID under this GPV and counts the
                                            // account once. An unknown GPV text or BLAND_ID key
                                            // throws and ends the run.
                                            try
                                            {
                                                // Splits-Tracking Bundesland 
                                                lhGPVBLSplit[lsGpvTxt].Split[lKonto.Person["BLAND_ID"].ToString()] += lSumFactor.AGST;
                                                lhGPVBLSplit[lsGpvTxt].Anzahl++;
                                            }
                                            catch (Exception lex)
                                            {
                                                throw new Exception("Split auf AgSt: " + lex.Message, lex.InnerException);
                                            }

                                            // split KiSt Konfession
                                            try
                                            {
                                                // Church tax splits are kept only when feature 3000
                                                // is present. With UseKistam, the religion IDs valid
                                                // at the end date are used; otherwise the person's
                                                // two confession fields are used.
                                                if (CCustomerCtrl.getInstance.HasFeature(3000))
                                                {
                                                    //Kirchensteuerabzugsmerkmal
                                                    if (GVars.getInstance.UseKistam)
                                                    {
                                                        DateTime dReli = ende.Date;
                                                        // Zero means no religion. It stays zero when the
                                                        // person column is null or the person ID is zero or
                                                        // less.
                                                        Int64 onReligion1 = 0, onReligion2 = 0;
                                                        if (lKonto.Konto["PERSON_ID"] != DBNull.Value)
                                                        {
                                                            Int64 onPerson_ID = Convert.ToInt64(lKonto.Konto["PERSON_ID"]);
                                                            onReligion1 = (onPerson_ID > 0) ? GetReligionID(onPerson_ID, dReli) : 0;
                                                        }
                                                        if (lKonto.Konto["PERSON_ID2"] != DBNull.Value)
                                                        {
                                                            Int64 onPerson_ID2 = Convert.ToInt64(lKonto.Konto["PERSON_ID2"]);
                                                            onReligion2 = (onPerson_ID2 > 0) ? GetReligionID(onPerson_ID2, dReli) : 0;
                                                        }

                                                        // When the run produced separate church tax parts,
                                                        // KIST_1 goes to the first religion and KIST_2 to
                                                        // the second, and each bucket is rounded by K_Runde
                                                        // after the addition. Example: KIST_1 4.20 for
                                                        // religion 7 and KIST_2 1.80 for religion 9 add 4.20
                                                        // and 1.80 to those buckets. The account is counted
                                                        // once either way.
                                                        if ((lSumFactor.KIST_1 != 0) || (lSumFactor.KIST_2 != 0))
                                                        {
                                                            if ((onReligion1 > 0) || (onReligion2 > 0))
                                                            {
                                                                //Firstvalue
                                                                if (onReligion1 > 0) lhGPVReliSplit[lsGpvTxt].Split[onReligion1] = CU_DCF.K_Runde(lhGPVReliSplit[lsGpvTxt].Split[onReligion1] + lSumFactor.KIST_1);
                                                                //Secondvalue
                                                                if (onReligion2 > 0) lhGPVReliSplit[lsGpvTxt].Split[onReligion2] = CU_DCF.K_Runde(lhGPVReliSplit[lsGpvTxt].Split[onReligion2] + lSumFactor.KIST_2);
                                                                lhGPVReliSplit[lsGpvTxt].Anzahl++;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Without separate parts, the whole KIST goes to the
                                                            // first religion only. An account with no first
                                                            // religion is neither added nor counted.
                                                            if (onReligion1 > 0)
                                                            {
                                                                lhGPVReliSplit[lsGpvTxt].Split[onReligion1] = CU_DCF.K_Runde(lhGPVReliSplit[lsGpvTxt].Split[onReligion1] + lSumFactor.KIST);
                                                                lhGPVReliSplit[lsGpvTxt].Anzahl++;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Int64 lonKF1 = 0, lonKF2 = 0;
                                                        if (lKonto.Person["fkKONFESSION_ID_1"] != DBNull.Value)
                                                        {
                                                            // A confession slot is used only if IstKISTPflichtig
                                                            // accepts it; the second slot is checked by passing
                                                            // true.
                                                            if (IstKISTPflichtig(lKonto, false))
                                                            {
                                                                lonKF1 = Convert.ToInt64(lKonto.Person["fkKONFESSION_ID_1"]);
                                                            }
                                                        }
                                                        if (lKonto.Person["fkKONFESSION_ID_2"] != DBNull.Value)
                                                        {
                                                            if (IstKISTPflichtig(lKonto, true))
                                                            {
                                                                lonKF2 = Convert.ToInt64(lKonto.Person["fkKONFESSION_ID_2"]);
                                                            }
                                                        }

                                                        // Uses the same rule as the religion branch:
                                                        // separate parts go to each confession slot,
                                                        // otherwise the whole KIST goes to the first
                                                        // confession.
                                                        if ((lSumFactor.KIST_1 != 0) || (lSumFactor.KIST_2 != 0))
                                                        {
                                                            if ((lonKF1 > 0) || (lonKF2 > 0))
                                                            {
                                                                //Firstvalue
                                                                if (lonKF1 > 0) lhGPVKonfSplit[lsGpvTxt].Split[lonKF1] = CU_DCF.K_Runde(lhGPVKonfSplit[lsGpvTxt].Split[lonKF1] + lSumFactor.KIST_1);
                                                                //Secondvalue
                                                                if (lonKF2 > 0) lhGPVKonfSplit[lsGpvTxt].Split[lonKF2] = CU_DCF.K_Runde(lhGPVKonfSplit[lsGpvTxt].Split[lonKF2] + lSumFactor.KIST_2);
                                                                lhGPVKonfSplit[lsGpvTxt].Anzahl++;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (lonKF1 > 0)
                                                            {
                                                                lhGPVKonfSplit[lsGpvTxt].Split[lonKF1] = CU_DCF.K_Runde(lhGPVKonfSplit[lsGpvTxt].Split[lonKF1] + lSumFactor.KIST);
                                                                lhGPVKonfSplit[lsGpvTxt].Anzahl++;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception lex)
                                            {
                                                throw new Exception("Split auf Konfessionen: " + lex.Message, lex.InnerException);
                                            }

                                            bool bEigenkapital = false;
                                            try
                                            {
                                                // Every written account is added to lsummen. Its
                                                // Eigenkapital flag as loaded decides whether its
                                                // factors go to the non-equity total or the equity
                                                // total of its GPV.
                                                lsummen.Add(lSumFactor);

                                                //Factoren in Dictonary kopieren 
                                                bEigenkapital = Convert.ToBoolean(lKonto.Konto["Eigenkapital"]);
                                                if (!bEigenkapital)
                                                {
                                                    // After the C_Factors addition, Anzahl and both
                                                    // balances are added explicitly, so Anzahl counts
                                                    // accounts per GPV.
                                                    gesamt_vz[lsGpvTxt] += lSumFactor;
                                                    gesamt_vz[lsGpvTxt].Anzahl++;
                                                    gesamt_vz[lsGpvTxt].Kontosaldo_alt += lSumFactor.Kontosaldo_alt;
                                                    gesamt_vz[lsGpvTxt].Kontosaldo_neu += lSumFactor.Kontosaldo_neu;
                                                }
                                                else
                                                {
                                                    gesamt_ek[lsGpvTxt] += lSumFactor;
                                                    gesamt_ek[lsGpvTxt].Anzahl++;
                                                    gesamt_ek[lsGpvTxt].Kontosaldo_alt += lSumFactor.Kontosaldo_alt;
                                                    gesamt_ek[lsGpvTxt].Kontosaldo_neu += lSumFactor.Kontosaldo_neu;

                                                }
                                            }
                                            catch (Exception lex)
                                            {
                                                throw new Exception("Report-Summen: " + lex.Message, lex.InnerException);
                                            }
                                            #region Eigenkapital prüfen, im Konto eintragen
                                            // This block is the only place where an account can
                                            // change to equity. bEKactive and lnEKjahr stay false
                                            // and 0 unless conversion is enabled and the check
                                            // succeeds, and those values are what the account
                                            // update below receives.
                                            bool bEKactive = false;
                                            int lnEKjahr = 0;
                                            try
                                            {
                                                CCtrlImport lhImport = CCtrlImport.getInstance;
                                                // Conversion needs the import setting switched on
                                                // with a positive number of years. Only accounts not
                                                // yet flagged as equity are checked.
                                                if (lhImport.bEKWandlungZinslauf && lhImport.iEKWandlungJahre > 0)
                                                {
                                                    if (!bEigenkapital)
                                                    {
                                                        // The cutoff is the last second of the year that
                                                        // lies the configured number of years before the end
                                                        // year. Example: an end year of 2024 with 5 years
                                                        // gives 2019-12-31 23:59:59, and a GPV with its own
                                                        // 3 years moves it to 2021-12-31 23:59:59.
                                                        DateTime dtKontoBeendet = new DateTime(ende.Year - lhImport.iEKWandlungJahre, 12, 31, 23, 59, 59);
                                                        // GPV mit eigener, kürzerer Wandlungsdauer
                                                        if (lhImport.bEKWandlungGPV && lKonto.GPV != null && Convert.ToBoolean(lKonto.GPV["EKW_GPV"]))
                                                        {
                                                            int iEKWandlungGPVDauer = Convert.ToInt32(lKonto.GPV["EKW_GPV_Jahre"]);
                                                            // A GPV's own duration applies only when it is
                                                            // shorter than the global one.
                                                            if (iEKWandlungGPVDauer < lhImport.iEKWandlungJahre)
                                                            {
                                                                dtKontoBeendet = new DateTime(ende.Year - iEKWandlungGPVDauer, 12, 31, 23, 59, 59);
                                                            }
                                                        }

                                                        //Falls bereits ein Datum hinterlegt war, dieses verwenden
                                                        DateTime dtLetztInvest = DateTime.MinValue;
                                                        // A null DAT_LETZT_KUBU leaves MinValue as the last
                                                        // investment date. LETZTE_BUCH_VORL has no null
                                                        // check and is always parsed.
                                                        if (lKonto.Konto["DAT_LETZT_KUBU"] != DBNull.Value)
                                                        {
                                                            dtLetztInvest = Convert.ToDateTime(CU_GV.ParseDate(lKonto.Konto["DAT_LETZT_KUBU"].ToString()));
                                                        }
                                                        DateTime dtLettBuchLetzt = Convert.ToDateTime(CU_GV.ParseDate(lKonto.Konto["LETZTE_BUCH_VORL"].ToString()));
                                                        // CheckEigenkapital decides from the cutoff and the
                                                        // two dates whether the account becomes equity in
                                                        // this run.
                                                        bEKactive = CBuloKonto.CheckEigenkapital(dtKontoBeendet, dtLetztInvest, dtLettBuchLetzt);
                                                    }

                                                    //Eigenkapital setzen
                                                    if (bEKactive)
                                                    {
                                                        // A converted account was already added to gesamt_vz
                                                        // above, because its flag was still false at that
                                                        // point, so it is counted there as well as here. The
                                                        // interest and tax fields of this accumulated entry
                                                        // are cleared after each addition, so the "E" report
                                                        // rows carry counts and balances but zero interest
                                                        // and taxes.
                                                        gesamt_ek_jahraktuell[lsGpvTxt] += lSumFactor;
                                                        gesamt_ek_jahraktuell[lsGpvTxt].Anzahl++;
                                                        gesamt_ek_jahraktuell[lsGpvTxt].Kontosaldo_alt += lSumFactor.Kontosaldo_alt;
                                                        gesamt_ek_jahraktuell[lsGpvTxt].Kontosaldo_neu += lSumFactor.Kontosaldo_neu;

                                                        //Zins- und Steuerpositionen zurücksetzen
                                                        gesamt_ek_jahraktuell[lsGpvTxt].Zinsaufwand = 0;
                                                        gesamt_ek_jahraktuell[lsGpvTxt].zvZinsaufwand = 0;
                                                        gesamt_ek_jahraktuell[lsGpvTxt].Zinsgutschrift = 0;
                                                        gesamt_ek_jahraktuell[lsGpvTxt].AGST = 0;
                                                        gesamt_ek_jahraktuell[lsGpvTxt].AGST_G = 0;
                                                        gesamt_ek_jahraktuell[lsGpvTxt].SOLI = 0;
                                                        gesamt_ek_jahraktuell[lsGpvTxt].SOLI_G = 0;
                                                        gesamt_ek_jahraktuell[lsGpvTxt].KIST = 0;
                                                        gesamt_ek_jahraktuell[lsGpvTxt].KIST_1 = 0;
                                                        gesamt_ek_jahraktuell[lsGpvTxt].KIST_2 = 0;
                                                        gesamt_ek_jahraktuell[lsGpvTxt].KIST_G = 0;

                                                        // Only the in-memory Konto row is changed here. The
                                                        // stored account receives the same year and flag
                                                        // through UpdateKontoZinslauf, which runs for every
                                                        // account, converted or not.
                                                        lnEKjahr = ende.Year;
                                                        lKonto.Konto["Eigenkapital"] = true;
                                                        lKonto.Konto["Eigenkapital_Jahr"] = lnEKjahr;

                                                    }
                                                }

                                                //Konto_ID, Datum Zinslauf, Eigenkapital aktiv, Eigenkapital Jahr des Zinslaufs
                                                CBuloKonto.UpdateKontoZinslauf(lKonto.Konto_ID, ende, bEKactive, lnEKjahr);
                                            }
                                            catch (Exception lex)
                                            {
                                                throw new Exception("Aktualisieren Konto/Eigenkapital: " + lex.Message, lex.InnerException);
                                            }
                                            #endregion
                                        }//zinslauf ok
                                        else
                                        {
                                            // A false account write here and a null sum in the
                                            // next else both end the run with the same message.
                                            throw new Exception("Zinslauf keine Summen");
                                        }
                                    }//zinslauf process ok
                                    else
                                    {
                                        throw new Exception("Zinslauf keine Summen");
                                    }
                                }//if lKonto !=null
                                else
                                {
                                    throw new Exception("Konto konnte nicht gelesen werden");
                                }
                            }
                            catch (Exception lex)
                            {
                                throw new Exception("Loop Konten: " + lex.Message, lex.InnerException);
                            }
                        }//foreach Konto ID

                        // All accrual and report writes share one catch, which prefixes
                        // "WriteReport" and keeps only the message.
                        try
                        {
                            #region Zinsabrenzung

                            //genau vorher existente Zinsabgrenzung löschen
                            if (ZinsAbgrenzung_Check(ende.Year, ende.Month))
                            {
                                // Any accrual already stored for the year and month of ende is
                                // removed first, so repeating the run for the same date does not
                                // leave two sets. Only the non-equity totals are saved as accrual.
                                ZinsAbgrenzung_DeleteJahrMonat(ende.Year, ende.Month);
                            }

                            //Zinsabgrenzungszahlen Normalbestände
                            ZinsAbgrenzung_Save(gesamt_vz, ende);

                            #endregion

                            #region report

                            #region Konten-Loop Report saving
                            // There are three passes. Pass 0 writes the non-equity totals as "Z",
                            // pass 1 writes the equity totals as "Z" with the equity flag, and
                            // pass 2 writes the accounts converted in this run as "E" with the
                            // equity flag.
                            for (int cnt_r = 0; cnt_r < 3; cnt_r++)
                            {
                                Dictionary<string, C_Factors> lhgpv = null;
                                string sArt = "";
                                bool bEigenkapital = false;

                                //write Report from Factors
                                switch (cnt_r)
                                {
                                    case 0:
                                        {
                                            lhgpv = gesamt_vz;
                                            sArt = "Z";
                                            break;
                                        }
                                    case 1:
                                        {
                                            lhgpv = gesamt_ek;
                                            sArt = "Z";
                                            bEigenkapital = true;
                                            break;
                                        }
                                    case 2:
                                        {
                                            lhgpv = gesamt_ek_jahraktuell;
                                            sArt = "E";
                                            bEigenkapital = true;
                                            break;
                                        }
                                }
                                if (lhgpv != null)
                                {
                                    foreach (KeyValuePair<string, C_Factors> entry in lhgpv)
                                    {
                                        // A GPV with no accounts is written only when SaveNullRecs
                                        // is set.
                                        if ((entry.Value.Anzahl > 0) || (GVars.getInstance.SaveNullRecs))
                                        {
                                            DBC_Report dbcReport = new DBC_Report(sArt);
                                            dbcReport.TRANS_ID = TRANS_ID;
                                            // GPV_ID is resolved from the dictionary key, which is
                                            // the trimmed GPV text. It is also what links the
                                            // split rows below to this report.
                                            dbcReport.GPV_ID = CBuLoStD.GetGPVIDfromTechName(entry.Key);
                                            dbcReport.Jahr = ende.Year;
                                            dbcReport.Datum = ende.Date;
                                            dbcReport.Eigenkapital = bEigenkapital;
                                            dbcReport.Anzahl = entry.Value.Anzahl;
                                            dbcReport.Saldo_alt = entry.Value.Kontosaldo_alt;
                                            dbcReport.Saldo_neu = entry.Value.Kontosaldo_neu;
                                            dbcReport.Zinsaufwand = entry.Value.Zinsaufwand;
                                            dbcReport.zvZinsaufwand = entry.Value.zvZinsaufwand;
                                            // Taxes are stored as absolute values, so a negative
                                            // accumulated sum appears positive in the report.
                                            dbcReport.AGST = Math.Abs(entry.Value.AGST);
                                            dbcReport.SOLI = Math.Abs(entry.Value.SOLI);
                                            dbcReport.KIST = Math.Abs(entry.Value.KIST);
                                            dbcReport.Status = true;
                                            // Each report row is written as new, and its returned
                                            // ID is stamped on the matching split rows.
                                            long reportId = dbcReport.DBWrite(CU_Savemode.Save_anew);

                                            // Splits are attached only in pass 0, so the equity
                                            // totals never get Bundesland, religion or confession
                                            // rows. A GPV skipped by the count check above also
                                            // gets no split rows.
                                            if (!bEigenkapital)
                                            {
                                                //Split AgSt
                                                foreach (KeyValuePair<string, C_SplitBLand> entrySplitBL in lhGPVBLSplit)
                                                {
                                                    // Every split entry whose GPV_ID equals this
                                                    // report's GPV is linked to the report and written
                                                    // as a new row.
                                                    if (entrySplitBL.Value.GPV_ID == dbcReport.GPV_ID)
                                                    {
                                                        entrySplitBL.Value.REPORT_ID = reportId;
                                                        entrySplitBL.Value.DBWrite(CU_Savemode.Save_anew);
                                                    }
                                                }
                                                //Split KiSt
                                                if (CCustomerCtrl.getInstance.HasFeature(3000))
                                                {
                                                    // This uses the same feature and UseKistam choice as
                                                    // the account loop, so the split written is the one
                                                    // that was filled.
                                                    if (GVars.getInstance.UseKistam)
                                                    {
                                                        foreach (KeyValuePair<string, C_SplitReligion> entrySplitKF in lhGPVReliSplit)
                                                        {
                                                            if (entrySplitKF.Value.GPV_ID == dbcReport.GPV_ID)
                                                            {
                                                                entrySplitKF.Value.REPORT_ID = reportId;
                                                                entrySplitKF.Value.DBWrite(CU_Savemode.Save_anew);
                                                            }
                                                        }

                                                    }
                                                    else
                                                    {
                                                        foreach (KeyValuePair<string, C_SplitKonf> entrySplitKF in lhGPVKonfSplit)
                                                        {
                                                            if (entrySplitKF.Value.GPV_ID == dbcReport.GPV_ID)
                                                            {
                                                                entrySplitKF.Value.REPORT_ID = reportId;
                                                                entrySplitKF.Value.DBWrite(CU_Savemode.Save_anew);
                                                            }
                                                        }

                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            #endregion
                            #endregion report

                            // The end year is recorded both in memory and as a stored property,
                            // only after all reports are written.
                            CCtrlStatistik.getInstance.LetztesZinsKapJahr = ende.Year;
                            CU_Property.DBWriteProperty("R_LetztesZinsKapJahr", string.Empty, ende.Year, false);

                            watch.Stop();

                            // When enabled, LogExport is called for T_LOG and T_CHANGELOG with the
                            // CSV export path and a cutoff of now minus LogJahre years. Example:
                            // LogJahre 3 sets the cutoff three years before the current time.
                            if (CCtrlExport.getInstance.LogAutoDelete)
                            {
                                CCtrlExport cctrlexport = CCtrlExport.getInstance;
                                string lsExportPath = cctrlexport.PathExportCSV;
                                int lonLogJahre = cctrlexport.LogJahre;
                                DateTime dt = DateTime.Now.AddYears(-lonLogJahre);
                                cctrlexport.LogExport("T_LOG", dt, lsExportPath);
                                cctrlexport.LogExport("T_CHANGELOG", dt, lsExportPath);
                            }

                            // This is the only normal return; every other path ends in an
                            // exception.
                            return 1;//alles erfolgreich
                        }
                        catch (Exception lex)
                        {
                            throw new Exception("WriteReport\n" + lex.Message);
                        }
                    }
                    else
                    {
                        throw new Exception("DataTable mit KontoNrn ist null");
                    }
                }
                else
                {
                    // Reached when the account count is zero or less. The message lists the
                    // possible causes.
                    throw new Exception("\nFür das angegebene Jahr sind entweder keine Konten verfügbar \n" +
                                            "oder das Jahr wurde bereits abgeschlossen \n" +
                                            "oder das Jahr für diesen Zinslauf ist noch nicht erreicht.");
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Every failure is logged with its stack trace. Callers get a new exception
                // holding only the built-up message text, for example the run prefix followed by
                // "Loop Konten: " and a stage prefix.
                CU_Logging.Log(U_LogType.Crash, "JahresZinslauf", ex.Message, ex.StackTrace);
                throw new Exception("JahresZinslauf: \n" + ex.Message);
            }
            finally
            {
                watch.Stop();

                // Statistics are logged only when the account count was read and was positive.
                // Elapsed covers the run up to the stop just above.
                if (lonKonten > 0)
                {
                    //DB-Zugriffe
                    int lonReadCount = CU_DBAccess.getInstance.Reads;
                    int lonWriteCount = CU_DBAccess.getInstance.Writes;

                    CU_Logging.Log(U_LogType.Info, "JahresZinslauf gesamt", string.Format("Konten: {0} | Reads: {1} | Writes:{2} | Dauer: {3}",
                        lonKonten, lonReadCount, lonWriteCount, watch.Elapsed), string.Empty);
                }
                // The ID table's rows are cleared whether the run succeeded or failed.
                if ((loDTKontoIDs != null) && (loDTKontoIDs.Rows.Count > 0)) loDTKontoIDs.Clear();

                // The block is released only when this run set it, so a block held elsewhere stays
                // in place.
                if (nDB_blocked) CU_DBBlock.SetBlock(false);
            }
        }
        #endregion
        #endregion

        #region Steuerbescheid

        /// <summary>
        /// function to create report of Steuerbeschneid (full mode) for CALNORA client
        /// </summary>
        /// <param name="stbID">
        /// id of Steuerbescheid
        /// </param>
        /// <param name="sqlConn">
        /// sql connection
        /// </param>
        /// <param name="sqltrans">
        /// sql transaction
        /// </param>
        /// <returns>
        /// True if successful
        /// </returns>
        public bool CALNORA_AddReports_Steuerbesch(Int64 stbID,DbConnection sqlConn,DbTransaction sqltrans)
        {
            try
            {
                // The notice is reloaded by its ID and rendered, and the whole memory stream
                // becomes the stored document bytes.
                DBC_Steuerbesch dbcStbesch = new DBC_Steuerbesch(stbID);
                CU_PdfDoc lPdfdoc = CreateReport_Steuerbesch_PDFDoc(dbcStbesch);
                byte[] fileOrigBytes = lPdfdoc.MemStream.ToArray();

                // The command comes from the configured provider and is bound to the caller's
                // connection and transaction, so the update joins that transaction when one is
                // given.
                DbCommand sccomm = CU_DBAccess.getInstance.Provider.CreateCommand();
                sccomm.Connection = sqlConn;
                sccomm.Transaction = sqltrans;

                // Expands to an UPDATE of T_STEUERBESCH that sets Original_Doc and Original_Len on
                // the row whose STEUERBESCH_ID matches. The parameter names equal the column
                // names.
                sccomm.CommandText = string.Format("UPDATE {0} SET {1}=@{1},{2}=@{2} WHERE {3}=@{3}"
                                                    , "T_STEUERBESCH", "Original_Doc"
                                                    , "Original_Len", "STEUERBESCH_ID");

                CU_DBAccess.getInstance.CmdAddParameter(sccomm, "@Original_Doc", DbType.Binary, fileOrigBytes);
                // Original_Len is set to the byte count of the same array that is stored as the
                // document.
                CU_DBAccess.getInstance.CmdAddParameter(sccomm, "@Original_Len", DbType.Int32, fileOrigBytes.Length);
                CU_DBAccess.getInstance.CmdAddParameter(sccomm, "@STEUERBESCH_ID", DbType.Int64, stbID);

                // The affected row count is not checked, so true means only that no exception
                // occurred.
                sccomm.ExecuteNonQuery();
                return true;

            }
            catch (Exception ex)
            {
                // Failures are logged with the stack trace and rethrown carrying only the message.
                CU_Logging.Log(U_LogType.Crash, "CALNORA_AddReports_Steuerbesch", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
            finally
            {
                // The connection passed in is closed here only when no transaction was given, so a
                // caller's open transaction can still be committed.
                if (sqltrans == null) ZenmeVio.CU_DBAccess.getInstance.DBClose(sqlConn);
            }
        }

       /// <summary>
       /// function to create report of Steuerbescheid (full mode)
       /// </summary>
       /// <param name="stbID">
       /// id of Steuerbescheid
       /// </param>
       /// <returns>
       /// True if successful
       /// </returns>
        public bool CALNORA_AddReports_Steuerbesch(Int64 stbID)
        {
            try
            {
                // Renders the same way as the overload above, but storing is left to
                // DBUpdateSteuerBesch, whose result is returned. JahresZinslauf calls this form
                // right after inserting a notice.
                DBC_Steuerbesch dbcStbesch = new DBC_Steuerbesch(stbID);
                CU_PdfDoc lPdfdoc = CreateReport_Steuerbesch_PDFDoc(dbcStbesch);
                byte[] fileOrigBytes = lPdfdoc.MemStream.ToArray();
                return CU_DBAccess.getInstance.DBUpdateSteuerBesch(fileOrigBytes, stbID);
            }
            catch (Exception ex)
            {
                CU_Logging.Log(U_LogType.Crash, "CALNORA_AddReports_Steuerbesch", ex.Message, ex.StackTrace);
                throw new Exception(ex.Message);
            }
}

        

        /// <summary>
        /// Report Steuerbescheid
        /// </summary>
        /// <param name="steuerbesch_id"></param>
        /// <returns>0 wenn erfolgreich
        /// </returns>
        public int CALNORA_CreateReport_Steuerbesch(Int64 steuerbesch_id)
        {
            // With reports disabled, the method returns the success code without rendering
            // anything.
            if (this.DisableReports) return 0; //interface-Import-vermeidung

            try
            {
                // 0 means the PDF was created and passed to Report_SaveShow_PDF with this
                // instance's TRANS_ID; -1 means no document came back.
                CU_PdfDoc lPdfdoc = CALNORA_CreateReport_Steuerbesch_PDFDoc(steuerbesch_id);
                if (lPdfdoc != null)
                {
                    Report_SaveShow_PDF(lPdfdoc, true, TRANS_ID);
                    return 0; //alles erfolgreich
                }
                return -1;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);

            }
        }
        /// <summary>
        /// Report Steuerbescheid
        /// </summary>
        /// <param name="steuerbesch_id">
        /// id of Steuerbescheid</param>
        /// <returns>
        /// CU_PdfDoc
        /// </returns>
        public CU_PdfDoc CALNORA_CreateReport_Steuerbesch_PDFDoc(Int64 steuerbesch_id)
        {
            try
            {
                // Loads the notice by ID and passes it to the shared PDF builder. Exceptions are
                // rethrown with the message only.
                DBC_Steuerbesch dbcStbesch = new DBC_Steuerbesch(steuerbesch_id);

                return CreateReport_Steuerbesch_PDFDoc(dbcStbesch);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);

            }
        }
        #endregion


        #region internal functions

        /// <summary>
        /// sSpalte names the T_KONTEN column holding the person ID to join on. Both it and the
        /// account ID are placed directly into the SQL text.
        /// </summary>
        private string GetPersonName(Int64 iKontoID, string sSpalte)
        {
            try
            {
                // einlesen von tabelle person persönliche daten mit konto verknüpfung                   
                string lhSQLstr = string.Format("SELECT {0}.NAME,{0}.VORNAME FROM {1} INNER JOIN {0} ON {1}.{2}={0}.PERSON_ID WHERE ({1}.KONTO_ID={3})"
                    , "T_PERSONEN", "T_KONTEN", sSpalte, iKontoID);

                DataTable personTable = CU_DBAccess.getInstance.DBRead(lhSQLstr);

                // Only the first matching row is used; when there is no row, an empty string is
                // returned.
                if ((personTable != null) && (personTable.Rows.Count > 0))
                {
                    string lsName = "";
                    string lsVorname = "";

                    if (personTable.Rows[0]["NAME"] != DBNull.Value)
                    {
                        if (personTable.Rows[0]["NAME"].ToString().Trim().Length > 0)
                        {
                            lsName = personTable.Rows[0]["NAME"].ToString().Trim();
                        }
                    }
                    if (personTable.Rows[0]["VORNAME"] != DBNull.Value)
                    {
                        if (personTable.Rows[0]["VORNAME"].ToString().Trim().Length > 0)
                        {
                            lsVorname = personTable.Rows[0]["VORNAME"].ToString().Trim();
                        }
                    }
                    // Returns the first name, then the last name, each trimmed. A missing part
                    // leaves a leading or trailing space; for example, no first name gives a space
                    // before the last name.
                    return string.Format("{0} {1}", lsVorname, lsName);
                }
                return "";
            }
            catch (Exception lex)
            {
                throw new Exception(lex.Message, lex.InnerException);
            }
        }
        #endregion

    }
}
