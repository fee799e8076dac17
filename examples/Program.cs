/*
 * Inserts a variant row, a person and an account with balance 1000, using one connection that is
 * closed afterwards. It then loads the account through CCtrlKonto, prints it, books a 250 deposit
 * with EinAuszahlung and reloads it to print the stored balance, which should be 1250.
 */
using System;
using System.Data.Common;
using SBUL_BusinessLogic;
using TelraRa;
using ZenmeVio;

namespace Example
{
    /// <summary>
    /// Enters a person with a savings account on the database that db/start made, then books a
    /// deposit through the account controller, as the front end does, and prints the balances.
    /// </summary>
    internal static class Program
    {
        private static long Insert(DbConnection cn, string sql, params object[] werte)
        {
            DbCommand cmd = cn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < werte.Length; i++)
                CU_DBAccess.getInstance.CmdAddParameter(cmd, "p" + i, System.Data.DbType.Object, werte[i]);
            cmd.ExecuteNonQuery();
            return CU_DBAccess.getInstance.DBCLastInsertId(cn);
        }

        private static void Main()
        {
            long kid;
            DbConnection cn = CU_DBAccess.getInstance.DBOpen();
            try
            {
                long gpv = Insert(cn, "INSERT INTO T_GPV_STD (TechName, Name) VALUES ('SPAR', 'Sparbuch')");
                long person = Insert(cn, "INSERT INTO T_PERSONEN (NAME, VORNAME, ORT) VALUES ('Muster', 'Erika', 'Mainz')");
                // Ticks is currently an 18-digit number, so Substring(8) keeps its last 10 digits;
                // this gives a different account number on each run.
                kid = Insert(cn, "INSERT INTO T_KONTEN (KONTONR, SALDO, PERSON_ID, GPV_ID) VALUES (@p0, 1000, @p1, @p2)",
                    DateTime.Now.Ticks.ToString().Substring(8), person, gpv);
            }
            finally
            {
                // The key kid is held before closing, and every later step goes through the
                // controller.
                CU_DBAccess.getInstance.DBClose(cn);
            }

            CCtrlKonto ctrl = CCtrlKonto.getInstance;
            CKonto konto = ctrl.MU_LoadKonto(kid);
            Console.WriteLine("Konto {0} ({1}, {2}): Saldo {3}", konto.KontoNr, konto.Name, konto.Vorname, CU_GV.ToCurrency(konto.KontoSaldo));
            ctrl.EinAuszahlung(konto, 250m, false);
            // Reloading reads the balance back from the database instead of trusting the object
            // passed to EinAuszahlung.
            konto = ctrl.MU_LoadKonto(kid);
            Console.WriteLine("Nach Einzahlung von 250,00: Saldo {0}", CU_GV.ToCurrency(konto.KontoSaldo));
        }
    }
}
