namespace BribeRio.SharedModels.Tax.Euer
{
    /// <summary>
    /// Values rise with severity; Sperrend blocks further processing.
    /// </summary>
    public enum EuerPruefstatus
    {
        Frei = 0,

        Warnung = 1,

        Sperrend = 2,
        Bindend = 3,
        ManuellZuPruefen = 4,
        Ungeprueft = 5,
        Vollstaendig = 6,
    }
}
