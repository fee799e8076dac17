/*
 * Report kinds numbered in declaration order from RM_None = 0. Only the first value is set
 * explicitly, so inserting or reordering members shifts every later number, and the trailing
 * comments would then no longer match.
 */
namespace TelraRa
{
    public enum ReportMode : int
    {
        RM_None = 0,             // 0
        RM_Import,               // 1
        RM_AufKunde,             // 2
        RM_AufBuchung,           // 3
        RM_InvAktuell,           // 4
        RM_InvJahr,              // 5
        RM_BuchMonat,            // 6
        RM_BuchJahr,             // 7
        RM_Lizenz,               // 8
        RM_AufStorno,            // 9
        RM_KontenListe,          // 10
        RM_ZinsListe,            // 11
        RM_Erfassung,            // 12
        RM_ULStats,              // 13
        RM_ULStatsJahr,          // 14
        RM_Loeschen,             // 15
        RM_KontenBestand,        // 16
        RM_Zwischensaldo,        // 17
        RM_Mahnung,              // 18
        RM_Rueckstand,           // 19
        RM_SteuerBesch,          // 20
        RM_MahnAktivLst,         // 21
        RM_Export,               // 22
        RM_Buchung,              // 23
        RM_GpvBestand,           // 24
        RM_Userrechte,           // 25
        RM_KistamExport,         // 26
        RM_Kontoauszug,          // 27
        RM_Zinsabgrenzung,       // 28
        RM_UEKWandlung,          // 29
        RM_MassA,                // 30
        RM_FSAExport,            // 31
        RM_ImportEinzahlung,     // 32
        RM_StornoEinzahlung,     // 33
        RM_StornoAuszahlung,     // 34
        RM_SteuerErstattung,     // 35
        RM_MT940Export,          // 36
        RM_P24cExport,           // 37
        RM_ZinsenUndSteuern,     // 38
        RM_GPVUebertragung,      // 39
        RM_AeoiExport,           // 40
        /// <summary>
        /// The list ends at 41, so a member appended after this one gets 42.
        /// </summary>
        RM_FatcaExport,          // 41
    }
}
