/*
 * Selects the purchase invoices still open in accounting for a list view and its tab counters.
 * Filtere and Anzahl apply the same purchase, not-yet-settled and tab tests, and each call
 * normalises supplier names once through Namensliste. Filtere also applies an optional text search
 * and sorts by newest invoice date first, then by highest Id.
 */
using BribeRio.SharedModels.Common;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Einkauf;

public static class EinkaufRechnungsliste
{
    public static IReadOnlyList<BelegModel> Filtere(
        IEnumerable<BelegModel> belege,
        EinkaufRechnungStapel stapel = EinkaufRechnungStapel.Alle,
        string? suchtext = null,
        IEnumerable<string>? lieferanten = null)
    {
        var bekannte = Namensliste(lieferanten);
        // ToList materialises the base filter once, so the tab and search predicates run over a
        // fixed list.
        IEnumerable<BelegModel> treffer = (belege ?? Enumerable.Empty<BelegModel>())
            .Where(b => b != null)
            .Where(b => IstEinkauf(b, bekannte))
            .Where(b => !IstInBuchhaltungErledigt(b))
            .ToList()
            .Where(b => PasstZumStapel(b, stapel));

        var suche = (suchtext ?? string.Empty).Trim();
        if (suche.Length > 0)
            treffer = treffer.Where(b => PasstZurSuche(b, suche));

        return treffer
            .OrderByDescending(b => b.Rechnungsdatum)
            .ThenByDescending(b => b.Id)
            .ToList();
    }

    public static int Anzahl(IEnumerable<BelegModel> belege, EinkaufRechnungStapel stapel, IEnumerable<string>? lieferanten = null)
    {
        var bekannte = Namensliste(lieferanten);
        return (belege ?? Enumerable.Empty<BelegModel>()).Count(b =>
            b != null && IstEinkauf(b, bekannte) && !IstInBuchhaltungErledigt(b) && PasstZumStapel(b, stapel));
    }

    public static bool IstEinkauf(BelegModel beleg, IReadOnlyCollection<string> lieferanten)
    {
        if (beleg == null) return false;
        // Receipts typed as anything other than Ausgabe are excluded, while a receipt with no type
        // set passes this check.
        if (beleg.Belegtyp is Belegtyp a && a != Belegtyp.Ausgabe) return false;
        // With no known suppliers, every expense receipt counts as a purchase.
        if (lieferanten == null || lieferanten.Count == 0) return true;

        // A positive linked order Id is enough to count as a purchase, with no name match needed.
        if (beleg.EinkaufBestellungId is int bestellung && bestellung > 0)
            return true;

        var empfaenger = Vergleichsform(beleg.ZahlungsempfaengerName);
        if (empfaenger.Length == 0) return false;
        // Normalised names are matched by substring in both directions, so 'mueller' matches
        // 'mueller bau' and the other way round.
        return lieferanten.Any(l => empfaenger.Contains(l, StringComparison.Ordinal)
                                    || l.Contains(empfaenger, StringComparison.Ordinal));
    }

    private static IReadOnlyCollection<string> Namensliste(IEnumerable<string>? lieferanten) =>
        (lieferanten ?? Enumerable.Empty<string>())
        .Select(Vergleichsform)
        .Where(n => n.Length > 0)
        .Distinct(StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Trims, lowercases invariantly and collapses runs of spaces, tabs and line breaks to single
    /// spaces, so '  Foo\tBar ' becomes 'foo bar'.
    /// </summary>
    private static string Vergleichsform(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        return string.Join(" ", name.Trim().ToLowerInvariant().Split(new[] { ' ', '\t', '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Cancelled, paid or approved receipts count as done in accounting and leave the list.
    /// </summary>
    public static bool IstInBuchhaltungErledigt(BelegModel beleg) => beleg != null && (beleg.IstStorniert || beleg.Bezahlt
        || beleg.FreigabeStatus is FreigabeStatus.Freigegeben or FreigabeStatus.FreigegebenOhneBeleg);

    /// <summary>
    /// Alle, and any other value not listed, lets every receipt through.
    /// </summary>
    private static bool PasstZumStapel(BelegModel b, EinkaufRechnungStapel stapel) => stapel switch
    {
        EinkaufRechnungStapel.NichtVerknuepft => !b.IstStorniert && b.EinkaufBestellungId is null,
        EinkaufRechnungStapel.ZuPruefen => !b.IstStorniert && b.IstZuPruefen,
        EinkaufRechnungStapel.FreigabeOffen => b.FreigabeStatus == FreigabeStatus.FreigabeOffen,
        _ => true
    };

    /// <summary>
    /// Search is a case-insensitive substring match on the external invoice number, the payee name
    /// or the receipt number as text.
    /// </summary>
    private static bool PasstZurSuche(BelegModel b, string suche) =>
        Enthaelt(b.ExterneRechnungsNr, suche)
        || Enthaelt(b.ZahlungsempfaengerName, suche)
        || Enthaelt(b.BelegNr.ToString(), suche);

    private static bool Enthaelt(string? feld, string suche) =>
        !string.IsNullOrWhiteSpace(feld) && feld.Contains(suche, StringComparison.OrdinalIgnoreCase);
}
