using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

using ZenmeVio;
using SCUser;

namespace SBUL_BusinessLogic
{
    /// <summary>
    /// Reads and writes of accounts (T_KONTEN), persons (T_PERSONEN), postings (T_NACHTRAEGE),
    /// bookings (T_BUCHUNGEN) and technical accounts (T_TECHKONTEN): interest run, deposits and
    /// withdrawals, closings, deletions and the account lists of the reports.
    /// Writes with a DbCommand argument run in the caller's connection and transaction.
    /// </summary>
    public static class CBuloKonto
    {
        private static int m_iUmsatz = 0;

        #region Helpers

        /// <summary>Reads on the caller's connection and transaction.</summary>
        private static DataTable Read(DbCommand cmd, string sql, params object[] para)
        {
            return CU_DBAccess.getInstance.DBCTRead(DBC_Sql.Prepare(cmd, sql, para), cmd.Connection, cmd.Transaction);
        }

        private static int Exec(DbCommand cmd, string sql, params object[] para)
        {
            return DBC_Sql.Prepare(cmd, sql, para).ExecuteNonQuery();
        }

        private static object Scalar(DbCommand cmd, string sql, params object[] para)
        {
            return DBC_Sql.Prepare(cmd, sql, para).ExecuteScalar();
        }

        private static long ToLong(object o)
        {
            return (o == null || o == DBNull.Value) ? 0L : Convert.ToInt64(o);
        }

        private static decimal ToDec(object o)
        {
            return (o == null || o == DBNull.Value) ? 0.0m : Convert.ToDecimal(o);
        }

