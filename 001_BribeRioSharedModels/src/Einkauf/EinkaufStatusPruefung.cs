/*
 * Holds the result of a purchase status check: either allowed, or refused with a text key for the
 * reason.
 */
namespace BribeRio.SharedModels.Einkauf;

public readonly struct EinkaufStatusPruefung
{
    private EinkaufStatusPruefung(bool erlaubt, string grundSchluessel)
    {
        Erlaubt = erlaubt;
        GrundSchluessel = grundSchluessel ?? "";
    }

    public bool Erlaubt { get; }
    public string GrundSchluessel { get; }

    public static EinkaufStatusPruefung Ja() => new(true, "");
    public static EinkaufStatusPruefung Nein(string grundSchluessel) => new(false, grundSchluessel);
}
