using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ZenmeVio;

namespace SBUL_BusinessLogic
{
    /// <summary>
    /// Tax amounts of one GPV and year split by a key (federal state, denomination, religion): Split holds
    /// the deductions, Split_G the credits, Anzahl the accounts counted. Each split is stored with its
    /// report (REPORT_ID of the T_REPORTS row of the interest run), one row per key with an amount.
    /// TSplit is the kind of split (the deriving class); what the kinds differ in is given by an Art.
    /// </summary>
    public abstract class C_SplitBase<TSplit, TKey> where TSplit : C_SplitBase<TSplit, TKey>
    {
        /// <summary>
        /// A kind of split: its table and key column, the table its keys come from (read anew for every split,
        /// every key starting at 0) and keys beyond it, how a key is read from a row, and how a new split of the kind is made.
        /// </summary>
        protected sealed class Art
        {
            public string Table, KeyColumn;
            public Func<DataTable> KeyTable;
            public TKey[] MehrKeys = new TKey[0];
            public Func<DataRow, string, TKey> Key;
            public Func<long, int, TSplit> Neu;
        }

        private readonly Art m_Art;
        private int m_Jahr;

        public long GPV_ID;
        public long REPORT_ID;
        public int Anzahl;
        public Dictionary<TKey, decimal> Split = new Dictionary<TKey, decimal>();
        public Dictionary<TKey, decimal> Split_G = new Dictionary<TKey, decimal>();

        protected C_SplitBase(Art art, long gpv_id, int jahr)
        {
            m_Art = art;
            GPV_ID = gpv_id;
            m_Jahr = jahr;
            DataTable dt = art.KeyTable();
            if (dt != null)
                foreach (DataRow r in dt.Rows)
                    Init(art.Key(r, art.KeyColumn));
            foreach (TKey k in art.MehrKeys)
                Init(k);
        }

        /// <summary>One stored row of the split's table (key, amounts, count).</summary>
        protected C_SplitBase(Art art, DataRow dr)
            : this(art, DBC_Sql.Long(dr, "GPV_ID"), (int)DBC_Sql.Long(dr, "Jahr"))
        {
            REPORT_ID = DBC_Sql.Long(dr, "REPORT_ID");
            Anzahl = (int)DBC_Sql.Long(dr, "Anzahl");
            TKey key = art.Key(dr, art.KeyColumn);
            Split[key] = DBC_Sql.Dec(dr, "Split");
            Split_G[key] = DBC_Sql.Dec(dr, "Split_G");
        }

        private void Init(TKey k)
        {
            Split[k] = 0m;
            Split_G[k] = 0m;
        }

        /// <summary>Adds the amounts and count of b into this split.</summary>
        private void AddFrom(C_SplitBase<TSplit, TKey> b)
        {
            Anzahl += b.Anzahl;
            foreach (var kv in b.Split)
                Split[kv.Key] = (Split.TryGetValue(kv.Key, out decimal v) ? v : 0m) + kv.Value;
            foreach (var kv in b.Split_G)
                Split_G[kv.Key] = (Split_G.TryGetValue(kv.Key, out decimal v) ? v : 0m) + kv.Value;
        }

        /// <summary>A new split with the GPV, report and year of a and the amounts and counts of a and b.</summary>
        public static TSplit operator +(C_SplitBase<TSplit, TKey> a, C_SplitBase<TSplit, TKey> b)
        {
            TSplit r = a.m_Art.Neu(a.GPV_ID, a.m_Jahr);
            r.REPORT_ID = a.REPORT_ID;
            r.AddFrom(a);
            r.AddFrom(b);
            return r;
        }

        /// <summary>Writes one row per key whose deduction or credit is not zero, all in one transaction.</summary>
        public bool DBWrite()
        {
            DBC_Sql.InTransaction(null, cmd =>
            {
                foreach (TKey k in new HashSet<TKey>(Split.Keys.Concat(Split_G.Keys)))
                {
                    Split.TryGetValue(k, out decimal s);
                    Split_G.TryGetValue(k, out decimal g);
                    if (s != 0m || g != 0m)
                        DBC_Sql.Insert(cmd.Connection, cmd.Transaction, m_Art.Table, "REPORT_ID", REPORT_ID, "GPV_ID", GPV_ID, "Jahr", m_Jahr,
                            "Anzahl", Anzahl, m_Art.KeyColumn, k, "Split", s, "Split_G", g);
                }
            });
            return true;
        }

        /// <summary>Writes the split; every save mode adds the rows of this report.</summary>
        public bool DBWrite(CU_Savemode mode)
        {
            return DBWrite();
        }
    }

    /// <summary>Withholding tax per federal state (key BLAND_ID; "XX" = not attributable). Table T_REPORTS_SPLIT_BLAND.</summary>
    public class C_SplitBLand : C_SplitBase<C_SplitBLand, string>
    {
        private static readonly Art s_Art = new Art { Table = "T_REPORTS_SPLIT_BLAND", KeyColumn = "BLAND_ID", KeyTable = () => CBuLoStD.dtBLAND,
            MehrKeys = new[] { "XX" }, Key = DBC_Sql.Str, Neu = (gpv_id, jahr) => new C_SplitBLand(gpv_id, jahr) };

        public C_SplitBLand(long gpv_id, int jahr) : base(s_Art, gpv_id, jahr) { }

        public C_SplitBLand(DataRow dr) : base(s_Art, dr) { }
    }

    /// <summary>Church tax per denomination (key KONFESSION_ID). Table T_REPORTS_SPLIT_KONF.</summary>
    public class C_SplitKonf : C_SplitBase<C_SplitKonf, long>
    {
        private static readonly Art s_Art = new Art { Table = "T_REPORTS_SPLIT_KONF", KeyColumn = "KONFESSION_ID", KeyTable = () => CBuLoStD.dtKONF,
            Key = DBC_Sql.Long, Neu = (gpv_id, jahr) => new C_SplitKonf(gpv_id, jahr) };

        public C_SplitKonf(long gpv_id, int jahr) : base(s_Art, gpv_id, jahr) { }

        public C_SplitKonf(DataRow dr) : base(s_Art, dr) { }
    }

    /// <summary>Church tax per religion of the KiStAM data (key RELIGION_ID). Table T_REPORTS_SPLIT_RELIGION.</summary>
    public class C_SplitReligion : C_SplitBase<C_SplitReligion, long>
    {
        private static readonly Art s_Art = new Art { Table = "T_REPORTS_SPLIT_RELIGION", KeyColumn = "RELIGION_ID", KeyTable = () => CBuLoStD.dtRELIGION,
            Key = DBC_Sql.Long, Neu = (gpv_id, jahr) => new C_SplitReligion(gpv_id, jahr) };

        public C_SplitReligion(long gpv_id, int jahr) : base(s_Art, gpv_id, jahr) { }

        public C_SplitReligion(DataRow dr) : base(s_Art, dr) { }
    }
}
