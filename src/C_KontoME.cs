/*
 * Builds the list of supplementary entries (C_MENachtrag) for one account from a series of dated
 * balance snapshots, then hands that list to the account controller for writing. The constructor
 * keeps the account's stored Eigenkapital settings, resets those columns on the row, sorts the
 * snapshots by date and links each one to the next, so each period has a start and an end date,
 * balance and currency. CreateNt opens the list with the last booking entry. For each period it
 * then either books the balance difference directly (Summe) or runs interest calculations year by
 * year (Hoppeln), converting DM amounts along the way. Both paths write the running balance into
 * the shared account row and update m_InEuro, so later periods depend on earlier ones. Save
 * persists whatever CreateNt last built.
 */
using System;
using System.Collections.Generic;

namespace TelraRa
{
    public class C_KontoME
    {
        /// <summary>
        /// Account whose row is read and rewritten throughout: SALDO, SALDO_TXT and the
        /// Eigenkapital columns change as periods are processed.
        /// </summary>
        private readonly SBUL_BusinessLogic.CKonto m_Konto;
        private int m_Mode;
        /// <summary>
        /// Eigenkapital flag and year as they stood on the row before the constructor reset them;
        /// Summe and Hoppeln use them to decide when to call SetEKWandlung.
        /// </summary>
        private readonly bool m_EKWandlung;
        private readonly int m_EKJahr;
        /// <summary>
        /// Starts false and is set by Summe or Hoppeln once amounts are handled in euro; it then
        /// chooses "EUR" or "DM" as the currency of every later entry.
        /// </summary>
        private bool m_InEuro;
        /// <summary>
        /// The caller's own list, sorted in place by the constructor and changed later, since
        /// Hoppeln overwrites Saldo_Start and Saldo_Ende on its items.
        /// </summary>
        private readonly List<C_METask> m_NTParams;
        /// <summary>
        /// Yearly totals from the most recent Hoppeln call; each Hoppeln call resets it to null and
        /// rebuilds it in its first loop year.
        /// </summary>
        private SBUL_BusinessLogic.C_Factors m_Summen;

        /// <summary>
        /// Filled by CreateNt and passed unchanged to Write_ME in Save.
        /// </summary>
        private List<C_MENachtrag> m_Nachtraege = new List<C_MENachtrag>();
        /// <summary>
        /// Each Zinslauf year in Hoppeln appends to these lists; CreateNt does not clear them, so
        /// repeated CreateNt calls add further items.
        /// </summary>
        private readonly List<SBUL_BusinessLogic.C_Factors> m_Factors = new List<SBUL_BusinessLogic.C_Factors>();
        private readonly List<SBUL_BusinessLogic.C_Factors> m_Results = new List<SBUL_BusinessLogic.C_Factors>();

        public int Mode
        {
            get => m_Mode;
            set => m_Mode = value;
        }

        public bool InEuro => m_InEuro;

        /// <summary>
        /// Holds the result of the last CreateNt call, or an empty list if CreateNt has not run.
        /// </summary>
        public List<C_MENachtrag> Nachtraege => m_Nachtraege;

        public List<SBUL_BusinessLogic.C_Factors> Factors => m_Factors;

        public List<SBUL_BusinessLogic.C_Factors> Results => m_Results;

        public SBUL_BusinessLogic.C_Factors Summen => m_Summen;

        #region static funtions

        /// <summary>
        /// Funktion zum vergleichen zweier C_METask-Objekte bezüglich ihres Datums 
        /// </summary>
        /// <param name="t1">Erstes Objekt</param>
        /// <param name="t2">Zweites Objekt</param>
        /// <returns>1, wenn das erste Datum größer ist, -1, wenn es kleiner ist, sonst 0</returns>
        public static int CompareMETask(C_METask t1, C_METask t2)
        {
            // Sorts ascending by Datum; equal dates return 0, so their relative order after
            // List.Sort is not defined.
            if (t1.Datum > t2.Datum)
            {
                return 1;
            }
            else if (t1.Datum < t2.Datum)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }

        #endregion static funtions

