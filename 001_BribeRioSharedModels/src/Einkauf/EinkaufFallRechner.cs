using BribeRio.SharedModels.Eingang;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>Die Arten der Fälle, die der Wareneingang eröffnet.</summary>
public enum EinkaufFallArt
{
    /// <summary>Die Ware geht zurück.</summary>
    Retoure,

    /// <summary>Die Ware ist beschädigt angekommen.</summary>
    Defekt,

    /// <summary>
    /// Es ist nicht die bestellte Ware: die falsche oder eine zu viel.
    /// </summary>
    Falschlieferung,

    /// <summary>
    /// Jede andere Abweichung, die geprüft werden muss.
    /// </summary>
    Pruefung
}

/// <summary>
/// Ein Fall, den der Wareneingang eröffnet und den das Ablaufbuch führt.
/// </summary>
public sealed class EinkaufFall
{
    /// <summary>
    /// Cases are only created through Baue, which pairs each kind with its text key.
    /// </summary>
    private EinkaufFall(EinkaufFallArt art, bool istOffen, string textSchluessel)
    {
        Art = art;
        IstOffen = istOffen;
        TextSchluessel = textSchluessel;
    }

    public EinkaufFallArt Art { get; }

    /// <summary>Ob der Fall noch auf Bearbeitung wartet.</summary>
    public bool IstOffen { get; }

    /// <summary>Ob er erledigt ist.</summary>
    public bool IstErledigt => !IstOffen;

    /// <summary>
    /// Der Schlüssel des Namens der Fallart.
    /// </summary>
    public string TextSchluessel { get; }

    /// <summary>
    /// Any kind without its own arm, including Retoure and unknown values, becomes a Retoure case.
    /// </summary>
    internal static EinkaufFall Baue(EinkaufFallArt art, bool istOffen)
        => art switch
        {
            EinkaufFallArt.Defekt => new EinkaufFall(art, istOffen, "Purchasing.CaseView.Kind.Defekt"),
            EinkaufFallArt.Falschlieferung => new EinkaufFall(art, istOffen, "Purchasing.CaseView.Kind.Falschlieferung"),
            EinkaufFallArt.Pruefung => new EinkaufFall(art, istOffen, "Purchasing.CaseView.Kind.Pruefung"),
            _ => new EinkaufFall(EinkaufFallArt.Retoure, istOffen, "Purchasing.CaseView.Kind.Retoure"),
        };
}

/// <summary>
/// Welche Fälle eine Bestellung hergibt — reine Regelbildung aus den vorhandenen
/// Daten, wie <see cref="EinkaufFortschrittRechner"/>.
/// </summary>
public static class EinkaufFallRechner
{
    /// <summary>
    /// A single shared empty result serves cancelled orders and orders without cases.
    /// </summary>
    private static readonly IReadOnlyList<EinkaufFall> Keine = Array.Empty<EinkaufFall>();

    /// <summary>
    /// Bestimmt die Fälle einer Bestellung.
    /// </summary>
    /// <param name="abweichungen">
    /// Die Wareneingang-Positionen; gezählt werden nur solche, an denen
    /// <see cref="EingangAbweichung.IstAusdruecklichAbweichend"/> gilt.
    /// </param>
    /// <param name="retoure">
    /// Der Stand der Retoure. Eine erledigte Retoure ergibt einen erledigten Fall.
    /// </param>
    /// <param name="istStorniert">
    /// Eine stornierte Bestellung hat keine Fälle.
    /// </param>
    /// <param name="gutschriftAm">Der Tag der Gutschrift, falls entschieden.</param>
    /// <param name="gutschriftBetrag">Der Betrag der Gutschrift, falls entschieden.</param>
    public static IReadOnlyList<EinkaufFall> Bestimme(
        IEnumerable<Eingangsposition> abweichungen,
        EinkaufRetoureStatus retoure,
        bool istStorniert,
        DateTime? gutschriftAm = null,
        decimal? gutschriftBetrag = null)
    {
        // A cancelled order has no cases, not even an open return.
        if (istStorniert) return Keine;

        // Ohne Retoure und mit eingegangener Gutschrift sind die Abweichungsfälle erledigt.
        var erstattungErledigt = retoure == default(EinkaufRetoureStatus)
            && EinkaufAusgleich.HatGutschrift(gutschriftAm, gutschriftBetrag)
            && EinkaufAusgleich.GeldIstDa(gutschriftAm);

        // Je Art EINER: mehrere Positionen derselben Art erzeugen keine doppelten Fälle.
        var offene = new Dictionary<EinkaufFallArt, bool>();
        // A null list of positions counts as empty.
        foreach (var position in abweichungen ?? Enumerable.Empty<Eingangsposition>())
        {
            if (position is null || !EingangAbweichung.IstAusdruecklichAbweichend(position)) continue;
            var art = ArtVon(position);
            // Each kind holds one entry, and every entry gets the same open flag. Three damaged
            // positions still make one Defekt case.
            offene[art] = !erstattungErledigt;
        }

        // The default value means no return. Any other state than Erledigt keeps the case open.
        // ArtVon never yields Retoure, so only this line creates that case.
        if (retoure != default(EinkaufRetoureStatus))
            offene[EinkaufFallArt.Retoure] = retoure != EinkaufRetoureStatus.Erledigt;

        if (offene.Count == 0) return Keine;

        // Sorting by the enum keeps a fixed order (Retoure, Defekt, Falschlieferung, Pruefung),
        // whatever the order of the positions.
        return offene
            .OrderBy(p => p.Key)
            .Select(p => EinkaufFall.Baue(p.Key, p.Value))
            .ToArray();
    }

    /// <summary>
    /// Welche Fallart eine Abweichung eröffnet: Defekt, Falschlieferung oder Prüfung.
    /// </summary>
    private static EinkaufFallArt ArtVon(Eingangsposition position)
    {
        // Defekt is checked first, so a damaged position that is also flagged as wrong goods
        // counts as Defekt.
        if (position.Zustandsklasse == EingangZustandsklasse.Defekt
            || position.Klaergrund == EingangKlaergrund.Transportschaden)
            return EinkaufFallArt.Defekt;

        if (position.Klaergrund == EingangKlaergrund.FalscherOderZusaetzlicherGegenstand)
            return EinkaufFallArt.Falschlieferung;

        // Sonst einfach der Prüffall.
        return EinkaufFallArt.Pruefung;
    }
}
