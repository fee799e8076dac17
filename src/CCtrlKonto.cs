/*
 * Two jobs run here, both working across many accounts. JahresZinslaufGPV is the year-end interest
 * run. It first checks the factor timespans of every GPV. It then loads each active account of the
 * selected GPV and computes its factors. For each account it writes the result, a tax certificate
 * and the account update. It also adds the result to per-GPV totals and tax splits, and finally
 * stores those totals as report rows. MassenAufloesung closes every account number listed in a
 * DataTable under one new transaction and sums the prior balances per GPV_ID. A failing account is
 * recorded in a list and the loop goes on. The two MassenAuflsg_get helpers total count and
 * balance for such a list with one SQL query. Both runs use the TRANS_ID member. JahresZinslaufGPV
 * only reads it, while MassenAufloesung assigns it together with myReportMode.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System;
using SBUL_BusinessLogic;

namespace TelraRa
{
  public partial class CCtrlKonto : CCtrlReport
  {
    /// <summary>
    /// Returns 1 on success and otherwise throws. The first failing account aborts the whole run.
    /// gesamt_vz and gesamt_ek are keyed by the trimmed GPVtxt of an account. They split each
    /// account into the totals for non-equity or equity accounts, judged by the account's
    /// Eigenkapital flag as it was loaded. lsummen gets the factors of every processed account.
    /// mit_salden selects Zinslauf (true) or Zinslauf_EinAus (false) for the per-account
    /// calculation.
    /// </summary>
    public int JahresZinslaufGPV(string sSelectedGPV,
      long appopt,
      DateTime start,
      DateTime ende,
      out List<C_Factors> lsummen,
      out Dictionary<string, C_Factors> gesamt_vz,
      out Dictionary<string, C_Factors> gesamt_ek, 
      bool mit_salden = false)
    {
      // Declared outside the try so the finally block can clear the table whatever way the method
      // ends.
      System.Data.DataTable dtKontoIDs = null;
      // Resets the database read and write counters, so the summary logged in finally covers only
      // this run.
      ZenmeVio.CU_DBAccess.getInstance.ResetCounters();
      Stopwatch stopWatch = new Stopwatch();
      stopWatch.Reset();
      stopWatch.Start();
      long iAnzKonten = 0;

      try
      {
        // The permission check comes before any database work. A refusal goes through the outer
        // catch, which logs it and rethrows with the "JahresZinslauf" prefix.
        if (!SCUser.CUser.getInstance.Allowed(appopt)) throw new Exception("keine Berechtigung");

        var dtGPV = CBuLoStD.GetdtGPV(ReadMode.rmExec); //Alle GPV's

        foreach (System.Data.DataRow rGPV in dtGPV.Rows) //Für jeden GPV prüfen-> gibt es Zinsfaktoren für min 1 Tag im Jahr
        {
          var GPV_ID = Convert.ToInt64(rGPV["GPV_ID"]);
          // The span checks run for every GPV in the table, not only the selected one. A GPV whose
          // date list has fewer than two entries is not checked.
          var lFaktTage = GetTimeTable(start, ende, GPV_ID);
          int ctr1;
          if (lFaktTage.Count >= 2)
          {
            // Each pair of neighbouring dates is checked with the end moved back one day, except
            // the last pair, which uses its end date unchanged. Example: for [Jan 1, Jul 1, Dec
            // 31] the loop checks Jan 1–Jun 30, stops with ctr1 = 1, and the call below checks Jul
            // 1–Dec 31. With exactly two entries the loop does not run and ctr1 stays 0.
            for (ctr1 = 0; ctr1 < lFaktTage.Count - 2; ctr1++)
            {
              var zsp_von = lFaktTage[ctr1];
              var zsp_bis = lFaktTage[ctr1 + 1].AddDays(-1); //nur den Tag vor dem nächsten Tag abprüfen
              CBuLoStD.TestTimespanFactors(zsp_von, zsp_bis, GPV_ID);
            }

            //letzter Test ist mit den letzten 2 Einträgen gemacht
            CBuLoStD.TestTimespanFactors(lFaktTage[ctr1], lFaktTage[ctr1 + 1], GPV_ID);
          }
        }

        // Totals for the same years and GPVs are kept three times. Non-equity and equity accounts
        // go to the two out dictionaries, and accounts turned into equity during this run go to
        // gesamt_leer. Only gesamt_leer is reported with mode "E".
        gesamt_vz = CreateGPVStorage(start, ende);
        gesamt_ek = CreateGPVStorage(start, ende);
        var gesamt_leer = CreateGPVStorage(start, ende);
        // The per-GPV splits collect the capital gains tax by state (BLAND_ID) and the church tax
        // by religion or by confession. They are written to the database only together with the
        // non-equity reports.
        Dictionary<string, C_SplitBLand> gesamt_BSplit = CreateGPVBLSplitStorage(start.Year);
        Dictionary<string, C_SplitKonf> gesamt_KoSplit = CreateGPVKonfSplitStorage(start.Year);
        Dictionary<string, C_SplitReligion> gesamt_ReSplit = CreateGPVReliSplitStorage(start.Year);


        lsummen = new List<C_Factors>();
        UpdateProgress(0, "Ermittle Konten für Jahreszinslauf");
        // A count of zero skips the whole run and throws the "no accounts" message in the else
        // branch at the end.
        iAnzKonten = CBuloKonto.GetAnzahlAktiveKontenFuerZinslaufGPV(sSelectedGPV);
        ZenmeVio.CU_ProgressParam pparam = new ZenmeVio.CU_ProgressParam(0, (int)iAnzKonten, 0);
        ZenmeVio.CU_Logging.Log(ZenmeVio.U_LogType.Info, $"Jahreszinslauf für {ende.Year} durchführen", string.Empty, string.Empty);

        // The three tax rows are read once, and their first rows are passed to every account load.
        // If a query returns no row, Rows[0] throws and the run is aborted by the per-account
        // catch.
        var dtAGST = ZenmeVio.DBGet.getAllfromTableWhereTxteqTxt("T_STEUERN", "TechName", "AGST");
        var dtSOLI = ZenmeVio.DBGet.getAllfromTableWhereTxteqTxt("T_STEUERN", "TechName", "SOLI");
        var dtKIST = ZenmeVio.DBGet.getAllfromTableWhereTxteqTxt("T_STEUERN", "TechName", "KIST");
        if (iAnzKonten > 0)
        {
          dtKontoIDs = CBuloKonto.ReadKontoIDsZinslaufGPV(sSelectedGPV);
          ZenmeVio.C_SWDebug swDebug = null;
          if (dtKontoIDs != null)
          {
            //Feedback bei Prograssbar: alle 0,5 % wird der Counter raufgezählt bevor die Progress-Bar weiter wandert
            int TrackCounter_Progress = pparam.MaxVal / 200;
            // Math.Max keeps the step at least 1, so the modulo below never divides by zero.
            // Example: 1000 accounts give a step of 5, so the bar moves every 5th account, while
            // 150 accounts give 150 / 200 = 0, which is raised to 1.
            TrackCounter_Progress = Math.Max(TrackCounter_Progress, 1);
            UpdateProgress(0, $"Jahreszinslauf nach GPV");
            foreach (System.Data.DataRow rAccount in dtKontoIDs.Rows)
            {
              try
              {
                // The percentage is taken before Current is increased, so the first update reports
                // 0. Integer division rounds it down.
                if (pparam.Current % TrackCounter_Progress == 0)
                {
                  UpdateProgress(pparam.Current * 100 / pparam.MaxVal);
                }
                pparam.Current++;

                var KontoID = Convert.ToInt64(rAccount["KONTO_ID"]);
                // The account is loaded with the shared tax rows and the GPV table, so those are
                // not read again per account.
                CKonto tCK = MU_LoadKonto(KontoID, dtAGST.Rows[0], dtSOLI.Rows[0], dtKIST.Rows[0], dtGPV);
                if (tCK != null)
                {
                  C_Factors tFaktoren;
                  // The lists of daily rates returned through out are not used here; only the
                  // summed factors go on.
                  if (mit_salden)
                  {
                    tFaktoren = Zinslauf(tCK, start, ende, out List<C_Factors> tlTages_Zinssaetze, out List<C_Factors> tDaysArray, false, false, swDebug, true, true);

                  }
                  else
                  {
                    tFaktoren = Zinslauf_EinAus(tCK, start, ende, out List<C_Factors> tlTages_Zinssaetze, out List<C_Factors> tDaysArray, false, false, swDebug, mit_salden);
                  }

                  // Both missing factors and a false result from JahresZinslauf_DBWrite end in the
                  // "Zinslauf keine Summen" exception and abort the run. Everything below runs
                  // only after the account's interest result is stored.
                  if (tFaktoren != null && CBuloKonto.JahresZinslauf_DBWrite(tCK, tFaktoren, ende, TRANS_ID))
                  {
                    #region SteuerBesch

                    try
                    {
                      // The certificate covers January 1 of the end year up to ende. It carries
                      // the person's NSP flag, the factors, the current time and the Windows login
                      // of the user.
                      var DBCSB = new DBC_Steuerbesch(tCK.Konto_ID, TRANS_ID, ende.Date,
                          new DateTime(ende.Year, 1, 1), ende, false,
                          Convert.ToBoolean(tCK.Person["NSP"]),
                          tFaktoren,
                          DateTime.Now,
                          SCUser.CUser.getInstance.WinLogin);
                      var SteuerBesch_ID = DBCSB.DBInsert();
                      // In MKK mode the new certificate ID is also passed on to add its reports.
                      if (GVars.getInstance.IsMKK) MKK_AddReports_Steuerbesch(SteuerBesch_ID);
                      #endregion
                    }
                    catch (Exception ex) { throw new Exception("SteuereBesch.: " + ex.Message, ex.InnerException); }

                    // The trimmed GPV text is the key into every storage dictionary. A text with
                    // no entry makes the indexers throw KeyNotFoundException, which each block
                    // wraps with its own prefix.
                    string _sGPVtxt = tCK.GPVtxt.Trim();
                    try
                    {
                      // The account's capital gains tax is added to the bucket of the person's
                      // state. The split's count rises once per account, whatever the tax amount
                      // is.
                      gesamt_BSplit[_sGPVtxt].Split[tCK.Person["BLAND_ID"].ToString()] += tFaktoren.AGST;
                      gesamt_BSplit[_sGPVtxt].Anzahl++;
                    }
                    catch (Exception ex) { throw new Exception("Split auf AgSt: " + ex.Message, ex.InnerException); }

                    try
                    {
                      //KIST Verteilung auf Konfessionen
                      if (SCUser.CCustomerCtrl.getInstance.HasFeature(3000))
                      {
                        if (GVars.getInstance.UseKistam)
                        {
                          DateTime ffStichtg = ende.Date;
                          long iReliID_Person1 = 0;
                          long iReliID_Person2 = 0;
                          long iPersonID = 0;

                          // PERSON_ID and PERSON_ID2 are read separately. A null or non-positive
                          // ID leaves that person's religion at 0, and 0 means "no religion".
                          if (tCK.Konto["PERSON_ID"] != DBNull.Value)
                          {
                            iPersonID = Convert.ToInt64(tCK.Konto["PERSON_ID"]);
                            if (iPersonID > 0)
                            {
                              iReliID_Person1 = GetReligionID(iPersonID, ffStichtg);
                            }
                          }
                          if (tCK.Konto["PERSON_ID2"] != DBNull.Value)
                          {
                            iPersonID = Convert.ToInt64(tCK.Konto["PERSON_ID2"]);
                            if (iPersonID > 0)
                            {
                              iReliID_Person2 = GetReligionID(iPersonID, ffStichtg);
                            }
                          }
                          // When the factors carry a per-person church tax, each share goes to its
                          // own person's religion and the split is counted once per account.
                          // Example: KIST_1 = 12.50, KIST_2 = 0, religion 1 = 5 and religion 2 = 0
                          // give bucket 5 + 12.50 and a count of +1. If both persons share a
                          // religion, both shares land in the same bucket.
                          if (tFaktoren.KIST_1 != 0 || tFaktoren.KIST_2 != 0)
                          {
                            if (iReliID_Person1 > 0 || iReliID_Person2 > 0) //MUSS mindestens eine Person RELKEY haben um einzusteigen....sonst sind wir wirklich konfessionslos. Dann ists aber eh 0 und die if-klammer wird zu
                            {
                              if (iReliID_Person1 > 0)
                              {
                                // K_Runde is applied to the running total after every addition,
                                // not once at the end.
                                gesamt_ReSplit[_sGPVtxt].Split[iReliID_Person1] = ZenmeVio.CU_DCF.K_Runde(gesamt_ReSplit[_sGPVtxt].Split[iReliID_Person1] + tFaktoren.KIST_1);
                              }
                              if (iReliID_Person2 > 0)
                              {
                                gesamt_ReSplit[_sGPVtxt].Split[iReliID_Person2] = ZenmeVio.CU_DCF.K_Runde(gesamt_ReSplit[_sGPVtxt].Split[iReliID_Person2] + tFaktoren.KIST_2);
                              }
                              gesamt_ReSplit[_sGPVtxt].Anzahl++;
                            }

                          }
                          else if (iReliID_Person1 > 0)
                          {
                            gesamt_ReSplit[_sGPVtxt].Split[iReliID_Person1] = ZenmeVio.CU_DCF.K_Runde(gesamt_ReSplit[_sGPVtxt].Split[iReliID_Person1] + tFaktoren.KIST);
                            gesamt_ReSplit[_sGPVtxt].Anzahl++;
                          }
                        }
                        else
                        {
                          // Without KISTAM, a confession counts only if the person is liable to
                          // church tax. IstKISTPflichtig is asked with false for person 1 and true
                          // for person 2.
                          long iKonfID_1 = 0;
                          long iKonfID_2 = 0;

                          if (tCK.Person["fkKONFESSION_ID_1"] != DBNull.Value && IstKISTPflichtig(tCK, false))
                          {
                            iKonfID_1 = Convert.ToInt64(tCK.Person["fkKONFESSION_ID_1"]); //Person 1 = P1; zweiter Partner ist P2 
                          }
                          if (tCK.Person["fkKONFESSION_ID_2"] != DBNull.Value && IstKISTPflichtig(tCK, true))
                          {
                            iKonfID_2 = Convert.ToInt64(tCK.Person["fkKONFESSION_ID_2"]);
                          }

                          if (tFaktoren.KIST_1 != 0 || tFaktoren.KIST_2 != 0)
                          {
                            if (iKonfID_1 > 0 || iKonfID_2 > 0)
                            {
                              if (iKonfID_1 > 0)
                              {
                                gesamt_KoSplit[_sGPVtxt].Split[iKonfID_1] = ZenmeVio.CU_DCF.K_Runde(gesamt_KoSplit[_sGPVtxt].Split[iKonfID_1] + tFaktoren.KIST_1);
                              }
                              if (iKonfID_2 > 0)
                              {
                                gesamt_KoSplit[_sGPVtxt].Split[iKonfID_2] = ZenmeVio.CU_DCF.K_Runde(gesamt_KoSplit[_sGPVtxt].Split[iKonfID_2] + tFaktoren.KIST_2);
                              }
                              gesamt_KoSplit[_sGPVtxt].Anzahl++;
                            }
                          }
                          else if (iKonfID_1 > 0)
                          {
                            gesamt_KoSplit[_sGPVtxt].Split[iKonfID_1] = ZenmeVio.CU_DCF.K_Runde(gesamt_KoSplit[_sGPVtxt].Split[iKonfID_1] + tFaktoren.KIST);
                            gesamt_KoSplit[_sGPVtxt].Anzahl++;
                          }
                        }
                      }
                    }
                    catch (Exception ex) { throw new Exception("Split auf Konfessionen: " + ex.Message, ex.InnerException); }

                    // The flag is read from the account as loaded. An account turned into equity
                    // further down is therefore still counted in gesamt_vz for this year.
                    bool isEKKonto = false;
                    try
                    {
                      lsummen.Add(tFaktoren);
                      isEKKonto = Convert.ToBoolean(tCK.Konto["Eigenkapital"]);
                      if (!isEKKonto) //no EK Konto
                      {
                        // After the factors are added to the GPV's total, the count and both
                        // balances are raised explicitly.
                        gesamt_vz[_sGPVtxt] += tFaktoren;
                        gesamt_vz[_sGPVtxt].Anzahl++;
                        gesamt_vz[_sGPVtxt].Kontosaldo_alt += tFaktoren.Kontosaldo_alt;
                        gesamt_vz[_sGPVtxt].Kontosaldo_neu += tFaktoren.Kontosaldo_neu;
                      }
                      else //EK-Konto
                      {
                        gesamt_ek[_sGPVtxt] += tFaktoren;
                        gesamt_ek[_sGPVtxt].Anzahl++;
                        gesamt_ek[_sGPVtxt].Kontosaldo_alt += tFaktoren.Kontosaldo_alt;
                        gesamt_ek[_sGPVtxt].Kontosaldo_neu += tFaktoren.Kontosaldo_neu;
                      }

                    }
                    catch (Exception ex) { throw new Exception("Report-Summen: " + ex.Message, ex.InnerException); }

                    try 
                    {
                      // Konto auf Eigenkapital 
                      bool EigkapOK = false;
                      int iEigkJahr = 0;
                      // The equity conversion settings come from the shared CCtrlImport instance.
                      CCtrlImport tCCI = global::TelraRa.CCtrlImport.getInstance;
                      // Conversion is checked only when it is enabled with a positive number of
                      // years, and only for accounts that are not equity yet.
                      if (tCCI.bEKWandlungZinslauf && tCCI.iEKWandlungJahre > 0) //wenn anhand des Jahres wredlt wird ODER anhand des Jahres und dann auch noch anhand der GPV
                      {
                        if (!isEKKonto)
                        {
                          // The cutoff is December 31, 23:59:59 of ende.Year minus the configured
                          // years. Example: ende in 2023 with 30 years gives 1993-12-31 23:59:59.
                          DateTime dtKG_Date = new DateTime((ende.Year - tCCI.iEKWandlungJahre), 12, 31, 23, 59, 59);
                          // The GPV's own year count replaces the global one only if the GPV has
                          // it enabled and it is smaller. Example: 10 GPV years against 30 global
                          // ones moves the 2023 cutoff to 2013-12-31 23:59:59.
                          if (tCCI.bEKWandlungGPV && tCK.GPV != null) //auch die GPV Jahresanzahl wird als Grundlage zur Wandlung herangezogen
                          {
                            if (Convert.ToBoolean(tCK.GPV["EKW_GPV"]))
                            {
                              int ekw_gpv = Convert.ToInt32(tCK.GPV["EKW_GPV_Jahre"]);
                              if (ekw_gpv < tCCI.iEKWandlungJahre)
                              {
                                dtKG_Date = new DateTime((ende.Year - ekw_gpv), 12, 31, 23, 59, 59);
                              }
                            }
                          }

                          DateTime dtLBVOK;
                          // With no DAT_LETZT_KUBU value the date stays DateTime.MinValue.
                          // LETZTE_BUCH_VORL below is parsed without a null check.
                          DateTime dtLKG = new DateTime();
                          if (tCK.Konto["DAT_LETZT_KUBU"] != DBNull.Value)
                          {
                            dtLKG = Convert.ToDateTime(ZenmeVio.CU_GV.ParseDate(tCK.Konto["DAT_LETZT_KUBU"].ToString()));
                          }
                          dtLBVOK = Convert.ToDateTime(ZenmeVio.CU_GV.ParseDate(tCK.Konto["LETZTE_BUCH_VORL"].ToString()));

                          EigkapOK = SBUL_BusinessLogic.CBuloKonto.CheckEigenkapital(dtKG_Date, dtLKG, dtLBVOK);
                        }
                        // Eigenkapital erstellen wenn gefordert...
                        // Eigenkapital-Jahr wird immer in die T_KONTEN geschrieben. Die Flag Eigenkapital nur auf wahr, wenn die jahresbasoerte Anbindung zutrifft

                        // nie ein Konto als EK markieren, welches vorher schon EK war
                        if (EigkapOK)
                        {
                          // The converted account adds its count and balances to gesamt_leer.
                          // Every interest and tax field of that total is set back to 0 after each
                          // addition, so the "E" report carries only counts and balances.
                          gesamt_leer[_sGPVtxt] += tFaktoren;
                          gesamt_leer[_sGPVtxt].Anzahl++;
                          gesamt_leer[_sGPVtxt].Kontosaldo_alt += tFaktoren.Kontosaldo_alt;
                          gesamt_leer[_sGPVtxt].Kontosaldo_neu += tFaktoren.Kontosaldo_neu;
                          gesamt_leer[_sGPVtxt].Zinsaufwand = 0;
                          gesamt_leer[_sGPVtxt].zvZinsaufwand = 0;
                          gesamt_leer[_sGPVtxt].Zinsgutschrift = 0;
                          gesamt_leer[_sGPVtxt].AGST = 0;
                          gesamt_leer[_sGPVtxt].AGST_G = 0;
                          gesamt_leer[_sGPVtxt].SOLI = 0;
                          gesamt_leer[_sGPVtxt].SOLI_G = 0;
                          gesamt_leer[_sGPVtxt].KIST = 0;
                          gesamt_leer[_sGPVtxt].KIST_1 = 0;
                          gesamt_leer[_sGPVtxt].KIST_2 = 0;
                          gesamt_leer[_sGPVtxt].KIST_G = 0;

                          // Only the in-memory account row is marked here. When there is no
                          // conversion, iEigkJahr stays 0.
                          iEigkJahr = ende.Year;
                          tCK.Konto["Eigenkapital"] = true;
                          tCK.Konto["Eigenkapital_Jahr"] = iEigkJahr;
                        }
                      }

                      // Runs for every account whose result was written, whether it was converted
                      // or not. It passes the conversion flag and the year, which is 0 when there
                      // is no conversion.
                      CBuloKonto.UpdateKontoZinslauf(tCK.Konto_ID, ende, EigkapOK, iEigkJahr); //wird immer gesavt

                    }
                    catch (Exception ex) { throw new Exception("Aktualisieren Konto/Eigenkapital: " + ex.Message, ex.InnerException); }
                  }
                  else
                  {
                    throw new Exception("Zinslauf keine Summen");
                  }
                }
                else
                {
                  throw new Exception("Konto konnte nicht gelesen werden");
                }
              }
              catch (Exception ex) { throw new Exception("Loop Konten: " + ex.Message, ex.InnerException); }
            } //foreach

            //write Reports
            try
            {
              //Die Zinsabgrenzungsbuchungen werden vor dem Report-Speichern geschrieben

              //Feb 2022: Beim Bilanzieren nur eine ZABU pro GPV/Monat erlaubt ...ansonsten stimmt die Anzahl bei Ertrag/Aufwand nicht zusammen 

              if (ZinsAbgrenzung_Check(ende.Year, ende.Month))
              {
                // When the check finds existing accrual postings for this year and month, they are
                // deleted per GPV first, so each GPV keeps only one per month. The accruals are
                // always saved before any report row.
                ZinsAbgrenzung_DeleteGPVJahrMonat(gesamt_vz, ende.Year, ende.Month);
              }
              ZinsAbgrenzung_Save(gesamt_vz, ende);

              // Three passes, one per collection: 0 writes non-equity totals as "Z", 1 writes
              // equity totals as "Z" flagged as equity, and 2 writes the converted accounts as "E"
              // flagged as equity. The tax splits are attached only in pass 0.
              for (int ga=0;ga<3;ga++)
              {
                Dictionary<string, C_Factors> gesamt = null;
                var repMode = "";
                var bIsEKReport = false;
                if (ga==0)
                {
                  gesamt = gesamt_vz;
                  repMode = "Z";
                }
                else if (ga==1)
                {
                  gesamt = gesamt_ek;
                  repMode = "Z";
                  bIsEKReport = true;
                }
                else if (ga==2)
                {
                  gesamt = gesamt_leer;
                  repMode = "E";
                  bIsEKReport = true;
                } 
                if (gesamt!=null)
                {
                  //gesamt_vz in den REPORT_VORL-Table schreiben -> Ausgabe erfolgt über die ReportEngine
                  foreach (var report in gesamt)
                  {
                    // Empty totals are skipped unless SaveNullRecs asks for zero rows as well.
                    if (report.Value.Anzahl > 0 || GVars.getInstance.SaveNullRecs)
                    {
                      var dbcr = new DBC_Report(repMode);
                      dbcr.TRANS_ID = TRANS_ID;
                      // The dictionary key (the GPV text) is turned back into a GPV_ID. The split
                      // entries are matched on this ID.
                      dbcr.GPV_ID = CBuLoStD.GetGPVIDfromTechName(report.Key);
                      dbcr.Jahr = ende.Year;
                      dbcr.Datum = ende.Date;
                      dbcr.Eigenkapital = bIsEKReport;
                      dbcr.Anzahl = report.Value.Anzahl;
                      dbcr.Saldo_alt = report.Value.Kontosaldo_alt;
                      dbcr.Saldo_neu = report.Value.Kontosaldo_neu;
                      dbcr.Zinsaufwand = report.Value.Zinsaufwand;
                      dbcr.zvZinsaufwand = report.Value.zvZinsaufwand;
                      // The taxes are stored as absolute values, so a negative total is written as
                      // positive.
                      dbcr.AGST = Math.Abs(report.Value.AGST);
                      dbcr.SOLI = Math.Abs(report.Value.SOLI);
                      dbcr.KIST = Math.Abs(report.Value.KIST);
                      dbcr.Status = false;
                      long report_id = dbcr.DBWrite();

                      //Steuerinfos in jeden Report schreiben 
                      if (!bIsEKReport)
                      {
                        // Every split entry with the report's GPV_ID gets the new REPORT_ID and is
                        // written, linking the tax splits to this report row.
                        foreach (var Licht in gesamt_BSplit)
                        {
                          if (Licht.Value.GPV_ID == dbcr.GPV_ID)
                          {
                            Licht.Value.REPORT_ID = report_id;
                            Licht.Value.DBWrite();
                          }
                        }

                        {//SCOPE
                          // The church tax split follows the same feature and KISTAM choice used
                          // when it was filled, so only the filled kind is written.
                          if (SCUser.CCustomerCtrl.getInstance.HasFeature(3000))
                          {
                            if (GVars.getInstance.UseKistam)
                            {
                              foreach (var Licht in gesamt_ReSplit)
                              {
                                if (Licht.Value.GPV_ID == dbcr.GPV_ID)
                                {
                                  Licht.Value.REPORT_ID = report_id;
                                  Licht.Value.DBWrite();
                                }
                              }
                            }
                            else
                            {
                              foreach (var Licht in gesamt_KoSplit)
                              {
                                if (Licht.Value.GPV_ID == dbcr.GPV_ID)
                                {
                                  Licht.Value.REPORT_ID = report_id;
                                  Licht.Value.DBWrite();
                                }
                              }
                            }
                          }
                        }//SCOPE
                      }
                    } //if (report.Value.Anzahl > 0 ||
                  } //(var report in gesamt)
                }
              } //Schleife - GPV-Collections

              stopWatch.Stop();
              // The only normal return, reached after all three collections are written.
              return 1;
            }
            catch (Exception ex) { throw new Exception("WriteReport\n" + ex.Message); }
          }
          else
          {
            throw new Exception("DataTable mit KontoNrn ist null");
          }
        }
        else
        {
          // A count of zero lands here, before any account is touched.
          throw new Exception("\nFür das angegebene Jahr sind entweder keine Konten verfügbar\noder das Jahr wurde bereits abgeschlossen\noder das Jahr für diesen Zinslauf ist noch nicht erreicht.\n");
        }
      }
      catch (Exception ex)
      {
        // Every failure is logged once here and rethrown with the method name. The messages of the
        // nested wrappers build up, for example "JahresZinslauf\nLoop Konten: Split auf AgSt: …".
        ZenmeVio.CU_Logging.Log(ZenmeVio.U_LogType.Error, "JahresZinslauf", ex.Message, ex.StackTrace);
        throw new Exception($"JahresZinslauf\n{ex.Message}");
      }
      finally
      {
        // The summary with account count, reads, writes and duration is logged on success and on
        // failure alike, and the ID table is cleared.
        stopWatch.Stop();
        var Reads = ZenmeVio.CU_DBAccess.getInstance.Reads;
        var Writes = ZenmeVio.CU_DBAccess.getInstance.Writes;

        ZenmeVio.CU_Logging.Log(ZenmeVio.U_LogType.Info, $"JahresZinslauf gesamt", $"Konten: {iAnzKonten} | Reads: {Reads} | Writes:{Writes} | Dauer: {stopWatch.Elapsed}", string.Empty);
        if (dtKontoIDs != null && dtKontoIDs.Rows.Count > 0)
          dtKontoIDs.Clear();
      }
    }

    /// <summary>
    /// Legt für jeden GPV einen leeren Summen-Eintrag an (Hauptkonto Kapital je nach Eigenkapital)
    /// </summary>
    /// <returns>Summen je GPV_ID</returns>
    public Dictionary<long, C_GPVSum> CreateGPVSummen(bool forEK, System.Data.DataTable dtGPV=null)
    {
      try
      {

        // Returns one empty total per GPV_ID, with TechName, Name and main capital account filled
        // in. MassenAufloesung uses these as its accumulators.
        var storage = new Dictionary<long, C_GPVSum>();
        System.Data.DataTable _dtGPV = null;
        // A caller may pass a GPV table it already has. Otherwise the table is read fresh.
        if (dtGPV != null)
          _dtGPV =dtGPV;
        else
          _dtGPV = CBuLoStD.GetdtGPV(ReadMode.rmExec);

        if (_dtGPV!=null && _dtGPV.Rows.Count > 0)
        {
          foreach (System.Data.DataRow row in _dtGPV.Rows)
          {
            var key = Convert.ToInt64(row["GPV_ID"]);
            // A GPV_ID that appears twice makes Add throw. The catch logs it and rethrows as
            // "CreateGPVSummen".
            storage.Add(key, new C_GPVSum());
            //Initialize           
            storage[key].GPV_ID = key;
            storage[key].TechName = row["TechName"].ToString();
            storage[key].Name = row["Name"].ToString();
            // Non-equity totals take the account from HK_Kapital_Z and equity totals take it from
            // HK_Kapital_NZ.
            if (!forEK)
              storage[key].HK_Kapital = row["HK_Kapital_Z"].ToString();
            else
              storage[key].HK_Kapital = row["HK_Kapital_NZ"].ToString();
          }
        }
        // If there are no GPV rows, the dictionary is empty, and later lookups by GPV_ID throw.
        return storage;
      }
      catch (Exception ex) { ZenmeVio.CU_Logging.Log(ZenmeVio.U_LogType.Error, "CreateGPVSummen", ex.Message, ex.Source); throw new Exception("CreateGPVSummen\r\n" + ex.Message); }
    }

    /// <summary>
    /// Liefert anhand der übergebenen DataTable die Summen aller in der DataTable enthaltenen Kontonummern, unabhängig vom Konto-Status
    /// </summary>
    /// <returns>C_GPVSum</returns>
    public C_GPVSum MassenAuflsg_getGesamt(System.Data.DataTable data)
    {
      try
      {

        // An empty or null table returns a result with zero count and zero balance.
        var result = new C_GPVSum();
        if (data != null && data.Rows.Count > 0)
        {
          //WHERE col1 == IN ('K1','K2','K3')
          System.Text.StringBuilder SQLIn = new System.Text.StringBuilder();

          // Only the first column is used. Blank entries are skipped, values are trimmed and
          // single quotes doubled before being quoted into the IN list.
          for (int ctr = 0; ctr < data.Rows.Count; ctr++)
          {
            System.Data.DataRow r = data.Rows[ctr];
            if (r[0].ToString().Trim().Length > 0)
            {
              SQLIn.Append(string.Format("'{0}',", r[0].ToString().Trim().Replace("'", "''")));
            }
          }
          string _sqlData = SQLIn.ToString();
          // Removes the trailing comma. If every row was blank, the string is empty, Substring
          // throws, and the catch logs it and rethrows.
          _sqlData = _sqlData.Substring(0, _sqlData.Length - 1);

          // Counts and sums all matching accounts whatever their status, for comparison with the
          // closed-only totals below.
          var _sCmd = string.Format("SELECT COUNT({0}) AS Anzahl, SUM({1}) AS Summe FROM {2} WHERE {3} IN ({4})", "KONTO_ID", "SALDO", "T_KONTEN", "KONTONR", _sqlData);
          var dtSum = ZenmeVio.CU_DBAccess.getInstance.DBRead(_sCmd);
          if (dtSum != null && dtSum.Rows.Count > 0)
          {
            // With no match, SUM gives null and Saldo stays 0, while COUNT gives 0.
            if (dtSum.Rows[0][0] != DBNull.Value && dtSum.Rows[0][0].ToString().Length > 0)
              result.Anzahl = Convert.ToInt32(dtSum.Rows[0][0]);
            if (dtSum.Rows[0][1] != DBNull.Value && dtSum.Rows[0][1].ToString().Length > 0)
              result.Saldo = Convert.ToDecimal(dtSum.Rows[0][1]);
          }
        }
        return result;
      }
      catch (Exception ex) { ZenmeVio.CU_Logging.Log(ZenmeVio.U_LogType.Error, "MassenAuflsg_Gesamt", ex.Message, ex.Source); throw new Exception("MassenAuflsg_Gesamt\r\n" + ex.Message); }
    }

    /// <summary>
    /// Liefert anhand der übergebenen DataTable die Summen aller in der DataTable enthaltenen Kontonummern, wenn sie den Status geschlossen haben
    /// </summary>
    /// <returns>C_GPVSum</returns>
    public C_GPVSum MassenAuflsg_getAufgeloest(System.Data.DataTable data)
    {
      try
      {

        // Same list building and empty-input handling as MassenAuflsg_getGesamt.
        var result = new C_GPVSum();
        if (data != null && data.Rows.Count > 0)
        {
          //WHERE col1 == IN ('K1','K2','K3')
          System.Text.StringBuilder SQLIn = new System.Text.StringBuilder();

          for (int ctr = 0; ctr < data.Rows.Count; ctr++)
          {
            System.Data.DataRow r = data.Rows[ctr];
            if (r[0].ToString().Trim().Length > 0)
            {
              SQLIn.Append(string.Format("'{0}',", r[0].ToString().Trim().Replace("'", "''")));
            }
          }
          string _sqlData = SQLIn.ToString();
          _sqlData = _sqlData.Substring(0, _sqlData.Length - 1);

          var _sCmd = string.Format("SELECT COUNT({0}) AS Anzahl, SUM({1}) AS Summe FROM {2} WHERE {3} IN ({4})", "KONTO_ID", "SALDO", "T_KONTEN", "KONTONR", _sqlData);
          // Adds a parameterised filter so only accounts whose status column equals true are
          // counted.
          _sCmd += string.Format(" AND {0}", ZenmeVio.DBGet.GenPara("StatusClosed", "=", null));
          var cmd = ZenmeVio.CU_DBAccess.getInstance.Provider.CreateCommand();
          cmd.CommandText = _sCmd;
          // The parameter is bound as a boolean true, and the command is run through DBRead like
          // the plain query.
          ZenmeVio.CU_DBAccess.getInstance.CmdAddParameter(cmd, "StatusClosed", System.Data.DbType.Boolean, true);
          var dtSum = ZenmeVio.CU_DBAccess.getInstance.DBRead(cmd);
          if (dtSum != null && dtSum.Rows.Count > 0)
          {
            if (dtSum.Rows[0][0] != DBNull.Value && dtSum.Rows[0][0].ToString().Length > 0)
              result.Anzahl = Convert.ToInt32(dtSum.Rows[0][0]);
            if (dtSum.Rows[0][1] != DBNull.Value && dtSum.Rows[0][1].ToString().Length > 0)
              result.Saldo = Convert.ToDecimal(dtSum.Rows[0][1]);
          }
        }
        return result;
      }
      catch (Exception ex) { ZenmeVio.CU_Logging.Log(ZenmeVio.U_LogType.Error, "MassenAuflsg_Aufgeloeste", ex.Message, ex.Source); throw new Exception("MassenAuflsg_getAufgeloeste\r\n" + ex.Message); }
    }

      /// <summary>
      /// Closes each account number in the first column of dt for today's date, under one new
      /// transaction. Failures of a single account are collected in fehler as "number;message" and
      /// do not stop the loop. Only the checks and the setup before the loop throw to the caller.
      /// </summary>
      public void MassenAufloesung(long appopt, System.Data.DataTable dt,
      out Dictionary<long, C_GPVSum> gesamt_vz,
      out Dictionary<long, C_GPVSum> gesamt_ek,
      out List<string> aufgeloest,
      out List<string> fehler,
      out long transID)
    {
      try
      {
        if (!SCUser.CUser.getInstance.Allowed(appopt)) throw new ZenmeVio.CU_Exception("keine Berechtigung");

        // The closure covers January 1 of the current year up to today.
        DateTime ende = ZenmeVio.CU_GV.Today;
        DateTime start = new DateTime(ende.Year, 1, 1);

        // Closures are only allowed when the last yearly interest run was for exactly the previous
        // year. Example: today in 2024 works with last year 2023, while 2024 is rejected by the
        // first check and 2022 by the second.
        int iLetztesZinslaufJahr = GetLetztesZinslaufJahr();
        if (ende.Year <= iLetztesZinslaufJahr)
        {
          throw new ZenmeVio.CU_Exception(string.Format("Für das aktuelle Jahr ({0}) wurde bereits der Jahreszinslauf durchgeführt!\nEs können bis zum Jahresende keine Kontoauflösungen ausgeführt werden.", ende.Year));
        }
        if (iLetztesZinslaufJahr < ende.Year - 1)
        {
          throw new ZenmeVio.CU_Exception("Der Jahres-Endlauf für ein vergangenes Jahr wurde noch nicht ausgeführt!\nKonten können erst wieder aufgelöst werden, wenn der Jahres-Endlauf durchgeführt wurde.");
        }

        // Totals here are keyed by GPV_ID, unlike the text keys of the yearly run.
        gesamt_vz = CreateGPVSummen(false);
        gesamt_ek = CreateGPVSummen(true);
        aufgeloest = new List<string>();
        fehler = new List<string>();

        // TRANS_ID is set on the instance and returned through transID. A non-positive result from
        // Add aborts before any account is touched.
        TRANS_ID = 0;
        var dbctrans = new DBC_Trans("A");
        dbctrans.TRANS_ID_appr = 11; //elektr.="A" 11=Kontenauflösung einleiten manuell
        if ((TRANS_ID = dbctrans.Add()) <= 0)
        {
          throw new Exception("Es konnte keine Transaktions-ID vergeben werden");
        }
        transID = TRANS_ID;
        // The report mode stays set on the instance after this method returns.
        myReportMode = ReportMode.RM_AufBuchung; //keine Zinsen für den letzten Tag der Kontoführung unterstellen 

      ZenmeVio.CU_ProgressParam pparam = new ZenmeVio.CU_ProgressParam(0, dt.Rows.Count, 0);
        foreach (System.Data.DataRow r in dt.Rows)
        {
          string sKontoNr = "";
          try
          {
            // Progress is reported before the increment, so it starts at 0 percent. An empty dt
            // skips the loop without dividing by zero.
            UpdateProgress(pparam.Current * 100 / pparam.MaxVal);
            pparam.Current++;

            // A blank number is skipped. A null first column leaves the number empty, so the query
            // below runs with '' and, if it finds no account, the row is listed as "Kontonummer
            // nicht im Bestand".
            if (r[0] != DBNull.Value)
            {
              sKontoNr = r[0].ToString().Trim();
              if (sKontoNr.Length == 0) continue;
            }

            var dtOneKonto = ZenmeVio.CU_DBAccess.getInstance.DBRead($"SELECT {"KONTO_ID"} FROM {"T_KONTEN"} WHERE {"KONTONR"}='{sKontoNr.Replace("'", "''")}'");
            if (dtOneKonto != null && dtOneKonto.Rows.Count > 0)
            {
              // An account number found more than once is listed as an error and not closed.
              if (dtOneKonto.Rows.Count > 1)
              {
                throw new Exception("Die Kontonummer " + sKontoNr + " kommt in der Datenbank mehrfach vor ???");
              }

              long KontoID = Convert.ToInt64(dtOneKonto.Rows[0]["KONTO_ID"]);
              if (KontoID == 0)
              {
                throw new Exception("Die KONTO_ID ist 0 ???");
              }
              CKonto tCK = MU_LoadKonto(KontoID);
              long GPV_ID = Convert.ToInt64(tCK.Konto["GPV_ID"]);
              // The balance is read before the closure, so the totals and the list show the
              // balance the account had before it was closed.
              decimal aktSaldo = Convert.ToDecimal(tCK.Konto["SALDO"]);
              /*KIST-Bearbeitung braucht nicht gemacht werden. Bei der Masse gibt es keine Versionierung in der T_KIST- Tabelle - die alten
               *Werte werden einfach überschrieben. Es gibt bei der Bund-Anforderung nur einen aktuellen Wert zur Darstellung
               */
              bool iseigenkapital = Convert.ToBoolean(tCK.Konto["Eigenkapital"]);
              // Closes the account without capitalising interest, marking it as closed by mass
              // closure under the new transaction.
              AusbuchenOhneZinskap(appopt, tCK, start, ende, false, false, 0.0M, transID, MassA.MASS_StatusClosedTrue);
              // The equity flag is read before the closure and decides which total the balance
              // joins.
              if (!iseigenkapital)
              {
                // This runs after the closure, so a GPV_ID missing from the totals lists the
                // account under fehler even though AusbuchenOhneZinskap has already run.
                gesamt_vz[GPV_ID].Saldo += aktSaldo;
                gesamt_vz[GPV_ID].Anzahl++;
              }
              else
              {
                gesamt_ek[GPV_ID].Saldo += aktSaldo;
                gesamt_ek[GPV_ID].Anzahl++;
              }
              // Successful accounts are listed as "number;balance" with the balance formatted as
              // currency.
              aufgeloest.Add(string.Format("{0};{1}", sKontoNr, ZenmeVio.CU_GV.ToCurrency(aktSaldo)));
            }
            else
            {
              throw new Exception("Kontonummer nicht im Bestand");
            }
          }
          catch (Exception ex)
          {
            // The error is recorded with the account number that was read (possibly empty) and
            // logged, and the loop goes on with the next row.
            fehler.Add(string.Format("{0};{1}", sKontoNr, ex.Message));
            ZenmeVio.CU_Logging.Log(ZenmeVio.U_LogType.Error, "MassenAuflsg: KtoNr='" + sKontoNr + "'", ex.Message, "");
          }
        } //foreach (System.Data.DataRow r in dt.Rows)
      }
      catch (Exception ex) { throw new Exception(ex.Message, ex.InnerException); }
    }
  }
}
