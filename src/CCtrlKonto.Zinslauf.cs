/*
 * Calculates interest for one account over a date range and returns a total as C_Factors. Zinslauf
 * reads the product's tiered, offset and individual-rate flags and fetches tax rates for the end
 * date. It then cuts the range into periods and builds one factor per period. CBuLoStD.CalcFactors
 * turns each factor into a result, and the results are summed. The total then goes through
 * CheckZuVersteuern and Steuerrechnung. Zinslauf_EinAus wraps Zinslauf when in/out bookings fall
 * inside the range: it rebuilds the balance before each booking day, runs Zinslauf per slice, then
 * restores the account and runs the last slice. The GetAktBetrag overloads add the current-year
 * interest credit to the stored balance. Zinslauf can write konto.Person["FFSB"] through
 * CheckZuVersteuern, so repeated runs have to save and restore that value, as Zinslauf_EinAus
 * does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ZenmeVio;
using SCUser;
using SBUL_BusinessLogic;

using System.Data;
using System.Data.SqlClient;

namespace TelraRa
{
    /// <summary>
    /// Konto Report
    /// </summary>
    public partial class CCtrlKonto : CCtrlReport
    {
        /// <summary>
        /// Zinslauf
        /// 
        /// WICHTIG:
        /// wenn ignoreEKW=true, dann wird auch wenn das Konto ein EK-Konto ist ein Zinslauf durchgeführt!
        /// </summary>
        /// <param name="konto"></param>
        /// <param name="start"></param>
        /// <param name="ende"></param>
        /// <param name="factors"></param>
        /// <param name="results"></param>
        /// <param name="auszahlung"></param>
        /// <param name="ignoreEKW"></param>
        /// <returns></returns>
        public C_Factors Zinslauf(CKonto konto, DateTime start, DateTime ende, out List<C_Factors> factors, out List<C_Factors> results, bool auszahlung, bool ignoreEKW, C_SWDebug swd, bool mit_salden = true, bool mit_runden = true)
        {
            try
            {
                // A gpv_id of zero or less, or one without a product row, throws before anything
                // is computed. akt_saldo holds the balance at call time and is the fallback
                // balance for every period.
                long gpv_id = konto.GPV_ID;
                decimal akt_saldo = konto.KontoSaldo;
                // Each of the three rate modes starts false. A mode is switched on only when its
                // customer feature, its global switch and a non-null product column agree.
                bool StaffelZins = false;
                bool OffsetZins = false;
                bool Individualzins = false;

                // Holds the period boundaries in ascending order; each pair of neighbouring
                // entries becomes one period.
                List<DateTime> timetable = new List<DateTime>();

                C_Factors f;

                factors = new List<C_Factors>();
                results = new List<C_Factors>();

                C_Factors gesamt;
                int i = 0;
                decimal AGST, SOLISatz, KISTSatz;

                #region GPV-Param einlesen=================================
                // untersuchen, ob es sich hier um ein Staffel-Konto handelt!
                if (gpv_id > 0)
                {
                    System.Data.DataRow GPV = CCtrlStD.GetGPVRow(gpv_id);
                    if (GPV != null)
                    {
                        #region Staffelzins
                        // A DBNull product column leaves StaffelZins false even when feature 3600
                        // and the global switch are on.
                        if (CCustomerCtrl.getInstance.HasFeature(3600)
                           && GVars.getInstance.StaffelZins)
                        {
                            if (GPV["IsStaffelZins"] != System.DBNull.Value)
                            {
                                StaffelZins = Convert.ToBoolean(GPV["IsStaffelZins"]);
                            }
                        }
                        #endregion
                        #region Offset Zins 
                        if (CCustomerCtrl.getInstance.HasFeature(3601)
                            && GVars.getInstance.OffsetZins)
                        {
                            if (GPV["IsOffsetZins"] != System.DBNull.Value)
                            {
                                OffsetZins = Convert.ToBoolean(GPV["IsOffsetZins"]);
                            }

                            // wenn das Konto Offsetzins hat, dann muss die Definition
                            // eines Offsetzinses am Konto eingelesen und herangezogen werden.
                            if (OffsetZins == true)
                            {
                                // The account column overrides the product flag only when it is
                                // not null. A null account value keeps offset on, and false turns
                                // it off.
                                if (konto.Konto["IsOffsetZins"] != System.DBNull.Value)
                                {
                                    OffsetZins = Convert.ToBoolean(konto.Konto["IsOffsetZins"]);
                                }
                            }

                        }
                        #endregion

                        #region Individualzins
                        if (CCustomerCtrl.getInstance.HasFeature(3602)
                            && GVars.getInstance.IndividualZins)
                        {
                            if (GPV["IsIndividualZins"] != System.DBNull.Value)
                            {
                                Individualzins = Convert.ToBoolean(GPV["IsIndividualZins"]);
                            }

                            // wenn das Konto Individualzins hat, dann muss die Definition
                            // eines Individualzinses am Konto eingelesen und herangezogen werden.
                            if (Individualzins == true)
                            {
                                // Same override rule as for offset: a non-null account
                                // IsIndividualZins replaces the product flag, and a null keeps it.
                                if (konto.Konto["IsIndividualZins"] != DBNull.Value)
                                {
                                    Individualzins = Convert.ToBoolean(konto.Konto["IsIndividualZins"]);
                                }
                            }
                        }
                        #endregion
                    }
                    else { throw new Exception("GPV=null"); }
                }
                else { throw new Exception("GPVID=0"); }
                #endregion

                // alle Steuersätze für diese Konto auf einmal finden
                AGST = CBuLoStD.GetAgStSoliSatzZuTechNameUndZeitpunkt("AGST", ende);
                // All tax rates are read once for the end date, so every period uses the rate
                // valid at ende.
                SOLISatz = CBuLoStD.GetAgStSoliSatzZuTechNameUndZeitpunkt("SOLI", ende);
                // UseKistam chooses the church-tax source: a lookup per person through
                // GetKISTAM_KistSatz, or a lookup by the person's BLAND_ID column.
                if (GVars.getInstance.UseKistam == true)
                {
                    KISTSatz = this.GetKISTAM_KistSatz(konto.Person_ID, ende);
                }
                else
                {
                    KISTSatz = CBuLoStD.GetKiStSatzZuBLandUndZeitpunkt(konto.Person["BLAND_ID"].ToString(), ende);
                }

                // With mit_salden false, every period works with the account balance as it stands.
                // With mit_salden true, the range is also cut at each booking day and each slice
                // gets its own balance.
                if (mit_salden == false)
                {
                    // keine dynamische Berücksichtigung der Salden von den Nachträgen! Salden = Kontosaldo am Anfang vom ZL

                    timetable.Clear();
                    if (Individualzins == true)
                    {
                        // Moving ende to 23:59:59 makes the single period cover the whole last
                        // day.
                        DateTime Endezeitpunkt = new DateTime(ende.Year, ende.Month, ende.Day, 23, 59, 59);
                        f = new C_Factors(start, Endezeitpunkt);
                        // With an individual rate there is one factor for the whole range and no
                        // timetable split. The rate comes from the account's IndividualZins
                        // column.
                        f.Modus = C_Factors.MODE_FOR_INDIVIDUALZINS; //00000100

                        timetable.Add(start.Date);
                        timetable.Add(Endezeitpunkt);

                        f.Zinsaufwand = 0;
                        decimal indzins = 0;
                        if (konto.Konto["IndividualZins"] != DBNull.Value)
                        {
                            indzins = Convert.ToDecimal(konto.Konto["IndividualZins"]);
                        }
                        // A null or zero rate leaves Zinsaufwand at 0. A negative rate is clamped:
                        // -0.5 becomes 0, while 1.25 stays 1.25.
                        if (indzins != 0)
                        {
                            f.Zinsaufwand = Math.Max(indzins, 0); // negativ Zinsen verhindern im Komponentenmodus
                        }

                        f.AGST = AGST;
                        f.SOLI = SOLISatz;
                        f.KIST = KISTSatz;
                        factors.Add(f);
                        // The total starts from the current account balance and copies the mode of
                        // the first factor.
                        gesamt = new C_Factors(start, Endezeitpunkt);
                        gesamt.Kontosaldo_alt = konto.KontoSaldo;
                        gesamt.Modus = factors[0].Modus;
                    }
                    else
                    {
                        // The boundaries come from GetTimeTable for the product. With fewer than
                        // two entries no factor is added, and the reads of timetable[0] and
                        // factors[0] below raise an exception, which the outer catch handles.
                        timetable = GetTimeTable(start, ende, gpv_id);
                        decimal OffsetZinssatz = 0;
                        if (OffsetZins == true && konto.Konto["OffsetZins"] != System.DBNull.Value)
                        {
                            OffsetZinssatz = Convert.ToDecimal(konto.Konto["OffsetZins"]);
                        }

                        #region Zinslauf über gesamten Zeitraum -> in Zeiträume zerteilt durchlaufen
                        if (timetable.Count >= 2)
                        {
                            f = null;
                            // The loop stops one pair short. Boundaries Jan 1, Apr 1, Jul 1, Dec
                            // 31 give Jan 1–Mar 31 and Apr 1–Jun 30, and i ends at 2. The last
                            // pair, Jul 1–Dec 31, is built after the loop with no day removed, so
                            // the end date is included. With exactly two boundaries the loop does
                            // not run and i stays 0.
                            for (i = 0; i < timetable.Count - 2; i++)
                            //das letzte wird extra gerechnet, um damit Auszahlung oder Kapitalisierung zu berücksichtigen!
                            {
                                // Each inner period ends the day before the next boundary, so
                                // neighbouring periods do not overlap.
                                f = CBuLoStD.GetTimespanFactors(konto, StaffelZins, timetable[i], timetable[i + 1].AddDays(-1), ignoreEKW);
                                if (OffsetZins == true)
                                {
                                    // The account's offset rate is added to the looked-up rate and
                                    // the sum is clamped at zero. For example, 0.5 + (-0.75) gives
                                    // 0 and 1.0 + 0.25 gives 1.25. The OFFSET_ZINS bit is ORed
                                    // into Modus so the other mode bits are kept.
                                    f.Zinsaufwand = Math.Max(f.Zinsaufwand + OffsetZinssatz, 0); //negativ Zins verhindern
                                    f.Modus = (C_Factors.MODUS)(f.Modus | C_Factors.MODUS.OFFSET_ZINS);
                                }
                                factors.Add(f);
                            }

                            f = CBuLoStD.GetTimespanFactors(konto, StaffelZins, timetable[i], timetable[i + 1], ignoreEKW);
                            if (OffsetZins == true)
                            {
                                f.Zinsaufwand = Math.Max(f.Zinsaufwand + OffsetZinssatz, 0); //negativ Zins verhindern
                                f.Modus = (C_Factors.MODUS)(f.Modus | C_Factors.MODUS.OFFSET_ZINS);
                            }
                            // In this branch only the last factor gets the tax rates here; the
                            // inner factors keep what GetTimespanFactors set. Steuerrechnung later
                            // reads the last factor.
                            f.AGST = AGST;
                            f.SOLI = SOLISatz;
                            f.KIST = KISTSatz;

                            factors.Add(f);
                        }
                        #endregion

                        // The total spans the first to the last boundary.
                        gesamt = new C_Factors(timetable[0], timetable[timetable.Count - 1]);
                        gesamt.Kontosaldo_alt = konto.KontoSaldo;
                        gesamt.Modus = factors[0].Modus;
                    }
                }
                else
                {
                    // dynamische Berücksichtigung der Salden von den Casessalden aus dem CasesLog (nur bei patt. HF relevant!)
                    System.Data.DataTable dtCaseSalden = GetTimeTableNT(konto.Konto_ID, start, ende);

                    // Each slice's balance comes from the booking table, not from a fixed balance.
                    timetable.Clear();
                    if (Individualzins == true)
                    {
                        // An individual rate turns off tiered and offset rates in this path. The
                        // timetable is only start and end, so the loop below makes exactly one
                        // factor, with the rate read again there.
                        StaffelZins = false;
                        OffsetZins = false;

                        DateTime Endezeitpunkt = new DateTime(ende.Year, ende.Month, ende.Day, 23, 59, 59);
                        C_Factors f0 = new C_Factors(start, Endezeitpunkt);
                        f0.Modus = C_Factors.MODE_FOR_INDIVIDUALZINS; //00000100

                        timetable.Add(start.Date);
                        timetable.Add(Endezeitpunkt);

                        f0.Zinsaufwand = 0;
                        decimal indzins = 0;
                        if (konto.Konto["IndividualZins"] != DBNull.Value)
                        {
                            indzins = Convert.ToDecimal(konto.Konto["IndividualZins"]);
                        }
                        if (indzins != 0)
                        {
                            f0.Zinsaufwand = Math.Max(indzins, 0); // negativ Zinsen verhindern im Komponentenmodus
                        }
                    }
                    else
                    {
                        // Booking days are merged into the product boundaries without duplicates
                        // and then sorted ascending, so each booking day starts a new slice.
                        // Contains compares the full DateTime, time included.
                        timetable = GetTimeTable(start, ende, gpv_id);
                        if (dtCaseSalden != null)
                        {
                            foreach (System.Data.DataRow drCaseSaldo in dtCaseSalden.Rows)
                            {
                                DateTime dt = Convert.ToDateTime(drCaseSaldo["BUCHUNGS_TAG"]);
                                if (!timetable.Contains(dt))
                                {
                                    timetable.Add(dt);
                                }
                            }
                        }
                        timetable.Sort();
                    }

                    #region Zinslauf über gesamten Zeitraum -> in Zeiträume zerteilt durchlaufen
                    factors.Clear();
                    // Each slice runs from midnight of boundary i to one second before the day of
                    // boundary i+1. The last slice ends exactly at the last boundary, keeping its
                    // time. For example, Jan 1, Mar 15 and Dec 31 23:59:59 give Jan 1 00:00–Mar 14
                    // 23:59:59 and Mar 15 00:00–Dec 31 23:59:59.
                    for (i = 0; i < timetable.Count - 1; i++) //je Zinskomponente von Ende zu Ende (letztes immer bis ZLendDate)
                    {
                        DateTime datStart = timetable[i].Date;
                        DateTime datEnde = timetable[i + 1].Date.AddSeconds(-1);
                        if (i == timetable.Count - 2)
                        {
                            datEnde = timetable[i + 1];
                        }
                        C_Factors cf = null;
                        cf = new C_Factors(datStart, datEnde);

                        decimal kontosaldoam = 0;
                        bool doDCF = false;

                        // The booking balance is used only in IsMKK mode when bookings exist. The
                        // newest booking row up to the slice start supplies KontoSaldo, and an
                        // empty column falls back to akt_saldo. If no row is found at all, the
                        // balance stays 0.
                        if (dtCaseSalden == null || GVars.getInstance.IsMKK == false)
                        {
                            kontosaldoam = akt_saldo;
                        }
                        else
                        {
                            System.Data.DataRow drSaldoAm = GetSaldoAm(konto.Konto_ID, datStart);
                            if (drSaldoAm != null)
                            {
                                if (drSaldoAm["KontoSaldo"] == DBNull.Value || drSaldoAm["KontoSaldo"].ToString().Length == 0)
                                {
                                    kontosaldoam = akt_saldo;
                                }
                                else
                                {
                                    kontosaldoam = Convert.ToDecimal(drSaldoAm["KontoSaldo"]);
                                }
                            }
                        }

                        cf.Kontosaldo_alt = kontosaldoam;

                        if (Individualzins == true)
                        {
                            // The individual rate is re-read for each slice with the same clamp at
                            // zero, so every slice gets the same rate.
                            cf.Modus = C_Factors.MODE_FOR_INDIVIDUALZINS; //00000100

                            decimal indzins = 0;
                            if (konto.Konto["IndividualZins"] != DBNull.Value)
                            {
                                indzins = Convert.ToDecimal(konto.Konto["IndividualZins"]);
                            }
                            if (indzins != 0)
                            {
                                cf.Zinsaufwand = Math.Max(indzins, 0); // negativ Zinsen verhindern im Komponentenmodus
                            }
                        }
                        else
                        {
                            #region Zinssatz
                            try
                            {
                                // The tier number comes from the product and the period. A number
                                // of 0 or less leaves Zinsaufwand at its constructed value. The
                                // tier rate is looked up with konto.KontoSaldo, not with the slice
                                // balance kontosaldoam.
                                if (StaffelZins == true)
                                {
                                    // Zinssatz für diesen Zeitraum aus der Staffelzinstabelle ermitteln
                                    cf.Modus = (C_Factors.MODUS)0x0001;
                                    int StaffelNr = CBuLoStD.GetStaffelNrZuGpvUndZeitraum(gpv_id, datStart, datEnde);
                                    if (StaffelNr > 0)
                                    {
                                        cf.Zinsaufwand = CBuLoStD.GetStaffelZinsSatz(StaffelNr, konto.KontoSaldo);
                                    }
                                }
                                else
                                {
                                    // Standard-Zinssatz ermitteln 
                                    cf.Modus = C_Factors.MODUS.STANDARD;
                                    cf.Zinsaufwand = CBuLoStD.GetZinssatzZuGpvUndZeitraum(gpv_id, datStart, datEnde);
                                }
                            }
                            catch (Exception)
                            {
                                // A failing rate lookup stops the whole run; the outer handler
                                // logs the error.
                                cf.Zinsaufwand = 0.0m; //für Zwischenergebnisse
                                throw;
                            }
                            // In this path the offset rate is added as it is, without the clamp at
                            // zero used when mit_salden is false, so a negative sum stays
                            // negative.
                            if (OffsetZins == true)
                            {
                                decimal OffsetZinssatz = 0;
                                if (konto.Konto["OffsetZins"] != System.DBNull.Value)
                                {
                                    OffsetZinssatz = Convert.ToDecimal(konto.Konto["OffsetZins"]);
                                }
                                cf.Zinsaufwand += OffsetZinssatz;
                            }
                            #endregion
                        }

                        // The flag passed to get30E_360 is true for every slice but the last.
                        doDCF = (i < (timetable.Count - 2));
                        cf.DCF = CU_DCF.get30E_360(datStart, datEnde, true, doDCF);
                        cf.AGST = AGST;
                        cf.SOLI = SOLISatz;
                        cf.KIST = KISTSatz;

                        factors.Add(cf);
                    }
                    #endregion

                    gesamt = new C_Factors(timetable[0], timetable[timetable.Count - 1]);
                    // The total's old balance is the balance of the last slice, i.e. the balance
                    // reached after the bookings in the range.
                    gesamt.Kontosaldo_alt = factors[factors.Count - 1].Kontosaldo_alt; //veränderter Saldo!
                    gesamt.Modus = factors[0].Modus;
                }

                // positionen...
                #region Zwischenergebnisse
                i = 0;

                // zz decides whether interest is computed. It is true for accounts whose
                // Eigenkapital column is false, and forced true when AOAufwandVerzinsung and
                // ignoreEKW are both set. Feature 3650 forces it false. With feature 3800 and the
                // Zinsaussetzung switch, it stays true only if CBuloKonto.Zinsaussetzung returns
                // false. A DBNull Eigenkapital makes Convert.ToBoolean throw.
                bool zz = false;
                zz = !System.Convert.ToBoolean(konto.Konto["Eigenkapital"]);
                if (GVars.getInstance.AOAufwandVerzinsung && ignoreEKW)
                {
                    zz = true;
                }
                if (zz && CCustomerCtrl.getInstance.HasFeature(3650))
                {
                    zz = false;
                }
                if (zz && CCustomerCtrl.getInstance.HasFeature(3800) && GVars.getInstance.Zinsaussetzung == true)
                {
                    zz = !CBuloKonto.Zinsaussetzung(konto, ende, out int geschoben);
                }
                // ignoreEKW computes interest even when zz is false. For example, an Eigenkapital
                // account with feature 3650 still gets interest when ignoreEKW is true.
                if (zz == true || ignoreEKW == true)
                {
                    foreach (C_Factors cf in factors)
                    {
                        bool tageswechsel = true;
                        // With auszahlung, the last factor is passed with tageswechsel false.
                        // dodcf is false only for the last factor. CalcFactors returns the result
                        // whose Zinsaufwand and DCF are summed into the total.
                        if (auszahlung && i == factors.Count - 1) { tageswechsel = false; }
                        bool dodcf = (i < factors.Count - 1);
                        //gesamt.Kontosaldo_alt, gesamt.Zinsaufwand sowie gesamt.Aufwand auch in CalcFactors!
                        f = CBuLoStD.CalcFactors(i, akt_saldo, cf, tageswechsel, mit_salden, dodcf);
                        results.Add(f);
                        gesamt.Zinsaufwand += f.Zinsaufwand;
                        gesamt.DCF += f.DCF;
                        i++;
                    }

                    // Rounding to GVars Precision is skipped when mit_runden is false.
                    // Zinslauf_EinAus passes false for its slices and rounds the combined sum
                    // once.
                    if (mit_runden == true)
                    {
                        gesamt.Zinsaufwand = CU_DCF.K_Runde(gesamt.Zinsaufwand, GVars.getInstance.Precision);
                    }

                    // die Steuern eingeben (negativ!)
                    gesamt.AGST = 0.0m;
                    gesamt.KIST = 0.0m; ;
                    gesamt.SOLI = 0.0m;

                    // Feature 2000 hands the split of Zinsaufwand into Zinsgutschrift and
                    // zvZinsaufwand to CheckZuVersteuern, which may also change
                    // konto.Person["FFSB"].
                    if (CCustomerCtrl.getInstance.HasFeature(2000) == true)
                    {
                        gesamt = this.CheckZuVersteuern(ref konto, ref gesamt);
                    }
                    else
                    {
                        /*
                        wenn das Kunden-Feature 2000 nicht gesetzt ist, dann gibt es
                        das Versteuerungs-Konzept für den FSB nicht.
                        D.h.:
                        den gesamten Zinsaufwand gutschreiben
                        nichts mehr zu versteuern
                        und FSB bleibt natürlich unangetastet!
                        */
                        gesamt.Zinsgutschrift = 0.0m;
                        gesamt.zvZinsaufwand = gesamt.Zinsaufwand;
                    }

                    // Taxes are computed only when there is a taxable amount and ignoreEKW is
                    // false. Steuerrechnung gets the last factor, which carries the tax rates, and
                    // updates the total by reference.
                    if (gesamt.zvZinsaufwand != 0.0m)
                    {
                        gesamt.AGST = 0.0m;
                        gesamt.KIST = 0.0m; ;
                        gesamt.SOLI = 0.0m;
                        if (ignoreEKW == false)
                        {
                            Steuerrechnung(konto, factors[factors.Count - 1], ref gesamt);
                        }
                    }
                    // The new balance is the old balance plus whatever Zinsgutschrift holds after
                    // CheckZuVersteuern and Steuerrechnung, rounded to Precision.
                    gesamt.Kontosaldo_neu = CU_DCF.K_Runde(gesamt.Kontosaldo_alt + gesamt.Zinsgutschrift, GVars.getInstance.Precision);
                }
                else
                {
                    // No interest is due here: the balance is carried over rounded and every
                    // amount and tax is zero.
                    gesamt.Kontosaldo_neu = CU_DCF.K_Runde(gesamt.Kontosaldo_alt, GVars.getInstance.Precision);
                    gesamt.Zinsaufwand = 0.0m;
                    gesamt.zvZinsaufwand = 0.0m;
                    gesamt.Zinsgutschrift = 0.0m;
                    gesamt.AGST = 0.0m;
                    gesamt.SOLI = 0.0m;
                    gesamt.KIST = 0.0m;

                    // With features 3100 and 2000, an FSA person with a non-empty Steuer_IdNr
                    // still has FFSB reported, unchanged, as both old and new value. A null FFSB
                    // counts as 0.
                    if (CCustomerCtrl.getInstance.HasFeature(3100)
                        && CCustomerCtrl.getInstance.HasFeature(2000)
                        && Convert.ToBoolean(konto.Person["FSA"]) == true
                        && konto.Person["Steuer_IdNr"] != System.DBNull.Value
                        && konto.Person["Steuer_IdNr"].ToString().Length > 0)
                    {
                        decimal ffsb = (konto.Person["FFSB"] == System.DBNull.Value ? 0.0m : Convert.ToDecimal(konto.Person["FFSB"]));
                        gesamt.FFSB_alt = ffsb;
                        gesamt.FFSB_neu = ffsb;
                    }
                }

                // When nothing was calculated, one result covering the whole range is added with
                // gesamt's balances. gesamt.DCF takes its DCF only when gesamt's own DCF is within
                // ±0.000001 of zero.
                if (results.Count == 0)
                {
                    f = new C_Factors(gesamt.Start, gesamt.Ende);
                    f.DCF = CU_DCF.get30E_360(gesamt.Start, gesamt.Ende, true, false);
                    f.Kontosaldo_alt = gesamt.Kontosaldo_alt;
                    f.Kontosaldo_neu = gesamt.Kontosaldo_neu;
                    results.Add(f);
                    if (gesamt.DCF < 0.000001m && gesamt.DCF > -0.000001m)
                    {
                        gesamt.DCF = f.DCF;
                    }
                }

                #endregion
                return gesamt;
            }
            catch (Exception ex)
            {
                // The error is logged with its stack trace and rethrown as a plain Exception built
                // from the Flag text and the message. The original type and inner exception are
                // not carried over.
                CU_Logging.Log(U_LogType.Error, Flag.GetText("Z"), ex.Message, ex.StackTrace);
                throw new Exception(Flag.GetText("Z") + "\n" + ex.Message);
            }
        }

        /// <summary>
        /// CheckZuVersteuern
        /// </summary>
        /// <param name="konto"></param>
        /// <param name="gesamt"></param>
        /// <returns></returns>
        public C_Factors CheckZuVersteuern(ref CKonto konto, ref C_Factors gesamt)
        {
            // Only acts when feature 2000 is set; otherwise gesamt comes back unchanged. It sets
            // Zinsgutschrift, zvZinsaufwand and IAFSB from the person's NSP, NVB and FSA flags. In
            // the FSA case it writes the reduced FFSB back into konto.Person, which reaches the
            // caller's row.
            try
            {
                // Kunden-Feature 2000 gesetzt?
                if (CCustomerCtrl.getInstance.HasFeature(2000) == true)
                {
                    #region NSP / NVB  gesetzt?
                    // NVB alone, or NSP together with feature 2100, makes the whole interest
                    // Zinsgutschrift with nothing taxable. FSA is only checked when neither
                    // applies. A DBNull flag makes Convert.ToBoolean throw.
                    if ((CCustomerCtrl.getInstance.HasFeature(2100) == true
                       && Convert.ToBoolean(konto.Person["NSP"]) == true)
                       || Convert.ToBoolean(konto.Person["NVB"]) == true)
                    {
                        // Zinsaufwand = Zinsgutschrift
                        gesamt.Zinsgutschrift = gesamt.Zinsaufwand;
                        gesamt.zvZinsaufwand = 0.0m;

                        gesamt.IAFSB = gesamt.Zinsaufwand;
                    }
                    #endregion
                    #region FSA gesetzt?
                    else if (Convert.ToBoolean(konto.Person["FSA"]) == true)
                    {
                        // ist der 2015 gültige Betrag an 2014er Depotsteuern noch vorhanden? steuerliche Freisteller!
                        int LetztesZL = GetLetztesZinslaufJahr();
                        // FFSB is used when the person has a non-empty Steuer_IdNr, or when the
                        // last run year is before 2015. Otherwise the whole interest is taxable
                        // and IAFSB is 0.
                        if ((konto.Person["Steuer_IdNr"] != System.DBNull.Value
                            && konto.Person["Steuer_IdNr"].ToString().Length > 0)
                            || LetztesZL < 2015)
                        {
                            decimal ffsb = (konto.Person["FFSB"] == System.DBNull.Value ? 0.0m : Convert.ToDecimal(konto.Person["FFSB"]));
                            gesamt.FFSB_alt = ffsb;
                            gesamt.FFSB_neu = ffsb;

                            // If FFSB is 100 and the interest 30, the remainder is 70:
                            // Zinsgutschrift 30, taxable 0, IAFSB 30, new FFSB 70. If FFSB is 20
                            // and the interest 30, the remainder is -10: Zinsgutschrift 0, taxable
                            // 10, IAFSB 20, new FFSB 0.
                            ffsb -= gesamt.Zinsaufwand;
                            if (ffsb >= 0)
                            {
                                gesamt.IAFSB = gesamt.Zinsaufwand;

                                gesamt.Zinsgutschrift = gesamt.Zinsaufwand;
                                gesamt.zvZinsaufwand = 0.0m;
                                gesamt.FFSB_neu = ffsb;
                                konto.Person["FFSB"] = ffsb;
                            }
                            else
                            {
                                gesamt.IAFSB = gesamt.FFSB_alt;

                                gesamt.Zinsgutschrift = 0.0m;
                                gesamt.zvZinsaufwand = Math.Abs(ffsb);
                                gesamt.FFSB_neu = 0.0m;
                                konto.Person["FFSB"] = 0.0m;
                            }
                        }
                        else
                        {
                            gesamt.Zinsgutschrift = 0.0m;
                            gesamt.zvZinsaufwand = gesamt.Zinsaufwand;
                            gesamt.IAFSB = 0.0m;
                        }
                    }
                    #endregion
                    #region nichts von beidem / Zweig für NSP / NVB false
                    else
                    {
                        gesamt.Zinsgutschrift = 0.0m;
                        gesamt.zvZinsaufwand = gesamt.Zinsaufwand;
                        gesamt.IAFSB = 0.0m;
                    }
                    #endregion
                }
                return gesamt;
            }
            catch (Exception ex)
            {
                // The new exception keeps the message and the caught exception's inner exception,
                // not the caught exception itself.
                throw new Exception(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Zinslauf_EinAus
        /// </summary>
        /// <param name="konto"></param>
        /// <param name="start"></param>
        /// <param name="ende"></param>
        /// <param name="factors"></param>
        /// <param name="results"></param>
        /// <param name="auszahlung"></param>
        /// <param name="ignoreEKW"></param>
        /// <param name="swd"></param>
        /// <param name="mit_salden"></param>
        /// <returns></returns>
        public C_Factors Zinslauf_EinAus(CKonto konto, DateTime start, DateTime ende, out List<C_Factors> factors, out List<C_Factors> results, bool auszahlung, bool ignoreEKW, C_SWDebug swd, bool mit_salden)
        {
            // Bookings in the range send the work to the split path. Without them the method is a
            // plain Zinslauf call with balances on and rounding left at its default.
            try
            {
                C_Factors gesamt = null;
                System.Data.DataTable dtnt = CBuLoStatistik.GetNTEinAusInZeitraum(konto.Konto_ID, start, ende);
                if (dtnt != null && dtnt.Rows.Count > 0)
                {
                    // EIN/UMBUCHUNG oder AUSZAHLUNG im Zinszeitraum!
                    List<C_Factors> cfs = null;
                    List<C_Factors> cfr = null;
                    C_Factors f;
                    DateTime time_von = start;

                    factors = new List<C_Factors>();
                    results = new List<C_Factors>();
                    gesamt = new C_Factors(start, ende);
                    decimal akt_saldo = konto.KontoSaldo;
                    object akt_ffsb = konto.Person["FFSB"];
                    decimal nachtrags = 0.0m;
                    // For each row, the sum of NACHTRAGS_BETRAG since the last computed day is
                    // subtracted from that row's KontoSaldo. Rows that share a calendar day with
                    // the next row are only accumulated. For example, Mar 15 rows with KontoSaldo
                    // 1000/amount 100 and 1050/amount 50 give 900 both times, and only the second
                    // row runs a slice, with 900.
                    for (int i = 0; i < dtnt.Rows.Count; i++)
                    {
                        // von letztem Eintrag Richtung ZLStart :: === [von] ~~~ [bis] ===

                        //die Nachträge summieren und KontoSaldo um Nachtrag zurückrechnen
                        System.Data.DataRow drnt = dtnt.Rows[i];
                        nachtrags += Convert.ToDecimal(drnt["NACHTRAGS_BETRAG"]);
                        decimal saldo_tmp = Convert.ToDecimal(drnt["KontoSaldo"]) - nachtrags;
                        // The first row seeds the total's balances, but both are overwritten with
                        // akt_saldo after the loop.
                        if (i == 0)
                        {
                            gesamt.Kontosaldo_alt = saldo_tmp;
                            gesamt.Kontosaldo_neu = saldo_tmp;
                        }

                        //Im Nachtrag einen Zwischenabschluss machen, wenn der Zeitpunkt nicht mit
                        //dem des nächsten Nachtrags übereinstimmt!
                        DateTime datNT = Convert.ToDateTime(dtnt.Rows[i]["BUCHUNGS_TAG"]);
                        if (i < dtnt.Rows.Count - 1)
                        {
                            DateTime datNTNext = Convert.ToDateTime(dtnt.Rows[i + 1]["BUCHUNGS_TAG"]);
                            if (datNT.Date == datNTNext.Date) { continue; }
                        }
                        // kein nächster Nachtrag an diesem Tag --> es wird gerechnet

                        nachtrags = 0.0m;
                        // The account temporarily holds the rebuilt balance so the nested Zinslauf
                        // works from the balance before the booking. It is restored after the
                        // loop.
                        konto.KontoSaldo = saldo_tmp;
                        konto.Konto["SALDO"] = Convert.ToDecimal(saldo_tmp);

                        //Zinsaufwand für diesen Zeitraum berechnen
                        DateTime time_bis = new DateTime(datNT.Year, datNT.Month, datNT.Day, 23, 59, 59);
                        // The slice ends at 23:59:59 on the day before the booking day. Inner
                        // slices run with auszahlung false, no debug object and no rounding. The
                        // next slice starts at datNT with its time of day.
                        time_bis = time_bis.AddDays(-1);
                        f = this.Zinslauf(konto, time_von, time_bis, out cfs, out cfr, false, ignoreEKW, null, true, false);

                        //Factors sammeln
                        gesamt.Zinsaufwand += f.Zinsaufwand;
                        // Zinsgutschrift and Kontosaldo_neu gather interim sums here. Both are set
                        // again after the final run, so only Zinsaufwand and zvZinsaufwand keep
                        // what the slices added.
                        gesamt.Zinsgutschrift += f.Zinsaufwand;
                        gesamt.zvZinsaufwand += f.zvZinsaufwand;
                        gesamt.Kontosaldo_neu += f.Zinsaufwand;
                        factors.AddRange(cfs);
                        results.AddRange(cfr);

                        //Zeitpunkt achten
                        time_von = datNT;
                    }
                    // Restores the balance and the allowance that the loop changed for the
                    // sub-runs before the final period is computed.
                    konto.KontoSaldo = akt_saldo;
                    konto.Konto["SALDO"] = akt_saldo;
                    konto.Person["FFSB"] = akt_ffsb;

                    gesamt.Kontosaldo_alt = akt_saldo;
                    gesamt.Kontosaldo_neu = akt_saldo;

                    //von letztem Eintrag Richtung ZLEnde :: === [von] ~~~ [bis] ===
                    f = this.Zinslauf(konto, time_von, ende, out cfs, out cfr, auszahlung, ignoreEKW, swd, true, false);

                    // The final slice is added and the sum is rounded once. The whole interest is
                    // then treated as both credit and taxable amount before tax. FFSB_neu is the
                    // final run's FFSB_alt minus that amount: 100 and 30 give 70.
                    gesamt.Zinsaufwand += f.Zinsaufwand;
                    gesamt.Zinsaufwand = CU_DCF.K_Runde(gesamt.Zinsaufwand, GVars.getInstance.Precision);
                    gesamt.Zinsgutschrift = gesamt.Zinsaufwand;
                    gesamt.zvZinsaufwand = gesamt.Zinsaufwand;
                    gesamt.Kontosaldo_neu += gesamt.Zinsaufwand;
                    gesamt.FFSB_alt = f.FFSB_alt;
                    gesamt.FFSB_neu = f.FFSB_alt - gesamt.zvZinsaufwand;

                    // The account object leaves this method with the gross interest added to
                    // KontoSaldo and SALDO.
                    konto.KontoSaldo += gesamt.Zinsaufwand;
                    konto.Konto["SALDO"] = konto.KontoSaldo;

                    factors.AddRange(cfs);
                    results.AddRange(cfr);

                    gesamt.AGST = 0.0m;
                    gesamt.KIST = 0.0m; ;
                    gesamt.SOLI = 0.0m;

                    // Taxes use the rates on the last factor and update gesamt by reference.
                    Steuerrechnung(konto, factors[factors.Count - 1], ref gesamt);

                    // The tax fields are added to the interest, so negative tax values lower the
                    // credit. The new balance is the old balance plus that credit.
                    gesamt.Zinsgutschrift = CU_DCF.K_Runde(gesamt.Zinsaufwand + gesamt.AGST + gesamt.SOLI + gesamt.KIST);
                    gesamt.Kontosaldo_neu = CU_DCF.K_Runde(gesamt.Kontosaldo_alt + gesamt.Zinsgutschrift, GVars.getInstance.Precision);
                }
                else
                {
                    //kein EIN/UMBUCHUNG oder AUSZAHLUNG im Zinszeitraum: normal rechnen!
                    gesamt = Zinslauf(konto, start, ende, out factors, out results, auszahlung, ignoreEKW, swd, true);
                }
                return gesamt;
            }
            catch (Exception ex)
            {
                // Same handling as in Zinslauf: the error is logged, then rethrown with the Flag
                // text, and only the message is kept.
                CU_Logging.Log(U_LogType.Error, Flag.GetText("Z"), ex.Message, ex.StackTrace);
                throw new Exception(Flag.GetText("Z") + "\n" + ex.Message);
            }
        }

        #region >>> getInstance Helper

        /// <summary>
        /// Stichtag 31.12. des Referenzjahres, um die EKW-Jahre zurückgesetzt
        /// </summary>
        public DateTime Stichtag_EKW(int iRefJahr, int iEkwJahre)
        {
            ///31.12.[R] [R]:0
            DateTime ret = new DateTime(iRefJahr, 12, 31, 23, 59, 59);
            // Returns Dec 31 at 23:59:59 of the reference year moved back by iEkwJahre years. A
            // reference year R with 3 gives Dec 31 of R-3, and a negative count moves forward.
            ret = ret.AddYears(iEkwJahre * -1);
            return ret;
        }

        /// <summary>
        /// A result of 0 from CBuloKonto counts as "no year" and falls back to the statistics
        /// controller's LetztesZinsKapJahr.
        /// </summary>
        public int GetLetztesZinslaufJahr()
        {
            int iJahr = CBuloKonto.GetLetztesZinslaufJahr();
            if (iJahr == 0)
            {
                iJahr = CCtrlStatistik.getInstance.LetztesZinsKapJahr;
            }
            return iJahr;
        }

        #endregion

        /// <summary>
        /// Gibt den Stand des Kontos zum Ende des letzten ZL-Zeitraums + Zinsen für die zwischenzeit aus
        ///  
        /// </summary>
        /// <param name="kontoid"></param>
        /// <param name="mit_salden"></param>
        /// <returns>decimal</returns>
        public decimal GetAktBetrag(long kontoid, bool mit_salden)
        {
            try
            {
                // An id of 0 returns 0 without loading. Any other id is loaded through
                // MU_LoadKonto with only the id set and handed to the overload that takes an
                // account.
                if (kontoid == 0)
                {
                    return 0.0m;
                }
                else
                {
                    CKonto konto = getInstance.MU_LoadKonto(kontoid, null, null, null, null);
                    return GetAktBetrag(konto, mit_salden);
                }
            }
            catch (Exception ex)
            {
                // The rethrow keeps the message and the inner exception only.
                throw new Exception(ex.Message, ex.InnerException);
            }
        }
        /// <summary>
        /// Gibt den Stand des Kontos zum Ende des letzten ZL-Zeitraums + Zinsen für die zwischenzeit aus
        ///  
        /// </summary>
        /// <param name="Konto"></param>
        /// <param name="mit_salden"></param>
        /// <returns></returns>
        public decimal GetAktBetrag(CKonto Konto, bool mit_salden)
        {
            try
            {
                if (Konto == null)
                {
                    return 0.0m;
                }
                else
                {
                    // aktuell laufenden ZL-Zeitraum berechnen (vom 01.01.akt.Jahr bis heute
                    DateTime von = new DateTime(ZenmeVio.CU_GV.Now.Year, 01, 01);
                    // The range runs from Jan 1 of the current year, per CU_GV.Now, up to the
                    // present moment.
                    DateTime bis = ZenmeVio.CU_GV.Now;

                    return GetAktBetrag(Konto, von, bis, mit_salden);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex.InnerException);
            }
        }
        /// <summary>
        /// Gibt den Stand des Kontos zum Ende des letzten ZL-Zeitraums + Zinsen für die zwischenzeit aus
        ///  
        /// </summary>
        /// <param name="Konto"></param>
        /// <param name="von"></param>
        /// <param name="bis"></param>
        /// <param name="mit_salden"></param>
        /// <returns></returns>
        public decimal GetAktBetrag(CKonto Konto, DateTime von, DateTime bis, bool mit_salden)
        {
            try
            {
                if (Konto == null)
                {
                    return 0.0m;
                }
                else if (Convert.ToBoolean(Konto.Konto["StatusClosed"]) == true)
                {
                    // A closed account (StatusClosed true) yields 0 with no run. A DBNull
                    // StatusClosed makes Convert.ToBoolean throw.
                    return 0.0m;
                }
                else
                {
                    // und von letzten ZL den Saldo ermitteln
                    List<C_Factors> factors, results;
                    // The run uses auszahlung true and ignoreEKW false. It can change
                    // konto.Person["FFSB"] through CheckZuVersteuern.
                    C_Factors f = Zinslauf(Konto, von, bis, out factors, out results, true, false, null, true);

                    // Kontosaldo + Zinslauf und zurückgeben
                    return Convert.ToDecimal(Konto.Konto["SALDO"]) + f.Zinsgutschrift;
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex.InnerException);
            }
        }
        /// <summary>
        ///  
        /// HELPER
        ///  
        /// </summary>
        /// <param name="konto_id"></param>
        /// <param name="start"></param>
        /// <param name="xende"></param>
        /// <returns></returns>
        public static System.Data.DataTable GetTimeTableNT(long konto_id, DateTime start, DateTime xende)
        {
            try
            {
                // The end is moved to 23:59:59 so bookings on the last day fall inside the range.
                // The start is used with its time of day.
                DateTime ende = new DateTime(xende.Year, xende.Month, xende.Day, 23, 59, 59);

                // Values are bound as command parameters kid, von and bis, not written into the
                // SQL text.
                string sqltxt = string.Format("SELECT * from {0} where {1}", "T_NACHTRAEGE", ZenmeVio.DBGet.GenPara("KONTO_ID", "=", "kid"));
                sqltxt += string.Format(" AND {0} AND {1}", ZenmeVio.DBGet.GenPara("BUCHUNGS_TAG", ">=", "von"), ZenmeVio.DBGet.GenPara("BUCHUNGS_TAG", "<=", "bis"));
                // Newest first: by booking day, then by NACHTRAGS_ID, both descending. This order
                // decides which row of a day is kept below.
                sqltxt += string.Format(" ORDER BY {0} DESC, {1} DESC", "BUCHUNGS_TAG", "NACHTRAGS_ID");
                System.Data.Common.DbCommand cmd = ZenmeVio.CU_DBAccess.getInstance.Provider.CreateCommand();
                cmd.CommandText = sqltxt;
                ZenmeVio.CU_DBAccess.getInstance.CmdAddParameter(cmd, "kid", System.Data.DbType.Int64, konto_id, 0);
                ZenmeVio.CU_DBAccess.getInstance.CmdAddParameter(cmd, "von", System.Data.DbType.DateTime, start, 0);
                ZenmeVio.CU_DBAccess.getInstance.CmdAddParameter(cmd, "bis", System.Data.DbType.DateTime, ende, 0);

                System.Data.DataTable ret = null;
                System.Data.DataTable dt = ZenmeVio.CU_DBAccess.getInstance.DBRead(cmd);
                if (dt != null && dt.Rows.Count > 0)
                {
                    ret = dt.Clone();
                    // A row is kept only when its day is earlier than the previous row's day, so
                    // each day keeps its first row, the one with the highest NACHTRAGS_ID. For
                    // example, Mar 15 id 9, Mar 15 id 7 and Feb 2 id 5 keep ids 9 and 5.
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        if (i == 0)
                        {
                            ret.Rows.Add(dt.Rows[i].ItemArray);
                        }
                        else
                        {
                            DateTime dtPrev = Convert.ToDateTime(dt.Rows[i - 1]["BUCHUNGS_TAG"]).Date;
                            if (Convert.ToDateTime(dt.Rows[i]["BUCHUNGS_TAG"]).Date < dtPrev)
                            {
                                ret.Rows.Add(dt.Rows[i].ItemArray);
                            }
                        }
                    }
                }
                // Returns null when the account has no bookings in the range; callers test for
                // null.
                return ret;
            }
            catch (Exception ex)
            {
                throw new Exception("GetTimeTableNT: " + ex.Message, ex.InnerException);
            }
        }
        /// <summary>
        ///  
        /// HELPER
        ///  
        /// </summary>
        /// <param name="konto_id"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public static System.Data.DataRow GetSaldoAm(long konto_id, DateTime date)
        {
            try
            {
                // The date is moved to 23:59:59 so bookings made later on that same day still
                // count.
                DateTime xdate = new DateTime(date.Year, date.Month, date.Day, 23, 59, 59);

                string sqltxt = string.Format("SELECT * FROM {0} WHERE {1}", "T_NACHTRAEGE", ZenmeVio.DBGet.GenPara("KONTO_ID", "=", "kid"));
                sqltxt += string.Format(" AND {0}", ZenmeVio.DBGet.GenPara("BUCHUNGS_TAG", "<=", null));
                sqltxt += string.Format(" ORDER BY {0} DESC, {1} DESC", "BUCHUNGS_TAG", "NACHTRAGS_ID");
                System.Data.Common.DbCommand cmd = ZenmeVio.CU_DBAccess.getInstance.Provider.CreateCommand();
                cmd.CommandText = sqltxt;
                ZenmeVio.CU_DBAccess.getInstance.CmdAddParameter(cmd, "kid", System.Data.DbType.Int64, konto_id, 0);
                ZenmeVio.CU_DBAccess.getInstance.CmdAddParameter(cmd, "BUCHUNGS_TAG", System.Data.DbType.DateTime, xdate, 0);

                DataTable dt = ZenmeVio.CU_DBAccess.getInstance.DBRead(cmd);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Thanks to the descending order, the first row is the newest booking up to
                    // that day, with the highest NACHTRAGS_ID when a day has several. Null means
                    // no booking was found.
                    return dt.Rows[0];
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                // The message is prefixed with the method name; the inner exception of the caught
                // error is passed on.
                throw new Exception("GetSaldoAm: " + ex.Message, ex.InnerException);
            }

        }

    }
}
