using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ZenmeVio;

namespace SBUL_BusinessLogic
{
    /// <summary>
    /// Tax amounts of one GPV and year split by a key (federal state, denomination, religion): Split holds
    /// the deductions, Split_G the credits, Anzahl the accounts counted. Each split is stored with its
    /// report (REPORT_ID of the T_REPORTS row of the interest run), one row per key with an amount.
    /// </summary>
    public abstract class C_SplitBase<TKey>
    {
        private readonly string m_Table, m_KeyColumn;
        protected int m_Jahr;

        public long GPV_ID;
        public long REPORT_ID;
        public int Anzahl;
        public Dictionary<TKey, decimal> Split = new Dictionary<TKey, decimal>();
        public Dictionary<TKey, decimal> Split_G = new Dictionary<TKey, decimal>();

        protected C_SplitBase(string table, string keyColumn, long gpv_id, int jahr, IEnumerable<TKey> keys)
        {
            m_Table = table;
            m_KeyColumn = keyColumn;
            GPV_ID = gpv_id;
            m_Jahr = jahr;
            foreach (TKey k in keys)
            {
                Split[k] = 0m;
                Split_G[k] = 0m;
            }
        }

        /// <summary>Takes over one stored row (key, amounts, count).</summary>
        protected void Load(DataRow dr, TKey key)
        {
            REPORT_ID = DBC_Sql.Long(dr, "REPORT_ID");
            Anzahl = (int)DBC_Sql.Long(dr, "Anzahl");
            Split[key] = DBC_Sql.Dec(dr, "Split");
            Split_G[key] = DBC_Sql.Dec(dr, "Split_G");
        }

        /// <summary>Adds the amounts and count of b into this split.</summary>
        protected void AddFrom(C_SplitBase<TKey> b)
        {
            Anzahl += b.Anzahl;
            foreach (var kv in b.Split)
                Split[kv.Key] = (Split.TryGetValue(kv.Key, out decimal v) ? v : 0m) + kv.Value;
            foreach (var kv in b.Split_G)
                Split_G[kv.Key] = (Split_G.TryGetValue(kv.Key, out decimal v) ? v : 0m) + kv.Value;
        }

        protected void CopyFrom(C_SplitBase<TKey> a)
        {
            GPV_ID = a.GPV_ID;
            REPORT_ID = a.REPORT_ID;
            m_Jahr = a.m_Jahr;
            AddFrom(a);
        }

        /// <summary>Writes one row per key whose deduction or credit is not zero, all in one transaction.</summary>
        public bool DBWrite()
        {
            return DBC_Sql.Run(cn =>
            {
                DbTransaction tr = cn.BeginTransaction();
                try
                {
                    foreach (TKey k in new HashSet<TKey>(Split.Keys.Concat(Split_G.Keys)))
                    {
                        Split.TryGetValue(k, out decimal s);
                        Split_G.TryGetValue(k, out decimal g);
                        if (s != 0m || g != 0m)
                            DBC_Sql.Insert(cn, tr, m_Table, "REPORT_ID", REPORT_ID, "GPV_ID", GPV_ID, "Jahr", m_Jahr,
                                "Anzahl", Anzahl, m_KeyColumn, k, "Split", s, "Split_G", g);
                    }
                    tr.Commit();
                    return true;
                }
                catch
                {
                    tr.Rollback();
                    throw;
                }
            });
        }

        /// <summary>Writes the split; every save mode adds the rows of this report.</summary>
        public bool DBWrite(CU_Savemode mode)
        {
            return DBWrite();
        }

        protected static IEnumerable<T> Keys<T>(DataTable dt, string column, Func<object, T> conv)
        {
            if (dt != null)
                foreach (DataRow r in dt.Rows)
                    yield return conv(r[column]);
        }
    }

    /// <summary>Withholding tax per federal state (key BLAND_ID; "XX" = not attributable). Table T_REPORTS_SPLIT_BLAND.</summary>
    public class C_SplitBLand : C_SplitBase<string>
    {
        private static IEnumerable<string> AllKeys()
        {
            foreach (string k in Keys(CBuLoStD.dtBLAND, "BLAND_ID", o => o.ToString()))
                yield return k;
            yield return "XX";
        }

        public C_SplitBLand(long gpv_id, int jahr)
            : base("T_REPORTS_SPLIT_BLAND", "BLAND_ID", gpv_id, jahr, AllKeys())
        {
        }

        /// <summary>One stored row of T_REPORTS_SPLIT_BLAND.</summary>
        public C_SplitBLand(DataRow dr)
            : this(DBC_Sql.Long(dr, "GPV_ID"), (int)DBC_Sql.Long(dr, "Jahr"))
        {
            Load(dr, DBC_Sql.Str(dr, "BLAND_ID"));
        }

        public static C_SplitBLand operator +(C_SplitBLand a, C_SplitBLand b)
        {
            C_SplitBLand r = new C_SplitBLand(a.GPV_ID, a.m_Jahr);
            r.CopyFrom(a);
            r.AddFrom(b);
            return r;
        }
    }

    /// <summary>Church tax per denomination (key KONFESSION_ID). Table T_REPORTS_SPLIT_KONF.</summary>
    public class C_SplitKonf : C_SplitBase<long>
    {
        public C_SplitKonf(long gpv_id, int jahr)
            : base("T_REPORTS_SPLIT_KONF", "KONFESSION_ID", gpv_id, jahr, Keys(CBuLoStD.dtKONF, "KONFESSION_ID", Convert.ToInt64))
        {
        }

        /// <summary>One stored row of T_REPORTS_SPLIT_KONF.</summary>
        public C_SplitKonf(DataRow dr)
            : this(DBC_Sql.Long(dr, "GPV_ID"), (int)DBC_Sql.Long(dr, "Jahr"))
        {
            Load(dr, DBC_Sql.Long(dr, "KONFESSION_ID"));
        }

        public static C_SplitKonf operator +(C_SplitKonf a, C_SplitKonf b)
        {
            C_SplitKonf r = new C_SplitKonf(a.GPV_ID, a.m_Jahr);
            r.CopyFrom(a);
            r.AddFrom(b);
            return r;
        }
    }

    /// <summary>Church tax per religion of the KiStAM data (key RELIGION_ID). Table T_REPORTS_SPLIT_RELIGION.</summary>
    public class C_SplitReligion : C_SplitBase<long>
    {
        public C_SplitReligion(long gpv_id, int jahr)
            : base("T_REPORTS_SPLIT_RELIGION", "RELIGION_ID", gpv_id, jahr, Keys(CBuLoStD.dtRELIGION, "RELIGION_ID", Convert.ToInt64))
        {
        }

        /// <summary>One stored row of T_REPORTS_SPLIT_RELIGION.</summary>
        public C_SplitReligion(DataRow dr)
            : this(DBC_Sql.Long(dr, "GPV_ID"), (int)DBC_Sql.Long(dr, "Jahr"))
        {
            Load(dr, DBC_Sql.Long(dr, "RELIGION_ID"));
        }

        public static C_SplitReligion operator +(C_SplitReligion a, C_SplitReligion b)
        {
            C_SplitReligion r = new C_SplitReligion(a.GPV_ID, a.m_Jahr);
            r.CopyFrom(a);
            r.AddFrom(b);
            return r;
        }
    }
}
