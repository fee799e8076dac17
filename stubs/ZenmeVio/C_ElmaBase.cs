// Replacement of the maker's framework (ZenmeVio), written for this project: the base of the ELMA export file builders (KiStAM, AEOI, FSAK).
using System;
using System.Data;

namespace ZenmeVio
{
    /// <summary>
    /// What the files for the BZSt (ELMA procedure) have in common: the sender's data, the file number
    /// and where the file goes. The builders (C_KiStA, C_Aeoi, C_FSAK) derive from it.
    /// </summary>
    public abstract class C_ElmaBase
    {
        /// <summary>File format. xml/ascii are the AEOI names of XML and the text (CSV) format.</summary>
        public enum DateiTyp
        {
            XML = 0,
            CSV = 1,
            IAF = 2,
            xml = XML,
            ascii = CSV,
        }

        /// <summary>Where a text (CSV) file is delivered: by ELMA upload, or through the BZSt online portal (header line at the top).</summary>
        public enum DateiZiel
        {
            ELMA = 0,
            BZStOnline = 1,
        }

        public DateiTyp Dateityp { get; set; }
        public string OutPath { get; set; } = string.Empty;
        /// <summary>The file name the builder gave the current file.</summary>
        public string Filename { get; protected set; } = string.Empty;
        /// <summary>The running file number (LfdNr), zero-padded.</summary>
        public string DateiID { get; set; } = string.Empty;
        public bool IsProduktionslauf { get; set; }
        public string AuthSteuerNr { get; set; } = string.Empty;
        public string AccountID { get; set; } = string.Empty;
        public string KundeneigeneID { get; set; } = string.Empty;
        public string OrdBegriff { get; set; } = string.Empty;
        public string Institut { get; set; } = string.Empty;
        public string ZulassungsNr { get; set; } = string.Empty;
        public string Dienstleister { get; set; } = string.Empty;
        public string ZulassungsNr_DL { get; set; } = string.Empty;

        /// <summary>The highest file number (column LfdNr) used so far in the given file table (T_KISTAM_FIL, T_FSAK_FIL, T_AEOI_FIL); 0 when none.</summary>
        public static int MaxAbfrageNr(string tabelle)
        {
            // LfdNr is text, zero-padded to different widths (6 or 9 digits), so the numbers are compared here.
            int max = 0;
            DataTable dt = CU_DBAccess.getInstance.DBRead(string.Format("SELECT LfdNr FROM {0}", tabelle));
            foreach (DataRow dr in dt.Rows)
            {
                int nr;
                if (dr["LfdNr"] != DBNull.Value && int.TryParse(dr["LfdNr"].ToString().Trim(), out nr) && nr > max)
                    max = nr;
            }
            return max;
        }
    }
}
