/*
 * A plain data holder with six get/set properties, each backed by a private field. The properties
 * hold an id, two names, an HK_Kapital string, a count and a decimal balance.
 */
using SBUL_BusinessLogic;
using iTextSharp.text;
using iTextSharp.text.pdf;
using ZenmeVio;
using SCUser;

namespace TelraRa
{
    public class C_GPVSum
    {
        private long m_GPV_ID;
        private string m_TechName;
        private string m_Name;
        private string m_HK_Kapital;
        private int m_Anzahl;
        private decimal m_Saldo;

        public long GPV_ID
        {
            get { return m_GPV_ID; }
            set { m_GPV_ID = value; }
        }

        public string TechName
        {
            get { return m_TechName; }
            set { m_TechName = value; }
        }

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public string HK_Kapital
        {
            get { return m_HK_Kapital; }
            set { m_HK_Kapital = value; }
        }

        public int Anzahl
        {
            get { return m_Anzahl; }
            set { m_Anzahl = value; }
        }

        public decimal Saldo
        {
            get { return m_Saldo; }
            set { m_Saldo = value; }
        }

        /// <summary>
        /// Strings start as empty rather than null, and the count and balance start at zero. A
        /// fresh instance can therefore be formatted or summed without null checks.
        /// </summary>
        public C_GPVSum()
        {
            m_GPV_ID = 0;
            m_TechName = "";
            m_Name = "";
            m_HK_Kapital = "";
            m_Anzahl = 0;
            m_Saldo = 0.0M;
        }
    }
}