        public C_KontoME(int mode, ref SBUL_BusinessLogic.CKonto konto, List<C_METask> daten)
        {
            m_Mode = mode;
            m_Konto = konto;
            m_InEuro = false;

            // The stored settings are read before the row is reset below, because later steps
            // compare against these saved values and not against the reset columns.
            if (m_Konto.Konto["Eigenkapital"] != System.DBNull.Value)
            {
                m_EKWandlung = Convert.ToBoolean(m_Konto.Konto["Eigenkapital"]);
            }
            if (m_Konto.Konto["Eigenkapital_Jahr"] != System.DBNull.Value)
            {
                m_EKJahr = Convert.ToInt32(m_Konto.Konto["Eigenkapital_Jahr"]);
            }
            m_Konto.Konto["Eigenkapital"] = false;
            m_Konto.Konto["Eigenkapital_Jahr"] = System.DBNull.Value;
            m_Konto.Konto["Eigenkapital_Typ"] = string.Empty;
            m_Konto.Konto["Eigenkapital_Datum"] = System.DBNull.Value;
            // LetzterZinslauf_Jahr is set to the year before the current year, and Import_Jahr to
            // the current year.
            m_Konto.Konto["LetzterZinslauf_Jahr"] = (ZenmeVio.CU_GV.Now.Year - 1);
            m_Konto.Konto["Import_Jahr"] = ZenmeVio.CU_GV.Now.Year;

            // Each item after the first closes the period of the item before it. With dates
            // 2000-03-01, 2005-06-01 and 2010-01-01, item 0 starts on 2000-03-01 and ends on
            // 2004-12-31 with item 1's balance and currency. Item 1 starts on 2005-06-01 and ends
            // on 2009-12-31. The last item gets no start values, because it only serves as an end
            // point.
            daten.Sort(new Comparison<C_METask>(CompareMETask));
            for (int i = 0; i < daten.Count; i++)
            {
                C_METask mt = daten[i];
                if (i > 0)
                {

                    daten[i - 1].Datum_Ende = new System.DateTime(mt.Datum.Year - 1, 12, 31);
                    daten[i - 1].Saldo_Ende = mt.Saldo;
                    daten[i - 1].WE_Ende = mt.WE;

                    if (i < (daten.Count - 1))
                    {
                        mt.Datum_Start = mt.Datum;
                        mt.Saldo_Start = mt.Saldo;
                        mt.WE_Start = mt.WE;
                    }
                }
                else
                {
                    mt.Datum_Start = mt.Datum;
                    mt.Saldo_Start = mt.Saldo;
                    mt.WE_Start = mt.WE;
                }
            }
            m_NTParams = daten;
        }

        /// <summary>
        /// Marks the row as converted for the given year, with type "I" and the current time.
        /// Afterwards Hoppeln returns nothing and Summe no longer calls this.
        /// </summary>
        private void SetEKWandlung(int jahr)
        {
            try
            {
                System.DateTime now = ZenmeVio.CU_GV.Now;
                m_Konto.Konto["Eigenkapital"] = true;
                m_Konto.Konto["Eigenkapital_Jahr"] = jahr;
                m_Konto.Konto["Eigenkapital_Typ"] = "I";
                m_Konto.Konto["Eigenkapital_Datum"] = now;
            }
            catch (Exception err)
            {
                // The rethrown exception carries the caught exception's InnerException, not the
                // caught exception itself.
                throw new Exception("KontoME.SetEKWandlung:" + err.Message, err.InnerException);
            }
        }

