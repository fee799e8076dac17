/*
 * Builds SQL text and runs single-row lookups for transactions in T_TRANS and their bookings in
 * T_BUCHUNGEN. SelectCommand first reads the booking type through BuchungsTyp and the transaction
 * type through TransTyp. It then returns the detail query chosen by those two values, or an empty
 * string when none applies. TransStornoInfo also only builds text for the caller to run. TransTyp,
 * KontoID, DateRange and BuchungsTyp each run one query through CU_DBAccess.getInstance.DBLookUp
 * and fall back to a default when no row comes back. No state is kept between calls.
 */
using SBUL_BusinessLogic;
using ZenmeVio;
using System;
using System.Data;

namespace TelraRa
{
    public static class C_TransInfo
    {
        /// <summary>
        /// Returns the text of a detail query for one transaction, or an empty string. Before
        /// choosing, it runs two lookups of its own through DBLookUp, but the returned text is only
        /// built here and has to be executed by the caller.
        /// </summary>
        public static string SelectCommand(long TRANS_ID)
        {
            // BuchungsTyp writes B_0_NONE before its lookup, so a transaction without a
            // T_BUCHUNGEN row keeps that value. On the 'X' path it then reaches the inner default
            // and the method returns an empty string. The bool result is discarded because btyp
            // alone decides the case.
            BuchungTyp btyp = BuchungTyp.B_0_NONE;
            _ = BuchungsTyp(TRANS_ID, out btyp);      // Achtung jetzt muss auch bei Zuordung der Buchungstyp gesetzt werden

            // An unknown Typ, or an empty one (which TransTyp also returns for NULL or a missing
            // row), reaches the outer default and ends at the final empty return.
            switch (TransTyp(TRANS_ID))
            {
                case "I":      // Import
                    // Konten is a correlated subquery that sums T_REPORTS.Anzahl for this
                    // transaction, so report rows of 10 and 5 give 15. Because the join to T_USER
                    // is inner, a transaction whose USER_ID has no T_USER row yields no row at
                    // all.
                    return string.Format(
                        "select top 1 " +
                            "'Import' AS Typ, " +
                            "(select sum(Anzahl) from T_REPORTS where TRANS_ID = {0}) as Konten, " +
                            "T_USER.WinLogin as Benutzer, " +
                            "T_TRANS.DATE_appr_Wu AS [Geprüft WU], " +
                            "T_TRANS.DATE_appr_Inst AS [Geprüft SK] " +
                        "FROM T_TRANS INNER JOIN T_USER ON T_TRANS.USER_ID = T_USER.USER_ID " +
                        "where T_TRANS.Typ = 'I' and T_TRANS.TRANS_ID = {0}",
                        TRANS_ID);

                case "L":            //Löschung
                    // Every join here is inner, so a row is returned only if the transaction's
                    // account, that account's person and the user all exist. A missing link gives
                    // an empty result instead of NULL columns.
                    return string.Format(
                        "select TOP 1 " +
                            "'Löschung' AS Typ, " +
                            "T_KONTEN.MieterNr, T_PERSONEN.NAME + ', ' + T_PERSONEN.Vorname AS Name, " +
                            "T_PERSONEN.STRASSE_NR AS Straße, T_PERSONEN.POSTLEITZAHL + ', ' + T_PERSONEN.Ort AS Ort, " +
                            "T_USER.WinLogin AS Benutzer, T_TRANS.DATE_appr_Wu AS [Geprüft WU], T_TRANS.DATE_appr_Inst AS [Geprüft SK] " +
                        "FROM T_TRANS INNER JOIN " +
                            "T_KONTEN ON T_TRANS.KONTO_ID = T_KONTEN.KONTO_ID INNER JOIN " +
                            "T_PERSONEN ON T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID INNER JOIN " +
                            "T_USER ON T_TRANS.USER_ID = T_USER.USER_ID " +
                        "where T_TRANS.Typ = 'L' and T_TRANS.TRANS_ID = {0}",
                        TRANS_ID);

                case "A":           // Auflösung
                    // Left outer joins keep the transaction row when account, person or user rows
                    // are missing, leaving those columns NULL. The join to T_BUCHUNGEN can produce
                    // several rows per transaction, and top 1 keeps one. Sperren joins the five
                    // SPERREN_SCHL fields with ' | '. With the + operator, a NULL in any part
                    // makes the whole value NULL under SQL Server's default setting, and the same
                    // holds for the Name and Ort concatenations.
                    return string.Format(
                        "select top 1 " +
                            "'Auflösung' as Typ, " +
                            "MieterNr, " +
                            "T_PERSONEN.NAME + ', ' + T_PERSONEN.Vorname as Name, " +
                            "T_PERSONEN.STRASSE_NR as Strasse, " +
                            "T_PERSONEN.POSTLEITZAHL + ', ' + T_PERSONEN.Ort as Ort, " +
                            "T_KONTEN.DestInhaber as Empfaenger, " +
                            "T_KONTEN.DestBIC as [BIC], " +
                            "T_KONTEN.DestIBAN as [IBAN], " +
                            "T_KONTEN.RZA_Mieter as Kautionsanteil, " +
                            "T_KONTEN.DestZweck as Verwendungszweck, " +
                            "T_KONTEN.WU_DestInhaber as WUEmpfaenger, " +
                            "T_KONTEN.WU_DestBIC as WUBIC, " +
                            "T_KONTEN.WU_DestIBAN as WUIBAN, " +
                            "T_KONTEN.RZA_WU as WUKautionsanteil, " +
                            "T_KONTEN.WU_DestZweck as WUVerwendungszweck,  " +
                            "T_USER.WinLogin as Benutzer, " +
                            "T_TRANS.DATE_appr_WU as Geprueft_WU, " +
                            "T_TRANS.DATE_appr_Inst as Geprueft_SK, " +
                            "T_KONTEN.SPERREN_SCHL_1 + ' | ' + T_KONTEN.SPERREN_SCHL_2 + ' | ' + T_KONTEN.SPERREN_SCHL_3 + ' | ' + T_KONTEN.SPERREN_SCHL_4 + ' | ' + T_KONTEN.SPERREN_SCHL_5 as Sperren   " +
                        "from T_TRANS " +
                        "left outer join T_KONTEN on T_TRANS.KONTO_ID = T_KONTEN.KONTO_ID " +
                        "left outer join T_PERSONEN on T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID " +
                        "left outer join T_BUCHUNGEN on T_TRANS.TRANS_ID = T_BUCHUNGEN.TRANS_ID " +
                        "left outer join T_USER on T_TRANS.USER_ID = T_USER.USER_ID " +
                        "where T_TRANS.Typ = 'A'" + "and T_TRANS.TRANS_ID = {0}", TRANS_ID);

                // Only this branch looks at btyp. Any value without a case, including B_0_NONE or
                // a number with no BuchungTyp member, breaks out and ends at the empty return.
                case "X":   // Buchung
                                                                                                // BuchungsTyp wird aus T_BUCHUNGEN verwendet
                    switch (btyp)
                    {
                        // Paired enum values share one query; Saldo_alt is the account's history
                        // balance for this transaction and Saldo_neu adds the amount, for example
                        // a history balance of 300 and an amount of 200 gives 500.
                        case BuchungTyp.B_2_EINZAHLUNG:
                        case BuchungTyp.B_14_EINZAHLUNG:
                            // The account is the booking's SollKonto_ID side, and the history join
                            // is narrowed to that account. When no history row exists, Saldo_alt
                            // and Saldo_neu are both NULL.
                            return string.Format(
                                    " select top 1\r\n" +
                                    "'Einzahlung' as Typ, " +
                                    "T_KONTEN.MieterNr as MieterNr, " +
                                    "T_PERSONEN.NAME + ', ' + T_PERSONEN.Vorname as Name, " +
                                    "T_PERSONEN.STRASSE_NR as Strasse, " +
                                    "T_PERSONEN.POSTLEITZAHL + ', ' + T_PERSONEN.Ort as Ort, " +
                                    "H.Saldo as Saldo_alt, " +
                                    "T_BUCHUNGEN.Betrag as Betrag, " +
                                    "(H.Saldo + T_BUCHUNGEN.Betrag) as Saldo_neu, " +
                                    "T_BUCHUNGEN.Zweck as Zweck, " +
                                    "T_USER.WinLogin as Benutzer,  " +
                                    "T_TRANS.DATE_appr_WU as Geprueft_WU, " +
                                    "T_TRANS.DATE_appr_Inst as Geprueft_SK " +
                                    "from T_TRANS " +
                                    "left outer join T_BUCHUNGEN on T_TRANS.TRANS_ID = T_BUCHUNGEN.TRANS_ID " +
                                    "left outer join T_KONTEN on T_BUCHUNGEN.SollKonto_ID = T_KONTEN.KONTO_ID " +
                                    "left outer join T_PERSONEN on T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID " +
                                    "left outer join T_USER on T_TRANS.USER_ID = T_USER.USER_ID " +
                                    "left outer join T_KONTENHISTORY as H on T_TRANS.TRANS_ID = H.TRANS_ID_HISTORY and H.KONTO_ID = T_KONTEN.KONTO_ID " +
                                    "where T_TRANS.Typ = 'X' " +
                                        "and T_TRANS.TRANS_ID = {0}",
                                    TRANS_ID);

                        case BuchungTyp.B_3_EINZAHLUNG_NZO:
                            // This variant has no history join and selects no name or address
                            // columns. It shows MieterNr under the alias KontoNr with amount,
                            // purpose, user and approval dates, again taking the account from
                            // SollKonto_ID.
                            return string.Format(
                                    "select top 1 \r\n" +
                                        "'Einzahlung NZO' as Typ, " +
                                        "MieterNr as KontoNr, " +
                                        "T_BUCHUNGEN.Betrag as Betrag, " +
                                        "T_BUCHUNGEN.Zweck as Zweck, " +
                                        "T_USER.WinLogin as Benutzer,  " +
                                        "T_TRANS.DATE_appr_WU as Geprueft_WU, " +
                                        "T_TRANS.DATE_appr_Inst as Geprueft_SK " +
                                    "from T_TRANS " +
                                    "left outer join T_BUCHUNGEN on T_TRANS.TRANS_ID = T_BUCHUNGEN.TRANS_ID " +
                                    "left outer join T_KONTEN on T_BUCHUNGEN.SollKonto_ID = T_KONTEN.KONTO_ID " +
                                    "left outer join T_PERSONEN on T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID " +
                                    "left outer join T_USER on T_TRANS.USER_ID = T_USER.USER_ID " +
                                    "where T_TRANS.Typ = 'X' " +
                                        "and T_TRANS.TRANS_ID = {0}",
                                    TRANS_ID);

                        case BuchungTyp.B_4_AUSZAHLUNG:
                        case BuchungTyp.B_15_AUSZAHLUNG:
                            // Unlike the deposit query, the account comes from HabenKonto_ID, and
                            // Saldo is T_KONTEN.Saldo instead of a history value tied to this
                            // transaction. The constant 'an:' column is a label ahead of the
                            // recipient fields, which here are read from T_BUCHUNGEN, not from
                            // T_KONTEN as in the 'A' query.
                            return string.Format(
                                    "select top 1 \r\n" +
                                        "'Auszahlung' as Typ, " +
                                        "T_KONTEN.MieterNr as MieterNr, " +
                                        "T_PERSONEN.NAME + ', ' + T_PERSONEN.Vorname as Name, " +
                                        "T_PERSONEN.STRASSE_NR as Strasse, " +
                                        "T_PERSONEN.POSTLEITZAHL + ', ' + T_PERSONEN.Ort as Ort, " +
                                        "T_KONTEN.Saldo as Saldo, " +
                                        "'an:' as [Überweisung], " +
                                        "T_BUCHUNGEN.DestInhaber as Kontoinhaber, " +
                                        "T_BUCHUNGEN.DestIBAN as IBAN, " +
                                        "T_BUCHUNGEN.DestBIC as BIC, " +
                                        "T_BUCHUNGEN.Betrag as Betrag, " +
                                        "T_BUCHUNGEN.Zweck as Zweck, " +
                                        "T_USER.WinLogin as Benutzer,  " +
                                        "T_TRANS.DATE_appr_WU as Geprueft_WU, " +
                                        "T_TRANS.DATE_appr_Inst as Geprueft_SK " +
                                    "from T_TRANS " +
                                    "left outer join T_BUCHUNGEN on T_TRANS.TRANS_ID = T_BUCHUNGEN.TRANS_ID " +
                                    "left outer join T_KONTEN on T_BUCHUNGEN.HabenKonto_ID = T_KONTEN.KONTO_ID " +
                                    "left outer join T_PERSONEN on T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID " +
                                    "left outer join T_USER on T_TRANS.USER_ID = T_USER.USER_ID " +
                                    "left outer join T_KONTENHISTORY as H on T_TRANS.TRANS_ID = H.TRANS_ID_HISTORY " +
                                    "where T_TRANS.Typ = 'X' and T_TRANS.TRANS_ID = {0}",
                                    TRANS_ID);

                        // H2 is limited to the tenant account k2. Saldo adds the amount to the
                        // history balance.
                        case BuchungTyp.B_5_ZUORDNUNG:
                        case BuchungTyp.B_10_ZUORDNUNG:
                            // This query has no top 1, so it returns one row per join combination;
                            // two T_BUCHUNGEN rows for the transaction give two rows. k1 is the
                            // HabenKonto_ID account, shown as AuffangNr, and k2 is the
                            // SollKonto_ID account whose person fills the name and address.
                            return string.Format(
                                    "select 'Zuordnung' as Typ, " +
                                        "k1.MieterNr as AuffangNr, " +
                                        "k2.MieterNr as MieterNr, " +
                                        "p2.NAME + ', ' + p2.Vorname as Name, " +
                                        "p2.STRASSE_NR as Strasse, " +
                                        "p2.POSTLEITZAHL + ', ' + p2.Ort as Ort, " +
                                        "(H2.Saldo + T_BUCHUNGEN.Betrag) as Saldo, " +
                                        "T_BUCHUNGEN.Betrag as Betrag, " +
                                        "T_BUCHUNGEN.Zweck as Zweck, " +
                                        "T_USER.WinLogin as Benutzer,  " +
                                        "T_TRANS.DATE_appr_WU as Geprueft_WU, " +
                                        "T_TRANS.DATE_appr_Inst as Geprueft_SK " +
                                    "from T_TRANS " +
                                    "left outer join T_BUCHUNGEN on T_TRANS.TRANS_ID = T_BUCHUNGEN.TRANS_ID " +
                                    "left outer join T_KONTEN as k1 on T_BUCHUNGEN.HabenKonto_ID = k1.KONTO_ID " +
                                    "left outer join T_PERSONEN as p1 on p1.PERSON_ID = k1.PERSON_ID " +
                                    "left outer join T_KONTEN as k2 on T_BUCHUNGEN.SollKonto_ID = k2.KONTO_ID " +
                                    "left outer join T_PERSONEN as p2 on p2.PERSON_ID = k2.PERSON_ID " +
                                    "left outer join T_USER on T_TRANS.USER_ID = T_USER.USER_ID " +
                                    "left outer join T_KONTENHISTORY as H2 on T_TRANS.TRANS_ID = H2.TRANS_ID_HISTORY and H2.KONTO_ID = k2.KONTO_ID " +
                                    "where T_TRANS.Typ = 'X' " +
                                        "and T_TRANS.TRANS_ID = {0}",
                                    TRANS_ID);

                        case BuchungTyp.B_6_UMBUCHUNG:
                        case BuchungTyp.B_11_UMBUCHUNG:
                            // k1 is the HabenKonto_ID account (v columns) and k2 the SollKonto_ID
                            // account (n columns), each with its own history row narrowed by
                            // account. v Saldo subtracts the amount and n Saldo adds it, so
                            // history balances of 1000 and 200 with an amount of 150 show 850 and
                            // 350. Von and Nach are empty text columns between the two blocks.
                            return string.Format(
                                    "select top 1 \r\n" +
                                    "'Umbuchung' as Typ, " +
                                    "'' as Von, " +
                                    "k1.MieterNr as [v MieterNr.], " +
                                    "p1.NAME + ', ' + p1.Vorname as [v Name], " +
                                    "p1.STRASSE_NR as [v Straße], " +
                                    "p1.POSTLEITZAHL + ', ' + p1.Ort as [v Ort], " +
                                    "(H1.Saldo - T_BUCHUNGEN.Betrag) as [v Saldo], " +
                                    "'' as Nach, " +
                                    "k2.MieterNr as [n MieterNr.], " +
                                    "p2.NAME + ', ' + p2.Vorname as [n Name], " +
                                    "p2.STRASSE_NR as [n Straße], " +
                                    "p2.POSTLEITZAHL + ', ' + p2.Ort as [n Ort], " +
                                    "(H2.Saldo + T_BUCHUNGEN.Betrag) as [n Saldo], " +
                                    "T_BUCHUNGEN.Betrag as [Betrag], " +
                                    "T_BUCHUNGEN.Zweck as [Zweck], " +
                                    "T_USER.WinLogin as Benutzer,  " +
                                    "T_TRANS.DATE_appr_WU as [Geprüft WU], " +
                                    "T_TRANS.DATE_appr_Inst as [Geprüft SK] " +
                                    "from T_TRANS " +
                                    "left outer join T_BUCHUNGEN on T_TRANS.TRANS_ID = T_BUCHUNGEN.TRANS_ID " +
                                    "left outer join T_KONTEN as k1 on T_BUCHUNGEN.HabenKonto_ID = k1.KONTO_ID " +
                                    "left outer join T_PERSONEN as p1 on p1.PERSON_ID = k1.PERSON_ID " +
                                    "left outer join T_KONTEN as k2 on T_BUCHUNGEN.SollKonto_ID = k2.KONTO_ID " +
                                    "left outer join T_PERSONEN as p2 on p2.PERSON_ID = k2.PERSON_ID " +
                                    "left outer join T_USER on T_TRANS.USER_ID = T_USER.USER_ID " +
                                    "left outer join T_KONTENHISTORY as H1 on T_TRANS.TRANS_ID = H1.TRANS_ID_HISTORY and H1.KONTO_ID = k1.KONTO_ID " +
                                    "left outer join T_KONTENHISTORY as H2 on T_TRANS.TRANS_ID = H2.TRANS_ID_HISTORY and H2.KONTO_ID = k2.KONTO_ID " +
                                    "where T_TRANS.Typ = 'X' " +
                                        "and T_TRANS.TRANS_ID = {0}",
                                    TRANS_ID);

                        // H1 is limited to k1, so the balance comes from that account's history
                        // row.
                        case BuchungTyp.B_7_RUECKBUCHUNG:
                        case BuchungTyp.B_12_RUECKBUCHUNG:
                            // k1, from HabenKonto_ID, supplies name, address and balance, while
                            // k2, from SollKonto_ID, contributes only its MieterNr. A history
                            // balance of 400 and an amount of 50 give a Saldo of 450.
                            return string.Format(
                                    "select top 1 \r\n" +
                                        "'Rückbuchung' as Typ, " +
                                        "k1.MieterNr as [Von MieterNr.], " +
                                        "p1.NAME + ', ' + p1.Vorname as [Name], " +
                                        "p1.STRASSE_NR as [Straße], " +
                                        "p1.POSTLEITZAHL + ', ' + p1.Ort as [Ort], " +
                                        "(H1.Saldo + T_BUCHUNGEN.Betrag) as [Saldo], " +
                                        "k2.MieterNr as [Nach AuffangKto.], " +
                                        "T_BUCHUNGEN.Betrag as [Betrag], " +
                                        "T_BUCHUNGEN.Zweck as [Zweck], " +
                                        "T_USER.WinLogin as Benutzer,  " +
                                        "T_TRANS.DATE_appr_WU as [Geprüft WU], " +
                                        "T_TRANS.DATE_appr_Inst as [Geprüft SK] " +
                                    "from T_TRANS " +
                                    "left outer join T_BUCHUNGEN on T_TRANS.TRANS_ID = T_BUCHUNGEN.TRANS_ID " +
                                    "left outer join T_KONTEN as k1 on T_BUCHUNGEN.HabenKonto_ID = k1.KONTO_ID " +
                                    "left outer join T_PERSONEN as p1 on p1.PERSON_ID = k1.PERSON_ID " +
                                    "left outer join T_KONTEN as k2 on T_BUCHUNGEN.SollKonto_ID = k2.KONTO_ID " +
                                    "left outer join T_PERSONEN as p2 on p2.PERSON_ID = k2.PERSON_ID " +
                                    "left outer join T_USER on T_TRANS.USER_ID = T_USER.USER_ID " +
                                    "left outer join T_KONTENHISTORY as H1 on T_TRANS.TRANS_ID = H1.TRANS_ID_HISTORY and H1.KONTO_ID = k1.KONTO_ID " +
                                    "where T_TRANS.Typ = 'X' " +
                                        "and T_TRANS.TRANS_ID = {0}",
                                    TRANS_ID);

                        // Unlisted booking types break out of the inner switch, and the break at
                        // the end of the 'X' case then leads to the empty return.
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }
            // An empty string here means that neither the transaction type nor the booking type
            // selected a query.
            return "";
        }

        /// <summary>
        /// Liefert den Transaktionstyp in T_TRANS
        /// </summary>
        /// <param name="TRANS_ID">
        /// Transaktions ID
        /// </param>
        /// <returns>
        /// T_Trans.Typ
        /// 'X' Buchung
        /// 'A' Auflösung
        /// 'I' Import
        /// 'L' Löschung
        /// default ""
        /// </returns>
        public static string TransTyp(long TRANS_ID)
        {
            string strCommandText = string.Format("SELECT Typ " +
                "FROM T_TRANS " +
                "WHERE TRANS_ID={0}\r\n", TRANS_ID);
            string typ = "";

            // DBLookUp yields a DataRow or null. With no matching transaction, typ stays empty,
            // and Convert.ToString turns a NULL Typ into an empty string as well, so the result is
            // never null.
            DataRow dr = CU_DBAccess.getInstance.DBLookUp(strCommandText);
            if (dr != null)
            {
                typ = Convert.ToString(dr["Typ"]);
            }
            return typ;
        }

        /// <summary>
        /// Ermittelt die Konto ID einer Transaktion in der T_TRANS Tabelle
        /// </summary>
        /// <param name="lTransID">Transaktions ID</param>
        /// <returns>Konto ID (lTransID)|| 0</returns>
        public static long KontoID(long lTransID)
        {
            // The format fills in column, table and key, giving for example select KONTO_ID from
            // T_TRANS where TRANS_ID=42.
            string selectCommand = string.Format("select {0} from {1} where {2}={3}", "KONTO_ID", "T_TRANS", "TRANS_ID", lTransID);

            long kontoID = 0;
            DataRow dr = CU_DBAccess.getInstance.DBLookUp(selectCommand);
            // KONTO_ID is checked for DBNull before parsing. An unknown ID, a transaction without
            // an account and a value that fails TryParse all return 0, because TryParse writes 0
            // when it fails.
            if (dr != null && dr["KONTO_ID"] != DBNull.Value)
            {
                _ = long.TryParse(dr["KONTO_ID"].ToString(), out kontoID);
            }
            return kontoID;
        }

        /// <summary>
        /// Liefert die Datumswerte der ältesten und jüngsten Eintragung in der T_TRANS Tabelle.
        /// Über diese Werte gelangt man leicht an die Transaktionen des gesamten Ausbuchungszeitraumes
        /// </summary>
        /// <param name="oldest">Datum der ältesten Eintragung</param>
        /// <param name="newest">Datum der jüngsten Eintragung</param>
        public static void DateRange(out DateTime oldest, out DateTime newest)
        {
            string strCommandText = "SELECT MIN(Datum) as MIN, MAX(Datum) as MAX from T_TRANS";
            // These defaults, yesterday and tomorrow, survive only when DBLookUp returns no row;
            // once a row exists, both values are replaced below.
            oldest = CU_GV.Today.AddDays(-1.0);
            newest = CU_GV.Today.AddDays(1.0);

            DataRow dr = CU_DBAccess.getInstance.DBLookUp(strCommandText);
            if (dr != null)
            {
                // On an empty table MIN and MAX come back NULL, ToString gives an empty string and
                // TryParse fails. That leaves DateTime.MinValue in oldest, so the fallback below
                // is what keeps MinValue from reaching the caller.
                if (!DateTime.TryParse(dr["MIN"].ToString(), out oldest))
                {
                    oldest = new DateTime(CU_GV.Now.Year, 1, 1);  // Wahrscheinlich kein Eintrag vorhanden - dann schnappt hier der MIN-Wert mitten im Jahr heraus 
                }
                // MAX needs its own fallback because a failed TryParse has already overwritten the
                // earlier default with MinValue.
                if (!DateTime.TryParse(dr["MAX"].ToString(), out newest))
                {
                    newest = CU_GV.Today.AddDays(1.0);
                }
            }
        }

        /// <summary>
        /// Reads the BuchungsTyp of the transaction's booking row and returns true when a row is
        /// found; otherwise it returns false and leaves btyp at B_0_NONE. The join is inner, so a
        /// TRANS_ID without a T_BUCHUNGEN row returns false. SelectCommand calls this before
        /// choosing its query.
        /// </summary>
        public static bool BuchungsTyp(long TRANS_ID, out BuchungTyp btyp)
        {
            string strCommandText = string.Format("SELECT BuchungsTyp \r\n" +
                "FROM T_BUCHUNGEN INNER JOIN T_TRANS ON T_BUCHUNGEN.TRANS_ID = T_TRANS.TRANS_ID \r\n" +
                    "WHERE T_TRANS.TRANS_ID={0}", TRANS_ID);
            btyp = BuchungTyp.B_0_NONE;

            DataRow dr = CU_DBAccess.getInstance.DBLookUp(strCommandText);
            if (dr != null)
            {
                // A NULL BuchungsTyp makes Convert.ToInt32 throw InvalidCastException. The enum
                // cast does not check the number, so a value with no BuchungTyp member is returned
                // as is and matches no case in SelectCommand.
                int i = Convert.ToInt32(dr["BuchungsTyp"]);
                btyp = (BuchungTyp)i;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Liefert die letzten Buchungen zu einem Konto
        /// </summary>
        /// <param name="KONTO_ID">Die Konto ID</param>
        /// <param name="datum">Die maximal in die Vergangeneheit zurückgerechneten Buchungen;
        /// heute minus die Frist die für ein Storno zugelassen ist.
        /// Vergangene Buchungen können nicht storniert werden.
        /// </param>
        /// <returns></returns>
        public static string TransStornoInfo(long KONTO_ID, DateTime datum)
        {
            // Builds, without running, the account's uncancelled 'X' transactions from datum
            // onward, newest first. Storniert counts as not cancelled when it is NULL or 0. The
            // account is matched on SollKonto_ID, and the inner joins drop bookings that lack a
            // user, person or booking type row. Kurztext <> 'Ausz' also drops rows whose Kurztext
            // is NULL. datum is written as yyyy-MM-dd, so its time of day is dropped and the whole
            // day is included.
            return string.Format("select \r\n" +
                "T_TRANS.TRANS_ID\r\n" +
                ",Datum\r\n" +
                ",Typ\r\n" +
                ",T_KONTEN.KONTO_ID\r\n" +
                ",KONTONR\r\n" +
                ",T_BUCHUNGEN.BuchungsTyp\r\n" +
                ",T_BUCHUNGSTYP.Kurztext as BTypKurztext\r\n" +
                ",T_BUCHUNGSTYP.Langtext as BTypLangtext\r\n" +
                ",T_BUCHUNGEN.Zweck\r\n" +
                ",Betrag\r\n" +
                ",WinLogin\r\n" +
                "from T_TRANS" +
                " inner join T_BUCHUNGEN on T_TRANS.TRANS_ID = T_BUCHUNGEN.TRANS_ID \r\n" +
                " inner join T_USER on T_TRANS.USER_ID = T_USER.USER_ID" +
                " inner join T_KONTEN on T_BUCHUNGEN.SollKonto_ID = T_KONTEN.KONTO_ID" +
                " inner join T_PERSONEN on T_KONTEN.PERSON_ID = T_PERSONEN.PERSON_ID" +
                " inner join T_BUCHUNGSTYP on T_BUCHUNGEN.BuchungsTyp = T_BUCHUNGSTYP.BuchungsTyp" +
                " where T_BUCHUNGSTYP.Kurztext <> 'Ausz' "  +
                " and T_TRANS.Typ = 'X'" +
                " and (T_TRANS.Storniert IS NULL or T_TRANS.Storniert = 0)" +
                " and T_KONTEN.KONTO_ID={0}" +
                " and Datum>=CONVERT(DATETIME, '{1}', 102)" +
                " order by Datum desc",
                KONTO_ID, datum.ToString("yyyy-MM-dd"));
        }
    }
}
