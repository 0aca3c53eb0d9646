/*
 * Picks the single special path a purchase case is on, together with its severity tone and text
 * key, for display.
 */
namespace BribeRio.SharedModels.Einkauf;

public sealed class EinkaufSonderweg
{
    private EinkaufSonderweg(EinkaufSonderwegArt art, EinkaufSonderwegTon ton, string textSchluessel)
    {
        Art = art;
        Ton = ton;
        TextSchluessel = textSchluessel;
    }

    public EinkaufSonderwegArt Art { get; }
    public EinkaufSonderwegTon Ton { get; }
    public string TextSchluessel { get; }
    public bool Vorhanden => Art != EinkaufSonderwegArt.Keiner;

    /// <summary>
    /// Flags are checked in a fixed priority: cancellation hides everything, then a dispute case, a
    /// running return, a finished return and a special process. Example: a running return that also
    /// has a dispute case shows Klaerfall with the Alarm tone.
    /// </summary>
    public static EinkaufSonderweg Bestimme(
        bool istStorniert,
        bool hatKlaerfall,
        bool retoureLaeuft,
        bool retoureErledigt,
        bool istBesondererVorgang)
    {
        if (istStorniert) return Nichts;

        if (hatKlaerfall)
            return new EinkaufSonderweg(EinkaufSonderwegArt.Klaerfall, EinkaufSonderwegTon.Alarm,
                "Purchasing.SpecialPath.Klaerfall");

        if (retoureLaeuft)
            return new EinkaufSonderweg(EinkaufSonderwegArt.Retoure, EinkaufSonderwegTon.Warnung,
                "Purchasing.SpecialPath.Retoure");

        if (retoureErledigt)
            return new EinkaufSonderweg(EinkaufSonderwegArt.RetoureErledigt, EinkaufSonderwegTon.Erledigt,
                "Purchasing.SpecialPath.RetoureErledigt");

        if (istBesondererVorgang)
            return new EinkaufSonderweg(EinkaufSonderwegArt.BesondererVorgang, EinkaufSonderwegTon.Neutral,
                "Purchasing.SpecialPath.BesondererVorgang");

        return Nichts;
    }

    /// <summary>
    /// Shared empty result whose Vorhanden is false and whose text key is empty.
    /// </summary>
    private static readonly EinkaufSonderweg Nichts =
        new(EinkaufSonderwegArt.Keiner, EinkaufSonderwegTon.Neutral, string.Empty);
}
