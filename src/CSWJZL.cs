/*
 * Holds seven public long values, one per named step, all set to zero by the constructor, with no
 * other logic.
 */
using System.Security.Cryptography;

using SBUL_BusinessLogic;
using ZenmeVio;



namespace TelraRa
{    
    public class CSWJZL
	{
        public long a_LoadKonto;
        public long b_Zinslauf;
        public long c_WriteKonto;
        public long d_Steuerbesch;
        public long e_KistSplit;
        public long f_EKW;
        public long g_UpdateKonto;

        /// <summary>
        /// Each field starts at zero, and callers change them directly.
        /// </summary>
        public CSWJZL()
		{
            a_LoadKonto = 0;
            b_Zinslauf = 0;
            c_WriteKonto = 0;
            d_Steuerbesch = 0;
            e_KistSplit = 0;
            f_EKW = 0;
            g_UpdateKonto = 0;
		}
	}

}
