namespace SBUL_BusinessLogic
{
    /// <summary>
    /// Which product variants (GPV) a read returns. Several names are used for the same mode.
    /// </summary>
    public enum ReadMode
    {
        /// <summary>Every GPV.</summary>
        all = 0,
        READ_ALL = all,
        rmExec = all,
        Fetch = all,
        /// <summary>Only active GPVs.</summary>
        active_only = 1,
        OnlyActive = active_only,
        /// <summary>Only active GPVs that hold accounts.</summary>
        OnlySparkonten = 2,
        /// <summary>Every GPV not flagged as deleted.</summary>
        RM_AllExceptDeleted = 3
    }

    /// <summary>Account status filter of the account lists (ordered: active &lt; closed &lt; all).</summary>
    public enum KontoStatus
    {
        active = 0,
        closed = 1,
        all = 2
    }

    /// <summary>
    /// Booking type, stored as number in T_BUCHUNGEN.BuchungsTyp (and T_BUCHUNGSTYP).
    /// The named MKK types share the numbers of the B_n groups they book
    /// (deposit 2/3/14, payout 4/15, allocation 5/10, rebooking 6/11, return 7/12).
    /// </summary>
    public enum BuchungTyp
    {
        B_0_NONE = 0,
        B_2_EINZAHLUNG = 2,
        B_3_EINZAHLUNG_NZO = 3,
        B_4_AUSZAHLUNG = 4,
        B_5_ZUORDNUNG = 5,
        B_6_UMBUCHUNG = 6,
        B_7_RUECKBUCHUNG = 7,
        B_10_ZUORDNUNG = 10,
        B_11_UMBUCHUNG = 11,
        B_12_RUECKBUCHUNG = 12,
        B_14_EINZAHLUNG = 14,
        B_15_AUSZAHLUNG = 15,

        // deposits
        ImportHKK = B_2_EINZAHLUNG,
        InitHKK = B_3_EINZAHLUNG_NZO,
        ManuallyCollectingOrder = B_14_EINZAHLUNG,
        // payouts
        OBF_Ueberweisung = B_4_AUSZAHLUNG,
        ManuallyTransferOrder = B_15_AUSZAHLUNG,
        // allocation / rebooking between accounts
        ZUE_Zweckueberweisung = B_5_ZUORDNUNG,
        Versetzung = B_10_ZUORDNUNG,
        Zweckumbuchung = B_6_UMBUCHUNG,
        Verschiebung = B_11_UMBUCHUNG,
        // return bookings
        Ueberweisung = B_7_RUECKBUCHUNG,
        Dauerauftrag = B_12_RUECKBUCHUNG,

        Lastschrift = 8,
        Pauschalumlage = 9,
        PauschalUmlage_Out = 13,
        ImportSEPA = 16,
        ManuallyDischargingOrder = 17,
        Einzahlung = 20,
        Auszahlung = 21,
        Gutschrift = 22,
        AbgangExtern = 23,
        StornoAuslandsueberweisung = 24,
        StornoSepaErstattung = 25
    }

    /// <summary>How a technical account's balance is changed.</summary>
    public enum BuchungMode
    {
        /// <summary>the amount is added to the balance</summary>
        Addieren = 0,
        /// <summary>the amount replaces the balance</summary>
        Setzen = 1
    }

    /// <summary>Level of a technical account: the collecting account of a GPV (AUF) or the top account (OKF).</summary>
    public enum AppHier
    {
        OKF = 0,
        AUF = 1
    }

    /// <summary>Mode of a closing within a mass closing.</summary>
    public enum MassA
    {
        /// <summary>single closing with the year-run checks</summary>
        MsA_MassPDF = 0,
        /// <summary>within a mass closing, checks done once by the caller</summary>
        MsA_MassNoPDF = 1,
        /// <summary>within a mass closing that already set the accounts closed</summary>
        MASS_StatusClosedTrue = 2
    }

    /// <summary>Field names of T_KONTEN used through ToString().</summary>
    public enum EU_KontoField
    {
        Eigenkapital
    }

    /// <summary>Customer feature ids (licence codes).</summary>
    public enum SBULOption
    {
        ZusatzNummerAnzeigen = 3200
    }
}
