/*
 * Declares the byte-sized enums the online service layer uses to report configuration reads,
 * content verdicts and their causes, update verdicts and their causes, and the shell channel. Each
 * enum's zero value (Failed, Aucune or DirectWindows) is what a default-initialized field holds.
 */
namespace SOLVEDEX.Online
{
    /// <summary>
    /// Failed is zero, so an unset status reads as a failed read rather than as absent or present.
    /// </summary>
    public enum SolvedexOnlineConfigReadStatus : byte
    {
        Failed = 0,
        Absent = 1,
        Present = 2,
    }

    public enum SolvedexVerdictDeContenu : byte
    {
        Aucune = 0,
        ATelecharger = 1,
        RedemarrageRequis = 2,
        ServiceIndisponible = 3,
    }

    public enum SolvedexCauseDeContenu : byte
    {
        Aucune = 0,
        ReleaseDifferente = 1,
        AucuneReleaseInstallee = 2,
        InstalleeApresLeDemarrage = 3,
        PolitiqueAbsente = 4,
        ServiceInjoignable = 5,
        PolitiqueMalformee = 6,
        PlateformeAbsente = 7,
    }

    public enum SolvedexCauseDeContenuRefuse : byte
    {
        Aucune = 0,
        ReleaseRefusee = 1,
        SessionEnRetard = 2,
        FlotteSansRelease = 3,
    }

    public enum SolvedexVerdictDeMiseAJour : byte
    {
        Aucune = 0,
        Disponible = 1,
        Requise = 2,
        ServiceIndisponible = 3,
        PartieInjouable = 4,
    }

    public enum SolvedexCauseDeMiseAJour : byte
    {
        Aucune = 0,
        ProtocoleDifferent = 1,
        CoquilleSousLeMinimum = 2,
        CoquillePlusRecenteDisponible = 3,
        VersionRefuseeAuHello = 4,
        EmpreinteDeContenuRefusee = 5,
        FileProtocoleRefuse = 6,
        RouteDeMatchRefusee = 7,
        PolitiqueAbsente = 8,
        ServiceInjoignable = 9,
        SessionDeProtocoleEtranger = 10,
        SessionPlusAncienne = 11,
    }

    /// <summary>
    /// Only one channel value, 0x00, is defined.
    /// </summary>
    public enum SolvedexCanalDeCoquille : byte
    {
        DirectWindows = 0x00,
    }
}
