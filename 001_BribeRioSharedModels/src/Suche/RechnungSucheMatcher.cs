/*
 * Tests documents against free-text search tokens by substring matching. Tokenize turns input into
 * tokens, the Haystack iterators list a document's searchable strings, and AllTokensMatch requires
 * every token to occur in at least one of those strings, ignoring case and accents under the
 * current culture. SchnellsucheHaystack gathers the broad quick-search set: numbers, names in both
 * orders, amounts in German formatting, dates and linked-document numbers. The iterators are lazy,
 * so their null checks run when the result is enumerated, not when the method is called.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Suche;

public static class RechnungSucheMatcher
{
    /// <summary>
    /// Group 1 takes the text inside a closed pair of double quotes, and group 2 takes any other
    /// run of non-whitespace. An unclosed quote stays in its token, so "foo yields the token "foo.
    /// </summary>
    private static readonly Regex _tokenRegex = new Regex("\"([^\"]+)\"|([^\\s]+)", RegexOptions.Compiled);

    /// <summary>
    /// A fixed German culture makes amounts use dot thousands separators and comma decimals
    /// whatever the current culture is.
    /// </summary>
    private static readonly CultureInfo _deDe = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// For example, abc "foo bar" gives the tokens abc and foo bar; null input gives an empty list.
    /// </summary>
    public static List<string> Tokenize(string? input)
    {
        var list = new List<string>();
        foreach (Match item in _tokenRegex.Matches(input ?? ""))
        {
            string text = ((item.Groups[1].Success ? item.Groups[1].Value : item.Groups[2].Value) ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(text))
            {
                list.Add(text);
            }
        }
        return list;
    }

    /// <summary>
    /// Null or empty on either side gives false. The comparison uses the current culture, so
    /// results can vary with the thread culture; IgnoreNonSpace makes accented and plain letters
    /// such as é and e compare equal.
    /// </summary>
    public static bool ContainsInsensitive(string? s, string? term)
    {
        if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(term))
        {
            return false;
        }
        return CultureInfo.CurrentCulture.CompareInfo.IndexOf(s, term!, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
    }

    /// <summary>
    /// No tokens means no filter, so the result is true; if every haystack is null or empty the
    /// result is false. Tokens may match different haystacks: mül and 42 both hit against Müller
    /// and Nr 42.
    /// </summary>
    public static bool AllTokensMatch(IReadOnlyList<string>? tokens, IEnumerable<string?>? haystacks)
    {
        if (tokens == null || tokens.Count == 0)
        {
            return true;
        }
        // Materializes the haystacks once, because the check below enumerates them again for each
        // token and the inputs are lazy iterators.
        List<string?> hs = haystacks?.Where((string? h) => !string.IsNullOrEmpty(h)).ToList() ?? new List<string?>();
        if (hs.Count == 0)
        {
            return false;
        }
        return tokens.All((string tok) => hs.Any((string? h) => ContainsInsensitive(h, tok)));
    }

    /// <summary>
    /// Yields the document number with invariant digits, or nothing for null.
    /// </summary>
    public static IEnumerable<string> VorgangNrHaystack(Dokument? d)
    {
        if (d == null)
        {
            yield break;
        }
        yield return d.Nr.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Yields the article number and the description of each position, skipping null positions and
    /// blank values.
    /// </summary>
    public static IEnumerable<string> ArtikelHaystack(Dokument? d)
    {
        if (d?.Positionen == null)
        {
            yield break;
        }
        foreach (DokumentPositionSnapshot item in d.Positionen)
        {
            if (item == null)
            {
                continue;
            }
            if (!string.IsNullOrWhiteSpace(item.ArtikelNr))
            {
                yield return item.ArtikelNr;
            }
            if (!string.IsNullOrWhiteSpace(item.Bezeichnung))
            {
                yield return item.Bezeichnung;
            }
        }
    }

    /// <summary>
    /// Yields only the non-blank texts, in the order remark, introduction, closing.
    /// </summary>
    public static IEnumerable<string> TextHaystack(string? bemerkung, string? einleitung, string? schluss)
    {
        if (!string.IsNullOrWhiteSpace(bemerkung))
        {
            yield return bemerkung;
        }
        if (!string.IsNullOrWhiteSpace(einleitung))
        {
            yield return einleitung;
        }
        if (!string.IsNullOrWhiteSpace(schluss))
        {
            yield return schluss;
        }
    }

    public static bool MatchesVorgangNr(Dokument? d, IReadOnlyList<string> tokens)
    {
        return AllTokensMatch(tokens, VorgangNrHaystack(d));
    }

    public static bool MatchesArtikel(Dokument? d, IReadOnlyList<string> tokens)
    {
        return AllTokensMatch(tokens, ArtikelHaystack(d));
    }

    public static bool MatchesText(string? bemerkung, string? einleitung, string? schluss, IReadOnlyList<string> tokens)
    {
        return AllTokensMatch(tokens, TextHaystack(bemerkung, einleitung, schluss));
    }

    /// <summary>
    /// Yields the N2 form and, when it differs, the plain form. For example, 1234.5 gives 1.234,50
    /// and 1234,50, while 12.5 gives only 12,50 because no thousands separator appears.
    /// </summary>
    public static IEnumerable<string> BetragSchreibweisen(decimal wert)
    {
        string mitPunkt = wert.ToString("N2", _deDe);
        yield return mitPunkt;
        string passend = wert.ToString("0.00", _deDe);
        if (passend != mitPunkt)
        {
            yield return passend;
        }
    }

    public static IEnumerable<string> SchnellsucheHaystack(Dokument? d)
    {
        if (d == null)
        {
            yield break;
        }
        yield return d.Nr.ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(d.Titel))
        {
            yield return d.Titel;
        }
        if (!string.IsNullOrWhiteSpace(d.DokumentTyp))
        {
            yield return d.DokumentTyp;
        }
        if (!string.IsNullOrWhiteSpace(d.KundeVorname))
        {
            yield return d.KundeVorname;
        }
        if (!string.IsNullOrWhiteSpace(d.KundeNachname))
        {
            yield return d.KundeNachname;
        }
        // The name is yielded in both orders: Anna and Berg give Anna Berg and Berg Anna. With
        // only Berg set, both orders trim to Berg, so it is yielded once.
        string full = (d.KundeVorname + " " + d.KundeNachname).Trim();
        if (full.Length > 0)
        {
            yield return full;
            string tauscht = (d.KundeNachname + " " + d.KundeVorname).Trim();
            if (tauscht != full)
            {
                yield return tauscht;
            }
        }
        // Rabatt, Netto, Ust, Brutto and the paid amount are always yielded, so a zero amount adds
        // 0,00; open and credit amounts are yielded only when positive.
        foreach (string schreibweise in BetragSchreibweisen(d.Rabatt))
        {
            yield return schreibweise;
        }
        foreach (string schreibweise in BetragSchreibweisen(d.Netto))
        {
            yield return schreibweise;
        }
        foreach (string schreibweise in BetragSchreibweisen(d.Ust))
        {
            yield return schreibweise;
        }
        foreach (string schreibweise in BetragSchreibweisen(d.Brutto))
        {
            yield return schreibweise;
        }
        foreach (string schreibweise in BetragSchreibweisen(d.GesamtBezahltBetrag))
        {
            yield return schreibweise;
        }
        if (d.ZahlungseingangOffenerBetrag > 0m)
        {
            foreach (string schreibweise in BetragSchreibweisen(d.ZahlungseingangOffenerBetrag))
            {
                yield return schreibweise;
            }
        }
        if (d.ZahlungseingangGuthabenBetrag > 0m)
        {
            foreach (string schreibweise in BetragSchreibweisen(d.ZahlungseingangGuthabenBetrag))
            {
                yield return schreibweise;
            }
        }
        // Dates use day.month.four-digit-year with literal dots.
        yield return d.Datum.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        yield return d.Faelligkeitsdatum.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        yield return d.AngelegtAm.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(d.DokumentStatus))
        {
            yield return d.DokumentStatus;
        }
        if (d.Mahnstufe.HasValue)
        {
            yield return d.Mahnstufe.Value.ToString(CultureInfo.InvariantCulture);
        }
        if (!string.IsNullOrWhiteSpace(d.ExterneRechnungsNr))
        {
            yield return d.ExterneRechnungsNr;
        }
        if (!string.IsNullOrWhiteSpace(d.ProjektNr))
        {
            yield return d.ProjektNr;
        }
        if (!string.IsNullOrWhiteSpace(d.Bemerkung))
        {
            yield return d.Bemerkung;
        }
        string text = d.BenutzerFirma?.Benutzername;
        if (!string.IsNullOrWhiteSpace(text))
        {
            yield return text;
        }
        if (!string.IsNullOrWhiteSpace(d.VersandCarrierCode))
        {
            yield return d.VersandCarrierCode;
        }
        if (!string.IsNullOrWhiteSpace(d.TrackingNumber))
        {
            yield return d.TrackingNumber;
        }
        foreach (string nummer in VerweisNummern(d.RechnungVerweise))
        {
            yield return nummer;
        }
        foreach (string nummer in VerweisNummern(d.StornoVerweise))
        {
            yield return nummer;
        }
        foreach (string nummer in VerweisNummern(d.AuftragVerweise))
        {
            yield return nummer;
        }
        foreach (string nummer in VerweisNummern(d.LieferscheinVerweise))
        {
            yield return nummer;
        }
        foreach (string nummer in VerweisNummern(d.AngebotVerweise))
        {
            yield return nummer;
        }
        foreach (string nummer in VerweisNummern(d.KorrekturVerweise))
        {
            yield return nummer;
        }
    }

    /// <summary>
    /// A null list yields nothing; null entries and blank NrText values are skipped.
    /// </summary>
    private static IEnumerable<string> VerweisNummern(IReadOnlyList<VerknuepfterBelegVerweis>? verweise)
    {
        if (verweise == null)
        {
            yield break;
        }
        foreach (VerknuepfterBelegVerweis item in verweise)
        {
            if (item != null && !string.IsNullOrWhiteSpace(item.NrText))
            {
                yield return item.NrText;
            }
        }
    }
}
