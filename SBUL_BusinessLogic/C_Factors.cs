using System;

namespace SBUL_BusinessLogic
{
    /// <summary>
    /// Interest and tax figures of one time span. As an item of the factor list (CBuLoStD.GetTimespanFactors)
    /// Zinsaufwand holds the interest rate in percent and AGST/SOLI/KIST the tax rates; as a result or
    /// total (Zinslauf, ZinsKap, the GPV totals) they hold amounts in euro.
    /// </summary>
    public class C_Factors
    {
        /// <summary>How the interest rate of a span was found (bit flags).</summary>
        [Flags]
        public enum MODUS
        {
            STANDARD = 0x0000,
            STAFFEL_ZINS = 0x0001,
            OFFSET_ZINS = 0x0002,
            INDIVIDUAL_ZINS = 0x0004
        }

        /// <summary>Mode of a span with the account's individual interest rate.</summary>
        public const MODUS MODE_FOR_INDIVIDUALZINS = MODUS.INDIVIDUAL_ZINS;

        public DateTime Start;
        public DateTime Ende;
        public MODUS Modus = MODUS.STANDARD;
        /// <summary>day count fraction of the span (30E/360)</summary>
        public decimal DCF;
        /// <summary>number of accounts in a total</summary>
        public int Anzahl;

        public decimal Kontosaldo_alt;
        public decimal Kontosaldo_neu;
        /// <summary>interest rate (factor item) or gross interest (result)</summary>
        public decimal Zinsaufwand;
        /// <summary>taxable part of the interest</summary>
        public decimal zvZinsaufwand;
        /// <summary>interest credited to the account</summary>
        public decimal Zinsgutschrift;
        /// <summary>interest covered by the exemption order (Freistellungsauftrag)</summary>
        public decimal IAFSB;
        /// <summary>remaining exemption amount before and after</summary>
        public decimal FFSB_alt;
        public decimal FFSB_neu;

        /// <summary>withholding tax, solidarity surcharge and church tax (rates or amounts)</summary>
        public decimal AGST;
        public decimal SOLI;
        public decimal KIST;
        /// <summary>church tax of the first and the second holder of a joint account</summary>
        public decimal KIST_1;
        public decimal KIST_2;
        /// <summary>tax credits (Gutschriften) and the last year they were calculated for</summary>
        public decimal AGST_G;
        public decimal SOLI_G;
        public decimal KIST_G;
        public int LastYear;

        public C_Factors()
        {
        }

        public C_Factors(DateTime start, DateTime ende)
        {
            Start = start;
            Ende = ende;
        }

        /// <summary>A copy of other.</summary>
        public C_Factors(C_Factors other)
        {
            Start = other.Start;
            Ende = other.Ende;
            Modus = other.Modus;
            DCF = other.DCF;
            Anzahl = other.Anzahl;
            Kontosaldo_alt = other.Kontosaldo_alt;
            Kontosaldo_neu = other.Kontosaldo_neu;
            Zinsaufwand = other.Zinsaufwand;
            zvZinsaufwand = other.zvZinsaufwand;
            Zinsgutschrift = other.Zinsgutschrift;
            IAFSB = other.IAFSB;
            FFSB_alt = other.FFSB_alt;
            FFSB_neu = other.FFSB_neu;
            AGST = other.AGST;
            SOLI = other.SOLI;
            KIST = other.KIST;
            KIST_1 = other.KIST_1;
            KIST_2 = other.KIST_2;
            AGST_G = other.AGST_G;
            SOLI_G = other.SOLI_G;
            KIST_G = other.KIST_G;
            LastYear = other.LastYear;
        }

        /// <summary>
        /// Sum of two results: interest, tax and allowance amounts and the day count fractions are added,
        /// the span covers both. Anzahl and the two balances are taken from a unchanged: the callers count
        /// the accounts and add the balances themselves.
        /// </summary>
        public static C_Factors operator +(C_Factors a, C_Factors b)
        {
            C_Factors r = new C_Factors(a);
            if (b == null)
                return r;
            if (b.Start != DateTime.MinValue && (r.Start == DateTime.MinValue || b.Start < r.Start))
                r.Start = b.Start;
            if (b.Ende > r.Ende)
                r.Ende = b.Ende;
            r.DCF += b.DCF;
            r.Zinsaufwand += b.Zinsaufwand;
            r.zvZinsaufwand += b.zvZinsaufwand;
            r.Zinsgutschrift += b.Zinsgutschrift;
            r.IAFSB += b.IAFSB;
            r.FFSB_alt += b.FFSB_alt;
            r.FFSB_neu += b.FFSB_neu;
            r.AGST += b.AGST;
            r.SOLI += b.SOLI;
            r.KIST += b.KIST;
            r.KIST_1 += b.KIST_1;
            r.KIST_2 += b.KIST_2;
            r.AGST_G += b.AGST_G;
            r.SOLI_G += b.SOLI_G;
            r.KIST_G += b.KIST_G;
            r.LastYear = Math.Max(r.LastYear, b.LastYear);
            return r;
        }
    }
}
