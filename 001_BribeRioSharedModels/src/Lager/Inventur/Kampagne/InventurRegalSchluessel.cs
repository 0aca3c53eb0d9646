namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
///     Der fachliche Schlüssel eines Regals: Gebäude und Regal des Lagerorts, ohne das einzelne Fach.
///     Bestände ohne Gebäude und ohne Regal bilden den eigenen Schlüssel <see cref="OhneRegal" />,
///     der im Vergleich hinter jedem anderen Schlüssel folgt.
/// </summary>
public sealed record InventurRegalSchluessel(string Gebaeude, string Regal) : IComparable<InventurRegalSchluessel>
{
    /// <summary>
    ///     Die Gruppe der Bestände ohne Gebäude und ohne Regal; sie folgt im Vergleich hinter jedem
    ///     anderen Schlüssel.
    /// </summary>
    public static readonly InventurRegalSchluessel OhneRegal = new("", "");

    /// <summary>
    ///     Bildet den Schlüssel eines Lagerorts; fehlende Angaben gelten als leer, Leerraum am Rand
    ///     wird abgeschnitten.
    /// </summary>
    public static InventurRegalSchluessel Aus(LagerOrt ort)
    {
        // A null location yields a key equal to OhneRegal. Trimming makes " A " and "A" the same
        // key, because record equality compares the strings exactly.
        return new InventurRegalSchluessel((ort?.Gebaeude ?? "").Trim(), (ort?.Regal ?? "").Trim());
    }

    /// <summary>
    ///     Das Gebäude, nach dem zuerst sortiert wird.
    /// </summary>
    public string Gebaeude { get; init; } = Gebaeude;

    /// <summary>
    ///     Das Regal innerhalb des Gebäudes.
    /// </summary>
    public string Regal { get; init; } = Regal;

    /// <summary>
    /// Only a key with both parts empty counts; a building without a shelf is an ordinary key.
    /// </summary>
    public bool IstOhneRegal => Gebaeude.Length == 0 && Regal.Length == 0;

    /// <summary>
    ///     Sortiert nach Gebäude, danach nach Regal, jeweils in natürlicher Reihenfolge, und stellt
    ///     <see cref="OhneRegal" /> an den Schluss.
    /// </summary>
    public int CompareTo(InventurRegalSchluessel other)
    {
        // Per the IComparable convention, null sorts before every key.
        if (other is null) return 1;
        // This is checked before the natural comparison, so the empty key sorts last whatever that
        // comparison does with empty strings.
        if (IstOhneRegal != other.IstOhneRegal) return IstOhneRegal ? 1 : -1;
        var nachGebaeude = NatuerlicheReihenfolge.Vergleiche(Gebaeude, other.Gebaeude);
        return nachGebaeude != 0 ? nachGebaeude : NatuerlicheReihenfolge.Vergleiche(Regal, other.Regal);
    }

    /// <summary>
    ///     Gibt an, ob die Lagerorte mehr als ein benanntes Gebäude enthalten; Groß- und Kleinschreibung
    ///     zählen dabei nicht, Lagerorte ohne Gebäude werden übergangen.
    /// </summary>
    public static bool MehrereGebaeude(IEnumerable<LagerOrt> orte)
    {
        // Skip(1).Any() stops at the second distinct building instead of counting them all;
        // "Halle" and "HALLE" count as one.
        return (orte ?? []).Select(o => (o?.Gebaeude ?? "").Trim()).Where(g => g.Length > 0).Distinct(StringComparer.InvariantCultureIgnoreCase)
            .Skip(1).Any();
    }
}
