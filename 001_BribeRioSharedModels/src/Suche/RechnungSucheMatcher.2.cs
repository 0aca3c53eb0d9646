/*
 * Backs the field-wise search boxes of the invoice list. Tokenize splits the input into terms,
 * each haystack builder yields the strings one field offers for a document, and AllTokensMatch
 * requires every term to occur in at least one of those strings, ignoring case and diacritics. The
 * Matches methods pair one builder with that check. BetragSchreibweisen is also used by the
 * full-text index (BelegSuchIndex) when it reads amounts, so both searches format amounts the same
 * way.
 */
using System.Globalization;
using BribeRio.SharedModels;

namespace BribeRio.SharedModels.Suche;

/// <summary>
/// Logik für die UI-Suchfelder der Rechnungs-Verwaltung: Token-Aufteilung, Groß-/Klein-tolerante Substring-Prüfung pro Feld und
/// die Baukästen für die rein feldbezogenen Suchen.
/// </summary>
public static class RechnungSucheMatcher
{
    // Doppelquote begrenzt einen Phrasen-Token (Leerzeichen erlaubt). Freier Text wird sonst an Leerraum in Tokens aufgeteilt.
    static readonly System.Text.RegularExpressions.Regex _tokenRegex =
        new("\"([^\"]+)\"|([^\\s]+)", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// A quoted phrase is one term and anything else splits at whitespace, e.g. `"Müller GmbH"
    /// 4711` gives ["Müller GmbH", "4711"]. A quote with no closing partner stays inside the bare
    /// term, so `"abc` gives `"abc`. Null input gives an empty list.
    /// </summary>
    public static List<string> Tokenize(string input)
    {
        var list = new List<string>();
        foreach (System.Text.RegularExpressions.Match m in _tokenRegex.Matches(input ?? string.Empty))
        {
            // Group 1 holds the phrase without its quotes and group 2 the bare term. A phrase of
            // only spaces, such as `"  "`, is dropped here, and any other phrase is trimmed.
            var v = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            if (!string.IsNullOrWhiteSpace(v))
                list.Add(v.Trim());
        }
        return list;
    }

    public static bool ContainsInsensitive(string? s, string term)
    {
        // An empty text or term never matches. A whitespace-only text is still compared.
        if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(term))
            return false;
        // Groß-/Kleinschreibung und diakritische Zeichen werden beim Vergleich ignoriert.
        return CultureInfo.CurrentCulture.CompareInfo.IndexOf(s, term, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
    }

    /// <summary>
    /// AND over tokens, OR over haystacks. Tokens may hit different strings: ["4711", "Schraube"]
    /// matches when one position's article number contains 4711 and another position's name
    /// contains Schraube.
    /// </summary>
    public static bool AllTokensMatch(IReadOnlyList<string> tokens, IEnumerable<string?> haystacks)
    {
        // No tokens means the field is not used, so every document passes.
        if (tokens == null || tokens.Count == 0)
            return true;

        var hs = haystacks?.Where(h => !string.IsNullOrEmpty(h)).ToList() ?? new List<string?>();
        // Once tokens are given, a document with nothing to search in, e.g. a null document, never
        // matches.
        if (hs.Count == 0)
            return false;

        return tokens.All(tok => hs.Any(h => ContainsInsensitive(h, tok)));
    }

    /// <summary>Haystacks für das „Vorgangs Nr.“-Suchfeld.</summary>
    public static IEnumerable<string?> VorgangNrHaystack(Dokument? d)
    {
        // A null document yields nothing, so AllTokensMatch rejects it for any non-empty token
        // list.
        if (d == null) yield break;
        yield return d.Nr.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Artikelsuche: Artikelnummer und Bezeichnung der Zeilenpositionen.</summary>
    public static IEnumerable<string?> ArtikelHaystack(Dokument? d)
    {
        // Missing positions yield nothing, and the loop below skips null positions and blank
        // values.
        if (d?.Positionen == null)
            yield break;

        foreach (var p in d.Positionen)
        {
            if (p == null) continue;
            if (!string.IsNullOrWhiteSpace(p.ArtikelNr)) yield return p.ArtikelNr;
            if (!string.IsNullOrWhiteSpace(p.Bezeichnung)) yield return p.Bezeichnung;
        }
    }

    /// <summary>
    /// Only non-blank texts are yielded, so three blank texts reject any non-empty search.
    /// </summary>
    public static IEnumerable<string?> TextHaystack(string? bemerkung, string? einleitung, string? schluss)
    {
        if (!string.IsNullOrWhiteSpace(bemerkung)) yield return bemerkung;
        if (!string.IsNullOrWhiteSpace(einleitung)) yield return einleitung;
        if (!string.IsNullOrWhiteSpace(schluss)) yield return schluss;
    }

    public static bool MatchesVorgangNr(Dokument? d, IReadOnlyList<string> tokens) =>
        AllTokensMatch(tokens, VorgangNrHaystack(d));

    public static bool MatchesArtikel(Dokument? d, IReadOnlyList<string> tokens) =>
        AllTokensMatch(tokens, ArtikelHaystack(d));

    public static bool MatchesText(string? bemerkung, string? einleitung, string? schluss, IReadOnlyList<string> tokens) =>
        AllTokensMatch(tokens, TextHaystack(bemerkung, einleitung, schluss));

    /// <summary>
    /// Die beiden verbreiteten deutschen Schreibweisen eines Betrags für Suchbegriffe: mit Komma und Tausenderpunkt,
    /// gefolgt von der Schreibweise ohne Tausendertrennung, sofern sie sich unterscheidet.
    /// </summary>
    public static IEnumerable<string?> BetragSchreibweisen(decimal wert)
    {
        // In de-DE, "N2" gives 1234.5 as "1.234,50" and "0.00" gives "1234,50". Below 1000 both
        // forms are identical, e.g. "12,50".
        var mitPunkt = wert.ToString("N2", _deDe);
        yield return mitPunkt;
        var ohnePunkt = wert.ToString("0.00", _deDe);
        // Comparing the two forms keeps a value from being yielded twice.
        if (ohnePunkt != mitPunkt) yield return ohnePunkt;
    }

    /// <summary>
    /// Ein einziges breit gestreutes Suchfeld: Nummer, Titel, Belegart, Kundenname, Beträge, Daten, Status, Benutzername,
    /// Versand- und Verweisfelder.
    /// </summary>
    public static IEnumerable<string?> SchnellsucheHaystack(Dokument? d)
    {
        if (d == null) yield break;

        // The number is always yielded, even when every other field is empty.
        yield return d.Nr.ToString(CultureInfo.InvariantCulture);

        if (!string.IsNullOrWhiteSpace(d.Titel)) yield return d.Titel;
        if (!string.IsNullOrWhiteSpace(d.DokumentTyp)) yield return d.DokumentTyp;
        if (!string.IsNullOrWhiteSpace(d.KundeVorname)) yield return d.KundeVorname;
        if (!string.IsNullOrWhiteSpace(d.KundeNachname)) yield return d.KundeNachname;

        // Beide Namensreihenfolgen, sobald ein voller Name da ist — "Nachname Vorname" findet denselben Beleg wie "Vorname Nachname",
        // obwohl die beiden Felder für sich genommen den gesuchten Begriff nicht enthalten.
        var full = ($"{d.KundeVorname} {d.KundeNachname}").Trim();
        // Example: "Anna" and "Berg" also yield "Anna Berg" and "Berg Anna". With only one name
        // part both orders trim to the same text, so it appears once.
        if (full.Length > 0)
        {
            yield return full;

            var umgekehrt = ($"{d.KundeNachname} {d.KundeVorname}").Trim();
            if (umgekehrt != full) yield return umgekehrt;
        }

        // Die Beträge in ihren Schreibweisen laut BetragSchreibweisen.
        foreach (var betrag in BetragSchreibweisen(d.Rabatt)) yield return betrag;
        // Discount, net, tax, gross and paid amounts are yielded even when zero, as "0,00". The
        // open amount and the credit amount below are yielded only when greater than zero.
        foreach (var betrag in BetragSchreibweisen(d.Netto)) yield return betrag;
        foreach (var betrag in BetragSchreibweisen(d.Ust)) yield return betrag;
        foreach (var betrag in BetragSchreibweisen(d.Brutto)) yield return betrag;
        foreach (var betrag in BetragSchreibweisen(d.GesamtBezahltBetrag)) yield return betrag;
        if (d.ZahlungseingangOffenerBetrag > 0)
            foreach (var betrag in BetragSchreibweisen(d.ZahlungseingangOffenerBetrag)) yield return betrag;
        if (d.ZahlungseingangGuthabenBetrag > 0)
            foreach (var betrag in BetragSchreibweisen(d.ZahlungseingangGuthabenBetrag)) yield return betrag;

        // Belegdatum, Fälligkeit und Erstelldatum als Tag ohne Uhrzeit.
        yield return d.Datum.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        // The invariant culture keeps the dots of "dd.MM.yyyy", so 5 March 2024 becomes
        // "05.03.2024", whatever the current culture.
        yield return d.Faelligkeitsdatum.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        yield return d.AngelegtAm.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

        if (!string.IsNullOrWhiteSpace(d.DokumentStatus)) yield return d.DokumentStatus;
        if (d.Mahnstufe is not null) yield return d.Mahnstufe.Value.ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(d.ExterneRechnungsNr)) yield return d.ExterneRechnungsNr;
        if (!string.IsNullOrWhiteSpace(d.ProjektNr)) yield return d.ProjektNr;
        if (!string.IsNullOrWhiteSpace(d.Bemerkung)) yield return d.Bemerkung;

        var benutzer = d.BenutzerFirma?.Benutzername;
        if (!string.IsNullOrWhiteSpace(benutzer)) yield return benutzer;

        if (!string.IsNullOrWhiteSpace(d.VersandCarrierCode)) yield return d.VersandCarrierCode;
        if (!string.IsNullOrWhiteSpace(d.TrackingNumber)) yield return d.TrackingNumber;

        foreach (var nr in VerweisNummern(d.RechnungVerweise)) yield return nr;
        foreach (var nr in VerweisNummern(d.AuftragVerweise)) yield return nr;
        foreach (var nr in VerweisNummern(d.LieferscheinVerweise)) yield return nr;
        foreach (var nr in VerweisNummern(d.AngebotVerweise)) yield return nr;
        foreach (var nr in VerweisNummern(d.KorrekturVerweise)) yield return nr;
    }

    /// <summary>
    /// Null entries and blank numbers are skipped, and a null list yields nothing.
    /// </summary>
    private static IEnumerable<string?> VerweisNummern(IReadOnlyList<VerknuepfterBelegVerweis>? verweise)
    {
        if (verweise == null) yield break;

        foreach (var v in verweise)
        {
            if (v != null && !string.IsNullOrWhiteSpace(v.NrText))
                yield return v.NrText;
        }
    }

    /// <summary>
    /// A fixed culture keeps amount formats independent of the machine's culture.
    /// ContainsInsensitive, by contrast, compares with the current culture.
    /// </summary>
    private static readonly CultureInfo _deDe = CultureInfo.GetCultureInfo("de-DE");
}
