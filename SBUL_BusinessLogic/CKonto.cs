using System;
using System.Data;

namespace SBUL_BusinessLogic
{
    /// <summary>
    /// A loaded account: its T_KONTEN row, first and second holder (T_PERSONEN), postings
    /// (T_NACHTRAEGE), product variant (T_GPV_STD) and tax rows (T_STEUERN), all held in Dataset,
    /// plus the fields the controllers read often.
    /// </summary>
    public class CKonto
    {
        public DataSet Dataset { get; set; }

        public DataRow Konto { get; set; }
        public DataRow Person { get; set; }
        public DataRow Person2 { get; set; }
        public DataTable Nachtraege { get; set; }
        public DataRow GPV { get; set; }
        public DataRow AGST { get; set; }
        public DataRow SOLI { get; set; }
        public DataRow KIST { get; set; }

        public long Konto_ID { get; set; }
        public long Person_ID { get; set; }
        public long Person_ID2 { get; set; }
        public long GPV_ID { get; set; }
        public long Report_ID { get; set; }

        public string KontoNr { get; set; } = string.Empty;
        public string GPVtxt { get; set; } = string.Empty;
        public string PersonenNr { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Vorname { get; set; } = string.Empty;
        public string Strasse { get; set; } = string.Empty;
        public string Ort { get; set; } = string.Empty;
        public string Notizen { get; set; } = string.Empty;

        public decimal KontoSaldo { get; set; }
        public bool StatusClosed { get; set; }
        /// <summary>Date of the last customer booking (T_KONTEN.DAT_LETZT_KUBU); MinValue when none.</summary>
        public DateTime LetzteKuBu { get; set; } = DateTime.MinValue;
    }
}
