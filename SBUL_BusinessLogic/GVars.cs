using System;
using System.Data.Common;
using System.Globalization;

using ZenmeVio;

namespace SBUL_BusinessLogic
{
    /// <summary>
    /// Die Programmeinstellungen, je eine Property in T_PROPERTY unter dem Namen des Members. Jeder
    /// Zugriff liest den aktuellen Wert; fehlt die Property, wird der Vorgabewert eingetragen.
    /// Einstellungen, keine Lizenzprüfung (die bleibt bei CCustomerCtrl.HasFeature).
    /// </summary>
    public class GVars
    {
        private static readonly GVars m_Instance = new GVars();

        private GVars()
        {
        }

        public static GVars getInstance
        {
            get { return m_Instance; }
        }

        private static bool Bool(string name, bool vorgabe)
        {
            using (DbConnection cn = CU_DBAccess.getInstance.DBOpen())
            {
                CU_Property.DBCReadBoolProperty(cn, name, ref vorgabe);
                return vorgabe;
            }
        }

        private static int Int(string name, int vorgabe)
        {
            using (DbConnection cn = CU_DBAccess.getInstance.DBOpen())
            {
                CU_Property.DBCReadIntProperty(cn, name, ref vorgabe);
                return vorgabe;
            }
        }

        private static string Text(string name, string vorgabe)
        {
            using (DbConnection cn = CU_DBAccess.getInstance.DBOpen())
            {
                CU_Property.DBCReadStringProperty(cn, name, ref vorgabe);
                return vorgabe;
            }
        }

        /// <summary>Variante Mietkaution (MKK) statt Sparbuch.</summary>
        public bool IsMKK { get { return Bool("IsMKK", false); } }

        /// <summary>Variante CALNORA.</summary>
        public bool IsCALNORA { get { return Bool("IsCALNORA", false); } }

        /// <summary>Steuern (AGST, SOLI, KIST) auf Zinsen berechnen.</summary>
        public bool Steuerrechnung { get { return Bool("Steuerrechnung", true); } }

        /// <summary>Nachkommastellen beim Runden der Beträge.</summary>
        public int Precision { get { return Int("Precision", 2); } }

        /// <summary>Umrechnungskurs DM je Euro.</summary>
        public decimal DM2Euro
        {
            get { return decimal.Parse(Text("DM2Euro", "1.95583"), CultureInfo.InvariantCulture); }
        }

        public bool StaffelZins { get { return Bool("StaffelZins", false); } }
        public bool OffsetZins { get { return Bool("OffsetZins", false); } }
        public bool IndividualZins { get { return Bool("IndividualZins", false); } }

        /// <summary>Zinsaussetzung (Zinsen eines Kontos aussetzen) berücksichtigen.</summary>
        public bool Zinsaussetzung { get { return Bool("Zinsaussetzung", false); } }

        /// <summary>Kirchensteuersatz aus den KiStAM-Daten statt aus Konfession und Bundesland.</summary>
        public bool UseKistam { get { return Bool("UseKistam", false); } }

        /// <summary>Aufwand der Eigenkapitalkonten (AO) verzinsen.</summary>
        public bool AOAufwandVerzinsung { get { return Bool("AOAufwandVerzinsung", false); } }

        /// <summary>Die Steuern zahlt das Institut (nicht vom Konto abgezogen).</summary>
        public bool SteuernZahltInst { get { return Bool("SteuernZahltInst", false); } }

        public bool Gutschriften { get { return Bool("Gutschriften", false); } }
        public bool Ertragsdatei { get { return Bool("Ertragsdatei", false); } }
        public bool NummernZusatz { get { return Bool("NummernZusatz", false); } }
        public bool AGGM { get { return Bool("AGGM", false); } }
        public bool Storno { get { return Bool("Storno", false); } }

        /// <summary>Storno nur nach Freigabe durch einen zweiten Benutzer (4-Augen-Prinzip).</summary>
        public bool Storno4Augen { get { return Bool("Storno4Augen", false); } }

        /// <summary>Auch Zeilen mit Anzahl 0 in T_REPORTS schreiben.</summary>
        public bool SaveNullRecs { get { return Bool("SaveNullRecs", false); } }

        public bool ZinsenAb2009 { get { return Bool("ZinsenAb2009", false); } }

        /// <summary>Auflösung ohne IBAN: Hinweistext statt Prüfung der Bankverbindung.</summary>
        public bool AuflsgNoIBANTest { get { return Bool("AuflsgNoIBANTest", false); } }
        public string AuflsgNoIBANText { get { return Text("AuflsgNoIBANText", "Auszahlung in bar"); } }
    }
}