        /// <summary>
        /// Books the whole period as one difference entry. CreateNt takes this path when the
        /// snapshot that ends the period is checked.
        /// </summary>
        private List<C_MENachtrag> Summe(int index)
        {
            List<C_MENachtrag> retval = new List<C_MENachtrag>();
            try
            {
                decimal start = m_NTParams[index].Saldo_Start;
                decimal end = m_NTParams[index].Saldo_Ende;
                // Each flag is true when that side's currency is "DM".
                bool startAsEuro = m_NTParams[index].WE_Start == "DM";
                bool endAsEuro = m_NTParams[index].WE_Ende == "DM";
                System.DateTime endDatum = m_NTParams[index].Datum_Ende;

                // When only one side is "DM", that side is divided by DM2Euro and rounded so both
                // balances share a currency. For a "DM" start, an entry dated at the period end
                // records the converted start balance.
                if (startAsEuro != endAsEuro)
                {
                    if (startAsEuro)
                    {
                        start = ZenmeVio.CU_DCF.K_Runde(start / SBUL_BusinessLogic.GVars.getInstance.DM2Euro);
                        retval.Add(new C_MENachtrag(endDatum, SBUL_BusinessLogic.CBuLoStD.GetNTTEXTZByTechName("EURO"), "EUR", decimal.Zero, start));
                    }
                    else
                    {
                        end = ZenmeVio.CU_DCF.K_Runde(end / SBUL_BusinessLogic.GVars.getInstance.DM2Euro);
                    }
                    m_InEuro = true;
                }
                else if (!startAsEuro)
                {
                    m_InEuro = true;
                }

                // For example, start 1000 and end 1200 give an entry of 200 with balance 1200,
                // stamped 10:00 on the end date. The row balance is set to the end value.
                decimal diff = ZenmeVio.CU_DCF.K_Runde(end - start);
                m_Konto.KontoSaldo = end;
                m_Konto.Konto["SALDO"] = end;
                m_Konto.Konto["SALDO_TXT"] = end.ToString();

                retval.Add(new C_MENachtrag(new System.DateTime(endDatum.Year, endDatum.Month, endDatum.Day, 10, 0, 0), "M1", m_InEuro ? "EUR" : "DM", diff, end));

                bool tmpEK = false;
                if (m_Konto.Konto["Eigenkapital"] != System.DBNull.Value)
                {
                    tmpEK = Convert.ToBoolean((m_Konto.Konto["Eigenkapital"]));
                }
                // The conversion is marked only when the saved year lies in the period. Start year
                // 2005, end year 2010 and year 2007 qualify, and a saved year of 2011 does not.
                if (!tmpEK && m_EKWandlung)
                {
                    if (m_NTParams[index].Datum_Start.Year <= m_EKJahr)
                    {
                        if (m_NTParams[index].Datum_Ende.Year >= m_EKJahr)
                        {
                            SetEKWandlung(m_EKJahr);
                        }
                    }
                }
                return retval;
            }
            catch (Exception err)
            {
                throw new Exception("KontoME.Summe:" + err.Message, err.InnerException);
            }
        }

