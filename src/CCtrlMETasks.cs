/*
 * Holds two kinds of in-memory records. C_METask is mutable: it is built from a section, two
 * flags, a date, an amount and a WE string, and has Start and Ende counterparts for the date,
 * amount and WE that are filled in later through setters. C_MENachtrag is read-only, and its five
 * values are fixed in its constructor. Neither type reads or writes anything beyond its own
 * fields, so the code that fills the Start and Ende values or consumes these records lives with
 * the callers.
 */
using SBUL_BusinessLogic;
using ZenmeVio;
using System;
using System.Data.Common;

using System.Windows.Forms;
using static SCUser.CCustomerCtrl;

namespace TelraRa
{
    /// <summary>
    /// Every property is a plain get/set pair over its field with no checks, so nulls or
    /// out-of-order dates are stored exactly as given.
    /// </summary>
    public class C_METask
    {
        private MESection m_Section;
        private bool m_isChecked;
        private bool m_VerzinstZumJahresAnfang;
        private DateTime m_Datum;
        /// <summary>
        /// The constructor does not set the Start and Ende fields; until they are assigned, the
        /// dates read as DateTime.MinValue and the decimals as 0.
        /// </summary>
        private DateTime m_Datum_Start;
        private DateTime m_Datum_Ende;
        private decimal m_Saldo;
        private decimal m_Saldo_Start;
        private decimal m_Saldo_Ende;
        private string m_WE;
        /// <summary>
        /// m_WE takes whatever the constructor receives, including null. The Start and Ende strings
        /// start as empty strings, so reading them before assignment never yields null.
        /// </summary>
        private string m_WE_Start = string.Empty;
        private string m_WE_Ende = string.Empty;

        /// <summary>
        /// Takes only the base values; Datum_Start, Datum_Ende, Saldo_Start, Saldo_Ende, WE_Start
        /// and WE_Ende keep their defaults until their setters are called.
        /// </summary>
        public C_METask(MESection section, bool isChecked, bool verzinstJahresanfang, DateTime datum, decimal saldo, string we)
        {
            m_Section = section;
            m_isChecked = isChecked;
            m_VerzinstZumJahresAnfang = verzinstJahresanfang;
            m_Datum = datum;
            m_Saldo = saldo;
            m_WE = we;
        }

        public MESection Section
        {
            set
            {
                m_Section = value;
            }
            get
            {
                return m_Section;
            }
        }

        public bool IsChecked
        {
            set
            {
                m_isChecked = value;
            }
            get
            {
                return m_isChecked;
            }
        }

        public bool VerzinstZumJahresAnfang
        {
            set
            {
                m_VerzinstZumJahresAnfang = value;
            }
            get
            {
                return m_VerzinstZumJahresAnfang;
            }
        }

        public DateTime Datum
        {
            set
            {
                m_Datum = value;
            }
            get
            {
                return m_Datum;
            }
        }

        public DateTime Datum_Start
        {
            set
            {
                m_Datum_Start = value;
            }
            get
            {
                return m_Datum_Start;
            }
        }

        public DateTime Datum_Ende
        {
            set
            {
                m_Datum_Ende = value;
            }
            get
            {
                return m_Datum_Ende;
            }
        }

        public decimal Saldo
        {
            set
            {
                m_Saldo = value;
            }
            get
            {
                return m_Saldo;
            }
        }

        public decimal Saldo_Start
        {
            set
            {
                m_Saldo_Start = value;
            }
            get
            {
                return m_Saldo_Start;
            }
        }

        public decimal Saldo_Ende
        {
            set
            {
                m_Saldo_Ende = value;
            }
            get
            {
                return m_Saldo_Ende;
            }
        }

        public string WE
        {
            set
            {
                m_WE = value;
            }
            get
            {
                return m_WE;
            }
        }

        public string WE_Start
        {
            set
            {
                m_WE_Start = value;
            }
            get
            {
                return m_WE_Start;
            }
        }

        public string WE_Ende
        {
            set
            {
                m_WE_Ende = value;
            }
            get
            {
                return m_WE_Ende;
            }
        }
    }

    /// <summary>
    /// All fields are readonly and the properties have getters only, so an instance cannot change
    /// after construction; to alter a value, create a new instance.
    /// </summary>
    public class C_MENachtrag
    {
        private readonly DateTime m_Buchungstag;
        private readonly string m_TextZ;
        private readonly string m_WE;
        private readonly decimal m_Betrag;
        private readonly decimal m_Kontosaldo;

        public C_MENachtrag(DateTime buchungstag, string textz, string we, decimal betrag, decimal kontosaldo)
        {
            m_Buchungstag = buchungstag;
            m_TextZ = textz;
            m_WE = we;
            m_Betrag = betrag;
            m_Kontosaldo = kontosaldo;
        }

        public DateTime Buchungstag
        {
            get
            {
                return m_Buchungstag;
            }
        }

        public string TextZ
        {
            get
            {
                return m_TextZ;
            }
        }

        public string WE
        {
            get
            {
                return m_WE;
            }
        }

        public decimal Betrag
        {
            get
            {
                return m_Betrag;
            }
        }

        public decimal Kontosaldo
        {
            get
            {
                return m_Kontosaldo;
            }
        }
    }
}
