/*
 * Splits the page texts of a multi-page scan into the invoices it contains. Finde walks the pages
 * in order and keeps one Zwischenstand per invoice number it meets. A page whose number differs
 * from the current one opens a new entry, and any other page extends the current entry's page
 * range. The seller comes from the first page that yields one, and the amount is kept across pages
 * by label rank. The entries are then copied in order into ErkannteRechnung results, and
 * IstSammelbeleg reports whether there is more than one.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Eine Rechnung innerhalb eines mehrseitigen Scans.
/// </summary>
public sealed class ErkannteRechnung
{
    public string Rechnungsnummer { get; init; } = "";
    public string Verkaeufer { get; init; } = "";

    /// <summary>
    /// Der Betrag des Kopfblocks (Zahlbetrag, sonst Rechnungs- oder Gesamtbetrag).
    /// </summary>
    public decimal? Brutto { get; init; }

    /// <summary>1-basierte erste Seite.</summary>
    public int SeiteVon { get; init; }

    /// <summary>1-basierte letzte Seite.</summary>
    public int SeiteBis { get; init; }

    /// <summary>
    /// Both bounds count, so pages 2 to 4 give 3.
    /// </summary>
    public int Seitenanzahl => SeiteBis - SeiteVon + 1;
}

/// <summary>
/// Erkennt Rechnungen in einem mehrseitigen Scan anhand von Rechnungsnummer,
/// Verkaeufer und Kopfblock-Betrag.
/// </summary>
public static class MehrfachRechnungErkennung
{
    /// <summary>
    /// The captured number must start with a letter or digit and have at least two more characters
    /// from letters, digits, '-' and '/'.
    /// </summary>
    private static readonly Regex NummerMuster = new(
        @"(?i:Rechnungs-?\s?(?:nummer|nr\.?))\s*:?\s*([A-Za-z0-9][A-Za-z0-9\-/]{2,})", RegexOptions.Compiled);

    private static readonly Regex VerkaeuferMuster = new(
        @"(?i:Verkauft\s+von)\s*:?\s*(.+)", RegexOptions.Compiled);

    /// <summary>
    /// An amount needs a comma and exactly two decimals, with dots or spaces allowed before it, as
    /// in "1.234,56".
    /// </summary>
    private static readonly Regex BetragMuster = new(
        @"(?i:(Zahlbetrag|Rechnungsbetrag|Gesamtbetrag|Gesamtpreis))\s*:?\s*([0-9][0-9.\s]*,[0-9]{2})", RegexOptions.Compiled);

    /// <summary>
    /// Die Rangfolge der Kopfblock-Etiketten: je kleiner, desto eher gilt der Betrag.
    /// </summary>
    private static int Rang(string etikett) => etikett.ToLowerInvariant() switch
    {
        "zahlbetrag" => 0,
        "rechnungsbetrag" => 1,
        "gesamtbetrag" => 2,
        _ => 3
    };

    /// <summary>
    /// <paramref name="seitenTexte"/> haelt den Text jeder Seite in Reihenfolge.
    /// Eine Seite ohne neue Rechnungsnummer zaehlt zur zuletzt gefundenen Rechnung.
    /// </summary>
    public static IReadOnlyList<ErkannteRechnung> Finde(IReadOnlyList<string> seitenTexte)
    {
        var ergebnis = new List<ErkannteRechnung>();
        if (seitenTexte is null || seitenTexte.Count == 0)
        {
            return ergebnis;
        }

        var zwischenstaende = new List<Zwischenstand>();
        Zwischenstand? aktueller = null;

        for (int index = 0; index < seitenTexte.Count; index++)
        {
            string seite = seitenTexte[index] ?? "";
            int seitenNummer = index + 1;

            string nummer = LiesNummer(seite);
            // Only the current entry is compared, so numbers A, B, A on three pages give three
            // entries, with A listed twice.
            if (nummer.Length > 0 && (aktueller is null || !string.Equals(nummer, aktueller.Nummer, StringComparison.OrdinalIgnoreCase)))
            {
                // The first invoice always starts at page 1, so leading pages without a number are
                // counted into its range. Seller and amount are not read from those pages, because
                // no entry exists yet.
                aktueller = new Zwischenstand { Nummer = nummer, Von = zwischenstaende.Count == 0 ? 1 : seitenNummer, Bis = seitenNummer };
                zwischenstaende.Add(aktueller);
            }
            else if (aktueller is not null)
            {
                aktueller.Bis = seitenNummer;
            }

            if (aktueller is not null)
            {
                if (aktueller.Verkaeufer.Length == 0)
                {
                    aktueller.Verkaeufer = LiesVerkaeufer(seite);
                }

                // Der Betrag mit dem besten Etikettenrang gewinnt.
                var (seitenBrutto, seitenRang) = LiesBetrag(seite);
                // Strict less-than keeps the earlier page's amount when the ranks tie.
                if (seitenBrutto is not null && seitenRang < aktueller.BruttoRang)
                {
                    aktueller.Brutto = seitenBrutto;
                    aktueller.BruttoRang = seitenRang;
                }
            }
        }

        foreach (var stand in zwischenstaende)
        {
            ergebnis.Add(new ErkannteRechnung { Rechnungsnummer = stand.Nummer, Verkaeufer = stand.Verkaeufer, Brutto = stand.Brutto, SeiteVon = stand.Von, SeiteBis = stand.Bis });
        }

        return ergebnis;
    }

    /// <summary>
    /// Mehr als eine Rechnung = Sammelbeleg.
    /// </summary>
    public static bool IstSammelbeleg(IReadOnlyList<ErkannteRechnung> rechnungen) => rechnungen is not null && rechnungen.Count > 1;

    private static string LiesNummer(string seite)
    {
        foreach (Match treffer in NummerMuster.Matches(seite))
        {
            string kandidat = treffer.Groups[1].Value.Trim().TrimEnd('.', ',', ';', ':');
            // A candidate without any digit is skipped, and the next match is tried.
            if (kandidat.Length >= 3 && HatZiffer(kandidat))
            {
                return kandidat;
            }
        }

        return "";
    }

    private static bool HatZiffer(string wert)
    {
        foreach (char zeichen in wert)
        {
            if (char.IsAsciiDigit(zeichen))
            {
                return true;
            }
        }

        return false;
    }

    private static string LiesVerkaeufer(string seite)
    {
        Match treffer = VerkaeuferMuster.Match(seite);
        if (!treffer.Success)
        {
            return "";
        }

        string zeile = treffer.Groups[1].Value.Trim();
        // Cuts the capture at the first line break, which also drops a trailing '\r'.
        int zeilenende = zeile.IndexOfAny(['\r', '\n']);
        if (zeilenende >= 0)
        {
            zeile = zeile[..zeilenende].Trim();
        }

        return zeile;
    }

    private static (decimal? Brutto, int Rang) LiesBetrag(string seite)
    {
        decimal? ergebnis = null;
        // int.MaxValue means no amount was found, so any label rank from 0 to 3 beats it.
        int rang = int.MaxValue;
        foreach (Match treffer in BetragMuster.Matches(seite))
        {
            int kandidatRang = Rang(treffer.Groups[1].Value);
            // Spaces and dots are removed before parsing with de-DE, so "1.234,56" becomes
            // 1234.56. A match that fails to parse is skipped.
            if (kandidatRang < rang && decimal.TryParse(treffer.Groups[2].Value.Replace(" ", "").Replace(".", ""), NumberStyles.Number, CultureInfo.GetCultureInfo("de-DE"), out decimal zahl))
            {
                ergebnis = zahl;
                rang = kandidatRang;
            }
        }

        return (ergebnis, rang);
    }

    private sealed class Zwischenstand
    {
        public string Nummer { get; init; } = "";
        public string Verkaeufer { get; set; } = "";
        public decimal? Brutto { get; set; }
        /// <summary>
        /// Starts at int.MaxValue, the same "no amount yet" value that LiesBetrag uses, so the
        /// first parsed amount always replaces it.
        /// </summary>
        public int BruttoRang { get; set; } = int.MaxValue;
        public int Von { get; init; }
        public int Bis { get; set; }
    }
}