        /// <summary>The ids of a list like "1,2 3" or "'12','15'"; anything else is skipped.</summary>
        private static List<long> ParseIDs(string ids)
        {
            List<long> ret = new List<long>();
            if (string.IsNullOrEmpty(ids)) return ret;
            foreach (string s in ids.Split(new[] { ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                long l;
                if (long.TryParse(s.Trim().Trim('\''), out l)) ret.Add(l);
            }
            return ret;
        }

        /// <summary>"@p0,@p1,…" for the ids, with the parameters appended to para.</summary>
        private static string InList(List<long> ids, List<object> para, string prefix)
        {
            if (ids.Count == 0) return "NULL";
            List<string> names = new List<string>();
            for (int i = 0; i < ids.Count; i++)
            {
                string n = prefix + i;
                names.Add("@" + n);
                para.Add(n);
                para.Add(ids[i]);
            }
            return string.Join(",", names);
        }

        /// <summary>The GPV_IDs of a selection given as ids or tech names, separated by commas or semicolons.</summary>
        private static List<long> GpvIDs(string selected)
        {
            List<long> ret = new List<long>();
            if (string.IsNullOrEmpty(selected)) return ret;
            foreach (string s in selected.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = s.Trim().Trim('\'');
                long l;
                if (long.TryParse(t, out l))
                {
                    ret.Add(l);
                }
                else if ((l = CBuLoStD.GetGPVIDfromTechName(t)) > 0)
                {
                    ret.Add(l);
                }
            }
            return ret;
        }

        /// <summary>
        /// Inserts one posting (T_NACHTRAEGE) of the account row konto within cmd's transaction: text key textz,
        /// amount signed, the balance after it, quelle 'A' (interest run, closing) or 'B' (booking), zusatz
        /// (e.g. the payer) as additional text.
        /// </summary>
        public static void Nachtrag_Insert(DbCommand cmd, DataRow konto, long transID, DateTime tag, string textz, decimal betrag, decimal saldo, char quelle, string zusatz)
        {
            string kontonr = konto["KONTONR"].ToString();
            Exec(cmd, "INSERT INTO T_NACHTRAEGE (KONTO_ID, TRANS_ID, UMSATZ_ID, KONTONR, NR_ZUSATZ, AKTIONS_NAME, BUCHUNGS_TAG, NACHTRAGS_ART, NACHTRAGS_TEXTZ, WAEHRUNGS_SCHL, NACHTRAGS_BETRAG, BETRAGS_TXT, KontoSaldo, KontoSaldo_Quelle, sollhaben, ZUSATZTXT, Status, ValidSince, ChangedBy, RevisionsNr) " +
                "VALUES (@KONTO_ID, @TRANS_ID, @UMSATZ_ID, @KONTONR, @NR_ZUSATZ, @AKTIONS_NAME, @BUCHUNGS_TAG, '3', @TEXTZ, 'EUR', @BETRAG, @BETRAGS_TXT, @SALDO, @QUELLE, @SH, @ZUSATZ, 1, @VS, @CB, 0)",
                "KONTO_ID", Convert.ToInt64(konto["KONTO_ID"]), "TRANS_ID", transID, "UMSATZ_ID", CreateUmsatzID(kontonr, textz),
                "KONTONR", kontonr, "NR_ZUSATZ", konto["NR_ZUSATZ"].ToString(), "AKTIONS_NAME", konto["AKTIONS_NAME"].ToString(),
                "BUCHUNGS_TAG", CU_DBAccess.OleDbTime(tag), "TEXTZ", textz, "BETRAG", betrag, "BETRAGS_TXT", betrag.ToString(),
                "SALDO", saldo, "QUELLE", quelle.ToString(), "SH", betrag > 0.0m ? "H" : "S", "ZUSATZ", zusatz,
                "VS", CU_DBAccess.OleDbTime(CU_GV.Now), "CB", CUser.getInstance.WinLogin);
        }

        private static void History(DbCommand cmd, long transID, string table, long id, string grund)
        {
            CU_DBAccess.getInstance.DBCTWriteHistory(transID, table, id, CUser.getInstance.USER_ID, grund, cmd.Connection, cmd.Transaction);
        }

        #endregion

        #region Account and person reads

        /// <summary>The T_KONTEN row of the account (empty table when missing).</summary>
        public static DataTable ReadKonto(long kontoID)
        {
            return DBC_Sql.Read("SELECT * FROM T_KONTEN WHERE KONTO_ID=@KONTO_ID", "KONTO_ID", kontoID);
        }

        /// <summary>The account row (with the payout targets of tenant and landlord) for the MKK letters.</summary>
        public static DataTable GetKonto(long kontoID)
        {
            return ReadKonto(kontoID);
        }

        /// <summary>The T_PERSONEN row of the person; felder is a column list, "" for all columns.</summary>
        public static DataTable ReadPerson(long personID, string felder)
        {
            string cols = string.IsNullOrEmpty(felder) ? "*" : felder;
            return DBC_Sql.Read(string.Format("SELECT {0} FROM T_PERSONEN WHERE PERSON_ID=@PERSON_ID", cols), "PERSON_ID", personID);
        }

        /// <summary>
        /// The postings of the account in booking order (BUCHUNGS_TAG, NACHTRAGS_ID); with a transID
        /// above 0 only those of that transaction.
        /// </summary>
        public static DataTable ReadNachtraege(long transID, long kontoID)
        {
            if (transID > 0)
                return DBC_Sql.Read("SELECT * FROM T_NACHTRAEGE WHERE KONTO_ID=@KONTO_ID AND TRANS_ID=@TRANS_ID ORDER BY BUCHUNGS_TAG, NACHTRAGS_ID",
                    "KONTO_ID", kontoID, "TRANS_ID", transID);
            return DBC_Sql.Read("SELECT * FROM T_NACHTRAEGE WHERE KONTO_ID=@KONTO_ID ORDER BY BUCHUNGS_TAG, NACHTRAGS_ID", "KONTO_ID", kontoID);
        }

        /// <summary>Trust account: the account's product variant is held in trust (T_GPV_STD.Eigentumsart 'T').</summary>
        public static bool IsTreuhandkonto(long kontoID)
        {
            DataTable dt = DBC_Sql.Read("SELECT G.Eigentumsart FROM T_KONTEN K INNER JOIN T_GPV_STD G ON G.GPV_ID=K.GPV_ID WHERE K.KONTO_ID=@KONTO_ID",
                "KONTO_ID", kontoID);
            return dt.Rows.Count > 0 && dt.Rows[0][0].ToString().Trim().ToUpper() == "T";
        }

        private const string m_sAktiv = "Status=1 AND StatusClosed=0";

        public static long GetAnzahlAktiveKonten()
        {
            return ToLong(DBC_Sql.Read("SELECT COUNT(*) FROM T_KONTEN WHERE " + m_sAktiv).Rows[0][0]);
        }

        public static DataTable ReadAktiveKontoIDs()
        {
            return DBC_Sql.Read("SELECT KONTO_ID FROM T_KONTEN WHERE " + m_sAktiv + " ORDER BY KONTO_ID");
        }

        #endregion

        #region Interest run

        // Accounts of the interest run: open, not deleted, in an existing product variant.
        private const string m_sZinslauf = "FROM T_KONTEN K INNER JOIN T_GPV_STD G ON G.GPV_ID=K.GPV_ID WHERE K.Status=1 AND K.StatusClosed=0";

        public static long GetAnzahlAktiveKontenFuerZinslauf()
        {
            return ToLong(DBC_Sql.Read("SELECT COUNT(*) " + m_sZinslauf).Rows[0][0]);
        }

        public static DataTable ReadKontoIDsZinslauf()
        {
            return DBC_Sql.Read("SELECT K.KONTO_ID, K.GPV_ID " + m_sZinslauf + " ORDER BY K.KONTO_ID");
        }

        /// <summary>As GetAnzahlAktiveKontenFuerZinslauf for the GPVs selected (ids or tech names, comma-separated).</summary>
        public static long GetAnzahlAktiveKontenFuerZinslaufGPV(string sSelectedGPV)
        {
            List<object> para = new List<object>();
            string inl = InList(GpvIDs(sSelectedGPV), para, "g");
            return ToLong(DBC_Sql.Read("SELECT COUNT(*) " + m_sZinslauf + " AND K.GPV_ID IN (" + inl + ")", para.ToArray()).Rows[0][0]);
        }

        public static DataTable ReadKontoIDsZinslaufGPV(string sSelectedGPV)
        {
            List<object> para = new List<object>();
            string inl = InList(GpvIDs(sSelectedGPV), para, "g");
            return DBC_Sql.Read("SELECT K.KONTO_ID, K.GPV_ID " + m_sZinslauf + " AND K.GPV_ID IN (" + inl + ") ORDER BY K.KONTO_ID", para.ToArray());
        }

        /// <summary>The year of the last annual interest run (T_REPORTS type 'Z'), 0 when none.</summary>
        public static int GetLetztesZinslaufJahr()
        {
            object o = DBC_Sql.Read("SELECT MAX(Jahr) FROM T_REPORTS WHERE Typ='Z'").Rows[0][0];
            return o == DBNull.Value ? 0 : Convert.ToInt32(o);
        }

        /// <summary>
        /// Books the year's interest and taxes of the account in one transaction: a posting each
        /// for interest, withholding tax, solidarity surcharge, church tax and tax credits (zero
        /// amounts are left out) dated ende, the new balance factors.Kontosaldo_neu in T_KONTEN
        /// and the holder's remaining allowance (Person FFSB).
        /// </summary>
        public static bool JahresZinslauf_DBWrite(CKonto konto, C_Factors factors, DateTime ende, long transID)
        {
            decimal agst = CU_DCF.K_Runde(factors.AGST);
            decimal kist = CU_DCF.K_Runde(factors.KIST);
            decimal gut = CU_DCF.K_Runde(factors.AGST_G + factors.SOLI_G + factors.KIST_G);
            decimal neu = factors.Kontosaldo_neu;
            // The interest is booked as calculated (Zinsaufwand). The surcharge, which Steuerrechnung
            // keeps to three decimals and which only the net credit rounds (100 - 25 - 1.375 = 73.63),
            // takes what remains (-1.37), so the postings add up to the new balance.
            decimal zins = factors.SOLI != 0m ? CU_DCF.K_Runde(factors.Zinsaufwand) : neu - factors.Kontosaldo_alt - agst - kist - gut;
            decimal soli = neu - factors.Kontosaldo_alt - zins - agst - kist - gut;
            // The tax certificate and the GPV totals, made from factors after this write, state the surcharge as booked.
            if (factors.SOLI != 0m)
                factors.SOLI = soli;

            DBC_Sql.InTransaction(null, cmd =>
            {
                History(cmd, transID, "T_KONTEN", konto.Konto_ID, "Jahreszinslauf");
                decimal saldo = factors.Kontosaldo_alt;
                foreach (var nt in new[] { Tuple.Create("ZINS", zins), Tuple.Create("AGST", agst), Tuple.Create("SOLI", soli), Tuple.Create("KIST", kist), Tuple.Create("STGS", gut) })
                {
                    if (nt.Item2 == 0.0m) continue;
                    saldo += nt.Item2;
                    Nachtrag_Insert(cmd, konto.Konto, transID, ende, CBuLoStD.GetNTTEXTZByTechName(nt.Item1), nt.Item2, saldo, 'A', "");
                }
                Exec(cmd, "UPDATE T_KONTEN SET SALDO=@SALDO, SALDO_TXT=@SALDO_TXT, ValidSince=@VS, ChangedBy=@CB WHERE KONTO_ID=@KONTO_ID",
                    "SALDO", neu, "SALDO_TXT", neu.ToString(), "VS", CU_DBAccess.OleDbTime(CU_GV.Now), "CB", CUser.getInstance.WinLogin, "KONTO_ID", konto.Konto_ID);
                if (konto.Person["FFSB"] != DBNull.Value)
                {
                    Exec(cmd, "UPDATE T_PERSONEN SET FFSB=@FFSB WHERE PERSON_ID=@PERSON_ID",
                        "FFSB", Convert.ToDecimal(konto.Person["FFSB"]), "PERSON_ID", konto.Person_ID);
                }
            });

            konto.Konto["SALDO"] = neu;
            konto.KontoSaldo = neu;
            return true;
        }

        /// <summary>
        /// Marks the account as run for ende's year (LetzterZinslauf_Jahr); with eigenkapital it
        /// becomes equity of year ekJahr (type 'Z', dated ende), its interest last paid in this run
        /// (LetzteVerzinsung).
        /// </summary>
        public static void UpdateKontoZinslauf(long kontoID, DateTime ende, bool eigenkapital, int ekJahr)
        {
            if (eigenkapital)
            {
                DBC_Sql.Execute("UPDATE T_KONTEN SET LetzterZinslauf_Jahr=@LZ, Eigenkapital=1, Eigenkapital_Typ='Z', Eigenkapital_Jahr=@Jahr, Eigenkapital_Datum=@Datum, LetzteVerzinsung=@LZ WHERE KONTO_ID=@KONTO_ID",
                    "LZ", ende.Year, "Jahr", ekJahr, "Datum", ende.Date, "KONTO_ID", kontoID);
            }
            else
            {
                DBC_Sql.Execute("UPDATE T_KONTEN SET LetzterZinslauf_Jahr=@LZ WHERE KONTO_ID=@KONTO_ID", "LZ", ende.Year, "KONTO_ID", kontoID);
            }
        }

        /// <summary>
        /// Conversion to equity is due when neither the last customer booking nor the last
        /// passbook presentation lies after the cutoff (MinValue: none).
        /// </summary>
        public static bool CheckEigenkapital(DateTime stichtag, DateTime letzteKuBu, DateTime letzteBuchVorl)
        {
            return letzteKuBu <= stichtag && letzteBuchVorl <= stichtag;
        }

        /// <summary>
        /// Interest suspension: the account was last in an interest run (LetzterZinslauf_Jahr)
        /// for a year before the year preceding stichtag; jahr is that year (0 without any run).
        /// </summary>
        public static bool Zinsaussetzung(CKonto konto, DateTime stichtag, out int jahr)
        {
            jahr = (int)ToLong(konto.Konto["LetzterZinslauf_Jahr"]);
            return jahr > 0 && jahr < stichtag.Year - 1;
        }

        #endregion

        #region Deposit, withdrawal, closing

        /// <summary>
        /// Writes a deposit or withdrawal: the posting (betrag signed, dated today) and the account
        /// with the balance already set in konto.Konto["SALDO"] and today as last customer booking.
        /// </summary>
        public static bool EinAuszahlung_DBWrite(CKonto konto, decimal betrag, bool auszahlung, long transID)
        {
            decimal saldo = Convert.ToDecimal(konto.Konto["SALDO"]);
            DateTime jetzt = CU_DBAccess.OleDbTime(CU_GV.Now);
            DBC_Sql.InTransaction(null, cmd =>
            {
                History(cmd, transID, "T_KONTEN", konto.Konto_ID, auszahlung ? "Auszahlung" : "Einzahlung");
                Nachtrag_Insert(cmd, konto.Konto, transID, jetzt, CBuLoStD.GetNTTEXTZByTechName(auszahlung ? "AUSZ" : "EINZ"), betrag, saldo, 'B', "");
                Exec(cmd, "UPDATE T_KONTEN SET SALDO=@SALDO, SALDO_TXT=@SALDO_TXT, DAT_LETZT_KUBU=@KUBU, ValidSince=@VS, ChangedBy=@CB WHERE KONTO_ID=@KONTO_ID",
                    "SALDO", saldo, "SALDO_TXT", saldo.ToString(), "KUBU", jetzt, "VS", jetzt, "CB", CUser.getInstance.WinLogin, "KONTO_ID", konto.Konto_ID);
            });
            konto.Konto["DAT_LETZT_KUBU"] = jetzt;
            konto.LetzteKuBu = jetzt;
            return true;
        }

        /// <summary>
        /// Closes the account in one transaction: the payout posting of factors.Kontosaldo_neu dated
        /// ende; the account gets balance 0, StatusClosed, the closing date ende, the payout and the
        /// split RZA_Mieter/RZA_WU set in konto.Konto. buchungen and massenauflsg are not read (the
        /// caller passes no postings; the mass-closing checks are its own).
        /// </summary>
        public static bool Ausbuchen_DBWrite(CKonto konto, C_Factors factors, DateTime ende, DataTable buchungen, long transID, MassA massenauflsg)
        {
            decimal auszahlung = factors.Kontosaldo_neu;
            DBC_Sql.InTransaction(null, cmd =>
            {
                History(cmd, transID, "T_KONTEN", konto.Konto_ID, "Kontoauflösung");
                Nachtrag_Insert(cmd, konto.Konto, transID, ende, CBuLoStD.GetNTTEXTZByTechName("AUFL"), -auszahlung, 0.0m, 'A', "");
                Exec(cmd, "UPDATE T_KONTEN SET SALDO=0, SALDO_TXT='0', StatusClosed=1, Aufloesungsdatum=@AD, Auszahlung=@AUSZ, RZA_Mieter=@RZAM, RZA_WU=@RZAW, ValidSince=@VS, ChangedBy=@CB WHERE KONTO_ID=@KONTO_ID",
                    "AD", CU_DBAccess.OleDbTime(ende), "AUSZ", auszahlung, "RZAM", ToDec(konto.Konto["RZA_Mieter"]), "RZAW", ToDec(konto.Konto["RZA_WU"]),
                    "VS", CU_DBAccess.OleDbTime(CU_GV.Now), "CB", CUser.getInstance.WinLogin, "KONTO_ID", konto.Konto_ID);
            });

            konto.Konto["SALDO"] = 0.0m;
            konto.Konto["StatusClosed"] = true;
            konto.Konto["Aufloesungsdatum"] = ende;
            konto.KontoSaldo = 0.0m;
            konto.StatusClosed = true;
            return true;
        }

        /// <summary>A free UMSATZ_ID for a posting: account number, text key, time and a running number.</summary>
        public static string CreateUmsatzID(string kontonr, string textz)
        {
            int n = System.Threading.Interlocked.Increment(ref m_iUmsatz) % 10000;
            return string.Format("{0}{1}{2:yyMMddHHmmss}{3:D4}", (kontonr ?? "").Trim(), (textz ?? "").Trim(), CU_GV.Now, n);
        }

        public static void UpdateKontoIBAN(long kontoID, string iban)
        {
            DBC_Sql.Execute("UPDATE T_KONTEN SET IBAN=@IBAN WHERE KONTO_ID=@KONTO_ID", "IBAN", iban, "KONTO_ID", kontoID);
        }

        #endregion

        #region Equity conversion (UEK-Wandlung)

        /// <summary>The date condition of the conversion modes (1 passbook, 2 customer booking, 3 both, 4 either).</summary>
        private static string EKWBedingung(int modus)
        {
            switch (modus)
            {
                case 1: return " AND LETZTE_BUCH_VORL<=@Stichtag";
                case 2: return " AND DAT_LETZT_KUBU<=@Stichtag";
                case 3: return " AND LETZTE_BUCH_VORL<=@Stichtag AND DAT_LETZT_KUBU<=@Stichtag";
                case 4: return " AND (LETZTE_BUCH_VORL<=@Stichtag OR DAT_LETZT_KUBU<=@Stichtag)";
                default: return "";
            }
        }

        private static int AnzahlEKW(DataTable dt, ref decimal salden)
        {
            salden = ToDec(dt.Rows[0][1]);
            return Convert.ToInt32(dt.Rows[0][0]);
        }

        /// <summary>
        /// Number and balance sum of the open accounts not yet equity that a conversion with
        /// stichtag and modus would convert; gpvID 0 for all variants.
        /// </summary>
        public static int AnzahlKontenEKW(long gpvID, DateTime stichtag, int modus, ref decimal salden)
        {
            return AnzahlEKW(DBC_Sql.Read(EKWSql(gpvID, modus), "GPV_ID", gpvID, "Stichtag", stichtag), ref salden);
        }

        public static int AnzahlKontenEKW(DbCommand cmd, long gpvID, DateTime stichtag, int modus, ref decimal salden)
        {
            return AnzahlEKW(Read(cmd, EKWSql(gpvID, modus), "GPV_ID", gpvID, "Stichtag", stichtag), ref salden);
        }

        private static string EKWSql(long gpvID, int modus)
        {
            return "SELECT COUNT(*), SUM(SALDO) FROM T_KONTEN WHERE StatusClosed=0 AND Eigenkapital=0"
                + (gpvID > 0 ? " AND GPV_ID=@GPV_ID" : "") + EKWBedingung(modus);
        }

        /// <summary>
        /// As AnzahlKontenEKW for the listed accounts (sKonten, or the KONTO_ID column of dtKonten
        /// when sKonten is empty) of one variant.
        /// </summary>
        public static int AnzahlKontenEKW2(DbCommand cmd, long gpvID, DataTable dtKonten, string sKonten, ref decimal salden)
        {
            List<long> ids = ParseIDs(sKonten);
            if (ids.Count == 0 && dtKonten != null)
                ids = dtKonten.Rows.Cast<DataRow>().Select(r => ToLong(r["KONTO_ID"])).ToList();
            List<object> para = new List<object> { "GPV_ID", gpvID };
            string inl = InList(ids, para, "k");
            return AnzahlEKW(Read(cmd, "SELECT COUNT(*), SUM(SALDO) FROM T_KONTEN WHERE StatusClosed=0 AND Eigenkapital=0 AND GPV_ID=@GPV_ID AND KONTO_ID IN (" + inl + ")",
                para.ToArray()), ref salden);
        }

        /// <summary>
        /// Open accounts of the variant (0: all) by whole years without activity up to the end of
        /// jahr (columns Jahre, Anzahl_VZ, Saldo_VZ, Anzahl_EK, Saldo_EK), activity as the
        /// conversion mode counts it (1 passbook, 2 customer booking, 3 both, else either).
        /// </summary>
        public static DataTable GetAnzahlSummeNachEKJahren(long gpvID, int jahr, int modus)
        {
            DataTable src = DBC_Sql.Read("SELECT SALDO, Eigenkapital, LETZTE_BUCH_VORL, DAT_LETZT_KUBU FROM T_KONTEN WHERE Status=1 AND StatusClosed=0"
                + (gpvID > 0 ? " AND GPV_ID=@GPV_ID" : ""), "GPV_ID", gpvID);
            SortedDictionary<int, decimal[]> jahre = new SortedDictionary<int, decimal[]>();
            foreach (DataRow r in src.Rows)
            {
                int j1 = r["LETZTE_BUCH_VORL"] == DBNull.Value ? 0 : Convert.ToDateTime(r["LETZTE_BUCH_VORL"]).Year;
                int j2 = r["DAT_LETZT_KUBU"] == DBNull.Value ? 0 : Convert.ToDateTime(r["DAT_LETZT_KUBU"]).Year;
                int letzt = modus == 1 ? j1 : modus == 2 ? j2 : modus == 3 ? Math.Max(j1, j2) : Math.Min(j1, j2);
                int n = letzt == 0 ? jahr : Math.Max(0, jahr - letzt);
                if (!jahre.ContainsKey(n)) jahre[n] = new decimal[4];
                int o = Convert.ToBoolean(r["Eigenkapital"]) ? 2 : 0;
                jahre[n][o] += 1;
                jahre[n][o + 1] += ToDec(r["SALDO"]);
            }
            DataTable dt = new DataTable();
            dt.Columns.Add("Jahre", typeof(int));
            dt.Columns.Add("Anzahl_VZ", typeof(int));
            dt.Columns.Add("Saldo_VZ", typeof(decimal));
            dt.Columns.Add("Anzahl_EK", typeof(int));
            dt.Columns.Add("Saldo_EK", typeof(decimal));
            foreach (var kv in jahre)
                dt.Rows.Add(kv.Key, (int)kv.Value[0], kv.Value[1], (int)kv.Value[2], kv.Value[3]);
            return dt;
        }

        /// <summary>The variants that have accounts converted to equity from the day von to the end of the day bis, by GPV_ID.</summary>
        public static DataTable GetGPVsZuEKDatum(DateTime von, DateTime bis)
        {
            return DBC_Sql.Read("SELECT DISTINCT GPV_ID FROM T_KONTEN WHERE Eigenkapital=1 AND Eigenkapital_Datum>=@von AND Eigenkapital_Datum<@bis ORDER BY GPV_ID",
                "von", von.Date, "bis", bis.Date.AddDays(1));
        }

        /// <summary>The accounts of the variant (0: all) converted to equity from the day von to the end of the day bis.</summary>
        public static DataTable GetKontenZuGPVuEKDatum(long gpvID, DateTime von, DateTime bis)
        {
            return DBC_Sql.Read("SELECT KONTO_ID, KONTONR, NR_ZUSATZ, PERSON_ID, GPV_ID, Eigenkapital_Datum, Eigenkapital_Jahr, SALDO, SALDO AS SALDO_TXT FROM T_KONTEN " +
                "WHERE Eigenkapital=1 AND Eigenkapital_Datum>=@von AND Eigenkapital_Datum<@bis" + (gpvID > 0 ? " AND GPV_ID=@GPV_ID" : "") + " ORDER BY KONTONR",
                "von", von.Date, "bis", bis.Date.AddDays(1), "GPV_ID", gpvID);
        }

        #endregion

        #region Import lists

        /// <summary>The accounts of the variant imported by the transactions sids ("'12','15'"), with the import date.</summary>
        public static DataTable GetKontenZuGPVuTransIDsImport(long gpvID, string sids)
        {
            List<object> para = new List<object> { "GPV_ID", gpvID };
            string inl = InList(ParseIDs(sids), para, "t");
            return DBC_Sql.Read("SELECT K.KONTO_ID, K.KONTONR, K.NR_ZUSATZ, K.MieterNr, K.PERSON_ID, K.GPV_ID, IFNULL(K.Eigenkapital_Jahr,0) AS Eigenkapital_Jahr, K.SALDO AS SALDO_TXT, T.Datum " +
                "FROM T_KONTEN K LEFT JOIN T_TRANS T ON T.TRANS_ID=K.TRANS_ID_Import WHERE K.GPV_ID=@GPV_ID AND K.TRANS_ID_Import IN (" + inl + ") ORDER BY K.KONTONR",
                para.ToArray());
        }

        /// <summary>The variants (GPV_ID) of the accounts imported by the transactions sids.</summary>
        public static DataTable GetKontenZuTransIDsKurz(string sids)
        {
            List<object> para = new List<object>();
            string inl = InList(ParseIDs(sids), para, "t");
            return DBC_Sql.Read("SELECT DISTINCT GPV_ID FROM T_KONTEN WHERE TRANS_ID_Import IN (" + inl + ") ORDER BY GPV_ID", para.ToArray());
        }

        /// <summary>The accounts imported by the transaction.</summary>
        public static DataTable GetKontenZuTransID(long transID)
        {
            return DBC_Sql.Read("SELECT * FROM T_KONTEN WHERE TRANS_ID_Import=@TRANS_ID ORDER BY KONTO_ID", "TRANS_ID", transID);
        }

        #endregion

        #region Deletion

        /// <summary>
        /// Deletes the account with its postings, and its holders where no other account refers
        /// to them, each with its history row under transID; the counters rise by what was deleted.
        /// </summary>
        public static void Konto_Loeschen(DbCommand cmd, long kontoID, ref int anz_kts, ref int anz_nts, ref int anz_pers, long transID)
        {
            DataTable dt = Read(cmd, "SELECT PERSON_ID, PERSON_ID2, PERSON_ID3, PERSON_ID4 FROM T_KONTEN WHERE KONTO_ID=@KONTO_ID", "KONTO_ID", kontoID);
            if (dt.Rows.Count == 0)
                throw new Exception("KontoID nicht gefunden");

            foreach (DataRow nt in Read(cmd, "SELECT NACHTRAGS_ID FROM T_NACHTRAEGE WHERE KONTO_ID=@KONTO_ID", "KONTO_ID", kontoID).Rows)
                History(cmd, transID, "T_NACHTRAEGE", Convert.ToInt64(nt["NACHTRAGS_ID"]), "Löschung");
            anz_nts += Exec(cmd, "DELETE FROM T_NACHTRAEGE WHERE KONTO_ID=@KONTO_ID", "KONTO_ID", kontoID);

            History(cmd, transID, "T_KONTEN", kontoID, "Löschung");
            anz_kts += Exec(cmd, "DELETE FROM T_KONTEN WHERE KONTO_ID=@KONTO_ID", "KONTO_ID", kontoID);

            foreach (long pid in new[] { ToLong(dt.Rows[0]["PERSON_ID"]), ToLong(dt.Rows[0]["PERSON_ID2"]), ToLong(dt.Rows[0]["PERSON_ID3"]), ToLong(dt.Rows[0]["PERSON_ID4"]) }.Where(p => p > 0).Distinct())
            {
                if (ToLong(Scalar(cmd, "SELECT COUNT(*) FROM T_KONTEN WHERE @PID IN (PERSON_ID, PERSON_ID2, PERSON_ID3, PERSON_ID4)", "PID", pid)) == 0)
                    anz_pers += PersonLoeschen(cmd, pid, transID);
            }
        }

        /// <summary>Konto_Loeschen for each account of the id list ("1,2,3").</summary>
        public static void Konten_Loeschen(DbCommand cmd, string kontoIDs, ref int anz_kts, ref int anz_nts, ref int anz_pers, long transID)
        {
            foreach (long kid in ParseIDs(kontoIDs))
                Konto_Loeschen(cmd, kid, ref anz_kts, ref anz_nts, ref anz_pers, transID);
        }

        /// <summary>Deletes every person that no account refers to; returns their number.</summary>
        public static int Personen_Loeschen(DbCommand cmd, long transID)
        {
            DataTable dt = Read(cmd, "SELECT P.PERSON_ID FROM T_PERSONEN P WHERE NOT EXISTS (SELECT 1 FROM T_KONTEN K WHERE P.PERSON_ID IN (K.PERSON_ID, K.PERSON_ID2, K.PERSON_ID3, K.PERSON_ID4))");
            int n = 0;
            foreach (DataRow r in dt.Rows)
                n += PersonLoeschen(cmd, Convert.ToInt64(r["PERSON_ID"]), transID);
            return n;
        }

        private static int PersonLoeschen(DbCommand cmd, long pid, long transID)
        {
            History(cmd, transID, "T_PERSONEN", pid, "Löschung");
            return Exec(cmd, "DELETE FROM T_PERSONEN WHERE PERSON_ID=@PID", "PID", pid);
        }

        #endregion

        #region Bookings (MKK)

        /// <summary>Inserts a T_BUCHUNGEN row in the caller's transaction and returns its BUCH_ID.</summary>
        public static long Buchung_Insert(DbCommand cmd, int btyp, long transID, long sollKID, decimal sollAlt, decimal sollNeu, long habenKID, decimal habenAlt, decimal habenNeu,
            decimal betrag, DateTime bDatum, bool todo, string zweck, string guid,
            string inhaber, string iban, string bic, string hkk_zweck, string hkk_inhaber, string hkk_iban, string hkk_bic)
        {
            Exec(cmd, "INSERT INTO T_BUCHUNGEN (BuchungsTyp, TRANS_ID, SollKonto_ID, SollSaldo_alt, SollSaldo_neu, HabenKonto_ID, HabenSaldo_alt, HabenSaldo_neu, Betrag, Zeitpunkt, ToDo, Zweck, Guid, DestInhaber, DestIBAN, DestBIC, HKK_Zweck, HKK_Inhaber, HKK_IBAN, HKK_BIC, Storniert) " +
                "VALUES (@Typ, @TRANS_ID, @Soll, @SollAlt, @SollNeu, @Haben, @HabenAlt, @HabenNeu, @Betrag, @Zeitpunkt, @ToDo, @Zweck, @Guid, @Inhaber, @IBAN, @BIC, @HZweck, @HInhaber, @HIBAN, @HBIC, 0)",
                "Typ", btyp, "TRANS_ID", transID, "Soll", sollKID, "SollAlt", sollAlt, "SollNeu", sollNeu, "Haben", habenKID, "HabenAlt", habenAlt, "HabenNeu", habenNeu,
                "Betrag", betrag, "Zeitpunkt", CU_DBAccess.OleDbTime(bDatum), "ToDo", todo, "Zweck", zweck ?? "", "Guid", guid ?? "",
                "Inhaber", inhaber ?? "", "IBAN", iban ?? "", "BIC", bic ?? "", "HZweck", hkk_zweck ?? "", "HInhaber", hkk_inhaber ?? "", "HIBAN", hkk_iban ?? "", "HBIC", hkk_bic ?? "");
            return CU_DBAccess.getInstance.DBCLastInsertId(cmd.Connection, cmd.Transaction);
        }

        /// <summary>The technical account row of the account (0: the top account), null when there is none.</summary>
        public static DataRow GetTechKonto(DbCommand cmd, long kontoID)
        {
            DataTable dt = Read(cmd, "SELECT * FROM T_TECHKONTEN WHERE KONTO_ID=@KONTO_ID ORDER BY TECHKONTO_ID", "KONTO_ID", kontoID);
            return dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        /// <summary>
        /// Sets (Setzen) or adds to (Addieren) the balance of the technical account of the account
        /// (0: the top account) at level hier; a missing one is created.
        /// </summary>
        public static void UpdateTechKonto(DbCommand cmd, long kontoID, AppHier hier, decimal betrag, BuchungMode mode)
        {
            DataTable dt = Read(cmd, "SELECT TECHKONTO_ID FROM T_TECHKONTEN WHERE KONTO_ID=@KONTO_ID AND AppHier=@AppHier",
                "KONTO_ID", kontoID, "AppHier", (int)hier);
            DateTime jetzt = CU_DBAccess.OleDbTime(CU_GV.Now);
            if (dt.Rows.Count == 0)
            {
                Exec(cmd, "INSERT INTO T_TECHKONTEN (KONTO_ID, AppHier, Saldo, Datum) VALUES (@KONTO_ID, @AppHier, @Saldo, @Datum)",
                    "KONTO_ID", kontoID, "AppHier", (int)hier, "Saldo", betrag, "Datum", jetzt);
            }
            else
            {
                Exec(cmd, "UPDATE T_TECHKONTEN SET Saldo=" + (mode == BuchungMode.Addieren ? "Saldo+@Saldo" : "@Saldo") + ", Datum=@Datum WHERE TECHKONTO_ID=@ID",
                    "Saldo", betrag, "Datum", jetzt, "ID", Convert.ToInt64(dt.Rows[0][0]));
            }
        }

        #endregion

        #region Tax splits of the interest runs

        private static DataTable SplitsInJahr(string table, int jahr, long gpvID)
        {
            return DBC_Sql.Read("SELECT * FROM " + table + " WHERE Jahr=@Jahr" + (gpvID > 0 ? " AND GPV_ID=@GPV_ID" : ""), "Jahr", jahr, "GPV_ID", gpvID);
        }

        /// <summary>The stored withholding-tax splits by federal state of the year and variant (0: all).</summary>
        public static DataTable GetBLANDSplitsInJahr(int jahr, long gpvID)
        {
            return SplitsInJahr("T_REPORTS_SPLIT_BLAND", jahr, gpvID);
        }

        /// <summary>The stored church-tax splits by denomination of the year and variant (0: all).</summary>
        public static DataTable GetKONFSplitsInJahr(int jahr, long gpvID)
        {
            return SplitsInJahr("T_REPORTS_SPLIT_KONF", jahr, gpvID);
        }

        /// <summary>The stored church-tax splits by religion of the year and variant (0: all).</summary>
        public static DataTable GetRELISplitsInJahr(int jahr, long gpvID)
        {
            return SplitsInJahr("T_REPORTS_SPLIT_RELIGION", jahr, gpvID);
        }

        #endregion

        #region Report lists

        private static string SortKontenBestand(int sorter)
        {
            switch (sorter)
            {
                case 1: return "K.KONTONR";
                case 2: return "K.PERSONEN_NR";
                case 3: return "P.NAME, P.VORNAME";
                case 4: return "K.SALDO";
                case 5: return "K.AKTIONS_NAME";
                default: return "G.TechName, K.KONTONR";
            }
        }

        /// <summary>eigenkapital 0 interest-bearing, 1 equity, else all; status 0 open, 1 closed, else all.</summary>
        private static string FilterKonten(int eigenkapital, int status)
        {
            string w = "";
            if (eigenkapital == 0) w += " AND K.Eigenkapital=0";
            else if (eigenkapital == 1) w += " AND K.Eigenkapital=1";
            if (status == 0) w += " AND K.StatusClosed=0";
            else if (status == 1) w += " AND K.StatusClosed=1";
            return w;
        }

        /// <summary>
        /// The account stock of the variant (0: all) for the stock report; with nachlasskonten only
        /// accounts whose holder has a date of death (TTDatum) with the balance on that day (TTSaldo).
        /// </summary>
        public static DataTable ReadKontenBestand(long gpvID, int eigenkapital, int status, int sorter, bool nachlasskonten)
        {
            string sql = "SELECT K.KONTO_ID, K.KONTONR AS KontoNr, K.NR_ZUSATZ AS Suppl, K.AKTIONS_NAME AS Aktion, G.TechName AS GPV, K.PERSONEN_NR AS PersonenNr, " +
                "P.NAME AS Name, P.VORNAME AS Vorname, K.DAT_LETZT_KUBU AS Letzte_KuBu, K.LETZTE_BUCH_VORL AS Letzte_BuVo, K.Eigenkapital, K.Eigenkapital_Jahr, K.SALDO AS Saldo" +
                (nachlasskonten ? ", P.Todestag AS TTDatum, (SELECT N.KontoSaldo FROM T_NACHTRAEGE N WHERE N.KONTO_ID=K.KONTO_ID AND DATE(N.BUCHUNGS_TAG)<=P.Todestag ORDER BY N.BUCHUNGS_TAG DESC, N.NACHTRAGS_ID DESC LIMIT 1) AS TTSaldo" : "") +
                " FROM T_KONTEN K INNER JOIN T_GPV_STD G ON G.GPV_ID=K.GPV_ID LEFT JOIN T_PERSONEN P ON P.PERSON_ID=K.PERSON_ID WHERE K.Status=1" +
                (gpvID > 0 ? " AND K.GPV_ID=@GPV_ID" : "") + FilterKonten(eigenkapital, status) +
                (nachlasskonten ? " AND P.Todestag IS NOT NULL" : "") + " ORDER BY " + SortKontenBestand(sorter);
            return DBC_Sql.Read(sql, "GPV_ID", gpvID);
        }

        /// <summary>Order of the MKK stock lists: 1 tenant number, 2 name, 3 opening date, 4 balance, 5 deposit, else standard; then account number.</summary>
        private static string SortMKK(int sorter, bool desc, string name, string standard)
        {
            string s;
            switch (sorter)
            {
                case 1: s = "K.MieterNr"; break;
                case 2: s = name; break;
                case 3: s = "K.EROEFFNUNGSDATUM"; break;
                case 4: s = "K.SALDO"; break;
                case 5: s = "K.Kautions_Soll"; break;
                default: s = standard; break;
            }
            return " ORDER BY " + s + (desc ? " DESC" : "") + ", K.KONTONR";
        }

        private const string m_sMKKSpalten = "K.KONTO_ID, K.KONTONR, K.MieterNr, K.NR_ZUSATZ, P.NAME AS Name, P.VORNAME AS Vorname, K.EROEFFNUNGSDATUM, K.Kautions_Soll AS Kaution, K.SALDO AS Saldo, " +
            "K.StatusClosed, K.Auszahlung, K.Aufloesungsdatum";

        /// <summary>
        /// The rental deposit accounts of the variant (0: all) for the MKK stock report, by default in the
        /// order of the account type (GPV); OhneAFK leaves out the catch-all accounts.
        /// </summary>
        public static DataTable MKK_KontenBestand(long gpvID, int eigenkapital, int status, int sorter, bool sort_desc, bool OhneAFK)
        {
            return DBC_Sql.Read("SELECT " + m_sMKKSpalten + " FROM T_KONTEN K LEFT JOIN T_PERSONEN P ON P.PERSON_ID=K.PERSON_ID WHERE K.Status=1" +
                (gpvID > 0 ? " AND K.GPV_ID=@GPV_ID" : "") + FilterKonten(eigenkapital, status) + (OhneAFK ? " AND K.IsAuffang=0" : "") + SortMKK(sorter, sort_desc, "P.NAME", "K.GPV_ID"),
                "GPV_ID", gpvID);
        }

        /// <summary>
        /// As MKK_KontenBestand, without the catch-all accounts, with up to four tenants, the
        /// tenant's address and the property manager (WU) of each account, by default in the order of the manager.
        /// </summary>
        public static DataTable MKK_KontenBestand2(long gpvID, int eigenkapital, int status, int sorter, bool sort_desc)
        {
            string mieter = "";
            string joins = "";
            string[] ids = { "PERSON_ID", "PERSON_ID2", "PERSON_ID3", "PERSON_ID4" };
            for (int i = 0; i < 4; i++)
            {
                mieter += string.Format(", P{0}.NAME AS Mieter{0}_Name, P{0}.VORNAME AS Mieter{0}_Vorname, P{0}.GEBURTSDATUM AS Mieter{0}_GebDat", i + 1);
                joins += string.Format(" LEFT JOIN T_PERSONEN P{0} ON P{0}.PERSON_ID=K.{1}", i + 1, ids[i]);
            }
            string sql = "SELECT K.KONTO_ID, K.KONTONR, K.MieterNr, K.NR_ZUSATZ, P1.STRASSE_NR AS `Strasse-Nr`, P1.POSTLEITZAHL AS PLZ, P1.ORT AS Ort, " +
                "K.EROEFFNUNGSDATUM, K.Kautions_Soll AS Kaution, K.SALDO AS Saldo, K.StatusClosed, K.Auszahlung, K.Aufloesungsdatum, " +
                "W.NAME AS `WU-Name`, W.STRASSE_NR AS `WU-Strasse-Nr`, W.POSTLEITZAHL AS `WU-Plz`, W.ORT AS `WU-Ort`, W.SK_Treu AS `Sammelkonto-TH`" + mieter +
                " FROM T_KONTEN K" + joins + " LEFT JOIN T_MKK_WU W ON W.WU_ID=K.WU_ID WHERE K.Status=1 AND K.IsAuffang=0" +
                (gpvID > 0 ? " AND K.GPV_ID=@GPV_ID" : "") + FilterKonten(eigenkapital, status) + SortMKK(sorter, sort_desc, "P1.NAME", "W.NAME");
            return DBC_Sql.Read(sql, "GPV_ID", gpvID);
        }

        /// <summary>
        /// Interest and taxes per account: the sums of its tax certificates (T_STEUERBESCH) dated between
        /// von and bis (Datum: the latest), with account and holder; kontoArt 1 interest-bearing, 2 equity,
        /// else all; status 1 open, 2 closed, else all; zinsGT0 only accounts with positive interest.
        /// </summary>
        public static DataTable ReadZiSt_Data(DateTime von, DateTime bis, long gpvID, int kontoArt, int status, bool zinsGT0)
        {
            string sql = "SELECT K.KONTO_ID, K.KONTONR, K.NR_ZUSATZ, K.GP_VARIANTE, P.NAME, P.VORNAME, MAX(S.Datum) AS Datum, SUM(S.Zinsaufwand) AS Zinsaufwand, SUM(S.AGST) AS AgSt, SUM(S.SOLI) AS SoLi, SUM(S.KIST) AS KiSt " +
                "FROM T_STEUERBESCH S INNER JOIN T_KONTEN K ON K.KONTO_ID=S.KONTO_ID LEFT JOIN T_PERSONEN P ON P.PERSON_ID=K.PERSON_ID " +
                "WHERE S.Datum>=@von AND S.Datum<@bis" + (gpvID > 0 ? " AND K.GPV_ID=@GPV_ID" : "") +
                (kontoArt == 1 ? " AND K.Eigenkapital=0" : kontoArt == 2 ? " AND K.Eigenkapital=1" : "") +
                (status == 1 ? " AND K.StatusClosed=0" : status == 2 ? " AND K.StatusClosed=1" : "") +
                " GROUP BY K.KONTO_ID, K.KONTONR, K.NR_ZUSATZ, K.GP_VARIANTE, P.NAME, P.VORNAME" +
                (zinsGT0 ? " HAVING SUM(S.Zinsaufwand)>0" : "") + " ORDER BY K.KONTONR";
            return DBC_Sql.Read(sql, "von", von.Date, "bis", bis.Date.AddDays(1), "GPV_ID", gpvID);
        }

        /// <summary>
        /// Number and sum (columns 0 and 1) of the report rows of type typ of the account (0: all)
        /// and variant (0: all) whose transaction is not yet confirmed by the institute.
        /// </summary>
        private static DataTable SumUnbestaetigt(string typ, long kontoID, long gpvID, string betrag)
        {
            return DBC_Sql.Read("SELECT COUNT(*) AS Anzahl, SUM(" + betrag + ") AS Summe FROM T_REPORTS R INNER JOIN T_TRANS T ON T.TRANS_ID=R.TRANS_ID " +
                "WHERE R.Typ=@Typ AND T.DATE_appr_Inst IS NULL AND IFNULL(T.Storniert,0)=0" +
                (kontoID > 0 ? " AND R.KONTO_ID=@KONTO_ID" : "") + (gpvID > 0 ? " AND R.GPV_ID=@GPV_ID" : ""),
                "Typ", typ, "KONTO_ID", kontoID, "GPV_ID", gpvID);
        }

        public static DataTable Sum_Unbest_Aufloesungen(long kontoID, long gpvID)
        {
            return SumUnbestaetigt("A", kontoID, gpvID, "R.Saldo_neu");
        }

        public static DataTable Sum_Unbest_Auszahlungen(long kontoID, long gpvID)
        {
            return SumUnbestaetigt("D", kontoID, gpvID, "ABS(R.Saldo_neu)");
        }

        public static DataTable Sum_Unbest_Einzahlungen(long kontoID, long gpvID)
        {
            return SumUnbestaetigt("C", kontoID, gpvID, "R.Saldo_neu");
        }

        #endregion
    }
}
