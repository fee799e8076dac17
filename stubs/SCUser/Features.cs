// Stand-in for the front end's customer-licence component (SCUser), written for this project: the names of the licensed features.
namespace SCUser
{
    // Feature ids: 1300 Storno, 2000 FSA allowance, 2100 NSP, 3000 church tax, 3100 credit notes,
    // 3200 number suffix, 3500 AO interest expense, 3600/3601/3602 tiered/offset/individual rate,
    // 3650 no interest, 3800 interest suspension, 3900 income file, 3950 bank pays tax, 3960 AO interest from 2009.

    public enum eFeature
    {
        F_Feature_KirchsteuerAufteilung = 3000,
        F_Feature_GS = 3100,
        F_Feature_NR_Zusatz = 3200,
    }

    public enum Feature
    {
        NummernZusatz = 3200,
    }

    public enum U_Features
    {
        MULTI_KUNDE = 3200,
        WEITERE_ZINSEN = 3500,
        NEUES_BMF = 3960,
    }

    public enum FEATURE
    {
        UBERTRAG_ABGELTUNGSSTEUER = 3100,
        ERWEITERT_KONTONR = 3200,
        AO_AUFWAND = 3500,
        AO_ZINSEN_2009 = 3960,
    }

    public enum CApp_Features
    {
        AF_UL_KiSt = 3000,
        AF_UL_Gutschrift = 3100,
    }

    public enum FilialLicense
    {
        SteuerKIST = 3000,
        SteuerGutschrift = 3100,
    }

    public enum EU_RTCode
    {
        rtcKirchensteuer = 3000,
        rtcSteuerEinbehalt = 3100,
        rtcMandantenverwaltung = 3200,
        rtcZinsaufwand = 3900,
    }
}