        /// <summary>
        /// Rebuilds the period by running Zinslauf for each calendar year from the start year to
        /// the end year. Each nonzero interest and tax amount becomes an entry, and the running
        /// balance is carried in the account row. It returns an empty list once the row's
        /// Eigenkapital is true.
        /// </summary>
        private List<C_MENachtrag> Hoppeln(int index)
        {
            List<C_MENachtrag> retval = new List<C_MENachtrag>();
            if (m_Konto.Konto["Eigenkapital"] != System.DBNull.Value)
            {
                if (Convert.ToBoolean(m_Konto.Konto["Eigenkapital"]))
                {
                    return retval;
                }
            }
            int startJahr = m_NTParams[index].Datum_Start.Year;
            int endJahr = m_NTParams[index].Datum_Ende.Year;
            // Before interest is calculated, the currency is settled by start year. For 2002 a
            // non-"EUR" start balance is converted, written to the row and the item, and booked as
            // an entry dated 2002-01-01. For later years the amounts count as euro. Earlier years
            // stay in DM until the conversion at the end of the 2001 loop pass.
            if (!m_InEuro)
            {
                if (startJahr == 2002)
                {
                    if (m_NTParams[index].WE_Start != "EUR")
                    {
                        System.DateTime dat = new System.DateTime(2002, 1, 1);
                        decimal umgerechnet = ZenmeVio.CU_DCF.K_Runde(m_NTParams[index].Saldo_Start / SBUL_BusinessLogic.GVars.getInstance.DM2Euro);
                        retval.Add(new C_MENachtrag(dat, SBUL_BusinessLogic.CBuLoStD.GetNTTEXTZByTechName("EURO"), "EUR", decimal.Zero, umgerechnet));
                        m_Konto.Konto["SALDO"] = umgerechnet;
                        m_Konto.Konto["SALDO_TXT"] = umgerechnet.ToString();
                        m_NTParams[index].Saldo_Start = umgerechnet;
                        m_InEuro = true;
                    }
                    else
                    {
                        m_InEuro = true;
                    }
                }
                else if (startJahr > 2002)
                {
                    m_InEuro = true;
                }
            }
            //Werte für Schleife initialisieren(nur einmal benutzen!)
            List<SBUL_BusinessLogic.C_Factors> factorCollection = new List<SBUL_BusinessLogic.C_Factors>();
            System.Convert.ToDateTime(m_Konto.Konto["DAT_LETZT_KUBU"]);
            System.Convert.ToDateTime(m_Konto.Konto["LETZTE_BUCH_VORL"]);
            try
            {
                List<SBUL_BusinessLogic.C_Factors> factors = null;
                List<SBUL_BusinessLogic.C_Factors> result = null;
                m_Summen = null;
                // The interest loop starts from the period's start balance, which may have just
                // been converted above.
                m_Konto.KontoSaldo = m_NTParams[index].Saldo_Start;
                m_Konto.Konto["SALDO"] = m_Konto.KontoSaldo;
                m_Konto.Konto["SALDO_TXT"] = m_Konto.KontoSaldo.ToString();
                System.DateTime ende;
                System.DateTime anfang;
                for (int j = startJahr; j <= endJahr; j++)
                {
                    // If the saved year is already behind the current loop year, the conversion is
                    // marked and no interest is computed for that year. With start 2005 and saved
                    // year 2003, the first pass breaks at once.
                    if (m_EKWandlung && m_EKJahr < j)
                    {
                        SetEKWandlung(m_EKJahr);
                        break;
                    }
                    // ende holds 1 January and anfang holds 31 December 23:59:59 of year j, passed
                    // to the C_Factors constructor and Zinslauf in this order.
                    ende = new System.DateTime(j, 1, 1);
                    anfang = new System.DateTime(j, 12, 31, 23, 59, 59);
                    if (m_Summen == null)
                    {
                        m_Summen = new SBUL_BusinessLogic.C_Factors(ende, anfang);
                        m_Summen.Kontosaldo_alt = m_Konto.KontoSaldo;
                        m_Summen.Kontosaldo_neu = m_Konto.KontoSaldo;
                    }
                    // The factors and results for each year are appended to the public lists. The
                    // running totals' Ende moves to the end of the current year.
                    SBUL_BusinessLogic.C_Factors currSummen = CCtrlKonto.getInstance.Zinslauf(m_Konto, ende, anfang, out factors, out result, false, true, null, false, true);
                    m_Factors.AddRange(factors);
                    m_Results.AddRange(result);
                    m_Summen.Ende = anfang;
                    // Nothing is booked for a year with zero interest, including its taxes.
                    // Otherwise the interest is added to the balance: 5000 plus 50 gives 5050,
                    // booked at 10:00 on 31 December with code "M2" before 2009 and "M3" from
                    // 2009.
                    if (currSummen.Zinsaufwand != decimal.Zero)
                    {
                        m_Konto.KontoSaldo = ZenmeVio.CU_DCF.K_Runde(m_Konto.KontoSaldo + currSummen.Zinsaufwand);
                        m_Konto.Konto["SALDO"] = m_Konto.KontoSaldo;
                        m_Konto.Konto["SALDO_TXT"] = m_Konto.KontoSaldo.ToString();
                        m_Summen.Kontosaldo_neu = m_Konto.KontoSaldo;
                        factorCollection.Add(currSummen);
                        retval.Add(new C_MENachtrag(new System.DateTime(anfang.Year, anfang.Month, anfang.Day, 10, 0, 0), j < 2009 ? "M2" : "M3", m_InEuro ? "EUR" : "DM", currSummen.Zinsaufwand, m_Konto.KontoSaldo));
                        // The tax fields are zeroed so that the else branch, which skips
                        // Steuerrechnung, carries no tax amounts.
                        currSummen.AGST = 0.0M;
                        currSummen.SOLI = 0.0M;
                        currSummen.KIST = 0.0M;
                        bool steuernNurMitNacht = SCUser.CCustomerCtrl.getInstance.HasFeature(3950) && SBUL_BusinessLogic.GVars.getInstance.SteuernZahltInst;
                        // From 2009, unless feature 3950 and SteuernZahltInst are both set, taxes
                        // are calculated from the last factor of the year. That requires Zinslauf
                        // to return at least one factor. Each nonzero tax is added to the balance
                        // in its own entry at 11:00, 12:00 and 13:00.
                        if (j >= 2009 && !steuernNurMitNacht)
                        {
                            CCtrlKonto.getInstance.Steuerrechnung(m_Konto, factors[factors.Count - 1], ref currSummen);
                            m_Summen.Zinsaufwand = m_Summen.Zinsaufwand + currSummen.Zinsaufwand;
                            m_Summen.zvZinsaufwand = m_Summen.zvZinsaufwand + currSummen.zvZinsaufwand;
                            m_Summen.Zinsgutschrift = m_Summen.Zinsgutschrift + currSummen.Zinsgutschrift;
                            m_Summen.AGST = m_Summen.AGST + currSummen.AGST;
                            m_Summen.SOLI = m_Summen.SOLI + currSummen.SOLI;
                            m_Summen.KIST = m_Summen.KIST + currSummen.KIST;
                            if (currSummen.AGST != decimal.Zero)
                            {
                                m_Konto.KontoSaldo = ZenmeVio.CU_DCF.K_Runde(m_Konto.KontoSaldo + currSummen.AGST);
                                m_Konto.Konto["SALDO"] = m_Konto.KontoSaldo;
                                m_Konto.Konto["SALDO_TXT"] = m_Konto.KontoSaldo.ToString();
                                m_Summen.Kontosaldo_neu = m_Konto.KontoSaldo;
                                retval.Add(new C_MENachtrag(new System.DateTime(anfang.Year, anfang.Month, anfang.Day, 11, 0, 0), "24", m_InEuro ? "EUR" : "DM", currSummen.AGST, m_Konto.KontoSaldo));
                            }
                            if (currSummen.SOLI != decimal.Zero)
                            {
                                m_Konto.KontoSaldo = ZenmeVio.CU_DCF.K_Runde(m_Konto.KontoSaldo + currSummen.SOLI);
                                m_Konto.Konto["SALDO"] = m_Konto.KontoSaldo;
                                m_Konto.Konto["SALDO_TXT"] = m_Konto.KontoSaldo.ToString();
                                m_Summen.Kontosaldo_neu = m_Konto.KontoSaldo;
                                retval.Add(new C_MENachtrag(new System.DateTime(anfang.Year, anfang.Month, anfang.Day, 12, 0, 0), "05", m_InEuro ? "EUR" : "DM", currSummen.SOLI, m_Konto.KontoSaldo));
                            }
                            if (currSummen.KIST != decimal.Zero)
                            {
                                m_Konto.KontoSaldo = ZenmeVio.CU_DCF.K_Runde(m_Konto.KontoSaldo + currSummen.KIST);
                                m_Konto.Konto["SALDO"] = m_Konto.KontoSaldo;
                                m_Konto.Konto["SALDO_TXT"] = m_Konto.KontoSaldo.ToString();
                                m_Summen.Kontosaldo_neu = m_Konto.KontoSaldo;
                                retval.Add(new C_MENachtrag(new System.DateTime(anfang.Year, anfang.Month, anfang.Day, 13, 0, 0), "X5", m_InEuro ? "EUR" : "DM", currSummen.KIST, m_Konto.KontoSaldo));
                            }
                        }
                        else
                        {
                            // Without the tax step, only interest is summed, converted by DM2Euro
                            // while still in DM. zvZinsaufwand and Zinsgutschrift are then set to
                            // that same total.
                            if (m_InEuro)
                            {
                                m_Summen.Zinsaufwand = m_Summen.Zinsaufwand + currSummen.Zinsaufwand;
                            }
                            else
                            {
                                m_Summen.Zinsaufwand = m_Summen.Zinsaufwand + ZenmeVio.CU_DCF.K_Runde(currSummen.Zinsaufwand / SBUL_BusinessLogic.GVars.getInstance.DM2Euro);
                            }
                            m_Summen.zvZinsaufwand = m_Summen.Zinsaufwand;
                            m_Summen.Zinsgutschrift = m_Summen.Zinsaufwand;
                        }
                    }
                    // A DM balance is converted after the 2001 year is processed, so the years
                    // from 2002 on run in euro.
                    if (j == 2001 && !m_InEuro)
                    {
                        //erzwungende Umrechnung
                        System.DateTime dat = new System.DateTime(2002, 1, 1);
                        m_Konto.KontoSaldo = ZenmeVio.CU_DCF.K_Runde(m_Konto.KontoSaldo / SBUL_BusinessLogic.GVars.getInstance.DM2Euro);
                        retval.Add(new C_MENachtrag(dat, SBUL_BusinessLogic.CBuLoStD.GetNTTEXTZByTechName("EURO"), "EUR", decimal.Zero, m_Konto.KontoSaldo));
                        m_Konto.Konto["SALDO"] = m_Konto.KontoSaldo;
                        m_Konto.Konto["SALDO_TXT"] = m_Konto.KontoSaldo.ToString();
                        m_InEuro = true;
                    }
                    // The conversion year is the last year computed: with saved year 2007, the
                    // loop runs 2005, 2006 and 2007, then marks the conversion and stops.
                    if (m_EKWandlung && m_EKJahr <= j)
                    {
                        SetEKWandlung(m_EKJahr);
                        break;
                    }
                }
                // An item with a zero end balance takes the computed balance.
                if (m_NTParams[index].Saldo_Ende == decimal.Zero)
                {
                    m_NTParams[index].Saldo_Ende = m_Konto.KontoSaldo;
                }
                return retval;
            }
            catch (Exception err)
            {
                throw new Exception("KontoME.Hoppeln:" + err.Message, err.InnerException);
            }
        }

