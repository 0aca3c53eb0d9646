/*
 * Pairs one stock row with a quantity to book off it. The constructor rejects a null row but
 * accepts any quantity.
 */
namespace BribeRio.SharedModels.Lager;

/// <summary>
/// Abbuchungsplan je Lagerbestand.
/// </summary>
public sealed class LagerbestandAbbuchung
{
    public LagerbestandAbbuchung(Lagerbestand lagerbestand, int menge)
    {
        Lagerbestand = lagerbestand ?? throw new ArgumentNullException(nameof(lagerbestand));
        Menge = menge;
    }

    public Lagerbestand Lagerbestand { get; }
    public int Menge { get; }
}
