namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Anzeigetext und Sortierschlüssel eines Regals, gekürzt auf <see cref="Maximum"/> Zeichen.
/// </summary>
public static class InventurRegalCloudText
{
    public const int Maximum = 80;

    /// <summary>
    /// „Gebäude · Regal 34“ – ohne Regalnummer nur das Gebäude.
    /// </summary>
    /// <param name="mitGebaeude">
    /// Mit Gebäude voranstellen.
    /// </param>
    public static string Anzeige(InventurRegalSchluessel schluessel, bool mitGebaeude)
    {
        // Both methods return an empty string for a null key or a key without a shelf.
        if (schluessel == null || schluessel.IstOhneRegal)
        {
            return "";
        }
        var regal = schluessel.Regal.Length > 0 ? "Regal " + schluessel.Regal : "";
        // Gebaeude "Halle 2" and Regal "34" with mitGebaeude give "Halle 2 · Regal 34". With no
        // shelf number only "Halle 2" is left, and an empty Gebaeude leaves "Regal 34".
        var text = mitGebaeude && schluessel.Gebaeude.Length > 0
            ? regal.Length > 0
                ? schluessel.Gebaeude + " · " + regal
                : schluessel.Gebaeude
            : regal;
        // Cut hard after 80 UTF-16 characters with no ellipsis, which can split a surrogate pair.
        return text.Length > Maximum ? text[..Maximum] : text;
    }

    /// <summary>Gebäude vor Regal, auf dieselbe Länge gekürzt.</summary>
    public static string Sortierung(InventurRegalSchluessel schluessel)
    {
        if (schluessel == null || schluessel.IstOhneRegal)
        {
            return "";
        }
        // Gebaeude comes first, so keys sort by building before shelf.
        var text = schluessel.Gebaeude + "|" + schluessel.Regal;
        return text.Length > Maximum ? text[..Maximum] : text;
    }
}