        /// <summary>
        /// Builds the opening entry from the row's last booking date, booking balance and its
        /// currency; a value that cannot be converted ends up in the wrapped exception.
        /// </summary>
        private C_MENachtrag letzteBv()
        {
            try
            {
                System.DateTime dt = System.Convert.ToDateTime(m_Konto.Konto["LETZTE_BUCH_VORL"]);
                decimal bs = System.Convert.ToDecimal(m_Konto.Konto["BUCHSALDO"]);
                string bsw = m_Konto.Konto["BUCHSALDO_W"].ToString();
                return new C_MENachtrag(dt, "X1", bsw, decimal.Zero, bs);
            }
            catch (Exception err)
            {
                throw new Exception("KontoME.LetzteBV:" + err.Message);
            }
        }

        /// <summary>
        /// An empty or one-item snapshot list gives only the opening entry, because the loop runs
        /// up to Count minus one. Periods are processed in date order, and that order matters
        /// because each one updates the shared balance and currency state.
        /// </summary>
        public List<C_MENachtrag> CreateNt()
        {
            try
            {
                if (m_Nachtraege == null)
                {
                    m_Nachtraege = new List<C_MENachtrag>();
                }
                else
                {
                    m_Nachtraege.Clear();
                }
                m_Nachtraege.Add(letzteBv());
                for (int i = 0; i < (m_NTParams.Count - 1); i++)
                {
                    // The flag on the snapshot that ends the period picks the path: checked uses
                    // Summe, unchecked uses Hoppeln.
                    if (m_NTParams[i + 1].IsChecked)
                    {
                        m_Nachtraege.AddRange(Summe(i));
                    }
                    else
                    {
                        m_Nachtraege.AddRange(Hoppeln(i));
                    }
                }
                return m_Nachtraege;
            }
            catch (Exception err)
            {
                throw new Exception("KontoME.CreateNT:" + err.Message);
            }
        }

        /// <summary>
        /// Returns Write_ME's result for the account row and the entries from the last CreateNt
        /// call.
        /// </summary>
        public bool Save(ZenmeVio.CU_Savemode sm_person)
        {
            try
            {
                return CCtrlKonto.getInstance.Write_ME(m_Konto, sm_person, m_Nachtraege);
            }
            catch (Exception err)
            {
                throw new Exception("KontoME.Save:" + err.Message);
            }
        }
    }
}
