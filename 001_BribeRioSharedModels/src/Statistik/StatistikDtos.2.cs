/*
 * Margin classes with Unbekannt as the zero default, and the kinds of statistics warning, all
 * numbered explicitly from zero.
 */
namespace BribeRio.SharedModels.Statistik
{
    #region Enums

    /// <summary>Margenklasse eines Artikels.</summary>
    public enum MargenKlasse
    {
        Unbekannt = 0,
        Niedrig = 1,
        Mittel = 2,
        Hoch = 3
    }

    /// <summary>Art einer Statistik-Warnung.</summary>
    public enum StatistikWarnungArt
    {
        NegativeMarge = 0,
        HoherRabatt = 1,
        Ladenhueter = 2,
        VerkaufUnterEinkauf = 3
    }

    #endregion
}
