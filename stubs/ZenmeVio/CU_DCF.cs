// Replacement of the maker's framework (ZenmeVio), written for this project: commercial rounding and the 30E/360 day count.
using System;

namespace ZenmeVio
{
    public static class CU_DCF
    {
        /// <summary>Commercial rounding (half away from zero), to cents unless told otherwise: 0.005 → 0.01, -0.005 → -0.01.</summary>
        public static decimal K_Runde(decimal betrag, int stellen = 2)
        {
            return Math.Round(betrag, stellen, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The day count fraction of a period after 30E/360: days / 360, with
        /// days = 360*(y2-y1) + 30*(m2-m1) + (d2-d1) and day 31 taken as 30 on both ends.
        /// The period starts on start's day. It ends on ende's day (exclusive), unless the end day is
        /// counted: tageswechsel (interest runs through the end day) or dodcf (the period is followed by
        /// another one, so it runs up to the next period's first day). A whole month so counts 30 days.
        /// </summary>
        public static decimal get30E_360(DateTime start, DateTime ende, bool tageswechsel, bool dodcf)
        {
            DateTime bis = ende.Date;
            if (tageswechsel || dodcf)
                bis = bis.AddDays(1);
            return Tage30E_360(start.Date, bis) / 360m;
        }

        private static int Tage30E_360(DateTime von, DateTime bis)
        {
            int d1 = Math.Min(von.Day, 30);
            int d2 = Math.Min(bis.Day, 30);
            return 360 * (bis.Year - von.Year) + 30 * (bis.Month - von.Month) + (d2 - d1);
        }
    }
}
